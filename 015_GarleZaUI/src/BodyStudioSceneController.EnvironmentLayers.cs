/*
 * Edits a body's atmosphere profile and physical thermal environment in the body studio, previews
 * the conditions a reference hull would meet at a chosen altitude, and opens a picker for moving
 * to another body or system. ChangeAtmosphereModelCore and ImportEnvironmentProfile write a
 * profile node and then call EnablePhysicalRadiation, which swaps the body-local thermal hazard
 * for a radiation block. BuildPhysicalRadiation lays out the radiation fields and ends in
 * BuildEnvironmentInspector. That inspector's graph, altitude box and day/night choice all write
 * into the _environment* fields and call RefreshEnvironmentInspector, which samples the preview
 * system. Those fields outlive each rebuild, while the graph and readout controls are recreated.
 * The jump picker builds a modal that lists the system's bodies, indented by ancestry, and then
 * the mod's other systems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Choice 0 removes the profile. Any other choice writes a fresh profile, named "hydrostatic"
    /// for 1 and "tabulated" otherwise. Every path ends by marking the body dirty.
    /// </summary>
    private void ChangeAtmosphereModelCore(int choice)
    {
        if (choice == 0)
        {
            _model.SetNode(AtmosphereProfilePath, null);
        }
        else
        {
            var errors = new CodecErrors();
            // Read errors are collected but not shown. If the existing node cannot be read,
            // legacyProfile is null and the two-layer fallback below is used.
            var legacyProfile = _model.EffectiveNode(AtmosphereProfilePath) is { } current
                ? AtmosphereProfileCodec.Read(current, AtmosphereProfilePath, errors)
                : null;
            // These inputs are clamped to positive minimums, so the fallback formulas and Compile
            // never get zero or negative altitude, radius or gravity.
            double topAltitude = Math.Max(
                1d,
                ParseModelNumber("atmosphere.topAltitude"));
            double radius = Math.Max(1d, ParseModelNumber("radius"));
            double gravity = Math.Max(
                1e-3d,
                ParseModelNumber("surfaceGravity"));
            // Compiling the existing profile gives a column that can be sampled, so the new
            // profile keeps the old layer altitudes and re-derives each layer's values from that
            // column.
            var legacyColumn = legacyProfile?.Compile(radius, gravity);
            // With no readable profile there are two layers: the surface at 0 m and the top at
            // topAltitude.
            var layers = new AtmosphereLayer[legacyProfile?.Layers.Count ?? 2];
            for (int i = 0; i < layers.Length; i++)
            {
                double altitude = legacyProfile != null
                    ? legacyProfile.Layers[i].AltitudeMetres
                    : i == 0 ? 0d : topAltitude;
                if (legacyColumn != null)
                {
                    var sample = legacyColumn.Sample(altitude);
                    layers[i] = new AtmosphereLayer(
                        altitude, sample.TemperatureK, sample.PressurePa,
                        sample.DensityKgPerM3, sample.UpwardInfraredWPerM2,
                        sample.DownwardInfraredWPerM2, sample.SolarTransmission);
                }
                else
                {
                    // Fallback exponential atmosphere. For example, density 1.2 kg/m³, gravity
                    // 9.81 and scale height 8000 m give a surface pressure of 1.2·9.81·8000 =
                    // 94,176 Pa. At 8000 m this is scaled by e⁻¹ to about 34,647 Pa.
                    double surfaceDensity = Math.Max(
                        0d,
                        ParseModelNumber("atmosphere.surfaceDensity"));
                    double scaleHeight = Math.Max(
                        1d,
                        ParseModelNumber("atmosphere.scaleHeight"));
                    double pressure = surfaceDensity * gravity * scaleHeight
                        * Math.Exp(-altitude / scaleHeight);
                    // The surface layer is 290 K with upward infrared σT⁴ ≈ 401 W/m², downward 300
                    // W/m² and transmission 0.7. The top layer is 200 K with 240 W/m² upward, none
                    // downward and full transmission. Pressure and density are floored at 1e-12
                    // and 1e-30 so they stay positive.
                    layers[i] = new AtmosphereLayer(
                        altitude, i == 0 ? 290d : 200d,
                        Math.Max(1e-12d, pressure),
                        Math.Max(1e-30d, surfaceDensity * Math.Exp(-altitude / scaleHeight)),
                        i == 0
                            ? 5.670374419184429E-08d * Math.Pow(i == 0 ? 290d : 200d, 4d)
                            : 240d,
                        i == 0 ? 300d : 0d,
                        i == 0 ? 0.7d : 1d);
                }
            }
            // Surface pressure is taken from the first layer. The gas properties keep the old
            // profile's values, or fall back to air-like defaults.
            var profile = new AtmosphereProfile(
                choice == 1 ? "hydrostatic" : "tabulated",
                layers,
                legacyProfile?.MolarMassKgPerMol ?? 0.02897d,
                layers[0].PressurePa,
                legacyProfile?.ThermalConductivityWPerMK ?? 0.025d,
                legacyProfile?.DynamicViscosityPaS ?? 1.8e-5d,
                legacyProfile?.SpecificHeatJPerKgK ?? 1005d,
                legacyProfile?.ThermalAccommodation ?? 0.9d);
            _model.SetNode(AtmosphereProfilePath,
                AtmosphereProfileCodec.ToJson(profile));
            // Choosing a physical atmosphere also switches physical radiation on.
            EnablePhysicalRadiation();
        }
        MarkDirty(true);
    }

    private void EnablePhysicalRadiation()
    {
        // The physical profile supplies the gas environment. Remove the old
        // body-local hazard so that only the physical model applies.
        _model.SetNode("thermalEnvironment", null);
        // A default block is added only when none is present, so existing radiation settings
        // survive. The default comes from serialising a BodyDef holding a default BodyRadiation.
        // DeepClone detaches the "radiation" node from that temporary parent, because a JsonNode
        // can belong to only one parent.
        if (!_model.BlockPresent("radiation"))
        {
            _model.SetNode("radiation", BodyDefCodec.ToJson(new BodyDef
            {
                Radiation = new BodyRadiation(),
            })["radiation"]!.DeepClone());
        }
    }

    /// <summary>
    /// Builds the radiation section. Its toggle adds the block through EnablePhysicalRadiation,
    /// which also drops thermalEnvironment, or removes only the radiation block.
    /// </summary>
    private VBoxContainer BuildPhysicalRadiation(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("PHYSICAL THERMAL ENVIRONMENT"));
        bool enabled = _model.BlockPresent("radiation");
        col.AddChild(UiKit.ToggleRow(Loc.T("Physical radiation"), enabled,
            (bool value) =>
            {
                if (value) EnablePhysicalRadiation();
                else _model.SetNode("radiation", null);
                MarkDirty(true);
            }));
        if (!enabled)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T(
                "Enable physical radiation for reflected sunlight and planetary infrared. Legacy heat settings are retained for older content."),
                12, AppTheme.TextSecondary));
            // When radiation is off, a body without an atmosphere profile shows the legacy
            // heat-hazard registry section instead of the inspector.
            return _model.EffectiveNode(AtmosphereProfilePath) == null
                ? AddRegistrySection(col, "THERMAL", Loc.T("LEGACY HEAT HAZARD"),
                    Array.Empty<string>())
                : BuildEnvironmentInspector(col);
        }

        AddField(col, "radiation.bondAlbedo",
            Loc.T("Reflected sunlight fraction (0–1)"), BodyFieldKind.Number);
        AddField(col, "radiation.infraredEmissivity",
            Loc.T("Surface infrared emissivity (0–1)"), BodyFieldKind.Number);
        AddField(col, "radiation.surfaceTemperatureK",
            Loc.T("Fixed ground temperature (K, optional)"), BodyFieldKind.Number);
        AddField(col, "radiation.nightTemperatureK",
            Loc.T("Night temperature floor (K)"), BodyFieldKind.Number);
        AddField(col, "radiation.internalHeatFluxWPerM2",
            Loc.T("Internal heat (W/m²)"), BodyFieldKind.Number);
        AddField(col, "radiation.outgoingInfraredWPerM2",
            Loc.T("Infrared escaping to space (W/m², optional)"), BodyFieldKind.Number);
        AddField(col, "radiation.emissionAltitudeMetres",
            Loc.T("Infrared emission altitude (m)"), BodyFieldKind.Number);
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "Leave ground temperature empty for an airless surface heated by sunlight. For a greenhouse atmosphere, supply its outgoing infrared independently of ground temperature and edit the local infrared profile in Atmosphere. Night floor and internal heat apply to the sunlight-heated surface model."),
            12, AppTheme.TextSecondary));
        return BuildEnvironmentInspector(col);
    }

    /// <summary>
    /// Inserts a row above the selected layer. It needs at least two layers and refuses to grow
    /// past 128.
    /// </summary>
    private void AddEnvironmentLayer()
    {
        var layers = EffectiveArray(AtmosphereLayersPath);
        if (layers.Count < 2 || layers.Count >= 128)
            return;
        // The index is clamped so that index + 1 always names an upper neighbour.
        int index = Math.Min(_environmentLayer, layers.Count - 2);
        if (layers[index] is not JsonObject lower
            || layers[index + 1] is not JsonObject upper)
        {
            SetStatus(Loc.T("Fix the atmosphere layers before adding a row."), true);
            return;
        }
        var clone = lower.DeepClone().AsObject();
        // The new row sits between its neighbours; pressure and density are
        // interpolated geometrically, everything else linearly.
        foreach (var (name, geometric) in new[]
        {
            ("altitudeMetres", false), ("temperatureK", false), ("pressurePa", true),
            ("densityKgPerM3", true), ("upwardInfraredWPerM2", false),
            ("downwardInfraredWPerM2", false), ("solarTransmission", false),
        })
        {
            // A field missing or unreadable on either side keeps the lower layer's value from the
            // clone. For example, pressures of 100,000 and 10,000 Pa give √(10⁹) ≈ 31,623 Pa, and
            // temperatures of 290 and 200 K give 245 K. A pressure that is not positive falls back
            // to the arithmetic mean.
            if (lower[name] is JsonValue lowerValue
                && upper[name] is JsonValue upperValue
                && BodyDefCodec.TryReadDouble(lowerValue, out double low)
                && BodyDefCodec.TryReadDouble(upperValue, out double high))
            {
                clone[name] = geometric && low > 0d && high > 0d
                    ? Math.Sqrt(low * high)
                    : (low + high) * .5d;
            }
        }
        layers.Insert(index + 1, clone);
        // The new row becomes the selected layer.
        _environmentLayer = index + 1;
        _model.SetNode(AtmosphereLayersPath, layers);
        MarkDirty(true);
    }

    /// <summary>
    /// Imports a profile file chosen in a native picker. Picker errors and exceptions, such as
    /// malformed JSON, are reported in the status line.
    /// </summary>
    private void ImportEnvironmentProfile()
    {
        Node host = (Node)_uiLayer ?? (Node)_host;
        NativeFilePicker.OpenFile(host, "json", Loc.T("Atmosphere profile"),
            Loc.T("Import atmosphere profile"), path =>
            {
                try
                {
                    // The 1,000,000 passed here is the byte limit for the read.
                    byte[] bytes = NativeFilePicker.ReadAllBytes(path, 1_000_000);
                    var errors = new CodecErrors();
                    var profile = AtmosphereProfileCodec.Read(
                        JsonNode.Parse(Encoding.UTF8.GetString(bytes)), "profile", errors);
                    // A profile the codec rejects leaves the body unchanged and shows the
                    // collected errors.
                    if (profile == null)
                    {
                        SetStatus(errors.ToString(), true);
                        return;
                    }
                    // On success the import behaves like choosing a model: the profile is written
                    // and physical radiation is enabled.
                    _model.SetNode(AtmosphereProfilePath,
                        AtmosphereProfileCodec.ToJson(profile));
                    EnablePhysicalRadiation();
                    MarkDirty(true);
                }
                catch (Exception exception)
                {
                    SetStatus(Loc.F("Profile import failed: {0}", exception.Message), true);
                }
            }, message => SetStatus(Loc.F("Profile import failed: {0}", message), true));
    }

    /// <summary>
    /// Exports the effective profile as indented JSON, re-serialised through the codec rather than
    /// copied as raw text.
    /// </summary>
    private void ExportEnvironmentProfile()
    {
        var errors = new CodecErrors();
        var profile = AtmosphereProfileCodec.Read(
            _model.EffectiveNode(AtmosphereProfilePath), "profile", errors);
        if (profile == null)
        {
            SetStatus(errors.ToString(), true);
            return;
        }
        // The text is built before the picker opens, so the file holds the profile as it was when
        // export was requested.
        string json = AtmosphereProfileCodec.ToJson(profile).ToJsonString(
            new JsonSerializerOptions { WriteIndented = true });
        Node host = (Node)_uiLayer ?? (Node)_host;
        NativeFilePicker.SaveFile(host, "json", Loc.T("Atmosphere profile"),
            Loc.T("Export atmosphere profile"), "atmosphere-profile.json",
            path =>
            {
                try
                {
                    // The callback reports success with its return value. A failed write shows the
                    // exception message and returns false.
                    NativeFilePicker.WriteAllBytes(path, Encoding.UTF8.GetBytes(json));
                    return true;
                }
                catch (Exception exception)
                {
                    SetStatus(Loc.F("Profile export failed: {0}", exception.Message), true);
                    return false;
                }
            }, _ => SetStatus(Loc.T("Atmosphere profile exported")), message => SetStatus(message, true));
    }

    /// <summary>
    /// Builds the altitude inspector. It ends with an immediate refresh, so the readout is filled
    /// as soon as the section appears.
    /// </summary>
    private VBoxContainer BuildEnvironmentInspector(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("ENVIRONMENT AT ALTITUDE"));
        AddEnvironmentChoice(col, Loc.T("Graph"), new[]
        {
            Loc.T("Temperature"), Loc.T("Pressure"), Loc.T("Density"),
        }, _environmentGraphQuantity, i =>
        {
            _environmentGraphQuantity = i;
            RefreshEnvironmentInspector();
        });
        // A new graph replaces the one stored in the field on each rebuild.
        // RefreshEnvironmentInspector checks that the control is still valid before using it.
        _environmentGraph = new AtmosphereProfileGraph();
        col.AddChild(_environmentGraph);
        var row = NewFieldRow(Loc.T("Altitude above reference (m)"), secondary: false,
            out HBoxContainer line, out _);
        var altitude = new LineEdit
        {
            Name = "EnvironmentAltitude",
            Text = _environmentAltitude.ToString(CultureInfo.InvariantCulture),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(altitude, new Vector2(0f, 36f), 13, true);
        altitude.TextChanged += text =>
        {
            // Text that does not parse, is not finite or is negative is ignored, so the last good
            // altitude stays in use.
            if (!BodyNumberText.TryParse(text, out double value) || !double.IsFinite(value) || value < 0d)
                return;
            _environmentAltitude = value;
            RefreshEnvironmentInspector();
        };
        NumberFieldMath.Attach(altitude);
        line.AddChild(altitude);
        col.AddChild(row);
        AddEnvironmentChoice(col, Loc.T("Illumination"), new[]
        {
            Loc.T("Day side"), Loc.T("Night side"),
        }, _environmentNight ? 1 : 0, choice =>
        {
            _environmentNight = choice == 1;
            RefreshEnvironmentInspector();
        });
        _environmentReadout = UiKit.BodyLabel(Loc.T("Updating environment..."), 12,
            AppTheme.TextSecondary);
        col.AddChild(_environmentReadout);
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "Reference part: 1 m² projected area, 4 m² radiating hull, sunlight absorption 0.6, infrared emissivity 0.85, stationary gas. Equilibrium is a passive hull estimate; real parts depend on their materials and motion."),
            12, AppTheme.TextSecondary));
        RefreshEnvironmentInspector();
        return col;
    }

    /// <summary>
    /// Adds a captioned drop-down whose selection is passed to changed as an int index.
    /// </summary>
    private void AddEnvironmentChoice(VBoxContainer col, string label, string[] choices,
        int selected, Action<int> changed)
    {
        var row = NewFieldRow(label, secondary: false, out HBoxContainer line, out _);
        var option = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 38f)),
            ClipText = true,
            FitToLongestItem = false,
        };
        foreach (string item in choices) option.AddItem(item);
        option.Selected = selected;
        option.ItemSelected += index => changed((int)index);
        line.AddChild(option);
        col.AddChild(row);
    }

    /// <summary>
    /// Redraws the graph and readout from the current candidate body and the cached preview system.
    /// </summary>
    private void RefreshEnvironmentInspector()
    {
        // The readout may have been freed by a rebuild, so a stale reference makes this a no-op.
        if (_environmentReadout == null || !GodotObject.IsInstanceValid(_environmentReadout))
            return;
        var body = _candidate;
        var profile = body?.Atmosphere?.Profile;
        // The graph follows the candidate's profile even when the preview is stale. A missing
        // profile passes null.
        if (_environmentGraph != null && GodotObject.IsInstanceValid(_environmentGraph))
            _environmentGraph.Show(
                profile?.Compile(body.Radius, body.SurfaceGravity),
                body?.Atmosphere?.TopAltitude ?? 0d,
                _environmentGraphQuantity, _environmentAltitude);
        // The numeric readout needs a preview built from the same content key as the candidate.
        // Otherwise it asks the user to fix the highlighted values.
        if (body == null || _previewBody == null || _previewSystem == null
            || _previewSystemKey != PreviewContentKey(body))
        {
            _environmentReadout.Text = Loc.T(
                "Updating environment. Fix any highlighted values to refresh the preview.");
            return;
        }

        var center = _previewBody;
        var lights = _previewSystem.LightSources;
        // The sample point lies toward the first light at time 0. With no lights, or a light at
        // the body's centre, the direction defaults to (0, −1). The night side is simply the
        // opposite direction.
        var towardSun = lights.Count > 0
            ? (lights[0].PositionAtTime(0d) - center.PositionAtTime(0d)).Normalized()
            : new Vec2D(0d, -1d);
        if (towardSun.Length == 0d) towardSun = new Vec2D(0d, -1d);
        if (_environmentNight) towardSun = -towardSun;
        // Gas bodies have an angle-dependent surface radius, so the altitude is measured from the
        // surface in that direction.
        double surfaceRadius = center.Gas != null
            ? center.SurfaceRadiusAt(Math.Atan2(towardSun.Y, towardSun.X))
            : center.Radius;
        var position = towardSun * (surfaceRadius + _environmentAltitude);
        var sample = PlanetaryEnvironment.Sample(center, position, 0, null,
            lights, _previewSystem.Bodies);
        var gas = sample.Gas;
        // The reference part absorbs 0.6 of the sunlight falling on 1 m² of projected area. The
        // factor 3.4 is its 4 m² radiating hull times emissivity 0.85, used both for absorbed
        // infrared and in the equilibrium.
        double inputWatts = 0.6d * (
            sample.DirectSolarWPerM2 + sample.ReflectedSolarWPerM2)
            + 3.4d * sample.InfraredWPerM2;
        // The iteration starts from the gas temperature, or from 290 K when that is not positive.
        double temperature = gas.TemperatureK > 0
            ? gas.TemperatureK
            : 290d;
        // Local gravity is μ/r² at the sample point, passed on to the gas coefficient.
        double gravity = center.Mu / position.LengthSquared;
        // The gas heat-transfer coefficient depends on the hull temperature, so the equilibrium
        // runs 16 fixed-point passes. Each pass recomputes the coefficient for the 4 m² hull and
        // then solves the balance again.
        for (int i = 0; i < 16; i++)
        {
            double watts = 4d * PhysicalHeatBalance.GasCoefficient(
                gas, profile, 1d, 0d, gravity, temperature);
            temperature = PhysicalHeatBalance.Equilibrium(
                inputWatts, 3.4d, watts,
                gas.TemperatureK, 0d);
        }
        // Zero gas density is reported as vacuum. The equilibrium is shown in both kelvin and
        // degrees Celsius.
        _environmentReadout.Text = (gas.DensityKgPerM3 > 0d
                ? Loc.F("Gas: {0:G5} K · {1:G5} Pa · {2:G5} kg/m³",
                    gas.TemperatureK,
                    gas.PressurePa, gas.DensityKgPerM3)
                : Loc.T("Vacuum: no gas heat transfer"))
            + "\n"
            + Loc.F("Direct sunlight: {0:G5} W/m²\nReflected sunlight: {1:G5} W/m²",
                sample.DirectSolarWPerM2, sample.ReflectedSolarWPerM2)
            + "\n"
            + Loc.F("Infrared on hull: {0:G5} W/m²\nReference equilibrium: {1:F1} K ({2:F1} °C)",
                sample.InfraredWPerM2, temperature, temperature - 273.15d);
    }

    /// <summary>
    /// Field rows stack caption over control in portrait, or when UiKit asks for stacked forms.
    /// </summary>
    private static bool FieldRowsStack()
        => UiKit.StackFormFields || AppTheme.IsPortrait;

    /// <summary>
    /// Builds a grid row with a wrapping caption, a fixed-width adornment slot that ignores the
    /// mouse, and an expanding line. Callers put their controls in line. Secondary rows use a
    /// smaller caption in the secondary colour.
    /// </summary>
    private static FieldGridRow NewFieldRow(string label, bool secondary,
        out HBoxContainer line, out CenterContainer adornment)
    {
        var row = new FieldGridRow(FieldRowsStack());
        var caption = secondary
            ? (Label)UiKit.SansLabel(label, 12, AppTheme.TextSecondary)
            : UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        caption.Name = "Caption";
        caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        caption.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(caption);
        adornment = new CenterContainer
        {
            Name = "Adornment",
            CustomMinimumSize = new Vector2(AppTheme.S(FieldAdornmentWidth), 0f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(adornment);
        line = new HBoxContainer
        {
            Name = "Line",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        row.AddChild(line);
        return row;
    }

    // A field-grid row whose control is a toggle beside its caption.
    private static Control FieldToggle(string label, bool value, Action<bool> changed)
    {
        var row = NewFieldRow(label, secondary: false, out HBoxContainer line, out _);
        // The toggle stays beside its caption even when other rows stack.
        row.InlineWhenStacked = true;
        // The toggle is square, its side being the touch-safe minimum height.
        float side = AppTheme.TouchMin(new Vector2(0f, 36f)).Y;
        var toggle = new UiToggle
        {
            ButtonPressed = value,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(side, side),
            TooltipText = label,
        };
        UiFocus.DisableFor(toggle);
        toggle.Toggled += on => changed(on);
        line.AddChild(toggle);
        return row;
    }

    // How deep a body sits in the drawn outline: the number of its ancestors in the
    // list, capped at eight.
    private static int JumpDepth(JumpEntry entry, IReadOnlyDictionary<string, string> parents)
    {
        int depth = 0;
        string parent = entry.ParentId;
        // Counting stops at a parent that is absent from the list, and at eight, which also ends
        // any parent cycle. For example, a moon whose planet orbits a listed star with no parent
        // gets depth 2.
        while (parent != null && parents.TryGetValue(parent, out string next) && depth < 8)
        {
            depth++;
            parent = next;
        }
        return depth;
    }

    private void ShowJumpPicker()
    {
        ShowJumpPicker(_systemId);
    }

    // Opens the picker on a named system: "." stands for the current one, an empty id
    // for the home system.
    public void DevShowJumpPicker(string systemId)
    {
        ShowJumpPicker(systemId == "." ? _systemId : systemId.Length == 0 ? null : systemId);
    }

    /// <summary>
    /// Builds the picker modal for one system, where null means the home system.
    /// </summary>
    private void ShowJumpPicker(string systemId)
    {
        var modal = UiModal.Open((Node)_uiLayer ?? _host, Loc.T("EDIT ANOTHER BODY"),
            JumpPickerWidth, true, JumpContentHeightFraction, null, JumpContentHeightFraction);
        modal.CloseOnBackdropTap = true;
        if (StarSearchPanel.IsShortScreen) modal.UseCompactHeaderSpacing();
        // The picker's actions: open a body, step into another system, or search for a star.
        var picker = new JumpPickerState { modal = modal, owner = this, systemId = systemId };

        modal.Content.AddChild(UiKit.SectionLabel(
            JumpSystemName(systemId).ToUpperInvariant()));

        // An empty system still shows the other-systems section and the star search.
        var entries = JumpEntries(systemId);
        if (entries.Count == 0)
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.T("This system has no bodies yet."), 13, AppTheme.TextSecondary));

        var names = new List<(string, Control)>(entries.Count);
        // The filter is attached before the rows exist. The names list is filled by the loop
        // below.
        if (entries.Count > JumpFilterThreshold) StartLocationPicker.AddFilter(modal, names);
        // Ids are compared ordinally. A duplicate id keeps the parent of its last entry.
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries) parents[entry.Id] = entry.ParentId;
        string current = CandidateId();
        Control anchor = null;
        foreach (var entry in entries)
        {
            // Only the candidate's own row in the current system counts as editing. That row is
            // marked, its action just closes the modal, and the modal scrolls to centre it.
            bool editing = systemId == _systemId && entry.Id == current;
            // The entry is copied into a loop-local before the choice object captures it.
            var chosen = entry;
            // A removed body gets a row without an action.
            var row = BodyTreeRows.Indented(UiKit.DetailActionRow(
                entry.Icon, entry.Name, entry.Detail,
                entry.Removed ? null : editing ? modal.Close : new JumpBodyChoice { chosen = chosen, picker = picker }.OpenChosen,
                editing ? Loc.T("EDITING") : null, editing ? AppTheme.Accent : null,
                editing), JumpDepth(entry, parents));
            names.Add((entry.Name, row));
            modal.Content.AddChild(row);
            if (editing) anchor = row;
        }
        if (anchor != null) modal.RevealCentredWhenSettled(anchor);

        // The mod's other systems are listed after this system's bodies.
        var others = JumpOtherSystems(systemId);
        if (others.Count > 0)
        {
            modal.Content.AddChild(UiKit.SectionLabel(
                Loc.T("OTHER SYSTEMS IN THIS MOD")));
            foreach (var (sysId, name, desc) in others)
            {
                var chosenSys = sysId;
                // A null system id stands for the home system and gets the sun icon.
                modal.Content.AddChild(UiKit.DetailActionRow(
                    chosenSys == null ? LucideIcons.Sun : LucideIcons.Star,
                    name, desc, new JumpSystemChoice { chosen = chosenSys, picker = picker }.ShowChosen));
            }
        }

        // The star search is always offered, whatever the system holds.
        modal.AddAction(Loc.T("FIND A STAR"), picker.PickOtherSystem);
    }

    // The heading of the system the picker is standing in.
    private string JumpSystemName(string systemId)
    {
        // The home system's heading depends on whether the mod's manifest replaces the Solar
        // System.
        if (systemId == null)
            return _mod.Manifest.ReplaceSolarSystem ? Loc.T("Home system") : Loc.T("The Solar System");
        if (systemId == _systemId) return ScopeSystemName();
        // The name comes from the galactic catalog first, then from the mod's system layer, and
        // finally from the raw id.
        string name = GalacticCatalog.Default.TryById(systemId)?.Name
            ?? (StarSystemEditing.Layer(_mod.Manifest, systemId)?["name"] as JsonValue)?.ToString()
            ?? systemId;
        return name;
    }
}
