/*
 * Answers yes/no questions about a vessel's build for mission checks. Each check walks the
 * blueprint's part placements, resolves each one through PartCatalog, and reads the part's wheel,
 * crew, command, tank or tag data. Some checks also read the vessel's live state: which
 * deployables are deployed and how much fuel each tank holds. Every check returns false when the
 * vessel has no blueprint.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions;

internal static class MissionCraftChecks
{
    /// <summary>
    /// Tolerance so that a tank filled to exactly the threshold still passes despite floating-point
    /// rounding in the fuel amount.
    /// </summary>
    private const double Epsilon = 1e-6;

    public static bool HasWheels(Vessel vessel) => vessel.Blueprint is { } blueprint &&
        blueprint.Parts.Any(placement => PartCatalog.Resolve(placement)?.Wheel is not null);

    public static bool IsUncrewedProbe(Vessel vessel)
    {
        // Anyone living aboard means the vessel is not a probe, whatever its parts are.
        if (VesselKindPolicy.HasLivingPeople(vessel) || vessel.Blueprint is not { } blueprint)
            return false;
        var hasCommand = false;
        foreach (var placement in blueprint.Parts)
        {
            var part = PartCatalog.Resolve(placement);
            // A single crew part rules the vessel out, even if it also has a command part.
            if (part?.Crew is not null)
                return false;
            if (part?.Command is not null)
                hasCommand = true;
        }
        // A craft with no command part, such as a bare tank stack, is not a probe.
        return hasCommand;
    }

    public static bool HasDeployedLandingLegs(Vessel vessel)
    {
        if (vessel.Blueprint is not { } blueprint)
            return false;
        var hasLegs = false;
        foreach (var placement in blueprint.Parts)
        {
            var part = PartCatalog.Resolve(placement);
            if (part is null || !HasTag(part.Tags, "landingLegs"))
                continue;
            hasLegs = true;
            // Every landing-leg part must be deployed, so one retracted leg fails the whole check.
            if (!vessel.State.DeployedDeployableIds.Contains(placement.InstanceId))
                return false;
        }
        // A vessel with no landing legs at all returns false rather than passing.
        return hasLegs;
    }

    public static bool IsTankFilled(Vessel vessel, string tankInstanceId, double minimumFillFraction)
    {
        if (vessel.Blueprint is not { } blueprint)
            return false;
        var resolvedId = tankInstanceId;
        var placement = blueprint.ByInstanceId(resolvedId);
        if (placement is null)
        {
            // If there is no exact id match, fall back to placements whose instance id ends with
            // the given id. The suffix must pick out exactly one placement.
            for (var i = 0; i < blueprint.Parts.Count; i++)
            {
                var candidate = blueprint.Parts[i];
                if (!candidate.InstanceId.EndsWith(tankInstanceId, StringComparison.Ordinal))
                    continue;
                // A second suffix match makes the id ambiguous, so the check fails instead of
                // guessing.
                if (placement is not null)
                    return false;
                placement = candidate;
                resolvedId = candidate.InstanceId;
            }
        }
        if (placement is null)
            return false;
        var part = PartCatalog.Resolve(placement);
        if (part?.Tank is null)
            return false;
        var capacities = TankTaperResolver.Resolve(blueprint);
        // If no taper entry exists, TryGetValue leaves taper at its default.
        capacities.TryGetValue(resolvedId, out var taper);
        var capacity = TankTaperResolver.EffectiveFuelCapacity(placement, part, taper);
        if (capacity <= 0 || !vessel.State.TankFuelKg.TryGetValue(resolvedId, out var amount))
            return false;
        // For example, a capacity of 1000 kg and a fraction of 0.5 need at least 500 kg, less
        // Epsilon.
        return amount + Epsilon >= capacity * minimumFillFraction;
    }

    private static bool HasTag(IReadOnlyList<string> tags, string expected)
    {
        for (var i = 0; i < tags.Count; i++)
        {
            if (tags[i] == expected)
                return true;
        }
        return false;
    }
}
