// Stand-in for the host: effects, backdrops and overlays whose width constants and draws the mod patches.
// Each patched method does one plain recorded draw with the patched value. Not the game.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Celeste;

/// <summary>Calls an entity's BeforeRender when the scene's renderers prepare a frame.</summary>
internal sealed class EntityBeforeRender(Action action) : Renderer
{
    public override void BeforeRender(Scene scene) => action();
}

// Screen-space backdrops: a rect over the view's width.
public class StardustFG : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Red);
}

public class HeatWave : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Orange);
}

public class CoreStarsFG : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Yellow);
}

public class ReflectionFG : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Green);
}

public class MirrorFG : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Cyan);
}

public class DreamStars : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Blue);
}

public class StarsBG : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Navy);
}

public class Snow : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.White);
}

public class Parallax : Backdrop
{
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => Draw.Rect(0, 0, 320f, 180f, Color.Gray);
}

// Entities drawn in world space over the camera's view.
public class FallEffects : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        var camera = ((Level)Scene).Camera;
        Draw.Rect(camera.X, camera.Y, 320f, 180f, Color.Purple);
    }
}

public class BackgroundFadeIn : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        var camera = ((Level)Scene).Camera;
        Draw.Rect(camera.X - 10, camera.Y - 10, 340f, 200f, Color.Black);
    }
}

public class ForegroundDebris : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        var camera = ((Level)Scene).Camera;
        Draw.Rect(camera.X, camera.Y, 320f, 180f, Color.Brown);
    }
}

/// <summary>Drawn only while its left edge is inside the view.</summary>
public class ExitBlock : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        if (X < ((Level)Scene).Camera.X + 320f)
            Draw.Rect(X, Y, Width, Height, Color.DarkGreen);
    }
}

/// <summary>Drawn only while its left edge is inside the view.</summary>
public class FakeWall : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        if (X < ((Level)Scene).Camera.X + 320f)
            Draw.Rect(X, Y, Width, Height, Color.DarkRed);
    }
}

// Particle backdrops: one particle, which the mod repeats across the wide view.
public class RainFG : Backdrop
{
    private readonly MTexture texture = new("rain", 1, 8);
    public Vector2 Position = new(40, 60);
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => texture.DrawCentered(Position, Color.LightBlue, new Vector2(1, 2), 0.3f);
}

public class Petals : Backdrop
{
    private readonly MTexture texture = new("petal", 4, 4);
    public Vector2 Position = new(50, 70);
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => texture.DrawCentered(Position, Color.Pink, 1f, 0.5f);
}

public class WindSnowFG : Backdrop
{
    private readonly MTexture texture = new("snowflake", 2, 2);
    public Vector2 Position = new(60, 80);
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => texture.DrawCentered(Position, Color.White, 2f, 0f);
}

public class Starfield : Backdrop
{
    private readonly MTexture texture = new("star", 3, 3);
    public Vector2 Position = new(70, 20);
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => texture.DrawCentered(Position, Color.White);
}

public class Planets : Backdrop
{
    private readonly MTexture texture = new("planet", 16, 16);
    public Vector2 Position = new(100, 40);
    [MethodImpl(NoInlining)] public override void Render(Scene scene) => texture.DrawCentered(Position, Color.White);
}

/// <summary>One ray strip; the mod repeats it every 384 across the wide view.</summary>
public class Godrays : Backdrop
{
    private readonly VertexPositionColor[] vertices = Strip(0, 60, 100, 180);

    internal static VertexPositionColor[] Strip(float left, float right, float top, float bottom)
    {
        Vector3 a = new(left, top, 0), b = new(right, top, 0), c = new(right, bottom, 0), d = new(left, bottom, 0);
        return [new(a, Color.White), new(b, Color.White), new(c, Color.White), new(a, Color.White), new(c, Color.White), new(d, Color.White)];
    }

    [MethodImpl(NoInlining)] public override void Render(Scene scene) => GFX.DrawVertices(Matrix.Identity, vertices, vertices.Length);
}

/// <summary>A background quad from -10 to 330 (the first six vertices) and one star triangle.</summary>
public class FinalBossStarfield : Backdrop
{
    public readonly VertexPositionColor[] Verts = new VertexPositionColor[9];

    [MethodImpl(NoInlining)]
    public override void Render(Scene scene)
    {
        Color fill = Color.Black;
        Verts[0] = new(new Vector3(-10, -10, 0), fill);
        Verts[1] = new(new Vector3(330f, -10, 0), fill);
        Verts[2] = new(new Vector3(330f, 190, 0), fill);
        Verts[3] = new(new Vector3(-10, -10, 0), fill);
        Verts[4] = new(new Vector3(330f, 190, 0), fill);
        Verts[5] = new(new Vector3(-10, 190, 0), fill);
        Verts[6] = new(new Vector3(100, 50, 0), Color.White);
        Verts[7] = new(new Vector3(102, 50, 0), Color.White);
        Verts[8] = new(new Vector3(101, 52, 0), Color.White);
        GFX.DrawVertices(Matrix.Identity, Verts, Verts.Length);
    }
}

/// <summary>Fills its BlockFill buffer with a 320-wide strip of light rays; the mod repeats it every 320.</summary>
public class StarJumpController : Entity
{
    private VirtualRenderTarget BlockFill;
    private readonly VertexPositionColor[] vertices = Godrays.Strip(0, 320, 0, 180);

    public override void Added(Scene scene)
    {
        base.Added(scene);
        scene.Add(new EntityBeforeRender(BeforeRender));
    }

    [MethodImpl(NoInlining)]
    public void BeforeRender()
    {
        if (BlockFill == null)
            BlockFill = VirtualContent.CreateRenderTarget("block-fill", 320, 180);
        GFX.DrawVertices(Matrix.Identity, vertices, vertices.Length);
    }

    public override void Render() => Draw.SpriteBatch.Draw(((Level)Scene).Camera.Position, BlockFill, Color.White);
}

/// <summary>Glass block background: a fill of the buffer's width, stars and beams drawn into two buffers.</summary>
public class GlassBlockBg : Entity
{
    public struct Star { public Vector2 Position; }
    public struct Ray { public Vector2 Position; public float Width; }

    private VirtualRenderTarget starsTarget, beamsTarget;
    private readonly Star[] stars = [new() { Position = new(200, 40) }];
    private readonly Ray[] rays = [new() { Position = new(240, 0), Width = 8 }];

    public override void Added(Scene scene)
    {
        base.Added(scene);
        scene.Add(new EntityBeforeRender(BeforeRender));
    }

    [MethodImpl(NoInlining)]
    public void BeforeRender()
    {
        int width = 320;
        if (starsTarget == null)
            starsTarget = VirtualContent.CreateRenderTarget("glass-stars", 320, 180);
        if (beamsTarget == null)
            beamsTarget = VirtualContent.CreateRenderTarget("glass-beams", 320, 180);
        Draw.Rect(0, 0, width, 180, Color.SkyBlue);
        for (int i = 0; i < stars.Length; i++)
            Draw.Rect(stars[i].Position.X, stars[i].Position.Y, 1, 1, Color.White);
        for (int i = 0; i < rays.Length; i++)
            Draw.Rect(rays[i].Position.X, rays[i].Position.Y, rays[i].Width, 180, Color.LightCyan);
    }

    public override void Render()
    {
        var camera = ((Level)Scene).Camera.Position;
        Draw.SpriteBatch.Draw(camera, starsTarget, Color.White);
        Draw.SpriteBatch.Draw(camera, beamsTarget, Color.White);
    }
}

/// <summary>Mirror reflections are drawn into its target.</summary>
public class MirrorSurfaces : Entity
{
    private VirtualRenderTarget target;

    public override void Added(Scene scene)
    {
        base.Added(scene);
        scene.Add(new EntityBeforeRender(BeforeRender));
    }

    [MethodImpl(NoInlining)]
    public void BeforeRender()
    {
        if (target == null)
            target = VirtualContent.CreateRenderTarget("mirror-surfaces", 320, 180);
    }

    public override void Render() => Draw.SpriteBatch.Draw(((Level)Scene).Camera.Position, target, Color.White);
}

/// <summary>Gradient and light bands drawn into its buffer, plus one particle the mod repeats every 320.</summary>
public class NorthernLights : Backdrop
{
    private VirtualRenderTarget buffer;
    private readonly VertexPositionColor[] gradient = Godrays.Strip(0, 320, 0, 180), verts = Godrays.Strip(0, 320, 40, 80);
    public Vector2 Particle = new(30, 20);

    [MethodImpl(NoInlining)]
    public override void BeforeRender(Scene scene)
    {
        if (buffer == null)
            buffer = VirtualContent.CreateRenderTarget("northern-lights", 320, 180);
        GFX.DrawVertices(Matrix.Identity, gradient, gradient.Length);
        GFX.DrawVertices(Matrix.Identity, verts, verts.Length);
        Draw.Rect(Particle, 1, 1, Color.LightGreen);
    }

    public override void Render(Scene scene) => Draw.SpriteBatch.Draw(Vector2.Zero, buffer, Color.White);
}

/// <summary>Drawn at a position that follows the camera's centre, half as fast.</summary>
public class SummitCloud : Entity
{
    private Vector2 RenderPosition { [MethodImpl(NoInlining)] get => new(X + (((Level)Scene).Camera.X + 160f - X) * 0.5f, Y); }
    public override void Render() => Draw.Rect(RenderPosition, 40, 10, Color.WhiteSmoke);
}

/// <summary>Drawn at a position that follows the camera's centre, half as fast.</summary>
public class BigWaterfall : Entity
{
    private Vector2 RenderPosition { [MethodImpl(NoInlining)] get => new(X + (((Level)Scene).Camera.X + 160f - X) * 0.5f, Y); }
    public override void Render() => Draw.Rect(RenderPosition, Width, Height, Color.CornflowerBlue);
}

public static class Distort
{
    /// <summary>The anxiety effect's centre as a fraction of the view.</summary>
    public static Vector2 AnxietyOrigin { get; set; }
}

/// <summary>Centres the anxiety effect on its position in the view.</summary>
public class SeekerEffectsController : Entity
{
    [MethodImpl(NoInlining)]
    public override void Update()
    {
        var camera = ((Level)Scene).Camera;
        Distort.AnxietyOrigin = new Vector2((X - camera.X) / 320f, (Y - camera.Y) / 180f);
    }
}

public class FormationBackdrop : Entity
{
    [MethodImpl(NoInlining)]
    public override void Render()
    {
        var camera = ((Level)Scene).Camera;
        Draw.Rect(camera.X - 1, camera.Y - 1, 322f, 182f, Color.Black * 0.5f);
    }
}

/// <summary>A hires overlay whose fade covers the 1920x1080 HUD screen; the HudRenderer draws it.</summary>
public class Overlay : HudEntity
{
    public float Fade = 1;
    public override void Render() => RenderFade();
    [MethodImpl(NoInlining)] public void RenderFade() => Draw.Rect(-10, -10, 1940, 1100, Color.Black * Fade * 0.4f);
}
