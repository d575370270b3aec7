namespace GarleZa.Core.Sim;

/// <summary>Whether a world may make permanent edits (terrain, flags, surveys, detonations).</summary>
public static class WorldEditPolicy
{
    /// <summary>
    /// A player on a private timeline (out of sync with a shared world) may not change the world;
    /// callers raise <see cref="WorldState.PrivateTimelineEditNotice"/>.
    /// </summary>
    public static bool AllowsPermanentEdits(WorldState world) => !world.PrivateTimeline;
}
