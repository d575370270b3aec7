using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>A pulse in flight: the part that fired it, where it is, how fast it moves, how old it is
/// and how long it may live.</summary>
public readonly record struct WeaponShot
{
    public required string PartId { get; init; }
    public required PreciseVec2 Position { get; init; }
    public required Vec2D Velocity { get; init; }
    public required double Age { get; init; }
    public required double Life { get; init; }
}

/// <summary>
/// Every armed vessel's lasers, once per fixed step.
///
/// A live <b>beam</b> is instantaneous: aim, first target along the line, apply.
///
/// A <b>projectile</b> is <b>swept</b>: it advances in straight segments and is tested against the
/// terrain and the hulls along each one of them.
/// </summary>
public static class WeaponResolver
{
    /// <summary>
    /// Scratch list reused every tick to avoid allocating, one per thread so ticks running on
    /// different threads never share it.
    /// </summary>
    [ThreadStatic] private static List<PendingHit>? _hits;

    private readonly record struct PendingHit(
        Vessel Target,
        string PartId,
        Vec2D Point,
        string AttackerName,
        bool Beam,
        bool DestroysParts);

    /// <summary>
    /// Advances every pulse, resolves every beam, then spends the hits. Called once per fixed
    /// step after the vessels have moved and the terrain has been reshaped.
    /// </summary>
    public static void Tick(WorldState world, double dt)
    {
        // Written as !(dt > 0) so a NaN step is rejected along with zero and negative ones.
        if (!(dt > 0)) { return; }
        double now = world.SimTime;
        List<PendingHit> hits = _hits ??= [];
        hits.Clear();

        // Read once per tick. It gates only new beams and new launches; pulses already in flight
        // are advanced either way.
        bool allowed = DamageAllowed(world);

        WorldVesselCollection vessels = world.Vessels;
        for (int v = 0; v < vessels.Count; v++)
        {
            Vessel vessel = vessels[v];
            VesselState state = vessel.State;

            // Existing pulses advance before this vessel launches new ones, so a pulse launched
            // below is swept only by its own age and not again by dt in the same step.
            if (state.WeaponShots.Count > 0) { AdvanceShots(world, vessel, dt, hits); }

            if (state.WeaponStartedAt.Count == 0) { continue; }
            GridBlueprint? bp = vessel.Blueprint;
            if (bp is null) { continue; }

            // A spacewalker's weapon is his sidearm: only its spent shots are retired here.
            if (state.Astronaut is not null) { EvaSidearm.RetireSpent(vessel, now); continue; }

            IReadOnlyList<VesselBlueprintRuntimeInfo.LaserUnit> lasers = VesselBlueprintRuntimeInfo.Of(bp).Lasers;
            for (int i = 0; i < lasers.Count; i++)
            {
                VesselBlueprintRuntimeInfo.LaserUnit unit = lasers[i];
                if (!state.WeaponStartedAt.TryGetValue(unit.InstanceId, out double started)) { continue; }
                LaserSpec spec = unit.Spec;

                if (spec.Mode == LaserMode.Beam)
                {
                    // elapsed is negative for a start time still in the future, which Phase
                    // reports as Idle.
                    WeaponTiming.BeamPhase phase = WeaponTiming.Phase(spec, now - started, out _);
                    // Charged, fired and cooled: the shot is over.
                    if (phase == WeaponTiming.BeamPhase.Idle && now >= started)
                    {
                        state.WeaponStartedAt.Remove(unit.InstanceId);
                        continue;
                    }
                    if (phase == WeaponTiming.BeamPhase.Firing && allowed)
                    {
                        FireBeam(world, vessel, unit, hits);
                    }
                }
                else
                {
                    // One pulse per shot, launched in the step whose interval holds its start time.
                    double period = 1d / spec.ShotsPerSecond;
                    // The pulse's age is how far into the step it was released: dt = 0.02, now =
                    // 10.00, started = 9.99 gives age 0.01.
                    if (allowed && started >= now - dt && now >= started)
                    {
                        LaunchPulse(world, vessel, unit, now - started, hits);
                    }
                    // The entry is held for one full period and then dropped. A start time later
                    // than now is dropped as well.
                    if (now - started >= period || now < started) { state.WeaponStartedAt.Remove(unit.InstanceId); }
                }
            }
        }

        // Hits are spent only after every vessel has fired, so a part taken off this step cannot
        // change what a later shooter aims at or strikes.
        for (int h = 0; h < hits.Count; h++)
        {
            PendingHit hit = hits[h];
            // Targets were recorded by reference during the sweep. One no longer in the world is
            // skipped.
            if (!world.ContainsVessel(hit.Target)) { continue; }
            if (hit.Target.Kind == VesselKind.Astronaut && hit.Target.State.Astronaut is { } eva)
            {
                // A shot kills a spacewalker outright.
                if (eva.IsDead) { continue; }
                OxygenResolver.Kill(world, hit.Target, "shot");
                continue;
            }
            // Only a weapon that destroys parts takes one off, and never off an indestructible
            // vessel or an unbreakable part.
            if (!hit.DestroysParts || world.IndestructibleFor(hit.Target)) { continue; }
            GridPart? part = hit.Target.Blueprint?.ByInstanceId(hit.PartId);
            // A part id that no longer resolves on the target's blueprint deals nothing.
            if (part is null || part.Unbreakable) { continue; }
            DestroyPart(world, hit.Target, hit.PartId, hit.Point, hit.AttackerName, hit.Beam);
        }
        // Cleared again so the per-thread list holds no vessel references between ticks.
        hits.Clear();
    }

    /// <summary>Whether damage is in the rules at all — the sandbox never deals it.</summary>
    public static bool DamageAllowed(WorldState world) =>
        WorldEditPolicy.AllowsPermanentEdits(world)
        && (!world.SharedWorld || world.SharedRules.AllowBombs);

    /// <summary>Where a laser's muzzle is in the world, its firing direction, and the ship's
    /// velocity there — the velocity is what the shot must inherit, or a laser off a moving ship
    /// never lands where it was pointed.</summary>
    public static (Vec2D Point, Vec2D Direction, Vec2D Velocity) Muzzle(
        Vessel vessel, VesselBlueprintRuntimeInfo.LaserUnit unit)
    {
        LocalFrame frame = LocalFrame.World;
        return Muzzle(in frame, vessel, unit);
    }

    internal static (Vec2D Point, Vec2D Direction, Vec2D Velocity) Muzzle(
        in LocalFrame frame,
        Vessel vessel,
        VesselBlueprintRuntimeInfo.LaserUnit unit)
    {
        // With articulation the muzzle and its direction follow the moved part, not the rest pose.
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        (Vec2D muzzle, Vec2D forward) =
            pose.HasArticulation
                ? pose.TransformBodyPose(unit.InstanceId, unit.MuzzleRestBodyLocal, unit.DirectionRestBodyLocal)
                : (unit.MuzzleRestBodyLocal, unit.DirectionRestBodyLocal);

        double angle = vessel.State.Angle;
        Vec2D r = VesselCollisionGeometry.BodyLocalToWorld(muzzle, angle);
        Vec2D dir = VesselCollisionGeometry.BodyLocalToWorld(forward, angle);
        double length = dir.Length;
        // A degenerate direction falls back to (0, -1) rather than dividing by zero.
        dir = length > 1e-12 ? dir / length : new Vec2D(0, -1);

        double w = vessel.State.AngularVelocity;
        // The muzzle moves with the hull plus the spin at its arm r from the vessel position.
        Vec2D velocity = vessel.State.Velocity + Vec2D.SpinVelocity(w, r);
        return (frame.Position(vessel.State) + r, dir, velocity);
    }

    /// <summary>
    /// A pulse that has come out of the muzzle. It was released <c>age</c> seconds ago, so it
    /// starts from where the muzzle was then and is swept forward by that age at once.
    /// </summary>
    private static void LaunchPulse(WorldState world, Vessel vessel, VesselBlueprintRuntimeInfo.LaserUnit unit,
        double age, List<PendingHit> hits)
    {
        LaserSpec spec = unit.Spec;

        // The muzzle's current pose, stepped back along its own motion to the release instant.
        LocalFrame frame = LocalFrame.Around(vessel.State);
        (Vec2D muzzle, var direction, Vec2D muzzleVelocity) = Muzzle(in frame, vessel, unit);
        // Linear step-back that ignores rotation during the age: muzzle velocity (100, 0) and age
        // 0.01 put the origin 1 m behind the muzzle.
        Vec2D origin = muzzle - muzzleVelocity * age;
        Vec2D velocity = muzzleVelocity + direction * spec.MuzzleSpeedMetresPerSecond;
        // Life is range over muzzle speed, ignoring inherited velocity: 1200 m at 600 m/s lives 2
        // s.
        double life = spec.RangeMetres / spec.MuzzleSpeedMetresPerSecond;

        double mu = WeaponBallistics.MuFor(world, vessel);
        var shot = new WeaponShot
        {
            PartId = unit.InstanceId,
            Position = frame.ToPrecise(origin),
            Velocity = velocity,
            Age = 0,
            Life = life
        };

        // Kept on the shot list only if it is still in flight once this step has been swept.
        if (Sweep(world, vessel, ref shot, age, mu, hits))
        {
            vessel.State.WeaponShots.Add(shot);
        }
    }

    /// <summary>
    /// Advances every pulse by one fixed step, swept. A pulse that hits something or reaches the
    /// end of its life is removed.
    /// </summary>
    private static void AdvanceShots(WorldState world, Vessel vessel, double dt, List<PendingHit> hits)
    {
        List<WeaponShot> shots = vessel.State.WeaponShots;
        double mu = WeaponBallistics.MuFor(world, vessel);

        // Walks backwards so RemoveAt does not skip the next shot.
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            WeaponShot shot = shots[i];
            if (Sweep(world, vessel, ref shot, dt, mu, hits)) { shots[i] = shot; continue; }
            shots.RemoveAt(i);
        }
    }

    /// <summary>
    /// Moves a shot through the straight segments <see cref="WeaponBallistics.Step"/> produces,
    /// testing each one; a shot that reaches the terrain or a hull is spent there. Returns whether
    /// the shot is still in flight.
    /// </summary>
    private static bool Sweep(WorldState world, Vessel shooter, ref WeaponShot shot, double dt, double mu,
        List<PendingHit> hits)
    {
        // Never sweeps past the end of life: Life 2, Age 1.99, dt 0.02 sweeps 0.01.
        double left = Math.Min(dt, shot.Life - shot.Age);
        if (left <= 0) { return shot.Age < shot.Life; }

        CelestialBody primary = shooter.PrimaryBody;
        // Positions are kept local to the shot's own precise position so doubles keep their
        // precision far from the origin.
        var frame = LocalFrame.Around(shot.Position);
        Vec2D shooterLocal = frame.ToLocal(Vec2D.Zero);
        Vec2D position = frame.Position(shot.Position);

        while (left > 0)
        {
            // Segments of at most 0.25 s approximate the curved path with chords: 0.6 s becomes
            // 0.25, 0.25 and 0.1.
            double segment = Math.Min(left, 0.25);
            (Vec2D next, Vec2D velocity) =
                WeaponBallistics.Step(position, shot.Velocity, segment, mu, primary, shooterLocal);

            // A terrain hit also spends the shot but records no pending hit, since it carries no
            // vessel and part.
            if (WeaponRaycast.First(world, primary, in frame, position, next, shooter, out WeaponRaycast.Hit hit, segment))
            {
                if (hit.Vessel is { } target && hit.PartId is { } part)
                {
                    hits.Add(new PendingHit(
                        target,
                        part,
                        frame.ToWorld(hit.Point),
                        shooter.Name,
                        false,
                        DestroysParts(shooter, shot.PartId)));
                }
                return false;
            }

            position = next;
            shot = shot with { Position = frame.ToPrecise(next), Velocity = velocity, Age = shot.Age + segment };
            left -= segment;
        }

        return shot.Age < shot.Life;
    }

    /// <summary>
    /// One instantaneous beam, fired this substep: aim from wherever the muzzle is now, straight
    /// down the line, first thing wins.
    /// </summary>
    private static void FireBeam(WorldState world, Vessel vessel, VesselBlueprintRuntimeInfo.LaserUnit unit,
        List<PendingHit> hits)
    {
        // The beam always leaves from where the part is now.
        var frame = LocalFrame.Around(vessel.State);
        (Vec2D start, Vec2D direction, _) = Muzzle(in frame, vessel, unit);
        // A beam reaches its full range at once, with no travel time.
        Vec2D end = start + direction * unit.Spec.RangeMetres;

        if (WeaponRaycast.First(world, vessel.PrimaryBody, in frame, start, end, vessel, out WeaponRaycast.Hit hit, 0)
            && hit.Vessel is { } target
            && hit.PartId is { } part)
        {
            hits.Add(new PendingHit(
                target,
                part,
                frame.ToWorld(hit.Point),
                vessel.Name,
                true,
                unit.Armed));
        }
    }

    /// <summary>Whether the firing part has weapon damage on.</summary>
    private static bool DestroysParts(Vessel shooter, string weaponPartId)
    {
        GridPart? weapon = shooter.Blueprint?.ByInstanceId(weaponPartId);
        return weapon is not null && weapon.WeaponDamage;
    }

    /// <summary>
    /// Takes a part off a vessel: an event, the removal itself, the crew lost with it, and the
    /// change of kind or the lost signal when the vessel can no longer be commanded.
    /// </summary>
    private static void DestroyPart(WorldState world, Vessel vessel, string partId, Vec2D point,
        string attackerName, bool beam)
    {
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint);
        // Crew seats are counted before the removal, so signal loss is reported only for vessels
        // that had seats.
        int crewBefore = 0;
        for (int i = 0; i < info.Parts.Count; i++)
        {
            if (info.Parts[i].Def.Category is PartCategory.Command or PartCategory.Habitation) { crewBefore++; }
        }

        // Active state and crew are read before the part is removed, while they still describe the
        // vessel that was hit.
        bool wasActive = world.ActiveVesselId == vessel.Id;
        vessel.State.CrewByPart.TryGetValue(partId, out IReadOnlyList<CrewMember>? crew);
        world.SimEvents.Add(new PartShotEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = partId,
            BodyId = vessel.PrimaryBody.Id,
            WorldPosition = point,
            Beam = beam,
            WasActive = wasActive
        });
        PartDestructionResolver.Remove(world, vessel, partId, WorldIncidentKind.Destroyed, "sh");
        CrewCasualties.Announce(world, vessel.Id, crew, Loc.Mark("cabin destroyed"), wasActive);

        VesselRuntimeState.RemovePart(vessel.State, partId);

        // Without a command pod and without crew aboard, what is left is debris.
        if (!PartDestructionResolver.HasCommandPod(vessel.Blueprint) && !VesselKindPolicy.HasCrewAboard(vessel))
        {
            vessel.Kind = VesselKind.Debris;
        }

        // A vessel without crew seats never raises signal loss, however it ends up.
        if (crewBefore > 0 && !VesselKindPolicy.IsControllable(vessel))
        {
            // The vessel can no longer be commanded: that is losing the signal, shot down.
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = wasActive,
                Cause = new ShotDown { AttackerName = attackerName }
            });
        }
    }
}
