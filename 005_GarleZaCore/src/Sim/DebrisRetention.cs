namespace GarleZa.Core.Sim;

/// <summary>
/// Decides which pieces of a vessel's debris are kept, from a world-wide keep
/// fraction, the vessel's distance to the active vessel, and a deterministic
/// per-piece sample.
/// </summary>
public static class DebrisRetention
{
    /// <summary>
    /// Minimum distance from the active vessel beyond which a vessel counts as out of sight.
    /// </summary>
    public const double OutOfSightDistanceMetres = 25000.0;

    /// <summary>Multiple of a vessel's larger width or height that can raise the out-of-sight distance.</summary>
    public const double OutOfSightSpanMultiple = 500.0;

    /// <summary>
    /// True when <paramref name="source"/> orbits a different primary body than the active
    /// vessel, or is farther from it than the larger of <see cref="OutOfSightDistanceMetres"/>
    /// and <see cref="OutOfSightSpanMultiple"/> times its larger dimension.
    /// False for the active vessel itself or when there is no active vessel.
    /// </summary>
    public static bool IsOutOfSight(WorldState world, Vessel source)
    {
        // The active vessel is never out of sight of itself.
        if (world.ActiveVesselId == source.Id) return false;
        var active = world.ById(world.ActiveVesselId);
        if (active == null) return false;
        // Bodies are compared by reference, not by equality.
        if (!ReferenceEquals(active.PrimaryBody, source.PrimaryBody)) return true;
        // For width 80 and height 40, 500 × 80 = 40000 exceeds 25000, so the limit is 40000 m.
        var limit = Math.Max(OutOfSightDistanceMetres, OutOfSightSpanMultiple * Math.Max(source.Width, source.Height));
        // Squared lengths avoid a square root. The negated comparison makes a NaN distance count
        // as out of sight.
        return !((source.State.Position - active.State.Position).LengthSquared <= limit * limit);
    }

    /// <summary>
    /// Keep fraction for <paramref name="source"/>: zero when it is out of sight,
    /// otherwise the world's keep fraction.
    /// </summary>
    public static double KeepFraction(WorldState world, Vessel source)
        => IsOutOfSight(world, source) ? 0d : KeepFraction(world);

    /// <summary>
    /// The world's debris keep fraction, independent of position.
    ///
    /// 1.0 keeps everything, 0 keeps nothing. Shared worlds and
    /// <see cref="DebrisMode.Explode"/> return 0. The stored value is clamped to [0, 1];
    /// a non-finite value is treated as 1.0.
    /// </summary>
    public static double KeepFraction(WorldState world)
    {
        if (world.SharedWorld || world.DebrisMode == DebrisMode.Explode) return 0.0;
        var raw = world.DebrisKeepFraction;
        // For example, 1.5 gives 1.0 and -0.2 gives 0. NaN and infinities keep everything.
        return double.IsFinite(raw) ? Math.Clamp(raw, 0.0, 1.0) : 1.0;
    }

    /// <summary>
    /// Whether debris keeps <paramref name="source"/>'s piece <paramref name="pieceKey"/>,
    /// using <see cref="KeepFraction(WorldState,Vessel)"/>.
    ///
    /// Deterministic, keyed off the source's id and the piece key, so the same pieces
    /// are kept on every client and on every replay.
    /// </summary>
    public static bool Keeps(WorldState world, Vessel source, string pieceKey)
        => Keeps(KeepFraction(world, source), source.Id, pieceKey);

    /// <summary>
    /// The decision itself: <c>1.0</c> or more always keeps and <c>0</c> or less never
    /// keeps; otherwise the piece is kept when its sample falls below the fraction.
    /// </summary>
    public static bool Keeps(double fraction, string sourceId, string pieceKey)
    {
        // The endpoints skip hashing. Because the sample lies in [0, 1), the results match the
        // comparison below.
        if (fraction >= 1.0) return true;
        if (fraction <= 0.0) return false;
        return Sample(sourceId, pieceKey) < fraction;
    }

    // 64-bit FNV-1a over the pair, pushed through a finaliser and mapped to [0, 1).
    // FNV alone is weak on short ASCII — ids differ in a couple of trailing
    // characters, which leaves the high bits nearly constant.
    internal static double Sample(string sourceId, string pieceKey)
    {
        const ulong offsetBasis = 14695981039346656037UL, prime = 1099511628211UL;
        var hash = offsetBasis;
        // Each UTF-16 char is hashed, not each byte. Changing any constant here changes which
        // pieces every client and replay keeps.
        foreach (var ch in sourceId) hash = (hash ^ ch) * prime;

        // Separator, so that ("ab", "c") and ("a", "bc") hash differently.
        hash = (hash ^ 31UL) * prime;
        foreach (var ch in pieceKey) hash = (hash ^ ch) * prime;

        // Xor-shift-multiply finaliser.
        hash ^= hash >> 33;
        hash *= 0xff51afd7ed558ccdUL;
        hash ^= hash >> 33;

        // The top 53 bits scaled by 2^-53 give an exact double. The largest is (2^53 − 1)/2^53, so
        // the result never reaches 1.0.
        return (hash >> 11) * (1.0 / (1UL << 53));
    }
}
