/*
 * Compares a level's frame log with the mod loaded against one drawn by an unpatched host. It
 * checks that loading widens the gameplay buffer and HUD, and that unloading restores the buffer,
 * view width and Harmony patch count. It also checks that a load which meets an altered hook site
 * throws, logs the error and leaves the game unpatched.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod;
using HarmonyLib;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Xunit;

namespace UltrawideToggle.Tests;

public class LoadTests
{
    const string Wide = "GameplayAspect: Ratio32x9";
    static object[] Parts() => [new Snow(), new HudRenderer(), new BigWaterfall { Width = 8, Height = 8 }];
    /// <summary>
    /// Counts methods that carry a prefix or transpiler, so equal counts before and after mean no
    /// such patch was left behind.
    /// </summary>
    static int Patched() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).Count(p => p.Prefixes.Count + p.Transpilers.Count > 0);
    // Resizing back to 320 names the new buffers ultrawide-*.
    static List<string> Frame(ModHost host) => [.. host.Frame().Select(line => line.Replace("ultrawide-", ""))];

    static List<string> HostAlone()
    {
        using var host = new ModHost(Wide, load: false);
        host.Enter(Parts());
        return host.Frame();
    }

    [Fact]
    public void LoadHooksTheHostAndUnloadPutsItBack()
    {
        var alone = HostAlone();
        int before = Patched();
        using var host = new ModHost(Wide);
        host.Enter(Parts());
        var wide = host.Frame();
        Assert.Contains("[UltrawideToggle] Loaded vanilla visibility fixes and ultrawide Mirror Mode support.", Logger.Lines);
        Assert.Contains("Rect 0,0 640x180 #FFFFFFFF", wide);
        Assert.Contains("Begin @640,0", wide);
        host.Unload();
        Assert.Equal(before, Patched());
        Assert.Equal((320, 1920), (GameplayBuffers.Gameplay.Width, Engine.ViewWidth));
        Assert.Equal(alone, Frame(host));
    }

    [Fact]
    public void ChangedSiteFailsLoadAndLeavesNothingAttached()
    {
        var alone = HostAlone();
        int before = Patched();
        using var host = new ModHost(Wide, load: false);
        // Replacing the 160 constant in BigWaterfall.RenderPosition with a delegate call leaves
        // the site the mod looks for unmatched.
        using (new ILHook(typeof(BigWaterfall).GetProperty("RenderPosition", BindingFlags.Instance | BindingFlags.NonPublic)!.GetMethod!, il =>
        {
            var cursor = new ILCursor(il);
            cursor.TryGotoNext(i => i.MatchLdcR4(160));
            cursor.Remove();
            cursor.EmitDelegate(() => 160f);
        }))
        {
            var error = Assert.Throws<InvalidOperationException>(host.Load);
            // The thrown message is also written to the log.
            Assert.Contains(Logger.Lines, line => line.Contains(error.Message));
            host.Enter(Parts());
            Assert.Equal(alone, host.Frame());
        }
        Assert.Equal(before, Patched());
    }
}
