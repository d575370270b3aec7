/*
 * Shows the vessel's orbit as a grid of rows, plus a one-line summary. Refresh samples the flight
 * state at most once every 0.1 s of real time, or at once when the vessel changes. It sorts the
 * flight into one of five path codes and sends each row through a helper. Each helper hides the
 * row when its value is not finite, and repaints only when a rounded key differs from the one
 * stored in _keys. BuildContent must run before Refresh, because it creates the grid and resets
 * those keys. MiniSummary rebuilds its text lazily, from a snapshot that Refresh takes whenever
 * the summary key changes.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The vessel's path: impact if it comes down, the apsides of the occupied conic with time to each, then the period,
/// eccentricity, semi-major axis and orbital speed. Rows without a defined value are hidden.
/// </summary>
public sealed class OrbitInstrument : IHudInstrument
{
    private const double RefreshSeconds = 0.1;

    private const ReadoutNeeds Needs = ReadoutNeeds.Altitude | ReadoutNeeds.Orbit;

    private enum Row
    {
        Path,
        Impact,
        Apoapsis,
        TimeToApoapsis,
        Periapsis,
        TimeToPeriapsis,
        Period,
        Eccentricity,
        SemiMajorAxis,
        OrbitalSpeed,
        Count
    }

    private readonly ReadoutSampler _sampler = new();
    private DeckReadoutGrid _grid;
    private readonly long[] _keys = new long[(int)Row.Count];
    /// <summary>
    /// Starts at MaxValue so the very first Refresh passes the throttle; adding a frame delta to
    /// MaxValue leaves it at MaxValue.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;

    private long _miniKey = long.MinValue;
    private int _miniPath;
    private double _miniAp = double.NaN;
    private double _miniPe = double.NaN;
    private double _miniImpact = double.NaN;
    /// <summary>
    /// Starts dirty with path 0, so a read before any Refresh builds and caches an empty summary.
    /// </summary>
    private bool _miniDirty = true;
    private string _mini = "";

    public string Id => "orbit";
    public string Title => Loc.T("Orbit");
    public bool HasContent => true;
    public string EmptyText => "";

    public string MiniSummary
    {
        get
        {
            // The cached string is reused until Refresh sets the dirty flag after a change of
            // summary key.
            if (!_miniDirty) return _mini;
            _miniDirty = false;
            // The path codes are the ones Refresh assigns. In code 4, a negative periapsis still
            // reads as Suborbital, and a non-finite impact time in code 3 drops the countdown.
            _mini = _miniPath switch
            {
                0 => "",
                1 => Loc.T("Landed"),
                2 => Loc.T("Between stars"),
                3 => double.IsFinite(_miniImpact) ? Loc.F("Suborbital · impact {0}", TelemetryText.Duration(_miniImpact)) : Loc.T("Suborbital"),
                4 => _miniPe < 0 ? Loc.T("Suborbital") : Loc.F("Ap {0} · Pe {1}", TelemetryText.ShortLength(_miniAp), TelemetryText.ShortLength(_miniPe)),
                _ => Loc.F("Escape · Pe {0}", TelemetryText.ShortLength(_miniPe))
            };
            return _mini;
        }
    }

    /// <summary>
    /// Hidden in the Launch, Surface, Eva and Interstellar contexts.
    /// </summary>
    public bool IsRelevant(HudContext context) => context is not (HudContext.Launch or HudContext.Surface or HudContext.Eva or HudContext.Interstellar);

    public Control BuildContent()
    {
        _grid = new DeckReadoutGrid { Name = "Orbit" };
        _grid.AddRow(Loc.T("Path"));
        _grid.AddRow(Loc.T("Impact in"));
        _grid.AddRow(Loc.T("Apoapsis"));
        _grid.AddRow(Loc.T("Time to Ap"));
        _grid.AddRow(Loc.T("Periapsis"));
        _grid.AddRow(Loc.T("Time to Pe"));
        _grid.AddRow(Loc.T("Period"));
        _grid.AddRow(Loc.T("Eccentricity"));
        _grid.AddRow(Loc.T("Semi-major axis"));
        _grid.AddRow(Loc.T("Orbital speed"));

        // long.MinValue never matches a real key, so every row paints on the first Refresh after a
        // rebuild.
        for (var i = 0; i < _keys.Length; i++) _keys[i] = long.MinValue;

        return _grid;
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        // Skips the work until 0.1 s of real time has built up, unless the vessel changed, which
        // always forces a refresh.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged) return;
        _sinceRefresh = 0;

        Vessel vessel = frame.Vessel;
        ReadoutSample sample = _sampler.Sample(frame.World, vessel, Needs);
        CelestialBody body = vessel.PrimaryBody;
        double mu = frame.World.EffectiveMu(body);

        Vec2D p = vessel.State.Position;
        Vec2D v = vessel.State.Velocity;

        bool landed = sample.Situation == FlightSituation.Ground;
        bool between = sample.Situation == FlightSituation.Interstellar;

        double semiMajorAxis = OrbitInstrumentMath.SemiMajorAxis(p, v, mu);
        // Only a positive semi-major axis counts as orbiting. Otherwise, if the vessel is in
        // flight and not suborbital, the path falls through to code 5, Escape.
        bool orbiting = semiMajorAxis > 0;
        // Needs a periapsis below zero altitude that also lies ahead of the vessel. A vessel whose
        // periapsis is already behind it is not classed as suborbital.
        bool suborbital = !landed && !between && sample.Moving
            && !double.IsNaN(sample.PeriapsisAltitude) && sample.PeriapsisAltitude < 0
            && OrbitInstrumentMath.PeriapsisAhead(p, v, mu);
        double impact = suborbital ? OrbitInstrumentMath.TimeToRadius(p, v, mu, body.Radius) : double.NaN;

        // Precedence matters: a bound orbit whose periapsis is underground and ahead becomes 3
        // (Suborbital), not 4, and landed outranks every other case.
        int path = landed ? 1 : between ? 2 : suborbital ? 3 : orbiting ? 4 : 5;
        // The path code itself serves as this row's key. The MinValue sentinel guarantees a first
        // paint.
        if (path != _keys[(int)Row.Path])
        {
            _keys[(int)Row.Path] = path;
            var (label, color) = path switch
            {
                1 => (Loc.T("Landed"), AppTheme.Deck.Ink),
                2 => (Loc.T("Between stars"), AppTheme.Deck.Ink),
                3 => (Loc.T("Suborbital"), AppTheme.Deck.Amber),
                4 => (Loc.T("Stable orbit"), AppTheme.Deck.Green),
                _ => (Loc.T("Escape"), AppTheme.Deck.Ink)
            };
            _grid.SetText((int)Row.Path, label, color);
        }

        bool flying = !landed && !between;

        Countdown(Row.Impact, flying ? impact : double.NaN, AppTheme.Deck.Amber);

        Length(Row.Apoapsis, flying && orbiting ? sample.ApoapsisAltitude : double.NaN);
        Countdown(Row.TimeToApoapsis, flying && orbiting ? sample.SecondsToApoapsis : double.NaN, AppTheme.Deck.Ink);
        Length(Row.Periapsis, flying ? sample.PeriapsisAltitude : double.NaN);
        Countdown(Row.TimeToPeriapsis, flying ? sample.SecondsToPeriapsis : double.NaN, AppTheme.Deck.Ink);
        // Period is hidden on a suborbital path even when the semi-major axis is positive.
        Duration(Row.Period, flying && orbiting && !suborbital ? sample.PeriodSeconds : double.NaN, AppTheme.Deck.Ink);
        Eccentricity(flying ? sample.Eccentricity : double.NaN);
        Length(Row.SemiMajorAxis, flying && orbiting ? semiMajorAxis : double.NaN, apsis: false);
        // Speed stays visible when landed; only the between-stars case hides it.
        Speed(Row.OrbitalSpeed, between ? double.NaN : v.Length);

        // Impact is rounded to whole seconds, or -1 when there is none, so the summary updates
        // once per second on a suborbital path.
        long impactKey = double.IsFinite(impact) ? (long)Math.Round(impact) : -1;
        // Puts the path code in the high bits and XORs in the row keys just stored by Length. The
        // apoapsis key is multiplied by 1000003 to keep it apart from the periapsis key. The
        // summary therefore changes only when a shown apsis moves by about 100 m.
        long miniKey = path switch
        {
            3 => (long)3 << 60 ^ impactKey,
            4 => (long)4 << 60 ^ _keys[(int)Row.Apoapsis] * 1000003L ^ _keys[(int)Row.Periapsis],
            5 => (long)5 << 60 ^ _keys[(int)Row.Periapsis],
            _ => path
        };
        if (miniKey != _miniKey)
        {
            _miniKey = miniKey;
            _miniPath = path;
            _miniAp = sample.ApoapsisAltitude;
            _miniPe = sample.PeriapsisAltitude;
            _miniImpact = impact;
            _miniDirty = true;
        }
    }

    private bool Show(Row row, double value)
    {
        bool shown = double.IsFinite(value);
        _grid.SetRowVisible((int)row, shown);
        // Resetting the key means a row that comes back repaints even if its value matches the
        // last one it showed.
        if (!shown) _keys[(int)row] = long.MinValue;
        return shown;
    }

    private void Length(Row row, double metres, bool apsis = true)
    {
        // Apsis values are keyed in 100 m steps, so 12,345 m gives 123 and 12,390 m gives 124. The
        // semi-major axis is keyed in 1 km steps.
        if (!Show(row, metres)) return;
        // Metre-level motion under an old periapsis would otherwise repaint the string every other frame.
        long key = (long)Math.Round(metres / (apsis ? 100.0 : 1000.0));
        if (key == _keys[(int)row]) return;
        _keys[(int)row] = key;
        DeckReadoutText.SplitUnit(apsis ? TelemetryText.ShortLength(metres) : TelemetryText.Length(metres), out string digits, out string unit);
        _grid.SetValue((int)row, digits, unit, AppTheme.Deck.Ink);
    }

    private void Duration(Row row, double seconds, Color color)
    {
        if (!Show(row, seconds)) return;
        // Keyed to whole seconds, so the period text changes at most once per rounded second.
        long key = (long)Math.Round(seconds);
        if (key == _keys[(int)row]) return;
        _keys[(int)row] = key;
        DeckReadoutText.SplitUnit(TelemetryText.Duration(seconds), out string digits, out string unit);
        _grid.SetValue((int)row, digits, unit, color);
    }

    private void Countdown(Row row, double seconds, Color color)
    {
        if (!Show(row, seconds)) return;
        long key = MissionClock.CountdownKey(seconds);
        if (key == _keys[(int)row]) return;
        _keys[(int)row] = key;
        // The key comes from the same clock class as the formatted text, so repaints follow its
        // rules for when the shown countdown changes.
        DeckReadoutText.SplitUnit(MissionClock.FormatCountdown(seconds), out string digits, out string unit);
        _grid.SetValue((int)row, digits, unit, color);
    }

    private void Speed(Row row, double mps)
    {
        if (!Show(row, mps)) return;
        // Keyed in tenths of a metre per second: 7,812.34 m/s gives 78123.
        long key = (long)Math.Round(mps * 10);
        if (key == _keys[(int)row]) return;
        _keys[(int)row] = key;
        DeckReadoutText.SplitUnit(TelemetryText.Speed(mps), out string digits, out string unit);
        _grid.SetValue((int)row, digits, unit, AppTheme.Deck.Ink);
    }

    // Four places: the value only repaints when the shown digits change.
    private void Eccentricity(double e)
    {
        if (!Show(Row.Eccentricity, e)) return;
        // 0.01234 gives 123, which matches the shown 0.0123.
        long key = (long)Math.Round(e * 10000);
        if (key == _keys[(int)Row.Eccentricity]) return;
        _keys[(int)Row.Eccentricity] = key;
        _grid.SetValue((int)Row.Eccentricity, e.ToString("0.0000"), "", AppTheme.Deck.Ink);
    }
}
