// Stand-in for the host: a recording renderer. Each draw call appends one readable line (call,
// position, size, colour, matrix translation) to Draw.Log, which the example prints and the tests read.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class SpriteBatch
{
    public Matrix Matrix { get; private set; } = Matrix.Identity;

    /// <summary>
    /// Only the matrix is kept; XNA's SpriteBatch applies the sort mode, blend, sampler, stencil,
    /// rasterizer and effect to every draw until End.
    /// </summary>
    public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
        DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix)
    {
        Monocle.Draw.Record($"Begin @{transformMatrix.Translation.X + 0f:0.##},{transformMatrix.Translation.Y + 0f:0.##}");
        Matrix = transformMatrix;
    }

    public void End()
    {
        Matrix = Matrix.Identity;
        Monocle.Draw.Record("End");
    }

    /// <summary>Draws a render target (a buffer) at a position.</summary>
    public void Draw(Vector2 position, VirtualRenderTarget target, Color color)
        => Monocle.Draw.Record($"Buffer {target.Name} {target.Width}x{target.Height} at {Monocle.Draw.Format(position)} {Monocle.Draw.Format(color)}");
}

public static class Draw
{
    public static readonly List<string> Log = [];
    public static SpriteBatch SpriteBatch { get; } = new();

    internal static string Format(Vector2 vector) => $"{vector.X:0.##},{vector.Y:0.##}";
    internal static string Format(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}";

    internal static void Record(string line)
    {
        var translation = SpriteBatch.Matrix.Translation;
        Log.Add(translation == Vector3.Zero ? line : $"{line} @{translation.X + 0f:0.##},{translation.Y + 0f:0.##}");
    }

    /// <summary>
    /// This records a line instead of drawing; Monocle fills the rectangle with its one-pixel
    /// texture.
    /// </summary>
    public static void Rect(float x, float y, float width, float height, Color color)
        => Record($"Rect {x:0.##},{y:0.##} {width:0.##}x{height:0.##} {Format(color)}");

    public static void Rect(Vector2 position, float width, float height, Color color)
        => Rect(position.X, position.Y, width, height, color);
}

public static class GFX
{
    /// <summary>
    /// The effect and blend state are ignored here; the game draws the vertices with them and uses
    /// its defaults when they are null.
    /// </summary>
    public static void DrawVertices<T>(Matrix matrix, T[] vertices, int vertexCount, Effect effect = null, BlendState blendState = null)
        where T : struct, IVertexType
        => Draw.Record($"Vertices {typeof(T).Name} {vertexCount} @{matrix.Translation.X:0.##},{matrix.Translation.Y:0.##}");
}

public class MTexture(string name, int width, int height)
{
    public string Name { get; } = name;
    public int Width { get; } = width;
    public int Height { get; } = height;

    public void Draw(Vector2 position, Vector2 origin, Color color)
        => Draw(position, origin, color, Vector2.One);

    public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale)
        => Monocle.Draw.Record($"Texture {Name} at {Monocle.Draw.Format(position)} scale {Monocle.Draw.Format(scale)} {Monocle.Draw.Format(color)}");

    public void DrawCentered(Vector2 position, Color color)
        => DrawCentered(position, color, 1f, 0f);

    public void DrawCentered(Vector2 position, Color color, float scale, float rotation)
        => DrawCentered(position, color, new Vector2(scale), rotation);

    public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation)
        => Monocle.Draw.Record($"Centered {Name} at {Monocle.Draw.Format(position)} scale {Monocle.Draw.Format(scale)} {Monocle.Draw.Format(color)}");
}
