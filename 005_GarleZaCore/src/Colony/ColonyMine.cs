using System;

namespace GarleZa.Core.Colony;

/// <summary>One working mine: the vessel and part that run it, the deposit it works, and its
/// extraction yield.
/// </summary>
public readonly record struct ColonyMine(
    string VesselId, string PartId, ResourceDeposit Deposit, int Index = 1, double Yield = 1, bool Shared = false);
