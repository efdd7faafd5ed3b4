// Stand-in for the host: entities whose camera edges, zoom and sprites the mod patches. Not the game.
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Celeste;

internal static class EntityStandIn
{
    public static Camera Cam(this Entity entity) => ((Level)entity.Scene).Camera;
    public static void Mark(this Entity entity, string name) => new MTexture(name, 8, 8).DrawCentered(entity.Position, Color.White);
}

/// <summary>Flies left from beyond the camera's right edge; reset once past the left edge.</summary>
public class Snowball : Entity
{
    public override void Added(Scene scene)
    {
        base.Added(scene);
        ResetPosition();
    }

    [MethodImpl(NoInlining)]
    public void ResetPosition() => Position = new Vector2(this.Cam().Right + 10f, this.Cam().Y + 90f);

    [MethodImpl(NoInlining)]
    public override void Update()
    {
        X -= 200f * Engine.DeltaTime;
        if (X < this.Cam().Left - 60f)
            ResetPosition();
    }

    public override void Render() => this.Mark("snowball");
}

/// <summary>State 0 chase, 1 charge up, 2 attack, 3 hurt.</summary>
public class AngryOshiro(Vector2 position) : Entity(position)
{
    public int State;

    [MethodImpl(NoInlining)]
    public override void Added(Scene scene)
    {
        base.Added(scene);
        X = this.Cam().Left - 32f;
    }

    public override void Update()
    {
        switch (State)
        {
            case 0: ChaseUpdate(); break;
            case 1: ChargeUpUpdate(); break;
            case 2: AttackUpdate(); break;
            default: HurtUpdate(); break;
        }
    }

    [MethodImpl(NoInlining)]
    private void ChaseUpdate() => X = this.Cam().Left + 32f;

    [MethodImpl(NoInlining)]
    private void ChargeUpUpdate() => X = this.Cam().Left + 16f;

    [MethodImpl(NoInlining)]
    private void AttackUpdate()
    {
        X += 300f * Engine.DeltaTime;
        if (X > this.Cam().Right + 32f)
            X = this.Cam().Left - 32f;
    }

    [MethodImpl(NoInlining)]
    private void HurtUpdate()
    {
        X -= 300f * Engine.DeltaTime;
        if (X < this.Cam().Left - 32f)
            State = 0;
    }

    public override void Render() => this.Mark("oshiro");
}

/// <summary>Moves by its speed and is removed once outside the camera.</summary>
public class FinalBossShot(Vector2 position, Vector2 speed) : Entity(position)
{
    [MethodImpl(NoInlining)]
    public override void Added(Scene scene) => base.Added(scene);

    [MethodImpl(NoInlining)]
    public override void Update()
    {
        Position += speed * Engine.DeltaTime;
        if (!((Level)Scene).IsInCamera(Position, 8f))
            Scene.Remove(this);
    }

    public override void Render() => this.Mark("boss shot");
}

/// <summary>Flings at once: zooms in, holds a frame, zooms back.</summary>
public class FlingBird : Entity
{
    public FlingBird(Vector2 position) : base(position) => Add(new Coroutine(DoFlingRoutine()));

    private IEnumerator DoFlingRoutine()
    {
        var level = (Level)Scene;
        yield return level.ZoomTo(new Vector2(160f, 90f), 1.5f, 0.2f);
        yield return null;
        yield return level.ZoomBack(0.2f);
    }
}

/// <summary>Shown only inside the camera view (16 px margin); its sprites are created on first view.</summary>
public class CrystalStaticSpinner(Vector2 position) : Entity(position)
{
    private bool expanded;

    public override void Update()
    {
        var camera = this.Cam();
        Visible = X > camera.Left - 16f && X < camera.Right + 16f && Y > camera.Top - 16f && Y < camera.Bottom + 16f;
        if (Visible && !expanded)
            CreateSprites();
    }

    [MethodImpl(NoInlining)]
    private void CreateSprites() => expanded = true;

    public override void Render()
    {
        if (expanded)
            this.Mark("spinner");
    }
}

/// <summary>Draws the hole at its center into its buffer; Render draws the buffer.</summary>
public class BlackholeBG : Backdrop
{
    private VirtualRenderTarget buffer;
    private Vector2 center = new(160f, 90f);

    [MethodImpl(NoInlining)]
    public override void BeforeRender(Scene scene)
    {
        buffer ??= VirtualContent.CreateRenderTarget("Black Hole", 320, 180);
        Draw.Rect(0f, 0f, buffer.Width, buffer.Height, Color.Black);
        new MTexture("black hole", 64, 64).DrawCentered(center, Color.White);
    }

    public override void Render(Scene scene)
    {
        if (buffer != null)
            Draw.SpriteBatch.Draw(Vector2.Zero, buffer, Color.White);
    }
}
