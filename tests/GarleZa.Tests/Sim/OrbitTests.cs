using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Tests.Sim;

/// <summary>A craft in orbit read and predicted as the HUD readout and the map's orbit legs do.</summary>
[Collection("PartCatalog")]
public sealed class OrbitTests
{
    private static readonly double Periapsis = SimWorld.EarthRadius + 100_000;

    private readonly SimWorld _parts = new();

    private static double Direction(CelestialBody moon, CelestialBody earth, double time)
    {
        var p = moon.StateAtTime(time).Position - earth.StateAtTime(time).Position;
        return Math.Atan2(p.Y, p.X);
    }

    // The transfer orbit reaches out to the moon's distance at apoapsis and has its periapsis opposite to
    // where the moon will then be (offset 0), or a quarter turn away from it (no encounter).
    [Theory]
    [InlineData(0.0, true)]
    [InlineData(Math.PI / 2, false)]
    public void TransferOrbitReadsItsApsidesAndMeetsTheMoonOnlyWhenPhased(double offset, bool meets)
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Periapsis, 2 * Periapsis, 0, out _);
        CelestialBody earth = world.SolarSystem.ById("earth"), moon = world.SolarSystem.ById("moon");
        double now = world.EvalTime, apoapsis = 0, halfPeriod = 0;
        // The moon's distance sets the flight time, which sets where the moon is: a few rounds settle both.
        for (int round = 0; round < 4; round++)
        {
            double a = (Periapsis + Math.Max(apoapsis, 2 * Periapsis)) / 2;
            halfPeriod = Math.PI * Math.Sqrt(a * a * a / earth.Mu);
            apoapsis = (moon.StateAtTime(now + halfPeriod).Position - earth.StateAtTime(now + halfPeriod).Position).Length;
        }
        double angle = Direction(moon, earth, now + halfPeriod) + Math.PI + offset;
        world = SimWorld.InOrbit(SimWorld.Rocket(), Periapsis, apoapsis, angle, out var vessel);
        earth = world.SolarSystem.ById("earth");

        var sample = new ReadoutSampler().Sample(world, vessel, ReadoutNeeds.Orbit);
        Assert.Equal(100_000, sample.PeriapsisAltitude, 1.0);
        Assert.Equal(apoapsis - earth.Radius, sample.ApoapsisAltitude, 10.0);

        // The HUD's orbit summary names the next sphere of influence the orbit crosses: the moon's, on the way out.
        var summary = new OrbitSummarySampler().Sample(world, vessel);
        Assert.Equal(meets ? SoiChangeKind.Entry : SoiChangeKind.None, summary.SoiChange);
        if (!meets) return;
        Assert.Equal("moon", summary.SoiBodyId);
        Assert.InRange(summary.TimeToSoiChange, 0.5 * halfPeriod, halfPeriod);
    }

    [Fact]
    public void EscapeTrajectoryLeavesForTheSunAtTheEdgeOfTheSphereOfInfluence()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Periapsis, 2 * Periapsis, 0, out var vessel);
        var earth = vessel.PrimaryBody;
        // Half again the escape speed: a hyperbola.
        vessel.State.Velocity = vessel.State.Velocity * (1.5 * Math.Sqrt(2 * earth.Mu / Periapsis) / vessel.State.Velocity.Length);
        var elements = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(earth))!;
        Assert.True(elements.IsHyperbolic);

        var exit = PatchedConicsPredictor.PredictExit(elements, earth, world.EvalTime, world.Gravity);
        Assert.NotNull(exit);
        Assert.Equal("sun", exit!.PostPrimary.Id);
        Assert.Equal(earth.SoiRadius, exit.ExitPositionInPrimary.Length, earth.SoiRadius * 1e-6);
        Assert.True(exit.ExitEvalTime > world.EvalTime);
    }
}
