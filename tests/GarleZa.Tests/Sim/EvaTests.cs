using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Sim;

/// <summary>The spacewalk lesson ("cross a short gap with suit RCS") as the training and flight screens play it.</summary>
[Collection("PartCatalog")]
public sealed class EvaTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>TrainingScene starts first_eva; the crew panel's EVA sends Pioneer's astronaut out
    /// (ControlInput.EvaExit…), and the translate keys fly the suit on its own RCS: it gains speed the way it is
    /// pushed, and its oxygen runs down faster while the jets fire than while it drifts.</summary>
    [Fact]
    public void SuitCrossesOnItsRcsAndBreathesHarderWhileFiring()
    {
        var session = TrainingSession.StartScenario("first_eva", _data.Root);
        var world = session.World;
        var sim = new Simulator(world, TrainingCatalog.Stock.Missions);
        var pioneer = world.ById("eva-origin")!;
        sim.Input.EvaExitPartInstanceId = "pod";
        sim.Input.EvaExitCrewMemberId = pioneer.State.CrewByPart["pod"][0].Id;
        sim.Tick(1.0 / 60);
        var suit = world.ActiveVessel;
        Assert.Equal(VesselKind.Astronaut, suit.Kind);

        double oxygen = suit.State.Astronaut!.OxygenSeconds;
        SimWorld.Run(sim, 1);
        double drifting = oxygen - suit.State.Astronaut.OxygenSeconds;

        // Away from the capsule; the keys are in screen axes, y down.
        var away = (suit.State.Position - pioneer.State.Position).Normalized();
        var before = suit.State.Velocity - pioneer.State.Velocity;
        oxygen = suit.State.Astronaut.OxygenSeconds;
        sim.Input.RcsTranslateX = away.X;
        sim.Input.RcsTranslateY = -away.Y;
        SimWorld.Run(sim, 1);
        var gained = suit.State.Velocity - pioneer.State.Velocity - before;
        Assert.InRange(gained.Dot(away), 0.3, 0.5);
        Assert.InRange(Math.Abs(gained.Dot(new Vec2D(-away.Y, away.X))), 0, 0.02);
        Assert.True(oxygen - suit.State.Astronaut.OxygenSeconds > 2 * drifting);
    }

    /// <summary>EvaResolver.Board into a cabin whose seats were never recorded, as SimWorld.OnPad stands a craft up: its
    /// launch crew is aboard (FindBoardCandidate and the craft's mass count them), so the boarder joins them.</summary>
    [Fact]
    public void BoardingJoinsTheLaunchCrewOfACabinWithNoSeatRecord()
    {
        var world = SimWorld.OnPad(SimWorld.Stack("Lander",
            new GridPart(SimWorld.Part("cabin", "command_pallas", 0)) { CrewCount = 1 },
            SimWorld.Part("pod", "command_vesta", 0)), out var lander);
        lander.State.CrewByPart["pod"] = [new CrewMember("crew-1", "Ann")];
        var suit = EvaResolver.Exit(world, lander, "pod", "crew-1");
        Assert.NotNull(suit);

        Assert.True(EvaResolver.Board(world, suit, new EvaBoardCandidate(lander.Id, "cabin", lander.Name)));
        Assert.Equal(2, lander.State.CrewByPart["cabin"].Count);
        Assert.Equal("crew-1", lander.State.CrewByPart["cabin"][1].Id);
    }

    /// <summary>EvaConstruction's bag check (SuitInventory.CanAdd): on the ground a suit may bag only what its 2,450 N
    /// carry limit bears, while away from any field the same part fits.</summary>
    [Fact]
    public void SuitBagOnTheGroundRefusesWhatItCannotCarry()
    {
        var world = SimWorld.OnPad(SimWorld.Rocket(), out var pad);
        var tank = pad.Blueprint!.ByInstanceId("tank")!;
        double gravity = SuitInventory.CarryGravity(world, pad);
        Assert.True(SuitInventory.PartMassKg(tank) > SuitInventory.CarryLimitKg(gravity));
        Assert.Equal(EvaBuildRefusal.StorageFull,
            SuitInventory.CanAdd([], tank, SuitInventory.SlotCount, gravity, InventoryLimits.Suit, 8000d));
        Assert.Equal(EvaBuildRefusal.None,
            SuitInventory.CanAdd([], tank, SuitInventory.SlotCount, 0d, InventoryLimits.Suit, 8000d));
    }

    /// <summary>EvaWorldWorkspace.DiscardFarEdits: a part newly built on a carried craft's frame is that craft's
    /// (Observe), so it stays when the craft lies beyond reach, while a free far part is removed.</summary>
    [Fact]
    public void FarCleanupKeepsAPartBuiltOnACarriedCraft()
    {
        static GridPart Block(string id, long x, string? frame = null) => new()
        {
            InstanceId = id, CatalogId = "concrete_block", GridX = x, FrameId = frame!,
            WidthMetres = 0.4, HeightMetres = 0.4,
        };
        var map = new EvaWorldWorkspace();
        var workspace = map.IncludeTarget(new GridBlueprint { Name = "Pad", Parts = [] }, "craft",
            new GridBlueprint { Name = "Craft", Parts = [Block("old", 100)] }, FramePose.Identity);
        workspace = workspace.With(parts: workspace.Parts
            .Append(Block("built", 101, map.RootFrameId("craft"))).Append(Block("free", 102)).ToArray());

        var cleanup = map.DiscardFarEdits(workspace, new Vec2D(0.2, 0.2), 5);
        Assert.Equal(["free"], cleanup.DeletedPartIds);
    }

    /// <summary>EvaDraftConstruction.CommitEdit of a draft that adds no part and packs one spare into the craft's cabin, as
    /// the EVA build screen commits it: the edit is accepted, and the spare is bought and lands in that cabin's store.</summary>
    [Fact]
    public void AnEditThatPacksASpareLoadsItIntoTheCabin()
    {
        var world = SimWorld.OnPad(SimWorld.Stack("Lander",
            SimWorld.Part("cabin", "command_pallas", 0), SimWorld.Part("pod", "command_vesta", 0)), out var lander);
        lander.State.CrewByPart["pod"] = [new CrewMember("crew-1", "Ann")];
        var suit = EvaResolver.Exit(world, lander, "pod", "crew-1")!;
        var original = EvaDraftConstruction.LiveBaseline(lander);
        var draft = original.With(spares: [new PackedSpare { HolderPartId = "cabin", CatalogId = "battery_slim", WidthMetres = 1.6, HeightMetres = 0.4 }]);

        var result = EvaDraftConstruction.CommitEdit(world, suit, lander, original, draft);
        Assert.Equal(EvaBuildRefusal.None, result.Refusal);
        Assert.Equal("battery_slim", Assert.Single(SuitInventory.Store(lander, "cabin")).Part.CatalogId);
    }
}
