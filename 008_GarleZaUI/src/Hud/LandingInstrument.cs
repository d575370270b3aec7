using Godot;
using System;
using GarleZa.Core.Hud;
using GarleZa.UI;
using static GarleZa.Loc;
using static GarleZa.UI.AppTheme.Deck;
using static GarleZa.UI.TelemetryText;

namespace GarleZa.UI.Hud;

/// <summary>
/// The surface-approach deck: a ground tape with a burn-start marker, altitude
/// and vertical speed as large numerals, and the live landing solution (height
/// of the burn that stops at the surface, the clock to that burn and to impact,
/// the horizontal speed, the ground slope), all from
/// <see cref="LandingSummaryCalculator"/>.
///
/// Relevant only in the launch and entry contexts, and refreshed at its own
/// interval or when the vessel changes.
/// </summary>
public sealed class LandingInstrument : IHudInstrument
{
    /// <summary>The instrument's own refresh interval.</summary>
    private const double RefreshSeconds = 0.1;
    /// <summary>Below this the clock to the burn goes amber: the throttle demand
    /// about to rise is worth looking at.</summary>
    private const double BurnCautionSeconds = 10;
    /// <summary>Above this slope the ground slope reads amber.</summary>
    private const double SteepSlopeRad = 15.0 * (Math.PI / 180.0);
    /// <summary>How far below the surface the solution may read and still be shown.</summary>
    private const double SurfaceToleranceMetres = 0.5;

    // Shown values are formatted only when their rounded key changes. The tape
    // still moves every refresh; the formatters do not.
    private long _altitudeKey = long.MinValue;
    private long _verticalKey = long.MinValue;

    private DeckPrimaryReadout _altitude;
    private DeckPrimaryReadout _vertical;
    private LandingTape _tape;
    private DeckRowWriter _rows;
    private int _horizontalRow, _impactRow, _burnHeightRow, _burnInRow, _slopeRow;

    /// <summary>
    /// Starts at MaxValue so the first call refreshes at once.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private bool _hasContent;
    private string _miniSummary = "";

    public string Id => "landing";
    public string Title => T("Landing");
    public bool HasContent => _hasContent;
    public string EmptyText => "";
    public string MiniSummary => _miniSummary;

    public bool IsRelevant(HudContext context)
        => context is HudContext.Launch or HudContext.Descent;

    public Control BuildContent()
    {
        var root = new HBoxContainer { Name = "Landing", MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddThemeConstantOverride("separation", Mathf.RoundToInt(S(6)));

        _tape = new LandingTape { SizeFlagsVertical = Control.SizeFlags.Fill };
        root.AddChild(_tape);

        // The numerals sit beside the tape, then the landing solution below a rule.
        var column = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(S(3)));
        _altitude = new DeckPrimaryReadout();
        column.AddChild(_altitude);
        _vertical = new DeckPrimaryReadout();
        column.AddChild(_vertical);
        column.AddChild(new DeckRule { Vertical = false });
        _rows = new DeckRowWriter(new DeckReadoutGrid());
        _horizontalRow = _rows.Add(T("Horizontal speed"));
        _impactRow = _rows.Add(T("Time to impact"));
        _burnHeightRow = _rows.Add(T("Burn start height"));
        _burnInRow = _rows.Add(T("Burn in"));
        _slopeRow = _rows.Add(T("Ground slope"));
        column.AddChild(_rows.Grid);

        root.AddChild(column);
        return root;
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        // Runs every 0.1 s of real time, or immediately when the vessel changes.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
            return;
        _sinceRefresh = 0;

        var landing = LandingSummaryCalculator.Compute(frame.World, frame.Vessel);
        // Hidden when there is no solution or the altitude reads more than 0.5 m below the
        // surface.
        _hasContent = landing.Available && !(landing.AltitudeAboveGround < -SurfaceToleranceMetres);
        if (!_hasContent)
            return;

        // The altitude key coarsens with height, so small changes far up format nothing.
        double altitude = Math.Max(0, landing.AltitudeAboveGround);
        // The key is per metre below 1 km, in 10 m steps below 1000 km, and in 10 km steps above
        // that. For example, 523.4 m gives 523, 12,340 m gives 1234, and 2,500,000 m gives 250.
        long altitudeKey = (long)Math.Round(altitude * 100 / (altitude < 1000 ? 100 : altitude < 1e6 ? 1000 : 1e6));
        if (altitudeKey != _altitudeKey)
        {
            _altitudeKey = altitudeKey;
            DeckReadoutText.SplitUnit(Length(altitude), out var value, out var unit);
            _altitude.Set(T("Altitude AGL"), value, unit, Ink);
            _miniSummary = F<string>("AGL {0}", Length(altitude));
        }

        double vspeed = landing.VerticalSpeed;
        // The two constants double as scales here: steps of 0.1 m/s below 1000 m/s (v × 10) and 10
        // m/s above (v × 0.1). So −12.34 m/s gives −123 and −1500 gives −150. Changing either
        // constant changes this resolution too.
        long verticalKey = (long)Math.Round(vspeed * (Math.Abs(vspeed) >= 1000 ? RefreshSeconds : BurnCautionSeconds));
        if (verticalKey != _verticalKey)
        {
            _verticalKey = verticalKey;
            DeckReadoutText.SplitUnit(Speed(Math.Abs(vspeed)), out var value, out var unit);
            _vertical.Set(T("Vertical speed"), value, unit, Ink);
            // No arrow below 0.05 m/s; a negative speed points down.
            _vertical.Arrow = Math.Abs(vspeed) < 0.05 ? null
                : vspeed < 0 ? DeckChrome.Direction.Down : DeckChrome.Direction.Up;
        }
        _rows.Speed(_horizontalRow, landing.HorizontalSpeed, Ink);

        // Falling means descending and more than 0.5 m up. Otherwise the impact and burn rows get
        // NaN.
        bool falling = vspeed < 0 && landing.AltitudeAboveGround > 0.5;
        _rows.Duration(_impactRow, falling ? landing.TimeToImpact : double.NaN,
            falling && landing.TimeToImpact < BurnCautionSeconds ? Amber : Ink);
        if (landing.CannotStop && falling)
        {
            _rows.Hide(_burnHeightRow);
            _rows.Label(_burnInRow, T("Burn in"));
            _rows.Text(_burnInRow, T("Cannot stop"), Red);
        }
        else
        {
            double burnAt = falling ? landing.SuicideBurnAltitude : double.NaN;
            _rows.Length(_burnHeightRow, burnAt, Magenta);
            double burnIn = falling ? landing.TimeToSuicideBurn : double.NaN;
            // NaN compares false both ways, so it stays magenta.
            var burnColor = burnIn <= 0 ? Red : burnIn < BurnCautionSeconds ? Amber : Magenta;
            // Only a finite, non-positive time reads Now; NaN and infinities go to the duration
            // formatter.
            if (double.IsFinite(burnIn) && burnIn <= 0)
                _rows.Text(_burnInRow, T("Now"), Red);
            else
                _rows.Duration(_burnInRow, burnIn, burnColor);
        }

        double slope = landing.TerrainSlope;
        // The slope is shown only within 5000 m of the ground. The 15° threshold is about 0.262
        // rad.
        _rows.Degrees(_slopeRow, landing.AltitudeAboveGround < 5000 ? slope : double.NaN,
            slope > SteepSlopeRad ? Amber : Ink, signed: false);

        // The burn marker shows only while falling with a burn that can still stop.
        double burnMarker = falling && !landing.CannotStop ? landing.SuicideBurnAltitude : double.NaN;
        // The last argument is true only while falling with the burn less than 10 s away.
        _tape.Show(altitude, burnMarker, falling && landing.TimeToSuicideBurn < BurnCautionSeconds);
    }
}
