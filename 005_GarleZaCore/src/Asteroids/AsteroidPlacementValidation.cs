using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Asteroids;

/// <summary>
/// Decides, before an asteroid spawn is trusted, whether its orbit can exist in a solar
/// system. Problems are reported per entry as errors or warnings.
/// </summary>
public static class AsteroidPlacementValidation
{
    /// <summary>
    /// The fixed solar-system scales a placement is checked at; a placement is checked
    /// against each of them.
    /// </summary>
    public static readonly IReadOnlyList<SolarSystemScale> CheckedScales =
    [
        SolarSystemScale.Full, SolarSystemScale.CompactTen, SolarSystemScale.CompactTwenty,
    ];

    /// <param name="Errors">The placement cannot spawn at one or more checked scales.</param>
    /// <param name="Warnings">It can, but is unsound there; says where.</param>
    public sealed record Result(IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings)
    {
        public bool IsValid => Errors.Count == 0;
    }

    /// <summary>
    /// The fraction of a child body's sphere of influence added as a margin when judging
    /// whether an orbit comes near that child.
    /// </summary>
    public const double ChildSoiMarginFraction = 0.1;

    public static Result Check(AsteroidPlacement placement, IReadOnlyList<BodyDef> bodies, Func<string, PartDef?> partById) =>
        CheckAll([placement], bodies, partById)[placement.Id];

    /// <summary>
    /// <see cref="Check"/> for many placements at once: the systems for the checked scales
    /// are built once for all of them.
    /// </summary>
    public static IReadOnlyDictionary<string, Result> CheckAll(
        IReadOnlyList<AsteroidPlacement> placements,
        IReadOnlyList<BodyDef> bodies,
        Func<string, PartDef?> partById)
    {
        var results = new Dictionary<string, Result>(StringComparer.Ordinal);
        if (placements.Count == 0)
        {
            return results;
        }

        var bodyIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var body in bodies)
        {
            bodyIds.Add(body.Id);
        }

        // Built lazily and shared, so no system is built if no placement passes its entry checks.
        List<SolarSystem>? systems = null;
        foreach (var placement in placements)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            // The entry checks all run and accumulate, so one result lists every entry problem at
            // once.
            if (!bodyIds.Contains(placement.BodyId))
            {
                errors.Add(Loc.F<string, string>("Asteroid '{0}' needs body '{1}', which is absent.", placement.Id, placement.BodyId));
            }

            var part = partById(placement.PartId);
            if (part is null)
            {
                errors.Add(Loc.F<string, string>("Asteroid '{0}' needs part '{1}', which is absent.", placement.Id, placement.PartId));
            }

            if (placement.SizeMetres is { } size && !RockVariant.IsValidSize(size))
            {
                errors.Add(Loc.F<string, double>("Asteroid '{0}' size must be above 0 and at most {1:0} m.", placement.Id, 20_000d));
            }

            if (placement.MassKg is { } mass && !RockVariant.IsValidMass(mass))
            {
                errors.Add(Loc.F<string>("Asteroid '{0}' mass must be above 0 kg.", placement.Id));
            }

            // The size and mass overrides only apply to a rock part.
            if ((placement.SizeMetres is not null || placement.MassKg is not null) && part is not null && !part.NaturalObject)
            {
                errors.Add(Loc.F<string>("Asteroid '{0}' can only set its own size and mass on a natural-object (rock) part.", placement.Id));
            }

            // The scaled variant replaces the catalog part so the reach check uses the rock's
            // overridden size. A null part stays null, and a non-rock part comes back unchanged.
            part = part is null ? null : AsteroidSpawn.RockPart(placement, part);

            var orbit = placement.Orbit;
            // These rules repeat the codec's, so a placement built without the codec is judged the
            // same way.
            if (!double.IsFinite(orbit.PeriapsisAltitudeMetres)
                || !double.IsFinite(orbit.ApoapsisAltitudeMetres)
                || orbit.PeriapsisAltitudeMetres < 0d
                || orbit.ApoapsisAltitudeMetres < orbit.PeriapsisAltitudeMetres)
            {
                errors.Add(Loc.F<string, double, double>(
                    "Asteroid '{0}' has an impossible orbit (periapsis {1:0} m, apoapsis {2:0} m).",
                    placement.Id, orbit.PeriapsisAltitudeMetres, orbit.ApoapsisAltitudeMetres));
            }

            if (!double.IsFinite(placement.SpinRadPerSec) || !double.IsFinite(placement.InitialAngleRad)
                || !double.IsFinite(orbit.ArgumentOfPeriapsisRad) || !double.IsFinite(orbit.TrueAnomalyAtSpawnRad))
            {
                errors.Add(Loc.F<string>("Asteroid '{0}' has a non-finite angle or spin.", placement.Id));
            }

            // The orbit is checked against each scale only once the entry itself is sound;
            // the systems are built on first need.
            if (errors.Count == 0)
            {
                systems ??= BuildSystems(bodies);
                foreach (var system in systems)
                {
                    // Errors and warnings from every scale land in the same two lists. Per-scale
                    // messages tell the scales apart through the ratio label.
                    CheckSpawnState(placement, part, system, errors, warnings);
                }
            }

            // Results are keyed by id with ordinal comparison, so a later placement with the same
            // id overwrites the earlier result.
            results[placement.Id] = new Result(errors, warnings);
        }

        return results;
    }

    private static List<SolarSystem> BuildSystems(IReadOnlyList<BodyDef> bodies)
    {
        var systems = new List<SolarSystem>(CheckedScales.Count);
        foreach (var scale in CheckedScales)
        {
            systems.Add(SolarSystem.FromCatalog(bodies, scale, TerrainGeneration.ContinuousSeams));
        }

        return systems;
    }

    private static void CheckSpawnState(AsteroidPlacement placement, PartDef? part, SolarSystem system, List<string> errors, List<string> warnings)
    {
        // An id absent from the catalog never reaches here, because that is already an entry
        // error.
        var body = system.TryById(placement.BodyId);
        if (body is null)
        {
            return;
        }

        var scale = body.SystemScale.RatioLabel;
        var periapsis = AsteroidSpawn.PeriapsisRadius(placement.Orbit, body);
        var apoapsis = AsteroidSpawn.ApoapsisRadius(placement.Orbit, body);

        // How far the rock reaches from its center, plus a small clearance.
        var meshRadius = RockSilhouette.Reach(part) + ChildSoiMarginFraction;

        // A binary barycenter has no surface of its own, so the periapsis must stay outside
        // the pair's envelope; a single body's periapsis must clear its highest surface.
        if (body.IsBarycenter)
        {
            var pairEnvelope = CircumbinaryStability.PairEnvelope(body);
            // The pair messages carry no scale label and quote kilometres converted back to the
            // authored scale. AddOnce therefore reports text that repeats across scales only once.
            if (periapsis < pairEnvelope + meshRadius)
            {
                AddOnce(errors,
                    Loc.F<string, string, string, string>(
                        "Asteroid '{0}': its periapsis passes inside the {1} pair, where {2} orbit. Orbit one member instead, or keep the periapsis above {3} km.",
                        placement.Id, body.DisplayName, PairNames(body), AuthoredKm(pairEnvelope + meshRadius, body)));
                // An error ends the checks at this scale, since the remaining checks assume a
                // spawn point outside the body.
                return;
            }
        }
        else if (periapsis < body.MaxSurfaceRadiusUpperBound + meshRadius)
        {
            errors.Add(Loc.F<string, string, string, double>(
                "Asteroid '{0}': at {1} its periapsis starts inside {2}'s surface (the rock reaches {3:0.#} m from its center).",
                placement.Id, scale, body.DisplayName, meshRadius));
            return;
        }

        var (position, velocity) = AsteroidSpawn.StateAt(placement.Orbit, body, body.Mu);
        var distance = position.Length;
        var speed = velocity.Length;
        // Non-finite values, and states beyond 2e17 m or 3e8 m/s, are errors at this scale and
        // stop further checks there.
        if (!double.IsFinite(distance) || !double.IsFinite(speed) || distance > 2e17 || speed > 3e8)
        {
            errors.Add(Loc.F<string, string, double, double>(
                "Asteroid '{0}': at {1} its spawn state is outside what the simulation keeps (distance {2:E2} m, speed {3:E2} m/s).",
                placement.Id, scale, distance, speed));
            return;
        }

        if (body.AtmosphereTopAltitude > 0d && periapsis < body.AtmosphereOuterRadius)
        {
            warnings.Add(Loc.F<string, string, string>(
                "Asteroid '{0}': at {1} the periapsis dips into {2}'s atmosphere and drag will bring it down.",
                placement.Id, scale, body.DisplayName));
        }

        // An infinite sphere of influence never triggers this warning.
        if (double.IsFinite(body.SoiRadius) && apoapsis >= body.SoiRadius)
        {
            warnings.Add(Loc.F<string, string, string>(
                "Asteroid '{0}': at {1} the apoapsis leaves {2}'s sphere of influence.",
                placement.Id, scale, body.DisplayName));
        }

        // Too close to a binary pair, an orbit is not stable.
        var critical = CircumbinaryStability.CriticalRadius(body);
        // Uses AddOnce for the same reason as the pair-envelope error.
        if (periapsis < critical)
        {
            AddOnce(warnings,
                Loc.F<string, string, string, string>(
                    "Asteroid '{0}': its periapsis is too close to the {1} pair to stay put: {2} will throw the rock out or into one of them. Keep the periapsis above {3} km.",
                    placement.Id, body.DisplayName, PairNames(body), AuthoredKm(critical, body)));
        }

        // Warn for each child of the body whose sphere of influence, padded by a margin,
        // the orbit's radial range overlaps.
        foreach (var child in system.Bodies)
        {
            // Skips bodies that are not children of this body, have no orbit, belong to this
            // body's own binary pair, or have an unbounded sphere of influence.
            if (child.Parent != body || child.Orbit is not { } childOrbit || child.BinaryMemberOf == body
                || !double.IsFinite(child.SoiRadius))
            {
                continue;
            }

            var childPeriapsis = childOrbit.PeriapsisRadius - child.SoiRadius;
            var childApoapsis = childOrbit.ApoapsisRadius + child.SoiRadius;
            var margin = child.SoiRadius * ChildSoiMarginFraction;
            // Example: a child at radii 100 000–120 000 km with a 10 000 km sphere gives a band of
            // 90 000–130 000 km and a 1 000 km margin. No warning is raised only if the apoapsis
            // is below 89 000 km or the periapsis is above 131 000 km.
            var staysInside = apoapsis < childPeriapsis - margin;
            var staysOutside = periapsis > childApoapsis + margin;
            if (staysInside || staysOutside)
            {
                continue;
            }

            warnings.Add(Loc.F<string, string, string, string>(
                "Asteroid '{0}': at {1} its orbit crosses {2}'s sphere of influence; a close pass can reshape the orbit or throw the rock out of the {3} system.",
                placement.Id, scale, child.DisplayName, body.DisplayName));
        }
    }

    /// <summary>
    /// Whole kilometres, rounded up, for a radius converted back to the authored scale.
    /// </summary>
    private static string AuthoredKm(double radius, CelestialBody barycenter) =>
        Math.Ceiling(radius / barycenter.SystemScale.LengthFactor / 1_000d).ToString("N0", CultureInfo.InvariantCulture);

    private static void AddOnce(List<string> messages, string message)
    {
        // This is an exact text match, so messages differing only in scale or numbers are all
        // kept.
        if (!messages.Contains(message))
        {
            messages.Add(message);
        }
    }

    /// <summary>
    /// A missing member adds an empty string, because concatenating null yields nothing.
    /// </summary>
    private static string PairNames(CelestialBody barycenter) =>
        barycenter.BinaryPrimary?.DisplayName + " and " + barycenter.BinarySecondary?.DisplayName;
}
