// The loader's part and no more: reads the built mod folder's everest.yaml, loads the DLL it names,
// creates its module, loads its dialog and settings, calls Load, runs a few frames of a level in the
// host stand-in, prints the renderer's status and what was drawn, and calls Unload.
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

// The mod folder comes from the "ModFolder" assembly metadata entry; Single throws if that key is
// absent or appears twice.
string folder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ModFolder").Value!;
// Only the first entry of everest.yaml is read, and its Name, Version and DLL keys must all be
// present or the indexers throw.
var yaml = new DeserializerBuilder().Build().Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))[0];
var metadata = new EverestModuleMetadata { Name = yaml["Name"], Version = Version.Parse(yaml["Version"]), DLL = yaml["DLL"] };
var assembly = Assembly.LoadFrom(Path.Combine(folder, metadata.DLL));
// The loaded DLL must hold exactly one EverestModule subclass, or Single throws.
var module = (EverestModule)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(EverestModule))))!;
module.Metadata = metadata;
Dialog.Load(Path.Combine(folder, "Dialog", "English.txt"));

// The first argument is read as WIDTHxHEIGHT, for example "1920x1080"; a value without an x makes
// size[1] throw.
string[] size = (args.FirstOrDefault() ?? "2560x1080").Split('x');
var engine = new Celeste.Celeste();
engine.GraphicsDevice.PresentationParameters.BackBufferWidth = int.Parse(size[0]);
engine.GraphicsDevice.PresentationParameters.BackBufferHeight = int.Parse(size[1]);
// SettingsFolder is set before LoadSettings runs so settings are read from the Saves folder.
EverestModule.SettingsFolder = Path.Combine(AppContext.BaseDirectory, "Saves");
Console.WriteLine($"Loading {metadata.Name} {metadata.Version} from {metadata.DLL} at {size[0]}x{size[1]}");
module.LoadSettings();
module.Load();

GameplayBuffers.Create();
var level = new Level();
level.Camera.Position = new Vector2(100, 50);
level.Add(new CrystalStaticSpinner(new Vector2(70, 100)));
level.Add(new Lightning(new Vector2(440, 80), 16, 32));
level.Add(new LightningRenderer());
level.Add(new HudRenderer());
Engine.Scene = level;

// Renderer is a non-public module property read by reflection; when it is null the text is "(no
// renderer)".
string Status() => module.GetType().GetProperty("Renderer", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(module) is { } renderer
    ? (string)renderer.GetType().GetProperty("Status")!.GetValue(renderer)! : "(no renderer)";
for (int frame = 1; frame <= 3; frame++)
{
    // The log is cleared every frame, so the loop below prints only the third frame's draws.
    Draw.Log.Clear();
    engine.RunFrame();
    Console.WriteLine($"-- frame {frame}: {Status()}; view {Engine.ViewWidth}x{Engine.ViewHeight}; gameplay buffer {GameplayBuffers.Gameplay}");
}
foreach (string line in Draw.Log)
    Console.WriteLine("   " + line);

module.Unload();
// One more frame after Unload shows what is drawn with the mod's changes gone.
Draw.Log.Clear();
engine.RunFrame();
Console.WriteLine($"-- unloaded: view {Engine.ViewWidth}x{Engine.ViewHeight}; gameplay buffer {GameplayBuffers.Gameplay}; {Draw.Log.Count} draws");
foreach (string line in Draw.Log)
    Console.WriteLine("   " + line);
