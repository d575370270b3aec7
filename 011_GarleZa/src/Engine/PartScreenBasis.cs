using Godot;

namespace GarleZa.Engine;

/// <summary>The 2D similarity from build metres to PartPlacer parent-viewport pixels.</summary>
public readonly record struct PartScreenBasis(double XX, double XY, double YX, double YY, double OriginX, double OriginY)
{
 /// <summary>
 /// XX,XY is the image of the x axis and YX,YY is the image of the y axis, matching Transform2D's X
 /// and Y columns.
 /// </summary>
 public static PartScreenBasis From(Transform2D t) => new(t.X.X, t.X.Y, t.Y.X, t.Y.Y, t.Origin.X, t.Origin.Y);
 public PartScreenBasis Then(Transform2D outer)
 {
  var o = From(outer);
  // The result applies this basis first and outer second. For example, if this scales by 2 and
  // outer moves +10 in x, then (1,0) maps to (2,0) and then to (12,0).
  return new(o.XX * XX + o.YX * XY, o.XY * XX + o.YY * XY, o.XX * YX + o.YX * YY, o.XY * YX + o.YY * YY, o.XX * OriginX + o.YX * OriginY + o.OriginX, o.XY * OriginX + o.YY * OriginY + o.OriginY);
 }
 public (double X, double Y) Apply(double x, double y) => (OriginX + XX * x + YX * y, OriginY + XY * x + YY * y);

 /// Inverts the transform. A degenerate or non-finite basis is rejected rather than
 /// yielding NaN values.
 public bool TryApplyInverse(double px, double py, out double x, out double y)
 {
  // A zero determinant means the axes are collinear, so there is no unique inverse.
  var determinant = XX * YY - YX * XY;
  if (determinant == 0 || !double.IsFinite(determinant))
  {
   x = y = 0;
   return false;
  }

  var dx = px - OriginX;
  var dy = py - OriginY;
  // These are Cramer's rule on the 2×2 linear part, applied after removing the origin.
  x = (YY * dx - YX * dy) / determinant;
  y = (XX * dy - XY * dx) / determinant;
  return true;
 }

 /// <summary>
 /// This is the length of the x-axis image. It matches the y axis only while the basis stays a
 /// similarity, meaning uniform scale with no shear.
 /// </summary>
 public double PixelsPerMetre => System.Math.Sqrt(XX * XX + XY * XY);
}
