/*
 * Builds, on first request, a cached 2×2 opaque white texture that later callers share.
 */
using Godot;

namespace GarleZa.Engine;

internal static class ShaderQuad
{
    private static Texture2D? _whiteTex;

    /// <summary>A 2x2 opaque white texture.</summary>
    internal static Texture2D WhiteTexture()
    {
        if (_whiteTex is not null) return _whiteTex;
        var image = Image.CreateEmpty(2, 2, false, Image.Format.Rgba8);
        image.Fill(Colors.White);
        _whiteTex = ImageTexture.CreateFromImage(image);
        return _whiteTex;
    }
}
