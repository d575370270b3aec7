using System.Threading;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The galaxy light of one sprite, baked into a wash map: the sprite's colour at
/// low resolution, laid in world space, so the surfaces the sprite sits over can
/// receive it as light. Each texel holds the colour of its world position; the
/// blur smooths colour and alpha together in premultiplied form, and the result
/// is handed back with straight alpha.
/// </summary>
public static class GalaxyWashBaker
{
    /// <summary>
    /// The wash colour and alpha of the smooth part of a galaxy at one world
    /// position: its shade, with the alpha attenuated by the field the sprite
    /// stands on and crossfaded by the resolved share. The bake derives from the
    /// same WashOf, so the two cannot drift apart.
    /// </summary>
    public static (double R, double G, double B, double A) WashAt(
        GalaxyDef galaxy, Vec2D positionLightYears, double lightYearsPerPixel, double pixelScale = 1.0)
        => WashOf(galaxy, GalaxyDensity.LightAt(galaxy, positionLightYears - galaxy.PositionLightYears),
            null, GalaxySpriteBaker.Gain(galaxy), lightYearsPerPixel, pixelScale);

    /// The wash one sample reaches: the shade of the detailed light where one is
    /// given (else the smooth one), its alpha attenuated by the field the sprite
    /// stands on and crossfaded by the resolved share. WashAt reads the smooth
    /// sample; the baker passes the detailed one.
    private static (double R, double G, double B, double A) WashOf(
        GalaxyDef galaxy, GalaxyLight light, GalaxyLight? detailed,
        double gain, double lightYearsPerPixel, double pixelScale)
    {
        // Shade comes from the detailed sample when given, while the field attenuation below
        // always reads the smooth light's total.
        var shade = GalaxySpriteBaker.ShadeLight(detailed ?? light, gain);
        var (r, g, b, a) = shade;
        // Zero and NaN alpha both return all zeros, so the caller sees no wash.
        if (!(a > 0)) return default;

        // The same 0.8 factor weights the sprite light in Bake, so the map's alpha and the summed
        // sprite light stay scaled alike.
        a *= 0.8f;
        var fieldDot = UnresolvedLight.FieldDotLight(
            galaxy.StarDensityPeak * light.Total, lightYearsPerPixel, pixelScale);
        return (r, g, b, (double)UnresolvedLight.WashAlpha((float)a,
            UnresolvedLight.ResolvedShare(a, fieldDot)));
    }

    /// <param name="Rgba">Row-major RGBA8, STRAIGHT alpha (not premultiplied):
    /// wash textures are sampled with bilinear filtering, and premultiplied
    /// content would bleed dark RGB into the coverage edge.</param>
    /// <param name="Sprite">The sprite's own light, summed over the texels the
    /// renderer reads.</param>
    public readonly record struct Pixels(byte[] Rgba, int Width, int Height, SpriteLight Sprite);

    /// <summary>
    /// The sprite's own light: the smooth shade of each texel the renderer reads,
    /// weighted by its alpha, summed per channel.
    /// </summary>
    public readonly record struct SpriteLight(double R, double G, double B);

    /// <summary>Reusable bake buffers, so repeated bakes do not allocate their
    /// large working buffers fresh each time. A caller that holds none still
    /// bakes with fresh buffers.</summary>
    public sealed class Workspace
    {
        // empty, not null: Prepare checks Length before use; priming would
        // allocate up front for a caller that never bakes
        internal float[] Premultiplied = [];
        internal float[] Row = [];
        internal void Prepare(int count, int side)
        {
            // A reused buffer keeps the last bake's values, and Bake leaves skipped texels
            // untouched, so the used span must be zeroed. A fresh array is already zero, and any
            // tail past count is ignored.
            if (Premultiplied.Length < count) Premultiplied = new float[count];
            else Array.Clear(Premultiplied, 0, count);
            // Row needs no clearing: Blur writes every entry before reading it.
            if (Row.Length < side) Row = new float[side];
        }
    }

    /// <summary>A window of texels the renderer will read; the sprite light is
    /// summed over these texels only.</summary>
    /// <param name="X0">The first column inside the window.</param>
    /// <param name="Y0">The first row inside the window.</param>
    /// <param name="X1">One past the last column inside the window.</param>
    /// <param name="Y1">One past the last row inside the window.</param>
    public readonly record struct TexelWindow(int X0, int Y0, int X1, int Y1)
    {
        /// <summary>
        /// Half-open on both axes, so a window (0,0,w,h) covers exactly a w by h map.
        /// </summary>
        public bool Contains(int i, int j) => i >= X0 && i < X1 && j >= Y0 && j < Y1;
    }

    /// <param name="texelLightYears">The world footprint of one wash texel, in
    /// light years.</param>
    /// <param name="focus">The texels the renderer will read: the sprite light
    /// is summed over these. Without one, the whole map counts.</param>
    /// <param name="cancellationToken">Checked before the bake, once per row and
    /// before the blur. Throws OperationCanceledException when fired.</param>
    public static Pixels Bake(GalaxyDef galaxy, Vec2D minLightYears, int width, int height,
        double texelLightYears, double lightYearsPerPixel, double pixelScale = 1.0,
        CancellationToken cancellationToken = default, Workspace? workspace = null,
        TexelWindow? focus = null)
    {
        var zone = focus ?? new TexelWindow(0, 0, width, height);
        cancellationToken.ThrowIfCancellationRequested();
        int count = width * height;
        // The scratch line serves both blur passes, so it is sized for the longer side, four
        // floats per texel.
        workspace?.Prepare(count * 4, Math.Max(width, height) * 4);
        // FLOAT, not double: four planes per texel, half the working set
        var premultiplied = workspace?.Premultiplied
            ?? new float[count * 4]; // the map being written
        double gain = GalaxySpriteBaker.Gain(galaxy);
        var detail = GalaxyDetail.PictureOf(galaxy);
        var position = galaxy.PositionLightYears;
        // One texel of slack keeps texels whose centres lie just outside the radius. For a radius
        // of 1000 ly and 50 ly texels, centres within 1050 ly are sampled.
        double washReach = galaxy.RadiusLightYears + texelLightYears;
        double spriteR = 0, spriteG = 0, spriteB = 0;
        for (int j = 0; j < height; j++)
        {
            // once a row, so a cancel lands during the bake, not only before it
            cancellationToken.ThrowIfCancellationRequested();
            double y = minLightYears.Y + (j + 0.5) * texelLightYears;
            for (int i = 0; i < width; i++)
            {
                double x = minLightYears.X + (i + 0.5) * texelLightYears;
                var offset = new Vec2D(x - position.X, y - position.Y);
                // Comparing squares avoids a square root. Skipped texels stay zero, and they add
                // nothing to the sprite light even inside the window.
                if (offset.LengthSquared >= washReach * washReach) continue; // beyond the field
                var light = GalaxyDensity.LightAt(galaxy, offset);
                // The sprite light sums the smooth shade, never the detailed one the map stores.
                if (zone.Contains(i, j))
                {
                    // the smooth shade, weighted by its alpha, summed over the read zone
                    var (shadeR, shadeG, shadeB, shadeA) = GalaxySpriteBaker.ShadeLight(light, gain);
                    double weight = 0.8f * shadeA;
                    spriteR += weight * shadeR;
                    spriteG += weight * shadeG;
                    spriteB += weight * shadeB;
                }
                // the map itself carries the detailed per-texel light
                var (r, g, b, a) = WashOf(galaxy, light,
                    GalaxyDetail.At(detail, offset, texelLightYears), gain,
                    lightYearsPerPixel, pixelScale);
                // Zero-alpha texels stay at the zero the buffer already holds.
                if (!(a > 0)) continue;
                int idx = (j * width + i) * 4; // r g b then a means premultiplied
                premultiplied[idx] = (float)(r * a);
                premultiplied[idx + 1] = (float)(g * a);
                premultiplied[idx + 2] = (float)(b * a);
                premultiplied[idx + 3] = (float)a;
            }
        }

        // Checked once more here because the blur runs to the end once started.
        cancellationToken.ThrowIfCancellationRequested();
        var row = workspace?.Row ?? new float[Math.Max(width, height) * 4];
        // In premultiplied form an empty texel carries no colour weight, so blurring does not drag
        // black into the rim.
        Blur(premultiplied, width, height, row);
        // The returned bytes are always freshly allocated, never workspace memory, because the
        // caller keeps them.
        var rgba = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            int idx = i * 4;
            float alpha = premultiplied[idx + 3];
            // Near-zero alpha would amplify rounding noise when dividing, so such texels stay
            // all-zero bytes.
            if (alpha > 1e-6f)
            {
                rgba[idx] = ToByte(premultiplied[idx] / alpha);
                rgba[idx + 1] = ToByte(premultiplied[idx + 1] / alpha);
                rgba[idx + 2] = ToByte(premultiplied[idx + 2] / alpha);
                rgba[idx + 3] = ToByte(alpha);
            }
        }
        return new Pixels(rgba, width, height,
            new SpriteLight(spriteR, spriteG, spriteB));
    }

    /// <summary>
    /// Separable 1-2-1 binomial blur, one pass per axis, in place over
    /// premultiplied channels with a one-line scratch buffer. A texel outside the
    /// map clamps to its own edge.
    /// </summary>
    private static void Blur(float[] values, int width, int height, float[] row)
    {
        for (int j = 0; j < height; j++)
        {
            int baseRow = j * width * 4;
            for (int i = 0; i < width; i++)
            {
                // At an edge the clamped neighbour is the texel itself, giving 0.75 and 0.25, and
                // the weights still sum to 1. A lone texel of 1 spreads to 0.25, 0.5, 0.25.
                int left = baseRow + Math.Max(i - 1, 0) * 4, right = baseRow + Math.Min(i + 1, width - 1) * 4, centre = baseRow + i * 4;
                for (int c = 0; c < 4; c++) row[i * 4 + c] = 0.25f * (values[left + c] + values[right + c]) + 0.5f * values[centre + c];
            }
            // The row is copied back only after it is complete, so no texel reads an already
            // blurred neighbour.
            Array.Copy(row, 0, values, baseRow, width * 4);
        }
        // Columns are blurred one at a time through the same scratch line, holding height texels.
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                int centre = (j * width + i) * 4;
                int up = (Math.Max(j - 1, 0) * width + i) * 4, down = (Math.Min(j + 1, height - 1) * width + i) * 4;
                for (int c = 0; c < 4; c++) row[j * 4 + c] = 0.25f * (values[up + c] + values[down + c]) + 0.5f * values[centre + c];
            }
            for (int j = 0; j < height; j++)
            {
                int dst = (j * width + i) * 4;
                for (int c = 0; c < 4; c++) values[dst + c] = row[j * 4 + c];
            }
        }
    }

    /// <summary>
    /// Clamping keeps the value in byte range, and adding 0.5 rounds to nearest: 0.5 maps to 128.
    /// </summary>
    private static byte ToByte(double value)
        => (byte)(Math.Clamp(value, 0, 1) * 255 + 0.5);
}
