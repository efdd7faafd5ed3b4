/*
 * Widens the off-screen bounds of snowballs, angry Oshiro and boss shots in a wide view, and can
 * skip one bird routine's zoom. On-hooks give each entity a policy from the settings when it is
 * reset or added. IL hooks replace reads of Camera.Right and Camera.Left with delegates that add
 * Extension, and replace the boss shot's IsInCamera call with CheckShotVisibility. Every IL patch
 * counts the sites it rewrote and throws if the count is unexpected. If the constructor fails, it
 * disposes whatever it had installed before rethrowing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class EntityBoundsHooks : IDisposable
{
    private readonly RenderController controller;
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// An entity with no policy is treated the same as Original = true.
    /// </summary>
    private sealed class Policy
    {
        public bool Original = true;
    }
    private readonly ConditionalWeakTable<Entity, Policy> policies = [];
    /// <summary>
    /// Keyed by the fling routine's iterator object; an entry marks a zoom-in that was skipped and
    /// still awaits its zoom-out.
    /// </summary>
    private readonly ConditionalWeakTable<object, Level> skippedBirdZooms = [];
    private readonly List<ILHook> hooks = [];

    public EntityBoundsHooks(RenderController controller)
    {
        this.controller = controller;
        try
        {
            On.Celeste.Snowball.ResetPosition += ResetSnowball;
            On.Celeste.AngryOshiro.Added += AddOshiro;
            On.Celeste.FinalBossShot.Added += AddShot;
            // The trailing numbers are the expected counts of Right reads and Left reads in that
            // method.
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
                    // Level, point and padding stay on the stack. Ldarg_0 adds the shot, and the
                    // delegate consumes all four and leaves the bool that IsInCamera would have
                    // returned.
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
            Dispose();
            throw;
        }
    }

    private void ResetSnowball(On.Celeste.Snowball.orig_ResetPosition orig, Snowball snowball)
    {
        // The setting is read at reset time, so a change applies from the snowball's next reset.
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
        // With no policy, Original set, or a scene that is not a Level, this returns 0 and the
        // patched code behaves as unpatched.
        if (!policies.TryGetValue(entity, out var policy) || policy.Original || Engine.Scene is not Level level)
            return 0;
        return (float)controller.SelectGeometry(level).SideExtension;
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
                // isRight is captured per site, so each emitted delegate stays bound to the edge
                // it replaced.
                bool isRight = cursor.Next!.MatchCallvirt<Camera>("get_Right");
                if (isRight) right++;
                else left++;

                // The camera instance stays on the stack and, with the entity, feeds the delegate,
                // whose float replaces the getter's result.
                cursor.Remove();
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate((Camera camera, Entity entity)
                    => isRight ? camera.Right + Extension(entity) : camera.Left - Extension(entity));
            }

            if (right != expectedRight || left != expectedLeft)
                throw new InvalidOperationException($"{type.Name}.{method} edge shape changed");
        }));
    }

    private bool CheckShotVisibility(Level level, Vector2 point, float padding, FinalBossShot shot)
    {
        float extension = Extension(shot);
        // Otherwise the test uses a box widened by the extension on both sides, sized from the
        // reference dimensions, with padding kept on every edge.
        if (extension == 0)
            return level.IsInCamera(point, padding);
        return point.X >= level.Camera.X - extension - padding && point.X <= level.Camera.X + ViewGeometry.ReferenceWidth + extension + padding &&
            point.Y >= level.Camera.Y - padding && point.Y <= level.Camera.Y + ViewGeometry.ReferenceHeight + padding;
    }

    private void PatchBirdZoom()
    {
        var method = typeof(FlingBird).GetMethod("DoFlingRoutine", All)!;
        // DoFlingRoutine is an iterator, so its body runs in MoveNext of the state machine type
        // named by IteratorStateMachineAttribute.
        var state = method.GetCustomAttribute<IteratorStateMachineAttribute>()!.StateMachineType;
        hooks.Add(new ILHook(state.GetMethod("MoveNext", All)!, il =>
        {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<Level>(nameof(Level.ZoomTo))))
                throw new InvalidOperationException("Farewell bird zoom-in site changed");
            // The IEnumerator that ZoomTo returned is on the stack; Ldarg_0 passes the state
            // machine so zoom-in and zoom-out can be paired.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<IEnumerator, object, IEnumerator>>(BirdZoomIn);

            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<Level>(nameof(Level.ZoomBack))))
                throw new InvalidOperationException("Farewell bird zoom-out site changed");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<IEnumerator, object, IEnumerator>>(BirdZoomOut);
        }));
    }

    private IEnumerator BirdZoomIn(IEnumerator zoom, object fling)
    {
        // Skips only when the setting is on, the scene is a Level in area 10 and the selected
        // geometry is wider than the reference; otherwise the original zoom runs.
        if (!UltrawideModule.Settings.SkipFarewellBirdZoom || Engine.Scene is not Level level ||
            level.Session.Area.ID != 10 || controller.SelectGeometry(level).Width <= ViewGeometry.ReferenceWidth)
            return zoom;
        // ConditionalWeakTable.Add throws if this routine already holds an unmatched skipped
        // zoom-in.
        skippedBirdZooms.Add(fling, level);
        return Array.Empty<object>().GetEnumerator();
    }

    private IEnumerator BirdZoomOut(IEnumerator zoom, object fling)
    {
        // Remove both checks and consumes the mark, so a zoom-out is skipped only once and only
        // after its own zoom-in was skipped.
        return skippedBirdZooms.Remove(fling) ? Array.Empty<object>().GetEnumerator() : zoom;
    }

    public void Dispose()
    {
        On.Celeste.Snowball.ResetPosition -= ResetSnowball;
        On.Celeste.AngryOshiro.Added -= AddOshiro;
        On.Celeste.FinalBossShot.Added -= AddShot;
        // Hooks are disposed in reverse order of installation.
        for (int index = hooks.Count - 1; index >= 0; index--)
            hooks[index].Dispose();
        hooks.Clear();
    }
}
