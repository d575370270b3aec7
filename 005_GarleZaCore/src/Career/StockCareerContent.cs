/*
 * Builds the stock campaign as data: a fixed list of chapters and a lazily produced sequence of
 * mission definitions, with one private factory method per mission. Every factory hands its
 * strings, phases and objectives to the Mission helper. That helper flattens the phase objectives,
 * derives the world mode and EVA permission, attaches the hardware lists and, for scenario
 * missions, collects the bodies to mark as discovered. Phases come from three builders: bare
 * objectives, objectives plus hint steps, or hint steps that each become their own completion
 * objective. Missions link to each other only through string ids, so prerequisite lists, objective
 * ids and objective-named completion keys must stay in step whenever an id is renamed.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Explicit stock campaign content.</summary>
internal static class StockCareerContent
{
    internal const double EarthLongitudeTurnRadians = 3.490658503988659;
    /// <summary>
    /// Target angle for the Highlands flag, in radians, passed as TargetSurfaceAngleRadians of the
    /// PlantFlagObjective in SouthPole. It is the only use in the shown missions, and it is paired
    /// with the tolerance on the next line.
    /// </summary>
    internal const double ExpeditionMarkerSurfaceAngleRadians = 4.410447019789671;
    /// <summary>
    /// Allowed angular error around the Highlands target, in radians, passed as
    /// MaxAngularErrorRadians of the same PlantFlagObjective. Widening it enlarges the stretch of
    /// surface where a planted flag counts for that mission.
    /// </summary>
    internal const double ExpeditionMarkerToleranceRadians = 0.04014257279586957;
    /// <summary>
    /// Apoapsis ceiling in metres for the Venus and Mars capture objectives: 20,000,000 m, that is
    /// 20,000 km. Both missions set RequireAtmosphereClearance and RequireSoiContainment next to it
    /// and a MinPeriapsisAltitudeMetres of 0. Changing the value changes both planets at once.
    /// Moonbound writes the same 20,000,000 as a literal, so it does not follow this constant.
    /// </summary>
    private const double InterplanetaryCaptureMaxApoapsisMetres = 20_000_000.0;
    /// <summary>
    /// Apoapsis ceiling for the Jupiter capture: 5,000,000,000 m, or 5 million km, which is 250
    /// times the inner-planet value. Only JupiterRefuelingTransfer uses it, together with
    /// RequireSoiContainment but without RequireAtmosphereClearance.
    /// </summary>
    private const double JovianCaptureMaxApoapsisMetres = 5_000_000_000.0;
    /// <summary>
    /// Research XP threshold copied into AdvancedMobilityRequirement.MinimumResearchXp. That
    /// requirement gates both the advanced_mobility chapter and MaidenFlight, the chapter's only
    /// mission with no prerequisites.
    /// </summary>
    public const int AdvancedMobilityResearchXp = 10_000;

    /// <summary>
    /// Iterator over all 37 missions. Each enumeration runs every factory again and yields freshly
    /// built MissionDef objects, so two passes over the result give equal but distinct instances.
    /// The yield order matches the order argument, 1 through 37, of the missions below. A factory
    /// that is not yielded here is never reached, even though its method still compiles.
    /// </summary>
    public static IEnumerable<MissionDef> Missions()
    {
        // The entry mission, with an empty prerequisite list. Only two other missions start with
        // no prerequisites, JupiterRefuelingTransfer and MaidenFlight, and both of those are held
        // back by a ProgressionRequirement instead.
        yield return MakeItYours();
        yield return TwoStageFlight();
        yield return CleanBreak();
        yield return SidewaysIsUp();
        yield return FireAndWater();
        yield return YourFirstOrbit();
        yield return OrbitalHandshake();
        yield return Electricity();
        // Requires electricity, which requires orbital_handshake. The academy chapter therefore
        // ends at order 8, and this mission at order 9 already sits in the academy chapter as its
        // last step before under_earth_influence.
        yield return Moonbound();
        yield return LongApproach();
        yield return FirstEva();
        yield return SouthPole();
        yield return LunarReturnBurnup();
        yield return SeparateLaunchDocking();
        yield return GuidedMoonLanding();
        yield return LunarRefueling();
        yield return FreeMoonProbeLanding();
        yield return MoonFlagReturn();
        // Requires moon_flag_return. MarsTransfer further down has the same prerequisite, so once
        // the Moon flag is planted the Venus and Mars chains can be played in either order.
        yield return VenusTransfer();
        yield return VenusProbe();
        yield return VenusReturn();
        yield return VenusOrbitDocking();
        yield return VenusLanding();
        // Starts the plan_b chain from moon_flag_return, not from the end of the Venus chain. Its
        // order of 24 only places it after the Venus missions in the sequence.
        yield return MarsTransfer();
        yield return MarsProbeRover();
        yield return MarsAscentReturn();
        yield return MarsOrbitDocking();
        yield return MarsFlag();
        // Has no prerequisite ids. It is unlocked by JupiterSystemRequirement, which needs a
        // Jupiter SOI discovery, and the same requirement also locks its chapter.
        yield return JupiterRefuelingTransfer();
        yield return IoToGanymede();
        yield return IoSurfaceLink();
        // Has no prerequisite ids. AdvancedMobilityRequirement, an XP threshold, gates both this
        // mission and its chapter.
        yield return MaidenFlight();
        yield return HarborRun();
        yield return MarsBreakdownDrill();
        yield return TerminalDescent();
        // HeavyMoonRover and HeavySeaBoat both list terminal_descent as their only prerequisite,
        // so the last two missions unlock together.
        yield return HeavyMoonRover();
        yield return HeavySeaBoat();
    }

    /// <summary>
    /// Entry mission. It is a GuidedBuild with isolated: true, so Mission sets WorldMode to
    /// Isolated although the start kind is not Scenario, and supplied: true sets SuppliedRocket.
    /// The welcome and controls phases are GuidancePhase, so each of their eight steps becomes a
    /// GuidanceStepCompletedObjective with the step's own id. Climb and recovery carry real
    /// objectives, and the key objective:full_parachute names the objective with Id full_parachute.
    /// There is no scenario id, so DiscoveryBodyIds stays empty even though earth appears. It is in
    /// the academy chapter, so AllowEva is false.
    /// </summary>
    private static MissionDef MakeItYours() => Mission(
        "make_it_yours", Loc.Mark("First Flight"),
        Loc.Mark("Learn the flight controls in a finless single-stage rocket, then recover safely."),
        "academy", 1, MissionStartKind.GuidedBuild, MissionSkill.Pilot, MissionDifficulty.Gentle, 5, [],
        [GuidancePhase("welcome", Loc.Mark("Meet your first rocket"),
                [Guide("launch_first_rocket", Loc.Mark("Launch when ready"), Loc.Mark("Press the highlighted Launch button to begin."), GuidanceFocusKind.LaunchButton, "launch")]),
            GuidancePhase("controls", Loc.Mark("Learn the flight controls"),
                [Guide("ignite_first_rocket", Loc.Mark("Ignition"), Loc.Mark("Turn ignition on to light the Kestrel engine."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to light the Kestrel engine."), mobile: Loc.Mark("Tap ENG to light the Kestrel engine."), completionKey: "engine_on"),
                Guide("turn_first_rocket_left", Loc.Mark("Turn left"), Loc.Mark("Briefly steer left, then let the rocket settle."), GuidanceFocusKind.FlightControl, "rotate_left", desktop: Loc.Mark("Briefly hold Q, Left Arrow, or the left rotate control."), mobile: Loc.Mark("Briefly hold the left rotation arrow."), completionKey: "rotate_left"),
                Guide("turn_first_rocket_right", Loc.Mark("Turn right"), Loc.Mark("Briefly steer right, then point upward again."), GuidanceFocusKind.FlightControl, "rotate_right", desktop: Loc.Mark("Briefly hold E, Right Arrow, or the right rotate control."), mobile: Loc.Mark("Briefly hold the right rotation arrow."), completionKey: "rotate_right"),
                Guide("lower_first_throttle", Loc.Mark("Reduce throttle"), Loc.Mark("Lower the throttle once to learn the power control."), GuidanceFocusKind.FlightControl, "throttle", desktop: Loc.Mark("Hold Ctrl briefly or drag the throttle left to reduce thrust."), mobile: Loc.Mark("Drag the vertical throttle control downward."), completionKey: "throttle_down"),
                Guide("raise_first_throttle", Loc.Mark("Increase throttle"), Loc.Mark("Raise the throttle again for the climb."), GuidanceFocusKind.FlightControl, "throttle", desktop: Loc.Mark("Hold Shift briefly or drag the throttle right to increase thrust."), mobile: Loc.Mark("Drag the vertical throttle control upward."), completionKey: "throttle_up"),
                Guide("open_first_map", Loc.Mark("Open Map view"), Loc.Mark("Switch to Map view."), GuidanceFocusKind.FlightControl, "map", desktop: Loc.Mark("Press M or click MAP to open Map view."), mobile: Loc.Mark("Tap MAP to open Map view."), completionKey: "map_open"),
                Guide("close_first_map", Loc.Mark("Return to flight"), Loc.Mark("Switch back to the normal flight view."), GuidanceFocusKind.FlightControl, "map", desktop: Loc.Mark("Press M again or click MAP to return to flight."), mobile: Loc.Mark("Tap MAP again to return to the normal view."), completionKey: "map_close")]),
            PhaseWithGuidance("climb", Loc.Mark("Climb above {distance:flight_altitude}"),
                [Guide("climb_first_rocket", Loc.Mark("Reach the target altitude"), Loc.Mark("Keep the rocket under control and climb above {distance:flight_altitude}."), GuidanceFocusKind.HudReadout, "objective:flight_altitude")],
                new ReachAltitudeObjective { Id = "flight_altitude", BodyId = "earth", ThresholdMetres = 2_000 }),
            PhaseWithGuidance("recovery", Loc.Mark("Recover the capsule"),
                [Guide("cutoff_first_rocket", Loc.Mark("Cut off and coast"), Loc.Mark("Turn ignition off. Let the rocket coast over the top of its arc and begin descending."), GuidanceFocusKind.FlightControl, "engine_off", desktop: Loc.Mark("Press Space or click ENG to cut the engine. Coast over the top and begin descending."), mobile: Loc.Mark("Tap ENG to cut the engine. Coast over the top and begin descending."), completionKey: "engine_off"),
                    Guide("deploy_first_parachute_semi", Loc.Mark("Reef the parachute"), Loc.Mark("During the safe descent window, deploy the reefed canopy."), GuidanceFocusKind.WorldTarget, "parachute", desktop: Loc.Mark("When low and slow enough, press N once or click the parachute."), mobile: Loc.Mark("When low and slow enough, tap the parachute once."), completionKey: "parachute_semi"),
                    Guide("deploy_first_parachute_full", Loc.Mark("Full deploy"), Loc.Mark("Open the main canopy fully before touchdown."), GuidanceFocusKind.WorldTarget, "parachute", desktop: Loc.Mark("The main opens on its own once low and slow. To open it sooner below the full-deploy ceiling, press N again or click the parachute."), mobile: Loc.Mark("The main opens on its own once low and slow. To open it sooner below the full-deploy ceiling, tap the parachute again."), completionKey: "objective:full_parachute")],
                new FullyDeployParachuteObjective { Id = "full_parachute" },
                new RecoverThisFlightObjective { Id = "safe_recovery", BodyId = "earth" })],
            new MissionReward { ResearchXp = 100, BadgeIds = ["first_flight"] }, isolated: true, supplied: true, scenarioVersion: 1);

    /// <summary>
    /// Unlocked by make_it_yours. The objectives are tied to the supplied rocket's part instances:
    /// the two FireSeparatorObjectives name p4 and p10, and the clearance objective measures from
    /// part p3. Renaming those instances means updating these strings. The pad SAS objective sets
    /// RequireAlignment = false while the later retrograde objective leaves it unset, which matches
    /// the texts: one asks only for the mode before ignition, the other asks to wait for alignment.
    /// It is isolated and supplied like the first mission, but it also allows a repeated start.
    /// </summary>
    private static MissionDef TwoStageFlight() => Mission(
        "two_stage_flight", Loc.Mark("Two-Stage Flight"),
        Loc.Mark("Fly the original two-stage trainer, clear the booster, orient the capsule, and recover."),
        "academy", 2, MissionStartKind.GuidedBuild, MissionSkill.Operate, MissionDifficulty.Gentle, 9, ["make_it_yours"],
        [GuidancePhase("welcome", Loc.Mark("Inspect the two-stage trainer"),
                [Guide("launch_two_stage_rocket", Loc.Mark("Launch when ready"), Loc.Mark("Press the highlighted Launch button to begin."), GuidanceFocusKind.LaunchButton, "launch")]),
            PhaseWithGuidance("ignition", Loc.Mark("Set guidance and light the booster"),
                [Guide("two_stage_pad_sas_prograde", Loc.Mark("SAS prograde"), Loc.Mark("Before ignition, select SAS Prograde so it can acquire the flight path as the rocket lifts off."), GuidanceFocusKind.FlightControl, "sas_prograde", desktop: Loc.Mark("Open the SAS attitude selector and choose PROGRADE before ignition."), mobile: Loc.Mark("Tap the attitude compass and choose PROGRADE before ignition."), completionKey: "objective:pad_sas_prograde"),
                    Guide("ignite_two_stage_booster", Loc.Mark("Booster ignition"), Loc.Mark("Turn ignition on and begin the climb."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to light the booster."), mobile: Loc.Mark("Tap ENG to light the booster."), completionKey: "objective:booster_ignition")],
                new SasModeObjective { Id = "pad_sas_prograde", Mode = SasHoldMode.Prograde, RequireAlignment = false },
                new EngineStateObjective { Id = "booster_ignition", EngineOn = true }),
            PhaseWithGuidance("ascent", Loc.Mark("Climb above {distance:booster_altitude}"),
                [Guide("two_stage_reach_10km", Loc.Mark("Climb to separation altitude"), Loc.Mark("Keep climbing until the altitude readout passes {distance:booster_altitude}."), GuidanceFocusKind.HudReadout, "objective:booster_altitude")],
                new ReachAltitudeObjective { Id = "booster_altitude", BodyId = "earth", ThresholdMetres = 10_000 }),
            PhaseWithGuidance("booster_separation", Loc.Mark("Drop the booster"),
                [Guide("shutdown_two_stage_booster", Loc.Mark("Booster shutdown"), Loc.Mark("Turn ignition off before staging."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to shut the engines down."), mobile: Loc.Mark("Tap ENG to shut the engines down."), completionKey: "objective:booster_shutdown"),
                    Guide("separate_two_stage_booster", Loc.Mark("Separate stage one"), Loc.Mark("Fire the highlighted next stage to release the booster."), GuidanceFocusKind.FlightControl, "stage", desktop: Loc.Mark("Press Enter or click STAGE to fire the next stage."), mobile: Loc.Mark("Tap STG, then fire the highlighted next stage."), completionKey: "objective:booster_separated")],
                new EngineStateObjective { Id = "booster_shutdown", EngineOn = false },
                new FireSeparatorObjective { Id = "booster_separated", SeparatorInstanceId = "p4" }),
            PhaseWithGuidance("upper_stage", Loc.Mark("Clear the booster"),
                [Guide("ignite_two_stage_upper", Loc.Mark("Upper-stage ignition"), Loc.Mark("Turn ignition on to light the Hawk-V."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to light the upper stage."), mobile: Loc.Mark("Tap ENG to light the upper stage."), completionKey: "objective:upper_ignition"),
                    Guide("clear_two_stage_booster", Loc.Mark("Open the distance"), Loc.Mark("Continue until the capsule stack is {distance:booster_clearance} from the booster."), GuidanceFocusKind.WorldTarget, "vessel-part:p3", completionKey: "objective:booster_clearance")],
                new EngineStateObjective { Id = "upper_ignition", EngineOn = true },
                new SeparationDistanceObjective { Id = "booster_clearance", OtherPartInstanceId = "p3", DistanceMetres = 1_000 }),
            PhaseWithGuidance("capsule_separation", Loc.Mark("Release the capsule"),
                [Guide("shutdown_two_stage_upper", Loc.Mark("Upper-stage shutdown"), Loc.Mark("Turn ignition off before releasing the capsule."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to shut the engine down."), mobile: Loc.Mark("Tap ENG to shut the engine down."), completionKey: "objective:upper_shutdown"),
                    Guide("separate_two_stage_capsule", Loc.Mark("Separate the capsule"), Loc.Mark("Fire the next stage to leave the upper stage behind."), GuidanceFocusKind.FlightControl, "stage", desktop: Loc.Mark("Press Enter or click STAGE to fire the next stage."), mobile: Loc.Mark("Tap STG, then fire the highlighted next stage."), completionKey: "objective:capsule_separated")],
                new EngineStateObjective { Id = "upper_shutdown", EngineOn = false },
                new FireSeparatorObjective { Id = "capsule_separated", SeparatorInstanceId = "p10" }),
            PhaseWithGuidance("orient", Loc.Mark("Prepare the capsule for reentry"),
                [Guide("two_stage_sas_retrograde", Loc.Mark("SAS retrograde"), Loc.Mark("Select SAS Retrograde and wait until the capsule points against its velocity for reentry."), GuidanceFocusKind.FlightControl, "sas_retrograde", desktop: Loc.Mark("Open the SAS attitude selector and choose RETROGRADE, then let the capsule align."), mobile: Loc.Mark("Tap the attitude compass, choose RETROGRADE, and let the capsule align."), completionKey: "objective:sas_retrograde")],
                new SasModeObjective { Id = "sas_retrograde", Mode = SasHoldMode.Retrograde }),
            PhaseWithGuidance("recovery", Loc.Mark("Recover safely"),
                [Guide("deploy_two_stage_parachute_semi", Loc.Mark("Reef the parachute"), Loc.Mark("Deploy the reefed canopy during the safe descent window."), GuidanceFocusKind.WorldTarget, "parachute", desktop: Loc.Mark("When low and slow enough, press N once or click the parachute."), mobile: Loc.Mark("When low and slow enough, tap the parachute once."), completionKey: "parachute_semi"),
                    Guide("deploy_two_stage_parachute_full", Loc.Mark("Full deploy"), Loc.Mark("Keep descending and wait: near the end of the descent, the reefed parachute opens fully on its own once you are low and slow enough."), GuidanceFocusKind.WorldTarget, "parachute", desktop: Loc.Mark("Wait as you descend: the reefed parachute opens fully on its own near the end, once low and slow enough. Below its full-deploy ceiling, N or another click opens it sooner."), mobile: Loc.Mark("Wait as you descend: the reefed parachute opens fully on its own near the end, once low and slow enough. Below its full-deploy ceiling, another tap opens it sooner."), completionKey: "objective:full_parachute")],
                new FullyDeployParachuteObjective { Id = "full_parachute" },
                new RecoverThisFlightObjective { Id = "safe_recovery", BodyId = "earth" })],
            new MissionReward { ResearchXp = 150, BadgeIds = ["first_staging"] }, isolated: true, supplied: true, allowRepeatedStart: true, scenarioVersion: 1);

    /// <summary>
    /// Starts as a Scenario, so the world is Isolated. Because a scenario id is set, discovery
    /// bodies are computed, but its only objective, a DockObjective, is not a case in
    /// DiscoveryBodies, so the list comes out empty. The single phase holds four hint steps and one
    /// objective, the dock. Two steps have no completion key. The others carry plain keys such as
    /// nav_range:50 and sas_target that are copied into CompletionKey. It is in the academy
    /// chapter, so AllowEva is false.
    /// </summary>
    private static MissionDef OrbitalHandshake() => Mission(
        "orbital_handshake", Loc.Mark("Orbital Handshake"),
        Loc.Mark("Dock two supplied spacecraft already flying together in low Earth orbit."),
        "academy", 7, MissionStartKind.Scenario, MissionSkill.Rendezvous, MissionDifficulty.Gentle, 5, ["your_first_orbit"],
        [PhaseWithGuidance("dock", Loc.Mark("Dock the two spacecraft"),
            [Guide("handshake_enable_rcs", Loc.Mark("Fine control"), Loc.Mark("Enable RCS: a ring of small thrusters that slide the ship up, down, left, and right without turning it."), GuidanceFocusKind.FlightControl, "rcs"),
                    Guide("handshake_close_range", Loc.Mark("Close the gap"), Loc.Mark("Use the translation arrows to drift toward the target, and tap the opposite arrow to brake. Get within 50 m."), GuidanceFocusKind.FlightControl, "translate", desktop: Loc.Mark("Hold W, A, S or D to drift toward the target, and press the opposite key to brake. Get within 50 m."), completionKey: "nav_range:50"),
                    Guide("handshake_sas_target", Loc.Mark("Face the target"), Loc.Mark("Close enough. Open SAS and pick TARGET so the ship points straight at the target."), GuidanceFocusKind.FlightControl, "sas_target", completionKey: "sas_target"),
                    Guide("handshake_align_ports", Loc.Mark("Align the ports"), Loc.Mark("Keep translating with RCS until the two docking ports meet, and touch gently."), GuidanceFocusKind.WorldTarget, "nav_target")],
            new DockObjective { Id = "dock" })],
        new MissionReward { ResearchXp = 100, BadgeIds = ["first_docking"] }, scenario: "orbital_handshake");

    /// <summary>
    /// A GuidedBuild marked isolated, so WorldMode is Isolated, but SuppliedRocket stays false. The
    /// two placement steps pass a PartChoice as the focus key. Guide stores it in FocusPartChoice
    /// and leaves FocusKey null, while the string keys such as Electricity and solar do the
    /// reverse. The PartChoice arguments pass through unchanged. The phase is completed by its
    /// single PowerRestoredObjective, whose id is also named by the last step's
    /// objective:solar_charging key.
    /// </summary>
    private static MissionDef Electricity() => Mission(
        "electricity", Loc.Mark("Electricity"),
        Loc.Mark("Give a rocket a battery and solar panels, then charge it on the pad."),
        "academy", 8, MissionStartKind.GuidedBuild, MissionSkill.Build, MissionDifficulty.Gentle, 6, ["orbital_handshake"],
        [PhaseWithGuidance("charge", Loc.Mark("Charge the battery"),
            [Guide("power_tour", Loc.Mark("Electric parts"), Loc.Mark("Avionics sip power all the time. Open ELECTRICITY to see the parts that store and make it."), GuidanceFocusKind.PaletteTab, "Electricity"),
                    Guide("power_place_battery", Loc.Mark("Store energy"), Loc.Mark("Place the highlighted battery anywhere on the rocket. It stores charge so systems keep running in darkness."), GuidanceFocusKind.PalettePart, new PartChoice("battery_deep", null, 1.6, 0.8)),
                    Guide("power_place_solar", Loc.Mark("Make energy"), Loc.Mark("Place a solar panel on the side of the rocket. Unfolded in sunlight, it refills the battery."), GuidanceFocusKind.PalettePart, new PartChoice("solar_panel", null, 0.2, 0.6)),
                    Guide("power_launch", Loc.Mark("To the pad"), Loc.Mark("Launch. The battery gets charged right on the pad."), GuidanceFocusKind.LaunchButton, "launch"),
                    Guide("power_deploy_solar", Loc.Mark("Unfold the panels"), Loc.Mark("Tap a solar panel to unfold it. In sunlight the battery starts recharging."), GuidanceFocusKind.WorldTarget, "solar", desktop: Loc.Mark("Click a solar panel to unfold it. In sunlight the battery starts recharging."), completionKey: "objective:solar_charging")],
            new PowerRestoredObjective { Id = "solar_charging" })],
        new MissionReward { ResearchXp = 100, BadgeIds = ["power_basics"] }, isolated: true);

    /// <summary>
    /// Scenario mission with a six-phase route: survey, target, plan, align, transfer, capture. The
    /// plan phase is all acknowledge steps, each turned into an objective. In moonbound_manual_node
    /// the bare true binds to the optional parameter and the next two strings bind positionally to
    /// desktop and mobile. The capture objective writes 20,000,000 as a literal next to a 15,000 m
    /// periapsis floor. DiscoveryBodies sees EnterSoi moon and AchieveOrbit moon and keeps moon
    /// once, plus any alternative ids on the orbit objective.
    /// </summary>
    private static MissionDef Moonbound() => Mission(
        "moonbound", Loc.Mark("Moonbound"),
        Loc.Mark("Fly a fueled probe from high Earth orbit to the Moon and capture into lunar orbit."),
        "academy", 9, MissionStartKind.Scenario, MissionSkill.Navigate, MissionDifficulty.Standard, 15, ["electricity"],
        [GuidancePhase("survey", Loc.Mark("Meet the Moon probe"),
                [Guide("moonbound_open_map", Loc.Mark("See the whole picture"), Loc.Mark("This probe is parked in a high Earth orbit with a full tank. Open Map view; the trip to the Moon is planned from there."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("target", Loc.Mark("Set the Moon as target"),
                [Guide("moonbound_target_moon", Loc.Mark("Navigate to the Moon"), Loc.Mark("Zoom out until the Moon and its orbit ring appear, then select the Moon and choose NAVIGATE. That makes it the navigation target, and the computer starts planning a route."), GuidanceFocusKind.MapMarker, "moon", desktop: Loc.Mark("Zoom out until the Moon appears, click it, and choose NAVIGATE."), mobile: Loc.Mark("Pinch out until the Moon appears, tap it, and choose NAVIGATE."), completionKey: "objective:moon_targeted")],
                new NavTargetBodyObjective { Id = "moon_targeted", BodyId = "moon" }),
            GuidancePhase("plan", Loc.Mark("Read the transfer plan"),
                [Guide("moonbound_read_marker", Loc.Mark("The departure burn"), Loc.Mark("A burn marker now sits on your orbit. One prograde burn there stretches your orbit out to the Moon's distance, and it is timed so the Moon arrives at that spot when you do."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("moonbound_read_dv", Loc.Mark("DV: how much to burn"), Loc.Mark("The TARGET panel prices the burn. DV is the speed you must add, in meters per second. You never calculate it: the engine adds it while you thrust, and the number counts down to zero as you burn."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("moonbound_read_burn_in", Loc.Mark("IN: when to burn"), Loc.Mark("IN counts down to the burn point (T-). A transfer burn only works at its marker: burn early or late and you miss the Moon. Select the marker and choose TIME WARP TO BURN to skip the wait."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("moonbound_maneuver_info", Loc.Mark("Live maneuver help"), Loc.Mark("Whenever you are unsure, the highlighted info button opens WHAT TO DO NOW: live, up-to-date instructions for the next maneuver. It stays available for the whole trip."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true),
                    Guide("moonbound_manual_node", Loc.Mark("Plan your own burn"), Loc.Mark("You can also plan a burn yourself. In Map view, click your orbit line where you want to burn and choose Add maneuver node. Drag its four handles (prograde, retrograde, radial in, radial out) and the dashed route shows where the burn takes you. SAS NODE then points the nose along it. This mission does not need one."), GuidanceFocusKind.FlightControl, "map", true,
                        Loc.Mark("You can also plan a burn yourself. In Map view, click your orbit line where you want to burn and choose Add maneuver node. Drag its four handles (prograde, retrograde, radial in, radial out) and the dashed route shows where the burn takes you. SAS NODE then points the nose along it. This mission does not need one."),
                        Loc.Mark("You can also plan a burn yourself. In Map view, tap your orbit line where you want to burn and choose Add maneuver node. Drag its four handles (prograde, retrograde, radial in, radial out) and the dashed route shows where the burn takes you. SAS NODE then points the nose along it. This mission does not need one."), acknowledge: true)]),
            PhaseWithGuidance("align", Loc.Mark("Point along the burn"),
                [Guide("moonbound_sas_maneuver", Loc.Mark("SAS MANEUVER"), Loc.Mark("Select SAS MANEUVER. It keeps the nose on the planned burn direction (here, prograde at the marker) so during the burn you only manage the throttle. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), GuidanceFocusKind.FlightControl, "sas_maneuver", desktop: Loc.Mark("Click the attitude dial and select MANEUVER, then let the probe align. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), mobile: Loc.Mark("Tap the attitude dial, choose MANEUVER, and let the probe align. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), completionKey: "objective:sas_maneuver")],
                new SasModeObjective { Id = "sas_maneuver", Mode = SasHoldMode.Maneuver, RequireAlignment = false }),
            PhaseWithGuidance("transfer", Loc.Mark("Cross to the Moon"),
                [Guide("moonbound_depart", Loc.Mark("Burn at T-0"), Loc.Mark("When IN reaches zero, ignite at full throttle and watch DV fall."), GuidanceFocusKind.FlightControl, "engine", completionKey: "engine_on"),
                    Guide("moonbound_encounter", Loc.Mark("Stretch out to the Moon"), Loc.Mark("Watch the map while DV falls: your orbit stretches until the path crosses the Moon's sphere of influence and locks into an encounter. Ease the throttle down for the last few tens of m/s and cut the engine the moment DV reaches zero."), GuidanceFocusKind.MapMarker, "moon", completionKey: "encounter"),
                    Guide("moonbound_warp_manual", Loc.Mark("Time warp by hand"), Loc.Mark("Your path now reaches the Moon, and the coast ahead takes a long time. This is what time warp is for. The highlighted warp control multiplies how fast time passes: step it up to skip the wait, step it down before anything delicate."), GuidanceFocusKind.FlightControl, "warp", desktop: Loc.Mark("Your path now reaches the Moon, and the coast ahead takes a long time. This is what time warp is for. The warp keys at the top (or the , and . keys) multiplies how fast time passes: step it up to skip the wait, step it down before anything delicate."), mobile: Loc.Mark("Your path now reaches the Moon, and the coast ahead takes a long time. This is what time warp is for. The − and + warp control multiplies how fast time passes: step it up to skip the wait, step it down before anything delicate."), acknowledge: true),
                    Guide("moonbound_warp_auto", Loc.Mark("Automatic time warp"), Loc.Mark("The second way needs no stepping: in Map view, select any point on your path and choose TIME WARP HERE, or select a burn marker and choose TIME WARP TO BURN. The game speeds up on its own and brakes back to normal just before you arrive."), GuidanceFocusKind.MapMarker, "moon", acknowledge: true),
                    Guide("moonbound_coast", Loc.Mark("Coast to the Moon"), Loc.Mark("Warp along the coast to the Moon's sphere of influence. If NEXT MOVE asks for a small correction burn, repeat the same routine: SAS MANEUVER, burn at the marker until DV is zero."), GuidanceFocusKind.MapMarker, "moon", completionKey: "objective:moon_soi")],
                new EnterSoiObjective { Id = "moon_soi", BodyId = "moon" }),
            PhaseWithGuidance("capture", Loc.Mark("Capture into lunar orbit"),
                [Guide("moonbound_capture", Loc.Mark("The capture burn"), Loc.Mark("You are inside the Moon's sphere of influence on an open flyby path. A capture burn marker waits at periapsis, the lowest point. Keep SAS MANEUVER, warp to the marker, and burn until the path closes into an orbit, then keep burning until its high point (AP) drops below 20,000 km."), GuidanceFocusKind.MapMarker, "capture_marker", completionKey: "objective:moon_orbit")],
                new AchieveOrbitObjective { Id = "moon_orbit", BodyId = "moon", MinPeriapsisAltitudeMetres = 15_000, MaxApoapsisAltitudeMetres = 20_000_000 })],
            new MissionReward { ResearchXp = 200, BadgeIds = ["moonbound"] }, scenario: "moonbound");

    /// <summary>
    /// Its id is the only one outside the academy that Mission excludes by name from AllowEva, so
    /// EVA stays off here. The transfer and match phases are GuidancePhase, so steps keyed
    /// maneuver_phase:match_velocity or nav_range:500 count as objectives in their own right.
    /// VesselId approach-target has to match the vessel id the scenario places. None of its
    /// objective types are DiscoveryBodies cases, so the discovery list is empty.
    /// </summary>
    private static MissionDef LongApproach() => Mission(
        "long_approach", Loc.Mark("The Long Approach"),
        Loc.Mark("Rendezvous with a satellite waiting in a higher orbit, then dock."),
        "under_earth_influence", 10, MissionStartKind.Scenario, MissionSkill.Rendezvous, MissionDifficulty.Standard, 15, ["moonbound"],
        [GuidancePhase("briefing", Loc.Mark("Size up the two orbits"),
                [Guide("approach_briefing", Loc.Mark("Two ships, two orbits"), Loc.Mark("Your Courier flies a low orbit; the Depot circles 1,500 km higher. Docking from this far is three jobs done in order: meet the Depot, match its speed, then touch ports. Open Map view to start."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("target", Loc.Mark("Target the Depot"),
                [Guide("approach_navigate_to", Loc.Mark("Navigate to the Depot"), Loc.Mark("Find the Depot's marker on the higher orbit ring, select it, and choose NAVIGATE. The TARGET panel appears and the computer starts planning the meet-up."), GuidanceFocusKind.MapMarker, "nav_target_vessel", desktop: Loc.Mark("Find the Depot's marker on the higher orbit ring, click it, and choose NAVIGATE."), mobile: Loc.Mark("Find the Depot's marker on the higher orbit ring, tap it, and choose NAVIGATE."), completionKey: "objective:depot_targeted")],
                new NavTargetVesselObjective { Id = "depot_targeted", VesselId = "approach-target", DisplayName = "the Depot" }),
            GuidancePhase("plan", Loc.Mark("Read the rendezvous plan"),
                [Guide("approach_read_plan", Loc.Mark("A burn with a deadline"), Loc.Mark("A burn marker now sits on your orbit, with the same DV and IN readouts you used at the Moon. This burn is timed so you coast up to the Depot's orbit and arrive just as the Depot passes that spot."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true)]),
            PhaseWithGuidance("align", Loc.Mark("Point along the burn"),
                [Guide("approach_sas_maneuver", Loc.Mark("SAS MANEUVER"), Loc.Mark("Select SAS MANEUVER so the Courier tracks the planned burn direction on its own. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), GuidanceFocusKind.FlightControl, "sas_maneuver", desktop: Loc.Mark("Click the attitude dial and select MANEUVER, then let the Courier align. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), mobile: Loc.Mark("Tap the attitude dial, choose MANEUVER, and let the Courier align. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), completionKey: "objective:approach_sas")],
                new SasModeObjective { Id = "approach_sas", Mode = SasHoldMode.Maneuver, RequireAlignment = false }),
            GuidancePhase("transfer", Loc.Mark("Fly to the meeting point"),
                [Guide("approach_burn", Loc.Mark("Burn at T-0"), Loc.Mark("Time warp to the burn. The throttle is preset to 10%. At T-0 ignite carefully, watch DV and the \"Closest\" readout, and make small throttle adjustments so you do not overshoot."), GuidanceFocusKind.FlightControl, "engine", completionKey: "engine_on"),
                    Guide("approach_close_in", Loc.Mark("Precision burn"), Loc.Mark("The goal of this maneuver is to reduce \"Closest\" as much as possible with a precision burn. Aim for less than 5 km. Once it is low enough, cut the engines and coast to the closest point."), GuidanceFocusKind.MapMarker, "nav_target", completionKey: "maneuver_phase:match_velocity")]),
            GuidancePhase("match", Loc.Mark("Kill the relative speed"),
                [Guide("approach_match", Loc.Mark("Match velocity"), Loc.Mark("Match v cancels your speed relative to the Depot so you stay beside it instead of flying past. Be patient and approach calmly: use time warp to reach the marker, return to 1×, keep SAS MANEUVER, and ignite carefully."), GuidanceFocusKind.MapMarker, "nav_target", completionKey: "engine_on"),
                    Guide("approach_match_cutoff", Loc.Mark("Finish the match"), Loc.Mark("Watch DV fall. Ease the throttle down near zero, then cut the engines. If you overshoot, follow the next small correction burn."), GuidanceFocusKind.FlightControl, "engine", completionKey: "engine_off"),
                    Guide("approach_spot_depot", Loc.Mark("Spot the Depot"), Loc.Mark("Switch to the normal flight view. From several kilometres away, the Depot appears as a bright point. Use it to orient the Courier, then make small correction burns and close to 500 m."), GuidanceFocusKind.FlightControl, "map", completionKey: "nav_range:500")]),
            PhaseWithGuidance("dock", Loc.Mark("Dock with the Depot"),
                [Guide("approach_enable_rcs", Loc.Mark("Fine control"), Loc.Mark("Enable RCS: the ring of small thrusters that slides the ship up, down, left, and right without turning it."), GuidanceFocusKind.FlightControl, "rcs"),
                    Guide("approach_translate", Loc.Mark("Creep in"), Loc.Mark("Use the translation arrows to drift toward the Depot, and tap the opposite arrow to brake. Get within 50 m."), GuidanceFocusKind.FlightControl, "translate", desktop: Loc.Mark("Hold W, A, S or D to drift toward the Depot, and press the opposite key to brake. Get within 50 m."), completionKey: "nav_range:50"),
                    Guide("approach_face_target", Loc.Mark("Face the Depot"), Loc.Mark("Close enough. Open SAS and pick TARGET so the Courier points straight at the Depot."), GuidanceFocusKind.FlightControl, "sas_target", completionKey: "sas_target"),
                    Guide("approach_touch", Loc.Mark("Ports together"), Loc.Mark("Keep translating until the two docking ports line up, and close the last meters below 1 m/s. The port magnets pull the ships together at the end."), GuidanceFocusKind.WorldTarget, "nav_target")],
                new DockObjective { Id = "dock" })],
            new MissionReward { ResearchXp = 150, BadgeIds = ["far_rendezvous"] }, scenario: "long_approach", allowRepeatedStart: true);

    /// <summary>
    /// The string eva-return ties three things together: the NavTargetVesselObjective, the
    /// EvaBoardObjective and the vessel:eva-return focus key. The scenario's second capsule must
    /// carry that id. The return objective drops the parachute requirement but demands living crew.
    /// The mission is in under_earth_influence and its id is not long_approach, so AllowEva is
    /// true. DiscoveryBodies yields earth, plus RequiredCrewLandingBodyId only if that property
    /// holds a non-empty value.
    /// </summary>
    private static MissionDef FirstEva() => Mission(
        "first_eva", Loc.Mark("First EVA"),
        Loc.Mark("Cross 40 meters between two capsules, change spacecraft, then return safely to Earth unaided."),
        "under_earth_influence", 11, MissionStartKind.Scenario, MissionSkill.Operate, MissionDifficulty.Standard, 12, ["long_approach"],
        [GuidancePhase("briefing", Loc.Mark("Earn EVA certification"),
                [Guide("first_eva_briefing", Loc.Mark("One astronaut, two capsules"), Loc.Mark("Pioneer has the only astronaut; Homeward is empty, 40 m away. Target Homeward from Pioneer, leave by EVA, cross with suit RCS, and board Homeward. Completing the return unlocks EVA program-wide."), GuidanceFocusKind.WorldTarget, "vessel:eva-return", acknowledge: true)]),
            PhaseWithGuidance("exit", Loc.Mark("Target Homeward, then leave Pioneer"),
                [Guide("first_eva_target", Loc.Mark("Target Homeward"), Loc.Mark("Before you leave, select Homeward and choose NAVIGATE. An astronaut cannot pick a target, but one chosen from the capsule stays with the suit, and near Homeward arrows show your drift relative to it. Already outside? Board Pioneer again first."), GuidanceFocusKind.WorldTarget, "vessel:eva-return", desktop: Loc.Mark("Click Homeward and choose NAVIGATE while you are still in Pioneer. Already outside? Board Pioneer again first."), mobile: Loc.Mark("Tap Homeward and choose NAVIGATE while you are still in Pioneer. Already outside? Board Pioneer again first."), completionKey: "objective:homeward_target"),
                    Guide("first_eva_exit", Loc.Mark("Open the hatch"), Loc.Mark("Select Pioneer's Vesta capsule and send its only astronaut on EVA."), GuidanceFocusKind.WorldTarget, "active-part:pod", desktop: Loc.Mark("Click Pioneer's Vesta capsule, then choose EVA."), mobile: Loc.Mark("Tap Pioneer's Vesta capsule, then choose EVA."), completionKey: "objective:eva_exit")],
                new NavTargetVesselObjective { Id = "homeward_target", VesselId = "eva-return", DisplayName = "Homeward" }, new EvaExitObjective { Id = "eva_exit" }),
            PhaseWithGuidance("transfer", Loc.Mark("Cross to Homeward"),
                [Guide("first_eva_cross", Loc.Mark("Fly the suit across"), Loc.Mark("Use translation controls to cross the gap, then brake before the hull."), GuidanceFocusKind.FlightControl, "translate", completionKey: "nav_range:8"),
                    Guide("first_eva_board", Loc.Mark("Change capsules"), Loc.Mark("Approach Homeward's Vesta slowly. When BOARD appears, use it to enter the empty capsule."), GuidanceFocusKind.WorldTarget, "nav_target", completionKey: "objective:board_homeward")],
                new EvaBoardObjective { Id = "board_homeward", TargetVesselId = "eva-return", TargetName = Loc.Mark("Homeward") }),
            PhaseWithGuidance("return", Loc.Mark("Land safely on Earth"),
                [Guide("first_eva_return", Loc.Mark("Land safely on Earth"), Loc.Mark("The deorbit, atmospheric entry, and landing are yours to plan. Bring Homeward down with its astronaut alive."), GuidanceFocusKind.HudReadout, "altitude", completionKey: "objective:earth_recovery")],
                new RecoverThisFlightObjective { Id = "earth_recovery", BodyId = "earth", RequireDeployedParachute = false, RequireLivingCrew = true })],
            new MissionReward { ResearchXp = 175, BadgeIds = ["eva_certified"] }, scenario: "first_eva", allowRepeatedStart: true);

    /// <summary>
    /// The prerequisite strings refer to this mission by its id, south_pole. It is a GuidedBuild
    /// without isolated, so it runs in the Persistent world. With no scenario id its
    /// DiscoveryBodyIds is empty, and PlantFlagObjective is not a discovery case anyway. It has a
    /// single bare Phase with no guidance steps, so the objective and the map marker carry the
    /// whole task.
    /// </summary>
    private static MissionDef SouthPole() => Mission(
        "south_pole", Loc.Mark("Highlands Marker"),
        Loc.Mark("Plan and fly your own expedition across the Atlantic to plant a flag in the East African Highlands, beside Mount Kenya on the equator. The map marks the stretch of land that counts."),
        "under_earth_influence", 12, MissionStartKind.GuidedBuild, MissionSkill.Surface, MissionDifficulty.Standard, 18, ["first_eva"],
        [Phase("expedition", Loc.Mark("Plant the southern flag"),
            new PlantFlagObjective { Id = "earth_south_pole_flag", BodyId = "earth", TargetSurfaceAngleRadians = ExpeditionMarkerSurfaceAngleRadians, MaxAngularErrorRadians = ExpeditionMarkerToleranceRadians, TargetName = Loc.Mark("the East African Highlands") })],
            new MissionReward { ResearchXp = 175, BadgeIds = ["south_pole"] });

    /// <summary>
    /// The ExitSoiCourseObjective names moon, the body being left, so the return phase is met by
    /// leaving lunar influence. AtmosphereEntry and BurnUpInAtmosphere then name earth.
    /// DiscoveryBodies keeps first appearances in objective order, giving moon then earth. The plan
    /// phase is a single acknowledge step, and the final phase completes on destruction rather than
    /// recovery.
    /// </summary>
    private static MissionDef LunarReturnBurnup() => Mission(
        "lunar_return_burnup", Loc.Mark("Trial by Fire"),
        Loc.Mark("Bring the Moon probe home from lunar orbit and destroy it in Earth's atmosphere."),
        "under_earth_influence", 13, MissionStartKind.Scenario, MissionSkill.Recover, MissionDifficulty.Standard, 12, ["south_pole"],
        [PhaseWithGuidance("target", Loc.Mark("Target Earth"),
                [Guide("burnup_target_earth", Loc.Mark("Set a course for home"), Loc.Mark("Open Map view, select Earth, and choose NAVIGATE. The probe has no heat shield: its final atmospheric entry is intentional."), GuidanceFocusKind.MapMarker, "earth", completionKey: "objective:burnup_earth_target")],
                new NavTargetBodyObjective { Id = "burnup_earth_target", BodyId = "earth" }),
            GuidancePhase("plan", Loc.Mark("Read the return plan"),
                [Guide("burnup_read_plan", Loc.Mark("Leave lunar orbit"), Loc.Mark("Use the return burn marker exactly like the Moon transfer: warp to it, point along the planned burn, and spend the displayed DV at T-0."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true)]),
            PhaseWithGuidance("align", Loc.Mark("Point along the return burn"),
                [Guide("burnup_sas_maneuver", Loc.Mark("Select SAS MANEUVER"), Loc.Mark("Let SAS hold the planned departure direction. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), GuidanceFocusKind.FlightControl, "sas_maneuver", completionKey: "objective:burnup_sas")],
                new SasModeObjective { Id = "burnup_sas", Mode = SasHoldMode.Maneuver, RequireAlignment = false }),
            PhaseWithGuidance("return", Loc.Mark("Return to Earth's influence"),
                [Guide("burnup_depart_moon", Loc.Mark("Execute the return burn"), Loc.Mark("Warp to T-0, ignite, and burn until the lunar orbit opens out of the Moon's influence. Cut the engine when DV reaches zero."), GuidanceFocusKind.MapMarker, "transfer_marker", completionKey: "objective:burnup_earth_soi")],
                new ExitSoiCourseObjective { Id = "burnup_earth_soi", BodyId = "moon" }),
            PhaseWithGuidance("entry", Loc.Mark("Aim into the atmosphere"),
                [Guide("burnup_lower_periapsis", Loc.Mark("Lower periapsis into Earth"), Loc.Mark("Coast into Earth's influence. Once Earth is your primary body, point retrograde and burn until PE sits deep in the atmosphere, about halfway down from its top: a shallow pass only skims the air and the probe skips back out. Then coast to entry."), GuidanceFocusKind.MapMarker, "periapsis", completionKey: "objective:burnup_entry")],
                new AtmosphereEntryObjective { Id = "burnup_entry", BodyId = "earth" }),
            PhaseWithGuidance("destruction", Loc.Mark("Complete the burn-up"),
                [Guide("burnup_hold_course", Loc.Mark("Let heating finish the mission"), Loc.Mark("Keep the unshielded probe on its entry course. Mission success arrives when atmospheric heating destroys its command core."), GuidanceFocusKind.HudReadout, "heat", completionKey: "objective:burnup_destroyed")],
                new BurnUpInAtmosphereObjective { Id = "burnup_destroyed", BodyId = "earth" })],
            new MissionReward { ResearchXp = 175, BadgeIds = ["trial_by_fire"] }, scenario: "lunar_return_burnup");

    /// <summary>
    /// A GuidedBuild that is not isolated, so it runs in the Persistent world, which the reuse
    /// tutorial depends on. The first phase is a GuidancePhase of five builder steps: two
    /// acknowledge steps plus save, load and launch. The dock phase has one pinned step and a
    /// DockSeparateLaunchesObjective with no BodyId. The Venus and Mars versions later set BodyId
    /// on the same objective type. No scenario, so no discovery bodies.
    /// </summary>
    private static MissionDef SeparateLaunchDocking() => Mission(
        "separate_launch_docking", Loc.Mark("Two Launches, One Ship"),
        Loc.Mark("Save one docking rocket, launch it twice into your persistent world, then dock the two spacecraft."),
        "under_earth_influence", 14, MissionStartKind.GuidedBuild, MissionSkill.Rendezvous, MissionDifficulty.Advanced, 25, ["lunar_return_burnup"],
        [GuidancePhase("reuse_rocket_tutorial", Loc.Mark("Save and reuse rockets"),
                [Guide("separate_launch_name", Loc.Mark("Find it by name"), Loc.Mark("The name at the top is the name of this rocket file. Keep it or type a clearer name, then press OK."), GuidanceFocusKind.BuilderControl, "name", desktop: Loc.Mark("The name at the top is the name of this rocket file. Keep it or type a clearer name, then click OK."), mobile: Loc.Mark("Every saved rocket file has a name. You will choose it when you save, so pick one you will recognise. Tap OK."), acknowledge: true),
                Guide("separate_launch_save", Loc.Mark("Save the design"), Loc.Mark("Save this rocket now. You can reuse it from Load, in the SAVED tab."), GuidanceFocusKind.BuilderControl, "save", desktop: Loc.Mark("Click Save in the top bar, or open Builder Actions if it is in the overflow menu. The rocket will appear in Load, under SAVED."), mobile: Loc.Mark("Open Builder Actions at the top and choose Save, or use Save directly if it is visible. Name the rocket, then save it. You will find it in Load, under SAVED.")),
                Guide("separate_launch_load", Loc.Mark("Load your saved rocket"), Loc.Mark("Now open your saved rockets and select the same name. This puts a fresh editable copy back in the Builder."), GuidanceFocusKind.BuilderControl, "load", desktop: Loc.Mark("Open Load from the top bar or Builder Actions. In SAVED, select the rocket you just saved."), mobile: Loc.Mark("Open Builder Actions and choose Load, or use Load directly if it is visible. In SAVED, select the rocket you just saved.")),
                Guide("separate_launch_reuse", Loc.Mark("That's how reuse works"), Loc.Mark("Done: the saved design is loaded and ready to edit or launch. Later, choose NEW ROCKET and Load to use it again. Change the name before saving if you want to keep a separate version."), GuidanceFocusKind.BuilderControl, "name", acknowledge: true),
                Guide("separate_launch_first", Loc.Mark("Launch the first copy"), Loc.Mark("Launch this rocket into Earth orbit. Open the flag button's CURRENT OPERATION panel for your objective. Then use Pause, New rocket, and Load > SAVED to launch the second copy into this world. Rendezvous and dock their ports to finish."), GuidanceFocusKind.LaunchButton, "launch")]),
            PhaseWithGuidance("dock", Loc.Mark("Join the two separate launches"),
                [Guide("separate_launch_goals", Loc.Mark("Find your docking objective"), Loc.Mark("The flag button opens CURRENT OPERATION. Place the first ship in Earth orbit, then use Pause > New rocket and Load > SAVED for the second launch. Rendezvous brings them together; docking their ports completes this operation. Open the panel now."), GuidanceFocusKind.FlightControl, "goals", completionKey: "goals_open", pinned: true)],
                new DockSeparateLaunchesObjective { Id = "separate_launch_dock" })],
            new MissionReward { ResearchXp = 200, BadgeIds = ["two_launch_docking"] });

    /// <summary>
    /// The leg phase pairs per-leg hint steps, with keys deployable:leg_l and deployable:leg_r and
    /// focuses active-part:leg_l and active-part:leg_r, with one DeployLandingLegsObjective. The
    /// part ids leg_l and leg_r must exist in the scenario craft. The descent's first step is
    /// acknowledge-only, and the second completes on the touchdown objective. DiscoveryBodies sees
    /// EnterSoi, SurfaceInterceptCourse and LandUncrewedProbe, all moon, and keeps moon once.
    /// </summary>
    private static MissionDef GuidedMoonLanding() => Mission(
        "guided_moon_landing", Loc.Mark("Soft Landing"),
        Loc.Mark("Fly a leg-equipped probe from Earth orbit and land it safely on the Moon."),
        "under_earth_influence", 15, MissionStartKind.Scenario, MissionSkill.Surface, MissionDifficulty.Advanced, 20, ["separate_launch_docking"],
        [PhaseWithGuidance("target", Loc.Mark("Target the Moon"),
            [Guide("landing_target_moon", Loc.Mark("Plan the lunar transfer"), Loc.Mark("Open Map view, select the Moon, and choose NAVIGATE."), GuidanceFocusKind.MapMarker, "moon", completionKey: "objective:landing_moon_target")],
            new NavTargetBodyObjective { Id = "landing_moon_target", BodyId = "moon" }),
        GuidancePhase("plan", Loc.Mark("Review the landing route"),
            [Guide("landing_read_route", Loc.Mark("Transfer, capture, descend"), Loc.Mark("The trip has three burns: leave Earth, capture at the Moon, then lower the orbit into a controlled descent. WHAT TO DO NOW updates after every burn."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true)]),
        PhaseWithGuidance("transfer", Loc.Mark("Reach the Moon"),
            [Guide("landing_execute_transfer", Loc.Mark("Fly the transfer"), Loc.Mark("Select SAS MANEUVER, warp to each marker, and burn the displayed DV at T-0 until the probe enters the Moon's influence."), GuidanceFocusKind.MapMarker, "transfer_marker", completionKey: "objective:landing_moon_soi")],
            new EnterSoiObjective { Id = "landing_moon_soi", BodyId = "moon" }),
        PhaseWithGuidance("orbit", Loc.Mark("Capture and set a descent path"),
            [Guide("landing_capture", Loc.Mark("Enter orbit, then lower PE"), Loc.Mark("Enter a closed orbit around the Moon, then burn retrograde to lower PE (the orbit's nearest point) until the path intersects the Moon."), GuidanceFocusKind.MapMarker, "capture_marker", completionKey: "objective:landing_moon_orbit")],
            new SurfaceInterceptCourseObjective { Id = "landing_moon_orbit", BodyId = "moon" }),
        PhaseWithGuidance("legs", Loc.Mark("Prepare the lander"),
            [Guide("landing_deploy_left_leg", Loc.Mark("Deploy the left leg"), Loc.Mark("Open the first small landing leg before starting the descent."), GuidanceFocusKind.WorldTarget, "active-part:leg_l", completionKey: "deployable:leg_l"),
                    Guide("landing_deploy_right_leg", Loc.Mark("Deploy the right leg"), Loc.Mark("Open the second leg. Together they widen the footprint and absorb a gentle touchdown."), GuidanceFocusKind.WorldTarget, "active-part:leg_r", completionKey: "deployable:leg_r")],
            new DeployLandingLegsObjective { Id = "landing_legs" }),
        PhaseWithGuidance("descent", Loc.Mark("Land safely on the Moon"),
            [Guide("landing_begin_descent", Loc.Mark("Brake gradually"), Loc.Mark("Use short retrograde burns to reduce speed gradually as you approach the Moon. Stay in Map view until you are close to the surface."), GuidanceFocusKind.MapMarker, "moon", acknowledge: true),
                Guide("landing_soft_touch", Loc.Mark("Make a soft touchdown"), Loc.Mark("Switch to NORMAL view for the final descent. Keep the probe upright and use low throttle to slow both horizontal and vertical motion. The mission completes once the probe is intact and settled motionless on the ground."), GuidanceFocusKind.FlightControl, "map_close", completionKey: "objective:guided_moon_touchdown")],
            new LandUncrewedProbeOnBodyObjective { Id = "guided_moon_touchdown", BodyId = "moon" })],
        new MissionReward { ResearchXp = 225, BadgeIds = ["guided_moon_landing"] }, scenario: "guided_moon_landing");

    /// <summary>
    /// Its phases run in flight order: lift off above 10,000 m, a lunar orbit between a 15,000 m
    /// periapsis and a 500,000 m apoapsis, targeting, Earth SOI, docking, refuelling. The refuel
    /// steps use tail-suffixed keys (active-part-tail:, fuel-source-tail:, fuel-dest-tail:) naming
    /// depot_tank and return_tank. TankInstanceId return_tank repeats that second name.
    /// DiscoveryBodies gives moon then earth, in the order of its ReachAltitude and EnterSoi
    /// objectives.
    /// </summary>
    private static MissionDef LunarRefueling() => Mission(
        "lunar_refueling", Loc.Mark("Highwatch Homecoming"),
        Loc.Mark("Launch from the Moon, rendezvous directly with Highwatch, and refill the probe."),
        "under_earth_influence", 16, MissionStartKind.Scenario, MissionSkill.Rendezvous, MissionDifficulty.Advanced, 25, ["guided_moon_landing"],
        [PhaseWithGuidance("launch", Loc.Mark("Leave the lunar surface"),
                [Guide("lunar_refuel_launch", Loc.Mark("Lift off vertically"), Loc.Mark("The landing legs start deployed. Retract them, point away from the surface, and climb above 10 km before turning into orbit."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:lunar_refuel_altitude")],
                new ReachAltitudeObjective { Id = "lunar_refuel_altitude", BodyId = "moon", ThresholdMetres = 10_000 }),
            PhaseWithGuidance("lunar_orbit", Loc.Mark("Establish a lunar parking orbit"),
                [Guide("lunar_refuel_orbit", Loc.Mark("Close the orbit"), Loc.Mark("Turn along the horizon and raise periapsis above 15 km. Keep apoapsis below 500 km so the Earth departure burn stays efficient."), GuidanceFocusKind.HudReadout, "orbit", completionKey: "objective:lunar_refuel_orbit")],
                new AchieveOrbitObjective { Id = "lunar_refuel_orbit", BodyId = "moon", MinPeriapsisAltitudeMetres = 15_000, MaxApoapsisAltitudeMetres = 500_000 }),
            PhaseWithGuidance("target", Loc.Mark("Target Highwatch Depot"),
                [Guide("lunar_refuel_target_depot", Loc.Mark("Navigate to Highwatch"), Loc.Mark("Open Map view, select the Highwatch Depot vessel, and choose NAVIGATE. Keep this single target for the entire trip: navigation will route you out of the Moon's influence, back to Earth, and into the rendezvous."), GuidanceFocusKind.MapMarker, "nav_target_vessel", completionKey: "objective:lunar_refuel_depot_target")],
                new NavTargetVesselObjective { Id = "lunar_refuel_depot_target", VesselId = "highwatch-depot", DisplayName = "Highwatch Depot" }),
            PhaseWithGuidance("transfer", Loc.Mark("Follow Highwatch's route"),
                [Guide("lunar_refuel_transfer", Loc.Mark("Fly the rendezvous route"), Loc.Mark("Use SAS MANEUVER and follow WHAT TO DO NOW from marker to marker. The route keeps Highwatch as the destination while it carries you from lunar orbit into Earth's influence."), GuidanceFocusKind.MapMarker, "transfer_marker", completionKey: "objective:lunar_refuel_earth_soi")],
                new EnterSoiObjective { Id = "lunar_refuel_earth_soi", BodyId = "earth" }),
            PhaseWithGuidance("dock", Loc.Mark("Dock with Highwatch"),
                [Guide("lunar_refuel_close", Loc.Mark("Make the closest pass"), Loc.Mark("Go to the next maneuver marker and burn gently until its DV is as close to 0 m/s as you can get it. This makes the closest pass to Highwatch as near as possible."), GuidanceFocusKind.MapMarker, "nav_target_vessel", completionKey: "maneuver_phase:match_velocity"),
                    Guide("lunar_refuel_match", Loc.Mark("Match Highwatch's speed"), Loc.Mark("When Match v appears, go to that marker and burn gently until its DV is as close to 0 m/s as possible. Then coast toward Highwatch; Mission Control will switch to docking controls when you are close enough."), GuidanceFocusKind.MapMarker, "nav_target_vessel", completionKey: "nav_range:500"),
                    Guide("lunar_refuel_face_depot", Loc.Mark("Face the depot"), Loc.Mark("At low relative speed, set SAS to TARGET and use RCS translation for the final approach."), GuidanceFocusKind.FlightControl, "sas_target", completionKey: "sas_target"),
                    Guide("lunar_refuel_dock", Loc.Mark("Join the docking ports"), Loc.Mark("Line up the two 0.8 m ports and touch below 1 m/s. The port magnets finish the capture."), GuidanceFocusKind.WorldTarget, "nav_target", completionKey: "objective:lunar_refuel_docked")],
                new DockObjective { Id = "lunar_refuel_docked" }),
            PhaseWithGuidance("refuel", Loc.Mark("Refill the Moon probe"),
                [Guide("lunar_refuel_source", Loc.Mark("Select depot fuel"), Loc.Mark("Select Highwatch's large silver tank first. It becomes the source for a manual fuel transfer."), GuidanceFocusKind.WorldTarget, "active-part-tail:depot_tank", completionKey: "fuel-source-tail:depot_tank"),
                    Guide("lunar_refuel_destination", Loc.Mark("Select the probe tank"), Loc.Mark("Now select the orange Moon probe tank as the destination. Fuel begins moving immediately."), GuidanceFocusKind.WorldTarget, "active-part-tail:return_tank", completionKey: "fuel-dest-tail:return_tank"),
                    Guide("lunar_refuel_full", Loc.Mark("Fill it completely"), Loc.Mark("Keep the transfer running until the Moon probe tank reaches 100%. Highwatch carries enough propellant to fill it from empty."), GuidanceFocusKind.WorldTarget, "active-part-tail:return_tank", completionKey: "objective:lunar_refuel_tank_full")],
                new RefuelTankObjective { Id = "lunar_refuel_tank_full", TankInstanceId = "return_tank", TankName = Loc.Mark("the Moon probe tank") })],
            new MissionReward { ResearchXp = 225, BadgeIds = ["lunar_refueling"] }, scenario: "lunar_refueling", allowRepeatedStart: true);

    /// <summary>
    /// PersistentOperation start with no scenario, so Persistent world and no discovery bodies. One
    /// bare Phase holds one objective, so the player's own design and route are unconstrained apart
    /// from landing an uncrewed probe on the Moon.
    /// </summary>
    private static MissionDef FreeMoonProbeLanding() => Mission(
        "free_moon_probe_landing", Loc.Mark("Your Lunar Machine"),
        Loc.Mark("Design an uncrewed probe in your open world and land it safely on the Moon."),
        "under_earth_influence", 17, MissionStartKind.PersistentOperation, MissionSkill.Build, MissionDifficulty.Advanced, 30, ["lunar_refueling"],
        [Phase("mission", Loc.Mark("Build and land an uncrewed probe"),
            new LandUncrewedProbeOnBodyObjective { Id = "free_probe_moon_landing", BodyId = "moon" })],
        new MissionReward { ResearchXp = 250, BadgeIds = ["lunar_probe_builder"] });

    /// <summary>
    /// The base objective only needs a flag on the Moon. The crew return is a MissionBonusDef worth
    /// an extra 150 XP on top of the base 250, checked by FlagPlanterRecoveredOnBodyObjective with
    /// FlagBodyId moon and RecoveryBodyId earth. Mission passes the bonuses list through unchanged,
    /// and missions without bonuses get an empty list. A repeated start is allowed.
    /// </summary>
    private static MissionDef MoonFlagReturn() => Mission(
        "moon_flag_return", Loc.Mark("A Flag on the Moon"),
        Loc.Mark("Lead a free crewed expedition and plant a flag on the Moon. Returning the crew earns bonus XP."),
        "under_earth_influence", 18, MissionStartKind.PersistentOperation, MissionSkill.Surface, MissionDifficulty.Mastery, 35, ["free_moon_probe_landing"],
        [Phase("flag", Loc.Mark("Plant a flag on the Moon"), new PlantFlagObjective { Id = "under_earth_moon_flag", BodyId = "moon" })],
        new MissionReward { ResearchXp = 250, BadgeIds = ["moon_flag"] }, allowRepeatedStart: true,
        bonuses: [new MissionBonusDef { Id = "crew_home_alive", Label = Loc.Mark("Return the expedition crew alive to Earth"), Objective = new FlagPlanterRecoveredOnBodyObjective { Id = "crew_home_alive_objective", FlagBodyId = "moon", RecoveryBodyId = "earth" }, ResearchXp = 150 }]);

    /// <summary>
    /// scenarioVersion is 3 rather than the default 1. The capture objective uses
    /// InterplanetaryCaptureMaxApoapsisMetres with MinPeriapsisAltitudeMetres 0, leaving the floor
    /// to RequireAtmosphereClearance. The step text {distance:venus_orbit} names that objective's
    /// id, the same placeholder pattern as flight_altitude in the first mission. DiscoveryBodies
    /// gives earth, from ExitSoiCourse, then venus.
    /// </summary>
    private static MissionDef VenusTransfer() => Mission(
        "venus_transfer", Loc.Mark("Morning Star"),
        Loc.Mark("Learn interplanetary transfers and ride the window from Earth orbit to Venus."),
        "evil_twin", 19, MissionStartKind.Scenario, MissionSkill.Navigate, MissionDifficulty.Advanced, 15, ["moon_flag_return"],
        [GuidancePhase("briefing", Loc.Mark("Size up the journey"),
                [Guide("venus_open_map", Loc.Mark("A journey between planets"), Loc.Mark("This probe waits in Earth orbit with a full tank. Venus is not a moon; it is a whole planet on its own orbit of the Sun. Open Map view; interplanetary trips are planned from there."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("target", Loc.Mark("Set Venus as target"),
                [Guide("venus_target", Loc.Mark("Navigate to Venus"), Loc.Mark("Zoom out past the Moon until the planets' orbit rings around the Sun appear. Select Venus and choose NAVIGATE, and the computer starts planning the whole interplanetary route."), GuidanceFocusKind.MapMarker, "venus", desktop: Loc.Mark("Zoom out until the planets' rings around the Sun appear, click Venus, and choose NAVIGATE."), mobile: Loc.Mark("Pinch out until the planets' rings around the Sun appear, tap Venus, and choose NAVIGATE."), completionKey: "objective:venus_targeted")],
                new NavTargetBodyObjective { Id = "venus_targeted", BodyId = "venus" }),
            GuidancePhase("plan", Loc.Mark("Read the transfer window"),
                [Guide("venus_window", Loc.Mark("The transfer window"), Loc.Mark("Planets move. A transfer burn only works when Earth and Venus are lined up so that your arc arrives where Venus WILL be. That alignment is the transfer window. The burn marker on your orbit is already timed to the next one."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("venus_window_wait", Loc.Mark("Waiting is part of flying"), Loc.Mark("A window can be days or weeks away (sim time, not yours). Select the burn marker and choose TIME WARP TO BURN: the game skips ahead and brakes back to normal speed before ignition."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("venus_inward", Loc.Mark("Falling toward the Sun"), Loc.Mark("Venus orbits CLOSER to the Sun than Earth. The departure burn therefore pushes against Earth's motion around the Sun: you leave Earth's influence moving slower than Earth, and gravity lets you fall inward until your path grazes Venus's orbit."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("venus_dv_recap", Loc.Mark("Same instruments, bigger trip"), Loc.Mark("DV still prices the burn and IN still counts down to it, exactly like the Moon transfer, just larger. Whenever you are unsure, the highlighted info button opens WHAT TO DO NOW with live instructions for the next maneuver."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true)]),
            PhaseWithGuidance("align", Loc.Mark("Point along the burn"),
                [Guide("venus_sas_maneuver", Loc.Mark("SAS MANEUVER"), Loc.Mark("Select SAS MANEUVER so the probe tracks the planned burn direction on its own. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), GuidanceFocusKind.FlightControl, "sas_maneuver", completionKey: "objective:venus_sas")],
                new SasModeObjective { Id = "venus_sas", Mode = SasHoldMode.Maneuver, RequireAlignment = false }),
            PhaseWithGuidance("depart", Loc.Mark("Leave Earth behind"),
                [Guide("venus_burn", Loc.Mark("Burn at T-0"), Loc.Mark("Warp to the marker. At T-0 ignite at full throttle and watch the projected route. Keep burning until an ENCOUNTER with Venus appears on the map; ease off near the crossing and cut the engine as soon as it appears. DV is an estimate, not the cutoff."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:venus_departure")],
                new ExitSoiCourseObjective { Id = "venus_departure", BodyId = "earth" }),
            PhaseWithGuidance("cruise", Loc.Mark("Cruise to Venus"),
                [Guide("venus_cruise", Loc.Mark("Sun-centered cruise"), Loc.Mark("Once outside Earth's influence the Sun takes over and your map shows a solar orbit. If no Venus ENCOUNTER is shown, fly the NEXT MOVE correction with SAS MANEUVER and watch the projected route while you burn. Cut the engine when the ENCOUNTER appears, even if DV is not zero."), GuidanceFocusKind.MapMarker, "venus", completionKey: "encounter"),
                    Guide("venus_arrive", Loc.Mark("Into Venus's influence"), Loc.Mark("The path now locks into a Venus encounter. Keep warping along the cruise until the probe crosses into Venus's sphere of influence."), GuidanceFocusKind.MapMarker, "venus", completionKey: "objective:venus_soi")],
                new EnterSoiObjective { Id = "venus_soi", BodyId = "venus" }),
            PhaseWithGuidance("capture", Loc.Mark("Capture into a low orbit"),
                [Guide("venus_capture", Loc.Mark("Required Venus orbit"), Loc.Mark("Obtain a closed orbit around Venus with PE above the atmosphere, AP inside its sphere of influence, and AP no higher than {distance:venus_orbit}."), GuidanceFocusKind.MapMarker, "capture_marker", completionKey: "objective:venus_orbit")],
                new AchieveOrbitObjective { Id = "venus_orbit", BodyId = "venus", MinPeriapsisAltitudeMetres = 0, MaxApoapsisAltitudeMetres = InterplanetaryCaptureMaxApoapsisMetres, RequireAtmosphereClearance = true, RequireSoiContainment = true })],
            new MissionReward { ResearchXp = 300, BadgeIds = ["venus_navigation"] }, scenario: "venus_transfer", scenarioVersion: 3);

    /// <summary>
    /// Aerobraking lesson, scenarioVersion 5. The entry attitude check sets RequireAlignment =
    /// false. FairingInstanceId payload_base names the fairing part in the scenario craft. The
    /// final phase is a bare Phase, so the landing has no hint steps. All four body objectives name
    /// venus, so the discovery list is just venus.
    /// </summary>
    private static MissionDef VenusProbe() => Mission(
        "venus_probe", Loc.Mark("Into the Veil"),
        Loc.Mark("Aerobrake the Ishtar carrier, then open its payload fairing for the final Venus descent."),
        "evil_twin", 20, MissionStartKind.Scenario, MissionSkill.Operate, MissionDifficulty.Advanced, 20, ["venus_transfer"],
        [GuidancePhase("briefing", Loc.Mark("Meet the carrier"),
                [Guide("ishtar_briefing", Loc.Mark("A long ellipse over Venus"), Loc.Mark("The carrier rides a stretched orbit whose periapsis dips into the outer edge of Venus's atmosphere. Every pass through that edge rubs off speed for free: aerobraking. A conventional payload fairing encloses Ishtar, a probe built to take the heat."), GuidanceFocusKind.FlightControl, "map", acknowledge: true)]),
            PhaseWithGuidance("pass", Loc.Mark("Fly the braking pass"),
                [Guide("ishtar_shield_forward", Loc.Mark("Tail into the wind"), Loc.Mark("The whole carrier takes the pass tail-first: engine and tankage lead into the flow while the payload fairing shelters Ishtar. Select SAS RETROGRADE and let it settle before the air arrives."), GuidanceFocusKind.FlightControl, "sas_retrograde", completionKey: "objective:ishtar_entry_attitude"),
                    Guide("ishtar_first_pass", Loc.Mark("Let the sky brake you"), Loc.Mark("Coast down to periapsis. Inside the atmosphere's edge, drag builds and your speed falls without burning a drop. Watch the temperature readouts: anything left facing the flow can burn off on the first pass."), GuidanceFocusKind.HudReadout, "heat", completionKey: "objective:ishtar_entry")],
                new SasModeObjective { Id = "ishtar_entry_attitude", Mode = SasHoldMode.Retrograde, RequireAlignment = false },
                new AtmosphereEntryObjective { Id = "ishtar_entry", BodyId = "venus" }),
            PhaseWithGuidance("exit", Loc.Mark("Ride the pass out"),
                [Guide("ishtar_ride_out", Loc.Mark("One full lap of braking"), Loc.Mark("Hold the carrier tail-first until it climbs back out of the atmosphere. Check Map view: the orbit's far side (AP) has dropped, because that speed went into the sky. That is aerobraking; one pass is enough for today."), GuidanceFocusKind.MapMarker, "apoapsis", completionKey: "objective:ishtar_pass_out")],
                new ExitAtmosphereObjective { Id = "ishtar_pass_out", BodyId = "venus" }),
            PhaseWithGuidance("release", Loc.Mark("Open the payload"),
                [Guide("ishtar_open_payload", Loc.Mark("Fire the final stage"), Loc.Mark("The braking pass is complete. Fire the one remaining STAGE: the tapered PAYLOAD fairing splits away and leaves the single Ishtar module under control."), GuidanceFocusKind.FlightControl, "stage", completionKey: "objective:ishtar_released")],
                new FairingJettisonObjective { Id = "ishtar_released", FairingInstanceId = "payload_base" }),
            PhaseWithGuidance("deorbit", Loc.Mark("Commit to the descent"),
                [Guide("ishtar_deorbit", Loc.Mark("Now fall"), Loc.Mark("Near apoapsis, select SAS PROGRADE and ignite Ishtar's inverted Kite retrorocket. It fires opposite the nose: stop when periapsis meets the ground, then shut down and switch to SAS RETROGRADE so the heat shield leads."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:ishtar_descent_course")],
                new SurfaceInterceptCourseObjective { Id = "ishtar_descent_course", BodyId = "venus" }),
            Phase("land", Loc.Mark("Settle Ishtar on the surface"),
                new LandUncrewedProbeOnBodyObjective { Id = "ishtar_landed", BodyId = "venus" })],
            new MissionReward { ResearchXp = 250, BadgeIds = ["venus_probe"] }, scenario: "venus_probe", allowRepeatedStart: true, scenarioVersion: 5);

    /// <summary>
    /// The briefing GuidancePhase turns its one acknowledge step into an objective. The return
    /// phase then has a single RecoverThisFlightObjective that adds RequireLand and ForbidDesert to
    /// the living-crew rule and drops the parachute rule. That matches the text's refusal of a
    /// splashdown or desert. DiscoveryBodies gives earth.
    /// </summary>
    private static MissionDef VenusReturn() => Mission(
        "venus_return", Loc.Mark("Home Ground"),
        Loc.Mark("Leave Venus orbit and land the crew on temperate solid ground on Earth."),
        "evil_twin", 21, MissionStartKind.Scenario, MissionSkill.Recover, MissionDifficulty.Mastery, 25, ["venus_probe"],
        [GuidancePhase("briefing", Loc.Mark("Mission Control's only demand"),
                [Guide("venus_return_briefing", Loc.Mark("Come home to solid ground"), Loc.Mark("Bring the crew home from Venus orbit. Mission Control will not accept a splashdown or a desert: pick temperate solid ground and land on it. How you fly the return is entirely up to you."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true)]),
            Phase("return", Loc.Mark("Land the crew on temperate ground"),
                new RecoverThisFlightObjective { Id = "venus_return_recovery", BodyId = "earth", RequireDeployedParachute = false, RequireLivingCrew = true, RequireLand = true, ForbidDesert = true })],
            new MissionReward { ResearchXp = 300, BadgeIds = ["venus_homecoming"] }, scenario: "venus_return", allowRepeatedStart: true, scenarioVersion: 4);

    /// <summary>
    /// A GuidedBuild in the persistent world, because both launches must share one world. The
    /// tutorial steps focus PartChoice values for decoupler, tank and engine. The mirror step is
    /// acknowledge-only and focuses the Separators tab. The dock phase is a bare Phase whose
    /// DockSeparateLaunchesObjective sets BodyId venus.
    /// </summary>
    private static MissionDef VenusOrbitDocking() => Mission(
        "venus_orbit_docking", Loc.Mark("Twin Rendezvous"),
        Loc.Mark("Learn side boosters in the Builder, then dock two separately launched craft in Venus orbit."),
        "evil_twin", 22, MissionStartKind.GuidedBuild, MissionSkill.Rendezvous, MissionDifficulty.Mastery, 35, ["venus_return"],
        [GuidancePhase("booster_tutorial", Loc.Mark("Add strap-on boosters"),
                [Guide("venus_boosters_tab", Loc.Mark("Side boosters"), Loc.Mark("Reaching Venus twice takes serious lift, and stacking taller is not always the answer. Open SEPARATORS: this lesson bolts boosters onto the SIDE."), GuidanceFocusKind.PaletteTab, "Separators"),
                    Guide("venus_place_decoupler", Loc.Mark("The radial decoupler"), Loc.Mark("Place the highlighted radial decoupler flat against the side of the core tank. It is the sideways cousin of the stack separator: it carries a booster and throws it clear when fired."), GuidanceFocusKind.PalettePart, new PartChoice("decoupler", null, 0.2, 0.8)),
                    Guide("venus_place_booster_tank", Loc.Mark("Hang a booster tank"), Loc.Mark("Place a fuel tank on the decoupler's outer face. Everything built outward of the decoupler becomes the strap-on booster."), GuidanceFocusKind.PalettePart, new PartChoice("fuel_tank", null, 1.6, 3.2)),
                    Guide("venus_place_booster_engine", Loc.Mark("Power the booster"), Loc.Mark("Put an engine under the booster tank. Side boosters usually light together with the core at lift-off and fall away when their tanks run dry."), GuidanceFocusKind.PalettePart, new PartChoice("engine_hawk", null, 1.6, 2)),
                    Guide("venus_mirror_booster", Loc.Mark("Mirror it"), Loc.Mark("One booster on one side means sideways thrust and a flipped rocket. Build the matching booster on the other side, then put both decouplers in one stage so they fire together."), GuidanceFocusKind.PaletteTab, "Separators", acknowledge: true),
                    Guide("venus_dock_launch", Loc.Mark("Two launches, one ship, one planet"), Loc.Mark("Build freely from here and launch when ready. The operation: put two separately launched craft into Venus orbit and dock them there. Save the design; you will want to fly it twice."), GuidanceFocusKind.LaunchButton, "launch")]),
            Phase("dock", Loc.Mark("Dock two launches over Venus"),
                new DockSeparateLaunchesObjective { Id = "venus_two_launch_dock", BodyId = "venus" })],
            new MissionReward { ResearchXp = 350, BadgeIds = ["venus_docking"] });

    /// <summary>
    /// The closing Venus mission: a PersistentOperation with one LandOnBodyObjective on venus and
    /// repeated starts allowed. There is no scenario, so no discovery bodies, and no guidance
    /// steps.
    /// </summary>
    private static MissionDef VenusLanding() => Mission(
        "venus_landing", Loc.Mark("Surface of the Twin"),
        Loc.Mark("Put a craft on the surface of Venus, intact and under control."),
        "evil_twin", 23, MissionStartKind.PersistentOperation, MissionSkill.Surface, MissionDifficulty.Mastery, 40, ["venus_orbit_docking"],
        [Phase("land", Loc.Mark("Land intact on Venus"), new LandOnBodyObjective { Id = "venus_touchdown", BodyId = "venus" })],
        new MissionReward { ResearchXp = 400, BadgeIds = ["venus_landing"] }, allowRepeatedStart: true);

    /// <summary>
    /// Same phase layout as VenusTransfer, with mars ids and the same apoapsis constant,
    /// scenarioVersion 3. The placeholder {distance:mars_low_orbit} names the capture objective's
    /// id. DiscoveryBodies gives earth then mars.
    /// </summary>
    private static MissionDef MarsTransfer() => Mission(
        "mars_transfer", Loc.Mark("Red Crossing"),
        Loc.Mark("Plan the Mars window and fly from Earth orbit into a low Mars orbit."),
        "plan_b", 24, MissionStartKind.Scenario, MissionSkill.Navigate, MissionDifficulty.Advanced, 15, ["moon_flag_return"],
        [GuidancePhase("briefing", Loc.Mark("Size up the journey"),
                [Guide("mars_open_map", Loc.Mark("Humanity's plan B"), Loc.Mark("If Earth is home, Mars is the spare key. This probe waits in Earth orbit with a full tank. Open Map view; the road to another planet starts there."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("target", Loc.Mark("Set Mars as target"),
                [Guide("mars_target", Loc.Mark("Navigate to Mars"), Loc.Mark("Zoom out until the planets' orbit rings around the Sun appear. Select Mars and choose NAVIGATE, and the computer starts planning the whole interplanetary route."), GuidanceFocusKind.MapMarker, "mars", desktop: Loc.Mark("Zoom out until the planets' rings around the Sun appear, click Mars, and choose NAVIGATE."), mobile: Loc.Mark("Pinch out until the planets' rings around the Sun appear, tap Mars, and choose NAVIGATE."), completionKey: "objective:mars_targeted")],
                new NavTargetBodyObjective { Id = "mars_targeted", BodyId = "mars" }),
            GuidancePhase("plan", Loc.Mark("Read the transfer window"),
                [Guide("mars_window", Loc.Mark("The transfer window"), Loc.Mark("Mars keeps moving while you fly, so the burn is timed for a launch window: the moment when one arc from Earth meets Mars exactly where it WILL be at arrival. The burn marker on your orbit already sits on the next window."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("mars_window_wait", Loc.Mark("Waiting is part of flying"), Loc.Mark("A window can be weeks of sim time away. Select the burn marker and choose TIME WARP TO BURN: the game skips ahead and brakes back to normal before ignition."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("mars_outward", Loc.Mark("Climbing away from the Sun"), Loc.Mark("Mars orbits FARTHER from the Sun than Earth. The departure burn pushes along Earth's motion around the Sun: you leave Earth's influence moving faster than Earth and climb outward until your arc touches Mars's orbit."), GuidanceFocusKind.MapMarker, "transfer_marker", acknowledge: true),
                    Guide("mars_dv_recap", Loc.Mark("Same instruments, bigger trip"), Loc.Mark("DV still prices the burn and IN still counts down to it. Whenever you are unsure, the highlighted info button opens WHAT TO DO NOW with live instructions for the next maneuver. It stays with you for the whole crossing."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true)]),
            PhaseWithGuidance("align", Loc.Mark("Point along the burn"),
                [Guide("mars_sas_maneuver", Loc.Mark("SAS MANEUVER"), Loc.Mark("Select SAS MANEUVER so the probe tracks the planned burn direction on its own. MANEUVER is only listed while a burn marker exists on the map. If it is missing, check that your target is set and wait for the marker to appear."), GuidanceFocusKind.FlightControl, "sas_maneuver", completionKey: "objective:mars_sas")],
                new SasModeObjective { Id = "mars_sas", Mode = SasHoldMode.Maneuver, RequireAlignment = false }),
            PhaseWithGuidance("depart", Loc.Mark("Leave Earth behind"),
                [Guide("mars_burn", Loc.Mark("Burn at T-0"), Loc.Mark("Warp to the marker. At T-0 ignite at full throttle and watch the projected route. Keep burning until an ENCOUNTER with Mars appears on the map; ease off near the crossing and cut the engine as soon as it appears. DV is an estimate, not the cutoff."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:mars_departure")],
                new ExitSoiCourseObjective { Id = "mars_departure", BodyId = "earth" }),
            PhaseWithGuidance("cruise", Loc.Mark("Cruise to Mars"),
                [Guide("mars_cruise", Loc.Mark("Sun-centered cruise"), Loc.Mark("Outside Earth's influence the Sun takes over and the map shows your solar orbit. If no Mars ENCOUNTER is shown, fly the NEXT MOVE correction with SAS MANEUVER and watch the projected route while you burn. Cut the engine when the ENCOUNTER appears, even if DV is not zero."), GuidanceFocusKind.MapMarker, "mars", completionKey: "encounter"),
                    Guide("mars_arrive", Loc.Mark("Into Mars's influence"), Loc.Mark("The path now locks into a Mars encounter. Keep warping until the probe crosses into Mars's sphere of influence."), GuidanceFocusKind.MapMarker, "mars", completionKey: "objective:mars_soi")],
                new EnterSoiObjective { Id = "mars_soi", BodyId = "mars" }),
            PhaseWithGuidance("capture", Loc.Mark("Capture into a low orbit"),
                [Guide("mars_capture_burn", Loc.Mark("Required Mars orbit"), Loc.Mark("Obtain a closed orbit around Mars with PE above the atmosphere, AP inside its sphere of influence, and AP no higher than {distance:mars_low_orbit}."), GuidanceFocusKind.MapMarker, "capture_marker", completionKey: "objective:mars_low_orbit")],
                new AchieveOrbitObjective { Id = "mars_low_orbit", BodyId = "mars", MinPeriapsisAltitudeMetres = 0, MaxApoapsisAltitudeMetres = InterplanetaryCaptureMaxApoapsisMetres, RequireAtmosphereClearance = true, RequireSoiContainment = true })],
            new MissionReward { ResearchXp = 300, BadgeIds = ["mars_navigation"] }, scenario: "mars_transfer", scenarioVersion: 3);

    /// <summary>
    /// ScenarioId comes only from the scenario argument, so this mission loads mars_probe although
    /// its own id is mars_probe_rover. ExitAtmosphere and SurfaceInterceptCourse set
    /// AllowLandedCompletion. DriveDistanceObjective TargetValue 100 matches the hundred metres in
    /// the summary. All six body objectives in the phases name mars, so the discovery list is mars
    /// alone.
    /// </summary>
    private static MissionDef MarsProbeRover() => Mission(
        "mars_probe_rover", Loc.Mark("First Tracks"),
        Loc.Mark("Aerobrake a wheeled probe down to Mars and drive its first hundred meters."),
        "plan_b", 25, MissionStartKind.Scenario, MissionSkill.Surface, MissionDifficulty.Advanced, 20, ["mars_transfer"],
        [GuidancePhase("briefing", Loc.Mark("Meet the rover probe"),
                [Guide("rover_briefing", Loc.Mark("Braking without burning"), Loc.Mark("This wheeled probe rides a stretched orbit whose periapsis grazes the top of Mars's thin atmosphere. Each pass through that edge rubs off speed for free (aerobraking) before you spend a drop of fuel."), GuidanceFocusKind.FlightControl, "map", acknowledge: true)]),
            PhaseWithGuidance("pass", Loc.Mark("Fly the braking pass"),
                [Guide("rover_retro", Loc.Mark("Blunt end first"), Loc.Mark("Select SAS RETROGRADE so the probe meets the airflow tail-first and holds steady through the pass."), GuidanceFocusKind.FlightControl, "sas_retrograde", completionKey: "objective:mars_probe_retro"),
                    Guide("rover_first_pass", Loc.Mark("Let the sky brake you"), Loc.Mark("Coast down to periapsis. Even Mars's thin air drags at these speeds; watch your velocity fall as you cut through the fringe. Mind the temperature readouts: exposed parts can burn off on the first pass."), GuidanceFocusKind.HudReadout, "heat", completionKey: "objective:mars_probe_entry")],
                new SasModeObjective { Id = "mars_probe_retro", Mode = SasHoldMode.Retrograde, RequireAlignment = false },
                new AtmosphereEntryObjective { Id = "mars_probe_entry", BodyId = "mars" }),
            PhaseWithGuidance("descent", Loc.Mark("Finish the landing"),
                [Guide("rover_ride_out", Loc.Mark("One full lap of braking"), Loc.Mark("Hold steady until the probe climbs back out of the atmosphere. Check Map view: AP has dropped, because that speed went into the sky, free of charge. One pass is enough for today."), GuidanceFocusKind.MapMarker, "apoapsis", completionKey: "objective:mars_pass_out"),
                    Guide("rover_deorbit", Loc.Mark("Now fall"), Loc.Mark("Enough braking. Ignite retrograde and lower periapsis until the projected path meets the ground. Mars's air is too thin to finish the job alone, so plan to kill the rest of your speed yourself."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:mars_descent_course"),
                    Guide("rover_touchdown", Loc.Mark("Set the rover down"), Loc.Mark("Use the deorbit motor to shed the speed Mars's thin air cannot remove. Then jettison it: both heat shields go with it and the wheels come free. Deploy both small parachute parts (each opens a twin-canopy cluster) and settle the rover onto both wheels."), GuidanceFocusKind.HudReadout, "altitude", completionKey: "objective:rover_landed"),
                    Guide("rover_drive", Loc.Mark("Drive the first 100 m"), Loc.Mark("Once the rover is stable, drive at least 100 m across the Martian surface."), GuidanceFocusKind.FlightControl, "wheel_drive", completionKey: "objective:rover_driven")],
                new ExitAtmosphereObjective { Id = "mars_pass_out", BodyId = "mars", AllowLandedCompletion = true },
                new SurfaceInterceptCourseObjective { Id = "mars_descent_course", BodyId = "mars", AllowLandedCompletion = true },
                new LandUncrewedProbeOnBodyObjective { Id = "rover_landed", BodyId = "mars" },
                new DriveDistanceObjective { Id = "rover_driven", BodyId = "mars", TargetValue = 100 })],
            new MissionReward { ResearchXp = 250, BadgeIds = ["mars_rover"] }, scenario: "mars_probe", allowRepeatedStart: true, scenarioVersion: 4);

    /// <summary>
    /// Loads scenario mars_return, which differs from the mission id. The recovery objective sets
    /// neither RequireLand nor RequireWater, matching the text's land-or-sea rule, but it requires
    /// living crew. Its only body objective names earth, so DiscoveryBodies gives earth only.
    /// </summary>
    private static MissionDef MarsAscentReturn() => Mission(
        "mars_ascent_return", Loc.Mark("There and Back"),
        Loc.Mark("Lift off from Mars and bring the crew safely home to Earth."),
        "plan_b", 26, MissionStartKind.Scenario, MissionSkill.Recover, MissionDifficulty.Mastery, 25, ["mars_probe_rover"],
        [GuidancePhase("briefing", Loc.Mark("Mission Control's only demand"),
                [Guide("mars_return_briefing", Loc.Mark("Come home alive"), Loc.Mark("The ascent vehicle is fueled and standing on Mars. Get the crew home to Earth in one piece. Anywhere on Earth will do, land or sea. The climb, the window, and the entry are all yours to plan."), GuidanceFocusKind.FlightControl, "maneuver_info", acknowledge: true)]),
            Phase("return", Loc.Mark("Recover the crew on Earth"),
                new RecoverThisFlightObjective { Id = "mars_return_recovery", BodyId = "earth", RequireDeployedParachute = false, RequireLivingCrew = true })],
            new MissionReward { ResearchXp = 300, BadgeIds = ["mars_homecoming"] }, scenario: "mars_return", allowRepeatedStart: true, scenarioVersion: 4);

    /// <summary>
    /// Same structure as VenusOrbitDocking: the booster tutorial steps and PartChoice values are
    /// repeated verbatim, only the texts, ids and the BodyId mars differ. Both copies need editing
    /// together to keep the two lessons alike.
    /// </summary>
    private static MissionDef MarsOrbitDocking() => Mission(
        "mars_orbit_docking", Loc.Mark("Meet Over Mars"),
        Loc.Mark("Learn side boosters in the Builder, then dock two separately launched craft in Mars orbit."),
        "plan_b", 27, MissionStartKind.GuidedBuild, MissionSkill.Rendezvous, MissionDifficulty.Mastery, 35, ["mars_ascent_return"],
        [GuidancePhase("booster_tutorial", Loc.Mark("Add strap-on boosters"),
                [Guide("mars_boosters_tab", Loc.Mark("Side boosters"), Loc.Mark("Sending two docking craft to Mars takes serious lift, and stacking taller is not always the answer. Open SEPARATORS: this lesson bolts boosters onto the SIDE."), GuidanceFocusKind.PaletteTab, "Separators"),
                    Guide("mars_place_decoupler", Loc.Mark("The radial decoupler"), Loc.Mark("Place the highlighted radial decoupler flat against the side of the core tank. It carries a booster and throws it clear when fired."), GuidanceFocusKind.PalettePart, new PartChoice("decoupler", null, 0.2, 0.8)),
                    Guide("mars_place_booster_tank", Loc.Mark("Hang a booster tank"), Loc.Mark("Place a fuel tank on the decoupler's outer face. Everything built outward of the decoupler becomes the strap-on booster."), GuidanceFocusKind.PalettePart, new PartChoice("fuel_tank", null, 1.6, 3.2)),
                    Guide("mars_place_booster_engine", Loc.Mark("Power the booster"), Loc.Mark("Put an engine under the booster tank. Side boosters light together with the core at lift-off and fall away when their tanks run dry."), GuidanceFocusKind.PalettePart, new PartChoice("engine_hawk", null, 1.6, 2)),
                    Guide("mars_mirror_booster", Loc.Mark("Mirror it"), Loc.Mark("One booster on one side means sideways thrust and a flipped rocket. Build the matching booster on the other side, then put both decouplers in one stage so they fire together."), GuidanceFocusKind.PaletteTab, "Separators", acknowledge: true),
                    Guide("mars_dock_launch", Loc.Mark("Two launches, one ship, one planet"), Loc.Mark("Build freely from here and launch when ready. The operation: put two separately launched craft into Mars orbit and dock them there. Save the design; you will want to fly it twice."), GuidanceFocusKind.LaunchButton, "launch")]),
            Phase("dock", Loc.Mark("Dock two launches over Mars"),
                new DockSeparateLaunchesObjective { Id = "mars_two_launch_dock", BodyId = "mars" })],
            new MissionReward { ResearchXp = 350, BadgeIds = ["mars_docking"] });

    /// <summary>
    /// Same shape as MoonFlagReturn with mars ids. Its bonus is worth 200 XP over a base of 450.
    /// The bonus and objective ids carry a mars prefix, so they do not collide with the Moon
    /// mission's ids.
    /// </summary>
    private static MissionDef MarsFlag() => Mission(
        "mars_flag", Loc.Mark("Plan B Proven"),
        Loc.Mark("Lead a crewed expedition and plant a flag on Mars. Returning the crew earns bonus XP."),
        "plan_b", 28, MissionStartKind.PersistentOperation, MissionSkill.Surface, MissionDifficulty.Mastery, 40, ["mars_orbit_docking"],
        [Phase("flag", Loc.Mark("Plant a flag on Mars"), new PlantFlagObjective { Id = "plan_b_mars_flag", BodyId = "mars" })],
        new MissionReward { ResearchXp = 450, BadgeIds = ["mars_flag"] }, allowRepeatedStart: true,
        bonuses: [new MissionBonusDef { Id = "mars_crew_home_alive", Label = Loc.Mark("Return the expedition crew alive to Earth"), Objective = new FlagPlanterRecoveredOnBodyObjective { Id = "mars_crew_home_alive_objective", FlagBodyId = "mars", RecoveryBodyId = "earth" }, ResearchXp = 200 }]);

    /// <summary>
    /// The prerequisite list is empty. Access comes from requirements: JupiterSystemRequirement,
    /// the same instance that gates the chapter. The undock phase's step list ends with a trailing
    /// comma, which C# collection expressions allow. The capture phase holds EnterSoi and
    /// AchieveOrbit together, using JovianCaptureMaxApoapsisMetres. DiscoveryBodies gives earth,
    /// from ExitSoiCourse, then jupiter.
    /// </summary>
    private static MissionDef JupiterRefuelingTransfer() => Mission(
        "jupiter_refueling_transfer", Loc.Mark("Fuel for the Giant"),
        Loc.Mark("Dock two ships in Earth orbit, fill the transfer craft, then fly the long route to Jupiter."),
        "jovian_frontier", 29, MissionStartKind.Scenario, MissionSkill.Navigate, MissionDifficulty.Mastery, 30, [],
        [PhaseWithGuidance("dock", Loc.Mark("Join the tanker"),
                [Guide("jupiter_refuel_dock", Loc.Mark("Meet the tanker"), Loc.Mark("Long interplanetary trips can need one or several refuels before departure. Use the nose docking ports to join the transfer ship to its tanker."), GuidanceFocusKind.WorldTarget, "nav_target")],
                new DockObjective { Id = "jupiter_tanker_docked" }),
            PhaseWithGuidance("refuel", Loc.Mark("Fill the transfer tank"),
                [Guide("jupiter_refuel_transfer", Loc.Mark("Move the fuel"), Loc.Mark("Tap a tank on the depot, then the nearly empty transfer tank. Long trips need a full ship before departure; let the transfer finish before undocking."), GuidanceFocusKind.WorldTarget, "fuel_transfer", desktop: Loc.Mark("Click a tank on the depot, then the nearly empty transfer tank. Long trips need a full ship before departure; let the transfer finish before undocking."), completionKey: "objective:jupiter_departure_fueled")],
                new RefuelTankObjective { Id = "jupiter_departure_fueled", TankInstanceId = "departure_tank", TankName = Loc.Mark("the transfer tank") }),
            PhaseWithGuidance("undock", Loc.Mark("Separate for departure"),
                [Guide("jupiter_refuel_undock", Loc.Mark("Undock the transfer ship"), Loc.Mark("The tank is full. Tap either docking port and undock before beginning the burn to Jupiter."), GuidanceFocusKind.WorldTarget, "docking_port", desktop: Loc.Mark("The tank is full. Click either docking port and undock before beginning the burn to Jupiter.")),
                ],
                new UndockObjective { Id = "jupiter_transfer_undocked" }),
            PhaseWithGuidance("depart", Loc.Mark("Leave Earth"),
                [Guide("jupiter_refuel_target", Loc.Mark("Set Jupiter as target"), Loc.Mark("Open Map view, select Jupiter, and plan the transfer window. This is a much longer coast than Mars: wait for the window, then burn only until the encounter appears."), GuidanceFocusKind.MapMarker, "jupiter", completionKey: "objective:jupiter_targeted"),
                    Guide("jupiter_refuel_depart", Loc.Mark("Fly the departure burn"), Loc.Mark("Warp to the planned burn, use SAS MANEUVER, and leave Earth's sphere of influence on a Jupiter encounter."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:jupiter_departed")],
                new NavTargetBodyObjective { Id = "jupiter_targeted", BodyId = "jupiter" },
                new ExitSoiCourseObjective { Id = "jupiter_departed", BodyId = "earth" }),
            PhaseWithGuidance("capture", Loc.Mark("Capture at Jupiter"),
                [Guide("jupiter_refuel_capture", Loc.Mark("Brake into Jupiter orbit"), Loc.Mark("At Jupiter, burn retrograde until the path closes. Keep the orbit well inside the vast sphere of influence rather than leaving it as a distant capture."), GuidanceFocusKind.MapMarker, "capture_marker", completionKey: "objective:jupiter_capture")],
                new EnterSoiObjective { Id = "jupiter_soi", BodyId = "jupiter" },
                new AchieveOrbitObjective { Id = "jupiter_capture", BodyId = "jupiter", MinPeriapsisAltitudeMetres = 0, MaxApoapsisAltitudeMetres = JovianCaptureMaxApoapsisMetres, RequireSoiContainment = true })],
            new MissionReward { ResearchXp = 500, BadgeIds = ["jovian_transfer"] }, scenario: "jupiter_refueling_transfer", scenarioVersion: 2, requirements: JupiterSystemRequirement);

    /// <summary>
    /// Builds its ProgressionRequirement inline. It needs two 2.4 m PartChoice values, for
    /// docking_port and probe_core, and shows LockDescription while they are missing. The final
    /// objective is a DockObjective, which DiscoveryBodies ignores, so only io, from ExitSoiCourse,
    /// is discovered.
    /// </summary>
    private static MissionDef IoToGanymede() => Mission(
        "io_to_ganymede", Loc.Mark("Moon-to-Moon Relay"),
        Loc.Mark("Launch the probe standing on Io and dock with the relay waiting at Ganymede."),
        "jovian_frontier", 30, MissionStartKind.Scenario, MissionSkill.Rendezvous, MissionDifficulty.Mastery, 35, ["jupiter_refueling_transfer"],
        [PhaseWithGuidance("depart", Loc.Mark("Lift off from Io"),
                [Guide("io_launch", Loc.Mark("Escape Io"), Loc.Mark("The probe stands ready on Io with the relay already set as your target. Launch and open a trajectory out of Io's sphere of influence."), GuidanceFocusKind.FlightControl, "engine", completionKey: "objective:io_departed")],
                new ExitSoiCourseObjective { Id = "io_departed", BodyId = "io" }),
            PhaseWithGuidance("dock", Loc.Mark("Dock with the relay"),
                [Guide("io_ganymede_dock", Loc.Mark("Complete the relay"), Loc.Mark("Fly to your target and dock. Plan the hop to Ganymede on the map, then close in with RCS and join the 2.4 m ports gently."), GuidanceFocusKind.WorldTarget, "nav_target")],
                new DockObjective { Id = "ganymede_relay_docked" })],
        new MissionReward { ResearchXp = 550, BadgeIds = ["jovian_relay"] }, scenario: "io_to_ganymede", allowRepeatedStart: true, scenarioVersion: 3,
        requirements: new ProgressionRequirement { RequiredPartChoices = [new PartChoice("docking_port", null, 2.4, 0.6), new PartChoice("probe_core", null, 2.4, 0.6)], LockDescription = Loc.Mark("Requires a 2.4 m docking port and a 2.4 m probe core") });

    /// <summary>
    /// The phases follow the surface order: legs, touchdown, open bay, release, dock. Each hint
    /// step's key names its phase's objective, except the dock step, which has no key. Focus keys
    /// cargo_bay and active-part:rover_core point into the scenario craft. DiscoveryBodies takes io
    /// from LandOnBody, plus any alternative ids that objective carries.
    /// </summary>
    private static MissionDef IoSurfaceLink() => Mission(
        "io_surface_link", Loc.Mark("Surface Link"),
        Loc.Mark("Land a cargo carrier on Io, deploy its rover, and dock with the stranded twin on the surface."),
        "jovian_frontier", 31, MissionStartKind.Scenario, MissionSkill.Surface, MissionDifficulty.Mastery, 25, ["io_to_ganymede"],
        [GuidancePhase("briefing", Loc.Mark("A rover waits below"),
                [Guide("io_surface_briefing", Loc.Mark("Recover the survey pair"), Loc.Mark("Your carrier is already in low orbit over Io. A matching survey rover waits on the surface as your navigation target. Land nearby, release the rover in your cargo bay, then bring the two small side ports together."), GuidanceFocusKind.FlightControl, "map", acknowledge: true)]),
            PhaseWithGuidance("legs", Loc.Mark("Prepare the landing gear"),
                [Guide("io_surface_legs", Loc.Mark("Deploy landing legs"), Loc.Mark("Deploy both landing legs before beginning the final descent. Io has no atmosphere to slow you down, so the carrier must arrive under engine control."), GuidanceFocusKind.WorldTarget, "landing_leg", completionKey: "objective:io_legs_deployed")],
                new DeployLandingLegsObjective { Id = "io_legs_deployed" }),
            PhaseWithGuidance("land", Loc.Mark("Land near the survey rover"),
                [Guide("io_surface_touchdown", Loc.Mark("Touch down on Io"), Loc.Mark("Brake into a gentle touchdown on Io. Keep the marked survey rover in view: the cargo rover only has to make the final surface crossing."), GuidanceFocusKind.WorldTarget, "nav_target", completionKey: "objective:io_touchdown")],
                new LandOnBodyObjective { Id = "io_touchdown", BodyId = "io" }),
            PhaseWithGuidance("open_bay", Loc.Mark("Open the cargo bay"),
                [Guide("io_surface_open_bay", Loc.Mark("Unseal the rover"), Loc.Mark("Tap either cargo-bay door to swing the full bay open. The rover is inert while sealed; once the doors are open it can separate cleanly."), GuidanceFocusKind.WorldTarget, "cargo_bay", desktop: Loc.Mark("Click either cargo-bay door to swing the full bay open. The rover is inert while sealed; once the doors are open it can separate cleanly."), completionKey: "objective:io_bay_opened")],
                new CargoBayOpenedObjective { Id = "io_bay_opened" }),
            PhaseWithGuidance("release", Loc.Mark("Release the rover"),
                [Guide("io_surface_release", Loc.Mark("Roll out"), Loc.Mark("With the bay open, tap the compact rover and choose SWITCH TO, then use wheel drive to roll it out of the bay and across to the survey rover."), GuidanceFocusKind.WorldTarget, "active-part:rover_core", desktop: Loc.Mark("With the bay open, click the compact rover and choose SWITCH TO, then use wheel drive to roll it out of the bay and across to the survey rover."), completionKey: "objective:io_rover_released")],
                new CargoPayloadReleasedObjective { Id = "io_rover_released" }),
            PhaseWithGuidance("dock", Loc.Mark("Join the surface rovers"),
                [Guide("io_surface_dock", Loc.Mark("Dock side-to-side"), Loc.Mark("Drive gently until either small side port meets its counterpart on the stranded rover. Slow down before contact: this is a surface docking, not a collision test."), GuidanceFocusKind.WorldTarget, "nav_target")],
                new DockObjective { Id = "io_rovers_docked" })],
        new MissionReward { ResearchXp = 600, BadgeIds = ["orbital_logistics"] }, scenario: "io_surface_link", allowRepeatedStart: true, scenarioVersion: 2);

    /// <summary>
    /// The ReachAltitudeObjective sets ScaleWithSystem = false. No other shown mission sets that
    /// property. Landing is checked with LandUncrewedProbeOnBodyObjective on earth. The landing
    /// step has no completion key, so that objective alone closes the phase. Requirements come from
    /// AdvancedMobilityRequirement.
    /// </summary>
    private static MissionDef MaidenFlight() => Mission(
        "maiden_flight", Loc.Mark("Maiden Flight"),
        Loc.Mark("Take the Simple Airplane off the ground, climb to 1 km, then land it in one piece."),
        "advanced_mobility", 32, MissionStartKind.Scenario, MissionSkill.Pilot, MissionDifficulty.Standard, 10, [],
        [PhaseWithGuidance("climb", Loc.Mark("Take off and climb"),
                [Guide("maiden_flight_takeoff", Loc.Mark("Throttle up"), Loc.Mark("The Simple Airplane is fueled and pointed down its takeoff run. Open the throttle, gather speed, and ease the nose up until you are climbing."), GuidanceFocusKind.FlightControl, "throttle", completionKey: "objective:plane_1km")],
                new ReachAltitudeObjective { Id = "plane_1km", BodyId = "earth", ThresholdMetres = 1_000, ScaleWithSystem = false }),
            PhaseWithGuidance("land", Loc.Mark("Bring it home"),
                [Guide("maiden_flight_landing", Loc.Mark("Land and roll out"), Loc.Mark("Throttle back, glide down, and touch the wheels on gently. Keep it intact and wait for the airplane to come to a complete stop."), GuidanceFocusKind.FlightControl, "throttle")],
                new LandUncrewedProbeOnBodyObjective { Id = "plane_landed", BodyId = "earth" })],
            new MissionReward { ResearchXp = 150, BadgeIds = ["aviator"] }, scenario: "maiden_flight", allowRepeatedStart: true, scenarioVersion: 2, requirements: AdvancedMobilityRequirement);

    /// <summary>
    /// The single step is acknowledge-only. The SurfaceCruiseRightObjective sets RequireWater, a
    /// TargetValue of 1,000 that matches the 1 km summary, and a MaxSpeed of 40. DiscoveryBodies
    /// gives earth.
    /// </summary>
    private static MissionDef HarborRun() => Mission(
        "harbor_run", Loc.Mark("Open Water Run"),
        Loc.Mark("Take the Simple Boat 1 km across open sea without capsizing."),
        "advanced_mobility", 33, MissionStartKind.Scenario, MissionSkill.Operate, MissionDifficulty.Standard, 10, ["maiden_flight"],
        [PhaseWithGuidance("cruise", Loc.Mark("Make headway"),
            [Guide("harbor_run_capsize", Loc.Mark("Mind the waves"), Loc.Mark("You are afloat on open water. Throttle the propeller gently and keep the hull level: shove it too hard into a wave and the boat can capsize."), GuidanceFocusKind.FlightControl, "throttle", acknowledge: true)],
            new SurfaceCruiseRightObjective { Id = "boat_1km", BodyId = "earth", RequireWater = true, TargetValue = 1_000, MaxSpeed = 40 })],
        new MissionReward { ResearchXp = 150, BadgeIds = ["mariner"] }, scenario: "harbor_run", allowRepeatedStart: true, scenarioVersion: 2);

    /// <summary>
    /// The only mission passing failOnCrewDeath: true. Its breakdown step uses
    /// GuidanceFocusKind.None with a null key, so Guide leaves both FocusKey and FocusPartChoice
    /// null. The evacuate phase needs EvaExit and AllCrewClearOfCraft, at least 45 m from
    /// breakdown-rover. It is followed by termination and SurviveAftermath with a TargetValue of
    /// 15. DiscoveryBodies gives mars.
    /// </summary>
    private static MissionDef MarsBreakdownDrill() => Mission(
        "mars_breakdown_drill", Loc.Mark("Breakdown Drill"),
        Loc.Mark("Drive the Advanced Rover 2 km across Mars, then run the crew-safe destruct drill."),
        "advanced_mobility", 34, MissionStartKind.Scenario, MissionSkill.Surface, MissionDifficulty.Advanced, 15, ["harbor_run"],
        [Phase("drive", Loc.Mark("Cross the plain"),
            new SurfaceCruiseRightObjective { Id = "rover_2km", BodyId = "mars", RequireWheels = true, TargetValue = 2_000 }),
            PhaseWithGuidance("evacuate", Loc.Mark("Simulated breakdown"),
                [Guide("breakdown_drill_evacuate", Loc.Mark("Evacuate the rover"), Loc.Mark("Drill scenario: the rover has suffered a fatal fault. Get both astronauts out of the cabin and walk them well clear of the vehicle."), GuidanceFocusKind.None, null, acknowledge: true)],
                new EvaExitObjective { Id = "crew_out" }, new AllCrewClearOfCraftObjective { Id = "crew_clear", CraftVesselId = "breakdown-rover", MinDistanceMetres = 45 }),
            Phase("terminate", Loc.Mark("Destroy the rover"), new FlightTerminationObjective { Id = "rover_terminated" }),
            Phase("aftermath", Loc.Mark("Confirm the crew is safe"), new SurviveAftermathObjective { Id = "crew_safe", TargetValue = 15 })],
        new MissionReward { ResearchXp = 200, BadgeIds = ["range_officer"] }, scenario: "mars_breakdown_drill", allowRepeatedStart: true, scenarioVersion: 2, failOnCrewDeath: true);

    /// <summary>
    /// One bare Phase with one LandOnBodyObjective on moon. The scenario supplies the fast fall, so
    /// the mission text carries the whole briefing. DiscoveryBodies gives moon.
    /// </summary>
    private static MissionDef TerminalDescent() => Mission(
        "terminal_descent", Loc.Mark("Terminal Descent"),
        Loc.Mark("You are falling fast toward the Moon in a heavy Pallas lander. Land safely."),
        "advanced_mobility", 35, MissionStartKind.Scenario, MissionSkill.Pilot, MissionDifficulty.Advanced, 10, ["mars_breakdown_drill"],
        [Phase("land", Loc.Mark("Land safely"), new LandOnBodyObjective { Id = "hard_landing_moon", BodyId = "moon" })],
        new MissionReward { ResearchXp = 200, BadgeIds = ["hard_lander"] }, scenario: "terminal_descent", allowRepeatedStart: true, scenarioVersion: 2);

    /// <summary>
    /// MinMassKg 12,000 is the 12 t named in the summary. TargetValue is 100. It is a
    /// PersistentOperation without a scenario, so Persistent world and no discovery bodies. Unlike
    /// HeavySeaBoat it passes no allowRepeatedStart.
    /// </summary>
    private static MissionDef HeavyMoonRover() => Mission(
        "heavy_moon_rover", Loc.Mark("Heavyweight Rover"),
        Loc.Mark("Deliver a rover of at least 12 t to the Moon in your open world and drive it. Assemblies docked on site count."),
        "advanced_mobility", 36, MissionStartKind.PersistentOperation, MissionSkill.Build, MissionDifficulty.Mastery, 40, ["terminal_descent"],
        [Phase("deliver", Loc.Mark("Put a heavy rover on the Moon"),
            new HeavyRoverObjective { Id = "heavy_rover_moon", BodyId = "moon", MinMassKg = 12_000, TargetValue = 100 })],
        new MissionReward { ResearchXp = 250, BadgeIds = ["heavy_hauler"] });

    /// <summary>
    /// MinMassKg 10,000 matches the 10 t in the summary, with BodyId earth. It sets
    /// allowRepeatedStart, unlike the rover version above.
    /// </summary>
    private static MissionDef HeavySeaBoat() => Mission(
        "heavy_sea_boat", Loc.Mark("Heavyweight Boat"),
        Loc.Mark("Put a boat of at least 10 t on Earth's ocean in your open world and sail it. Assemblies docked on the water count."),
        "advanced_mobility", 37, MissionStartKind.PersistentOperation, MissionSkill.Operate, MissionDifficulty.Mastery, 40, ["terminal_descent"],
        [Phase("deliver", Loc.Mark("Put a heavy boat on the sea"),
            new HeavyBoatObjective { Id = "heavy_boat_sea", BodyId = "earth", MinMassKg = 10_000, TargetValue = 100 })],
        new MissionReward { ResearchXp = 250, BadgeIds = ["heavy_shipwright"] }, allowRepeatedStart: true);

    /// <summary>
    /// An isolated GuidedBuild without a supplied rocket. The configure GuidancePhase walks placed
    /// part, settings button, setting and stage row, using string focus keys, then a PartChoice for
    /// the separator. The flight phases check ignition, 10,000 m, the separator named separator,
    /// and then 25,000 m. The placeholder {distance:reach_25km} names the last objective id. There
    /// is no scenario, so no discovery bodies.
    /// </summary>
    private static MissionDef CleanBreak() => Mission(
        "clean_break", Loc.Mark("Clean Break"),
        Loc.Mark("Configure and fly a two-stage rocket with loaned staging hardware."),
        "academy", 3, MissionStartKind.GuidedBuild, MissionSkill.Build, MissionDifficulty.Gentle, 7, ["two_stage_flight"],
        [GuidancePhase("configure", Loc.Mark("Configure the upper stage"),
                [Guide("select_upper_engine", Loc.Mark("Upper stage"), Loc.Mark("Select the upper-stage Hawk-V engine."), GuidanceFocusKind.PlacedPart, "upper_engine"),
                Guide("open_upper_engine_settings", Loc.Mark("Part Settings"), Loc.Mark("Open Part Settings for the selected engine."), GuidanceFocusKind.PartSettingsButton, "upper_engine"),
                Guide("upper_engine_disabled", Loc.Mark("Upper-stage engine"), Loc.Mark("Set the upper engine to start disabled."), GuidanceFocusKind.PartSetting, "engine_enabled"),
                Guide("select_upper_stage", Loc.Mark("Select the upper stage"), Loc.Mark("Select the stage that already contains the Hawk-V engine."), GuidanceFocusKind.StageRow, "upper_engine", desktop: Loc.Mark("Open staging (the layers key on the right), then click the row that contains the Hawk-V engine."), mobile: Loc.Mark("Tap the staging key, then tap the row that contains the Hawk-V engine.")),
                Guide("separator_in_stage", Loc.Mark("Add the separator"), Loc.Mark("Add the stack separator to the selected upper-engine stage."), GuidanceFocusKind.PlacedPart, new PartChoice("separator", null, 1.6, 0.2), desktop: Loc.Mark("With that stage selected, click the highlighted separator on the rocket."), mobile: Loc.Mark("With that stage selected, tap the highlighted separator on the rocket.")),
                Guide("launch_clean_break", Loc.Mark("Launch the configured rocket"), Loc.Mark("Your staging sequence is ready. Press the highlighted Launch button to move to the flight lesson."), GuidanceFocusKind.LaunchButton, "launch")]),
            PhaseWithGuidance("takeoff", Loc.Mark("Ignite and lift off"),
                [Guide("ignite_clean_break", Loc.Mark("Booster ignition"), Loc.Mark("Turn ignition on to start the booster and lift off."), GuidanceFocusKind.FlightControl, "engine", desktop: Loc.Mark("Press Space or click ENG to light the booster."), mobile: Loc.Mark("Tap ENG to light the booster."), completionKey: "objective:clean_break_ignition")],
                new EngineStateObjective { Id = "clean_break_ignition", EngineOn = true }),
            PhaseWithGuidance("climb_to_stage", Loc.Mark("Climb above {distance:clean_break_stage_altitude}"),
                [Guide("clean_break_reach_10km", Loc.Mark("Climb to staging altitude"), Loc.Mark("Keep climbing until the altitude readout passes {distance:clean_break_stage_altitude}."), GuidanceFocusKind.HudReadout, "objective:clean_break_stage_altitude")],
                new ReachAltitudeObjective { Id = "clean_break_stage_altitude", BodyId = "earth", ThresholdMetres = 10_000 }),
            PhaseWithGuidance("stage_upper", Loc.Mark("Use the staging sequence"),
                [Guide("fire_clean_break_stage", Loc.Mark("Fire the next stage"), Loc.Mark("The bottom STG row is always next. Firing it enables the Hawk-V and separates the booster in one action."), GuidanceFocusKind.FlightControl, "stage", desktop: Loc.Mark("Press Enter or click STAGE. The bottom row of the stage list fires next."), mobile: Loc.Mark("Tap STG, then tap the play button below the bottom row. That row fires next."), completionKey: "objective:clean_break_separator")],
                new FireSeparatorObjective { Id = "clean_break_separator", SeparatorInstanceId = "separator" }),
            PhaseWithGuidance("upper_climb", Loc.Mark("Continue on the upper stage"),
                [Guide("clean_break_reach_25km", Loc.Mark("Continue climbing"), Loc.Mark("The staged Hawk-V is now active. Continue above {distance:reach_25km}."), GuidanceFocusKind.HudReadout, "objective:reach_25km")],
                new ReachAltitudeObjective { Id = "reach_25km", BodyId = "earth", ThresholdMetres = 25_000 })],
            new MissionReward { ResearchXp = 100, BadgeIds = ["stage_designer"] }, isolated: true, allowRepeatedStart: true, scenarioVersion: 1);

    /// <summary>
    /// The closed-orbit check uses MinPeriapsisAltitudeMetres 0 with RequireAtmosphereClearance, so
    /// clearing the atmosphere, not a fixed altitude, is the bar. The cutoff phase's EngineState
    /// off objective comes after the orbit, so the phase ends only once the engine is shut down.
    /// The sas_ascent objective leaves RequireAlignment unset. DiscoveryBodies gives earth.
    /// </summary>
    private static MissionDef SidewaysIsUp() => Mission(
        "sideways_is_up", Loc.Mark("Sideways Is Up"),
        Loc.Mark("Use SAS Ascent and a controlled burn to close a supplied suborbital arc."),
        "academy", 4, MissionStartKind.Scenario, MissionSkill.Navigate, MissionDifficulty.Gentle, 6, ["clean_break"],
        [GuidancePhase("read_arc", Loc.Mark("Read the suborbital arc"),
                [Guide("sideways_open_map", Loc.Mark("See the orbit"), Loc.Mark("The craft is at AP, but its PE crosses Earth. Open Map view so you can watch PE rise."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("align", Loc.Mark("Select SAS Ascent"),
                [Guide("sideways_select_ascent", Loc.Mark("Select SAS Ascent"), Loc.Mark("ASCENT follows the gravity turn, then holds horizontal above the atmosphere. Select it and let the reaction wheel align the nose."), GuidanceFocusKind.FlightControl, "sas_ascent", desktop: Loc.Mark("Click the attitude dial and select ASCENT. It follows the gravity turn, then holds horizontal above the atmosphere; wait for the reaction wheel to align."), mobile: Loc.Mark("Tap the attitude dial and choose ASCENT. It follows the gravity turn, then holds horizontal above the atmosphere; wait for alignment."), completionKey: "objective:sas_ascent")],
                new SasModeObjective { Id = "sas_ascent", Mode = SasHoldMode.Ascent }),
            PhaseWithGuidance("orbit", Loc.Mark("Close the orbit"),
                [Guide("sideways_ignite", Loc.Mark("Start the circularization burn"), Loc.Mark("Keep ASCENT selected and ignite the Hawk-V. Horizontal thrust raises PE on the far side of the orbit."), GuidanceFocusKind.FlightControl, "engine", completionKey: "engine_on"),
                    Guide("sideways_throttle", Loc.Mark("Raise periapsis"), Loc.Mark("Raise throttle gently and watch PE in Map view."), GuidanceFocusKind.FlightControl, "throttle"),
                    Guide("sideways_close_orbit", Loc.Mark("Close above the atmosphere"), Loc.Mark("Continue until PE clears the atmosphere and the path becomes a closed orbit."), GuidanceFocusKind.MapMarker, "periapsis", completionKey: "objective:stable_orbit")],
                new AchieveOrbitObjective { Id = "stable_orbit", BodyId = "earth", MinPeriapsisAltitudeMetres = 0, RequireAtmosphereClearance = true }),
            PhaseWithGuidance("cutoff", Loc.Mark("Secure the orbit"),
                [Guide("sideways_cutoff", Loc.Mark("Cut the engine"), Loc.Mark("The orbit is closed. Turn the engine off so PE stops rising."), GuidanceFocusKind.FlightControl, "engine_off", completionKey: "engine_off")],
                new EngineStateObjective { Id = "orbit_cutoff", EngineOn = false })],
            new MissionReward { ResearchXp = 150, BadgeIds = ["orbit_certified"] }, scenario: "sideways_is_up");

    /// <summary>
    /// A GuidedBuild in the persistent world. builder_basics is a GuidancePhase with eighteen
    /// steps, each becoming an objective. tank_size_restore focuses PartChoice fuel_tank at 2.4
    /// rather than 1.6, because the previous step enlarged the tank and the focus must match the
    /// part as it then is. career_objectives adds two pinned steps. The orbit objective sets a
    /// 100,000 m periapsis floor, which {distance:earth_orbit} names.
    /// </summary>
    private static MissionDef YourFirstOrbit() => Mission(
        "your_first_orbit", Loc.Mark("Your First Orbit"),
        Loc.Mark("Learn the Builder, launch into your open world, and reach Earth orbit."),
        "academy", 6, MissionStartKind.GuidedBuild, MissionSkill.Build, MissionDifficulty.Standard, 15, ["fire_and_water"],
        [GuidancePhase("builder_basics", Loc.Mark("Learn the Builder"),
                [Guide("tour_commands", Loc.Mark("Capsules and command parts"), Loc.Mark("Capsules and probe cores let you control a vessel. A capsule carries crew; a probe core provides uncrewed control. Each vessel needs a command part to stay controllable after separation. Open COMMAND."), GuidanceFocusKind.PaletteTab, "Commands"),
                    Guide("place_command", Loc.Mark("Place a capsule"), Loc.Mark("Drag Vesta into the outlined grid area. Parts snap to the construction grid."), GuidanceFocusKind.PalettePart, new PartChoice("command_vesta", null, 1.6, 1.6)),
                    Guide("move_command", Loc.Mark("Move placed parts"), Loc.Mark("Drag Vesta once. Every placed part can be moved again whenever you like."), GuidanceFocusKind.PlacedPart, new PartChoice("command_vesta", null, 1.6, 1.6), completionKey: "part_moved:command_vesta"),
                    Guide("tour_tanks", Loc.Mark("Fuel tanks"), Loc.Mark("Open TANKS. Tanks store the propellant used by engines."), GuidanceFocusKind.PaletteTab, "Tanks"),
                    Guide("place_tank", Loc.Mark("Add a fuel tank"), Loc.Mark("Drag the highlighted tank into the outline directly below Vesta. Aligned touching edges connect parts."), GuidanceFocusKind.PalettePart, new PartChoice("fuel_tank", null, 1.6, 3.2)),
                    Guide("select_tank", Loc.Mark("Select the tank"), Loc.Mark("Select the tank. Its editing tools will appear along the right side."), GuidanceFocusKind.PlacedPart, new PartChoice("fuel_tank", null, 1.6, 3.2)),
                    Guide("tank_size_arrows", Loc.Mark("Standard sizes"), Loc.Mark("Click the right arrow beside the tank to try one larger standard size. The 2.4 m size is available only for this exercise; it stays locked in your part catalog."), GuidanceFocusKind.PlacedPart, new PartChoice("fuel_tank", null, 1.6, 3.2), mobile: Loc.Mark("Tap the right arrow beside the tank to try one larger standard size. The 2.4 m size is available only for this exercise; it stays locked in your part catalog.")),
                    Guide("tank_size_restore", Loc.Mark("Match the capsule again"), Loc.Mark("Click the left arrow to return the tank to 1.6 m and match Vesta. Parts you add next use the same standard size."), GuidanceFocusKind.PlacedPart, new PartChoice("fuel_tank", null, 2.4, 3.2), mobile: Loc.Mark("Tap the left arrow to return the tank to 1.6 m and match Vesta. Parts you add next use the same standard size.")),
                    Guide("open_tank_settings", Loc.Mark("Every part has settings"), Loc.Mark("Each placed part carries its own settings. With the tank selected, open the gear to see the tank's."), GuidanceFocusKind.PartSettingsButton, new PartChoice("fuel_tank", null, 1.6, 3.2)),
                    Guide("tour_side_tools", Loc.Mark("The other side tools"), Loc.Mark("The same column also rotates, flips, duplicates, free-transforms, or deletes the selected part. Explore them whenever you like."), GuidanceFocusKind.PartSettingsButton, "side_tools", acknowledge: true),
                    Guide("tour_safety", Loc.Mark("Safety and recovery"), Loc.Mark("Open SAFETY for parachutes, heat shields, and escape systems."), GuidanceFocusKind.PaletteTab, "Safety"),
                    Guide("place_parachute", Loc.Mark("Fit a parachute"), Loc.Mark("Place the highlighted parachute in the outline centered on top of Vesta so the mounting edges touch."), GuidanceFocusKind.PalettePart, new PartChoice("parachute", null, 0.4, 0.2)),
                    Guide("tour_engines", Loc.Mark("Engines"), Loc.Mark("Open ENGINES. Engines turn stored propellant into thrust."), GuidanceFocusKind.PaletteTab, "Engines"),
                    Guide("place_engine", Loc.Mark("Fit an engine"), Loc.Mark("Place the highlighted Hawk directly below the fuel tank, centered with touching edges."), GuidanceFocusKind.PalettePart, new PartChoice("engine_hawk", null, 1.6, 2)),
                    Guide("tour_separators", Loc.Mark("Separators and staging"), Loc.Mark("Open SEPARATORS. These split a rocket into stages; the staging key on the right arranges their actions."), GuidanceFocusKind.PaletteTab, "Separators"),
                    Guide("place_separator", Loc.Mark("Start the next stage"), Loc.Mark("New parts still come at 1.6 m. Place the highlighted separator directly below the Hawk."), GuidanceFocusKind.PalettePart, new PartChoice("separator", null, 1.6, 0.2)),
                    Guide("builder_tutorial_complete", Loc.Mark("Builder tutorial complete"), Loc.Mark("You have finished the Builder tutorial. This stack is a starting point, not a complete orbital launcher. Add a fueled lower stage below the separator and arrange its actions in staging. Press OK to unlock Launch and build freely."), GuidanceFocusKind.BuilderControl, "tutorial_complete", acknowledge: true),
                    Guide("launch_first_orbit", Loc.Mark("Build freely, then launch"), Loc.Mark("Tour complete. Explore freely and extend this stack into an orbital launcher. Rockets persist in this open world. Launch when ready."), GuidanceFocusKind.LaunchButton, "launch")]),
            GuidancePhase("career_objectives", Loc.Mark("Find your objectives"),
                [Guide("open_first_orbit_goals", Loc.Mark("Find your career objective"), Loc.Mark("In the open world, objectives only show on demand. The flag button opens CURRENT OPERATION. Open it now to see your goal: reach a stable Earth orbit."), GuidanceFocusKind.FlightControl, "goals", completionKey: "goals_open", pinned: true),
                Guide("first_orbit_revert_options", Loc.Mark("Revert any launch"), Loc.Mark("If a flight goes wrong, the pause menu can revert it: to launch, to the builder, or back 10 s / 30 s when recovery history is available."), GuidanceFocusKind.FlightControl, "pause", acknowledge: true, pinned: true)]),
            PhaseWithGuidance("orbit", Loc.Mark("Reach a stable Earth orbit"),
                [Guide("reach_first_orbit", Loc.Mark("Raise PE above {distance:earth_orbit}"), Loc.Mark("Build speed mostly sideways. Keep raising periapsis (PE) until it is above {distance:earth_orbit} and the trajectory is a closed orbit."), GuidanceFocusKind.MapMarker, "periapsis", completionKey: "objective:earth_orbit")],
                new AchieveOrbitObjective { Id = "earth_orbit", BodyId = "earth", MinPeriapsisAltitudeMetres = 100_000 })],
            new MissionReward { ResearchXp = 200, BadgeIds = ["first_orbit"] });

    /// <summary>
    /// reentry_deploy_chute_full is the only step in the shown missions passed optional: true. Its
    /// key parachute_full_or_cut sits beside a recovery objective with RequireDeployedParachute
    /// false, RequireWater and living crew. FireSeparatorObjective uses the instance id separator,
    /// as CleanBreak does. DiscoveryBodies gives earth from the ocean course, entry and recovery
    /// objectives.
    /// </summary>
    private static MissionDef FireAndWater() => Mission(
        "fire_and_water", Loc.Mark("Fire and Water"),
        Loc.Mark("Aim a supplied orbital return stage at open water, jettison it, and splash down safely."),
        "academy", 5, MissionStartKind.Scenario, MissionSkill.Recover, MissionDifficulty.Standard, 10, ["sideways_is_up"],
        [GuidancePhase("plan", Loc.Mark("Plan the deorbit"),
                [Guide("reentry_open_map", Loc.Mark("Open Map view"), Loc.Mark("You are in a stable orbit. Open Map view to plan a landing in the blue ocean."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_open")]),
            PhaseWithGuidance("align", Loc.Mark("Point retrograde"),
                [Guide("reentry_select_retrograde", Loc.Mark("Select SAS Retrograde"), Loc.Mark("Select RETROGRADE and let the capsule turn until its small engine points along the braking direction."), GuidanceFocusKind.FlightControl, "sas_retrograde", desktop: Loc.Mark("Click the attitude dial, choose RETROGRADE, and wait for the capsule to align."), mobile: Loc.Mark("Tap the attitude dial, choose RETROGRADE, and wait for the capsule to align."), completionKey: "objective:deorbit_retrograde")],
                new SasModeObjective { Id = "deorbit_retrograde", Mode = SasHoldMode.Retrograde }),
            PhaseWithGuidance("target", Loc.Mark("Aim for open water"),
                [Guide("reentry_ignite", Loc.Mark("Test the deorbit engine"), Loc.Mark("Ignite the small Vernier, then make a short test burn."), GuidanceFocusKind.FlightControl, "engine", completionKey: "engine_on"),
                    Guide("reentry_trim_burn", Loc.Mark("Adjust with short burns"), Loc.Mark("Use low throttle and switch ignition off between pulses so you can inspect each new path."), GuidanceFocusKind.FlightControl, "throttle"),
                    Guide("reentry_target_ocean", Loc.Mark("Move the path over water"), Loc.Mark("Watch where the projected line meets Earth. Repeat short retrograde burns until it enters well inside a blue ocean, away from the coast."), GuidanceFocusKind.MapMarker, "ocean_course", completionKey: "objective:ocean_course")],
                new OceanReentryCourseObjective { Id = "ocean_course", BodyId = "earth" }),
            PhaseWithGuidance("cutoff", Loc.Mark("Lock in the landing track"),
                [Guide("reentry_cutoff", Loc.Mark("Stop the deorbit burn"), Loc.Mark("The projected path reaches open water. Shut down the engine so the target stops moving."), GuidanceFocusKind.FlightControl, "engine_off", completionKey: "objective:deorbit_cutoff")],
                new EngineStateObjective { Id = "deorbit_cutoff", EngineOn = false }),
            PhaseWithGuidance("return", Loc.Mark("Release the return capsule"),
                [Guide("reentry_fire_stage", Loc.Mark("Jettison the deorbit stage"), Loc.Mark("The sea is targeted. Fire the next stage: the tank and Vernier fall away, leaving the capsule, heat shield, and parachute."), GuidanceFocusKind.FlightControl, "stage", desktop: Loc.Mark("Press Enter or click STAGE. Keep SAS RETROGRADE so the heat shield faces the airflow."), mobile: Loc.Mark("Tap STG and fire the highlighted stage. Keep SAS RETROGRADE so the heat shield faces the airflow."), completionKey: "objective:deorbit_stage"),
                    Guide("reentry_close_map", Loc.Mark("Return to flight view"), Loc.Mark("Close Map view to watch the capsule ride its heat shield into the atmosphere."), GuidanceFocusKind.FlightControl, "map", completionKey: "map_close"),
                    Guide("reentry_hold_shield", Loc.Mark("Keep the shield forward"), Loc.Mark("Hold RETROGRADE and coast to the atmosphere. The heat shield must face into the airflow."), GuidanceFocusKind.FlightControl, "sas_retrograde", completionKey: "objective:entry")],
                new FireSeparatorObjective { Id = "deorbit_stage", SeparatorInstanceId = "separator" },
                new AtmosphereEntryObjective { Id = "entry", BodyId = "earth" }),
            PhaseWithGuidance("splashdown", Loc.Mark("Splash down safely"),
                [Guide("reentry_deploy_chute_semi", Loc.Mark("Reef the parachute"), Loc.Mark("Wait for the safe descent window, then open the reefed canopy."), GuidanceFocusKind.WorldTarget, "parachute", desktop: Loc.Mark("When low and slow enough, press N once or click the parachute."), mobile: Loc.Mark("When low and slow enough, tap the parachute once."), completionKey: "parachute_semi"),
                    Guide("reentry_deploy_chute_full", Loc.Mark("Open the main canopy"), Loc.Mark("The main canopy opens on its own once low and slow enough. You can also open it manually below its full-deploy ceiling."), GuidanceFocusKind.WorldTarget, "parachute", optional: true, desktop: Loc.Mark("The main opens on its own once low and slow, or press N again or click the parachute below the full-deploy ceiling."), mobile: Loc.Mark("The main opens on its own once low and slow, or tap the parachute again below its full-deploy ceiling."), completionKey: "parachute_full_or_cut"),
                    Guide("reentry_splashdown", Loc.Mark("Finish in the ocean"), Loc.Mark("Touch the ocean safely. A full, reefed, or cut canopy all count; the capsule and crew must survive, and touching land does not count."), GuidanceFocusKind.HudReadout, "altitude", completionKey: "objective:splashdown")],
                new RecoverThisFlightObjective { Id = "splashdown", BodyId = "earth", RequireWater = true, RequireDeployedParachute = false, RequireLivingCrew = true })],
            new MissionReward { ResearchXp = 150, BadgeIds = ["reentry_certified"] }, scenario: "fire_and_water", allowRepeatedStart: true);
    /// <summary>
    /// Shared by the jovian_frontier chapter and JupiterRefuelingTransfer. Its single discovery key
    /// comes from DiscoveryRecord.KeyOf for jupiter with DiscoveryKind.EnteredSoi. C# runs static
    /// field initializers in textual order, so this field must stay above Chapters. Moved below it,
    /// Chapters would capture null for that chapter.
    /// </summary>
    private static readonly ProgressionRequirement JupiterSystemRequirement = new()
    {
        RequiredDiscoveryKeys = [DiscoveryRecord.KeyOf("jupiter", DiscoveryKind.EnteredSoi)],
        LockDescription = Loc.Mark("Discover Jupiter's SOI in the Open World")
    };
    /// <summary>
    /// An XP-only gate built from AdvancedMobilityResearchXp, shared by the advanced_mobility
    /// chapter and MaidenFlight. The same ordering rule as above applies: it must be declared
    /// before Chapters.
    /// </summary>
    private static readonly ProgressionRequirement AdvancedMobilityRequirement = new()
    {
        MinimumResearchXp = AdvancedMobilityResearchXp
    };
    /// <summary>
    /// Six chapters with Order 0 to 5. Every mission's chapter string must match one of these ids.
    /// Only the last two carry requirements, and Chapter gives the first four an empty
    /// ProgressionRequirement. A static readonly field initialized once, unlike Missions, which
    /// rebuilds its objects on every enumeration.
    /// </summary>
    public static readonly IReadOnlyList<CareerChapterDef> Chapters =
    [
        Chapter("academy", Loc.Mark("Flight Academy"), 0, Loc.Mark("Build, fly, stage, orbit, dock, and come home.")),
        Chapter("under_earth_influence", Loc.Mark("Under Earth Influence"), 1, Loc.Mark("Operate everywhere Earth's gravity reaches.")),
        Chapter("evil_twin", Loc.Mark("Evil Twin"), 2, Loc.Mark("Cross to Venus and survive the furnace world next door.")),
        Chapter("plan_b", Loc.Mark("Humanity's Plan B"), 3, Loc.Mark("Prove a second home: reach, rove, and return from Mars.")),
        Chapter("jovian_frontier", Loc.Mark("Gravity Well"), 4, Loc.Mark("Refuel for the long crossing, then work between Jupiter's moons."), JupiterSystemRequirement),
        Chapter("advanced_mobility", Loc.Mark("Advanced Mobility System"), 5, Loc.Mark("Master mobility beyond the pad: planes, boats, rovers and heavy landings."), AdvancedMobilityRequirement)
    ];

    /// <summary>
    /// Central assembly point. id doubles as the key for the hardware lookups and for the EVA rule,
    /// order becomes CriticalOrder, and prerequisites are other mission ids. Optional flags default
    /// to false, scenarioVersion defaults to 1, and bonuses and requirements default to null and
    /// are replaced with empty values. Only ResearchXp and BadgeIds are read from the reward passed
    /// in.
    /// </summary>
    private static MissionDef Mission(string id, string title, string summary, string chapter, int order, MissionStartKind start, MissionSkill skill, MissionDifficulty difficulty, int minutes, IReadOnlyList<string> prerequisites, IReadOnlyList<MissionPhaseDef> phases, MissionReward reward, string? scenario = null, bool supplied = false, bool allowRepeatedStart = false, bool isolated = false, int scenarioVersion = 1, IReadOnlyList<MissionBonusDef>? bonuses = null, ProgressionRequirement? requirements = null, bool failOnCrewDeath = false)
    {
        // Flattens objectives in phase order, then in declaration order within each phase, so
        // DiscoveryBodies and the Objectives list see them in flight order. For GuidancePhase
        // phases this list includes the generated step objectives.
        var objectives = phases.SelectMany(static phase => phase.Objectives).ToList();
        // WorldMode is Isolated when start is Scenario or isolated is set: Moonbound and
        // Electricity come out Isolated, SouthPole Persistent. The reward is rebuilt with parts
        // from RewardParts(id), and LoanedPartChoices come from UsedParts(id), both keyed by
        // mission id. Discovery bodies are computed only when scenario is non-null. AllowEva is
        // false for every academy mission and for long_approach. CompleteFlavour appends "
        // complete." to the title, giving "First Flight complete." for the first mission.
        return new MissionDef { Id = id, Title = title, Summary = summary, ChapterId = chapter, CriticalOrder = order, StartKind = start, Skill = skill, Difficulty = difficulty, WorldMode = (start == MissionStartKind.Scenario || isolated) ? MissionWorldMode.Isolated : MissionWorldMode.Persistent, EstimatedMinutes = minutes, PrerequisiteIds = prerequisites, Requirements = requirements ?? new ProgressionRequirement(), Phases = phases, Objectives = objectives, Reward = new MissionReward { ResearchXp = reward.ResearchXp, UnlockPartChoices = StockCareerMissionHardware.RewardParts(id), BadgeIds = reward.BadgeIds }, ScenarioId = scenario, ScenarioVersion = scenarioVersion, DiscoveryBodyIds = scenario is not null ? DiscoveryBodies(objectives) : [], LoanedPartChoices = StockCareerMissionHardware.UsedParts(id), SuppliedRocket = supplied, AllowRepeatedStartKind = allowRepeatedStart, AllowEva = chapter != "academy" && id != "long_approach", Bonuses = bonuses ?? [], CompleteFlavour = title + " complete.", FailOnCrewDeath = failOnCrewDeath };
    }
    /// <summary>
    /// Collects the body ids a scenario mission's objectives refer to, so those bodies can be
    /// listed in DiscoveryBodyIds. Only the objective types in the switch contribute. NavTarget,
    /// Dock, SasMode, PlantFlag, guidance-step and the other objective types are skipped.
    /// </summary>
    private static IReadOnlyList<string> DiscoveryBodies(IReadOnlyList<MissionObjective> objectives)
    {
        // The list keeps first-seen order. JupiterRefuelingTransfer yields earth then jupiter
        // because its ExitSoiCourse objective precedes EnterSoi and AchieveOrbit.
        var bodies = new List<string>();
        for (var i = 0; i < objectives.Count; i++)
        {
            // A type switch: each objective matches at most one case, the first whose pattern its
            // runtime type fits. Objectives of other types fall through with no default branch and
            // add nothing.
            switch (objectives[i])
            {
                case ReachAltitudeObjective k: AddDiscoveryBody(bodies, k.BodyId); break;
                case EnterSoiObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case ExitSoiCourseObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                // Landing and orbit objectives also contribute their AlternativeBodyIds through
                // AddDiscoveryBodies, which reads Count and each element, so that property is
                // expected to be a non-null list.
                case LandOnBodyObjective l: AddDiscoveryBody(bodies, l.BodyId); AddDiscoveryBodies(bodies, l.AlternativeBodyIds); break;
                case LandUncrewedProbeOnBodyObjective l: AddDiscoveryBody(bodies, l.BodyId); break;
                // Recovery adds its BodyId and also RequiredCrewLandingBodyId. AddDiscoveryBody
                // skips the second id when it is null or empty, so recovery objectives that do not
                // set it contribute only BodyId.
                case RecoverThisFlightObjective s: AddDiscoveryBody(bodies, s.BodyId); AddDiscoveryBody(bodies, s.RequiredCrewLandingBodyId); break;
                case AchieveOrbitObjective s: AddDiscoveryBody(bodies, s.BodyId); AddDiscoveryBodies(bodies, s.AlternativeBodyIds); break;
                case SurfaceInterceptCourseObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case ExitAtmosphereObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case OceanReentryCourseObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case DriveDistanceObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case SurfaceCruiseRightObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case AtmosphereEntryObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
                case BurnUpInAtmosphereObjective s: AddDiscoveryBody(bodies, s.BodyId); break;
            }
        }
        // Returned as IReadOnlyList. For a scenario whose objectives are all non-body types,
        // OrbitalHandshake and LongApproach, this is an empty list rather than null.
        return bodies;
    }
    /// <summary>
    /// Adds each alternative id in order through the single-id helper, so the same null, empty and
    /// duplicate filtering applies to every entry.
    /// </summary>
    private static void AddDiscoveryBodies(List<string> bodies, IReadOnlyList<string> values) { for (var i = 0; i < values.Count; i++) AddDiscoveryBody(bodies, values[i]); }
    /// <summary>
    /// Ignores null or empty ids and any id already present. Contains is a linear scan, which stays
    /// small because a mission names only a few bodies. Ids compare as exact strings, so moon and
    /// Moon would count as two bodies.
    /// </summary>
    private static void AddDiscoveryBody(List<string> bodies, string? bodyId) { if (string.IsNullOrEmpty(bodyId) || bodies.Contains(bodyId)) return; bodies.Add(bodyId); }
    /// <summary>
    /// A phase built only from objectives, with no guidance steps. The params array is stored
    /// directly as the phase's Objectives.
    /// </summary>
    private static MissionPhaseDef Phase(string id, string title, params MissionObjective[] objectives) => new() { Id = id, Title = title, Objectives = objectives };
    /// <summary>
    /// Objectives and hint steps are independent here. The steps do not become objectives, so the
    /// phase depends only on the objectives passed. A step's completion key may name one of them
    /// through an objective: prefix.
    /// </summary>
    private static MissionPhaseDef PhaseWithGuidance(string id, string title, IReadOnlyList<GuidanceStepDef> steps, params MissionObjective[] objectives) => new() { Id = id, Title = title, Objectives = objectives, GuidanceSteps = steps };
    /// <summary>
    /// Builds a phase whose objectives are generated from its steps. Each step yields one
    /// GuidanceStepCompletedObjective whose Id and GuidanceStepId both equal the step id and whose
    /// Label is the step body. A phase of n steps therefore has n objectives. MakeItYours' welcome
    /// phase, for example, gets one objective, launch_first_rocket. Step ids must not clash with
    /// other objective ids in the mission.
    /// </summary>
    private static MissionPhaseDef GuidancePhase(string id, string title, IReadOnlyList<GuidanceStepDef> steps)
    {
        // Sized exactly to the step count. An empty step list would give a phase with no
        // objectives at all.
        var objectives = new MissionObjective[steps.Count];
        for (var index = 0; index < steps.Count; index++) objectives[index] = new GuidanceStepCompletedObjective { Id = steps[index].Id, GuidanceStepId = steps[index].Id, Label = steps[index].Body };
        return new MissionPhaseDef { Id = id, Title = title, Objectives = objectives, GuidanceSteps = steps };
    }
    /// <summary>
    /// key is typed object so a step can focus either a string or a PartChoice. A string lands in
    /// FocusKey, a PartChoice is unboxed into FocusPartChoice, and null or any other type leaves
    /// both empty. Positional callers must follow the parameter order: optional comes before
    /// desktop and mobile, as Moonbound's manual-node step relies on.
    /// </summary>
    private static GuidanceStepDef Guide(string id, string title, string body, GuidanceFocusKind kind, object? key, bool optional = false, string? desktop = null, string? mobile = null, string? completionKey = null, bool acknowledge = false, bool pinned = false) => new() { Id = id, Title = title, Body = body, DesktopBody = desktop, MobileBody = mobile, FocusKind = kind, FocusKey = key as string, FocusPartChoice = key as PartChoice?, CompletionKey = completionKey, Optional = optional, Acknowledge = acknowledge, Pinned = pinned };
    private static MissionReward Reward(int xp, string? badge = null) => new() { ResearchXp = xp, BadgeIds = badge is null ? [] : [badge] };
    /// <summary>
    /// A null requirements argument becomes an empty ProgressionRequirement. Only jovian_frontier
    /// and advanced_mobility pass one, so the other four chapters are ungated at this level.
    /// </summary>
    private static CareerChapterDef Chapter(string id, string title, int order, string promise, ProgressionRequirement? requirements = null) => new() { Id = id, Title = title, Order = order, Promise = promise, Requirements = requirements ?? new ProgressionRequirement() };
}
