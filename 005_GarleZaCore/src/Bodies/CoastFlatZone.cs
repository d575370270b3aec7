namespace GarleZa.Core.Bodies;

/// <summary>
/// One named flat place: the detail is flattened within one <c>RadiusMetres</c> of the place,
/// rising back to the detail over another that wide beyond. <c>AngleRad</c> is its direction.
/// </summary>
public readonly record struct CoastFlatZone(double AngleRad, double RadiusMetres);
