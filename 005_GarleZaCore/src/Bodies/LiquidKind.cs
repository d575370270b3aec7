namespace GarleZa.Core.Bodies;

/// <summary>A body's liquid-surface provider.</summary>
public enum LiquidKind
{
    /// <summary>Cool, terrain-filled water.</summary>
    Water = 0,

    /// <summary>Dark planetary water that darkens justified material beneath it.</summary>
    Seawater = 1,

    /// <summary>A cool methane-world liquid with its own palette, interface, waves, and refraction.</summary>
    Methane = 2,

    /// <summary>A colder vertical-surface liquid.</summary>
    Ammonia = 3,

    /// <summary>A hot flowing-surface liquid.</summary>
    Lava = 4,
}
