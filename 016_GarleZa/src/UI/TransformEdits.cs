using System;

namespace GarleZa.UI;

/// <summary>
/// Rule for committing a numeric transform-field edit: the box shows a value formatted from the part's actual transform, so its leftover text re-commits unchanged on focus loss, and that silent no-op must not count as an edit. Only text that differs from the shown value is applied.
/// </summary>
internal static class TransformEdits
{
    // Ordinal: exact text equality, independent of culture.
    internal static bool Edited(string text, string baseline) =>
        !string.Equals(text, baseline, StringComparison.Ordinal);

    /// <summary>
    /// Value a commit-event edit should apply, or null when the text no longer differs from the shown value (nothing re-applies) or doesn't parse to a finite number: a stale leftover or typing debris.
    /// </summary>
    internal static double? Typed(string text, string baseline, Func<string, double?> parse) =>
        Edited(text, baseline) && parse(text) is double value && double.IsFinite(value) ? value : null;
}
