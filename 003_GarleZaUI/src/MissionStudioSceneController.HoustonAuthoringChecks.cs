/*
 * Runs a development self-test of the mission studio's authoring callbacks against a draft whose
 * blocks have known ids such as "burn", "set", "axis" and "landing". Each step edits the draft
 * through the editor's own entry points: committing into a focused slot, dropping onto sockets,
 * emitting signals on freshly built inspectors and modals. It then compares rebuilt blocks or the
 * draft signature with expected values, and most edits are followed by Undo and Redo checks.
 * Encode, decode and encode round trips through FlightProgramCodec confirm that the program text
 * is stable. Steps share one draft and depend on the state earlier steps leave behind, so
 * reordering them changes what later assertions see.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
	/// <summary>
	/// Entry point for the Houston authoring self-test; a failed check throws, and success ends
	/// with a marker line printed to the Godot output.
	/// </summary>
	internal void DevCheckHoustonAuthoring()
	{
		// Prefixes every failure with a common tag; the same local function is passed as an
		// Action<bool, string> to the sub-checks, so they fail the same way.
		void Require(bool condition, string message)
		{
			if (!condition)
				throw new InvalidOperationException("Houston authoring: " + message);
		}
		// Mimics a user pick: it selects the block, builds its inspector into a throwaway
		// container and emits ItemSelected on the first OptionButton found, so the choice index
		// follows that picker's item order.
		void ChooseFlightMode(string block, int choice)
		{
			DevSelectBlock(block);
			var inspector = new VBoxContainer();
			BuildInspectorInto(inspector);
			((GodotObject)(FindFirstOptionButton(inspector) ?? throw new InvalidOperationException("Missing flight mode picker")))
				.EmitSignal(OptionButton.SignalName.ItemSelected, choice);
			// The container never enters the scene tree, so it is freed explicitly once the signal
			// has been handled.
			inspector.Free();
		}

		// The draft signature is a text snapshot of the whole draft, used to compare states before
		// and after edits, undo and redo.
		string before = DraftSignature(false);
		DraftBlock burn = FindAnyBlock("burn");
		// Targets argument index 1 of the burn block, which must expect a speed in metres per
		// second before a variable of that unit is committed.
		var guidanceSlot = new ExpressionSlotKey(burn.Id, false, ExpressionField.Argument, 1);
		Require(SlotExpectedType(guidanceSlot, burn) == ProgramType.Number(ProgramUnit.MetresPerSecond), "guidance unit");
		FocusExpressionSlot(guidanceSlot);
		Require(CommitExpression(ProgramExpression.Named("edited", ProgramExpressionKind.Variable, "dv", ProgramType.Number(ProgramUnit.MetresPerSecond)),
			Array.Empty<int>(), "edit failed"), "expression commit");
		string edited = DraftSignature(false);
		Require(edited != before, "edit changes saved program");
		// Replacing the argument must leave the burn block's single body block in place.
		Require(FindAnyBlock("burn").Body.Count == 1, "recovery preserved");
		Undo();
		Require(DraftSignature(false) == before, "guidance undo");
		Redo();
		Require(DraftSignature(false) == edited, "guidance redo");

		FlightProgram program = BuildProgram(false);
		// Encoding the decoded program must reproduce the same text as encoding the original.
		FlightProgram reloaded = FlightProgramCodec.Decode(FlightProgramCodec.Encode(program));
		Require(FlightProgramCodec.Encode(reloaded) == FlightProgramCodec.Encode(program), "reload");
		DraftBlock verbose = FindAnyBlock("verbose");
		Require(verbose.Body.Count == 1 && verbose.Build().Condition?.Kind == ProgramExpressionKind.Variable,
			"verbose wrapper and chosen variable survive authoring");
		// Takes the third block of the first event stack of the reloaded program as the burn
		// block, round-trips it through a draft and checks that argument 1 is still a variable and
		// that the body survived.
		ProgramBlock reloadedBurn = DraftBlock.From(reloaded.EventStacks[0].Blocks[2], null).Build();
		Require(reloadedBurn.Arguments[1].Kind == ProgramExpressionKind.Variable && reloadedBurn.Body.Count == 1,
			"draft reload retains expression and recovery");

		DraftBlock set = FindAnyBlock("set");
		DraftBlock source = FindAnyBlock("source");
		ProgramExpression dragged = source.EffectiveValue();
		// Sets the drag source to the value slot of "source" with an empty path, so
		// ExpressionDragPayload carries that block's reporter.
		_expressionDragSource = (ValueSlot(source), Array.Empty<int>());
		ProgramDropSocket nameSocket = VariableNameDropSocket(set);
		Require(nameSocket.CanDrop(ExpressionDragPayload), "variable-name drop accepts numeric variable");
		nameSocket.Drop(ExpressionDragPayload);
		nameSocket.Free();
		// Dropping renames the set block to the dragged variable's name, "other", while the source
		// block keeps its own reporter.
		Require(FindAnyBlock("set").Name == "other", "variable-name drop changes name");
		Require(FindAnyBlock("source").EffectiveValue().Name == dragged.Name, "dragged reporter retained");
		Undo();
		Require(FindAnyBlock("set").Name == "dv", "variable-name drop undo");
		Redo();
		Require(FindAnyBlock("set").Name == "other", "variable-name drop redo");

		// Looked up again after Redo, so the flag is set on the block the draft currently holds.
		set = FindAnyBlock("set");
		set.ChangeVariable = true;
		_expressionDragTemplate = ProgramExpression.Named("bool", ProgramExpressionKind.Variable, "flag", ProgramType.Boolean);
		// With ChangeVariable on, a boolean variable template must yield a negative index, which
		// means the drop is refused; the flag and template are cleared afterwards so later drops
		// start clean.
		Require(DroppedVariableIndex(set, ExpressionTemplatePayload) < 0, "Change refuses boolean name");
		set.ChangeVariable = false;
		_expressionDragTemplate = null;
		ClearExpressionSelection();

		string beforeLogDrop = DraftSignature(false);
		// The recovery log block starts with no value, which makes the later check show that the
		// drop alone supplied it.
		Require(FindAnyBlock("recovery").EffectiveValue() is null, "log starts without a value");
		_expressionDragTemplate = ProgramExpression.Named("log-drop", ProgramExpressionKind.Variable, "dv", ProgramType.Number(ProgramUnit.MetresPerSecond));
		ProgramDropSocket logSocket = LogValueDropSocket(FindAnyBlock("recovery"));
		Require(logSocket.CanDrop(ExpressionTemplatePayload), "log text accepts a variable");
		logSocket.Drop(ExpressionTemplatePayload);
		logSocket.Free();
		ProgramExpression logged = FindAnyBlock("recovery").EffectiveValue();
		Require(logged is not null && logged.Kind == ProgramExpressionKind.Variable && logged.Name == "dv",
			"variable dropped on log text becomes the logged value");
		Undo();
		Require(DraftSignature(false) == beforeLogDrop, "log value drop undo");
		ClearExpressionSelection();

		// The axis value is captured so the check can confirm that switching action modes keeps
		// the same expression, compared by id.
		ProgramExpression axisValue = FindAnyBlock("axis").EffectiveValue();
		ChooseFlightMode("axis", 1);
		Require(FindAnyBlock("axis").Action == ActionKind.SetRcsYaw, "axis choice");
		Require(FindAnyBlock("axis").EffectiveValue().Id == axisValue.Id, "axis expression retained");
		Undo();
		Require(FindAnyBlock("axis").Action == ActionKind.SetRotation, "axis choice undo");
		Redo();
		Require(FindAnyBlock("axis").Action == ActionKind.SetRcsYaw, "axis choice redo");
		ChooseFlightMode("pitch", 1);
		Require(FindAnyBlock("pitch").Action == ActionKind.HoldPitchFromPrograde, "prograde pitch choice");
		// After switching to prograde pitch hold, the built action value must still equal 0.2
		// within 1e-12.
		Require(Math.Abs(FindAnyBlock("pitch").Build().Action.Value - 0.2) < 1e-12, "pitch unit retained");
		ChooseFlightMode("stage", 1);
		// The staging row mode must start with row number 1.
		Require(FindAnyBlock("stage").Action == ActionKind.StageRow && FindAnyBlock("stage").Number == 1d, "staging row starts at one");
		ChooseFlightMode("chutes", 1);
		Require(FindAnyBlock("chutes").Action == ActionKind.DeployParachutesFull, "full parachute choice");
		ChooseFlightMode("chutes", 2);
		Require(FindAnyBlock("chutes").Action == ActionKind.CutParachutes, "cut parachute choice");
		Undo();
		Require(FindAnyBlock("chutes").Action == ActionKind.DeployParachutesFull, "parachute mode undo");
		// Redo leaves the chutes block in cut mode for the remaining steps.
		Redo();

		// The message value id is recorded so that switching to broadcast can be shown to keep the
		// same data expression.
		string messageValueId = FindAnyBlock("message").EffectiveValue().Id;
		ChooseFlightMode("message", 1);
		Require(FindAnyBlock("message").Kind == ProgramBlockKind.BroadcastMessage && FindAnyBlock("message").Message == "go"
			&& FindAnyBlock("message").EffectiveValue().Id == messageValueId, "broadcast preserves message and data");
		Undo();
		Require(FindAnyBlock("message").Kind == ProgramBlockKind.SendMessage, "message destination undo");
		Redo();
		ChooseFlightMode("message", 2);
		Require(FindAnyBlock("message").Kind == ProgramBlockKind.SendTargetMessage, "navigation message");
		ChooseFlightMode("button-style", 0);
		Require(FindAnyBlock("button-style").Kind == ProgramBlockKind.SetButtonColor && FindAnyBlock("button-style").Name == "go",
			"button property preserves target");
		// A program is built between the change and Undo; Undo must still restore the text
		// property together with its empty label.
		BuildProgram(false);
		Undo();
		Require(FindAnyBlock("button-style").Kind == ProgramBlockKind.SetButtonText && FindAnyBlock("button-style").Message == "",
			"button property undo preserves blank label");
		Redo();

		ChooseFlightMode("target", 1);
		// Choice 1 selects a body target set to "moon", choice 2 clears the target, and after Undo
		// choice 0 must bring back the named "Station" selection kept while body mode was active.
		Require(FindAnyBlock("target").Action == ActionKind.SetNavTarget && FindAnyBlock("target").BodyId == "moon", "body target choice");
		ChooseFlightMode("target", 2);
		Require(FindAnyBlock("target").Build().Action.Target == ProgramTargetChoice.None, "clear target choice");
		Undo();
		Require(FindAnyBlock("target").Action == ActionKind.SetNavTarget, "target mode undo");
		ChooseFlightMode("target", 0);
		Require(FindAnyBlock("target").Target == ProgramTargetChoice.Named && FindAnyBlock("target").TargetName == "Station",
			"rocket selection retained across body mode");
		FlightProgram choices = BuildProgram(false);
		Require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(FlightProgramCodec.Encode(choices))) == FlightProgramCodec.Encode(choices),
			"flight choices reload");

		DraftBlock sas = FindAnyBlock("sas");
		var sasSlot = new ExpressionSlotKey(sas.Id, false, ExpressionField.Argument, 0);
		// Argument 0 of the SAS block is a radians slot; Undo must restore DefaultArrowStep, and
		// the reloaded text must still contain the edited constant's id.
		Require(SlotExpectedType(sasSlot, sas) == ProgramType.Number(ProgramUnit.Radians), "SAS socket unit");
		FocusExpressionSlot(sasSlot);
		Require(CommitExpression(ProgramExpression.Constant("sas-edited", 0.08726646259971647, ProgramUnit.Radians),
			Array.Empty<int>(), "SAS edit failed"), "SAS expression commit");
		Require(Math.Abs(FindAnyBlock("sas").Build().Arguments[0].Number - 0.08726646259971647) < 1e-12, "SAS radians retained");
		Undo();
		Require(Math.Abs(FindAnyBlock("sas").Build().Arguments[0].Number - DefaultArrowStep) < 1e-12, "SAS undo");
		Redo();
		Require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram(false)))).Contains("sas-edited"),
			"SAS reload");

		ExpressionSlotKey axisSlot = ValueSlot(FindAnyBlock("axis"));
		FocusExpressionSlot(axisSlot);
		string beforeFormula = DraftSignature(false);
		// Types a formula into the expression field and presses Apply through its signal; the
		// parse must give a Multiply whose first operand is the AsNumber cast.
		_expressionFormula.Text = "as(other, number) * 2";
		_expressionApply.EmitSignal(BaseButton.SignalName.Pressed);
		ProgramExpression formula = FindAnyBlock("axis").EffectiveValue();
		Require(formula.Kind == ProgramExpressionKind.Multiply && formula.Operands[0].Kind == ProgramExpressionKind.AsNumber,
			"formula cast retained");
		string afterFormula = DraftSignature(false);
		Undo();
		Require(DraftSignature(false) == beforeFormula, "formula cast undo");
		Redo();
		Require(DraftSignature(false) == afterFormula, "formula cast redo");
		Require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram(false))))
			== FlightProgramCodec.Encode(BuildProgram(false)), "formula cast reload");

		DraftBlock transfer = FindAnyBlock("transfer");
		var transferSlot = new ExpressionSlotKey(transfer.Id, false, ExpressionField.Argument, 0);
		// The transfer block's first argument is part-typed; it starts as "destination tank" and
		// is edited to "source tank".
		Require(SlotExpectedType(transferSlot, transfer) == ProgramType.Part, "transfer destination type");
		FocusExpressionSlot(transferSlot);
		Require(CommitExpression(ProgramExpression.PartRef("transfer-edited", "source tank"), Array.Empty<int>(), "transfer edit failed"),
			"transfer destination edit");
		Require(FuelTransferDestination(FindAnyBlock("transfer")).Name == "source tank", "transfer destination retained");
		Undo();
		Require(FuelTransferDestination(FindAnyBlock("transfer")).Name == "destination tank", "transfer destination undo");
		Redo();
		ChooseFlightMode("transfer", 1);
		Require(FindAnyBlock("transfer").Action == ActionKind.StopFuelTransfer, "transfer stop choice");
		// Switching to stop and back to start must keep the edited destination rather than reset
		// it.
		ChooseFlightMode("transfer", 0);
		Require(FindAnyBlock("transfer").Action == ActionKind.StartFuelTransfer
			&& FuelTransferDestination(FindAnyBlock("transfer")).Name == "source tank", "transfer start retains destination");
		Require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram(false))))
			== FlightProgramCodec.Encode(BuildProgram(false)), "transfer reload");

		// Each sub-check receives Require and continues on the draft state left here.
		DevCheckHoustonSensorGroups(Require);
		DevCheckHoustonEventGroups(Require);
		DevCheckHoustonAscentOptions(Require);
		DevCheckHoustonLandingOptions(Require);
		DevCheckHoustonVoyageOptions(Require);
		// Rebuilding and reselecting burn restore the studio's view after the checks have run.
		RebuildAll();
		DevSelectBlock("burn");
		GD.Print("HOUSTON_AUTHORING_CALLBACKS_PASS true");
	}

	/// <summary>
	/// Drives the landing editor through a fixed sequence of picker choices and edits to argument
	/// indices 5 and 4, shared through a LandingEditorAssertions value passed by reference. It then
	/// reloads the program and requires body "moon", a structure landing site, automatic legs off
	/// and the structure id recorded mid-sequence.
	/// </summary>
	private void DevCheckHoustonLandingOptions(Action<bool, string> require)
	{
		var assertions = new LandingEditorAssertions { require = require };
		CheckLandingPicker("Current descent", 1, null, ref assertions);
		CheckLandingPicker("Choose a body", 0, BodyDisplayName("moon"), ref assertions);
		CheckLandingPicker("Automatic", 1, null, ref assertions);
		CheckLandingExpression(5, ProgramExpression.Constant("site-angle", -1.5707963267948966, ProgramUnit.Radians), ref assertions);
		// Argument 4 becomes an Add of two 0.25 m/s constants, so the reload check only needs its
		// kind to be Add.
		CheckLandingExpression(4, ProgramExpression.Apply("touchdown-sum", ProgramExpressionKind.Add, ProgramType.Number(ProgramUnit.MetresPerSecond),
			new[]
			{
				ProgramExpression.Constant("touchdown-base", 0.25, ProgramUnit.MetresPerSecond),
				ProgramExpression.Constant("touchdown-extra", 0.25, ProgramUnit.MetresPerSecond)
			}), ref assertions);
		CheckLandingPicker("Current descent", 2, null, ref assertions);
		CheckLandingPicker("Choose a site", 1, null, ref assertions);
		// Captures the structure id picked after "Choose a site", so the reload check compares
		// against whatever id the picker assigned.
		string structureId = FindAnyBlock("landing").GuidanceLandingStructureId;
		CheckLandingPicker("Current descent", 1, null, ref assertions);
		// Only the block with id "landing" in the first event stack is checked; if none is found,
		// no landing assertion runs.
		foreach (ProgramBlock block in FlightProgramCodec.Decode(FlightProgramCodec.Encode(BuildProgram(false))).EventStacks[0].Blocks)
		{
			if (block.Id != "landing")
				continue;
			ProgramBlock landing = DraftBlock.From(block, null).Build();
			require(landing.Guidance.LandingBodyId == "moon" && landing.Guidance.LandingSite == LandingSiteKind.Structure
				&& !landing.Guidance.LandingAutoLegs && landing.Guidance.LandingStructureId == structureId, "landing options reload");
			// The site angle is compared with exact equality, so the codec must keep this double
			// bit for bit.
			require(landing.Arguments[5].Number == -1.5707963267948966 && landing.Arguments[4].Kind == ProgramExpressionKind.Add,
				"landing expressions reload");
		}
	}

	/// <summary>
	/// Checks grouped part sensors, sensor templates and the condition and log composers, using a
	/// shared context object for modal lookup and sensor selection.
	/// </summary>
	private void DevCheckHoustonSensorGroups(Action<bool, string> require)
	{
		// A choice row freed before entering the tree must also free its cells, so its first child
		// is no longer a valid instance.
		UiMergedButtonRow row = UiMergedButtonRow.Choice(new[] { "First", "Second" }, 0, _ => { }, false);
		Node firstCell = row.GetChild(0);
		row.Free();
		require(!GodotObject.IsInstanceValid(firstCell), "choice row owns cells before entering the tree");

		// The sensor checks share the studio and the check through this context.
		var sensors = new OperationCopyObjectionContext { Studio = this, require = require };
		string before = DraftSignature(false);
		sensors.SelectSensor("engine-state", "Firing", new[] { 0 });
		string firing = DraftSignature(false);
		ProgramExpression condition = FindAnyBlock("engine-state").Build().Condition!;
		require(condition.Kind == ProgramExpressionKind.Not && condition.Operands[0].Sensor == ProgramSensorKind.EngineFiring
			&& condition.Operands[0].Name == "engines", "engine mode preserves wrapper and role");
		Undo();
		// Changing the sensor mode must be a single undo step that brings back the exact previous
		// signature.
		require(DraftSignature(false) == before, "sensor mode one-step undo");
		Redo();
		require(DraftSignature(false) == firing, "sensor mode redo");
		// Changing the role to "backup engines" must keep the firing mode; the composer check
		// later relies on this role name.
		sensors.SelectSensor("engine-state", "backup engines", new[] { 0 });
		condition = FindAnyBlock("engine-state").Build().Condition!;
		require(condition.Operands[0].Name == "backup engines" && condition.Operands[0].Sensor == ProgramSensorKind.EngineFiring,
			"sensor role retains mode");
		sensors.SelectSensor("chute-state", "Full", Array.Empty<int>());
		require(FindAnyBlock("chute-state").Build().Condition!.Sensor == ProgramSensorKind.ParachuteFull, "chute state choice");
		sensors.SelectSensor("part-parameter", "Wheel", Array.Empty<int>());
		DraftBlock partParameter = FindAnyBlock("part-parameter");
		require(partParameter.EffectiveValue().Sensor == ProgramSensorKind.WheelEnabled && partParameter.EffectiveValue().Name == "part",
			"part switch preserves operation parameter");
		// Expected option counts: 4 engine states and 6 switch states for the generic "part" role,
		// but only 3 for the liquid "engines" role.
		require(PartSensorChoices(ProgramSensorKind.EngineHasFuel, "part", partParameter).Count == 4, "operation engine options");
		require(PartSensorChoices(ProgramSensorKind.LightsOn, "part", partParameter).Count == 6, "operation switch options");
		require(PartSensorChoices(ProgramSensorKind.EngineHasFuel, "engines", FindAnyBlock("engine-state")).Count == 3,
			"liquid engine excludes solid state");

		// Builds the full condition source list; each role must appear exactly once per sensor
		// family, and the battery role must default to BatteryConnected.
		var sources = new List<ConditionSource>();
		AddPartSensorSources(sources, null, true);
		require(sources.FindAll(source => source.Name == "engines" && PartSensorFamilyLabel(source.Sensor) == "Engine status").Count == 1,
			"one engine group per role");
		require(sources.FindAll(source => source.Name == "canopies" && PartSensorFamilyLabel(source.Sensor) == "Parachute is").Count == 1,
			"one chute group per role");
		require(sources.Exists(source => source.Name == "battery" && source.Sensor == ProgramSensorKind.BatteryConnected),
			"part switch defaults to supported option");

		List<(string, Func<ProgramExpression>)> templates = ExpressionTemplates();
		// Each of these flight readouts must be produced by at least one template factory;
		// factories returning null are skipped.
		foreach (ProgramSensorKind sensor in new[]
		{
			ProgramSensorKind.HorizontalSpeed, ProgramSensorKind.VerticalSpeed, ProgramSensorKind.VelocityPitch,
			ProgramSensorKind.Angle, ProgramSensorKind.TargetBearing
		})
		{
			require(templates.Exists(template =>
			{
				ProgramExpression expression = template.Item2();
				return expression is not null && expression.Kind == ProgramExpressionKind.Sensor && expression.Sensor == sensor;
			}), "new flight readout in both palettes: " + sensor);
		}
		require(templates.Exists(template => template.Item1 == "engine status · engines"), "engine group in both palettes");
		require(templates.Exists(template => template.Item1 == "parachute is · canopies"), "chute group in both palettes");
		require(templates.Exists(sensors.IsExactTemplate), "group search finds supported state");
		require(!ExpressionTemplateMatches(templates.Find(template => template.Item1 == "part is on · battery"), "wheel"),
			"group search excludes unavailable state");

		// Finds every descendant Label whose text matches exactly and presses the nearest Button
		// ancestor of the first one that has one; it throws only when no matching label sits
		// inside a button.
		void ClickAction(Node root, string label)
		{
			foreach (Node node in root.FindChildren("*", "Label", true, false))
			{
				if (node is not Label candidate || candidate.Text != label)
					continue;
				for (Node parent = candidate.GetParent(); parent is not null; parent = parent.GetParent())
				{
					if (parent is Button button)
					{
						button.EmitSignal(BaseButton.SignalName.Pressed);
						return;
					}
				}
			}
			throw new InvalidOperationException("Missing sensor action " + label);
		}

		var switchTemplates = new List<(string, Func<ProgramExpression>)>
		{
			("same label", () => ProgramExpression.PartSensorValue("sample", ProgramSensorKind.LightsOn, "part"))
		};
		var partOnTemplates = new List<(string, Func<ProgramExpression>)>
		{
			("same label", () => ProgramExpression.PartSensorValue("sample", ProgramSensorKind.BatteryConnected, "part"))
		};
		// Two lists with the same label but different default sensors must give different keys, so
		// a changed default readout is detected.
		require(TemplateKey(switchTemplates) != TemplateKey(partOnTemplates), "mobile tray notices changed default readout");

		// Each sensor is picked through a fresh inspector; ContainsSensor searches the whole
		// condition tree because the chosen sensor may sit inside an operand.
		foreach (ProgramSensorKind sensor in new[]
		{
			ProgramSensorKind.HorizontalSpeed, ProgramSensorKind.VelocityPitch, ProgramSensorKind.Speed,
			ProgramSensorKind.ThrustToWeight, ProgramSensorKind.TargetBearing
		})
		{
			DevSelectBlock("craft-sensor");
			var inspector = new VBoxContainer();
			BuildInspectorInto(inspector);
			SelectSensorChoice(inspector, SensorLabel(sensor));
			inspector.Free();
			ProgramExpression picked = FindAnyBlock("craft-sensor").Build().Condition!;
			require(ContainsSensor(picked, sensor), "filtered simple sensor picker maps " + sensor);
		}

		string beforeLog = DraftSignature(false);
		OpenLogExpressionComposer(FindAnyBlock("source"));
		// Clicking the engine group in the log composer must bind the log value to the
		// EngineHasFuel sensor with the "engines" role.
		ClickAction(sensors.CurrentModal(), "Engine status · engines");
		ProgramExpression logged = FindAnyBlock("source").EffectiveValue();
		require(logged.Sensor == ProgramSensorKind.EngineHasFuel && logged.Name == "engines", "log sensor has a bound role");
		Undo();
		require(DraftSignature(false) == beforeLog, "log sensor undo");

		string beforeComposer = DraftSignature(false);
		OpenConditionComposer(FindAnyBlock("engine-state"));
		UiModal composer = sensors.CurrentModal();
		SelectSensorChoice(composer, "Enabled");
		OptionButton? rightSource = null;
		// The right-hand source picker is recognised by "Literal" as its first item; if several
		// match, the last one found is used.
		foreach (Node node in composer.FindChildren("*", "OptionButton", true, false))
		{
			if (node is OptionButton picker && picker.ItemCount > 0 && picker.GetItemText(0) == "Literal")
				rightSource = picker;
		}
		require(rightSource is not null, "condition right source picker");
		SelectSensorChoice(rightSource!, "Part · Parachute is · canopies");
		SelectSensorChoice(composer, "Full");
		// Mode changes inside the composer must not reach the draft until the replace action is
		// pressed.
		require(DraftSignature(false) == beforeComposer, "composer modes stay staged until Apply");
		ClickAction(composer, "Replace with new comparison");
		ProgramExpression comparison = FindAnyBlock("engine-state").Build().Condition!;
		// The left operand keeps the "backup engines" role set earlier, now in Enabled mode; the
		// right operand uses the canopies role in Full mode.
		require(comparison.Operands[0].Sensor == ProgramSensorKind.EngineEnabled && comparison.Operands[0].Name == "backup engines"
			&& comparison.Operands[1].Sensor == ProgramSensorKind.ParachuteFull && comparison.Operands[1].Name == "canopies",
			"composer retains both readout modes and roles");
		Undo();
		require(DraftSignature(false) == beforeComposer, "composer one-step undo");
		Redo();
		FlightProgram program = BuildProgram(false);
		require(FlightProgramCodec.Encode(FlightProgramCodec.Decode(FlightProgramCodec.Encode(program))) == FlightProgramCodec.Encode(program),
			"grouped readouts reload");
	}

	/// <summary>
	/// Depth-first search that returns true at the first Sensor node of the given kind; for
	/// example, a Not wrapping a HorizontalSpeed sensor matches through its operand.
	/// </summary>
	private static bool ContainsSensor(ProgramExpression expression, ProgramSensorKind sensor)
	{
		if (expression.Kind == ProgramExpressionKind.Sensor && expression.Sensor == sensor)
			return true;
		foreach (ProgramExpression operand in expression.Operands)
		{
			if (ContainsSensor(operand, sensor))
				return true;
		}
		return false;
	}
}
