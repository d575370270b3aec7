namespace GarleZa.Core.Career;

/// <summary>Mission-program credit in funds and science.</summary>
public readonly record struct ProgramReward(long Funds, int Science);
