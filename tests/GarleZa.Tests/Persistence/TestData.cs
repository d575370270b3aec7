using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.Persistence;

/// <summary>
/// A temporary data root, with AppPaths pointed at it too so that no default-root store reaches the
/// player's folder, over the game's own data (<see cref="SimWorld"/>: the stock parts and the embedded
/// home system). The roster and AppPaths are process-wide, so every class using this runs in the
/// "PartCatalog" collection.
/// </summary>
public sealed class TestData : IDisposable
{
    private readonly string? _previousRoot = AppPaths.OverrideRoot;
    private readonly SimWorld _parts = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("garleza-tests-").FullName;

    public TestData() => AppPaths.OverrideRoot = Root;

    public void Dispose()
    {
        AppPaths.OverrideRoot = _previousRoot;
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>The stock lifter: engine, tank, probe core.</summary>
    public static GridBlueprint Rocket(string name = "Lifter") => SimWorld.Rocket(name);

    /// <summary>The home system with one rocket standing on the earth and one in a circular 200 km orbit.</summary>
    public static WorldState World(out Vessel pad, out Vessel orbiter)
    {
        var world = SimWorld.OnPad(Rocket(), out pad, Math.PI / 2);
        var earth = pad.PrimaryBody;
        double r = earth.Radius + 200_000;
        orbiter = new Vessel("orbit-1", earth,
            new VesselState { Position = new Vec2D(r, 0), Velocity = new Vec2D(0, Math.Sqrt(earth.Mu / r)), Angle = Math.PI / 2 },
            Rocket());
        world.AddVessel(orbiter);
        return world;
    }

    /// <summary>The world as the game saves it under <paramref name="name"/> (GameSession.BuildSave without a host).</summary>
    public static Savegame Save(WorldState world, string name) =>
        SavegameAdapter.ToSavegame(world, name, "earth", Rocket());
}
