/*
 * Covers leaving a level at 32:9 for a menu whose Auto aspect fills the 2560x1080 screen. The
 * visual width eases down to the menu width, the scene hands over to the overworld only after a
 * frame drawn at that width, and the menu then draws across the whole screen. The transition class
 * and the controller's handoff are also tested directly.
 */
using Celeste;
using Celeste.Mod.UltrawideToggle;
using Monocle;
using Xunit;

namespace UltrawideToggle.Tests;

public class ExitTests
{
    /// <summary>
    /// The Auto menu width for a 2560x1080 display: 180 * 2560 / 1080 ≈ 426.67.
    /// </summary>
    const float Menu = (float)(180 * (2560 / 1080.0));

    static ModHost Leave(LevelExit.Mode mode)
    {
        var host = new ModHost("GameplayAspect: Ratio32x9\nMenuAspect: Auto");
        // Replacing the scene with a LevelExit for the given mode starts the exit from the entered
        // level.
        Engine.Scene = new LevelExit(mode, host.Enter().Session);
        return host;
    }

    [Fact]
    public void SaveAndQuitEasesToTheMenuWidthHandsOverAfterAFrameAtItAndTheMenuFillsTheScreen()
    {
        using var host = Leave(LevelExit.Mode.SaveAndQuit);
        List<(string Scene, float Width)> frames = [];
        // Seven frames of 0.1 s each, recording the scene type and visual width after each.
        for (int i = 0; i < 7; i++)
        {
            host.Engine.RunFrame(0.1f);
            frames.Add((Engine.Scene.GetType().Name, host.Renderer.VisualWidth));
        }
        var widths = frames.Select(frame => frame.Width).ToArray();
        // Five LevelExit frames come first, then the loader, then the overworld.
        Assert.Equal([.. Enumerable.Repeat("LevelExit", 5), "OverworldLoader", "Overworld"], frames.Select(frame => frame.Scene));
        Assert.Equal(640, widths[0]);
        // Frames 1 to 3 are strictly between the menu width and 640. From frame 4 the width holds
        // at the menu width, and the ordering check below forbids any rise.
        Assert.All(widths[1..4], width => Assert.InRange(width, Menu + 1, 639));
        Assert.All(widths[4..], width => Assert.Equal(Menu, width));
        Assert.Equal(widths.OrderDescending(), widths);

        // The HUD batch is translated by SideExtension*6 = 320: fades span -10..2570 and 0..2560 on screen, the
        // climb button at its hidden start lands at -400, left of the screen, and at its target at 400+320.
        Engine.Scene.Add(new KeyboardConfigUI());
        // Except leaves the expected lines that the frame did not draw, so an empty result means
        // every one was drawn.
        Assert.Empty(new[] { "Rect 0,0 2560x1080 #000000FF", "Mountain projection aspect 2.37",
            "Buffer mountain 2560x1080 at 0,0 #FFFFFFFF", "Texture vignette at 0,0 scale 1.33,1 #FFFFFFFF",
            "Centered snow at 1920,700 scale 1,1 #FFFFFFFF", "Begin @320,0", "Rect -330,-10 2580x1100 #3F3F3F3F @320,0",
            "Rect -320,1000 2560x80 #0000007F @320,0", "Centered climb at -720,480 scale 1,1 #FFFFFFFF @320,0",
            "Rect -320,0 2560x1080 #000000E5 @320,0" }.Except(host.Frame()));
        // Moving the first main-menu button to its target checks its drawn position there as well.
        var climb = Engine.Scene.Entities.OfType<OuiMainMenu>().Single().Buttons[0];
        climb.Position = climb.TargetPosition;
        Assert.Contains("Centered climb at 400,480 scale 1,1 #FFFFFFFF @320,0", host.Frame());
    }

    [Fact]
    public void RestartTakesNoMenuWidth()
    {
        using var host = Leave(LevelExit.Mode.Restart);
        host.Frame();
        // After a restart the width is back to 320, not the menu width.
        Assert.Equal(320, host.Renderer.VisualWidth);
    }

    [Fact]
    public void TransitionSmoothstepsCompletesMatchingWidthsAtOnceAndRejectsBadSteps()
    {
        var transition = new MenuAspectTransition();
        transition.Begin(new(640), new(320));
        transition.Advance(MenuAspectTransition.Duration / 4);
        // A quarter through, smoothstep gives 3(0.25)² - 2(0.25)³ = 0.15625 of the 320 drop.
        Assert.Equal(590, transition.Geometry.Width, 6); // 640 - 320 * 0.15625
        transition.Advance(MenuAspectTransition.Duration / 4);
        // Halfway, smoothstep gives 0.5, so 640 - 160 = 480, and the ease is not yet complete.
        Assert.Equal((480, false), (Math.Round(transition.Geometry.Width, 6), transition.Complete));
        // Equal start and end widths complete at once, with no Advance.
        transition.Begin(new(400), new(400));
        Assert.True(transition.Complete);
        Assert.Throws<ArgumentOutOfRangeException>(() => transition.Advance(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => transition.Advance(double.NaN));
    }

    [Fact]
    public void HandoffWaitsForAFrameAtTheCompletedWidthAndDisposeAppliesIt()
    {
        using var host = new ModHost(load: false);
        var controller = new RenderController();
        var exit = new LevelExit(LevelExit.Mode.SaveAndQuit, null!);
        Scene menu = new(), other = new();
        Scene Next()
        {
            host.Engine.RunFrame();
            return Engine.Scene;
        }
        // The first exit eases from 640 to 320 with the menu handoff requested at once.
        controller.BeginMenuExit(exit, new(640), new(320));
        controller.RequestMenuHandoff(menu, exit);
        controller.AfterExitFrame(1); // the frame drawn at 640 ends the ease
        // The engine frame after the first AfterExitFrame still has no scene, so the handoff
        // waits.
        Assert.Null(Next());
        controller.AfterExitFrame(0);
        // Only after the next AfterExitFrame does the following engine frame switch to the menu.
        Assert.Same(menu, Next());
        controller.BeginMenuExit(exit, new(320), new(320));
        controller.RequestMenuHandoff(other, exit);
        // With matching widths the requested scene takes over on the very next frame.
        Assert.Same(other, Next());
        controller.BeginMenuExit(exit, new(640), new(320));
        controller.RequestMenuHandoff(menu, exit);
        // Disposing the controller mid-ease still applies the pending handoff.
        controller.Dispose();
        Assert.Same(menu, Next());
    }
}
