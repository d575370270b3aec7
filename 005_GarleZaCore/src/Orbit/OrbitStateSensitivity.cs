/*
 * Small value types: a two-by-two matrix acting on 2D vectors, an orbit state stamped with a time,
 * and paired position and velocity matrices.
 */
namespace GarleZa.Core.Orbit;

using GarleZa.Core.Maths;

/// <summary>
/// Two-by-two linear map.
/// </summary>
internal readonly record struct Matrix2(double A, double B, double C, double D)
{
	internal Vec2D Times(Vec2D v)
	{
		// Row-major: (A, B) gives X and (C, D) gives Y, so (1, 0, 0, 1) returns v unchanged.
		return new Vec2D(A * v.X + B * v.Y, C * v.X + D * v.Y);
	}
}

internal readonly record struct FlightNode(double Time, OrbitState State);

internal readonly record struct FlightSensitivity(Matrix2 Position, Matrix2 Velocity);
