using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Draws the painted look's fields into the appearance column: a style picker, a
    /// seed, the style's palette slots with the shift control, a field per style
    /// feature, and a button that removes the painted look.
    /// </summary>
    private void BuildPaintedArtFields(VBoxContainer col, JsonObject art, int gap)
    {
        PlanetArtStyle style = PlanetArtStyles.For(((JsonValue)art["style"])?.ToString());

        col.AddChild(UiKit.SectionLabel(Loc.T("STYLE")));
        col.AddChild(UiKit.OutlinedButton(
            Loc.F("STYLE: {0}", Loc.T(style.Label).ToUpperInvariant()),
            ChooseArtStyle, LucideIcons.Layers));
        col.AddChild(UiKit.BodyLabel(Loc.T(style.Summary), 12, new UiColor?(AppTheme.TextSecondary)));

        HFlowContainer actions = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("h_separation", gap);
        // The button row is added before the seed field, so it sits above it.
        col.AddChild(actions);
        AddField(col, FaceArtPath + "seed", Loc.T("Pattern seed"), BodyFieldKind.Integer);
        actions.AddChild(UiKit.OutlinedButton(Loc.T("NEW PATTERN"),
            () =>
            {
                _model.SetNode(FaceArtPath + "seed",
                    JsonValue.Create(System.Random.Shared.Next(0, 1000000)));
                MarkDirty(true);
            }, LucideIcons.Dices));

        col.AddChild(UiKit.SectionLabel(Loc.T("PALETTE")));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("An empty color is worked out from the ones above it and from the body's surface, ocean and sky colors; its field shows the color it paints with."),
            12, new UiColor?(AppTheme.TextSecondary)));
        JsonArray colors = art["colors"] as JsonArray;
        uint[] derived = DerivedPalette();
        // The session is keyed by the stored non-empty entries, so a rebuild over the same stored
        // palette keeps the current shift going.
        _paletteShift.Sync(PaletteShiftSession.Key(StoredPaletteHex(colors)));
        VBoxContainer shift = PaletteShiftControl.Build(_paletteShift,
            () => ApplyPaletteShift(col),
            ResetPaletteColors,
            PaletteShiftGesture);
        col.AddChild(shift);
        if (derived == null)
        {
            // Without a derived palette there is nothing to seed a shift from. The control is
            // switched off once it is ready.
            shift.Ready += () => PaletteShiftControl.SetEditable(shift, false);
        }
        for (int i = 0; i < style.PaletteSlots.Count; i++)
        {
            col.AddChild(PaletteRow(col, i, Loc.T(style.PaletteSlots[i]), colors, derived));
        }

        col.AddChild(UiKit.SectionLabel(Loc.T("FEATURES")));
        AddArtKnobs(col, style);

        col.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE PAINTED LOOK"),
            () =>
            {
                // Removing the look node drops the style, seed, palette and features together.
                // Their stale input errors are cleared with it.
                _model.SetNode(GeneratedArtPath, null);
                ClearInputErrors(GeneratedArtPath);
                MarkDirty();
            }, LucideIcons.Trash, destructive: true));
    }

    private void AddArtKnobs(VBoxContainer col, PlanetArtStyle style)
    {
        foreach (PlanetArtKnob knob in style.Knobs)
        {
            AddField(col, FaceArtPath + knob.Key, Loc.T(knob.Label) + " (0–1)");
            string knobHint = Loc.T(knob.Hint);
            if (knob.Key == "cellSize")
            {
                // Only the cellSize knob gets the extra hint.
                knobHint += " " + StarCellSizeFallbackHint();
            }
            col.AddChild(UiKit.BodyLabel(knobHint,
                12, new UiColor?(AppTheme.TextSecondary)));
        }
    }

    /// <summary>
    /// Collects the stored palette's non-empty entries as they are written.
    /// </summary>
    private static List<string> StoredPaletteHex(JsonArray colors)
    {
        List<string> hex = new List<string>();
        if (colors != null)
        {
            foreach (JsonNode slot in colors)
            {
                string raw = (slot as JsonValue)?.ToString();
                if (!string.IsNullOrEmpty(raw))
                {
                    hex.Add(raw);
                }
            }
        }

        return hex;
    }

    /// <summary>
    /// <see cref="StoredPaletteHex(JsonArray)"/> over the body's effective palette.
    /// </summary>
    private List<string> StoredPaletteHex()
    {
        return StoredPaletteHex(_model.EffectiveNode("appearance.generatedArt.colors") as JsonArray);
    }

    /// <summary>
    /// Shifts every palette color at once, seeded from the colors the preview currently
    /// paints with. An edit still waiting to be evaluated is evaluated first.
    /// </summary>
    private void ApplyPaletteShift(VBoxContainer col)
    {
        // A null derived palette with an evaluation still pending means the preview has not caught
        // up yet. It does not mean there are no colors.
        if (DerivedPalette() == null && _evaluationDelay > 0.0)
        {
            // The preview is catching up with a recent edit: seed the shift from the
            // body's current colors, not the ones before that edit.
            EvaluateNow();
        }

        uint[] seeds = DerivedPalette();
        // With no seeds, the session is dropped and the form rebuilt, so the shift control shows
        // the reset state.
        if (seeds == null || seeds.Length <= 0)
        {
            // No seeds to shift: drop the working copy so the next shift starts afresh.
            _paletteShift.Reset();
            RequestPaletteRebuild();
            SetStatus(Loc.T("Fix validation errors before shifting colors."), true);
            return;
        }

        List<string> shifted = _paletteShift.Compute(() => seeds);
        // An empty result stores nothing and leaves the form as it is.
        if (shifted.Count == 0)
        {
            return;
        }

        JsonArray array = new JsonArray();
        foreach (string hex in shifted)
        {
            AotJson.Add(array, hex);
        }

        _model.SetNode("appearance.generatedArt.colors", array);
        ShowPaletteColors(col, shifted, -1);
        MarkDirty(false);
    }

    /// <summary>
    /// Shows the colors the body paints with as placeholders in the palette boxes, and
    /// enables the shift control only when such colors can be had. Nothing is applied.
    /// </summary>
    private void ShowDerivedPalette(Godot.Control col)
    {
        uint[] derived = DerivedPalette();
        // While a shift gesture is open, the control's editable state is left alone so the control
        // being dragged is not switched off mid-gesture.
        if (_paletteShiftGestures == 0)
        {
            // owned: false lets the search reach controls built in code, which have no owner.
            Node shift = col.FindChild("ShiftAllColors", true, false);
            if (shift != null)
            {
                PaletteShiftControl.SetEditable(shift, derived != null);
            }
        }

        if (derived == null)
        {
            return;
        }

        for (int i = 0; i < derived.Length; i++)
        {
            // Palette boxes are named from 1, matching PaletteRow's "PaletteColor" + (index + 1).
            LineEdit input = col.FindChild("PaletteColor" + (i + 1), true, false) as LineEdit;
            if (input != null)
            {
                string placeholder = BodyFieldText.Color(ColorHex.Format(derived[i]));
                if (input.PlaceholderText != placeholder)
                {
                    input.PlaceholderText = placeholder;
                }
            }
        }
    }

    /// <summary>
    /// Sets the palette boxes' texts and brings their swatches to match, skipping
    /// <paramref name="skipIndex"/>, whose box holds the user's typing. Setting the text
    /// raises no signals, so each changed box's swatch is refreshed by hand.
    /// </summary>
    private static void ShowPaletteColors(VBoxContainer col, List<string> hex, int skipIndex)
    {
        for (int i = 0; i < hex.Count; i++)
        {
            if (i == skipIndex)
            {
                continue;
            }

            LineEdit input = col.FindChild("PaletteColor" + (i + 1), true, false) as LineEdit;
            if (input == null)
            {
                continue;
            }

            string display = BodyFieldText.Color(hex[i]);
            // Only boxes whose text differs are written, and each gets its swatch refreshed
            // because setting Text raises no signal.
            if (input.Text != display)
            {
                input.Text = display;
                ColourSwatchField.Refresh(input, SwatchArgb(display));
            }
        }
    }

    /// <summary>
    /// Counts gestures open on the shift controls; when the last one closes, a rebuild
    /// held back meanwhile is requested.
    /// </summary>
    private void PaletteShiftGesture(bool active)
    {
        if (active)
        {
            _paletteShiftGestures++;
            return;
        }

        // Clamped so an end without a matching start never drives the count below zero.
        _paletteShiftGestures = Math.Max(0, _paletteShiftGestures - 1);
        if (_paletteShiftGestures == 0 && _paletteRebuildAfterGesture)
        {
            RequestPaletteRebuild();
        }
    }

    /// <summary>
    /// Rebuilds the form at a safe moment; held while a shift gesture is open.
    /// </summary>
    private void RequestPaletteRebuild()
    {
        if (_paletteShiftGestures > 0)
        {
            _paletteRebuildAfterGesture = true;
            return;
        }

        // This request is being served now, so no held-back rebuild remains.
        _paletteRebuildAfterGesture = false;

        // Deferred: the rebuild frees controls that may be signalling right now.
        // A request already queued covers this one too.
        if (_paletteRebuildQueued)
        {
            return;
        }

        _paletteRebuildQueued = true;
        Callable.From(() =>
        {
            _paletteRebuildQueued = false;
            // The deferred call can run after the host was freed or left the tree.
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree())
            {
                return;
            }

            // A gesture opened while this waited holds the rebuild back again.
            if (_paletteShiftGestures > 0)
            {
                _paletteRebuildAfterGesture = true;
                return;
            }

            // The rebuild replaces every control, so the focused one is remembered by name and by
            // its position among same-named controls in tree order. For example, if the second of
            // two controls named alike has focus, ownerNth is 1.
            Control owner = _host.GetViewport().GuiGetFocusOwner();
            string ownerName = null;
            int ownerNth = -1;
            if (owner != null && _form != null && _form.IsAncestorOf(owner))
            {
                ownerName = owner.Name;
                // owned: false is needed because controls created in code have no owner, and an
                // owned search would skip them.
                ownerNth = _form.FindChildren(ownerName, recursive: true, owned: false).IndexOf(owner);
            }

            RebuildForm();

            // Focus goes back to the same control in the rebuilt form.
            if (ownerName != null && ownerNth >= 0 && _form != null)
            {
                Godot.Collections.Array<Node> again =
                    _form.FindChildren(ownerName, recursive: true, owned: false);
                // The rebuilt form may hold fewer controls of that name. Then focus is not
                // restored.
                Control restore = again != null && ownerNth < again.Count ? again[ownerNth] as Control : null;
                if (restore != null && restore.FocusMode != Control.FocusModeEnum.None)
                {
                    restore.GrabFocus();
                }
            }
        }).CallDeferred();
    }

    private void ResetPaletteColors()
    {
        _paletteShift.Reset();
        JsonArray colors = _model.EffectiveNode("appearance.generatedArt.colors") as JsonArray;
        // The node is written only when stored colors exist, but the form is marked dirty either
        // way.
        if (colors != null && colors.Count > 0)
        {
            // Stored colors are cleared so every slot is worked out again.
            _model.SetNode("appearance.generatedArt.colors", new JsonArray());
        }
        ClearInputErrors(GeneratedArtPath);
        MarkDirty();
    }

    /// <summary>
    /// The hues the body paints with, for the shift and for its empty boxes to show: the
    /// preview's resolved colors, else the last good reading of it. Null when the body has
    /// no generated look at all, or not even a last good reading.
    /// </summary>
    private uint[] DerivedPalette()
    {
        BodyDef def = _candidate ?? _lastGoodCandidate;
        BodyAppearance art = def?.Appearance;
        BodyGeneratedArt generated = art?.GeneratedArt;
        // Both the decoded body and the model's own JSON must hold a generated look. Right after
        // the look is removed, the decoded body can still carry the old one.
        if (generated == null || !(_model.EffectiveNode(GeneratedArtPath) is JsonObject))
        {
            return null;
        }

        string styleId = ((JsonValue)_model.EffectiveNode("appearance.generatedArt.style"))?.ToString();
        List<string> hex = StoredPaletteHex();
        uint[] palette = new uint[hex.Count];
        for (int i = 0; i < hex.Count; i++)
        {
            // A stored entry that does not parse becomes opaque mid-grey, so each stored string
            // still yields one palette entry.
            palette[i] = BodyHexColor.TryParse(hex[i], out uint argb) ? argb : 0xFF808080;
        }

        return PlanetArtBaker.ResolvedPalette(
            generated.WithLook(style: string.IsNullOrEmpty(styleId) ? null : styleId, colors: palette), art);
    }

    private Control PaletteRow(VBoxContainer col, int index, string label, JsonArray colors, uint[] derived)
    {
        FieldGridRow fieldRow = NewFieldRow(label, false, out HBoxContainer row, out _);

        // A slot past the stored array, or one that is not a plain value, shows an empty box whose
        // placeholder gives the derived color.
        string stored = colors != null && index < colors.Count
            ? (colors[index] as JsonValue)?.ToString() ?? ""
            : "";
        LineEdit input = new LineEdit { Name = "PaletteColor" + (index + 1), Text = BodyFieldText.Color(stored), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        if (derived != null && index < derived.Length)
        {
            // What the body paints with right now: the stored hue, or the one worked out
            // from the look around it.
            input.PlaceholderText = BodyFieldText.Color(ColorHex.Format(derived[index]));
        }

        StyleStudioField(input, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 38f), 13, true);

        // 'col' is captured so the palette column can be updated from every handler.
        input.TextChanged += text =>
            CommitPaletteSlot(col, index, text, typing: true);
        input.TextSubmitted += _ => CommitPaletteSlot(col, index, input.Text, typing: false);
        input.FocusExited += () => CommitPaletteSlot(col, index, input.Text, typing: false);

        row.AddChild(input);
        AddColorSwatch(row, input, label, text =>
            CommitPaletteSlot(col, index, text, typing: false));
        EndFieldRow(row, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        return fieldRow;
    }

    private void CommitPaletteSlot(VBoxContainer col, int index, string text, bool typing)
    {
        JsonArray stored = _model.EffectiveNode("appearance.generatedArt.colors") as JsonArray;
        List<string> colors = StoredPaletteHex(stored);
        string current = index < colors.Count ? colors[index] : null;
        string next = BodyFieldText.ColorForModel(text, current);
        // Partial input such as "8A5" is ignored here and settled on submit or focus-out.
        if (typing && (next.Length == 0 || !BodyHexColor.TryParse(next, out _)))
        {
            // While typing, only a complete valid color is committed; anything else is
            // resolved at submit or focus-out.
            return;
        }

        // On submit or focus-out, a non-empty invalid color is refused with a status message.
        // Empty input clears the slot.
        if (next.Length > 0 && !BodyHexColor.TryParse(next, out _))
        {
            SetStatus(Loc.T("Colors are six hex digits, like 8A5A3A."), true);
            return;
        }

        uint[] derived = DerivedPalette();
        string Derived(int i) =>
            derived != null && i < derived.Length ? ColorHex.Format(derived[i]) : "#808080";

        if (next.Length == 0)
        {
            // A slot past the stored colors has nothing to clear.
            if (index >= colors.Count)
            {
                return;
            }

            // Clearing the last stored color drops it; clearing one in the middle keeps
            // the later colors in place by storing the color it currently paints with.
            if (index == colors.Count - 1)
            {
                colors.RemoveAt(index);
            }
            else
            {
                colors[index] = Derived(index);
            }
        }
        else
        {
            // Pads any gap before the slot with the colors the gap currently paints with, so the
            // new color lands at its own index. For example, with 2 stored colors and typing into
            // the fifth box (index 4), indexes 2 and 3 get their derived colors and the typed
            // color is appended as the fifth entry.
            while (colors.Count < index)
            {
                colors.Add(Derived(colors.Count));
            }

            if (index < colors.Count)
            {
                colors[index] = next;
            }
            else
            {
                colors.Add(next);
            }
        }

        JsonArray updated = new JsonArray();
        foreach (string color in colors)
        {
            AotJson.Add(updated, color);
        }

        // An unchanged array is no edit at all.
        if (updated.ToJsonString() == (stored?.ToJsonString() ?? "[]"))
        {
            // On a commit the boxes are still rewritten in display form, even though nothing
            // changed. While typing, the box is left as typed.
            if (!typing && GodotObject.IsInstanceValid(col))
            {
                ShowPaletteColors(col, colors, -1);
            }

            return;
        }

        _model.SetNode("appearance.generatedArt.colors", updated);

        // The shift restarts from the body's own colors the moment they change by hand.
        _paletteShift.Sync(PaletteShiftSession.Key(colors));

        if (GodotObject.IsInstanceValid(col))
        {
            // The box being typed in is left alone; the others and the shift control
            // are brought in line with the new colors.
            Node shift = col.FindChild("ShiftAllColors", true, false);
            if (shift != null)
            {
                PaletteShiftControl.Refresh(shift, _paletteShift);
            }

            ShowPaletteColors(col, colors, index);
            ShowDerivedPalette(col);
        }

        MarkDirty(false);

        // A typed edit does not rebuild the form while the user is still typing;
        // committing edits rebuild at once.
        if (!typing || !GodotObject.IsInstanceValid(col))
        {
            RequestPaletteRebuild();
        }
    }

    /// <summary>
    /// Applies the look preset named by <paramref name="archetype"/>, ignoring case.
    /// </summary>
    public void DevApplyLook(string archetype)
    {
        // When the name does not parse, nothing is applied.
        if (System.Enum.TryParse<PlanetArchetype>(archetype, true, out PlanetArchetype chosen))
        {
            ApplyLook(chosen);
        }
    }

    private void ChooseArtStyle()
    {
        // The picker opens on the UI layer when there is one, else on the host.
        Node parent = (Node)_uiLayer ?? _host;
        UiModal picker = UiModal.Open(parent, Loc.T("PAINTED STYLE"), 480);
        foreach (PlanetArtStyle style in PlanetArtStyles.All)
        {
            string chosen = style.Id;
            picker.Content.AddChild(UiKit.ActionRow(LucideIcons.Brush, Loc.T(style.Label), () =>
            {
                string current = ((JsonValue)_model.EffectiveNode("appearance.generatedArt.style"))?.ToString();
                // Picking the current style only closes the picker and keeps the palette.
                if (current == chosen)
                {
                    picker.Close();
                    return;
                }

                // Read before the new style is written, so a switch to the star is detected only
                // when coming from another style.
                bool wasStar = current == "star";
                _model.SetNode("appearance.generatedArt.style", JsonValue.Create(chosen));
                JsonArray colors = _model.EffectiveNode(
                    "appearance.generatedArt.colors") as JsonArray;
                bool stalePalette = colors != null && colors.Count > 0;
                if (stalePalette)
                {
                    // Palette colors mean different things per style, so they go.
                    _model.SetNode("appearance.generatedArt.colors", new JsonArray());
                }

                // Switching to the star seeds the star's own art.
                if (chosen == "star" && !wasStar)
                {
                    SeedStarArt();
                }

                ClearInputErrors(GeneratedArtPath);
                picker.Close();
                // The star seeds its own art, so the cleared-palette notice is for other styles
                // only.
                if (stalePalette && chosen != "star")
                {
                    SetStatus(
                        Loc.F("Style set to {0}. Its colors now follow the body's colors; set them again in PALETTE.", Loc.T(style.Label)));
                }

                MarkDirty();
            }, detail: Loc.T(style.Summary)));
        }
    }

    private void ApplyLook(PlanetArchetype archetype)
    {
        // A pending edit is evaluated first so the look dresses the body as it now stands.
        if (_evaluationDelay > 0.0)
        {
            EvaluateNow();
        }

        BodyDef def = _candidate ?? _decodedCandidate;
        if (def == null)
        {
            SetStatus(_validation.Count > 0
                ? Loc.F("Fix this before choosing a look: {0}", _validation[0])
                : Loc.T("Fix validation errors before choosing a look."), true);
            return;
        }

        // Each pick draws a new seed, so choosing the same look again gives another variation.
        ulong seed = unchecked((ulong)System.Random.Shared.NextInt64());
        BodyDef dressed = PlanetLookPresets.Dress(def, archetype, seed);
        JsonObject look = BodyDefCodec.ToJson(dressed);

        // A look without a sky gradient clears the one the base body has.
        if (look["appearance"] is JsonObject lookAppearance)
        {
            // An explicit null overrides the base body's gradient. It is written only when the
            // base has one to hide.
            if (!lookAppearance.ContainsKey("skyGradient") && _model.HasBaseValue(SkyGradientPath))
            {
                lookAppearance["skyGradient"] = null;
            }

            _model.SetAppearanceKeepingPicture(lookAppearance);
        }

        // Only the water's colors are taken from the look, and only where the body
        // already has water.
        if (_model.BlockPresent("water") && look["water"] is JsonObject lookWater)
        {
            foreach (string key in LookWaterColourKeys)
            {
                JsonNode colour = lookWater[key];
                if (colour != null)
                {
                    // Cloned because a JsonNode can belong to only one parent, and the look's node
                    // already has one.
                    _model.SetNode("water." + key, colour.DeepClone());
                }
            }
        }

        ClearInputErrors("appearance");
        ClearInputErrors("water");
        _appliedLook = archetype.ToString();
        _appliedLookArt = CurrentArtJson();
        // Skipped parts are worked out on the body before dressing.
        PlanetLookPresets.Skipped skipped = PlanetLookPresets.SkippedOn(def, archetype);
        StringBuilder status = new StringBuilder(
            Loc.F("{0} look applied.", Loc.T(PlanetLookPresets.Label(archetype))));
        if ((skipped & PlanetLookPresets.Skipped.AirLayers) != 0)
        {
            status.Append(' ').Append(Loc.T("This body has no air, so its sky, clouds and haze are left out."));
        }

        if ((skipped & PlanetLookPresets.Skipped.Seas) != 0)
        {
            status.Append(' ').Append(Loc.T("It has no water, so its seas are only painted."));
        }

        status.Append(' ').Append(Loc.T("Choose it again for another variation."));
        SetStatus(status.ToString());
        MarkDirty();
    }

    private bool HasSolidFaceLimit()
    {
        return EditingBarycenter();
    }

    private void OpenPlanetLab()
    {
        // The lab opens only once the draft is saved. If saving fails, the editor stays.
        if (!SaveDraft())
        {
            return;
        }

        PlanetLabHandoff.OpenFromStudio(_request, _model.Effective(), _tab, _previewWarpIndex,
            GeneratedLiquidMap.SidecarPath(SpriteKey(CandidateId())));
        // Changing scene frees this editor, so the handoff must be filled first.
        _host.GetTree().ChangeSceneToFile("res://scenes/planet_lab.tscn");
    }

    private bool ApplyPlanetLabResult()
    {
        IReadOnlyDictionary<string, JsonNode> levels = PlanetLabHandoff.ConsumeResult();
        // Null or empty means no result to apply. The model is left untouched.
        if (levels == null || levels.Count <= 0)
        {
            return false;
        }

        foreach ((string path, JsonNode node) in levels)
        {
            _model.SetNode(path, node);
        }

        return true;
    }

    /// <summary>
    /// The OCEAN LOOK section: the water's look fields, coast detail, water map and depth
    /// map. A body without water gets a button to the SURFACE tab instead.
    /// </summary>
    private void BuildOceanLook(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("OCEAN LOOK"));
        if (!_model.BlockPresent("water"))
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("This body has no sea. Turn on water in SURFACE to give it oceans, then shape their look here."),
                12, new UiColor?(AppTheme.TextSecondary)));
            col.AddChild(UiKit.OutlinedButton(Loc.T("OPEN SURFACE"), () => SelectTab(TabIndex("SURFACE")), LucideIcons.ArrowRight));
            return;
        }

        col.AddChild(UiKit.BodyLabel(
            Loc.T("How the sea looks from the ground and from space. Sea level, floating, splashdowns and waves are in SURFACE."),
            12, new UiColor?(AppTheme.TextSecondary)));
        foreach (string path in OceanLookPaths)
        {
            AddRegistryField(col, path);
        }

        col.AddChild(UiKit.BodyLabel(
            Loc.T("Shallow water near the coast takes the surface color and deepens toward the deep color over the depth shading width. The render depth range only changes the look."),
            12, new UiColor?(AppTheme.TextSecondary)));
        BuildCoastDetail(col);
        BuildWaterMapControls(col);
        BuildDepthMap(col);
    }

    /// <summary>
    /// The coast detail controls: an amplitude slider, a seed field and a button that
    /// draws a new seed.
    /// </summary>
    private void BuildCoastDetail(VBoxContainer col)
    {
        AddSection(col, Loc.T("COAST DETAIL"));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("Breaks the water map's smooth coastlines into coves, headlands and rocky shores, down to a few meters. The ground follows the drawn coast, so craft land, float and drive on what you see. 0% keeps the map's own coast."),
            12, new UiColor?(AppTheme.TextSecondary)));
        AddLookSlider(col, "water.coastDetail.amplitude", Loc.T("Coast detail"), 1.0, 0.0, 2.0, Percent, 0.01, PercentScale);
        AddField(col, "water.coastDetail.seed", Loc.T("Seed (blank follows the body id)"), BodyFieldKind.Integer);
        col.AddChild(UiKit.OutlinedButton(Loc.T("NEW COASTLINE"), () =>
        {
            _model.SetNode("water.coastDetail.seed",
                JsonValue.Create(System.Random.Shared.Next(0, 1000000)));
            MarkDirty();
        }, LucideIcons.Dices));
    }

    /// <summary>
    /// Runtime translations for a static, enumerable label set.
    /// </summary>
    private static string[] LocAll(string[] marked)
    {
        string[] labels = new string[marked.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            labels[i] = Loc.T(marked[i]);
        }

        return labels;
    }

    private bool OnResourcesTab => _tab == ResourcesTab;

    private CelestialBody OreBody()
    {
        return _previewBody ?? _planet?.Controller.Body;
    }

    private bool EditingGroundless()
    {
        return EditingSurfaceless() || EditingStar() || EditingLightSource()
            || _model.BlockPresent("gasEnvelope")
            || OreBody() is CelestialBody body && !ResourceProfile.HasGround(body);
    }

    private void BuildResources(VBoxContainer col)
    {
        // The ore state is reset before any early return, so a groundless body leaves no ore hosts
        // behind.
        InvalidateOreProfile();
        _oreHost = null;
        _oreListHost = null;
        _oreRowDetails.Clear();
        col.AddChild(UiKit.BodyLabel(
            Loc.T("What colonies can mine here. Mining rigs stand on ore regions, stretches of ground that each yield one resource."),
            12, new UiColor?(AppTheme.TextSecondary)));
        RefreshResourceHistoryButtons();

        if (EditingGroundless())
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("Stars, gas giants and black holes have no ground to mine, so they have no ore regions."),
                12, new UiColor?(AppTheme.Caution)));
            return;
        }

        LoadOreState();
        // Records the body the ore form was built for.
        _oreFormBody = OreBody();

        col = BeginSection(col, Loc.T("ABUNDANCE"));
        BuildAbundance(col);

        col = BeginSection(col, Loc.T("ORE REGIONS"));
        _oreHost = col;
        BuildOreRegions();
        RefreshOreOverlay();
    }
}
