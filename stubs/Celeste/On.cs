// Stand-in for the host: the hook-generated On.* events. Each event's add and remove attach and detach a
// hook on the host method through HookEndpointManager.
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.RuntimeDetour.HookGen;
using G = Celeste;

namespace On
{
    internal static class Target
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// This finds the host method by name among the members the type itself declares, without
        /// parameter types; MonoMod's generated events instead refer to one exact method by its
        /// token.
        /// </summary>
        internal static void Add(Type type, string name, Delegate hook) => HookEndpointManager.Add(type.GetMethod(name, All)!, hook);
        internal static void Remove(Type type, string name, Delegate hook) => HookEndpointManager.Remove(type.GetMethod(name, All)!, hook);
    }
}

namespace On.Monocle
{
    public static class Engine
    {
        public delegate void orig_RenderCore(global::Monocle.Engine self);
        public delegate void hook_RenderCore(orig_RenderCore orig, global::Monocle.Engine self);
        public delegate void orig_Update(global::Monocle.Engine self, GameTime gameTime);
        public delegate void hook_Update(orig_Update orig, global::Monocle.Engine self, GameTime gameTime);
        public static event hook_RenderCore RenderCore
        {
            add => Target.Add(typeof(global::Monocle.Engine), nameof(RenderCore), value);
            remove => Target.Remove(typeof(global::Monocle.Engine), nameof(RenderCore), value);
        }
        public static event hook_Update Update
        {
            add => Target.Add(typeof(global::Monocle.Engine), nameof(Update), value);
            remove => Target.Remove(typeof(global::Monocle.Engine), nameof(Update), value);
        }
    }
}

namespace On.Celeste
{
    public static class HiresRenderer
    {
        public delegate void orig_Render(G.HiresRenderer self, global::Monocle.Scene scene);
        public delegate void hook_Render(orig_Render orig, G.HiresRenderer self, global::Monocle.Scene scene);
        public static event hook_Render Render
        {
            add => Target.Add(typeof(G.HiresRenderer), nameof(Render), value);
            remove => Target.Remove(typeof(G.HiresRenderer), nameof(Render), value);
        }
    }

    public static class LevelExit
    {
        public delegate void orig_Begin(G.LevelExit self);
        public delegate void hook_Begin(orig_Begin orig, G.LevelExit self);
        public static event hook_Begin Begin
        {
            add => Target.Add(typeof(G.LevelExit), nameof(Begin), value);
            remove => Target.Remove(typeof(G.LevelExit), nameof(Begin), value);
        }
    }

    public static class Level
    {
        public delegate void orig_Update(G.Level self);
        public delegate void hook_Update(orig_Update orig, G.Level self);
        public static event hook_Update Update
        {
            add => Target.Add(typeof(G.Level), nameof(Update), value);
            remove => Target.Remove(typeof(G.Level), nameof(Update), value);
        }
    }

    public static class Snowball
    {
        public delegate void orig_ResetPosition(G.Snowball self);
        public delegate void hook_ResetPosition(orig_ResetPosition orig, G.Snowball self);
        public static event hook_ResetPosition ResetPosition
        {
            add => Target.Add(typeof(G.Snowball), nameof(ResetPosition), value);
            remove => Target.Remove(typeof(G.Snowball), nameof(ResetPosition), value);
        }
    }

    public static class AngryOshiro
    {
        public delegate void orig_Added(G.AngryOshiro self, global::Monocle.Scene scene);
        public delegate void hook_Added(orig_Added orig, G.AngryOshiro self, global::Monocle.Scene scene);
        public static event hook_Added Added
        {
            add => Target.Add(typeof(G.AngryOshiro), nameof(Added), value);
            remove => Target.Remove(typeof(G.AngryOshiro), nameof(Added), value);
        }
    }

    public static class FinalBossShot
    {
        public delegate void orig_Added(G.FinalBossShot self, global::Monocle.Scene scene);
        public delegate void hook_Added(orig_Added orig, G.FinalBossShot self, global::Monocle.Scene scene);
        public static event hook_Added Added
        {
            add => Target.Add(typeof(G.FinalBossShot), nameof(Added), value);
            remove => Target.Remove(typeof(G.FinalBossShot), nameof(Added), value);
        }
    }

    public static class OuiMainMenu
    {
        public delegate void orig_Render(G.OuiMainMenu self);
        public delegate void hook_Render(orig_Render orig, G.OuiMainMenu self);
        public static event hook_Render Render
        {
            add => Target.Add(typeof(G.OuiMainMenu), nameof(Render), value);
            remove => Target.Remove(typeof(G.OuiMainMenu), nameof(Render), value);
        }
    }

    public static class LavaRect
    {
        public delegate void orig_Render(G.LavaRect self);
        public delegate void hook_Render(orig_Render orig, G.LavaRect self);
        public delegate void orig_Update(G.LavaRect self);
        public delegate void hook_Update(orig_Update orig, G.LavaRect self);
        public static event hook_Render Render
        {
            add => Target.Add(typeof(G.LavaRect), nameof(Render), value);
            remove => Target.Remove(typeof(G.LavaRect), nameof(Render), value);
        }
        public static event hook_Update Update
        {
            add => Target.Add(typeof(G.LavaRect), nameof(Update), value);
            remove => Target.Remove(typeof(G.LavaRect), nameof(Update), value);
        }
    }
}
