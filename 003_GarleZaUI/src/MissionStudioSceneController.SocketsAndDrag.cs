/*
 * Builds the editable sockets inside program blocks and runs block dragging between drop slots. A
 * literal boolean becomes a tap-to-toggle socket. A literal number opens an inline LineEdit that
 * checks each keystroke against a display-unit range narrowed by block kind. Any other value
 * becomes expression chips or a summary socket. Every accepted edit records undo, writes through a
 * setter, then rebuilds the inspector, validates the draft and updates the history buttons. Each
 * insertion slot registers a DropBinding; during a drag the nearest compatible slot within reach
 * becomes the magnetic target, and ending the drag deletes, commits or clears depending on where
 * the pointer is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Chooses the socket from the expected type and the block's current value: a boolean literal
    /// gets a toggle, a number literal gets an inline number editor, any other expression gets
    /// chips, and no value at all gets a summary socket. A null current value still counts as a
    /// literal here, falling back to block.Number.
    /// </summary>
    private void AddExpressionValueSocket(
        HBoxContainer row,
        DraftBlock block,
        ProgramType expected,
        Action selectForInlineEdit,
        bool includeUnits = true,
        bool integerOnly = false)
    {
        var value = CurrentBlockValue(block);
        if (expected.Kind == ProgramValueKind.Boolean && (value is null || value.Kind == ProgramExpressionKind.Boolean))
        {
            // Without an expression the state comes from block.Number, where any nonzero value
            // reads as true: 0 gives false, 1 or -3 gives true.
            bool active = value?.Boolean ?? block.Number != 0d;
            var socket = LiteralValueSocket(block, active ? Loc.T("true") : Loc.T("false"), out var words);
            socket.TooltipText = Loc.T("Tap to toggle · drag values onto it");
            // The click handler belongs to a fresh BooleanInlineReference carrying the current
            // state, the label captured from the socket and the inline-edit context.
            socket.Clicked = new BooleanInlineReference
            {
                value = active,
                words = words,
                Inline = new InlineLiteralContext { selectForInlineEdit = selectForInlineEdit, Studio = this, block = block, expected = expected, integerOnly = integerOnly },
            }.Toggle;
            row.AddChild(socket);
            return;
        }
        if (expected.Kind == ProgramValueKind.Number && (value is null || value.Kind == ProgramExpressionKind.Number))
        {
            // An expression number is converted to display units. For a degree action in a radians
            // slot, block.Number is shown unconverted, because SetInlineLiteral stores the typed
            // display value there for exactly that case.
            double displayValue = value?.Kind == ProgramExpressionKind.Number
                ? ToDisplayValue(value.Number, expected.Unit)
                : IsDegreeAction(block.Action) && expected.Unit == ProgramUnit.Radians
                    ? block.Number
                    : ToDisplayValue(block.Number, expected.Unit);
            // Defaults of ±1e12 apply when the type declares no range. A declared range is
            // converted to display units so the editor compares typed text in the same units.
            double minimum = -1e12, maximum = 1e12;
            var range = default(ProgramTypeConstraints.NumberRange);
            if (ProgramTypeConstraints.TryGetNumberRange(expected, out range))
            {
                minimum = ToDisplayValue(range.Minimum, expected.Unit);
                maximum = ToDisplayValue(range.Maximum, expected.Unit);
            }
            // Per-kind limits only tighten the bounds through Max/Min and never widen a declared
            // range. For example, a Repeat whose type allows 0..1000 ends up at 1..512 and
            // integer-only.
            if (block.Kind == ProgramBlockKind.WaitSeconds) minimum = Math.Max(minimum, 0d);
            if (block.Kind == ProgramBlockKind.Repeat)
            {
                minimum = Math.Max(minimum, 1d);
                maximum = Math.Min(maximum, 512d);
                integerOnly = true;
            }
            // The warp index is an integer from -4 up to TimeWarp.DefaultLastLevelIndex.
            if (block.Kind == ProgramBlockKind.Action && block.Action == ActionKind.SetWarpIndex)
            {
                minimum = Math.Max(minimum, -4d);
                maximum = Math.Min(maximum, TimeWarp.DefaultLastLevelIndex);
                integerOnly = true;
            }
            // Latched axes are confined to -1..1, with fractions still allowed.
            if (block.Kind == ProgramBlockKind.Action && ProgramActionTypes.IsLatchedAxis(block.Action))
            {
                minimum = Math.Max(minimum, -1d);
                maximum = Math.Min(maximum, 1d);
            }
            if (block.Kind == ProgramBlockKind.Action && block.Action == ActionKind.SetSasAscentAltitude)
            {
                minimum = Math.Max(minimum, 0d);
            }
            // ValueChanged receives the parsed display value only after the editor's range checks
            // pass. acceptsValues makes this a literal surface that dragged values can land on.
            AddInlineNumberSocket(row, displayValue, block, selectForInlineEdit,
                new InlineLiteralContext { selectForInlineEdit = selectForInlineEdit, Studio = this, block = block, expected = expected, integerOnly = integerOnly }.ValueChanged,
                minimum, maximum, includeUnits ? ProgramUnitSuffix(expected.Unit) : string.Empty,
                integerOnly, acceptsValues: true);
            return;
        }
        // Reached by any non-literal expression, or a literal whose kind does not match the
        // expected type.
        var expression = block.EffectiveValue();
        if (expression is not null)
        {
            AddExpressionChips(row, ValueSlot(block), expression, selectForInlineEdit);
            return;
        }
        // With no effective expression, a plain socket shows the block's value summary.
        AddProgramSocket(row, BlockValueSummary(block, includeUnits), block, selectForInlineEdit);
    }

    /// <summary>
    /// Shows the formatted number plus suffix as a socket; tapping it swaps in a LineEdit. minValue
    /// and maxValue must be in the same display units as the typed text.
    /// </summary>
    private void AddInlineNumberSocket(
        HBoxContainer row,
        double value,
        DraftBlock block,
        Action selectForInlineEdit,
        Action<double> set,
        double minValue = -1e12,
        double maxValue = 1e12,
        string suffix = "",
        bool integerOnly = false,
        bool acceptsValues = false)
    {
        string formatted = FormatInlineNumber(value, integerOnly);
        // The socket's runtime type decides later whether StartEditing hooks Clicked (literal
        // surface) or Pressed (button).
        Control socket = acceptsValues
            ? LiteralValueSocket(block, formatted + suffix, out _)
            : ProgramSocketButton(formatted + suffix, block);
        socket.TooltipText = acceptsValues
            ? Loc.T("Tap to edit this number · drag values onto it")
            : Loc.T("Edit value inline");
        void StartEditing()
        {
            selectForInlineEdit();
            // Width is 42 plus 8 per character, clamped to 58..180: "12.5" gives 74, and a
            // 20-character number would give 202, capped at 180.
            var edit = InlineSocketEdit(formatted, block, Math.Clamp(42 + formatted.Length * 8, 58, 180));
            edit.SelectAllOnFocus = true;
            edit.VirtualKeyboardType = integerOnly
                ? LineEdit.VirtualKeyboardTypeEnum.Number
                : LineEdit.VirtualKeyboardTypeEnum.NumberDecimal;
            // restoring stops TextChanged from reacting when the code itself rewrites the text.
            // accepted is the last text that passed every check and was committed.
            bool restoring = false;
            string accepted = formatted;
            edit.FocusEntered += selectForInlineEdit;
            // Each change passes up to three gates. Text that cannot even be the start of a number
            // is reverted. Text that could still become a number but does not parse yet is kept
            // without committing. Parsed text outside the range is reverted.
            edit.TextChanged += text =>
            {
                if (restoring)
                {
                    return;
                }
                if (!IsPotentialNumber(text, integerOnly))
                {
                    restoring = true;
                    edit.Text = accepted;
                    edit.CaretColumn = accepted.Length;
                    restoring = false;
                    return;
                }
                if (!ProgramEditorValues.TryParse(text, out double number))
                {
                    return;
                }
                // For example, in a Repeat socket (max 512), typing 6, 0, 0 commits "60", and the
                // third keystroke reverts the text back to "60".
                if (number < minValue || number > maxValue)
                {
                    restoring = true;
                    edit.Text = accepted;
                    edit.CaretColumn = accepted.Length;
                    restoring = false;
                    return;
                }
                // Undo is recorded before set applies the change. The inspector, validation and
                // history buttons are then refreshed in that order.
                PushUndoCoalesced(edit);
                accepted = text;
                set(number);
                RebuildInspector();
                ValidateDraft();
                UpdateHistoryButtons();
            };
            edit.TextSubmitted += _ => edit.ReleaseFocus();
            // On focus loss the session ends and the text is normalised: the last accepted text is
            // reparsed and reformatted, or the original value is used if it no longer parses.
            // restoring keeps this rewrite from committing again.
            edit.FocusExited += () =>
            {
                EndEditSession(edit);
                double restored = value;
                if (ProgramEditorValues.TryParse(accepted, out double number))
                {
                    restored = number;
                }
                restoring = true;
                edit.Text = FormatInlineNumber(restored, integerOnly);
                restoring = false;
            };
            // The socket is freed and the editor takes its place in the row.
            ReplaceInlineSocket(row, socket, edit);
            // Focus is grabbed deferred, after the row change settles. The call does nothing if
            // the editor has already been freed by then.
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
        // Wires the editor start to whichever click signal the concrete socket type offers.
        if (socket is ProgramReporterSurface reporter) reporter.Clicked = StartEditing;
        else ((Button)socket).Pressed += StartEditing;
        row.AddChild(socket);
    }

    /// <summary>
    /// Same edit loop as the number socket, but isValid decides each change, MaxLength caps the
    /// length and there is no range check. A supplied dropSocket is restyled and reused instead of
    /// building a new button.
    /// </summary>
    private void AddInlineTextSocket(
        HBoxContainer row,
        string value,
        DraftBlock block,
        Action selectForInlineEdit,
        Action<string> set,
        int maxLength,
        Func<string, bool> isValid,
        Button dropSocket = null,
        string hint = null)
    {
        hint ??= Loc.T("Edit text inline");
        Button socket = dropSocket is null
            ? ProgramSocketButton(value, block)
            : StyleProgramSocket(dropSocket, value);
        socket.TooltipText = hint;
        socket.Pressed += () =>
        {
            selectForInlineEdit();
            // Width is 42 plus 8 per character, clamped to 72..260: "abc" computes 66 and is
            // raised to 72.
            var edit = InlineSocketEdit(value, block, Math.Clamp(42 + value.Length * 8, 72, 260));
            edit.MaxLength = maxLength;
            edit.SelectAllOnFocus = true;
            bool restoring = false;
            string accepted = value;
            edit.FocusEntered += selectForInlineEdit;
            edit.TextChanged += text =>
            {
                if (restoring)
                {
                    return;
                }
                if (!isValid(text))
                {
                    restoring = true;
                    edit.Text = accepted;
                    edit.CaretColumn = accepted.Length;
                    restoring = false;
                    return;
                }
                PushUndoCoalesced(edit);
                accepted = text;
                // The editor grows with each accepted text, using the same formula as its opening
                // width.
                edit.CustomMinimumSize = AppTheme.Size(Math.Clamp(42 + text.Length * 8, 72, 260), SocketHeight);
                set(text);
                RebuildInspector();
                ValidateDraft();
                UpdateHistoryButtons();
            };
            edit.TextSubmitted += _ => edit.ReleaseFocus();
            // Unlike the number editor, focus loss leaves the text as typed, with no reformatting.
            edit.FocusExited += () => EndEditSession(edit);
            ReplaceInlineSocket(row, socket, edit);
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(edit))
                {
                    return;
                }
                edit.GrabFocus();
                edit.SelectAll();
            }).CallDeferred();
        };
        row.AddChild(socket);
    }

    /// <summary>
    /// Builds the shared inline editor: monospace font, and normal and focus styles plus ink
    /// derived from the current _blockFace.
    /// </summary>
    private LineEdit InlineSocketEdit(string text, DraftBlock block, int width)
    {
        var edit = new LineEdit
        {
            Text = text,
            CustomMinimumSize = AppTheme.Size(width, SocketHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        UiKit.ApplyLineEdit(edit);
        edit.AddThemeFontOverride("font", AppTheme.MonoFont);
        edit.AddUiStyleboxOverride("normal", SocketBox(ProgramBlockPalette.SocketOn(_blockFace)));
        edit.AddUiStyleboxOverride("focus", SocketBox(ProgramBlockPalette.SocketHoverOn(_blockFace)));
        BindInk(edit, ProgramBlockPalette.TextOn(_blockFace));
        return edit;
    }

    /// <summary>A pill field sunk into the block it lives in.</summary>
    private static UiStyleBox SocketBox(UiColor fill)
    {
        var box = UiKit.RoundBox(fill, Colors.Transparent, 0, 8f, 2f, null, 0f, 15f);
        box.BgColor = fill;
        return box;
    }

    /// <summary>Swaps a socket button for its always-live editor, keeping the value's place in the sentence.</summary>
    private static void ReplaceInlineSocket(HBoxContainer row, Control socket, Control editor)
    {
        // The index is read before RemoveChild shifts later siblings, and MoveChild puts the
        // editor back at that index, so the value keeps its place in the sentence.
        int position = socket.GetIndex();
        row.RemoveChild(socket);
        socket.QueueFree();
        row.AddChild(editor);
        row.MoveChild(editor, position);
    }

    /// <summary>Writes a number typed on a block back into its value — a literal cannot break the program.</summary>
    private void SetInlineLiteral(DraftBlock block, ProgramType expected, double displayValue, bool integerOnly)
    {
        // Rounding happens in display units before conversion, so an integer-only field stores a
        // whole typed number: 2.6 becomes 3. The converted value is then clamped to the type's
        // literal range.
        if (integerOnly)
        {
            displayValue = Math.Round(displayValue);
        }
        double value = FromDisplayValue(displayValue, expected.Unit);
        value = ProgramTypeConstraints.ClampLiteral(expected, value);
        // For a degree action in a radians slot, block.Number keeps the typed display value, which
        // matches how AddExpressionValueSocket reads it back. EditedValue always holds the
        // converted, clamped value.
        block.Number = IsDegreeAction(block.Action) && expected.Unit == ProgramUnit.Radians ? displayValue : value;
        // Clearing ValueDirty and setting EditedValue makes CurrentBlockValue return this constant
        // from now on. Its id reuses the current expression's id, or block id + "-value", so
        // repeated edits keep one id.
        block.ValueDirty = false;
        block.EditedValue = ProgramExpression.Constant(InlineExpressionId(block), value, expected.Unit);
        RefreshExpressionBar();
    }

    /// <summary>
    /// EditedValue wins. Otherwise the original value is used unless the value is dirty, in which
    /// case the result is null.
    /// </summary>
    private static ProgramExpression CurrentBlockValue(DraftBlock block)
    {
        var expression = block.EditedValue;
        return expression ?? (block.ValueDirty ? null : block.OriginalValue);
    }

    private static string InlineExpressionId(DraftBlock block) =>
        CurrentBlockValue(block)?.Id ?? block.Id + "-value";

    /// <summary>
    /// Integer-only values use the invariant "0" format so the output does not depend on the user's
    /// locale.
    /// </summary>
    private static string FormatInlineNumber(double value, bool integerOnly) =>
        integerOnly
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : ProgramEditorValues.FormatNumber(value);

    private static bool IsPotentialNumber(string text, bool integerOnly) =>
        ProgramEditorValues.IsPotentialNumber(text, integerOnly);

    /// <summary>
    /// Condition chips are keyed to the block's Condition field, slot 0, and built from a fresh
    /// condition expression.
    /// </summary>
    private void AddConditionSocket(HBoxContainer row, DraftBlock block, Action select)
    {
        AddExpressionChips(row, new ExpressionSlotKey(block.Id, false, ExpressionField.Condition, 0),
            ConditionBuilder.Build(block, block.Id + "-condition"), select);
    }

    private static ExpressionSlotKey ValueSlot(DraftBlock block) =>
        new(block.Id, false, ExpressionField.Value, 0);

    /// <summary>The value a program block produces — a block with no value yields none, whatever its placeholder fields hold.</summary>
    private ProgramType? ProgramBlockValueType(DraftBlock block) => block.Kind switch
    {
        ProgramBlockKind.Action => ProgramActionTypes.ValueType(block.Action),
        ProgramBlockKind.WaitSeconds => ProgramType.Number(ProgramUnit.Seconds),
        ProgramBlockKind.Repeat => ProgramType.Number(ProgramUnit.Scalar),
        ProgramBlockKind.SetVariable when VariableTypeOf(block.Name) is { } variable => variable,
        ProgramBlockKind.Return => _editingOperation?.ReturnType,
        ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage =>
            ProgramType.Number(ProgramUnit.Scalar),
        _ => null,
    };

    /// <summary>
    /// Alternates an insertion slot and a block card, then adds a trailing slot at index Count, so
    /// N blocks get N+1 slots. With zero blocks, the single slot is the empty one that shows the
    /// add hint. mouth returns the inner stack; the return value is the margin wrapper.
    /// </summary>
    private Control BuildProgramMouth(
        DraftEvent evt,
        List<DraftBlock> blocks,
        int depth,
        UiColor host,
        ProgramBlockSurface hostSurface,
        out Control mouth)
    {
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", StackSeparation);
        for (int i = 0; i < blocks.Count; i++)
        {
            stack.AddChild(BuildInsertionSlot(evt, blocks, i, false, host, hostSurface));
            stack.AddChild(BuildBlockCard(evt, blocks, i, depth));
        }
        stack.AddChild(BuildInsertionSlot(evt, blocks, blocks.Count, blocks.Count == 0, host, hostSurface));
        var body = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        AddProgramBlockMargins(body, 0f, 0f);
        // Wide enough to read as nested under If/Repeat at a glance, narrow enough to keep the blocks themselves.
        body.AddThemeConstantOverride("margin_left", BlockPx(16f));
        body.AddChild(stack);
        mouth = stack;
        return body;
    }

    /// <summary>
    /// A null caption gives an empty band that still holds the requested height.
    /// </summary>
    private static Control BuildBranchBand(string caption, UiColor face, float height = 24f)
    {
        var band = new MarginContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(0f, BlockPx(height)),
        };
        band.AddThemeConstantOverride("margin_left", BlockPx(10f));
        band.AddThemeConstantOverride("margin_right", BlockPx(10f));
        band.AddThemeConstantOverride("margin_top", BlockPx(2f));
        band.AddThemeConstantOverride("margin_bottom",
            BlockPx(2f) + BlockPx(2f));
        if (caption is not null)
        {
            band.AddChild(BranchCaption(caption, face));
        }
        return band;
    }

    private static Label BranchCaption(string text, UiColor face)
    {
        var label = ProgramKeywordLabel(text, 11, ProgramBlockPalette.TextOn(face));
        label.AddThemeConstantOverride("outline_size", 0);
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return label;
    }

    /// <summary>
    /// Converts a logical size to whole pixels through the block geometry at the current theme
    /// scale.
    /// </summary>
    private static int BlockPx(float logical) => Mathf.RoundToInt(ProgramBlockGeometry.Px(logical, AppTheme.S(1f)));

    /// <summary>
    /// Applies the same scaled margin to both sides horizontally and to top and bottom vertically.
    /// </summary>
    private static void AddProgramBlockMargins(MarginContainer block, float horizontal, float vertical)
    {
        int x = Mathf.RoundToInt(AppTheme.S(horizontal));
        int y = Mathf.RoundToInt(AppTheme.S(vertical));
        block.AddThemeConstantOverride("margin_left", x);
        block.AddThemeConstantOverride("margin_right", x);
        block.AddThemeConstantOverride("margin_top", y);
        block.AddThemeConstantOverride("margin_bottom", y);
    }

    /// <summary>
    /// Gives all four button states an empty stylebox.
    /// </summary>
    private static void ApplyPaddingFreeButtonStates(Button button)
    {
        button.AddUiStyleboxOverride("normal", AppTheme.EmptyFocus());
        button.AddUiStyleboxOverride("hover", AppTheme.EmptyFocus());
        button.AddUiStyleboxOverride("pressed", AppTheme.EmptyFocus());
        button.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
    }

    /// <summary>
    /// A non-empty slot is an invisible zero-height gap between cards, yet it is still registered
    /// as a DropBinding so magnetic snapping can reach it. index is the insertion position within
    /// target.
    /// </summary>
    private Control BuildInsertionSlot(
        DraftEvent evt,
        List<DraftBlock> target,
        int index,
        bool empty,
        UiColor host,
        ProgramBlockSurface hostSurface = null)
    {
        // Only an event's own empty mouth rounds its bottom.
        bool wearsCap = empty && ReferenceEquals(target, evt.Blocks);
        var zone = new ProgramDropCard
        {
            Tint = host,
            Host = hostSurface,
            RoundTop = false,
            RoundBottom = wearsCap,
            Name = $"Drop_{index}",
            IdleHeight = empty ? ExpressionControlHeight : 0f,
            ShowWhenIdle = empty,
            CustomMinimumSize = AppTheme.Size(0f, empty ? ExpressionControlHeight : 0f),
            Shape = ProgramBlockShape.DropTarget,
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            SelfModulate = empty ? Colors.White : Colors.Transparent,
            CanDrop = data => CanDropAt(target, data),
            Drop = (_, data) => CommitDrop(evt, target, index, data),
        };
        // Hover converts the local position to canvas-global coordinates so it can share the
        // workspace-wide magnetic search.
        zone.Hover = (position, data) => FindMagneticDropGlobal(
            zone.GetGlobalTransformWithCanvas() * position, data);
        AddProgramBlockMargins(zone, empty ? 10f : 0f, 0f);
        if (empty)
        {
            // An empty slot's top margin is 5 units plus half of 4 units rounded up. The bottom
            // margin is 4 units, plus 2 more when it wears the cap.
            int extra = BlockPx(4f);
            zone.AddThemeConstantOverride("margin_top",
                BlockPx(5f) + Mathf.CeilToInt(extra * 0.5f));
            zone.AddThemeConstantOverride("margin_bottom", extra + (wearsCap ? BlockPx(2f) : 0));
        }
        if (empty)
        {
            // Only an empty slot is clickable, opening the block palette aimed at this insertion
            // point.
            zone.Clicked = () => OpenBlockPalette(new InsertionSlot(evt, target, index));
            zone.TooltipText = Loc.T("Tap to choose a block, or drop one here");
            zone.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            var hintLabel = ProgramKeywordLabel(Loc.T("ADD OR DROP A BLOCK"), 11, ProgramBlockPalette.TextOn(host));
            hintLabel.VerticalAlignment = VerticalAlignment.Center;
            hintLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
            zone.AddChild(hintLabel);
        }
        // Every slot is recorded. Bindings whose zone has been freed or hidden are skipped later
        // by the search.
        _dropBindings.Add(new DropBinding(zone, evt, target, index));
        return zone;
    }

    /// <summary>Magnetic snapping: a drag within reach of a compatible slot lands in it. A slot directly under the
    /// cursor always wins; otherwise the nearest reachable slot does, however small it is.</summary>
    private bool FindMagneticDrop(Vector2 atPosition, Variant data) =>
        FindMagneticDropGlobal(_workspace.GetGlobalTransformWithCanvas() * atPosition, data);

    /// <summary>
    /// Scans every binding whose zone is valid, visible and accepts the data. The distance is
    /// measured from the point to the zone's rectangle grown by 8 scaled px, so it is 0 inside. The
    /// closest zone within 54 scaled px wins, and on a tie the earlier binding stays.
    /// </summary>
    private bool FindMagneticDropGlobal(Vector2 globalPoint, Variant data)
    {
        if (!IsProgramDrag(data))
        {
            ClearMagneticDrop();
            return false;
        }
        float reach = AppTheme.S(54f);
        float nearest = float.PositiveInfinity;
        DropBinding best = null;
        for (int i = 0; i < _dropBindings.Count; i++)
        {
            var binding = _dropBindings[i];
            if (!GodotObject.IsInstanceValid(binding.Zone) || !binding.Zone.IsVisibleInTree()
                || !CanDropAt(binding.Target, data))
            {
                continue;
            }
            var rect = binding.Zone.GetGlobalRect().Grow(AppTheme.S(8f));
            // Clamping each axis gives the rectangle's nearest point: a pointer 30 px left of the
            // grown rectangle, at the same height, is 30 away and within reach.
            var closest = new Vector2(
                Mathf.Clamp(globalPoint.X, rect.Position.X, rect.End.X),
                Mathf.Clamp(globalPoint.Y, rect.Position.Y, rect.End.Y));
            float distance = globalPoint.DistanceTo(closest);
            if (distance >= nearest || distance > reach)
            {
                continue;
            }
            nearest = distance;
            best = binding;
        }
        // A winner that would leave the block where it already sits counts as no target.
        if (best is null || LeavesBlockInPlace(best.Target, best.Index, data))
        {
            ClearMagneticDrop();
            return false;
        }
        // The highlight is only swapped when the target changes, and the old zone is unmarked only
        // if it still exists.
        if (!ReferenceEquals(_magneticDrop, best))
        {
            if (_magneticDrop is not null && GodotObject.IsInstanceValid(_magneticDrop.Zone))
            {
                _magneticDrop.Zone.SetMagnetic(false);
            }
            _magneticDrop = best;
            best.Zone.SetMagnetic(true);
        }
        _magneticDragData = data;
        var rect2 = best.Zone.GetGlobalRect();
        float indent = AppTheme.S(25f);
        // The guide points 25 scaled px into the slot, or to its right end if the slot is
        // narrower, at its vertical centre.
        var snapPoint = new Vector2(Mathf.Min(rect2.End.X, rect2.Position.X + indent), rect2.GetCenter().Y);
        _workspace.ShowSnapGuide(globalPoint, snapPoint);
        return true;
    }

    /// <summary>
    /// Reuses the current magnetic target, or runs the search once at the drop position.
    /// </summary>
    private void DropAtMagneticTarget(Vector2 atPosition, Variant data)
    {
        if (_magneticDrop is null && !FindMagneticDrop(atPosition, data))
        {
            return;
        }
        var drop = _magneticDrop;
        if (drop is not null)
        {
            CommitDrop(drop.Event, drop.Target, drop.Index, data);
        }
    }

    /// <summary>Lets go of whatever block was being dragged onto the canvas — dropping one on nothing removes it.</summary>
    private void EndProgramDrag()
    {
        // Expression drags have their own ending and skip all block logic.
        if (_expressionDragSource is not null || _expressionDragTemplate is not null)
        {
            EndExpressionDrag();
            return;
        }
        string key = _blockDragKey;
        _blockDragKey = null;
        // The key is taken and cleared first. A block dropped away is deleted. Otherwise the
        // magnetic target is committed only if the stored data is still a program drag. Otherwise
        // the state and any pending library drag are cleared.
        if (key is not null && BlockDroppedAway() && TryResolveBlockDrag(key, out var evt, out var block, out _)
            && block is not null)
        {
            ClearMagneticDrop();
            DeleteBlock(block);
        }
        else if (_magneticDrop is not null && IsProgramDrag(_magneticDragData))
        {
            var drop = _magneticDrop;
            var data = _magneticDragData;
            CommitDrop(drop.Event, drop.Target, drop.Index, data);
        }
        else
        {
            ClearMagneticDrop();
            _pendingLibraryDrag = null;
        }
        // The group is cleared on every path so it cannot carry over to the next drag.
        _blockDragGroup = null;
        _blockDragGroupKey = null;
    }

    /// <summary>Where a finished block drag means "take this away".</summary>
    private bool BlockDroppedAway()
    {
        // Holding the cancel action never deletes.
        if (Input.IsActionPressed(CancelAction))
        {
            return false;
        }
        var pointer = _workspace.GetGlobalMousePosition();
        // Since && binds tighter than ||, this is two paired checks: the pointer over a visible
        // library panel or a visible tray means removal.
        if (_libraryPanel.IsVisibleInTree() && _libraryPanel.GetGlobalRect().HasPoint(pointer)
            || _trayPanel.IsVisibleInTree() && _trayPanel.GetGlobalRect().HasPoint(pointer))
        {
            return true;
        }
        if (_magneticDrop is not null)
        {
            return false;
        }
        // The free-area test only applies when that area has a real size. Outside it, the block is
        // kept.
        var free = _canvasFreeArea.GetGlobalRect();
        if (free.Size.X > 1f && free.Size.Y > 1f && !free.HasPoint(pointer))
        {
            return false;
        }
        // Releasing over any visible event element keeps the block.
        foreach (var element in _eventElements.Values)
        {
            if (GodotObject.IsInstanceValid(element) && element.IsVisibleInTree()
                && element.GetGlobalRect().HasPoint(pointer))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The drag key is "block:" + event id + ":" + block id. A group forms only when the block is
    /// part of a multi-selection whose roots are not just this block. The preview counts every
    /// selected id, not just the roots.
    /// </summary>
    private Variant BeginBlockDrag(ProgramBlockSurface card, DraftEvent evt, DraftBlock block)
    {
        string key = "block:" + evt.Id + ":" + block.Id;
        _blockDragKey = key;
        _blockDragGroup = null;
        _blockDragGroupKey = null;
        card.PreviewText = BlockTitle(block);
        if (_selectedBlockIds.Count > 1 && _selectedBlockIds.Contains(block.Id))
        {
            var roots = SelectedRoots();
            if (roots.Count > 1 || (roots.Count == 1 && !ReferenceEquals(roots[0].Block, block)))
            {
                _blockDragGroup = new List<DraftBlock>(roots.Count);
                foreach (var root in roots)
                {
                    _blockDragGroup.Add(root.Block);
                }
                _blockDragGroupKey = key;
                card.PreviewText = Loc.F("{0} BLOCKS", _selectedBlockIds.Count);
            }
        }
        return key;
    }

    /// <summary>
    /// The group is returned only when the data is the exact string key it was built for, so a
    /// group from an earlier drag is never applied.
    /// </summary>
    private List<DraftBlock> BlockDragGroup(Variant data)
    {
        return _blockDragGroup is not null
            && data.VariantType == Variant.Type.String
            && string.Equals(data.AsString(), _blockDragGroupKey, StringComparison.Ordinal)
                ? _blockDragGroup
                : null;
    }

    private void CommitDrop(
        DraftEvent targetEvent,
        List<DraftBlock> target,
        int index,
        Variant data)
    {
        // Clearing the key before DropAt means a later EndProgramDrag finds no key and does not
        // treat the finished drag as a removal.
        ClearMagneticDrop();
        _blockDragKey = null;
        DropAt(targetEvent, target, index, data);
    }
}
