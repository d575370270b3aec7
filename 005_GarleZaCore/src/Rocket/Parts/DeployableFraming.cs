/*
 * Computes an axis-aligned box for a deployable part by starting from the part's own rectangle and
 * growing it with the four corners of every resolved piece. Bounds samples the deploy motion at
 * evenly spaced t from 0 to 1 when the spec has motion; StowedBounds uses only t = 0.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>The bounds of a deployable part: the union of its pieces over the deploy motion, or in the stowed pose.</summary>
public static class DeployableFraming
{
/// <summary>
/// With motion, t runs over nine points: 0, 0.125, … 1.
/// </summary>
private const int Samples = 8;

public static (Vec2D Min, Vec2D Max) Bounds(DeployableSpec? spec, double partWidth, double partHeight)
{
// Centred on the origin, so pieces can only enlarge it: a 2 × 1 part starts at (-1, -0.5) to (1,
// 0.5).
var fallbackMin = new Vec2D(-partWidth * 0.5, -partHeight * 0.5);
var fallbackMax = new Vec2D(partWidth * 0.5, partHeight * 0.5);
if (spec is null || spec.Pieces.Count == 0)
return (fallbackMin, fallbackMax);
// Without motion the loop runs once, at t = 0.
int samples = spec.HasMotion ? Samples : 0;
for (int step = 0; step <= samples; step++)
{
double t = samples == 0 ? 0 : step / (double)samples;
GrowByPieces(spec, t, ref fallbackMin, ref fallbackMax);
}
return (fallbackMin, fallbackMax);
}

public static (Vec2D Min, Vec2D Max) StowedBounds(DeployableSpec? spec, double partWidth, double partHeight)
{
var fallbackMin = new Vec2D(-partWidth * 0.5, -partHeight * 0.5);
var fallbackMax = new Vec2D(partWidth * 0.5, partHeight * 0.5);
if (spec is null || spec.Pieces.Count == 0)
return (fallbackMin, fallbackMax);
GrowByPieces(spec, 0, ref fallbackMin, ref fallbackMax);
return (fallbackMin, fallbackMax);
}

private static void GrowByPieces(DeployableSpec spec, double t, ref Vec2D min, ref Vec2D max)
{
var resolved = DeployableGeometry.Resolve(spec, t);
for (int i = 0; i < resolved.Count; i++)
{
var p = resolved[i];
Grow(ref min, ref max, p.TopLeft);
Grow(ref min, ref max, p.TopRight);
Grow(ref min, ref max, p.BottomRight);
Grow(ref min, ref max, p.BottomLeft);
}
}

private static void Grow(ref Vec2D min, ref Vec2D max, Vec2D p)
{
min = new Vec2D(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y));
max = new Vec2D(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y));
}
}
