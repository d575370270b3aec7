/*
 * Handles the save paths of the mission studio: the variable editor's configure, save, convert and
 * delete actions, picks in the block picker, releasing a detached inspector, and saving a program
 * over a stored rocket. A variable save checks the name, then collects the result in a
 * VariableSaveRequest. It commits at once, or routes Commit through a type-change confirmation
 * when a variable still in use gets a new type. Commits go through TryCommitDraftEdit with Apply
 * as the edit, then the modal closes and the view rebuilds. A program save loads any stored copy,
 * passes it through SavedRocketReplaceGuard, and asks before overwriting, then calls SaveProgram.
 */
using System;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    private enum ExpressionField : byte { Value, Condition, Argument }

    private interface IConditionDraft
    {
        ProgramSensorKind Sensor { get; set; }
        int ComparisonIndex { get; set; }
        double Threshold { get; set; }
        bool ConditionDirty { get; set; }
    }

    private sealed partial class VariableEditorModal
    {
        /// <summary>
        /// Rebuilds the initial-value input for the type picked in the selectors. Kind index 1
        /// means Boolean; any other index means Number, in the unit at the unit selector's index.
        /// </summary>
        internal void Configure(long selected = 0)
        {
            ProgramType configured = kind.Selected == 1 ? ProgramType.Boolean : ProgramType.Number((ProgramUnit)unit.Selected);
            ConfigureProgramNumberInput(initial, configured, initial.Value, true);
            // Three label cases: Boolean shows the 0/1 hint, a number type with a fixed range
            // shows 0–1, and any other number names its unit. Only the range's existence is
            // checked.
            initialLabel.Text = configured.Kind == ProgramValueKind.Boolean ? Loc.T("INITIAL · 0 FALSE / 1 TRUE") : ProgramTypeConstraints.TryGetNumberRange(configured, out _) ? Loc.T("INITIAL (0–1)") : Loc.F("INITIAL ({0})", ProgramUnitLabel(configured.Unit));
            initial.Suffix = configured.Kind == ProgramValueKind.Number ? ProgramUnitSuffix(configured.Unit) : "";
            // The unit selector and its label only apply to numbers, so both hide for Boolean.
            unit.Visible = unitLabel.Visible = configured.Kind == ProgramValueKind.Number;
        }

        /// <summary>
        /// Passing convert makes Save commit even when nothing else changed, and makes Apply go
        /// through ConvertVariable.
        /// </summary>
        internal void Convert() => Save(true);

        internal void Delete()
        {
            // Deleting is refused while any block or condition still refers to the name. The count
            // also picks the singular or plural message.
            int uses = owner.CountVariableUsagePlaces(variable.Name);
            if(uses > 0)
            {
                owner.ShowError(Loc.P(uses, "“{1}” is used in {0} place. Retarget or delete those blocks and conditions first.", "“{1}” is used in {0} places. Retarget or delete those blocks and conditions first.", variable.Name));
                return;
            }
            // The delegate is cached in removeAction on first use. On a false result the modal
            // stays open and nothing rebuilds.
            if(!owner.TryCommitDraftEdit(removeAction ??= RemoveVariable, true, null))
                return;
            modal.Close();
            owner.RebuildAll();
        }

        /// <summary>
        /// Removes by the index the editor was opened for, so the list must not have shifted since
        /// then.
        /// </summary>
        internal void RemoveVariable() => owner._variables.RemoveAt(index);

        internal void Save(bool convert = false)
        {
            VariableSaveRequest request = new VariableSaveRequest();
            request.editor = this;
            request.convert = convert;
            request.type = kind.Selected == 1 ? ProgramType.Boolean : ProgramType.Number((ProgramUnit)unit.Selected);
            request.newName = name.Text.Trim();
            // Checks run in order: identifier syntax, then a clash with another global (its own
            // index skipped, ordinal compare), then a clash with any operation's local. Each
            // failure shows an error and leaves the modal open.
            if(!FlightProgram.IsIdentifier(request.newName))
            {
                owner.ShowError(Loc.T("Variable names may use letters, numbers, spaces, '.', ':', '_' or '-'."));
                return;
            }
            for(int varIndex = 0; varIndex < owner._variables.Count; varIndex++)
                if(varIndex != index && string.Equals(owner._variables[varIndex].Name, request.newName, StringComparison.Ordinal))
                {
                    owner.ShowError(Loc.F("A variable named “{0}” already exists.", request.newName));
                    return;
                }
            if(owner._operations.Exists(request.HasLocalNamed))
            {
                owner.ShowError(Loc.F("An operation has a local variable named “{0}”. Pick another name.", request.newName));
                return;
            }
            request.renamed = !string.Equals(variable.Name, request.newName, StringComparison.Ordinal);
            // An existing variable with the same name and type, and no convert or initial-value
            // replacement, just closes the modal without committing.
            if(!adding && !request.convert && !request.renamed && !replaceInitial && request.type == variable.Type)
            {
                modal.Close();
                return;
            }
            request.retyped = !adding && request.type != variable.Type;
            // The old initial value is kept only if it isn't being replaced and the type is
            // unchanged. Otherwise a Boolean is true from 0.5 up (0.5 gives true, 0.49 gives
            // false), and a number is converted from display units. Each new expression takes a
            // fresh id.
            request.initialValue = !replaceInitial && request.type == variable.Type ? variable.InitialValue : request.type.Kind == ProgramValueKind.Boolean ? ProgramExpression.Flag(owner.NextId("expression"), initial.Value >= .5) : ProgramExpression.Constant(owner.NextId("expression"), FromDisplayValue(initial.Value, request.type.Unit), request.type.Unit);
            // A retype of a variable still in use needs confirmation. Commit is passed as the
            // callback so it runs only if the player agrees.
            int typeChangeUses = request.retyped ? owner.CountVariableUsagePlaces(variable.Name) : 0;
            if(typeChangeUses > 0)
            {
                owner.ConfirmTypeChange(variable.Name, typeChangeUses, request.Commit);
                return;
            }
            request.Commit();
        }

        internal void SaveEdit() => Save(false);
    }

    /// <summary>
    /// Keeps the checked values from one Save so the commit can run later, after a confirmation.
    /// Its methods are also passed around as delegates.
    /// </summary>
    private sealed class VariableSaveRequest
    {
        public string newName;
        public ProgramType type;
        public ProgramExpression initialValue;
        public bool convert;
        public bool retyped;
        public bool renamed;
        public VariableEditorModal editor;

        internal bool HasLocalNamed(DraftOperation op) => op.Locals.Exists(IsNewName);

        /// <summary>
        /// Plain == on strings, so local names match ordinally, like the global check.
        /// </summary>
        internal bool IsNewName(ProgramVariable local) => local.Name == newName;

        internal void Commit()
        {
            // Same gate as Delete: a refused commit leaves the modal open and skips the rebuild.
            if(!editor.owner.TryCommitDraftEdit(Apply, true, null))
                return;
            editor.modal.Close();
            editor.owner.RebuildAll();
        }

        /// <summary>
        /// A convert retargets parameter references rather than variable references. In a plain
        /// edit, references are renamed from the old name (still on editor.variable) before the
        /// retype, so the retype finds them under the new name.
        /// </summary>
        internal void Apply()
        {
            ProgramVariable updated = new ProgramVariable(newName, type, initialValue);
            if(editor.adding)
            {
                editor.owner._variables.Add(updated);
                return;
            }
            if(convert)
            {
                editor.owner.ConvertVariable(editor.index, updated);
                if(retyped)
                    editor.owner.RetypeParameterReferences(newName, type);
                return;
            }
            editor.owner._variables[editor.index] = updated;
            if(renamed)
                editor.owner.RenameVariableReferences(editor.variable.Name, newName);
            if(retyped)
                editor.owner.RetypeVariableReferences(newName, type);
        }
    }

    /// <summary>
    /// Shared by one open picker's entries: the scene, the slot new blocks go into, and the modal
    /// to close afterwards.
    /// </summary>
    private sealed class BlockPicker
    {
        public MissionStudioSceneController scene;
        public InsertionSlot slot;
        public UiModal modal;
    }

    private sealed class BlockPickerEntry
    {
        public bool suppressNextPress;
        public LibraryEntry captured;
        public BlockPicker picker;

        internal void Pick()
        {
            // A press right after SuppressNextPress is swallowed once and clears the flag. Later
            // presses insert the entry's block and close the picker.
            if(suppressNextPress)
            {
                suppressNextPress = false;
                return;
            }
            picker.scene.AddBlock(captured.Create(), picker.slot);
            picker.modal.Close();
        }

        internal void SuppressNextPress()
        {
            suppressNextPress = true;
        }
    }

    private sealed class DetachedInspectorRelease
    {
        public VBoxContainer host;
        public BlockPicker picker;

        internal void Release()
        {
            // The reference check makes a release from an older inspector leave a newer detached
            // inspector and its undo/redo in place.
            if((object)picker.scene._detachedInspector != host)
                return;
            picker.scene._detachedInspector = null;
            picker.scene._detachedUndo = null;
            picker.scene._detachedRedo = null;
        }
    }

    private sealed class ProgramSaveRequest
    {
        public BlueprintStore store;
        public FlightProgram program;
        public MissionStudioSceneController scene;

        /// <summary>
        /// Checks against the stored rocket named after the current blueprint. If loading that copy
        /// throws, existing stays null and the guard sees no copy.
        /// </summary>
        internal void Run()
        {
            ProgramOverwriteCheck check = new ProgramOverwriteCheck();
            check.request = this;
            check.name = scene._blueprint.Name;
            GridBlueprint existing = null;
            if(store.Exists(check.name))
            {
                try
                {
                    existing = store.Load(check.name);
                }
                catch
                {
                    // An unreadable saved copy is treated as absent.
                }
            }
            SavedRocketReplaceGuard.BeforeReplacing(scene._host, existing, check.name, scene.ModCheckSummary, scene.ShowModCheck, scene.HideModCheck, check.Decide);
        }

        internal void Save()
        {
            scene.SaveProgram(store, program);
        }
    }

    private sealed class ProgramOverwriteCheck
    {
        public string name;
        public ProgramSaveRequest request;

        internal void Decide(bool agreed)
        {
            // Saves straight away when the guard agreed or no stored copy exists. Otherwise it
            // asks, and request.Save runs only if overwriting is confirmed.
            if(agreed || !request.store.Exists(name))
            {
                request.scene.SaveProgram(request.store, request.program);
                return;
            }
            UiModal.Confirm(request.scene._host, Loc.T("OVERWRITE ROCKET?"), Loc.F("Replace the saved copy of “{0}”?", name), Loc.T("OVERWRITE"), request.Save, false);
        }
    }
}
