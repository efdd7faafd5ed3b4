/*
 * Checks the view width AspectPresets.Resolve gives, which is the ratio times 180. The 21:9 preset
 * takes the display's own ratio between 2.30 and 2.45 (2.30 * 180 = 414) and is exactly 420
 * outside that range. Auto follows the display, clamped to 320..960, with NaN and 0 giving 320.
 * The fixed presets ignore the display.
 */
using Celeste.Mod.UltrawideToggle;
using Xunit;

namespace UltrawideToggle.Tests;

public class AspectTests
{
    [Theory]
    [InlineData(AspectPreset.Ratio21x9, 2.30, 414)]
    [InlineData(AspectPreset.Ratio21x9, 2.45, 441)]
    [InlineData(AspectPreset.Ratio21x9, 2.46, 420)]
    [InlineData(AspectPreset.Ratio21x9, 2.29, 420)]
    [InlineData(AspectPreset.Resolution3440x1440, 2.0, 420)]
    [InlineData(AspectPreset.Resolution2560x1080, 16 / 9.0, 420)]
    [InlineData(AspectPreset.Auto, 2.0, 360)]
    [InlineData(AspectPreset.Auto, 1.25, 320)]
    [InlineData(AspectPreset.Auto, 8.0, 960)]
    [InlineData(AspectPreset.Auto, double.NaN, 320)]
    [InlineData(AspectPreset.Auto, 0.0, 320)]
    [InlineData(AspectPreset.Ratio32x9, 2.4, 640)]
    [InlineData(AspectPreset.Ratio48x9, 2.4, 960)]
    [InlineData(AspectPreset.Original16x9, 2.4, 320)]
    public void PresetAndDisplayGiveTheViewWidth(AspectPreset preset, double display, double width)
        => Assert.Equal(width, AspectPresets.Resolve(preset, display).Width, 6);
}
