/*
 * Loads settings from YAML text and checks that an old file's keys map onto the new ones, that
 * explicit new keys override old ones, and that out-of-range stored values are replaced by allowed
 * ones and saved that way.
 */
using Celeste.Mod.UltrawideToggle;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace UltrawideToggle.Tests;

public class SettingsTests
{
    [Fact]
    public void LegacyFileMigrates()
    {
        using var host = new ModHost("""
            Ultrawide: true
            Aspect: Resolution2560x1080
            ShowReferenceFrame: true
            View21x9: {Keys: [A]}
            View2560x1080: {Keys: [A, B], Buttons: [X]}
            View3840x1600: {Keys: [C], MouseButtons: [Right]}
            ToggleView: {Keys: [T]}
            """);
        var s = host.Settings;
        // Ultrawide true with the 2560x1080 aspect becomes 21:9, and ShowReferenceFrame turns the
        // boundary on in yellow.
        Assert.Equal((AspectPreset.Ratio21x9, true, BoundaryColorPreset.Yellow), (s.GameplayAspect, s.BoundaryEnabled, s.BoundaryColor));
        // The old 21:9, 2560x1080 and 3840x1600 bindings merge into View21x9 in that order, with
        // the repeated A kept once.
        Assert.Equal([Keys.A, Keys.B, Keys.C], s.View21x9.Keys);
        Assert.Equal([Buttons.X], s.View21x9.Buttons);
        Assert.Single(s.View21x9.MouseButtons);
        // Merged bindings are emptied afterwards, and ToggleView is cleared too.
        Assert.Empty(s.View2560x1080.Keys.Concat(s.View3840x1600.Keys).Concat(s.ToggleView.Keys));
    }

    /// <summary>
    /// An explicit GameplayAspect or BoundaryEnabled beats the legacy keys, BoundaryColor Off reads
    /// as disabled with the yellow default, and a colour given alone comes out enabled.
    /// </summary>
    [Theory]
    [InlineData("{Ultrawide: true, Aspect: Ratio32x9, GameplayAspect: Auto, ShowReferenceFrame: true, BoundaryEnabled: false}", AspectPreset.Auto, false, BoundaryColorPreset.Yellow)]
    [InlineData("{Ultrawide: false, Aspect: Ratio32x9, ShowReferenceFrame: true, BoundaryColor: Off}", AspectPreset.Original16x9, false, BoundaryColorPreset.Yellow)]
    [InlineData("{BoundaryColor: Cyan}", AspectPreset.Original16x9, true, BoundaryColorPreset.Cyan)]
    public void ExplicitValuesWinOverLegacy(string yaml, AspectPreset aspect, bool enabled, BoundaryColorPreset color)
    {
        using var host = new ModHost(yaml, load: false);
        Assert.Equal((aspect, enabled, color), (host.Settings.GameplayAspect, host.Settings.BoundaryEnabled, host.Settings.BoundaryColor));
    }

    /// <summary>
    /// Thickness 9 comes back as 8, opacity 10 and 63 as 25 and 75, dim 150 and 45 as 100 and 50,
    /// and unlisted enum numbers as a named default.
    /// </summary>
    [Theory]
    [InlineData("BoundaryThickness", "9", "8")]
    [InlineData("BoundaryOpacity", "10", "25")]
    [InlineData("BoundaryOpacity", "63", "75")]
    [InlineData("BoundaryDim", "150", "100")]
    [InlineData("BoundaryDim", "45", "50")]
    [InlineData("BoundaryColor", "9", "Yellow")]
    [InlineData("BoundaryStyle", "7", "Solid")]
    [InlineData("BoundaryOutline", "8", "Black")]
    public void StoredValuesAreNormalisedAndSaved(string name, string stored, string expected)
    {
        using var host = new ModHost($"{name}: {stored}", load: false);
        Assert.Equal(expected, typeof(UltrawideSettings).GetProperty(name)!.GetValue(host.Settings)!.ToString());
        host.Module.SaveSettings();
        Assert.Contains($"\n{name}: {expected}\n", File.ReadAllText(host.Module.SettingsPath));
    }
}
