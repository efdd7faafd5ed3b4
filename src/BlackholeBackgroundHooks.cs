/*
 * Detours BlackholeBG's BeforeRender so the background draws into a buffer sized to the
 * controller's current width, with its centre moved right by the side extension only for the
 * length of the original call. Each background that passes through the detour is remembered in a
 * weak table. After removing the detour, Dispose uses that table to resize every live buffer back
 * to the reference width. Allocation and release are delegates that can be swapped out; by default
 * a new target copies the old one's depth, preserve and multisample settings, and the old target
 * is disposed.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class BlackholeBackgroundHooks : IDisposable
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo Buffer = typeof(BlackholeBG).GetField("buffer", All)!;
    private static readonly FieldInfo Center = typeof(BlackholeBG).GetField("center", All)!;

    private readonly RenderController controller;
    private readonly Func<VirtualRenderTarget?, int, VirtualRenderTarget> allocate;
    private readonly Action<VirtualRenderTarget> release;
    private readonly Hook hook;
    /// <summary>
    /// Only the keys matter; values are placeholders, so backgrounds are tracked without keeping
    /// them alive.
    /// </summary>
    private readonly ConditionalWeakTable<BlackholeBG, object> backgrounds = [];

    internal BlackholeBackgroundHooks(RenderController controller,
        Func<VirtualRenderTarget?, int, VirtualRenderTarget>? allocate = null, Action<VirtualRenderTarget>? release = null)
    {
        this.controller = controller;
        this.allocate = allocate ?? ((previous, width) => VirtualContent.CreateRenderTarget("Black Hole", width, ViewGeometry.ReferenceHeight, previous?.Depth ?? false, previous?.Preserve ?? true, previous?.MultiSampleCount ?? 0));
        this.release = release ?? (target => target.Dispose());
        hook = new Hook(typeof(BlackholeBG).GetMethod("BeforeRender", All)!,
            new Action<Action<BlackholeBG, Scene>, BlackholeBG, Scene>(RenderToBuffer));
    }

    internal void RenderToBuffer(Action<BlackholeBG, Scene> original, BlackholeBG background, Scene scene)
    {
        // Registers the background for Dispose; GetValue adds an entry only the first time a
        // background is seen.
        backgrounds.GetValue(background, _ => new object());
        EnsureBuffer(background, controller.BufferWidth);
        var center = (Vector2)Center.GetValue(background)!;
        try
        {
            // The finally block puts the saved centre back even if the original throws, so the
            // shift is applied fresh each frame and never builds up.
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
        // Reallocates when the buffer is missing, disposed or the wrong size. The replacement is
        // stored before the old target is released, so the field never points at a released target
        // here.
        if (old is null || old.IsDisposed || old.Width != width || old.Height != ViewGeometry.ReferenceHeight)
        {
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
            // Only buffers whose width differs from the reference are reallocated; EnsureBuffer
            // also keeps the reference height.
            if (buffer is not null && !buffer.IsDisposed && buffer.Width != ViewGeometry.ReferenceWidth)
                EnsureBuffer(background.Key, ViewGeometry.ReferenceWidth);
        }

        backgrounds.Clear();
    }
}
