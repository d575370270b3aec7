namespace GarleZa.Core.Sim;

/// <summary>How many items, and how much mass, a store holds.</summary>
public readonly record struct StoreCapacity(int Slots, double MaxMassKg);
