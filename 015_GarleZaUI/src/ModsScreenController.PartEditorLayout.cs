using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

// The part editor's page: the preview with its transport and snap chips, then the form's sections
// (part, versions, abilities, pictures, physical, sizes and scaling, collision, ability options,
// advanced), each wired to the handlers of the editor scope (mp) that ShowPartEditor creates.
internal sealed partial class ModsScreenController
{
    private sealed partial class mp
    {
        internal void Build(VBoxContainer panel, bool stackEditor, Vector2 viewport)
        {
            // These maps hold the controls built by this opening only.
            errorLabels = new Dictionary<string, Label>();
            fieldInputs = new Dictionary<string, LineEdit>();
            nozzleError = null;
            sizeError = null;
            refreshScope = null;
            hasVersions = familyState.Variants.Count > 0;

            // ── preview ──
            var previewFrame = new PanelContainer();
            previewFrame.AddUiStyleboxOverride("panel", ModRowStyle(AppTheme.Accent, 0.02f, 0.10f));
            var previewColumn = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            };
            previewColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            previewScope = UiKit.BodyLabel(!hasVersions ? Loc.T("Preview")
                : variantRow == null ? Loc.T("Shared defaults · reference size")
                : Loc.F("This version · {0}", variantRow.Label), 11, AppTheme.TextSecondary);
            previewColumn.AddChild(previewScope);
            preview.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            preview.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            previewColumn.AddChild(preview);
            transport = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = false };
            transport.AddThemeConstantOverride("separation", 6);
            playBtn = new HudButton
            {
                Text = Loc.T("STOP"), Outlined = true, Cut = 1f, ClipText = false,
                CustomMinimumSize = new Vector2(AppTheme.S(64), AppTheme.S(30)),
            };
            playBtn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
            timeline = new HSlider
            {
                MinValue = 0, MaxValue = 1, Step = 0.001, Value = preview.DeployFraction,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, AppTheme.S(22)),
            };
            playBtn.Pressed += TogglePlay;
            preview.DeployPlayingChanged += OnPlayingChanged;
            preview.DeployFractionChanged += OnDeployTime;
            timeline.ValueChanged += OnTimelineChanged;
            transport.AddChild(playBtn);
            transport.AddChild(timeline);
            previewColumn.AddChild(transport);
            previewColumn.AddChild(UiKit.SansLabel(Loc.T("Drag the corners to resize"), 11, AppTheme.TextSecondary));
            // The opening snap step comes from the smaller side of the previewed size.
            PartDef previewSize = owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate);
            preview.SnapStepMetres = PartEditSnap.OpeningStep(Math.Min(previewSize.Width, previewSize.Height));
            previewColumn.AddChild(PartEditSnapChips.Build(preview.SnapStepMetres, OnSnapStepChanged));
            previewFrame.AddChild(previewColumn);
            preview.AllowPieceEdit = true;
            preview.PieceRectEdited += OnPieceMoved;
            preview.SizeEdited += OnResized;
            // Letting go of a resize commits the gesture: moved content rebuilds its rows.
            preview.ResizeEnded += ApplyResizedContent;

            content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            if (stackEditor)
            {
                // Tablets and phones: the preview drops into a disclosure above the fields.
                previewFrame.CustomMinimumSize = new Vector2(0,
                    Mathf.Max(AppTheme.S(200), Mathf.Min(AppTheme.S(320), viewport.Y * 0.4f)));
                var previewDisclosure = UiKit.Disclosure(Loc.T("Preview"), familyState.PreviewOpen);
                previewDisclosure.Name = "partPreviewDisclosure";
                previewDisclosure.ExpandedChanged += OnPreviewToggled;
                previewDisclosure.Body.AddChild(previewFrame);
                panel.AddChild(previewDisclosure);
                panel.AddChild(content);
            }
            else
            {
                // Side by side: only the field column scrolls, so the preview stays in view.
                var modalWork = new HBoxContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                };
                modalWork.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
                overlay.DisableContentScroll();
                panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
                panel.AddChild(modalWork);
                var scroll = new DragScroll
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                    MouseDragScroll = !AppTheme.IsDesktop,
                };
                scroll.AddChild(content);
                ScrollEdgeFade.Attach(scroll, content);
                modalWork.AddChild(scroll);
                previewFrame.CustomMinimumSize = new Vector2(AppTheme.S(320), 0);
                previewFrame.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
                modalWork.AddChild(previewFrame);
            }

            // ── part ──
            content.AddChild(owner.DraftSectionHeader(hasVersions ? Loc.T("SHARED SETTINGS") : Loc.T("PART")));
            content.AddChild(owner.PartFieldLine(Loc.T("Part name"), familyState.Name, out LineEdit nameInput));
            nameInput.Name = "partFamilyName";
            nameInput.PlaceholderText = Loc.T("What the builder calls it");
            nameInput.TextChanged += SetName;
            nameInput.TextChanged += ClearStatus;
            Control categoryLine = owner.PartFieldLine(Loc.T("Builder category"), familyState.BuilderCategory, out LineEdit categoryInput);
            categoryInput.Name = "partBuilderCategory";
            categoryInput.PlaceholderText = Loc.T("Automatic");
            categoryInput.MaxLength = 24;
            categoryInput.TextChanged += SetCategory;
            content.AddChild(FieldBox(categoryLine,
                Loc.T("The builder tab that lists this part. Empty sorts it by its abilities. Type a built-in tab such as Engines or Station to move it there, or a new name to give your mod's parts a tab of their own.")));
            AddDescriptionField();

            // ── versions: the shared defaults, or one version's own values ──
            if (hasVersions)
            {
                content.AddChild(owner.DraftSectionHeader(Loc.T("EDIT PROPERTIES")));
                versionPicker = new OptionButton
                {
                    Name = "partVariantPicker", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    FitToLongestItem = false, ClipText = true,
                };
                foreach (PartVariantRow candidate in familyState.Variants)
                    versionPicker.AddItem(candidate.Label);
                versionPicker.Select(variantRow == null ? -1 : familyState.SelectedVariant);
                if (variantRow == null)
                    versionPicker.Text = Loc.T("Choose a version to customize");
                versionPicker.ItemSelected += OnVersionSelected;
                content.AddChild(versionPicker);
                scopeHeading = UiKit.SectionLabel(variantRow == null ? Loc.T("Shared default properties")
                    : Loc.F("Only this version: {0}", variantRow.Label));
                scopeHeading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                scopeHeading.Name = "partPropertyScope";
                content.AddChild(scopeHeading);
                refreshScope = RefreshVersionLabels;
                if (variantRow != null)
                {
                    content.AddChild(UiKit.OutlinedButton(Loc.T("EDIT SHARED DEFAULTS"), SelectNoVersion));
                    Control versionName = owner.PartFieldLine(variantRow.Key != null ? Loc.T("Configuration name") : Loc.T("Version name"),
                        state.Name, out LineEdit versionNameInput);
                    versionNameInput.TextChanged += OnNameChanged;
                    content.AddChild(versionName);
                    if (variantRow.Key != null)
                    {
                        Control keyLine = owner.PartFieldLine(Loc.T("Configuration key"), variantRow.Key, out LineEdit keyInput);
                        keyInput.TextChanged += OnKeyChanged;
                        content.AddChild(FieldBox(keyLine,
                            Loc.T("Used in files and saves. Change it only before players use this part.")));
                    }
                    var overridesRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    overridesRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
                    overridesRow.AddChild(UiKit.OutlinedButton(Loc.T("RESET VERSION OVERRIDES"), ConfirmResetOverrides));
                    overridesRow.AddChild(UiKit.OutlinedButton(Loc.T("EDIT OVERRIDES JSON"), OpenOverridesEditor));
                    content.AddChild(overridesRow);
                }
            }

            // ── abilities ──
            content.AddChild(owner.DraftSectionHeader(Loc.T("ABILITIES")));
            content.AddChild(UiKit.BodyLabel(Loc.T("What this part can do. Most mixes work, and a note appears below when one cannot. Plain structure (trusses, adapters) needs none."),
                11, AppTheme.TextSecondary));
            var abilityRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            abilityRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
            abilityRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
            content.AddChild(abilityRow);
            foreach (PartAbility ability in PartEditorModel.AbilityEditorOrder())
            {
                PartAbility captured = ability;
                var (label, hint) = PartEditorFields.AbilityInfo(captured);
                Button chip = AbilityChip(label, hint, state.Abilities.Contains(captured));
                chip.Toggled += on =>
                {
                    if (on) state.Abilities.Add(captured);
                    else state.Abilities.Remove(captured);
                    // The ability options, the connections and the preview all follow the ticked
                    // abilities.
                    RebuildAbilityFields();
                    refreshFaces();
                    RefreshPreview();
                };
                abilityRow.AddChild(chip);
            }
            abilityWarnings = UiKit.SansLabel("", 10, AppTheme.WarningBright);
            abilityWarnings.Name = "partAbilityWarnings";
            abilityWarnings.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            abilityWarnings.Visible = false;
            content.AddChild(abilityWarnings);

            // ── pictures ──
            content.AddChild(owner.DraftSectionHeader(Loc.T("PICTURES"), Loc.T("+ ADD"), InvokeAddPicture));
            content.AddChild(UiKit.BodyLabel(Loc.T("The part's art. The base picture fills the part; ADD more pictures (yours or built-in art) and drag them in the preview to compose a custom part."),
                11, AppTheme.TextSecondary));
            spriteLabel = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
            noPictureHint = UiKit.SansLabel(Loc.T("No picture yet: the part is drawn as a pink placeholder until you CHOOSE a base picture or ADD pictures."),
                10, AppTheme.WarningBright);
            noPictureHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // The label runs from a new pick, to removed, to copied, to a saved sprite, then to a
            // version's own or the shared picture while a preview sprite is registered.
            content.AddChild(owner.SpriteRow(state.PendingSprite != null ? Loc.T("(selected)")
                    : state.SpriteCleared ? Loc.T("(removed)")
                    : state.InheritedArtId != null ? Loc.T("(copied)")
                    : state.HasSavedSprite ? Loc.T("(existing)")
                    : variantRow == null || !PartSpriteCache.Contains(PreviewSpriteId) ? Loc.T("none")
                    : variantRow.OverridesJson is { } spriteOv && JsonNode.Parse(spriteOv) is JsonObject spriteOvJo
                        && spriteOvJo.ContainsKey("texture") ? Loc.T("(version override)")
                    : Loc.T("(shared picture)"),
                spriteLabel, PickBasePicture, ClearBaseSprite, Loc.T("Base picture"), null, Loc.T("CHOOSE"), OpenShineEditor));
            content.AddChild(noPictureHint);
            picturesBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            picturesBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            content.AddChild(picturesBox);
            addPictureAction = LoadMovablePictureFromImage;
            Draw();
            UpdateNoPictureHint();
            moreArt = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            content.AddChild(moreArt);
            refreshMoreArt = RebuildMoreArt;
            RebuildMoreArt();

            // ── physical: the universal base fields ──
            content.AddChild(owner.DraftSectionHeader(Loc.T("PHYSICAL")));
            foreach (PartEditorFields.Field f in PartEditorFields.Universal)
                content.AddChild(FieldRow(hasVersions && variantRow == null && f.Key is "width" or "height"
                    ? f with { Label = Loc.F("Reference {0}", Loc.T(f.Label).ToLowerInvariant()) }
                    : f));
            // Stretching a size rebuilds the pictures, then the fields that hold positions.
            afterStretch = RefreshPicturesThenAbilities;

            // ── sizes and scaling ──
            content.AddChild(owner.DraftSectionHeader(Loc.T("SIZES AND SCALING")));
            PartPreviewGroup(content);

            // ── collision ──
            content.AddChild(owner.DraftSectionHeader(Loc.T("COLLISION")));
            colliderStatus = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
            colliderStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            colliderStatus.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            colliderHint = UiKit.SansLabel("", 10, AppTheme.TextSecondary);
            colliderHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            RefreshLiveColliderReadout();
            BoxContainer colliderRow = UseCompactEditorLayout ? new VBoxContainer() : new HBoxContainer();
            colliderRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            colliderRow.AddChild(owner.SectionHeaderButton(Loc.T("DRAW SHAPE"), OpenColliderFromEditor, 124));
            colliderRow.AddChild(colliderStatus);
            content.AddChild(colliderRow);
            content.AddChild(colliderHint);

            // ── ability options ──
            categoryHeader = owner.DraftSectionHeader(Loc.T("ABILITY OPTIONS"));
            content.AddChild(categoryHeader);
            categoryBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            categoryBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            content.AddChild(categoryBox);

            BuildAdvanced();
            RebuildAbilityFields();

            owner.AddEditorCancelAction(overlay, null, ConfirmLeave);
            AddEditorAction(overlay, Loc.T("SAVE"), true).Pressed += SaveAndReturn;
            RefreshPreview();
        }

        /// <summary>Everything a plain building part never needs, behind one toggle.</summary>
        private void BuildAdvanced()
        {
            advToggle = new HudButton
            {
                Text = AdvancedTitle(state.AdvancedOpen), Outlined = true, Cut = 2f, ClipText = false,
                CustomMinimumSize = new Vector2(0, AppTheme.S(30)),
            };
            advToggle.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
            advToggle.Pressed += ToggleAdvanced;
            content.AddChild(advToggle);
            content.AddChild(UiKit.BodyLabel(Loc.T("Connections, joints (hinge and slider), staging, special roles such as landing gear and ladders, heat details, asteroids and helper pieces."),
                10, AppTheme.TextSecondary));
            advBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = state.AdvancedOpen };
            advBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            content.AddChild(advBox);

            // Connections: how each side attaches and how far along it reaches.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Connections")));
            customFaces = new UiToggle { Text = Loc.T("Choose how each side connects"), ButtonPressed = state.CustomFaces };
            customFaces.Toggled += OnCustomFacesToggled;
            advBox.AddChild(FieldBox(customFaces,
                Loc.T("Off: the game decides how each side connects from what the part is (an engine mounts by its top, a tank stacks top and bottom). On: you pick every side yourself.")));
            facesBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = state.CustomFaces };
            facesBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            advBox.AddChild(facesBox);
            faceKinds = Enum.GetValues<FaceKind>();
            faceLabels = faceKinds.Select(kind => Loc.T(PartEditorFields.FaceKindLabel(kind))).ToArray();
            RefreshFaces();
            refreshFaces = SyncCustomFaces;
            advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Side reach")), PartEditorFields.FaceSpanHint));
            foreach (int face in new[] { 0, 2, 3, 1 })
            {
                int captured = face;
                advBox.AddChild(owner.ChoiceLine(PartEditorFields.FaceSpanLabel(captured), PartEditorFields.FaceReachChoices,
                    (int)state.FaceReach[captured], out OptionButton reach));
                Control spanLine = owner.SpanFieldLine(PartEditorFields.FaceSpanRangeLabel, state.FaceSpanFrom[captured],
                    state.FaceSpanTo[captured], out LineEdit from, out LineEdit to);
                from.TextChanged += text => state.FaceSpanFrom[captured] = text.Trim();
                to.TextChanged += text => state.FaceSpanTo[captured] = text.Trim();
                Control spanBox = FieldBox(spanLine, "", ErrorLabel(PartEditorFields.FaceSpanKey(captured)));
                // Only "Part of the side" takes a start and an end.
                spanBox.Visible = state.FaceReach[captured] == PartFaceReach.Part;
                advBox.AddChild(spanBox);
                reach.ItemSelected += i =>
                {
                    state.FaceReach[captured] = (PartFaceReach)i;
                    spanBox.Visible = state.FaceReach[captured] == PartFaceReach.Part;
                };
            }

            // Joint: welded, hinge or slider.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Joint")));
            Control kindRow = owner.ChoiceLine(Loc.T("Joint type"), PartEditorFields.JointKindChoices, (int)state.JointKind,
                out OptionButton jointKind);
            jointKind.ItemSelected += OnJointKindSelected;
            advBox.AddChild(FieldBox(kindRow, PartEditorFields.JointKindHint));
            hingeBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            hingeBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            advBox.AddChild(hingeBox);
            hingeBox.AddChild(FieldRow(PartEditorFields.JointRestAngle));
            Control minLine = owner.PartFieldLine(Loc.T(PartEditorFields.JointMinAngle.Label), state.JointMin, out LineEdit minInput);
            minInput.TextChanged += OnJointMinChanged;
            hingeBox.AddChild(FieldBox(minLine, Loc.T(PartEditorFields.JointMinAngle.Hint), ErrorLabel("jointMin")));
            Control maxLine = owner.PartFieldLine(Loc.T(PartEditorFields.JointMaxAngle.Label), state.JointMax, out LineEdit maxInput);
            maxInput.TextChanged += OnJointMaxChanged;
            hingeBox.AddChild(FieldBox(maxLine, Loc.T(PartEditorFields.JointMaxAngle.Hint), ErrorLabel("jointMax")));
            hingeBox.AddChild(FieldRow(PartEditorFields.HingeServoDraw));
            sliderBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            sliderBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            advBox.AddChild(sliderBox);
            foreach (PartEditorFields.Field piston in PartEditorFields.Piston)
                sliderBox.AddChild(FieldRow(piston));
            RefreshJointBoxes();

            // Staging: a separator, and the sleeve it draws around engines below it.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Staging")));
            var separator = new UiToggle { Text = Loc.T("Stage separator"), ButtonPressed = state.IsSeparator };
            separator.Toggled += OnSeparatorToggled;
            advBox.AddChild(FieldBox(separator,
                Loc.T("Staging fires this part: it lets go of what is attached above it and splits the craft in two.")));
            sepForceBox = FieldRow(PartEditorFields.SeparationForce);
            advBox.AddChild(sepForceBox);
            sleeveBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var stretch = new UiToggle { Text = Loc.T("Stretch the sleeve picture"), ButtonPressed = state.SleeveStretch };
            stretch.Toggled += OnSleeveStretchToggled;
            sleeveBox.AddChild(FieldBox(stretch,
                Loc.T("The cover drawn around engines below this separator; its pictures are under MORE PICTURES. On: one copy is painted across the whole cover. Off: it repeats every grid row.")));
            var open = new UiToggle { Text = Loc.T("Open frame"), ButtonPressed = state.SleeveOpen };
            open.Toggled += OnSleeveOpenToggled;
            sleeveBox.AddChild(FieldBox(open,
                Loc.T("Air passes through the cover (struts, not a shell), so the engines inside meet the airflow and reentry heat as if it were not there.")));
            advBox.AddChild(sleeveBox);
            sepForceBox.Visible = state.IsSeparator;
            sleeveBox.Visible = state.IsSeparator;

            // Special roles and tags.
            advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Special roles")),
                Loc.T("Extra meaning the game gives a part. Most parts need none.")));
            foreach (var (tag, label, hint) in PartEditorFields.Roles)
            {
                string capturedTag = tag;
                var role = new UiToggle { Text = Loc.T(label), ButtonPressed = state.Roles.Contains(capturedTag), Name = "partRole_" + tag };
                role.Toggled += on =>
                {
                    if (on) state.Roles.Add(capturedTag);
                    else state.Roles.Remove(capturedTag);
                    refreshFaces();
                };
                advBox.AddChild(FieldBox(role, Loc.T(hint)));
            }
            Control tags = owner.PartFieldLine(Loc.T("Other tags"), state.ExtraTagsText, out LineEdit tagsInput);
            tagsInput.Name = "extraTags";
            tagsInput.TextChanged += OnExtraTagsChanged;
            advBox.AddChild(FieldBox(tags,
                Loc.T("Comma-separated tags for mod-specific labels. Built-in special roles use the switches above. A new tag alone adds no behavior.")));
            var overlap = new UiToggle { Text = Loc.T("Can overlap other parts"), ButtonPressed = state.AllowsPartOverlap, Name = "partAllowsOverlap" };
            overlap.Toggled += OnAllowsOverlapToggled;
            advBox.AddChild(FieldBox(overlap,
                Loc.T("The builder lets it sit on top of other parts, like a ladder or a light on a hull.")));

            // Heat details.
            advBox.AddChild(FieldBox(UiKit.SectionLabel(Loc.T("Heat details")),
                Loc.T("How the part warms up and cools down. The defaults suit ordinary metal parts.")));
            foreach (PartEditorFields.Field thermal in PartEditorFields.Thermal)
                advBox.AddChild(FieldRow(thermal));

            // Asteroids and helper pieces.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Asteroids and helper pieces")));
            var natural = new UiToggle { Text = Loc.T("Natural object (asteroid, not in the builder)"), ButtonPressed = state.NaturalObject };
            natural.Toggled += OnNaturalObjectToggled;
            advBox.AddChild(FieldBox(natural,
                Loc.T("Hides the part from the builder palette and offers it in Body Studio's ASTEROIDS tab as a placeable rock.")));
            var hidden = new UiToggle { Text = Loc.T("Hidden from the builder"), ButtonPressed = state.HiddenFromBuilder };
            hidden.Toggled += OnHiddenFromBuilderToggled;
            advBox.AddChild(FieldBox(hidden,
                Loc.T("For helper pieces another part places, like the end of a winch cable. Players cannot pick it in the builder.")));

            // Drawing order: the first four choices line up with these bands; null is automatic.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Drawing order")));
            layerBands = new int?[] { null, 0, 100, 200 };
            var layerChoices = new List<string>
            {
                Loc.T("Automatic (from what the part is)"), Loc.T("With the hull"),
                Loc.T("Over the hull, like side-mounted RCS"), Loc.T("With fairings and cargo bays"),
            };
            int layerIndex = Array.IndexOf(layerBands, state.RenderLayer);
            if (layerIndex < 0)
            {
                // A band this editor does not name is shown and kept as authored.
                layerChoices.Add(Loc.F("As authored ({0})", state.RenderLayer));
                layerIndex = layerChoices.Count - 1;
            }
            authoredLayer = state.RenderLayer;
            Control layerRow = owner.ChoiceLine(Loc.T("Drawn"), layerChoices.ToArray(), layerIndex, out OptionButton layerChoice);
            layerChoice.ItemSelected += OnRenderLayerSelected;
            advBox.AddChild(FieldBox(layerRow,
                Loc.T("Which parts this one is painted over where they meet. Automatic suits almost every part.")));
            Control aliases = owner.PartFieldLine(Loc.T("Old part ids"), state.AliasesText, out LineEdit aliasesInput);
            aliasesInput.PlaceholderText = Loc.T("none");
            aliasesInput.TextChanged += OnAliasesChanged;
            advBox.AddChild(FieldBox(aliases,
                Loc.T("If this part had another id in an earlier version of the mod, list it here, separated by commas, so saved rockets still find it.")));

            // Builder settings rows.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Builder settings")));
            var customSettings = new UiToggle { Text = Loc.T("Choose the settings rows"), ButtonPressed = state.Settings != null };
            customSettings.Toggled += OnSettingsToggled;
            advBox.AddChild(FieldBox(customSettings,
                Loc.T("Off: the builder shows the settings the part's abilities need (fuel load, cluster size, lights, ...). On: reorder, rename, narrow the range of or hide those rows.")));
            settingsBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            settingsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            advBox.AddChild(settingsBox);
            RebuildSettings();

            // Compound part: placing it also places other parts with it.
            advBox.AddChild(UiKit.SectionLabel(Loc.T("Placed with it")));
            var compound = new UiToggle { Text = Loc.T("Places other parts with it"), ButtonPressed = state.Compound != null };
            compound.Toggled += OnCompoundToggled;
            advBox.AddChild(FieldBox(compound,
                Loc.T("Placing this part in the builder also places these parts, like the winch's cable and hook. Each sits a whole number of grid cells from this part's bottom-left corner, and turns and mirrors with this part.")));
            compoundBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            compoundBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            advBox.AddChild(compoundBox);
            turnLabels = [Loc.T("Upright"), Loc.T("Turned right"), Loc.T("Upside down"), Loc.T("Turned left")];
            RebuildCompound();
        }
    }
}
