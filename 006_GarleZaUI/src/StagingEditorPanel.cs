using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Scrollable stage editor: one row per stage (stage 1 = bottom row), with drag-to-reorder and
/// add/delete. Rows are card-style cells (№ · icons · handle · ×). <see cref="StagePartIconStrip"/>
/// icons can be clicked to switch a group's action in the selected stage, or right-clicked to
/// remove the group; <see cref="SelectedIndex"/> says which stage receives such a click.
/// </summary>
public partial class StagingEditorPanel : VBoxContainer
{
    public Func<IReadOnlyList<StageSpec>> GetStages;
    public Action<List<StageSpec>> SetStages;
    /// <summary>
    /// Pinned-stage accessor; returns null when no stage is pinned.
    /// </summary>
    public Func<int?> GetPinned = () => null;
    public Func<string, PartDef> ResolvePart;
    /// <summary>
    /// True when the id is a free hinge; passed on to each row's icon strip.
    /// </summary>
    public Func<string, bool> IsFreeHinge;
    /// <summary>
    /// True when one click on a switch tile may move the association off
    /// its group; false for a sole-stage or untyped decoupler, which a one-step
    /// switch would remove from the rocket. Null disables switching.
    /// </summary>
    public Func<string, bool> CanSwitchOff;
    /// <summary>
    /// Wired to the design screen's auto-sequencing flow when AUTO is pressed; when null the
    /// button only clears the selection and pin.
    /// </summary>
    public Action OnAutoGenerate;
    public int? SelectedIndex { get; private set; }
    public Action<int?> OnSelectedChanged;
    public Func<bool> CanUndoStageEdit;
    public Func<bool> CanRedoStageEdit;
    public Func<bool> UndoStageEdit;
    public Func<bool> RedoStageEdit;
    public Action OnEditGestureStarted;
    public Action OnEditGestureEnded;
    /// <summary>
    /// Applies the pin to the editor's blueprint.
    /// </summary>
    public Action<int?> SetPinned;
    VBoxContainer _rows;
    Label _hint;
    // Row style boxes by look, built once and shared: plain, selected, dragged, pinned and
    // pinned-selected.
    const int StylePlain = 0, StyleLit = 1, StyleDragged = 2, StylePinned = 3, StylePinnedLit = 4;
    readonly List<StageRow> _rowByIndex = [];
    IReadOnlyList<StageSpec> _lastList;
    StageSpec _lastFirst;
    int _lastCount = -1;
    int? _lastSelected;
    readonly UiStyleBox[] _rowStyles = new UiStyleBox[5];
    int _guidanceIndex = -1;
    /// <summary>
    /// Mouse travel before a rearrange picks up, in pixels. A click here selects the stage, so
    /// rearranging asks for deliberate movement.
    /// </summary>
    const float DragStartThresholdPx = 10f;
    const float MobileRowButtonSide = 32f;
    const float DesktopRowButtonSide = 30f;
    const float StageHistoryRowHeight = 44f;
    const float CompactPortraitHeight = 324f;
    const float MobilePortraitHeight = 300f;
    const float MobileLandscapeHeight = 150f;
    ScrollContainer _scroll;
    Button _undoStageButton;
    Button _redoStageButton;
    HBoxContainer _actionRow;
    Button _addStageButton;
    Button _autoStageButton;

    static readonly StringName PanelStyle = "panel";
    static readonly StringName FontColor = "font_color";
    static readonly StringName NormalStyle = "normal";
    static readonly StringName HoverStyle = "hover";
    static readonly StringName PressedStyle = "pressed";
    static readonly StringName DisabledStyle = "disabled";
    static readonly StringName FocusStyle = "focus";
    /// <summary>
    /// Slot 0 holds normal buttons and slot 1 holds danger buttons. Each is filled on first use.
    /// </summary>
    readonly StyleBox[][] _rowButtonStyles = new StyleBox[2][];
    int? _pressIndex;
    bool _rowDragActive;
    float _pressGlobalY;
    float _grabOffsetY;
    float _dragPointerY;
    PanelContainer _mobileTapRow;
    PanelContainer _longPressRow;
    Vector2 _mobileTapStart;
    ulong _mobileTapStartMs;
    /// <summary>
    /// This is the hold time in milliseconds before a mobile long-press fires.
    /// </summary>
    const ulong LongPressMs = 400;
    /// <summary>
    /// A pinned row at rest renders at this fraction of the full green; the lit row is brighter.
    /// </summary>
    const float PinnedIdleAlpha = 0.55f;

    /// <summary>
    /// Frames after a scroll request keep the target pinned, since an insert resizes the rows
    /// and this container may not have measured them yet.
    /// </summary>
    const int ScrollSettleFrames = 12;
    /// <summary>
    /// This counts the frames left in which the pending target is re-applied. 0 or less means idle.
    /// </summary>
    int _pendingScrollFrames;
    ScrollTarget _pendingScrollTarget;
    int _heldScrollOffset;

    enum ScrollTarget { Bottom, Top, RevealSelected, Hold }

    /// <summary>
    /// Reorder stays null where no handle is built, and Sas stays null until a stage first has a
    /// calibration. A StyleKey of -1 means no look has been applied yet.
    /// </summary>
    sealed class StageRow
    {
        public required PanelContainer Panel;
        public required HBoxContainer Line;
        public required Label Number;
        public required StagePartIconStrip Strip;
        public required Button Delete;
        public Button Reorder;
        public bool KeysLit;
        public Label Sas;
        public StageSpec Stage;
        public int StyleKey = -1;
    }

    // dev harness
    internal int DevRowCount => _rowByIndex.Count;
    internal bool DevSwitchTile(int index, int tile)
    {
        var row = _rowByIndex[index];
        var strip = row.Strip;
        return TrySwitchGroup(row.Panel, index,
            strip.GetGlobalRect().Position + strip.DevTileCenter(tile));
    }
    internal bool DevRemoveTile(int index, int tile)
    {
        var row = _rowByIndex[index];
        var strip = row.Strip;
        return TryRemoveGroup(row.Panel,
            strip.GetGlobalRect().Position + strip.DevTileCenter(tile));
    }
    internal void DevSwap(int from, int to)
    {
        // SwapAdjacent moves the pressed index, so it is set around the call and cleared after.
        _pressIndex = from;
        SwapAdjacent(from, to);
        _pressIndex = null;
    }
    internal void DevPressRowButton(int index, string tooltip)
    {
        foreach (Node c in _rowByIndex[index].Line.GetChildren())
            if (c is Button b && b.TooltipText == tooltip)
            {
                b.EmitSignal(BaseButton.SignalName.Pressed);
                return;
            }

        GD.PushError($"bench: no row button {tooltip}");
    }
    /// <summary>
    /// Presses a button found anywhere in the panel by its label or tooltip.
    /// </summary>
    internal void DevPressButton(string text)
    {
        foreach (Node n in FindChildren("*", "Button"))
            if (n is Button b && (b.Text == text || b.TooltipText == text))
            {
                b.EmitSignal(BaseButton.SignalName.Pressed);
                return;
            }

        GD.PushError($"bench: no button {text}");
    }
    internal int DevScroll { get => _scroll.ScrollVertical; set => _scroll.ScrollVertical = value; }

    /// <summary>
    /// Reports the first way the rendered rows are out of step with the stages they show, or an
    /// empty string when they agree.
    /// </summary>
    internal string DevValidateRows()
    {
        var stages = GetStages();
        if (_rowByIndex.Count != stages.Count)
            return $"row count {_rowByIndex.Count} != stages {stages.Count}";
        if (_rows.GetChildCount() != stages.Count)
            return $"vbox children {_rows.GetChildCount()} != stages {stages.Count}";
        for (int i = 0; i < stages.Count; i++)
        {
            var row = _rowByIndex[i];
            var panel = row.Panel;
            if (panel.GetParent() != _rows)
                return $"row {i} not in list";
            // Slots count down from the top. With 3 stages, stage index 0 sits at slot 2.
            if (panel.GetIndex() != stages.Count - 1 - i)
                return $"row {i} at slot {panel.GetIndex()}";
            if (row.Number.Text != (i + 1).ToString())
                return $"row {i} number {row.Number.Text}";
            var strip = row.Strip;
            // Only plain or lit are accepted here. Pinned and dragged looks are reported as a
            // mismatch.
            int want = SelectedIndex == i || _guidanceIndex == i ? StyleLit : 0;
            if (row.StyleKey != want)
                return $"row {i} style {row.StyleKey} want {want}";
            if (panel.GetThemeStylebox(PanelStyle) != RowStyle(want))
                return $"row {i} panel box stale";
            if (!SameIds(strip.PartIds, stages[i].PartIds))
                return $"row {i} strip ids differ";
            // The same set instance passes without comparing, including when both are null.
            if (!ReferenceEquals(strip.OffIds, stages[i].OffIds) && !SetEq(strip.OffIds, stages[i].OffIds))
                return $"row {i} off ids differ";
            if (!SetEq(strip.ForceOnIds, stages[i].ForceOnIds))
                return $"row {i} force-on differ";
            if (!strip.DevGroupsCurrent)
                return $"row {i} strip groups stale";
            string tag = null;
            foreach (Node m in panel.GetChild(0).GetChildren())
                if (m is Label l && l.Visible && l.Text.StartsWith("SAS "))
                    tag = l.Text;
            string want2 = stages[i].SasCalibration is double cAngle
                ? "SAS " + SasCalibrationAngle.Format(cAngle) : null;
            if (tag != want2) return $"row {i} sas '{tag}' want '{want2}'";
            // A row in view has to be painted and carry its glyphs.
            bool inView = panel.Position.Y + panel.Size.Y > _scroll.ScrollVertical
                && panel.Position.Y < _scroll.ScrollVertical + _scroll.Size.Y;
            if (inView && (!strip.Shown || !strip.DevPainted))
                return $"row {i} in view but not painted (shown={strip.Shown})";
            if (inView && row.Delete.Text != LucideIcons.X)
                return $"row {i} in view without its delete glyph";
            if (strip.Highlighted != (SelectedIndex == i))
                return $"row {i} highlight {strip.Highlighted}";
        }
        return "";
    }
    /// <summary>
    /// This comparison is order-sensitive, since the strip draws the ids in order.
    /// </summary>
    static bool SameIds(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }
    /// <summary>
    /// For sets, equal counts plus a subset means equal contents.
    /// </summary>
    static bool SetEq(IReadOnlySet<string> a, IReadOnlySet<string> b) => a.Count == b.Count && a.IsSubsetOf(b);

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        ApplyResponsiveSizing();
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        _hint = UiKit.MonoLabel("", 10, AppTheme.TextSecondary);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_hint);

        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // Opts out of drag-to-scroll, so dragging a row reorders instead of scrolling the list.
        _scroll.AddToGroup("drag_scroll_opt_out");
        AddChild(_scroll);

        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        ScrollEdgeFade.Attach(_scroll, _rows);
        // A sort puts every row back on its slot; re-float the dragged row afterwards and update
        // which rows draw.
        _rows.SortChildren += () =>
        {
            if (_rowDragActive) ApplyRowFloat();
            UpdateShownRows();
        };
        // Rows draw only while they are near the viewport.
        _scroll.GetVScrollBar().ValueChanged += _ => UpdateShownRows();
        _scroll.Resized += UpdateShownRows;
        _scroll.AddChild(_rows);

        _undoStageButton = RowButton(LucideIcons.Undo, Loc.T("Undo stage edit"), () =>
        {
            UndoStageEdit?.Invoke();
            RefreshHistoryButtons();
        });
        _undoStageButton.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(16));
        _redoStageButton = RowButton(LucideIcons.Redo, Loc.T("Redo stage edit"), () =>
        {
            RedoStageEdit?.Invoke();
            RefreshHistoryButtons();
        });
        _redoStageButton.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(16));
        var actionRow = new HBoxContainer();
        _actionRow = actionRow;
        actionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        AddChild(actionRow);

        float historySide = AppTheme.TouchMin(new Vector2(AppTheme.IsMobile ? 48 : 44, 0)).X;
        foreach (var history in new[] { _undoStageButton, _redoStageButton })
        {
            // On desktop the height is left at 0 so the buttons fill the action row's height.
            history.CustomMinimumSize = new Vector2(historySide, AppTheme.IsMobile ? historySide : 0);
            history.SizeFlagsVertical = SizeFlags.Fill;
            actionRow.AddChild(history);
        }

        var add = UiKit.OutlinedButton(Loc.T("ADD STAGE"), () =>
        {
            var (next, idx) = StageOps.InsertEmptyAbove(GetStages(), SelectedIndex);
            SetStages(next);
            // The insert shifts every stage at or above idx up by one, so the pin moves with its
            // stage. A pin on 2 with an insert at 2 becomes 3.
            if (GetPinned() is int p && p >= idx) Pin(p + 1);
            Select(idx);
            Refresh(true);
            // The top stage is the first row in the list.
            if (idx == next.Count - 1)                  // became the new top
                RequestScrollToTop();
            else
                RequestScrollToSelected();          // keep new stage visible
        });
        _addStageButton = add;
        add.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actionRow.AddChild(add);

        var auto = UiKit.OutlinedButton(Loc.T("AUTO"), () =>
        {
            OnAutoGenerate?.Invoke();
            // The generated list replaces every stage, so old indices no longer name the same
            // stages.
            Select(null);
            Pin(null);
            Refresh(true);
            RequestScrollToBottom();
        });
        _autoStageButton = auto;
        auto.TooltipText = Loc.T("Generate the classic sequence from the rocket's layout");
        actionRow.AddChild(auto);

        Refresh(true);
        ApplyResponsiveSizing();
    }

    /// <summary>
    /// Applies editor-width row metrics after a viewport-class change. Built rows and their child
    /// controls cache font sizes and minimums, so they are reset here explicitly.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        if (!IsNodeReady()) return;
        ApplyResponsiveSizing();
        // The cached boxes hold sizes from the old scale, so they are dropped and rebuilt on next
        // use.
        Array.Clear(_rowStyles);
        Array.Clear(_rowButtonStyles);
        _hint.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(10));
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        _rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        _actionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        float historySide = AppTheme.TouchMin(new Vector2(AppTheme.IsMobile ? 48 : 44, 0)).X;
        foreach (var history in new[] { _undoStageButton, _redoStageButton })
        {
            history.CustomMinimumSize = new Vector2(historySide, AppTheme.IsMobile ? historySide : 0);
            history.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(16));
        }
        foreach (var action in new[] { _addStageButton, _autoStageButton })
        {
            action.CustomMinimumSize = Vector2.Zero;
            UiKit.ApplyDialogButton(action, false);
        }

        foreach (var row in _rowByIndex)
        {
            // Forces ApplyRowStyle to reapply the rebuilt boxes.
            row.StyleKey = -1;
            row.Line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            row.Number.CustomMinimumSize = new Vector2(AppTheme.S(16), 0);
            row.Number.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));
            row.Strip.CustomMinimumSize = new Vector2(0, StagePartIconStrip.MinimumHeight());
            foreach (var button in new[] { row.Delete, row.Reorder })
            {
                if (button is null) continue;
                float side = AppTheme.S(AppTheme.IsMobile ? MobileRowButtonSide : DesktopRowButtonSide);
                button.CustomMinimumSize = new Vector2(side, side);
                button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
            }
        }
        RestyleRows();
        // The resize shifts row positions, so with no selection the bottom, stage 1, is shown
        // again.
        if (SelectedIndex is null) RequestScrollToBottom();
    }

    void ApplyResponsiveSizing()
    {
        if (AppTheme.IsMobile)
        {
            SizeFlagsVertical = SizeFlags.ExpandFill;
            CustomMinimumSize = AppTheme.Size(0,
                AppTheme.IsPortrait ? MobilePortraitHeight : MobileLandscapeHeight);
        }
        else
        {
            // Room for the stage list plus the undo/add stage row.
            float height = AppTheme.IsCompact ? CompactPortraitHeight : 360f;
            // Assuming the scale helper multiplies its arguments, this is 360 + 44 = 404 units on
            // desktop before scaling, or 324 + 44 in compact mode.
            CustomMinimumSize = AppTheme.Size(0, height + StageHistoryRowHeight);
        }
    }

    public override void _Process(double delta)
    {
        // Refresh runs only while visible. Drag and long-press polling still run, so hiding the
        // panel ends them.
        if (Visible)
            Refresh(false);
        PollRowDrag();
        PollMobileLongPress();
        ApplyPendingScroll();
    }

    /// <summary>Selects a stage by index (null for none) and refreshes highlighting.</summary>
    public void Select(int? index)
    {
        // Re-selecting the same index fires no change and no scroll.
        if (SelectedIndex == index) return;
        SelectedIndex = index;
        OnSelectedChanged?.Invoke(index);
        Refresh(false);
        if (index is not null)
            RequestScrollToSelected();                    // keep newly selected stage visible
    }

    /// <summary>
    /// Restores a selection carried over from another viewer of the same editing session,
    /// reconciling it against the current list rather than trusting a stored index blindly.
    /// </summary>
    public void RestoreSelection(int? index)
    {
        var stages = GetStages();
        // An index outside 0..Count-1 restores as no selection.
        int? restored = index is { } i && i >= 0 && i < stages.Count ? i : null;
        if (SelectedIndex != restored)
        {
            SelectedIndex = restored;
            OnSelectedChanged?.Invoke(restored);
        }
        // This is forced because the list may differ from what the rows last showed.
        Refresh(true);
        if (restored is not null) RequestScrollToSelected();
    }

    /// <summary>
    /// Marks the first stage containing the given part and returns that row's rect, so a
    /// guidance overlay can frame it; without such a stage returns the whole panel's rect.
    /// </summary>
    public Rect2 GuidanceStageRect(string containingPartId)
    {
        int index = -1;
        if (containingPartId is not null)
        {
            var stages = GetStages();
            // The row count is checked too, because rows can lag the stage list until the next
            // Refresh.
            for (int i = 0; i < stages.Count && i < _rowByIndex.Count; i++)
                if (stages[i].Contains(containingPartId)) { index = i; break; }
        }

        if (_guidanceIndex != index)
        {
            _guidanceIndex = index;
            RestyleRows();
            // Stage 1 sits at the list's bottom, so index 0 scrolls down. Any higher stage scrolls
            // to the top.
            if (index > 0) RequestScrollToTop();
            else if (index == 0) RequestScrollToBottom();
        }

        if (index >= 0)
            return _rowByIndex[index].Panel.GetGlobalRect();
        return GetGlobalRect();
    }

    public void ClearGuidanceStage()
    {
        if (_guidanceIndex < 0) return;
        _guidanceIndex = -1;
        RestyleRows();
    }

    public void DevScrollToTop() => RequestScrollToTop();

    /// <summary>
    /// Syncs the rows with the stage list. Rows sync when the list, the number of stages or the
    /// first stage changes; a selection change alone only restyles the rows.
    /// </summary>
    public void Refresh(bool force)
    {
        RefreshHistoryButtons();
        var stages = GetStages();
        StageSpec first = stages.Count > 0 ? stages[0] : null;

        // A rebuild is needed on force, on a new list reference, on a new count, or on a new stage
        // at index 0. Any other edit reaches the rows only through a forced Refresh.
        bool structural = force || !ReferenceEquals(stages, _lastList) || stages.Count != _lastCount || !ReferenceEquals(first, _lastFirst);
        bool selChanged = SelectedIndex != _lastSelected;
        if (!structural && !selChanged) return;

        _lastList = stages;
        _lastCount = stages.Count;
        _lastFirst = first;
        _lastSelected = SelectedIndex;
        // A list that shrank under the selection moves it to the top stage, or to none when empty.
        // For example, with 3 stages a selection of 4 becomes 2.
        if (SelectedIndex is { } si && si >= stages.Count) { SelectedIndex = stages.Count > 0 ? stages.Count - 1 : null; OnSelectedChanged?.Invoke(SelectedIndex); }

        _hint.Text = stages.Count == 0
            ? Loc.T("No stages. Add one or use AUTO.")
            : AppTheme.IsMobile
            ? Loc.T("Tap a stage to edit. Hold an icon to remove it, or a stage's number to pin its stats. Drag its handle to reorder.")
            : Loc.T("Select a stage, then click parts or right-drag (or Shift+drag) a box to assign. Right-click an icon to remove it, or a stage's number to pin its stats. Drag rows to reorder.");

        // A selection change alone keeps any pending tap or long-press.
        if (!structural) { RestyleRows(); return; }
        // Rows may be rebound to other stages during the sync, so a pending tap or hold must not
        // land on the wrong stage.
        _mobileTapRow = null;
        _longPressRow = null;

        bool firstBuild = _rowByIndex.Count == 0;
        SyncRows(stages);
        if (SelectedIndex is null)
        {
            // Stage 1 is the bottom row, so the first build shows the bottom of the list.
            if (firstBuild) RequestScrollToBottom();
        }
        else if (_pendingScrollFrames <= 0)
            RequestScrollToSelected();
    }

    void RefreshHistoryButtons()
    {
        if (_undoStageButton is null || _redoStageButton is null) return;
        // A missing callback leaves its button disabled.
        bool undoDisabled = !(CanUndoStageEdit?.Invoke() ?? false);
        bool redoDisabled = !(CanRedoStageEdit?.Invoke() ?? false);
        // Called every frame through Refresh, so the state is written only on a change.
        if (_undoStageButton.Disabled != undoDisabled)
            _undoStageButton.Disabled = undoDisabled;
        if (_redoStageButton.Disabled != redoDisabled)
            _redoStageButton.Disabled = redoDisabled;
    }

    void UpdateShownRows()
    {
        float viewH = _scroll.Size.Y;
        if (viewH <= 0) return; // Not laid out yet; the first sort will call this again.
        // Rows within half a viewport above or below are kept drawn. With viewH 200 and scroll
        // 100, rows overlapping 0..400 are shown.
        float top = _scroll.ScrollVertical - viewH * 0.5f;
        float bottom = _scroll.ScrollVertical + viewH * 1.5f;
        for (int i = 0; i < _rowByIndex.Count; i++)
        {
            var panel = _rowByIndex[i].Panel;
            float y = panel.Position.Y;
            bool shown = y + panel.Size.Y >= top && y <= bottom;
            _rowByIndex[i].Strip.Shown = shown;
            if (shown) LightRowKeys(_rowByIndex[i]);
        }
    }

    /// <summary>
    /// Sets the row buttons' glyphs the first time the row comes near the viewport.
    /// </summary>
    static void LightRowKeys(StageRow row)
    {
        // Glyphs are set only once per row. Rows never near the viewport keep their buttons blank.
        if (row.KeysLit) return;
        row.KeysLit = true;
        row.Delete.Text = LucideIcons.X;
        if (row.Reorder is not null)
            row.Reorder.Text = LucideIcons.ArrowUpDown;
    }

    void RestyleRows()
    {
        for (int i = 0; i < _rowByIndex.Count; i++)
            ApplyRowStyle(_rowByIndex[i], i);
    }

    /// <summary>
    /// Current row slot for a live panel, or -1. Handlers resolve their row through this at
    /// event time, since reordering moves panels between slots.
    /// </summary>
    int IndexOfRow(PanelContainer panel)
    {
        for (int i = 0; i < _rowByIndex.Count; i++)
            if (ReferenceEquals(_rowByIndex[i].Panel, panel))
                return i;
        return -1;
    }

    /// <summary>
    /// Sets the row's look: pinned, selected or guided, dragged, or plain. Also highlights the
    /// strip's part icons and colors the stage number to match.
    /// </summary>
    void ApplyRowStyle(StageRow row, int index)
    {
        bool sel = SelectedIndex == index;
        if (row.Strip.Highlighted != sel) row.Strip.Highlighted = sel; // setter repaints only on change

        bool guided = _guidanceIndex == index;
        bool dragged = _rowDragActive && _pressIndex == index;
        bool pinned = GetPinned() == index;

        // A pinned row renders in the green family, dimmed at rest and brighter while selected,
        // so it stays distinguishable from plain-selected and guided rows.
        int key = pinned ? (sel ? StylePinnedLit : StylePinned) : (sel || guided) ? StyleLit : dragged ? StyleDragged : StylePlain;
        // StyleKey caches the applied look. -1 forces the next call to reapply it.
        if (row.StyleKey == key) return;
        row.StyleKey = key;
        row.Panel.AddUiStyleboxOverride(PanelStyle, RowStyle(key));
        row.Number.AddUiColorOverride(FontColor, key switch
        {
            StyleLit => AppTheme.Accent,
            StylePinnedLit => AppTheme.Success,
            StylePinned => AppTheme.WithA(AppTheme.Success, PinnedIdleAlpha),
            _ => AppTheme.TextSecondary,
        });
    }

    /// <summary>
    /// Row panel box by look, built once and shared by every row with that look.
    /// </summary>
    UiStyleBox RowStyle(int key)
    {
        // Boxes are shared, so changing one restyles every row with that key.
        if (_rowStyles[key] is { } box) return box;
        if (key is StyleLit or StylePinnedLit)
        {
            UiColor accent = key == StyleLit ? AppTheme.Accent : AppTheme.Success;
            box = AppTheme.LitBox(accent);
            // Background is the surface moved partway toward the accent.
            box.BgColor = AppTheme.ForModes(
                AppTheme.Surface.Lerp(accent, 0.14f),
                AppTheme.SurfaceRaised.Lerp(accent, 0.14f));
        }
        else
        {
            var bg = AppTheme.SurfaceFill(AppTheme.SurfaceRaised, 0.85f);
            UiColor bd = key switch { StyleDragged => AppTheme.RuleStrong, StylePinned => AppTheme.WithA(AppTheme.Success, PinnedIdleAlpha), _ => AppTheme.Rule };
            box = AppTheme.Box(bg, bd, 2, 1, 6f, 4f);
        }
        _rowStyles[key] = box;
        return box;
    }

    /// <summary>
    /// Updates the list's existing rows to match the stages, reusing the rows that
    /// <see cref="StageRowReuse"/> pairs with a stage, building rows for the rest and freeing
    /// rows no stage uses any more.
    /// </summary>
    void SyncRows(IReadOnlyList<StageSpec> stages)
    {
        var existing = _rowByIndex.ToArray();
        var stage = new StageSpec[existing.Length];
        for (int o = 0; o < existing.Length; o++) stage[o] = existing[o].Stage;
        var plan = StageRowReuse.Plan(stage, stages);

        var kept = new bool[existing.Length];
        _rowByIndex.Clear();
        for (int i = 0; i < stages.Count; i++)
        {
            // BuildRow appends to _rowByIndex. Because the loop runs in index order, each new row
            // still lands at position i.
            if (plan[i] < 0) { BuildRow(i, stages[i]); continue; }
            // plan[i] is the slot of an existing row to reuse for stage i, or negative to build a
            // new one.
            kept[plan[i]] = true;
            _rowByIndex.Add(existing[plan[i]]);
            BindRow(i, stages[i]);
        }
        for (int o = 0; o < existing.Length; o++)
            if (!kept[o]) { _rows.RemoveChild(existing[o].Panel); existing[o].Panel.QueueFree(); }

        // The list shows the highest stage first.
        for (int i = 0; i < stages.Count; i++)
        {
            var panel = _rowByIndex[stages.Count - 1 - i].Panel;
            // Rows built in this pass have no parent yet.
            if (panel.GetParent() is null) _rows.AddChild(panel);
            if (panel.GetIndex() != i) _rows.MoveChild(panel, i);
        }
    }

    /// <summary>
    /// Puts a stage into a row at the given index, updating its number, and its icons and SAS
    /// tag only when the content differs from what the row showed, then restyles it.
    /// </summary>
    void BindRow(int index, StageSpec stage)
    {
        var row = _rowByIndex[index];
        SetNumber(row, index);
        // The icon strip and SAS tag rebuild only when the content differs. A new reference with
        // equal content just replaces the stored stage.
        if (row.Stage is null || !StageEditHistory.StageContentEquals(row.Stage, stage))
        {
            row.Stage = stage;
            row.Strip.SetStage(stage.PartIds, stage.OffIds, stage.ForceOnIds, stage.Actions);
            BindSasTag(row, stage.SasCalibration);
        }
        else row.Stage = stage;
        ApplyRowStyle(row, index);
    }

    static void SetNumber(StageRow row, int index)
    {
        string number = (index + 1).ToString();
        if (row.Number.Text != number) row.Number.Text = number;
    }

    /// <summary>
    /// The per-stage SAS re-aim chip, tucked in after the icon column. Same
    /// label style the stage number uses, so it reads as part of the row's
    /// meta rather than as another interactive affordance.
    /// </summary>
    static void BindSasTag(StageRow row, double? calibration)
    {
        if (calibration is not { } angle)
        {
            // A row without calibration keeps its tag hidden, ready for reuse.
            if (row.Sas is { Visible: true } gone) gone.Visible = false;
            return;
        }
        if (row.Sas is null)
        {
            var tag = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
            tag.UseParentMaterial = true;
            tag.VerticalAlignment = VerticalAlignment.Center;
            tag.TooltipText = Loc.T("This stage re-aims the SAS when it fires");
            row.Line.AddChild(tag);
            // Right after the strip and before the row buttons.
            row.Line.MoveChild(tag, row.Strip.GetIndex() + 1);
            row.Sas = tag;
        }
        string text = Loc.F("SAS {0}", SasCalibrationAngle.Format(angle));
        if (row.Sas.Text != text) row.Sas.Text = text;
        if (!row.Sas.Visible) row.Sas.Visible = true;
    }

    void BuildRow(int index, StageSpec stage)
    {
        // One flat cell per stage: stage number, part icon strip, drag handle on mobile, and ×
        // to remove the stage.
        var row = new PanelContainer
        {
            MouseFilter = AppTheme.IsMobile ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Stop,
            UseParentMaterial = true,
        };
        var line = new HBoxContainer { UseParentMaterial = true };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        row.AddChild(line);

        var number = UiKit.MonoLabel("", 13, AppTheme.TextSecondary);
        number.UseParentMaterial = true;
        number.VerticalAlignment = VerticalAlignment.Center;
        number.CustomMinimumSize = new Vector2(AppTheme.S(16), 0);
        line.AddChild(number);

        var strip = new StagePartIconStrip
        {
            ResolvePart = ResolvePart,
            IsFreeHinge = IsFreeHinge,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, StagePartIconStrip.MinimumHeight()),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            UseParentMaterial = true,
            // Hidden until a sort places the row near the viewport.
            Shown = false,
        };
        line.AddChild(strip);

        Button reorder = null;
        if (AppTheme.IsMobile)
        {
            // This button has no pressed handler. Press and release arrive through GuiInput, which
            // starts and ends the drag.
            reorder = RowButton(LucideIcons.ArrowUpDown, Loc.T("Drag to reorder stage"), null, false, true);
            reorder.UseParentMaterial = true;
            reorder.AddToGroup("drag_scroll_opt_out");
            reorder.GuiInput += ev =>
            {
                if (ev is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
                if (mb.Pressed) ArmRowDrag(row, mb.GlobalPosition.Y);
                else EndRowDrag();
                // Accepting stops the row panel from also treating the handle press as a tap.
                reorder.AcceptEvent();
            };
            line.AddChild(reorder);
        }
        var del = RowButton(LucideIcons.X, Loc.T("Delete stage"), () =>
        {
            // Resolved by panel at click time, not at build time, so list changes don't shift
            // which stage gets removed.
            int i = IndexOfRow(row);
            var list = new List<StageSpec>(GetStages());
            if (i < 0 || i >= list.Count) return;
            list.RemoveAt(i);
            // The pin is read before SetStages, so the shift below uses indices from before the
            // removal. Deleting 1 with a pin on 3 leaves the pin on 2.
            int? pinned = GetPinned();
            SetStages(list);
            if (pinned == i) Pin(null);
            else if (pinned > i) Pin(pinned - 1);
            if (SelectedIndex == i) Select(null); else if (SelectedIndex > i) Select(SelectedIndex - 1);
            Refresh(true);
        }, danger: true, deferGlyph: true);
        del.UseParentMaterial = true;
        line.AddChild(del);

        _rowByIndex.Add(new StageRow { Panel = row, Line = line, Number = number, Strip = strip, Delete = del, Reorder = reorder });
        // Selection and pin are read at event time, so these handlers survive a row being
        // rebound to another stage.
        row.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Right } rb && rb.Pressed)
            {
                // A right-click over a tile removes that group. Anywhere else on the row it
                // toggles the pin.
                if (TryRemoveGroup(row, rb.GlobalPosition) || TryTogglePin(row))
                    row.AcceptEvent();
                return;
            }
            if (ev is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
            if (AppTheme.IsMobile)
            {
                // On a phone the handle is its own button, so selecting waits for the release.
                // The press also arms a long-press for the removal and pin gestures the
                // desktop reaches with right-click.
                if (mb.Pressed)
                {
                    _mobileTapRow = row;
                    _longPressRow = row;
                    _mobileTapStart = mb.GlobalPosition;
                    _mobileTapStartMs = Time.GetTicksMsec();
                }
                else
                {
                    _longPressRow = null;
                    // A release within 10 px of the press counts as a tap. A longer travel was a
                    // scroll or drag.
                    if (_mobileTapRow == row && mb.GlobalPosition.DistanceTo(_mobileTapStart) < DragStartThresholdPx)
                    {
                        int i = IndexOfRow(row);
                        if (i >= 0)
                        {
                            UiAudio.Instance?.PlayTapFallback();
                            // A tap on a tile of the selected stage switches rather than selecting.
                            if (!TrySwitchGroup(row, i, mb.GlobalPosition))
                                Select(SelectedIndex == i ? null : i);
                        }
                    }
                    _mobileTapRow = null;
                }
                return;
            }
            if (mb.Pressed)
                ArmRowDrag(row, mb.GlobalPosition.Y);
            else
            {
                // A press that never moved past the threshold is a click: switch or select.
                if (!_rowDragActive && _pressIndex is int i)
                {
                    UiAudio.Instance?.PlayTapFallback();
                    if (!TrySwitchGroup(row, i, mb.GlobalPosition))
                        Select(SelectedIndex == i ? null : i);
                }
                EndRowDrag();
            }
            row.AcceptEvent();
        };
        BindRow(index, stage);
    }

    /// <summary>
    /// Switches the group under the pointer to its next action. Only the selected stage
    /// switches; a click on another row selects it first.
    /// </summary>
    bool TrySwitchGroup(PanelContainer row, int index, Vector2 globalPos)
    {
        // The index must be the selection. Rows that are not selected fall back to being selected
        // by the caller.
        if (SelectedIndex != index) return false;           // only the selected stage switches
        int i = IndexOfRow(row);
        if (i < 0) return false;
        var strip = _rowByIndex[i].Strip;
        var pos = globalPos - strip.GetGlobalRect().Position;
        if (!strip.TryGroupAt(pos, out var ids, out var treat)) return false;
        // A sole-stage decoupler has nothing to stage it with: one switch would remove it from
        // the rocket's staging.
        if (CanSwitchOff is null || ids.Count == 0 || !CanSwitchOff(ids[0])) return false;
        var def = ResolvePart(ids[0]);
        if (def is null) return false;
        var next = StageOps.NextAction(def, treat);
        SetStages(StageOps.SetPartsAction(GetStages(), index, ids, next));
        Refresh(true);
        return true;
    }

    /// <summary>
    /// Removes the staging group under the pointer from this row's stage, whole: every part
    /// the group contains leaves the stage. Does nothing mid-drag or off a group.
    /// </summary>
    bool TryRemoveGroup(PanelContainer row, Vector2 globalPos)
    {
        // A press is armed or dragging, so a removal now would rebuild rows under the gesture.
        if (_pressIndex is not null) return false;          // mid drag
        int i = IndexOfRow(row);
        if (i < 0) return false;
        var strip = _rowByIndex[i].Strip;
        var pos = globalPos - strip.GetGlobalRect().Position;
        if (!strip.TryGroupAt(pos, out var ids, out _)) return false;
        UiAudio.Instance?.PlayTapFallback();
        // Keep the scroll position across the rebuild so the list doesn't jump.
        int scrollBefore = _scroll.ScrollVertical;
        SetStages(StageOps.SetPartsMembership(GetStages(), i, ids, false));
        Refresh(true);
        // The rebuild changes row heights, so the old offset is reapplied for several frames while
        // layout settles.
        RequestScrollHold(scrollBefore);                    // recompute layout, then restore scroll
        return true;
    }

    /// <summary>
    /// Toggles the pin on this row's stage.
    /// </summary>
    bool TryTogglePin(PanelContainer row)
    {
        if (_pressIndex is not null) return false;
        int i = IndexOfRow(row);
        if (i < 0) return false;
        UiAudio.Instance?.PlayTapFallback();
        Pin(GetPinned() == i ? null : i);
        return true;
    }

    void Pin(int? index)
    {
        if (GetPinned() == index) return;
        SetPinned?.Invoke(index);
        RestyleRows();
    }

    /// <summary>
    /// Fires a row's long-press once, at its deadline. Polled every frame, so a moved pointer,
    /// a release or the panel hiding drops it without having to cancel anything.
    /// </summary>
    void PollMobileLongPress()
    {
        if (_longPressRow is not { } row) return;
        // A release, a hidden panel, or 10 px of travel cancels the hold.
        if (!Visible || !Input.IsMouseButtonPressed(MouseButton.Left) ||
            GetGlobalMousePosition().DistanceTo(_mobileTapStart) >= DragStartThresholdPx)
        {
            _longPressRow = null;
            return;
        }
        // The tick counter only rises, so this unsigned difference cannot wrap.
        if (Time.GetTicksMsec() - _mobileTapStartMs < LongPressMs) return;
        _longPressRow = null;
        if (TryRemoveGroup(row, _mobileTapStart) || TryTogglePin(row))
            _mobileTapRow = null;   // the hold is the gesture; the release must not also select
    }

    Button RowButton(string icon, string tooltip, Action onPressed, bool danger = false, bool deferGlyph = false)
    {
        float side = AppTheme.S(AppTheme.IsMobile ? MobileRowButtonSide : DesktopRowButtonSide);
        var b = new Button
        {
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(side, side),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // A deferred button gets only the icon font here. LightRowKeys sets its text once the row
        // nears the viewport.
        if (deferGlyph)
            b.AddThemeFontOverride("font", LucideIcons.Font);
        else
            LucideIcons.ApplyTo(b, icon);
        b.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        var normalColor = AppTheme.TextSecondary;
        b.AddUiColorOverride("font_color", normalColor);
        b.AddUiColorOverride("font_hover_color", danger ? AppTheme.Danger : AppTheme.TextPrimary);
        b.AddUiColorOverride("font_pressed_color", AppTheme.Accent);
        b.AddUiColorOverride("font_disabled_color", AppTheme.DisabledColor(normalColor));
        // Flat looks shared by every row button of the same kind.
        var boxes = RowButtonStyles(danger);
        b.AddUiStyleboxOverride(NormalStyle, boxes[0]);
        b.AddUiStyleboxOverride(HoverStyle, boxes[1]);
        b.AddUiStyleboxOverride(PressedStyle, boxes[2]);
        b.AddUiStyleboxOverride(DisabledStyle, boxes[3]);
        b.AddUiStyleboxOverride(FocusStyle, boxes[4]);
        if (onPressed != null) b.Pressed += onPressed;
        return b;
    }

    /// <summary>
    /// Flat, shared row-button looks: [Normal, Hover, Pressed, Disabled, Focus] per
    /// normal/danger. Colors resolve at first use, so a color swap has to clear this
    /// with the panel's other widget styles.
    /// </summary>
    StyleBox[] RowButtonStyles(bool danger)
    {
        int kind = danger ? 1 : 0;
        if (_rowButtonStyles[kind] is { } shared) return shared;
        var normal = AppTheme.TextSecondary;
        var hover = danger ? AppTheme.Danger : normal;
        var boxes = new StyleBox[]
        {
            UiKit.RoundBox(AppTheme.WithA(normal, 0.05f), AppTheme.WithA(normal, 0.28f)),
            UiKit.RoundBox(AppTheme.WithA(hover, 0.12f), AppTheme.WithA(hover, 0.45f)),
            UiKit.RoundBox(AppTheme.WithA(AppTheme.Accent, 0.16f), AppTheme.Accent),
            UiKit.RoundBox(AppTheme.WithA(normal, 0.02f), AppTheme.WithA(normal, 0.12f)),
            AppTheme.EmptyFocus(),
        };
        _rowButtonStyles[kind] = boxes;
        return boxes;
    }

    // ---------------- drag-to-reorder ----------------

    /// <summary>
    /// Records a press on a row and waits for the pointer to travel before drag-to-reorder
    /// actually starts, so a click stays a click.
    /// </summary>
    void ArmRowDrag(PanelContainer row, float globalY)
    {
        // A second press during a gesture is ignored until EndRowDrag clears the first.
        if (_pressIndex is not null) return;                // finish the current gesture first
        int i = IndexOfRow(row);
        if (i < 0) return;
        _pressIndex = i;
        _rowDragActive = false;
        _pressGlobalY = globalY;
        _grabOffsetY = globalY - row.GetGlobalRect().Position.Y;
    }

    /// <summary>
    /// Runs while the mouse button is held anywhere, not just over the row: the row floats
    /// under the cursor, swaps with a neighbor once the cursor crosses their midline,
    /// and auto-scrolls at the list's edges.
    /// </summary>
    void PollRowDrag()
    {
        if (_pressIndex is not int press) return;
        // Releasing the button anywhere, or hiding the panel, ends the gesture. A pressed index
        // past the row count also ends it.
        if (!Visible || press >= _rowByIndex.Count || !Input.IsMouseButtonPressed(MouseButton.Left))
        { EndRowDrag(); return; }
        float y = GetGlobalMousePosition().Y;
        if (!_rowDragActive)
        {
            // Under 10 px of vertical travel stays a click. Horizontal travel never starts a drag.
            if (Math.Abs(y - _pressGlobalY) < DragStartThresholdPx) return;
            _rowDragActive = true;
            OnEditGestureStarted?.Invoke();
            // A raised Z index draws the floated row over the neighbors it passes.
            _rowByIndex[press].Panel.ZIndex = 1;
            RestyleRows();
        }
        _dragPointerY = y;
        float floatMid = ApplyRowFloat();
        // Index press+1 is the stage above, which is higher on screen. The row swaps upward once
        // either the floated midline or the pointer rises past that neighbor's midline. Taking the
        // min (and the max below) lets the pointer alone trigger the swap while the floated row is
        // clamped at the list edge.
        if (press < _rowByIndex.Count - 1 && Math.Min(floatMid, y) < RowMidY(press + 1))
            SwapAdjacent(press, press + 1);
        else if (press > 0 && Math.Max(floatMid, y) > RowMidY(press - 1))
            SwapAdjacent(press, press - 1);
        EdgeAutoScroll(y);
    }

    /// <summary>
    /// Places the dragged row under the cursor using its Y position within the list, clamped to
    /// the list, and returns its global midline. Re-applied after each sort of <see cref="_rows"/>,
    /// which would otherwise put the row back on its slot.
    /// </summary>
    float ApplyRowFloat()
    {
        if (_pressIndex is not int press || press >= _rowByIndex.Count) return 0;
        var panel = _rowByIndex[press].Panel;
        float listTop = _rows.GetGlobalRect().Position.Y;
        // With a list 400 tall and a row 40 tall, the row's top is clamped to 0..360. A row taller
        // than the list clamps to 0.
        float maxTop = Math.Max(0, _rows.Size.Y - panel.Size.Y);
        // Subtracting the grab offset keeps the pointer at the same spot on the row it was pressed
        // on, so the row does not jump when the drag starts.
        float top = (float)Math.Clamp(_dragPointerY - _grabOffsetY - listTop, 0, maxTop);
        panel.Position = new Vector2(panel.Position.X, top);
        // This is the global midline, so PollRowDrag can compare it with RowMidY.
        return listTop + top + panel.Size.Y * 0.5f;
    }

    float RowMidY(int index)
    {
        var r = _rowByIndex[index].Panel.GetGlobalRect();
        return r.Position.Y + r.Size.Y * 0.5f;
    }

    void EndRowDrag()
    {
        bool wasDragging = _rowDragActive;
        // Z index was raised only once dragging began, so a plain click leaves it alone.
        if (wasDragging && _pressIndex is int p && p < _rowByIndex.Count)
            _rowByIndex[p].Panel.ZIndex = 0;
        _pressIndex = null;
        _rowDragActive = false;
        if (wasDragging)
        {
            // The float set Position directly, so a sort is needed to return the row to its slot.
            _rows.QueueSort();                              // snap back to the real slot layout
            RestyleRows();                                  // drop the dragged-row highlight
            OnEditGestureEnded?.Invoke();
        }
    }

    void EdgeAutoScroll(float y)
    {
        // At scale 1 the band is 24 px and the list scrolls 6 px each frame the pointer stays in
        // it. Both values grow with the UI scale.
        const int edgeBand = 24;
        var r = _scroll.GetGlobalRect();
        // Scales with the UI, like the rows.
        float band = AppTheme.S(edgeBand);
        int step = Mathf.CeilToInt(AppTheme.S(6));
        if (y < r.Position.Y + band) _scroll.ScrollVertical -= step;
        else if (y > r.End.Y - band) _scroll.ScrollVertical += step;
    }

    void SwapAdjacent(int from, int to)
    {
        var list = new List<StageSpec>(GetStages());
        if (from < 0 || from >= list.Count) return;
        if (to < 0 || to >= list.Count) return;
        (list[from], list[to]) = (list[to], list[from]);
        SetStages(list);
        // The dragged row now sits at the other slot.
        _pressIndex = to;
        (_rowByIndex[from], _rowByIndex[to]) = (_rowByIndex[to], _rowByIndex[from]);
        // Slots count from the top while indices count from the bottom, so index k sits at slot
        // Count-1-k. With 5 stages, swapping indices 1 and 2 moves the panels to slots 3 and 2.
        _rows.MoveChild(_rowByIndex[from].Panel, list.Count - 1 - from);
        _rows.MoveChild(_rowByIndex[to].Panel, list.Count - 1 - to);
        SetNumber(_rowByIndex[from], from);
        SetNumber(_rowByIndex[to], to);
        // The selection is an index, so it follows the stage to its new slot.
        int? sel = SelectedIndex;
        if (SelectedIndex == from) SelectedIndex = to;
        else if (SelectedIndex == to) SelectedIndex = from;
        if (SelectedIndex != sel) OnSelectedChanged?.Invoke(SelectedIndex);
        // The pin is an index too, so it moves with its stage.
        int? pin = GetPinned();
        if (pin == from) SetPinned?.Invoke(to); else if (pin == to) SetPinned?.Invoke(from);
        // Keep Refresh's exit-early check in step with the swapped list, so it doesn't resync.
        _lastList = GetStages(); _lastCount = list.Count; _lastFirst = list.Count > 0 ? list[0] : null; _lastSelected = SelectedIndex;
        ApplyRowStyle(_rowByIndex[from], from);
        ApplyRowStyle(_rowByIndex[to], to);
    }

    void RequestScrollToTop() { _pendingScrollTarget = ScrollTarget.Top; _pendingScrollFrames = ScrollSettleFrames; }
    void RequestScrollToBottom() { _pendingScrollTarget = ScrollTarget.Bottom; _pendingScrollFrames = ScrollSettleFrames; }
    void RequestScrollHold(int offset) { _heldScrollOffset = offset; _pendingScrollTarget = ScrollTarget.Hold; _pendingScrollFrames = ScrollSettleFrames; }
    void RequestScrollToSelected() { _pendingScrollTarget = ScrollTarget.RevealSelected; _pendingScrollFrames = ScrollSettleFrames; }

    /// <summary>Re-applies the pending scroll target while container layout settles.</summary>
    void ApplyPendingScroll()
    {
        // Each request re-applies its target for 12 frames, then stops. A new request restarts the
        // count.
        if (_pendingScrollFrames <= 0) return;
        _pendingScrollFrames--;
        // The max is read each frame because it changes as layout settles.
        int max = (int)_scroll.GetVScrollBar().MaxValue;
        switch (_pendingScrollTarget)
        {
            case ScrollTarget.Top: _scroll.ScrollVertical = 0; break;
            case ScrollTarget.Bottom: _scroll.ScrollVertical = max; break;
            case ScrollTarget.Hold: _scroll.ScrollVertical = _heldScrollOffset; break;
            default: RevealSelectedRow(max); break;
        }
    }

    /// <summary>
    /// Scrolls by the smallest amount that places the selected row fully within the viewport,
    /// keeping the current position when it already fits (e.g. after deleting a stage).
    /// </summary>
    void RevealSelectedRow(int max)
    {
        if (SelectedIndex is not int i || i < 0 || i >= _rowByIndex.Count) return;
        var panel = _rowByIndex[i].Panel;
        float viewH = _scroll.Size.Y;
        if (viewH <= 0 || panel.Size.Y <= 0) return;        // not laid out yet; retry next frame

        // Position is taken from the scrolled list itself, so it compares directly with
        // ScrollVertical.
        float rowY = panel.Position.Y;                      // position within the list, never the screen
        float rowBottom = rowY + panel.Size.Y;
        int target = _scroll.ScrollVertical;
        // With viewH 200, scroll 0 and a row spanning 250..300, the target becomes 100. A row
        // spanning 50..90 leaves the scroll at 0.
        if (rowBottom > target + viewH)
            target = Mathf.CeilToInt(rowBottom - viewH);
        else if (rowY < target)
            target = Mathf.FloorToInt(rowY);
        // Clamped to 0..max, and max is raised to 0 when the content is shorter than the view.
        _scroll.ScrollVertical = Math.Clamp(target, 0, Math.Max(0, max));
    }
}
