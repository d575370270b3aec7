/*
 * Builds the terrain editing part of the body studio. It covers a preset picker that replaces the
 * layer stack, a conversion of noise-field settings into two layers, one card per placed feature,
 * and the action sheet shown when the profile is tapped. Most edits follow the same cycle: read
 * the array with EffectiveArray, change the JSON in place, write it back with _model.SetNode, then
 * call MarkDirty. Distances and horizon notes are measured from LaunchAngle, which prefers a
 * stored spawn angle only while no spawn pad structure exists. Adding features stops at 64
 * entries, and both applying a preset and adding a feature pin the terrain kind before writing.
 */
using System.Text.Json.Nodes;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    // Terrain archetype preset picker presenting illustrated terrain cards (one per disclosed preset).
    private void OpenTerrainPresetPicker()
    {
        // The modal is parented to the UI layer when there is one, otherwise to the host node.
        var picker = UiModal.Open(_uiLayer ?? (Node)_host, Loc.T("TERRAIN PRESETS"), JumpPickerWidth);
        picker.CloseOnBackdropTap = true;
        // The layer count only chooses the wording; with zero layers the warning about replacing
        // layers is left out.
        var layerCount = EffectiveArray(TerrainLayersPath).Count;
        picker.Content.AddChild(UiKit.BodyLabel(layerCount > 0
            ? Loc.P(layerCount, "A preset replaces the {0} current layer. Heights are sized to this body's radius; tweak anything afterwards.", "A preset replaces the {0} current layers. Heights are sized to this body's radius; tweak anything afterwards.")
            : Loc.T("Heights are sized to this body's radius; tweak anything afterwards."), 12, AppTheme.TextSecondary));
        // The radius is read once, so every preset card is built and previewed at the same scale.
        var radius = EditedRadius();
        foreach (var preset in Core.Bodies.TerrainLayerPresets.All)
        {
            var chosen = preset;
            // Each preset's layers are baked before any tap, so the thumbnail and the array
            // written on tap are the same data.
            var layers = Core.Bodies.TerrainLayerPresets.Build(chosen, radius);
            // Card: name + illustrative profile of the baked layer stack + short description.
            var card = UiKit.RowCard(() =>
            {
                picker.Close();
                // The kind is pinned before the layers are written, so a body that had no explicit
                // kind gets one alongside the new stack.
                PinTerrainKind();
                _model.SetNode(TerrainLayersPath, Core.Bodies.BodyDefCodec.TerrainLayersToJson(layers));
                // The whole array is replaced, so any errors left over from the old entries at
                // this path are cleared.
                ClearInputErrors(TerrainLayersPath);
                MarkDirty(true);
            });
            var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            var thumb = new TerrainProfileGraph
            {
                Compact = true,
                CustomMinimumSize = new Vector2(0, AppTheme.S(44f)),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            // The thumbnail spans PI/10 radians centred on angle 0, which is a twentieth of the
            // circumference, and draws no sea level.
            thumb.ShowTerrain(new Core.Bodies.LayeredTerrain(layers), radius,
                centreAngle: 0.0, window: System.Math.PI / 10.0, seaLevelMetres: null);
            column.AddChild(thumb);
            column.AddChild(UiKit.MonoLabel(Loc.T(chosen.Name).ToUpperInvariant(), 12, AppTheme.TextPrimary));
            // Loc.P picks the singular or plural form from the layer count. {1} is the preset
            // summary and {0} is the count, so three layers reads "summary · 3 layers".
            var summary = UiKit.BodyLabel(Loc.P((long)layers.Length, "{1} · {0} layer", "{1} · {0} layers", Loc.T(chosen.Summary)), 11, AppTheme.TextSecondary);
            summary.MouseFilter = Control.MouseFilterEnum.Ignore;
            column.AddChild(summary);
            card.AddChild(column);
            picker.Content.AddChild(card);
        }
    }

    // Turns the estate's noise-field terrain into layers (for "Customise these layers"). The amplitude
    // becomes a dominant large layer and the frequency and octaves drive the majors and the minor layer.
    private JsonArray TerrainLayersFromNoise()
    {
        var radius = EditedRadius();
        // The amplitude is stored as a fraction of the radius. For example, 0.002 on a 6,000,000 m
        // body gives 12,000 m. A value that fails to parse gives 0.
        var amplitude = BodyNumberText.TryParse(_model.DisplayValue("terrain.amplitudeFraction"), out var fraction) ? fraction * radius : 0.0;
        // The negated test also sends a NaN amplitude to the fallback.
        if (!(amplitude > 0.0))
        {
            // With no usable amplitude, the first preset is used instead of a flat stack.
            return Core.Bodies.BodyDefCodec.TerrainLayersToJson(Core.Bodies.TerrainLayerPresets.Build(Core.Bodies.TerrainLayerPresets.All[0], radius));
        }
        // A missing or non-positive frequency becomes 7 and octaves become 8. The seed only has to
        // parse and defaults to 1.
        var frequency = BodyNumberText.TryParseInteger(_model.DisplayValue("terrain.baseFrequency"), out var frequencyValue) && frequencyValue > 0 ? frequencyValue : 7;
        var octaves = BodyNumberText.TryParseInteger(_model.DisplayValue("terrain.octaves"), out var octavesValue) && octavesValue > 0 ? octavesValue : 8;
        var seed = BodyNumberText.TryParseInteger(_model.DisplayValue("terrain.seed"), out var seedValue) ? seedValue : 1;
        // The first layer carries the full amplitude; 8 octaves give detail 7/3, clamped to 1,
        // while 2 octaves give 0.33. The second layer multiplies the repetitions by
        // SkyGradientPreviewTexels, capped at 4,000,000. It takes 1% of the amplitude, so 12,000 m
        // gives 120 m, with a floor of 1 m. It uses seed + 1.
        var layers = new[]
        {
            new Core.Bodies.TerrainLayerDef
            {
                Shape = Core.Bodies.TerrainLayerShape.Rough,
                Repetitions = frequency,
                HeightMetres = Core.Bodies.TerrainLayerPresets.RoundSignificant(amplitude, 2),
                Detail = System.Math.Clamp((octaves - 1) / 3.0, 0.0, 1.0),
                Seed = seed,
            },
            new Core.Bodies.TerrainLayerDef
            {
                Shape = Core.Bodies.TerrainLayerShape.Rough,
                Repetitions = System.Math.Min(4_000_000, frequency * (int)SkyGradientPreviewTexels),
                HeightMetres = System.Math.Max(1.0, Core.Bodies.TerrainLayerPresets.RoundSignificant(amplitude * 0.01, 2)),
                Seed = seed + 1,
            },
        };
        return Core.Bodies.BodyDefCodec.TerrainLayersToJson(layers);
    }

    /// <summary>
    /// FeatureKinds is indexed by the enum's integer value, so its entries must stay in the enum's
    /// order.
    /// </summary>
    private static FeatureInfo FeatureKind(Core.Bodies.TerrainFeatureShape shape)
        => FeatureKinds[(int)shape];

    private void BuildTerrainFeatures(VBoxContainer col)
    {
        col.AddChild(UiKit.Spacer(8f));
        col.AddChild(UiKit.SectionLabel(Loc.T("PLACED FEATURES")));
        col.AddChild(UiKit.BodyLabel(Loc.T("Put a specific crater, volcano, mountain, hill or mesa exactly where you want it, on top of the layers. Tap the profile above to place one on that spot."), 12, AppTheme.TextSecondary));
        var features = EffectiveArray(TerrainFeaturesPath);
        // Entries that are not JSON objects get no card, but i keeps counting, so each card holds
        // its true position in the stored array.
        for (var i = 0; i < features.Count; i++)
        {
            if (features[i] is JsonObject feature)
            {
                col.AddChild(BuildTerrainFeatureCard(i, feature));
            }
        }
        AddArrayReset(col, TerrainFeaturesPath, Loc.T("RESET FEATURES"));

        // A new feature from this button goes at the profile's current centre angle.
        var add = UiKit.OutlinedButton(Loc.T("ADD FEATURE AT PROFILE CENTER"), () => OpenFeaturePicker(-1, TerrainGraphCentre()), LucideIcons.Plus);
        // This is the same 64-feature limit that AddTerrainFeature and the spot sheet enforce.
        add.Disabled = features.Count >= 64;
        col.AddChild(add);
    }

    private Control BuildTerrainFeatureCard(int index, JsonObject feature)
    {
        Core.Bodies.TerrainFeatureShapes.TryParse(StringAt(feature, "shape"), out var shape);
        var kind = FeatureKind(shape);

        var card = UiKit.RowCard();
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4.0f)));
        card.AddChild(column);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        column.AddChild(head);
        head.AddChild(UiKit.IconLabel(kind.Icon, AppTheme.FontSize(13), AppTheme.TextSecondary));
        var nameColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        nameColumn.AddThemeConstantOverride("separation", 0);
        // A custom name is shown in upper case ahead of the landform name. For example, "rim" on a
        // crater becomes "RIM · " followed by the crater kind's name.
        var name = UiKit.MonoLabel(StringAt(feature, "name") is { Length: > 0 } custom
            ? Loc.F("{0} · {1}", custom.ToUpperInvariant(), Loc.T(kind.Name)) : Loc.T(kind.Name), 13, AppTheme.TextPrimary);
        name.ClipText = true;
        nameColumn.AddChild(name);
        // The subtitle starts empty and is registered with its feature index in
        // _terrainFeatureSubtitles, so its text can be set outside this method.
        var subtitle = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        subtitle.ClipText = true;
        _terrainFeatureSubtitles.Add((subtitle, index));
        nameColumn.AddChild(subtitle);
        head.AddChild(nameColumn);
        var showAt = UiKit.IconButton(LucideIcons.Crosshair, () =>
        {
            // When angleRad is missing or not a number, FeatureAngle returns null and the button
            // does nothing.
            if (FeatureAngle(index) is { } angle)
            {
                FocusPreviewOnTerrain(angle);
            }
        }, 44f);
        showAt.TooltipText = Loc.T("Fly the preview to this feature");
        head.AddChild(showAt);
        // The index is captured when the card is built, and removal goes by that position.
        var remove = UiKit.IconButton(LucideIcons.Trash, () => RemoveArrayItem(TerrainFeaturesPath, index), 44f);
        remove.TooltipText = Loc.T("Remove this feature");
        head.AddChild(remove);

        // A non-negative index makes the picker change this feature's shape, so the angle argument
        // goes unused here.
        var shapeButton = UiKit.OutlinedButton(Loc.T(kind.Name), () => OpenFeaturePicker(index, 0.0), LucideIcons.ChevronDown);
        column.AddChild(FormRow(Loc.T("Landform"), shapeButton));

        // The warning label starts empty and is registered with its index in
        // _terrainFeatureSightLines, just like the subtitle.
        var horizon = UiKit.BodyLabel("", 11, AppTheme.Caution);
        _terrainFeatureSightLines.Add((horizon, index));
        column.AddChild(horizon);

        // Only a JSON boolean true counts as shown; a missing key or any other value reads as off.
        var onMap = feature["showOnMap"] is JsonValue showOnMap && showOnMap.TryGetValue<bool>(out var shown) && shown;
        column.AddChild(UiKit.ToggleRow(Loc.T("Show on the map"), onMap, enabled =>
        {
            var list = EffectiveArray(TerrainFeaturesPath);
            // The array is read again at tap time, and an index that no longer points at an object
            // is ignored rather than written.
            if (index >= list.Count || list[index] is not JsonObject item)
            {
                return;
            }
            if (enabled)
            {
                item["showOnMap"] = true;
                // Turning the map label on makes sure there is a name, defaulting to the landform
                // name in sentence case.
                if (string.IsNullOrWhiteSpace(StringAt(item, "name")))
                {
                    item["name"] = DefaultFeatureName(shape);
                }
            }
            else
            {
                // Turning it off removes the key instead of storing false, which matches how the
                // flag is read above.
                item.Remove("showOnMap");
            }
            _model.SetNode(TerrainFeaturesPath, list);
            MarkDirty(true);
        }));
        // The label and importance fields depend on the flag as it was when this card was built.
        if (onMap)
        {
            AddArrayItemText(column, TerrainFeaturesPath, index, "name", Loc.T("Map label"), BodyFieldKind.Text);
            Core.Bodies.MapImportances.TryParse(StringAt(feature, "mapImportance"), out var importance);
            column.AddChild(MapImportanceRow(importance, value =>
            {
                var list = EffectiveArray(TerrainFeaturesPath);
                if (index >= list.Count || list[index] is not JsonObject item)
                {
                    return;
                }
                // Major is stored as the absence of mapImportance; any other level is stored as
                // its id string.
                if (value == Core.Bodies.MapImportance.Major)
                {
                    item.Remove("mapImportance");
                }
                else
                {
                    item["mapImportance"] = Core.Bodies.MapImportances.Id(value);
                }
                _model.SetNode(TerrainFeaturesPath, list);
                MarkDirty();
            }));
        }
        AddArrayItemText(column, TerrainFeaturesPath, index, "angleRad", Loc.T("Position around the body"), BodyFieldKind.Number);
        AddArrayItemText(column, TerrainFeaturesPath, index, "widthMetres", Loc.T("Width"), BodyFieldKind.Number);
        // The label changes because a crater's number is a depth: for a crater a negative value
        // raises the ground, while for the other kinds a negative value lowers it.
        AddArrayItemText(column, TerrainFeaturesPath, index, "heightMetres",
            shape == Core.Bodies.TerrainFeatureShape.Crater
                ? Loc.T("Depth (negative makes a dome)")
                : Loc.T("Height (negative inverts)"), BodyFieldKind.Number);
        return card;
    }

    private static string DefaultFeatureName(Core.Bodies.TerrainFeatureShape shape)
    {
        var name = FeatureKind(shape).Name;
        // The first character is kept as is and the rest are lower-cased, so "MESA" becomes
        // "Mesa".
        return name[..1] + name[1..].ToLowerInvariant();
    }

    private double? FeatureAngle(int index)
    {
        var list = EffectiveArray(TerrainFeaturesPath);
        // The result is null when the index is out of range, the entry is not an object, or
        // angleRad is missing or not a double.
        return index < list.Count
            && list[index] is JsonObject feature
            && feature["angleRad"] is JsonValue value
            && value.TryGetValue<double>(out var angleRad)
                ? angleRad
                : null;
    }

    // From the launch spot, a feature whose near edge lies beyond both the nearby distance and the
    // horizon reach of its own top (sqrt(2 x radius x height)) cannot be seen. Only features that rise
    // above the ground (a positive height, or a crater with negative depth) have such a reach. The
    // offset is the angle times the radius, taken the short way round.
    private string HorizonNote(Core.Bodies.TerrainFeatureDef feature, double radius)
    {
        var launch = LaunchAngle();
        // Without a finite launch angle no distance can be measured, so no note is shown.
        if (!double.IsFinite(launch))
        {
            return "";
        }
        // IEEERemainder wraps the angle difference into [-PI, PI], the short way round. For a
        // feature at 0.1 rad with launch at 6.2 rad, the result is about 0.183 rad. On a 600,000 m
        // body that is about 110 km to the right.
        var offset = System.Math.IEEERemainder(feature.AngleRad - launch, System.Math.PI * 2.0) * radius;
        // The span is the distance from launch to the feature's near edge. Zero or less means the
        // launch spot lies within half the feature's width.
        var span = System.Math.Abs(offset) - feature.WidthMetres * 0.5;
        if (span <= 0.0)
        {
            return "";
        }
        // The rim reach is sqrt(2 × radius × height). A 500 m hill on a 600,000 m body reaches
        // about 24,500 m. A crater with positive depth, or another kind with negative height,
        // reaches 0.
        var rim = feature.HeightMetres > 0.0
            && feature.Shape != Core.Bodies.TerrainFeatureShape.Crater
            || feature.HeightMetres < 0.0
            && feature.Shape == Core.Bodies.TerrainFeatureShape.Crater
            ? System.Math.Sqrt(2.0 * radius * System.Math.Abs(feature.HeightMetres))
            : 0.0;
        // The feature stays visible within whichever is larger, its own reach or
        // TerrainFeatureNearbyMetres.
        if (span <= System.Math.Max(rim, TerrainFeatureNearbyMetres))
        {
            return "";
        }
        // The sign of the wrapped offset picks right or left, matching how the profile reads left
        // to right.
        return offset > 0.0
            ? Loc.F("Not visible from the launch spot: it sits {0} to the right, beyond the horizon. Fly there, or tap near LAUNCH on the profile to place features where rockets start.", ShortSpan(System.Math.Abs(offset)))
            : Loc.F("Not visible from the launch spot: it sits {0} to the left, beyond the horizon. Fly there, or tap near LAUNCH on the profile to place features where rockets start.", ShortSpan(System.Math.Abs(offset)));
    }

    private string PadDistance(double angle)
    {
        var launch = LaunchAngle();
        // When the launch spot is known, the text is a signed ground distance; otherwise it falls
        // back to the angle in degrees.
        return double.IsFinite(launch)
            ? LaunchOffsetText(System.Math.IEEERemainder(angle - launch, System.Math.PI * 2.0) * EditedRadius())
            : DescribeAngle(angle);
    }

    // Signed displacement from the launch spot, reading left to right across the profile. Under a
    // metre counts as the same spot.
    private static string LaunchOffsetText(double offset)
    {
        // Any offset under 1 m in either direction reads as the launch spot itself.
        if (System.Math.Abs(offset) < 1.0)
        {
            return Loc.T("at the launch spot");
        }
        return offset > 0.0
            ? Loc.F("{0} right of the launch spot", ShortSpan(System.Math.Abs(offset)))
            : Loc.F("{0} left of the launch spot", ShortSpan(System.Math.Abs(offset)));
    }

    private string DescribeAngle(double angle)
    {
        // The angle is wrapped to [-180°, 180°], so 3PI/2 rad shows as -90°, with at most two
        // decimals in the current culture.
        var degrees = System.Math.IEEERemainder(angle, System.Math.PI * 2.0) * 180.0 / System.Math.PI;
        var position = string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{degrees:0.##}°");
        var launch = LaunchAngle();
        if (!double.IsFinite(launch))
        {
            return position;
        }
        var offset = System.Math.IEEERemainder(angle - launch, System.Math.PI * 2.0) * EditedRadius();
        return Loc.F("{0} · {1}", position, LaunchOffsetText(offset));
    }

    // Where launches start: with no spawn pad structure, the spot chosen on the profile when there is
    // a valid one; otherwise the preview's pad angle.
    private double LaunchAngle()
    {
        // The stored spot counts only when there is no spawn pad and it holds a finite number.
        // SetLaunchSpot writes radians, so the value is returned unchanged.
        if (_previewSpawnPad == null
            && _model.EffectiveNode(SpawnAnglePath) is JsonValue spot
            && spot.TryGetValue<double>(out var degrees)
            && double.IsFinite(degrees))
        {
            return degrees;
        }
        // The pad angle may be non-finite. Callers test it with double.IsFinite and treat that
        // case as having no launch position.
        return _previewPadAngle;
    }

    private string LaunchSpotText()
    {
        if (_previewSpawnPad is { } pad)
        {
            return Loc.F("Launches start at the spawn pad \"{0}\". Structures marked as spawn pad take priority over a chosen spot.", pad.Name);
        }
        // The priority here matches LaunchAngle: a spawn pad first, then a stored spot, then the
        // automatic choice.
        if (_model.EffectiveNode(SpawnAnglePath) is JsonValue)
        {
            return Loc.F("Launches start at the chosen spot: {0}.", string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{System.Math.IEEERemainder(LaunchAngle(), System.Math.PI * 2.0) * 180.0 / System.Math.PI:0.##}°"));
        }
        return Loc.T("Launches start at the flattest dry ground near the top. Tap the profile and choose Make this the default launch spot to pick one.");
    }

    private void SetLaunchSpot(double? angle)
    {
        // A chosen angle is normalised into [0, 2PI), rounded to 0.01°, and converted back to
        // radians. For example, -PI/2 becomes 270° and is stored as about 4.7124 rad. Null clears
        // the spot.
        JsonNode? node = angle is { } chosen
            ? JsonValue.Create(System.Math.Round((chosen - System.Math.Floor(chosen / (System.Math.PI * 2.0)) * (System.Math.PI * 2.0)) * 180.0 / System.Math.PI, 2) * System.Math.PI / 180.0)
            : null;
        _model.SetNode(SpawnAnglePath, node);
        MarkDirty(true);
    }

    // One tap point's actions: inspect the exact location, fly there, use it as the default launch
    // spot, place a feature there, and the cave action.
    private void OpenTerrainSpotSheet(double angle)
    {
        var sheet = UiModal.Open(_uiLayer ?? (Node)_host, Loc.T("AT THIS SPOT"), 420f);
        sheet.CloseOnBackdropTap = true;
        // When EditedLayers returns null, the ground height stays NaN and no ground reading is
        // shown.
        var layers = EditedLayers(out var features, out _);
        var ground = layers == null
            ? double.NaN
            : EditedSurface(new Core.Bodies.LayeredTerrain(layers, features, EditedRadius()), out _).HeightAt(angle, 0.0);
        var seaLevel = EditedSeaLevel();
        var detail = DescribeAngle(angle);
        if (double.IsFinite(ground))
        {
            detail = Loc.F("{0} · ground {1}", detail, TerrainProfileGraph.FormatHeight(ground));
        }
        if (seaLevel is { } sea)
        {
            // The water map governs the ocean wherever the body declares one, whatever the sea level
            // reads here.
            var body = _previewBody ?? _planet?.Controller.Body;
            // An open-ocean reading on the body's water map takes precedence over comparing the
            // ground with the sea level.
            if (body?.Water?.Map is { } map && map.DistanceAtAngle(angle) > 0.0)
            {
                detail = Loc.F("{0}. This spot is open ocean on the water map, so a feature placed here stays under the sea.", detail);
            }
            else if (double.IsFinite(ground) && ground < sea)
            {
                detail = Loc.F("{0} (below sea level)", detail);
            }
        }
        sheet.Content.AddChild(UiKit.BodyLabel(detail, 12, AppTheme.TextSecondary));
        sheet.Content.AddChild(UiKit.ActionRow(LucideIcons.Crosshair, Loc.T("Fly the preview here"), () =>
        {
            sheet.Close();
            FocusPreviewOnTerrain(angle);
        }));
        var spawn = UiKit.ActionRow(LucideIcons.Rocket,
            _previewSpawnPad == null
                ? Loc.T("Make this the default launch spot")
                : Loc.T("Default launch spot (a spawn pad structure takes priority)"),
            () =>
            {
                sheet.Close();
                SetLaunchSpot(angle);
            });
        // The action stays visible but is disabled while a spawn pad overrides any chosen spot.
        spawn.Disabled = _previewSpawnPad != null;
        sheet.Content.AddChild(spawn);
        // The limit is checked once when the sheet opens, and it disables every place action
        // together.
        var atLimit = EffectiveArray(TerrainFeaturesPath).Count >= 64;
        foreach (var kind in FeatureKinds)
        {
            var chosen = kind.Shape;
            var button = UiKit.ActionRow(kind.Icon, Loc.F("Place a {0} here", Loc.T(kind.Name).ToLowerInvariant()), () =>
            {
                sheet.Close();
                AddTerrainFeature(chosen, angle);
            });
            button.Disabled = atLimit;
            sheet.Content.AddChild(button);
        }
        AddCaveSpotAction(sheet, angle);
    }

    private void OpenFeaturePicker(int index, double angle)
    {
        // A negative index adds a new feature at the given angle; otherwise the same list changes
        // an existing feature's landform.
        var picker = UiModal.Open(_uiLayer ?? (Node)_host, index < 0 ? Loc.T("PLACE A FEATURE") : Loc.T("LANDFORM"), 420f);
        picker.CloseOnBackdropTap = true;
        foreach (var kind in FeatureKinds)
        {
            var chosen = kind.Shape;
            picker.Content.AddChild(UiKit.ActionRow(kind.Icon, Loc.F("{0}: {1}", Loc.T(kind.Name), Loc.T(kind.Summary)), () =>
            {
                picker.Close();
                if (index < 0)
                {
                    AddTerrainFeature(chosen, angle);
                    return;
                }
                var list = EffectiveArray(TerrainFeaturesPath);
                if (index >= list.Count || list[index] is not JsonObject feature)
                {
                    return;
                }
                // Only the shape id is replaced; the width, height, angle and label of the feature
                // are kept.
                feature["shape"] = Core.Bodies.TerrainFeatureShapes.Id(chosen);
                _model.SetNode(TerrainFeaturesPath, list);
                MarkDirty(true);
            }));
        }
    }

    private void AddTerrainFeature(Core.Bodies.TerrainFeatureShape shape, double angle)
    {
        var features = EffectiveArray(TerrainFeaturesPath);
        // At 64 features the request is dropped without any message.
        if (features.Count >= 64)
        {
            return;
        }
        // The default width is a slice of the profile's current view (at least 200 m, at most an
        // eighth of the circumference), and the default height follows the landform's proportions,
        // kept within the headroom the other terrain leaves and a small fraction of the radius.
        var radius = EditedRadius();
        // The zoom level is clamped into the bounds of TerrainGraphWindowFractions before
        // indexing. The upper width bound, PI × radius / 4, is about 471 km on a 600,000 m body.
        var width = Core.Bodies.TerrainLayerPresets.RoundSignificant(System.Math.Clamp(
            2.0 * System.Math.PI * radius * TerrainGraphWindowFractions[System.Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)] * FeatureWidthOfView,
            200.0, System.Math.PI * radius * 0.25), 2);
        // Headroom: half the radius, less the height of every enabled layer and placed feature.
        var margin = radius * 0.5;
        // When EditedLayers returns null, the margin stays at half the radius and no features are
        // subtracted. Disabled layers never reduce it.
        if (EditedLayers(out var existingFeatures, out _) is { } existingLayers)
        {
            foreach (var layer in existingLayers)
            {
                if (layer.Enabled)
                {
                    margin -= System.Math.Abs(layer.HeightMetres);
                }
            }
            foreach (var existing in existingFeatures)
            {
                margin -= System.Math.Abs(existing.HeightMetres);
            }
        }
        // The outer Max keeps the upper bound at 1 m or more, so Clamp never gets a minimum above
        // its maximum. For example, a margin of -500 m gives a 1 m height.
        var height = Core.Bodies.TerrainLayerPresets.RoundSignificant(System.Math.Clamp(
            width * FeatureKind(shape).HeightPerWidth, 1.0,
            System.Math.Max(1.0,
            System.Math.Min(margin * 0.9, radius * FeatureDefaultMaximumHeightFraction))), 2);
        Core.Codec.AotJson.Add(features, new JsonObject
        {
            ["shape"] = Core.Bodies.TerrainFeatureShapes.Id(shape),
            ["angleRad"] = (double)(System.Math.Round(System.Math.IEEERemainder(angle, System.Math.PI * 2.0) * 180.0 / System.Math.PI, 2) * System.Math.PI / 180.0),
            ["widthMetres"] = width,
            ["heightMetres"] = height,
        });
        // The kind is pinned before the array is written, so the new feature goes onto a body
        // whose terrain kind is explicit.
        PinTerrainKind();
        _model.SetNode(TerrainFeaturesPath, features);
        // The profile focus uses the unrounded tap angle.
        _terrainFocusAngle = angle;
        MarkDirty(true);
    }

    // Writing layers or features on a body with no explicit terrain kind first pins the kind the body
    // shows now, creating the terrain block when it is missing.
    private void PinTerrainKind()
    {
        // An explicit kind is never overwritten here.
        if (_model.DisplayValue("terrain.kind").Length > 0)
        {
            return;
        }
        // When the terrain block is missing, an empty terrain object is created before the kind is
        // set.
        if (!_model.BlockPresent("terrain"))
        {
            _model.SetNode("terrain", new JsonObject());
        }
        // The checks run in order: sampled first, then layered, and noise otherwise.
        var kind = TerrainIsSampled() ? SampledTerrainKind : TerrainIsLayered() ? "layers" : NoiseTerrainKind;
        _model.SetFromText("terrain.kind", kind, BodyFieldKind.Text);
    }
}
