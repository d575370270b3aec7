/*
 * Packs an airstream depth map into a four-channel strip for each lane in Pixels, then softens it
 * with three box blurs that approximate a Gaussian at least twice the surface pixel wide.
 * DepthOrigin and DepthScale record how metres map to the depth channel, and _scratch serves only
 * as ping-pong storage.
 */
using System;

namespace GarleZa.Core.Sim;

// Smoothed radial depth profile of the hull. Per sample: normalized depth,
// depth squared, facing (floored at 0.2) and occupancy.
public sealed class EntryGlowProfile
{
    private const int Channels = 4;
    private const double MinimumFilterMetres = .16;
    private const double EmptyDepthMarginMetres = 4;

    public double DepthOrigin { get; private set; }
    public double DepthScale { get; private set; } = 1;
    public readonly float[] Pixels =
        new float[AirstreamDepthMap.Lanes * Channels];
    private readonly float[] _scratch =
        new float[AirstreamDepthMap.Lanes * Channels];

    public void Build(AirstreamDepthMap depth, double surfacePixelMetres)
    {
        if (depth.IsEmpty)
        {
            Array.Clear(Pixels);
            DepthOrigin = 0;
            DepthScale = 1;
            return;
        }

        // The origin sits 4 m before the nearest front, and the scale is at least 1 m. For
        // example, AlongMin 10 and AlongMax 20 give origin 6 and scale 14, so a front at 13 maps
        // to 0.5. Lanes with a negative owner get depth 0, facing 0.2 and occupancy 0.
        DepthOrigin = depth.AlongMin - EmptyDepthMarginMetres;
        DepthScale = Math.Max(depth.AlongMax - DepthOrigin, 1d);
        for (int index = 0; index < AirstreamDepthMap.Lanes; index++)
        {
            bool occupied = depth.Owner[index] >= 0;
            double value = occupied
                ? (depth.Front[index] - DepthOrigin) / DepthScale
                : 0;
            _scratch[index * Channels] = (float)value;
            _scratch[index * Channels + 1] = (float)(value * value);
            _scratch[index * Channels + 2] = occupied
                ? Math.Min(Math.Abs(depth.Facing[index]) + .2f, 1)
                : .2f;
            _scratch[index * Channels + 3] = occupied ? 1 : 0;
        }

        double requiredMetres = Math.Max(
            MinimumFilterMetres, surfacePixelMetres * 2);
        double sigma = requiredMetres / depth.LaneWidth;
        // Three passes of radius r give a variance of r(r+1), so r solves r² + r = sigma². Sigma 2
        // gives about 1.56, which rounds to 2, and the result is held within 1 to Lanes-1.
        int radius = (int)Math.Clamp(
            Math.Round((Math.Sqrt(1 + 4 * sigma * sigma) - 1) * .5),
            1.0, AirstreamDepthMap.Lanes - 1.0);
        // The passes alternate buffers so that the third one lands in Pixels.
        Blur(_scratch, Pixels, radius);
        Blur(Pixels, _scratch, radius);
        Blur(_scratch, Pixels, radius);
    }

    // Running-sum box blur with clamped edges.
    private static void Blur(float[] source, float[] target, int radius)
    {
        int last = AirstreamDepthMap.Lanes - 1;
        int window = 2 * radius + 1;
        for (int channel = 0; channel < Channels; channel++)
        {
            // The first window counts the edge sample radius+1 times, matching the clamp. Each
            // step then adds the entering sample and drops the leaving one, and the sum is divided
            // by the full window width.
            double sum = source[channel] * (radius + 1);
            for (int offset = 1; offset <= radius; offset++)
            {
                sum += source[offset * Channels + channel];
            }

            for (int index = 0; index <= last; index++)
            {
                target[index * Channels + channel] = (float)(sum / window);
                sum += source[Math.Min(index + radius + 1, last) * Channels +
                    channel] - source[Math.Max(index - radius, 0) *
                        Channels + channel];
            }
        }
    }
}
