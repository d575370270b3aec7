using System;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// Maps a star's effective temperature to its display colours: the photosphere, the sky seen from its system and its
    /// atmosphere.
    /// </summary>
    public static class StellarColour
    {
        /// <summary>A black hole has no temperature; this is the temperature its disc is drawn at.</summary>
        public const double BlackHoleDisplayTemperatureK = 4200;

        /// <summary>How far the sky colour is blended from the photosphere colour toward white.</summary>
        private const double SkyWhiteBlend = 0.45;

        /// <summary>The atmosphere's alpha byte, 40% opacity.</summary>
        private const uint AtmosphereAlpha = 0x66;

        private const uint White = 0xFFFFFFFF;

        private const double CarbonBlueCut = 0.2;
        private const double CarbonGreenCut = 0.07;
        private const double MetalBlueCut = 0.08;
        private const double MetalGreenCut = 0.025;
        private const double TintStrengthMinimum = 0.8;
        private const double TintStrengthSpan = 0.4;
        private const double TintMassScatter = 997;

        /// <summary>Photosphere colours by effective temperature, hottest first.</summary>
        private static readonly (double TemperatureK, uint Argb)[] Anchors =
        [
            (30000, 0xFF9BB0FF),
            (15000, 0xFFAABFFF),
            (10000, 0xFFCAD7FF),
            ( 7500, 0xFFF8F7FF),
            ( 6500, 0xFFFFF1CF),
            ( 5772, 0xFFFFC857),
            ( 5200, 0xFFFFA83A),
            ( 4300, 0xFFFF8030),
            ( 3700, 0xFFFF5A2C),
            ( 3500, 0xFFF04A2A),
            ( 2800, 0xFFE8452A),
            ( 2000, 0xFFB8302A),
            ( 1300, 0xFF8C2C3A),
            (  800, 0xFF6A2E4C),
            (  400, 0xFF4A2A44),
        ];

        /// <summary>A star's photosphere colour, interpolated between the neighbouring anchors.</summary>
        public static uint SurfaceArgb(double temperatureK)
        {
            // NaN fails every comparison, so it lands here along with anything at or above 30000 K
            // and takes the hottest colour.
            if (!(temperatureK < Anchors[0].TemperatureK)) return Anchors[0].Argb;
            for (var i = 1; i < Anchors.Length; i++)
            {
                var (hotter, hotArgb) = Anchors[i - 1];
                var (cooler, coolArgb) = Anchors[i];
                // Anchors run hottest first, so the first one at or below the temperature brackets
                // it. At 6000 K, t = (6000 − 5772) / (6500 − 5772) ≈ 0.31 toward the 6500 K
                // colour.
                if (temperatureK >= cooler)
                    return Lerp(coolArgb, hotArgb, (temperatureK - cooler) / (hotter - cooler));
            }
            // Below 400 K the coolest colour holds.
            return Anchors[^1].Argb;
        }

        /// <summary>The sky colour of the star's limb.</summary>
        public static uint SkyArgb(double temperatureK) => SkyArgbFrom(SurfaceArgb(temperatureK));

        /// <summary>The atmosphere colour, with its 40% alpha.</summary>
        public static uint AtmosphereArgb(double temperatureK) => AtmosphereArgbFrom(SurfaceArgb(temperatureK));

        /// <summary>
        /// The sky colour of a star whose photosphere colour is already in hand: the photosphere blended toward white.
        /// </summary>
        public static uint SkyArgbFrom(uint surfaceArgb) => Lerp(surfaceArgb, White, SkyWhiteBlend);

        /// <summary>
        /// The sky colour of the star <i>drawn</i>: the measured photosphere colour when one exists, so what the star reads
        /// as agrees with the colour that tinted its body; otherwise the blackbody colour of its effective temperature.
        /// </summary>
        public static uint SkyArgb(uint? photosphereArgb, double temperatureK) =>
            photosphereArgb is uint stellar ? SkyArgbFrom(stellar) : SkyArgb(temperatureK);

        /// <summary>The atmosphere colour of a star whose photosphere colour is already in hand, with a 40% alpha.</summary>
        public static uint AtmosphereArgbFrom(uint surfaceArgb) => (surfaceArgb & 0x00FFFFFF) | (AtmosphereAlpha << 24);

        /// <summary>
        /// Tints the surface colour of a carbon (DQ) or metal (DZ) white dwarf by cutting its green and blue channels, or
        /// <c>null</c> for any other star. The tint strength is deterministic in the mass, so the remnant keeps its colour.
        /// </summary>
        public static uint? WhiteDwarfTintArgb(string? spectralType, double temperatureK, double massSolar)
        {
            // Only types of two or more characters starting with D qualify; the second character
            // picks carbon or metal.
            if (spectralType is null || spectralType.Length < 2 || spectralType[0] != 'D')
                return null;
            double blueCut, greenCut;
            switch (spectralType[1])
            {
                case 'Q': blueCut = CarbonBlueCut; greenCut = CarbonGreenCut; break;
                case 'Z': blueCut = MetalBlueCut; greenCut = MetalGreenCut; break;
                default: return null;
            }
            // The fractional part of mass × 997 spreads strength over [0.8, 1.2); a non-finite
            // mass gives 0 and so the minimum, 0.8. Mass 0.6 gives 598.2, fraction 0.2, strength
            // 0.88.
            var mass = double.IsFinite(massSolar) ? massSolar * TintMassScatter : 0;
            var strength = TintStrengthMinimum + TintStrengthSpan * (mass - Math.Floor(mass));
            var surface = SurfaceArgb(temperatureK);
            // At strength 1.2 a carbon dwarf loses 8.4% of its green and 24% of its blue.
            var green = Math.Round(((surface >> 8) & 0xFF) * (1 - greenCut * strength));
            var blue = Math.Round((surface & 0xFF) * (1 - blueCut * strength));
            // Alpha and red are kept from the photosphere colour.
            return (surface & 0xFFFF0000) | ((uint)green << 8) | (uint)blue;
        }

        /// <summary>Per-channel ARGB blend, clamped at each end.</summary>
        public static uint Lerp(uint a, uint b, double t)
        {
            uint Channel(int shift)
            {
                var from = (a >> shift) & 0xFF;
                var to = (b >> shift) & 0xFF;
                return (uint)Math.Round(from + ((double)to - from) * t) << shift;
            }

            // Channel reads t when it is called, so this clamp still applies to it. With t in [0,
            // 1] each result stays within 0–255 and cannot spill into the next channel.
            t = Math.Clamp(t, 0, 1);
            return Channel(24) | Channel(16) | Channel(8) | Channel(0);
        }
    }
}
