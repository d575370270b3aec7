/*
 * Builds the cloud, still-picture and atmosphere parts of the body studio form. Each field is
 * bound to a JSON path in `_model`, and edits go through `_model.SetNode` followed by `MarkDirty`.
 * Live readouts read the body from `_candidate`, and the cloud readout falls back to
 * `_lastGoodCandidate`. They only assign label text when it differs from what is already shown.
 * The atmosphere layer editor keeps a selected index in `_environmentLayer` and rebuilds the whole
 * form when that selection changes. Two `Dev` methods let callers pick a cloud source or scroll
 * the form to a section title.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Engine;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Lays out the drift, shear, tilt, evolution and fade controls for cloud cover. It ends with a
    /// live readout label that the controller keeps a reference to, so it can be refreshed outside
    /// this build pass.
    /// </summary>
    private void BuildCloudMotion(VBoxContainer col)
    {
        AddSection(col, Loc.T("MOTION AND FADE"));
        AddLookSlider(col, "appearance.cloudCover.opacity", Loc.T("Opacity"), 0.85, 0, 1,
            Percent, inputScale: PercentScale);
        AddField(col, CloudSpeedPath, Loc.T("Drift speed"), BodyFieldKind.Number);
        AddField(col, "appearance.cloudCover.visualSpeed", Loc.T("Visual speed (times)"),
            BodyFieldKind.Number);
        col.AddChild(UiKit.BodyLabel(
            Loc.T("Drift speed is how fast the clouds move over the ground; negative drifts the other way. Real winds would barely move on screen, so visual speed multiplies them (40 by default, 0 holds the clouds still)."),
            fontSize: 12, AppTheme.TextSecondary));
        // The "+0;-0;0" format gives positive values an explicit plus sign, negative values a
        // minus sign, and zero no sign, so the direction of the shear is always visible.
        AddLookSlider(col, "appearance.cloudCover.differential", Loc.T("Pole speed difference"), 0, -1, 1,
            value => $"{Math.Round(value * PercentScale):+0;-0;0}%", inputScale: PercentScale);
        col.AddChild(UiKit.BodyLabel(
            Loc.T("Positive makes the clouds near the poles move faster than at the equator, negative slower, so the pattern shears like real weather."),
            fontSize: 12, AppTheme.TextSecondary));
        AddField(col, "appearance.cloudCover.poleTilt", Loc.T("Pole tilt (0 to 1)"), BodyFieldKind.Number);
        col.AddChild(UiKit.BodyLabel(
            Loc.T("How the clouds move across the disc. 0 slides them across the face, like a planet seen from its equator. 1 looks straight down a pole, so the clouds circle the center: use it for a picture drawn from above a pole. Leave empty to follow the art (a gas giant painted from its pole circles)."),
            fontSize: 12, AppTheme.TextSecondary));
        // The positional 0.05 is the step between 0 and 10. The readout trims trailing zeros, so
        // 1.5 shows as "1.5x" and 2 as "2x".
        AddLookSlider(col, "appearance.cloudCover.evolution", Loc.T("Evolution"), 1, 0, 10,
            value => $"{Math.Round(value, 2):0.##}x", 0.05, PercentScale);
        col.AddChild(UiKit.BodyLabel(
            Loc.T("How fast generated clouds change shape: 1 is the natural pace (weather like Earth's reshapes over a day or two of game time, so it shows under time warp), 0 freezes the shapes. A cloud map keeps its shapes and only drifts."),
            fontSize: 12, AppTheme.TextSecondary));
        AddLookSlider(col, "appearance.cloudCover.limbThickening", Loc.T("Thicker at the edge"),
            0.5d, 0, 4d, value => BodyNumberText.Format(Math.Round(value, 2)), inputScale: PercentScale);

        // When both fade fields are empty, the resolved defaults are spelled out by the note built
        // in `DefaultCloudFadeText` just below.
        AddField(col, CloudFadeStartPath, Loc.T("Fade out from (body radius px)"), BodyFieldKind.Number);
        AddField(col, CloudFadeEndPath, Loc.T("Gone at (body radius px)"), BodyFieldKind.Number);
        col.AddChild(UiKit.BodyLabel(DefaultCloudFadeText(), fontSize: 12, AppTheme.TextSecondary));
        // The label and its cached text are replaced on every build. Clearing `_cloudLiveText`
        // means the first readout call below always writes the new label instead of matching stale
        // text.
        _cloudLiveLabel = UiKit.BodyLabel("", fontSize: 12, AppTheme.TextPrimary);
        _cloudLiveText = "";
        col.AddChild(_cloudLiveLabel);
        UpdateCloudCoverLiveReadout();
        col.AddChild(UiKit.OutlinedButton(
            Loc.T("SEE THE WHOLE PLANET"), FramePreviewWholePlanet, LucideIcons.Expand));
    }

    /// <summary>
    /// Describes the default fade by resolving a fresh `BodyCloudCover` against the current body's
    /// radius and atmosphere visuals. These are the numbers used when the author leaves both fade
    /// fields empty. With no candidate body at all, it returns a generic sentence without numbers.
    /// </summary>
    private string DefaultCloudFadeText()
    {
        var body = _candidate ?? _lastGoodCandidate;
        if (body is null)
        {
            return Loc.T("Leave both empty to hand over where the low clouds appear.");
        }
        var defaults = new BodyCloudCover();
        var (start, end) = defaults.ResolvedFade(body.Radius, body.Appearance?.AtmosphereVisuals);
        // This constant only feeds the third number in the message; it takes no part in the fade
        // computation here.
        const double fromSpaceReach = 8000d;
        return Loc.F(
            "The fade is keyed to how big the planet is on screen (its radius in pixels). Leave both empty to hand over where the low clouds appear: {0:#,0} to {1:#,0} px for this body. They are always gone by {2:#,0} px, where only a sliver of the horizon shows.",
            start, end, fromSpaceReach);
    }

    /// <summary>
    /// Refreshes the text showing where the current zoom sits in the cloud fade. The body's
    /// on-screen radius is `body.Radius × CameraZoom`, rounded. At or below the resolved start,
    /// clouds seen from space are fully shown; at or above the end they are gone; in between they
    /// are fading. For example, radius 600 at zoom 2 gives 1200 px, and with a fade of (1000, 3000)
    /// that reads as fading.
    /// </summary>
    private void UpdateCloudCoverLiveReadout()
    {
        // The label can outlive the form it belonged to when the form is rebuilt, so a freed node
        // is skipped rather than written to.
        if (_cloudLiveLabel is null || !GodotObject.IsInstanceValid(_cloudLiveLabel))
        {
            return;
        }
        var body = _candidate ?? _lastGoodCandidate;
        var cloudCover = body?.Appearance?.CloudCover;
        string text;
        // The system preview and a missing planet view have no meaningful camera zoom for this
        // body, so a hint is shown instead of a number.
        if (cloudCover is null || _planet is null || _previewMode is PreviewMode.System)
        {
            text = Loc.T("Switch to a flight preview (GROUND, WEATHER, ORBIT) to read the live fade; scroll to zoom.");
        }
        else
        {
            var screenRadiusPx = (int)Math.Round(body.Radius * _planet.Controller.CameraZoom);
            var (start, end) = cloudCover.ResolvedFade(body.Radius, body.Appearance.AtmosphereVisuals);
            text = screenRadiusPx <= start
                ? Loc.F("Preview now: planet radius {0:#,0} px on screen · clouds from space fully shown.", screenRadiusPx)
                : screenRadiusPx >= end
                    ? Loc.F("Preview now: planet radius {0:#,0} px on screen · clouds from space gone (low clouds take over).", screenRadiusPx)
                    : Loc.F("Preview now: planet radius {0:#,0} px on screen · clouds from space fading into the low clouds.", screenRadiusPx);
        }
        // Returning early on identical text avoids reassigning the label each time this runs.
        if (text == _cloudLiveText)
        {
            return;
        }
        _cloudLiveText = text;
        _cloudLiveLabel.Text = text;
    }

    /// <summary>
    /// Opens an image picker parented to the UI layer, or to the host when there is no UI layer. A
    /// failed import reports through the status line.
    /// </summary>
    private void OpenStillPictureDialog()
    {
        NativeFilePicker.OpenImage(
            _uiLayer ?? (Node)_host,
            Loc.T("Import still cloud picture"),
            (_, bytes) =>
            {
                // If `ImportOverlay` rejects the bytes, the parked overlay and the cloud cover are
                // left untouched.
                if (!ImportOverlay(bytes))
                {
                    return;
                }
                // A successful import clears any parked overlay data. If a cloud cover is active,
                // it is parked and the form is rebuilt so the cloud sections reflect that.
                _parkedOverlayBytes = null;
                _parkedOverlayRef = null;
                if (HasCloudCover)
                {
                    ParkCloudCover();
                    MarkDirty(rebuildForm: true);
                }
            },
            message => SetStatus(Loc.F("Import failed: {0}", message), true));
    }

    /// <summary>
    /// Builds the still-picture section. The status line has three cases: no overlay, a picture
    /// loaded in this workspace (shown with its size), or otherwise an inherited catalog picture.
    /// Fade fields, checks and preview buttons only appear when an overlay exists.
    /// </summary>
    private void BuildStillCloudPicture(VBoxContainer col)
    {
        AddSection(col, Loc.T("STILL CLOUD PICTURE"));
        col.AddChild(UiKit.BodyLabel(Loc.T("A painted picture seen from far away, usually clouds or gas (Venus' cloud deck, Earth's weather). It does not move. It is solid at a distance and on the map, then fades out as you zoom in to show the ground picture underneath. Paint it on the same canvas, framing, cutout and rotation as the ground picture."), fontSize: 12, AppTheme.TextSecondary));

        var state = !HasOverlay
            ? Loc.T("No still picture; the ground picture shows at every distance.")
            : _pictureTexture is not null && _pictureFromWorkspace
                ? Loc.F("Workspace still picture: {0:N0} × {1:N0} px", _pictureTexture.GetWidth(), _pictureTexture.GetHeight())
                : Loc.T("Inherited still picture from the catalog.");
        col.AddChild(UiKit.BodyLabel(state, fontSize: 12, AppTheme.TextPrimary));
        col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE STILL PICTURE"), OpenStillPictureDialog, LucideIcons.FolderOpen));
        // The remove button is created either way but only added to the column after the early
        // return below, so without an overlay it never appears.
        var remove = UiKit.OutlinedButton(Loc.T("REMOVE STILL PICTURE"), RemoveOverlay, LucideIcons.Trash, destructive: true);
        if (!HasOverlay)
        {
            return;
        }

        col.AddChild(remove);
        col.AddChild(UiKit.BodyLabel(Loc.T("The fade is keyed to how big the planet is on screen: its radius in pixels. Below the first value the picture is solid; past the second only the ground picture remains. The visible change happens in the middle of that range."), fontSize: 12, AppTheme.TextSecondary));
        AddField(col, "appearance.picture.surfaceFadeStartPixels", Loc.T("Picture solid until (body radius px)"), BodyFieldKind.Number);
        AddField(col, "appearance.picture.surfaceFadeEndPixels", Loc.T("Picture gone at (body radius px)"), BodyFieldKind.Number);
        // `ModelNumber` falls back to the `BodyPicture` defaults, so the check below uses the same
        // values the picture would actually get when fields are empty.
        var defaultPicture = new BodyPicture();
        var modelPicture = new BodyPicture
        {
            SurfaceTexture = ClosePictureNode(),
            SurfaceFadeStartPixels = ModelNumber("appearance.picture.surfaceFadeStartPixels", defaultPicture.SurfaceFadeStartPixels),
            SurfaceFadeEndPixels = ModelNumber("appearance.picture.surfaceFadeEndPixels", defaultPicture.SurfaceFadeEndPixels),
        };
        // An end that is not larger than the start cannot form a fade range, so a danger-coloured
        // warning replaces the visible-window hint.
        if (modelPicture.SurfaceFadeEndPixels <= modelPicture.SurfaceFadeStartPixels)
        {
            col.AddChild(UiKit.BodyLabel(Loc.F("\"Picture gone at\" ({0}) must be larger than \"solid until\" ({1}); the picture currently snaps off instead of fading.", BodyNumberText.Format(modelPicture.SurfaceFadeEndPixels), BodyNumberText.Format(modelPicture.SurfaceFadeStartPixels)), fontSize: 12, AppTheme.DangerBright));
        }
        else if (PictureFadePolicy.VisibleWindowPixels(modelPicture) is var (fadeStart, fadeEnd))
        {
            col.AddChild(UiKit.BodyLabel(Loc.F("You see it fade between about {0:#,0} and {1:#,0} px.", fadeStart, fadeEnd), fontSize: 12, AppTheme.TextSecondary));
        }
        // The overlay readout label is replaced on each build, and its cached radius and
        // percentage are reset to -1 along with it.
        _overlayLiveLabel = UiKit.BodyLabel("", fontSize: 12, AppTheme.TextPrimary);
        _overlayLiveRadiusPx = -1;
        _overlayLiveVisiblePct = -1;
        col.AddChild(_overlayLiveLabel);

        var reset = new HBoxContainer();
        reset.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        // Jumps the preview to 0.7 × the start of the visible window, so the planet is drawn
        // smaller than where the fade begins. A window starting at 1000 px jumps to 700 px.
        // Nothing happens if there is no preview picture or no window.
        var previewStart = UiKit.OutlinedButton(Loc.T("PREVIEW PICTURE"), () =>
        {
            if (PreviewPicture() is { } picture && PictureFadePolicy.VisibleWindowPixels(picture) is var (windowStart, _))
            {
                JumpPreviewToBodyRadiusPx(windowStart * 0.7);
            }
        }, LucideIcons.Shrink);
        previewStart.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var previewEnd = UiKit.OutlinedButton(Loc.T("PREVIEW GROUND"), () =>
        {
            // Jumps past the end of the visible window, scaled by `CaveFramingMargin`, to show the
            // ground picture alone.
            if (PreviewPicture() is { } picture && PictureFadePolicy.VisibleWindowPixels(picture) is var (_, windowEnd))
            {
                JumpPreviewToBodyRadiusPx(windowEnd * CaveFramingMargin);
            }
        }, LucideIcons.Expand);
        previewEnd.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        reset.AddChild(previewStart);
        reset.AddChild(previewEnd);
        col.AddChild(reset);
    }

    /// <summary>Selects a cloud-cover source; the value is a <see cref="CloudSourceChoice"/>.</summary>
    public void DevSetCloudSource(int source)
    {
        if (source >= 0 && source <= 3)
        {
            SetCloudSource((CloudSourceChoice)source);
        }
    }

    /// <summary>
    /// Finds the first label whose text matches the title, ignoring case. Every `ScrollContainer`
    /// above it is scrolled by the label's offset from that container's top, minus a scaled 8 px
    /// margin. A label at Y 900 in a scroll at Y 100 scrolls by about 792. The loop stops after the
    /// first match.
    /// </summary>
    public void DevScrollToSection(string title)
    {
        if (_form is null)
        {
            return;
        }
        foreach (var node in _form.FindChildren("*", "Label", recursive: true, owned: false))
        {
            if (node is not Label label || !string.Equals(label.Text, title, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            for (Node n = label.GetParent(); n is not null; n = n.GetParent())
            {
                if (n is ScrollContainer scroll)
                {
                    scroll.ScrollVertical += Mathf.RoundToInt(label.GlobalPosition.Y - scroll.GlobalPosition.Y - AppTheme.S(8f));
                }
            }
            break;
        }
    }

    /// <summary>
    /// Shows the compact-world sky height choice.
    /// </summary>
    private VBoxContainer BuildCompactAtmosphere(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("COMPACT WORLDS (1:10 AND 1:20)"));
        col.AddChild(UiKit.BodyLabel(Loc.T("Compact worlds shrink every planet but keep rockets at their real size, so a sky shrunk with its planet can be too thin to fly through. AUTO keeps a thin sky taller, up to Earth's 50 km at 1:10 and 30 km at 1:20 and at most a sixth of the planet's radius, and shrinks a deep sky with its planet while keeping its air from thinning faster than Earth's. TALLER SKY always keeps half the height at 1:10 and 0.3 at 1:20, so a deep sky looks much deeper. SCALE WITH PLANET shrinks the sky with the planet, so it looks the same at every scale."), fontSize: 12, AppTheme.TextSecondary));
        // The stored value is read as a string. A missing, non-string or unrecognised value makes
        // `IndexOf` return -1, which `Math.Max` turns into the first choice.
        var currentValue = _model.EffectiveNode(CompactScalingPath) is JsonValue current
            && current.TryGetValue<string>(out var currentText)
            ? currentText
            : null;
        var currentIndex = Math.Max(0, Array.IndexOf(CompactAtmosphereValues, currentValue));
        col.AddChild(UiKit.ChoiceRow(
            Loc.T("Sky height"),
            [Loc.T("AUTO"), Loc.T("TALLER SKY"), Loc.T("SCALE WITH PLANET")],
            currentIndex,
            index => SetCompactAtmosphere(CompactAtmosphereValues[index])));
        _compactAtmosphereSummary = UiKit.BodyLabel("", fontSize: 12, color: AppTheme.TextSecondary);
        col.AddChild(_compactAtmosphereSummary);
        RefreshCompactAtmosphereSummary();
        return col;
    }

    private void SetCompactAtmosphere(string value)
    {
        EnsureIdentity();
        // A null choice is written as a null node rather than as a JSON string.
        _model.SetNode(CompactScalingPath, value is null ? null : JsonValue.Create(value));
        MarkDirty();
    }

    /// <summary>
    /// Unlike the cloud readout, this summary uses only `_candidate`. While the current values fail
    /// to build a body, it shows a prompt to fix them instead of stale heights.
    /// </summary>
    private void RefreshCompactAtmosphereSummary()
    {
        if (_compactAtmosphereSummary is null)
        {
            return;
        }
        var text = _candidate?.Atmosphere is { } atmosphere
            ? BodyAtmosphereSummary.DescribeCompact(atmosphere, _candidate.Radius)
            : Loc.T("Fix the highlighted values to see the atmosphere top at each scale.");
        if (_compactAtmosphereSummary.Text != text)
        {
            _compactAtmosphereSummary.Text = text;
        }
    }

    /// <summary>
    /// Maps the stored model string to a choice: "tabulated" is 2, "hydrostatic" is 1, and anything
    /// else, including a missing value, is 0 (legacy). Legacy stops after its explanation. The
    /// other two share the gas properties and the per-layer editor. Only hydrostatic asks for a
    /// reference pressure, and only the table edits per-layer pressure and density.
    /// </summary>
    private VBoxContainer BuildAtmosphereProfile(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("ATMOSPHERE PROFILE"));
        var modelValue = _model.EffectiveNode("atmosphere.profile.model") is JsonValue model
            && model.TryGetValue<string>(out var modelText) ? modelText : null;
        var choice = modelValue == "tabulated" ? 2 : modelValue == "hydrostatic" ? 1 : 0;
        var row = NewFieldRow(Loc.T("Model"), false, out var valueHost, out _);
        var option = new OptionButton { Name = "EnvironmentModel", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 38f)), ClipText = true, FitToLongestItem = false };
        foreach (var label in new[] { Loc.T("Legacy exponential"), Loc.T("Hydrostatic layers"), Loc.T("Reference table") })
        {
            option.AddItem(label);
        }
        option.Selected = choice;
        option.ItemSelected += index => ChangeAtmosphereModel((int)index);
        valueHost.AddChild(option);
        col.AddChild(row);
        col.AddChild(UiKit.BodyLabel(choice == 0
            ? Loc.T("Legacy atmospheres use one density falloff height and the original thermal approximation. Choose a physical profile to author temperature and radiation.")
            : Loc.T("The profile controls gas temperature, pressure and density. Heights use the reference radius (cloud deck on gas giants). Radiation values are hemispheric infrared irradiances. Supply reference data or adjust the generated starting profile."), fontSize: 12, AppTheme.TextSecondary));
        if (choice == 0)
        {
            return col;
        }
        if (choice == 1)
        {
            AddField(col, "atmosphere.profile.referencePressurePa", Loc.T("Pressure at first layer (Pa)"), BodyFieldKind.Number);
        }
        AddField(col, "atmosphere.profile.molarMassKgPerMol", Loc.T("Molar mass (kg/mol)"), BodyFieldKind.Number);
        var transfer = UiKit.Disclosure(Loc.T("GAS HEAT TRANSFER"), false);
        AddField(transfer.Body, "atmosphere.profile.thermalConductivityWPerMK", Loc.T("Conductivity (W/m·K)"), BodyFieldKind.Number);
        AddField(transfer.Body, "atmosphere.profile.dynamicViscosityPaS", Loc.T("Viscosity (Pa·s)"), BodyFieldKind.Number);
        AddField(transfer.Body, "atmosphere.profile.specificHeatJPerKgK", Loc.T("Specific heat (J/kg·K)"), BodyFieldKind.Number);
        AddField(transfer.Body, "atmosphere.profile.thermalAccommodation", Loc.T("Thermal accommodation (0–1)"), BodyFieldKind.Number);
        col.AddChild(transfer);

        var layers = EffectiveArray(AtmosphereLayersPath);
        // Keeps the selected layer inside the array. With no layers, `Math.Max` keeps the upper
        // bound at 0, so the index becomes 0 rather than -1.
        _environmentLayer = Math.Clamp(_environmentLayer, 0, Math.Max(0, layers.Count - 1));
        var layerLabels = new string[layers.Count];
        for (var i = 0; i < layers.Count; i++)
        {
            // Layer labels are numbered from 1 and show each layer's altitude as stored.
            layerLabels[i] = Loc.F("Layer {0}: {1} m", i + 1, FormatNode(layers[i]?["altitudeMetres"]));
        }
        if (layerLabels.Length > 0)
        {
            var selectedRow = NewFieldRow(Loc.T("Edit layer"), false, out var selectedHost, out _);
            var selector = new OptionButton { Name = "EnvironmentLayer", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 38f)), ClipText = true, FitToLongestItem = false };
            foreach (var label in layerLabels)
            {
                selector.AddItem(label);
            }
            selector.Selected = _environmentLayer;
            // Changing the selected layer rebuilds the form, because the layer fields bind to
            // `_environmentLayer` only when they are created.
            selector.ItemSelected += index => { _environmentLayer = (int)index; RebuildForm(); };
            selectedHost.AddChild(selector);
            col.AddChild(selectedRow);
            AddEnvironmentLayerField(col, "altitudeMetres", Loc.T("Altitude (m)"));
            AddEnvironmentLayerField(col, "temperatureK", Loc.T("Gas temperature (K)"));
            if (choice == 2)
            {
                AddEnvironmentLayerField(col, "pressurePa", Loc.T("Pressure (Pa)"));
                AddEnvironmentLayerField(col, "densityKgPerM3", Loc.T("Density (kg/m³)"));
            }
            AddEnvironmentLayerField(col, "upwardInfraredWPerM2", Loc.T("Upward infrared (W/m²)"));
            AddEnvironmentLayerField(col, "downwardInfraredWPerM2", Loc.T("Downward infrared (W/m²)"));
            AddEnvironmentLayerField(col, "solarTransmission", Loc.T("Sunlight transmission (0–1)"));
        }
        var buttons = new HBoxContainer();
        col.AddChild(buttons);
        var add = UiKit.OutlinedButton(Loc.T("ADD LAYER"), AddEnvironmentLayer, LucideIcons.Plus);
        add.Name = "EnvironmentAddLayer";
        // Adding stops at 128 layers, and removing is disabled at two or fewer, so the profile
        // keeps at least two layers through these buttons.
        add.Disabled = layers.Count >= 128;
        buttons.AddChild(add);
        var remove = UiKit.OutlinedButton(Loc.T("REMOVE"), () => RemoveArrayItem(AtmosphereLayersPath, _environmentLayer), destructive: true);
        remove.Name = "EnvironmentRemoveLayer";
        remove.Disabled = layers.Count <= 2;
        buttons.AddChild(remove);
        AddArrayReset(col, AtmosphereLayersPath, Loc.T("RESET LAYERS"));
        col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT PROFILE"), ImportEnvironmentProfile));
        col.AddChild(UiKit.OutlinedButton(Loc.T("EXPORT PROFILE"), ExportEnvironmentProfile));
        // The column returned by the environment inspector becomes this section's result.
        return BuildEnvironmentInspector(col);
    }

    /// <summary>
    /// Binds one field of the layer selected at build time.
    /// </summary>
    private void AddEnvironmentLayerField(
        VBoxContainer col, string key, string label)
        => AddArrayItemText(col, AtmosphereLayersPath, _environmentLayer, key, label,
            BodyFieldKind.Number);

    /// <summary>
    /// Failures from the core change that surface as `ArgumentException` are reported on the status
    /// line; other exceptions are not caught here.
    /// </summary>
    private void ChangeAtmosphereModel(int choice)
    {
        try
        {
            ChangeAtmosphereModelCore(choice);
        }
        catch (ArgumentException ex)
        {
            SetStatus(Loc.F("Fix the atmosphere values before changing model: {0}", ex.Message), true);
        }
    }
}
