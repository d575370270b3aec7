using Godot;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// A line's winch: what it holds and what it costs to hold, beside the pull its motor can make.
/// </summary>
public partial class WinchReadout : VBoxContainer
{
    /// <summary>
    /// These indices follow the order of the AddRow calls in the constructor, so they must move
    /// together.
    /// </summary>
    private const int CableRow = 0;
    private const int TensionRow = 1;
    private const int MotorRow = 2;
    private const int RatingRow = 3;

    private static readonly string StalledHelp = Loc.Mark("Load exceeds motor pull. Reduce the load or use a larger winch. The brake still holds.");
    private static readonly string EasingHelp = Loc.Mark("A cable cannot brake a load coming in, so the winch slows it to arrive gently. With nothing else to slow it, as in orbit, that is 1 m/s.");

    private readonly Func<RopePair?> _pair;
    private readonly Func<double> _ratedPull;
    private readonly Func<bool> _valid;
    private readonly Action _close;
    private readonly DeckText _status;
    private readonly DeckReadoutGrid _grid;
    private readonly DeckParagraph _help;

    // The last reading shown, rounded as displayed, so a pass that changes nothing touches no label.
    private (WinchStatus status, long length, long tension, long draw, bool have)? _last;
    /// <summary>
    /// Starts at Stalled because the help label is built already holding StalledHelp, so the
    /// first stall does not rewrite it.
    /// </summary>
    private WinchStatus? _helpFor = WinchStatus.Stalled;

    // The rating shown last, so its label is set only when it moves.
    private long _lastRating = -1;

    /// <summary>
    /// The winch's state, announced when it changes, so whatever mirrors it elsewhere can follow
    /// without re-reading it every frame.
    /// </summary>
    public Action<WinchStatus?>? StatusChanged { get; set; }

    public WinchReadout(Func<RopePair?> pair, Func<double> ratedPull, Func<bool> valid, Action close)
    {
        _pair = pair;
        _ratedPull = ratedPull;
        _valid = valid;
        _close = close;
        // A readout takes no input of its own.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));

        _status = new DeckText { FontToken = 12, Color = AppTheme.Deck.Ink };
        AddChild(_status);

        _grid = new DeckReadoutGrid { MinValueWidth = 56 };
        _grid.AddRow(Loc.T("Cable"));
        _grid.AddRow(Loc.T("Tension"));
        _grid.AddRow(Loc.T("Motor"));
        _grid.AddRow(Loc.T("Rated pull"));
        AddChild(_grid);

        _help = new DeckParagraph
        {
            Text = Loc.T(StalledHelp), Color = AppTheme.Deck.Amber, WrapWidth = 220, Visible = false,
        };
        AddChild(_help);
    }

    public override void _Process(double delta)
    {
        // Once the host reports the winch gone, the readout closes itself and reads nothing more.
        if (!_valid())
        {
            _close();
            return;
        }

        // Kept in tenths of a kilonewton, the precision shown: 12,349 N gives 123, shown as "12.3
        // kN".
        long rated = (long)Math.Round(_ratedPull() / 100.0);
        if (_lastRating != rated)
        {
            _grid.SetValue(RatingRow, (rated / 10.0).ToString("0.0"), "kN", AppTheme.Deck.Ink);
            _lastRating = rated;
        }

        RopePair? live = _pair();
        // Each value is rounded to the precision its label shows: length in centimetres (4.567 m
        // gives 457, "4.57 m"), tension in tenths of a kN (2,349 N gives 23, "2.3 kN") and draw in
        // tenths of a kW. With no cable the status reads as Holding, and have tells that apart from
        // a real holding winch.
        var now = (
            status: live?.WinchStatus ?? WinchStatus.Holding,
            length: (long)Math.Round((live?.MaxLength ?? 0.0) * 100.0),
            tension: (long)Math.Round((live?.TensionNewtons ?? 0.0) / 100.0),
            draw: (long)Math.Round((live?.MotorDrawKw ?? 0.0) * 10.0),
            have: live != null);
        if (_last is { } last && last.status == now.status && last.length == now.length
            && last.tension == now.tension && last.draw == now.draw && last.have == now.have)
        {
            return;
        }

        // The first pass always lands here, so the label is set and StatusChanged fires once even
        // with no cable, passing null.
        if (_last is not { } held || held.status != now.status || held.have != now.have)
        {
            _status.Text = live == null ? Loc.T("No cable")
                : live.WinchStatus switch
                {
                    WinchStatus.ReelingIn => Loc.T("Reeling in"),
                    WinchStatus.PayingOut => Loc.T("Paying out"),
                    WinchStatus.Stalled => Loc.T("Load limit: brake holding"),
                    WinchStatus.NoPower => Loc.T("No power: brake holding"),
                    WinchStatus.AtLimit => Loc.T("Cable limit"),
                    WinchStatus.Dormant => Loc.T("Cable stowed"),
                    WinchStatus.Seated => Loc.T("Load secured"),
                    WinchStatus.Easing => Loc.T("Easing the load in"),
                    _ => Loc.T("Brake holding"),
                };
            _status.Color = live == null ? AppTheme.Deck.Label
                : live.WinchStatus switch
                {
                    WinchStatus.ReelingIn or WinchStatus.PayingOut or WinchStatus.Easing => AppTheme.Deck.Green,
                    WinchStatus.Stalled or WinchStatus.NoPower or WinchStatus.AtLimit => AppTheme.Deck.Amber,
                    _ => AppTheme.Deck.Ink,
                };
            // A change in what the winch is doing is announced once, when it changes.
            StatusChanged?.Invoke(live?.WinchStatus);
        }

        if (_last is not { } shown || shown.length != now.length)
        {
            _grid.SetValue(CableRow, (now.length / 100.0).ToString("0.00"), "m", AppTheme.Deck.Ink);
        }

        if (_last is not { } heldT || heldT.tension != now.tension)
        {
            _grid.SetValue(TensionRow, (now.tension / 10.0).ToString("0.0"), "kN", AppTheme.Deck.Ink);
        }

        if (_last is not { } heldD || heldD.draw != now.draw)
        {
            _grid.SetValue(MotorRow, (now.draw / 10.0).ToString("0.0"), "kW", AppTheme.Deck.Ink);
        }

        // Help is offered only for a stall at the load limit and for easing a load in. _helpFor
        // keeps the last explained state while the help is hidden, so returning to the same state
        // does not rewrite the text.
        bool explain = live?.WinchStatus is WinchStatus.Stalled or WinchStatus.Easing;
        if (explain)
        {
            WinchStatus? situation = live?.WinchStatus;
            if (_helpFor != situation)
            {
                _helpFor = situation;
                bool easing = situation == WinchStatus.Easing;
                _help.Text = Loc.T(easing ? EasingHelp : StalledHelp);
                _help.Color = easing ? AppTheme.Deck.Label : AppTheme.Deck.Amber;
            }
        }

        if (_help.Visible != explain)
        {
            _help.Visible = explain;
        }

        // Stored only after every label is compared, so each check above sees the previous
        // reading.
        _last = now;
    }
}
