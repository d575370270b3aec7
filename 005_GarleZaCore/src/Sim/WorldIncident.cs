namespace GarleZa.Core.Sim;

/// <summary>One lost vessel in the world's incident log.</summary>
public sealed class WorldIncident
{
    public string Id { get; init; } = "";
    public double EvalTime { get; init; }
    public string VesselName { get; init; } = "";
    public WorldIncidentKind Kind { get; init; }
    public string? BodyId { get; init; }
    public string? BodyName { get; init; }
}

/// <summary>
/// The world's incident log: every lost vessel in order, with running totals of vessels lost and
/// crew deaths. Ids come from an ordinal that only grows, so an id is never reused.
/// </summary>
public sealed class WorldIncidentLog
{
    private readonly List<WorldIncident> _entries = new();
    private int _nextOrdinal;

    public IReadOnlyList<WorldIncident> Entries => _entries;
    public int VesselsLost { get; private set; }
    public int CrewDeaths { get; private set; }

    /// <summary>The next ordinal an incident id takes; a checkpoint keeps it.</summary>
    public int CheckpointOrdinal => _nextOrdinal;

    public WorldIncident Add(double evalTime, string vesselName, WorldIncidentKind kind, string? bodyId, string? bodyName)
    {
        var incident = new WorldIncident
        {
            Id = "incident-" + (_nextOrdinal++).ToString(System.Globalization.CultureInfo.InvariantCulture),
            EvalTime = evalTime, VesselName = vesselName ?? "", Kind = kind, BodyId = bodyId, BodyName = bodyName,
        };
        _entries.Add(incident);
        VesselsLost++;
        return incident;
    }

    /// <summary>A negative count records nothing.</summary>
    public void RecordCrewDeaths(int count) => CrewDeaths += Math.Max(0, count);

    /// <summary>Replaces the entries with those at or before <paramref name="upToEvalTime"/> (all by default); the totals stay.</summary>
    public void ReplaceFrom(IEnumerable<WorldIncident> entries, double upToEvalTime = double.PositiveInfinity)
    {
        var kept = entries.Where(e => e.EvalTime <= upToEvalTime).ToList();
        _entries.Clear();
        _entries.AddRange(kept);
    }

    public void RestoreCheckpoint(IEnumerable<WorldIncident> entries, int nextOrdinal)
    {
        ReplaceFrom(entries);
        _nextOrdinal = Math.Max(0, nextOrdinal);
    }

    /// <summary>Totals never fall below what the entries themselves show.</summary>
    public void RestoreTotals(int vesselsLost, int crewDeaths)
    {
        VesselsLost = Math.Max(Math.Max(0, vesselsLost), _entries.Count);
        CrewDeaths = Math.Max(0, crewDeaths);
    }

    /// <summary>Moves every entry's time by <paramref name="delta"/> seconds, as the world clock is rebased.</summary>
    public void ShiftTimes(double delta)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            _entries[i] = new WorldIncident
            {
                Id = e.Id, EvalTime = e.EvalTime + delta, VesselName = e.VesselName, Kind = e.Kind,
                BodyId = e.BodyId, BodyName = e.BodyName,
            };
        }
    }
}
