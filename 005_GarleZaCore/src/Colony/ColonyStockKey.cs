namespace GarleZa.Core.Colony;

/// <summary>Identifies one owner's charged colony stock at one body.</summary>
public readonly record struct ColonyStockKey(string BodyId, string? OwnerKey = null);
