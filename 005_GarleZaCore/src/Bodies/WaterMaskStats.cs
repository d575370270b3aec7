using System;

namespace GarleZa.Core.Bodies;

/// <summary>Area and region facts used to reject unusable cluster-water masks.</summary>
/// <param name="WaterFraction">Fraction of pixels at or below the sea-level threshold.</param>
/// <param name="WaterRegions">Number of contiguous below-sea-level regions.</param>
/// <param name="SpeckleRegions">Number of contiguous regions no larger than the pixel-count-scaled
/// speckle limit.</param>
/// <param name="SpecklePixels">Total pixel area of those speckle regions.</param>
/// <param name="Pixels">Total number of pixels in the mask.</param>
public readonly record struct WaterMaskStats(
    double WaterFraction,
    int WaterRegions,
    int SpeckleRegions,
    int SpecklePixels,
    int Pixels)
{
    /// <summary>Below-sea-level area at or above this fraction leaves too little visible land.</summary>
    public const double NearlyAllWaterFraction = 0.97;

    /// <summary>At least this many speckles make a mask noisy.</summary>
    public const int NoisySpeckleRegions = 40;

    /// <summary>At least this share of pixels in speckles also makes a mask noisy.</summary>
    public const double NoisySpeckleShare = 0.01;

    /// <summary>No below-sea-level pixels survived the sea-level threshold.</summary>
    public bool NoWater => WaterRegions == 0;

    /// <summary>The below-sea-level area leaves too little visible land.</summary>
    public bool NearlyAllWater => WaterFraction >= NearlyAllWaterFraction;

    /// <summary>Too many speckles relative to total area.</summary>
    public bool Noisy => SpeckleRegions >= NoisySpeckleRegions
        || Pixels > 0 && SpecklePixels >= Pixels * NoisySpeckleShare;

    /// <summary>Regions at or below this pixel count are speckles.</summary>
    public static int SpeckleLimit(int pixels) => Math.Max(4, pixels / 20000);

    /// <summary>Connected below-sea-level regions; 4-adjacent so corners stay separate blobs.</summary>
    public static WaterMaskStats Measure(byte[] mask, int width, int height)
    {
        int total = width * height;
        // Invalid sizes or a short mask give default, with zero pixels, so NoWater is true and
        // Noisy is false.
        if (width <= 0 || height <= 0 || mask.Length < total) return default;

        var labelled = new bool[total];
        // Every pixel is labelled when pushed, so each enters the stack at most once and total
        // slots suffice.
        var stack = new int[total];
        // For example, 1024 × 1024 = 1,048,576 pixels gives a limit of 52, and small masks floor
        // at 4.
        int speckleLimit = SpeckleLimit(total);
        int waterPixels = 0, waterRegions = 0, speckleRegions = 0, specklePixels = 0;
        for (int seed = 0; seed < total; seed++)
        {
            if (labelled[seed]) continue;
            // Only mask value 0 is water, and any non-zero byte is land.
            bool isWater = mask[seed] == 0;
            int size = 0, top = 0;
            void Visit(int neighbor)
            {
                if (labelled[neighbor] || (mask[neighbor] == 0) != isWater) return;
                labelled[neighbor] = true;
                stack[top++] = neighbor;
            }
            stack[top++] = seed;
            labelled[seed] = true;
            while (top > 0)
            {
                int pixel = stack[--top];
                size++;
                // The x bounds checks stop left and right steps from wrapping onto the
                // neighbouring row.
                int x = pixel % width, y = pixel / width;
                if (x > 0) Visit(pixel - 1);
                if (x < width - 1) Visit(pixel + 1);
                if (y > 0) Visit(pixel - width);
                if (y < height - 1) Visit(pixel + width);
            }
            if (isWater)
            {
                waterPixels += size;
                waterRegions++;
            }
            // Speckles count land and water regions alike.
            if (size <= speckleLimit)
            {
                speckleRegions++;
                specklePixels += size;
            }
        }
        // Total is positive here, so the fraction is always defined.
        return new((double)waterPixels / total, waterRegions, speckleRegions,
            specklePixels, total);
    }
}
