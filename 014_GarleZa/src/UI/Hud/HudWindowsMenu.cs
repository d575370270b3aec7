/*
 * Shows a popover card, anchored to a key control, that lists every HUD instrument able to live in
 * a window and lets the user toggle each one through the deck controller. Open builds the rows
 * from the instrument catalog into a DeckPopover's content, and the popover's Closing handler
 * resets all menu state however the card gets closed. While the card is open, _Process rebuilds
 * the rows when the catalog's generation changes, moves the card when the key moves, and every 0.2
 * s polls the deck so rows light or dim to match their windows. _Input closes the card on
 * ui_cancel or on a press outside it, and the optional action rows add arrange, new-window and
 * HUD-size controls.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI.Hud;

public partial class HudWindowsMenu : Control
{
    /// <summary>
    /// One listed window: its catalog id, its row control and the last window state that Sync
    /// applied to it.
    /// </summary>
    private sealed class Row
    {
        public required string Id;
        public required HudWindowRow Control;
        /// <summary>
        /// Starts at -1, so the first Sync rewrites Lit, Dim and the tooltip unless the deck also
        /// reports -1.
        /// </summary>
        public HudWindowManagerController.WindowListState State = (HudWindowManagerController.WindowListState)(-1);
    }

    /// <summary>
    /// Maps a hotkey slot to the hint text shown on a row; the default returns an empty string, so
    /// rows show no hint until a caller sets it.
    /// </summary>
    public Func<int, string> HotkeyLabel { get; set; } = _ => "";
    public Func<string> ArrangeHint { get; set; } = () => "";

    /// <summary>
    /// While null, Open does nothing, and _Process, Sync and SyncScale return at once.
    /// </summary>
    internal HudWindowManagerController? Deck { get; set; }

    /// <summary>Appends the bar actions (arrange, new window, HUD size)
    /// below the rows.</summary>
    public bool ShowActions { get; set; }

    /// <summary>Anchor the menu beneath the key, left edge with it.</summary>
    public bool AlignStart { get; set; }

    private readonly List<Row> _rows = new();
    private DeckPopover? _popover;
    private Control? _key;
    private Rect2 _anchor;
    /// <summary>
    /// The catalog generation the current rows were built from; _Process rebuilds when the
    /// catalog's generation no longer matches.
    /// </summary>
    private int _builtGeneration = -1;
    /// <summary>
    /// Seconds since the last Sync; AddRow sets it to PollSeconds to force a Sync on the next
    /// frame.
    /// </summary>
    private double _poll;
    private DeckTape? _scale;
    private DeckText? _scaleValue;
    private static readonly StringName ActUiCancel = "ui_cancel";
    private const double PollSeconds = 0.2;

    /// <summary>
    /// The instance-validity check keeps a freed popover from counting as open.
    /// </summary>
    public bool IsOpen => _popover != null && GodotObject.IsInstanceValid(_popover) && !_popover.IsClosed;
    public Rect2 CardRect => IsOpen ? _popover!.GetGlobalRect() : default;
    public event System.Action? Closed;

    public bool ContainsPoint(Vector2 point) => IsOpen && CardRect.HasPoint(point);

    /// <summary>
    /// Covers the whole parent but ignores the mouse, so the HUD beneath stays clickable;
    /// processing waits for Open.
    /// </summary>
    public override void _Ready()
    {
        Name = "HudWindowsMenu";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        SetProcess(false);
    }

    public void Toggle(Control key)
    {
        if (IsOpen) Close();
        else Open(key);
    }

    private const double ScaleBase = 50;
    private const double ScaleSpan = 150;
    private const float DesignWidth = 216;

    /// <summary>
    /// Does nothing if the card is already open or there is no deck. The Closing handler is
    /// attached before Build, and processing is turned on only once the rows exist.
    /// </summary>
    public void Open(Control key)
    {
        if (IsOpen || Deck == null) return;
        _key = key;
        _anchor = key.GetGlobalRect();
        // Drawn above its siblings
        GetParent()?.MoveChild(this, -1);
        var popover = _popover = DeckPopover.Open(this, "", DesignWidth);
        popover.Closable = false;
        popover.AlignStart = AlignStart;
        popover.PlaceBeside(_anchor);
        // Whoever closes it, the menu's state is over
        popover.Closing += () =>
        {
            // A card that closes after a newer one has opened must not wipe the newer card's
            // state.
            if (_popover != popover) return;
            _popover = null;
            _key = null;
            _rows.Clear();
            _scale = null;
            _scaleValue = null;
            SetProcess(false);
            Closed?.Invoke();
        };
        Build(popover.Content);
        SetProcess(true);
    }

    /// <summary>
    /// Cleanup is left to the Closing handler attached in Open; while no card is open this is a
    /// no-op.
    /// </summary>
    public void Close() => _popover?.Close();

    public override void _Input(InputEvent @event)
    {
        if (!IsOpen) return;
        // Echo repeats are ignored, so a held cancel key closes the card only once.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && @event.IsActionPressed(ActUiCancel))
        {
            Close();
            GetViewport().SetInputAsHandled();
            return;
        }

        // Only presses count: touch down, or left, right and middle mouse buttons. Wheel buttons
        // are not listed, so scrolling never closes the card.
        Vector2? point = @event switch
        {
            InputEventScreenTouch touch when touch.Pressed => touch.Position,
            // Skip mouse events emulated from touch - see
            // PointerInput.IsEmulatedMouse.
            InputEventMouseButton button when button.Pressed
                                               && button.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                                               && !GarleZa.Engine.PointerInput.IsEmulatedMouse(button)
                => button.Position,
            _ => null
        };
        // Presses inside the card, and events that are not presses, go on to the card's own
        // controls.
        if (point is not Vector2 p || ContainsPoint(p)) return;
        // A press outside the card closes the menu and is spent.
        Close();
        GetViewport().SetInputAsHandled();
    }

    public override void _Process(double delta)
    {
        if (Deck == null || !IsOpen) return;
        if (HudInstrumentCatalog.Generation != _builtGeneration)
        {
            var content = _popover!.Content;
            // Children are detached before QueueFree, so the freed rows are out of the content
            // before Build adds new ones in the same frame.
            for (var i = content.GetChildCount() - 1; i >= 0; i--)
            {
                var child = content.GetChild(i);
                content.RemoveChild(child);
                child.QueueFree();
            }
            Build(content);
        }
        // follow the key: a relayout or theme bump can move it
        if (_key != null && GodotObject.IsInstanceValid(_key))
        {
            var now = _key.GetGlobalRect();
            if (now != _anchor)
            {
                _anchor = now;
                _popover!.PlaceBeside(now);
            }
        }
        // Sync runs at most once per PollSeconds; for example, at 60 fps that is about every 12th
        // frame.
        _poll += delta;
        if (_poll < PollSeconds) return;
        _poll = 0;
        Sync();
    }

    /// <summary>
    /// Only instruments whose Hosts include Window are listed. Ids with the "custom:" prefix go
    /// into a separate group shown below a rule, and the other rows are sorted into hotkey order.
    /// </summary>
    private void Build(VBoxContainer content)
    {
        _builtGeneration = HudInstrumentCatalog.Generation;
        _rows.Clear();
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2)));
        var rows = new List<HudInstrumentInfo>();
        var custom = new List<HudInstrumentInfo>();
        foreach (var info in HudInstrumentCatalog.All)
        {
            if ((info.Hosts & HudHosts.Window) == 0) continue;
            if (info.Id.StartsWith("custom:", StringComparison.Ordinal)) custom.Add(info);
            else rows.Add(info);
        }
        // Hotkey slot order first
        rows.Sort((a, b) => SlotOrder(a).CompareTo(SlotOrder(b)));
        // Slotted rows by their slot; the rest follow the catalog's
        // own order
        int SlotOrder(HudInstrumentInfo info)
        {
            var index = 0;
            for (var i = 0; i < HudInstrumentCatalog.All.Count; i++)
                if (ReferenceEquals(HudInstrumentCatalog.All[i], info)) index = i;
            // A slotted instrument sorts by its slot; any other sorts as 100 plus its catalog
            // index. For example, slot 3 gives 3, and an unslotted entry at index 5 gives 105, so
            // slotted rows lead as long as slots stay below 100.
            return info.HotkeySlot > 0 ? info.HotkeySlot : 100 + index;
        }

        // Once the menu cannot hold the rows, split them in two columns:
        // built-ins first, own windows below a rule.
        var dual = (rows.Count + custom.Count + (custom.Count > 0 ? 1 : 0) + (ShowActions ? 4 : 0) + 1)
                   * (Mathf.Ceil(AppTheme.Deck.S(24)) + AppTheme.Deck.S(2))
                   > DeckPopover.FreeBand(this).Size.Y - 2 * AppTheme.Deck.S(6) - 2 * AppTheme.Deck.S(6);

        if (!dual)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                // slotted rows, then unslotted: a small rule between
                if (i > 0 && rows[i - 1].HotkeySlot > 0 && rows[i].HotkeySlot <= 0)
                    content.AddChild(new DeckRule { Vertical = false });
                AddRow(content, rows[i]);
            }
            // own windows below a rule
            if (custom.Count > 0)
            {
                content.AddChild(new DeckRule { Vertical = false });
                foreach (var info in custom) AddRow(content, info);
            }
        }
        else
        {
            var columns = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            columns.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
            content.AddChild(columns);
            // The first column takes the larger half. For example, 7 rows put 4 on the left and 3
            // on the right, and the custom group below splits the same way.
            var left = (rows.Count + 1) / 2;
            var builtIns = Column(columns);
            var mine = Column(columns);
            for (var i = 0; i < rows.Count; i++) AddRow(i < left ? builtIns : mine, rows[i]);
            if (custom.Count > 0)
            {
                content.AddChild(new DeckRule { Vertical = false });
                var columns2 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
                columns2.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
                content.AddChild(columns2);
                var leftOwn = Column(columns2);
                var rightOwn = Column(columns2);
                var leftOwnCount = (custom.Count + 1) / 2;
                for (var i = 0; i < custom.Count; i++) AddRow(i < leftOwnCount ? leftOwn : rightOwn, custom[i]);
            }
        }

        // Rows start with State -1, so this immediate Sync shows their real state without waiting
        // for the poll.
        if (ShowActions) BuildActions(content);
        _poll = 0;
        Sync();
    }

    /// <summary>
    /// Adds an expanding column to the parent with the same 2-unit spacing as the single-column
    /// layout.
    /// </summary>
    private static VBoxContainer Column(Control parent)
    {
        var column = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2)));
        parent.AddChild(column);
        return column;
    }

    private void AddRow(VBoxContainer content, HudInstrumentInfo info)
    {
        var id = info.Id;
        // The hint is also folded into the tooltip, so the hotkey shows in both places.
        var key = HotkeyLabel(info.HotkeySlot);
        var row = new HudWindowRow
        {
            Text = GarleZa.Loc.T(info.Title),
            Hint = key,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = TooltipKeys.Compose(TitleCase(GarleZa.Loc.T(info.Title)), key)
        };
        row.Pressed += () =>
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            Deck?.ToggleWindow(id);
            // Forces a Sync on the next frame, so the toggled row updates without waiting up to
            // 0.2 s.
            _poll = PollSeconds;
        };
        content.AddChild(row);
        _rows.Add(new Row { Id = id, Control = row });
    }

    private void BuildActions(VBoxContainer content)
    {
        content.AddChild(new DeckRule { Vertical = false });
        var arrangeKey = ArrangeHint();
        var arrange = new HudWindowRow
        {
            Text = GarleZa.Loc.T("Arrange windows"),
            Hint = arrangeKey,
            Action = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = TooltipKeys.Compose(GarleZa.Loc.T("Move, resize and pick windows per flight phase"), arrangeKey)
        };
        // The menu closes first, and editing is switched on only if it is not already on.
        arrange.Pressed += () =>
        {
            Close();
            if (Deck != null && !Deck.Editing) Deck.SetEditing(true);
        };
        content.AddChild(arrange);
        var createRow = new HudWindowRow
        {
            Text = GarleZa.Loc.T("New window"),
            Action = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = GarleZa.Loc.T("Make a window of your own rows, formulas and buttons")
        };
        createRow.Pressed += () => { Close(); Deck?.NewCustomWindow(); };
        content.AddChild(createRow);

        // The HUD's own size: one tape in 5 % steps, with its readout.
        var scaleRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        scaleRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
        scaleRow.AddChild(new DeckText
        {
            Text = GarleZa.Loc.T("HUD size"),
            Color = AppTheme.Deck.Label,
            FontToken = 12,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        });
        _scale = new DeckTape
        {
            Interactive = true,
            ShowNumbers = false,
            DesignLength = 96,
            Step = (float)(5 / ScaleSpan),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        // After handing the new percentage to the deck, SyncScale reads it back from the deck's
        // layout, so the readout shows what the deck stored.
        _scale.ValueChanged = value => { Deck?.SetScalePercent(HudEditBar.PercentOf(value)); SyncScale(); };
        scaleRow.AddChild(_scale);
        _scaleValue = new DeckText
        {
            Color = AppTheme.Deck.Ink,
            FontToken = 14,
            AlignRight = true,
            HoldWidth = true,
            Text = "200 %",
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        scaleRow.AddChild(_scaleValue);
        var wrapped = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        var inset = Mathf.RoundToInt(AppTheme.Deck.S(8));
        wrapped.AddThemeConstantOverride("margin_left", inset);
        wrapped.AddThemeConstantOverride("margin_right", inset);
        wrapped.AddChild(scaleRow);
        content.AddChild(wrapped);
    }

    private void Sync()
    {
        if (Deck == null) return;
        foreach (var row in _rows)
        {
            var state = Deck.WindowStateOf(row.Id);
            // Only rows whose state changed are rewritten. ShownEmpty is both lit and dimmed: the
            // window is open but has nothing to show.
            if (state == row.State) continue;
            row.State = state;
            row.Control.Lit = state is HudWindowManagerController.WindowListState.Shown or HudWindowManagerController.WindowListState.ShownEmpty;
            var dim = state is HudWindowManagerController.WindowListState.Hidden or HudWindowManagerController.WindowListState.ShownEmpty;
            row.Control.Dim = dim;
            // a dimmed row says why in its tooltip
            var name = TitleCase(GarleZa.Loc.T(HudInstrumentCatalog.TryGet(row.Id)?.Title ?? row.Id));
            var tip = TooltipKeys.Compose(dim ? GarleZa.Loc.F("{0}: nothing to show right now", name) : name, row.Control.Hint);
            // Assigned only on a change, so unchanged rows do not have their tooltip reset on
            // every poll.
            if (row.Control.TooltipText != tip) row.Control.TooltipText = tip;
        }
        SyncScale();
    }

    /// <summary>The tape follows the HUD's scale (set elsewhere included);
    /// the readout shows it in ink, or in amber when this screen caps
    /// the HUD below it.</summary>
    private void SyncScale()
    {
        // The tape and readout exist only after BuildActions, so without ShowActions this does
        // nothing.
        if (Deck == null || _scale == null || _scaleValue == null) return;
        var percent = Deck.Layout.ScalePercent;
        // Example: 125 % gives (125 − 50) / 150 = 0.5, the middle of the tape.
        var value = (float)((percent - ScaleBase) / ScaleSpan);
        // Writes only when the values really differ, so float rounding alone does not push a value
        // into a tape that is already there.
        if (!Mathf.IsEqualApprox(_scale.Value, value)) _scale.Value = value;
        _scaleValue.Text = $"{percent} %";
        var capped = AppTheme.Deck.HudScaleCapped;
        _scaleValue.Color = capped ? AppTheme.Deck.Amber : AppTheme.Deck.Ink;
        var tip = capped ? GarleZa.Loc.F("This screen shows the HUD at up to {0} %", AppTheme.Deck.HudScaleLimitPercent) : "";
        if (_scale.TooltipText != tip) _scale.TooltipText = tip;
    }

    /// <summary>
    /// Upper-cases the first character and lower-cases the rest, so "FUEL flow" becomes "Fuel
    /// flow"; an empty string is returned unchanged.
    /// </summary>
    private static string TitleCase(string title) => title.Length == 0
        ? title
        : char.ToUpperInvariant(title[0]) + title[1..].ToLowerInvariant();
}
