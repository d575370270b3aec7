using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>member-by-member structural failure with natural geometry: when a vessel's structure
/// gives way, the surviving members fly on as separate objects — each a vessel of its own, carrying
/// its share of the mass and the geometry it had (per-part offsets, rotations and control flags
/// fold into its blueprint), keeping its crew, its share of the consumables and the body-frame
/// kinematics of the instant. The original vacates; the player's abandon-to-takeover choice fans out
/// — player control settles on the pod, else the most powerful fragment, and the silence events let
/// the walk stand down. a vessel falling under legacy vessel-shatter tags: each of its parts breaks
/// out — the pod alone in a world where pods sustain (signal is gone with it, every other part
/// becomes debris); every part of a pod-less one.</summary>
public static class BreakupResolver
{
    public const double DefaultBreakupSpeedThreshold = 8;

    /// <summary>Truthful signal-loss is already catastrophic disintegration, independent of Terrain Damage.</summary>
    public const double SignalLossSpeedThreshold = 20;
    public const double MaxFragmentSpinRadPerSec = 3.0;

    /// <summary>Tear <paramref name="source"/> fully into fragments. <paramref name="causeOverride"/>
    /// labels the one signal-loss event when the vessel's own wreck atmospheric re-entry has no
    /// ImpactWithBody label to copy: the HUD suppression is identical, but COMM continues through
    /// the ordinary layer-soup degradation without a surface-only strike exemption.
    /// <paramref name="postImpactVelocity"/> / <paramref name="postImpactAngularVelocity"/> — the
    /// resolved rattle ticks already settled on the source — spawn the fragments into that motion
    /// instead of the centroid-attached rigid body: outward flight off the ground instead of riding
    /// the rattle's settled kinematics. <paramref name="separateFragmentsFromSurface"/> also enforces
    /// one-metre live separation at spawn only — not at rail attach, panel detach, or arbitrary
    /// future ticks, and never during orbital box rail settle.
    /// <paramref name="signalLost"/> gates the "signal lost" alert, because loss of signal is a
    /// HARDWARE state: a pod on the surface is still fully manned and crew-operated, it merely
    /// has no backhaul — the caller clears it for that degraded softland.
    /// <paramref name="intentional"/> marks a player/crew scuttle's single loss-of-signal event shallow.</summary>
    public static List<DebrisRecord> Shatter(WorldState world, Vessel source,
        SignalLossCause? causeOverride = null, bool signalLost = true,
        Vec2D? postImpactVelocity = null, double? postImpactAngularVelocity = null,
        bool separateFragmentsFromSurface = false,
        double impactSpeed = 0.0,
        Vec2D? impactSurfaceNormal = null,
        Vec2D? impactPoint = null,
        bool intentional = false,
        bool pinExplosionToImpactPoint = false,
        bool fuelBlastFromImpact = false)
    {
        var records = new List<DebrisRecord>();
        var bp = source.Blueprint;
        // A sleeping vessel or a blueprint with fewer than two parts is left exactly as it is:
        // nothing is spawned, no event is raised and the source is not removed.
        if (bp == null || bp.Parts.Count < 2 || source.Sleeping)
        {                                     // nothing to tear / resting on rails — no live geometry to breather on
            return records;
        }

        bool interstellar = world.Galaxy.IsInterstellar(source.Id);
        Vec2D centre = interstellar ? source.State.Position : ClampedSurfacePosition(source);
        // The high-precision position is reused only when the surface clamp did not move the
        // centre. Otherwise it is rebuilt from the clamped double-precision point.
        PreciseVec2 centrePrecise = centre.Equals(source.State.Position)
            ? source.State.PrecisePosition
            : PreciseVec2.From(centre);
        bool commandPod = HasCommandPod(bp);
        Vec2D impactWorld = impactPoint ?? source.State.Position;
        Vec2D impactLocalFromCentre = impactWorld - source.State.Position;
        // Rigid-body point velocity is v + ω × r. For example, with ω = 2 rad/s and r = (3, 0),
        // the point gains (0, 6) on top of the hull velocity.
        Vec2D impactVelocity = source.State.Velocity
                                + new Vec2D(-impactLocalFromCentre.Y,
                                    impactLocalFromCentre.X) * source.State.AngularVelocity;
        Vec2D baseVelocity = postImpactVelocity ?? source.State.Velocity;
        // A supplied post-impact spin passes through unclamped; only the source's own spin is
        // limited to ±3 rad/s. For example, 5 rad/s becomes 3 and -7 becomes -3.
        double baseSpin = postImpactAngularVelocity
                          ?? Math.Clamp(source.State.AngularVelocity,
                              -MaxFragmentSpinRadPerSec,
                              MaxFragmentSpinRadPerSec);
        double sinA = Math.Sin(source.State.Angle);
        double cosA = Math.Cos(source.State.Angle);
        // What the pad/scene BodyPosePlan derived from the parts at rest — the convention the
        // fragments must match to live where they stood. Resolver-independent: a lumped hull member
        // breaks out on this same glass as its authored geometry, and fold mimicry can never diverge.
        VesselPoseSnapshot vessel = VesselPoseSnapshot.For(source);
        TankExplosionImpulse.Blast blast = fuelBlastFromImpact
            ? TankExplosionImpulse.MeasureImpact(source, vessel,
                impactPointWorld: impactWorld, impactSpeed: impactSpeed,
                sourceWorldPosition: centre)
            : TankExplosionImpulse.Measure(source, bp.Parts, vessel,
                sourceWorldPosition: centre);
        VesselExplosionSoundKind explosionSound = VesselExplosionSoundClassifier.ForTankBlast(
            source, blast, impactWorld, world.EvalTime);
        int spawned = 0;
        string namePrefix = DerivedVesselId.Stem(source.Id);
        bool podClaimedSignal = false;
        // Explosion debris retention refines terrain damage: it keeps a deterministic fraction of
        // non-essential member fragments, without adding random numbers to sim state.
        double keep = DebrisRetention.KeepFraction(world, source);
        // A gentle surface belly-scrape is not an explosion. When terrain damage has softened an
        // otherwise command-podded fragment into ordinary parts, keep the rigid vessel intact until
        // it reaches the solid-crash guard. Midair, low-damage, and explosion-derived breakups keep
        // the member-fragment safety path.
        string? breakSurfaceScrapeIntoFragments = !commandPod
                                                  && keep < 1.0
                                                  && world.IsFlown(source)
                                                  ? FirstShatteringPartId(bp)
                                                  : null;
        int debrisSuppressed = 0;

        foreach (var member in bp.Parts)
        {
            var def = PartCatalog.Resolve(member);
            // Unresolved and breakable Recovery members are dropped without counting toward
            // debrisSuppressed, so ShatteredPartCount leaves them out.
            if (def == null
                || (def.Category == PartCategory.Recovery
                    && !member.Unbreakable))
            {
                continue;                         // security/stabilization gear is not salvage debris
            }
            // A keep fraction of 1 never suppresses anything. Unbreakable, Command, crewed and
            // scrape-exempt members always spawn; the rest survive only if DebrisRetention keeps
            // them for this source and part id.
            if (keep < 1.0 && !member.Unbreakable && def.Category != PartCategory.Command
                          && member.InstanceId != breakSurfaceScrapeIntoFragments
                          && !HasCrew(source.State, member.InstanceId)
                          && !DebrisRetention.Keeps(keep, source.Id, member.InstanceId))
            {
                debrisSuppressed++;
                continue;
            }
            Vec2D local = vessel.TransformBodyPoint(member.InstanceId,
                VesselPoseSnapshot.RestPartCentreBodyLocal(source, member, def)); // the member's local centre after its chunk fold
            // This rotates the body-local offset by the hull angle. At 90°, a local (1, 0) lands
            // at world offset (0, 1).
            double wx = local.X * cosA - local.Y * sinA;
            double wy = local.X * sinA + local.Y * cosA;
            var position = new Vec2D(centre.X + wx, centre.Y + wy); // around the translated body, at the rest pitch
            Vec2D fragmentPosition = position;
            if (separateFragmentsFromSurface
                && !interstellar)
            {
                var (worldWidth, worldHeight) = PartOrientation.EffectiveMetres(def, member);
                position = SeparateFragmentFromSurface(source.PrimaryBody, position,
                    worldWidth, worldHeight, cosA, sinA);
            }
            // a lever's pure tangential velocity — signed by spin so every split end breaks outward;
            // the offset survives the centroid recompute because the fragment's own centroid is at
            // its spawn position and origin + local = the member's actual body-frame position
            var leverVelocity = new Vec2D(-baseSpin * wy, baseSpin * wx);
            var fragment = new GridPart(member)        // cumulative buoyancy survives to fragment
            {
                GridX = 0,
                GridY = 0,
                FrameId = null,
                DeployedAtSpawn = source.State.DeployedDeployableIds.Contains(member.InstanceId),
                CabinLightsOn = false,                    // a fragment's cabin is its own (unpowered) thing
                WheelEnabled = !source.State.DisabledWheelIds.Contains(member.InstanceId),
                GeneratorOff = source.State.GeneratorOffIds.Contains(member.InstanceId),
                ControlSurfaceEnabled = !source.State.DisabledControlSurfaceIds.Contains(member.InstanceId),
                WheelStrutLost = def.Wheel != null, // the leg's own bracket position, broken off with it
            };
            var fragmentBlueprint = new GridBlueprint
            {
                Name = $"{bp.Name}-d{member.InstanceId}",
                Parts = [fragment],
            };
            var fragmentState = new VesselState
            {
                PrecisePosition = fragmentPosition.Equals(position)
                    ? centrePrecise + new Vec2D(wx, wy)
                    : PreciseVec2.From(position),
                // the shared live velocity and spin, plus this fragment's own lever off the hull's
                // spin so end fragments fly clear of it and downrange objects tumble faster than
                // ones near the roll axis, plus the member's own chunk slide along its pitch
                Velocity = baseVelocity + leverVelocity,
                Angle = source.State.Angle + vessel.ChunkAngleBodyLocal(member.InstanceId),
                AngularVelocity = baseSpin,
                // the whole power stayed on the uplifted hull: a fragment is a dead mass under ballistic
                // flight, never thrusting at a frozen throttle
                EngineOn = false,
                Throttle = 0.0,
                RcsEnabled = false,
            };
            // The copy runs before the wheel-compression removal, so any compression entry it
            // brings across for a lost strut is dropped afterwards.
            VesselRuntimeState.Copy(source.State, fragmentState, member.InstanceId);
            fragmentState.LitSolidIds.Clear();    // a fragment never thrusts, lit solids included
            if (fragment.WheelStrutLost)    // an absent strut carries no suspension
            {
                fragmentState.WheelCompression.Remove(member.InstanceId);
            }
            // Crew are cleared only when signal is lost. The fragment is then no longer crewed
            // below, so it becomes debris unless it is the passive pod.
            if (signalLost && fragmentState.CrewByPart.TryGetValue(member.InstanceId, out var crew) && crew.Count > 0)
            {
                // a man aboard the body when it tears apart can't survive the breakup intact;
                // the cause names the impact only if the crew was actually hurt in flight, and
                // a non-essential member breaking off while the pod is still flying carries no
                // command authority with it and therefore also carries no crewed fragment.
                bool wasActiveCraft = world.ActiveVesselId == source.Id;
                CrewCasualties.Announce(world, source.Id, crew, "impact", wasActiveCraft);
                fragmentState.CrewByPart[member.InstanceId] = [];
            }
            // Without SpawnIds, names fall back to stem-bN. The counter is shared across all
            // fragments of this breakup, and ids already in use are skipped.
            string baseId = world.SpawnIds?.Next()!;
            if (baseId is null)
            {
                baseId = $"{namePrefix}-b{spawned++}";
                while (world.SpawnIds == null && world.IsVesselIdInUse(baseId))
                {
                    baseId = $"{namePrefix}-b{spawned++}";
                }
            }
            var frag = new Vessel(
                baseId,
                source.PrimaryBody, fragmentState, fragmentBlueprint)
            {
                HazardAlertsMuted = source.HazardAlertsMuted,
                Abandoned = source.Abandoned,
            };
            frag.InheritLaunchLineage(source);
            bool isPod = def.Category == PartCategory.Command;
            // Only the first pod, and only when signal is kept, stays a controllable vessel.
            // podClaimedSignal is set after any pod, so a second pod becomes debris unless it
            // still has crew.
            bool passive = isPod
                           && !signalLost
                           && !podClaimedSignal;
            bool crewed = fragmentState.CrewByPart.TryGetValue(member.InstanceId, out var crewAboard)
                          && crewAboard.Count > 0;
            frag.Kind = (passive || crewed) ? VesselKind.Player : VesselKind.Debris;
            world.AddVessel(frag);
            podClaimedSignal |= isPod;
            records.Add(new DebrisRecord { Vessel = frag, Part = member, IsPod = isPod });
        }

        // The blast impulse is applied only after every fragment exists, so it acts on the whole
        // set at once.
        TankExplosionImpulse.Apply(blast, records);

        // control of the vehicle passes member-by-member, seamlessly: wherever the player had the
        // camera now rides the logical successor of their old spacecraft — the pod if the body
        // stood up, else the first fragment. No old-vehicle control event.
        bool wasActive = world.ActiveVesselId == source.Id;
        if (records.Count > 0)
        {
            // The successor is the first pod fragment, otherwise the first fragment. It takes over
            // ActiveVesselId only if the source was active, but every fragment is recorded as a
            // split of the source.
            var successor = records.Find(r => r.IsPod)?.Vessel ?? records[0].Vessel;
            if (wasActive)
            {
                world.ActiveVesselId = successor.Id;
            }

            foreach (var record in records)
            {
                VesselSplit.Record(world, source, record.Vessel,
                    ReferenceEquals(record.Vessel, successor),
                    false, signalLost);
            }
        }

        var ids = new List<string>(records.Count);
        foreach (var record in records)
        {
            ids.Add(record.Vessel.Id);
        }

        // A source that is already debris logs no Destroyed incident.
        if (source.Kind != VesselKind.Debris)
        {
            world.Incidents.Add(
                world.EvalTime, source.Name, WorldIncidentKind.Destroyed,
                source.PrimaryBody.Id, source.PrimaryBody.DisplayName);
        }

        world.SimEvents.Add(new VesselShatteredEvent
        {
            OriginVesselId = source.Id,
            FragmentIds = ids,
            WorldPosition = impactWorld,
            WasActive = wasActive,
            ExplosionSound = explosionSound,
            ExplodingFuelMassKg = blast.FuelMassKg,
            ImpactSpeed = impactSpeed,
            ImpactVelocity = impactVelocity,
            SpanMetres = Math.Max(source.Width, source.Height),
            SurfaceNormal = impactSurfaceNormal,
            PinExplosionToWorldPosition = pinExplosionToImpactPoint,
            BodyId = source.PrimaryBody.Id,
            ShatteredPartCount = records.Count + debrisSuppressed,
        });
        // One loss-of-signal event when a command-podded vessel breaks up while it is the active
        // craft, or in a shared world (a non-active breakup gets the event too, because the cause
        // log's wreck / impact-dispersal affordances hang off it and spectating a stranger's crash
        // needs that log).
        if ((wasActive || world.SharedWorld) && signalLost && commandPod)
        {
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = source.Id,
                WasActive = wasActive,
                Cause = causeOverride ?? new ImpactWithBody
                {
                    BodyName = source.PrimaryBody.DisplayName,
                },
                Intentional = intentional,
            });
        }

        // The source is removed last, because every step above reads its state and the events
        // refer to its id.
        world.RemoveVessel(source);
        return records;
    }

    /// <summary>
    /// Pushes a fragment's centre outward until its half-extent along the surface normal, plus a
    /// 0.12 m skin, clears the surface. For example, with width 2, height 4 and the normal along
    /// local Y, the minimum offset is 2.12; at an offset of 0.5 the fragment moves 1.62 m outward.
    /// </summary>
    private static Vec2D SeparateFragmentFromSurface(
        CelestialBody body,
        Vec2D position,
        double widthMetres,
        double heightMetres,
        double angleCos,
        double angleSin)
    {
        double radius = position.Length;
        // A zero or non-finite radius has no defined direction, so the point is returned
        // unchanged.
        if (radius <= 1e-6
            || !double.IsFinite(radius))
        {
            return position;
        }

        double angle = Math.Atan2(position.Y, position.X);
        double surfaceRadius = body.AnchorSupportRadiusAt(angle, radius);
        var surface = new Vec2D(
            Math.Cos(angle) * surfaceRadius,
            Math.Sin(angle) * surfaceRadius);
        // A gas body uses the pure radial direction instead of a terrain normal.
        Vec2D outward = body.Gas != null
            ? new Vec2D(Math.Cos(angle), Math.Sin(angle))
            : SurfaceContactResolver.SurfaceNormalAt(body, position, 0.0);
        // The normal is taken into the part's frame. Absolute values are used because the box
        // extent is the same on either side.
        double localNormalX = Math.Abs(outward.X * angleCos + outward.Y * angleSin);
        double localNormalY = Math.Abs(-outward.X * angleSin + outward.Y * angleCos);
        double footprintRadius = 0.5 * (widthMetres * localNormalX + heightMetres * localNormalY);
        // The live resolver's belly contact is already lifted by this footprint. The 12 cm band
        // clears its rail-settle tolerance and contact slop without carrying a visible gap.
        const double separationSkin = 0.12;
        double minimumSurfaceOffset = footprintRadius + separationSkin;
        double surfaceOffset = (position - surface).Dot(outward);
        return surfaceOffset >= minimumSurfaceOffset
            ? position
            : position + outward * (minimumSurfaceOffset - surfaceOffset);
    }

    /// <summary>A skimming or collision-regenerated source can be a few ordinary solver ticks
    /// inside real terrain, whose maximum compaction creates a support crater. Anchor explosion
    /// debris to the first body-owned nonzero ray in that same terrain field rather than
    /// silently no-oping (visible-world-state regression). This clamp never creates airborne
    /// fragments; Shatter is already entering a terminal destructive branch.</summary>
    private static Vec2D ClampedSurfacePosition(Vessel source)
    {
        // The position is only ever raised to the surface, never lowered. For example, radius 999
        // under a surface at 1000 is scaled by 1000/999 along the same ray.
        Vec2D position = source.State.Position;
        double radius = position.Length;
        // The origin has no direction to scale along, and dividing by a zero radius would fail.
        if (radius <= 0.0)
        {
            return position;
        }

        CelestialBody body = source.PrimaryBody;
        double angle = Math.Atan2(position.Y, position.X);
        double surfaceRadius = body.AnchorSupportRadiusAt(angle, radius);
        if (radius >= surfaceRadius)
        {
            return position;
        }

        return position / radius * surfaceRadius;
    }

    private static bool HasCrew(VesselState state, string partId)
    {
        return state.CrewByPart.TryGetValue(partId, out var crew) && crew.Count > 0;
    }

    /// <summary>The one surviving member that a gentle surface contact may tear into ordinary
    /// non-essential fragments. Security/stabilization gear remains unbreakable outside this path;
    /// later members still survive as their own objects.</summary>
    private static string? FirstShatteringPartId(GridBlueprint bp)
    {
        // Returns the first member whose definition resolves and is not Recovery gear, or null if
        // there is none.
        foreach (var part in bp.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def != null && def.Category != PartCategory.Recovery)
            {
                return part.InstanceId;
            }
        }
        return null;
    }

    private static bool HasCommandPod(GridBlueprint bp)
    {
        return VesselBlueprintRuntimeInfo.Of(bp).HasCommandPod;
    }

    public sealed class DebrisRecord
    {
        public required Vessel Vessel { get; init; }
        public required GridPart Part { get; init; }
        public required bool IsPod { get; init; }
    }
}
