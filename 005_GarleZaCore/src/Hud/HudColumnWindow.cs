namespace GarleZa.Core.Hud;

/// <summary>The measured right-column content, in the currency a window's
/// maximum-size policy is fed.</summary>
/// <param name="NaturalWidth">Width the column declares it wants, pads
/// included.</param>
/// <param name="NaturalHeight">Height the content needs once laid out. This
/// is the sum, not the tallest child: every region has its own rail, so the
/// children stack and the column grows down, outside its viewport.</param>
/// <param name="WholeHeight">Everything a window must exist for, region
/// headers, the tab bar, the footer and the content together. Kept
/// separate from the content so a window can own only the part of its
/// height it actually controls.</param>
/// <param name="MinWidth">Width the column will scroll at rather than
/// shrink below.</param>
/// <param name="MinHeight">Column content minimum (4c): keeps the editable
/// tabs usable. Below it the window scrolls, never compresses (§2.2).</param>
/// <param name="Gutter">Step between neighbouring windows; also the scrollbar
/// allowance when the width minimum binds.</param>
/// <param name="Square">A projection window also keeps its own content
/// rectangle square, padding whichever side is long (§4.2).
/// This is about content, not the outside.</param>
/// <param name="ChromeWidth">Width the chrome needs beyond the column's own
/// natural width. Zero appends nothing.</param>
/// <param name="ChromeHeight">Height the chrome needs beyond the content
/// rectangle, the sibling of <see cref="ChromeWidth"/>.</param>
/// <param name="MinSide">A floor on the content rectangle itself, from
/// dockable glance requirements rather than from any column's width. A
/// held drag may never reduce below this.</param>
public readonly record struct HudColumnWindow(
    double NaturalWidth,
    double NaturalHeight,
    double WholeHeight,
    double MinWidth,
    double MinHeight,
    double Gutter,
    bool Square = false,
    double ChromeWidth = 0,
    double ChromeHeight = 0,
    double MinSide = 0,
    double ContentWidth = 0,
    double HardMinHeight = 0)
{
    /// <summary>Height the scrolling arrangement can shrink the window to.
    /// The declared minimum, capped at the independent floor rather than
    /// replaced by it, so a large declared minimum still yields.</summary>
    public double LastMinHeight => HardMinHeight > 0 ? Math.Min(HardMinHeight, MinHeight) : MinHeight;

    /// <summary>Narrow-content width: the natural width less any fixed width
    /// above the wide content. Governs the square maximum side, where a
    /// projection window's content rectangle is square (§4.2).</summary>
    public double ScrollingWidth => HudWindowFit.ScrollingWidth(NaturalWidth, ContentWidth > 0 ? ContentWidth : NaturalWidth, Gutter);
}
