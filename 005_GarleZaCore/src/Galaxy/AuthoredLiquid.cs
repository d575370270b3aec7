namespace GarleZa.Core.Galaxy;

/// <summary>A per-body author override for the archetype liquid default.</summary>
public enum AuthoredLiquid
{
    /// <summary>Leave the world's archetype liquid unchanged.</summary>
    Default = 0,

    /// <summary>Remove the surface liquid layer entirely.</summary>
    None = 1,

    /// <summary>Forces a lava surface on any archetype.</summary>
    Lava = 2,

    /// <summary>Forces the ordinary low-relief lake layer on any archetype.</summary>
    Lakes = 3,
}
