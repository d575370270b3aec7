using System.Threading.Tasks;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.Dev;

/// <summary>
/// Checks that a page key can be dragged to scroll the page without pressing it, and that a still
/// tap on a toggle flips it.
/// </summary>
internal static class SheetKeyDragCheck
{
    private const float StepPx = 20f;
    private const int   Steps  = 12;
    private const double SettleSeconds = 1.5;

    public static async void Run(Node host, string toggleText, System.Action<string> fail)
    {
        var tree = host.GetTree();
        // Let the opened sheet settle before pointing at it.
        await host.ToSignal(tree.CreateTimer(SettleSeconds), SceneTreeTimer.SignalName.Timeout);
        // The host may be freed during the wait; touching it then would throw.
        if (!GodotObject.IsInstanceValid(host)) return;

        // owned=false lets this find nodes that were added at runtime without an owner.
        var pager = tree.Root.FindChild("SheetPager", true, false) as HudSheetPager;
        if (pager == null || !pager.IsVisibleInTree())
        {
            fail("sheet-key-drag: no open instrument sheet");
            return;
        }

        // The first visible child of the pager is the page on show.
        var content = VisibleContent(pager);
        var key     = content == null ? null : FirstKey(content);
        if (content == null || key == null)
        {
            fail("sheet-key-drag: the page shows no key");
            return;
        }

        var viewport = host.GetViewport();
        var pressed  = 0;
        System.Action onPressed = () => pressed++;
        key.Pressed += onPressed;
        var start = key.GetGlobalRect().GetCenter();
        var before = content.Position.Y;
        var keyText = key.Text;
        // A press may free the page or the key, so one that is gone counts as a press.
        bool FreedByAPress()
        {
            if (GodotObject.IsInstanceValid(content) && GodotObject.IsInstanceValid(key)) return false;
            if (GodotObject.IsInstanceValid(key)) key.Pressed -= onPressed;
            fail($"sheet-key-drag: a drag from \"{keyText}\" pressed it");
            return true;
        }

        // Drag the finger up, then back down: the page should scroll both ways and never commit.
        await Drag(host, viewport, start, direction: -1f);
        if (FreedByAPress()) return;
        var scrolled = content.Position.Y;
        await Drag(host, viewport, start, direction: 1f);
        if (FreedByAPress()) return;
        var after = content.Position.Y;
        // Unhook before any early return so the counter doesn't outlive the check.
        key.Pressed -= onPressed;

        // Content Y falls as the finger moves up. A full drag is Steps × StepPx = 12 × 20 = 240
        // px, and the check asks for at least 20 px of scroll, e.g. before 0 needs scrolled ≤ -20.
        if (scrolled > before - StepPx)
        {
            fail($"sheet-key-drag: a drag from \"{key.Text}\" did not scroll the page ({before} -> {scrolled})");
            return;
        }
        // A press may close or free the sheet, so a pager that is gone or hidden counts as a
        // press.
        if (pressed > 0 || !GodotObject.IsInstanceValid(pager) || !pager.IsVisibleInTree())
        {
            fail($"sheet-key-drag: a drag from \"{key.Text}\" pressed it");
            return;
        }
        // The drag back must undo at least 20 px, e.g. scrolled -200 needs after ≥ -180.
        if (after < scrolled + StepPx)
        {
            fail($"sheet-key-drag: a drag back did not scroll the page back ({scrolled} -> {after})");
            return;
        }

        var toggled = "";
        // An empty name skips the tap check.
        if (toggleText.Length > 0)
        {
            var toggle = FindToggle(content, toggleText);
            if (toggle == null)
            {
                fail($"sheet-key-drag: no \"{toggleText}\" toggle on the page");
                return;
            }
            var was = toggle.ButtonPressed;
            await Tap(host, viewport, toggle.GetGlobalRect().GetCenter());
            if (toggle.ButtonPressed == was)
            {
                fail($"sheet-key-drag: a tap on \"{toggleText}\" did not flip it");
                return;
            }
            toggled = $", tap flipped \"{toggleText}\" to {(toggle.ButtonPressed ? "on" : "off")}";
        }

        GD.Print($"sheet-key-drag: ok (drag from \"{key.Text}\" scrolled {before - scrolled:0} px{toggled})");
    }

    // A string of motion events under one finger, like a real drag, then a release in place.
    private static async Task Drag(Node host, Viewport viewport, Vector2 from, float direction)
    {
        // true takes the position as local to this viewport, the space GetGlobalRect reports in.
        viewport.PushInput(new InputEventScreenTouch { Index = 0, Position = from, Pressed = true }, true);
        await Frame(host);
        var at = from;
        for (var i = 0; i < Steps; i++)
        {
            // Relative matches the step in position, so handlers reading either one see the same
            // motion.
            at += new Vector2(0f, StepPx * direction);
            viewport.PushInput(new InputEventScreenDrag
                { Index = 0, Position = at, Relative = new Vector2(0f, StepPx * direction) }, true);
            await Frame(host);
        }
        viewport.PushInput(new InputEventScreenTouch { Index = 0, Position = at, Pressed = false }, true);
        await Frame(host);
        await Frame(host); // a beat for a queued commit to land, so pressed/released can be judged
    }

    // A still finger: down and straight back up, with no motion.
    private static async Task Tap(Node host, Viewport viewport, Vector2 at)
    {
        viewport.PushInput(new InputEventScreenTouch { Index = 0, Position = at, Pressed = true }, true);
        await Frame(host);
        viewport.PushInput(new InputEventScreenTouch { Index = 0, Position = at, Pressed = false }, true);
        await Frame(host); // again, to let the queued commit drain
        await Frame(host);
    }

    private static SignalAwaiter Frame(Node host) =>
        host.ToSignal(host.GetTree(), SceneTree.SignalName.ProcessFrame);

    private static Control? VisibleContent(Control pager)
    {
        foreach (var child in pager.GetChildren())
        {
            if (child is Control c && c.Visible) return c;
        }
        return null;
    }

    /// <summary>
    /// Depth-first in child order; a hidden or disabled key is passed over, but its children are
    /// still searched.
    /// </summary>
    private static DeckKey? FirstKey(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is DeckKey key && key.Visible && !key.Disabled) return key;
            if (FirstKey(child) is { } nested) return nested;
        }
        return null;
    }

    private static DeckToggle? FindToggle(Node node, string text)
    {
        foreach (var child in node.GetChildren())
        {
            // The first visible toggle whose text matches, ignoring case, wins.
            if (child is DeckToggle toggle && toggle.Visible
                && string.Equals(toggle.Text, text, System.StringComparison.OrdinalIgnoreCase))
                return toggle;
            if (FindToggle(child, text) is { } nested) return nested;
        }
        return null;
    }
}
