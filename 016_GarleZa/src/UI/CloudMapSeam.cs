namespace GarleZa.UI;

/// <summary>How well a cloud map's left and right edges meet where it wraps around the planet.</summary>
/// <param name="EdgeStep">Mean per-channel difference (0..255) between the first and last columns.</param>
/// <param name="Visible">Whether that step stands out from the map's own column-to-column steps.</param>
public sealed record CloudMapSeamReport(double EdgeStep, bool Visible);

/// <summary>The wrap seam of an equirectangular cloud map held as RGBA8 pixels: checking it and blending it away.</summary>
public static class CloudMapSeam
{
    /// <summary>A step below this (per channel, 0..255) never reads as a line.</summary>
    public const double MinVisibleStep = 6;

    /// <summary>The seam's step, judged against the steps between the columns beside each edge.</summary>
    public static CloudMapSeamReport Check(byte[] rgba, int width, int height)
    {
        if (width < 3 || height < 1 || rgba.Length < width * height * 4) return new CloudMapSeamReport(0, false);
        double edge = ColumnStep(rgba, width, height, 0, width - 1);
        double beside = (ColumnStep(rgba, width, height, 0, 1) + ColumnStep(rgba, width, height, width - 2, width - 1)) / 2;
        return new CloudMapSeamReport(edge, edge > Math.Max(MinVisibleStep, 2 * beside));
    }

    /// <summary>A copy whose edges both move to their mean, the shift fading to nothing across a band of
    /// 1/32 of the width on each side, so the wrap has no line and the detail stays.</summary>
    public static byte[] MakeSeamless(byte[] rgba, int width, int height)
    {
        var result = (byte[])rgba.Clone();
        if (width < 2 || rgba.Length < width * height * 4) return result;
        int band = Math.Clamp(width / 32, 1, width / 2);
        for (int y = 0; y < height; y++)
        {
            int row = y * width * 4;
            for (int c = 0; c < 4; c++)
            {
                int left = rgba[row + c], right = rgba[row + (width - 1) * 4 + c];
                double mean = (left + right) / 2.0;
                for (int d = 0; d < band; d++)
                {
                    double fade = 1.0 - (double)d / band;
                    int l = row + d * 4 + c, r = row + (width - 1 - d) * 4 + c;
                    result[l] = (byte)Math.Clamp(Math.Round(rgba[l] + (mean - left) * fade), 0, 255);
                    result[r] = (byte)Math.Clamp(Math.Round(rgba[r] + (mean - right) * fade), 0, 255);
                }
            }
        }
        return result;
    }

    /// <summary>Mean absolute per-channel difference between two columns.</summary>
    private static double ColumnStep(byte[] rgba, int width, int height, int a, int b)
    {
        long sum = 0;
        for (int y = 0; y < height; y++)
            for (int c = 0; c < 4; c++)
                sum += Math.Abs(rgba[(y * width + a) * 4 + c] - rgba[(y * width + b) * 4 + c]);
        return sum / (height * 4.0);
    }
}
