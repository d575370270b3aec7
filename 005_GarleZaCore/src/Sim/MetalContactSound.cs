/*
 * Turns collision reports into sound and collision events, raised once per contact start rather
 * than on every tick of contact. Each vessel keeps two partner sets, this tick's and last tick's.
 * AdvanceTick must run between ticks to rotate them and the surface flags. Collision events go to
 * player vessels. Metal contact sounds go only to the active vessel, when it is player- or
 * asteroid-kind.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static class MetalContactSound
{
    public const double MinimumImpactSpeedMetresPerSecond = 0.4;

    public static void EmitVesselPair(WorldState world, Vessel a, Vessel b, Vec2D contactPoint, double impactSpeed)
    {
        // Partners are noted before the speed check. This keeps a slow contact from counting as a
        // fresh start later in the same continuous touch.
        bool startedA = NoteContact(a, b.Id);
        bool startedB = NoteContact(b, a.Id);
        if (impactSpeed < MinimumImpactSpeedMetresPerSecond)
            return;
        if (startedA)
            Collided(world, a, b.Id, impactSpeed);
        if (startedB)
            Collided(world, b, a.Id, impactSpeed);

        Vessel? impactor = a.Id == world.ActiveVesselId ? a :
                           b.Id == world.ActiveVesselId ? b : null;
        if (impactor is null || !IsMetalPartVessel(a) || !IsMetalPartVessel(b)) return;
        bool startedThis = ReferenceEquals(impactor, a) ? startedA : startedB;
        if (!startedThis)
            return;
        var other = ReferenceEquals(impactor, a) ? b : a;
        Emit(world, impactor, other.Id, contactPoint, impactSpeed);
    }

    public static void EmitSurface(WorldState world, Vessel vessel, Vec2D contactPoint, double impactSpeed)
    {
        // A surface contact starts only if the vessel touched the surface neither on the previous
        // tick nor earlier in this one.
        bool startedThisSurfaceContact = !vessel.TouchedSurfaceLastTick && !vessel.TouchingSurface;
        vessel.TouchingSurface = true;
        if (startedThisSurfaceContact &&
            impactSpeed >= MinimumImpactSpeedMetresPerSecond)
            Collided(world, vessel, null, impactSpeed);
        if (!startedThisSurfaceContact ||
            impactSpeed < MinimumImpactSpeedMetresPerSecond ||
            vessel.Id != world.ActiveVesselId || !IsMetalPartVessel(vessel))
            return;
        Emit(world, vessel, null, contactPoint, impactSpeed);
    }

    /// <summary>
    /// Returns true only if the partner was absent last tick and is being added for the first time
    /// this tick. The non-short-circuit &amp; always runs Add.
    /// </summary>
    private static bool NoteContact(Vessel vessel, string partner)
    {
        bool wasInContact = !vessel.PreviousContactSoundPartners.Contains(partner);
        return vessel.ContactSoundPartners.Add(partner) & wasInContact;
    }

    internal static void AdvanceTick(WorldState world)
    {
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            (vessel.ContactSoundPartners, vessel.PreviousContactSoundPartners) =
                (vessel.PreviousContactSoundPartners, vessel.ContactSoundPartners);
            vessel.ContactSoundPartners.Clear();
            vessel.TouchedSurfaceLastTick = vessel.TouchingSurface;
            vessel.TouchingSurface = false;
        }
    }

    private static void Collided(WorldState world, Vessel vessel, string? otherVesselId, double impactSpeed)
    {
        if (vessel.Kind != VesselKind.Player) return;
        world.SimEvents.Add(new VesselCollisionEvent
        {
            VesselId = vessel.Id,
            OtherVesselId = otherVesselId,
            ImpactSpeed = impactSpeed
        });
    }

    private static void Emit(WorldState world, Vessel vessel, string? otherVesselId,
        Vec2D contactPoint, double impactSpeed)
    {
        world.SimEvents.Add(new MetalContactEvent
        {
            VesselId = vessel.Id,
            OtherVesselId = otherVesselId,
            BodyId = vessel.PrimaryBody.Id,
            WorldPosition = contactPoint,
            InVacuum = VesselSoundEnvironment.IsVacuum(vessel, contactPoint),
            WasActive = true,
            ImpactSpeed = impactSpeed
        });
    }

    private static bool IsMetalPartVessel(Vessel vessel)
    {
        return vessel.Kind is VesselKind.Player or VesselKind.Asteroid;
    }
}
