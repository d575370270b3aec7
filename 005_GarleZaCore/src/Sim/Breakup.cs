/*
 * Turns the fuel held in exploding or crashing tanks into one blast, and spreads that blast's
 * impulse over nearby vessels as velocity changes. Measure and MeasureImpact find a blast centre
 * and fuel mass, then TotalImpulseNewtonSeconds bounds the impulse. The Apply overloads give each
 * receiver a weight of area over squared distance and divide the impulse among a group by the sum
 * of those weights. Each receiver is pushed directly away from the centre. TankFailureCascade
 * separately lists the tanks sharing a propellant network with a failed tank.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Explosion impulse from burning tank fuel.</summary>
public static class TankExplosionImpulse
{
    /// <summary>
    /// Works out to 2/3, so the minimum impulse below is 200 × 2/3 ≈ 133.3 N·s.
    /// </summary>
    private const double StrengthScale = 180d / 270d;

    /// <summary>Minimum reactive fuel mass before a tank can explode.</summary>
    public const double MinimumReactiveFuelMassKg = 1;

    /// <summary>Impulse released by kilogram of reactive fuel.</summary>
    public const double ImpulseNewtonSecondsPerFuelKg = 320d / 60d;

    /// <summary>
    /// A reserve of 1 kg gives only about 5.3 N·s, so it is raised to this floor; below about 25 kg
    /// of fuel the floor applies.
    /// </summary>
    public const double MinimumImpulseNewtonSeconds = 200d * StrengthScale;

    /// <summary>
    /// About 5.33 million N·s, reached at 1,000,000 kg of fuel with the per-kilogram rate of
    /// 320/60.
    /// </summary>
    public const double MaximumImpulseNewtonSeconds = 16_000_000d / 3d;

    /// <summary>
    /// Caps the speed change given to any one receiver in one ApplyTo call, however light it is or
    /// however close it sits.
    /// </summary>
    public const double MaximumDeltaSpeedMetresPerSecond = 60d;

    /// <summary>Impact speed from which every tank is treated as demolished together.</summary>
    public const double WholeVesselDetonationImpactSpeedMetresPerSecond = 50d;

    /// <summary>Reference mass for the nonlinear growth of effective inertia.</summary>
    public const double NonlinearInertiaReferenceMassKg = 12_500d;

    /// <summary>
    /// Floors the squared distance at 1 m², so a receiver at or near the centre gets a finite
    /// weight.
    /// </summary>
    private const double MinimumReceiverDistanceSquared = 1d;
    /// <summary>
    /// Floors the receiver area, so a vessel with zero width or height still gets some weight.
    /// </summary>
    private const double MinimumReceiverAreaSquareMetres = 0.04d;

    /// <summary>The active explosion's intrinsic energy source.</summary>
    public readonly record struct Blast(
        Vec2D CentreWorld,
        double FuelMassKg,
        double ImpulseNewtonSeconds)
    {
        public Vec2D CentreWorld { get; init; } = CentreWorld;
        public double FuelMassKg { get; init; } = FuelMassKg;
        public double ImpulseNewtonSeconds { get; init; } = ImpulseNewtonSeconds;
        /// <summary>
        /// A default Blast has zero impulse and is inactive, which is what the Measure methods
        /// return when there is nothing to explode.
        /// </summary>
        public bool IsActive => ImpulseNewtonSeconds > 0d;
    }

    /// <summary>Computes one source's fuel impulse in source-body coordinates.</summary>
    public static Blast Measure(
        Vessel source,
        IReadOnlyList<GridPart> explodingParts,
        VesselPoseSnapshot pose,
        Vec2D? sourceWorldPosition = null)
    {
        var blueprint = source.Blueprint;
        if (blueprint is null || explodingParts.Count == 0)
            return default;

        // Resolved lazily, at most once per call, and only when some tank has no live fuel entry.
        Dictionary<string, TankTaper>? tapers = null;
        var fuelMomentSum = Vec2D.Zero;
        var fuelMass = 0d;
        for (var i = 0; i < explodingParts.Count; i++)
        {
            var part = explodingParts[i];
            var def = PartCatalog.Resolve(part);
            if (def?.Tank is null)
                continue;

            var mass = FuelKg(source, blueprint, part, def, ref tapers);
            // Skips NaN, infinite and empty tanks so they cannot corrupt the weighted centre.
            if (!double.IsFinite(mass) || mass <= 0d)
                continue;

            // Builds a mass-weighted sum of body-local tank centres, so the blast centre is the
            // centre of the fuel, not of the vessel.
            fuelMomentSum += pose.PartCentreBodyLocal(part, def) * mass;
            fuelMass += mass;
        }

        var impulse = TotalImpulseNewtonSeconds(fuelMass);
        // Impulse is positive only when fuelMass is at least 1 kg, so the division on the next
        // step never divides by zero.
        if (impulse <= 0d)
            return default;

        var localCentre = fuelMomentSum / fuelMass;
        var cos = Math.Cos(source.State.Angle);
        var sin = Math.Sin(source.State.Angle);
        // Rotates the body-local fuel centre by the vessel angle before adding it to the world
        // position of the vessel, or of the given override.
        var localWorldOffset = localCentre.Rotated(cos, sin);
        return new Blast(
            (sourceWorldPosition ?? source.State.Position) + localWorldOffset,
            fuelMass,
            impulse);
    }

    /// <summary>
    /// Measures a crash blast: the whole vessel at detonation speed, otherwise
    /// the reactive tank nearest to the impact point.
    /// </summary>
    public static Blast MeasureImpact(
        Vessel source,
        VesselPoseSnapshot pose,
        Vec2D impactPointWorld,
        double impactSpeed,
        Vec2D? sourceWorldPosition = null)
    {
        var blueprint = source.Blueprint;
        if (blueprint is null)
            return default;

        // At or above 50 m/s every part in the blueprint is passed to Measure, so all of the
        // vessel's tank fuel forms one blast.
        if (impactSpeed >= WholeVesselDetonationImpactSpeedMetresPerSecond)
            return Measure(source, blueprint.Parts, pose, sourceWorldPosition);

        Dictionary<string, TankTaper>? tapers = null;
        var sourceCentre = sourceWorldPosition ?? source.State.Position;
        var cos = Math.Cos(source.State.Angle);
        var sin = Math.Sin(source.State.Angle);
        var nearest = double.PositiveInfinity;
        var nearestWorld = Vec2D.Zero;
        var nearestMass = 0d;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            var def = PartCatalog.Resolve(part);
            if (def?.Tank is null)
                continue;

            var mass = FuelKg(source, blueprint, part, def, ref tapers);
            // Tanks under 1 kg are ignored here, so a nearly empty tank near the impact cannot
            // take over from a fuller one further off.
            if (!double.IsFinite(mass) || mass < MinimumReactiveFuelMassKg)
                continue;

            var local = pose.PartCentreBodyLocal(part, def);
            var world = sourceCentre + local.Rotated(cos, sin);
            var distanceSquared = (world - impactPointWorld).LengthSquared;
            // The strict comparison keeps the earliest part in blueprint order when two tanks are
            // equally near.
            if (!double.IsFinite(distanceSquared) || distanceSquared >= nearest)
                continue;

            nearest = distanceSquared;
            nearestWorld = world;
            nearestMass = mass;
        }

        // If no tank qualified, nearestMass stays 0, the impulse is 0, and an inactive blast is
        // returned.
        var impulse = TotalImpulseNewtonSeconds(nearestMass);
        if (impulse <= 0d)
            return default;

        return new Blast(nearestWorld, nearestMass, impulse);
    }

    /// <summary>Determines whether a part belongs to a reactive impact fuel reserve.</summary>
    internal static bool HoldsReactiveFuel(
        Vessel source,
        GridBlueprint blueprint,
        GridPart part,
        ref Dictionary<string, TankTaper>? tapers)
    {
        var def = PartCatalog.Resolve(part);
        if (def?.Tank is null)
            return false;

        var mass = FuelKg(source, blueprint, part, def, ref tapers);
        // Uses the same 1 kg threshold as MeasureImpact, so a part passes here only if it could be
        // chosen as an impact blast source.
        return double.IsFinite(mass) && mass >= MinimumReactiveFuelMassKg;
    }

    /// <summary>Converts a whole reserve to impulse with the configured bounds.</summary>
    public static double TotalImpulseNewtonSeconds(double fuelMassKg)
    {
        if (!double.IsFinite(fuelMassKg) || fuelMassKg < MinimumReactiveFuelMassKg)
            return 0d;

        // For example, 300 kg gives 300 × 5.333 = 1600 N·s, which falls inside both bounds.
        return Math.Clamp(
            fuelMassKg * ImpulseNewtonSecondsPerFuelKg,
            MinimumImpulseNewtonSeconds,
            MaximumImpulseNewtonSeconds);
    }

    /// <summary>
    /// Area over clamped squared distance. Mass stays out so identical
    /// positions get an equal share of the impulse regardless of mass.
    /// </summary>
    public static double ReceiverWeight(Vessel receiver, Vec2D centreWorld)
    {
        var delta = receiver.State.Position - centreWorld;
        var distanceSquared = Math.Max(delta.LengthSquared, MinimumReceiverDistanceSquared);
        // For example, a 2 m by 3 m receiver 10 m away weighs 6 / 100 = 0.06.
        return Math.Max(receiver.Width * receiver.Height, MinimumReceiverAreaSquareMetres) /
            distanceSquared;
    }

    /// <summary>
    /// Multiplies mass by the square root of one plus its ratio to the reference
    /// mass, so a heavier vessel resists at a steadily increasing rate.
    /// </summary>
    public static double EffectiveReceiverMassKg(double physicalMassKg)
    {
        var mass = double.IsFinite(physicalMassKg)
            ? Math.Max(physicalMassKg, MinimumReactiveFuelMassKg)
            : MinimumReactiveFuelMassKg;
        // At the 12,500 kg reference mass this gives 12,500 × √2 ≈ 17,678 kg. A 100 kg vessel
        // rises only to about 100.4 kg.
        return mass * Math.Sqrt(1d + mass / NonlinearInertiaReferenceMassKg);
    }

    /// <summary>Applies one explosion without mutating other receivers.</summary>
    public static void Apply(Blast blast, Vessel receiver)
    {
        if (!blast.IsActive)
            return;

        // The receiver's own weight is passed as the total. Because ApplyTo divides by at least 1,
        // a lone receiver with weight 0.06 gets 6% of the impulse, not all of it.
        var weight = ReceiverWeight(receiver, blast.CentreWorld);
        ApplyTo(receiver, blast, weight);
    }

    /// <summary>
    /// Applies a simultaneous source split as one collision event. Every
    /// participant shares the same normalisation denominator.
    /// </summary>
    public static void Apply(
        Blast blast,
        Vessel source,
        List<Vessel> detached)
    {
        if (!blast.IsActive)
            return;

        // The source is counted together with every detached piece, so splitting the vessel does
        // not multiply the total impulse handed out.
        var totalWeight = ReceiverWeight(source, blast.CentreWorld);
        for (var i = 0; i < detached.Count; i++)
            totalWeight += ReceiverWeight(detached[i], blast.CentreWorld);

        ApplyTo(source, blast, totalWeight);
        for (var i = 0; i < detached.Count; i++)
            ApplyTo(detached[i], blast, totalWeight);
    }

    /// <summary>Applies a fuel detonation inside one support-sibling debris event.</summary>
    public static void Apply(Blast blast, List<BreakupResolver.DebrisRecord> debris)
    {
        if (!blast.IsActive || debris.Count == 0)
            return;

        var totalWeight = 0d;
        // Unlike the split overload, no source vessel is added to the sum. Only the debris pieces
        // share the impulse.
        for (var i = 0; i < debris.Count; i++)
            totalWeight += ReceiverWeight(debris[i].Vessel, blast.CentreWorld);

        for (var i = 0; i < debris.Count; i++)
            ApplyTo(debris[i].Vessel, blast, totalWeight);
    }

    private static void ApplyTo(Vessel receiver, Blast blast, double totalWeight)
    {
        var weight = ReceiverWeight(receiver, blast.CentreWorld);
        if (weight <= 0d)
            return;

        // The share is impulse × weight / max(1, total weight) / effective mass. For example, 1600
        // N·s with a 0.06 weight share of a 0.1 total on a 1000 kg receiver: 1600 × 0.6 / ≈1019.8
        // ≈ 0.94 m/s.
        var deltaSpeed = Math.Min(
            blast.ImpulseNewtonSeconds * weight /
                Math.Max(1d, totalWeight) /
                EffectiveReceiverMassKg(receiver.Mass),
            MaximumDeltaSpeedMetresPerSecond);
        // Pushes too small to matter leave the receiver untouched, including its sleep and rails
        // state.
        if (deltaSpeed <= 1e-9)
            return;

        var delta = receiver.State.Position - blast.CentreWorld;
        // A receiver sitting exactly on the centre cannot be normalised away from it, so it falls
        // back to a direction derived from its id.
        var direction = delta.LengthSquared > 1e-9
            ? delta.Normalized()
            : FallbackDirection(receiver.Id);
        receiver.State.Velocity += direction * deltaSpeed;
        // Any receiver that gets a push is woken and has Rails cleared, so the velocity change
        // does not sit on a sleeping or railed vessel.
        receiver.Sleeping = false;
        receiver.Rails = null;
        receiver.ContactPersistent = true;
    }

    private static double FuelKg(
        Vessel source,
        GridBlueprint blueprint,
        GridPart part,
        PartDef def,
        ref Dictionary<string, TankTaper>? tapers)
    {
        // Live per-instance fuel takes priority over the blueprint's capacity times fill fraction.
        if (source.State.TankFuelKg.TryGetValue(part.InstanceId, out var live))
            return live;

        tapers ??= TankTaperResolver.Resolve(blueprint);
        tapers.TryGetValue(part.InstanceId, out var taper);
        // With no taper entry for the part, the default TankTaper value is passed on.
        return TankTaperResolver.EffectiveFuelCapacity(part, def, taper) *
            part.TankFillFraction;
    }

    private static Vec2D FallbackDirection(string receiverId)
    {
        // The angle depends only on the fixed "tank-blast" tag and the receiver id, passed through
        // Hash01 and scaled by a full turn.
        var angle = Math.Tau *
            ExplosionScatter.Hash01("tank-blast", receiverId);
        return new Vec2D(Math.Cos(angle), Math.Sin(angle));
    }
}

/// <summary>Propellant-network topology used by a catastrophic tank loss.</summary>
public static class TankFailureCascade
{
    /// <summary>The failed tank plus tanks connected through propellant nodes.</summary>
    public static ReadOnlySpan<string> ConnectedTankIds(GridBlueprint blueprint, GridPart failedPart)
    {
        // Only a part whose catalog definition has a Tank searches the fuel network. Any other
        // part, or a tank with no network, yields an empty span.
        if (!ReferenceEquals(PartCatalog.Resolve(failedPart)?.Tank, null))
        {
            var network = FuelNetworkResolver.ForPart(
                FuelNetworkResolver.Of(blueprint),
                failedPart.InstanceId);
            if (network is not null)
                return network.TankIds;
        }
        return ReadOnlySpan<string>.Empty;
    }
}
