/*
 * Draws a level with lightning, a seeker barrier, a dust spinner and both lava kinds placed past x
 * 320, checking that they appear only under 32:9 and that lightning removed mid-test never draws.
 */
using Celeste;
using Xunit;

namespace UltrawideToggle.Tests;

public class HazardTests
{
    [Theory]
    [InlineData("Ratio32x9", true)]
    [InlineData("Original16x9", false)]
    public void HazardsInTheSideAreaDrawOnlyWhileWide(string aspect, bool wide)
    {
        using var host = new ModHost("GameplayAspect: " + aspect);
        var gone = new Lightning(new(360, 20), 8, 8);
        var dust = new DustStaticSpinner(new(400, 100));
        var level = host.Enter(new LightningRenderer(), new SeekerBarrierRenderer(), new Lightning(new(400, 80), 16, 32), gone,
            new SeekerBarrier(new(440, 40), 16, 8), dust, new RisingLava(new(0, 150)), new SandwichLava(new(0, 100)));
        host.Frame();
        // Removing it after the first frame means the second frame's log must leave it out in
        // either aspect.
        gone.Disappear();
        var lines = host.Frame();
        // 32:9 shows x -160..480; the barrier's wave is sin(3 * 2/60); lava 340 wide at x -10 grows by 160 a side.
        string[] side = ["Rect 400,80 16x32 #00008BFF", "Rect 400,80 16x1 #FFFF00FF", "Rect 440,40.1 16x1 #FFFFFFFF",
            "Centered dust at 400,100", "Centered dust eyes at 400,100", "Rect -170,150 660x200", "Rect -170,-220 660x200"];
        Assert.All(side, text => Assert.Equal(wide, lines.Any(line => line.StartsWith(text))));
        Assert.DoesNotContain(lines, line => line.StartsWith("Rect 360,20 8x8"));
        // Checked in both aspects: the dust is drawn, yet its sprite's Estableshed flag stays
        // false.
        Assert.False(dust.Sprite.Estableshed);
        Assert.DoesNotContain(level.Entities, entity => entity.GetType().Name == "Eyes");
    }
}
