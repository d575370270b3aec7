using Godot;
using System;
using System.Runtime.CompilerServices;
using GC = Godot.Collections;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Physics;
using GarleZa.Core.Rocket;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using static GarleZa.Loc;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.UI.Hud;
using System.Threading.Tasks;
using MG = GarleZa.Core.Maths;
using GridPart = GarleZa.Core.Rocket.Blueprint.GridPart;
using GridBlueprint = GarleZa.Core.Rocket.Blueprint.GridBlueprint;
using static GarleZa.UI.AppTheme;
namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    /// <summary>
    /// Lowest screen Y of the instrument cluster. It never returns less than the safe-area top plus
    /// one tap slop, even when no plate, compass, heat or target is found.
    /// </summary>
    private float InstrumentBlockBottom()
    {
        float bottom = UiSafeArea.TopPx() + S(TouchTapSlopPx);
        // The reported HUD bounds win over the readout rect. With neither, the safe-area floor
        // stands.
        Rect2? plate = MobileHudBounds?.Invoke() ?? _telemetry?.ReadoutGlobalRect();
        if (plate is Rect2 p) bottom = Mathf.Max(bottom, p.End.Y);
        if (_headingCompass is { } compass && compass.IsVisibleInTree())
            bottom = Mathf.Max(bottom, compass.GetGlobalRect().End.Y);
        // A heat stack with no minimum height has nothing staged, so its rect is ignored even
        // while it is in the tree.
        if (_heatWarnings is { } heat && heat.IsVisibleInTree()
            && heat.GetCombinedMinimumSize().Y > 0f)
            bottom = Mathf.Max(bottom, heat.GetGlobalRect().End.Y);
        // The target counts here only in portrait, under the plate. The landscape under-plate card
        // is added in TouchBottomControlsTopLimit.
        if (!_touchTargetInRow && !FlightHudRail.SplitColumns
            && _targetPanel is { Visible: true } target && target.IsVisibleInTree())
            bottom = Mathf.Max(bottom, target.GetGlobalRect().End.Y);
        return bottom;
    }

    /// <summary>The instrument block's rect: the HUD bounds merged with the
    /// docked handle tab and the visible mini cards.</summary>
    private Rect2? TouchInstrumentBlockRect()
    {
        if (_touchDeck == null) return null;
        Rect2? r = MobileHudBounds?.Invoke() ?? _telemetry?.ReadoutGlobalRect();
        if (_touchDeck.Controller.HandleDocked)
        {
            var tab = _touchDeck.Controller.HandleTabRect;
            if (tab.HasArea()) r = r is Rect2 o ? o.Merge(tab) : tab;
        }
        if (_touchDeck.Controller.Cards.IsVisibleInTree())
        {
            var g = _touchDeck.Controller.Cards.GetGlobalRect();
            r = r is Rect2 q ? q.Merge(g) : g;
        }
        return r;
    }

    /// <summary>
    /// With no plate, compass host or row, the fallback is beside in landscape and stacked in
    /// portrait.
    /// </summary>
    private bool TouchCompassBeside(bool landscape)
    {
        if (_telemetry?.ReadoutGlobalRect() is not Rect2 plate
            || _telemetry.CompassHost is not Control compass
            || _mobileInstrumentRow == null) return landscape;
        var gap = S(8f);
        float w = compass.GetCombinedMinimumSize().X;
        // Portrait example at scale 1: plate ending at 300 plus an 8 gap plus a 120-wide compass
        // needs a row end of at least 428.
        if (!landscape) return plate.End.X + gap + w <= InstrumentRowEnd();

        // Landscape: beside the plate wins when the compass still clears the
        // time-warp column, or when plate, compass and warp fit the top row.
        var warp = _warpHud;
        // Without a visible warp column there is nothing to collide with, so the compass always
        // goes beside.
        if (warp == null || !warp.IsVisibleInTree()) return true;
        if (plate.End.X + gap + w <= warp.TouchCentredLeftPx - gap) return true;
        float widest = AppTheme.ViewportSize.X
                       - ((_pauseButtonHost as FlightHudRail)?.TopRowReservePx() ?? 0f);
        // The widest usable row excludes the rail's top-row reserve. Plate, compass and warp each
        // need a trailing gap.
        return plate.End.X + gap + w + gap + warp.GetCombinedMinimumSize().X + gap <= widest;
    }

    /// <summary>Touch phone chrome: instruments, target panel, warp-rail width floor, SAS menu.</summary>
    private void SyncTouchInstrumentBlock()
    {
        if (_mobileInstrumentHost == null || _mobileInstrumentRow == null
            || _mobileInstrumentColumn == null || _telemetry == null) return;
        bool landscape = FlightHudRail.SplitColumns;
        bool beside = TouchCompassBeside(landscape);
        // The compass is only re-placed when the decision flips, not on every sync.
        if (beside != _telemetry.CompassBeside)
            _telemetry.PlaceCompass(_mobileInstrumentRow, beside);
        // Portrait releases any side limits set while in landscape.
        if (!landscape) _alertStack?.KeepClearSides(0f, 0f);

        // Secondary rail head: the readout's edge, or the beside-plate
        // compass's edge when it is shown.
        if (landscape && _warpHud != null)
        {
            float gap = S(8f);
            float h = 0f;
            if (_telemetry.ReadoutGlobalRect() is Rect2 rd)
            {
                // Example: readout ending at 400 with an 8 gap gives 408. A beside compass 120
                // wide makes it max(536, compass end + 8).
                h = rd.End.X + gap;
                if (_telemetry.CompassBeside && _telemetry.CompassHost is { } comp
                    && comp.IsVisibleInTree())
                    h = Mathf.Max(h + comp.GetCombinedMinimumSize().X + gap,
                        comp.GetGlobalRect().End.X + gap);
            }
            _warpHud.TouchMinLeftPx = h;
            // The alert keeps clear of the instrument bounds only while they
            // reach below the top strip (or when no HUD bounds are reported).
            var lineBound = MobileHudBounds?.Invoke()
                ?? _telemetry.ReadoutGlobalRect();
            var stripBottom = FlightHudRail.TopRowBottomPx() + S(50.0);
            // Zero means no left limit. Otherwise the alert starts two tap slops right of the HUD
            // bounds.
            float lower = lineBound is Rect2 lb && (MobileHudBounds == null || lb.End.Y > stripBottom)
                ? lb.End.X + S(TouchTapSlopPx) * 2f : 0f;
            // A SAS menu on the right half limits the alert from the right;
            // one on the left pushes its left edge.
            float upper = 0f;
            if (_touchSasMenu is { Visible: true } mnu)
            {
                var mr = mnu.GetGlobalRect();
                // The menu's centre decides which side it limits. Exactly half-width counts as the
                // right rail.
                if (mr.GetCenter().X >= AppTheme.ViewportSize.X * 0.5f)
                    upper = mr.Position.X - gap; // right rail
                else
                    lower = Mathf.Max(lower, mr.End.X + gap); // side sheet
            }
            _alertStack?.KeepClearSides(lower, upper);
            ((_pauseButtonHost as FlightHudRail))?.SetTopBandLimit(
                _warpHud.IsVisibleInTree() ? _warpHud.GetGlobalRect().End.X : 0f);
        }

        // Target: beside the plate in portrait when it fits, under the plate
        // in landscape when it reaches the craft, else parked in the host.
        if (_targetPanelHost != null)
        {
            bool besidePlate = !landscape && TargetFitsBesidePlate();
            bool under = landscape && TargetReachesCraft();
            // Placement is recomputed only when one of its inputs changes, or when the host has no
            // parent yet.
            if (besidePlate != _touchTargetInRow || under != _touchTargetUnderPlate
                || landscape != _touchTargetLandscape
                || _targetPanelHost.GetParent() == null)
            {
                _touchTargetInRow = besidePlate;
                _touchTargetUnderPlate = under;
                _touchTargetLandscape = landscape;
                // Row when the card fits beside the plate; column in portrait or under the plate;
                // otherwise the landscape host.
                Control want = besidePlate ? _mobileInstrumentRow
                    : (!landscape || under ? _mobileInstrumentColumn
                    : _mobileInstrumentHost);
                if (_targetPanelHost.GetParent() != want)
                    _targetPanelHost.Reparent(want, false);
                // In the column, the target sits right after the instrument row.
                if (!besidePlate && (!landscape || under))
                    want.MoveChild(_targetPanelHost, _mobileInstrumentRow.GetIndex() + 1);
                // Size flags are only set on a placement change, so a landscape host keeps the
                // flags from PlaceLandscapeTargetHost.
                if (landscape) PlaceLandscapeTargetHost();
                else _targetPanelHost.SizeFlagsHorizontal = besidePlate
                    ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ShrinkBegin;
            }
        }
        // Portrait rail bottom: below the HUD bounds, docked tab, target,
        // mini cards and any open sheet.
        float rail = 0f;
        // In landscape the rail stays 0, which releases the flight-rail limit on the alert stack.
        if (!landscape)
        {
            if (MobileHudBounds?.Invoke() is Rect2 bp) rail = bp.End.Y;
            if (_touchDeck.Controller.HandleDocked)
            {
                var tab = _touchDeck.Controller.HandleTabRect;
                if (tab.HasArea()) rail = Mathf.Max(rail, tab.End.Y);
            }
            if (!_touchTargetInRow && _targetPanel is { Visible: true } tgt
                && tgt.IsVisibleInTree())
                rail = Mathf.Max(rail, tgt.GetGlobalRect().End.Y);
            if (_touchDeck.Controller.Cards is { } dc && dc.IsVisibleInTree())
                rail = Mathf.Max(rail, dc.GetGlobalRect().End.Y);
            if (_touchDeck.Controller.SheetRect is Rect2 sr)
            {
                // Rounded up to the next toast lane below the sheet.
                float lane = S(ToastLaneStep);
                // Example: lane 40 and sheet bottom 530 gives ceil(13.25) = 14 lanes, so 560.
                rail = Mathf.Max(rail, Mathf.Ceil(sr.End.Y / lane) * lane);
            }
        }
        if (_touchSasMenu is { Visible: true } sas && !landscape)
            rail = Mathf.Max(rail, sas.GetGlobalRect().End.Y);
        _alertStack?.KeepClearBelow(AlertStack.KeepClearSource.TouchDeck, rail);
        // Portrait hides the mini cards while a guidance panel is up. Landscape never suppresses
        // them here.
        _touchDeck.Controller.CardsSuppressed =
            !landscape && _guidanceOverlay?.PanelGlobalRect != null;
    }

    private bool TargetReachesCraft()
    {
        if (_targetPanel == null) return false;
        // The card is judged at no less than the host's minimum width, even when its own content
        // is narrower.
        float width = Mathf.Max(_targetPanel.GetCombinedMinimumSize().X,
            S(TargetHostMinWidth));
        // The reach point is half the viewport plus 48 scaled px. For example, 1200 + 48 = 1248 on
        // a 2400-wide screen at scale 1. The current under-plate state is passed along with the
        // switch margin.
        return HudBandFit.Reaches(InstrumentRowEnd(), width,
            AppTheme.ViewportSize.X * 0.5f + S(48f), S(CardSwitchMargin),
            _touchTargetUnderPlate);
    }

    private void PlaceLandscapeTargetHost()
    {
        if (_targetPanelHost == null) return;
        // Under the plate the card hugs the left. Otherwise it expands and sits at the right end.
        _targetPanelHost.SizeFlagsHorizontal = _touchTargetUnderPlate
            ? Control.SizeFlags.ShrinkBegin
            : Control.SizeFlags.ShrinkEnd | Control.SizeFlags.Expand;
        float guard = UiSafeArea.TopPx() + S(ActiveCraftTapGuardPx);
        // Pushes a right-side card below the top row. Example: row bottom 140 + 8, minus a guard
        // of 100, gives 48. Results below zero clamp to 0.
        _targetPanelHost.AddThemeConstantOverride("margin_top",
            _touchTargetUnderPlate
                ? 0
                : Mathf.Max(0, Mathf.RoundToInt(FlightHudRail.TopRowBottomPx()
                    + S(8f) - guard)));
    }

    /// <summary>True while a target card fits in the instrument row.</summary>
    private bool TargetFitsBesidePlate()
    {
        // Missing plate or host defaults to "fits", keeping the card in the row.
        if (_telemetry?.ReadoutGlobalRect() is not Rect2 plate
            || _targetPanelHost == null) return true;
        float gap = S(8f);
        float compassWidth = _telemetry.CompassBeside
            && _telemetry.CompassHost is { } c
            ? c.GetCombinedMinimumSize().X + gap : 0f;
        // The beside compass and its gap count only while it is actually placed beside.
        return plate.End.X + compassWidth + gap
            + _targetPanelHost.GetCombinedMinimumSize().X <= InstrumentRowEnd();
    }

    /// <summary>The instrument row's right end: the viewport width less the
    /// rail's right inset.</summary>
    private static float InstrumentRowEnd()
        => AppTheme.ViewportSize.X - FlightHudRail.InstrumentRightInsetPx();

    /// <summary>Touch phone chrome: heat stays in the instrument cluster.</summary>
    private void SyncTouchDeck()
    {
        // Heat runs before the deck and fuel check, so it also applies when there is no touch
        // deck.
        SyncHeatPlate();
        // Mission outcomes must not cover the debrief panel.
        _alertStack?.KeepClearBelow(AlertStack.KeepClearSource.Procedure,
            _guidanceOverlay?.PanelGlobalRect is { } eof ? eof.End.Y : 0f);
        if (_touchDeck == null || _fuelHud == null) return;
        _fuelHud.TopLimitPx = TouchBottomControlsTopLimit();
        SyncTouchInstrumentBlock();
        // The floating target card is suppressed once per controller, on the first full touch
        // sync.
        if (!_touchTargetYielded)
        {
            _touchTargetYielded = true;
            SuppressFloatingTargetCard(true);
        }
        SyncAstronautColumn();
        // Only when an open sheet covers the pill in landscape.
        bool fuelYield = FlightHudRail.SplitColumns
            && _touchDeck.Controller.SheetRect is Rect2 sheet
            && sheet.Intersects(_fuelHud.GetGlobalRect());
        // Acting only on a change lets the fuel HUD's own sync show it again without being
        // overridden every frame.
        if (fuelYield == _touchDeckFuelYielded) return;
        _touchDeckFuelYielded = fuelYield;
        // A disabled process mode stops the fuel HUD's own sync from re-showing it while the sheet
        // covers it.
        _fuelHud.ProcessMode = fuelYield
            ? Node.ProcessModeEnum.Disabled : Node.ProcessModeEnum.Inherit;
        if (fuelYield) _fuelHud.Visible = false; // its own sync re-enables it
    }

    /// <summary>Phones: keep the EVA column above the fuel handle and below
    /// the instrument block.</summary>
    private void SyncAstronautColumn()
    {
        if (_astronautHud == null || _touchDeck == null)
        {
            return;
        }
        // Only while the active vessel is an astronaut on EVA.
        if (_activeVessel?.Kind != VesselKind.Astronaut)
        {
            // Leaving EVA clears a yield left from a sheet, so the next EVA starts unhidden.
            if (_astronautHud.YieldedToSheet)
                _astronautHud.YieldedToSheet = false;
            return;
        }

        float gap = S(8f);
        float screenBottom = AppTheme.ViewportSize.Y;
        float floor = FlightControls.BottomEdgeInsetPx();
        if (_fuelHud is { } fuelHud && fuelHud.IsVisibleInTree())
        {
            var fr = fuelHud.GetGlobalRect();
            // The floor is the distance from the screen bottom to the fuel top plus a gap.
            // Example: 1080 − 900 + 8 = 188. A zero-height fuel rect is ignored.
            if (fr.Size.Y > 0f) floor = Mathf.Max(floor, screenBottom - fr.Position.Y + gap);
        }
        _astronautHud.ColumnBottomInsetPx = floor;
        _astronautHud.ColumnTopLimitPx = TouchBottomControlsTopLimit();
        // In landscape the column yields when an open sheet overlaps it.
        _astronautHud.YieldedToSheet = FlightHudRail.SplitColumns
            && _touchDeck.Controller.SheetRect is Rect2 mapSheet
            && _astronautHud.ColumnRect is Rect2 mapColumn
            && mapSheet.Intersects(mapColumn);
    }

    /// <summary>Screen-facing limit for below-instrument controls.</summary>
    private float TouchBottomControlsTopLimit()
    {
        float bottom = InstrumentBlockBottom();
        if (TouchInstrumentBlockRect() is Rect2 block)
            bottom = Mathf.Max(bottom, block.End.Y);
        if (_touchTargetUnderPlate && _targetPanel is { Visible: true } target
            && target.IsVisibleInTree())
            bottom = Mathf.Max(bottom, target.GetGlobalRect().End.Y);
        // The 8 px gap keeps controls below from touching the block.
        return bottom + S(8f);
    }

    /// <summary>Wraps the heat warnings in a plate attached to the telemetry panel.</summary>
    private void AttachTouchHeatPanel()
    {
        if (_heatWarnings == null || _telemetry == null) return;
        _heatPlate = new DeckPanel
        {
            Name = "HeatPlate",
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            Fill = AppTheme.Deck.Glass,
        };
        // The warnings become the plate's child, and the plate is handed to the telemetry panel.
        _heatPlate.AddChild(_heatWarnings, false, Node.InternalMode.Disabled);
        _telemetry.AttachHeatPanel(_heatPlate);
        // The plate lets taps pass through to what lies underneath.
        _heatPlate.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>Show the heat plate only while something is actually running hot.</summary>
    private void SyncHeatPlate()
    {
        if (_heatPlate == null || _heatWarnings == null) return;
        bool staged = _heatWarnings.ActiveCount > 0;
        // Visibility is only assigned when it changes.
        if (_heatPlate.Visible != staged) _heatPlate.Visible = staged;
    }
    /// <summary>Screenshot capture only: open a touch sheet.</summary>
    public void DevOpenTouchSheet(string id, float fraction)
        => _touchDeck?.Controller.DevOpen(id, fraction);

    /// <summary>Screenshot capture only: pin a touch card.</summary>
    public void DevPinTouchCard(string id)
        => _touchDeck?.Controller.DevPin(id);

    /// <summary>Screenshot capture only: open the touch Deck's in-flight menu.</summary>
    public void DevOpenTouchDeckMenu() => _touchDeck?.Controller.DevOpenMenu();

    /// <summary>Screenshot capture only: switch the active ship's RCS on.</summary>
    public void DevEnableTouchRcs()
    {
        if (_activeVessel != null) _activeVessel.State.RcsEnabled = true;
    }

    /// <summary>Bank live guided-scenario progress without handing control to the menu.</summary>
    private bool SaveTrainingCheckpoint(bool synchronous)
    {
        // A completed session needs no further checkpoint.
        try
        {
            // A null session throws here and is reported by the catch as a failed checkpoint.
            var session = _trainingSession;
            if (session.Completed) return true;
            // The checkpoint is captured now, on this thread; only the write runs on the chain.
            var checkpoint = session.CaptureCheckpoint();
            // A box lets the background write report failure to a synchronous caller after the
            // flush.
            var failed = new StrongBox<bool>(false);
            // Chaining keeps writes in order. The continuation runs even if an earlier write
            // faulted.
            _autosaveChain = _autosaveChain.ContinueWith(_ =>
            {
                try
                {
                    session.SaveCheckpoint(checkpoint);
                }
                catch (Exception error)
                {
                    failed.Value = true;
                    GD.PrintErr($"Training checkpoint failed: {error.Message}");
                }
            }, TaskScheduler.Default);
            // Autosave times are stamped when the write is queued, not when it finishes.
            _session.LastAutosaveSimTime = _world.SimTime;
            _session.LastAutosaveRealTime = Time.GetTicksMsec() / 1000.0;
            // An asynchronous call reports success at once. A synchronous one waits for all
            // pending writes and this write's outcome.
            return !synchronous || (FlushPendingSaveWrites() && !failed.Value);
        }
        catch (Exception error)
        {
            GD.PrintErr($"Training checkpoint failed: {error.Message}");
            return false;
        }
    }

    /// <summary>Return to mission selection after a guided scenario.</summary>
    private bool ReturnToTraining()
    {
        if (_trainingSession == null) return false;
        try
        {
            // Pending writes must land before commit or leave. If the flush fails, the scenario
            // stays open.
            if (!FlushPendingSaveWrites()) return false;
            if (!_trainingSession.CommitIfCompleted())
                _trainingSession.Leave();
        }
        catch (Exception error)
        {
            ShowMissionReturnError(error.Message);
            return false; // Keep the scenario alive.
        }
        // State is cleared only after a successful commit or leave. The tree is unpaused before
        // the scene change.
        _trainingSession = null;
        Bootstrap.Session = null;
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host,
            "res://scenes/training.tscn", "Training");
        return true;
    }

    private void RestartTrainingLesson()
    {
        // A failed flush returns silently and leaves the lesson running.
        if (_trainingSession == null || !FlushPendingSaveWrites()) return;
        try
        {
            var lesson = _trainingSession.Lesson;
            if (lesson.StartsInBuilder)
            {
                // Builder lessons get a fresh guided-build token. Flight lessons start a new
                // scenario session instead.
                long token = TrainingSession.BeginGuidedBuild(lesson.Id);
                TrainingHandoff.PendingBuilder =
                    new(lesson.Id, token, null, null);
                BuilderHandoff.PendingBlueprint =
                    TrainingScenarioFactory.BuilderStart(lesson.Id) ?? GridBlueprint.Empty;
                BuilderHandoff.PendingActiveMissionId = lesson.Id;
            }
            else
                TrainingHandoff.PendingSession =
                    TrainingSession.StartScenario(lesson.Id);
            _trainingSession = null;
            Bootstrap.Session = null;
            _host.GetTree().Paused = false;
            LoadingCurtain.ChangeScene(_host,
                lesson.StartsInBuilder ? "res://scenes/builder.tscn" : "res://scenes/flight.tscn",
                T(lesson.Title));
        }
        catch (Exception error)
        {
            ShowMissionReturnError(error.Message);
        }
    }

    /// <summary>Edit or relaunch in training without losing the checkpoint.</summary>
    private void OpenTrainingBuilder(GridBlueprint? design,
        ColonyPad? colonyPad = null)
    {
        // The checkpoint must be flushed synchronously before leaving for the builder. Any failure
        // aborts the handoff.
        if (_trainingSession?.Lesson.AllowsAdditionalLaunches != true)
            return;
        if (!SaveTrainingCheckpoint(synchronous: true))
            return;
        ResetWarpForBuilderHandoff();
        TrainingHandoff.PendingBuilder =
            new(_trainingSession.Lesson.Id, _trainingSession.AttemptToken,
                _trainingSession, null);
        // A colony pad always edits a single probe. Otherwise the order is the given design, the
        // launch blueprint, the lesson's start, then empty.
        GridBlueprint editor = colonyPad is not null
            ? new GridBlueprint
            {
                Name = "Lunar practice probe",
                Parts = [new GridPart
                {
                    InstanceId = "probe", CatalogId = "command_probe",
                    WidthMetres = 0.8, HeightMetres = 0.6,
                }],
            }
            : design ?? _launchBlueprint
              ?? TrainingScenarioFactory.BuilderStart(_trainingSession.Lesson.Id)
              ?? GridBlueprint.Empty;
        BuilderHandoff.PendingBlueprint = editor;
        BuilderHandoff.PendingActiveMissionId = _trainingSession.Lesson.Id;
        BuilderHandoff.PendingOpenedFromFlight = true;
        BuilderHandoff.PendingReplaceVesselId = null;
        // With no pad, the launch stages on earth at the start structure.
        BuilderHandoff.PendingSpawnBodyId = colonyPad?.BodyId ?? "earth";
        BuilderHandoff.PendingSpawnStructureId = colonyPad?.Encode() ?? _startStructureId;
        StageColonyLaunch(BuilderHandoff.PendingSpawnBodyId,
            BuilderHandoff.PendingSpawnStructureId, null);
        // Save names are cleared so none from an earlier handoff carries into the builder.
        SaveHandoff.PendingNewSaveName = null;
        SaveHandoff.PendingSaveName = null;
        Bootstrap.Session = null;
        _host.GetTree().Paused = false;
        LoadingCurtain.ChangeScene(_host,
            "res://scenes/builder.tscn", T(_trainingSession.Mission.Title));
    }

    /// <summary>
    /// Hides or reveals the in-flight UI. <paramref name="visible"/> true shows it, false
    /// hides it.
    /// </summary>
    public void SetGameUiVisible(bool visible)
    {
        _gameUiVisible = visible;
        RefreshGameUiVisibility();
    }

    /// <summary>Screenshot capture only: enter screenshot mode directly.</summary>
    public void EnterScreenshotMode() => SetScreenshotMode(true);

    /// <summary>Diagnostic state for terminal captures (no vessel data).</summary>
    private string DescribeSceneForDiagnostics()
        => $"hud_layer={(_hudLayer == null || !GodotObject.IsInstanceValid(_hudLayer) ? "none" : _hudLayer.Visible ? "shown" : "hidden")} " +
           $"hud_root={VisibilityState(_hudRoot)} game_ui={(_gameUiVisible ? 1 : 0)} pause_menu={(_pauseMenuVisible ? 1 : 0)} " +
           $"screenshot_mode={(_screenshotModeActive ? 1 : 0)} map={VisibilityState(_mapView)} sas_calibration={(_sasCalibrationView ? 1 : 0)} " +
           $"tree_paused={(_host.GetTree().Paused ? 1 : 0)} script_panel={VisibilityState(_scriptStatusPanel)}";

    private void SetScreenshotMode(bool enabled)
    {
        // A repeat call leaves the tap counters untouched.
        if (_screenshotModeActive == enabled) return;
        _screenshotModeActive = enabled;
        // Counters reset on both entering and leaving, so old taps never count toward an exit.
        _screenshotTapCount = 0;
        _lastScreenshotTapMsec = 0;
        SetGameUiVisible(!enabled);
    }

    private void HandleScreenshotTap(Vector2 position)
    {
        // A tap on a held part is interaction, not a capture gesture: the
        // triple-tap count resets.
        if (!UiModal.IsBlockingInput && !ActiveVesselHasLostSignal()
            && HeldPartAtScreen(position) != null)
        {
            _screenshotTapCount = 0;
            HandleWorldClick(position, true);
            return;
        }
        RegisterScreenshotTap(position);
    }

    private void RegisterScreenshotTap(Vector2 position)
    {
        ulong now = Time.GetTicksMsec();
        bool sameWindow = now - _lastScreenshotTapMsec <= ScreenshotTapWindowMsec;
        bool sameSpot = position.DistanceTo(_screenshotTapAnchor) <= S(ScreenshotTapRadiusPx);
        // A new sequence starts on the first tap, a timeout, or a tap outside the radius. The
        // radius is measured from the first tap of the sequence, not the last one.
        if (_screenshotTapCount == 0 || !sameWindow || !sameSpot)
        {
            _screenshotTapCount = 1;
            _screenshotTapAnchor = position;
        }
        else _screenshotTapCount++;
        _lastScreenshotTapMsec = now;
        // The third tap in one window and spot leaves screenshot mode.
        if (_screenshotTapCount >= 3) SetScreenshotMode(false);
    }

    private void OnPauseMenuVisibilityChanged(bool visible)
    {
        if (visible) SkipInterstellarSwitch();
        _pauseMenuVisible = visible;
        if (visible)
        {
            MarkBugTraceMoment("the pause menu was opened");
            // While paused the menu owns the input, so a drag or hold in
            // progress is abandoned rather than finished later.
            _camDrag.End();
            _leftMouseDown = false;
            _leftMouseDragged = false;
        }
        RefreshGameUiVisibility();
    }

    /// <summary>Shows or hides the flight HUD layer and its root from the current UI state.</summary>
    private void RefreshGameUiVisibility()
    {
        if (_hudLayer == null || !GodotObject.IsInstanceValid(_hudLayer)) return;
        bool screenshotMapOpen = _screenshotModeActive && _mapView.Visible;
        // A Star Switch keeps the HUD shown, even with the game UI off.
        bool starFlight = screenshotMapOpen || InterstellarSwitchActive;
        // The layer stays up for the pause menu and SAS calibration even with the game UI off.
        _hudLayer.Visible = (_gameUiVisible || _pauseMenuVisible) || starFlight || _sasCalibrationView;
        bool goalsShown = _goalsOverlay is { Visible: true };
        if (_hudRoot != null && GodotObject.IsInstanceValid(_hudRoot))
            _hudRoot.Visible = (_gameUiVisible || starFlight) && !_pauseMenuVisible
                && _evaWorkspace == null && !goalsShown && !_sasCalibrationView;
        // Both chrome passes run on every refresh. ApplyStarFlightChrome returns early when
        // nothing changed.
        ApplyMapScreenshotChrome(screenshotMapOpen);
        ApplyStarFlightChrome(InterstellarSwitchActive);
    }

    /// <summary>While a Star Switch owns the screen, a full-rect shield
    /// swallows input over the flight HUD; restoring removes the shield and
    /// puts back the hidden chrome's visibility layers.</summary>
    private void ApplyStarFlightChrome(bool hide)
    {
        // Returns early when the state already matches, so repeated refreshes add no second
        // shield.
        if (hide == _starFlightChromeHidden || _hudRoot == null
            || !GodotObject.IsInstanceValid(_hudRoot)) return;
        _starFlightChromeHidden = hide;
        if (hide)
        {
            _starFlightInputShield = new Control
            {
                Name = "StarFlightInputShield",
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            // Added last so it draws above and catches input before the other HUD children.
            _hudRoot.AddChild(_starFlightInputShield);
            _starFlightInputShield.SetAnchorsAndOffsetsPreset(
                Control.LayoutPreset.FullRect);
            _starFlightChromeChildren = 0;
            KeepStarFlightChromeHidden();
            return;
        }
        // Saved layers are restored only to children that still exist. The list is then emptied.
        foreach (var (child, layers) in _starFlightHiddenChrome)
            if (GodotObject.IsInstanceValid(child)) child.VisibilityLayer = layers;
        _starFlightHiddenChrome.Clear();
        var shield = _starFlightInputShield;
        if (shield != null && GodotObject.IsInstanceValid(shield))
        {
            // Removal takes the shield out of the tree immediately; the free happens later.
            _hudRoot.RemoveChild(shield);
            shield.QueueFree();
        }
        _starFlightInputShield = null;
    }
}
