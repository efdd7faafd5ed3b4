/*
 * Builds the mod's menu section inside a level and drives it as a player would, reading each
 * rendered item from Draw.Log: it changes the aspect, toggles the boundary, preserves snowballs,
 * marks the room and opens both binding screens.
 */
using Celeste;
using Celeste.Mod.UltrawideToggle;
using Monocle;
using Xunit;

namespace UltrawideToggle.Tests;

public class MenuTests
{
    static TextMenu Menu(ModHost host)
    {
        var menu = new TextMenu();
        host.Module.CreateModMenuSection(menu, true, new());
        return menu;
    }

    /// <summary>
    /// Setting the selection before rendering makes that item carry the highlighted marker in the
    /// log.
    /// </summary>
    static string Shown(TextMenu menu, int selection)
    {
        menu.Selection = selection;
        Draw.Log.Clear();
        menu.Render();
        return string.Join("\n", Draw.Log);
    }

    [Fact]
    public void ModMenuWorksTheSettings()
    {
        using var host = new ModHost("{GameplayAspect: Ratio32x9, PreserveSnowballs: false, SkipFarewellBirdZoom: true}");
        var level = host.Enter();
        var menu = Menu(host);
        string shown = Shown(menu, 1);
        Assert.Contains("Item Gameplay Aspect Ratio: 32:9 at 960,260 highlighted", shown);
        Assert.Contains("Item Main Menu Aspect Ratio: Auto at 960,320\n", shown);
        // Right on the selected aspect item steps 32:9 to 48:9.
        menu.RightPressed();
        Assert.Equal(AspectPreset.Ratio48x9, host.Settings.GameplayAspect);

        Assert.Contains("SubMenu 16:9 Boundary at 960,380 highlighted arrow open", Shown(menu, 3));
        var boundary = (TextMenuExt.SubMenu)menu.Current;
        Assert.Equal("Enabled: Off|Color: Yellow|Thickness: 1 px|Outline: Auto|Opacity: 100%|Border Style: Solid|Dim Outside 16:9: 0%",
            string.Join("|", boundary.Items.Select(item => $"{item.Label}: {item.Value}")));
        // The two confirms enter the submenu and switch its first item, Enabled, on.
        menu.ConfirmPressed();
        menu.ConfirmPressed();
        Assert.True(host.Settings.BoundaryEnabled);
        Assert.Contains("SubMenu 16:9 Boundary at 960,380 arrow closed", Shown(menu, 3));

        // Item 4 turns snowball preservation on, and the change is written to the settings file at
        // once.
        Shown(menu, 4);
        menu.ConfirmPressed();
        Assert.Contains("Item Original Snowball Boundary: On at 960,500\nItem Original Oshiro Boundary: On at 960,560\n" +
            "Item Original Badeline Projectile Boundary: On at 960,620\nItem Farewell Bird Fix: Off at 960,680\n" +
            "Item Always Use 16:9 in This Room: Off at 960,740 highlighted", Shown(menu, 9));
        Assert.Contains("PreserveSnowballs: true", File.ReadAllText(host.Module.SettingsPath));
        // Confirming item 9 adds the current room's key to OriginalViewRooms.
        menu.ConfirmPressed();
        Assert.Equal(["Celeste/1|Normal|a-00"], host.Settings.OriginalViewRooms);

        // Items 10 and 11 open the keyboard and controller binding screens, which take focus from
        // the menu.
        foreach (int button in new[] { 10, 11 })
        {
            Shown(menu, button);
            menu.ConfirmPressed();
            host.Frame();
            var screen = level.Entities.OfType<TextMenu>().Single();
            Assert.IsAssignableFrom(button == 10 ? typeof(KeyboardConfigUI) : typeof(ButtonConfigUI), screen);
            Assert.Equal(["View 16:9", "View Auto (display aspect)", "View 21:9", "View 32:9", "View 48:9"], screen.Items.Select(item => item.Label));
            Assert.False(menu.Focused);
            // Deleting the file means its reappearance shows that closing the screen saves.
            File.Delete(host.Module.SettingsPath);
            screen.Close();
            host.Frame();
            Assert.True(menu.Focused);
            Assert.Contains("Celeste/1|Normal|a-00", File.ReadAllText(host.Module.SettingsPath));
        }

        // Outside a level there is no room, so a menu rebuilt there lacks the room option.
        Engine.Scene = new Overworld();
        host.Frame();
        Assert.DoesNotContain(Menu(host).Items, item => item.Label.StartsWith("Always"));
    }
}
