/*
 * Helper classes nested in ModsScreenController that hold the state and event handlers for its
 * mod-authoring screens: a Sandbox save picker, the new-draft form, the whole-manifest JSON
 * editor, the draft editor, the authoring-bases chooser, the single-item JSON editor and the part
 * editor. Each keeps a reference to its owner controller and to the Godot controls built for it,
 * and its methods are hooked to control events. The save handlers read the controls, validate,
 * call the owner to write, then close their view and call owner.Refresh. The JSON editors then
 * look the draft up again by id with FindDraft and reopen the draft editor on what that returns.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private sealed partial class SandboxPickerScope
    {
        public ModsScreenController owner;
        /// <summary>
        /// Token for this picker instance; IsCurrentRequest compares it with the owner's current
        /// request number so work from an older picker can be recognised.
        /// </summary>
        public int request;
        public List<Savegame> saves;
        public UiModal modal;
        public SavegameStore store;
        public string selectedModId;
        public VBoxContainer rows;
        public LineEdit search;
        /// <summary>
        /// Each built row paired with its save name; BuildSaveRow fills it and ApplySearch walks it
        /// to toggle visibility.
        /// </summary>
        public List<(Control, string)> built;
        public Label noMatch;
        /// <summary>
        /// Stays false until FinishBuilding runs, so ApplySearch does nothing while rows are still
        /// being added.
        /// </summary>
        public bool allBuilt;

        /// <summary>A blank search matches every save; otherwise the name holds the search text.</summary>
        internal bool MatchesSearch(string saveName)
        {
            // A missing search box counts as a blank search. Surrounding spaces are trimmed, so "
            // moon " matches a save named "Moon Base" without regard to case.
            string wanted = search?.Text.Trim() ?? "";
            return wanted.Length == 0 || saveName.Contains(wanted, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the rows the search matches. Typing is ignored until every row is built; the
        /// no-match label shows only for a non-blank search that hides every row.
        /// </summary>
        internal void ApplySearch()
        {
            if (!allBuilt) return;
            foreach (var (row, name) in built)
                row.Visible = MatchesSearch(name);
            if (noMatch != null)
                noMatch.Visible = (search?.Text.Trim().Length ?? 0) > 0 && built.All(b => !b.Item1.Visible);
        }

        internal Control BuildSaveRow(int index)
        {
            // Builds the row for saves[index], appends it to built and returns it for the caller
            // to add.
            Savegame save = saves[index];
            // Zero required mods gets its own text; other counts go through the plural lookup with
            // the count substituted.
            string modCount = save.RequiredMods.Count == 0
                ? GarleZa.Loc.T("No mods")
                : GarleZa.Loc.P(save.RequiredMods.Count, "{0} mod", "{0} mods");
            PanelContainer row = UiKit.DetailActionRow(LucideIcons.FolderOpen, save.Name,
                GarleZa.Loc.F("{0} · {1}", modCount,
                    save.IsPreFlight ? GarleZa.Loc.T("Not launched yet") : GarleZa.Loc.T("In progress")),
                () =>
                {
                    // The picker modal is closed before the world content picker opens. The
                    // selection is written for this save only, through the shared store.
                    modal.Close();
                    WorldContentPicker.Open(owner._host, save.RequiredMods, selection =>
                    {
                        WorldContent.SaveSelection(save, selection, store);
                        owner.ShowMessage(GarleZa.Loc.T("MODS UPDATED"),
                            GarleZa.Loc.F("Mods saved for {0}. Other worlds are unchanged.", save.Name));
                    }, selectedModId, save.Name);
                });
            // ApplySearch ignores typing until every row exists, so each row takes its first
            // visibility from the search text at the moment it is built.
            row.Visible = MatchesSearch(save.Name);
            built.Add((row, save.Name));
            return row;
        }

        internal void OnSearchChanged(string _)
        {
            ApplySearch();
        }

        internal bool IsCurrentRequest()
        {
            return request == owner._sandboxPickerRequest;
        }

        internal void FinishBuilding()
        {
            // Created only after all rows, so it sits last in the rows container.
            noMatch = UiKit.BodyLabel(GarleZa.Loc.T("No Sandbox saves match your search."), 13, AppTheme.TextPrimary);
            rows.AddChild(noMatch);
            // allBuilt must be set before ApplySearch, which returns early while it is false. That
            // call then applies any search typed during building.
            allBuilt = true;
            ApplySearch();
        }
    }

    private sealed class CreateDraftForm
    {
        public ModsScreenController owner;
        public VBoxContainer details;
        public LineEdit name;
        public Label error;
        public LineEdit author;
        public LineEdit description;

        internal void Cancel()
        {
            UiAudio.Instance?.PlayClack();
            owner.CloseCreateDraftView();
        }

        /// <summary>
        /// Appends a caption and then an empty input to details, in that order, and returns the
        /// input so the caller can read it later.
        /// </summary>
        internal LineEdit AddField(string label, string placeholder)
        {
            details.AddChild(UiKit.SansLabel(label, 11, AppTheme.TextSecondary));
            var input = new LineEdit { PlaceholderText = placeholder };
            details.AddChild(input);
            return input;
        }

        internal void Create()
        {
            string modName = name.Text.Trim();
            // Only the name is required. Author and description are trimmed and may be empty.
            if (modName.Length == 0)
            {
                error.Text = GarleZa.Loc.T("Mod name is required.");
                return;
            }
            owner.CreateDraftAndOpenEditor(modName, author.Text.Trim(), description.Text.Trim(), error, false);
        }
    }

    private sealed class ManifestJsonForm
    {
        public TextEdit editor;
        public Label error;
        public InstalledMod draft;
        public ModsScreenController owner;
        public UiModal overlay;

        internal void Save()
        {
            try
            {
                // JsonNode.Parse gives null for the literal null. Non-object JSON makes AsObject
                // throw, and the catch below shows that message instead.
                JsonObject? json = JsonNode.Parse(editor.Text)?.AsObject();
                if (json == null)
                {
                    error.Text = GarleZa.Loc.T("mod.json must be a JSON object.");
                    return;
                }
                var errors = new CodecErrors();
                ModManifest? manifest = ModManifest.TryFromJson(json, errors);
                // Rejects the text if decoding yields no manifest or reports any error. All errors
                // are joined with "; " into one message.
                if (manifest == null || errors.IsNotEmpty)
                {
                    error.Text = GarleZa.Loc.F("JSON error: {0}", string.Join("; ", errors.ToList()));
                    return;
                }
                // The id must match the draft being edited. Any other change goes through.
                if (manifest.Id != draft.Manifest.Id)
                {
                    error.Text = GarleZa.Loc.T("Draft id cannot be changed.");
                    return;
                }
                ApplyReport? report = owner.SaveManifest(manifest, GarleZa.Loc.F("Saved \"{0}\".", manifest.Name));
                overlay.QueueFree();
                // Clears the owner's modal reference only when it still points at this overlay, so
                // a newer modal is left alone.
                if (ReferenceEquals(owner._modal, overlay))
                    owner._modal = null;
                owner.Refresh();
                InstalledMod? refreshed = owner.FindDraft(manifest.Id);
                if (refreshed != null)
                    owner.ShowDraftEditor(refreshed);
                // A parse error reported by the apply step does not block the save. It only raises
                // a warning built from the owner's summary text.
                if (report != null && report.ParseErrors.Count > 0)
                    owner.ShowSaveApplyWarning(owner._summary.Text);
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
            }
        }
    }

    private sealed class DraftEditorForm
    {
        public ApplyContext applyContext;
        public ModsScreenController owner;
        public VBoxContainer content;
        public ModManifest manifest;
        public InstalledMod draft;
        public LineEdit loadOrder;
        public LineEdit version;
        public Label error;
        public LineEdit name;
        public LineEdit author;
        public LineEdit description;
        public VBoxContainer systemsSection;

        /// <summary>
        /// Prepares every installed mod together with the enabled id set held in applyContext.
        /// </summary>
        internal ModManager.PreparedApply PrepareApply()
        {
            return ModManager.PrepareAll(applyContext.Installed, applyContext.EnabledIds);
        }

        internal void Back()
        {
            UiAudio.Instance?.PlayClack();
            owner.CloseDraftEditorView();
            owner.Refresh();
        }

        /// <summary>
        /// Wraps a new expanding vertical box in a named card, appends the card to content and
        /// returns the box for the caller to fill.
        /// </summary>
        internal VBoxContainer AddSection(string nodeName)
        {
            PanelContainer card = UiKit.Card(18f, 16f);
            card.Name = nodeName;
            card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            card.AddChild(box);
            content.AddChild(card);
            return box;
        }

        internal void AddPart()
        {
            owner.ShowPartEditor(manifest.Id, null, null);
        }

        internal void AddStockPart()
        {
            owner.ShowStockPartPicker(manifest.Id, true);
        }

        internal Control PartRow(int index)
        {
            // The lambdas capture index and read the manifest field when clicked, so they act on
            // whatever manifest is current then. A part that is not a JSON object is passed as
            // null.
            return owner.DraftCatalogRow(manifest.Parts[index], "part",
                () => owner.ShowPartEditor(manifest.Id, manifest.Parts[index] as JsonObject, index),
                () => owner.ShowDraftItemJsonEditor(manifest.Id, "part", index, null),
                () => owner.RemoveDraftArrayItem(manifest.Id, "part", index),
                manifest,
                () => owner.CopyDraftPart(manifest.Id, manifest.Parts[index] as JsonObject));
        }

        internal void Preview()
        {
            owner.ShowPreviewContent(owner.FindDraft(manifest.Id) ?? draft);
        }

        internal void EditJson()
        {
            owner.ShowJsonEditor(owner.FindDraft(manifest.Id) ?? draft);
        }

        internal void Save()
        {
            // Text that does not parse as an invariant-culture integer keeps the current load
            // order. For example, " 5 " becomes 5, while "abc" keeps the existing value.
            int order = int.TryParse(loadOrder.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : manifest.LoadOrder;
            // A blank version field becomes "0.1.0".
            string newVersion = version.Text.Trim().Length == 0 ? "0.1.0" : version.Text.Trim();
            string? versionError = ModIdentity.ValidateVersion(newVersion);
            // A version that fails validation blocks the save only when it differs from the stored
            // version, so a manifest can be re-saved with its current version unchanged.
            if (versionError != null && newVersion != manifest.Version)
            {
                UiAudio.Instance?.PlayAlert();
                error.Text = GarleZa.Loc.F("Not saved: {0}", versionError);
                return;
            }
            // A blank name keeps the current name. Author and description are saved as typed,
            // trimmed, even when empty.
            string newName = name.Text.Trim().Length == 0 ? manifest.Name : name.Text.Trim();
            ModManifest updated = manifest.With(null, newName, newVersion, author.Text.Trim(), description.Text.Trim(), order,
                null, null, null, null, null, null, null, null, null, manifest.HomeBodyId, null, null, null, null,
                null, null, null, null, false, null, null, null, false);
            // Only these exception types are caught and shown, and the editor stays open. Any
            // other exception propagates to the caller.
            try
            {
                owner.SaveManifest(updated, GarleZa.Loc.F("Saved \"{0}\".", updated.Name));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
            {
                UiAudio.Instance?.PlayAlert();
                error.Text = GarleZa.Loc.F("Not saved: {0}", ex.Message);
                return;
            }
            // The editor closes and the list refreshes only after a successful save.
            owner.CloseDraftEditorView();
            owner.Refresh();
        }

        internal void SetManifest(ModManifest updated)
        {
            manifest = updated;
        }

        internal void AddSystems()
        {
            // The systems card reports each change through the callback, which replaces manifest.
            // A later Save then starts from the updated manifest.
            owner.AddSystemsCard(systemsSection, manifest, updated => manifest = updated);
        }
    }

    private sealed class AuthoringBasesForm
    {
        public HashSet<string> selected;
        public ModsScreenController owner;
        public Label error;
        public InstalledMod editing;
        public UiModal modal;

        internal void Apply()
        {
            // Counts selected mods that replace the solar system. Zero or one passes. Selected ids
            // not found in _installed are not counted.
            if (owner._installed.Count(mod => selected.Contains(mod.Manifest.Id) && mod.Manifest.ReplaceSolarSystem) > 1)
            {
                error.Text = GarleZa.Loc.T("Choose only one solar system.");
                return;
            }
            // Order matters: store the bases for the edited mod, persist settings, apply the new
            // context, and only then close the modal.
            AuthoringContext.SetBases(owner.AuthoringSettings, editing.Manifest.Id, selected);
            FrontendHost.Current?.SaveSettings();
            owner.ApplyAuthoringContext(editing.Manifest.Id);
            modal.Close();
        }
    }

    private sealed class AuthoringBaseToggle
    {
        public InstalledMod mod;
        public AuthoringBasesForm form;

        internal void OnToggled(bool on)
        {
            // selected is a HashSet, so checking an id twice or unchecking an id that is absent
            // leaves it consistent.
            if (on)
            {
                form.selected.Add(mod.Manifest.Id);
                return;
            }
            form.selected.Remove(mod.Manifest.Id);
        }
    }

    private sealed class DraftItemJsonForm
    {
        public JsonItemEditorSession session;
        public TextEdit editor;
        public Label error;
        public ModsScreenController owner;
        public string draftId;
        public string kind;
        public int index;
        public UiModal overlay;

        internal void SyncText()
        {
            // Copies the editor text into the session so the owner's session keeps the unsaved
            // text.
            session.Text = editor.Text;
        }

        internal void ShowError(string message)
        {
            // Keeps the session's error and the visible label the same.
            session.Error = message;
            error.Text = message;
        }

        internal void ReleaseSession()
        {
            // Clears the owner's session only if it is still this one, so a session opened later
            // is not dropped.
            if (ReferenceEquals(owner._jsonItemEditor, session))
                owner._jsonItemEditor = null;
        }

        internal void Back()
        {
            owner.ReturnToDraft(draftId);
        }

        internal void Save()
        {
            try
            {
                // Parsed JSON that is not an object, including the literal null, gives null here
                // and is rejected.
                var item = JsonNode.Parse(editor.Text) as JsonObject;
                if (item == null)
                {
                    ShowError(GarleZa.Loc.F("{0} JSON must be an object.", kind));
                    return;
                }
                InstalledMod? draft = owner.FindDraft(draftId);
                JsonArray? items = draft == null ? null : DraftArrayForKind(draft.Manifest, kind);
                // Save is refused if the draft or its array for this kind is gone, the index is
                // out of range, or the stored item no longer deep-equals the copy taken when the
                // editor opened.
                if (items == null || index >= items.Count || !JsonNode.DeepEquals(items[index], session.Original))
                {
                    ShowError(GarleZa.Loc.T("This item changed on disk. Go back and reopen it before saving."));
                    return;
                }
                // Validation also produces the item's new id, which the duplicate check and the
                // sprite move below use.
                if (!owner.ValidateDraftItemJson(draftId, kind, index, item, out var newId, out var validationError))
                {
                    ShowError(validationError);
                    return;
                }
                // Checks the new id against the other items of this kind. The item at index itself
                // is excluded.
                if (owner.ItemIdExists(draftId, kind, newId, index))
                {
                    ShowError(GarleZa.Loc.F("Another {0} already uses this id.", kind));
                    return;
                }
                string? oldId = JsonString(session.Original, "id");
                // Sprites are taken for the old and new ids before the item is written. The
                // returned action, if any, runs only after the write succeeds.
                Action? moveSprites = owner.TakeDraftSprites(draftId, kind, oldId, newId);
                owner.SaveDraftRawArrayItem(draftId, kind, item, index);
                moveSprites?.Invoke();
                owner._jsonItemEditor = null;
                overlay.QueueFree();
                if (ReferenceEquals(owner._modal, overlay))
                    owner._modal = null;
                owner.Refresh();
                InstalledMod? refreshed = owner.FindDraft(draftId);
                if (refreshed != null)
                    owner.ShowDraftEditor(refreshed);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException
                                           or FormatException or System.IO.IOException or UnauthorizedAccessException
                                           or ModCodecException)
            {
                ShowError(GarleZa.Loc.F("{0} JSON error: {1}", kind, ex.Message));
            }
        }
    }

    /// <summary>
    /// Predicates that match a mod or an apply status to draftId by exact id equality.
    /// </summary>
    private sealed class DraftIdFilter
    {
        public string draftId;

        internal bool MatchesMod(InstalledMod mod)
        {
            return mod.Manifest.Id == draftId;
        }

        internal bool MatchesStatus(ModApplyStatus result)
        {
            return result.Id == draftId;
        }
    }

    private sealed partial class PartEditorScope
    {
        public int? index;
        public bool isStockOverride;
        public string familyPartId;
        public string draftId;
        public PartEditorState familyState;
        public ModsScreenController owner;
        public UiModal overlay;
        public PartPreviewCanvas preview;
        public HudButton playBtn;
        public HSlider timeline;
        public Action refreshScope;
        public PartEditorState state;
        public PartDef previewTemplate;
        public HBoxContainer transport;
        public PartDef template;
        public bool resizeMovedContent;
        public Dictionary<string, LineEdit> fieldInputs;
        public Dictionary<string, Label> errorLabels;
        public Action afterStretch;
        public VBoxContainer content;
        public PartVariantRow variantRow;
        public PartDef def;
        public Label scopeHeading;
        public Label previewScope;
        public OptionButton versionPicker;
        public JsonObject existingJson;
        public PartDef stockOverride;
        public PartDef copyFrom;
        public PartDef familyTemplate;
        public Action addPictureAction;
        public Label noPictureHint;
        public Label spriteLabel;
        public string existingPartId;
        public Action refreshMoreArt;
        public VBoxContainer moreArt;
        public PartEditorSession editorSession;
        public VBoxContainer picturesBox;
        public bool hasVersions;
        public Label sizeError;
        public Label colliderStatus;
        public Label colliderHint;
        public Label nozzleError;
        public VBoxContainer categoryBox;
        public Control categoryHeader;
        public Action refreshFaces;
        public Label abilityNote;
        public Label abilityWarnings;
        public VBoxContainer advBox;
        public HudButton advToggle;
        public VBoxContainer facesBox;
        public string[] faceLabels;
        public FaceKind[] faceKinds;
        public UiToggle customFaces;
        public VBoxContainer hingeBox;
        public VBoxContainer sliderBox;
        public Control sepForceBox;
        public VBoxContainer sleeveBox;
        public int?[] layerBands;
        public int? authoredLayer;
        public VBoxContainer settingsBox;
        public VBoxContainer compoundBox;
        public string[] turnLabels;
        public string cleanScope;

        internal string ResolvePartId()
        {
            // A new part (no index and not a stock override), or a part without a family id, gets
            // a child id made from the family name and the ids of the other parts. An existing or
            // stock part with a non-empty family id keeps it.
            if (!(index.HasValue || isStockOverride) || familyPartId.Length <= 0)
                return MakeChildId(draftId, "part", familyState.Name, owner.OtherPartIds(draftId, index));
            return familyPartId;
        }

        internal string CurrentPartId()
        {
            return ResolvePartId();
        }

        internal void SetStatus(string text, bool problem = true)
        {
            // The owner's summary is always updated. The overlay is updated only while it is still
            // a valid Godot object.
            owner._summary.Text = text;
            if (GodotObject.IsInstanceValid(overlay))
                overlay.SetStatus(text, problem);
        }

        internal void TogglePlay()
        {
            UiAudio.Instance?.PlayClick();
            preview.SetDeployPlaying(!preview.DeployPlaying);
        }

        internal void OnPlayingChanged(bool playing)
        {
            if (GodotObject.IsInstanceValid(playBtn))
                playBtn.Text = playing ? GarleZa.Loc.T("STOP") : GarleZa.Loc.T("PLAY");
        }

        internal void OnDeployTime(double t)
        {
            // SetValueNoSignal moves the slider without raising its value-changed event, so a time
            // update from the preview does not feed back into OnTimelineChanged.
            if (GodotObject.IsInstanceValid(timeline))
                timeline.SetValueNoSignal(t);
        }

        internal void OnTimelineChanged(double v)
        {
            preview.SetDeployFraction(v);
        }

        internal void OnSnapStepChanged(double v)
        {
            preview.SnapStepMetres = v;
            // Also saved in PartEditSnap.SessionStep, a static value that outlives this editor.
            PartEditSnap.SessionStep = v;
        }

        internal void OnPreviewToggled(bool open)
        {
            familyState.PreviewOpen = open;
        }

        internal void RefreshPreview()
        {
            if (!GodotObject.IsInstanceValid(preview))
                return;
            // refreshScope runs first. The preview def is then rebuilt from the current state
            // before the deploy art and the preview are refreshed.
            refreshScope?.Invoke();
            PartDef previewDef = owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate);
            owner.RefreshPreviewDeployArt(draftId, previewDef);
            preview.ShowDef(previewDef, PreviewNozzlesFor(state));
            if (GodotObject.IsInstanceValid(transport))
                transport.Visible = preview.HasDeployAnimation;
        }

        internal void OnPieceMoved(string pieceId, PartLocalRect rect)
        {
            DeployableSpec? deploy = state.Deploy;
            // Ignored when the part has no deploy spec.
            if (deploy == null)
                return;
            // Builds a new pieces list in which only the piece with the matching id is copied with
            // the new rect. Other pieces are reused, then a new spec is built around the list.
            var pieces = new List<DeployablePieceSpec>(deploy.Pieces.Count);
            foreach (DeployablePieceSpec piece in deploy.Pieces)
                pieces.Add(piece.Id == pieceId ? new DeployablePieceSpec(piece) { Rect = rect } : piece);
            state.Deploy = new DeployableSpec(deploy) { Pieces = pieces, Collision = deploy.Collision };
            RefreshPreview();
        }

        internal void OnResized(double w, double h, Vec2D contentShift)
        {
            // The old size comes from the committed text, then from the live values. A missing,
            // unparsable or non-positive value falls back to the new size, so the scale ratio
            // becomes 1 and never divides by zero.
            double oldWidth = (state.CommittedText.TryGetValue("width", out string? widthText)
                               || state.Values.TryGetValue("width", out widthText))
                              && NumberInput.TryParse(widthText, out double parsedWidth) && parsedWidth > 0d
                ? parsedWidth
                : w;
            double oldHeight = (state.CommittedText.TryGetValue("height", out string? heightText)
                                || state.Values.TryGetValue("height", out heightText))
                               && NumberInput.TryParse(heightText, out double parsedHeight) && parsedHeight > 0d
                ? parsedHeight
                : h;
            if (PartEditorModel.ArtStretches(state, template))
            {
                if (w != oldWidth || h != oldHeight)
                {
                    // Scales content by the size ratios. For example, a width going from 2 to 3
                    // gives a factor of 1.5.
                    PartEditorModel.StretchContent(state, w / oldWidth, h / oldHeight);
                    resizeMovedContent = true;
                }
            }
            else if (contentShift.X != 0d || contentShift.Y != 0d)
            {
                // Without stretching, content moves by the handle's shift. The height change is
                // passed along as well.
                PartEditorModel.ShiftContent(state, contentShift.X, contentShift.Y, h - oldHeight,
                    PartEditorModel.PlumeFollowsPieces(state, template));
                resizeMovedContent = true;
            }
            // Formats to at most three decimals with the invariant culture, for example 1.23456
            // becomes "1.235". Values and CommittedText are both written so they stay equal.
            string widthValue = w.ToString("0.###", CultureInfo.InvariantCulture);
            string heightValue = h.ToString("0.###", CultureInfo.InvariantCulture);
            state.Values["width"] = widthValue;
            state.Values["height"] = heightValue;
            state.CommittedText["width"] = widthValue;
            state.CommittedText["height"] = heightValue;
            // Updates the width and height inputs only if they exist and are still valid.
            if (fieldInputs.TryGetValue("width", out LineEdit? widthInput) && GodotObject.IsInstanceValid(widthInput))
                widthInput.Text = widthValue;
            if (fieldInputs.TryGetValue("height", out LineEdit? heightInput) && GodotObject.IsInstanceValid(heightInput))
                heightInput.Text = heightValue;
            RefreshPreview();
        }

        internal Label ErrorLabel(string key)
        {
            Label label = UiKit.SansLabel("", 10, AppTheme.DangerBright);
            label.Visible = false;
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // Registers the hidden label under key so HideError can find it later. A second label
            // for the same key replaces the first.
            errorLabels[key] = label;
            return label;
        }

        internal void HideError(string key)
        {
            if (errorLabels.TryGetValue(key, out Label? label) && GodotObject.IsInstanceValid(label))
                label.Visible = false;
        }

        internal Control FieldRow(PartEditorFields.Field f)
        {
            var line = new NumberFieldEdit();
            line.owner = this;
            line.f = f;
            string text = state.Values.TryGetValue(line.f.Key, out string? value) ? value : "";
            // The NumberFieldEdit keeps the field, its input and its error label, and its handlers
            // are wired to typing, submit and focus loss.
            Control row = owner.PartFieldLine(GarleZa.Loc.T(line.f.Label), text, out line.input);
            line.input.Name = line.f.Key;
            line.input.TooltipText = BodyNumberText.CalculationHint;
            fieldInputs[line.f.Key] = line.input;
            // Seeds the committed text only with a parsable or blank value. TryAdd leaves an
            // existing committed value in place.
            if (NumberInput.TryParse(text, out _) || string.IsNullOrWhiteSpace(text))
                state.CommittedText.TryAdd(line.f.Key, text);
            line.input.TextChanged += line.OnTextChanged;
            line.errLabel = ErrorLabel(line.f.Key);
            line.input.TextSubmitted += line.OnSubmitted;
            line.input.FocusExited += line.Commit;
            return FieldBox(row, GarleZa.Loc.T(line.f.Hint), line.errLabel);
        }

        internal void SetName(string t)
        {
            familyState.Name = t;
        }

        internal void ClearStatus(string _)
        {
            overlay.SetStatus("", true);
        }

        internal void SetCategory(string t)
        {
            familyState.BuilderCategory = t;
        }

        internal void AddDescriptionField()
        {
            Control row = owner.PartFieldLine(GarleZa.Loc.T("Description"), state.Description, out LineEdit input);
            input.Name = "partDescription";
            input.PlaceholderText = GarleZa.Loc.T("optional");
            input.TextChanged += t => state.Description = t;
            content.AddChild(FieldBox(row, GarleZa.Loc.T("Shown on the part's info card in the builder."), null));
        }

        internal void SelectNoVersion()
        {
            // Passes -1 to SelectVariant.
            SelectVariant(-1);
        }

        internal void RefreshVersionLabels()
        {
            // Nothing to relabel without a variant row.
            if (variantRow == null)
                return;
            // With no variant key the label is the size, for example "2 × 3 m". Otherwise it uses
            // the state's name if it is non-empty and differs from the template's, and the row's
            // own label if not.
            string label = variantRow.Key == null
                ? FormattableString.Invariant(
                    $"{PartEditorModel.ValidDimension(state, "width", def.Width):0.##} × {PartEditorModel.ValidDimension(state, "height", def.Height):0.##} m")
                : state.Name != template?.Name && state.Name.Length > 0 ? state.Name : variantRow.Label;
            scopeHeading.Text = GarleZa.Loc.F("Only this version: {0}", label);
            previewScope.Text = GarleZa.Loc.F("This version · {0}", label);
            // Renames the picker entry at the family's selected variant so it matches the
            // headings.
            versionPicker.SetItemText(familyState.SelectedVariant, label);
        }

        internal void OnVersionSelected(long selected)
        {
            // If SelectVariant refuses, the picker goes back to the current variant. Without a
            // variant row it goes to -1 and shows the prompt text.
            if (!SelectVariant((int)selected))
            {
                versionPicker.Select(variantRow == null ? -1 : familyState.SelectedVariant);
                if (variantRow == null)
                    versionPicker.Text = GarleZa.Loc.T("Choose a version to customize");
            }
        }
    }
}
