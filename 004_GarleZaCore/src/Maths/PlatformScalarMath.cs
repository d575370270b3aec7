using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// Plain-double scalar math over <see cref="Math"/> &#8212; the thinnest realisation of
/// the scalar math interface, with no derivative bookkeeping.
/// </summary>
public readonly struct PlatformScalarMath : IScalarMath
{
    public double Sin(double x) => Math.Sin(x);

    public double Cos(double x) => Math.Cos(x);

    /// <summary>
    /// Unlike the expression evaluator, nothing here checks finiteness; a NaN or Infinity from
    /// Math.Pow is returned as is.
    /// </summary>
    public double Pow(double x, double y) => Math.Pow(x, y);
}
