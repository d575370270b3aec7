/*
 * Builds the preset rocket, probe, rover, plane and boat blueprints used by career missions, each
 * as a fresh GridBlueprint whose GridParts sit on an integer grid. GuidedStart maps a mission id
 * to one starter layout and passes any non-empty result through CareerLiveryRandomizer. Many
 * presets are derived rather than written out in full. A base such as OrbitalLauncher,
 * TwoStageTrainer, OrbitTrainer, MoonProbe or FarDockingCraft is built, its parts are copied by
 * instance id with some dropped, replaced or shifted, new parts are appended, and the result comes
 * from the base's With. The private Part helper creates the parts, filling in catalog id, size,
 * position, mirroring and crew count. Coordinates stack parts as if one grid cell were 0.2 m of
 * part size: a 2.0 m engine at y 0 is topped by a tank at y 10.
 */
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Core.Career;

/// <summary>
/// Has no fields or shared state. Each method builds its base layout afresh on every call, so a
/// derived preset works on a new base rather than on one instance shared between callers.
/// </summary>
public static class CareerBlueprints
{
    /// <summary>
    /// Mission ids are matched exactly, as case-sensitive ordinal strings. Any id not listed, and a
    /// null id, falls to the discard arm, so callers must handle a null result for missions without
    /// a guided layout.
    /// </summary>
    public static GridBlueprint? GuidedStart(string missionId) {
        // venus_orbit_docking and mars_orbit_docking share one builder and differ only in the name
        // passed in. your_first_orbit and south_pole map to builders whose Parts list is empty.
        var starter = missionId switch {
            "make_it_yours" => FirstRocket(),
            "two_stage_flight" => TwoStageFlightTrainer(),
            "your_first_orbit" => FirstOrbitBuilderStart(),
            "separate_launch_docking" => SeparateLaunchDockingStarter(),
            "south_pole" => SouthPoleBuilderStart(),
            "clean_break" => CleanBreakStarter(),
            "electricity" => ElectricityStarter(),
            "venus_orbit_docking" => InterplanetaryDockingStarter("Venus Docking Rocket"),
            "mars_orbit_docking" => InterplanetaryDockingStarter("Mars Docking Rocket"),
            _ => null,
        };
        // A null starter, or one with no parts, is returned untouched, so the two empty builder
        // layouts skip the livery step; the short-circuit || means Parts is only read once starter
        // is known to be non-null. Any other starter goes to CareerLiveryRandomizer.Apply, and
        // UsesStockAppearance decides per mission id whether the stock appearance is requested.
        return starter is null || starter.Parts.Count == 0
            ? starter
            : CareerLiveryRandomizer.Apply(starter, stockAppearance: CareerLiveryRandomizer.UsesStockAppearance(missionId));
    }

    /// <summary>
    /// Separate-launch docking rocket for interplanetary docking missions,
    /// with tapering disabled on both of its tanks.
    /// </summary>
    public static GridBlueprint InterplanetaryDockingStarter(string name) {
        // Starts from a new separate-launch docking rocket, so the docking port and the four RCS
        // thrusters are already in place before the tank flags are changed.
        var launcher = SeparateLaunchDockingStarter();
        // An array of the same length keeps every part at its original index; the loop only
        // substitutes entries and never adds or drops one.
        var parts = new GridPart[launcher.Parts.Count];
        for (var i = 0; i < parts.Length; i++) {
            // Parts that are not tanks are stored as the same object the launcher built, not as
            // copies.
            var part = launcher.Parts[i];
            // Matches the two tanks, booster_tank and upper_tank; the engines, separator, pod,
            // fins, dock and RCS thrusters fall to the other branch.
            var lowerTank = part.InstanceId is "booster_tank" or "upper_tank";
            // The initializer sets TaperDisabled on the new GridPart built from the tank, and this
            // statement leaves the launcher's own part object unchanged.
            parts[i] = lowerTank ? new GridPart(part) { TaperDisabled = true } : part;
        }
        // Only name and parts are passed to With. The name supplied by GuidedStart is the only
        // thing that tells the Venus and Mars variants apart.
        return launcher.With(name: name, parts: parts);
    }
    /// <summary>No garage builder layout is stored for the First Orbit mission.</summary>
    public static GridBlueprint FirstOrbitBuilderStart() => new() {
        Name = "First Orbit",
        Parts = [],
    };

    /// <summary>Orbital launcher without its parachute, carrying a docking port and two RCS pairs.</summary>
    public static GridBlueprint SeparateLaunchDockingStarter() {
        // OrbitalLauncher supplies the stack: booster engine at y 0, wide booster tank 10 to 34,
        // separator at 34, upper engine 35 to 48, upper tank 48 to 64, pod 64 to 72 and the chute
        // at 72.
        var source = OrbitalLauncher();
        // The capacity is only a starting size; the list grows if more parts are added.
        var parts = new List<GridPart>(source.Parts.Count + 4);
        for (var i = 0; i < source.Parts.Count; i++) {
            // The parachute is the only part dropped. The docking port added below takes its
            // height on top of the pod.
            if (source.Parts[i].InstanceId == "chute") continue;
            parts.Add(source.Parts[i]);
        }

        // The 0.8 m port is 4 cells wide. At x 2 it spans cells 2 to 6, centred over the
        // 8-cell-wide pod at 0 to 8, and at y 72 it rests directly on the pod's top.
        parts.Add(Part("dock", new PartChoice("docking_port", null, 0.8, 0.2), 2, 72));
        // Each RCS thruster is 0.4 m, or 2 cells, wide. The mirrored left unit at x -2 ends at the
        // upper tank's left edge, x 0, and the right unit at x 8 starts at its right edge; y 49
        // lies inside the upper tank's span of 48 to 64.
        parts.Add(Part("rcs_upper_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 49, mirrored: true));
        parts.Add(Part("rcs_upper_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 49));
        // The second pair repeats the same x positions at y 60, 11 cells above the first pair and
        // still on the upper tank.
        parts.Add(Part("rcs_lower_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 60, mirrored: true));
        parts.Add(Part("rcs_lower_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 60));

        // The stage list passed here replaces the launcher's: first the booster engine, then the
        // separator together with the upper engine. It has no chute stage because the chute was
        // removed above.
        return source.With(
            name: "Reusable Docking Rocket",
            parts: parts,
            stages: [
                new StageSpec { PartIds = ["booster_engine"] },
                new StageSpec { PartIds = ["separator", "upper_engine"] },
            ]);
    }

    /// <summary>No builder layout is stored for the South Pole mission.</summary>
    public static GridBlueprint SouthPoleBuilderStart() => new() {
        Name = "Southern Marker",
        Parts = [],
    };

    /// <summary>Single-branch trainer: engine, tank, pod, chute.</summary>
    public static GridBlueprint FirstRocket() => new() {
        Name = "Single Stage Trainer",
        Parts = [
            Part("engine", new PartChoice("engine_kestrel", null, 1.6, 2.0), 0, 0),
            Part("tank",   new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 10),
            Part("pod",    new PartChoice("command_vesta", null, 1.6, 1.6), 0, 26),
            Part("chute",  new PartChoice("parachute", null, 0.4, 0.2), 3, 34),
        ],
    };

    /// <summary>Electricity trainer: the first rocket under another name.</summary>
    public static GridBlueprint ElectricityStarter() => FirstRocket().With(name: "Power Trainer");

    /// <summary>Two-stage trainer: booster and upper stage stacked on one column.</summary>
    public static GridBlueprint TwoStageFlightTrainer() => new() {
        Name = "Simple Two Stages",
        Parts = [
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 32),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -42),
            Part("p4", new PartChoice("separator", null, 1.6, 0.2), -4, 0),
            new GridPart(Part("p5", new PartChoice("engine_hawk_v", null, 1.6, 2.6), -4, 1)) { EngineEnabled = false },
            Part("p8", new PartChoice("parachute", null, 0.4, 0.2), -1, 40),
            Part("p9", new PartChoice("heatshield", null, 1.6, 0.2), -4, 31),
            Part("p10", new PartChoice("separator", null, 1.6, 0.2), -4, 30),
            Part("p20", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, 14),
            Part("p21", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -32),
            Part("p23", new PartChoice("fin_raked", null, 1.6, 2.4), -12, -33),
            Part("p24", new PartChoice("fin_raked", null, 1.6, 2.4), 4, -33, mirrored: true),
        ],
        Stages = [
            new StageSpec { PartIds = ["p4", "p5"] },
            new StageSpec { PartIds = ["p10"] },
        ],
    };

    /// <summary>Proven two-stage design for the Clean Break mission.</summary>
    public static GridBlueprint TwoStageTrainer() => new() {
        Name = "Clean Break Proven Design",
        Parts = [
            Part("booster_engine", new PartChoice("engine_hawk", null, 1.6, 2.0), 0, 0),
            Part("booster_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 10),
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 26),
            new GridPart(Part("upper_engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 27)) { EngineEnabled = false },
            Part("upper_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 40),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 56),
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 64),
        ],
        Stages = [
            new StageSpec { PartIds = ["booster_engine"] },
            new StageSpec { PartIds = ["separator", "upper_engine"] },
            new StageSpec { PartIds = ["chute"] },
        ],
    };

    /// <summary>Derived for the Clean Break builder start.</summary>
    public static GridBlueprint CleanBreakStarter() {
        // The proven Clean Break design, with its three stages, is the starting point; only the
        // upper engine and the stage list change.
        var source = TwoStageTrainer();
        // Same index-preserving copy as in InterplanetaryDockingStarter: the array length equals
        // the source count and every slot is filled in the loop.
        var parts = new GridPart[source.Parts.Count];
        for (var i = 0; i < parts.Length; i++) {
            var part = source.Parts[i];
            // TwoStageTrainer builds upper_engine with EngineEnabled false. Here it is replaced by
            // a copy with EngineEnabled true, and every other part is reused as the same object.
            parts[i] = part.InstanceId == "upper_engine" ? new GridPart(part) { EngineEnabled = true } : part;
        }
        // The single stage lists only the upper engine, so the booster engine, separator and chute
        // appear in no stage of the result. "Clean Break" is passed as With's first, positional
        // argument.
        return source.With("Clean Break", parts: parts,
            stages: [new StageSpec { PartIds = ["upper_engine"] }]);
    }

    /// <summary>
    /// First orbital launcher: a wide finned booster stage below an inline
    /// upper stage with pod and parachute.
    /// </summary>
    public static GridBlueprint OrbitalLauncher() => new() {
        Name = "First Orbit Proven Design",
        Parts = [
            Part("booster_engine", new PartChoice("engine_hawk", null, 1.6, 2.0), 0, 0),
            Part("booster_tank", new PartChoice("fuel_tank", null, 2.4, 4.8), -2, 10),
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 34),
            new GridPart(Part("upper_engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 35)) { EngineEnabled = false },
            Part("upper_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 48),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 64),
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 72),
            Part("fin_l", new PartChoice("fin", null, 0.8, 1.6), -6, 10),
            Part("fin_r", new PartChoice("fin", null, 0.8, 1.6), 10, 10, mirrored: true),
        ],
        Stages = [
            new StageSpec { PartIds = ["booster_engine"] },
            new StageSpec { PartIds = ["separator", "upper_engine"] },
            new StageSpec { PartIds = ["chute"] },
        ],
    };

    /// <summary>Passive docking target for the orbital handshake.</summary>
    public static GridBlueprint OrbitalHandshakeTarget() => new() {
        Name = "Orbital Handshake Target",
        Parts = [
            Part("p1", new PartChoice("fuel_tank", null, 1.6, 6.4), -4, -14),
            Part("p2", new PartChoice("engine_kite", null, 0.8, 1.2), -2, -20),
            Part("p3", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -14),
            Part("p4", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -14, mirrored: true),
            Part("p11", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, 16),
            Part("p12", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, 16, mirrored: true),
            Part("p13", new PartChoice("docking_port", null, 0.8, 0.2), -2, 22),
            Part("p14", new PartChoice("probe_core", null, 1.6, 0.4), -4, 18),
            Part("p15", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 20),
        ],
        Decals = [new Decal { InstanceId = "d0", AssetId = "United States", GridX = -3, GridY = -11, WidthCells = 5, HeightCells = 3, SubX = 0.9126348495483398, SubY = 0.44938182830810547, FreeW = 4.191344738006592, FreeH = 2.1444902420043945, TargetPartInstanceIds = ["p1"], AnchorPartInstanceId = "p1" }],
    };

    /// <summary>Active chaser for the orbital handshake.</summary>
    public static GridBlueprint OrbitalHandshakeChaser() => new() {
        Name = "Orbital Handshake Chaser",
        Parts = [
            Part("p4", new PartChoice("rcs_2_3", null, 0.4, 0.6), -8, -12, mirrored: true),
            Part("p11", new PartChoice("rcs_2_3", null, 0.4, 0.6), 6, 9),
            Part("p12", new PartChoice("rcs_2_3", null, 0.4, 0.6), -8, 9, mirrored: true),
            Part("p13", new PartChoice("docking_port", null, 0.8, 0.2), -2, 22),
            Part("p16", new PartChoice("command_pallas", null, 2.4, 2.0), -6, 12),
            Part("p20", new PartChoice("fuel_tank", null, 2.4, 4.8), -6, -12),
            Part("p22", new PartChoice("engine_hawk_v", null, 1.6, 2.6), -4, -25),
            Part("p24", new PartChoice("rcs_2_3", null, 0.4, 0.6), 6, -12),
        ],
        Decals = [new Decal { InstanceId = "d14", AssetId = "Europe", GridX = -3, GridY = -10, WidthCells = 6, HeightCells = 3, TargetPartInstanceIds = ["p20"], AnchorPartInstanceId = "p20" }],
    };

    /// <summary>Single-branch orbit trainer with the reaction wheel below the pod and a parachute on top.</summary>
    public static GridBlueprint SidewaysTrainer() => new() {
        Name = "Orbit Trainer",
        Parts = [
            Part("engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 0),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 13),
            Part("wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 29),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 31),
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 39),
        ],
    };

    /// <summary>Single-branch orbit trainer: engine, tank, pod, wheel and an RCS pair.</summary>
    static GridBlueprint OrbitTrainer() => new() {
        Name = "Orbit Trainer",
        Parts = [
            Part("engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 0),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 13),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 29),
            Part("wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 37),
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 18, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 18),
        ],
    };

    /// <summary>Venus transfer vehicle: the orbit trainer with five extra streamlined tanks.</summary>
    public static GridBlueprint VenusCrossingTrainer()
        => TransferTrainer(
            5,
            "Venus Crossing Vehicle",
            new PartChoice("solar_panel", null, 0.2, 0.6),
            streamlined: true);

    /// <summary>Mars transfer vehicle: the orbit trainer with five extra streamlined tanks.</summary>
    public static GridBlueprint MarsCrossingTrainer()
        => TransferTrainer(
            5,
            "Mars Crossing Vehicle",
            new PartChoice("solar_panel", null, 0.2, 0.6),
            streamlined: true);

    /// <summary>Single-tank Jupiter departure probe.</summary>
    public static GridBlueprint JupiterTransferVehicle()
        => JovianRefuelingProbe("Jupiter Transfer Probe", 1, "departure_tank");

    /// <summary>Two-tank fuel depot vehicle for the Jupiter system.</summary>
    public static GridBlueprint JupiterFuelTanker()
        => JovianRefuelingProbe("Jupiter Fuel Depot", 2, "tanker_tank_a");

    /// <summary>Chemical + solar Io-system probe for the Ganymede relay check.</summary>
    public static GridBlueprint IoGanymedeProbe() => new() {
        Name = "Io-Ganymede Probe",
        Parts = [
            Part("engine", new PartChoice("engine_peregrine", null, 2.4, 2.8), 0, 0),
            Part("tank", new PartChoice("fuel_tank", null, 2.4, 4.8), 0, 14),
            Part("battery", new PartChoice("battery_slim", null, 2.4, 0.6), 0, 38),
            Part("probe", new PartChoice("probe_core", null, 2.4, 0.6), 0, 41),
            Part("port", new PartChoice("docking_port", null, 2.4, 0.6), 0, 44),
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 18, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 12, 18),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 30, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 12, 30)) { DeployedAtSpawn = true },
            new GridPart(Part("leg_l", new PartChoice("landing_leg", null, 0.8, 0.8), -4, 14, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("leg_r", new PartChoice("landing_leg", null, 0.8, 0.8), 12, 14)) { DeployedAtSpawn = true },
        ],
    };

    /// <summary>Ganymede relay: the Io-Ganymede probe without landing legs.</summary>
    public static GridBlueprint GanymedeRelay() => new() {
        Name = "Ganymede Relay",
        Parts = [
            Part("engine", new PartChoice("engine_peregrine", null, 2.4, 2.8), 0, 0),
            Part("tank", new PartChoice("fuel_tank", null, 2.4, 4.8), 0, 14),
            Part("battery", new PartChoice("battery_slim", null, 2.4, 0.6), 0, 38),
            Part("probe", new PartChoice("probe_core", null, 2.4, 0.6), 0, 41),
            Part("port", new PartChoice("docking_port", null, 2.4, 0.6), 0, 44),
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 18, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 12, 18),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 30, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 12, 30)) { DeployedAtSpawn = true },
        ],
    };

    /// <summary>Carrier with a two-segment cargo bay holding the docking rover.</summary>
    public static GridBlueprint IoSurfaceCarrier() {
        // The engine sits at 0 to 13 and the tank at 13 to 29. The two cargo bay segments are 4.0
        // m, or 20 cells, wide at x -6 to 14 and stack at 29 to 37 and 37 to 45, then the probe
        // core, battery and wheel rise from y 45 to 53. The solar panels start deployed, while the
        // landing legs at y 12 start stowed.
        var parts = new List<GridPart> {
            Part("engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 0),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 13),
            new GridPart(Part("bay_lower", new PartChoice("fairing_body", null, 4.0, 1.6), -6, 29)) { FairingIsCargoBay = true },
            new GridPart(Part("bay_upper", new PartChoice("fairing_body", null, 4.0, 1.6), -6, 37)) { FairingIsCargoBay = true },
            Part("carrier_probe", new PartChoice("probe_core", null, 1.6, 0.4), 0, 45),
            Part("carrier_battery", new PartChoice("battery_deep", null, 1.6, 0.8), 0, 47),
            Part("carrier_wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 51),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 51, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 8, 51)) { DeployedAtSpawn = true },
            Part("rcs_low_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 24, mirrored: true),
            Part("rcs_low_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 24),
            Part("rcs_high_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 47, mirrored: true),
            Part("rcs_high_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 47),
            new GridPart(Part("leg_l", new PartChoice("landing_leg", null, 0.4, 0.4), -2, 12, mirrored: true)) { DeployedAtSpawn = false },
            new GridPart(Part("leg_r", new PartChoice("landing_leg", null, 0.4, 0.4), 8, 12)) { DeployedAtSpawn = false },
        };
        // The rover is appended with offset 30: wheels at y 30, battery at 34 and core at 38 to
        // 40, all inside the bay span of 29 to 45. Its ids carry the rover_ prefix, and none of
        // them equals any carrier id, such as carrier_battery or carrier_probe.
        parts.AddRange(IoDockingRoverParts("rover_", 30));
        // Built directly rather than through With, because there is no base blueprint here, and no
        // stage list is given.
        return new() {
            Name = "Io Surface Carrier",
            Parts = parts,
        };
    }

    /// <summary>Wheeled docking rover with a port on each side.</summary>
    public static GridBlueprint IoDockingRover(string name) => new() {
        Name = name,
        Parts = IoDockingRoverParts("rover_", 0),
    };

    /// <summary>
    /// Builds the six rover parts, with ids formed from prefix plus a fixed suffix and every y
    /// shifted by yOffset. This lets the same rover stand alone at y 0 in IoDockingRover or ride
    /// inside the carrier at 30. With yOffset 0 the 4-cell wheels at x 0 and 4 span 0 to 8, the
    /// battery sits at 4 to 8 and the core at 8 to 10. The ports flank the battery at y 4 with
    /// rotations 3 and 1, the same pairing FarDockingCraft uses for its left and right side probes.
    /// </summary>
    private static GridPart[] IoDockingRoverParts(string prefix, int yOffset) => [
        Part(prefix + "wheel_l", new PartChoice("wheel_rover", null, 0.8, 0.8), 0, yOffset, mirrored: true),
        Part(prefix + "wheel_r", new PartChoice("wheel_rover", null, 0.8, 0.8), 4, yOffset),
        Part(prefix + "battery", new PartChoice("battery_deep", null, 1.6, 0.8), 0, yOffset + 4),
        Part(prefix + "core", new PartChoice("probe_core", null, 1.6, 0.4), 0, yOffset + 8),
        new GridPart(Part(prefix + "port_l", new PartChoice("docking_port", null, 0.8, 0.2), -1, yOffset + 4)) { Rotation = 3 },
        new GridPart(Part(prefix + "port_r", new PartChoice("docking_port", null, 0.8, 0.2), 8, yOffset + 4)) { Rotation = 1 },
    ];

    /// <summary>
    /// Lays out a vertical probe whose height grows with tankCount. The peregrine engine is 2.8 m,
    /// or 14 cells, tall, so the first tank starts at y 14, and each 4.8 m tank adds 24 cells.
    /// </summary>
    private static GridBlueprint JovianRefuelingProbe(string name, int tankCount, string firstTankId) {
        // wheelY is the top of the tank column and the base of the battery, probe core and port.
        // For one tank it is 14 + 24 = 38, giving battery 38, probe 41 and port 44, the same
        // heights IoGanymedeProbe uses; for two tanks it is 62.
        var wheelY = 14 + tankCount * 24;
        // The capacity tankCount + 10 equals the final count: the engine, tankCount tanks and the
        // nine fixed parts added after the loop.
        var parts = new List<GridPart>(tankCount + 10) {
            Part("engine", new PartChoice("engine_peregrine", null, 2.4, 2.8), 0, 0),
        };
        for (var i = 0; i < tankCount; i++) {
            // The first tank takes the caller's id, and later tanks are named by a letter from
            // their index, so i = 1 gives tank_b. JupiterFuelTanker therefore gets tanker_tank_a
            // and tank_b, while JupiterTransferVehicle has a single departure_tank.
            var tankId = i == 0 ? firstTankId : $"tank_{(char)('a' + i)}";
            // Each tank is 12 cells wide at x 0 to 12 and starts 24 cells above the previous one,
            // so the tanks touch end to end.
            parts.Add(Part(tankId, new PartChoice("fuel_tank", null, 2.4, 4.8), 0, 14 + i * 24));
        }
        // The lower RCS pair stays at y 18 on the first tank for any count. The upper pair sits 6
        // cells below wheelY and the solar panels 12 cells below it, so they follow the top tank.
        // x -2 and 12 put the 2-cell thrusters flush against both sides of the 12-cell tank, and
        // the 1-cell panels at -1 and 12 likewise.
        parts.AddRange([
            Part("rcs_low_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 18, mirrored: true),
            Part("rcs_low_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 12, 18),
            Part("rcs_high_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, wheelY - 6, mirrored: true),
            Part("rcs_high_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 12, wheelY - 6),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, wheelY - 12, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 12, wheelY - 12)) { DeployedAtSpawn = true },
            Part("battery", new PartChoice("battery_slim", null, 2.4, 0.6), 0, wheelY),
            Part("probe", new PartChoice("probe_core", null, 2.4, 0.6), 0, wheelY + 3),
            Part("port", new PartChoice("docking_port", null, 2.4, 0.6), 0, wheelY + 6),
        ]);
        return new() {
            Name = name,
            Parts = parts,
        };
    }

    /// <summary>
    /// Transfer chassis: the orbit trainer with extra tanks inserted below the pod,
    /// a battery and solar panels; the streamlined form uses wider, shorter tanks,
    /// an upper RCS pair and braced panels.
    /// </summary>
    private static GridBlueprint TransferTrainer(int extraTanks, string name, PartChoice solarPanelId, bool streamlined = false) {
        // tankStride is the height in cells of each inserted tank: 11 for the streamlined 2.2 m
        // tanks set below, and 16 for the stock 3.2 m tank.
        var tankStride = streamlined ? 11 : 16;
        // extraTankStorage is the total lift in cells. For VenusCrossingTrainer and
        // MarsCrossingTrainer, five streamlined tanks give 5 * 11 = 55.
        var extraTankStorage = extraTanks * tankStride;
        // OrbitTrainer's stack is engine 0 to 13, tank 13 to 29, pod 29 to 37 and wheel 37 to 39,
        // with its RCS pair at y 18 on the tank.
        var source = OrbitTrainer();
        var parts = new List<GridPart>();
        // Parts below y 29 (the engine, tank and RCS pair) keep their place. The pod and wheel, at
        // 29 and above, are copied and lifted by extraTankStorage; with 55 the pod moves to 84 and
        // the wheel to 92, opening the gap the new tanks fill.
        foreach (var part in source.Parts) parts.Add(part.GridY < 29
            ? part
            : new GridPart(part) { GridY = part.GridY + extraTankStorage });

        // Tanks stack upward from y 29, the pod's old base, one stride apart, with ids running
        // from transfer_tank_a. With the streamlined stride of 11 they sit at 29, 40, 51, 62 and
        // 73, the last ending at 84 directly under the lifted pod.
        for (var i = 0; i < extraTanks; i++) {
            var tank = Part(
                "transfer_tank_" + (char)('a' + i),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                streamlined ? -2 : 0,
                29 + i * tankStride);
            // Streamlined tanks are resized to 2.4 by 2.2 m, 12 by 11 cells, and their x of -2
            // centres them over the 8-cell column at 0 to 8. The stock form keeps the 1.6 by 3.2 m
            // tank at x 0, which is why its stride is 16.
            parts.Add(streamlined
                ? new GridPart(tank) { WidthMetres = 2.4000000000000004, HeightMetres = 2.2 }
                : tank);
        }

        // 39 is the top of the wheel in OrbitTrainer, so the battery lands on the lifted wheel.
        // With 55 it sits at 94, just above the wheel's 92 to 94.
        parts.Add(Part("battery", new PartChoice("battery_deep", null, 1.6, 0.8), 0, 39 + extraTankStorage));
        if (streamlined) {
            // Puts the upper RCS pair 4 cells above the base of the topmost extra tank. With five
            // streamlined tanks that is 29 + 55 - 11 + 4 = 77, on the tank spanning 73 to 84; with
            // no extra tanks it would be 22, on OrbitTrainer's own tank.
            var rcsY = 29 + extraTankStorage - tankStride + 4;
            // x -4 and 10 put the 2-cell thrusters flush against the 12-cell-wide streamlined
            // tanks, which span -2 to 10.
            parts.Add(Part("rcs_upper_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -4, rcsY, mirrored: true));
            parts.Add(Part("rcs_upper_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 10, rcsY));

            // gateLiftedPodY equals the battery's y, 39 + extraTankStorage, so the braces and
            // panels line up with the battery's lower edge.
            var gateLiftedPodY = 39 + extraTankStorage;
            // The 0.4 m braces are 2 cells wide; at x -2 and 8 they touch the two sides of the
            // 8-cell battery.
            parts.Add(Part("solar_brace_l", new PartChoice("truss", null, 0.4, 0.4), -2, gateLiftedPodY));
            parts.Add(Part("solar_brace_r", new PartChoice("truss", null, 0.4, 0.4), 8, gateLiftedPodY));
            // The left panel goes to -3 when solarPanelId equals the 0.2 by 0.6 m solar panel
            // choice, which puts the 1-cell panel flush against the left brace at -2; otherwise it
            // goes to -4. The right panel is fixed at x 10, against the right brace, which ends at
            // 10.
            var panelX = solarPanelId == new PartChoice("solar_panel", null, 0.2, 0.6) ? -3 : -4;
            parts.Add(new GridPart(Part("solar_l", solarPanelId, panelX, gateLiftedPodY, mirrored: true)) { DeployedAtSpawn = true });
            parts.Add(new GridPart(Part("solar_r", solarPanelId, 10, gateLiftedPodY)) { DeployedAtSpawn = true });
        } else {
            // Without braces the panels mount beside the lifted wheel at 37 + extraTankStorage.
            // The matching 0.2 m panel goes to x -1, flush with the column's left side, and any
            // other choice to -2; the right panel always sits at x 8.
            var translationalBraceOffset = solarPanelId == new PartChoice("solar_panel", null, 0.2, 0.6) ? -1 : -2;
            parts.Add(new GridPart(Part("solar_l", solarPanelId, translationalBraceOffset, 37 + extraTankStorage, mirrored: true)) { DeployedAtSpawn = true });
            parts.Add(new GridPart(Part("solar_r", solarPanelId, 8, 37 + extraTankStorage)) { DeployedAtSpawn = true });
        }
        // Only name and parts are passed to With; OrbitTrainer's initializer sets no stages.
        return source.With(name: name, parts: parts);
    }

    /// <summary>
    /// Single-branch lunar probe: small engine at the base, a narrow banded tank,
    /// an RCS pair, solar panels and a command probe on a truss pyramid.
    /// </summary>
    public static GridBlueprint MoonProbe() => new() {
        Name = "Moon Probe",
        Parts = [
            Part("engine", new PartChoice("engine_kite", null, 0.8, 1.2), 2, 0),
            new GridPart(Part("tank", new PartChoice("fuel_tank", null, 1.6, 3.2), 2, 6)) {
                // The catalog tank is resized to 0.8 by 4.8 m, 4 by 24 cells. It therefore spans y
                // 6 to 30 above the 6-cell kite engine, matches the engine's 4-cell width at x 2,
                // and ends where the truss pyramid begins at y 30.
                WidthMetres = 0.8,
                HeightMetres = 4.800000000000001,
                BaseStyleId = "banded",
                TintRgb = 0xE8742C,
            },
            Part("pyramid_l", new PartChoice("truss_corner", null, 0.2, 0.2), 2, 30, mirrored: true),
            Part("pyramid_r", new PartChoice("truss_corner", null, 0.2, 0.2), 5, 30),
            Part("pyramid_base", new PartChoice("truss", null, 0.4, 0.4), 3, 30),
            Part("pyramid_tip", new PartChoice("truss", null, 0.4, 0.4), 3, 32),
            Part("core", new PartChoice("command_probe", null, 0.8, 0.6), 2, 34),
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), 0, 8, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 6, 8),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), 1, 18, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 6, 18)) { DeployedAtSpawn = true },
        ],
    };

    /// <summary>Moon probe with a taller tank and a pair of landing legs.</summary>
    public static GridBlueprint MoonLanderProbe(bool legsDeployedAtSpawn = false) {
        // Derives from a fresh MoonProbe. legsDeployedAtSpawn sets both the legs' spawn state and
        // the name: Moon Return Probe when true, Moon Landing Probe when false.
        var source = MoonProbe();
        // Two extra slots cover the pair of legs appended after the loop.
        var parts = new List<GridPart>(source.Parts.Count + 2);
        for (var i = 0; i < source.Parts.Count; i++) {
            var part = source.Parts[i];
            // The tank grows from 4.8 to 6.4 m, 24 to 32 cells, and now ends at y 38, so the
            // pyramid moves 8 cells up (30 to 38, tip 32 to 40) and the core from 34 to 42. The
            // solar panels and RCS pair are moved to fixed heights of 30 and 34, onto the upper
            // part of the lengthened tank.
            parts.Add(part.InstanceId switch {
                "tank" => new GridPart(part) { HeightMetres = 6.4 },
                "solar_l" or "solar_r" => new GridPart(part) { GridY = 30 },
                "rcs_l" or "rcs_r" => new GridPart(part) { GridY = 34 },
                "pyramid_l" or "pyramid_r" or "pyramid_base" => new GridPart(part) { GridY = 38 },
                "pyramid_tip" => new GridPart(part) { GridY = 40 },
                "core" => new GridPart(part) { GridY = 42 },
                _ => part,
            });
        }
        // The 2-cell legs at x 0 and 6 flank the 4-cell tank, which spans 2 to 6, at y 16 on the
        // lengthened tank.
        parts.AddRange([
            new GridPart(Part("leg_l", new PartChoice("landing_leg", null, 0.4, 0.4), 0, 16, mirrored: true)) { DeployedAtSpawn = legsDeployedAtSpawn },
            new GridPart(Part("leg_r", new PartChoice("landing_leg", null, 0.4, 0.4), 6, 16)) { DeployedAtSpawn = legsDeployedAtSpawn },
        ]);
        // Only the name and parts are passed to With; MoonProbe sets no stages.
        return source.With(
            name: legsDeployedAtSpawn ? "Moon Return Probe" : "Moon Landing Probe",
            parts: parts);
    }

    /// <summary>Moon return probe rebuilt as a refueling probe with a probe core, mount and docking port.</summary>
    public static GridBlueprint MoonRefuelingProbe() {
        // The base is the lander built with its legs deployed at spawn; its name is replaced at
        // the end.
        var source = MoonLanderProbe(legsDeployedAtSpawn: true);
        var parts = new List<GridPart>(source.Parts.Count + 3);
        // The capacity leaves room for three extra parts, but the list grows past it as more are
        // added.
        foreach (var part in source.Parts) {
            // Each handled case ends in continue so it skips the plain Add below. Parts not named
            // in a case, such as the engine, solar panels and the RCS pair at y 34, fall through
            // and are kept unchanged.
            switch (part.InstanceId) {
                // The four truss pyramid parts are dropped; the mount and supports added after the
                // loop take their place under the new probe core.
                case "pyramid_l" or "pyramid_r" or "pyramid_base" or "pyramid_tip":
                    continue;
                case "tank":
                    // The tank keeps its lengthened size and position and changes only its id, to
                    // return_tank.
                    parts.Add(new GridPart(part) { InstanceId = "return_tank" });
                    continue;
                case "core":
                    // The 0.8 m command probe is replaced by a 1.6 by 0.4 m probe core, 8 cells
                    // wide at x 0, placed at y 42 where the lander had its core, so it occupies 42
                    // to 44.
                    parts.Add(Part("probe", new PartChoice("probe_core", null, 1.6, 0.4), 0, 42));
                    continue;
                case "leg_l" or "leg_r":
                    parts.Add(new GridPart(part) { GridY = 16 });
                    continue;
            }
            // Parts reach this line only when no case above matched.
            parts.Add(part);
        }
        // The 0.8 m truss mount at x 2 is 4 cells square and fills y 38 to 42, between the tank
        // top and the probe core.
        parts.Add(Part("probe_mount", new PartChoice("truss", null, 0.8, 0.8), 2, 38));
        // The support corners sit on either side of the mount at x 0 and 6, at y 40 with rotation
        // 2; the right one is mirrored.
        parts.Add(new GridPart(Part("probe_support_l", new PartChoice("truss_corner", null, 0.4, 0.4), 0, 40)) { Rotation = 2 });
        parts.Add(new GridPart(Part("probe_support_r", new PartChoice("truss_corner", null, 0.4, 0.4), 6, 40, mirrored: true)) { Rotation = 2 });
        // Adds a second RCS pair at MoonProbe's original y 8 positions, alongside the pair the
        // lander moved to y 34. Its ids, rcs_lo_l and rcs_lo_r, differ from the kept rcs_l and
        // rcs_r.
        parts.Add(Part("rcs_lo_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), 0, 8, mirrored: true));
        parts.Add(Part("rcs_lo_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 6, 8));
        // The return port at x 2 is centred on the 8-cell probe core and rests on its top at y 44.
        parts.Add(Part("return_port", new PartChoice("docking_port", null, 0.8, 0.2), 2, 44));

        // Only the name and parts are passed to With.
        return source.With(name: "Moon Refueling Probe", parts: parts);
    }

    /// <summary>High-orbit depot built on the far-docking craft with a longer main tank.</summary>
    public static GridBlueprint HighOrbitFuelDepot() {
        // Builds the far-docking base with a banded hull style and flat accent style and the name
        // Highwatch Depot; With below is given only parts.
        var source = FarDockingCraft("Highwatch Depot", 0xC9CCD1, "banded", 0xC9A227, "flat");
        // Every source part is kept, some as modified copies, so the count is known in advance.
        var parts = new List<GridPart>(source.Parts.Count);
        // Besides the tank, the engine moves from -26 to -42, keeping its 10 cells directly under
        // the new tank base. The lower RCS pair moves from -17 to -33, staying one cell below the
        // tank base as before.
        for (var i = 0; i < source.Parts.Count; i++) {
            var part = source.Parts[i];
            // tank_main becomes depot_tank with its base lowered from y -16 to -32, and that copy
            // goes to PartVariants.Sized together with the resolved catalog entry for a 1.6 by 6.4
            // m fuel tank. At 6.4 m, 32 cells, a tank starting at -32 still ends at y 0 under
            // tank_top, as the 16-cell original did from -16. tank_top and port only change their
            // ids.
            parts.Add(part.InstanceId switch {
                "tank_main" => PartVariants.Sized(
                    new GridPart(part) { InstanceId = "depot_tank", GridY = -32 },
                    PartCatalog.Resolve(new GridPart { InstanceId = "size", CatalogId = "fuel_tank", WidthMetres = 1.6, HeightMetres = 6.4 })!),
                "tank_top" => new GridPart(part) { InstanceId = "depot_header_tank" },
                "port" => new GridPart(part) { InstanceId = "depot_port" },
                "engine" => new GridPart(part) { GridY = -42 },
                "rcs_lo_l" or "rcs_lo_r" => new GridPart(part) { GridY = -33 },
                _ => part,
            });
        }
        // Only parts are passed to With.
        return source.With(parts: parts);
    }

    /// <summary>Crewed return capsule above a small service section.</summary>
    public static GridBlueprint EvaReturnCapsule(
        string name,
        int crewCount,
        int? hullTint,
        string hullStyle,
        int? accentTint)
    {
        // The capsule stacks upward: vernier engine 0 to 6 at x 2, 0.8 m tank 6 to 10, wheel 10 to
        // 12, battery 12 to 16, separator at 16, heatshield at 17, pod 18 to 26 and chute at 26.
        // hullTint and hullStyle go to the tank and accentTint to the battery; a null tint leaves
        // TintRgb null. crewCount replaces the crew count the Part helper took from the catalog
        // for the pod.
        var parts = new GridPart[] {
            Part("engine", new PartChoice("engine_vernier", null, 0.8, 1.2), 2, 0),
            new GridPart(Part("tank", new PartChoice("fuel_tank", null, 1.6, 0.8), 0, 6)) { TintRgb = hullTint, BaseStyleId = hullStyle },
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 7, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 7),
            Part("wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 10),
            new GridPart(Part("battery", new PartChoice("battery_deep", null, 1.6, 0.8), 0, 12)) { TintRgb = accentTint },
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 13, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 8, 13)) { DeployedAtSpawn = true },
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 16),
            Part("heatshield", new PartChoice("heatshield", null, 1.6, 0.2), 0, 17),
            new GridPart(Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 18)) { CrewCount = crewCount },
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 26),
        };
        // The single stage fires the separator, splitting the service section below y 16 from the
        // heatshield, pod and chute above it.
        return new() {
            Name = name,
            Parts = parts,
            Stages = [new StageSpec { PartIds = ["separator"] }],
        };
    }

    /// <summary>Compact reentry trainer: small service section, heatshield, pod and chute.</summary>
    public static GridBlueprint ReentryTrainer() => new() {
        Name = "Reentry Trainer",
        Parts = [
            Part("engine", new PartChoice("engine_vernier", null, 0.8, 1.2), 2, 0),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 0.4), 0, 6),
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 8),
            Part("heatshield", new PartChoice("heatshield", null, 1.6, 0.2), 0, 9),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 10),
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 18),
        ],
        Stages = [new StageSpec { PartIds = ["separator"] }],
    };

    /// <summary>Simple propeller airplane on wheels with solar power.</summary>
    public static GridBlueprint SimpleAirplane() =>
        new() { Name = "Simple Airplane",
            Parts = [
                new GridPart(Part("p167", new PartChoice("propeller_2_3", null, 0.4, 0.6), 0, -2)) { Rotation = 1 },
                Part("p168", new PartChoice("truss", null, 3.2, 0.2), -16, -2),
                Part("p169", new PartChoice("truss", null, 3.2, 0.2), -32, -2),
                Part("p171", new PartChoice("probe_core", null, 1.6, 0.4), -10, -1),
                new GridPart(Part("p174", new PartChoice("engine_ion", null, 0.8, 0.4), -24, -6)) { Rotation = 1 },
                new GridPart(Part("p175", new PartChoice("wing", null, 0.8, 3.6), -28, -1)) { Rotation = 1 },
                Part("p177", new PartChoice("wheel_rover", null, 0.8, 0.8), -4, -7),
                Part("gear_a", new PartChoice("truss", null, 0.8, 0.2), -4, -3),
                Part("p178", new PartChoice("wheel_rover", null, 0.8, 0.8), -19, -7),
                Part("gear_b", new PartChoice("truss", null, 0.8, 0.2), -19, -3),
                new GridPart(Part("p179", new PartChoice("stabilizer", null, 1.2, 1.6), -40, -2)) { Rotation = 1 },
                new GridPart(Part("p180", new PartChoice("truss_corner", null, 0.2, 0.2), -20, -3)) { Rotation = 1 },
                new GridPart(Part("p181", new PartChoice("truss_corner", null, 0.2, 0.2), -21, -4)) { Rotation = 1 },
                new GridPart(Part("p182", new PartChoice("truss_corner", null, 0.2, 0.2), -22, -5)) { Rotation = 1 },
                Part("p184", new PartChoice("truss", null, 0.4, 0.2), -22, -3),
                Part("p185", new PartChoice("truss", null, 0.2, 0.2), -22, -4),
                Part("p186", new PartChoice("truss_corner", null, 0.2, 0.2), -32, 1),
                Part("p187", new PartChoice("truss_corner", null, 0.2, 0.2), -31, 0),
                Part("p188", new PartChoice("truss_corner", null, 0.2, 0.2), -30, -1),
                Part("p189", new PartChoice("truss", null, 0.4, 0.2), -32, -1),
                Part("p190", new PartChoice("truss", null, 0.2, 0.2), -32, 0),
                Part("p191", new PartChoice("truss_corner", null, 0.2, 0.2), -2, 0),
                Part("p192", new PartChoice("truss", null, 0.4, 0.2), -2, -1),
                new GridPart(Part("p193", new PartChoice("solar_panel", null, 0.2, 0.6), -6, 1)) { Rotation = 3 },
                new GridPart(Part("p194", new PartChoice("solar_panel", null, 0.2, 0.6), -9, 1)) { Rotation = 3 },
                Part("battery", new PartChoice("battery_slim", null, 1.6, 0.4), -32, -4) ] };

    /// <summary>Simple propeller boat on a single pontoon.</summary>
    public static GridBlueprint SimpleBoat() =>
        new() { Name = "Simple Boat",
            Parts = [
                Part("p26", new PartChoice("pontoon", null, 8, 1.2), -6, -21),
                Part("p28", new PartChoice("command_probe", null, 0.8, 0.6), -6, -3),
                new GridPart(Part("p30", new PartChoice("truss_corner", null, 0.8, 0.8), 28, -15)) { Rotation = 1 },
                Part("p31", new PartChoice("truss", null, 6.4, 0.8), -4, -15),
                new GridPart(Part("p32", new PartChoice("truss_corner", null, 0.8, 0.8), -12, -15)) { Rotation = 2 },
                Part("p33", new PartChoice("truss", null, 0.8, 0.8), -8, -15),
                new GridPart(Part("p34", new PartChoice("propeller_2_3", null, 0.4, 0.6), 32, -10)) { Rotation = 1 },
                Part("p35", new PartChoice("truss", null, 0.8, 0.8), 28, -11),
                Part("p36", new PartChoice("battery_deep", null, 1.6, 0.8), 0, -11),
                Part("p37", new PartChoice("battery_deep", null, 1.6, 0.8), -8, -11),
                new GridPart(Part("p39", new PartChoice("solar_panel", null, 0.4, 1.2), 10, -7)) { Rotation = 3 },
                new GridPart(Part("p40", new PartChoice("solar_panel", null, 0.4, 1.2), 2, -7)) { Rotation = 3 },
                Part("p43", new PartChoice("reaction_wheel", null, 3.6, 0.8), 10, -11),
                Part("p46", new PartChoice("truss", null, 0.4, 0.4), 8, -11),
                Part("p47", new PartChoice("truss", null, 0.4, 0.4), 8, -9),
                Part("p56", new PartChoice("truss_corner", null, 0.8, 0.8), -2, -7),
                new GridPart(Part("p57", new PartChoice("truss_corner", null, 0.8, 0.8), -10, -7)) { Rotation = 3 },
                Part("p58", new PartChoice("truss", null, 0.8, 0.8), -6, -7) ] };

    /// <summary>Four-wheel rover with a crew pod, reaction wheels, flotation blocks and solar panels.</summary>
    public static GridBlueprint AdvancedRover() =>
        new() { Name = "Advanced Rover",
            Parts = [
                Part("p61", new PartChoice("wheel_rover", null, 1.2, 1.2), 36, -47),
                Part("p81", new PartChoice("reaction_wheel", null, 3.6, 0.8), -8, -36),
                Part("p83", new PartChoice("truss", null, 0.8, 0.8), 37, -41),
                Part("p84", new PartChoice("truss_corner", null, 0.2, 0.2), 41, -41),
                new GridPart(Part("p85", new PartChoice("truss_corner", null, 0.2, 0.2), 36, -41)) { Rotation = 3 },
                Part("p102", new PartChoice("wheel_rover", null, 1.2, 1.2), 26, -47),
                Part("p103", new PartChoice("truss", null, 0.8, 0.8), 27, -41),
                Part("p104", new PartChoice("truss_corner", null, 0.2, 0.2), 31, -41),
                new GridPart(Part("p105", new PartChoice("truss_corner", null, 0.2, 0.2), 26, -41)) { Rotation = 3 },
                Part("p114", new PartChoice("truss", null, 3.2, 0.2), 19, -37),
                Part("p115", new PartChoice("wheel_rover", null, 1.2, 1.2), -10, -47),
                Part("p116", new PartChoice("truss", null, 0.8, 0.8), -9, -41),
                Part("p117", new PartChoice("truss_corner", null, 0.2, 0.2), -5, -41),
                new GridPart(Part("p118", new PartChoice("truss_corner", null, 0.2, 0.2), -10, -41)) { Rotation = 3 },
                Part("p119", new PartChoice("wheel_rover", null, 1.2, 1.2), -20, -47),
                Part("p120", new PartChoice("truss", null, 0.8, 0.8), -19, -41),
                Part("p121", new PartChoice("truss_corner", null, 0.2, 0.2), -15, -41),
                new GridPart(Part("p122", new PartChoice("truss_corner", null, 0.2, 0.2), -20, -41)) { Rotation = 3 },
                Part("p123", new PartChoice("truss", null, 3.2, 0.2), -13, -37),
                Part("p124", new PartChoice("truss", null, 3.2, 0.2), 3, -37),
                new GridPart(Part("p125", new PartChoice("flotation_block", null, 1.6, 0.8), 17, -32)) { Rotation = 2 },
                new GridPart(Part("p126", new PartChoice("solar_panel", null, 0.4, 1.2), -19, -36)) { Rotation = 3 },
                Part("p129", new PartChoice("reaction_wheel", null, 3.6, 0.8), 12, -36),
                new GridPart(Part("p133", new PartChoice("flotation_block", null, 1.6, 0.8), 9, -32)) { Rotation = 2 },
                Part("p135", new PartChoice("truss_corner", null, 0.8, 0.8), 30, -36),
                new GridPart(Part("p136", new PartChoice("truss_corner", null, 0.8, 0.8), -12, -36)) { Rotation = 3 },
                new GridPart(Part("p137", new PartChoice("truss_corner", null, 0.2, 0.2), 31, -38)) { Rotation = 1 },
                new GridPart(Part("p138", new PartChoice("truss_corner", null, 0.2, 0.2), 26, -38)) { Rotation = 2 },
                new GridPart(Part("p139", new PartChoice("truss_corner", null, 0.2, 0.2), 41, -38)) { Rotation = 1 },
                new GridPart(Part("p140", new PartChoice("truss_corner", null, 0.2, 0.2), 36, -38)) { Rotation = 2 },
                new GridPart(Part("p141", new PartChoice("truss_corner", null, 0.2, 0.2), -5, -38)) { Rotation = 1 },
                new GridPart(Part("p142", new PartChoice("truss_corner", null, 0.2, 0.2), -10, -38)) { Rotation = 2 },
                new GridPart(Part("p143", new PartChoice("truss_corner", null, 0.2, 0.2), -15, -38)) { Rotation = 1 },
                new GridPart(Part("p144", new PartChoice("truss_corner", null, 0.2, 0.2), -20, -38)) { Rotation = 2 },
                new GridPart(Part("p145", new PartChoice("command_probe", null, 0.8, 0.6), 31, -32)) { Rotation = 1 },
                Part("p147", new PartChoice("truss", null, 0.8, 0.4), 25, -32),
                Part("p148", new PartChoice("truss", null, 0.8, 0.4), 25, -30),
                Part("p149", new PartChoice("truss", null, 0.4, 0.4), 29, -30),
                Part("p150", new PartChoice("truss", null, 0.4, 0.4), 29, -32),
                new GridPart(Part("p151", new PartChoice("flight_termination_system", null, 0.8, 0.4), 10, -36)) { Rotation = 1 },
                new GridPart(Part("p154", new PartChoice("truss", null, 0.8, 0.4), 7, -32)) { Rotation = 1 },
                new GridPart(Part("p155", new PartChoice("truss_corner", null, 0.4, 0.4), -7, -32)) { Rotation = 3 },
                new GridPart(Part("p156", new PartChoice("solar_panel", null, 0.4, 1.2), 10, -28)) { Rotation = 3 },
                new GridPart(Part("p157", new PartChoice("solar_panel", null, 0.4, 1.2), 18, -28)) { Rotation = 3 },
                Part("p159", new PartChoice("truss", null, 1.6, 0.2), -21, -37),
                Part("p160", new PartChoice("truss", null, 1.6, 0.2), 35, -37),
                Part("p161", new PartChoice("command_vesta", null, 1.6, 1.6), -5, -31),
                new GridPart(Part("p165", new PartChoice("battery_slim", null, 1.6, 0.4), 3, -32)) { Rotation = 1, TintRgb = 0x4A4D52 },
                Part("p167", new PartChoice("parachute", null, 0.4, 0.2), -2, -23),
                new GridPart(Part("p168", new PartChoice("truss", null, 0.8, 0.4), 5, -32)) { Rotation = 1 },
                Part("p170", new PartChoice("truss_corner", null, 0.8, 0.8), 5, -28),
                Part("p171", new PartChoice("truss", null, 1.6, 0.2), -5, -32) ] };

    /// <summary>Two-engine Pallas lander with landing legs deployed by staging.</summary>
    public static GridBlueprint PallasHeavyLander() => new()
    {
        Name = "Pallas Heavy Lander",
        Parts = [
            Part("kite_l", new PartChoice("engine_kite", null, 0.8, 1.2), -6, 0),
            Part("kite_r", new PartChoice("engine_kite", null, 0.8, 1.2), 2, 0),
            new GridPart(Part("tank", new PartChoice("fuel_tank", null, 2.4, 2.4), -6, 6)) { TankFillFraction = 0.65 },
            new GridPart(Part("leg_l", new PartChoice("landing_leg", null, 0.8, 0.8), -10, 6, mirrored: true)) { DeployedAtSpawn = false },
            new GridPart(Part("leg_r", new PartChoice("landing_leg", null, 0.8, 0.8), 6, 6)) { DeployedAtSpawn = false },
            Part("battery", new PartChoice("battery_slim", null, 2.4, 0.6), -6, 18),
            Part("pod", new PartChoice("command_pallas", null, 2.4, 2.0), -6, 21),
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -8, 19, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 6, 19),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -7, 22, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 6, 22)) { DeployedAtSpawn = true },
            Part("port", new PartChoice("docking_port", null, 0.8, 0.2), -2, 31)
        ],
        Stages = [new StageSpec { PartIds = ["leg_l", "leg_r"] }]
    };

    /// <summary>Ishtar probe with heatshield and engine inside a three-piece fairing released in one stage.</summary>
    public static GridBlueprint VenusProbeCarrier() => new()
    {
        Name = "Ishtar Carrier",
        Parts =
        [
            Part("probe_shield", new PartChoice("heatshield", null, 1.6, 0.2), 0, 0),
            Part("probe_core", new PartChoice("probe_ishtar", null, 1.6, 1.4), 0, 1),
            new GridPart(Part("probe_engine", new PartChoice("engine_kite", null, 0.8, 1.2), 2, 8)) { Rotation = 2 },
            Part("payload_base", new PartChoice("fairing_base", null, 2.0, 0.8), -1, 0),
            Part("payload_body", new PartChoice("fairing_body", null, 2.0, 1.6), -1, 4),
            Part("payload_nose", new PartChoice("fairing_nosecone", null, 2.0, 2.4), -1, 12),
        ],
        Stages = [new StageSpec { PartIds = ["payload_base", "payload_body", "payload_nose"] }],
    };

    /// <summary>Probe-controlled wheeled rover above a shielded descent stage.</summary>
    public static GridBlueprint MarsRoverProbe() => new()
    {
        Name = "Mars Rover Probe",
        Parts =
        [
            Part("engine", new PartChoice("engine_kite", null, 0.8, 1.2), 2, 0),
            Part("base_shield", new PartChoice("heatshield", null, 2.4, 0.2), -2, 6),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 0.8), 0, 7),
            Part("shield", new PartChoice("heatshield", null, 3.6, 0.4), -5, 11),
            Part("spacer", new PartChoice("truss", null, 1.6, 0.8), 0, 13),
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 17),
            Part("chassis", new PartChoice("probe_core", null, 2.4, 0.6), -2, 18),
            Part("wheel_l", new PartChoice("wheel_rover", null, 0.8, 0.8), -4, 14, mirrored: true),
            Part("wheel_r", new PartChoice("wheel_rover", null, 0.8, 0.8), 8, 14),
            new GridPart(Part("chute_l", new PartChoice("parachute", null, 0.4, 0.2), -1, 21)) { ParachuteCanopyCount = 2 },
            new GridPart(Part("chute_r", new PartChoice("parachute", null, 0.4, 0.2), 7, 21)) { ParachuteCanopyCount = 2 },
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -3, 18, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 10, 18)) { DeployedAtSpawn = true },
        ],
        Stages = [new StageSpec { PartIds = ["separator"] }],
    };

    /// <summary>Venus return ship: two tanks, RCS, a reaction wheel and a separable pod with heatshield.</summary>
    public static GridBlueprint VenusReturnShip() => new()
    {
        Name = "Venus Return Ship",
        Parts = [
            Part("engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 0),
            Part("tank_a", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 13),
            new GridPart(Part("tank_b", new PartChoice("fuel_tank", null, 1.6, 3.2), -2, 29)) { WidthMetres = 2.4000000000000004, HeightMetres = 2.2 },
            Part("rcs_lo_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 20, mirrored: true),
            Part("rcs_lo_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 20),
            Part("wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 40),
            Part("separator", new PartChoice("separator", null, 1.6, 0.2), 0, 42),
            Part("heatshield", new PartChoice("heatshield", null, 1.6, 0.2), 0, 43),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 44),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 25, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 8, 25)) { DeployedAtSpawn = true },
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 52),
        ],
        Stages = [new StageSpec { PartIds = ["separator"] }],
    };

    /// <summary>Mars ascent vehicle: a legged two-tank booster, an upper stage and a separable pod with heatshield.</summary>
    public static GridBlueprint MarsAscentVehicle() => new()
    {
        Name = "Mars Ascent Vehicle",
        Parts = [
            Part("booster_engine", new PartChoice("engine_hawk", null, 1.6, 2.0), 0, 0),
            Part("booster_tank_a", new PartChoice("fuel_tank", null, 2.4, 4.8), -2, 10),
            Part("booster_tank_b", new PartChoice("fuel_tank", null, 2.4, 4.8), -2, 34),
            new GridPart(Part("leg_l", new PartChoice("landing_leg", null, 0.4, 0.4), -4, 12, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("leg_r", new PartChoice("landing_leg", null, 0.4, 0.4), 10, 12)) { DeployedAtSpawn = true },
            Part("booster_separator", new PartChoice("separator", null, 2.4, 0.2), -2, 58),
            new GridPart(Part("upper_engine", new PartChoice("engine_hawk_v", null, 1.6, 2.6), 0, 59)) { EngineEnabled = false },
            Part("upper_tank_a", new PartChoice("fuel_tank", null, 1.6, 3.2), 0, 72),
            new GridPart(Part("upper_tank_b", new PartChoice("fuel_tank", null, 1.6, 3.2), -2, 88)) { WidthMetres = 2.4000000000000004, HeightMetres = 2.2 },
            Part("rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -2, 78, mirrored: true),
            Part("rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 8, 78),
            Part("wheel", new PartChoice("reaction_wheel", null, 1.6, 0.4), 0, 99),
            Part("capsule_separator", new PartChoice("separator", null, 1.6, 0.2), 0, 101),
            Part("heatshield", new PartChoice("heatshield", null, 1.6, 0.2), 0, 102),
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), 0, 103),
            new GridPart(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -1, 83, mirrored: true)) { DeployedAtSpawn = true },
            new GridPart(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 8, 83)) { DeployedAtSpawn = true },
            Part("chute", new PartChoice("parachute", null, 0.4, 0.2), 3, 111),
        ],
        Stages = [
            new StageSpec { PartIds = ["booster_separator", "upper_engine"] },
            new StageSpec { PartIds = ["capsule_separator"] },
        ],
    };

    /// <summary>
    /// Far-docking craft: tinted main tank and engine, a lower and an upper RCS
    /// pair, two side-mounted command probes, and a tinted top tank under the
    /// docking port.
    /// </summary>
    public static GridBlueprint FarDockingCraft(
        string name,
        int? hullTint,
        string hullStyle,
        int? accentTint,
        string accentStyle) => new() {
            Name = name,
            Parts = [
                new GridPart(Part("tank_main", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16)) { TintRgb = hullTint, BaseStyleId = hullStyle },
                Part("engine", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -26),
                Part("rcs_lo_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
                Part("rcs_lo_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
                new GridPart(Part("probe_l", new PartChoice("command_probe", null, 0.8, 0.6), -7, -8)) { Rotation = 3 },
                new GridPart(Part("probe_r", new PartChoice("command_probe", null, 0.8, 0.6), 4, -8)) { Rotation = 1 },
                Part("port", new PartChoice("docking_port", null, 0.8, 0.2), -2, 2),
                new GridPart(Part("tank_top", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 0)) { TintRgb = accentTint, BaseStyleId = accentStyle },
                Part("rcs_hi_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -2, mirrored: true),
                Part("rcs_hi_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -2),
            ],
        };

    /// <summary>
    /// Builds a GridPart from a PartChoice: catalog id, variant id and size come from the choice,
    /// and position from x and y. CrewCount is the catalog entry's CrewCapacity when
    /// PartCatalog.Resolve finds an entry whose capacity is above zero. It is -1 when no entry is
    /// found or the capacity is zero or less, so non-crewed parts such as tanks get -1. Callers
    /// such as EvaReturnCapsule override it afterwards with an initializer.
    /// </summary>
    private static GridPart Part(string instanceId, PartChoice choice, int x, int y, bool mirrored = false)
        => new() {
            InstanceId = instanceId,
            CatalogId = choice.CatalogId,
            VariantId = choice.VariantId,
            WidthMetres = choice.Width,
            HeightMetres = choice.Height,
            GridX = x,
            GridY = y,
            Mirrored = mirrored,
            CrewCount = PartCatalog.Resolve(choice)?.CrewCapacity is > 0 and var capacity ? capacity : -1,
        };
}
