/*
 * Checks which entities keep their original 16:9 limits at 32:9 and which use the widened edges,
 * each controlled by a Preserve setting. Entity positions are read from the drawn lines of the
 * second frame. The setting is read when an entity is added, and the farewell bird zoom is skipped
 * only under one exact combination.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Xunit;

namespace UltrawideToggle.Tests;

public class EntityBoundsTests
{
    private static bool Drew(List<string> lines, string text) => lines.Any(line => line.StartsWith("Centered " + text));

    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, false, true)]
    public void EntitiesUseTheWideEdgesUnlessTheirOriginalBoundaryIsOn(bool snowballs, bool oshiro, bool shots)
    {
        using var host = new ModHost("GameplayAspect: Ratio32x9");
        (host.Settings.PreserveSnowballs, host.Settings.PreserveOshiro, host.Settings.PreserveBossShots) = (snowballs, oshiro, shots);
        host.Enter(new Snowball(), new AngryOshiro(default), new FinalBossShot(new(400, 0), default));
        host.Frame();
        var lines = host.Frame();
        // 32:9 widens each side by 160; the snowball starts 10 past the right edge and flies 200/s for two frames.
        Assert.True(Drew(lines, $"snowball at {(snowballs ? "323.33" : "483.33")},90"));
        // The preserved Oshiro is drawn at 32; the widened one is 160 further left, at -128.
        Assert.True(Drew(lines, $"oshiro at {(oshiro ? 32 : -128)},0"));
        // A preserved shot at x 400 is past the original 320 edge and is not drawn. With the wide
        // 480 edge it stays.
        Assert.Equal(!shots, Drew(lines, "boss shot at 400,0"));
    }

    [Fact]
    public void PolicyIsTakenWhenAdded()
    {
        using var host = new ModHost("GameplayAspect: Ratio32x9");
        // The first Oshiro is added while preserving is off, then the setting changes.
        host.Settings.PreserveOshiro = false;
        var level = host.Enter(new AngryOshiro(default));
        host.Frame();
        host.Settings.PreserveOshiro = true;
        level.Add(new AngryOshiro(new(0, 50)));
        var lines = host.Frame();
        // The first Oshiro keeps the wide policy it had when added, while the second takes the new
        // one.
        Assert.True(Drew(lines, "oshiro at -128,0"));
        Assert.True(Drew(lines, "oshiro at 32,50"));
    }

    [Theory]
    [InlineData(10, true, "Ratio32x9", 1f)]
    [InlineData(9, true, "Ratio32x9", 1.5f)]
    [InlineData(10, false, "Ratio32x9", 1.5f)]
    [InlineData(10, true, "Original16x9", 1.5f)]
    public void FarewellBirdZoomIsSkippedInArea10WhileWide(int area, bool skip, string aspect, float zoom)
    {
        using var host = new ModHost("GameplayAspect: " + aspect);
        host.Settings.SkipFarewellBirdZoom = skip;
        var level = host.Enter(new FlingBird(Vector2.Zero));
        level.Session = new(new AreaKey(area), "a-00");
        host.Frame();
        // The zoom stays at 1 only in area 10 with the skip on and a wide aspect; every other case
        // keeps 1.5.
        Assert.Equal(zoom, level.ZoomTarget);
    }
}
