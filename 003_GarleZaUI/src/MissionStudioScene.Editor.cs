/*
 * Builds the editor's palette of block templates that the player drags or taps into a program.
 * RebuildLibrary empties the library container and refills it section by section. Each section
 * keeps only entries whose label or description contains the trimmed search text, and adds its
 * heading only once an entry survives. Every entry carries a factory that makes a fresh draft
 * block with a new id when the entry is dragged or pressed. Return appears only while an operation
 * is being edited, and the operation section appears only when saved operations exist.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private void RebuildLibrary()
    {
        // Everything is rebuilt from nothing, so calling this again re-applies the search filter
        // without leaving old rows or headings behind.
        Clear(_library);
        AddLibrarySection(Loc.T("FLIGHT"),
            Entry(Loc.T("Set throttle"), ProgramBlockKind.Action, ActionKind.SetThrottle),
            Entry(Loc.T("Engine"), ProgramBlockKind.Action, ActionKind.EngineOn),
            Entry(Loc.T("Stage"), ProgramBlockKind.Action, ActionKind.StageNext),
            Entry(Loc.T("Set SAS"), ProgramBlockKind.Action, ActionKind.SetSasMode),
            Entry(Loc.T("SAS ascent altitude"), ProgramBlockKind.Action, ActionKind.SetSasAscentAltitude),
            Entry(Loc.T("RCS"), ProgramBlockKind.Action, ActionKind.RcsOn),
            Entry(Loc.T("Pitch"), ProgramBlockKind.Action, ActionKind.HoldPitch),
            Entry(Loc.T("Hold axis"), ProgramBlockKind.Action, ActionKind.SetRotation),
            Entry(Loc.T("Stage handoff"), ProgramBlockKind.Action, ActionKind.ArmProgramHandoff),
            Entry(Loc.T("Parachutes"), ProgramBlockKind.Action, ActionKind.DeployParachutes),
            Entry(Loc.T("Set time warp"), ProgramBlockKind.Action, ActionKind.SetWarpIndex),
            Entry(Loc.T("Player control"), ProgramBlockKind.Action, ActionKind.PlayerControlOff));
        AddLibrarySection(Loc.T("TARGET"),
            Entry(Loc.T("Set target"), ProgramBlockKind.Action, ActionKind.SetTargetVessel));
        AddLibrarySection(PartsCategory, PartEntries());
        AddLibrarySection(Loc.T("GUIDANCE"),
            GuidanceEntry(Loc.T("Ascent to orbit"), GuidanceTaskKind.AscentProfile),
            GuidanceEntry(Loc.T("Circularize"), GuidanceTaskKind.Circularize),
            GuidanceEntry(Loc.T("Execute burn"), GuidanceTaskKind.ExecuteBurn),
            GuidanceEntry(Loc.T("Powered landing"), GuidanceTaskKind.PoweredLanding),
            GuidanceEntry(Loc.T("Auto voyage"), GuidanceTaskKind.AutoVoyage));
        // "If" and "If / else" both produce ProgramBlockKind.If. IfEntry differs only in the flag
        // its factory sets, so both share a shape and colour.
        AddLibrarySection(Loc.T("CONTROL"),
            Entry(Loc.T("Wait seconds"), ProgramBlockKind.WaitSeconds),
            Entry(Loc.T("Wait until"), ProgramBlockKind.WaitUntil),
            IfEntry(),
            Entry(Loc.T("If / else"), ProgramBlockKind.If),
            Entry(Loc.T("Repeat"), ProgramBlockKind.Repeat),
            Entry(Loc.T("While"), ProgramBlockKind.While),
            Entry(Loc.T("Exit loop"), ProgramBlockKind.BreakLoop),
            Entry(Loc.T("Next loop pass"), ProgramBlockKind.ContinueLoop));
        AddLibrarySection(Loc.T("MESSAGES"),
            Entry(Loc.T("Send message"), ProgramBlockKind.SendMessage),
            Entry(Loc.T("Stop transmitting"), ProgramBlockKind.Action, ActionKind.StopTransmitting));
        AddLibrarySection(Loc.T("VARIABLES"),
            Entry(Loc.T("Set variable"), ProgramBlockKind.SetVariable),
            ChangeVariableEntry());
        AddLibrarySection(Loc.T("OUTPUT"),
            Entry(Loc.T("Log"), ProgramBlockKind.Log),
            Entry(Loc.T("Show value"), ProgramBlockKind.ShowValue),
            Entry(Loc.T("Show gauge"), ProgramBlockKind.ShowGauge),
            Entry(Loc.T("Clear displays"), ProgramBlockKind.ClearDisplays),
            Entry(Loc.T("Verbose when"), ProgramBlockKind.Verbose));
        AddLibrarySection(Loc.T("BUTTONS"),
            Entry(Loc.T("Set button"), ProgramBlockKind.SetButtonColor));
        AddLibrarySection(Loc.T("ASK PLAYER"),
            AskPlayerEntry());
        AddLibrarySection(Loc.T("SOUND"),
            Entry(Loc.T("Play sound"), ProgramBlockKind.Action, ActionKind.PlaySound));
        AddLibrarySection(Loc.T("NOTES"),
            Entry(Loc.T("Comment"), ProgramBlockKind.Comment),
            Entry(Loc.T("Turn off blocks"), ProgramBlockKind.Disabled));
        var finish = new List<LibraryEntry>
        {
            Entry(Loc.T("End success"), ProgramBlockKind.EndSuccess),
            Entry(Loc.T("End failure"), ProgramBlockKind.EndFailure),
            Entry(Loc.T("Stop this event"), ProgramBlockKind.StopEvent)
        };
        // ReturnEntry reads _editingOperation's return type, so Return is offered only in this
        // state.
        if (_editingOperation is not null) finish.Add(ReturnEntry());
        // The spread turns the list into the array that the params parameter expects.
        AddLibrarySection(Loc.T("FINISH"), [.. finish]);
        if (_operations.Count > 0)
        {
            // One "Call" entry per saved operation, in _operations order. op is declared inside
            // the loop, so each factory lambda captures its own operation rather than the last
            // one.
            var custom = new LibraryEntry[_operations.Count];
            for (var index = 0; index < custom.Length; index++)
            {
                var op = _operations[index];
                custom[index] = new LibraryEntry(
                    Loc.F("Call {0}", op.Name), () => DraftBlock.Call(NextId("block"), op),
                    ProgramBlockKind.CallOperation, Loc.F("Runs your saved “{0}” operation, then continues with the next block.", op.Name), null);
            }
            AddLibrarySection(Loc.T("MY OPERATIONS"), custom);
        }
        // These two sections take the container and filter explicitly. They are added after the
        // block sections, so they always render last.
        AddExpressionLibrarySection(_library, _search.Text.Trim());
        AddSavedValueLibrarySection(_library, _search.Text.Trim());
    }

    private void AddLibrarySection(string title, params LibraryEntry[] entries)
    {
        // With an empty filter every entry is shown. Otherwise matching is a case-insensitive
        // substring test on label or description. For example, "stage" keeps "Stage" and "Stage
        // handoff" in FLIGHT.
        var filter = _search.Text.Trim();
        var hasHeading = false;
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            if (filter.Length > 0 && !entry.Label.Contains(filter, System.StringComparison.OrdinalIgnoreCase)
                && !entry.Description.Contains(filter, System.StringComparison.OrdinalIgnoreCase)) continue;
            // The heading is added lazily before the first surviving entry, so a section with no
            // matches adds nothing at all.
            if (!hasHeading)
            {
                _library.AddChild(UiKit.SectionLabel(Loc.T(title), false));
                hasHeading = true;
            }
            _library.AddChild(BuildLibraryBlock(entry));
        }
    }

    private Control BuildLibraryBlock(LibraryEntry entry, bool compact = false)
    {
        // Compact mode turns a Flow shape into Command before the height is chosen, so a compact
        // block gets LibraryBlockHeight instead of LibraryFlowHeight. The drag preview still uses
        // the uncompacted BlockShape.
        var shape = BlockShape(entry.Kind);
        if (compact && shape == ProgramBlockShape.Flow) shape = ProgramBlockShape.Command;
        var block = new ProgramBlockSurface
        {
            Shape = shape,
            Tint = BlockColor(entry.Kind),
            TabInsideRect = true,
            CustomMinimumSize = AppTheme.Size(0, shape == ProgramBlockShape.Flow ? LibraryFlowHeight : LibraryBlockHeight),
            TooltipText = entry.Description
        };
        AddProgramBlockMargins(block, 10, 2);
        // The node name replaces spaces with underscores, so "Set throttle" becomes
        // "LibraryDrag_Set_throttle".
        var button = new ProgramDragHandle
        {
            Name = "LibraryDrag_" + entry.Label.Replace(' ', '_'),
            Text = entry.Label,
            Flat = true,
            Alignment = HorizontalAlignment.Left,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = entry.Description,
            DragData = () =>
            {
                // The real block travels through _pendingLibraryDrag; the returned string only
                // marks the drag as a new block. Create runs on every drag start, so each drop
                // gets a block with a fresh id.
                _pendingLibraryDrag = entry.Create();
                return "new-block";
            },
            DragEnded = EndProgramDrag,
            PreviewText = entry.Label,
            PreviewTint = BlockColor(entry.Kind),
            PreviewShape = BlockShape(entry.Kind),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin
        };
        UiKit.ApplyTextButton(button);
        BindInk(button, ProgramBlockPalette.TextOn(BlockColor(entry.Kind)));
        // These are assigned after ApplyTextButton and BindInk, so they are the final values
        // whatever those calls set.
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        button.CustomMinimumSize = AppTheme.Size(0, LibraryLabelHeight);
        button.ClipText = true;
        button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        button.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        ApplyPaddingFreeButtonStates(button);
        // This flag is local to one button and is shared by the two lambdas below. The
        // touch-description callback raises it so that the press ending that gesture shows the
        // description instead of adding a block.
        var suppressNextPress = false;
        AttachTouchDescription(button, entry.Label, entry.Description, () => suppressNextPress = true);
        button.Pressed += () =>
        {
            // The suppression is consumed on use, so only one press is swallowed per description
            // gesture.
            if (suppressNextPress) { suppressNextPress = false; return; }
            // A plain press appends a newly created block through AddBlock. The drag path is not
            // involved.
            AddBlock(entry.Create());
        };
        block.AddChild(button);
        block.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return block;
    }

    /// <summary>
    /// The last argument is a category: Play sound maps to SOUND, and setting or clearing a target
    /// maps to TARGET. Other entries get null.
    /// </summary>
    private LibraryEntry Entry(string label, ProgramBlockKind kind, ActionKind action = default)
        => new LibraryEntry(label, () => DraftBlock.New(NextId("block"), kind, action), kind,
            BlockDescription(kind, action),
            kind == ProgramBlockKind.Action && action == ActionKind.PlaySound ? Loc.T("SOUND")
            : kind == ProgramBlockKind.Action && action is ActionKind.SetNavTarget or ActionKind.SetTargetVessel ? Loc.T("TARGET")
            : null);

    private LibraryEntry AskPlayerEntry()
        => new LibraryEntry(Loc.T("Ask player"), () =>
        {
            var block = DraftBlock.New(NextId("block"), ProgramBlockKind.AskPlayer, default);
            // The first name from AskTargetNames(false) is preferred. Only when that list is empty
            // is the first name from AskTargetNames(true) used, with AskVariable set as well. If
            // both are empty, Name keeps whatever DraftBlock.New gave it.
            var numbers = AskTargetNames(false);
            if (numbers.Count > 0) block.Name = numbers[0];
            else
            {
                var flags = AskTargetNames(true);
                if (flags.Count > 0) { block.AskVariable = true; block.Name = flags[0]; }
            }
            return block;
        }, ProgramBlockKind.AskPlayer, BlockDescription(ProgramBlockKind.AskPlayer, default), null);

    private LibraryEntry ReturnEntry()
        => new LibraryEntry(Loc.T("Return"), () =>
        {
            var block = DraftBlock.New(NextId("block"), ProgramBlockKind.Return, default);
            // A typed return gets a starting value of the matching kind: false for Boolean,
            // otherwise the constant 0 in the type's unit. Each value takes a new expression id.
            // With no ReturnType, OriginalValue is left as created.
            if (_editingOperation?.ReturnType is { } type)
                block.OriginalValue = type.Kind == ProgramValueKind.Boolean ? ProgramExpression.Flag(NextId("expression"), false)
                    : ProgramExpression.Constant(NextId("expression"), 0, type.Unit);
            return block;
        }, ProgramBlockKind.Return, BlockDescription(ProgramBlockKind.Return, default), null);

    private LibraryEntry IfEntry()
        => new LibraryEntry(Loc.T("If"), () =>
        {
            // The description below tells the player that the inspector can switch the else branch
            // back on.
            var block = DraftBlock.New(NextId("block"), ProgramBlockKind.If, default);
            // "If" and "If / else" create the same If kind; only this flag tells them
            // apart.
            block.NoElse = true;
            return block;
        }, ProgramBlockKind.If, Loc.T("Runs the blocks inside only when its condition is true, then carries on. Turn on the else branch in the inspector to also run blocks when it is false."), null);

    private LibraryEntry GuidanceEntry(string label, GuidanceTaskKind kind)
        => new LibraryEntry(label, () => DraftBlock.Guidance(NextId("block"), kind), ProgramBlockKind.Guidance,
            GuidanceDescription(kind), null);

    private LibraryEntry ChangeVariableEntry()
        => new LibraryEntry(Loc.T("Change variable by"), () =>
        {
            // The entry is tagged SetVariable, so it looks like "Set variable" in the palette. The
            // adding behaviour comes from the block DraftBlock.ChangeVariableBy builds.
            return DraftBlock.ChangeVariableBy(NextId("block"));
        }, ProgramBlockKind.SetVariable, Loc.T("Adds a signed amount to a numeric variable. Use a negative amount to decrease it."), null);
}
