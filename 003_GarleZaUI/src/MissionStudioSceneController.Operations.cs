/*
 * Builds and manages the Mission Studio editing that happens inside an operation body: the
 * landing-block options, the parameter and local-variable inspector, and a development self-check
 * of the voyage destination picker. Entering an operation saves a baseline snapshot and the
 * program's undo/redo history, then clears the history so the operation draft gets its own
 * timeline. Leaving the operation puts that history back and pushes the baseline as a single undo
 * step when the draft changed. Cancelling restores the baseline instead. Parameter edits are
 * applied to a program built from the whole draft, and the draft is then rebuilt from the result.
 */
namespace GarleZa.UI;

using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Mods;
using GarleZa.Persistence;
using Range = Godot.Range;

internal sealed partial class MissionStudioSceneController
{
	/// <summary>
	/// Development check of the voyage destination picker. It changes the picker through a
	/// throwaway inspector, checks that undo and redo return the exact draft signatures, and then
	/// checks that the choice survives an encode/decode round trip.
	/// </summary>
	private void DevCheckHoustonVoyageOptions(Action<bool, string> require)
	{
		DevSelectBlock("voyage");
		var beforeChoice = DraftSignature(false);
		// The inspector is built into a detached container so the check can reach the first option
		// button without touching the visible inspector. The container is freed once the signal
		// has been emitted.
		VBoxContainer nativeInspector = new(); BuildInspectorInto(nativeInspector);
		(FindFirstOptionButton(nativeInspector) ?? throw new InvalidOperationException("Missing voyage destination type"))
			.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
		nativeInspector.Free();
		var afterChoice = DraftSignature(false);
		// The choice has to change the signature and also set the block's flag; a signature change
		// alone could come from some other field.
		require(beforeChoice != afterChoice && FindAnyBlock("voyage").GuidanceVoyageToCraft, "voyage destination choice");
		Undo(); require(DraftSignature(false) == beforeChoice, "voyage choice undo");
		Redo(); require(DraftSignature(false) == afterChoice, "voyage choice redo");
		// Only the first event stack is searched, so the voyage block must be in it. If no block
		// there has the id "voyage", the loop makes no reload checks.
		foreach (var decoded in FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram(false))).EventStacks[0].Blocks)
		{
			if (decoded.Id != "voyage") continue;
			var reloaded = DraftBlock.From(decoded, null).Build();
			require(reloaded.Guidance.VoyageToCraft && reloaded.Guidance.TargetBodyId == "moon", "voyage destination reload");
		}
	}
	/// <summary>
	/// Builds the landing-site options of a guidance block. Changing the site kind clears and
	/// rebuilds the whole target so that only that kind's fields are shown.
	/// </summary>
	private void AddLandingOptions(VBoxContainer target, DraftBlock block)
	{
		target.AddChild(Picker(Loc.T("LANDING SITE"), [Loc.T("Current descent"), Loc.T("Surface coordinates"), Loc.T("Named site")], (int)block.GuidanceLandingSite, index =>
		{
			// The picker index is cast straight to LandingSiteKind, so the order of the three
			// labels has to match the enum order.
			block.GuidanceLandingSite = (LandingSiteKind)index;
			Clear(target); BuildInspectorInto(target);
		}, [
			Loc.T("Cancels sideways speed and lands wherever the descent leads, with no site to aim for."),
			Loc.T("Steers to a point on the chosen body, given as a surface angle."),
			Loc.T("Steers to a launch pad or another named surface site.")]));
		if (block.GuidanceLandingSite == LandingSiteKind.SurfaceAngle)
		{
			AddBodyPicker(target, Loc.T("BODY"), block.GuidanceLandingBodyId, Loc.T("Choose a body"), value => block.GuidanceLandingBodyId = value);
			// Guidance expression slot 5 holds the surface angle and slot 4, further down, holds
			// the touchdown speed; both slots are always editable through these fields.
			AddGuidanceExpressionField(target, block, 5, Loc.T("SURFACE ANGLE"));
			target.AddChild(InspectorHint(Loc.T("Body-frame angle: -90° is the top, 0° is the right. Positive angles run clockwise.")));
		}
		else if (block.GuidanceLandingSite == LandingSiteKind.Structure)
		{
			// ids and labels are parallel lists. Index 0 is a null placeholder, so a selection of
			// 0 means no site has been chosen.
			var ids = new List<string?> { null }; var labels = new List<string> { Loc.T("Choose a site") }; int selected = 0;
			foreach (var structure in Catalogs.Structures.All)
			{
				// selected is set to the index that the matching id is about to take. For example,
				// if the stored id matches the second catalog structure, ids.Count is 2 at that
				// moment, and after the Add ids[2] holds that id.
				if (structure.Id == block.GuidanceLandingStructureId) selected = ids.Count;
				ids.Add(structure.Id); labels.Add(Loc.F("{0} ({1})", structure.Name, BodyDisplayName(structure.BodyId)));
			}
			// A stored id that no catalog structure matches is appended with its own label instead
			// of being dropped. With two structures in the catalog, ids becomes [null, a, b,
			// stored] and selected is 3, so opening the inspector keeps the stored id.
			if (selected == 0 && !string.IsNullOrWhiteSpace(block.GuidanceLandingStructureId))
			{ selected = ids.Count; ids.Add(block.GuidanceLandingStructureId); labels.Add(Loc.F("{0} (not in this solar system)", block.GuidanceLandingStructureId)); }
			target.AddChild(Picker(Loc.T("SITE"), labels.ToArray(), selected, index => block.GuidanceLandingStructureId = ids[index], null));
		}
		AddGuidanceExpressionField(target, block, 4, Loc.T("TOUCHDOWN SPEED (M/S)"));
		// Index 0 ("Automatic") maps to true and any other index maps to false.
		target.AddChild(Picker(Loc.T("LANDING LEGS"), [Loc.T("Automatic"), Loc.T("Manual")], block.GuidanceLandingAutoLegs ? 0 : 1, index => block.GuidanceLandingAutoLegs = index == 0,
			[Loc.T("Deploys the landing legs while braking."), Loc.T("Leaves the landing legs alone. Deploy them yourself or with a part command.")]));
		target.AddChild(InspectorHint(Loc.T("Zero speed uses the body's standard descent profile. Site guidance steers during descent and holds clearance while approaching. It fails if the site is on another body or the craft lands more than 5 m away.")));
	}

	/// <summary>
	/// While an operation body is being edited, the canvas shows that operation's canvas events
	/// instead of the program's events.
	/// </summary>
	private IReadOnlyList<DraftEvent> CanvasEvents => _editingOperation?.CanvasEvents ?? _events;

	private void AddOperation()
	{
		// The operation count is capped at HistoryLimit, and hitting the cap shows an error
		// instead of opening the dialog.
		if (_operations.Count >= HistoryLimit) { ShowError(Loc.F("A program can have at most {0} operations.", HistoryLimit)); return; }
		var copy = new OperationCopyContext { Studio = this, suffix = 1 };
		while (_operations.Exists(copy.HasOperation)) copy.suffix++;
		var modal = UiModal.Open(_host, Loc.T("NEW OPERATION"), 440f);
		copy.modal = modal;
		modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME")));
		// The edit callback does nothing; the context reads the name field only when CREATE is
		// pressed.
		LineEdit name = NewEdit($"operation_{copy.suffix}", _ => { });
		copy.name = name;
		modal.Content.AddChild(name);
		modal.AddAction(Loc.T("CANCEL"), modal.Close);
		modal.AddAction(Loc.T("CREATE"), copy.Keep, true);
	}

	public void DevEditOperation(string name, string? blockId)
	{
		// FindIndex returns -1 for an unknown name, and BeginOperationBodyEdit ignores -1. In that
		// case _editingOperation stays null and the method returns below.
		BeginOperationBodyEdit(_operations.FindIndex(op => op.Name == name));
		if (_editingOperation == null || blockId == null) return;
		var block = _editingOperation.Blocks.Find(candidate => candidate.Id == blockId);
		if (block != null) SelectBlockWithoutRebuilding(_editingOperation.Canvas, block);
	}

	private void BeginOperationBodyEdit(int index)
	{
		// Returns early if an edit is already under way, so a second call cannot overwrite the
		// saved parent history or the baseline.
		if (_editingOperation != null || index < 0 || index >= _operations.Count) return;
		_operationEditBaseline = CaptureSnapshot();
		// Each operation draft needs an isolated timeline. Preserve the main program
		// history separately so it can be restored when the body edit ends.
		(_operationParentUndo, _operationParentRedo) = _history.Export();
		// The draft may not yield a signature. A null initial signature then makes
		// FinishOperationBodyEdit treat any signature it does get as a change.
		try { _operationInitialSignature = DraftSignature(true); }
		catch (ArgumentException) { _operationInitialSignature = null; }
		_editingOperation = _operations[index];
		_selectedEvent = _editingOperation.Canvas;
		_selectedBlock = null;
		_selectedBlockIds.Clear();
		// Clearing the history after exporting it means undo stops at the start of the operation
		// edit.
		_history.Clear();
		RebuildAll();
		_workspace.UserNavigated = false;
		_frameProgramAttempts = 0;
		// Defer framing until the canvas has a laid-out viewport.
		_frameProgramOnReady = true;
		// _frameProgramAttempts is reset just above so the deferred framing starts counting from
		// zero for this canvas.
		Callable.From(FrameProgramOnReady).CallDeferred();
	}

	private void FinishOperationBodyEdit()
	{
		// A null baseline means no operation edit is in progress.
		if (_operationEditBaseline == null) return;
		// Any exception while taking the signature gives null, which counts as a change, so a
		// draft that cannot be signed is never silently treated as unchanged.
		string? draft; try { draft = DraftSignature(true); } catch (Exception) { draft = null; }
		// Kept in a local because RestoreOperationParentHistory sets _operationEditBaseline to
		// null.
		var baseline = _operationEditBaseline;
		bool operationChanged = draft == null || draft != _operationInitialSignature;
		RestoreOperationParentHistory();
		_editingOperation = null;
		_selectedEvent = null; _selectedBlock = null; _selectedBlockIds.Clear();
		// The parent history must be restored before the push; otherwise the baseline would land
		// in the operation's timeline. Pushed once, it lets one undo revert the whole operation
		// edit.
		if (operationChanged) PushUndo(baseline);
		RebuildAll();
	}

	private void CancelOperationBodyEdit()
	{
		if (_operationEditBaseline == null) return;
		// Nothing changes until the user confirms; declining leaves the operation edit open.
		UiModal.Confirm(_host, Loc.T("DISCARD OPERATION EDITS?"), Loc.T("Return to the program without these operation changes?"), Loc.T("DISCARD"), () =>
		{
			var baseline = _operationEditBaseline!;
			RestoreOperationParentHistory();
			// The baseline was captured when the edit began, so restoring it drops every change
			// made in the body. No undo entry is pushed for the cancelled edit.
			RestoreSnapshot(baseline);
		}, destructive: true);
	}

	private void RestoreOperationParentHistory()
	{
		// The null-forgiving operators rely on BeginOperationBodyEdit having exported the history.
		// Callers check _operationEditBaseline before calling this.
		_history.Import(_operationParentUndo!, _operationParentRedo!);
		_operationEditBaseline = null;
		_operationParentUndo = _operationParentRedo = null;
		_operationInitialSignature = null;
	}

	private void RefreshOperationChrome()
	{
		bool editing = _editingOperation != null;
		// Adding events and saving are hidden during an operation edit; Done and Back act on the
		// operation instead, as their tooltips below say.
		_host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/AddEventButton").Visible = !editing;
		RefreshZoomDivider();
		_host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/SaveButton").Visible = !editing;
		_host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/DoneButton").TooltipText = editing
			? Loc.T("Apply operation changes and return to the program") : Loc.T("Apply and return to the Builder");
		_host.GetNode<Button>("RootMargin/Root/TopBarSlot/TopBar/Pad/Scroll/Header/BackButton").TooltipText = editing
			? Loc.T("Cancel operation edits") : Loc.T("Back to rocket");
		_craftLabel.Text = editing ? Loc.F("OPERATION · {0}", _editingOperation!.Name) : CraftTitle;
	}

	private void BuildOperationInspector(VBoxContainer target, DraftOperation operation)
	{
		target.AddChild(InspectorCaption(Loc.T("OPERATION")));
		target.AddChild(UiKit.BodyLabel(operation.Name, 13));
		target.AddChild(UiKit.BodyLabel(Loc.T("Add blocks from the palette. This body runs when the operation is called."), 11, AppTheme.TextSecondary));
		AddInspectorSection(target, Loc.F("PARAMETERS  {0}", operation.Parameters.Count));
		// index is copied inside the loop so each row's callback opens its own parameter and not
		// the last one.
		for (int i = 0; i < operation.Parameters.Count; i++)
		{
			int index = i; var parameter = operation.Parameters[i];
			target.AddChild(UiKit.ActionRow(LucideIcons.Cog, Loc.F("{0} · {1}", parameter.Label, ParameterValueSummary(parameter)), () => OpenOperationParameterEditor(index)));
		}
		// Passing Count as the index makes the editor treat the call as adding a new parameter.
		target.AddChild(InspectorAddButton(Loc.T("ADD PARAMETER"), () => OpenOperationParameterEditor(operation.Parameters.Count)));
		AddInspectorSection(target, Loc.F("LOCAL VARIABLES  {0}", operation.Locals.Count));
		// Parameters and locals share one budget of 16 slots, and SlotCount reports how many are
		// in use.
		target.AddChild(InspectorHint(Loc.F("Private working values: each call gets its own copies, reset to their start values. Parameters and local variables share {0} slots ({1} used).", 16, operation.SlotCount)));
		for (int index = 0; index < operation.Locals.Count; index++) { int captured = index; var variable = operation.Locals[index];
			target.AddChild(UiKit.ActionRow(LucideIcons.Cog, Loc.F("{0} · {1} · start {2}", variable.Name, ProgramTypeSummary(variable.Type), ProgramEditorSummary(variable.InitialValue)), () => OpenOperationLocalEditor(captured))); }
		target.AddChild(InspectorAddButton(Loc.T("ADD LOCAL VARIABLE"), () => OpenOperationLocalEditor(operation.Locals.Count)));
		AddOperationResultPicker(target, operation);
		// APPLY OPERATION takes the same path as Done: it ends the body edit and records an undo
		// step if the operation changed.
		target.AddChild(UiKit.OutlinedButton(Loc.T("APPLY OPERATION"), FinishOperationBodyEdit, LucideIcons.Check, false, false));
		}
	private void OpenOperationParameterEditor(int index)
	{
		if (_editingOperation == null) return;
		// An index equal to the parameter count means a new parameter; any other index edits the
		// existing one.
		bool adding = index == _editingOperation.Parameters.Count;
		// The 16-slot limit is checked only when adding, so existing parameters can still be
		// edited when the budget is full.
		if (adding && _editingOperation.SlotCount >= 16)
		{ ShowError(Loc.F("An operation can have at most {0} parameters and local variables in total.", 16)); return; }
		// The dialog holds the fields and handlers; the first free argument_N name is found with it.
		var dialog = new OperationParameterDialog { suffix = 1, Studio = this, index = index };
		while (_editingOperation.Parameters.Exists(dialog.HasParameter)) dialog.suffix++;
		int suffix = dialog.suffix;
		// A new parameter defaults to a scalar number with default 0. Infinite bounds stand for no
		// minimum and no maximum.
		var original = adding ? new ProgramParameter($"argument_{suffix}", Loc.F("Argument {0}", suffix), ProgramType.Number(ProgramUnit.Scalar), 0, double.NegativeInfinity, double.PositiveInfinity) : _editingOperation.Parameters[index];
		var modal = UiModal.Open(_host, Loc.T("OPERATION PARAMETER"), 460f); LineEdit name = NewEdit(original.Name, _ => { });
		modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME"))); modal.Content.AddChild(name);
		LineEdit label = NewEdit(original.Label, _ => { });
		modal.Content.AddChild(UiKit.SectionLabel(Loc.T("LABEL"))); modal.Content.AddChild(label);
		// Items are selected by (int)Kind, so the order Number, Boolean, Part has to match the
		// enum order.
		OptionButton kind = new() { CustomMinimumSize = AppTheme.TouchMin(new(0, 42)) }; kind.AddItem(Loc.T("Number")); kind.AddItem(Loc.T("Boolean")); kind.AddItem(Loc.T("Part")); kind.Select((int)original.Type.Kind);
		modal.Content.AddChild(UiKit.SectionLabel(Loc.T("TYPE"))); modal.Content.AddChild(kind);
		var partHint = UiKit.BodyLabel(Loc.T("A part parameter lets one operation drive whichever part each call passes in, such as each leg of a walker."), 11, AppTheme.TextSecondary);
		modal.Content.AddChild(partHint);
		// Units are added in Enum.GetValues order, so selecting (int)Unit picks the matching item
		// when the enum values run from 0 without gaps.
		OptionButton unit = new() { CustomMinimumSize = AppTheme.TouchMin(new(0, 42)) }; foreach (var item in Enum.GetValues<ProgramUnit>()) unit.AddItem(ProgramUnitDisplayName(item)); unit.Select((int)original.Type.Unit);
		var unitLabel = UiKit.SectionLabel(Loc.T("UNIT")); modal.Content.AddChild(unitLabel); modal.Content.AddChild(unit);
		var valueInput = ParameterSpin(ToDisplayValue(original.DefaultValue, original.Type.Unit));
		var defaultLabel = UiKit.SectionLabel(Loc.T("DEFAULT")); modal.Content.AddChild(defaultLabel); modal.Content.AddChild(valueInput);
		// Only a finite bound counts as set. An unset bound shows 0 in its spin box, with its
		// toggle off.
		bool hasMinimum = double.IsFinite(original.Minimum), hasMaximum = double.IsFinite(original.Maximum);
		var minimum = ParameterSpin(hasMinimum ? ToDisplayValue(original.Minimum, original.Type.Unit) : 0);
		var maximum = ParameterSpin(hasMaximum ? ToDisplayValue(original.Maximum, original.Type.Unit) : 0);
		// The dialog holds the fields; its handlers follow the chosen type and apply or remove the
		// parameter.
		dialog.minimumEnabled = hasMinimum; dialog.maximumEnabled = hasMaximum; dialog.minimum = minimum; dialog.maximum = maximum;
		dialog.kind = kind; dialog.unit = unit; dialog.valueInput = valueInput; dialog.unitLabel = unitLabel; dialog.defaultLabel = defaultLabel;
		dialog.partHint = partHint; dialog.modal = modal; dialog.name = name; dialog.label = label; dialog.original = original;
		dialog.minimumToggle = UiKit.ToggleRow(Loc.T("Minimum"), hasMinimum, dialog.MinimumEnabledChanged);
		dialog.maximumToggle = UiKit.ToggleRow(Loc.T("Maximum"), hasMaximum, dialog.MaximumEnabledChanged);
		modal.Content.AddChild(dialog.minimumToggle); modal.Content.AddChild(minimum);
		modal.Content.AddChild(dialog.maximumToggle); modal.Content.AddChild(maximum);
		kind.ItemSelected += dialog.KindChanged; unit.ItemSelected += dialog.KindChanged;
		// Called once here so the fields shown match the starting type and unit before the user
		// changes anything.
		dialog.KindChanged();
		// DELETE is offered only for an existing parameter.
		if (!adding) modal.AddAction(Loc.T("DELETE"), dialog.Remove, destructive: true);
		modal.AddAction(Loc.T("CANCEL"), modal.Close);
		modal.AddAction(adding ? Loc.T("ADD") : Loc.T("APPLY"), dialog.Keep, true);
	}

	/// <summary>
	/// Applies the edit to a program built from the whole draft, for the operation being edited,
	/// and then rebuilds the draft from the result. TryCommitDraftEdit reports whether the commit
	/// went through.
	/// </summary>
	private bool ApplyOperationParameter(int index, ProgramParameter replacement)
		=> TryCommitDraftEdit(() => ApplyOperationProgram(ProgramOperationParameterEdit.Apply(BuildProgram(true), _editingOperation!.Name, index, replacement)), true);

	/// <summary>
	/// Rebuilds every event and operation draft from the program, while keeping view state that
	/// exists only in the drafts.
	/// </summary>
	private void ApplyOperationProgram(FlightProgram program)
	{
		var events = new List<DraftEvent>();
		foreach (var source in program.EventStacks)
		{ var item = DraftEvent.From(source); var existing = _events.Find(e => e.Id == source.Id); if (existing != null) item.Collapsed = existing.Collapsed; events.Add(item); }
		var operations = new List<DraftOperation>();
		foreach (var source in program.Operations)
		{
			var item = DraftOperation.From(source); var existing = _operations.Find(op => op.Name == source.Name);
			// An operation matched by name keeps its canvas id, position and collapsed state, so
			// the operation canvas being edited stays where it was.
			if (existing != null) { item.Canvas.Id = existing.Canvas.Id; item.Canvas.CanvasX = existing.Canvas.CanvasX; item.Canvas.CanvasY = existing.Canvas.CanvasY; item.Canvas.Collapsed = existing.Canvas.Collapsed; }
			operations.Add(item);
		}
		// The cinematic, the next-id counter, the selected ids and the name of the operation being
		// edited are carried over, so the operation edit continues after the rebuild.
		RestoreSnapshot(new(_cinematic, _nextId, events, [.. program.Parameters], [.. program.Variables], operations, [.. program.Roles], _selectedEvent?.Id, _selectedBlock?.Id, _editingOperation?.Name));
	}
}
