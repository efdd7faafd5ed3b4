using Celeste;
using Celeste.Mod;
using Celeste.Mod.UltrawideToggle;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltrawideToggle.Tests;

/// <summary>Plays the loader's part for one test: a fresh engine at a display size, the module created
/// with its settings file in a temporary folder, LoadSettings and Load; Dispose unloads it.</summary>
internal sealed class ModHost : IDisposable
{
    public readonly Celeste.Celeste Engine = new();
    public readonly UltrawideModule Module = new() { Metadata = new() { Name = "UltrawideToggle", Version = new(1, 0), DLL = "UltrawideToggle.dll" } };
    public readonly string Folder = Directory.CreateTempSubdirectory("ultrawide").FullName;
    private bool loaded;

    public ModHost(string? settings = null, int width = 2560, int height = 1080, bool load = true)
    {
        Draw.Log.Clear();
        Logger.Lines.Clear();
        MInput.Clear();
        SaveData.Instance = null;
        Engine.GraphicsDevice.PresentationParameters.BackBufferWidth = width;
        Engine.GraphicsDevice.PresentationParameters.BackBufferHeight = height;
        Dialog.Load(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt"));
        EverestModule.SettingsFolder = Folder;
        if (settings != null)
            File.WriteAllText(Module.SettingsPath, settings);
        GameplayBuffers.Create();
        Module.LoadSettings();
        if (load)
            Load();
    }

    public UltrawideSettings Settings => UltrawideModule.Settings;
    public RenderController Renderer => Module.Renderer;

    public void Load()
    {
        Module.Load();
        loaded = true;
    }

    public void Unload()
    {
        Module.Unload();
        loaded = false;
    }

    /// <summary>Enters a level holding the given entities (and renderers) and runs one frame to start it.</summary>
    public Level Enter(params object[] parts)
    {
        var level = new Level();
        foreach (var part in parts)
            if (part is Entity entity) level.Add(entity);
            else if (part is Renderer renderer) level.Add(renderer);
            else level.Background.Backdrops.Add((Backdrop)part);
        global::Monocle.Engine.Scene = level;
        Frame();
        return level;
    }

    /// <summary>Runs one frame and returns what it drew.</summary>
    public List<string> Frame()
    {
        Draw.Log.Clear();
        Engine.RunFrame();
        return [.. Draw.Log];
    }

    public void Dispose()
    {
        if (loaded)
            Unload();
        Directory.Delete(Folder, true);
    }
}
