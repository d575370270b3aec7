using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Plants flags (bd rvf-003) and removes them.
/// <para>
/// The astronaut plants where they stand: a flag is planted by a BODY
/// TOUCHING the ground, never by a pilot claiming so from orbit.
/// </para>
/// <para>
/// The anchor records the SURFACE RADIUS under the astronaut AT THE MOMENT
/// OF PLANTING — the deck of a structure they stand on, else the body's
/// support surface — not <see cref="CelestialBody.SurfaceRadiusAt"/> at
/// resolve time.
/// </para>
/// </summary>
public static class FlagResolver
{
    /// <summary>
    /// The astronaut, standing, plants a flag where they stand — reading
    /// where it IS. <paramref name="flagDecalId"/> optionally carries the
    /// chosen flag's picture id, kept on the flag as
    /// <see cref="FlagPictureStore.PlantableId"/> maps it.
    /// </summary>
    public static PlantedFlag? Plant(WorldState world, Vessel astronaut,
                                     string? flagDecalId = null)
    {
        // Non-astronauts and missing or dead crew return null without raising any event.
        if (astronaut.Kind != VesselKind.Astronaut) return null;
        var crew = astronaut.State.Astronaut;
        if (crew == null || crew.IsDead) return null;

        // Game-core gate (bd alpha-kh0j): evaluated BEFORE any mutation or
        // event emission; only a notice is raised.
        if (!WorldEditPolicy.AllowsPermanentEdits(world))
        {
            // Returning here consumes no ordinal and adds no flag.
            world.SimEvents.Add(new SessionNoticeEvent { Text = WorldState.PrivateTimelineEditNotice });
            return null;
        }

        // Between stars there is no ground to stand on: not a no-op —
        // the ladder tried, found nothing, and the astronaut is SAYING so.
        // Silence looked like a button that did nothing.
        if (world.Galaxy.IsInterstellar(astronaut.Id))
            return Refuse(world, astronaut, FlagPlantRefusal.BetweenStars);

        var body = astronaut.PrimaryBody;
        var position = astronaut.State.Position;
        double distance = position.Length;
        // A position at the body's centre or a non-finite one returns null without an event,
        // before Atan2 needs a usable vector.
        if (distance <= 1e-06 || !double.IsFinite(distance)) return null;

        // Atan2 gives radians from -π to π. This same angle drives the ocean, anchor and deck
        // lookups and is stored on the flag.
        double angle = Math.Atan2(position.Y, position.X);

        // A gas body has no ground to plant on: refused as no surface
        // rather than in silence.
        if (body.Gas != null)
            return Refuse(world, astronaut, FlagPlantRefusal.NoSurface);

        // An ocean at this angle has no ground to plant on either.
        if (body.IsOceanAt(angle))
            return Refuse(world, astronaut, FlagPlantRefusal.Water);

        // A planted STRUCTURE is the surface where it stands: the anchor is
        // the structure's deck rather than the floor beneath it, via the
        // same resolver the climber uses
        // (SurfaceContactResolver.StructureDeckRadiusAt). Absent, the
        // surface is the body's — unchanged.
        double anchorRadius = body.AnchorSupportRadiusAt(angle, distance);
        // A deck is used only when the astronaut is at or above the contact radius less 5 cm, the
        // deck lies below the astronaut and it is more than 5 cm above the anchor. Example: anchor
        // 600000, deck 600012 → anchor 600012.
        if (distance >= body.ContactRadiusAt(angle) - 0.05
            && SurfaceContactResolver.StructureDeckRadiusAt(world, body, angle)
                is { } deck && deck > anchorRadius + 0.05 && deck < distance)
            anchorRadius = deck;

        // "Proven standing" is the capsule's LOW END sitting on the supporting
        // surface (bd wf7K7): foot distance, not center distance, is the test.
        double capsuleHalf = SurfaceContactResolver.EffectiveContactHalfHeight(astronaut);
        // Standing tolerance is 1 m at the feet. Example: distance 600001.9, anchor 600000, half
        // height 0.9 → gap 1.0, accepted. Any gap over 1.0 is refused.
        if (distance - anchorRadius - capsuleHalf > 1.0)
            return Refuse(world, astronaut, FlagPlantRefusal.NotOnGround);

        // Id ordinals, never list lengths: removing a flag lowered the next
        // ordinal and brought the removed name back — two flags named alike.
        var ordinal = ++world.NextFlagOrdinal;
        var flag = new PlantedFlag
        {
            Id = world.SpawnIds?.Next("flag-") ?? $"flag-{ordinal}",
            BodyId = body.Id,
            SurfaceAngle = angle,
            // The surface under the astronaut, recorded relative to the
            // body's radius: ~0 on bedrock, the deck height on a structure.
            AnchorHeightMetres = anchorRadius - body.Radius,
            // The body's own name makes a flag legible away from its
            // astronaut (FlagGoto, bd rvf-008).
            Name = $"{body.DisplayName} Flag {ordinal}",
            // Crediting (bd rvf-008): stamped at the moment of planting.
            PlantedByName = astronaut.Name,
            // World-stable crew identity (bd 2ydy): the planter's
            // durable CrewMemberId.
            PlantedByCrewMemberId = crew.CrewMemberId,
            PlantedAtSimTime = world.SimTime,
            // The designed picture's id: unset, library-sourced and
            // malformed picture ids stay unset; other ids are kept as given.
            FlagDecalId = FlagPictureStore.PlantableId(flagDecalId),
        };
        // The flag is added before the event, so event consumers already find it in PlantedFlags.
        world.PlantedFlags.Add(flag);
        world.SimEvents.Add(new FlagPlantedEvent
        {
            FlagId = flag.Id,
            FlagName = flag.Name,
            BodyId = flag.BodyId,
            CrewName = astronaut.Name,
            // The planter itself (bd j767) — the flag's PlantedByName is a
            // separate label.
            AstronautVesselId = astronaut.Id,
            WasActive = world.ActiveVesselId == astronaut.Id,
        });
        return flag;
    }

    /// <summary>
    /// Always returns null so callers can return Refuse(...) directly after raising the refusal
    /// event.
    /// </summary>
    private static PlantedFlag? Refuse(WorldState world, Vessel astronaut,
                                       FlagPlantRefusal reason)
    {
        world.SimEvents.Add(new FlagPlantRefusedEvent
        {
            AstronautVesselId = astronaut.Id,
            Reason = reason,
            WasActive = world.ActiveVesselId == astronaut.Id,
        });
        return null;
    }

    /// <summary>
    /// Removes a flag by id. Caller is responsible for also clearing
    /// <c>WorldState.ActiveFlagId</c> when removing the singleton target; this
    /// helper stays agnostic so editor confirmation can decide.
    /// </summary>
    public static bool Remove(WorldState world, string flagId)
    {
        // Game-core gate (bd alpha-kh0j): raise the notice and stop.
        if (!WorldEditPolicy.AllowsPermanentEdits(world))
        {
            world.SimEvents.Add(new SessionNoticeEvent { Text = WorldState.PrivateTimelineEditNotice });
            return false;
        }
        // Removes only the first flag with this id and raises no event. An unknown id returns
        // false.
        for (int i = 0; i < world.PlantedFlags.Count; i++)
        {
            if (world.PlantedFlags[i].Id == flagId)
            {
                world.PlantedFlags.RemoveAt(i);
                return true;
            }
        }
        return false;
    }
}
