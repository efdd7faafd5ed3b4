// Stand-in for the host: HUD renderers and the HUD entities they draw in 1920x1080 HUD space (world prompts and
// messages here; menus, the title screen, the main menu and Overlay beside their scenes).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

/// <summary>An entity drawn by the HudRenderer in 1920x1080 HUD space; Level.Render skips it.</summary>
public abstract class HudEntity(Vector2 position = default) : Entity(position);

public class HiresRenderer : Renderer
{
    /// <summary>Small views draw the HUD into a buffer at buffer scale, not with the screen matrix.</summary>
    public static bool DrawToBuffer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (Engine.Scene is not Level)
                return false;
            if (Engine.ViewWidth < Engine.Width)
                return true;
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        Level.BeginBatch(DrawToBuffer ? Matrix.Identity : Engine.ScreenMatrix);
        RenderContent(scene);
        Draw.SpriteBatch.End();
    }

    public virtual void RenderContent(Scene scene) { }
}

public class HudRenderer : HiresRenderer
{
    public float BackgroundFade;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RenderContent(Scene scene)
    {
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * BackgroundFade);
        foreach (var entity in scene.Entities)
            if (entity.Visible && entity is HudEntity)
                entity.Render();
    }
}

/// <summary>Draws below the HUD in screen space; nothing of its own in the stand-in.</summary>
public class SubHudRenderer : Renderer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Scene scene)
    {
        Level.BeginBatch(Engine.ScreenMatrix);
        Draw.SpriteBatch.End();
    }
}

/// <summary>A talk prompt on its entity; adds its UI to the scene on its first update.</summary>
public class TalkComponent(Vector2 drawAt) : Component(true, true)
{
    public Vector2 DrawAt = drawAt;
    public TalkComponentUI UI;

    public override void Update()
    {
        if (UI == null)
            Scene.Add(UI = new TalkComponentUI(this));
    }

    public class TalkComponentUI(TalkComponent handler) : HudEntity
    {
        private static readonly MTexture icon = new("talk", 64, 64);
        public TalkComponent Handler = handler;

        /// <summary>The prompt's position on the 320x180 view (local 2), flipped in mirror mode, at 6x.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render()
        {
            bool mirror = SaveData.Instance?.Assists.MirrorMode == true;
            Camera camera = ((Level)Scene).Camera;
            Vector2 screen = Handler.Entity.Position + Handler.DrawAt - camera.Position;
            if (mirror)
                screen.X = 320f - screen.X;
            icon.DrawCentered(screen * 6f, Color.White);
        }
    }
}

/// <summary>A control tutorial shown at an offset from its entity.</summary>
public class BirdTutorialGui(Entity entity, Vector2 offset) : HudEntity(offset)
{
    private static readonly MTexture bubble = new("tutorial", 128, 96);
    private readonly Entity entity = entity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        bool mirror = SaveData.Instance?.Assists.MirrorMode == true;
        Camera camera = ((Level)Scene).Camera;
        Vector2 screen = entity.Position + Position - camera.Position;
        if (mirror)
            screen.X = 320f - screen.X;
        bubble.DrawCentered(screen * 6f, Color.White);
    }
}

/// <summary>A message placed in the world.</summary>
public class CoreMessage(Vector2 position) : HudEntity(position)
{
    private static readonly MTexture text = new("core message", 600, 60);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        Vector2 anchor = Position - ((Level)Scene).Camera.Position;
        text.DrawCentered(anchor * 6f, Color.White);
    }
}

/// <summary>The memorial's text, anchored at its world position.</summary>
public class MemorialText(Vector2 position) : HudEntity(position)
{
    private static readonly MTexture text = new("memorial", 800, 200);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        Camera camera = ((Level)Scene).Camera;
        text.DrawCentered(new Vector2(X - camera.X, Y - camera.Y) * 6f, Color.White);
    }
}

/// <summary>The strawberry count, sliding in from the screen's left edge as Ease goes to 1.</summary>
public class TotalStrawberriesDisplay() : HudEntity(new Vector2(0f, 100f))
{
    private static readonly MTexture berry = new("strawberry", 48, 48);
    public float Ease = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render() => berry.Draw(Vector2.Lerp(new Vector2(-100f, Y), Position, Ease), Vector2.Zero, Color.White);
}

/// <summary>The speedrun timer at the screen's left edge, sliding in as DrawLerp goes to 1.</summary>
public class SpeedrunTimerDisplay : HudEntity
{
    public float DrawLerp = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render()
    {
        float x = -300f * (1f - DrawLerp);
        Draw.Rect(x, 0f, 300f, 60f, Color.Black);
        Draw.Rect(x + 16f, 16f, 120f, 28f, Color.White);
    }
}
