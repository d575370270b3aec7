/*
 * Decides, for each wetted part of a vessel, whether the part is destroyed or raises a splash, and
 * applies the results. Resolve checks each contact's impact speed against the body's splashdown
 * speed. Breakable parts above that speed are captured as hits and raise mass-scaled splashes.
 * Other sufficiently submerged parts splash only on the first pass in which they are wet, which is
 * tracked by per-part pass stamps in a lazily created Workspace. After the contact loop, the hits'
 * momentum goes into the vessel. Each part is then removed from whichever vessel, original or
 * fragment, still holds it. ResolveBeforeIntegration runs cheap speed and proximity checks before
 * measuring displacement and handing off to SurfaceContactResolver.
 */
using GarleZa.Core.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Sim;

/// <summary>
/// Resolves water contact per part: parts hitting the surface faster than the
/// splashdown speed are destroyed, and parts entering the water raise splashes.
/// </summary>
internal static class WaterImpactResolver {
    /// <summary>
    /// Used whenever the body's SplashdownSpeed is not positive.
    /// </summary>
    internal const double DefaultDamageSpeed = 25d;
    /// <summary>
    /// EntryFraction serves both as the submerged-fraction threshold for an entry and as the scale
    /// factor of a destructive splash's strength.
    /// </summary>
    private const double EntryFraction = 0.1, EntrySpeed = 2d, EntryStrength = 3d,
        KilogramsPerReferenceMass = 1000d;
    /// <summary>
    /// Captured during the contact scan, before any part is removed, so that later removals cannot
    /// change these values.
    /// </summary>
    private readonly record struct Hit(string PartId, GarleZa.Core.Maths.Vec2D Point,
        GarleZa.Core.Maths.Vec2D CentreOffset, GarleZa.Core.Maths.Vec2D Velocity,
        double Mass, double Span, VesselExplosionSoundKind Sound, double FuelMass);

    /// <summary>
    /// Per-vessel state that persists between passes; _lastWet is indexed by blueprint part index.
    /// </summary>
    internal sealed class Workspace {
        private GridBlueprint? _blueprint;
        private FluidDisplacementParts? _parts;
        private bool _hasLayout;
        /// <summary>
        /// Holds the stamp a part had when last seen wet; a stamp equal to the next pass number
        /// means the part was wet in the previous pass.
        /// </summary>
        private ulong[] _lastWet = Array.Empty<ulong>();
        /// <summary>
        /// Starts at 1 so that cleared, zeroed stamps never match.
        /// </summary>
        private ulong _pass = 1;
        private CelestialBody? _body;

        internal bool Resolve(WorldState world, Vessel vessel, double evalTime) {
            EnsureLayout(vessel);
            // Moving to another body's water clears every stamp, so parts splash again on entry
            // there.
            if (!ReferenceEquals(_body, vessel.PrimaryBody)) { Array.Clear(_lastWet); _body = vessel.PrimaryBody; }
            // Before the counter can wrap, stamps equal to MaxValue (wet for the next pass) become
            // 1, all others become 0, and counting restarts at 1, keeping the wet parts wet.
            if (_pass == ulong.MaxValue) {
                for (int i = 0; i < _lastWet.Length; i++) _lastWet[i] = _lastWet[i] == _pass ? 1UL : 0UL;
                _pass = 1;
            }
            // current is this pass; _pass now names the next pass, which is the value the stamps
            // are written with.
            ulong current = _pass++;

            var contacts = vessel.WaterWork!.PartContacts;
            var body = vessel.PrimaryBody.Water!;
            // Same damage threshold as the pre-integration check.
            double damageSpeed = body.SplashdownSpeed > 0
                ? body.SplashdownSpeed : DefaultDamageSpeed;
            bool wasActive = world.ActiveVesselId == vessel.Id;
            // The unit direction of the vessel position, passed to ImpactSpeed as the surface
            // direction.
            var surface = vessel.State.Position.Normalized();
            List<Hit>? destroyed = null;
            for (int c = 0; c < contacts.Length; c++) {
                var contact = contacts[c];
                // Slivers of contact below 0.01 area are ignored entirely and do not refresh the
                // wet stamp.
                if (contact.Area < 0.01) continue;
                double speed = WaterDisplacement.ImpactSpeed(contact.PointVelocity, surface);
                // Damage needs the speed over the threshold, and the world, the part's Unbreakable
                // flag and LiftSettleGrace must all allow it.
                bool overDamageThreshold = speed > damageSpeed
                    && !world.IndestructibleFor(vessel)
                    && vessel.Blueprint?.Parts[contact.PartIndex].Unbreakable != true
                    && !LiftSettleGrace.Covers(world, vessel, speed);
                bool overStress = overDamageThreshold;
                // Stays at the vessel mass when the part or its definition cannot be resolved; in
                // that case a splash is still raised, but no hit is recorded.
                double blueprintMass = vessel.Mass;
                bool entered = false;
                if (overStress) {
                    entered = true;
                    var part = vessel.Blueprint?.Parts[contact.PartIndex];
                    var def = part is null ? null : PartCatalog.Resolve(part);
                    if (part is not null && def is not null) {
                        blueprintMass = VesselPoseSnapshot.PartMass(vessel, part, def!);
                        destroyed ??= new List<Hit>();
                        var point = vessel.State.Position + contact.CentreOffset;
                        var blast = TankExplosionImpulse.Measure(vessel,
                            new[] { part },
                            VesselPoseSnapshot.For(vessel), null);
                        var (broadside, nose) = PartOrientation.EffectiveMetres(def, part);
                        // Span is the larger of the part's broadside and nose lengths.
                        destroyed.Add(new Hit(contact.PartId, point, contact.CentreOffset,
                            contact.PointVelocity, blueprintMass, Math.Max(broadside, nose),
                            VesselExplosionSoundClassifier.ForTankBlast(vessel, blast, point,
                                evalTime), blast.FuelMassKg));
                    }
                } else if (contact.Fraction > EntryFraction) {
                    // Splashes only when faster than EntrySpeed and not stamped by the previous
                    // pass; the stamp is refreshed either way, so a part staying in the water
                    // splashes once.
                    entered = speed > EntrySpeed && _lastWet[contact.PartIndex] != current;
                    _lastWet[contact.PartIndex] = _pass;
                }
                if (entered) {
                    world.SimEvents.Add(new WaterSplashEvent {
                        VesselId = vessel.Id, PartInstanceId = contact.PartId,
                        BodyId = vessel.PrimaryBody.Id, WorldPosition = vessel.State.Position + contact.SurfaceOffset,
                        Strength = overStress
                            ? (blueprintMass / KilogramsPerReferenceMass + 0.5) * speed
                              * EntryFraction
                            : EntryStrength, WasActive = wasActive });
                }
            }
            if (destroyed is null) return false;
            // Runs before any removal, so the vessel mass and inertia are those from before
            // destruction.
            ApplyImpulses(vessel, destroyed);
            var queue = new List<Vessel> { vessel };
            foreach (var hit in destroyed) {
                // Takes the first vessel still in the world that holds the part; the break ensures
                // each hit destroys at most one part.
                for (int i = 0; i < queue.Count; i++) {
                    Vessel owner = queue[i];
                    if (!world.ContainsVessel(owner)
                        || owner.Blueprint?.ByInstanceId(hit.PartId) is null) continue;
                    // Fragments join the queue, so a later hit may belong to one of them.
                    DestroyPart(world, owner, hit, evalTime, wasActive, queue);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Stamps each part of the target that this workspace saw wet in its last pass into the
        /// target's own workspace, which is created if needed. Setting _body keeps the target's
        /// next Resolve from clearing the stamps, so those parts do not count as new entries.
        /// </summary>
        internal void CopyWetPartsTo(Vessel target) {
            for (int i = 0; i < target.Blueprint!.Parts.Count; i++) {
                string id = target.Blueprint.Parts[i].InstanceId;
                if (!IsWet(id)) continue;
                Vessel mutable = target;
                var work = mutable.WaterImpactWork ??= new();
                work.EnsureLayout(target);
                work._body = target.PrimaryBody;
                work._lastWet[i] = work._pass;
            }
        }

        /// <summary>
        /// Stamps every part now wetted as wet for the next pass, with no splash, so a vessel
        /// placed or moved into the water does not splash on arrival.
        /// </summary>
        internal void MarkCurrentContactsWet(Vessel vessel) {
            EnsureLayout(vessel);
            // The body check comes before stamping, as in Resolve, so new stamps are not cleared
            // right away.
            if (!ReferenceEquals(_body, vessel.PrimaryBody)) { Array.Clear(_lastWet); _body = vessel.PrimaryBody; }
            var contacts = vessel.WaterWork!.PartContacts;
            // Uses the same area and fraction tests as an entry in Resolve, but with no speed
            // test.
            for (int c = 0; c < contacts.Length; c++)
                if (contacts[c].Area >= 0.01 && contacts[c].Fraction > EntryFraction)
                    _lastWet[contacts[c].PartIndex] = _pass;
        }

        /// <summary>
        /// Maps the instance id through the current layout, so this is false when there is no
        /// layout or the id is unknown.
        /// </summary>
        private bool IsWet(string id) =>
            _parts is not null && _parts.TryIndexOf(id, out int index)
            && _lastWet[index] == _pass;

        /// <summary>
        /// Rebuilds only when the blueprint reference changes. The loop runs while _parts and
        /// _lastWet still describe the old layout, which carries wet stamps across by instance id;
        /// assigning them first would lose the stamps.
        /// </summary>
        private void EnsureLayout(Vessel vessel) {
            if (_hasLayout && ReferenceEquals(_blueprint, vessel.Blueprint)) return;
            var blueprint = vessel.Blueprint;
            var next = new ulong[blueprint?.Parts.Count ?? 1];
            if (blueprint is not null) {
                for (int i = 0; i < blueprint.Parts.Count; i++)
                    if (IsWet(blueprint.Parts[i].InstanceId)) next[i] = _pass;
            }
            _lastWet = next; _blueprint = blueprint; _hasLayout = true;
            _parts = blueprint is null ? null : FluidDisplacementParts.Of(blueprint);
        }

    }

    internal static bool Resolve(WorldState world, Vessel vessel, double evalTime) {
        if (vessel.WaterWork is null) return false;
        var work = vessel.WaterImpactWork; var contacts = vessel.WaterWork.PartContacts;
        // No workspace is created for a vessel that has none and no contacts. An existing
        // workspace still runs with empty contacts, which advances the pass so that earlier stamps
        // stop counting as wet.
        return work is null && contacts.IsEmpty ? false : (vessel.WaterImpactWork ??= new()).Resolve(world, vessel, evalTime);
    }
    internal static void MarkCurrentContactsWet(Vessel vessel) {
        if (vessel.WaterWork is null || vessel.WaterWork.PartContacts.IsEmpty) return;
        (vessel.WaterImpactWork ??= new()).MarkCurrentContactsWet(vessel);
    }

    /// <summary>Runs full surface contact resolution before integration when a fast vessel is submerged.</summary>
    internal static void ResolveBeforeIntegration(
        WorldState world, Vessel vessel, double evalTime) {
        if (world.IsIndestructible(vessel)
            || vessel.PrimaryBody.Water is not { } water) {
            return;
        }

        double damageSpeed = water.SplashdownSpeed > 0
            ? water.SplashdownSpeed : DefaultDamageSpeed;

        // The linear speed plus the angular speed times the bounding diameter bounds the fastest
        // point; for example, 20 + 0.5 × 2 × 4 = 24 stays below 25 and returns early. This
        // shortcut applies only when no joints are turning.
        if (vessel.State.JointAngularVelocity.Count == 0
            && vessel.State.Velocity.Length
                + Math.Abs(vessel.State.AngularVelocity)
                    * 2.0 * VesselCollisionGeometry.BoundingRadius(vessel)
                <= damageSpeed) {
            return;
        }

        if (!WaterDisplacement.IsNearWater(vessel)) return;

        var measurement = WaterDisplacement.Measure(vessel, evalTime);
        if (measurement.IsSubmerged && measurement.MaximumImpactSpeed > damageSpeed) {
            SurfaceContactResolver.Resolve(world, vessel, 0, false, false,
                evalTime);
        }
    }

    /// <summary>Applies the momentum lost to each destroyed part to the vessel.</summary>
    private static void ApplyImpulses(Vessel vessel, List<Hit> hits) {
        // The floors keep the divisions finite for a massless or inertia-free vessel.
        double mass = Math.Max(vessel.Mass, 0.001);
        var rig = VesselRuntimePhysics.Of(vessel);
        double momentOfInertia = Math.Max(rig.MomentOfInertia, 0.001);
        double angle = vessel.State.Angle;
        var axle = rig.CentreOfMassBodyLocal.Rotated(angle);
        foreach (var hit in hits) {
            // Opposes the part's velocity, with the part's mass capped at half the vessel's. For
            // example, a 3000 kg part on a 4000 kg vessel counts as 2000 kg, so falling at 30 m/s
            // gives 60000 upward, a change of 15 m/s.
            var impulse = -hit.Velocity
                * Math.Min(hit.Mass, mass * 0.5);
            vessel.State.Velocity += impulse / mass;
            // The lever arm is measured from the centre of mass rotated into the world frame.
            vessel.State.AngularVelocity
                += (hit.CentreOffset - axle).Cross(impulse) / momentOfInertia;
            // The joint step takes body-local values, so the offset and impulse are rotated back
            // by the vessel angle.
            ArticulatedJointControl.StepFromBodyForce(vessel, hit.PartId,
                hit.CentreOffset.Rotated(-angle), impulse.Rotated(-angle), 1.0);
        }
    }

    /// <summary>Destroys one fluid-contacting part and routes the remainder through connectivity/pods.</summary>
    private static void DestroyPart(
        WorldState world, Vessel vessel, Hit hit, double evalTime,
        bool wasActive, List<Vessel> owners) {
        // Command presence is recorded before removal, so the signal-lost event fires only when a
        // vessel that had command lost control.
        var grid = vessel.Blueprint!; bool command = PartDestructionResolver.HasCommandPod(grid);
        // Crew and position are read before removal; OriginShift reports how far Remove moved the
        // vessel.
        vessel.State.CrewByPart.TryGetValue(hit.PartId, out var crew);
        var origin = vessel.State.Position;
        PartDestructionResolver.Remove(world, vessel, hit.PartId,
            WorldIncidentKind.Crashed, "water", evalTime, owners);
        VesselRuntimeState.RemovePart(vessel.State, hit.PartId);
        // A vessel left with no command pod and no crew aboard becomes debris.
        if (!PartDestructionResolver.HasCommandPod(vessel.Blueprint)
            && !VesselKindPolicy.HasCrewAboard(vessel)) vessel.Kind = VesselKind.Debris;
        // The hit point's direction serves as the surface normal.
        var contactNormal = hit.Point.Normalized();
        world.SimEvents.Add(new PartsCrushedEvent { VesselId = vessel.Id,
            BodyId = vessel.PrimaryBody.Id,
            CrushedPartIds = new List<string> { hit.PartId },
            WorldPosition = hit.Point, OriginShift = vessel.State.Position - origin,
            ImpactSpeed = hit.Velocity.Length, ImpactVelocity = hit.Velocity,
            SpanMetres = hit.Span, ExplosionSound = hit.Sound,
            ExplodingFuelMassKg = hit.FuelMass,
            SurfaceNormal = contactNormal, WasActive = wasActive });
        CrewCasualties.Announce(world, vessel.Id, crew,
            GarleZa.Loc.Mark("cabin destroyed"), wasActive);
        if (command && !VesselKindPolicy.IsControllable(vessel)) {
            world.SimEvents.Add(new VesselSignalLostEvent { VesselId = vessel.Id,
                WasActive = wasActive, Cause = new ImpactWithBody {
                    BodyName = vessel.PrimaryBody.DisplayName } });
        }
    }
}
