using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
///  The one place that crews change hands (EVA out, boarding back in).
///  Exit takes the named astronaut out of the seat he is in, rebuilds the source
///  with the smaller crew and spawns a small astronaut vessel beside the cabin.
///  Boarding puts the suit's crew member back into a free cabin seat and removes
///  the astronaut vessel from the world.
/// </summary>
public static class EvaResolver
{
    // Clearance every EVA spawn keeps from the cabin it leaves and from other craft.
    private const double ExitClearanceMetres = 0.3;

    // How far off a craft you may stand and still see the chance to walk into it:
    // the offer is not reserved for a foot on the hatch.
    private const double BoardNoticeMetres = 1.5;

    /// <summary>
    ///  Where a candidate failed, so the pilot sees *why* nothing is offered
    ///  rather than a crew member who stops obeying orders.
    /// </summary>
    public static Action<string>? BoardDebug;

    /// <summary>
    ///  How far an exit spot may be moved off its nominal place: along its hatch
    ///  axis (slide) and, for the side hatches, lifted as well.
    /// </summary>
    private static readonly double[] ExitSlides = { 0.0, 0.2, 0.4, 0.6 };
    /// <summary>
    /// One lift equals the clearance. The largest pair, a 0.6 slide plus a 1.2 lift, sets
    /// MaxExitNudgeMetres at 1.8 m.
    /// </summary>
    private static readonly double[] ExitLifts = { 0.0, ExitClearanceMetres, 0.6, 0.9, 1.2 };

    /// <summary>
    ///  Every (slide, lift) pair in the order the walk tries them: by total
    ///  displacement, the smaller slide first on a tie.
    /// </summary>
    private static readonly (double Slide, double Lift)[] ExitNudges = BuildExitNudges();

    /// <summary>
    ///  The farthest the nudges can move an exit spot; entry only tries the hatch
    ///  sides the astronaut is within that reach of.
    /// </summary>
    private static readonly double MaxExitNudgeMetres =
        ExitSlides[^1] + ExitLifts[^1];

    /// <summary>
    ///  How much of the suit may overlap the cabin it left: the suit box is
    ///  shrunk by this much before it is tested against the source's parts.
    /// </summary>
    private const double ExitOverlapMarginMetres = 0.05;

    public static Vessel? Exit(WorldState world, Vessel source, string partInstanceId, string crewMemberId)
    {
        var blueprint = source.Blueprint;
        var part = blueprint?.ByInstanceId(partInstanceId);
        if (blueprint == null || part == null) return null;
        // A dead drive cannot open the hatch, so power comes before the split.
        if (!VesselPower.HasElectricPower(source)) return null;

        var def = PartCatalog.Resolve(part);
        if (def?.Crew == null) return null;
        var astronautDef = PartCatalog.TryById("astronaut");
        if (astronautDef == null) return null;

        if (!source.State.CrewByPart.TryGetValue(partInstanceId, out var seated)) return null;
        // Strap-in order is not a rule here: EVA names who is leaving.
        var at = -1;
        for (var i = 0; i < seated.Count; i++)
            if (seated[i].Id == crewMemberId) { at = i; break; }
        if (at < 0) return null;
        var member = seated[at];

        var frame = LocalFrame.Around(source.State);
        // The spot is found before any crew change, so a blocked exit leaves the seat untouched.
        if (!TryFindExitSpot(world, frame, source, part, def, astronautDef, out var localPosition,
                out var localVelocity, out var facing, out var walkFacing))
        {
            // Every hatch side is blocked: there is no spot to step out to.
            world.SimEvents.Add(new EvaHatchesBlockedEvent
            {
                VesselId = source.Id,
                CrewName = member.Name,
                WasActive = world.ActiveVesselId == source.Id,
            });
            return null;
        }

        // Crew leaves this seat.
        var stayed = new CrewMember[seated.Count - 1];
        var n = 0;
        for (var i = 0; i < seated.Count; i++) if (i != at) stayed[n++] = seated[i];
        source.State.CrewByPart[partInstanceId] = stayed;

        // Physics is rebuilt for the smaller crew before the suit is spawned beside it.
        source.RebuildPhysics();

        var suit = AstronautBlueprint(member);
        // The spot is relative to the source's local frame and ToPrecise carries it out. The suit
        // shares the source's primary body.
        var astronaut = new Vessel(FreshEvaId(world, member.Id), source.PrimaryBody, new VesselState
        {
            PrecisePosition = frame.ToPrecise(localPosition),
            Velocity = localVelocity,
            Angle = facing,
            AngularVelocity = 0,
            Throttle = 0,
            EngineOn = false,
            RcsEnabled = true,
            AtmosphericEntryHeatingActive = source.State.AtmosphericEntryHeatingActive,
            Astronaut = new AstronautRuntimeState
            {
                CrewMemberId = member.Id,
                WalkFacing = walkFacing,
            },
        }, suit, member.Name)
        { Kind = VesselKind.Astronaut };

        astronaut.InheritLaunchLineage(source);

        // Boarding later reports this id as the suit's source vessel.
        astronaut.SplitSourceId = source.Id;
        // The view may be on another vessel; only a followed source hands it over.
        var followedSource = world.ActiveVesselId == source.Id;
        world.AddVessel(astronaut);
        // The astronaut starts right beside the cabin, so contacts between the two
        // are suppressed for a short while.
        var wakeUntil = world.SimTime + 0.75;
        OrbitalContactResolver.SuppressPair(world, source.Id, astronaut.Id, wakeUntil);

        source.Rails = null;
        SleepResolver.WakeFromContact(source);
        if (followedSource)
            world.ActiveVesselId = astronaut.Id;

        world.SimEvents.Add(new EvaExitedEvent
        {
            CabinMissionRole = part.MissionRole,
            AstronautVesselId = astronaut.Id,
            SourceVesselId = source.Id,
            CrewName = member.Name,
            WasActive = followedSource,
        });
        return astronaut;
    }

    /// <summary>
    ///  Walk the astronaut back into the published board candidate. A successful
    ///  boarding clears the candidate.
    /// </summary>
    public static bool Board(WorldState world, Vessel astronaut)
    {
        // A failed attempt leaves the published candidate in place.
        var boarded = Board(world, astronaut, world.EvaBoardCandidate);
        if (boarded)
            world.EvaBoardCandidate = null;
        return boarded;
    }

    public static bool Board(WorldState world, Vessel astronaut, EvaBoardCandidate? candidate)
    {
        if (astronaut.Kind != VesselKind.Astronaut) return false;
        var member = astronaut.State.Astronaut;
        if (member == null || member.IsDead) return false;
        if (candidate == null) return false;

        var target = world.ById(candidate.VesselId);
        var part = target?.Blueprint?.ByInstanceId(candidate.PartInstanceId);
        if (target == null || part == null)
        {
            // A different primary body or a part that is not a cabin are refused without a debug
            // message.
            BoardDebug?.Invoke($"BOARD refused: candidate {candidate.VesselId} or its part is gone");
            return false;
        }
        // Both vessels must share the same primary body.
        if (!ReferenceEquals(target.PrimaryBody, astronaut.PrimaryBody)) return false;

        var def = PartCatalog.Resolve(part);
        if (def?.Crew == null) return false;

        // Power first: there is nothing to board into a craft with a dead drive.
        if (!VesselPower.HasElectricPower(target))
        {
            BoardDebug?.Invoke($"BOARD refused: {target.Id} has no electric power");
            return false;
        }

        // A cabin with no seat entry carries its launch crew, as the candidate search counts it, so
        // that crew is seated first and the boarder joins them.
        CrewSeats.SeedIfNeeded(target, world);
        var currentSeat = CrewSeats.OccupantsOf(target.State, part.InstanceId) ?? Array.Empty<CrewMember>();
        // Greater-or-equal also refuses a seat already over capacity.
        if (currentSeat.Count >= def.Crew.Capacity)
        {
            BoardDebug?.Invoke($"BOARD refused: {target.Id} seat is full ({currentSeat.Count}/{def.Crew.Capacity})");
            return false;
        }

        var astronautDef = PartCatalog.TryById("astronaut");
        // Ground access is judged on the whole hull gap. The hatch route is still tried first.
        if (astronautDef == null
            || !TryReachCabin(world, astronaut, target, part, def, astronautDef, CanBoardLandedCraft(world, target, BodyGap(astronaut, astronautDef, target, null)),
                out _))
        {
            BoardDebug?.Invoke($"BOARD refused: neither the hatch nor landed-craft access to {target.Id} cabin {part.InstanceId} is in reach");
            return false;
        }

        // The new member goes at the end of a fresh array, and those already seated keep their
        // order.
        var next = new CrewMember[currentSeat.Count + 1];
        for (var i = 0; i < currentSeat.Count; i++) next[i] = currentSeat[i];
        next[currentSeat.Count] = new CrewMember(
            // The suit remembers which crew member it carries.
            member.CrewMemberId, astronaut.Name, EvaSidearm.Armed(astronaut), CrewSpecies.OfSuit(astronaut));

        target.State.CrewByPart[part.InstanceId] = next;
        target.RebuildPhysics();
        // Same reasoning as Exit: crew changing hands changes the resting pose.
        target.Rails = null;
        // Warp suspension is lifted too, so the target simulates with its new crew at once.
        target.SuspendedByWarp = false;
        SleepResolver.WakeFromContact(target);

        // Both view and navigation focus must be read before the suit is removed.
        var followed = world.ActiveVesselId == astronaut.Id;
        RockResolver.StowOnBoard(world, target, part.InstanceId, member, followed);

        var hadTargetFocus = followed && world.NavTargetVesselId == target.Id;

        // Before the suit leaves the sim: where he came aboard, relative to the target.
        var frame = LocalFrame.Around(target.State);
        var offset = frame.Position(astronaut.State) - frame.Position(target.State);

        world.RemoveVessel(astronaut);

        // Only re-point the view if it was on him (the same rule Exit follows).
        if (followed || world.ActiveVesselId == astronaut.Id)
            world.ActiveVesselId = target.Id;
        // The navigation target was the ship just boarded; clear it.
        if (hadTargetFocus)
            world.SetNavTargetVessel(null);

        world.SimEvents.Add(new EvaBoardedEvent
        {
            CabinMissionRole = part.MissionRole,
            TargetVesselId = target.Id,
            SourceVesselId = astronaut.SplitSourceId,
            AstronautOffsetFromTarget = offset,
            CrewName = astronaut.Name,
            WasActive = followed,
        });
        return true;
    }

    /// <summary>
    ///  Look for something to walk into and publish it, together with the reason
    ///  the nearest refused craft could not be boarded. The previous records are
    ///  handed in so an unchanged result keeps its identity.
    /// </summary>
    public static void UpdateBoardCandidate(WorldState world, Vessel active)
    {
        (world.EvaBoardCandidate, world.EvaBoardBlocked) =
            FindBoardCandidate(world, active, world.EvaBoardCandidate, world.EvaBoardBlocked);
    }

    /// <summary>
    ///  The nearest cabin the astronaut can reach that still has a free seat. A craft
    ///  qualifies if it is not an astronaut, shares his primary body, lies within
    ///  notice range, has power and a cabin whose hatch (or, for a landed craft, an
    ///  exit spot) is in reach. When nothing qualifies, the nearest refusal is reported.
    /// </summary>
    public static (EvaBoardCandidate? Candidate, EvaBoardBlock? Blocked) FindBoardCandidate(
        WorldState world, Vessel pilot, EvaBoardCandidate? previousCandidate = null, EvaBoardBlock? previousBlocked = null)
    {
        // Dead crew must not publish or retain a board candidate.
        if (pilot.Kind != VesselKind.Astronaut || pilot.State.Astronaut is not { IsDead: false }) return (null, null);
        var suitDef = PartCatalog.TryById("astronaut");
        if (suitDef == null) return (null, null);

        EvaBoardCandidate? best = null;
        var bestGap = double.PositiveInfinity;
        // What the nearest refused craft said no to, found in the same pass as the board.
        EvaBoardBlock? blocked = null;
        var blockedDistance = double.PositiveInfinity;
        var vessels = world.Vessels;
        for (var vi = 0; vi < vessels.Count; vi++)
        {
            var vessel = vessels[vi];
            if (ReferenceEquals(vessel, pilot)) continue;
            if (vessel.Kind == VesselKind.Astronaut) continue;
            if (!ReferenceEquals(vessel.PrimaryBody, pilot.PrimaryBody)) continue;
            var blueprint = vessel.Blueprint;
            if (blueprint == null) continue;

            var physics = VesselRuntimePhysics.Of(vessel);
            // Coarse cull by centre distance: bounding radius plus the 1.5 m notice plus the suit
            // height. The hull gap below is the precise test.
            var radius = physics.BoundingRadius + BoardNoticeMetres + suitDef.Height;
            var frame = LocalFrame.Around(pilot.State);
            var offsetV = frame.Position(vessel.State) - frame.Position(pilot.State);
            if (offsetV.Length > radius) continue;
            var hullGap = BodyGap(pilot, suitDef, vessel, null);
            if (hullGap > BoardNoticeMetres) continue;
            // A ghost craft has no physics to board into; the candidate is withheld
            // until it is back in sync.
            if (vessel.Ghost)
            {
                // A ghost is reported as out of sync only when it has a cabin.
                if (HasCabin(VesselBlueprintRuntimeInfo.Of(blueprint))) NoteBlock(EvaBoardBlockReason.OutOfSync);
                continue;
            }
            // Crew transfer over a hatch needs electric power.
            if (!VesselPower.HasElectricPower(vessel))
            {
                // NoPower is noted even for a craft with no cabin.
                NoteBlock(EvaBoardBlockReason.NoPower);
                continue;
            }

            var info = VesselBlueprintRuntimeInfo.Of(blueprint);
            var groundAccess = CanBoardLandedCraft(world, vessel, hullGap);
            var cabins = 0;
            var seatSpares = 0;
            var hatchBlocked = false;
            for (var p = 0; p < info.Parts.Count; p++)
            {
                var entry = info.Parts[p];
                var def = entry.Def;
                if (def.Crew == null) continue;
                cabins++;

                var capacity = def.Crew.Capacity;
                var currentSeat = CrewSeats.OccupantsOf(vessel.State, entry.Part.InstanceId);
                // A cabin with no recorded seat counts its launch crew as aboard.
                var occupants = currentSeat?.Count ?? CrewSeats.EffectiveLaunchCount(def, entry.Part);
                if (occupants >= capacity) continue;
                seatSpares++;

                if (!TryReachCabin(world, pilot, vessel, entry.Part, def, suitDef, groundAccess, out var offered))
                {
                    // A cabin that is near but has no free spot beside its hatch is blocked.
                    if (!hatchBlocked
                        && (groundAccess || BodyGap(pilot, suitDef, vessel, entry.Part) <= BoardNoticeMetres)
                        && !TryFindExitSpot(world, LocalFrame.Around(vessel.State), vessel, entry.Part, def, suitDef,
                            out _, out _, out _, out _, pilot))
                        hatchBlocked = true;
                    continue;
                }
                // Strict less-than keeps the earlier vessel and part on an equal gap.
                if (offered < bestGap)
                {
                    bestGap = offered;
                    // Same cabin, same candidate as last publish: hand back the record already held.
                    best = previousCandidate != null
                        && previousCandidate.VesselId == vessel.Id
                        && previousCandidate.PartInstanceId == entry.Part.InstanceId
                        && previousCandidate.VesselName == vessel.Name
                        ? previousCandidate
                        : new EvaBoardCandidate(vessel.Id, entry.Part.InstanceId, vessel.Name);
                }
            }

            // Why nothing could be boarded here: no cabin at all, every seat taken,
            // or a hatch with no room beside it.
            if (seatSpares == 0)
                NoteBlock(cabins == 0 ? EvaBoardBlockReason.NoCabin : EvaBoardBlockReason.NoFreeSeat);
            else if (hatchBlocked)
                NoteBlock(EvaBoardBlockReason.HatchBlocked);

            // Local function over the current vessel and its hull gap. The nearest refusal wins,
            // and the first one on a tie.
            void NoteBlock(EvaBoardBlockReason reason)
            {
                if (hullGap >= blockedDistance) return;
                blockedDistance = hullGap;
                // A vessel still refused for the same reason keeps the same record.
                blocked = previousBlocked is not null
                    && previousBlocked.VesselId == vessel.Id
                    && previousBlocked.Reason == reason
                    && previousBlocked.VesselName == vessel.Name
                    ? previousBlocked : new EvaBoardBlock(vessel.Id, vessel.Name, reason);
            }
        }
        // A refusal is reported only when nothing can be boarded.
        return (best, best == null ? blocked : null);
    }

    private static bool HasCabin(VesselBlueprintRuntimeInfo info)
    {
        for (var p = 0; p < info.Parts.Count; p++)
            if (info.Parts[p].Def.Crew != null) return true;
        return false;
    }

    /// <summary>
    ///  The nearest gap between the astronaut's box and the bounding boxes of the
    ///  target's posed parts, in the target's body frame - zero while hull and suit
    ///  overlap. <paramref name="only"/> narrows the question to one part.
    /// </summary>
    private static double BodyGap(Vessel astronaut, PartDef astronautDef, Vessel target, GridPart? only)
    {
        var blueprint = target.Blueprint;
        // No blueprint, or an only part the vessel does not hold, yields positive infinity, which
        // every reach test rejects.
        if (blueprint == null) return double.PositiveInfinity;

        var framed = LocalFrame.Around(target.State);
        var offset = BodyLocal(framed, target, framed.Position(astronaut.State));
        var pose = VesselPoseSnapshot.For(target);
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        var best = double.PositiveInfinity;
        for (var p = 0; p < info.Parts.Count; p++)
        {
            var entry = info.Parts[p];
            if (only != null && !ReferenceEquals(entry.Part, only)) continue;
            // The posed rectangle, not the authored axes.
            var posed = new PosedRect(pose, entry.Part, entry.Def);
            // Widening the part bound by half the suit size turns the box-to-box gap into a
            // point-to-box gap for the suit centre.
            var gap = BoxGap(offset - posed.Centre,
                posed.BoundHalfW + astronautDef.Width * 0.5,
                posed.BoundHalfH + astronautDef.Height * 0.5);
            if (gap < best) best = gap;
        }
        return best;
    }

    /// <summary>
    ///  Distance from a centre offset to a box of the given half extents:
    ///  zero where the offset lies inside the box.
    /// </summary>
    private static double BoxGap(Vec2D offset, double halfW, double halfH)
    {
        // Example: offset (1.5, 0.2) against half extents (1, 1) gives dx 0.5 and dy 0, so the gap
        // is 0.5.
        var dx = Math.Max(Math.Abs(offset.X) - halfW, 0d);
        var dy = Math.Max(Math.Abs(offset.Y) - halfH, 0d);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>A frame point carried into that vessel's body axes.</summary>
    private static Vec2D BodyLocal(in LocalFrame frame, Vessel vessel, Vec2D point)
    {
        var delta = point - frame.Position(vessel.State);
        var cos = Math.Cos(vessel.State.Angle);
        var sin = Math.Sin(vessel.State.Angle);
        // Rotation by minus the vessel angle. Example: at angle π/2 a frame offset of (0, 1)
        // becomes (1, 0) in body axes.
        return new Vec2D(delta.X * cos + delta.Y * sin, -delta.X * sin + delta.Y * cos);
    }

    /// <summary>
    /// At rest means speed squared at most 1, spin at most 0.1, and surface contact within 0.5.
    /// </summary>
    private static bool CanBoardLandedCraft(WorldState world, Vessel target, double hullGap)
    {
        // No hullGap <= 0 term here: the bodies need not touch. A landed craft at rest
        // within notice range may be boarded from any free exit spot.
        return hullGap <= BoardNoticeMetres
            && !target.Ghost
            && target.State.Velocity.LengthSquared <= 1.0
            && Math.Abs(target.State.AngularVelocity) <= 0.1
            && SleepResolver.IsOnSurface(world, target, 0.5);
    }

    private static bool TryReachCabin(
        WorldState world, Vessel astronaut, Vessel target, GridPart part, PartDef def, PartDef astronautDef,
        bool groundAccess, out double gap)
    {
        // The hatch route measures the gap to the cabin part, while the landed route reports the
        // gap to the whole hull. Both feed the same nearest-candidate choice.
        if (TryReachOpenHatch(world, astronaut, target, part, def, astronautDef, out gap))
            return true;

        // No hatch in reach: a landed craft may still be boarded when there is a
        // free exit spot beside the cabin. A craft mid-air is not walkable this way.
        if (!groundAccess) return false;
        if (!TryFindExitSpot(world, LocalFrame.Around(target.State), target, part, def, astronautDef,
                out _, out _, out _, out _, astronaut))
            return false;
        gap = BodyGap(astronaut, astronautDef, target, null);
        return true;
    }

    /// <summary>
    ///  Entering is the same exterior question as leaving: the astronaut may join
    ///  from any side of the cabin. For each side near enough, the exit spots are
    ///  walked in the same order EVA uses; the first free one decides whether the
    ///  astronaut stands close enough to it.
    /// </summary>
    private static bool TryReachOpenHatch(
        WorldState world, Vessel astronaut, Vessel target, GridPart part, PartDef def,
        PartDef astronautDef, out double gap)
    {
        gap = BodyGap(astronaut, astronautDef, target, part);
        // Joining is for a suit already close to the cabin's hull.
        if (gap > 0.5) return false;

        var frame = LocalFrame.Around(target.State);
        var astronautBody = BodyLocal(frame, target, frame.Position(astronaut.State));
        var spots = new HatchSpots(target, part, def, astronautDef);
        for (var direction = 0; direction < 4; direction++)
        {
            // Coarse side filter. The box tested here uses the full suit width and height as half
            // extents. A side is skipped only when the astronaut is more than 0.5 + 1.8 = 2.3 m
            // outside it, where 1.8 is the largest slide plus the largest lift.
            if (BoxGap(astronautBody - spots.Body(target, part, def, direction, 0, 0),
                    astronautDef.Width, astronautDef.Height) > 0.5 + MaxExitNudgeMetres)
                continue;
            // Here the side is the outer loop and the nudges the inner, the reverse of
            // TryFindExitSpot, so each side offers its own first free spot.
            foreach (var (slide, lift) in ExitNudges)
            {
                // Only the side hatches are lifted.
                if (direction >= 2 && lift != 0) continue;
                var body = spots.Body(target, part, def, direction, slide, lift);
                if (!IsExitSpotFree(world, frame, target, astronautDef, PlaceExit(frame, target, body).Spot, astronaut))
                    continue;
                if (BoxGap(astronautBody - body, astronautDef.Width, astronautDef.Height) <= 0.5)
                    return true;
                // Only the first free spot on a side is judged. If he is not within 0.5 m of it,
                // that side is given up rather than tried at larger nudges.
                break;
            }
        }
        return false;
    }

    /// <summary>
    ///  Hatch position in the vessel's body frame, moved by <paramref name="extraLocalX"/>
    ///  along the part's own X axis. A mirrored part mirrors X before the part's
    ///  rotation is applied.
    /// </summary>
    private static Vec2D HatchBodyPoint(Vessel vessel, GridPart part, PartDef def, double extraLocalX)
    {
        var (scaleX, scaleY) = PartOrientation.ScaleFactors(def, part);
        // The extra offset is added after scaling, so it stays in metres and is mirrored together
        // with the hatch offset.
        var x = (def.Crew?.HatchOffsetX ?? 0d) * scaleX + extraLocalX;
        var y = (def.Crew?.HatchOffsetY ?? 0d) * scaleY;
        if (part.Mirrored) x = -x;
        // Masking with 3 maps any rotation count to a quarter turn, so -1 & 3 gives 3.
        var (rotatedX, rotatedY) = (part.Rotation & 3) switch
        {
            1 => (y, -x),
            2 => (-x, -y),
            3 => (-y, x),
            _ => (x, y),
        };
        // The part's Y is negated in body coordinates. The result then goes through the pose, so a
        // posed part carries its hatch with it.
        var body = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def) + new Vec2D(rotatedX, -rotatedY);
        return VesselPoseSnapshot.For(vessel).TransformBodyPoint(part.InstanceId, body);
    }

    /// <summary>
    ///  Candidate order is by total displacement, the smaller slide first on a tie.
    /// </summary>
    private static (double Slide, double Lift)[] BuildExitNudges()
    {
        // 4 slides by 5 lifts give 20 pairs. Sorted, they begin (0, 0), (0.2, 0), (0, 0.3), (0.4,
        // 0), (0.2, 0.3), then (0, 0.6) before (0.6, 0) on the 0.6 tie.
        var table = new List<(double Slide, double Lift)>(ExitSlides.Length * ExitLifts.Length);
        foreach (var slide in ExitSlides)
        foreach (var lift in ExitLifts)
            table.Add((slide, lift));
        table.Sort((a, b) =>
        {
            var span = (a.Slide + a.Lift).CompareTo(b.Slide + b.Lift);
            return span == 0 ? a.Slide.CompareTo(b.Slide) : span;
        });
        return table.ToArray();
    }

    private static bool TryFindExitSpot(
        WorldState world, in LocalFrame frame, Vessel source, GridPart part, PartDef def, PartDef astronautDef,
        out Vec2D position, out Vec2D velocity, out double angle, out double walkFacing, Vessel? ignore = null)
    {
        var spots = new HatchSpots(source, part, def, astronautDef);
        // Every side is tried at one nudge before any side is tried at a larger one, so a spot
        // near its nominal place wins over side order.
        foreach (var (slide, lift) in ExitNudges)
            for (var direction = 0; direction < 4; direction++)
            {
                // Only the side hatches are lifted.
                if (direction >= 2 && lift != 0) continue;
                var (spot, spotVelocity, facing) = PlaceExit(frame, source, spots.Body(source, part, def, direction, slide, lift));
                if (!IsExitSpotFree(world, frame, source, astronautDef, spot, ignore)) continue;
                position = spot;
                velocity = spotVelocity;
                angle = facing;
                // The suit faces -ExitSide only when it stands opposite the hatch side (direction
                // 1).
                walkFacing = direction == 1 ? -spots.ExitSide : spots.ExitSide;
                return true;
            }

        // On failure the outputs are zero and the walk facing falls back to the hatch side, so
        // callers must check the result.
        position = Vec2D.Zero;
        velocity = Vec2D.Zero;
        angle = 0;
        walkFacing = spots.ExitSide;
        return false;
    }

    /// <summary>
    ///  World position of a free exit spot beside the named cabin, or false when
    ///  the part is not a cabin or every spot is blocked.
    /// </summary>
    internal static bool TryFindHatchSpot(
        WorldState world, Vessel vessel, string partInstanceId,
        out Vec2D position, Vessel? ignore = null)
    {
        position = Vec2D.Zero;
        var part = vessel.Blueprint?.ByInstanceId(partInstanceId);
        var def = part == null ? null : PartCatalog.Resolve(part);
        var suitDef = PartCatalog.TryById("astronaut");
        if (part == null || def?.Crew == null || suitDef == null) return false;

        var frame = LocalFrame.Around(vessel.State);
        var found = TryFindExitSpot(
            world, frame, vessel, part, def, suitDef,
            out var spot, out _, out _, out _, ignore);
        // Unlike TryFindExitSpot, this position is in world coordinates.
        position = found ? frame.ToWorld(spot) : Vec2D.Zero;
        return found;
    }

    /// <summary>
    ///  One body-frame exit point turned into the astronaut's pose: carried into the
    ///  frame, moving with the hull point it leaves, and facing as the source does.
    /// </summary>
    private static (Vec2D Spot, Vec2D Velocity, double Facing) PlaceExit(
        in LocalFrame frame, Vessel source, Vec2D exitBody)
    {
        var cos = Math.Cos(source.State.Angle);
        var sin = Math.Sin(source.State.Angle);
        // Rotation by the source angle, the inverse of BodyLocal, carries the body offset into
        // frame axes.
        var worldBodyExit = exitBody.Rotated(cos, sin);
        var spot = frame.Position(source.State) + worldBodyExit;
        var angularVelocity = source.State.AngularVelocity;
        // The hull point's velocity includes the tangential part of the source's spin.
        var velocity = source.State.Velocity
            + Vec2D.SpinVelocity(angularVelocity, worldBodyExit);
        return (spot, velocity, source.State.Angle);
    }

    /// <summary>
    ///  Whether the astronaut's box at a candidate spot overlaps no part of the source
    ///  (ladders excepted), stays above the supporting surface and keeps clear of
    ///  every other vessel's parts.
    /// </summary>
    private static bool IsExitSpotFree(
        WorldState world,
        in LocalFrame frame,
        Vessel source,
        PartDef astronautDef,
        Vec2D spot,
        Vessel? ignore = null)
    {
        var blueprint = source.Blueprint;
        // A source with no blueprint counts as free, and the surface and other-vessel checks are
        // skipped.
        if (blueprint == null) return true;

        var local = BodyLocal(frame, source, spot);
        // Example: a 0.6 m wide suit is tested with a half-width of 0.25 m, so it may sink 0.05 m
        // into its own cabin.
        var halfW = astronautDef.Width * 0.5 - ExitOverlapMarginMetres;
        var halfH = astronautDef.Height * 0.5 - ExitOverlapMarginMetres;
        var pose = VesselPoseSnapshot.For(source);
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        for (var p = 0; p < info.Parts.Count; p++)
        {
            var entry = info.Parts[p];
            // Ladders are skipped so a spot on a ladder is not refused.
            if (AstronautClimbResolver.IsLadder(entry.Def)) continue;
            if (new PosedRect(pose, entry.Part, entry.Def).Overlaps(local, halfW, halfH)) return false;
        }

        var worldSpot = frame.ToWorld(spot);
        var altitude = worldSpot.Length;
        // Zero, non-finite and interstellar positions skip the surface test. Otherwise the spot
        // may not lie more than 1e-6 below the support radius at its bearing.
        if (altitude > 1e-6 && double.IsFinite(altitude) && !world.Galaxy.IsInterstellar(source.Id))
        {
            var support = SurfaceContactResolver.SupportRadiusAt(
                world, source, Math.Atan2(worldSpot.Y, worldSpot.X), altitude);
            if (altitude < support - 1e-6) return false;
        }

        var suitRadius = astronautDef.Width * 0.5;
        var vessels = world.Vessels;
        for (var vi = 0; vi < vessels.Count; vi++)
        {
            var other = vessels[vi];
            if (ReferenceEquals(other, source) || ReferenceEquals(other, ignore)) continue;
            if (!ReferenceEquals(other.PrimaryBody, source.PrimaryBody)) continue;
            var otherBlueprint = other.Blueprint;
            if (otherBlueprint == null) continue;

            // Coarse cull. Only vessels whose bounding circle, widened by the suit half-width and
            // the 0.3 m clearance, reaches the spot are tested part by part.
            var reach = VesselRuntimePhysics.Of(other).BoundingRadius + suitRadius + ExitClearanceMetres;
            if ((spot - frame.Position(other.State)).Length > reach) continue;

            var otherLocal = BodyLocal(frame, other, spot);
            var otherPose = VesselPoseSnapshot.For(other);
            var otherInfo = VesselBlueprintRuntimeInfo.Of(otherBlueprint);
            for (var p = 0; p < otherInfo.Parts.Count; p++)
            {
                var entry = otherInfo.Parts[p];
                // Against other vessels the suit counts as a circle of its half-width, not a box.
                // A part at exactly that distance does not block.
                if (new PosedRect(otherPose, entry.Part, entry.Def).DistanceSquaredTo(otherLocal) < suitRadius * suitRadius)
                    return false;
            }
        }
        return true;
    }

    internal static double AngleWithNoseAlong(Vec2D dir) => dir.NoseAngle();

    private static string FreshEvaId(WorldState world, string crewMemberId)
    {
        var spawnIds = world.SpawnIds;
        // A spawn-id source, when present, takes precedence over the derived name.
        if (spawnIds != null) return spawnIds.Next("");

        var baseId = world.VesselIdSalt.Length == 0
            ? "eva-" + crewMemberId
            : "eva-" + world.VesselIdSalt + "-" + crewMemberId;
        if (!world.IsVesselIdInUse(baseId)) return baseId;
        // Example: if eva-<id> and eva-<id>-1 are taken, the result is eva-<id>-2.
        var suffix = 1;
        while (world.IsVesselIdInUse($"{baseId}-{suffix}")) suffix++;
        return $"{baseId}-{suffix}";
    }

    /// <summary>
    /// Position, velocity and angle are left at their defaults for the caller to set.
    /// </summary>
    public static Vessel NewAstronaut(WorldState world, CrewMember member, CelestialBody body) =>
        new Vessel(FreshEvaId(world, member.Id), body, new VesselState
        {
            Throttle = 0,
            RcsEnabled = true,
            Astronaut = new AstronautRuntimeState
            {
                CrewMemberId = member.Id,
                WalkFacing = 1,
            },
        }, AstronautBlueprint(member), member.Name)
        { Kind = VesselKind.Astronaut };

    private static GridBlueprint AstronautBlueprint(CrewMember member) => new GridBlueprint
    {
        Name = member.Name,
        Parts = new[]
        {
            new GridPart
            {
                // One part at the grid origin, its id built from the crew id. It carries the
                // member's sidearm damage.
                InstanceId = "suit-" + member.Id,
                CatalogId = CrewSpecies.SuitPartId(member.Species),
                GridX = 0,
                GridY = 0,
                WeaponDamage = member.SidearmDamage,
            },
        },
    };

    /// <summary>A part's rectangle as posed in its vessel's body frame.</summary>
    private readonly struct PosedRect
    {
        private static readonly Vec2D UnitX = new Vec2D(1, 0);

        public readonly Vec2D Centre;
        private readonly Vec2D _axis;
        private readonly double _halfW;
        private readonly double _halfH;

        public PosedRect(VesselPoseSnapshot pose, GridPart part, PartDef def)
        {
            var (width, height) = PartPlacement.RotatedMetres(def, part);
            Centre = pose.PartCentreBodyLocal(part, def);
            _axis = pose.TransformBodyDirection(part.InstanceId, UnitX);
            _halfW = width * 0.5;
            _halfH = height * 0.5;
        }

        /// <summary>
        /// This is the axis-aligned bound of the turned rectangle. Example: axis (0.707, 0.707)
        /// with half extents 1 and 0.5 gives about 1.06 on both axes.
        /// </summary>
        public double BoundHalfW => Math.Abs(_axis.X) * _halfW + Math.Abs(_axis.Y) * _halfH;

        public double BoundHalfH => Math.Abs(_axis.Y) * _halfW + Math.Abs(_axis.X) * _halfH;

        /// <summary>Whether an axis-aligned box around <paramref name="point"/> overlaps this rectangle.</summary>
        public bool Overlaps(Vec2D point, double halfW, double halfH)
        {
            // Separating-axis test, on body X and Y first and then on the part's own two axes.
            // Boxes that only share an edge do not overlap.
            var delta = point - Centre;
            if (Math.Abs(delta.X) >= halfW + BoundHalfW) return false;
            if (Math.Abs(delta.Y) >= halfH + BoundHalfH) return false;
            var axisX = Math.Abs(_axis.X);
            var axisY = Math.Abs(_axis.Y);
            if (Math.Abs(delta.X * _axis.X + delta.Y * _axis.Y) >= _halfW + axisX * halfW + axisY * halfH) return false;
            return Math.Abs(-delta.X * _axis.Y + delta.Y * _axis.X) < _halfH + axisY * halfW + axisX * halfH;
        }

        public double DistanceSquaredTo(Vec2D point)
        {
            var delta = point - Centre;
            // Distance to the turned rectangle, which is zero anywhere inside it.
            var along = Math.Max(Math.Abs(delta.X * _axis.X + delta.Y * _axis.Y) - _halfW, 0d);
            var across = Math.Max(Math.Abs(-delta.X * _axis.Y + delta.Y * _axis.X) - _halfH, 0d);
            return along * along + across * across;
        }
    }

    /// <summary>
    ///  The exit spots around one cabin in its vessel's body frame: two beside the
    ///  hatch (directions 0 and 1, on the hatch side and opposite it) and two
    ///  beyond the cabin's ends (directions 2 and 3).
    /// </summary>
    private readonly struct HatchSpots
    {
        public readonly double ExitSide;
        private readonly double _lateral;
        private readonly double _vertical;
        private readonly Vec2D _cabinCentre;

        public HatchSpots(Vessel source, GridPart part, PartDef def, PartDef astronautDef)
        {
            // Side reach uses the unposed effective width, vertical reach the posed bound.
            // Example: a 2 m cabin with a 0.6 m suit puts side spots 1 + 0.3 + 0.3 = 1.6 m out
            // along the part's X.
            var (width, _) = PartOrientation.EffectiveMetres(def, part);
            var cabin = new PosedRect(VesselPoseSnapshot.For(source), part, def);
            _lateral = width * 0.5 + astronautDef.Width * 0.5 + ExitClearanceMetres;
            _vertical = cabin.BoundHalfH + astronautDef.Height * 0.5 + ExitClearanceMetres;
            ExitSide = part.Mirrored ? -1 : 1;
            _cabinCentre = cabin.Centre;
        }

        /// <summary>
        /// Directions 2 and 3 sit off the cabin centre along body Y, not at the hatch. A lift moves
        /// a side spot towards body -Y.
        /// </summary>
        public Vec2D Body(
            Vessel source, GridPart part, PartDef def, int direction, double slide, double lift) =>
            direction switch
            {
                0 => HatchBodyPoint(source, part, def, ExitSide * (_lateral + slide)) + new Vec2D(0, -lift),
                1 => HatchBodyPoint(source, part, def, -ExitSide * (_lateral + slide)) + new Vec2D(0, -lift),
                2 => _cabinCentre + new Vec2D(0, -(_vertical + slide)),
                _ => _cabinCentre + new Vec2D(0, _vertical + slide),
            };
    }
}
