/*
 * Eases a visual width from one geometry to another over Duration seconds, where Begin sets the
 * ends, Advance adds time and Geometry reports the current width.
 */
namespace Celeste.Mod.UltrawideToggle;

internal sealed class MenuAspectTransition {
    internal const double Duration = 0.35;
    private double from = ViewGeometry.ReferenceWidth, to = ViewGeometry.ReferenceWidth, elapsed = Duration;
    internal bool Complete => elapsed >= Duration;
    internal ViewGeometry Geometry {
        get {
            // Smoothstep easing: at p=0.5, e=0.25*(3-1)=0.5, so the width is exactly halfway.
            double p=Math.Clamp(elapsed/Duration,0,1), e=p*p*(3-2*p);
            return new ViewGeometry(from+(to-from)*e);
        }
    }
    internal void Begin(ViewGeometry source, ViewGeometry destination) {
        from=source.Width; to=destination.Width;
        // Widths within 0.001 start complete, so no transition is reported.
        elapsed=Math.Abs(from-to)<.001?Duration:0;
    }
    internal void Advance(double seconds) {
        if (!double.IsFinite(seconds) || seconds<0) throw new ArgumentOutOfRangeException(nameof(seconds));
        elapsed=Math.Min(Duration, elapsed+seconds);
    }
}
