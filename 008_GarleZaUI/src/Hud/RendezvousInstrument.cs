using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// Range and rate to the targeted craft, with the pass over us (closest approach and the closing speed
/// there) beneath the relative motion.
/// </summary>
public sealed class RendezvousInstrument : IHudInstrument
{
    private const double RefreshSeconds = 0.1;

    /// <summary>
    /// The pass's distance turns green at this range rather than at exact zero: a pass that close is
    /// close enough to fly the rest of the way.
    /// </summary>
    private const double CloseApproachMetres = 1000d;

    private readonly HudServices _services;

    private DeckRowWriter _head;
    private int _targetRow;
    private DeckPrimaryReadout _primary;
    private DeckRowWriter _motion;
    private int _rangeRateRow;
    private int _relativeRow;
    private DeckRule _passRule;
    private DeckRowWriter _pass;
    private int _passDistanceRow;
    private int _passTimeRow;
    private int _passSpeedRow;
    private DeckRule _phaseRule;
    private DeckRowWriter _phase;
    private int _phaseRow;
    private bool _hasContent;
    /// <summary>
    /// Starts at long.MinValue so the first refresh with a target paints the distance and the
    /// summary.
    /// </summary>
    private long _primaryKey = long.MinValue;

    /// <summary>Opens on a frame this instrument never drew, as the navigation instrument does.</summary>
    private double _sinceRefresh = double.MaxValue;
    /// <summary>
    /// Matches the "Closing at" label the row is built with, so the label is rewritten only when
    /// the sense flips.
    /// </summary>
    private bool _closingLabel = true;
    private string _miniSummary = "";

    public RendezvousInstrument(HudServices services)
    {
        _services = services;
    }

    public string Id => "rendezvous";
    public string Title => Loc.T("Rendezvous");
    public bool HasContent => _hasContent;
    public string EmptyText => Loc.T("Shows with a craft as the target");

    /// <summary>
    /// The range to the target.
    /// </summary>
    public string MiniSummary => _miniSummary;

    public bool IsRelevant(HudContext context) =>
        context is HudContext.Orbit or HudContext.Rendezvous;

    public Control BuildContent()
    {
        var content = new VBoxContainer
        {
            Name = "Rendezvous",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        content.AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(AppTheme.Deck.S(3f)));

        _head = new DeckRowWriter(new DeckReadoutGrid { MinValueWidth = 96f });
        _targetRow = _head.Add(Loc.T("Target"));
        content.AddChild(_head.Grid);

        content.AddChild(new DeckRule { Vertical = false });

        _primary = new DeckPrimaryReadout();
        content.AddChild(_primary);

        _motion = new DeckRowWriter(new DeckReadoutGrid());
        _rangeRateRow = _motion.Add(Loc.T("Closing at"));
        _relativeRow = _motion.Add(Loc.T("Relative speed"));
        content.AddChild(_motion.Grid);

        _passRule = new DeckRule { Vertical = false };
        content.AddChild(_passRule);
        _pass = new DeckRowWriter(new DeckReadoutGrid());
        _passDistanceRow = _pass.Add(Loc.T("Closest approach"));
        _passTimeRow = _pass.Add(Loc.T("Time to closest"));
        _passSpeedRow = _pass.Add(Loc.T("Speed at closest"));
        content.AddChild(_pass.Grid);

        _phaseRule = new DeckRule { Vertical = false };
        content.AddChild(_phaseRule);
        _phase = new DeckRowWriter(new DeckReadoutGrid());
        _phaseRow = _phase.Add(Loc.T("Phase angle"));
        content.AddChild(_phase.Grid);

        return content;
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged) return;
        _sinceRefresh = 0;

        var navigation = _services.Navigation;

        // The approach line stays with the instruments the approach actually belongs to.
        navigation.Update(frame);
        var target = navigation.TargetVessel;
        // This is a read-only reference into the navigation state, taken after Update so it holds
        // this refresh's figures.
        ref readonly var states = ref navigation.Rendezvous;

        // Only with a craft targeted, and not from a site.
        _hasContent = target is not null && states.HasTarget && frame.Vessel.Kind != VesselKind.Surface;
        // HasContent is set before the early return, so losing the target turns the window to its
        // empty text on this refresh.
        if (!_hasContent) { _miniSummary = ""; return; }

        // A craft without a name is labelled by its id.
        _head.Text(_targetRow, target.Name ?? target.Id, AppTheme.Deck.Cyan);

        // The key moves at a hundredth of the step. 456 m gives 456, so it changes every metre;
        // 12,340 m gives 1,234, every 10 m; 2,500,000 m gives 250, every 10 km. The distance
        // repaints only when the key moves.
        var primaryKey = (long)System.Math.Round(states.Distance * 100 / LengthStep(states.Distance));
        if (primaryKey != _primaryKey)
        {
            _primaryKey = primaryKey;
            DeckReadoutText.SplitUnit(TelemetryText.Length(states.Distance), out var value, out var unit);
            _primary.Set(Loc.T("Distance"), value, unit, AppTheme.Deck.Ink);
            _miniSummary = Loc.F("Target {0}", TelemetryText.Length(states.Distance));
        }

        // Opening reads amber: a craft falling away needs an engine lit.
        var closing = !(states.RangeRate > 0);
        if (closing != _closingLabel)
        {
            _closingLabel = closing;
            _motion.Label(_rangeRateRow,
                closing ? Loc.T("Closing at") : Loc.T("Opening at"));
        }
        // Only the magnitude is shown; the label carries the direction.
        _motion.Speed(_rangeRateRow, System.Math.Abs(states.RangeRate),
            closing ? AppTheme.Deck.Green : AppTheme.Deck.Amber);

        // The velocity difference's size.
        _motion.Speed(_relativeRow, states.RelativeSpeed, AppTheme.Deck.Ink);

        var showPass = states.HasClosestApproach;
        SetVisible(_passRule, showPass);
        SetVisible(_pass.Grid, showPass);
        if (showPass)
        {
            _pass.Length(_passDistanceRow, states.ClosestApproachDistance,
                states.ClosestApproachDistance <= CloseApproachMetres ? AppTheme.Deck.Green : AppTheme.Deck.Ink);
            _pass.Countdown(_passTimeRow, states.TimeToClosestApproach, AppTheme.Deck.Ink);
            _pass.Speed(_passSpeedRow, states.RelativeSpeedAtClosestApproach, AppTheme.Deck.Ink);
        }

        // Behind the target is negative: the sign is the side, and the words spell it out.
        var phase = states.PhaseAngle;
        // A non-finite phase hides the rule and the grid. The row still gets NaN, so no stale
        // angle sits behind it.
        var showPhase = double.IsFinite(phase);
        SetVisible(_phaseRule, showPhase);
        _phase.Degrees(_phaseRow, showPhase ? System.Math.Abs(phase) : double.NaN, AppTheme.Deck.Ink,
            signed: false, suffix: phase >= 0 ? " " + Loc.T("ahead") : " " + Loc.T("behind"));
        SetVisible(_phase.Grid, showPhase);
    }

    /// <summary>The step the distance key counts in: 100 below a kilometre, a kilometre below a
    /// thousand kilometres, then a thousand kilometres.</summary>
    private static double LengthStep(double metres)
    {
        // A negative distance falls in the same band as its magnitude.
        var magnitude = System.Math.Abs(metres);
        if (magnitude < CloseApproachMetres) return 100;
        if (magnitude < 1e6) return CloseApproachMetres;
        return 1e6;
    }

    private static void SetVisible(CanvasItem item, bool visible)
    {
        // Writes only on a change, so visibility is not re-set on every refresh.
        if (item.Visible != visible) item.Visible = visible;
    }
}
