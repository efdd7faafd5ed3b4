// Stand-in for the host: the game framework's engine, scenes, entities and components. Not the game:
// only what the mod, the example and the tests call.
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class GraphicsDeviceStandIn
{
    public PresentationParameters PresentationParameters { get; } = new() { BackBufferWidth = 1920, BackBufferHeight = 1080 };
    public Viewport Viewport { get; set; }
}

public class Engine
{
    public static Engine Instance { get; private set; }
    /// <summary>The hires (HUD) width; gameplay is 320x180 in GameplayBuffers and the level camera.</summary>
    public static int Width => 1920;
    public static int Height => 1080;
    public static int ViewWidth { get; private set; }
    public static int ViewHeight { get; private set; }
    public static Viewport Viewport { get; private set; }
    public static Matrix ScreenMatrix { get; set; }
    public static float RawDeltaTime { get; private set; }
    public static float DeltaTime { get; private set; }
    public GraphicsDeviceStandIn GraphicsDevice { get; } = new();
    private Scene scene, nextScene;

    public static Scene Scene
    {
        get => Instance.scene;
        set => Instance.nextScene = value;
    }

    public Engine()
    {
        Instance = this;
        UpdateView();
    }

    /// <summary>Fits a Width:Height view into the back buffer, centred.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateView()
    {
        // No view padding is taken off here, unlike Monocle's Engine, so the view fills the fitted
        // area exactly.
        var buffer = GraphicsDevice.PresentationParameters;
        float screenWidth = buffer.BackBufferWidth, screenHeight = buffer.BackBufferHeight;
        if (screenWidth / Width > screenHeight / Height)
        {
            ViewHeight = (int)screenHeight;
            ViewWidth = (int)(screenHeight * Width / Height);
        }
        else
        {
            ViewWidth = (int)screenWidth;
            ViewHeight = (int)(screenWidth * Height / Width);
        }
        ScreenMatrix = Matrix.CreateScale(ViewWidth / (float)Width);
        Viewport = new Viewport((int)(screenWidth - ViewWidth) / 2, (int)(screenHeight - ViewHeight) / 2, ViewWidth, ViewHeight);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update(GameTime gameTime)
    {
        // Monocle scales DeltaTime by its time rates; here it always equals the raw frame time.
        RawDeltaTime = DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        scene?.Update();
        if (nextScene != scene)
        {
            scene?.End();
            scene = nextScene;
            scene?.Begin();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void RenderCore()
    {
        // The game also binds the back buffer, sets the viewport and clears it between
        // BeforeRender and Render; none of that is done here.
        scene?.BeforeRender();
        scene?.Render();
        scene?.AfterRender();
    }

    /// <summary>Runs one frame: Update, then RenderCore. The input pressed this frame is then cleared.</summary>
    public void RunFrame(float seconds = 1 / 60f)
    {
        Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds)));
        RenderCore();
        MInput.Clear();
    }
}

public class Scene
{
    public EntityList Entities { get; }
    public Tracker Tracker { get; }
    public List<Renderer> Renderers { get; } = [];
    public bool Paused;
    public float TimeActive;
    public event Action OnEndOfFrame;

    public Scene()
    {
        Entities = new EntityList(this);
        Tracker = new Tracker(this);
    }

    public virtual void Begin() { }
    public virtual void End() { }

    public virtual void Update()
    {
        Entities.UpdateLists();
        if (!Paused)
        {
            TimeActive += Engine.DeltaTime;
            foreach (var entity in Entities.ToArray())
                if (entity.Active)
                    entity.Update();
        }
        foreach (var renderer in Renderers)
            renderer.Update(this);
        var endOfFrame = OnEndOfFrame;
        OnEndOfFrame = null;
        endOfFrame?.Invoke();
    }

    public virtual void BeforeRender()
    {
        foreach (var renderer in Renderers)
            renderer.BeforeRender(this);
    }

    public virtual void Render()
    {
        foreach (var renderer in Renderers)
            if (renderer.Visible)
                renderer.Render(this);
    }

    public virtual void AfterRender()
    {
        foreach (var renderer in Renderers)
            renderer.AfterRender(this);
    }

    public void Add(Entity entity) => Entities.Add(entity);
    public void Add(Renderer renderer) => Renderers.Add(renderer);
    public void Remove(Entity entity) => Entities.Remove(entity);
}

public class EntityList(Scene scene) : IEnumerable<Entity>
{
    private readonly List<Entity> entities = [], adding = [], removing = [];

    public void Add(Entity entity) => adding.Add(entity);
    public void Remove(Entity entity) => removing.Add(entity);

    /// <summary>
    /// Entities keep the order they were added in; Monocle also sorts them by depth, which decides
    /// render order.
    /// </summary>
    public void UpdateLists()
    {
        foreach (var entity in adding.ToArray())
        {
            adding.Remove(entity);
            entities.Add(entity);
            entity.Added(scene);
        }
        foreach (var entity in removing.ToArray())
        {
            removing.Remove(entity);
            if (entities.Remove(entity))
                entity.Removed(scene);
        }
    }

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Tracker(Scene scene)
{
    /// <summary>
    /// Any entity that is a T is found, with no tracking set up; the game's tracker lists only the
    /// types registered for tracking.
    /// </summary>
    public List<Entity> GetEntities<T>() where T : Entity => [.. scene.Entities.Where(entity => entity is T)];
}

public class Entity
{
    public bool Active = true;
    public bool Visible = true;
    public Vector2 Position;
    public float Width, Height;
    public Scene Scene { get; private set; }
    public List<Component> Components { get; } = [];

    public Entity() { }
    public Entity(Vector2 position) => Position = position;

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Left => X;
    public float Right => X + Width;
    public float Top => Y;
    public float Bottom => Y + Height;

    public virtual void Added(Scene scene) => Scene = scene;
    public virtual void Removed(Scene scene) => Scene = null;

    public virtual void Update()
    {
        foreach (var component in Components.ToArray())
            if (component.Active)
                component.Update();
    }

    public virtual void Render()
    {
        foreach (var component in Components)
            if (component.Visible)
                component.Render();
    }

    public void Add(Component component)
    {
        Components.Add(component);
        component.Added(this);
    }
}

public class Component(bool active, bool visible)
{
    public bool Active = active;
    public bool Visible = visible;
    public Entity Entity { get; private set; }
    public Scene Scene => Entity?.Scene;
    public virtual void Added(Entity entity) => Entity = entity;
    public virtual void Update() { }
    public virtual void Render() { }
}

/// <summary>Runs an iterator, one step a frame; a yielded IEnumerator runs to its end first.</summary>
public class Coroutine : Component
{
    private readonly Stack<IEnumerator> running = new();
    public Coroutine(IEnumerator routine) : base(true, false) => running.Push(routine);

    /// <summary>
    /// Unlike Monocle's Coroutine, a yielded number is no wait, and entering or leaving a nested
    /// iterator costs no frame; a finished coroutine is neither flagged nor removed.
    /// </summary>
    public override void Update()
    {
        while (running.Count > 0)
        {
            var top = running.Peek();
            if (!top.MoveNext())
            {
                running.Pop();
                continue;
            }
            if (top.Current is IEnumerator nested)
            {
                running.Push(nested);
                continue;
            }
            return;
        }
    }
}

public abstract class Renderer
{
    public bool Visible = true;
    public virtual void Update(Scene scene) { }
    public virtual void BeforeRender(Scene scene) { }
    public virtual void Render(Scene scene) { }
    public virtual void AfterRender(Scene scene) { }
}

public class Camera
{
    public Vector2 Position { get; set; }
    public Viewport Viewport { get; set; } = new(0, 0, 320, 180);
    public float Zoom { get; set; } = 1;
    public float Angle { get; set; }
    public Vector2 Origin { get; set; }
    public float X { get => Position.X; set => Position = new Vector2(value, Position.Y); }
    public float Y { get => Position.Y; set => Position = new Vector2(Position.X, value); }
    public float Left => Position.X;
    public float Right => Position.X + Viewport.Width;
    public float Top => Position.Y;
    public float Bottom => Position.Y + Viewport.Height;
    /// <summary>
    /// This is a translation only; Monocle's camera matrix also applies origin, zoom and angle.
    /// </summary>
    public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0);
}

public static class Calc
{
    private static readonly Stack<Random> randoms = new();
    /// <summary>
    /// It is seeded with 1 here; Monocle starts from an unseeded Random.
    /// </summary>
    public static Random Random { get; private set; } = new(1);

    public static void PushRandom(Random random)
    {
        randoms.Push(Random);
        Random = random;
    }

    public static void PopRandom() => Random = randoms.Pop();
}

/// <summary>The input pressed this frame; the example and the tests set it before a frame.</summary>
public static class MInput
{
    public class MouseData
    {
        public enum MouseButtons { Left, Right, Middle }
    }

    public static readonly HashSet<Microsoft.Xna.Framework.Input.Keys> PressedKeys = [];
    public static readonly HashSet<Microsoft.Xna.Framework.Input.Buttons> PressedButtons = [];
    public static readonly HashSet<MouseData.MouseButtons> PressedMouseButtons = [];

    public static void Clear()
    {
        PressedKeys.Clear();
        PressedButtons.Clear();
        PressedMouseButtons.Clear();
    }
}

public abstract class VirtualAsset
{
    public string Name { get; protected set; }
    public int Width { get; protected set; }
    public int Height { get; protected set; }
}

public class VirtualRenderTarget : VirtualAsset
{
    public bool Depth { get; }
    public bool Preserve { get; }
    public int MultiSampleCount { get; }
    public bool IsDisposed { get; private set; }

    public VirtualRenderTarget(string name, int width, int height, bool depth, bool preserve, int multiSampleCount)
    {
        (Name, Width, Height, Depth, Preserve, MultiSampleCount) = (name, width, height, depth, preserve, multiSampleCount);
    }

    public void Dispose() => IsDisposed = true;
    public override string ToString() => $"{Name} {Width}x{Height}{(IsDisposed ? " disposed" : "")}";
}

public static class VirtualContent
{
    /// <summary>
    /// Only the object is made; the game also creates the graphics resource and registers it.
    /// </summary>
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0)
        => new(name, width, height, depth, preserve, multiSampleCount);
}
