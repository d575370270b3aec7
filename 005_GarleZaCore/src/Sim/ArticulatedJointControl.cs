using System;
using System.Collections.Generic;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class ArticulatedJointControl
{
    /// <summary>
    /// This is the decay rate of a hinge's swing speed per second, applied as exp(-rate·dt).
    /// </summary>
    private const double JointDampingPerSecond = 0.9;
    public const double MaxJointRateRadPerSec = 0.6;
    public const double JointCommandRateRadPerSec = 0.6;
    private const double JointInputEpsilon = 0.001;
    // Clamps degenerate near-zero hinge inertias before dividing.
    private const double MinJointInertia = 0.01;
    /// <summary>
    /// Angles, extensions and speeds within this of zero are removed rather than stored.
    /// </summary>
    private const double RestEpsilon = 1e-7;
    /// <summary>
    /// Overlaps up to 1 cm are tolerated, so parts that touch are not counted as colliding.
    /// </summary>
    private const double SelfCollisionSlopMetres = 0.01;

    /// <summary>A servo angle within this many radians of its target counts as arrived.</summary>
    public const double ServoArrivalRadians = 1e-4;

    /// <summary>A piston extension within this many metres of its target counts as arrived.</summary>
    public const double PistonArrivalMetres = 1e-4;

    /// <summary>
    /// These scratch buffers are per thread. They start null and are created on first use with ??=,
    /// because a field initializer on a ThreadStatic field would run on one thread only.
    /// </summary>
    [ThreadStatic] private static Vec2D[]? _polyVertScratch;
    [ThreadStatic] private static HashSet<string>? _rodEnteredScratch;
    [ThreadStatic] private static HashSet<string>? _rodAlreadyScratch;
    [ThreadStatic] private static List<PolySpan>? _childPolyScratch;
    [ThreadStatic] private static List<PolySpan>? _parentPolyScratch;

    public static bool Toggle(Vessel vessel, string jointInstanceId)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return false;
        var part = bp.ByInstanceId(jointInstanceId);
        if (part is null) return false;
        var jointDef = PartCatalog.Resolve(part);
        if (jointDef is not { Category: PartCategory.Joint }) return false;
        // Pistons are not selected or freed this way.
        if (jointDef.JointKind == JointKind.Prismatic) return false;
        var state = vessel.State;
        // Any deliberate touch cancels a held angle.
        state.JointTargetAngle.Remove(jointInstanceId);

        // Free-swing hinges toggle between free and latched.
        if (part.HingeFreeSwing)
        {
            SetFree(state, jointInstanceId, !state.UnlockedJointIds.Contains(jointInstanceId));
            return true;
        }

        // A second press on the active unlocked hinge latches it and ends its selection.
        if (state.ActiveJointId == jointInstanceId && state.UnlockedJointIds.Contains(jointInstanceId))
        {
            state.UnlockedJointIds.Remove(jointInstanceId);
            state.JointAngularVelocity.Remove(jointInstanceId);
            state.ActiveJointId = null;
            return true;
        }

        // Selecting a new hinge releases every other non-free-swing joint so the joint keys drive exactly one at a
        // time.
        var others = new List<string>();
        // The ids are gathered first, because removing from a HashSet while enumerating it throws.
        foreach (var id in state.UnlockedJointIds)
            if (id != jointInstanceId && !IsFreeSwing(bp, id)) others.Add(id);
        foreach (var id in others)
        {
            state.UnlockedJointIds.Remove(id);
            state.JointAngularVelocity.Remove(id);
        }
        state.ActiveJointId = jointInstanceId;
        state.UnlockedJointIds.Add(jointInstanceId);
        return true;
    }

    /// <summary>
    /// Whether this hinge is a free-swing bearing: the part asks for free swing
    /// (<see cref="GridPart.HingeFreeSwing"/>) and its definition has a hinge.
    /// </summary>
    public static bool IsFreeSwing(GridBlueprint? blueprint, string jointInstanceId)
    {
        var part = blueprint?.ByInstanceId(jointInstanceId);
        return part is not null && part.HingeFreeSwing && PartCatalog.Resolve(part)?.Hinge is not null;
    }

    /// <summary>
    /// Latches a hinge into or out of free swing via <see cref="VesselState.UnlockedJointIds"/>,
    /// cancelling a commanded angle and clearing the active selection when it is this joint.
    /// </summary>
    public static void SetFree(VesselState state, string jointInstanceId, bool free)
    {
        state.JointTargetAngle.Remove(jointInstanceId);
        if (state.ActiveJointId == jointInstanceId) state.ActiveJointId = null;
        if (free) state.UnlockedJointIds.Add(jointInstanceId);
        else
        {
            state.UnlockedJointIds.Remove(jointInstanceId);
            // A latched hinge stops swinging.
            state.JointAngularVelocity.Remove(jointInstanceId);
        }
    }

    /// <summary>
    /// The hinge's definition when this part is a revolute joint, otherwise <see langword="null"/>.
    /// </summary>
    public static PartDef? RevoluteJointDef(Vessel vessel, string jointInstanceId)
    {
        var part = vessel.Blueprint?.ByInstanceId(jointInstanceId);
        if (part is null) return null;
        var def = PartCatalog.Resolve(part);
        return def is { Category: PartCategory.Joint, JointKind: JointKind.Revolute } ? def : null;
    }

    /// <summary>
    /// The full travel range of a hinge definition (see <see cref="HingeTravel.PartRange"/>).
    /// </summary>
    public static (double MinRadians, double MaxRadians) TravelRange(PartDef jointDef) =>
        HingeTravel.PartRange(jointDef);

    /// <summary>
    /// Aims a hinge or piston at <paramref name="target"/>, clamped to its reachable range.
    /// </summary>
    /// <returns>True if the joint is a mechanism that takes a servo target.</returns>
    public static bool SetServoTarget(Vessel vessel, string jointInstanceId, double target)
    {
        // NaN or infinity would survive Math.Clamp, so they are rejected here.
        if (!double.IsFinite(target)) return false;

        double min, max;
        // The gang this piston drives in tandem with, when it is part of one.
        PistonGang.Gang? gang = null;
        // The var pattern always matches; HasValue is the actual piston test.
        if (PistonPart(vessel, jointInstanceId) is var latch && latch.HasValue)
        {
            // A locked piston holds its extension, so it is not taking a setpoint either.
            if (PistonControl.IsLocked(vessel, jointInstanceId)) return false;

            // A gang of pistons drives as one: the setpoint clamps to the travel all of them share.
            (min, max) = PistonGang.Range(
                vessel, jointInstanceId, latch.Value.Part, latch.Value.Def);
            gang = PistonGang.Of(vessel, jointInstanceId);
        }
        else
        {
            var def = RevoluteJointDef(vessel, jointInstanceId);
            if (def is null || IsFreeSwing(vessel.Blueprint, jointInstanceId)) return false;

            vessel.State.JointAngle.TryGetValue(jointInstanceId, out var currentAngle);
            (min, max) = HingeTravel.Reachable(
                def,
                vessel.Blueprint!.ByInstanceId(jointInstanceId)!,
                currentAngle);
        }
        // The target is clamped before the arrival test, so an out-of-range target already at its
        // limit counts as arrived.
        target = Math.Clamp(target, min, max);

        var state = vessel.State;
        // Taking a servo target ends A/D control of this joint.
        if (state.ActiveJointId == jointInstanceId) state.ActiveJointId = null;

        // A servo target holds the joint; leaving it unlocked would let it swing freely instead.
        state.UnlockedJointIds.Remove(jointInstanceId);

        state.JointAngle.TryGetValue(jointInstanceId, out var current);
        if (Math.Abs(target - current) <= ServoArrivalRadians)
        {
            state.JointTargetAngle.Remove(jointInstanceId);
            state.JointAngularVelocity.Remove(jointInstanceId);
        }
        else
        {
            state.JointTargetAngle[jointInstanceId] = target;
        }

        // Set the rest of the gang at once.
        if (gang is not null) PistonGang.Sync(state, gang, jointInstanceId);

        return true;
    }

    public static bool IsServoMoving(Vessel vessel, string jointInstanceId) =>
        vessel.State.JointTargetAngle.ContainsKey(jointInstanceId);

    /// <summary>
    /// Advances every commanded angle or extension toward its setpoint, dropping setpoints that are
    /// reached or blocked.
    /// </summary>
    public static void StepServoTargets(
        Vessel vessel, double dt, List<SimEvent>? events = null,
        double speedCap = double.PositiveInfinity)
    {
        var state = vessel.State;
        if (dt <= 0d || state.JointTargetAngle.Count == 0) return;

        var bp = vessel.Blueprint;
        // Work over a snapshot: a joint completing mutates the target dictionary below.
        var ids = vessel.JointServoWork ??= [];
        // The buffer lives on the vessel and is reused each tick. Only one pass per vessel may use
        // it at a time.
        ids.Clear();
        foreach (var id in state.JointTargetAngle.Keys) ids.Add(id);

        // Power is read once for the whole tick.
        var powered = VesselPower.HasElectricPower(vessel);
        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            // An earlier iteration, such as a gang sync or a finish, may already have removed this
            // setpoint.
            if (!state.JointTargetAngle.TryGetValue(id, out var target)) continue;

            // A piston's setpoint is an extension in metres, driven by its own servo step.
            if (PistonPart(vessel, id) is var latch && latch.HasValue)
            {
                var gang = PistonGang.Of(vessel, id);

                // A gang is driven once, by its driver. A member with a setpoint hands it to the driver
                // when the driver has none of its own this tick.
                if (gang is not null && gang.Driver != id)
                {
                    // The setpoint goes to the driver only when the driver had none of its own at
                    // the start of the tick.
                    if (!ids.Contains(gang.Driver) && PistonPart(vessel, gang.Driver)
                            is { } drive)
                    {
                        // The driver's setpoint is written first, so its finish and sync act on
                        // the driver's own entry.
                        state.JointTargetAngle[gang.Driver] = target;
                        StepPistonServo(vessel, gang.Driver, drive, target, powered, dt, events, gang);
                    }
                    continue;
                }

                StepPistonServo(vessel, id, latch.Value, target, powered, dt, events, gang);
                continue;
            }

            var def = RevoluteJointDef(vessel, id);
            var childIds = def is not null && bp is not null
                ? JointTopology.ChildSideSetOf(bp, id)
                : null;
            if (def is null || childIds is null || childIds.Count == 0)
            {
                // The hinge left the blueprint; its setpoint and rotation are no longer anyone's.
                state.JointTargetAngle.Remove(id);
                state.JointAngularVelocity.Remove(id);
                continue;
            }

            if (!powered)
            {
                // No power, no traverse: hold the angle and drop the momentum.
                state.JointAngularVelocity.Remove(id);
                continue;
            }

            // A missing angle reads as 0, which is straight.
            var hadPrevious = state.JointAngle.TryGetValue(id, out var previous);
            var delta = target - previous;
            if (Math.Abs(delta) <= ServoArrivalRadians)
            {
                FinishServo(state, id, target);
                continue;
            }

            var hinge = bp!.ByInstanceId(id)!;
            var speed = HingeSpeed(bp, hinge, def, delta, speedCap);
            // A full-speed step never overshoots. For example, 0.002 rad to go with dt 0.02 gives
            // 0.1 rad/s, below a 0.6 cap, and lands exactly on the target.
            var omega = Math.Clamp(delta / dt, -speed, speed);
            IntegrateJointAngle(vessel, id, hinge, def, childIds, previous, hadPrevious, omega, speed, dt);

            // A travel limit or a self-collision stops the hinge short; that ends the command and is
            // reported as blocked.
            state.JointAngle.TryGetValue(id, out var reached);
            // The step either arrives, keeps moving, or stops. A stop means IntegrateJointAngle
            // zeroed the swing at a travel limit or a collision, and removed its velocity.
            if (Math.Abs(target - reached) <= ServoArrivalRadians)
                FinishServo(state, id, target);
            else if (!state.JointAngularVelocity.ContainsKey(id))
            {
                state.JointTargetAngle.Remove(id);
                events?.Add(new JointBlockedEvent
                {
                    VesselId = vessel.Id,
                    PartInstanceId = id,
                    AngleRadians = reached,
                    TargetRadians = target,
                });
            }
        }
    }

    private static void FinishServo(VesselState state, string jointId, double target)
    {
        // An angle within 1e-7 of zero is removed, since an absent entry already reads as
        // straight.
        if (Math.Abs(target) <= RestEpsilon) state.JointAngle.Remove(jointId);
        else state.JointAngle[jointId] = target;

        state.JointAngularVelocity.Remove(jointId);
        state.JointTargetAngle.Remove(jointId);
    }

    /// <summary>Resolves a part as a piston, or <see langword="null"/> when it is not one.</summary>
    public static (GridPart Part, PartDef Def)? PistonPart(
        Vessel vessel, string jointInstanceId)
    {
        var part = vessel.Blueprint?.ByInstanceId(jointInstanceId);
        if (part is null) return null;
        var def = PartCatalog.Resolve(part);
        return def?.Piston is null ? null : (part, def);
    }

    /// <summary>
    /// One tick of a piston's servo drive over metres of extension. Arrival latches the extension
    /// and drops the setpoint.
    /// </summary>
    private static void StepPistonServo(
        Vessel vessel, string pistonId, (GridPart Part, PartDef Def) piston,
        double target, bool powered, double dt, List<SimEvent>? events,
        PistonGang.Gang? gang)
    {
        var state = vessel.State;
        // A locked piston is a fixed-length member: drop its setpoint and motion.
        if (PistonControl.IsLocked(vessel, pistonId))
        {
            state.JointTargetAngle.Remove(pistonId);
            state.JointAngularVelocity.Remove(pistonId);
            if (gang is not null) PistonGang.Sync(state, gang, pistonId);
            return;
        }

        if (!powered)
        {
            // The piston holds its extension with no power, exactly as a hinge holds its angle.
            state.JointAngularVelocity.Remove(pistonId);
            if (gang is not null) PistonGang.Sync(state, gang, pistonId);
            return;
        }

        // A gang can only reach the travel all of its members share.
        (double Min, double Max) range = gang is not null
            ? PistonGang.ReachRange(vessel, gang)
            : PistonTravel.Range(piston.Def, piston.Part);
        // The setpoint is clamped again every tick against the range at that moment.
        target = Math.Clamp(target, range.Min, range.Max);

        state.JointAngle.TryGetValue(pistonId, out var @ext);
        var delta = target - @ext;
        if (Math.Abs(delta) <= PistonArrivalMetres)
        {
            FinishPistonServo(state, pistonId, target, gang);
            return;
        }

        // When the anchor holding the vessel is on the moving side, the piston cannot move it.
        if (GroundHoldsPiston(vessel, pistonId, gang))
        {
            // This writes the current extension with zero rate to every gang member, so all of
            // them stop at the driver's extension.
            WritePistonPoseForCheck(state, pistonId, @ext, 0d, gang);
            StopPistonBlocked(vessel, pistonId, piston, @ext, events, gang);
            return;
        }

        // The speed cap comes from the piston itself, or from the gang when it has one.
        var cap = gang is null
            ? PistonTravel.SpeedToward(piston.Def, piston.Part, delta)
            : PistonGang.SpeedToward(vessel, pistonId, piston.Part, piston.Def, delta);

        var rate = Math.Clamp(delta / dt, -cap, cap);
        // For example, with extension 1.0, target 2.0, cap 0.25 m/s and dt 0.1, the rate is 0.25
        // and next is 1.025. Clamping to the range keeps next inside the travel the gang shares.
        var next = Math.Clamp(@ext + (rate * dt), range.Min, range.Max);
        WritePistonPoseForCheck(state, pistonId, next, rate, gang);

        // A step that pushes the child side into the rest of the vessel is refused.
        var childIds = JointTopology.ChildSideSetOf(vessel.Blueprint!, pistonId);
        if (childIds.Count > 0 && JointSelfIntersects(vessel, pistonId, childIds, gang))
        {
            WritePistonPoseForCheck(state, pistonId, @ext, 0d, gang);
            StopPistonBlocked(vessel, pistonId, piston, @ext, events, gang);
            return;
        }

        // Extending only: the rod is blocked when it overlaps something at the new length that it did
        // not already overlap at the current one.
        if (next > @ext)
        {
            // Without a gang, only this piston's rod is checked. With a gang, every member's rod
            // must stay clear.
            foreach (var memberId in gang?.Members ?? [pistonId])
            {
                var latch = memberId == pistonId
                    ? piston
                    : PistonPart(vessel, memberId);
                if (latch is null) continue;

                // RodOverlaps clears the set first. The entered and already sets are separate
                // buffers, so subtracting one from the other is safe.
                var overlap = _rodEnteredScratch ??= [];
                if (RodOverlaps(vessel, latch.Value.Part, latch.Value.Def, overlap))
                {
                    // Overlaps already present at the current extension are not newly entered.
                    WritePistonPoseForCheck(state, pistonId, @ext, 0d, gang);
                    var already = _rodAlreadyScratch ??= [];
                    RodOverlaps(vessel, latch.Value.Part, latch.Value.Def, already);
                    foreach (var key in already)
                        overlap.Remove(key);

                    if (overlap.Count > 0)
                    {
                        StopPistonBlocked(vessel, pistonId, piston, @ext, events, gang);
                        return;
                    }
                    // No new overlap was found, so the candidate extension is written back. Both
                    // the next member's check and the final state then see the moved pose.
                    WritePistonPoseForCheck(state, pistonId, next, rate, gang);
                }
            }
        }

        // Close enough after integrating counts as arrived.
        if (Math.Abs(target - next) <= PistonArrivalMetres)
            FinishPistonServo(state, pistonId, target, gang);
    }

    /// <summary>
    /// A piston met what it cannot pass: drop the setpoint where it stopped and report it, as a
    /// hinge reports a blocked swing.
    /// </summary>
    private static void StopPistonBlocked(
        Vessel vessel, string pistonId, (GridPart Part, PartDef Def) piston,
        double previous, List<SimEvent>? events, PistonGang.Gang? gang)
    {
        var state = vessel.State;
        // Only the setpoint is dropped; the extension stays at the pose last written.
        state.JointTargetAngle.Remove(pistonId);
        // The whole gang stops together, not only the member that met the obstruction.
        if (gang is not null) PistonGang.Sync(state, gang, pistonId);

        events?.Add(new PistonNoticeEvent
        {
            VesselId = vessel.Id,
            PistonInstanceId = pistonId,
            Notice = PistonNotice.Blocked,
            LengthMetres = PistonTravel.LengthAt(piston.Def, piston.Part, previous),
        });
    }

    /// <summary>
    /// Drops a piston's setpoint and motion once it reaches it; the extension stays where the
    /// drive put it.
    /// </summary>
    private static void FinishPistonServo(
        VesselState state, string pistonId, double target, PistonGang.Gang? gang)
    {
        FinishServo(state, pistonId, target);
        // A gang arrives as one.
        if (gang is not null) PistonGang.Sync(state, gang, pistonId);
    }

    /// <summary>
    /// True when the part anchoring the vessel lies on the moving side.
    /// </summary>
    private static bool GroundHolds(Vessel vessel, IReadOnlySet<string> movedSide)
    {
        var held = AnchorResolver.HeldBy(vessel);
        return held is not null && movedSide.Contains(held);
    }

    /// <summary>
    /// The piston counterpart of <see cref="GroundHolds"/>: true when the anchoring part lies on the
    /// child side of this piston or of any member of <paramref name="gang"/>.
    /// </summary>
    private static bool GroundHoldsPiston(
        Vessel vessel, string pistonId, PistonGang.Gang? gang)
    {
        var held = AnchorResolver.HeldBy(vessel);
        if (held is null) return false;

        var blueprint = vessel.Blueprint!;
        if (gang is null)
            return JointTopology.ChildSideSetOf(blueprint, pistonId).Contains(held);

        foreach (var member in gang.Members)
            if (JointTopology.ChildSideSetOf(blueprint, member).Contains(held))
                return true;
        return false;
    }

    /// <summary>Writes a piston's pose, and every other gang member's, for a collision check.</summary>
    private static void WritePistonPoseForCheck(
        VesselState state, string pistonId, double extension, double rate, PistonGang.Gang? gang)
    {
        WriteJointPoseForCheck(state, pistonId, extension, rate);
        if (gang is null) return;

        foreach (var member in gang.Members)
            if (member != pistonId)
                WriteJointPoseForCheck(state, member, extension, rate);
    }

    /// <summary>
    /// Collects into <paramref name="into"/> every part whose sweep polygon overlaps the piston's
    /// rod rectangle at the current pose, and returns whether there were any.
    /// </summary>
    private static bool RodOverlaps(
        Vessel vessel, GridPart piston, PartDef def, HashSet<string> into)
    {
        into.Clear();

        // A rod in a cargo bay or with its collider off overlaps nothing.
        if (JointSweepIgnores(vessel, piston.InstanceId)) return false;

        var bp = vessel.Blueprint!;
        var snap = VesselPoseWorkspace.For(vessel);

        var arena = _polyVertScratch ??= new Vec2D[256];
        Span<Vec2D> rod = stackalloc Vec2D[4];
        snap.PartRectCornersBodyLocal(piston, def, rod);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;

        for (var i = 0; i < 4; i++)
        {
            arena[i] = rod[i];
            if (rod[i].X < minX) minX = rod[i].X;
            if (rod[i].X > maxX) maxX = rod[i].X;
            if (rod[i].Y < minY) minY = rod[i].Y;
            if (rod[i].Y > maxY) maxY = rod[i].Y;
        }

        // The rod occupies the first four arena slots; other polygons are appended after it.
        var rod0 = new PolySpan(0, 4, minX, maxX, minY, maxY,
            piston.CollisionGroups);
        var polys = BlueprintCollisionGeometry.JointSweepPolygons(bp);
        for (var i = 0; i < polys.Count; i++)
        {
            var poly = polys[i];
            if (poly.PartInstanceId == piston.InstanceId) continue;
            if (JointSweepIgnores(vessel, poly.PartInstanceId)) continue;
            if (HandedOverToPieces(vessel, poly)) continue;
            var otherGroups = GroupsOf(bp, poly.PartInstanceId);

            // A part in no group the rod collides with cannot overlap it.
            if ((otherGroups & rod0.Groups) == 0) continue;

            var polyPos = snap.TransformBodyPoint(
                poly.PartInstanceId,
                VesselCollisionGeometry.BlueprintLocalToBodyLocal(poly.Centroid));
            // A bounding radius around the polygon's centroid.
            var centroidHalf = Math.Max(
                poly.MaxX - poly.Centroid.X,
                poly.Centroid.X - poly.MinX);
            var centroidHalfY = Math.Max(
                poly.MaxY - poly.Centroid.Y,
                poly.Centroid.Y - poly.MinY);
            // This is the radius of a circle around the centroid that covers the polygon's box,
            // plus the slop. Rotation does not change it, so it stays valid at any joint pose. For
            // example, half-extents of 0.3 and 0.4 give 0.5 + 0.01 = 0.51 m.
            var reach = Math.Sqrt((centroidHalf * centroidHalf) + (centroidHalfY * centroidHalfY))
                + SelfCollisionSlopMetres;

            // One AABB reject per candidate, before any vertex is transformed.
            if (polyPos.X + reach < minX || polyPos.X - reach > maxX
                || polyPos.Y + reach < minY || polyPos.Y - reach > maxY) continue;

            // The rod keeps slots 0–3. Each candidate is written over the slots after it, since
            // only one candidate is tested against the rod at a time.
            var count = 4;
            var poly0 = TransformPoly(snap, poly, ref arena, ref count) with { Groups = otherGroups };
            // The cheap box test runs before the separating-axis test.
            if (BoundsOverlap(rod0, poly0) && PolySpansOverlap(arena, rod0, poly0))
                into.Add(poly.PartInstanceId);
        }

        return into.Count > 0;
    }

    /// <summary>
    /// Draw of the servo named by <paramref name="jointInstanceId"/>; see <see cref="ServoDrawKw(GridPart,PartDef)"/>.
    /// </summary>
    public static double ServoDrawKw(GridBlueprint blueprint, string jointInstanceId)
    {
        var part = blueprint.ByInstanceId(jointInstanceId);
        var def = part is null ? null : PartCatalog.Resolve(part);
        return part is not null && def is not null ? ServoDrawKw(part, def) : 0d;
    }

    /// <summary>
    /// Rated draw of this servo. A piston draws its rated figure outright; a hinge's is scaled by
    /// the part's power ratio.
    /// </summary>
    public static double ServoDrawKw(GridPart part, PartDef def)
    {
        // Pistons ignore the power ratio and draw their rated figure.
        if (def.Piston is not null) return def.JointServoDrawKw;
        return def.JointServoDrawKw * TankTaperResolver.OverridePowerRatio(def, part);
    }

    /// <summary>
    /// The power <paramref name="jointInstanceId"/>'s servo needs to turn at
    /// <paramref name="rate"/>: for a hinge, its rated draw pro-rated by the rate against the
    /// maximum joint rate; a piston draws its rated figure.
    /// </summary>
    public static double SlewDrawKw(
        GridBlueprint blueprint, string jointInstanceId, double rate)
    {
        var part = blueprint.ByInstanceId(jointInstanceId);
        var def = part is null ? null : PartCatalog.Resolve(part);
        if (part is null || def is null) return 0d;

        var draw = ServoDrawKw(part, def);
        // For example, a hinge rated 2 kW turning at 0.3 rad/s needs 1 kW. The rate's sign does
        // not matter.
        return def.Piston is null ? draw * Math.Abs(rate) / MaxJointRateRadPerSec : draw;
    }

    /// <summary>
    /// The rate a hinge may move toward <paramref name="delta"/>: its servo speed, limited by
    /// <see cref="HingeTravel.TipLimited"/>, and finally by <paramref name="speedCap"/>.
    /// </summary>
    public static double HingeSpeed(
        GridBlueprint blueprint,
        GridPart hinge,
        PartDef def,
        double delta,
        double speedCap = double.PositiveInfinity) =>
        Math.Min(speedCap,
            HingeTravel.TipLimited(blueprint, hinge,
                HingeTravel.SpeedToward(def, hinge, delta)));

    /// <summary>
    /// The hinge-speed cap a shared world imposes, or none at all outside a shared world.
    /// </summary>
    public static double HingeSpeedCap(WorldState world)
    {
        if (!world.SharedWorld)
            return double.PositiveInfinity;

        return world.SharedRules.MaxHingeSpeedRadPerSec;
    }

    /// <summary>
    /// The child side of the joint A/D is driving, or <see langword="null"/> when no unlocked joint
    /// is active. Clears a stale active joint that left the blueprint.
    /// </summary>
    public static IReadOnlySet<string>? ActiveChildSide(Vessel vessel)
    {
        var jointId = vessel.State.ActiveJointId;
        var bp = vessel.Blueprint;
        if (jointId is null || bp is null) return null;
        // A latched active hinge gives no child side but keeps its selection.
        if (!vessel.State.UnlockedJointIds.Contains(jointId)) return null;
        if (bp.ByInstanceId(jointId) is null)
        {
            vessel.State.ActiveJointId = null;
            return null;
        }

        return JointTopology.ChildSideOf(bp, jointId);
    }

    /// <summary>True while A/D is driving a latched hinge.</summary>
    public static bool IsArmControlActive(Vessel vessel) => ActiveChildSide(vessel) is not null;

    /// <summary>
    /// Drives the active unlocked hinge from the joint-rotation input. Returns whether the input
    /// was a real command; does nothing without power or an active joint.
    /// </summary>
    public static bool StepFromArmInput(
        Vessel vessel,
        ControlInput input,
        double dt,
        double speedCap = double.PositiveInfinity)
    {
        if (dt <= 0d) return false;
        if (!VesselPower.HasElectricPower(vessel)) return false;

        var jointId = vessel.State.ActiveJointId;
        if (jointId is null) return false;
        if (!vessel.State.UnlockedJointIds.Contains(jointId)) return false;

        var command = JointInputCommand(input);
        var blueprint = vessel.Blueprint;
        // When the part does not resolve, the default rate is used. DriveJointRate then drops the
        // id.
        var maxRate = blueprint?.ByInstanceId(jointId) is { } jointPart
            && PartCatalog.Resolve(jointPart) is { } jointDef
            ? HingeSpeed(blueprint, jointPart, jointDef, command, speedCap)
            : MaxJointRateRadPerSec;
        DriveJointRate(vessel, jointId, command * maxRate, maxRate, dt);
        // Inputs of 0.001 or less count as no command, though they still stop the hinge.
        return Math.Abs(command) > JointInputEpsilon;
    }

    private static double JointInputCommand(ControlInput input) =>
        Math.Clamp(input.JointRotation, -1d, 1d);

    /// <summary>
    /// Applies RCS fires to the unlocked hinges: each fire on a hinge's child side adds its torque
    /// about that hinge's pivot.
    /// </summary>
    public static void StepFromRcs(Vessel vessel, RcsAllocator.Result result, double dt)
    {
        if (dt <= 0d) return;

        var state = vessel.State;
        var bp = vessel.Blueprint;
        if (bp is null || state.UnlockedJointIds.Count == 0) return;

        // Snapshot ids: the torque pass can remove stale joints while iterating.
        var unlockedIds = CopyUnlockedJointIds(vessel);

        for (var ji = 0; ji < unlockedIds.Count; ji++)
        {
            var id = unlockedIds[ji];
            var gridPart = bp.ByInstanceId(id);
            var def = gridPart is null ? null : PartCatalog.Resolve(gridPart);
            if (gridPart is null || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
            {
                // An id that is not a revolute hinge loses the selection here; only
                // ApplyJointTorque removes it from the unlocked set.
                if (state.ActiveJointId == id) state.ActiveJointId = null;
                continue;
            }

            var childSide = JointTopology.ChildSideSetOf(bp, id);
            if (childSide.Count == 0) continue;
            if (!TryJointPivotBodyLocal(vessel, id, out var pivot)) continue;

            // Net torque = Σ over child-side fires of (r × F), r = nozzle − pivot. Fires on the
            // host's side of the joint do not drive it.
            var torque = 0d;
            for (var fi = 0; fi < result.Fires.Count; fi++)
            {
                var fire = result.Fires[fi];
                if (!childSide.Contains(fire.PartInstanceId)) continue;
                var r = fire.BodyPosition - pivot;
                // This is the z part of the 2D cross product, positive counter-clockwise. For
                // example, r = (1, 0) and F = (0, 2) give +2.
                torque += (r.X * fire.BodyForce.Y) - (r.Y * fire.BodyForce.X);
            }

            ApplyJointTorque(vessel, id, torque, dt);
        }
    }

    /// <summary>
    /// Applies a single body force about every unlocked revolute hinge whose child side holds the
    /// part.
    /// </summary>
    public static void StepFromBodyForce(
        Vessel vessel,
        string partInstanceId,
        Vec2D bodyPosition,
        Vec2D bodyForce,
        double dt)
    {
        // A squared threshold of 1e-12 ignores forces below 1e-6 in magnitude.
        if (dt <= 0d || bodyForce.LengthSquared <= 1e-12) return;
        var single = new BodyForce(partInstanceId, bodyPosition, bodyForce, 0d);
        // The single force is wrapped as a one-element span over a local, so no array is
        // allocated.
        StepFromBodyForces(vessel, System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref single, 1), dt);
    }

    internal readonly record struct BodyForce(string PartId, Vec2D Position, Vec2D Force, double Torque);

    /// <summary>
    /// Net torque for many child-side body forces in one tick — one pass over the
    /// unlocked hinges instead of one pass per force. Forces on the host's side of a
    /// hinge are ignored.
    /// </summary>
    internal static void StepFromBodyForces(Vessel vessel, ReadOnlySpan<BodyForce> forces, double dt)
    {
        if (dt <= 0d || forces.Length == 0) return;
        var bp = vessel.Blueprint;
        if (bp is null || vessel.State.UnlockedJointIds.Count == 0) return;

        foreach (var id in CopyUnlockedJointIds(vessel))
        {
            var gridPart = bp.ByInstanceId(id);
            var def = gridPart is null ? null : PartCatalog.Resolve(gridPart);
            if (gridPart is null || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
                continue;
            if (!TryJointPivotBodyLocal(vessel, id, out var pivot)) continue;

            var torque = 0.0;
            for (var i = 0; i < forces.Length; i++)
            {
                var f = forces[i];
                if (!JointTopology.IsOnChildSide(bp, id, f.PartId)) continue;
                // Torque carries a pure couple on top of the lever torque; the single-force path
                // passes 0.
                torque += (f.Position - pivot).Cross(f.Force) + f.Torque;
            }

            ApplyJointTorque(vessel, id, torque, dt);
        }
    }

    /// <summary>
    /// The unlocked joints in a reused buffer — copied because the torque pass can modify
    /// <see cref="VesselState.UnlockedJointIds"/> while callers iterate.
    /// </summary>
    private static List<string> CopyUnlockedJointIds(Vessel vessel)
    {
        var ids = vessel.JointIdWork ??= [];
        ids.Clear();
        foreach (var id in vessel.State.UnlockedJointIds) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Advances every unlocked joint one tick with no external torque: damping and coasting only.
    /// </summary>
    public static void StepUnlockedJoints(Vessel vessel, double dt)
    {
        if (dt <= 0d || vessel.State.UnlockedJointIds.Count == 0) return;
        // With zero torque, an unlocked hinge only coasts and damps.
        foreach (var id in CopyUnlockedJointIds(vessel)) ApplyJointTorque(vessel, id, 0d, dt);
    }

    /// <summary>
    /// Gravity torque for every unlocked revolute joint: the combined weight of the child side,
    /// acting at its mass centroid, tips the group about the joint's pivot.
    /// </summary>
    public static bool StepSupportedGravity(Vessel vessel, Vec2D worldGravity, double dt)
    {
        if (dt <= 0d || worldGravity.LengthSquared <= 1e-12) return false;

        var bp = vessel.Blueprint;
        if (bp is null || vessel.State.UnlockedJointIds.Count == 0) return false;

        // Pivot and centroid are body-local, so gravity is rotated into the body frame before any
        // torque is taken.
        var gBody = WorldToBody(worldGravity, vessel.State.Angle);
        var unlockedIds = CopyUnlockedJointIds(vessel);
        var applied = false;
        for (var ji = 0; ji < unlockedIds.Count; ji++)
        {
            var id = unlockedIds[ji];
            var gridPart = bp.ByInstanceId(id);
            var def = gridPart is null ? null : PartCatalog.Resolve(gridPart);
            if (gridPart is not { } || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
                continue;

            var childSide = JointTopology.ChildSideSetOf(bp, id);
            if (childSide.Count == 0) continue;

            // Mass-weighted centroid of the child side at its travelled pose.
            var totalMass = 0.0;
            var momentArm = Vec2D.Zero;  // total mass × travelled centroid
            for (var i = 0; i < bp.Parts.Count; i++)
            {
                var part = bp.Parts[i];
                if (!childSide.Contains(part.InstanceId)) continue;

                var partDef = PartCatalog.Resolve(part);
                if (partDef is null) continue;

                var partMass = PartMass(vessel, part, partDef);
                var centreBody = PartCentreBodyLocal(vessel, part, partDef);

                // Move the rest centre through the joint transforms to where the part is now.
                (centreBody, _) = ApplyJointTransforms(
                    vessel, part.InstanceId, centreBody, Vec2D.Zero);

                totalMass += partMass;
                momentArm += centreBody * partMass;
            }

            if (totalMass <= 0d) continue;

            // The centroid is Σ m·c / Σ m; the mass check above excludes a zero total.
            var centroidBody = momentArm * (1.0 / totalMass);

            if (!TryJointPivotBodyLocal(vessel, id, out var pivot)) continue;

            // τ = r × (g_body · m), r = centroid − pivot.
            var gravityForceBody = gBody * totalMass;
            var rBody = centroidBody - pivot;
            // This uses the same 2D cross product, with the whole child-side weight acting at its
            // centroid.
            var gravityTorque = (rBody.X * gravityForceBody.Y) - (rBody.Y * gravityForceBody.X);

            ApplyJointTorque(vessel, id, gravityTorque, dt);
            applied = true;
        }

        return applied;
    }

    /// <summary>
    /// Maps a body-local point and direction through the current joint pose of the part.
    /// Identity when the vessel has no blueprint or no joint angles.
    /// </summary>
    public static (Vec2D BodyPosition, Vec2D BodyDirection) ApplyJointTransforms(
        Vessel vessel, string partInstanceId, Vec2D bodyPosition, Vec2D bodyDirection)
    {
        var blueprint = vessel.Blueprint;
        // An empty angle table means every joint sits at its default of zero, so the mapping is
        // the identity.
        if (blueprint is null || vessel.State.JointAngle.Count == 0)
            return (bodyPosition, bodyDirection);

        var world = VesselPoseWorkspace.For(vessel).TransformFor(partInstanceId);
        return (world.Apply(bodyPosition), world.ApplyDirection(bodyDirection));
    }

    /// <summary>Joint-mapped position and both basis axes for orientation consumers.</summary>
    public static (Vec2D BodyPosition, Vec2D BodyXAxis, Vec2D BodyYAxis)
        ApplyJointBasisTransforms(
            Vessel vessel, string partInstanceId, Vec2D bodyPosition,
            Vec2D bodyXAxis, Vec2D bodyYAxis)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null || vessel.State.JointAngle.Count == 0)
            return (bodyPosition, bodyXAxis, bodyYAxis);

        var world = VesselPoseWorkspace.For(vessel).TransformFor(partInstanceId);
        return (
            world.Apply(bodyPosition),
            world.ApplyDirection(bodyXAxis),
            world.ApplyDirection(bodyYAxis));
    }

    /// <summary>
    /// Inverse of <see cref="ApplyJointTransforms"/> for a point: takes a joint-mapped
    /// body-local point back to its resting body-local position.
    /// </summary>
    public static Vec2D UnapplyJointTransforms(Vessel vessel, string partInstanceId, Vec2D bodyPoint)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null || vessel.State.JointAngle.Count == 0)
            return bodyPoint;

        return VesselPoseWorkspace.For(vessel)
            .TransformFor(partInstanceId)
            .Unapply(bodyPoint);
    }

    /// <summary>Body-local pivot of a revolute joint part at its current pose.</summary>
    private static bool TryJointPivotBodyLocal(Vessel vessel, string jointId, out Vec2D pivot)
    {
        pivot = Vec2D.Zero;

        var blueprint = vessel.Blueprint;
        if (blueprint is null) return false;

        var jointPartRef = blueprint.ByInstanceId(jointId);
        var def = jointPartRef is null ? null : PartCatalog.Resolve(jointPartRef);
        if (jointPartRef is null || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
            return false;

        // The joint's rest centre moved through the current pose.
        pivot = VesselPoseWorkspace.For(vessel).TransformBodyPoint(
            jointId,
            VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, jointPartRef, def));
        return true;
    }

    /// <summary>
    /// Applies a body torque to one unlocked hinge. The joint's damping, inertia,
    /// and stale-id cleanup all live here.
    /// </summary>
    private static void ApplyJointTorque(Vessel vessel, string jointId, double torque, double dt)
    {
        var state = vessel.State;
        var bp = vessel.Blueprint;
        if (bp is null) return;

        var jointPart = bp.ByInstanceId(jointId);
        var def = jointPart is null ? null : PartCatalog.Resolve(jointPart);

        // Stale id — a hinge that left the blueprint must not keep holding angle.
        if (jointPart is not { } || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
        {
            state.UnlockedJointIds.Remove(jointId);
            if (state.ActiveJointId == jointId) state.ActiveJointId = null;
            // A piston's extension lives in the same JointAngle table. A piston id leaves the
            // unlocked set but keeps its extension and motion.
            if (def?.JointKind == JointKind.Prismatic) return;
            state.JointAngle.Remove(jointId);
            state.JointAngularVelocity.Remove(jointId);
            return;
        }

        // A hinge being driven takes its position from the servo, not from outside torques.
        if (ServoHolds(vessel, jointId)) return;

        var hadPrevious = state.JointAngle.TryGetValue(jointId, out var previous);
        state.JointAngularVelocity.TryGetValue(jointId, out var angularVelocity);
        // Both torque and speed are effectively zero, so there is nothing to integrate.
        if (Math.Abs(torque) <= 1e-9 && Math.Abs(angularVelocity) <= RestEpsilon)
        {
            // Resting: nothing to integrate.
            state.JointAngularVelocity.Remove(jointId);
            return;
        }

        var childIds = JointTopology.ChildSideSetOf(bp, jointId);
        if (childIds.Count == 0) return;
        if (!TryJointPivotBodyLocal(vessel, jointId, out var pivot)) return;

        // For example, a 0.5 N·m torque on the floored inertia of 0.01 over dt 0.02 adds 1 rad/s.
        // IntegrateJointAngle then clamps that to the joint's rate cap.
        var inertia = Math.Max(MinJointInertia, ChildSideInertia(vessel, childIds, pivot));
        angularVelocity += (torque / inertia) * dt;
        // Exponential damping makes the result independent of how the tick is split. At 60 Hz each
        // tick keeps exp(-0.9/60) ≈ 0.985 of the speed, and over one second about 41% remains.
        angularVelocity *= Math.Exp(-JointDampingPerSecond * dt);

        // Free-swing hinges may turn up to half a turn a second, limited by HingeTravel.TipLimited;
        // every other hinge is capped at the joint rate.
        IntegrateJointAngle(
            vessel, jointId, jointPart, def, childIds, previous, hadPrevious, angularVelocity,
            jointPart.HingeFreeSwing
                ? HingeTravel.TipLimited(bp, jointPart, Math.PI)
                : 0.6,
            dt);
    }

    /// <summary>
    /// Whether the servo currently owns this joint's angle: the joint is the one A/D drive and
    /// power is on.
    /// </summary>
    private static bool ServoHolds(Vessel vessel, string jointId) =>
        vessel.State.ActiveJointId == jointId
        && VesselPower.HasElectricPower(vessel);

    private static void DriveJointRate(Vessel vessel, string jointId, double commandRate, double maxRate, double dt)
    {
        var state = vessel.State;
        var bp = vessel.Blueprint;
        if (bp is null) return;

        // Stale id — a hinge that left the blueprint is dropped.
        var jointPart = bp.ByInstanceId(jointId);
        var def = jointPart is null ? null : PartCatalog.Resolve(jointPart);
        if (jointPart is null || def is not { Category: PartCategory.Joint, JointKind: JointKind.Revolute })
        {
            state.UnlockedJointIds.Remove(jointId);
            if (state.ActiveJointId == jointId) state.ActiveJointId = null;
            // Pistons keep their extension here too; only hinge angles are cleared.
            if (def?.JointKind == JointKind.Prismatic) return;
            state.JointAngle.Remove(jointId);
            state.JointAngularVelocity.Remove(jointId);
            return;
        }
        var hadPrevious = state.JointAngle.TryGetValue(jointId, out var previous);
        state.JointAngularVelocity.TryGetValue(jointId, out var angularVelocity);

        if (Math.Abs(commandRate) > JointInputEpsilon)
        {
            angularVelocity = commandRate;
            state.ServoJointId = jointId;
            // The draw scales with speed. For example, a 2 kW servo at 0.3 rad/s draws 2 · 0.3 /
            // 0.6 = 1 kW.
            state.ServoJointDrawKw = ServoDrawKw(jointPart, def) * Math.Abs(commandRate) / MaxJointRateRadPerSec;
        }
        else
        {
            // Releasing the input stops the hinge where it is.
            state.JointAngularVelocity.Remove(jointId);
            return;
        }

        var childIds = JointTopology.ChildSideSetOf(bp, jointId);
        if (childIds.Count == 0) return;

        IntegrateJointAngle(vessel, jointId, jointPart, def, childIds, previous, hadPrevious, angularVelocity, maxRate, dt);
    }

    private static void IntegrateJointAngle(
        Vessel vessel,
        string jointId,
        GridPart jointPart,
        PartDef jointDef,
        IReadOnlySet<string> childIds,
        double previousAngle,
        bool hadPreviousAngle,
        double omega,
        double maxRate,
        double dt)
    {
        var state = vessel.State;

        // When the anchoring part is on the moving side, the joint cannot move.
        if (GroundHolds(vessel, childIds))
        {
            state.JointAngularVelocity.Remove(jointId);
            return;
        }

        var angle = previousAngle;
        omega = Math.Clamp(omega, -maxRate, maxRate);
        var requestedOmega = omega;
        angle += omega * dt;

        // Past max travel, the angle stops and the swing that carried it there is spent.
        var (minTravel, maxTravel) = HingeTravel.Reachable(jointDef, jointPart, previousAngle);
        // The range comes from the angle before this step, not the candidate angle.
        if (angle < minTravel)
        {
            angle = minTravel;
            if (omega < 0d) omega = 0d;
        }
        else if (angle > maxTravel)
        {
            angle = maxTravel;
            if (omega > 0d) omega = 0d;
        }

        // A step that walks the child side into the rest of the vessel is refused.
        WriteJointPoseForCheck(state, jointId, angle, omega);
        if (JointSelfIntersects(vessel, jointId, childIds))
        {
            // Fall back to the previous angle and stop.
            angle = hadPreviousAngle ? previousAngle : 0d;
            omega = 0d;
            WriteJointPoseForCheck(state, jointId, angle, requestedOmega);
        }

        if (Math.Abs(angle) <= RestEpsilon)
        {
            // Straight is the default; no stored near-rest values.
            state.JointAngle.Remove(jointId);
        }
        else
        {
            state.JointAngle[jointId] = angle;
        }

        // An absent velocity means at rest; callers rely on this to detect a blocked joint.
        if (Math.Abs(omega) <= RestEpsilon)
        {
            state.JointAngularVelocity.Remove(jointId);
            return;
        }

        state.JointAngularVelocity[jointId] = omega;
    }

    private static void WriteJointPoseForCheck(VesselState state, string jointId, double angle, double omega)
    {
        // Values within RestEpsilon are removed, not stored. An absent entry reads as 0.
        if (Math.Abs(angle) <= RestEpsilon) state.JointAngle.Remove(jointId);
        else state.JointAngle[jointId] = angle;

        if (Math.Abs(omega) <= RestEpsilon) state.JointAngularVelocity.Remove(jointId);
        else state.JointAngularVelocity[jointId] = omega;
    }

    /// <summary>Rotates a world-frame vector into the local body frame.</summary>
    private static Vec2D WorldToBody(Vec2D world, double angle)
    {
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // This rotates by the negative of the body angle. For example, at angle π/2 the world
        // vector (0, -1) becomes (-1, 0) in the body frame.
        return new Vec2D((world.X * c) + (world.Y * s), (-world.X * s) + (world.Y * c));
    }

    /// <summary>
    /// Rest-pose body-local centre of a part.
    /// </summary>
    public static Vec2D PartCentreBodyLocal(Vessel vessel, GridPart part, PartDef def) =>
        VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);

    /// <summary>
    /// Rotational inertia of the child-side assembly about the pivot: Σ m · (d² + (w² + h²) / 12),
    /// d = travelled part centre to pivot.
    /// </summary>
    private static double ChildSideInertia(
        Vessel vessel, HashSet<string> childIds, Vec2D pivot)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return MinJointInertia;

        var snap = VesselPoseWorkspace.For(vessel);
        var resistance = 0.0;
        foreach (var childId in childIds)
        {
            var childPart = bp.ByInstanceId(childId);
            if (childPart is null) continue;

            var def = PartCatalog.Resolve(childPart);
            if (def is null) continue;

            // Odd Rotation values swap the part's width and height.
            var odd = (childPart.Rotation & 1) == 1;
            var (tileW, tileH) = PartOrientation.EffectiveMetres(def, childPart);
            var width = odd ? tileH : tileW;
            var height = odd ? tileW : tileH;
            var mass = PartMass(vessel, childPart, def);
            var centreBody = PartCentreBodyLocal(vessel, childPart, def);
            // The travelled position.
            centreBody = snap.TransformBodyPoint(childPart.InstanceId, centreBody);
            // For example, a 2 kg part 1 m × 1 m, whose centre sits 3 m from the pivot, adds 2 ·
            // (9 + 2/12) ≈ 18.33.
            var dSq = (centreBody - pivot).LengthSquared;

            // Parallel axis from the pivot plus the rectangle's own inertia.
            resistance += mass * (dSq + (((width * width) + (height * height)) / 12d));
        }

        return resistance;
    }

    /// <summary>
    /// Whether the child side of this joint, at its current pose, overlaps any polygon on the
    /// other side. Members of <paramref name="gang"/> are left out of both sides.
    /// </summary>
    private static bool JointSelfIntersects(
        Vessel vessel, string jointId, IReadOnlySet<string> childIds,
        PistonGang.Gang? gang = null)
    {
        var bp = vessel.Blueprint;
        if (bp is null || childIds.Count == 0) return false;
        var snap = VesselPoseWorkspace.For(vessel);

        var polys = BlueprintCollisionGeometry.JointSweepPolygons(bp);
        var arena = _polyVertScratch ??= new Vec2D[256];
        var childPolys = _childPolyScratch ??= [];
        var parentPolys = _parentPolyScratch ??= [];
        childPolys.Clear();
        parentPolys.Clear();
        var used = 0;

        double arenaMinX = double.PositiveInfinity, arenaMaxX = double.NegativeInfinity;
        double arenaMinY = double.PositiveInfinity, arenaMaxY = double.NegativeInfinity;

        // Pass 1: child-side polygons and their combined bounds.
        for (var i = 0; i < polys.Count; i++)
        {
            var poly = polys[i];
            // The joint part itself belongs to neither side.
            if (!childIds.Contains(poly.PartInstanceId) || poly.PartInstanceId == jointId) continue;
            // Gang members move together by the same extension, so they are left out of both
            // sides.
            if (PistonGang.IsMember(gang, poly.PartInstanceId)) continue;
            if (JointSweepIgnores(vessel, poly.PartInstanceId)) continue;
            if (HandedOverToPieces(vessel, poly)) continue;

            var span = TransformPoly(snap, poly, ref arena, ref used) with
            {
                Groups = GroupsOf(bp, poly.PartInstanceId),
            };
            childPolys.Add(span);

            if (span.MinX < arenaMinX) arenaMinX = span.MinX;
            if (span.MaxX > arenaMaxX) arenaMaxX = span.MaxX;
            if (span.MinY < arenaMinY) arenaMinY = span.MinY;
            if (span.MaxY > arenaMaxY) arenaMaxY = span.MaxY;
        }

        // With no child polygon there is nothing to collide.
        if (childPolys.Count == 0) return false;

        // Pass 2: other-side polygons near the child side's bounds.
        for (var i = 0; i < polys.Count; i++)
        {
            var poly = polys[i];
            if (childIds.Contains(poly.PartInstanceId) || poly.PartInstanceId == jointId) continue;
            if (PistonGang.IsMember(gang, poly.PartInstanceId)) continue;
            if (JointSweepIgnores(vessel, poly.PartInstanceId)) continue;
            if (HandedOverToPieces(vessel, poly)) continue;

            var polyPos = snap.TransformBodyPoint(
                poly.PartInstanceId,
                VesselCollisionGeometry.BlueprintLocalToBodyLocal(poly.Centroid));
            var centroidHalf = Math.Max(
                poly.MaxX - poly.Centroid.X,
                poly.Centroid.X - poly.MinX);
            var centroidHalfY = Math.Max(
                poly.MaxY - poly.Centroid.Y,
                poly.Centroid.Y - poly.MinY);
            // This uses the same rotation-proof bounding radius as the rod check. For example,
            // half-extents of 0.3 and 0.4 give a reach of 0.51 m.
            var reach = Math.Sqrt((centroidHalf * centroidHalf) + (centroidHalfY * centroidHalfY))
                + SelfCollisionSlopMetres;

            // Skip polygons whose bounding circle lies outside the child side's bounds.
            if (polyPos.X + reach < arenaMinX || polyPos.X - reach > arenaMaxX
                || polyPos.Y + reach < arenaMinY || polyPos.Y - reach > arenaMaxY) continue;

            var otherGroups = GroupsOf(bp, poly.PartInstanceId);
            var transformed = TransformPoly(snap, poly, ref arena, ref used) with { Groups = otherGroups };
            parentPolys.Add(transformed);
        }

        // Every child polygon is tested against every nearby other-side polygon, and the test
        // stops at the first overlap.
        for (var ci = 0; ci < childPolys.Count; ci++)
        for (var pi = 0; pi < parentPolys.Count; pi++)
        {
            var c = childPolys[ci];
            var p = parentPolys[pi];

            // Only pairs sharing a collision group can collide.
            if ((c.Groups & p.Groups) == 0) continue;

            if (BoundsOverlap(c, p) && PolySpansOverlap(arena, c, p)) return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a part is left out of joint sweeps: it is inside a cargo bay, or its collider is
    /// disabled.
    /// </summary>
    private static bool JointSweepIgnores(Vessel vessel, string partId)
    {
        var cargo = vessel.State.CargoBayFraction;
        // Checking Count first skips the lookup when no cargo bay is open.
        if (cargo.Count > 0
            && cargo.TryGetValue(partId, out var bay)
            && bay > 0d)
            return true;

        return vessel.Blueprint.ByInstanceId(partId) is { ColliderDisabled: true };
    }

    /// <summary>
    /// True when the polygon's own part is a deploying part whose collision has been handed over
    /// to its moving pieces.
    /// </summary>
    private static bool HandedOverToPieces(
        Vessel vessel, BlueprintCollisionGeometry.LocalPolygon poly)
    {
        // The gate is checked against the polygon's own part only.
        var deployable = vessel.State.DeployableFraction;
        if (deployable.Count == 0
            || !deployable.TryGetValue(poly.PartInstanceId, out var fraction)
            || fraction <= 0d)
            return false;

        var def = vessel.Blueprint.ByInstanceId(poly.PartInstanceId) is { } gridPart
            ? PartCatalog.Resolve(gridPart)
            : null;
        return def?.Deploy is { HasMotion: true} spec
               && DeployableGeometry.EffectiveCollision(spec).Count > 0
               && VesselColliderWorkspace.HandsOverToPieces(spec, poly.IsRestPiece, poly.IsWheel);
    }

    private static byte GroupsOf(GridBlueprint bp, string partId)
    {
        // Group 1 matches the default of PolySpan.Groups.
        var part = bp.ByInstanceId(partId);
        // Unknown to the blueprint: the default group.
        return part is null
            ? (byte)1
            : part.CollisionGroups;
    }

    private static PolySpan TransformPoly(
        VesselPoseWorkspace pose, BlueprintCollisionGeometry.LocalPolygon poly,
        ref Vec2D[] arena, ref int used)
    {
        var verts = poly.Vertices;
        var count = verts.Count;
        if (used + count > arena.Length)
        {
            // The arena doubles until the new polygon fits. For example, with 256 slots, 250 used
            // and 10 more vertices, it becomes 512.
            var newLen = arena.Length * 2;
            while (newLen < used + count) newLen *= 2;
            Array.Resize(ref arena, newLen);
            // The grown array is stored back on the thread so later calls reuse it. The caller's
            // arena is passed by ref and sees the same array, so spans already written keep their
            // indices.
            _polyVertScratch = arena;
        }

        var start = used;
        var minX = double.PositiveInfinity; var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity; var maxY = double.NegativeInfinity;
        for (var i = 0; i < count; i++)
        {
            var v = pose.TransformBodyPoint(
                poly.PartInstanceId,
                VesselCollisionGeometry.BlueprintLocalToBodyLocal(verts[i]));
            arena[used++] = v;
            if (v.X < minX) minX = v.X;
            if (v.X > maxX) maxX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.Y > maxY) maxY = v.Y;
        }

        // The result carries the default group; callers replace it with the part's groups.
        return new PolySpan(start, count, minX, maxX, minY, maxY);
    }

    // A polygon's vertex range in the shared arena, its bounds and its collision groups.
    private readonly record struct PolySpan(
        int Start, int Count, double MinX, double MaxX, double MinY, double MaxY,
        byte Groups = 1);

    /// <summary>
    /// This applies the same 1 cm slop as the axis test. Two boxes must overlap by more than 0.01 m
    /// on both axes before the costly separating-axis test runs.
    /// </summary>
    private static bool BoundsOverlap(in PolySpan a, in PolySpan b) =>
        a.MaxX > b.MinX + SelfCollisionSlopMetres && b.MaxX > a.MinX + SelfCollisionSlopMetres
        && a.MaxY > b.MinY + SelfCollisionSlopMetres && b.MaxY > a.MinY + SelfCollisionSlopMetres;

    private static bool PolySpansOverlap(
        Vec2D[] verts, in PolySpan a, in PolySpan b)
    {
        // This is the separating-axis test over the edge normals of both polygons. It assumes
        // convex polygons: if any normal separates them they do not overlap, and if none does they
        // do.
        for (var pass = 0; pass < 2; pass++)
        {
            var owner = pass == 0 ? a : b;
            for (var e = 0; e < owner.Count; e++)
            {
                var p0 = verts[owner.Start + e];
                // The modulo closes the loop, so the last vertex pairs with the first.
                var p1 = verts[owner.Start + ((e + 1) % owner.Count)];
                var edge = p1 - p0;
                var len = edge.Length;
                // A zero-length edge, such as a repeated vertex, has no normal and is skipped.
                if (len <= 1e-9) continue;

                var axis = new Vec2D(-edge.Y, edge.X) * (1.0 / len);
                Project(verts, a, axis, out var amin, out var amax);
                Project(verts, b, axis, out var bmin, out var bmax);
                // The polygons count as separated on this axis unless they overlap by more than
                // SelfCollisionSlopMetres. Faces that touch, or sink into each other by up to 1
                // cm, do not block a joint.
                if (amax <= bmin + SelfCollisionSlopMetres || bmax <= amin + SelfCollisionSlopMetres)
                    return false;
            }
        }

        return true;
    }

    private static void Project(
        Vec2D[] verts, in PolySpan span, Vec2D axis, out double min, out double max)
    {
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        for (var i = 0; i < span.Count; i++)
        {
            var proj = verts[span.Start + i].Dot(axis);
            if (proj < min) min = proj;
            if (proj > max) max = proj;
        }
    }

    // Whole part mass including the fuel a tank carries, never below a small floor.
    private static double PartMass(Vessel vessel, GridPart part, PartDef def)
    {
        var taper = TankTaperResolver.OverrideCapacityRatio(def, part);
        var dryMass = Math.Max(0d, TankTaperResolver.UntaperedDryMass(part, def));
        // Fuel tanks add their propellant. A live tank reading wins over the estimate from
        // capacity × taper × fill × propellant multiplier, and negative values count as zero.
        if (def.Category == PartCategory.Fuel)
        {
            if (vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out var fuelKg))
            {
                dryMass += Math.Max(0d, fuelKg);
            }
            else
            {
                dryMass += Math.Max(
                    0d,
                    def.FuelCapacity * taper * part.TankFillFraction
                    * SolidPropellant.CapacityMultiplier(part, def));
            }
        }

        // The floor reuses JointInputEpsilon, 0.001. A part with zero or negative mass still has a
        // little mass, which keeps the centroid and inertia finite.
        return Math.Max(JointInputEpsilon, dryMass);
    }
}
