using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Dev;

public partial class HudStabilitySmoke : Node
{
    // The window a simulated grip press was started on.
    private DeckWindow _resizing;

    // Global mouse position of that press; motions are given relative to it.
    private Vector2 _mouseStart;

    // The instrument id mapped to the window rectangle taken by `Remember`.
    private readonly Dictionary<string, Rect2> _expected = new Dictionary<string, Rect2>();

    // Each window content's original minimum size, kept so `ChangeContent`
    // can put it back.
    private readonly Dictionary<string, Vector2> _contentMinimums = new Dictionary<string, Vector2>();

    private static T Find<T>(Node node) where T : Node
    {
        // Pre-order search: the node itself is checked first, then the first match in child order
        // wins.
        if (node is T found)
        {
            return found;
        }

        foreach (var child in node.GetChildren())
        {
            var match = Find<T>(child);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    private static IEnumerable<DeckWindow> Windows(Node scene)
    {
        var layer = Find<HudWindowLayer>(scene);
        if (layer == null)
        {
            yield break;
        }

        foreach (var child in layer.GetChildren())
        {
            if (child is DeckWindow window)
            {
                yield return window;
            }
        }
    }

    private static DeckWindow Window(Node scene, string id)
    {
        foreach (var window in Windows(scene))
        {
            if (window.InstrumentId == id)
            {
                return window;
            }
        }

        return null;
    }

    public void ShowAll(Node scene)
    {
        // Throws if the scene has no `HudWindowLayer`, whereas `Windows` just yields nothing.
        var controller = Find<HudWindowLayer>(scene).Controller;

        // The sample window first, then every instrument the HUD can host.
        controller.DevAddSampleWindow();

        foreach (var info in HudInstrumentCatalog.All)
        {
            // `Hosts` is a flag set, and only instruments with the HUD bit are shown.
            if ((info.Hosts & HudHosts.Window) != 0)
            {
                controller.Layout.SetShown(info.Id, true);
            }
        }
    }

    public string WindowIds(Node scene)
    {
        var ids = new List<string>();
        foreach (var window in Windows(scene))
        {
            if (window.Visible)
            {
                ids.Add(window.InstrumentId);
            }
        }

        // Ordinal order makes the list independent of child order and culture.
        ids.Sort(System.StringComparer.Ordinal);
        return string.Join(",", ids);
    }

    // Identifier plus rect of every visible window, sorted, so two different
    // layouts cannot read the same by accident.
    public string Snapshot(Node scene)
    {
        var parts = new List<string>();
        foreach (var window in Windows(scene))
        {
            if (window.Visible)
            {
                parts.Add(window.InstrumentId + " " + window.GetGlobalRect());
            }
        }

        parts.Sort(System.StringComparer.Ordinal);
        return string.Join(";", parts);
    }

    public Rect2 Rect(Node scene, string id)
    {
        // A missing window reads as a zero rectangle.
        return Window(scene, id)?.GetGlobalRect() ?? default;
    }

    public void Remember(Node scene)
    {
        _expected.Clear();
        foreach (var window in Windows(scene))
        {
            if (window.Visible)
            {
                _expected[window.InstrumentId] = window.GetGlobalRect();
            }
        }
    }

    // Visible windows other than `except` whose rectangle moved or changed
    // size since `Remember`, separated by `;`.
    public string CheckStable(Node scene, string except)
    {
        var moved = new List<string>();
        foreach (var window in Windows(scene))
        {
            if (window.InstrumentId == except || !window.Visible)
            {
                continue;
            }

            // Windows that were hidden at `Remember` have no entry, so a window shown afterwards
            // is never reported.
            if (!_expected.TryGetValue(window.InstrumentId, out var expected))
            {
                continue;
            }

            var now = window.GetGlobalRect();
            // DistanceTo is Euclidean, so a shift of 0.5 on both axes (about 0.71) is reported,
            // while a single 0.5 step on one axis is treated as snapping noise.
            if (now.Position.DistanceTo(expected.Position) > 0.6f || now.Size.DistanceTo(expected.Size) > 0.6f)
            {
                moved.Add(window.InstrumentId + " " + expected + " -> " + now);
            }
        }

        return string.Join("; ", moved);
    }

    public void Toggle(Node scene, string id)
    {
        Find<HudWindowLayer>(scene).Controller.ToggleWindow(id);
    }

    public void Fold(Node scene, string id)
    {
        var window = Window(scene, id);
        // Nothing happens if no handler is attached, and a missing window throws.
        window.CollapseToggled?.Invoke(window);
    }

    // Height of a folded window: title row only, snapped to the pixel grid.
    public float FoldedHeight()
    {
        return AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(22f));
    }

    // Changes the natural size of what the window is showing, or restores it.
    public void ChangeContent(Node scene, string id, bool grow)
    {
        var window = Window(scene, id);
        var content = window.Content;
        // Square, scaling and empty bodies are left untouched, so restoring them is a no-op as
        // well.
        if (content == null || window.SquareBody || window.ScalesBody)
        {
            return;
        }

        // Only the first minimum is stored, so a second grow does not overwrite the original with
        // 700 by 1400.
        if (!_contentMinimums.ContainsKey(id))
        {
            _contentMinimums[id] = content.CustomMinimumSize;
        }

        content.CustomMinimumSize = grow ? new Vector2(700, 1400) : _contentMinimums[id];
    }

    // A mouse press on the window's bottom right grip.
    public void BeginGrip(Node scene, string id)
    {
        BeginGripAt(scene, id, "bottom-right");
    }

    // The same press on any one of the window's sides or corners.
    public void BeginGripAt(Node scene, string id, string edge)
    {
        _resizing = Window(scene, id);

        // The press lands 2 px inside the named edge, and an axis the name doesn't mention is
        // centred. For example, "bottom" on a 300 by 200 window presses at (150, 198).
        var local = new Vector2(
            edge.Contains("left") ? 2 : (edge.Contains("right") ? _resizing.Size.X - 2 : _resizing.Size.X * 0.5f),
            edge.Contains("top") ? 2 : (edge.Contains("bottom") ? _resizing.Size.Y - 2 : _resizing.Size.Y * 0.5f));
        _mouseStart = _resizing.GlobalPosition + local;

        var press = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = local,
            GlobalPosition = _mouseStart,
        };
        // This calls the handler directly, without viewport hit-testing, so the press counts even
        // if another window covers the spot.
        _resizing._GuiInput(press);
    }

    // A motion to (dx, dy) from where the press was; true while the window
    // is resizing and its close control is still there.
    public bool MoveGrip(float dx, float dy)
    {
        var window = _resizing;
        var motion = new InputEventMouseMotion
        {
            ButtonMask = MouseButtonMask.Left,
            GlobalPosition = _mouseStart + new Vector2(dx, dy),
        };
        window._GuiInput(motion);

        // The mouse leaves the window while the drag goes on.
        window.EmitSignal(Control.SignalName.MouseExited);

        // A press must be active first: `_resizing` is null before `BeginGripAt` and after
        // `EndGrip`.
        return window.IsResizing && window.CloseControlVisible;
    }

    public void EndGrip()
    {
        // The release carries no position, so the resize has to end from the button state alone.
        _resizing._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        _resizing = null;
    }

    public void ProgramSignal(Node scene, string signal)
    {
        Find<ScriptStatusPanel>(scene).PressSignal(signal);
    }

    public void Reboot(Node scene)
    {
        Find<ScriptStatusPanel>(scene).OnRebootPressed();
    }

    public void Failure(Node scene)
    {
        Find<FailureMenu>(scene).DevForceOpen();
    }

    // Enables every recovery choice and opens the failure window for a
    // sample collision, without a rocket flight.
    public void RecoveryChoices(Node scene)
    {
        var menu = Find<FailureMenu>(scene);
        menu.CanRevertToLaunch = () => true;
        menu.CanRevertToBuild = () => true;
        menu.CanOpenSaves = () => true;
        // Reverting near play time is allowed only for spans up to 30.
        menu.CanRevertNearPlayTime = (_, span) => span <= 30.0;
        menu.DevForceOpen("Collided with Simple Two Stages stage at 31 m/s");
    }

    // No visible key of the recovery window sits outside its panel.
    public string CheckRecoveryBounds(Node scene)
    {
        var menu = Find<FailureMenu>(scene);
        var panel = menu.PanelGlobalRect;
        if (panel == null)
        {
            return "recovery panel is hidden";
        }

        // This uses the same 0.6 tolerance as `CheckStable`, so keys snapped a fraction past the
        // edge still pass.
        return CheckRecoveryKeys(menu, panel.Value.Grow(0.6f));
    }

    /// <summary>
    /// Depth-first search that returns the first offending key, or an empty string if none. Keys
    /// hidden anywhere up the tree are ignored.
    /// </summary>
    private static string CheckRecoveryKeys(Node node, Rect2 panel)
    {
        if (node is DeckLitKey key && key.IsVisibleInTree() && !panel.Encloses(key.GetGlobalRect()))
        {
            return $"recovery key {key.GetGlobalRect()} outside {panel}";
        }

        foreach (var child in node.GetChildren())
        {
            var bad = CheckRecoveryKeys(child, panel);
            if (bad.Length > 0)
            {
                return bad;
            }
        }

        return "";
    }

    public void Toast(Node scene)
    {
        Find<SimEventsToast>(scene).Show("Window stability check");
    }

    // Scrolls the window's body as far right as it goes.
    public void ScrollRight(Node scene, string id)
    {
        var window = Window(scene, id);
        // The oversized value relies on the scroll bar clamping it to its end.
        window.GetNode<ScrollContainer>("Body").ScrollHorizontal = int.MaxValue;
    }

    // Checks that a table too wide for its window has switched to split
    // scrolling: header and totals as wide as the viewport, and the rows
    // following the window's horizontal scroll.
    public string CheckTableViewport(Node scene, string id)
    {
        var window = Window(scene, id);
        var table = window.Content as DeckTable;
        if (table == null || !table.Split)
        {
            return "table did not enter split scrolling";
        }

        var scroll = window.GetNode<ScrollContainer>("Body");
        // The bar's page is the visible width that the header and totals have to match.
        double viewport = scroll.GetHScrollBar().Page;
        if (System.Math.Abs(table.HeaderView.Size.X - viewport) > 0.6
            || System.Math.Abs(table.FooterView.Size.X - viewport) > 0.6)
        {
            return $"row viewport {viewport}, header {table.HeaderView.Size.X}, totals {table.FooterView.Size.X}";
        }

        if (System.Math.Abs(table.PartsOffsetX - scroll.ScrollHorizontal) > 0.6)
        {
            return $"rows scroll {scroll.ScrollHorizontal}, bands {table.PartsOffsetX}";
        }

        return "";
    }

    // Hiding a readout must not move the rows around it.
    public string CheckRows()
    {
        string problem = "";

        // A readout grid that keeps its rows: hiding one leaves the size and
        // the rows below it where they were.
        var grid = new DeckReadoutGrid { StableRows = true };
        AddChild(grid);
        grid.AddRow("Above", true);
        grid.AddRow("Temporary reading", true);
        grid.AddRow("Below", true);
        var withReadout = grid.GetCombinedMinimumSize();
        var belowWithReadout = grid.RowGlobalRect(2);
        grid.SetRowVisible(1, false);
        // This is exact equality with no tolerance, unlike the window checks.
        if (grid.GetCombinedMinimumSize() != withReadout || grid.RowGlobalRect(2) != belowWithReadout)
        {
            problem = "readout rows moved";
        }

        // The grid is freed only at the end of the frame, so it is still a child while the slot is
        // measured.
        grid.QueueFree();

        // A primary readout slot keeps its size when its readout is hidden.
        var primary = new DeckPrimaryReadout();
        var slot = new DeckReadoutSlot(primary);
        AddChild(slot);
        var withReading = slot.GetCombinedMinimumSize();
        primary.Visible = false;
        if (slot.GetCombinedMinimumSize() != withReading)
        {
            // Appended with a leading space, so both failures can be reported together.
            problem += " primary readout slot moved";
        }

        slot.QueueFree();
        return problem;
    }
}
