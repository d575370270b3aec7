using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.UI;
using static GarleZa.Loc;
using static GarleZa.UI.AppTheme.Deck;
using static GarleZa.UI.TelemetryText;

namespace GarleZa.UI.Hud;

/// <summary>
/// The flight data deck's instrument. It shows the rows the active readout layout
/// gives for the latched flight situation. Presentation lives in a
/// <see cref="DeckReadoutGrid"/>; every conversion is <see cref="ReadoutText"/>'s.
/// <para>
/// Each row is created hidden and turned on by <see cref="Refresh"/> only when it
/// currently holds a value. Telemetry the vessel does not carry is absent, never a
/// dash. A change of layout, situation or touch setting rebuilds the rows.
/// </para>
/// </summary>
public sealed class FlightDataInstrument : IHudInstrument, IHudTitleActions
{
    private readonly HudServices _services;

    private FlightSituationLatch _latch;
    private readonly ReadoutSampler _sampler = new();
    private readonly List<(ReadoutStat Stat, int Row)> _rows = new();

    /// <summary>The key last shown in each row, so an unchanged value is not
    /// formatted again.</summary>
    private readonly List<long> _keys = new();
    /// <summary>The vessel the latch is tracking; a different vessel resets it.</summary>
    private Vessel _latchVessel;
    private DeckReadoutGrid _grid;

    /// <summary>The layout the rows were built from, by identity.</summary>
    private ReadoutLayout _builtLayout;
    /// <summary>The layout revision the rows were built at, so saving an identical
    /// layout again does not throw the deck's text away.</summary>
    private int _builtRevision = -1;
    /// <summary>The raw situation the rows were built for, by value.</summary>
    private FlightSituation _builtSituation;
    /// <summary>Whether the rows were built for the touch HUD.</summary>
    private bool _builtTouch;
    /// <summary>True once any rows exist.</summary>
    private bool _built;

    /// <summary>What the current rows read, refreshed when the rows are rebuilt.</summary>
    private ReadoutNeeds _needs;
    /// <summary>Whether the current rows show a physics frame time.</summary>
    private bool _needsFrameTime;
    /// <summary>Whether the current rows show a clock time.</summary>
    private bool _needsClock;

    /// <summary>The fixed suit oxygen row, below every configured row.</summary>
    private int _oxygenRow = -1;
    /// <summary>What the suit oxygen row shows, whole seconds or a flag for infinite
    /// remaining.</summary>
    private long _oxygenKey = long.MinValue;
    private bool _hideFramePacing;

    /// <summary>The fixed deposit row below the configured rows.</summary>
    private int _depositRow = -1;
    /// <summary>The deposit value version last shown in the row.</summary>
    private int _depositVersion = -1;

    /// <summary>Whether the last refresh put any text in the grid.</summary>
    private bool _hasContent = true;

    public FlightDataInstrument(HudServices services) => _services = services;

    public string Id => "flight";
    public string Title => T("Flight data");
    public bool HasContent => _hasContent;
    public string MiniSummary => "";
    public string EmptyText => T("No readout rows for this phase");

    public bool IsRelevant(HudContext context) => true;

    public void AddTitleActions(DeckWindow window)
    {
        // No title action is added when no settings opener is provided.
        var open = _services.OpenReadoutSettings;
        if (open == null)
            return;
        window.AddTitleAction(new DeckWindow.TitleAction
        {
            Text = T("ROWS"), Tooltip = T("Choose the readout rows"), Pressed = open,
        });
    }

    /// <summary>
    /// Takes effect from the next refresh; nothing in this class clears the flag.
    /// </summary>
    public void HideFramePacing() => _hideFramePacing = true;

    /// <summary>The readout grid the rows live in.</summary>
    public Control BuildContent()
    {
        var grid = new DeckReadoutGrid { Name = "FlightData" };
        _grid = grid;
        return _grid;
    }

    /// <summary>
    /// The layout to read: the one the player is editing, or the shipped default
    /// when there is no host (the deck gallery captures without one).
    /// </summary>
    private static ReadoutLayout ActiveLayout => FrontendHost.Current?.Settings.Readout ?? FallbackLayout;

    public void Refresh(HudFrame frame)
    {
        var layout = ActiveLayout;
        var vessel = frame.Vessel;
        // Compared by reference, so the latched situation of one vessel never carries over to
        // another.
        if (!ReferenceEquals(_latchVessel, vessel))
        {
            _latchVessel = vessel;
            _latch.Reset();
        }
        var sample = _sampler.Sample(frame.World, vessel, _needs);
        var situation = _latch.Update(sample.Situation, frame.RealDelta);
        // The first sample used the needs of the old rows. After a rebuild the sampler is reset
        // and samples again with the new needs, so the first values of the new rows come from a
        // full sample.
        bool rebuilt = EnsureBuilt(layout, situation, frame.TouchHud);
        if (rebuilt)
        {
            _sampler.Reset();
            sample = _sampler.Sample(frame.World, vessel, _needs);
        }
        // Rows are keyed, toned and labelled against the latched situation they were built for,
        // not the raw one the sampler just reported.
        sample.Situation = situation;
        sample.FramesPerSecond = Godot.Engine.GetFramesPerSecond();
        // Godot reports process time in seconds, so 0.0167 becomes 16.7 ms.
        if (_needsFrameTime)
            sample.FrameMilliseconds = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;
        if (_needsClock)
        {
            var now = DateTime.Now;
            // Minutes since local midnight: 14:35 gives 875.
            sample.ClockMinuteOfDay = now.Hour * 60 + now.Minute;
        }
        // The suit oxygen and deposit rows are fixed parts of the grid, always
        // below the filter rows. Their text is formatted only on change, so the
        // ordinary deck, with both hidden, re-formats nothing.
        bool anyContent = UpdateOxygen(frame.World, vessel);
        // Compound assignment rather than || so the deposit row is always updated and its
        // visibility set, even when the oxygen row already counts as content.
        anyContent |= UpdateDeposit();

        bool color = layout.ValueColors;
        // These are reused as output buffers across rows.
        string value = null, unit = null;
        for (int i = 0; i < _rows.Count; i++)
        {
            var (stat, row) = _rows[i];
            // A disabled layout hides every configured row, but not the oxygen and deposit rows.
            bool show = layout.Enabled && !(_hideFramePacing && IsFramePacing(stat));
            // long.MinValue is the sentinel for no value: a hidden row, or telemetry the vessel
            // does not carry.
            long key = show ? ReadoutText.Key(stat, ref sample) : long.MinValue;
            bool visible = key != long.MinValue;
            _grid.SetRowVisible(row, visible);
            if (!visible)
            {
                // Clearing the key makes the row format again when it returns, even if its value
                // matches the last one shown.
                _keys[i] = long.MinValue;
                continue;
            }
            anyContent = true;
            // The tone tints the value and is the alarm's reason to look, so it is
            // set every refresh even when the value itself did not move.
            var color2 = ToneColor(color ? ReadoutText.Tone(stat, ref sample) : ReadoutTone.Normal);
            if (key == _keys[i])
            {
                _grid.SetValueColor(row, color2);
                continue;
            }
            _keys[i] = key;
            // The label is rewritten from the live sample, since at build time it came from a
            // blank one.
            _grid.SetLabel(row, DeckReadoutText.Label(stat, ref sample));
            DeckReadoutText.Value(stat, ref sample, out value, out unit);
            _grid.SetValue(row, value, unit, color2);
        }
        // This counts the oxygen and deposit rows as well as the configured ones.
        _hasContent = anyContent;
    }

    /// <summary>
    /// Refreshes the suit oxygen row: shown only for a living astronaut outside
    /// a breathable atmosphere, below the configured rows, turning amber and then
    /// red as the two-hour tank runs low, as clock time or an infinite mark under
    /// the local cheat.
    /// </summary>
    private bool UpdateOxygen(WorldState world, Vessel vessel)
    {
        // Only a crewed vessel with a living astronaut gets the row.
        var crew = vessel.Kind == VesselKind.Astronaut && vessel.State.Astronaut is { IsDead: false } astronaut
            ? astronaut : null;
        bool show = crew != null && !OxygenResolver.IsInBreathableAtmosphere(vessel);
        _grid.SetRowVisible(_oxygenRow, show);
        if (!show)
        {
            _oxygenKey = long.MinValue;
            return false;
        }
        // This is the fraction of a 7200 s (two-hour) tank. It reads red below 5% (360 s) and
        // amber below 20% (1440 s); 1000 s gives 0.14, which is amber.
        double fraction = Math.Clamp(crew.OxygenSeconds / 7200.0, 0.0, 1.0);
        var color = fraction < 0.05 ? Red : fraction < 0.2 ? Amber : Ink;
        // -1 flags the infinite-oxygen cheat. Otherwise the key is whole seconds, so the clock
        // text is rewritten at most once a second.
        long key = world.LocalCheats.InfiniteOxygen ? -1 : (long)crew.OxygenSeconds;
        // The tint is still applied on an unchanged key, including while the key holds at -1.
        if (key == _oxygenKey)
        {
            _grid.SetValueColor(_oxygenRow, color);
            return true;
        }
        _oxygenKey = key;
        _grid.SetValue(_oxygenRow, key < 0 ? "∞" : HudConditionBar.FormatClock(crew.OxygenSeconds), "", color);
        return true;
    }

    /// <summary>
    /// Shows the fixed bottom deposit row while the deposit readout is shown,
    /// rewriting it only when its version changes.
    /// </summary>
    private bool UpdateDeposit()
    {
        var deposits = _services.Deposits;
        bool show = deposits != null && deposits.Shown;
        _grid.SetRowVisible(_depositRow, show);
        if (!show)
        {
            // Reset so that, when the row is shown again, its current version is written afresh.
            _depositVersion = -1;
            return false;
        }
        if (deposits.Version != _depositVersion)
        {
            _depositVersion = deposits.Version;
            _grid.SetLabel(_depositRow, deposits.Label);
            _grid.SetValue(_depositRow, deposits.Value, deposits.Unit, deposits.ValueColor);
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the stat rows when the active layout, the displayed situation, or
    /// the device family changed. Returns <c>true</c> when rows were rebuilt, so
    /// the caller resets the sampler and re-samples before showing the very
    /// first rows of a new ladder.
    /// </summary>
    private bool EnsureBuilt(ReadoutLayout layout, FlightSituation situation, bool touchHud)
    {
        // The layout is compared by identity and revision, so an unchanged save
        // rebuilds nothing.
        if (_built && ReferenceEquals(_builtLayout, layout) && _builtRevision == layout.Revision
            && _builtSituation == situation && _builtTouch == touchHud)
            return false;
        _built = true;
        _builtLayout = layout;
        _builtRevision = layout.Revision;
        _builtSituation = situation;
        _builtTouch = touchHud;

        _grid.Clear();
        _rows.Clear();
        _keys.Clear();
        // Needs are recomputed from scratch, so stats dropped from the layout stop being sampled.
        _needs = ReadoutNeeds.None;
        _needsFrameTime = false;
        _needsClock = false;
        var stats = layout.RowsFor(situation, touchHud);
        for (int i = 0; i < stats.Count; i++)
        {
            var stat = stats[i];
            var blank = default(ReadoutSample);
            // No sample exists yet, so the initial label is formatted from a blank one. Refresh
            // replaces it once the row has a value.
            int row = _grid.AddRow(DeckReadoutText.Label(stat, ref blank), stat != ReadoutStat.StopWarning);
            _grid.SetRowVisible(row, false);
            _rows.Add((stat, row));
            // A visible key is never MinValue, so the first visible value is always formatted.
            _keys.Add(long.MinValue);
            // The sampler reads the union of the needs of the rows actually built.
            _needs |= ReadoutCatalog.NeedsOf(stat);
            _needsFrameTime |= stat == ReadoutStat.FrameTime;
            _needsClock |= stat == ReadoutStat.Clock;
        }
        // The suit oxygen row sits below the configured rows.
        _oxygenRow = _grid.AddRow(T("Suit oxygen"), situation == FlightSituation.Ground);
        _grid.SetRowVisible(_oxygenRow, false);
        // A fresh row, so its first value must be written.
        _oxygenKey = long.MinValue;
        // The deposit row sits at the very bottom, hidden until a deposit is shown.
        _depositRow = _grid.AddRow("", false);
        _grid.SetRowVisible(_depositRow, false);
        _depositVersion = -1;
        return true;
    }

    /// <summary>True for the three frame-pacing stats that <see cref="HideFramePacing"/> hides.</summary>
    private static bool IsFramePacing(ReadoutStat stat)
        => stat is ReadoutStat.Clock or ReadoutStat.Fps or ReadoutStat.FrameTime;

    private static Color ToneColor(ReadoutTone tone) => tone switch
    {
        ReadoutTone.Warn => Amber,
        ReadoutTone.Danger => Red,
        _ => Ink,
    };

    /// <summary>
    /// The default layout, read when there is no frontend host.
    /// </summary>
    private static readonly ReadoutLayout FallbackLayout = new();
}
