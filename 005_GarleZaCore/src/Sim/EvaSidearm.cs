/*
 * Provides a spacewalker's pulse-laser sidearm, which is only available on an astronaut vessel
 * whose blueprint has exactly one part of a crew species. TryUnit builds a laser unit from that
 * suit part, placing the muzzle relative to the part's rest centre and mirroring it by walk
 * facing. ToggleDrawn draws or holsters the sidearm. Fire stamps a start time and, where damage is
 * allowed, spawns a shot. RetireSpent clears the stamp once StampSeconds have passed.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>The astronaut's laser sidearm. The aim follows the walking direction, not the pointer.</summary>
public static class EvaSidearm
{
    public static readonly LaserSpec Spec = new()
    {
        Mode = LaserMode.Pulse,
        MuzzleSpeedMetresPerSecond = 220.0,
        RangeMetres = 150.0,
        BoltLengthMetres = 0.45,
        BoltWidthMetres = 0.07,
        BoltColor = new FlameColor(1f, 0.30f, 0.12f),
    };

    public const double MuzzleForwardMetres = 0.787;
    public const double MuzzleUpMetres = 0.351;
    public const double BoreForward = 1;
    public const double BoreUp = 0;
    public const double StampSeconds = 0.4;
    public const int MaxQueuedPulls = 8;

    public static bool IsCarrier(PartDef def)
        => CrewSpecies.IsSpecies(def.Id);

    /// <summary>
    /// Returns null unless the vessel is an astronaut whose blueprint has exactly one part and that
    /// part's catalog id is a crew species.
    /// </summary>
    public static GridPart? SuitPart(Vessel vessel)
        => vessel.Kind == VesselKind.Astronaut && vessel.Blueprint is { Parts.Count: 1 } blueprint &&
           CrewSpecies.IsSpecies(blueprint.Parts[0].CatalogId) ? blueprint.Parts[0] : null;

    public static bool Armed(Vessel vessel)
        => SuitPart(vessel) is { WeaponDamage: true };

    public static bool TryUnit(Vessel vessel, out VesselBlueprintRuntimeInfo.LaserUnit unit)
    {
        unit = default;
        if (vessel.State.Astronaut is null || SuitPart(vessel) is not { } part)
            return false;
        var def = PartCatalog.Resolve(part);
        if (def is null)
            return false;
        // A zero or positive WalkFacing counts as right. Facing -1 gives a muzzle offset of
        // (-0.787, -0.351) from the centre and a bore of (-1, 0).
        var side = vessel.State.Astronaut.WalkFacing < 0.0 ? -1.0 : 1.0;
        var centre = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);
        unit = new VesselBlueprintRuntimeInfo.LaserUnit(
            part.InstanceId,
            Spec,
            centre + new Vec2D(side * MuzzleForwardMetres, -MuzzleUpMetres),
            new Vec2D(side * BoreForward, -BoreUp),
            part.WeaponDamage,
            Spec.BoltColor);
        return true;
    }

    public static bool ToggleDrawn(Vessel vessel)
    {
        if (vessel.State.Astronaut is not { IsDead: false } runtime || SuitPart(vessel) is null)
            return false;
        // Drawing is refused while a rock is held, but holstering is always allowed.
        if (!runtime.SidearmDrawn && runtime.HeldRock is not null)
            return false;
        runtime.SidearmDrawn = !runtime.SidearmDrawn;
        return true;
    }

    public static bool Fire(WorldState world, Vessel vessel)
    {
        if (vessel.State.Astronaut is not { IsDead: false, SidearmDrawn: true } ||
            !TryUnit(vessel, out var unit))
            return false;

        // The stamp is recorded even when damage is not allowed, so Fire still returns true with
        // no shot.
        vessel.State.WeaponStartedAt[unit.InstanceId] = world.SimTime;
        if (WeaponResolver.DamageAllowed(world))
        {
            var frame = LocalFrame.Around(vessel.State);
            var (origin, direction, velocity) = WeaponResolver.Muzzle(frame, vessel, unit);
            // Life equals range divided by muzzle speed, 150 / 220 ≈ 0.68 s. The vessel-derived
            // velocity from Muzzle is added to the muzzle speed.
            vessel.State.WeaponShots.Add(new WeaponShot
            {
                PartId = unit.InstanceId,
                Position = frame.ToPrecise(origin),
                Velocity = velocity + direction * Spec.MuzzleSpeedMetresPerSecond,
                Age = 0.0,
                Life = Spec.RangeMetres / Spec.MuzzleSpeedMetresPerSecond,
            });
        }
        return true;
    }

    internal static void RetireSpent(Vessel vessel, double now)
    {
        if (SuitPart(vessel) is not { } part)
            return;
        var starts = vessel.State.WeaponStartedAt;
        if (!starts.TryGetValue(part.InstanceId, out var at))
            return;
        // With the stamp at 10 s, it is removed at 10.4 s. It is also removed if now is earlier
        // than the stamp.
        if (now - at >= StampSeconds || now < at)
            starts.Remove(part.InstanceId);
    }
}
