/*
 * Resolves bomb blasts through one routine, DetonateAt, reached from four entry points: pending
 * impact requests, direct detonation of a carried bomb, blasts replayed from a shared world, and
 * forced strikes. DetonateAt first applies the edit-policy and shared-world bomb gates. It then
 * announces the blast so the host can replay it, carves a crater for low bursts on solid bodies,
 * and wrecks and pushes nearby vessels. It also breaks up the carrying vessel, removes the spent
 * bomb part and finally posts a BombDetonatedEvent. world.SimEvents is both the queue read here
 * and the list every outcome is written to.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Instantaneous bomb blasts layered on the nuclear-blast model.
/// </summary>
public static class BombDetonationResolver
{
    public const double BlastRadiusMetres = 1_200;
    public const double PeakImpulseSpeed = 900;
    public const double CraterDepthMetres = 220;
    public const double CraterRadiusMetres = 900;
    public const double CraterMaxAltitudeMetres = 600;

    public static string BombsOffNotice => Loc.T("Bombs are off in this shared world. The host can allow them in the pause menu.");

    public static void ConsumeImpactRequests(WorldState world)
    {
        // The count is taken before the loop because DetonateAt appends notices and blast events
        // to this same list. Those new events are left for later passes instead of being walked
        // here.
        int count = world.SimEvents.Count;
        for (int i = 0; i < count; i++)
        {
            if (world.SimEvents[i] is not BombImpactDetonationRequestedEvent request)
            {
                continue;
            }
            // TryTakeRequest marks the request consumed, so the same request never detonates
            // twice. It can still succeed with a null vessel when the bomb part no longer exists.
            // In that case the blast goes off at the recorded position with no carrier to break
            // up.
            if (!BombImpactResolver.TryTakeRequest(world, request, out var vessel, out var partId))
            {
                continue;
            }
            DetonateAt(
                world,
                request.PrimaryBody,
                request.WorldPosition,
                request.YieldKilotons,
                vessel,
                partId,
                request.VesselId,
                replicated: false,
                interstellarLocalFrame: request.InterstellarLocalFrame,
                conventional: request.Conventional);
        }
    }

    /// <summary>
    /// Returns false without side effects when the vessel has left the world, the instance id is
    /// not on its blueprint, or the part is not a bomb. Position, yield and frame are read from the
    /// vessel as it is at this moment.
    /// </summary>
    public static bool Detonate(WorldState world, Vessel source, string bombInstanceId, string originVesselId)
    {
        GridPart? part = source.Blueprint?.ByInstanceId(bombInstanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        if (!world.ContainsVessel(source) || part == null || def?.Category != PartCategory.Bomb)
        {
            return false;
        }

        return DetonateAt(
            world,
            source.PrimaryBody,
            BombImpactResolver.PartWorldPosition(source, bombInstanceId),
            BombYield.Effective(part, def),
            source,
            bombInstanceId,
            originVesselId,
            replicated: false,
            interstellarLocalFrame: world.Galaxy.IsInterstellar(source.Id),
            conventional: BombYield.IsConventional(def));
    }

    /// <summary>
    /// Only events flagged as replicated are applied, and an unknown body id returns false. A
    /// non-finite impulse scale becomes 1, and others are clamped to 0..1, so a replay can never
    /// push harder than a local blast. Passing replicated skips the policy and bomb gates and does
    /// not re-announce the blast.
    /// </summary>
    public static bool ApplyReplicated(WorldState world, NukeDetonatedEvent blast)
    {
        if (!blast.Replicated)
        {
            return false;
        }

        CelestialBody? primary = world.SolarSystem.TryById(blast.BodyId);
        return primary != null && DetonateAt(
            world,
            primary,
            blast.Position,
            BlastYield(blast.YieldKilotons),
            source: null,
            bombInstanceId: "",
            originVesselId: "",
            replicated: true,
            impulseScale: double.IsFinite(blast.ImpulseScale) ? Math.Clamp(blast.ImpulseScale, 0, 1) : 1,
            conventional: blast.Conventional);
    }

    /// <summary>
    /// Strikes pass overrideRules, so neither the permanent-edit gate nor the shared-world bomb
    /// setting can block them. With no source vessel nothing is broken up or removed. The target's
    /// id is recorded as the origin and decides the interstellar frame. Conventional is left false.
    /// </summary>
    public static bool DetonateStrike(
        WorldState world,
        CelestialBody primary,
        Vec2D position,
        double yieldKilotons,
        string targetVesselId,
        double impulseScale)
    {
        return DetonateAt(
            world,
            primary,
            position,
            yieldKilotons,
            source: null,
            bombInstanceId: "",
            originVesselId: targetVesselId,
            replicated: false,
            overrideRules: true,
            impulseScale: impulseScale,
            interstellarLocalFrame: world.Galaxy.IsInterstellar(targetVesselId));
    }

    /// <summary>
    /// Example traces: NaN becomes 15, 100000 becomes 50000, and 0 or a negative yield becomes
    /// 1e-6.
    /// </summary>
    private static double BlastYield(double kilotons)
        => double.IsFinite(kilotons) ? Math.Clamp(kilotons, 1e-6, 50_000) : 15;

    private static bool DetonateAt(
        WorldState world,
        CelestialBody primary,
        Vec2D position,
        double yieldKilotons,
        Vessel? source,
        string bombInstanceId,
        string originVesselId,
        bool replicated,
        bool overrideRules = false,
        double impulseScale = 1,
        bool interstellarLocalFrame = false,
        bool conventional = false)
    {
        // The edit policy is checked before the bomb setting. A world that forbids permanent edits
        // therefore shows the private-timeline notice rather than a bomb refusal.
        if (!WorldEditPolicy.AllowsPermanentEdits(world) && !replicated && !overrideRules)
        {
            world.SimEvents.Add(new SessionNoticeEvent { Text = WorldState.PrivateTimelineEditNotice });
            return false;
        }

        // In a shared world bombs stay off unless the host allows them; strikes and replays are exempt.
        if (world.SharedWorld && !replicated && !overrideRules && !world.SharedRules.AllowBombs)
        {
            // The refusal names the source vessel, else the origin id. WasActive is set only for a
            // non-empty id that matches the active vessel.
            string vesselId = source?.Id ?? originVesselId;
            world.SimEvents.Add(new BombRefusedEvent
            {
                VesselId = vesselId,
                WasActive = vesselId.Length > 0 && world.ActiveVesselId == vesselId,
            });
            return false;
        }

        // Tell the host first, so it replays this on its own copy.
        if (world.SharedWorld && !replicated && !interstellarLocalFrame)
        {
            // Blasts in an interstellar local frame are not announced. VesselId is null when there
            // is neither a source nor an origin id.
            world.SimEvents.Add(new NukeDetonatedEvent
            {
                BodyId = primary.Id,
                Position = position,
                YieldKilotons = yieldKilotons,
                VesselId = source?.Id ?? (originVesselId.Length > 0 ? originVesselId : null),
                ImpulseScale = impulseScale,
                Conventional = conventional
            });
        }

        // Position is body-centred, so altitude is the distance from the centre minus the surface
        // radius under that angle. A negative altitude means the point is below the surface.
        double angle = Math.Atan2(position.Y, position.X);
        double distance = position.Length;
        double altitude = interstellarLocalFrame
            ? double.PositiveInfinity
            : distance - primary.SurfaceRadiusAt(angle);
        // Radius and peak speed scale linearly with this factor. For example, a factor of 2 gives
        // a 2,400 m radius and 1,800 m/s.
        double height = NuclearBlastModel.Scale(yieldKilotons);
        double blastRadius = BlastRadiusMetres * height;
        double peakImpulseSpeed = PeakImpulseSpeed * height;
        // Interstellar frames and bodies without an atmosphere give zero density.
        double density = interstellarLocalFrame ? 0 : primary.Atmosphere?.DensityAtAltitude(altitude) ?? 0;
        // Only solid bodies, those with no Gas, crater. The burst must be at or below the altitude
        // limit for that yield and type, so buried bursts qualify as well.
        bool burstUnderground = !interstellarLocalFrame
            && primary.Gas == null
            && altitude <= NuclearBlastModel.CraterMaxAltitudeMetres(yieldKilotons, conventional);
        string? originId = source?.Id;
        // A burst at the surface leaves its hole, and the hole reaches farther for a bigger bomb. A
        // high-altitude burst leaves nothing.
        if (burstUnderground)
        {
            // Dividing the metre radius by the distance from the centre turns it into an angular
            // width at the burst. For example, 900 m at 600,000 m gives 0.0015. The Math.Max guard
            // avoids dividing by zero at the centre.
            primary.CarveCrater(
                new Crater(angle, NuclearBlastModel.CraterRadiusMetres(yieldKilotons, conventional) / Math.Max(distance, 1), NuclearBlastModel.CraterDepthMetres(yieldKilotons, conventional)));
        }

        double impulseRange = blastRadius * NuclearBlastModel.ImpulseRangeFactor(density);
        // Only conventional bombs at full impulse scale wreck their surroundings. A replay on a
        // private timeline skips this, by the same rule used for the push below.
        if (conventional && impulseScale >= 1 && (!replicated || !world.PrivateTimeline))
        {
            NuclearBlastResolver.Wreck(
                world,
                interstellarLocalFrame ? null : primary,
                position,
                impulseRange,
                interstellarLocalFrame,
                source);
        }
        if (source != null)
        {
            // The vessel is woken so that later physics steps act on the blast.
            source.Sleeping = false;
            Vessel? carrier = null;
            // An indestructible source is not damaged. A vessel with unbreakable parts loses only
            // its breakable ones. Any other vessel is shattered, and the fragment that holds the
            // bomb becomes the carrier from which it is removed.
            if (!world.IndestructibleFor(source)
                && !DestroyBreakableParts(world, source, bombInstanceId, position, peakImpulseSpeed))
            {
                var wrecks = BreakupResolver.Shatter(world, source, new ImpactWithBody { BodyName = primary.DisplayName }, 
                    impactSpeed: peakImpulseSpeed);
                for (int i = 0; i < wrecks.Count; i++)
                {
                    if (wrecks[i].Part.InstanceId == bombInstanceId)
                    {
                        carrier = wrecks[i].Vessel;
                        break;
                    }
                }
            }

            // The source itself is used when no fragment holds the bomb and it is still in the
            // world. This covers indestructible vessels and partial destruction.
            if (carrier == null && world.ContainsVessel(source))
            {
                carrier = source;
            }
            if (carrier != null)
            {
                RemoveDetonatedBomb(world, carrier, bombInstanceId);
            }
        }

        if (!replicated || !world.PrivateTimeline)
        {
            if (interstellarLocalFrame)
            {
                // Only the push speed is scaled by impulseScale, while the reach stays the full
                // impulse range.
                NuclearBlastResolver.ApplyInterstellar(
                    world, position, impulseRange, peakImpulseSpeed * impulseScale);
            }
            else
            {
                NuclearBlastResolver.Apply(
                    world, primary, position, impulseRange, peakImpulseSpeed * impulseScale);
            }
        }

        // OriginVesselId is who fired, or the strike target. CarrierVesselId is the physical
        // source and is null for replays and strikes.
        world.SimEvents.Add(new BombDetonatedEvent
        {
            PrimaryBody = primary,
            Position = position,
            SimTime = world.SimTime,
            YieldKilotons = yieldKilotons,
            BlastRadiusMetres = blastRadius,
            Conventional = conventional,
            Atmospheric = NuclearBlastModel.IsAtmospheric(density),
            GroundBurst = burstUnderground,
            OriginVesselId = originVesselId,
            CarrierVesselId = originId,
        });
        return true;
    }

    /// <summary>
    /// Returns true only when it destroyed a proper subset of parts itself, and false tells the
    /// caller to shatter the whole vessel. The bomb is always in the list, even when it is
    /// unbreakable. For example, with 5 parts of which 2 are unbreakable, one of them the bomb, 4
    /// parts are destroyed and 1 survives. If the bomb is the only unbreakable part, the list
    /// covers every part and false is returned.
    /// </summary>
    private static bool DestroyBreakableParts(
        WorldState world,
        Vessel carrier,
        string bombInstanceId,
        Vec2D blastPoint,
        double blastSpeed)
    {
        GridBlueprint? blueprint = carrier.Blueprint;
        if (blueprint == null || !VesselBlueprintRuntimeInfo.Of(blueprint).AnyPartUnbreakable)
        {
            return false;
        }

        var breakable = new System.Collections.Generic.List<GridPart>(blueprint.Parts.Count);
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            if (!part.Unbreakable || part.InstanceId == bombInstanceId)
            {
                breakable.Add(part);
            }
        }
        if (breakable.Count >= blueprint.Parts.Count)
        {
            return false;
        }

        ImpactBreakupResolver.DestroyParts(world, carrier, breakable, blastPoint, blastSpeed);
        return true;
    }

    private static void RemoveDetonatedBomb(WorldState world, Vessel carrier, string bombInstanceId)
    {
        // The bomb may already be gone, destroyed by DestroyBreakableParts or the breakup. Nothing
        // is then left to remove.
        if (!world.ContainsVessel(carrier) || carrier.Blueprint?.ByInstanceId(bombInstanceId) == null)
        {
            return;
        }
        if (carrier.Blueprint.Parts.Count > 1)
        {
            // The part is removed from both the blueprint side and the runtime state, so the two
            // stay in step.
            PartDestructionResolver.Remove(world, carrier, bombInstanceId, WorldIncidentKind.Destroyed, "bm");
            VesselRuntimeState.RemovePart(carrier.State, bombInstanceId);
            return;
        }

        // A vessel made only of the bomb is removed whole. When it was the active vessel, control
        // moves to the nearest debris around the same primary.
        bool wasActive = world.ActiveVesselId == carrier.Id;
        world.RemoveVessel(carrier);
        if (!wasActive)
        {
            return;
        }
        Vessel? next = null;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel candidate = world.Vessels[i];
            if (candidate.Kind != VesselKind.Debris || !ReferenceEquals(candidate.PrimaryBody, carrier.PrimaryBody))
            {
                continue;
            }
            // Squared distances are enough for picking the nearest one. The removed carrier's last
            // position is still read from its state.
            double distance = (candidate.State.Position - carrier.State.Position).LengthSquared;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                next = candidate;
            }
        }
        if (next != null)
        {
            world.ActiveVesselId = next.Id;
        }
    }
}
