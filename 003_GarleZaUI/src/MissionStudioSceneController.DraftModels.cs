/*
 * Holds the mission studio's editable drafts of program events and blocks, and converts them to
 * and from the stored ProgramEventStack and ProgramBlock objects. From reads a stored program into
 * drafts, keeping the original expressions, condition, action and guidance next to plain editable
 * numbers. Build, BuildHeader and EffectiveValue turn drafts back into program objects, preferring
 * an edited expression, then an untouched original, then a constant made from Number. Clone copies
 * a whole draft tree, while CopyStateFrom overwrites settings in place but keeps identity and
 * children. Both classes implement IConditionDraft, so ConditionBuilder fills and reads their
 * sensor, comparison and threshold fields.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Editable form of one event stack: header settings, canvas position, a condition kept as
    /// sensor, comparison and threshold, and the ordered list of draft blocks under it.
    /// </summary>
    private sealed class DraftEvent : IConditionDraft
    {
        public String Id = "event";
        public String Label = "Event";
        public Boolean OperationBody;
        public ProgramEventKind Kind;
        public String Message;
        public String Role;
        public String BodyId;
        public ProgramColor Color;
        public Boolean Intercept;
        public Boolean HideInFlight;
        public Single CanvasX;
        public Single CanvasY;
        /// <summary>
        /// The condition as it was loaded; it is passed along by Clone and CopyStateFrom but is not
        /// used by Build here, which always asks ConditionBuilder for a fresh condition.
        /// </summary>
        public ProgramExpression OriginalCondition;
        public List<DraftBlock> Blocks { get; } = [];
        /// <summary>
        /// Defaults for a new event's condition; ConditionBuilder.ReadInto replaces them when a
        /// stored condition is loaded.
        /// </summary>
        public ProgramSensorKind Sensor { get; set; } = ProgramSensorKind.AltitudeAgl;
        public Int32 ComparisonIndex { get; set; } = 3;
        public Double Threshold { get; set; } = 100000;
        public Boolean ConditionDirty { get; set; }
        /// <summary>
        /// Collapsed, Id and the canvas position are copied by Clone but not by CopyStateFrom, so
        /// taking another draft's state leaves them unchanged.
        /// </summary>
        public Boolean Collapsed;

        /// <summary>
        /// Copies the stack's header fields, then fills the condition fields from the stored
        /// condition, then converts each block in order. OperationBody and Collapsed are not set
        /// here and stay false.
        /// </summary>
        public static DraftEvent From(ProgramEventStack source)
        {
            var result = new DraftEvent
            {
                Id = source.Id,
                Label = source.Label,
                Kind = source.Kind,
                Message = source.Message,
                Role = source.Role,
                BodyId = source.BodyId,
                Color = source.Color,
                Intercept = source.Intercept,
                HideInFlight = source.HideInFlight,
                CanvasX = (Single)source.CanvasX,
                CanvasY = (Single)source.CanvasY,
                OriginalCondition = source.Condition
            };
            // Must run after the initializer so the parsed sensor, comparison and threshold
            // replace the property defaults.
            ConditionBuilder.ReadInto(result, source.Condition);
            // Blocks are converted without an isLocal callback, so SetVariable blocks under an
            // event get LocalTarget false unless the change-variable reading sets it.
            for (Int32 index = 0; index < source.Blocks.Count; index++)
                result.Blocks.Add(DraftBlock.From(source.Blocks[index]));
            return result;
        }
        /// <summary>
        /// Deep copy: scalar and expression fields are assigned directly, while each block is
        /// cloned on its own, so editing the copy's blocks or their children does not touch this
        /// draft's blocks.
        /// </summary>
        public DraftEvent Clone()
        {
            var result = new DraftEvent
            {
                Id = Id,
                Label = Label,
                OperationBody = OperationBody,
                Kind = Kind,
                Message = Message,
                Role = Role,
                BodyId = BodyId,
                Color = Color,
                Intercept = Intercept,
                HideInFlight = HideInFlight,
                CanvasX = CanvasX,
                CanvasY = CanvasY,
                OriginalCondition = OriginalCondition,
                Sensor = Sensor,
                ComparisonIndex = ComparisonIndex,
                Threshold = Threshold,
                ConditionDirty = ConditionDirty,
                Collapsed = Collapsed
            };
            for (Int32 index = 0; index < Blocks.Count; index++)
                result.Blocks.Add(Blocks[index].Clone());
            return result;
        }
        /// <summary>
        /// Takes over another event's settings and condition without touching Id, OperationBody,
        /// canvas position, Collapsed or the block list.
        /// </summary>
        public void CopyStateFrom(DraftEvent source)
        {
            Label = source.Label;
            Kind = source.Kind;
            Message = source.Message;
            Role = source.Role;
            BodyId = source.BodyId;
            Color = source.Color;
            Intercept = source.Intercept;
            HideInFlight = source.HideInFlight;
            OriginalCondition = source.OriginalCondition;
            Sensor = source.Sensor;
            ComparisonIndex = source.ComparisonIndex;
            Threshold = source.Threshold;
            ConditionDirty = source.ConditionDirty;
        }
        /// <summary>
        /// Builds every block in list order into an array and hands it to the shared builder, so
        /// stored block order matches the draft list.
        /// </summary>
        public ProgramEventStack Build()
        {
            var blocks = new ProgramBlock[Blocks.Count];
            for (Int32 index = 0; index < blocks.Length; index++)
                blocks[index] = Blocks[index].Build();
            return Build(blocks);
        }
        /// <summary>
        /// Same event with an empty block array, for cases that need only the header and condition.
        /// </summary>
        public ProgramEventStack BuildHeader() => Build([]);
        private ProgramEventStack Build(ProgramBlock[] blocks)
        {
            // Only When events store a condition; every other kind stores null even if the
            // condition fields were edited. The condition id comes from the event id, so "launch"
            // gives "launch-condition".
            var condition = Kind == ProgramEventKind.When
                ? ConditionBuilder.Build(this, Id + "-condition")
                : null;
            // Color is kept only for OnPlayerSignal and reset to default otherwise; Intercept is
            // stored true only for OnPlayerKey events with Intercept set, so stale values from an
            // earlier kind are not saved.
            return new ProgramEventStack(Id, Label, Kind, blocks, condition, Message, Role, BodyId, CanvasX, CanvasY,
                Kind == ProgramEventKind.OnPlayerSignal ? Color : default,
                Kind == ProgramEventKind.OnPlayerKey && Intercept, HideInFlight);
        }
    }

    private sealed partial class DraftBlock : IConditionDraft
    {
        public ProgramBlockKind Kind;
        public ActionKind Action;
        public Double Number;
        public String Name;
        public String Message;
        public String Role;
        public String BodyId;
        public SasHoldMode SasMode;
        public ProgramSound Sound;
        public GuidanceTaskKind GuidanceKind;
        public CircularizeAt GuidanceAt;
        public BurnKind GuidanceBurn;
        public LaunchDirection GuidanceDirection;
        public Boolean GuidanceStopAtApoapsis;
        public LandingSiteKind GuidanceLandingSite;
        public String GuidanceLandingBodyId;
        public String GuidanceLandingStructureId;
        public Double GuidanceTouchdownSpeedMps;
        public Boolean GuidanceVoyageToCraft;
        /// <summary>
        /// The Original fields keep what was loaded so an untouched block can be written back
        /// unchanged; EditedValue, when set, overrides both the original and any constant made from
        /// Number.
        /// </summary>
        public ProgramExpression OriginalValue;
        public ProgramExpression EditedValue;
        public ProgramExpression OriginalSecondaryValue;
        public ProgramExpression OriginalCondition;
        public ProgramAction OriginalAction;
        public GuidanceTaskSpec OriginalGuidance;
        /// <summary>
        /// Once set, EffectiveValue stops falling back to OriginalValue and builds a constant from
        /// Number instead.
        /// </summary>
        public Boolean ValueDirty;
        public Boolean ChangeVariable;
        public Boolean LocalTarget;
        public Boolean TakeOverGuidance;
        public ProgramColor Color;
        public Boolean WaitForCompletion;
        public Boolean Notice;
        public Boolean NoElse;
        public Boolean AskVariable;
        public Boolean PauseGame;
        public ProgramTargetChoice Target;
        public String TargetName;
        public Boolean ConditionDirty { get; set; }

        /// <summary>
        /// Creates a block with defaults for its kind. In the Number switch the first matching arm
        /// wins, so SetThrottle gets 1 even if a later arm would also match, Repeat starts at 3 and
        /// WaitSeconds at 1.
        /// </summary>
        public static DraftBlock New(String id, ProgramBlockKind kind, ActionKind action = ActionKind.SetThrottle) =>
            new()
            {
                Id = id,
                Kind = kind,
                Action = action,
                Number = kind switch
                {
                    ProgramBlockKind.Repeat => 3,
                    ProgramBlockKind.Action when action == ActionKind.SetThrottle => 1,
                    ProgramBlockKind.Action when action is ActionKind.SetWarpIndex or ActionKind.SetSasAscentAltitude => 0,
                    ProgramBlockKind.Action when action == ActionKind.StageRow => 1,
                    ProgramBlockKind.Action when ProgramActionTypes.IsLatchedAxis(action) => 1,
                    ProgramBlockKind.Action when action == ActionKind.SetPistonLength => 1,
                    ProgramBlockKind.Action when IsHingeSettingCommand(action) => HingeSettingDefaultNumber(action),
                    ProgramBlockKind.WaitSeconds => 1,
                    _ => 0
                },
                WaitForCompletion = kind == ProgramBlockKind.Action && IsJointOrPistonCommand(action),
                Name = kind == ProgramBlockKind.ShowValue ? Loc.T("Value") : kind == ProgramBlockKind.ShowGauge ? Loc.T("Progress") : null,
                Arguments = kind == ProgramBlockKind.ShowGauge ? [ProgramExpression.Constant(id + "-max", 100)] : [],
                Message = kind switch
                {
                    ProgramBlockKind.Log => Loc.T("Ready"),
                    ProgramBlockKind.Comment => Loc.T("Note"),
                    ProgramBlockKind.Disabled => Loc.T("Turned off for testing"),
                    ProgramBlockKind.EndSuccess => Loc.T("Program complete"),
                    ProgramBlockKind.EndFailure => Loc.T("Program failed"),
                    ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage => "signal",
                    _ => null
                }
            };
        /// <summary>
        /// A SetVariable block flagged as a change, with a step of 1.
        /// </summary>
        public static DraftBlock ChangeVariableBy(String id) => new()
        {
            Id = id,
            Kind = ProgramBlockKind.SetVariable,
            Number = 1,
            ChangeVariable = true
        };
        /// <summary>
        /// Number starts as a 150000 target altitude and SecondaryNumber as the default timeout for
        /// this guidance kind.
        /// </summary>
        public static DraftBlock Guidance(String id, GuidanceTaskKind kind) => new()
        {
            Id = id,
            Kind = ProgramBlockKind.Guidance,
            GuidanceKind = kind,
            Number = 150000,
            SecondaryNumber = MissionStudioSceneController.DefaultGuidanceTimeout(kind)
        };
        /// <summary>
        /// Fills Arguments from the operation's parameters via DefaultArguments, so the call starts
        /// with one entry per parameter as that helper builds them.
        /// </summary>
        public static DraftBlock Call(String id, DraftOperation operation) =>
            new()
            {
                Id = id,
                Kind = ProgramBlockKind.CallOperation,
                Name = operation.Name,
                Arguments = DefaultArguments(operation.Parameters)
            };
        /// <summary>
        /// Converts a stored block and its children into drafts. The initializer copies fields with
        /// fallbacks for a missing action or guidance; later steps overwrite Number, Name,
        /// LocalTarget, ChangeVariable and OriginalValue in a set order. For ShowGauge the
        /// secondary value is moved into Arguments (one item, or empty when null) and
        /// OriginalSecondaryValue is cleared.
        /// </summary>
        public static DraftBlock From(ProgramBlock source, Func<String, Boolean> isLocal = null)
        {
            var result = new DraftBlock
            {
                Id = source.Id,
                Kind = source.Kind,
                Action = source.Action?.Kind ?? ActionKind.SetThrottle,
                Number = source.Action?.Value ?? source.Value?.Number ?? 0,
                Name = source.Name,
                Message = source.Message,
                Role = source.Action?.Role,
                BodyId = source.Action?.BodyId,
                SasMode = source.Action?.SasMode ?? SasHoldMode.Hold,
                Sound = source.Action?.Sound ?? ProgramSound.Click,
                GuidanceKind = source.Guidance?.Kind ?? GuidanceTaskKind.AscentProfile,
                GuidanceAt = source.Guidance?.At ?? CircularizeAt.Apoapsis,
                GuidanceBurn = source.Guidance?.Burn ?? BurnKind.DeltaVPrograde,
                GuidanceDeltaV = source.Guidance?.DeltaV ?? 100,
                GuidanceDirection = source.Guidance?.AscentDirection ?? LaunchDirection.Clockwise,
                GuidanceStopAtApoapsis = source.Guidance?.AscentStopAtApoapsis ?? false,
                GuidanceAutoStage = source.Guidance?.AscentAutoStage ?? true,
                GuidanceTurnShape = source.Guidance?.AscentTurnShape ?? 1,
                GuidanceLandingSite = source.Guidance?.LandingSite ?? LandingSiteKind.CurrentDescent,
                GuidanceLandingBodyId = source.Guidance?.LandingBodyId ?? null,
                GuidanceLandingStructureId = source.Guidance?.LandingStructureId ?? null,
                GuidanceLandingAngleRadians = source.Guidance?.LandingAngleRadians ?? -Math.PI / 2,
                GuidanceTouchdownSpeedMps = source.Guidance?.TouchdownSpeedMps ?? 0,
                GuidanceLandingAutoLegs = source.Guidance?.LandingAutoLegs ?? true,
                GuidanceVoyageToCraft = source.Guidance?.VoyageToCraft ?? false,
                SecondaryNumber = source.Guidance?.TimeoutSeconds ?? DefaultGuidanceTimeLimitSeconds,
                OriginalValue = source.Value,
                OriginalSecondaryValue = source.Kind == ProgramBlockKind.ShowGauge ? null : source.SecondaryValue,
                OriginalCondition = source.Condition,
                OriginalAction = source.Action,
                OriginalGuidance = source.Guidance,
                Arguments = source.Kind == ProgramBlockKind.ShowGauge
                    ? source.SecondaryValue is null ? [] : [source.SecondaryValue]
                    : source.Arguments,
                TakeOverGuidance = source.TakeOverGuidance,
                Color = source.Color,
                WaitForCompletion = source.WaitForCompletion,
                Notice = source.Notice,
                NoElse = source.NoElse,
                AskVariable = source.AskVariable,
                PauseGame = source.PauseGame,
                Target = source.Action?.Target ?? ProgramTargetChoice.Nearest,
                TargetName = source.Action?.TargetName
            };
            // Runs before the overrides below; it only sets the condition fields.
            ConditionBuilder.ReadInto(result, source.Condition);
            // For guidance blocks, Number and Name hold the target altitude and target body,
            // replacing what the initializer put there.
            if (source.Guidance is not null)
            {
                result.Number = source.Guidance.TargetAltitudeM;
                result.Name = source.Guidance.TargetBodyId;
            }
            // Degree actions show degrees: a numeric stored value wins over the action's own
            // value, so a value of π/2 radians shows as 90.
            if (source.Action is not null && IsDegreeAction(source.Action.Kind))
            {
                result.Number = (source.Value?.Kind == ProgramExpressionKind.Number ? source.Value.Number : source.Action.Value) * 180 / Math.PI;
            }
            if (source.Kind == ProgramBlockKind.SetVariable)
            {
                // A null callback or a callback returning false both give false; a null name is
                // passed as an empty string.
                result.LocalTarget = isLocal?.Invoke(source.Name ?? "") is true;
            }
            // When the assignment reads as changing the variable by a step, the block becomes a
            // change-variable block and this reading replaces the LocalTarget set just above.
            if (source.Kind == ProgramBlockKind.SetVariable &&
                ProgramVariableChangeProjection.TryRead(source, out var changeStep, isLocal))
            {
                result.ChangeVariable = true;
                // Local when the first operand of the stored value is an operation argument,
                // independent of the isLocal callback.
                result.LocalTarget = source.Value.Operands[0].Kind == ProgramExpressionKind.OperationArgument;
                result.OriginalValue = changeStep;
                // A step that is not a plain number keeps its expression in OriginalValue and
                // shows 0 as the editable number.
                result.Number = changeStep.Kind == ProgramExpressionKind.Number ? changeStep.Number : 0;
            }
            // Children pass the same isLocal callback, so nested SetVariable blocks are judged the
            // same way.
            for (Int32 index = 0; index < source.Body.Count; index++)
                result.Body.Add(From(source.Body[index], isLocal));
            for (Int32 index = 0; index < source.ElseBody.Count; index++)
                result.ElseBody.Add(From(source.ElseBody[index], isLocal));
            return result;
        }
        /// <summary>
        /// Copies every field and clones Body and ElseBody block by block; expressions, Arguments
        /// and the original action and guidance are assigned as they are, not rebuilt.
        /// </summary>
        public DraftBlock Clone()
        {
            var result = new DraftBlock
            {
                Id = Id,
                Kind = Kind,
                Action = Action,
                Number = Number,
                SecondaryNumber = SecondaryNumber,
                Name = Name,
                Message = Message,
                Role = Role,
                BodyId = BodyId,
                SasMode = SasMode,
                Sound = Sound,
                GuidanceKind = GuidanceKind,
                GuidanceAt = GuidanceAt,
                GuidanceBurn = GuidanceBurn,
                GuidanceDeltaV = GuidanceDeltaV,
                GuidanceDirection = GuidanceDirection,
                GuidanceStopAtApoapsis = GuidanceStopAtApoapsis,
                GuidanceAutoStage = GuidanceAutoStage,
                GuidanceTurnShape = GuidanceTurnShape,
                GuidanceLandingSite = GuidanceLandingSite,
                GuidanceLandingBodyId = GuidanceLandingBodyId,
                GuidanceLandingStructureId = GuidanceLandingStructureId,
                GuidanceLandingAngleRadians = GuidanceLandingAngleRadians,
                GuidanceTouchdownSpeedMps = GuidanceTouchdownSpeedMps,
                GuidanceLandingAutoLegs = GuidanceLandingAutoLegs,
                GuidanceVoyageToCraft = GuidanceVoyageToCraft,
                OriginalValue = OriginalValue,
                EditedValue = EditedValue,
                OriginalSecondaryValue = OriginalSecondaryValue,
                OriginalCondition = OriginalCondition,
                OriginalAction = OriginalAction,
                OriginalGuidance = OriginalGuidance,
                Arguments = Arguments,
                Sensor = Sensor,
                ComparisonIndex = ComparisonIndex,
                Threshold = Threshold,
                ConditionDirty = ConditionDirty,
                ValueDirty = ValueDirty,
                ChangeVariable = ChangeVariable,
                LocalTarget = LocalTarget,
                TakeOverGuidance = TakeOverGuidance,
                Color = Color,
                WaitForCompletion = WaitForCompletion,
                Notice = Notice,
                NoElse = NoElse,
                AskVariable = AskVariable,
                PauseGame = PauseGame,
                Target = Target,
                TargetName = TargetName
            };
            for (Int32 index = 0; index < Body.Count; index++)
                result.Body.Add(Body[index].Clone());
            for (Int32 index = 0; index < ElseBody.Count; index++)
                result.ElseBody.Add(ElseBody[index].Clone());
            return result;
        }
        /// <summary>
        /// Overwrites every setting from the source, including originals, dirty flags and
        /// Arguments, but keeps this block's Id, Body and ElseBody.
        /// </summary>
        public void CopyStateFrom(DraftBlock source)
        {
            Kind = source.Kind;
            Action = source.Action;
            Number = source.Number;
            SecondaryNumber = source.SecondaryNumber;
            Name = source.Name;
            Message = source.Message;
            Role = source.Role;
            BodyId = source.BodyId;
            SasMode = source.SasMode;
            Sound = source.Sound;
            GuidanceKind = source.GuidanceKind;
            GuidanceAt = source.GuidanceAt;
            GuidanceBurn = source.GuidanceBurn;
            GuidanceDeltaV = source.GuidanceDeltaV;
            GuidanceDirection = source.GuidanceDirection;
            GuidanceStopAtApoapsis = source.GuidanceStopAtApoapsis;
            GuidanceAutoStage = source.GuidanceAutoStage;
            GuidanceTurnShape = source.GuidanceTurnShape;
            GuidanceLandingSite = source.GuidanceLandingSite;
            GuidanceLandingBodyId = source.GuidanceLandingBodyId;
            GuidanceLandingStructureId = source.GuidanceLandingStructureId;
            GuidanceLandingAngleRadians = source.GuidanceLandingAngleRadians;
            GuidanceTouchdownSpeedMps = source.GuidanceTouchdownSpeedMps;
            GuidanceLandingAutoLegs = source.GuidanceLandingAutoLegs;
            GuidanceVoyageToCraft = source.GuidanceVoyageToCraft;
            OriginalValue = source.OriginalValue;
            EditedValue = source.EditedValue;
            OriginalSecondaryValue = source.OriginalSecondaryValue;
            OriginalCondition = source.OriginalCondition;
            OriginalAction = source.OriginalAction;
            OriginalGuidance = source.OriginalGuidance;
            Arguments = source.Arguments;
            Sensor = source.Sensor;
            ComparisonIndex = source.ComparisonIndex;
            Threshold = source.Threshold;
            ConditionDirty = source.ConditionDirty;
            ValueDirty = source.ValueDirty;
            ChangeVariable = source.ChangeVariable;
            LocalTarget = source.LocalTarget;
            TakeOverGuidance = source.TakeOverGuidance;
            Color = source.Color;
            WaitForCompletion = source.WaitForCompletion;
            Notice = source.Notice;
            NoElse = source.NoElse;
            AskVariable = source.AskVariable;
            PauseGame = source.PauseGame;
            Target = source.Target;
            TargetName = source.TargetName;
        }
        /// <summary>
        /// Calls Build, then makes a new ProgramBlock copying each listed property of the result
        /// while passing null for the two constructor arguments between Guidance and Arguments.
        /// </summary>
        public ProgramBlock BuildShallow()
        {
            var result = Build();
            return new ProgramBlock(result.Id, result.Kind, result.Action, result.Value, result.SecondaryValue,
                result.Condition, result.Name, result.Message, result.Guidance, null, null, result.Arguments,
                result.TakeOverGuidance, result.Color, result.WaitForCompletion, result.Notice, result.NoElse,
                result.AskVariable, result.PauseGame);
        }
        /// <summary>
        /// Picks the value expression to store for this block: EditedValue if set, else
        /// OriginalValue if it exists and ValueDirty is false, else a constant made from Number
        /// with an id from the block id, such as "b1-value".
        /// </summary>
        public ProgramExpression EffectiveValue()
        {
            // Arms are tried in order, so SetThrottle, SetWarpIndex and degree actions are handled
            // before the general typed-action arm. Typed values are clamped: latched axes first to
            // -1..1 (2 becomes 1) and then by the type. Degrees become radians (90 gives π/2).
            // Waits never go below 0 (-3 becomes 0). Repeat counts are rounded with Math.Round and
            // then kept at 0 or more, so 2.5 becomes 2 and 3.5 becomes 4. Log and Return make no
            // constant and may give null; any other kind always returns OriginalValue.
            return Kind switch
            {
                ProgramBlockKind.Action when Action == ActionKind.SetThrottle =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                        Id + "-value", ProgramTypeConstraints.ClampLiteral(ProgramType.Number(ProgramUnit.Fraction), Number), ProgramUnit.Fraction)),
                ProgramBlockKind.Action when Action == ActionKind.SetWarpIndex =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                        Id + "-value", Number, ProgramUnit.Scalar)),
                ProgramBlockKind.Action when IsDegreeAction(Action) =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                        Id + "-value", Number * Math.PI / 180, ProgramUnit.Radians)),
                ProgramBlockKind.Action when ProgramActionTypes.ValueType(Action) is { } actionType =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                        Id + "-value", ProgramTypeConstraints.ClampLiteral(actionType,
                            ProgramActionTypes.IsLatchedAxis(Action) ? Math.Clamp(Number, -1, 1) : Number), actionType.Unit)),
                ProgramBlockKind.WaitSeconds => EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                    Id + "-duration", Math.Max(0, Number), ProgramUnit.Seconds)),
                ProgramBlockKind.Repeat => EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(
                    Id + "-count", Math.Max(0, Math.Round(Number)))),
                ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(Id + "-data", Number)),
                ProgramBlockKind.SetVariable or ProgramBlockKind.ShowValue or ProgramBlockKind.ShowGauge =>
                    EditedValue ?? (!ValueDirty && OriginalValue is not null ? OriginalValue : ProgramExpression.Constant(Id + "-value", Number)),
                ProgramBlockKind.Log or ProgramBlockKind.Return => EditedValue ?? (!ValueDirty ? OriginalValue : null),
                _ => OriginalValue
            };
        }
    }
}
