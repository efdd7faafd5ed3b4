/*
 * Hooks several built-in Celeste backdrop, particle and effect methods so they fill a view wider
 * than the reference width whenever the controller reports a wide level. Every hook is installed
 * in the constructor. If any IL manipulator cannot find its expected site, it throws, and the
 * hooks already installed are disposed before the exception is rethrown. The injected delegates
 * read the controller (`Wide`, `Width`, `Side`, buffer and output widths) on every call, so
 * switching modes needs no re-patching. Render targets that get enlarged are remembered per owner
 * so `Dispose` can shrink them back after the hooks are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Monocle;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class VanillaEffectHooks : IDisposable {
    /// <summary>
    /// Includes non-public and static members, so the lookups can reach private render-target
    /// fields and private methods.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private readonly RenderController controller;
    /// <summary>
    /// Kept in install order; `Dispose` walks this list backwards.
    /// </summary>
    private readonly List<ILHook> hooks = new();
    /// <summary>
    /// Maps each object whose private render-target field was given a non-reference width to those
    /// fields. It is weak-keyed, so tracking an owner does not keep it alive.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, List<FieldInfo>> resizedOwners = new();
    /// <summary>
    /// True only when the last resize left the wipe target at a width other than 1922; `Dispose`
    /// then restores that width.
    /// </summary>
    private bool resizedWipe;
    /// <summary>
    /// Scratch buffer for `DrawBossStars`, reused across frames and replaced only when it is too
    /// small.
    /// </summary>
    private VertexPositionColor[] bossStars = Array.Empty<VertexPositionColor>();

    internal VanillaEffectHooks(RenderController controller) {
        this.controller = controller;
        try {
            // Period is the spacing in pixels between repeated sprites. The flag selects the
            // 4-argument (scale, rotation) `DrawCentered` overload rather than the 2-argument one.
            PatchParticles(typeof(RainFG), 384, true);
            PatchParticles(typeof(Petals), 352, true);
            PatchParticles(typeof(Starfield), 448, false);
            PatchParticles(typeof(WindSnowFG), 640, true);
            PatchParticles(typeof(Planets), 640, false);
            // Godray vertices are tiled every 384 pixels, aligned to the side extension, with 32
            // pixels of overdraw on the right.
            PatchVertices<VertexPositionColor>(typeof(Godrays), "Render", (matrix, vertices, count, effect, blend) => RepeatVertices(matrix, vertices, count, effect, blend, 384, Side, 32));
            // All three 330 literals become `Width + 10` in wide mode and stay 330 otherwise.
            PatchFloats(typeof(FinalBossStarfield), "Render", 330, 3, x => Wide ? Width + 10 : x);
            PatchVertices<VertexPositionColor>(typeof(FinalBossStarfield), "Render", DrawBossStars);
            // The 320 allocation width becomes the buffer width, and any existing target of the
            // wrong width is swapped for a resized one.
            ResizePrivateTarget(typeof(StarJumpController), "BlockFill");
            PatchVertices<VertexPositionColor>(typeof(StarJumpController), "BeforeRender", (matrix, vertices, count, effect, blend) => RepeatVertices(matrix, vertices, count, effect, blend, 320, Side, 0));
            ResizePrivateTarget(typeof(GlassBlockBg), "starsTarget", "beamsTarget");
            Patch(typeof(GlassBlockBg), "BeforeRender", il => {
                var c = new ILCursor(il);
                // Emitting after the literal lets the delegate consume the 320 and push the buffer
                // width in its place.
                if (!c.TryGotoNext(MoveType.After, i => i.MatchLdcI4(320))) {
                    throw new InvalidOperationException("Glass block drawing width site changed");
                }
                c.EmitDelegate<Func<int, int>>(_ => controller.BufferWidth);
                int count = 0;
                // Each load of a Star or Ray `Position.X` is rescaled. For example, when `Width`
                // is twice the reference width, x = 100 becomes 200.
                while (c.TryGotoNext(MoveType.After,
                    i => i.MatchLdflda(typeof(GlassBlockBg).FullName + "/Star", "Position") || i.MatchLdflda(typeof(GlassBlockBg).FullName + "/Ray", "Position"),
                    i => i.MatchLdfld<Vector2>(nameof(Vector2.X)))) {
                    c.EmitDelegate<Func<float, float>>(x => Wide ? x * Width / ViewGeometry.ReferenceWidth : x);
                    count++;
                }
                // Exactly one star site and one ray site are expected.
                if (count != 2) {
                    throw new InvalidOperationException($"Glass block effect position count: {count}");
                }
            });
            ResizePrivateTarget(typeof(MirrorSurfaces), "target");
            ResizePrivateTarget(typeof(NorthernLights), "buffer");
            Patch(typeof(NorthernLights), "BeforeRender", il => {
                var c = new ILCursor(il);
                int count = 0;
                // After a match the cursor sits past the field load. Stepping back two places puts
                // it just after `Matrix.Identity`, so the delegate stretches that matrix
                // horizontally before it is used.
                while (c.TryGotoNext(MoveType.After,
                    i => i.MatchCall<Matrix>("get_Identity"),
                    i => i.MatchLdarg(0),
                    i => i.MatchLdfld<NorthernLights>("gradient") || i.MatchLdfld<NorthernLights>("verts"))) {
                    c.Index -= 2;
                    c.EmitDelegate<Func<Matrix, Matrix>>(matrix => Wide ? Matrix.CreateScale(Width / ViewGeometry.ReferenceWidth, 1, 1) * matrix : matrix);
                    count++;
                }
                if (count != 2) {
                    throw new InvalidOperationException($"Northern lights layer matrix count: {count}");
                }
                // The particle search restarts from the top, because the matrix loop left the
                // cursor at the end.
                c.Index = 0;
                if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Draw), "Rect"))) {
                    throw new InvalidOperationException("Northern lights particle draw site changed");
                }
                // The removed `Draw.Rect` call's arguments are still on the stack and are consumed
                // by the replacement, which draws the original rect and then repeats it every 320
                // pixels while x is below `Width`.
                c.Remove();
                c.EmitDelegate<Action<Vector2, float, float, Color>>((p, w, h, color) => {
                    Draw.Rect(p, w, h, color);
                    if (!Wide) {
                        return;
                    }
                    for (p.X += 320; p.X < Width; p.X += 320) {
                        Draw.Rect(p, w, h, color);
                    }
                });
            });
            // `Side` is zero outside wide mode, so the 160 offset is unchanged there.
            PatchFloats(typeof(SummitCloud), "get_RenderPosition", 160, 1, x => x + Side);
            PatchFloats(typeof(BigWaterfall), "get_RenderPosition", 160, 1, x => x + Side);
            Patch(typeof(SeekerEffectsController), "Update", il => {
                var c = new ILCursor(il);
                // The delegate is inserted just before the setter, so it rewrites the origin value
                // being passed in.
                if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Distort), "set_AnxietyOrigin"))) {
                    throw new InvalidOperationException("Seeker anxiety origin site changed");
                }
                c.EmitDelegate<Func<Vector2, Vector2>>(p => {
                    if (Engine.Scene is Level level) {
                        var geometry = controller.SelectGeometry(level);
                        // Converts a fraction of the reference width into a fraction of the wider
                        // geometry. It applies in any `Level`, whatever `Wide` is. For example, x
                        // = 0 becomes SideExtension / Width, which moves the old left edge inward
                        // by the side extension.
                        p.X = (float)((p.X * ViewGeometry.ReferenceWidth + geometry.SideExtension) / geometry.Width);
                    }
                    return p;
                });
            });
            // Widens the 322-pixel span by both side extensions.
            PatchFloats(typeof(FormationBackdrop), "Render", 322, 1, x => x + Side * 2);
            Patch(typeof(Overlay), "RenderFade", il => {
                var c = new ILCursor(il);
                if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Draw), "Rect"))) {
                    throw new InvalidOperationException("Overlay fade draw site changed");
                }
                c.Remove();
                c.EmitDelegate<Action<float, float, float, float, Color>>((x, y, w, h, color) => {
                    // Keeps the fade rect centred while widening it. With an output width of 2560,
                    // extra is 640, so the rect starts 320 further left and is 640 wider.
                    float extra = Wide ? controller.OutputWidth - 1920 : 0;
                    Draw.Rect(x - extra / 2, y, w + extra, h, color);
                });
            });
            Patch(typeof(StarfieldWipe), "BeforeRender", il => {
                var c = new ILCursor(il);
                // Emitted at index 0, so it runs at the start of every `BeforeRender`. It keeps
                // the wipe target two pixels wider than the rounded-up output width.
                c.EmitDelegate<Action>(() => {
                    int width = (int)Math.Ceiling(controller.OutputWidth) + 2;
                    if (Celeste.WipeTarget != null && Celeste.WipeTarget.Width != width) {
                        Celeste.WipeTarget = Resize(Celeste.WipeTarget, width);
                        // Returning to exactly 1922 clears the flag, since `Dispose` would then
                        // have nothing to undo.
                        resizedWipe = width != 1922;
                    }
                });
                c.Index = 0;
                if (!c.TryGotoNext(MoveType.After, i => i.MatchLdcR4(1922))) {
                    throw new InvalidOperationException("Starfield wipe fill width site changed");
                }
                // The fill width follows the output width, still with the same two-pixel margin.
                c.EmitDelegate<Func<float, float>>(_ => controller.OutputWidth + 2);
                c.Index = 0;
                // The preceding `ldc.r4` identifies the three-float `CreateTranslation` overload.
                // The delegate packs x, y, z into a `Vector3` with x scaled by output width /
                // 1920. The original call is then removed and the `Vector3` overload is called
                // instead, so the stack stays balanced.
                if (!c.TryGotoNext(MoveType.Before, i => i.MatchCall<Matrix>("CreateTranslation") && i.Previous?.OpCode == OpCodes.Ldc_R4)) {
                    throw new InvalidOperationException("Starfield wipe star position site changed");
                }
                c.EmitDelegate<Func<float, float, float, Vector3>>((x, y, z) => new Vector3(x * controller.OutputWidth / 1920, y, z));
                c.Remove();
                c.Emit(OpCodes.Call, typeof(Matrix).GetMethod("CreateTranslation", new[] { typeof(Vector3) })!);
            });
        } catch {
            // Removes any hooks installed before the failure, so no partial patch set stays
            // active.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// These three properties are read at draw time, not at patch time.
    /// </summary>
    private bool Wide => controller.RenderingWideLevel;
    private float Width => controller.VisualWidth;
    private float Side => Wide ? (float)controller.Geometry.SideExtension : 0;

    /// <summary>
    /// Replaces the single matching `MTexture.DrawCentered` call in `Render` with a delegate. The
    /// delegate draws the sprite and, in wide mode, repeats it every `period` pixels until x passes
    /// `Width` plus the sprite's extent, so a sprite straddling the right edge is still drawn.
    /// </summary>
    private void PatchParticles(Type type, float period, bool scaled) {
        Patch(type, "Render", il => {
            var c = new ILCursor(il);
            int count = 0;
            while (c.TryGotoNext(MoveType.Before, i => {
                if ((i.OpCode == OpCodes.Callvirt || i.OpCode == OpCodes.Call) && i.Operand is MethodReference method
                    && method.DeclaringType.FullName == typeof(MTexture).FullName && method.Name == "DrawCentered") {
                    return method.Parameters.Count == (scaled ? 4 : 2);
                }
                return false;
            })) {
                // The operand must be read before `Remove` drops the instruction.
                var method = (MethodReference)c.Next!.Operand;
                c.Remove();
                // The third parameter type tells the scale overloads apart: `Vector2` scale versus
                // `float` scale.
                if (scaled && method.Parameters[2].ParameterType.FullName == typeof(Vector2).FullName) {
                    c.EmitDelegate<Action<MTexture, Vector2, Color, Vector2, float>>((texture, p, color, scale, rotation) => {
                        texture.DrawCentered(p, color, scale, rotation);
                        if (!Wide) {
                            return;
                        }
                        // Uses the larger scaled side, so a rotated sprite is not cut off at the
                        // edge. With period 384 and a sprite at x = 100, copies land at 484, 868,
                        // and so on.
                        float extent = Math.Max(texture.Width * Math.Abs(scale.X), texture.Height * Math.Abs(scale.Y));
                        for (p.X += period; p.X < Width + extent; p.X += period) {
                            texture.DrawCentered(p, color, scale, rotation);
                        }
                    });
                } else if (scaled && method.Parameters[2].ParameterType.MetadataType == MetadataType.Single) {
                    c.EmitDelegate<Action<MTexture, Vector2, Color, float, float>>((texture, p, color, scale, rotation) => {
                        texture.DrawCentered(p, color, scale, rotation);
                        if (!Wide) {
                            return;
                        }
                        float extent = Math.Max(texture.Width, texture.Height) * Math.Abs(scale);
                        for (p.X += period; p.X < Width + extent; p.X += period) {
                            texture.DrawCentered(p, color, scale, rotation);
                        }
                    });
                } else if (!scaled) {
                    c.EmitDelegate<Action<MTexture, Vector2, Color>>((texture, p, color) => {
                        texture.DrawCentered(p, color);
                        if (!Wide) {
                            return;
                        }
                        for (p.X += period; p.X < Width + texture.Width; p.X += period) {
                            texture.DrawCentered(p, color);
                        }
                    });
                } else {
                    // Neither scale overload matched.
                    throw new InvalidOperationException($"Unexpected {type.Name} particle draw signature: {method}");
                }
                count++;
            }
            // Zero or several matching calls fail the patch, and the message lists every draw-like
            // call for diagnosis.
            if (count != 1) {
                throw new InvalidOperationException($"{type.Name}.Render particle draw count: {count}. " +
                    string.Join(", ", il.Body.Instructions.Where(i => i.Operand is MethodReference method && method.Name.Contains("Draw")).Select(i => i.ToString())));
            }
        });
    }

    /// <summary>
    /// Draws the full batch once, then draws copies offset by 384-pixel steps that leave out the
    /// first six vertices. Those six vertices therefore appear only once.
    /// </summary>
    private void DrawBossStars(Matrix matrix, VertexPositionColor[] vertices, int count, Effect effect, BlendState blend) {
        GFX.DrawVertices(matrix, vertices, count, effect, blend);
        if (!Wide || count <= 6) {
            return;
        }
        // Growing to the full input length guarantees room for `count - 6` vertices and limits how
        // often the buffer is reallocated.
        if (bossStars.Length < count - 6) {
            bossStars = new VertexPositionColor[vertices.Length];
        }
        Array.Copy(vertices, 6, bossStars, 0, count - 6);
        for (float x = 384; x < Width + 32; x += 384) {
            GFX.DrawVertices(Matrix.CreateTranslation(x, 0, 0) * matrix, bossStars, count - 6, effect, blend);
        }
    }

    /// <summary>
    /// Outside wide mode this draws once, untranslated. Otherwise copies start at the first
    /// multiple of `period` left of `origin`. For example, origin 40 and period 384 give starts at
    /// -344, 40, 424, and so on while below `Width + margin`; origin 0 starts at 0.
    /// </summary>
    private void RepeatVertices<T>(Matrix matrix, T[] vertices, int count, Effect effect, BlendState blend, int period, float origin, int margin)
        where T : struct, IVertexType {
        if (!Wide) {
            GFX.DrawVertices(matrix, vertices, count, effect, blend);
            return;
        }
        for (float x = origin - period * MathF.Ceiling(origin / period); x < Width + margin; x += period) {
            GFX.DrawVertices(Matrix.CreateTranslation(x, 0, 0) * matrix, vertices, count, effect, blend);
        }
    }

    /// <summary>
    /// Only the first `GFX.DrawVertices` call with type argument T is replaced. The `draw` delegate
    /// receives exactly the arguments the original call would have taken.
    /// </summary>
    private void PatchVertices<T>(Type type, string method, Action<Matrix, T[], int, Effect, BlendState> draw) where T : struct, IVertexType {
        Patch(type, method, il => {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.Before, i => {
                if (i.MatchCall(typeof(GFX), "DrawVertices") && i.Operand is GenericInstanceMethod gm) {
                    return gm.GenericArguments[0].FullName == typeof(T).FullName;
                }
                return false;
            })) {
                throw new InvalidOperationException(type.Name + "." + method + " vertex draw site changed");
            }
            c.Remove();
            c.EmitDelegate(draw);
        });
    }

    private void ResizePrivateTarget(Type type, params string[] names) {
        // Fields are resolved before hooking, so a missing field fails with
        // `MissingFieldException` instead of an IL error.
        var fields = names.Select(name => type.GetField(name, All) ?? throw new MissingFieldException(type.Name, name)).ToArray();
        Patch(type, "BeforeRender", il => {
            var c = new ILCursor(il);
            foreach (var field in fields) {
                // Each field is searched from the top of the method, and only its first load is
                // redirected.
                c.Index = 0;
                if (!c.TryGotoNext(MoveType.Before, i => i.MatchLdfld(type, field.Name))) {
                    throw new InvalidOperationException(type.Name + "." + field.Name + " allocation guard changed");
                }
                // Duplicating the owner and then stepping past the `ldfld` leaves the owner and
                // the loaded target on the stack. The delegate's return value replaces the target
                // the method sees.
                c.Emit(OpCodes.Dup);
                c.Index += 1;
                c.EmitDelegate<Func<object, VirtualRenderTarget, VirtualRenderTarget>>((owner, current) => {
                    int width = controller.BufferWidth;
                    // Owners are recorded as soon as a non-reference width is in use, even before
                    // a resize, so `Dispose` knows what to restore.
                    if (width != ViewGeometry.ReferenceWidth) {
                        var fields = resizedOwners.GetValue(owner, _ => new List<FieldInfo>());
                        if (!fields.Contains(field)) {
                            fields.Add(field);
                        }
                    }
                    if (current != null && !current.IsDisposed && current.Width == width) {
                        return current;
                    }
                    // A null or disposed target is handed on as null instead of being resized.
                    if (current == null || current.IsDisposed) {
                        return null!;
                    }
                    var resized = Resize(current, width);
                    // The resized target is written back to the field, so later reads see it, not
                    // just this one load.
                    field.SetValue(owner, resized);
                    return resized;
                });
                // The allocation width after the guard is the next 320 literal.
                if (!c.TryGotoNext(MoveType.After, i => i.MatchLdcI4(320))) {
                    throw new InvalidOperationException(type.Name + "." + field.Name + " allocation width changed");
                }
                c.EmitDelegate<Func<int, int>>(_ => controller.BufferWidth);
            }
        });
    }

    /// <summary>
    /// Copies every setting except width and disposes the old target, so callers must store the
    /// returned target.
    /// </summary>
    private static VirtualRenderTarget Resize(VirtualRenderTarget old, int width) {
        var resized = VirtualContent.CreateRenderTarget(old.Name, width, old.Height, old.Depth, old.Preserve, old.MultiSampleCount);
        old.Dispose();
        return resized;
    }

    /// <summary>
    /// Every `ldc.r4` equal to `value` is passed through `replacement`. The hit count must equal
    /// `expected`, which catches a method whose IL differs from what the patch assumes.
    /// </summary>
    private void PatchFloats(Type type, string method, float value, int expected, Func<float, float> replacement) {
        Patch(type, method, il => {
            var c = new ILCursor(il);
            int count = 0;
            while (c.TryGotoNext(MoveType.After, i => i.MatchLdcR4(value))) {
                c.EmitDelegate(replacement);
                count++;
            }
            if (count != expected) {
                throw new InvalidOperationException($"{type.Name}.{method}: expected {expected} matches for {value}, got {count}");
            }
        });
    }

    /// <summary>
    /// An `ILHook` is applied when constructed, so it joins the list only if its manipulator
    /// succeeded.
    /// </summary>
    private void Patch(Type type, string name, ILContext.Manipulator patch) =>
        hooks.Add(new ILHook(type.GetMethod(name, All)!, patch));

    /// <summary>
    /// Also called from the constructor's failure path, so it must tolerate a partially built hook
    /// list.
    /// </summary>
    public void Dispose() {
        for (int i = hooks.Count - 1; i >= 0; i--) {
            hooks[i].Dispose();
        }
        hooks.Clear();
        foreach (var entry in resizedOwners) {
            foreach (var field in entry.Value) {
                // Only live targets still off the reference width are shrunk back.
                if (field.GetValue(entry.Key) is VirtualRenderTarget target && !target.IsDisposed && target.Width != ViewGeometry.ReferenceWidth) {
                    field.SetValue(entry.Key, Resize(target, ViewGeometry.ReferenceWidth));
                }
            }
        }
        resizedOwners.Clear();
        // The hooks are gone by this point, so the wipe target is restored to the 1922 width the
        // unpatched fill expects.
        if (resizedWipe && Celeste.WipeTarget != null && !Celeste.WipeTarget.IsDisposed) {
            Celeste.WipeTarget = Resize(Celeste.WipeTarget, 1922);
        }
        resizedWipe = false;
    }
}
