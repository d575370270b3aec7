using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Expression editing inside Mission Studio: the formula strip, the reporter notches, the wrap menu, the clipboard and the sensor pickers.
/// </summary>
internal sealed partial class MissionStudioSceneController
{
    /// <summary>A piece of wording inside a reporter, in the given ink or the palette's text ink.</summary>
	private static Label ReporterWords(string text, bool mono = false, UiColor? ink = null)
    {
        var tone = ink ?? ProgramBlockPalette.Text;
        var label = mono ? UiKit.MonoLabel(text, 11, tone) : UiKit.SansLabel(text, 12, tone);

        // Mono labels keep their mono font; only sans wording gets the medium weight.
        if (!mono)
        {
            label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        }

        BindInk(label, tone);
        // The label ignores the mouse so taps reach the reporter surface under it.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.CustomMinimumSize = AppTheme.Size(0f, 24f);

        return label;
    }

    /// <summary>A small padded tag rendered inside a reporter.</summary>
	private static Control ReporterTag(string text, UiColor ink)
    {
        var surface = new MarginContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        // Theme constants are integers, so the scaled padding is rounded.
        var padX = Mathf.RoundToInt(AppTheme.S(5f));

        surface.AddThemeConstantOverride("margin_left", padX);
        surface.AddThemeConstantOverride("margin_right", padX);
        surface.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(1f)));
        surface.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(1f)));

        var label = UiKit.SansLabel(text, 11, ink);

        label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        BindInk(label, ink);
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.VerticalAlignment = VerticalAlignment.Center;

        surface.AddChild(label, false, Node.InternalMode.Disabled);

        return surface;
    }

    /// <summary>The symbol of an operator or a comparison, or null for any other kind.</summary>
	private static string ReporterSymbol(ProgramExpressionKind kind) => kind switch
    {
        ProgramExpressionKind.Add => "+",
        ProgramExpressionKind.Subtract => "−",
        ProgramExpressionKind.Multiply => "×",
        ProgramExpressionKind.Divide => "÷",
        ProgramExpressionKind.Remainder => "mod",
        ProgramExpressionKind.Power => "^",
        ProgramExpressionKind.Less => "<",
        ProgramExpressionKind.LessOrEqual => "≤",
        ProgramExpressionKind.Greater => ">",
        ProgramExpressionKind.GreaterOrEqual => "≥",
        ProgramExpressionKind.Equal => "=",
        ProgramExpressionKind.NotEqual => "≠",
        ProgramExpressionKind.And => "and",
        ProgramExpressionKind.Or => "or",
        _ => null,
    };

    /// <summary>The tone a reporter takes from its kind, falling back to what it produces.</summary>
	private static UiColor ReporterTint(ProgramExpression node) => node.Kind switch
    {
        ProgramExpressionKind.Number or ProgramExpressionKind.Boolean => ProgramBlockPalette.ReporterLiteral,
        ProgramExpressionKind.Sensor => ProgramBlockPalette.ReporterSensor,
        ProgramExpressionKind.Variable or ProgramExpressionKind.Parameter or ProgramExpressionKind.OperationArgument => ProgramBlockPalette.ReporterVariable,
        ProgramExpressionKind.AsNumber or ProgramExpressionKind.AsUnit => ProgramBlockPalette.ReporterConvert,
        _ => (node.Type.Kind is ProgramValueKind.Boolean) ? ProgramBlockPalette.ReporterLogic : ProgramBlockPalette.ReporterOperator,
    };

    /// <summary>A one-line reading of a reporter, small enough to leave in a row a glance at a time.</summary>
	private string ReporterPreview(ProgramExpression node)
    {
        var formula = ProgramFormula.Print(node, FormulaNames(null));

        // Keeps the preview at 40 characters at most: a 52-character formula becomes its first 37
        // characters plus "...", 40 in all.
        return formula.Length <= 40 ? formula : formula.Substring(0, 37) + "...";
    }

    /// <summary>
    /// Element-wise comparison; two empty paths, both the root, are equal.
    /// </summary>
    private static bool PathEquals(IReadOnlyList<int> a, IReadOnlyList<int> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A notch in the open reporter selects that notch, and a pill opens its own editor directly: a value by typing it, a toggle by pressing it.</summary>
	private void OnReporterTapped(ReporterBinding binding, ProgramExpression node, Action selectOwner)
    {
        selectOwner();
        SelectExpression(binding.Slot, binding.Path);

        if (node.Kind == ProgramExpressionKind.Number)
        {
            BeginLiteralEdit(binding, node);
        }
        else if (node.Kind == ProgramExpressionKind.Boolean)
        {
            // A boolean has no editor: tapping it flips the value at once.
            ToggleSelectedBoolean();
        }
    }

    /// <summary>Selecting a notch outlines it in place and opens its editor: there is no panel between the reporter and the controls that change it.</summary>
	private void SelectExpression(ExpressionSlotKey key, int[] path)
    {
        // The formula field only reprints while unfocused, so leaving it focused across a slot
        // change would keep the previous slot's typed text in front of the new selection.
        if (_expressionSlot != key && _expressionFormula.HasFocus())
        {
            _expressionFormula.ReleaseFocus();
        }

        _expressionSlot = key;
        _expressionPath = path;

        foreach (var binding in _reporterBindings)
        {
            if (!GodotObject.IsInstanceValid(binding.Surface))
            {
                continue;
            }

            var selected = binding.Covers(key, path);

            if (binding.Surface.Selected != selected)
            {
                binding.Surface.Selected = selected;
                binding.Surface.QueueRedraw();
            }
        }

        // A problem shown for the previous selection does not carry over.
        _expressionError.Visible = false;
        RefreshExpressionBar();
        QueueRevealSelectedReporter();
    }

    /// <summary>The editor sits over the bottom of the canvas, so a notch selected there would disappear under it: the canvas scrolls just enough to keep it above.</summary>
	private void QueueRevealSelectedReporter()
    {
        // Several selections in one frame share a single deferred reveal instead of each
        // connecting another handler.
        if (_revealQueued)
        {
            return;
        }

        _revealQueued = true;

        // After the layout pass, or the reporter's global position still points at where it stood before the workspace was rebuilt.
        _host.GetTree().Connect(SceneTree.SignalName.ProcessFrame, Callable.From(() =>
        {
            _revealQueued = false;

            // The host may have been freed before the next frame arrives.
            if (GodotObject.IsInstanceValid(_host))
            {
                RevealSelectedReporter();
            }
        }), (uint)GodotObject.ConnectFlags.OneShot);
    }

    private void RevealSelectedReporter()
    {
        // A hidden dock covers nothing, so the canvas stays where it is.
        if (!_expressionDock.Visible)
        {
            return;
        }

        foreach (var binding in _reporterBindings)
        {
            if (!GodotObject.IsInstanceValid(binding.Surface) || !binding.Surface.Selected)
            {
                continue;
            }

            // Bottom edge of the reporter in global coordinates. With a bottom at 700, a scaled
            // margin of 12 and the editor top at 680, pushUp is 32, and the canvas scrolls by 32.
            var top = (binding.Surface.GetGlobalTransform() * new Vector2(0f, binding.Surface.Size.Y)).Y;
            var editorTop = _expressionBar.GetGlobalRect().Position.Y;
            var margin = AppTheme.S(12f);
            var pushUp = top + margin - editorTop;

            if (pushUp > 0f)
            {
                _workspace.ScrollOffset += new Vector2(0f, pushUp);
            }

            // Only the first selected surface is revealed; the rest are not looked at.
            return;
        }
    }

    /// <summary>The condition slot of an event or a block, or the default key for anything else.</summary>
	private static ExpressionSlotKey ConditionSlot(IConditionDraft condition) => condition switch
    {
        DraftEvent eventDraft => new ExpressionSlotKey(eventDraft.Id, true, ExpressionField.Condition, 0),
        DraftBlock block => new ExpressionSlotKey(block.Id, false, ExpressionField.Condition, 0),
        _ => default,
    };

    /// <summary>Opens a slot in the formula editor with its whole expression selected.</summary>
	private void FocusExpressionSlot(ExpressionSlotKey key)
    {
        // An open detached inspector would hide the editor, so its modal closes first.
        if (_detachedInspector is not null && GodotObject.IsInstanceValid(_detachedInspector))
        {
            var node = (Node)_detachedInspector;

            // Walks up from the inspector to its modal; if no ancestor is a UiModal, nothing is
            // closed.
            while (node is not null && node is not UiModal)
            {
                node = node.GetParent();
            }

            (node as UiModal)?.Close();
        }

        // Rebuilding first gives the slot fresh reporter bindings for the selection to outline.
        RebuildWorkspace();
        SelectExpression(key, Array.Empty<int>());
    }

    /// <summary>Forgets the selected notch and removes its outline.</summary>
	private void ClearExpressionSelection()
    {
        // With nothing selected there is no outline to clear and no bar refresh.
        if (_expressionSlot is null)
        {
            return;
        }

        _expressionSlot = null;
        _expressionPath = Array.Empty<int>();

        foreach (var binding in _reporterBindings)
        {
            if (GodotObject.IsInstanceValid(binding.Surface) && binding.Surface.Selected)
            {
                binding.Surface.Selected = false;
                binding.Surface.QueueRedraw();
            }
        }

        RefreshExpressionBar();
    }

    /// <summary>A reporter only ever outlines one card, so a selection taken from another card would outline nothing while the bar still edited it.</summary>
	private void ClearForeignExpressionSelection()
    {
        if (_expressionSlot is not ExpressionSlotKey selected)
        {
            return;
        }

        // An event selection counts as foreign whenever any block is selected, even if its event
        // is selected too.
        var card = selected.IsEvent ? (_selectedBlock is null ? _selectedEvent?.Id : null) : (_selectedBlock?.Id);

        if (!string.Equals(card, selected.OwnerId, StringComparison.Ordinal))
        {
            ClearExpressionSelection();
        }
    }

    /// <summary>The selected reporter's owner, notch root and node. A stale selection is quietly cleared.</summary>
	private bool TryGetExpressionSelection(out ExpressionSlotKey key, out object owner, out ProgramExpression root, out ProgramType? expected, out ProgramExpression node)
    {
        key = default;
        owner = null;
        root = null;
        expected = null;
        node = null;

        if (_expressionSlot is not ExpressionSlotKey selected)
        {
            // No selection leaves every out value at its default.
            return false;
        }

        owner = ResolveExpressionOwner(selected);
        var slotRoot = owner is null ? null : SlotExpression(selected, owner);
        var chosen = slotRoot is null ? null : ProgramExpressionEditing.At(slotRoot, _expressionPath);

        // Any of owner, slot expression or path failing to resolve drops the whole selection.
        // Outlines are left as they are here.
        if (owner is null || slotRoot is null || chosen is null)
        {
            _expressionSlot = null;
            _expressionPath = Array.Empty<int>();
            return false;
        }

        key = selected;
        root = slotRoot;
        expected = SlotExpectedType(selected, owner);
        node = chosen;

        return true;
    }

    private void RefreshExpressionBar()
    {
        if (_expressionDock is null)
        {
            return;
        }

        var expressionSelected = TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node);
        // The block bar is refreshed either way and is told whether an expression holds the bar.
        var blockSelected = RefreshBlockBar(expressionSelected);

        if (_expressionBar.Visible != expressionSelected)
        {
            _expressionBar.Visible = expressionSelected;
        }

        if (_expressionDock.Visible != (expressionSelected || blockSelected))
        {
            _expressionDock.Visible = expressionSelected || blockSelected;
        }

        if (!expressionSelected)
        {
            return;
        }

        _expressionTitle.Text = node.Kind == ProgramExpressionKind.Number ? Loc.T("Value") : Loc.T("Expression");

        // The notch it edits is outlined, and the breadcrumb says where on the card it sits.
        _expressionPathLabel.Text = SelectionBreadcrumb(owner, root);

        var names = FormulaNames(owner);
        var spans = new List<ProgramFormula.Span>();
        var shown = ProgramFormula.Print(root, names, spans);

        // While the user is typing, the field is not overwritten; only the buttons and help below
        // it refresh.
        if (!_expressionFormula.HasFocus())
        {
            _formulaShown = shown;
            _expressionFormula.Text = shown;

            // Selects the characters that print the selected notch.
            foreach (var span in spans)
            {
                // At the root the path is empty, so the text is shown without a selection. If
                // several spans match, the last one is selected.
                if (PathEquals(span.Path, _expressionPath) && _expressionPath.Length != 0)
                {
                    _expressionFormula.Select(span.Start, span.Start + span.Length);
                }
            }
        }

        // Apply is enabled only when the text differs from what was last printed into the field.
        _expressionApply.Disabled = _expressionFormula.Text == _formulaShown;

        // Nodes without help text get an empty line, which hides the help label.
        var help = ExpressionHelp(node) ?? "";

        if (_expressionHelp.Text != help)
        {
            _expressionHelp.Text = help;
        }

        if (_expressionHelp.Visible != help.Length > 0)
        {
            _expressionHelp.Visible = help.Length > 0;
        }

        RebuildExpressionActions(root, expected, node);

        AddSavedValueAction(owner, node);
    }

    /// <summary>What the selected reporter sits inside, so the bar says where the edit applies rather than repeating the slot caption printed on the card above it.</summary>
	private string SelectionBreadcrumb(object owner, ProgramExpression root)
    {
        var where = owner switch
        {
            DraftBlock block => ShortTitle(BlockTitle(block)),
            DraftEvent eventDraft => eventDraft.Label,
            _ => "",
        };

        var node = ProgramExpressionEditing.At(root, _expressionPath);

        if (node is null || _expressionPath.Length == 0)
        {
            return where;
        }

        var part = ProgramFormula.Print(node, FormulaNames(owner));

        if (part.Length > 48)
        {
            // Same cap as the reporter preview but wider: anything over 48 characters keeps 45
            // plus "...", 48 in all.
            part = part.Substring(0, 45) + "...";
        }

        return $"{where}  ›  {part}";
    }

    private static string ShortTitle(string title)
    {
        // A block title carries its heading and its condition together, "Stage  when fuel < 10": the breadcrumb keeps the heading.
        var split = title.IndexOf("  ", StringComparison.Ordinal);

        return split > 0 ? title.Substring(0, split) : title;
    }

    private void RebuildExpressionActions(ProgramExpression root, ProgramType? expected, ProgramExpression node)
    {
        foreach (var child in _expressionActions.GetChildren(false))
        {
            // Removed before freeing so the row drops the old buttons now, and the new ones are
            // laid out alone this frame.
            _expressionActions.RemoveChild(child);
            child.QueueFree();
        }

        var atRoot = _expressionPath.Length == 0;
        var wrapCount = ProgramExpressionEditing.WrapChoices(root, expected, _expressionPath, PreviewId).Count;

        AddExpressionAction(Loc.T("WRAP IN"), LucideIcons.Layers, OpenWrapMenu, wrapCount > 0, Loc.T("Put this value inside a new operator, like −x, x × 2 or clamp"));
        AddExpressionAction(Loc.T("REPLACE"), LucideIcons.RefreshCw, OpenReplaceMenu, true, Loc.T("Swap this value for a sensor, variable, number or another operator"));

        var unwrapCount = ProgramExpressionEditing.UnwrapChoices(root, expected, _expressionPath).Count;

        AddExpressionAction(Loc.T("UNWRAP"), LucideIcons.Shrink, UnwrapSelected, unwrapCount > 0, Loc.T("Remove this operator and keep one of its inputs"));
        // Swap needs both a swappable pair and a result that still fits the slot's expected type.
        AddExpressionAction(Loc.T("SWAP"), LucideIcons.ArrowLeftRight, SwapSelected, ProgramExpressionEditing.SwapPair(node) is not null && ProgramExpressionEditing.Swap(root, expected, _expressionPath) is not null, Loc.T("Exchange the two inputs"));
        AddExpressionAction(Loc.T("COPY"), LucideIcons.Copy, CopySelectedExpression, true, Loc.T("Copy this value (Ctrl/Cmd+C)"));
        AddExpressionAction(Loc.T("PASTE"), LucideIcons.ClipboardPaste, PasteExpression, _expressionClipboard is not null, Loc.T("Replace this value with the copied one (Ctrl/Cmd+V)"));

        // A literal already is a plain value, so delete only has something to undo on other kinds.
        var hasCurrentValue = !ProgramExpressionTyping.IsLiteral(node.Kind);

        // Assigns only when the state actually changes.
        if (_expressionDelete.Disabled == hasCurrentValue)
        {
            _expressionDelete.Disabled = !hasCurrentValue;
        }

        _expressionDelete.TooltipText = (atRoot ? Loc.T("Clear") : Loc.T("Delete")) + Loc.T(": put a plain value back (Delete)");
    }

    private void AddExpressionAction(string text, string icon, Action action, bool enabled, string tooltip)
    {
        var button = UiKit.OutlinedButton(text, action, icon);

        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;

        if (AppTheme.IsPortrait && AppTheme.IsMobile)
        {
            // Before the first layout the row's size is zero, so a share of the viewport width
            // stands in. Three buttons share a row with two gaps: a width of 390 and a gap of 8
            // give floor(374 / 3) = 124 each.
            var rowWidth = _expressionActions.Size.X > 0f ? _expressionActions.Size.X : _host.GetViewportRect().Size.X * PortraitActionRowShare;
            var gap = _expressionActions.GetThemeConstant("h_separation");

            button.SizeFlagsHorizontal = Control.SizeFlags.Fill;
            button.CustomMinimumSize = button.CustomMinimumSize with { X = Mathf.Floor((rowWidth - 2 * gap) / 3f) };
        }

        button.Disabled = !enabled;
        button.TooltipText = tooltip;
        // Clicking an action does not take keyboard focus from the formula field.
        button.FocusMode = Control.FocusModeEnum.None;
        _expressionActions.AddChild(button, false, Node.InternalMode.Disabled);
    }

    /// <summary>Shows a problem under the formula, or hides it when there is none.</summary>
	private void ShowExpressionProblem(string message)
    {
        _expressionError.Text = message ?? "";
        _expressionError.Visible = message is not null;
    }

    /// <summary>Applies a structural edit to the selected notch's field and selects the node at <paramref name="selectPath" />.</summary>
	private bool CommitExpression(ProgramExpression newRoot, int[] selectPath, string failure)
    {
        if (newRoot is null)
        {
            ShowExpressionProblem(failure);
            return false;
        }

        if (!TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node))
        {
            return false;
        }

        // The freshened tree is what is written and what the new selection path is checked
        // against.
        var fresh = FreshenIds(newRoot);
        var problem = TryCommitItemEdit(owner, () => WriteSlot(key, owner, fresh));

        // A non-null problem means the edit was refused and the rule keeps its old expression.
        if (problem is not null)
        {
            ShowExpressionProblem(problem);
            return false;
        }

        _expressionSlot = key;
        // A path that no longer resolves in the new expression falls back to the root.
        _expressionPath = ProgramExpressionEditing.At(fresh, selectPath) is null ? Array.Empty<int>() : selectPath;

        // Rebuild before selecting, so the outline lands on the new reporter surfaces.
        RebuildWorkspace();
        SelectExpression(key, _expressionPath);

        return true;
    }

    /// <summary>Checks the typed formula and shows its problem, but leaves the rule untouched.</summary>
	private void PreviewFormula()
    {
        if (!TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node))
        {
            return;
        }

        // Parsing here only reports; the rule changes on Apply alone.
        _expressionApply.Disabled = _expressionFormula.Text == _formulaShown;

        var result = ProgramFormula.Parse(_expressionFormula.Text, expected, FormulaNames(owner), PreviewId);
        ShowExpressionProblem(result.Expression is null ? result.Error : null);
    }

    private void ApplyFormula()
    {
        if (!TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node))
        {
            return;
        }

        // Unchanged text has nothing to commit; the field just gives up focus.
        if (_expressionFormula.Text == _formulaShown)
        {
            _expressionFormula.ReleaseFocus();

            return;
        }

        var result = ProgramFormula.Parse(_expressionFormula.Text, expected, FormulaNames(owner), PreviewId);

        if (result.Expression is null)
        {
            ShowExpressionProblem(result.Error);

            // The caret moves to where the formula went wrong.
            if (result.ErrorPosition >= 0)
            {
                // The error position is clamped so the caret never goes past the end of the text.
                _expressionFormula.CaretColumn = Math.Min(result.ErrorPosition, _expressionFormula.Text.Length);
            }

            return;
        }

        // The editor loses its change when a rebuild repaints it, so the field commits first.
        _expressionFormula.ReleaseFocus();
        // The typed formula replaces the whole slot, so the selection returns to the root.
        CommitExpression(result.Expression, Array.Empty<int>(), "");
    }

    private void OpenWrapMenu()
    {
        if (!TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node))
        {
            return;
        }

        var choices = ProgramExpressionEditing.WrapChoices(root, expected, _expressionPath, PreviewId);
        var names = FormulaNames(owner);
        // Each row commits with the path as it was when the menu opened.
        var path = _expressionPath;
        var rows = new List<MenuRow>();

        foreach (var choice in choices)
        {
            // In each result, the node at the selected path is now the new wrapping operator, and
            // its printed form previews the choice.
            var outer = ProgramExpressionEditing.At(choice.Result, path);
            var captured = choice;

            rows.Add(new MenuRow(WrapGroup(choice.Kind), WrapTitle(choice), ProgramFormula.Print(outer, names), () => CommitExpression(captured.Result, path, ""), ProgramHelp.Operator(choice.Kind)));
        }

        OpenExpressionMenu(Loc.T("WRAP IN"), rows, Loc.T("The selected value becomes one input of the new operator. Neutral inputs (+ 0, × 1) keep the result unchanged until you edit them."));
    }

    /// <summary>Lets the selected sensor pick its body, guidance outcome or hold mode.</summary>
	private void OpenSensorSelection()
    {
        if (!TryGetExpressionSelection(out var key, out var owner, out var root, out var expected, out var node) || ProgramSensorTypes.HasSelection(node.Sensor) is false)
        {
            return;
        }

        var modal = UiModal.Open(_host, SensorLabel(node.Sensor).ToUpperInvariant(), 480f);

        if (ProgramSensorTypes.SelectsBody(node.Sensor))
        {
            AddBodyPicker(modal.Content, Loc.T("BODY"), node.Name, Loc.T("Pick a body"), name => PickSensor(modal, node, name), true);
        }
        else if (node.Sensor == ProgramSensorKind.GuidanceOutcomeIs)
        {
            AddGuidanceOutcomePicker(modal.Content, node.Name, name => PickSensor(modal, node, name));
        }
        else
        {
            // Throws if the sensor's name is not a SasHoldMode name.
            var current = System.Enum.Parse<SasHoldMode>(node.Name);

            // The choice index is a position in ProgramSasModes, the list SasModeNames follows.
            modal.Content.AddChild(UiKit.ChoiceRow(Loc.T("MODE"), SasModeNames(), Array.IndexOf(ProgramSasModes(), current), index => PickSensor(modal, node, ProgramSasModes()[index].ToString()), SasModeHelps()), false, Node.InternalMode.Disabled);
        }

        modal.AddAction(Loc.T("CANCEL"), modal.Close);
    }

    /// <summary>Gives the selected sensor reading a new selection (a body, an outcome or a hold
    /// mode) and closes the picker once the edit is committed.</summary>
    private void PickSensor(UiModal modal, ProgramExpression node, string selection)
    {
        if (!TryGetExpressionSelection(out _, out _, out var root, out var expected, out _))
        {
            return;
        }
        var corrected = ProgramExpressionEditing.Replace(root, expected, _expressionPath!,
            ProgramExpression.SensorValue(node.Id, node.Sensor, selection), PreviewId);
        if (CommitExpression(corrected, _expressionPath!, Loc.T("That reading does not fit here.")))
        {
            modal.Close();
        }
    }
}
