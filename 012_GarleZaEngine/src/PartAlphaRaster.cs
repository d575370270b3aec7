/*
 * Builds Godot Bitmaps from per-pixel opacity bits by writing them into the alpha byte of an LA8
 * image and thresholding it. Inverse resamples an existing Bitmap to a new size with its bits
 * flipped. Source reads a pixel's alpha, either from raw bytes for LA8 and RGBA8 images or through
 * GetPixel for other formats.
 */
using Godot;

namespace GarleZa.Engine;

/// <summary>A per-pixel opacity raster encoded through an LA8 Image whose
/// alpha byte carries each pixel's bit.</summary>
internal sealed class PartAlphaRaster
{
	private readonly byte[] _pixels;
	internal int Width { get; }
	internal int Height { get; }
	/// <summary>
	/// Two bytes per pixel (luminance, alpha); luminance stays 0 and only the alpha byte is set.
	/// </summary>
	internal PartAlphaRaster(int width, int height) { Width = width; Height = height; _pixels = new byte[checked(width * height * 2)]; }
	/// <summary>
	/// Alpha sits at the odd offset: pixel (1,0) in a 4-wide raster writes byte 3.
	/// </summary>
	internal void SetBit(int x, int y, bool opaque) => _pixels[(y * Width + x) * 2 + 1] = opaque ? byte.MaxValue : (byte)0;
	internal Bitmap ToBitmap()
	{
		using Image encoded = Image.CreateFromData(Width, Height, false, Image.Format.La8, _pixels);
		var bitmap = new Bitmap();
		// Alpha is only ever 0 or 255, so the 0.1 threshold maps bits back exactly.
		bitmap.CreateFromImageAlpha(encoded, threshold: 0.1f);
		return bitmap;
	}
	/// <summary>
	/// Nearest-neighbour resampling from pixel centres: with 4 source columns and 8 target columns,
	/// x=3 samples (3.5·4/8)=1.75, so column 1. Min clamps the last row and column.
	/// </summary>
	internal static Bitmap Inverse(Bitmap source, int width, int height)
	{
		using Image? gate = source.ConvertToImage();
		// Godot converts a Bitmap to an L8 image, one byte per pixel, with 0 for false bits. The
		// index assumes that layout, and a zero byte becomes an opaque bit.
		byte[] pixels = gate.GetData();
		int gateWidth = gate.GetWidth(), gateHeight = gate.GetHeight();
		var raster = new PartAlphaRaster(width, height);
		for (int y = 0; y < height; y++)
		{
			int sy = Math.Min(gateHeight - 1, (int)((y + 0.5) * gateHeight / height));
			for (int x = 0; x < width; x++)
			{
				int sx = Math.Min(gateWidth - 1, (int)((x + 0.5) * gateWidth / width));
				raster.SetBit(x, y, pixels[sy * gateWidth + sx] == 0);
			}
		}
		return raster.ToBitmap();
	}
	/// <summary>Reads pixel alpha from an image, straight from its bytes for
	/// LA8 and RGBA8 and through GetPixel otherwise.</summary>
	internal readonly struct Source
	{
		private readonly Image _image;
		private readonly byte[]? _pixels;
		private readonly int _stride;
		internal int Width { get; }
		internal int Height { get; }
		internal Source(Image image)
		{
			_image = image;
			Width = image.GetWidth();
			Height = image.GetHeight();
			// A stride of 0 marks a format without direct byte access, which then reads through
			// GetPixel.
			_stride = image.GetFormat() switch { Image.Format.La8 => 2, Image.Format.Rgba8 => 4, _ => 0 };
			_pixels = _stride == 0 ? null : image.GetData();
		}
		internal bool IsOpaque(int x, int y, float threshold) => _pixels is null
			? _image.GetPixel(x, y).A >= threshold
			: _pixels[((y * Width + x + 1) * _stride) - 1] / 255f >= threshold;
	}
}
