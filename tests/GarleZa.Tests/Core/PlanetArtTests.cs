/*
 * Bakes generated body art through PlanetArtBaker and CloudCoverBaker and checks the results:
 * square RGBA discs repeatable for one seed and different for another, ice caps brightening the
 * map's top rows, a window over the whole disc matching the disc bake, no cloud seam beside the
 * pole, and refused sizes.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Tests.Core;

/// <summary>A body's picture baked from its look, as the map, flight view and body studio bake it.</summary>
public class PlanetArtTests
{
    /// <summary>
    /// Every bake takes both the art and an appearance carrying it; ice caps default to 0.2 when
    /// not given.
    /// </summary>
    private static (BodyGeneratedArt Art, BodyAppearance Look) Body(string style, int seed, double? iceCaps = null)
    {
        var art = new BodyGeneratedArt { Style = style, Seed = seed, IceCaps = iceCaps ?? 0.2 };
        return (art, new BodyAppearance { GeneratedArt = art });
    }

    [Fact]
    public void EveryStyleBakesADiscOfTheAskedSizeTheSameWayForOneSeed()
    {
        foreach (var style in BodyGeneratedArt.Styles)
        {
            var (art, look) = Body(style, 1234);
            var picture = PlanetArtBaker.Bake(art, look, 128);
            // Four bytes per pixel, so byte 3 is the top-left corner's alpha, outside the disc,
            // and the centre pixel (64, 64) is opaque.
            Assert.Equal(128 * 128 * 4, picture.Length);
            Assert.Equal(0, picture[3]);
            Assert.Equal(255, picture[(64 * 128 + 64) * 4 + 3]);
            Assert.Equal(picture, PlanetArtBaker.Bake(art, look, 128));
            var (other, otherLook) = Body(style, 99);
            Assert.NotEqual(picture, PlanetArtBaker.Bake(other, otherLook, 128));
        }
    }

    [Fact]
    public void SmallSupersampledBakesAreTheSameSeeThroughDisc()
    {
        var (art, look) = Body(BodyGeneratedArt.Terrestrial, 5);
        var picture = PlanetArtBaker.Bake(art, look, 64);
        Assert.Equal(0, picture[3]);
        Assert.Equal(0, picture[(64 * 64 - 1) * 4 + 3]);
        Assert.Equal(255, picture[(32 * 64 + 32) * 4 + 3]);
    }

    [Fact]
    public void IceCapsTheStyleAsksForBrightenThePoles()
    {
        static double TopRowsBrightness(double caps)
        {
            var (art, look) = Body(BodyGeneratedArt.Terrestrial, 7, caps);
            var map = PlanetArtBaker.BakeEquirect(art, look, 128);
            double sum = 0;
            // Sums the colour bytes of the first four rows, taking a row as 128 pixels of four
            // bytes, so 128*4*4 bytes.
            for (var i = 0; i < 128 * 4 * 4; i += 4)
                sum += map[i] + map[i + 1] + map[i + 2];
            return sum;
        }

        Assert.True(TopRowsBrightness(1.0) > TopRowsBrightness(0.0));
    }

    [Fact]
    public void AWindowOverTheWholeDiscPaintsItsRimAsTheDiscBakeDoes()
    {
        var (art, look) = Body(BodyGeneratedArt.Terrestrial, 3);
        var disc = PlanetArtBaker.Bake(art, look, 512);
        var window = new byte[disc.Length];
        PlanetArtBaker.BakeWindowInto(art, look, 0, 0, 1, 512, 512, window);
        // i | 3 is the alpha byte of i's pixel, so only fully opaque disc pixels are compared,
        // within 2 per channel.
        for (var i = 0; i < disc.Length; i++)
            if (disc[i | 3] == 255)
                Assert.InRange(window[i] - disc[i], -2, 2);
    }

    [Fact]
    public void PolarCloudCapsShowNoSeamBesideThePoleRow()
    {
        var map = CloudCoverBaker.Bake(new BodyCloudCover { Seed = 1, PolarCaps = 1, Coverage = 0.4 }, 512);
        // The cloud map holds one byte per texel, 512 to a row.
        double Row(int j) => map.AsSpan(j * 512, 512).ToArray().Average(b => b);
        Assert.InRange(Row(0) - Row(1), -30, 30);
    }

    [Fact]
    public void SizesOutsideTheBakersRangeAreRefused()
    {
        var (art, look) = Body(BodyGeneratedArt.Cratered, 1);
        Assert.Throws<ArgumentOutOfRangeException>(() => PlanetArtBaker.BakeEquirect(art, look, 127));
    }
}
