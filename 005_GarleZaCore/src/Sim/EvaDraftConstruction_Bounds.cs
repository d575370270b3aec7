/*
 * Builds an axis-aligned bounding box over imported vertices while tracking the smallest suit
 * distance seen. Refusal then turns the box and distance into a verdict.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    private readonly record struct ImportBounds(double SuitDistance, double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// Minimums start at +infinity and maximums at -infinity, so the first vertex replaces
        /// them. An untouched Empty keeps an infinite SuitDistance and therefore reports
        /// OutOfReach.
        /// </summary>
        public static ImportBounds Empty =>
            new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

        public ImportBounds With(double distance, IReadOnlyList<Vec2D> vertices)
        {
            var minX = MinX;
            var minY = MinY;
            var maxX = MaxX;
            var maxY = MaxY;
            foreach (var vertex in vertices)
            {
                minX = Math.Min(minX, vertex.X);
                maxX = Math.Max(maxX, vertex.X);
                minY = Math.Min(minY, vertex.Y);
                maxY = Math.Max(maxY, vertex.Y);
            }

            // Returns a new value rather than mutating. An empty vertex list leaves the box
            // unchanged but still lowers the distance.
            return new ImportBounds(Math.Min(SuitDistance, distance), minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Reach is tested before size, so a distance of 45 gives OutOfReach whatever the extent.
        /// At 40.000001 or closer, both width and height must be within MaxImportExtentMetres.
        /// </summary>
        public EvaBuildRefusal Refusal =>
            SuitDistance <= 40.000001
                ? MaxX - MinX <= MaxImportExtentMetres && MaxY - MinY <= MaxImportExtentMetres ? EvaBuildRefusal.None : EvaBuildRefusal.TooBig
                : EvaBuildRefusal.OutOfReach;
    }
}
