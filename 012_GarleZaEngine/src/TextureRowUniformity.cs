using System;
using System.Runtime.CompilerServices;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Whether a texture's art repeats unchanged down its rows (every row the same, within a small
/// tolerance), so a part may tile it vertically with fewer tiles without the seam showing. Read
/// once per texture and remembered.
/// </summary>
public static class TextureRowUniformity
{
    /// <summary>Largest per-channel difference, in bytes, that still counts as the same.</summary>
    private const int Tolerance = 6;
    /// <summary>Rows sampled at most; tall art is checked at evenly spaced rows.</summary>
    private const int MaxRowsChecked = 64;

    private static readonly ConditionalWeakTable<Texture2D, StrongBox<bool>> Known = new();

    public static bool IsUniform(Texture2D texture) =>
        Known.GetValue(texture, static t => new StrongBox<bool>(Measure(t))).Value;

    private static bool Measure(Texture2D texture)
    {
        using Image? image = TextureReadback.ReadLevelZero(texture, preferCompressed: false);
        if (image == null || image.IsEmpty()) return false;
        int width = image.GetWidth(), height = image.GetHeight();
        byte[] pixels = image.GetData();
        int stride = width * 4;
        if (height < 2 || pixels.Length < stride * height) return height == 1;
        int step = Math.Max(1, height / MaxRowsChecked);
        for (int y = step; y < height; y += step)
        {
            int row = y * stride;
            for (int k = 0; k < stride; k++)
                if (Math.Abs(pixels[row + k] - pixels[k]) > Tolerance) return false;
        }
        return true;
    }
}
