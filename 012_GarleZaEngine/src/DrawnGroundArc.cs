namespace GarleZa.Engine;

/// <summary>A planet's drawn-ground hull silhouette: a closed radius-vs-angle polyline,
/// version-stamped so dependent shapes rebuild only when the art is redrawn.</summary>
public readonly struct DrawnGroundArc {
    public readonly double[] Angles;
    public readonly double[] Radii;
    public readonly int Count;
    public readonly int Version;

    public DrawnGroundArc(double[] angles, double[] radii, int count, int version) {
        Angles = angles;
        Radii = radii;
        Count = count;
        Version = version;
    }

    /// <summary>
    /// A default struct has null arrays and reads as not drawn; fewer than two points cannot form a
    /// line.
    /// </summary>
    public bool IsDrawn => Angles != null && Radii != null && Count >= 2;
}
