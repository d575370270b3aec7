/*
 * Builds the body studio's surface, atmosphere and orbit controls into a vertical column, with
 * separate star layouts for the first two. The section helpers return the column that later
 * controls belong in, so each builder reassigns col and passes it on. Detailed fields and their
 * explanations mostly appear only when the model reports the matching block as present. Effect
 * hints are labels tied to functions of the candidate body: AddEffectHint registers them,
 * RefreshEffectHints re-evaluates them and drops labels that have been freed. The pair-member
 * picker filters candidates so that a body cannot become a member of a pair above it in its own
 * parent chain.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using static GarleZa.Loc;
using Node = Godot.Node;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Lays out the surface tab for a non-star body in a fixed order: appearance, water, terrain,
    /// thermal, rocks, close-up texture, then plumes. Each BeginSection, AddRegistrySection or
    /// AddOptionalSection call returns a new column, and the controls that follow go into it.
    /// </summary>
    private void BuildSurface(VBoxContainer col)
    {
        // A star has no solid ground: its surface is hot gas. This is the
        // section where a player expects to shape the star itself.
        if (EditingStar())
        {
            BuildStarSurface(col);
            // Without this return, the star would also get every rocky-world section below.
            return;
        }
        col = BeginSection(col, T("APPEARANCE"));
        // The two atmosphere appearance paths named here are the same ones the halo block in
        // BuildAtmosphere adds as its own fields.
        AddRegistryFields(col, "APPEARANCE", "appearance.atmosphereColor", "appearance.atmosphereThickness");
        // The note talks about WATER colours, so it shows only when a water block exists.
        if (_model.BlockPresent("water"))
            col.AddChild(UiKit.BodyLabel(
                T("Visible oceans use WATER surface/deep colors. The fallback body fill is used when no more-specific interior, water, or picture color is available."),
                12, AppTheme.TextSecondary));
        AddField(col, "appearance.groundColor", T("Ground color"), BodyFieldKind.HexColor);
        AddField(col, "appearance.groundBrightness", T("Ground brightness"));

        col = AddRegistrySection(col, "WATER", null, OceanLookPaths);
        // The WAVE SWELLS section is opened inside this branch, so a dry world gets neither the
        // liquid notes nor a swells heading.
        if (_model.BlockPresent("water"))
        {
            col.AddChild(UiKit.BodyLabel(
                T("Water maps define the whole ocean: black regions are open water and white regions are solid land. There is no added seabed or depth limit. Coast transition width controls land rise. The sea's colors, its water map and its depth map are in LOOK → OCEAN LOOK."),
                12, AppTheme.TextSecondary));
            col.AddChild(UiKit.BodyLabel(
                T("Liquid fills in density, temperature, viscosity and heat transfer; type a value to override one. Submerged parts are cooled or heated toward the liquid temperature far faster than in air, and can overheat. Viscosity slows anything moving through it: water barely, lava a lot. Heat transfer 0 turns the exchange off."),
                12, AppTheme.TextSecondary));
            AddEffectHint(col, BodyEffectHints.Liquid, warning: false);
            // Tab index 8 is the tab that the label above calls LOOK → OCEAN LOOK.
            col.AddChild(UiKit.OutlinedButton(T("OPEN OCEAN LOOK"),
                () => SelectTab(8), LucideIcons.ArrowRight));
            col = BeginSection(col, T("WAVE SWELLS"));
            BuildWaveHarmonics(col);
        }

        col = BuildTerrain(col);
        col = BuildThermal(col);

        // The JsonObject is handed in as the section's starting values, and only density is seeded
        // at 0.4. Every other rock field is left for the user to fill in.
        col = AddOptionalSection(col, "appearance.rocks", T("SURFACE ROCKS"),
            new JsonObject { ["density"] = 0.4 },
            ("appearance.rocks.density", T("Density"), BodyFieldKind.Number),
            ("appearance.rocks.minSizeMetres", T("Minimum size"), BodyFieldKind.Number),
            ("appearance.rocks.maxSizeMetres", T("Maximum size"), BodyFieldKind.Number),
            ("appearance.rocks.sizeBias", T("Size bias"), BodyFieldKind.Number),
            ("appearance.rocks.maxTiltRad", T("Max tilt"), BodyFieldKind.Number),
            ("appearance.rocks.alpha", T("Opacity (0–1)"), BodyFieldKind.Number),
            ("appearance.rocks.tint", T("Tint"), BodyFieldKind.HexColor),
            ("appearance.rocks.seed", T("Seed"), BodyFieldKind.Integer));
        AddEffectHint(col, BodyEffectHints.Rocks);
        // This section is seeded with a style, depth, tile width, minimum zoom and opacity. Base
        // colour is listed as a field but not seeded.
        col = AddOptionalSection(col, "appearance.surfaceTexture", T("CLOSE-UP SURFACE DETAIL"),
            new JsonObject
            {
                ["style"] = "regolith_cratered",
                ["depthMetres"] = 14d,
                ["tileWidthMetres"] = 80d,
                ["minCameraZoom"] = 0.75,
                ["alpha"] = 0.82
            },
            (SurfaceTextureStylePath, T("Style"), BodyFieldKind.Text),
            ("appearance.surfaceTexture.depthMetres", T("Depth"), BodyFieldKind.Number),
            ("appearance.surfaceTexture.tileWidthMetres", T("Tile width"), BodyFieldKind.Number),
            ("appearance.surfaceTexture.minCameraZoom", T("Minimum camera zoom"), BodyFieldKind.Number),
            ("appearance.surfaceTexture.baseColor", T("Material reference color"), BodyFieldKind.HexColor),
            ("appearance.surfaceTexture.alpha", T("Opacity"), BodyFieldKind.Number));

        // Plumes are edited on tab 9; here there is only a summary line and a jump button.
        col = BeginSection(col, T("SURFACE PLUMES"));
        col.AddChild(UiKit.BodyLabel(PlumeSurfaceSummary(), 12, AppTheme.TextSecondary));
        col.AddChild(UiKit.OutlinedButton(T("OPEN PLUMES"),
            () => SelectTab(9), LucideIcons.ArrowRight));
    }

    private void BuildAtmosphere(VBoxContainer col)
    {
        if (EditingStar())
        {
            BuildStarAtmosphere(col);
            return;
        }
        // One atmosphere, three faces: the grounded part physics reads,
        // the halo the eye sees from space, and the sky seen from the ground.
        col.AddChild(UiKit.BodyLabel(
            T("One atmosphere, three faces: what it does to a rocket (physics), how it looks from space (halo and limb shading), and how it looks from the ground (sky and haze). Clouds show from both."),
            12, AppTheme.TextSecondary));
        // buoyancyMultiplier is passed to the section here and is also placed inside the ADVANCED
        // BUOYANCY disclosure below.
        col = AddRegistrySection(col, "ATMOSPHERE", T("PHYSICAL ATMOSPHERE"),
            "atmosphere.buoyancyMultiplier");
        if (_model.BlockPresent("atmosphere"))
        {
            col.AddChild(UiKit.BodyLabel(
                T("A breathable atmosphere lets astronauts breathe freely below its top. Suit oxygen is preserved and the O₂ countdown is hidden until they leave."),
                12, AppTheme.TextSecondary));
            col.AddChild(UiKit.BodyLabel(
                T("Denser gas gives more buoyancy and stronger drag. Physical profiles below control density, pressure and temperature; reference density and falloff height apply to legacy atmospheres and the gas interior continuation. Above the atmosphere top there is no gas. Heights start at the reference radius, or the cloud tops on a gas giant."),
                12, AppTheme.TextSecondary));
            col.AddChild(UiKit.BodyLabel(
                T("The Atmospheric pressure sensor uses the physical profile when supplied. For legacy atmospheres, reference pressure falls off with density; leave it empty to derive it from density, gravity and falloff height."),
                12, AppTheme.TextSecondary));
            // The field is set before RefreshAtmosphereSummary runs, because that method returns
            // early while the label is null.
            _atmosphereSummary = UiKit.BodyLabel(
                "", 12, AppTheme.TextSecondary);
            col.AddChild(_atmosphereSummary);
            // Buoyancy sits behind a disclosure, which opens by itself only
            // when the saved multiplier differs from 1.
            double savedMultiplier = _candidate?.Atmosphere?.BuoyancyMultiplier ?? 1;
            _buoyancyAdvanced = UiKit.Disclosure(T("ADVANCED BUOYANCY"),
                _buoyancyAdvancedExpanded ?? savedMultiplier != 1);
            _buoyancyAdvanced.ExpandedChanged += expanded => _buoyancyAdvancedExpanded = expanded;
            AddRegistryField(_buoyancyAdvanced.Body, "atmosphere.buoyancyMultiplier");
            _buoyancyAdvanced.Body.AddChild(UiKit.BodyLabel(
                T("Keep 1 for buoyancy from gas density. Use 0 to disable lift, a fraction for weaker lift, or a larger number for stronger lift without extra drag. For a floating world with Earth-like drag, keep density at 1.225 kg/m³ and try a multiplier of 1000."),
                12, AppTheme.TextSecondary));
            col.AddChild(_buoyancyAdvanced);
            // This runs after the disclosure exists, so its status text is filled in straight
            // away.
            RefreshAtmosphereSummary();
            col = BuildAtmosphereProfile(col);
            col = BuildCompactAtmosphere(col);
        }

        // The halo section sits outside the atmosphere-block check, so airless bodies get it too.
        col = BeginSection(col, T("SEEN FROM SPACE: HALO"));
        col.AddChild(UiKit.BodyLabel(
            T("The glow around the disc from orbit and on the map. It is only a look: it draws with or without a physical atmosphere, so an airless world can glow too. Alpha sets how strong it is; thickness is a fraction of the planet radius (up to 3, a wide coma for a comet; very wide halos cover more of the screen). Without a physical atmosphere it stays at every zoom; with one it fades into the sky as you zoom in, set by Fade start and Fade end under limb shading. Limb shading and the sky derive their hue from this color unless they author their own."),
            12, AppTheme.TextSecondary));
        // The halo colour and thickness fields are added only when BuildHaloStyle returns true.
        if (BuildHaloStyle(col))
        {
            AddRegistryField(col, "appearance.atmosphereColor", T("Halo color and strength (#RRGGBBAA)"));
            AddRegistryField(col, "appearance.atmosphereThickness", T("Halo thickness (fraction of radius, 0–3)"));
            AddEffectHint(col, BodyEffectHints.HaloInvisible);
            AddEffectHint(col, BodyEffectHints.HaloNote, warning: false);
        }

        col = AddRegistrySection(col, "LIMB SHADING", T("SEEN FROM SPACE: LIMB SHADING"));
        col.AddChild(UiKit.BodyLabel(
            T("Darkens and tints the edge of the disc so it reads as air over ground; it needs a physical atmosphere. Width is a fraction of the planet radius. The zoom ratio is planet radius divided by the visible half-diagonal; larger values mean a closer view. Fade start and Fade end also set when the halo fades into the sky."),
            12, AppTheme.TextSecondary));
        AddEffectHint(col, BodyEffectHints.LimbShading);

        col = BeginSection(col, T("SEEN FROM THE GROUND: SKY AND HAZE"));
        col.AddChild(UiKit.BodyLabel(
            T("The daytime sky seen while flying inside the atmosphere. Leave the sky colour blank to derive a lit-sky version of the halo colour; set it to pick a different tone. Haze layers add altitude bands of fog on top of the sky."),
            12, AppTheme.TextSecondary));
        AddField(col, "appearance.skyColor", T("Sky color (blank derives from halo)"), BodyFieldKind.HexColor);
        BuildSkyGradient(col);
        AddSection(col, T("GROUND HAZE"));
        col.AddChild(UiKit.BodyLabel(
            T("Zooming out, ground and sea take on the sky's low color, as distant land does through real air. How much follows the air's density and any haze on the ground, and fades away once the whole planet is in view. 0 keeps the ground clear, 1 is what the air implies, up to 3 for a murkier world."),
            12, AppTheme.TextSecondary));
        AddField(col, "appearance.fogStrength", T("Ground haze strength (0 to 3)"));
        AddSection(col, T("HAZE LAYERS (MAX 2)"));
        BuildHazeLayers(col);
        // BuildCloudsFromSpace returns a nested column. SectionRootOf steps back out of it so LOW
        // CLOUDS is added at the section root and not inside the clouds-from-space controls.
        col = BuildCloudsFromSpace(col);
        col = SectionRootOf(col);
        AddSection(col, T("LOW CLOUDS (MAX 3)"));
        col.AddChild(UiKit.BodyLabel(
            T("Cloud decks at real altitudes, seen as you fly near or through them; they take over from the clouds from space as you zoom in. Each deck sets its own shape, size, coverage, wind, renewal, turbulence, region and colors."),
            12, AppTheme.TextSecondary));
        BuildCloudLayers(col);

        // The explanation below is shown only when a gas envelope block exists.
        col = AddRegistrySection(col, "GAS ENVELOPE", T("GAS GIANT ENVELOPE (NO SOLID SURFACE)"));
        if (_model.BlockPresent("gasEnvelope"))
            col.AddChild(UiKit.BodyLabel(
                T("Below the cloud tops, gas gets denser with depth until it reaches the interior density limit. A craft can float where the surrounding gas supports its weight. The solid core is the lowest possible surface."),
                12, AppTheme.TextSecondary));
    }

    /// <summary>
    /// Sets the star's temperature first, then its look, then the same thermal controls rocky
    /// worlds use.
    /// </summary>
    private void BuildStarSurface(VBoxContainer col)
    {
        col = BuildStarTemperature(col);
        col = BuildStarLook(col);
        BuildThermal(col);
    }

    private void BuildStarAtmosphere(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(
            T("A star's glowing gas: how deep a craft sinks into it before it burns up. How the star looks is set in the STAR section of the SURFACE tab."),
            12, AppTheme.TextSecondary));
        // Unlike the planet version, the photosphere section also lists the breathable and
        // surface-pressure paths. It gets no summary, no buoyancy disclosure and no compact view.
        col = AddRegistrySection(col, "ATMOSPHERE", T("PHOTOSPHERE"),
            "atmosphere.buoyancyMultiplier", "atmosphere.breathable", "atmosphere.surfacePressure");
        if (_model.BlockPresent("atmosphere")) BuildAtmosphereProfile(col);
    }

    /// <summary>
    /// The label starts empty and hidden and is stored with its hint function for later refreshes.
    /// It is evaluated once straight away against the current candidate. Warnings use the warning
    /// colour; warning: false uses secondary text.
    /// </summary>
    void AddEffectHint(VBoxContainer col, Func<BodyDef?, string?> hint, bool warning = true)
    {
        Label label = UiKit.BodyLabel("", 12, warning ? AppTheme.Warning : AppTheme.TextSecondary);
        label.Visible = false;
        col.AddChild(label);
        _effectHints.Add((label, hint));
        ApplyEffectHint(label, hint, _candidate);
    }

    void RefreshEffectHints()
    {
        // The list is walked backwards so that RemoveAt does not shift entries still to be
        // visited.
        for (int i = _effectHints.Count - 1; i >= 0; i--)
        {
            (Label label, Func<BodyDef?, string?> hint) = _effectHints[i];
            // Labels from an earlier build of the tab can be freed while still in the list. This
            // check prunes them and skips calling a freed object.
            if (!GodotObject.IsInstanceValid(label))
            {
                _effectHints.RemoveAt(i);
                continue;
            }
            ApplyEffectHint(label, hint, _candidate);
        }
    }

    /// <summary>
    /// A null body skips the hint entirely. A null body, or a hint that returns null or empty,
    /// gives empty text and hides the label. Text and visibility are written only when they change.
    /// </summary>
    static void ApplyEffectHint(Label label, Func<BodyDef?, string?> hint, BodyDef? body)
    {
        string text = body is null ? "" : hint(body) ?? "";
        if (label.Text != text) label.Text = text;
        bool visible = text.Length > 0;
        if (label.Visible != visible) label.Visible = visible;
    }

    /// <summary>Keeps the atmosphere summary and the buoyancy status in step with the candidate body.</summary>
    void RefreshAtmosphereSummary()
    {
        if (_atmosphereSummary is null) return;
        // With an atmosphere, this shows the Describe text, plus the pressure description on a new
        // line when it is non-empty. With no candidate or no atmosphere, it shows the prompt to
        // fix highlighted values.
        string text = _candidate?.Atmosphere is { } atmosphere
            ? BodyAtmosphereSummary.Describe(atmosphere, _candidate.Radius, _candidate.SurfaceGravity)
              + (BodyAtmosphereSummary.DescribePressure(atmosphere, _candidate.SurfaceGravity, _candidate.Radius) is { Length: > 0 } pressure
                    ? "\n" + pressure : "")
            : T("Fix the highlighted values to see this atmosphere's buoyancy.");
        if (_atmosphereSummary.Text != text) _atmosphereSummary.Text = text;
        // The compact summary is kept in step on every refresh.
        RefreshCompactAtmosphereSummary();
        double? multiplier = _candidate?.Atmosphere?.BuoyancyMultiplier;
        // 0 gives "Off", and 1000 gives the formatted number followed by "×". A missing multiplier
        // gives "Check values".
        string advancedStatus = multiplier is double value
            ? value == 0 ? T("Off") : BodyNumberText.Format(value) + "×"
            : T("Check values");
        // The last status text is cached so SetStatus runs only when the text changes. The status
        // is grey only for exactly 1 and uses the primary colour otherwise, including for 0 and
        // for missing values.
        if (_buoyancyAdvanced is not null && advancedStatus != _buoyancyAdvancedStatus)
        {
            _buoyancyAdvancedStatus = advancedStatus;
            _buoyancyAdvanced.SetStatus(advancedStatus,
                multiplier == 1 ? AppTheme.TextSecondary : AppTheme.TextPrimary);
        }
    }

    /// <summary>
    /// Builds the orbit tab. A binary member returns after the pair section and gets no
    /// patched-conic orbit fields, while other bodies get the orbit section and then the pair
    /// section.
    /// </summary>
    private void BuildOrbit(VBoxContainer col)
    {
        AddRegistryField(col, "parentId", T("Orbits"));
        // Under a pair, this body is either one of its members or orbits
        // the pair on its own (circumbinary).
        string parent = _model.DisplayValue("parentId");
        // The parent counts as a pair when a comparison body with that id is a barycenter; an
        // unknown id counts as not a pair.
        bool parentIsPair = parent.Length > 0 && IsBarycenterId(parent);
        // binaryMember is read as display text and matches "true" in any letter case.
        bool isMember = string.Equals(_model.DisplayValue("binaryMember"), "true", StringComparison.OrdinalIgnoreCase);
        // The membership toggle appears only under a pair parent, or when the body is already
        // flagged as a member, so a stray flag can still be cleared.
        if (parentIsPair || isMember)
        {
            col.AddChild(UiKit.ToggleRow(T("Member of this binary pair"), isMember,
                on =>
                {
                    // Switching membership on clears the body's own orbit. Switching it off
                    // without an orbit block seeds periapsis and apoapsis of 1e8 each, which is a
                    // circular prograde orbit.
                    _model.SetFromText("binaryMember", on ? "true" : "false", BodyFieldKind.Toggle);
                    if (on)
                        // A member takes its orbit from the pair.
                        _model.SetNode("orbit", null);
                    else if (!_model.BlockPresent("orbit"))
                        // Leaving the pair with no orbit: start from a
                        // circular, prograde orbit that can be edited.
                        _model.SetNode("orbit", new JsonObject
                        {
                            ["periapsis"] = 1e8, ["apoapsis"] = 1e8,
                            ["prograde"] = true
                        });
                    // A stale error for binaryMember is cleared because the toggle has just
                    // written a valid value.
                    _inputErrors.Remove("binaryMember");
                    MarkDirty(true);
                }), false);
            col.AddChild(UiKit.BodyLabel(
                isMember
                    ? F("This body is one half of the pair: its orbit comes from the pair's relative orbit, set on {0}.", BodyDisplayName(parent))
                    : T("A body that orbits the pair without being one of its members is circumbinary and keeps its own orbit below."),
                12, AppTheme.TextSecondary));
        }
        if (isMember)
        {
            col = AddBinaryPairSection(col);
            return;
        }
        col = AddRegistrySection(col, "ORBIT", T("PATCHED-CONIC ORBIT"), "orbit.periapsis", "orbit.apoapsis",
            "orbit.argumentOfPeriapsis", "orbit.meanAnomalyAtEpoch", "orbit.prograde");
        if (_model.BlockPresent("orbit"))
        {
            AddOrbitShapeFields(col, "orbit", T("orbital period"));
            // The zone hint label is created and added before RefreshOrbitZoneHint runs, so the
            // refresh has a label to fill.
            _orbitZoneHint = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
            col.AddChild(_orbitZoneHint);
            RefreshOrbitZoneHint();
            AddRegistryField(col, "orbit.argumentOfPeriapsis");
            AddRegistryField(col, "orbit.meanAnomalyAtEpoch");
            AddRegistryField(col, "orbit.prograde");
        }

        col = AddBinaryPairSection(col);
        col.AddChild(UiKit.BodyLabel(
            T("Bodies use analytic Keplerian orbits with patched-conic sphere-of-influence transitions."),
            12, AppTheme.TextSecondary));
    }

    /// <summary>
    /// Adds the pair section and returns its column for the caller to continue in. The closing
    /// explanation is always added, and its text depends on whether a binary block exists.
    /// </summary>
    VBoxContainer AddBinaryPairSection(VBoxContainer col)
    {
        col = AddRegistrySection(col, "BINARY PAIR", null,
            "binary.periapsis", "binary.apoapsis", "binary.argumentOfPeriapsis",
            "binary.meanAnomalyAtEpoch", "binary.prograde");
        if (_model.BlockPresent("binary"))
        {
            AddOrbitShapeFields(col, "binary", T("time for one turn"));
            AddRegistryField(col, "binary.argumentOfPeriapsis");
            AddRegistryField(col, "binary.meanAnomalyAtEpoch");
            AddRegistryField(col, "binary.prograde");
        }
        col.AddChild(UiKit.BodyLabel(
            _model.BlockPresent("binary")
                ? T("This body is the pair's barycenter: a point with no surface (radius and gravity are ignored) whose pull is both members combined. Pick the two bodies above; Apply re-parents them onto this pair and replaces their own orbits with the pair's. The closest and farthest separation are measured between the two members' centres.")
                : T("Enable to make this body the barycenter of two others, such as Pluto and Charon or a binary star. The two members then orbit their shared centre of mass."),
            12, AppTheme.TextSecondary));
        return col;
    }

    /// <summary>
    /// Scans the comparison bodies and returns IsBarycenter of the first one whose id matches; no
    /// match gives false.
    /// </summary>
    bool IsBarycenterId(string id)
    {
        foreach (BodyDef body in CurrentComparisonBodies())
            if (body.Id == id) return body.IsBarycenter;
        return false;
    }

    /// <summary>A choice of pair member: any body that could legally join this pair.</summary>
    void AddBinaryMemberPicker(Container controls, string path, Action refreshAuthoredState)
    {
        string current = _model.DisplayValue(path);
        Button choose = UiKit.Button(
            current.Length == 0 ? T("Choose a member") : BodyDisplayName(current),
            new Vector2(0, 38));
        // The two pickers get different node names depending on which slot path they edit.
        choose.Name = path == "binary.primaryId" ? "BinaryPrimaryPicker" : "BinarySecondaryPicker";
        choose.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        choose.Pressed += () =>
        {
            var picker = UiModal.Open(_uiLayer ?? (Node)_host, T("PAIR MEMBER"), 480, true);
            string self = CandidateId();
            // The sibling is the id in the other slot, so one body cannot fill both slots.
            string sibling = _model.DisplayValue(path == "binary.primaryId" ? "binary.secondaryId" : "binary.primaryId");
            var bodies = CurrentComparisonBodies();
            // If two bodies share an id, the later one wins in this lookup.
            var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
            foreach (BodyDef body in bodies) byId[body.Id] = body;
            // Bodies up this pair's parent chain are left out: making one
            // of them a member would be circular.
            var chain = new HashSet<string>(StringComparer.Ordinal);
            // Walks parentId upward, adding each id to chain. It stops on an empty id, on an id
            // already seen (which guards against cycles), or on an id with no matching body. For
            // example, with parent "sun" and the sun having no parent, the chain is {"sun"}.
            for (string? up = _model.DisplayValue("parentId");
                 up.Length > 0 && chain.Add(up) && byId.TryGetValue(up, out BodyDef anc);
                 up = anc.ParentId ?? "")
            { }
            picker.Content.AddChild(UiKit.BodyLabel(
                T("Pick either body. When you Apply, it is re-parented onto this pair as a member and its own orbit is replaced by the pair's."),
                12, AppTheme.TextSecondary));
            bool any = false;
            foreach (BodyDef body in bodies.OrderBy(body => body.Name))
            {
                // This skips the body itself, the other slot's body, any barycenter, and any body
                // up the parent chain.
                if (body.Id == self || body.Id == sibling || body.IsBarycenter || chain.Contains(body.Id)) continue;
                // A member of another pair stays with that pair.
                if (body.BinaryMember && body.ParentId != self) continue;
                any = true;
                BodyDef candidate = body;
                picker.Content.AddChild(UiKit.ActionRow(LucideIcons.Globe, candidate.Name, () =>
                {
                    // Picking a body stores its id, clears that path's input error, relabels the
                    // button, refreshes the authored state, marks the model dirty and closes the
                    // picker.
                    _model.SetNode(path, JsonValue.Create(candidate.Id));
                    _inputErrors.Remove(path);
                    choose.Text = candidate.Name;
                    refreshAuthoredState();
                    MarkDirty(false);
                    picker.Close();
                }));
            }
            // When every body was filtered out, a message is shown so the picker is not left
            // empty.
            if (!any)
                picker.Content.AddChild(UiKit.BodyLabel(
                    T("No other body can join this pair yet."), 12, AppTheme.TextSecondary));
        };
        controls.AddChild(choose);
    }
}
