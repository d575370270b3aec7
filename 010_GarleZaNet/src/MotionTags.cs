/*
 * Bundles optional motion flags and values, each defaulting to false or null.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// Every parameter has a default, so callers name only the tags they set.
/// </summary>
public readonly record struct MotionTags
(
    bool WithoutRails     = false,
    ulong? Domain         = null,
    bool Ghost            = false,
    ulong? Topology       = null,
    ulong? Sequence       = null,
    double? HeldUntil     = null,
    double? ClockRate     = null
);
