using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The inhabited zone (<see cref="HabitableZone"/>) around every star of a <see cref="SolarSystem"/>, each bounded
/// by the zones around the bodies it orbits.
/// </summary>
public sealed class HabitableZoneLayout
{
    /// <summary>
    /// The age a cluster must pass before its stars lay out a zone of their own. A forming system lays out no zone
    /// and carries no observability verdict.
    /// </summary>
    public const double MinimumAgeMyr = 100;

    // One layout per system, rebuilt only when the boundary or the forming flag asked for changes.
    static readonly ConditionalWeakTable<SolarSystem, HabitableZoneLayout> Cache = new();

    readonly Zone[] _zones;

    HabitableZoneLayout(Zone[] zones, double boundaryMetres, bool forming)
    {
        _zones = zones;
        BoundaryMetres = boundaryMetres;
        Forming = forming;
    }

    /// <summary>
    /// Whether the system is too young for its stars to lay out a zone. A forming layout holds no zone.
    /// </summary>
    public bool Forming { get; }

    /// <summary>The zones, inner first, each bounded by the zones around the bodies it orbits.</summary>
    public IReadOnlyList<Zone> Zones => _zones;

    public int Count => _zones.Length;
    public Zone this[int index] => _zones[index];

    /// <summary>The boundary the layout measures against, in metres. Infinite for a lone star.</summary>
    public double BoundaryMetres { get; }

    /// <summary>
    /// The zone of <paramref name="system"/> bounded at <paramref name="boundaryMetres"/> — a star system's own state
    /// sphere, or infinity for a lone star — memoized per system.
    /// </summary>
    public static HabitableZoneLayout Of(SolarSystem system, double boundaryMetres = double.PositiveInfinity, bool forming = false)
    {
        ArgumentNullException.ThrowIfNull(system);

        // Zero, negative and NaN boundaries all mean no boundary.
        double boundary = boundaryMetres > 0 ? boundaryMetres : double.PositiveInfinity;
        // A cached layout is reused only for the same boundary and forming flag. Otherwise it is
        // rebuilt and replaces the cached one.
        if (Cache.TryGetValue(system, out HabitableZoneLayout? known) && known.BoundaryMetres.Equals(boundary) && known.Forming == forming)
        {
            return known;
        }

        HabitableZoneLayout layout = forming
            ? new(Array.Empty<Zone>(), boundary, forming: true)
            : new Builder(system, boundary).Build();
        // Only the latest layout per system is kept. Entries are weakly keyed, so they live no
        // longer than the system.
        Cache.AddOrUpdate(system, layout);
        return layout;
    }

    /// <summary>The zone laid out for <paramref name="star"/>, bounded by its own state sphere.</summary>
    public static HabitableZoneLayout For(SolarSystem system, StarSystemDef? star)
        => star is null
            ? Of(system)
            : Of(system, StellarSoiBoundary.RadiusMetres(star), forming: IsForming(star));

    /// <summary>
    /// Whether the cluster <paramref name="star"/> belongs to is younger than <see cref="MinimumAgeMyr"/>.
    /// </summary>
    public static bool IsForming(StarSystemDef star)
        => StarClusterMembers.TryParseId(star.Id, out int clusterId, out _)
           && StarClusterCatalog.All[clusterId].AgeMyr is { } age
           && age < MinimumAgeMyr;

    /// <summary>The zone around <paramref name="centre"/>, or <see langword="null"/> when it lays out none.</summary>
    public Zone? Around(CelestialBody centre)
    {
        for (int index = 0; index < _zones.Length; index++)
        {
            // A centre with companions can own several zones, one per nesting level. This returns
            // the first one emitted, which is the lowest level that produced a zone.
            if (ReferenceEquals(_zones[index].Centre, centre)) return _zones[index];
        }

        return null;
    }

    /// <summary>
    /// One body's habitable zone. <see cref="InnerMetres"/> and <see cref="OuterMetres"/> are already clipped by the
    /// nearer of the zones around the bodies it orbits and by the layout boundary; <see cref="Stable"/> is
    /// <see langword="false"/> when those neighbours leave no stable gap.
    /// </summary>
    public readonly record struct Zone(CelestialBody Centre, double InnerMetres, double OuterMetres, bool Stable);

    readonly record struct Light(double Luminosity, double TemperatureK);
    readonly record struct Remote(Light Light, double DistanceAu, double Eccentricity);

    /// <summary>
    /// Walks the hierarchy outward from the primary, carrying the light of every remote star seen so far together
    /// with the distance and eccentricity it shines from, and the outer limit set by the bodies already descended
    /// through.
    /// </summary>
    sealed class Builder
    {
        /// <summary>
        /// This list is shared by every body without companions, and nothing ever adds to it or
        /// sorts it.
        /// </summary>
        static readonly List<CelestialBody> Empty = new();

        readonly SolarSystem _system;
        readonly double _boundary;
        readonly double _metresPerAu;
        /// <summary>
        /// Bodies are keyed by identity, not by any equality they define.
        /// </summary>
        readonly Dictionary<CelestialBody, List<CelestialBody>> _companions = new(ReferenceEqualityComparer.Instance);
        readonly Dictionary<CelestialBody, bool> _stellar = new(ReferenceEqualityComparer.Instance);
        readonly List<Zone> _zones = new();

        public Builder(SolarSystem system, double boundary)
        {
            _system = system;
            _boundary = boundary;
            _metresPerAu = StarZones.WorldMetresPerAu(system.Scale);
        }

        public HabitableZoneLayout Build()
        {
            // Stellar bodies orbiting a stellar parent without being one of its declared pair are its companions.
            foreach (var body in _system.Bodies)
            {
                var parent = body.Parent;
                if (parent is not null && body.Orbit is not null && !IsMemberOf(body, parent) && IsStellar(body) && IsStellar(parent))
                {
                    if (!_companions.TryGetValue(parent, out var list))
                        _companions[parent] = list = new List<CelestialBody>(2);
                    list.Add(body);
                }
            }

            // Nearer companions first: each companion's critical orbit is computed over the mass of the body plus
            // every companion inside it.
            foreach (var companions in _companions.Values)
                companions.Sort((x, y) => x.Orbit!.SemiMajorAxis.CompareTo(y.Orbit!.SemiMajorAxis));

            // A system whose sun is not stellar gets an empty layout.
            if (IsStellar(_system.Sun)) Visit(_system.Sun, _boundary, new List<Remote>());

            return new HabitableZoneLayout(_zones.ToArray(), _boundary, forming: false);
        }

        static bool IsMemberOf(CelestialBody body, CelestialBody parent)
            => ReferenceEquals(parent.BinaryPrimary, body) || ReferenceEquals(parent.BinarySecondary, body);

        bool IsStellar(CelestialBody body)
        {
            if (_stellar.TryGetValue(body, out bool known)) return known;

            // Marked before descending, so a mis-declared cycle in the hierarchy cannot recurse forever.
            _stellar[body] = false;
            // A barycentre is stellar when either member is. Black holes and neutron stars count
            // as stellar for mass and bounds, but they give no light.
            bool stellar = body.IsBarycenter
                ? (body.BinaryPrimary is { } primary && IsStellar(primary)) || (body.BinarySecondary is { } secondary && IsStellar(secondary))
                : body.IsBlackHole || body.Kind == "neutron star" || body.Luminosity > 0;
            _stellar[body] = stellar;
            return stellar;
        }

        // The stellar companions bound to a body, nearest first; none when it has no companions.
        List<CelestialBody> CompanionsOf(CelestialBody body)
            => _companions.TryGetValue(body, out var companions) ? companions : Empty;

        void Visit(CelestialBody node, double outerLimit, List<Remote> remote)
        {
            var companions = CompanionsOf(node);

            // The light sources this node is built from: nothing, a star, or for a barycentre both of its members.
            var light = new List<Light>();
            double envelope, mass;
            if (node.IsBarycenter)
            {
                var primary = node.BinaryPrimary!;
                var secondary = node.BinarySecondary!;

                // Each member gets its own zone, warmed by the other member and by the node's companions, and bounded
                // by the critical orbit around it within the pair.
                double pairSeparation = primary.Orbit!.SemiMajorAxis + secondary.Orbit!.SemiMajorAxis;
                // The separation is the sum of both members' semi-major axes about the barycentre.
                // The primary's eccentricity stands for the whole pair.
                double eccentricity = primary.Orbit.Eccentricity;
                double primaryMass = Mass(primary);
                double secondaryMass = Mass(secondary);
                double pairMass = primaryMass + secondaryMass;

                foreach (var (member, other, memberMass, otherMass) in new[]
                {
                    (primary, secondary, primaryMass, secondaryMass),
                    (secondary, primary, secondaryMass, primaryMass),
                })
                {
                    // A non-stellar member gets no zone, but its mass still counts toward the
                    // pair.
                    if (!IsStellar(member)) continue;

                    // Each child gets its own copy, so light added for one branch never reaches
                    // its siblings or the caller's list.
                    var subtree = new List<Remote>(remote);
                    AddRemote(subtree, other, pairSeparation, eccentricity);
                    foreach (var companion in companions)
                        AddRemote(subtree, companion, companion.Orbit!.SemiMajorAxis, companion.Orbit.Eccentricity);

                    double boundOrbit = pairMass > 0
                        ? CircumbinaryStability.SatelliteCriticalRatio(eccentricity, otherMass / pairMass) * pairSeparation
                        : 0;
                    // A member is bounded by the tighter of the pair's critical orbit and the
                    // limit inherited from above.
                    Visit(member, Math.Min(boundOrbit, outerLimit), subtree);
                }

                CollectLight(primary, into: light);
                CollectLight(secondary, into: light);
                envelope = pairMass > 0 ? Math.Max(CircumbinaryStability.CriticalRadius(node), CircumbinaryStability.PairEnvelope(node)) : CircumbinaryStability.PairEnvelope(node);
                mass = pairMass;
            }
            else
            {
                if (LightOf(node) is { } own) light.Add(own);
                envelope = node.Radius;
                mass = node.Mu;
            }

            // One zone per nesting level: the node alone, then the node with each further companion folded in as
            // one more source on the inner side, bounded by the next companion outside.
            double state = mass;
            // This runs companions.Count + 1 times. Level 0 is the node alone, and each later
            // level folds in one more companion, whose light then leaves the remote list.
            for (int addFirst = 0; addFirst <= companions.Count; addFirst++)
            {
                if (addFirst > 0)
                {
                    var companion = companions[addFirst - 1];
                    var celestial = companion.Orbit!;
                    double companionMass = Mass(companion);
                    double combined = state + companionMass;
                    if (combined > 0)
                        envelope = Math.Max(envelope, CircumbinaryStability.CriticalRatio(celestial.Eccentricity, Math.Min(state, companionMass) / combined) * celestial.SemiMajorAxis);

                    // The zone around the folded-in family starts no nearer than the companion's apoapsis.
                    envelope = Math.Max(envelope, celestial.ApoapsisRadius + companion.Radius);

                    CollectLight(companion, into: light);
                    state = combined;
                }

                double ceiling = outerLimit;
                var subtree = new List<Remote>(remote);
                for (int j = addFirst; j < companions.Count; j++)
                {
                    var companion = companions[j];
                    AddRemote(subtree, companion, companion.Orbit!.SemiMajorAxis, companion.Orbit.Eccentricity);
                    if (j == addFirst)
                    {
                        // Bounded by the critical orbit the nearest outside companion leaves around the family.
                        double companionMass = Mass(companion);
                        double combined = state + companionMass;
                        // A zero combined mass sets the ceiling to 0, so this level gets no stable
                        // zone.
                        ceiling = Math.Min(ceiling, combined > 0 ? CircumbinaryStability.SatelliteCriticalRatio(companion.Orbit.Eccentricity, companionMass / combined) * companion.Orbit.SemiMajorAxis : 0);
                    }
                }

                // The pair envelope is passed only for barycentres, and it is used only as the
                // start of an unstable zone.
                Emit(node, light, subtree, envelope, ceiling, node.IsBarycenter && addFirst == 0, node.IsBarycenter ? CircumbinaryStability.PairEnvelope(node) : 0);
            }

            // Each companion gets its own zone, warmed by this node and the other companions, and bounded by the
            // critical orbit around it against everything inside its orbit.
            double bound = mass;
            for (int i = 0; i < companions.Count; i++)
            {
                var companion = companions[i];
                var orbit = companion.Orbit!;
                double companionMass = Mass(companion);
                double critical = bound + companionMass;
                double boundOrbit = critical > 0 ? CircumbinaryStability.SatelliteCriticalRatio(orbit.Eccentricity, bound / critical) * orbit.SemiMajorAxis : 0;

                var subtree = new List<Remote>(remote);
                // Companions are left out of the node's light here because the loop below adds
                // each of them separately.
                AddRemoteLight(subtree, node, includeCompanions: false, orbit.SemiMajorAxis, orbit.Eccentricity);
                for (int j = 0; j < companions.Count; j++)
                {
                    if (j != i)
                    {
                        var element = companions[j].Orbit!;
                        // The other companion's light is placed at the wider of the two orbits.
                        // Companions at 5 and 20 AU each see the other from 20 AU.
                        var further = element.SemiMajorAxis > orbit.SemiMajorAxis ? element : orbit;
                        AddRemote(subtree, companions[j], further.SemiMajorAxis, further.Eccentricity);
                    }
                }

                Visit(companion, Math.Min(boundOrbit, outerLimit), subtree);
                bound = critical;
            }
        }

        /// <summary>
        /// Emits the zone around <paramref name="centre"/> lit by <paramref name="group"/> and dimmed by the flux
        /// <paramref name="outside"/> already contributes, or none when the light cannot host a zone.
        /// </summary>
        void Emit(CelestialBody centre, List<Light> group, List<Remote> outside, double floor, double ceiling, bool allowUnstable, double envelope)
        {
            // The fluxes of the group add up; the brightest member decides whether the group hosts a zone at all.
            double detectionFlux = 0;
            double innerFlux = 0;
            double bodyFlux = 0;
            var bodyTemperature = 0d;
            foreach (var light in group)
            {
                double bodyGain = light.Luminosity / HabitableZone.MaximumGreenhouseFlux(light.TemperatureK);
                detectionFlux += light.Luminosity / HabitableZone.RunawayGreenhouseFlux(light.TemperatureK);
                innerFlux += bodyGain;
                if (bodyGain > bodyFlux)
                {
                    bodyFlux = bodyGain;
                    bodyTemperature = light.TemperatureK;
                }
            }

            // The negated comparison also rejects NaN. Only the brightest member's temperature
            // decides whether a zone is hosted, even though every member's flux counts.
            if (!(innerFlux > 0) || !HabitableZone.HostsZone(bodyTemperature)) return;

            // The flux the remote sources already deliver, relative to each edge's limit.
            double drawn = 0;
            double drawing = 0;
            foreach (var memory in outside)
            {
                // Averaging an inverse-square flux over an eccentric orbit divides by a² times the
                // square root of 1 − e². The 1e-6 clamp keeps e ≥ 1 finite, since sqrt(1e-6) is
                // 1e-3. For example, a = 2 AU and e = 0 give a divisor of 4.
                double separation = memory.DistanceAu * memory.DistanceAu * Math.Sqrt(Math.Max(1 - memory.Eccentricity * memory.Eccentricity, 1e-6));
                if (!(separation > 0)) continue;
                drawn += memory.Light.Luminosity / (HabitableZone.RunawayGreenhouseFlux(memory.Light.TemperatureK) * separation);
                drawing += memory.Light.Luminosity / (HabitableZone.MaximumGreenhouseFlux(memory.Light.TemperatureK) * separation);
            }

            // When remote sources alone reach the inner limit, no orbit here escapes it, so no
            // zone is laid out.
            if (drawn >= 1) return;

            // An edge sits at the square root of the summed L/S in AU, widened by the flux still
            // missing. With a local sum of 1 and remote sources supplying 0.75 of the limit, the
            // edge moves from 1 AU out to sqrt(1 / 0.25) = 2 AU.
            double detectionInner = Math.Sqrt(detectionFlux / (1 - drawn)) * _metresPerAu;
            // When remote sources alone reach the outer limit, the own light sets no outer edge,
            // and only the ceiling and the layout boundary clip it.
            double innerEdge = drawing >= 1
                ? double.PositiveInfinity
                : Math.Sqrt(innerFlux / (1 - drawing)) * _metresPerAu;
            // This rejects an infinite, NaN or zero inner edge.
            if (!double.IsFinite(detectionInner) || detectionInner <= 0) return;
            double outer = Math.Min(Math.Min(innerEdge, ceiling), _boundary);
            // The zone never starts inside the floor, which is the envelope of the node and its
            // folded-in companions.
            double inner = Math.Max(detectionInner, floor);
            if (outer > inner)
            {
                _zones.Add(new Zone(centre, inner, outer, Stable: true));
                return;
            }

            // No stable gap: the zone is reported as unstable, starting no nearer than the pair's envelope.
            if (allowUnstable && innerEdge <= floor && innerEdge <= outer)
            {
                double unstableInner = Math.Max(detectionInner, envelope);
                if (innerEdge > unstableInner) _zones.Add(new Zone(centre, unstableInner, innerEdge, Stable: false));
            }
        }

        /// <summary>The radiating state of <paramref name="star"/>, or none when its body emits no light.</summary>
        Light? LightOf(CelestialBody star)
        {
            if (star.IsBarycenter || star.IsBlackHole || star.Kind == "neutron star") return null;
            double luminosity = star.Luminosity;
            if (!(luminosity > 0) || !double.IsFinite(luminosity)) return null;
            // The photosphere radius is taken in the system's own length scale.
            double factor = star.SystemScale.LengthFactor;
            // A non-positive length factor passes a zero radius instead of dividing by it.
            double sunRadii = factor > 0 ? star.Radius / factor : 0;
            return new Light(luminosity, StarZones.PhotosphereTemperatureK(luminosity, star.Gas?.OneBarTemperatureK, sunRadii));
        }

        /// <summary>Collects the light of every stellar body reached below <paramref name="node"/>, the node included.</summary>
        void CollectLight(CelestialBody node, List<Light> into, bool includeCompanions = true)
        {
            if (!IsStellar(node)) return;
            if (node.IsBarycenter)
            {
                if (node.BinaryPrimary is { } primary) CollectLight(primary, into);
                if (node.BinarySecondary is { } secondary) CollectLight(secondary, into);
            }
            else if (LightOf(node) is { } own)
            {
                into.Add(own);
            }
            if (includeCompanions)
                foreach (var companion in CompanionsOf(node)) CollectLight(companion, into);
        }

        void AddRemote(List<Remote> into, CelestialBody node, double distanceMetres, double eccentricity)
            => AddRemoteLight(into, node, includeCompanions: true, distanceMetres, eccentricity);

        void AddRemoteLight(List<Remote> into, CelestialBody node, bool includeCompanions, double distanceMetres, double eccentricity)
        {
            // Zero, negative and NaN distances add no remote light.
            if (!(distanceMetres > 0)) return;

            var light = new List<Light>();
            CollectLight(node, into: light, includeCompanions);

            double distanceAu = distanceMetres / _metresPerAu;
            foreach (var source in light)
                into.Add(new Remote(source, distanceAu, eccentricity));
        }

        double Mass(CelestialBody node)
        {
            double state = node.IsBarycenter
                ? (node.BinaryPrimary is { } primary ? Mass(primary) : 0) + (node.BinarySecondary is { } secondary ? Mass(secondary) : 0)
                : Math.Max(node.Mu, 0);

            // A body's mass includes that of its bound companions.
            foreach (var companion in CompanionsOf(node)) state += Mass(companion);
            return state;
        }
    }
}
