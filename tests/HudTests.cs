/*
 * On a 1280x540 screen, checks that the HUD batch begins at the 160 offset instead of a buffer's
 * origin, with the fade overshooting the screen and the edge displays in the side area.
 */
using Celeste;
using Xunit;

namespace UltrawideToggle.Tests;

public class HudTests
{
    [Fact]
    public void HudIsCentredUnbufferedWithEdgeDisplaysAndFadeSpanningTheScreen()
    {
        using var host = new ModHost("GameplayAspect: Auto", 1280, 540);
        host.Enter(new HudRenderer { BackgroundFade = 0.5f }, new TotalStrawberriesDisplay(), new SpeedrunTimerDisplay());
        // SideExtension 53.33 * 6 = 320, at the 1280 wide view's 0.5 scale (a buffered HUD would begin at 0,0).
        Assert.Equal(["Begin @160,0", "Rect -330,-10 2580x1100 #0000007F @160,0", "Texture strawberry at -320,100 scale 1,1 #FFFFFFFF @160,0",
            "Rect -320,0 300x60 #000000FF @160,0"], host.Frame().SkipWhile(line => !line.StartsWith("Begin @160")).Take(4));
    }
}
