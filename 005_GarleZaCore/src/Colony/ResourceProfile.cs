using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Colony;

public static class ResourceProfile
{
    // Below this the small-body rules read: the dusty Metal flatter, the water commoner.
    private const double SmallBodyRadiusMetres = 300_000;

    // The ice line: airless ground this cold is dirty with it even without running water.
    private const double IceTemperatureK = 160;
    // A star system's own endowment rolls once per system, the ore banks of a planet once per body.
    // Much later, distant systems wear no authored ore table, so the rule has to follow them out.
    public static BodyResources Of(CelestialBody body)
    {
        if (!HasGround(body))
            return BodyResources.None;  // Gas: the harvester pipeline. Star: the heat stream Power seam.
        // An authored resource table wins outright; only bodies without one get the derived rule.
        return body.Resources ?? Derived(body);
    }

    public static BodyResources Derived(CelestialBody body)
    {
        if (!HasGround(body)) return BodyResources.None;
        // Worked case: a large body with water in Sol starts at metal 0.7, rare 0.25, fuel 0.55
        // and exotic 0.04, and the Sol multipliers of 1 leave those values as they are.
        var small = body.Radius < SmallBodyRadiusMetres;
        var metal = small ? 0.55 : 0.7;   // dusty flatops lose some of the iron / granite divide
        var rare = small ? 0.5 : 0.25;    // rare earths ride the heavies a touch
        // Night temperature decides when the body has radiation data; otherwise only the warming
        // star's distance does.
        var cold = body.Radiation is { } radiation ? radiation.NightTemperatureK < IceTemperatureK : FrozenByStarlight(body);
        var fuel = body.Water != null ? 0.55 : cold ? 0.45 : 0.12;
        var sys = SystemRichness(SystemIdOf(body.Id));
        const double Vein = 0.04;         // exotics hide well; the survey is what finds them
        // Each share is capped at 1 after the system multiplier is applied.
        var endowment = new BodyResources(Math.Min(1, metal * sys.Metal), Math.Min(1, rare * sys.Rare),
            Math.Min(1, fuel * sys.Fuel), Math.Min(1, Vein * sys.Exotic));
        return endowment;
    }

    // A body with no lamp of its own is frozen a virgin system out by whichever star warms it, the
    // F/K dim suns included, so the rule keys on that star instead of reading the ice line the far
    // side never sees.
    private static bool FrozenByStarlight(CelestialBody body)
    {
        var child = body;
        // The first ancestor that gives off light decides. The distance is read from the orbit of
        // the body one step below it, so a moon is judged by its planet's orbit.
        for (var ancestor = body.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            var lamp = StarZones.LightOf(ancestor);
            if (lamp > 0)
            {
                // Unscaled orbit over the unscaled scale: the scale is a display conceit.
                var au = child.AuthoredOrbit?.SemiMajorAxis is { } a ? a / StarZones.WorldMetresPerAu(child.SystemScale) : 0;
                // A missing or non-finite orbit counts as not frozen.
                return au > 0 && double.IsFinite(au) && ProceduralStarSystemGenerator.Frozen(lamp, au);
            }
            child = ancestor;
        }
        // No lit ancestor at all means not frozen.
        return false;
    }

    public static string? SystemIdOf(string bodyId)
    {
        var systemId = StarSystemBodyIds.OwningSystemId(bodyId, GalacticCatalog.Default);
        // Sol maps to null so that SystemRichness hands it the neutral 1,1,1,1.
        return systemId == "sol" ? null : systemId;
    }

    // The system's own standing: spread widely so some are fabulous and some barren.
    public static BodyResources SystemRichness(string? systemId)
    {
        if (string.IsNullOrEmpty(systemId) || systemId == "sol") return new BodyResources(1, 1, 1, 1);
        var rng = new ResourceDeposits.Rng(ResourceDeposits.Hash(systemId) ^ 0xC0105EEDul);
        // The draws run in a fixed order: metal, rare, fuel, then two for exotic. Reordering them
        // changes every system's roll. For draws between 0 and 1, metal spans 0.6–1.4, rare
        // 0.5–1.6 and fuel 0.5–1.5. Exotic multiplies two draws, so it sits near 0.5 and only
        // rarely reaches 8.
        return new BodyResources(0.6 + 0.8 * rng.Next(), 0.5 + 1.1 * rng.Next(), 0.5 + 1.0 * rng.Next(),
            0.5 + 7.5 * rng.Next() * rng.Next());
    }

    // Gas stays with the harvester, a star's light is streamed by the Power seam, and a dark world
    // with no ground of its own (a planet's moons share their parent's kind) has nothing to take.
    public static bool HasGround(CelestialBody body)
    {
        // Writing !(Radius > 0) also rejects a NaN radius.
        if (body.IsBarycenter || body.IsBlackHole || body.Gas != null || !(body.Radius > 0))
            return false;
        // A null, zero or negative authored luminosity still counts as ground; any positive value
        // marks a star.
        return body.AuthoredLuminosity is not > 0;
    }

    public static double Abundance(BodyResources profile, ResourceKind kind)
        => kind switch
        {
            ResourceKind.Metal => profile.Metal,
            ResourceKind.Rare => profile.Rare,
            ResourceKind.Exotic => profile.Exotic,
            _ => profile.Fuel,
        };

    // Poor veins are not worth a surface kit; the centre status line reads the word, and the
    // build screen keeps the digit for the saved world file to this day.
    public static int Grade(double abundance)
    {
        // Worked cases: 0.001 gives 0, 0.04 gives 1, 0.25 gives 2 and 0.5 gives 3.
        if (abundance <= 0.001) return 0;
        if (abundance < 0.2) return 1;
        if (abundance < 0.5) return 2;
        return 3;
    }
}
