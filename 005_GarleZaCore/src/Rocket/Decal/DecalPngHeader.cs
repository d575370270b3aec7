namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Checks a PNG's pixel size from its header without decoding the image, so that oversized decals are
/// rejected early.
/// </summary>
public static partial class DecalPngHeader
{
    /// <summary>The largest edge, in pixels, that a decal image may have.</summary>
    public const int MaxEdgePx = 4096;

    public static bool Allows(ReadOnlySpan<byte> png)
    {
        // An unreadable header rejects the image. An edge of exactly MaxEdgePx is allowed.
        if (!TryRead(png, out int width, out int height))
            return false;
        return width <= MaxEdgePx && height <= MaxEdgePx;
    }
}
