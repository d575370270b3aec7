using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Reads a texture's pixels back as a plain RGBA8 image of its largest mip level, ready for
/// <see cref="Image.GetData"/> byte work.
/// </summary>
public static class TextureReadback
{
    /// <summary>
    /// The texture's level-zero pixels, decompressed and converted to RGBA8; null when nothing can
    /// be read. With <paramref name="preferCompressed"/> the copy the renderer holds (possibly
    /// VRAM-compressed, so lossy) is read; without it a texture loaded from an image file is read
    /// losslessly from that file first.
    /// </summary>
    public static Image? ReadLevelZero(Texture2D? texture, bool preferCompressed = true)
    {
        if (texture == null) return null;
        Image? image = null;
        string path = texture.ResourcePath;
        if (!preferCompressed && IsImageFile(path) && FileAccess.FileExists(path))
            image = Image.LoadFromFile(path);
        if (image == null || image.IsEmpty())
        {
            image?.Dispose();
            image = texture.GetImage();
        }
        if (image == null || image.IsEmpty()) return image;
        if (image.IsCompressed() && image.Decompress() != Error.Ok)
        {
            image.Dispose();
            return null;
        }
        if (image.HasMipmaps()) image.ClearMipmaps();
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return image;
    }

    private static bool IsImageFile(string path) =>
        path.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".webp", System.StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpeg", System.StringComparison.OrdinalIgnoreCase);
}
