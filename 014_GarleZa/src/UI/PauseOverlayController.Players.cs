using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    /// <summary>The Players page's identity, which changes when the roster reorders, someone joins
    /// or leaves, or a row is patched, but not with every tick of a clock.</summary>
    private static string PlayersShapeKey(GameSession session)
    {
        // Flags that decide which buttons appear go first. Only facts that change the layout are
        // added; location, clock gap and ping are left out so that their ticking never rebuilds
        // the page.
        var key = new System.Text.StringBuilder();
        key.Append(session.IsAdmin).Append(session.CanTeleport).Append('|');
        foreach (var row in session.Players())
            key.Append(row.Id).Append(':').Append(row.Name).Append(':')
               .Append(row.IsCoHost).Append(':').Append(row.IsHost).Append(':')
               .Append(row.Away).Append(':').Append(session.IsFrozen(row.Id)).Append(':')
               .Append(session.ActiveVesselOf(row.Id) != null).Append(':')
               .Append(session.CraftToVisitOf(row.Id) != null).Append(':')
               .Append(session.VisitUnavailableReason(row.Id)).Append(':')
               .Append(row.OutOfSync).Append('|');
        return key.ToString();
    }

    /// <summary>Stops following the server log when the player leaves the log page.</summary>
    private void LeaveSection(Section section)
    {
        // Only a session with a client that is following the log gets the stop call; leaving any
        // other page, or leaving when not following, sends nothing.
        if (section == Section.Log && Shared is { Client: not null } session && _followLog)
            session.FollowServerLog(false);
    }

    private void BuildCraftStatus(VBoxContainer box, GameSession session)
    {
        // A host whose relay did not hold is not hosting a room, but is still hosting its own
        // world, so everyone else just lost the way in. Say so where it is about to be noticed;
        // a live relay that merely hiccuped reopens the room.
        if ((session.Host ?? session.HostedHere) is { RoomCode: not null, RoomOpen: false } lostHost)
        {
            // RoomReconnecting picks between a transient note and a final one; both show only
            // while the room code exists and the room is not open.
            var lost = UiKit.BodyLabel(lostHost.RoomReconnecting
                ? Loc.T("Relay connection lost, reopening the room. Players stay in the world.")
                : Loc.T("Room closed: the relay could not be reached. Host again from the main menu."),
                12, AppTheme.Warning);
            box.AddChild(lost);
        }
        if (session.SpectatingVesselId is { } watching)
        {
            box.AddChild(UiKit.SectionLabel(Loc.T("WATCHING")));
            // The watched craft may not be in the local world, so a generic name stands in.
            var name = session.World.ById(watching)?.Name ?? Loc.T("a craft");
            box.AddChild(UiKit.BodyLabel(
                Loc.F("Watching {0}. Your own craft stays where it is, still yours.", name), 12, AppTheme.TextSecondary));
            AddActionRow(box, LucideIcons.EyeOff, Loc.T("Stop watching"), () =>
            {
                FindFlightScene()?.Controller.StopSpectating();
                SetPaused(false);
            });
        }
        else if (session.SpectatingPeerId is { } peer)
        {
            box.AddChild(UiKit.SectionLabel(Loc.T("WATCHING")));
            // Name lookup falls back from the peer's own name, to the pilot of their active craft,
            // to a generic phrase.
            var who = session.PlayerName(peer) ?? (session.ActiveVesselOf(peer) is { } theirs
                ? (session.PlayerNameOf(theirs) ?? Loc.T("another player")) : Loc.T("another player"));
            box.AddChild(UiKit.BodyLabel(
                Loc.F("Watching {0}. Your own craft stays where it is.", who), 12, AppTheme.TextSecondary));
            AddActionRow(box, LucideIcons.EyeOff, Loc.T("Stop watching"), () =>
            {
                FindFlightScene()?.Controller.StopSpectating();
                SetPaused(false);
            });
        }
        // ActiveVessel is read only when HasActiveVessel says there is one, so it is null
        // otherwise.
        var active = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
        // Craft rows are collected here first, so the THIS CRAFT heading can be left off when
        // nothing lands under it.
        var box2 = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box2.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        var taker = session.Client;
        // Take control needs a client, a remote craft that is not a ghost, a controllable kind,
        // and a takeover the session allows.
        if (taker != null && active is { Remote: true, Ghost: false }
            && VesselKindPolicy.IsControllable(active) && session.CouldTakeOver(active, SessionView.Admin))
        {
            AddActionRow(box2, LucideIcons.Play, Loc.T("Take control"), () =>
            {
                // Drives the flight controller when this menu opened over the flight view; elsewhere
                // there is nothing to drive, so ask for the lease directly.
                var flight = FindFlightScene();
                if (flight != null)
                    flight.Controller.TakeControlFromMenu(active.Id);
                else
                    taker.RequestLease(active.Id);
                // Every action here closes the menu so its effect is seen at once.
                SetPaused(false);
            });
        }
        else if (active is { Remote: true } && session.SpectatingPeerId == null)
        {
            var who = session.PlayerNameOf(active) ?? Loc.T("Another player");
            string why;
            // The first matching reason wins, so the order matters. Ghost causes come first
            // because a ghost cannot be flown whoever owns it.
            if (active.Ghost)
            {
                // A craft clearing after sync is named before any out-of-sync cause, since syncing
                // again would not change it.
                if (session.ClearingAfterSync(active))
                    why = Loc.T("This craft synced inside another one. It turns solid once they part.");
                else if (session.OutOfSync)
                    why = Loc.T("You are out of sync. Sync to fly or touch this craft.");
                else if (session.PilotOf(active) is { } lagging)
                    why = Loc.F("{0} is out of sync. This craft can be flown once they sync.", lagging);
                else
                    why = Loc.T("This craft is out of sync. It can be flown once its time matches yours.");
            }
            else if (active.Kind == VesselKind.Astronaut)
                why = Loc.F("That astronaut belongs to {0}.", who);
            else if (session.Client is { WatchesJourney: true })
                why = Loc.F("Watching {0} on their own journey clock.", who);
            else if (session.Client is { IsRidingJourney: true } riding)
                why = riding.BetweenStars
                    ? Loc.F("Riding with {0} between stars. You arrive when they do.", who)
                    : Loc.F("Riding with {0} on their own journey clock. You come back with them when they SYNC.", who);
            else if (session.HasMyCrewAboard(active))
                why = Loc.F("Riding with {0}. Step out to fly your own craft.", who);
            else if (session.RidesAboard(active))
                why = Loc.F("Your craft is docked with {0}'s. Undock it to fly it again.", who);
            else if (session.PilotOf(active) is { } flyer)
                why = Loc.F("Flown by {0}. Board a free seat to ride along.", flyer);
            else
                why = Loc.T(session.TakeoverRefusal(active, SessionView.Admin) ?? "Nobody at the controls.");
            // An explanation line always lands in box2, so a remote craft always gets the THIS
            // CRAFT heading.
            box2.AddChild(UiKit.BodyLabel(why, 12, AppTheme.TextSecondary));
            // Leaving is offered whenever a journey is being ridden, and the label follows whether
            // it is only being watched.
            if (session.Client is { IsRidingJourney: true } ferry)
                AddActionRow(box2, LucideIcons.LogOut,
                    ferry.WatchesJourney ? Loc.T("Stop watching") : Loc.T("Leave the ride"),
                    () =>
                    {
                        ferry.LeaveJourneyRide();
                        SetPaused(false);
                    });
        }
        else if (session.Client is { } mine && active is { Remote: false } && mine.IsMine(active.Id))
        {
            // Handing over shows only for a local craft whose lease this client holds.
            AddActionRow(box2, LucideIcons.LogOut, Loc.T("Hand over control"), () =>
            {
                mine.ReleaseLease(active.Id);
                SetPaused(false);
            });
        }
        // Frozen is noted only on a local craft; a remote one is not ours to be held.
        if (active is { FrozenByHost: true, Remote: false })
            box2.AddChild(UiKit.BodyLabel(
                Loc.T("The host froze this craft. It stays put until they let it go."), 12, AppTheme.Warning));
        // The protected and the unprotected-in-zone notes never both show.
        if (active is not null && session.IsProtected(active))
        {
            box2.AddChild(UiKit.BodyLabel(
                Loc.T("Safe zone: other craft pass through yours and cannot hit it while you stay at the launch site. Turn it off to touch, board or dock with players who turned theirs off too."),
                12, AppTheme.TextSecondary));
            box2.AddChild(ArmedRow(LucideIcons.Shield, Loc.T("Turn off my safe zone"), () =>
            {
                session.DisableProtection(active);
                SetPaused(false);
            }));
        }
        else if (active is not null && session.IsUnprotectedInZone(active))
            box2.AddChild(UiKit.BodyLabel(
                Loc.T("Safe zone off: you are solid to the players here who turned theirs off, and still pass through the rest."),
                12, AppTheme.TextSecondary));
        // box2 was never parented when empty, so it must be freed here or it leaks.
        if (box2.GetChildCount() > 0)
        {
            box.AddChild(UiKit.SectionLabel(Loc.T("THIS CRAFT")));
            box.AddChild(box2);
        }
        else
            box2.QueueFree();
    }

    /// <summary>Builds the players page from the live link.</summary>
    private void BuildPlayersContent()
    {
        // A session that is not networked gets an empty players page.
        if (Shared is not { IsNetworked: true } session)
            return;
        var rows = session.Players();
        var out_ = 0;
        foreach (var r in rows)
            if (r.OutOfSync)
                out_++;
        // A count of one is only yourself, so the invite hint replaces the sync summary. Example:
        // 4 rows with 1 out of sync read "4 players, 1 out of sync after warping."
        AddPageHeading(Loc.T("PLAYERS"), rows.Count == 1
            ? (session.RoomCode != null
                ? Loc.T("Just you so far. Share the room code in the header for company.")
                : Loc.F("Just you so far. Use {0} in the header to invite a friend.", ShareCaption))
            : out_ == 0
                ? Loc.F("{0} players, all in sync.", rows.Count)
                : Loc.F("{0} players, {1} out of sync after warping.", rows.Count, out_));
        foreach (var row in rows)
            _pageSlot.AddChild(PlayerCard(session, row));

        // Trouble aboard, wherever it came from, goes to the developer with the recording and the
        // connection evidence already attached, so the reply need not ask for either.
        AddActionRow(ActionGrid(PageGroup(Loc.T("SOMETHING WRONG?")), wideColumns: 2), LucideIcons.TriangleAlert, Loc.T("Report a problem"), OpenBugReport)
            .TooltipText = Loc.T("Sends the developer a detailed record of the last minute of your flight and your connection.");
    }

    /// <summary>One player's row. Anyone sees where they are; going to them needs the right to
    /// teleport.</summary>
    private Control PlayerCard(GameSession session, GameSession.PlayerRow row)
    {
        // The whole card is the tap target rather than a control nested inside it, so it opens the
        // drawer even where the touch lands between the buttons or on the wrapped detail below.
        var card = UiKit.RowCard(null);
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Inner containers ignore the mouse so that clicks fall through to the card.
        var content = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        card.AddChild(content);
        // The wide layout puts text and buttons side by side; the narrow one stacks them.
        var body = _wide ? (BoxContainer)new HBoxContainer() : new VBoxContainer();
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        body.MouseFilter = Control.MouseFilterEnum.Ignore;
        content.AddChild(body);
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        body.AddChild(text);
        // Name and badges on their own line, so a long name is not shoved off-card by the buttons.
        var nameLine = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        nameLine.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        text.AddChild(nameLine);
        var nameLabel = UiKit.SansLabel(row.Name, RoomCodeGlyph, AppTheme.TextPrimary);
        nameLabel.VerticalAlignment = VerticalAlignment.Center;
        nameLine.AddChild(nameLabel);
        if (row.IsSelf)
            nameLine.AddChild(UiKit.StatusBadge(Loc.T("YOU"), AppTheme.Accent));
        if (row.IsHost)
            nameLine.AddChild(UiKit.StatusBadge(Loc.T("HOST"), AppTheme.AccentBright));
        else if (row.IsCoHost)
            nameLine.AddChild(UiKit.StatusBadge(Loc.T("CO-HOST"), AppTheme.AccentBright));
        // Your own row never carries the frozen badge.
        if (!row.IsSelf && session.IsFrozen(row.Id))
            nameLine.AddChild(UiKit.StatusBadge(Loc.T("FROZEN"), AppTheme.Warning));
        if (row.Away)
            nameLine.AddChild(UiKit.StatusBadge(Loc.T("RECONNECTING"), AppTheme.Warning));
        var detail = UiKit.MonoLabel(PlayerDetail(session, row), 11, AppTheme.TextSecondary);
        // The detail stays on one line and ends in an ellipsis rather than widening the card.
        detail.ClipText = true;
        detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(detail);
        // Kept by player id, so RefreshPlayerLines can rewrite this label in place; a rebuild
        // replaces the entry.
        _playerRows[row.Id] = detail;

        // The BoxContainer base holds the row-or-column choice; FlowContainer's base cannot be
        // changed after it is built, and a long verb list otherwise runs past the card's edge.
        Container actions = _wide ? new HFlowContainer() : new HBoxContainer();
        actions.MouseFilter = Control.MouseFilterEnum.Ignore;
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        // On the narrow layout the buttons keep their own width and sit at the right end.
        actions.SizeFlagsHorizontal = _wide ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        actions.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        body.AddChild(actions);

        // Copied into a local so the button callbacks below capture this row's id.
        var id = row.Id;
        var craft = session.ActiveVesselOf(id);
        // Your own row offers rename and powers only, and returns before watch and go-to.
        if (row.IsSelf)
        {
            actions.AddChild(RowAction(Loc.T("RENAME"), LucideIcons.Pencil,
                Loc.T("Change the name other players see."), () => OpenRename(session)));
            if (PlayerNames.IsPlaceholder(session.MyName))
                text.AddChild(UiKit.BodyLabel(
                    Loc.T("Pick a name so the others know whose craft is whose."), 12, AppTheme.Warning));
            if (session.IsAdmin)
                AddPowersToggle(session, row, craft, actions, content);
            // Runs after every button is added, since it measures all of them.
            EqualizeActions(actions);
            return card;
        }

        var own = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
        var theirs = session.CraftToVisitOf(id);
        var acrossSystems = session.CanSpectateAcrossSystems(id);
        var reachable = theirs != null || session.FliesInAnotherSystem(id);
        // Watch shows across systems, or when their craft exists and is not the one you already
        // fly.
        if (acrossSystems || (theirs != null && (own == null || theirs.Id != own.Id)))
            actions.AddChild(RowAction(Loc.T("WATCH"), LucideIcons.Eye,
                acrossSystems
                    ? Loc.T("Watch their craft in its star system. Your own stays where it is; stop any time from the chip on screen.")
                    : Loc.T("Watch their craft. Your own stays where it is; stop any time from the chip on screen."),
                () => Spectate(session, id)));
        // Go-to also covers a player flying in another system, where no local craft of theirs
        // exists.
        if (reachable && session.CanTeleport)
            actions.AddChild(RowAction(Loc.T("GO TO"), LucideIcons.MapPin,
                Loc.T("Put your craft right beside theirs, with their speed."), () =>
                {
                    // A non-null result is the refusal text, shown as a notice; the menu closes
                    // either way.
                    var refusal = session.TeleportTo(id);
                    if (refusal != null)
                        session.Notify(Loc.T(refusal));
                    SetPaused(false);
                }));
        if (session.VisitUnavailableReason(id) is { } visitNote)
            text.AddChild(UiKit.BodyLabel(Loc.T(visitNote), 12, AppTheme.TextDim));

        // Only an admin sees the powers; everyone else never learns the feature exists.
        if (session.IsAdmin)
        {
            // An admin who is not hosting gets no powers on the host's row.
            if (!row.IsHost || session.Hosting)
                AddPowersToggle(session, row, craft, actions, content);
        }
        EqualizeActions(actions);
        return card;
    }

    /// <summary>Gives every button in a narrow action row the width of the widest one, so they
    /// line up. Skipped on the wide row.</summary>
    private void EqualizeActions(Container actions)
    {
        // The wide row wraps in a flow container, so equal widths are not wanted there.
        if (_wide)
            return;
        // Two passes: the first finds the widest CustomMinimumSize, the second gives it to every
        // button. A width set by text alone is not counted.
        var widest = 0f;
        foreach (Node child in actions.GetChildren())
            if (child is Control c)
                widest = Mathf.Max(widest, c.CustomMinimumSize.X);
        foreach (Node child in actions.GetChildren())
            if (child is Control c)
            {
                c.CustomMinimumSize = new Vector2(widest, c.CustomMinimumSize.Y);
                c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            }
    }

    /// <summary>Adds the per-player power drawer toggle to an action row.</summary>
    private void AddPowersToggle(GameSession session, GameSession.PlayerRow row, Vessel craft, Container actions,
        VBoxContainer column)
    {
        var id = row.Id;
        // Only one drawer is open at a time, tracked by player id; pressing the open one closes
        // it.
        var open = _openPowersFor == id;
        actions.AddChild(RowAction(open ? Loc.T("CLOSE") : Loc.T("POWERS"),
            open ? LucideIcons.X : LucideIcons.Zap,
            row.IsSelf ? Loc.T("Try the powers on your own craft.")
                : Loc.T("Summon, move, refuel, freeze, strike, kick and more."), () =>
                {
                    _openPowersFor = open ? null : id;
                    RebuildLater();
                }, selected: open));
        if (open)
            column.AddChild(PowersDrawer(session, row, craft));
    }

    /// <summary>Where they are, how their clock sits and their ping, on one line.</summary>
    private static string PlayerDetail(GameSession session, GameSession.PlayerRow row)
    {
        var bits = new List<string> { session.PlayerLocation(row.Id) };
        // The gap is named when it is over a second either way.
        var ahead = row.SecondsAhead;
        // A gap within one second either way shows as plain "out of sync". Example: ahead = -3
        // reads "behind" with FormatGap(3).
        if (!row.OutOfSync)
            bits.Add(Loc.T("in sync"));
        else if (ahead > 1d)
            bits.Add(Loc.F("out of sync, {0} ahead", WarpHud.FormatGap(ahead)));
        else if (-ahead > 1d)
            bits.Add(Loc.F("out of sync, {0} behind", WarpHud.FormatGap(-ahead)));
        else
            bits.Add(Loc.T("out of sync"));
        // The ping is left off until one has been measured.
        if (row.HasPing)
            bits.Add(FormatPing(row.PingSeconds));
        return string.Join(" · ", bits);
    }

    /// <summary>Updates the location and clock figures in place, once a second, so the page never
    /// rebuilds out from under a click and the times visibly run.</summary>
    private void RefreshPlayerLines(GameSession session)
    {
        // Rows with no label, or with a freed one, are skipped; a new player appears only after a
        // rebuild.
        foreach (var row in session.Players())
            if (_playerRows.TryGetValue(row.Id, out var label) && GodotObject.IsInstanceValid(label))
            {
                var text = PlayerDetail(session, row);
                // Assigning only on change avoids relayout when the text is the same.
                if (label.Text != text)
                    label.Text = text;
            }
    }

    /// <summary>
    /// Example: 0.0427 s reads "43 ms". A negative reading clamps to 0.
    /// </summary>
    private static string FormatPing(double seconds) =>
        Loc.F("{0:0} ms", Math.Max(0d, Math.Round(seconds * 1000d)));

    /// <summary>One action as an outline button with an icon, a tooltip and a click sound.</summary>
    private static Button RowAction(string label, string icon, string tooltip, Action onPressed,
        bool selected = false, bool destructive = false)
    {
        var button = UiKit.OutlinedButton(label, () =>
        {
            // The click plays before the action, and is skipped when no audio instance exists.
            UiAudio.Instance?.PlayClick();
            onPressed();
        }, icon, selected: selected, destructive: destructive);
        button.TooltipText = tooltip;
        // Desktop buttons get a fixed scaled height of 36; the width is kept.
        if (AppTheme.IsDesktop)
            button.CustomMinimumSize = new Vector2(button.CustomMinimumSize.X, AppTheme.S(36));
        return button;
    }

    /// <summary>The per-player power drawer: every verb that applies to them, in named groups, in
    /// the same outline-button voice as the craft page. A group that has nothing for this player
    /// right now (a rocket verb with no rocket to give) yields no label and no row at all, because
    /// a heading above nothing reads as a bug.</summary>
    private Control PowersDrawer(GameSession session, GameSession.PlayerRow row, Vessel craft)
    {
        var drawer = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        drawer.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        drawer.AddChild(UiKit.DimRule());
        var id = row.Id;
        // This array fixes the order of the groups; PlayerPowers.All fixes the order within each
        // group.
        foreach (var group in new[]
        {
            PowerGroup.Move, PowerGroup.Craft, PowerGroup.Mischief, PowerGroup.Moderate,
        })
        {
            var buttons = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            buttons.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
            buttons.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
            foreach (var power in PlayerPowers.All)
            {
                if (power.Group != group || !PowerAvailable(session, power, row))
                    continue;
                var kind = power.Kind;
                var label = Loc.T(power.Label);
                var tip = Loc.T(power.Tooltip);
                // Freeze turns into unfreeze for a player who is already frozen.
                if (kind == "freeze" && session.IsFrozen(id))
                {
                    kind = "unfreeze";
                    label = Loc.T("UNFREEZE");
                    tip = Loc.T("Let their craft move again.");
                }
                // The callback captures the kind after the swap, so an unfreeze button sends
                // unfreeze.
                var chosen = kind;
                var button = power.Destructive
                    ? ArmedRowAction(label, PowerIcon(power.Icon), tip, () => UsePower(session, chosen, id))
                    : RowAction(label, PowerIcon(power.Icon), tip, () => UsePower(session, chosen, id));
                // A power that needs a craft is disabled, not hidden, when the player has none.
                button.Disabled = power.NeedsCraft && craft == null;
                buttons.AddChild(button);
            }
            // Names or revokes a co-host, beside the other moderation verbs.
            if (group == PowerGroup.Moderate && session.CanNameCoHosts && !row.IsSelf)
            {
                // The button flips the current co-host state.
                var name = row.IsCoHost;
                buttons.AddChild(RowAction(name ? Loc.T("REVOKE CO-HOST") : Loc.T("MAKE CO-HOST"),
                    LucideIcons.Crown, name ? Loc.T("Take the host's powers back from them.") : Loc.T("Give them the host's powers."), () =>
                    {
                        session.SetCoHost(id, !name);
                        RebuildLater();
                    }));
            }
            // Nothing available in this group right now: the heading must not outlive its rows.
            if (buttons.GetChildCount() == 0)
            {
                // The empty flow was never parented, so it is freed here.
                buttons.QueueFree();
                continue;
            }
            // The wide layout reads as two columns, GROUP | buttons, so the option name travels with
            // its own row instead of a heading hovering above a block of buttons. The narrow layout
            // keeps the heading over the stack.
            var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
            var lineLabel = UiKit.SectionLabel(Loc.T(PlayerPowers.GroupLabel(group)), false);
            // A fixed label width on the wide layout lines up the button columns of every group.
            lineLabel.CustomMinimumSize = new Vector2(
                _wide ? AppTheme.S(96f) : 0f, _wide ? AppTheme.S(36f) : 0f);
            lineLabel.VerticalAlignment = VerticalAlignment.Center;
            // The label stays at the top when the buttons beside it wrap onto more lines.
            lineLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            if (_wide)
            {
                line.AddChild(lineLabel);
                buttons.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                line.AddChild(buttons);
                drawer.AddChild(line);
            }
            else
            {
                // The narrow layout does not use the row container.
                line.QueueFree();
                drawer.AddChild(lineLabel);
                drawer.AddChild(buttons);
            }
        }
        return drawer;
    }

    /// <summary>Whether a power applies to this player right now.</summary>
    private static bool PowerAvailable(GameSession session, PlayerPower power, GameSession.PlayerRow row)
    {
        // Summoning, copying a rocket, kicking and banning never aim at yourself.
        if (row.IsSelf && power.Kind is "summon" or "copy_rocket" or "kick" or "ban")
            return false;
        // Banning needs ban rights. When there is a client, co-host rows cannot be banned.
        if (power.Kind == "ban")
            return session.CanManageBans && (session.Client == null || !row.IsCoHost);
        if (power.Kind == "copy_rocket")
        {
            // Copying depends on your own active craft, not theirs, and that craft must not be
            // under remote control.
            var craft = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
            return craft != null && !session.IsRemotelyControlled(craft);
        }
        // Teleporting is left out of story playthroughs.
        return power.Kind != "teleport_to" || !session.World.Progression.IsStory;
    }

    /// <summary>Uses a power on one player, or on everyone when no player is given; a teleport
    /// first asks where to send them.</summary>
    private void UsePower(GameSession session, string kind, string peerId)
    {
        // A teleport waits for the picker, and the power is used only once a destination is
        // chosen.
        if (kind == "teleport_to")
        {
            OpenDestinationPicker(
                peerId == null ? Loc.T("SEND EVERYONE TO") : Loc.T("SEND TO"),
                destination =>
                {
                    // A null peer id means the power goes to everyone.
                    if (peerId == null)
                        session.UsePowerOnEveryone(kind, destination);
                    else
                        session.UsePower(kind, peerId, destination);
                });
            return;
        }
        if (peerId == null)
            session.UsePowerOnEveryone(kind);
        else
            session.UsePower(kind, peerId);
        // A kick or a ban removes the row itself; everything else keeps the drawer.
        if (kind is "kick" or "ban")
            _openPowersFor = null;
        // The page is rebuilt so the buttons reflect the new state, such as freeze or co-host.
        RebuildLater();
    }
}
