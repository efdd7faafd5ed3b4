// Replacement for MonoMod's HookGen endpoint manager, written for this project: what the On.* events call.
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen;

public static class HookEndpointManager
{
    static readonly Dictionary<(MethodBase, Delegate), Hook> hooks = new();

    public static void Add(MethodBase method, Delegate hook) => hooks[(method, hook)] = new Hook(method, hook);

    public static void Remove(MethodBase method, Delegate hook)
    {
        if (hooks.Remove((method, hook), out var h)) h.Dispose();
    }
}
