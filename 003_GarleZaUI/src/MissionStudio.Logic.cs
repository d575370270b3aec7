/*
 * Builds the block library menu, turns the draft into a flight program for saving or returning to
 * the Builder, and diagnoses draft problems for the status badge. Save and Return both go through
 * BuildProgramForExport, which lints and then builds and validates; a null result means no events,
 * and ConfirmProgramRemoval may ask before continuing. Back compares DraftSignature with the
 * _initialDraftSignature baseline, and SaveProgram resets that baseline. ValidateDraft runs
 * DiagnoseDraft, which tries local lint first, then a build, then the craft validator. Messages
 * are rewritten by FriendlyValidationMessage, and the block at fault is marked on the canvas.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Scripting;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI;

// Block library, save/return, program building, and draft diagnostics.
internal sealed partial class MissionStudioSceneController
{
    // MARK: - Compute Menu

    // Library rows in menu order; labels are localization keys.
    private LibraryEntry[] MobileEntries()
    {
        // Fixed flight actions come first, then part entries, then guidance, control, messaging,
        // output and finishing rows; the kind passed here is also what MobileCategory groups on
        // when an entry has no category.
        var entries = new List<LibraryEntry>
        {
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
            Entry(Loc.T("Player control"), ProgramBlockKind.Action, ActionKind.PlayerControlOff),
            Entry(Loc.T("Set target"), ProgramBlockKind.Action, ActionKind.SetTargetVessel),
        };
        // Part entries sit between the fixed flight actions and the guidance rows, so their menu
        // position depends on this call's order.
        entries.AddRange(PartEntries());
        entries.AddRange(new[]
        {
            GuidanceEntry(Loc.T("Ascent to orbit"), GuidanceTaskKind.AscentProfile),
            GuidanceEntry(Loc.T("Circularize"), GuidanceTaskKind.Circularize),
            GuidanceEntry(Loc.T("Execute burn"), GuidanceTaskKind.ExecuteBurn),
            GuidanceEntry(Loc.T("Powered landing"), GuidanceTaskKind.PoweredLanding),
            GuidanceEntry(Loc.T("Auto voyage"), GuidanceTaskKind.AutoVoyage),
            Entry(Loc.T("Wait seconds"), ProgramBlockKind.WaitSeconds, default),
            Entry(Loc.T("Wait until"), ProgramBlockKind.WaitUntil, default),
            IfEntry(),
            Entry(Loc.T("If / else"), ProgramBlockKind.If, default),
            Entry(Loc.T("Repeat"), ProgramBlockKind.Repeat, default),
            Entry(Loc.T("While"), ProgramBlockKind.While, default),
            Entry(Loc.T("Exit loop"), ProgramBlockKind.BreakLoop, default),
            Entry(Loc.T("Next loop pass"), ProgramBlockKind.ContinueLoop, default),
            Entry(Loc.T("Send message"), ProgramBlockKind.SendMessage, default),
            Entry(Loc.T("Stop transmitting"), ProgramBlockKind.Action, ActionKind.StopTransmitting),
            Entry(Loc.T("Set variable"), ProgramBlockKind.SetVariable, default),
            ChangeVariableEntry(),
            Entry(Loc.T("Log"), ProgramBlockKind.Log, default),
            Entry(Loc.T("Show value"), ProgramBlockKind.ShowValue, default),
            Entry(Loc.T("Show gauge"), ProgramBlockKind.ShowGauge, default),
            Entry(Loc.T("Clear displays"), ProgramBlockKind.ClearDisplays, default),
            Entry(Loc.T("Verbose when"), ProgramBlockKind.Verbose, default),
            Entry(Loc.T("Set button"), ProgramBlockKind.SetButtonColor, default),
            AskPlayerEntry(),
            Entry(Loc.T("Play sound"), ProgramBlockKind.Action, ActionKind.PlaySound),
            Entry(Loc.T("End success"), ProgramBlockKind.EndSuccess, default),
            Entry(Loc.T("End failure"), ProgramBlockKind.EndFailure, default),
            Entry(Loc.T("Stop this event"), ProgramBlockKind.StopEvent, default),
            Entry(Loc.T("Comment"), ProgramBlockKind.Comment, default),
            Entry(Loc.T("Turn off blocks"), ProgramBlockKind.Disabled, default),
        });
        // The Return entry is offered only while an operation body is open in the editor.
        if (_editingOperation is not null) entries.Add(ReturnEntry());

        // One Call entry is added per saved operation, after all fixed rows and in _operations
        // order.
        for (int i = 0; i < _operations.Count; i++)
        {
            // The operation is copied to a local so each lambda captures its own operation;
            // capturing _operations[i] would read the shared loop variable when the factory runs,
            // after the loop has finished.
            var operation = _operations[i];
            // The factory runs when the entry is placed, so every placed call block gets a fresh
            // id from NextId.
            entries.Add(new LibraryEntry(Loc.F("Call {0}", operation.Name),
                () => DraftBlock.Call(NextId("block"), operation), ProgramBlockKind.CallOperation,
                Loc.F("Runs your saved “{0}” operation, then continues with the next block.", operation.Name)));
        }
        return entries.ToArray();
    }

    // The entry's own category, otherwise a heading grouped by block kind.
    private static string MobileCategory(LibraryEntry entry) => entry.Category is null ? entry.Kind switch
    {
        ProgramBlockKind.Action => Loc.T("FLIGHT"),
        ProgramBlockKind.Guidance => Loc.T("GUIDANCE"),
        ProgramBlockKind.If or ProgramBlockKind.Repeat
            or ProgramBlockKind.While or ProgramBlockKind.WaitSeconds or ProgramBlockKind.WaitUntil
            or ProgramBlockKind.BreakLoop or ProgramBlockKind.ContinueLoop => Loc.T("CONTROL"),
        ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage => Loc.T("MESSAGES"),
        ProgramBlockKind.SetVariable => Loc.T("VARIABLES"),
        ProgramBlockKind.Log or ProgramBlockKind.Verbose or ProgramBlockKind.ShowValue
            or ProgramBlockKind.ShowGauge or ProgramBlockKind.ClearDisplays => Loc.T("OUTPUT"),
        ProgramBlockKind.SetButtonColor or ProgramBlockKind.SetButtonText => Loc.T("BUTTONS"),
        ProgramBlockKind.AskPlayer => Loc.T("ASK PLAYER"),
        ProgramBlockKind.Comment or ProgramBlockKind.Disabled => Loc.T("NOTES"),
        ProgramBlockKind.EndSuccess or ProgramBlockKind.EndFailure or ProgramBlockKind.StopEvent
            or ProgramBlockKind.Return => Loc.T("FINISH"),
        ProgramBlockKind.CallOperation => Loc.T("MY OPERATIONS"),
        _ => Loc.T("BLOCKS"),
    } : Loc.T(entry.Category);

    // MARK: - Save / Return
    // Save writes the rocket with the designed program and stays on
    // this screen.

    private void Save()
    {
        // While an operation body is open, Save commits that body edit instead of writing the
        // rocket; Return does the same.
        if (_editingOperation is not null)
        {
            FinishOperationBodyEdit();
            return;
        }

        // Without a craft handoff there is no rocket loaded from the Builder to write the program
        // into.
        if (!_hasCraftHandoff)
        {
            ShowError(Loc.T("Open Automation from a rocket in the Builder before saving."));
            return;
        }

        try
        {
            // Throws on a lint, build or validation problem, which is caught below; null means the
            // draft has no events.
            FlightProgram? program = BuildProgramForExport();
            var store = new BlueprintStore();
            // The save may run later, only after the player confirms the removal dialog. The
            // request then runs the mod and overwrite checks before writing.
            ConfirmProgramRemoval(program, () => new ProgramSaveRequest { store = store, program = program, scene = this }.Run());
        }
        catch (Exception ex)
        {
            // Lint problems arrive here as ArgumentException with the plain lint message.
            ShowProgramProblem(ex.Message);
        }
    }

    /// <summary>
    /// While busy, the badge shows a checking state, and what it showed before is restored once
    /// done. The ??= keeps the first stored badge, so a second busy call cannot store the checking
    /// text itself: READY → busy → CHECKING MODS → busy again, stored value still READY → not busy
    /// → READY.
    /// </summary>
    private void ShowModCheck(bool busy)
    {
        if (busy)
        {
            _validationBeforeModCheck ??= (_validationText, _validationColor);
            SetValidation(Loc.T("CHECKING MODS"), AppTheme.TextSecondary);
        }
        else if (_validationBeforeModCheck is { } previous)
        {
            // Cleared before restoring so a later busy call stores the badge afresh.
            _validationBeforeModCheck = null;
            SetValidation(previous.Item1, previous.Item2);
        }
    }

    // The name the replace guard compares against after its mod scan: a save is dropped when the
    // rocket was renamed meanwhile.
    private string ModCheckSummary() => _blueprint.Name;

    // The guard dropped the save because the rocket was renamed during the scan.
    private void HideModCheck()
    {
        // The badge is restored before the error is shown.
        ShowModCheck(false);
        ShowError(Loc.F("\"{0}\" not saved: the rocket was renamed, save again", _blueprint.Name));
    }

    private void ShowProgramProblem(string rawMessage)
    {
        // The full draft diagnosis is preferred over the raw message,
        // because it can also point at the block at fault.
        ValidateDraft();
        // ValidateDraft leaves _validationMessage null when its own diagnosis finds nothing, and
        // only then is the raw exception text used.
        if (_validationMessage is not null)
            ShowValidationDetails();
        else
            ShowError(FriendlyValidationMessage(rawMessage));
    }

    /// <summary>
    /// Builds the blueprint to write: the loaded blueprint with the new program, merged with the
    /// stored copy when one exists under the same name. If loading or merging throws, the unmerged
    /// blueprint is saved rather than failing the save.
    /// </summary>
    private CraftBlueprint? KeepWhatTheLabCannotSee(BlueprintStore store, FlightProgram program)
    {
        // The armed flag keeps its value from when the screen opened, so changing the program does
        // not change it.
        var updated = new CraftBlueprint(_blueprint, program, ProgramArmed: _originalProgramArmed);
        if (!store.Exists(_blueprint.Name)) return updated;
        try { return CraftBlueprintCarryOver.KeepingUnseen(updated, store.LoadCraft(_blueprint.Name)); }
        catch (Exception) { return updated; }
    }

    /// <summary>
    /// Store errors are shown raw; the baseline fields below change only after the write succeeds.
    /// </summary>
    private void SaveProgram(BlueprintStore store, FlightProgram? program)
    {
        try
        {
            // Whatever this screen cannot see is kept from the saved
            // rocket, so only the program is replaced.
            store.Save(KeepWhatTheLabCannotSee(store, program));
            // The saved state becomes the baseline for unsaved changes.
            _originalProgram = program;
            // With the new signature as baseline, Back treats the just-saved draft as unchanged
            // and leaves without a discard prompt.
            _initialDraftSignature = DraftSignature();
            BuilderHandoff.PendingBuilderSavedSignature = null;
            SetValidation(Loc.T("SAVED"), AppTheme.Green);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Return hands the built program to the Builder through LeaveStudio without writing it to the
    /// store; a draft that fails lint or validation keeps the player here with the problem shown.
    /// </summary>
    private void Return()
    {
        if (_editingOperation is not null)
        {
            FinishOperationBodyEdit();
            return;
        }

        try
        {
            FlightProgram? program = BuildProgramForExport();
            // The original armed flag is passed, just as Save writes it.
            ConfirmProgramRemoval(program, () => LeaveStudio(program, _originalProgramArmed));
        }
        catch (Exception ex)
        {
            ShowProgramProblem(ex.Message);
        }
    }

    /// <summary>
    /// Back always leaves with the original program, never the draft, and asks first only when the
    /// draft differs from the baseline signature.
    /// </summary>
    private void Back()
    {
        if (_editingOperation is not null)
        {
            // Back on an operation body cancels that edit, whereas Save and Return finish it.
            CancelOperationBodyEdit();
            return;
        }

        try
        {
            // An invalid draft does not block leaving; the player only
            // confirms that the changes are discarded.
            if (_events.Count > 0) BuildProgram();
            // Equal encoded text means nothing changed, so the studio is left with no prompt.
            if (string.Equals(DraftSignature(), _initialDraftSignature, StringComparison.Ordinal))
            {
                LeaveStudio(_originalProgram, _originalProgramArmed);
                return;
            }
            UiModal.Confirm(_host, Loc.T("DISCARD CHANGES?"),
                Loc.T("Return to the Builder without these automation changes?"),
                Loc.T("DISCARD"), () => LeaveStudio(_originalProgram, _originalProgramArmed), true);
        }
        catch (Exception ex)
        {
            // Reached when building or encoding throws; the friendly message tells the player why
            // the changes cannot be kept.
            UiModal.Confirm(_host, Loc.T("DISCARD INVALID CHANGES?"),
                FriendlyValidationMessage(ex.Message) + "\n\n" +
                Loc.T("Return without these automation changes?"),
                Loc.T("DISCARD"), () => LeaveStudio(_originalProgram, _originalProgramArmed), true);
        }
    }

    /// <summary>
    /// The BuilderHandoff statics carry the blueprint, program and armed flag to the Builder scene.
    /// They are set only when the studio was opened from a rocket, but the scene change happens
    /// either way.
    /// </summary>
    private void LeaveStudio(FlightProgram? program, bool armed)
    {
        if (_hasCraftHandoff)
        {
            BuilderHandoff.PendingBlueprint = _blueprint;
            BuilderHandoff.PendingFlightProgram = program;
            BuilderHandoff.PendingFlightProgramArmed = armed;
        }
        _host.GetTree().ChangeSceneToFile(MissionLabHandoff.ReturnScene);
    }

    /// <summary>
    /// Encodes the draft into a string used to detect unsaved changes. With events, the encoded
    /// program is the signature; craft validation is off by default, so a draft the craft check
    /// rejects still gets a signature, although building blocks can still throw.
    /// </summary>
    private string DraftSignature(bool validateCraft = false)
    {
        if (_events.Count > 0)
            return FlightProgramCodec.Encode(BuildProgram(validateCraft));

        // Operations are built even with no events, because they count toward the signature.
        var operations = new ProgramOperation[_operations.Count];
        for (int i = 0; i < operations.Length; i++) operations[i] = _operations[i].Build();
        // Parameters, variables and operations still count as changes
        // when no event exists. The placeholder event keeps this shell
        // apart from a real program.
        var shell = new FlightProgram(ProgramStorageName, new ProgramEventStack[]
        {
            new("signature", "", ProgramEventKind.OnStart, Array.Empty<ProgramBlock>())
        }, _parameters, _variables, operations, _roles, _cinematic);
        // The "no-events:" prefix keeps an event-less draft's signature distinct from any real
        // program's, even one whose only event matches the placeholder.
        return "no-events:" + FlightProgramCodec.Encode(shell);
    }

    // A program with no event blocks can never fire, so the rocket is
    // left without one. Confirm before dropping the parameters,
    // variables, roles and operations the player designed.
    private void ConfirmProgramRemoval(FlightProgram? program, Action proceed)
    {
        // This proceeds at once when a program exists or nothing designed would be lost. For
        // example, no events and zero parameters, variables, roles and operations proceeds
        // silently; no events and one variable asks first.
        if (program is not null ||
            _parameters.Count + _variables.Count + _roles.Count + _operations.Count == 0)
        {
            proceed();
            return;
        }
        UiModal.Confirm(_host, Loc.T("REMOVE PROGRAM?"),
            Loc.T("This program has no events, so the rocket will have no flight program. Its parameters, variables, part roles and operations are removed too."),
            Loc.T("REMOVE"), proceed, true);
    }

    /// <summary>
    /// Builds every event stack and operation in list order into one program. The Build calls and
    /// the craft validator can throw, and each caller catches that to show the problem or a discard
    /// prompt.
    /// </summary>
    private FlightProgram BuildProgram(bool validateCraft = true)
    {
        var events = new ProgramEventStack[_events.Count];
        for (int i = 0; i < events.Length; i++) events[i] = _events[i].Build();
        var operations = new ProgramOperation[_operations.Count];
        for (int i = 0; i < operations.Length; i++) operations[i] = _operations[i].Build();
        var program = new FlightProgram(ProgramStorageName, events, _parameters, _variables,
            operations, _roles, _cinematic);
        // The program is checked against the rocket's blueprint unless
        // the caller only needs its encoded form.
        if (validateCraft) FlightProgramCraftValidator.Validate(_blueprint, program);
        return program;
    }

    // MARK: - Validation badge

    // Updates the status badge and marks the block at fault.
    private void ValidateDraft()
    {
        // The diagnosis fills both the message used by ShowProgramProblem and the marked block.
        var diagnosis = DiagnoseDraft();
        string? message = diagnosis.Message;
        string? blockId = diagnosis.BlockId;
        _validationMessage = message;
        SetErrorBlock(blockId);
        // Three badge states. No events gives no message, so an empty draft shows NO PROGRAM. A
        // clean draft with events shows READY, and any message shows NEEDS WORK.
        if (message is null && _events.Count == 0) SetValidation(Loc.T("NO PROGRAM"), AppTheme.TextSecondary);
        else if (message is null) SetValidation(Loc.T("READY"), AppTheme.Success);
        else SetValidation(Loc.T("NEEDS WORK"), AppTheme.Red);
    }

    /// <summary>
    /// Checks run from most to least precise: lint names an exact block, a build failure names
    /// none, and a validator failure is mapped back to a block when the locator can find one.
    /// </summary>
    private (string? Message, string? BlockId) DiagnoseDraft()
    {
        if (_events.Count == 0) return (null, null);

        // Local wiring mistakes identify the exact card to repair. The
        // complete program validator remains the guardrail for structural
        // and craft-wide problems once those fine checks pass.
        if (LintDraft() is var lint && lint is not null) return lint.Value;

        // A block that fails to build yields no block id, so no card is marked.
        if (!TryBuildDraftParts(out var events, out var operations, out string? buildProblem))
            return (FriendlyValidationMessage(buildProblem), null);

        try
        {
            var program = new FlightProgram(ProgramStorageName, events,
                _parameters, _variables, operations, _roles, _cinematic);
            FlightProgramCraftValidator.Validate(_blueprint, program);
            return (null, null);
        }
        catch (Exception ex)
        {
            // The locator maps the validator's message back to a block in the freshly built parts,
            // so the badge can mark the card.
            var target = ProgramValidationLocator.Locate(ex.Message, events, operations);
            return (FriendlyValidationMessage(ex.Message), target.BlockId);
        }
    }

    /// <summary>
    /// Builds event stacks and operations without throwing. On failure the arrays may be only
    /// partly filled, and error holds the exception message.
    /// </summary>
    private bool TryBuildDraftParts(out ProgramEventStack[] events,
        out ProgramOperation[] operations, out string? error)
    {
        events = new ProgramEventStack[_events.Count];
        operations = new ProgramOperation[_operations.Count];
        try
        {
            // Events are built before operations, so an event problem is reported even when an
            // operation would also fail.
            for (int i = 0; i < events.Length; i++) events[i] = _events[i].Build();
            for (int i = 0; i < operations.Length; i++) operations[i] = _operations[i].Build();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // Local checks that name the exact block at fault.
    private (string Message, string? BlockId)? LintDraft()
    {
        // Events are linted before operations, and the first problem found wins, so at most one
        // block is marked.
        for (int i = 0; i < _events.Count; i++)
            if (LintBlocks(_events[i].Blocks) is { } problem) return problem;
        for (int i = 0; i < _operations.Count; i++)
            if (LintBlocks(_operations[i].Blocks) is { } problem) return problem;
        return null;
    }

    /// <summary>
    /// Walks depth-first: a block, then its body, then its else body, then the next sibling. In an
    /// If whose body holds a bad block and whose next sibling is also bad, the body's block is
    /// reported.
    /// </summary>
    private (string Message, string? BlockId)? LintBlocks(List<DraftBlock> blocks)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            if (LintProblem(block) is { } problem) return (problem, block.Id);
            if (LintBlocks(block.Body) is { } bodyProblem) return bodyProblem;
            if (LintBlocks(block.ElseBody) is { } otherProblem) return otherProblem;
        }
        return null;
    }

    private string? LintProblem(DraftBlock block)
    {
        // A part command problem takes precedence over the Auto voyage check.
        if (PartCommandProblem(block) is { } partProblem) return partProblem;
        // Auto voyage needs a chosen destination unless it is set to voyage to a craft.
        if (block.Kind == ProgramBlockKind.Guidance &&
            block.GuidanceKind == GuidanceTaskKind.AutoVoyage &&
            !block.GuidanceVoyageToCraft &&
            VoyageDestination(block) is null)
            return Loc.T("Choose a destination for the Auto voyage block.");
        return null;
    }

    /// <summary>
    /// Lint runs first so a local problem throws with its plain message. A draft without events
    /// returns null instead of a program, which ConfirmProgramRemoval treats as removing it.
    /// </summary>
    private FlightProgram? BuildProgramForExport()
    {
        if (LintDraft() is { } local) throw new ArgumentException(local.Message);
        return _events.Count == 0 ? null : BuildProgram();
    }

    // Marks the block at fault and redraws only the cards whose state
    // changed.
    private void SetErrorBlock(string? blockId)
    {
        _errorBlockId = blockId;
        for (int i = 0; i < _blockSurfaces.Count; i++)
        {
            var surface = _blockSurfaces[i].Surface;
            // Cards whose Godot node has already been freed are skipped.
            if (!GodotObject.IsInstanceValid(surface)) continue;
            bool error = IsErrorBlock(_blockSurfaces[i].Block.Id);
            // A redraw is queued only when the flag flips, so unchanged cards are not redrawn.
            if (surface.HasError != error)
            {
                surface.HasError = error;
                surface.QueueRedraw();
            }
        }
    }

    // Replaces raw block and expression ids with block titles and
    // tidies the sentence before it reaches players.
    private string FriendlyValidationMessage(string message)
    {
        string text = message;
        // Each replacement handles only the first occurrence of its token; an id not found becomes
        // a generic phrase.
        text = ReplaceQuotedId(text, "block '", id =>
            FindAnyBlock(id) is { } block ? Loc.F("the “{0}” block", BlockTitle(block)) : Loc.T("a block"));
        text = ReplaceQuotedId(text, "expression '", id =>
            FindExpressionOwner(id) is { } owner
                ? Loc.F("a value in the “{0}” block", BlockTitle(owner))
                : Loc.T("a value"));
        // An empty message is returned as is, since the capitalizing below would index past its
        // end.
        if (text.Length == 0) return text;
        // For example, "block 'b7' has no target" with b7 titled Stage becomes "The “Stage” block
        // has no target." after the period is added.
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return text.EndsWith('.') ? text : text + ".";
    }

    /// <summary>
    /// Replaces the first quoted id after the token with describe's text. For "bad block 'x' here"
    /// and token "block '": start 4, valueStart 11, valueEnd 12, giving "bad " + describe("x") + "
    /// here".
    /// </summary>
    private static string ReplaceQuotedId(string text, string token, Func<string, string> describe)
    {
        int start = text.IndexOf(token, StringComparison.Ordinal);
        if (start < 0) return text;
        int valueStart = start + token.Length;
        int valueEnd = text.IndexOf('\'', valueStart);
        // An empty id ('') or a missing closing quote leaves the text unchanged; -1 from IndexOf
        // also falls here.
        if (valueEnd <= valueStart) return text;
        return text[..start] + describe(text[valueStart..valueEnd]) + text[(valueEnd + 1)..];
    }

    /// <summary>
    /// Searches event stacks first, then operations, and returns the first match.
    /// </summary>
    private DraftBlock? FindAnyBlock(string id)
    {
        for (int i = 0; i < _events.Count; i++)
            if (FindBlock(_events[i].Blocks, id, out var block, out _)) return block;
        for (int i = 0; i < _operations.Count; i++)
            if (FindBlock(_operations[i].Blocks, id, out var block, out _)) return block;
        return null;
    }

    /// <summary>
    /// Rebuilds the draft and passes the locator a synthetic message naming the expression, reusing
    /// the lookup that maps validator errors to blocks; returns null if the draft cannot be built.
    /// </summary>
    private DraftBlock? FindExpressionOwner(string expressionId)
    {
        if (!TryBuildDraftParts(out var events, out var operations, out _)) return null;
        var target = ProgramValidationLocator.Locate("expression '" + expressionId + "'",
            events, operations);
        return target.BlockId is null ? null : FindAnyBlock(target.BlockId);
    }

    /// <summary>
    /// Searches only CanvasEvents, and reports the event whose block tree holds the id as the
    /// owner.
    /// </summary>
    private bool FindCanvasBlock(string blockId, out DraftEvent? owner, out DraftBlock? block)
    {
        for (int i = 0; i < CanvasEvents.Count; i++)
        {
            if (FindBlock(CanvasEvents[i].Blocks, blockId, out block, out _))
            {
                owner = CanvasEvents[i];
                return true;
            }
        }
        // Both outputs are set to null on a miss, overriding anything FindBlock wrote in earlier
        // iterations.
        owner = null;
        block = null;
        return false;
    }
}
