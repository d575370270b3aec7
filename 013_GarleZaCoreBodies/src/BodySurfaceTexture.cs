namespace GarleZa.Core.Bodies;

/// <summary>
/// The close-range ground texture one body shows when the camera is down at
/// its surface: persisted with the body but never read by the simulator.
/// </summary>
public sealed class BodySurfaceTexture
{
    /// <summary>Procedural family id, e.g. <c>regolith_cratered</c>.</summary>
    public string Style { get; init; } = "regolith_cratered";

    /// <summary>Perspective run depth in metres.</summary>
    public double DepthMetres { get; init; } = 5;

    /// <summary>Metres per tile column, so crater size stays a world quantity.</summary>
    public double TileWidthMetres { get; init; } = 80;

    /// <summary>Pixels per metre at or above which the ground fades in.</summary>
    public double MinCameraZoom { get; init; } = 0.75;

    /// <summary>Packed <c>0xAARRGGBB</c> base colour.</summary>
    public uint BaseColor { get; init; } = 0xFF8F8F8F;

    /// <summary>Overall ground alpha 0–1.</summary>
    public float Alpha { get; init; } = 0.82f;
}
