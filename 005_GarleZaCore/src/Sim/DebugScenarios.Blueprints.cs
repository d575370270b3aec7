/*
 * Helpers for debug scenarios that build fixed part layouts as GridBlueprint values and turn a
 * blueprint into a one-vessel WorldState. They can also seed a vessel's on-rails orbit from its
 * current state vector, read numeric overrides from environment variables, and find the steepest
 * terrain point near a surface angle. Each blueprint method returns a new object built from Part
 * calls, giving each part an id, a PartChoice and grid offsets. RuntimeBlueprint prepares a layout
 * for runtime use, while SingleVesselWorld and Vessel wrap a layout in a VesselState at rest with
 * the engine off.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class DebugScenarios
{

    /// <summary>
    /// Scans an arc of about 3000/Radius on each side of centre in steps of 4/Radius, and returns
    /// the angle where the contact radius changes most across a window of ±2/Radius. For example,
    /// with Radius 1000 the arc is ±3, the step 0.004 and the half-window 0.002, giving about 1501
    /// samples. All three widths scale with 1/Radius, so the sample count stays near 1501 on any
    /// body.
    /// </summary>
    static double SteepestSlopeAngle(CelestialBody body, double centre)
    {
        var arcDegrees = 3000 / body.Radius;
        var stepDegrees = 4 / body.Radius;
        var spanDegrees = 2 / body.Radius;
        var bestAngle = centre;
        // Starts below any real absolute difference, so the first finite sample always replaces
        // it. If every sample is NaN, the method returns centre.
        var bestDifference = -1.0;

        // The angle is accumulated in floating point, so the last sample may fall just short of
        // centre + arcDegrees or land exactly on it.
        for (var angle = centre - arcDegrees; angle <= centre + arcDegrees; angle += stepDegrees)
        {
            var before = body.ContactRadiusAt(angle - spanDegrees);
            var difference = Math.Abs(body.ContactRadiusAt(angle + spanDegrees) - before);
            // The strict comparison keeps the earliest angle on ties, and the negation also skips
            // NaN differences because NaN compares false.
            if (!(difference > bestDifference))
                continue;
            bestDifference = difference;
            bestAngle = angle;
        }

        return bestAngle;
    }

    /// <summary>
    /// Parses with the invariant culture and the Float style, so a '.' decimal point and an
    /// exponent are accepted but thousands separators are not. A variable that is unset or
    /// unparsable yields the fallback.
    /// </summary>
    static double EnvDouble(string name, double fallback) =>
        double.TryParse(Environment.GetEnvironmentVariable(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// Builds a world holding just one vessel and passes that vessel's id to WorldState alongside
    /// the list.
    /// </summary>
    static WorldState SingleVesselWorld(
        SolarSystem system,
        CelestialBody? body,
        string? name,
        GridBlueprint blueprint,
        Vec2D position,
        Vec2D velocity,
        double angle)
    {
        // The id is always "v1", so two worlds built here have vessels with the same id.
        var vessel = Vessel("v1", name, body, blueprint, position, velocity, angle);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    static Vessel Vessel(string id, string? name, CelestialBody? body, GridBlueprint blueprint, Vec2D position, Vec2D velocity, double angle)
    {
        // AngularVelocity is not set here, so it keeps the VesselState default.
        var state = new VesselState
        {
            Position = position,
            Velocity = velocity,
            Angle = angle,
            Throttle = 0,
            EngineOn = false,
        };
        // Unpacking needs the finished state, so the state is built before the vessel.
        return new Vessel(id, body, state, PackedSpares.Unpack(state, blueprint), name);
    }

    /// <summary>
    /// Dock seams are normalized before decals are baked, so the bake works on the normalized
    /// blueprint and not on the input.
    /// </summary>
    static GridBlueprint RuntimeBlueprint(GridBlueprint blueprint) =>
        DecalBake.BakeDecalsToParts(DockSeamDeriver.Normalize(blueprint));

    /// <summary>
    /// Puts the vessel on rails using orbital elements solved from its position and velocity around
    /// its primary body. It does nothing when the solver returns null or the orbit is neither
    /// elliptic nor hyperbolic.
    /// </summary>
    static void SeedRails(Vessel vessel)
    {
        var state = vessel.State;
        var elements = OrbitSolver.FromStateVector(state.Position, state.Velocity, vessel.PrimaryBody.Mu);
        if (elements == null || (!elements.IsElliptic && !elements.IsHyperbolic))
            return;

        // The same angle, angular velocity, precise position and velocity are passed into both
        // groups of RailsState arguments, and the second argument is 0. The elements come from
        // Position while the rails get PrecisePosition.
        vessel.Rails = new RailsState(
            elements,
            0,
            vessel.PrimaryBody,
            state.Angle,
            state.AngularVelocity,
            state.PrecisePosition,
            state.Velocity,
            state.Angle,
            state.AngularVelocity,
            state.PrecisePosition);
    }

    /// <summary>
    /// The pod, tank and engine sit in a column at x -4, at y 0, -16 and -26. There are two
    /// mirrored RCS pairs at x 4 and -6, and the parachute's canopy count comes from the caller,
    /// defaulting to 1.
    /// </summary>
    static GridBlueprint ShareCodeBlueprint(int chuteCanopies = 1) => new()
    {
        Name = "Simple Rocket",
        Parts =
        [
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p4", new PartChoice("parachute", null, 0.4, 0.2), -1, 8, mirrored: false, parachuteCanopyCount: chuteCanopies),
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -1),
            Part("p7", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -1, mirrored: true),
            Part("p8", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
        ],
    };

    /// <summary>
    /// Compared with ShareCodeBlueprint, the pod is raised to y 2 to make room for a separator at y
    /// 0 and a heatshield at y 1. There are no RCS parts.
    /// </summary>
    static GridBlueprint OrbitBlueprint() => new()
    {
        Name = "Simple Rocket",
        Parts =
        [
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 2),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p4", new PartChoice("parachute", null, 0.4, 0.2), -1, 10),
            Part("p5", new PartChoice("separator", null, 1.6, 0.2), -4, 0),
            Part("p6", new PartChoice("heatshield", null, 1.6, 0.2), -4, 1),
        ],
    };

    /// <summary>
    /// Two separators split the stack, one at y 0 and one at y 22. The upper one sits just below
    /// the heatshield at y 23 and the pod at y 24. Part ids skip p6.
    /// </summary>
    static GridBlueprint TwoStagesBlueprint() => new()
    {
        Name = "Simple Two Stages",
        Parts =
        [
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 24),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -34),
            Part("p4", new PartChoice("separator", null, 1.6, 0.2), -4, 0),
            Part("p5", new PartChoice("engine_hawk_v", null, 1.6, 2.6), -4, 1),
            Part("p7", new PartChoice("fuel_tank", null, 1.6, 1.6), -4, 14),
            Part("p8", new PartChoice("parachute", null, 0.4, 0.2), -1, 32),
            Part("p9", new PartChoice("heatshield", null, 1.6, 0.2), -4, 23),
            Part("p10", new PartChoice("separator", null, 1.6, 0.2), -4, 22),
            Part("p11", new PartChoice("fuel_tank", null, 1.6, 1.6), -4, -24),
        ],
    };

    /// <summary>
    /// There is no command_vesta. Control comes from two command_probe parts on opposite sides at x
    /// -7 and 4, with rotations 3 and 1, and a docking port tops the stack at y 2.
    /// </summary>
    static GridBlueprint OrbitDockingBlueprint() => new()
    {
        Name = "docking rocket",
        Parts =
        [
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
            Part("p7", new PartChoice("command_probe", null, 0.8, 0.6), -7, -8, rotation: 3),
            Part("p8", new PartChoice("command_probe", null, 0.8, 0.6), 4, -8, rotation: 1),
            Part("p10", new PartChoice("docking_port", null, 0.8, 0.2), -2, 2),
            Part("p11", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 0),
            Part("p12", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -2, mirrored: true),
            Part("p13", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -2),
        ],
    };

    static GridBlueprint DeepSpaceTugBlueprint() => new()
    {
        Name = "Deep Space Tug",
        Parts =
        [
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p4", new PartChoice("docking_port", null, 0.8, 0.2), -2, 8),
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -1),
            Part("p7", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -1, mirrored: true),
            Part("p8", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
        ],
    };

    /// <summary>
    /// Copies the docking layout's parts into a new list and adds a mirrored pair of solar panels
    /// that are deployed at spawn. It then renames the copy through With.
    /// </summary>
    static GridBlueprint OrbitDockingBinaryBlueprint()
    {
        var blueprint = OrbitDockingBlueprint();
        var parts = new List<GridPart>(blueprint.Parts)
        {
            new(Part("solar_l", new PartChoice("solar_panel", null, 0.2, 0.6), -8, -8, mirrored: true)) { DeployedAtSpawn = true },
            new(Part("solar_r", new PartChoice("solar_panel", null, 0.2, 0.6), 7, -8)) { DeployedAtSpawn = true },
        };
        return blueprint.With(name: "docking rocket: Pluto-Charon survey", parts: parts);
    }

    /// <summary>
    /// Uses the docking core without a docking port and adds a second small tank at y 2. On top
    /// sits a U-shaped frame of 0.2-high trusses: a row at y 3 in steps of 8 from x -60 to 52, with
    /// no truss at x -4, and rotated arms at x -60 and 59 rising from y 4 to 52. It reuses the name
    /// "docking rocket".
    /// </summary>
    static GridBlueprint AsteroidPusherBlueprint() => new()
    {
        Name = "docking rocket",
        Parts =
        [
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
            Part("p7", new PartChoice("command_probe", null, 0.8, 0.6), -7, -8, rotation: 3),
            Part("p8", new PartChoice("command_probe", null, 0.8, 0.6), 4, -8, rotation: 1),
            Part("p11", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 0),
            Part("p12", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -2, mirrored: true),
            Part("p13", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -2),
            Part("p14", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 2),
            Part("p15", new PartChoice("truss", null, 1.6, 0.2), -12, 3),
            Part("p16", new PartChoice("truss", null, 1.6, 0.2), -20, 3),
            Part("p17", new PartChoice("truss", null, 1.6, 0.2), -28, 3),
            Part("p18", new PartChoice("truss", null, 1.6, 0.2), -36, 3),
            Part("p19", new PartChoice("truss", null, 1.6, 0.2), -44, 3),
            Part("p20", new PartChoice("truss", null, 1.6, 0.2), -52, 3),
            Part("p21", new PartChoice("truss", null, 1.6, 0.2), -60, 3),
            Part("p22", new PartChoice("truss", null, 1.6, 0.2), 52, 3),
            Part("p23", new PartChoice("truss", null, 1.6, 0.2), 44, 3),
            Part("p24", new PartChoice("truss", null, 1.6, 0.2), 36, 3),
            Part("p25", new PartChoice("truss", null, 1.6, 0.2), 28, 3),
            Part("p26", new PartChoice("truss", null, 1.6, 0.2), 20, 3),
            Part("p27", new PartChoice("truss", null, 1.6, 0.2), 12, 3),
            Part("p28", new PartChoice("truss", null, 1.6, 0.2), 4, 3),
            Part("p29", new PartChoice("truss", null, 1.6, 0.2), -60, 4, rotation: 1),
            Part("p30", new PartChoice("truss", null, 1.6, 0.2), -60, 12, rotation: 1),
            Part("p31", new PartChoice("truss", null, 1.6, 0.2), -60, 20, rotation: 1),
            Part("p32", new PartChoice("truss", null, 1.6, 0.2), -60, 28, rotation: 1),
            Part("p33", new PartChoice("truss", null, 1.6, 0.2), -60, 36, rotation: 1),
            Part("p34", new PartChoice("truss", null, 1.6, 0.2), -60, 44, rotation: 1),
            Part("p35", new PartChoice("truss", null, 1.6, 0.2), -60, 52, rotation: 1),
            Part("p36", new PartChoice("truss", null, 1.6, 0.2), 59, 4, rotation: 1),
            Part("p37", new PartChoice("truss", null, 1.6, 0.2), 59, 12, rotation: 1),
            Part("p38", new PartChoice("truss", null, 1.6, 0.2), 59, 20, rotation: 1),
            Part("p39", new PartChoice("truss", null, 1.6, 0.2), 59, 28, rotation: 1),
            Part("p40", new PartChoice("truss", null, 1.6, 0.2), 59, 36, rotation: 1),
            Part("p41", new PartChoice("truss", null, 1.6, 0.2), 59, 44, rotation: 1),
            Part("p42", new PartChoice("truss", null, 1.6, 0.2), 59, 52, rotation: 1),
        ],
    };

    /// <summary>
    /// Based on the command_vesta stack, with a grabber mounted on top at y 8 and one mirrored RCS
    /// pair at y -8.
    /// </summary>
    static GridBlueprint GrabberPusherBlueprint() => new()
    {
        Name = "Grabber Pusher",
        Parts =
        [
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("engine", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("grab", new PartChoice("grabber_4_4", null, 0.8, 0.8), -2, 8),
            Part("rcs-l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -8, mirrored: true),
            Part("rcs-r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -8),
        ],
    };

    /// <summary>
    /// The same probe-controlled core as AsteroidPusherBlueprint, without trusses, with a grabber
    /// placed at y 4 above the top tank.
    /// </summary>
    static GridBlueprint GrabberShareCodeBlueprint() => new()
    {
        Name = "grabbing",
        Parts =
        [
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
            Part("p7", new PartChoice("command_probe", null, 0.8, 0.6), -7, -8, rotation: 3),
            Part("p8", new PartChoice("command_probe", null, 0.8, 0.6), 4, -8, rotation: 1),
            Part("p11", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 0),
            Part("p12", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -2, mirrored: true),
            Part("p13", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -2),
            Part("p14", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 2),
            Part("p43", new PartChoice("grabber_4_4", null, 0.8, 0.8), -2, 4),
        ],
    };

    /// <summary>
    /// A pod below a revolute joint at y 0, with a truss and an RCS block both placed at y 2 above
    /// the joint.
    /// </summary>
    static GridBlueprint JointArticulationBlueprint() => new()
    {
        Name = "Joint Articulation",
        Parts =
        [
            Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, -8),
            Part("joint", new PartChoice("joint_revolute", null, 0.4, 0.4), -1, 0),
            Part("child-truss", new PartChoice("truss", null, 0.2, 0.2), -1, 2),
            Part("child-rcs", new PartChoice("rcs_2_3", null, 0.4, 0.6), 0, 2),
        ],
    };

    /// <summary>
    /// A single 20-by-20 asteroid part offset to (-50, -50), named with
    /// StockAsteroidOrbit.VesselName.
    /// </summary>
    static GridBlueprint AsteroidBlueprint() => new()
    {
        Name = StockAsteroidOrbit.VesselName,
        Parts =
        [
            Part(
                "asteroid_001",
                new PartChoice("asteroid_leo_1", null, 20, 20),
                -50,
                -50),
        ],
    };
}
