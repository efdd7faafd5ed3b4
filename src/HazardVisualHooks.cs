/*
 * Patches hazard rendering so lightning, seeker barriers, dust spinners and rising or sandwich
 * lava also draw in the widened margins while the controller reports wide rendering. Edge and
 * entity Visible checks in the lightning and barrier renderers are wrapped by IL patches, which
 * can turn a hidden edge visible when it lies inside the padded camera bounds. Dust that has not
 * established yet is drawn from a cached shallow clone, whose nodes are built while scene
 * registration and the static establish counter are held off. Lava draws a cached clone that is
 * widened by the side extension on both sides and synced with the original each frame. The update
 * hook advances that clone with its own random generator. Dispose undoes every hook and drops all
 * previews.
 */
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Monocle;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class HazardVisualHooks : IDisposable {
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo Disappearing = typeof(Lightning).GetField("disappearing", All)!;
    /// <summary>
    /// MemberwiseClone makes shallow copies, so reference fields of a clone still point at the
    /// original's objects unless they are replaced.
    /// </summary>
    private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", All)!;
    private static readonly FieldInfo[] DustNodes = new[] { "nodes", "LeftNodes", "RightNodes", "TopNodes", "BottomNodes" }
        .Select(name => typeof(DustGraphic).GetField(name, All)!).ToArray();
    private static readonly FieldInfo DustEyes = typeof(DustGraphic).GetField("eyes", All)!;
    private static readonly FieldInfo DustCounter = typeof(DustEdges).GetField("DustGraphicEstabledCounter", All)!;
    private static readonly Func<DustGraphic, bool> DustInView = typeof(DustGraphic).GetMethod("get_InView", All)!.CreateDelegate<Func<DustGraphic, bool>>();
    private readonly RenderController controller;
    /// <summary>
    /// Keys are the original graphics, and the table holds them weakly, so a preview lives no
    /// longer than its source.
    /// </summary>
    private readonly ConditionalWeakTable<DustGraphic, DustGraphic> previews = new();
    /// <summary>
    /// The IL-injected delegate in AddDustNodesIfInCamera reads this flag to skip adding the eye
    /// entity to the scene.
    /// </summary>
    private bool preparingDustPreview;
    private readonly ConditionalWeakTable<LavaRect, LavaRect> lavaPreviews = new();
    /// <summary>
    /// Preview lava resizes and updates draw from this generator through Calc.PushRandom, so they
    /// never consume whatever generator Calc.Random currently is.
    /// </summary>
    private readonly Random lavaRandom = new();
    private readonly List<IDisposable> hooks = [];

    internal HazardVisualHooks(RenderController controller) {
        this.controller = controller;
        // If any hook fails to install, the ones already added are disposed before the exception
        // is rethrown.
        try {
            foreach (string name in new[] { "Render", "OnRenderBloom" }) {
                PatchRenderer(typeof(LightningRenderer), name, true);
                PatchRenderer(typeof(SeekerBarrierRenderer), name, false);
            }
            hooks.Add(new Hook(typeof(DustGraphic).GetMethod("Render", All)!, new Action<Action<DustGraphic>, DustGraphic>(RenderDust)));
            hooks.Add(new ILHook(typeof(DustGraphic).GetMethod("AddDustNodesIfInCamera", All)!, il => {
                var cursor = new ILCursor(il);
                // The first Scene.Add call is replaced. The delegate takes the same scene and
                // entity arguments from the stack and only forwards them outside preview
                // preparation.
                if (!cursor.TryGotoNext(MoveType.Before, i => i.MatchCallvirt<Scene>("Add")))
                    throw new InvalidOperationException("Dust preview eye registration site changed");
                cursor.Remove();
                cursor.EmitDelegate<Action<Scene, Entity>>((scene, eyes) => {
                    if (!preparingDustPreview)
                        scene.Add(eyes);
                });
            }));
            On.Celeste.LavaRect.Render += RenderLava;
            On.Celeste.LavaRect.Update += UpdateLava;
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every ldfld of a field named Visible is visited. Before an Edge or Entity load, a Dup keeps
    /// the object reference under the loaded bool, and the delegate emitted after the load consumes
    /// both and leaves a bool. The renderer needs exactly one Edge site and, for lightning only,
    /// exactly one Entity site, or the patch throws.
    /// </summary>
    private void PatchRenderer(Type renderer, string name, bool lightning) {
        Type edgeType = renderer.GetNestedType("Edge", All)!;
        MethodInfo inView = edgeType.GetMethod("InView", All)!;
        // Only the seeker barrier edge gets its wave updated. Lightning passes null here.
        MethodInfo? updateWave = lightning ? null : edgeType.GetMethod("UpdateWave", All)!;
        FieldInfo parent = edgeType.GetField("Parent", All)!;
        hooks.Add(new ILHook(renderer.GetMethod(name, All)!, il => {
            var cursor = new ILCursor(il);
            int visibility = 0, lightningVisibility = 0;
            while (cursor.TryGotoNext(MoveType.Before,
                i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference { Name: "Visible" })) {
                var operand = (FieldReference)cursor.Next!.Operand;
                if (operand.DeclaringType.Name == "Edge") {
                    cursor.Emit(OpCodes.Dup);
                    cursor.Index++;
                    cursor.EmitDelegate<Func<object, bool, bool>>((edge, visible) => {
                        if (visible || !controller.RenderingWide)
                            return visible;
                        var owner = (Entity) parent.GetValue(edge)!;
                        // Only exact Lightning or SeekerBarrier owners are revealed, not
                        // subclasses.
                        if (owner.GetType() != (lightning ? typeof(Lightning) : typeof(SeekerBarrier)) || owner.Scene is not Level level)
                            return false;
                        var camera = level.Camera;
                        // The camera rectangle is padded 4 pixels on each side. A camera at
                        // (100.5, 50) with a 320 by 180 viewport gives (96, 46, 328, 188).
                        var bounds = new Rectangle((int) Math.Floor(camera.Left) - 4, (int) Math.Floor(camera.Top) - 4, camera.Viewport.Width + 8, camera.Viewport.Height + 8);
                        if (!(bool) inView.Invoke(edge, new object[] { bounds }))
                            return false;
                        updateWave?.Invoke(edge, new object[] { level.TimeActive * 3f });
                        return true;
                    });
                    visibility++;
                } else if (lightning && operand.DeclaringType.FullName == typeof(Entity).FullName) {
                    cursor.Emit(OpCodes.Dup);
                    cursor.Index++;
                    cursor.EmitDelegate<Func<Lightning, bool, bool>>(DrawLightning);
                    lightningVisibility++;
                } else cursor.Index++;
            }
            if (visibility != 1 || lightningVisibility != (lightning ? 1 : 0))
                throw new InvalidOperationException(renderer.Name + "." + name + " visibility sites changed");
        }));
    }

    /// <summary>
    /// A hidden exact Lightning in a Level that is not disappearing becomes visible when its bounds
    /// overlap the camera's bounds. Every other case keeps the original visibility.
    /// </summary>
    private bool DrawLightning(Lightning lightning, bool visible) {
        if (visible || !controller.RenderingWide || lightning.GetType() != typeof(Lightning) ||
            lightning.Scene is not Level level || (bool) Disappearing.GetValue(lightning)!)
            return visible;
        var camera = level.Camera;
        return lightning.Right > camera.Left && lightning.Left < camera.Right &&
            lightning.Bottom > camera.Top && lightning.Top < camera.Bottom;
    }

    private void RenderDust(Action<DustGraphic> original, DustGraphic graphic) {
        // The original graphic renders itself when wide rendering is off, when it has already
        // established, when its own InView is false, or when its entity is not exactly one of the
        // three spinner types.
        if (!controller.RenderingWide || graphic.Estableshed || !DustInView(graphic) ||
            (graphic.Entity.GetType() != typeof(DustStaticSpinner) &&
             graphic.Entity.GetType() != typeof(DustTrackSpinner) &&
             graphic.Entity.GetType() != typeof(DustRotateSpinner))) {
            original(graphic);
            return;
        }
        // The preview is built on first use and reused for later frames of the same graphic.
        var preview = previews.GetValue(graphic, source => PrepareDustPreview(source));
        original(preview);
        (DustEyes.GetValue(preview) as Entity)?.Render();
    }

    private DustGraphic PrepareDustPreview(DustGraphic graphic) {
        var preview = (DustGraphic) Clone.Invoke(graphic, null)!;
        foreach (var field in DustNodes)
            field.SetValue(preview, Activator.CreateInstance(field.FieldType));

        // A shallow copy would otherwise share the original's establish callback.
        preview.OnEstablish = null;
        // The static counter is zeroed while the preview builds its nodes and restored afterward.
        // The flag is cleared in the finally block even if building throws.
        int counter = (int) DustCounter.GetValue(null)!;
        try {
            DustCounter.SetValue(null, 0);
            preparingDustPreview = true;
            preview.AddDustNodesIfInCamera();
            return preview;
        } finally {
            preparingDustPreview = false;
            DustCounter.SetValue(null, counter);
        }
    }

    /// <summary>
    /// Any other lava surface, or any frame without a wide level, removes the cached preview, so
    /// UpdateLava stops advancing it.
    /// </summary>
    private void RenderLava(On.Celeste.LavaRect.orig_Render original, LavaRect surface) {
        var type = surface.Entity?.GetType();
        if (!controller.RenderingWideLevel || (type != typeof(RisingLava) && type != typeof(SandwichLava))) {
            lavaPreviews.Remove(surface);
            original(surface);
            return;
        }
        // The entity remains one logical object. Duplicate and widen it
        // only for this composition pass, then copy live state from the original.
        float extension = (float)controller.Geometry.SideExtension;
        var preview = lavaPreviews.GetValue(surface, source => (LavaRect) Clone.Invoke(source, null)!);
        // For a 320-wide surface with a 40 extension, the preview is 400 wide and placed 40 pixels
        // further left.
        float width = surface.Width + extension * 2f;
        // The preview only resizes when the wanted width changes, so its mesh and waves carry over
        // between frames.
        if (preview.Width != width) {
            Calc.PushRandom(lavaRandom);
            try {
                preview.Resize(width, surface.Height, surface.SurfaceStep);
            } finally { Calc.PopRandom(); }
        }
        preview.Position = surface.Position - new Vector2(extension, 0f);
        preview.Fade = surface.Fade;
        preview.Spikey = surface.Spikey;
        preview.UpdateMultiplier = surface.UpdateMultiplier;
        preview.SurfaceColor = surface.SurfaceColor;
        preview.EdgeColor = surface.EdgeColor;
        preview.CenterColor = surface.CenterColor;
        original(preview);
    }

    private void UpdateLava(On.Celeste.LavaRect.orig_Update original, LavaRect surface) {
        original(surface);
        // The preview advances right after its source, and only while a preview exists for that
        // surface.
        if (lavaPreviews.TryGetValue(surface, out var preview)) {
            Calc.PushRandom(lavaRandom);
            try { original(preview); } finally { Calc.PopRandom(); }
        }
    }

    /// <summary>
    /// Hooks are disposed newest first. This also handles a partly built instance, since the list
    /// only holds hooks that were installed.
    /// </summary>
    public void Dispose() {
        On.Celeste.LavaRect.Update -= UpdateLava;
        On.Celeste.LavaRect.Render -= RenderLava;
        for (int index = hooks.Count - 1; index >= 0; index--)
            hooks[index].Dispose();
        hooks.Clear();
        previews.Clear();
        lavaPreviews.Clear();
    }
}
