/*
 * Presses view keys a frame at a time and checks that the first of each pair selects its aspect
 * and writes it to the settings file, while a paused or frozen level changes and saves nothing.
 */
using Celeste.Mod.UltrawideToggle;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace UltrawideToggle.Tests;

public class HotkeyTests
{
    [Fact]
    public void FirstPressedBindingSelectsTheViewAndSaves()
    {
        using var host = new ModHost("{GameplayAspect: Auto, View16x9: {Keys: [F1]}, ViewAuto: {Keys: [F2]}, View21x9: {Keys: [F3]}, View32x9: {Keys: [F4]}, View48x9: {Keys: [F5]}}");
        var level = host.Enter();
        void Press(string keys, AspectPreset view, bool saved = true)
        {
            // Deleting the file first means its existence afterwards proves this press saved.
            File.Delete(host.Module.SettingsPath);
            foreach (string key in keys.Split(' '))
                MInput.PressedKeys.Add(Enum.Parse<Keys>(key));
            host.Frame();
            Assert.Equal(view, host.Settings.GameplayAspect);
            Assert.Equal(saved, File.Exists(host.Module.SettingsPath) && File.ReadAllText(host.Module.SettingsPath).Contains($"GameplayAspect: {view}\n"));
        }
        Press("F1 F2", AspectPreset.Original16x9);
        Press("F2 F3", AspectPreset.Auto);
        Press("F3 F4", AspectPreset.Ratio21x9);
        Press("F4 F5", AspectPreset.Ratio32x9);
        Press("F5", AspectPreset.Ratio48x9);
        // F1 must leave 48:9 in place and write no file, first while paused and then while frozen.
        level.Paused = true;
        Press("F1", AspectPreset.Ratio48x9, false);
        (level.Paused, level.Frozen) = (false, true);
        Press("F1", AspectPreset.Ratio48x9, false);
    }
}
