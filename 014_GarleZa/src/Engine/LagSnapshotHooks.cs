using System;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.Engine
{
    /// <summary>
    /// How the snapshot reaches the pieces that own the data: save building and
    /// networking. Everything else is read directly.
    /// </summary>
    internal sealed class LagSnapshotHooks
    {
        /// <summary>Full world save for the open world; null without flight.</summary>
        public Func<Savegame> BuildSave { get; init; }

        /// <summary>
        /// One line naming the flight context, or null when no flight is open.
        /// </summary>
        public Func<string> Context { get; init; }

        /// <summary>Show a short line in the running game.</summary>
        public Action<string> Notice { get; init; }

        /// <summary>
        /// The shared session. Read at snapshot time.
        /// </summary>
        public GameSession Session { get; init; }
    }
}
