/*
 * Builds the Body Studio's star-editing controls and sky-gradient preview, and answers what the
 * current edit scope reads and writes. Star controls read the draft through `_model`
 * (`DisplayValue`, `EffectiveNode`), write through `SetNode` and then call `MarkDirty`. The values
 * they show as AUTO come from `EditedStarLook` and `EditedStarTemperatureK`, which work from the
 * radius and luminosity parsed out of the model. Each scope helper branches on `_systemId`: null
 * means the manifest's top-level bodies, otherwise `StarSystemEditing`'s lists for that system.
 * The base overlay and base bodies are cached and reused only while `_mod` is the same instance by
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Builds the strip and its two end labels and stores them in the fields
    /// `RefreshSkyGradientPreview` fills in. The returned box is the strip's parent, and refreshing
    /// hides or shows that box.
    /// </summary>
    private Control SkyGradientPreview()
    {
        // `IgnoreSize` with `Scale` stretches the one-row baked texture across the full width at a
        // fixed height of S(18).
        _skyPreviewStrip = new TextureRect
        {
            Name = "SkyGradientPreview",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            CustomMinimumSize = new Vector2(0, AppTheme.S(18)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var box = new VBoxContainer { Name = "SkyGradientPreviewBox" };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        box.AddChild(_skyPreviewStrip);
        var labels = new HBoxContainer();
        _skyPreviewLow = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        // The expanding low label takes the free width, which pushes the right-aligned high label
        // to the far edge.
        _skyPreviewLow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        labels.AddChild(_skyPreviewLow);
        _skyPreviewHigh = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        _skyPreviewHigh.HorizontalAlignment = HorizontalAlignment.Right;
        labels.AddChild(_skyPreviewHigh);
        box.AddChild(labels);
        return box;
    }

    // Bakes the candidate's sky gradient from the ground (or its lowest stop) up to
    // the visible sky top and shows it; hides the panel when the body has no atmosphere.
    private void RefreshSkyGradientPreview()
    {
        // Returns quietly if the strip was never built or has since been freed.
        if (_skyPreviewStrip is null || !GodotObject.IsInstanceValid(_skyPreviewStrip)) return;
        var overlay = _skyPreviewStrip.GetParent<Control>();
        // When `_candidate` is null, `_lastGoodCandidate` is used instead. A body without an
        // atmosphere hides the whole preview box.
        if ((_candidate ?? _lastGoodCandidate) is not { Atmosphere: { } atmosphere } body)
        {
            if (overlay.Visible) overlay.Visible = false;
            return;
        }
        var stops = SkyGradient.For(body);
        // The bottom is zero unless the first stop lies below ground. For example, a first stop at
        // -200 m makes the bottom -200, and the low label shows that length instead of "ground".
        var bottom = Math.Min(0, stops[0].AltitudeMetres);
        // Keeps the range at least one metre, so baking never gets an empty or inverted span. For
        // example, a bottom of 0 and a visible top of 0 give a top of 1.
        var top = Math.Max(Atmosphere.VisibleSkyTopAltitude(
            atmosphere.ScaleHeight, atmosphere.TopAltitude), bottom + 1);
        // `Bake` fills the reused `_skyPreviewBytes` buffer. `CreateFromData` needs its length to
        // equal `SkyGradientPreviewTexels` times 4 bytes, for one `Rgba8` row.
        SkyGradient.Bake(stops, bottom, top, _skyPreviewBytes);
        var image = Image.CreateFromData(SkyGradientPreviewTexels, 1, false, Image.Format.Rgba8, _skyPreviewBytes);
        // Updates the existing texture in place when there is one. That works because each bake
        // has the same width and format.
        if (_skyPreviewStrip.Texture is ImageTexture imageTexture) imageTexture.Update(image);
        else _skyPreviewStrip.Texture = ImageTexture.CreateFromImage(image);
        _skyPreviewLow!.Text = bottom < 0 ? LengthText(bottom) : GarleZa.Loc.T("ground");
        _skyPreviewHigh!.Text = LengthText(top);
        // Visibility is written only when it changes.
        if (!overlay.Visible) overlay.Visible = true;
    }

    // The candidate's star look in the exact form its renderer resolves, so the
    // panel's vocabulary tracks exactly what the close look and the star pick
    // will draw, including this draft's own edits.
    private StarLook EditedStarLook()
    {
        // Takes the draft's own star appearance, or `BodyStarLook.Automatic` when there is no
        // candidate or no star block.
        var look = _candidate?.Appearance?.Star ?? BodyStarLook.Automatic;
        var kind = _model.DisplayValue("kind");
        // Non-stellar kinds resolve as "star", so the sliders still get derived values.
        if (!StarLook.IsStellarKind(kind)) kind = "star";
        var radiusValue = ParseModelNumber("radius");
        // A non-finite parsed radius falls back to the fixed 6.9634e8.
        var radius = double.IsFinite(radiusValue) ? radiusValue : 6.9634e8;
        var luminosityValue = ParseModelNumber("luminosity");
        // A non-finite luminosity is passed as null rather than as NaN.
        double? luminosity = double.IsFinite(luminosityValue) ? luminosityValue : null;
        return StarLook.Resolve(
            look, kind, radius, luminosity, EditedStarTemperatureK(),
            GalacticCatalog.StableHash(_candidate?.Id ?? ""));
    }

    /// <summary>
    /// With a gas envelope the temperature is an editable registry field. Otherwise it is shown
    /// only as text derived from radius and luminosity, computed when the section is built.
    /// </summary>
    private VBoxContainer BuildStarTemperature(VBoxContainer col)
    {
        col = BeginSection(col, GarleZa.Loc.T("TEMPERATURE AND MAP COLOR"));
        if (_model.BlockPresent("gasEnvelope"))
        {
            col.AddChild(UiKit.BodyLabel(
                GarleZa.Loc.T("Every star color left blank below follows this temperature: cool stars glow red, hot ones blue-white. It is also how hot the gas is where a craft starts to sink in."),
                12, AppTheme.TextSecondary));
            AddRegistryField(col, "gasEnvelope.oneBarTemperatureK",
                GarleZa.Loc.T("Surface temperature"));
        }
        else
        {
            col.AddChild(UiKit.BodyLabel(GarleZa.Loc.F<string>(
                    "This star's temperature follows its radius and luminosity: {0} K. Every star color left blank below follows it.",
                    BodyFieldText.Number(EditedStarTemperatureK())),
                12, AppTheme.TextSecondary));
        }
        AddRegistryField(col, "appearance.oceanColor", GarleZa.Loc.T("Map color (orbit line and name)"));
        return col;
    }

    /// <summary>
    /// Lays out presets, the draw toggle and the reset button first. The detailed sliders and
    /// colours follow only while drawing is on.
    /// </summary>
    private VBoxContainer BuildStarLook(VBoxContainer col)
    {
        col = BeginSection(col, GarleZa.Loc.T("STAR"));
        col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("How the star looks up close and on the map: its boiling surface, the glowing rim, prominences and flares, the corona and the glow. Every setting starts at what this star's temperature, size and brightness give it. It changes appearance only, never light, heat or physics."), 12, AppTheme.TextSecondary));
        BuildStarSurfacePresets(col);
        // Anything other than the literal "false" counts as on, including an absent key.
        var on = _model.DisplayValue($"{StarLookPath}.enabled") != "false";
        col.AddChild(UiKit.ToggleRow(
            GarleZa.Loc.T("Draw surface, corona and activity"), on,
            next =>
            {
                // Turning the toggle on deletes the key instead of writing true, so "on" is stored
                // as absence.
                _model.SetNode($"{StarLookPath}.enabled", next ? null : JsonValue.Create(false));
                MarkDirty(true);
            }));
        // The reset button appears only when the star look object holds at least one key.
        if (_model.EffectiveNode(StarLookPath) is JsonObject { Count: > 0 })
        {
            col.AddChild(UiKit.OutlinedButton(
                GarleZa.Loc.T("FOLLOW THE STAR'S PHYSICS AGAIN"), () =>
                {
                    // Removing the whole object drops every override at once, including `enabled`
                    // and `seed`.
                    _model.SetNode(StarLookPath, null);
                    ClearInputErrors(StarLookPath);
                    SetStatus(GarleZa.Loc.T("The star follows its physics again."), false);
                    MarkDirty(true);
                }, LucideIcons.RotateCcw));
        }
        if (!on) return col;
        // The look is resolved once here and shared by every slider for its AUTO value.
        var look = EditedStarLook();
        AddSection(col, GarleZa.Loc.T("SURFACE"));
        AddField(col, $"{StarLookPath}.color", GarleZa.Loc.T("Surface color (blank follows temperature)"), BodyFieldKind.HexColor);
        foreach (var slider in StarSurfaceSliders) AddStarSlider(col, slider, look);
        AddSection(col, GarleZa.Loc.T("ACTIVITY"));
        foreach (var slider in StarActivitySliders) AddStarSlider(col, slider, look);
        AddField(col, $"{StarLookPath}.chromosphereColor", GarleZa.Loc.T("Rim color (blank follows temperature)"), BodyFieldKind.HexColor);
        AddSection(col, GarleZa.Loc.T("CORONA AND GLOW"));
        foreach (var slider in StarCoronaSliders) AddStarSlider(col, slider, look);
        AddField(col, $"{StarLookPath}.coronaColor", GarleZa.Loc.T("Corona color (blank follows temperature)"), BodyFieldKind.HexColor);
        AddSection(col, GarleZa.Loc.T("PULSAR"));
        col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Lighthouse beams sweep around as the star spins; jets fire along its spin axis with knots racing outward, and a glowing ring of wind circles it. Neutron stars have all three by default, and any star can. The spin axis also sets where bright poles sit."), 12, AppTheme.TextSecondary));
        foreach (var slider in StarPulsarSliders) AddStarSlider(col, slider, look);
        AddField(col, $"{StarLookPath}.jetAngleDegrees", GarleZa.Loc.T("Spin axis direction (degrees, blank follows the seed)"), BodyFieldKind.Number);
        AddSection(col, GarleZa.Loc.T("PATTERN"));
        AddField(col, $"{StarLookPath}.seed", GarleZa.Loc.T("Pattern seed (0 to 65535, blank follows the id)"), BodyFieldKind.Integer);
        col.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("NEW PATTERN"), () =>
        {
            // `Next(0, 65536)` yields 0 to 65535, the range the seed label states.
            _model.SetNode($"{StarLookPath}.seed", JsonValue.Create(Random.Shared.Next(0, 65536)));
            MarkDirty(true);
        }, LucideIcons.Dices));
        col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Sliders marked AUTO follow the star. Animation pauses with the simulation and never runs faster than real time."), 12, AppTheme.TextSecondary));
        return col;
    }

    // Sliders marked AUTO follow the star; nudging one writes the value, rounded to
    // two decimals, so it is ordinary data afterwards.
    private void AddStarSlider(VBoxContainer col, StarSlider slider, StarLook look)
    {
        // A slider counts as set only when its path holds a JSON value. Otherwise its label
        // carries "(AUTO)".
        var path = $"{StarLookPath}.{slider.Key}";
        var set = _model.EffectiveNode(path) is JsonValue;
        var label = set
            ? GarleZa.Loc.T(slider.Label)
            : GarleZa.Loc.F<string>("{0} (AUTO)", GarleZa.Loc.T(slider.Label));
        // Uses the stored number, or else the look's derived value, clamped to 0..Max. For
        // example, a derived 1.3 on a slider with Max 1 shows as 1.
        var value = Math.Clamp(
            _model.EffectiveNode(path) is JsonValue v && v.TryGetValue<double>(out var stored)
                ? stored : slider.Derived(look),
            0, slider.Max);
        col.AddChild(UiKit.RangedSliderRow(
            label, value, 0, slider.Max,
            delta =>
            {
                // Each change stores the slider value rounded to two decimals, which turns an AUTO
                // slider into plain data.
                _model.SetNode(path, JsonValue.Create(Math.Round(delta, 2)));
                MarkDirty(false);
            }, format: slider.Max > 1
                ? v => v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                : null));
    }

    /// <summary>
    /// Checks in order: a surfaceless body is never a star, then the stellar kinds, then a
    /// generated-art style of "star".
    /// </summary>
    private bool EditingStar()
    {
        // A surfaceless body is never edited as a star.
        if (EditingSurfaceless()) return false;
        var kind = _model.DisplayValue("kind");

        // A compact object is a star to the renderer too, and so is any body whose
        // generated art is drawn in the star style.
        if (kind == "star" || kind == "white dwarf"
            || kind == "neutron star")
        {
            return true;
        }

        return _model.EffectiveNode("appearance.generatedArt.style") is JsonValue style
            && style.ToString() == "star";
    }

    // The temperature the picker and the close look resolve a blank star color from.
    private double EditedStarTemperatureK()
    {
        // A positive one-bar temperature on the candidate's gas envelope wins. Otherwise the
        // temperature is derived from radius and luminosity.
        if (_candidate?.Gas is { OneBarTemperatureK: > 0 } gas) return gas.OneBarTemperatureK;
        // The radius is passed as parsed, without the finite fallback `EditedStarLook` applies.
        var radiusValue = ParseModelNumber("radius");
        var luminosityValue = ParseModelNumber("luminosity");
        double? luminosity = double.IsFinite(luminosityValue) ? luminosityValue : null;
        return StarSurface.TemperatureK(radiusValue, luminosity);
    }

    private void BuildStarSurfacePresets(VBoxContainer col)
    {
        col.AddChild(UiKit.SectionLabel(GarleZa.Loc.T("STAR SURFACE"), false));
        col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("A preset gives this star the look of a kind of star (surface, activity, corona and glow) in its own color. Size, mass, light and heat stay as they are."), 12, AppTheme.TextSecondary));
        var row = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var gap = Mathf.RoundToInt(AppTheme.S(4));
        row.AddThemeConstantOverride("h_separation", gap);
        row.AddThemeConstantOverride("v_separation", gap);
        foreach (var preset in StarSurfacePresets.All)
        {
            var chosen = preset;
            // Each button's handler captures its own preset through `chosen`.
            row.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T(preset.Label).ToUpperInvariant(), () => ApplyStarSurface(chosen), LucideIcons.Sun));
        }
        col.AddChild(row);
    }

    /// <summary>
    /// Replaces both the generated-art object and the star look object with the preset's versions.
    /// The seeds already present carry over, so the pattern stays put.
    /// </summary>
    private void ApplyStarSurface(StarSurfacePresets.Preset preset)
    {
        var temperature = EditedStarTemperatureK();
        // Keeps an existing integer art seed, or picks a random one from 0 to 999999.
        var stamp = _model.EffectiveNode($"{GeneratedArtPath}.seed") is JsonValue seedValue
            && seedValue.TryGetValue<int>(out var existing) ? existing : Random.Shared.Next(0, 1_000_000);
        _model.SetNode(GeneratedArtPath, BodyDefCodec.GeneratedArtToJson(
            StarSurfacePresets.Art(preset, temperature, stamp)));
        // Carries over an existing integer star-look seed. Otherwise it passes null.
        int? starSeed = _model.EffectiveNode($"{StarLookPath}.seed") is JsonValue seedHave && seedHave.TryGetValue<int>(out var have) ? have : null;
        _model.SetNode(StarLookPath, BodyDefCodec.StarToJson(StarSurfacePresets.Look(preset, starSeed)));
        // Both subtrees were replaced wholesale, so stale input errors under them are cleared.
        ClearInputErrors(GeneratedArtPath);
        ClearInputErrors(StarLookPath);
        SetStatus(GarleZa.Loc.F<string>("{0} surface applied.", GarleZa.Loc.T(preset.Label)));
        MarkDirty(true);
    }

    // The hint under the cell-size fields names the value a blank falls back to.
    private string StarCellSizeFallbackHint()
    {
        var kind = _model.DisplayValue("kind");
        var radius = ParseModelNumber("radius");
        var luminosityValue = ParseModelNumber("luminosity");
        double? luminosity = double.IsFinite(luminosityValue) ? luminosityValue : null;
        // Computes the same default from kind, radius and luminosity that a blank cell size falls
        // back to.
        var fallback = StarSurface.DefaultCellSize(kind, radius, luminosity);
        return GarleZa.Loc.F<string>("Blank uses the size for this star's kind ({0}).", BodyFieldText.Number(fallback));
    }

    // A brand-new star (or restyled object) starts with its settings already set
    // from its temperature and stage.
    private void SeedStarArt()
    {
        var radiusValue = ParseModelNumber("radius");
        var luminosityValue = ParseModelNumber("luminosity");
        double? luminosity = double.IsFinite(luminosityValue) ? luminosityValue : null;
        // The temperature is needed before the stage, because `StageOf` takes it as an input.
        var temperature = StarSurface.TemperatureK(radiusValue, luminosity);
        var stage = StarSurface.StageOf(_model.DisplayValue("kind"),
            radiusValue, luminosity, temperature);
        var look = StarSurface.For(stage, temperature);
        // Only the storms, turbulence, cell size and colours keys are written. Any other
        // generated-art keys are left as they are.
        _model.SetNode($"{GeneratedArtPath}.storms", JsonValue.Create(look.Spots));
        _model.SetNode($"{GeneratedArtPath}.turbulence", JsonValue.Create(look.Turbulence));

        // Cleared so the cell size follows the star's kind.
        _model.SetNode($"{GeneratedArtPath}.cellSize", null);
        var colors = new JsonArray();
        // The palette for this temperature is stored as hex strings.
        foreach (var color in StarBodyFactory.StarPalette(temperature)) colors.Add(ColorHex.Format(color));
        _model.SetNode($"{GeneratedArtPath}.colors", colors);
    }

    // True while the Studio is editing system content rather than the stock catalogue.
    private bool EditsStarSystem => _systemId is not null;

    // Whichever bodies the current scope edits.
    private JsonArray ScopeBodies(ModManifest manifest)
        => _systemId is null ? manifest.Bodies : StarSystemEditing.GlobalBodies(manifest, _systemId);

    // The ids the current scope removes.
    private List<string> ScopeRemoved(ModManifest manifest)
        => _systemId is null
            ? new List<string>(manifest.RemovedBodyIds)
            : StarSystemEditing.GlobalRemoved(manifest, _systemId);

    /// <summary>
    /// Writes bodies and removed ids back to the manifest's top level, or inside the current
    /// system's layer.
    /// </summary>
    private ModManifest WithScope(ModManifest manifest, JsonArray bodies, IEnumerable<string> removed)
        => _systemId is null
            ? manifest.With(bodies: bodies, removedBodyIds: removed.ToList())
            : StarSystemEditing.WithGlobalBodies(manifest, _systemId, bodies, removed);

    // The workspace slot to write; without a target id a body of the requested system
    // gets a new slot.
    private string? WorkspaceTarget(string? targetId)
        => targetId ?? (_request.SystemId is { } system
            ? BodyStudioWorkspace.NewSystemBodySlot(system) : null);

    // The save a headless smoke runs by name, bypassing the GUI button it stands in for.
    public string DevSaveDraft() { SaveDraft(); return _statusText; }
    /// <summary>
    /// Same as `DevSaveDraft`, but for `Apply`.
    /// </summary>
    public string DevApply() { Apply(); return _statusText; }

    /// <summary>
    /// A body local to the current system gets an asset stem built from the system and its local
    /// id. Any other id is used as the key unchanged.
    /// </summary>
    private string SpriteKey(string globalId)
        => _systemId is not null && StarSystemEditing.LocalIdIn(_systemId, globalId) is { } local
            ? ModIdentity.SystemBodyAssetStem(_systemId, local)
            : globalId;
    private string PictureRef(string globalId) => ModLayout.BodyPicturePath(SpriteKey(globalId));

    /// <summary>
    /// Stock scope resolves against installed, enabled mods. System scope resolves against the
    /// cached base overlay and the base bodies.
    /// </summary>
    private BodyCatalogComposition.Result ResolveScopeBody(string globalId)
        => _systemId is null
            ? BodyCatalogComposition.ResolveBody(_installed, EnabledIds(), _request.ModId, globalId)
            : StarSystemEditing.ResolveBody(ScopeBaseOverlay(), ScopeBaseBodies, _systemId, globalId);

    private GalaxyOverlay ScopeBaseOverlay()
    {
        // Reused only while `_mod` is the same object by reference. A replaced mod rebuilds the
        // overlay.
        if (_scopeBaseOverlay is not null && ReferenceEquals(_scopeBaseOverlayMod, _mod)) return _scopeBaseOverlay;
        _scopeBaseOverlay = StarSystemEditing.BaseOverlay(_installed, EnabledIds(), _mod.Manifest, _systemId);
        _scopeBaseOverlayMod = _mod;
        return _scopeBaseOverlay;
    }

    // The catalogue the current system expands to, cached per mod.
    private IReadOnlyList<BodyDef> ScopeBaseBodies
    {
        get
        {
            // Stock scope always uses `Catalogs.System` and skips the cache.
            if (_systemId is null) return Catalogs.System;
            if (_systemBaseCache is not null && ReferenceEquals(_systemBaseCacheMod, _mod)) return _systemBaseCache;

            var overlay = ScopeBaseOverlay();
            // A system id missing from the overlay catalogue yields an empty list, and that empty
            // list is cached too.
            var bodies = overlay.Catalog.TryById(_systemId) is { } system
                ? StarSystemContent.BuildCatalog(system, overlay)
                : Array.Empty<BodyDef>();
            _systemBaseCache = bodies;
            _systemBaseCacheMod = _mod;
            return bodies;
        }
    }

    // A brand-new star exists only on this mod's own layer, not in any catalogue.
    private GalaxyOverlay? AddedSystemOverlay()
    {
        // Returns null outside system scope or when this mod's manifest has no layer for the
        // system.
        if (_systemId is null || StarSystemEditing.Layer(_mod.Manifest, _systemId) is not { } node) return null;
        // Works on a deep clone, so removing keys leaves the manifest untouched.
        var editable = node.DeepClone().AsObject();
        // Body lists are dropped, so only the system-level fields are decoded.
        editable.Remove("bodies");
        editable.Remove("removedBodyIds");
        var errors = new CodecErrors();
        var layer = StarSystemLayerCodec.TryFromJson(editable, _request.ModId, "starSystems", errors);
        // Null when decoding fails or the layer does not add a system.
        if (layer?.AddsSystem != true) return null;
        return GalaxyOverlay.Current.WithLayers(
            new Dictionary<string, IReadOnlyList<StarSystemLayer>> { [_systemId] = new[] { layer } }, null);
    }

    // A body id the current scope has not used, globally-prefixed for a system body.
    private string MintSystemBodyId()
    {
        // Taken ids are the base catalogue's ids plus every id already in the scope's bodies.
        var taken = ScopeBaseBodies.Select(body => body.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var node in ScopeBodies(_mod.Manifest).OfType<JsonObject>())
            if (StringAt(node, "id") is { } id) taken.Add(id);
        // The shared composer picks a local id no taken id collides with, falling back to "world".
        var local = StarSystemOverlayComposer.ComposeLocalId(_model.DisplayValue("name"), "world",
            candidate => taken.Contains(StarSystemEditing.GlobalId(_systemId, candidate)));
        return StarSystemEditing.GlobalId(_systemId, local);
    }

    // The orbit radius a new body starts at around the given parent.
    private double SeedOrbitRadius(string? parentId)
        => NewBodyOrbit.Radius(CurrentComparisonBodies(null), parentId);

    private string ScopeSystemName()
        => _systemId is null
            ? ""
            : GalacticCatalog.Default.TryById(_systemId)?.Name ?? AddedSystemOverlay()?.Catalog.TryById(_systemId)?.Name ?? _systemId;

    // The phrase that names the scope's source.
    private string ScopeSourceLabel()
    {
        if (_systemId is null) return GarleZa.Loc.T("stock system");
        var name = ScopeSystemName();
        // Checks in order: a system added by this mod, then one absent from the known catalogue,
        // split by whether the embedded catalogue holds it, and otherwise a charted system.
        if (AddedSystemOverlay() is not null) return GarleZa.Loc.F<string>("the new system {0} (this mod)", name);
        if (KnownStarSystemCatalog.TryGet(_systemId) is null)
            return GalacticCatalog.Embedded.Contains(_systemId)
                ? GarleZa.Loc.F<string>("the catalogued star {0}", name)
                : GarleZa.Loc.F<string>("the generated system {0}", name);
        return GarleZa.Loc.F<string>("the charted system {0}", name);
    }
}
