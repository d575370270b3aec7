/*
 * Settings for SessionHost, defaulting to the real clock and Task.Run, with optional spawn session
 * and id seed.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net;

internal sealed class SessionHostOptions
{
    internal static readonly SessionHostOptions Default = new();

    internal WorkBudgetClock WorkClock { get; init; } = WorkBudgetClock.Real;

    internal Func<Action, Task> BackgroundWork { get; init; } = static work => Task.Run(work);

    internal Guid? SpawnSession { get; init; }

    internal int? IdSeed { get; init; }
}
