/*
 * Holds the mod's settings. Setters clamp, round or normalize incoming values, and several also
 * raise a has-flag recording that the value was assigned. MigrateLegacySettings reads those flags
 * to derive the newer gameplay-aspect and boundary settings from older fields when they were never
 * set. It also folds retired key bindings into the 21:9 binding.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.UltrawideToggle;

public sealed class UltrawideSettings : EverestModuleSettings
{
    /// <summary>
    /// The has-flags separate an assigned value from a field initializer, which
    /// MigrateLegacySettings depends on.
    /// </summary>
    private bool hasGameplayAspect;
    private AspectPreset gameplayAspect = AspectPreset.Original16x9;
    private bool legacyShowReferenceFrame;
    private AspectPreset aspect = AspectPreset.Ratio21x9;
    private bool hasBoundaryColor;
    private BoundaryColorPreset boundaryColor = BoundaryColorPreset.Yellow;
    private int boundaryThickness = 1;
    private BoundaryOutlinePreset boundaryOutline = BoundaryOutlinePreset.Auto;
    private bool hasBoundaryEnabled;
    private bool boundaryEnabled;
    private int boundaryOpacity = 100;
    private BoundaryStylePreset boundaryStyle;
    private int boundaryDim;

    public AspectPreset GameplayAspect
    {
        get => gameplayAspect;
        set
        {
            gameplayAspect = AspectPresets.Normalize(value);
            hasGameplayAspect = true;
        }
    }

    [SettingIgnore]
    public bool Ultrawide { get; set; }
    [SettingIgnore]
    public AspectPreset Aspect
    {
        get => aspect;
        set => aspect = AspectPresets.Normalize(value);
    }
    public AspectPreset MenuAspect { get; set; }
    [SettingIgnore]
    public bool ShowReferenceFrame
    {
        // Precedence is an assigned BoundaryEnabled, then an assigned non-Off BoundaryColor, then
        // the legacy flag; the setter writes only the legacy flag.
        get => hasBoundaryEnabled
            ? boundaryEnabled
            : hasBoundaryColor ? BoundaryColor != BoundaryColorPreset.Off : legacyShowReferenceFrame;
        set => legacyShowReferenceFrame = value;
    }
    public BoundaryColorPreset BoundaryColor
    {
        get => boundaryColor;
        set
        {
            // Undefined enum values fall back to the enum's default member.
            boundaryColor = Enum.IsDefined(value) ? value : default;
            hasBoundaryColor = true;
        }
    }

    public bool BoundaryEnabled
    {
        get => boundaryEnabled;
        set
        {
            boundaryEnabled = value;
            hasBoundaryEnabled = true;
        }
    }

    public int BoundaryThickness
    {
        get => boundaryThickness;
        set => boundaryThickness = BoundaryAppearance.NormalizeThickness(value);
    }

    public BoundaryOutlinePreset BoundaryOutline
    {
        get => boundaryOutline;
        // An undefined value becomes Black, not the field's initial Auto.
        set => boundaryOutline = Enum.IsDefined(value) ? value : BoundaryOutlinePreset.Black;
    }

    public int BoundaryOpacity
    {
        get => boundaryOpacity;
        // Clamps to 25–100 and rounds to the nearest multiple of 25: 60 gives 72/25 = 2, so 50; 63
        // gives 75/25 = 3, so 75.
        set => boundaryOpacity = (Math.Clamp(value, 25, 100) + 12) / 25 * 25;
    }

    public BoundaryStylePreset BoundaryStyle
    {
        get => boundaryStyle;
        set => boundaryStyle = Enum.IsDefined(value) ? value : default;
    }

    public int BoundaryDim
    {
        get => boundaryDim;
        // Clamps to 0–100 and rounds to the nearest 10 with halves up: 45 becomes 50 and 44
        // becomes 40.
        set => boundaryDim = (Math.Clamp(value, 0, 100) + 5) / 10 * 10;
    }
    public bool PreserveSnowballs { get; set; } = true;
    public bool PreserveOshiro { get; set; } = true;
    public bool PreserveBossShots { get; set; } = true;
    public bool SkipFarewellBirdZoom { get; set; }
    [SettingName("modoptions_ultrawidetoggle_view16x9")]
    public ButtonBinding View16x9 { get; set; } = new ButtonBinding();
    [SettingName("modoptions_ultrawidetoggle_viewauto")]
    public ButtonBinding ViewAuto { get; set; } = new ButtonBinding();
    [SettingName("modoptions_ultrawidetoggle_view21x9")]
    public ButtonBinding View21x9 { get; set; } = new ButtonBinding();
    [SettingName("modoptions_ultrawidetoggle_view32x9")]
    public ButtonBinding View32x9 { get; set; } = new ButtonBinding();
    [SettingName("modoptions_ultrawidetoggle_view48x9")]
    public ButtonBinding View48x9 { get; set; } = new ButtonBinding();
    [SettingIgnore]
    public ButtonBinding ToggleView { get; set; } = new ButtonBinding();
    [SettingIgnore]
    public ButtonBinding View3440x1440 { get; set; } = new ButtonBinding();
    [SettingIgnore]
    public ButtonBinding View2560x1080 { get; set; } = new ButtonBinding();
    [SettingIgnore]
    public ButtonBinding View3840x1600 { get; set; } = new ButtonBinding();
    [SettingIgnore]
    public HashSet<string> OriginalViewRooms { get; set; } = new();

    internal void SelectView(AspectPreset? preset)
    {
        // A null preset means the original 16:9 view; going through the property setter normalizes
        // the value and marks it as assigned.
        GameplayAspect = preset ?? AspectPreset.Original16x9;
    }

    internal void MigrateLegacySettings()
    {
        if (!hasGameplayAspect)
        {
            // With no stored gameplay aspect, the old Ultrawide flag picks between the old Aspect
            // and 16:9.
            GameplayAspect = Ultrawide ? Aspect : AspectPreset.Original16x9;
        }

        if (!hasBoundaryColor)
        {
            // Color must be settled before BoundaryEnabled is derived from it below.
            BoundaryColor = legacyShowReferenceFrame
                ? BoundaryColorPreset.Yellow
                : BoundaryColorPreset.Off;
        }

        if (!hasBoundaryEnabled)
        {
            BoundaryEnabled = BoundaryColor != BoundaryColorPreset.Off;
        }

        // Off is only used to turn the boundary off; once that is captured in BoundaryEnabled, the
        // color becomes Yellow. Unset settings with the legacy flag false end up disabled with a
        // Yellow color.
        if (boundaryColor == BoundaryColorPreset.Off)
        {
            BoundaryColor = BoundaryColorPreset.Yellow;
        }

        MigrateLegacyBindings();
    }

    internal void MigrateLegacyBindings()
    {
        // Copies keys, buttons and mouse buttons from the three retired bindings into View21x9,
        // skipping ones it already has. It then empties those bindings, so a repeat call adds
        // nothing.
        foreach (ButtonBinding legacy in new[]
        {
            View3440x1440,
            View2560x1080,
            View3840x1600 })
        {
            foreach (Keys key in legacy.Keys)
            {
                if (!View21x9.Keys.Contains(key)) View21x9.Keys.Add(key);
            }
            foreach (Buttons button in legacy.Buttons)
            {
                if (!View21x9.Buttons.Contains(button)) View21x9.Buttons.Add(button);
            }
            foreach (MInput.MouseData.MouseButtons button in legacy.MouseButtons)
            {
                if (!View21x9.MouseButtons.Contains(button))
                {
                    View21x9.MouseButtons.Add(button);
                }
            }
            legacy.Keys.Clear();
            legacy.Buttons.Clear();
            legacy.MouseButtons.Clear();
        }
        // ToggleView is emptied without its inputs being moved anywhere.
        ToggleView.Keys.Clear();
        ToggleView.Buttons.Clear();
        ToggleView.MouseButtons.Clear();
    }
}
