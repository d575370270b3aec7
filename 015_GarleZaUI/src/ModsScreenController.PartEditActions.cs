/*
 * These are the part editor's exit, save and fingerprint actions, plus small handler objects that
 * tie editor widgets to the edited part state. Each handler holds the value it was made for, such
 * as a field, a look index, a file name or a variant row. It also holds an owner link back to its
 * scope, so chains like owner.owner walk up to the PartEditorScope and then to the screen
 * controller. Handlers change state first and only then call RebuildMoreArt, Draw or
 * RefreshPreview, so the redrawn widgets read the new values. The engine lab gets its data through
 * static EngineLabHandoff fields that are filled just before the scene change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private sealed partial class PartEditorScope
    {
        /// <summary>Writes or deletes the part's own sprite after a save.</summary>
        internal void ApplySpriteChanges(PartEditorState form, string id)
        {
            PartEditorModel.AdoptSavedAnchors(form);
            // The delete runs before the write, so when a form is both cleared and given a new
            // picture, the new sprite is the one left on disk.
            if (form.SpriteCleared)
                owner._drafts.DeletePartSprite(draftId, id);
            if (form.PendingSprite != null)
                owner._drafts.WritePartSprite(draftId, id, form.PendingSprite);
        }

        /// <summary>Saves the part and opens it in the engine lab scene.</summary>
        internal void OpenEngineLab(bool rcs)
        {
            // ValidateForSave returns null for an invalid form, and then nothing is saved and the
            // lab is not opened.
            PartDef def = ValidateForSave();
            if (def == null)
                return;
            // The definition returned by SaveBuilt replaces the validated one, so the handoff
            // below describes what was actually saved.
            def = SaveBuilt(def);
            // When a version is being edited, its edits are applied and the lab previews the
            // version's EditorTemplate, so FocusEngineId below is that template's id.
            if (variantRow != null)
            {
                PartEditorModel.EditVariant(def, variantRow);
                def = variantRow.EditorTemplate;
            }
            EngineLabHandoff.EditRcs = rcs;
            EngineLabHandoff.FocusEngineId = def.Id;
            // EditorChoice is set only when a version is being edited; for the base part it stays
            // null.
            EngineLabHandoff.EditorChoice = variantRow != null ? PartChoice.From(def) : null;
            EngineLabHandoff.ReturnDraftId = draftId;
            // ResultStyle is reset on every hand-off so a result from an earlier lab visit does
            // not carry over.
            EngineLabHandoff.ResultStyle = null;
            EngineLabHandoff.PreviewDef = def;
            EngineLabHandoff.PreviewLayeredArt = owner.LayeredPreviewArt(draftId, def);
            EngineLabHandoff.PreviewPieceTextures = owner.PieceTexturesFor(draftId, def);
            // The sprite bytes come from the first source that applies: none if the sprite was
            // cleared, then the unsaved pending bytes, then the saved sprite read from disk, but
            // only when one exists and the part already has a non-empty id.
            EngineLabHandoff.PreviewSpriteBytes = state.SpriteCleared
                ? null
                : state.PendingSprite ?? (state.HasSavedSprite && existingPartId.Length > 0
                    ? owner._drafts.ReadPartSprite(draftId, existingPartId)
                    : null);
            // When the sprite was cleared the texture stays null; otherwise the sprite cache is
            // tried first and the part's TextureRef is the fallback.
            Texture2D texture = null;
            if (!state.SpriteCleared)
                texture = PartSpriteCache.TextureFor(PreviewSpriteId)
                    ?? (def.TextureRef is { } textureRef ? owner.ResolvePreviewPieceTexture(draftId, textureRef) : null);
            EngineLabHandoff.PreviewTexture = texture;
            // The editor reference is dropped and its preview art cleaned up before the scene
            // changes.
            owner._partEditor = null;
            preview.Hide();
            owner.CleanupPartEditorPreviewArt();
            owner._host.GetTree().ChangeSceneToFile("res://scenes/engine_lab.tscn");
        }

        /// <summary>A text that changes whenever anything saved with the whole part family changes.</summary>
        internal string FamilyFingerprint()
        {
            // The whole family is rebuilt with its template, and the two out values are discarded,
            // so only the built definition and the family form feed the fingerprint.
            var text = new StringBuilder(PartFingerprint(
                PartEditorModel.Build(ResolvePartId(), familyState, familyTemplate, out _, out _, null), familyState));
            text.Append('|').Append(familyState.Name);
            foreach (PartEditorState form in new[] { familyState }
                .Concat(familyState.Variants.Select(row => row.EditorState).OfType<PartEditorState>()))
            {
                // Only forms with a pending or cleared sprite add text, and a pending picture
                // counts only by its length; for example, 2048 new bytes add "|2048False", while a
                // clear with no new picture adds "|-1True".
                if (form.PendingSprite != null || form.SpriteCleared)
                    text.Append('|').Append(form.PendingSprite?.Length ?? -1).Append(form.SpriteCleared);
            }
            foreach (PartVariantRow row in familyState.Variants)
            {
                // Each version row adds its key, name, size and override JSON, so a rename,
                // resize, override edit, reorder, add or removal changes the text.
                text.Append('|').Append(row.Key).Append('/').Append(row.Name).Append('/').Append(row.Width)
                    .Append('/').Append(row.Height).Append('/').Append(row.OverridesJson);
            }
            return text.ToString();
        }

        /// <summary>A text that changes whenever the edited version changes; empty for the base part.</summary>
        internal string ScopeFingerprint()
        {
            // Only a version scope has its own fingerprint; it is built from the version's state
            // and template.
            if (variantRow != null)
                return PartFingerprint(PartEditorModel.Build(CurrentPartId(), state, template, out _, out _, null), state);
            return "";
        }

        /// <summary>
        /// Changes count as unsaved when either fingerprint differs from the clean value recorded
        /// for the session or for the scope.
        /// </summary>
        internal bool HasUnsavedChanges() =>
            FamilyFingerprint() != editorSession.CleanFingerprint || ScopeFingerprint() != cleanScope;

        /// <summary>Closes the part editor without saving and returns to the draft.</summary>
        internal void Leave()
        {
            // Nothing is saved here; the teardown matches SaveAndReturn and OpenEngineLab apart
            // from the scene that is shown next.
            owner._partEditor = null;
            preview.Hide();
            owner.CleanupPartEditorPreviewArt();
            owner.ReturnToDraft(draftId);
        }

        /// <summary>Leaves at once when nothing changed, otherwise asks before discarding.</summary>
        internal void ConfirmLeave()
        {
            if (!HasUnsavedChanges())
            {
                Leave();
                return;
            }
            // Leave is passed as the confirm action, so the editor closes only if the user picks
            // DISCARD.
            UiModal.Confirm(owner._host, Loc.T("DISCARD CHANGES?"),
                Loc.T("This part has changes that are not saved. Leaving now loses them."),
                Loc.T("DISCARD"), Leave, true);
        }

        /// <summary>Saves the part, closes the editor and shows its draft again.</summary>
        internal void SaveAndReturn()
        {
            PartDef def = ValidateForSave();
            if (def == null)
                return;
            // SaveAndReturn ignores the definition returned by SaveBuilt, because after this it
            // only closes the editor.
            SaveBuilt(def);
            owner._partEditor = null;
            preview.Hide();
            owner.CleanupPartEditorPreviewArt();
            overlay.QueueFree();
            // _modal is cleared only while it still points at this overlay, so a different modal
            // opened in the meantime stays registered.
            if (owner._modal == overlay)
                owner._modal = null;
            // Refresh runs before FindDraft so the lookup sees the saved draft; if the draft is
            // not found, no editor is shown.
            owner.Refresh();
            InstalledMod draft = owner.FindDraft(draftId);
            if (draft != null)
                owner.ShowDraftEditor(draft);
        }

        /// <summary>Restores the editor's scroll position once the rebuilt layout has settled.</summary>
        internal async void RestoreEditorScroll()
        {
            SceneTree tree = owner._host.GetTree();
            // The method waits two process frames, and the overlay may be freed in that time, so
            // its validity is checked before the scroll position is set.
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            if (GodotObject.IsInstanceValid(overlay))
            {
                ScrollContainer scroll = FindScrollIn(overlay);
                if (scroll != null)
                    scroll.ScrollVertical = familyState.EditorScroll;
            }
        }
    }

    /// <summary>
    /// Binds one numeric LineEdit to state.Values under the field key; typing stores raw text, and
    /// parsing and checking wait for Commit.
    /// </summary>
    private sealed class NumberFieldEdit
    {
        public PartEditorFields.Field f;
        public LineEdit input;
        public Label errLabel;
        public PartEditorScope owner;

        internal void OnTextChanged(string text)
        {
            // Every keystroke stores the raw text, hides any old error and redraws the preview, so
            // the preview can show text that is not valid yet.
            owner.state.Values[f.Key] = text;
            owner.HideError(f.Key);
            owner.RefreshPreview();
        }

        /// <summary>Commits the typed number; a new width or height stretches art that follows the size.</summary>
        internal void Commit()
        {
            // The previously committed width or height is parsed as the "before" size; a missing,
            // unparseable or non-positive value gives 0, and 0 turns stretching off.
            bool resizes = f.Key == "width" || f.Key == "height";
            double before = resizes && owner.state.CommittedText.TryGetValue(f.Key, out string committed)
                && NumberInput.TryParse(committed, out double parsed) && parsed > 0 ? parsed : 0;
            PartEditorModel.NumberCommit result = PartEditorModel.CommitNumber(owner.state, f, input.Text);
            // Art is stretched only when the commit was accepted, both sizes are positive and
            // different, and the art follows the size; for example, a width of 2 changed to 3
            // calls StretchContent(state, 1.5, 1).
            if (result.Message == null && before > 0 && NumberInput.TryParse(result.Text, out double after)
                && after > 0 && after != before && PartEditorModel.ArtStretches(owner.state, owner.template))
            {
                PartEditorModel.StretchContent(owner.state,
                    f.Key == "width" ? after / before : 1,
                    f.Key == "height" ? after / before : 1);
                // The new value is stored before afterStretch runs, so that callback already sees
                // the new size.
                owner.state.Values[f.Key] = result.Text;
                owner.afterStretch();
            }
            if (result.Message == null)
            {
                // When an accepted value was normalised, the input shows the new text with the
                // caret at its end, and the state and preview follow.
                if (result.Text != input.Text)
                {
                    input.Text = result.Text;
                    input.CaretColumn = result.Text.Length;
                    owner.state.Values[f.Key] = result.Text;
                    owner.RefreshPreview();
                }
                return;
            }
            // When the commit is rejected, the input, the state and the preview take result.Text,
            // and the error label shows the message.
            input.Text = result.Text;
            owner.state.Values[f.Key] = result.Text;
            errLabel.Text = result.Message;
            errLabel.Visible = true;
            owner.RefreshPreview();
        }

        /// <summary>
        /// Submitting the field takes the same path as any other commit; the submitted text is
        /// ignored and input.Text is read instead.
        /// </summary>
        internal void OnSubmitted(string text) => Commit();
    }

    private sealed class ChoiceEdit
    {
        public string selected;
        public Action<string> set;
        public List<(string, string)> choices;
        public MoreArtScope owner;

        internal bool IsSelected((string, string) choice) => choice.Item1 == selected;

        internal bool IsSelectedEntry((string, string) choice) => choice.Item1 == selected;

        /// <summary>
        /// Entry 0 of the list means no choice and stores null; any other entry is shifted by one,
        /// so index 3 picks choices[2].Item1.
        /// </summary>
        internal void OnItemSelected(long index)
        {
            set(index == 0 ? null : choices[(int)index - 1].Item1);
            owner.owner.RefreshPreview();
        }
    }

    /// <summary>
    /// Edits the look stored at a fixed position in state.Styles; every change replaces the whole
    /// style object in that slot.
    /// </summary>
    private sealed class LookEdit
    {
        public PartTextureStyleRef look;
        public int index;
        public MoreArtScope owner;

        internal void ChoosePicture()
        {
            PicturePicker.Open(owner.owner.overlay, owner.owner.owner.BuildMovingPartsAssets(owner.owner.draftId),
                ApplyPicture, owner.owner.ShowLookError, Loc.T("Choose this look's picture"), null);
        }

        internal void ApplyPicture(string reference)
        {
            // The new style keeps only Id, Name and Texture, so any paint base or lit-window layer
            // is dropped, and the notice appears only when one of them existed.
            if (look.TextureWhite != null || look.TextureLit != null)
                owner.owner.SetStatus(Loc.T("This look's own paint base and lit windows were made for its old picture, so they were removed."), false);
            // The name is read from the list entry, not from the captured look, so a rename made
            // after this handler was created is kept.
            owner.owner.state.Styles[index] = new PartTextureStyleRef
            {
                Id = look.Id,
                Name = owner.owner.state.Styles[index].Name,
                Texture = reference
            };
            owner.owner.RebuildMoreArt();
        }

        internal void Remove()
        {
            // The start base style is cleared when it points at the removed look, and RemoveAt
            // shifts later looks down, which is why the More Art section is rebuilt.
            if (owner.owner.state.StartBaseStyleId == look.Id)
                owner.owner.state.StartBaseStyleId = null;
            owner.owner.state.Styles.RemoveAt(index);
            owner.owner.RebuildMoreArt();
        }

        internal void Rename(string name)
        {
            // Rename copies every field into a new style and does not rebuild the section, so the
            // text field being typed in stays in place.
            PartTextureStyleRef current = owner.owner.state.Styles[index];
            owner.owner.state.Styles[index] = new PartTextureStyleRef
            {
                Id = current.Id,
                Name = name,
                Texture = current.Texture,
                TextureWhite = current.TextureWhite,
                TextureLit = current.TextureLit
            };
        }
    }

    /// <summary>
    /// Sets or clears one layer of a look, chosen by lookKey, through WithLookLayer; a null
    /// reference clears that layer.
    /// </summary>
    private sealed class LookLayerEdit
    {
        public string lookKey;
        public string lookLabel;
        public LookEdit style;

        internal void ChoosePicture()
        {
            PicturePicker.Open(style.owner.owner.overlay, style.owner.owner.owner.BuildMovingPartsAssets(style.owner.owner.draftId),
                ApplyPicture, style.owner.owner.ShowLookPartError, Loc.F("Choose {0}", lookLabel.ToLowerInvariant()), null);
        }

        internal void ApplyPicture(string reference)
        {
            style.owner.owner.state.Styles[style.index] = WithLookLayer(style.owner.owner.state.Styles[style.index], lookKey, reference);
            style.owner.owner.RebuildMoreArt();
        }

        internal void Clear()
        {
            style.owner.owner.state.Styles[style.index] = WithLookLayer(style.owner.owner.state.Styles[style.index], lookKey, null);
            style.owner.owner.RebuildMoreArt();
        }
    }

    private sealed class UnusedImageDelete
    {
        public string file;
        public PartEditorScope owner;

        internal void Delete()
        {
            // The pending delete is cleared before the attempt, so it is used up even if the
            // delete fails.
            owner.editorSession.PendingImageDelete = null;
            try
            {
                // The current part JSON goes with the delete request, and the cached preview
                // texture, keyed as draft id plus "/" plus file, is dropped after it.
                owner.owner._drafts.DeleteImage(owner.draftId, file, owner.BuildFilePartJson());
                owner.owner._previewImageTextures.Remove(owner.draftId + "/" + file);
                owner.SetStatus(Loc.F("Deleted unused image {0}.", file), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only the three listed exception types become an error status; the editor is
                // redrawn either way.
                owner.SetStatus(ex.Message, true);
            }
            owner.Draw();
            owner.RefreshPreview();
        }
    }

    private sealed class ShinedImageReplace
    {
        public string original;
        public string reference;
        public PartEditorScope owner;

        internal void Apply(byte[] png, ShineSettings settings)
        {
            string name = owner.owner.ShinedImageName(owner.draftId, original);
            // WriteImage returns the reference that is actually stored, and that value, not the
            // requested name, replaces the old picture reference.
            string stored = owner.owner._drafts.WriteImage(owner.draftId, name, png);
            owner.owner._previewImageTextures.Remove(owner.draftId + "/" + ModStore.ImageLibraryFileName(name));
            owner.ReplacePictureReference(reference, stored);
            owner.Draw();
            owner.RefreshPreview();
        }
    }

    private sealed class UploadsScope
    {
        public HashSet<string> usedRefs;
        public List<string> uploads;
        public PartEditorScope owner;

        /// <summary>
        /// Used references carry an "images/" prefix while upload names do not, so the prefix is
        /// added before the lookup.
        /// </summary>
        internal bool IsUnused(string file) => !usedRefs.Contains("images/" + file);
    }

    private sealed class UploadEntry
    {
        public string capturedId;
        public UploadsScope scope;

        /// <summary>
        /// Both actions act on the moving piece id captured when the row was built, not on the
        /// row's current position.
        /// </summary>
        internal void OnFirstAction() => scope.owner.DuplicateMovingPiece(capturedId);

        internal void OnSecondAction() => scope.owner.RemoveMovingPiece(capturedId);
    }

    private sealed class OverridesJsonEdit
    {
        public TextEdit json;
        public Label error;
        public UiModal dialog;
        public PartEditorScope owner;

        /// <summary>Validates the typed properties against a full rebuild of the part before keeping them.</summary>
        internal void Apply()
        {
            try
            {
                // Anything other than a JSON object is refused; a parse error falls to the
                // JsonException handler below.
                if (JsonNode.Parse(json.Text) is not JsonObject overrides)
                {
                    error.Text = Loc.T("Enter a JSON object.");
                    return;
                }
                // Identity, size-list, version and schema keys are always refused, and width or
                // height are refused only for a row whose Key is null.
                if (new[] { "id", "name", "sizes", "variants", "schemaVersion" }.Any(overrides.ContainsKey)
                    || owner.variantRow.Key == null && (overrides.ContainsKey("width") || overrides.ContainsKey("height")))
                {
                    error.Text = Loc.T("Edit the name and size on the form; only part properties belong here.");
                    return;
                }
                string previous = owner.variantRow.OverridesJson;
                // The override is stored for a trial, the whole family is rebuilt and
                // round-tripped through the codec, and on any error the previous text is put back.
                owner.variantRow.OverridesJson = overrides.ToJsonString();
                PartDef def = PartEditorModel.Build(owner.ResolvePartId(), owner.familyState, owner.familyTemplate, out _, out _, null);
                var errors = new CodecErrors();
                if (PartDefCodec.TryFromJson(PartDefCodec.ToJson(def), "part", errors) == null || errors.IsNotEmpty)
                {
                    owner.variantRow.OverridesJson = previous;
                    error.Text = errors.ToString();
                    return;
                }
                // A row with no previous override is compared against an empty object.
                JsonObject old = previous == null ? new JsonObject() : (JsonObject)JsonNode.Parse(previous);
                // When the texture key was added, removed or changed, the pending sprite and shine
                // state are reset so an old picked picture does not hide the new texture.
                if (old.ContainsKey("texture") != overrides.ContainsKey("texture")
                    || !JsonNode.DeepEquals(old["texture"], overrides["texture"]))
                {
                    owner.state.PendingSprite = null;
                    owner.state.SpriteCleared = false;
                    owner.state.ShineOriginal = null;
                    owner.state.Shine = null;
                }
                // The cached template is dropped and the editor is rebuilt from the family state,
                // so the override shows at once.
                owner.variantRow.EditorTemplate = null;
                dialog.Close();
                owner.owner.ShowPartEditor(owner.draftId, owner.existingJson, owner.index, owner.familyState,
                    null, owner.stockOverride, owner.copyFrom, null);
            }
            catch (JsonException ex)
            {
                error.Text = ex.Message;
            }
        }
    }

    private sealed class UploadPictureReplace
    {
        public string capturedRef;
        public UploadEntry entry;

        internal void Pick()
        {
            entry.scope.owner.owner.PickDraftSpriteWithName(Store);
        }

        internal void Store(string name, byte[] bytes)
        {
            PartEditorScope owner = entry.scope.owner;
            // Same path as a shine replace: the stored reference replaces the captured one, and
            // the cache entry under the library file name is removed.
            string stored = owner.owner._drafts.WriteImage(owner.draftId, name, bytes);
            owner.owner._previewImageTextures.Remove(owner.draftId + "/" + ModStore.ImageLibraryFileName(name));
            owner.ReplacePictureReference(capturedRef, stored);
            owner.Draw();
            owner.RefreshPreview();
        }
    }

    private sealed class ShineEntry
    {
        public string shineRef;
        public UploadEntry entry;

        /// <summary>
        /// The shine dialog opens for the picture reference captured with this entry.
        /// </summary>
        internal void Open() => entry.scope.owner.ShineExistingMovablePicture(shineRef);
    }

    private sealed class UploadsShelf
    {
        public bool filled;
        public VBoxContainer shelf;
        public UploadsScope scope;

        /// <summary>Fills the shelf once with the mod's uploaded pictures; usage is checked off the main thread.</summary>
        internal async void Fill()
        {
            // filled is set before any await, so a second open during the check does not fill the
            // shelf twice.
            if (filled)
                return;
            filled = true;
            shelf.AddChild(UiKit.BodyLabel(
                Loc.T("Pictures uploaded to this mod that the pictures above do not use. ADD puts one on the part."),
                11, AppTheme.TextSecondary));
            Label checking = UiKit.SansLabel(Loc.T("Checking which pictures are in use"), 12, AppTheme.TextSecondary);
            shelf.AddChild(checking);
            // The draft is turned into text on the calling thread, and the worker parses its own
            // copy for the usage check.
            string draftText = scope.owner.BuildFilePartJson().ToJsonString();
            ModStore store = scope.owner.owner._drafts;
            ModImageUsage imageUsage;
            try
            {
                imageUsage = await Task.Run(() => store.ReadImageUsage(scope.owner.draftId, JsonNode.Parse(draftText)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // I/O, access and JSON errors give an "unavailable" usage result instead of an
                // exception.
                imageUsage = ModImageUsage.Unavailable();
            }
            // The shelf may have been freed while the check ran; if so, the method stops without
            // touching it.
            if (!GodotObject.IsInstanceValid(shelf) || shelf.IsQueuedForDeletion())
                return;
            shelf.RemoveChild(checking);
            checking.QueueFree();
            if (imageUsage.InspectionError != null)
                shelf.AddChild(UiKit.BodyLabel(imageUsage.InspectionError, 13));

            Control UploadRow(int index)
            {
                string file = scope.uploads[index];
                // A row with a block reason gets it as a tooltip and no delete button; the label
                // says "in use" unless the inspection failed.
                string blockReason = imageUsage.DeletionBlockReason(file);
                var (row, _, actions) = scope.owner.PickerRow("images/" + file, file + (blockReason == null
                    ? Loc.T("  · not used anywhere")
                    : imageUsage.InspectionError == null
                        ? Loc.T("  · in use in this mod")
                        : Loc.T("  · usage unavailable")), true);
                if (blockReason != null)
                {
                    row.TooltipText = blockReason;
                    return row;
                }
                scope.owner.owner.AddIconButton(actions, LucideIcons.Trash, Loc.T("Delete this picture from the mod"),
                    AppTheme.Red, () => scope.owner.PendingImageDelete(file), false, UseCompactEditorLayout ? 40 : 30, 13);
                return row;
            }

            // Rows are added progressively, and IsShelfAlive lets the adding stop once the shelf
            // is gone.
            scope.owner.owner.AddRowsProgressively(shelf, scope.uploads.Count, UploadRow, IsShelfAlive, null, 6);
        }

        internal bool IsShelfAlive() => GodotObject.IsInstanceValid(shelf) && !shelf.IsQueuedForDeletion();

        internal void OnToggled(bool open)
        {
            // The open state is kept in the family state, and opening the shelf starts the fill,
            // which runs only once.
            scope.owner.familyState.UploadsOpen = open;
            if (open)
                Fill();
        }
    }

    private sealed class PartShineApply
    {
        public byte[] source;
        public PartEditorScope owner;

        internal void Apply(byte[] png, ShineSettings used)
        {
            // The picture before the shine and the settings used are kept next to the shined
            // result that becomes the pending sprite.
            owner.state.ShineOriginal = source;
            owner.state.Shine = used;
            owner.state.PendingSprite = png;
            if (owner.state.HasLayeredArt)
            {
                // Layered art is dropped because the shined result is one flat picture, and a
                // notice explains this to the user.
                owner.state.LayeredArt = null;
                owner.SetStatus(Loc.T("SHINE made one flat picture, so it replaces the part's layered art (the moving bell or tread). Add moving pictures with ANIMATE."), false);
            }
            // The clear flag and inherited art id are reset, so the new pending picture is the one
            // that is saved and previewed.
            owner.state.SpriteCleared = false;
            owner.state.InheritedArtId = null;
            owner.spriteLabel.Text = Loc.T("(selected)");
            owner.UpdateNoPictureHint();
            owner.owner.RefreshPreviewSpriteRegistration(owner.draftId, owner.existingPartId, owner.state);
            owner.RefreshPreview();
        }
    }

    private sealed class VariantRowActions
    {
        public PartVariantRow row;
        public PartEditorScope owner;

        /// <summary>
        /// The row's current index is looked up at click time, so removals and reorders made since
        /// the row was built are handled.
        /// </summary>
        internal void Select() => owner.SelectVariant(owner.familyState.Variants.IndexOf(row));

        internal void ConfirmRemove()
        {
            UiModal.Confirm(owner.owner._host, Loc.T("REMOVE VERSION"),
                Loc.F("Remove {0} and its custom properties from this part?", row.Label),
                Loc.T("REMOVE"), Remove, true);
        }

        internal void Remove()
        {
            // The current form must pass validation before a version can be removed; if it fails,
            // nothing changes.
            if (owner.ValidateForSave() == null)
                return;
            owner.familyState.Variants.Remove(row);
            if (owner.familyState.Variants.Count == 0)
                owner.familyState.EditorScroll = 0;
            // The selection is recomputed from the version being edited; editing the base part, or
            // removing the edited version, gives -1.
            owner.familyState.SelectedVariant = owner.variantRow == null ? -1 : owner.familyState.Variants.IndexOf(owner.variantRow);
            // The editor is rebuilt from the updated family state so the version list and the
            // selection match.
            owner.owner.ShowPartEditor(owner.draftId, owner.existingJson, owner.index, owner.familyState,
                null, owner.stockOverride, owner.copyFrom, null);
        }
    }

    private sealed partial class AddVariantScope
    {
        public bool configuration;
        public PartVariantRow row;
        public PartEditorScope owner;
    }
}
