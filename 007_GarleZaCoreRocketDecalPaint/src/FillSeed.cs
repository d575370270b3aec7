namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// A point to flood from, in the material's own pixel space, and the region it may
/// spread through, so a fill never bleeds past that region.
///
/// Bounds are in pixels, not UV.
/// </summary>
public readonly record struct FillSeed(int X, int Y, PixelRect Bounds);
