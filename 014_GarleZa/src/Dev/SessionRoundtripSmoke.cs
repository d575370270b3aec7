using System.Reflection;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Proves the builder round trip keeps one world: a vessel flown for
/// real and the builder trip survive as one WorldState. Driven phase by phase
/// against an isolated save snapshot.</summary>
public partial class SessionRoundtripSmoke : Node
{
    /// <summary>
    /// These fields carry results between phases, so the public methods must run in declaration
    /// order against one save.
    /// </summary>
    private string _saveName = "";
    private string _orbiterId = "";
    private string _firstPadId = "";
    private int _baseVesselCount;
    private Vec2D _orbiterVelocity;

    /// <summary>The way the UI enters every mode: stage the request, then
    /// change scene. Flight adopts the pending session; builder lands on the
    /// saved roster.</summary>
    public bool StageNewFlight(string saveName)
    {
        if (!Headless()) return false;
        _saveName = saveName;
        SaveHandoff.PendingNewSaveName = saveName;
        SaveHandoff.PendingNewSaveMode = GameMode.Sandbox;
        BuilderHandoff.PendingBlueprint = GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter();
        BuilderHandoff.PendingSpawnBodyId = "earth";
        return true;
    }

    public bool CheckFirstFlight()
    {
        var flight = Flight;
        if (flight == null) return Fail("no flight scene");
        var world = Field<WorldState>(flight.Controller, "_world");
        var session = Field<GameSession>(flight.Controller, "_session");
        // While flying, the controller holds the session privately; it is published only for the
        // builder handoff.
        if (Bootstrap.Session != null)
            return Fail("session published early");
        if (session.SaveName != _saveName)
            return Fail("session not bound to save");

        // Baseline for later counts: after the builder trip there must be exactly one more vessel,
        // the new pad craft.
        _baseVesselCount = world.Vessels.Count;
        // Fly the shipped vessel for real: clearly off the default pad spot,
        // at circular orbital speed.
        var active = world.ActiveVessel;
        var body = active.PrimaryBody;
        var r = body.Radius + 400000;
        var speed = System.Math.Sqrt(body.Mu / r);
        active.State.Position = new Vec2D(0, -r);
        active.State.Velocity = new Vec2D(speed, 0);
        // Wake the vessel and take it off rails so it is flown live; the speed check after the
        // builder trip relies on this.
        active.Sleeping = false;
        active.Rails = null;
        _orbiterId = active.Id;
        _orbiterVelocity = active.State.Velocity;
        return true;
    }

    public bool OpenBuilder()
    {
        var flight = Flight;
        if (flight == null) return Fail("no flight scene");
        flight.Controller.OpenBuilderFromFlight();
        return true;
    }

    public bool CheckBuilderHandoff()
    {
        if (GetTree().CurrentScene?.SceneFilePath
            != "res://scenes/builder.tscn")
            return Fail("builder scene not active");
        if (Bootstrap.Session == null)
            return Fail("live session not handed over");
        if (!Bootstrap.Session.IsBoundTo(_saveName))
            return Fail("handed-over session bound to wrong save");
        // Fail always returns false, so this reads as "true, or log and false".
        return Bootstrap.Session.World.ById(_orbiterId) != null
            || Fail("orbiter missing from live world");
    }

    /// <summary>Stage the NEW_FLIGHT launch an Assemble press would have
    /// queued. The builder scene itself is the UI layer's project; the launch
    /// route is the same one the pad button uses.</summary>
    public bool StageBuilderLaunch()
    {
        // Reusing the same save name makes the launch land in the save the orbiter lives in.
        SaveHandoff.PendingNewSaveName = _saveName;
        BuilderHandoff.PendingBlueprint = GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter();
        BuilderHandoff.PendingSpawnBodyId = "earth";
        return true;
    }

    public bool CheckSecondFlight()
    {
        var flight = Flight;
        if (flight == null) return Fail("no flight scene");
        var world = Field<WorldState>(flight.Controller, "_world");
        if (Bootstrap.Session != null)
            return Fail("session not consumed on flight entry");
        if (world.Vessels.Count != _baseVesselCount + 1)
            return Fail($"expected {_baseVesselCount + 1} vessels, got {world.Vessels.Count}");
        var prior = world.ById(_orbiterId);
        if (prior == null) return Fail("orbiter lost across builder trip");
        // Allows up to 10% speed loss: a recorded 1000 passes down to 900.
        if (prior.State.Velocity.Length < _orbiterVelocity.Length * 0.9)
            return Fail("orbiter state was not kept live");
        if (world.ActiveVesselId == _orbiterId)
            return Fail("active vessel is still the orbiter");
        _firstPadId = world.ActiveVesselId;
        // An ordinal below 1 means the id was not minted as a launch id.
        if (SavegameAdapter.ParseLaunchOrdinal(_firstPadId) < 1)
            return Fail("pad craft id " + _firstPadId + " is not a launch id");

        // The rename+pad autosave must already hold everything, no tick needed.
        var save = new SavegameStore().Load(_saveName);
        if (save.Vessels.Count != _baseVesselCount + 1)
            return Fail($"autosave has {save.Vessels.Count} vessels");
        // The first launch consumes ordinal 1 or higher, so the stored next ordinal must be at
        // least 2.
        return save.NextLaunchOrdinal >= 2 || Fail("launch ordinal not persisted");
    }

    /// <summary>Same ship from the pad, through the controller's real path.</summary>
    public bool Relaunch()
    {
        var flight = Flight;
        if (flight == null) return Fail("no flight scene");
        flight.Controller.RestartFromLaunchBlueprint();
        return true;
    }

    public bool CheckRelaunch()
    {
        var flight = Flight;
        if (flight == null) return Fail("no flight scene");
        var world = Field<WorldState>(flight.Controller, "_world");
        var session = Field<GameSession>(flight.Controller, "_session");
        if (Bootstrap.Session != null)
            return Fail("session not consumed on relaunch");
        if (session.SaveName != _saveName)
            return Fail("relaunch session not bound to save");
        // The restart spent the previous pad craft and spawned a fresh one.
        if (world.Vessels.Count != _baseVesselCount + 1)
            return Fail($"expected {_baseVesselCount + 1} vessels after relaunch, got {world.Vessels.Count}");
        if (world.ById(_orbiterId) == null)
            return Fail("orbiter lost across relaunch");
        if (world.ById(_firstPadId) != null)
            return Fail("first pad craft survived relaunch");
        if (world.ActiveVesselId == _firstPadId)
            return Fail("relaunch recycled the pad id");
        // Strictly greater, so the relaunch must mint a new, higher ordinal rather than reuse one.
        return SavegameAdapter.ParseLaunchOrdinal(world.ActiveVesselId)
            > SavegameAdapter.ParseLaunchOrdinal(_firstPadId)
            || Fail("relaunch id is not monotonic");
    }

    private static bool Headless()
        => DisplayServer.GetName() == "headless"
           && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"));

    /// <summary>
    /// A renamed field throws MissingFieldException instead of reporting a failed phase.
    /// </summary>
    private static T Field<T>(object target, string name)
        => (T)(target.GetType().GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new System.MissingFieldException(target.GetType().Name, name))
            .GetValue(target)!;

    /// <summary>
    /// Null whenever the current scene is not the flight scene, for example while the builder is
    /// open.
    /// </summary>
    private FlightScene? Flight => GetTree().CurrentScene as FlightScene;

    private static bool Fail(string why)
    {
        // A fixed prefix so a log scan can spot failures.
        GD.Print("SESSION_ROUNDTRIP_FAIL ", why);
        return false;
    }
}
