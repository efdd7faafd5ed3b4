/*
 * Lists the setting choices for aspect and boundary drawing; AspectPresets.Normalize maps the
 * three Resolution values to Ratio21x9.
 */
namespace Celeste.Mod.UltrawideToggle;

public enum AspectPreset
{
    Auto,
    Resolution3440x1440,
    Resolution2560x1080,
    Resolution3840x1600,
    Ratio32x9,
    Ratio48x9,
    Ratio21x9,
    Original16x9
}

public enum BoundaryColorPreset
{
    Off,
    Yellow,
    White,
    Black,
    Cyan,
    Magenta
}

public enum BoundaryOutlinePreset
{
    Off,
    Black,
    White,
    Auto
}

public enum BoundaryStylePreset
{
    Solid,
    Dashed,
    CornersOnly
}
