/*
 * Holds a fixed set of mission definitions in their given order and indexes them by id. The
 * constructor copies the input sequence once, so later changes to the caller's collection are not
 * seen.
 */
using GarleZa.Core.Career;

namespace GarleZa.Core.Missions;

/// <summary>
/// Immutable collection of known mission definitions.
/// </summary>
public sealed class MissionCatalog
{
    private readonly List<MissionDef> _defs;
    private readonly Dictionary<string, MissionDef> _byId;

    public MissionCatalog(IEnumerable<MissionDef> defs)
    {
        _defs = new List<MissionDef>(defs);
        _byId = new Dictionary<string, MissionDef>();
        // A repeated id throws ArgumentException and no catalog is produced.
        foreach (MissionDef d in _defs)
            if (!_byId.TryAdd(d.Id, d))
                throw new ArgumentException($"Mission catalog has duplicate id '{d.Id}'.");
    }

    public IReadOnlyList<MissionDef> All => _defs;
    public bool Contains(string id) => _byId.ContainsKey(id);
    /// <summary>
    /// An unknown id throws from the dictionary indexer; TryById returns null instead.
    /// </summary>
    public MissionDef ById(string id) => _byId[id];
    public MissionDef TryById(string id) => _byId.TryGetValue(id, out MissionDef d) ? d : null;

    /// <summary>Missions of the stock career catalog.</summary>
    public static MissionCatalog Default => CareerCatalog.Stock.Missions;
}
