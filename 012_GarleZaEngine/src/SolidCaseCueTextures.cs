namespace GarleZa.Engine;

using Godot;
using GarleZa.Core.Rocket.Parts;

/// <summary>
/// Godot textures for <see cref="SolidCaseCue"/>. Built lazily and shared: the
/// pixels come from <see cref="SolidCaseCue"/>, this class only carries them to the GPU.
/// </summary>
internal static class SolidCaseCueTextures
{
    private const int RivetSize = 128;
    private const int BandWidth = 64;
    private const int BandRows = 4;

    private static ImageTexture? _rivet;
    private static ImageTexture? _band;

    public static Texture2D Rivet =>
        _rivet ??= Create(RivetSize, RivetSize, SolidCaseCue.RivetRgba(RivetSize));

    public static Texture2D Band =>
        _band ??= Create(BandWidth, BandRows, Rows(SolidCaseCue.BandRgba(BandWidth), BandRows));

    private static byte[] Rows(byte[] row, int rows)
    {
        // Stacks identical copies of the one-row band.
        var stacked = new byte[row.Length * rows];
        for (var r = 0; r < rows; r++)
            row.CopyTo(stacked, r * row.Length);
        return stacked;
    }

    private static ImageTexture Create(int width, int height, byte[] rgba)
    {
        // The buffer must hold exactly width * height * 4 RGBA8 bytes.
        var image = Image.CreateFromData(width, height, false, Image.Format.Rgba8, rgba);
        // Mipmaps are generated without renormalisation.
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }
}
