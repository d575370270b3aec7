namespace GarleZa.Core.Sim;

/// <summary>Which vessels time warp must keep at full fidelity, and which it may suspend.</summary>
public static class WarpFidelityPolicy
{
}
