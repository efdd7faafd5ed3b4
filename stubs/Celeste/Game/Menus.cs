// Stand-in for the host: the loader scenes and the overworld (mountain, menu snow, title screen, main menu).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class GameLoader : Scene;

/// <summary>Hands over to a new Overworld on its first update.</summary>
public class OverworldLoader : Scene
{
    public override void Update()
    {
        base.Update();
        Engine.Scene = new Overworld();
    }
}

/// <summary>The mountain and the snow in screen space, then its HudRenderer drawing its entities (title screen,
/// main menu, menus) in HUD space.</summary>
public class Overworld : Scene
{
    public Overworld()
    {
        Add(new MountainRenderer());
        Add(new HiresSnow());
        Add(new HudRenderer());
        Add(new OuiTitleScreen());
        Add(new OuiMainMenu());
    }

    public override void Render()
    {
        Level.BeginBatch(Engine.ScreenMatrix);
        foreach (var renderer in Renderers)
            if (renderer.Visible && renderer is not HiresRenderer)
                renderer.Render(this);
        Draw.SpriteBatch.End();
        foreach (var renderer in Renderers)
            if (renderer.Visible && renderer is HiresRenderer)
                renderer.Render(this);
    }
}

public class MenuButton(string name, Vector2 target, Vector2 tweenFrom)
{
    private readonly MTexture icon = new(name, 400, 80);
    public Vector2 Position = tweenFrom, TargetPosition = target, TweenFrom = tweenFrom;

    public void Render() => icon.DrawCentered(Position, Color.White);
}

public class OuiMainMenu : HudEntity
{
    public List<MenuButton> Buttons = [new("climb", new(400, 480), new(-400, 480)), new("options", new(400, 600), new(-400, 600))];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render() => Buttons.ForEach(button => button.Render());
}

/// <summary>Render is the loader's version around the game's orig_Render; fades 1920 wide or more cover the screen.</summary>
public class OuiTitleScreen : HudEntity
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.5f);
        orig_Render();
        Draw.Rect(0f, 1000f, 1920f, 80f, Color.Black * 0.5f);
        Draw.Rect(1560f, 1010f, 340f, 60f, Color.Black * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void orig_Render() => Draw.Rect(-10f, -10f, 1940f, 1100f, Color.White * 0.25f);
}

/// <summary>The mountain's buffer (view size, at most 1920x1080) and projection.</summary>
public class MountainModel
{
    internal VirtualRenderTarget buffer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetRenderTargets()
    {
        int width = Math.Min(1920, Engine.ViewWidth), height = Math.Min(1080, Engine.ViewHeight);
        if (buffer == null || buffer.Width != width)
        {
            buffer?.Dispose();
            buffer = VirtualContent.CreateRenderTarget("mountain", width, height, true);
        }
    }

    /// <summary>The loader's version: fits the buffer, clears it over the view, then runs the game's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeRender(Scene scene)
    {
        ResetRenderTargets();
        Draw.Rect(0f, 0f, Engine.Width, buffer.Height, Color.Black);
        orig_BeforeRender(scene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void orig_BeforeRender(Scene scene)
        => Draw.Record($"Mountain projection aspect {Engine.Width / (float)Engine.Height:0.###}");
}

public class MountainRenderer : Renderer
{
    private static readonly MTexture vignette = new("vignette", 1920, 1080);
    public MountainModel Model = new();

    public override void BeforeRender(Scene scene) => Model.BeforeRender(scene);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        Draw.SpriteBatch.Draw(Vector2.Zero, Model.buffer, Color.White);
        vignette.Draw(Vector2.Zero, Vector2.Zero, Color.White);
    }
}

/// <summary>Menu snow; particles wrap at the screen's width.</summary>
public class HiresSnow : Renderer
{
    private static readonly MTexture flake = new("snow", 8, 8);
    public Particle[] Particles = [new() { Position = new(480, 200) }, new() { Position = new(1440, 700) }];

    public class Particle
    {
        public Vector2 Position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        int width = 1920;
        foreach (var particle in Particles)
        {
            Vector2 position = particle.Position;
            position.X %= width;
            flake.DrawCentered(position, Color.White);
        }
    }
}
