using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
    /// <summary>
    /// Builds a display-only program that puts many block kinds in one place: ask, act, when, off,
    /// repeat with next and stop, operate, and end-run, plus message and error stacks. Blocks refer
    /// to one another only by name, so renaming one side means renaming the other.
    /// </summary>
    private static FlightProgram BuildAdditionsProgramPreview()
    {
        // One number type is shared by the variables, the loop variable, the operation parameter
        // and its result, so those places agree on type.
        var number = ProgramType.Number(ProgramUnit.None);
        var next = 0;
        // Order matters: the ask block first reads "Docking range", and the two guidance blocks
        // set a target before the "close" condition tests has_target.
        var blocks = new[]
        {
            new ProgramBlock(
                "ask",
                ProgramBlockKind.Ask,
                Action: null,
                Duration: null,
                Period: null,
                Condition: null,
                TargetName: "Docking range",
                Text: "How close should we dock?",
                MissionTask: null,
                Blocks: null,
                ElseBlocks: null,
                Outputs: null,
                OutputsLiveRow: false,
                StoppedColor: ProgramColor.Default,
                Looped: false,
                IsCapture: false,
                IsCondition: false,
                IsWarp: false,
                Expandable: true),
            new ProgramBlock(
                "lock",
                ProgramBlockKind.Act,
                Action: new ProgramAction(
                    ActionKind.SetHeadingHoldMode,
                    DurationSeconds: 0,
                    ProgramName: null,
                    Payload: null,
                    HoldMode: SasHoldMode.ManualWheel,
                    Sound: ProgramSound.None,
                    TargetChoice: ProgramTargetChoice.None,
                    TargetName: null),
                IsCondition: false),
            new ProgramBlock(
                "target",
                ProgramBlockKind.Act,
                Action: new ProgramAction(
                    ActionKind.SetGuidanceTarget,
                    DurationSeconds: 0,
                    ProgramName: null,
                    Payload: null,
                    HoldMode: SasHoldMode.ManualWheel,
                    Sound: ProgramSound.None,
                    TargetChoice: ProgramTargetChoice.VesselName,
                    TargetName: "Station Alpha"),
                IsCondition: false),
            new ProgramBlock(
                "close",
                ProgramBlockKind.When,
                Action: null,
                Duration: null,
                Period: null,
                Condition: Expression(
                    "has_target and target_distance < 2000 m",
                    ProgramType.Boolean),
                TargetName: null,
                Text: null,
                MissionTask: null,
                Blocks: new[]
                {
                    new ProgramBlock(
                        "report",
                        ProgramBlockKind.Report,
                        Action: null,
                        Duration: null,
                        Period: null,
                        Condition: null,
                        TargetName: null,
                        Text: "[target_distance] away, closing at [target_closing_speed]",
                        MissionTask: null,
                        Blocks: null,
                        ElseBlocks: null,
                        Outputs: null,
                        OutputsLiveRow: false,
                        StoppedColor: ProgramColor.Default,
                        Looped: false,
                        IsCapture: false,
                        IsCondition: false,
                        IsWarp: false,
                        Expandable: false),
                },
                ElseBlocks: null,
                Outputs: null,
                OutputsLiveRow: false,
                StoppedColor: ProgramColor.Default,
                Looped: false,
                IsCapture: false,
                IsCondition: true,
                IsWarp: false,
                Expandable: false),
            new ProgramBlock(
                "off",
                ProgramBlockKind.Off,
                Action: null,
                Duration: null,
                Period: null,
                Condition: null,
                TargetName: null,
                Text: "warp test",
                MissionTask: null,
                Blocks: new[]
                {
                    new ProgramBlock(
                        "warp",
                        ProgramBlockKind.Act,
                        Action: new ProgramAction(
                            ActionKind.TimeWarpBy,
                            DurationSeconds: 0,
                            ProgramName: null,
                            Payload: null,
                            HoldMode: SasHoldMode.ManualWheel,
                            Sound: ProgramSound.None,
                            TargetChoice: ProgramTargetChoice.None,
                            TargetName: null),
                        Duration: ProgramExpression.Constant(
                            "w",
                            3,
                            ProgramUnit.None),
                        IsCondition: false),
                },
                IsCondition: false),
            new ProgramBlock(
                "unlock",
                ProgramBlockKind.Act,
                Action: new ProgramAction(
                    ActionKind.ReleaseGuidanceTarget,
                    DurationSeconds: 0,
                    ProgramName: null,
                    Payload: null,
                    HoldMode: SasHoldMode.ManualWheel,
                    Sound: ProgramSound.None,
                    TargetChoice: ProgramTargetChoice.None,
                    TargetName: null),
                IsCondition: false),
            new ProgramBlock(
                "passes",
                ProgramBlockKind.Repeat,
                Action: null,
                Duration: ProgramExpression.Constant(
                    "passes-count",
                    5,
                    ProgramUnit.None),
                Period: ProgramExpression.Named(
                    "passes-into",
                    ProgramExpressionKind.VariableWrite,
                    "pass",
                    number),
                TargetName: null,
                Text: null,
                MissionTask: null,
                Blocks: new[]
                {
                    new ProgramBlock(
                        "skip-first",
                        ProgramBlockKind.When,
                        Action: null,
                        Duration: null,
                        Period: null,
                        Condition: Expression(
                            "pass-early",
                            ProgramExpressionKind.GreaterThanOrEqual,
                            2),
                        TargetName: null,
                        Text: null,
                        MissionTask: null,
                        Blocks: new[]
                        {
                            new ProgramBlock(
                                "next-pass",
                                ProgramBlockKind.Next,
                                Action: null,
                                Duration: null,
                                Period: null,
                                Condition: null,
                                TargetName: null,
                                Text: null,
                                MissionTask: null,
                                Blocks: null,
                                ElseBlocks: null,
                                Outputs: null,
                                OutputsLiveRow: false,
                                StoppedColor: ProgramColor.Default,
                                Looped: false,
                                IsCapture: false,
                                IsCondition: false,
                                IsWarp: false,
                                Expandable: false),
                        },
                        IsCondition: true),
                    new ProgramBlock(
                        "enough",
                        ProgramBlockKind.When,
                        Action: null,
                        Duration: null,
                        Period: null,
                        Condition: Expression(
                            "pass-late",
                            ProgramExpressionKind.GreaterThan,
                            3),
                        TargetName: null,
                        Text: null,
                        MissionTask: null,
                        Blocks: new[]
                        {
                            new ProgramBlock(
                                "leave",
                                ProgramBlockKind.Stop,
                                Action: null,
                                Duration: null,
                                Period: null,
                                Condition: null,
                                TargetName: null,
                                Text: null,
                                MissionTask: null,
                                Blocks: null,
                                ElseBlocks: null,
                                Outputs: null,
                                OutputsLiveRow: false,
                                StoppedColor: ProgramColor.Default,
                                Looped: false,
                                IsCapture: false,
                                IsCondition: false,
                                IsWarp: false,
                                Expandable: false),
                        },
                        IsCondition: true),
                },
                IsCondition: false),
            new ProgramBlock(
                "double-it",
                ProgramBlockKind.Operate,
                Action: null,
                Duration: null,
                Period: ProgramExpression.Named(
                    "double-into",
                    ProgramExpressionKind.VariableWrite,
                    "doubled",
                    number),
                TargetName: "double",
                Text: null,
                MissionTask: null,
                Blocks: null,
                ElseBlocks: null,
                Outputs: new[]
                {
                    ProgramExpression.Constant(
                        "double-arg",
                        21,
                        ProgramUnit.None),
                },
                IsCondition: false),
            new ProgramBlock(
                "stop-here",
                ProgramBlockKind.EndRun,
                Action: null,
                Duration: null,
                Period: null,
                Condition: null,
                TargetName: null,
                Text: null,
                MissionTask: null,
                Blocks: null,
                ElseBlocks: null,
                Outputs: null,
                OutputsLiveRow: false,
                StoppedColor: ProgramColor.Default,
                Looped: false,
                IsCapture: false,
                IsCondition: false,
                IsWarp: false,
                Expandable: false),
        };
        // Each stack has its own Y offset (0, 520, 760) so the stacks sit apart vertically.
        return new FlightProgram(
            "Rendezvous",
            EventStacks: new[]
            {
                new ProgramEventStack(
                    "launch",
                    "On launch",
                    ProgramEventKind.Launched,
                    blocks,
                    Condition: null,
                    Sender: null,
                    TargetName: null,
                    Text: null,
                    X: 0,
                    Y: 0,
                    StoppedColor: ProgramColor.Default,
                    Looped: false,
                    DefaultOpen: false),
                new ProgramEventStack(
                    "ping",
                    "On ping",
                    ProgramEventKind.MessageReceived,
                    new[]
                    {
                        new ProgramBlock(
                            "reply",
                            ProgramBlockKind.Act,
                            Action: new ProgramAction(
                                ActionKind.SetGuidanceTarget,
                                DurationSeconds: 0,
                                ProgramName: null,
                                Payload: null,
                                HoldMode: SasHoldMode.ManualWheel,
                                Sound: ProgramSound.None,
                                TargetChoice: ProgramTargetChoice.Sender,
                                TargetName: null),
                            IsCondition: false),
                    },
                    Condition: null,
                    Sender: "ping",
                    TargetName: null,
                    Text: null,
                    X: 0,
                    Y: 520,
                    StoppedColor: ProgramColor.Default,
                    Looped: false,
                    DefaultOpen: true),
                new ProgramEventStack(
                    "failed",
                    "On error",
                    ProgramEventKind.ProgramError,
                    new[]
                    {
                        new ProgramBlock(
                            "report-error",
                            ProgramBlockKind.Report,
                            Action: null,
                            Duration: null,
                            Period: null,
                            Condition: null,
                            TargetName: null,
                            Text: "A calculation failed",
                            MissionTask: null,
                            Blocks: null,
                            ElseBlocks: null,
                            Outputs: null,
                            OutputsLiveRow: false,
                            StoppedColor: ProgramColor.Default,
                            Looped: false,
                            IsCapture: true,
                            IsCondition: false,
                            IsWarp: false,
                            Expandable: false),
                    },
                    Condition: null,
                    Sender: null,
                    TargetName: null,
                    Text: null,
                    X: 0,
                    Y: 760,
                    StoppedColor: ProgramColor.Default,
                    Looped: false,
                    DefaultOpen: false),
            },
            Parameters: new[]
            {
                new ProgramParameter(
                    "Docking range",
                    "Docking range",
                    ProgramType.Number(ProgramUnit.Metres),
                    2000,
                    100,
                    50000,
                    true,
                    false),
            },
            Variables: new[]
            {
                new ProgramVariable(
                    "Fuel Left",
                    number,
                    ProgramExpression.Constant(
                        "fuel",
                        0,
                        ProgramUnit.None)),
                new ProgramVariable(
                    "pass",
                    number,
                    ProgramExpression.Constant(
                        "pass-start",
                        0,
                        ProgramUnit.None)),
                new ProgramVariable(
                    "doubled",
                    number,
                    ProgramExpression.Constant(
                        "doubled-start",
                        0,
                        ProgramUnit.None)),
            },
            Operations: new[]
            {
                new ProgramOperation(
                    "double",
                    Parameters: new[]
                    {
                        new ProgramParameter(
                            "amount",
                            "Amount",
                            number,
                            1,
                            double.NegativeInfinity,
                            double.PositiveInfinity,
                            true,
                            false),
                    },
                    Blocks: new[]
                    {
                        new ProgramBlock(
                            "set-result",
                            ProgramBlockKind.Set,
                            Action: null,
                            Duration: ProgramExpression.Apply(
                                "amount-twice",
                                ProgramExpressionKind.Multiply,
                                number,
                                ProgramExpression.Named(
                                    "amount-read",
                                    ProgramExpressionKind.VariableRead,
                                    "amount",
                                    number),
                                ProgramExpression.Constant(
                                    "two",
                                    2,
                                    ProgramUnit.None)),
                            Period: null,
                            TargetName: "result",
                            Text: null,
                            MissionTask: null,
                            Blocks: null,
                            ElseBlocks: null,
                            Outputs: null,
                            OutputsLiveRow: false,
                            StoppedColor: ProgramColor.Default,
                            Looped: false,
                            IsCapture: false,
                            IsCondition: false,
                            IsWarp: false,
                            Expandable: false),
                        new ProgramBlock(
                            "give-back",
                            ProgramBlockKind.Return,
                            Action: null,
                            Duration: ProgramExpression.Named(
                                "result-read",
                                ProgramExpressionKind.VariableRead,
                                "result",
                                number),
                            Period: null,
                            Condition: null,
                            TargetName: null,
                            Text: null,
                            MissionTask: null,
                            Blocks: null,
                            ElseBlocks: null,
                            Outputs: null,
                            OutputsLiveRow: false,
                            StoppedColor: ProgramColor.Default,
                            Looped: false,
                            IsCapture: false,
                            IsCondition: false,
                            IsWarp: false,
                            Expandable: false),
                    },
                    Locals: new[]
                    {
                        new ProgramVariable(
                            "result",
                            number,
                            ProgramExpression.Constant(
                                "result-start",
                                0,
                                ProgramUnit.None)),
                    },
                    ResultType: number),
            });
    }

    /// <summary>
    /// When switchType is true, the prompt asks for the Boolean "Armed" setting. Otherwise it asks
    /// for the metre-valued "Target altitude".
    /// </summary>
    private static void ShowAskPromptPreview(Node host, bool switchType)
    {
        // This scene is separate from the one shown in the game; only the prompt preview reads
        // from it.
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // The vessel starts 200000 m above the surface, matching the 200000 first value of the
        // "Target altitude" parameter below.
        var radius = earth.Radius + 200000;
        // Velocity is perpendicular to position and has size sqrt(mu / r), the speed for a
        // circular orbit at radius r, so the vessel does not drift while the preview runs.
        var vessel = new Vessel(
            "ask",
            earth,
            new VesselState
            {
                Position = new Vec2D(radius, 0),
                Velocity = new Vec2D(0, Math.Sqrt(earth.Mu / radius)),
            });
        // The world holds only this vessel, and the same id is passed again so the world and the
        // runner refer to one vessel.
        var world = new WorldState(
            system,
            new List<Vessel> { vessel },
            vessel.Id);
        var simulator = new Simulator(world);
        // The ask block's TargetName must equal the name of one of the parameters declared below.
        // Both parameters are declared in every case, so either value of switchType finds its
        // parameter.
        var program = new FlightProgram(
            "Ask",
            EventStacks: new[]
            {
                new ProgramEventStack(
                    "go",
                    "Go",
                    ProgramEventKind.Launched,
                    new[]
                    {
                        new ProgramBlock(
                            "ask",
                            ProgramBlockKind.Ask,
                            Action: null,
                            Duration: null,
                            Period: null,
                            Condition: null,
                            TargetName: switchType
                                ? "Armed"
                                : "Target altitude",
                            Text: switchType
                                ? "Arm the separation?"
                                : "How high should the orbit be?",
                            MissionTask: null,
                            Blocks: null,
                            ElseBlocks: null,
                            Outputs: null,
                            OutputsLiveRow: false,
                            StoppedColor: ProgramColor.Default,
                            Looped: false,
                            IsCapture: false,
                            IsCondition: false,
                            IsWarp: false,
                            Expandable: false),
                    },
                    Condition: null,
                    Sender: null,
                    TargetName: null,
                    Text: null,
                    X: 0,
                    Y: 0,
                    StoppedColor: ProgramColor.Default,
                    Looped: false,
                    DefaultOpen: false),
            },
            Parameters: new[]
            {
                new ProgramParameter(
                    "Target altitude",
                    "Target altitude",
                    ProgramType.Number(ProgramUnit.Metres),
                    200000,
                    100000,
                    2000000,
                    true,
                    false),
                new ProgramParameter(
                    "Armed",
                    "Armed",
                    ProgramType.Boolean,
                    0,
                    double.NegativeInfinity,
                    double.PositiveInfinity,
                    true,
                    false),
            });
        // The runner is bound and attached before any tick, so the ticks below run with the
        // program in place.
        var runner = new FlightProgramRunner(program);
        runner.BindVessel(vessel.Id);
        // The simulator reaches the program through the vessel's Autopilot. Without this line the
        // ticks would move the vessel but leave the program idle.
        vessel.Autopilot = runner;
        // Three ticks of 1/60 s, 0.05 s in all, let the launch stack start and reach its ask block
        // before the prompt reads the runner.
        for (var tick = 0; tick < 3; tick++)
        {
            simulator.Tick(1d / 60d, double.PositiveInfinity);
        }

        // The input queue starts empty, so the prompt shows only what the runner itself has
        // produced.
        var prompt = new ScriptAskPrompt();
        prompt.Update(
            runner,
            simulator,
            host,
            new ProgramInputQueue(),
            vessel.Id,
            preview: true);
    }
}
