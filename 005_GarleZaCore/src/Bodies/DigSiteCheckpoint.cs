using System.Collections.Immutable;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A cached receipt of a full-circle dig survey.
///
/// We keep the depth and void-band arrays alongside the summary outputs
/// (max depth, max void floor, void count, max adjacent step) so readers
/// can use the stored values rather than re-evaluating them per call.
/// </summary>
internal sealed record DigSiteCheckpoint
{
    internal required double StepRad { get; init; }
    internal required double StartAngle { get; init; }
    internal required IReadOnlyList<double> Depths { get; init; }
    internal required IReadOnlyList<double[]> VoidBands { get; init; }
    /// <summary>
    /// The summary values are stored, not derived from Depths or VoidBands on read, so whoever
    /// builds a checkpoint must set them from the same survey.
    /// </summary>
    internal required double MaximumDepth { get; init; }
    internal required double MaximumVoidFloor { get; init; }
    internal required int VoidCount { get; init; }
    internal required double MaximumAdjacentStep { get; init; }
}
