namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Converts RGBA8 pixels with premultiplied alpha to straight alpha.
/// </summary>
public static class DecalRasterAlpha
{
    /// <summary>Undoes the premultiply texel by texel, in place. Fully clear and fully opaque texels stay as they are.</summary>
    public static void Unpremultiply(Span<byte> rgba)
    {
        // The length is checked before the loop, so malformed input throws with no texel changed.
        if (rgba.Length % 4 != 0)
            throw new ArgumentException("RGBA8 data must hold whole texels.", nameof(rgba));

        for (var i = 0; i < rgba.Length; i += 4)
        {
            byte alpha = rgba[i + 3];
            // Alpha 0 would divide by zero, and alpha 255 would leave the colour unchanged.
            if (alpha is 0x00 or 0xFF)
                continue;

            // For example, 64 at alpha 128 becomes (64 * 255 + 64) / 128 = 128.
            rgba[i + 0] = Straight(rgba[i + 0], alpha);
            rgba[i + 1] = Straight(rgba[i + 1], alpha);
            rgba[i + 2] = Straight(rgba[i + 2], alpha);
        }
    }

    // Divides by alpha, rounding to the nearest value and clamping to 255.
    private static byte Straight(byte premultiplied, byte alpha)
        => (byte)Math.Min(255, (premultiplied * 255 + alpha / 2) / alpha);
}
