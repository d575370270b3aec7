namespace GarleZa.Core.Bodies;

/// <summary>How an atmosphere's drag scale height is derived for players who shrink planets and stars.</summary>
public enum AtmosphereCompactScaling
{
    /// <summary>Use the playable default: enough drag to matter without erasing solar-scale speed.</summary>
    Auto = 0,

    /// <summary>Use explicitly authored drag tuning, falling back to the playable default when absent.</summary>
    Playable = 1,

    /// <summary>Keep drag and heat tied to the authored physical atmosphere, including a compact system.</summary>
    Proportional = 2,
}
