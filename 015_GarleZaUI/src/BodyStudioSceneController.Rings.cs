/*
 * Builds the rings, ring-strip, fade and sky-gradient parts of the body studio form, and commits
 * each edit back into the working model. Ring edits go through EditRings on the rings node.
 * Sky-gradient edits go through _model.SetNode on SkyGradientPath. Both are followed by MarkDirty.
 * Bad field text is kept in _inputErrors under a path-like key and shown with SetStatus, without
 * touching the node. The strip picture's bytes live in _ringMap.Bytes, apart from the profileFile
 * entry, so the entry can be dropped or restored without losing the picture. A sky preset chip
 * counts as chosen when the saved gradient's JSON text equals that preset fitted to the current
 * scale height.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

// The rings section of the studio: the layer cards, the strip image and the fade distances. The sequence, the strip and the image
// file all live in appearance.rings.
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Builds one layer card. Every button and field closure captures index and re-reads the layers
    /// from the rings node when it runs, rather than holding on to the layer object.
    /// </summary>
    private Control RingLayerCard(int index, int count, JsonObject layer)
    {
        var card = UiKit.RowCard();
        card.Name = "RingLayer" + (index + 1);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        card.AddChild(col);
        var header = new HBoxContainer();
        col.AddChild(header);
        var title = UiKit.MonoLabel(Loc.F("LAYER {0}", index + 1), 13, AppTheme.TextPrimary);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        var up = UiKit.IconButton(LucideIcons.ArrowUp, () =>
            EditRings(o => RingEditing.MoveLayer(o, index, -1), true), 44);
        up.TooltipText = Loc.T("Draw this layer earlier (under the others)");
        // The first layer cannot move earlier and the last cannot move later. For example, with
        // count 3 the card at index 2 has its down button disabled.
        up.Disabled = index == 0;
        header.AddChild(up);
        var down = UiKit.IconButton(LucideIcons.ArrowDown, () =>
            EditRings(o => RingEditing.MoveLayer(o, index, 1), true), 44);
        down.TooltipText = Loc.T("Draw this layer later (over the others)");
        down.Disabled = index == count - 1;
        header.AddChild(down);
        var remove = UiKit.IconButton(LucideIcons.Trash, () =>
            EditRings(o =>
            {
                var list = RingEditing.Layers(o);
                // The index is checked again because the list may have shrunk since this card was
                // built.
                if (index < list.Count) list.RemoveAt(index);
            }, true), 44);
        remove.TooltipText = Loc.T("Remove this layer");
        header.AddChild(remove);

        AddRingLayerText(col, index, layer, "inner", Loc.T("Inner radius (planet radii)"), BodyFieldKind.Number);
        AddRingLayerText(col, index, layer, "outer", Loc.T("Outer radius (planet radii)"), BodyFieldKind.Number);
        AddRingLayerText(col, index, layer, "color", Loc.T("Color"), BodyFieldKind.HexColor);
        // Opacity and ringlets use the default step of 0.01 and input scale of 100. A layer
        // without the key shows the fallback value.
        AddRingLayerSlider(col, index, layer, "opacity", Loc.T("Opacity"), 0.55,
            0, 1, Percent);
        AddRingLayerSlider(col, index, layer, "ringlets", Loc.T("Ringlets"), 0.35,
            0, 1, Percent);
        // Ringlet width runs from 0.1 to 10 in steps of 0.1 with an input scale of 1. It is shown
        // in the current culture with one decimal, so 2.5 reads "2.5×".
        AddRingLayerSlider(col, index, layer, "ringletScale", Loc.T("Ringlet width"), 1,
            0.1, 10, v => System.Globalization.CultureInfo.CurrentCulture is var c
                ? string.Create(c, $"{v:0.0}×") : "", 0.1, 1);
        return card;
    }

    private void AddRingLayerSlider(VBoxContainer col, int index, JsonObject layer, string key, string label,
        double fallback, double min, double max, Func<double, string> format,
        double step = 0.01, double inputScale = 100)
    {
        // Reads the stored value as a double and falls back when the key is absent or not numeric.
        // It is read once, when the row is built.
        double Current() => layer[key] is JsonValue v && v.TryGetValue(out double d) ? d : fallback;
        // The start value is clamped so a stored opacity of 1.4 shows at 1. Changes are rounded to
        // four decimals, so 0.123456 is stored as 0.1235. A change is written only if a layer
        // object still sits at that index.
        col.AddChild(UiKit.RangedSliderRow(label, Math.Clamp(Current(), min, max), min, max, changed =>
            EditRings(o => { if (RingEditing.Layers(o) is { } l && index < l.Count && l[index] is JsonObject lo) lo[key] = Math.Round(changed, 4); }, false),
            step, format, inputScale: inputScale));
    }

    private void AddRingLayerText(VBoxContainer col, int index, JsonObject layer, string key,
        string label, BodyFieldKind kind)
    {
        var row = NewFieldRow(label, false, out var fieldsRow, out _);
        var text = new LineEdit
        {
            Text = FieldText(kind, null, false, FormatNode(layer[key])),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(text, new Vector2(UiKit.StackFormFields ? 0 : 96, 36), 13);
        // The key follows the JSON path, e.g. "appearance.rings.layers[0].color" for the first
        // layer's colour.
        var errorKey = "appearance.rings.layers[" + index + "]." + key;
        // There are three outcomes. A colour that parses is written as its node. A number that
        // parses with the invariant culture is written as a double. Other non-empty text records
        // an error. Blank text neither writes nor flags anything, so the stored value stays.
        Action<string> commit = t =>
        {
            if (kind == BodyFieldKind.HexColor && TryNode(t, kind, out JsonNode color))
            {
                ClearInputErrors(errorKey);
                EditRings(o => { if (RingEditing.Layers(o) is { } l && index < l.Count && l[index] is JsonObject lo) lo[key] = color; }, false);
            }
            else if (kind != BodyFieldKind.HexColor && double.TryParse(t.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var d))
            {
                ClearInputErrors(errorKey);
                EditRings(o => { if (RingEditing.Layers(o) is { } l && index < l.Count && l[index] is JsonObject lo) lo[key] = d; }, false);
            }
            else if (!string.IsNullOrWhiteSpace(t))
            {
                _inputErrors[errorKey] = kind == BodyFieldKind.HexColor ? Loc.F("{0}: type a color as #RRGGBB", label) : Loc.F("{0}: must be a number", label);
                SetStatus(_inputErrors[errorKey], true);
                // An error still marks the form dirty, but the node keeps its last good value.
                MarkDirty(false);
            }
        };
        text.TextChanged += NumberAware(text, kind, commit);
        fieldsRow.AddChild(text);
        // The colour swatch goes through the same commit, so picked and typed colours follow one
        // path.
        if (kind == BodyFieldKind.HexColor) AddColorSwatch(fieldsRow, text, label, commit, false);
        EndFieldRow(fieldsRow, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40)), null);
        col.AddChild(row);
    }

    /// <summary>The strip source: its help, the imported picture with its import and remove buttons, and the strip's radii.</summary>
    private void BuildRingStrip(VBoxContainer col, JsonObject rings)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T("A picture of the rings from the inner edge to the outer edge, like a photo strip: the left end is the inner edge (the bottom of a tall picture). Its height is averaged. Transparent parts are gaps."),
            color: AppTheme.TextSecondary));
        ArtStatus(col, _ringMap, Loc.T("strip image"),
            Loc.T("Inherited strip image from the catalog."));

        if (_ringMap.Bytes != null && LoadPictureTexture(_ringMap.Bytes) is { } preview)
            col.AddChild(RingStripPreview(preview));

        col.AddChild(UiKit.OutlinedButton(
            Loc.T("IMPORT / REPLACE STRIP IMAGE"), OpenRingStripDialog, LucideIcons.FolderOpen));
        col.AddChild(UiKit.OutlinedButton(
            Loc.T("REMOVE STRIP IMAGE"), RemoveRingStrip, LucideIcons.Trash,
            destructive: true));

        AddRingRadiusText(col, rings, "innerRadius", Loc.T("Strip inner radius (planet radii)"));
        AddRingRadiusText(col, rings, "outerRadius", Loc.T("Strip outer radius (planet radii)"));
    }

    /// <summary>An optional number above zero on the rings node; an empty field removes the key.</summary>
    private void AddRingRadiusText(VBoxContainer col, JsonObject rings, string key, string label)
    {
        // The same row serves the strip radii and the fade distances. Each must be empty or a
        // number above zero.
        var row = NewFieldRow(label, false, out var fieldsRow, out _);
        var text = new LineEdit
        {
            Name = "Ring_" + key,
            Text = FieldText(BodyFieldKind.Number, null, false, FormatNode(rings[key])),
            PlaceholderText = Loc.T("from the layers"),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(text, new Vector2(UiKit.StackFormFields ? 0 : 96, 36), 13);
        var errorKey = "appearance.rings." + key;
        text.TextChanged += NumberAware(text, BodyFieldKind.Number, t =>
        {
            // Clearing the field removes the key, so the value falls back to what the placeholder
            // describes.
            if (string.IsNullOrWhiteSpace(t))
            {
                _inputErrors.Remove(errorKey);
                EditRings(o => o.Remove(key), false);
            }
            else if (!BodyNumberText.TryParse(t, out var d) || !(d > 0))
            {
                _inputErrors[errorKey] = Loc.F("{0}: must be a number above 0", label);
                SetStatus(_inputErrors[errorKey], true);
                MarkDirty(false);
            }
            else
            {
                _inputErrors.Remove(errorKey);
                EditRings(o => o[key] = d, false);
            }
        });
        fieldsRow.AddChild(text);
        EndFieldRow(fieldsRow, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40)), null);
        col.AddChild(row);
    }

    /// <summary>The strip as imported, with the inner edge marked on the left and the outer edge on the right.</summary>
    private static Control RingStripPreview(Texture2D texture)
    {
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        var preview = new TextureRect
        {
            Name = "RingStrip",
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(0, AppTheme.S(28)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        stack.AddChild(preview);
        var ends = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        ends.AddChild(UiKit.MonoLabel(Loc.T("INNER EDGE"), 11, AppTheme.TextSecondary));
        ends.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        ends.AddChild(UiKit.MonoLabel(Loc.T("OUTER EDGE"), 11, AppTheme.TextSecondary));
        stack.AddChild(ends);
        return stack;
    }

    /// <summary>Switches the rings between the strip image and the layer sequence.</summary>
    private void SetRingSource(bool strip)
    {
        // The current source is read from whether profileFile is set, not from whether strip bytes
        // are loaded.
        var hasStrip = RingsNode?["profileFile"] != null;
        // Choosing the source already in use only rebuilds the form.
        if (strip == hasStrip) { RebuildForm(); return; }
        if (!strip)
            // Keep the strip's bytes in the buffer, so the switch can come back; only the profileFile entry is dropped.
            EditRings(o => o.Remove("profileFile"), true);
        else if (_ringMap.Bytes == null)
        {
            // With no picture yet, profileFile is not written here. ImportRingStrip writes it only
            // once a picture imports.
            RebuildForm();
            OpenRingStripDialog();  // no strip yet: pick the picture right away
        }
        else
            EditRings(o => o["profileFile"] = OwnArtPath(BodyArtFile.RingProfile), true);
    }

    private void OpenRingStripDialog()
    {
        // The picker hangs off the UI layer when there is one, else the host. Its first callback
        // argument is ignored and only the bytes are imported.
        NativeFilePicker.OpenImage(_uiLayer ?? (Node)_host, Loc.T("Import ring strip image"), (_, bytes) => ImportRingStrip(bytes), message =>
            SetStatus(Loc.F("Import failed: {0}", message), true), false);
    }

    /// <summary>Bytes in: a picture taller than wide is turned so its bottom becomes the inner (left) end.</summary>
    private void ImportRingStrip(byte[] bytes)
    {
        string? note = null;
        byte[] png;
        try
        {
            // The picture is converted to RGBA8 before any turn, so the PNG written out always has
            // that format.
            using var picture = DecodePicture(bytes, out _, out _);
            picture.Convert(Image.Format.Rgba8);
            if (picture.GetHeight() > picture.GetWidth())
            {
                // Turning clockwise moves the bottom row to the left column. For example, a
                // 4-wide, 512-tall picture becomes 512 wide and 4 tall, with its inner edge on the
                // left.
                picture.Rotate90(ClockDirection.Clockwise);
                note = Loc.T("It was turned so its bottom is the inner edge.");
            }
            png = picture.SavePngToBuffer();
        }
        catch (Exception e) when (e is System.IO.InvalidDataException or System.IO.IOException or ArgumentException)
        {
            SetStatus(Loc.F("Could not import the strip image: {0}", e.Message), true);
            return;
        }
        // The bytes are stored before profileFile is written, so the entry never points at a
        // missing picture within this flow.
        _ringMap.Bytes = png;
        EditRings(o => o["profileFile"] = OwnArtPath(BodyArtFile.RingProfile), true);
        FramePreviewWholePlanet();
        SetStatus(note is null
            ? Loc.F("Imported a {0} ring strip into the workspace.", _ringMap.Canvas)
            : Loc.F("Imported a {0} ring strip into the workspace. {1}", _ringMap.Canvas, note), false);
    }

    private void RemoveRingStrip()
    {
        // Unlike switching to layers in SetRingSource, this drops the bytes too, so there is
        // nothing to switch back to.
        _ringMap.Bytes = null;
        EditRings(o => o.Remove("profileFile"), true);
        SetStatus(Loc.T("Ring strip removed; the rings use their layers. Save or apply to keep the change."), false);
    }

    /// <summary>Hands the imported strip to the ring renderer as the preview for this body's ring file.</summary>
    private void RegisterRingPreview()
    {
        // Returns quietly when no strip is held, when the PNG fails to load, or when Collapse
        // gives no texture.
        if (_ringMap.Bytes is not { } bytes) return;
        var image = new Image();
        if (image.LoadPngFromBuffer(bytes) != Error.Ok) return;
        // The preview is keyed by the body's own art path, the same path written into profileFile.
        if (RingProfileTextures.Collapse(image) is { } texture)
            RingProfileTextures.SetPreview(OwnArtPath(BodyArtFile.RingProfile), texture);
    }

    private void BuildRingFade(VBoxContainer col)
    {
        col.AddChild(UiKit.SectionLabel(Loc.T("FADE")));
        col.AddChild(UiKit.BodyLabel(Loc.T("Rings fade out as the planet grows on screen, between these two sizes of its radius in pixels. Leave them empty for the default (6 and 24 screens). In flight they are also gone inside the atmosphere."),
            color: AppTheme.TextSecondary));
        // The fade fields appear only when RingsV2 yields a rings object; the help text is shown
        // either way. They follow AddRingRadiusText's rules: above zero, or empty to remove the
        // key.
        if (RingsV2() is not { } rings) return;
        AddRingRadiusText(col, rings, "fadeStartPixels", Loc.T("Fade start (px)"));
        AddRingRadiusText(col, rings, "fadeEndPixels", Loc.T("Fade end (px)"));
    }

    // A synthetic banded strip with one gap, fed through the real import path.
    public void DevImportRingStrip()
    {
        const int width = 512;
        // At 512 by 4 the picture is wider than tall, so the import never turns it.
        using var image = Image.CreateEmpty(width, 4, false, Image.Format.Rgba8);
        for (var x = 0; x < width; x++)
        {
            // t runs from 0 at the inner edge to 1 at the outer edge.
            var t = x / (float)(width - 1);
            // The product of the two sines lies in [-1, 1], so noise lies in [0, 1].
            var noise = 0.5f + 0.5f * Mathf.Sin(t * 90) * Mathf.Sin(t * 23);
            var color = new Color(0.85f + 0.1f * t, 0.78f, 0.62f - 0.2f * t,
                Mathf.Clamp(noise * (t < 0.55f || t > 0.6f ? 1f : 0.05f), 0f, 1f));
            for (var y = 0; y < 4; y++) image.SetPixel(x, y, color);
        }
        ImportRingStrip(image.SavePngToBuffer());
    }

    // The sky gradient: automatic, a stock planet's stops fitted to this body's scale height, one colour, or stops of its own.

    /// <summary>The effective sky-gradient node written to the file (empty when there is no gradient of its own).</summary>
    private string CurrentSkyGradientJson()
        => _model.EffectiveNode(SkyGradientPath)?.ToJsonString() ?? "";

    /// <summary>The preset the saved gradient equals at the current scale height, or <c>null</c> for a gradient of its own.</summary>
    private string AppliedSkyPreset()
    {
        var node = CurrentSkyGradientJson();
        // The cache answers only while the saved JSON still equals the text recorded by
        // WriteSkyGradient.
        if (_appliedSkyPreset != null && _appliedSkyPresetJson == node) return _appliedSkyPreset;
        if (node.Length == 0) return null;
        var target = CandidateScaleHeight();
        // Each stock preset is refitted to the current scale height and compared as JSON text, and
        // the first match wins. A gradient saved at another scale height matches no preset.
        foreach (var preset in SkyGradient.StockPresets)
            if (SkyGradientJson(SkyGradient.Fitted(preset, target)).ToJsonString() == node) return preset.BodyId;
        return null;
    }

    private static JsonArray SkyGradientJson(IReadOnlyList<BodySkyGradientStop> stops)
    {
        var array = new JsonArray();
        foreach (var stop in stops)
            AotJson.Add(array, new JsonObject { ["altitudeMetres"] = stop.AltitudeMetres, ["color"] = ColorHex.Format(stop.Color | 0xFF000000u) });
        return array;
    }

    /// <summary>The sky gradient section: the automatic, planet and one-colour chips, the preview, then the stops.</summary>
    private void BuildSkyGradient(VBoxContainer col)
    {
        AddSection(col, Loc.T("SKY GRADIENT"));
        col.AddChild(UiKit.BodyLabel(Loc.T("The sky's color from the ground up. Automatic works it out from the sky color and the haze, dust or cloud deck layers. A planet's chip copies its sky, stretched to this body's air. Altitudes count from the surface, or from the cloud tops of a gas giant (below zero is under them). How clear the sky gets with height still follows the atmosphere."),
            color: AppTheme.TextSecondary));
        var fieldGap = Mathf.RoundToInt(AppTheme.S(4));
        var chips = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        chips.AddThemeConstantOverride("h_separation", fieldGap);
        chips.AddThemeConstantOverride("v_separation", fieldGap);
        // Only an array counts as a gradient of its own. Any other node, or none, leaves Automatic
        // chosen.
        var hasOwn = _model.EffectiveNode(SkyGradientPath) is JsonArray;
        var appliedPreset = AppliedSkyPreset();
        chips.AddChild(UiKit.Chip(Loc.T("Automatic"), !hasOwn, () =>
        {
            // Clearing the cache along with the node stops a stale preset from being reported
            // later.
            _appliedSkyPreset = null;
            _model.SetNode(SkyGradientPath, null);
            ClearInputErrors(SkyGradientPath);
            MarkDirty(true);
        }));
        foreach (var preset in SkyGradient.StockPresets)
        {
            // Each chip's closure captures its own preset, and the preset is fitted at click time,
            // so it uses the scale height current then.
            var chosen = preset;
            chips.AddChild(UiKit.Chip(Loc.F("Like {0}", preset.Name),
                hasOwn && appliedPreset == preset.BodyId,
                () => WriteSkyGradient(SkyGradient.Fitted(chosen, CandidateScaleHeight()), chosen.BodyId)));
        }
        chips.AddChild(UiKit.Chip(Loc.T("One color"),
            hasOwn && appliedPreset == OneColorSkyPreset,
            DriveGradientFromBasic));
        col.AddChild(chips);
        col.AddChild(SkyGradientPreview());
        RefreshSkyGradientPreview();

        if (!hasOwn)
        {
            col.AddChild(UiKit.OutlinedButton(Loc.T("EDIT STOPS"),
                () =>
                {
                    // The starting stops come from SkyGradient.For on the current candidate, or
                    // the last good one. They are written with no preset, so they count as
                    // hand-edited.
                    var body = _candidate ?? _lastGoodCandidate;
                    if (body is null) { SetStatus(Loc.T("Fix validation errors before editing the sky gradient."), true); return; }
                    WriteSkyGradient(SkyGradient.For(body), null);
                }, LucideIcons.Pencil));
            AddArrayReset(col, SkyGradientPath, Loc.T("RESET SKY GRADIENT"));
            return;
        }

        var stopsArray = EffectiveArray(SkyGradientPath);
        for (var i = 0; i < stopsArray.Count; i++)
        {
            // Entries that are not objects are skipped, but i still indexes the array, so stop
            // numbers and removals keep their array positions.
            if (stopsArray[i] is not JsonObject) continue;
            var index = i;
            var card = UiKit.RowCard();
            var col2 = new VBoxContainer();
            col2.AddThemeConstantOverride("separation", fieldGap);
            card.AddChild(col2);
            var header = new HBoxContainer();
            col2.AddChild(header);
            var title = UiKit.MonoLabel(Loc.F("STOP {0}", i + 1), 13,
                AppTheme.TextPrimary);
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(title);
            header.AddChild(UiKit.IconButton(LucideIcons.Trash, () => RemoveSkyGradientStop(index), 44));
            AddArrayItemText(col2, SkyGradientPath, index, "altitudeMetres", Loc.T("Altitude"),
                BodyFieldKind.Number);
            AddArrayItemText(col2, SkyGradientPath, index, "color", Loc.T("Color"),
                BodyFieldKind.HexColor);
            col.AddChild(card);
        }
        AddArrayReset(col, SkyGradientPath, Loc.T("RESET SKY GRADIENT"));
        var add = UiKit.OutlinedButton(Loc.T("ADD STOP ABOVE"),
            () =>
            {
                var list = EffectiveArray(SkyGradientPath);
                var last = list.Count > 0 ? list[^1] as JsonObject : null;
                // With no stops, or a last stop without a numeric altitude, the new stop starts
                // from 0.
                var lastAlt = last?["altitudeMetres"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
                // The new stop sits one scale height above the last, and at least 1000 m above.
                // For example, last 5000 m with scale height 8500 gives 13500; with no atmosphere
                // it gives 6000. It copies the last colour, or black.
                var height = Math.Max(1000, Math.Round(CandidateScaleHeight()));
                AotJson.Add(list, new JsonObject
                {
                    ["altitudeMetres"] = lastAlt + height,
                    ["color"] = last?["color"] is JsonValue c ? c.ToString() : "#000000",
                });
                _model.SetNode(SkyGradientPath, list);
                MarkDirty(true);
            }, LucideIcons.Plus);
        // A gradient holds at most eight stops through this button.
        add.Disabled = stopsArray.Count >= 8;
        col.AddChild(add);
    }

    private void RemoveSkyGradientStop(int index)
    {
        // Removing the only stop clears the gradient back to Automatic instead of leaving an empty
        // array.
        if (EffectiveArray(SkyGradientPath).Count <= 1)
        {
            _model.SetNode(SkyGradientPath, null);
            ClearInputErrors(SkyGradientPath);
            MarkDirty(true);
            return;
        }
        RemoveArrayItem(SkyGradientPath, index);
    }

    /// <summary>Writes a gradient as the preview draws it. <paramref name="preset"/> names the chip it equals, <c>null</c> when it is hand-edited.</summary>
    private void WriteSkyGradient(IReadOnlyList<BodySkyGradientStop> stops, string preset)
    {
        _model.SetNode(SkyGradientPath, SkyGradientJson(stops));
        ClearInputErrors(SkyGradientPath);
        _appliedSkyPreset = preset;
        // The JSON is snapshotted after SetNode, so AppliedSkyPreset can recognise the chip at
        // once. Hand-edited gradients store no snapshot.
        _appliedSkyPresetJson = preset == null ? null : CurrentSkyGradientJson();
        MarkDirty(true);
    }

    /// <summary>A length in the current display unit, followed by the unit's symbol.</summary>
    private static string LengthText(double metres)
    {
        var unit = BodyStudioUnits.Current(MeasureQuantity.Length);
        // The metres are formatted as number text first, and that text is converted to the display
        // unit.
        return BodyStudioUnits.ToDisplay(MeasureQuantity.Length, BodyNumberText.Format(metres)) + " " + unit.Symbol;
    }

    /// <summary>
    /// Gives 0 when there is no candidate, no last good candidate, or no atmosphere.
    /// </summary>
    private double CandidateScaleHeight()
        => (_candidate ?? _lastGoodCandidate)?.Atmosphere?.ScaleHeight ?? 0;
}
