// Stand-in for the host: how a level renders a frame, its gameplay buffers, backdrop and lighting renderers, save data.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public partial class Level
{
    public BackdropRenderer Background = new(), Foreground = new();

    public override void BeforeRender()
    {
        Background.BeforeRender(this);
        Foreground.BeforeRender(this);
        Wipe?.BeforeRender(this);
        base.BeforeRender();
    }

    /// <summary>Backdrops; entities with the camera; other renderers; the level buffer composed onto the
    /// screen (flipped from its right edge in mirror mode); HUD renderers; the wipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        // Nothing sets a render target here; the game draws gameplay, lighting and the level into
        // separate buffers before composing the level onto the screen.
        Background.Render(this);
        BeginBatch(Camera.Matrix);
        foreach (var entity in Entities)
            if (entity.Visible && entity is not HudEntity)
                entity.Render();
        Draw.SpriteBatch.End();
        Foreground.Render(this);
        foreach (var renderer in Renderers)
            if (renderer.Visible && renderer is not (HiresRenderer or SubHudRenderer))
                renderer.Render(this);

        bool mirror = SaveData.Instance?.Assists.MirrorMode == true;
        float scale = Zoom * (320f - ScreenPadding * 2f) / 320f;
        Vector2 focus = new(160f, 90f), flip = mirror ? new(320f, 0f) : Vector2.Zero;
        Draw.Rect(-1f, -1f, 322f, 182f, Color.Black);
        // Only an offset is applied here: the game also scales the level buffer up to the hires
        // screen and flips it horizontally in mirror mode.
        Draw.SpriteBatch.Draw(flip + focus * (1f - scale), GameplayBuffers.Level, Color.White);

        foreach (var renderer in Renderers)
            if (renderer.Visible && renderer is HiresRenderer or SubHudRenderer)
                renderer.Render(this);
        Wipe?.Render(this);
    }

    internal static void BeginBatch(Matrix matrix) => Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
        SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, matrix);
}

public static class GameplayBuffers
{
    public static VirtualRenderTarget Gameplay, Level, ResortDust, Light, Displacement, TempA, TempB, MirrorSources, MirrorMasks;
    private static readonly List<VirtualRenderTarget> all = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Create()
    {
        all.Clear();
        Gameplay = Make("Gameplay", 320, 180);
        Level = Make("Level", 320, 180);
        ResortDust = Make("ResortDust", 320, 180);
        Light = Make("Light", 320, 180);
        Displacement = Make("Displacement", 320, 180);
        TempA = Make("TempA", 320, 180);
        TempB = Make("TempB", 320, 180);
        MirrorSources = Make("MirrorSources", 384, 244);
        MirrorMasks = Make("MirrorMasks", 384, 244);
    }

    private static VirtualRenderTarget Make(string name, int width, int height)
    {
        var target = VirtualContent.CreateRenderTarget(name, width, height);
        all.Add(target);
        return target;
    }
}

public class BackdropRenderer : Renderer
{
    public List<Backdrop> Backdrops = [];

    public override void Update(Scene scene) => Backdrops.ForEach(backdrop => backdrop.Update(scene));
    public override void BeforeRender(Scene scene) => Backdrops.ForEach(backdrop => backdrop.BeforeRender(scene));

    /// <summary>Clears the backdrop area, 10 px past each edge, then draws the visible backdrops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        Draw.Rect(-10f, -10f, 340f, 200f, Color.Transparent);
        foreach (var backdrop in Backdrops)
            if (backdrop.Visible)
                backdrop.Render(scene);
    }
}

/// <summary>
/// The game's lighting renderer also draws each light into the light buffer; here the buffer is
/// only cleared.
/// </summary>
public class LightingRenderer : Renderer
{
    /// <summary>Clears the light buffer to darkness.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BeforeRender(Scene scene) => Draw.Rect(0f, 0f, 320f, 180f, Color.Black);
}

public struct Assists
{
    public bool MirrorMode;
}

public class SaveData
{
    public static SaveData Instance;
    public Assists Assists;
}
