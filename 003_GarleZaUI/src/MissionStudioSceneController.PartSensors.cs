using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    internal static string RoleStem(PartDef def)
    {
        // Checked before the category, so a piston reads "piston" whatever category it has.
        if (def.Piston is not null)
            return "piston";
        return def.Category switch
        {
            PartCategory.Joint => "joint",
            PartCategory.Propulsion => "engine",
            PartCategory.Wheel => "wheel",
            PartCategory.Grabber => "grabber",
            PartCategory.Recovery => "chute",
            PartCategory.Docking => "port",
            PartCategory.Fairing => "fairing",
            PartCategory.Power => "battery",
            PartCategory.Command => "core",
            _ => def.Drill is not null ? "drill" :
                def.Laser is not null ? "laser" :
                def.Winch is not null ? "winch" :
                def.Deploy is { HasMotion: true } ? "mover" :
                def.ActsAsSeparator ? "separator" : "part"
        };
    }

    private bool OperationParameterNamed(string name)
    {
        // True if any operation has a parameter with this name, whichever operation it belongs to.
        foreach (var op in _operations)
        foreach (var param in op.Parameters)
            if (param.Name == name)
                return true;
        return false;
    }

    private static bool Contains(IReadOnlyList<ActionKind> list, ActionKind kind)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == kind)
                return true;
        return false;
    }

    // null when the block is complete; a beginner sentence saying what to fix
    // otherwise (empty part sockets, commands the chosen part can't do — parts
    // can change after a block was filled in). Restarting the program takes no
    // part at all.
    private string PartCommandProblem(DraftBlock block)
    {
        if (block.Kind == ProgramBlockKind.CallOperation)
        {
            // Only call blocks whose operation still exists are checked. Positions past the
            // shorter of the parameter and argument lists are not checked.
            var called = _operations.Find(o => o.Name == block.Name);
            if (called is not null)
                for (int i = 0; i < called.Parameters.Count && i < block.Arguments.Count; i++)
                {
                    if (called.Parameters[i].Type.Kind == ProgramValueKind.Part
                        && string.IsNullOrEmpty(block.Arguments[i].Name))
                        return Loc.F("Pick the part for {0} in the “Call {1}” block.",
                            called.Parameters[i].Label, called.Name);
                }
        }
#if GARLEZA_OTHER_VERSION // no action or block kind of this version restarts a program (RestartProgram, StartProgram)
        // A restart skips the part checks. This runs after
        // the call-argument check and before the transfer and part checks.
        if (block.Action == ActionKind.RestartProgram)
            return null;
#endif
        if (IsFuelTransferBlock(block) && FuelTransferDestination(block) is null)
            return Loc.T("Pick the destination tank or battery for the transfer.");
        if (!IsPartCommandBlock(block))
            return null;
        // Lowercased to sit inside the sentences below.
        var command = PartCommandLabel(block.Action).ToLowerInvariant();
        if (string.IsNullOrEmpty(block.Role))
            return Loc.F("Pick the part for the “{0}” block: tap PICK ON ROCKET in its settings.", command);
        // A part parameter has no fixed part until the call runs, so there is nothing to check it
        // against.
        if (IsPartParameter(block.Role, block))
            return null;
        var entry = RolePart(block.Role);
        // A role that resolves to no current part reports nothing here. The part itself is passed
        // only when it has an instance id, so Supports can judge that placed part; otherwise it
        // judges by the definition alone.
        if (entry.HasValue &&
            !ProgramPartCommands.Supports(entry.Value.Def, block.Action,
                entry.Value.Part.InstanceId.Length > 0 ? entry.Value.Part : null))
            return Loc.F("{0} ({1}) cannot {2}. Pick another command or part.",
                entry.Value.Def.Name, block.Role, command);
        return null;
    }

    // Fills each empty Part argument of a call block with the first part in scope.
    private void FillPartArguments(DraftBlock block)
    {
        var called = _operations.Find(o => o.Name == block.Name);
        if (called is null)
            return;
        // With no part in scope, or no matching operation, the arguments stay unchanged.
        var scope = PartScope(block);
        if (scope.Count == 0)
            return;
        // A new array is built and assigned, rather than changing the old one in place.
        var arguments = new ProgramExpression[block.Arguments.Count];
        for (int i = 0; i < arguments.Length; i++)
        {
            // Only empty Part arguments are filled, keeping their argument id; arguments beyond
            // the parameter list are copied as they are.
            arguments[i] = i < called.Parameters.Count
                && called.Parameters[i].Type.Kind == ProgramValueKind.Part
                && string.IsNullOrEmpty(block.Arguments[i].Name)
                    ? ProgramExpression.PartRef(block.Arguments[i].Id, scope[0].Item1)
                    : block.Arguments[i];
        }
        block.Arguments = arguments;
    }

    // Library entries for part commands; the joint, piston and transfer entries
    // appear only when some part supports them.
    private LibraryEntry[] PartEntries()
    {
        // True only when the blueprint has no parts. Every entry captures it, together with the
        // "Needs a part on this rocket" text, and every entry is then listed.
        var catalog = new PartCommandCatalog { Studio = this, any = _blueprint.Parts.Count == 0 };
        var entries = new List<LibraryEntry>();
        // Both joint entries depend on joint-angle support alone, including the hinge range entry.
        if (catalog.HasFittingPart(def => ProgramPartCommands.Supports(def, ActionKind.MoveJoint)))
        {
            entries.Add(catalog.Command(Loc.T("Move joint"), ActionKind.MoveJoint));
            entries.Add(catalog.Command(Loc.T("Hinge range and speed"), ActionKind.SetHingeCwLimit));
        }
        if (catalog.HasFittingPart(def => ProgramPartCommands.Supports(def, ActionKind.SetPistonLength)))
            entries.Add(catalog.Command(Loc.T("Piston"), ActionKind.SetPistonLength));
        if (catalog.HasFittingPart(def => ProgramPartCommands.Supports(def, ActionKind.StartFuelTransfer)))
            entries.Add(catalog.Command(Loc.T("Transfer fuel or charge"), ActionKind.StartFuelTransfer));
        // Always offered; it starts as an engine command and can switch when a part is picked.
        entries.Add(catalog.Command(Loc.T("Part command"), ActionKind.EnableEngine));
        return entries.ToArray();
    }

    // Asks which part on the rocket a new part-command block works on, switching
    // to a command that part supports when needed.
    private void PickPartForNewBlock(DraftBlock block)
    {
        var action = block.Action;
        // Joint, piston and hinge commands offer only parts that can do that exact command. Other
        // commands offer any part with at least one command, and the command may then switch.
        Func<PartDef, bool> supported = IsJointOrPistonCommand(action) || IsHingeSettingCommand(action)
            ? def => ProgramPartCommands.Supports(def, action)
            : def => ProgramPartCommands.For(def).Count > 0;
        OpenRocketPartPicker(Loc.T("PICK A PART"), supported, role =>
        {
            block.Role = role;
            var commands = CommandsForPart(role, block);
            // If the chosen part lacks the current command, switch to its first supported command.
            // Also take that part's default number and clear the edited value, so a value typed
            // for the old command doesn't carry over.
            if (commands.Count > 0 && !Contains(commands, block.Action))
            {
                block.Action = commands[0];
                block.Number = DefaultCommandNumber(block.Action, role);
                block.ValueDirty = true;
                block.EditedValue = null;
            }
#if GARLEZA_OTHER_VERSION // no part command of this version sets an engine's throttle (SetEngineThrottle)
            else if (block.Action == ActionKind.SetEngineThrottle ||
                IsHingeSettingCommand(block.Action))
#else
            else if (IsHingeSettingCommand(block.Action))
#endif
            {
                // A throttle, hinge range, or hinge speed command gets a
                // starting value from the chosen part.
                if (!HasCompoundValue(block))
                {
                    block.Number = DefaultCommandNumber(block.Action, role);
                    block.ValueDirty = true;
                    block.EditedValue = null;
                }
            }
            // Recomputed after a possible command switch, since the new command may not support
            // waiting.
            block.WaitForCompletion = ProgramActionTypes.CanWaitForCompletion(block.Action);
            // Rebuild last so the rows show the new role, command and value together.
            RebuildAll();
        });
    }

    /// <summary>
    /// Sensors without a label show their enum name.
    /// </summary>
    private static string PartSensorLabel(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.EngineHasFuel => Loc.T("Engine has fuel"),
        ProgramSensorKind.EngineFiring => Loc.T("Engine firing"),
        ProgramSensorKind.EngineEnabled => Loc.T("Engine enabled"),
        ProgramSensorKind.SolidBurning => Loc.T("Solid still burning"),
        ProgramSensorKind.EngineThrustLevel => Loc.T("Engine thrust level"),
        ProgramSensorKind.PartFuelFraction => Loc.T("Fuel left in pool"),
        ProgramSensorKind.ParachuteStowed => Loc.T("Parachute stowed"),
        ProgramSensorKind.ParachuteReefed => Loc.T("Parachute reefed"),
        ProgramSensorKind.ParachuteFull => Loc.T("Parachute fully deployed"),
        ProgramSensorKind.ParachuteCut => Loc.T("Parachute cut"),
        ProgramSensorKind.PartTemperatureFraction => Loc.T("Part temperature / limit"),
        ProgramSensorKind.LightsOn => Loc.T("Lights on"),
        ProgramSensorKind.DrillOn => Loc.T("Drill on"),
        ProgramSensorKind.LaserOn => Loc.T("Laser on"),
        ProgramSensorKind.WheelEnabled => Loc.T("Wheel enabled"),
        ProgramSensorKind.ControlSurfaceEnabled => Loc.T("Control surface enabled"),
        ProgramSensorKind.BatteryConnected => Loc.T("Battery connected"),
        ProgramSensorKind.JointAngle => Loc.T("Joint angle"),
        ProgramSensorKind.PistonLength => Loc.T("Piston length"),
        ProgramSensorKind.PartMoving => Loc.T("Part still moving"),
        ProgramSensorKind.PartTouchingGround => Loc.T("Touching ground"),
        ProgramSensorKind.GrabberHolding => Loc.T("Grabber holding"),
        ProgramSensorKind.DeployProgress => Loc.T("Deploy progress"),
        ProgramSensorKind.PartOnCraft => Loc.T("Part still on craft"),
        ProgramSensorKind.CrossfeedOpen => Loc.T("Crossfeed open"),
        ProgramSensorKind.HingeTurnsTo => Loc.T("Hinge turns to"),
        ProgramSensorKind.HingeCwLimit => Loc.T("Hinge clockwise limit"),
        ProgramSensorKind.HingeCcwLimit => Loc.T("Hinge counterclockwise limit"),
        ProgramSensorKind.HingeTurnSpeed => Loc.T("Hinge turn speed"),
        ProgramSensorKind.HingeReturnSpeed => Loc.T("Hinge return speed"),
        ProgramSensorKind.GimbalCenter => Loc.T("Gimbal center"),
        ProgramSensorKind.GimbalAngle => Loc.T("Gimbal angle"),
        ProgramSensorKind.PortDocked => Loc.T("Port docked"),
        ProgramSensorKind.WinchRopeLength => Loc.T("Winch rope length"),
        ProgramSensorKind.WinchAttached => Loc.T("Winch rope attached"),
        ProgramSensorKind.CabinCrew => Loc.T("Crew in cabin"),
        ProgramSensorKind.BatteryCharge => Loc.T("Battery charge"),
        _ => sensor.ToString()
    };

    /// <summary>
    /// A null definition stands for a part parameter, which accepts every part sensor.
    /// </summary>
    private static bool SensorFitsPart(ProgramSensorKind sensor, PartDef def) =>
        def is null || ProgramPartSensors.Supports(sensor, def);

    // Adds a condition source for every part sensor each part in scope supports.
    // Part parameters have no fixed part, so all part sensors are offered.
    private void AddPartSensorSources(List<ConditionSource> sources, object owner, bool grouped = false)
    {
        foreach (var (role, isParameter) in PartScope(owner))
        {
            // A null definition means every part sensor fits (see SensorFitsPart).
            var def = isParameter ? null : RolePart(role)?.Def;
            // Fresh per part: when grouped, each family appears once for every part, not once
            // overall.
            var shown = new HashSet<string>();
            foreach (ProgramSensorKind sensor in Enum.GetValues<ProgramSensorKind>())
            {
                if (!ProgramSensorTypes.IsPartSensor(sensor) || !SensorFitsPart(sensor, def))
                    continue;
                // grouped: the sensors that read the same thing on a part — every
                // "engine status" yes/no — arrive as one chosen quality, the
                // picker asking which specific reading (has fuel, stopped, ...).
                var family = grouped ? PartSensorFamilyLabel(sensor) : null;
                // Ungrouped sensors have a null family and are always added, one source per
                // sensor.
                if (family is not null && !shown.Add(family))
                    continue;
                sources.Add(new ConditionSource(
                    family is null
                        ? Loc.F("Part · {0} of {1}", PartSensorLabel(sensor), role)
                        : Loc.F("Part · {0} · {1}", family, role),
                    ProgramExpressionKind.Sensor, ProgramSensorTypes.TypeOf(sensor), role, sensor));
            }
        }
    }

    // Builds the row for a part command: the command, its part socket and any
    // value or destination socket.
    private void BuildPartCommandStatement(HBoxContainer row, DraftBlock block,
        Action select, Action selectForInlineEdit)
    {
        var command = PartCommandLabel(block.Action).ToLowerInvariant();
        AddProgramWords(row, command);
#if GARLEZA_OTHER_VERSION // no action of this version restarts a program (RestartProgram)
        // Restart has no part socket, value or wait suffix.
        if (block.Action == ActionKind.RestartProgram)
            return;
#endif
        AddProgramSocket(row, block.Role ?? Loc.T("pick a part"), block, select);
        if (block.Action == ActionKind.MoveJoint)
        {
            AddProgramWords(row, Loc.T("to"));
            AddExpressionValueSocket(row, block,
                ProgramType.Number(ProgramUnit.Radians), selectForInlineEdit);
        }
        if (block.Action == ActionKind.SetGimbalCentre)
        {
            AddProgramWords(row, Loc.T("to"));
            AddExpressionValueSocket(row, block,
                ProgramType.Number(ProgramUnit.Radians), selectForInlineEdit);
        }
        if (IsHingeSettingCommand(block.Action))
        {
            AddProgramWords(row, Loc.T("to"));
            AddExpressionValueSocket(row, block,
                ProgramType.Number(IsHingeSpeedCommand(block.Action)
                    ? ProgramUnit.RadiansPerSecond : ProgramUnit.Radians), selectForInlineEdit);
        }
#if GARLEZA_OTHER_VERSION // no part command of this version sets an engine's throttle (SetEngineThrottle)
        if (block.Action == ActionKind.SetEngineThrottle)
        {
            AddProgramWords(row, Loc.T("to"));
            AddExpressionValueSocket(row, block,
                ProgramType.Number(ProgramUnit.Ratio), selectForInlineEdit,
                allowTextEntry: true, blocksOnly: false);
        }
#endif
        if (block.Action == ActionKind.StartFuelTransfer)
        {
            AddProgramWords(row, Loc.T("to"));
            var destination = FuelTransferDestination(block);
            AddProgramSocket(row,
                destination is null ? Loc.T("pick a part") : ExpressionSummary(destination, true),
                block, select);
        }
        // Added last so "and wait" follows any value or destination socket.
        if (block.WaitForCompletion)
            AddProgramWords(row, Loc.T("and wait"));
    }

    // The first part sensor within an expression (a condition can hold several,
    // e.g. "battery connected" and "battery charge > half"), or null.
    private static ProgramExpression FirstPartSensor(ProgramExpression expression)
    {
        // Searches depth-first, left operand first. A sensor node that isn't a part sensor still
        // has its operands searched.
        if (expression.Kind == ProgramExpressionKind.Sensor
            && ProgramSensorTypes.IsPartSensor(expression.Sensor))
            return expression;
        foreach (var operand in expression.Operands)
        {
            var found = FirstPartSensor(operand);
            if (found is not null)
                return found;
        }
        return null;
    }

    // Status sensors a player treats as one reading with yes/no qualities:
    // every "engine has fuel / is firing / is enabled / still burning" reads as
    // the engine's single status.
    private static ProgramSensorKind[] PartSensorFamily(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.EngineHasFuel or ProgramSensorKind.EngineFiring
            or ProgramSensorKind.EngineEnabled or ProgramSensorKind.SolidBurning =>
            [ProgramSensorKind.EngineHasFuel, ProgramSensorKind.EngineFiring,
             ProgramSensorKind.EngineEnabled, ProgramSensorKind.SolidBurning],
        ProgramSensorKind.ParachuteStowed or ProgramSensorKind.ParachuteReefed
            or ProgramSensorKind.ParachuteFull or ProgramSensorKind.ParachuteCut =>
            [ProgramSensorKind.ParachuteStowed, ProgramSensorKind.ParachuteReefed,
             ProgramSensorKind.ParachuteFull, ProgramSensorKind.ParachuteCut],
        ProgramSensorKind.LightsOn or ProgramSensorKind.DrillOn
            or ProgramSensorKind.LaserOn or ProgramSensorKind.WheelEnabled
            or ProgramSensorKind.ControlSurfaceEnabled or ProgramSensorKind.BatteryConnected =>
            [ProgramSensorKind.LightsOn, ProgramSensorKind.DrillOn,
             ProgramSensorKind.LaserOn, ProgramSensorKind.WheelEnabled,
             ProgramSensorKind.ControlSurfaceEnabled, ProgramSensorKind.BatteryConnected],
        _ => null
    };

    // The family's theme, for a grouped sensor dropdown: engine status,
    // parachute is, part is on. Other status sensors keep a single entry.
    private static string PartSensorFamilyLabel(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.EngineHasFuel or ProgramSensorKind.EngineFiring
            or ProgramSensorKind.EngineEnabled or ProgramSensorKind.SolidBurning =>
            Loc.T("Engine status"),
        ProgramSensorKind.ParachuteStowed or ProgramSensorKind.ParachuteReefed
            or ProgramSensorKind.ParachuteFull or ProgramSensorKind.ParachuteCut =>
            Loc.T("Parachute is"),
        ProgramSensorKind.LightsOn or ProgramSensorKind.DrillOn
            or ProgramSensorKind.LaserOn or ProgramSensorKind.WheelEnabled
            or ProgramSensorKind.ControlSurfaceEnabled or ProgramSensorKind.BatteryConnected =>
            Loc.T("Part is on"),
        _ => null
    };

    // Short reading names for a family's options; single-quality sensors keep
    // their full label.
    private static string PartSensorChoiceLabel(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.EngineHasFuel => Loc.T("Has fuel"),
        ProgramSensorKind.EngineFiring => Loc.T("Firing"),
        ProgramSensorKind.EngineEnabled => Loc.T("Enabled"),
        ProgramSensorKind.SolidBurning => Loc.T("Solid still burning"),
        ProgramSensorKind.ParachuteStowed => Loc.T("Stowed"),
        ProgramSensorKind.ParachuteReefed => Loc.T("Reefed"),
        ProgramSensorKind.ParachuteFull => Loc.T("Full"),
        ProgramSensorKind.ParachuteCut => Loc.T("Cut"),
        ProgramSensorKind.LightsOn => Loc.T("Lights"),
        ProgramSensorKind.DrillOn => Loc.T("Drill"),
        ProgramSensorKind.LaserOn => Loc.T("Laser"),
        ProgramSensorKind.WheelEnabled => Loc.T("Wheel"),
        ProgramSensorKind.ControlSurfaceEnabled => Loc.T("Control surface"),
        ProgramSensorKind.BatteryConnected => Loc.T("Battery connected"),
        _ => PartSensorLabel(sensor)
    };

    private List<ProgramSensorKind> PartSensorChoices(ProgramSensorKind sensor,
        string role, object owner)
    {
        var def = IsPartParameter(role, owner)
            ? null
            : RolePart(role)?.Def;
        var choices = new List<ProgramSensorKind>();
        // The sensor already chosen is always kept, even if this part doesn't support it, so an
        // existing block never loses its own reading. A sensor with no family gives a one-item
        // list.
        foreach (ProgramSensorKind member in PartSensorFamily(sensor)
            ?? [sensor])
            if (member == sensor || SensorFitsPart(member, def))
                choices.Add(member);
        return choices;
    }

    // A template also matches when the filter names any reading in its part
    // sensor's family ("has fuel" finds the engine status template).
    private bool ExpressionTemplateMatches(
        (string Label, Func<ProgramExpression> Build) template, string filter)
    {
        // An empty filter matches every template.
        if (filter.Length == 0 ||
            template.Label.Contains(filter, StringComparison.OrdinalIgnoreCase))
            return true;
        // The template is built only when the label doesn't match, to find its sensor and role.
        var expression = template.Build();
        if (expression.Kind != ProgramExpressionKind.Sensor
            || PartSensorFamily(expression.Sensor) is null)
            return false;
        // Matches the full sensor labels of the readings this part offers, not the short choice
        // labels.
        foreach (var choice in PartSensorChoices(expression.Sensor, expression.Name, _editingOperation?.Canvas))
            if (PartSensorLabel(choice).Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
