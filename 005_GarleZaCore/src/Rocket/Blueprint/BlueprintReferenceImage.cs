using System;
namespace GarleZa.Core.Rocket.Blueprint {
    // A picture the builder overlays for tracing.
    public sealed class BlueprintReferenceImage {
        // PNG bytes.
        public byte[] PngBytes { get; init; } = Array.Empty<byte>();
        // Multiplies the size the pixels decode to (60 long edge cells).
        public double Scale { get; init; } = 1;
        public const int MaxPngBytes = 64 * 1024 * 1024;
        // At scale 1 the long edge spans this many cells; the short edge keeps
        // the picture's own proportions.
        public const double BaseLongEdgeCells = 60;
        public const double MinLongEdgeCells = 1;
        /// <summary>
        /// 1/60, so the long edge never drops below one cell.
        /// </summary>
        public const double MinScale = MinLongEdgeCells / BaseLongEdgeCells;
        /// <summary>
        /// Lets a scale that rounds to just under MinScale still pass.
        /// </summary>
        private const double ScaleTolerance = 1e-9;
        /// <summary>
        /// At scale 1, 300×200 px gives 60×40 cells and 200×300 px gives 40×60. Non-positive sizes
        /// give (0, 0).
        /// </summary>
        public static (double widthCells, double heightCells) SizeCells(int pixelWidth, int pixelHeight, double scale) {
            if (pixelWidth <= 0 || pixelHeight <= 0) return (0, 0);
            double longEdge = BaseLongEdgeCells * scale;
            return pixelWidth < pixelHeight
                ? (longEdge * pixelWidth / pixelHeight, longEdge)
                : (longEdge, longEdge * pixelHeight / pixelWidth);
        }
        public static (double widthMetres, double heightMetres) SizeMeters(int pixelWidth, int pixelHeight, double scale) {
            var (widthCells, heightCells) = SizeCells(pixelWidth, pixelHeight, scale);
            // 0.2 m per cell, so 60 cells is 12 m.
            return (widthCells * 0.2, heightCells * 0.2);
        }
        /// <summary>
        /// Returns the scale at which the chosen edge measures the given metres, or null when the
        /// edge is zero. Example: 300×200 px with a 6 m width gives 6 / 12 = 0.5.
        /// </summary>
        public static double? ScaleForEdgeMeters(int pixelWidth, int pixelHeight, double meters, bool width) {
            var (widthAtUnit, heightAtUnit) = SizeMeters(pixelWidth, pixelHeight, 1);
            double edge = width ? widthAtUnit : heightAtUnit;
            return edge > 0 ? meters / edge : null;
        }
        public static bool IsUsableScale(double scale) => double.IsFinite(scale)
            && scale >= MinScale * (1 - ScaleTolerance);
        public double Opacity { get; init; } = 0.3;
        // In cell coordinates.
        public double OffsetXCells { get; init; }
        public double OffsetYCells { get; init; }
        // Drawn over the rocket rather than under it.
        public bool AboveRocket { get; init; }
        public double RotationDeg { get; init; }
    }
}
