/*
 * Manages the builder's issue list and launch flow: issue rows with locate and fix actions, part
 * highlighting on the canvas, the launch site picker, and the path from the launch button to the
 * flight scene. Highlight and launch-damage state is tied to the exact blueprint object that was
 * current when it was set. A later blueprint instance causes the stored ids to be ignored rather
 * than cleared. A launch runs OnLaunch, then the optional errors prompt, ProceedToLaunch, the
 * optional arm prompt, ContinueLaunch, the optional parameter dialog, and finally LaunchNow.
 * LaunchNow stages everything in BuilderHandoff before changing scene.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
	/// <summary>
	/// Builds one issue row. The card gets a locate action only when the issue names at least one
	/// part, and a fix button is stacked under it only when both Fix and FixLabel are present.
	/// </summary>
	private Godot.Control IssueListRow(Issue issue)
	{
		var body = IssueListRows.Card(issue.Text, issue.IsError,
			issue.PartIds is { Count: > 0 } ? (() => LocateIssue(issue)) : (Action?)null, Loc.T("Show on the rocket"));
		// If either the fix or its label is missing, the bare card is returned without the
		// wrapping container.
		if (issue.Fix is not { } fix || issue.FixLabel is not { } fixLabel)
			return body;
		var row = new VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		row.AddChild(body);
		var fixButton = UiKit.OutlinedButton(fixLabel,
			() => { UiAudio.Instance?.PlayClick(); fix(); }, null, false, true);
		fixButton.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkEnd;
		row.AddChild(fixButton);
		return row;
	}

	public bool IssueHighlightIsError => _issueHighlightIsError;

	/// <summary>
	/// Adds highlighted ids to the caller's set only while the highlight belongs to the current
	/// blueprint object. After _blueprint is replaced by another instance, the stale ids contribute
	/// nothing even though they are still stored.
	/// </summary>
	public void AddIssueHighlightIds(HashSet<string> into)
	{
		if (_issueHighlightIds == null || !ReferenceEquals(_issueHighlightBlueprint, _blueprint)) return;
		foreach (var id in _issueHighlightIds) into.Add(id);
	}

	/// <summary>
	/// Uses the same reference check as AddIssueHighlightIds, so a stale highlight answers false
	/// for every id.
	/// </summary>
	public bool IsIssueHighlighted(string instanceId) =>
		_issueHighlightIds != null && ReferenceEquals(_issueHighlightBlueprint, _blueprint) &&
		_issueHighlightIds.Contains(instanceId);

	/// <summary>
	/// Returns null instead of stale ids once the blueprint instance has changed.
	/// </summary>
	public IReadOnlySet<string>? IssueHighlightIds =>
		ReferenceEquals(_issueHighlightBlueprint, _blueprint) ? _issueHighlightIds : null;

	public UiColor IssueHighlightTint => _issueHighlightTint;

	/// <summary>
	/// Closing the info panel and clearing the selection leaves the highlight as the only emphasis.
	/// The ids are copied so the highlight does not share the issue's list, and the owning
	/// blueprint is recorded for the reference checks above.
	/// </summary>
	private void LocateIssue(Issue issue)
	{
		if (issue.PartIds is not { Count: > 0 } ids) return;
		CloseStyledInfoPanel();
		Select(null);
		_issueHighlightIds = new HashSet<string>(ids);
		_issueHighlightBlueprint = _blueprint;
		_issueHighlightTint = IssueSeverityTint(issue.IsError);
		_issueHighlightIsError = issue.IsError;
		_canvas.RequestFramePartsInView(_issueHighlightIds);
		_canvas.QueueRedraw();
	}

	/// <summary>
	/// Keeps only reported ids that still exist in the current blueprint. For example, a report
	/// naming three parts, one of them since removed, records two. If none survive, the whole
	/// report is dropped and no damage state changes.
	/// </summary>
	private void ShowLaunchDamage(LaunchDamageReport report)
	{
		var damaged = new HashSet<string>();
		foreach (var id in report.PartIds)
			if (_blueprint.ByInstanceId(id) != null) damaged.Add(id);
		if (damaged.Count == 0) return;

		_launchDamage = report;
		_launchDamageBlueprint = _blueprint;
		_launchDamageIds = damaged;
		// The issue list is refreshed after the damage fields are set so it reflects the new
		// report.
		UpdateIssues();
		// Only a lost craft also highlights the damaged parts as errors and opens the notice
		// modal. Unlike LocateIssue, the view is not framed on those parts.
		if (!report.CraftLost) return;
		_issueHighlightIds = new HashSet<string>(damaged);
		_issueHighlightBlueprint = _blueprint;
		_issueHighlightTint = IssueSeverityTint(true);
		_issueHighlightIsError = true;
		_canvas.QueueRedraw();
		ShowLaunchRefusal(report.NoticeText, LaunchDamageReport.NoticeTitle);
	}

	public void ClearIssueHighlight()
	{
		// Skips the redraw when nothing is highlighted.
		if (_issueHighlightIds == null) return;
		_issueHighlightIds = null;
		_issueHighlightBlueprint = null;
		_canvas.QueueRedraw();
	}

	private static Godot.Control IssueRow(string text, bool isError) => IssueListRows.Row(text, isError);

	private void OpenSpawnBodyDialog()
	{
		// Story mode keeps the launch planet fixed, so a flash message is shown instead of the
		// dialog.
		if (_storyMode)
		{
			FlashIssues(Loc.T("the launch planet is fixed during missions"));
			return;
		}
		var modal = BuilderLaunchTargetDialog.Open(_host,
			Loc.F("Currently {0}", SpawnBodyDisplayName()));
		modal.Content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
		ShowHomeLaunchPage(modal);
	}

	/// <summary>
	/// Clears and rebuilds the modal's content each time. It adds a colony pad button when a colony
	/// launch exists, then a site picker for the home system at the progression's scale, then a row
	/// for other star systems when they are available.
	/// </summary>
	private void ShowHomeLaunchPage(UiModal modal)
	{
		ClearLaunchPage(modal);
		var colony = _colonyLaunch;
		if (colony != null)
		{
			modal.Content.AddChild(UiKit.SectionLabel(Loc.T("COLONY")));
			var atColonyPad = AtColonyPad;
			var colonyButton = UiKit.OutlinedButton(
				Loc.F("COLONY PAD ON {0}", colony.BodyName.ToUpperInvariant()),
				() => { SwitchToColonyPad(); modal.Close(); },
				LucideIcons.Rocket, selected: atColonyPad);
			colonyButton.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
			colonyButton.TooltipText = Loc.T("Launch from the colony pad, paid by the colony's budget");
			modal.Content.AddChild(colonyButton);
		}
		var bodies = HomeBodies;
		var scale = SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale);
		var system = SolarSystem.FromCatalog(bodies, scale, TerrainGeneration.ContinuousSeams);
		RememberLaunchSystem(bodies, scale, system);
		modal.Content.AddChild(
			SpawnSitePicker.Build(new SpawnSitePicker.Options
			{
				System = system,
				Structures = Mods.Catalogs.Structures.InSystem(_homeSystemId).ForScale(system.Scale),
				BodyId = _spawnBodyId,
				HereBodyId = _spawnBodyId,
				Current = _starTeleport is null
					? new TeleportDestination(_spawnBodyId, _spawnStructureId, _spawnOrbit) : null,
				SitesCaption = Loc.T("LAUNCH SITES"),
				RowAction = Loc.T("SELECT"),
				OnBrowse = bodyId =>
				{
					// Browsing to a body clears the structure and orbit, so the site resolves to
					// that body's spawn pad through SelectedSpawnStructure. The modal stays open.
					_starTeleport = null;
					_spawnBodyId = bodyId;
					_spawnStructureId = null;
					_spawnOrbit = null;
					OnLaunchSiteChanged();
				},
				OnPick = destination =>
				{
					_starTeleport = null;
					_spawnBodyId = destination.BodyId;
					var spawnPad = Mods.Catalogs.Structures.SpawnPadFor(destination.BodyId);
					// Picking the body's own spawn pad stores null, because a null structure id
					// already resolves to that pad.
					_spawnStructureId = destination.StructureId == spawnPad?.Id ? null : destination.StructureId;
					_spawnOrbit = destination.Orbit;
					OnLaunchSiteChanged();
					modal.Close();
				},
			}));
		if (OtherStarSystemsAvailable)
			modal.Content.AddChild(BuildOtherStarSystemsRow(modal));
	}

	/// <summary>
	/// The stored structure is used only if the catalog knows it and it sits on the current spawn
	/// body. Otherwise the body's spawn pad is returned, which may itself be null.
	/// </summary>
	private StructureDef? SelectedSpawnStructure()
	{
		if (!string.IsNullOrWhiteSpace(_spawnStructureId)
			&& Mods.Catalogs.Structures.TryById(_spawnStructureId) is { } structure
			&& string.Equals(structure.BodyId, _spawnBodyId, StringComparison.Ordinal))
			return structure;
		return Mods.Catalogs.Structures.SpawnPadFor(_spawnBodyId);
	}

	/// <summary>
	/// Label priority is star teleport, then colony pad, then orbit, then structure. The body name
	/// falls back to the raw id when it is not among HomeBodies.
	/// </summary>
	private string SpawnBodyDisplayName()
	{
		if (_starTeleport is { } starTeleport) return StarTargetDisplayName(starTeleport);
		if (AtColonyPad) return Loc.F("{0} / Colony pad", Loc.T(_colonyLaunch!.BodyName));
		var bodyName = _spawnBodyId;
		foreach (var b in HomeBodies)
			if (b.Id == _spawnBodyId) { bodyName = Loc.T(b.Name); break; }
		// The altitude is shown in km with the format "#,0.#". For example, 1234567 m becomes
		// "1,234.6 km orbit" and 250000 m becomes "250 km orbit".
		if (_spawnOrbit is { } spawnOrbit)
			return Loc.F("{0} / {1:#,0.#} km orbit", bodyName, spawnOrbit.AltitudeMetres / 1000.0);
		var structure = SelectedSpawnStructure();
		return structure == null ? bodyName : Loc.F("{0} / {1}", bodyName, Loc.T(structure.Name));
	}

	private void RefreshSpawnBodyButton()
	{
		if (_spawnBodyButton == null) return;
		var label = SpawnBodyDisplayName();
		// The button always shows the Earth icon, and the site name goes only into the tooltip.
		// Launch stats are refreshed as well, since they are recomputed for the new site.
		_spawnBodyButton.Text = LucideIcons.Earth;
		_spawnBodyButton.TooltipText = Loc.F("Launch target: {0}", label);
		UpdateLaunchStats();
	}

	private void OnLaunchSiteChanged()
	{
		RefreshSpawnBodyButton();
		UpdateIssues();
	}

	/// <summary>
	/// Stages the builder-only context that the next scene picks up.
	/// </summary>
	private void StageBuilderHandoffContext()
	{
		if (_trainingRequest != null) TrainingHandoff.PendingBuilder = _trainingRequest;
		BuilderHandoff.PendingFlightProgramArmed = _flightProgramArmed;
		// An unreadable program is parked only when there is no readable flight program.
		BuilderHandoff.ParkUnreadableProgram(_blueprint.Name,
			_flightProgram == null ? _unreadableProgram : null);
		// In story mode the career's launch body and structure are staged, and the builder's own
		// orbit and star teleport are dropped.
		BuilderHandoff.PendingSpawnBodyId = _storyMode ? _careerLaunchBodyId : _spawnBodyId;
		BuilderHandoff.PendingSpawnStructureId = _storyMode ? _careerLaunchStructureId : _spawnStructureId;
		BuilderHandoff.PendingSpawnOrbit = _storyMode ? null : _spawnOrbit;
		BuilderHandoff.PendingStarTeleport = _storyMode ? null : _starTeleport;
		BuilderHandoff.PendingHomeSystemId = _homeSystemId;
		BuilderHandoff.PendingProgression = _progression;
		BuilderHandoff.PendingActiveMissionId = _activeMissionId;
	}

	/// <summary>
	/// Pending strokes are committed first because opening Automation replaces the scene.
	/// </summary>
	private void OpenAutomationStudio()
	{
		// An embedded builder returns here without any message.
		if (Embedded != null)
			return;
		if (!BuilderAutomationAllowed)
		{
			FlashIssues(Loc.T("Research Flight automation to use rocket programs"));
			return;
		}
		if (_blueprint.Parts.Count == 0)
		{
			FlashIssues(Loc.T("add at least one part first"));
			return;
		}
		// Strokes are committed before baking so the blueprint handed to the studio includes them.
		CommitPendingDrawStrokes();
		BuilderHandoff.PendingBlueprint = BakedBlueprint(true);
		BuilderHandoff.PendingFlightProgram = _flightProgram;
		StageBuilderHandoffContext();
		BuilderHandoff.PendingColonyLaunch = _colonyLaunch;
		BuilderHandoff.PendingBuilderSavedSignature = _savedSignature;
		// Sets the scene the studio returns to.
		MissionLabHandoff.ReturnScene = "res://scenes/builder.tscn";
		LoadingCurtain.ChangeScene(_host, "res://scenes/mission_studio.tscn",
			Loc.T("Automation"));
	}

	/// <summary>
	/// Wraps the accept action so the click sound plays before it runs.
	/// </summary>
	private void ShowConfirm(string text, Action onAccept) => UiModal.Confirm(_host,
		Loc.T("CONFIRM"), text, Loc.T("OK"), () => { UiAudio.Instance?.PlayClick(); onAccept(); });

	/// <summary>
	/// Shows a temporary message in the issues chip, then restores the live issue list after
	/// FlashIssuesSeconds.
	/// </summary>
	private void FlashIssues(string text)
	{
		SetIssuesChip(text, AppTheme.TextPrimary, LucideIcons.Info);
		// Each flash bumps the generation, and unchecked lets the counter wrap. A timer whose
		// captured generation is no longer current does nothing, so only the latest flash restores
		// the list. The timer also does nothing once the label has been freed.
		var generation = unchecked(++_flashIssuesGeneration);
		_host.GetTree().CreateTimer(FlashIssuesSeconds).Timeout += () =>
		{
			if (generation != _flashIssuesGeneration || !GodotObject.IsInstanceValid(_issuesLabel)) return;
			UpdateIssues();
		};
	}

	/// <summary>
	/// Embedded drafts only reposition and recovered refits only complete; neither goes on to
	/// launch.
	/// </summary>
	private void OnLaunch()
	{
		if (Embedded != null)
		{
			PositionEmbeddedDraft();
			return;
		}
		if (BuilderHandoff.PendingRecoveredCraftId != null)
		{
			CompleteRecoveredRefit();
			return;
		}
		if (BuilderTutorialBlocksLaunch)
			return;
		// Unavailable parts are left out before the issues are computed, so the check sees the
		// rocket that will actually fly.
		LeaveOutUnavailableParts();
		var issues = ComputeIssues();
		// A blocking issue stops the launch here with no prompt. Errors that do not block ask for
		// confirmation, and warnings alone proceed directly.
		if (issues.Exists(i => i.BlocksLaunch)) return;

		if (issues.Exists(i => i.IsError))
			OpenLaunchWithErrorsPrompt(issues);
		else
			ProceedToLaunch();
	}

	/// <summary>
	/// The craft the player flew was deleted while in flight and its design came back to the
	/// builder: say who deleted it. The notice is a wire text, so it renders in the active language.
	/// </summary>
	private void ShowDeletedFlightBuilderNotice(string notice)
	{
		ShowBuilderToast(Loc.Show(notice), notice: true);
	}

	private void ShowLaunchRefusal(string reason, string? title = null)
	{
		// Logs the reason, then shows it through Loc.T, using the default title unless one is
		// given.
		GD.Print($"BUILDER launch refusal shown: {reason}");
		var modal = UiModal.Open(_host, title ?? Loc.T("ROCKET NOT LAUNCHED"), 520f, true);
		var text = UiKit.BodyLabel(Loc.T(reason), 13);
		text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		modal.Content.AddChild(text);
		modal.AddAction(Loc.T("CLOSE"), modal.Close);
	}

	private void OpenLaunchWithErrorsPrompt(List<Issue> issues)
	{
		var modal = UiModal.Open(_host, Loc.T("LAUNCH ANYWAY?"), 480f, true);
		modal.Content.AddChild(UiKit.BodyLabel(
			Loc.T("This rocket has problems that may stop it from flying as intended. You can still launch it as it is."),
			13));
		// Only errors are listed; warnings are left out of this prompt.
		foreach (var issue in issues)
			if (issue.IsError) modal.Content.AddChild(IssueRow(issue.Text, true));
		modal.AddAction(Loc.T("GO BACK"), modal.Close);
		modal.AddAction(Loc.T("LAUNCH"), () => { modal.Close(); ProceedToLaunch(); }, primary: true);
	}

	private void ProceedToLaunch()
	{
		// An unarmed program needs the arm prompt, but only when automation is allowed. Otherwise
		// the program is not staged at all (see LaunchNow).
		if (BuilderAutomationAllowed && _flightProgram != null && !_flightProgramArmed)
		{
			OpenArmAutomationPrompt();
			return;
		}
		ContinueLaunch();
	}

	private void OpenArmAutomationPrompt()
	{
		var modal = UiModal.Open(_host, Loc.T("AUTOMATION PAUSED"), 480f, true);
		// When part roles no longer match, arming is not offered. Flying paused launches with no
		// parameters and leaves the program unarmed.
		var roleProblem = ProgramRoleProblem();
		if (roleProblem != null)
		{
			modal.Content.AddChild(UiKit.BodyLabel(
				Loc.F("This rocket's program is paused and some of its part roles no longer match the rocket: {0}. Review it to rebind the roles, or fly with the program paused.", roleProblem),
				13));
			modal.AddAction(Loc.T("NOT YET"), modal.Close);
			modal.AddAction(Loc.T("REVIEW"), () => { modal.Close(); OpenAutomationStudio(); });
			modal.AddAction(Loc.T("FLY PAUSED"), () => { modal.Close(); LaunchNow(null); }, primary: true);
			return;
		}
		modal.Content.AddChild(UiKit.BodyLabel(
			Loc.T("This program came from another player. It can control throttle, staging, guidance, and part actions after launch. Review it or explicitly arm it before flying."),
			13));
		modal.AddAction(Loc.T("NOT YET"), modal.Close);
		modal.AddAction(Loc.T("REVIEW"), () => { modal.Close(); OpenAutomationStudio(); });
		modal.AddAction(Loc.T("ARM & CONTINUE"), () =>
		{
			// Pushing undo before setting the flag lets the player undo the arming.
			PushUndo();
			_flightProgramArmed = true;
			RefreshAutomationButton();
			modal.Close();
			ContinueLaunch();
		}, primary: true);
	}

	/// <summary>Programs with exposed parameters are tuned here, before Flight.</summary>
	private void ContinueLaunch()
	{
		// Any exposed parameter sends the launch through the parameter dialog. A program with none
		// launches immediately with null parameters.
		if (BuilderAutomationAllowed && _flightProgram is { } program)
		{
			var exposedCount = 0;
			for (var index = 0; index < program.Parameters.Count; index++)
				if (program.Parameters[index].Exposed) exposedCount++;
			if (exposedCount > 0)
			{
				OpenLaunchParameters(program);
				return;
			}
		}
		LaunchNow(null);
	}

	/// <summary>
	/// The key joins the blueprint name and the program name with a newline, so renaming either one
	/// loses the remembered values.
	/// </summary>
	private string LaunchParameterMemoryKey(FlightProgram program) => _blueprint.Name + "\n" + program.Name;

	private void OpenLaunchParameters(FlightProgram program)
	{
		var modal = UiModal.Open(_host, Loc.T("PROGRAM PARAMETERS"), 480f, true);
		modal.Content.AddChild(UiKit.BodyLabel(
			Loc.T("Tune this flight without changing the saved program."),
			11, AppTheme.TextSecondary));
		var memoryKey = LaunchParameterMemoryKey(program);
		// When nothing is remembered, remembered stays null and InitialParameterValues receives
		// null.
		SessionLaunchParameters.TryGetValue(memoryKey, out var remembered);
		var values = FlightProgramLaunch.InitialParameterValues(program, remembered);
		var resets = new List<Action>();
		for (var index = 0; index < program.Parameters.Count; index++)
		{
			var parameter = program.Parameters[index];
			if (!parameter.Exposed) continue;
			var name = parameter.Name;
			// Booleans are stored in the same double map as 1 or 0.
			if (parameter.Type.Kind == ProgramValueKind.Boolean)
			{
				var toggle = UiKit.ToggleRow(parameter.Label, values[name] != 0d,
					enabled => values[name] = enabled ? 1d : 0d);
				modal.Content.AddChild(toggle);
				var defaultOn = parameter.DefaultValue != 0d;
				resets.Add(() => ((BaseButton)toggle).ButtonPressed = defaultOn);
				continue;
			}

			var unit = parameter.Type.Unit;
			var unitLabel = ProgramUnitDisplay.Label(unit);
			modal.Content.AddChild(UiKit.SectionLabel(
				unit == ProgramUnit.Scalar ? parameter.Label.ToUpperInvariant()
					: parameter.Label.ToUpperInvariant() + "  ·  " + unitLabel));
			// Infinite bounds become ±1e12 in display units. Step 0 leaves typed values unrounded,
			// while the arrows use the unit's own step.
			var input = new SpinBox
			{
				MinValue = double.IsFinite(parameter.Minimum)
					? ProgramUnitDisplay.ToDisplay(parameter.Minimum, unit) : -1e12,
				MaxValue = double.IsFinite(parameter.Maximum)
					? ProgramUnitDisplay.ToDisplay(parameter.Maximum, unit) : 1e12,
				Step = 0,
				CustomArrowStep = ProgramUnitDisplay.ArrowStep(unit),
				Suffix = ProgramUnitDisplay.Suffix(unit).Trim(),
				Value = ProgramUnitDisplay.ToDisplay(values[name], unit),
				CustomMinimumSize = AppTheme.Size(0f, 44f),
				SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
				SelectAllOnFocus = true,
			};
			UiKit.ApplyLineEdit(input.GetLineEdit());
			// The values map holds internal units, so each display value is converted back with
			// FromDisplay.
			input.ValueChanged += value => values[name] = ProgramUnitDisplay.FromDisplay(value, unit);
			modal.Content.AddChild(input);
			modal.Content.AddChild(UiKit.BodyLabel(
				Loc.F("Default {0}",
					ProgramUnitDisplay.Format(parameter.DefaultValue, unit)), 11, AppTheme.TextSecondary));
			// Resets restore each parameter's default rather than the remembered value that opened
			// the dialog.
			var defaultDisplay = ProgramUnitDisplay.ToDisplay(parameter.DefaultValue, unit);
			resets.Add(() => input.Value = defaultDisplay);
		}
		var resetButton = UiKit.OutlinedButton(Loc.T("RESET TO DEFAULTS"),
			() =>
			{
				UiAudio.Instance?.PlayClick();
				foreach (var reset in resets)
					reset();
			},
			LucideIcons.RotateCcw);
		resetButton.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
		modal.Content.AddChild(resetButton);
		modal.AddAction(Loc.T("CANCEL"), modal.Close);
		modal.AddAction(Loc.T("LAUNCH"), () =>
		{
			// The values are copied into session memory only on Launch, so Cancel keeps the
			// previous memory. The next launch of the same design and program starts from these
			// values.
			SessionLaunchParameters[memoryKey] = new Dictionary<string, double>(values, StringComparer.Ordinal);
			modal.Close();
			LaunchNow(values);
		}, primary: true);
	}

	/// <summary>
	/// A joiner's launch goes through the host, so a lost connection is reported here
	/// before anything is staged.
	/// </summary>
	private bool SharedWorldReachable()
	{
		var session = FrontendHost.Session;
		// With no session client, as in solo play, the world counts as reachable. Only a joined
		// client passes; reconnecting shows a flash, and every other state opens the
		// connection-lost modal.
		if (session?.Client is not { } client) return true;
		switch (client.State)
		{
			case SessionClient.Phase.Joined:
				return true;
			case SessionClient.Phase.Reconnecting:
				FlashIssues(Loc.T("reconnecting to the host, try again in a moment"));
				return false;
			default:
				var modal = UiModal.Open(_host, Loc.T("CONNECTION LOST"), 520f, true);
				var body = UiKit.BodyLabel(client.RejectReason != null ? Loc.T(client.RejectReason)
					: Loc.T("The host is no longer reachable, so this rocket cannot be launched into their world. Save it to keep it."),
					13);
				body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
				modal.Content.AddChild(body);
				modal.AddAction(Loc.T("MAIN MENU"), () =>
				{
					modal.Close();
					// The session is disconnected and cleared before the scene change so the menu
					// starts without one.
					session.Disconnect();
					FrontendHost.Session = null;
					LoadingCurtain.ChangeScene(_host, "res://scenes/main_menu.tscn");
				}, primary: true);
				modal.AddAction(Loc.T("STAY HERE"), modal.Close);
				return false;
		}
	}

	private void LaunchNow(IReadOnlyDictionary<string, double>? parameters)
	{
		if (BuilderTutorialBlocksLaunch)
			return;
		if (_emptySharedLaunchPending)
			return;
		if (!SharedWorldReachable())
			return;
		(_spawnBodyId, _spawnStructureId) = CareerRules.BuilderSite(_storyMode, _spawnBodyId, _spawnStructureId);
		_guidance?.CompleteSatisfiedSteps();
		_guidance?.CompleteOptionalSteps();
		_guidance?.CompleteStepsWithFocus(GuidanceFocusKind.LaunchButton);
		CommitPendingDrawStrokes();
		// A failed training-draft save aborts the launch after the guidance steps have already
		// been completed.
		if (!SaveTrainingDraft()) return;
		var blueprint = BakedBlueprint(false);
		// Training launches skip the cost quote. Other launches are refused with the quote's
		// reason when it is not allowed.
		if (_trainingRequest == null)
		{
			var quoteSession = FrontendHost.Session;
			// The quote uses the shared world's progression when the session is networked or bound
			// to this save, and the local progression otherwise.
			var quote = ProgramLaunch.Quote(
				quoteSession != null && (quoteSession.IsNetworked || quoteSession.IsBoundTo(_progression.BoundSaveName))
					? quoteSession.World.Progression : _progression.ToProgressionState(),
				blueprint, AtColonyPad);
			if (!quote.Allowed)
			{
				ShowLaunchRefusal(quote.Refusal);
				return;
			}
		}
		BuilderHandoff.ParkReferenceImage(_blueprint.Name, CaptureReferenceImage());
		BuilderHandoff.PendingBlueprint = blueprint;
		// Outside story mode and training, the craft is saved as the last launch, together with
		// its program and armed flag.
		if (!_storyMode && _trainingRequest == null)
			GarleZa.Persistence.LastLaunchStore.SaveCraft(
				new GarleZa.Persistence.CraftBlueprint(BuilderHandoff.PendingBlueprint, _flightProgram, null,
				_flightProgramArmed));
		// The program is staged only when automation is allowed, together with any tuned
		// parameters.
		BuilderHandoff.PendingFlightProgram = BuilderAutomationAllowed ? _flightProgram : null;
		BuilderHandoff.PendingFlightProgramParameters = parameters;
		StageBuilderHandoffContext();
		var session = FrontendHost.Session;
		// A client whose shared world has no active vessel launches through
		// LaunchIntoEmptySharedWorld. Every other launch clears the training-draft flag and loads
		// the flight scene.
		if (session is { IsClient: true } && !session.World.HasActiveVessel)
			LaunchIntoEmptySharedWorld(session);
		else
		{
			_trainingDraftReady = false;
			LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", _blueprint.Name);
		}
	}
}
