/*
 * Runs the life of a surface rock, which a suit holds in HeldRock. FindGrabCandidate scans the
 * generated rock cells around a grounded astronaut and the world's dropped rocks, and picks the
 * nearest one that is strictly inside grab range. Grab turns that candidate into a RockSample on
 * the suit, either removing the dropped rock or marking the generated cell collected. Throw moves
 * the held rock into world.ThrownRocks, and TickThrown moves it under gravity until it lands and
 * becomes a DroppedRock again. StowOnBoard and TakeFromCabin push onto and pop from a per-part
 * stored array on a vessel, and each action adds an event to world.SimEvents.
 */
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

// Rocks are deliberately light world state: an id, the generated body cell that produced it, size,
// render variant and brightness.
public sealed class RockSample
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string BodyId { get; init; } = "";
    /// <summary>
    /// Grab stores the candidate's cell here, and FindGrabCandidate has already wrapped that cell
    /// into 0..cellCount-1.
    /// </summary>
    public long Cell { get; init; }
    public double SizeMetres { get; init; }
    public int Shape { get; init; }
    public bool Flip { get; init; }
    public double Brightness { get; init; }
}

// A loose surface rock is anchored by (body, angle) with an optional height above the body radius.
public sealed class DroppedRock
{
    public RockSample Sample { get; init; } = new();
    public string BodyId { get; init; } = "";
    public double SurfaceAngle { get; init; }
    /// <summary>
    /// Null means the distance check uses SurfaceRadiusAt. TickThrown sets it to support radius
    /// minus body.Radius at the landing point.
    /// </summary>
    public double? AnchorHeightMetres { get; init; }
}

// Immutable descriptor of the rock an astronaut could grab: a generated surface cell or a dropped rock.
public sealed record RockGrabCandidate(string BodyId, long Cell, string? DroppedRockId);

// Grab, carry, throw and stow of surface rocks.
public static class RockResolver
{
    /// <summary>
    /// Compared in squared form: a rock counts only when its squared distance is below 1.5² = 2.25.
    /// </summary>
    public const double GrabRangeMetres = 1.5;
    public const int ShapeVariants = 16;
    public const double ThrowSpeedMps = 5;
    /// <summary>
    /// TickThrown splits each tick into steps no longer than this: a 0.05 s tick runs as 0.02, 0.02
    /// and 0.01.
    /// </summary>
    private const double ThrownSubstepSeconds = 0.02;
    /// <summary>
    /// Once a thrown rock has flown this long, it is dropped where it is, whatever its height.
    /// </summary>
    private const double MaxThrownFlightSeconds = 60;

    /// <summary>
    /// Because FindGrabCandidate returns the previous instance when the target is unchanged, the
    /// stored reference stays the same from tick to tick while the astronaut targets the same rock.
    /// </summary>
    public static void UpdateGrabCandidate(WorldState world, Vessel active)
        => world.RockGrabCandidate = FindGrabCandidate(world, active,
            world.RockGrabCandidate);

    public static RockGrabCandidate? FindGrabCandidate(WorldState world, Vessel pilot,
        RockGrabCandidate? previous = null)
    {
        // Only a living, empty-handed astronaut that touched the ground this tick can have a
        // candidate.
        if (pilot.Kind != VesselKind.Astronaut ||
            pilot.State.Astronaut is not { IsDead: false, HeldRock: null, GroundedThisTick: true })
        {
            return null;
        }
        var body = pilot.PrimaryBody;
        var from = pilot.State.Position;
        var from2DLength = from.Length;
        // Atan2 needs a nonzero, finite position relative to the body, so a suit at the centre or
        // at NaN gets no candidate.
        if (from2DLength <= 1e-6 || !double.IsFinite(from2DLength))
        {
            return null;
        }
        double pilotAngle = System.Math.Atan2(from.Y, from.X);

        string? droppedId = null;
        var cell = 0L;
        var found = false;
        // The search starts at the range limit, so a rock wins only when it is strictly closer,
        // and on a tie the earlier find is kept.
        var bestDistance2 = GrabRangeMetres * GrabRangeMetres; // >= is reject; equality loses

        var rocks = body.Appearance.Rocks;
        // Generated rocks exist only on bodies with a drawable rock set and no gas.
        if (rocks is { IsDrawable: true } && body.Gas == null)
        {
            var cellCount = SurfaceRocks.CellCount(rocks, body.Radius);
            var cellAngle = System.Math.Tau / cellCount;
            var first = (long)System.Math.Floor(pilotAngle / cellAngle);
            // The search covers cells on both sides of the pilot's cell, enough to cover grab
            // range plus one cell. If one cell spans 0.4 m of arc, then span = ceil(1.5 / 0.4) + 1
            // = 5, and 11 cells are probed.
            var span = (long)System.Math.Ceiling(GrabRangeMetres / (cellAngle * body.Radius)) + 1;
            var probe = default(SurfaceRockInstance);
            // The index is left unwrapped so the angle stays continuous with pilotAngle across ±π.
            // Only the collected check and the stored cell use the wrapped value.
            for (var unbounded = first - span; unbounded <= first + span; unbounded++)
            {
                if (!SurfaceRocks.TryInstance(rocks, cellCount, unbounded,
                        ShapeVariants, out probe))
                {
                    continue;
                }
                var candidateCell = Wrap(unbounded, cellCount);
                if (world.IsRockCollected(body.Id, candidateCell))
                {
                    continue;
                }
                // probe.Offset is in cell units, so it places the rock inside its cell.
                var angle = (unbounded + probe.Offset) * cellAngle;

                // Reject the cell when it is covered by an ocean or a structure.
                if (body.IsOceanAt(angle) || InStructureSpan(world, body, angle))
                {
                    continue;
                }
                var distance2 = DistanceSquaredToSurfacePoint(body, angle, from);
                var betterThanEarlier = distance2 < bestDistance2;
                if (!betterThanEarlier)
                {
                    continue;
                }
                bestDistance2 = distance2;
                cell = candidateCell;
                droppedId = null;
                found = true;
            }
        }
        // Dropped rocks compete against the best generated distance. A dropped winner sets cell to
        // 0 and carries its sample id instead.
        for (var i = 0; i < world.DroppedRocks.Count; i++)
        {
            var rock = world.DroppedRocks[i];
            if (rock.BodyId != body.Id)
            {
                continue;
            }
            var distance = DistanceSquaredToSurfacePoint(
                body, rock.SurfaceAngle, from, rock.AnchorHeightMetres);
            var betterThanEarlier = distance < bestDistance2;
            if (!betterThanEarlier)
            {
                continue;
            }
            bestDistance2 = distance;
            droppedId = rock.Sample.Id;
            cell = 0;
            found = true;
        }

        // When body, cell and dropped id all match the previous candidate, the old instance is
        // returned instead of an equal new one.
        return found
            ? previous is { } old &&
              old.BodyId == body.Id &&
              old.Cell == cell &&
              old.DroppedRockId == droppedId
                ? old
                : new RockGrabCandidate(body.Id, cell, droppedId)
            : null;
    }

    /// <summary>
    /// On success the cached candidate is cleared, because its cell is now collected or its dropped
    /// rock has been removed.
    /// </summary>
    public static RockSample? Grab(WorldState world, Vessel astronaut)
    {
        var rock = Grab(world, astronaut, world.RockGrabCandidate);
        if (rock != null)
        {
            world.RockGrabCandidate = null;
        }
        return rock;
    }
    /// <summary>
    /// Checks the candidate again, because it may be stale: the body must match, the dropped rock
    /// must still be listed and the cell must still be uncollected.
    /// </summary>
    public static RockSample? Grab(WorldState world, Vessel astronaut, RockGrabCandidate? candidate)
    {
        if (astronaut.Kind != VesselKind.Astronaut) return null;
        var suit = astronaut.State.Astronaut;
        if (suit == null || suit.IsDead || suit.HeldRock != null || candidate == null) return null;
        // On a private timeline, only a notice event is added and nothing is grabbed.
        if (world.PrivateTimeline)
        {
            world.SimEvents.Add(new SessionNoticeEvent { Text = WorldState.PrivateTimelineEditNotice });
            return null;
        }
        var body = astronaut.PrimaryBody;
        if (candidate.BodyId != body.Id) return null;

        RockSample? rock = null;
        if (candidate.DroppedRockId != null)
        {
            // If no dropped rock has the id, rock stays null and the method returns null further
            // down.
            for (var i = 0; i < world.DroppedRocks.Count; i++)
            {
                if (world.DroppedRocks[i].Sample.Id != candidate.DroppedRockId) continue;
                rock = world.DroppedRocks[i].Sample;
                world.DroppedRocks.RemoveAt(i);
                break;
            }
        }
        else
        {
            var rocks = body.Appearance.Rocks;
            if (rocks == null || !rocks.IsDrawable) return null;
            var cellCount = SurfaceRocks.CellCount(rocks, body.Radius);
            if (world.IsRockCollected(body.Id, candidate.Cell)) return null;
            var instance = default(SurfaceRockInstance);
            if (!SurfaceRocks.TryInstance(rocks, cellCount, candidate.Cell, ShapeVariants,
                    out instance))
            {
                return null;
            }
            // The ordinal is incremented even when SpawnIds supplies the id, and the display name
            // always uses it. The first rock grabbed in a world is named "... Rock 1".
            var ordinal = ++world.NextRockOrdinal;
            rock = new RockSample
            {
                Id = world.SpawnIds?.Next("rock-") ?? $"rock-{ordinal}",
                Name = $"{body.DisplayName} Rock {ordinal}",
                BodyId = body.Id,
                Cell = candidate.Cell,
                SizeMetres = instance.SizeMetres,
                Shape = instance.Shape,
                Flip = instance.Flip,
                Brightness = instance.Brightness
            };
            // Marking the cell collected stops both FindGrabCandidate and Grab from producing this
            // cell again.
            world.MarkRockCollected(body.Id, candidate.Cell);
        }
        if (rock == null) return null;
        suit.HeldRock = rock;
        world.SimEvents.Add(new RockGrabbedEvent
        {
            SampleId = rock.Id,
            SampleName = rock.Name,
            BodyId = body.Id,
            WasActive = world.ActiveVesselId == astronaut.Id
        });
        return rock;
    }

    /// <summary>
    /// A living astronaut holding a rock can throw, except while it is interstellar.
    /// </summary>
    public static bool CanThrow(WorldState world, Vessel astronaut)
        => astronaut.Kind == VesselKind.Astronaut &&
           astronaut.State.Astronaut is { IsDead: false, HeldRock: not null } &&
           !world.Galaxy.IsInterstellar(astronaut.Id);

    public static bool Throw(WorldState world, Vessel astronaut)
    {
        if (!CanThrow(world, astronaut)) return false;
        if (world.PrivateTimeline)
        {
            world.SimEvents.Add(new SessionNoticeEvent { Text = WorldState.PrivateTimelineEditNotice });
            return false;
        }
        var suit = astronaut.State.Astronaut!;
        var rock = suit.HeldRock!;
        var body = astronaut.PrimaryBody;

        // The rock leaves half a metre from the suit, up and forward along the walking facing,
        // adding the throw speed to the suit's own velocity.
        var position = astronaut.State.Position;
        var normal = SurfaceContactResolver.SurfaceNormalAt(body, position, 0);
        // The tangent is the normal turned +90° for a facing of zero or more and -90° otherwise.
        // Adding the normal tilts it 45° upward: a normal of (0,1) with facing ≥ 0 gives (-1,1),
        // which normalises to (-0.707, 0.707).
        var direction = suit.WalkFacing >= 0
            ? new Vec2D(-normal.Y, normal.X)
            : new Vec2D(normal.Y, -normal.X);
        direction = direction + normal;
        var directionLength = direction.Length;
        if (directionLength <= 1e-9) return false;
        direction *= 1 / directionLength;

        // The rock starts 0.5 m along that direction, with the suit's velocity plus 5 m/s along
        // it.
        world.ThrownRocks.Add(new ThrownRock
        {
            Sample = rock,
            BodyId = body.Id,
            Position = position + direction * 0.5,
            Velocity = astronaut.State.Velocity + direction * ThrowSpeedMps
        });
        suit.HeldRock = null;
        world.SimEvents.Add(new RockThrownEvent
        {
            SampleId = rock.Id,
            SampleName = rock.Name,
            WasActive = world.ActiveVesselId == astronaut.Id
        });
        return true;
    }

    /// <summary>
    /// Uses the world's cached boarding candidate to choose the vessel and part.
    /// </summary>
    public static RockSample? TakeFromCabin(WorldState world, Vessel astronaut)
        => TakeFromCabin(world, astronaut, world.EvaBoardCandidate);

    /// <summary>
    /// Pops the last rock stored on the candidate part. StowOnBoard appends, so the most recently
    /// stowed rock comes out first.
    /// </summary>
    public static RockSample? TakeFromCabin(WorldState world, Vessel astronaut, EvaBoardCandidate? candidate)
    {
        if (astronaut.Kind != VesselKind.Astronaut) return null;
        var suit = astronaut.State.Astronaut;
        if (suit == null || suit.IsDead || suit.HeldRock != null || candidate == null) return null;
        var vessel = world.ById(candidate.VesselId);
        if (vessel == null) return null;
        if (!vessel.State.StoredRocksByPart.TryGetValue(candidate.PartInstanceId, out var stores) ||
            stores.Count == 0)
        {
            return null;
        }
        // The vessel's SuspendedByWarp flag is cleared before its stored rocks change.
        vessel.SuspendedByWarp = false;
        var rock = stores[^1];
        // The array is replaced, not shrunk in place, and the entry is removed once its last rock
        // is taken.
        if (stores.Count == 1) vessel.State.StoredRocksByPart.Remove(candidate.PartInstanceId);
        else
        {
            var next = new RockSample[stores.Count - 1];
            for (var i = 0; i < next.Length; i++) next[i] = stores[i];
            vessel.State.StoredRocksByPart[candidate.PartInstanceId] = next;
        }
        suit.HeldRock = rock;
        world.SimEvents.Add(new RockTakenEvent
        {
            SampleId = rock.Id,
            SampleName = rock.Name,
            WasActive = world.ActiveVesselId == astronaut.Id
        });
        return rock;
    }

    /// <summary>
    /// Does nothing when the suit holds no rock. Otherwise it builds a new array with the rock
    /// appended at the end, so TakeFromCabin later returns it first.
    /// </summary>
    public static void StowOnBoard(WorldState world, Vessel target, string partInstanceId,
        AstronautRuntimeState suit, bool wasActive)
    {
        var rock = suit.HeldRock;
        if (rock == null) return;
        suit.HeldRock = null;
        target.State.StoredRocksByPart.TryGetValue(partInstanceId, out var current);
        var count = current?.Count ?? 0;
        var next = new RockSample[count + 1];
        for (var i = 0; i < count; i++) next[i] = current![i];
        next[count] = rock;
        target.State.StoredRocksByPart[partInstanceId] = next;
        world.SimEvents.Add(new RockStowedEvent
        {
            SampleId = rock.Id,
            SampleName = rock.Name,
            TargetVesselId = target.Id,
            WasActive = wasActive
        });
    }


    /// <summary>
    /// Keeps a landing rock from adding a second DroppedRock with the same sample id.
    /// </summary>
    private static bool HasDroppedRock(WorldState world, string sampleId)
    {
        for (var i = 0; i < world.DroppedRocks.Count; i++)
        {
            if (world.DroppedRocks[i].Sample.Id == sampleId) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip the next rock. Rocks whose body no longer
    /// resolves are discarded.
    /// </summary>
    public static void TickThrown(WorldState world, double dtSeconds)
    {
        var thrown = world.ThrownRocks;
        if (thrown.Count == 0) return;

        for (var rockIndex = thrown.Count - 1; rockIndex >= 0; rockIndex--)
        {
            var rock = thrown[rockIndex];
            var body = world.SolarSystem.TryById(rock.BodyId);
            if (body == null)
            {
                thrown.RemoveAt(rockIndex);
                continue;
            }
            var remaining = dtSeconds;
            var landed = false;
            while (remaining > 0 && !landed)
            {
                var step = System.Math.Min(remaining, ThrownSubstepSeconds);
                remaining -= step;
                var original = rock.Position;
                var radius = original.Length;
                // Gravity is mu/r² toward the body centre: position/r is the unit vector, so
                // velocity loses g·step along it. Velocity is updated before position.
                if (!world.NoGravity && radius > 1e-6)
                {
                    var gravity = body.Mu / (radius * radius);
                    rock.Velocity -= original * (gravity / radius * step);
                }
                rock.Position += rock.Velocity * step;
                rock.AgeSeconds += step;

                var angle = System.Math.Atan2(rock.Position.Y, rock.Position.X);
                var surfaceRadius = body.AnchorSupportRadiusAt(angle, rock.Position.Length);
                // The rock keeps flying while it is more than 20% of its size above the support
                // radius: a 0.5 m rock lands within 0.1 m of the ground, or when its age reaches
                // the flight limit.
                if (rock.Position.Length > surfaceRadius + rock.Sample.SizeMetres * 0.2 &&
                    rock.AgeSeconds < MaxThrownFlightSeconds)
                {
                    continue;
                }

                // The landing records the anchor height relative to body.Radius, so later distance
                // checks can find the support surface again.
                if (!HasDroppedRock(world, rock.Sample.Id))
                {
                    world.DroppedRocks.Add(new DroppedRock
                    {
                        Sample = rock.Sample,
                        BodyId = body.Id,
                        SurfaceAngle = angle,
                        AnchorHeightMetres = surfaceRadius - body.Radius
                    });
                }
                thrown.RemoveAt(rockIndex);
                landed = true;
            }

            // The advanced rock is written back into its list slot, but only if it has not been
            // removed.
            if (!landed) thrown[rockIndex] = rock;
        }
    }

    /// <summary>
    /// The C# remainder keeps the dividend's sign, so -1 with 100 cells gives -1, which is shifted
    /// to 99.
    /// </summary>
    private static long Wrap(long cell, long cellCount)
    {
        var wrapped = cell % cellCount;
        return wrapped < 0 ? wrapped + cellCount : wrapped;
    }

    /// <summary>
    /// Generated cells are measured to SurfaceRadiusAt. Dropped rocks query AnchorSupportRadiusAt
    /// at the body radius plus their height plus 0.05 m.
    /// </summary>
    private static double DistanceSquaredToSurfacePoint(
        CelestialBody body,
        double surfaceAngle,
        Vec2D from,
        double? anchorHeight = null)
    {
        var radius = anchorHeight.HasValue
            ? body.AnchorSupportRadiusAt(surfaceAngle, body.Radius + anchorHeight.Value + 0.05)
            : body.SurfaceRadiusAt(surfaceAngle);
        return (new Vec2D(System.Math.Cos(surfaceAngle) * radius,
            System.Math.Sin(surfaceAngle) * radius) - from).LengthSquared;
    }

    private static bool InStructureSpan(WorldState world, CelestialBody body, double theta)
        => world.Structures.SpanContains(body.Id, body.Radius, theta, 4, false);
}
