/*
 * Builds the builder's selection panel text for three cases, checked in order: a selected decal,
 * several selected parts, or one part. For parts it works out dry mass, fuel, thrust, burn, flow
 * and Isp from the part definition, the taper resolver and the progression's balance rules. The
 * file also opens a searchable tank-fuel picker, launches a test flight, and shows a bottom toast.
 * The test flight first copies editor state into a return record, then clears the pending handoff
 * statics before changing scene. The toast is created by ShowBuilderToast and removed by
 * HideBuilderToast, which share _toastHost and _toastTween.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// A decal selection wins over any part selection, and a multi-part selection wins over a
    /// single one; stale ids fall through to a "(none)" panel after clearing the selection.
    /// </summary>
    private void UpdateSelectionStats()
    {
        if (_selectedDecalInstanceId != null)
        {
            var decal = FindDecalByInstanceId(_selectedDecalInstanceId);
            // The decal id no longer resolves to a decal, so the selection is dropped rather than
            // left pointing at nothing.
            if (decal == null)
            {
                ClearSelection();
                _selectionStatsLabel.Text = Loc.T("SELECTION\n(none)");
                return;
            }
            DecalAsset asset = DecalImageRegistry.ById(decal.AssetId);
            // Rotation is in quarter turns, so a stored 3 shows as 270°; a missing asset falls
            // back to showing the raw AssetId.
            _selectionStatsLabel.Text = Loc.F("SELECTION\n{0}\n{1} × {2} cells\nrotation: {3}°\n{4}",
                asset?.Name ?? decal.AssetId, decal.GridWidthCells, decal.GridHeightCells,
                decal.Rotation * 90, DecalSurfaceSummary(decal));
            return;
        }
        // Only the count and summed dry mass are shown here; the count is of ids, so parts that no
        // longer resolve are still counted but add no mass.
        if (_selectedInstanceIds.Count > 1)
        {
            double totalDry = 0;
            foreach (string id in _selectedInstanceIds)
            {
                GridPart selectedPart = FindByInstanceId(id);
                if (selectedPart == null) continue;
                PartDef selectedDef = PartCatalog.Resolve(selectedPart);
                if (selectedDef == null) continue;
                // Clustering only multiplies mass for definitions that support an engine
                // multiplier; every other part counts once.
                int n = selectedDef.SupportsEngineMultiplier ? selectedPart.EngineMultiplier : 1;
                // Example: DryMass 500 kg, taper mass ratio 1.2, cluster of 3 gives 1800 kg, then
                // the balloon gas mass is added once, outside the multiplier.
                totalDry += selectedDef.DryMass * TankTaperResolver.OverrideMassRatio(selectedDef, selectedPart) * n
                    + BalloonGas.GasMass(selectedDef, selectedPart);
            }
            _selectionStatsLabel.Text = Loc.F("SELECTION\n{0} parts selected\ndry: {1:F0} kg",
                _selectedInstanceIds.Count, totalDry);
            return;
        }
        if (_selectedInstanceId == null)
        {
            _selectionStatsLabel.Text = Loc.T("SELECTION\n(none)");
            return;
        }
        GridPart part = FindByInstanceId(_selectedInstanceId);
        if (part == null)
        {
            ClearSelection();
            _selectionStatsLabel.Text = Loc.T("SELECTION\n(none)");
            return;
        }
        var def = PartCatalog.Resolve(part);
        if (def == null)
        {
            _selectionStatsLabel.Text = Loc.T("SELECTION\n(unknown part)");
            return;
        }
        // Width and depth come from the orientation-aware size, not the raw definition.
        var (xMetres, zMetres) = PartOrientation.EffectiveMetres(def, part);
        // The taper area ratio scales thrust, flow, power and torque below, so a resized part
        // reports its scaled figures.
        double areaRatio = TankTaperResolver.OverrideAreaRatio(def, part);
        var lines = new List<string> { Loc.T("SELECTION"), Loc.T(def.Name), $"{BuilderFinePlacement.FormatMetres(xMetres)} × {BuilderFinePlacement.FormatMetres(zMetres)} m" };
        // Ropes with a positive length show their length in place of dry mass; otherwise effective
        // dry mass is multiplied by the cluster count only where clustering is supported.
        lines.Add(def.Rope != null && def.RopeLengthMetres > 0
            ? Loc.F("length: {0:0.#} m", def.RopeLengthMetres)
            : Loc.F("dry: {0:F0} kg",
                TankTaperResolver.EffectiveDryMass(part, def, null)
                * (def.SupportsEngineMultiplier ? part.EngineMultiplier : 1)));
        if (def.Category == PartCategory.Fuel)
        {
            // Start fuel is capacity times fill fraction: 2000 kg at 0.75 shows "fill: 75%" and
            // "start fuel: 1500 kg".
            double capacity = TankTaperResolver.EffectiveFuelCapacity(part, def, null);
            if (SolidPropellant.IsSolidTank(part, def))
            {
                lines.Add(Loc.T("load: solid grain"));
            }
            lines.Add(Loc.F("fuel: {0:F0} kg", capacity));
            lines.Add(Loc.F("fill: {0:F0}%", part.TankFillFraction * 100));
            lines.Add(Loc.F("start fuel: {0:F0} kg", capacity * part.TankFillFraction));
        }
        // A launch-escape part takes this branch instead of the propulsion block, even if its
        // category is Propulsion.
        if (def.LaunchEscape != null)
        {
            // Thrust is divided by 1000 to show kN.
            lines.Add(Loc.F("abort thrust: {0:F0} kN", def.MaxThrust * areaRatio / 1000));
            // Burn time is full capacity over mass flow; a zero flow shows 0 s instead of dividing
            // by zero.
            double burn = def.EffectiveMassFlow() > 0
                ? def.FuelCapacity / def.EffectiveMassFlow()
                : 0;
            lines.Add(Loc.F("solid burn: {0:F1} s", burn));
            lines.Add(Loc.T("tap in flight: abort / jettison"));
        }
        else if (def.Category == PartCategory.Propulsion)
        {
            // The balance multipliers depend on both the vehicle balance setting and the
            // solar-system scale of the progression.
            var scale = SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale);
            double resourceMult = VehicleBalanceRules.ResourceUseMultiplier(def, _progression.VehicleBalance, scale);
            double propellantMult = VehicleBalanceRules.PropellantUseMultiplier(def, _progression.VehicleBalance, scale);
            lines.Add(Loc.F("thrust(vac): {0:F0} kN", def.MaxThrust * areaRatio / 1000));
            // A solid engine thrusts on its stack; with no connected grain it makes no
            // thrust at all.
            bool noGrain = SolidGrain.HasNoGrain(_blueprint, part.InstanceId);
            // grainScale also multiplies the cluster thrust and the flow lines below for every
            // engine, so those read 0 whenever no grain is found.
            double grainScale = noGrain ? 0 : SolidGrain.ScaleFor(_blueprint, part.InstanceId);
            if (def.Engine is { IsSolidMotor: true })
            {
                if (noGrain)
                    lines.Add(Loc.T("stack thrust: none, no solid grain connected"));
                else if (def.Engine.ReferenceGrainKg > 0)
                {
                    lines.Add(Loc.F("grain scale: x{0:0.00} (max x{1:0.#})", grainScale, def.Engine.MaxGrainScale));
                    // Example: MaxThrust 200000, area ratio 1, grain scale 1.5 gives 300 kN.
                    lines.Add(Loc.F("stack thrust: {0:F0} kN", def.MaxThrust * areaRatio * grainScale / 1000));
                    double flow = def.EffectiveMassFlow();
                    if (flow > 0)
                        lines.Add(Loc.F("nominal burn: {0:F0} s", def.Engine.ReferenceGrainKg / flow));
                }
                lines.Add(Loc.T("solid: no throttle, no shutdown"));
            }
            // Cluster lines appear only when the multiplier differs from 1; the total includes
            // area ratio and grain scale.
            if (part.EngineMultiplier != 1)
            {
                lines.Add(Loc.F("cluster: x{0}", part.EngineMultiplier));
                lines.Add(Loc.F("total thrust: {0:F0} kN", def.MaxThrust * areaRatio * part.EngineMultiplier * grainScale / 1000));
            }
            lines.Add(part.EngineEnabled ? Loc.T("ignition: on") : Loc.T("ignition: off"));
            if (EngineGimbal.SupportsToggle(def))
                lines.Add(EngineGimbal.IsEnabled(part, def) ? Loc.F("gimbal: ±{0:F0}°", def.MaxGimbalAngleRad * 180 / Math.PI) : Loc.T("gimbal: fixed"));
            // Both vacuum and sea-level Isp go through the same balance adjustment.
            double ispVac = VehicleBalanceRules.EffectiveIsp(def.IspVacuum, def, _progression.VehicleBalance, scale);
            double ispSl = VehicleBalanceRules.EffectiveIsp(def.IspSeaLevel, def, _progression.VehicleBalance, scale);
            lines.Add(Loc.F("Isp effective: {0:F0}/{1:F0} s vac/sl", ispVac, ispSl));
            if (def.IsElectricEngine)
            {
                // Electric draw is scaled by area ratio, cluster count and the resource
                // multiplier; the multiplier is also shown next to it.
                double kw = def.ElectricDrawKw * areaRatio * part.EngineMultiplier * resourceMult;
                lines.Add(Loc.F("power: {0:F1} kW ({1}x)", kw, VehicleBalanceRules.FormatMultiplier(resourceMult)));
            }
            if (def.BurnsPropellant)
            {
                // Example: base flow 10 kg/s, area 1, cluster 2, grain scale 1, propellant
                // multiplier 1.5 gives 30.0 kg/s.
                double flow = def.EffectiveMassFlow() * areaRatio * part.EngineMultiplier * grainScale * propellantMult;
                lines.Add(Loc.F("flow: {0:F1} kg/s ({1}x)", flow, VehicleBalanceRules.FormatMultiplier(propellantMult)));
            }
            if (def.MakesPropellant)
            {
                // Producing engines carry a negative FuelFlowRate, so the sign is flipped to show
                // a positive output.
                lines.Add(Loc.F("makes fuel: {0:F1} kg/s firing", -def.FuelFlowRate * areaRatio * part.EngineMultiplier));
            }
            // A negative electric draw means the engine generates power while firing; it is shown
            // as a positive kW figure.
            if (def.ElectricDrawKw < 0)
            {
                lines.Add(Loc.F("makes power: {0:F1} kW firing", -def.ElectricDrawKw * areaRatio * part.EngineMultiplier));
            }
            lines.Add(Loc.F("fuel: {0}", FuelLabel(def)));
            if (def.Engine?.AirBehaviour == EngineAirBehaviour.KeepsThrust)
            {
                lines.Add(Loc.T("in air: keeps thrust, burns more"));
            }
            if (def.Engine?.AirBehaviour == EngineAirBehaviour.NeedsAir)
            {
                lines.Add(Loc.T("needs air: thrust follows air density"));
            }
            if (def.Engine?.AirBehaviour == EngineAirBehaviour.NeedsWater)
            {
                lines.Add(Loc.T("needs water: pushes only when submerged"));
            }
            // Only the two destructive air-failure modes add a warning line; any other value adds
            // nothing.
            if (def.Engine?.AirFailure is EngineAirFailure.DestroysCraft or EngineAirFailure.DestroysEngine)
            {
                lines.Add(def.Engine.AirFailure == EngineAirFailure.DestroysCraft
                    ? Loc.T("fired in air: destroys the craft")
                    : Loc.T("fired in air: explodes"));
            }
        }
        if (def.Category == PartCategory.Wheel)
        {
            lines.Add(part.WheelEnabled ? Loc.T("default: drive on") : Loc.T("default: drive off"));
        }
        if (def.ReactionWheelTorque > 0)
        {
            lines.Add(Loc.F("torque: {0}", FormatTorque(def.ReactionWheelTorque * areaRatio)));
            lines.Add(part.ReactionWheelEnabled ? Loc.T("reaction wheel: on") : Loc.T("reaction wheel: off"));
        }
        // The deploy default is shown only for parts whose deploy definition has motion.
        if (def.Deploy != null && def.Deploy.HasMotion)
        {
            lines.Add(part.DeployedAtSpawn ? Loc.T("default: deployed") : Loc.T("default: stowed"));
        }
        // Lines are joined with newlines into the one label; there is no length limit.
        _selectionStatsLabel.Text = string.Join("\n", lines);
    }


    /// <summary>
    /// A null target list means automatic placement, an empty list means no surface, and more than
    /// one shows a count. A single target shows the part name, falling back to its catalog id and
    /// then "missing".
    /// </summary>
    private string DecalSurfaceSummary(GarleZa.Core.Rocket.Decal.Decal decal)
    {
        if (decal.TargetPartInstanceIds == null)
            return Loc.T("surface: automatic");
        if (decal.TargetPartInstanceIds.Count == 0)
            return Loc.T("surface: none");
        if (decal.TargetPartInstanceIds.Count > 1)
            return Loc.F("surface: {0} parts", decal.TargetPartInstanceIds.Count);
        var part = FindByInstanceId(decal.TargetPartInstanceIds[0]);
        var target = part == null ? null : PartCatalog.Resolve(part);
        string name = target != null && part != null ? target.Name : null;
        return Loc.F("surface: {0}", name ?? part?.CatalogId ?? Loc.T("missing"));
    }

    /// <summary>
    /// A custom propellant name takes precedence over the fuel type label.
    /// </summary>
    private static string FuelLabel(PartDef def)
    {
        var custom = PropellantFamily.CustomFuelName(def);
        return custom != null
            ? Loc.F("{0} (custom)", custom)
            : FuelTypeLabel(def.FuelType);
    }

    /// <summary>
    /// Any fuel type not listed here, kerolox included, is labelled kerolox.
    /// </summary>
    private static string FuelTypeLabel(FuelType type) => type switch
    {
        FuelType.Hydrolox => Loc.T("hydrolox"),
        FuelType.Methalox => Loc.T("methalox"),
        FuelType.Hypergolic => Loc.T("hypergolic"),
        FuelType.Solid => Loc.T("solid"),
        FuelType.Ion => Loc.T("ion (electric)"),
        FuelType.Nuclear => Loc.T("nuclear"),
        _ => Loc.T("kerolox")
    };

    /// <summary>
    /// A picker of every propellant in the active parts, filtered by a search field.
    /// </summary>
    private void OpenTankFuelPicker()
    {
        // The selection key is captured when the picker opens so ApplyFuelName can detect a
        // selection change made while the modal was open.
        string selection = PartSettingsSelectionKey();
        var modal = UiModal.Open(_host, Loc.T("TANK FUEL"), CategoryPopupBaseWidth);

        var search = new LineEdit { PlaceholderText = Loc.T("Search fuels") };
        UiKit.ApplySearchField(search, new Vector2(0, 40));
        modal.Content.AddChild(search);
        var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        modal.Content.AddChild(rows);

        // One button per available fuel in the active palette; the "no matching" label is added
        // after the rows and hidden by Apply while any row shows.
        var fuels = TankFuelLoad.Available(PartCatalog.Palette);
        var empty = UiKit.BodyLabel(Loc.T("No matching fuels in the active parts."), 11, AppTheme.TextSecondary);

        foreach (string fuel in fuels)
        {
            var option = UiKit.DialogButton(Loc.T(fuel), () => ApplyFuelName(selection, fuel));
            option.TooltipText = Loc.T(fuel);
            rows.AddChild(option);
        }
        modal.Content.AddChild(empty);

        // Filtering is a trimmed, case-insensitive substring match on each button's localized
        // text; an empty query shows every row.
        void Apply(string text)
        {
            string query = text.Trim();
            int visible = 0;
            foreach (Node child in rows.GetChildren())
            {
                // Every child of rows is assumed to be a Button, which holds because only fuel
                // buttons are added.
                bool show = query.Length == 0 || ((Button)child).Text.Contains(query, StringComparison.OrdinalIgnoreCase);
                ((Control)child).Visible = show;
                if (show) visible++;
            }
            empty.Visible = visible == 0;
        }
        search.TextChanged += Apply;
        // Called once with an empty query so the empty label starts hidden when there are fuels
        // and shown when there are none.
        Apply("");
        modal.AddAction(Loc.T("CANCEL"), modal.Close);

        // The fuel goes to the selection the picker was opened for. If the selection changed
        // while the picker was open, nothing is set and the player is told.
        void ApplyFuelName(string forSelection, string fuel)
        {
            // The modal closes before the check, so it goes away whether or not the fuel is
            // applied.
            modal.Close();
            if (PartSettingsSelectionKey() != forSelection)
            {
                FlashIssues(Loc.T("The selection changed: pick the fuel again."));
                return;
            }
            // The settings popup is rebuilt only when setting the propellant reports success.
            if (SetSelectedTankPropellant(TankPropellant.Custom, fuel))
                RebuildPartSettingsPopup();
        }
    }

    /// <summary>True when the open craft may launch a test flight: outside training,
    /// with a progression program, and not in a networked session.</summary>
    private bool TestFlightAvailable =>
        _trainingRequest == null && _progression.Program != null
        && FrontendHost.Session is not { IsNetworked: true };

    /// <summary>
    /// Launch the build as a test flight WITHOUT committing anything: the in-progress
    /// craft goes to the flight scene through a typed handoff, and the editor's saved
    /// state is snapshotted so the flight's Back button can route here and restore the
    /// editor exactly. No save file is touched — taking off is experimentation, not a
    /// save-point.
    /// </summary>
    private void StartBuilderTestFlight()
    {
        // Does nothing outside the conditions in TestFlightAvailable.
        if (!TestFlightAvailable) return;

        try
        {
            // Pending draw strokes are committed first so they are part of the baked blueprint.
            CommitPendingDrawStrokes();
            // The reference image is left out; the unreadable-program payload is passed only when
            // there is no readable flight program.
            var craft = new CraftBlueprint(BakedBlueprint(includeReferenceImage: false), _flightProgram, null,
                _flightProgramArmed, _flightProgram == null ? _unreadableProgram : null);
            var live = FrontendHost.Session;
            // A pending new-save name is preferred over the existing save name as the donor name.
            string donorName = SaveHandoff.PendingNewSaveName ?? SaveHandoff.PendingSaveName;
            // The donor world is a snapshot of the live session. Without one it is loaded from disk
            // if a save by that name exists, and is otherwise null.
            var donor = live != null
                ? live.BuildSave(donorName ?? "Builder world")
                : donorName != null && new SavegameStore().Exists(donorName)
                    ? new SavegameStore().Load(donorName) : null;
            // Story mode always launches from the career site and passes a null orbit; other modes
            // use the editor's chosen spawn body, structure and orbit.
            string spawnBody = _storyMode ? _careerLaunchBodyId : _spawnBodyId;
            string spawnStructure = _storyMode ? _careerLaunchStructureId : _spawnStructureId;
            var world = BuilderTestFlight.Create(craft, donor,
                spawnBody, spawnStructure, _storyMode ? null : _spawnOrbit, _homeSystemId,
                _progression.SolarSystemScale, BuilderHandoff.PendingReplaceVesselId);
            // The return record takes every pending handoff value and the live session before the
            // statics below are cleared, so Back can restore the editor from it alone.
            BuilderTestFlightHandoff.Pending = new BuilderTestFlightReturn(craft, _progression,
                _savedSignature, SaveHandoff.PendingSaveName, SaveHandoff.PendingNewSaveName,
                SaveHandoff.PendingNewSaveMode, SaveHandoff.PendingNewVehicleBalance,
                SaveHandoff.PendingNewSolarSystemScale, _spawnBodyId, _spawnStructureId, _spawnOrbit,
                _homeSystemId, _starTeleport, _activeMissionId, _colonyLaunch,
                BuilderHandoff.PendingReplaceVesselId, _openedFromFlight, live,
                BuilderHandoff.PendingRecoveredCraftId, BuilderHandoff.PendingRecoveredCraftRevision,
                BuilderHandoff.PendingRecoveredCraftSession);
            // The donor persists untouched; the live session (if any) is not on the flight
            // scene's path, and the test world is handed over directly.
            SaveHandoff.PendingSaveName = null;
            SaveHandoff.PendingNewSaveName = null;
            SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
            BuilderHandoff.PendingProgression = null;
            BuilderHandoff.PendingActiveMissionId = null;
            BuilderHandoff.PendingBlueprint = null;
            BuilderHandoff.PendingFlightProgram = null;
            BuilderHandoff.PendingFlightProgramArmed = null;
            BuilderHandoff.PendingFlightProgramParameters = null;
            BuilderHandoff.PendingStarTeleport = _storyMode ? null : _starTeleport;
            BuilderHandoff.PendingReplaceVesselId = null;
            BuilderHandoff.PendingRecoveredCraftId = null;
            BuilderHandoff.PendingRecoveredCraftSession = null;
            // The live session is held only by the return record from here on.
            FrontendHost.Session = null;
            DebugHandoff.StageRelaunch(world, spawnStructure);
            LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", Loc.T("Test flight"));
        }
        catch (Exception ex)
        {
            // Any failure while building the test world shows its message in a modal, and the
            // scene does not change.
            var modal = UiModal.Open(_host, Loc.T("TEST FLIGHT UNAVAILABLE"), 520);
            modal.Content.AddChild(UiKit.BodyLabel(ex.Message, 13));
        }
    }

    internal void ShowBuilderToast(string text, string actionLabel = null, string actionIcon = null, Action action = null, bool notice = false)
    {
        // Any earlier toast is stopped and freed first, so at most one toast is on screen.
        _toastTween?.Kill();
        if (_toastHost != null && GodotObject.IsInstanceValid(_toastHost))
        {
            _toastHost.QueueFree();
        }

        var host = new MarginContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Name = "BuilderToast"
        };
        int outer = Mathf.RoundToInt(AppTheme.S(12));
        host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
        host.GrowVertical = Control.GrowDirection.Begin;
        host.AddThemeConstantOverride("margin_bottom", outer);
        host.AddThemeConstantOverride("margin_left", outer);
        // The right margin reserves the launch-stats column width, so the toast stays clear of it.
        host.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(DesktopLaunchStatWidth)));
        _canvasHost.AddChild(host);
        _toastHost = host;

        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Begin };
        host.AddChild(row);

        // The host and row ignore the mouse while the panel stops it, so clicks beside the toast
        // reach the builder.
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", UiKit.RoundBox(AppTheme.SurfaceRaised, AppTheme.EdgeColor(0.24f, 0.30f), 1, AppTheme.S(12), AppTheme.S(4), null, 0f, 2f));
        row.AddChild(panel);

        // Portrait layouts stack the text and action vertically and let the label wrap across the
        // full width.
        BoxContainer content = AppTheme.IsPortrait
            ? new VBoxContainer()
            : new HBoxContainer();
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        BoxContainer textRow = new HBoxContainer();
        textRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        content.AddChild(textRow);
        panel.AddChild(content);
        var icon = notice
            ? UiKit.IconLabel(LucideIcons.Info, 16, AppTheme.Warning)
            : UiKit.IconLabel(LucideIcons.CircleCheck, 16, AppTheme.Success);
        icon.VerticalAlignment = VerticalAlignment.Center;
        textRow.AddChild(icon);
        var label = UiKit.SansLabel(text, 13, AppTheme.TextPrimary);
        label.VerticalAlignment = VerticalAlignment.Center;
        if (AppTheme.IsPortrait)
        {
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            textRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }
        textRow.AddChild(label);
        // The action button appears only when both a label and a callback are given; clicking it
        // hides the toast before running the action.
        if (action != null && actionLabel != null)
        {
            content.AddChild(UiKit.OutlinedButton(actionLabel, () =>
            {
                HideBuilderToast();
                action();
            }, actionIcon));
        }
        UiFocus.DisableForTree(panel);

        // The tween waits ToastSeconds, fades alpha to 0 over 0.4 s, then calls HideBuilderToast;
        // it belongs to the host, so freeing the host ends it.
        var tween = host.CreateTween();
        tween.TweenInterval(ToastSeconds);
        tween.TweenProperty(host, "modulate:a", 0f, 0.4);
        tween.TweenCallback(Callable.From(HideBuilderToast));
        _toastTween = tween;
    }

    /// <summary>
    /// Safe to call repeatedly, from the tween callback, the action button or ShowBuilderToast's
    /// replacement path, since each step checks for null or a freed node.
    /// </summary>
    private void HideBuilderToast()
    {
        _toastTween?.Kill();
        _toastTween = null;
        if (_toastHost != null && GodotObject.IsInstanceValid(_toastHost))
        {
            _toastHost.QueueFree();
        }
        _toastHost = null;
    }

    private void InstallBuilderBackdrop()
    {
        // The backdrop is tinted with the canvas colour, and the grid surface node is cached for
        // later use.
        UiThemeBinding.SetUiColor(_host.GetNode<ColorRect>("Backdrop"), AppTheme.Canvas);
        _gridSurface = _host.GetNode<Control>("GridSurface");
    }
}
