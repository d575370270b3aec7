using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>The live session the game holds: the world, its simulator and, when shared, the host or client link.</summary>
public sealed partial class GameSession
{
    public GameSession(Simulator sim) { Sim = sim; }

    public Simulator Sim { get; private set; }

    public WorldState World => Sim.State;
}
