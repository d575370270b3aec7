/*
 * Builds and refreshes the terrain section of the body studio. BuildTerrainLayers lays out a
 * surface-profile card with view-width choices and a launch-spot row, preset and reseed buttons,
 * and one card per entry of the edited terrain-layer JSON array, then adds the feature and cave
 * sections. While building, it registers thumbnails and subtitle labels, each with its array
 * index, in shared lists. RefreshTerrainLayerPreview re-parses the edited recipe through the codec
 * and validation on every call and rewrites the graph, stats line and those registered controls.
 * OrbitZoneHint separately turns the edited orbit into a sentence about the host star's habitable
 * zone and snow line.
 */
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Returns an empty string when there is no parent, no readable semi-major axis, a parent
    /// missing from the comparison bodies, or no orbit description. Otherwise it gives the orbit
    /// text plus any zone texts, for example "D. Habitable zone H, snow line S." when both zone
    /// texts exist.
    /// </summary>
    private string OrbitZoneHint()
    {
        string parent = _model.DisplayValue("parentId");
        if (parent.Length == 0 || !_model.TrySemiMajorAxis("orbit", out var radius)) return "";
        // Ordinal keys match ids exactly. Assigning through the indexer means a repeated id keeps
        // the last body rather than throwing.
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var body in CurrentComparisonBodies())
            byId[body.Id] = body;
        if (!byId.TryGetValue(parent, out var host)) return "";
        var zones = StarZones.AroundHost(host, byId);
        var orbitDistance = zones.DescribeOrbit(radius, SolarSystemScale.Full);
        if (orbitDistance is null) return "";

        var sentences = new List<string>(2);
        var habitableZone = zones.HabitableText();
        if (habitableZone is not null)
            sentences.Add(Loc.F("habitable zone {0}", habitableZone));
        var snowLine = zones.SnowLineText();
        if (snowLine is not null)
            sentences.Add(Loc.F("snow line {0}", snowLine));
        var context = string.Join(", ", sentences);
        // With neither zone text, only the orbit text and a full stop are returned. Otherwise the
        // first letter of the joined list is upper-cased to start a sentence.
        return context.Length == 0
            ? orbitDistance + "."
            : $"{orbitDistance}. {char.ToUpperInvariant(context[0])}{context[1..]}.";
    }

    private string ScopeRootId()
    {
        // The root is the first scope body without a parent. Without one, it falls back to "sun"
        // when no system is selected, or to that system's star id.
        var root = ScopeBaseBodies.FirstOrDefault(body => body.ParentId is null)?.Id;
        return root ?? (_systemId is null ? "sun" : StarSystemBodyIds.Star(_systemId));
    }
    /// <summary>
    /// Indexes the table by the enum's integer value, so Landforms needs one entry per shape in
    /// enum order, or this throws.
    /// </summary>
    private static LandformInfo Landform(TerrainLayerShape shape) => Landforms[(int)shape];

    /// <summary>
    /// An unparsable, zero or negative radius becomes 1e6. This keeps circumference and spacing
    /// arithmetic positive and finite.
    /// </summary>
    private double EditedRadius() =>
        BodyNumberText.TryParse(_model.DisplayValue("radius"), out var radius) && radius > 0 ? radius : 1e6;

    /// <summary>
    /// The open ocean's radius under the recipe being edited, or null while the body has no water.
    /// </summary>
    private double? EditedSeaLevel()
    {
        if (!_model.BlockPresent("water")) return null;
        // A present water block with an unreadable fraction gives 0, not null. Example: fraction
        // 0.99 on radius 1e6 gives a sea level of 990000.
        return BodyNumberText.TryParse(_model.DisplayValue("water.seaLevelFraction"), out var fraction)
            ? fraction * EditedRadius() : 0;
    }

    /// <summary>
    /// NaN marks that no focus angle has been chosen, so the graph centres on the preview's current
    /// surface angle.
    /// </summary>
    private double TerrainGraphCentre() =>
        double.IsNaN(_terrainFocusAngle) ? _previewSurfaceAngle : _terrainFocusAngle;

    /// <summary>
    /// Both arrays are parsed into one shared error collector, and a missing node counts as an
    /// empty array. Any codec message returns null with the first message as the issue, and
    /// features stays empty. Otherwise the layers are returned only when validation against the
    /// edited radius and features finds no issue.
    /// </summary>
    private IReadOnlyList<TerrainLayerDef> EditedLayers(out IReadOnlyList<TerrainFeatureDef> features, out string issue)
    {
        features = [];
        var reader = new CodecErrors();
        var node = _model.EffectiveNode(TerrainLayersPath) ?? new JsonArray();
        var layers = BodyDefCodec.TerrainLayersFromJson(node, TerrainLayersPath, reader);
        var featureNode = _model.EffectiveNode(TerrainFeaturesPath) ?? new JsonArray();
        var parsed = BodyDefCodec.TerrainFeaturesFromJson(featureNode, TerrainFeaturesPath, reader);
        var messages = reader.ToList();
        if (messages.Count > 0) { issue = messages[0]; return null; }
        features = parsed;
        issue = BodyTerrainValidation.LayersIssue(layers, EditedRadius(), features);
        return issue is null ? layers : null;
    }


    /// <summary>
    /// The overlay flag switches the heading and wording for layers stacked on an existing shape.
    /// The registries are cleared first because every card built below re-registers itself. Stale
    /// entries would point at freed controls or old indexes.
    /// </summary>
    private void BuildTerrainLayers(VBoxContainer col, bool overlay = false)
    {
        _terrainThumbs.Clear();
        _terrainLayerSubtitles.Clear();
        _terrainFeatureSubtitles.Clear();
        _terrainFeatureSightLines.Clear();
        if (overlay)
        {
            col.AddChild(UiKit.Spacer(8));
            col.AddChild(UiKit.SectionLabel(Loc.T("LANDFORMS ON TOP"), false));
        }
        col.AddChild(UiKit.BodyLabel(overlay
            ? Loc.T("Add landform layers and placed features on top of the shape above: it keeps its outline, and craters, basins or ranges are added to it. Rockets land on exactly this combined surface.")
            : Loc.T("Stack simple landforms to shape the ground. Each layer repeats a whole number of times around the body, and the heights of all layers add together. Rockets land on exactly this surface."),
            12, AppTheme.TextSecondary));

        var panel = UiKit.Card();
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var panelRows = new VBoxContainer();
        panelRows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        panel.AddChild(panelRows);
        var header = new HBoxContainer();
        header.AddChild(UiKit.IconLabel(LucideIcons.MountainSnow, AppTheme.FontSize(12), AppTheme.TextSecondary));
        var heading = UiKit.MonoLabel(Loc.T("SURFACE PROFILE"), 12, AppTheme.TextPrimary);
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(heading);
        panelRows.AddChild(header);
        _terrainGraph = new TerrainProfileGraph
        {
            CustomMinimumSize = new Vector2(0, AppTheme.S(AppTheme.IsCompact ? 120 : 150)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = Loc.T("Tap a spot to fly the preview there or place a crater, volcano or mountain on it"),
        };
        _terrainGraph.EnablePicking(OpenTerrainSpotSheet);
        panelRows.AddChild(_terrainGraph);
        _terrainStats = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        panelRows.AddChild(_terrainStats);
        var radius = EditedRadius();
        // Index 0 is always the whole body. Each other label is the arc length tau × radius ×
        // fraction. Example: radius 1e6 and fraction 0.01 give about 62832.
        var windowLabels = new string[TerrainGraphWindowFractions.Length];
        for (var i = 0; i < windowLabels.Length; i++)
            windowLabels[i] = i == 0 ? Loc.T("WHOLE") : ShortSpan(Math.Tau * radius * TerrainGraphWindowFractions[i]);
        // Picking a view stores the index and redraws at once. RefreshTerrainLayerPreview clamps
        // it, so an out-of-range stored value is harmless.
        panelRows.AddChild(UiKit.ChoiceRow(Loc.T("View"), windowLabels, _terrainGraphZoom, choice =>
        {
            _terrainGraphZoom = choice;
            RefreshTerrainLayerPreview();
        }));
        panelRows.AddChild(UiKit.BodyLabel(Loc.T("Tap the profile to fly the preview there, place a landform on that exact spot, or make it the default launch spot. Narrow the view to inspect small features."),
            11, AppTheme.TextDim));
        var launchRow = new HBoxContainer();
        launchRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        launchRow.AddChild(UiKit.IconLabel(LucideIcons.Rocket, AppTheme.FontSize(12), AppTheme.Success));
        var launchLabel = _terrainLaunchLabel = UiKit.BodyLabel(LaunchSpotText(), 12, AppTheme.TextSecondary);
        launchLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        launchRow.AddChild(launchLabel);
        // The reset button appears only when no preview spawn pad is set and a spawn angle value
        // is stored. SetLaunchSpot(null) then returns to automatic placement.
        if (_previewSpawnPad is null && _model.EffectiveNode(SpawnAnglePath) is JsonValue)
            launchRow.AddChild(UiKit.OutlinedButton(Loc.T("USE AUTOMATIC"), () => SetLaunchSpot(null),
                LucideIcons.RotateCcw));
        panelRows.AddChild(launchRow);
        col.AddChild(panel);

        var actions = AppTheme.IsCompact ? (Container)new VBoxContainer() : new HBoxContainer();
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var presetsButton = UiKit.OutlinedButton(Loc.T("START FROM A PRESET"), OpenTerrainPresetPicker,
            LucideIcons.Sparkles);
        presetsButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(presetsButton);
        var reroll = UiKit.OutlinedButton(Loc.T("NEW SEEDS"), RerollTerrainSeeds, LucideIcons.Dices);
        reroll.TooltipText = Loc.T("Give every layer a new random seed: same recipe, different world");
        reroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(reroll);
        col.AddChild(actions);
        var layers = EffectiveArray(TerrainLayersPath);
        // Reseeding needs at least one layer, so the button is disabled on an empty array.
        reroll.Disabled = layers.Count == 0;
        if (layers.Count == 0)
            col.AddChild(overlay
                ? UiKit.BodyLabel(Loc.T("No layers added on top. Layers repeat around the whole body, for example a crater population."), 12, AppTheme.TextSecondary)
                : UiKit.BodyLabel(Loc.T("No layers yet: the ground is a perfect sphere. Start from a preset or add a layer below."), 12, AppTheme.Caution));
        // Entries that are not JSON objects get no card, but the loop index still advances. Each
        // card's index therefore equals its position in the array.
        for (var index = 0; index < layers.Count; index++)
            if (layers[index] is JsonObject layer) col.AddChild(BuildTerrainLayerCard(index, layers.Count, layer));
        AddArrayReset(col, TerrainLayersPath, Loc.T("RESET LAYERS"));
        var add = UiKit.OutlinedButton(Loc.T("ADD LAYER"), () => OpenLandformPicker(-1), LucideIcons.Plus);
        // Adding is capped at 12 layers, and the tooltip states the same limit.
        add.Disabled = layers.Count >= 12;
        if (add.Disabled)
            add.TooltipText = Loc.F("A body can stack up to {0} layers", 12);
        col.AddChild(add);
        // The feature and cave sections are built before the refresh below, so their registered
        // labels get filled on the first pass.
        BuildTerrainFeatures(col);
        BuildTerrainCaves(col);

        RefreshTerrainLayerPreview();
    }

    /// <summary>
    /// If the shape string fails to parse, the enum's default value is used. A layer counts as
    /// enabled unless "enabled" holds a boolean false; a missing or non-boolean value shows it.
    /// </summary>
    private Control BuildTerrainLayerCard(int index, int count, JsonObject layer)
    {
        TerrainLayerShapes.TryParse(StringAt(layer, "shape"), out var shape);
        var info = Landform(shape);
        var enabled = layer["enabled"] is not JsonValue flag || !flag.TryGetValue(out bool on) || on;
        var card = UiKit.RowCard();
        var rows = new VBoxContainer();
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        card.AddChild(rows);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        rows.AddChild(top);
        var glyph = new TerrainProfileGraph
        {
            Compact = true,
            CustomMinimumSize = new Vector2(AppTheme.S(64), AppTheme.S(36)),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            LineColor = enabled ? AppTheme.Accent : AppTheme.TextDim,
        };
        // The thumbnail is stored with its layer index so the refresh can draw that layer's shape
        // into it.
        _terrainThumbs.Add((glyph, index));
        top.AddChild(glyph);
        var names = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        names.AddThemeConstantOverride("separation", 0);
        var title = UiKit.MonoLabel($"{index + 1} · {Loc.T(info.Name)}", 13, enabled ? AppTheme.Accent : AppTheme.TextDim);
        title.ClipText = true;
        names.AddChild(title);
        var meta = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        meta.ClipText = true;
        _terrainLayerSubtitles.Add((meta, index));
        names.AddChild(meta);
        top.AddChild(names);
        // Hiding writes false and showing passes null. The captured enabled flag decides which, so
        // the button acts on the state the card was built with.
        var visible = UiKit.IconButton(enabled ? LucideIcons.Eye : LucideIcons.EyeOff,
            () => SetTerrainLayerValue(index, "enabled", enabled ? false : null, true), PlumeTimelineHeightPx);
        visible.TooltipText = enabled ? Loc.T("Hide this layer (it can still mask others)") : Loc.T("Show this layer");
        top.AddChild(visible);
        var menu = UiKit.IconButton(LucideIcons.Ellipsis, () => OpenTerrainLayerMenu(index, count), PlumeTimelineHeightPx);
        menu.TooltipText = Loc.T("Landform, order, duplicate, delete");
        top.AddChild(menu);

        var shapePick = UiKit.OutlinedButton(Loc.T(info.Name), () => OpenLandformPicker(index), LucideIcons.ChevronDown);
        shapePick.TooltipText = Loc.T(info.Summary);
        rows.AddChild(FormRow(Loc.T("Landform"), shapePick));
        AddArrayItemText(rows, TerrainLayersPath, index, "repetitions", Loc.T("Repetitions around the body"), BodyFieldKind.Integer);
        AddArrayItemText(rows, TerrainLayersPath, index, "heightMetres", Loc.T("Height (negative carves)"), BodyFieldKind.Number);
        if (info.DetailLabel is { } detailName)
        {
            // A missing or non-numeric detail shows as 0.5 and a stored value is clamped to 0..1.
            // The slider writes values rounded to two decimals, matching its 0.01 step.
            var level = layer["detail"] is JsonValue detail && detail.TryGetValue(out double fraction)
                ? Math.Clamp(fraction, 0, 1) : 0.5;
            rows.AddChild(UiKit.SliderRow(Loc.T(detailName), level,
                value => SetTerrainLayerValue(index, "detail", Math.Round(value, 2)), 0.01));
        }
        // Only earlier layers can mask a layer, so the first layer gets no "Where" row.
        if (index > 0)
        {
            var limit = UiKit.OutlinedButton(MaskLabel(layer), () => OpenMaskPicker(index), LucideIcons.ChevronDown);
            limit.TooltipText = Loc.T("Limit this layer to where an earlier layer is high, or low");
            rows.AddChild(FormRow(Loc.T("Where"), limit));
        }
        AddArrayItemText(rows, TerrainLayersPath, index, "seed", Loc.T("Seed"), BodyFieldKind.Integer);
        // A hidden layer's whole card is faded through its modulate alpha.
        if (!enabled) card.Modulate = AppTheme.WithA(Colors.White, HiddenLayerAlpha);
        return card;
    }

    /// <summary>
    /// In compact mode the label sits above the control with no minimum width. Otherwise labels
    /// take a scaled 145-wide column so controls line up.
    /// </summary>
    private static Control FormRow(string label, Control control)
    {
        var row = AppTheme.IsCompact ? (Control)new VBoxContainer() : new HBoxContainer();
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var name = UiKit.SansLabel(label, 12, AppTheme.TextSecondary);
        name.CustomMinimumSize = new Vector2(AppTheme.S(AppTheme.IsCompact ? 0 : 145), 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(name);
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(control);
        return row;
    }

    /// <summary>The masking relationship between a layer and the terrain it builds on.</summary>
    private string MaskLabel(JsonObject layer)
    {
        // A missing, non-integer or negative maskLayer reads as everywhere. The shown layer number
        // is one-based: maskLayer 0 with maskInverted true gives "WHERE LAYER 1 IS LOW".
        var source = layer["maskLayer"] is JsonValue value && value.TryGetValue(out int index) ? index : -1;
        if (source < 0) return Loc.T("EVERYWHERE");
        var inverted = layer["maskInverted"] is JsonValue flag && flag.TryGetValue(out bool lowPart) && lowPart;
        return inverted
            ? Loc.F("WHERE LAYER {0} IS LOW", source + 1)
            : Loc.F("WHERE LAYER {0} IS HIGH", source + 1);
    }

    /// <summary>Redraws the physical-profile preview from the recipe being edited, so a card's meta line and
    /// the shared effect range update the moment a slider moves, before anything is saved.</summary>
    private void RefreshTerrainLayerPreview()
    {
        // Nothing happens before the graph is built or after it has been freed.
        if (_terrainGraph is null || !GodotObject.IsInstanceValid(_terrainGraph)) return;
        var radius = EditedRadius();
        var layers = EditedLayers(out var features, out var issue);
        // An invalid recipe shows the issue in the danger colour and returns early. The graph
        // keeps its last valid drawing.
        if (layers is null)
        {
            _terrainStats.Text = issue ?? "";
            _terrainStats.AddThemeColorOverride("font_color", AppTheme.DangerBright);
            return;
        }
        // With no layers and no placed features, the stack is null and EditedSurface supplies the
        // surface alone.
        LayeredTerrain stack = layers.Count > 0 || features.Count > 0
            ? new LayeredTerrain(layers, features, radius) : null;
        var terrain = EditedSurface(stack, out var mapped, out var underlying);
        // The window is an angle in radians, tau times the selected fraction. The zoom index is
        // clamped, so a stale index cannot overrun the array.
        var spanSeconds = Math.Tau * TerrainGraphWindowFractions[
            Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)];
        // The underlying profile is passed only when an ocean map flattens the surface, giving the
        // graph its faint second line.
        _terrainGraph.ShowTerrain(terrain, radius, EditedSeaLevel(),
            TerrainGraphCentre(), spanSeconds, mapped ? underlying : null);
        // Cave errors are ignored here and treated as no caves. Markers list features first, then
        // caves, each by angle.
        var caves = EditedCaves(out var cavesIssue) ?? [];
        var markers = new double[features.Count + caves.Count];
        for (var i = 0; i < features.Count; i++) markers[i] = features[i].AngleRad;
        for (var i = 0; i < caves.Count; i++) markers[features.Count + i] = caves[i].AngleRad;
        RefreshTerrainCaveSubtitles();
        _terrainGraph.SetMarkers(markers, LaunchAngle());
        if (_terrainLaunchLabel is not null && GodotObject.IsInstanceValid(_terrainLaunchLabel)
            && _terrainLaunchLabel.Text != LaunchSpotText()) _terrainLaunchLabel.Text = LaunchSpotText();
        var (minimumHeight, maximumHeight) = HeightRange(terrain);
        var clippedNote = "";
        // The flattening warning needs a stack, a layered surface and a stored minimum height that
        // parses. It is shown only when at least 0.05 of the surface is clipped.
        if (stack is not null && TerrainIsLayered() && _model.EffectiveNode("terrain.minimumHeightMetres") is not null
            && BodyNumberText.TryParse(_model.DisplayValue("terrain.minimumHeightMetres"), out var flattenAt))
        {
            var clipped = ClippedFraction(stack, flattenAt);
            if (clipped >= 0.05)
                clippedNote = " " + Loc.F("The minimum terrain height ({0}) flattens {1:0}% of the surface; lower it to let valleys through.",
                    TerrainProfileGraph.FormatHeight(flattenAt), clipped * PercentScale);
        }
        if (mapped) clippedNote += " " + Loc.T("Over the water map's ocean the surface stays at sea level, so layers only shape the land; the faint line shows the layers underneath.");
        // The smallest feature spacing is the circumference divided by repetitions, over enabled
        // layers with nonzero height. Example: radius 1e6 with 100 repetitions gives about 62832.
        var minimumSmallScale = double.PositiveInfinity;
        foreach (var layer in layers)
            if (layer.Enabled && layer.HeightMetres != 0) minimumSmallScale = Math.Min(minimumSmallScale, Math.Tau * radius / layer.Repetitions);
        // Without a stack, a layered body reads as flat; otherwise the other surface's peaks are
        // shown. With only placed features, a pluralised count is shown. With layers, the smallest
        // feature spacing is shown.
        var summary = stack is null
            ? TerrainIsLayered() ? Loc.T("Flat: every point sits at the radius.")
            : Loc.F("Peaks {0} · lowest {1}. No landforms added on top yet.", TerrainProfileGraph.FormatHeight(maximumHeight), TerrainProfileGraph.FormatHeight(minimumHeight))
            : layers.Count == 0
                ? Loc.P(features.Count, "Peaks {1} · lowest {2} · {0} placed feature.", "Peaks {1} · lowest {2} · {0} placed features.",
                    TerrainProfileGraph.FormatHeight(maximumHeight), TerrainProfileGraph.FormatHeight(minimumHeight))
                : Loc.F("Peaks {0} · lowest {1} · smallest features every {2}.",
                    TerrainProfileGraph.FormatHeight(maximumHeight), TerrainProfileGraph.FormatHeight(minimumHeight),
                    ShortSpan(minimumSmallScale));
        // The compact-world note scales the peak by each compact scale's length factor. It only
        // appears when some point rises above zero.
        if (stack is not null && maximumHeight > 0)
            clippedNote += " " + Loc.F("Compact worlds keep every landform's shape and scale it with the body: peaks reach {0} at {1} and {2} at {3}.",
                TerrainProfileGraph.FormatHeight(maximumHeight * SolarSystemScale.CompactTen.LengthFactor), SolarSystemScale.CompactTen.RatioLabel,
                TerrainProfileGraph.FormatHeight(maximumHeight * SolarSystemScale.CompactTwenty.LengthFactor), SolarSystemScale.CompactTwenty.RatioLabel);
        // The normal colour is reapplied here because a previous invalid pass may have left the
        // danger colour.
        _terrainStats.Text = summary + clippedNote;
        _terrainStats.AddThemeColorOverride("font_color", AppTheme.TextSecondary);

        // Thumbnails whose index lies past the parsed layers, or whose control is freed, are
        // skipped. Each remaining one draws its layer from the full stack.
        foreach (var (glyph, layer) in _terrainThumbs)
            if (stack is not null && layer < layers.Count && GodotObject.IsInstanceValid(glyph))
                glyph.ShowShape(stack, layer, layers[layer].Repetitions, 3);
        foreach (var (label, feature) in _terrainFeatureSubtitles)
            if (feature < features.Count && GodotObject.IsInstanceValid(label))
            {
                var placed = features[feature];
                // A basin with positive height is described by width and depth. Every other
                // feature shows width and signed height.
                var size = placed.Shape == TerrainFeatureShape.Basin && placed.HeightMetres > 0
                    ? Loc.F("{0} wide, {1} deep", ShortSpan(placed.WidthMetres), ShortSpan(placed.HeightMetres))
                    : Loc.F("{0} wide, {1}", ShortSpan(placed.WidthMetres), TerrainProfileGraph.FormatHeight(placed.HeightMetres));
                var text = Loc.F("{0} · {1}", size, PadDistance(placed.AngleRad));
                // Text is assigned only when it changes, so unchanged labels are not touched on
                // every slider step.
                if (label.Text != text) label.Text = text;
            }
        foreach (var (label, feature) in _terrainFeatureSightLines)
            if (feature < features.Count && GodotObject.IsInstanceValid(label))
            {
                var note = HorizonNote(features[feature], radius);
                if (label.Text != note) label.Text = note;
                // The sight-line label is hidden whenever HorizonNote returns an empty note.
                if (label.Visible != (note.Length > 0)) label.Visible = note.Length > 0;
            }
        foreach (var (label, layer) in _terrainLayerSubtitles)
            if (layer < layers.Count && GodotObject.IsInstanceValid(label))
            {
                var definition = layers[layer];
                // The subtitle shows spacing as circumference divided by repetitions, and a hidden
                // layer gets a "Hidden" prefix.
                var text = Loc.F("One every {0} · {1}", ShortSpan(Math.Tau * radius / definition.Repetitions),
                    TerrainProfileGraph.FormatHeight(definition.HeightMetres));
                if (!definition.Enabled) text = Loc.F("Hidden · {0}", text);
                if (label.Text != text) label.Text = text;
            }
    }

    /// <summary>The terrain being edited, derived the way a world uses it: over an ocean map the land climbs
    /// from the shoreline while the rest stays flat, so the player sees what rockets meet rather than the
    /// land beneath the sea.</summary>
    private Terrain EditedSurface(LayeredTerrain stack, out bool mapped) => EditedSurface(stack, out mapped, out _);
}
