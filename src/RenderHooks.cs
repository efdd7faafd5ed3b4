/*
 * Installs IL hooks that replace hard-coded widths in the game's render code with values read live
 * from the controller. Each hook counts the sites it rewrote and throws if the count differs from
 * the expected one. If the constructor fails, it disposes every hook already added before
 * rethrowing. Dispose removes hooks in reverse order of addition.
 */
using System.Reflection;
using Monocle;
using Celeste;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle;

/// <summary>
/// A float literal and how many times it must occur in the target method.
/// </summary>
internal sealed record ConstantPatch(float Value,int Count);
internal sealed record RenderPatch(string Type,string Method,ConstantPatch[] Constants);

internal sealed class RenderHooks : IDisposable {
    private const BindingFlags AllMethods = BindingFlags.Public|BindingFlags.NonPublic|
        BindingFlags.Instance|BindingFlags.Static;
    private readonly RenderController controller;
    private readonly List<ILHook> hooks=new();

    public RenderHooks(RenderController controller) {
        this.controller=controller;
        try {
            Add(typeof(Engine).GetMethod("UpdateView",AllMethods)!, il => {
                int count=0;
                ILCursor cursor=new(il);
                while (cursor.TryGotoNext(MoveType.After,instruction =>
                    instruction.MatchCall<Engine>("get_Width"))) {
                    // Each call to Engine.Width has its result replaced by the rounded
                    // OutputWidth.
                    cursor.EmitDelegate<Func<int,int>>(_ => (int)Math.Round(controller.OutputWidth));
                    count++;
                }
                if (count!=4) throw new InvalidOperationException($"Engine.UpdateView width sites: expected 4, found {count}");
            });

            Add(typeof(GameplayBuffers).GetMethod("Create",AllMethods,null,Type.EmptyTypes,null)!, il => {
                // Each integer 320 becomes the buffer width. Each 384 becomes the buffer width
                // plus 64, keeping its 64-pixel margin over the 320 sites.
                int standard=ReplaceInteger(il,320,() => controller.BufferWidth);
                if (standard!=7) throw new InvalidOperationException($"GameplayBuffers width sites: expected 7, found {standard}");
                if (ReplaceInteger(il,384,() => controller.BufferWidth+64)!=2)
                    throw new InvalidOperationException("Mirror buffer shape changed");
            });

            // Each manifest entry is resolved by name in the game assembly and must match exactly
            // one declared method, so overloads are rejected.
            foreach (RenderPatch patch in RenderManifest.Patches) {
                MethodInfo[] candidates=typeof(Level).Assembly.GetType(patch.Type,true)!
                    .GetMethods(AllMethods|BindingFlags.DeclaredOnly).Where(method => method.Name==patch.Method).ToArray();
                if (candidates.Length!=1) throw new InvalidOperationException($"Ambiguous render target: {patch.Type}.{patch.Method}");
                Add(candidates[0],il => PatchConstants(il,patch));
            }
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Each constant is searched from the method start and counted on its own.
    /// </summary>
    private void PatchConstants(ILContext il,RenderPatch patch) {
        foreach (ConstantPatch constant in patch.Constants) {
            ILCursor cursor=new(il);
            int count=0;
            while (cursor.TryGotoNext(MoveType.After,instruction =>
                instruction.MatchLdcR4(constant.Value))) {
                cursor.EmitDelegate<Func<float,float>>(ExpandWidth);
                count++;
            }
            if (count!=constant.Count) throw new InvalidOperationException(
                $"{patch.Type}.{patch.Method}: {constant.Value} expected {constant.Count}, got {count}");
        }
    }

    /// <summary>
    /// With VisualWidth 400, extra is 80: 160 becomes 200, 960 becomes 1200, 320 becomes 400 and
    /// 1920 becomes 2400. Any other literal throws.
    /// </summary>
    private float ExpandWidth(float value) {
        float extra=controller.VisualWidth-ViewGeometry.ReferenceWidth;
        return value switch {
            160 or 960 => value+extra*(value==160?.5f:3),
            320 or 322 or 340 => value+extra,
            1920 or 1922 or 1940 => value+extra*6,
            _ => throw new InvalidOperationException($"Unsupported render constant {value}")
        };
    }
    /// <summary>
    /// Returns how many literals were replaced; callers compare this with the count they expect.
    /// </summary>
    private static int ReplaceInteger(ILContext il,int value,Func<int> replacement) {
        ILCursor cursor=new(il); int count=0;
        while (cursor.TryGotoNext(MoveType.After,instruction =>
            instruction.MatchLdcI4(value))) { cursor.EmitDelegate<Func<int,int>>(_ => replacement()); count++; }
        return count;
    }
    private void Add(MethodBase method,ILContext.Manipulator edit) => hooks.Add(new ILHook(method,edit));
    public void Dispose() { for (int i=hooks.Count-1;i>=0;i--) hooks[i].Dispose(); hooks.Clear(); }
}
