/*
 * Widens what the game draws each frame. Render picks a geometry for the current scene, refreshes
 * the engine view and resizes gameplay buffers. In a wide level frame it widens the camera
 * viewport and shifts the camera left, then restores camera and spinner state even on failure. A
 * render exception sets a failure flag that forces 16:9 for later frames. When a level exit heads
 * to a menu, an exit transition eases the width toward the menu aspect and holds back the scene
 * switch until a frame at the target width has been drawn.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.UltrawideToggle;

internal sealed class RenderController : IDisposable {
    /// <summary>
    /// Invoked after outputWidth changes, so the engine's patched width sites recompute the view
    /// from OutputWidth.
    /// </summary>
    private static readonly MethodInfo UpdateView =
        typeof(Engine).GetMethod("UpdateView", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
    /// <summary>
    /// Reads the exit's non-public mode, which decides whether an exit counts as menu-bound.
    /// </summary>
    private static readonly FieldInfo ExitMode =
        typeof(LevelExit).GetField("mode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
    /// <summary>
    /// Width of the last resize, compared with the live buffer so resizing only happens on change.
    /// </summary>
    private int lastBufferWidth = ViewGeometry.ReferenceWidth;
    private float outputWidth = 1920;
    /// <summary>
    /// rendering is true only while the original render runs in a wide frame; failed is never
    /// cleared here once set.
    /// </summary>
    private bool rendering, failed;
    private Scene? lastRenderedScene;
    /// <summary>
    /// The menu-bound LevelExit whose frames drive exitTransition; it is dropped as soon as another
    /// scene renders.
    /// </summary>
    private LevelExit? exitOwner;
    private readonly MenuAspectTransition exitTransition = new();
    private readonly SpinnerVisuals spinnerVisuals = new();
    /// <summary>
    /// True once a frame has been rendered with the transition already complete; scene handoff
    /// waits for it.
    /// </summary>
    private bool exitTargetPresented;
    private Scene? pendingMenuScene;
    public ViewGeometry Geometry { get; private set; } = new(ViewGeometry.ReferenceWidth);
    public int BufferWidth => Geometry.BufferWidth;
    public float VisualWidth => (float)Geometry.Width;
    public string Status { get; private set; } = "Original 16:9";
    public bool RenderingWide => rendering && VisualWidth > ViewGeometry.ReferenceWidth;
    public bool RenderingWideLevel => RenderingWide && Engine.Scene is Level;
    /// <summary>
    /// Side extension 40 gives -240, moving the HUD left by six times the extension.
    /// </summary>
    public float HudLeftOffset =>
        RenderingWideLevel
            ? -(float)Geometry.SideExtension * 6f : 0;
    public float OutputWidth => outputWidth;

    public void Render(Action original) {
        Scene? current=Engine.Scene;
        // The exit scene has been replaced, so its transition and any deferred menu scene no
        // longer apply.
        if (exitOwner is not null && exitOwner!=current) {
            exitOwner=null; pendingMenuScene=null;
        }
        RenderFrame(original);
        lastRenderedScene=current;
        // Advance runs after the render, so the frame just drawn used the previous time; the clamp
        // to 0–0.1 s stops a stall from skipping the transition.
        if (exitOwner==current) AfterExitFrame(Math.Clamp(Engine.RawDeltaTime,0,.1));
    }

    private void RenderFrame(Action original) {
        Level? level=Engine.Scene as Level;
        Geometry=SelectGeometry(level);
        outputWidth=(float)Geometry.HiresWidth;
        UpdateView.Invoke(Engine.Instance,null);
        // At 16:9 or narrower, buffers are still checked so they shrink back after a wide frame.
        if (VisualWidth<=ViewGeometry.ReferenceWidth) {
            EnsureBuffers(level);
            original();
            return;
        }
        // Outside a level there is no camera to shift, but the flag makes RenderingWide true for
        // HUD centering.
        if (level is null) {
            rendering=true;
            try { original(); } finally { rendering=false; }
            return;
        }

        EnsureBuffers(level);
        Camera camera=level.Camera;
        Vector2 originalPosition=camera.Position;
        Viewport originalViewport=camera.Viewport;

        rendering=true;
        try {
            // Spinners are prepared and shown for the widened area before drawing; Restore in
            // finally undoes this.
            List<Entity> spinners=level.Tracker.GetEntities<CrystalStaticSpinner>();
            spinnerVisuals.Prepare(spinners,originalPosition,Geometry);
            spinnerVisuals.Show(spinners,originalPosition,Geometry);
            // The viewport covers the whole buffer, and moving the position left by SideExtension
            // keeps the original view centred with extra space on both sides.
            camera.Viewport=new Viewport(0,0,BufferWidth,ViewGeometry.ReferenceHeight);
            camera.Position=originalPosition-new Vector2((float)Geometry.SideExtension,0);
            original();
            UltrawideSettings settings=UltrawideModule.Settings;
            if (ShouldDrawReferenceFrame(settings.BoundaryEnabled,level.Wipe))
                DrawReferenceFrame(settings);
        } catch (Exception ex) {
            failed=true;
            Status="Render failed: using 16:9 next frame; see log";
            Logger.LogDetailed(ex);
        } finally {
            spinnerVisuals.Restore();
            camera.Viewport=originalViewport;
            camera.Position=originalPosition;
            rendering=false;
        }
    }

    /// <summary>
    /// Checks run in priority order: failure, non-level scenes, the 16:9 preset, room overrides,
    /// unsupported camera states, and finally the configured gameplay aspect.
    /// </summary>
    internal ViewGeometry SelectGeometry(Level? level) {
        if (failed) return new(ViewGeometry.ReferenceWidth);
        if (level is null) {
            // During a menu-bound exit the eased width wins over the menu setting.
            if (exitOwner is not null && exitOwner==Engine.Scene)
                return exitTransition.Geometry;
            PresentationParameters p=Engine.Instance.GraphicsDevice.PresentationParameters;
            return SelectNonLevelGeometry(Engine.Scene,UltrawideModule.Settings.MenuAspect,
                p.BackBufferWidth/(double)p.BackBufferHeight);
        }
        if (UltrawideModule.Settings.GameplayAspect==AspectPreset.Original16x9) {
            if (!failed) Status="Original 16:9";
            return new(ViewGeometry.ReferenceWidth);
        }
        if (UltrawideModule.Settings.OriginalViewRooms.Contains(UltrawideModule.RoomKey(level))) {
            Status="Room override: original 16:9";
            return new(ViewGeometry.ReferenceWidth);
        }
        // Any cutscene, zoom, rotation, nonstandard viewport, origin or screen padding falls back,
        // since the camera shift assumes an unzoomed 320x180 view.
        if (level.InCutscene || level.Zoom!=1 || level.ZoomTarget!=1 ||
            level.Camera.Zoom!=1 || level.Camera.Angle!=0 ||
            level.Camera.Viewport.Width!=ViewGeometry.ReferenceWidth || level.Camera.Viewport.Height!=ViewGeometry.ReferenceHeight ||
            level.Camera.Origin!=Vector2.Zero || level.ScreenPadding!=0) {
            Status="Unsupported camera/cutscene fallback: original 16:9";
            return new(ViewGeometry.ReferenceWidth);
        }
        ViewGeometry geometry=ResolveAspect(UltrawideModule.Settings.GameplayAspect);
        Status=$"Visual {geometry.Width:0.###}x180; gameplay 320x180";
        return geometry;
    }

    internal void PrepareSpinnerSprites(Level level) {
        spinnerVisuals.Prepare(level.Tracker.GetEntities<CrystalStaticSpinner>(),level.Camera.Position,SelectGeometry(level));
    }
    /// <summary>
    /// Loaders, the overworld, and exits in save-and-quit, give-up or completed-interlude mode use
    /// the menu aspect; other exit modes stay 16:9.
    /// </summary>
    internal static bool UsesMenuAspect(Scene? scene) =>
        scene is GameLoader or OverworldLoader or Overworld || (scene is LevelExit exit &&
        ExitMode.GetValue(exit) is LevelExit.Mode mode &&
        mode is LevelExit.Mode.SaveAndQuit or LevelExit.Mode.GiveUp
            or LevelExit.Mode.CompletedInterlude);
    internal static ViewGeometry SelectNonLevelGeometry(
        Scene? scene,AspectPreset menuAspect,double displayAspect) =>
        UsesMenuAspect(scene)?AspectPresets.Resolve(menuAspect,displayAspect):new(ViewGeometry.ReferenceWidth);

    internal void BeginMenuExit(LevelExit exit) {
        // Only an exit that follows a rendered level starts a transition, beginning from that
        // level's last geometry.
        if (!UsesMenuAspect(exit) || lastRenderedScene is not Level) return;
        BeginMenuExit(exit,Geometry,ResolveAspect(UltrawideModule.Settings.MenuAspect));
    }
    internal void BeginMenuExit(LevelExit exit,ViewGeometry source,ViewGeometry destination) {
        exitOwner=exit; pendingMenuScene=null;
        exitTransition.Begin(source,destination);
        // Equal widths make the transition complete at once, so a handoff is not deferred.
        exitTargetPresented=exitTransition.Complete;
    }
    internal bool ExitTransitionPending(LevelExit exit)=>
        exitOwner==exit && !exitTargetPresented;
    /// <summary>
    /// While the transition is pending, the scene change is stored and AfterExitFrame applies it
    /// later.
    /// </summary>
    internal void RequestMenuHandoff(Scene destination,LevelExit exit) {
        if (ExitTransitionPending(exit)) pendingMenuScene=destination;
        else Engine.Scene=destination;
    }
    /// <summary>
    /// Complete is read before Advance. With 0.1 s frames, elapsed reaches 0.35 after four frames,
    /// the fifth renders at the target width, and only then is the scene switched.
    /// </summary>
    internal void AfterExitFrame(double seconds) {
        exitTargetPresented=exitTransition.Complete;
        exitTransition.Advance(seconds);
        if (exitTargetPresented && pendingMenuScene is Scene destination) {
            pendingMenuScene=null; Engine.Scene=destination;
        }
    }

    private static ViewGeometry ResolveAspect(AspectPreset preset) {
        PresentationParameters p=Engine.Instance.GraphicsDevice.PresentationParameters;
        return AspectPresets.Resolve(preset,p.BackBufferWidth/(double)p.BackBufferHeight);
    }

    /// <summary>
    /// Resizes only inside a level with existing buffers, and only when the width differs from the
    /// last resize or the live buffer.
    /// </summary>
    private void EnsureBuffers(Level? level) {
        if (level is null || GameplayBuffers.Gameplay is null ||
            (lastBufferWidth==BufferWidth && GameplayBuffers.Gameplay.Width==BufferWidth)) return;
        GameplayBufferResize.Resize(BufferWidth);
        lastBufferWidth=BufferWidth;
        Logger.Log(nameof(UltrawideToggle),$"Resized screen buffers to {BufferWidth}x180; lighting atlas preserved");
    }

    /// <summary>
    /// Translating by six times the side extension places HUD drawn for 16:9 over the original
    /// region inside the wider output.
    /// </summary>
    public void RenderCenteredHud(Action original) {
        if (!RenderingWide) { original(); return; }
        Matrix saved=Engine.ScreenMatrix;
        try {
            Engine.ScreenMatrix=Matrix.CreateTranslation((float)Geometry.SideExtension*6f,0,0)*saved;
            original();
        } finally { Engine.ScreenMatrix=saved; }
    }

    /// <summary>
    /// The frame is drawn when enabled and either no wipe is active or the wipe is wiping in.
    /// </summary>
    internal static bool ShouldDrawReferenceFrame(bool enabled, ScreenWipe? wipe) =>
        enabled && (wipe is null || wipe.WipeIn);

    private void DrawReferenceFrame(UltrawideSettings settings) {
        // Resets the device viewport before drawing with the screen matrix.
        Engine.Instance.GraphicsDevice.Viewport=Engine.Viewport;
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred,BlendState.AlphaBlend,SamplerState.PointClamp,
            DepthStencilState.None,RasterizerState.CullNone,null,Engine.ScreenMatrix);
        try { BoundaryOverlay.Draw(Geometry,settings,Draw.Rect); }
        finally { Draw.SpriteBatch.End(); }
    }

    /// <summary>
    /// A deferred menu scene is applied first so an exit cannot stall. The rest resets to 16:9 and
    /// stops early without a graphics device.
    /// </summary>
    public void Dispose() {
        exitOwner=null;
        if (pendingMenuScene is { } destination) {
            pendingMenuScene=null; Engine.Scene=destination;
        }
        Geometry=new(ViewGeometry.ReferenceWidth);
        outputWidth=1920;
        if (Engine.Instance?.GraphicsDevice is null) return;
        if (Engine.Scene is Level && GameplayBuffers.Gameplay is not null &&
            GameplayBuffers.Gameplay.Width!=ViewGeometry.ReferenceWidth) GameplayBufferResize.Resize(ViewGeometry.ReferenceWidth);
        UpdateView.Invoke(Engine.Instance,null);
    }
}
