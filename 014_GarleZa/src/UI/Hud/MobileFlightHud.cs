/*
 * Builds the phone flight overlay that replaces the desktop stat column with a compact glass plate
 * of up to six readouts, then stacks the dial, heat gauge, alerts, programme goal, nav strip and
 * instrument cards beneath it. Configure must hand over the scene's controls before _Ready runs,
 * because _Ready reparents them and wires the rail's DATA key, the sheet region and the bounds
 * callbacks on the flight controller. Each frame _Process samples the active vessel, picks the
 * plate's stats from the situation, rebuilds the plate only when LayoutChanged reports a
 * difference, and writes label text through SetShown's cache. It then lays out every stacked
 * control top to bottom from a running Y coordinate.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;

namespace GarleZa.UI.Hud;

/// The phone flight statistics: up to six compact readouts on a glass plate, with the dial,
/// heat gauge, alerts and instrument sheet stacked beneath.
public partial class MobileFlightHud : Control
{
    /// <summary>
    /// Phone-only overlay — the desktop telemetry panel stays authoritative; we just hide its
    /// column and float our own compact clusters over the viewport.
    /// </summary>
    private TelemetryPanel? _original;
    private Control? _originalColumn; // the unified stat panel on the left
    private AttitudeDial? _dial;      // the small SAS controls
    private WarpHud? _warp;           // the warp pip
    private bool _portraitDialRight = true;
    private bool _compactSas = true;      // the dial rides the rail as a compact SAS key
    private BaseButton? _pause;           // pause key; its height sizes the readout plate
    private FlightHudRail? _rail;         // every instrument/menu affordance the deck's rail supplies
    private HudPageSheetController? _sheet;
    private DeckLitKey? _instruments;     // tap: open / close the instrument pages
    private VBoxContainer? _layout;
    private Control? _plate;   // the glass readout plate

    private Control? _heat;        // reentry heat gauge — shown only when heat is worth reading
    private MobileFlightAlerts? _alerts; // short-lived critical HUD alerts

    /// <summary>
    /// Emptied by _Ready and SetBacking to force the next LayoutChanged call to report a rebuild;
    /// _Process sets it to a non-empty value after building.
    /// </summary>
    private string _key = "";   // the last state, so the readout is rebuilt only when it must change
    /// <summary>
    /// Plate style: 2 gives a single column, 1 gives stacked captions in four columns, 0 gives four
    /// columns in landscape and two in portrait.
    /// </summary>
    private int _variant;
    /// <summary>
    /// Backdrop mode kept in the range 0 to 2 and mirrored from the sheet layout; 1 halves the
    /// glass alpha, 2 drops the plate fill and adds text shadow and outline.
    /// </summary>
    private int _backing;
    /// <summary>
    /// Reused each frame to collect the chosen stats without allocating; compared against
    /// _builtStats to detect a changed stat list.
    /// </summary>
    private readonly GarleZa.Core.Sim.Readout.ReadoutStat[] _statScratch = new GarleZa.Core.Sim.Readout.ReadoutStat[6];
    private const int MaxStats = 6;
    /// <summary>
    /// The _built fields record the inputs the current plate was built from, so LayoutChanged can
    /// compare against them.
    /// </summary>
    private int _builtStatCount;
    private int _builtVariant;
    private int _builtBacking;
    private float _builtScale;
    private bool _builtPortrait;
    private int _builtWidthTenths;
    private readonly GarleZa.Core.Sim.Readout.ReadoutStat[] _builtStats = new GarleZa.Core.Sim.Readout.ReadoutStat[6];
    /// <summary>
    /// Last text written per label, indexed row * 3 + slot with slot 0 caption, 1 value, 2 unit.
    /// </summary>
    private readonly string[] _shownText = new string[MaxStats * 3];
    private readonly GarleZa.Core.Sim.Readout.ReadoutSampler _sampler = new();
    private readonly GarleZa.Core.Sim.Readout.ReadoutLayout _sampleReadout = new();
    /// <summary>
    /// Filled by Metric in build order, so an entry's position equals its plate row and its
    /// SetShown row index.
    /// </summary>
    private readonly List<(GarleZa.Core.Sim.Readout.ReadoutStat Stat, Label Name, Label Value, Label Unit)> _values = new();
    private StageFuelHud? _fuel;             // the stage fuel strip
    private FlightSceneController? _flight;

    /// <summary>
    /// Skips the Godot Text assignment when the cached string matches, checking reference first as
    /// a cheap path and then value equality; indices past the cache are always written.
    /// </summary>
    private void SetShown(int row, int slot, Label label, string text)
    {
        int index = row * 3 + slot;
        if (index < _shownText.Length && ReferenceEquals(_shownText[index], text)) return;
        if (index < _shownText.Length && _shownText[index] == text) return;
        label.Text = text;
        if (index < _shownText.Length) _shownText[index] = text;
    }

    /// <summary>
    /// Returns true and records the new inputs when anything the plate depends on moved, otherwise
    /// false with no side effects.
    /// </summary>
    private bool LayoutChanged(int statCount, float width)
    {
        // Width is compared in tenths of a pixel, so 240.04 and 240.02 both give 2400 and cause no
        // rebuild, while 240.06 gives 2401 and does.
        int widthTenths = (int)MathF.Round(width * 10f);
        bool statsChanged = _key.Length == 0
            || statCount != _builtStatCount
            || _variant != _builtVariant
            || _backing != _builtBacking
            || AppTheme.UiScale != _builtScale
            || AppTheme.IsPortrait != _builtPortrait
            || widthTenths != _builtWidthTenths;
        // Only the first statCount entries are compared, since entries beyond that in either array
        // are leftovers from earlier frames.
        for (int i = 0; !statsChanged && i < statCount; i++)
        {
            statsChanged = _statScratch[i] != _builtStats[i];
        }

        if (!statsChanged) return false;

        _builtStatCount = statCount;
        _builtVariant = _variant;
        _builtBacking = _backing;
        _builtScale = AppTheme.UiScale;
        _builtPortrait = AppTheme.IsPortrait;
        _builtWidthTenths = widthTenths;
        // Copies just the live prefix, matching the prefix compared above.
        Array.Copy(_statScratch, _builtStats, statCount);
        return true;
    }

    /// <summary>
    /// Must run before the node enters the tree, because _Ready dereferences these fields with
    /// non-null assertions.
    /// </summary>
    internal void Configure(FlightSceneController flight, TelemetryPanel telemetry,
                            Control instrumentColumn, AttitudeDial dial,
                            WarpHud warp, BaseButton pause, FlightHudRail rail,
                            HudPageSheetController sheet, StageFuelHud fuel,
                            Control heat)
    {
        _flight = flight;
        _original = telemetry;
        _originalColumn = instrumentColumn;
        _dial = dial;
        _warp = warp;
        _pause = pause;
        _rail = rail;
        _sheet = sheet;
        _fuel = fuel;
        _heat = heat;
    }

    public override void _Ready()
    {
        // The desktop column is hidden, not freed, so the desktop telemetry panel still exists and
        // _Process reads its World.
        _originalColumn!.Hide();
        _sheet!.Cards.Reparent(this, false);
        // The nav strip may not be parented yet, in which case it is added rather than reparented.
        if (_sheet.NavStrip.GetParent() is null) AddChild(_sheet.NavStrip);
        else _sheet.NavStrip.Reparent(this, false);
        _sheet.CardsSuppressed = false;
        _sheet.Floating = true;
        // Removes "flight" from the sheet's OnScreen set before the available pages are refreshed.
        _sheet.OnScreen.Remove("flight");
        _sheet.RefreshAvailablePages();
        MouseFilter = MouseFilterEnum.Ignore;
        // A higher priority processes later, so this layout runs after the desktop column updates
        // in the same frame.
        ProcessPriority = 1000; // after the desktop column
        _layout = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _layout.AddThemeConstantOverride("separation", (int)AppTheme.Deck.S(8f));
        AddChild(_layout);

        // Plain scene children, wired once.
        _dial!.Reparent(this, false);
        _heat?.Reparent(this, false);
        _flight!.ProgramGoalControl?.Reparent(this, false);
        // Tapping an alert opens the flight page of the instrument sheet.
        _alerts = new MobileFlightAlerts { OpenData = () => _sheet!.OpenPage("flight") };
        AddChild(_alerts);

        // The DATA key is the rail's instrument affordance ("Instruments"), and the compact
        // SAS dial rides beside it as the rail's supplementary action.
        _instruments = new DeckLitKey
        {
            Name = "Instruments",
            Text = "DATA",
            Touch = true,
            TooltipText = Loc.T("Instruments: flight readings, orbit, navigation and more"),
        };
        _dial.Name = "CompactSas";
        _dial.CompactKey = true;
        _dial.CustomMinimumSize = AppTheme.Size(48f, 48f);
        _dial.SizeFlagsHorizontal = SizeFlags.Fill;
        _rail!.SetSupplementaryKey(_instruments);
        _rail.SetSupplementaryAction(_dial);
        // Toggles the sheet, reopening the last page or falling back to "flight" when none was
        // current.
        TouchTapHandler.Attach(_instruments, () =>
        {
            if (_sheet!.SheetOpen) _sheet.Close();
            else _sheet.OpenPage(_sheet.CurrentPage ?? "flight");
        });

        // The sheet's region is recomputed whenever the sheet asks for it.
        _sheet.Region = WindowRegion;

        // Seeds every situation with Altitude and Speed as its plate rows.
        foreach (FlightSituation situation in ReadoutCatalog.Situations)
            _sampleReadout.SetRows(situation, [ReadoutStat.Altitude, ReadoutStat.Speed]);
        _backing = _sheet.Layout.TouchReadoutBackdrop;
        _flight!.MobileHudBounds = CompactBounds;
        // Reports the rect of the first readout's row when the plate has readouts, else the whole
        // layout column.
        _flight.MobileHudReadoutBounds = () => _values.Count > 0
            ? _values[0].Value.GetParent<Control>().GetGlobalRect() : _layout.GetGlobalRect();
        // Forces the first _Process to build the plate.
        _key = "";
    }

    /// Everything this overlay covers on screen: the readout plate, the dial, heat gauge,
    /// alerts, programme goal and the sheet's nav strip and cards.
    private Rect2 CompactBounds()
    {
        // Starts from the layout column and merges only controls currently shown; the free dial
        // counts only when the compact SAS key is off.
        Rect2 bounds = _layout!.GetGlobalRect();
        if (!_compactSas && _dial!.IsVisibleInTree()) bounds = bounds.Merge(_dial.GetGlobalRect());
        if (_heat is { Visible: true }) bounds = bounds.Merge(_heat.GetGlobalRect());
        if (_alerts!.Visible) bounds = bounds.Merge(_alerts.GetGlobalRect());
        if (_flight!.ProgramGoalControl is { Visible: true } goal) bounds = bounds.Merge(goal.GetGlobalRect());
        if (_sheet!.Cards.IsVisibleInTree()) bounds = bounds.Merge(_sheet.Cards.GetGlobalRect());
        if (_sheet.NavStrip.IsVisibleInTree()) bounds = bounds.Merge(_sheet.NavStrip.GetGlobalRect());
        return bounds;
    }

    /// The sheet region: right of the safe inset, left of the instrument rail, above the
    /// central controls (in landscape also above the fuel strip), below WindowTop.
    private HudSheetRegion WindowRegion()
    {
        // Left edge matches the plate's own left edge used in _Process, the safe inset plus 12
        // scaled pixels.
        float left = UiSafeArea.InsetsPx().Left + AppTheme.Deck.S(12f);
        float right = AppTheme.ViewportSize.X - FlightHudRail.InstrumentRightInsetPx();
        float bottom = AppTheme.ViewportSize.Y - FlightControls.CentralControlTopClearancePx(FlightControls.RcsPadShown)
            - AppTheme.Deck.S(8f);
        // In landscape the window is confined to the left half, stopping short of the centre
        // control cluster, and its bottom follows the screen edge inset instead of the central
        // controls.
        if (!AppTheme.IsPortrait)
        {
            right = Mathf.Min(right, AppTheme.ViewportSize.X * 0.5f
                - FlightControls.ShownCentreClusterHalfWidthPx() - AppTheme.Deck.S(8f));
            bottom = AppTheme.ViewportSize.Y - FlightControls.BottomEdgeInsetPx();
            // A zero-height fuel strip is ignored; otherwise the window ends 8 scaled pixels above
            // its top.
            if (_fuel!.Size.Y > 0f) bottom = Mathf.Min(bottom,
                _fuel.GetGlobalRect().Position.Y - AppTheme.Deck.S(8f));
        }
        return new HudSheetRegion(left, right, bottom, WindowTop(), false, 0f, 0f, false);
    }

    /// The lower edge of our column and everything stacked under it — the top edge the
    /// sheet's window starts beneath.
    private float WindowTop()
    {
        // Takes the lowest bottom edge among the column and visible stacked controls, then adds an
        // 8-pixel gap.
        float top = _layout!.GetGlobalRect().End.Y;
        if (!_compactSas && _dial!.Visible) top = Mathf.Max(top, _dial.GetGlobalRect().End.Y);
        if (_heat is { Visible: true }) top = Mathf.Max(top, _heat.GetGlobalRect().End.Y);
        if (_alerts!.Visible) top = Mathf.Max(top, _alerts.GetGlobalRect().End.Y);
        if (_flight!.ProgramGoalControl is { Visible: true } goal) top = Mathf.Max(top, goal.GetGlobalRect().End.Y);
        return top + AppTheme.Deck.S(8f);
    }

    /// <summary>
    /// Clears the callbacks handed to the flight controller so it cannot call into this node once
    /// it has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_flight is null) return;
        _flight.MobileHudBounds = null;
        _flight.MobileHudReadoutBounds = null;
    }

    private void SetBacking(int mode)
    {
        // Out-of-range modes are clamped, e.g. 5 becomes 2, and the clamped value is written back
        // to the sheet layout.
        _backing = Mathf.Clamp(mode, 0, 2);
        _sheet!.Layout.TouchReadoutBackdrop = _backing;
        // Changing backing alters label and plate styling, so the plate must be rebuilt.
        _key = "";
    }

    /// <summary>
    /// Each label gets its own LabelSettings, so the backing-2 shadow and outline apply only to
    /// labels made while that mode is active.
    /// </summary>
    private Label Text(string text, int token, Color color)
    {
        LabelSettings settings = new()
        {
            Font = AppTheme.HudFont,
            FontSize = AppTheme.Deck.FontSize(token),
            FontColor = color,
        };
        Label label = new() { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        label.LabelSettings = settings;

        // Backing 2: a dark shadow and outline keep the text readable over any backdrop.
        if (_backing == 2)
        {
            settings.ShadowColor = Colors.Black with { A = 0.9f };
            settings.ShadowOffset = new Vector2((int)AppTheme.Deck.S(1f), (int)AppTheme.Deck.S(1f));
            settings.OutlineColor = Colors.Black with { A = 0.85f };
            settings.OutlineSize = (int)AppTheme.Deck.S(1f);
        }
        return label;
    }

    /// <summary>
    /// Fixed short captions for common stats; any other stat falls back to the deck label text,
    /// computed with an empty sample and upper-cased.
    /// </summary>
    private static string Caption(GarleZa.Core.Sim.Readout.ReadoutStat stat)
    {
        ReadoutSample noSample = default;
        return stat switch
        {
            GarleZa.Core.Sim.Readout.ReadoutStat.Altitude => Loc.T("ALT"),
            GarleZa.Core.Sim.Readout.ReadoutStat.Speed => Loc.T("SPD"),
            GarleZa.Core.Sim.Readout.ReadoutStat.Apoapsis => Loc.T("AP"),
            GarleZa.Core.Sim.Readout.ReadoutStat.Periapsis => Loc.T("PE"),
            GarleZa.Core.Sim.Readout.ReadoutStat.VerticalSpeed => Loc.T("V/S"),
            GarleZa.Core.Sim.Readout.ReadoutStat.ThrustToWeight => Loc.T("TWR"),
            GarleZa.Core.Sim.Readout.ReadoutStat.DeltaV => Loc.T("ΔV"),
            GarleZa.Core.Sim.Readout.ReadoutStat.DynamicPressure => Loc.T("Q"),
            _ => DeckReadoutText.Label(stat, ref noSample).ToUpperInvariant(),
        };
    }

    /// <summary>
    /// With stacked false the caption sits inline left of a right-aligned value; with stacked true
    /// the caption sits above a value-and-unit row in a vertical cell.
    /// </summary>
    private Control Metric(GarleZa.Core.Sim.Readout.ReadoutStat stat, bool stacked, bool large)
    {
        // Starts with "-" and an empty unit until _Process writes real text.
        Label value = Text("-", large ? 20 : 15, AppTheme.Deck.Ink);
        Label unit = Text("", 11, AppTheme.Deck.Unit);
        Label caption = Text(Caption(stat), 11, AppTheme.Deck.Label);
        HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", (int)AppTheme.Deck.S(4f));
        if (!stacked)
        {
            row.AddChild(caption);
            value.HorizontalAlignment = HorizontalAlignment.Right;
        }
        row.AddChild(value);
        row.AddChild(unit);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        // Registered before returning, so the order of Metric calls fixes each stat's row index.
        _values.Add((stat, caption, value, unit));
        if (!stacked) return row;
        VBoxContainer cell = new() { MouseFilter = MouseFilterEnum.Ignore };
        cell.AddThemeConstantOverride("separation", (int)AppTheme.Deck.S(3f));
        cell.AddChild(caption); cell.AddChild(row);
        return cell;
    }

    private void Build(GarleZa.Core.Sim.Readout.ReadoutStat[] stats, float width)
    {
        // QueueFree alone leaves the old plate in the layout until frame end; removing it now
        // keeps it from being laid out beside the new plate.
        _plate?.QueueFree();
        if (_plate?.GetParent() == _layout) _layout.RemoveChild(_plate);
        _values.Clear();
        var plate = new DeckPanel
        {
            VerticalPaddingDesign = 2,
            // Backing 1 halves the glass.
            Fill = _backing == 1 ? AppTheme.Deck.Glass with { A = 0.5f } : AppTheme.Deck.Glass,
        };
        if (_backing == 2) plate.DrawnHeight = 0f;
        _plate = plate;
        _layout!.AddChild(plate);
        var grid = new GridContainer
        {
            CustomMinimumSize = new Vector2(Mathf.Max(0f, width - AppTheme.Deck.S(16f)), 0f),
            Columns = _variant == 2 ? 1 : stats.Length <= 2 ? 2 : _variant == 1 ? 4 : !AppTheme.IsPortrait && _variant == 0 ? 4 : 2,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        grid.AddThemeConstantOverride("h_separation", (int)AppTheme.Deck.S(_variant == 1 ? 8 : 16));
        grid.AddThemeConstantOverride("v_separation", (int)AppTheme.Deck.S(_variant == 2 ? 9 : 2));
        var plateCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        plateCenter.AddChild(grid);
        plate.AddChild(plateCenter);
        for (int i = 0; i < stats.Length; i++)
        {
            // Captions are stacked only in variant 1.
            Control cell = Metric(stats[i], _variant == 1, large: false);
            cell.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            grid.AddChild(cell);
        }

        // The plate is at least as tall as the pause key, so the readout strip lines up with it.
        plate.CustomMinimumSize = new Vector2(width, _pause!.Size.Y);
        _layout.Size = new Vector2(width, 0f);
    }

    public override void _Process(double delta)
    {
        WorldState? world = _original!.World;
        // Without a world or active vessel nothing is sampled or moved, leaving the previous
        // layout in place.
        if (world is null || !world.HasActiveVessel) return;
        // Picks up backdrop changes made through the sheet layout and triggers a rebuild.
        if (_backing != _sheet!.Layout.TouchReadoutBackdrop) SetBacking(_sheet.Layout.TouchReadoutBackdrop);

        // The rows follow the situation this sample finds, so it reads everything a plate row
        // can show.
        ReadoutSample sample = _sampler.Sample(world, world.ActiveVessel,
            ReadoutNeeds.Altitude | ReadoutNeeds.Orbit | ReadoutNeeds.Engines | ReadoutNeeds.Budget | ReadoutNeeds.Sail);
        IReadOnlyList<GarleZa.Core.Sim.Readout.ReadoutStat> optionalTelemetry =
            _sampleReadout.RowsFor(sample.Situation, true);
        int statCount = 0;
        // Takes rows in order until six plate stats are collected.
        for (int index = 0; index < optionalTelemetry.Count && statCount < MaxStats; index++)
        {
            GarleZa.Core.Sim.Readout.ReadoutStat stat = optionalTelemetry[index];
            // Heat is left to the separate heat gauge, so it takes no plate slot.
            // Skipped rows do not count toward the six-stat limit.
            if (stat is GarleZa.Core.Sim.Readout.ReadoutStat.Heat) continue;
            _statScratch[statCount] = stat;
            statCount++;
        }
        float left = UiSafeArea.InsetsPx().Left + AppTheme.Deck.S(12f);
        // Portrait stops at the pause key's left edge; landscape stops where the rail reserves its
        // top row.
        float rightLimit = AppTheme.IsPortrait
            ? _pause!.GetGlobalRect().Position.X
            : AppTheme.ViewportSize.X - _rail!.TopRowReservePx();
        float available = rightLimit - left - AppTheme.Deck.S(12f);

        // Portrait with the dial docked right: the readout plate stops left of the dial
        // column instead of running under it.
        if (!_compactSas && AppTheme.IsPortrait && _portraitDialRight && _instruments!.IsVisibleInTree())
        {
            float columnWidth = _pause!.Size.Y * 2f + AppTheme.Deck.S(8f);
            // Example with a 48-pixel pause key at scale 1: the dial column is 104 wide, so
            // available shrinks by 120 but never below 220.
            available = Mathf.Max(AppTheme.Deck.S(220f), rightLimit - left - columnWidth - AppTheme.Deck.S(16f));
        }

        // Example at scale 1: available 400 clamps to 240 for variant 0 or 290 otherwise, while
        // 180 rises to 220, letting the plate pass the limit on narrow screens.
        float width = Mathf.Clamp(available,
            AppTheme.Deck.S(220f),
            AppTheme.Deck.S(_variant == 0 ? 240f : 290f));
        if (LayoutChanged(statCount, width))
        {
            _key = "built";
            // A full six-stat scratch is passed directly; fewer stats are copied into an array of
            // exactly that length.
            Build(statCount == _statScratch.Length ? _statScratch : _statScratch.AsSpan(0, statCount).ToArray(), width);
            // The new labels hold placeholder text, so the cache is cleared to make every label
            // take its first real value.
            Array.Clear(_shownText);
        }

        _layout!.GlobalPosition = new Vector2(left, FlightHudRail.TopEdgePx());
        // Height follows the rebuilt or re-filled content's minimum size each frame.
        _layout.Size = new Vector2(width, _layout.GetCombinedMinimumSize().Y);

        foreach (var (stat, name, value, unit) in _values)
        {
            // The altitude caption reads DIST once the sample reports a departed star name.
            SetShown(_values.IndexOf((stat, name, value, unit)), 0, name, stat == GarleZa.Core.Sim.Readout.ReadoutStat.Altitude && sample.DepartedStarName is not null ? Loc.T("DIST") : Caption(stat));
            // A key of long.MinValue means no value for this stat; the row shows "-" with no unit.
            if (ReadoutText.Key(stat, ref sample) == long.MinValue)
            {
                SetShown(_values.IndexOf((stat, name, value, unit)), 1, value, "-");
                SetShown(_values.IndexOf((stat, name, value, unit)), 2, unit, "");
                continue;
            }

            string formattedValue = null!, formattedUnit = null!;
            DeckReadoutText.Value(stat, ref sample, out formattedValue, out formattedUnit);
            SetShown(_values.IndexOf((stat, name, value, unit)), 1, value, formattedValue);
            SetShown(_values.IndexOf((stat, name, value, unit)), 2, unit, formattedUnit);
        }

        float dialSize = AppTheme.Deck.S(84f);
        float leftEdge = left;
        float dialTop = _layout.GetGlobalRect().End.Y + AppTheme.Deck.S(8f);
        // Only the free dial in portrait with the DATA key shown is docked beside the pause key.
        if (!_compactSas && AppTheme.IsPortrait && _portraitDialRight && _instruments!.IsVisibleInTree())
        {
            Rect2 pauseRect = _pause!.GetGlobalRect();
            float portraitDial = pauseRect.Size.Y * 2f + AppTheme.Deck.S(8f);
            float portraitLeft = pauseRect.Position.X - AppTheme.Deck.S(8f) - portraitDial;
            // Docks it only when it clears the plate's right edge by 8 pixels, with a 1-pixel
            // tolerance; otherwise the dial stays under the plate at 84 scaled pixels.
            if (portraitDial > 0f && portraitLeft >= _layout.GetGlobalRect().End.X + AppTheme.Deck.S(8f) - 1f)
            {
                dialSize = portraitDial;
                leftEdge = portraitLeft;
                dialTop = pauseRect.Position.Y;
            }
        }

        // The free-floating dial is only placed when the compact SAS key is off.
        if (!_compactSas)
        {
            _dial!.Size = new Vector2(dialSize, dialSize);
            _dial.GlobalPosition = new Vector2(leftEdge, dialTop);
        }

        // Landscape: the warp pip sits centred on the top edge, but never left of the readout
        // plate. Portrait: the fuel strip moves above the warp pip when the two overlap.
        if (!AppTheme.IsPortrait)
        {
            _warp!.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
            _warp.Size = _warp.GetCombinedMinimumSize();
            // Example: viewport 2000 and pip 200 wide centres at 900, but a plate ending at 950
            // pushes it to 958 at scale 1.
            _warp.GlobalPosition = new Vector2(
                Mathf.Max(Mathf.Round((AppTheme.ViewportSize.X - _warp.Size.X) * 0.5f), _layout.GetGlobalRect().End.X + AppTheme.Deck.S(8f)),
                FlightHudRail.TopEdgePx());
            // The rail's top row stops short of the warp pip.
            _rail!.SetTopBandLimit(_warp.GetGlobalRect().End.X);
        }
        else if (_fuel!.IsVisibleInTree() && _warp!.IsVisibleInTree()
            && _fuel.GetGlobalRect().Intersects(
                _warp.GetGlobalRect().Grow(AppTheme.Deck.S(4f)), false))
        {
            _fuel.GlobalPosition = new Vector2(_fuel.GlobalPosition.X,
                _warp.GetGlobalRect().Position.Y - _fuel.Size.Y - AppTheme.Deck.S(8f));
        }

        float columnBottom = _layout.GetGlobalRect().End.Y;
        // A hidden or compact dial contributes 0, so only the column's bottom counts.
        float dialBottom = _compactSas || !_dial!.Visible
            ? 0f
            : _dial.GetGlobalRect().End.Y;
        // From here each visible control is placed at stackY and stackY advances by its height
        // plus a gap, so order sets vertical order.
        float stackY = Mathf.Max(columnBottom, dialBottom) + AppTheme.Deck.S(8f);
        if (_heat is { Visible: true })
        {
            _heat.GlobalPosition = new Vector2(left, stackY);
            _heat.Size = new Vector2(width, _heat.GetCombinedMinimumSize().Y);
            stackY += _heat.Size.Y + AppTheme.Deck.S(4f);
        }

        _alerts!.World = world;
        // Alerts are positioned even when hidden but advance the stack only when visible.
        _alerts.GlobalPosition = new Vector2(left, stackY);
        _alerts.Size = new Vector2(width, _alerts.GetCombinedMinimumSize().Y);
        if (_alerts.Visible) stackY += _alerts.Size.Y + AppTheme.Deck.S(4f);
        if (_flight!.ProgramGoalControl is { Visible: true } goal)
        {
            goal.GlobalPosition = new Vector2(left, stackY);
            goal.Size = new Vector2(width, goal.GetCombinedMinimumSize().Y);
            stackY += goal.Size.Y + AppTheme.Deck.S(8f);
        }
        // The nav strip and the cards stack below, as wide as the plate column.
        HudNavStrip nav = _sheet!.NavStrip;
        if (nav.Visible)
        {
            // The nav strip may widen to the sheet region's right edge but is never narrower than
            // the plate.
            nav.MaximumWidthPx = Mathf.Max(width, WindowRegion().Right - left);
            nav.MinimumWidthPx = width;
            nav.GlobalPosition = new Vector2(left, stackY);
            nav.Size = nav.GetCombinedMinimumSize();
            stackY += nav.Size.Y + AppTheme.Deck.S(4f);
        }
        _sheet.Cards.GlobalPosition = new Vector2(left, stackY);
        _sheet.Cards.MaximumWidthPx = width;
        // Hidden cards keep their previous height rather than shrinking to their minimum.
        _sheet.Cards.Size = new Vector2(width, _sheet.Cards.Visible
            ? _sheet.Cards.GetCombinedMinimumSize().Y
            : _sheet.Cards.Size.Y);
        // The DATA key glows with the selected lamp colour while the sheet is open and reverts to
        // its default when closed.
        _instruments!.Lit = _sheet.SheetOpen
            ? DeckAnnunciator.ColorOf(DeckAnnunciator.Lamp.Selected)
            : null;
    }
}
