/*
 * Builds the part editor's lower panels and runs its save path: side face choices, joint kind
 * boxes, separator, layer and tag flags, an editable list of setting rows, and a list of compound
 * child parts. Each handler writes straight into the shared editor state, and the list panels are
 * rebuilt from that state after every structural change instead of being patched in place. Saving
 * goes through ValidateForSave, then SaveBuilt. ValidateForSave builds the part from the editor
 * state, folds a variant back into its family when one is being edited, and checks the id and a
 * JSON encode/decode round trip. SaveBuilt writes pending variant sprites as images and stores the
 * rebuilt part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;
using Array = System.Array;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private sealed partial class PartEditorScope
    {
        internal void AddFaceChoice(string label, FaceKind current, Action<FaceKind> write)
        {
            // The current face is looked up by position in faceKinds, and the same index chosen
            // later maps back through faceKinds, so faceLabels and faceKinds must stay in matching
            // order.
            facesBox.AddChild(owner.ChoiceLine(label, faceLabels, Array.IndexOf(faceKinds, current), out var choice));
            choice.ItemSelected += i =>
            {
                write(faceKinds[(int)i]);
                // Any manual pick ends the link to the RCS mount, so the faces are no longer
                // treated as coming from it.
                state.FacesFromRcsMount = false;
            };
        }

        internal void RefreshFaces()
        {
            // QueueFree only removes the old lines at the end of the frame, but the four fresh
            // choice lines are added now, so they show up with the current state at once.
            foreach (var child in facesBox.GetChildren())
                child?.QueueFree();
            AddFaceChoice(GarleZa.Loc.T("Top side"), state.FaceTop, kind => state.FaceTop = kind);
            AddFaceChoice(GarleZa.Loc.T("Bottom side"), state.FaceBottom, kind => state.FaceBottom = kind);
            AddFaceChoice(GarleZa.Loc.T("Left side"), state.FaceLeft, kind => state.FaceLeft = kind);
            AddFaceChoice(GarleZa.Loc.T("Right side"), state.FaceRight, kind => state.FaceRight = kind);
        }

        /// <summary>
        /// Turning the custom faces off only hides the choice lines; the stored face kinds are kept
        /// and come back when the toggle is turned on again.
        /// </summary>
        internal void OnCustomFacesToggled(bool on)
        {
            state.CustomFaces = on;
            state.FacesFromRcsMount = false;
            facesBox.Visible = on;
        }

        internal void SyncCustomFaces()
        {
            // The toggle may already be gone when this runs, so the sync is skipped rather than
            // touching a freed node.
            if (!GodotObject.IsInstanceValid(customFaces))
                return;
            // The pressed state is set without emitting the toggled signal, so state is not
            // written back and FacesFromRcsMount is not cleared by this sync.
            customFaces.SetPressedNoSignal(state.CustomFaces);
            customFaces.SyncVisual();
            facesBox.Visible = state.CustomFaces;
            RefreshFaces();
        }

        internal void OnJointMinChanged(string text)
        {
            // The raw text is stored unparsed; it is left to the build step, and its field error
            // is hidden as soon as the user edits it.
            state.JointMin = text;
            HideError("jointMin");
        }

        internal void OnJointMaxChanged(string text)
        {
            state.JointMax = text;
            HideError("jointMax");
        }

        internal void RefreshJointBoxes()
        {
            // Only the box for the selected kind is shown; a kind that is neither revolute nor
            // prismatic hides both.
            hingeBox.Visible = state.JointKind == JointKind.Revolute;
            sliderBox.Visible = state.JointKind == JointKind.Prismatic;
        }

        internal void OnJointKindSelected(long i)
        {
            // The selected index is cast straight to JointKind, so the order of the choice labels
            // must follow the enum's order.
            state.JointKind = (JointKind)i;
            RefreshJointBoxes();
            RefreshPreview();
        }

        internal void OnSleeveStretchToggled(bool on)
        {
            state.SleeveStretch = on;
        }

        internal void OnSleeveOpenToggled(bool on)
        {
            state.SleeveOpen = on;
        }

        internal void OnSeparatorToggled(bool on)
        {
            // The separator force and sleeve boxes only show for separators, and the extra art
            // section is refreshed because it depends on this flag.
            state.IsSeparator = on;
            sepForceBox.Visible = on;
            sleeveBox.Visible = on;
            refreshMoreArt();
        }

        internal void OnExtraTagsChanged(string value)
        {
            state.ExtraTagsText = value;
        }

        internal void OnAllowsOverlapToggled(bool on)
        {
            state.AllowsPartOverlap = on;
        }

        internal void OnNaturalObjectToggled(bool on)
        {
            state.NaturalObject = on;
        }

        internal void OnHiddenFromBuilderToggled(bool on)
        {
            state.HiddenFromBuilder = on;
        }

        internal void OnRenderLayerSelected(long i)
        {
            // Indexes inside layerBands pick a band, and the one index past the end falls back to
            // authoredLayer; with three bands, index 3 selects authoredLayer.
            state.RenderLayer = i < layerBands.Length ? layerBands[i] : authoredLayer;
        }

        internal void OnAliasesChanged(string text)
        {
            state.AliasesText = text;
        }

        /// <summary>
        /// Clears and rebuilds the whole settings panel from state.Settings; a null list hides the
        /// panel, and an empty list still shows the add button.
        /// </summary>
        internal void RebuildSettings()
        {
            foreach (var child in settingsBox.GetChildren())
                child?.QueueFree();
            settingsBox.Visible = state.Settings != null;
            if (state.Settings == null)
                return;
            // The part is built without collecting errors only to learn which settings it
            // supports; if the build fails, every setting target is offered.
            var built = PartEditorModel.Build(CurrentPartId(), state, template, out _, out _, null);
            IEnumerable<PartSettingTarget> derived = built != null
                ? PartSettingsSchema.DerivedFor(built).Select(r => r.Target)
                : Enum.GetValues<PartSettingTarget>();
            // Targets already used by rows are added even when the built part no longer derives
            // them, so each row's current target is always in its own choice list.
            var offered = derived.Concat(state.Settings.Select(r => r.Target)).Distinct().ToArray();
            if (state.Settings.Count == 0)
                settingsBox.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("No rows from this list. A few settings the game always adds (like RCS starting on) still show."), 11, AppTheme.TextSecondary));
            for (int h = 0; h < state.Settings.Count; h++)
            {
                // Each closure below captures this copy of the loop index, so each handler edits
                // the row it was built for.
                int row = h;
                var setting = state.Settings[h];
                var info = PartEditorFields.SettingInfo(setting.Target);
                settingsBox.AddChild(owner.ChoiceLine(GarleZa.Loc.F("Row {0}", h + 1),
                    offered.Select(t => GarleZa.Loc.T(PartEditorFields.SettingInfo(t).Name)).ToArray(),
                    Array.IndexOf(offered, setting.Target), out var targetChoice));
                targetChoice.ItemSelected += t =>
                {
                    // Changing the target starts a fresh descriptor and keeps only the hidden
                    // flag; the label and range from the old target are dropped.
                    state.Settings[row] = new PartSettingDescriptor { Target = offered[(int)t], Hidden = state.Settings[row].Hidden };
                    // The rebuild is deferred so that it runs after this selection handler has
                    // returned, not while the control that sent the signal is being replaced.
                    Callable.From(RebuildSettings).CallDeferred();
                };
                if (info.TakesLabel)
                {
                    var labelLine = owner.PartFieldLine(GarleZa.Loc.T("Shown as"), setting.Label ?? "", out var labelEdit);
                    labelEdit.PlaceholderText = info.Name;
                    labelEdit.TextChanged += t =>
                        state.Settings[row] = WithSetting(state.Settings[row], t, null, false, null, false, null);
                    settingsBox.AddChild(labelLine);
                }
                var unit = info.RangeUnit;
                if (unit != null)
                {
                    // A unit of "×" is shown as the phrase for multiples of normal; any other unit
                    // string is shown as it is.
                    var minLine = owner.PartFieldLine(
                        GarleZa.Loc.F("Smallest ({0})", unit == "×" ? GarleZa.Loc.T("times normal") : unit),
                        setting.Min is double min ? PartEditorModel.FormatValue("", min) : "", out var minEdit);
                    minEdit.PlaceholderText = GarleZa.Loc.T("the game's own");
                    minEdit.TextChanged += t =>
                    {
                        var current = state.Settings[row];
                        state.Settings[row] = WithSetting(current, null,
                            NumberInput.TryParse(t, out var value) ? value : (double?)null, true, null, false, null);
                    };
                    settingsBox.AddChild(minLine);
                    var maxLine = owner.PartFieldLine(
                        GarleZa.Loc.F("Largest ({0})", unit == "×" ? GarleZa.Loc.T("times normal") : unit),
                        setting.Max is double max ? PartEditorModel.FormatValue("", max) : "", out var maxEdit);
                    maxEdit.PlaceholderText = GarleZa.Loc.T("the game's own");
                    maxEdit.TextChanged += t =>
                    {
                        var current = state.Settings[row];
                        state.Settings[row] = WithSetting(current, null, null, false,
                            NumberInput.TryParse(t, out var value) ? value : (double?)null, true, null);
                    };
                    settingsBox.AddChild(maxLine);
                }
                var actions = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                actions.AddThemeConstantOverride((StringName)"h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
                // The hide toggle goes straight into settingsBox, not into the actions row below
                // it.
                var hide = new UiToggle { Text = GarleZa.Loc.T("Hide this row in the builder"), ButtonPressed = setting.Hidden };
                hide.Toggled += on =>
                    state.Settings[row] = WithSetting(state.Settings[row], null, null, false, null, false, on);
                settingsBox.AddChild(hide);
                // The first row has no move up button because there is no row above it.
                if (row > 0)
                {
                    actions.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("MOVE UP"), () =>
                    {
                        (state.Settings[row - 1], state.Settings[row]) = (state.Settings[row], state.Settings[row - 1]);
                        RebuildSettings();
                    }));
                }
                actions.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("REMOVE"), () =>
                {
                    state.Settings.RemoveAt(row);
                    RebuildSettings();
                }));
                settingsBox.AddChild(actions);
                settingsBox.AddChild(UiKit.DimRule());
            }
            // These targets are worked out once for this rebuild; it is safe because every change
            // to the rows triggers a new rebuild.
            var unusedTargets = offered.Where(t => state.Settings.All(r => r.Target != t)).ToList();
            var addRow = UiKit.OutlinedButton(GarleZa.Loc.T("ADD ROW"), () =>
            {
                // Adds the first target not yet listed; the button is disabled when the list is
                // empty, so index 0 always exists when this runs.
                state.Settings.Add(new PartSettingDescriptor { Target = unusedTargets[0] });
                RebuildSettings();
            });
            addRow.Disabled = unusedTargets.Count == 0;
            if (addRow.Disabled)
                addRow.TooltipText = GarleZa.Loc.T("Every setting this part has is already listed.");
            settingsBox.AddChild(addRow);
            settingsBox.AddChild(ErrorLabel("settings"));
        }

        /// <summary>
        /// Reads state.Settings directly, so it expects the settings list to be turned on
        /// (non-null).
        /// </summary>
        internal bool IsTargetUnused(PartSettingTarget target)
        {
            return state.Settings.All(r => r.Target != target);
        }

        internal void OnSettingsToggled(bool on)
        {
            // Turning on only seeds the rows when there are none yet, from the targets the built
            // part supports, or as an empty list if the build fails; turning off throws the rows
            // away.
            if (on && state.Settings == null)
            {
                var built = PartEditorModel.Build(CurrentPartId(), state, template, out _, out _, null);
                state.Settings = built == null
                    ? new List<PartSettingDescriptor>()
                    : new List<PartSettingDescriptor>(PartSettingsSchema.DerivedFor(built));
            }
            else if (!on)
            {
                state.Settings = null;
            }
            RebuildSettings();
        }

        internal void RebuildCompound()
        {
            foreach (var child in compoundBox.GetChildren())
                child?.QueueFree();
            // Bad cell marks belong to the rows being replaced, so they are cleared before new
            // rows are made.
            state.CompoundBadCells.Clear();
            compoundBox.Visible = state.Compound != null;
            if (state.Compound == null)
                return;
            for (int d = 0; d < state.Compound.Count; d++)
            {
                // Each row gets its own CompoundRowEdit holding its position, which its handlers
                // use to find the child they edit.
                var rowScope = new CompoundRowEdit();
                rowScope.owner = this;
                rowScope.index = d;
                var part = state.Compound[d];
                var nameLine = owner.PartFieldLine(GarleZa.Loc.T("Name"), part.Key, out var nameEdit);
                nameEdit.TextChanged += rowScope.OnKeyChanged;
                compoundBox.AddChild(FieldBox(nameLine, GarleZa.Loc.T("Its own name in this list; saved rockets use it. Change it only before players use this part."), null));
                var idLine = owner.PartFieldLine(GarleZa.Loc.T("Part id"), part.CatalogId, out var idEdit);
                idEdit.PlaceholderText = GarleZa.Loc.T("for example cable_eyelet");
                rowScope.idHint = UiKit.SansLabel("", 10, AppTheme.TextSecondary);
                rowScope.idHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                compoundBox.AddChild(FieldBox(idLine, "", rowScope.idHint));
                rowScope.ShowIdHint(part.CatalogId);
                idEdit.TextChanged += rowScope.OnIdChanged;
                // The lambdas return a copy of the child with only the grid X or grid Y value
                // changed.
                rowScope.AddCellsField(GarleZa.Loc.T("Cells right"), part.GridX, "right",
                    (c, v) => WithChild(c, null, null, v, null, null, null), "");
                rowScope.AddCellsField(GarleZa.Loc.T("Cells up"), part.GridY, "up",
                    (c, v) => WithChild(c, null, null, null, v, null, null),
                    GarleZa.Loc.T("Negative goes left or down. 1 cell = 0.2 m."));
                // Masking with 3 keeps the rotation in 0 to 3, the index range of the four turn
                // labels.
                compoundBox.AddChild(owner.ChoiceLine(GarleZa.Loc.T("Turned"), turnLabels, part.Rotation & 3, out var turn));
                turn.ItemSelected += rowScope.OnTurnSelected;
                var mirrored = new UiToggle { Text = GarleZa.Loc.T("Mirrored"), ButtonPressed = part.Mirrored };
                mirrored.Toggled += rowScope.OnMirroredToggled;
                compoundBox.AddChild(mirrored);
                compoundBox.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("REMOVE"), rowScope.Remove));
                compoundBox.AddChild(UiKit.DimRule());
            }
            var addPart = UiKit.OutlinedButton(GarleZa.Loc.T("ADD PART"), AddCompoundChild);
            // No more than 32 children can be added from here.
            addPart.Disabled = state.Compound.Count >= 32;
            compoundBox.AddChild(addPart);
            compoundBox.AddChild(ErrorLabel("compound"));
        }

        /// <summary>
        /// Picks the first free key from "part" plus the count plus one; with keys part1 and part3,
        /// it tries part3, finds it taken, and uses part4.
        /// </summary>
        internal void AddCompoundChild()
        {
            int number = state.Compound.Count + 1;
            string key = "part" + number;
            while (state.Compound.Any(c => c.Key == key))
            {
                number++;
                key = "part" + number;
            }
            state.Compound.Add(new CompoundPartChild { Key = key });
            RebuildCompound();
        }

        internal void OnCompoundToggled(bool on)
        {
            state.CompoundBadCells.Clear();
            // Turning on keeps an existing list, or starts one with a single child keyed part1;
            // turning off drops the list.
            state.Compound = on
                ? state.Compound ?? new List<CompoundPartChild> { new CompoundPartChild { Key = "part1" } }
                : null;
            RebuildCompound();
        }

        internal void ShowErrors(Dictionary<string, string> fieldErrors, string globalError)
        {
            string nozzleMessage = null;
            // Each error shows in the label registered for its key; keys without one fall back to
            // the shared nozzle or size labels, and other keys only appear in the status summary.
            foreach (var (key, message) in fieldErrors)
            {
                if (errorLabels.TryGetValue(key, out var label) && GodotObject.IsInstanceValid(label))
                {
                    label.Text = message;
                    label.Visible = true;
                }
                else if (key.StartsWith("nozzle", StringComparison.Ordinal))
                {
                    // Only the first nozzle message is kept, because every nozzle key shares one
                    // label.
                    nozzleMessage ??= message;
                }
                else if (key.StartsWith("size", StringComparison.Ordinal) && sizeError != null
                    && GodotObject.IsInstanceValid(sizeError) && !sizeError.Visible)
                {
                    sizeError.Text = message;
                    sizeError.Visible = true;
                }
            }
            if (nozzleMessage != null && nozzleError != null && GodotObject.IsInstanceValid(nozzleError))
            {
                nozzleError.Text = nozzleMessage;
                nozzleError.Visible = true;
            }
            // A global error is preferred; otherwise the field errors are summed up, and with
            // neither the status is cleared.
            SetStatus(globalError.Length > 0 ? globalError
                : fieldErrors.Count > 0 ? PartEditorModel.FieldErrorSummary(fieldErrors) : "", true);
        }

        /// <summary>
        /// Returns the part to save, or null after it has shown why it refused; the name is checked
        /// before anything is built.
        /// </summary>
        internal PartDef ValidateForSave()
        {
            // One notes list collects notes from both builds below, and they are shown together
            // once validation passes.
            var notes = new List<string>();
            if (familyState.Name.Trim().Length == 0)
            {
                ShowErrors(new Dictionary<string, string>(), GarleZa.Loc.T("Give the part a name first."));
                return null;
            }
            var built = PartEditorModel.Build(CurrentPartId(), state, template, out var fieldErrors, out var globalError, notes);
            if (built == null)
            {
                ShowErrors(fieldErrors, globalError);
                return null;
            }
            // When a variant is being edited, the built variant is first written into its family
            // row, and then the whole family is built again from the family state, so the part
            // that is checked and saved is the family and not the single variant.
            if (variantRow != null)
            {
                PartEditorModel.CommitVariant(variantRow, built);
                built = PartEditorModel.Build(ResolvePartId(), familyState, familyTemplate, out fieldErrors, out globalError, notes);
                if (built == null)
                {
                    ShowErrors(fieldErrors, globalError);
                    return null;
                }
            }
            PartEditorModel.AdoptVariants(familyState, built);
            SetStatus(string.Join(" ", notes), false);
            // A clash with another part id in the same draft stops the save and replaces the notes
            // status with the error.
            if (owner.PartIdExists(draftId, built.Id, index))
            {
                SetStatus(GarleZa.Loc.F("This mod already has a part with the id \"{0}\". Remove that one first, or copy the part as a new one.", built.Id), true);
                return null;
            }
            var errors = new CodecErrors();
            // The part is encoded to JSON and decoded back; any codec error blocks the save, and
            // the decoded copy is what is returned, so only what survives the codec gets saved.
            var roundTripped = PartDefCodec.TryFromJson(PartDefCodec.ToJson(built), "part", errors);
            if (roundTripped == null || errors.IsNotEmpty)
            {
                SetStatus(PartEditorModel.SaveRefusedMessage(errors.ToList()), true);
                return null;
            }
            return roundTripped;
        }

        /// <summary>
        /// Expects a part that has passed ValidateForSave; sprite changes are applied before the
        /// final build so that the saved part picks up the new texture paths.
        /// </summary>
        internal PartDef SaveBuilt(PartDef built)
        {
            ApplySpriteChanges(familyState, built.Id);
            for (int i = 0; i < familyState.Variants.Count; i++)
            {
                var variant = familyState.Variants[i];
                var sprite = variant.EditorState?.PendingSprite;
                if (sprite == null)
                    continue;
                // The stored overrides are parsed as a JSON object, or a new one is started when
                // there are none yet.
                var overrides = variant.OverridesJson == null
                    ? new JsonObject()
                    : (JsonObject)JsonNode.Parse(variant.OverridesJson);
                // The file name comes from the SHA-256 of the image bytes in lowercase hex, so
                // identical images map to the same file name.
                var fileName = "part-base-" + Convert.ToHexString(SHA256.HashData(sprite)).ToLowerInvariant() + ".png";
                overrides["texture"] = AotJson.V(owner._drafts.WriteImage(draftId, fileName, sprite));
                variant.OverridesJson = overrides.ToJsonString();
            }
            // The family is built again, using the validated part as its template, so that the
            // texture overrides just written are included.
            built = PartEditorModel.Build(built.Id, familyState, built, out _, out _, null);
            owner.SaveDraftPart(draftId, built, index);
            // Like validation, it returns the copy decoded from the saved part's JSON, and any
            // codec errors here are not reported.
            return PartDefCodec.TryFromJson(PartDefCodec.ToJson(built), "part", new CodecErrors());
        }
    }
}
