using Godot;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{


    internal static FlightProgram BuildDisplayProgram()
    {
        static ProgramExpression Sensor(string id, ProgramSensorKind kind) =>
            ProgramExpression.SensorValue(id, kind);
        // The always-true flag keeps this loop going, and the half-second wait at the end is its
        // only pause between readout updates.
        var watchBody = new ProgramBlock("watch", ProgramBlockKind.While, condition: ProgramExpression.Flag("forever", true), body: new[]
        {
            new ProgramBlock("show-alt", ProgramBlockKind.ShowValue, value: Sensor("alt", ProgramSensorKind.AltitudeAsl), name: "Altitude"),
            new ProgramBlock("show-apo", ProgramBlockKind.ShowGauge, value: Sensor("apo", ProgramSensorKind.ApoapsisAltitude),
                secondaryValue: ProgramExpression.Constant("target", 100000, ProgramUnit.Metres), name: "Climb to orbit"),
            new ProgramBlock("show-fuel", ProgramBlockKind.ShowGauge, value: Sensor("fuel", ProgramSensorKind.FuelFraction),
                secondaryValue: ProgramExpression.Constant("full", 1, ProgramUnit.Fraction), name: "Fuel"),
            new ProgramBlock("pause", ProgramBlockKind.WaitSeconds,
                value: ProgramExpression.Constant("tick", 0.5, ProgramUnit.Seconds))
        });
        // The second stack reacts to a display reset, and its button is labelled "Reset" and shown
        // in blue.
        return new FlightProgram("Displays", new[]
        {
            new ProgramEventStack("start", "Start", ProgramEventKind.OnStart, new[]
            {
                new ProgramBlock("hello", ProgramBlockKind.Log, message: "Watching the climb"),
                watchBody
            }),
            new ProgramEventStack("reset", "Reset", ProgramEventKind.OnPlayerSignal, new[]
            {
                new ProgramBlock("clear", ProgramBlockKind.ClearDisplays),
                new ProgramBlock("relabel", ProgramBlockKind.SetButtonText, name: "Reset", message: "Cleared")
            }, null, "Reset", null, null, 0, 0, ProgramColor.Blue)
        });
    }

    private static FlightProgram BuildButtonStyleProgram()
    {
        // Every button stack starts with a log block.
        static ProgramBlock Log(string id, string text) => new(
            id, ProgramBlockKind.Log, message: text);
        return new FlightProgram("Button Styles", new[]
        {
            BuildEventStack("launch", "Launch", ProgramColor.Green,
                Log("staged", "Staged"),
                new ProgramBlock("grey", ProgramBlockKind.SetButtonColor, name: "Launch", color: ProgramColor.Grey),
                new ProgramBlock("text", ProgramBlockKind.SetButtonText, name: "Launch", message: "Launched")),
            BuildEventStack("abort", "Abort", ProgramColor.Red, Log("aborted", "Abort armed")),
            BuildEventStack("hold", "Hold", ProgramColor.Orange, Log("holding", "Holding")),
            BuildEventStack("info", "Info", ProgramColor.Blue, Log("infoed", "Info")),
            BuildEventStack("locked", "Locked", ProgramColor.Grey, Log("lockedlog", "Locked")),
            BuildEventStack("plain", "Plain", ProgramColor.Default, Log("plainlog", "Plain")),
            new ProgramEventStack("key", "Key", ProgramEventKind.OnPlayerKey, new[]
            {
                Log("keyed", "Hotkey K"),
                new ProgramBlock("reset", ProgramBlockKind.SetButtonColor, name: "Launch"),
                new ProgramBlock("retext", ProgramBlockKind.SetButtonText, name: "Launch")
            }, null, "K", null, null, 0, 0, ProgramColor.Default, true)
        });
    }

    private static FlightProgram BuildNestedProgramPreview()
    {
        var altitude = ProgramExpression.SensorValue("altitude", ProgramSensorKind.AltitudeAsl);
        var threshold = ProgramExpression.Constant("threshold", 100000, ProgramUnit.Metres);
        // Greater-than-or-equal means exactly 100,000 m already takes the Then branch.
        var reached = ProgramExpression.Apply("above-target", ProgramExpressionKind.GreaterOrEqual, ProgramType.Boolean, altitude, threshold);
        var fullThrottle = ProgramExpression.Constant("full-throttle", 1, ProgramUnit.Fraction);
        var branch = new ProgramBlock("orbit-check", ProgramBlockKind.If, condition: reached, body: new[]
        {
            new ProgramBlock("throttle", ProgramBlockKind.Action, action: new ProgramAction(ActionKind.SetThrottle, 0), value: fullThrottle),
            new ProgramBlock("stage-log", ProgramBlockKind.Log, message: "Target altitude reached")
        }, elseBody: new[]
        {
            new ProgramBlock("climb-log", ProgramBlockKind.Log, message: "Continuing ascent")
        });
        var program = new FlightProgram("Orbital Launch", new[]
        {
            new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart, new[]
            {
                new ProgramBlock("ready", ProgramBlockKind.Log, message: "Guidance ready"),
                branch
            })
        });
        return program;
    }

    private static Savegame BuildCareerPreviewSave()
    {
        var states = new Dictionary<string, MissionState>();
        // A duplicate id would just overwrite its entry, so the dictionary ends up with one state
        // per mission.
        foreach (string id in new[] { "make_it_yours", "two_stage_flight", "clean_break", "sideways_is_up", "fire_and_water", "your_first_orbit", "orbital_handshake" })
        {
            states[id] = new MissionState { MissionId = id, Status = MissionStatus.Completed };
        }

        // Closest approach per body in metres, for example 82,400 for the Moon.
        Dictionary<string, double> best = new() { ["earth"] = 0, ["moon"] = 82_400 };
        // An empty active vessel id together with an empty vessel list means this save has no
        // vessel in flight.
        return new Savegame
        {
            SchemaVersion = 101,
            Name = "Aurora Program",
            StartBodyId = "earth",
            SimTime = 0,
            EpochSimTime = 0,
            ActiveVesselId = "",
            Vessels = new List<VesselSnapshot>(),
            LaunchBlueprint = CareerBlueprints.FirstRocket(),
            Mode = "story",
            CareerVersion = 2,
            ResearchXp = 950,
            MissionStates = states,
            EarnedBadgeIds = new[] { "first_flight", "first_staging", "stage_designer", "first_docking", "orbit_certified" },
            DiscoveryKeys = new[]
            {
                "earth:EnteredSoi",
                "earth:StableOrbit",
                "earth:AtmosphereEntry",
                "earth:SafeLanding",
                "moon:EnteredSoi"
            },
            ClosestApproachMetresByBodyId = best
        };
    }

    private static Savegame BuildCareerOpenWorldPreviewSave()
    {
        var save = BuildCareerPreviewSave();
        var states = new Dictionary<string, MissionState>();
        foreach (string id in new[] { "make_it_yours", "two_stage_flight", "clean_break", "sideways_is_up", "fire_and_water" })
        {
            states[id] = new MissionState { MissionId = id, Status = MissionStatus.Completed };
        }

        // The record copy keeps the base save's research XP, badges, discoveries and closest
        // approaches, but replaces the mission list with the first five missions only.
        return save with
        {
            SimTime = 182760,
            LaunchCount = 5,
            MissionStates = states,
            LandedBodyIds = new[] { "earth" }
        };
    }

    private static Savegame BuildCareerDiscoveryCompletePreviewSave()
    {
        var save = BuildCareerPreviewSave();
        // Copies the keys into a new list so the array shared with the base save is never changed.
        var keys = new List<string>(save.DiscoveryKeys);
        var system = SolarSystem.Standard();
        foreach (var body in system.Bodies)
        {
            // Only bodies whose system anchor falls in the discovery-system family get their
            // discovery kinds added; the rest are skipped entirely.
#if GARLEZA_OTHER_VERSION
            if (DiscoveryBodyTaxonomy.FamilyOf(DiscoveryBodyTaxonomy.SystemAnchor(body), system) != DiscoveryBodyFamily.DiscoverySystem)
            {
                continue;
            }
#endif

            foreach (var kind in DiscoveryLog.ApplicableKinds(body))
            {
                string key = DiscoveryRecord.KeyOf(body.Id, kind);
                // The base save already holds five Earth and Moon keys, so this check keeps each
                // key unique instead of listing those five twice.
                if (!keys.Contains(key))
                {
                    keys.Add(key);
                }
            }
        }

        return save with { DiscoveryKeys = keys };
    }

    private static Savegame BuildCareerProgramProgressPreviewSave()
    {
        // Starts from the pre-flight save rather than the mid-career one, so everything not set
        // here keeps its fresh-career value: one mission, 100 XP and one badge.
        return BuildFreshCareerPreviewSave() with
        {
            ResearchXp = 100,
            MissionStates = new Dictionary<string, MissionState>
            {
                ["make_it_yours"] = new MissionState { MissionId = "make_it_yours", Status = MissionStatus.Completed }
            },
            EarnedBadgeIds = new[] { "first_flight" }
        };
    }

    private static Savegame BuildFreshCareerPreviewSave()
    {
        // A full-scale solar system together with the default vehicle balance.
        return Savegame.PreFlight("Aurora Program", GameMode.Story, VehicleBalance.Standard, SolarSystemScale.Full.LengthFactor);
    }
}
