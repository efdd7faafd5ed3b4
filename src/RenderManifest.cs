/*
 * Lists each game render method whose float width literals RenderHooks rewrites, with each literal
 * and the exact number of times it must occur. Any mismatch stops hook installation. Nested types
 * use the reflection form with a plus sign, as in TalkComponent+TalkComponentUI.
 */
namespace Celeste.Mod.UltrawideToggle;

internal static class RenderManifest {
    /// <summary>
    /// Level.Render must contain three 320 literals and one 322 literal. KeyDoorWipe has two
    /// different literals, each checked separately.
    /// </summary>
    public static readonly RenderPatch[] Patches = [
        new("Celeste.FallEffects","Render",[new(320,1)]),
        new("Celeste.BackgroundFadeIn","Render",[new(340,1)]),
        new("Celeste.StardustFG","Render",[new(320,1)]),
        new("Celeste.LightningRenderer","OnRenderBloom",[new(320,1)]),
        new("Celeste.HeatWave","Render",[new(320,1)]),
        new("Celeste.CoreStarsFG","Render",[new(320,1)]),
        new("Celeste.ReflectionFG","Render",[new(320,1)]),
        new("Celeste.MirrorFG","Render",[new(320,1)]),
        new("Celeste.KeyDoorWipe","Render",[new(960,1),new(1920,1)]),
        new("Celeste.FallWipe","Render",[new(960,1)]),
        new("Celeste.MountainWipe","Render",[new(960,1)]),
        new("Celeste.LightingRenderer","BeforeRender",[new(320,1)]),
        new("Celeste.StarfieldWipe","Render",[new(1922,1)]),
        new("Celeste.TalkComponent+TalkComponentUI","Render",[new(320,1)]),
        new("Celeste.ForegroundDebris","Render",[new(320,1)]),
        new("Celeste.DreamStars","Render",[new(320,1)]),
        new("Celeste.StarsBG","Render",[new(320,1)]),
        new("Celeste.BirdTutorialGui","Render",[new(320,1)]),
        new("Celeste.DustEdges","BeforeRender",[new(320,2)]),
        new("Celeste.ExitBlock","Render",[new(320,1)]),
        new("Celeste.FakeWall","Render",[new(320,1)]),
        new("Celeste.BloomRenderer","Apply",[new(340,1)]),
        new("Celeste.BackdropRenderer","Render",[new(340,1)]),
        new("Celeste.Snow","Render",[new(320,1)]),
        new("Celeste.Parallax","Render",[new(320,1)]),
        new("Celeste.Level","Render",[new(320,3),new(322,1)])
    ];
}
