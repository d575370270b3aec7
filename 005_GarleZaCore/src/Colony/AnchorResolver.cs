using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>
/// One vessel reported into the information log: an anchor-part vessel has settled onto a body
/// and holds. The named part is the one that decided it.
/// </summary>
public sealed class VesselAnchoredEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }
    public required string BodyId { get; init; }
    public required string PartInstanceId { get; init; }
    public required bool WasActive { get; init; }
}

/// <summary>
/// One vessel reported into the information log: the anchor that was holding it to its body
/// no longer holds.
/// </summary>
public sealed class VesselAnchorReleasedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }
    public required string BodyId { get; init; }
    public required bool WasActive { get; init; }
}

/// <summary>
/// The anchor: a spike driven into a body's crust. A vessel holds when one of its anchor parts
/// stands on its primary body, the vessel moves and spins no faster than the engage margins,
/// and a spike points down into the surface from the foot. A deployable anchor only grips once
/// fully deployed.
///
/// <para>
/// It is decided once a physics tick over the world's vessels. A held vessel's speed and spin
/// are zeroed and it is settled. When no anchor bites any more the hold releases, and the next
/// check is the full check again.
/// </para>
/// </summary>
public static class AnchorResolver
{
    /// <summary>
    /// The linear engage ceiling, m/s: a vessel moving faster than this does not grip.
    /// </summary>
    public const double EngageSpeed = 1.0;

    /// <summary>
    /// The angular engage ceiling, rad/s, measured on the vessel's absolute spin
    /// (VesselState.AngularVelocity).
    /// </summary>
    public const double EngageSpin = 0.5;

    /// <summary>
    /// The cosine gate on the spike's aim at the centre: below 1/2 (60 degrees off the radial)
    /// the spike is a scrape, not a grip.
    /// </summary>
    public const double MinSpikeDownCosine = 0.5;

    /// <summary>
    /// The deployment fraction at which a deployable anchor's spike reads extended; a stowed or
    /// still-deploying anchor grips nothing.
    /// </summary>
    private const double DeployedFraction = 0.999999999;

    /// <summary>Whether the vessel is held by one of its anchors; see <see cref="HoldingPart"/>.
    /// A vessel without a blueprint is never anchored.
    /// </summary>
    public static bool IsAnchored(WorldState world, Vessel vessel)
    {
        return HoldingPart(world, vessel) != null;
    }

    public static string? HoldingPart(WorldState world, Vessel vessel)
    {
        if (!world.ContainsVessel(vessel)) return null;
        // An anchored vessel answers from the tick pass's record, with no geometry.
        if (vessel.Anchored) return vessel.Caches.Anchor.PartInstanceId;
        // The survey runs only when the world asks for it and the tick pass has never looked at
        // this vessel; after that the pass's record decides.
        if (!world.SurveyFromHost
            || vessel.Caches?.Anchor.Seen == true
            || vessel.Blueprint is not { } host) return null;

        IReadOnlyList<VesselBlueprintRuntimeInfo.AnchorUnit> anchors =
            VesselBlueprintRuntimeInfo.Of(vessel, host).AnchorParts;
        if (anchors.Count == 0) return null;

        vessel.Caches ??= new();
        VesselCaches derived = vessel.Caches;
        // AnchorShown memoises this survey apart from Anchor, null results included, so a read
        // never disturbs the tick pass's own record.
        if (derived.AnchorShown.Matches(vessel)) return derived.AnchorShown.PartInstanceId;

        string? emitted = Biting(world, vessel, anchors);
        derived.AnchorShown.Record(vessel, emitted);
        return emitted;
    }

    /// <summary>
    /// The anchor part the vessel is held by, read off the state the anchor pass already wrote,
    /// or null when it is not anchored.
    /// </summary>
    internal static string? HeldBy(Vessel vessel) =>
        vessel.Anchored ? vessel.Caches.Anchor.PartInstanceId : null;

    /// <summary>
    /// The anchor pass: one walk over the world's vessels, skipped when the anchor census says
    /// none may carry an anchor.
    /// </summary>
    public static void Tick(WorldState world, SleepResolver sleep)
    {
        // The packed value from MayCarry is handed back to Record at the end. With fast paths
        // disabled the walk always runs.
        if (!world.AnchorCensus.MayCarry(world, out long packed)
            && !SimFastPaths.Disabled)
            return;

        bool anchorBearing = false;

        WorldVesselCollection vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel vessel = vessels[i];
            VesselCaches? cached = vessel.Caches;
            bool wasAnchored = cached is { }
                && cached.Anchor.Held;
            // This is set before the remote, pinned and blueprint skips, so every held or
            // anchor-carrying vessel counts toward the census, even one skipped below.
            if (wasAnchored
                || vessel.Blueprint is { } blueprint
                && VesselBlueprintRuntimeInfo.Of(blueprint).AnchorParts.Count > 0)
                anchorBearing = true;

            // For such a vessel the anchor record is reset outright, with no release event and no
            // wake.
            if (vessel.Blueprint is not { } host || vessel.Remote) { if (cached is { }) cached.Anchor = default; continue; }
            // A pinned vessel keeps its recorded anchor state untouched.
            if (vessel.Pinned) continue;

            IReadOnlyList<VesselBlueprintRuntimeInfo.AnchorUnit> anchors = VesselBlueprintRuntimeInfo.Of(vessel, host).AnchorParts;
            if (anchors is not { Count: > 0 })
            {
                // A held vessel that lost its last anchor part is released and woken.
                if (wasAnchored) Release(world, vessel, sleep, wake: true);
                continue;
            }

            cached = vessel.Caches;
            var state = vessel.State;
            // These must be exact zeros. A held vessel has them after the hold below, so the rest
            // path can take it next tick.
            bool noMotion = state.Velocity is { X: 0, Y: 0 } && state.AngularVelocity == 0;

            // A vessel at rest whose recorded anchor state still matches needs no geometry:
            // a held one only settles again.
            if (!SimFastPaths.Disabled && noMotion && cached.Anchor.Matches(vessel)
                && !world.Galaxy.IsInterstellar(vessel.Id))
            {
                // Settling on every tick still wakes a held vessel that starts thrusting or moving
                // a servo.
                if (wasAnchored) Settle(world, vessel, sleep);
                continue;
            }

            // This is read before marking, so a vessel found holding on the pass's first look is
            // held without an anchored event.
            bool wasSeen = cached.Anchor.Seen;
            cached.Anchor.Seen = true;

            string? biting = Biting(world, vessel, anchors);
            if (biting is null)
            {
                // No anchor bites any more, so a hold reads as a release.
                if (wasAnchored) Release(world, vessel, sleep, wake: true);

                // Only a vessel at rest gets a not-biting record for the rest path to match. A
                // moving one is cleared and checked in full next tick.
                if (noMotion)
                    cached.Anchor.Record(vessel, partInstanceId: null);
                else
                    cached.Anchor.Clear();
                continue;
            }

            cached.Anchor.Record(vessel, biting);

            // The hold: zero speed, zero spin, no rails and no hazard point — a held vessel
            // stands still.
            state.Velocity = Vec2D.Zero;
            state.AngularVelocity = 0;
            vessel.Rails = null;
            vessel.HazardPoint = null;

            // Settle: the vessel reads settled for as long as it is held, unless it still
            // keeps working.
            Settle(world, vessel, sleep);

            if (!wasAnchored && wasSeen)
            {
                world.SimEvents.Add(new VesselAnchoredEvent
                {
                    VesselId = vessel.Id,
                    BodyId = vessel.PrimaryBody.Id,
                    PartInstanceId = biting,
                    WasActive = vessel.Id == world.ActiveVesselId,
                });
            }
        }

        world.AnchorCensus.Record(world, packed, anchorBearing);
    }

    private static void Settle(WorldState world, Vessel vessel, SleepResolver sleep)
    {
        if (KeepsWorking(vessel))
        {
            if (vessel.Sleeping) sleep.WakePublic(vessel);
            return;
        }

        // The vessel being flown is never put to sleep by the hold.
        if (!vessel.Sleeping && !world.IsFlown(vessel))
            SleepResolver.HoldAnchored(vessel);
    }

    /// <summary>
    /// True while the vessel has a joint servo in motion or is thrusting: such a vessel is
    /// kept awake rather than held asleep.
    /// </summary>
    private static bool KeepsWorking(Vessel vessel) =>
        vessel.HasJointServoInMotion || VesselFuel.IsThrusting(vessel);

    private static void Release(WorldState world, Vessel vessel, SleepResolver sleep, bool wake)
    {
        vessel.Caches.Anchor.Clear();
        if (wake) sleep.WakePublic(vessel);

        world.SimEvents.Add(new VesselAnchorReleasedEvent
        {
            VesselId = vessel.Id,
            BodyId = vessel.PrimaryBody.Id,
            WasActive = vessel.Id == world.ActiveVesselId,
        });
    }

    /// <summary>
    /// The held anchor part, or null: the first anchor (authored order) whose spike bites the
    /// ground, provided the vessel moves and spins no faster than the engage margins. Checks
    /// in cost order: a craft whose closest part cannot reach the ground, or whose spin is too
    /// fast to grab, pays no geometry.
    /// </summary>
    private static string? Biting(
        WorldState world, Vessel vessel, IReadOnlyList<VesselBlueprintRuntimeInfo.AnchorUnit> anchors)
    {
        CelestialBody body = vessel.PrimaryBody;
        if (!ResourceProfile.HasGround(body)) return null;

        // A vessel on an interstellar crossing never grips.
        if (world.Galaxy.IsInterstellar(vessel.Id)) return null;

        var state = vessel.State;
        // Squares avoid a root. Speed and spin exactly at the margins still grip.
        if (state.Velocity.LengthSquared > EngageSpeed * EngageSpeed
            || Math.Abs(state.AngularVelocity) > EngageSpin)
            return null;

        // No anchor's foot can reach the ground from here: a conservative scout against the
        // surface's outer radius before the per-unit loop.
        double radius = state.Position.Length;
        // The vessel's nearest point lies no lower than its radius minus its bounding radius.
        // Example: radius 1000, bounding 5, highest surface 990 and longest reach 3 give 995 >
        // 993, so nothing can bite. A NaN radius also skips.
        if (!double.IsFinite(radius)
            || radius - VesselCollisionGeometry.BoundingRadius(vessel) > body.MaxSurfaceRadiusUpperBound + MaxReach(anchors))
            return null;

        // One pose snapshot shared across units, taken only when some unit is engaged.
        VesselPoseSnapshot? poseSnapshot = null;
        double cosAngle = Math.Cos(state.Angle);
        double sinAngle = Math.Sin(state.Angle);

        for (int i = 0; i < anchors.Count; i++)
        {
            VesselBlueprintRuntimeInfo.AnchorUnit anchor = anchors[i];
            string part = anchor.InstanceId;
            // A deployable must be listed as deployed and report at least DeployedFraction. A NaN
            // fraction fails the !(>=) test.
            if (anchor.Deploys
                && (!state.DeployedDeployableIds.Contains(part)
                    || !(DeployableTweenResolver.FractionFor(vessel, part) >= DeployedFraction)))
                continue;

            // The snapshot is built at the first unit past the deploy gate, so a vessel with every
            // anchor stowed builds no pose.
            poseSnapshot ??= VesselPoseSnapshot.For(vessel);
            var (foot, spikeDir) = poseSnapshot.TransformBodyPose(
                part, anchor.FootRestBodyLocal, anchor.SpikeDirRestBodyLocal);

            // Rotating by the vessel's angle and adding its position puts the foot in Bites'
            // frame, where lengths are radii from the body's centre.
            Vec2D footWorld = state.Position + foot.Rotated(cosAngle, sinAngle);
            // The first biting unit in authored order wins, and later units are not checked.
            if (Bites(body, footWorld, spikeDir.Rotated(cosAngle, sinAngle), anchor.ReachMetres)) return part;
        }

        return null;
    }

    /// <summary>
    /// The anchor's grip at a foot point and spike direction, all in one frame: engaged when
    /// the spike aims at the centre as seen from its tip, the tip is not over ocean, and the
    /// tip lies within the body's anchor support radius there.
    /// </summary>
    internal static bool Bites(CelestialBody body, Vec2D foot, Vec2D direction, double reach)
    {
        var spikeTip = foot + (direction * reach);
        double tipRadius = spikeTip.Length;
        double footRadius = foot.Length;
        // A tip at the centre would divide by zero in the aim test and leave the surface angle
        // undefined.
        if (!(tipRadius > 1e-6) || !double.IsFinite(tipRadius) || !double.IsFinite(footRadius)) return false;

        double directionLength = direction.Length;
        if (!(directionLength > 1e-9)) return false;

        // cos = -d̂·p̂ = down alignment along which the spike feeds in.
        if (!(-direction.Dot(spikeTip) / (directionLength * tipRadius) >= MinSpikeDownCosine)) return false;

        double angle = Math.Atan2(spikeTip.Y, spikeTip.X);
        if (body.IsOceanAt(angle)) return false;
        // The support radius depends on the foot's radius as well as the tip's angle.
        return tipRadius <= body.AnchorSupportRadiusAt(angle, footRadius);
    }

    /// <summary>The longest grip reach across the anchors, for the prefilter scout.</summary>
    private static double MaxReach(IReadOnlyList<VesselBlueprintRuntimeInfo.AnchorUnit> anchors)
    {
        // With no anchors the reach is 0, so the scout compares against the surface alone.
        double reach = 0;
        for (int i = 0; i < anchors.Count; i++) reach = Math.Max(reach, anchors[i].ReachMetres);
        return reach;
    }
}
