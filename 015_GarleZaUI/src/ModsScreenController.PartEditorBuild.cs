using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    // ───────────── part editor ─────────────
    private void ShowPartEditor(string draftId, JsonObject? existingJson, int? index,
        PartEditorState? resume, PartAbility? presetAbility = null,
        PartDef? stockOverride = null, PartDef? copyFrom = null, byte[]? copySprite = null)
    {
        // A row that fails to parse gives null, so the editor falls back to the other sources
        // below. Its errors go to a throwaway collector and are not shown here.
        var existing = existingJson == null ? null
            : PartDefCodec.TryFromJson(existingJson, "parts[]", new CodecErrors());
        // A stock override is only a fresh row. With an index the row is edited as an existing
        // part even when a stock part is passed.
        var isStockOverride = stockOverride != null && index == null;
        // A copy template applies only to a fresh part that is not a stock override, so
        // copySourceDef non-null also implies copyFrom is set.
        var copySourceDef = copyFrom != null && index == null && !isStockOverride
            ? PartEditorModel.CopyTemplate(copyFrom)
            : null;
        // Precedence is the parsed row, then the stock part, then the copy template, then a blank
        // 1×1 part with 100 dry mass, drag 0.8 and a 1200 K limit.
        var def = existing ?? stockOverride ?? copySourceDef ?? new PartDef
        { Id = "", Name = "", Width = 1, Height = 1, DryMass = 100,
          DragCoefficient = 0.8, MaxTemperatureK = 1200 };
        // A resumed state wins over rebuilding one from the definition, so unsaved edits survive a
        // reopen from a dialog.
        var familyState = resume ?? PartEditorModel.FromDef(def);
        // A fresh part's working definition is its template (carrying every
        // field the editor does not edit, e.g. given abilities); an existing
        // part's definition is what it already is.
        var familyTemplate = existing ?? stockOverride ?? copySourceDef;
        var familyPartId = def.Id;

        // An out-of-range SelectedVariant, including -1, means the shared-defaults scope.
        PartVariantRow? variantRow = familyState.SelectedVariant >= 0
            && familyState.SelectedVariant < familyState.Variants.Count
            ? familyState.Variants[familyState.SelectedVariant]
            : null;
        var state = familyState;
        if(variantRow != null)
        {
            // Build remaining differences over canonical shared defaults.
            var sharedPart = PartEditorModel.Build(
                familyPartId.Length > 0 ? familyPartId :
                    MakeChildId(draftId, "part", familyState.Name,
                        OtherPartIds(draftId, index)),
                familyState, familyTemplate, out _, out _);
            // A version opened before reuses its working state. Otherwise its state is derived
            // from its differences over the freshly built shared part.
            state = variantRow.EditorTemplate != null
                ? variantRow.EditorState
                : PartEditorModel.EditVariant(sharedPart, variantRow);
            // From here on, def is the version's template, so the id and texture checks below look
            // at the version and not the family.
            def = variantRow.EditorTemplate!;
        }
        // Only a first opening seeds these flags. A resumed state already carries them, and
        // running this again would, for example, add the preset ability once more on every reopen.
        if(resume == null)
        {
            // Only an existing row with a non-empty id can have a sprite stored under that id.
            state.HasSavedSprite = index != null && def.Id.Length > 0
                && _drafts.ReadPartSprite(draftId, def.Id) != null;
            // "Add part" from a category card seeds the new part with that
            // ability.
            if(presetAbility is { } presetAbility1)
            {
                state.Abilities.Add(presetAbility1);
            }
            if(copyFrom != null && copySourceDef != null)
            {
                state.Name = PartEditorModel.CopyName(copyFrom.Name);
                state.PendingSprite = copySprite;
                // The copy points at the source's art by id only when no picture bytes came with
                // it and the source names a texture.
                state.InheritedArtId = copySprite == null
                    && !string.IsNullOrEmpty(copyFrom.TextureRef) ? copyFrom.Id : null;
            }
        }

        // A fresh editor session backs each opening of the part editor. A
        // resumed opening carries the pending image deletes and the clean
        // fingerprint of the session it continues.
        var pendingImageDelete = resume == null ? null : _partEditor?.PendingImageDelete;
        var cleanFingerprint = resume == null ? null : _partEditor?.CleanFingerprint;
        _partEditor = new PartEditorSession
        {
            DraftId = draftId,
            ExistingJson = existingJson,
            Index = index,
            Existing = existing,
            StockOverride = stockOverride,
            CopySource = copySourceDef == null ? null : copyFrom,
            State = familyState,
            PendingImageDelete = pendingImageDelete
        };
        // The closures below capture this local rather than the field, so each one keeps working
        // on this opening's session after a reopen replaces _partEditor.
        var editorSession = _partEditor;
        // The part's current id decides which sprite stored for it the preview
        // shows before the author has applied a new one.
        var existingPartId = def.Id;

        // Preview art without a pending selection: the part's own texture,
        // else a version's shared pending or saved sprite, else built-in art.
        var template = variantRow?.EditorTemplate ?? familyTemplate;
        var previewTemplate = template;
        RefreshPreviewSpriteRegistration(draftId, existingPartId, state);

        // A pending pick or an explicit removal already decides the preview, so none of the
        // fallbacks below may register over it.
        if (state.PendingSprite == null && !state.SpriteCleared)
        {
            // A "texture" key in the version's overrides means the version sets its own picture,
            // so the shared pending or saved sprite must not stand in for it.
            var hasVersionOverride = variantRow?.OverridesJson is { } texOv
                && JsonNode.Parse(texOv) is JsonObject texOvJo && texOvJo.ContainsKey("texture");
            if(def.TextureRef is { } texturePath)
            {
                var picture = ResolvePreviewPieceTexture(
                    draftId, texturePath);
                if(picture != null)
                {
                    PartSpriteCache.RegisterTexture(PreviewSpriteId, picture);
                }
            }
            else if(variantRow != null && !hasVersionOverride
                && def.TextureRef == null
                && familyState.PendingSprite is { } sharedPng)
            {
                PartSpriteCache.RegisterPng(PreviewSpriteId, sharedPng);
            }
            else if(variantRow != null && !hasVersionOverride
                && !familyState.SpriteCleared
                && def.TextureRef == null && familyPartId.Length > 0
                && _drafts.ReadPartSprite(draftId, familyPartId) is { } saved)
            {
                PartSpriteCache.RegisterPng(PreviewSpriteId, saved);
            }
            else if(!hasVersionOverride && !familyState.SpriteCleared
                && def.TextureRef == null)
            {
                // With no built-in art for the part nothing is registered, and the preview keeps
                // the placeholder.
                var builtIn = PartSpriteCache.TextureFor(PartArtKey.For(def));
                if(builtIn != null)
                {
                    PartSpriteCache.RegisterTexture(PreviewSpriteId, builtIn);
                }
            }
        }

        // An index wins the title, so editing a stored override row reads EDIT PART.
        var title = index != null ? Loc.T("EDIT PART")
            : isStockOverride ? Loc.T("OVERRIDE STOCK PART")
            : copyFrom != null ? Loc.T("COPY PART")
            : Loc.T("NEW PART");
        var overlay = OpenEditorModal(title, out var panel,
            980, 660);
        var vp = _host.GetViewportRect().Size;
        // Tablets in either orientation and phones use a stacked preview
        // disclosure above the fields. Desktop keeps the side-by-side preview.
        bool stackEditor = AppTheme.IsCompact || AppTheme.IsMobile || vp.Y > vp.X;
        var preview = new PartPreviewCanvas { AllowResize = true };
        var editor = new PartEditorScope
        {
            owner = this, draftId = draftId, existingJson = existingJson, index = index,
            isStockOverride = isStockOverride, familyPartId = familyPartId, familyState = familyState, state = state,
            variantRow = variantRow, def = def, template = template, previewTemplate = previewTemplate,
            familyTemplate = familyTemplate, stockOverride = stockOverride, copyFrom = copyFrom,
            existingPartId = existingPartId, editorSession = editorSession, overlay = overlay, preview = preview,
        };
        editor.Build(panel, stackEditor, vp, resume, cleanFingerprint, pendingImageDelete);
    }

    private sealed partial class PartEditorScope
    {
    internal void Build(VBoxContainer panel, bool stackEditor, Vector2 vp, PartEditorState? resume, string? cleanFingerprint, string? pendingImageDelete)
    {

        var previewFrame = new PanelContainer();
        previewFrame.AddUiStyleboxOverride("panel", ModRowStyle(
            AppTheme.Accent, 0.02f, 0.10f));
        var previewColumn = new VBoxContainer {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        previewColumn.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(4)));
        preview.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        preview.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        previewColumn.AddChild(preview);
        var transport = new HBoxContainer {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false };
        this.transport = transport;
        transport.AddThemeConstantOverride("separation", 6);
        playBtn = new HudButton {
            Text = Loc.T("STOP"),
            Outlined = true, Cut = 1f, ClipText = false,
            CustomMinimumSize = new Vector2(AppTheme.S(64), AppTheme.S(30)) };
        playBtn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        timeline = new HSlider {
            MinValue = 0, MaxValue = 1, Step = 0.001,
            Value = preview.DeployFraction,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, AppTheme.S(22)) };
        playBtn.Pressed += TogglePlay;
        preview.DeployPlayingChanged += OnPlayingChanged;
        // Playback moves the slider without its signal (OnDeployTime), because scrubbing pauses:
        // a signalled move would stop the animation on its first frame.
        preview.DeployFractionChanged += OnDeployTime;
        timeline.ValueChanged += OnTimelineChanged;
        transport.AddChild(playBtn);
        transport.AddChild(timeline);
        previewColumn.AddChild(transport);
        var previewHint = UiKit.SansLabel(
            Loc.T("Drag the corners to resize"),
            11, AppTheme.TextSecondary);
        previewHint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var previewHintRow = new HBoxContainer {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        previewHintRow.AddThemeConstantOverride("separation", 6);
        previewHintRow.AddChild(previewHint);
        previewColumn.AddChild(previewHintRow);
        // The opening snap step comes from the smaller side of the previewed size.
        var previewSize = owner.PreviewDefFromState(CurrentPartId(), state,
            previewTemplate);
        preview.SnapStepMetres = PartEditSnap.OpeningStep(
            Math.Min(previewSize.Width, previewSize.Height));
        // Snap step chips under the preview.
        // The chosen step is kept for the session, so a reopened editor starts from it.
        previewColumn.AddChild(PartEditSnapChips.Build(preview.SnapStepMetres,
            OnSnapStepChanged));
        previewFrame.AddChild(previewColumn);

        content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        if (stackEditor)
        {
            // The preview drops into a disclosure above the fields, all within
            // the one modal card.
            previewFrame.CustomMinimumSize = new Vector2(0,
                Mathf.Max(AppTheme.S(200),
                    Mathf.Min(AppTheme.S(320), vp.Y * PortraitPreviewHeightFrac)));
            var previewDisclosure = UiKit.Disclosure(Loc.T("Preview"), familyState.PreviewOpen);
            previewDisclosure.Name = "partPreviewDisclosure";
            previewDisclosure.SetStatus(familyState.Variants.Count == 0
                ? "" : variantRow == null ? Loc.T("Shared defaults")
                                         : Loc.T("This version"),
                AppTheme.TextSecondary);
            previewDisclosure.ExpandedChanged += isOpen =>
            {
                // The author's choice is kept for the rest of this editor
                // session and as the compact preview preference.
#if GARLEZA_OTHER_VERSION // another version's compact-preview preference, which no version here stores
                if(isOpen)
                {
                    // The stored preference is synced before this opening overwrites it.
                    SyncCompactPreviewPreference();
                }
                _compactPreviewPreferenceObserved = false;
#endif
                familyState.PreviewOpen = isOpen;
#if GARLEZA_OTHER_VERSION // another version's compact-preview preference, which no version here stores
                _compactPreferredPreviewOpen = isOpen;
#endif
            };

            previewDisclosure.Body.AddChild(previewFrame);

            panel.AddChild(previewDisclosure);
            panel.AddChild(content);
        }
        else
        {
            // Side by side: the fields scroll on the left and the preview
            // sits on the right at a fixed minimum width. Mouse drag
            // scrolling is only on for non-desktop layouts.
            var modalWork = new HBoxContainer {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            modalWork.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.S(12)));
            // Only the field column scrolls, so the preview beside it stays in view.
            overlay.DisableContentScroll();
            panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            panel.AddChild(modalWork);
            var scroll = new DragScroll {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                MouseDragScroll = !AppTheme.IsDesktop };
            scroll.AddChild(content);
            ScrollEdgeFade.Attach(scroll, content);
            modalWork.AddChild(scroll);
            previewFrame.CustomMinimumSize = new Vector2(AppTheme.S(320), 0);
            previewFrame.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            modalWork.AddChild(previewFrame);
        }

        // These maps hold the controls built by this opening. They are reset so entries from an
        // earlier opening do not linger.
        errorLabels = new Dictionary<string, Label>();
        fieldInputs = new Dictionary<string, LineEdit>();
        nozzleError = null;
        sizeError = null;
        // Pointed at the scope refresher once the version picker exists.
        refreshScope = null;
        preview.AllowPieceEdit = true;
        // A moved piece gets its new rect in the state's moving parts.
        preview.PieceRectEdited += OnPieceMoved;
#if GARLEZA_OTHER_VERSION // another version's piece edit, on state.Pieces kept as metre texts with edit origins; OnPieceMoved moves this version's state.Deploy pieces
        // Pictures the state does not list are ignored. Values are stored with '.' and up to three
        // decimals in any locale, for example 1.23456 → "1.235" and 2 → "2".
        preview.PieceRectEdited += (pictureRef, rect) =>
        {
            var piece = state.Pieces.Find(p => p.Ref == pictureRef);
            if(piece == null) return;
            piece.XMetres = rect.XMetres.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
            piece.YMetres = rect.YMetres.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
            piece.WidthMetres = rect.Width.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
            piece.HeightMetres = rect.Height.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
            // The flag is true only while this picture is not yet in PieceEdited.
            MarkPending(ref state.PieceEdited, ref state.PieceEditOrigin,
                piece.PieceEditOrigin,
                !state.PieceEdited.Contains(pictureRef), pictureRef);
            RecordPictureEdit(state, pictureRef);
            refreshMoreArt();
        };
#endif
        resizeMovedContent = false;
        // A resize stores the new size and stretches or shifts the content with it.
        preview.SizeEdited += OnResized;
#if GARLEZA_OTHER_VERSION // another version's resize, on state.Width/Height with edit origins; OnResized stores this version's width and height values
        preview.SizeEdited += (width, height, offset) =>
        {
            state.Width = width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            state.Height = height.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            MarkPending(ref state.SizeEdited, ref state.SizeEditOrigin,
                state.SizeEditOrigin, true);
            // The content shift is rounded to whole cells, for example an offset of (0.4, -1.6)
            // gives (0, -2).
            var dx = (int) Math.Round(offset.X);
            var dy = (int) Math.Round(offset.Y);
            resizeMovedContent = dx != 0 || dy != 0;
            MarkPending(ref state.ContentEdited, ref state.ContentEditOrigin,
                ContentChanged(dx, dy));
            content.MarkLayoutSortDirty();
            RefreshPreviewSlots();
            refreshFaces();
        };
#endif
        // A no-op until the pictures section is built.
        afterStretch = () => { };

        // ── part version: editing an existing part's properties ──
        // Optional accordion: shared defaults stay the primary workflow, and
        // version-only edits (properties, scoped art) only appear on demand.
        var voLegacy = hasVersions = familyState.Variants.Count > 0;
        content.AddChild(owner.DraftSectionHeader(voLegacy ? Loc.T("SHARED SETTINGS")
            : Loc.T("PART")));
        if(voLegacy)
        {
            content.AddChild(UiKit.BodyLabel(Loc.T("One part, with shared defaults and optional changes for each version."), 11, AppTheme.TextSecondary));
        }
        content.AddChild(owner.PartFieldLine(Loc.T("Part name"), familyState.Name, out var familyNameInput));
        familyNameInput.Name = "partFamilyName";
        familyNameInput.PlaceholderText = Loc.T("What the builder calls it");
        // The name is the family's; a new part's id is made from it when it saves.
        familyNameInput.TextChanged += SetName;
        familyNameInput.TextChanged += _ => refreshMoreArt();
        var builderCategoryLine = owner.PartFieldLine(
            Loc.T("Builder category"),
            familyState.BuilderCategory, out var builderCategoryInput);
        builderCategoryInput.Name = "partBuilderCategory";
        builderCategoryInput.PlaceholderText = Loc.T("Automatic");
        builderCategoryInput.MaxLength = 24;
        // The tab is the family's, like the name above it, also while a version is open.
        builderCategoryInput.TextChanged += SetCategory;
        content.AddChild(FieldBox(builderCategoryLine,
            Loc.T("The builder tab that lists this part. Empty sorts it by its abilities. Type a built-in tab such as Engines or Station to move it there, or a new name to give your mod's parts a tab of their own."),
            null));
        AddDescriptionField();
#if GARLEZA_OTHER_VERSION // another version's part-id field; this one derives the id from the name when it saves (ResolvePartId)
        // Without versions the default id is maintained right after the name fields. With versions
        // it waits until the configuration fields exist.
        if (!voLegacy)
        {
            MaintainDefaultPartId();
        }
#endif

        var sizeSection = new VBoxContainer();
        sizeSection.Name = PartSizesNodeName;
        sizeSection.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var sizesBox = sizeSection;
        sizesBox.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(8)));
        // A Godot control has one parent, so the sizes box is added here only when versions exist.
        // Otherwise it is added under SIZES AND SCALING further down.
        if(voLegacy) content.AddChild(sizesBox);
        PartPreviewGroup(sizesBox);

        // For an existing version, the picker is the scope and the state field
        // is its working copy: shared defaults are the primary workflow.
        // The version's edits stay in its working state; the editor reopens on the shared defaults.
        var voEditDefaults = UiKit.OutlinedButton(Loc.T("EDIT SHARED DEFAULTS"),
            SelectNoVersion);
        content.AddChild(voEditDefaults);
        var voHint = UiKit.BodyLabel(Loc.T("Shared pictures, animation and properties are the starting point. A version keeps any values it customizes. Free resizing uses the shared scaling rules."), 11, AppTheme.TextSecondary);
        content.AddChild(voHint);
        var voRule1 = UiKit.DimRule();
        content.AddChild(voRule1);
        var voEditHeader = owner.DraftSectionHeader(Loc.T("EDIT PROPERTIES"));
        content.AddChild(voEditHeader);

        versionPicker = new OptionButton {
            Name = "partVariantPicker",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FitToLongestItem = false,
            ClipText = true };
        foreach(var candidate in familyState.Variants)
        {
            versionPicker.AddItem(candidate.Label);
        }
        versionPicker.Select(variantRow == null ? -1 : familyState.SelectedVariant);
        if(variantRow == null)
        {
            versionPicker.Text = familyState.Variants.Count == 0
                ? Loc.T("No versions added")
                : Loc.T("Choose a version to customize");
        }
        versionPicker.Disabled = familyState.Variants.Count == 0;
        content.AddChild(versionPicker);

        var voScope = variantRow == null
            ? Loc.T("Shared default properties")
            : Loc.F("Only this version: {0}", variantRow.Label);
        scopeHeading = UiKit.SectionLabel(voScope);
        scopeHeading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        scopeHeading.Name = "partPropertyScope";
        content.AddChild(scopeHeading);
        var voMsg = UiKit.BodyLabel(variantRow == null
            ? Loc.T("Editing the shared baseline, not a separate version. Width and height define the reference size for scaling.")
            : Loc.T("Changes below apply only to this version. Values without an override follow the shared defaults."),
            11, AppTheme.TextSecondary);
        content.AddChild(voMsg);
        // The version chrome is always built, so refreshScope and the picker handlers work either
        // way, but it is shown only when versions exist.
        foreach(var voLegacyChrome in new Control[] { voEditDefaults, voHint,
            voRule1, voEditHeader,
            versionPicker, scopeHeading, voMsg })
        {
            voLegacyChrome.Visible = voLegacy;
        }
        previewScope = UiKit.BodyLabel(!voLegacy ? Loc.T("Preview")
            : variantRow == null
                ? Loc.T("Shared defaults · reference size")
                : Loc.F("This version · {0}", variantRow.Label),
            11, AppTheme.TextSecondary);
        previewColumn.AddChild(previewScope);
        previewColumn.MoveChild(previewScope, 0);
        refreshScope = () =>
        {
            scopeHeading.Text = variantRow == null
                ? Loc.T("Shared default properties")
                : Loc.F("Only this version: {0}", variantRow.Label);
            voMsg.Text = variantRow == null
                ? Loc.T("Editing the shared baseline, not a separate version. Width and height define the reference size for scaling.")
                : Loc.T("Changes below apply only to this version. Values without an override follow the shared defaults.");
        };
        versionPicker.ItemSelected += OnVersionSelected;
#if GARLEZA_OTHER_VERSION // another version's scope switch, which syncs the version's working copy back (SyncFrom); OnVersionSelected saves and reopens on the chosen version
        versionPicker.ItemSelected += i =>
        {
            // An invalid choice puts the picker back on the current scope and changes nothing.
            if(!_isValidEditorScopeSelection(i))
            {
                versionPicker.Select(_editorScopeSelectionId(variantRow));
                return;
            }
            if(i < 0)
            {
                // Going back to shared defaults first saves the version's working copy and
                // remembers which version was open.
                variantRow?.SyncFrom(state);
                familyState.SelectedVariant = variantRow == null
                    ? familyState.SelectedVariant
                    : IndexOfVariant(familyState, variantRow);
                variantRow = null;
                state = familyState;
                versionPicker.Select(-1);
                refreshScope?.Invoke();
                return;
            }
            ReceiveSelectedEditorVersion(_partEditor, i);
        };
#endif

        if (variantRow != null)
        {
            var voRow = new HFlowContainer {SizeFlagsHorizontal = Control.SizeFlags.ExpandFill};
            voRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
            voRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
            content.AddChild(voRow);
            content.AddChild(UiKit.BodyLabel(Loc.T("Optional: undo, or edit as text, what this version changes from the shared defaults."), 11, AppTheme.TextSecondary));
            voRow.AddChild(UiKit.OutlinedButton(Loc.T("RESET VERSION OVERRIDES"),
                () => { ConfirmResetOverrides(); }));
            voRow.AddChild(UiKit.OutlinedButton(Loc.T("EDIT OVERRIDES JSON"),
                OpenOverridesEditor));
        }

        if (variantRow?.Key != null)
        {
            var cfgLine = owner.PartFieldLine(Loc.T("Configuration name"),
                state.Name, out var cfgInput);
            cfgInput.Name = "partConfigurationName";
            cfgInput.TextChanged += _ => state.Name = cfgInput.Text;
            content.AddChild(FieldBox(cfgLine,
                Loc.T("What players pick in the builder, e.g. Long legs."), null));
            var keyLine = owner.PartFieldLine(Loc.T("Configuration key"),
                variantRow.Key, out var keyInput);
            // The key is trimmed because files and saves refer to it.
            keyInput.TextChanged += _ => variantRow.Key = keyInput.Text.Trim();
            content.AddChild(FieldBox(keyLine,
                Loc.T("Used in files and saves. Change it only before players use this part."), null));
        }

#if GARLEZA_OTHER_VERSION // another version's part-id field; this one derives the id from the name when it saves (ResolvePartId)
        if (voLegacy) MaintainDefaultPartId();
#endif

        // ── Abilities ──
        var abBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        abBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        abBox.AddChild(owner.DraftSectionHeader(Loc.T("ABILITIES")));
        var abHint = UiKit.SansLabel(Loc.T("What this part can do. Most mixes work, and a note appears below when one cannot. Plain structure (trusses, adapters) needs none."), 10, AppTheme.TextSecondary);
        abHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        abBox.AddChild(abHint);
        var abRow = new HFlowContainer {SizeFlagsHorizontal = Control.SizeFlags.ExpandFill};
        abRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
        abRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
        abBox.AddChild(abRow);
        abilityNote = UiKit.SansLabel("", 10, AppTheme.TextSecondary);
        abilityNote.Name = "partAbilityNote";
        abilityNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        abilityNote.Visible = false;
        abBox.AddChild(abilityNote);
        abilityWarnings = UiKit.SansLabel("", 10,
            AppTheme.WarningBright);
        abilityWarnings.Name = "partAbilityWarnings";
        abilityWarnings.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        abilityWarnings.Visible = false;
        abBox.AddChild(abilityWarnings);
        var abilityChips = new List<(Button Chip, PartAbility Ability)>();
        foreach (var ab in PartEditorModel.AbilityEditorOrder())
        {
            var (label, hint) = PartEditorFields.AbilityInfo(ab);
            var chip = AbilityChip(Loc.T(label), Loc.T(hint),
                state.Abilities.Contains(ab));
            abRow.AddChild(chip);
            abilityChips.Add((chip, ab));
        }

        // ── Pictures ──
        addPictureAction = null;
        content.AddChild(owner.DraftSectionHeader(Loc.T("PICTURES"),
            Loc.T("+ ADD"), () => addPictureAction?.Invoke()));
        var picHint = UiKit.SansLabel(Loc.T("The part's art. The base picture fills the part; ADD more pictures (yours or built-in art) and drag them in the preview to compose a custom part."),
            10, AppTheme.TextSecondary);
        picHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(picHint);

        spriteLabel = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
        noPictureHint = UiKit.SansLabel(Loc.T("No picture yet: the part is drawn as a pink placeholder until you CHOOSE a base picture or ADD pictures."), 10, AppTheme.WarningBright);
        noPictureHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // These are no-ops until the pictures and connection sections exist. Handlers that fire
        // earlier, such as the name field's, then do nothing.
        refreshMoreArt = () => { };
        refreshFaces = () => { };

        // The label's precedence runs from a new pick, to removed, to copied, to a saved sprite.
        // Otherwise it reports a version's picture, but only when a preview sprite is registered.
        content.AddChild(owner.SpriteRow(state.PendingSprite != null ? Loc.T("(selected)")
            : state.SpriteCleared ? Loc.T("(removed)")
            : state.InheritedArtId != null ? Loc.T("(copied)")
            : state.HasSavedSprite ? Loc.T("(existing)")
            : variantRow == null || !PartSpriteCache.Contains(PreviewSpriteId)
                ? Loc.T("none")
                : variantRow.OverridesJson is { } spriteOv
                    && JsonNode.Parse(spriteOv) is JsonObject spriteOvJo
                    && spriteOvJo.ContainsKey("texture")
                    ? Loc.T("(version override)")
                    : Loc.T("(shared picture)"),
            spriteLabel,
            PickBasePicture,
            ClearBaseSprite,
            Loc.T("Base picture"), null, Loc.T("CHOOSE"),
            OpenShineEditor, null));
        content.AddChild(noPictureHint);
        UpdateNoPictureHint();

        picturesBox = new VBoxContainer
        { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        picturesBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        content.AddChild(picturesBox);
        moreArt = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddChild(moreArt);
        Draw();
        refreshMoreArt = RebuildMoreArt;

        // ── Physical: the universal base fields ──
        content.AddChild(owner.DraftSectionHeader(Loc.T("PHYSICAL")));
        // The `or` belongs to the pattern, so both width and height are renamed only for the
        // shared scope of a part with versions.
        foreach (var f in PartEditorFields.Universal)
            content.AddChild(FieldRow(
                voLegacy && variantRow == null && f.Key is "width" or "height"
                    ? f with { Label = Loc.F("Reference {0}", f.Label.ToLowerInvariant()) }
                    : f));

        // ── COLLISION ──
        content.AddChild(owner.DraftSectionHeader(Loc.T("COLLISION")));
        colliderStatus = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        colliderStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        colliderStatus.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        colliderHint = UiKit.SansLabel("", 10, AppTheme.TextSecondary);
        colliderHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        RefreshLiveColliderReadout();
        BoxContainer colRow = !UseCompactEditorLayout
            ? new HBoxContainer() : new VBoxContainer();
        colRow.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(8)));
        var colEdit = owner.SectionHeaderButton(Loc.T("DRAW SHAPE"),
            OpenColliderFromEditor, 124);
        colRow.AddChild(colEdit);
        colRow.AddChild(colliderStatus);
        content.AddChild(colRow);
        content.AddChild(colliderHint);

        // ── With an ability: its tuning fields ──
        content.AddChild(abBox);

        categoryHeader = owner.DraftSectionHeader(Loc.T("ABILITY OPTIONS"));
        content.AddChild(categoryHeader);
        categoryBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        categoryBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        content.AddChild(categoryBox);

        // From here the header's + ADD works. Before this it did nothing.
        addPictureAction = LoadMovablePictureFromImage;
        // Stretching rebuilds the pictures, then the fields that hold positions.
        afterStretch = RefreshPicturesThenAbilities;
        // Letting go of the mouse commits the gesture: content that the resize moved rebuilds its
        // rows.
        preview.ResizeEnded += ApplyResizedContent;
        // Chip handlers are wired only now, because toggling rebuilds the category box, which is
        // created just above.
        foreach (var (chip, ab) in abilityChips)
        {
            var captured = ab;
            chip.Toggled += on =>
            {
                if (on) state.Abilities.Add(captured); else state.Abilities.Remove(captured);
                // A new RCS starts on its part's side; taking RCS away takes back the mount's faces.
                if (captured == PartAbility.Rcs) { if (on) state.RcsMount = PartEditorModel.NewRcsMount(state); else PartEditorModel.RcsRemoved(state); }
#if GARLEZA_OTHER_VERSION // another version's category kept on the state; this one takes the category from the abilities when it builds the part
                var abMetrics = _abilityMetrics(state.Abilities);
                var abCategory = _categoryFromAbilities(abMetrics);
                // The category always follows the ticked abilities, so a manual category does not
                // survive an ability toggle.
                state.Category = abCategory;
#endif
                RebuildAbilityFields();
                UpdateAbilityWarnings();
                RefreshPreview();
                refreshFaces();
            };
        }

        // Scaling is the reference-size behavior, so it lives with the sizes.
        // Once a part has a version, each version owns its own sizes block.
        if (!voLegacy)
        {
            content.AddChild(owner.DraftSectionHeader(Loc.T("SIZES AND SCALING")));
            content.AddChild(UiKit.BodyLabel(
                Loc.T("Optional. Offer this part in more sizes or configurations, and choose how its numbers change when players resize it in the builder."),
                11, AppTheme.TextSecondary));
            content.AddChild(sizesBox);
            content.AddChild(UiKit.DimRule());
        }

        // ── Advanced ──
        // Everything a plain building part never needs sits behind one
        // disclosure.
        advToggle = new HudButton { Text = AdvancedTitle(state.AdvancedOpen),
            Outlined = true, Cut = 2f, ClipText = false,
            CustomMinimumSize = new Vector2(0, AppTheme.S(30)) };
        advToggle.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        content.AddChild(advToggle);
        var advHint = UiKit.SansLabel(Loc.T("Connections, joints (hinge and slider), staging, special roles such as landing gear and ladders, heat details, asteroids and helper pieces."), 10, AppTheme.TextSecondary);
        advHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(advHint);
        advBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = state.AdvancedOpen };
        advBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        content.AddChild(advBox);
        advToggle.Pressed += () =>
        {
            state.AdvancedOpen = !state.AdvancedOpen;
            advBox.Visible = state.AdvancedOpen;
            advToggle.Text = AdvancedTitle(state.AdvancedOpen);
            // Opening the section resorts the fields so the revealed rows are laid out.
            if (state.AdvancedOpen) content.QueueSort();
            SyncCustomFaces();
        };

        // Connections: how each of the four sides attaches and how far along
        // the side it reaches.
        advBox.AddChild(UiKit.SectionLabel(Loc.T("Connections")));
        customFaces = new UiToggle { Text = Loc.T("Choose how each side connects"),
            ButtonPressed = state.CustomFaces };
        advBox.AddChild(FieldBox(customFaces,
            Loc.T("Off: the game decides how each side connects from what the part is (an engine mounts by its top, a tank stacks top and bottom). On: you pick every side yourself."),
            null));
        facesBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = state.CustomFaces };
        facesBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        advBox.AddChild(facesBox);
        faceKinds = (FaceKind[])Enum.GetValues(typeof(FaceKind));
        faceLabels = faceKinds.Select(k => Loc.T(PartEditorFields.FaceKindLabel(k))).ToArray();
        RefreshFaces();
        customFaces.Toggled += OnCustomFacesToggled;
#if GARLEZA_OTHER_VERSION // another version's switch, which applies automatic sides (ApplyAutoSides) that no version here derives; OnCustomFacesToggled takes the sides as they stand
        customFaces.Toggled += on =>
        {
            // Automatic sides are applied only on the switch from off to on, not when On is set
            // again.
            var entered = on && !state.CustomFaces;
            state.CustomFaces = on;
            facesBox.Visible = on;
            if (entered) ApplyAutoSides();
        };
#endif
        refreshFaces = SyncCustomFaces;

        advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Side reach")),
            Loc.T(PartEditorFields.FaceSpanHint)));
        // Sides are listed in the order 0, 2, 3, 1. The captured index keeps each row writing its
        // own side.
        foreach (var captured in new[] { 0, 2, 3, 1 })
        {
            var spanKey = PartEditorFields.FaceSpanKey(captured);
            advBox.AddChild(owner.ChoiceLine(Loc.T(PartEditorFields.FaceSpanLabel(captured)),
                    PartEditorFields.FaceReachChoices.Select(choice => Loc.T(choice)).ToArray(),
                    (int) state.FaceReach[captured], out var reach));
            reach.Name = spanKey + "Reach";
            var spanFrom = owner.SpanFieldLine(Loc.T(
                    PartEditorFields.FaceSpanRangeLabel),
                state.FaceSpanFrom[captured], state.FaceSpanTo[captured],
                out var from, out var to);
            from.Name = spanKey + "From";
            to.Name = spanKey + "To";
            from.TextChanged += _ => state.FaceSpanFrom[captured] = from.Text.Trim();
            to.TextChanged += _ => state.FaceSpanTo[captured] = to.Text.Trim();
            var spanBox = FieldBox(spanFrom, "", ErrorLabel(spanKey));
            spanBox.Visible = state.FaceReach[captured] == PartFaceReach.Part;
            advBox.AddChild(spanBox);
            // The reach choice index is cast straight to PartFaceReach, so the choice list must
            // follow the enum's order. Index 2 must stay Range for the span box to show.
            reach.ItemSelected += i => { state.FaceReach[captured] = (PartFaceReach) i;
                spanBox.Visible = i == 2; };
        }

        // Joint: free, hinge or slider (piston rod).
        advBox.AddChild(UiKit.SectionLabel(Loc.T("Joint")));
        var kindRow = owner.ChoiceLine(Loc.T("Joint type"),
            PartEditorFields.JointKindChoices.Select(c => Loc.T(c)).ToArray(),
            (int) state.JointKind, out var kind);
        advBox.AddChild(FieldBox(kindRow, Loc.T(PartEditorFields.JointKindHint)));
        hingeBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        hingeBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        advBox.AddChild(hingeBox);
        hingeBox.AddChild(FieldRow(PartEditorFields.JointRestAngle));
        var minLine = owner.PartFieldLine(Loc.T(PartEditorFields.JointMinAngle.Label),
            state.JointMin, out var minInput);
        minInput.TextChanged += _ => state.JointMin = minInput.Text;
        hingeBox.AddChild(FieldBox(minLine,
            Loc.T(PartEditorFields.JointMinAngle.Hint),
            ErrorLabel("jointMin")));
        var maxLine = owner.PartFieldLine(Loc.T(PartEditorFields.JointMaxAngle.Label),
            state.JointMax, out var maxInput);
        maxInput.TextChanged += _ => state.JointMax = maxInput.Text;
        hingeBox.AddChild(FieldBox(maxLine,
            Loc.T(PartEditorFields.JointMaxAngle.Hint),
            ErrorLabel("jointMax")));
        hingeBox.AddChild(FieldRow(PartEditorFields.HingeServoDraw));
        sliderBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        sliderBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        advBox.AddChild(sliderBox);
        foreach (var pf in PartEditorFields.Piston) sliderBox.AddChild(FieldRow(pf));
        RefreshJointBoxes();
        // The choice index is cast straight to PartJointKind, so JointKindChoices must follow the
        // enum's order.
        kind.ItemSelected += i => { state.JointKind = (JointKind) i; RefreshJointBoxes(); };

        // Staging: a separator fires its connection apart at launch; its
        // sleeve settings decide how the cover around engines below it works.
        advBox.AddChild(UiKit.SectionLabel(Loc.T("Staging")));
        var sepToggle = new UiToggle { Text = Loc.T("Stage separator"),
            ButtonPressed = state.IsSeparator };
        advBox.AddChild(FieldBox(sepToggle,
            Loc.T("Staging fires this part: it lets go of what is attached above it and splits the craft in two."),
            null));
        sepForceBox = FieldRow(PartEditorFields.SeparationForce);
        advBox.AddChild(sepForceBox);
        sleeveBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var mirrorToggle = new UiToggle { Text = Loc.T("Stretch the sleeve picture"),
            ButtonPressed = state.SleeveStretch };
        mirrorToggle.Toggled += on => state.SleeveStretch = on;
        sleeveBox.AddChild(FieldBox(mirrorToggle,
            Loc.T("The cover drawn around engines below this separator; its pictures are under MORE PICTURES. On: one copy is painted across the whole cover. Off: it repeats every grid row."),
            null));
        var openToggle = new UiToggle { Text = Loc.T("Open frame"),
            ButtonPressed = state.SleeveOpen };
        openToggle.Toggled += on => state.SleeveOpen = on;
        sleeveBox.AddChild(FieldBox(openToggle,
            Loc.T("Air passes through the cover (struts, not a shell), so the engines inside meet the airflow and reentry heat as if it were not there."),
            null));
        advBox.AddChild(sleeveBox);
        sepForceBox.Visible = state.IsSeparator;
        sleeveBox.Visible = state.IsSeparator;
        sepToggle.Toggled += on => { state.IsSeparator = on;
            sepForceBox.Visible = on; sleeveBox.Visible = on; content.QueueSort();
            refreshMoreArt(); refreshFaces(); };

        // Special roles: extra meaning a part may carry beyond its abilities.
        advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Special roles")),
            Loc.T("Extra meaning the game gives a part. Most parts need none.")));
        foreach (var (tag, label, hint) in PartEditorFields.Roles)
        {
            var capturedTag = tag;
            var toggle = new UiToggle { Text = Loc.T(label),
                ButtonPressed = state.Roles.Contains(capturedTag) };
            toggle.Name = "partRole_" + tag;
            toggle.Toggled += on =>
            {
                if (on) state.Roles.Add(capturedTag); else state.Roles.Remove(capturedTag);
                SyncCustomFaces();
            };
            advBox.AddChild(FieldBox(toggle, Loc.T(hint)));
        }

        var extTag = owner.PartFieldLine(Loc.T("Other tags"), state.ExtraTagsText, out var extTagInput);
        extTagInput.Name = "extraTags";
        extTagInput.TextChanged += _ => state.ExtraTagsText = extTagInput.Text;
        advBox.AddChild(FieldBox(extTag,
            Loc.T("Comma-separated tags for mod-specific labels. Built-in special roles use the switches above. A new tag alone adds no behavior.")));
        var overlapToggle = new UiToggle { Text = Loc.T("Can overlap other parts"),
            ButtonPressed = state.AllowsPartOverlap };
        overlapToggle.Name = "partAllowsOverlap";
        overlapToggle.Toggled += on => state.AllowsPartOverlap = on;
        advBox.AddChild(FieldBox(overlapToggle,
            Loc.T("The builder lets it sit on top of other parts, like a ladder or a light on a hull.")));

        // Heat details: how the part warms up and cools down.
        advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Heat details")),
            Loc.T("How the part warms up and cools down. The defaults suit ordinary metal parts.")));
        foreach (var tf in PartEditorFields.Thermal) advBox.AddChild(FieldRow(tf));

        advBox.AddChild(UiKit.SectionLabel(Loc.T("Asteroids and helper pieces")));
        var natural = new UiToggle { Text = Loc.T("Natural object (asteroid, not in the builder)"),
            ButtonPressed = state.NaturalObject };
        advBox.AddChild(natural);
        advBox.AddChild(UiKit.BodyLabel(Loc.T("Hides the part from the builder palette and offers it in Body Studio's ASTEROIDS tab as a placeable rock. It changes nothing else: leave the abilities off for an inert rock, and give it a picture, a drawn shape and a relative density above 1 if it should sink."),
            11, AppTheme.TextSecondary));
        natural.Toggled += on =>
        {
            state.NaturalObject = on;
            // Only turning it on applies the rock defaults of a 10×10 size and 3500 dry mass.
            // Turning it off leaves the values as they are.
            if (on)
            {
                state.Values["width"] = state.Values["height"] = state.CommittedText["width"] = state.CommittedText["height"]
                    = fieldInputs["width"].Text = fieldInputs["height"].Text = "10";
                sizeError.Text = "";
                state.Values["dryMass"] = state.CommittedText["dryMass"] = fieldInputs["dryMass"].Text = "3500";
                HideError("dryMass");
            }
            RefreshPreview();
        };
        var hiddenToggle = new UiToggle { Text = Loc.T("Hidden from the builder"),
            ButtonPressed = state.HiddenFromBuilder };
        hiddenToggle.Toggled += on => state.HiddenFromBuilder = on;
        advBox.AddChild(FieldBox(hiddenToggle,
            Loc.T("For helper pieces another part places, like the end of a winch cable. Players cannot pick it in the builder.")));

        // Drawing order overrides: which parts this one is painted over where
        // they meet.
        advBox.AddChild(UiKit.SectionLabel(Loc.T("Drawing order")));
        // The first four choices line up with these bands, and null means automatic. Any index
        // past them selects the authored band kept below.
        layerBands = new int?[] { null, 0, 100, 200 };
        var layerChoices = new List<string>
        {
            Loc.T("Automatic (from what the part is)"),
            Loc.T("With the hull"),
            Loc.T("Over the hull, like side-mounted RCS"),
            Loc.T("With fairings and cargo bays")
        };
        var layerIndex = Array.IndexOf(layerBands, state.RenderLayer);
        if (layerIndex < 0)
        {
            // An authored band this editor does not name: show it as is and
            // keep it rather than silently rewriting the part's mod file.
            layerChoices.Add(Loc.F("As authored ({0})", state.RenderLayer));
            layerIndex = layerChoices.Count - 1;
        }
        authoredLayer = state.RenderLayer;
        var layerRow = owner.ChoiceLine(Loc.T("Drawn"), layerChoices.ToArray(),
            layerIndex, out var layerChoice);
        layerChoice.ItemSelected += i =>
        {
            // The extra "As authored" entry maps back to the value the part was loaded with, so
            // that value is kept unchanged.
            state.RenderLayer = i < layerBands.Length ? layerBands[i] : authoredLayer;
        };
        advBox.AddChild(FieldBox(layerRow,
            Loc.T("Which parts this one is painted over where they meet. Automatic suits almost every part.")));

        var aliasesLine = owner.PartFieldLine(Loc.T("Old part ids"),
            state.AliasesText, out var aliasesInput);
        aliasesInput.PlaceholderText = Loc.T("none");
        aliasesInput.TextChanged += _ => state.AliasesText = aliasesInput.Text;
        advBox.AddChild(FieldBox(aliasesLine, Loc.T("If this part had another id in an earlier version of the mod, list it here, separated by commas, so saved rockets still find it.")));

        advBox.AddChild(UiKit.SectionLabel(Loc.T("Builder settings")));
        var customSettings = new UiToggle { Text = Loc.T("Choose the settings rows"),
            ButtonPressed = state.Settings != null };
        advBox.AddChild(FieldBox(customSettings,
            Loc.T("Off: the builder shows the settings the part's abilities need (fuel load, cluster size, lights, ...). On: reorder, rename, narrow the range of or hide those rows. It cannot add settings the part has no ability for, and rows for abilities you tick later must be added here with ADD ROW.")));
        settingsBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        settingsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        advBox.AddChild(settingsBox);
        customSettings.Toggled += OnSettingsToggled;
        RebuildSettings();

        // Compound part: placing it also places other parts with it.
        advBox.AddChild(UiKit.SectionLabel(Loc.T("Placed with it")));
        var compToggle = new UiToggle { Text = Loc.T("Places other parts with it"),
            ButtonPressed = state.Compound != null };
        advBox.AddChild(FieldBox(compToggle,
            Loc.T("Placing this part in the builder also places these parts, like the winch's cable and hook. Each is an ordinary part (from this mod or the game) at its own size: its bottom-left corner sits a whole number of grid cells from this part's bottom-left corner, and it turns and mirrors with this part.")));
        compoundBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        compoundBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        advBox.AddChild(compoundBox);
        // The four turns an attached part can take.
        turnLabels = [Loc.T("Upright"),
                     Loc.T("Turned right"),
                     Loc.T("Upside down"),
                     Loc.T("Turned left")];
        compToggle.Toggled += OnCompoundToggled;
        RebuildCompound();

        RebuildAbilityFields();
        UpdateAbilityWarnings();

        // Reopening after a size editor or schematic returns to the editing
        // position the author left.
        if (resume != null && familyState.EditorScroll > 0)
        {
            RestoreEditorScroll();
        }
        if (familyState.OpeningNote is { } opening)
        {
            // The note is cleared before it is shown, so it appears once per opening.
            familyState.OpeningNote = null;
            SetStatus(opening, false);
        }

        // A resumed opening keeps the fingerprint of the session it continues. Recomputing it here
        // would count the unsaved edits carried in the resumed state as clean.
        editorSession.CleanFingerprint = cleanFingerprint
            ?? FamilyFingerprint();
        cleanScope = ScopeFingerprint();

        // Leaving asks first when the part has unsaved changes.
        owner.AddEditorCancelAction(overlay, null, ConfirmLeave);
        // SAVE builds and checks the part, writes it with its sprite into the draft and returns to it.
        AddEditorAction(overlay, Loc.T("SAVE"), true).Pressed += SaveAndReturn;
#if GARLEZA_OTHER_VERSION // another version's leave and save: image-edit rollback, part-id occurrences, renderer stamps and sprite families (PartEditDiscardGuard, PartDraftCodec, PartIdSelector, RendererRegistry) that no version here has; ConfirmLeave and SaveAndReturn leave and save this one
        // Both paths restore the opening's image edits before closing or asking. A kept-editing
        // answer therefore starts from the preview as it was at opening.
        AddEditorCancelAction(overlay, null, () =>
        {
            if(!PartEditDiscardGuard.IsDirty(editorSession.CleanFingerprint, partEditorFingerprint(familyState)))
            {
                RestoreOpeningImageEdits();
                SettleCurrentPreviewIntent();
                overlay.QueueFree();
                return;
            }
            // An unsaved pick registers a preview-only scratch sprite; abandoning
            // the draft restores what the preview showed when the editor opened.
            RestoreOpeningImageEdits();
            SettleCurrentPreviewIntent();
            ShowConfirm(PartEditDiscardGuard.Nudge, PartEditDiscardGuard.StayEditing,
                () => overlay.QueueFree(), PartEditDiscardGuard.KeepCleanup,
                PartEditDiscardGuard.Discard);
        });
        AddEditorAction(overlay, Loc.T("SAVE"), true).Pressed += () =>
        {
            // First-save id inference keeps its author-visible marker stable;
            // editing a version's label must not reroute the row's storage.
            var familyNameId = MakeChildId(draftId, "part", state.Name,
                OtherPartIds(draftId, index));
            // An existing row keeps its id whatever the name now says. Only a new part takes the
            // name-derived id.
            var partId = existing != null ? existing.Id : familyNameId;
            // A selected sprite wins. Otherwise carry the part's saved sprite
            // forward under its new id.
            var renamedSprite = state.PendingSprite == null
                && state.InheritedArtId == null && variantRow == null
                ? _drafts.ReadPartSprite(draftId, existingPartId)
                : null;
            // A zero-length sprite counts as no sprite.
            if (renamedSprite != null && renamedSprite.Length == 0)
                renamedSprite = null;
                // All discard lists owned by this editor session.
            var deferred = new List<string>();
            var superseded = new List<string>();
            var renamedVariants = new List<byte[]>();
            List<string>? standalonePrimaries = null;
            // Carrying the sprite family fills superseded, renamedVariants and
            // standalonePrimaries, and only runs when the picture was neither picked nor removed
            // and no art was inherited.
            var renamedFamily = state.PendingSprite == null
                && !state.SpriteCleared && familyState.InheritedArtId == null
                && TryCarrySpriteFamily(existingPartId, partId,
                    superseded, renamedVariants,
                    out standalonePrimaries);
            // Only a cargo bay reads its first cargo field, rounded to a whole number, for example
            // 2.6 → 3. A missing value reads as 0.
            var categoryInput = state.Category == PartCategory.CargoBay
                ? (int) Math.Round(_inputRead(CargoFields[0].Key) ?? 0) : 0;
            var categoryResult = PartCategoryRules.Resolve(_abilityMetrics(state.Abilities), state.Category, categoryInput);
            state.Category = categoryResult.Category;
            if (state.CustomFaces) ApplyAutoSides();
            var v = PartDraftCodec.ApplyTo(draftId, state, index, partId, preview.GetPieceRects());
            // The collider rect is written back when the wheel collider editor is open now, or was
            // open for this scope earlier.
            if (!v.HasErrors && (state.WheelColliderOpen
                || ((variantRow ?? familyState.VoDefaults) is { } previousCollider
                && previousCollider.WheelColliderOpen)))
            {
                var savedCollider = (PartLocalRect?) ((CollidersJsonOk) v).Ok.Colliders?.FirstOrDefault()?.Rect;
                (variantRow ?? familyState.VoDefaults!).WheelColliderRect = savedCollider;
            }
            // After a version saves, its working copy becomes the new clean state. A later save
            // then compares against it and not against the original load.
            if (!v.HasErrors && variantRow != null)
            {
                variantRow.SyncFrom(state);
                // The working copy becomes that version's clean state, so a
                // later save does not compare it against its original load.
                editorSession.CleanFingerprint = partEditorFingerprint(familyState);
                cleanScope = PartEditorModel.EditScopeFingerprint(state);
            }
            if (!v.HasErrors && index == null)
            {
                RebaseOpeningForCreatedPart(v);
                if (renamedFamily)
                {
                    // Pick the id the carried sprite family is stored under.
                    var familyOccurrence = PartIdSelector.Primary(
                        PartIdSelector.RootedOccurrencePattern.Match(partId).Success,
                        PartIdSelector.TryRead(partId, out _, out var familyQualifier)
                            && familyQualifier.Length == 1
                            && familyQualifier[0] is >= 'a' and <= 'i');
                    var variantCount = familyState.Variants.Count;
                    // The count asked for covers every version plus every standalone primary
                    // carried with the family.
                    var familyOccurrencesExhausted = PartIdSelector.OccurrencesExhausted(
                        v.RootedOccurrenceClaimedHead, partId, familyOccurrence,
                        variantCount + (standalonePrimaries?.Count ?? 0));
                    var baseOccupied = familyOccurrence
                        && GarleZa.Save.OccurrenceIdentity.SpelledBaseOccupied(partId, variantCount);
                    var finalLegacyOccurrence = baseOccupied || (familyOccurrence
                        && (v.RootedOccurrenceClaimedHead == PartIdSelector.LastOccurrenceQualifier
                            || variantCount == PartIdSelector.MaxOccurrenceQualifier));
                    // An exhausted family no longer takes the occurrence form, and the chain below
                    // then keeps the plain id.
                    familyOccurrence = familyOccurrence && !familyOccurrencesExhausted;
                    // Precedence runs from exhausted (keep the id), to the next free occurrence
                    // qualifier, to the final legacy occurrence (keep the id), to a revision-label
                    // storage id, and finally to the id as is.
                    var required = familyOccurrencesExhausted ? partId
                        : familyOccurrence ? PartIdSelector.OccurrenceId(partId,
                            PartIdSelector.NextOccurrenceQualifier(
                                v.RootedOccurrenceClaimedHead, partId, count: variantCount))
                        : finalLegacyOccurrence ? partId
                        : state.PartIdChoice == PartIdChoice.RevisionLabel && partId.Length > 0 ? PartDraftCodec.StorageIdFor(partId, familyState.Name)
                        : partId;
                    // The deferred cleanup list is filled only when the id stays unchanged.
                    if (required == partId)
                    {
                        if (renamedSprite != null) deferred.Add(partId);
                        if (standalonePrimaries != null) deferred.AddRange(standalonePrimaries);
                        if (renamedVariants.Count > 0)
                        {
                            var key = RendererRegistry.KeyFromStamp(renamedVariants[0])!;
                            var declared = familyState.Variants.Select(row => row.TextureRef).ToArray();
                            var primary = RendererRegistry.BaseArtIdFrom(key.Primary);
                            var extending = familyState.Variants.Count > 0
                                && (declared.Contains(key.Primary) || declared.Contains(primary))
                                && key.Additions.All(key.Additions.Contains);
                            for (var k = 0; k < familyState.Variants.Count; k++)
                            {
                                // Only versions with neither their own sprite nor their own
                                // texture get the carried stamp appended, keyed by their index k.
                                var shouldExtend = extending
                                    && familyState.Variants[k].VoSprite == null
                                    && familyState.Variants[k].TextureRef == null;
                                if (shouldExtend)
                                {
                                    familyState.Variants[k].VoSprite =
                                        RendererRegistry.AppendedStamps(
                                            RendererRegistry.WithVariantVersion(renamedVariants[k], k),
                                            PartDraftCodec.Segmented(
                                                familyState.Variants[k].VoArtAppended));
                                }
                            }
                            deferred.Add(partId);
                        }
                    }
                    // The row is marked authored with both the old and the new id before partId is
                    // overwritten.
                    v.Part.Id = required;
                    MarkPartIdRowAuthored(_drafts.GetMod(draftId) ?? throw new InvalidOperationException("expected a loaded draft"),
                        partId, required);
                    partId = required; v.Occurrence = required;
                }
                else
                {
                    // Without a carried sprite family, the art is written and its revision stamped
                    // straight away.
                    WriteModArt(draftId); StampPartArtRevision(draftId, partId);
                }
            }
            else if (!v.HasErrors)
            {
                // A stock override starts from the stock part's art. An edited row starts from its
                // parsed art. A row that failed to parse has none.
                var sourceArt = isStockOverride
                    ? PartEditorModel.StockArtId(stockOverride!)
                    : existing == null ? null : PartDraftCodec.EffectiveArtId(existing);
                // Start the exclusion from exactly the inherited artwork this
                // save supersedes, not the entire source, which also contains
                // the newly selected picture just written above.
                if (sourceArt != null)
                {
                    _drafts.DiscardPartSpriteNamespace(draftId, partId, sourceArt);
                }
                HandleVariantSpriteInheritance(draftId, partId, familyState);
                _drafts.ClearPartFiles(draftId, partId);
                CleanupSpriteFiles(draftId, deferred.ToArray(), superseded.ToArray());
                // Superseded refs are dropped from the deferred replacement on success and on
                // failure alike.
                foreach (var carriedRef in superseded)
                {
                    _deferParsedArtReplacement.Discard(draftId, carriedRef);
                }
                WriteModArt(draftId); StampPartArtRevision(draftId, partId);
                // A version's save persists the whole family. A shared-scope save persists just
                // this part's draft.
                if (variantRow != null)
                {
                    PersistPartFamilyNow();
                }
                else
                {
                    SavePartDraftNow();
                }
            }
            else
            {
                CleanupSpriteFiles(draftId, deferred.ToArray(), superseded.ToArray());
                foreach (var carriedRef in superseded)
                {
                    _deferParsedArtReplacement.Discard(draftId, carriedRef);
                }
            }
            (variantRow == null ? v : PersistPartFamilyNow())
                .ApplyAndRevertFailures();
            editorSession.PendingImageDelete = null;
            ReportPreviewOnlyImageWorkAfterSave();
            editorSession.OpeningImageWork = null; overlay.QueueFree();
        };
#endif

        // This runs last, once every control of this opening exists to reflect the restored
        // deletes.
        if (pendingImageDelete != null)
        {
            PendingImageDelete(pendingImageDelete);
        }
    }
    }
}
