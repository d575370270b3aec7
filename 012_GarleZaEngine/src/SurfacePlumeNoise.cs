using System;
using System.Threading.Tasks;
using Godot;

namespace GarleZa.Engine;

/// <summary>A small noise texture the plume shader samples to break its surface into bands. One channel per
/// scale so the grain, the clods and the rolls each get their own threshold, and tileable so the host can map
/// every plume onto the same texture regardless of how big its square ended up.</summary>
internal static class SurfacePlumeNoise
{
	/// <summary>
	/// A power of two, so every mip halves evenly down to 1×1. The lattice periods (16 to 64, 8 to
	/// 32, 4 to 16) all divide it, so each channel tiles.
	/// </summary>
	internal const int Size = 128;
	private static ImageTexture _texture;

	private static System.Threading.Tasks.Task<byte[]> _bytes;

	/// <summary>Starts building the texture data in the background.</summary>
	public static void Prewarm() { _bytes ??= Task.Run(BuildBytes); }

	public static Texture2D Texture
	{
		get
		{
			// Blocks on the background build if it hasn't finished.
			if (_texture != null) return _texture;
			Prewarm();
			// Made on the caller's thread: an ImageTexture holds a GPU resource.
			_texture = ImageTexture.CreateFromImage(Image.CreateFromData(
				Size, Size, true, Image.Format.Rgba8, _bytes.Result));
			return _texture;
		}
	}

	/// <summary>RGBA8 data with a full mip chain, one fbm per colour channel.</summary>
	private static byte[] BuildBytes()
	{
		int[] clumps = Fbm(16, 0x51A3u);
		int[] spots = Fbm(8, 0x7C21u);
		int[] fields = Fbm(4, 0x3E97u);

		int bytes = 0;
		// Full chain for 128²: 4 × (16384 + 4096 + … + 1) = 87380 bytes.
		for (int level = Size; level >= 1; level /= 2) bytes += level * level * 4;
		var data = new byte[bytes];
		for (int i = 0; i < Size * Size; i++)
		{
			data[i * 4] = (byte)clumps[i];
			data[i * 4 + 1] = (byte)spots[i];
			data[i * 4 + 2] = (byte)fields[i];
			data[i * 4 + 3] = 255;
		}

		// Box downsample: every mip is the channel averaged over the texels it covers, so the three bands keep
		// the period and contrast they have at full size instead of dissolving into a flat field at distance.
		int prev = 0;
		int off = Size * Size * 4;
		for (int level = Size / 2; level >= 1; level /= 2)
		{
			int prevW = level * 2;
			for (int y = 0; y < level; y++)
				for (int x = 0; x < level; x++)
					for (int c = 0; c < 4; c++)
					{
						// Top-left texel of the 2×2 block in the previous level.
						int idx = prev + ((2 * y) * prevW + 2 * x) * 4 + c;
						int sum = data[idx] + data[idx + 4] + data[idx + prevW * 4] + data[idx + prevW * 4 + 4];
						// The +2 rounds the average to nearest.
						data[off + (y * level + x) * 4 + c] = (byte)((sum + 2) / 4);
					}
			prev = off;
			off += level * level * 4;
		}
		return data;
	}

	/// <summary>Tileable three-octave fbm, normalised over its own range to 0.15..0.85 of 255. The lattice
	/// values are blended with a quintic fade, which gives the `smoothstep` thresholds in the shaders their
	/// soft edges; random per-texel values would give one-pixel steps.</summary>
	private static int[] Fbm(int period, uint seed)
	{
		var sum = new double[Size * Size];
		double amplitude = 1.0;
		for (int octave = 0; octave < 3; octave++)
		{
			var lattice = new double[period * period];
			uint state = seed + (uint)octave * 0x9E3779B9u;
			for (int n = 0; n < lattice.Length; n++)
			{
				state ^= state << 13;
				state ^= state >> 17;
				state ^= state << 5;
				// Top 24 bits taken as 0..1.
				lattice[n] = (state & 0xFFFFFFu) / 16777215.0;
			}

			double cell = (double)Size / period;
			for (int y = 0; y < Size; y++)
			{
				double fy = y / cell;
				// Indices wrap at the period, so the last cell blends into the first and the
				// texture tiles.
				int y0 = (int)fy % period;
				int y1 = (y0 + 1) % period;
				double ty = Quintic(fy - Math.Floor(fy));
				for (int x = 0; x < Size; x++)
				{
					double fx = x / cell;
					int x0 = (int)fx % period;
					int x1 = (x0 + 1) % period;
					double tx = Quintic(fx - Math.Floor(fx));
					double top = lattice[y0 * period + x0] + (lattice[y0 * period + x1] - lattice[y0 * period + x0]) * tx;
					double bottom = lattice[y1 * period + x0] + (lattice[y1 * period + x1] - lattice[y1 * period + x0]) * tx;
					sum[y * Size + x] += amplitude * (top + (bottom - top) * ty);
				}
			}

			period *= 2;
			amplitude *= 0.5;
		}

		double min = double.MaxValue, max = double.MinValue;
		foreach (double v in sum)
		{
			min = Math.Min(min, v);
			max = Math.Max(max, v);
		}
		var result = new int[sum.Length];
		// The floor avoids a divide by zero on a flat field.
		double range = Math.Max(max - min, 1e-9);
		for (int i = 0; i < sum.Length; i++)
			result[i] = (int)Math.Round(255.0 * (0.15 + 0.7 * (sum[i] - min) / range));
		return result;
	}

	/// <summary>
	/// 6t⁵ - 15t⁴ + 10t³ has zero first and second derivatives at both ends, so cell borders show
	/// no crease.
	/// </summary>
	private static double Quintic(double t) { return t * t * t * (t * (t * 6.0 - 15.0) + 10.0); }
}
