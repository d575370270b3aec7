using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Training;

/// <summary>
/// Builds the practice worlds and ready-made blueprints that back each training exercise.
/// </summary>
public static class TrainingScenarioFactory
{
    /// <summary>
    /// Vessel id of the supply crate that EvaWorkshop adds beside the first-EVA ship.
    /// </summary>
    public const string EvaWorkshopSupplyId = "eva-supply";
    /// <summary>
    /// Distance in metres between the crate and the ship, measured against the ship's direction of
    /// travel.
    /// </summary>
    private const double EvaWorkshopSupplyLeadMetres = 8.0;

    /// <summary>The one log line the pointing exercise's script prints.</summary>
    public const string PointingLogMessage = "Prograde pointing requested";

    /// <summary>Catalog body id of the star the interstellar exercises fly to.</summary>
    public const string StellarTargetId = "cns5-3627";

    /// <summary>Outbound speed the arrival exercise starts at, metres per second.</summary>
    public const double StellarArrivalStartSpeed = 17_987_547.48;

    /// <summary>Fraction of the cruiser's exotic-fuel tanks filled for the departure exercise.</summary>
    private const double DepartureTankFill = 0.05;

    /// <summary>How far short of the brake point the arrival exercise begins, in light years.</summary>
    private const double StellarArrivalLeadLightYears = 0.05;

    /// <summary>
    /// Any id not listed here falls through to the career scenarios at full solar-system scale.
    /// </summary>
    public static GarleZa.Core.Sim.WorldState Create(string id) => id switch
    {
        "training_eva_repair" => EvaWorkshop(),
        "training_winch" => DebugScenarios.WinchOrbit(),
        "training_joint" => DebugScenarios.JointArticulation(),
        "training_piston" => Piston(),
        "training_grabber" => Grabber(),
        "training_automation" => Automation(),
        "training_colony" => Colony(withPad: false),
        "training_colony_launch" => Colony(withPad: true),
        "training_stellar_departure" => StellarDeparture(),
        "training_stellar_arrival" => StellarArrival(),
        _ => CareerScenarioFactory.Create(id, SolarSystemScale.Full),
    };

    /// <summary>The ready-made blueprint a builder exercise opens with.</summary>
    public static GridBlueprint BuilderStart(string id)
    {
        // Only these two ids get the stripped practice rocket. Every other id opens its guided
        // career start.
        if (id != "training_precision" && id != "training_livery")
            return CareerBlueprints.GuidedStart(id);
        var first = CareerBlueprints.FirstRocket();
        // Each part is copied with its tint and decals cleared, so the exercise starts from an
        // unpainted rocket.
        return first.With("Practice rocket",
            first.Parts.Select(p => new GridPart(p) { TintRgb = null, Decals = System.Array.Empty<GarleZa.Core.Rocket.Decal.PartDecal>() }).ToArray());
    }

    /// <summary>A command pod carrying a piston and a deck, in low orbit.</summary>
    private static GarleZa.Core.Sim.WorldState Piston()
    {
        // GridX and GridY count 0.2 m steps from a part's lower-left corner. The 1.6 m base spans
        // 8 steps, so the piston starts at GridY 8, and the piston's 1.0 m height puts the deck at
        // 13. GridX 3 centres the 0.4 m piston on the base.
        var platform = new GridBlueprint
        {
            Name = "Piston platform",
            Parts = new[]
            {
                new GridPart { InstanceId = "base", CatalogId = "command_vesta", WidthMetres = 1.6, HeightMetres = 1.6, CrewCount = 0 },
                new GridPart { InstanceId = "piston", CatalogId = "piston", GridX = 3, GridY = 8, PistonTravelMetres = 2.0, PistonExtendSpeed = 0.5, PistonRetractSpeed = 0.5, WidthMetres = 0.4, HeightMetres = 1.0 },
                new GridPart { InstanceId = "deck", CatalogId = "truss", GridY = 13, WidthMetres = 1.6, HeightMetres = 0.2 },
            },
        };
        return DebugScenarios.LowEarthOrbitFromBlueprint("Piston practice", platform);
    }

    /// <summary>The grabber asteroid scenario with finite fuel and breakable parts.</summary>
    private static GarleZa.Core.Sim.WorldState Grabber()
    {
        // Turns off the debug scenario's free fuel and unbreakable parts.
        var world = DebugScenarios.GrabberAsteroid();
        world.InfiniteFuel = false;
        world.IndestructibleParts = false;
        return world;
    }

    /// <summary>
    /// The first-EVA opening held still, with a supply crate of two full material bins a few metres astern.
    /// </summary>
    private static GarleZa.Core.Sim.WorldState EvaWorkshop()
    {
        var world = GarleZa.Core.Career.CareerScenarioFactory.Create("first_eva", GarleZa.Core.Bodies.SolarSystemScale.Full);
        var main = world.ActiveVessel;
        // Zero spin plus SAS keeps the ship steady while the player works outside.
        main.State.AngularVelocity = 0;
        main.State.SasEnabled = true;
        // This is the unit vector opposite the velocity. The crate sits 8 m behind the ship along
        // its path and shares its velocity and angle, so the two start at rest relative to each
        // other.
        var forward = -main.State.Velocity.Normalized();
        // The second bin at GridX 4 sits beside the first, because 0.8 m is 4 steps.
        var supply = new Vessel(EvaWorkshopSupplyId, main.PrimaryBody,
            new VesselState { Position = main.State.Position + forward * EvaWorkshopSupplyLeadMetres, Velocity = main.State.Velocity, Angle = main.State.Angle },
            new GridBlueprint
            {
                Name = "Supply crate",
                Parts = new[]
                {
                    new GridPart { InstanceId = "metal", CatalogId = "material_bin", WidthMetres = 0.8, HeightMetres = 0.8, TankFillFraction = 1.0 },
                    new GridPart { InstanceId = "rare", CatalogId = "material_bin", VariantId = "rare", GridX = 4, WidthMetres = 0.8, HeightMetres = 0.8, TankFillFraction = 1.0 },
                },
            },
            "Supply crate")
        { Kind = VesselKind.Player };
        world.AddVessel(supply);
        return world;
    }

    /// <summary>The pointing program: on the player's signal, hold prograde and log it.</summary>
    public static FlightProgram PointingProgram() => new(
        "Pointing practice",
        new[]
        {
            new ProgramEventStack("point", "POINT PROGRADE", ProgramEventKind.OnPlayerSignal,
                new[]
                {
                    new ProgramBlock("sas", ProgramBlockKind.Action, new ProgramAction(ActionKind.SetSasMode, 0, null, null, SasHoldMode.Prograde, ProgramSound.Click)),
                    new ProgramBlock("log", ProgramBlockKind.Log, null, null, null, null, null, PointingLogMessage),
                }, null, "point"),
        }, null, null, null, null, false);

    /// <summary>The sideways-is-up career flight with the pointing program installed and SAS off.</summary>
    private static GarleZa.Core.Sim.WorldState Automation()
    {
        // The program is installed first and SAS is then turned off. The ship therefore holds
        // prograde only once the player's signal runs the program's SAS block.
        var world = CareerScenarioFactory.Create("sideways_is_up", SolarSystemScale.Full);
        new FlightProgramLaunch(PointingProgram(), true, null).InstallOn(world, world.ActiveVessel);
        world.ActiveVessel.State.SasEnabled = false;
        return world;
    }

    /// <summary>
    /// The stand the colony exercises start on: the Moon, a mining rig over a metal deposit and a warehouse;
    /// the launch lesson adds a rare-element warehouse, a pad, a deployed rig, a surveyed deposit and
    /// seeded colony stocks.
    /// </summary>
    private static GarleZa.Core.Sim.WorldState Colony(bool withPad)
    {
        // A fresh standard system is built on each call. The ! assumes it always has a body with
        // id "moon".
        var system = SolarSystem.Standard();
        var moon = system.TryById("moon")!;
        // First throws if the moon has no metal deposit.
        var source = ResourceDeposits.Of(moon).First(d => d.Kind == ResourceKind.Metal);
        var railHeight = PartCatalog.ByIdRequired("mining_rig").Height;
        // This is the rig's height in 0.2 m grid steps, rounded. The battery stacks on the rig and
        // the probe sits 4 steps (0.8 m) higher; a 1.0 m rig gives offsets of 5 and 9.
        var cellOffset = (long)System.Math.Round(railHeight / 0.2);
        var rig = Landed(moon, "training-mine", source.CenterAngle, new GridBlueprint
        {
            Name = "Lunar practice station",
            Parts = new[]
            {
                new GridPart { InstanceId = "rig", CatalogId = "mining_rig" },
                new GridPart { InstanceId = "cell", CatalogId = "battery_deep", GridY = cellOffset },
                new GridPart { InstanceId = "probe", CatalogId = "command_probe", GridY = cellOffset + 4 },
            },
        });
        // An offset of d / radius radians places a building d metres of surface arc from the
        // deposit centre. The warehouse is 35 m away; the rare store and pad are 50 m and 70 m
        // away.
        var vessels = new System.Collections.Generic.List<GarleZa.Core.Sim.Vessel>
        {
            rig,
            Landed(moon, "training-store", source.CenterAngle + 35.0 / moon.Radius, new GridBlueprint
            {
                Name = "Metal warehouse", Parts = new[] { new GridPart { InstanceId = "store", CatalogId = "warehouse" } },
            }),
        };
        if (withPad)
        {
            vessels.Add(Landed(moon, "training-rare-store", source.CenterAngle + 50.0 / moon.Radius, new GridBlueprint
            {
                Name = "Rare-element warehouse",
                Parts = new[] { new GridPart { InstanceId = "rare-store", CatalogId = "warehouse", VariantId = "rare" } },
            }));
            vessels.Add(Landed(moon, "training-pad", source.CenterAngle + 70.0 / moon.Radius, new GridBlueprint
            {
                Name = "Practice launch pad", Parts = new[] { new GridPart { InstanceId = "pad", CatalogId = "colony_launch_pad" } },
            }));
            // Both the deployed set and the fraction are set, so the rig starts fully unfolded.
            rig.State.DeployedDeployableIds.Add("rig");
            rig.State.DeployableFraction["rig"] = 1.0;
        }
        // The rig is the starting active vessel.
        var world = new GarleZa.Core.Sim.WorldState(system, vessels, rig.Id);
        if (withPad)
        {
            // The survey and the stocks belong to the world, so they can only be seeded after it
            // exists.
            world.Survey.Reveal(source);
            world.ColonyStocks.RestoreEntry(new ColonyStockKey("moon", null),
                new MaterialBill(1500d, 200, 0, 0),
                new MaterialBill(12000d, 12000d, 0, 0));
        }
        return world;
    }

    /// <summary>A vessel set down on a body's surface at angle theta, asleep there, nose up.</summary>
    private static Vessel Landed(CelestialBody body, string id, double theta, GridBlueprint blueprint)
    {
        // Fuel and physics are set up before Height is read for placement.
        var vessel = new Vessel(id, body, new VesselState(), blueprint, blueprint.Name) { Kind = VesselKind.Player };
        VesselFuel.EnsureSeeded(vessel);
        vessel.RebuildPhysics();
        // The centre lies on the radial line at the surface radius for theta, plus half the height
        // and 2 cm of clearance. A 4 m vessel's centre sits 2.02 m above the ground.
        vessel.State.Position = new Vec2D(System.Math.Cos(theta), System.Math.Sin(theta))
            * (body.SurfaceRadiusAt(theta) + vessel.Height * 0.5 + 0.02);
        // The vessel is turned a quarter turn from the radial angle; theta is in radians.
        vessel.State.Angle = theta + System.Math.PI / 2;
        // While asleep, the vessel stays where it was placed until woken.
        vessel.Sleeping = true;
        return vessel;
    }

    /// <summary>
    /// The interstellar cruiser the two star-system exercises fly: an engine, two exotic-fuel tanks filled
    /// to <paramref name="tankFill"/>, a reactor, two reaction wheels and a probe core.
    /// </summary>
    public static GarleZa.Core.Rocket.Blueprint.GridBlueprint InterstellarCruiser(double tankFill = 1.0) => new()
    {
        Name = "Interstellar cruiser",
        Parts = new[]
        {
            new GridPart { InstanceId = "tern", CatalogId = "engine_tern", GridX = -9, WidthMetres = 3.6, HeightMetres = 10 },
            new GridPart { InstanceId = "tank-lower", CatalogId = "exotic_fuel_tank", TankFillFraction = tankFill, GridX = -9, GridY = 50, WidthMetres = 3.6, HeightMetres = 14.4 },
            new GridPart { InstanceId = "tank-upper", CatalogId = "exotic_fuel_tank", TankFillFraction = tankFill, GridX = -9, GridY = 122, WidthMetres = 3.6, HeightMetres = 14.4 },
            new GridPart { InstanceId = "reactor", CatalogId = "reactor", GridX = -9, GridY = 194, WidthMetres = 3.6, HeightMetres = 3.6 },
            new GridPart { InstanceId = "wheel-lower", CatalogId = "reaction_wheel", GridX = -9, GridY = 212, WidthMetres = 3.6, HeightMetres = 0.8 },
            new GridPart { InstanceId = "wheel-upper", CatalogId = "reaction_wheel", GridX = -9, GridY = 216, WidthMetres = 3.6, HeightMetres = 0.8 },
            new GridPart { InstanceId = "core", CatalogId = "probe_core", GridX = -9, GridY = 220, WidthMetres = 3.6, HeightMetres = 0.8 },
        },
    };

    /// <summary>
    /// The departure exercise: the cruiser in low orbit with SAS on and its tanks partly filled.
    /// </summary>
    private static GarleZa.Core.Sim.WorldState StellarDeparture()
    {
        // The cruiser stacks its parts in 0.2 m GridY steps. The 10 m engine takes 50, each 14.4 m
        // tank takes 72 (50, 122), the 3.6 m reactor takes 18 (194), and each 0.8 m wheel or core
        // takes 4 (212, 216, 220). Changing one height shifts every part above it.
        var world = DebugScenarios.LowEarthOrbitFromBlueprint("Departure practice", InterstellarCruiser(tankFill: DepartureTankFill));
        var ship = world.ActiveVessel;
        VesselFuel.EnsureSeeded(ship);
        ship.State.SasEnabled = true;
        return world;
    }

    /// <summary>
    /// The arrival exercise: the fuelled cruiser approaching the target star at
    /// <see cref="StellarArrivalStartSpeed"/>, placed a little short of where braking must begin.
    /// </summary>
    private static GarleZa.Core.Sim.WorldState StellarArrival()
    {
        // The tanks are full here, and the start speed is 0.06 c (0.06 × 299,792,458 m/s).
        var world = DebugScenarios.InterstellarApproach("Arrival practice", InterstellarCruiser(), StellarArrivalStartSpeed);
        // The ! assumes the galactic catalog always has the target star.
        var star = GalacticCatalog.Default.TryById(StellarTargetId)!;
        var ship = world.ActiveVessel;
        VesselFuel.EnsureSeeded(ship);
        ship.State.SasEnabled = true;

        // Back the ship off along its velocity to the brake start distance plus the lead.
        var state = world.Galaxy.StateFor(ship.Id);
        // The braking distance uses proper velocity, which is about 1.0018 × the start speed at
        // 0.06 c, and the ship's maximum proper acceleration.
        var brake = InterstellarFlightResolver.BrakeStartLightYears(star, RelativisticMotion.ProperVelocity(state.VelocityMetresPerSecond), InterstellarFlightResolver.MaximumProperAcceleration(ship));
        // The ship is placed on the line through the star, against its velocity. It heads straight
        // at the star with 0.05 ly to cover before braking.
        state.PositionLightYears = star.PositionLightYears - state.VelocityMetresPerSecond.Normalized() * (brake + StellarArrivalLeadLightYears);

        // The local frame origin is moved to the new position, so this step must follow the
        // repositioning.
        world.Galaxy.SetInterstellarLocalFrameOrigin(state.PositionLightYears);
        return world;
    }
}
