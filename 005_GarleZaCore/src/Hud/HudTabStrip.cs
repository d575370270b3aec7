using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>The pure paging math of a scrollable tab strip: how many consecutive page tabs fit
/// between edge arrows at a given room, which first tab shows every tab when panned as far right
/// as possible, and the first tab that keeps a selection in view. Strip-relative (a coordinate
/// <c>x</c> counted from the strip's left edge), so it takes no account of where the strip sits on
/// screen; the host adds that.</summary>
public static class HudTabStrip
{
    private const float Slack = 0.5f;

    /// <summary>How many consecutive tabs from <paramref name="first"/> fit <paramref name="room"/>,
    /// counting one <paramref name="arrow"/> of width where either end is cut off. At least one, so a
    /// tab wider than the room still shows rather than vanishing.</summary>
    public static int VisibleCount(IReadOnlyList<float> widths, int first, float room, float arrow)
    {
        var count = widths.Count;
        if (first < 0) first = 0;
        if (first >= count) return 0;
        // Once the first tab is scrolled past, the left arrow always takes its width.
        var budget = room - (first > 0 ? arrow : 0f);
        var used = 0f;
        var shown = 0;
        for (var i = first; i < count; i++)
        {
            used += widths[i];
            // Every tab but the last needs room for the right arrow beside it. Widths 60, 60, 60
            // with room 150 and arrow 20 show two tabs: 80 and 140 fit, and 180 doesn't.
            var trailing = i < count - 1 ? arrow : 0f;
            // Counting stops at the first tab that overflows, so the run stays consecutive even if
            // a narrower tab follows.
            if (used + trailing > budget + Slack) break;
            shown++;
        }
        return Math.Max(1, shown);
    }

    /// <summary>The leftmost first tab that still shows every tab when the strip is panned as far
    /// right as it goes.</summary>
    public static int MaxFirst(IReadOnlyList<float> widths, float room, float arrow)
    {
        var count = widths.Count;
        // Because VisibleCount is at least one, first = count - 1 always qualifies, so a non-empty
        // list always returns here. The fallback 0 is reached only by an empty list.
        for (var first = 0; first < count; first++)
            if (first + VisibleCount(widths, first, room, arrow) >= count)
                return first;
        return 0;
    }

    /// <summary>The first tab that keeps <paramref name="selected"/> on screen: a selection left of
    /// the current first tab becomes the first, and one cut off on the right moves the first tab
    /// along until it shows. Falls back to <paramref name="first"/> clamped to
    /// <see cref="MaxFirst"/> when the selection is off the end.</summary>
    public static int Reveal(IReadOnlyList<float> widths, int first, int selected, float room, float arrow)
    {
        var count = widths.Count;
        if (count == 0) return 0;
        // The first tab is clamped before the selection is tested, so a strip panned past its end
        // settles first.
        first = Math.Clamp(first, 0, MaxFirst(widths, room, arrow));
        if (selected < 0 || selected >= count) return first;
        if (selected < first) return selected;
        // Move right until the selection is among the tabs shown.
        while (first < selected && selected >= first + VisibleCount(widths, first, room, arrow))
            first++;
        return first;
    }

    /// <summary>The clamp a resize applies uniformly: the first tab the strip can rest at in the new width.</summary>
    public static int Clamp(IReadOnlyList<float> widths, int first, float room, float arrow) =>
        widths.Count == 0 ? 0 : Math.Clamp(first, 0, MaxFirst(widths, room, arrow));
}
