using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>A craft leaving its star for another, as the flight screen ticks the simulator after the map picks a star.</summary>
[Collection("PartCatalog")]
public sealed class InterstellarDepartureTests
{
    private readonly SimWorld _parts = new();

    [Fact]
    public void CraftOnAnEscapePathPastItsStarsSphereGoesIntoInterstellarTransit()
    {
        var system = SimWorld.System();
        var sol = GalacticCatalog.Default.Sol;
        // Just past the home star's sphere, moving straight out far above its escape speed.
        var outward = new Vec2D(1, 0);
        var state = new VesselState { Position = outward * (StellarSoiBoundary.RadiusMetres(sol) * 1.01), Velocity = outward * 20_000 };
        var vessel = new Vessel("v1", system.Sun, state, SimWorld.Rocket());
        var world = new WorldState(system, [vessel], vessel.Id);
        var target = GalacticCatalog.Default.TryById("cns5-3627")!;
        Assert.True(world.TrySetInterstellarTarget(target.Id, StarSystemBodyIds.Star(target.Id), out string? rejection), rejection);
        var sim = SimWorld.Flight(world);

        sim.Tick(1.0 / 60);

        Assert.True(world.Galaxy.IsInterstellar(vessel.Id));
        Assert.Equal(sol.Id, world.Galaxy.StateFor(vessel.Id)!.DepartedSystemId);
    }
}
