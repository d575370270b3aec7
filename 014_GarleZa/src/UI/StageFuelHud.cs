using System;
using System.Collections.Generic;
using GarleZa.Core.Hud;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Tank fill bars into a compact list. Bar width and list cap adjust to the viewport.
/// </summary>
public partial class StageFuelHud : Control
{
    /// <summary>
    /// While locked, _Process keeps the bars captured by FreezeSnapshotIfLocked and skips live
    /// updates. Locking does not capture right away; the next live frame captures at its end.
    /// </summary>
    private bool _telemetryLocked;
    private bool _hasFrozenSnapshot;
    private Vessel? _frozenVessel;
    private bool _frozenLayoutDirty;
    public bool TelemetryLocked
    {
        get => _telemetryLocked;
        set
        {
            if (_telemetryLocked == value)
                return;
            _telemetryLocked = value;
            if (!value)
            {
                // Unlocking drops the snapshot, so the next frame rebuilds from live state.
                _hasFrozenSnapshot = false;
                _frozenVessel = null;
                _frozenLayoutDirty = false;
            }

            this.SetUiModulate(
                value
                    ? AppTheme.ForModes(
                        AppTheme.WithA(Colors.White, 0.35f),
                        Colors.White)
                    : Colors.White);
            // Bars created later copy the lock state in EnsureBars, so only existing bars need it
            // pushed here.
            for (var i = 0; i < _bars.Count; i++)
                _bars[i].InteractionLocked = value;
            for (var i = 0; i < _pinnedBars.Count; i++)
                _pinnedBars[i].InteractionLocked = value;
        }
    }

    /// <summary>Optional tap callbacks; payload is the bar's tank instance id.</summary>
    public Action<string>? OnTankBarTapped;
    public Action<string>? OnBatteryBarTapped;

    public Vessel? Vessel { get; set; }

    // Bar count / spacing, from the shared rows-that-fit curve.
    private const float DesktopMaxHeightFraction = 0.40f;
    private const float TouchMaxHeightFraction = 0.45f;
    private const int MinListRows = 3;
    private const float MaxWidthFraction = 0.21f;
    private const float RotateButtonGuard = 110f;
    private const float BarMinWidth = 84f;
    private const float BarMaxWidth = 154f;
    private const float DesktopBarMaxWidth = 105f;
    private const float BarHeight = 13f;
    private const float BarSpacing = 2f;
    private const float LeftInset = 12f;
    private static readonly StringName Separation = "separation";
    internal static StringName SeparationName => Separation;
    /// <summary>Y (top of bar) to push the whole block up so it clears the callout/battery strip.</summary>
    private float _topLimitPx;
    public float TopLimitPx
    {
        get => _topLimitPx;
        set => _topLimitPx = value;
    }
    private Vessel? _stagesVessel;
    private GridBlueprint? _stagesBlueprint;
    private readonly List<StageBar> _bars = [];
    private readonly List<StageBar> _pinnedBars = []; // Every battery network, kept pinned.
    private List<StageSnapshot> _stages = [];
    private List<BatterySnapshot> _batteries = [];
    private int _stagesFuelVersion = -1; // Vessel.State.TankFuelKg.Version
    private int _stagesChargeVersion = -1; // Vessel.State.BatteryChargeKwh.Version
    private long _stagesChargeKey = long.MinValue; // Bucketed anchor fractions.
    private int _stagesCatalogGeneration = -1; // PartCatalog.Generation.
    private int _stagesIsolationVersion = -1; // Vessel.State.BatteryIsolationVersion
    private Action<string>? _summaryTap;
    private List<CellSnapshot> _cells = [];
    private bool _cellsExpanded;
    private bool _revealCells;

    // The list rows live in a DragScroll: when they outgrow the capped height, the
    // column scrolls. `_stack` anchors the block against the bottom edge; `_scroll`
    // the fuel rows; `_pinned` the anchor bars that never scroll off.
    private VBoxContainer _stack = null!;
    private DragScroll _scroll = null!;
    private Control _rowsHost = null!;
    private VBoxContainer _pinned = null!;
    /// <summary>The thin position strip at the block's right edge. `TrackWidth` is its
    /// width; `TrackGap` the gap before it. Space for it is reserved only while the
    /// list scrolls.</summary>
    private const float TrackWidth = 3f;
    private const float TrackGap = 3f;
    private FuelScrollTrack _track = null!;
    private bool _scrolls;
    private Vessel? _scrolledVessel;
    /// <summary>
    /// -1 means nothing shown yet, so the first ShowFirst call always writes visibility.
    /// </summary>
    private int _shownListBars = -1;
    private int _shownPinnedBars = -1;

    // Last applied layout for ApplyLayout, packed into one value, or null = apply now.
    private (int ListRows, int ShownRows, int PinnedRows, float Width, float BarHeight,
        float BarSpacing, float BottomInset, float LeftInset)? _lastLayoutKey;
    // Row placement memo: skip repositioning when nothing changed.
    private int _placedFirst = -1;
    private int _placedCount = -1;
    private float _placedPitch = -1f;
    private float _placedWidth = -1f;
    private float _placedHeight = -1f;
    private long _trackKey = -1L; // Packed (listRows, shownRows, scroll) last pushed.
    public bool Scrolls => _scrolls;
    private int _frozenScroll;

    public override void _Ready()
    {
        // Stays hidden until a frame has at least one row to show.
        Visible = false;
        // Width follows the viewport (band re-render recomputes bar widths).
        AddToGroup("responsive_ui");
        AnchorLeft = 0f;
        AnchorRight = 0f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        GrowHorizontal = GrowDirection.End;
        GrowVertical = GrowDirection.Begin; // Expand upward from the fixed bottom edge.
        MouseFilter = MouseFilterEnum.Ignore;

        // The tapped id is ignored; any summary tap only toggles the cell list.
        _summaryTap = _ => ToggleCellList();

        _stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _stack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_stack);

        // Scrollable rows — the capped list only shows a few bars at a time. The bars are
        // manually positioned children of _rowsHost (a plain Control).
        _scroll = new DragScroll
        {
            Name = "FuelScroll",
            HideBar = true,
            MouseDragScroll = !AppTheme.IsDesktop,
            DragEnabled = false, // Created disabled; ApplyLayout flips it with the gate.
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _stack.AddChild(_scroll);

        _rowsHost = new Control
        {
            Name = "Rows",
            MouseFilter = MouseFilterEnum.Pass,
            // Expand-fill: offered the scroll's width.
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _scroll.AddChild(_rowsHost);
        ScrollEdgeFade.Attach(_scroll, _rowsHost, 19.5f);

        _track = new FuelScrollTrack { Name = "Track", Visible = false };
        AddChild(_track);

        // Always-visible anchor bars below the scrolling rows.
        _pinned = new VBoxContainer { Name = "Pinned", MouseFilter = MouseFilterEnum.Ignore };
        _stack.AddChild(_pinned);
    }

    /// <summary>Re-size the already-built bars for a new viewport (maximize/rotate). Cheap; the
    /// per-frame Configure() that follows keeps the live values.</summary>
    public void RefreshResponsiveLayout()
    {
        foreach (var bar in _bars)
            bar.RefreshResponsiveLayout();
        foreach (var bar in _pinnedBars)
            bar.RefreshResponsiveLayout();

        // Only a held snapshot needs this flag; the live path re-lays out on the next frame
        // anyway.
        if (_telemetryLocked && _hasFrozenSnapshot)
            _frozenLayoutDirty = true;
    }

    public override void _Process(double delta)
    {
        // Telemetry held: keep the frozen bars and scroll offset; only re-layout after a
        // viewport change.
        if (_telemetryLocked && _hasFrozenSnapshot && ReferenceEquals(_frozenVessel, Vessel))
        {
            if (_frozenLayoutDirty)
            {
                RefreshFrozenLayout();
                _frozenLayoutDirty = false;
            }
            // The offset is written back every frame, so drags and wheel input cannot move a held
            // list.
            if (_scroll.ScrollVertical != _frozenScroll)
                _scroll.ScrollVertical = _frozenScroll;
            return;
        }

        if (Vessel?.Blueprint is null)
        {
            HideAllBars();
            Visible = false;
            FreezeSnapshotIfLocked();
            return;
        }

        // A catalog generation bump counts as a blueprint change because part definitions feed
        // positions and capacities.
        var blueprintChanged = !ReferenceEquals(_stagesVessel, Vessel)
                               || !ReferenceEquals(_stagesBlueprint, Vessel.Blueprint)
                               || _stagesCatalogGeneration != PartCatalog.Generation;
        // Battery charge moves a few percent a second, so read each anchor network's
        // live store through a coarse signature — the bars stay live, but per frame
        // dictionary reads replace the LINQ rebuild only where some anchor ticked.
        var chargeVersion = Vessel.State.BatteryChargeKwh.Version;
        var chargeChanged = false;
        if (blueprintChanged || chargeVersion != _stagesChargeVersion)
        {
            var key = ChargeSignature(Vessel);
            // The signature is only rebuilt when the charge store's version moves. Small drifts
            // that stay inside one bucket do not trigger a snapshot rebuild.
            chargeChanged = blueprintChanged || key != _stagesChargeKey;
            _stagesChargeVersion = chargeVersion;
            _stagesChargeKey = key;
        }

        if (blueprintChanged || chargeChanged
            || _stagesFuelVersion != Vessel.State.TankFuelKg.Version
            || _stagesIsolationVersion != Vessel.State.BatteryIsolationVersion)
        {
            if (blueprintChanged)
            {
                // A new rocket has different networks: open collapsed again.
                _cellsExpanded = false;
            }
            (_stages, _batteries, _cells) = ComputeStages(Vessel.Blueprint, Vessel);
            _stagesVessel = Vessel;
            _stagesBlueprint = Vessel.Blueprint;
            _stagesFuelVersion = Vessel.State.TankFuelKg.Version;
            _stagesCatalogGeneration = PartCatalog.Generation;
            // Isolation changes fuel weight and engine draw, so the plan's display
            // cache must rebuild on an isolate/restore toggle without waiting for a
            // staging or shed bump.
            _stagesIsolationVersion = Vessel.State.BatteryIsolationVersion;
        }

        var stages = _stages;
        var batteries = _batteries;
        // A single cell has nothing to expand into; its summary bar taps as the cell itself.
        var haveCells = _cells.Count > 1;
        if (!haveCells)
            _cellsExpanded = false; // Collapses on its own once below two cells.

        // Cell rows exist only while expanded, and only when there is a battery bar to expand
        // from.
        var cellRows = _cellsExpanded && batteries.Count > 0 ? _cells.Count : 0;
        var listRows = stages.Count + cellRows;
        var totalRows = listRows + batteries.Count;
        if (totalRows == 0)
        {
            HideAllBars();
            Visible = false;
            FreezeSnapshotIfLocked();
            return;
        }
        // Only the transition toggles.
        if (!Visible)
            Visible = true;

        var width = BarWidthForViewport();
        var barHeight = Mathf.Round(AppTheme.S(BarHeight));
        var barSpacing = Mathf.Round(AppTheme.S(BarSpacing));
        var bottomInset = BottomInsetPx(); // Sit on the bottom edge, lifted onto the control deck.
        var leftInset = LeftInsetPx();     // Left side: nothing occupies the corner there.

        // The pinned bars count against the cap; the list rows fill what remains, then
        // the rest scroll.
        var shownRows = Math.Min(listRows, MaxListRows(batteries.Count, barHeight, barSpacing, bottomInset));
        ApplyLayout(listRows, shownRows, batteries.Count, width, barHeight, barSpacing, bottomInset, leftInset);

        // A new vessel starts scrolled to the top instead of at the previous rocket's offset.
        if (!ReferenceEquals(_scrolledVessel, Vessel))
        {
            _scrolledVessel = Vessel;
            if (_scroll.ScrollVertical != 0)
                _scroll.ScrollVertical = 0;
        }

        // Expanding reveals the cells at the bottom of the list — an earlier offset or
        // wheel position would leave them cut off in the window.
        if (_revealCells)
        {
            _revealCells = false;
            if (cellRows > 0)
            {
                // This is the largest scroll offset: the full list height minus the window height.
                var bottom = (int)Math.Ceiling(HudRowWindow.Height(listRows, barHeight, barSpacing)
                                               - HudRowWindow.Height(shownRows, barHeight, barSpacing));
                if (_scroll.ScrollVertical != bottom)
                    _scroll.ScrollVertical = bottom;
            }
        }

        // The visible window comes from the scroll offset. Pooled bar 0 always shows row `first`,
        // so a bar's index is not its row.
        var (first, count) = HudRowWindow.Visible(_scroll.ScrollVertical,
            HudRowWindow.Height(shownRows, barHeight, barSpacing), listRows, barHeight, barSpacing);

        // When the window's first row changes, the pooled bars show different rows:
        // cancel any press in progress.
        if (first != _placedFirst && _placedFirst >= 0)
            foreach (var survivor in _bars)
                survivor.CancelPress();

        EnsureBars(_bars, _rowsHost, count);
        for (var index = 0; index < count; index++)
        {
            var row = first + index;
            var bar = _bars[index];
            if (row < stages.Count)
            {
                var s = stages[row];
                // A lone stage gets number 0, which shows no stage number; with several stages the
                // numbers run 1..N in sort order.
                bar.Configure(s.Current, s.Capacity, stages.Count > 1 ? row + 1 : 0, s.Tag, width, barHeight,
                    StageBar.FuelColor, StageBar.LabelColor);
                bar.TapTankId = s.TankId;
                bar.OnTapped = OnTankBarTapped;
            }
            else
            {
                // Cell rows ride the same bar pool.
                var cell = _cells[row - stages.Count];
                bar.ConfigureElectric(Math.Clamp(cell.Current, 0, cell.Capacity), cell.Capacity,
                    width, barHeight, charging: false, draining: false, isolated: cell.Isolated);
                bar.TapTankId = cell.InstanceId;
                bar.OnTapped = OnBatteryBarTapped;
            }
        }
        PlaceRows(first, count, width, barHeight, barSpacing);
        ShowFirst(_bars, count, ref _shownListBars);
        SyncTrack(listRows, shownRows, barHeight, barSpacing);

        EnsureBars(_pinnedBars, _pinned, batteries.Count);
        for (var index = 0; index < batteries.Count; index++)
        {
            var b = batteries[index];
            var netKw = Vessel.State.ElectricNetKwByGroup.TryGetValue(b.AnchorId, out var n) ? n : 0d;
            // The ±0.05 kW band keeps near-zero net power from showing as charging or discharging.
            var charging = netKw > 0.05;
            var discharging = netKw < -0.05;
            var bar = _pinnedBars[index];
            // One cell taps as the cell itself; with two or more, a tap expands the
            // cell list.
            bar.ConfigureElectric(Math.Clamp(b.Current, 0, b.Capacity), b.Capacity, width, barHeight,
                charging, discharging, isolated: false);
            // With exactly one cell the tap targets that cell; otherwise it targets the network
            // anchor.
            bar.TapTankId = _cells.Count == 1 ? _cells[0].InstanceId : b.AnchorId;
            // Every battery bar toggles the same cell list once there are two or more cells.
            bar.OnTapped = haveCells ? _summaryTap : OnBatteryBarTapped;
        }
        ShowFirst(_pinnedBars, batteries.Count, ref _shownPinnedBars);
        // The live path captures at each exit, so a lock taken while hidden also freezes.
        FreezeSnapshotIfLocked();
    }

    /// <summary>Rows the viewport allows once lower-priority heads-ups are accounted for:
    /// the fraction cap, then the lifted stack's top. <paramref name="pinnedRows"/> always ride along.</summary>
    private int MaxListRows(int pinnedRows, float barHeight, float barSpacing, float bottomInset)
    {
        var viewportH = AppTheme.ViewportSize.Y;
        var fraction = AppTheme.UseDesktopFlightHud ? DesktopMaxHeightFraction : TouchMaxHeightFraction;
        var maxH = viewportH * fraction;
        // A limit of zero or less means no priority HUD above, and only the fraction cap applies.
        if (_topLimitPx > 0f) // priority HUD's top edge, measured in canvas px
            maxH = Math.Min(maxH, viewportH - bottomInset - _topLimitPx);
        if (pinnedRows > 0)
            maxH -= pinnedRows * (barHeight + barSpacing);

        // MinListRows goes to FitRows along with the remaining height.
        return HudRowWindow.FitRows(maxH, barHeight, barSpacing, MinListRows);
    }

    // Battery heads-ups are lifted off the edge so the T/G deck clears them; the stack
    // rides just above the deck, whichever side the deck sits on.
    private static float BottomInsetPx()
        => Math.Max(FlightControls.BottomEdgeInsetPx(),
            FlightControlsController.DeckStripLiftPx(left: true));

    /// <summary>Resize the block for this frame: decided once from the counts and sizes, so
    /// re-applying every frame rebuilt style boxes and re-synced nodes for nothing.</summary>
    private void ApplyLayout(int listRows, int shownRows, int pinnedRows,
        float width, float barHeight, float barSpacing, float bottomInset, float leftInset)
    {
        var key = (listRows, shownRows, pinnedRows, width, barHeight, barSpacing, bottomInset, leftInset);
        // The nullable tuple compares field by field; null never matches, so the first call always
        // applies.
        if (_lastLayoutKey == key)
            return;
        _lastLayoutKey = key;

        var spacing = Mathf.RoundToInt(barSpacing);
        var listH = (float)HudRowWindow.Height(listRows, barHeight, barSpacing);
        var shownH = (float)HudRowWindow.Height(shownRows, barHeight, barSpacing);
        var pinnedH = (float)HudRowWindow.Height(pinnedRows, barHeight, barSpacing);
        // The gap between scrolling and pinned rows only exists when both sections have rows.
        var gap = shownRows > 0 && pinnedRows > 0 ? barSpacing : 0f;
        var height = shownH + gap + pinnedH;

        // Scrolls only when some rows sit outside the window — otherwise the original
        // block, minimum size included.
        _scrolls = listRows > shownRows;
        var trackSpace = _scrolls ? TrackSpacePx() : 0f;

        OffsetLeft = leftInset;
        OffsetRight = leftInset + width + trackSpace;
        OffsetBottom = -bottomInset;         // Lifted off the bottom edge.
        // Anchored to the bottom edge, the top offset is the bottom offset minus the block height,
        // so the block grows upward.
        OffsetTop = OffsetBottom - height;
        _stack.OffsetRight = -trackSpace; // The strip rides the stack's right edge.
        _stack.AddThemeConstantOverride(Separation, Mathf.RoundToInt(gap));
        _pinned.AddThemeConstantOverride(Separation, spacing);
        _scroll.Visible = shownRows > 0;
        _scroll.CustomMinimumSize = new Vector2(width, shownH);
        _rowsHost.CustomMinimumSize = new Vector2(width, listH);
        _scroll.DragEnabled = _scrolls;
        _track.Visible = _scrolls;
        if (_scrolls)
        {
            _track.Position = new Vector2(width + trackSpace - TrackWidthPx(), 0f);
            _track.Size = new Vector2(TrackWidthPx(), shownH);
        }
        // The rows slid to an unknown new layout; force a reposition.
        _placedFirst = -1;
        _trackKey = -1L;
    }

    /// <summary>
    /// The strip is never narrower than 2 px at small UI scales.
    /// </summary>
    private static float TrackWidthPx() => Mathf.Max(2f, Mathf.Round(AppTheme.S(TrackWidth)));
    private static float TrackSpacePx() => TrackWidthPx() + Mathf.Round(AppTheme.S(TrackGap));

    private void SyncTrack(int listRows, int shownRows, float barHeight, float barSpacing)
    {
        if (!_scrolls)
            return;
        var scroll = _scroll.ScrollVertical;
        // This packs list rows above bit 40, shown rows from bit 24 and the scroll offset in the
        // low bits. XOR lets an offset at or above 2^24 share bits with the row counts.
        var key = ((long)listRows << 40) ^ ((long)shownRows << 24) ^ (uint)scroll;
        if (key == _trackKey)
            return;
        _trackKey = key;
        var listH = HudRowWindow.Height(listRows, barHeight, barSpacing);
        var shownH = HudRowWindow.Height(shownRows, barHeight, barSpacing);
        // The thumb start is the offset over the full list height, and its length is the window
        // over the full height. Example: a 150 px list with a 60 px window at offset 30 gives a
        // start of 0.2 and a length of 0.4.
        _track.SetThumb(listH > 0 ? (float)(scroll / listH) : 0f,
            listH > 0 ? (float)(shownH / listH) : 1f);
    }

    private void PlaceRows(int first, int count, float width, float barHeight, float barSpacing)
    {
        var pitch = barHeight + barSpacing;
        if (first == _placedFirst && count == _placedCount && pitch == _placedPitch
            && width == _placedWidth && barHeight == _placedHeight)
            return; // Every row's absolute position is unchanged: zero writes.
        _placedFirst = first;
        _placedCount = count;
        _placedPitch = pitch;
        _placedWidth = width;
        _placedHeight = barHeight;
        var size = new Vector2(width, barHeight);
        for (var index = 0; index < count && index < _bars.Count; index++)
        {
            var bar = _bars[index];
            // Absolute width wins over the editor's stale anchored right edge, so the
            // bars follow a resize without a rebuild.
            bar.SetDimensions(width, barHeight);
            bar.Position = new Vector2(0f, (first + index) * pitch);
            bar.Size = size;
        }
    }

    /// <summary>Dev-observer only: (viewport budget, narrowest live bar, widest live bar) so
    /// the responsive-layout probe can assert every bar fits the width the budget promises.</summary>
    public (float Budget, float MinWidth, float MaxWidth) DevBarWidths()
    {
        // float.MaxValue stands in for no visible bar and is reported as 0.
        var min = float.MaxValue;
        var max = 0f;
        for (var index = 0; index < _bars.Count; index++)
            if (_bars[index].Visible)
            {
                min = Mathf.Min(min, _bars[index].Size.X);
                max = Mathf.Max(max, _bars[index].Size.X);
            }
        for (var index = 0; index < _pinnedBars.Count; index++)
            if (_pinnedBars[index].Visible)
            {
                min = Mathf.Min(min, _pinnedBars[index].Size.X);
                max = Mathf.Max(max, _pinnedBars[index].Size.X);
            }
        return (BarWidthForViewport(), min == float.MaxValue ? 0f : min, max);
    }

    private void EnsureBars(List<StageBar> pool, Control host, int count)
    {
        // Pools only grow; extra bars are hidden by ShowFirst, never freed.
        while (pool.Count < count)
        {
            var bar = new StageBar { InteractionLocked = _telemetryLocked };
            host.AddChild(bar);
            pool.Add(bar);
        }
    }

    /// <summary>Show the first `count` bars of a pool and hide the rest — only on a change,
    /// so a steady frame writes nothing.</summary>
    private static void ShowFirst(List<StageBar> pool, int count, ref int shown)
    {
        // Skipping equal counts means a steady frame makes no visibility writes.
        if (count == shown)
            return;
        shown = count;
        for (var i = 0; i < pool.Count; i++)
            pool[i].Visible = i < count;
    }

    /// <summary>Re-run the last layout with fresh sizes while telemetry is held, keeping
    /// the visible tank rows and scroll offset.</summary>
    private void RefreshFrozenLayout()
    {
        if (_lastLayoutKey is not { } layout)
            return;
        // These must be read before ApplyLayout, which resets _placedFirst to -1. Max(0, …) covers
        // rows that were never placed.
        var first = Math.Max(0, _placedFirst);
        var count = Math.Max(0, _placedCount);
        var width = BarWidthForViewport();
        var barHeight = Mathf.Round(AppTheme.S(BarHeight));
        var barSpacing = Mathf.Round(AppTheme.S(BarSpacing));
        var bottomInset = BottomInsetPx();
        var shownRows = Math.Min(
            layout.ListRows,
            MaxListRows(layout.PinnedRows, barHeight, barSpacing, bottomInset));
        ApplyLayout(layout.ListRows, shownRows, layout.PinnedRows,
            width, barHeight, barSpacing, bottomInset, LeftInsetPx());
        // Hidden pooled bars are resized too, so they match if a later frame reveals them.
        for (var i = 0; i < _bars.Count; i++)
            _bars[i].SetDimensions(width, barHeight);
        for (var i = 0; i < _pinnedBars.Count; i++)
            _pinnedBars[i].SetDimensions(width, barHeight);
        // The offset is rebuilt from the first visible row times the new pitch, so the same row
        // stays on top. Example: with first row 3, a 15 px pitch gives 45, and after a rescale to
        // a 20 px pitch it gives 60.
        var scroll = (int)Math.Round(first * (barHeight + barSpacing));
        if (_scroll.ScrollVertical != scroll)
            _scroll.ScrollVertical = scroll;
        _frozenScroll = scroll;
        PlaceRows(first, count, width, barHeight, barSpacing);
    }

    private void FreezeSnapshotIfLocked()
    {
        if (!_telemetryLocked)
            return;
        _frozenScroll = _scroll.ScrollVertical;
        _hasFrozenSnapshot = true;
        _frozenVessel = Vessel;
        _frozenLayoutDirty = false;
    }

    /// <summary>Dev harness: expand the cell list.</summary>
    public void DevExpandCellList() => _cellsExpanded = true;

    /// <summary>Dev harness: the first cell row's instance id (the target a cell-row tap sets).</summary>
    public string? DevFirstCellInstanceId() => _cells.Count > 0 ? _cells[0].InstanceId : null;

    /// <summary>Tap on the electric summary row: show or hide the cells below it.</summary>
    private void ToggleCellList()
    {
        _cellsExpanded = !_cellsExpanded;
        _revealCells = _cellsExpanded;
    }

    /// <summary>Dev harness (created-but-visible observers only): scroll the rows vertically.</summary>
    public void DevScrollRows(int pixels) => _scroll.ScrollVertical = pixels;

    private static float LeftInsetPx() => AppTheme.S(LeftInset) + UiSafeArea.InsetsPx().Left;

    /// <summary>Bar width for the current window: follows the full window width up to the
    /// centre control block, floored/capped so it stays readable on very wide or portrait
    /// screens.</summary>
    private float BarWidthForViewport()
    {
        var w = GetViewportRect().Size.X;
        return BarWidthFor(w);
    }

    private static float BarWidthFor(float screenWidth)
    {
        // Width is the smaller of a fraction of the screen and the space left of the centre
        // controls, then clamped. Example where S returns its input and the safe area is 0: at
        // 1920 px the result is min(403.2, 838), capped to 154, or 105 on desktop. At 360 px it is
        // min(75.6, 58), raised to the 84 floor.
        var fromFraction = screenWidth * MaxWidthFraction;
        var fromControls = screenWidth / 2f - AppTheme.S(RotateButtonGuard) - LeftInsetPx();
        // Always fits; below the floor the block just runs into the control deck.
        var desired = Math.Min(fromFraction, fromControls);
        var cap = AppTheme.UseDesktopFlightHud ? DesktopBarMaxWidth : BarMaxWidth;
        return Mathf.Round(Math.Clamp(desired, AppTheme.S(BarMinWidth), AppTheme.S(cap)));
    }

    /// <summary>Bucketed charge fractions across the rocket's anchor networks. It only
    /// decides when the stage snapshot rebuilds — the bars themselves always read the
    /// live store for their reported value.</summary>
    private static long ChargeSignature(Vessel vessel)
    {
        var charges = vessel.State.BatteryChargeKwh;
        var networks = BatteryNetworkResolver.Of(vessel.Blueprint);
        // This is a 17/31 rolling hash over every cell; long arithmetic wraps on overflow.
        var key = 17L;
        foreach (var network in networks)
        {
            var ids = network.BatteryIds;
            var caps = network.BatteryCapacities;
            var seeds = network.BatterySeedCharges;
            for (var i = 0; i < ids.Length; i++)
            {
                // The stored charge wins over the seed; a dictionary read per cell.
                var charge = charges.TryGetValue(ids[i], out var stored) ? stored : seeds[i];
                var fraction = caps[i] > 0 ? charge / caps[i] : 0d;
                // Example: a half-full cell adds 2048 and a full one 4096.
                key = key * 31L + (long)(fraction * 4096d); // 1/4096 (~0.025%) buckets.
            }
        }
        return key;
    }

    private static (List<StageSnapshot> Stages, List<BatterySnapshot> Batteries, List<CellSnapshot> Cells) ComputeStages(GridBlueprint blueprint, Vessel vessel)
    {
        var networks = FuelNetworkResolver.Of(blueprint);
        var stages = new List<StageSnapshot>();
        var batteries = new List<BatterySnapshot>();
        var cells = new List<CellSnapshot>();
        var command = CommandPodCenter(blueprint);

        foreach (var network in networks)
        {
            // Networks with no tanks or no positive capacity get no bar.
            if (network.TankInstanceIds.Count == 0 || network.MaxFuelMass <= 0d)
                continue;

            double sumY = 0;
            double sumDx = 0;
            var counted = 0;
            string? anchorId = null;
            foreach (var id in network.TankInstanceIds)
            {
                var part = blueprint.ByInstanceId(id);
                if (part is null)
                    continue;
                // The anchor is the first listed tank that still resolves to a part.
                anchorId ??= id; // The network's own anchor.

                var c = PartCenter(part);
                sumY += c.Y;
                // Rows sort by height relative to the pod, with ties broken by horizontal distance
                // from its centre line.
                sumDx += Math.Abs(c.X - command.X); // Distance from the command pod's centre line.
                counted++;
            }

            if (counted == 0)
                continue; // No live tank part: nothing to count anywhere.

            var current = FuelNetworkResolver.LiveFuelMass(network, vessel.State, blueprint);
            stages.Add(new StageSnapshot(
                sumY / counted - command.Y,
                sumDx / counted,
                current,
                network.MaxFuelMass,
                anchorId!,
                network.Tag));
        }

        foreach (var network in BatteryNetworkResolver.Of(blueprint))
        {
            var anchor = network.AnchorId;
            if (anchor is null || network.MaxChargeKwh <= 0d)
                continue;

            var ids = network.BatteryIds;
            var caps = network.BatteryCapacities;
            var seeds = network.BatterySeedCharges;
            double sumY = 0;
            double sumDx = 0;
            var counted = 0;
            for (var i = 0; i < ids.Length; i++)
            {
                var part = blueprint.ByInstanceId(ids[i]);
                if (part is null)
                    continue;

                var c = PartCenter(part);
                sumY += c.Y;
                sumDx += Math.Abs(c.X - command.X);
                counted++;

                // Zero-capacity cells still count toward the network's position but get no cell
                // row.
                if (caps[i] <= 0d)
                    continue; // Zero-capacity cells hold nothing to display.
                // Per cell: a stored charge wins over the seed.
                var charge = vessel.State.BatteryChargeKwh.TryGetValue(ids[i], out var stored) ? stored : seeds[i];
                cells.Add(new CellSnapshot(
                    c.Y - command.Y,
                    Math.Abs(c.X - command.X),
                    charge,
                    caps[i],
                    ids[i],
                    BatteryIsolation.IsIsolated(vessel.State, ids[i])));
            }

            if (counted == 0)
                continue; // No live battery left in the network; drop the row.

            // Isolated cells leave the live sum, so the bar reports only what the
            // rest of the network still holds; the model's zero floor is all-isolated.
            var maxKwh = BatteryIsolation.EffectiveCapacityKwh(network, vessel.State);
            if (maxKwh <= 0d)
                maxKwh = network.MaxChargeKwh; // All-isolated: fall back to the full capacity.
            batteries.Add(new BatterySnapshot(
                sumY / counted - command.Y,
                sumDx / counted,
                BatteryNetworkResolver.LiveChargeKwh(network, vessel.State),
                maxKwh,
                anchor));
        }

        stages.Sort((a, b) => CompareBarOrder(a.SortY, a.SortX, b.SortY, b.SortX));
        batteries.Sort((a, b) => CompareBarOrder(a.SortY, a.SortX, b.SortY, b.SortX));
        cells.Sort((a, b) => CompareBarOrder(a.SortY, a.SortX, b.SortY, b.SortX));
        return (stages, batteries, cells);
    }

    private static int CompareBarOrder(double aY, double aX, double bY, double bX)
    {
        var row = aY.CompareTo(bY);
        // The order is ascending by height; at equal height, the bar farther from the centre line
        // comes first.
        return row != 0 ? row : bX.CompareTo(aX);
    }

    private static Vector2 CommandPodCenter(GridBlueprint blueprint)
    {
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Category == PartCategory.Command)
                return PartCenter(part);
        }

        // Without a command pod, positions are measured from the grid origin.
        return Vector2.Zero;
    }

    private static Vector2 PartCenter(GridPart part)
    {
        var def = PartCatalog.Resolve(part);
        if (def is null)
            return new Vector2(part.GridX + 0.5f, part.GridY + 0.5f);

        // Sim metres → 0.2 m cells so the bars keep their staging-order arithmetic.
        // Part-local centre plus origin (see FlightParts.PartCenterGrid).
        var (wm, hm) = PartOrientation.EffectiveMetres(def, part);
        float w = (float)(wm / 0.2), h = (float)(hm / 0.2);
        // Odd rotations are quarter turns, so width and height swap.
        if (part.Rotation % 2 != 0)
            (w, h) = (h, w);
        // Example: an origin at 1.0 m and a width of 0.4 m give 5 cells plus 1, for a centre at 6.
        return new Vector2(
            (float)(part.OriginXMetres / 0.2) + (w * 0.5f),
            (float)(part.OriginYMetres / 0.2) + (h * 0.5f));
    }

    private void HideAllBars()
    {
        ShowFirst(_bars, 0, ref _shownListBars);
        ShowFirst(_pinnedBars, 0, ref _shownPinnedBars);
    }

    /// <param name="TankId">Blueprint id of the feeding tank — the HUD's absolute
    /// fuel target. A tag group's first member; blank tags key one row per member.</param>
    private readonly record struct StageSnapshot(
        double SortY,
        double SortX,
        double Current,
        double Capacity,
        string TankId,
        string? Tag);

    /// <summary>Battery charge bar below the fuel stages; AnchorId keys the network's live net power.</summary>
    private readonly record struct BatterySnapshot(
        double SortY,
        double SortX,
        double Current,
        double Capacity,
        string AnchorId);

    /// <summary>One physical cell for the tap-to-expand list, in battery order.</summary>
    private readonly record struct CellSnapshot(
        double SortY,
        double SortX,
        double Current,
        double Capacity,
        string InstanceId,
        bool Isolated);
}
