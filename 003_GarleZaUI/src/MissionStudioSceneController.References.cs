/*
 * Tracks where a parameter, custom operation, part role or variable name is used across the
 * program being edited, and rewrites every use when that name changes. It also builds the modals
 * that create and edit custom operations and part roles, plus the number spin boxes used for
 * parameter values. The scans and renames all walk the same shared state: the `_variables` initial
 * values, each event's `OriginalCondition`, its `Role` and its block list, and each operation's
 * block list. Draft blocks are searched through the shared `VisitBlocks`, `AnyBlock` and
 * `CountBlocksWhere` helpers, and every expression field is rewritten through
 * `RewriteBlockExpressions`. Role changes skip any operation whose Part-typed parameter has the
 * same name.
 */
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
    /// <summary>
    /// Counts blocks that mention parameter `name`; the predicate answers once per block, so a
    /// block that mentions it in several fields is one place.
    /// </summary>
    private static int CountParameterUsagePlaces(List<DraftBlock> blocks, string name) => CountBlocksWhere(blocks, block =>
    {
        // Picks the effective value. `EditedValue` wins when set; if it is null but `ValueDirty`
        // is true, null is passed; otherwise `OriginalValue` is used.
        var found = ProgramParameterReferences.Count(block.EditedValue ?? (block.ValueDirty ? null : block.OriginalValue), name) > 0;
        found |= ProgramParameterReferences.Count(block.OriginalSecondaryValue, name) > 0;
        // A dirty condition has no edited text to check, so the original condition counts only
        // while it is untouched.
        found |= !block.ConditionDirty && ProgramParameterReferences.Count(block.OriginalCondition, name) > 0;
        for (int i = 0; i < block.Arguments.Count; i++)
            found |= ProgramParameterReferences.Count(block.Arguments[i], name) > 0;
        // Log and SetButtonText blocks carry a message template that can name the parameter
        // outside any expression.
        found |= block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText
            && ProgramLogTemplate.Mentions(block.Message, name);
        // An AskPlayer block whose `AskVariable` is false stores its answer under a parameter name
        // held in `block.Name`.
        found |= block.Kind == ProgramBlockKind.AskPlayer
            && !block.AskVariable && string.Equals(block.Name, name, StringComparison.Ordinal);
        return found;
    });

    private void RenameParameterReferences(string oldName, string newName)
    {
        // Equal names return at once, so a no-op rename never rebuilds the variable list or
        // touches any block.
        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        for (int i = 0; i < _variables.Count; i++)
        {
            var variable = _variables[i];
            // Each variable is replaced by a new `ProgramVariable` with the same name and type and
            // the rewritten initial value.
            _variables[i] = new ProgramVariable(variable.Name, variable.Type,
                ProgramParameterReferences.Rename(variable.InitialValue, oldName, newName));
        }
        for (int i = 0; i < _events.Count; i++)
        {
            // Event conditions are stored apart from their blocks, so they are renamed here before
            // the block walk.
            _events[i].OriginalCondition = ProgramParameterReferences.Rename(
                _events[i].OriginalCondition, oldName, newName);
            RenameParameterReferences(_events[i].Blocks, oldName, newName);
        }
        for (int i = 0; i < _operations.Count; i++)
            RenameParameterReferences(_operations[i].Blocks, oldName, newName);
    }

    /// <summary>
    /// Mutates the draft blocks in place: the message template, an AskPlayer parameter target, and
    /// every expression that `RewriteBlockExpressions` hands to the callback.
    /// </summary>
    private static void RenameParameterReferences(List<DraftBlock> blocks, string oldName, string newName)
        => VisitBlocks(blocks, block =>
        {
            RenameLogTemplate(block, oldName, newName);
            if (block.Kind == ProgramBlockKind.AskPlayer && !block.AskVariable
                && string.Equals(block.Name, oldName, StringComparison.Ordinal)) block.Name = newName;
            RewriteBlockExpressions(block, expression =>
                ProgramParameterReferences.Rename(expression, oldName, newName));
        });

    // A zero Step disables rounding; the arrows move by CustomArrowStep instead.
    private static SpinBox ParameterSpin(double value)
    {
        // The range is ±1e12, so almost any typed number is kept; with `Step` at zero the value is
        // not snapped to a grid.
        var box = new SpinBox
        {
            MinValue = -1e12,
            MaxValue = 1e12,
            Step = 0d,
            CustomArrowStep = DefaultArrowStep,
            Value = value,
            CustomMinimumSize = AppTheme.Size(0f, 42f)
        };
        // Must run after construction so both the draw hook and the editing hook are attached for
        // the box's whole life.
        UseProgramNumberText(box);
        return box;
    }

    // Re-asserts the program's own number text after every draw and after
    // editing toggles. The suffix is shown only while the box isn't being edited.
    private static void UseProgramNumberText(SpinBox box)
    {
        box.Draw += () => ApplyProgramNumberText(box);
        // Deferred so the text is rewritten after the line edit has finished its own handling of
        // the toggle.
        box.GetLineEdit().EditingToggled += _ => Callable.From(() => ApplyProgramNumberText(box)).CallDeferred();
    }

    private static void ApplyProgramNumberText(SpinBox box)
    {
        // The call may arrive deferred after the box is freed. Boxes with a positive `Step` keep
        // the control's own text; only the unrounded boxes from `ParameterSpin` are rewritten.
        if (!GodotObject.IsInstanceValid(box) || box.Step > 0)
            return;
        var edit = box.GetLineEdit();
        var text = ProgramEditorValues.FormatNumber(box.Value);
        // The suffix is dropped while editing so only the number is typed over. For example, if
        // `FormatNumber` gives "2.5" and `Suffix` is "m", an idle box shows "2.5 m".
        if (!edit.IsEditing() && box.Suffix.Length > 0) text += " " + box.Suffix;
        // Skipping equal text matters because this runs on every draw, and each assignment would
        // reset the caret.
        if (edit.Text == text) return;
        // Resetting Text drops any selection and drags the caret; put both back.
        bool hadSelection = edit.HasSelection();
        edit.Text = text;
        if (hadSelection) edit.SelectAll();
        edit.CaretColumn = text.Length;
    }

    // --- custom operations ------------

    private void AddOperationFrom(DraftBlock source)
    {
        // The count is checked before any modal opens, so a full list only shows the error.
        if (_operations.Count >= HistoryLimit)
        { ShowError(Loc.F("A program can have at most {0} operations.", HistoryLimit)); return; }
        var modal = UiModal.Open(_host, Loc.T("SAVE AS OPERATION"), 440);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Reuse this block anywhere in the program with a Call Operation block."), 11, AppTheme.TextSecondary));
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("OPERATION NAME")));
        // The default name is one past the current count; with three operations it is
        // "operation_4". Uniqueness is not checked here.
        var name = NewEdit($"operation_{_operations.Count + 1}", _ => { });
        modal.Content.AddChild(name);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        // The scope builds the operation from the block and commits it; the modal stays open when
        // that fails.
        var scope = new OperationFromBlockScope { name = name, owner = this, source = source, modal = modal };
        modal.AddAction(Loc.T("SAVE"), scope.OnCreate, primary: true);
    }

    private void OpenOperationEditor(int index)
    {
        // An out-of-range index opens nothing.
        if (index < 0 || index >= _operations.Count) return;
        var original = _operations[index];
        var modal = UiModal.Open(_host, Loc.T("CUSTOM OPERATION"), 460);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("NAME")));
        var name = NewEdit(original.Name, _ => { });
        modal.Content.AddChild(name);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.F("{0} blocks · {1} parameters", original.Blocks.Count, original.Parameters.Count),
            11, AppTheme.TextSecondary));
        // The scope opens the body on the canvas, deletes an unused operation, or renames it
        // together with every call.
        var scope = new OperationEditorScope { modal = modal, owner = this, index = index, original = original, name = name };
        modal.Content.AddChild(UiKit.OutlinedButton(Loc.T("EDIT BODY AND PARAMETERS"), scope.OnEditBody, LucideIcons.Pencil));
        modal.AddAction(Loc.T("DELETE"), scope.OnDelete, destructive: true);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("APPLY"), scope.OnSave, primary: true);
    }

    /// <summary>
    /// Searches event blocks and every operation body, including the operation's own body, for a
    /// CallOperation block with an exactly equal name.
    /// </summary>
    private bool UsesOperation(string name)
        => _events.Any(item => UsesOperation(item.Blocks, name)) || _operations.Any(item => UsesOperation(item.Blocks, name));

    private static bool UsesOperation(List<DraftBlock> blocks, string name) => AnyBlock(blocks, block => block.Kind == ProgramBlockKind.CallOperation && block.Name == name);

    private void ReplaceOperationReferences(string oldName, string newName)
    {
        if (oldName == newName) return;
        foreach (var item in _events) ReplaceOperationReferences(item.Blocks, oldName, newName);
        foreach (var item in _operations) ReplaceOperationReferences(item.Blocks, oldName, newName);
    }

    /// <summary>
    /// Only the `Name` of CallOperation blocks is rewritten; expressions are not touched.
    /// </summary>
    private static void ReplaceOperationReferences(List<DraftBlock> blocks, string oldName, string newName)
        => VisitBlocks(blocks, block => { if (block.Kind == ProgramBlockKind.CallOperation && block.Name == oldName) block.Name = newName; });

    private void AddVariable()
    {
        // Selection is cleared and the inspector rebuilt before the editor opens. Passing the
        // current count as the index makes the editor create a new variable.
        if (_variables.Count >= 256) { ShowError(Loc.F("A program can have at most {0} variables.", 256)); return; }
        _selectedEvent = null; _selectedBlock = null; RebuildInspector();
        OpenVariableEditor(_variables.Count);
    }

    private void AddRole()
    {
        if (_roles.Count >= 256) { ShowError(Loc.F("A program can have at most {0} part roles.", 256)); return; }
        // A new role is seeded with the first part, so an empty rocket is refused with a message.
        if (_blueprint.Parts.Count == 0) { ShowError(Loc.T("Add parts to the rocket before creating a part role.")); return; }
        OpenRoleEditor(_roles.Count);
    }

    private void OpenRoleEditor(int index)
    {
        // An index equal to the count means a new role; anything larger or negative is rejected.
        bool adding = index == _roles.Count;
        if (index < 0 || index > _roles.Count || (adding && _blueprint.Parts.Count == 0)) return;
        // Starts at count + 1 and skips taken names; with two roles where "role_3" already exists,
        // the suggestion is "role_4".
        int suggestedSeed = _roles.Count + 1;
        while (RoleIndex($"role_{suggestedSeed}") >= 0)
            suggestedSeed++;
        var original = adding
            ? new RoleBinding($"role_{suggestedSeed}", new[] { _blueprint.Parts[0].InstanceId }, _blueprint.Parts[0].CatalogId)
            : _roles[index];
        // Distinct catalog ids in the order their first part appears on the rocket, one per option
        // in the type picker.
        var catalogs = new List<string>();
        foreach (var part in _blueprint.Parts)
            if (!catalogs.Contains(part.CatalogId)) catalogs.Add(part.CatalogId);
        // Reached when editing an existing role after every part has left the rocket.
        if (catalogs.Count == 0) return;
        int catalogIndex = catalogs.IndexOf(original.CatalogId);
        // Falls back to the first type when the role's catalog no longer appears on the rocket.
        if (catalogIndex < 0) catalogIndex = 0;
        // A working copy, so taps change nothing on the role until save.
        var selected = new HashSet<string>(original.PartInstanceIds, StringComparer.Ordinal);

        var modal = UiModal.Open(_host, adding ? Loc.T("NEW PART ROLE") : Loc.T("PART ROLE"), 560);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.F("A role can bind up to {0} parts of one type. Tap parts on the rocket to add or remove them.", 256), 11, AppTheme.TextSecondary));
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("ROLE NAME")));
        var name = NewEdit(original.Name, _ => { });
        modal.Content.AddChild(name);
        var catalog = new OptionButton
        {
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // Shows the catalog entry's display name, or the raw id when the lookup returns null.
        foreach (var id in catalogs) catalog.AddItem(PartCatalog.TryById(id)?.Name ?? id);
        catalog.Select(catalogIndex);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("PART TYPE")));
        modal.Content.AddChild(catalog);
        var rocket = new BlueprintPreviewCanvas
        {
            CustomMinimumSize = new Vector2(0, AppTheme.S(260f)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        rocket.ShowBlueprint(_blueprint);
        modal.Content.AddChild(rocket);
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("BOUND PARTS")));
        var parts = new VBoxContainer();
        modal.Content.AddChild(parts);
        // The editor holds the selection: tapping a part on the rocket or toggling its row binds or
        // unbinds it, and changing the type starts a new selection.
        var editor = new RoleEditorScope
        {
            catalogs = catalogs, catalog = catalog, rocket = rocket, owner = this, selected = selected, parts = parts,
            original = original, index = index, modal = modal, name = name, adding = adding
        };
        catalog.ItemSelected += editor.OnCatalogSelected;
        rocket.PartTapped += editor.OnPartClicked;
        // Fills the bound-parts list once before the modal is first shown; after that the scope
        // refreshes it.
        editor.RebuildParts();
        // Delete is offered only for a role that already exists.
        if (!adding)
            modal.AddAction(Loc.T("DELETE"), editor.OnDelete, destructive: true);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(adding ? Loc.T("ADD") : Loc.T("APPLY"), editor.OnSave, primary: true);
    }

    private void AddRequiredRolePicker(VBoxContainer target, DraftBlock block)
    {
        if (_roles.Count == 0)
        {
            target.AddChild(UiKit.BodyLabel(Loc.T("This command needs a part role."), 11, AppTheme.Red));
            target.AddChild(UiKit.OutlinedButton(Loc.T("CREATE PART ROLE"), AddRole, LucideIcons.Plus));
            return;
        }
        // A block whose role is unset or names a missing role gets a placeholder at index 0.
        int current = RoleIndex(block.Role);
        if (current < 0)
        {
            var names = new string[_roles.Count + 1];
            names[0] = Loc.T("Choose a part role");
            for (int i = 0; i < _roles.Count; i++) names[i + 1] = _roles[i].Name;
            target.AddChild(Picker(Loc.T("PART ROLE"), names, 0, selected =>
            {
                // Choosing the placeholder leaves `block.Role` unchanged.
                if (selected > 0) block.Role = _roles[selected - 1].Name;
            }));
            return;
        }
        // Without a placeholder, picker indices map straight onto `_roles`.
        target.AddChild(Picker(Loc.T("PART ROLE"), RoleNames(), current, selected => block.Role = _roles[selected].Name));
    }

    private void AddOptionalRolePicker(VBoxContainer target, string label, string current, Action<string> changed, string allLabel)
    {
        var names = new string[_roles.Count + 1];
        names[0] = allLabel;
        for (int i = 0; i < _roles.Count; i++) names[i + 1] = _roles[i].Name;
        // A missing role gives -1 + 1 = 0, which selects `allLabel`; choosing index 0 reports null
        // to `changed`.
        int index = RoleIndex(current) + 1;
        target.AddChild(Picker(label, names, Math.Max(0, index), selected => changed(selected == 0 ? null : _roles[selected - 1].Name)));
    }

    private string[] RoleNames()
    {
        var names = new string[_roles.Count];
        for (int i = 0; i < names.Length; i++) names[i] = _roles[i].Name;
        return names;
    }

    private int RoleIndex(string name)
    {
        for (int i = 0; i < _roles.Count; i++) if (_roles[i].Name == name) return i;
        return -1;
    }

    /// <summary>
    /// An event counts if it is bound to the role, if any block uses it, or if its condition names
    /// it as a part. An operation counts only if no Part parameter of that name shadows the role.
    /// </summary>
    private bool UsesRole(string name) => _events.Any(item => item.Role == name || UsesRole(item.Blocks, name) || ProgramDependencyReferences.NamesPart(item.OriginalCondition, name)) || _operations.Any(item => !ShadowsRole(item, name) && UsesRole(item.Blocks, name));

    /// <summary>
    /// Inside such an operation the name refers to the parameter, not the role.
    /// </summary>
    private static bool ShadowsRole(DraftOperation operation, string name) => operation.Parameters.Exists(p => p.Type.Kind == ProgramValueKind.Part && p.Name == name);

    private static bool UsesRole(List<DraftBlock> blocks, string name) => AnyBlock(blocks, block => block.Role == name || DraftNamesPart(block, name));

    /// <summary>
    /// Checks both the original and edited values whatever the dirty flags say, and every call
    /// argument.
    /// </summary>
    private static bool DraftNamesPart(DraftBlock block, string name)
    {
        if (ProgramDependencyReferences.NamesPart(block.OriginalValue, name)
            || ProgramDependencyReferences.NamesPart(block.EditedValue, name)
            || ProgramDependencyReferences.NamesPart(block.OriginalSecondaryValue, name)
            || ProgramDependencyReferences.NamesPart(block.OriginalCondition, name))
            return true;
        for (int i = 0; i < block.Arguments.Count; i++)
            if (ProgramDependencyReferences.NamesPart(block.Arguments[i], name)) return true;
        return false;
    }

    /// <summary>
    /// Events get their own role, condition and blocks renamed.
    /// </summary>
    private void ReplaceRoleReferences(string oldName, string newName)
    {
        if (oldName == newName) return;
        foreach (var item in _events)
        {
            if (item.Role == oldName) item.Role = newName;
            item.OriginalCondition = ProgramDependencyReferences.RenamePart(item.OriginalCondition, oldName, newName);
            ReplaceRoleReferences(item.Blocks, oldName, newName);
        }
        foreach (var item in _operations)
        {
            // A shadowing parameter means the name inside this operation belongs to that
            // parameter, so its body is left alone.
            if (ShadowsRole(item, oldName)) continue;
            ReplaceRoleReferences(item.Blocks, oldName, newName);
        }
    }

    private static void ReplaceRoleReferences(List<DraftBlock> blocks, string oldName, string newName)
        => VisitBlocks(blocks, block =>
        {
            if (block.Role == oldName) block.Role = newName;
            RewriteBlockExpressions(block, expression =>
                ProgramDependencyReferences.RenamePart(expression, oldName, newName));
        });

    /// <summary>
    /// Each variable initial value and each event condition that mentions `name` adds one. Blocks
    /// add one per matching block.
    /// </summary>
    private int CountVariableUsagePlaces(string name)
    {
        int count = 0;
        for (int i = 0; i < _variables.Count; i++)
        {
            if (ProgramVariableReferences.Count(_variables[i].InitialValue, name) > 0) count++;
        }
        foreach (var item in _events)
        {
            if (ProgramVariableReferences.Count(item.OriginalCondition, name) > 0) count++;
            count += CountVariableUsagePlaces(item.Blocks, name);
        }
        foreach (var item in _operations) count += CountVariableUsagePlaces(item.Blocks, name);
        return count;
    }

    private static int CountVariableUsagePlaces(IReadOnlyList<DraftBlock> blocks, string name) => CountBlocksWhere(blocks, block =>
    {
        // Blocks that write to the variable count too: SetVariable, and AskPlayer when
        // `AskVariable` is true.
        bool found = (block.Kind == ProgramBlockKind.SetVariable
            || (block.Kind == ProgramBlockKind.AskPlayer && block.AskVariable))
            && string.Equals(block.Name, name, StringComparison.Ordinal);
        found |= ProgramVariableReferences.CountEffective(
            block.OriginalValue,
            block.EditedValue,
            block.ValueDirty,
            name) > 0;
        found |= ProgramVariableReferences.Count(block.OriginalSecondaryValue, name) > 0;
        // No edited condition text is passed; only the original condition and the condition dirty
        // flag are given.
        found |= ProgramVariableReferences.CountEffective(
            block.OriginalCondition,
            null,
            block.ConditionDirty,
            name) > 0;
        for (int i = 0; i < block.Arguments.Count; i++)
            found |= ProgramVariableReferences.Count(block.Arguments[i], name) > 0;
        found |= block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText
            && ProgramLogTemplate.Mentions(block.Message, name);
        return found;
    });

    /// <summary>
    /// The same test on committed `ProgramBlock` trees. A matching block adds one, and its `Body`
    /// and `ElseBody` are counted on top of it.
    /// </summary>
    private static int CountVariableUsagePlaces(IReadOnlyList<ProgramBlock> blocks, string name)
    {
        int count = 0;
        foreach (var block in blocks)
        {
            bool found = (block.Kind == ProgramBlockKind.SetVariable
                || (block.Kind == ProgramBlockKind.AskPlayer && block.AskVariable))
                && string.Equals(block.Name, name, StringComparison.Ordinal);
            found |= ProgramVariableReferences.Count(block.Value, name) > 0;
            found |= ProgramVariableReferences.Count(block.SecondaryValue, name) > 0;
            found |= ProgramVariableReferences.Count(block.Condition, name) > 0;
            for (int i = 0; i < block.Arguments.Count; i++)
                found |= ProgramVariableReferences.Count(block.Arguments[i], name) > 0;
            found |= block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText
                && ProgramLogTemplate.Mentions(block.Message, name);
            if (found) count++;
            count += CountVariableUsagePlaces(block.Body, name);
            count += CountVariableUsagePlaces(block.ElseBody, name);
        }
        return count;
    }

    private void RenameVariableReferences(string oldName, string newName)
    {
        for (int i = 0; i < _variables.Count; i++)
        {
            var variable = _variables[i];
            _variables[i] = new ProgramVariable(variable.Name, variable.Type,
                ProgramVariableReferences.Rename(variable.InitialValue, oldName, newName));
        }
        foreach (var item in _events)
        {
            item.OriginalCondition = ProgramVariableReferences.Rename(
                item.OriginalCondition, oldName, newName);
            RenameVariableReferences(item.Blocks, oldName, newName);
        }
        foreach (var item in _operations) RenameVariableReferences(item.Blocks, oldName, newName);
    }

    private static void RenameVariableReferences(IReadOnlyList<DraftBlock> blocks, string oldName, string newName)
        => VisitBlocks(blocks, block =>
        {
            // AskPlayer's `Name` is a variable only when `AskVariable` is true; otherwise the
            // parameter rename handles it.
            if ((block.Kind is ProgramBlockKind.SetVariable
                || (block.Kind == ProgramBlockKind.AskPlayer && block.AskVariable))
                && string.Equals(block.Name, oldName, StringComparison.Ordinal)) block.Name = newName;
            RenameLogTemplate(block, oldName, newName);
            RewriteBlockExpressions(block, expression =>
                ProgramVariableReferences.Rename(expression, oldName, newName));
        });

    /// <summary>
    /// Shared by the parameter and variable renames; only these two kinds carry a message template.
    /// </summary>
    private static void RenameLogTemplate(DraftBlock block, string oldName, string newName)
    {
        if (block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText)
            block.Message = ProgramLogTemplate.Rename(block.Message, oldName, newName);
    }

}
