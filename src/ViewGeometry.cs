/*
 * Stores the view width for a 180-high frame and derives the integer buffer width, the extension
 * on each side and a sixfold hires width.
 */
namespace Celeste.Mod.UltrawideToggle;

public readonly record struct ViewGeometry(double Width)
{
    public const int ReferenceWidth = 320;
    public const int ReferenceHeight = 180;

    public int BufferWidth => (int)Math.Ceiling(Width);
    public double SideExtension => (Width - ReferenceWidth) / 2.0;
    public double HiresWidth => Width * 6.0;

    public static ViewGeometry FromAspect(double aspect)
    {
        if (!double.IsFinite(aspect) || aspect <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(aspect));
        }

        // The width is 180 times the aspect, clamped to 320..960; for 21:9 that gives 420, a side
        // extension of 50.
        return new ViewGeometry(Math.Clamp(ReferenceHeight * aspect, ReferenceWidth, ReferenceHeight * 16.0 / 3.0));
    }
}
