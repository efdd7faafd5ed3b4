/*
 * Resizes the game's shared gameplay render targets to a new width without leaving them
 * half-changed. Every slot that needs a new size gets its replacement allocated first. The code
 * then checks that neither the slot field nor the global owner list changed while it was
 * allocating. Only then are both swapped. If any step throws, the swapped entries are restored in
 * reverse order, every new target is released and the exception is rethrown. On success, only the
 * replaced old targets are released.
 */
using System.Reflection;
using Monocle;

namespace Celeste.Mod.UltrawideToggle;

internal static class GameplayBufferResize {
    /// <summary>
    /// Reads GameplayBuffers' static "all" list, whatever its visibility, because each swapped
    /// target must also replace the old one's entry in that list.
    /// </summary>
    private static readonly FieldInfo OwnersField = typeof(GameplayBuffers).GetField("all", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("GameplayBuffers.all");
    private static readonly Slot[] Slots = [
        Screen("Gameplay"),
        Screen("Level"),
        Screen("ResortDust"),
        Screen("Light"),
        Screen("Displacement"),
        Screen("TempA"),
        Screen("TempB"),
        Padded("MirrorSources"),
        Padded("MirrorMasks")
    ];

    public static void Resize(int width) {
        Resize(
            width,
            static (name, targetWidth, targetHeight, previous) => VirtualContent.CreateRenderTarget(name, targetWidth, targetHeight, previous.Depth, previous.Preserve, previous.MultiSampleCount),
            static target => target.Dispose());
    }

    /// <summary>
    /// The allocate callback gets the new name, width, height and the current target, so it can
    /// copy that target's settings. The release callback is called once for each target that is
    /// dropped.
    /// </summary>
    internal static void Resize(int width, Func<string, int, int, VirtualRenderTarget, VirtualRenderTarget> allocate, Action<VirtualRenderTarget> release) {
        if (width is < ViewGeometry.ReferenceWidth or > 960)
            throw new ArgumentOutOfRangeException(nameof(width));

        int lastSwapped = -1;
        var owners = (List<VirtualRenderTarget>?) OwnersField.GetValue(null);
        var replacements = new List<Replacement>();
        try {
            foreach (var slot in Slots) {
                var current = (VirtualRenderTarget?) slot.Field.GetValue(null) ?? throw new InvalidOperationException("Uninitialized buffer: " + slot.Field.Name);
                int targetWidth = width + slot.WidthPadding;
                // A slot already at its target size is skipped. So resizing to the current width
                // allocates and releases nothing.
                if (current.Width == targetWidth && current.Height == slot.Height)
                    continue;

                int ownerIndex = owners!.IndexOf(current);
                if (ownerIndex < 0)
                    throw new InvalidOperationException("Unowned buffer: " + slot.Field.Name);

                // With width 480, a padded slot asks for 544 by 244, and a screen slot asks for
                // 480 by ViewGeometry.ReferenceHeight.
                var replacement = allocate("ultrawide-" + slot.Field.Name, targetWidth, slot.Height, current);
                replacements.Add(new Replacement(slot, current, replacement, ownerIndex));
            }

            // This second pass runs after all allocations, so a change made while allocating
            // aborts before any field is touched.
            foreach (var replacement in replacements)
                if (!ReferenceEquals(owners![replacement.OwnerIndex], replacement.Previous) || !ReferenceEquals(replacement.Slot.Field.GetValue(null), replacement.Previous))
                    throw new InvalidOperationException("Gameplay buffers changed during allocation");

            foreach (var replacement in replacements) {
                replacement.Slot.Field.SetValue(null, replacement.Next);
                owners![replacement.OwnerIndex] = replacement.Next;
                lastSwapped++;
            }
        } catch {
            // Because lastSwapped counts completed swaps, only those entries are rolled back,
            // newest first.
            for (int index = lastSwapped; index >= 0; index--) {
                var replacement = replacements[index];
                replacement.Slot.Field.SetValue(null, replacement.Previous);
                owners![replacement.OwnerIndex] = replacement.Previous;
            }
            foreach (var replacement in replacements)
                release(replacement.Next);
            throw;
        }

        foreach (var replacement in replacements)
            release(replacement.Previous);
    }

    private static Slot Screen(string name) => new(Find(name), 0, ViewGeometry.ReferenceHeight);
    private static Slot Padded(string name) => new(Find(name), 64, 244);
    private static FieldInfo Find(string name) => typeof(GameplayBuffers).GetField(name, BindingFlags.Static | BindingFlags.Public) ?? throw new MissingFieldException("GameplayBuffers." + name);

    private sealed record Slot(FieldInfo Field, int WidthPadding, int Height);
    private sealed record Replacement(Slot Slot, VirtualRenderTarget Previous, VirtualRenderTarget Next, int OwnerIndex);
}
