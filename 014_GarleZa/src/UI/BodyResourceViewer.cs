using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Builds body resource interpretations for UI panels.
/// </summary>
public static class BodyResourceViewer
{
    /// <summary>Summarize extractable resources at the given body.</summary>
    public static BodyResourceSummary Of(CelestialBody body, WorldState world)
    {
        // With no world there is no colony key, so null is passed for it.
        return BodyResourceSummary.Of(body, world, world == null ? null : ColonyViewer.Key(world));
    }
}
