// Stand-in for the host: the game's main class, a level and its session. Not the game: only what the
// mod, the example and the tests call. Level.Render is in LevelRender.cs.
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Celeste : Engine
{
    public static VirtualRenderTarget WipeTarget = VirtualContent.CreateRenderTarget("wipe", 1922, 1082);
}

public enum AreaMode { Normal, BSide, CSide }

public struct AreaKey(int id, AreaMode mode = AreaMode.Normal)
{
    public int ID = id;
    public AreaMode Mode = mode;
}

public class Session(AreaKey area, string level)
{
    public AreaKey Area = area;
    public string Level = level;
}

public abstract class Backdrop
{
    public bool Visible = true;
    public virtual void Update(Scene scene) { }
    public virtual void BeforeRender(Scene scene) { }
    public virtual void Render(Scene scene) { }
}

public partial class Level : Scene
{
    public Camera Camera = new();
    public Session Session = new(new AreaKey(1), "a-00");
    public bool Frozen, InCutscene;
    public float Zoom = 1, ZoomTarget = 1, ScreenPadding;
    public ScreenWipe Wipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (!Frozen)
            base.Update();
    }

    public bool IsInCamera(Vector2 position, float expand)
        => position.X > Camera.Left - expand && position.X < Camera.Right + expand &&
           position.Y > Camera.Top - expand && position.Y < Camera.Bottom + expand;

    public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration)
    {
        ZoomTarget = zoom;
        yield return null;
        Zoom = zoom;
    }

    public IEnumerator ZoomBack(float duration)
    {
        ZoomTarget = 1;
        yield return null;
        Zoom = 1;
    }
}

/// <summary>A screen transition drawn over the level; DrawPrimitives is in Wipes.cs.</summary>
public abstract partial class ScreenWipe : Renderer
{
    public bool WipeIn = true;
}
