using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The travel of a hydraulic piston: how far its head moves, and how fast.
/// The extension is added to the built length.
/// </summary>
public static class PistonTravel
{
    /// <summary>
    /// Memoised per blueprint.
    /// </summary>
    private static readonly BlueprintMemo<string[]> Pistons = new(ComputePistonIds);

    /// <summary>The instance ids of every piston in the blueprint.</summary>
    public static IReadOnlyList<string> PistonIds(GridBlueprint blueprint) => Pistons.Get(blueprint);

    private static string[] ComputePistonIds(GridBlueprint blueprint)
    {
        var ids = new List<string>();
        foreach (var part in blueprint.Parts)
            if (PartCatalog.Resolve(part)?.Piston is not null) ids.Add(part.InstanceId);
        return ids.ToArray();
    }

    /// <summary>Whether the part is a piston.</summary>
    public static bool IsPiston(PartDef? def) => def?.Piston is not null;

    /// <summary>The piston's length as built.</summary>
    public static double BuiltLength(PartDef def, GridPart part)
        => PartOrientation.EffectiveMetres(def, part).Item2;

    /// <summary>
    /// The length the piston travels to, clamped to its spec: the part's own setting, or by
    /// default 1 m for a piston that detaches and twice its built length otherwise.
    /// </summary>
    public static double TravelLength(PartDef def, GridPart part)
    {
        // Callers must pass a piston def. Otherwise the first read of spec throws.
        var spec = def.Piston!;
        var built = BuiltLength(def, part);
        // Any non-default detach mode falls back to 1 m. For example, a plain piston built at 0.6
        // m defaults to 1.2 m before clamping.
        var target = part.PistonTravelMetres ?? (part.PistonDetach != default ? 1.0 : built * 2.0);
        return Math.Clamp(target, spec.MinLengthMetres, spec.MaxLengthMetres);
    }

    /// <summary>The extension range, from the smaller to the larger of zero and the travel offset.</summary>
    public static (double Min, double Max) Range(PartDef def, GridPart part)
    {
        var offset = TravelLength(def, part) - BuiltLength(def, part);
        // The range always includes 0, the built length. A travel shorter than built gives a
        // negative minimum.
        return offset < 0.0 ? (offset, 0.0) : (0.0, offset);
    }

    /// <summary>How far the travel length lies from the built length.</summary>
    public static double TravelOffset(PartDef def, GridPart part)
        => TravelLength(def, part) - BuiltLength(def, part);

    public static double ExtendSpeed(PartDef def, GridPart part)
        => ClampSpeed(def, part.PistonExtendSpeed);

    public static double RetractSpeed(PartDef def, GridPart part)
        => ClampSpeed(def, part.PistonRetractSpeed);

    /// <summary>The time a full stroke takes at the slower of the two speeds.</summary>
    public static double FullStrokeSeconds(PartDef def, GridPart part)
        => Math.Abs(TravelOffset(def, part)) / Math.Min(ExtendSpeed(def, part), RetractSpeed(def, part));

    /// <summary>The speed for a move by <paramref name="delta"/>: extending when it is not negative.</summary>
    public static double SpeedToward(PartDef def, GridPart part, double delta)
        => delta >= 0.0 ? ExtendSpeed(def, part) : RetractSpeed(def, part);

    /// <summary>A speed within the spec's range, falling back to its default when unset or not finite.</summary>
    public static double ClampSpeed(PartDef def, double? speed)
    {
        var spec = def.Piston!;
        // A null speed and a non-finite speed both fall back to the default, and only then is the
        // value clamped.
        var value = speed ?? spec.SpeedMetresPerSecond;
        if (!double.IsFinite(value)) value = spec.SpeedMetresPerSecond;
        return Math.Clamp(value, spec.MinSpeedMetresPerSecond, spec.MaxSpeedMetresPerSecond);
    }

    public static double ClampExtension(PartDef def, GridPart part, double extension)
    {
        var (min, max) = Range(def, part);
        return Math.Clamp(extension, min, max);
    }

    public static double LengthAt(PartDef def, GridPart part, double extension)
        => BuiltLength(def, part) + extension;
}
