using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Scaling rules for a blast's push range, crater, visuals, duration and sound.
/// </summary>
public static class NuclearBlastModel
{
    /// <summary>Floor on air density for the atmospheric branch — below this there is nothing to push.</summary>
    public const double MinAtmosphericDensityKgM3 = 1e-3;

    public const double SpeedOfSoundMps = 340.0;
    public const double ReferenceAirDensityKgM3 = 1.225;

    /// <summary>Floor of the impulse range factor, reached in vacuum.</summary>
    public const double VacuumImpulseRangeFraction = 0.3;

    /// <summary>Conventional crater radius per cube root of kg TNT.</summary>
    public const double ConventionalCraterRadiusPerCubeRootKg = 1.5;

    /// <summary>Conventional crater depth per cube root of kg TNT.</summary>
    public const double ConventionalCraterDepthPerCubeRootKg = 0.5;

    /// <summary>Kilograms of TNT per kiloton.</summary>
    private const double KgTntPerKiloton = 1.0e6;

    /// <summary>Conventional crater relief ceiling per cube root of kg TNT.</summary>
    public const double ConventionalCraterBurstHeightPerCubeRootKg = 1.0;

    /// <summary>Conventional fireball diameter per cube root of kg TNT.</summary>
    public const double ConventionalFireballDiameterPerCubeRootKg = 3.0;

    /// <summary>
    /// Scales the push range with air density: the fourth root of the density relative to sea level,
    /// never below the vacuum fraction.
    /// </summary>
    public static double ImpulseRangeFactor(double airDensityKgM3) =>
        Math.Max(
            Math.Pow(Math.Max(airDensityKgM3, 0.0) / ReferenceAirDensityKgM3, 0.25),
            VacuumImpulseRangeFraction);

    /// <summary>
    /// Cube root of the yield relative to a 15 kt reference.
    /// </summary>
    public static double Scale(double yieldKilotons) => Math.Cbrt(Math.Max(yieldKilotons, 1e-6) / 15.0);

    /// <summary>Cube root of the explosive mass in kg TNT.</summary>
    private static double CubeRootKgTnt(double yieldKilotons) => Math.Cbrt(Math.Max(yieldKilotons, 1e-9) * KgTntPerKiloton);

    /// <summary>
    /// Crater radius: a cube-root law in kg TNT for a conventional charge, 900 m per nuclear scale otherwise.
    /// </summary>
    public static double CraterRadiusMetres(double yieldKilotons, bool conventional) =>
        conventional ? ConventionalCraterRadiusPerCubeRootKg * CubeRootKgTnt(yieldKilotons) : 900.0 * Scale(yieldKilotons);

    /// <summary>Crater depth: a cube-root law in kg TNT for a conventional charge, 220 m per nuclear scale otherwise.</summary>
    public static double CraterDepthMetres(double yieldKilotons, bool conventional) =>
        conventional ? ConventionalCraterDepthPerCubeRootKg * CubeRootKgTnt(yieldKilotons) : 220.0 * Scale(yieldKilotons);

    /// <summary>
    /// The ceiling a crater's relief rises toward: a fixed 600 m for a nuclear blast, a cube-root law in kg TNT
    /// for a conventional one.
    /// </summary>
    public static double CraterMaxAltitudeMetres(double yieldKilotons, bool conventional) =>
        conventional ? ConventionalCraterBurstHeightPerCubeRootKg * CubeRootKgTnt(yieldKilotons) : 600.0;

    /// <summary>
    /// A conventional blast's fireball diameter, a cube-root law in kg TNT.
    /// </summary>
    public static double ConventionalFireballDiameterMetres(double yieldKilotons) =>
        ConventionalFireballDiameterPerCubeRootKg * CubeRootKgTnt(yieldKilotons);

    /// <summary>
    /// The explosive mass in kg TNT, zero for a negative yield.
    /// </summary>
    public static double KgTnt(double yieldKilotons) => Math.Max(yieldKilotons, 0.0) * KgTntPerKiloton;

    /// <summary>
    /// Exactly 0.001 kg/m³ counts as atmospheric.
    /// </summary>
    public static bool IsAtmospheric(double airDensityKgM3) => airDensityKgM3 >= MinAtmosphericDensityKgM3;

    /// <summary>A port effect's atmospheric_duration_from_scale(s) = 90 * s^0.4, clamp 40–240 s.</summary>
    public static double AtmosphericDurationSeconds(double scale) =>
        Math.Clamp(90.0 * Math.Pow(Math.Max(scale, MinAtmosphericDensityKgM3), 0.4), 40.0, 240.0);

    /// <summary>A port effect's vacuum_duration_from_scale(s) = 14 * s^0.4, clamp 7–40 s.</summary>
    public static double VacuumDurationSeconds(double scale) =>
        Math.Clamp(14.0 * Math.Pow(Math.Max(scale, MinAtmosphericDensityKgM3), 0.4), 7.0, 40.0);

    /// <summary>a port effect's mushroom_cloud_height_meters(r) = blast_radius_meters * 6.0.</summary>
    public static double CloudHeightMetres(double blastRadiusMetres) => blastRadiusMetres * 6.0;

    /// <summary>a port effect's vacuum_shell_visual_radius_meters(r) = blast_radius_meters * 2.2.</summary>
    public static double VacuumShellRadiusMetres(double blastRadiusMetres) => blastRadiusMetres * 2.2;

    /// <summary>An observer hears the blast one wave-front at a time, none faster than the air that carries it.</summary>
    public static double SoundArrivalDelaySeconds(double distanceMetres) => Math.Max(distanceMetres, 0.0) / SpeedOfSoundMps;

    /// <summary>
    /// Loudness fades as a 0.7 power to silence at seventy blast radii, but no closer than 80 km.
    /// </summary>
    public static double AtmosphericLoudness(double distanceMetres, double blastRadiusMetres)
    {
        var reach = Math.Max(80000.0, blastRadiusMetres * 70.0);
        return Math.Pow(1.0 - Math.Clamp(distanceMetres / reach, 0.0, 1.0), 0.7);
    }

    /// <summary>Loudness fades quadratically to silence at eight blast radii, but no closer than 6 km.</summary>
    public static double VacuumLoudness(double distanceMetres, double blastRadiusMetres)
    {
        var reach = Math.Max(6000.0, blastRadiusMetres * 8.0);
        var linear = 1.0 - Math.Clamp(distanceMetres / reach, 0.0, 1.0);
        return linear * linear;
    }
}

/// <summary>
/// Pushes and spins vessels inside the blast ball, and breaks parts whose tolerance the local
/// breakup speed exceeds.
/// </summary>
public static class NuclearBlastResolver
{
    /// <summary>
    /// Below this distance from ground zero a vessel is pushed along ground zero's own radial direction.
    /// </summary>
    private const double DirectionFallbackDistance = 0.001;

    /// <summary>
    /// Spin added at ground zero, fading with the push.
    /// </summary>
    private const double PeakAngularSpeed = 6.0;

    /// <summary>
    /// Breakup speed at ground zero; it eases to nothing at the blast's edge.
    /// </summary>
    public const double WreckSpeedAtGroundZero = 900.0;

    public static void Apply(
        WorldState world, CelestialBody primary, Vec2D groundZero, double pushRadius,
        double peakImpulse)
    {
        ApplyCore(world, primary, groundZero, pushRadius, peakImpulse, interstellar: false);
    }

    /// <summary>The interstellar blast's own ball: the same mechanics, read against absolute space instead of a planet's frame.</summary>
    internal static void ApplyInterstellar(WorldState world, Vec2D groundZero, double pushRadius, double peakImpulse) =>
        ApplyCore(world, null, groundZero, pushRadius, peakImpulse, interstellar: true);

    private static void ApplyCore(
        WorldState world, CelestialBody? primary, Vec2D groundZero, double pushRadius,
        double peakImpulse, bool interstellar)
    {
        // Ground zero's own angle from the frame origin. At the origin itself, Atan2(0, 0) = 0
        // gives +X.
        double outwardAngle = Math.Atan2(groundZero.Y, groundZero.X);
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            // Ghost, remote and host-frozen vessels, and vessels in the other space (interstellar
            // versus planetary), are untouched.
            if (vessel.Ghost || vessel.Remote || vessel.FrozenByHost || world.Galaxy.IsInterstellar(vessel.Id) != interstellar)
                continue;
            // Brings the vessel into the primary's frame at the current eval time, so the distance
            // to ground zero compares like with like.
            var vesselPos = interstellar ? vessel.State.Position : ReferenceFrame.Position(
                vessel.State.Position, vessel.PrimaryBody, primary!, world.EvalTime, world.BodyMotion);
            var delta = vesselPos - groundZero;
            double distance = delta.Length;
            if (distance >= pushRadius)
                continue;

            var outward = distance < DirectionFallbackDistance
                ? new Vec2D(Math.Cos(outwardAngle), Math.Sin(outwardAngle))
                : delta * (1.0 / distance);
            // The push falls quadratically: at half the radius it is a quarter of peakImpulse.
            double falloff = 1.0 - distance / pushRadius;
            double push = peakImpulse * falloff * falloff;
            SleepResolver.WakeFromContact(vessel);
            // A pushed vessel is no longer suspended by warp.
            vessel.SuspendedByWarp = false;
            vessel.State.Velocity += outward * push;

            // Spin direction depends on which side of ground zero the vessel lies along X, with
            // delta.X = 0 counting as negative. Spin fades linearly, not quadratically.
            double spinSign = delta.X > 0 ? 1.0 : -1.0;
            vessel.State.AngularVelocity += spinSign * PeakAngularSpeed * falloff;
        }
    }

    /// <summary>
    /// Breaks every part of a nearby vessel whose impact tolerance is below the blast's breakup speed at
    /// that part. The source vessel is spared. Interstellar checks the same ball against absolute space.
    /// </summary>
    internal static void Wreck(
        WorldState world, CelestialBody? primary, Vec2D groundZero, double radius, bool interstellar, Vessel? source)
    {
        if (radius <= 0.0)
            return;
        List<(Vessel Vessel, List<GridPart> Parts, Vec2D Centre)>? criticalHits = null;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            if (ReferenceEquals(vessel, source) || vessel.Ghost || vessel.Remote || vessel.FrozenByHost
                || world.Galaxy.IsInterstellar(vessel.Id) != interstellar || world.IndestructibleFor(vessel))
                continue;
            var blueprint = vessel.Blueprint;
            // A null or empty blueprint has nothing to break.
            if (blueprint?.Parts.Count is not > 0)
                continue;
            var vesselPos = interstellar ? vessel.State.Position : ReferenceFrame.Position(
                vessel.State.Position, vessel.PrimaryBody, primary!, world.EvalTime, world.BodyMotion);
            var physics = GridBlueprintPhysics.Of(blueprint);
            double diag = Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
            var delta = vesselPos - groundZero;
            // Coarse cull: the blueprint diagonal pads the vessel's reach, so a vessel whose
            // centre lies outside the ball can still have parts inside it.
            if (delta.Length - diag >= radius)
                continue;
            // Ground zero expressed in the vessel's own coordinates, so part positions can be
            // measured against it directly.
            var groundSpan = vessel.State.Position - (vesselPos - groundZero);
            var spans = VesselPoseSnapshot.For(vessel);
            double cosAngle = Math.Cos(vessel.State.Angle), sinAngle = Math.Sin(vessel.State.Angle);
            List<GridPart>? broken = null;
            for (int p = 0; p < blueprint.Parts.Count; p++)
            {
                var part = blueprint.Parts[p];
                var def = PartCatalog.Resolve(part);
                if (def is null || part.Unbreakable)
                    continue;
                var anchor = vessel.State.Position;
                delta = spans.TransformBodyPoint(part.InstanceId, VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def));
                // Offset of the part's rotated centre from ground zero, in the vessel's
                // coordinates.
                delta = anchor + delta.Rotated(cosAngle, sinAngle) - groundSpan;
                double partSpeed = WreckSpeed(delta.Length, radius);
                // A part breaks only when the speed strictly exceeds its tolerance.
                if (partSpeed > def.ImpactToleranceMps)
                    (broken ??= new List<GridPart>()).Add(part);
            }
            if (broken is not null)
                (criticalHits ??= new()).Add((vessel, broken, groundSpan));
        }
        // Hits are all found first, so one vessel's breakup doesn't change what the others see.
        if (criticalHits is null)
            return;
        // Vessels removed by an earlier hit's breakup in this loop are skipped.
        for (int h = 0; h < criticalHits.Count; h++)
        {
            var (vessel, broken, groundSpan) = criticalHits[h];
            if (!world.ContainsVessel(vessel))
                continue;
            SleepResolver.WakeFromContact(vessel);
            var delta = vessel.State.Position - groundSpan;
            // The breakup speed handed on is taken at the vessel's centre, not at each part.
            double speed = WreckSpeed(delta.Length, radius);
            if (vessel.Kind == VesselKind.Astronaut && vessel.State.Astronaut is { } crew)
            {
                // An astronaut caught in the blast dies instead of breaking apart.
                if (crew.IsDead)
                    continue;
                OxygenResolver.Kill(world, vessel, Loc.Mark("caught in a blast"));
                continue;
            }
            // Only some parts broke: just those are destroyed. When every part broke, a
            // single-part vessel has that part removed, and a larger one shatters.
            if (broken.Count < vessel.Blueprint!.Parts.Count)
            {
                ImpactBreakupResolver.DestroyParts(world, vessel, broken, groundSpan, speed);
                continue;
            }
            if (broken.Count == 1)
            {
                string instanceId = broken[0].InstanceId;
                bool wasActive = world.ActiveVesselId == vessel.Id;
                // Checked before removal, since Remove takes the part away.
                bool carriedPod = PartDestructionResolver.HasCommandPod(vessel.Blueprint!);
                vessel.State.CrewByPart.TryGetValue(instanceId, out var seated);
                PartDestructionResolver.Remove(world, vessel, instanceId, WorldIncidentKind.Destroyed, "bw");
                CrewCasualties.Announce(world, vessel.Id, seated, Loc.Mark("caught in a blast"), wasActive);
                if (carriedPod)
                    world.SimEvents.Add(new VesselSignalLostEvent { VesselId = vessel.Id, WasActive = wasActive, Cause = new ImpactWithBody { BodyName = vessel.PrimaryBody.DisplayName } });
                continue;
            }
            vessel.Sleeping = false;
            BreakupResolver.Shatter(world, vessel, new ImpactWithBody { BodyName = vessel.PrimaryBody.DisplayName }, impactSpeed: speed);
        }
    }

    /// <summary>
    /// The breakup speed at `distance`: the peak at ground zero easing quadratically to nothing at the blast's
    /// edge, and zero beyond it.
    /// </summary>
    public static double WreckSpeed(double distance, double radius)
    {
        // A non-positive radius returns zero before the division.
        if (radius <= 0.0 || distance >= radius)
            return 0.0;
        // Example: at half the radius, 900 × 0.25 = 225 m/s.
        double falloff = 1.0 - distance / radius;
        return WreckSpeedAtGroundZero * falloff * falloff;
    }
}
