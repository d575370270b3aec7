using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>A star system at a glance: its star, how many full planets and moons it holds, and how many planets orbit in the habitable zone.</summary>
public sealed record StarSystemSummary(StellarParameters Star, int Planets, int Moons, int HabitablePlanets)
{
    private const double MetresPerAu = 1.495978707e11;

    /// <summary>Counts the bodies of one system's catalogue.</summary>
    public static StarSystemSummary Of(IReadOnlyList<BodyDef> bodies, StellarParameters star)
    {
        var byId = new Dictionary<string, BodyDef>(bodies.Count, StringComparer.Ordinal);
        foreach (var body in bodies) byId[body.Id] = body;
        int planets = 0, moons = 0, habitable = 0;
        foreach (var body in bodies)
        {
            if (body.ParentId == null || !byId.TryGetValue(body.ParentId, out var parent)) continue;
            bool aroundStar = parent.IsBarycenter || BodyShine.IsStar(parent, byId);
            if (aroundStar && IsFullPlanet(body))
            {
                planets++;
                if (IsHabitable(body, byId, star)) habitable++;
            }
            else if (!aroundStar && IsFullPlanet(parent) && !body.IsBarycenter && !BodyShine.IsStar(body, byId)) moons++;
        }
        return new StarSystemSummary(star, planets, moons, habitable);
    }

    /// <summary>Whether a system (the map asks for pulsars) still holds any full planet once its catalogue is built.</summary>
    public static bool PulsarHasPlanets(StarSystemDef system, GalaxyOverlay overlay) =>
        Of(StarSystemContent.BuildCatalog(system, overlay), system.Star).Planets > 0;

    /// <summary>A planet in its own right: not a star, barycenter, black hole or minor body (dwarf planet, asteroid, comet).</summary>
    public static bool IsFullPlanet(BodyDef body) =>
        !body.IsBarycenter && !body.IsBlackHole && !(body.Luminosity > 0) && !body.BinaryMember
        && body.Kind is null or "" or "planet" or "gas giant" or "moon";

    /// <summary>Whether a planet's orbit crosses its host's habitable zone.</summary>
    public static bool IsHabitable(BodyDef planet, IReadOnlyDictionary<string, BodyDef> byId, StellarParameters star) =>
        OrbitsHabitableZone(planet, byId, star);

    /// <summary>Whether <paramref name="planet"/>'s orbit, around its host star or pair, overlaps that host's habitable zone.</summary>
    public static bool OrbitsHabitableZone(BodyDef planet, IReadOnlyDictionary<string, BodyDef> byId, StellarParameters star)
    {
        if (planet.Orbit is not { } orbit || planet.ParentId == null || !byId.TryGetValue(planet.ParentId, out var host)) return false;
        var zone = StarZones.AroundHost(host, byId).Habitable
            ?? (host.Luminosity is null ? HabitableZone.Of(star) : null);
        return zone is { } range && range.Overlaps(orbit.Periapsis / MetresPerAu, orbit.Apoapsis / MetresPerAu);
    }

    /// <summary>One line for a list: the star's kind, then its planets and moons.</summary>
    public string Line()
    {
        var parts = new List<string> { StellarKindLabel.Of(Star) };
        parts.Add(Planets == 0 ? Loc.T("no planets") : Loc.P(Planets, "{0} planet", "{0} planets"));
        if (HabitablePlanets > 0) parts.Add(Loc.P(HabitablePlanets, "{0} in the habitable zone", "{0} in the habitable zone"));
        if (Moons > 0) parts.Add(Loc.P(Moons, "{0} moon", "{0} moons"));
        return string.Join(", ", parts);
    }
}
