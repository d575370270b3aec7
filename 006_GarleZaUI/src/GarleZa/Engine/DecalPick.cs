using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>Engine glue for decal hit picking. The meshes are captured from the real draw pipeline, through
/// the same DrawMeshes path, so they hold the exact points the visible decal triangulates. They are paired
/// with the texture's own level-0 alpha.
///
/// Pure maths lives in Core/Rocket/Decal/DecalArtHit.</summary>
public static class DecalPick
{
    /// <summary>What a texture's alpha reads as opaque.</summary>
    private const float MinOpaqueAlpha = 0.1f;

    /// <summary>Longest side of the alpha mask read back for picking.</summary>
    private const int AlphaMapMaxSide = 512;

    /// <summary>With a reach, a point that misses is retried in these eight directions. It is tried first
    /// at half the reach, then at the full reach.</summary>
    private static readonly Vector2[] ReachDirections =
    {
        new(1, 0), new(0.70710678f, 0.70710678f), new(0, 1), new(-0.70710678f, 0.70710678f),
        new(-1, 0), new(-0.70710678f, -0.70710678f), new(0, -1), new(0.70710678f, -0.70710678f),
    };

    private static readonly ConditionalWeakTable<Texture2D, AlphaSlot> AlphaMaps = new();
    private sealed record AlphaSlot(byte[]? Map, int Width, int Height);

    /// <summary>Whether the decal draws opaque ink at <paramref name="localPoint"/> on this part.</summary>
    public static bool PartDecalShowsAt(CanvasItem canvas, PartDecal slice, PartDef def, double widthMetres, double heightMetres,
        TankTaper taper, IReadOnlyList<double>? partCornerOffsets, Vector2 localPoint, float reachMetres = 0f,
        bool solidArt = false)
    {
        // Identity transform and unit scale keep the captured points in the same frame as
        // localPoint.
        var meshes = DecalDraw.CaptureGeometry(() => DecalDraw.DrawPartDecal(canvas, slice, def, slice.ClipToPartShape,
            widthMetres, heightMetres, Transform2D.Identity, 1f, taper, null, partCornerOffsets));
        // A decal that draws no geometry cannot be hit.
        if (meshes.Count == 0) return false;

        // Flatten once, because up to 17 samples reuse the same meshes.
        var flat = new (float[] Points, float[] Uvs, int[] Indices)[meshes.Count];
        for (int i = 0; i < meshes.Count; i++)
            flat[i] = (Flatten(meshes[i].Points), Flatten(meshes[i].Uvs), meshes[i].Indices);

        // solidArt answers for the whole drawn area: a slot without a map hits wherever the art draws.
        AlphaSlot? alpha = solidArt ? new AlphaSlot(null, 0, 0) : null;

        // Ring 0 is the exact point. With a reach, the next eight samples sit at half the reach and the
        // eight after them at the full reach. The first hit wins.
        int rings = reachMetres > 0f ? 1 + 2 * ReachDirections.Length : 1;
        for (int ring = 0; ring < rings; ring++)
        {
            var sample = localPoint;
            if (ring > 0)
            {
                // Rings 1–8 sit at half the reach and rings 9–16 at the full reach. (ring - 1) % 8
                // reuses the same eight directions for both, so ring 11 is direction (0, 1) at
                // full reach.
                float pull = ring <= ReachDirections.Length ? 0.5f : 1f;
                sample += ReachDirections[(ring - 1) % ReachDirections.Length] * (reachMetres * pull);
            }
            // alpha is passed by ref so the texture is resolved at most once across all samples.
            if (ShowsAt(flat, slice, sample, ref alpha)) return true;
        }
        return false;
    }

    private static bool ShowsAt((float[] Points, float[] Uvs, int[] Indices)[] meshes, PartDecal slice, Vector2 point, ref AlphaSlot? alpha)
    {
        foreach (var mesh in meshes)
        {
            if (!DecalArtHit.TryUvAt(mesh.Points, mesh.Uvs, mesh.Indices, point.X, point.Y, out double u, out double v))
                continue;
            // The alpha is looked up only once a sample lands inside a mesh, so a miss never reads
            // the texture.
            if (alpha == null)
            {
                var texture = DecalDraw.ResolveTexture(slice, out _);
                // Without a texture the sample misses; the remaining samples still run.
                if (texture == null) return false;
                alpha = AlphaFor(texture);
            }
            // Only the first mesh that contains the point decides. The threshold is 0.1 × 255 =
            // 25.5, so alpha bytes from 26 up count as ink.
            return alpha.Map == null || DecalArtHit.AlphaAt(alpha.Map, alpha.Width, alpha.Height, u, v) >= MinOpaqueAlpha * 255f;
        }
        return false;
    }

    private static float[] Flatten(Vector2[] points)
    {
        var flat = new float[points.Length * 2];
        for (int i = 0; i < points.Length; i++) { flat[i * 2] = points[i].X; flat[i * 2 + 1] = points[i].Y; }
        return flat;
    }

    /// <summary>One readback per live texture, never recomputed. The table is weakly keyed on the texture
    /// itself, so dropping the texture frees its map too. A texture that cannot be read picks over its
    /// whole drawn area.</summary>
    private static AlphaSlot AlphaFor(Texture2D texture)
    {
        if (AlphaMaps.TryGetValue(texture, out var cached)) return cached;
        using var image = TextureReadback.ReadLevelZero(texture, true);
        AlphaSlot slot;
        if (image == null || image.GetWidth() <= 0 || image.GetHeight() <= 0)
        {
            GD.PushWarning($"Decal picking could not read texture {texture.ResourcePath}; its whole drawn area picks.");
            slot = new AlphaSlot(null, 0, 0);
        }
        else
        {
            var pixels = image.GetData();
            var map = DecalArtHit.AlphaMap(pixels, image.GetWidth(), image.GetHeight(), AlphaMapMaxSide, out int width, out int height);
            slot = new AlphaSlot(map, width, height);
        }
        // Unreadable textures are cached too, so their warning appears once per texture.
        AlphaMaps.AddOrUpdate(texture, slot);
        return slot;
    }
}
