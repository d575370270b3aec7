/*
 * Builds the Godot controls that show one draft program block as a card in the mission studio.
 * BuildBlockCard creates the card surface and records it in _blockSurfaces, and stores its tint in
 * _blockFace. It then calls BuildProgramStatement, which lays out the block's words and sockets in
 * one row. Blocks that hold other blocks also get mouths from BuildProgramMouth, one level deeper,
 * plus caption bands. AddProgramWords and StyleProgramSocket read _blockFace for their ink and
 * socket colors, so it must be set before the statement row is built. The two selection helpers
 * update the existing surfaces through _blockSurfaces instead of rebuilding the card tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Builds the card for siblings[index]. depth is 0 for a top-level block and grows by one for
    /// each enclosing mouth. The returned card stacks the statement row above any nested mouths and
    /// caption bands.
    /// </summary>
    private Control BuildBlockCard(DraftEvent evt, List<DraftBlock> siblings, int index, int depth)
    {
        var block = siblings[index];
        // Only the last block at depth 0 gets a rounded bottom. Every block except the last in its
        // list draws a connector below. A block shows as selected if its id is in the
        // multi-selection, or if that set is empty and it is the single selected block.
        var card = new ProgramBlockSurface
        {
            Name = "Block_" + block.Id,
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            RoundTop = false,
            RoundBottom = depth == 0 && index == siblings.Count - 1,
            ConnectsBelow = index < siblings.Count - 1,
            Shape = BlockShape(block.Kind),
            Tint = BlockColor(block.Kind),
            Selected = _selectedBlockIds.Contains(block.Id) || (_selectedBlockIds.Count == 0 && block == _selectedBlock),
            HasError = IsErrorBlock(block.Id)
        };
        AddProgramBlockMargins(card, 0f, 0f);
        var shellRows = new VBoxContainer();
        shellRows.AddThemeConstantOverride("separation", StackSeparation);
        // Pass lets clicks and drags on the row's padding go through to the card, so the whole
        // card stays a drag handle.
        var row = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        AddProgramBlockMargins(row, 10f, 0f);
        AddRowPadding(row);
        // The content height is derived in RowContentHeight, so that height plus the padding from
        // AddRowPadding fills the row.
        var content = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(0f, RowContentHeight),
            Alignment = BoxContainer.AlignmentMode.Center
        };
        row.AddChild(content);
        // The card's drag and clicks go through one context: a click with Shift, Ctrl or Meta
        // toggles the block in the multi-selection, a plain click selects it alone.
        var rail = new ExpressionRailRebuildContext { Studio = this, block = block, card = card, evt = evt };
        card.DragData = rail.DragData;
        card.DragEnded = EndProgramDrag;
        card.PreviewText = BlockTitle(block);
        card.Clicked = rail.Select;
        card.TooltipText = Loc.T("Drag to reorder or nest, drag out to delete · tap to inspect");
        card.MouseDefaultCursorShape = Control.CursorShape.Move;
        // This binding lets the selection helpers below change Selected on this surface and redraw
        // it without rebuilding the program.
        _blockSurfaces.Add(new BlockSurfaceBinding(card, evt, block));
        // The statement row is built right after this line, and its labels and sockets take their
        // ink and socket colors from _blockFace. The captions and bands further down pass
        // card.Tint explicitly instead.
        _blockFace = card.Tint;
        // Sockets get two callbacks. A plain socket press selects through the rail context. An
        // inline edit selects with SelectBlockWithoutProgramRefresh, which leaves validation and
        // the expression bar alone.
        content.AddChild(BuildProgramStatement(block,
            rail.SelectWithoutRebuilding,
            () => SelectBlockWithoutProgramRefresh(evt, block)));
        shellRows.AddChild(row);
        if (ProgramBlock.HoldsBlocks(block.Kind))
        {
            // An If block shows the THEN caption and a second mouth only when it has an else
            // branch. If NoElse is set, it gets a single mouth with no captions, like the other
            // container kinds.
            var connectedBranch = block.Kind == ProgramBlockKind.If && !block.NoElse;
            if (connectedBranch)
                content.AddChild(BranchCaption(Loc.T("THEN"), card.Tint));
            // A Guidance block gets an "IF IT FAILS" band above its body mouth, so that mouth
            // holds the blocks for the failure case.
            if (block.Kind == ProgramBlockKind.Guidance)
                shellRows.AddChild(BuildBranchBand(Loc.T("IF IT FAILS"), card.Tint, 24f));
            // Nested blocks are built one level deeper, and firstMouth receives the mouth control,
            // which is then registered on the card.
            shellRows.AddChild(BuildProgramMouth(evt, block.Body, depth + 1, card.Tint, card, out var firstMouth));
            if (connectedBranch)
            {
                shellRows.AddChild(BuildBranchBand(Loc.T("ELSE"), card.Tint, 24f));
                shellRows.AddChild(BuildProgramMouth(evt, block.ElseBody, depth + 1, card.Tint, card, out var elseMouth));
                // Mouths lists the card's drop mouths in display order: the body first, then the
                // else body.
                card.Mouths = [firstMouth, elseMouth];
            }
            else
            {
                card.Mouths = [firstMouth];
            }
            if (block.Kind == ProgramBlockKind.Disabled)
            {
                // The body of a Disabled block is drawn at half opacity, while its colors stay the
                // same.
                firstMouth.Modulate = Colors.White with { A = 0.5f };
            }
            // Every container card ends with an 18-pixel band that has no caption and closes the
            // shell below its last mouth.
            shellRows.AddChild(BuildBranchBand(null, card.Tint, 18f));
        }
        card.AddChild(shellRows);
        return card;
    }

    /// <summary>
    /// Builds the statement row of a block, which is its words plus sockets or expression chips,
    /// chosen by Kind and, for actions, by Action. select is used for plain sockets.
    /// selectForInlineEdit is used for expression chips and inline text that edit the block in
    /// place.
    /// </summary>
    private Control BuildProgramStatement(DraftBlock block, Action select, Action selectForInlineEdit)
    {
        var line = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, Alignment = BoxContainer.AlignmentMode.Center };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        switch (block.Kind)
        {
            case ProgramBlockKind.Action:
                // Actions in a flight action group are checked first, so they never reach the
                // specific action cases below.
                if (FlightActionGroup(block.Action) != null)
                    BuildGroupedFlightStatement(line, block, select, selectForInlineEdit);
                else if (block.Action == ActionKind.SetThrottle)
                {
                    AddProgramWords(line, Loc.T("set throttle to"));
                    AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Fraction), selectForInlineEdit);
                }
                else if (block.Action == ActionKind.HoldPitch)
                {
                    AddProgramWords(line, Loc.T("hold pitch"));
                    AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Radians), selectForInlineEdit);
                }
                else if (block.Action == ActionKind.SetWarpIndex)
                {
                    AddProgramWords(line, Loc.T("set time warp to level"));
                    AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit);
                }
                else if (block.Action == ActionKind.SetSasMode)
                {
                    AddProgramWords(line, Loc.T("set SAS to"));
                    // The SAS mode is shown as a plain socket, so changing it goes through
                    // selecting the block rather than through inline editing.
                    AddProgramSocket(line, SasModeName(block.SasMode).ToLowerInvariant(), block, select);
                    // The offset and calibration chips appear only when the block has exactly two
                    // arguments. With any other count, only the mode is shown.
                    if (block.Arguments.Count == 2)
                    {
                        AddProgramWords(line, Loc.T("offset"));
                        AddExpressionChips(line, new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, 0), SasValue(block, 0), selectForInlineEdit);
                        AddProgramWords(line, Loc.T("calibration"));
                        AddExpressionChips(line, new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, 1), SasValue(block, 1), selectForInlineEdit);
                    }
                }
                else if (block.Action == ActionKind.SetSasAscentAltitude)
                {
                    AddProgramWords(line, Loc.T("set SAS ascent altitude to"));
                    AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Metres), selectForInlineEdit);
                }
                else if (block.Action == ActionKind.PlaySound)
                {
                    AddProgramWords(line, Loc.T("play sound"));
                    AddProgramSocket(line, ProgramSounds.Label(block.Sound).ToLowerInvariant(), block, select);
                }
                else if (IsTargetCommand(block.Action))
                {
                    AddProgramWords(line, Loc.T("set target"));
                    // TargetMode 0 shows "rocket", 1 shows "body", and any other value shows
                    // "none".
                    AddProgramSocket(line, TargetMode(block) switch { 0 => Loc.T("rocket"), 1 => Loc.T("body"), _ => Loc.T("none") }, block, select);
                    if (block.Action == ActionKind.SetNavTarget)
                    {
                        // A nav target names a body by id. A blank or whitespace id shows the
                        // "choose body" prompt instead of a display name.
                        AddProgramSocket(line, string.IsNullOrWhiteSpace(block.BodyId) ? Loc.T("choose body") : BodyDisplayName(block.BodyId), block, select);
                    }
                    else if (block.Target != ProgramTargetChoice.None)
                    {
                        AddProgramSocket(line, TargetChoiceLabel(block.Target).ToLowerInvariant(), block, select);
                        if (block.Target == ProgramTargetChoice.Named)
                        {
                            // A named target can be edited inline up to 80 characters. The
                            // validator accepts an empty value, and otherwise needs
                            // FlightProgram.IsSafeDisplayText to pass with the same limit.
                            AddInlineTextSocket(line, block.TargetName ?? "", block, selectForInlineEdit, value => block.TargetName = value, 80,
                                value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 80));
                        }
                    }
                }
                else if (block.Action is ActionKind.RcsOn or ActionKind.RcsOff)
                {
                    AddProgramWords(line, block.Action == ActionKind.RcsOn ? Loc.T("RCS on") : Loc.T("RCS off"));
                }
                else if (IsPartCommandBlock(block))
                {
                    BuildPartCommandStatement(line, block, select, selectForInlineEdit);
                }
                else if (ProgramActionTypes.IsLatchedAxis(block.Action))
                {
                    // Latched-axis actions reuse the part command label, lowercased and formatted
                    // as "<label> to", followed by a scalar value socket.
                    AddProgramWords(line, Loc.F("{0} to", PartCommandLabel(block.Action).ToLowerInvariant()));
                    AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit);
                }
                else
                {
                    // For any other action, the enum name run through SplitPascal and lowercased
                    // becomes the wording. A value socket is added only when ProgramActionTypes
                    // gives the action a value type.
                    AddProgramWords(line, SplitPascal(block.Action.ToString()).ToLowerInvariant());
                    if (ProgramActionTypes.ValueType(block.Action) is { } valueType)
                        AddExpressionValueSocket(line, block, valueType, selectForInlineEdit);
                }
                break;
            case ProgramBlockKind.WaitSeconds:
                AddProgramWords(line, Loc.T("wait"));
                AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Seconds), selectForInlineEdit);
                AddProgramWords(line, Loc.T("seconds"));
                break;
            case ProgramBlockKind.WaitUntil:
                AddProgramWords(line, Loc.T("wait until"));
                AddConditionSocket(line, block, selectForInlineEdit);
                break;
            case ProgramBlockKind.If:
                AddProgramWords(line, Loc.T("if"));
                AddConditionSocket(line, block, selectForInlineEdit);
                break;
            case ProgramBlockKind.While:
                AddProgramWords(line, Loc.T("while"));
                AddConditionSocket(line, block, selectForInlineEdit);
                break;
            case ProgramBlockKind.Verbose:
                AddProgramWords(line, Loc.T("verbose when"));
                AddConditionSocket(line, block, selectForInlineEdit);
                break;
            case ProgramBlockKind.Repeat:
                AddProgramWords(line, Loc.T("repeat"));
                AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit, true, true);
                AddProgramWords(line, Loc.T("times"));
                // The "counting in" socket appears only when the block's secondary value has a
                // name. Without one, the row ends at "times".
                if (block.OriginalSecondaryValue is { Name: { } indexName })
                {
                    AddProgramWords(line, Loc.T("counting in"));
                    AddProgramSocket(line, indexName, block, select);
                }
                break;
            case ProgramBlockKind.SetVariable:
                // A ChangeVariable block reads "change X by …" and a plain one reads "set X to …",
                // and both share one layout.
                AddProgramWords(line, block.ChangeVariable ? Loc.T("change") : Loc.T("set"));
                AddProgramSocket(line, block.Name ?? Loc.T("variable"), block, select, VariableNameDropSocket(block),
                    Loc.T("Select block to pick the variable · drag a variable onto it"));
                AddProgramWords(line, block.ChangeVariable ? Loc.T("by") : Loc.T("to"));
                // The value socket uses the variable's declared type when VariableTypeOf knows the
                // name. It falls back to a scalar number for an unknown or missing name.
                AddExpressionValueSocket(line, block, VariableTypeOf(block.Name) ?? ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit);
                break;
            case ProgramBlockKind.SendMessage:
            case ProgramBlockKind.BroadcastMessage:
            case ProgramBlockKind.SendTargetMessage:
                AddProgramWords(line, Loc.T("send message to"));
                // The three message kinds share this row and differ only in the destination word
                // from MessageDestination.
                AddProgramSocket(line, MessageDestination(block.Kind).ToLowerInvariant(), block, select);
                // Unlike the display-text sockets, a message name must be empty or a valid
                // identifier, up to 80 characters. A null message shows the "signal" placeholder.
                AddInlineTextSocket(line, block.Message ?? Loc.T("signal"), block, selectForInlineEdit,
                    value => block.Message = value, 80, value => string.IsNullOrEmpty(value) || FlightProgram.IsIdentifier(value));
                AddProgramWords(line, Loc.T("with"));
                AddExpressionValueSocket(line, block, ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit);
                break;
            case ProgramBlockKind.Guidance:
                AddProgramWords(line, GuidanceLabel(block));
                // Auto-voyage shows "target craft" when it heads for a craft. Otherwise it shows
                // the destination body, or a prompt when VoyageDestination is null. A fixed
                // delta-v burn edits argument 1, and altitude-based guidance edits argument 0.
                if (block.GuidanceKind == GuidanceTaskKind.AutoVoyage)
                    AddProgramSocket(line, block.GuidanceVoyageToCraft ? Loc.T("target craft") :
                        VoyageDestination(block) is { } destination ? BodyDisplayName(destination) : Loc.T("choose destination"), block, select);
                else if (IsFixedDeltaVBurn(block))
                    AddExpressionChips(line, new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, 1), GuidanceValue(block, 1), selectForInlineEdit);
                else if (UsesGuidanceAltitude(block))
                    AddExpressionChips(line, new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, 0), GuidanceValue(block, 0), selectForInlineEdit);
                // The "until" condition is added for any guidance kind that HasExitCondition
                // accepts, after whichever value was shown above.
                if (HasExitCondition(block))
                {
                    AddProgramWords(line, Loc.T("until"));
                    AddConditionSocket(line, block, selectForInlineEdit);
                }
                break;
            case ProgramBlockKind.Log:
                AddProgramWords(line, Loc.T("log"));
                AddInlineTextSocket(line, block.Message ?? Loc.T("text"), block, selectForInlineEdit, value => block.Message = value, 256,
                    value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 256), LogValueDropSocket(block),
                    Loc.T("Edit text inline · drag a value onto it to log it"));
                // The logged value is the edited value if there is one. With no edit, the original
                // value is used only while the value is not dirty, so a dirty block with no edited
                // value shows no chip.
                if ((block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue)) is { } value)
                    AddExpressionChips(line, ValueSlot(block), value, selectForInlineEdit);
                break;
            case ProgramBlockKind.ShowValue:
            case ProgramBlockKind.ShowGauge:
            case ProgramBlockKind.ClearDisplays:
                AddDisplayBlockRow(line, block, selectForInlineEdit);
                break;
            case ProgramBlockKind.SetButtonText:
            case ProgramBlockKind.SetButtonColor:
                AddProgramWords(line, Loc.T("set button"));
                AddProgramSocket(line, block.Name ?? Loc.T("choose button"), block, select);
                AddProgramSocket(line, block.Kind == ProgramBlockKind.SetButtonColor ? Loc.T("color") : Loc.T("text"), block, select);
                // For a color block, the third socket shows the color enum lowercased. For a text
                // block, an empty message reads "blank" and a null message reads "original label",
                // so the two cases stay distinct.
                AddProgramSocket(line, block.Kind == ProgramBlockKind.SetButtonColor ? block.Color.ToString().ToLowerInvariant() :
                    block.Message is "" ? Loc.T("blank") : block.Message ?? Loc.T("original label"), block, select);
                break;
            case ProgramBlockKind.AskPlayer:
                AddProgramWords(line, Loc.T("ask player for"));
                AddProgramSocket(line, block.Name ?? Loc.T("value"), block, select);
                // The prompt text socket appears only when the message has visible characters. A
                // blank prompt cannot be edited inline from this row.
                if (!string.IsNullOrWhiteSpace(block.Message))
                    AddInlineTextSocket(line, block.Message, block, selectForInlineEdit, value => block.Message = value, 120,
                        value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 120));
                break;
            case ProgramBlockKind.Disabled:
                AddProgramWords(line, Loc.T("turned off"));
                AddInlineTextSocket(line, block.Message ?? "", block, selectForInlineEdit, value => block.Message = value, 256,
                    value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 256));
                break;
            case ProgramBlockKind.Comment:
                AddProgramWords(line, "//");
                AddInlineTextSocket(line, block.Message ?? "", block, selectForInlineEdit, value => block.Message = value, 256,
                    value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 256));
                break;
            case ProgramBlockKind.EndSuccess:
            case ProgramBlockKind.EndFailure:
                AddProgramWords(line, block.Kind == ProgramBlockKind.EndSuccess ? Loc.T("end success") : Loc.T("end failure"));
                AddInlineTextSocket(line, block.Message ?? Loc.T("message"), block, selectForInlineEdit, value => block.Message = value, 256,
                    value => string.IsNullOrEmpty(value) || FlightProgram.IsSafeDisplayText(value, 256));
                break;
            case ProgramBlockKind.CallOperation:
                AddProgramWords(line, Loc.F("call {0}", block.Name));
                // The called operation is looked up by name. If none matches, the loop adds no
                // argument chips and only "call <name>" is shown.
                var userOperation = _operations.Find(op => op.Name == block.Name);
                // Arguments are paired with parameters up to the shorter of the two lists. For
                // example, 3 arguments against 2 parameters shows only the first two.
                for (var i = 0; userOperation != null && i < block.Arguments.Count && i < userOperation.Parameters.Count; i++)
                {
                    // The first argument is introduced with "with <label>", and each later one
                    // with a comma and its label.
                    AddProgramWords(line, i == 0 ? Loc.F("with {0}", userOperation.Parameters[i].Label.ToLowerInvariant()) : ", " + userOperation.Parameters[i].Label.ToLowerInvariant());
                    AddExpressionChips(line, new ExpressionSlotKey(block.Id, false, ExpressionField.Argument, i), block.Arguments[i], selectForInlineEdit);
                }
                if (block.OriginalSecondaryValue is { Name: { } resultName })
                {
                    AddProgramWords(line, Loc.T("and store result in"));
                    AddProgramSocket(line, resultName, block, select);
                }
                break;
            case ProgramBlockKind.BreakLoop:
                AddProgramWords(line, Loc.T("exit loop"));
                break;
            case ProgramBlockKind.ContinueLoop:
                AddProgramWords(line, Loc.T("next loop pass"));
                break;
            case ProgramBlockKind.Return:
                AddProgramWords(line, Loc.T("return"));
                // The return value socket appears only when the block currently has a value. Its
                // type is the return type of the operation being edited, or a scalar number
                // outside an operation.
                if (CurrentBlockValue(block) != null)
                    AddExpressionValueSocket(line, block, _editingOperation?.ReturnType ?? ProgramType.Number(ProgramUnit.Scalar), selectForInlineEdit);
                break;
            default:
                // Any kind without its own case shows its lowercased title and no sockets.
                AddProgramWords(line, BlockTitle(block).ToLowerInvariant());
                break;
        }
        return line;
    }

    private void AddProgramWords(HBoxContainer row, string text)
    {
        // Words use size 13 with ink from TextOn(_blockFace), so they follow the tint of the card
        // being built.
        var label = ProgramKeywordLabel(text, 13, ProgramBlockPalette.TextOn(_blockFace));
        label.VerticalAlignment = VerticalAlignment.Center;
        // Ignoring the mouse lets clicks and drags on a word reach the card beneath it.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        row.AddChild(label);
    }

    private static Label ProgramKeywordLabel(string text, int fontSize, UiColor color)
    {
        var label = UiKit.SansLabel(text, fontSize, color);
        // The medium sans font overrides the default font that UiKit.SansLabel applied.
        label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        BindInk(label, color);
        return label;
    }

    private static void BindInk(Control control, UiColor ink)
    {
        // Every control gets the same font color. Buttons also get it for their hover, pressed and
        // focus states, both for text and icons, so the ink never changes with state. LineEdit
        // also gets it for its caret.
        UiThemeBinding.AddUiColorOverride(control, "font_color", ink);
        if (control is Button)
        {
            UiThemeBinding.AddUiColorOverride(control, "font_hover_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "font_pressed_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "font_focus_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "font_hover_pressed_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "icon_normal_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "icon_hover_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "icon_pressed_color", ink);
            UiThemeBinding.AddUiColorOverride(control, "icon_focus_color", ink);
        }
        else if (control is LineEdit)
        {
            UiThemeBinding.AddUiColorOverride(control, "caret_color", ink);
        }
    }

    private static void AddRowPadding(MarginContainer container)
    {
        // The bottom margin is 2 scaled pixels larger than the top margin, and RowContentHeight
        // subtracts both margins.
        var px = BlockPx(4f);
        container.AddThemeConstantOverride("margin_top", px);
        container.AddThemeConstantOverride("margin_bottom", px + BlockPx(2f));
    }

    /// <summary>
    /// The content height is the expression control height minus both row margins. At scale 1 with
    /// a control height of 32, that gives 32 - 4 - 6 = 22, so content plus padding equals one
    /// control height.
    /// </summary>
    private static float RowContentHeight => BlockPx(ExpressionControlHeight) - 2 * BlockPx(4f) - BlockPx(2f);

    /// <summary>
    /// This helper switches the selection to this one block on the existing surfaces, so the
    /// program tree is not rebuilt. Drop zones are redrawn, and the inspector, validation and
    /// expression bar are refreshed.
    /// </summary>
    private void SelectBlockWithoutRebuilding(DraftEvent evt, DraftBlock block)
    {
        // Clearing first turns any multi-selection into a single selection of this block.
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        _selectedEvent = evt;
        _selectedBlock = block;
        // Each surface is compared by block reference, so only this block's card stays marked as
        // selected.
        foreach (var binding in _blockSurfaces)
        {
            binding.Surface.Selected = binding.Block == block;
            binding.Surface.QueueRedraw();
        }
        foreach (var binding in _dropBindings) binding.Zone.QueueRedraw();
        RebuildInspector();
        ValidateDraft();
        RefreshExpressionBar();
    }

    /// <summary>
    /// Selects the block for an inline edit: the selection and the inspector follow it, while the
    /// program's validation and expression bar are left for the edit itself to refresh.
    /// </summary>
    private void SelectBlockWithoutProgramRefresh(DraftEvent evt, DraftBlock block)
    {
        // This body is the same as SelectBlockWithoutRebuilding, except that it skips the
        // drop-zone redraws, ValidateDraft and RefreshExpressionBar.
        _selectedBlockIds.Clear();
        _selectedBlockIds.Add(block.Id);
        _selectedEvent = evt;
        _selectedBlock = block;
        foreach (var binding in _blockSurfaces)
        {
            binding.Surface.Selected = binding.Block == block;
            binding.Surface.QueueRedraw();
        }
        RebuildInspector();
    }

    /// <summary>
    /// A prebuilt socket button, such as a drop target, can be passed in to be styled and wired.
    /// Without one, a new button is created. hint becomes the tooltip unless the text is long.
    /// </summary>
    private void AddProgramSocket(HBoxContainer row, string text, DraftBlock block, Action select, Button? socket = null,
        string? hint = null)
    {
        hint ??= Loc.T("Select block to edit");
        // Text longer than 48 characters is cut to its first 45 plus "...", so 48 characters are
        // shown. For example, a 60-character name shows 45 characters and the ellipsis, and its
        // tooltip carries all 60.
        var visible = text.Length > 48 ? text[..45] + "..." : text;
        socket = StyleProgramSocket(socket ?? new Button(), visible);
        socket.TooltipText = text.Length > 48 ? text : hint;
        socket.Pressed += () =>
        {
            select();
            // If the inspector panel is hidden after selecting, the mobile pane is opened. This
            // assumes _inspectorPanel has been created before any socket is pressed.
            if (!_inspectorPanel!.Visible)
                OpenMobilePane(false, null);
        };
        row.AddChild(socket);
    }

    private Button ProgramSocketButton(string text, DraftBlock block)
    {
        // The block parameter is not read here. Styling depends only on the text and the current
        // _blockFace.
        return StyleProgramSocket(new Button(), text);
    }

    private Button StyleProgramSocket(Button socket, string text)
    {
        socket.Text = text;
        UiKit.ApplyTextButton(socket);
        // Colors come from _blockFace at call time, so a socket takes the tint of whichever card
        // was most recently started.
        BindInk(socket, ProgramBlockPalette.TextOn(_blockFace));
        socket.CustomMinimumSize = AppTheme.Size(0f, SocketHeight);
        socket.FocusMode = Control.FocusModeEnum.All;
        socket.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // Wrapping is off and the height is fixed, so a socket stays one line tall. Long text is
        // instead shortened in AddProgramSocket.
        socket.AutowrapMode = TextServer.AutowrapMode.Off;
        socket.AddThemeFontOverride("font", AppTheme.MonoFont);
        socket.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        UiThemeBinding.AddUiStyleboxOverride(socket, "normal", SocketBox(ProgramBlockPalette.SocketOn(_blockFace)));
        UiThemeBinding.AddUiStyleboxOverride(socket, "hover", SocketBox(ProgramBlockPalette.SocketHoverOn(_blockFace)));
        // The pressed state reuses the hover color, so a press looks the same as a hover.
        UiThemeBinding.AddUiStyleboxOverride(socket, "pressed", SocketBox(ProgramBlockPalette.SocketHoverOn(_blockFace)));
        return socket;
    }
}
