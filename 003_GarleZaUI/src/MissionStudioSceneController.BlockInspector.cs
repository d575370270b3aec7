/*
 * Builds the inspector panel for one selected draft block. It adds a header with a summary, then a
 * validation message if this block is the one that failed. A switch on the block kind then adds
 * that kind's pickers, number fields, text edits and hints. Last come the actions every block
 * gets: add inside, clipboard, turn off or back on, save as operation, and delete. Widgets are
 * appended to the target container in call order, so the order of the code is the order on screen.
 * Edit callbacks are bound through three scope objects created before the switch. Some cases store
 * values on those scopes so their handlers can read them later.
 */
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Fills target, which the caller supplies, with every control for block. The Action case can
    /// change block.Number while the panel is being built.
    /// </summary>
    private void BuildBlockInspector(VBoxContainer target, DraftBlock block)
    {
        Label blockSummary = AddInspectorHeader(target, InspectorKindTitle(block));
        blockSummary.Name = "BlockSummary";
        SetInspectorSummary(blockSummary, block);
        // The error text appears only when a validation message exists and its recorded block id
        // matches this block's id exactly (ordinal comparison). Other blocks show no error even
        // while validation is failing.
        if (_validationMessage != null && string.Equals(block.Id, _errorBlockId, StringComparison.Ordinal))
        {
            Label problem = UiKit.BodyLabel(_validationMessage, 11, AppTheme.Red);
            problem.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            target.AddChild(problem);
        }
        // Declared before the switch. Only the Action case assigns it, from
        // ProgramActionTypes.ValueType, and it has no value when the action takes no number.
        ProgramType? valueSlot;
        // The handlers below live on these scopes: the block's shared actions, the per-kind
        // editors, and the values that the action, variable and log cases hand to their handlers.
        BlockInspectorScope blockScope = new BlockInspectorScope { owner = this, block = block, target = target };
        BlockInspectorEditors editors = new BlockInspectorEditors { block = block, Studio = this, target = target };
        // The cases below fill fields on actionScope (vesselCommands, settable, variableType,
        // templateHint). Each field must be set before the user can trigger the handler that reads
        // it.
        ActionInspectorScope actionScope = new ActionInspectorScope { blockScope = blockScope };
        switch (block.Kind)
        {
            case ProgramBlockKind.CallOperation:
                BuildOperationCallInspector(target, block);
                break;
            case ProgramBlockKind.Action:
                // Target commands are checked first, then part commands. Each gets its own
                // inspector and leaves the case early, so none of the generic action controls
                // below are added for them.
                if (IsTargetCommand(block.Action))
                {
                    BuildTargetInspector(target, block);
                    break;
                }
                if (IsPartCommandBlock(block))
                {
                    BuildPartCommandInspector(target, block);
                    break;
                }
                List<ActionKind> vesselCommands = VesselCommands(block.Action);
                actionScope.vesselCommands = vesselCommands;
                // The caption is COMMAND unless the action belongs to a flight action group; then
                // it is that group's label in upper case. If the current action is not in the
                // list, IndexOf returns -1 and Math.Max turns it into 0, so the picker shows the
                // first command.
                target.AddChild(Picker(FlightActionGroup(block.Action) == null ? Loc.T("COMMAND") : FlightGroupLabel(block.Action).ToUpperInvariant(), VesselCommandNames(vesselCommands, FlightActionGroup(block.Action) != null), Math.Max(0, vesselCommands.IndexOf(block.Action)), actionScope.OnFlightActionSelected, VesselCommandHelps(vesselCommands)));
                if (!ProgramActionTypes.IsLatchedAxis(block.Action) && block.Action != ActionKind.SetSasMode) target.AddChild(InspectorHint(BlockDescription(ProgramBlockKind.Action, block.Action)));
                valueSlot = ProgramActionTypes.ValueType(block.Action);
                // Normalizes the stored number in place. Degree actions keep their value. Latched
                // axes are clamped to -1..1, so 3 becomes 1 and -0.4 stays. Everything else goes
                // through ClampLiteral for the action's value type.
                if (valueSlot.HasValue) block.Number = IsDegreeAction(block.Action) ? block.Number : ProgramActionTypes.IsLatchedAxis(block.Action) ? Math.Clamp(block.Number, -1, 1) : ProgramTypeConstraints.ClampLiteral(valueSlot.Value, block.Number);
                bool latchedAxis = ProgramActionTypes.IsLatchedAxis(block.Action);
                // The number field is left out when the block already holds a compound value. The
                // bounds depend on the action: warp runs from -4 to
                // TimeWarp.DefaultLastLevelIndex, StageRow from 1, ascent altitude from 0 to 1e12,
                // latched axes from -1 to 1, and all other actions from -1e12 to 1e12. The arrow
                // step is 1 for StageRow and warp.
                if (valueSlot.HasValue && !HasCompoundValue(block)) AddNumberField(target, block.Action == ActionKind.SetThrottle ? Loc.T("THROTTLE (0–1 · 1 = 100%)") : block.Action == ActionKind.HoldPitch ? Loc.T("PITCH (DEG · 0 UP · + RIGHT)") : block.Action == ActionKind.HoldPitchFromPrograde ? Loc.T("PROGRADE OFFSET (DEG · + CLOCKWISE)") : block.Action == ActionKind.StageRow ? Loc.T("STAGING ROW (1 = FIRST)") : block.Action == ActionKind.SetRotation ? Loc.T("ROTATION (-1 LEFT · 0 RELEASE · 1 RIGHT)") : block.Action == ActionKind.SetRcsYaw ? Loc.T("RCS ROTATE (-1 LEFT · 0 RELEASE · 1 RIGHT)") : block.Action == ActionKind.SetWheelDrive ? Loc.T("DRIVE (-1 REVERSE · 0 RELEASE · 1 FORWARD)") : block.Action == ActionKind.SetRcsForward ? Loc.T("RCS FORWARD (-1 BACK · 0 RELEASE · 1 FORWARD)") : block.Action == ActionKind.SetRcsRight ? Loc.T("RCS RIGHT (-1 LEFT · 0 RELEASE · 1 RIGHT)") : block.Action == ActionKind.SetSasAscentAltitude ? Loc.T("ASCENT ALTITUDE (M · 0 = AUTO)") : Loc.T("WARP LEVEL (-4 PAUSE · 0 = 1× · 3 = 10×)"), block.Number, editors.Angle, block.Action == ActionKind.SetWarpIndex ? -4 : block.Action == ActionKind.StageRow ? 1 : block.Action == ActionKind.SetSasAscentAltitude ? 0 : latchedAxis ? -1 : -1e12, block.Action == ActionKind.SetWarpIndex ? TimeWarp.DefaultLastLevelIndex : block.Action == ActionKind.SetSasAscentAltitude ? 1e12 : latchedAxis ? 1 : 1e12, "", block.Action is ActionKind.StageRow or ActionKind.SetWarpIndex ? 1 : DefaultArrowStep, valueSlot.Value);
                if (latchedAxis) target.AddChild(UiKit.BodyLabel(PartCommandDescription(block.Action), 11, AppTheme.TextSecondary));
                // The expression socket is added for every value-taking action, even when the
                // number field above was left out.
                if (valueSlot.HasValue) AddExpressionSocket(target, block, valueSlot.Value);
                if (block.Action == ActionKind.SetSasMode)
                {
                    // The hint label is created before the picker and handed to the SAS scope, so
                    // the selection handler can rewrite its text. It is then added to the panel
                    // after the picker.
                    Label sasHint = InspectorHint(ProgramHelp.SasMode(block.SasMode));
                    // The selected index comes from Array.IndexOf over ProgramSasModes(). A mode
                    // missing from that array gives -1.
                    target.AddChild(Picker(Loc.T("SAS MODE"), SasModeNames(), Array.IndexOf(ProgramSasModes(), block.SasMode), new SasInspectorScope { sasHint = sasHint, actionScope = actionScope }.OnSasModeSelected, SasModeHelps()));
                    target.AddChild(sasHint);
                    AddSasSettings(target, block);
                }
                if (block.Action == ActionKind.PlaySound)
                {
                    Label soundHint = UiKit.BodyLabel(ProgramSounds.Description(block.Sound), 11, AppTheme.TextSecondary);
                    // The sound enum value is used directly as the picker index, so SoundNames()
                    // must list sounds in enum order.
                    target.AddChild(Picker(Loc.T("SOUND"), SoundNames(), (int)block.Sound, new SoundInspectorScope { soundHint = soundHint, actionScope = actionScope }.OnSoundSelected, SoundHelps()));
                    target.AddChild(soundHint);
                    Button preview = InspectorActionButton(Loc.T("PREVIEW SOUND"), editors.PlaySound, LucideIcons.Play);
                    // The button's normal press sound is muted, so clicking it does not play over
                    // the previewed sound.
                    UiAudio.MutePressSound(preview);
                    target.AddChild(preview);
                }
                if (block.Action == ActionKind.SetNavTarget)
                {
                    AddBodyPicker(target, Loc.T("TARGET BODY"), block.BodyId, Loc.T("No target (clears the target)"), editors.Bus);
                }
                if (block.Action == ActionKind.SetTargetVessel)
                {
                    AddTargetVesselInspector(target, block);
                }
                // Handoff actions get a required role picker. Parachute commands get an optional
                // role picker where no role means all parachutes. The two branches are exclusive.
                if (block.Action is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff)
                {
                    AddRequiredRolePicker(target, block);
                    if (block.Action == ActionKind.ArmProgramHandoff) target.AddChild(UiKit.BodyLabel(Loc.T("When this role leaves during staging, that rocket starts at ON PROGRAM HANDOFF. ON LAUNCH does not repeat."), 11, AppTheme.TextSecondary));
                }
                else if (IsParachuteCommand(block.Action))
                {
                    AddOptionalRolePicker(target, Loc.T("PART ROLE"), block.Role, editors.Role, Loc.T("All parachutes"));
                }
                break;
            case ProgramBlockKind.WaitSeconds:
                // A negative stored number is shown as 0 but not written back. Entries are limited
                // to 0..1e12 seconds.
                if (!HasCompoundValue(block)) AddNumberField(target, Loc.T("SECONDS"), Math.Max(0, block.Number), editors.Duration, 0, 1e12, " s", DefaultArrowStep);
                AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Seconds));
                break;
            case ProgramBlockKind.If:
            case ProgramBlockKind.While:
            // All four condition-driven kinds share the condition editor. Only If also gets the
            // else-branch toggle.
            case ProgramBlockKind.WaitUntil:
            case ProgramBlockKind.Verbose:
                AddConditionInspector(target, block);
                if (block.Kind == ProgramBlockKind.If) AddElseBranchToggle(target, block);
                break;
            case ProgramBlockKind.Repeat:
                // Repeat counts are limited to whole steps from 1 to 512.
                if (!HasCompoundValue(block)) AddNumberField(target, Loc.T("TIMES"), block.Number, editors.Timeout, 1, 512, "", 1);
                AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Scalar));
                AddStoreTargetPicker(target, block, ProgramType.Number(ProgramUnit.Scalar), Loc.T("COUNT IN"), Loc.T("No counter"), Loc.T("Writes 1 on the first pass of the loop and adds 1 on every pass after it, so the blocks inside can tell which pass they are on."));
                break;
            case ProgramBlockKind.Guidance:
                target.AddChild(Picker(Loc.T("GUIDANCE"), GuidanceKindNames(), (int)block.GuidanceKind, editors.GuidanceTask, GuidanceHelps()));
                target.AddChild(InspectorHint(GuidanceDescription(block.GuidanceKind)));
                // The stored anchor is used as the index into a two-entry list, with 0 for
                // apoapsis and 1 for periapsis. The same index-equals-enum-value rule holds for
                // the six burn choices on the next line.
                if (block.GuidanceKind == GuidanceTaskKind.Circularize) target.AddChild(Picker(Loc.T("CIRCULARIZE AT"), [Loc.T("Apoapsis"), Loc.T("Periapsis")], (int)block.GuidanceAt, editors.GuidanceAnchor, [Loc.T("Coasts to apoapsis, then burns until the orbit is round at that height."), Loc.T("Coasts to periapsis, then burns until the orbit is round at that height.")]));
                if (block.GuidanceKind == GuidanceTaskKind.ExecuteBurn) target.AddChild(Picker(Loc.T("BURN"), new[] { Loc.T("Apoapsis to"), Loc.T("Periapsis to"), Loc.T("Prograde delta-v"), Loc.T("Retrograde delta-v"), Loc.T("Radial in delta-v"), Loc.T("Radial out delta-v") }, (int)block.GuidanceBurn, editors.GuidanceBurn, new[] { Loc.T("Raises or lowers the apoapsis to the target altitude above sea level, burning at periapsis."), Loc.T("Raises or lowers the periapsis to the target altitude above sea level, burning at apoapsis."), Loc.T("Burns the set delta-v along the direction of travel, starting at once."), Loc.T("Burns the set delta-v against the direction of travel, starting at once."), Loc.T("Burns the set delta-v toward the center of the body, starting at once."), Loc.T("Burns the set delta-v straight away from the body, starting at once.") }));
                // The fixed delta-v check comes first, so a block that passes both checks gets the
                // delta-v field (expression slot 1), not the altitude field (slot 0).
                if (IsFixedDeltaVBurn(block)) AddGuidanceExpressionField(target, block, 1, Loc.T("DELTA-V (M/S)"));
                else if (UsesGuidanceAltitude(block)) AddGuidanceExpressionField(target, block, 0, Loc.T("TARGET ALTITUDE (M)"));
                if (block.GuidanceKind == GuidanceTaskKind.AscentProfile) AddAscentOptions(target, block);
                if (block.GuidanceKind == GuidanceTaskKind.PoweredLanding) AddLandingOptions(target, block);
                if (block.GuidanceKind == GuidanceTaskKind.AutoVoyage) AddVoyageDestinationPicker(target, block);
                // The time limit, the exit condition, the failure-handler hint and the takeover
                // toggle are added for every guidance kind, after the kind-specific options.
                AddGuidanceTimeLimit(target, block);
                AddGuidanceExitCondition(target, block);
                target.AddChild(InspectorHint(Loc.T("If guidance fails, the blocks inside run before this event continues. With no failure handler, only this event stops.")));
                target.AddChild(UiKit.ToggleRow(Loc.T("Take over running guidance"), block.TakeOverGuidance, editors.GuidanceUpdate));
                Label takeoverHint = UiKit.BodyLabel(Loc.T("On: another event's running guidance stops and this one steers at once. Off: this guidance waits for it to finish."), 11, AppTheme.TextSecondary);
                takeoverHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                target.AddChild(takeoverHint);
                break;
            case ProgramBlockKind.SetVariable:
                // The list depends on block.ChangeVariable. Each entry records whether the
                // variable is local, because a local and a program variable can share a name.
                List<(ProgramVariable Variable, bool Local)> settable = SettableVariables(block.ChangeVariable);
                actionScope.settable = settable;
                if (settable.Count == 0)
                {
                    target.AddChild(UiKit.BodyLabel(Loc.T("Add a variable from the program inspector first."), 11, AppTheme.Red));
                }
                else
                {
                    string[] names = new string[settable.Count];
                    int selected = -1;
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = settable[i].Local ? Loc.F("{0} (local)", settable[i].Variable.Name) : settable[i].Variable.Name;
                        // An entry counts as the current one only when both its name and its local
                        // flag match the block. A same-named variable in the other scope is not
                        // selected.
                        if (settable[i].Variable.Name == block.Name && settable[i].Local == block.LocalTarget) selected = i;
                    }
                    // When no entry matches, the stored name is added as a final "(missing)" entry
                    // and selected, so the picker still shows what the block refers to. For
                    // example, with two settable variables and no match, names grows to three and
                    // selected becomes 2.
                    if (selected < 0)
                    {
                        selected = names.Length;
                        Array.Resize(ref names, names.Length + 1);
                        names[^1] = Loc.F("{0} (missing)", block.Name);
                    }
                    // The picker has already recorded the pre-edit state for undo.
                    target.AddChild(Picker(block.ChangeVariable ? Loc.T("NUMBER VARIABLE") : Loc.T("VARIABLE"), names, selected, actionScope.OnVariableSelected));
                }
                // If the variable's type cannot be found, a scalar number is assumed, so the value
                // editor still appears.
                ProgramType variableType = VariableTypeOf(block.Name) ?? ProgramType.Number(ProgramUnit.Scalar);
                actionScope.variableType = variableType;
                // Booleans are edited as a FALSE/TRUE choice. Any nonzero stored number, such as
                // 0.5 or -1, shows as TRUE.
                if (variableType.Kind == ProgramValueKind.Boolean)
                    target.AddChild(UiKit.ChoiceRow(Loc.T("VALUE"), new[] { Loc.T("FALSE"), Loc.T("TRUE") }, block.Number != 0 ? 1 : 0, editors.BooleanPath));
                else if (!HasCompoundValue(block)) AddNumberField(target, Loc.F("{0} ({1})", block.ChangeVariable ? Loc.T("AMOUNT") : Loc.T("VALUE"), ProgramUnitLabel(variableType.Unit)), ToDisplayValue(block.Number, variableType.Unit), actionScope.OnValueChanged, -1e12, 1e12, ProgramUnitSuffix(variableType.Unit), DefaultArrowStep, variableType);
                AddExpressionSocket(target, block, variableType);
                break;
            case ProgramBlockKind.SendMessage:
            case ProgramBlockKind.BroadcastMessage:
            case ProgramBlockKind.SendTargetMessage:
                AddMessageDestinationPicker(target, block);
                target.AddChild(InspectorCaption(Loc.T("MESSAGE NAME")));
                // A null message is shown as "signal". Until the user edits it, only the text box
                // holds that default, not the block.
                target.AddChild(NewEdit(block.Message ?? "signal", editors.Message, true));
                if (!HasCompoundValue(block)) AddNumberField(target, Loc.T("NUMERIC DATA"), block.Number, editors.ManeuverDelay, -1e12, 1e12, "", DefaultArrowStep);
                AddExpressionSocket(target, block, ProgramType.Number(ProgramUnit.Scalar));
                break;
            case ProgramBlockKind.Log:
                target.AddChild(InspectorCaption(Loc.T("TEXT")));
                Label templateHint = InspectorHint(LogTemplateHint(block));
                actionScope.templateHint = templateHint;
                target.AddChild(NewEdit(block.Message ?? "", actionScope.OnMessageChanged, true));
                target.AddChild(templateHint);
                target.AddChild(Picker(Loc.T("TEXT COLOR"), ProgramColorStyle.Labels(), (int)block.Color, editors.LogColor));
                target.AddChild(UiKit.ToggleRow(Loc.T("Also show as a notice on screen"), block.Notice, editors.Notice));
                // The expression shown is the edited one if there is one. Otherwise it is the
                // original, unless the value is marked dirty. A dirty value with no edited
                // expression leaves logValue null, so no value is shown.
                ProgramExpression? logValue = block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue);
                if (logValue != null) target.AddChild(UiKit.BodyLabel(ExpressionSummary(logValue, true), 11, AppTheme.TextSecondary));
                HFlowContainer logRow = InspectorActionRow();
                // The button label switches between adding and editing, and the remove button
                // appears only when a value is present.
                logRow.AddChild(InspectorActionButton(logValue == null ? Loc.T("ADD VALUE TO LOG") : Loc.T("EDIT LOG VALUE"), editors.LogExpression, LucideIcons.Zap));
                if (logValue != null) logRow.AddChild(RemoveValueButton(block));
                target.AddChild(logRow);
                break;
            case ProgramBlockKind.ShowValue:
            case ProgramBlockKind.ShowGauge:
            case ProgramBlockKind.ClearDisplays:
                BuildDisplayInspector(target, block);
                break;
            case ProgramBlockKind.SetButtonColor:
                AddButtonPropertyPicker(target, block);
                AddButtonTargetPicker(target, block);
                target.AddChild(Picker(Loc.T("NEW COLOR"), ProgramColorStyle.OriginalLabels(), (int)block.Color, editors.Log));
                break;
            case ProgramBlockKind.SetButtonText:
                AddButtonPropertyPicker(target, block);
                AddButtonTargetPicker(target, block);
                // The toggle is on only when Message is exactly the empty string. A null message
                // counts as not blank, so the text field is shown for it.
                target.AddChild(UiKit.ToggleRow(Loc.T("Blank label (no text)"), block.Message == "", editors.Prompt));
                if (block.Message != "")
                {
                    target.AddChild(InspectorCaption(Loc.T("NEW TEXT")));
                    target.AddChild(NewEdit(block.Message ?? "", editors.PromptVariable, true));
                    target.AddChild(UiKit.BodyLabel(Loc.T("Leave empty to restore the button’s original label."), 11, AppTheme.TextSecondary));
                }
                break;
            case ProgramBlockKind.AskPlayer:
                BuildAskPlayerInspector(target, block);
                break;
            case ProgramBlockKind.EndSuccess:
            case ProgramBlockKind.EndFailure:
                // Both end kinds edit only their message text.
                target.AddChild(NewEdit(block.Message ?? "", editors.RegionHeading, true));
                break;
            case ProgramBlockKind.Disabled:
                target.AddChild(InspectorCaption(Loc.T("NOTE (OPTIONAL)")));
                target.AddChild(NewEdit(block.Message ?? "", editors.RegionKey, true));
                // This hint belongs to Disabled blocks. Their children stay in the body and do not
                // run until the block is turned back on.
                target.AddChild(InspectorHint(Loc.T("Blocks inside never run. TURN BACK ON puts them back where this block stands.")));
                break;
            case ProgramBlockKind.Comment:
                target.AddChild(InspectorCaption(Loc.T("NOTE")));
                target.AddChild(NewEdit(block.Message ?? "", editors.RegionColor, true));
                target.AddChild(UiKit.BodyLabel(Loc.T("Only shown here in the editor. The program skips it."), 11, AppTheme.TextSecondary));
                break;
            case ProgramBlockKind.StopEvent:
                target.AddChild(UiKit.BodyLabel(Loc.T("Other events keep running. Use End success or End failure to stop the whole program."), 11, AppTheme.TextSecondary));
                break;
            case ProgramBlockKind.BreakLoop:
            case ProgramBlockKind.ContinueLoop:
                target.AddChild(InspectorHint(BlockDescription(block.Kind, ActionKind.SetThrottle)));
                break;
            case ProgramBlockKind.Return:
                BuildReturnInspector(target, block);
                break;
        }
        // Every block kind that can hold children gets an add button. It opens the palette with an
        // insertion slot at block.Body.Count, so the new block is appended after the last child.
        // For guidance, that body is the failure handler, which is why its label differs.
        if (ProgramBlock.HoldsBlocks(block.Kind)) target.AddChild(InspectorAddButton(block.Kind == ProgramBlockKind.Guidance ? Loc.T("ADD FAILURE HANDLER") : Loc.T("ADD INSIDE"), () => OpenBlockPalette(new InsertionSlot(EventOwning(block), block.Body, block.Body.Count))));
        // A section break with no title separates the kind-specific editors from the actions
        // shared by all blocks.
        AddInspectorSection(target, null);
        // Disabled blocks are turned-off blocks, so they offer TURN BACK ON. Other blocks offer
        // TURN OFF, with the count shown when several blocks are selected.
        AddClipboardActions(target, block.Kind == ProgramBlockKind.Disabled ? InspectorActionButton(Loc.T("TURN BACK ON"), blockScope.OnTurnBackOn, LucideIcons.Eye) : InspectorActionButton(_selectedBlockIds.Count > 1 ? Loc.F("TURN OFF {0}", _selectedBlockIds.Count) : Loc.T("TURN OFF"), blockScope.OnTurnOff, LucideIcons.EyeOff));
        HFlowContainer saveRow = InspectorActionRow();
        // Save-as-operation sits in its own row, apart from the clipboard actions and the
        // destructive delete row below.
        saveRow.AddChild(InspectorActionButton(Loc.T("SAVE AS OPERATION"), blockScope.OnAddOperation, LucideIcons.CopyPlus));
        target.AddChild(saveRow);
        HFlowContainer deleteRow = InspectorActionRow();
        // The label counts the whole selection; DeleteBlock removes the whole selection when this
        // block is part of it.
        deleteRow.AddChild(InspectorActionButton(_selectedBlockIds.Count > 1 ? Loc.F("DELETE {0} BLOCKS", _selectedBlockIds.Count) : Loc.T("DELETE BLOCK"), blockScope.OnDelete, LucideIcons.Trash, destructive: true));
        target.AddChild(deleteRow);
    }
}
