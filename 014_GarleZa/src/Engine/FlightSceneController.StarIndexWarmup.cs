/*
 * Starts building the galaxy star index in the background without awaiting it, and logs a Godot
 * warning only if building fails.
 */
using System;
using Godot;
using GarleZa.Core.Galaxy;

namespace GarleZa.Engine;

internal sealed partial class FlightSceneController
{
    private static void WarmStarIndex()
    {
        // The continuation runs only when the task faults, and GetBaseException unwraps the
        // AggregateException to show the innermost error message.
        GalacticIndex.WarmAsync(null).ContinueWith(
            task => GD.PushWarning($"Star index could not be built: {task.Exception?.GetBaseException().Message}"),
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }
}
