using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// A blueprint's structural bonds, recorded once (through <see cref="StructurePartition"/>) so that the pieces
/// left when a group of co-firing separators fires can be read off without partitioning again.
/// </summary>
public sealed class SeparatorCutGraph
{
    private readonly GridBlueprint _blueprint;
    private readonly VesselPartitioner.FaceBondPredicate? _filter;
    private readonly Dictionary<string, List<string>> _bonds = new();
    private readonly Dictionary<string, HashSet<string>> _coFire = new();

    private SeparatorCutGraph(GridBlueprint blueprint, VesselPartitioner.FaceBondPredicate? filter)
    {
        _blueprint = blueprint;
        _filter = filter;
    }

    /// <summary>The bond graph of <paramref name="blueprint"/>; <paramref name="filter"/>, when given, rules bonds out.</summary>
    public static SeparatorCutGraph Build(GridBlueprint blueprint, VesselPartitioner.FaceBondPredicate? filter = null)
    {
        var graph = new SeparatorCutGraph(blueprint, filter);
        StructurePartition.Partition(blueprint, (aPart, aDef, aFace, bPart, bDef, bFace, pair) =>
        {
            if (filter != null && !filter(aPart, aDef, aFace, bPart, bDef, bFace, pair)) return false;
            graph.Link(aPart.InstanceId, bPart.InstanceId);
            graph.Link(bPart.InstanceId, aPart.InstanceId);
            return true;
        });
        return graph;
    }

    private void Link(string from, string to)
    {
        if (!_bonds.TryGetValue(from, out var list)) _bonds[from] = list = new List<string>();
        list.Add(to);
    }

    /// <summary>The separators that fire with <paramref name="separatorId"/> (<see cref="SeparatorCoFire.GroupFor"/>
    /// under this graph's filter), itself included. A fresh set each call.</summary>
    public HashSet<string> CoFireGroup(string separatorId)
    {
        if (!_coFire.TryGetValue(separatorId, out var group))
            _coFire[separatorId] = group = SeparatorCoFire.GroupFor(_blueprint, separatorId, _filter);
        return new HashSet<string>(group);
    }

    /// <summary>The pieces left once the <paramref name="fired"/> parts are taken out.</summary>
    public Split Without(IReadOnlySet<string> fired) => new(Components(fired, keepFired: false));

    /// <summary>
    /// The parts that drop when <paramref name="separatorId"/> fires: every bond of its co-firing group is cut,
    /// and every live piece except the first one holding a command part drops (nothing drops when the firing
    /// splits nothing or no piece holds a command part).
    /// </summary>
    public HashSet<string> Dropped(HashSet<string> live, string separatorId)
    {
        var fired = CoFireGroup(separatorId);
        var componentOf = Components(fired, keepFired: true);
        var pieces = new List<HashSet<string>>();
        var pieceOf = new Dictionary<int, HashSet<string>>();
        foreach (var part in _blueprint.Parts)
        {
            string id = part.InstanceId;
            if (!live.Contains(id) || !componentOf.TryGetValue(id, out int c)) continue;
            if (!pieceOf.TryGetValue(c, out var piece)) { pieceOf[c] = piece = new HashSet<string>(); pieces.Add(piece); }
            piece.Add(id);
        }
        var dropped = new HashSet<string>();
        if (pieces.Count <= 1) return dropped;
        var main = pieces.FirstOrDefault(p => p.Any(id => _blueprint.ByInstanceId(id) is { } part
            && PartCatalog.Resolve(part)?.Category == PartCategory.Command));
        if (main == null) return dropped;
        foreach (var piece in pieces)
            if (!ReferenceEquals(piece, main)) dropped.UnionWith(piece);
        return dropped;
    }

    /// <summary>Component number per part id, numbered in part order; fired parts are left out, or kept as
    /// pieces of their own.</summary>
    private Dictionary<string, int> Components(IReadOnlySet<string> fired, bool keepFired)
    {
        var componentOf = new Dictionary<string, int>();
        int next = 0;
        var stack = new Stack<string>();
        foreach (var part in _blueprint.Parts)
        {
            string start = part.InstanceId;
            if (componentOf.ContainsKey(start)) continue;
            if (fired.Contains(start)) { if (keepFired) componentOf[start] = next++; continue; }
            componentOf[start] = next;
            stack.Push(start);
            while (stack.Count > 0)
            {
                if (!_bonds.TryGetValue(stack.Pop(), out var neighbours)) continue;
                foreach (var other in neighbours)
                    if (!fired.Contains(other) && componentOf.TryAdd(other, next))
                        stack.Push(other);
            }
            next++;
        }
        return componentOf;
    }

    /// <summary>The pieces of the structure with some parts taken out.</summary>
    public sealed class Split
    {
        private readonly Dictionary<string, int> _componentOf;
        internal Split(Dictionary<string, int> componentOf) => _componentOf = componentOf;

        /// <summary>The piece <paramref name="partId"/> is in; false for a part taken out or unknown.</summary>
        public bool TryComponent(string partId, out int component) => _componentOf.TryGetValue(partId, out component);
    }
}
