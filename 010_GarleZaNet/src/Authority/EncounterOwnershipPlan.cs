using System.Collections.Generic;
using Sim = GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// Canonical mutable state produced by native scenario ownership. Constellations may
/// initially be empty, while vessel/pilot/rope indices remain dense encounter identities.
/// </summary>
internal readonly record struct EncounterOwnershipPlan(
    EncounterDomain Domain,
    Sim.WorldState World,
    IReadOnlyList<Sim.Vessel> Vessels,
    IReadOnlyList<Sim.EncounterPilot> Pilots,
    IReadOnlyList<Sim.RopePair> Ropes);
