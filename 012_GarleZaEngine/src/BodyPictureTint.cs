using System;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>Applies a <see cref="BodyPicture.Tint"/> to a texture, read back at no more
/// than <see cref="MaximumSide"/> on its longer side. Alpha is preserved.</summary>
internal static class BodyPictureTint
{
    /// <summary>Longest side the tint is applied at: 4 MB of RGBA per image.</summary>
    private const int MaximumSide = 1024;

    /// <summary>A CPU copy of the source, tinted, uploaded as a fresh texture; null where
    /// the image cannot be read back, leaving the caller's fallback in force.</summary>
    public static Texture2D Apply(Texture2D source, uint tint, string label)
    {
        // An untinted picture is the source itself, with no copy made.
        if (tint == uint.MaxValue) return source;
        using Image image = BodyArtSamplingImage.Read(source, MaximumSide);
        if (image == null)
        {
            GD.PushWarning($"BodyPictureTint: picture for '{label}' " +
                           "cannot be read back to tint it");
            return null;
        }
        // Read may return Rgb8. Converting makes the data 4 bytes per pixel for PictureTint.
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        byte[] data = image.GetData();
        PictureTint.Apply(data, tint);
        using var tinted = Image.CreateFromData(width, height, false, Image.Format.Rgba8, data);
        // Read cleared the mipmaps, so they are rebuilt for the new texture.
        tinted.GenerateMipmaps();
        return ImageTexture.CreateFromImage(tinted);
    }
}
