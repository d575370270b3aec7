using GarleZa.Core.Bodies;

namespace GarleZa.Core.Bodies.Structures;

/// <summary>
/// The immutable set of structure placements, indexable by id and body. <see cref="StructureCatalog.Empty"/>
/// holds no placements.
/// </summary>
public sealed class StructureCatalog
{
    private readonly Dictionary<string, StructureDef> _byId;
    private readonly Dictionary<string, List<StructureDef>> _byBody;

    /// <summary>Builds a full-scale catalog from authored structure placements.</summary>
    public StructureCatalog(IEnumerable<StructureDef> defs)
        : this(defs, SolarSystemScale.Full, null)
    {
    }

    private StructureCatalog(IEnumerable<StructureDef> defs, SolarSystemScale placementScale, StructureCatalog? authoredCatalog)
    {
        _byId = new Dictionary<string, StructureDef>();
        _byBody = new Dictionary<string, List<StructureDef>>();
        PlacementScale = placementScale;
        // A full-scale catalog is its own authored source. Projected catalogs point back to it, so
        // re-projecting always starts from authored angles and scales never compound.
        _authoredCatalog = authoredCatalog ?? this;

        foreach (var d in defs)
        {
            // A later def with a repeated id replaces the earlier one in the id index.
            _byId[d.Id] = d;
            if (!_byBody.TryGetValue(d.BodyId, out var list))
            {
                list = new List<StructureDef>();
                _byBody[d.BodyId] = list;
            }

            list.Add(d);
        }
    }

    /// <summary>
    /// This catalog holds no placements, and every lookup on it returns empty or null.
    /// </summary>
    public static readonly StructureCatalog Empty = new(Array.Empty<StructureDef>());

    /// <summary>
    /// The solar-map scale this catalog's anchors are projected for. Simulation still uses the authored
    /// full-size anchors unless a caller explicitly chooses one of the projected view catalogs.
    /// </summary>
    public SolarSystemScale PlacementScale { get; }
    private readonly StructureCatalog _authoredCatalog;

    public IEnumerable<StructureDef> All => _byId.Values;

    /// <summary>
    /// Structure placements belonging to a single solar system. Most content uses body ids of the form
    /// <c>systemid:bodyid</c>; a body id with no prefix is treated as belonging to the <c>sol</c> system.
    /// </summary>
    public StructureCatalog InSystem(string systemId)
    {
        // For "sol", only body ids with no colon match.
        bool fromSol = systemId == "sol";
        var defs = new List<StructureDef>();
        // This always filters the authored placements, so the result is full scale even when it is
        // called on a projected catalog.
        foreach (var d in _authoredCatalog._byId.Values)
        {
            // The system prefix is everything before the last colon. For example, "a:b:moon" has
            // the prefix "a:b".
            int sep = d.BodyId.LastIndexOf(':');
            // The length check stops a shorter prefix from matching. "alp" does not match
            // "alpha:x". A sep of 0 (a leading colon) never matches.
            bool match = fromSol
                ? sep < 0
                : sep > 0
                  && string.CompareOrdinal(d.BodyId, 0, systemId, 0, sep) == 0
                  && sep == systemId.Length;
            if (match)
            {
                defs.Add(d);
            }
        }

        // When every placement matches, the authored instance is returned rather than a copy.
        return defs.Count == _authoredCatalog._byId.Count
            ? _authoredCatalog
            : new StructureCatalog(defs);
    }

    public int Count => _byId.Count;

    /// <summary>Throws if the id isn't present; use <see cref="TryById"/> when you expect a miss.</summary>
    public StructureDef ById(string id) =>
        _byId.TryGetValue(id, out var d) ? d : throw new KeyNotFoundException($"No structure with id '{id}'");

    public StructureDef? TryById(string id) => _byId.TryGetValue(id, out var d) ? d : null;

    /// <summary>All placements on a body, in their authored order; empty (never null) when there are none.</summary>
    public IReadOnlyList<StructureDef> ByBody(string bodyId) =>
        _byBody.TryGetValue(bodyId, out var list) ? list : Array.Empty<StructureDef>();

    /// <summary>Returns placements whose anchor and grouped children share a map scale's generated angular origin.</summary>
    public StructureCatalog ForScale(SolarSystemScale scale)
    {
        if (scale == PlacementScale)
        {
            return this;
        }

        // Any scale other than Full builds a new projected catalog on each call.
        return scale == SolarSystemScale.Full
            ? _authoredCatalog
            : _authoredCatalog.ProjectFromAuthored(scale);
    }

    private StructureCatalog ProjectFromAuthored(SolarSystemScale scale)
    {
        // This is keyed by def reference. Defs not in a projected group keep their authored angle
        // and instance.
        var projectedAngles = new Dictionary<StructureDef, double>();
        foreach (var pad in _byBody.Values)
        {
            // Placements on a body that share a map group are projected together about their mean angle.
            var groups = new Dictionary<string, List<StructureDef>>();
            for (int i = 0; i < pad.Count; i++)
            {
                var def = pad[i];
                // Defs with a blank map group are never projected.
                if (string.IsNullOrWhiteSpace(def.MapGroup))
                {
                    continue;
                }

                if (!groups.TryGetValue(def.MapGroup!, out var group))
                {
                    group = new List<StructureDef>();
                    groups.Add(def.MapGroup!, group);
                }

                group.Add(def);
            }

            foreach (var group in groups.Values)
            {
                // A lone group member keeps its authored angle.
                if (group.Count < 2)
                {
                    continue;
                }

                // Averaging wrapped offsets from the first anchor handles ±π headings safely.
                double referenceAngle = group[0].Angle;
                // The reference member contributes a zero offset, and the sum is divided by the
                // full count. For angles 3.1 and -3.1, the offset is about 0.083 and the centre is
                // about 3.14 (π). A naive mean would give 0.
                double angleSum = 0.0;
                for (int i = 1; i < group.Count; i++)
                {
                    angleSum += Maths.Angles.WrapPi(group[i].Angle - referenceAngle);
                }

                double center = Maths.Angles.WrapPi(referenceAngle + angleSum / group.Count);
                for (int i = 0; i < group.Count; i++)
                {
                    var r = group[i];
                    // Members are pulled toward the centre by LengthFactor. With a factor of 10,
                    // an offset of 0.02 rad becomes 0.002 rad. The centre itself keeps its
                    // authored angle.
                    double localOffset = Maths.Angles.WrapPi(r.Angle - center) / scale.LengthFactor;
                    projectedAngles[r] = Maths.Angles.WrapPi(center + localOffset);
                }
            }
        }

        var defs = new List<StructureDef>(_byId.Count);
        foreach (var d in _byId.Values)
        {
            // Only grouped defs get new instances. Unchanged defs are shared, so they also share
            // their collision-geometry cache entries.
            defs.Add(projectedAngles.TryGetValue(d, out double angle) ? d.WithAngle(angle) : d);
        }

        return new StructureCatalog(defs, scale, this);
    }

    /// <summary>
    /// True if body-space angle <paramref name="theta"/> (wrapped to ±π) falls within the angular span of any
    /// structure placement on <paramref name="bodyId"/>, plus <paramref name="marginMetres"/> of clearance on each
    /// side.
    /// </summary>
    public bool SpanContains(string bodyId, double bodyRadius, double theta, double marginMetres = 0.0,
        bool spawnPadsOnly = false)
    {
        var placements = ByBody(bodyId);
        for (int i = 0; i < placements.Count; i++)
        {
            var def = placements[i];
            if (spawnPadsOnly && !def.IsSpawnPad)
            {
                continue;
            }

            if (def.Width <= 0)
            {
                // Zero-width (or negative) footprints contribute no angular span.
                continue;
            }

            // The arc length is converted to an angle. For width 40, margin 10 and radius 1000,
            // this gives (20+10)/1000 = 0.03 rad. Radii below 1 are treated as 1 to avoid dividing
            // by zero.
            double halfAngle = (def.Width * 0.5 + marginMetres) / Math.Max(1.0, bodyRadius);
            // Wrapping lets spans that straddle ±π match.
            if (Math.Abs(Maths.Angles.WrapPi(theta - def.Angle)) <= halfAngle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The first <see cref="StructureDef.IsSpawnPad"/> placement on a body, or null when there is none.</summary>
    public StructureDef? SpawnPadFor(string bodyId)
    {
        // This is the first spawn pad in authored order.
        var placements = ByBody(bodyId);
        for (int i = 0; i < placements.Count; i++)
        {
            if (placements[i].IsSpawnPad)
            {
                return placements[i];
            }
        }

        return null;
    }
}
