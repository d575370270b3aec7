using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// The nebula wash: a soft, low-detail colour grid built from the nebula sprite,
    /// plus the weights that dim the sprite and fade the wash in as the view closes in.
    /// </summary>
    public static class NebulaWash
    {
        /// <summary>Most cells across the wash grid.</summary>
        public const int GridWidth = 64;

        /// <summary>
        /// Texel size, in pixels, at which the wash starts to fade in; it is fully in
        /// once the texel size reaches DeepFullTexelPixels.
        /// </summary>
        public const double DeepStartTexelPixels = 2.5;
        public const double DeepFullTexelPixels = 8.0;

        /// <summary>Radius, in view diagonals, at which the wash is fully in.</summary>
        public const double DeepFullViews = 2.5;

        /// <summary>The stars-first contrast contract for the nebula wash.</summary>
        public const float MaximumBackgroundRgb = 0.24f;

        /// <summary>Radius, in view diagonals, over which the sprite dims to the background level.</summary>
        private const double BrightnessStartViews = 0.25;
        private const double BrightnessFullViews = 0.65;

        private const int BlurPasses = 2;

        /// <summary>
        /// Starts at 1 (0.24 + 0.76) near the centre and eases down to MaximumBackgroundRgb as the
        /// band term rises over 0.25–0.65 view diagonals. Example: a 2000 px diagonal gives a band
        /// from 500 to 1300 px.
        /// </summary>
        public static float SpriteBrightness(double radiusPixels, double viewDiagonalPixels)
        {
            return MaximumBackgroundRgb + 0.76f *
                (1.0f - GalacticMapScale.SmoothBand(
                    radiusPixels, viewDiagonalPixels * BrightnessStartViews, viewDiagonalPixels * BrightnessFullViews));
        }

        /// <summary>
        /// Both factors must be up before the wash shows: texels must be large, and the radius must
        /// lie beyond 1.2 view diagonals. pixelScale moves only the texel band. At 2.0 the band
        /// runs from 5 to 16 px.
        /// </summary>
        public static float DeepWeight(
            double texelPixels, double radiusPixels, double viewDiagonalPixels, double pixelScale = 1.0)
        {
            return GalacticMapScale.SmoothBand(
                    texelPixels, DeepStartTexelPixels * pixelScale, DeepFullTexelPixels * pixelScale) *
                GalacticMapScale.SmoothBand(
                    radiusPixels, viewDiagonalPixels * 1.2, viewDiagonalPixels * DeepFullViews);
        }

        /// <summary>
        /// Build the wash grid from the giant sprite. The sprite is reduced to a coarse
        /// cell grid and blurred twice, so bright star sites become a soft glow rather
        /// than readable points, and hard edges are dissolved. Deterministic: a pure
        /// function of the pixels.
        /// </summary>
        public static Grid FromSprite(byte[] rgba, int width, int height)
        {
            // A buffer longer than width × height × 4 is accepted, and its extra bytes are
            // ignored.
            if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            {
                throw new ArgumentException("Sprite pixels do not match their size.", nameof(rgba));
            }

            // The grid is at most 64 wide and never under 4 per side, and the height keeps the
            // aspect ratio. Example: 1000×500 gives 64×32. A sprite narrower than 4 px leaves some
            // cells with no source pixels.
            int cellWidth = Math.Max(4, Math.Min(GridWidth, width));
            int cellHeight = Math.Max(4, (int)Math.Round(height * (double)cellWidth / width));

            // Average the source per cell, weighted by alpha so the nebula's faint
            // body is not drowned by the surrounding black.
            var acc = new double[cellWidth * cellHeight * 4];
            var counts = new int[cellWidth * cellHeight];
            for (int y = 0; y < height; y++)
            {
                int cy = Math.Min(cellHeight - 1, y * cellHeight / height);
                for (int x = 0; x < width; x++)
                {
                    int cx = Math.Min(cellWidth - 1, x * cellWidth / width);
                    int cell = cy * cellWidth + cx;
                    // Every pixel is counted, including transparent ones. After the division
                    // below, the alpha slot is coverage and the colour slots are premultiplied by
                    // it.
                    counts[cell] += 1;
                    int source = (y * width + x) * 4;
                    double alpha = rgba[source + 3] / 255.0;
                    if (alpha <= 0.0)
                    {
                        continue;
                    }

                    int slot = cell * 4;
                    acc[slot + 0] += (rgba[source + 0] / 255.0) * alpha;
                    acc[slot + 1] += (rgba[source + 1] / 255.0) * alpha;
                    acc[slot + 2] += (rgba[source + 2] / 255.0) * alpha;
                    acc[slot + 3] += alpha;
                }
            }

            for (int cell = 0; cell < counts.Length; cell++)
            {
                // Empty cells stay all zero rather than dividing by zero.
                if (counts[cell] == 0)
                {
                    continue;
                }

                for (int c = 0; c < 4; c++)
                {
                    acc[cell * 4 + c] /= counts[cell];
                }
            }

            // Two blur passes: the body of the nebula is broad and smooth. They run
            // once, here, at build.
            for (int pass = 0; pass < BlurPasses; pass++)
            {
                // The blur runs on premultiplied values, so transparent neighbours add no colour.
                Blur(acc, cellWidth, cellHeight);
            }

            var rgbaOut = new byte[cellWidth * cellHeight * 4];
            // The outer ring of cells is never written and stays fully transparent.
            for (int y = 1; y < cellHeight - 1; y++)
            {
                for (int x = 1; x < cellWidth - 1; x++)
                {
                    int slot = (y * cellWidth + x) * 4;
                    double alpha = acc[slot + 3];
                    // Near-zero coverage stays transparent, so there is no division by a tiny
                    // alpha.
                    if (alpha <= 1e-6)
                    {
                        continue;
                    }

                    // Dividing by alpha undoes the premultiplication.
                    rgbaOut[slot + 0] = ToByte(acc[slot + 0] / alpha);
                    rgbaOut[slot + 1] = ToByte(acc[slot + 1] / alpha);
                    rgbaOut[slot + 2] = ToByte(acc[slot + 2] / alpha);
                    rgbaOut[slot + 3] = ToByte(alpha);
                }
            }

            return new Grid(rgbaOut, cellWidth, cellHeight);
        }

        /// <summary>
        /// This is a separable 1/4, 1/2, 1/4 kernel, rows then columns, with edge cells repeated.
        /// The weights sum to 1, so a uniform field is unchanged. Scratch holds one row or one
        /// column.
        /// </summary>
        private static void Blur(double[] values, int width, int height)
        {
            var scratch = new double[Math.Max(width, height) * 4];

            for (int y = 0; y < height; y++)
            {
                int row = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int left = row + Math.Max(x - 1, 0) * 4;
                    int right = row + Math.Min(x + 1, width - 1) * 4;
                    for (int c = 0; c < 4; c++)
                    {
                        scratch[x * 4 + c] = 0.25 * (values[left + c] + values[right + c]) + 0.5 * values[row + x * 4 + c];
                    }
                }

                // Each row is copied back only once it is finished, so the whole row reads
                // unblurred neighbours.
                Array.Copy(scratch, 0, values, row, width * 4);
            }

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int up = (Math.Max(y - 1, 0) * width + x) * 4;
                    int down = (Math.Min(y + 1, height - 1) * width + x) * 4;
                    int mid = (y * width + x) * 4;
                    for (int c = 0; c < 4; c++)
                    {
                        scratch[y * 4 + c] = 0.25 * (values[up + c] + values[down + c]) + 0.5 * values[mid + c];
                    }
                }

                for (int y = 0; y < height; y++)
                {
                    int slot = (y * width + x) * 4;
                    for (int c = 0; c < 4; c++)
                    {
                        values[slot + c] = scratch[y * 4 + c];
                    }
                }
            }
        }

        private static byte ToByte(double value)
        {
            // The +0.5 rounds to nearest, and the clamp keeps the value in byte range.
            return (byte)(Math.Clamp(value, 0.0, 1.0) * 255.0 + 0.5);
        }

        /// <summary>
        /// Rgba is row-major, with 4 bytes per cell.
        /// </summary>
        public readonly record struct Grid(byte[] Rgba, int Width, int Height);
    }

}
