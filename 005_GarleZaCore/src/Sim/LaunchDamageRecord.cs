using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Which parts of a flight took damage: each failure during the flight while the vessel was a launched
/// one, one entry per part instance.
/// </summary>
public sealed class LaunchDamageRecord
{
    private readonly List<Loss> _losses = [];

    /// <summary>Damage taken during the flight, first to fail first.</summary>
    public IReadOnlyList<Loss> Losses => _losses;

    /// <summary>Forgets the recorded flight, for a fresh launch or a fresh restore.</summary>
    public void Clear() => _losses.Clear();

    /// <summary>Records one event's damage when it struck an active vessel of the launched flight.</summary>
    public void Observe(SimEvent simEvent, Func<string, bool> fromLaunch)
    {
        switch (simEvent)
        {
            // fromLaunch is called only after WasActive matched, so events on inactive vessels
            // never reach it.
            case PartsCrushedEvent { WasActive: true } crushed when fromLaunch(crushed.VesselId):
            {
                // Impact needs a non-blast crush at 0.5 m/s or faster; a slower crush, such as one
                // at 0.3, is recorded as Blast.
                LossCause cause = !crushed.Blast && crushed.ImpactSpeed >= 0.5
                    ? LossCause.Impact : LossCause.Blast;
                for (int i = 0; i < crushed.CrushedPartIds.Count; i++)
                {
                    // Every crushed part gets the event's impact speed, even when the cause is
                    // Blast.
                    Add(crushed.CrushedPartIds[i], cause, crushed.ImpactSpeed);
                }

                break;
            }
            case PartDestroyedByOverheatEvent { WasActive: true } burned when fromLaunch(burned.VesselId):
                // Overheat and shot losses carry no speed and record 0.
                Add(burned.PartInstanceId, LossCause.Overheat, 0d);
                break;
            case PartShotEvent { WasActive: true } shot when fromLaunch(shot.VesselId):
                Add(shot.PartInstanceId, LossCause.Shot, 0d);
                break;
        }
    }

    /// <summary>
    /// True while a vessel still belongs to the launched flight: the launched vessel itself or one
    /// that carries it in its launch lineage. Without a launch vessel ID, a vessel whose blueprint
    /// came from the flown design counts.
    /// </summary>
    public static bool FromLaunch(WorldState world, string vesselId, string? launchVesselId, GridBlueprint? design)
    {
        Vessel? vessel = world.ById(vesselId);
        if (vessel is null)
        {
            return false;
        }

        if (launchVesselId is not null)
        {
            // Once a launch vessel ID is given, design lineage is never consulted.
            return vessel.Id == launchVesselId || vessel.LaunchLineageIds.Contains(launchVesselId);
        }

        return design is not null && vessel.Blueprint is { } blueprint
            && BlueprintLineage.CameFrom(blueprint, design);
    }

    private void Add(string partInstanceId, LossCause cause, double impactSpeedMps)
    {
        // A linear scan keeps one entry per part instance and leaves its first position unchanged.
        for (int i = 0; i < _losses.Count; i++)
        {
            if (_losses[i].PartInstanceId != partInstanceId)
            {
                continue;
            }

            // A later overheat replaces an earlier blast; any other repeat keeps the first cause.
            if (cause == LossCause.Overheat && _losses[i].Cause == LossCause.Blast)
            {
                _losses[i] = _losses[i] with { Cause = LossCause.Overheat };
            }

            return;
        }

        // Appending keeps Losses in first-failure order, and a later event never updates a stored
        // impact speed.
        _losses.Add(new Loss(partInstanceId, cause, impactSpeedMps));
    }

    /// <summary>One part's damage during the flight.</summary>
    public readonly record struct Loss(string PartInstanceId, LossCause Cause, double ImpactSpeedMps);

    /// <summary>What a part lost, as the player's notice says it.</summary>
    public enum LossCause
    {
        /// <summary>Crushed on impact.</summary>
        Impact,

        /// <summary>Destroyed by a blast.</summary>
        Blast,

        /// <summary>Destroyed by overheating.</summary>
        Overheat,

        /// <summary>Shot through.</summary>
        Shot,
    }
}
