using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Engine.Audio;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private sealed partial class EventSelectorObjectionContext
    {
        public void SelectEvent(string label)
        {
            var probe = new VBoxContainer();
            Studio.BuildEventKindControls(probe, DefaultEvent(), () => { });
            var selector = Find<OptionButton>(probe, label) ?? throw new InvalidOperationException("Missing event choice " + label);
            // If no item carries the label, nothing is selected and no error is raised; only a
            // missing control throws.
            for (var index = 0; index < selector.ItemCount; index++)
                if (selector.GetItemText(index) != label) continue;
                else { selector.Select(index); selector.EmitSignal(OptionButton.SignalName.ItemSelected, index); break; }
            probe.Free();
        }

        /// <summary>
        /// Commits the guidance-result sensor at the root path and requires the edit to be
        /// accepted.
        /// </summary>
        public void SelectResult(string selection) =>
            require(Studio.CommitExpression(ProgramExpression.SensorValue("guidance-result", ProgramSensorKind.GuidanceOutcomeIs, selection), Array.Empty<int>(), ""), "guidance result edit");

        public void Adopt(Node node)
        {
            // Depth-first search: the last OptionButton found becomes the outcome picker.
            if (node is OptionButton picker) outcomePicker = picker;
            foreach (var child in node.GetChildren()) Adopt(child);
        }
    }
    private sealed class OperationCopyObjectionContext
    {
        public MissionStudioSceneController Studio = null!;
        public Action<bool, string> require = null!;

        public void SelectSensor(string id, string choice, int[] path)
        {
            var block = Studio.FindAnyBlock(id);
            // Repeat-count blocks hold their sensor in the value slot; other blocks use the
            // condition slot.
            var valueSlot = block.Kind == ProgramBlockKind.Repeat
                ? ValueSlot(block) : ConditionSlot(block);
            Studio.FocusExpressionSlot(valueSlot);
            Studio.SelectExpression(valueSlot, path);
            require(Studio.TryGetExpressionSelection(out _, out var selection, out _, out _, out var selected), "part sensor selected");
            var controls = new VBoxContainer();
            Studio.BuildPartSensorControls(controls, selection!, selected!, (sensor, role) =>
                require(Studio.ChangeSelectedPartSensor(sensor, role), "part sensor callback"));
            SelectSensorChoice(controls, choice);
            // The throwaway controls are needed only to make the choice and are freed afterwards.
            controls.Free();
        }

        public bool IsExactTemplate((string, Func<ProgramExpression>) template) =>
            template.Item1 == "engine status · engines" && Studio.ExpressionTemplateMatches(template, "firing");

        public UiModal CurrentModal()
        {
            UiModal? modal = null;
            // The last visible modal wins. Closed modals still in the tree until deletion are
            // skipped.
            foreach (var child in Studio._host.GetChildren())
                if (child is UiModal current && current.Visible && !current.IsQueuedForDeletion()) modal = current;
            return modal ?? throw new InvalidOperationException("Missing sensor modal");
        }
    }
    private sealed class OperationCopyContext
    {
        public int suffix;
        public MissionStudioSceneController Studio = null!;
        public LineEdit name = null!;
        public UiModal modal = null!;
        public Action? addOperation;

        public bool HasOperation(DraftOperation candidate) => candidate.Name == "operation_" + suffix;
        public void Keep()
        {
            // The delegate is cached in addOperation so repeated Keep calls hand the same delegate
            // to the commit. A failed commit returns early and leaves the dialog open.
            if (!Studio.TryCommitDraftEdit(addOperation ??= AddOperation, true, null)) return;
            modal.Close();
            // After a successful commit the new operation is the last one in the list, so its body
            // is opened.
            Studio.BeginOperationBodyEdit(Studio._operations.Count - 1);
        }
        public void AddOperation()
        {
            Studio._operations.Add(DraftOperation.From(new ProgramOperation(name.Text, Array.Empty<ProgramParameter>(), Array.Empty<ProgramBlock>(), null, null)));
        }
    }
    private sealed class OperationParameterDialog
    {
        public int suffix;
        public bool minimumEnabled, maximumEnabled;
        public SpinBox minimum = null!, maximum = null!;
        public OptionButton kind = null!, unit = null!;
        public SpinBox valueInput = null!;
        public Label unitLabel = null!, defaultLabel = null!, partHint = null!;
        public Control minimumToggle = null!, maximumToggle = null!;
        public MissionStudioSceneController Studio = null!;
        public int index;
        public UiModal modal = null!;
        public LineEdit name = null!, label = null!;
        public ProgramParameter original;

        public bool HasParameter(ProgramParameter candidate) => candidate.Name == "argument_" + suffix;

        public void MinimumEnabledChanged(bool enabled) { minimumEnabled = enabled; minimum.Visible = enabled; }
        public void MaximumEnabledChanged(bool enabled) { maximumEnabled = enabled; maximum.Visible = enabled; }

        /// <summary>
        /// Kind index 0 is number, 1 is boolean and 2 is part. The unit index is cast straight to
        /// ProgramUnit, so the unit list must follow the enum order.
        /// </summary>
        internal ProgramType Type() => kind.Selected == 2 ? ProgramType.Part
            : kind.Selected == 1 ? ProgramType.Boolean : ProgramType.Number((ProgramUnit)unit.Selected);

        internal void KindChanged(long selected = 0)
        {
            var type = Type();
            MissionStudioSceneController.ConfigureProgramNumberInput(valueInput, type, valueInput.Value, true);
            MissionStudioSceneController.ConfigureProgramNumberInput(minimum, type, minimum.Value, true);
            MissionStudioSceneController.ConfigureProgramNumberInput(maximum, type, maximum.Value, true);
            var number = type.Kind == ProgramValueKind.Number;
            var part = type.Kind == ProgramValueKind.Part;
            unit.Visible = unitLabel.Visible = number;
            valueInput.Visible = defaultLabel.Visible = !part; partHint.Visible = part;
            // Bound fields show only for numbers whose toggle is on; the enabled flags survive
            // kind changes.
            minimumToggle.Visible = maximumToggle.Visible = number; minimum.Visible = number && minimumEnabled; maximum.Visible = number && maximumEnabled;
        }
        public void Remove()
        {
            if (Studio.ApplyOperationParameter(index, null)) modal.Close();
        }
        public void Keep()
        {
            try
            {
                var type = Type();
                var replacement = new ProgramParameter(name.Text, label.Text, type,
                    MissionStudioSceneController.FromDisplayValue(valueInput.Value, type.Unit),
                    minimumEnabled ? MissionStudioSceneController.FromDisplayValue(minimum.Value, type.Unit) : double.NegativeInfinity,
                    maximumEnabled ? MissionStudioSceneController.FromDisplayValue(maximum.Value, type.Unit) : double.PositiveInfinity, original.Exposed, false);
                if (Studio.ApplyOperationParameter(index, replacement)) modal.Close();
            }
            catch (Exception exc) { Studio.ShowError(exc.Message); }
        }
    }
    private sealed class OperationReturnPolicy
    {
        public ProgramType? current;
        public MissionStudioSceneController Studio = null!;

        /// <summary>
        /// Index 0 removes the return type. Index 1 keeps the current unit when the return type is
        /// already a number and uses None otherwise. Any other index gives boolean.
        /// </summary>
        public void SelectKind(int selected) => Studio.ApplyOperationReturnType(selected switch
        {
            0 => null,
            1 => ProgramType.Number(current is { Kind: ProgramValueKind.Number } currentType ? currentType.Unit : ProgramUnit.Scalar),
            _ => ProgramType.Boolean
        });
    }
    private sealed class UnitChoice
    {
        public ProgramUnit[] units = null!;
        public OperationReturnPolicy Policy = null!;
        public void Select(int selected) => Policy.Studio.ApplyOperationReturnType(ProgramType.Number(units[selected]));
    }
    private sealed class OperationLocalDialog
    {
        public bool replaceInitial;
        public OptionButton kind = null!, unit = null!;
        public SpinBox initial = null!;
        public Label initialLabel = null!, unitLabel = null!;
        public MissionStudioSceneController Studio = null!;
        public int index;
        public UiModal modal = null!;
        public ProgramVariable original;
        public LineEdit name = null!;

        /// <summary>
        /// Any edit of the start value marks it for replacement, even if it returns to the old
        /// number.
        /// </summary>
        public void InitialValueChanged(double _) => replaceInitial = true;
        /// <summary>
        /// Locals offer no part kind: index 1 is boolean and every other index is a number.
        /// </summary>
        internal ProgramType Type() => kind.Selected switch
        {
            1 => ProgramType.Boolean,
            _ => ProgramType.Number((ProgramUnit)unit.Selected)
        };
        internal void KindChanged(long selected = 0)
        {
            var type = Type();
            MissionStudioSceneController.ConfigureProgramNumberInput(initial, type, initial.Value, true);
            ProgramTypeConstraints.NumberRange range = default;
            initialLabel.Text = type.Kind == ProgramValueKind.Boolean ? Loc.T("START VALUE · 0 FALSE / 1 TRUE")
                : ProgramTypeConstraints.TryGetNumberRange(type, out range) ? Loc.T("START VALUE (0–1)")
                : Loc.F("START VALUE ({0})", MissionStudioSceneController.ProgramUnitLabel(type.Unit));
            initial.Suffix = type.Kind == ProgramValueKind.Number ? MissionStudioSceneController.ProgramUnitSuffix(type.Unit) : "";
            unit.Visible = unitLabel.Visible = type.Kind == ProgramValueKind.Number;
        }
        public void Remove()
        {
            if (Studio.ApplyOperationLocal(index, null)) modal.Close();
        }
        public void Keep()
        {
            var type = Type();
            // An untouched start value of unchanged type keeps the original expression, so a
            // non-constant initial value is not flattened into a constant.
            var initialExpression = !replaceInitial && type == original.Type
                ? original.InitialValue
                : type.Kind == ProgramValueKind.Boolean
                    ? ProgramExpression.Flag(Studio.NextId("expression"), initial.Value >= 0.5)
                    : ProgramExpression.Constant(Studio.NextId("expression"),
                    MissionStudioSceneController.FromDisplayValue(initial.Value, type.Unit), type.Unit);
            // The name is trimmed before the local is applied, and the dialog closes only if the
            // apply succeeds.
            if (Studio.ApplyOperationLocal(index, new ProgramVariable(name.Text.Trim(), type, initialExpression))) modal.Close();
        }
    }
    private sealed class OperationPartDependencyContext
    {
        public string parameter = null!;
        public DraftOperation operation = null!;
        public int index;
        public MissionStudioSceneController Studio = null!;
        public List<ActionKind> common = null!;

        public bool MatchesParameter(ProgramParameter candidate) => candidate.Name == parameter;
        /// <summary>
        /// Intersects the commands of every part passed to this operation's parameter at its call
        /// sites. The first resolvable part seeds the list and later parts remove what they lack.
        /// For example, if the first part allows A, B and C and the next allows A and C, the list
        /// becomes A and C.
        /// </summary>
        public void Collect(List<DraftBlock> blocks)
        {
            foreach (var block in blocks)
            {
                if (block.Kind == ProgramBlockKind.CallOperation && block.Name == operation.Name)
                {
                    var arguments = block.Arguments;
                    // Call sites with too few arguments, or whose role names no part, leave the
                    // list unchanged. Calls that pass another part parameter are skipped, so only
                    // fixed roles are resolved.
                    if (index < arguments.Count && arguments[index] is { Kind: ProgramExpressionKind.PartReference } partReference
                        && !Studio.IsPartParameter(partReference.Name, block))
                    {
                        var argumentPart = Studio.RolePart(partReference.Name);
                        if (argumentPart.HasValue)
                        {
                            // The part instance is passed only when it has a non-empty InstanceId;
                            // otherwise commands come from the definition alone.
                            var commands = ProgramPartCommands.For(argumentPart.Value.Item2, argumentPart.Value.Item1.InstanceId.Length > 0 ? argumentPart.Value.Item1 : null);
                            if (common == null) common = new(commands);
                            else common.RemoveAll(new OperationPartCommandContext { commands = commands }.IsMissing);
                        }
                    }
                }
                Collect(block.Body);
                Collect(block.ElseBody);
            }
        }
    }
    private sealed class OperationPartCommandContext
    {
        public IReadOnlyList<ActionKind> commands = null!;
        public bool IsMissing(ActionKind kind) => !MissionStudioSceneController.Contains(commands, kind);
    }
    private sealed class RolePartPickerContext
    {
        public MissionStudioSceneController Studio = null!;
        public Func<PartDef, bool>? fits;
        public Label? status;
        public UiModal modal = null!;
        public Action<string> picked = null!;

        public void SelectPart(string? id)
        {
            var part = Studio._blueprint.ByInstanceId(id);
            var def = part == null ? null : PartCatalog.Resolve(part);
            // An unknown instance or unresolvable definition is ignored and the picker stays open.
            if (part == null || def == null) return;
            // A part that fails the fit test only updates the status text; status must be set
            // whenever fits is.
            if (fits != null && !fits(def)) { status!.Text = Loc.F("{0} cannot do that. Pick another part.", def.Name); return; }
            string? role = Studio.RoleForPart(part, def); if (role == null) return;
            // The modal closes before picked runs, so the callback sees the picker gone.
            modal.Close(); picked(role);
        }
    }
    private sealed class OperationFitContext
    {
        public string parameter = null!;
        public List<ActionKind> needed = null!;

        public void Visit(List<DraftBlock> blocks)
        {
            foreach (var block in blocks)
            {
                // Each needed action is recorded once, whether it comes from HasPart tests on the
                // parameter or from part commands addressed to its role.
#if GARLEZA_OTHER_VERSION // no action of this version tests for a part (HasPart); ParameterFits adds the blocks that pass the parameter as a part
                if (block.Action == ActionKind.HasPart && block.Arguments.Count == 1
                    && ProgramDependencyReferences.NamesPart(block.Arguments[0], parameter)
                    && !needed!.Contains(ActionKind.HasPart)) needed.Add(ActionKind.HasPart);
#endif
                if (MissionStudioSceneController.IsPartCommandBlock(block) && block.Role == parameter
                    && !needed!.Contains(block.Action)) needed.Add(block.Action);
                Visit(block.Body); Visit(block.ElseBody);
            }
        }
        /// <summary>
        /// A part fits only if it supports every needed action, so an empty list lets any part fit.
        /// </summary>
        public bool FitsDefinition(PartDef def)
        {
            foreach (var action in needed!)
                if (!ProgramPartCommands.Supports(def, action, null)) return false;
            return true;
        }
    }
    private sealed class PartCommandCatalog
    {
        public MissionStudioSceneController Studio = null!;
        public bool any;

        public LibraryEntry Command(string label, ActionKind action) =>
            new(label, () => MissionStudioSceneController.DraftBlock.New(Studio.NextId("block"), ProgramBlockKind.Action, action),
                ProgramBlockKind.Action, any ? Loc.T("Needs a part on this rocket") : PartCommandDescription(action), PartsCategory);
        /// <summary>
        /// Returns true when some blueprint part passes the test and otherwise falls back to any.
        /// </summary>
        public bool HasFittingPart(Func<PartDef, bool> test)
        {
            foreach (var part in Studio._blueprint.Parts)
                if (PartCatalog.Resolve(part) is { } definition && test(definition)) return true;
            return any;
        }
    }
    private sealed class PartSensorModalHost
    {
        public UiModal modal = null!;
        public MissionStudioSceneController Studio = null!;
        public void Select(ProgramSensorKind sensor, string role)
        {
            modal.Close();
            Studio.ChangeSelectedPartSensor(sensor, role);
        }
    }
    private sealed class ChoiceChangedContext
    {
        public Action<ConditionSource> changed = null!;
        public ConditionSource source;
        public List<ProgramSensorKind> choices = null!;
        public void Select(int index)
        {
            changed(source with { Sensor = choices[index] });
        }
    }
    private sealed class ObjectionDialog
    {
        public UiModal modal = null!;
        public MissionStudioSceneController Studio = null!;
    }
    private sealed class ProblemContext
    {
        public DraftProblem problem;
        public ObjectionDialog dialog = null!;
        public void Select()
        {
            dialog.modal.Close();
            dialog.Studio.LocateProblem(problem);
        }
    }
    private sealed class DraftProblemSetContext
    {
        public MissionStudioSceneController Studio = null!;
        public List<DraftProblem> problems = null!;
        public string? first, firstBlockId;

        public void Add(string message, string? blockId, DraftEvent canvas)
        {
            var problem = new DraftProblem(Studio.FriendlyValidationMessage(message), blockId, canvas);
            // Identical problems are reported once; the stored message is the friendly one.
            if (!problems.Contains(problem)) problems.Add(problem);
        }
        /// <summary>
        /// A null firstBlockId matches the first message on any block.
        /// </summary>
        public bool MatchesFirstProblem(DraftProblem candidate) => candidate.Message == first && (firstBlockId == null || candidate.BlockId == firstBlockId);
    }
    private sealed class VariableRenderContext
    {
        public string oldName = null!, newName = null!;
        public bool toParameter;

        public ProgramExpression Rewrite(ProgramExpression expression) => ProgramValueConversion.Rewrite(expression, oldName, newName, toParameter);
        public void Rewrite(List<ProgramVariable> variables)
        {
            for (var index = 0; index < variables.Count; index++)
            {
                var variable = variables[index];
                // Variables are rebuilt with rewritten initial values so they refer to the new
                // name.
                variables[index] = new ProgramVariable(variable.Name, variable.Type, Rewrite(variable.InitialValue));
            }
        }
        public void Visit(List<DraftBlock> blocks)
        {
            MissionStudioSceneController.VisitBlocks(blocks, block =>
            {
                MissionStudioSceneController.RenameLogTemplate(block, oldName, newName);
                MissionStudioSceneController.RewriteBlockExpressions(block, Rewrite);
                // Ask blocks that stored into the renamed name switch between variable and
                // parameter targets with it.
                if (block.Kind == ProgramBlockKind.AskPlayer && block.AskVariable == toParameter && block.Name == oldName)
                {
                    block.Name = newName; block.AskVariable = !toParameter;
                }
            });
        }
    }
    private sealed class VariableRepairCandidateContext
    {
        public ProgramVariable replacement;
        public ProgramVariable original;

        public bool ProducesReplacementVariable(ProgramParameter candidate) => candidate.Name == replacement.Name;
        public bool AffectsChangedBlock(DraftBlock block) =>
            ProgramValueConversion.RequiresVariable(block.Kind, block.Name, block.OriginalSecondaryValue, original.Name, block.LocalTarget);
    }
    private sealed class ExpressionRailRebuildContext
    {
        public MissionStudioSceneController Studio = null!;
        public DraftBlock block = null!;
        public ProgramBlockSurface card = null!;
        public DraftEvent evt = null!;

        public void Select()
        {
            // Shift, Ctrl or Meta toggles the block in a multi-selection; a plain click replaces
            // the selection with this block alone.
            if (!(Input.IsKeyPressed(Key.Shift) || Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta)))
            {
                Studio._selectedBlockIds.Clear(); Studio._selectedBlockIds.Add(block.Id);
                Studio._selectedEvent = evt; Studio._selectedBlock = block;
            }
            else if (Studio._selectedBlockIds.Remove(block.Id))
            {
                // When the removed block was the primary one, another primary is resolved from
                // what remains.
                if (ReferenceEquals(Studio._selectedBlock, block)) Studio.ResolvePrimarySelection();
            }
            else { Studio._selectedBlockIds.Add(block.Id); Studio._selectedEvent = evt; Studio._selectedBlock = block; }
            Studio.RebuildAll();
        }
        public void SelectWithoutRebuilding() => Studio.SelectBlockWithoutRebuilding(evt, block);
        public Variant DragData() => Studio.BeginBlockDrag(card, evt, block);
    }
    private sealed class InlineLiteralContext
    {
        public Action selectForInlineEdit = null!;
        public MissionStudioSceneController Studio = null!;
        public DraftBlock block = null!;
        public ProgramType expected;
        public bool integerOnly;

        public void ValueChanged(double value) => Studio.SetInlineLiteral(block, expected, value, integerOnly);
    }
    private sealed class BooleanInlineReference
    {
        public bool value;
        public Label words = null!;
        public InlineLiteralContext Inline = null!;
        public void Toggle()
        {
            Inline.selectForInlineEdit();
            // Undo is pushed before the flag flips, so undo restores the previous value. Number
            // mirrors the flag as 1 or 0, and ValueDirty is cleared because EditedValue now holds
            // the expression.
            Inline.Studio.PushUndo(); value = !value; Inline.block.Number = value ? 1 : 0; Inline.block.ValueDirty = false;
            Inline.block.EditedValue = ProgramExpression.Flag(MissionStudioSceneController.InlineExpressionId(Inline.block), value);
            words.Text = value ? Loc.T("true") : Loc.T("false"); Inline.Studio.RebuildInspector(); Inline.Studio.ValidateDraft(); Inline.Studio.UpdateHistoryButtons();
        }
    }
    private sealed partial class BlockInspectorEditors
    {
        public DraftBlock block = null!;
        public MissionStudioSceneController Studio = null!;
        public VBoxContainer target = null!;

        /// <summary>
        /// A typed number becomes authoritative: ValueDirty is set and any edited expression is
        /// dropped.
        /// </summary>
        public void Duration(double value) { block.Number = value; block.ValueDirty = true; block.EditedValue = null; }
        public void PlaySound() => UiAudio.Instance?.PlayProgramSound(block.Sound);
        public void Bus(string value) => block.BodyId = value;
        public void Role(string value) => block.Role = value;
        public void Timeout(double value) { block.Number = value; block.ValueDirty = true; block.EditedValue = null; }
        public void ManeuverDelay(double value) { block.Number = value; block.ValueDirty = true; block.EditedValue = null; }
        public void GuidanceTask(int index)
        {
            var previous = block.GuidanceKind;
            block.GuidanceKind = (GuidanceTaskKind)index;
            var timeout = MissionStudioSceneController.GuidanceValue(block, 2);
            // The timeout (guidance value 2) is reset to the new task's default only while it
            // still equals the old task's default, within 1e-9, so a timeout the user typed
            // survives a task change.
            if (timeout.Kind == ProgramExpressionKind.Number && Math.Abs(timeout.Number - MissionStudioSceneController.DefaultGuidanceTimeout(previous)) < .000000001)
                MissionStudioSceneController.SetGuidanceValue(block, 2, ProgramExpression.Constant(Studio.NextId("expression"), MissionStudioSceneController.DefaultGuidanceTimeout(block.GuidanceKind), ProgramUnit.Seconds));
            // The inspector is rebuilt because its fields depend on the task kind.
            MissionStudioSceneController.Clear(target); Studio.BuildInspectorInto(target);
        }
        public void GuidanceAnchor(int index) => block.GuidanceAt = (CircularizeAt)index;
        public void GuidanceBurn(int index) { block.GuidanceBurn = (BurnKind)index; MissionStudioSceneController.Clear(target); Studio.BuildInspectorInto(target); }
        public void GuidanceUpdate(bool value) { Studio.PushUndo(); block.TakeOverGuidance = value; Studio.RefreshCanvasAndValidation(); }
        public void BooleanPath(int index) { Studio.PushUndo(); block.Number = index; block.ValueDirty = false;
            block.EditedValue = ProgramExpression.Flag(Studio.NextId("expression"), index != 0); Studio.RefreshCanvasAndValidation(); }
        public void Message(string value) => block.Message = value;
        public void Angle(double value) { block.Number = value; block.ValueDirty = true; block.EditedValue = null; }
        public void LogColor(int index) => block.Color = (ProgramColor)index;
        public void Notice(bool value) { Studio.PushUndo(); block.Notice = value; Studio.RefreshCanvasAndValidation(); }
        public void LogExpression() => Studio.OpenLogExpressionComposer(block);
        public void Log(int index) => block.Color = (ProgramColor)index;
        /// <summary>
        /// An empty message turns the prompt on and null turns it off.
        /// </summary>
        public void Prompt(bool value) { Studio.PushUndo(); block.Message = value ? "" : null; Studio.RebuildAll(); Studio.RefreshDetachedInspector(target); }
        /// <summary>
        /// A blank variable name means none; other names are trimmed.
        /// </summary>
        public void PromptVariable(string value) => block.Message = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        public void RegionHeading(string value) => block.Message = value;
        /// <summary>
        /// A blank key is stored as null; other keys are kept untrimmed.
        /// </summary>
        public void RegionKey(string value) => block.Message = string.IsNullOrWhiteSpace(value) ? null : value;
        public void RegionColor(string value) => block.Message = value;
        public void AddRepeat()
        {
            Studio.AddBlock(DraftBlock.New(Studio.NextId("block"), ProgramBlockKind.Repeat, ActionKind.SetThrottle), null);
        }
    }
}
