using System.Collections.Generic;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Builds a new, editable program (readOnly is false) on every call, so a caller may modify the
    /// result without affecting later calls. The launch event holds the sample blocks at position
    /// 120, 80, and the "Go" button event has no blocks of its own. The procedure's "part"
    /// parameter defaults to 0 with a range running from negative to positive infinity. Roles map
    /// each role name to part ids and a part type: for example "engines" to "p3" as engine_hawk,
    /// and "source tank" to "p2" as fuel_tank.
    /// </summary>
    internal static FlightProgram HoustonInspectionProgram()
    {
        // Shared by the "dv" and "other" declarations and by the "source" expression. The zero
        // initial values use numberType.Unit, so changing the unit here moves all of them
        // together. The "set" block's 100 constant names MeterPerSecond on its own and would not
        // follow such a change.
        ProgramType numberType = ProgramType.Number(ProgramUnit.MeterPerSecond);
        // This one spec is used both by the burn block and by the default-parameter call, so the
        // DeltaV and TimeoutSeconds set here reach both. The 100 m/s delta-v equals the value the
        // first launch block assigns to "dv". The two are written separately, so they must be kept
        // in step by hand.
        GuidanceTaskSpec guidanceTask = new()
        {
            Kind = GuidanceTaskKind.Burn,
            Burn = BurnKind.Execute,
            DeltaV = 100d,
            TimeoutSeconds = DefaultGuidanceTimeLimitSeconds,
        };
        // The "burn" argument is the same id as the burn block this list is attached to. The list
        // is built from the spec before the program is constructed so that block can take it as
        // its parameters. The ascent block below writes its parameters out by hand instead.
        IReadOnlyList<ProgramExpression> defaultGuidanceParameters = GuidanceParameters.Defaults("burn", guidanceTask);
        // Blocks refer to each other only through strings, so a rename must be made in every place
        // that uses the name. The "set", "source" and "verbose" blocks name the variables declared
        // below. The part sensors and the transfer action name roles ("engines", "canopies",
        // "battery", "source tank", "destination tank") rather than part ids. The button style's
        // "go" matches the key of the touch-button event, and the procedure's mass sensor reads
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
                    ProgramEventKind.Launch,
                    [
                        new(
                            "set",
                            ProgramBlockKind.Changes,
                            variableName: "dv",
                            value: ProgramExpression.Constant("set-value", 100d, ProgramUnit.MeterPerSecond)),
                        new(
                            "source",
                            ProgramBlockKind.Comment,
                            value: ProgramExpression.Named(
                                "source-value",
                                ProgramExpressionKind.VariableValue,
                                "other",
                                numberType),
                            comment: "Impulse"),
                        new(
                            "burn",
                            ProgramBlockKind.LegacyGenericGuidance,
                            guidance: guidanceTask,
                            children: [
                                new("recovery", ProgramBlockKind.Comment, comment: "Burn failed; try another stage"),
                            ],
                            parameters: defaultGuidanceParameters),
                        new(
                            "verbose",
                            ProgramBlockKind.Trace,
                            condition: ProgramExpression.Named(
                                "trace-flag",
                                ProgramExpressionKind.VariableValue,
                                "flag",
                                ProgramType.Boolean),
                            children: [
                                new("traced", ProgramBlockKind.Comment, comment: "Focused trace"),
                            ]),
                        new(
                            "body",
                            ProgramBlockKind.SensorCondition,
                            condition: ProgramExpression.SensorValue("body-is", ProgramSensorKind.OrbitNearestBodyIs, "moon")),
                        new(
                            "axis",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.SetControl),
                            value: ProgramExpression.Apply(
                                "axis-expression",
                                ProgramExpressionKind.Add,
                                ProgramType.Number(ProgramUnit.Dimensionless),
                                [
                                    ProgramExpression.Constant("axis-left", DefaultArrowStep, ProgramUnit.Dimensionless),
                                    ProgramExpression.Constant("axis-right", 0.2, ProgramUnit.Dimensionless),
                                ])),
                        new(
                            "pitch",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.RequestAttitudeRate, 0.2)),
                        new("stage", ProgramBlockKind.Action, action: new(ActionKind.ActivateNextStage)),
                        new(
                            "sas",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.SetSasMode),
                            parameters: [
                                ProgramExpression.Constant("offset", DefaultArrowStep, ProgramUnit.PartOffset),
                                ProgramExpression.Constant("calibration", 0.2, ProgramUnit.PartOffset),
                            ]),
                        new(
                            "chutes",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.DeployParachutes)),
                        new(
                            "message",
                            ProgramBlockKind.Message,
                            value: ProgramExpression.Apply(
                                "data-expression",
                                ProgramExpressionKind.Add,
                                ProgramType.Number(ProgramUnit.Dimensionless),
                                [
                                    ProgramExpression.Constant("data-left", 2, ProgramUnit.Dimensionless),
                                    ProgramExpression.Constant("data-right", 3, ProgramUnit.Dimensionless),
                                ]),
                            comment: "go"),
                        new(
                            "button-style",
                            ProgramBlockKind.TouchButtonStyle,
                            variableName: "go",
                            comment: "go"),
                        new(
                            "transfer",
                            ProgramBlockKind.Action,
                            action: new(ActionKind.TransferPropellant, Target: "source tank"),
                            parameters: [ProgramExpression.PartRef("transfer-destination", "destination tank")]),
                        new(
                            "engine-state",
                            ProgramBlockKind.SensorCondition,
                            condition: ProgramExpression.Apply(
                                "engine-not",
                                ProgramExpressionKind.LogicalNot,
                                ProgramType.Boolean,
                                [
                                    ProgramExpression.PartSensorValue(
                                        "engine-has-fuel",
                                        ProgramSensorKind.EngineHasPropellant,
                                        "engines"),
                                ])),
                        new(
                            "chute-state",
                            ProgramBlockKind.SensorCondition,
                            condition: ProgramExpression.PartSensorValue(
                                "chute-reefed",
                                ProgramSensorKind.ParachuteReefed,
                                "canopies")),
                        new(
                            "switch-state",
                            ProgramBlockKind.SensorCondition,
                            condition: ProgramExpression.PartSensorValue(
                                "battery-connected",
                                ProgramSensorKind.ElectricalSwitchConnected,
                                "battery")),
                        new(
                            "craft-sensor",
                            ProgramBlockKind.CraftSensorCondition,
                            condition: ProgramExpression.Apply(
                                "warp-comparison",
                                ProgramExpressionKind.GreaterThan,
                                ProgramType.Boolean,
                                [
                                    ProgramExpression.SensorValue("warp-rate", ProgramSensorKind.TimeWarpRate),
                                    ProgramExpression.Constant("warp-one", 1, ProgramUnit.Dimensionless),
                                ])),
                        new(
                            "guidance-outcome",
                            ProgramBlockKind.SensorCondition,
                            condition: ProgramExpression.SensorValue(
                                "guidance-result",
                                ProgramSensorKind.GuidanceResult,
                                "None")),
                        new(
                            "voyage",
                            ProgramBlockKind.LegacyGenericGuidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.DepartToTarget,
                                TargetBodyId = "moon",
                            }),
                        new(
                            "landing",
                            ProgramBlockKind.LegacyGenericGuidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.Landing,
                            }),
                        new(
                            "ascent",
                            ProgramBlockKind.LegacyGenericGuidance,
                            guidance: new()
                            {
                                Kind = GuidanceTaskKind.ReachOrbit,
                                TargetAltitudeM = 150000,
                            },
                            parameters: [
                                ProgramExpression.Constant("ascent-alt", 150000d, ProgramUnit.Meter),
                                ProgramExpression.Constant("ascent-dv", 0, ProgramUnit.MeterPerSecond),
                                ProgramExpression.Constant("ascent-time", DefaultGuidanceTimeLimitSeconds, ProgramUnit.Second),
                            ]),
                        new(
                            "target",
                            ProgramBlockKind.Action,
                            action: new(
                                ActionKind.SetTarget,
                                0d,
                                null,
                                "moon",
                                TargetChoice: ProgramTargetChoice.CelestialBody,
                                Language: "Station")),
                    ],
                    condition: null,
                    key: null,
                    girderCondition: null,
                    positionX: 120,
                    positionY: 80),
                new(
                    "button",
                    "Go",
                    ProgramEventKind.TouchButtonPressed,
                    [],
                    key: "go"),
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
            procedures:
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
                            ProgramBlockKind.Comment,
                            value: ProgramExpression.PartSensorValue(
                                "parameter-status",
                                ProgramSensorKind.Mass,
                                "part"),
                            comment: "Part"),
                    ])],
            roles:
            [
                new RoleBinding("engines", ["p3"], "engine_hawk"),
                new("backup engines", ["backup-engine"], "engine_hawk"),
                new("canopies", ["canopy"], "parachute"),
                new("battery", ["battery"], "battery"),
                new("source tank", ["p2"], "fuel_tank"),
                new("destination tank", ["other-tank"], "fuel_tank"),
            ],
            readOnly: false);
    }
}
