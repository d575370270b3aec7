using System;
using System.Collections.Generic;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>A drafted instruction block. Brick-script: the hole inside an if/while
    /// block is just `Body` (the blocks drafted since it opened), else `ElseBody` (the
    /// if/else second branch). UI-only state; Build() freezes the whole tree.</summary>
    private sealed partial class DraftBlock : IConditionDraft
    {
        public string Id = "block";
        public double SecondaryNumber = 600;
        public double GuidanceDeltaV = 100;
        public bool GuidanceAutoStage = true;
        public double GuidanceTurnShape = 1;
        public double GuidanceLandingAngleRadians = -Math.PI / 2;
        public bool GuidanceLandingAutoLegs = true;

        public List<DraftBlock> Body { get; } = new List<DraftBlock>();

        public List<DraftBlock> ElseBody { get; } = new List<DraftBlock>();

        public IReadOnlyList<ProgramExpression> Arguments = Array.Empty<ProgramExpression>();

        public ProgramSensorKind Sensor { get; set; } = ProgramSensorKind.AltitudeAgl;

        public int ComparisonIndex { get; set; } = 3;

        public double Threshold { get; set; } = 100000;

        public ProgramBlock Build()
        {
            // Children are built first. Each call makes fresh arrays, so later draft edits do not
            // reach this result.
            ProgramBlock[] body = BuildList(Body);
            ProgramBlock[] elseBody = BuildList(ElseBody);

            ProgramAction action = null;
            if (Kind == ProgramBlockKind.Action)
            {
                double actionValue;
                // Degree actions are converted but not clamped, and ValueDirty is not consulted.
                // For example, 90 becomes π/2, about 1.5708.
                if (IsDegreeAction(Action))
                {
                    actionValue = Number * Math.PI / 180.0;
                }
                else if (ValueDirty)
                {
                    // Edited values are clamped to the action's value type. An action with no
                    // value type falls back to a unitless number.
                    ProgramType valueType = ProgramActionTypes.ValueType(Action) ?? ProgramType.Number(ProgramUnit.Scalar);
                    actionValue = ProgramTypeConstraints.ClampLiteral(valueType, Number);
                }
                else
                {
                    // An untouched value keeps the stored action value exactly. Number is used
                    // only when there is no stored action.
                    actionValue = OriginalAction?.Value ?? Number;
                }
                // The trimmed name is carried only for SetTarget with a named target, otherwise it
                // is null.
                string targetName = Action == ActionKind.SetTargetVessel && Target == ProgramTargetChoice.Named ? TargetName?.Trim() : null;
                action = new ProgramAction(Action, actionValue, Role, BodyId, SasMode, Sound, Target, targetName);
            }

            ProgramExpression value = EffectiveValue();
            // A change turns "x by 5" into x = x + 5. It needs a value and a non-blank name,
            // otherwise the block stays a plain set.
            if (Kind == ProgramBlockKind.SetVariable && ChangeVariable && value != null && !string.IsNullOrWhiteSpace(Name))
            {
                ProgramExpression current = ProgramExpression.Named(Id + "-current", LocalTarget ? ProgramExpressionKind.OperationArgument : ProgramExpressionKind.Variable, Name, value.Type);
                value = ProgramExpression.Apply(Id + "-change", ProgramExpressionKind.Add, value.Type, new[] { current, value });
            }

            bool hasCondition = Kind == ProgramBlockKind.If
                || Kind == ProgramBlockKind.While
#if GARLEZA_OTHER_VERSION // no block of this version repeats until a condition (RepeatUntil)
                || Kind == ProgramBlockKind.RepeatUntil
#else
                || Kind == ProgramBlockKind.Verbose
#endif
                || Kind == ProgramBlockKind.WaitUntil;
            // Only if, while, verbose and wait-until blocks, or blocks with an exit
            // condition, go through ConditionBuilder. Every other kind passes its stored condition
            // through unchanged.
            ProgramExpression condition = hasCondition || HasExitCondition(this)
                ? ConditionBuilder.Build(this, Id + "-condition")
                : OriginalCondition;

            GuidanceTaskSpec guidance = null;
            if (Kind == ProgramBlockKind.Guidance)
            {
                guidance = new GuidanceTaskSpec
                {
                    Kind = GuidanceKind,
                    TargetAltitudeM = Number,
                    TargetBodyId = Name,
                    TimeoutSeconds = Math.Max(0.0, SecondaryNumber),
                    At = GuidanceAt,
                    Burn = GuidanceBurn,
                    DeltaV = GuidanceDeltaV,
                    AscentDirection = GuidanceDirection,
                    AscentStopAtApoapsis = GuidanceStopAtApoapsis,
                    AscentAutoStage = GuidanceAutoStage,
                    AscentTurnShape = GuidanceTurnShape,
                    LandingSite = GuidanceLandingSite,
                    LandingBodyId = GuidanceLandingBodyId,
                    LandingStructureId = GuidanceLandingStructureId,
                    LandingAngleRadians = GuidanceLandingAngleRadians,
                    TouchdownSpeedMps = GuidanceTouchdownSpeedMps,
                    LandingAutoLegs = GuidanceLandingAutoLegs,
                    VoyageToCraft = GuidanceVoyageToCraft,
                    VoyageConfig = OriginalGuidance?.VoyageConfig,
                };
            }

            bool isGauge = Kind == ProgramBlockKind.ShowGauge;
            // A gauge carries its maximum, the first argument, as the secondary value, and passes
            // an empty argument list. Other kinds keep Arguments and the stored secondary value.
            ProgramExpression secondaryValue = isGauge
                ? (Arguments.Count > 0 ? Arguments[0] : null)
                : OriginalSecondaryValue;
            IReadOnlyList<ProgramExpression> arguments = isGauge ? Array.Empty<ProgramExpression>() : Arguments;

            // Flags and color are gated by Kind, so state left over from another kind never
            // reaches the built block.
            bool takeOverGuidance = Kind == ProgramBlockKind.Guidance && TakeOverGuidance;
            bool colored = Kind == ProgramBlockKind.Log || Kind == ProgramBlockKind.SetButtonColor;

            return new ProgramBlock(
                Id,
                Kind,
                action,
                value,
                secondaryValue,
                condition,
                Name,
                Message,
                guidance,
                body,
                elseBody,
                arguments,
                takeOverGuidance,
                colored ? Color : ProgramColor.Default,
                Kind == ProgramBlockKind.Action && WaitForCompletion && ProgramActionTypes.CanWaitForCompletion(Action),
                Kind == ProgramBlockKind.Log && Notice,
                Kind == ProgramBlockKind.If && NoElse && ElseBody.Count == 0,
                Kind == ProgramBlockKind.AskPlayer && AskVariable,
                Kind == ProgramBlockKind.AskPlayer && PauseGame);
        }

        private static ProgramBlock[] BuildList(List<DraftBlock> drafts)
        {
            ProgramBlock[] blocks = new ProgramBlock[drafts.Count];
            for (int i = 0; i < blocks.Length; i++)
            {
                blocks[i] = drafts[i].Build();
            }
            return blocks;
        }

        public static ProgramExpression[] DefaultArguments(IReadOnlyList<ProgramParameter> parameters)
        {
            ProgramExpression[] arguments = new ProgramExpression[parameters.Count];
            for (int i = 0; i < arguments.Length; i++)
            {
                ProgramParameter parameter = parameters[i];
                string id = $"arg-{i}";
                // Argument ids are positional, arg-0, arg-1 and so on. A Boolean default is true
                // for any nonzero value, and an empty parameter list gives an empty array.
                arguments[i] = parameter.Type.Kind switch
                {
                    ProgramValueKind.Boolean => ProgramExpression.Flag(id, parameter.DefaultValue != 0.0),
                    ProgramValueKind.Part => ProgramExpression.PartRef(id, ""),
                    _ => ProgramExpression.Constant(id, parameter.DefaultValue, parameter.Type.Unit),
                };
            }
            return arguments;
        }
    }

    private static class ConditionBuilder
    {
        public static ProgramExpression Original(IConditionDraft draft)
        {
            return draft switch
            {
                DraftBlock block => block.OriginalCondition,
                DraftEvent evt => evt.OriginalCondition,
                _ => null,
            };
        }

        public static void SetOriginal(IConditionDraft draft, ProgramExpression expression)
        {
            // Drafts of any other type are ignored here, and Original returns null for them.
            switch (draft)
            {
                case DraftBlock block:
                    block.OriginalCondition = expression;
                    break;
                case DraftEvent evt:
                    evt.OriginalCondition = expression;
                    break;
            }
        }

        public static ProgramExpression BuildClause(ProgramSensorKind sensorKind, int comparisonIndex, double threshold, string id)
        {
            ProgramType type = ProgramSensorTypes.TypeOf(sensorKind);
            ProgramExpression sensor = ProgramExpression.SensorValue(id + "-sensor", sensorKind, (string)null);
            // Boolean sensors ignore the threshold. Index 0 negates the sensor and any other index
            // uses it as is.
            if (type.Kind == ProgramValueKind.Boolean)
            {
                if (comparisonIndex != 0)
                {
                    return sensor;
                }
                return ProgramExpression.Apply(id, ProgramExpressionKind.Not, ProgramType.Boolean, new[] { sensor });
            }

            ProgramExpression value = ProgramExpression.Constant(id + "-value", threshold, type.Unit);
            // Any index outside 0 to 3, including a negative one, becomes GreaterThan. The draft
            // defaults of Altitude, 3 and 100000 give altitude >= 100000.
            ProgramExpressionKind comparison = comparisonIndex switch
            {
                0 => ProgramExpressionKind.Less,
                1 => ProgramExpressionKind.LessOrEqual,
                2 => ProgramExpressionKind.Equal,
                3 => ProgramExpressionKind.GreaterOrEqual,
                _ => ProgramExpressionKind.Greater,
            };
            return ProgramExpression.Apply(id, comparison, ProgramType.Boolean, new[] { sensor, value });
        }

        public static void ReadInto(IConditionDraft draft, ProgramExpression expression)
        {
            ProgramSensorKind sensor = default;
            int comparisonIndex = default;
            double threshold = default;
            // A null or unreadable expression leaves the draft's sensor, comparison and threshold
            // untouched.
            if (expression == null || !ProgramConditionProjection.TryRead(expression, out sensor, out comparisonIndex, out threshold))
            {
                return;
            }
            draft.Sensor = sensor;
            draft.ComparisonIndex = comparisonIndex;
            draft.Threshold = threshold;
        }

        public static ProgramExpression Build(IConditionDraft draft, string id)
        {
            // An unedited stored condition is returned exactly as stored. Rebuilding it would
            // reduce it to a single sensor clause.
            if (!draft.ConditionDirty && Original(draft) is { } original)
            {
                return original;
            }
            return BuildClause(draft.Sensor, draft.ComparisonIndex, draft.Threshold, id);
        }
    }
}
