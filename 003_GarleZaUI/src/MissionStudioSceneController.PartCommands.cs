using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Net;
#nullable enable

namespace GarleZa.UI
{
	internal sealed partial class MissionStudioSceneController
	{
		/// <summary>
		/// Help text shown at the bottom of the inspector. DeployPart and RetractPart share one
		/// text, and any other action gets the general part-operation text.
		/// </summary>
		private static string PartCommandDescription(ActionKind action) => action switch
		{
			ActionKind.EnableControlSurface => Loc.T("Enables the bound fins or elevons for steering."),
			ActionKind.DisableControlSurface => Loc.T("Disables the bound fins or elevons and centers their deflection."),
			ActionKind.DetonateBomb => Loc.T("Detonates the bound bomb through its normal fuse and blast rules."),
			ActionKind.StartFuelTransfer => Loc.T("Moves fuel between the first surviving tanks in two roles, or charge between their first batteries when the parts are batteries, using their separate fuel pools or battery groups. Replaces this program's previous pair."),
			ActionKind.StopFuelTransfer => Loc.T("Stops this program's transfer. Manual pilot transfers keep running."),
			ActionKind.OpenCrossfeed => Loc.T("Opens a separator's or docking port's fuel crossfeed, joining the compatible liquid fuel pools on each side, like its Fuel crossfeed switch in flight. Both docked ports must be open. It does not separate or undock."),
			ActionKind.CloseCrossfeed => Loc.T("Closes a separator's or docking port's fuel crossfeed, so the pools on each side feed separately again."),
			ActionKind.MoveJoint => Loc.T("Turns a joint to an angle, measured from the pose you built, at the servo's speed. Positive turns clockwise. Turn on waiting to hold this event until the joint arrives."),
			ActionKind.StopJoint => Loc.T("Stops a moving joint where it is now and holds it there."),
			ActionKind.SetHingeTurnsTo => Loc.T("Sets where a stage turns the hinge, in degrees from the pose you built. Positive is clockwise. It does not move the hinge, but one already turning there heads for the new angle."),
			ActionKind.SetHingeCwLimit => Loc.T("Sets how far the hinge may turn clockwise from the pose you built, 0 to 180 degrees. A hinge past the new limit can only turn back toward it, and one moving past it stops there."),
			ActionKind.SetHingeCcwLimit => Loc.T("Sets how far the hinge may turn counterclockwise from the pose you built, 0 to 180 degrees. A hinge past the new limit can only turn back toward it, and one moving past it stops there."),
			ActionKind.SetHingeTurnSpeed => Loc.T("Sets how fast the hinge turns toward its \"turns to\" side, in degrees a second. It uses more power the faster it turns, and a long arm turns slower."),
			ActionKind.SetHingeReturnSpeed => Loc.T("Sets how fast the hinge turns back toward the pose you built, in degrees a second. It uses more power the faster it turns, and a long arm turns slower."),
			ActionKind.ExtendPiston => Loc.T("Drives a piston out to the longer end of its travel at its extend speed. Turn on waiting to hold this event until it gets there."),
			ActionKind.RetractPiston => Loc.T("Drives a piston back to the shorter end of its travel at its retract speed. Turn on waiting to hold this event until it gets there."),
			ActionKind.SetPistonLength => Loc.T("Drives a piston to a length in meters, kept within its travel. Turn on waiting to hold this event until it arrives. A piston that would hit the craft stops where it is."),
			ActionKind.StopPiston => Loc.T("Stops a moving piston where it is now and holds it there."),
			ActionKind.SetGimbalCentre => Loc.T("Sets where an engine's nozzle rests with no steering, in degrees clockwise from its built-in thrust line. The gimbal still swings only within the engine's own range, and the center is kept inside it."),
			ActionKind.DeployPart or ActionKind.RetractPart => Loc.T("Deploys or retracts a leg, panel, door or any other part with a motion."),
			ActionKind.SetRotation => Loc.T("Holds the pilot rotation axis from -1 to 1; zero releases it. Guidance and pitch hold have priority."),
			ActionKind.SetRcsYaw => Loc.T("Holds the RCS rotation axis from -1 to 1; zero releases it. Enable RCS first. Guidance and pitch hold have priority."),
			ActionKind.SetWheelDrive => Loc.T("Drives the rover wheels: 1 is full forward, -1 full reverse, 0 releases them. The drive holds until you change it or the program ends."),
			ActionKind.SetRcsForward => Loc.T("Fires RCS along the rocket's nose: 1 forward, -1 back, 0 releases. Holds until changed or the program ends."),
			ActionKind.SetRcsRight => Loc.T("Fires RCS sideways: 1 right, -1 left, 0 releases. Holds until changed or the program ends."),
			_ => Loc.T("Operates one part, like tapping it in flight. Pick the part on the rocket; the commands listed are the ones that part can do."),
		};

		/// <summary>
		/// Parameters are added before roles and flagged true, and a role is left out when an entry
		/// of the same name is already in the list. So a parameter named tank_1 hides a role
		/// tank_1, and a second role with a repeated name is listed only once. The owner's
		/// operation is used when it has one; otherwise the operation being edited is used.
		/// </summary>
		private List<(string Name, bool Parameter)> PartScope(object? owner)
		{
			var scope = new List<(string Name, bool Parameter)>();
			var operation = OperationContaining(owner) ?? _editingOperation;
			if (operation != null)
			{
				foreach (var parameter in operation.Parameters)
				{
					if (parameter.Type.Kind == ProgramValueKind.Part)
					{
						scope.Add((parameter.Name, true));
					}
				}
			}
			foreach (var role in _roles)
			{
				var shadowed = false;
				foreach (var entry in scope)
				{
					shadowed |= entry.Name == role.Name;
				}
				if (!shadowed)
				{
					scope.Add((role.Name, false));
				}
			}
			return scope;
		}

		/// <summary>
		/// A name shared by a parameter and a role counts as a parameter, because parameters come
		/// first in PartScope and the first match decides. Null or unknown names give false.
		/// </summary>
		private bool IsPartParameter(string? name, object? owner)
		{
			if (name == null)
			{
				return false;
			}
			foreach (var entry in PartScope(owner))
			{
				if (entry.Name == name)
				{
					return entry.Parameter;
				}
			}
			return false;
		}

		private (GridPart Part, PartDef Def)? RolePart(string? role)
		{
			var index = RoleIndex(role);
			if (index < 0)
			{
				return null;
			}
			foreach (var instanceId in _roles[index].PartInstanceIds)
			{
				var part = _blueprint.ByInstanceId(instanceId);
				var def = part == null ? null : PartCatalog.Resolve(part);
				if (part != null && def != null)
				{
					return (part, def);
				}
			}
			var catalogDef = PartCatalog.TryById(_roles[index].CatalogId);
			if (catalogDef == null)
			{
				return null;
			}
			return (new GridPart { InstanceId = "", CatalogId = catalogDef.Id }, catalogDef);
		}

		/// <summary>
		/// A fixed role gets its definition's commands, with the real part passed only when its
		/// InstanceId is non-empty. A parameter, or a name that resolves to nothing, gets the
		/// commands common to the fixed parts passed into it. If that set is missing or empty, it
		/// falls back to every ActionKind that IsPartCommand accepts.
		/// </summary>
		private IReadOnlyList<ActionKind> CommandsForPart(string? part, object? owner)
		{
			// RolePart also resolves a role hidden by a parameter of the same name, so the
			// parameter check is needed to avoid offering that role's commands.
			if (RolePart(part) is { } found && !IsPartParameter(part, owner))
			{
				return ProgramPartCommands.For(found.Def, found.Part.InstanceId.Length > 0 ? found.Part : null);
			}
			var operation = OperationContaining(owner) ?? _editingOperation;
			if (part != null && operation != null)
			{
				var passed = CommandsPassedTo(operation, part);
				if (passed != null && passed.Count > 0)
				{
					return passed;
				}
			}
			var all = new List<ActionKind>();
			foreach (var kind in Enum.GetValues<ActionKind>())
			{
				if (IsPartCommand(kind, "part"))
				{
					all.Add(kind);
				}
			}
			return all;
		}

		/// <summary>
		/// Returns null when the name is not a parameter of the operation. Otherwise the result is
		/// whatever common set the context gathered.
		/// </summary>
		private List<ActionKind>? CommandsPassedTo(DraftOperation operation, string parameter)
		{
			// The dependency context holds the parameter's position and intersects the commands of
			// the fixed parts passed to it: the first call seeds the set, and each later call
			// narrows it to the intersection.
			var dependency = new OperationPartDependencyContext { parameter = parameter, operation = operation, Studio = this };
			dependency.index = operation.Parameters.FindIndex(dependency.MatchesParameter);
			if (dependency.index < 0)
			{
				return null;
			}
			// Calls can sit in event blocks or in other operations' blocks, so both lists are
			// scanned.
			foreach (var draftEvent in _events)
			{
				dependency.Collect(draftEvent.Blocks);
			}
			foreach (var other in _operations)
			{
				dependency.Collect(other.Blocks);
			}
			return dependency.common;
		}

		private void BuildPartCommandInspector(VBoxContainer target, DraftBlock block)
		{
			// Fuel transfer blocks have their own inspector and skip everything below.
			if (IsFuelTransferBlock(block))
			{
				BuildFuelTransferInspector(target, block);
				return;
			}
			// The chooser's filter hides roles whose part cannot run the block's current command.
			// After a pick, the action changes only when the new part offers commands and not the
			// current one. It then becomes the first offered command, with a default number and
			// the edited value cleared. The wait flag is cleared whenever the resulting action
			// cannot wait.
			AddPartChooser(target, Loc.T("PART"), block.Role, block, picked =>
			{
				block.Role = picked;
				var commands = CommandsForPart(picked, block);
				if (commands.Count > 0 && !commands.Contains(block.Action))
				{
					block.Action = commands[0];
					block.Number = DefaultCommandNumber(block.Action, picked);
					block.ValueDirty = true;
					block.EditedValue = null;
				}
				if (!ProgramActionTypes.CanWaitForCompletion(block.Action))
				{
					block.WaitForCompletion = false;
				}
			}, target, def => ProgramPartCommands.Supports(def, block.Action));
			// The current action is put first when it is not offered, so the picker still has a
			// valid selection. The red warning further down then explains the mismatch.
			var available = new List<ActionKind>(CommandsForPart(block.Role, block));
			if (!available.Contains(block.Action))
			{
				available.Insert(0, block.Action);
			}
			var labels = new string[available.Count];
			for (var index = 0; index < labels.Length; index++)
			{
				labels[index] = PartCommandLabel(available[index]);
			}
			// A new command resets the number to that command's default and clears the edited
			// value. The whole view is then rebuilt so the fields below match the new command. One
			// description per command goes along with the labels.
			target.AddChild(Picker(Loc.T("COMMAND"), labels, available.IndexOf(block.Action), index =>
			{
				block.Action = available[index];
				block.Number = DefaultCommandNumber(block.Action, block.Role);
				block.ValueDirty = true;
				block.EditedValue = null;
				if (!ProgramActionTypes.CanWaitForCompletion(block.Action))
				{
					block.WaitForCompletion = false;
				}
				RebuildAll();
				RefreshDetachedInspector(target);
			}, available.ConvertAll(kind => BlockDescription(ProgramBlockKind.Action, kind)).ToArray()), false);
			var role = RolePart(block.Role);
			// Only fixed parts are warned about, since a parameter's part is only known at each
			// call.
			if (role is { } part && !IsPartParameter(block.Role, block)
									 && !ProgramPartCommands.Supports(part.Def, block.Action))
			{
				target.AddChild(UiKit.BodyLabel(Loc.F("{0} cannot {1}. Pick another command or part.", part.Def.Name,
					PartCommandLabel(block.Action).ToLowerInvariant()), 11, AppTheme.Red));
			}
			// The number field is shown only while the block has no compound value; the expression
			// socket is shown either way. The field writes the typed degrees into Number
			// unchanged, within -360 to 360.
			if (block.Action == ActionKind.MoveJoint)
			{
				if (!HasCompoundValue(block))
				{
					AddNumberField(target, Loc.T("ANGLE (DEG · + CLOCKWISE)"), block.Number, value =>
					{
						block.Number = value;
						block.ValueDirty = true;
						block.EditedValue = null;
					}, -360.0, 360.0, "°", 1.0);
				}
				AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Radians));
			}
			// The engine's centre limit comes in radians and is shown in degrees rounded to one
			// place: 0.1 rad gives ±5.7°. Parameters, unknown parts and non-positive limits fall
			// back to ±90°.
			if (block.Action == ActionKind.SetGimbalCentre)
			{
				var centre = RolePart(block.Role);
				var centreLimit = centre is { } picked && !IsPartParameter(block.Role, block)
					? EngineGimbal.CentreLimitRad(picked.Def)
					: 0.0;
				var centreLimitDegrees = centreLimit <= 0.0
					? 90.0
					: Math.Round(centreLimit * 180.0 / Math.PI, 1);
				if (!HasCompoundValue(block))
				{
					AddNumberField(target, Loc.T("ANGLE (DEG · + CLOCKWISE)"), block.Number, value =>
					{
						block.Number = value;
						block.ValueDirty = true;
						block.EditedValue = null;
					}, -centreLimitDegrees, centreLimitDegrees, "°", DefaultArrowStep);
				}
				AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Radians));
			}
			if (IsHingeSettingCommand(block.Action))
			{
				AddHingeSettingField(target, block);
			}
			if (block.Action == ActionKind.SetPistonLength)
			{
				// The length range comes from PistonLengthLimits for this role and block, and the
				// field steps by 0.2 m.
				var (minimum, maximum) = PistonLengthLimits(block.Role, block);
				if (!HasCompoundValue(block))
				{
					AddNumberField(target, Loc.T("LENGTH (M)"), block.Number, value =>
					{
						block.Number = value;
						block.ValueDirty = true;
						block.EditedValue = null;
					}, minimum, maximum, " m", 0.2);
				}
				AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Metres));
			}
			// Undo is pushed before the flag flips. Only the canvas and validation are refreshed,
			// since the inspector's fields do not depend on this flag.
			if (ProgramActionTypes.CanWaitForCompletion(block.Action))
			{
				target.AddChild(UiKit.ToggleRow(Loc.T("Wait until it finishes"), block.WaitForCompletion, enabled =>
				{
					PushUndo();
					block.WaitForCompletion = enabled;
					RefreshCanvasAndValidation();
				}, false));
			}
			target.AddChild(UiKit.BodyLabel(PartCommandDescription(block.Action), 11, AppTheme.TextSecondary));
		}

		/// <summary>
		/// Hinge speeds are stored in radians per second but edited in degrees per second. The
		/// field shows Number × 180/π and stores value × π/180, so typing 90 stores about 1.571.
		/// The 0.0001 floor keeps a typed speed above zero.
		/// </summary>
		private void AddHingeSettingField(VBoxContainer target, DraftBlock block)
		{
			var maximumDegrees = 180.0;
			if (IsHingeSpeedCommand(block.Action))
			{
				if (!HasCompoundValue(block))
				{
					AddNumberField(target, Loc.T("SPEED (DEG/S)"), block.Number * 180.0 / Math.PI, value =>
					{
						block.Number = value * Math.PI / 180.0;
						block.ValueDirty = true;
						block.EditedValue = null;
					}, 0.0001, maximumDegrees, "°/s", DefaultArrowStep);
				}
				AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.RadiansPerSecond));
				// Returning here keeps speed commands from also getting the angle or limit field
				// below.
				return;
			}
			// Turns-to takes -180 to 180 degrees and the two limits take 0 to 180. Both are stored
			// as typed.
			if (!HasCompoundValue(block))
			{
				AddNumberField(target, block.Action == ActionKind.SetHingeTurnsTo
					? Loc.T("ANGLE (DEG · + CLOCKWISE)")
					: Loc.T("LIMIT (DEG)"), block.Number, value =>
					{
						block.Number = value;
						block.ValueDirty = true;
						block.EditedValue = null;
					}, block.Action == ActionKind.SetHingeTurnsTo ? -maximumDegrees : 0.0,
					maximumDegrees, "°", 1.0);
			}
			AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Radians));
		}

		/// <summary>
		/// Roles whose assigned part fails the filter are skipped, but the current selection is
		/// always kept. Parameters are always listed, since they have no part to test.
		/// </summary>
		private void AddPartChooser(VBoxContainer target, string label, string? current, object? owner,
			Action<string> changed, VBoxContainer refreshTarget, Func<PartDef,bool>? fits = null)
		{
			var scope = PartScope(owner);
			var items = new List<string>();
			var names = new List<string?>();
			var selected = -1;
			foreach (var entry in scope)
			{
				if (!entry.Parameter && entry.Name != current && fits != null
								   && RolePart(entry.Name) is { } assigned && !fits(assigned.Def))
				{
					continue;
				}
				items.Add(entry.Parameter ? Loc.F("{0} (part parameter)", entry.Name) : RoleChoiceLabel(entry.Name));
				names.Add(entry.Name);
				if (entry.Name == current)
				{
					selected = names.Count - 1;
				}
			}
			// When the current name is not listed, a placeholder with a null name is put first.
			// Choosing it does nothing, so the block keeps its old name.
			if (selected < 0)
			{
				// The placeholder reads No parts yet only when nothing is in scope at all. If
				// parts exist but the filter removed them, it reads Choose a part.
				items.Insert(0, scope.Count == 0 ? Loc.T("No parts yet") : Loc.T("Choose a part"));
				names.Insert(0, null);
				selected = 0;
			}
			target.AddChild(Picker(label, items.ToArray(), selected, index =>
			{
				var named = names[index];
				if (named == null)
				{
					return;
				}
				changed(named);
				RebuildAll();
				RefreshDetachedInspector(refreshTarget);
			}));
			var isParameter = IsPartParameter(current, owner);
			if (isParameter)
			{
				target.AddChild(UiKit.BodyLabel(
					Loc.F("Drives whichever part each call passes in as {0}.", current!), 11,
					AppTheme.TextSecondary));
			}
			// Both button labels open the same rocket picker with the same filter. Picking there
			// replaces a parameter with a fixed role.
			target.AddChild(UiKit.OutlinedButton(
				isParameter ? Loc.T("USE A FIXED PART") : Loc.T("PICK ON ROCKET"), () =>
				OpenRocketPartPicker(Loc.T("PICK A PART"), fits, role =>
				{
					changed(role);
					RebuildAll();
					RefreshDetachedInspector(refreshTarget);
				}), LucideIcons.Crosshair, false));
		}

		/// <summary>
		/// A part is operable when its definition has at least one part command.
		/// </summary>
		private static bool OperablePart(PartDef def) =>
			ProgramPartCommands.For(def).Count > 0;

		/// <summary>
		/// Gives role · name for a role bound to at most one part, and role · count × name when
		/// several parts share it. An unknown catalog id is shown as the raw id, and an unknown
		/// role as its own name.
		/// </summary>
		private string RoleChoiceLabel(string role)
		{
			var index = RoleIndex(role);
			if (index < 0)
			{
				return role;
			}
			var def = PartCatalog.TryById(_roles[index].CatalogId);
			var count = _roles[index].PartInstanceIds.Count;
			var name = def?.Name ?? _roles[index].CatalogId;
			return count <= 1 ? Loc.F("{0} · {1}", role, name) : Loc.F("{0} · {1} × {2}", role, count, name);
		}

		private void OpenRocketPartPicker(string title, Func<PartDef,bool>? fits, Action<string> picked)
		{
			if (_blueprint.Parts.Count == 0)
			{
				ShowError(Loc.T("Add parts to the rocket before picking one."));
				return;
			}
			var modal = UiModal.Open(_host, title, 620.0f, showClose: true);
			modal.Content.AddChild(UiKit.BodyLabel(
				Loc.T("Tap a part on the rocket (scroll or pinch to zoom, drag to pan). Parts outlined in blue already have a role; faded parts cannot do this."),
				11, AppTheme.TextSecondary));
			var canvas = new BlueprintPreviewCanvas
			{
				CustomMinimumSize = new Vector2(0.0f, AppTheme.S(360.0f)),
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			};
			// Every bound part is outlined, and TryAdd keeps the first role's name when a part
			// belongs to several roles.
			foreach (var role in _roles)
			{
				foreach (var partInstanceId in role.PartInstanceIds)
				{
					canvas.Highlighted.Add(partInstanceId);
					canvas.Labels.TryAdd(partInstanceId, role.Name);
				}
			}
			// Parts with no catalog definition, or that fail the filter, are faded but can still
			// be tapped.
			foreach (var part in _blueprint.Parts)
			{
				var def = PartCatalog.Resolve(part);
				if (def == null || fits != null && !fits(def))
				{
					canvas.Dimmed.Add(part.InstanceId);
				}
			}
			canvas.ShowBlueprint(_blueprint);
			modal.Content.AddChild(canvas);
			var status = UiKit.BodyLabel(" ", 11, AppTheme.TextSecondary);
			modal.Content.AddChild(status);
			// The modal stays open on a part that does not fit, so the user can tap another, and
			// when RoleForPart reports the role cap.
			canvas.PartTapped += new RolePartPickerContext { Studio = this, fits = fits, status = status, modal = modal, picked = picked }.SelectPart;
			modal.AddAction(Loc.T("CANCEL"), modal.Close, false);
		}

		/// <summary>
		/// Reuses a role bound to exactly this one part, so picking it again does not add a
		/// duplicate. Otherwise it adds a new role under a fresh name, up to 256 roles. Undo is
		/// pushed on both success paths, while hitting the cap shows an error and returns null
		/// without it.
		/// </summary>
		private string? RoleForPart(GridPart part, PartDef def)
		{
			foreach (var existing in _roles)
			{
				if (existing.PartInstanceIds.Count == 1 && existing.PartInstanceIds[0] == part.InstanceId)
				{
					PushUndo();
					return existing.Name;
				}
			}
			if (_roles.Count >= 256)
			{
				ShowError(Loc.F("A program can have at most {0} part roles.", 256));
				return null;
			}
			PushUndo();
			var name = NewRoleName(def);
			_roles.Add(new RoleBinding(name, new[] { part.InstanceId }, part.CatalogId));
			return name;
		}

		/// <summary>
		/// Builds the test for which parts may be passed into a parameter, using the commands the
		/// operation's body needs from it. With no operation, or no needs found, any operable part
		/// fits.
		/// </summary>
		private Func<PartDef,bool>? ParameterFits(DraftOperation? operation, string? parameter)
		{
			// Part commands addressed to the parameter's role and fuel transfers from it are found
			// by the fit context; blocks that take the parameter as a Part argument are added below.
			var fit = new OperationFitContext { parameter = parameter, needed = new List<ActionKind>() };
			var needed = fit.needed;
			// Walks blocks depth first, each block before its Body and then its ElseBody, so
			// blocks nested in branches are checked too.
			IEnumerable<DraftBlock> Every(List<DraftBlock> blocks)
			{
				foreach (var block in blocks)
				{
					yield return block;
					foreach (var nested in Every(block.Body).Concat(Every(block.ElseBody)))
					{
						yield return nested;
					}
				}
			}
			void Collect(List<DraftBlock> blocks)
			{
				foreach (var block in Every(blocks))
				{
					for (var index = 0; index < block.Arguments.Count; index++)
					{
						var value = block.Arguments[index];
						// Only slots whose expected type is Part count. A same-named reference in
						// a number slot, for example, adds no need.
						if (value is { Kind: ProgramExpressionKind.PartReference } named && named.Name == parameter
							&& SlotExpectedType(new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, index), block)?.Kind == ProgramValueKind.Part)
						{
							needed.Add(block.Action);
						}
					}
				}
			}
			if (operation != null)
			{
				fit.Visit(operation.Blocks);
				Collect(operation.Blocks);
			}
			return needed.Count == 0 ? OperablePart : fit.FitsDefinition;
		}

		/// <summary>
		/// Tries stem_1, stem_2 and so on, and returns the first name that is neither a role nor an
		/// operation parameter. If tank_1 is taken, it returns tank_2.
		/// </summary>
		private string NewRoleName(PartDef def)
		{
			var stem = RoleStem(def);
			var number = 1;
			while (true)
			{
				var candidate = $"{stem}_{number}";
				if (RoleIndex(candidate) < 0 && !OperationParameterNamed(candidate))
				{
					return candidate;
				}
				number++;
			}
		}
	}
}
