/*
 * Builds the rows of the part settings panel for the builder's current selection, one descriptor
 * at a time, and reports how many lines each call added. Each branch follows one pattern. A
 * Selected… or FirstSelectedPartWhere query decides whether the selection supports the target, an
 * Add… helper or UiKit control is appended to the given container, and a fixed count is returned.
 * Edits go through Set… and Toggle… helpers on the selection. Where the set of rows depends on the
 * new value, the popup is rebuilt through a deferred call. The shared _progressionState gates the
 * solid propellant, engine cluster and cargo bay rows.
 */
using System;
using System.Linq;
using GarleZa.Community;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Renders one setting row for the current part selection and returns how many lines it added.
    /// Zero means nothing was added because no selected part supports the row. Some targets add
    /// several lines: texture skin and balloon fill count 4, weapon colour, crew and kept faces
    /// count 2, and a cargo bay counts 1 to 3.
    /// </summary>
    private int RenderPartSettingRow(VBoxContainer root, PartSettingDescriptor row)
    {
        // Every case returns, so no case falls through. The counts are literals in each branch
        // rather than measured from the container. If a helper starts adding more or fewer lines,
        // its branch's number has to change to match.
        switch (row.Target)
        {
            case PartSettingTarget.TankFill:
                // The query yields a nullable fraction. The `is double` pattern fails on null, and
                // the case then returns 0.
                if (SelectedTankFillFraction() is double tankFill)
                {
                    // Label, Min and Max go to the helper exactly as the descriptor holds them,
                    // nulls included, so any fallback bounds are left to the helper.
                    AddTankFillSetting(root, tankFill, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.TankPropellant:
                // A null propellant fails this pattern, so the whole case, including the Career
                // check below, adds nothing.
                if (SelectedTankPropellant() is TankPropellant selectedPropellant)
                {
                    // In Career without solid motor access, a liquid tank gets no row. Any other
                    // propellant gets a single button that switches back to liquid, so a tank that
                    // already holds a locked propellant can still be reverted.
                    if (!CareerSolidMotorAccess.CanConfigure(_progressionState))
                    {
                        if (selectedPropellant == TankPropellant.Liquid)
                        {
                            return 0;
                        }

                        var liquid = UiKit.DialogButton(Loc.T("USE LIQUID PROPELLANT"), () =>
                        {
                            if (SetSelectedTankPropellant(TankPropellant.Liquid))
                            {
                                // The rebuild is deferred because rebuilding now would free this
                                // button while its own callback is still running. It runs only
                                // when the set succeeded, so a refused change leaves the panel as
                                // it is.
                                Callable.From(RebuildPartSettingsPopup).CallDeferred();
                            }
                        });
                        liquid.TooltipText = Loc.T("Alternate tank propellants are locked in Career.");
                        root.AddChild(liquid);
                        // The revert button counts as the only line in this state. No choice row
                        // and no solid grain rows are added.
                        return 1;
                    }

                    // Read once from the value at render time. The callbacks below compare taps
                    // against this snapshot. It stays current because each successful change from
                    // this row queues a rebuild that creates a new snapshot.
                    var solidGrain = selectedPropellant == TankPropellant.Solid;
                    var group = new UiChoiceRow.WrapGroup();
                    // The third label uses the translated CustomTankFuel of the first selected
                    // part that passes SolidPropellant.CanLoadSolid. When there is no such part,
                    // or its name is null, the label reads Other fuel…. Only that first part is
                    // consulted, so a mixed selection shows its name.
                    var propellant = UiKit.ChoiceRow(
                        Loc.T(row.Label ?? Loc.Mark("Propellant")),
                        new[] { Loc.T("Liquid"), Loc.T("Solid grain"),
                            FirstSelectedPartWhere(SolidPropellant.CanLoadSolid)?.CustomTankFuel is { } cast
                                ? Loc.T(cast) : Loc.T("Other fuel…") },
                        (int)selectedPropellant,
                        i =>
                        {
                            // Index 2 is the custom fuel entry. It opens the picker and changes
                            // nothing here, so the propellant is only set once the picker makes
                            // its choice.
                            if (i == 2)
                            {
                                OpenTankFuelPicker();
                                return;
                            }
                            // The cast relies on the enum order matching the labels: Liquid is 0
                            // and SolidGrain is 1. The initial index `(int)selectedPropellant`
                            // relies on the same order, so Custom has to be 2 to line up with the
                            // third label.
                            var chosen = (TankPropellant)i;
                            // Tapping the entry already shown does nothing, and a false return
                            // from SetSelectedTankPropellant leaves the panel unrebuilt. For
                            // example, on Liquid, tapping index 1 casts to TankPropellant.Solid
                            // and sets it. It then queues a rebuild, and that rebuild adds the
                            // solid grain rows.
                            if (chosen != selectedPropellant
                                && SetSelectedTankPropellant(chosen))
                            {
                                // The row set depends on the propellant, since solid grain adds
                                // extra rows. The panel is rebuilt after the callback returns
                                // instead of being patched in place.
                                Callable.From(RebuildPartSettingsPopup).CallDeferred();
                            }
                        },
                        wrapGroup: group, fillColumn: true);
                    // Custom is checked first, so a named fuel never gets the liquid or solid
                    // tooltip.
                    propellant.TooltipText = selectedPropellant == TankPropellant.Custom
                        ? Loc.T("Named fuel from the active parts and mods. Tap to change it. Exotic Fuel uses twice the tank dry mass.")
                        : solidGrain
                        ? Loc.T("Cast solid grain: about 58% more propellant by mass, a heavier case, and it only feeds a solid motor nozzle. It cannot be throttled, shut down or transferred.")
                        : Loc.T("Liquid propellant for liquid engines. Switch to solid grain to build a solid rocket booster with a solid motor nozzle.");
                    root.AddChild(propellant);
                    // Solid grain adds its own rows after the propellant choice. The shared wrap
                    // group is passed on so those rows join the same group, and their count is
                    // added to this row's 1.
                    return 1 + (solidGrain ? AddSolidGrainSettings(root, group) : 0);
                }
                return 0;
            case PartSettingTarget.BaseStyle:
                if (SelectedTextureStyleDef() is PartDef styledDef)
                {
                    // The row only needs a non-null def. The current base style id is read
                    // separately through SelectedBaseStyleId.
                    AddBaseStyleSetting(root, styledDef, SelectedBaseStyleId());
                    return 1;
                }
                return 0;
            case PartSettingTarget.TextureSkin:
                // The `{ }` pattern accepts any non-null result, and the row receives its SkinTag
                // together with the current skin id.
                if (SelectedTintableDef() is { } skinned)
                {
                    AddTextureSkinSetting(root, skinned.SkinTag, SelectedSkinId());
                    // 4 is a fixed count here, independent of the skin tag.
                    return 4;
                }
                return 0;
            case PartSettingTarget.MarkingStyle:
                // The row appears only when the catalog holds at least one decal style for this
                // tag. An empty list adds nothing.
                if (SelectedSkinTag() is { } markingTag && PartAppearanceStyleCatalog.ForTag(markingTag, PartAppearanceChannel.Marking).Count > 0)
                {
                    // Reads the current style for the marking channel only. The surface channel
                    // has its own case below with the same shape.
                    AddAppearanceStyleSetting(root, markingTag, PartAppearanceChannel.Marking,
                        Loc.T(row.Label ?? Loc.Mark("Markings")), SelectedAppearanceStyleId(PartAppearanceChannel.Marking));
                    return 1;
                }
                return 0;
            case PartSettingTarget.SurfaceStyle:
                // Same rule for the surface material channel: no styles for the tag means no row.
                if (SelectedSkinTag() is { } surfaceTag && PartAppearanceStyleCatalog.ForTag(surfaceTag, PartAppearanceChannel.Surface).Count > 0)
                {
                    AddAppearanceStyleSetting(root, surfaceTag, PartAppearanceChannel.Surface,
                        Loc.T(row.Label ?? Loc.Mark("Surface")), SelectedAppearanceStyleId(PartAppearanceChannel.Surface));
                    return 1;
                }
                return 0;
            case PartSettingTarget.BatteryFill:
                if (SelectedBatteryFillFraction() is double batteryFill)
                {
                    // Same pattern as tank fill: a null fraction from the query adds nothing.
                    AddBatteryFillSetting(root, batteryFill, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.BombYield:
                // The deconstructing pattern fails when the query returns null. On success it
                // yields both the instance and its def, and the helper receives both.
                if (SelectedBomb() is var (bombInstance, bombDef))
                {
                    AddBombYieldSetting(root, bombInstance, bombDef, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.BallastMass:
                if (SelectedBallastMassKg() is double ballastMass)
                {
                    AddBallastMassSetting(root, ballastMass, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.BalloonGas:
                if (SelectedBalloonGas() is LiftingGas balloonGas)
                {
                    // The gas row takes only the label. The descriptor's Min and Max are not used
                    // here.
                    AddBalloonGasSetting(root, balloonGas, row.Label);
                    return 1;
                }
                return 0;
            case PartSettingTarget.BalloonFill:
                if (SelectedBalloonFill() is double balloonFill)
                {
                    AddBalloonFillSetting(root, balloonFill, row.Label, row.Min, row.Max);
                    return 4;
                }
                return 0;
            case PartSettingTarget.BombImpactToggle:
                if (SelectedBombExplodesOnImpact() is bool bombOnImpact)
                {
                    // Matching `is bool` separates null, which adds nothing, from false, which
                    // still shows the toggle switched off.
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Explode on impact")), bombOnImpact,
                        ToggleSelectedBombImpactDefault);
                    return 1;
                }
                return 0;
            case PartSettingTarget.WeaponDamage:
                if (SelectedWeaponDamage() is bool weaponHarm)
                {
                    // The hint describes the off state and stays the same whether the toggle is on
                    // or off.
                    AddPartSettingsToggleWithHint(root, Loc.T(row.Label ?? Loc.Mark("Damage")), weaponHarm,
                        Loc.T("Off: shots and beams are only an effect and break nothing."),
                        ToggleSelectedWeaponDamage);
                    return 1;
                }
                return 0;
            case PartSettingTarget.WeaponColor:
                if (SelectedWeaponColorPart() is { } weaponInstance)
                {
                    // Receives the selected weapon instance itself rather than a value read from
                    // it.
                    AddWeaponColorSetting(root, weaponInstance, row.Label);
                    return 2;
                }
                return 0;
            case PartSettingTarget.SeparationImpulse:
                // A part counts as a separator when its def has a non-null Separator. Only the
                // first such part's SeparationImpulseScale is shown as the starting value.
                // Separators with different scales therefore all start the row from that one.
                if (FirstSelectedPartWhere(def => def.Separator != null) is { } separatorInstance)
                {
                    AddSeparationImpulseSetting(root, separatorInstance.SeparationImpulseScale, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.EngineClusterCount:
                // Shown only when Career allows engine clusters and the selection yields a count.
                // Either failing gives 0.
                if (CareerEngineClusterAccess.CanConfigure(_progressionState)
                    && SelectedMinimumEngineMultiplier() is int engineCount)
                {
                    AddEngineMultiplierSetting(root, engineCount, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.EngineStartEnabled:
                if (SelectionHasConventionalEngine())
                {
                    // Read only after the check above, so it is not queried for a selection
                    // without a conventional engine.
                    var engineOn = SelectedEnginesEnabledByDefault();
                    // The node gets a fixed name in place of one Godot would generate, so the
                    // control carries the same name on every rebuild.
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Engine starts")), engineOn,
                        () => ToggleSelectedEngineDefault()).Name = "GuidanceSetting_engine_enabled";
                    return 1;
                }
                return 0;
            case PartSettingTarget.EngineGimbal:
                if (FirstSelectedPartWhere(EngineGimbal.SupportsToggle) is not null)
                {
                    // SelectedPartFlagEnabled gets the same predicate as the check above, so the
                    // flag is read from the same kind of part that made the row appear.
                    var gimbalOn = SelectedPartFlagEnabled(_selectedInstanceIds,
                        EngineGimbal.SupportsToggle, PartGimbalOn);
                    var gimbalToggle = AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Gimbal")),
                        gimbalOn, () => ToggleSelectedEngineGimbal());
                    gimbalToggle.Name = "GuidanceSetting_engine_gimbal";
                    // Picked once from gimbalOn when the row is built. The text describes what the
                    // current state does and what switching it would do.
                    gimbalToggle.TooltipText = gimbalOn
                        ? Loc.T("The nozzle swivels to steer the rocket while it fires. Turn it off to keep this engine pointing straight while the others steer.")
                        : Loc.T("The nozzle stays fixed and only pushes straight. Turn it on to let this engine help steer while it fires.");
                    return 1;
                }
                return 0;
            case PartSettingTarget.EngineGimbalCentre:
                // Needs both a gimbal-capable part and a centre. Without a centre the row is
                // skipped even for a gimbal engine.
                if (FirstSelectedPartWhere(EngineGimbal.SupportsToggle) is not null
                    && SelectedGimbalCentre() is var (worldX, swivelY))
                {
                    // The centre arrives as a world X and a swivel Y from the deconstructed tuple.
                    // No Min or Max is passed to this row.
                    AddGimbalCentreSetting(root, worldX, swivelY, row.Label);
                    return 1;
                }
                return 0;
            case PartSettingTarget.ParachuteCanopyCount:
                if (FirstSelectedPartWhere(DefIsParachute) is { } chute)
                {
                    // The starting count comes from the first parachute found, even when several
                    // parachutes are selected.
                    AddParachuteCanopySetting(root, chute.ParachuteCanopyCount, row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            case PartSettingTarget.ParachuteAutoFullDeploy:
                if (FirstSelectedPartWhere(DefIsParachute) is not null)
                {
                    // The flag query is given the whole selected id set, with DefIsParachute as
                    // the filter. The canopy row above reads a single part.
                    var autoFull = SelectedPartFlagEnabled(_selectedInstanceIds, DefIsParachute,
                        p => p.ParachuteAutoFullDeploy);
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Auto full deploy")),
                        autoFull, () => ToggleSelectedParachuteAutoFull()).TooltipText = autoFull
                        ? Loc.T("The reefed canopy opens fully on its own once low and slow enough")
                        : Loc.T("The canopy stays reefed until you tap it again");
                    return 1;
                }
                return 0;
            case PartSettingTarget.CrewCount:
                // A single cabin gets both the crew count and the spares rows, hence 2.
                if (SelectedSingleCabin() is var (cabinPart, cabinCapacity))
                {
                    // Crew count is added before spares, so the cabin's two rows appear in that
                    // order.
                    AddCrewCountSetting(root, cabinPart, cabinCapacity);
                    AddSparesSetting(root, cabinPart);
                    return 2;
                }
                return 0;
            case PartSettingTarget.Spares:
                // A single store gets only the spares row.
                if (SelectedSingleStore() is { } storePart)
                {
                    AddSparesSetting(root, storePart);
                    return 1;
                }
                return 0;
            case PartSettingTarget.ControlSurfaceStartEnabled:
                // A part counts as a control surface only when WingControlDeflectionRad is above
                // zero, so a part with zero deflection gets no row. The same lambda is repeated
                // for the flag query, so both look at the same parts.
                if (FirstSelectedPartWhere(def => def.WingControlDeflectionRad > 0) is not null)
                {
                    var surfaceEnabled = SelectedPartFlagEnabled(_selectedInstanceIds,
                        def => def.WingControlDeflectionRad > 0,
                        p => p.ControlSurfaceEnabled);
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Steering starts")),
                        surfaceEnabled, () => ToggleSelectedControlSurfaceDefault()).TooltipText = Loc.T(
                        "Off holds this control surface neutral. Tap it in flight or use staging to switch steering on or off.");
                    return 1;
                }
                return 0;
            case PartSettingTarget.WheelHubMount:
                if (SelectedHubMountState() is bool mounted)
                {
                    // The hint follows the current mount state. When mounted, it explains how to
                    // show the strut again. When not mounted, it explains what turning the mount
                    // on does.
                    AddPartSettingsToggleWithHint(root, Loc.T(row.Label ?? Loc.Mark("Hub mount")), mounted,
                        mounted
                        ? Loc.T("Just the wheel: it mounts at the top of the tire. Turn off to show the strut.")
                        : Loc.T("Hide the strut: the wheel mounts at the top of the tire."),
                        () => ToggleSelectedHubMount());
                    return 1;
                }
                return 0;
            case PartSettingTarget.WheelStartEnabled:
                // Requires a wheel category in the selection and a part whose def passes
                // DefIsWheel.
                if (SelectionHasCategory(PartCategory.Wheel)
                    && FirstSelectedPartWhere(DefIsWheel) is not null)
                {
                    // The flag query filters with DefIsWheel only. The category check above is not
                    // repeated for it.
                    var wheelOn = SelectedPartFlagEnabled(_selectedInstanceIds, DefIsWheel, p => p.WheelEnabled);
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Drive starts on")),
                        wheelOn, () => ToggleSelectedWheelDefault()).TooltipText = Loc.T("Off: the wheel rolls freely until you switch its motor on in flight");
                    return 1;
                }
                return 0;
            case PartSettingTarget.WheelSuspensionScale:
                if (SelectionHasCategory(PartCategory.Wheel)
                    && FirstSelectedPartWhere(DefIsWheel) is { } suspensionSource)
                {
                    // Descriptor bounds are clamped to 0.25..4 even if they are wider. For
                    // example, a Min of 0.1 becomes 0.25, and a missing Max becomes 4. Values snap
                    // in 0.25 steps.
                    AddWheelScaleSetting(root, Loc.T(row.Label ?? Loc.Mark("Stiffness")),
                        suspensionSource.WheelSuspensionScale, Math.Max(0.25, row.Min ?? 0.25),
                        Math.Min(4.0, row.Max ?? 4.0), step: 0.25,
                        SetSelectedWheelSuspensionScale);
                    return 1;
                }
                return 0;
            case PartSettingTarget.WheelTorqueScale:
                if (SelectionHasCategory(PartCategory.Wheel)
                    && FirstSelectedPartWhere(DefIsWheel) is { } torqueSource)
                {
                    // Torque is clamped to 0..10 and snaps in 0.5 steps. A missing Min or Max
                    // falls back to those limits.
                    AddWheelScaleSetting(root, Loc.T(row.Label ?? Loc.Mark("Torque")),
                        torqueSource.WheelTorqueScale, Math.Max(0, row.Min ?? 0),
                        Math.Min(10.0, row.Max ?? 10.0), step: 0.5,
                        SetSelectedWheelTorqueScale);
                    return 1;
                }
                return 0;
            case PartSettingTarget.StartDeployed:
                if (SelectedPartHasDeploy())
                {
                    var deployed = SelectedPartFlagEnabled(_selectedInstanceIds, DefHasDeploy, p => p.DeployedAtSpawn);
                    // With an Embedded value the label reads After build, otherwise At launch. The
                    // callback parses as (i == 1) != deployed, so the toggle runs only when the
                    // tapped entry differs from the current state. For example, with deployed
                    // true, tapping Stowed (0) gives false != true, which is true, so the toggle
                    // runs. Tapping Deployed (1) gives true != true, and the call is skipped.
                    AddPartSettingsChoice(root,
                        Embedded != null ? Loc.T("After build") : Loc.T("At launch"),
                        new[] { Loc.T("Stowed"), Loc.T("Deployed") }, deployed ? 1 : 0, i =>
                        i == 1 != deployed && ToggleSelectedLegDefault());
                    return 1;
                }
                return 0;
            case PartSettingTarget.GeneratorStartOn:
                if (FirstSelectedPartWhere(GeneratorSwitch.IsSwitchable) is not null)
                {
                    // The row shows on when GeneratorOff is false, so the stored flag is the
                    // inverse of what the toggle displays.
                    var generatorOn = SelectedPartFlagEnabled(_selectedInstanceIds,
                        GeneratorSwitch.IsSwitchable, p => !p.GeneratorOff);
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("On at launch")), generatorOn,
                        () => ToggleSelectedGeneratorDefault()).TooltipText = Loc.T(
                        "Tap the part in flight to switch it on or off.");
                    return 1;
                }
                return 0;
            case PartSettingTarget.FuelCellFuel:
                if (FirstSelectedPartWhere(FuelCellFuel.Supports) is { } cellSource
                    && PartCatalog.Resolve(cellSource) is { } cellDef)
                {
                    // Labels are built in the same order as the choices list, so the tapped index
                    // maps straight back to a choice's VariantKey in the callback.
                    var cellChoices = FuelCellFuel.ChoicesOf(cellDef);
                    var cellNames = new string[cellChoices.Count];
                    // Falls back to the first choice when no choice's variant key matches the
                    // resolved def's.
                    var cellCurrent = 0;
                    for (var c = 0; c < cellChoices.Count; c++)
                    {
                        // A choice with no custom fuel name is labelled with the generic
                        // propellant name.
                        cellNames[c] = cellChoices[c].CustomFuel is { } name ? Loc.T(name) : Loc.T("Propellant");
                        // The loop does not stop at a match, so if several choices share the def's
                        // VariantKey, the last one is selected. For example, with keys A, B and a
                        // resolved key B, cellCurrent ends as 1.
                        if (cellChoices[c].VariantKey == cellDef.VariantKey)
                        {
                            cellCurrent = c;
                        }
                    }
                    // The callback calls SetSelectedFuelCellFuel for any tapped index, including
                    // the one already shown.
                    AddPartSettingsChoice(root, Loc.T(row.Label ?? Loc.Mark("Burns")), cellNames, cellCurrent,
                        i => SetSelectedFuelCellFuel(cellChoices[i].VariantKey));
                    return 1;
                }
                return 0;
            case PartSettingTarget.CabinLights:
                if (SelectedPartHasCabinLights())
                {
                    var cabinLightsOn = SelectedPartFlagEnabled(_selectedInstanceIds,
                        DefHasCabinLights, p => p.CabinLightsOn);
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Lights")),
                        cabinLightsOn, () => ToggleSelectedCabinLights());
                    return 1;
                }
                return 0;
            case PartSettingTarget.BeaconMode:
                if (FirstSelectedPartWhere(BeaconPattern.IsNavLight) is { } beaconSource)
                {
                    // The mode's integer value serves both as the initial index and as the value
                    // compared in the callback. The BeaconMode order must therefore match the
                    // Steady, Pulse, Strobe labels.
                    var beaconMode = BeaconPattern.ModeOf(beaconSource);
                    // Tapping the current mode short-circuits and skips SetSelectedBeaconMode,
                    // which receives the raw index rather than a BeaconMode.
                    AddPartSettingsChoice(root, Loc.T(row.Label ?? Loc.Mark("Blink")),
                        new[] { Loc.T("Steady"), Loc.T("Pulse"), Loc.T("Strobe") },
                        (int)beaconMode, i => i != (int)beaconMode
                            && SetSelectedBeaconMode(i)).TooltipText = Loc.T(
                        "Steady stays lit. Pulse is a slow on and off. Strobe is two quick flashes, then a rest");
                    return 1;
                }
                return 0;
            case PartSettingTarget.BeaconPeriod:
                // A Steady light gets no period row. Because the row is decided at render time, it
                // appears or vanishes only when the panel is built again after a mode change.
                if (FirstSelectedPartWhere(BeaconPattern.IsNavLight) is { } periodSource
                    && BeaconPattern.ModeOf(periodSource) != BeaconMode.Steady)
                {
                    // The value shown comes from BeaconPattern.EffectivePeriod of the mode and the
                    // stored BeaconPeriodSeconds, not from the stored seconds alone.
                    AddBeaconPeriodSetting(root, Loc.T(row.Label ?? Loc.Mark("Blink period")),
                        BeaconPattern.EffectivePeriod(BeaconPattern.ModeOf(periodSource),
                            periodSource.BeaconPeriodSeconds));
                    return 1;
                }
                return 0;
            case PartSettingTarget.HalfFairing:
                if (SelectedHalfFairingState() is bool halfShell)
                {
                    // The tooltip is chosen from the state at render time. When on, it explains
                    // how two halves close. When off, it describes placing a single half.
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Half fairing")), halfShell,
                        () => ToggleSelectedHalfFairing()).TooltipText = halfShell
                        ? Loc.T("One half of the shell. Two halves meeting at their cut edges close into a full fairing")
                        : Loc.T("Place only one half of this fairing, keeping its outer wall where it is");
                    return 1;
                }
                return 0;
            case PartSettingTarget.CargoBay:
                // Five checks run in order: Career access, then a selected part whose def supports
                // a cargo bay, then a resolved def, then the support test again on that resolved
                // def, then either an existing bay flag or CanBeCargoBay. Any failure adds
                // nothing. The OR keeps the row for a part already marked as a bay even when
                // CanBeCargoBay would refuse it, so the toggle can still switch it off.
                if (CareerCargoBayAccess.CanConfigure(_progressionState)
                    && FirstSelectedPartWhere(CargoBays.DefSupportsCargoBay) is { } bayInstance
                    && PartCatalog.Resolve(bayInstance) is { } bayDef
                    && CargoBays.DefSupportsCargoBay(bayDef)
                    && (bayInstance.FairingIsCargoBay || CargoBays.CanBeCargoBay(bayDef, bayInstance)))
                {
                    AddPartSettingsToggle(root, Loc.T(row.Label ?? Loc.Mark("Cargo bay")),
                        bayInstance.FairingIsCargoBay, () => ToggleSelectedCargoBay());
                    // When the part is not a cargo bay yet, only the toggle is shown and the door
                    // rows stay hidden.
                    if (!bayInstance.FairingIsCargoBay)
                    {
                        return 1;
                    }
                    var bayIsHalf = FairingHalves.IsHalf(bayDef);
                    if (!bayIsHalf)
                    {
                        var style = CargoBays.DoorStyleOf(bayInstance, bayDef);
                        // CargoBayDoorStyleIndex maps the style to its label index, and
                        // CargoBayDoorStyles[i] maps a tap back, so both must follow the Split,
                        // Full width, One side order. The current half-door flip flag is passed
                        // along, so a style change keeps the chosen side.
                        var doors = AddPartSettingsChoice(root, Loc.T("Doors"),
                            new[] { Loc.T("Split"), Loc.T("Full width"), Loc.T("One side") },
                            CargoBayDoorStyleIndex(style), i => i != CargoBayDoorStyleIndex(style)
                                && SetSelectedCargoBayDoorStyle(CargoBayDoorStyles[i], bayInstance.CargoBayHalfDoorFlipped));
                        // The fallback arm covers Split and any other style.
                        doors.TooltipText = style switch
                        {
                            CargoBays.DoorStyle.FullWidth => Loc.T("One door across the whole bay, hinged on one wall. Mirror the piece to hinge it on the other wall"),
                            CargoBays.DoorStyle.OneSide => Loc.T("Only this half opens, swinging up on the center line. The other half stays shut, and only payload under the door is released. Tap again to open the other half"),
                            _ => Loc.T("Two doors split down the middle, each hinged on its outer wall"),
                        };
                        if (style == CargoBays.DoorStyle.OneSide)
                        {
                            var swap = UiKit.OutlinedButton(Loc.T("SWAP SIDE"), () =>
                            {
                                // The click plays only when UiAudio.Instance is not null. The side
                                // flip runs either way.
                                UiAudio.Instance?.PlayClick();
                                // Keeps the Half style and flips only the side flag, so the other
                                // half becomes the opening door.
                                if (SetSelectedCargoBayDoorStyle(style, !bayInstance.CargoBayHalfDoorFlipped))
                                {
                                    Callable.From(RebuildPartSettingsPopup).CallDeferred();
                                }
                            }, icon: LucideIcons.ArrowLeftRight);
                            swap.Name = "CargoBaySwapSide";
                            // The tooltip names the current side through CargoBayDoorStyleLabel
                            // before offering the swap.
                            swap.TooltipText = Loc.F("{0}. Swap to open the other half instead",
                                CargoBayDoorStyleLabel(bayInstance, style));
                            root.AddChild(swap);
                        }
                    }
                    // Same parse as the deploy row: (i == 1) != CargoBayOpenAtSpawn. Only a tap on
                    // the other state calls ToggleSelectedCargoBayStartOpen.
                    AddPartSettingsChoice(root, Loc.T("Doors at launch"),
                        new[] { Loc.T("Closed"), Loc.T("Open") }, bayInstance.CargoBayOpenAtSpawn ? 1 : 0,
                        i => i == 1 != bayInstance.CargoBayOpenAtSpawn
                            && ToggleSelectedCargoBayStartOpen()).TooltipText = bayInstance.CargoBayOpenAtSpawn
                        ? Loc.T("The bay launches with its doors already open; welded payload stays attached until the doors are cycled")
                        : Loc.T("The bay launches closed");
                    // A half shell skips the door style row, leaving the bay toggle and the launch
                    // doors row for 2. A full shell adds the door style row for 3.
                    return bayIsHalf ? 2 : 3;
                }
                return 0;
            case PartSettingTarget.FairingWeldContents:
                if (FirstSelectedPartWhere(DefIsFairing) is not null)
                {
                    // The flag is read with DefIsFairing, the same predicate as the check above,
                    // and the node gets a fixed name.
                    AddPartSettingsToggleWithHint(root, Loc.T(row.Label ?? Loc.Mark("Weld to parts inside")),
                        SelectedPartFlagEnabled(_selectedInstanceIds, DefIsFairing, p => p.FairingWeldsContents),
                        Loc.T("Off: a payload can leave a closed shell."),
                        ToggleSelectedFairingWeldsContents).Name = "FairingWeldContents";
                    return 1;
                }
                return 0;
            case PartSettingTarget.FairingKeptFaces:
                // Kept faces and separation force need a jettisonable fairing. Stay together needs
                // a splittable one. The two predicates are separate.
                if (FirstSelectedPartWhereInstance(IsJettisonableFairing) is not null)
                {
                    // Only the label is passed from the descriptor; this row takes no Min or Max.
                    AddFairingKeptFacesSetting(root, row.Label);
                    return 2;
                }
                return 0;
            case PartSettingTarget.FairingStayTogether:
                if (FirstSelectedPartWhereInstance(IsSplittableFairing) is not null)
                {
                    // The flag is read through the Instance variant with IsSplittableFairing, the
                    // same test that made the row appear.
                    AddPartSettingsToggleWithHint(root, Loc.T(row.Label ?? Loc.Mark("Stay together")),
                        SelectedPartFlagEnabledInstance(_selectedInstanceIds, IsSplittableFairing,
                            p => p.FairingStaysTogether),
                        Loc.T("Jettisons as one piece, not two halves."),
                        ToggleSelectedFairingStaysTogether).Name = "FairingStayTogether";
                    return 1;
                }
                return 0;
            case PartSettingTarget.FairingSeparationForce:
                if (FirstSelectedPartWhereInstance(IsJettisonableFairing) is { } fairingInstance)
                {
                    // The starting force scale comes from the first jettisonable fairing, and the
                    // descriptor bounds go through unchanged.
                    AddFairingSeparationForceSetting(root, fairingInstance.SeparationImpulseScale,
                        row.Label, row.Min, row.Max);
                    return 1;
                }
                return 0;
            // An unknown target adds nothing.
            default:
                return 0;
        }
    }
}
