// Stand-in for the host: the mod loader's module API (settings file, logger, dialog). Not the loader:
// only what the mod, the example and the tests call.
using Microsoft.Xna.Framework.Input;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod;

public class EverestModuleMetadata
{
    public string Name { get; set; }
    public Version Version { get; set; }
    public string DLL { get; set; }
}

public class EverestModuleSettings { }

[AttributeUsage(AttributeTargets.Property)]
public class SettingIgnoreAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Property)]
public class SettingNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public abstract class EverestModule
{
    /// <summary>Where modsettings-&lt;Name&gt;.celeste files live; the example and the tests set it.</summary>
    public static string SettingsFolder = Path.Combine(Environment.CurrentDirectory, "Saves");
    public EverestModuleMetadata Metadata { get; set; }
    public EverestModuleSettings _Settings { get; set; }
    public virtual Type SettingsType => null;
    public string SettingsPath => Path.Combine(SettingsFolder, $"modsettings-{Metadata?.Name ?? GetType().Name}.celeste");

    /// <summary>A new SettingsType instance, filled through its setters from the file when present.</summary>
    public virtual void LoadSettings()
    {
        if (SettingsType == null)
            return;
        _Settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType);
        if (!File.Exists(SettingsPath))
            return;
        using var reader = File.OpenText(SettingsPath);
        if (new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize(reader, SettingsType) is EverestModuleSettings read)
            _Settings = read;
    }

    /// <summary>Writes the public properties that have a public setter, [SettingIgnore] ones included.</summary>
    public virtual void SaveSettings()
    {
        if (_Settings == null)
            return;
        Directory.CreateDirectory(SettingsFolder);
        var written = _Settings.GetType().GetProperties().Where(property => property.CanRead && property.GetSetMethod() != null)
            .ToDictionary(property => property.Name, property => property.GetValue(_Settings));
        File.WriteAllText(SettingsPath, new SerializerBuilder().Build().Serialize(written));
    }

    public abstract void Load();
    public abstract void Unload();
    public virtual void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot) { }
}

public class ButtonBinding
{
    public List<Keys> Keys { get; set; } = [];
    public List<Buttons> Buttons { get; set; } = [];
    public List<MInput.MouseData.MouseButtons> MouseButtons { get; set; } = [];

    /// <summary>One of the bound inputs is pressed in the stand-in input this frame.</summary>
    [YamlIgnore]
    public bool Pressed => Keys.Any(MInput.PressedKeys.Contains) || Buttons.Any(MInput.PressedButtons.Contains)
        || MouseButtons.Any(MInput.PressedMouseButtons.Contains);
}

public static class Logger
{
    public static readonly List<string> Lines = [];

    public static void Log(string tag, string message)
    {
        string line = $"[{tag}] {message}";
        Lines.Add(line);
        Console.WriteLine(line);
    }

    public static void LogDetailed(Exception exception, string tag = null) => Log(tag ?? "error", exception.ToString());
}

/// <summary>Dialog text from files of `KEY= Text` lines (# starts a comment); keys ignore case.</summary>
public static class Dialog
{
    private static readonly Dictionary<string, string> texts = new(StringComparer.OrdinalIgnoreCase);

    public static void Load(string path)
    {
        foreach (string line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (!line.TrimStart().StartsWith('#') && split > 0)
                texts[line[..split].Trim()] = line[(split + 1)..].Trim();
        }
    }

    public static string Clean(string key) => texts.TryGetValue(key, out string text) ? text : $"[{key}]";
}

public static class AreaKeyExt
{
    public static string GetSID(this AreaKey area) => "Celeste/" + area.ID;
}
