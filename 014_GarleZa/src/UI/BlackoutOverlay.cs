using Godot;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// What is killing the instruments for the active vessel, given as a sentence. Darkness outweighs the
/// radio: a probe with no batteries must blame its batteries even while another craft is keeping the relay
/// busy, or the warning points at a comm problem that does not exist.
/// </summary>
public sealed partial class BlackoutOverlay : Control
{
    /// <summary>The craft whose instruments this banner speaks for. Null hides it.</summary>
    public Vessel ActiveVessel;
    /// <summary>Hold the banner back while something else owns the screen.</summary>
    public bool Suppressed;

    /// <summary>The active craft's command link; its faults are reported here.</summary>
    public CommLink Link;

    /// <summary>
    /// The notification stack on the right edge. This banner's lane is the gap below what it reports as
    /// occupied, and below nothing else, so it never squeezes the stack open above it.
    /// </summary>
    public AlertStack Toasts;
    MarginContainer _host;
    DeckCard _card;
    VBoxContainer _column;
    DeckText _title;
    DeckText _subtitle;
    DeckText _detail;
    HBoxContainer _crewRow;
    DeckText _crewLabel;
    DeckText _crewTime;
    HudConditionBar _bar;
    double _clock;
    /// <summary>
    /// These three start true because the nodes start visible, so the first frame that needs one
    /// hidden really hides it.
    /// </summary>
    bool _lastTitleVisible = true;
    bool _lastCrewVisible = true;
    bool _lastDetailVisible = true;
    /// <summary>
    /// Matches Visible being set false in _Ready.
    /// </summary>
    bool _lastVisible;
    string _lastTitle;
    string _lastSubtitle = "";
    string _lastDetail = "";
    string _lastCrewTime = "";
    /// <summary>
    /// Starts at values the first placement cannot match, so the margins are written at least once.
    /// </summary>
    Vector4I _lastMargins = new(-1, -1, -1, -1);
    float _lastReservedBottom;

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Covers the whole screen but lets clicks and taps through to whatever lies underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Keeps the banner updating while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        Visible = false;

        // The margins on this container pin the card inside the lane this overlay hands it every frame.
        _host = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        _host.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_host);

        _card = new()
        {
            Interactive = false,
            Stroke = AppTheme.Deck.Red,
            PadX = 14,
            PadY = 8,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkBegin
        };
        _host.AddChild(_card);

        _column = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        _card.AddChild(_column);

        // Failure heading in the warning red; it drops out when only the crew readout is shown.
        _title = new()
        {
            Text = Loc.T(SignalLostTitle),
            Bold = true,
            FontToken = 26,
            Color = AppTheme.Deck.Red
        };
        _column.AddChild(_title);

        _subtitle = new()
        {
            Color = AppTheme.Deck.Label
        };
        _column.AddChild(_subtitle);

        // The link's fail-safe note, shown only while the link is at fault.
        _detail = new()
        {
            Color = AppTheme.Deck.Label
        };
        _column.AddChild(_detail);

        // Crew condition, shown only while it is below full and someone is aboard.
        _crewRow = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        _column.AddChild(_crewRow);

        _crewLabel = new()
        {
            Text = Loc.T("Crew"),
            Color = AppTheme.Deck.Label
        };
        _crewRow.AddChild(_crewLabel);

        // The bar turns to warning below 20% and to critical below 5%.
        _bar = new()
        {
            WarnFraction = 0.2f,
            CriticalFraction = 0.05f,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        _crewRow.AddChild(_bar);

        _crewTime = new()
        {
            Color = AppTheme.Deck.Ink,
            HoldWidth = true
        };
        _crewRow.AddChild(_crewTime);

        RefreshResponsiveLayout();
    }

    /// <summary>Re-pin the lane from the current viewport; run again after the notification card scales.</summary>
    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        // Before _Ready has built the children there is nothing to size.
        if (_host == null)
        {
            return;
        }

        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _crewRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(8)));
        _bar.CustomMinimumSize = AppTheme.Deck.Size(110, 6);
        // Forget the last margins so the next placement restates them at the new scale.
        _lastMargins = new Vector4I(-1, -1, -1, -1);
        if (Visible)
        {
            PlaceInLane();
        }
    }

    /// <summary>
    /// Pin the card to the lane below the notification stack, recomputed every frame. The margins are
    /// restated only when the lane moves, then the stack is told where the card ends.
    /// </summary>
    void PlaceInLane()
    {
        Vector2 viewport = AppTheme.ViewportSize;
        (float top, float left, float right) =
            Toasts?.SlotExcluding(AlertStack.KeepClearSource.Blackout) ??
            (UiSafeArea.TopPx() + AppTheme.Deck.S(6), 0f, viewport.X);
        var margins = new Vector4I(
            Mathf.RoundToInt(left),
            Mathf.RoundToInt(top),
            Mathf.Max(0, Mathf.RoundToInt(viewport.X - right)),
            0);
        // Restating a theme override triggers a relayout, so it is done only when the lane has
        // moved.
        if (margins != _lastMargins)
        {
            _lastMargins = margins;
            _host.AddThemeConstantOverride("margin_left", margins.X);
            _host.AddThemeConstantOverride("margin_top", margins.Y);
            _host.AddThemeConstantOverride("margin_right", margins.Z);
        }

        // This reserves the card's actual bottom edge rather than the lane top, so the stack keeps
        // clear of the whole banner.
        ReserveLane(_card.GetGlobalRect().End.Y);
    }

    /// <summary>
    /// Tell the notification stack where the banner ends, skipping changes of less than a pixel.
    /// </summary>
    void ReserveLane(float bottomPx)
    {
        // Sub-pixel drift would otherwise re-notify the stack every frame. With no stack there is
        // no one to tell.
        if (Toasts == null || Mathf.Abs(bottomPx - _lastReservedBottom) < 1f)
        {
            return;
        }

        _lastReservedBottom = bottomPx;
        Toasts.KeepClearBelow(AlertStack.KeepClearSource.Blackout, bottomPx);
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        Vessel vessel = ActiveVessel;
        // With no craft, health counts as full, so the crew row stays off.
        double crewHealth = vessel?.State.CrewHealth ?? 1.0;
        // A craft without a blueprint cannot black out.
        bool noPower = vessel?.Blueprint != null && VesselPower.IsBlackedOut(vessel);
        // Switched-off cores count only while there is power, so a real blackout is named as such.
        bool commandSwitchOff = !noPower && vessel != null && CommandSwitch.IsDark(vessel);
        bool dark = noPower || commandSwitchOff;
        // This tolerance keeps health that is a hair under 1.0 from showing a near-full crew row.
        bool crewLost = crewHealth < 0.999 && vessel != null
            && VesselKindPolicy.HasCrewAboard(vessel);
        // Any radio fault the link text reports, but only while the craft is not dark.
        bool linkLost = !dark && vessel != null && CommLinkText.Shows(Link);
        bool show = !Suppressed && (dark || crewLost || linkLost);
        if (show != _lastVisible)
        {
            Visible = show;
            _lastVisible = show;
        }

        if (!show || vessel == null)
        {
            // Nothing on screen takes no lane, so the notification stack is free to use the whole edge.
            ReserveLane(0f);
            return;
        }

        PlaceInLane();

        // Power or link failure wears red with the heading; a crew-only readout drops both.
        bool flagged = dark || linkLost;
        if (flagged != _lastTitleVisible)
        {
            _title.Visible = flagged;
            _card.Stroke = flagged ? AppTheme.Deck.Red : AppTheme.Deck.Line;
            _lastTitleVisible = flagged;
        }

        string title = linkLost ? CommLinkText.Title : Loc.T(SignalLostTitle);
        if (title != _lastTitle)
        {
            _title.Text = title;
            _lastTitle = title;
        }

        string subtitle;
        if (dark)
        {
            // A switched-off core is named first, then a missing battery is told apart from a flat
            // one.
            subtitle = commandSwitchOff ? Loc.T("Every probe core is off. Tap one to switch it on.")
                : VesselPower.HasNoBatteryForCommand(vessel) ? Loc.T("No power: no battery aboard")
                : Loc.T("No power: batteries flat");
        }
        else if (linkLost)
        {
            subtitle = CommLinkText.Reason(Link);
        }
        else
        {
            // Only crew loss is left here: power and link are fine, but the crew has not yet
            // recovered.
            subtitle = Loc.T("Life support restored");
        }

        if (subtitle != _lastSubtitle)
        {
            _subtitle.Text = subtitle;
            _lastSubtitle = subtitle;
        }

        // The fail-safe note appears only with a link fault.
        string detail = linkLost ? CommLinkText.FailSafe(Link) : null;
        // Reads as (detail != null) != _lastDetailVisible.
        if (detail != null != _lastDetailVisible)
        {
            _detail.Visible = detail != null;
            _lastDetailVisible = detail != null;
        }

        // While hidden, the label keeps its last text, so the same note returning is not
        // rewritten.
        if (detail != null && detail != _lastDetail)
        {
            _detail.Text = detail;
            _lastDetail = detail;
        }

        if (crewLost != _lastCrewVisible)
        {
            _crewRow.Visible = crewLost;
            _lastCrewVisible = crewLost;
        }

        // The crew row is hidden, so the bar and time are left as they were.
        if (!crewLost)
        {
            return;
        }

        // Crew condition: while the power is out the readout is the time left, otherwise a percentage.
        _bar.SetFraction((float)crewHealth, _clock);
        // Full health maps to 21600 given to FormatClock, so 0.25 gives 5400. Otherwise 0.456
        // shows as 46%.
        string text = noPower
            ? HudConditionBar.FormatClock(crewHealth * 21600.0)
            : $"{Mathf.RoundToInt((float)crewHealth * 100f)}%";
        if (text != _lastCrewTime)
        {
            _crewTime.Text = text;
            _lastCrewTime = text;
        }
    }

    static readonly string SignalLostTitle = Loc.Mark("SIGNAL LOST");
}
