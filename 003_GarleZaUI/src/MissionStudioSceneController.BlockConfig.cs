/*
 * Builds and edits the bottom expression bar of the mission studio. It finds which draft event or
 * block owns an expression slot, then reads that slot's expression and expected type, or writes a
 * new expression back into it. It lists the names a formula may use and swaps temporary preview
 * ids for real expression ids. It also turns an expression tree into nested reporter controls.
 * BuildReporter and FillReporter call each other, adding one index to the path per level and
 * registering a ReporterBinding that the tap, drag and drop handlers use. _expressionSlot and
 * _expressionPath decide which reporter is drawn as selected.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Navigation;
using GarleZa.Core.Scripting;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Styles the expression bar for the current layout, then refreshes its contents. singlePane
    /// picks 8 rather than 12 scaled units of side padding. Each safe-area inset is added only
    /// where nothing else covers that edge: the left inset only when the library panel is hidden,
    /// the right inset only in single-pane mode, and the bottom inset only when the tray is hidden.
    /// For example, in two-pane mode with the library visible, the left margin is just
    /// round(S(12)).
    /// </summary>
    void ApplyExpressionBarLayout(bool singlePane)
    {
        EditorTopBarChrome.StyleDock(_expressionBar, EditorTopBarChrome.DockEdge.Bottom);
        // Safe-area insets only apply to the edges that no side panel covers.
        var pad = _host.GetNode<MarginContainer>(
            "RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad");
        int side = Mathf.RoundToInt(AppTheme.S(singlePane ? 8 : 12));
        // The first value of the pair pads the left edge and the second pads the right.
        var (barEdgeInset, rightInset) = EditorTopBarChrome.SafeSides(EditorTopBarChrome.DockEdge.Bottom);
        pad.AddThemeConstantOverride("margin_left", side
                                                     + (_libraryPanel.Visible ? 0 : barEdgeInset));
        pad.AddThemeConstantOverride("margin_right", side + (singlePane ? rightInset : 0));
        pad.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(8)));
        pad.AddThemeConstantOverride("margin_bottom", side
                                                       + (_trayPanel.Visible ? 0 : (int)UiSafeArea.InsetsPx().Bottom));
        int gap = Mathf.RoundToInt(AppTheme.S(4));
        int barGap = Mathf.RoundToInt(AppTheme.S(8));
        var content = _host.GetNode<VBoxContainer>(
            "RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content");
        content.AddThemeConstantOverride("separation", gap);
        var header = _host.GetNode<HBoxContainer>(
            "RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/Header");
        header.AddThemeConstantOverride("separation", barGap);
        var row = _host.GetNode<HBoxContainer>(
            "RootMargin/Root/Body/CenterSpacer/ExpressionDock/ExpressionBar/Pad/Content/FormulaRow");
        row.AddThemeConstantOverride("separation", barGap);
        _expressionActions.AddThemeConstantOverride("h_separation", barGap);
        _expressionActions.AddThemeConstantOverride("v_separation", barGap);
        _expressionDock.AddThemeConstantOverride("separation", 0); // no dead strip between bar and tray
        UiKit.ApplySectionLabel(_expressionTitle, false);
        _expressionTitle.VerticalAlignment = VerticalAlignment.Center;
        UiKit.ApplySansLabel(_expressionPathLabel, 12, AppTheme.TextSecondary);
        _expressionPathLabel.VerticalAlignment = VerticalAlignment.Center;
        UiKit.ApplyBodyLabel(_expressionError, 11, AppTheme.Red);
        UiKit.ApplyBodyLabel(_expressionHelp, 11, AppTheme.TextSecondary);
        LucideIcons.ApplyTo(_expressionClose, LucideIcons.X);
        StyleDockKey(_expressionClose, AppTheme.TextSecondary);
        LucideIcons.ApplyTo(_expressionDelete, LucideIcons.Trash);
        StyleDockKey(_expressionDelete, AppTheme.Danger);
        var inputMin = new Vector2(0, ExpressionControlHeight);
        UiKit.ApplyLineEdit(_expressionFormula, inputMin, 12, true);
        _expressionFormula.AddThemeFontOverride("font", AppTheme.CodeFont);
        // Text keyboard on phones — the numeric pad hides every formula operator.
        _expressionFormula.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Default;
        // The minimum size is cleared first, so the width read back after ApplyDialogButton is
        // whatever that call sets (or zero), not a size left over from an earlier call. Only the
        // height is then raised, to the touch-adjusted height of the formula field, so the button
        // lines up with the field.
        _expressionApply.CustomMinimumSize = Vector2.Zero;
        UiKit.ApplyDialogButton(_expressionApply, false);
        _expressionApply.CustomMinimumSize = new Vector2(_expressionApply.CustomMinimumSize.X,
            AppTheme.TouchMin(inputMin).Y);
        _expressionApply.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        _expressionApply.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        RefreshExpressionBar();
    }

    /// <summary>
    /// Gives a dock button an 18-unit icon in a 32-unit key. On mobile this size is replaced by a
    /// square whose side BarKeySide derives from the expression control height.
    /// </summary>
    static void StyleDockKey(Button key, UiColor tint)
    {
        EditorTopBarChrome.StyleIconButton(key, tint, 18, 32f, true);
        // On mobile, match the card header's tap column to the field beside it.
        if (AppTheme.IsMobile)
            key.CustomMinimumSize = Vector2.One * EditorTopBarChrome.BarKeySide(ExpressionControlHeight);
    }

    /// <summary>
    /// Event slots match a draft event by ordinal id. All other slots search every canvas, event
    /// canvases first and then operation canvases, and return the first block with that id. The
    /// result is null when nothing matches, so callers must handle a slot whose owner was deleted.
    /// </summary>
    object ResolveExpressionOwner(ExpressionSlotKey key)
    {
        if (key.IsEvent)
        {
            foreach (var draftEvent in AllDraftEvents())
            {
                if (string.Equals(draftEvent.Id, key.OwnerId, StringComparison.Ordinal))
                    return draftEvent;
            }
            return null;
        }
        foreach (var draftEvent in AllDraftEvents())
        {
            if (FindBlock(draftEvent.Blocks, key.OwnerId, out var block, out _))
                return block;
        }
        return null;
    }

    /// <summary>Every event canvas followed by every operation's canvas.</summary>
    IEnumerable<DraftEvent> AllDraftEvents()
    {
        foreach (var draftEvent in _events)
            yield return draftEvent;
        foreach (var operation in _operations)
            yield return operation.Canvas;
    }

    /// <summary>
    /// Returns the first canvas, in AllDraftEvents order, whose block tree holds a block with this
    /// block's id, or null if the block sits on none of them.
    /// </summary>
    DraftEvent EventOwning(DraftBlock block)
    {
        foreach (var draftEvent in AllDraftEvents())
        {
            if (FindBlock(draftEvent.Blocks, block.Id, out _, out _))
                return draftEvent;
        }
        return null;
    }

    /// <summary>
    /// Reads the current expression in a slot. A value slot gives the block's effective value. A
    /// condition slot is rebuilt from the condition draft, with the id "&lt;ownerId&gt;-condition".
    /// Argument slots go to the guidance or SAS readers, or else index into Arguments with a bounds
    /// check. For example, index 2 on a block with two arguments gives null, as does an owner of
    /// the wrong type for the field.
    /// </summary>
    ProgramExpression SlotExpression(ExpressionSlotKey key, object owner)
    {
        switch (key.Field)
        {
            case ExpressionField.Value when owner is DraftBlock block:
                return block.EffectiveValue();
            case ExpressionField.Condition when owner is IConditionDraft condition:
                return ConditionBuilder.Build(condition, key.OwnerId + "-condition");
            case ExpressionField.Argument when owner is DraftBlock block:
                if (block.Kind == ProgramBlockKind.Guidance)
                    return GuidanceValue(block, key.Index);
                if (IsSasBlock(block))
                    return SasValue(block, key.Index);
                if (key.Index >= 0 && key.Index < block.Arguments.Count)
                    return block.Arguments[key.Index];
                break;
        }
        return null;
    }

    /// <summary>
    /// A condition slot always expects Boolean, whatever its owner. An argument slot expects a
    /// per-index guidance type, a part for fuel transfer, radians for SAS, or the gauge's own value
    /// type. A Log block's value slot has no expected type.
    /// </summary>
    ProgramType? SlotExpectedType(ExpressionSlotKey key, object owner)
    {
        switch (key.Field)
        {
            case ExpressionField.Condition:
                return ProgramType.Boolean;
            case ExpressionField.Argument when owner is DraftBlock block:
                if (block.Kind == ProgramBlockKind.Guidance)
                    return GuidanceParameters.TypeAt(key.Index);
                if (IsFuelTransferBlock(block))
                    return ProgramType.Part;
                if (IsSasBlock(block))
                    return ProgramType.Number(ProgramUnit.Radians);
                if (block.Kind == ProgramBlockKind.ShowGauge)
                    return block.EffectiveValue()?.Type;
                // The expected type comes from the operation the call block names. An unknown
                // operation or an index past its parameters yields null.
                var operation = _operations.Find(candidate =>
                    string.Equals(candidate.Name, block.Name, StringComparison.Ordinal));
                if (operation == null || key.Index >= operation.Parameters.Count)
                    return null;
                return operation.Parameters[key.Index].Type;
            case ExpressionField.Value when owner is DraftBlock block:
                return block.Kind != ProgramBlockKind.Log ? ProgramBlockValueType(block) : null;
        }
        return null;
    }

    /// <summary>
    /// Commits an edited expression into its slot and clears that slot's dirty flag, so the edit
    /// now counts as the saved form.
    /// </summary>
    static void WriteSlot(ExpressionSlotKey key, object owner, ProgramExpression expression)
    {
        switch (key.Field)
        {
            case ExpressionField.Value when owner is DraftBlock block:
                block.EditedValue = expression;
                block.ValueDirty = false;
                // Only literal numbers and booleans are copied into block.Number; other kinds
                // leave it unchanged. A degree action on an Action block that receives radians
                // stores the display value instead, so the block shows degrees. A boolean is
                // stored as 1 for true and 0 for false.
                if (expression.Kind == ProgramExpressionKind.Number)
                {
                    block.Number = IsDegreeAction(block.Action) && block.Kind == ProgramBlockKind.Action
                                                                && expression.Type.Unit == ProgramUnit.Radians
                        ? ToDisplayValue(expression.Number, ProgramUnit.Radians)
                        : expression.Number;
                }
                else if (expression.Kind == ProgramExpressionKind.Boolean)
                {
                    block.Number = expression.Boolean ? 1 : 0;
                }
                MatchGaugeMaxUnit(block);
                break;
            case ExpressionField.Condition when owner is IConditionDraft condition:
                // The order matters: the original is recorded and the dirty flag cleared before
                // ReadInto copies the expression into the condition's own fields.
                ConditionBuilder.SetOriginal(condition, expression);
                condition.ConditionDirty = false;
                ConditionBuilder.ReadInto(condition, expression);
                break;
            case ExpressionField.Argument when owner is DraftBlock block:
                if (block.Kind == ProgramBlockKind.Guidance)
                {
                    SetGuidanceValue(block, key.Index, expression);
                    return;
                }
                if (IsSasBlock(block))
                {
                    SetSasValue(block, key.Index, expression);
                    return;
                }
                // Fuel-transfer and gauge blocks keep a single argument, so the whole array is
                // replaced and key.Index is ignored.
                if (IsFuelTransferBlock(block) || block.Kind == ProgramBlockKind.ShowGauge)
                {
                    block.Arguments = new[] { expression };
                    return;
                }
                SetOperationCallArgument(block, key.Index, expression);
                break;
        }
    }

    /// <summary>The names a formula typed for <paramref name="owner"/> may use: the containing operation's
    /// parameters and locals, then program variables, program parameters and the parts in scope.</summary>
    IReadOnlyList<ProgramFormulaName> FormulaNames(object owner)
    {
        // The order is the operation's parameters and locals, then variables, program parameters
        // and parts in scope. Duplicate names are not removed. Locals are also given the
        // OperationArgument kind.
        var names = new List<ProgramFormulaName>();
        var operation = OperationContaining(owner);
        if (operation != null)
        {
            foreach (var parameter in operation.Parameters)
                names.Add(new ProgramFormulaName(parameter.Name, ProgramExpressionKind.OperationArgument, parameter.Type));
            foreach (var local in operation.Locals)
                names.Add(new ProgramFormulaName(local.Name, ProgramExpressionKind.OperationArgument, local.Type));
        }
        foreach (var variable in _variables)
            names.Add(new ProgramFormulaName(variable.Name, ProgramExpressionKind.Variable, variable.Type));
        foreach (var parameter in _parameters)
            names.Add(new ProgramFormulaName(parameter.Name, ProgramExpressionKind.Parameter, parameter.Type));
        foreach (var (partName, _) in PartScope(owner))
            names.Add(new ProgramFormulaName(partName, ProgramExpressionKind.PartReference, ProgramType.Part));
        return names;
    }

    /// <summary>
    /// Returns the operation whose own canvas is the owner, or whose block tree holds a block with
    /// the owner's id. Blocks on event canvases give null, so they get no operation parameters or
    /// locals.
    /// </summary>
    DraftOperation OperationContaining(object owner)
    {
        foreach (var operation in _operations)
        {
            if (ReferenceEquals(owner, operation.Canvas))
                return operation;
            if (owner is DraftBlock block && BlocksContainId(operation.Blocks, block.Id))
                return operation;
        }
        return null;
    }

    /// <summary>
    /// The counter increases on every call, so successive preview ids differ from one another.
    /// </summary>
    string PreviewId() => PreviewIdPrefix + _previewIds++;

    /// <summary>Replaces every preview id in the tree with a fresh expression id that is not used elsewhere in it.</summary>
    ProgramExpression FreshenIds(ProgramExpression root)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        CollectIds(root, used);
        return Freshen(root, used);
    }

    /// <summary>Returns <paramref name="node"/> itself when nothing below it changed, else a rebuilt copy.</summary>
    ProgramExpression Freshen(ProgramExpression node, HashSet<string> used)
    {
        bool changed = false;
        var operands = new ProgramExpression[node.Operands.Count];
        for (int i = 0; i < operands.Length; i++)
        {
            operands[i] = Freshen(node.Operands[i], used);
            changed |= !ReferenceEquals(operands[i], node.Operands[i]);
        }
        string id = node.Id;
        if (id.StartsWith(PreviewIdPrefix, StringComparison.Ordinal))
        {
            // NextId can return an id that is already used in this tree, so the loop retries.
            // used.Add also records the new id, which keeps later replacements in the same walk
            // from taking it again.
            do
            {
                id = NextId("expression");
            } while (!used.Add(id));
            changed = true;
        }
        if (!changed)
            return node;
        return new ProgramExpression(id, node.Kind, node.Type, node.Number, node.Boolean, node.Name, node.Sensor,
            operands);
    }

    /// <summary>
    /// Walks the tree in pre-order. A repeated id is added only once because ids is a set.
    /// </summary>
    static void CollectIds(ProgramExpression node, HashSet<string> ids)
    {
        ids.Add(node.Id);
        for (int i = 0; i < node.Operands.Count; i++)
            CollectIds(node.Operands[i], ids);
    }

    void AddExpressionChips(HBoxContainer row, ExpressionSlotKey key, ProgramExpression root, Action selectOwner)
    {
        // The root reporter starts with an empty path, no parent tint and zebra off.
        row.AddChild(BuildReporter(key, root, Array.Empty<int>(), selectOwner, null, false));
    }

    /// <summary>
    /// Builds a plain literal socket bound to the block's value slot at the root path. It accepts
    /// drops but sets no tap or drag handlers. The label is returned through words so the caller
    /// can change its text later.
    /// </summary>
    ProgramReporterSurface LiteralValueSocket(DraftBlock block, string text, out Label words)
    {
        var socket = new ProgramReporterSurface
        {
            Name = "Reporter",
            Shape = ProgramReporterShape.Literal,
            Tint = ProgramBlockPalette.ReporterLiteral,
            Surround = _blockFace,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        var binding = new ReporterBinding(socket, ValueSlot(block), Array.Empty<int>(), 0);
        socket.CanDrop = data => CanDropExpression(binding, data);
        socket.Drop = _ => DropExpression(binding);
        words = ReporterWords(text, true, socket.InkColor);
        socket.AddChild(words);
        return socket;
    }

    /// <summary>Builds the reporter for <paramref name="node"/> and, recursively, its operands. A chain of
    /// conversions collapses into one reporter around the innermost converted value.</summary>
    Control BuildReporter(ExpressionSlotKey key, ProgramExpression node, int[] path, Action selectOwner,
        UiColor? parentTint, bool parentZebra)
    {
        // A run of nested conversions becomes one reporter. For AsUnit(AsNumber(x)), innermost
        // stops at the AsNumber node and conversionDepth is 1. This assumes every conversion node
        // has an operand at index 0.
        bool conversion = IsConversion(node.Kind);
        int conversionDepth = 0;
        var innermost = node;
        while (conversion && IsConversion(innermost.Operands[0].Kind))
        {
            innermost = innermost.Operands[0];
            conversionDepth++;
        }
        // Conversions take their parent's tint (or the block face at the root), so they blend in,
        // and they flip the parent's zebra. Any other reporter turns zebra on only when its tint
        // equals its parent's and the parent is not zebra. This alternates the shading of
        // same-coloured nesting: a same-tint child of a plain reporter is zebra, and its same-tint
        // child is plain again.
        UiColor tint = conversion ? parentTint ?? _blockFace : ReporterTint(node);
        bool zebra = conversion ? !parentZebra : parentTint == tint && !parentZebra;
        var reporter = new ProgramReporterSurface
        {
            Name = "Reporter",
            Shape = conversion ? ProgramReporterShape.Conversion
                : node.Kind == ProgramExpressionKind.Number ? ProgramReporterShape.Literal
                : node.Type.Kind == ProgramValueKind.Boolean ? ProgramReporterShape.Boolean
                : ProgramReporterShape.Number,
            Tint = tint,
            Nested = path.Length != 0,
            Zebra = zebra,
            Surround = parentTint ?? _blockFace,
            Selected = false,
            PreviewText = ReporterPreview(node),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        reporter.TooltipText = node.Kind == ProgramExpressionKind.Number
            ? Loc.T("Tap to edit this number · drag values onto it")
            : Loc.T("Tap to wrap, replace or unwrap · drag to move");
        string help = ExpressionHelp(node);
        if (help != null)
            reporter.TooltipText = help + "\n\n" + reporter.TooltipText;
        if (conversionDepth > 0)
            reporter.TooltipText = "Converted " + ConversionChain(node) + "\n" + reporter.TooltipText;
        var binding = new ReporterBinding(reporter, key, path, conversionDepth);
        // The reporter is drawn as selected when its binding covers the current slot and path;
        // with no slot selected, it is not.
        reporter.Selected = _expressionSlot is { } slot && binding.Covers(slot, _expressionPath);
        _reporterBindings.Add(binding);
        reporter.Clicked = () => OnReporterTapped(binding, node, selectOwner);
        reporter.DragData = () => BeginExpressionDrag(key, path, node);
        reporter.DragEnded = EndExpressionDrag;
        reporter.CanDrop = data => CanDropExpression(binding, data);
        reporter.Drop = _ => DropExpression(binding);
        var content = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(conversion ? 2 : 4)));
        reporter.AddChild(content);
        if (conversion)
        {
            // The path is extended by 0 once per skipped conversion layer plus once more, so it
            // addresses the real inner operand. For AsUnit(AsNumber(x)) at path [1], x gets
            // [1,0,0].
            var innerPath = path;
            for (int i = 0; i <= conversionDepth; i++)
                innerPath = ChildPath(innerPath, 0);
            // The inner value gets this reporter's parent tint and zebra, not the conversion's
            // own, so it is shaded as if it sat directly in the parent. The tag shows only the
            // outermost conversion; the tooltip above lists the full chain.
            content.AddChild(BuildReporter(key, innermost.Operands[0], innerPath, selectOwner, parentTint,
                parentZebra));
            var tag = ReporterTag(ConversionSuffix(node), ProgramBlockPalette.TextOn(tint));
            content.AddChild(tag);
            reporter.Tag = tag;
            return reporter;
        }
        FillReporter(content, key, node, path, selectOwner, tint, zebra, reporter.InkColor);
        return reporter;
    }

    static bool IsConversion(ProgramExpressionKind kind) =>
        kind == ProgramExpressionKind.AsNumber || kind == ProgramExpressionKind.AsUnit;

    static string ConversionSuffix(ProgramExpression node) =>
        node.Kind == ProgramExpressionKind.AsNumber
            ? Loc.T("as number")
            : Loc.F("as {0}", CastUnitName(node.Type.Unit));

    /// <summary>The conversions from the innermost outwards, e.g. "as number, then as degrees".</summary>
    static string ConversionChain(ProgramExpression outermost)
    {
        var steps = new List<string>();
        // Walks down through operand 0 until it reaches a node that is not a conversion, then
        // reverses the list so the innermost step comes first.
        for (var node = outermost; IsConversion(node.Kind); node = node.Operands[0])
            steps.Add(ConversionSuffix(node));
        steps.Reverse();
        return string.Join(Loc.T(", then "), steps);
    }

    /// <summary>
    /// Returns a new array and never changes the input, so sibling paths that share a prefix stay
    /// independent. For example, [1] with index 0 gives [1,0].
    /// </summary>
    static int[] ChildPath(int[] path, int index)
    {
        var child = new int[path.Length + 1];
        Array.Copy(path, child, path.Length);
        child[child.Length - 1] = index;
        return child;
    }

    /// <summary>
    /// Lays out a non-conversion reporter's contents by kind: literals, plain words, picker sockets
    /// and nested operand reporters. The local helpers capture content, the path and this node's
    /// tint and zebra, which each operand receives as its parent values.
    /// </summary>
    void FillReporter(HBoxContainer content, ExpressionSlotKey key, ProgramExpression node, int[] path,
        Action selectOwner, UiColor tint, bool zebra, UiColor ink)
    {
        switch (node.Kind)
        {
            case ProgramExpressionKind.Number:
                Literal(FormatProgramValue(node.Number, node.Type.Unit));
                return;
            case ProgramExpressionKind.Boolean:
                Literal(node.Boolean ? Loc.T("true") : Loc.T("false"));
                return;
            case ProgramExpressionKind.Sensor:
                // For a part sensor, the socket shows the part name (or a "pick a part" prompt)
                // when the sensor has no family. Otherwise it shows the family's choice label, a
                // middle dot, and the part name.
                if (ProgramSensorTypes.IsPartSensor(node.Sensor))
                {
                    Word((PartSensorFamilyLabel(node.Sensor) ?? SensorLabel(node.Sensor)).ToLowerInvariant());
                    string partText = PartSensorFamily(node.Sensor) == null
                        ? node.Name ?? Loc.T("pick a part")
                        : PartSensorChoiceLabel(node.Sensor).ToLowerInvariant() + " · " + node.Name;
                    var partSocket = StyleProgramSocket(new Button(), partText);
                    partSocket.Pressed += PickPart;
                    content.AddChild(partSocket);
                    return;
                }
                if (ProgramSensorTypes.HasSelection(node.Sensor))
                {
                    Word(SensorLabel(node.Sensor).ToLowerInvariant());
                    // A null name falls back to an empty body name, the outcome "None", or "Hold",
                    // depending on the sensor.
                    string choice = ProgramSensorTypes.SelectsBody(node.Sensor)
                        ? BodyDisplayName(node.Name ?? "")
                        : node.Sensor == ProgramSensorKind.GuidanceOutcomeIs
                            ? GuidanceOutcomeLabel(node.Name ?? "None")
                            : SplitPascal(node.Name ?? "Hold");
                    var choiceSocket = StyleProgramSocket(new Button(), choice);
                    choiceSocket.Pressed += PickSelection;
                    content.AddChild(choiceSocket);
                    return;
                }
                Word(SensorLabel(node.Sensor).ToLowerInvariant());
                return;
            case ProgramExpressionKind.PartReference:
                Word(string.IsNullOrEmpty(node.Name) ? Loc.T("a part") : node.Name);
                return;
            case ProgramExpressionKind.Variable:
            case ProgramExpressionKind.OperationArgument:
                Word(node.Name ?? Loc.T("value"));
                return;
            case ProgramExpressionKind.Parameter:
                // A program parameter is shown by its label, looked up by ordinal name. It falls
                // back to the raw name, then to a generic word.
                var parameter = _parameters.Find(candidate =>
                    string.Equals(candidate.Name, node.Name, StringComparison.Ordinal));
                Word(parameter?.Label ?? node.Name ?? Loc.T("parameter"));
                return;
            case ProgramExpressionKind.Negate:
                Word("−");
                Operand(0);
                return;
            case ProgramExpressionKind.Not:
                Word(Loc.T("not"));
                Operand(0);
                return;
            case ProgramExpressionKind.Select:
                Word(Loc.T("if"));
                Operand(0);
                Word(Loc.T("then"));
                Operand(1);
                Word(Loc.T("else"));
                Operand(2);
                return;
            case ProgramExpressionKind.Random:
            case ProgramExpressionKind.RandomInteger:
                Word(node.Kind == ProgramExpressionKind.Random ? Loc.T("random") : Loc.T("random whole"));
                Operand(0);
                Word(Loc.T("to"));
                Operand(1);
                return;
            default:
                // An operator with a symbol and exactly two operands is shown infix. Everything
                // else uses call form: the function name, then operands separated by comma words.
                // A symbolled kind with three operands therefore also falls through to call form.
                string symbol = ReporterSymbol(node.Kind);
                if (symbol != null && node.Operands.Count == 2)
                {
                    Operand(0);
                    Word(symbol);
                    Operand(1);
                    return;
                }
                Word(ProgramFormula.FunctionName(node.Kind));
                for (int i = 0; i < node.Operands.Count; i++)
                {
                    if (i > 0)
                        Word(",");
                    Operand(i);
                }
                return;
        }

        void Word(string text) => content.AddChild(ReporterWords(text, false, ink));

        void Literal(string text) => content.AddChild(ReporterWords(text, true, ink));

        void Operand(int index) =>
            content.AddChild(BuildReporter(key, node.Operands[index], ChildPath(path, index), selectOwner, tint,
                zebra));

        // Selecting this reporter's path first means the picker that opens acts on this
        // expression.
        void PickPart() { SelectExpression(key, path); OpenPartSensorSelection(); }

        void PickSelection() { SelectExpression(key, path); OpenSensorSelection(); }
    }
}
