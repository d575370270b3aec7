namespace GarleZa.Core.Colony;

/// <summary>The four things a colony works: two building metals, what machinery runs for, and the fuel that burns.</summary>
public enum ResourceKind : byte
{
    /// <summary>Construction material. Buildings want metal.</summary>
    Metal = 0,

    /// <summary>The higher-grade CGM counterpart to exotics. Pressed for by Galaxy half-life mechanics.</summary>
    Rare = 1,

    /// <summary>The machinery resource: devices, hydroponics, laboratories.</summary>
    Exotic = 2,

    /// <summary>Rocket fuel. Stations hold it and mining also yields new material.</summary>
    Fuel = 3,
}
