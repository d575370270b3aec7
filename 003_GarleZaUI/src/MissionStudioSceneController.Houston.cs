/*
 * Builds a fixed sample flight program by nesting constructor calls and ProgramExpression factory
 * calls into a single FlightProgram, with no state of its own between calls. The launch event
 * lists one block of nearly every kind the editor offers: variable set, log, verbose trace,
 * comment, waits, a conditional, a message send, a button text change, several vessel actions and
 * four guidance tasks. Around that event sit a player-signal event, three declared variables, one
 * procedure with a single part parameter, and six role bindings. The only values taken from
 * elsewhere in the class are DefaultGuidanceTimeLimitSeconds and DefaultArrowStep, so changing
 * either one changes the matching blocks here.
 */
using System.Collections.Generic;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Builds a new, editable program on every call, so a caller may modify the
    /// result without affecting later calls. The launch event holds the sample blocks at position
    /// 120, 80, and the "Go" button event has no blocks of its own. The procedure's "part"
    /// parameter defaults to 0 with a range running from negative to positive infinity. Roles map
    /// each role name to part ids and a part type: for example "engines" to "p3" as engine_hawk,
    /// and "source tank" to "p2" as fuel_tank.
    /// </summary>
    internal static FlightProgram HoustonInspectionProgram()
    {
        // One number type in metres per second is shared by the "source" log expression and by the
        // "dv" and "other" variable declarations. Their zero initial values take their unit from
        // numberType.Unit, so a unit change here carries through to all of them. The "set" block's
        // constant of 100 names ProgramUnit.MetresPerSecond directly and does not follow a change
        // made here.
        ProgramType numberType = ProgramType.Number(ProgramUnit.MetresPerSecond);
        // The one burn description is handed both to GuidanceParameters.Defaults below and to the
        // "burn" block's guidance argument. The block's task and its default argument list
        // therefore come from the same settings: a prograde delta-v burn of 100, limited to the
        // class's default guidance time. The "voyage", "landing" and "ascent" blocks each build
        // their own GuidanceTaskSpec inline and do not share this one.
        GuidanceTaskSpec guidanceTask = new()
        {
            Kind = GuidanceTaskKind.ExecuteBurn,
            Burn = BurnKind.DeltaVPrograde,
            DeltaV = 100d,
            TimeoutSeconds = DefaultGuidanceTimeLimitSeconds,
        };
        // The default arguments are computed ahead of the program literal, after guidanceTask is
        // fully initialised, and are then passed as the "burn" block's arguments. The "burn"
        // string given here is the same as that block's id. If the block is renamed, this call
        // needs the same new name to keep the two together.
        IReadOnlyList<ProgramExpression> defaultGuidanceParameters = GuidanceParameters.Defaults("burn", guidanceTask);
        // Blocks refer to each other only through strings, so a rename must be made in every place
        // that uses the name. The "set", "source" and "verbose" blocks name the variables declared
        // below. The part sensors and the transfer action name roles ("engines", "canopies",
        // "battery", "source tank", "destination tank") rather than part ids. The button style's
        // "go" matches the key of the touch-button event, and the procedure's lights sensor reads
        // its own "part" parameter. Every block and expression in this program carries a distinct
        // id. The "message" value adds 2 and 3, giving a dimensionless 5. The ascent parameters
        // repeat the 150000 m of TargetAltitudeM with a delta-v of 0 and the default time limit,
        // so changing the altitude in only one of the two places leaves them disagreeing.
        return new(
            "Houston guidance",
            [
                new(
                    "launch",
                    "On launch",
                    ProgramEventKind.OnStart,
                    [
                        new(
                            "set",
                            ProgramBlockKind.SetVariable,
                            name: "dv",
                            value: ProgramExpression.Constant("set-value", 100d, ProgramUnit.MetresPerSecond)),
                        new(
                            "source",
                            ProgramBlockKind.Log,
                            value: ProgramExpression.Named(
                                "source-value",
                                ProgramExpressionKind.Variable,
                                "other",
                                numberType),
                            message: "Impulse"),
                        new(
                            "burn",
                            ProgramBlockKind.Guidance,
                            guidance: guidanceTask,
                            body: [
                                new("recovery", ProgramBlockKind.Log, message: "Burn failed; try another stage"),
                            ],
                            arguments: defaultGuidanceParameters),
                        new(
                            "verbose",
                            ProgramBlockKind.Verbose,
                            condition: ProgramExpression.Named(
                                "trace-flag",
                                ProgramExpressionKind.Variable,
                                "flag",
                                ProgramType.Boolean),
                            body: [
                                new("traced", ProgramBlockKind.Comment, message: "Focused trace"),
                            ]),
                        new(
                            "body",
                            ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.SensorValue("body-is", ProgramSensorKind.PrimaryBodyIs, "moon")),
                        new(
                            "axis",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.SetRotation),
                            value: ProgramExpression.Apply(
                                "axis-expression",
                                ProgramExpressionKind.Add,
                                ProgramType.Number(ProgramUnit.Scalar),
                                [
                                    ProgramExpression.Constant("axis-left", DefaultArrowStep, ProgramUnit.Scalar),
                                    ProgramExpression.Constant("axis-right", 0.2, ProgramUnit.Scalar),
                                ])),
                        new(
                            "pitch",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.HoldPitch, 0.2)),
                        new("stage", ProgramBlockKind.Action, action: new(ActionKind.StageNext)),
                        new(
                            "sas",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.SetSasMode),
                            arguments: [
                                ProgramExpression.Constant("offset", DefaultArrowStep, ProgramUnit.Radians),
                                ProgramExpression.Constant("calibration", 0.2, ProgramUnit.Radians),
                            ]),
                        new(
                            "chutes",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.DeployParachutes)),
                        new(
                            "message",
                            ProgramBlockKind.SendMessage,
                            value: ProgramExpression.Apply(
                                "data-expression",
                                ProgramExpressionKind.Add,
                                ProgramType.Number(ProgramUnit.Scalar),
                                [
                                    ProgramExpression.Constant("data-left", 2, ProgramUnit.Scalar),
                                    ProgramExpression.Constant("data-right", 3, ProgramUnit.Scalar),
                                ]),
                            message: "go"),
                        new(
                            "button-style",
                            ProgramBlockKind.SetButtonText,
                            name: "go",
                            message: ""),
                        new(
                            "transfer",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.StartFuelTransfer, role: "source tank"),
                            arguments: [ProgramExpression.PartRef("transfer-destination", "destination tank")]),
                        new(
                            "engine-state",
                            ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.Apply(
                                "engine-not",
                                ProgramExpressionKind.Not,
                                ProgramType.Boolean,
                                [
                                    ProgramExpression.PartSensorValue(
                                        "engine-has-fuel",
                                        ProgramSensorKind.EngineHasFuel,
                                        "engines"),
                                ])),
                        new(
                            "chute-state",
                            ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.PartSensorValue(
                                "chute-reefed",
                                ProgramSensorKind.ParachuteReefed,
                                "canopies")),
                        new(
                            "switch-state",
                            ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.PartSensorValue(
                                "battery-connected",
                                ProgramSensorKind.BatteryConnected,
                                "battery")),
                        new(
                            "craft-sensor",
                            ProgramBlockKind.If,
                            condition: ProgramExpression.Apply(
                                "warp-comparison",
                                ProgramExpressionKind.Greater,
                                ProgramType.Boolean,
                                [
                                    ProgramExpression.SensorValue("warp-rate", ProgramSensorKind.TimeWarpRate),
                                    ProgramExpression.Constant("warp-one", 1, ProgramUnit.Scalar),
                                ])),
                        new(
                            "guidance-outcome",
                            ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.SensorValue(
                                "guidance-result",
                                ProgramSensorKind.GuidanceOutcomeIs,
                                "None")),
                        new(
                            "voyage",
                            ProgramBlockKind.Guidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.AutoVoyage,
                                TargetBodyId = "moon",
                            }),
                        new(
                            "landing",
                            ProgramBlockKind.Guidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.PoweredLanding,
                            }),
                        new(
                            "ascent",
                            ProgramBlockKind.Guidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.AscentProfile,
                                TargetAltitudeM = 150000,
                            },
                            arguments: [
                                ProgramExpression.Constant("ascent-alt", 150000d, ProgramUnit.Metres),
                                ProgramExpression.Constant("ascent-dv", 0, ProgramUnit.MetresPerSecond),
                                ProgramExpression.Constant("ascent-time", DefaultGuidanceTimeLimitSeconds, ProgramUnit.Seconds),
                            ]),
                        new(
                            "target",
                            ProgramBlockKind.Action,
                            action: new(
                                ActionKind.SetTargetVessel,
                                0d,
                                null,
                                "moon",
                                target: ProgramTargetChoice.Named,
                                targetName: "Station")),
                    ],
                    condition: null,
                    message: null,
                    canvasX: 120,
                    canvasY: 80),
                new(
                    "button",
                    "Go",
                    ProgramEventKind.OnPlayerSignal,
                    [],
                    message: "go"),
            ],
            null,
            variables:
            [
                new(
                    "dv",
                    numberType,
                    ProgramExpression.Constant("dv-zero", 0, numberType.Unit)),
                new(
                    "other",
                    numberType,
                    ProgramExpression.Constant("other-zero", 0, numberType.Unit)),
                new(
                    "flag",
                    ProgramType.Boolean,
                    ProgramExpression.Flag("flag-zero", false)),
            ],
            operations:
            [
                new(
                    "inspect part",
                    [
                        new(
                            "part",
                            "Part",
                            ProgramType.Part,
                            0,
                            double.NegativeInfinity,
                            double.PositiveInfinity,
                            true,
                            false),
                    ],
                    [
                        new(
                            "part-parameter",
                            ProgramBlockKind.Log,
                            value: ProgramExpression.PartSensorValue(
                                "parameter-status",
                                ProgramSensorKind.LightsOn,
                                "part"),
                            message: "Part"),
                    ])],
            roles:
            [
                new RoleBinding("engines", ["p3"], "engine_hawk"),
                new("backup engines", ["backup-engine"], "engine_hawk"),
                new("canopies", ["canopy"], "parachute"),
                new("battery", ["battery"], "battery"),
                new("source tank", ["p2"], "fuel_tank"),
                new("destination tank", ["other-tank"], "fuel_tank"),
            ]);
    }
}
