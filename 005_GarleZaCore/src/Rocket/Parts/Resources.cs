using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>An extractor part definition.</summary>
public sealed class ExtractorSpec
{
    /// <summary>Power draw, kW.</summary>
    public double PowerDrawKw { get; init; } = 2;
}

/// <summary>Warehouse stockpile definition.</summary>
public sealed class WarehouseSpec
{
    /// <summary>Default held mass, kg.</summary>
    public double CapacityKg { get; init; } = 12_000;

    /// <summary>Hard ceiling, kg.</summary>
    public const double MaxCapacityKg = 10_000_000;

    /// <summary>Which mineral kind a blueprint part stockpiles.</summary>
    public ResourceKind Resource { get; init; }
}

/// <summary>Telescope analysis definition: range, dwell, and power.</summary>
public sealed class TelescopeSpec
{
    /// <summary>Maximum system distance, ly.</summary>
    public double RangeLightYears { get; init; } = 60;

    /// <summary>Seconds per star attempt.</summary>
    public double AttemptSeconds { get; init; } = 3600;

    /// <summary>Power draw, kW.</summary>
    public double PowerDrawKw { get; init; } = 0.4;
}

/// <summary>Scanner definition: power draw and survey altitude.</summary>
public sealed class GeoScannerSpec
{
    /// <summary>Power draw, kW.</summary>
    public double PowerDrawKw { get; init; } = 0.3;

    /// <summary>Altitude as a multiple of the surveyed planet's radius.</summary>
    public double ScanAltitudeRadii { get; init; } = 0.5;

    /// <summary>Absolute altitude floor, metres.</summary>
    public const double MinScanAltitudeMetres = 50000;
}

/// <summary>A touchdown anchor definition.</summary>
public sealed class AnchorSpec
{
    /// <summary>Horizontal reach past the vessel's span, metres.</summary>
    public double ReachMetres { get; init; } = 0.65;

    /// <summary>The default reach, metres.</summary>
    public const double DefaultReachMetres = 0.65;
}

/// <summary>A launch/landing pad definition.</summary>
public sealed class LaunchPadSpec
{
}

/// <summary>Rare and exotic material masses.</summary>
public sealed class MaterialsSpec
{
    /// <summary>The rare mass, in kilograms.</summary>
    public double Rare { get; init; }

    /// <summary>The exotic mass, in kilograms.</summary>
    public double Exotic { get; init; }
}

/// <summary>One child part of a compound part, positioned on the grid.</summary>
public sealed class CompoundPartChild
{
/// <summary>A unique key for this child part.</summary>
public string Key { get; init; } = "";

/// <summary>The catalog id of the child part definition.</summary>
public string CatalogId { get; init; } = "";

/// <summary>The chosen variant id; null for the default.</summary>
public string? VariantId { get; init; }

/// <summary>An overriding width in metres.</summary>
public double? WidthMetres { get; init; }

/// <summary>An overriding height in metres.</summary>
public double? HeightMetres { get; init; }

/// <summary>The child's grid X coordinate.</summary>
public long GridX { get; init; }

/// <summary>The child's grid Y coordinate.</summary>
public long GridY { get; init; }

/// <summary>The child's rotation in 90-degree steps.</summary>
public int Rotation { get; init; }

/// <summary>Whether the child is mirrored.</summary>
public bool Mirrored { get; init; }
}

/// <summary>A compound part: children that live together as one part and stay their own type.</summary>
public sealed class CompoundPartSpec
{
/// <summary>The child parts.</summary>
public IReadOnlyList<CompoundPartChild> Children { get; init; } = Array.Empty<CompoundPartChild>();
}
