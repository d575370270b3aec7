using System;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>The ground a cloud deck floats over: the body's base radius, lifted where the surface
/// rises above it, so decks ride over mountains but never sink into seas or valleys.</summary>
public static class CloudDeckGround
{
    public static double RadiusAt(CelestialBody body, double angle) => Math.Max(body.Radius, body.SurfaceRadiusAt(angle));
}
