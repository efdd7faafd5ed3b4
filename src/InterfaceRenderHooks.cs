/*
 * Installs edits on game render methods so interface elements, fades and overlays line up with a
 * wider output. Each IL edit finds a specific instruction pattern and either inserts a delegate
 * that adjusts the value on the stack or swaps a call for one that widens the draw. The delegates
 * read the shared controller when each frame is drawn, so a single install follows later mode
 * changes. Most edits count their matches and throw unless the count is exact. The main menu uses
 * an On hook instead. Any failure during construction disposes everything installed so far.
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
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle
{
    // Interface compositions and authored overlays that otherwise assume a 1920-pixel output.
    internal sealed class InterfaceRenderHooks : IDisposable
    {
        /// <summary>
        /// Includes non-public and static members, so the lookups by name below can reach nested
        /// types and fields that are not public.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly RenderController controller;
        /// <summary>
        /// Every IL hook this instance installs is added here, and Dispose removes them in reverse
        /// order.
        /// </summary>
        private readonly List<ILHook> hooks = new List<ILHook>();

        internal InterfaceRenderHooks(RenderController controller)
        {
            this.controller = controller;
            try
            {
                // TalkComponentUI is looked up by name as a nested type of TalkComponent.
                foreach (Type type in new[] { typeof(TalkComponent).GetNestedType("TalkComponentUI", All), typeof(BirdTutorialGui) })
                    Patch(type, "Render", il =>
                    {
                        ILCursor cursor = new ILCursor(il);
                        // The delegate goes in before the first store to local 2, so the Vector2
                        // about to be stored passes through AlignWorldPrompt first.
                        if (!cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchStloc(2)))
                            throw new InvalidOperationException("World prompt screen-position local changed");
                        cursor.EmitDelegate<Func<Vector2, Vector2>>(AlignWorldPrompt);
                    });

                // CoreMessage reads Camera.Position as a Vector2, while MemorialText reads
                // Camera.X as a float, so WorldMessageAnchor takes a flag that picks the match and
                // the delegate type.
                foreach (Type type in new[] { typeof(CoreMessage), typeof(MemorialText) })
                    Patch(type, "Render", il => WorldMessageAnchor(il, type == typeof(CoreMessage)));
                Patch(typeof(Level), "Render", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    // Matches a Vector2 addition directly followed by a load of
                    // GameplayBuffers.Level; MoveType.After leaves the cursor past the load.
                    if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCall<Vector2>("op_Addition"),
                        instruction => instruction.MatchLdsfld(typeof(GameplayBuffers), "Level")))
                        throw new InvalidOperationException("Mirrored level composition site changed");
                    // Stepping back one instruction puts the delegate between the addition and the
                    // buffer load, so it receives the summed position.
                    cursor.Index--;
                    cursor.EmitDelegate<Func<Vector2, Vector2>>(p =>
                    {
                        // In mirror mode the composite shifts left by the unused buffer width; for
                        // example BufferWidth 480 and VisualWidth 420 subtract 60 from X.
                        if (controller.RenderingWideLevel && SaveData.Instance?.Assists.MirrorMode == true)
                            p.X -= controller.BufferWidth - controller.VisualWidth;
                        return p;
                    });
                });

                Patch(typeof(SpotlightWipe), "Render", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchLdsfld<SpotlightWipe>("FocusPoint")))
                        throw new InvalidOperationException("Spotlight wipe focus site changed");
                    cursor.EmitDelegate<Func<Vector2, Vector2>>(p =>
                    {
                        // Converts the focus point into reference-width space: with X 160, a side
                        // extension of 40 and VisualWidth 400, X becomes 200 × ReferenceWidth /
                        // 400, which is half the reference width.
                        if (controller.RenderingWideLevel)
                            p.X = (p.X + ExtraSide) * ViewGeometry.ReferenceWidth / controller.VisualWidth;
                        return p;
                    });
                });

                // Removed again in Dispose.
                On.Celeste.OuiMainMenu.Render += RenderMainMenu;

                Patch(typeof(TotalStrawberriesDisplay), "Render", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    while (cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCall<Vector2>("Lerp")))
                    {
                        cursor.EmitDelegate<Func<Vector2, Vector2>>(position => position + new Vector2(controller.HudLeftOffset, 0f));
                        patched++;
                    }
                    // Exactly one Vector2.Lerp result may be shifted by the HUD offset.
                    Require(patched, 1, "strawberry animation anchor");
                });

                Patch(typeof(SpeedrunTimerDisplay), "Render", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchStloc(0)))
                        throw new InvalidOperationException("Timer animation local changed");
                    // The float about to be stored in local 0 is shifted by the HUD offset.
                    cursor.EmitDelegate<Func<float, float>>(position => position + controller.HudLeftOffset);
                });

                Patch(typeof(HiresRenderer), "get_DrawToBuffer", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    // A delegate is inserted before each return, so the getter's result becomes
                    // false whenever wide rendering is active.
                    while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.OpCode == OpCodes.Ret))
                    {
                        cursor.EmitDelegate<Func<bool, bool>>(buffered => buffered && !controller.RenderingWide);
                        // The cursor stays on the ret after the emit, so it steps past it;
                        // otherwise the next search would match the same ret again.
                        cursor.Index++;
                        patched++;
                    }
                    Require(patched, 3, "HUD buffering exits");
                });

                Patch(typeof(HudRenderer), "RenderContent", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchCall(typeof(Draw), "Rect")))
                    {
                        // The Draw.Rect call is removed, and the delegate takes its five arguments
                        // from the stack in their place.
                        cursor.Remove();
                        cursor.EmitDelegate<Action<float, float, float, float, Color>>((x, y, width, height, color) =>
                        {
                            // The extra width is split across both sides: with OutputWidth 2560,
                            // extra is 640, x moves left 320 and width grows by 640.
                            float extra = controller.RenderingWide ? controller.OutputWidth - 1920f : 0f;
                            Draw.Rect(x - extra / 2f, y, width + extra, height, color);
                        });
                        patched++;
                    }
                    Require(patched, 1, "HUD background fade");
                });

                Patch(typeof(MountainModel), "ResetRenderTargets", il =>
                {
                    // Literal 1920 limits are swapped for the output width before the buffer-width
                    // reads are wrapped.
                    ReplaceWidthLimit(il);
                    FieldInfo bufferField = typeof(MountainModel).GetField("buffer", All);
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    while (cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<VirtualAsset>("get_Width")))
                    {
                        // Pushes the model instance so the delegate can read its buffer field.
                        cursor.Emit(OpCodes.Ldarg_0);
                        // The width is kept only while the buffer height equals min(1080,
                        // Engine.ViewHeight); otherwise the delegate returns -1.
                        cursor.EmitDelegate<Func<int, MountainModel, int>>((width, model) => ((VirtualRenderTarget)bufferField.GetValue(model)!).Height == Math.Min(1080, Engine.ViewHeight) ? width : -1);
                        patched++;
                    }
                    Require(patched, 1, "mountain buffer height guard");
                });
                // Both method names are patched, and each must hold exactly one Engine.Width read,
                // which becomes the rounded output width.
                foreach (string method in new[] { "BeforeRender", "orig_BeforeRender" })
                    Patch(typeof(MountainModel), method, il =>
                    {
                        ILCursor cursor = new ILCursor(il);
                        int patched = 0;
                        while (cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCall<Engine>("get_Width")))
                        {
                            cursor.EmitDelegate<Func<int, int>>(_ => (int)Math.Round(controller.OutputWidth));
                            patched++;
                        }
                        Require(patched, 1, "mountain projection width");
                    });

                Patch(typeof(MountainRenderer), "Render", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchCallvirt<MTexture>("Draw")))
                    {
                        // The three-argument texture draw is replaced by the overload that takes a
                        // scale, stretching only horizontally: at OutputWidth 2560 the X scale is
                        // about 1.333.
                        cursor.Remove();
                        cursor.EmitDelegate<Action<MTexture, Vector2, Vector2, Color>>((texture, position, origin, color) =>
                            texture.Draw(position, origin, color, new Vector2(controller.OutputWidth / 1920f, 1f)));
                        patched++;
                    }
                    Require(patched, 1, "mountain vignette");
                });

                Patch(typeof(HiresSnow), "Render", il =>
                {
                    ReplaceWidthLimit(il);
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    // The particle field is matched by name and by the full name of its declaring
                    // type, Celeste.HiresSnow/Particle.
                    while (cursor.TryGotoNext(MoveType.After, instruction => instruction.OpCode == OpCodes.Ldfld
                        && instruction.Operand is FieldReference field && field.Name == "Position" && field.DeclaringType.FullName == "Celeste.HiresSnow/Particle"))
                    {
                        // Each particle's X is scaled by OutputWidth / 1920, so snow spans the
                        // whole width while Y stays the same.
                        cursor.EmitDelegate<Func<Vector2, Vector2>>(position => new Vector2(position.X * controller.OutputWidth / 1920f, position.Y));
                        patched++;
                    }
                    Require(patched, 1, "menu snow coverage");
                });

                // The last argument is the exact number of Draw.Rect calls each method must
                // contain.
                PatchFullscreenFades(typeof(OuiTitleScreen), "orig_Render", 1);
                PatchFullscreenFades(typeof(OuiTitleScreen), "Render", 3);
                PatchFullscreenFades(typeof(KeyboardConfigUI), "Render", 5);
                PatchFullscreenFades(typeof(ButtonConfigUI), "Render", 5);
                Patch(typeof(TextMenuExt.SubMenu), "Render", BoundaryMenu.PatchArrow);

                Patch(typeof(ScreenWipe), "DrawPrimitives", il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(instruction => instruction.MatchCall<Matrix>("CreateScale")))
                        throw new InvalidOperationException("Wipe projection scale site changed");
                    // The float already on the stack and local 0, loaded next, become the
                    // arguments of WipeProjection in place of Matrix.CreateScale.
                    cursor.Remove();
                    cursor.Emit(OpCodes.Ldloc_0);
                    cursor.EmitDelegate<Func<float, Viewport, Matrix>>(WipeProjection);
                });

                // Single throws unless exactly one nested type name starts with "<Routine>";
                // "<>4__this" is the field of that routine type that holds the LevelExit it runs
                // for.
                Type routine = typeof(LevelExit).GetNestedTypes(All).Single(type => type.Name.StartsWith("<Routine>"));
                FieldInfo owner = routine.GetField("<>4__this", All);
                hooks.Add(new ILHook(routine.GetMethod("MoveNext", All)!, il =>
                {
                    ILCursor cursor = new ILCursor(il);
                    int patched = 0;
                    // Only Engine.Scene assignments whose previous instruction loads
                    // LevelExit.overworldLoader are matched.
                    while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchCall<Engine>("set_Scene") && instruction.Previous?.Operand is FieldReference field
                        && field.DeclaringType.FullName == "Celeste.LevelExit" && field.Name == "overworldLoader"))
                    {
                        cursor.Remove();
                        // The setter is removed, and the scene left on the stack plus the owning
                        // LevelExit, loaded through the routine's field, go to RequestMenuHandoff.
                        cursor.Emit(OpCodes.Ldarg_0);
                        cursor.Emit(OpCodes.Ldfld, owner);
                        cursor.EmitDelegate<Action<Scene, LevelExit>>(controller.RequestMenuHandoff);
                        patched++;
                    }
                    Require(patched, 1, "exit-to-menu scene handoff");
                }));
            }
            catch
            {
                // Undoes whatever was installed before the failure; the bare throw rethrows the
                // original exception.
                Dispose();
                throw;
            }
        }

        private void PatchFullscreenFades(Type type, string method, int expectedCalls)
        {
            Patch(type, method, il =>
            {
                ILCursor cursor = new ILCursor(il);
                int patched = 0;
                while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.MatchCall(typeof(Draw), "Rect")))
                {
                    cursor.Remove();
                    cursor.EmitDelegate<Action<float, float, float, float, Color>>((x, y, width, height, color) =>
                    {
                        // Only rects at least 1920 wide are widened, so narrower panels keep their
                        // size and position.
                        float extra = controller.RenderingWide && width >= 1920f ? controller.OutputWidth - 1920f : 0f;
                        Draw.Rect(x - extra / 2f, y, width + extra, height, color);
                    });
                    patched++;
                }
                // The site label includes the type and method, so a count mismatch names the fade
                // that changed.
                Require(patched, expectedCalls, $"{type.Name}.{method} fade calls");
            });
        }

        internal static Matrix WipeProjection(float horizontalScale, Viewport viewport)
        {
            // Horizontal scale passes through; vertical scale is viewport height over 1080, so a
            // 1440-high viewport gives about 1.333.
            return Matrix.CreateScale(horizontalScale, viewport.Height / 1080f, 1f);
        }


        internal Vector2 AlignWorldPrompt(Vector2 position)
        {
            if (!controller.RenderingWide)
                return position;

            // Prompts shift by the side extension: right in mirror mode, left otherwise.
            float extra = (float)controller.Geometry.SideExtension;
            position.X += SaveData.Instance?.Assists.MirrorMode == true ? extra : -extra;
            return position;
        }

        /// <summary>
        /// Zero outside wide level rendering, so the world-message anchors stay unchanged.
        /// </summary>
        private float ExtraSide => controller.RenderingWideLevel ? (float)controller.Geometry.SideExtension : 0f;

        private void WorldMessageAnchor(ILContext il, bool vector)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchCallvirt<Camera>(vector ? "get_Position" : "get_X")))
                throw new InvalidOperationException((vector ? nameof(CoreMessage) : nameof(MemorialText)) + " world anchor changed");

            if (vector)
                cursor.EmitDelegate<Func<Vector2, Vector2>>(position => position + new Vector2(ExtraSide, 0f));
            else
                cursor.EmitDelegate<Func<float, float>>(x => x + ExtraSide);
        }

        internal Vector2 MenuButtonPosition(Vector2 position, Vector2 target, Vector2 hidden)
        {
            // The guard leaves the position unchanged when wide rendering is off or the target is
            // not right of the hidden position, which also keeps the division below from using
            // zero or a negative span.
            if (!controller.RenderingWide || target.X <= hidden.X)
                return position;

            // Progress is 0 at the target and 1 at the hidden position: with target 200, hidden 0
            // and position 150 it is 0.25, and a side extension of 40 shifts the button left by
            // 60.
            float progress = Math.Clamp((target.X - position.X) / (target.X - hidden.X), 0f, 1f);
            return position - new Vector2((float)controller.Geometry.SideExtension * 6f * progress, 0f);
        }

        private void RenderMainMenu(On.Celeste.OuiMainMenu.orig_Render original, OuiMainMenu menu)
        {
            if (!controller.RenderingWide)
            {
                original(menu);
                return;
            }

            List<MenuButton> buttons = menu.Buttons;
            // Saves the real positions so the shifted ones exist only while the original render
            // runs.
            Vector2[] stored = new Vector2[buttons.Count];
            for (int i = 0; i < buttons.Count; i++)
                stored[i] = buttons[i].Position;

            try
            {
                for (int i = 0; i < buttons.Count; i++)
                    buttons[i].Position = MenuButtonPosition(stored[i], buttons[i].TargetPosition, buttons[i].TweenFrom);
                original(menu);
            }
            finally
            {
                // The finally restores them even if rendering throws, so later menu logic sees the
                // unshifted positions.
                for (int i = 0; i < buttons.Count; i++)
                    buttons[i].Position = stored[i];
            }
        }

        private void ReplaceWidthLimit(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            int patched = 0;
            // Every literal 1920 is replaced by the rounded output width, and exactly one must be
            // found.
            while (cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchLdcI4(1920)))
            {
                cursor.EmitDelegate<Func<int, int>>(_ => (int)Math.Round(controller.OutputWidth));
                patched++;
            }
            Require(patched, 1, "interface width limit");
        }

        private void Patch(Type type, string method, ILContext.Manipulator edit)
        {
            // The hook is added to the list only after it is constructed without throwing.
            hooks.Add(new ILHook(type.GetMethod(method, All)!, edit));
        }

        private static void Require(int actual, int expected, string site)
        {
            // Too many matches fail just as too few do.
            if (actual != expected)
                throw new InvalidOperationException($"{site}: expected {expected}, found {actual}");
        }

        public void Dispose()
        {
            On.Celeste.OuiMainMenu.Render -= RenderMainMenu;
            // Hooks are removed in reverse order of installation, and the list is then cleared so
            // a second Dispose has no hooks left to remove.
            for (int i = hooks.Count - 1; i >= 0; i--)
                hooks[i].Dispose();
            hooks.Clear();
        }
    }
}
