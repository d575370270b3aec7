/*
 * Reads a texture back to the CPU as an uncompressed RGB8 or RGBA8 image, stepping down mipmap
 * levels toward maximumSide where mipmaps exist. The caller owns the returned image; null means it
 * could not be read or decompressed.
 */
using System;
using Godot;

namespace GarleZa.Engine;

internal static class BodyArtSamplingImage
{
    public const int GroundMaximumSide = 2048;
    public const int MeanMaximumSide = 256;

    public static Image Read(Texture2D texture, int maximumSide)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumSide, 1);
        Image image = texture.GetImage();
        if (image == null) return null;
        bool owned = false;
        try
        {
            int width = image.GetWidth();
            int height = image.GetHeight();
            int level = 0;
            // Each level halves both sides, never below 1: 4096×2048 with maximumSide 1024 stops
            // at level 2, 1024×512. When mipmaps run out, the image can stay larger than
            // maximumSide.
            while (level < image.GetMipmapCount() && Math.Max(width, height) > maximumSide)
            {
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
                level++;
            }
            if (level > 0)
            {
                byte[] data = image.GetData();
                int offset = checked((int)image.GetMipmapOffset(level));
                // The bytes from the level's offset to the end hold that level and its smaller
                // mipmaps, hence the mipmap flag below.
                byte[] mipData = data.AsSpan(offset).ToArray();
                Image mip = Image.CreateFromData(
                    width,
                    height,
                    level < image.GetMipmapCount(),
                    image.GetFormat(),
                    mipData);
                image.Dispose();
                image = mip;
            }
            else
            {
                Image copy = (Image)image.Duplicate();
                image.Dispose();
                image = copy;
            }
            image.ClearMipmaps();
            if (image.IsCompressed() && image.Decompress() != Error.Ok) return null;
            if (image.IsCompressed()) return null;
            if (image.GetFormat() != Image.Format.Rgba8 && image.GetFormat() != Image.Format.Rgb8)
                image.Convert(Image.Format.Rgba8);
            owned = true;
            return image;
        }
        finally
        {
            // Any early return or throw disposes whichever image is held.
            if (!owned) image.Dispose();
        }
    }
}
