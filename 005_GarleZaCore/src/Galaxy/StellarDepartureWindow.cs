/*
 * Puts a departure point on the source system's sphere-of-influence boundary, facing the
 * destination system, in light-year coordinates.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    public static class StellarDepartureWindow
    {
        public static bool TryPosition(
            Vec2D sourceSystemLightYears,
            Vec2D destinationSystemLightYears,
            double sourceSoiRadiusLightYears,
            out Vec2D windowLightYears)
        {
            var direction = destinationSystemLightYears - sourceSystemLightYears;
            // Near-coincident systems give no direction to normalize, so the source centre is
            // returned with false.
            if (direction.LengthSquared <= 1e-24)
            {
                windowLightYears = sourceSystemLightYears;
                return false;
            }
            windowLightYears = sourceSystemLightYears + direction.Normalized() * sourceSoiRadiusLightYears;
            return true;
        }
    }
}
