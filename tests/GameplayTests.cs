/*
 * Tests the wide level render at 21:9. The camera and the gameplay buffers widen only while
 * drawing, and the camera is restored afterwards. Cutscenes, zoom, camera angle and room overrides
 * fall back to 16:9. A render failure drops to 320 from the next frame. GameplayBufferResize swaps
 * all nine buffers together or none.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod.UltrawideToggle;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace UltrawideToggle.Tests;

public class GameplayTests
{
    const string Wide = "GameplayAspect: Ratio21x9";

    /// <summary>
    /// Throws whenever it is drawn into a gameplay buffer wider than 320, forcing a failed wide
    /// render.
    /// </summary>
    class Bomb : Entity
    {
        public override void Render()
        {
            if (GameplayBuffers.Gameplay.Width > 320) throw new InvalidOperationException("boom");
        }
    }

    [Fact]
    public void WideLevelWidensCameraAndShowsSideSpinnersForTheRenderOnly()
    {
        using var host = new ModHost(Wide, 2560, 1080);
        var spinner = new CrystalStaticSpinner(new(-30, 100)); // hidden: past the 16 px margin left of the 320 view
        var level = host.Enter(spinner);
        var lines = host.Frame();
        // 21:9 follows the 2560x1080 display: 2.370 * 180 = 426.667, so the camera moves 53.33 left.
        Assert.Equal("Visual 426.667x180; gameplay 320x180", host.Renderer.Status);
        // The 426.667 view rounds up to a 427 buffer; the mirror source buffer is 64 wider.
        Assert.Equal((427, 491), (GameplayBuffers.Gameplay.Width, GameplayBuffers.MirrorSources.Width));
        Assert.Contains("Begin @53.33,0", lines);
        Assert.Contains(lines, line => line.StartsWith("Centered spinner at -30,100"));
        // After the frame the camera is back at zero with a 320 viewport, and the spinner is
        // hidden again; it was shown only for the render.
        Assert.Equal((Vector2.Zero, 320, false), (level.Camera.Position, level.Camera.Viewport.Width, spinner.Visible));
    }

    [Theory]
    [InlineData("cutscene", "Unsupported camera/cutscene fallback: original 16:9")]
    [InlineData("zoom", "Unsupported camera/cutscene fallback: original 16:9")]
    [InlineData("angle", "Unsupported camera/cutscene fallback: original 16:9")]
    [InlineData("room", "Room override: original 16:9")]
    public void CutsceneZoomOddCameraAndOverriddenRoomFallBackTo16x9(string cause, string status)
    {
        using var host = new ModHost(Wide);
        var level = host.Enter();
        switch (cause)
        {
            case "cutscene": level.InCutscene = true; break;
            case "zoom": level.Zoom = 1.5f; break;
            case "angle": level.Camera.Angle = 0.1f; break;
            // Adds this room's key to the rooms that keep the original view.
            default: host.Settings.OriginalViewRooms.Add(UltrawideModule.RoomKey(level)); break;
        }
        var lines = host.Frame();
        Assert.Equal(status, host.Renderer.Status);
        Assert.Equal(320, GameplayBuffers.Gameplay.Width);
        Assert.Contains("Begin @0,0", lines);
    }

    [Fact]
    public void RenderFailureRestoresTheCameraAndSelects320FromTheNextFrame()
    {
        using var host = new ModHost(Wide);
        var level = host.Enter(new Bomb());
        host.Frame();
        Assert.Equal("Render failed: using 16:9 next frame; see log", host.Renderer.Status);
        // The failure still puts the camera back where it was.
        Assert.Equal(Vector2.Zero, level.Camera.Position);
        host.Frame();
        // On the next frame the buffer is 320 and the view width is 320 * 6 = 1920.
        Assert.Equal((320, 1920), (GameplayBuffers.Gameplay.Width, Engine.ViewWidth));
    }

    /// <summary>
    /// Reads GameplayBuffers' private static list "all" by reflection, so the test can check that
    /// it stays in step with the named slots.
    /// </summary>
    static readonly FieldInfo AllField = typeof(GameplayBuffers).GetField("all", BindingFlags.NonPublic | BindingFlags.Static)!;
    static List<VirtualRenderTarget> All => (List<VirtualRenderTarget>)AllField.GetValue(null)!;
    /// <summary>
    /// The nine named buffer slots, in a fixed order, compared as a whole before and after each
    /// resize.
    /// </summary>
    static VirtualRenderTarget[] Slots() => [GameplayBuffers.Gameplay, GameplayBuffers.Level, GameplayBuffers.ResortDust, GameplayBuffers.Light,
        GameplayBuffers.Displacement, GameplayBuffers.TempA, GameplayBuffers.TempB, GameplayBuffers.MirrorSources, GameplayBuffers.MirrorMasks];

    [Fact]
    public void ResizeIsAllOrNothing()
    {
        GameplayBuffers.Create();
        var before = Slots();
        List<VirtualRenderTarget> made = [], released = [];
        bool fail = true;
        VirtualRenderTarget Make(string name, int width, int height, VirtualRenderTarget _)
        {
            // Fails on the sixth buffer when fail is set, after five new buffers were made.
            if (fail && made.Count == 5) throw new IOException();
            made.Add(new(name, width, height, false, true, 0));
            return made[^1];
        }
        Assert.Throws<IOException>(() => GameplayBufferResize.Resize(400, Make, released.Add));
        // The failed resize leaves both the slots and the list untouched, and releases exactly the
        // buffers it had made.
        Assert.Equal(before, Slots());
        Assert.Equal(before, All);
        Assert.Equal(made, released);

        (fail, made, released) = (false, [], []);
        // With no failure, every old buffer is released and the new ones fill the slots and the
        // list.
        GameplayBufferResize.Resize(400, Make, released.Add);
        Assert.Equal(before, released);
        Assert.Equal(made, Slots());
        Assert.Equal(made, All);
        // Seven buffers take the width 400, and the two mirror buffers take 400 + 64 = 464.
        Assert.Equal([400, 400, 400, 400, 400, 400, 400, 464, 464], made.Select(target => target.Width));
        Assert.Throws<ArgumentOutOfRangeException>(() => GameplayBufferResize.Resize(319));
        // Widths outside 320..960 are rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => GameplayBufferResize.Resize(961));
    }
}
