using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Colony;

/// <summary>
/// One authored resource region: a span of the surface around the planet where
/// <see cref="Resource"/> is mined, with its richness, optional mine cap and
/// optional detection state.
/// </summary>
public sealed record AuthoredResourceRegion(
    ResourceKind Resource,
    double Angle,
    double WidthMeters,
    int Richness = AuthoredResourceRegion.DefaultRichness,
    int? MineCap = null,
    DepositDetection? Detection = null)
{
    /// <summary>
    /// The default richness lies inside the 1–3 range.
    /// </summary>
    public const int DefaultRichness = 2;
    public const int MinRichness = 1;
    public const int MaxRichness = 3;

    /// <summary>Smallest region width.</summary>
    public const double MinWidthMeters = 50d;

    /// <summary>Greatest region width.</summary>
    public const double MaxWidthMeters = 2_000_000;

    public const int MinMineCap = 1;
    public const int MaxMineCap = 50;
}

/// <summary>
/// Plan equality is by value: the mode, the count, and the regions in order.
/// </summary>
public sealed class ResourceRegionPlan : IEquatable<ResourceRegionPlan>
{
    /// <summary>
    /// Any mode value outside Random and Manual maps to "generated".
    /// </summary>
    public static string ModeKey(ResourceRegionMode mode) => mode switch
    {
        ResourceRegionMode.Random => "random",
        ResourceRegionMode.Manual => "manual",
        _ => "generated",
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Null or unknown text returns false and sets Generated.
    /// </summary>
    public static bool TryParseMode(string text, out ResourceRegionMode mode)
    {
        foreach (var candidate in new[]
            { ResourceRegionMode.Generated, ResourceRegionMode.Random, ResourceRegionMode.Manual })
        {
            if (text == ModeKey(candidate))
            {
                mode = candidate;
                return true;
            }
        }

        mode = ResourceRegionMode.Generated;
        return false;
    }

    public bool Equals(ResourceRegionPlan? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Lists with the same regions in a different order are not equal.
        if (Mode != other.Mode || Count != other.Count || List.Count != other.List.Count)
            return false;
        for (var index = 0; index < List.Count; index++)
        {
            // Regions are records, so equal field values compare equal. The static Equals also
            // copes with null entries.
            if (!Equals(List[index], other.List[index]))
                return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as ResourceRegionPlan);

    /// <summary>
    /// Hashes exactly the fields Equals compares, in list order, so equal plans hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Mode);
        hash.Add(Count);
        for (var index = 0; index < List.Count; index++)
            hash.Add(List[index]);
        return hash.ToHashCode();
    }

    public static bool operator ==(ResourceRegionPlan? a, ResourceRegionPlan? b)
        => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ResourceRegionPlan? a, ResourceRegionPlan? b) => !(a == b);
    /// <summary>Upper bound on simultaneous regions per planet.</summary>
    public const int MaxRegions = 32;

    /// <summary>Where the list comes from: an authored list, a seeded random roll, or generated.</summary>
    public ResourceRegionMode Mode { get; init; }

    /// <summary>Random mode: the number of regions to generate.</summary>
    public int? Count { get; init; }

    /// <summary>The authored regions, in order.</summary>
    public IReadOnlyList<AuthoredResourceRegion> List { get; init; } = Array.Empty<AuthoredResourceRegion>();
}
