/*
 * Runs the pause menu's behaviour around its page: helper rows and grids, a two-tap confirm row,
 * dialogs for renaming, reverting, relaunching, recovery and saves, cancel-key handling and the
 * pause switch itself. Rows do not rebuild the page directly; they set _rebuildQueued, and
 * TickLivePage does the same when a page's key string changes on a networked session. SetPaused
 * decides once, on opening, whether the world freezes (only without a networked session), and
 * closing reuses that choice to resume audio and the tree. Each dialog is tracked in a field and
 * checked with IsInstanceValid, so at most one of each kind is open, and closing the menu frees
 * them all.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>
/// The pause menu.
///
/// In a local game it pauses the world while it is open; on a networked session the
/// world keeps running underneath it.
/// </summary>
internal sealed partial class PauseOverlayController
{
    /// <summary>
    /// Returns at once if a rename modal is still alive. The field starts from session.MyName and
    /// falls back to Bootstrap.PlayerName when that is null, and it accepts at most 32 characters.
    /// </summary>
    void OpenRename(GameSession session)
    {
        if (_renameModal is not null && GodotObject.IsInstanceValid(_renameModal))
        {
            return;
        }

        UiModal modal = UiModal.Open(
            _buttonLayer,
            Loc.T("YOUR NAME"),
            420f);
        _renameModal = modal;
        // Clearing the field on Closed is what lets the next call open a new modal instead of
        // returning early.
        modal.Closed += () => _renameModal = null;
        Label hint = UiKit.BodyLabel(
            Loc.T("Other players see this name above your craft. It is also your name in the Community Hangar."),
            12,
            AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(hint);
        LineEdit edit = new LineEdit
        {
            Text = session.MyName ?? Bootstrap.PlayerName,
            PlaceholderText = Loc.T("Type your name"),
            MaxLength = 32,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        UiFocus.DisableFor(edit);
        // Set after UiFocus.DisableFor, so the field takes focus from a click or from the deferred
        // GrabFocus below.
        edit.FocusMode = Control.FocusModeEnum.Click;
        UiKit.ApplyLineEdit(edit, new Vector2(0f, 52f), RoomCodeGlyph);
        modal.Content.AddChild(edit);
        // Pressing Enter in the field and pressing SAVE NAME both go through this one
        // RenameActions object, so they share the same field, hint, session and modal.
        var rename = new RenameActions { owner = this, edit = edit, hint = hint, session = session, modal = modal };
        edit.TextSubmitted += rename.OnNameSubmitted;
        modal.AddAction(Loc.T("CANCEL"), modal.Close, false);
        modal.AddAction(Loc.T("SAVE NAME"), rename.SaveName, true);
        // Deferred, so the grab runs after the modal and its content have been added.
        Callable.From(edit.GrabFocus).CallDeferred();
    }

    /// <summary>
    /// Uses one column when ToggleGridColumns is 1 (compact or mobile) and wideColumns otherwise.
    /// For example, a desktop call with wideColumns 3 gives three columns, and the same call on
    /// mobile gives one.
    /// </summary>
    static GridContainer ActionGrid(Container box, int wideColumns = 2)
    {
        GridContainer grid = new GridContainer
        {
            Columns = ToggleGridColumns == 1 ? 1 : wideColumns,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8f)));
        box.AddChild(grid);
        return grid;
    }

    /// <summary>
    /// An action that needs a second tap. Idempotent actions can behave this way because
    /// the first tap is the intent and the second is the commitment.
    /// </summary>
    Button ArmedRow(string icon, string text, Action onFire)
    {
        // The lambda below captures button, so the variable has to exist before UiKit.ActionRow
        // returns the real row. armed is a separate local for each row, and it only starts fresh
        // when a rebuild creates a new row.
        Button button = null!;
        bool armed = false;
        button = UiKit.ActionRow(icon, text, () =>
        {
            UiAudio.Instance?.PlayClick();
            // The first tap only relabels the row to "Sure?"; onFire runs on the second tap.
            if (!armed)
            {
                armed = true;
                SetButtonLabel(button, Loc.T("Sure?"));
                return;
            }

            onFire();
            // After firing, the row stays disabled and reads "Done" until the queued rebuild
            // replaces it, so a third tap cannot fire again.
            SetRowEnabled(button, false);
            SetButtonLabel(button, Loc.T("Done"));
            RebuildLater();
        }, true);
        return button;
    }

    /// <summary>Queues a rebuild of the page instead of rebuilding it now.</summary>
    void RebuildLater()
    {
        // Only sets a flag, so several requests made before it is acted on lead to a single
        // rebuild.
        _rebuildQueued = true;
    }

    /// <summary>Rebuilds the page now and keeps its scroll position.</summary>
    void RebuildInPlace()
    {
        int at = _scroll.ScrollVertical;
        VScrollBar bar = _scroll.GetVScrollBar();
        // Counts as "at the end" when within 8 scaled pixels of the last scroll position. With
        // MaxValue 1200, Page 400 and a scale of 1, any at of 792 or more is true.
        bool wasAtEnd = at >= bar.MaxValue - bar.Page - AppTheme.S(8f);
        // The page is rebuilt through TextEntryKeeper.Preserve with _host rather than by calling
        // BuildContent on its own.
        TextEntryKeeper.Preserve(_host, BuildContent);
        // Restored at once, then again after layout, because the new content may not have its
        // final height yet.
        _scroll.ScrollVertical = at;
        // A page that ends at the bottom and was scrolled to the end stays pinned there as it
        // grows. Otherwise the old offset is set again once layout has settled.
        if (_pageEndsAtBottom && wasAtEnd)
        {
            Callable.From(() => ScrollToEnd(settleAgain: true)).CallDeferred();
        }
        else
        {
            Callable.From(() => SettleLayout(at)).CallDeferred();
        }
    }

    /// <summary>Scrolls to the end of the page; with settleAgain it does so once more
    /// on the next frame.</summary>
    void ScrollToEnd(bool settleAgain)
    {
        // Runs deferred, so by then the host may have left the tree or the scroll may have been
        // freed.
        if (!_host.IsInsideTree() || !GodotObject.IsInstanceValid(_scroll))
        {
            return;
        }

        _scroll.ScrollHorizontal = 0;
        _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue;
        if (settleAgain)
        {
            // The second pass, one frame later, catches height that changed after the first
            // layout. Passing false stops the chain after two calls.
            Callable.From(() => ScrollToEnd(settleAgain: false)).CallDeferred();
        }
    }

    /// <summary>Restore a scroll position once a deferred rebuild has settled to its real height.</summary>
    void SettleLayout(int scrollToPreserve)
    {
        if (!_host.IsInsideTree())
        {
            return;
        }

        // Asks both containers to lay out again before the offset is set, so it applies to the
        // settled height.
        _content.QueueSort();
        _scroll.QueueSort();
        _scroll.ScrollHorizontal = 0;
        _scroll.ScrollVertical = scrollToPreserve;
    }

    static void ClearChildren(Node parent)
    {
        foreach (Node child in parent.GetChildren())
        {
            // Removing each child before QueueFree empties the parent's child list right away,
            // while the nodes are only freed later.
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    void Rewind(double seconds)
    {
        // The sound plays even when nothing is subscribed to OnRewind.
        UiAudio.Instance?.PlayRewind();
        OnRewind?.Invoke(seconds);
    }

    static Control AddToggle(
        Container box, string text, bool value, Action<bool> onChanged, bool enabled = true)
    {
        Control toggle = UiKit.ToggleRow(text, value, onChanged);
        // enabled only takes effect when the toggle row is a BaseButton. Any other control stays
        // interactive whatever value is passed.
        if (toggle is BaseButton toggled)
        {
            toggled.Disabled = !enabled;
        }

        toggle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        toggle.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 44f));
        box.AddChild(toggle);
        return toggle;
    }

    /// <summary>
    /// Shared by ActionGrid, so toggle grids and action grids switch to one column under the same
    /// conditions.
    /// </summary>
    static int ToggleGridColumns => AppTheme.IsCompact || AppTheme.IsMobile ? 1 : 2;

    /// <summary>The rewind rows follow whether there is anything to rewind; a row is
    /// only touched when that changes.</summary>
    void UpdateRewindButtons()
    {
        // With no CanRewind handler this is false, so the row is disabled. Rows are only touched
        // when the answer differs from the one last stored.
        bool ten = CanRewind?.Invoke(10) ?? false;
        if (_rewind10 is not null && _lastCanRewind10 != ten)
        {
            SetRowEnabled(_rewind10, ten);
            _lastCanRewind10 = ten;
        }

        bool thirty = CanRewind?.Invoke(30) ?? false;
        if (_rewind30 is not null && _lastCanRewind30 != thirty)
        {
            SetRowEnabled(_rewind30, thirty);
            _lastCanRewind30 = thirty;
        }
    }

    static void SetRowEnabled(Button row, bool enabled)
    {
        row.Disabled = !enabled;
        // Enabled rows get plain white; disabled rows get a dimming colour, with separate colours
        // for light and dark mode.
        row.Modulate = enabled
            ? Colors.White
            : (AppTheme.IsLightMode ? DisabledRowModulateLight : DisabledRowModulate);
    }

    static void SetButtonLabel(Button button, string text)
    {
        // Most rows carry their words in Text; the others carry them in a Label child.
        if (button.Text.Length > 0)
        {
            // The text is compared before it is assigned, so repeating the same label does not
            // reassign it.
            if (button.Text != text)
            {
                button.Text = text;
            }

            return;
        }

        foreach (Node child in button.FindChildren("*", "Label"))
        {
            // Labels of one character or fewer are skipped. The first longer Label found gets the
            // text, and if there is none the button is left unchanged.
            if (child is not Label label || label.Text.Length <= 1)
            {
                continue; // skip one-character icon labels
            }

            if (label.Text != text)
            {
                label.Text = text;
            }

            return;
        }
    }

    FlightScene? FindFlightScene()
    {
        // Walks up from the host's parent and returns the nearest FlightScene. Callers use ?. on
        // the result, so without one their action does nothing.
        for (Node? node = _host.GetParent(); node is not null; node = node.GetParent())
        {
            if (node is FlightScene scene)
            {
                return scene;
            }
        }

        return null;
    }

    static Button AddActionRow(Container box, string icon, string text, Action onPressed, bool destructive = false)
    {
        // The click sound plays before onPressed, and destructive is passed straight to
        // UiKit.ActionRow.
        Button button = UiKit.ActionRow(icon, text, () =>
        {
            UiAudio.Instance?.PlayClick();
            onPressed();
        }, destructive);
        box.AddChild(button);
        return button;
    }

    /// <summary>Rebuilds the page and opens it at the top, or at the end for pages that
    /// end at the bottom.</summary>
    void RebuildPageAtTop()
    {
        BuildContent();
        // Scrolls to the top now and once more after deferral, since the freshly built content can
        // change height before the next frame.
        ScrollToTop();
        if (_pageEndsAtBottom)
        {
            // Pages that end at the bottom take the two-pass scroll to the end instead of staying
            // at the top.
            Callable.From(() => ScrollToEnd(settleAgain: true)).CallDeferred();
            return;
        }

        Callable.From(ScrollToTop).CallDeferred();
    }

    void ScrollToTop()
    {
        _scroll.ScrollHorizontal = 0;
        _scroll.ScrollVertical = 0;
    }
    void OpenLaunchRevert()
    {
        // The modal opens even when neither revert is allowed; it then shows only the explanation
        // and adds no action here. A null check handler counts as not allowed.
        UiModal modal = UiModal.Open(_buttonLayer, Loc.T("REVERT FLIGHT"), 560f);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Restore the entire world, including funds, research and mission progress. Changes after the chosen checkpoint will be undone."), RoomCodeFont));
        if (CanRevertToLaunch?.Invoke() ?? false)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("To launch: return to the pad with this rocket already paid for."), 12, AppTheme.TextSecondary));
            // Each action closes the modal before invoking its handler.
            modal.AddAction(Loc.T("REVERT TO LAUNCH"), () => { modal.Close(); OnRevertToLaunch?.Invoke(); }, false);
        }

        if (CanRevertToBuild?.Invoke() ?? false)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("To build: undo this launch and its cost, then edit the design."), 12, AppTheme.TextSecondary));
            modal.AddAction(Loc.T("REVERT TO BUILD"), () => { modal.Close(); OnRevertToBuild?.Invoke(); }, false);
        }
    }
    void ConfirmRelaunch()
    {
        // _restartConfirm holds either the refusal notice or the confirm dialog, so only one of
        // the two can be open.
        if (_restartConfirm is not null && GodotObject.IsInstanceValid(_restartConfirm))
        {
            return;
        }

        // Isolated missions skip both the refusal check and the lookup of another pad.
        if (!IsIsolatedMission)
        {
            string? why = RelaunchRefusal?.Invoke();
            // A non-null reason replaces the confirm with a notice that only has an OK button.
            if (why is not null)
            {
                UiModal shelf = UiModal.Open(
                    _buttonLayer, Loc.T("CANNOT RELAUNCH"), 420f, false);
                shelf.Content.AddChild(UiKit.BodyLabel(Loc.T(why), RoomCodeFont));
                shelf.AddAction(Loc.T("OK"), shelf.Close, true);
                shelf.Closed += () => _restartConfirm = null;
                _restartConfirm = shelf;
                return;
            }
        }

        // Uses the active vessel's name in upper case, or the "THIS ROCKET" text when the world is
        // null or has no active vessel.
        string name = World is not null && World.HasActiveVessel
            ? World.ActiveVessel.Name.ToUpperInvariant()
            : Loc.T("THIS ROCKET");
        string? elsewhere = IsIsolatedMission ? null : RelaunchElsewhere?.Invoke();
        // Title precedence is assignment, then isolated mission, then a plain relaunch. The body
        // follows the same order, with a separate message when RelaunchElsewhere names another
        // pad.
        _restartConfirm = UiModal.Confirm(
            _buttonLayer,
            World?.Progression.IsAssignment == true
                ? Loc.T("RESTART SPONSORED FLIGHT")
                : IsIsolatedMission
                    ? Loc.T("RESTART MISSION")
                    : Loc.F("RELAUNCH {0}?", name),
            World?.Progression.IsAssignment == true
                ? Loc.T("Begin a fresh supplied flight? This attempt is preserved for recovery. No payment is made for unfinished work.")
                : IsIsolatedMission
                    ? Loc.T("Rebuild this mission from its starting state? Progress and temporary pieces from this attempt are discarded.")
                : elsewhere is not null
                    ? Loc.F("A fresh copy of this rocket goes on the launch pad at {0}, not where this craft is. This craft and everything it did since launch are removed from the world. Other rockets stay.", elsewhere)
                    : Loc.T("A fresh copy of this rocket goes back on the pad. This craft and everything it did since launch are removed from the world. Other rockets stay."),
            IsIsolatedMission ? Loc.T("RESTART") : Loc.T("RELAUNCH"),
            () =>
            {
                // Without a FlightScene above the host, confirming does nothing.
                FindFlightScene()?.Controller.RestartFromLaunchBlueprint();
            },
            true);
        _restartConfirm.Closed += () => _restartConfirm = null;
    }

    bool OwnsRecoveryCrew(Vessel vessel)
    {
        // Without a networked session, the local player owns every crew.
        GameSession? session = Bootstrap.Session;
        if (session is null || !session.IsNetworked)
        {
            return true;
        }

        // A lone astronaut vessel is decided by that one crew id alone.
        if (vessel.State.Astronaut is { } kerbal)
        {
            return session.IsMyCrew(kerbal.CrewMemberId);
        }

        // Otherwise every crew member in every part must belong to this player. A vessel with no
        // crew at all passes.
        foreach ((string _, IReadOnlyList<CrewMember> roster) in vessel.State.CrewByPart)
        {
            for (int i = 0; i < roster.Count; i++)
            {
                if (!session.IsMyCrew(roster[i].Id))
                {
                    return false;
                }
            }
        }

        return true;
    }

    void OpenRecovery()
    {
        if (World is null || World.Vessels.Count == 0)
        {
            return;
        }

        if (_recoveryDialog is not null && GodotObject.IsInstanceValid(_recoveryDialog))
        {
            return;
        }

        Vessel vessel = World.ActiveVessel;
        // Remote control is decided by the session when one exists; without one, the vessel's own
        // Remote flag decides.
        if ((Bootstrap.Session?.IsRemotelyControlled(vessel)
                ?? vessel.Remote)
            || !OwnsRecoveryCrew(vessel)
            || !RecoveryAssessment.CanRecover(World, vessel, LaunchBodyId?.Invoke()))
        {
            return;
        }

        _recoveryDialog = RecoveryDialog.Open(
            _buttonLayer,
            World,
            vessel,
            candidate =>
            {
                // Checked again when a craft is chosen, because the world may have changed while
                // the dialog was open. ReferenceEquals rejects a craft that was replaced by
                // another object with the same id.
                if (!ReferenceEquals(World.ById(candidate.Id), candidate))
                {
                    return Loc.T("That craft is no longer in the world.");
                }

                if (!RecoveryAssessment.CanRecover(World, candidate, LaunchBodyId?.Invoke()))
                {
                    return Loc.F("The craft moved and is no longer safely settled on {0}.", Loc.T(candidate.PrimaryBody.DisplayName));
                }

                // Without an OnRecover handler, the callback returns a message instead of
                // recovering.
                return OnRecover is null
                    ? Loc.T("Recovery is unavailable in this flight.")
                    : OnRecover.Invoke(candidate);
            });
        // Cleared when the dialog leaves the tree, which lets a later call open it again.
        _recoveryDialog.TreeExited += () => _recoveryDialog = null;
    }

    /// <summary>Opens the recovery dialog through the menu's own path.</summary>
    public void DevOpenRecovery() => OpenRecovery();

    void OpenSaveDialog()
    {
        // Save and load share _savesDialog, so only one of the two can be open at a time.
        if (_savesDialog is not null && GodotObject.IsInstanceValid(_savesDialog))
        {
            return;
        }

        // Stays null when no FlightScene is found, so a later call will try again.
        _savesDialog = FindFlightScene()?.Controller.OpenSavePrompt(_buttonLayer);
    }
    void OpenLoadPicker()
    {
        if (_savesDialog is not null && GodotObject.IsInstanceValid(_savesDialog))
        {
            return;
        }

        _savesDialog = FindFlightScene()?.Controller.OpenManualSaves(_buttonLayer);
    }

    /// <summary>Driver: the load dialog.</summary>
    public void DevOpenLoadPicker() => OpenLoadPicker();

    void OpenSettings() => Select(Section.Settings);

    public void DevOpenSettings() => OpenSettings();

    public void DevOpenMisc() => Select(Section.Tools);

    public void DevOpenTeleport() => Select(Section.Teleport);

    public void DevOpenMultiplayer() => Select(Section.Players);

    /// <summary>Driver: open a page by its key.</summary>
    public void DevOpenSection(string name)
    {
        // True only for "cheats-guest", so any other name resets it.
        DevViewCheatsAsGuest = name == "cheats-guest";
        GameSession? session = Bootstrap.Session;
        // "powers" picks the first player in Players() that is not self and opens the Players page
        // directly, without Select. If every player is self, _openPowersFor keeps its old value.
        // With no session, "powers" falls to the default arm of the switch below.
        if (name == "powers" && session is not null)
        {
            foreach (GameSession.PlayerRow row in session.Players())
            {
                if (!row.IsSelf)
                {
                    _openPowersFor = row.Id;
                    break;
                }
            }

            _section = Section.Players;
            _enteredSection = true;
            RebuildPageAtTop();
            return;
        }

        // Unknown names open the Players page.
        Section target = name switch
        {
            "everyone" => Section.Everyone,
            "world" => Section.World,
            "chat" => Section.Chat,
            "tools" => Section.Tools,
            "vessels" => Section.Vessels,
            "cheats" or "cheats-guest" => Section.Cheats,
            "bans" => Section.Bans,
            "log" => Section.Log,
            _ => Section.Players
        };
        Select(target);
    }

    /// <summary>Driver: open the cheats page.</summary>
    public void DevExpandCheats() => Select(Section.Cheats);

    public void Toggle() => SetPaused(!_pausedState);

    /// <summary>While playing, a quick double press of cancel opens the menu; right after
    /// it opens, further cancel presses are swallowed for a moment.</summary>
    public void Input(InputEvent @event)
    {
        // A swipe gesture is handled first and consumes the event.
        if (SectionSwipeInput(@event))
        {
            return;
        }

        if (!@event.IsActionPressed(CancelAction))
        {
            return;
        }

        // If the tree was paused by something else while this menu is closed, cancel is ignored.
        if (!_pausedState && _host.GetTree().Paused)
        {
            return;
        }

        ulong now = Time.GetTicksMsec();
        // During the lockout that follows an emergency open, cancel presses are marked handled and
        // dropped.
        if (_pausedState && now < _escapeLockedUntilMsec)
        {
            _host.GetViewport().SetInputAsHandled();
            return;
        }

        // A second cancel within EmergencyEscapeWindowMsec of the one before opens the menu. A
        // stored time of 0 means no earlier press is counted.
        bool emergency = !_pausedState
            && _lastEscapeMsec != 0
            && now - _lastEscapeMsec <= EmergencyEscapeWindowMsec;
        // The timestamp is cleared after an emergency or while paused, so a third quick press
        // cannot chain off the second. Otherwise it records this press as the first of a possible
        // pair.
        _lastEscapeMsec = _pausedState || emergency ? 0 : now;
        if (!emergency)
        {
            return;
        }

        _host.GetViewport().SetInputAsHandled();
        if (!_pausedState)
        {
            // All modals are dismissed before the menu opens.
            UiModal.DismissAllForEscape();
            UiAudio.Instance?.PlayClick();
            SetPaused(true);
        }

        // Starts the lockout so the rapid presses that opened the menu do not close it again.
        _escapeLockedUntilMsec = now + EmergencyEscapeLockoutMsec;
    }

    public void UnhandledInput(InputEvent @event)
    {
        if (!_pausedState)
        {
            return;
        }

        Control? focus = _host.GetViewport().GuiGetFocusOwner();
        // While a text field has focus, only cancel gets through, so typing never triggers the
        // mirror or pause keys.
        bool typing = focus is LineEdit or TextEdit;
        if (typing && !@event.IsActionPressed(CancelAction))
        {
            return;
        }

        // The mirror key works only on desktop and does nothing while a modal is blocking input.
        if (AppTheme.IsDesktop && @event.IsActionPressed(MirrorAction))
        {
            if (UiModal.IsBlockingInput)
            {
                return;
            }

            _host.GetViewport().SetInputAsHandled();
            MirrorCurrentVessel();
            return;
        }

        // Either cancel or pause closes the menu.
        if (!@event.IsActionPressed(CancelAction) && !@event.IsActionPressed(PauseAction))
        {
            return;
        }

        _host.GetViewport().SetInputAsHandled();
        UiAudio.Instance?.PlayClack();
        SetPaused(false);
    }

    static void DropDialogs(Node node)
    {
        // Recurses through the whole subtree, but does not descend into a modal it frees, and
        // leaves modals that are already closing alone.
        foreach (Node child in node.GetChildren())
        {
            if (child is UiModal modal && !modal.IsClosing)
            {
                modal.QueueFree();
            }
            else
            {
                DropDialogs(child);
            }
        }
    }

    public void SetPaused(bool paused)
    {
        // When binding fails, the menu and the tree are both forced to unpaused, whatever was
        // asked for.
        if (!EnsureBound())
        {
            _pausedState = false;
            _host.GetTree().Paused = false;
            return;
        }

        _pausedState = paused;
        Node? scene = _host.GetTree().CurrentScene;
        if (scene is not null)
        {
            SwipeBack.SetScenePagesOpen(scene, paused);
        }

        if (!paused)
        {
            SwipeFinish();
        }

        // The freeze decision is made only when opening. Closing reuses the stored value, so audio
        // resumes and the tree unpauses to match what happened on open.
        if (paused)
        {
            // Only a local game stops the world; a networked session keeps running.
            GameSession? session = Bootstrap.Session;
            _worldFrozen = !(session is not null && session.IsNetworked);
        }

        if (_worldFrozen)
        {
            NonUiAudioPause.SetPaused(paused);
        }

        if (paused)
        {
            // Opening always starts on the Flight section, at the top of the page.
            _section = Section.Flight;
            _enteredSection = true;
            RebuildPageAtTop();
            UiFade.Show(_host);
            _buttonLayer.Visible = true;
            UiFade.Show(_safeMargin);
        }
        else
        {
            // Clears the lockout so the next emergency press is not swallowed.
            _escapeLockedUntilMsec = 0;
            LeaveSection(_section);
            UiFade.Hide(_host);
            UiFade.Hide(_safeMargin);
        }

        // The tree pauses only when opening a local game. Closing always unpauses it.
        _host.GetTree().Paused = paused && _worldFrozen;
        OnPausedChanged?.Invoke(paused);
        if (!paused)
        {
            // Each tracked dialog is freed and its field set to null, so the next open builds it
            // fresh. Dialogs already closing are left to finish.
            if (_settings is not null && GodotObject.IsInstanceValid(_settings))
            {
                _settings.QueueFree();
                _settings = null;
            }

            if (_flightLog is not null && GodotObject.IsInstanceValid(_flightLog))
            {
                _flightLog.QueueFree();
                _flightLog = null;
            }

            if (_savesDialog is not null && GodotObject.IsInstanceValid(_savesDialog))
            {
                _savesDialog.QueueFree();
                _savesDialog = null;
            }

            if (_screenshotInfo is not null && GodotObject.IsInstanceValid(_screenshotInfo)
                && !_screenshotInfo.IsClosing)
            {
                _screenshotInfo.QueueFree();
                _screenshotInfo = null;
            }

            if (_restoreTerrainConfirm is not null && GodotObject.IsInstanceValid(_restoreTerrainConfirm)
                && !_restoreTerrainConfirm.IsClosing)
            {
                _restoreTerrainConfirm.QueueFree();
                _restoreTerrainConfirm = null;
            }

            if (_restartConfirm is not null && GodotObject.IsInstanceValid(_restartConfirm)
                && !_restartConfirm.IsClosing)
            {
                _restartConfirm.QueueFree();
                _restartConfirm = null;
            }

            DropDialogs(_host);
            if (_renameModal is not null && GodotObject.IsInstanceValid(_renameModal)
                && !_renameModal.IsClosing)
            {
                _renameModal.QueueFree();
                _renameModal = null;
            }
        }

        // On opening, the clear-debris row is brought in line with the world: it shows progress
        // and is disabled while clearing is under way.
        if (paused && _clearDebris is not null && GodotObject.IsInstanceValid(_clearDebris))
        {
            SetButtonLabel(_clearDebris, World?.ClearDebrisInProgress == true
                ? ClearDebrisProgressLabel(World.ClearDebrisPlannedCount)
                : ClearDebrisLabel);
            SetRowEnabled(_clearDebris, World?.ClearDebrisInProgress != true);
            _clearDebrisUiRunning = World?.ClearDebrisInProgress == true;
        }
    }

    static GameSession? Shared => Bootstrap.Session;

    void TickLivePage(double delta)
    {
        // Work runs at most about every half second. Frame times of 0.3 and 0.25 reach 0.55, which
        // runs the tick and resets the counter to 0.
        _liveElapsed += delta;
        if (_liveElapsed < 0.5)
        {
            return;
        }

        _liveElapsed = 0;
        GameSession? session = Shared;
        if (session is null || !session.IsNetworked)
        {
            return;
        }

        string? key = LivePageKey(session);
        // The first key seen is stored. A later non-null key that differs queues a rebuild and
        // skips the in-place updates. A null key never causes a rebuild.
        if (_livePageKey is null)
        {
            _livePageKey = key;
        }
        else if (key is not null && key != _livePageKey)
        {
            RebuildLater();
            return;
        }

        // These refreshes update parts of the page in place, without rebuilding it.
        if (_section == Section.Players)
        {
            RefreshPlayerLines(session);
        }

        if (_section == Section.World && _worldClockLabel is not null
            && GodotObject.IsInstanceValid(_worldClockLabel))
        {
            string clock = FormatWorldTime(session.World.SimTime);
            if (_worldClockLabel.Text != clock)
            {
                _worldClockLabel.Text = clock;
            }
        }
    }

    /// <summary>
    /// Each section's key joins the values its page shows, so a change in any one of them changes
    /// the key. Sections with no arm return null and are never rebuilt by the tick.
    /// </summary>
    string? LivePageKey(GameSession session)
    {
        return _section switch
        {
            Section.Players or Section.Everyone => PlayersShapeKey(session),
            Section.Chat => session.Chat.Revision.ToString(),
            Section.Bans => session.BanListRevision + ":" + session.BanRows().Count,
            Section.Log => session.ServerLogRevision + ":" + _followLog,
            Section.World => session.World.SharedRules.AllowDrills + ":"
                + session.World.SharedRules.AllowBombs + ":"
                + session.World.SharedRules.AllowTakeover + ":"
                + session.World.SharedRules.AllowTeleport + ":"
                + session.World.SharedRules.EveryoneCoHost + ":"
                + session.World.SharedRules.DebrisLifetimeSeconds + ":"
                + session.World.SharedRules.MaxHingeSpeedRadPerSec + ":"
                + session.World.SharedRules.AllowedCheats.ToBits() + ":"
                + session.World.SharedRules.CommNetwork + ":"
                + session.IsAdmin + ":"
                + session.RoomCode + ":"
                + GarleZa.Core.Sim.WorldCensus.Of(session.World) + ":"
                + session.Players().Count,
            Section.Flight => FlightPageKey(session),
            Section.Cheats => CheatsPageKey(session),
            Section.Vessels => VesselsPageKey(session),
            _ => null
        };
    }

    static string FlightPageKey(GameSession session)
    {
        Vessel? active = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
        SessionHost? host = session.Host ?? session.HostedHere;
        // The room part of the key is "-" when there is no room code, and otherwise open,
        // reopening or closed.
        string key = session.IsAdmin + ":" + session.SpectatingPeerId + ":"
            + session.SpectatingVesselId + ":" + session.CraftLocksRevision + ":"
            + (host?.RoomCode is null
                ? "-"
                : host.RoomOpen ? "open" : host.RoomReconnecting ? "reopening" : "closed");
        // Without an active vessel the key stops at the session and room state. Otherwise the
        // vessel's id, control, protection and ownership are appended.
        if (active is null)
        {
            return key;
        }

        return key + ":" + active.Id + ":" + active.Remote + ":"
            + session.IsRemotelyControlled(active) + ":" + active.Ghost + ":"
            + active.FrozenByHost + ":" + session.IsProtected(active) + ":"
            + session.IsUnprotectedInZone(active) + ":" + session.CouldTakeOver(active)
            + ":" + session.PilotOf(active) + ":" + (session.Client?.IsMine(active.Id) ?? false);
    }
}
