/*
 * Turns a chosen aspect preset into a view width. The three fixed-resolution presets fold into
 * 21:9, and labels come from that folded value. Resolve picks a target aspect and hands it to
 * ViewGeometry.FromAspect.
 */
namespace Celeste.Mod.UltrawideToggle;

internal static class AspectPresets
{
    /// <summary>
    /// The menu offers only these five choices; resolution presets are left out because Normalize
    /// treats them as 21:9.
    /// </summary>
    internal static readonly AspectPreset[] Menus =
    [
        AspectPreset.Original16x9,
        AspectPreset.Auto,
        AspectPreset.Ratio21x9,
        AspectPreset.Ratio32x9,
        AspectPreset.Ratio48x9
    ];

    internal static AspectPreset Normalize(AspectPreset preset) =>
        preset is AspectPreset.Resolution2560x1080 or AspectPreset.Resolution3440x1440 or AspectPreset.Resolution3840x1600
            ? AspectPreset.Ratio21x9
            : preset;

    internal static string Label(AspectPreset preset) => Normalize(preset) switch
    {
        AspectPreset.Ratio21x9 => "21:9",
        AspectPreset.Ratio32x9 => "32:9",
        AspectPreset.Ratio48x9 => "48:9",
        AspectPreset.Original16x9 => "16:9",
        _ => "Auto"
    };

    internal static ViewGeometry Resolve(AspectPreset preset, double displayAspect)
    {
        if (!double.IsFinite(displayAspect) || displayAspect <= 0)
        {
            // A non-finite or nonpositive display aspect falls back to 16:9, so FromAspect always
            // gets a valid value.
            displayAspect = 16.0 / 9.0;
        }
        double aspect = Normalize(preset) switch
        {
            AspectPreset.Ratio21x9 when displayAspect is >= 2.30 and <= 2.45 => displayAspect,
            AspectPreset.Ratio21x9 => 7.0 / 3.0,
            AspectPreset.Ratio32x9 => 32.0 / 9.0,
            AspectPreset.Ratio48x9 => 48.0 / 9.0,
            AspectPreset.Original16x9 => 16.0 / 9.0,
            _ => displayAspect
        };
        return ViewGeometry.FromAspect(aspect);
    }
}
