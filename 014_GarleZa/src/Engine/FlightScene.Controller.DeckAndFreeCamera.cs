/*
 * Runs the flight view's deck, dev and free-camera glue. It hooks the program log into the script
 * status panel and routes body info into a deck instrument. It also gives dev tags a way to show,
 * pin, resize and reset deck windows. The free camera sets up its focus state on entry and pans or
 * zooms it in step with the world origin. SyncFreeCamera checks each update whether it may stay,
 * and the return glide runs through AdvanceFreeCameraReturn. Every change to that state ends in
 * SyncFreeCameraKeys, which keeps the top-strip key in step, and the rest builds the generator
 * switch menu and toggles the missions overlay.
 */
using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Does nothing when no toaster exists.
    /// </summary>
    private void NoticeHudAction(string text) => _toaster?.Show(text);

    private void WireFlightDeckAutomation()
    {
        // The log hooks are set only when the panel exists and at least one deck does.
        // ProgramLogShown checks the touch deck first, which means its sheet is open on the
        // "programlog" page, and otherwise asks the flight deck.
        WireTouchDeckAutomation();
        if (_scriptStatusPanel is not null && (_flightDeck is not null || _touchDeck is not null))
        {
            _scriptStatusPanel.ProgramLogRequested = ToggleProgramLog;
            _scriptStatusPanel.ProgramLogShown = () => _touchDeck is not null
                ? _touchDeck.Controller.SheetOpen && _touchDeck.Controller.CurrentPage == "programlog"
                : _flightDeck is not null && _flightDeck.Controller.IsShowing("programlog");
        }
        // The lambda captures the controller and reads the layout at call time, so switching
        // between Simple and full layout changes the answer without rewiring.
        if (_flightDeck is null || _scriptStatusPanel is null) return;
        var deck = _flightDeck.Controller;
        _scriptStatusPanel.HostedElsewhere = () => !deck.Layout.Simple;
    }

    private void ToggleProgramLog()
    {
        // The touch deck always opens the page, while the flight deck toggles the window, so a
        // second request on touch never closes it.
        if (_touchDeck is not null)
        {
            _touchDeck.Controller.OpenPage("programlog");
            return;
        }
        _flightDeck?.Controller.ToggleWindow("programlog");
    }

    /// <summary>Thirty sample log lines for the dev tag, cycling every log colour and spaced from the program's own start time.</summary>
    private static FlightProgramRunner.LogEntry[] DevSampleLog(double start)
    {
        // A non-finite start falls back to 0 so every timestamp stays finite.
        if (!double.IsFinite(start)) start = 0;
        var colours = Enum.GetValues<ProgramColor>();
        var entries = new FlightProgramRunner.LogEntry[30];
        for (var k = 0; k < entries.Length; k++)
        {
            // Entries 3, 10, 17 and 24 get the long line. The pitch runs from 90 at k=0 down to 3
            // at k=29, and the timestamps run from start to start+217.5 in 7.5 s steps. Colours
            // cycle by k modulo the enum count.
            var text = k % 7 == 3
                ? $"Step {k}: holding the gravity turn until the apoapsis climbs past the target altitude"
                : $"Step {k}: pitch {90 - k * 3} degrees";
            entries[k] = new FlightProgramRunner.LogEntry(start + k * 7.5, text, null, k % 5 == 0 ? 4 : 1, colours[k % colours.Length]);
        }
        return entries;
    }

    // True when the full (non-Simple) deck hosts the automation windows.
    private bool FlightDeckHostsAutomation => _flightDeck is not null && !_flightDeck.Controller.Layout.Simple;

    // Dev tags for the program log and the deck's custom-window editor.
    public bool DevProgAction(string action)
    {
        // These tags do not need the flight deck. "prog-log" fails unless a log handler was wired,
        // and "prog-log-sample" needs a FlightProgramRunner as the active runner. "prog-log-trace"
        // needs Reveal to return true and the instrument to be a ProgramLogInstrument.
        switch (action)
        {
            case "prog-log":
                if (_scriptStatusPanel?.ProgramLogRequested is null) return false;
                _scriptStatusPanel.OpenLog();
                return true;
            case "prog-log-sample":
                if (_scriptStatusPanel?.ActiveRunner is not FlightProgramRunner sample) return false;
                sample.MergeLog(DevSampleLog(sample.MissionStartSimTime));
                _scriptStatusPanel.OpenLog();
                return true;
            case "prog-log-trace":
                if (_flightDeck?.Controller.Reveal("programlog") != true
                    || _flightDeck.Controller.InstrumentFor("programlog") is not ProgramLogInstrument fromTrace) return false;
                fromTrace.ToggleTrace();
                return true;
        }
        // The remaining tags need the flight deck, and any unknown tag returns false.
        if (_flightDeck is null) return false;
        var deck = _flightDeck.Controller;
        switch (action)
        {
            case "prog-custom":
                deck.DevAddSampleWindow();
                return true;
            case "prog-edit":
                deck.SetEditing(true);
                return true;
            case "prog-new-window":
                deck.SetEditing(true);
                deck.DevOpenEditor(sample: false);
                return true;
            case "prog-edit-window":
                // The sample window is added before editing starts, so the editor has a window to
                // open on.
                deck.DevAddSampleWindow();
                deck.SetEditing(true);
                deck.DevOpenEditor(sample: true);
                return true;
            case "prog-paste":
                deck.DevAddSampleWindow();
                deck.SetEditing(true);
                deck.DevOpenPaste();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Each entry carries the sim time and a mission-clock stamp for the active vessel, or for null
    /// when there is none. Its tone is derived from the tint.
    /// </summary>
    private void RecordDeckEvent(string text, UiColor tint) =>
        _deckEventLog.Add(_world.SimTime, MissionClock.StampSeconds(_world, _world.HasActiveVessel ? _world.ActiveVessel : null),
            text, EventLogInstrument.ToneOf(tint));

    // Body info opens as a deck instrument while the deck is alive; otherwise the panel falls back to its own window.
    private void RouteBodyInfoToFlightDeck()
    {
        // The deck is captured when this runs. The route returns false, so the panel uses its own
        // window, when that deck is null, freed or out of the tree, or when the body instrument
        // cannot be shown or is another type.
        var deck = _flightDeck;
        BodyInfoPanel.WindowRoute = (body, system) =>
        {
            if (deck is null || !GodotObject.IsInstanceValid(deck) || !deck.IsInsideTree()) return false;
            var controller = deck.Controller;
            if (!controller.ShowInstrument("body")) return false;
            if (controller.Instrument("body") is not BodyInstrument instrument) return false;
            instrument.ShowBody(body, system, _world.HasActiveVessel ? _world.ActiveVessel.PrimaryBody : null, _world);
            return true;
        };
    }

    internal void DevShowDeckWindows(string[] ids)
    {
        if (_flightDeck is null) return;
        foreach (var raw in ids)
        {
            // Ids are trimmed, so a split list such as "a, b" still matches. The window is made
            // visible in every layout before the instrument is shown.
            var id = raw.Trim();
            _flightDeck.Controller.Layout.SetVisibleEverywhere(id, true);
            _flightDeck.Controller.ShowInstrument(id);
        }
    }

    internal void DevHideDeckWindows(string[] ids)
    {
        if (_flightDeck is null) return;
        // Only the shown flag is cleared, and the window's stored position and size are kept.
        foreach (var raw in ids) _flightDeck.Controller.Layout.SetShown(raw.Trim(), false);
    }

    internal void DevPinDeckWindow(string id, double x, double y)
    {
        if (_flightDeck is null) return;
        var layout = _flightDeck.Controller.Layout;
        // Rebuilt, not mutated: pinning is a new window state.
        var existing = layout.Window(id);
        // Anchors at the top left with the given offsets. Size, clipping and options carry over
        // from any existing window; without one, the size stays null, clipping is false and the
        // options are empty.
        layout.SetWindow(new HudWindowState
        {
            InstrumentId = id,
            Anchor = HudAnchor.TopLeft,
            OffsetX = x,
            OffsetY = y,
            Width = existing?.Width,
            Height = existing?.Height,
            ClipHeight = existing?.ClipHeight ?? false,
            Options = existing?.Options ?? HudWindowState.EmptyOptions,
        });
    }

    internal void DevResetDeck()
    {
        if (_flightDeck is null) return;
        var layout = _flightDeck.Controller.Layout;
        // After the reset the full layout is forced, so the deck never ends up in Simple mode.
        layout.ResetAll();
        layout.Simple = false;
    }

    internal void DevGripDeckWindow(string id, float dx, float dy) => _flightDeck?.Controller.DevGripDrag(id, dx, dy);
    internal void DevResizeDeckWindow(string id, double width, double height) => _flightDeck?.Controller.DevResize(id, width, height);
    /// <summary>
    /// The percent is passed straight to the layout with no range check here.
    /// </summary>
    internal void DevSetDeckScale(int percent) { if (_flightDeck is not null) _flightDeck.Controller.Layout.ScalePercent = percent; }

    // True while the free camera or its glide back to the craft holds the view.
    private bool FreeCameraHoldsView => _freeCam || _freeCamReturn.IsActive;

    /// <summary>True while the free camera is engaged.</summary>
    public bool FreeCameraActive => _freeCam;

    /// <summary>
    /// Needs a world holding the active vessel. Unavailable during an interstellar switch, for an
    /// interstellar vessel, or in the SAS calibration view.
    /// </summary>
    public bool FreeCameraAvailable =>
        _world is not null && _activeVessel is not null
        && _world.ContainsVessel(_activeVessel)
        && !InterstellarSwitchActive
        && !_world.Galaxy.IsInterstellar(_activeVessel.Id)
        && !_sasCalibrationView;

    /// <summary>Takes the camera off the craft, or gives it back.</summary>
    public void ToggleFreeCamera()
    {
        // When the camera is not engaged and unavailable, the press does nothing.
        if (_freeCam) ReturnFromFreeCamera();
        else if (FreeCameraAvailable)
        {
            // The free camera lives in the flight view, so the map closes first.
            if (_mapView.Visible) ToggleMapMode();
            EnterFreeCamera();
        }
    }

    private void EnterFreeCamera()
    {
        // The guard repeats the caller's checks. The focus folds in any free-look offset before
        // that offset is zeroed, so the view does not jump on entry.
        if (_freeCam || _mapView.Visible || !FreeCameraAvailable) return;
        var focus = _worldOriginPrecise + new Vec2D(_freeLookOffset.X, _freeLookOffset.Y);
        CancelCameraTransition(false);
        _freeLookOffset = Vector2.Zero;
        _freeCamBody = _sceneFrameBody;
        _freeCamFocus = focus;
        var state = _activeVessel.State;
        // Decides from being in space, the surface altitude and the speed whether the focus moves
        // with the craft.
        _freeCamRidesCraft = FreeCamera.RidesCraft(
            FlightSituationClassifier.IsInSpace(_world, _activeVessel),
            _activeVessel.PrimaryBody.SurfaceAltitudeAt(state.Position),
            state.Velocity.Length);
        _freeCamVessel = _activeVessel;
        // The offset is taken against the rider position, so FreeCameraFocusScene can rebuild the
        // focus as rider plus offset.
        _freeCamCraftOffset = focus - FreeCameraRiderScene();
        // The zoom at entry is what the return glide heads back to and what ViewLeftCraft compares
        // against.
        _freeCamLockedZoom = _effectiveZoom;
        _freeCamLeftCraft = false;
        _freeCam = true;
        // The origin moves to the new focus before the keys are relit.
        UpdateWorldOrigin();
        SyncFreeCameraKeys();
    }

    /// <summary>Gives the player their camera back, gliding from where the free camera stands to the craft.</summary>
    private void ReturnFromFreeCamera()
    {
        if (!_freeCam) return;
        // The offset from the craft to where the camera stands.
        var flight = FreeCameraFocusScene() - (VesselScenePositionP(_activeVessel) + FloatingRestHeaveD(_activeVessel));

        // The zoom the view ends up at when the return completes: the one the camera was taken at.
        var zoomAtHome = _freeCamLockedZoom > 0 ? _freeCamLockedZoom : _effectiveZoom;

        // Must come after the focus and offset are read, because it clears _freeCamRidesCraft and
        // _freeCamBody, which FreeCameraFocusScene depends on.
        DropFreeCamera();

        // A focus panned beyond finite range has no screen spot to come home from.
        if (double.IsFinite(flight.X) && double.IsFinite(flight.Y))
        {
            var vessel = _activeVessel.State.Position;
            // The upper bound is never below zoomAtHome, so this only lifts a zoom that sits under
            // DeepestEffectiveZoom.
            zoomAtHome = Math.Clamp(zoomAtHome, DeepestEffectiveZoom, Math.Max(5000d, zoomAtHome));
            // Turns to the radial angle only when the vessel is more than 1 unit from its primary
            // and that zoom orients the camera. Otherwise the current rotation is kept.
            var angle = vessel.LengthSquared > 1
                         && ShouldOrientCameraAtZoom(zoomAtHome)
                ? RadialCameraAngle(vessel)
                : _camera.Rotation;

            // The interactive ceiling must cover both the current zoom and the home zoom, and
            // never drops below 5000.
            _interactiveMaxZoom = Math.Max(5000d, Math.Max(_effectiveZoom, zoomAtHome));

            var viewport = _host.GetViewportRect().Size;
            _freeCamReturnOffset = flight;
            _freeCamReturnStartRotation = _camera.Rotation;
            // Shortest signed turn, chosen once here.
            _freeCamReturnTurn = Angles.WrapPi(angle - _camera.Rotation);
            // Begin gets the start and end metres per pixel (zoom 2 gives 0.5), the distance to
            // cover and the shorter viewport side. When it declines to start, rotation and zoom
            // snap straight to their end values.
            if (!_freeCamReturn.Begin(1.0 / _effectiveZoom, 1.0 / zoomAtHome,
                    flight.Length, Math.Min(viewport.X, viewport.Y)))
            {
                _camera.Rotation = angle;
                SetCameraZoom(zoomAtHome, _interactiveMaxZoom);
            }

            // The origin is refreshed whether the glide started or the view snapped.
            UpdateWorldOrigin();
        }
    }

    private void AdvanceFreeCameraReturn(double realDt)
    {
        // Without a world view there is nothing to settle, so the glide does not advance.
        if (!_freeCamReturn.IsActive || realDt <= 0 || _mapView.Visible) return; // there is no world view to settle

        // With a zero duration the progress counts as complete, at 1.
        _freeCamReturn.Advance(realDt);

        // Rotation and scale run together over the same smoothstepped progress.
        var progress = _freeCamReturn.DurationSeconds > 0
            ? _freeCamReturn.ElapsedSeconds / _freeCamReturn.DurationSeconds : 1.0;
        // Smoothstep 3p²−2p³: p=0.25 gives 0.15625 and p=0.5 gives 0.5. The turn starts and ends
        // at rest.
        var eased = progress * progress * (3 - 2 * progress);
        _camera.Rotation = (float)(_freeCamReturnStartRotation + _freeCamReturnTurn * eased);
        // The zoom is the inverse of the glide's current metres per pixel.
        SetCameraZoom(1 / _freeCamReturn.MetresPerPixel, _interactiveMaxZoom);
    }

    private void CancelFreeCameraReturn() => _freeCamReturn.Cancel();

    /// <summary>Forgets the free camera without gliding back to the craft.</summary>
    private void DropFreeCamera()
    {
        // Cancels any pending glide even when the camera is not engaged.
        CancelFreeCameraReturn();
        if (!_freeCam) return;
        _freeCam = false;
        _freeCamBody = null;
        _freeCamRidesCraft = false;
        _freeCamVessel = null;
        _freeCamLeftCraft = false;
        SyncFreeCameraKeys();
    }

    // The camera centres on this; pan and zoom keep whatever it stands over fixed on screen.
    private PreciseVec2 FreeCameraFocusScene()
    {
        // A riding focus follows the craft. Otherwise, with no body, it stays at the origin; with
        // a body, the stored focus is carried from that body's frame into the scene frame at the
        // evaluation time.
        if (_freeCamRidesCraft) return FreeCameraRiderScene() + _freeCamCraftOffset;
        return _freeCamBody is null
            ? _worldOriginPrecise
            : ReferenceFrame.PrecisePosition(_freeCamFocus, _freeCamBody, _sceneFrameBody, _world.EvalTime, _world.BodyMotion);
    }

    // Where the view is centred, measured against the active vessel's primary.
    private Vec2D ViewCentreOnPrimary() => ReferenceFrame.Position(_worldOrigin, _sceneFrameBody, _activeVessel.PrimaryBody,
        _world.EvalTime, _world.BodyMotion);

    private void PanFreeCamera(Vector2 screenDelta)
    {
        // Turns the screen drag into a scene shift, using the current rotation and zoom.
        var shift = FreeCamera.Pan(Vec2D.Zero, new Vec2D(screenDelta.X, screenDelta.Y), _camera.Rotation, _effectiveZoom);
        ShiftFreeCameraFocus(shift);
    }

    /// <summary>Adds a scene-frame shift to every quantity that reads the free camera's focus.</summary>
    private void ShiftFreeCameraFocus(Vec2D shift)
    {
        // All three move together so the focus, the ride offset and the world origin stay
        // consistent with one another.
        _freeCamFocus += shift;
        _freeCamCraftOffset += shift;
        _worldOriginPrecise += shift;
    }

    /// <summary>Zoom that keeps the world point under the pointer fixed.</summary>
    private void ZoomFreeCamera(double target, Vector2 pointerScreen)
    {
        // The shift is worked out with the old zoom and the clamped new one before SetCameraZoom
        // applies it, so the point under the pointer stays put.
        var clamped = Mathf.Clamp(target, PilotMinZoom(), _interactiveMaxZoom);
        var viewport = _host.GetViewportRect().Size;
        var shift = FreeCamera.ZoomAbout(Vec2D.Zero, new Vec2D(pointerScreen.X, pointerScreen.Y),
            new Vec2D(viewport.X, viewport.Y), _camera.Rotation, _effectiveZoom, clamped);
        ShiftFreeCameraFocus(shift);
        SetCameraZoom(clamped, _interactiveMaxZoom);
    }

    // Drops the free camera once it can no longer stay (map open, unavailable, or a ridden craft was switched away),
    // then works out where the craft sits relative to the view for the return key.
    private void SyncFreeCamera()
    {
        // && binds tighter than ||, so a vessel switch only drops the camera while it is riding a
        // craft.
        if (_freeCam && (_mapView.Visible || !FreeCameraAvailable || _freeCamRidesCraft && _activeVessel != _freeCamVessel))
            DropFreeCamera();

        if (_freeCam)
        {
            var size = _host.GetViewportRect().Size;
            var viewport = new Vec2D(size.X, size.Y);
            var craft = VesselScenePositionP(_activeVessel) + FloatingRestHeaveD(_activeVessel);
            var craftScreen = FreeCamera.ToScreen(craft - _worldOriginPrecise, viewport, _camera.Rotation, _effectiveZoom);
            // Decides from the craft's screen spot and the current zoom against the entry zoom
            // whether the view has left the craft.
            _freeCamLeftCraft = FreeCamera.ViewLeftCraft(craftScreen, viewport, _effectiveZoom, _freeCamLockedZoom);
            var fromCentre = craftScreen - viewport * 0.5;
            // A craft within 16 px of the centre counts as centred: an offset of (10, 10) is about
            // 14.1 px and gives zero bearing and distance.
            var centred = fromCentre.Length < 16;
            _freeCamCraftBearing = centred ? Vector2.Zero : new Vector2((float)fromCentre.X, (float)fromCentre.Y);
            _freeCamCraftDistance = centred ? 0 : (craft - _worldOriginPrecise).Length;
        }
        SyncFreeCameraKeys();
    }

    private void BuildFreeCameraReturnKey(Control hud)
    {
        // The find-craft key shows while the free camera is on and the map is closed, when an EVA
        // workspace is open, when the craft has left the view, or when no top-strip key exists.
        _freeCamReturnHud = new FindCraftHud
        {
            Name = "FreeCameraReturn",
            IsCraftLost = () => _freeCam && !_mapView.Visible
                && (_evaWorkspace is not null || _freeCamLeftCraft || _topStripFreeCamKey is null),
            FindRequested = ReturnFromFreeCamera,
            CraftIcon = () => _activeVessel.EffectiveMapIcon,
            IsLit = () => _freeCam,
            MatchCentrePadWidth = true,
            CraftBearing = () => _freeCamCraftBearing,
            CraftDistanceMetres = () => _freeCamCraftDistance,
            Tooltip = Loc.T("Back to your craft"),
        };
        hud.AddChild(_freeCamReturnHud);
    }

    // The free-camera and hide-interface keys, placed before the pause key.
    private void AddTopStripViewKeys(BoxContainer row, Control pause)
    {
        row.AddChild(FlightTopStrip.Separator());

        var key = NewTopKey(LucideIcons.Video, "");
        key.GlyphScale = 1.2f;
        key.Name = "FreeCameraKey";
        TouchTapHandler.Attach(key, () => { Audio.UiAudio.Instance?.PlayClick(); ToggleFreeCamera(); });
        row.AddChild(key);
        _topStripFreeCamKey = key;
        // Starting as lit makes the first sync, with the camera off, see a change and write the
        // tooltip.
        _topStripFreeCamKeyLit = true;

        var noUi = NewTopKey(LucideIcons.EyeOff, Loc.T("Hide the interface. Triple-click to bring it back"), "screenshot_mode");
        noUi.Name = "NoUiKey";
        TouchTapHandler.Attach(noUi, () => { Audio.UiAudio.Instance?.PlayClick(); SetScreenshotMode(true); });
        row.AddChild(noUi);
        _topStripNoUiKey = noUi;

        // Moves pause to the end so the new keys sit before it.
        row.MoveChild(pause, -1);
        SyncFreeCameraKeys();
    }

    // Hidden with the map; lit while the free camera is engaged, with a tooltip that says what the next press does.
    private void SyncFreeCameraKeys()
    {
        if (_topStripFreeCamKey is null) return;
        var mapClosed = !_mapView.Visible;
        // Visibility is written only when it changes.
        if (mapClosed != _topStripFreeCamKeyShown)
        {
            _topStripFreeCamKeyShown = mapClosed;
            _topStripFreeCamKey.Visible = mapClosed;
        }

        _topStripFreeCamKey.Lamp = _freeCam ? DeckAnnunciator.Lamp.Caution : DeckAnnunciator.Lamp.Off;
        _topStripFreeCamKey.GlyphColor = _freeCam ? DeckAnnunciator.ColorOf(DeckAnnunciator.Lamp.Caution) : null;
        // The tooltip is rebuilt only when the lit state flips. The binding label is null when
        // settings are missing.
        if (_freeCam == _topStripFreeCamKeyLit) return;
        _topStripFreeCamKeyLit = _freeCam;
        var freeCamSettings = Bootstrap.Instance?.Settings;
        var freeCamKey = freeCamSettings is null ? null : GameKeyMap.BindingLabelFor(freeCamSettings, "free_camera");
        _topStripFreeCamKey.TooltipText = TooltipKeys.Compose(
            _freeCam ? Loc.T("Back to your craft") : Loc.T("Free camera: drag to look around"), freeCamKey);
    }

    internal void DevFreeCamera(bool on, float dx = 0f, float dy = 0f)
    {
        // Toggles only when the requested state differs. It may stay off if the camera is
        // unavailable, so the pan runs only if it is engaged.
        if (on != _freeCam) ToggleFreeCamera();
        if (_freeCam && (dx != 0f || dy != 0f))
            PanFreeCamera(new Vector2(dx, dy));
    }

    // A tap on a switchable core opens its menu when signal is lost, or when the part has no other tap action.
    private bool TapsProbeCoreMenu(PartDef def) =>
        CommandSwitch.IsSwitchable(def) && _activeVessel.Kind == VesselKind.Player
        && (ActiveVesselHasLostSignal() || def.Winch is null && def.LaunchEscape is null && !def.ActsAsSeparator);

    private void OpenGeneratorMenu(GridPart part, PartDef def, Vector2 screenPos)
    {
        var vessel = _activeVessel;
        var id = part.InstanceId;
        var signalLost = ActiveVesselHasLostSignal();
        // With signal lost, only cores that are off get a menu.
        if (signalLost && !CommandSwitch.IsOffCore(vessel, id)) return;

        var on = GeneratorSwitch.IsOn(vessel.State, id);
        var menu = new HudActionMenu(Loc.T(def.Name), 272f, false, true);
        menu.AddDisabledNote(GeneratorStatus(vessel, part, def, on));
        // The coast tip is offered only for a running generator on an interstellar vessel.
        if (on && _world.Galaxy.IsInterstellar(vessel.Id))
        {
            var tip = CoastTip(def);
            if (tip is not null) menu.AddDisabledNote(tip);
        }

        // Blocked needs signal, so with signal lost it is false. A running generator on a blocked
        // link shows the reason instead of the switch item, while an off one can still be switched
        // on.
        var blocked = !signalLost && !CommNetwork.AcceptsPilotCommand(_world, vessel);
        if (on && blocked)
        {
            menu.AddDisabledNote(CommLinkText.Reason(CommNetwork.Query(_world, vessel)));
        }
        else
        {
            menu.AddItem(on ? Loc.T("Switch off") : Loc.T("Switch on"), () =>
            {
                Audio.UiAudio.Instance?.PlayClick();
                // Switching off the last live core goes through a confirmation. Otherwise the
                // request goes to the sim input by instance id.
                if (on && CommandSwitch.IsLastLiveCore(vessel, id))
                {
                    ConfirmLastCoreOff(id);
                    return;
                }
                _sim.Input.ToggleGeneratorInstanceId = id;
            }, true, false, true);
        }

        // Transfer and the cabin battery widget need a working command link. Transfer also needs a
        // switchable part with positive charge capacity.
        if (!signalLost && !blocked)
        {
            if (CommandSwitch.IsSwitchable(def) && def.MaxChargeKwh > 0)
            {
                menu.AddItem(Loc.T("Transfer"), () =>
                {
                    Audio.UiAudio.Instance?.PlayClick();
                    HandleBatteryTap(id);
                }, true, false, true);
            }
            AttachCabinBatteryWidget(menu, part);
        }
        OpenFlightActionMenu(menu, screenPos, id, true);
    }

    private void ConfirmLastCoreOff(string partInstanceId)
    {
        UiModal.Confirm(_hudLayer, Loc.T("Switch off the last probe core?"),
            Loc.T("The craft will answer no controls, programs included, until you tap a probe core and switch it back on."),
            Loc.T("SWITCH OFF"),
            () => { _sim.Input.ToggleGeneratorInstanceId = partInstanceId; }, true);
    }

    private static string GeneratorStatus(Vessel vessel, GridPart part, PartDef def, bool on)
    {
        // Fuel cells report, in turn: off, no fuel in reach, idle, or making power. Output at or
        // below 0.0005 kW, or NaN through the negated test, counts as idle and shows the rated kW.
        // The plural wording appears when the blueprint has more than one fuel cell.
        var cell = def.FuelCell;
        if (cell is not null)
        {
            var fuelName = cell.CustomFuel ?? Loc.T("propellant");
            if (!on) return Loc.T("Off");
            if (!ElectricSource.FuelCellHasFuel(vessel, part.InstanceId)) return Loc.F("No {0} within reach", fuelName);
            var kw = vessel.State.LastFuelCellKw;
            if (!(kw > 0.0005)) return Loc.F("Ready: up to {0} when needed", Power(cell.Kw));
            var blueprint = vessel.Blueprint;
            return blueprint is null || VesselBlueprintRuntimeInfo.Of(blueprint).FuelCells.Count <= 1
                ? Loc.F("Making {0}", Power(kw))
                : Loc.F("Fuel cells making {0}", Power(kw));
        }

        var rtg = def.Radioisotope;
        if (rtg is not null)
        {
            if (on) return Loc.F("Making {0}", Power(ElectricSource.RadioisotopeOutputKw(vessel.State, part, def)));
            // The factor is the off half-life over the normal one: 20 over 10 shows "2x slower".
            if (rtg.OffHalfLifeYears is double offHalfLife && rtg.HalfLifeYears > 0)
                return Loc.F("Off: core ages {0:0.#}x slower", offHalfLife / rtg.HalfLifeYears);
            return Loc.T("Off");
        }

        return on ? Loc.T("On") : Loc.T("Off");
    }

    // Suggests switching a radioisotope core off while coasting, when that slows its ageing.
    private static string CoastTip(PartDef def)
    {
        var rtg = def.Radioisotope;
        // Only a longer off half-life gets a tip, so an equal or shorter one returns null.
        if (rtg?.OffHalfLifeYears is double offHalfLife && rtg.HalfLifeYears > 0 && offHalfLife > rtg.HalfLifeYears)
            return Loc.F("Coasting? Switch it off: the core ages {0:0.#}x slower", offHalfLife / rtg.HalfLifeYears);
        return null;
    }

    public void DevOpenGeneratorMenu(string partInstanceId)
    {
        if (_world.HasActiveVessel
            && _activeVessel.Blueprint?.ByInstanceId(partInstanceId) is GridPart part
            && PartCatalog.Resolve(part) is PartDef def
            && GeneratorSwitch.IsSwitchable(def))
        {
            // The menu opens at the centre of the visible rect, and a non-switchable or missing
            // part only logs a warning.
            OpenGeneratorMenu(part, def, _host.GetViewport().GetVisibleRect().Size * 0.5f);
            return;
        }
        GD.PushWarning("generator-menu: no switchable generator " + partInstanceId);
    }

    public void DevToggleGenerator(string partInstanceId) => _sim.Input.ToggleGeneratorInstanceId = partInstanceId;

    private static string Power(double kw)
    {
        // 2500 gives "2.5 MW", 12.34 gives "12.3 kW", and 0.25 gives "250 W".
        if (kw >= 1000) return $"{kw / 1000:0.##} MW";
        if (kw >= 1) return $"{kw:0.#} kW";
        return $"{kw * 1000:0} W";
    }

    public void OpenMissions()
    {
        // Unpauses and marks the "goals_open" guidance step done before the overlay shows.
        _pauseOverlay.Controller.SetPaused(false);
        _guidanceOverlay?.CompleteCurrentForAction("goals_open");
        _goalsOverlay.SetVisible(true);
    }

    public void ToggleMissions()
    {
        // Closing only hides the overlay; opening goes through OpenMissions, so it also unpauses.
        if (_goalsOverlay.Visible)
        {
            _goalsOverlay.SetVisible(false);
            return;
        }
        OpenMissions();
    }
}
