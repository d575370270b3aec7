namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Sidecar art reference attached to a PartDef. It carries the main texture of a layered part together with an
/// optional rotor texture, so the atlas packer picks up both pieces, plus an optional nozzle glow overlay.
/// </summary>
public sealed record LayeredArtRef
{
    /// <summary>Texture path of the stator / base of the layered part.</summary>
    public string MainTexture { get; init; } = "";

    /// <summary>Repo-relative path to the moving piece texture, or empty for non-layered parts.</summary>
    public string RotorTexture { get; init; } = "";

    /// <summary>Normalised pivot inside the rotor's own texture rect (0..1). Defaults to the centre.</summary>
    public (double U, double V) RotorPivot { get; init; } = (0.5, 0.5);

    /// <summary>Normalised rect of the rotor inside the part's quad. Lets us pack the rotor as an
    /// overlay sub-quad rather than a second mesh. Defaults to the whole quad.</summary>
    public (double X, double Y, double W, double H) RotorRect { get; init; } = (0.0, 0.0, 1.0, 1.0);

    /// <summary>Behaviour binding key, e.g. "engineGimbal" (the default) or "engineThrust". Stored as a string
    /// so HullDef json stays human-readable and forward-compatible with new layer kinds.</summary>
    public string LayerKind { get; init; } = "engineGimbal";

    /// <summary>Optional nozzle glow overlay — a thermally-driven emissive pass layered on
    /// top of the main + rotor sprites. Null = no glow.</summary>
    public NozzleGlowSpec? Glow { get; init; }
}

/// <summary>
/// Optional nozzle glow overlay carried inside a <see cref="LayeredArtRef"/>. Pure data.
/// </summary>
public sealed record NozzleGlowSpec
{
    /// <summary>Repo-relative path to the glow bitmap (white-on-black incandescent disc reads cleanly).
    /// Empty string means “no glow”.</summary>
    public string Texture { get; init; } = "";

    /// <summary>Normalised UV rect of the glow inside the part’s quad render bounds (same authoring convention as
    /// the rotor rect). Defaults to the whole quad.</summary>
    public (double X, double Y, double W, double H) Rect { get; init; } = (0.0, 0.0, 1.0, 1.0);

    /// <summary>The temperature that drives the opacity at full thrust; at this temperature the glow renders
    /// opaque. Default 1450 K (warm orange).</summary>
    public double PeakTemperatureK { get; init; } = 1450.0;

    /// <summary>Seconds approximating the heat-up curve toward <see cref="PeakTemperatureK"/>. Default 1.6 s.</summary>
    public double HeatUpSeconds { get; init; } = 1.6;

    /// <summary>Seconds for opacity to decay to zero after the engine stops. Default 14 s.</summary>
    public double VacuumFadeSeconds { get; init; } = 14.0;
}
