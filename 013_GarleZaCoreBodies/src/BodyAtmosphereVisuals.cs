using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A body's atmosphere as gas drawn by the GPU: its cloud decks and its haze layers.
/// </summary>
public sealed record BodyAtmosphereVisuals
{
    /// <summary>How many of each kind a body's definition may carry.</summary>
    public const int MaximumCloudLayers = 3;
    public const int MaximumHazeLayers = 2;

    public IReadOnlyList<BodyCloudLayer> CloudLayers { get; init; } = [];
    public IReadOnlyList<BodyHazeLayer> HazeLayers { get; init; } = [];

    /// <summary>
    /// The lowest <see cref="BodyCloudLayer.MinCameraZoom"/> among the drawable cloud decks;
    /// 0 when none of them draws.
    /// </summary>
    public double CloudStackMinCameraZoom
    {
        get
        {
            var lowest = double.MaxValue;
            for (var index = 0; index < CloudLayers.Count; index++)
            {
                var layer = CloudLayers[index];
                if (layer.IsDrawable && layer.MinCameraZoom < lowest) { lowest = layer.MinCameraZoom; }
            }

            // The sentinel survives only when no deck is drawable, including an empty list.
            // Undrawable decks never lower the result, even if their zoom is smaller.
            return lowest != double.MaxValue ? lowest : 0;
        }
    }

    public bool IsDrawable
    {
        get
        {
            // One drawable layer of either kind is enough. Two empty lists give false.
            foreach (var layer in CloudLayers) { if (layer.IsDrawable) { return true; } }

            foreach (var layer in HazeLayers) { if (layer.IsDrawable) { return true; } }

            return false;
        }
    }
}
