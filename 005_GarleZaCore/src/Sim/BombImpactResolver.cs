/*
 * Queues bomb detonations as BombImpactDetonationRequestedEvent entries in world.SimEvents,
 * without dealing any damage. Each request is also stored in the vessel state, keyed by part
 * instance id, so a bomb has at most one pending request while its event stays in the list. A
 * request freezes position, yield, type and frame when it is filed. TryTakeRequest hands a request
 * over once for BombDetonationResolver to detonate, and DiscardRequests drops all of them unfired.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Tracks impact-armed bomb subvariants and reports their impact as one ordered
/// detonation request. No damage or removal occurs in this pass.
/// </summary>
public static class BombImpactResolver
{
    public const double MinimumImpactSpeedMetresPerSecond = 1;

    /// <summary>
    /// Speeds below 1 m/s, non-finite speeds and vessels outside the world are ignored. The result
    /// is true when any impact-armed bomb exists, even if every one already had a pending request.
    /// </summary>
    public static bool RequestArmedBombs(WorldState world, Vessel vessel, double impactSpeed)
    {
        if (!double.IsFinite(impactSpeed) || impactSpeed < 1 || !world.ContainsVessel(vessel))
        {
            return false;
        }
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            return false;
        }

        bool any = false;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            if (!part.BombExplodesOnImpact)
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Category != PartCategory.Bomb)
            {
                continue;
            }
            any = true;
            VesselState state = vessel.State;
            state.BombImpactRequests ??= new();
            // A dictionary entry alone does not block a new request, because its event must still
            // be in SimEvents. A stale entry whose event has left the list is overwritten.
            if (state.BombImpactRequests.TryGetValue(part.InstanceId, out BombImpactDetonationRequestedEvent? existing)
                && world.SimEvents.Contains(existing))
            {
                continue;
            }
            var request = new BombImpactDetonationRequestedEvent
            {
                VesselId = vessel.Id,
                PartInstanceId = part.InstanceId,
                PrimaryBody = vessel.PrimaryBody,
                WorldPosition = PartWorldPosition(vessel, part.InstanceId),
                YieldKilotons = BombYield.Effective(part,  def),
                Conventional = BombYield.IsConventional(def),
                InterstellarLocalFrame = world.Galaxy.IsInterstellar(vessel.Id),
            };
            state.BombImpactRequests[part.InstanceId] = request;
            world.SimEvents.Add(request);
        }
        return any;
    }

    /// <summary>
    /// Files a detonation request for one bomb, unless one is already pending.
    /// </summary>
    public static bool RequestDetonation(WorldState world, Vessel vessel, string instanceId)
    {
        if (!world.ContainsVessel(vessel))
        {
            return false;
        }
        GridPart? part = vessel.Blueprint?.ByInstanceId(instanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        if (part == null || def?.Category != PartCategory.Bomb)
        {
            return false;
        }
        VesselState state = vessel.State;
        state.BombImpactRequests ??= new();
        if (state.BombImpactRequests.TryGetValue(instanceId, out BombImpactDetonationRequestedEvent? existing)
            && world.SimEvents.Contains(existing))
        {
            return true;
        }
        var request = new BombImpactDetonationRequestedEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = instanceId,
            PrimaryBody = vessel.PrimaryBody,
            WorldPosition = PartWorldPosition(vessel, instanceId),
            YieldKilotons = BombYield.Effective(part, def),
            Conventional = BombYield.IsConventional(def),
            InterstellarLocalFrame = world.Galaxy.IsInterstellar(vessel.Id),
        };
        state.BombImpactRequests[instanceId] = request;
        world.SimEvents.Add(request);
        return true;
    }

    /// <summary>
    /// Consumed is set before the search, so a second take of the same request fails. Vessels are
    /// matched by object reference to their stored request rather than by VesselId. The method
    /// returns true even when no vessel holds the request or the bomb part is gone. The caller then
    /// detonates with a null vessel at the stored position.
    /// </summary>
    public static bool TryTakeRequest(
        WorldState world,
        BombImpactDetonationRequestedEvent request,
        out Vessel? vessel,
        out string partId)
    {
        vessel = null;
        partId = request.PartInstanceId;
        if (request.Consumed || !world.SimEvents.Contains(request))
        {
            return false;
        }
        request.Consumed = true;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel candidate = world.Vessels[i];
            Dictionary<string, BombImpactDetonationRequestedEvent>? requests = candidate.State.BombImpactRequests;
            if (requests == null)
            {
                continue;
            }
            foreach (var pending in requests)
            {
                if (!ReferenceEquals(pending.Value, request))
                {
                    continue;
                }
                partId = pending.Key;
                // The dictionary entry is dropped so the bomb can be requested again later.
                requests.Remove(partId);
                GridPart? part = candidate.Blueprint?.ByInstanceId(partId);
                if (part != null && PartCatalog.Resolve(part)?.Category == PartCategory.Bomb)
                {
                    vessel = candidate;
                }
                return true;
            }
        }
        return true;
    }

    /// <summary>
    /// Every queued request is consumed and unlinked from its vessel, so none of them detonate.
    /// </summary>
    internal static void DiscardRequests(WorldState world)
    {
        for (int i = 0; i < world.SimEvents.Count; i++)
        {
            if (world.SimEvents[i] is BombImpactDetonationRequestedEvent request)
            {
                TryTakeRequest(world, request, out _, out _);
            }
        }
    }

    /// <summary>
    /// When the part or its definition can't be found, the vessel's centre is used. Otherwise the
    /// part's rest centre is posed in the vessel's body frame, then rotated by the vessel angle and
    /// offset by the vessel position.
    /// </summary>
    public static Vec2D PartWorldPosition(Vessel vessel, string instanceId)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(instanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        if (part == null || def == null)
        {
            return vessel.State.Position;
        }
        Vec2D bodyOffset = VesselPoseSnapshot.For(vessel).TransformBodyPoint(
            part.InstanceId, VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def));
        double cos = Math.Cos(vessel.State.Angle);
        double sin = Math.Sin(vessel.State.Angle);
        return vessel.State.Position + bodyOffset.Rotated(cos, sin);
    }
}
