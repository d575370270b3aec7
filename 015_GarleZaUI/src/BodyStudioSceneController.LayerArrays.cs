/*
 * Builds the body editor's list-valued sections (cloud layers, haze layers and extra wave swells)
 * as cards of per-entry fields, along with the orbit-shape fields and the refresh that follows
 * every edit. Each list edit makes the same round trip: EffectiveArray returns a deep copy of the
 * list the model currently resolves, the handler changes that copy, _model.SetNode writes the
 * whole list back, and MarkDirty flags unsaved state and then either rebuilds the form or
 * refreshes readouts in place. Controls keep an index into the list, not the JSON object, and
 * re-read the list when they fire, so an index that no longer exists is ignored. ConicMu and its
 * helpers work out µ for what the edited body orbits from the comparison bodies.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The appearance and hab-zone sections of the body editor, split out of
/// <see cref="BodyStudioSceneController"/> so each file stays a reviewable size. These are methods
/// of the same controller, working against the same model and edit state.
/// </summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Uppercases the first character only when it is a lowercase letter, so "semi-major axis"
    /// becomes "Semi-major axis"; an empty string, or one starting with an uppercase letter, digit
    /// or symbol, comes back unchanged.
    /// </summary>
    private static string SentenceCase(string label)
    {
        return label.Length > 0 && char.IsLower(label[0])
            ? char.ToUpperInvariant(label[0]) + label[1..]
            : label;
    }

    /// <summary>
    /// The spacer is added before the title, so the 8-unit gap sits above the heading and separates
    /// it from the previous section.
    /// </summary>
    private static void AddSection(VBoxContainer col, string title)
    {
        col.AddChild(UiKit.Spacer(8));
        col.AddChild(UiKit.SectionLabel(title));
    }

    // ---------------- appearance lists ----------------

    private void BuildCloudLayers(VBoxContainer col)
    {
        // This copy is read once, to build the cards and to decide whether ADD is enabled; every
        // control re-reads the list when it fires, because the model may have changed since the
        // form was built.
        var array = EffectiveArray("appearance.atmosphereVisuals.cloudLayers");
        for (var index = 0; index < array.Count; index++)
        {
            // Non-object entries get no card but keep their position, so the index passed to each
            // field helper still matches the stored array.
            if (array[index] is not JsonObject layer)
            {
                continue;
            }
            var card = UiKit.RowCard();
            var cardCol = new VBoxContainer();
            cardCol.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            card.AddChild(cardCol);
            var head = new HBoxContainer();
            cardCol.AddChild(head);
            // With no id the title is one-based, e.g. the entry at index 0 shows "cloud-1", the
            // same id DefaultCloud gives a new entry at that position.
            var title = UiKit.MonoLabel(StringAt(layer, "id") ?? $"cloud-{index + 1}", 13, AppTheme.TextPrimary);
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            title.ClipText = true;
            head.AddChild(title);
            // A per-iteration copy: a lambda capturing the for-loop variable itself would see its
            // final value, array.Count, and every trash button would then remove nothing.
            var i = index;
            head.AddChild(UiKit.IconButton(LucideIcons.Trash,
                    () => RemoveArrayItem("appearance.atmosphereVisuals.cloudLayers", i),
                    44f));
            // Every row here passes true, so AddLayerText binds it to the cloud-layer list; the
            // call order is the on-screen row order.
            AddLayerText(cardCol, index, true, "id", Loc.T("Id"), BodyFieldKind.Text);
            AddCloudStyle(cardCol, index, StringAt(layer, "style") ?? "convective");
            AddLayerText(cardCol, index, true, "altitudeMetres", Loc.T("Altitude"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "thicknessMetres", Loc.T("Thickness"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "featureWidthMetres", Loc.T("Feature width"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "featureHeightMetres", Loc.T("Feature height"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "coverage", Loc.T("Coverage (0–1)"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "clustering", Loc.T("Clustering (0–1)"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "topColor", Loc.T("Top color"), BodyFieldKind.HexColor);
            AddLayerText(cardCol, index, true, "baseColor", Loc.T("Base color"), BodyFieldKind.HexColor);
            AddLayerText(cardCol, index, true, "opacity", Loc.T("Opacity (0–1)"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "windMetresPerSecond", Loc.T("Wind"), BodyFieldKind.Number);
            // These two use sliders, which show the value clamped to 0..1 and store it rounded to
            // two decimals.
            AddLayerSlider(cardCol, index, true, "evolution", Loc.T("Evolution speed"));
            AddLayerSlider(cardCol, index, true, "turbulence", Loc.T("Turbulence strength"));
            AddLayerText(cardCol, index, true, "latitudeCentreRad", Loc.T("Region centre"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "latitudeSpreadRad", Loc.T("Region spread"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, true, "minCameraZoom", Loc.T("LOD minimum zoom"), BodyFieldKind.Number);
            col.AddChild(card);
        }
        // The reset button only appears when this list is overridden against a base definition;
        // see AddArrayReset.
        AddArrayReset(col, "appearance.atmosphereVisuals.cloudLayers", Loc.T("RESET CLOUD LAYERS"));
        var add = UiKit.OutlinedButton(Loc.T("ADD CLOUD LAYER"), () =>
        {
            var list = EffectiveArray("appearance.atmosphereVisuals.cloudLayers");
            // The new entry's id comes from the current count: with two layers present the added
            // one is "cloud-3".
            AotJson.Add(list, DefaultCloud(list.Count));
            _model.SetNode("appearance.atmosphereVisuals.cloudLayers", list);
            // Adding cloud visuals also switches on the physical atmosphere block with starting
            // values when that block is absent.
            EnsurePhysicalAtmosphere();
            // A rebuild is needed so a card is created for the new entry and the ADD button's
            // limit is rechecked.
            MarkDirty(rebuildForm: true);
        }, LucideIcons.Plus);
        // At most three cloud layers; the count is current because every add and remove rebuilds
        // the form.
        add.Disabled = array.Count >= 3;
        col.AddChild(add);
    }

    /// <summary>
    /// Same card layout as BuildCloudLayers, but rows pass false so they bind to the haze list,
    /// titles use the warning colour, and there are no sliders or morphology picker.
    /// </summary>
    private void BuildHazeLayers(VBoxContainer col)
    {
        var array = EffectiveArray("appearance.atmosphereVisuals.hazeLayers");
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index] is not JsonObject layer)
            {
                continue;
            }
            var card = UiKit.RowCard();
            var cardCol = new VBoxContainer();
            cardCol.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            card.AddChild(cardCol);
            var head = new HBoxContainer();
            cardCol.AddChild(head);
            var title = UiKit.MonoLabel(StringAt(layer, "id") ?? $"haze-{index + 1}", 13, AppTheme.Warning);
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            title.ClipText = true;
            head.AddChild(title);
            var i = index;
            head.AddChild(UiKit.IconButton(LucideIcons.Trash,
                    () => RemoveArrayItem("appearance.atmosphereVisuals.hazeLayers", i),
                    44f));
            AddLayerText(cardCol, index, false, "id", Loc.T("Id"), BodyFieldKind.Text);
            AddLayerText(cardCol, index, false, "baseAltitudeMetres", Loc.T("Base altitude"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, false, "topAltitudeMetres", Loc.T("Top altitude"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, false, "color", Loc.T("Color"), BodyFieldKind.HexColor);
            AddLayerText(cardCol, index, false, "opacity", Loc.T("Opacity (0–1)"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, false, "grain", Loc.T("Grain (0–1)"), BodyFieldKind.Number);
            AddLayerText(cardCol, index, false, "windMetresPerSecond", Loc.T("Wind"), BodyFieldKind.Number);
            col.AddChild(card);
        }
        AddArrayReset(col, "appearance.atmosphereVisuals.hazeLayers", Loc.T("RESET HAZE LAYERS"));
        var add = UiKit.OutlinedButton(Loc.T("ADD HAZE LAYER"), () =>
        {
            var list = EffectiveArray("appearance.atmosphereVisuals.hazeLayers");
            AotJson.Add(list, DefaultHaze(list.Count));
            _model.SetNode("appearance.atmosphereVisuals.hazeLayers", list);
            EnsurePhysicalAtmosphere();
            MarkDirty(rebuildForm: true);
        }, LucideIcons.Plus);
        // At most two haze layers can be added.
        add.Disabled = array.Count >= 2;
        col.AddChild(add);
    }

    /// <summary>
    /// The cloud flag picks which of the two layer lists the slider edits; no row is added for a
    /// stale index or a non-object entry.
    /// </summary>
    private void AddLayerSlider(VBoxContainer col, int index, bool cloud, string key, string label)
    {
        var path = cloud ? "appearance.atmosphereVisuals.cloudLayers" : "appearance.atmosphereVisuals.hazeLayers";
        var array = EffectiveArray(path);
        if (index >= array.Count || array[index] is not JsonObject layer)
        {
            return;
        }
        var node = FormatNode(layer[key]);
        // Missing or unparseable values start the slider at 0; a stored 1.7 shows as 1 and -0.2 as
        // 0. The clamp only sets the starting position, and the stored value stays until the
        // slider moves.
        var current = BodyNumberText.TryParse(node, out var parsed) ? System.Math.Clamp(parsed, 0, 1) : 0;
        col.AddChild(UiKit.SliderRow(label, current, value =>
        {
            // A fresh copy on each change; writing back the build-time copy would undo edits made
            // through other rows since the form was built.
            var list = EffectiveArray(path);
            if (index >= list.Count || list[index] is not JsonObject target)
            {
                return;
            }
            // Rounded to two places to match the 0.01 step, e.g. 0.4567 is stored as 0.46.
            target[key] = JsonValue.Create(System.Math.Round(value, 2));
            _model.SetNode(path, list);
            // No rebuild: the slider already shows the new value.
            MarkDirty();
        }, step: 0.01));
    }

    /// <summary>
    /// Maps the cloud flag to the cloud or haze list path and hands the rest to AddArrayItemText.
    /// </summary>
    private void AddLayerText(
        VBoxContainer col,
        int index,
        bool cloud,
        string key,
        string label,
        BodyFieldKind kind)
    {
        AddArrayItemText(
            col,
            cloud ? "appearance.atmosphereVisuals.cloudLayers" : "appearance.atmosphereVisuals.hazeLayers",
            index,
            key,
            label,
            kind);
    }

    // ---------------- wave harmonics ----------------

    private void BuildWaveHarmonics(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T(
                "Extra swells add to the main wave above. Physics and visuals use the " +
                "same combined surface. Long, low swells keep boats and seaplanes steady; " +
                "short, steep ones make the sea choppy and cost more to simulate."),
            12,
            AppTheme.TextSecondary));
        var array = EffectiveArray("water.waveHarmonics");
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index] is not JsonObject)
            {
                continue;
            }
            var card = UiKit.RowCard();
            var cardCol = new VBoxContainer();
            cardCol.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            card.AddChild(cardCol);
            var head = new HBoxContainer();
            cardCol.AddChild(head);
            // Numbering starts at 2 because these entries are extra swells on top of the main
            // wave, so index 0 is "SWELL 2".
            var title = UiKit.MonoLabel(Loc.F("SWELL {0}", index + 2), 13, AppTheme.TextPrimary);
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            head.AddChild(title);
            var i = index;
            head.AddChild(UiKit.IconButton(LucideIcons.Trash,
                () => RemoveArrayItem("water.waveHarmonics", i),
                44f));
            AddArrayItemText(cardCol, "water.waveHarmonics", index, "amplitudeMetres", Loc.T("Amplitude"), BodyFieldKind.Number);
            AddArrayItemText(cardCol, "water.waveHarmonics", index, "lengthMetres", Loc.T("Wavelength"), BodyFieldKind.Number);
            AddArrayItemText(cardCol, "water.waveHarmonics", index, "periodSeconds", Loc.T("Period"), BodyFieldKind.Number);
            AddArrayItemText(cardCol, "water.waveHarmonics", index, "phase", Loc.T("Phase offset (0 to 1)"), BodyFieldKind.Number);
            col.AddChild(card);
        }
        AddArrayReset(col, "water.waveHarmonics", Loc.T("RESET SWELLS"));
        var add = UiKit.OutlinedButton(Loc.T("ADD SWELL"), () =>
        {
            var list = EffectiveArray("water.waveHarmonics");
            // The model supplies a new swell's starting values, given the current count.
            AotJson.Add(list, _model.DefaultWaveHarmonic(list.Count));
            _model.SetNode("water.waveHarmonics", list);
            MarkDirty(rebuildForm: true);
        }, LucideIcons.Plus);
        // At most two extra swells.
        add.Disabled = array.Count >= 2;
        col.AddChild(add);
        // Validation runs with a fresh error collector, and WaveSummary may return null, in which
        // case no label is added. The summary is only built here, so edits that do not rebuild the
        // form leave it unchanged.
        var summary = BodyPatchEditorModel.WaveSummary(_model.Validate(new CodecErrors()));
        if (summary is not null)
        {
            col.AddChild(UiKit.BodyLabel(summary, 12, AppTheme.TextSecondary));
        }
    }

    /// <summary>
    /// Builds one labelled text row bound to key on the entry at index in the list at path; it
    /// returns without adding anything for a stale index or a non-object entry.
    /// </summary>
    private void AddArrayItemText(
        VBoxContainer col,
        string path,
        int index,
        string key,
        string label,
        BodyFieldKind kind)
    {
        var array = EffectiveArray(path);
        if (index >= array.Count || array[index] is not JsonObject item)
        {
            return;
        }
        var grid = NewFieldRow(label, true, out var inputRow, out _);
        // Only numeric fields look up a physical quantity, and the lookup can still give null, in
        // which case no unit chip is shown.
        var quantity = kind == BodyFieldKind.Number ? BodyFieldUnits.ArrayItemQuantity(path, key) : null;
        var unitLabel = quantity is { } q ? UnitChip(q) : null;
        // The starting text is the stored value run through FormatNode and then FieldText with
        // this field's kind and quantity.
        var edit = new LineEdit
        {
            Text = FieldText(kind, quantity, false, FormatNode(item[key])),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // With stacked form fields the minimum width is 0 so the field takes the row; otherwise it
        // is FieldInputMinWidth wide.
        StyleStudioField(edit, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth, 36), 12);
        // The field's text is applied to this one entry of the array.
        var binding = new ArrayItemFieldBinding
        {
            Owner = this, Path = path, Index = index, Edit = edit, Kind = kind, Key = key,
            Quantity = quantity, DisplayQuantity = quantity ?? default, FieldLabel = Loc.T(label),
        };
        if (quantity is { } rowQuantity && unitLabel is not null)
        {
            // When the display unit changes, the binding redraws this row's value in the new unit.
            RegisterUnitRow(rowQuantity, unitLabel, binding.ResetText);
        }
        // NumberAware wraps ApplyText with this field's kind, and each text change goes through
        // it.
        edit.TextChanged += NumberAware(edit, kind, binding.ApplyText);
        inputRow.AddChild(edit);
        // The unit slot gets the same width whether or not a chip goes into it.
        var unitSlot = FieldSlot(UnitSlotWidth());
        if (unitLabel is not null)
        {
            unitSlot.AddChild(unitLabel);
        }
        // Hex colour fields also get a swatch that writes through the same ApplyText as typing
        // does.
        if (kind == BodyFieldKind.HexColor)
        {
            AddColorSwatch(inputRow, edit, label, binding.ApplyText);
        }
        EndFieldRow(inputRow, unitSlot, FieldSlot(EditorTopBarChrome.ToolSide(40)));
        col.AddChild(grid);
    }

    /// <summary>
    /// The current style is matched case-insensitively against CloudMorphologies; a missing or
    /// unknown style leaves item 0 selected.
    /// </summary>
    private void AddCloudStyle(VBoxContainer col, int index, string selected)
    {
        var row = NewFieldRow(Loc.T("Morphology"), true, out var inputRow, out _);
        var option = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 36)),
            ClipText = true,
            FitToLongestItem = false,
        };
        var chosen = 0;
        for (var i = 0; i < CloudMorphologies.Length; i++)
        {
            option.AddItem(Loc.T(CloudMorphologies[i].Label));
            // If more than one entry matches, the last match is selected.
            if (string.Equals(CloudMorphologies[i].Value, selected, System.StringComparison.OrdinalIgnoreCase))
            {
                chosen = i;
            }
        }
        option.Selected = chosen;
        option.ItemSelected += value =>
        {
            // The index is clamped to the list's range before use, so an out-of-range selection
            // picks the first or last morphology.
            var next = System.Math.Clamp((int)value, 0, CloudMorphologies.Length - 1);
            var list = EffectiveArray("appearance.atmosphereVisuals.cloudLayers");
            if (index >= list.Count || list[index] is not JsonObject layer)
            {
                return;
            }
            // Stores the morphology's Value, not its translated label, so the saved data does not
            // depend on the UI language.
            layer["style"] = CloudMorphologies[next].Value;
            _model.SetNode("appearance.atmosphereVisuals.cloudLayers", list);
            MarkDirty();
        };
        inputRow.AddChild(option);
        EndFieldRow(inputRow, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40)));
        col.AddChild(row);
    }

    /// <summary>
    /// The button appears only when the model has a base definition and this list is overridden.
    /// The tooltip depends on whether the base has a value here: restore the inherited list, or
    /// remove the authored one.
    /// </summary>
    private void AddArrayReset(VBoxContainer col, string path, string label)
    {
        if (!_model.HasBaseDefinition || !_model.PathOverridden(path))
        {
            return;
        }
        var reset = UiKit.OutlinedButton(label, () =>
        {
            // After the reset, input errors under the path are cleared, and the form is rebuilt so
            // the cards show the restored list.
            _model.ResetPath(path);
            ClearInputErrors(path);
            MarkDirty(rebuildForm: true);
        }, LucideIcons.RotateCcw);
        reset.TooltipText = _model.HasBaseValue(path)
            ? Loc.T("Restore the inherited catalog list")
            : Loc.T("Remove this authored list");
        col.AddChild(reset);
    }

    private void RemoveArrayItem(string path, int index)
    {
        var array = EffectiveArray(path);
        // An out-of-range index leaves the list unchanged, but it is still written back and the
        // form still rebuilt.
        if (index >= 0 && index < array.Count)
        {
            array.RemoveAt(index);
        }
        _model.SetNode(path, array);
        // All input errors under the list's path are dropped, since a removal shifts the position
        // of every later entry.
        ClearInputErrors(path);
        MarkDirty(rebuildForm: true);
    }

    private void ClearInputErrors(string pathPrefix)
    {
        // A plain ordinal prefix test, so any key starting with the same characters is also
        // removed; the matching keys are copied first so the collection is not changed while it is
        // being enumerated.
        foreach (var key in _inputErrors.Keys.Where(key => key.StartsWith(pathPrefix, System.StringComparison.Ordinal)).ToArray())
        {
            _inputErrors.Remove(key);
        }
    }

    private JsonArray EffectiveArray(string path)
    {
        // The deep clone means changes to the returned array reach the model only through SetNode;
        // a missing or non-array node gives a new empty array.
        return (_model.EffectiveNode(path) as JsonArray)?.DeepClone().AsArray() ?? new JsonArray();
    }

    /// <summary>
    /// Starting values for a new cloud layer; the id is one-based from index, so index 0 gives
    /// "cloud-1".
    /// </summary>
    private static JsonObject DefaultCloud(int index)
    {
        return new JsonObject
        {
            ["id"] = $"cloud-{index + 1}",
            ["style"] = "convective",
            ["altitudeMetres"] = 1800,
            ["thicknessMetres"] = 1200,
            ["featureWidthMetres"] = 1100,
            ["featureHeightMetres"] = 360,
            ["coverage"] = 0.45,
            ["clustering"] = 0.4,
            ["topColor"] = "#FFFFFF",
            ["baseColor"] = "#B8C2CC",
            ["opacity"] = 0.85,
            ["windMetresPerSecond"] = 10,
            ["evolution"] = 0.5,
            ["turbulence"] = 0.5,
            ["latitudeCentreRad"] = 0,
            ["latitudeSpreadRad"] = System.Math.PI,
            ["minCameraZoom"] = 0.03,
        };
    }

    /// <summary>
    /// Starting values for a new haze layer, with a one-based id from index.
    /// </summary>
    private static JsonObject DefaultHaze(int index)
    {
        return new JsonObject
        {
            ["id"] = $"haze-{index + 1}",
            ["baseAltitudeMetres"] = 0,
            ["topAltitudeMetres"] = 12000,
            ["color"] = "#FFFFFF66",
            ["opacity"] = 0.12,
            ["grain"] = 0.15,
            ["windMetresPerSecond"] = 4,
        };
    }

    private void EnsurePhysicalAtmosphere()
    {
        // An atmosphere block that is already present is left untouched; only an absent one is
        // enabled with the values below.
        if (_model.BlockPresent("atmosphere"))
        {
            return;
        }
        _model.SetBlockEnabled("atmosphere", true, new JsonObject
        {
            ["surfaceDensity"] = 1.225,
            ["scaleHeight"] = 8500,
            ["topAltitude"] = 100000,
        });
    }

    // ---------------- shared ----------------

    private void MarkDirty(bool rebuildForm = false)
    {
        // Every edit sets the dirty flag, invalidates the ore profile and sets _evaluationDelay
        // back to 0.45, so a quick run of edits keeps resetting it.
        _dirty = true;
        InvalidateOreProfile();
        _evaluationDelay = 0.45;
        SetStatus(Loc.T("Unsaved changes"));
        RefreshTitle();
        // The rebuild path returns early and skips the in-place refresh below.
        if (rebuildForm)
        {
            RebuildForm();
            return;
        }
        // A full form rebuild would hand a half-typed value straight back, so only the
        // readouts and the layer preview refresh here.
        RefreshOrbitShapeReadout();
        RefreshTerrainLayerPreview();
    }

    /// <summary>
    /// Updates every registered "same orbit, another shape" readout from the values on
    /// screen. Driven from <see cref="MarkDirty"/> (every field edit), so it never needs a
    /// form rebuild.
    /// </summary>
    private void RefreshOrbitShapeReadout()
    {
        foreach (var (label, input, block) in _orbitShapeReadouts)
        {
            // Labels that have been freed are skipped, not updated.
            if (!GodotObject.IsInstanceValid(label))
            {
                continue;
            }
            var text = _model.OrbitShapeSummary(input, block);
            // Text is assigned only when it differs, so an unchanged readout is not rewritten on
            // every edit.
            if (label.Text != text)
            {
                label.Text = text;
            }
        }
        // The zone hint is refreshed on the same path, so it also follows every field edit.
        RefreshOrbitZoneHint();
    }

    /// <summary>
    /// Updates the habitable-zone hint row from the values on screen. Driven from
    /// <see cref="RefreshOrbitShapeReadout"/>.
    /// </summary>
    private void RefreshOrbitZoneHint()
    {
        if (_orbitZoneHint is null || !GodotObject.IsInstanceValid(_orbitZoneHint))
        {
            return;
        }
        var text = OrbitZoneHint();
        if (_orbitZoneHint.Text != text)
        {
            _orbitZoneHint.Text = text;
        }
        // An empty hint hides the row, and any text shows it again.
        var visible = text.Length > 0;
        if (_orbitZoneHint.Visible != visible)
        {
            _orbitZoneHint.Visible = visible;
        }
    }

    /// <summary>
    /// The orbit size and shape fields, in the spelling chosen in the settings: semi-major axis
    /// or period with eccentricity, or periapsis and apoapsis. The degrees of freedom never
    /// change - only which of them is typed in. A readout below shows the resulting orbit.
    /// </summary>
    private void AddOrbitShapeFields(VBoxContainer col, string block, string periodLabel)
    {
        // Falls back to _fallbackSettings when no frontend host is current.
        var settings = FrontendHost.Current?.Settings ?? _fallbackSettings;
        var shape = OrbitShape.FromSetting(settings.BodyStudioOrbitShape);
        col.AddChild(UiKit.ChoiceRow(
            Loc.T("Shape as"),
            OrbitShape.InputChoiceLabels,
            OrbitShape.ChoiceOf(shape),
            selected =>
            {
                // The chosen spelling is saved and the form rebuilt, because which fields appear
                // below depends on it.
                settings.BodyStudioOrbitShape = OrbitShape.ToSetting(OrbitShape.InputFromChoice(selected));
                FrontendHost.Current?.SaveSettings();
                RebuildForm();
            }));
        switch (shape)
        {
            case OrbitShapeInput.SemiMajorAxisEccentricity:
                // A binary's semi-major axis is labelled as the average separation of its members.
                AddField(col, BodyPatchEditorModel.SemiMajorAxisPathOf(block),
                    block == "binary" ? Loc.T("semi-major axis (average separation)") : Loc.T("semi-major axis"),
                    BodyFieldKind.Number);
                AddField(col, BodyPatchEditorModel.EccentricityPathOf(block),
                    Loc.T("eccentricity (0 to below 1)"), BodyFieldKind.Number);
                break;
            case OrbitShapeInput.PeriodEccentricity:
                AddField(col, BodyPatchEditorModel.PeriodPathOf(block), periodLabel, BodyFieldKind.Number);
                AddField(col, BodyPatchEditorModel.EccentricityPathOf(block),
                    Loc.T("eccentricity (0 to below 1)"), BodyFieldKind.Number);
                col.AddChild(UiKit.BodyLabel(
                    block == "binary"
                        ? Loc.T("The separation is worked out from both bodies' masses. Changing either mass later changes the period, not the separation.")
                        : Loc.T("The distance is worked out from the mass of what it orbits. Changing that mass later changes the period, not the distance."),
                    12, AppTheme.TextSecondary));
                break;
            // Periapsis and apoapsis; any shape value not matched above also ends up here.
            default:
                AddRegistryField(col, BodyPatchEditorModel.PeriapsisPathOf(block), null);
                AddRegistryField(col, BodyPatchEditorModel.ApoapsisPathOf(block), null);
                break;
        }
        // The readout starts empty. Registering it with its shape and block lets each later
        // refresh compute the same summary, and the call right after fills it at once.
        var readout = UiKit.MonoLabel("", 12, AppTheme.TextSecondary);
        readout.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(readout);
        _orbitShapeReadouts.Add((readout, shape, block));
        RefreshOrbitShapeReadout();
    }

    /// <summary>
    /// µ of what the body being edited orbits: the parent for a child, the pending member sum for a
    /// binary. Null unless that value is known, positive and finite.
    /// </summary>
    private double? ConicMu(string block)
    {
        // For a binary, exactly two pending members are needed. Otherwise the parent is found by
        // parentId: a binary parent gives the sum of its two members' µ, and any other parent
        // gives its AuthoredMu.
        var bodies = CurrentComparisonBodies();
        double? mu;
        if (block == "binary")
        {
            var members = PendingBinaryMemberIds();
            // MuSum adds two nullable values, so a missing member or an unknown µ makes the sum
            // null.
            mu = members.Count == 2 ? MuSum(members[0], members[1], bodies) : null;
        }
        else
        {
            var parent = FindBody(_model.DisplayValue("parentId"), bodies);
            if (parent?.Binary is { } binary)
            {
                mu = MuSum(binary.PrimaryId, binary.SecondaryId, bodies);
            }
            else
            {
                mu = parent is null ? null : parent.AuthoredMu;
            }
        }
        // The pattern "is > 0d" fails for null and NaN, and IsFinite rejects infinity, so e.g. -3
        // or NaN both give null.
        return mu is > 0d && double.IsFinite(mu.Value) ? mu : null;
    }

    /// <summary>The body with this id among the given ones; null for none or an empty id.</summary>
    private static BodyDef FindBody(string id, IReadOnlyList<BodyDef> bodies) =>
        string.IsNullOrEmpty(id) ? null : bodies.FirstOrDefault(body => string.Equals(body.Id, id, StringComparison.Ordinal));

    /// <summary>The summed µ of a pair; null when either member or its µ is unknown.</summary>
    private static double? MuSum(string primaryId, string secondaryId, IReadOnlyList<BodyDef> bodies) =>
        FindBody(primaryId, bodies)?.AuthoredMu + FindBody(secondaryId, bodies)?.AuthoredMu;
}
