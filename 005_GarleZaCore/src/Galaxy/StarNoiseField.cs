namespace GarleZa.Core.Galaxy;

using System;

/// <summary>
/// A star's surface brightness as a repeating picture: fine cells scattered on a tiling grid, each
/// overlapping a little, with a wide soft wash beside them. Painted once and shared.
/// </summary>
/// <exemption name="no-detached-state">
/// <para>Pure render stimulus, never sim identity.</para>
/// <para><b>Trigger:</b> byte-identical on every machine; re-deriving from source is always correct.</para>
/// </exemption>
public sealed class StarNoiseField
{
  /// <summary>
  /// The texture is Size by Size texels at 4 bytes each, so 256 gives 262,144 bytes.
  /// </summary>
  public const int Size = 256;

  /// <summary>
  /// Cells per tile edge: 8 gives an 8 by 8 grid of 64 seeds per channel, and the wobble's lattice
  /// periods are set to match so the tile still wraps.
  /// </summary>
  public const int CellsPerTile = 8;

  private const int SmoothLattice = 8;

  private const uint Seed = 1_592_612_673;

  /// <summary>
  /// Lazy paints the field on the first Default read and never again; its default mode lets only
  /// one thread run the constructor.
  /// </summary>
  private static readonly Lazy<StarNoiseField> Shared = new(() => new StarNoiseField());

  public static StarNoiseField Default => Shared.Value;

  /// <summary>Size * Size RGBA bytes, 0 = dark, 255 = bright. Red, green and blue are three independent cell patterns, alpha is the low wash.</summary>
  public byte[] Rgba { get; }

  private StarNoiseField()
  {
    Rgba = new byte[Size * Size * 4];
    // Channel c seeds with phase c + 1, so FeaturePoints salts are 2 and 3, 4 and 5, then 6 and 7,
    // and the three patterns never share a hash.
    var seeds = new double[3][];
    for (int channel = 0; channel < 3; channel++)
      seeds[channel] = FeaturePoints(CellsPerTile, (uint)channel + 1);

    for (int py = 0; py < Size; py++)
      for (int px = 0; px < Size; px++)
      {
        // Sampled at texel centres: px 0 gives u = 0.5 / 256.
        double u = (px + 0.5) / Size;
        double v = (py + 0.5) / Size;
        int at = (py * Size + px) * 4;
        for (int channel = 0; channel < 3; channel++)
          Rgba[at + channel] = ToByte(Cells(seeds[channel], u, v, (uint)channel));
        Rgba[at + 3] = ToByte(Smooth(u, v));
      }

    // Stretching needs each channel's extremes, so it runs only after every texel is painted.
    Normalise();
  }

  /// <summary>Brightness in [0,1] for each channel, sampled bilinearly and wrapping across both axes.</summary>
  public (double Glow, double Smooth, double Spot, double Named) Sample(double u, double v)
  {
    // Texel centres sit at half-integers, so the four texels feathering the point are the ones below and
    // to either side of it.
    double x = (u - Math.Floor(u)) * Size - 0.5;
    double y = (v - Math.Floor(v)) * Size - 0.5;
    // Floor rather than truncation, because x is -0.5 at u = 0. There x0 is -1 and f is 0.5, so
    // texels 255 and 0 blend equally.
    int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
    double f = x - x0, g = y - y0;

    double glow = 0, smooth = 0, spot = 0, named = 0;
    for (int row = 0; row < 2; row++)
      for (int col = 0; col < 2; col++)
      {
        // The four weights always sum to 1, so each result stays within the bytes' 0 to 255 before
        // scaling.
        double w = (col == 0 ? 1 - f : f) * (row == 0 ? 1 - g : g);
        int at = (Wrap(y0 + row) * Size + Wrap(x0 + col)) * 4;
        glow += w * Rgba[at];
        smooth += w * Rgba[at + 1];
        spot += w * Rgba[at + 2];
        named += w * Rgba[at + 3];
      }

    const double Inv = 1.0 / 255.0;
    return (glow * Inv, smooth * Inv, spot * Inv, named * Inv);
  }

  /// <summary>
  /// Negative indices wrap too: -1 gives 255.
  /// </summary>
  private static int Wrap(int i) => ((i % Size) + Size) % Size;

  /// <summary>
  /// One seed per cell of a tiling grid, jittered within its cell, so the blobs sit like an uneven
  /// mark rather than a geometric one.
  /// </summary>
  private static double[] FeaturePoints(int cells, uint phase)
  {
    // Kept 0.12 of a cell clear of each edge.
    var points = new double[cells * cells * 2];
    for (int cy = 0; cy < cells; cy++)
      for (int cx = 0; cx < cells; cx++)
      {
        // Two doubles per cell, x then y, row by row.
        int i = (cy * cells + cx) * 2;
        points[i] = (cx + 0.12 + 0.76 * Hash01(cx, cy, phase * 2)) / cells;
        points[i + 1] = (cy + 0.12 + 0.76 * Hash01(cx, cy, (phase * 2) + 1)) / cells;
      }
    return points;
  }

  /// <summary>
  /// One channel of the cells: each cell a soft peak with its own radius and amplitude, dimmed where
  /// it meets its neighbours, the whole thing wobbled so nothing sits on the grid, and some cells'
  /// cores cut back.
  /// </summary>
  private static double Cells(double[] points, double u, double v, uint phase)
  {
    const int cells = CellsPerTile;
    // Up to 0.3 of a cell per unit of noise. Both passes use lattice periods of cells and cells *
    // 2, so the wobble tiles with the texture.
    double wobbleU = 0.30 / cells, wobbleV = 0.30 / cells;
    // Two passes: a coarse one so neighbours are not coherent, a fine one so the outlines are not round.
    double x = u + wobbleU * (Gradient(u * cells, v * cells, cells, 40 + phase)
                              + 0.5 * Gradient(u * cells * 2, v * cells * 2, cells * 2, 50 + phase));
    double y = v + wobbleV * (Gradient(u * cells, v * cells, cells, 60 + phase)
                              + 0.5 * Gradient(u * cells * 2, v * cells * 2, cells * 2, 70 + phase));
    // The wobbled point can sit just outside [0,1), so x0 may be -1 or 8; the wrap below takes
    // care of that.
    int x0 = (int)Math.Floor(x * cells), y0 = (int)Math.Floor(y * cells);

    double best = double.MaxValue, second = double.MaxValue;
    int bestCell = 0;
    for (int dy = -1; dy <= 1; dy++)
      for (int dx = -1; dx <= 1; dx++)
      {
        // Wrap before hashing, but measure across the cell as drawn — negative coordinates and ones
        // past the end go with the neighbour they actually lie in.
        int rawX = x0 + dx, rawY = y0 + dy;
        int cx = ((rawX % cells) + cells) % cells;
        int cy = ((rawY % cells) + cells) % cells;

        int at = (cy * cells + cx) * 2;
        // rawX - cx is a whole multiple of cells, so this moves the seed by whole tiles. rawX -1
        // uses cell 7's seed, one tile to the left.
        double px = points[at] + (double)(rawX - cx) / cells;
        double py = points[at + 1] + (double)(rawY - cy) / cells;
        // Distances are in cell widths.
        double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y)) * cells;

        if (d < best)
        {
          second = best;
          best = d;
          bestCell = cy * cells + cx;
        }
        else if (d < second)
          second = d;
      }

    // Which cell this is, not how far from one.
    double amplitude = 0.55 + 0.45 * Hash01(bestCell, (int)phase, 77);
    // Amplitude lies in [0.55, 1]. This value lies in [1.4, 2.8], and a larger one narrows the
    // peak.
    double radius = 1.4 + 1.4 * Hash01(bestCell, (int)phase, 83);
    double core = Math.Exp(-best * best * radius);
    // Close to where the next cell begins, the brightness drops.
    double reach = Math.Clamp((second - best) / 0.35, 0, 1);
    // Smoothstep: brightness is 0.6 where two cells are equally near and 1.0 once the gap reaches
    // 0.35 of a cell.
    double bright = 0.6 + 0.4 * reach * reach * (3 - 2 * reach);

    // Some cells have their core cut back.
    if (Hash01(bestCell, (int)phase, 91) < 0.12)
      core *= 1 - 0.5 * Math.Exp(-best * best / 0.05);
    // Before stretching, the range is about 0.6 × 0.25 × 0.55 = 0.0825 up to 1.
    return bright * (0.25 + 0.75 * core) * amplitude;
  }

  /// <summary>Low-frequency fBm around [0,1]: five octaves of the same gradient noise, doubling as they go out.</summary>
  private static double Smooth(double u, double v)
  {
    double sum = 0, total = 0, amplitude = 0.5;
    int period = SmoothLattice;
    // Periods 8 to 128 all wrap within the tile. Amplitudes 0.5 to 0.03125 total 0.96875, and the
    // division below undoes that.
    for (int octave = 0; octave < 5; octave++)
    {
      sum += amplitude * Gradient(u * period, v * period, period, (uint)(10 + octave));
      total += amplitude;
      amplitude *= 0.5;
      period *= 2;
    }
    // Maps [-1,1] to [0,1].
    return 0.5 + 0.5 * sum / total;
  }

  /// <summary>Gradient noise over an integer lattice that wraps at <paramref name="period"/> cells.</summary>
  private static double Gradient(double x, double y, int period, uint salt)
  {
    double Dot(int ix, int iy, double dx, double dy)
    {
      // Wrap the lattice point itself, so the corner beyond the last cell is the first cell's corner.
      var angle = Hash01((ix % period + period) % period, (iy % period + period) % period, salt) * 2 * Math.PI;
      return Math.Cos(angle) * dx + Math.Sin(angle) * dy;
    }

    int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
    double fx = x - ix, fy = y - iy;

    // Quintic fade 6t⁵ − 15t⁴ + 10t³: flat at both ends, so no creases show at lattice lines.
    double u = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
    double v = fy * fy * fy * (fy * (fy * 6 - 15) + 10);

    double n00 = Dot(ix, iy, fx, fy);
    double n10 = Dot(ix + 1, iy, fx - 1, fy);
    double n01 = Dot(ix, iy + 1, fx, fy - 1);
    double n11 = Dot(ix + 1, iy + 1, fx - 1, fy - 1);

    double nx0 = n00 + (n10 - n00) * u;
    double nx1 = n01 + (n11 - n01) * u;
    // Scaled by about √2 toward [-1,1].
    return (nx0 + (nx1 - nx0) * v) * 1.41;
  }

  /// <summary>A uniform-looking value in [0,1] from a lattice point and a salt.</summary>
  private static double Hash01(int x, int y, uint salt)
  {
    // The multiplies and salt + Seed are meant to wrap. Unchecked keeps that true even in a
    // checked build.
    unchecked
    {
      int h = (x * unchecked((int)0x8DA6B343)) ^ (y * unchecked((int)0xD8163841)) ^ (((int)salt + (int)Seed) * unchecked((int)0xCB1AB31F));
      h = (h ^ ((int)((uint)h >> 15))) * 0x2C1B3C6D;
      h = (h ^ ((int)((uint)h >> 12))) * 0x297A2D39;
      h = h ^ ((int)((uint)h >> 15));
      // Dividing by 2³² − 1 makes the largest hash exactly 1.0.
      return (uint)h / 4294967295.0;
    }
  }

  /// <summary>
  /// Math.Round rounds halves to even: 127.5 becomes 128.
  /// </summary>
  private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value * 255), 0, 255);

  /// <summary>
  /// Stretches each channel to its own full range.
  /// </summary>
  private void Normalise()
  {
    for (int channel = 0; channel < 4; channel++)
    {
      int lowest = 255, highest = 0;
      for (int i = channel; i < Rgba.Length; i += 4)
      {
        if (Rgba[i] < lowest) lowest = Rgba[i];
        if (Rgba[i] > highest) highest = Rgba[i];
      }
      // A flat channel is left as it is, which also avoids dividing by zero.
      if (highest <= lowest) continue;
      for (int i = channel; i < Rgba.Length; i += 4)
        Rgba[i] = (byte)Math.Round((Rgba[i] - lowest) * 255.0 / (highest - lowest));
    }
  }
}
