/*
 * Builds the menus and in-place edits that act on the selected node of a mission-program
 * expression: replace, unwrap, swap, clear, copy, cut, paste, boolean toggle, inline number
 * editing and the expression drag source. Each action first calls TryGetExpressionSelection to get
 * the owner, the root expression, the expected type and the selected node. It then asks
 * ProgramExpressionEditing for a new root and passes that root, with _expressionPath, to
 * CommitExpression, along with the message to show when the edit does not fit. Menus collect
 * MenuRow entries holding a group, title, printed preview and apply callback, and
 * OpenExpressionMenu renders them as grouped buttons in a modal.
 */
namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using static GarleZa.Loc;
// --- Expression workspace state/behavior: selection, undo, clipboard, menus. ---

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Every candidate is trial-run through Replace, and only non-null results become rows, so the
    /// menu lists only edits that type-check in this slot. Rows are added in this order: blank
    /// value, direct sources, part references, operator swaps, then unit-crossing casts.
    /// </summary>
    private void OpenReplaceMenu()
    {
        if (!TryGetExpressionSelection(out _, out var owner, out var root, out var expected, out var node))
        {
            return;
        }

        var names = FormulaNames(owner);
        var path = _expressionPath!;
        var rows = new List<MenuRow>();
        // Blanks are type-driven. A true/false slot is never offered a numeric
        // picker hidden behind it, and vice versa.
        var blankType = ProgramExpressionEditing.SlotType(root, expected, path);
        // The type inferred by TypeOf is preferred, and the node's own declared Type is used only
        // when inference yields null.
        var wanted = ProgramExpressionTyping.TypeOf(node, 1) ?? node.Type;
        // The preview prints the node found at the path in the rebuilt root, not the blank itself,
        // so it shows exactly what Replace placed there.
        if (ProgramExpressionEditing.Replace(root, expected, path,
            ProgramExpressionEditing.Blank(wanted, PreviewId()), PreviewId) is { } emptyValue)
        {
            rows.Add(new MenuRow(T("VALUE"),
                wanted.Kind == ProgramValueKind.Boolean ? T("Boolean") : T("A number"),
                ProgramFormula.Print(ProgramExpressionEditing.At(emptyValue, path)!, names),
                () => CommitExpression(emptyValue, path, T("This value does not fit here."))));
        }

        // Cast rows are kept aside here and appended only after all other rows are built.
        var casts = new List<MenuRow>();
        foreach (var source in ConditionSources())
        {
            if (!SourceVisibleFor(source, owner))
            {
                continue;
            }

            // Each source builds a fresh candidate node with a new preview id.
            var built = source.Build(PreviewId());
            // A direct fit is tried first. Only if that fails, and both the slot and the source
            // are numeric, is Replace retried with the final true argument that lets the number
            // cross units.
            if (ProgramExpressionEditing.Replace(root, expected, path, built, PreviewId) is { } direct)
            {
                rows.Add(new MenuRow(SourceGroup(source), SourceTitle(source),
                    ProgramFormula.Print(built, names),
                    () => CommitExpression(direct, path, T("This value does not fit here.")),
                    SourceHelp(source)));
            }
            else if (blankType is { Kind: ProgramValueKind.Number } &&
                source.Type.Kind == ProgramValueKind.Number)
            {
                // A mass reporter in a length slot is not a dead end: its numeric
                // value can be reinterpreted, with both units left visible.
                if (ProgramExpressionEditing.Replace(root, expected, path,
                    built, PreviewId, true) is { } cast)
                {
                    // The title reads as the source title followed by "(source unit as slot
                    // unit)", so both units stay visible in the row.
                    casts.Add(new MenuRow(T("OTHER UNITS (NUMBER KEPT AS IS)"),
                        F("{0} ({1} as {2})", SourceTitle(source),
                            CastUnitName(source.Type.Unit), CastUnitName(blankType.Value.Unit)),
                        ProgramFormula.Print(ProgramExpressionEditing.At(cast, path)!, names),
                        () => CommitExpression(cast, path, T("This value does not fit here.")),
                        SourceHelp(source)));
                }
            }
        }

        // Part references are offered only when the wanted type is a part, with one row per label
        // returned by PartScope.
        if (wanted.Kind == ProgramValueKind.Part)
        {
            foreach (var (partLabel, defined) in PartScope(owner))
            {
                if (ProgramExpressionEditing.Replace(root, expected, path,
                    ProgramExpression.PartRef(PreviewId(), partLabel), PreviewId) is { } reference)
                {
                    rows.Add(new MenuRow(T("PARTS"), partLabel, partLabel,
                        () => CommitExpression(reference, path, T("This value does not fit here."))));
                }
            }
        }

        // Each choice swaps the operator while keeping its current inputs; the preview comes from
        // choice.Result at the same path.
        foreach (var choice in ProgramExpressionEditing.ReplaceChoices(root, expected, path, PreviewId))
        {
            var captured = choice;
            rows.Add(new MenuRow(T("OPERATOR (KEEPS ITS INPUTS)"), OperatorTitle(choice.Kind),
                ProgramFormula.Print(ProgramExpressionEditing.At(choice.Result, path)!, names),
                () => CommitExpression(captured.Result, path, T("This operator does not fit here.")),
                ProgramHelp.Operator(choice.Kind)));
        }

        // The unit-crossing group is true but almost never wanted while picking an
        // ordinary value, so it is offered after the real alternatives.
        rows.AddRange(casts);
        OpenExpressionMenu(T("REPLACE WITH"), rows);
    }

    /// <summary>
    /// Every source kind except OperationArgument is always visible; operation arguments appear
    /// only when OperationContaining finds an operation around the owner.
    /// </summary>
    private bool SourceVisibleFor(ConditionSource source, object owner)
    {
        return source.Kind != ProgramExpressionKind.OperationArgument ||
            OperationContaining(owner) is not null;
    }

    /// <summary>
    /// Replaces the selected wrapper with one of its operands, chosen from the indices that
    /// UnwrapChoices reports as fitting the slot.
    /// </summary>
    private void UnwrapSelected()
    {
        if (!TryGetExpressionSelection(out _, out var owner, out var root, out var expected, out var node))
        {
            return;
        }

        // The removed wrapper's unit and kind may differ from what the slot kept.
        // Suggest the operand whose type already fits.
        var viable = ProgramExpressionEditing.UnwrapChoices(root, expected, _expressionPath);
        var path = _expressionPath!;
        // With exactly one fitting operand, it is committed straight away and no menu opens. With
        // none, the menu opens with only its cancel action.
        if (viable.Count == 1)
        {
            CommitExpression(ProgramExpressionEditing.Unwrap(root, expected, path, viable[0]), path, T("This input does not fit here."));
            return;
        }

        var names = FormulaNames(owner);
        var rows = new List<MenuRow>();
        foreach (var index in viable)
        {
            var i = index;
            // The row title is the lowercased input name, and the preview is that operand printed
            // with the owner's formula names.
            rows.Add(new MenuRow(T("KEEP"), ExpressionInputName(node.Kind, index).ToLowerInvariant(),
                ProgramFormula.Print(node.Operands[index], names),
                () => CommitExpression(
                    ProgramExpressionEditing.Unwrap(root, expected, path, i), path, T("This input does not fit here."))));
        }

        OpenExpressionMenu(T("UNWRAP: KEEP WHICH INPUT?"), rows);
    }

    /// <summary>
    /// Exchanges the inputs of the selected node; the message is shown when the swapped inputs do
    /// not fit their units.
    /// </summary>
    private void SwapSelected()
    {
        if (!TryGetExpressionSelection(out _, out _, out var root, out var expected, out _))
        {
            return;
        }

        CommitExpression(ProgramExpressionEditing.Swap(root, expected, _expressionPath),
            _expressionPath, T("Swapping these inputs would not fit their units."));
    }

    /// <summary>
    /// Resets the slot to a blank that gets a new preview id.
    /// </summary>
    private void DeleteSelectedExpression()
    {
        if (!TryGetExpressionSelection(out _, out _, out var root, out var expected, out _))
        {
            return;
        }

        CommitExpression(ProgramExpressionEditing.Reset(root, expected, _expressionPath!, PreviewId()),
            _expressionPath, T("This value cannot be cleared."));
    }

    // Paste inserts a freshly reid-ed copy, so a pasted operation can never
    // share identifiers with its source. Paste follows the normal slot rules: it
    // replaces the selected slot only if the copied units fit there.
    private void CopySelectedExpression()
    {
        if (!TryGetExpressionSelection(out _, out _, out _, out _, out var node))
        {
            return;
        }

        // The node itself is stored, not a copy; fresh ids are assigned only when it is pasted.
        _expressionClipboard = node;
        RefreshExpressionBar();
    }

    private void CutSelectedExpression()
    {
        // Copy must run before delete, so the clipboard already holds the node when the slot is
        // reset.
        CopySelectedExpression();
        DeleteSelectedExpression();
    }

    private void PasteExpression()
    {
        // Paste needs both a clipboard value and a current selection, and does nothing otherwise.
        if (_expressionClipboard is null || !TryGetExpressionSelection(
            out _, out _, out var root, out var expected, out _))
        {
            return;
        }

        var copy = ProgramExpressionEditing.Reid(_expressionClipboard, PreviewId);
        // Passes the same final true argument that the replace menu uses for its unit-crossing
        // rows.
        CommitExpression(
            ProgramExpressionEditing.Replace(root, expected, _expressionPath, copy,
                PreviewId, true),
            _expressionPath,
            T("The copied value does not fit here."));
    }

    // A Flag literal toggles in place.
    private void ToggleSelectedBoolean()
    {
        if (!TryGetExpressionSelection(out _, out _, out var root, out var expected, out var node) ||
            node.Kind != ProgramExpressionKind.Boolean)
        {
            return;
        }

        // The new flag keeps the old node's id, so only the value flips and the node's identity
        // stays the same.
        CommitExpression(ProgramExpressionEditing.Replace(root, expected, _expressionPath,
            ProgramExpression.Flag(node.Id, !node.Boolean), PreviewId), _expressionPath, T("This value does not fit here."));
    }

    // The quantity becomes editable where it stands instead of detouring to the
    // inspector. Typing refines the held value.
    private void BeginLiteralEdit(ReporterBinding binding, ProgramExpression literal)
    {
        // Inline editing depends on the reporter surface's first child being an HBoxContainer row;
        // any other layout leaves the reporter untouched.
        var surface = binding.Surface;
        if (surface.GetChildCount() == 0 || surface.GetChild(0) is not HBoxContainer row)
        {
            return;
        }

        // Edit in the unit the author is reading in; the stored value is
        // unchanged while the field is merely open.
        var unit = literal.Type.Unit;
        // ToDisplayValue turns the stored number into the display unit, and FromDisplayValue
        // reverses this when the value is written back.
        var shown = FormatInlineNumber(ToDisplayValue(literal.Number, unit), false);
        // The width grows with the text: "12.5" gives 34 + 4*8 = 66, while a 14-character value
        // gives 146, which is clamped to 140.
        var edit = new LineEdit
        {
            Text = shown,
            CustomMinimumSize = AppTheme.Size(Math.Clamp(34 + shown.Length * 8, 48, 140), 26),
            SelectAllOnFocus = true,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        UiKit.ApplyLineEdit(edit);
        edit.AddThemeFontOverride("font", AppTheme.MonoFont);
        BindInk(edit, surface.InkColor);
        // The reporter's words are removed and freed so the field takes their place; the unit
        // suffix is then added back after the field.
        foreach (var child in row.GetChildren())
        {
            row.RemoveChild(child);
            child.QueueFree();
        }
        row.AddChild(edit);
        // When the trimmed suffix is empty, no suffix label is added.
        var suffix = ProgramUnitSuffix(unit).Trim();
        if (suffix.Length > 0)
        {
            row.AddChild(ReporterWords(suffix, true, surface.InkColor));
        }

        // accepted holds the last text that was allowed through, and restoring shields the handler
        // while it writes edit.Text back itself.
        var accepted = shown;
        var restoring = false;
        edit.TextChanged += text =>
        {
            if (restoring)
            {
                return;
            }

            // Name characters are judged by their accumulation, so a sign or dot is
            // accepted only in the one position where it can complete a number.
            if (!IsPotentialNumber(text, false))
            {
                // Rejected input is undone by putting back the last accepted text and placing the
                // caret at its end.
                restoring = true;
                edit.Text = accepted;
                edit.CaretColumn = accepted.Length;
                restoring = false;
                return;
            }

            // Text that passed the check but does not parse yet stays in the field, and nothing is
            // written.
            if (!ProgramEditorValues.TryParse(text, out var number))
            {
                return;
            }

            // The root is resolved again on every keystroke, so the write goes to the current
            // draft. It stops if the node at the path is no longer a number literal.
            if (ResolveExpressionOwner(binding.Slot) is not { } owner ||
                SlotExpression(binding.Slot, owner) is not { } root ||
                ProgramExpressionEditing.At(root, binding.Path) is not
                { Kind: ProgramExpressionKind.Number } currentLiteral)
            {
                return;
            }

            // The undo entry is pushed before the draft changes, keyed on this field so repeated
            // keystrokes share one entry.
            PushUndoCoalesced(edit);
            accepted = text;
            // The new constant keeps the literal's id and unit, holds the value converted back
            // from display form, and is passed through ClampSlotLiteral before being written.
            var replacement = ProgramTypeConstraints.ClampSlotLiteral(
                ProgramExpressionEditing.With(root, binding.Path,
                    ProgramExpression.Constant(currentLiteral.Id,
                        FromDisplayValue(number, unit), unit)));
            WriteSlot(binding.Slot, owner, replacement);
            ValidateDraft();
            UpdateHistoryButtons();
            // The diagram and its live reading follow the new value, while the open
            // field keeps the author's caret, typed text and buffer.
            RefreshExpressionBar();
        };
        // Pressing Enter releases focus, which ends the session through the FocusExited handler
        // below.
        edit.TextSubmitted += _ => edit.ReleaseFocus();
        edit.FocusExited += () =>
        {
            // One undo entry per editing session, pushed on the first accepted change.
            EndEditSession(edit);
            // The literal's displayed frame was normalized while editing; restore
            // its own frame afterwards (deferred - the field is still mid-signal).
            Callable.From(() =>
            {
                RebuildWorkspace();
                RebuildInspector();
            }).CallDeferred();
        };
        // Focus is taken on a deferred call, and the IsInstanceValid check skips it if the field
        // was freed in the meantime.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(edit))
            {
                return;
            }

            edit.GrabFocus();
            edit.SelectAll();
        }).CallDeferred();
    }

    // Pickers are almost always short: search only earns its keep once there
    // is actually something to search.
    private void OpenExpressionMenu(string title, List<MenuRow> rows, string? intro = null)
    {
        // The modal is opened on _host with a width of 520.
        var modal = UiModal.Open(_host, title, 520);
        if (intro is not null)
        {
            var lead = UiKit.BodyLabel(intro, 11, AppTheme.TextSecondary);
            lead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            modal.Content.AddChild(lead);
        }

        var search = new LineEdit { PlaceholderText = T("Search") };
        UiKit.ApplySearchField(search, new Vector2(0, 38));
        // The search field is always created but is added to the modal only when there are more
        // than eight rows.
        if (rows.Count > 8) modal.Content.AddChild(search);

        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        modal.Content.AddChild(list);

        // Each refresh clears the list and rebuilds it. GroupBy keeps groups in the order their
        // first row appears, so sections follow the order in which the rows were added.
        void Refresh(string filter)
        {
            Clear(list);
            foreach (var group in rows.Where(row => row.Matches(filter)).GroupBy(row => row.Group))
            {
                list.AddChild(UiKit.SectionLabel(group.Key));
                foreach (var row in group)
                {
                    // The modal closes before the row's action runs.
                    list.AddChild(MenuButton(row, () =>
                    {
                        modal.Close();
                        row.Apply();
                    }));
                }
            }
        }
        search.TextChanged += Refresh;
        Refresh("");

        // Cancel closes the modal without applying any row.
        modal.AddAction(T("CANCEL"), modal.Close);
    }

    // The shared choice row: title and, beneath it, the preview. Selection
    // happens through the underlying LinkButton.
    private static Button MenuButton(MenuRow row, Action pressed)
    {
        // The tooltip is the description, a blank line and the preview, or the preview alone when
        // there is no description.
        var button = UiKit.LinkRow(row.Title, pressed);
        button.TooltipText = row.Description is null
            ? row.Preview : row.Description + "\n\n" + row.Preview;
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 50));
        // This expects the LinkRow layout of MarginContainer, then HBoxContainer with at least two
        // children, then a leading Label. Any other shape returns the plain button unchanged.
        if (button.GetChildCount() == 0 || button.GetChild(0) is not MarginContainer margin ||
            margin.GetChildCount() == 0 || margin.GetChild(0) is not HBoxContainer content ||
            content.GetChildCount() < 2 || content.GetChild(0) is not Label title)
        {
            return button;
        }

        // Present the concrete value as a fixed monospace second line beneath the
        // named choice.
        content.RemoveChild(title);
        // The stack ignores the mouse so that clicks pass through to the button.
        var stack = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        stack.AddThemeConstantOverride("separation", 0);
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        stack.AddChild(title);
        var preview = UiKit.MonoLabel(row.Preview, 11, AppTheme.TextSecondary);
        preview.MouseFilter = Control.MouseFilterEnum.Ignore;
        preview.ClipText = true;
        preview.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        preview.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        stack.AddChild(preview);
        content.AddChild(stack);
        // Moving the stack to index 0 puts it where the title label used to be.
        content.MoveChild(stack, 0);
        return button;
    }

    /// <summary>
    /// Maps operator kinds to menu section headings; any kind not listed falls under MATH.
    /// </summary>
    private static string WrapGroup(ProgramExpressionKind kind) => kind switch
    {
        ProgramExpressionKind.Greater or ProgramExpressionKind.Less or
        ProgramExpressionKind.GreaterOrEqual or ProgramExpressionKind.LessOrEqual or
        ProgramExpressionKind.Equal or ProgramExpressionKind.NotEqual => T("COMPARE"),
        ProgramExpressionKind.And or ProgramExpressionKind.Or or
        ProgramExpressionKind.Not or ProgramExpressionKind.Select => T("LOGIC"),
        ProgramExpressionKind.AsNumber or ProgramExpressionKind.AsUnit => T("CONVERT UNITS"),
        ProgramExpressionKind.Random or ProgramExpressionKind.RandomInteger => T("RANDOM"),
        ProgramExpressionKind.WrapAngle or ProgramExpressionKind.ArcTangent2 or
        ProgramExpressionKind.Sine or ProgramExpressionKind.Cosine or
        ProgramExpressionKind.Tangent or ProgramExpressionKind.ArcSine or
        ProgramExpressionKind.ArcCosine or ProgramExpressionKind.ArcTangent => T("ANGLES"),
        _ => T("MATH"),
    };


    private static string WrapTitle(ProgramExpressionEditing.WrapChoice choice)
    {
        var operation = OperatorTitle(choice.Kind);
        // Unit reinterpretation is a standalone wrapper, not one of the two-input
        // operators handled below.
        if (choice.Kind == ProgramExpressionKind.AsUnit &&
            choice.CastUnit is { } unit)
        {
            return F("Treat as {0} (number kept as is)", CastUnitName(unit));
        }

        // Single-input kinds and kinds that IsCommutative accepts keep the bare operator name.
        // Other two-input kinds say which side the selection takes; for example, InputIndex 0
        // gives "(this first)".
        return ProgramExpressionTyping.OperandCount(choice.Kind) < 2 ||
            ProgramExpressionEditing.IsCommutative(choice.Kind)
            ? operation
            : choice.InputIndex == 0
                ? F("{0} (this first)", operation)
                : F("{0} (this second)", operation);
    }


    /// <summary>
    /// Sensors get their sensor help, and every other kind gets operator help.
    /// </summary>
    private static string ExpressionHelp(ProgramExpression node) => node.Kind == ProgramExpressionKind.Sensor
        ? ProgramHelp.Sensor(node.Sensor) : ProgramHelp.Operator(node.Kind);

    /// <summary>
    /// Non-sensor sources return null, so MenuButton shows only the preview in their tooltip.
    /// </summary>
    private static string? SourceHelp(ConditionSource source) => source.Kind == ProgramExpressionKind.Sensor
        ? ProgramHelp.Sensor(source.Sensor) : null;


    /// <summary>
    /// Gives a few kinds their own titles and leaves every other kind to ExpressionOperatorName.
    /// </summary>
    private static string OperatorTitle(ProgramExpressionKind kind) => kind switch
    {
        ProgramExpressionKind.Negate => T("Negate"),
        ProgramExpressionKind.Remainder => T("Remainder (mod)"),
        ProgramExpressionKind.Select => T("If then else"),
        ProgramExpressionKind.Minimum => T("Minimum"),
        ProgramExpressionKind.Maximum => T("Maximum"),
        ProgramExpressionKind.Absolute => T("Absolute value"),
        _ => ExpressionOperatorName(kind),
    };

    /// <summary>
    /// Sensor sources are split between PARTS and SENSORS by IsPartSensor, and any kind not listed
    /// falls under OPERATION INPUTS.
    /// </summary>
    private static string SourceGroup(ConditionSource source) => source.Kind switch
    {
        ProgramExpressionKind.Sensor => ProgramSensorTypes.IsPartSensor(source.Sensor) ? T("PARTS") : T("SENSORS"),
        ProgramExpressionKind.Variable => T("VARIABLES"),
        ProgramExpressionKind.Parameter => T("PARAMETERS"),
        _ => T("OPERATION INPUTS"),
    };

    /// <summary>
    /// Returns the text after the first " · ", so "Group · Name" becomes "Name". The +3 skips the
    /// separator's three characters, and a label without a separator is returned whole.
    /// </summary>
    private static string SourceTitle(ConditionSource source)
    {
        var separator = source.Label.IndexOf(" · ", StringComparison.Ordinal);
        return separator < 0 ? source.Label : source.Label[(separator + 3)..];
    }

    // Records the dragged slot and returns the payload that identifies it.
    private Variant BeginExpressionDrag(
        ExpressionSlotKey key, int[] path, ProgramExpression node)
    {
        // Clearing the template and both drop targets keeps a drag from reusing state left over
        // from an earlier one.
        _expressionDragSource = (key, path);
        _expressionDragTemplate = null;
        _expressionDropTarget = null;
        _socketDropTarget = null;
        return ExpressionDragPayload;
    }

    /// <summary>
    /// A template payload returns the stored template. A slot payload reads the node again from the
    /// current root at the recorded path, so it reflects what the slot holds now. Any other data
    /// yields null.
    /// </summary>
    private ProgramExpression? DraggedExpression(Variant data)
    {
        if (data.VariantType != Variant.Type.String)
        {
            return null;
        }

        var kind = data.AsString();
        if (kind == ExpressionTemplatePayload)
        {
            return _expressionDragTemplate;
        }

        if (kind == ExpressionDragPayload && _expressionDragSource is { } source &&
            ResolveExpressionOwner(source.Item1) is { } owner &&
            SlotExpression(source.Item1, owner) is { } root)
        {
            return ProgramExpressionEditing.At(root, source.Item2);
        }

        return null;
    }
}
