/*
 * Wires the mod into Celeste through Everest. It builds one shared RenderController, hands it to
 * several hook groups, and hooks engine rendering, HUD rendering, level updates and level exits so
 * the controller takes part in each. Each frame, view hotkeys are read after the game's own
 * update, and settings are saved only when a hotkey changes the view. The mod menu writes each
 * choice straight into Settings through change callbacks, including a per-room list that keeps
 * listed rooms at 16:9.
 */
using System;
using System.Reflection;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.UltrawideToggle;

public sealed class UltrawideModule : EverestModule
{
    /// <summary>
    /// Set in the constructor, so the static Settings accessor works as soon as Everest has created
    /// the module.
    /// </summary>
    public static UltrawideModule Instance { get; private set; }
    /// <summary>
    /// Casts the base settings object, which Everest builds from SettingsType, so it is valid only
    /// after settings are loaded.
    /// </summary>
    public static UltrawideSettings Settings => (UltrawideSettings)Instance._Settings;
    public override Type SettingsType => typeof(UltrawideSettings);
    internal RenderController Renderer { get; private set; }
    private RenderHooks renderHooks;
    private EntityBoundsHooks entityHooks;
    private InterfaceRenderHooks interfaceHooks;
    private BlackholeBackgroundHooks backgroundHooks;
    private HazardVisualHooks hazardVisualHooks;
    private VanillaEffectHooks vanillaEffectHooks;
    private Hook subHudHook;

    public UltrawideModule()
    {
        Instance = this;
    }

    public override void LoadSettings()
    {
        base.LoadSettings();
        // Runs after the base load, so migration sees the values read from disk.
        Settings.MigrateLegacySettings();
    }

    public override void Load()
    {
        // Created before the try so every hook group receives the same controller; on failure,
        // Unload disposes it too.
        Renderer = new RenderController();
        try
        {
            renderHooks = new RenderHooks(Renderer);
            entityHooks = new EntityBoundsHooks(Renderer);
            interfaceHooks = new InterfaceRenderHooks(Renderer);
            backgroundHooks = new BlackholeBackgroundHooks(Renderer);
            hazardVisualHooks = new HazardVisualHooks(Renderer);
            vanillaEffectHooks = new VanillaEffectHooks(Renderer);
            On.Monocle.Engine.RenderCore += Render;
            On.Monocle.Engine.Update += Update;
            On.Celeste.HiresRenderer.Render += RenderHires;
            On.Celeste.LevelExit.Begin += BeginExit;
            On.Celeste.Level.Update += UpdateLevel;
            subHudHook = new Hook(
                typeof(SubHudRenderer).GetMethod("Render"),
                new Action<Action<SubHudRenderer, Scene>, SubHudRenderer, Scene>(RenderSubHud));
            Logger.Log(
                "UltrawideToggle",
                "Loaded vanilla visibility fixes and ultrawide Mirror Mode support.");
        }
        catch (Exception exc)
        {
            // Unload skips fields that are still null, so a partial load is undone; the bare throw
            // then rethrows the exception with its stack intact.
            Unload();
            Logger.LogDetailed(exc);
            throw;
        }
    }

    public override void Unload()
    {
        On.Monocle.Engine.RenderCore -= Render;
        On.Monocle.Engine.Update -= Update;
        On.Celeste.HiresRenderer.Render -= RenderHires;
        On.Celeste.LevelExit.Begin -= BeginExit;
        On.Celeste.Level.Update -= UpdateLevel;
        subHudHook?.Dispose();
        vanillaEffectHooks?.Dispose();
        hazardVisualHooks?.Dispose();
        entityHooks?.Dispose();
        backgroundHooks?.Dispose();
        interfaceHooks?.Dispose();
        renderHooks?.Dispose();
        // The controller is disposed last, after every hook group that was given it.
        Renderer?.Dispose();
    }

    private void Update(On.Monocle.Engine.orig_Update orig, Engine engine, GameTime time)
    {
        // The game's update runs first; hotkeys are handled afterwards and only in a level that is
        // neither paused nor frozen.
        orig(engine, time);

        if (Engine.Scene is not Level level || level.Paused || level.Frozen)
        {
            return;
        }

        // Only the first pressed binding in this order takes effect; the 16:9 key selects null
        // rather than a preset.
        if (Settings.View16x9.Pressed)
        {
            Settings.SelectView(null);
        }
        else if (Settings.ViewAuto.Pressed)
        {
            Settings.SelectView(AspectPreset.Auto);
        }
        else if (Settings.View21x9.Pressed)
        {
            Settings.SelectView(AspectPreset.Ratio21x9);
        }
        else if (Settings.View32x9.Pressed)
        {
            Settings.SelectView(AspectPreset.Ratio32x9);
        }
        else if (Settings.View48x9.Pressed)
        {
            Settings.SelectView(AspectPreset.Ratio48x9);
        }
        else
        {
            // No binding pressed means nothing changed, so the method returns before SaveSettings
            // and avoids a write every frame.
            return;
        }
        SaveSettings();
    }

    private void Render(On.Monocle.Engine.orig_RenderCore orig, Engine engine)
    {
        // The original draw is passed as a callback, so the controller decides what is set up
        // around the frame.
        Renderer.Render(() => orig(engine));
    }

    private void RenderHires(On.Celeste.HiresRenderer.orig_Render orig, HiresRenderer renderer, Scene scene)
    {
        Renderer.RenderCenteredHud(() => orig(renderer, scene));
    }

    private void BeginExit(On.Celeste.LevelExit.orig_Begin orig, LevelExit exit)
    {
        // The controller is told about the exit before the original Begin runs.
        Renderer.BeginMenuExit(exit);
        orig(exit);
    }

    private void UpdateLevel(On.Celeste.Level.orig_Update orig, Level level)
    {
        orig(level);
        // The level update can switch scenes, so spinner sprites are prepared only if this level
        // is still the active scene.
        if (Engine.Scene == level)
        {
            Renderer.PrepareSpinnerSprites(level);
        }
    }

    /// <summary>
    /// SubHudRenderer.Render is hooked through a manual Hook on the reflected method. It is centred
    /// the same way as the hires HUD.
    /// </summary>
    private void RenderSubHud(Action<SubHudRenderer, Scene> orig, SubHudRenderer renderer, Scene scene)
    {
        Renderer.RenderCenteredHud(() => orig(renderer, scene));
    }

    public override void CreateModMenuSection(
        TextMenu menu,
        bool inGame,
        FMOD.Studio.EventInstance snapshot)
    {
        menu.Add(new TextMenu.SubHeader("Ultrawide Toggle"));

        AddAspectSlider(
            menu,
            "Gameplay Aspect Ratio",
            AspectPresets.Menus,
            Settings.GameplayAspect,
            value => Settings.GameplayAspect = value);
        AddAspectSlider(
            menu,
            "Main Menu Aspect Ratio",
            AspectPresets.Menus,
            Settings.MenuAspect,
            value => Settings.MenuAspect = value);
        menu.Add(BoundaryMenu.Create(Settings));

        // The toggles are created before the restore button so its handler can reset what they
        // show. They are added to the menu below it.
        var snowballs = new TextMenu.OnOff(
            "Original Snowball Boundary",
            Settings.PreserveSnowballs);
        var oshiro = new TextMenu.OnOff(
            "Original Oshiro Boundary",
            Settings.PreserveOshiro);
        var shots = new TextMenu.OnOff(
            "Original Badeline Projectile Boundary",
            Settings.PreserveBossShots);
        var bird = new TextMenu.OnOff(
            "Farewell Bird Fix",
            Settings.SkipFarewellBirdZoom);
        menu.Add(new TextMenu.Button("Restore Original Entity Rules")
            .Pressed(() =>
            {
                RestoreEntityRules(Settings, snowballs, oshiro, shots, bird);
                SaveSettings();
            }));
        menu.Add(snowballs.Change(value => Settings.PreserveSnowballs = value));
        menu.Add(oshiro.Change(value => Settings.PreserveOshiro = value));
        menu.Add(shots.Change(value => Settings.PreserveBossShots = value));
        menu.Add(bird.Change(value => Settings.SkipFarewellBirdZoom = value));

        // Shown only in a level. The room key is captured when the menu is built, so toggling
        // affects that room even if the player moves on.
        if (Engine.Scene is Level level)
        {
            string room = RoomKey(level);
            menu.Add(
                new TextMenu.OnOff(
                    "Always Use 16:9 in This Room",
                    Settings.OriginalViewRooms.Contains(room))
                    .Change(value =>
                    {
                        if (value)
                        {
                            Settings.OriginalViewRooms.Add(room);
                        }
                        else
                        {
                            Settings.OriginalViewRooms.Remove(room);
                        }
                    }));
        }

        menu.Add(new TextMenu.Button("Keyboard Config")
            .Pressed(() => OpenViewBindings(menu, false)));
        menu.Add(new TextMenu.Button("Controller Config")
            .Pressed(() => OpenViewBindings(menu, true)));
    }

    private static void AddAspectSlider(
        TextMenu menu,
        string label,
        AspectPreset[] choices,
        AspectPreset current,
        Action<AspectPreset> changed)
    {
        // A preset that is not among the choices gives -1 from IndexOf, which is clamped to 0. The
        // slider then starts on the first choice, and its range runs from 0 to choices.Length - 1.
        int index = Math.Max(0, Array.IndexOf(choices, AspectPresets.Normalize(current)));
        menu.Add(
            new TextMenu.Slider(label, value => AspectPresets.Label(choices[value]), 0, choices.Length - 1, index)
                .Change(value => changed(choices[value])));
    }

    private void OpenViewBindings(TextMenu parent, bool controller)
    {
        // The parent menu loses focus while the binding UI is open. OnClose gives it back and
        // saves any rebinds.
        parent.Focused = false;
        TextMenu ui = controller
            ? new ModuleSettingsButtonConfigUI(this)
            : new ModuleSettingsKeyboardConfigUI(this);
        ui.OnClose = () =>
        {
            parent.Focused = true;
            SaveSettings();
        };
        Engine.Scene.Add(ui);
        // Flushes the scene's entity lists at end of frame so the newly added UI is processed.
        Engine.Scene.OnEndOfFrame += () => Engine.Scene.Entities.UpdateLists();
    }

    internal static void RestoreEntityRules(
        UltrawideSettings settings,
        TextMenu.OnOff snowballs,
        TextMenu.OnOff oshiro,
        TextMenu.OnOff shots,
        TextMenu.OnOff bird)
    {
        settings.PreserveSnowballs = true;
        settings.PreserveOshiro = true;
        settings.PreserveBossShots = true;
        settings.SkipFarewellBirdZoom = false;
        // For OnOff, index 1 displays on and 0 displays off, matching the values just written to
        // settings.
        snowballs.Index = 1;
        oshiro.Index = 1;
        shots.Index = 1;
        bird.Index = 0;
    }

    internal static string RoomKey(Level level)
    {
        // Joins area SID, mode and room name with '|', so a room with the same name in another
        // chapter or side gets its own key.
        return $"{level.Session.Area.GetSID()}|{level.Session.Area.Mode}|{level.Session.Level}";
    }
}
