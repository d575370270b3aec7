/*
 * Builds the editing controls for button-property blocks, target-setting blocks, display blocks
 * (show value, show gauge, clear displays) and event triggers, and wires up the expression bar.
 * Each picker callback changes the DraftBlock or DraftEvent in place and then asks for a redraw:
 * through RebuildAll and RefreshDetachedInspector, or through the refresh callback it was given. A
 * gauge's maximum lives in block.Arguments[0]. When it is absent, GaugeMax supplies a default
 * constant, and MatchGaugeMaxUnit keeps a constant maximum in the same unit as the number it
 * measures. Event kinds are grouped into families, so one picker chooses the group and a second
 * chooses the state within it.
 */
using System;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Offers a two-option picker that turns a button block into a colour setter (index 0) or a
    /// text setter (index 1). It starts on index 1 only when the block already sets text.
    /// </summary>
    private void AddButtonPropertyPicker(VBoxContainer target, DraftBlock block)
    {
        target.AddChild(Picker(Loc.T("SET BUTTON"), [Loc.T("Color"), Loc.T("Text")], 
            block.Kind == ProgramBlockKind.SetButtonText ? 1 : 0, index =>
        {
            block.Kind = index == 0
                ? ProgramBlockKind.SetButtonColor
                : ProgramBlockKind.SetButtonText;
            // Switching to colour drops the message, so text written in text mode is not carried
            // on a colour block.
            if (index == 0)
            {
                block.Message = null;
            }

            // Redraws the program view first and then the inspector, so both show the block's new
            // kind.
            RebuildAll();
            RefreshDetachedInspector(target);
        },
        [BlockDescription(ProgramBlockKind.SetButtonColor, default),
         BlockDescription(ProgramBlockKind.SetButtonText, default)]));
    }

    private static bool IsTargetCommand(ActionKind action) =>
        action is ActionKind.SetNavTarget or ActionKind.SetTargetVessel;

    /// <summary>
    /// Converts a target block into the picker index used below. SetNavTarget gives 1 (Body). Any
    /// other action counts as a vessel target: 2 (None) when Target is None, otherwise 0 (Rocket).
    /// For example, SetTargetVessel with Target Nearest gives 0.
    /// </summary>
    private static int TargetMode(DraftBlock block)
    {
        if (block.Action == ActionKind.SetNavTarget) return 1;
        return block.Target == ProgramTargetChoice.None ? 2 : 0;
    }

    private void BuildTargetInspector(VBoxContainer target, DraftBlock block)
    {
        int mode = TargetMode(block);
        target.AddChild(Picker(Loc.T("SET TARGET"), [Loc.T("Rocket"), Loc.T("Body"), Loc.T("None")], mode, index =>
        {
            // Both Rocket (0) and None (2) map to SetTargetVessel, so only the Target value tells
            // those two modes apart.
            block.Action = index == 1 ? ActionKind.SetNavTarget : ActionKind.SetTargetVessel;
            // Every mode change clears the role and the wait flag, whichever mode is picked.
            block.Role = null;
            block.WaitForCompletion = false;
            // Leaving None for Rocket sets Target to Nearest. Without that, TargetMode would still
            // return 2 and the picker would fall back to None after the rebuild.
            if (index == 2)
                block.Target = ProgramTargetChoice.None;
            else if (index == 0 && block.Target == ProgramTargetChoice.None)
                block.Target = ProgramTargetChoice.Nearest;
            RebuildAll();
            RefreshDetachedInspector(target);
        }, [
            BlockDescription(ProgramBlockKind.Action, ActionKind.SetTargetVessel),
            BlockDescription(ProgramBlockKind.Action, ActionKind.SetNavTarget),
            TargetChoiceHelp(ProgramTargetChoice.None),
        ]));

        // Uses the mode read before any callback runs; a mode change redraws the inspector through
        // the callback above.
        if (mode == 0)
        {
            AddTargetVesselInspector(target, block);
        }
        else if (mode == 1)
        {
            // The body choice is written straight into BodyId. The empty option is labelled as
            // clearing the target.
            AddBodyPicker(target, Loc.T("TARGET BODY"), block.BodyId, Loc.T("No body (clears target)"),
                value => block.BodyId = value, true);
        }
        else
        {
            target.AddChild(InspectorHint(Loc.T("Clears the navigation target.")));
        }
    }

    private static bool IsDisplayBlock(DraftBlock block)
        => block.Kind is ProgramBlockKind.ShowValue or ProgramBlockKind.ShowGauge;

    /// <summary>
    /// Addresses the gauge maximum as argument 0 of this block, the same position GaugeMax reads.
    /// </summary>
    private static ExpressionSlotKey GaugeMaxSlot(DraftBlock block)
        => new(block.Id, false, ExpressionField.Argument, 0);

    /// <summary>
    /// Returns the stored maximum when one exists. Otherwise it builds an unsaved constant with id
    /// "&lt;block id&gt;-max", value 100, and the unit of the block's value (unit 0 when there is
    /// no value). For example, a block "b7" with no arguments yields the constant "b7-max" = 100.
    /// </summary>
    private static ProgramExpression GaugeMax(DraftBlock block)
        => block.Arguments.Count > 0
            ? block.Arguments[0]
            : ProgramExpression.Constant(block.Id + "-max", 100,
                block.EffectiveValue()?.Type.Unit ?? 0);

    /// <summary>
    /// Keeps number and boolean value types. Any other kind, or no value at all, is shown as a
    /// plain number.
    /// </summary>
    private static ProgramType DisplayValueType(DraftBlock block)
    {
        var type = block.EffectiveValue()?.Type;
        return type is { Kind: ProgramValueKind.Number or ProgramValueKind.Boolean }
            ? type.Value
            : ProgramType.Number();
    }

    // Keep a gauge's maximum answering with what it measures, so no instrument
    // is ever built out of numbers of two different things.
    private static void MatchGaugeMaxUnit(DraftBlock block)
    {
        var value = block.EffectiveValue();
        // Only a gauge showing a number has a unit that its maximum can follow.
        if (block.Kind != ProgramBlockKind.ShowGauge || value?.Type.Kind != ProgramValueKind.Number)
        {
            return;
        }
        var max = GaugeMax(block);
        // A formula maximum is left alone, and so is a constant that already has the value's type.
        if (max.Kind != ProgramExpressionKind.Number || max.Type == value.Type)
        {
            return;
        }
        // Keeps the stored number and swaps only the unit, without converting. A maximum of 100 in
        // one unit becomes 100 in the value's unit. This also stores the default maximum when
        // Arguments was empty.
        block.Arguments = [ProgramExpression.Constant(block.Id + "-max", max.Number, value.Type.Unit)];
    }

    /// <summary>
    /// Lays out a block's inline row on the program canvas. Clear-displays has no sockets, only its
    /// words.
    /// </summary>
    private void AddDisplayBlockRow(HBoxContainer row, DraftBlock block, Action selectForInlineEdit)
    {
        if (block.Kind == ProgramBlockKind.ClearDisplays)
        {
            AddProgramWords(row, Loc.T("clear displays"));
            return;
        }
        bool gauge = block.Kind == ProgramBlockKind.ShowGauge;
        AddProgramWords(row, gauge ? Loc.T("show gauge") : Loc.T("show value"));
        // A blank name shows the "name" placeholder. Edits are trimmed and pass through
        // FlightProgram.IsSafeDisplayText, with the same 32 limit as the socket.
        AddInlineTextSocket(row, string.IsNullOrWhiteSpace(block.Name) ? Loc.T("name") : block.Name,
            block, selectForInlineEdit, value => block.Name = value.Trim(), 32,
            value => FlightProgram.IsSafeDisplayText(value.Trim(), 32),
            null, Loc.T("Edit the name shown in the flight's AUTOMATION window"));
        AddExpressionValueSocket(row, block, DisplayValueType(block), selectForInlineEdit);
        if (gauge)
        {
            AddProgramWords(row, Loc.T("of"));
            // The maximum's chips appear even when nothing is stored, because GaugeMax falls back
            // to its default.
            AddExpressionChips(row, GaugeMaxSlot(block), GaugeMax(block), selectForInlineEdit);
        }
    }

    /// <summary>
    /// Fills the side inspector for a display block: kind picker, name, value, the gauge maximum,
    /// and a hint.
    /// </summary>
    private void BuildDisplayInspector(VBoxContainer target, DraftBlock block)
    {
        if (block.Kind == ProgramBlockKind.ClearDisplays)
        {
            target.AddChild(InspectorHint(BlockDescription(block.Kind, default)));
            return;
        }
        bool gauge = block.Kind == ProgramBlockKind.ShowGauge;
        target.AddChild(Picker(Loc.T("SHOW AS"), [Loc.T("Value"), Loc.T("Gauge")],
            gauge ? 1 : 0, index =>
                {
                    bool asGauge = index == 1;
                    // Picking the current kind again does nothing, so the value reset below cannot
                    // happen by accident.
                    if (asGauge == gauge) return;
                    block.Kind = asGauge ? ProgramBlockKind.ShowGauge : ProgramBlockKind.ShowValue;
                    if (asGauge)
                    {
                        // A gauge only shows numbers, so a value of any other
                        // shape is reset.
                        var value = block.EffectiveValue();
                        // Resets only when a value exists and is not a number. With no value at
                        // all, nothing is cleared.
                        if (value is { Type.Kind: not ProgramValueKind.Number })
                        {
                            block.EditedValue = null;
                            block.OriginalValue = null;
                            block.Number = 0;
                            block.ValueDirty = true;
                        }

                        // Stores the maximum explicitly (the existing one, or the default 100),
                        // then aligns its unit with the value.
                        block.Arguments = [GaugeMax(block)];
                        MatchGaugeMaxUnit(block);
                    }
                    else
                    {
                        // Switching back to a plain value drops the maximum.
                        block.Arguments = [];
                    }
                    RebuildAll();
                    RefreshDetachedInspector(target);
                },
        [BlockDescription(ProgramBlockKind.ShowValue, default),
         BlockDescription(ProgramBlockKind.ShowGauge, default)]));
        target.AddChild(InspectorCaption(Loc.T("NAME")));
        // A blank name is stored as null, which DisplayBlockTitle shows as "?".
        target.AddChild(NewEdit(block.Name ?? "", value => block.Name = string.IsNullOrWhiteSpace(value) ? null : value.Trim(), true));
        var type = DisplayValueType(block);
        if (!HasCompoundValue(block) && type.Kind == ProgramValueKind.Number)
        {
            // The field shows the number converted by ToDisplayValue for its unit, and writes it
            // back through FromDisplayValue. With no effective value it starts from block.Number.
            AddNumberField(target, Loc.F("VALUE ({0})", ProgramUnitLabel(type.Unit)),
                ToDisplayValue(block.EffectiveValue()?.Number ?? block.Number, type.Unit),
                value =>
                {
                    block.Number = FromDisplayValue(value, type.Unit);
                    // A typed number becomes a fresh constant EditedValue with a new id. The value
                    // is then no longer dirty, and the maximum is re-matched to its unit.
                    block.ValueDirty = false;
                    block.EditedValue = ProgramExpression.Constant(NextId("expression"), block.Number, type.Unit);
                    MatchGaugeMaxUnit(block);
                },
                suffix: ProgramUnitSuffix(type.Unit), step: DefaultArrowStep, programType: type);
        }
        AddExpressionSocket(target, block, type);
        if (gauge)
        {
            var max = GaugeMax(block);
            // Only a constant maximum gets a number field. Each edit replaces Arguments with a
            // single constant that keeps the "-max" id and the maximum's current unit.
            if (max.Kind == ProgramExpressionKind.Number)
            {
                AddNumberField(target, Loc.F("MAXIMUM ({0})", ProgramUnitLabel(max.Type.Unit)), ToDisplayValue(max.Number, max.Type.Unit),
                    value => block.Arguments = [ProgramExpression.Constant(block.Id + "-max", FromDisplayValue(value, max.Type.Unit), max.Type.Unit)],
                    0, suffix: ProgramUnitSuffix(max.Type.Unit), step: DefaultArrowStep, programType: max.Type);
            }
            else
            {
                // A formula maximum cannot be typed in here, so only its summary is shown.
                target.AddChild(InspectorCaption(Loc.T("MAXIMUM")));
                target.AddChild(FormulaLabel(ExpressionSummary(max, includeUnits: true)));
            }
            target.AddChild(InspectorActionButton(Loc.T("EDIT MAXIMUM"), () =>
            {
                // Stores the default maximum first so the focused slot has an expression behind
                // it.
                if (block.Arguments.Count == 0) block.Arguments = [GaugeMax(block)];
                FocusExpressionSlot(GaugeMaxSlot(block));
            }, LucideIcons.Zap));
        }
        target.AddChild(InspectorHint(Loc.T("Shows the value it had when this block ran. Put the block in a loop to keep it updating.")));
    }

    /// <summary>
    /// Every kind other than show value and show gauge, including clear-displays, gets the
    /// clear-displays title.
    /// </summary>
    private static string DisplayBlockTitle(DraftBlock block) => block.Kind switch
    {
        ProgramBlockKind.ShowValue => Loc.F("VALUE  {0}", block.Name ?? "?"),
        ProgramBlockKind.ShowGauge => Loc.F("GAUGE  {0}", block.Name ?? "?"),
        _ => Loc.T("CLEAR DISPLAYS"),
    };

    /// <summary>
    /// Returns the shared array for the kind's group, and an empty array for a kind that belongs to
    /// no group. EventHasPartRole compares these arrays by reference, so each case must return the
    /// same static array.
    /// </summary>
    private static ProgramEventKind[] EventFamily(ProgramEventKind kind) => kind switch
    {
        ProgramEventKind.OnDocked or ProgramEventKind.OnUndocked => DockingEvents,
        ProgramEventKind.OnSeparation or ProgramEventKind.OnSeparationBlocked => SeparationEvents,
        ProgramEventKind.OnPartLost or ProgramEventKind.OnPartCrushed
            or ProgramEventKind.OnPartOverheated or ProgramEventKind.OnPartShot => PartLossEvents,
        ProgramEventKind.OnParachuteDeployed or ProgramEventKind.OnParachuteCut
            or ProgramEventKind.OnParachuteRefused => ParachuteEvents,
        ProgramEventKind.OnCrewBoarded or ProgramEventKind.OnCrewExited
            or ProgramEventKind.OnCrewDied or ProgramEventKind.OnLifeSupportCritical => CrewEvents,
        ProgramEventKind.OnCargoCaptured or ProgramEventKind.OnCargoReleased
            or ProgramEventKind.OnCargoCloseBlocked => CargoEvents,
        ProgramEventKind.OnGuidanceFailed or ProgramEventKind.OnGuidanceTimedOut
            or ProgramEventKind.OnGuidanceOutOfFuel or ProgramEventKind.OnGuidanceLostControl
            or ProgramEventKind.OnGuidanceUnreachable => GuidanceFailureEvents,
        ProgramEventKind.OnPlayerStage or ProgramEventKind.OnPlayerAbort => PlayerControlEvents,
        ProgramEventKind.OnLinkLost or ProgramEventKind.OnLinkRestored => LinkEvents,
        _ => [],
    };

    /// <summary>
    /// Names the group for the WHEN picker. A kind outside any family uses its own title.
    /// </summary>
    private static string EventGroupTitle(ProgramEventKind kind) => kind switch
    {
        ProgramEventKind.OnDocked or ProgramEventKind.OnUndocked => Loc.T("On docking"),
        ProgramEventKind.OnSeparation or ProgramEventKind.OnSeparationBlocked => Loc.T("On separation"),
        ProgramEventKind.OnPartLost or ProgramEventKind.OnPartCrushed
            or ProgramEventKind.OnPartOverheated or ProgramEventKind.OnPartShot => Loc.T("On part lost"),
        ProgramEventKind.OnParachuteDeployed or ProgramEventKind.OnParachuteCut
            or ProgramEventKind.OnParachuteRefused => Loc.T("On parachute"),
        ProgramEventKind.OnCrewBoarded or ProgramEventKind.OnCrewExited
            or ProgramEventKind.OnCrewDied or ProgramEventKind.OnLifeSupportCritical => Loc.T("On crew"),
        ProgramEventKind.OnCargoCaptured or ProgramEventKind.OnCargoReleased
            or ProgramEventKind.OnCargoCloseBlocked => Loc.T("On cargo"),
        ProgramEventKind.OnGuidanceFailed or ProgramEventKind.OnGuidanceTimedOut
            or ProgramEventKind.OnGuidanceOutOfFuel or ProgramEventKind.OnGuidanceLostControl
            or ProgramEventKind.OnGuidanceUnreachable => Loc.T("On guidance failed"),
        ProgramEventKind.OnPlayerStage or ProgramEventKind.OnPlayerAbort => Loc.T("On player control"),
        ProgramEventKind.OnLinkLost or ProgramEventKind.OnLinkRestored => Loc.T("On comm link"),
        _ => EventKindTitle(kind),
    };

    /// <summary>
    /// Names one state within a family for the STATE picker.
    /// </summary>
    private static string EventModeTitle(ProgramEventKind kind) => kind switch
    {
        ProgramEventKind.OnDocked => Loc.T("Docked"),
        ProgramEventKind.OnUndocked => Loc.T("Undocked"),
        ProgramEventKind.OnSeparation => Loc.T("Separated"),
        ProgramEventKind.OnSeparationBlocked => Loc.T("Blocked"),
        ProgramEventKind.OnPartLost => Loc.T("Any damage"),
        ProgramEventKind.OnPartCrushed => Loc.T("Crushed"),
        ProgramEventKind.OnPartOverheated => Loc.T("Overheated"),
        ProgramEventKind.OnPartShot => Loc.T("Shot"),
        ProgramEventKind.OnParachuteDeployed => Loc.T("Deployed"),
        ProgramEventKind.OnParachuteCut => Loc.T("Cut"),
        ProgramEventKind.OnParachuteRefused => Loc.T("Refused"),
        ProgramEventKind.OnCrewBoarded => Loc.T("Boarded"),
        ProgramEventKind.OnCrewExited => Loc.T("Exited"),
        ProgramEventKind.OnCrewDied => Loc.T("Died"),
        ProgramEventKind.OnLifeSupportCritical => Loc.T("Life support critical"),
        ProgramEventKind.OnCargoCaptured => Loc.T("Captured"),
        ProgramEventKind.OnCargoReleased => Loc.T("Released"),
        ProgramEventKind.OnCargoCloseBlocked => Loc.T("Close blocked"),
        ProgramEventKind.OnGuidanceFailed => Loc.T("Any failure"),
        ProgramEventKind.OnGuidanceTimedOut => Loc.T("Timed out"),
        ProgramEventKind.OnGuidanceOutOfFuel => Loc.T("Out of fuel"),
        ProgramEventKind.OnGuidanceLostControl => Loc.T("Lost control"),
        ProgramEventKind.OnGuidanceUnreachable => Loc.T("Unreachable"),
        ProgramEventKind.OnPlayerStage => Loc.T("Stage"),
        ProgramEventKind.OnPlayerAbort => Loc.T("Abort"),
        ProgramEventKind.OnLinkLost => Loc.T("Lost"),
        ProgramEventKind.OnLinkRestored => Loc.T("Restored"),
        _ => EventKindTitle(kind),
    };

    private void BuildEventKindControls(VBoxContainer target, DraftEvent evt, Action refresh)
    {
        var family = EventFamily(evt.Kind);
        // A grouped kind is represented by the first member of its family. The WHEN picker looks
        // that key up in EventGroups, so a family is found there only under its first member.
        var group = family.Length == 0 ? evt.Kind : family[0];
        target.AddChild(Picker(Loc.T("WHEN"), Array.ConvertAll(EventGroups, EventGroupTitle),
            Array.IndexOf(EventGroups, group),
            index => { evt.Kind = EventGroups[index];
                if (evt.Kind == ProgramEventKind.OnPlayerKey && !ProgramHotkeys.IsAllowed(evt.Message))
                    evt.Message = "K";
                if (evt.Kind != ProgramEventKind.OnPlayerKey) evt.Intercept = false; refresh(); },
            Array.ConvertAll(EventGroups, ProgramHelp.Event)));
        // The STATE picker appears only for families. Its choice switches between members and
        // stays in the same group.
        if (family.Length != 0)
            target.AddChild(Picker(Loc.T("STATE"), Array.ConvertAll(family, EventModeTitle),
                Array.IndexOf(family, evt.Kind),
                index => { evt.Kind = family[index];
                    refresh(); },
                Array.ConvertAll(family, ProgramHelp.Event)));
    }

    /// <summary>
    /// True when the kind is in the part-loss or parachute family. This relies on reference
    /// equality with the arrays EventFamily returns.
    /// </summary>
    private static bool EventHasPartRole(ProgramEventKind kind)
    {
        var family = EventFamily(kind);
        return family == PartLossEvents || family == ParachuteEvents;
    }

    /// <summary>
    /// Looks up the expression bar's nodes by fixed paths, which must match the scene tree, then
    /// connects their signals.
    /// </summary>
    private void BindExpressionBar()
    {
        _expressionDock = _host.GetNode<VBoxContainer>("RootMargin/Root/Body/CenterSpacer/ExpressionDock");
        _expressionBar = _host.GetNode<PanelContainer>(ExpressionBarPath);
        _expressionTitle = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Header/Title");
        _expressionPathLabel = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Header/Path");
        _expressionClose = _host.GetNode<Button>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Header/CloseButton");
        _expressionFormula = _host.GetNode<LineEdit>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/FormulaRow/Formula");
        _expressionApply = _host.GetNode<Button>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/FormulaRow/ApplyFormula");
        _expressionError = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Error");
        _expressionHelp = _host.GetNode<Label>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Help");
        _expressionActions = _host.GetNode<HFlowContainer>("RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Actions");
        _expressionClose.Pressed += ClearExpressionSelection;
        // The delete button is created in code, not taken from the scene.
        _expressionDelete = new Button { Name = "DeleteButton", FocusMode = Control.FocusModeEnum.None };
        _expressionClose.GetParent().AddChild(_expressionDelete);
        // Moving it to the close button's index puts it just before close. For example, close at
        // index 2 leaves delete at 2 and close at 3.
        _expressionClose.GetParent().MoveChild(_expressionDelete, _expressionClose.GetIndex());
        _expressionDelete.Pressed += DeleteSelectedExpression;
        // Each resize of the bar queues another reveal of the selected reporter.
        _expressionBar.Resized += QueueRevealSelectedReporter;
        _expressionApply.Pressed += ApplyFormula;
        // Typing only previews the formula. Pressing Enter applies it, just like the apply button.
        _expressionFormula.TextChanged += _ => PreviewFormula();
        _expressionFormula.TextSubmitted += _ => ApplyFormula();
    }
}
