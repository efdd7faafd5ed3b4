/*
 * Tests the boundary drawn at the 16:9 edges of a wide view. A full host frame shows when the
 * boundary appears: only while it is enabled, and not while a wipe is wiping out. The direct
 * BoundaryOverlay.Draw calls capture each rectangle to check style, outline, opacity and dimming
 * in screen pixels. On the 2400-pixel output of a 400 wide view, each side gains (400 - 320) / 2 *
 * 6 = 240 pixels.
 */
using Celeste;
using Celeste.Mod.UltrawideToggle;
using Microsoft.Xna.Framework;
using Xunit;

namespace UltrawideToggle.Tests;

public class BoundaryTests
{
    [Theory]
    [InlineData(true, null, true)]
    [InlineData(false, null, false)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void DrawnOverAWideLevelWhenEnabledAndNotWipingOut(bool enabled, bool? wipeIn, bool drawn)
    {
        // The settings are passed as text lines, so the interpolated bool switches the boundary
        // for each case.
        using var host = new ModHost($"GameplayAspect: Auto\nBoundaryEnabled: {enabled}");
        var level = host.Enter();
        if (wipeIn is bool value)
            level.Wipe = new FallWipe { WipeIn = value };
        var lines = host.Frame();
        // The 16:9 line sits at 53.33 * 6 = 320 on the 2560 wide screen; this is its inner ring.
        Assert.Equal(drawn, lines.SkipWhile(line => !line.StartsWith("Buffer ultrawide-Level")).Contains("Rect 320,2 1920x1 #000000FF"));
    }

    record Piece(float X, float Y, float W, float H, Color C);

    static List<Piece> Overlay(double width, Action<UltrawideSettings> set)
    {
        // The outline starts Off so that each test sees only the pieces it turns on.
        var settings = new UltrawideSettings { BoundaryEnabled = true, BoundaryOutline = BoundaryOutlinePreset.Off };
        set(settings);
        List<Piece> pieces = [];
        BoundaryOverlay.Draw(new(width), settings, (x, y, w, h, c) => pieces.Add(new(x, y, w, h, c)));
        return pieces;
    }

    [Theory]
    [InlineData(BoundaryStylePreset.Solid, 1, 0, 1080)]
    [InlineData(BoundaryStylePreset.Dashed, 27, 1056, 24)] // 1056 / 26 = 40.6 apart
    [InlineData(BoundaryStylePreset.CornersOnly, 2, 1008, 72)]
    public void StylesSplitEachSide(BoundaryStylePreset style, int count, float lastY, float length)
    {
        // The left border of thickness 1 sits just inside the 240-pixel edge, at x 239, so
        // filtering on that x keeps only the left side's pieces.
        var left = Overlay(400, s => s.BoundaryStyle = style).Where(p => p.X == 239).ToList();
        Assert.Equal(count, left.Count);
        Assert.All(left, p => Assert.Equal(new(239, p.Y, 1, length, Color.Yellow), p));
        // Corners-only gives one 72-pixel piece at each end, the last starting at 1080 - 72 =
        // 1008.
        Assert.Equal(lastY, left[^1].Y);
    }

    [Theory]
    [InlineData(BoundaryColorPreset.Yellow, 0, 0, 0)]
    [InlineData(BoundaryColorPreset.Black, 255, 255, 255)]
    public void AutoOutlineRingsBothSidesInAContrastingColour(BoundaryColorPreset color, int r, int g, int b)
    {
        // The W < 3 filter drops anything wider than the 2-pixel border and its 1-pixel rings, and
        // X < 240 keeps the left side.
        var left = Overlay(400, s => (s.BoundaryColor, s.BoundaryOutline, s.BoundaryThickness) = (color, BoundaryOutlinePreset.Auto, 2))
            .Where(p => p.X < 240 && p.W < 3).ToList();
        Color ring = new(r, g, b), border = BoundaryColors.Resolve(color);
        // The border is 2 pixels wide at 237..238, with one contrasting ring outside it at 236 and
        // one inside at 239. Each ring is inset further vertically: full height, then 1 and 3
        // pixels in.
        Assert.Equal([new(236, 0, 1, 1080, ring), new(237, 1, 2, 1078, border), new(239, 3, 1, 1074, ring)], left);
    }

    [Fact]
    public void OpacityAndDimOutsideAndNothingAt320()
    {
        var pieces = Overlay(400, s => (s.BoundaryOpacity, s.BoundaryDim) = (50, 40));
        Color dim = Color.Black * 0.4f;
        // With 40 percent dim, the first two pieces darken the 240-pixel strips outside both
        // edges. Every later piece is boundary drawn at half opacity.
        Assert.Equal([new(0, 0, 240, 1080, dim), new(2160, 0, 240, 1080, dim)], pieces.Take(2));
        Assert.All(pieces.Skip(2), p => Assert.Equal(Color.Yellow * 0.5f, p.C));
        // A 320 view has no extension, so nothing is drawn at all.
        Assert.Empty(Overlay(320, _ => { }));
    }
}
