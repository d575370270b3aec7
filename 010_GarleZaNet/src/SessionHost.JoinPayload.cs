using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Phases;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Hazards;
using GarleZa.Core.Sim.Orbit;
using GarleZa.Core.Sim.TwoBody;
using GarleZa.Net.Authority;
using GarleZa.Net.Exploration;
using GarleZa.Net.Persistence;
using GarleZa.Net.Services;
using GarleZa.Net.Trust;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    private sealed class LaunchPreparation
    {
        public required byte[] CodeHash { get; init; }
        public GridBlueprint? Blueprint;
        public required int Generation { get; init; }
        /// <summary>
        /// Starts as a completed task, so waiting on it before work is assigned returns at once.
        /// </summary>
        public Task Work = Task.CompletedTask;
    }
}
