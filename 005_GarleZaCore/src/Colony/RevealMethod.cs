namespace GarleZa.Core.Colony;

/// <summary>How a body's deposits came to be charted, so the player can say what test would prove it.</summary>
public enum RevealMethod : byte
{
    /// <summary>Found by a remote-sensing telescope.</summary>
    Telescope = 0,

    /// <summary>Found by a geosynchronous scanner.</summary>
    Scanner = 1,

    /// <summary>Proven at a point by a drill rig.</summary>
    Mining = 2,

    /// <summary>Brought back and assayed from a surface sample.</summary>
    Sample = 3,
}
