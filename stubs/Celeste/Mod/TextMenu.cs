// Stand-in for the host: menus (items, options, submenus, binding screens) with a player's inputs. Not the
// game: only what the mod, the example and the tests call. Rendering records one line an item.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class TextMenu : HudEntity
    {
        public List<Item> Items = [];
        public int Selection = -1;
        public bool Focused = true;
        public Action OnClose;

        public TextMenu Add(Item item)
        {
            Items.Add(item);
            if (Selection < 0 && item.Selectable)
                Selection = Items.Count - 1;
            return this;
        }

        public Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;
        /// <summary>
        /// Inputs arrive through these calls here; the game's menu reads its input bindings itself
        /// in Update each frame.
        /// </summary>
        public void LeftPressed() { if (Focused) Current?.LeftPressed(); }
        public void RightPressed() { if (Focused) Current?.RightPressed(); }
        public void ConfirmPressed() { if (Focused) Current?.ConfirmPressed(); }

        public void Close()
        {
            (Scene ?? Engine.Scene)?.Remove(this);
            OnClose?.Invoke();
        }

        public override void Render()
        {
            // Each item is placed 60 units below the last, starting from a fixed spot; the game
            // lays out items from their heights, the menu position and its justification.
            for (int i = 0; i < Items.Count; i++)
                Items[i].Render(new Vector2(960, 200 + i * 60), Focused && i == Selection);
        }

        public class Item(string label)
        {
            public string Label = label;
            public bool Selectable = true;
            public virtual void LeftPressed() { }
            public virtual void RightPressed() { }
            public virtual void ConfirmPressed() { }
            public virtual string Value => null;

            public virtual void Render(Vector2 position, bool highlighted)
                => Draw.Record($"Item {Label}{(Value == null ? "" : ": " + Value)} at {Draw.Format(position)}{(highlighted ? " highlighted" : "")}");
        }

        public class SubHeader : Item
        {
            public SubHeader(string label) : base(label) => Selectable = false;
        }

        public class Button(string label) : Item(label)
        {
            private Action pressed;

            public Button Pressed(Action action)
            {
                pressed = action;
                return this;
            }

            public override void ConfirmPressed() => pressed?.Invoke();
        }

        public class Option<T>(string label) : Item(label)
        {
            public List<(string Label, T Value)> Values = [];
            public int Index;
            private Action<T> change;

            public Option<T> Change(Action<T> action)
            {
                change = action;
                return this;
            }

            public override string Value => Values.Count > 0 ? Values[Index].Label : null;
            public override void LeftPressed() => Move(Index - 1);
            public override void RightPressed() => Move(Index + 1);
            /// <summary>A two-value option toggles on confirm.</summary>
            public override void ConfirmPressed() { if (Values.Count == 2) Move(1 - Index); }

            private void Move(int index)
            {
                index = Math.Clamp(index, 0, Values.Count - 1);
                if (index == Index)
                    return;
                Index = index;
                change?.Invoke(Values[index].Value);
            }
        }

        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on) : base(label)
            {
                // The labels are fixed English text here; the game's on/off option takes them from
                // Dialog.
                Values = [("Off", false), ("On", true)];
                Index = on ? 1 : 0;
            }
        }

        public class Slider : Option<int>
        {
            public Slider(string label, Func<int, string> values, int min, int max, int value) : base(label)
            {
                for (int i = min; i <= max; i++)
                    Values.Add((values(i), i));
                Index = Math.Clamp(value - min, 0, Values.Count - 1);
            }
        }
    }

    public class TextMenuExt
    {
        /// <summary>An item holding items; confirm enters it and the menu's inputs then go to its items.</summary>
        public class SubMenu : TextMenu.Item
        {
            public bool Focused;
            public List<TextMenu.Item> Items = [];
            public int Selection = -1;

            public SubMenu(string label, bool enterOnSelect) : base(label) { }

            public SubMenu Add(TextMenu.Item item)
            {
                Items.Add(item);
                if (Selection < 0 && item.Selectable)
                    Selection = Items.Count - 1;
                return this;
            }

            public TextMenu.Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;
            public override void LeftPressed() { if (Focused) Current?.LeftPressed(); }
            public override void RightPressed() { if (Focused) Current?.RightPressed(); }

            public override void ConfirmPressed()
            {
                if (Focused)
                    Current?.ConfirmPressed();
                else
                    Focused = Items.Count > 0;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Render(Vector2 position, bool highlighted)
                => Draw.Record($"SubMenu {Label} at {Draw.Format(position)}{(highlighted ? " highlighted" : "")} arrow {(Focused ? "open" : "closed")}");
        }
    }

    /// <summary>The keyboard binding screen: a full-screen fade and four boxes, then its items.</summary>
    public class KeyboardConfigUI : TextMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render()
        {
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.9f);
            Draw.Rect(480f, 90f, 960f, 100f, Color.DarkSlateGray);
            Draw.Rect(480f, 190f, 960f, 700f, Color.Black);
            Draw.Rect(480f, 890f, 960f, 100f, Color.DarkSlateGray);
            Draw.Rect(500f, 210f, 920f, 4f, Color.White);
            base.Render();
        }
    }

    /// <summary>The controller binding screen, drawn like the keyboard one.</summary>
    public class ButtonConfigUI : TextMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render()
        {
            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.9f);
            Draw.Rect(480f, 90f, 960f, 100f, Color.DarkSlateBlue);
            Draw.Rect(480f, 190f, 960f, 700f, Color.Black);
            Draw.Rect(480f, 890f, 960f, 100f, Color.DarkSlateBlue);
            Draw.Rect(500f, 210f, 920f, 4f, Color.White);
            base.Render();
        }
    }
}

namespace Celeste.Mod.UI
{
    /// <summary>One item a ButtonBinding setting without SettingIgnore, labelled by Dialog of its SettingName.</summary>
    internal static class BindingItems
    {
        internal static void AddTo(TextMenu menu, EverestModule module)
        {
            foreach (var property in module._Settings.GetType().GetProperties())
                if (property.PropertyType == typeof(ButtonBinding) && property.GetCustomAttribute<SettingIgnoreAttribute>() == null)
                    menu.Add(new TextMenu.Button(Dialog.Clean(property.GetCustomAttribute<SettingNameAttribute>()?.Name ?? property.Name)));
        }
    }

    /// <summary>
    /// The game's binding screens also show each binding's current keys or buttons; these items
    /// carry only the label.
    /// </summary>
    public class ModuleSettingsKeyboardConfigUI : KeyboardConfigUI
    {
        public ModuleSettingsKeyboardConfigUI(EverestModule module) => BindingItems.AddTo(this, module);
    }

    public class ModuleSettingsButtonConfigUI : ButtonConfigUI
    {
        public ModuleSettingsButtonConfigUI(EverestModule module) => BindingItems.AddTo(this, module);
    }
}
