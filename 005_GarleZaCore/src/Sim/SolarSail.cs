/*
 * Turns light falling on deployed solar sails into force and torque on a vessel, and destroys
 * sails that meet too much air pressure. Evaluate walks a chain of checks: stowed, interstellar,
 * in atmosphere, no flux, shadowed. It then sums a contribution for each exposed sail from the
 * lights that Light has written into per-thread buffers. Accumulate adds that push to the physics
 * totals only when the condition is Sailing, and Measure reports it. AimNoseAngle reuses Light to
 * choose a nose angle that tilts the strongest sail toward a wanted thrust direction. ResolveTear
 * removes one sail per call when dynamic pressure exceeds its tear limit.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class SolarSail
{
    /// <summary>
    /// The reason Evaluate stopped or succeeded; default (None) means no sails or no
    /// blueprint/physics.
    /// </summary>
    public enum Condition
    {
        None,
        Stowed,
        InAir,
        Dark,
        Shadow,
        EdgeOn,
        Sailing
    }

    [System.ThreadStatic]
    private static Maths.Vec2D[]? _lightDirections;

    [System.ThreadStatic]
    private static double[]? _litFlux;

    /// <summary>
    /// Both buffers are replaced together and only ever grow, so _litFlux is set whenever
    /// _lightDirections is. The returned spans are cut to exactly count entries.
    /// </summary>
    private static void LightBuffers(int count, out System.Span<Maths.Vec2D> directions, out System.Span<double> flux)
    {
        if (_lightDirections == null || _lightDirections.Length < count)
        {
            _lightDirections = new Maths.Vec2D[count];
            _litFlux = new double[count];
        }

        directions = _lightDirections.AsSpan(0, count);
        flux = _litFlux!.AsSpan(0, count);
    }

    /// <summary>
    /// Flux is the total unoccluded flux at the vessel; OpenThrustAt1Au is the summed thrust of
    /// exposed sails, reported even when no force results.
    /// </summary>
    public readonly record struct Push(Condition Condition, Maths.Vec2D Force, double Torque, double Flux, double OpenThrustAt1Au);

    private const double TearBurstSpeedMetresPerSecond = 4;   // a shed sail scatters, so don't drag the vessel sideways
    /// <summary>
    /// AimNoseAngle returns null below this speed.
    /// </summary>
    private const double AimMinSpeedMetresPerSecond = 0.5;

    public static bool HasSail(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        return blueprint != null && VesselBlueprintRuntimeInfo.Of(vessel, blueprint).HasSails;
    }

    /// <summary>
    /// Gate for whether sails may drive the vessel. Above time scale 10 only the active vessel
    /// qualifies, and sleeping vessels never do. The fairing check runs last, after flux is known
    /// to be positive.
    /// </summary>
    public static bool Drives(WorldState world, Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null)
            return false;

        var sails = VesselBlueprintRuntimeInfo.Of(vessel, blueprint).Sails;
        if (sails.Length == 0)
            return false;
        if (vessel.Sleeping)
            return false;
        if (world.TimeScale > 10 && vessel.Id != world.ActiveVesselId)
            return false;
        if (!AnyOpen(vessel.State, sails))
            return false;
        if (world.Galaxy.IsInterstellar(vessel.Id) || InAir(vessel))
            return false;

        if (!(ElectricSource.SolarFluxFraction(vessel, world) > 0))
            return false;

        return OpenUnshrouded(blueprint, vessel.State, sails);
    }

    internal static void Accumulate(
        WorldState world,
        Vessel vessel,
        Maths.Vec2D centreOfMassBodyLocal,
        ref Maths.Vec2D totalForce,
        ref double totalTorque)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null || VesselBlueprintRuntimeInfo.Of(blueprint).Sails.Length == 0)
            return;

        var push = Evaluate(world, vessel, centreOfMassBodyLocal);
        if (push.Condition != Condition.Sailing)
            return;

        totalForce += push.Force;
        totalTorque += push.Torque;
    }

    /// <summary>
    /// Default push (None) when there is no blueprint or physics, so callers can always read the
    /// result.
    /// </summary>
    public static Push Measure(WorldState world, Vessel vessel)
    {
        if (vessel.Blueprint == null || vessel.Physics == null)
            return default;

        return Evaluate(world, vessel, VesselCollisionGeometry.CentreOfMassBodyLocal(vessel));
    }

    private static Push Evaluate(WorldState world, Vessel vessel, Maths.Vec2D centreOfMassBodyLocal)
    {
        var blueprint = vessel.Blueprint!;
        var runtime = VesselBlueprintRuntimeInfo.Of(blueprint);
        var sails = runtime.Sails;
        if (sails.Length == 0)
            return default;

        var state = vessel.State;
        if (!AnyOpen(state, sails))
            return new Push(Condition.Stowed, Maths.Vec2D.Zero, 0, 0, 0);

        var enclosed = runtime.HasFairings ? PosedEnclosure.EnclosingFairingIds(blueprint, state) : null;
        double openThrust = 0;
        // Sum over sails of thrust times exposure; zero means every sail is furled or sealed
        // inside a fairing.
        for (int j = 0; j < sails.Length; j++)
            openThrust += sails[j].ThrustAt1Au * Exposure(state, in sails[j], enclosed);
        if (!(openThrust > 0))
            return new Push(Condition.Stowed, Maths.Vec2D.Zero, 0, 0, 0);

        if (world.Galaxy.IsInterstellar(vessel.Id))
            return new Push(Condition.Dark, Maths.Vec2D.Zero, 0, 0, openThrust);
        if (InAir(vessel))
            return new Push(Condition.InAir, Maths.Vec2D.Zero, 0, 0, openThrust);

        LightBuffers(world.SolarSystem.LightSources.Count, out var lightDirection, out var litFlux);
        int count = Light(world, vessel, lightDirection, litFlux, out var flux, out _);
        if (!(flux > 0))
            return new Push(Condition.Dark, Maths.Vec2D.Zero, 0, flux, openThrust);

        double sunlight = 0;
        // Occluded flux total: when flux is positive but every light is hidden, the condition is
        // Shadow rather than Dark.
        for (int s = 0; s < count; s++)
            sunlight += litFlux[s];
        if (!(sunlight > 0))
            return new Push(Condition.Shadow, Maths.Vec2D.Zero, 0, flux, openThrust);

        var posed = VesselPoseSnapshot.For(vessel);

        Maths.Vec2D force = Maths.Vec2D.Zero;
        double torque = 0;
        for (int i = 0; i < sails.Length; i++)
        {
            var sail = sails[i];
            double thrust = sail.ThrustAt1Au * Exposure(state, in sail, enclosed);
            if (!(thrust > 0))
                continue;

            var (centre, axis) = posed.TransformBodyPose(sail.Part.InstanceId, sail.RestCentreBodyLocal, sail.RestAxisBody);
            var worldAxis = VesselCollisionGeometry.BodyLocalToWorld(axis, state.Angle);

            double factor = 0;
            for (int s = 0; s < count; s++)
            {
                // lightDirection points from the light toward the vessel. Multiplying by cos·|cos|
                // keeps the sign but scales with cos², so cos 0.5 gives 0.25 and cos −0.5 gives
                // −0.25. A sail seen edge-on contributes nothing.
                double cosIncidence = worldAxis.Dot(lightDirection[s]);
                if (System.Math.Abs(cosIncidence) < 1e-12)
                    continue;
                factor += litFlux[s] * cosIncidence * System.Math.Abs(cosIncidence);
            }

            var contribution = worldAxis * (thrust * factor);
            force += contribution;
            // Torque is the world-space lever arm from centre of mass to the sail's posed centre,
            // crossed with its force.
            torque += VesselCollisionGeometry.BodyLocalToWorld(centre - centreOfMassBodyLocal, state.Angle).Cross(contribution);
        }

        // EdgeOn covers sails that are lit but produce exactly zero force and torque.
        bool sailing = force.LengthSquared > 0 || torque != 0;
        return new Push(sailing ? Condition.Sailing : Condition.EdgeOn, force, torque, flux, openThrust);
    }

    private static int Light(
        WorldState world,
        Vessel vessel,
        System.Span<Maths.Vec2D> lightDirection,
        System.Span<double> litFlux,
        out double flux,
        out int brightest)
    {
        flux = 0;
        brightest = -1;
        var lights = world.SolarSystem.LightSources;
        // Never writes past the buffers, even if the light list grows after they were sized.
        int count = System.Math.Min(lights.Count, lightDirection.Length);
        if (count == 0)
            return 0;

        var orbited = vessel.PrimaryBody;
        var vesselState = vessel.State;
        double time = world.EvalTime;
        var motion = world.BodyMotion;
        // Absolute vessel position: the orbited body's position plus the vessel's position
        // relative to it.
        var vesselPosition = orbited.PositionAtTime(time, motion) + vesselState.Position;
        // When distance equals 1.495978707e11 × LengthScale, the factor below is 1 and bodyFlux
        // equals Luminosity; at twice that distance it is a quarter.
        double metresPerSimUnit = 1.495978707e11 * world.SolarSystem.LengthScale;
        var neighbourhood = RadiationNeighbourhood.Of(orbited, world.SolarSystem.Bodies);

        double brightestFlux = 0;
        for (int i = 0; i < count; i++)
        {
            var body = lights[i];
            lightDirection[i] = Maths.Vec2D.Zero;
            litFlux[i] = 0;
            // For the orbited body the vector comes straight from the relative position instead of
            // subtracting two absolute positions.
            var toBody = ReferenceEquals(body, orbited)
                ? -vesselState.Position
                : body.PositionAtTime(time, motion) - vesselPosition;

            double distance = toBody.Length;
            if (!(distance > 0))
                continue;

            // Inverse square from the body's surface: 1/max(d, R)^2. Measuring from the centre would
            // let the flux diverge as the vessel closes in, exactly where realism wants it to saturate.
            double surfaceFactor = metresPerSimUnit / System.Math.Max(distance, body.Radius);
            double bodyFlux = body.Luminosity * surfaceFactor * surfaceFactor;
            if (!(bodyFlux > 0))
                continue;

            flux += bodyFlux;
            if (bodyFlux > brightestFlux)
            {
                brightestFlux = bodyFlux;
                brightest = i;
            }

            lightDirection[i] = toBody * (-1.0 / distance);

            // Starlight reaches the spacecraft only where this star is actually in view: trace each
            // nearer body of the neighbourhood along the ray to it and keep the least of those discs.
            double visible = 1;
            // Occlusion is traced only while the vessel is outside the light's radius; inside it
            // visibility stays 1.
            if (distance > body.Radius)
            {
                for (int n = 0; n < neighbourhood.Count && visible > 0; n++)
                {
                    var blocker = neighbourhood[n];
                    if (ReferenceEquals(blocker, body) || blocker.IsBarycenter)
                        continue;

                    var toBlocker = ReferenceEquals(blocker, orbited)
                        ? -vesselState.Position
                        : blocker.PositionAtTime(time, motion) - vesselPosition;
                    double blockerDistance = toBlocker.Length;
                    double along = toBlocker.Dot(toBody);
                    // A blocker is skipped if it is no nearer than the light, sits at zero
                    // distance, or lies behind the vessel. The last argument passed on is the
                    // cosine of the angle between the blocker and light directions.
                    if (blockerDistance >= distance || blockerDistance <= 0 || along <= 0)
                        continue;

                    visible = System.Math.Min(visible, PlanetaryEnvironment.VisibleStellarDisc(
                        body.Radius, distance, blocker.Radius, blockerDistance, along / (blockerDistance * distance)));
                }
            }

            litFlux[i] = bodyFlux * visible;
        }

        return count;
    }

    /// <summary>
    /// Returns a wrapped nose angle, or null with no sails, in interstellar space, below the
    /// minimum speed, or with no lit source. Only the brightest light is considered.
    /// </summary>
    public static double? AimNoseAngle(
        WorldState world,
        Vessel vessel,
        Maths.Vec2D velocity,
        bool brake,
        double referenceHint,
        double noseOffset)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null || vessel.Physics == null)
            return null;

        var sails = VesselBlueprintRuntimeInfo.Of(blueprint).Sails;
        if (sails.Length == 0 || world.Galaxy.IsInterstellar(vessel.Id))
            return null;

        double speed = velocity.Length;
        if (!double.IsFinite(speed) || speed < AimMinSpeedMetresPerSecond)
            return null;

        LightBuffers(world.SolarSystem.LightSources.Count, out var lightDirection, out var litFlux);
        Light(world, vessel, lightDirection, litFlux, out _, out int brightest);
        if (brightest < 0)
            return null;

        var sun = lightDirection[brightest];

        double sunAngle = sun.NoseAngle();
        // Angle of the wanted thrust direction from the sun direction; brake reverses the
        // velocity.
        double toward = Maths.Angles.WrapPi((brake ? -velocity : velocity).NoseAngle() - sunAngle);

        const double FacingMargin = 3.0;
        // At toward = π/2, asin(1/3) ≈ 0.340, so offAxis ≈ 0.5 × (1.571 − 0.340) ≈ 0.616 rad. At
        // toward = 0, offAxis is 0.
        double offAxis = 0.5 * (toward - System.Math.Asin(System.Math.Sin(toward) / FacingMargin));

        double targetAxis = sunAngle + offAxis;

        // The sail with the largest ThrustAt1Au sets the axis; on ties the earlier one is kept.
        int best = 0;
        for (int i = 1; i < sails.Length; i++)
        {
            if (sails[i].ThrustAt1Au > sails[best].ThrustAt1Au)
                best = i;
        }

        var (_, axisBody) = VesselPoseSnapshot.For(vessel)
            .TransformBodyPose(sails[best].Part.InstanceId, sails[best].RestCentreBodyLocal, sails[best].RestAxisBody);

        double targetNose = targetAxis - axisBody.NoseAngle() + noseOffset;
        // Adding π keeps the nose within 90° of referenceHint. The push does not change, because
        // both the axis and its cos·|cos| factor change sign.
        if (System.Math.Abs(Maths.Angles.WrapPi(targetNose - referenceHint)) > System.Math.PI / 2)
            targetNose += System.Math.PI;

        return Maths.Angles.WrapPi(targetNose);
    }

    /// <summary>
    /// Dynamic pressure ½ρv²: density 1.2 at 10 m/s gives 60 Pa. The first breakable, exposed sail
    /// over its TearPressurePa is destroyed and its id returned. Pinned vessels and bodies without
    /// atmosphere are skipped.
    /// </summary>
    public static string? ResolveTear(WorldState world, Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null || vessel.Pinned)
            return null;

        var sails = VesselBlueprintRuntimeInfo.Of(vessel, blueprint).Sails;
        if (sails.Length == 0)
            return null;

        var state = vessel.State;
        if (!AnyOpen(state, sails))
            return null;

        var primaryBody = vessel.PrimaryBody;
        var atmosphere = primaryBody.Atmosphere;
        if (atmosphere == null)
            return null;

        double altitude = PoweredFlightIntegrator.AtmosphereAltitude(vessel);
        if (altitude >= atmosphere.TopAltitude)
            return null;

        double pressure = 0.5 * atmosphere.DensityAtAltitude(altitude) * state.Velocity.LengthSquared;

        var enclosed = VesselBlueprintRuntimeInfo.Of(vessel, blueprint).HasFairings ? PosedEnclosure.EnclosingFairingIds(blueprint, state) : null;
        for (int i = 0; i < sails.Length; i++)
        {
            var sail = sails[i];
            if (sail.Part.Unbreakable || !(pressure > sail.Def.Sail!.TearPressurePa))
                continue;

            bool shielded = !(Exposure(state, in sail, enclosed) > 0);
            if (shielded)
                continue;

            // Kicked off nearly in place, so it scatters rather than drags along with the hull.
            vessel.Sleeping = false;
            EngineAirFailureResolver.DestroyPart(
                world,
                vessel,
                sail.Part,
                sail.Def,
                new SailTornByAir { BodyName = vessel.PrimaryBody.DisplayName },
                Loc.Mark("sail torn away"),
                TearBurstSpeedMetresPerSecond);
            return sail.Part.InstanceId;
        }

        return null;
    }

    /// <summary>
    /// False for bodies whose atmosphere top is zero or below.
    /// </summary>
    public static bool InAir(Vessel vessel)
    {
        double topAltitude = vessel.PrimaryBody.AtmosphereTopAltitude;
        return topAltitude > 0 && PoweredFlightIntegrator.AtmosphereAltitude(vessel) < topAltitude;
    }

    public static bool HasOpenSail(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        return blueprint != null && AnyOpen(vessel.State, VesselBlueprintRuntimeInfo.Of(vessel, blueprint).Sails);
    }

    private static bool AnyOpen(VesselState state, VesselBlueprintRuntimeInfo.SailUnit[] sails)
    {
        for (int i = 0; i < sails.Length; i++)
        {
            if (DeployedAreaFraction(state, sails[i].Def, sails[i].Part.InstanceId) > 0)
                return true;
        }
        return false;
    }

    private static bool OpenUnshrouded(
        GridBlueprint blueprint,
        VesselState state,
        VesselBlueprintRuntimeInfo.SailUnit[] sails)
    {
        // With no fairings every sail is unshrouded; this returns true without checking
        // deployment, which Drives has already done.
        if (!VesselBlueprintRuntimeInfo.Of(blueprint).HasFairings)
            return true;

        var enclosed = PosedEnclosure.EnclosingFairingIds(blueprint, state);
        for (int i = 0; i < sails.Length; i++)
        {
            if (Exposure(state, in sails[i], enclosed) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Zero when the sail sits inside a fairing whose wall is sealed; otherwise its deployed area
    /// fraction.
    /// </summary>
    private static double Exposure(
        VesselState state,
        in VesselBlueprintRuntimeInfo.SailUnit sail,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? enclosed)
    {
        string partId = sail.Part.InstanceId;
        if (enclosed != null && enclosed.TryGetValue(partId, out var enclosingFairing) && FairingSeal.IsWallSealed(state, enclosingFairing))
            return 0;

        return DeployedAreaFraction(state, sail.Def, partId);
    }

    /// <summary>
    /// Parts with no deploy motion count as fully open. Otherwise the clamped continuous fraction
    /// is used, falling back to the deployed flag. The fraction is squared, so half extension gives
    /// 0.25 area.
    /// </summary>
    private static double DeployedAreaFraction(VesselState state, PartDef def, string id)
    {
        var deploy = def.Deploy;
        if (deploy is not { HasMotion: true })
            return 1;

        double fraction = state.DeployableFraction.TryGetValue(id, out double f)
            ? System.Math.Clamp(f, 0.0, 1.0)
            : state.DeployedDeployableIds.Contains(id) ? 1.0 : 0.0;
        return fraction * fraction;
    }
}
