// Stand-in for the host: screen wipes, drawn after the HUD: door and band wipes as rects in output pixels,
// shaped wipes through DrawPrimitives, whose 1920x1080 space is scaled to the viewport.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public abstract partial class ScreenWipe
{
    public float Percent = 0.5f;

    /// <summary>Records the shape's distinct x positions and the projection's scale and offset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DrawPrimitives(VertexPositionColor[] vertices)
    {
        Viewport viewport = Engine.Viewport;
        Matrix matrix = Matrix.CreateScale(viewport.Width / 1920f) * Matrix.CreateTranslation(viewport.X, viewport.Y, 0f);
        Draw.Record($"Wipe x {string.Join(",", vertices.Select(vertex => vertex.Position.X).Distinct())} scale {matrix.M11:0.##},{matrix.M22:0.##} @{matrix.M41:0.##},{matrix.M42:0.##}");
    }

    protected static VertexPositionColor[] Quad(float x, float y, float width, float height)
    {
        VertexPositionColor At(float px, float py) => new(new Vector3(px, py, 0), Color.Black);
        return [At(x, y), At(x + width, y), At(x, y + height), At(x + width, y), At(x + width, y + height), At(x, y + height)];
    }
}

/// <summary>Two doors closing from the screen's edges.</summary>
public class KeyDoorWipe : ScreenWipe
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        float door = 960f * Percent;
        Draw.Rect(0f, 0f, door, 1080f, Color.Black);
        Draw.Rect(1920f - door, 0f, door, 1080f, Color.Black);
    }
}

/// <summary>A band falling from the top, twice the centre wide.</summary>
public class FallWipe : ScreenWipe
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        float center = 960f;
        Draw.Rect(0f, 0f, center * 2f, 1080f * Percent, Color.Black);
    }
}

/// <summary>A band opening out from the centre.</summary>
public class MountainWipe : ScreenWipe
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        float center = 960f, half = center * Percent;
        Draw.Rect(center - half, 0f, half * 2f, 1080f, Color.Black);
    }
}

/// <summary>Draws a star into the wipe target, then fades the screen.</summary>
public class StarfieldWipe : ScreenWipe
{
    private static readonly VertexPositionColor[] star = new VertexPositionColor[3];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BeforeRender(Scene scene)
    {
        Draw.Record($"Into {Celeste.WipeTarget}");
        Draw.Rect(0f, 0f, 1922f, 1082f, Color.Black);
        GFX.DrawVertices(Matrix.CreateTranslation(960f, 540f, 0f), star, star.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene) => Draw.Rect(-1f, -1f, 1922f, 1082f, Color.Black * Percent);
}

/// <summary>A spotlight around a point of the 320x180 view.</summary>
public class SpotlightWipe : ScreenWipe
{
    public static Vector2 FocusPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        Vector2 focus = FocusPoint * 6f;
        float radius = 400f * Percent;
        DrawPrimitives(Quad(focus.X - radius, focus.Y - radius, radius * 2f, radius * 2f));
    }
}
