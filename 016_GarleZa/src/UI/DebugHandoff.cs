using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// One-shot handoff from the structure test page into the flight scene — the same pattern
/// as <see cref="CareerHubHandoff"/>. The builder builds a scripted world, stages it, and
/// launches; the flight scene consumes it as it boots.
/// </summary>
public static class DebugHandoff
{
    private static WorldState? _pendingWorld;
    private static Func<WorldState>? _pendingRestartFactory;
    private static string? _pendingStartStructureId;

    /// <summary>
    /// Return to the mission list instead of the main menu when the flight exits — set by a
    /// request, consumed once.
    /// </summary>
    private static bool _pendingReturnToMissionList;

    public static void RequestReturnToMissionList() => _pendingReturnToMissionList = true;

    public static bool ConsumeReturnToMissionList()
    {
        bool value = _pendingReturnToMissionList;
        // One-shot like the others: the flag reads true once per request.
        _pendingReturnToMissionList = false;
        return value;
    }

    /// <summary>
    /// Stages a scripted world (built by the caller) for the next flight scene boot. The
    /// factory also builds a fresh equivalent for a restart.
    /// <paramref name="startStructureId"/> jumps straight to one structure's test.
    /// </summary>
    public static void StageScenario(Func<WorldState> build, string? startStructureId = null)
    {
        ArgumentNullException.ThrowIfNull(build);
        // build runs once now for the first world and is kept as the restart factory, so a restart
        // builds a fresh world instead of reusing this one. If build throws, the earlier staged
        // state is left as it was.
        StageScenario(build(), build, startStructureId);
    }

    /// <summary>
    /// Stages a prebuilt scripted world with its restart factory; both must be non-null.
    /// </summary>
    private static void StageScenario(WorldState world, Func<WorldState> restartFactory, string? startStructureId = null)
    {
        // Re-checked here because build() may return null.
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(restartFactory);
        Stage(world, restartFactory, startStructureId);
    }

    /// <summary>
    /// Stages a world for an in-flight vessel handoff with no restart factory.
    /// </summary>
    public static void StageRelaunch(WorldState world, string? startStructureId = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        Stage(world, null, startStructureId);
    }

    /// <summary>
    /// Takes the staged world — once. Returns null for an ordinary boot; the restart factory and
    /// start structure id are null whenever no world is staged.
    /// </summary>
    public static WorldState? Consume(out Func<WorldState>? restartFactory, out string? startStructureId)
    {
        WorldState? world = _pendingWorld;
        // The outputs are keyed on the world, so a caller never sees a factory or id without one.
        restartFactory = world is null ? null : _pendingRestartFactory;
        startStructureId = world is null ? null : _pendingStartStructureId;
        _pendingWorld = null;
        _pendingRestartFactory = null;
        _pendingStartStructureId = null;
        return world;
    }

    private static void Stage(WorldState world, Func<WorldState>? restartFactory, string? startStructureId)
    {
        // Each stage overwrites all three fields, so a second stage before boot replaces the first
        // completely.
        _pendingWorld = world;
        _pendingRestartFactory = restartFactory;
        // A blank or whitespace-only id becomes null, so the consumer tests only for null.
        _pendingStartStructureId = string.IsNullOrWhiteSpace(startStructureId) ? null : startStructureId;
    }
}
