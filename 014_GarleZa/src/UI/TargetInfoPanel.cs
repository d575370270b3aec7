using Godot;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The navigation sidebar card. The headline states the next move. The readout
/// rows describe the target, and a hint line follows them. When a manual station
/// transfer is in progress, the card shows the manual-navigation face in place
/// of the standard stack.
/// </summary>
public partial class TargetInfoPanel : DeckCard
{
    private const float WrapWidth = 196f;
    private const int RecomputeIntervalFrames = 6;

    public WorldState? World;

    /// <summary>
    /// Thrust input, when a scene wires one. The manual face is shown only when
    /// this is set.
    /// </summary>
    public ManualNavigationControls? ManualNavigation;

    private DeckParagraph? _nextMove;
    private DeckRule? _rule;
    private NavCardRows? _rows;
    private DeckParagraph? _hint;
    private VBoxContainer? _col;

    /// <summary>
    /// Thrust input and auto-circularise face, shown instead of the standard stack
    /// during a manual station transfer. Null until it is first needed.
    /// </summary>
    private ManualNavFace? _manualFace;
    private Control? _manualRoot;

    private int _framesUntilRecompute;
    private TargetKey? _lastTargetKey;
    private readonly NavTargetSoiEntryCache _navEntryCache = new NavTargetSoiEntryCache();

    public override void _Ready()
    {
        base._Ready();
        AddToGroup("responsive_ui");
        Interactive = false;
        TitleColor = AppTheme.Deck.Cyan;

        var col = new VBoxContainer
        {
            // The card itself sizes to its content.
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin
        };
        // The spacing constant takes an int, so the scaled value is rounded.
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3f)));
        AddChild(col);
        _col = col;

        _nextMove = new DeckParagraph { WrapWidth = WrapWidth, FontToken = 14, Color = NavCardRows.NextMoveColor };
        col.AddChild(_nextMove);

        _rule = new DeckRule { Vertical = false };
        col.AddChild(_rule);

        _rows = new NavCardRows(new DeckReadoutGrid { MinValueWidth = 64f });
        col.AddChild(_rows.Grid);

        _hint = new DeckParagraph { WrapWidth = WrapWidth };
        col.AddChild(_hint);

        RefreshResponsiveLayout();
        SetShown(false);
    }

    /// <summary>
    /// Schedules a redraw of the card.
    /// </summary>
    public void RefreshResponsiveLayout() => QueueRedraw();

    /// <summary>
    /// Whether the card is shown. <see cref="SetShown"/> fades the card in or out
    /// only when this changes.
    /// </summary>
    private bool _shown = true;

    /// <summary>
    /// These record the visibility last chosen for the grid and hint, not their current Visible.
    /// ShowStandardRows uses them to restore both after the manual face.
    /// </summary>
    private bool _gridShown = true;
    private bool _hintShown = true;

    /// <summary>
    /// The state of <see cref="ShowStandardRows(bool)"/>. The switch does nothing
    /// while this value stays the same.
    /// </summary>
    private bool _standardShown = true;

    /// <summary>
    /// _shown starts true so that the SetShown(false) in _Ready is not swallowed by the guard, and
    /// the card actually fades out.
    /// </summary>
    private void SetShown(bool value)
    {
        if (_shown == value)
        {
            return;
        }

        _shown = value;
        if (value)
        {
            UiFade.Show(this);
        }
        else
        {
            UiFade.Hide(this);
        }
    }

    // Visibility only, alpha untouched — for controls that must hide instantly.
    private static void SetVisible(CanvasItem item, ref bool current, bool value)
    {
        if (current == value)
        {
            return;
        }

        current = value;
        item.Visible = value;
    }

    public override void _Process(double delta)
    {
        WorldState? world = World;
        // The vessel count is checked before ActiveVessel is read; the short-circuit order keeps
        // an empty list from reaching that access.
        if (world is null || world.Vessels.Count <= 0
            || VesselKindPolicy.IsProbe(world.ActiveVessel)
            || (!NavCardComposer.HasTarget(world)
                && ManualManeuverNode.Active(world.ActiveVessel) is null))
        {
            // Clearing the key and zeroing the counter makes the card recompute on the first frame
            // it qualifies again.
            _lastTargetKey = null;
            _framesUntilRecompute = 0;
            SetShown(false);
            return;
        }

        // With a target set, a manual station transfer shows the manual face
        // in place of the standard stack.
        ManualNavigationControls? manual = ManualNavigation;
        if (manual is not null && NavCardComposer.HasTarget(world) && manual.ShowsFor(world))
        {
            ShowManual(world, manual);
            return;
        }

        ShowStandardRows(true);

        // Use the world's plan, or resolve one when none is cached.
        ManeuverPlan plan = world.ManeuverPlan ?? ManeuverSystem.Resolve(world);
        ManeuverStep? stepNow = plan.ActiveStep;

        // The card recomputes at once when anything it shows could have
        // changed. Otherwise it recomputes every RecomputeIntervalFrames frames.
        TargetKey key = new(
            world,
            world.NavTargetBodyId,
            world.NavTargetVesselId,
            plan.NextMove,
            stepNow?.Kind,
            stepNow?.BodyId,
            stepNow?.TargetVesselId,
            stepNow is null ? null : world.SolarSystem.TryById(stepNow.BodyId)?.DisplayName,
            stepNow?.TargetVesselId is null ? null : world.VesselAnywhere(stepNow.TargetVesselId)?.Name,
            world.GravityAssistProposal?.AssistBodyId,
            world.GravityAssistStage,
            world.StellarTarget?.StarSystemId,
            world.Navigation.LagrangeTarget,
            ManualManeuverNode.Active(world.ActiveVessel)?.Id);

        // TargetKey is a record struct, so this compares every member by value, including the
        // names. A renamed body or vessel also forces an immediate recompute.
        if (_lastTargetKey is null || key != _lastTargetKey.Value)
        {
            // A change of target (not only of phase or plan) may change which
            // rows show, so the rows reset.
            bool targetChanged = _lastTargetKey is not TargetKey prev
                || prev.BodyTarget != key.BodyTarget
                || prev.VesselTarget != key.VesselTarget
                || prev.StarTarget != key.StarTarget
                || !Equals(prev.LagrangeTarget, key.LagrangeTarget);
            _lastTargetKey = key;
            _framesUntilRecompute = 0;
            if (targetChanged)
            {
                _rows!.Reset();
            }
        }

        // Post-decrement countdown. After a recompute the counter is 6, so the frames that read 6
        // down to 1 skip, and the frame that reads 0 recomputes. A steady card therefore
        // recomputes once every seven frames.
        if (_framesUntilRecompute-- > 0)
        {
            // Unchanged since the last recompute — keep what the card shows.
            SetShown(true);
            return;
        }

        _framesUntilRecompute = RecomputeIntervalFrames;

        Vessel vessel = world.ActiveVessel;
        NavCard? entry = NavCardComposer.Compose(world, _navEntryCache);
        if (entry is null)
        {
            _framesUntilRecompute = 0;
            SetShown(false);
            return;
        }

        // The heading names the target when the card shows one, else the
        // maneuver node.
        if (entry.ShowsTarget)
        {
            Title = NavCardRows.TargetName(world, vessel);
            TitleColor = NavCardRows.TargetColor(world, vessel);
        }
        else
        {
            Title = Loc.T("Maneuver node");
            TitleColor = AppTheme.Deck.Magenta;
        }

        // The headline is the next move.
        _nextMove!.SetText(entry.Title);

        bool gridShown = _rows!.Write(world, vessel, entry);
        SetVisible(_rows.Grid, ref _gridShown, gridShown);
        // The rule separates the headline from the rows; with no rows it goes too.
        if (_rule!.Visible != gridShown)
        {
            _rule.Visible = gridShown;
        }

        _hint!.SetText(entry.Suggestion);
        _hint.Color = NavCardRows.SuggestionColor(entry.SuggestionTone);
        // The text is still written when empty; only visibility depends on its length.
        SetVisible(_hint, ref _hintShown, entry.Suggestion.Length > 0);

        SetShown(true);
    }

    private void ShowManual(WorldState world, ManualNavigationControls manual)
    {
        // Forget the standard key, so the standard stack recomputes as soon as it
        // comes back.
        _lastTargetKey = null;
        // This shares the countdown with the standard path, so switching faces waits out any
        // frames already counted down.
        if (_framesUntilRecompute-- > 0)
        {
            SetShown(true);
            return;
        }

        _framesUntilRecompute = RecomputeIntervalFrames;

        // The standard stack hides, and the manual face is built and added on
        // first use.
        ShowStandardRows(false);
        if (_manualFace is null)
        {
            // WrapWidth and 64f are the same values the standard paragraphs and grid use.
            _manualFace = new ManualNavFace(false, WrapWidth, 64f);
            _manualRoot = _manualFace.Build();
            // Added last, so the face sits below the standard children in the column.
            _col!.AddChild(_manualRoot);
        }

        if (!_manualRoot!.Visible)
        {
            _manualRoot.Visible = true;
        }

        Vessel craft = world.ActiveVessel;
        Title = NavCardRows.TargetName(world, craft);
        TitleColor = NavCardRows.TargetColor(world, craft);
        _manualFace.Refresh(world, craft, manual);
        _nextMove!.SetText(_manualFace.Headline);
        _nextMove.Color = _manualFace.HeadlineColor;
        if (_nextMove.Visible != _manualFace.Headline.Length > 0)
        {
            _nextMove.Visible = _manualFace.Headline.Length > 0;
        }

        SetShown(true);
    }

    /// <summary>
    /// Switches between the standard stack (headline, rule, rows and hint) and
    /// the manual face. Guarded by <see cref="_standardShown"/>, so the switch
    /// does nothing while steady.
    /// </summary>
    private void ShowStandardRows(bool shown)
    {
        if (_standardShown == shown)
        {
            return;
        }

        _standardShown = shown;
        if (shown)
        {
            // The manual face may have hidden the headline when its own headline was empty, so
            // switching back shows it again.
            _nextMove!.Visible = true;
        }

        _rule!.Visible = shown;
        // The grid and hint return to their last recorded state rather than simply to visible.
        _rows!.Grid.Visible = shown && _gridShown;
        _hint!.Visible = shown && _hintShown;
        // Only one of the standard stack and the manual face is visible at a time.
        if (_manualRoot is not null)
        {
            _manualRoot.Visible = !shown;
        }
    }

    private readonly record struct TargetKey(
        WorldState World,
        string? BodyTarget,
        string? VesselTarget,
        ManeuverPhase Phase,
        ManeuverStepKind? StepKind,
        string? StepBody,
        string? StepVessel,
        string? BodyName,
        string? VesselName,
        string? AssistBody,
        GravityAssistStage? AssistStage,
        string? StarTarget,
        LagrangeTarget LagrangeTarget,
        string? Node);
}
