using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.Engine;

/// <summary>
/// The hand-made rock art, as a pure data→view mapping — <see cref="RockOverlay"/> decides
/// WHERE the rocks are and what shape each one is; this says how to turn that into a sprite.
/// </summary>
public static class RockArt
{
    // Loaded with the same `Load<Texture2D>` call that the rest of `engine/` uses for its own assets.
    private const string AtlasPath = "res://assets/terrain/rock_atlas.png";

    /// <summary>The atlas is a 4×4 grid — 16 hand-made rock silhouettes, indexed 0..15.</summary>
    public const int AtlasGrid = 4;

    /// <summary>Where, as a fraction of the art's own height above its bottom edge, a rock's
    /// baseline sits — the shared ground line the whole cluster must meet.</summary>
    public const float BaselineFrac = 0.18f;

    /// <summary>Each tile's reference height as a fraction of the tile height, the same for
    /// every tile in this atlas.</summary>
    public const float HeightFrac = 0.62f;

    private static Texture2D _atlas;
    private static bool _atlasTried;

    /// <summary>The shared rock art, loaded once. Null when the file isn't deployed — every
    /// caller treats that as "fall back".</summary>
    public static Texture2D Atlas()
    {
        if (!_atlasTried)
        {
            // The flag is set before loading, so a missing file is probed only once. Later calls
            // return null straight away.
            _atlasTried = true;
            if (ResourceLoader.Exists(AtlasPath))
                _atlas = GD.Load<Texture2D>(AtlasPath);
        }
        return _atlas;   // Null ⇒ every caller falls back to RockOverlay's procedural shard.
    }

    /// <summary>
    /// Configure <paramref name="sprite"/> to show <paramref name="sample"/>. Returns false when the
    /// atlas isn't available, in which case the sprite is hidden and the caller draws the procedural
    /// fallback instead.
    /// </summary>
    public static bool Configure(Sprite2D sprite, RockSample sample, CelestialBody originBody)
    {
        Texture2D atlas = Atlas();
        if (atlas == null)
        {
            sprite.Visible = false;
            return false;
        }

        // Which tile.
        float tileW = atlas.GetWidth() / (float)AtlasGrid;
        float tileH = atlas.GetHeight() / (float)AtlasGrid;
        // C# % keeps the dividend's sign, so a Shape of -3 gives -3, then 13, then tile 13 (row 3,
        // column 1).
        int index = ((sample.Shape % 16) + 16) % 16;     // 0..15, also for negative shapes
        sprite.Texture = atlas;
        sprite.RegionEnabled = true;
        sprite.RegionRect = new Rect2((index % AtlasGrid) * tileW, (index / AtlasGrid) * tileH, tileW, tileH);
        sprite.FlipH = sample.Flip;

        // How big — one scale for every tile, because each tile's reference height is the same
        // (see HeightFrac). Derived from the displayed region's own height (tileH).
        float scale = (float)sample.SizeMetres / (HeightFrac * tileH);
        // For example, SizeMetres 2 with tileH 256 gives 2 / 158.72 ≈ 0.0126.
        sprite.Scale = new Vector2(scale, scale);
        // The sprite is anchored at its texture centre — move it so its BASELINE, not its centre,
        // is at y==0 (half the tile height less BaselineFrac).
        sprite.Position = new Vector2(0f, -0.32f * tileH * scale);

        // Natural colour of the body it stands upon, scaled by how lit that spot is.
        sprite.Modulate = TintFor(sample, originBody);
        sprite.Visible = true;
        return true;
    }

    /// <summary>
    /// The colour a rock is tinted with — a pure function as well: the maker's own rock tint, else
    /// the ground colour under the rock, else the body's interior or ocean colour, scaled by brightness.
    /// </summary>
    public static Color TintFor(RockSample sample, CelestialBody originBody)
    {
        Color natural = new Color(RockArt.HeightFrac, 0.6f, 0.58f, 1f);     // fallback only
        if (originBody != null)
        {
            BodyRocks rocks = originBody.Appearance.Rocks;
            Color[] ring = GroundColorRingCache.For(originBody);
            // An explicit tint wins over the ground ring, even when a ring is available.
            if (rocks?.Tint is { } made)
                natural = PlanetVisual.ColorFromAARRGGBB(made);              // the maker said exactly how it looks
            else if (ring != null && rocks is { IsDrawable: true })
            {
                // Under this rock's own longitude, not a random point on the ring.
                long cells = SurfaceRocks.CellCount(rocks, originBody.Radius);
                // The +0.5 takes the cell's centre. With 4 cells, cell 0 sits at π/4, not on a
                // boundary.
                double angle = (sample.Cell + 0.5) * 2 * Math.PI / cells;
                natural = RingColorAt(ring, angle);
            }
            else
            {
                uint paint = originBody.Appearance.InteriorColor ?? originBody.Appearance.OceanColor;
                natural = PlanetVisual.ColorFromAARRGGBB(paint);
            }
        }

        float b = (float)sample.Brightness;
        // A brightness of 0 gives black. Any channel pushed past 1 is capped at 1, and alpha is
        // always opaque.
        return new Color(Math.Min(natural.R * b, 1f), Math.Min(natural.G * b, 1f), Math.Min(natural.B * b, 1f), 1f);
    }

    /// <summary>
    /// The ring colour at <paramref name="angle"/>, linearly interpolated between the two nearest
    /// ring entries, so a rock standing at that longitude wears the colour of its own spot.
    /// </summary>
    private static Color RingColorAt(Color[] ring, double angle)
    {
        int n = ring.Length;
        double unwrapped = angle % (Math.PI * 2);
        if (unwrapped < 0) unwrapped += Math.PI * 2;
        // For example, angle 3π/2 on an 8-entry ring gives 0.75 × 8 = 6.0, which is exactly entry
        // 6.
        unwrapped = unwrapped / (Math.PI * 2) * n;        // [0, n), continuous across ±pi
        // Adding 2π to a tiny negative remainder can round to exactly 2π, which makes unwrapped
        // equal n. The % n folds that back to entry 0 instead of indexing past the end.
        int i = (int)unwrapped % n;
        // The ring is closed, so the last entry blends into the first. With n = 8, i = 7 pairs
        // with j = 0.
        int j = (i + 1) % n;
        return ring[i].Lerp(ring[j], (float)(unwrapped - Math.Floor(unwrapped)));
    }
}
