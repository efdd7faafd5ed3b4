// Replacement for MonoMod's RuntimeDetour API, written for this project on top of Harmony.
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour;

/// <summary>
/// Imitates MonoMod's ILHook and Hook on top of Harmony. Each IL hook adds its manipulator to a
/// per-method list, and every change unpatches and re-applies one transpiler that runs all live
/// manipulators in creation order. On-hooks form a per-method chain behind one prefix, which calls
/// the newest hook. That hook's orig delegate runs the next older one, down to the method itself,
/// which a thread-static flag lets through the prefix.
/// </summary>
static class Patches
{
    internal static readonly Harmony Harmony = new("UltrawideToggle.MonoModReplacement");
    internal static HarmonyMethod Method(string name) =>
        new(typeof(Patches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!);
    internal static MethodInfo Info(string name) => Method(name).method;

    // All live IL hooks of one method run in creation order on each application.
    internal static readonly Dictionary<RuntimeMethodHandle, List<ILHook>> ILHooks = new();
    internal static ExceptionDispatchInfo? Failure;

    static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code, ILGenerator generator, MethodBase original)
    {
        var il = new ILContext(original, code);
        foreach (var hook in ILHooks[original.MethodHandle].ToList())
        {
            try { hook.Manipulator(il); }
            catch (Exception e) { Failure = ExceptionDispatchInfo.Capture(e); throw; }
        }
        return il.Export(generator);
    }

    internal static void Apply(MethodBase method)
    {
        Harmony.Unpatch(method, Info(nameof(Transpile)));
        if (ILHooks[method.MethodHandle].Count > 0) Harmony.Patch(method, transpiler: Method(nameof(Transpile)));
    }

    // On-hooks: newest first; the bottom of the chain calls the method itself, which the flag lets through.
    internal static readonly Dictionary<RuntimeMethodHandle, List<Hook>> Hooks = new();
    [ThreadStatic] static List<Hook>? passing;

    static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
    {
        var chain = Hooks[__originalMethod.MethodHandle];
        if (passing == chain) { passing = null; return true; }
        __result = Run(__originalMethod, chain.Count - 1, __originalMethod.IsStatic ? __args : [__instance, .. __args])!;
        return false;
    }

    static bool PrefixVoid(object __instance, object[] __args, MethodBase __originalMethod)
    {
        object result = null;
        return Prefix(__instance, __args, __originalMethod, ref result);
    }

    internal static object? Run(MethodBase method, int index, object?[] args)
    {
        var chain = Hooks[method.MethodHandle];
        if (index >= 0) return chain[index].Invoke(args);
        passing = chain;
        try
        {
            return method.IsStatic ? method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null)
                : method.Invoke(args[0], BindingFlags.DoNotWrapExceptions, null, args[1..], null);
        }
        finally { passing = null; }
    }
}

public class ILHook : IDisposable
{
    readonly MethodBase method;
    internal readonly ILContext.Manipulator Manipulator;

    public ILHook(MethodBase method, ILContext.Manipulator manipulator)
    {
        this.method = method;
        Manipulator = manipulator;
        if (!Patches.ILHooks.TryGetValue(method.MethodHandle, out var list))
            Patches.ILHooks[method.MethodHandle] = list = new();
        list.Add(this);
        try { Patches.Apply(method); }
        catch (Exception e)
        {
            var failure = Patches.Failure ?? ExceptionDispatchInfo.Capture(e);
            Patches.Failure = null;
            Dispose();
            failure.Throw();
        }
    }

    public void Dispose()
    {
        if (Patches.ILHooks[method.MethodHandle].Remove(this)) Patches.Apply(method);
    }
}

public class Hook : IDisposable
{
    readonly MethodBase method;
    readonly Delegate orig;
    readonly Func<object?[], object?> call;

    public Hook(MethodBase method, Delegate hook)
    {
        this.method = method;
        var parameters = hook.GetType().GetMethod("Invoke")!.GetParameters();
        // orig packs its arguments and runs the chain below this hook.
        var invoke = parameters[0].ParameterType.GetMethod("Invoke")!;
        var origArgs = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
        Expression below = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(Below), BindingFlags.NonPublic | BindingFlags.Instance)!,
            Expression.NewArrayInit(typeof(object), origArgs.Select(p => Expression.Convert(p, typeof(object)))));
        orig = Expression.Lambda(parameters[0].ParameterType,
            invoke.ReturnType == typeof(void) ? below : Expression.Convert(below, invoke.ReturnType), origArgs).Compile();
        var args = Expression.Parameter(typeof(object?[]));
        Expression body = Expression.Invoke(Expression.Constant(hook),
            parameters.Select((p, k) => Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(k)), p.ParameterType)));
        call = Expression.Lambda<Func<object?[], object?>>(body.Type == typeof(void)
            ? Expression.Block(body, Expression.Constant(null)) : Expression.Convert(body, typeof(object)), args).Compile();
        if (!Patches.Hooks.TryGetValue(method.MethodHandle, out var chain))
            Patches.Hooks[method.MethodHandle] = chain = new();
        if (chain.Count == 0)
            Patches.Harmony.Patch(method, prefix: Patches.Method(method is MethodInfo { ReturnType: var r } && r != typeof(void) ? "Prefix" : "PrefixVoid"));
        chain.Add(this);
    }

    internal object? Invoke(object?[] args) => call([orig, .. args]);

    object? Below(object?[] args) => Patches.Run(method, Patches.Hooks[method.MethodHandle].IndexOf(this) - 1, args);

    public void Dispose()
    {
        var chain = Patches.Hooks[method.MethodHandle];
        if (chain.Remove(this) && chain.Count == 0)
        {
            Patches.Harmony.Unpatch(method, Patches.Info("Prefix"));
            Patches.Harmony.Unpatch(method, Patches.Info("PrefixVoid"));
        }
    }
}
