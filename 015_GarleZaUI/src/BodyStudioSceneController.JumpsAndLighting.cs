using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;

namespace GarleZa.UI;


/// <summary>Moving between bodies and systems, and the lighting and painted-look sections of Body Studio.</summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>Everything to open: every body in the scoped system, plus the bodies this mod adds
    /// there. Built on each open because a modder can add or remove bodies at any time, so a
    /// snapshot taken at entry would open the wrong one for a row added afterwards.</summary>
    private List<JumpEntry> JumpEntries(string? systemId)
    {
        ModManifest manifest = _mod.Manifest;
        bool solarSystem = systemId == null;
        // No system id means the Solar System. The scoped system reuses ScopeBaseBodies, and any
        // other system builds its overlay here.
        IReadOnlyList<BodyDef> baseBodies = solarSystem
            ? Catalogs.System
            : systemId == _systemId
                ? ScopeBaseBodies
                : StarSystemEditing.Bodies(
                    StarSystemEditing.BaseOverlay(_installed, EnabledIds(), manifest, systemId),
                    systemId, null);
        JsonArray addedSource = solarSystem
            ? manifest.Bodies
            : StarSystemEditing.GlobalBodies(manifest, systemId!);
        IReadOnlyCollection<string> removedIds = solarSystem
            ? manifest.RemovedBodyIds
            : StarSystemEditing.GlobalRemoved(manifest, systemId!);

        Dictionary<string, BodyDef> baseById = new(StringComparer.Ordinal);
        // A later body with the same id replaces an earlier one.
        foreach (BodyDef body in baseBodies) baseById[body.Id] = body;

        // A body the mod removes stays in the list, marked as removed: removal hides a body,
        // it does not make the body unreachable or touch the original game.
        HashSet<string> moddedIds = new(StringComparer.Ordinal);
        HashSet<string> removed = new(removedIds, StringComparer.Ordinal);

        List<JumpEntry> entries = new(baseBodies.Count + addedSource.Count);
        foreach (JsonNode? node in addedSource)
        {
            if (node is not JsonObject obj) continue;
            string? id = StringAt(obj, "id");
            if (id == null) continue;
            // Recorded before the base check, so an added entry that shares a base id marks that
            // body as edited below.
            moddedIds.Add(id);
            // An edit of an existing body is found in the loop below instead.
            if (baseById.ContainsKey(id))
                continue;
            string? hostId = StringAt(obj, "parentId");
            // A host name only when the parent is a base body. A parent that is another added body
            // gives the plain line, but hostId is still passed as the parent.
            string? host = hostId != null && baseById.TryGetValue(hostId, out BodyDef? parent) ? parent.Name : null;
            // The order is orbit.apoapsis when it is a number, otherwise double.MaxValue.
            entries.Add(new JumpEntry(
                id, StringAt(obj, "name") ?? id, hostId,
                (obj["orbit"] as JsonObject)?["apoapsis"] is JsonValue apoapsis && apoapsis.TryGetValue<double>(out double reach) ? reach : double.MaxValue,
                LucideIcons.Globe,
                host != null ? Loc.F("Added by this mod, orbits {0}", host) : Loc.T("Added by this mod"), false));
        }

        // Barycenters get no row but stay in baseById, so KindLine, ListedParent and ListedOrder
        // can still look through them.
        foreach (BodyDef body in baseBodies)
            if (!body.IsBarycenter)
            {
                string line = BodyTreeOrder.KindLine(body, baseById);
                bool isRemoved = removed.Contains(body.Id);
                // Removed wins over edited when a body is both.
                if (isRemoved)
                    line = Loc.F("{0}. Removed by this mod", line);
                else if (moddedIds.Contains(body.Id))
                    line = Loc.F("{0}. Edited by this mod", line);
                entries.Add(new JumpEntry(
                    body.Id, body.Name, BodyTreeOrder.ListedParent(body, baseById),
                    BodyTreeOrder.ListedOrder(body, baseById), BodyTreeRows.IconFor(body),
                    line, isRemoved));
            }

        return BodyTreeOrder.Ordered(entries, entry => entry.Id, entry => entry.ParentId, entry => entry.Order);
    }

    /// <summary>The other systems to move to: the Solar System, then every system this mod adds.
    /// The shown system is left out.</summary>
    private List<(string? System, string Name, string Line)> JumpOtherSystems(string? shown)
    {
        List<(string?, string, string)> others = new();
        // The Solar System is offered only while another system is shown, since a null shown id is
        // the Solar System itself.
        if (shown != null) others.Add((null, JumpSystemName(null), Loc.T("Planets and moons around the Sun")));
        foreach (JsonNode? node in _mod.Manifest.StarSystems)
        {
            if (node is not JsonObject obj) continue;
            string? id = StringAt(obj, "system");
            // Entries without a system id are skipped, as is the shown system.
            if (id == null || id == shown) continue;
            // A missing or non-array list counts as zero.
            int edits = (obj["bodies"] as JsonArray)?.Count ?? 0;
            int removals = (obj["removedBodyIds"] as JsonArray)?.Count ?? 0;
            // A placement marks a new star whatever the counts. For example, 3 edits and 1 removal
            // read "3 bodies edited, 1 removed".
            string line = obj["placement"] != null ? Loc.T("A new star this mod adds")
                : edits + removals == 0 ? Loc.T("Star edits only")
                : removals > 0
                    ? Loc.F("{0}, {1} removed", Loc.P(edits, "{0} body edited", "{0} bodies edited"), removals)
                    : Loc.P(edits, "{0} body edited", "{0} bodies edited");
            others.Add((id, JumpSystemName(id), line));
        }

        return others;
    }

    /// <summary>Save, then open the body in the scope the click chose. A same-system pick keeps
    /// walking the list in place, so the system context survives; any other move asks for a scene
    /// change, and the draft rides along because it already lives on the installed mod.</summary>
    private void OpenOtherBody(string? systemId, string bodyId, string name)
    {
        LeaveBody(() =>
        {
            // Read inside the callback, after any save or apply, so the chosen entry reflects what
            // was just written.
            ModManifest current = _mod.Manifest;
            IEnumerable<JsonObject> source = systemId == null
                ? current.Bodies.OfType<JsonObject>()
                : StarSystemEditing.GlobalBodies(current, systemId).OfType<JsonObject>();
            // Null for a base body this mod has not edited; the handoff then carries only bodyId.
            JsonObject? chosen = source.FirstOrDefault(candidate => StringAt(candidate, "id") == bodyId);
            // The handoff is set before the scene change, so the new scene can pick it up.
            BodyStudioHandoff.Open(_request.ModId, chosen, null, bodyId, _tab, systemId: systemId);
            _host.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
        });
    }

    /// <summary>Move off the current body: ask first if there is anything unapplied, since APPLY is
    /// what puts the body into the mod.</summary>
    private void LeaveBody(Action leave)
    {
        if (!_dirty && !_draftPending)
        {
            leave();
            return;
        }

        // A blank name falls back to "This body" in the message.
        string typedName = _model.DisplayValue("name").Trim(); string displayName = typedName.Length == 0
            ? Loc.T("This body")
            : typedName;
        // The modal goes on the UI layer when there is one, otherwise on the host.
        Node? ui = _uiLayer;
        UiModal modal = UiModal.Open(ui ?? _host, Loc.T("NOT APPLIED YET"), 480f);
        modal.Content.AddChild(UiKit.BodyLabel(_dirty
            ? Loc.F("{0} has changes that are not in the mod. APPLY adds them to the mod. A draft only keeps them in Body Studio.", displayName)
            : Loc.F("{0} is saved as a draft only, so it is not part of the mod yet. APPLY adds it to the mod.", displayName)));
        if (_dirty)
        {
            modal.AddAction(Loc.T("DISCARD"), () =>
            {
                modal.Close();
                leave();
            }, destructive: true);
            modal.AddAction(Loc.T("SAVE DRAFT"), () =>
            {
                bool saved = SaveDraft();
                modal.Close();
                // A failed draft save still closes the modal but does not leave, so the unsaved
                // changes are not lost.
                if (saved) leave();
            });
        }
        else
            modal.AddAction(Loc.T("KEEP DRAFT"), () =>
            {
                modal.Close();
                leave();
            });
        modal.AddAction(Loc.T("APPLY"), () =>
        {
            modal.Close();
            Apply();
            // Leaves only if Apply cleared both the dirty and the draft flags. Otherwise the modal
            // is closed and the modder stays on this body.
            if (!(_dirty || _draftPending)) leave();
        }, primary: true);
    }

    private bool EditingShiningBody() => EditingSurfaceless() || EditingStar() || EditingLightSource();

    private double ModelNumber(string path, double fallback)
    {
        string text = _model.DisplayValue(path);
        // Unparsable, NaN or infinite text gives the fallback, so a bad value never reaches a
        // slider or a toggle.
        if (!BodyNumberText.TryParse(text, out double value) || double.IsNaN(value) || double.IsInfinity(value))
            return fallback;
        return value;
    }

    private bool ModelBool(string path, bool fallback)
    {
        string text = _model.DisplayValue(path);
        // Empty text gives the fallback. Any other text but "true", in any case, reads as false:
        // "yes" is false.
        return text.Length == 0 ? fallback : string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
    }

    private void BuildLighting(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("LIGHTING"));
        // Shining bodies get only the explanation: no toggles and no reset.
        if (EditingShiningBody())
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("Stars and other bodies that shine make their own light, so they are never darkened. Day and night does not apply here."),
                12, AppTheme.TextSecondary));
            return;
        }

        col.AddChild(UiKit.BodyLabel(
            Loc.T("Day and night: the side facing away from the star goes dark, and the line between day and night moves as the planet orbits. It is only a look: solar panels and heat always follow the real star. Players see it in flight when Day and night lighting is on in Settings; this preview always shows it."),
            12, AppTheme.TextSecondary));

        bool enabled = ModelBool(LightingEnabledPath, BodyLighting.Default.Enabled);
        col.AddChild(FieldToggle(Loc.T("Day and night"), enabled, on =>
        {
            _model.SetNode(LightingEnabledPath, JsonValue.Create(on));
            MarkDirty(true);
        }));
        // With lighting off the detail controls are hidden, but the reset stays so stored values
        // can still be cleared.
        if (!enabled)
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("Off: the whole planet is evenly lit, as in older versions."),
                12, AppTheme.TextSecondary));
            // Resets the whole appearance.lighting object, not just the toggle.
            AddArrayReset(col, "appearance.lighting", Loc.T("RESET DAY AND NIGHT"));
            return;
        }

        bool terminator = ModelBool(TerminatorPath, BodyLighting.Default.Terminator);
        col.AddChild(FieldToggle(Loc.T("Day and night line"), terminator, on =>
        {
            _model.SetNode(TerminatorPath, JsonValue.Create(on));
            MarkDirty(true);
        }));
        col.AddChild(UiKit.BodyLabel(terminator
            ? Loc.T("On: a line divides day from night, for planets and round moons.")
            : Loc.T("Off: no line. The light shades the relief from its direction and the far side only dims, which suits asteroids, comets and small moons. A planet's shadow still darkens it."),
            12, AppTheme.TextSecondary));

        AddDayCycleRows(col);
        AddLookSlider(col, NightBrightnessPath, Loc.T("Night from space"), 0.02, 0d, 1d, Percent, inputScale: PercentScale);
        col.AddChild(UiKit.BodyLabel(Loc.T("How bright the night side looks from orbit. 0% is pitch black."), 12, AppTheme.TextSecondary));
        AddLookSlider(col, GroundNightBrightnessPath, Loc.T("Night near the ground"), 0.30, 0d, 1d, Percent, inputScale: PercentScale);
        col.AddChild(UiKit.BodyLabel(Loc.T("How bright the night stays once you are close to the surface, so a lander can still see where it touches down."), 12, AppTheme.TextSecondary));
        AddLookSlider(col, TerminatorSoftnessPath, Loc.T("Edge softness"), 0.12, 0d, 1d, Percent, inputScale: PercentScale);
        col.AddChild(UiKit.BodyLabel(Loc.T("Width of the twilight band between day and night, as a share of the planet's radius."), 12, AppTheme.TextSecondary));
        // Stored in radians from 0 to 2π and shown in degrees, with a step of one degree. For
        // example, π/2 shows as "90°".
        AddLookSlider(col, PhasePath, Loc.T("Sun angle offset"), 0d, 0d, 2d * Math.PI, radians => $"{radians * 180d / Math.PI:0}°", Math.PI / 180d, inputScale: DegreesPerRadian);
        col.AddChild(UiKit.BodyLabel(Loc.T("Turns the light away from the star by this angle, so a chosen spot can sit in daylight."), 12, AppTheme.TextSecondary));
        col.AddChild(UiKit.OutlinedButton(Loc.T("SEE THE WHOLE PLANET"), FramePreviewWholePlanet, LucideIcons.Expand));
        AddArrayReset(col, "appearance.lighting", Loc.T("RESET DAY AND NIGHT"));
    }

    /// <summary>
    /// Rounded before formatting, so the label shows whole percents.
    /// </summary>
    private static string Percent(double value) => $"{Math.Round(value * PercentScale):0}%";

    /// <summary>The visual day cycle toggle and its length. Turning the cycle on writes a default
    /// length, so the modder does not have to know a value first.</summary>
    private void AddDayCycleRows(VBoxContainer col)
    {
        double lengthSeconds = ModelNumber(DayLengthPath, 0d);
        // A missing length reads as 0 and so as off. A negative length is on and spins backward.
        bool cycling = lengthSeconds != 0;
        col.AddChild(FieldToggle(Loc.T("Visual day cycle"), cycling, on =>
        {
            if (on)
            {
                // Turning on always writes the default, replacing any earlier length.
                _model.SetNode(DayLengthPath, JsonValue.Create(DefaultVisualDaySeconds));
            }
            else if (_model.EffectiveNode(DayLengthPath) != null)
            {
                // Off writes an explicit zero rather than leaving the length behind: the field
                // would then keep showing hours the switch says are not in effect.
                _model.SetNode(DayLengthPath, JsonValue.Create(0d));
            }

            // The hours field goes away or is rebuilt, so a pending hours error must not outlive
            // it.
            _inputErrors.Remove(DayLengthPath);
            MarkDirty(true);
        }));
        if (!cycling)
        {
            col.AddChild(UiKit.BodyLabel(
                Loc.T("Off: the lit side faces the star. Turn it on for a spinning-world look in a mod: the light then circles the planet once per day."),
                12, AppTheme.TextSecondary));
        }
        else
            AddDayLengthRow(col);
    }

    /// <summary>The day length as hours of light circling the planet, plus its direction. The
    /// field holds hours rather than seconds because a person thinks an hour, and the direction
    /// is a switch rather than a sign the reader has to know about.</summary>
    private void AddDayLengthRow(VBoxContainer col)
    {
        // Unparsable text falls back to the default. The sign alone gives the direction.
        double seconds = ModelNumber(DayLengthPath, DefaultVisualDaySeconds);
        bool backward = seconds < 0;

        FieldGridRow row = NewFieldRow(Loc.T("Day length"), false,
            out HBoxContainer field, out _);
        // Hours are shown rounded to 4 decimals.
        LineEdit lineEdit = new() { Name = "DayLengthHours", Text = BodyNumberText.Format(Math.Round(BodyLookEditing.DayLengthHours(seconds), 4)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        LineEdit hours = lineEdit;
        StyleStudioField(hours, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 38f), 13, true);
        hours.TextChanged += NumberAware(hours, BodyFieldKind.Number, text =>
        {
            // On bad input the error is recorded and the stored seconds are left as they were.
            if (!BodyNumberText.TryParse(text, out double value))
            {
                _inputErrors[DayLengthPath] = Loc.T("Day length: must be a number of hours");
                SetStatus(_inputErrors[DayLengthPath], error: true);
                MarkDirty(false);
                return;
            }
            (double daySeconds, string? why) = BodyLookEditing.DayLengthSeconds(value, backward);
            if (why != null)
            {
                _inputErrors[DayLengthPath] = Loc.F("Day length: {0}", why);
                SetStatus(_inputErrors[DayLengthPath], error: true);
                MarkDirty(false);
                return;
            }
            _inputErrors.Remove(DayLengthPath);
            _model.SetNode(DayLengthPath, JsonValue.Create(daySeconds));
            MarkDirty(false);
        });
        field.AddChild(hours);
        HBoxContainer unitSlot = FieldSlot(UnitSlotWidth());
        unitSlot.AddChild(UiKit.MonoLabel("h", 12, AppTheme.TextSecondary));
        EndFieldRow(field, unitSlot, FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        col.AddChild(row);

        col.AddChild(FieldToggle(Loc.T("Spins backward"), backward, on =>
        {
            // Reads the current stored length rather than the seconds captured at build time, so
            // hours typed since then are kept. For example, 86400 becomes -86400 and back.
            double magnitude = Math.Abs(ModelNumber(DayLengthPath, DefaultVisualDaySeconds));
            _model.SetNode(DayLengthPath, JsonValue.Create(on ? -magnitude : magnitude));
            MarkDirty(true);
        }));
        col.AddChild(UiKit.BodyLabel(Loc.T("One day is one full turn of the light around the planet: Earth is 24 hours. Backward spinners like Venus see the sun move the other way. Days longer than 30 days keep their value but sweep at the 30-day pace so the change still shows."), 12, AppTheme.TextSecondary));
    }

    private void AddLookSlider(VBoxContainer col, string path, string label, double fallback, double min, double max, Func<double, string> format, double step = 0.01, double inputScale = PercentScale)
    {
        // The clamp is for display only. An out-of-range stored value stays until the slider is
        // moved.
        double value = Math.Clamp(ModelNumber(path, fallback), min, max);
        col.AddChild(UiKit.RangedSliderRow(label, value, min, max, v =>
        {
            // Rounded to 4 decimals before storing.
            _model.SetNode(path, JsonValue.Create(Math.Round(v, 4)));
            _inputErrors.Remove(path);
            MarkDirty(false);
        }, step, format, inputScale: inputScale));
    }

    /// <summary>Look at the whole planet, so dragging the light shows every face of it.</summary>
    private void FramePreviewWholePlanet()
    {
        // Surfaceless bodies have no whole-planet frame, so the button does nothing for them.
        if (EditingSurfaceless()) return;
        _previewMode = PreviewMode.LowOrbit;
        // Far enough out that the whole sphere is on screen with room to spare.
        _previewZoom = 0.002;
        // Auto zoom is off so the fixed zoom holds, while auto framing stays on.
        _previewZoomAuto = false;
        _previewFrameAuto = true;
        _previewPanOffset = Vec2D.Zero;
        EndPreviewInteraction();
        RebuildWorkspace();
    }

    /// <summary>
    /// The empty string stands for no art. Art is compared as serialized JSON.
    /// </summary>
    private string CurrentArtJson() => _model.EffectiveNode(GeneratedArtPath)?.ToJsonString() ?? "";

    /// <summary>The look that produced the current picture, or null.</summary>
    private string? AppliedLook() => _appliedLook != null && _appliedLookArt == CurrentArtJson()
        ? _appliedLook
        : null;

    /// <summary>The surface style's label, for the picture summary: "cratered" reads as a file
    /// name to some players, so it is shown under the name the game's own menus use.</summary>
    private static string? StyleLabel(string style) => Loc.T(PlanetArtStyles.For(style).Label);

    private void BuildPaintedLook(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("PAINTED LOOK"));
        JsonObject? art = _model.EffectiveNode(GeneratedArtPath) as JsonObject;
        // A picture counts only when HasPlanetPicture holds and the texture is a non-empty string.
        bool hasFile = HasPlanetPicture && (_model.EffectiveNode("appearance.picture.texture") as JsonValue)?.ToString() is { Length: > 0 };
        col.AddChild(UiKit.BodyLabel(art == null
            ? Loc.T("The game can paint this body's picture from a style and a palette, so it looks finished without any art. Pick a look below to start.")
            : hasFile
                ? Loc.T("This body has a picture file, which is shown instead of the painted look. Remove the picture to use the painted one.")
                : Loc.T("The game paints this body's picture from these settings."), 12, AppTheme.TextSecondary));
        int rowGap = Mathf.RoundToInt(AppTheme.S(4f));
        // The lab is offered only for painted art with no picture file, on a body that is neither
        // a star nor under a solid-face limit.
        if (art != null && !hasFile && !EditingStar() && !HasSolidFaceLimit())
        {
            col.AddChild(UiKit.OutlinedButton(Loc.T("DESIGN IN THE 3D PLANET LAB"), OpenPlanetLab, LucideIcons.Globe));
            col.AddChild(UiKit.BodyLabel(Loc.T("Turn the painted planet in 3D, tune every setting on it, and pick the side the flat picture shows. USE THIS LOOK brings the result back here."), 12, AppTheme.TextSecondary));
        }
        if (EditingStar())
        {
            BuildStarSurfacePresets(col);
        }
        else
        {
            BuildPlanetLooks(col, rowGap);
        }

        if (art == null)
        {
            col.AddChild(UiKit.OutlinedButton(Loc.T("PAINT FROM THE BODY'S COLORS"), () =>
            {
                bool star = EditingStar();
                _model.SetNode(GeneratedArtPath, new JsonObject
                {
                    ["style"] = star ? "star" : _model.EffectiveNode("gasEnvelope") != null ? "giant-bands" : "cratered",
                    // A stored seed, so everyone editing a body sees the same surface.
                    ["seed"] = Random.Shared.Next(0, 1_000_000),
                });
                if (star) SeedStarArt();
                MarkDirty(true);
            }, LucideIcons.Brush));
            // Without art there are no art fields to build.
            return;
        }

        BuildPaintedArtFields(col, art, rowGap);
    }

    /// <summary>The row of looks, each applying to the whole form in one step. The look's fields
    /// are written over the existing sections, so a colour the look does not name keeps whatever
    /// is set.</summary>
    private void BuildPlanetLooks(VBoxContainer col, int gap)
    {
        HFlowContainer box = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("h_separation", gap);
        box.AddThemeConstantOverride("v_separation", gap);
        col.AddChild(UiKit.SectionLabel(Loc.T("LOOKS")));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("A look sets the palette, sky colors, clouds, haze, water colors and painted picture together, as the game dresses planets it generates. Terrain, sea level, air, size, gravity and orbit stay as they are."),
            12, AppTheme.TextSecondary));

        string? appliedLook = AppliedLook();
        List<Button> chips = new(PlanetLookPresets.All.Count);
        foreach (PlanetArchetype look in PlanetLookPresets.All)
        {
            PlanetArchetype chosen = look;
            // The callback needs its own chip, which exists only after UiKit.Chip returns, so self
            // is filled in afterwards and checked for null.
            Button? self = null;
            Button chip = UiKit.Chip(Loc.T(PlanetLookPresets.Label(look)), look.ToString() == appliedLook, () =>
            {
                ApplyLook(chosen);
                // Touched only while it is still a live Godot object. Its pressed state then
                // follows whether this look now matches the art.
                if (self != null && GodotObject.IsInstanceValid(self))
                    self.ButtonPressed = chosen.ToString() == AppliedLook();
            }, 14f);
            self = chip;
            chip.SizeFlagsHorizontal = Control.SizeFlags.Fill;
            chips.Add(chip);
            box.AddChild(chip);
        }
        col.AddChild(box);
        // Alignment in the flow layout does not even out shorter labels, so every chip is pinned
        // to the widest one instead: the menu then reads as one row rather than a ragged cloud.
        float chipWidth = 0f;
        // Measured after the chips are in the box, and widened to the largest minimum width.
        foreach (Button chip in chips) chipWidth = Mathf.Max(chipWidth, chip.GetCombinedMinimumSize().X);
        foreach (Button chip in chips) chip.CustomMinimumSize = new Vector2(chipWidth, chip.CustomMinimumSize.Y);
    }
}
