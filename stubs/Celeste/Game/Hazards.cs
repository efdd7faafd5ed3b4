// Stand-in for the host: hazards and their renderers, whose visibility and widths the mod patches. Not the game.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Celeste;

/// <summary>Visible only while it overlaps the camera and is not disappearing; drawn by LightningRenderer.</summary>
public class Lightning : Entity
{
    private bool disappearing;

    public Lightning(Vector2 position, float width, float height) : base(position) => (Width, Height) = (width, height);

    public override void Added(Scene scene)
    {
        base.Added(scene);
        foreach (var renderer in scene.Renderers.OfType<LightningRenderer>())
            renderer.Edges.Add(new(this));
    }

    /// <summary>Hides it; its edges stay with the renderers.</summary>
    public void Disappear() => disappearing = true;

    public override void Update()
    {
        var camera = this.Cam();
        Visible = !disappearing && Right > camera.Left && Left < camera.Right && Bottom > camera.Top && Top < camera.Bottom;
    }
}

/// <summary>One edge per lightning (its outline); an edge is visible while inside the padded camera view.</summary>
public class LightningRenderer : Renderer
{
    public class Edge(Lightning parent)
    {
        public Lightning Parent = parent;
        public bool Visible;
        public bool InView(Rectangle view) => view.Intersects(new((int)Parent.X, (int)Parent.Y, (int)Parent.Width, (int)Parent.Height));
    }

    public readonly List<Edge> Edges = [];

    public override void Update(Scene scene)
    {
        var camera = ((Level)scene).Camera;
        foreach (var edge in Edges)
            edge.Visible = edge.InView(new((int)camera.X - 4, (int)camera.Y - 4, 328, 188));
    }

    [MethodImpl(NoInlining)]
    public override void Render(Scene scene)
    {
        foreach (var edge in Edges)
        {
            if (edge.Parent.Visible)
                Draw.Rect(edge.Parent.Position, edge.Parent.Width, edge.Parent.Height, Color.DarkBlue);
            if (edge.Visible)
                Draw.Rect(edge.Parent.X, edge.Parent.Y, edge.Parent.Width, 1f, Color.Yellow);
        }
    }

    /// <summary>A glow over the view, then the bodies and edges.</summary>
    [MethodImpl(NoInlining)]
    public void OnRenderBloom(Scene scene)
    {
        var camera = ((Level)scene).Camera;
        Draw.Rect(camera.X, camera.Y, 320f, 180f, Color.LightYellow);
        foreach (var edge in Edges)
        {
            if (edge.Parent.Visible)
                Draw.Rect(edge.Parent.Position, edge.Parent.Width, edge.Parent.Height, Color.LightBlue);
            if (edge.Visible)
                Draw.Rect(edge.Parent.X, edge.Parent.Y, edge.Parent.Width, 1f, Color.White);
        }
    }
}

public class SeekerBarrier : Entity
{
    public SeekerBarrier(Vector2 position, float width, float height) : base(position) => (Width, Height) = (width, height);

    public override void Added(Scene scene)
    {
        base.Added(scene);
        foreach (var renderer in scene.Renderers.OfType<SeekerBarrierRenderer>())
            renderer.Edges.Add(new(this));
    }
}

/// <summary>One wavy top edge per barrier; an edge is visible (and its wave advances) while inside the padded camera view.</summary>
public class SeekerBarrierRenderer : Renderer
{
    public class Edge(SeekerBarrier parent)
    {
        public SeekerBarrier Parent = parent;
        public bool Visible;
        public float Wave;
        public bool InView(Rectangle view) => view.Intersects(new((int)Parent.X, (int)Parent.Y, (int)Parent.Width, (int)Parent.Height));
        public void UpdateWave(float time) => Wave = MathF.Sin(time);
    }

    public readonly List<Edge> Edges = [];

    public override void Update(Scene scene)
    {
        var camera = ((Level)scene).Camera;
        foreach (var edge in Edges)
            if (edge.Visible = edge.InView(new((int)camera.X - 4, (int)camera.Y - 4, 328, 188)))
                edge.UpdateWave(scene.TimeActive * 3f);
    }

    [MethodImpl(NoInlining)]
    public override void Render(Scene scene)
    {
        foreach (var edge in Edges)
            if (edge.Visible)
                Draw.Rect(edge.Parent.X, edge.Parent.Y + edge.Wave, edge.Parent.Width, 1f, Color.White);
    }

    [MethodImpl(NoInlining)]
    public void OnRenderBloom(Scene scene)
    {
        foreach (var edge in Edges)
            if (edge.Visible)
                Draw.Rect(edge.Parent.X, edge.Parent.Y + edge.Wave, edge.Parent.Width, 1f, Color.LightCyan);
    }
}

/// <summary>Clears the bloom area (the view with 10 px margins), then draws the hazards' bloom.</summary>
public class BloomRenderer : Renderer
{
    public override void Render(Scene scene) => Apply(scene);

    [MethodImpl(NoInlining)]
    public void Apply(Scene scene)
    {
        var camera = ((Level)scene).Camera;
        Draw.Rect(camera.X - 10f, camera.Y - 10f, 340f, 200f, Color.Black);
        foreach (var renderer in scene.Renderers)
        {
            (renderer as LightningRenderer)?.OnRenderBloom(scene);
            (renderer as SeekerBarrierRenderer)?.OnRenderBloom(scene);
        }
    }
}

/// <summary>Clears the dust buffer and draws the edge pass over it; at most 25 dust graphics establish a frame.</summary>
public class DustEdges : Renderer
{
    public static int DustGraphicEstabledCounter;

    public override void Update(Scene scene) => DustGraphicEstabledCounter = 0;

    [MethodImpl(NoInlining)]
    public override void BeforeRender(Scene scene)
    {
        Draw.Rect(0f, 0f, 320f, 180f, Color.Transparent);
        Draw.Rect(0f, 0f, 320f, 180f, Color.DarkSlateGray);
    }
}

/// <summary>Establishes (nodes and eyes) once in the camera view; draws its nodes once established.</summary>
public class DustGraphic() : Component(true, true)
{
    private sealed class Eyes(Vector2 position) : Entity(position)
    {
        public override void Render() => this.Mark("dust eyes");
    }

    private List<Vector2> nodes = [], LeftNodes = [], RightNodes = [], TopNodes = [], BottomNodes = [];
    private Entity eyes;
    public bool Estableshed;
    public Action OnEstablish;

    public bool InView
    {
        get
        {
            var camera = ((Level)Scene).Camera;
            return Entity.X > camera.Left - 16f && Entity.X < camera.Right + 16f && Entity.Y > camera.Top - 16f && Entity.Y < camera.Bottom + 16f;
        }
    }

    public override void Update()
    {
        if (!Estableshed)
            AddDustNodesIfInCamera();
    }

    [MethodImpl(NoInlining)]
    public void AddDustNodesIfInCamera()
    {
        if (Estableshed || !InView || DustEdges.DustGraphicEstabledCounter >= 25)
            return;
        DustEdges.DustGraphicEstabledCounter++;
        Estableshed = true;
        eyes = new Eyes(Entity.Position);
        Scene.Add(eyes);
        nodes.Add(Vector2.Zero);
        LeftNodes.Add(new(-4f, 0f));
        RightNodes.Add(new(4f, 0f));
        TopNodes.Add(new(0f, -4f));
        BottomNodes.Add(new(0f, 4f));
        OnEstablish?.Invoke();
    }

    [MethodImpl(NoInlining)]
    public override void Render()
    {
        foreach (var node in nodes)
            new MTexture("dust", 16, 16).DrawCentered(Entity.Position + node, Color.White);
    }
}

public class DustStaticSpinner : Entity
{
    public readonly DustGraphic Sprite = new();
    public DustStaticSpinner(Vector2 position) : base(position) => Add(Sprite);
}

public class DustTrackSpinner : Entity
{
    public readonly DustGraphic Sprite = new();
    public DustTrackSpinner(Vector2 position) : base(position) => Add(Sprite);
}

public class DustRotateSpinner : Entity
{
    public readonly DustGraphic Sprite = new();
    public DustRotateSpinner(Vector2 position) : base(position) => Add(Sprite);
}

/// <summary>A lava surface drawn as its rect at the entity's position plus Position.</summary>
public class LavaRect : Component
{
    public float Width, Height, Fade = 16f, Spikey, UpdateMultiplier = 1f;
    private float time;
    public int SurfaceStep;
    public Vector2 Position;
    public Color SurfaceColor = Color.Orange, EdgeColor = Color.OrangeRed, CenterColor = Color.DarkRed;

    public LavaRect(float width, float height, int step) : base(true, true) => Resize(width, height, step);

    /// <summary>Starts the surface wave at a random phase.</summary>
    public void Resize(float width, float height, int step) => (Width, Height, SurfaceStep, time) = (width, height, step, Calc.Random.NextSingle());

    [MethodImpl(NoInlining)]
    public override void Update() => time += UpdateMultiplier * Engine.DeltaTime;

    [MethodImpl(NoInlining)]
    public override void Render() => Draw.Rect(Entity.Position + Position, Width, Height, CenterColor);
}

/// <summary>Spans the camera's width with 10 px margins, following its left edge.</summary>
public class RisingLava : Entity
{
    public readonly LavaRect Lava = new(340f, 200f, 4);
    public RisingLava(Vector2 position) : base(position) => Add(Lava);

    public override void Update()
    {
        X = this.Cam().Left - 10f;
        base.Update();
    }
}

/// <summary>Lava above and below a 120 px gap, spanning the camera's width like RisingLava.</summary>
public class SandwichLava : Entity
{
    public readonly LavaRect TopRect = new(340f, 200f, 4) { Position = new(0f, -320f) }, BottomRect = new(340f, 200f, 4);

    public SandwichLava(Vector2 position) : base(position)
    {
        Add(TopRect);
        Add(BottomRect);
    }

    public override void Update()
    {
        X = this.Cam().Left - 10f;
        base.Update();
    }
}
