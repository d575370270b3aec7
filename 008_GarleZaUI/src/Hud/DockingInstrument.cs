using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// Docking assistance toward the navigation target: where the target docking port sits
/// against the craft's own, how fast the gap is closing, the lateral offset and the
/// port angle.
/// </summary>
public sealed class DockingInstrument : IHudInstrument
{
    private const double RefreshSeconds = 0.1;
    private const double MovingSpeed = 0.05;

    private readonly HudServices _services;

    private readonly DockingSummarySampler _sampler = new();

    private DockingReticle _reticle = null!;
    private DeckRowWriter _rows = null!;
    private int _distanceRow;
    private int _closingRow;
    private int _safeRow;
    private int _lateralSpeedRow;
    private int _lateralRow;
    private int _alignRow;
    private DeckText _status = null!;
    private DeckParagraph? _compactStatus;

    /// <summary>
    /// Starting at MaxValue makes the first Refresh pass the throttle at once instead of waiting a
    /// full interval.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private bool _hasContent;
    private bool _closingLabel = true;
    private string _miniSummary = "";

    public DockingInstrument(HudServices services)
    {
        _services = services;
    }

    public string Id => "docking";
    public string Title => Loc.T("Docking");

    public bool HasContent => _hasContent;
    public string EmptyText => Loc.T("Shows with a craft as the target");

    public string MiniSummary => _miniSummary;

    public bool IsRelevant(HudContext context) =>
        context is HudContext.Rendezvous or HudContext.Docking;

    public Control BuildContent()
    {
        var panel = new VBoxContainer
        {
            Name = "Docking",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        panel.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));

        var compact = AppTheme.IsMobile;
        // On a phone the reticle moves beside the column so the panel reads as
        // two tight halves instead of one tall block running down the sheet.
        _reticle = new DockingReticle
        {
            Compact = compact,
            SizeFlagsHorizontal = compact
                ? Control.SizeFlags.Fill
                : Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = compact
                ? Control.SizeFlags.ExpandFill
                : Control.SizeFlags.Fill,
        };
        // One status style, not a token per phrase: the cue colour already says how bad
        // it is, and nothing in the text needed its own weight.
        _compactStatus = null;
        if (compact)
        {
            _compactStatus = new DeckParagraph
            {
                FontToken              = 11,
                Bold                   = true,
                WrapWidth              = 0,
                SizeFlagsHorizontal    = Control.SizeFlags.ExpandFill,
            };
            panel.AddChild(_compactStatus);
        }
        else
        {
            panel.AddChild(_reticle);
            _status = new DeckText { FontToken = 11, Bold = true };
            panel.AddChild(_status);
        }
        panel.AddChild(new DeckRule { Vertical = false });

        _rows = new DeckRowWriter(new DeckReadoutGrid());
        _distanceRow = _rows.Add(Loc.T("Distance to port"));
        _closingRow = _rows.Add(Loc.T("Closing speed"));
        _safeRow = _rows.Add(Loc.T("Safe closing"));
        _lateralSpeedRow = _rows.Add(Loc.T("Lateral speed"));
        _lateralRow = _rows.Add(Loc.T("Lateral offset"));
        _alignRow = _rows.Add(Loc.T("Alignment"));

        if (compact)
        {
            var half = new HBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            half.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(8)));
            half.AddChild(_reticle);
            // ExpandFill lets the grid take the width left beside the reticle, which only fills
            // its own share.
            _rows.Grid.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            half.AddChild(_rows.Grid);
            panel.AddChild(half);
        }
        else
        {
            panel.AddChild(_rows.Grid);
        }
        return panel;
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        // Updates run at most every 0.1 s of real time, but a vessel switch forces one at once so
        // the panel never shows the previous craft's figures.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged) { return; }
        _sinceRefresh = 0;

        var world = frame.World;
        var vessel = frame.Vessel;
        var targetId = world.NavTargetVesselId;
        var target = targetId is null ? null : world.VesselAnywhere(targetId);

        // An astronaut on EVA gets no assistance, and the panel simply stays empty.
        DockingSummary summary = vessel.Kind == VesselKind.Astronaut
            ? default
            : _sampler.Sample(world, vessel, target);
        // A default summary is taken as having no target, so an EVA astronaut gets the empty
        // panel.
        _hasContent = summary.HasTarget;
        if (!_hasContent)
        {
            // Cleared so a stale status line does not linger in the mini summary once the target
            // is gone.
            _miniSummary = "";
            return;
        }

        var assessment = DockingApproach.Assess(in summary);

        _rows.Label(_distanceRow,
            summary.UsesPorts ? Loc.T("Distance to port") : Loc.T("Distance"));
        _rows.Length(_distanceRow, summary.Distance, AppTheme.Deck.Ink);

        // Written as "not below zero" so zero and NaN both count as closing.
        var closing = !(summary.ClosingSpeed < 0);
        // The label is rewritten only when the direction flips, not on every refresh.
        if (closing != _closingLabel)
        {
            _closingLabel = closing;
            _rows.Label(_closingRow,
                closing ? Loc.T("Closing speed") : Loc.T("Opening speed"));
        }
        _rows.Speed(_closingRow, System.Math.Abs(summary.ClosingSpeed),
            Cue(assessment.Closing, closing));
        // While opening, a safe closing speed means nothing, so NaN is passed instead of a number.
        _rows.Speed(_safeRow, closing ? assessment.SafeClosingSpeed : double.NaN,
            AppTheme.Deck.Label);
        _rows.SignedSpeed(_lateralSpeedRow, summary.LateralSpeed, AppTheme.Deck.Ink);

        // Lateral offset and port angle only make sense when there are two ports to
        // line up with — a rendezvous assessment is about distance and speed alone.
        if (summary.UsesPorts)
        {
            // The offset cue ignores direction: a good offset shows green even while the gap
            // opens.
            SignedLength(_lateralRow, summary.LateralOffset,
                Cue(assessment.Lateral, closing: true));
        }
        else
        {
            _rows.Hide(_lateralRow);
        }
        _rows.Degrees(_alignRow, summary.UsesPorts ? summary.AlignmentAngle : double.NaN,
            Cue(assessment.Alignment, closing: true), true, "");

        var (line, colour) = Status(in summary, in assessment);
        // BuildContent creates exactly one of the two status widgets, and it must run before
        // Refresh.
        if (_compactStatus is not null)
        {
            _compactStatus.SetText(line);
            _compactStatus.Color = colour;
        }
        else
        {
            _status.Text = line;
            _status.Color = colour;
        }

        _miniSummary = line;

        _reticle.Show(in summary, in assessment);
    }

    /// <summary>
    /// Signed by direction: "right" and "left" of the target port matter, where the core's
    /// length formatter keeps the magnitude by design.
    /// </summary>
    private void SignedLength(int row, double metres, Color color)
    {
        if (!double.IsFinite(metres)) { _rows.Hide(row); return; }
        // Close in, every signed metre is worth reading — two decimals where the generic
        // formatter's first decimal would hide a clean alignment as a dead stop.
        if (System.Math.Abs(metres) >= 10) { _rows.Length(row, metres, color); return; }
        _rows.Fixed(row, metres, 2, "m", color, signed: true);
    }

    /// <summary>
    /// Good while opening stays plain ink, so backing away never looks like approval.
    /// </summary>
    private static Color Cue(DockingCue cue, bool closing) => cue switch
    {
        DockingCue.Nominal => closing ? AppTheme.Deck.Green : AppTheme.Deck.Ink,
        DockingCue.Caution => AppTheme.Deck.Amber,
        DockingCue.Warning => AppTheme.Deck.Red,
        _ => AppTheme.Deck.Ink,
    };

    /// <summary>
    /// Checks run in priority order and the first match wins: a collision warning hides alignment
    /// or drift advice.
    /// </summary>
    private static (string Line, Color Colour) Status(
        in DockingSummary s, in DockingAssessment a)
    {
        if (!s.UsesPorts)
        {
            return (Loc.T("NO FREE PORT PAIR"), AppTheme.Deck.Label);
        }

        if (a.Closing == DockingCue.Warning)
        {
            return (Loc.T("TOO FAST: PORTS WILL COLLIDE"), AppTheme.Deck.Red);
        }
        if (a.Closing == DockingCue.Caution)
        {
            return (Loc.T("SLOW DOWN FOR THE DISTANCE"), AppTheme.Deck.Amber);
        }
        if (a.Alignment == DockingCue.Caution)
        {
            return (Loc.T("TURN TO LINE UP THE PORTS"), AppTheme.Deck.Amber);
        }
        if (a.Lateral == DockingCue.Caution)
        {
            return (Loc.T("DRIFTING OFF THE AXIS"), AppTheme.Deck.Amber);
        }
        // Only closing faster than 0.05 counts as moving; at 0.03 a lined-up craft reads "LINED
        // UP: CLOSE IN".
        var moving = s.ClosingSpeed > MovingSpeed;
        if (a.Overall == DockingCue.Nominal)
        {
            return moving
                ? (Loc.T("ON APPROACH"), AppTheme.Deck.Green)
                : (Loc.T("LINED UP: CLOSE IN"), AppTheme.Deck.Green);
        }
        // Mirrors MovingSpeed: speeds from -0.05 to 0.05 read as holding, and an overall Good
        // already returned before this check.
        if (s.ClosingSpeed < -0.05)
        {
            return (Loc.T("MOVING AWAY"), AppTheme.Deck.Label);
        }
        return moving
            ? (Loc.T("APPROACHING"), AppTheme.Deck.Label)
            : (Loc.T("HOLDING"), AppTheme.Deck.Label);
    }

}
