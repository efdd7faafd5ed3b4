/*
 * Supplies the boundary colour and thickness choices, the outline rule, the settings submenu and
 * the drawing for a 1920x1080 frame inside a wider view. Draw sends every rectangle to a callback
 * the caller supplies. It draws optional dim bands on both sides, then a border drawn outward from
 * the frame's edge, in solid, dashed or corner-only style. When an outline colour is set,
 * one-pixel rings go on each side of the border. PatchArrow and BoundarySection.Render together
 * make the section's arrow and highlight follow selection rather than focus.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace Celeste.Mod.UltrawideToggle;

internal static class BoundaryColors
{
    internal static readonly BoundaryColorPreset[] Choices = Enum.GetValues<BoundaryColorPreset>();

    /// <summary>
    /// Presets not listed, including Off, resolve to Transparent.
    /// </summary>
    internal static Color Resolve(BoundaryColorPreset preset) => preset switch
    {
        BoundaryColorPreset.Yellow => Color.Yellow,
        BoundaryColorPreset.White => Color.White,
        BoundaryColorPreset.Black => Color.Black,
        BoundaryColorPreset.Cyan => Color.Cyan,
        BoundaryColorPreset.Magenta => Color.Magenta,
        _ => Color.Transparent,
    };
}

internal static class BoundaryAppearance
{
    internal static readonly int[] Thicknesses = [1, 2, 3, 4, 6, 8, 12];
    /// <summary>
    /// Off is dropped so the Color slider cannot select it; slider indexes map straight into this
    /// array.
    /// </summary>
    internal static readonly BoundaryColorPreset[] Colors = [.. BoundaryColors.Choices.Where(color => color != BoundaryColorPreset.Off)];

    /// <summary>
    /// Snaps to the nearest entry, and MinBy keeps the first on a tie: 5 gives 4, and 10 gives 8.
    /// The long cast keeps the subtraction from overflowing for extreme ints.
    /// </summary>
    internal static int NormalizeThickness(int value)
        => Thicknesses.MinBy(choice => Math.Abs((long)value - choice));

    /// <summary>
    /// Auto weights red, green and blue by 299, 587 and 114 thousandths and compares against 128 on
    /// a 0 to 255 scale. Yellow (255,255,0) scores 225930 and gets Black; Black scores 0 and gets
    /// White. Any other preset gives Transparent, which Draw treats as no ring.
    /// </summary>
    internal static Color OutlineColor(BoundaryOutlinePreset preset, Color border) => preset switch
    {
        BoundaryOutlinePreset.Black => Color.Black,
        BoundaryOutlinePreset.White => Color.White,
        BoundaryOutlinePreset.Auto => border.R * 299 + border.G * 587 + border.B * 114 >= 128000 ? Color.Black : Color.White,
        _ => Color.Transparent,
    };
}

internal static class BoundaryMenu
{
    private sealed class BoundarySection : TextMenuExt.SubMenu
    {
        public BoundarySection() : base("16:9 Boundary", false)
        {
        }

        public override void Render(Vector2 position, bool highlighted)
        {
            // While its own items hold focus, the section header draws without highlight.
            base.Render(position, highlighted && !Focused);
        }
    }

    /// <summary>
    /// After the first load of SubMenu.Focused, pushes arguments 0 and 2 and lets the delegate
    /// replace the loaded value. A BoundarySection yields argument 2, and other submenus keep
    /// Focused. Throwing when the site is missing stops the patch from failing silently.
    /// </summary>
    internal static void PatchArrow(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.After, instruction => instruction.MatchLdfld<TextMenuExt.SubMenu>("Focused")))
            throw new InvalidOperationException("Submenu arrow focus site changed");
        cursor.Emit(OpCodes.Ldarg_0);
        cursor.Emit(OpCodes.Ldarg_2);
        cursor.EmitDelegate((bool focused, TextMenuExt.SubMenu menu, bool selected)
            => menu is BoundarySection ? selected : focused);
    }

    internal static TextMenuExt.SubMenu Create(UltrawideSettings settings)
    {
        var section = new BoundarySection();
        section.Add(new TextMenu.OnOff("Enabled", settings.BoundaryEnabled)
            .Change(value => settings.BoundaryEnabled = value));
        // Math.Max falls back to the first colour when the stored one is not listed (IndexOf gives
        // -1, for example for Off).
        section.Add(new TextMenu.Slider("Color", index => BoundaryAppearance.Colors[index].ToString(),
            0, BoundaryAppearance.Colors.Length - 1, Math.Max(0, Array.IndexOf(BoundaryAppearance.Colors, settings.BoundaryColor)))
            .Change(index => settings.BoundaryColor = BoundaryAppearance.Colors[index]));
        // The start index comes straight from IndexOf, so the stored thickness must already be one
        // of Thicknesses.
        section.Add(new TextMenu.Slider("Thickness", index => $"{BoundaryAppearance.Thicknesses[index]} px",
            0, BoundaryAppearance.Thicknesses.Length - 1, Array.IndexOf(BoundaryAppearance.Thicknesses, settings.BoundaryThickness))
            .Change(index => settings.BoundaryThickness = BoundaryAppearance.Thicknesses[index]));
        // Slider index and enum value are the same integer, 0 through 3.
        section.Add(new TextMenu.Slider("Outline", index => ((BoundaryOutlinePreset)index).ToString(),
            0, 3, (int)settings.BoundaryOutline)
            .Change(index => settings.BoundaryOutline = (BoundaryOutlinePreset)index));
        // Indexes 1 to 4 show 25% to 100%; a stored 60 divides to 2 and shows 50%.
        section.Add(new TextMenu.Slider("Opacity", index => $"{index * 25}%",
            1, 4, settings.BoundaryOpacity / 25)
            .Change(index => settings.BoundaryOpacity = index * 25));
        section.Add(new TextMenu.Slider("Border Style", index => index == 2 ? "Corners Only" : ((BoundaryStylePreset)index).ToString(),
            0, 2, (int)settings.BoundaryStyle)
            .Change(index => settings.BoundaryStyle = (BoundaryStylePreset)index));
        section.Add(new TextMenu.Slider("Dim Outside 16:9", index => $"{index * 10}%", 0, 10, settings.BoundaryDim / 10)
            .Change(index => settings.BoundaryDim = index * 10));
        return section;
    }
}

internal static class BoundaryOverlay
{
    private const float Height = 1080;
    private const float ReferenceWidth = 1920;
    private const float DashLength = 24;
    private const float DashPeriod = 40;
    private const float CornerLength = 72;

    internal static void Draw(ViewGeometry geometry, UltrawideSettings settings, Action<float, float, float, float, Color> draw)
    {
        if (!settings.BoundaryEnabled || geometry.Width <= ViewGeometry.ReferenceWidth)
            return;

        // For example, an extension of 40 gives left 240 and right 2160. The dim bands then cover
        // 0 to 240 and 2160 to 2400.
        float left = MathF.Floor((float)geometry.SideExtension * 6);

        float right = left + ReferenceWidth;
        if (settings.BoundaryDim > 0)
        {
            var dim = Color.Black * (settings.BoundaryDim / 100f);
            draw(0, 0, left, Height, dim);
            draw(right, 0, left, Height, dim);
        }

        var border = BoundaryColors.Resolve(settings.BoundaryColor);
        var outline = BoundaryAppearance.OutlineColor(settings.BoundaryOutline, border);
        float opacity = settings.BoundaryOpacity / 100f;
        bool ringed = outline.A != 0;
        float thickness = settings.BoundaryThickness;
        // When ringed, total adds one outline pixel on each side of the border. Thickness 4 gives
        // total 6, outerLeft = left - 6 and outerWidth 1932, so the frame sits outside the 16:9
        // area.
        float total = thickness + (ringed ? 2 : 0);
        float outerLeft = left - total;
        float outerWidth = ReferenceWidth + 2 * total;

        // Intersects [start, end) with [clipStart, clipEnd) and emits start and length only when
        // the result is non-empty.
        void clip(float start, float end, float clipStart, float clipEnd, Action<float, float> segment)
        {
            start = Math.Max(start, clipStart);
            end = Math.Min(end, clipEnd);
            if (end > start)
                segment(start, end - start);
        }

        void band(float length, float clipStart, float clipEnd, Action<float, float> segment)
        {
            if (settings.BoundaryStyle == BoundaryStylePreset.Solid)
            {
                clip(0, length, clipStart, clipEnd, segment);
                return;
            }

            if (settings.BoundaryStyle == BoundaryStylePreset.CornersOnly)
            {
                // Each corner piece is at most 72 long, and never more than half the edge, so the
                // two pieces cannot overlap.
                float cornerLength = Math.Min(CornerLength, length / 2);
                clip(0, cornerLength, clipStart, clipEnd, segment);
                clip(length - cornerLength, length, clipStart, clipEnd, segment);
                return;
            }

            // Dashes are spaced evenly so the first starts at 0 and the last ends at length. For
            // 1080, (1080 + 16) / 40 = 27.4 rounds to 27 dashes, about 40.6 apart. At least two
            // are always drawn.
            int count = Math.Max(2, (int)MathF.Round((length + DashPeriod - DashLength) / DashPeriod));
            for (int index = 0; index < count; index++)
            {
                float position = MathF.Round(index * (length - DashLength) / (count - 1));
                clip(position, position + DashLength, clipStart, clipEnd, segment);
            }
        }

        // Draws one frame at an inset from the outer edge. Vertical sides are clipped to [inset,
        // Height - inset]. Horizontal sides also skip the vertical sides' width, so corners are
        // not drawn twice and translucent colours do not double up.
        void rectangle(float inset, float width, Color color)
        {
            band(Height, inset, Height - inset, (start, length) =>
            {
                draw(outerLeft + inset, start, width, length, color);
                // Mirrors the left side from the outer right edge, right + total.
                draw(right + total - inset - width, start, width, length, color);
            });
            band(outerWidth, inset + width, outerWidth - inset - width, (start, length) =>
            {
                draw(outerLeft + start, inset, length, width, color);
                draw(outerLeft + start, Height - inset - width, length, width, color);
            });
        }

        if (ringed)
        {
            // Ring layout from the outside in: a 1 px outline at inset 0, the border at inset 1,
            // and a 1 px outline at inset 1 + thickness.
            rectangle(0, 1, outline * opacity);
            rectangle(1, thickness, border * opacity);
            rectangle(1 + thickness, 1, outline * opacity);
        }
        else
        {
            rectangle(0, thickness, border * opacity);
        }
    }
}
