using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Applies one authored system's optional whole-body scale while keeping its orbital
/// scale separate. Small moons are removed in whole subtrees rather than leaving a
/// child orbiting a missing parent.
/// </summary>
/// <remarks>
/// The generated arrangement is memoised per <see cref="StarSystemDef"/> in a bounded cache.
/// </remarks>
public static class UniverseBodyScale
{
    /// <summary>How many scaled arrangements are retained before the cache is cleared.</summary>
    private const int CacheCapacity = 32;

    /// <summary>
    /// The scaled radius below which a parented body outside a binary is removed, together with its subtree.
    /// </summary>
    public const double MinimumRadiusMetres = 1_000d;

    /// <summary>
    /// Atmosphere heights scale with the square root of the length scale.
    /// </summary>
    public static double AtmosphereFactor(double lengthScale) => Math.Sqrt(lengthScale);

    /// <summary>How far a star's soft pressure boundary stretches at the universe's zoom.</summary>
    public static double SoiLightYears(double massSolar, double lengthScale)
        => Math.Max(
            StellarSoiBoundary.MinimumRadiusLightYears,
            StellarSoiBoundary.RadiusLightYearsForMass(massSolar) * lengthScale);

    /// <summary>
    /// Generation runs at scale 1 with no SOI override, so Apply scales the generated bodies
    /// exactly once.
    /// </summary>
    public static StarSystemDef GenerationStar(StarSystemDef star) =>
        star with { BodyLengthScale = 1d, SoiRadiusLightYears = null };

    /// <summary>One retained, rescaled arrangement per recently seen system.</summary>
    private static readonly Dictionary<StarSystemDef, BodyDef[]> Cache = new();

    /// <summary>
    /// The rescaled body set of this system. A system with <c>BodyLengthScale == 1</c>
    /// is a passthrough to <paramref name="generate"/>:
    /// the unscaled path is byte-for-byte the pre-zoom path, and no array is allocated.
    /// </summary>
    public static IReadOnlyList<BodyDef> Build(StarSystemDef star, Func<StarSystemDef, IReadOnlyList<BodyDef>> generate)
    {
        ArgumentNullException.ThrowIfNull(star);
        ArgumentNullException.ThrowIfNull(generate);

        // Exact comparison: only a scale of exactly 1 bypasses the cache and Apply.
        if (star.BodyLengthScale == 1)
        {
            return generate(star);
        }

        // The lock is released while generating, so two threads may build the same system; the
        // later write replaces the earlier.
        lock (Cache)
        {
            if (Cache.TryGetValue(star, out BodyDef[]? retained))
            {
                return retained;
            }
        }

        BodyDef[] bodies = Apply(generate(GenerationStar(star)), star.BodyLengthScale);

        lock (Cache)
        {
            // Clear, don't evict: a full cache starts over.
            if (Cache.Count >= CacheCapacity)
            {
                Cache.Clear();
            }

            Cache[star] = bodies;
        }

        return bodies;
    }

    /// <summary>
    /// Remove the subtrees that fall below the floor, then scale every length,
    /// luminosity and sphere of influence.
    /// </summary>
    public static BodyDef[] Apply(IReadOnlyList<BodyDef> bodies, double lengthScale)
    {
        ArgumentNullException.ThrowIfNull(bodies);
        // Scale must be in (0, 1]; NaN fails IsFinite, so bodies are only ever shrunk or left as
        // they are.
        if (lengthScale is <= 0 or > 1 || !double.IsFinite(lengthScale))
        {
            throw new ArgumentOutOfRangeException(nameof(lengthScale));
        }

        HashSet<string> removed = new(StringComparer.Ordinal);
        bool changed;
        // Repeats until a pass removes nothing, since a child listed before its parent is only
        // seen as orphaned on a later pass.
        do
        {
            changed = false;
            foreach (BodyDef body in bodies)
            {
                if (removed.Contains(body.Id))
                {
                    continue;
                }

                // Only a parented body outside a binary is deleted below the floor;
                // a child of a removed body goes with it.
                bool belowFloor =
                    body.ParentId is not null &&
                    body.Binary is null &&
                    !body.BinaryMember &&
                    body.Radius * lengthScale < MinimumRadiusMetres;
                // && binds tighter than ||: a body goes if it is below the floor or its parent was
                // already removed.
                if (belowFloor || body.ParentId is not null && removed.Contains(body.ParentId))
                {
                    // changed is set only when the id is newly added, which ends the loop.
                    changed |= removed.Add(body.Id);
                }
            }
        }
        while (changed);

        // For lengthScale 0.25, atmospheres scale by 0.5 and luminosity by 0.0625.
        double atmosphereFactor = AtmosphereFactor(lengthScale);

        double luminosityScale = lengthScale * lengthScale;

        var scaled = new List<BodyDef>(bodies.Count - removed.Count);
        foreach (BodyDef body in bodies)
        {
            if (removed.Contains(body.Id))
            {
                continue;
            }

            BodyDef next = SolarSystemScale.ProjectLengths(body, lengthScale, atmosphereFactor);
            if (StarLook.IsStellarKind(body.Kind))
            {
                BodyAppearance appearance = next.Appearance ?? new BodyAppearance();
                BodyStarLook look = appearance.Star ?? BodyStarLook.Automatic;

                // The stage is taken from the unscaled body.
                next = next with
                {
                    Appearance = appearance.With(
                        star: look with
                        {
                            Stage = StarSurface.StageKey(StarLook.StageOf(body)),
                        })
                };
            }

            if (next.Luminosity is { } watts)
            {
                next = next with { Luminosity = watts * luminosityScale };
            }

            // SoiRadiusKm is authored in kilometres and scales with length.
            if (next.SoiRadiusKm is { } soiKm)
            {
                next = next with { SoiRadiusKm = soiKm * lengthScale };
            }

            // The unscaled body is the key that holds any mark, so this must use body rather than
            // next as the source.
            TitanSeas.CarryMark(body, next, lengthScale, atmosphereFactor);

            scaled.Add(next);
        }

        return scaled.ToArray();
    }
}
