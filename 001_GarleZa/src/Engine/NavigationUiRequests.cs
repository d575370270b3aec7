using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Navigation asks for the client's chosen target workflow without depending on a particular map
/// instance. This seam stays engine-level: the UI implements the workflow, while core simulation
/// and presentation-model code remain free of client/Godot UI dependencies.
/// </summary>
internal static class NavigationUiRequests
{
    // Internal keeps this UI-request seam entirely engine-side.
    // A navigation activation affordance asks the client presentation shell to present the
    // current system's target mode.
    internal static event System.Action<WorldState>? TargetChosen;

    /// <summary>
    /// With no subscribers this does nothing. Handlers run synchronously on the caller's thread, in
    /// subscription order.
    /// </summary>
    internal static void ShowTarget(WorldState world)
    {
        // The event field is read once, so a handler removed between the null test and the call
        // can't cause a null dereference.
        TargetChosen?.Invoke(world);
    }
}
