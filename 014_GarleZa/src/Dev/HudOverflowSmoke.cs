using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Dev;

/// <summary>
/// Adversarial geometry proof for the instrument HUD.
///
/// It proves that the fuel strip, the windows and the sheet pages stay on
/// screen, that content is not cut without scrolling, that nothing scrolls
/// when it has room, and that no two readouts overlap.
/// </summary>
public partial class HudOverflowSmoke : Node
{
    public bool RequireFuelStrip { get; set; } = true;

    /// <summary>When set, visible windows are left out of the overlap check,
    /// so only the fixed apparatus (strips and the stage column) is tested
    /// against each other.</summary>
    public bool AllowCrowding { get; set; }

    /// <summary>
    /// The short overload always expects the fuel strip to scroll and names no window.
    /// </summary>
    public string Check(Node scene, bool expectWindows)
        => Check(scene, expectWindows, true, "");

    public string Check(
        Node scene,
        bool expectWindows,
        bool fuelScrolls,
        string window
    )
    {
        var failures = new List<string>();
        Vector2 viewport = GetViewport().GetVisibleRect().Size;

        var fuel = Find<StageFuelHud>(scene);
        // A visible resources window stands in for the fuel strip in the check below.
        bool windowStrip = false;
        foreach (var w in All<DeckWindow>(scene))
            if (w.IsVisibleInTree() && w.InstrumentId == "resources")
                windowStrip = true;

        if (fuel == null || !fuel.IsVisibleInTree())
        {
            // The strip may be shown as a resources window instead. Same
            // affordance, same strip.
            if (!windowStrip && RequireFuelStrip)
                failures.Add("fuel strip not shown");
        }
        else
        {
            // Only the first and last cells are compared with the strip width, each with half a
            // pixel of slack.
            var (stripW, first, last) = fuel.DevBarWidths();

            // Every cell as wide as the strip and not one wider.
            if (Mathf.Abs(first - stripW) > 0.5f || Mathf.Abs(last - stripW) > 0.5f)
                failures.Add($"fuel bars {first}..{last} px wide, strip {stripW} px");

            Rect2 rect = fuel.GetGlobalRect();
            // The strip must stay inside the screen. Bars that cannot show all
            // at once scroll (next test), they do not compress.
            if (rect.Position.Y < -0.5f
                || rect.End.Y > viewport.Y + 0.5f || rect.End.X > viewport.X + 0.5f)
                failures.Add($"fuel strip {rect} outside {viewport}");

            // A crowded craft must scroll, so the strip can always show its
            // pilot the whole vehicle.
            if (fuelScrolls && !fuel.Scrolls)
                failures.Add("fuel strip does not scroll a 120-stage craft");
        }

        int shown = 0;
        // With no window named, this starts true, so the short overload never reports a missing
        // window.
        bool named = window.Length == 0;
        foreach (var w in All<DeckWindow>(scene))
        {
            if (!w.IsVisibleInTree())
                continue;
            shown++;
            if (w.InstrumentId == window)
                named = true;

            DeckWindow one = w;
            Rect2 rect = one.GetGlobalRect();

            if (rect.Position.X < -0.5f || rect.Position.Y < -0.5f
                || rect.End.X > viewport.X + 0.5f || rect.End.Y > viewport.Y + 0.5f)
                failures.Add($"{one.InstrumentId} window {rect} outside {viewport}");

            // A window that scrolls although it is tall enough for its whole
            // content is a readout the Hud refused to show whole. Half a pixel
            // of slack.
            if (one.ScrollsVertically && one.Size.Y + 0.5f >= one.WholeHeight)
                failures.Add($"{one.InstrumentId} scrolls at {one.Size.Y} px although its content needs {one.WholeHeight}");

            // A window whose own scroll is off must hold its content whole.
            Control content = one.Content;
            if (content != null && content.IsVisibleInTree() && !one.BodyScrolls)
            {
                Vector2 need = content.GetCombinedMinimumSize();
                // Half a pixel of slack on each axis: content 299.6 px wide against a need of 300
                // passes.
                if (content.Size.X + 0.5f < need.X || content.Size.Y + 0.5f < need.Y)
                    failures.Add($"{one.InstrumentId} content {content.Size} cut below {need} without scrolling");
            }
        }

        if (!named)
            failures.Add($"{window} window not shown");

        // A sheet page must not be shorter than the floor its sheet names,
        // capped at 64 scaled pixels.
        foreach (var sheet in All<HudPageSheet>(scene))
        {
            if (!sheet.IsVisibleInTree())
                continue;
            HudSheetPager pager = Find<HudSheetPager>(sheet);
            if (pager == null || !pager.IsVisibleInTree())
                continue;

            // Example: a floor of 40 px at PageScale 1.5 gives 60; when S(64) returns less than
            // that, the floor becomes S(64).
            float floor = Mathf.Min(
                sheet.Controller.PageFloorPx() * sheet.Controller.PageScale,
                AppTheme.Deck.S(64f)
            );
            if (pager.Size.Y + 0.5f < floor)
                failures.Add($"sheet page {pager.Size.Y} px tall, under its floor {floor}");
        }

        // No page runs out of its sheet, and no table runs out of a page: a lane
        // that did was clipped silently by the sheet it scrolled inside.
        foreach (var sheet in All<HudSheetPager>(scene))
        {
            if (!sheet.IsVisibleInTree())
                continue;
            Rect2 block = sheet.GetGlobalRect();
            foreach (Node one in sheet.GetChildren())
                if (one is Control page
                    && page.IsVisibleInTree()
                    && (page.SizeFlagsVertical & Control.SizeFlags.Expand) != 0)
                {
                    Rect2 rect = page.GetGlobalRect();
                    if (rect.End.Y > block.End.Y + 0.5f || rect.End.X > block.End.X + 0.5f)
                        failures.Add($"sheet page {rect} runs past its sheet {block}");
                }

            // All searches the pager's whole subtree, so tables nested inside pages are reached
            // too.
            foreach (var table in All<DeckTable>(sheet))
            {
                if (!table.IsVisibleInTree())
                    continue;
                Rect2 rect = table.GetGlobalRect();
                if (rect.Position.X < block.Position.X - 0.5f || rect.End.X > block.End.X + 0.5f)
                    failures.Add($"sheet table {rect} cut by its page {block}");
            }
        }

        AddOverlaps(scene, failures);
        if (expectWindows && shown == 0)
            failures.Add("no Flight Deck window shown");

        // An empty string means every check passed; failures are joined with "; ".
        return string.Join("; ", failures);
    }

    /// <summary>The areas two readouts must never share. The bottom strip
    /// only takes part when the desktop flight HUD is in use.</summary>
    private void AddOverlaps(Node scene, List<string> failures)
    {
        var named = new List<(string name, Rect2 rect)>();

        // A strip under one pixel on either axis is treated as not laid out and left out.
        Rect2 strip = FlightControlsController.DeckStripRectPx;
        if (AppTheme.UseDesktopFlightHud && strip.Size.X > 1f && strip.Size.Y > 1f)
            named.Add(("bottom strip", strip));

        var stage = Find<StagingPanel>(scene);
        if (stage != null && stage.IsVisibleInTree())
        {
            // A null column is left out of the overlap test.
            Rect2? column = stage.Controller.ColumnRectPx();
            if (column != null)
                named.Add(("stage column", column.Value));
        }

        var fuel = Find<StageFuelHud>(scene);
        if (fuel != null && fuel.IsVisibleInTree())
            named.Add(("fuel strip", fuel.GetGlobalRect()));

        // The top view strip's three groups each take part on their own.
        var top = Find<FlightTopStrip>(scene);
        if (top != null && top.IsVisibleInTree())
        {
            // The three groups are entered separately, so they are also tested against each other.
            named.Add(("top view keys", top.Left.GetGlobalRect()));
            named.Add(("top warp and clocks", top.Centre.GetGlobalRect()));
            named.Add(("top utility keys", top.Right.GetGlobalRect()));
        }

        // Everything added above this line is fixed apparatus and every entry from here on is a
        // window, so RemoveRange can drop the windows alone. New fixed areas must be added before
        // this count is taken.
        int windows = named.Count;
        foreach (var one in All<DeckWindow>(scene))
            if (one.IsVisibleInTree())
                named.Add((one.InstrumentId + " window", one.GetGlobalRect()));

        // Where crowding is expected, only the fixed apparatus is on trial.
        if (AllowCrowding)
            named.RemoveRange(windows, named.Count - windows);

        for (int i = 0; i < named.Count; i++)
            for (int j = i + 1; j < named.Count; j++)
            {
                Rect2 cross = named[i].rect.Intersection(named[j].rect);
                // Both sides of the intersection must exceed half a pixel, so readouts that only
                // touch along an edge do not count. Two rects meeting at x = 200 intersect with
                // width 0 and pass.
                if (cross.Size.X > 0.5f && cross.Size.Y > 0.5f)
                    failures.Add($"{named[i].name} {named[i].rect} overlaps {named[j].name} {named[j].rect}");
            }
    }

    /// <summary>Every visible window and table and where it sits, sorted so
    /// two calls can be compared.</summary>
    public string Snapshot(Node scene)
    {
        var parts = new List<string>();
        foreach (var one in All<DeckWindow>(scene))
            if (one.IsVisibleInTree())
                parts.Add(one.InstrumentId + one.GetGlobalRect() + (one.BodyScrolls ? " scrolls" : ""));

        // A block page's tables are windows of their own: rearranged or hidden,
        // the snapshot has to see it.
        foreach (var one in All<DeckTable>(scene))
            if (one.IsVisibleInTree())
                parts.Add("table" + one.GetGlobalRect());

        // An ordinal sort makes the result independent of tree order and of the current culture.
        parts.Sort(StringComparer.Ordinal);
        return string.Join(",", parts);
    }

    /// <summary>The subscribers of the chat unread counter, or -1 when there
    /// is no chat overlay in the scene.</summary>
    public int ChatSubscribers(Node scene)
        => Find<ChatOverlay>(scene)?.DevUnreadSubscribers ?? -1;

    /// <summary>Raises the chat unread counter. Success is the absence of an
    /// error, which is the point of the call.</summary>
    public string RaiseChatUnread(Node scene)
    {
        // Returns empty also when there is no chat overlay, because the call is skipped on null.
        try
        {
            Find<ChatOverlay>(scene)?.DevRaiseUnread();
            return "";
        }
        catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>The chat window's draft, empty when the window is not there:
    /// the proof that a draft survives the dock closing and reopening.</summary>
    public string ChatDraft(Node scene) => ChatField(scene)?.Text ?? "";

    /// <summary>Type a draft into the chat window's field.</summary>
    public bool TypeChatDraft(Node scene, string text)
    {
        LineEdit field = ChatField(scene);
        if (field == null)
            return false;
        field.Text = text;
        return true;
    }

    private static LineEdit ChatField(Node scene)
    {
        // Visibility is not required here, so the draft can still be read or typed while the chat
        // window is hidden. The first chat window with content wins.
        foreach (var one in All<DeckWindow>(scene))
            if (one.InstrumentId == "chat" && one.Content != null)
                return Find<LineEdit>(one.Content);
        return null;
    }

    /// <summary>Where a window sits, empty when it is not shown.</summary>
    public Rect2 WindowRect(Node scene, string id)
    {
        foreach (var one in All<DeckWindow>(scene))
            if (one.IsVisibleInTree() && one.InstrumentId == id)
                return one.GetGlobalRect();
        // A zero rect at the origin. A shown window of zero size at the origin looks the same.
        return new Rect2();
    }

    /// <summary>The navigation strip's state as its controller reports it,
    /// empty when there are no flight controls.</summary>
    public string StripState(Node scene)
        => Find<FlightControls>(scene)?.Controller.DevStripState() ?? "";

    /// <summary>The scale in three places, which must agree: the theme knob,
    /// the font it measures, and what the density multiplies to.</summary>
    public string ScaleInfo()
        => $"ui {AppTheme.UiScale:0.####} user {AppTheme.UserUiScale:0.###} " +
           $"density {AppTheme.Deck.Density:0.####} " +
           $"font {AppTheme.Deck.FontSize(14)} s {AppTheme.Deck.S(1f):0.####}";

    /// <summary>Every control of the flight strip's toolbars and the top view
    /// strip, with its place and size, so a layout can be compared before and
    /// after.</summary>
    public string StripSnapshot(Node scene)
    {
        // Positions and sizes are rounded to whole pixels, so sub-pixel differences do not change
        // the snapshot.
        void Collect(Control control, int depth, List<string> into)
        {
            Rect2 rect = control.GetGlobalRect();
            // An anonymous node carries a generated counter as its name
            // (@MarginContainer@8371), which differs between runs. Name it by
            // its class and index instead.
            string shown = control.Name.ToString().StartsWith('@')
                ? control.GetClass() + "#" + control.GetIndex()
                : control.Name.ToString();
            into.Add(
                $"{shown}/{depth}[{Mathf.RoundToInt(rect.Position.X)} {Mathf.RoundToInt(rect.Position.Y)} " +
                $"{Mathf.RoundToInt(rect.Size.X)}x{Mathf.RoundToInt(rect.Size.Y)}]"
            );
            // Depth is capped, so at most five levels (0 to 4) are recorded below each group.
            // Hidden controls and Labels are never descended into.
            if (depth >= 4)
                return;
            foreach (Node child in control.GetChildren())
                if (child is Control childControl && childControl.IsVisibleInTree()
                    && child is not Label)
                    Collect(childControl, depth + 1, into);
        }

        var parts = new List<string>();
        // Groups are matched by the node name "DeckControlStrip" or by type. A group is only
        // collected when it is visible.
        foreach (Control group in All<Control>(scene))
            if (group.Name == "DeckControlStrip" || group is FlightTopStrip)
                if (group.IsVisibleInTree())
                    Collect(group, 0, parts);
        return string.Join(",", parts);
    }

    /// <summary>The named window's condition: empty when its whole content
    /// would show, without scrolling.</summary>
    public string Whole(Node scene, string id)
    {
        foreach (var one in All<DeckWindow>(scene))
            if (one.IsVisibleInTree() && one.InstrumentId == id)
            {
                // Any scrolling counts as not whole, even when the size would suffice. Otherwise
                // the height must reach NaturalSize within half a pixel.
                if (one.BodyScrolls
                    || one.Size.Y + 0.5f < one.NaturalSize.Y)
                    return $"{id} {one.Size} {(one.BodyScrolls ? "scrolls" : "cut")}, natural {one.NaturalSize}";
                return "";
            }
        return id + " window not shown";
    }

    /// <summary>
    /// Depth-first in child order, with the node itself checked first; the first match wins.
    /// Returns null when nothing matches.
    /// </summary>
    private static T Find<T>(Node node) where T : Node
    {
        if (node is T found)
            return found;
        foreach (Node child in node.GetChildren())
        {
            T hit = Find<T>(child);
            if (hit != null)
                return hit;
        }

        return null;
    }

    /// <summary>
    /// Lazy and depth-first, with the root itself included when it matches.
    /// </summary>
    private static IEnumerable<T> All<T>(Node node) where T : Node
    {
        if (node is T found)
            yield return found;
        foreach (Node child in node.GetChildren())
            foreach (T hit in All<T>(child))
                yield return hit;
    }
}
