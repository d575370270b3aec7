using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// The baker's linear float colour, 0..1 a channel while it paints (sums may pass 1 until
    /// Clamped). The Galaxy and Hud Rgb types hold doubles and no arithmetic, so they do not serve.
    /// </summary>
    public readonly record struct Rgb(float R, float G, float B)
    {
        public static readonly Rgb White = new(1f, 1f, 1f);

        /// <summary>A colour from 0..255 channel bytes, as the palette tables write them.</summary>
        public Rgb(int r, int g, int b) : this(r / 255f, g / 255f, b / 255f) { }

        /// <summary>The colour a 0xAARRGGBB value names; alpha is ignored.</summary>
        public static Rgb FromArgb(uint argb)
            => new((int)((argb >> 16) & 0xFF), (int)((argb >> 8) & 0xFF), (int)(argb & 0xFF));

        /// <summary>Rec. 601 luma.</summary>
        public float Luma => 0.299f * R + 0.587f * G + 0.114f * B;

        /// <summary>The spread between the largest and smallest channel.</summary>
        public float Chroma => MathF.Max(R, MathF.Max(G, B)) - MathF.Min(R, MathF.Min(G, B));

        public static Rgb Mix(Rgb a, Rgb b, float t)
            => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

        public Rgb Lerp(Rgb to, float t) => Mix(this, to, t);

        /// <summary>Moved t of the way to white.</summary>
        public Rgb Lighter(float t) => Mix(this, White, t);

        /// <summary>Moved t of the way to black.</summary>
        public Rgb Darker(float t) => this * (1f - t);

        /// <summary>Saturation scaled by k about the colour's luma.</summary>
        public Rgb Saturated(float k)
        {
            float l = Luma;
            return new(l + (R - l) * k, l + (G - l) * k, l + (B - l) * k);
        }

        public Rgb Clamped() => new(Math.Clamp(R, 0f, 1f), Math.Clamp(G, 0f, 1f), Math.Clamp(B, 0f, 1f));

        public static Rgb operator +(Rgb a, Rgb b) => new(a.R + b.R, a.G + b.G, a.B + b.B);
        public static Rgb operator -(Rgb a, Rgb b) => new(a.R - b.R, a.G - b.G, a.B - b.B);
        public static Rgb operator *(Rgb a, Rgb b) => new(a.R * b.R, a.G * b.G, a.B * b.B);
        public static Rgb operator *(Rgb a, float k) => new(a.R * k, a.G * k, a.B * k);
        public static Rgb operator *(float k, Rgb a) => new(a.R * k, a.G * k, a.B * k);
        public static Rgb operator /(Rgb a, float k) => new(a.R / k, a.G / k, a.B / k);
    }
}
