/*
 * Mirrors the world's gravity-assist search on a HUD deck card. Each frame, `_Process` reads the
 * search status, proposal and search generation from `WorldState` and picks one of three views: a
 * "Checking" state with a stop key, a ready proposal showing the assist body, the delta-v saving
 * and use/ignore keys, or a short terminal message that fades after a hold time. The visibility of
 * the detail rows, action keys, cancel key and the card itself is cached in bool fields, so each
 * setter touches the controls only when the value changes. The key handlers call into `WorldState`
 * and then hide the card.
 */
using System;
using System.ComponentModel;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Deck card for the best optional gravity-assist proposal.
/// </summary>
public partial class GravityAssistPanel : DeckCard
{
    /// <summary>
    /// Seconds a terminal message stays on screen after the status or search generation last
    /// changed; the card fades once accumulated delta exceeds this.
    /// </summary>
    private const double UnavailableHoldSeconds = 3;
    /// <summary>
    /// Row indices follow the order of the `AddRow` calls in `_Ready`.
    /// </summary>
    private const int StateRow = 0;
    private const int ViaRow = 1;
    private const int SavesRow = 2;

    public WorldState? World;
    public ManualNavigationControls? ManualNavigation;

    private DeckReadoutGrid _grid = null!;
    private HBoxContainer _actions = null!;
    private DeckKey _cancelSearch = null!;
    /// <summary>
    /// These flags start true so the `Set*(false)` calls at the end of `_Ready` really hide the
    /// controls; starting false would make those calls return early and leave everything visible.
    /// </summary>
    private bool _detailsVisible = true;
    private bool _actionsVisible = true;
    private bool _cancelVisible = true;
    private bool _shown = true;
    private GravityAssistSearchStatus _lastStatus;
    /// <summary>
    /// Starting at -1 forces the first frame to reset the hold timer.
    /// </summary>
    private long _lastSearchGeneration = -1;
    private double _statusElapsed;
    /// <summary>
    /// `_routeBody` and `_savingKey` hold the last values written to the Via and Saves rows, so the
    /// text is rebuilt only when they change. `_routeBody` is compared by reference, so an equal id
    /// held in a new string instance still triggers a rewrite. `_savingKey` starts at
    /// `long.MinValue` so the first proposal always writes its row.
    /// </summary>
    private string? _routeBody;
    private long _savingKey = long.MinValue;

    public override void _Ready()
    {
        base._Ready();
        Interactive = false;
        Title = Loc.T("Gravity assist");
        VBoxContainer content = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        content.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        AddChild(content);
        _grid = new DeckReadoutGrid { MinValueWidth = 64f };
        _grid.AddRow(Loc.T("Status"));
        _grid.AddRow(Loc.T("Via"));
        _grid.AddRow(Loc.T("Saves"));
        content.AddChild(_grid);
        _actions = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _actions.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _actions.AddChild(Key(Loc.T("Use assist"), SelectAssist));
        _actions.AddChild(Key(Loc.T("Ignore"), IgnoreAssist));
        content.AddChild(_actions);
        _cancelSearch = Key(Loc.T("Stop check"), CancelSearch);
        _cancelSearch.TooltipText = Loc.T("Cancel the gravity-assist check");
        content.AddChild(_cancelSearch);
        SetDetailsVisible(false);
        SetActionsVisible(false);
        SetCancelVisible(false);
        SetShown(false);
    }

    private static DeckKey Key(string text, Action action)
    {
        DeckKey key = new()
        {
            Text = text,
            Touch = AppTheme.IsMobile,
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        TouchTapHandler.Attach(key, action);
        return key;
    }

    public override void _Process(double delta)
    {
        // Hides the card when there is no world or vessel, no navigation target, a space station
        // is active, an assist stage is already under way, or manual navigation controls are
        // showing. A null `ManualNavigation` counts as not showing.
        if (World is null || World.Vessels.Count == 0 ||
            World.NavTargetBodyId is null ||
            World.ActiveVessel.Kind == VesselKind.SpaceStation ||
            World.GravityAssistStage is not null ||
            ManualNavigation?.ShowsFor(World) == true)
        {
            HidePanel();
            return;
        }
        GravityAssistProposal? proposal = World.GravityAssistProposal;
        GravityAssistSearchStatus status = World.GravityAssistSearchStatus;
        // Any change of status or generation restarts the hold timer, so a new search that ends in
        // a terminal state again gets its full hold time.
        if (_lastStatus != status ||
            _lastSearchGeneration != World.GravityAssistSearchGeneration)
        {
            _lastStatus = status;
            _lastSearchGeneration = World.GravityAssistSearchGeneration;
            _statusElapsed = 0;
        }
        bool terminal = status == GravityAssistSearchStatus.NoAdvantage ||
            status == GravityAssistSearchStatus.Unfinished;
        if (terminal)
        {
            _statusElapsed += delta;
            SetDetailsVisible(false);
            SetActionsVisible(false);
            SetCancelVisible(false);
            _grid.SetValue(
                StateRow,
                status == GravityAssistSearchStatus.Unfinished
                    ? Loc.T("Could not finish")
                    : Loc.T("None better"),
                "",
                AppTheme.Deck.Label);
            // The timer only advances while the state is terminal. Past the hold time the card
            // fades, but this branch keeps returning until the status changes.
            SetShown(_statusElapsed <= UnavailableHoldSeconds);
            return;
        }
        bool searching = status == GravityAssistSearchStatus.Searching;
        // A proposal counts only if it belongs to the current active vessel and ends at the
        // current navigation target. A stale proposal left after switching vessel or target
        // therefore hides the card.
        bool proposalReady = status == GravityAssistSearchStatus.Available &&
            proposal is not null &&
            proposal.ActiveVesselId == World.ActiveVessel.Id &&
            proposal.FinalBodyId == World.NavTargetBodyId;
        if (!searching && !proposalReady)
        {
            HidePanel();
            return;
        }
        _grid.SetValue(
            StateRow,
            searching ? Loc.T("Checking") : Loc.T("Ready"),
            "",
            searching ? AppTheme.Deck.Label : AppTheme.Deck.Ink);
        SetDetailsVisible(proposalReady);
        if (proposalReady)
        {
            if (!ReferenceEquals(_routeBody, proposal!.AssistBodyId))
            {
                _routeBody = proposal.AssistBodyId;
                CelestialBody? body = World.SolarSystem.TryById(proposal.AssistBodyId);
                _grid.SetText(ViaRow,
                    body is not null ? Loc.T(body.DisplayName) : proposal.AssistBodyId,
                    AppTheme.Deck.Magenta);
            }
            // Rounding to whole units stops small jitter from reformatting the text every frame;
            // for example, savings of 12.3 and 12.4 both give key 12.
            long savingKey = (long)Math.Round(proposal.DeltaVSaving);
            if (savingKey != _savingKey)
            {
                _savingKey = savingKey;
                string amount = "";
                string unit = "";
                DeckReadoutText.SplitUnit(
                    TelemetryText.Speed(proposal.DeltaVSaving),
                    out amount,
                    out unit);
                _grid.SetValue(SavesRow, amount, unit, AppTheme.Deck.Green);
            }
        }
        SetActionsVisible(proposalReady);
        SetCancelVisible(searching);
        SetShown(true);
    }

    /// <summary>
    /// A key group counts only if both the cached flag and its in-tree visibility say it is shown.
    /// The point is tested against each group's global rectangle.
    /// </summary>
    public bool IsPointOverActions(Vector2 point)
    {
        if (_actionsVisible && _actions.IsVisibleInTree() &&
            _actions.GetGlobalRect().HasPoint(point))
            return true;
        return _cancelVisible && _cancelSearch.IsVisibleInTree() &&
               _cancelSearch.GetGlobalRect().HasPoint(point);
    }

    private void SetActionsVisible(bool value)
    {
        SetVisible(_actions, ref _actionsVisible, value);
    }

    private void SetDetailsVisible(bool value)
    {
        if (_detailsVisible == value) return;
        _detailsVisible = value;
        _grid.SetRowVisible(ViaRow, value);
        _grid.SetRowVisible(SavesRow, value);
    }

    private void SetCancelVisible(bool value)
    {
        SetVisible(_cancelSearch, ref _cancelVisible, value);
    }

    private static void SetVisible(Control control, ref bool current, bool value)
    {
        if (current == value) return;
        current = value;
        control.Visible = value;
    }

    private void HidePanel()
    {
        SetActionsVisible(false);
        SetCancelVisible(false);
        SetShown(false);
    }

    /// <summary>
    /// Fades the card in or out through `UiFade`, and only on an actual change.
    /// </summary>
    private void SetShown(bool value)
    {
        if (_shown == value) return;
        _shown = value;
        if (value) UiFade.Show(this);
        else UiFade.Hide(this);
    }

    private void SelectAssist()
    {
        // If `SelectGravityAssist` returns false, no click plays and the card stays as it is.
        if (World is null || !World.SelectGravityAssist()) return;
        UiAudio.Instance?.PlayClick();
        HidePanel();
    }

    private void IgnoreAssist()
    {
        // Unlike select and cancel, ignore always dismisses the proposal once a world is set.
        if (World is null) return;
        UiAudio.Instance?.PlayClick();
        World.DismissGravityAssistProposal();
        HidePanel();
    }

    private void CancelSearch()
    {
        // Cancelling hides the card only when `WorldState` reports that the search was actually
        // cancelled.
        if (World is null || !World.CancelGravityAssistSearch()) return;
        UiAudio.Instance?.PlayClick();
        HidePanel();
    }

}
