using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.UI;

/// <summary>The flight HUD's jobs (part 008) through the core classes its instruments call: the clock's
/// warp to an event, a flight program's question answered from the prompt, and the windows' layout kept
/// in the settings and passed on as a share code.</summary>
[Collection("PartCatalog")]
public sealed class HudJobTests
{
    private const double Lead = TimeWarp.BurnPointWarpLeadSeconds;
    private static readonly double Low = SimWorld.EarthRadius + 300_000, High = SimWorld.EarthRadius + 2_000_000;

    private readonly SimWorld _parts = new();

    /// <summary>ClockInstrument: the WARP key of the apoapsis row asks WarpToPlanner, the row then reads as the
    /// one warped to (IsFor, CanStop, TryWantedEvent), STOP cancels it, and a warp let run is back at real time
    /// a few seconds before its stop, the burn lead before the apoapsis.</summary>
    [Fact]
    public void ClockWarpsToTheApoapsisAndStopsItsLeadBeforeIt()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Low, High, 0, out var vessel);
        var sim = SimWorld.Flight(world);
        var timeline = new HudEventTimeline();
        timeline.Refresh(world, vessel, new OrbitSummarySampler().Sample(world, vessel), default);
        Assert.True(timeline.TryFind(HudEventKind.Apoapsis, out var apoapsis));
        Assert.True(timeline.TryFind(HudEventKind.Periapsis, out var periapsis));

        Assert.Equal(WarpToRefusal.None, WarpToPlanner.TryRequest(world, sim.TimeWarp, in apoapsis, Lead));
        Assert.True(WarpToPlanner.IsFor(world, in apoapsis, Lead) && WarpToPlanner.CanStop(world));
        Assert.False(WarpToPlanner.IsFor(world, in periapsis, Lead));
        Assert.True(WarpToPlanner.TryWantedEvent(world, timeline, Lead, out var wanted));
        Assert.Equal(HudEventKind.Apoapsis, wanted.Kind);
        WarpToPlanner.Cancel(world);
        Assert.False(WarpToPlanner.CanStop(world) || WarpToPlanner.TryWantedEvent(world, timeline, Lead, out _));

        // A burning engine refuses the warp; an event closer than the stop margin does too.
        vessel.State.EngineOn = true;
        Assert.Equal(WarpToRefusal.EnginesFiring, WarpToPlanner.TryRequest(world, sim.TimeWarp, in apoapsis, Lead));
        vessel.State.EngineOn = false;
        var soon = new HudEvent(HudEventKind.Apoapsis, world.EvalTime + Lead + 5);
        Assert.Equal(WarpToRefusal.TooSoon, WarpToPlanner.Check(world, in soon, Lead));

        Assert.Equal(WarpToRefusal.None, WarpToPlanner.TryRequest(world, sim.TimeWarp, in apoapsis, Lead));
        for (int i = 0; world.OrbitTapWarpTargetEvalTime != null; i++)
        {
            Assert.True(i < 20_000, "the warp never reaches its stop");
            sim.Tick(1.0 / 60);
        }
        // Real time is back for the last few seconds before the stop.
        double stop = apoapsis.EvalTime - Lead;
        Assert.InRange(world.EvalTime, stop - TimeWarp.OrbitTapWarpLeadSeconds - 1, stop);
        Assert.Equal(TimeWarp.RealTimeIndex, sim.TimeWarp.CommandedIndex);
        Assert.False(WarpToPlanner.CanStop(world));
    }

    /// <summary>ScriptAskPrompt shows the runner's pending question and queues the answer, which
    /// ScriptStatusPanel pumps into the control input for the flight program to read.</summary>
    [Fact]
    public void AProgramsQuestionIsAnsweredThroughTheInputQueue()
    {
        var type = ProgramActionTypes.ValueType(ActionKind.SetThrottle)!.Value;
        var program = new FlightProgram("Ask", [new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
        [
            new ProgramBlock("ask", ProgramBlockKind.AskPlayer, name: "power", message: "How much throttle?"),
            new ProgramBlock("set", ProgramBlockKind.Action, new ProgramAction(ActionKind.SetThrottle),
                value: ProgramExpression.Named("p", ProgramExpressionKind.Parameter, "power", type)),
        ])], parameters: [new ProgramParameter("power", "Power", type, 0.2, 0, 1)]);
        var world = SimWorld.OnPad(SimWorld.Rocket(), out var vessel);
        var sim = SimWorld.Flight(world);
        Assert.True(new FlightProgramLaunch(program, armed: true).InstallOn(world, vessel));
        var runner = Assert.IsType<FlightProgramRunner>(vessel.Autopilot);
        var inputs = new ProgramInputQueue();
        void Frame() { inputs.Pump(sim.Input, world.ActiveVesselId, runner); sim.Tick(1.0 / 60); }

        Frame();
        Assert.True(runner.TryGetPendingAsk(out var ask));
        Assert.Equal(("How much throttle?", "Power", 0.2, 0.0, 1.0), (ask.Prompt, ask.Label, ask.Current, ask.Minimum, ask.Maximum));
        double before = vessel.State.Throttle;
        // An answer queued for another craft is dropped, and the question stays open.
        inputs.EnqueueParameter("someone-else", runner, FlightProgram.AskAnswerName, 0.9);
        Frame();
        Assert.Equal(0, inputs.Count);
        Assert.True(runner.TryGetPendingAsk(out _));
        Assert.Equal(before, vessel.State.Throttle);

        inputs.EnqueueParameter(vessel.Id, runner, FlightProgram.AskAnswerName, 0.7);
        Frame();
        Frame();
        Assert.False(runner.TryGetPendingAsk(out _));
        Assert.Equal(0.7, vessel.State.Throttle, 9);
    }

    /// <summary>HudWindowManagerController writes moves and resizes into the settings' HudLayout and saves the
    /// settings; the share-code dialog passes the layout on and refuses what is not one.</summary>
    [Fact]
    public void WindowsKeepTheirPlaceAcrossARestartAndAShareCode()
    {
        var root = Directory.CreateTempSubdirectory("garleza-hud-").FullName;
        try
        {
            var store = new UserSettingsStore(root);
            var settings = store.Load();
            var layout = settings.Hud.Desktop;
            var moved = new HudWindowState { InstrumentId = HudInstrumentIds.Orbit, Anchor = HudAnchor.BottomLeft,
                OffsetX = 40, OffsetY = 80, Width = 320, Height = 210, Collapsed = true };
            layout.SetShown(HudInstrumentIds.Orbit, true);
            layout.SetWindow(moved);
            layout.SetWindow(moved with { InstrumentId = "no such instrument" });
            layout.ScalePercent = 125;
            store.Save(settings);

            var back = new UserSettingsStore(root).Load().Hud.Desktop;
            Assert.Equal(moved, back.Window(HudInstrumentIds.Orbit));
            Assert.Null(back.Window("no such instrument"));
            Assert.Equal((true, 125), (back.ShownOverride(HudInstrumentIds.Orbit), back.ScalePercent));

            var pasted = HudLayoutCodec.TryDecodeShareCode(HudLayoutCodec.EncodeShareCode(back), false, out _);
            Assert.Equal(moved, pasted!.Window(HudInstrumentIds.Orbit));
            Assert.Null(HudLayoutCodec.TryDecodeShareCode("hello", false, out var error));
            Assert.NotEmpty(error);
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
