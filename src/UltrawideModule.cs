using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class BlackholeBackgroundHooks : IDisposable
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly System.Reflection.FieldInfo Buffer = typeof(BlackholeBG).GetField("buffer", All)!;
    private static readonly System.Reflection.FieldInfo Center = typeof(BlackholeBG).GetField("center", All)!;

    private readonly RenderController controller;
    private readonly Func<VirtualRenderTarget?, int, VirtualRenderTarget> allocate;
    private readonly Action<VirtualRenderTarget> release;
    private readonly Hook hook;
    private readonly ConditionalWeakTable<BlackholeBG, object> backgrounds = [];

    internal BlackholeBackgroundHooks(RenderController controller,
        Func<VirtualRenderTarget?, int, VirtualRenderTarget>? allocate = null, Action<VirtualRenderTarget>? release = null)
    {
        this.controller = controller;
        this.allocate = allocate ?? ((previous, width) => VirtualContent.CreateRenderTarget("Black Hole", width, 180, previous?.Depth ?? false, previous?.Preserve ?? true, previous?.MultiSampleCount ?? 0));
        this.release = release ?? (target => target.Dispose());
        hook = new Hook(typeof(BlackholeBG).GetMethod("BeforeRender", All)!,
            new Action<Action<BlackholeBG, Scene>, BlackholeBG, Scene>(RenderToBuffer));
    }

    internal void RenderToBuffer(Action<BlackholeBG, Scene> original, BlackholeBG background, Scene scene)
    {
        // Registering the background lets Dispose shrink its buffer back; the weak table does not
        // keep it alive.
        backgrounds.GetValue(background, _ => new object());
        EnsureBuffer(background, controller.BufferWidth);
        var center = (Vector2)Center.GetValue(background)!;
        try
        {
            // The center is shifted right by SideExtension so the hole stays centered in the
            // widened buffer; the finally block puts it back even if the original throws.
            Center.SetValue(background, center + new Vector2((float)controller.Geometry.SideExtension, 0));
            original(background, scene);
        }
        finally
        {
            Center.SetValue(background, center);
        }
    }

    private void EnsureBuffer(BlackholeBG background, int width)
    {
        var old = (VirtualRenderTarget?)Buffer.GetValue(background);
        if (old is null || old.IsDisposed || old.Width != width || old.Height != 180)
        {
            // The replacement is allocated from the old target's settings and stored before the
            // old one is released, so the field never points at a disposed target.
            var replacement = allocate(old, width);
            Buffer.SetValue(background, replacement);
            if (old is not null)
                release(old);
        }
    }

    public void Dispose()
    {
        hook.Dispose();
        foreach (var background in backgrounds)
        {
            var buffer = (VirtualRenderTarget?)Buffer.GetValue(background.Key);
            // After unhooking, widened buffers are shrunk back to 320.
            if (buffer is not null && !buffer.IsDisposed && buffer.Width != 320)
                EnsureBuffer(background.Key, 320);
        }

        backgrounds.Clear();
    }
}

internal static class BoundaryColors
{
    internal static readonly BoundaryColorPreset[] Choices = Enum.GetValues<BoundaryColorPreset>();

    internal static Color Resolve(BoundaryColorPreset preset) => preset switch
    {
        BoundaryColorPreset.Yellow => Color.Yellow,
        BoundaryColorPreset.White => Color.White,
        BoundaryColorPreset.Black => Color.Black,
        BoundaryColorPreset.Cyan => Color.Cyan,
        BoundaryColorPreset.Magenta => Color.Magenta,
        _ => Color.Transparent,
    };
}

internal static class BoundaryAppearance
{
    internal static readonly int[] Thicknesses = [1, 2, 3, 4, 6, 8, 12];
    /// <summary>
    /// Off is excluded so the color slider cannot pick it; a stored Off starts the slider at the
    /// first color.
    /// </summary>
    internal static readonly BoundaryColorPreset[] Colors = [.. BoundaryColors.Choices.Where(color => color != BoundaryColorPreset.Off)];

    internal static int NormalizeThickness(int value)
        => Thicknesses.MinBy(choice => Math.Abs((long)value - choice));

    internal static Color OutlineColor(BoundaryOutlinePreset preset, Color border) => preset switch
    {
        BoundaryOutlinePreset.Black => Color.Black,
        BoundaryOutlinePreset.White => Color.White,
        BoundaryOutlinePreset.Auto => border.R * 299 + border.G * 587 + border.B * 114 >= 128000 ? Color.Black : Color.White,
        _ => Color.Transparent,
    };
}

internal static class BoundaryMenu
{
    private sealed class BoundarySection : TextMenuExt.SubMenu
    {
        public BoundarySection() : base("16:9 Boundary", false)
        {
        }

        public override void Render(Vector2 position, bool highlighted)
        {
            // Passing highlighted && !Focused keeps the header from drawing as highlighted while
            // its own items are open.
            base.Render(position, highlighted && !Focused);
        }
    }

    internal static void PatchArrow(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchLdfld<TextMenuExt.SubMenu>("Focused")))
            throw new InvalidOperationException("Submenu arrow focus site changed");
        cursor.Emit(OpCodes.Ldarg_0);
        cursor.Emit(OpCodes.Ldarg_2);
        // The match leaves the Focused value on the stack; this and the method's second argument
        // are pushed after it so the delegate gets them in that order and substitutes that
        // argument only for a BoundarySection.
        cursor.EmitDelegate((bool focused, TextMenuExt.SubMenu menu, bool selected)
            => menu is BoundarySection ? selected : focused);
    }

    internal static TextMenuExt.SubMenu Create(UltrawideSettings settings)
    {
        var section = new BoundarySection();
        section.Add(new TextMenu.OnOff("Enabled", settings.BoundaryEnabled)
            .Change(value => settings.BoundaryEnabled = value));
        section.Add(new TextMenu.Slider("Color", index => BoundaryAppearance.Colors[index].ToString(),
            0, BoundaryAppearance.Colors.Length - 1, Math.Max(0, Array.IndexOf(BoundaryAppearance.Colors, settings.BoundaryColor)))
            .Change(index => settings.BoundaryColor = BoundaryAppearance.Colors[index]));
        section.Add(new TextMenu.Slider("Thickness", index => $"{BoundaryAppearance.Thicknesses[index]} px",
            0, BoundaryAppearance.Thicknesses.Length - 1, Array.IndexOf(BoundaryAppearance.Thicknesses, settings.BoundaryThickness))
            .Change(index => settings.BoundaryThickness = BoundaryAppearance.Thicknesses[index]));
        section.Add(new TextMenu.Slider("Outline", index => ((BoundaryOutlinePreset)index).ToString(),
            0, 3, (int)settings.BoundaryOutline)
            .Change(index => settings.BoundaryOutline = (BoundaryOutlinePreset)index));
        // Indices 1 to 4 give 25% to 100%. A stored value is truncated, so 60 shows as 50%.
        section.Add(new TextMenu.Slider("Opacity", index => $"{index * 25}%",
            1, 4, settings.BoundaryOpacity / 25)
            .Change(index => settings.BoundaryOpacity = index * 25));
        section.Add(new TextMenu.Slider("Border Style", index => index == 2 ? "Corners Only" : ((BoundaryStylePreset)index).ToString(),
            0, 2, (int)settings.BoundaryStyle)
            .Change(index => settings.BoundaryStyle = (BoundaryStylePreset)index));
        section.Add(new TextMenu.Slider("Dim Outside 16:9", index => $"{index * 10}%", 0, 10, settings.BoundaryDim / 10)
            .Change(index => settings.BoundaryDim = index * 10));
        return section;
    }
}

internal static class BoundaryOverlay
{
    private const float Height = 1080;
    private const float ReferenceWidth = 1920;
    private const float DashLength = 24;
    private const float DashPeriod = 40;
    private const float CornerLength = 72;

    internal static void Draw(ViewGeometry geometry, UltrawideSettings settings, Action<float, float, float, float, Color> draw)
    {
        // A width of 320 means there is nothing outside 16:9 to mark.
        if (!settings.BoundaryEnabled || geometry.Width <= 320)
            return;

        // SideExtension is in 320x180 units; times 6 gives 1920x1080 overlay units. An extension
        // of 40 puts the line at 240 and the right edge at 2160.
        float left = MathF.Floor((float)geometry.SideExtension * 6);

        float right = left + ReferenceWidth;
        if (settings.BoundaryDim > 0)
        {
            var dim = Color.Black * (settings.BoundaryDim / 100f);
            draw(0, 0, left, Height, dim);
            draw(right, 0, left, Height, dim);
        }

        var border = BoundaryColors.Resolve(settings.BoundaryColor);
        var outline = BoundaryAppearance.OutlineColor(settings.BoundaryOutline, border);
        float opacity = settings.BoundaryOpacity / 100f;
        bool ringed = outline.A != 0;
        float thickness = settings.BoundaryThickness;
        // With an outline, 1 px rings sit on both sides of the border, so the frame grows by
        // thickness + 2. outerLeft pushes it outward so its inner edge stays on the 16:9 line.
        float total = thickness + (ringed ? 2 : 0);
        float outerLeft = left - total;
        float outerWidth = ReferenceWidth + 2 * total;

        void clip(float start, float end, float clipStart, float clipEnd, Action<float, float> segment)
        {
            start = Math.Max(start, clipStart);
            end = Math.Min(end, clipEnd);
            if (end > start)
                segment(start, end - start);
        }

        void band(float length, float clipStart, float clipEnd, Action<float, float> segment)
        {
            if (settings.BoundaryStyle == BoundaryStylePreset.Solid)
            {
                clip(0, length, clipStart, clipEnd, segment);
                return;
            }

            if (settings.BoundaryStyle == BoundaryStylePreset.CornersOnly)
            {
                // Capped at half the length so the two corner pieces never overlap.
                float cornerLength = Math.Min(CornerLength, length / 2);
                clip(0, cornerLength, clipStart, clipEnd, segment);
                clip(length - cornerLength, length, clipStart, clipEnd, segment);
                return;
            }

            // Count is round((length + 16) / 40), at least 2, and dashes run from 0 to length - 24
            // so both ends get one. For 1080: 1096 / 40 = 27.4, so 27 dashes about 40.6 apart.
            int count = Math.Max(2, (int)MathF.Round((length + DashPeriod - DashLength) / DashPeriod));
            for (int index = 0; index < count; index++)
            {
                float position = MathF.Round(index * (length - DashLength) / (count - 1));
                clip(position, position + DashLength, clipStart, clipEnd, segment);
            }
        }

        void rectangle(float inset, float width, Color color)
        {
            band(Height, inset, Height - inset, (start, length) =>
            {
                draw(outerLeft + inset, start, width, length, color);
                draw(right + total - inset - width, start, width, length, color);
            });
            // The top and bottom spans are clipped between the side bars so translucent corners
            // are not drawn twice.
            band(outerWidth, inset + width, outerWidth - inset - width, (start, length) =>
            {
                draw(outerLeft + start, inset, length, width, color);
                draw(outerLeft + start, Height - inset - width, length, width, color);
            });
        }

        if (ringed)
        {
            rectangle(0, 1, outline * opacity);
            rectangle(1, thickness, border * opacity);
            rectangle(1 + thickness, 1, outline * opacity);
        }
        else
        {
            rectangle(0, thickness, border * opacity);
        }
    }
}

internal sealed class EntityBoundsHooks : IDisposable
{
    private readonly RenderController renderer;
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private sealed class Policy
    {
        /// <summary>
        /// Original = true means the unpatched edges: Extension returns 0.
        /// </summary>
        public bool Original = true;
    }
    private readonly ConditionalWeakTable<Entity, Policy> policies = [];
    private readonly ConditionalWeakTable<object, Level> skippedBirdZooms = [];
    private readonly List<ILHook> hooks = [];

    public EntityBoundsHooks(RenderController renderer)
    {
        this.renderer = renderer;
        try
        {
            On.Celeste.Snowball.ResetPosition += ResetSnowball;
            On.Celeste.AngryOshiro.Added += AddOshiro;
            On.Celeste.FinalBossShot.Added += AddShot;
            PatchEdges(typeof(Snowball), "ResetPosition", 1, 0);
            PatchEdges(typeof(Snowball), "Update", 0, 1);
            PatchEdges(typeof(AngryOshiro), "Added", 0, 1);
            PatchEdges(typeof(AngryOshiro), "ChaseUpdate", 0, 1);
            PatchEdges(typeof(AngryOshiro), "ChargeUpUpdate", 0, 1);
            PatchEdges(typeof(AngryOshiro), "AttackUpdate", 1, 1);
            PatchEdges(typeof(AngryOshiro), "HurtUpdate", 0, 1);

            hooks.Add(new ILHook(typeof(FinalBossShot).GetMethod("Update", All)!, il =>
            {
                var cursor = new ILCursor(il);
                int sites = 0;
                while (cursor.TryGotoNext(MoveType.Before,
                    instruction => instruction.MatchCallvirt<Level>(nameof(Level.IsInCamera))))
                {
                    // The stack already holds the Level, point and padding; this is appended so
                    // the shot's own policy decides. Exactly one call site is expected.
                    cursor.Remove();
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate<Func<Level, Vector2, float, FinalBossShot, bool>>(CheckShotVisibility);
                    sites++;
                }

                if (sites != 1)
                    throw new InvalidOperationException("Boss-shot visibility shape changed");
            }));

            PatchBirdZoom();
        }
        catch
        {
            // A failure partway through removes whatever was already applied before rethrowing.
            Dispose();
            throw;
        }
    }

    private void ResetSnowball(On.Celeste.Snowball.orig_ResetPosition orig, Snowball snowball)
    {
        // The policy is set before orig runs because ResetPosition itself reads a patched camera
        // edge; the same ordering holds for Oshiro's Added. It is captured per reset or add, so
        // changing the setting only affects entities from then on.
        policies.GetValue(snowball, _ => new Policy()).Original = UltrawideModule.Settings.PreserveSnowballs;
        orig(snowball);
    }

    private void AddOshiro(On.Celeste.AngryOshiro.orig_Added orig, AngryOshiro oshiro, Scene scene)
    {
        policies.GetValue(oshiro, _ => new Policy()).Original = UltrawideModule.Settings.PreserveOshiro;
        orig(oshiro, scene);
    }

    private void AddShot(On.Celeste.FinalBossShot.orig_Added orig, FinalBossShot shot, Scene scene)
    {
        policies.GetValue(shot, _ => new Policy()).Original = UltrawideModule.Settings.PreserveBossShots;
        orig(shot, scene);
    }

    private float Extension(Entity entity)
    {
        // Entities that never went through the Added or Reset hooks have no policy and get no
        // extension.
        if (!policies.TryGetValue(entity, out var policy) || policy.Original || Engine.Scene is not Level level)
            return 0;
        return (float)renderer.SelectGeometry(level).SideExtension;
    }

    private void PatchEdges(Type type, string method, int expectedRight, int expectedLeft)
    {
        hooks.Add(new ILHook(type.GetMethod(method, All)!, il =>
        {
            int right = 0;
            int left = 0;
            var cursor = new ILCursor(il);
            while (cursor.TryGotoNext(MoveType.Before,
                instruction => instruction.MatchCallvirt<Camera>("get_Right") || instruction.MatchCallvirt<Camera>("get_Left")))
            {
                // isRight is declared inside the loop, so each emitted delegate captures its own
                // value.
                bool isRight = cursor.Next!.MatchCallvirt<Camera>("get_Right");
                if (isRight) right++;
                else left++;

                cursor.Remove();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate((Camera camera, Entity entity)
                    => isRight ? camera.Right + Extension(entity) : camera.Left - Extension(entity));
            }

            // The per-method counts make a changed game method fail when hooked instead of
            // widening the wrong reads.
            if (right != expectedRight || left != expectedLeft)
                throw new InvalidOperationException($"{type.Name}.{method} edge shape changed");
        }));
    }

    private bool CheckShotVisibility(Level level, Vector2 point, float padding, FinalBossShot shot)
    {
        float extension = Extension(shot);
        if (extension == 0)
            return level.IsInCamera(point, padding);
        // This is the 320x180 camera view, widened only horizontally.
        return point.X >= level.Camera.X - extension - padding && point.X <= level.Camera.X + 320 + extension + padding &&
            point.Y >= level.Camera.Y - padding && point.Y <= level.Camera.Y + 180 + padding;
    }

    private void PatchBirdZoom()
    {
        var method = typeof(FlingBird).GetMethod("DoFlingRoutine", All)!;
        // DoFlingRoutine is an iterator, so its body, including the ZoomTo call, runs in the state
        // machine's MoveNext.
        var state = method.GetCustomAttribute<IteratorStateMachineAttribute>()!.StateMachineType;
        hooks.Add(new ILHook(state.GetMethod("MoveNext", All)!, il =>
        {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<Level>(nameof(Level.ZoomTo))))
                throw new InvalidOperationException("Farewell bird zoom-in site changed");
            cursor.Emit(OpCodes.Ldarg_0);
            // The IEnumerator returned by ZoomTo is passed with the state machine instance;
            // swapping in an empty enumerator makes that yield finish at once.
            cursor.EmitDelegate<Func<IEnumerator, object, IEnumerator>>(BirdZoomIn);

            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<Level>(nameof(Level.ZoomBack))))
                throw new InvalidOperationException("Farewell bird zoom-out site changed");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<IEnumerator, object, IEnumerator>>(BirdZoomOut);
        }));
    }

    private IEnumerator BirdZoomIn(IEnumerator zoom, object fling)
    {
        if (!UltrawideModule.Settings.SkipFarewellBirdZoom || Engine.Scene is not Level level ||
            level.Session.Area.ID != 10 || renderer.SelectGeometry(level).Width <= 320)
            return zoom;
        // Keyed by routine instance so ZoomBack is skipped only where this routine's zoom-in was
        // skipped; Remove succeeds once per entry.
        skippedBirdZooms.Add(fling, level);
        return Array.Empty<object>().GetEnumerator();
    }

    private IEnumerator BirdZoomOut(IEnumerator zoom, object fling)
    {
        return skippedBirdZooms.Remove(fling) ? Array.Empty<object>().GetEnumerator() : zoom;
    }

    public void Dispose()
    {
        On.Celeste.Snowball.ResetPosition -= ResetSnowball;
        On.Celeste.AngryOshiro.Added -= AddOshiro;
        On.Celeste.FinalBossShot.Added -= AddShot;
        // Hooks are removed in reverse order of creation.
        for (int index = hooks.Count - 1; index >= 0; index--)
            hooks[index].Dispose();
        hooks.Clear();
    }
}
