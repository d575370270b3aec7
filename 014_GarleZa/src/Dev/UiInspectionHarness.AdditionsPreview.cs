/*
 * Builds two preview fixtures for the UI inspection harness, each from scratch with no state
 * shared between them. BuildAdditionsProgramPreview returns a "Rendezvous" FlightProgram that
 * gathers many block kinds into one structure: an ask prompt, actions, a parsed condition, a
 * disabled group, a repeat loop with continue and break, an operation call and a stop, plus
 * message and error event stacks. ShowAskPromptPreview puts a single vessel in circular orbit
 * around Earth and binds a one-block program to it as autopilot. It advances the simulator a few
 * ticks, then hands the runner, simulator and host node to a ScriptAskPrompt.
 */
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
    /// Returns the program without running it. Its On launch stack, parameter, variables and
    /// "double" operation refer to each other only by name, so those names must stay in step.
    /// </summary>
    private static FlightProgram BuildAdditionsProgramPreview()
    {
        // A unitless number type reused for the loop variable, the declared variables, and the
        // operation's parameter, local and return type.
        var number = ProgramType.Number(ProgramUnit.Scalar);
        // Captured by the Expression local function and post-incremented, so the first parsed node
        // id is "additions-0", the next "additions-1", and so on.
        var next = 0;
        // A condition written as a formula, its ids numbered from the shared counter.
        ProgramExpression Expression(string formula, ProgramType type) =>
            ProgramFormula.Parse(formula, type, Array.Empty<ProgramFormulaName>(), () => "additions-" + next++).Expression;
        // The loop variable "pass" compared with a whole number.
        ProgramExpression PassCompared(string id, ProgramExpressionKind comparison, double bound) =>
            ProgramExpression.Apply(id, comparison, ProgramType.Boolean,
                ProgramExpression.Named(id + "-pass", ProgramExpressionKind.Variable, "pass", number),
                ProgramExpression.Constant(id + "-bound", bound));
        // The On launch blocks in run order. "ask" names the declared "Docking range" parameter.
        // The Disabled block wraps a warp action whose value is the constant 3. "passes" repeats 5
        // times and writes its counter into the variable "pass". The inner checks compare pass
        // with 2 (GreaterOrEqual, ending in ContinueLoop) and with 3 (Greater, ending in
        // BreakLoop). "double-it" calls the operation "double" with 21 and names "doubled" as the
        // variable to receive the result. StopEvent is the stack's last block.
        var blocks = new[]
        {
            new ProgramBlock(
                "ask",
                ProgramBlockKind.AskPlayer,
                name: "Docking range",
                message: "How close should we dock?"),
            new ProgramBlock(
                "lock",
                ProgramBlockKind.Action,
                action: new ProgramAction(
                    ActionKind.SetSasMode,
                    sasMode: SasHoldMode.Hold)),
            new ProgramBlock(
                "target",
                ProgramBlockKind.Action,
                action: new ProgramAction(
                    ActionKind.SetTargetVessel,
                    target: ProgramTargetChoice.Named,
                    targetName: "Station Alpha")),
            new ProgramBlock(
                "close",
                ProgramBlockKind.If,
                condition: Expression(
                    "has_target and target_distance < 2000 m",
                    ProgramType.Boolean),
                body: new[]
                {
                    new ProgramBlock(
                        "report",
                        ProgramBlockKind.Log,
                        message: "[target_distance] away, closing at [target_closing_speed]"),
                }),
            new ProgramBlock(
                "off",
                ProgramBlockKind.Disabled,
                message: "warp test",
                body: new[]
                {
                    new ProgramBlock(
                        "warp",
                        ProgramBlockKind.Action,
                        action: new ProgramAction(ActionKind.SetWarpIndex),
                        value: ProgramExpression.Constant(
                            "w",
                            3,
                            ProgramUnit.Scalar)),
                }),
            new ProgramBlock(
                "unlock",
                ProgramBlockKind.Action,
                action: new ProgramAction(
                    ActionKind.SetNavTarget,
                    target: ProgramTargetChoice.None)),
            new ProgramBlock(
                "passes",
                ProgramBlockKind.Repeat,
                value: ProgramExpression.Constant(
                    "passes-count",
                    5,
                    ProgramUnit.Scalar),
                secondaryValue: ProgramExpression.Named(
                    "passes-into",
                    ProgramExpressionKind.Variable,
                    "pass",
                    number),
                body: new[]
                {
                    new ProgramBlock(
                        "skip-first",
                        ProgramBlockKind.If,
                        condition: PassCompared(
                            "pass-early",
                            ProgramExpressionKind.GreaterOrEqual,
                            2),
                        body: new[]
                        {
                            new ProgramBlock(
                                "next-pass",
                                ProgramBlockKind.ContinueLoop),
                        }),
                    new ProgramBlock(
                        "enough",
                        ProgramBlockKind.If,
                        condition: PassCompared(
                            "pass-late",
                            ProgramExpressionKind.Greater,
                            3),
                        body: new[]
                        {
                            new ProgramBlock(
                                "leave",
                                ProgramBlockKind.BreakLoop),
                        }),
                }),
            new ProgramBlock(
                "double-it",
                ProgramBlockKind.CallOperation,
                secondaryValue: ProgramExpression.Named(
                    "double-into",
                    ProgramExpressionKind.Variable,
                    "doubled",
                    number),
                name: "double",
                arguments: new[]
                {
                    ProgramExpression.Constant(
                        "double-arg",
                        21,
                        ProgramUnit.Scalar),
                }),
            new ProgramBlock(
                "stop-here",
                ProgramBlockKind.StopEvent),
        };
        // The three stacks sit at canvas y 0, 520 and 760. The OnMessage stack is keyed on the
        // message "ping" and targets the sender. The OnError stack only logs. The variables "pass"
        // and "doubled" are declared so the loop and call blocks have existing names to write
        // into. The operation's SetVariable block multiplies its "amount" argument by the constant
        // 2 into the local "result", so the argument 21 gives 42.
        return new FlightProgram(
            "Rendezvous",
            eventStacks: new[]
            {
                new ProgramEventStack(
                    "launch",
                    "On launch",
                    ProgramEventKind.OnStart,
                    blocks,
                    canvasX: 0,
                    canvasY: 0),
                new ProgramEventStack(
                    "ping",
                    "On ping",
                    ProgramEventKind.OnMessage,
                    new[]
                    {
                        new ProgramBlock(
                            "reply",
                            ProgramBlockKind.Action,
                            action: new ProgramAction(
                                ActionKind.SetTargetVessel,
                                target: ProgramTargetChoice.MessageSender)),
                    },
                    message: "ping",
                    canvasX: 0,
                    canvasY: 520),
                new ProgramEventStack(
                    "failed",
                    "On error",
                    ProgramEventKind.OnError,
                    new[]
                    {
                        new ProgramBlock(
                            "report-error",
                            ProgramBlockKind.Log,
                            message: "A calculation failed"),
                    },
                    canvasX: 0,
                    canvasY: 760),
            },
            parameters: new[]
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
            variables: new[]
            {
                new ProgramVariable(
                    "Fuel Left",
                    number,
                    ProgramExpression.Constant(
                        "fuel",
                        0,
                        ProgramUnit.Scalar)),
                new ProgramVariable(
                    "pass",
                    number,
                    ProgramExpression.Constant(
                        "pass-start",
                        0,
                        ProgramUnit.Scalar)),
                new ProgramVariable(
                    "doubled",
                    number,
                    ProgramExpression.Constant(
                        "doubled-start",
                        0,
                        ProgramUnit.Scalar)),
            },
            operations: new[]
            {
                new ProgramOperation(
                    "double",
                    parameters: new[]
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
                    blocks: new[]
                    {
                        new ProgramBlock(
                            "set-result",
                            ProgramBlockKind.SetVariable,
                            value: ProgramExpression.Apply(
                                "amount-twice",
                                ProgramExpressionKind.Multiply,
                                number,
                                ProgramExpression.Named(
                                    "amount-read",
                                    ProgramExpressionKind.OperationArgument,
                                    "amount",
                                    number),
                                ProgramExpression.Constant(
                                    "two",
                                    2,
                                    ProgramUnit.Scalar)),
                            name: "result"),
                        new ProgramBlock(
                            "give-back",
                            ProgramBlockKind.Return,
                            value: ProgramExpression.Named(
                                "result-read",
                                ProgramExpressionKind.OperationArgument,
                                "result",
                                number)),
                    },
                    locals: new[]
                    {
                        new ProgramVariable(
                            "result",
                            number,
                            ProgramExpression.Constant(
                                "result-start",
                                0,
                                ProgramUnit.Scalar)),
                    },
                    returnType: number),
            });
    }

    /// <summary>
    /// Shows the ask prompt on a live runner. switchType chooses between the Boolean parameter
    /// "Armed" and the metre-typed "Target altitude", so both prompt variants can be viewed.
    /// </summary>
    private static void ShowAskPromptPreview(Node host, bool switchType)
    {
        // A fresh standard system, so the preview never touches any other simulation.
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // The orbit radius is Earth's radius plus 200000.
        var radius = earth.Radius + 200000;
        // Placed on the +x axis with velocity along +y of magnitude sqrt(mu / r), the
        // circular-orbit speed at that radius. This keeps the vessel in a steady orbit while the
        // simulator ticks.
        var vessel = new Vessel(
            "ask",
            earth,
            new VesselState
            {
                Position = new Vec2D(radius, 0),
                Velocity = new Vec2D(0, Math.Sqrt(earth.Mu / radius)),
            });
        // A world holding only this vessel, whose id is also passed to the world.
        var world = new WorldState(
            system,
            new List<Vessel> { vessel },
            vessel.Id);
        var simulator = new Simulator(world);
        // The ask block's name must equal the name of one of the parameters declared below.
        // Both parameters are declared in every case, so either value of switchType finds its
        // parameter.
        var program = new FlightProgram(
            "Ask",
            eventStacks: new[]
            {
                new ProgramEventStack(
                    "go",
                    "Go",
                    ProgramEventKind.OnStart,
                    new[]
                    {
                        new ProgramBlock(
                            "ask",
                            ProgramBlockKind.AskPlayer,
                            name: switchType
                                ? "Armed"
                                : "Target altitude",
                            message: switchType
                                ? "Arm the separation?"
                                : "How high should the orbit be?"),
                    },
                    canvasX: 0,
                    canvasY: 0),
            },
            parameters: new[]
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
        // The runner is bound to the vessel's id and set as its autopilot before any tick, so the
        // simulator's ticks drive the program from its OnStart stack.
        var runner = new FlightProgramRunner(program);
        runner.BindVessel(vessel.Id);
        vessel.Autopilot = runner;
        // Three steps of 1/60 each, 0.05 in total, advance the simulation before the prompt reads
        // the runner's state.
        for (var tick = 0; tick < 3; tick++)
        {
            simulator.Tick(1d / 60d, double.PositiveInfinity);
        }

        // The prompt gets a new, empty input queue and networked set to false, with host passed as
        // the node argument.
        var prompt = new ScriptAskPrompt();
        prompt.Update(
            runner,
            simulator,
            host,
            new ProgramInputQueue(),
            vessel.Id,
            networked: false);
    }
}
