using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>A landed base on a fuel deposit mines into its colony stock (the production pass the
/// simulator runs after its power step), and a refuel is paid from that stock.</summary>
[Collection("PartCatalog")]
public sealed class ColonyTests
{
    private const double Step = 600;

    private readonly SimWorld _parts = new();

    // Mining rig, fuel depot, an empty tank and a probe core, resting (asleep) on the earth's fuel deposit
    // in a training world, where colony production runs.
    private static WorldState Base(out Vessel craft, out ResourceDeposit deposit, string command = "command_probe")
    {
        var earth = SimWorld.System().ById("earth");
        deposit = ResourceDeposits.Of(earth).First(d => d.Kind == ResourceKind.Fuel);
        var bp = SimWorld.Stack("Base",
            SimWorld.Part("rig", "mining_rig", 0), SimWorld.Part("depot", "fuel_depot", 0),
            new GridPart(SimWorld.Part("tank", "fuel_tank", 0, 1.6, 0.8)) { TankFillFraction = 0 },
            SimWorld.Part("pod", command, 0));
        var world = SimWorld.OnPad(bp, out craft, deposit.CenterAngle);
        world.Progression.Mode = GameMode.Training;
        craft.Sleeping = true;
        craft.State.DeployedDeployableIds.Add("rig");
        return world;
    }

    private static void Mine(WorldState world, double seconds)
    {
        world.ColonyProductionWork.BeginPowerStep(seconds);
        world.ColonyProductionWork.RecordPower("v1", "rig", seconds);
        ColonyProduction.Tick(world, seconds);
    }

    private static double Stock(WorldState world) => ColonyStockPayment.Available(world, "earth", null).Fuel;

    [Fact]
    public void BaseMinesItsDepositAndARefuelIsPaidFromTheStock()
    {
        var world = Base(out var craft, out var deposit);
        Assert.True(ColonyProduction.RunsIn(world));
        Mine(world, Step);
        double mined = deposit.KgPerFullMine * Step / ColonyProduction.FullMineProductionSeconds;
        Assert.Equal(mined, Stock(world), 6);

        double capacity = VesselFuel.PropellantCapacityKg(craft);
        Assert.Equal(ColonyRefuelRefusal.None, ColonyRefuel.Apply(world, craft, craft.Id, null));
        Assert.Equal(capacity, craft.State.TankFuelKg["tank"], 6);
        Assert.Equal(mined - capacity, Stock(world), 6);
        Assert.Contains(world.SimEvents, e => e is ColonyRefueledEvent { Kg: var kg } && Math.Abs(kg - capacity) < 1e-6);
        // The tanks are full now: another refuel is refused and takes nothing from the stock.
        Assert.Equal(ColonyRefuelRefusal.AlreadyFull, ColonyRefuel.Apply(world, craft, craft.Id, null));
        Assert.Equal(mined - capacity, Stock(world), 6);
    }

    [Fact]
    public void RefuelIsRefusedWithoutStock()
    {
        var world = Base(out var craft, out _);
        var refused = ColonyRefuel.Apply(world, craft, craft.Id, null);
        Assert.NotEqual(ColonyRefuelRefusal.None, refused);
        Assert.Equal(0, craft.State.TankFuelKg.GetValueOrDefault("tank"), 6);
        // The quote behind the refuel prompt says so too, rather than offering an unlimited pool.
        Assert.Equal(refused, ColonyRefuel.Quote(world, craft, craft, null).Refusal);
    }

    /// <summary>A settlement is made of probes (craft a probe core steers); a base under a capsule that needs
    /// its crew is not one of its members and mines nothing into its stock.</summary>
    [Fact]
    public void ABaseUnderACrewedCapsuleIsNoMemberOfTheSettlement()
    {
        var world = Base(out var craft, out _, "command_pallas");
        Assert.False(ColonyBudget.IsColonyMember(world, craft, craft.PrimaryBody));
        Mine(world, Step);
        Assert.Equal(0, Stock(world));
        Assert.True(ColonyBudget.IsColonyMember(Base(out var probe, out _), probe, probe.PrimaryBody));
    }

    [Fact]
    public void MiningIsOffOutsideTrainingAndResourceLimitedPrograms()
    {
        var world = Base(out _, out _);
        world.Progression.Mode = GameMode.Sandbox;
        Assert.False(ColonyProduction.RunsIn(world));
        ColonyProduction.Tick(world, Step);
        Assert.Equal(0, Stock(world));
        Assert.Throws<ArgumentOutOfRangeException>(() => ColonyProduction.Tick(world, -1));
    }
}
