/*
 * Builds and holds the career program's content: repeatable rate-board operations and one-time
 * milestones, each a list of mission objectives paired with a funds-and-science reward. Create
 * walks the solar system's bodies and generates home-world demonstrations, per-body orbit, visit,
 * landing, station, survey and industry entries, and an interstellar chain. It then hands both
 * lists to the constructor, which indexes them by id and rejects invalid definitions. ForWorld
 * caches one catalog per solar-system instance, home body and current language, so repeated
 * queries reuse the same objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Reusable rate-board operations and one-time campaign milestones.</summary>
public sealed class ProgramContractCatalog
{
    /// <summary>
    /// Ordinal id index behind TryById, built from All, so two contracts with the same id make the
    /// constructor throw.
    /// </summary>
    private readonly Dictionary<string, ProgramContractDef> _byId;
    /// <summary>
    /// Ordinal id index behind TryMilestone; it is separate from the contract index, so a milestone
    /// and a contract may share an id.
    /// </summary>
    private readonly Dictionary<string, ProgramMilestoneDef> _milestonesById;
    /// <summary>
    /// Contracts in the order they were supplied, wrapped read-only over a fresh array made from
    /// the input sequence.
    /// </summary>
    public IReadOnlyList<ProgramContractDef> All { get; }
    public IReadOnlyList<ProgramMilestoneDef> Milestones { get; }

    /// <summary>
    /// A null milestone sequence means no milestones. The constructor throws ArgumentException on a
    /// duplicate id, an invalid definition, or a repeatable contract that breaks the service rule,
    /// so any catalog that comes back has passed every check.
    /// </summary>
    public ProgramContractCatalog(IEnumerable<ProgramContractDef> contracts, IEnumerable<ProgramMilestoneDef>? milestones = null)
    {
        All = Array.AsReadOnly(contracts.ToArray());
        Milestones = Array.AsReadOnly((milestones ?? []).ToArray());
        // ToDictionary throws on a repeated key, which enforces unique ids within each list before
        // any per-definition validation runs.
        _byId = All.ToDictionary(d => d.Id, StringComparer.Ordinal);
        _milestonesById = Milestones.ToDictionary(d => d.Id, StringComparer.Ordinal);
        foreach (var d in All)
        {
            Validate(d.Id, d.Objectives, d.Reward);
            // Only single-completion contracts skip this rule. Any other completion count must be
            // zero or more, require a new flight and grant no science. The satellite and delivery
            // services pass completions 0, newFlight true and science 0, so they pass; a contract
            // with 2 completions and 40 science would throw.
            if (d.MaximumCompletions != 1 && !(d.MaximumCompletions >= 0 && d.RequiresNewFlight && d.Reward.Science == 0))
                throw new ArgumentException("Repeatable services require new flights and cannot farm science.");
        }
        // Milestones get only the shared checks; the completion rule does not apply to them.
        foreach (var d in Milestones) Validate(d.Id, d.Objectives, d.Reward);
    }

    /// <summary>
    /// Returns null for unknown ids instead of throwing.
    /// </summary>
    public ProgramContractDef? TryById(string id) => _byId.GetValueOrDefault(id);
    public ProgramMilestoneDef? TryMilestone(string id) => _milestonesById.GetValueOrDefault(id);

    /// <summary>
    /// Shared checks for both contracts and milestones.
    /// </summary>
    private static void Validate(string id, IReadOnlyList<GarleZa.Core.Missions.MissionObjective> objectives,
        ProgramReward reward)
    {
        // Rejects an id that fails ProgramContentIds.Valid or is longer than 100 characters, an
        // empty objective list, negative funds or science, and any objective id repeated within
        // one definition.
        if (!ProgramContentIds.Valid(id) || id.Length > 100 || objectives.Count == 0 || reward.Funds < 0 ||
            reward.Science < 0 || objectives.Select(objective => objective.Id).Distinct().Count() != objectives.Count)
            throw new ArgumentException("Invalid program operation.");
        // Any objective of these six control-action types fails the definition, so the content
        // here must use outcome checks such as orbit, landing, docking or transfer.
        if (objectives.Any(objective => objective is GarleZa.Core.Missions.GuidanceStepCompletedObjective or
            GarleZa.Core.Missions.NavTargetBodyObjective or GarleZa.Core.Missions.NavTargetVesselObjective or
            GarleZa.Core.Missions.SasModeObjective or GarleZa.Core.Missions.EngineStateObjective or
            GarleZa.Core.Missions.DeployLandingLegsObjective))
            throw new ArgumentException("Program operations measure outcomes, not prescribed control clicks.");
    }

    /// <summary>Cached per solar-system and language for pure physical state queries.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SolarSystem,
        Dictionary<string, ProgramContractCatalog>> Catalogs = new();
    /// <summary>
    /// Returns the shared catalog for the world's solar system, home body and current Loc.Language,
    /// creating it on first request. The outer ConditionalWeakTable does not keep a SolarSystem
    /// alive, so its catalogs can be collected along with it.
    /// </summary>
    public static ProgramContractCatalog ForWorld(WorldState world)
    {
        var cache = Catalogs.GetValue(world.SolarSystem, _ => new Dictionary<string, ProgramContractCatalog>(StringComparer.Ordinal));
        // The inner Dictionary is not thread-safe, so lookup and insert run under its lock; two
        // threads asking for the same key get one catalog.
        lock (cache)
        {
            // Language is part of the key because Create produces titles through Loc.F and Loc.T
            // while it builds, so a catalog made for one language is not reused for another.
            string key = world.HomeBodyId + "|" + Loc.Language;
            if (!cache.TryGetValue(key, out var catalog))
                cache.Add(key, catalog = Create(world.SolarSystem, world.HomeBodyId));
            return catalog;
        }
    }

    /// <summary>
    /// Each call returns a new objective with the fixed id safe_orbit. A zero minimum periapsis
    /// altitude leaves safety to the atmosphere, surface and SOI flags.
    /// </summary>
    public static GarleZa.Core.Missions.AchieveOrbitObjective OrbitObjective(string bodyId) => new()
    {
        Id = "safe_orbit", BodyId = bodyId, MinPeriapsisAltitudeMetres = 0,
        RequireAtmosphereClearance = true, RequireSurfaceClearance = true, RequireSoiContainment = true
    };

    /// <summary>
    /// Generates every definition from the physical system. The output depends on system,
    /// homeBodyId and Loc's language, and it is validated only by the constructor call at the end,
    /// so any id or objective produced here must pass Validate.
    /// </summary>
    public static ProgramContractCatalog Create(SolarSystem system, string homeBodyId)
    {
        var contracts = new List<ProgramContractDef>();
        var milestones = new List<ProgramMilestoneDef>();
        // Home-world chain: a crew-safety demonstration plus logistics/repair/construction.
        contracts.Add(C("suborbital_return", Loc.Mark("Suborbital research flight"), Loc.Mark("Reach research altitude and bring the same flight safely home."), Loc.Mark("Flight"), homeBodyId,
            new ProgramReward(12000, 40), [new GarleZa.Core.Missions.ReachAltitudeObjective { Id = "altitude", BodyId = homeBodyId, ThresholdMetres = 10000 }, new GarleZa.Core.Missions.RecoverThisFlightObjective { Id = "return", BodyId = homeBodyId }],
            newFlight: true, sameVessel: true));
        // The bracketed list after the objectives is C's technologies argument; requirements and
        // flags are passed by name.
        contracts.Add(C("two_launch_docking", Loc.Mark("Orbital assembly"), Loc.Mark("Join spacecraft from distinct launches in a safe home-world orbit."), Loc.Mark("Logistics"), homeBodyId, new ProgramReward(30000, 90),
            [new GarleZa.Core.Missions.DockSeparateLaunchesObjective { Id = "dock", BodyId = homeBodyId }], ["docking_logistics"]));
        contracts.Add(C("orbital_refueling", Loc.Mark("Orbital refueling demonstration"), Loc.Mark("Move real propellant between joined spacecraft from distinct launches."), Loc.Mark("Logistics"), homeBodyId, new ProgramReward(25000, 70),
            [OrbitObjective(homeBodyId), new ProgramTransferObjective { Id = "transfer", BodyId = homeBodyId, Resource = TransferResource.Fuel, Quantity = 500 }], ["docking_logistics"]));
        contracts.Add(C("eva_repair", Loc.Mark("Field repair demonstration"), Loc.Mark("Go outside and add new equipment to a spacecraft with BUILD."), Loc.Mark("Engineering"), null, new ProgramReward(10000, 40),
            [new ProgramEngineeringObjective { Id = "repair", Kind = ProgramEngineeringEventKind.FittedPart }], ["crew_operations"], sameVessel: false));
        contracts.Add(C("eva_construction", Loc.Mark("Field construction demonstration"), Loc.Mark("Manufacture and weld working hardware where your crew stands."), Loc.Mark("Engineering"), null, new ProgramReward(20000, 70),
            [new ProgramEngineeringObjective { Id = "build", Kind = ProgramEngineeringEventKind.ConstructedParts }], ["construction"], sameVessel: false));
        contracts.Add(C("aircraft_return", Loc.Mark("Reusable aircraft demonstration"), Loc.Mark("Fly a winged aircraft, then land the same craft safely."), Loc.Mark("Mobility"), homeBodyId, new ProgramReward(15000, 60),
            [new ProgramAircraftCruiseObjective { Id = "cruise", BodyId = homeBodyId, TargetValue = 20 }, new GarleZa.Core.Missions.RecoverThisFlightObjective { Id = "return", BodyId = homeBodyId }], ["aviation"], newFlight: true));
        // Ocean transport is added only when the home body is found and has water; a home id that
        // TryById does not find yields null and skips it.
        if (system.TryById(homeBodyId)?.Water is not null)
            contracts.Add(C("ocean_transport", Loc.Mark("Ocean transport demonstration"), Loc.Mark("Sail a real floating vehicle for one kilometer."), Loc.Mark("Mobility"), homeBodyId, new ProgramReward(12000, 50),
                [new GarleZa.Core.Missions.HeavyBoatObjective { Id = "cruise", BodyId = homeBodyId, MinMassKg = 500, TargetValue = 1000 }], ["marine"], newFlight: true));
        contracts.Add(C("automated_orbit", Loc.Mark("Flight automation demonstration"), Loc.Mark("Complete a guidance task through Mission Lab and reach a safe orbit."), Loc.Mark("Automation"), homeBodyId, new ProgramReward(20000, 80),
            [new ProgramGuidedOrbitObjective { Id = "guidance", BodyId = homeBodyId }], ["automation"], newFlight: true));

        // One-time incremental progression milestones. Each reuses existing mission/persistent measurements.
        AddMilestone(ref milestones, "milestone:first_flight", Loc.Mark("First flight"), Loc.Mark("Flight"), homeBodyId, new ProgramReward(5000, 30),
            new GarleZa.Core.Missions.ReachAltitudeObjective { Id = "altitude", BodyId = homeBodyId, ThresholdMetres = 1000 });
        // Same 10 km threshold as the suborbital contract, but with no return leg.
        AddMilestone(ref milestones, "milestone:suborbital", Loc.Mark("Above the launch field"), Loc.Mark("Flight"), homeBodyId, new ProgramReward(8000, 40),
            new GarleZa.Core.Missions.ReachAltitudeObjective { Id = "altitude", BodyId = homeBodyId, ThresholdMetres = 10000 });
        AddMilestone(ref milestones, "milestone:safe_return", Loc.Mark("Safe return"), Loc.Mark("Flight"), homeBodyId, new ProgramReward(8000, 30),
            new GarleZa.Core.Missions.RecoverThisFlightObjective { Id = "return", BodyId = homeBodyId });
        AddMilestone(ref milestones, "milestone:first_eva", Loc.Mark("Working outside"), Loc.Mark("Crew"), null, new ProgramReward(5000, 35),
            new GarleZa.Core.Missions.EvaExitObjective { Id = "eva" });
        AddMilestone(ref milestones, "milestone:first_dock", Loc.Mark("Joined in flight"), Loc.Mark("Logistics"), null, new ProgramReward(10000, 50),
            new GarleZa.Core.Missions.DockSeparateLaunchesObjective { Id = "dock" });
        AddMilestone(ref milestones, "milestone:first_refuel", Loc.Mark("Fuel delivered"), Loc.Mark("Logistics"), null, new ProgramReward(8000, 40),
            new ProgramTransferObjective { Id = "fuel", Resource = TransferResource.Fuel, Quantity = 100 });
        AddMilestone(ref milestones, "milestone:first_construction", Loc.Mark("Built in place"), Loc.Mark("Engineering"), null, new ProgramReward(10000, 60),
            new ProgramEngineeringObjective { Id = "build", Kind = ProgramEngineeringEventKind.ConstructedParts });

        // Parameterized physical per-world chains.
        foreach (var b in system.Bodies.Where(b => !b.IsBarycenter && !b.IsBlackHole))
        {
            // Barycenters and black holes were filtered out above. The home body keeps its orbit
            // milestone and its satellite and station contracts but gets no visit, landing, flag,
            // explore or colony entries.
            bool home = b.Id == homeBodyId;
            // Scales every per-body reward below. At difficulty 3 the orbit milestone pays 36000
            // funds and 180 science.
            int difficulty = Difficulty(b);
            // Structural containment and atmosphere clearance are deliberately not weakened by celestial gravity.
            var orbit = OrbitObjective(b.Id);
            // The physical orbit check is wrapped in a discovery objective that carries it along
            // with its Describe text as the label.
            AddMilestone(ref milestones, "milestone:" + ProgramContentIds.Body("orbit", b.Id), Loc.F("Orbit of {0}", Loc.T(b.DisplayName)), Loc.Mark("Exploration"), b.Id,
                new ProgramReward(12000 * difficulty, 60 * difficulty), new ProgramDiscoveryObjective { Id = "orbit", BodyId = b.Id, Kind = DiscoveryKind.StableOrbit, Label = orbit.Describe(), PhysicalObjective = orbit });
            if (!home)
            {
                var soi = new GarleZa.Core.Missions.EnterSoiObjective { Id = "visit", BodyId = b.Id };
                AddMilestone(ref milestones, "milestone:" + ProgramContentIds.Body("visit", b.Id), Loc.F("Arrival at {0}", Loc.T(b.DisplayName)), Loc.Mark("Exploration"), b.Id,
                    new ProgramReward(5000 * difficulty, 25 * difficulty), new ProgramDiscoveryObjective { Id = "visit", BodyId = b.Id, Kind = DiscoveryKind.EnteredSoi, Label = soi.Describe(), PhysicalObjective = soi });
            }
            // Repeatable service: completions 0, a new flight and zero science, as the constructor
            // requires. A home-world satellite has no prerequisite; every other body requires
            // milestone:first_flight.
            contracts.Add(C(ProgramContentIds.Body("satellite", b.Id), Loc.F("{0} satellite service", Loc.T(b.DisplayName)), Loc.Mark("Launch a new powered satellite and keep it operating in a contained safe orbit."), Loc.Mark("Satellite services"), b.Id,
                new ProgramReward(18000 * difficulty, 0), [new ProgramOrbitServiceObjective { Id = "operate", BodyId = b.Id, BodyName = b.DisplayName, TargetValue = 30 }],
                requirements: home ? null : new[] { "milestone:first_flight" }, newFlight: true, completions: 0));
            // Built for every remaining body, stars included, and gated on the habitation
            // technology.
            contracts.Add(C(ProgramContentIds.Body("station", b.Id), Loc.F("{0} orbital station", Loc.T(b.DisplayName)), Loc.Mark("Maintain a crewed, powered station with four seats and two docking ports in a safe orbit."), Loc.Mark("Stations"), b.Id,
                new ProgramReward(40000 * difficulty, 100 * difficulty), [new ProgramStationObjective { Id = "station", BodyId = b.Id, BodyName = b.DisplayName }],
                ["habitation"]));
            // Surface content needs ground according to ResourceProfile and excludes any body
            // whose Kind is star.
            if (ResourceProfile.HasGround(b) && b.Kind != "star")
            {
                var landing = new GarleZa.Core.Missions.LandOnBodyObjective { Id = "landing", BodyId = b.Id };
                if (!home)
                {
                    // The landing milestone and the Explore contract reuse the same landing
                    // objective instance.
                    AddMilestone(ref milestones, "milestone:" + ProgramContentIds.Body("landing", b.Id), Loc.F("Touchdown on {0}", Loc.T(b.DisplayName)), Loc.Mark("Exploration"), b.Id,
                        new ProgramReward(15000 * difficulty, 80 * difficulty), new ProgramDiscoveryObjective { Id = "landing", BodyId = b.Id, Kind = DiscoveryKind.SafeLanding, Label = landing.Describe(), PhysicalObjective = landing });
                    var flag = new GarleZa.Core.Missions.PlantFlagObjective { Id = "flag", BodyId = b.Id };
                    AddMilestone(ref milestones, "milestone:" + ProgramContentIds.Body("flag", b.Id), Loc.F("Flag on {0}", Loc.T(b.DisplayName)), Loc.Mark("Crew"), b.Id,
                        new ProgramReward(12000 * difficulty, 65 * difficulty), new ProgramDiscoveryObjective { Id = "flag", BodyId = b.Id, Kind = DiscoveryKind.Flag, Label = flag.Describe(), PhysicalObjective = flag });
                    contracts.Add(C(ProgramContentIds.Body("landing", b.Id), Loc.F("Explore {0}", Loc.T(b.DisplayName)), Loc.Mark("Bring a controllable spacecraft to a safe landing using your own design."), Loc.Mark("Exploration"), b.Id,
                        new ProgramReward(25000 * difficulty, 40 * difficulty), [landing], requirements: ["milestone:first_flight"], newFlight: true));
                    contracts.Add(C(ProgramContentIds.Body("colony", b.Id), Loc.F("{0} industrial base", Loc.T(b.DisplayName)), Loc.Mark("Operate a real mine, storage and launch pad together on this world."), Loc.Mark("Industry"), b.Id,
                        new ProgramReward(60000 * difficulty, 130 * difficulty), [new ProgramColonyObjective { Id = "base", BodyId = b.Id, BodyName = b.DisplayName }], ["colonies"], sameVessel: false));
                    AddMilestone(ref milestones, "milestone:" + ProgramContentIds.Body("colony", b.Id), Loc.F("Industry on {0}", Loc.T(b.DisplayName)), Loc.Mark("Industry"), b.Id,
                        new ProgramReward(25000 * difficulty, 100 * difficulty), new ProgramColonyObjective { Id = "base", BodyId = b.Id, BodyName = b.DisplayName });
                }
                // Survey, delivery and rover entries are built for the home body as well.
                contracts.Add(C(ProgramContentIds.Body("survey", b.Id), Loc.F("Survey {0}", Loc.T(b.DisplayName)), Loc.Mark("Measure the world's resources and reveal at least one real ore region."), Loc.Mark("Surveying"), b.Id,
                    new ProgramReward(15000 * difficulty, 35 * difficulty), [new ProgramSurveyObjective { Id = "survey", BodyId = b.Id, BodyName = b.DisplayName }], ["surveying"], sameVessel: false));
                // Repeatable like the satellite service: zero science, a new flight and
                // completions 0.
                contracts.Add(C(ProgramContentIds.Body("delivery", b.Id), Loc.F("{0} equipment transport", Loc.T(b.DisplayName)), Loc.Mark("Fly a new supply mission carrying at least 100 kg of stored equipment to a safe landing."), Loc.Mark("Transport"), b.Id,
                    new ProgramReward(22000 * difficulty, 0), [new ProgramSurfaceDeliveryObjective { Id = "deliver", BodyId = b.Id, BodyName = b.DisplayName }], ["crew_operations"], newFlight: true, completions: 0));
                contracts.Add(C(ProgramContentIds.Body("rover", b.Id), Loc.F("Traverse {0}", Loc.T(b.DisplayName)), Loc.Mark("Operate a wheeled rover across 500 m of actual terrain."), Loc.Mark("Mobility"), b.Id,
                    new ProgramReward(14000 * difficulty, 35 * difficulty), [new GarleZa.Core.Missions.DriveDistanceObjective { Id = "drive", BodyId = b.Id, TargetValue = 500 }], ["mobility"]));
            }
        }
        // One parameterized interstellar chain: each physical event is a separate science milestone/operation.
        foreach (ProgramInterstellarOutcome outcome in Enum.GetValues<ProgramInterstellarOutcome>())
        {
            var objective = new ProgramInterstellarObjective { Id = "voyage", Kind = outcome };
            // Every value other than the three named ones maps to interstellar_homecoming, so two
            // such enum values would produce duplicate ids and the constructor would throw.
            string id = outcome switch
            {
                ProgramInterstellarOutcome.Departure => "interstellar_departure",
                ProgramInterstellarOutcome.Arrival => "interstellar_arrival",
                ProgramInterstellarOutcome.Landing => "interstellar_landing",
                _ => "interstellar_homecoming"
            };
            // The milestone and the contract share this objective and its Describe title, but they
            // differ in reward and prefix.
            AddMilestone(ref milestones, "milestone:" + id, objective.Describe(), Loc.Mark("Interstellar"), null,
                new ProgramReward(100000, 250), objective);
            contracts.Add(C(id, objective.Describe(), Loc.Mark("Carry out a persistent expedition beyond the home star."), Loc.Mark("Interstellar"), null, new ProgramReward(150000, 150), [objective], ["interstellar"]));
        }
        // All validation happens here; an invalid generated definition surfaces as an
        // ArgumentException from Create.
        return new ProgramContractCatalog(contracts, milestones);
    }

    /// <summary>
    /// Rates a body from 1 to 5 by how deep it sits in the parent chain and whether it has an
    /// atmosphere.
    /// </summary>
    private static int Difficulty(CelestialBody body)
    {
        // Counts ancestors: a body without a parent gets 0, a planet of a root star gets 1, and a
        // moon of that planet gets 2.
        int depth = 0; for (var p = body.Parent; p is not null; p = p.Parent) depth++;
        // A moon at depth 2 with an atmosphere scores 1 + 2 + 1 = 4. The clamp caps deep bodies at
        // 5, and a parentless body without air gets 1.
        return Math.Clamp(1 + depth + (body.Atmosphere is null ? 0 : 1), 1, 5);
    }

    /// <summary>
    /// Turns null technology and requirement arrays into empty ones and wraps every array
    /// read-only. By default it builds a single-completion, same-vessel contract that needs no new
    /// flight.
    /// </summary>
    internal static ProgramContractDef C(string id, string title, string summary, string category, string? body,
        ProgramReward reward, GarleZa.Core.Missions.MissionObjective[] objectives, string[]? technologies = null,
        string[]? requirements = null, bool newFlight = false, bool sameVessel = true, int completions = 1)
        => new(id, title, summary, category, body, Array.AsReadOnly(objectives), reward,
            Array.AsReadOnly(technologies ?? []), Array.AsReadOnly(requirements ?? []), newFlight, sameVessel, completions);

    /// <summary>
    /// Collects the trailing objectives through params and appends a milestone to output.
    /// </summary>
    private static void AddMilestone(ref List<ProgramMilestoneDef> output, string id, string title, string category, string? body,
        ProgramReward reward, params GarleZa.Core.Missions.MissionObjective[] objectives)
        => output.Add(new ProgramMilestoneDef(id, title, category, body, Array.AsReadOnly(objectives), reward));
}
