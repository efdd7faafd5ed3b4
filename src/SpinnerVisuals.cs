/*
 * Lets crystal spinners be seen across the full widened view. It does this by building their
 * sprites and briefly making them visible when they lie in the extra side area. Prepare and Show
 * do nothing unless the view is wider than the reference width. Show records every spinner it
 * reveals, and Restore hides that same set again and empties the list, so each Show needs a
 * matching Restore.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.UltrawideToggle;

// Completes CrystalStaticSpinner.CreateSprites() for the actual visual
// rectangle.
internal sealed class SpinnerVisuals
{
    private static readonly MethodInfo CreateSprites = typeof(CrystalStaticSpinner).GetMethod(
        "CreateSprites",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo Expanded = typeof(CrystalStaticSpinner).GetField(
        "expanded",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly List<Entity> temporarilyVisible = new();

    /// <summary>
    /// Pads the reference rectangle by 16 on each side and also by SideExtension horizontally; with
    /// camera X 100 and SideExtension 50 the left bound is 34, so X 60 passes.
    /// </summary>
    internal static bool InVisualView(Vector2 point, Vector2 camera, ViewGeometry geometry)
    {
        return point.X > camera.X - geometry.SideExtension - 16 &&
            point.X < camera.X + ViewGeometry.ReferenceWidth + geometry.SideExtension + 16 &&
            point.Y > camera.Y - 16 && point.Y < camera.Y + ViewGeometry.ReferenceHeight + 16;
    }

    internal void Prepare(IEnumerable<Entity> entities, Vector2 camera, ViewGeometry geometry)
    {
        if (geometry.Width <= ViewGeometry.ReferenceWidth)
        {
            return;
        }

        foreach (Entity entity in entities)
        {
            // The exact type comparison skips subclasses; the expanded check keeps CreateSprites
            // from running again on a spinner that already has sprites.
            if (entity.GetType() == typeof(CrystalStaticSpinner) && entity.Active &&
                !entity.Visible && InVisualView(entity.Position, camera, geometry) &&
                !(bool)Expanded.GetValue(entity))
            {
                CreateSprites.Invoke(entity, null);
            }
        }
    }

    internal void Show(
        IEnumerable<Entity> entities,
        Vector2 camera,
        ViewGeometry geometry)
    {
        if (geometry.Width <= ViewGeometry.ReferenceWidth)
        {
            return;
        }

        foreach (Entity entity in entities)
        {
            if (entity.GetType() == typeof(CrystalStaticSpinner) && entity.Active &&
                !entity.Visible && InVisualView(entity.Position, camera, geometry))
            {
                temporarilyVisible.Add(entity);
                entity.Visible = true;
            }
        }
    }

    internal void Restore()
    {
        // Only entities this instance made visible are hidden, and clearing the list makes a
        // second Restore a no-op.
        foreach (Entity entity in temporarilyVisible)
        {
            entity.Visible = false;
        }

        temporarilyVisible.Clear();
    }
}
