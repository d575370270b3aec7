using GarleZa.Core.Sim.Readout;
using GarleZa.UI;

namespace GarleZa.Tests.UI;

/// <summary>The cockpit readouts as the HUD and the readout settings preview draw them: a row is
/// redrawn only when its key changes, with the text and tone of its value.</summary>
public sealed class ReadoutTests
{
    [Fact]
    public void ReadoutShowsAValueAsItsRowTextAndTone()
    {
        var orbit = ReadoutPreviewSamples.For(FlightSituation.Orbit);
        Assert.NotEqual(ReadoutText.Hidden, ReadoutText.Key(ReadoutStat.Fuel, orbit));
        Assert.Equal("FUEL  38%", ReadoutText.Row(ReadoutStat.Fuel, orbit));
        Assert.Equal(ReadoutTone.Normal, ReadoutText.Tone(ReadoutStat.Fuel, orbit));
        Assert.Equal("THR  OFF", ReadoutText.Row(ReadoutStat.Throttle, orbit));

        // On foot there is no throttle, and no mass to show.
        var astronaut = ReadoutPreviewSamples.For(FlightSituation.Astronaut);
        Assert.Equal(ReadoutText.Hidden, ReadoutText.Key(ReadoutStat.Throttle, astronaut));
        Assert.Equal(ReadoutText.Hidden, ReadoutText.Key(ReadoutStat.Mass, astronaut));
    }

    [Theory]
    [InlineData(ReadoutStat.Fuel, 0.0, ReadoutTone.Danger)]
    [InlineData(ReadoutStat.Fuel, 0.099, ReadoutTone.Warn)]
    [InlineData(ReadoutStat.Fuel, 0.10, ReadoutTone.Normal)]
    [InlineData(ReadoutStat.Fps, 55.0, ReadoutTone.Good)]
    public void TonesChangeAtTheirThresholds(ReadoutStat stat, double value, ReadoutTone tone)
    {
        var s = ReadoutPreviewSamples.For(FlightSituation.Orbit);
        s.FuelFraction = s.PowerFraction = s.HeatFraction = s.FramesPerSecond = value;
        Assert.Equal(tone, ReadoutText.Tone(stat, s));
    }

    [Theory]
    [InlineData(ReadoutStat.Fuel, 0.12, 0.125)]      // 12% and 12.5%, which the text rounds up to 13%
    [InlineData(ReadoutStat.Speed, 999.94, 999.96)]  // 999.9 m/s and 1000.0 m/s
    [InlineData(ReadoutStat.Speed, 1004.9, 1005.1)]  // 1.00 and 1.01 km/s
    public void TheRowIsRedrawnWheneverItsTextWouldChange(ReadoutStat stat, double before, double after)
    {
        var a = ReadoutPreviewSamples.For(FlightSituation.Atmosphere);
        var b = a;
        a.FuelFraction = a.Throttle = a.Speed = before;
        b.FuelFraction = b.Throttle = b.Speed = after;
        Assert.NotEqual(ReadoutText.Row(stat, a), ReadoutText.Row(stat, b));
        Assert.NotEqual(ReadoutText.Key(stat, a), ReadoutText.Key(stat, b));
    }
}
