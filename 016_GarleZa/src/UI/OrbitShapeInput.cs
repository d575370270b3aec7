/*
 * Names three pairs of figures an orbit's shape can be given by.
 */
namespace GarleZa.UI;

internal enum OrbitShapeInput
{
    Apsides,
    SemiMajorAxisEccentricity,
    PeriodEccentricity,
}
