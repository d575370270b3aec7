/*
 * LaunchPreparation holds one launch's code hash and generation, plus an optional blueprint and a
 * work task that starts already completed.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    private sealed class LaunchPreparation
    {
        public required byte[] CodeHash { get; init; }
        public GridBlueprint? Blueprint;
        public required int Generation { get; init; }
        public Task Work = Task.CompletedTask;
    }
}
