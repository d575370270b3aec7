/*
 * Describes one decal entry whose texture loads lazily on first use. Its size in cells comes from
 * explicit values, or else from the texture's pixel size scaled by CellsPerPixel, and its tint
 * applies only when it is tintable.
 */
using System;
using Godot;

namespace GarleZa.Engine;

public sealed record DecalAsset(
    string Id,
    string Name,
    Lazy<Texture2D> TextureSource,
    int WidthCells,
    int HeightCells,
    int DefaultRotation,
    double OffsetX,
    double OffsetY,
    double CellsPerPixel = 1.0)
{
    /// <summary>
    /// Wraps an already loaded texture in a Lazy so Texture behaves the same either way, and leaves
    /// CellsPerPixel at 1.0.
    /// </summary>
    public DecalAsset(
        string id,
        string name,
        Texture2D texture,
        int widthCells,
        int heightCells,
        int rotation,
        double offsetX,
        double offsetY)
        : this(id, name, new Lazy<Texture2D>(() => texture), widthCells, heightCells, rotation, offsetX, offsetY)
    {
    }

    public Texture2D Texture => TextureSource.Value;

    /// <summary>
    /// A zero or negative WidthCells falls back to the texture and forces the lazy load. For
    /// example, 37 px at 0.25 gives 9.25, which rounds up to 10. A null texture counts as 1 px, and
    /// the result is never below 1.
    /// </summary>
    public int DefaultWidthCells =>
        WidthCells > 0 ? WidthCells : Math.Max(1, (int)Math.Ceiling((Texture?.GetWidth() ?? 1) * CellsPerPixel));

    public int DefaultHeightCells =>
        HeightCells > 0 ? HeightCells : Math.Max(1, (int)Math.Ceiling((Texture?.GetHeight() ?? 1) * CellsPerPixel));

    public string Category { get; init; }

    public bool Tintable { get; init; }

    public uint? DefaultTintArgb { get; init; }

    /// <summary>
    /// Returns null for non-tintable assets. Otherwise the asset's own default tint wins over the
    /// palette tint.
    /// </summary>
    public uint? PlacementTintArgb(uint paletteTintArgb) =>
        Tintable ? (DefaultTintArgb ?? paletteTintArgb) : null;

    public bool HiddenFromPalette { get; init; }
}
