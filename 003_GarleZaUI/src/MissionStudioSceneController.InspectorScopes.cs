/*
 * Nested helper classes hold the controls and draft item for each inspector panel and editor modal
 * in the mission studio, and their handlers write user input back into the draft program. The
 * drafts include blocks, conditions, parameters, operations and roles. Edits to the parameter,
 * operation and role lists are wrapped in a delegate passed to owner.TryCommitDraftEdit, and the
 * modal closes and RebuildAll runs only when that call returns true. Nested scopes reach shared
 * state through a chain: the SAS and sound scopes go through ActionInspectorScope, then
 * BlockInspectorScope, then owner. In the condition composer, OnLeftSourceSelected must run before
 * BuildComparison, because it fills selectedLeftSource and the right-side lists that
 * BuildComparison reads.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
	private sealed partial class VariableEditorModal
	{
		/// <summary>
		/// Set to true by OnInitialChanged, and nothing in this scope sets it back to false.
		/// </summary>
		public bool replaceInitial;

		public OptionButton kind;

		public OptionButton unit;

		public SpinBox initial;

		public Label initialLabel;

		public Label unitLabel;

		public MissionStudioSceneController owner;

		public ProgramVariable variable;

		public int index;

		public UiModal modal;

		public global::Godot.LineEdit name;

		public bool adding;

		public Action removeAction;

		/// <summary>
		/// The new value is ignored; the handler only records that the initial-value spin was
		/// changed.
		/// </summary>
		internal void OnInitialChanged(double value)
		{
			replaceInitial = true;
		}
	}
	private sealed partial class BlockInspectorScope
	{
		/// <summary>
		/// Forwards the block inspector's buttons to the controller, always passing the captured
		/// block.
		/// </summary>
		public MissionStudioSceneController owner;

		public DraftBlock block;

		/// <summary>
		/// Passed to RefreshDetachedInspector after a full rebuild, so the detached panel redraws
		/// for this block.
		/// </summary>
		public VBoxContainer target;

		internal void OnTurnBackOn()
		{
			owner.TurnBlocksBackOn(block);
		}

		internal void OnTurnOff()
		{
			owner.TurnOffBlock(block);
		}

		internal void OnAddOperation()
		{
			owner.AddOperationFrom(block);
		}

		internal void OnDelete()
		{
			owner.DeleteBlock(block);
		}
	}
	/// <summary>
	/// Handlers for an action block's fields; the block and the controller are reached through
	/// blockScope.
	/// </summary>
	private sealed class ActionInspectorScope
	{
		/// <summary>
		/// Kept in the same order as the flight-action picker, so a picker index selects an entry
		/// directly.
		/// </summary>
		public List<ActionKind> vesselCommands;

		/// <summary>
		/// Entries in the variable picker's order; Exposed travels with each variable to
		/// PickBlockVariable.
		/// </summary>
		public List<(ProgramVariable Variable, bool Exposed)> settable;

		public ProgramType variableType;

		public Label templateHint;

		public BlockInspectorScope blockScope;

		internal void OnFlightActionSelected(int index)
		{
			// Changing the action changes which fields the block shows, so everything is rebuilt
			// and the detached inspector is refreshed.
			ChangeFlightAction(blockScope.block, vesselCommands[index]);
			blockScope.owner.RebuildAll();
			blockScope.owner.RefreshDetachedInspector(blockScope.target);
		}

		internal void OnVariableSelected(int selected)
		{
			// Picker indexes at or past settable.Count are ignored, so any extra picker items
			// change nothing.
			if (selected < settable.Count)
			{
				// A change amount is kept non-negative. PickBlockVariable names the variable and
				// gives the value the variable's type; the inspector is rebuilt for that type.
				if (blockScope.block.ChangeVariable) blockScope.block.Number = Math.Abs(blockScope.block.Number);
				blockScope.owner.PickBlockVariable(blockScope.block, settable[selected].Variable, settable[selected].Exposed);
				blockScope.owner.RebuildAll();
				blockScope.owner.RefreshDetachedInspector(blockScope.target);
			}
		}

		internal void OnValueChanged(double value)
		{
			// The spin shows display units and is converted before storing. A fresh constant
			// expression with a new id replaces EditedValue, so a typed number overrides whatever
			// expression the slot held before.
			blockScope.block.Number = FromDisplayValue(value, variableType.Unit);
			blockScope.block.ValueDirty = false;
			blockScope.block.EditedValue = ProgramExpression.Constant(blockScope.owner.NextId("expression"), blockScope.block.Number, variableType.Unit);
		}

		internal void OnMessageChanged(string value)
		{
			blockScope.block.Message = value;
			// The template hint is recomputed from the full message on every text change.
			templateHint.Text = blockScope.owner.LogTemplateHint(blockScope.block);
		}
	}
	private sealed class SasInspectorScope
	{
		public Label sasHint;

		public ActionInspectorScope actionScope;

		internal void OnSasModeSelected(int index)
		{
			// The picker lists the modes of ProgramSasModes in that order.
			actionScope.blockScope.block.SasMode = ProgramSasModes()[index];
			sasHint.Text = ProgramHelp.SasMode(actionScope.blockScope.block.SasMode);
		}
	}
	private sealed class SoundInspectorScope
	{
		public Label soundHint;

		public ActionInspectorScope actionScope;

		internal void OnSoundSelected(int index)
		{
			// The picker index is used directly as the ProgramSound value, so the items must be
			// listed in enum value order starting at 0.
			actionScope.blockScope.block.Sound = (ProgramSound)(byte)index;
			soundHint.Text = GarleZa.Core.Scripting.ProgramSounds.Description(actionScope.blockScope.block.Sound);
		}
	}
	private sealed class ConditionInspectorScope
	{
		/// <summary>
		/// Handlers for a condition's simple form (one sensor, one comparison, one threshold) plus
		/// entry points to the composer.
		/// </summary>
		public MissionStudioSceneController owner;

		public IConditionDraft condition;

		/// <summary>
		/// In the sensor picker's order; OnSensorSelected indexes it with the picker index.
		/// </summary>
		public ProgramSensorKind[] simpleSensors;

		public VBoxContainer target;

		public ProgramType sensorType;

		internal void OnEditExpression()
		{
			owner.OpenConditionComposer(condition);
		}

		internal void MarkConditionEdited()
		{
			// Unlike OnSensorSelected, this path pushes undo and rebuilds only the inspector, not
			// every view.
			owner.PushUndo();
			condition.ConditionDirty = true;
			owner.RebuildInspector();
			owner.RefreshCanvasAndValidation();
		}

		internal void OnSensorSelected(int index)
		{
			// No undo is pushed here. The full rebuild followed by the detached refresh makes the
			// threshold and comparison controls match the new sensor.
			condition.Sensor = simpleSensors[index];
			condition.ConditionDirty = true;
			owner.RebuildAll();
			owner.RefreshDetachedInspector(target);
		}

		internal void OnBooleanComparisonSelected(int index)
		{
			owner.PushUndo();
			// The boolean picker has two items: IS is stored as 0, and IS NOT or any other index
			// is stored as 3. For example, index 1 becomes 3.
			condition.ComparisonIndex = ((index == 0) ? 0 : 3);
			condition.ConditionDirty = true;
			owner.RefreshCanvasAndValidation();
		}

		internal void OnComparisonSelected(int index)
		{
			owner.PushUndo();
			condition.ComparisonIndex = index;
			condition.ConditionDirty = true;
			owner.RefreshCanvasAndValidation();
		}

		internal void OnThresholdChanged(double value)
		{
			// Converted from display units to stored units; this only marks the condition dirty
			// and triggers no refresh or undo.
			condition.Threshold = FromDisplayValue(value, sensorType.Unit);
			condition.ConditionDirty = true;
		}

		internal void OnComposeRequested()
		{
			// Does the same as OnEditExpression; each of the two entry points opens the composer
			// for this condition.
			owner.OpenConditionComposer(condition);
		}
	}
	private sealed class ConditionComposerScope
	{
		/// <summary>
		/// State for the condition composer modal: the left source and its mode picker, the
		/// comparison picker, and the right side, which is either a literal or a live value.
		/// </summary>
		public UiModal modal;

		public MissionStudioSceneController owner;

		public IConditionDraft condition;

		/// <summary>
		/// The condition's existing expression; Negate, And and Or build on it.
		/// </summary>
		public ProgramExpression current;

		public OptionButton right;

		public Label literalLabel;

		public SpinBox numberLiteral;

		/// <summary>
		/// Matches the left picker's items in order, so left.Selected indexes this list.
		/// </summary>
		public List<ConditionSource> sources;

		public OptionButton left;

		public OptionButton booleanLiteral;

		/// <summary>
		/// Set by OnLeftSourceSelected and updated by the mode picker callback. BuildComparison
		/// reads this field, not sources[left.Selected], so a chosen mode takes effect.
		/// </summary>
		public ConditionSource selectedLeftSource;

		public VBoxContainer leftModes;

		public Label leftHint;

		/// <summary>
		/// True only for the first left selection after opening, which lets the mode picker
		/// preselect currentPart's sensor; later selections pass null.
		/// </summary>
		public bool initializeModes;

		public ProgramExpression currentPart;

		public OptionButton compare;

		public Label compareLabel;

		/// <summary>
		/// Holds the right picker's items after item 0 ("Literal"), so right index i maps to
		/// rightSources[i - 1].
		/// </summary>
		public List<ConditionSource> rightSources;

		public VBoxContainer rightModes;

		internal void OnEditInSlot()
		{
			modal.Close();
			owner.FocusExpressionSlot(ConditionSlot(condition));
		}

		internal void OnNegate()
		{
			// Wraps the current expression in Not under a fresh id; the comparison controls are
			// ignored.
			owner.ApplyConditionExpression(condition, ProgramExpression.Apply(owner.NextId("condition"), ProgramExpressionKind.Not, ProgramType.Boolean, current), modal);
		}

		internal void UpdateLiteralVisibility()
		{
			// Literal controls show only while the right picker is on "Literal" (0) or has no
			// selection (-1). The left source's type decides between the number and boolean
			// inputs, so left must have a valid selection when this runs.
			bool flag = right.Selected <= 0;
			literalLabel.Visible = flag;
			numberLiteral.Visible = flag && sources[left.Selected].Type.Kind == ProgramValueKind.Number;
			booleanLiteral.Visible = flag && sources[left.Selected].Type.Kind == ProgramValueKind.Boolean;
		}

		internal void OnLeftSourceSelected(long selectedSource)
		{
			ConditionSource conditionSource = sources[(int)selectedSource];
			MissionStudioSceneController missionStudioSceneController = owner;
			VBoxContainer leftMode = leftModes;
			ConditionSource draft = conditionSource;
			IConditionDraft condition = this.condition;
			// The mode picker reports the refined source through this callback, which keeps
			// selectedLeftSource and the hint in step with it.
			Action<ConditionSource> onChange = delegate(ConditionSource changed)
			{
				selectedLeftSource = changed;
				leftHint.Text = SourceHelp(changed) ?? "";
			};
			if (initializeModes)
			{
				ProgramSensorKind? sensor = currentPart?.Sensor;
				selectedLeftSource = missionStudioSceneController.RebuildSourceModePicker(leftMode, draft, condition, onChange, sensor);
			}
			else
			{
				ProgramSensorKind? sensor2 = null;
				selectedLeftSource = missionStudioSceneController.RebuildSourceModePicker(leftMode, draft, condition, onChange, sensor2);
			}
			initializeModes = false;
			// The left source's type decides the comparison items, the right-side choices and the
			// kind of literal input.
			bool flag = conditionSource.Type.Kind == ProgramValueKind.Boolean;
			// The hint comes from the source as picked, not the mode-adjusted one, and the label
			// is hidden when the text is empty.
			leftHint.Text = SourceHelp(conditionSource) ?? "";
			leftHint.Visible = leftHint.Text.Length > 0;
			compare.Clear();
			if (flag)
			{
				compare.AddItem(Loc.T("IS"));
				compare.AddItem(Loc.T("IS NOT"));
				compare.Select(0);
			}
			else
			{
				string[] items = new string[6] { "<", "≤", "=", "≠", "≥", ">" };
				foreach (string item in items)
				{
					compare.AddItem(item);
				}
				// Stored indexes of 3 or more shift up one before selection and are clamped to
				// 0..5. For example, 2 selects "=", 3 selects "≥" and 5 becomes 6, clamped to ">".
				compare.Select(Math.Clamp((condition.ComparisonIndex >= 3) ? (condition.ComparisonIndex + 1) : condition.ComparisonIndex, 0, compare.ItemCount - 1));
			}
			compareLabel.Text = (flag ? Loc.T("TEST") : Loc.T("COMPARE"));
			// The right picker is rebuilt with "Literal" first, followed by live values compatible
			// with the left type. A tooltip goes on the item just added, but only when it has help
			// text.
			right.Clear();
			rightSources.Clear();
			right.AddItem(Loc.T("Literal"));
			foreach (ConditionSource item2 in owner.LiveValueChoices(conditionSource.Type))
			{
				rightSources.Add(item2);
				right.AddItem(item2.Label);
				string text = SourceHelp(item2);
				if (text != null)
				{
					right.SetItemTooltip(right.ItemCount - 1, text);
				}
			}
			// Changing the left source resets the right side to "Literal" and hides its modes,
			// discarding any earlier right choice.
			right.Select(0);
			rightModes.Visible = false;
			if (!flag)
			{
				// The number literal starts at the condition's current threshold in display units,
				// with its bounds reset for the new type.
				ConfigureProgramNumberInput(numberLiteral, conditionSource.Type, ToDisplayValue(condition.Threshold, conditionSource.Type.Unit), resetBounds: true);
				numberLiteral.Suffix = ProgramUnitSuffix(conditionSource.Type.Unit);
				literalLabel.Text = Loc.F("LITERAL ({0})", ProgramUnitLabel(conditionSource.Type.Unit));
			}
			else
			{
				literalLabel.Text = Loc.T("LITERAL STATE");
			}
			UpdateLiteralVisibility();
		}

		internal ProgramExpression BuildComparison()
		{
			// Each call takes fresh ids from NextId for the left side, the right side and the
			// comparison node.
			ConditionSource conditionSource = selectedLeftSource;
			ProgramExpression programExpression = conditionSource.Build(owner.NextId("expression"));
			// The right side is a live value built for the left type when right.Selected is
			// non-zero. Otherwise a number literal becomes a constant converted to stored units,
			// and a boolean literal becomes a Flag that is true when its picker index is non-zero.
			ProgramExpression programExpression2 = ((right.Selected != 0) ? owner.BuildLiveValue(rightSources[right.Selected - 1], conditionSource.Type) : ((conditionSource.Type.Kind != ProgramValueKind.Boolean) ? ProgramExpression.Constant(owner.NextId("expression"), FromDisplayValue(numberLiteral.Value, conditionSource.Type.Unit), conditionSource.Type.Unit) : ProgramExpression.Flag(owner.NextId("expression"), booleanLiteral.Selected != 0)));
			// Boolean compare: index 0 gives Equal and anything else gives NotEqual. Numeric
			// compare maps indexes 0..4 in order, and 5 or any other value gives Greater.
			ProgramExpressionKind expressionKind = ((conditionSource.Type.Kind == ProgramValueKind.Boolean) ? ((compare.Selected == 0) ? ProgramExpressionKind.Equal : ProgramExpressionKind.NotEqual) : (compare.Selected switch
			{
				0 => ProgramExpressionKind.Less, 
				1 => ProgramExpressionKind.LessOrEqual, 
				2 => ProgramExpressionKind.Equal, 
				3 => ProgramExpressionKind.NotEqual, 
				4 => ProgramExpressionKind.GreaterOrEqual, 
				_ => ProgramExpressionKind.Greater, 
			}));
			return ProgramExpression.Apply(owner.NextId("condition"), expressionKind, ProgramType.Boolean, programExpression, programExpression2);
		}

		internal void OnRightSourceSelected(long selectedSource)
		{
			// The index is -1 when "Literal" is chosen; only a live value gets a mode picker. Its
			// callback writes back to the same slot so BuildComparison sees the chosen mode.
			int index = right.Selected - 1;
			rightModes.Visible = false;
			if (index >= 0)
			{
				rightSources[index] = owner.RebuildSourceModePicker(rightModes, rightSources[index], condition, delegate(ConditionSource changed)
				{
					rightSources[index] = changed;
				}, null);
			}
			UpdateLiteralVisibility();
		}

		internal void OnApply()
		{
			// Replaces the condition with the comparison alone; OnApplyAnd and OnApplyOr keep
			// current as the first operand instead.
			owner.ApplyConditionExpression(condition, BuildComparison(), modal);
		}

		internal void OnApplyAnd()
		{
			owner.ApplyConditionExpression(condition, ProgramExpression.Apply(owner.NextId("condition"), ProgramExpressionKind.And, ProgramType.Boolean, current, BuildComparison()), modal);
		}

		internal void OnApplyOr()
		{
			owner.ApplyConditionExpression(condition, ProgramExpression.Apply(owner.NextId("condition"), ProgramExpressionKind.Or, ProgramType.Boolean, current, BuildComparison()), modal);
		}
	}
	private sealed class ValueSlotScope
	{
		/// <summary>
		/// Closes the value modal and moves focus to the block's value slot in the canvas.
		/// </summary>
		public UiModal modal;

		public MissionStudioSceneController owner;

		public DraftBlock block;

		internal void OnEditInSlot()
		{
			modal.Close();
			owner.FocusExpressionSlot(ValueSlot(block));
		}
	}
	private sealed class ParameterEditorScope
	{
		/// <summary>
		/// Used for the suggested name "parameter_{suffix}"; with suffix 3, IsSuggestedName is true
		/// only for "parameter_3".
		/// </summary>
		public int suffix;

		/// <summary>
		/// Decides whether SaveParameter passes a minimum bound; it is kept even while the spin is
		/// hidden for booleans.
		/// </summary>
		public bool minimumEnabled;

		public SpinBox minimum;

		public bool maximumEnabled;

		public SpinBox maximum;

		public OptionButton kind;

		public OptionButton unit;

		public SpinBox defaultValue;

		public Label defaultLabel;

		public Label unitLabel;

		public Control minimumToggle;

		public Control maximumToggle;

		public bool exposed;

		public bool adjustable;

		public MissionStudioSceneController owner;

		public ProgramParameter parameter;

		public int index;

		public UiModal modal;

		public global::Godot.LineEdit name;

		public global::Godot.LineEdit label;

		public bool adding;

		public Action removeAction;

		/// <summary>
		/// The unit the three spins currently display. RefreshTypeControls converts from it and
		/// then updates it, so it must match the spins before the first call.
		/// </summary>
		public ProgramUnit shownUnit;

		internal bool IsSuggestedName(ProgramParameter p)
		{
			return p.Name == $"parameter_{suffix}";
		}

		internal void OnMinimumToggled(bool enabled)
		{
			minimumEnabled = enabled;
			minimum.Visible = enabled;
		}

		internal void OnMaximumToggled(bool enabled)
		{
			maximumEnabled = enabled;
			maximum.Visible = enabled;
		}

		internal ProgramType SelectedType()
		{
			// Kind index 1 means Boolean. Otherwise the unit picker index is cast to ProgramUnit,
			// so unit items must follow enum order.
			return (kind.Selected == 1) ? ProgramType.Boolean : ProgramType.Number((ProgramUnit)unit.Selected);
		}

		/// <summary>
		/// The argument is ignored; the type is always read from the kind and unit pickers.
		/// </summary>
		internal void RefreshTypeControls(long selected = 0L)
		{
			ProgramType programType = SelectedType();
			bool flag = programType.Kind == ProgramValueKind.Number;
			// A new number unit converts the default and both limits from the unit the spins held,
			// so each keeps its value; they are then re-bounded or re-stepped for the new type.
			ProgramUnit toUnit = flag ? programType.Unit : shownUnit;
			ConfigureProgramNumberInput(defaultValue, programType, ToDisplayValue(FromDisplayValue(defaultValue.Value, shownUnit), toUnit), resetBounds: true);
			ConfigureProgramNumberInput(minimum, programType, ToDisplayValue(FromDisplayValue(minimum.Value, shownUnit), toUnit), resetBounds: true);
			ConfigureProgramNumberInput(maximum, programType, ToDisplayValue(FromDisplayValue(maximum.Value, shownUnit), toUnit), resetBounds: true);
			shownUnit = toUnit;
			string suffix = (flag ? ProgramUnitSuffix(programType.Unit) : "");
			defaultValue.Suffix = suffix;
			minimum.Suffix = suffix;
			maximum.Suffix = suffix;
			// A boolean default is still entered in the number spin, as 0 or 1.
			defaultLabel.Text = (flag ? Loc.F("DEFAULT ({0})", ProgramUnitLabel(programType.Unit)) : Loc.T("DEFAULT · 0 FALSE / 1 TRUE"));
			// Unit controls and bound toggles are hidden for booleans, and the bound spins show
			// only for numbers whose toggle is on.
			unit.Visible = (unitLabel.Visible = flag);
			minimumToggle.Visible = (maximumToggle.Visible = flag);
			minimum.Visible = (flag && minimumEnabled);
			maximum.Visible = (flag && maximumEnabled);
		}

		internal void OnExposedToggled(bool value)
		{
			exposed = value;
		}

		internal void OnAdjustableToggled(bool value)
		{
			adjustable = value;
		}

		internal void OnConvert()
		{
			SaveParameter(convert: true);
		}

		internal void OnDelete()
		{
			// Deletion is refused while anything references the parameter, and the count chooses
			// between the singular and plural message. The remove delegate is created once and
			// reused, and it removes by index, so index must still point at this parameter.
			int num = owner.CountParameterUsagePlaces(parameter.Name);
			if (num > 0)
			{
				owner.ShowError(Loc.P(num, "“{1}” is used in {0} place. Retarget or delete those values first.", "“{1}” is used in {0} places. Retarget or delete those values first.", parameter.Label));
				return;
			}
			if (owner.TryCommitDraftEdit(removeAction ?? (removeAction = RemoveParameter), true, null))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}

		internal void RemoveParameter()
		{
			owner._parameters.RemoveAt(index);
		}

		internal void SaveParameter(bool convert = false)
		{
			// The replacement is kept in a ParameterSaveScope so the save can continue later from
			// a confirmation callback.
			ParameterSaveScope save = new ParameterSaveScope();
			save.editor = this;
			save.convert = convert;
			try
			{
				ProgramType programType = SelectedType();
				bool flag = programType.Kind == ProgramValueKind.Number;
				// Constructor failures are shown as a friendly error and the save stops. Only
				// number defaults are unit-converted, and a bound is passed as enabled only for a
				// number with its toggle on.
				save.replacement = new ProgramParameter(name.Text.Trim(), label.Text.Trim(), programType, flag ? FromDisplayValue(defaultValue.Value, programType.Unit) : defaultValue.Value, ProgramEditorValues.BoundFromDisplay(flag && minimumEnabled, minimum.Value, programType.Unit, minimum: true), ProgramEditorValues.BoundFromDisplay(flag && maximumEnabled, maximum.Value, programType.Unit, minimum: false), exposed, adjustable);
			}
			catch (Exception ex)
			{
				owner.ShowError(owner.FriendlyValidationMessage(ex.Message));
				return;
			}
			// The parameter's own slot is skipped, so keeping the same name is not treated as a
			// clash.
			for (int i = 0; i < owner._parameters.Count; i++)
			{
				if (i != index && !(owner._parameters[i].Name != save.replacement.Name))
				{
					owner.ShowError(Loc.F("A parameter named “{0}” already exists.", save.replacement.Name));
					return;
				}
			}
			for (int i = 0; i < owner._variables.Count; i++)
			{
				// The suggested name skips only parameters, so a clash with a variable is rejected
				// here; a conversion checks the variables itself.
				if (!convert && owner._variables[i].Name == save.replacement.Name)
				{
					owner.ShowError(Loc.T("A parameter and variable cannot use the same value name."));
					return;
				}
			}
			// When an existing parameter is saved without conversion and SameParameter matches,
			// the modal closes without a commit. A conversion always goes on.
			if (!adding && !save.convert && SameParameter(parameter, save.replacement))
			{
				modal.Close();
				return;
			}
			// Only an edit can be retyped. If the old name is in use, the user confirms first and
			// RunSave runs as the continuation; otherwise it runs at once.
			save.retyped = !adding && save.replacement.Type != parameter.Type;
			int num = (save.retyped ? owner.CountParameterUsagePlaces(parameter.Name) : 0);
			if (num > 0)
			{
				owner.ConfirmTypeChange(parameter.Label, num, save.RunSave);
			}
			else
			{
				save.RunSave();
			}
		}

		internal void OnSave()
		{
			SaveParameter();
		}
	}
	private sealed class ParameterSaveScope
	{
		/// <summary>
		/// Carries the validated replacement and the flags from SaveParameter to RunSave, which may
		/// run after a confirmation dialog.
		/// </summary>
		public ProgramParameter replacement;

		public bool convert;

		public bool retyped;

		public ParameterEditorScope editor;

		internal void RunSave()
		{
			if (!editor.owner.TryCommitDraftEdit(ApplySave, true, null))
			{
				return;
			}
			editor.modal.Close();
			editor.owner.RebuildAll();
		}

		/// <summary>
		/// Runs inside TryCommitDraftEdit. An addition appends; a conversion goes to
		/// ConvertParameter and retypes variable references. A plain edit replaces in place,
		/// renames references, and then retypes them under the new name, so the rename must come
		/// first.
		/// </summary>
		internal void ApplySave()
		{
			if (editor.adding)
			{
				editor.owner._parameters.Add(replacement);
				return;
			}
			if (convert)
			{
				editor.owner.ConvertParameter(editor.index, replacement);
				if (retyped)
				{
					editor.owner.RetypeVariableReferences(replacement.Name, replacement.Type);
				}
			}
			else
			{
				editor.owner._parameters[editor.index] = replacement;
				editor.owner.RenameParameterReferences(editor.parameter.Name, replacement.Name);
				if (retyped)
				{
					editor.owner.RetypeParameterReferences(replacement.Name, replacement.Type);
				}
			}
		}
	}
	private sealed class OperationFromBlockScope
	{
		public global::Godot.LineEdit name;

		public MissionStudioSceneController owner;

		public DraftBlock source;

		public UiModal modal;

		/// <summary>
		/// The new operation's body is a single block built from the source block. While an
		/// operation body is being edited, its parameters, locals and return type are carried over;
		/// otherwise parameters are empty and the others are null.
		/// </summary>
		internal void OnCreate()
		{
			DraftOperation created;
			try
			{
				created = DraftOperation.From(new ProgramOperation(name.Text, (IReadOnlyList<ProgramParameter>)owner._editingOperation?.Parameters ?? Array.Empty<ProgramParameter>(), new ProgramBlock[1] { source.Build() }, owner._editingOperation?.Locals, owner._editingOperation?.ReturnType));
			}
			catch (Exception ex)
			{
				owner.ShowError(owner.FriendlyValidationMessage(ex.Message));
				return;
			}
			if (owner.TryCommitDraftEdit(delegate
			{
				owner._operations.Add(created);
			}, true, created))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}
	}
	private sealed class OperationEditorScope
	{
		public UiModal modal;

		public MissionStudioSceneController owner;

		public int index;

		public DraftOperation original;

		public global::Godot.LineEdit name;

		public Action removeAction;

		internal void OnEditBody()
		{
			modal.Close();
			owner.BeginOperationBodyEdit(index);
		}

		internal void OnDelete()
		{
			// An operation that a block still calls cannot be deleted.
			if (owner.UsesOperation(original.Name))
			{
				owner.ShowError(Loc.T("This operation is still called by a block."));
			}
			else if (owner.TryCommitDraftEdit(removeAction ?? (removeAction = RemoveOperation), false, null))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}

		internal void RemoveOperation()
		{
			owner._operations.RemoveAt(index);
		}

		internal void OnSave()
		{
			if (owner.TryCommitDraftEdit(ApplyRename, true, null))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}

		internal void ApplyRename()
		{
			// Works on a clone of the original. The name is normalized by building a throwaway
			// ProgramOperation, so the same naming rules and exceptions apply as for a new
			// operation.
			DraftOperation draftOperation = original.Clone();
			draftOperation.Name = new ProgramOperation(name.Text, Array.Empty<ProgramParameter>(), Array.Empty<ProgramBlock>()).Name;
			for (int i = 0; i < owner._operations.Count; i++)
			{
				if (i != index && owner._operations[i].Name == draftOperation.Name)
				{
					// Thrown inside the commit delegate, before the list or any references change.
					throw new ArgumentException(Loc.F("An operation named “{0}” already exists.", draftOperation.Name));
				}
			}
			owner._operations[index] = draftOperation;
			// References are redirected from the old name to the new one after the list entry is
			// replaced.
			owner.ReplaceOperationReferences(original.Name, draftOperation.Name);
		}
	}
	private sealed class RoleEditorScope
	{
		/// <summary>
		/// In the catalog picker's order; catalog.Selected indexes this list.
		/// </summary>
		public List<string> catalogs;

		public OptionButton catalog;

		public BlueprintPreviewCanvas rocket;

		public MissionStudioSceneController owner;

		/// <summary>
		/// Instance ids bound to the role, all from the selected catalog, with at most 256 entries.
		/// </summary>
		public HashSet<string> selected;

		public VBoxContainer parts;

		public RoleBinding original;

		public int index;

		public UiModal modal;

		public global::Godot.LineEdit name;

		public bool adding;

		public Action removeAction;

		public UiModal rename;

		/// <summary>
		/// Defaults to true, so a commit that skips the rename prompt renames references unless
		/// OnOnlyRole ran earlier.
		/// </summary>
		public bool renameReferences = true;

		/// <summary>
		/// Selected parts are highlighted and parts of other catalogs are marked as claimed;
		/// unselected parts of the current catalog stay plain.
		/// </summary>
		internal void RefreshPreview()
		{
			string catalogId = catalogs[catalog.Selected];
			rocket.Highlighted.Clear();
			rocket.Claimed.Clear();
			foreach (GridPart part in owner._blueprint.Parts)
			{
				if (selected.Contains(part.InstanceId))
				{
					rocket.Highlighted.Add(part.InstanceId);
				}
				else if (part.CatalogId != catalogId)
				{
					rocket.Claimed.Add(part.InstanceId);
				}
			}
			rocket.Refresh();
		}

		/// <summary>
		/// One toggle row is added for each blueprint part in the selected catalog, labeled with
		/// the catalog's name or, if the lookup fails, the raw catalog id.
		/// </summary>
		internal void RebuildParts()
		{
			MissionStudioSceneController.Clear(parts);
			RefreshPreview();
			string catalogId = catalogs[catalog.Selected];
			string typeName = PartCatalog.TryById(catalogId)?.Name ?? catalogId;
			for (int i = 0; i < owner._blueprint.Parts.Count; i++)
			{
				RolePartToggle toggle = new RolePartToggle();
				toggle.editor = this;
				GridPart gridPart = owner._blueprint.Parts[i];
				if (!(gridPart.CatalogId != catalogId))
				{
					toggle.instanceId = gridPart.InstanceId;
					parts.AddChild(UiKit.ToggleRow(typeName + " (" + toggle.instanceId + ")", selected.Contains(toggle.instanceId), toggle.OnToggled, false));
				}
			}
		}

		internal void OnCatalogSelected(long selectedCatalog)
		{
			// A role binds parts from a single catalog, so changing the catalog drops the current
			// selection.
			selected.Clear();
			RebuildParts();
		}

		internal void OnPartClicked(string id)
		{
			// A click on the preview is ignored when the id is unknown or its catalog is not in
			// the picker. Clicking a part of another catalog switches to that catalog and clears
			// the selection first.
			GridPart gridPart = owner._blueprint.ByInstanceId(id);
			if (gridPart == null)
			{
				return;
			}
			int num = catalogs.IndexOf(gridPart.CatalogId);
			if (num < 0)
			{
				return;
			}
			if (num != catalog.Selected)
			{
				catalog.Select(num);
				selected.Clear();
			}
			// A second click on a selected part removes it; adding is refused once 256 parts are
			// selected.
			if (!selected.Remove(id))
			{
				if (selected.Count >= 256)
				{
					owner.ShowError(Loc.F("A role can bind at most {0} parts.", 256));
					return;
				}
				selected.Add(id);
			}
			RebuildParts();
		}

		internal void OnDelete()
		{
			// A role that an event or action block uses cannot be deleted.
			if (owner.UsesRole(original.Name))
			{
				owner.ShowError(Loc.T("This role is still used by an event or action block."));
			}
			else if (owner.TryCommitDraftEdit(removeAction ?? (removeAction = RemoveRole), false, null))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}

		internal void RemoveRole()
		{
			owner._roles.RemoveAt(index);
		}

		internal void OnSave()
		{
			// At least one part is required. Renaming an existing role that blocks use opens a
			// prompt that decides whether references are renamed; other saves commit at once.
			if (selected.Count == 0)
			{
				owner.ShowError(Loc.T("Select at least one part instance."));
			}
			else if (!adding && name.Text != original.Name && owner.UsesRole(original.Name))
			{
				rename = UiModal.Open(owner._host, Loc.T("RENAME PART ROLE"), 500);
				rename.Content.AddChild(UiKit.BodyLabel(Loc.T("Blocks use this part role. Rename them too?"), 12, AppTheme.TextSecondary));
				rename.AddAction(Loc.T("ONLY ROLE"), OnOnlyRole, true);
				rename.AddAction(Loc.T("RENAME ALL REFERENCES"), OnRenameAll);
				rename.AddAction(Loc.T("CANCEL"), rename.Close);
			}
			else
			{
				Commit();
			}
		}

		internal void OnOnlyRole()
		{
			renameReferences = false;
			rename.Close();
			Commit();
		}

		internal void OnRenameAll()
		{
			renameReferences = true;
			rename.Close();
			Commit();
		}

		internal void Commit()
		{
			if (owner.TryCommitDraftEdit(ApplySave, true, null))
			{
				modal.Close();
				owner.RebuildAll();
			}
		}

		internal void ApplySave()
		{
			// Ids are collected in blueprint order, not click order, and any selected id no longer
			// in the blueprint is dropped.
			List<string> list = new List<string>(selected.Count);
			for (int i = 0; i < owner._blueprint.Parts.Count; i++)
			{
				string item = owner._blueprint.Parts[i].InstanceId;
				if (selected.Contains(item))
				{
					list.Add(item);
				}
			}
			RoleBinding roleBinding = new RoleBinding(name.Text, list, catalogs[catalog.Selected]);
			for (int j = 0; j < owner._roles.Count; j++)
			{
				// Duplicate names throw inside the commit delegate, before the role list changes.
				if (j != index && owner._roles[j].Name == roleBinding.Name)
				{
					throw new ArgumentException(Loc.F("A role named “{0}” already exists.", roleBinding.Name));
				}
			}
			if (adding)
			{
				owner._roles.Add(roleBinding);
				return;
			}
			// An edit replaces the role in place; references move to the new name only when
			// renameReferences is true.
			owner._roles[index] = roleBinding;
			if (renameReferences)
			{
				owner.ReplaceRoleReferences(original.Name, roleBinding.Name);
			}
		}
	}
	private sealed class RolePartToggle
	{
		/// <summary>
		/// The instance id of the row this toggle belongs to.
		/// </summary>
		public string instanceId;

		public RoleEditorScope editor;

		internal void OnToggled(bool enabled)
		{
			if (enabled)
			{
				// When the 256-part cap is reached, the error is shown and the rows are rebuilt
				// from selected, so the refused row shows unchecked again.
				if (editor.selected.Count >= 256)
				{
					editor.owner.ShowError(Loc.F("A role can bind at most {0} parts.", 256));
					editor.RebuildParts();
				}
				else
				{
					editor.selected.Add(instanceId);
				}
			}
			else
			{
				editor.selected.Remove(instanceId);
			}
		}
	}
}
