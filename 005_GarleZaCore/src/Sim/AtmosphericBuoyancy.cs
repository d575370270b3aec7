/*
 * Works out the lift a vessel gets from the air it displaces, for use in force sums and rest
 * checks. Measure returns nothing when the body has no buoyant atmosphere or the vessel sits
 * wholly above its top. Otherwise it hands off to a Workspace kept on the vessel, which caches its
 * Result and rebuilds it only when body, parts, pose, time, collider version, fallback mass, joint
 * state or terrain changes. Accumulate turns that Result into force and torque, then replays the
 * per-part joint forces saved by the last fresh measurement. PreventsRest compares possible lift
 * with live mass and keeps its own cache.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The ambient-air counterpart to <see cref="WaterDisplacement"/>.
/// </summary>
internal static class AtmosphericBuoyancy
{
    /// <summary>
    /// DisplacedMass is the air mass pushed aside, already scaled by the buoyancy multiplier;
    /// MassMoment sums each world-oriented offset from the vessel position times its displaced
    /// mass, so dividing the two gives the centre of buoyancy.
    /// </summary>
    internal readonly record struct Result(double DisplacedMass, Vec2D MassMoment);

    /// <summary>
    /// Areas and fractions at or below this are treated as zero so centroids are never divided by a
    /// near-zero value.
    /// </summary>
    private const double MinimumArea = 1e-10;
    /// <summary>
    /// Lift must beat mass by more than one part in a million to count as exceeding it.
    /// </summary>
    private const double LiftTolerance = 1e-6;

    internal static Result Measure(Vessel vessel, double simTime = 0.0)
    {
        var atmosphere = vessel.PrimaryBody.Atmosphere;
        if (atmosphere is null || atmosphere.BuoyancyMultiplier <= 0.0 || atmosphere.SurfaceDensity <= 0.0)
            return default;
        // The vessel is skipped only when its altitude stays at or above the top after subtracting
        // both the larger box side and the bounding radius; with altitude 1000, top 990, sides 5
        // and 20, the first margin gives 980, so it is still measured.
        double velocityMargin = Math.Max(vessel.Width, vessel.Height);
        double position = vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position);
        double geometricMargin = VesselCollisionGeometry.BoundingRadius(vessel);
        if (position - velocityMargin >= atmosphere.TopAltitude
            && position - geometricMargin >= atmosphere.TopAltitude)
            return default;

        // The workspace is created on first use and stays on the vessel, and Accumulate reads it
        // afterwards.
        return (vessel.AtmosphericBuoyancyWork ??= new Workspace()).Measure(vessel, atmosphere, simTime);
    }

    /// <summary>True when buoyancy stops the vessel from resting.</summary>
    internal static bool PreventsRest(Vessel vessel, double simTime = 0.0)
    {
        var atmosphere = vessel.PrimaryBody.Atmosphere;
        if (atmosphere is null || atmosphere.BuoyancyMultiplier <= 0.0) return false;
        double boxVolume;
        using (HostProfile.Measure("Buoy.Volume"))
            boxVolume = vessel.Blueprint is { } bp
                ? FluidDisplacementParts.Of(bp).MaxAirVolume
                : vessel.Mass / 500.0;
        // Upper bound on lift, using the larger of surface and interior-max density; if even this
        // cannot beat mass and no water is near, the costly measurement is skipped.
        double possibleBuoyancy = boxVolume
            * Math.Max(atmosphere.SurfaceDensity, atmosphere.InteriorMaxDensity)
            * atmosphere.BuoyancyMultiplier;
        double mass = VesselFuel.LiveMass(vessel);
        if (possibleBuoyancy <= mass * (1.0 + LiftTolerance)
            && !WaterDisplacement.IsNearWater(vessel))
        {
            return false;
        }
        // The stored answer is reused while mass is unchanged and the captured vessel snapshot
        // still holds, unless fast paths are disabled.
        var caches = vessel.Caches ?? (vessel.Caches = new VesselCaches());
        if (!SimFastPaths.Disabled && caches.LiftRestMass == mass && caches.LiftRest.Holds(vessel))
            return caches.LiftRestPrevents;
        bool prevents = PreventsRestMeasured(vessel, simTime, mass);
        caches.LiftRest.Capture(vessel);
        caches.LiftRestMass = mass;
        caches.LiftRestPrevents = prevents;
        return prevents;
    }

    private static bool PreventsRestMeasured(Vessel vessel, double simTime, double mass)
    {
        double air = Measure(vessel, simTime).DisplacedMass;
        if (air <= 0.0) return false;
        // Air alone beating mass decides it; otherwise water lift is added, with a 1% margin while
        // submerged: mass 1000, air 5, water 1008 gives 1013 > 1010, true.
        if (air > mass * (1.0 + LiftTolerance)) return true;
        var water = WaterDisplacement.Measure(vessel, simTime);
        return air + water.DisplacedMass
            > mass * (1.0 + (water.IsSubmerged ? 0.01 : LiftTolerance));
    }

    internal static void Accumulate(Vessel vessel, double gravity, double dt,
        ref Vec2D totalForce, ref double totalTorque, double simTime = 0.0)
    {
        if (gravity <= 0.0) return;
        var result = Measure(vessel, simTime);
        if (result.DisplacedMass <= 0.0) return;
        // Radial direction from the body centre scaled by gravity, so the force points away from
        // the body.
        var vertical = vessel.State.Position.Normalized() * gravity;
        var comWorld = vessel.Physics is not null
            ? Rotate(VesselRuntimePhysics.Of(vessel).CentreOfMassBodyLocal,
                    Math.Cos(vessel.State.Angle), Math.Sin(vessel.State.Angle))
            : Vec2D.Zero;
        // Torque uses the moment about the centre of mass, found by removing the centre of mass
        // (rotated to world orientation) times the total displaced mass.
        totalForce += vertical * result.DisplacedMass;
        totalTorque += (result.MassMoment - comWorld * result.DisplacedMass).Cross(vertical);
        // The workspace exists here because Measure created it before returning a positive mass.
        vessel.AtmosphericBuoyancyWork.ApplyJointForces(vessel, gravity, dt);
    }

    private static double DensityAt(Vessel vessel, Atmosphere atmosphere, Vec2D offset)
        => RawDensityAt(vessel, atmosphere, offset) * atmosphere.BuoyancyMultiplier;

    private static double RawDensityAt(Vessel vessel, Atmosphere atmosphere, Vec2D offset)
    {
        var point = vessel.State.Position + offset;
        var body = vessel.PrimaryBody;
        // Points inside a gas body's core radius displace no air.
        if (body.Gas is { } gas && point.LengthSquared < gas.CoreRadius * gas.CoreRadius)
            return 0.0;

        double altitude = body.AtmosphereAltitudeAt(point);
        return atmosphere.DensityAtAltitude(altitude);
    }

    private static Vec2D Rotate(Vec2D point, double c, double s) => point.Rotated(c, s);

    /// <summary>One vessel's buoyant geometry measurement. Partial wet fractions and wet
    /// centroids are subtracted exactly.</summary>
    internal sealed class Workspace
    {
        private FluidDisplacementParts? _parts;
        private ulong _bodyVersion;
        private bool _wetWritten;
        private double[] _areas = [];
        private Vec2D[] _moments = [];
        private double[] _wetFractions = [];
        private Vec2D[] _wetCentres = [];
        private ArticulatedJointControl.BodyForce[] _forces = [];
        private ArticulatedJointControl.BodyForce[] _jointForces = [];
        private int _forceCount;

        private CelestialBody? _measuredBody;
        private FluidDisplacementParts? _measuredParts;
        private Vec2D _measuredPosition;
        private double _measuredAngle;
        private double _measuredTime;
        private double _measuredFallbackMass;
        private ulong _measuredBodyVersion;
        private int _measuredTerrainVersion;
        private bool _measuredJoints;
        private Result _result;

        internal Result Measure(Vessel vessel, Atmosphere atmosphere, double simTime)
        {
            var parts = vessel.Blueprint is null ? null : FluidDisplacementParts.Of(vessel.Blueprint);
            var colliders = parts is null ? null : VesselColliderWorkspace.For(vessel);
            var body = vessel.PrimaryBody;
            var state = vessel.State;
            // Time joins the cache key only when the body has water, so a dry body's result is not
            // rebuilt each tick.
            double time = body.Water is null ? 0.0 : simTime;
            double fallbackMass = parts is null ? vessel.Mass : 0.0;
            ulong bodyVersion = colliders?.BodyVersion ?? 0UL;
            bool jointBuoyancy = state.UnlockedJointIds.Count > 0;
            // Every listed input must match the last fresh measurement for the cached Result to be
            // returned.
            if (ReferenceEquals(_measuredBody, body)
                && ReferenceEquals(_measuredParts, parts)
                && _measuredPosition.Equals(state.Position)
                && _measuredAngle == state.Angle
                && _measuredTime == time
                && _measuredBodyVersion == bodyVersion
                && _measuredFallbackMass == fallbackMass
                && _measuredJoints == jointBuoyancy
                && _measuredTerrainVersion == body.TerrainVersion)
                return _result;

            using (HostProfile.Measure("Buoy.Fresh"))
                _result = MeasureFresh(vessel, atmosphere, simTime, parts, colliders);
            _measuredBody = body;
            _measuredParts = parts;
            _measuredPosition = state.Position;
            _measuredAngle = state.Angle;
            _measuredTime = time;
            _measuredBodyVersion = bodyVersion;
            _measuredFallbackMass = fallbackMass;
            _measuredJoints = jointBuoyancy;
            _measuredTerrainVersion = body.TerrainVersion;
            return _result;
        }

        private Result MeasureFresh(Vessel vessel, Atmosphere atmosphere, double simTime,
            FluidDisplacementParts? parts, VesselColliderWorkspace? colliders)
        {
            _forceCount = 0;
            WaterDisplacement.Result water;
            using (HostProfile.Measure("Buoy.Water"))
                water = WaterDisplacement.Measure(vessel, simTime);
            double c = Math.Cos(vessel.State.Angle), s = Math.Sin(vessel.State.Angle);
            var up = vessel.State.Position.Normalized();

            // Without a blueprint the vessel is a box whose volume is mass / 500. The dry centre
            // follows from the box centroid being at the vessel position: box area 10, water area
            // 4 gives fill 0.6, and a water centre of (0,-2) gives a dry centre of (0, 2 × 0.4 /
            // 0.6) ≈ (0, 1.33).
            if (vessel.Blueprint is null)
            {
                double boxArea = vessel.Width * vessel.Height;
                double fill = boxArea > MinimumArea
                    ? Math.Clamp(1.0 - water.Area / boxArea, 0.0, 1.0)
                    : 0.0;
                var dryCentre = fill > MinimumArea
                    ? -water.CentreOffset * ((1.0 - fill) / fill)
                    : Vec2D.Zero;
                double density = DensityAt(vessel, atmosphere, dryCentre);
                double displaced = vessel.Mass / 500.0 * fill * density;
                return new Result(displaced, dryCentre * displaced);
            }

            // A new part set resizes every per-part array and forces the geometry to be measured
            // again.
            if (!ReferenceEquals(parts, _parts))
            {
                _parts = parts!;
                _areas = new double[parts!.Count];
                _moments = new Vec2D[parts.Count];
                _wetFractions = new double[parts.Count];
                _wetCentres = new Vec2D[parts.Count];
                _forces = new ArticulatedJointControl.BodyForce[parts.Count];
                _jointForces = new ArticulatedJointControl.BodyForce[parts.Count];
                _bodyVersion = ulong.MaxValue;
            }
            // Per-part area and area moment are recomputed only when the collider body version
            // changes.
            if (_bodyVersion != colliders!.BodyVersion)
            {
                using (HostProfile.Measure("Buoy.PartGeometry"))
                    colliders.MeasurePartGeometry(parts!, _areas, _moments);
                _bodyVersion = colliders.BodyVersion;
            }
            // Wet data is cleared only if the previous measurement wrote it.
            if (_wetWritten)
            {
                Array.Clear(_wetFractions);
                Array.Clear(_wetCentres);
                _wetWritten = false;
            }
            if (water.IsSubmerged && vessel.WaterWork is { } harness)
            {
                _wetWritten = true;
                foreach (var contact in harness.PartContacts)
                {
                    _wetFractions[contact.PartIndex] = contact.Fraction;
                    _wetCentres[contact.PartIndex] = contact.CentreOffset;
                }
            }

            double displacedMass = 0.0;
            var massMoment = Vec2D.Zero;
            for (int i = 0; i < parts!.Count; i++)
            {
                if (_areas[i] <= MinimumArea)
                    continue;
                double dry = Math.Clamp(1.0 - _wetFractions[i], 0.0, 1.0);
                if (dry <= MinimumArea) continue;
                // A part's dry centroid removes the wet share from its full centroid: centroid
                // (0,3), wet fraction 0.5 and wet centre (0,1) give (0,2.5) / 0.5 = (0,5), and
                // 0.5·1 + 0.5·5 = 3 checks it.
                var offsetLocal = (Rotate(_moments[i] / _areas[i], c, s) - _wetCentres[i]
                    * _wetFractions[i]) / dry;
                // Parts with an envelope take their displaced mass from the gas they hold and the
                // raw density, scaled by the multiplier afterwards; other parts use fixed volume
                // times scaled density.
                double envelope = parts.EnvelopeVolume(i);
                double displaced = envelope > 0.0
                    ? BalloonGas.DisplacedAirMass(envelope, parts.GasMoles(i),
                        RawDensityAt(vessel, atmosphere, offsetLocal),
                        atmosphere.MeanMolarMassKgPerMol) * dry * atmosphere.BuoyancyMultiplier
                    : parts.Volume(i) * dry * DensityAt(vessel, atmosphere, offsetLocal);
                if (displaced <= 0.0) continue;
                displacedMass += displaced;
                massMoment += offsetLocal * displaced;
                // With unlocked joints each part's force is saved, rotated back by the vessel
                // angle into vessel-local axes, without gravity.
                if (vessel.State.UnlockedJointIds.Count > 0)
                    _forces[_forceCount++] = new ArticulatedJointControl.BodyForce(
                            vessel.Blueprint.Parts[i].InstanceId, Rotate(offsetLocal, c, -s),
                            Rotate(up * displaced, c, -s), 0.0);
            }
            return new Result(displacedMass, massMoment);
        }

        /// <summary>
        /// Gravity is applied into a separate array so the saved forces stay unscaled and can be
        /// replayed while the cached Result is reused.
        /// </summary>
        internal void ApplyJointForces(Vessel vessel, double gravity, double dt)
        {
            for (int i = 0; i < _forceCount; i++)
            {
                var force = _forces[i];
                _jointForces[i] = force with { Force = force.Force * gravity };
            }
            if (_forceCount > 0)
                ArticulatedJointControl.StepFromBodyForces(
                    vessel, _jointForces.AsSpan(0, _forceCount), dt);
        }
    }
}
