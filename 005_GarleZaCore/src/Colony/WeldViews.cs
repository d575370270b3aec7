using System;
using System.Globalization;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Colony;

/// <summary>The vessel and the part a weld made.</summary>
public readonly record struct WeldMadePart(string VesselId, string PartId);

/// <summary>One step of a weld plan: the part and where it mounts.</summary>
public readonly record struct WeldEntry(
    PartChoice Choice,
    WeldMount Mount,
    string VesselRef,
    string AnchorRef,
    double X,
    double Y,
    int Rotation,
    bool Mirrored,
    bool AlignSlope = false)
{
    /// <summary>
    /// A reference to a plan step instead of to a craft that exists: PlannedPrefix plus the
    /// step's index.
    /// </summary>
    public const string PlannedPrefix = "@";

    /// <summary>
    /// The index is written with the invariant culture so that PlannedIndex can read it back.
    /// PlannedIndex rejects signs, spaces and overflow, returning -1, so a reference like "@-1" is
    /// not treated as planned.
    /// </summary>
    public static string Planned(int index) => PlannedPrefix + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>The plan step a planned reference names, or -1 when the reference is not one.</summary>
    public static int PlannedIndex(string? reference) =>
        reference is not null && reference.StartsWith(PlannedPrefix, StringComparison.Ordinal)
        && int.TryParse(reference.AsSpan(PlannedPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int index)
            ? index : -1;
}
