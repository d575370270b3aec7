/*
 * Builds the asteroid part of the body studio. It lists rocks that other sources place around a
 * body as cards with edit, remove, restore and forget actions. It gathers natural-object rock
 * parts for the picker, turns an uploaded PNG into a new rock part stored in the mod, and fills
 * the asteroid editor modal. Inherited rows read the mod's own asteroid ids and its removed ids.
 * EDIT opens the editor with the inherited placement as an override. The editor draws its rock
 * choices from RockPartChoices and its body radius and gravity from the body helpers. Picture
 * upload writes the sprite first and deletes it if the manifest commit fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>Rocks other enabled sources put around this body. EDIT writes the same id into
    /// this mod; REMOVE records a removal. Ids the mod defines itself are skipped.</summary>
    private void BuildInheritedAsteroidRows(VBoxContainer col, string bodyId)
    {
        // Ids this mod defines itself are left out both of the inherited cards and of the orphan
        // list.
        HashSet<string> ownIds = ModAsteroidIds();
        IReadOnlyList<string> removed = _mod.Manifest.RemovedAsteroidIds;
        var inherited = new List<AsteroidCatalogComposition.Entry>();
        var hidden = new List<AsteroidCatalogComposition.Entry>();
        // Every inherited id is recorded whatever body it orbits. A removed id therefore counts as
        // an orphan only when no enabled source defines it anywhere.
        var resolvedIds = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var entry in InheritedAsteroids())
        {
            resolvedIds.Add(entry.Def.Id);
            // Only rocks around the shown body appear here, and a rock the mod already redefines
            // under the same id is left out.
            if (!string.Equals(entry.Def.BodyId, bodyId, System.StringComparison.Ordinal) || ownIds.Contains(entry.Def.Id)) continue;
            (removed.Contains(entry.Def.Id) ? hidden : inherited).Add(entry);
        }
        // Removed ids that no enabled source resolves any more.
        var orphaned = removed.Where(id => !resolvedIds.Contains(id) && !ownIds.Contains(id)).ToList();
        // With nothing inherited, hidden or orphaned, no section heading is added at all.
        if (inherited.Count == 0 && hidden.Count == 0 && orphaned.Count == 0) return;

        AddSection(col, Loc.T("INHERITED ASTEROIDS"));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("These come from stock or other enabled mods. EDIT copies one into this mod under the same id, so your version overrides the original; REMOVE hides it from new worlds whenever this mod is enabled."),
            12, AppTheme.TextSecondary));
        foreach (var entry in inherited)
        {
            AsteroidPlacement def = entry.Def;
            PanelContainer card = UiKit.RowCard();
            VBoxContainer lines = new();
            card.AddChild(lines);
            HBoxContainer head = new();
            lines.AddChild(head);
            Label title = UiKit.SansLabel(def.Name, 13, AppTheme.TextPrimary);
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            head.AddChild(title);
            head.AddChild(UiKit.MonoLabel(OrbitSummary(def), 12, AppTheme.TextSecondary));
            lines.AddChild(UiKit.BodyLabel(
                Loc.F("From {0} · part {1}", SourceLabel(entry.SourceModId), PartDisplayName(def.PartId)),
                12, AppTheme.TextSecondary));
            AddAsteroidFindings(lines, CheckAsteroid(def, true));
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            // Passes the inherited placement as the override with no editing id, so the editor
            // opens in override mode and keeps the same id.
            row.AddChild(UiKit.OutlinedButton(Loc.T("EDIT"), () => ShowAsteroidEditor(null, null, def), LucideIcons.Pencil));
            // Removal goes through a confirmation modal. It falls back to the host node when no UI
            // layer is set.
            row.AddChild(UiKit.OutlinedButton("REMOVE", () => UiModal.Confirm(
                _uiLayer ?? (Node)_host, Loc.T("REMOVE ASTEROID"),
                Loc.F("Hide \"{0}\" (from {1}) from new worlds whenever this mod is enabled? You can restore it here later.", def.Name, SourceLabel(entry.SourceModId)),
                Loc.T("REMOVE"), () => SetInheritedAsteroidRemoved(def.Id, def.Name, true), true),
                LucideIcons.Trash, false, true));
            lines.AddChild(row);
            col.AddChild(card);
        }
        // A hidden rock only offers RESTORE, which clears its removal entry.
        foreach (var entry in hidden)
        {
            AsteroidPlacement def = entry.Def;
            PanelContainer card = UiKit.RowCard();
            VBoxContainer lines = new();
            card.AddChild(lines);
            lines.AddChild(UiKit.SansLabel(def.Name, 13, AppTheme.TextSecondary));
            lines.AddChild(UiKit.BodyLabel(Loc.F("Hidden by this mod · from {0}", SourceLabel(entry.SourceModId)),
                12, AppTheme.TextSecondary));
            lines.AddChild(UiKit.OutlinedButton(Loc.T("RESTORE"), () => SetInheritedAsteroidRemoved(def.Id, def.Name, false), LucideIcons.Undo));
            col.AddChild(card);
        }
        // Orphans have no placement left, so the raw id stands in for the name on the card and in
        // the call.
        foreach (string orphan in orphaned)
        {
            PanelContainer card = UiKit.RowCard();
            VBoxContainer lines = new();
            card.AddChild(lines);
            lines.AddChild(UiKit.SansLabel(orphan, 13, AppTheme.TextSecondary));
            lines.AddChild(UiKit.BodyLabel(Loc.T("Hidden by this mod, but no enabled source defines it any more."),
                12, AppTheme.TextSecondary));
            lines.AddChild(UiKit.OutlinedButton(Loc.T("FORGET"), () => SetInheritedAsteroidRemoved(orphan, orphan, false), LucideIcons.Undo));
            col.AddChild(card);
        }
    }

    /// <summary>
    /// An unknown part shows its id with a suffix, so "x" becomes "x (missing)".
    /// </summary>
    private string PartDisplayName(string partId) =>
        PartCatalog.TryById(partId)?.Name ?? partId + " (missing)";

    /// <summary>Natural-object parts from the catalogs and the mod's own manifest, sorted by name,
    /// with the current part put first when it is not among them.</summary>
    private List<PartDef> RockPartChoices(string currentPartId)
    {
        var choices = new List<PartDef>();
        // Deduplication is by exact id. Catalog parts are added first, so a manifest part with the
        // same id is dropped.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var part in Catalogs.Parts)
        {
            if (part.NaturalObject && seen.Add(part.Id)) choices.Add(part);
        }
        foreach (var node in _mod.Manifest.Parts)
        {
            // Non-object entries are skipped. Decode errors go to a local collector that is then
            // discarded, and the property pattern also rejects a null result.
            if (node is not JsonObject obj) continue;
            var errors = new CodecErrors();
            PartDef fromMod = PartDefCodec.TryFromJson(obj, "parts[]", errors);
            if (fromMod is { NaturalObject: true } && seen.Add(fromMod.Id)) choices.Add(fromMod);
        }
        // Ordinal comparison, so names starting with capitals sort before lowercase ones.
        choices.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.Ordinal));
        // The current part is put first only if it is not already a choice. If the catalog lookup
        // fails, it is left out.
        if (currentPartId != null && seen.Add(currentPartId))
        {
            PartDef current = PartCatalog.TryById(currentPartId);
            if (current != null) choices.Insert(0, current);
        }
        return choices;
    }

    /// <summary>Save an uploaded picture as a rock part of the mod: its own id, dimensions scaled
    /// from the given longest side, and a collider traced from the picture's alpha.
    /// Null with <paramref name="error"/> on failure.</summary>
    private PartDef CreateRockPartFromPicture(string fileStem, byte[] png, double sizeMetres,
        double massKg, out string error)
    {
        error = "";
        var probe = new Godot.Image();
        // Pictures narrower or shorter than 2 pixels are rejected with the same message as
        // unreadable data.
        if (probe.LoadPngFromBuffer(png) != Godot.Error.Ok || probe.GetWidth() < 2 || probe.GetHeight() < 2)
        {
            error = Loc.T("That picture could not be read as a PNG.");
            return null;
        }
        // Reads the manifest again instead of using the cached one. A null result means the mod no
        // longer exists.
        ModManifest manifest = LatestManifest();
        if (manifest == null) { error = Loc.T("The mod was removed while the editor was open."); return null; }
        // Taken ids are compared ignoring case and cover catalog parts plus the ids in the mod's
        // part entries, so the new id clashes with neither.
        var taken = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var part in Catalogs.Parts) taken.Add(part.Id);
        foreach (var node in manifest.Parts)
        {
            if (node is JsonObject obj && StringAt(obj, "id") is { Length: > 0 } id) taken.Add(id);
        }
        // The id comes from the mod's owner namespace and the file stem plus " rock", with "rock"
        // passed for ComposeUniqueId to use, and is checked against the taken set.
        string partId = ModIdentity.ComposeUniqueId(
            ModIdentity.OwnerNamespace(_request.ModId), fileStem + " rock", "rock", taken.Contains);
        // The longest side gets the requested size and the other side keeps the aspect ratio. For
        // example, a 400×200 picture at 10 m gives a width of 10 m and a height of 5 m.
        int longSide = System.Math.Max(probe.GetWidth(), probe.GetHeight());
        double width = sizeMetres * probe.GetWidth() / longSide;
        double height = sizeMetres * probe.GetHeight() / longSide;
        // Fixed physical values for every uploaded rock. Buildable false with NaturalObject true
        // makes it show up in RockPartChoices.
        var part_ = new PartDef
        {
            Id = partId,
            Name = fileStem.Length > 0 ? fileStem : "Rock",
            Width = width,
            Height = height,
            DryMass = massKg,
            RelativeDensity = 2.0,
            DragCoefficient = 0.9,
            SpecificHeat = 850,
            HeatRetention = 0.9,
            MaxTemperatureK = 1900,
            ImpactToleranceMps = 8.0,
            Buildable = false,
            NaturalObject = true,
            Collider = RockColliderFromAlpha(probe, width, height),
        };
        // The part list is deep-cloned so the loaded manifest is not changed before the commit
        // succeeds.
        var newParts = manifest.Parts.DeepClone().AsArray();
        AotJson.Add(newParts, PartDefCodec.ToJson(part_));
        // The sprite is written before the commit. The failure branch deletes it again so no
        // sprite is left without a part.
        _store.WritePartSprite(_request.ModId, partId, png);
        if (!CommitManifestGuarded(manifest, manifest.With(parts: newParts), out string saveError))
        {
            _store.DeletePartSprite(_request.ModId, partId);
            error = saveError;
            return null;
        }
        // The manifest is read again after a successful commit, and its result is not used here.
        LatestManifest();
        return part_;
    }

    /// <summary>
    /// A pixel counts as solid when its alpha is at least 0.5. The traced outline is scaled to the
    /// part's size in metres.
    /// </summary>
    private static PartColliderSpec RockColliderFromAlpha(Godot.Image image, double widthMetres, double heightMetres) =>
        RockSilhouette.Trace(image.GetWidth(), image.GetHeight(),
            (x, y) => image.GetPixel(x, y).A >= 0.5f,
            widthMetres, heightMetres);

    /// <summary>
    /// Decodes only to collect errors and returns the first one, or a generic message when decoding
    /// reports none.
    /// </summary>
    private static string DecodeProblem(JsonNode node)
    {
        if (node is not JsonObject obj) return Loc.T("not an object");
        var errors = new CodecErrors();
        AsteroidPlacementCodec.TryFromJson(obj, "asteroids[]", errors);
        return errors.ToList().FirstOrDefault() ?? Loc.T("unknown problem");
    }

    /// <summary>
    /// Each call makes a fresh editor state. With an editing id it edits the mod's own entry; with
    /// only an inherited placement it overrides that rock.
    /// </summary>
    private void ShowAsteroidEditor(AsteroidPlacement existing, string editingId = null, AsteroidPlacement inheritedOverride = null)
        => new AsteroidEditorState { controller = this, editingId = editingId }.Show(existing, inheritedOverride);

    private sealed partial class AsteroidEditorState
    {
    internal void Show(AsteroidPlacement existing, AsteroidPlacement inheritedOverride)
    {
        // Override mode applies only when an inherited placement is given and the mod's own entry
        // is not being edited.
        bool overridingInherited = inheritedOverride != null && editingId == null;
        // The body comes from the existing placement, then from the inherited one, then from the
        // controller's current candidate.
        targetBodyId = existing?.BodyId
            ?? inheritedOverride?.BodyId
            ?? controller.CandidateId();
        // A brand-new rock starts with an empty id and name, a default part and fixed orbit and
        // spin values.
        def = existing ?? inheritedOverride ?? new AsteroidPlacement
        {
            Id = "",
            Name = "",
            PartId = "asteroid_leo_1",
            BodyId = targetBodyId,
            Orbit = new AsteroidOrbit(1.0e6, 5.0e7, 0, System.Math.PI, true),
            SpinRadPerSec = 0.015,
        };
        // The id is pinned from the placement, so an override keeps the inherited id and a new
        // rock starts empty.
        pinnedId = def.Id;
        // The opening JSON is captured only when editing the mod's own entry.
        openedJson = editingId != null ? controller.OwnEntryJson(editingId) : null;
        modal = UiModal.Open(controller._uiLayer ?? (Node)controller._host,
            editingId != null ? Loc.T("EDIT ASTEROID") : overridingInherited ? Loc.T("OVERRIDE ASTEROID") : Loc.T("NEW ASTEROID"), 560);
        VBoxContainer col = modal.Content;
        // Around a barycenter, the help text and the field labels speak of distances from the
        // pair's centre instead of altitudes.
        aroundPair = controller.AsteroidBodyIsBarycenter(targetBodyId);
        col.AddChild(UiKit.BodyLabel(aroundPair
                ? Loc.F("Around the {0} pair. Distances are from the pair's barycenter at full scale; compact worlds shrink them with the rest of the system. Keep the rock well outside both members (roughly twice their separation or more) or the pair throws it out. Saving writes straight to the mod.",
                    controller.BodyDisplayName(targetBodyId))
                : Loc.F("Around {0}. Altitudes are above the body's bare radius at full scale; compact worlds shrink them with the rest of the system. Saving writes straight to the mod.",
                    controller.BodyDisplayName(targetBodyId)),
            12, AppTheme.TextSecondary));
        col.AddChild(EditorFieldRow(Loc.T("Name"), def.Name, out name));
        AddSection(col, Loc.T("ROCK"));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("Use a rock the game already has, or upload a picture: it becomes a rock part in this mod with a collider traced from the picture's outline. Fine-tune it later in the mods PARTS editor."),
            12, AppTheme.TextSecondary));
        // Choices are built with the current part, so it stays pickable even when it is not among
        // the natural-object parts.
        choices = controller.RockPartChoices(def.PartId);
        selectedPartId = def.PartId;
        partFlow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        partFlow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        partFlow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        col.AddChild(partFlow);
        rockError = UiKit.BodyLabel("", 12, AppTheme.DangerBright);
        // The pick callback stays null while the part buttons are first drawn and is set only
        // after the size and weight fields exist.
        onRockPicked = null;
        ShowPartChoices();
        // Empty per-asteroid size and weight fall back to the values of the selected part.
        col.AddChild(EditorFieldRow(Loc.T("Size (m, longest side)"), Number(def.SizeMetres ?? RockSizeMetres(SelectedPart())), out rockSize));
        col.AddChild(EditorFieldRow(Loc.T("Weight (kg)"), Number(def.MassKg ?? RockMassKg(SelectedPart())), out rockMass));
        col.AddChild(UiKit.BodyLabel(
            Loc.T("Size and weight belong to this asteroid only, so rocks sharing a picture can each be different. An uploaded picture's rock also starts at these values."),
            12, AppTheme.TextSecondary));
        // Explicit values on the placement count as already edited.
        sizeEdited = def.SizeMetres.HasValue;
        massEdited = def.MassKg.HasValue;
        showingDefaults = false;
        onRockPicked = ShowRockDefaults;
        rockSize.TextChanged += OnRockSizeChanged;
        rockMass.TextChanged += OnRockMassChanged;
        col.AddChild(UiKit.OutlinedButton(Loc.T("UPLOAD PICTURE"), PickRockPicture, LucideIcons.Plus));
        col.AddChild(rockError);

        AddSection(col, Loc.T("ORBIT"));
        settings = FrontendHost.Current?.Settings ?? controller._fallbackSettings;
        // Metres become kilometres, and gravity in m³/s² becomes km³/s². Either value is null when
        // the body is unknown.
        bodyRadiusKm = controller.AsteroidBodyRadiusMetres(targetBodyId) / 1e3;
        bodyMuKm = controller.AsteroidBodyMu(targetBodyId) / 1e9;
        periapsisRow = EditorFieldRow(aroundPair ? Loc.T("Periapsis distance from barycenter (km)") : Loc.T("Periapsis altitude (km)"),
            Number(def.Orbit.PeriapsisAltitudeMetres / 1e3), out periapsis);
        apoapsisRow = EditorFieldRow(aroundPair ? Loc.T("Apoapsis distance from barycenter (km)") : Loc.T("Apoapsis altitude (km)"),
            Number(def.Orbit.ApoapsisAltitudeMetres / 1e3), out apoapsis);
        axisRow = EditorFieldRow(aroundPair ? Loc.T("Semi-major axis (km from barycenter)") : Loc.T("Semi-major axis (km from body center)"), "", out semiMajorAxis);
        periodRow = EditorFieldRow(Loc.T("Orbital period (h)"), "", out period);
        eccentricityRow = EditorFieldRow(Loc.T("Eccentricity (0 to below 1)"), "", out eccentricity);
        shapeReadout = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        shape = OrbitShapeInput.Apsides;
        // The seeded texts for the derived fields start empty.
        seededAxis = seededPeriod = seededEccentricity = "";
        // The shape chooser appears only for a known body radius. Period and eccentricity input
        // falls back to apsides when no gravity value exists.
        if (bodyRadiusKm != null)
        {
            var initial = OrbitShape.FromSetting(settings.BodyStudioOrbitShape);
            if (initial == OrbitShapeInput.PeriodEccentricity && bodyMuKm == null)
                initial = OrbitShapeInput.Apsides;
            col.AddChild(UiKit.ChoiceRow(Loc.T("Shape as"), OrbitShape.InputChoiceLabels,
                OrbitShape.ChoiceOf(initial), OnShapeChosen, null));
            shape = initial;
        }
        col.AddChild(periapsisRow);
        col.AddChild(apoapsisRow);
        col.AddChild(axisRow);
        col.AddChild(periodRow);
        col.AddChild(eccentricityRow);
        col.AddChild(shapeReadout);
        periapsis.TextChanged += OnPeriapsisChanged;
        apoapsis.TextChanged += OnApoapsisChanged;
        semiMajorAxis.TextChanged += OnAxisChanged;
        period.TextChanged += OnPeriodChanged;
        eccentricity.TextChanged += OnEccentricityChanged;
        // The shape is applied only after all five change handlers are attached.
        SwitchShape(shape);
        // Angles are stored in radians and shown in degrees.
        col.AddChild(EditorFieldRow(Loc.T("Periapsis direction (°)"), Number(RadToDeg(def.Orbit.ArgumentOfPeriapsisRad)), out argument));
        col.AddChild(EditorFieldRow(Loc.T("Start at (° from periapsis, 180 = apoapsis)"), Number(RadToDeg(def.Orbit.TrueAnomalyAtSpawnRad)), out anomaly));
        prograde = def.Orbit.Prograde;
        col.AddChild(UiKit.ToggleRow(Loc.T("Prograde orbit"), prograde, OnProgradeToggled));

        AddSection(col, Loc.T("SPIN AND MARKER"));
        col.AddChild(EditorFieldRow(Loc.T("Spin (°/s)"), Number(RadToDeg(def.SpinRadPerSec)), out spin));
        col.AddChild(EditorFieldRow(Loc.T("Heading at start (°)"), Number(RadToDeg(def.InitialAngleRad)), out heading));
        // A stored colour is shown as hex; with none, the field starts empty.
        storedMapColor = def.MapColorArgb is { } color ? BodyHexColor.Format(color) : "";
        col.AddChild(EditorFieldRow(Loc.T("Map color (optional)"), BodyFieldText.Color(storedMapColor, withAlpha: false), out mapColor));
        // Every numeric field gets the shared number-field behaviour; the name and map colour
        // fields are not included.
        foreach (LineEdit field in new[] { rockSize, rockMass, periapsis, apoapsis, semiMajorAxis, period, eccentricity, argument, anomaly, spin, heading })
            NumberFieldMath.Attach(field);
        // The swatch callback does nothing, since the colour is read from the text field.
        controller.AddColorSwatch(col, mapColor, Loc.T("Map color"), _ => { });
        findings = new VBoxContainer();
        col.AddChild(findings);
        error = UiKit.BodyLabel("", 12, AppTheme.DangerBright);
        col.AddChild(error);
        // CHECK and SAVE both receive the editing id, so they tell edits of own entries from new
        // rocks and overrides.
        modal.AddAction(Loc.T("CHECK"), () => ShowAsteroidCheck(editingId));
        modal.AddAction(Loc.T("SAVE"), () => SaveAsteroid(editingId));
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
    }
    }

    private double? AsteroidBodyRadiusMetres(string bodyId)
    {
        BodyDef body = AsteroidBodyDef(bodyId);
        // Null for an unknown body, zero for a barycenter, and the body's radius otherwise.
        return body == null ? null : body.IsBarycenter ? 0 : body.Radius;
    }

    /// <summary>
    /// An unknown body counts as not a barycenter.
    /// </summary>
    private bool AsteroidBodyIsBarycenter(string bodyId) => AsteroidBodyDef(bodyId)?.IsBarycenter ?? false;
}
