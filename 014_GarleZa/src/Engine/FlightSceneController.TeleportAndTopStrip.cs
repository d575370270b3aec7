using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine.Audio;
using GarleZa.UI;
using GarleZa.UI.Hud;
using GarleZa.Persistence;
using GarleZa.Net;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{

    /// <summary>Run the pending continuation once the session is synced. It is
    /// given up when the sync fails or its deadline passes, so it cannot fire
    /// unprompted later.</summary>
    private void RunAfterSync()
    {
        // The continuation is read first and cleared before it runs, so one it queues again during
        // the call is kept and not wiped.
        var action = _afterSync;
        if (action is null) return;
        // Only an idle session that is also in step runs it. Any other state leaves it pending for
        // a later call.
        if (_session.SyncState == SyncPhase.InSync && !_session.OutOfSync)
        {
            _afterSync = null;
            action();
            return;
        }
        // The deadline is measured in real seconds, so a paused flight still gives up on a stalled
        // sync.
        if (_session.SyncState == SyncPhase.OutOfSync || RealSeconds() > _afterSyncDeadline)
        {
            // Cleared on failure too, so a sync that succeeds much later cannot fire the old
            // action.
            _afterSync = null;
            _session.Notify(Loc.T("Could not sync. Try SYNC again."));
        }
    }

    /// <summary>Seconds of real time, for watching a sync's deadline. Not the
    /// sim clock - this has to keep going when the flight is paused.</summary>
    private static double RealSeconds() => Godot.Time.GetTicksMsec() / 1000.0;

    /// <summary>Teleport to a star system chosen on the map: bring that system
    /// live into the session and move the player's craft there at the chosen spot,
    /// all without leaving flight. Multiplayer warps within the current system only.
    /// <paramref name="prebuilt"/> forwards a system the overlay has already built.
    /// Returns a rejection message, or null on success.</summary>
    public string TeleportToStarSystem(string systemId, TeleportDestination destination,
        SolarSystem? prebuilt = null)
    {
        // The server decides a networked star-system move. Without a rejection the request becomes
        // an ordinary warp through the sync-aware path.
        if (_session.IsNetworked)
            return _session.StarSystemTeleportRejection(systemId)
                   ?? TeleportActive(destination);    // same system: a plain warp

        // Switching to a different system reloads the session, so pending save
        // writes have to finish first.
        var fromId = _world.Galaxy.CurrentSystemId;
        // Only a change of system forces the flush. A same-system teleport does not reload the
        // session, so it never waits on the save.
        if (systemId != fromId && !FlushPendingSaveWrites())
            return Loc.T("The last save is still being written. Try again in a moment.");

        var message = _session.TeleportToStarSystem(systemId, destination, prebuilt);
        if (message is not null) return message;         // rejected: stay in flight

        // The current system is compared after the teleport. A change means the session was
        // replaced, and rebinding stands in for the render refresh below.
        if (_world.Galaxy.CurrentSystemId != fromId)
        {
            // The system itself changed: rebind the whole session onto the new one.
            ReloadOntoLiveSession();
            return null;
        }

        // Back to normal engine speed after the jump.
        Godot.Engine.TimeScale = 1;
        ApplyDebugTeleport();
        // Runs after ApplyDebugTeleport, which re-reads _activeVessel, so the structures see the
        // craft at its new place.
        _structures.Tick(_activeVessel);
        return null;
    }

    /// <summary>Launch from the builder onto the other star system the player
    /// picked. Solo play only; a rejection is shown as a notice.</summary>
    private void ApplyBuilderStarTeleport(BuilderHandoff.StarTeleportRequest request)
    {
        // The host may already be freed when the handoff arrives. Networked sessions cannot change
        // system from here.
        if (!GodotObject.IsInstanceValid(_host) || _session.IsNetworked) return;
        var message = TeleportToStarSystem(request.SystemId, request.Destination);
        if (message is not null)
            _session.Notify(Loc.F("Could not launch to the other star system. {0}", message));
    }

    /// <summary>Put the render state back on the active craft after a teleport
    /// changes its position.</summary>
    private void ApplyDebugTeleport()
    {
        // An EVA draft is dropped, since its placement no longer fits the moved craft.
        if (_evaWorkspace is not null) CancelEvaUnifiedDraft();
        // Step off any camera transition without restoring its earlier view.
        CancelCameraTransition(preserveMapSwitchTransition: false);
        // The vessel is refreshed before its position becomes the new origin. The camera goes to
        // zero because the scene is drawn relative to that origin.
        _activeVessel = _world.ActiveVessel;
        _worldOrigin = _activeVessel.State.Position;
        _camera.GlobalPosition = Vector2.Zero;
        ReframeSceneToActivePrimary();
        SyncRailsSprites(syncFlames: false, wallDelta: 0);
    }

    /// <summary>Set the player's craft onto the named structure's pad.
    /// Returns false if the structure is unknown or the teleport is rejected.</summary>
    public bool TeleportToStructure(string structureId)
    {
        StructureDef? structure = _world.Structures.TryById(structureId);
        // An unknown structure returns false without trying a teleport.
        return structure is not null && TeleportActive(TeleportDestination.Surface(structure.BodyId, structure.Id)) is null;
    }

    /// <summary>Teleport the active craft, syncing with the server first when that
    /// is needed. Null on success, or the rejection reason for the notice.</summary>
    public string? TeleportActive(TeleportDestination destination)
    {
        // True means the teleport was deferred until a sync. The caller sees null meaning no
        // rejection, and the retry reports its own rejection as a notice because no caller is left
        // to return it to.
        if (OfferSyncFirst(Loc.T("your craft is teleported"),
                () =>
                {
                    var note = TeleportActive(destination);
                    if (note != null) _session.Notify(note);
                })) return null;        // resumes once the sync is done
        var message = _session.Teleport(destination);
        // A client stops here and does not re-point its local scene.
        if (message != null || _session.IsClient) return message;
        Godot.Engine.TimeScale = 1;
        ApplyDebugTeleport();
        _structures.Tick(_activeVessel);
        return null;
    }

    /// <summary>Lift the active craft, syncing with the server first exactly like
    /// TeleportActive.</summary>
    public string? LiftActive(double metres)
    {
        // Same deferral rule as TeleportActive: null while waiting, and a later rejection becomes
        // a notice.
        if (OfferSyncFirst(Loc.T("your craft is moved up"),
                () =>
                {
                    var note = LiftActive(metres);
                    if (note != null) _session.Notify(note);
                })) return null;        // resumes once the sync is done
        var message = _session.LiftUp(metres);
        if (message != null || _session.IsClient) return message;
        Godot.Engine.TimeScale = 1;
        ApplyDebugTeleport();
        _structures.Tick(_activeVessel);
        return null;
    }

    private void ReturnFromBuilderTestFlight()
    {
        // Cleared before restoring, so a second call while the scene changes does nothing.
        var original = _builderTestFlight;
        if (original is null) return;
        _builderTestFlight = null;
        _sim.TimeWarp.DropToRealTime();
        original.Restore();
        // SceneTree.Paused outlives a scene change, so it is lifted first or the builder would
        // open paused.
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host, "res://scenes/builder.tscn", original.Craft.Blueprint.Name);
    }

    private void BuildFlightTopStrip(Control hud)
    {
        var topStrip = new FlightTopStrip();
        _topStrip = topStrip;
        // The strip is the desktop HUD's top bar too.
        _desktopTopBar = topStrip;
        topStrip.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        hud.AddChild(topStrip);

        // MAP opens the map view, SAVE writes a game, LOAD picks one back, HUD
        // lists the windows.
        var mapKey = new DeckAnnunciator { Text = Loc.T("MAP"), InkWhenOff = true };
        _topStripMapKey = mapKey;
        _desktopMapButton = mapKey;
        TouchTapHandler.Attach(mapKey, ToggleMapMode);
        topStrip.Left.AddChild(mapKey);
        topStrip.Left.AddChild(FlightTopStrip.Separator());
        var saveKey = new DeckKey { Text = Loc.T("SAVE") };
        TouchTapHandler.Attach(saveKey, () => OpenSavePrompt());
        topStrip.Left.AddChild(saveKey);
        var loadKey = new DeckKey { Text = Loc.T("LOAD") };
        TouchTapHandler.Attach(loadKey, () => OpenManualSaves());
        topStrip.Left.AddChild(loadKey);
        topStrip.Left.AddChild(FlightTopStrip.Separator());
        var hudKey = new DeckAnnunciator
        {
            Text = Loc.T("HUD"), InkWhenOff = true,
            DropCaret = _flightDeck is not null
        };
        _topStripHudKey = hudKey;
        TouchTapHandler.Attach(hudKey, PressHudKey);
        topStrip.Left.AddChild(hudKey);
        RefreshTopStripHints(mapKey, saveKey, loadKey, hudKey);
        topStrip.CompactHintKeys.AddRange([mapKey, saveKey, loadKey, hudKey]);

        // The warp readout moves to the strip's centre.
        _warpHud.GetParent()?.RemoveChild(_warpHud);
        topStrip.Centre.AddChild(_warpHud);
        topStrip.Centre.AddChild(FlightTopStrip.Separator());

        // The shared warp clock beside it.
        _topStripClock = new DeckStripClock { World = _world };
        topStrip.Centre.AddChild(_topStripClock);

        // The list of HUD windows, opened from the HUD key.
        if (_flightDeck is not null)
        {
            // A slot of 0 or below, or no loaded settings, gets an empty hotkey label.
            _hudWindowsMenu = new HudWindowsMenu
            {
                Deck = _flightDeck.Controller,
                HotkeyLabel = static slot => slot > 0 && Bootstrap.Instance?.Settings is { } settings
                    ? GameKeyMap.BindingLabelFor(settings, GameKeyMap.HudWindowAction(slot)) ?? ""
                    : "",
                ShowActions = true,
                AlignStart = true,
                ArrangeHint = () => Bootstrap.Instance?.Settings is { } settings
                    ? GameKeyMap.BindingLabelFor(settings, "hud_arrange") ?? ""
                    : "",
            };
            hud.AddChild(_hudWindowsMenu);
            // The deck's own menu toggle goes through the same path as the HUD key, so both play
            // the click and anchor to the key.
            _flightDeck.Controller.ToggleMenu = ToggleHudWindowsMenu;
        }
    }

    /// <summary>HUD key: leave arranging if that is what is happening; otherwise
    /// open or close the list of windows.</summary>
    private void PressHudKey()
    {
        if (_flightDeck is null) return;
        // Arranging takes priority, so one press while editing only ends editing.
        if (_flightDeck.Controller.Editing)
            _flightDeck.Controller.SetEditing(false);
        else
            ToggleHudWindowsMenu();
    }

    /// <summary>Open or close the list of HUD windows, anchored to the HUD key.</summary>
    private void ToggleHudWindowsMenu()
    {
        if (_hudWindowsMenu is null || _topStripHudKey is null) return;
        UiAudio.Instance?.PlayClick();
        _hudWindowsMenu.Toggle(_topStripHudKey);
    }

    /// <summary>Dev entry point: opens the list of HUD windows if it is closed.</summary>
    public void DevOpenHudWindowsMenu()
    {
        // This only opens and never closes a list that is already open.
        if (_hudWindowsMenu is { IsOpen: false }) ToggleHudWindowsMenu();
    }

    private static void RefreshTopStripHints(DeckKey map, DeckKey save, DeckKey load, DeckKey hud)
    {
        (DeckKey Key, string Label, string Action)[] keys =
        [
            (map, Loc.T("Toggle map"), "map_toggle"),
            (save, Loc.T("Save game"), ActSaveOpen),
            (load, Loc.T("Load a save"), ActLoadOpen),
            (hud, Loc.T("HUD windows"), "hud_edit"),
        ];
        foreach (var (key, label, action) in keys)
        {
            // A missing binding or no settings gives an empty hint, not a null.
            var hint = Bootstrap.Instance?.Settings is { } settings
                ? GameKeyMap.BindingLabelFor(settings, action) ?? ""
                : "";
            key.Hint = hint;
            key.TooltipText = TooltipKeys.Compose(label, hint);
        }
    }

    /// <summary>A top-strip key: the bare glyph, with a tooltip naming its
    /// binding, sized for a finger on mobile.</summary>
    private static DeckIconKey NewTopKey(string glyph, string tooltip = "", string? action = null)
    {
        var key = new DeckIconKey
        {
            Glyph = glyph,
        };
        // With no tooltip text, no tooltip is set even when an action is given.
        if (tooltip.Length > 0)
            key.TooltipText = TooltipKeys.Compose(tooltip, action is { } a
                ? Bootstrap.Instance?.Settings is { } settings
                    ? GameKeyMap.BindingLabelFor(settings, a) : null : null);
        SizeTopKey(key);
        return key;
    }

    /// <summary>A strip key's floor, so a phone-sized finger has a target.</summary>
    private static void SizeTopKey(DeckIconKey key) =>
        key.CustomMinimumSize = AppTheme.IsMobile ? AppTheme.Size(48f, 48f) : Vector2.Zero;

    private void SyncTopStrip()
    {
        // This runs before the strip check, so the fuel group stays in sync even with no strip.
        SyncFuelHudWithResourcesWindow();
        // Nothing more to sync without the strip.
        if (_topStrip is null) return;
        if (_topStripMapKey is not null)
            _topStripMapKey.State = _mapView.Visible
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        if (_topStripHudKey is not null)
        {
            var editing = _flightDeck?.Controller.Editing ?? false;
            _topStripHudKey.State = editing || (_hudWindowsMenu?.IsOpen ?? false)
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
            // No hint while the active vessel is an astronaut.
            var rocketeer = _activeVessel?.Kind == VesselKind.Astronaut;
            // The tooltip is rebuilt only when editing or the astronaut state changes, not every
            // frame.
            if (editing != _topStripHudKeyEditing || rocketeer != _topStripHudKey.HintSuppressed)
            {
                _topStripHudKeyEditing = editing;
                _topStripHudKey.HintSuppressed = rocketeer;
                var hint = !rocketeer && Bootstrap.Instance?.Settings is { } settings
                    ? GameKeyMap.BindingLabelFor(settings, "hud_edit") ?? ""
                    : "";
                _topStripHudKey.TooltipText = TooltipKeys.Compose(
                    editing ? Loc.T("Done arranging") : Loc.T("HUD windows"), hint);
            }
        }
    }

    /// <summary>Keep the fuel group's limits in step with the deck, and hide it
    /// while the FLIGHT RESOURCES window is shown on the desktop HUD.</summary>
    private void SyncFuelHudWithResourcesWindow()
    {
        if (_fuelHud is null || _flightDeck is null) return;
        // Checked every frame: the deck's column can move or resize at any time.
        _fuelHud.TopLimitPx = FlightDeckColumnTop();
        // The strip's left keys stand clear of the fuel readout.
        if (AppTheme.UseDesktopFlightHud)
            _controls?.Controller.SetDeckStripLeftReserve(_fuelHud.IsVisibleInTree()
                ? _fuelHud.GetGlobalRect().End.X + AppTheme.Deck.S(6) : 0);

        // Yield to the FLIGHT RESOURCES window only while that window is shown.
        var yield = AppTheme.UseDesktopFlightHud && _flightDeck.Controller.IsShown("resources");
        // Only a change of state goes further. Leaving yield re-enables processing but does not
        // set Visible here.
        if (yield == _fuelHudYielded) return;
        _fuelHudYielded = yield;
        _fuelHud.ProcessMode = yield ? Node.ProcessModeEnum.Disabled : Node.ProcessModeEnum.Inherit;
        if (yield) _fuelHud.Visible = false;
    }

    /// <summary>Keyboard shortcuts for the top strip's SAVE and LOAD; ignored while
    /// a modal blocks input or a text field has the keyboard.</summary>
    private bool HandleTopStripHotkeys(InputEvent @event)
    {
        if (_topStrip is null || UiModal.IsBlockingInput || TextInputHasKeyboardFocus()) return false;
        // True marks the event as used.
        if (@event.IsActionPressed(ActSaveOpen))
        {
            OpenSavePrompt();
            return true;
        }
        if (@event.IsActionPressed(ActLoadOpen))
        {
            OpenManualSaves();
            return true;
        }
        return false;
    }

    /// <summary>Inset the strip clear of the safe area and re-size its icon keys.</summary>
    private void RefreshTopStripLayout()
    {
        if (_topStrip is null) return;
        // The row keeps its keys clear of the safe-area insets on both edges.
        var insets = UiSafeArea.InsetsPx();
        // The larger inset is used on both sides, so insets of 0 and 44 give 44 on each.
        _topStrip.EdgeInset = Mathf.Max(insets.Left, insets.Right);
        // Null entries and keys that are not icon keys fail the type test and keep their size.
        foreach (var key in new BaseButton[]
                 {
                     _pauseButton, _chatButton, _connectionButton, _scriptStatusButton,
                     _mapFilterButton, _mapGravityButton, _mapStarIndexButton, _stationButton,
                     _navCancelButton, _maneuverInfoButton, _manualNavButton, _missionsButton,
                 })
            if (key is DeckIconKey iconKey) SizeTopKey(iconKey);
    }

    /// <summary>Dev-console entry point for tests and automations: toggles
    /// arranging the HUD windows.</summary>
    public void DevToggleHudEdit() => _flightDeck?.Controller.ToggleEditing();

    private float TopStripBottomPx()
    {
        var strip = _topStrip;
        // A hidden or absent strip covers nothing.
        if (strip is null || !strip.Visible) return 0f;
        // The strip hugs its tallest key.
        return strip.GetCombinedMinimumSize().Y;
    }

    public Func<Rect2>? MobileHudBounds { get; set; }

    public Func<Rect2>? MobileHudReadoutBounds { get; set; }

    private void CollectTouchSheetControls(List<Rect2> into)
    {
        _controls?.Controller.CollectOccupiedRects(into);
        AddVisibleRect(into, _warpHud);
        if (_touchDeck is not null) AddRect(into, _touchDeck.Controller.HandleTabRect);
        AddVisibleRect(into, _fuelHud);
        AddRect(into, _astronautHud?.PanelGlobalRect);
        AddRect(into, _findCraftHud?.ButtonGlobalRect);
    }

    /// <summary>The phone's touch sheet for the HUD windows, opened from a handle
    /// tab. Mobile only.</summary>
    private void BuildTouchDeck(Control hud)
    {
        if (!AppTheme.IsMobile) return;

        DeckContextPanel.SheetControls = CollectTouchSheetControls;
        _host.TreeExiting += () =>
        {
            // The shared hook is cleared only if it still points here. Another controller may have
            // set its own since.
            if (DeckContextPanel.SheetControls == (Action<List<Rect2>>)CollectTouchSheetControls)
                DeckContextPanel.SheetControls = null;
        };

        var settings = Bootstrap.Instance?.Settings;
        _touchDeck = new HudPageSheet();
        var deck = _touchDeck.Controller;
        // Without settings, a fresh touch layout is used, and nothing is read from saves.
        deck.Layout = settings?.Hud.Touch ?? new HudLayout(touch: true);
        deck.Services = new HudServices
        {
            World = _world,
            ManualNavigation = _manualNavigation,
            EventLog = _deckEventLog,
            OpenReadoutSettings = () => ReadoutSettingsDialog.Open(_hudLayer,
                _world.HasActiveVessel
                    ? FlightSituationClassifier.For(_world, _world.ActiveVessel)
                    : (FlightSituation?)null),
            OpenMap = () => { if (!_mapView.Visible) ToggleMapMode(); },
            MapOpen = () => _mapView.Visible,
            ClearNavTarget = ClearNavTarget,
            RunAction = RunHudAction,
            ProgramHasSignal = name => _scriptStatusPanel?.HasSignal(name) ?? false,
            TimeWarp = () => _sim.TimeWarp,
            Automation = () => _scriptStatusPanel,
            ModalHost = () => _hudLayer,
            ColonyPlayerKey = ColonyPlayerKey,
            BuildRocketAtColony = BuildRocketAtColony,
            RefuelAtColony = RefuelAtColony,
            SetColonySharing = SetColonySharing,
            PlayerNameOfKey = PlayerNameOfKey,
            ColonySharingLocked = () => _session.ColonySharingLocked,
            ColonySharingWait = () => _session.ColonySharingWaitSeconds,
            Deposits = _depositReadout,
        };
        deck.OnScreen.Add("flight");
        deck.Region = TouchSheetRegion;
        // The telemetry readout learns how far the sheet covers it.
        deck.ReadoutCovered = covered => _telemetry?.SetReadoutCover(covered);
        deck.ReadoutRowBottoms = into =>
        {
            // The list is cleared first, so it holds only this frame's rows.
            into.Clear();
            _telemetry?.CollectReadoutRowBottoms(into);
        };
        deck.Opening = () => _touchSasMenu?.Close();
        deck.Save = () => Bootstrap.Instance?.SaveSettings();
        deck.Toast = text => _alertStack?.Push("touch-deck", text, AppTheme.TextOnArtwork, 3f);
        hud.AddChild(_touchDeck);

        // A navigation target chosen on the map is shown on the sheet.
        NavigationUiRequests.TargetChosen += ShowTouchNavigation;
        // The static event would otherwise keep this controller alive and keep calling it after
        // the scene exits.
        _host.TreeExiting += () => NavigationUiRequests.TargetChosen -= ShowTouchNavigation;

        SuppressFloatingTargetCard(true);
        // The sheet's cards join the instrument column.
        if (_mobileInstrumentRow is not null)
            _mobileInstrumentRow.SizeFlagsVertical = Control.SizeFlags.Fill;
        _mobileInstrumentColumn?.AddChild(deck.Cards);
    }

    /// <summary>The touch sheet's region: left of the centre controls when the
    /// columns split and there is room; otherwise from the left safe edge across
    /// to the instruments.</summary>
    private HudSheetRegion TouchSheetRegion()
    {
        var window = AppTheme.ViewportSize;
        var insets = UiSafeArea.InsetsPx();
        var gap = AppTheme.S(8f);
        var slop = AppTheme.S(TouchTapSlopPx);
        var reach = insets.Left + slop;
        var top = InstrumentBlockBottom() + gap;
        // Side-by-side needs both a band at least MinBandWidth wide and room for the handle past
        // the astronaut's column. Otherwise a split layout falls through to the last case.
        if (FlightHudRail.SplitColumns)
        {
            // Up to the centre cluster or the bottom-centre cards, whichever is
            // further left.
            var mapLeft = window.X * 0.5f - FlightControls.ShownCentreClusterHalfWidthPx()
                          - slop;
            // BottomCentreLeft returns float.MaxValue when no card reaches down, which leaves
            // mapLeft unchanged.
            mapLeft = Mathf.Min(mapLeft, BottomCentreLeft(
                window.Y - FlightControls.BottomEdgeInsetPx()) - slop);
            // Past the astronaut's column, where it is shown.
            var columnRight = _astronautHud?.ColumnRect is { Size.X: > 0f } col
                ? col.End.X + slop : reach;
            if (mapLeft - reach >= AppTheme.Deck.S(MinBandWidth)
                && mapLeft - columnRight >= (_touchDeck?.Controller.HandleWidth ?? 0f))
                return new HudSheetRegion(reach, mapLeft, window.Y
                        - FlightControls.BottomEdgeInsetPx(), top, HandleAtRight: true,
                    KeepClearY: 0, ClosedHandleBottom: 0, DropDown: false);
        }
        // Unsplit, the minimum centre sits above mid-screen. The split fallback below puts it
        // below mid-screen.
        if (!FlightHudRail.SplitColumns)
        {
            // Across the full width down to the centre controls.
            var bottom = window.Y - FlightControls.CentralControlTopClearancePx(FlightControls.RcsPadShown)
                         - gap;
            return new HudSheetRegion(reach, window.X - FlightHudRail.InstrumentRightInsetPx(), bottom,
                top, HandleAtRight: false,
                KeepClearY: window.Y * 0.5f
                    - AppTheme.S(KeepClearBelowCentre), 0, DropDown: true);
        }
        var floorY = window.Y - FlightControls.CentreBlockTopClearancePx(FlightControls.RcsPadShown) - gap;
        var sheetBottomLimit = 0f;
        var handleWidth = _touchDeck?.Controller.HandleWidth ?? 0f;
        var sheetMapLeft = window.X * 0.5f - FlightControls.ShownCentreClusterHalfWidthPx();
        // The astronaut's column down the left edge, under the handle.
        var columnOnLeft = _astronautHud?.ColumnRect is { Size.Y: > 0f } column
                           && column.Position.X < reach + handleWidth + slop;
        var right = window.X - (columnOnLeft && _activeVessel?.Kind == VesselKind.Astronaut
            ? FlightHudRail.ActionColumnInsetPx()
            : FlightHudRail.InstrumentRightInsetPx());
        var centreLow = FlightControls.CentreBlockTopClearancePx(FlightControls.RcsPadShown)
                        <= FlightControls.CentralControlBaseClearancePx() + 0.5f;
        if (columnOnLeft)
        {
            var clusterRight = window.X * 0.5f + FlightControls.ShownCentreClusterHalfWidthPx();
            // The sheet may reach lower only when the centre cluster plus the handle fits left of
            // the right edge.
            if (centreLow && clusterRight + slop + handleWidth <= right)
                sheetBottomLimit = window.Y - FlightControls.CentralControlBottomInsetPx();
        }
        else if (reach + handleWidth + slop <= sheetMapLeft && centreLow)
        {
            sheetBottomLimit = window.Y - FlightControls.CentralControlBottomInsetPx();
            // Stay above the fuel group where it sits under the handle.
            if (_fuelHud is { } strip && strip.IsVisibleInTree()
                                      && strip.GetGlobalRect() is { Size.Y: > 0f } stripRect
                                      && stripRect.Position.X < reach + handleWidth)
            {
                sheetBottomLimit = Mathf.Min(sheetBottomLimit, stripRect.Position.Y - gap);
                // If the fuel group would push the limit above the floor, the limit is dropped
                // back to 0, the same as no limit.
                if (sheetBottomLimit < floorY)
                    sheetBottomLimit = 0f;
            }
        }
        return new HudSheetRegion(reach, right, floorY, top, HandleAtRight: columnOnLeft,
            KeepClearY: window.Y * 0.5f
                + AppTheme.S(KeepClearBelowCentre), ClosedHandleBottom: sheetBottomLimit,
            DropDown: false);
    }

    /// <summary>The touch deck hosts the automation panel, so the panel does not
    /// show itself elsewhere.</summary>
    private void WireTouchDeckAutomation()
    {
        if (_touchDeck is null || _scriptStatusPanel is null) return;
        // Once the touch deck exists, the panel always reports that it is hosted elsewhere.
        _scriptStatusPanel.HostedElsewhere = () => true;
    }

    /// <summary>The leftmost edge of the bottom-centre cards that reach near
    /// <paramref name="line"/>; float.MaxValue when none does.</summary>
    private float BottomCentreLeft(float line)
    {
        var left = float.MaxValue;
        // Cards reaching within 120 px above the line count.
        var reach = line - AppTheme.S(120f);
        LeftOf(_findCraftHud?.ButtonGlobalRect, reach, ref left);
        LeftOf(_controlRequestHud?.PanelGlobalRect, reach, ref left);
        LeftOf(_failureMenu?.FoldedGlobalRect, reach, ref left);
        return left;
    }

    private static void LeftOf(Rect2? rect, float reach, ref float left)
    {
        // Zero-width rects are hidden cards and never move the edge.
        if (rect is { Size.X: > 0f } active && active.End.Y > reach)
            left = Mathf.Min(left, active.Position.X);
    }
}
