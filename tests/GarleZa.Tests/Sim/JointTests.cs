using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>The flight screen's joint keys: a tapped hinge is selected and unlocked, and the keys
/// (ControlInput.JointRotation) turn it. No stock part is a hinge, so the test adds one to the roster,
/// as a mod part would be.</summary>
[Collection("PartCatalog")]
public sealed class JointTests : IDisposable
{
    private readonly SimWorld _parts = new();

    public void Dispose() => PartCatalog.ResetToStock();

    [Fact]
    public void TheJointKeysTurnTheSelectedHinge()
    {
        var truss = SimWorld.StockParts.Single(p => p.Id == "truss");
        PartCatalog.ReplaceAll([.. SimWorld.StockParts, truss with { Id = "test.hinge", Sizes = [], Hinge = new HingeSpec() }]);
        var bp = SimWorld.Stack("Arm", SimWorld.Part("pod", "command_probe", 0), SimWorld.Part("hinge", "test.hinge", 0),
            SimWorld.Part("arm", "truss", 0, 0.4, 0.4));
        double orbit = SimWorld.EarthRadius + 300_000;
        var sim = SimWorld.Flight(SimWorld.InOrbit(bp, orbit, orbit, 0, out var vessel));

        // The tap on the hinge selects and unlocks it; the joint key held then turns it.
        sim.Input.ToggleJointInstanceId = "hinge";
        sim.Tick(1.0 / 60);
        Assert.Equal("hinge", vessel.State.ActiveJointId);
        sim.Input.JointRotation = 1;
        SimWorld.Run(sim, 0.5);
        Assert.True(vessel.State.JointAngle.GetValueOrDefault("hinge") > 0.2,
            $"hinge at {vessel.State.JointAngle.GetValueOrDefault("hinge")} rad");
    }
}
