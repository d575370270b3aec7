using System;

namespace GarleZa.UI;

/// <summary>
/// Faces a rendered picture the way a card's cut does — dims its curled band by the card's three
/// stock profiles and varnishes it — so the raster the app makes before the card renders, and the
/// one stored in the design, carry the relief the print itself will have.
/// </summary>
/// <remarks>
/// Profiles, as dimming factors: <c>Round</c> is a slightly asymmetric bell measured on a printed
/// card, running across the piece, brightest about a third of the way in and dimmest at the far
/// end; <c>Dome</c> is a bright well up and to the left of the picture's centre, fading with the
/// distance from it down to a floor; <c>Panel</c> is a shallow share of the round bell with a
/// shaded rim along the right and bottom cuts and a lit one along the left and top.
/// <c>Strength</c> blends the modulation out toward flat; the varnish gloss puts a specular bar on
/// the round and panel profiles' light path — weaker on a panel — and spreads a broad patch over a
/// dome's well. This is an approximation of what a real inkjet card shows — the bell is for
/// painting the same baked-into-the-print look onto imported art that a bared card never had, not
/// for simulating light.
/// </remarks>
internal static class PictureShine
{
    /// <summary>At or below this alpha a pixel is transparency, not picture — it neither counts toward
    /// the band's width nor shows a rim or a glare.</summary>
    internal const byte AlphaFloor = 8;

    /// <summary>A panel's profile budget — the photo keeps the rest (65%) of its own light; only
    /// this share of the round bell's dimming and of the glare goes to the panel.</summary>
    private const double PanelProfileShare = 0.35;

    /// <summary>A panel's rim width, as a fraction of the picture's shorter side (at least one
    /// pixel).</summary>
    private const double PanelRimFraction = 0.06;

    /// <summary>The panel rim's deepest light — what the left and top rim add to the profile right
    /// at the cut.</summary>
    private const double PanelRimLight = 0.3;

    /// <summary>The panel rim's deepest shade — the share of the profile the right and bottom rim
    /// take away right at the cut.</summary>
    private const double PanelRimShade = 0.32;

    /// <summary>A dome's light well, as fractions of the picture's half-width and half-height from
    /// its centre, toward the left and toward the top — read as one top-left source.</summary>
    private const double DomeHighlightX = -0.35;
    private const double DomeHighlightY = -0.4;

    /// <summary>A dome's profile: its brightest factor at the well, what the light costs with the
    /// squared distance from it, and the floor where the profile holds (the cap's far corner). The
    /// factors run <b>above 1</b> near the well: the profile is a recipe the app bakes into the
    /// raster before the print layer is cut.</summary>
    private const double DomePeak = 1.06;
    private const double DomeFalloff = 0.42;
    private const double DomeFloor = 0.45;

    /// <summary>The lacquer bar, in band fractions — its centre and width along the round and panel
    /// profiles' light path, and a dome's broader patch; <see cref="GlossGain"/> is the brightening
    /// a full varnish puts at the bar's peak.</summary>
    private const double GlossCentre = 0.375;
    private const double GlossWidth = 0.115;
    internal const double GlossGain = 0.6;
    private const double DomeGlossWidth = 0.38;

    /// <summary>The round profile's dimming factors, 33 samples across the band from the -x/top
    /// end: a bell measured on a printed card, rising from 0.703 to its peak of 1 about a third of
    /// the way in and falling to 0.511 at the far end.</summary>
    internal static readonly double[] StockRoundProfile =
        { 0.703, 0.800, 0.818, 0.831, 0.846, 0.863, 0.885, 0.915, 0.948, 0.980, 1.00, 1.00, 1.00, 1.00, 1.00,
          0.969, 0.933, 0.899, 0.867, 0.839, 0.818, 0.803, 0.780, 0.762, 0.749, 0.733, 0.722, 0.706, 0.686,
          0.651, 0.597, 0.566, 0.511 };

    /// <summary>The round profile's factor at a fractional position along the short side (0 the -x/top end).</summary>
    internal static double RoundProfile(double u)
    {
        double[] table = StockRoundProfile;
        // Written as !(u > 0) so NaN falls here along with negatives and takes the first sample.
        if (!(u > 0))
        {
            return table[0];
        }

        // Needed for u = 1: scaled would be 32, and table[low + 1] would read past the 33 samples.
        if (u >= 1)
        {
            return table[^1];
        }

        // Linear interpolation between neighbouring samples; u = 0.26 gives scaled 8.32, so 0.948
        // + (0.980 - 0.948) × 0.32 ≈ 0.958.
        double scaled = u * (table.Length - 1);
        int low = (int)scaled;
        double frac = scaled - low;
        return table[low] + ((table[low + 1] - table[low]) * frac);
    }

    /// <summary>
    /// Modulates and varnishes an sRGB RGBA8 render in place, across each row of picture pixels
    /// (down each column when lying). <c>Strength</c> blends each profile from flat (0) to full (1);
    /// the <c>Gloss</c> parameter puts the lacquer's reflected bar on the profile's light path.
    /// </summary>
    internal static void Apply(byte[] rgba, int width, int height, ShineSettings settings)
    {
        // An empty size or a buffer shorter than width × height × 4 bytes leaves the buffer as it
        // is.
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
        {
            return;
        }

        double strength = Math.Clamp(settings.Strength, 0, 1);
        double gloss = Math.Clamp(settings.Gloss, 0, 1);
        // A negative strength clamps to 0, so only the gloss can still change pixels past this
        // point.
        if (strength <= 0 && gloss <= 0)
        {
            return;
        }

        // Each row's (and column's) span of picture pixels — a page backdrop paints the whole
        // raster, but only the band curls and varnishes.
        int[] rowFirst = new int[height];
        int[] rowLast = new int[height];
        int[] columnFirst = new int[width];
        int[] columnLast = new int[width];
        Array.Fill(rowFirst, -1);
        Array.Fill(columnFirst, -1);
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (rgba[((y * width) + x) * 4 + 3] <= AlphaFloor)
                {
                    continue;
                }

                if (rowFirst[y] < 0)
                {
                    rowFirst[y] = x;
                }

                rowLast[y] = x;
                if (columnFirst[x] < 0)
                {
                    columnFirst[x] = y;
                }

                columnLast[x] = y;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // No pixel above AlphaFloor, so there is no picture to shade.
        if (maxX < 0)
        {
            return;
        }

        bool lying = settings.Axis == ShineAxis.Lying;
        // Rim width comes from the box's shorter side: a 200 × 100 box gives 6 pixels, and
        // anything under about 17 pixels gives the 1-pixel minimum.
        double underRimWidth = Math.Max(1, PanelRimFraction * Math.Min(maxX - minX + 1, maxY - minY + 1));
        double centreX = (minX + maxX) * 0.5, centreY = (minY + maxY) * 0.5;
        double halfX = Math.Max(0.5, (maxX - minX + 1) * 0.5), halfY = Math.Max(0.5, (maxY - minY + 1) * 0.5);
        for (int y = 0; y < height; y++)
        {
            if (rowFirst[y] < 0)
            {
                continue;
            }

            for (int x = rowFirst[y]; x <= rowLast[y]; x++)
            {
                int i = ((y * width) + x) * 4;
                // Transparent holes between a span's ends stay untouched, but they still sit
                // inside the span that sets u.
                if (rgba[i + 3] <= AlphaFloor)
                {
                    continue;
                }

                // u runs 0..1 over this row's own span, or this column's when lying, not over the
                // bounding box, so every row of an irregular picture gets the whole bell. With
                // first 10, last 110 and x = 60, u is 0.5. A one-pixel span takes 0.5.
                double u;
                if (lying)
                {
                    int rowSpan = columnLast[x] - columnFirst[x];
                    u = rowSpan <= 0 ? 0.5 : (double)(y - columnFirst[x]) / rowSpan;
                }
                else
                {
                    int columnSpan = rowLast[y] - rowFirst[y];
                    u = columnSpan <= 0 ? 0.5 : (double)(x - rowFirst[y]) / columnSpan;
                }

                // The bar weighs 1 at u = 0.375 and exp(-0.5) ≈ 0.61 at 0.115 either side.
                double grloss = Bell(u - GlossCentre, GlossWidth);
                double profile;
                switch (settings.Style)
                {
                    case ShineStyle.Panel:
                        // The rim is across the cut, so it is measured on the picture's own box
                        // whichever axis the light runs along.
                        grloss *= PanelProfileShare;
                        // A panel keeps 35% of the bell's dip: the 0.703 edge becomes 1 - 0.297 ×
                        // 0.35 ≈ 0.896.
                        profile = 1 + ((RoundProfile(u) - 1) * PanelProfileShare);
                        // These are distances to the left or top cut and to the right or bottom
                        // cut, taken from this pixel's row and column spans. On a tie the shade
                        // wins.
                        int underRim = Math.Min(x - rowFirst[y], y - columnFirst[x]);
                        int overRim = Math.Min(rowLast[y] - x, columnLast[x] - y);
                        if (overRim < underRimWidth && overRim <= underRim)
                        {
                            // Right at the cut, the shade keeps 68% of the profile and fades to
                            // none at underRimWidth.
                            profile *= 1 - (PanelRimShade * (1 - (overRim / underRimWidth)));
                        }
                        else if (underRim < underRimWidth)
                        {
                            // Right at the cut, the light adds 0.3 to the profile, so the factor
                            // can pass 1.
                            profile += PanelRimLight * (1 - (underRim / underRimWidth));
                        }

                        break;
                    case ShineStyle.Dome:
                        // A dome of varnish: a bright well up and to the left of the centre, the
                        // light falling off with the squared distance from it down to a floor,
                        // and the glare a broad patch around the same well.
                        double dx = (centreX + (DomeHighlightX * halfX)), dy = (centreY + (DomeHighlightY * halfY));
                        // Dividing by the half-extents makes the well elliptical on a non-square
                        // picture. The floor takes over once radiusSquared exceeds (1.06 - 0.45) /
                        // 0.42 ≈ 1.45.
                        double wx = (x - dx) / halfX, wy = (y - dy) / halfY;
                        double radiusSquared = (wx * wx) + (wy * wy);
                        profile = Math.Max(DomeFloor, DomePeak - (DomeFalloff * radiusSquared));
                        // This replaces the bar weight outright. 0.2888 is 2 × 0.38², so this
                        // equals Bell(r, DomeGlossWidth) in the normalised distance.
                        grloss = Math.Exp(-radiusSquared / 0.2888);
                        break;
                    // Round, and any other style value, uses the plain bell.
                    default:
                        profile = RoundProfile(u);
                        break;
                }

                // Strength blends toward 1: the 0.703 edge at strength 0.5 becomes 0.8515.
                profile = 1 + ((profile - 1) * strength);
                // Only RGB changes; alpha is never written.
                rgba[i] = Shade(rgba[i], profile);
                rgba[i + 1] = Shade(rgba[i + 1], profile);
                rgba[i + 2] = Shade(rgba[i + 2], profile);
                // Full gloss lifts the bar's peak by 1.6×, and a panel's by 1 + 0.6 × 0.35 =
                // 1.21×.
                if (gloss > 0)
                {
                    Highlight(rgba, i, 1 + (gloss * GlossGain * grloss));
                }
            }
        }
    }

    /// <summary>
    /// An unnormalised Gaussian: 1 at distance 0, and 0.61 at one width.
    /// </summary>
    private static double Bell(double distance, double width) => Math.Exp(-(distance * distance) / (2 * width * width));

    /// <summary>Brightens a pixel's sRGB channels by a factor, preserving the hue where a channel
    /// clips: the part past white spills into the others in proportion, so the result runs toward
    /// pale rather than toward one channel's ceiling.</summary>
    private static void Highlight(byte[] rgba, int i, double gain)
    {
        // For example, (200, 100, 50) at gain 1.6 gives (320, 160, 80). The overshoot is 65/320,
        // so the result is (255, 153, 103) rather than (255, 160, 80).
        double r = rgba[i] * gain, g = rgba[i + 1] * gain, b = rgba[i + 2] * gain;
        double brightest = Math.Max(r, Math.Max(g, b));
        if (brightest > 255)
        {
            double scale = 255 / brightest;
            double overshoot = (brightest - 255) / brightest;
            r = (r * scale) + ((255 - r * scale) * overshoot);
            g = (g * scale) + ((255 - g * scale) * overshoot);
            b = (b * scale) + ((255 - b * scale) * overshoot);
        }

        rgba[i] = (byte)Math.Clamp((int)Math.Round(r), 0, 255);
        rgba[i + 1] = (byte)Math.Clamp((int)Math.Round(g), 0, 255);
        rgba[i + 2] = (byte)Math.Clamp((int)Math.Round(b), 0, 255);
    }

    /// <summary>
    /// Factors above 1 move a channel toward white by the excess: c = 100 at 1.06 gives 100 + 155 ×
    /// 0.06 ≈ 109.
    /// </summary>
    private static byte Shade(byte c, double factor) => (byte)Math.Clamp((int)Math.Round(
        factor <= 1 ? c * factor : c + ((255 - c) * (factor - 1))), 0, 255);
}
