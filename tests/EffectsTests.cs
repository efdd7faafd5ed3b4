/*
 * Enters a level at 32:9 with one game effect, renders frames through the test host, and looks for
 * expected draw lines. This checks that effects, effect buffers, world-anchored HUD text and
 * mirror mode follow the wide view. Each host is disposed at the end of its test.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Xunit;

namespace UltrawideToggle.Tests;

public class EffectsTests
{
    /// <summary>
    /// 32:9 gives a 640-wide view, per the comment below.
    /// </summary>
    private static ModHost Wide() => new("GameplayAspect: Ratio32x9");

    /// <summary>
    /// Matches by prefix, so the trailing colour or transform of a line need not be spelled out.
    /// </summary>
    private static void Drew(List<string> lines, string text) => Assert.Contains(lines, line => line.StartsWith(text));

    // 32:9 on 2560x1080: view 640 wide (160 a side), camera at x -160 while drawn, output 3840.
    [Theory]
    [InlineData("StardustFG", "Rect 0,0 640x180 #FF0000FF")]
    [InlineData("BackgroundFadeIn", "Rect -170,-10 660x200")]
    [InlineData("RainFG", "Centered rain at 424,60")]
    [InlineData("Petals", "Centered petal at 402,70")]
    [InlineData("Godrays", "Vertices VertexPositionColor 6 @544,0")]
    [InlineData("FinalBossStarfield", "Vertices VertexPositionColor 3 @384,0")]
    [InlineData("GlassBlockBg", "Rect 400,40 1x1")]
    [InlineData("SummitCloud", "Rect 80,0 40x10")]
    [InlineData("FormationBackdrop", "Rect -161,-1 642x182")]
    [InlineData("Overlay", "Rect -970,-10 3860x1100 #00000066 @640,0")] // HUD batch: 960 HUD units at scale 2/3
    [InlineData("BlackholeBG", "Centered black hole at 320,90")]
    [InlineData("SpotlightWipe", "Wipe x 280,680 scale 1.33,0.67")]
    public void EffectFollowsTheWideView(string type, string text)
    {
        using var host = Wide();
        // Each effect is made by reflection from its Celeste type name with no arguments. A
        // HudRenderer is added so that effects drawn in the HUD batch render too.
        host.Enter(Activator.CreateInstance(typeof(Level).Assembly.GetType("Celeste." + type)!)!, new HudRenderer());
        Drew(host.Frame(), text);
    }

    [Fact]
    public void EffectBuffersWidenAndShrinkBackOnUnload()
    {
        using var host = Wide();
        host.Enter(new MirrorSurfaces(), new BlackholeBG());
        var lines = host.Frame();
        // Both effect buffers are first made at the wide 640 width.
        Drew(lines, "Buffer mirror-surfaces 640x180");
        Drew(lines, "Buffer Black Hole 640x180");
        // After the mod unloads, the same buffers must come back at 320 on the next frame.
        host.Unload();
        lines = host.Frame();
        Drew(lines, "Buffer mirror-surfaces 320x180");
        Drew(lines, "Buffer Black Hole 320x180");
    }

    [Fact]
    public void SeekerAnxietyOriginIsAFractionOfTheWideView()
    {
        using var host = Wide();
        host.Enter(new SeekerEffectsController());
        host.Frame();
        // The origin is checked as a fraction, so its value depends on the 640-wide view, not on
        // screen pixels.
        Assert.Equal(0.25f, Distort.AnxietyOrigin.X);
    }

    [Fact]
    public void WorldPromptsAndMessagesStayOverTheirWorldPositions()
    {
        using var host = Wide();
        var talker = new Monocle.Entity(new(100, 60));
        talker.Add(new TalkComponent(Vector2.Zero));
        host.Enter(talker, new CoreMessage(new(100, 60)), new MemorialText(new(100, 60)), new HudRenderer());
        // Two frames are rendered and only the second is checked.
        host.Frame();
        var lines = host.Frame();
        foreach (var name in new[] { "talk", "core message", "memorial" })
            Drew(lines, $"Centered {name} at 600,360");
    }

    [Fact]
    public void MirrorModeComposesTheLevelFromTheWideViewsRightEdge()
    {
        using var host = new ModHost("GameplayAspect: Ratio21x9");
        // MirrorMode is set on the global SaveData instance before entering the level.
        SaveData.Instance = new() { Assists = { MirrorMode = true } };
        host.Enter();
        // The view is 426.67 wide in a 427 buffer: flipped at 426.67, less the 0.33 spare column.
        Drew(host.Frame(), "Buffer ultrawide-Level 427x180 at 426.33,0");
    }
}
