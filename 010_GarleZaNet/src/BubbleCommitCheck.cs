using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// What a bubble may hand back to the shared world: only the craft it left sync with or spawned under its own
/// prefix, and no more propellant than they took with them unless fuel is unbounded for it.
/// </summary>
internal sealed class BubbleCommitCheck
{
    /// <summary>Rounding the tanks may gain on the round trip through the wire.</summary>
    private const double FuelSlackKg = 0.001;

    private readonly HashSet<string> _entryIds = new(StringComparer.Ordinal);
    private readonly string _spawnPrefix;
    private readonly double _entryFuelKg;

    /// <summary>Set when the owner's tanks may legitimately read fuller than the entry copies (infinite fuel).</summary>
    internal bool TanksMayBeFull { get; set; }

    internal BubbleCommitCheck(IReadOnlyList<Vessel> entry, string spawnPrefix)
    {
        _spawnPrefix = spawnPrefix;
        foreach (var vessel in entry)
        {
            _entryIds.Add(vessel.Id);
            _entryFuelKg += FuelKg(vessel);
        }
    }

    internal bool KnowsVessel(string id) =>
        _entryIds.Contains(id) || (_spawnPrefix.Length > 0 && id.StartsWith(_spawnPrefix, StringComparison.Ordinal));

    /// <summary>Why the group cannot be committed as it stands, or null.</summary>
    internal string? Refusal(IReadOnlyList<Vessel> group, bool fuelUnbounded)
    {
        double fuel = 0;
        foreach (var vessel in group)
        {
            if (!KnowsVessel(vessel.Id)) return Loc.Wire("a craft in it did not leave sync with the group");
            fuel += FuelKg(vessel);
        }
        if (!fuelUnbounded && !TanksMayBeFull && fuel > _entryFuelKg + FuelSlackKg)
            return Loc.Wire("its craft came back with more fuel than they left with");
        return null;
    }

    private static double FuelKg(Vessel vessel)
    {
        double kg = 0;
        foreach (var tank in vessel.State.TankFuelKg.Values) kg += tank;
        return kg;
    }
}
