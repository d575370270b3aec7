/*
 * Turns contact reports about spacesuited bodies into sound events. Surface hits and vessel-pair
 * contacts are each filtered by a speed threshold and by whether the active vessel is involved.
 * Emit then appends an AstronautContactEvent to world.SimEvents, which is the only state touched.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Emits a scene-local contact cue when the spacesuited body is about to hit something.
/// Existing first-person rule: the camera and its attached microphone are on the astronaut.
/// </summary>
public static class AstronautContactSound
{
    // Above ordinary EVA walking and safe hand-holds, below KSP-style fatal impacts.
    public const double GroundFallMinimumImpactSpeedMps = 8.0;
    /// <summary>
    /// Pair contacts use a much lower bar than ground falls: a closing speed of 0.4 passes and 0.39
    /// is dropped.
    /// </summary>
    public const double PairMinimumClosingSpeedMps = 0.4;

    public static void EmitSurface(WorldState world, Vessel vessel, Vec2D contactPoint, double impactSpeed)
    {
        // Only the active astronaut is heard, and the bound is inclusive: an impact at 7.9 is
        // dropped while 8.0 emits.
        if (vessel.Kind != VesselKind.Astronaut
            || vessel.Id != world.ActiveVesselId
            || impactSpeed < GroundFallMinimumImpactSpeedMps)
        {
            return;
        }

        Emit(world, vessel, null, contactPoint, impactSpeed, AstronautContactSoundKind.GroundFall);
    }

    public static void EmitVesselPair(WorldState world, Vessel a, Vessel b, Vec2D contactPoint, double closingSpeed)
    {
        if (closingSpeed < PairMinimumClosingSpeedMps) return;
        // The pair is heard when either side is the active vessel, so in a mixed pair the
        // astronaut need not be the active one.
        if (a.Id != world.ActiveVesselId && b.Id != world.ActiveVesselId) return;

        bool aIsAstronaut = a.Kind == VesselKind.Astronaut;
        bool bIsAstronaut = b.Kind == VesselKind.Astronaut;
        if (!aIsAstronaut && !bIsAstronaut) return;

        AstronautContactSoundKind sound;
        Vessel astronaut;
        Vessel other;
        if (aIsAstronaut && bIsAstronaut)
        {
            sound = AstronautContactSoundKind.AstronautTouch;
            // If both are astronauts, the active one becomes the emitter; ReferenceEquals then
            // takes the other object even when the ids match.
            astronaut = a.Id == world.ActiveVesselId ? a : b;
            other = ReferenceEquals(astronaut, a) ? b : a;
        }
        else
        {
            astronaut = aIsAstronaut ? a : b;
            other = aIsAstronaut ? b : a;
            bool astronautControlled = other.Kind is VesselKind.Player;
            // An astronaut touching any vessel that is not of kind Player makes no sound.
            if (!astronautControlled) return;
            sound = AstronautContactSoundKind.VesselThud;
        }

        Emit(world, astronaut, other.Id, contactPoint, closingSpeed, sound);
    }

    static void Emit(WorldState world, Vessel astronaut, string otherVesselId,
                     Vec2D contactPoint, double impactSpeed, AstronautContactSoundKind sound)
    {
        // WasActive is always set to true, and vacuum is judged at the contact point rather than
        // at the vessel.
        world.SimEvents.Add(new AstronautContactEvent
        {
            AstronautVesselId = astronaut.Id,
            OtherVesselId = otherVesselId,
            BodyId = astronaut.PrimaryBody.Id,
            WorldPosition = contactPoint,
            InVacuum = VesselSoundEnvironment.IsVacuum(astronaut, contactPoint),
            WasActive = true,
            ImpactSpeed = impactSpeed,
            Sound = sound,
        });
    }
}
