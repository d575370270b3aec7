using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Minor Surveys catalogue notation — the survey a star is registered under.
/// </summary>
public enum StarCatalog
{
    /// <summary>Cataloguing of Orbital Points and Systems — the main-sequence survey.</summary>
    Cops,
    /// <summary>Substellar Cataloguing of Orbital Points and Systems — the dwarfs and the coolest M stars.</summary>
    Scops,
    /// <summary>Pulsar Cataloguing of Orbital Points and Systems — the neutron stars.</summary>
    Pulsar,
    /// <summary>Object of Interest Cataloguing of Orbital Points and Systems — the black holes and the supergiants.</summary>
    ObjectOfInterest,
    /// <summary>A star that hosts a built Dyson swarm.</summary>
    Anomaly,
}

/// <summary>
/// The Minor Surveys catalogue a star is registered under, from its sampled component species and
/// temperature: neutron stars under PSR-COPS, black holes under OOI COPS, white and brown dwarfs under
/// SCOPS; any other star that hosts a built Dyson swarm is an anomaly, supergiants go under OOI COPS,
/// M stars under COPS or SCOPS by temperature, and the rest under COPS.
/// </summary>
public static class StarCatalogs
{
    /// <summary>The M species at or above this temperature joins COPS, and below it SCOPS.</summary>
    public const double CopsCoolestDwarfK = 3_300;

    /// <summary>The survey a star is registered under, from its component species and temperature.</summary>
    public static StarCatalog Classify(StellarPopulationComponent component, double temperatureK, bool hostsDysonSwarm) => component switch
    {
        StellarPopulationComponent.NeutronStar => StarCatalog.Pulsar,
        StellarPopulationComponent.BlackHole => StarCatalog.ObjectOfInterest,
        StellarPopulationComponent.WhiteDwarf or StellarPopulationComponent.BrownDwarf => StarCatalog.Scops,
        _ when hostsDysonSwarm => StarCatalog.Anomaly,
        StellarPopulationComponent.Supergiant => StarCatalog.ObjectOfInterest,
        StellarPopulationComponent.M => temperatureK >= CopsCoolestDwarfK
            ? StarCatalog.Cops : StarCatalog.Scops,
        _ => StarCatalog.Cops,
    };

    /// <summary>Whether the star at this seed, with this many components, hosts a built Dyson swarm.</summary>
    public static bool HostsDysonSwarm(StellarParameters star, int componentCount, ulong seed) =>
        RareWorlds.Rolls(seed, RareKind.Dyson) && RareWorlds.CanHostDysonSwarm(star, componentCount);

    /// <summary>The survey one wilderness sample is registered under. The stellar draw is only built when the temperature or the Dyson swarm check needs it.</summary>
    public static StarCatalog Of(in ProceduralStarSample sample)
    {
        var component = StellarPopulation.ComponentAt(sample.Quantile, sample.AgeBias, true);
        // These are exactly the components Classify settles before its Dyson swarm arm. The 0 and
        // false passed here never change their survey, so none of them can be an anomaly.
        if (component is StellarPopulationComponent.WhiteDwarf or StellarPopulationComponent.BrownDwarf
            or StellarPopulationComponent.NeutronStar or StellarPopulationComponent.BlackHole)
        {
            // These components are classified without temperature or Dyson swarm.
            return Classify(component, 0, false);
        }
        // Stays false, with temperatureK at 0, unless the branch below runs. Classify reads the
        // temperature only for M stars.
        var built = false;
        var temperatureK = 0.0;
        // The stellar draw is needed only for an M star's temperature or after a passed Dyson
        // roll; every other sample skips it.
        if (component == StellarPopulationComponent.M || RareWorlds.Rolls(sample.Id, RareKind.Dyson))
        {
            var draw = sample.Stellar;
            temperatureK = draw.TemperatureK;
            // The roll is taken again so that an M star with a failed roll stays off. Because of
            // &&, the stellar parameters are built and checked only after a passed roll.
            built = RareWorlds.Rolls(sample.Id, RareKind.Dyson) && RareWorlds.CanHostDysonSwarm(StellarPopulation.Build(in draw), StellarMultiplicity.ComponentCount(in draw, sample.Id));
        }
        // A star that passes the Dyson check is an anomaly even when it is a supergiant, because
        // Classify tests the swarm before the supergiant arm.
        return Classify(component, temperatureK, built);
    }

    /// <summary>The survey one star is registered under — from its component species, temperature and Dyson swarm.</summary>
    public static StarCatalog Of(StellarParameters star, int componentCount, ulong seed) =>
        Classify(StellarKindLabel.ComponentOf(star), star.TemperatureK, HostsDysonSwarm(star, componentCount, seed));
}
