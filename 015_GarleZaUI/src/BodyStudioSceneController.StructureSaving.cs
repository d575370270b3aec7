using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// Thin Godot shell for Body Studio. The scene owns the tablet chrome; this type owns the
/// user flow and wires Godot controls to UI-independent preview/presentation services.
/// </summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>Constructs a validated structure from slider/file-picker values only.</summary>
    private static StructureDef BuildStructureFromEditor(string id, string name, string bodyId, double angle, double tilt, double terrainOffset, double deckHeight, double width, double aspect, bool isSpawnPad, bool showOnMap, bool groundStation, string mapGroup, MapImportance importance, StructureColliderSpec collider, out string error)
    {
        error = "";
        if ((id.Length) == 0) { error = Loc.T("Structure id is required."); return null; }
        if ((bodyId.Length) == 0) { error = Loc.T("The body needs an id before structures can target it."); return null; }
        if (width <= 0) { error = Loc.T("Structure width must be > 0 (upload a picture)."); return null; }
        // A missing or non-positive aspect falls back to a square, so width 20 with aspect 0.5
        // gives height 10, and with aspect 0 gives height 20.
        var height = width * (aspect > 0 ? aspect : 1);

        // The collider stays in normalised unit space (x/width, y/height); only its bounds
        // are scaled to metres for the broad-phase rectangle. No collider supplied leaves
        // both unset.
        StructureColliderSpec normalisedCollider = null;
        StructureRect? broadPhase = null;
        if (collider != null && collider.HasGeometry)
        {
            var polys = new List<StructureColliderPolygon>();
            var minY = double.PositiveInfinity; var maxY = double.NegativeInfinity;
            var minX = double.PositiveInfinity; var maxX = double.NegativeInfinity;
            foreach (var poly in collider.Polygons)
            {
                // Polygons with fewer than three points are dropped and do not widen the bounds.
                if (poly.Points.Count < 3) { continue; }
                polys.Add(new StructureColliderPolygon { Points = new List<Vec2D>(poly.Points) });
                foreach (var p in poly.Points)
                {
                    var px = p.X * width;
                    // Normalised Y runs from -0.5 to 0.5 around the piece centre. With height 10,
                    // Y = -0.5 maps to 0 m and Y = 0.5 to 10 m. X is not shifted, because the
                    // piece rect is already centred on x.
                    var py = (p.Y + 0.5) * height;   // back to deck-local (origin at surface)
                    if (px < minX) { minX = px; }
                    if (px > maxX) { maxX = px; }
                    if (py < minY) { minY = py; }
                    if (py > maxY) { maxY = py; }
                }
            }
            // When every polygon was dropped, the infinite bounds are never used, and both
            // collider and broad phase stay null.
            if (polys.Count > 0)
            {
                normalisedCollider = new StructureColliderSpec { Polygons = polys };
                // For example, unit points spanning x -0.5..0.5 and y -0.5..0.5 on a 20 x 10 piece
                // give a rect at (-10, 0) that is 20 wide and 10 high.
                broadPhase = new StructureRect(minX, minY, maxX - minX, maxY - minY);
            }
        }
        var piece = new StructurePieceSpec
        {
            Id = "main", Texture = "main",
            Rect = new StructureRect(-width * 0.5, 0, width, height),
            ZIndex = 0, Collision = broadPhase, Collider = normalisedCollider,
        };
        return new StructureDef
        {
            Id = id, Name = name.Length > 0 ? name : id,
            BodyId = bodyId, Angle = angle, TerrainOffsetMetres = terrainOffset, TiltRad = tilt,
            DeckHeightMetres = System.Math.Max(0, deckHeight), Width = width, IsSpawnPad = isSpawnPad,
            ShowOnMap = showOnMap, GroundStation = groundStation, MapGroup = mapGroup.Length > 0 ? mapGroup : null,
            MapImportance = importance, Pieces = new[] { piece },
        };
    }

    /// <summary>
    /// Keeps a collider whose points all lie within 1.5 of the unit origin; an empty
    /// collider, or one reaching further out, yields null.
    /// </summary>
    private static StructureColliderSpec NormalisedOrNull(StructureColliderSpec spec)
    {
        if (spec == null || !spec.HasGeometry) { return null; }
        foreach (var p in spec.Polygons)
        {
            foreach (var v in p.Points)
            {
                if (System.Math.Abs(v.X) > 1.5 || System.Math.Abs(v.Y) > 1.5) { return null; }
            }
        }
        return spec;
    }

    /// <summary>Scale a normalised (x/width, y/height) collider up to part-local metres.</summary>
    private static PartColliderSpec StructureToPartCollider(StructureColliderSpec spec, double w, double h)
    {
        // A non-positive size returns null, which also keeps the inverse conversion from dividing
        // by zero. These two scale by width and height only and apply no Y shift.
        if (spec == null || !spec.HasGeometry || w <= 0 || h <= 0) { return null; }
        var polys = new List<PartColliderPolygon>();
        foreach (var poly in spec.Polygons)
        {
            var pts = new List<Vec2D>();
            foreach (var p in poly.Points) { pts.Add(new Vec2D(p.X * w, p.Y * h)); }
            polys.Add(new PartColliderPolygon { Points = pts });
        }
        return new PartColliderSpec { Polygons = polys };
    }
    private static StructureColliderSpec PartToStructureCollider(PartColliderSpec spec, double w, double h)
    {
        if (spec == null || !spec.HasGeometry || w <= 0 || h <= 0) { return null; }
        var polys = new List<StructureColliderPolygon>();
        foreach (var poly in spec.Polygons)
        {
            var pts = new List<Vec2D>();
            foreach (var p in poly.Points) { pts.Add(new Vec2D(p.X / w, p.Y / h)); }
            polys.Add(new StructureColliderPolygon { Points = pts });
        }
        return new StructureColliderSpec { Polygons = polys };
    }

    /// <summary>Pixel size of a PNG; false when the bytes do not decode.</summary>
    private static bool TryPngSize(byte[] bytes, out int width, out int height)
    {
        width = 0; height = 0;
        var probe = new Godot.Image();
        // On a failed decode both sizes stay 0.
        if (probe.LoadPngFromBuffer(bytes) != Godot.Error.Ok) { return false; }
        width = probe.GetWidth();
        height = probe.GetHeight();
        return true;
    }

    /// <summary>The marker texture the landmark placement overlay needs: a filled accent
    /// dot on a transparent square.</summary>
    private static Godot.Texture2D LandmarkPlacementTexture()
    {
        const int Size = 64;
        var img = Godot.Image.CreateEmpty(Size, Size, false, Godot.Image.Format.Rgba8);
        img.Fill(Godot.Colors.Transparent);
        var centre = new Godot.Vector2(Size / 2f, Size / 2f);
        for (var yy = 0; yy < Size; yy++)
        {
            for (var xx = 0; xx < Size; xx++)
            {
                // Pixel centres are tested at +0.5, so a 64 px image gets a dot of radius 15.36
                // px.
                if (new Godot.Vector2(xx + 0.5f, yy + 0.5f).DistanceTo(centre) <= Size / 2f * 0.48f)
                {
                    img.SetPixel(xx, yy, AppTheme.AccentBright);
                }
            }
        }
        return Godot.ImageTexture.CreateFromImage(img);
    }

    private void ConfirmRemoveStructure(int index, StructureDef def)
    {
        // The dialog parents to the host when there is no UI layer.
        UiModal.Confirm(_uiLayer != null ? (Godot.Node)_uiLayer : _host,
            IsMapOnlyLandmark(def) ? Loc.T("REMOVE LANDMARK") : Loc.T("REMOVE STRUCTURE"),
            Loc.F("Remove \"{0}\" from this mod?", def.Name),
            Loc.T("REMOVE"), () => RemoveStructure(index, def), destructive: true);
    }

    /// <summary>
    /// Clone the structure under the next free numbered name. The copy lands a step
    /// around the ring in a free gap, so it does not sit on top of the original or a
    /// sibling, and carries the original's sprite with it.
    /// </summary>
    private void DuplicateStructure(int index, StructureDef def)
    {
        // A stale index or a non-object entry makes duplication a silent no-op.
        if (index < 0 || index >= _mod.Manifest.Structures.Count ||
            _mod.Manifest.Structures[index] is not JsonObject original)
        {
            return;
        }
        var manifest = _mod.Manifest;
        // Edits go to a deep copy, so the live manifest stays as it was until the guarded commit
        // accepts the change.
        var structures = manifest.Structures.DeepClone().AsArray();

        // What is already taken, by whom. Every surviving structure is read off the
        // manifest rather than off the built catalogue so a broken sibling — one that
        // fails to build this session — still secures its name and its gap.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var takenAngles = new List<double>();
        foreach (var node in structures)
        {
            if (node is not JsonObject o) { continue; }
            var name = StringAt(o, "name");
            if (name != null) { taken.Add(name); }
            // Only structures on the same body take up gaps. Entries without a numeric angle are
            // skipped.
            if (StringAt(o, "bodyId") == def.BodyId
                && o["angle"] is JsonValue a && a.TryGetValue(out double otherAngle))
            {
                takenAngles.Add(otherAngle);
            }
        }
        var copyName = NextCopyName(def.Name, taken);

        // The body's radius turns the stride into an angle; the edited radius stands in
        // when the body is not in scope.
        var radius = ScopeBaseBodies.FirstOrDefault(body => body.Id == def.BodyId)?.Radius ?? EditedRadius();
        // The stride is 1.5 × the structure width, with a 40 m floor so a narrow
        // structure still steps clear of its neighbours.
        var spacing = System.Math.Max(def.Width, DuplicateMinimumSpacingMetres) * DuplicateSpacingFactor;
        // Arc length over radius gives the step in radians. For example, a 60 m stride on a 600000
        // m body is 0.0001 rad.
        var step = spacing / radius;
        var angle = def.Angle + step;
        // IEEERemainder gives the signed gap folded into [-pi, pi], so angles on either side of
        // the 0/2pi seam count as close. A slot is free once every sibling is at least half a step
        // away. After 64 extra steps the copy is placed where the search stopped, even if that
        // slot is occupied.
        for (var attempt = 0; attempt < 64 && takenAngles.Any(taken =>
            System.Math.Abs(System.Math.IEEERemainder(taken - angle, System.Math.PI * 2)) < step * 0.5); attempt++)
        {
            angle += step;
        }

        var copy = original.DeepClone().AsObject();
        copy["id"] = MintStructureId(copyName, null);
        copy["name"] = copyName;
        // Wrap into [0, 2pi).
        copy["angle"] = angle - System.Math.Floor(angle / (System.Math.PI * 2)) * (System.Math.PI * 2);

        // The copy never inherits the spawn pad designation.
        copy.Remove("isSpawnPad");

        // The copy is inserted right after its original, so it lists beside it.
        structures.Insert(index + 1, copy);

        var copyId = StringAt(copy, "id");
        // A map-only landmark has no sprite to carry over.
        var sprite = IsMapOnlyLandmark(def) ? null : _store.ReadStructureSprite(_request.ModId, def.Id);
        if (sprite != null)
        {
            // The sprite is written before the guarded commit re-applies the mods. A refused
            // commit deletes it again, leaving the store as it was.
            _store.WriteStructureSprite(_request.ModId, copyId, sprite);
        }
        var updated = manifest.With(structures: structures);
        // Because repair is false, any apply failure of this mod rolls the duplicate back, even
        // one that existed before the change.
        if (!CommitManifestGuarded(manifest, updated, out var reason, repair: false))
        {
            if (sprite != null)
            {
                _store.DeleteStructureSprite(_request.ModId, copyId);
            }
            SetStatus(Loc.F("Not duplicated: {0}", reason), error: true);
            return;
        }
        RefreshModAfterStructureChange();
        SetStatus(Loc.F("Added \"{0}\" beside \"{1}\". Use EDIT / PREVIEW to move it into place.", copyName, def.Name));
    }

    /// <summary>
    /// Numbered names, per level: "Test copy" -> "Test copy 2". An existing number is
    /// stripped first, so duplicating "Test copy 2" gives "Test copy 3" rather than
    /// what mechanically appending to the string would produce.
    /// </summary>
    private static string NextCopyName(string name, HashSet<string> taken)
    {
        var baseName = name;
        var n = 1;
        var space = name.LastIndexOf(' ');
        // NumberStyles.None accepts plain digits only. "Pad -2" keeps its whole name as the base,
        // and a suffix too large for int does too, giving "Pad 99999999999 2". A leading space
        // (space == 0) is not treated as a separator.
        if (space > 0 && int.TryParse(name.Substring(space + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            baseName = name.Substring(0, space);
            n = parsed;
        }
        string candidate;
        do
        {
            // The counter always increments before use. "Test copy" starts at 1 and yields "Test
            // copy 2", while "Test 0" yields "Test 1". Taken names are skipped by counting on.
            candidate = $"{baseName} {++n}";
        } while (taken.Contains(candidate));
        return candidate;
    }

    /// <summary>
    /// The map-importance picker, reusing the body properties' own vocabulary and strings
    /// so a position of interest reads exactly like the same control on a planet.
    /// </summary>
    internal static Godot.Control MapImportanceRow(MapImportance current, Action<MapImportance> changed)
    {
        var row = new Godot.VBoxContainer();
        // The choice index is cast straight to MapImportance, so the label order must follow the
        // enum's order.
        row.AddChild(UiKit.ChoiceRow(Loc.T("Map importance"),
            new[] { Loc.T(MapImportanceLabels[0]), Loc.T(MapImportanceLabels[1]), Loc.T(MapImportanceLabels[2]) },
            (int)current, choice => changed((MapImportance)choice)));
        row.AddChild(UiKit.BodyLabel(
            Loc.T("Major labels show from far away, notable ones as you approach, minor ones only up close."),
            11, AppTheme.TextDim));
        return row;
    }

    private void RemoveStructure(int index, StructureDef def)
    {
        if (index < 0 || index >= _mod.Manifest.Structures.Count)
        {
            return;
        }
        var manifest = _mod.Manifest;
        var structures = manifest.Structures.DeepClone().AsArray();
        structures.RemoveAt(index);
        var updated = manifest.With(structures: structures);
        if (!CommitManifestGuarded(manifest, updated, out var reason, repair: false))
        {
            SetStatus(Loc.F("Not removed: {0}", reason), error: true);
            return;
        }
        // The sprite is deleted only after the removal commits, so a refused removal keeps it.
        if (!IsMapOnlyLandmark(def))
        {
            _store.DeleteStructureSprite(_request.ModId, def.Id);
        }
        RefreshModAfterStructureChange();
        // The wording depends on whether the mod is enabled, that is, whether the removal reached
        // the live catalogue.
        var wasApplied = EnabledIds().Contains(_request.ModId);
        SetStatus(wasApplied
            ? Loc.F("Removed \"{0}\" from the live catalog.", def.Name)
            : Loc.F("Removed \"{0}\" from the mod.", def.Name));
    }

    private bool CommitManifestGuarded(ModManifest previous, ModManifest updated, out string reason, bool repair = false)
    {
        var enabled = EnabledIds();
        // `repair` means the change may fix a mod that already fails to apply. Capture the
        // standing Apply failure first so the change can be accepted when it strictly
        // reduces that failure.
        IReadOnlyList<string> preexistingApplyFailure = null;
        // The standing failure can only be captured before the write. It is gathered only for a
        // repair of an enabled mod; otherwise no baseline exists and any failure rolls back.
        if (repair && enabled.Contains(_request.ModId))
        {
            var currentMods = _store.List();
            var currentReport = ModManager.ApplyAll(currentMods, enabled);
            preexistingApplyFailure = currentReport.ModStatuses.FirstOrDefault(
                status => status.Id == _request.ModId && !status.Applied)?.Errors;
        }
        // The new manifest goes to the store before ApplyAll runs, because the check reads the
        // mods back through _store.List().
        _store.WriteManifest(updated);
        ApplyReport report = null;
        // When this mod is not enabled, nothing is applied, failedApply stays null and every
        // change is accepted.
        if (enabled.Contains(_request.ModId))
        {
            var mods = _store.List();
            report = ModManager.ApplyAll(mods, enabled);
        }
        var failedApply = report?.ModStatuses.FirstOrDefault(status => status.Id == _request.ModId && !status.Applied);
        // A change made with repair still counts as failing here. It is accepted only when this
        // mod's new errors are fewer than the standing ones and each one was already present. The
        // manifest then stays written as the new version.
        var repairingExistingFailure = failedApply != null && preexistingApplyFailure is { Count: > 0 }
            // Accept only a strict subset of the standing failure, compared with entry
            // indices blanked: fewer errors, each of which was already there.
            && failedApply.Errors.Count < preexistingApplyFailure.Count
            && IsSubsetIgnoringIndices(failedApply.Errors, preexistingApplyFailure);
        if (repairingExistingFailure)
        {
            reason = "";
            return true;
        }
        if (failedApply != null)
        {
            // Rolling back means rewriting the previous manifest and then re-applying the enabled
            // mods, so the live catalogue matches the manifest that is kept. Only this mod's
            // status decides the outcome. Failures reported for other mods are ignored.
            _store.WriteManifest(previous);
            if (enabled.Contains(_request.ModId))
            {
                ModManager.ApplyAll(_store.List(), enabled);
            }
            reason = string.Join("; ", failedApply.Errors);
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// True when every error, with its "[n]" indices blanked, matches a distinct baseline
    /// error under the same blanking.
    /// </summary>
    private static bool IsSubsetIgnoringIndices(IReadOnlyList<string> errors, IReadOnlyList<string> baseline)
    {
        var remaining = new List<string>(baseline.Count);
        foreach (var b in baseline)
        {
            remaining.Add(StripIndices(b));
        }
        // Each error consumes its own baseline match, so a repeated error needs an equal number of
        // baseline copies. An empty error list is always a subset.
        foreach (var e in errors)
        {
            var key = StripIndices(e);
            var hit = remaining.IndexOf(key);
            if (hit < 0) { return false; }
            remaining.RemoveAt(hit);
        }
        return true;
    }

    private static string StripIndices(string message) =>
        System.Text.RegularExpressions.Regex.Replace(message, @"\[\d+\]", "[]");

    private void RefreshModAfterStructureChange()
    {
        _installed = _store.List();
        // The store is re-listed so _mod holds the manifest just written, and the preview keeps
        // its current view.
        _mod = _installed.First(m => m.Manifest.Id == _request.ModId);
        RebuildForm();
        RebuildPreview();
    }

    // Every structure the preview catalogue holds except the edited one, so the edited
    // structure is graded against the rest of the world rather than its own previous self.
    private StructureCatalog PlacementNeighbours(string editedId)
    {
        var neighbours = new List<StructureDef>();
        foreach (var def in PreviewStructureCatalog().All)
        {
            if (!string.Equals(def.Id, editedId, StringComparison.Ordinal))
            {
                neighbours.Add(def);
            }
        }
        return new StructureCatalog(neighbours);
    }

    private StructureCatalog PreviewStructureCatalog()
    {
        var byId = new Dictionary<string, StructureDef>(StringComparer.Ordinal);
        // Order matters: the base catalogue comes first, then the mod's removals, then the mod's
        // structures by id. An entry that fails to decode is skipped and leaves any base
        // definition with that id in place.
        foreach (var def in Catalogs.Structures.All) { byId[def.Id] = def; }
        foreach (var removedId in _mod.Manifest.RemovedStructureIds) { byId.Remove(removedId); }
        foreach (var node in _mod.Manifest.Structures)
        {
            if (node is not JsonObject o || !TryStructure(o, out var def))
            {
                continue;
            }
            byId[def.Id] = def;
        }
        return new StructureCatalog(byId.Values);
    }

    private Dictionary<string, BodyDef> DecodedModBodies()
    {
        // The cache is checked by reference, so replacing _mod or _textAssets invalidates it, but
        // changing them in place does not.
        if (_comparisonCacheModBodies != null
            && ReferenceEquals(_comparisonCacheMod, _mod)
            && ReferenceEquals(_comparisonCacheAssets, _textAssets)
            && _comparisonCacheTarget == _request.TargetBodyId)
        {
            return _comparisonCacheModBodies;
        }
        var result = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        var scopeBodies = ScopeBodies(_mod.Manifest);
        for (var i = 0; i < scopeBodies.Count; i++)
        {
            if (scopeBodies[i] is not JsonObject bodyOverride)
            {
                continue;
            }
            var bodyId = StringAt(bodyOverride, "id");
            if (bodyId == _request.TargetBodyId || string.IsNullOrWhiteSpace(bodyId))
            {
                continue; // the live form adjudicates its own draft
            }
            var effective = ResolveScopeBody(bodyId).Effective ?? new JsonObject();
            var merged = BodyDefCodec.MergeBodyOverride(effective, bodyOverride);
            var errors = new CodecErrors();
            BodyDefCodec.ResolveSidecarRefs(
                merged,
                file =>
                {
                    if (!_textAssets.TryGetValue(file, out var bytes))
                    {
                        // A sidecar that is not among the text assets resolves to null, and the
                        // decode then decides what that means.
                        return null;
                    }
                    return System.Text.Encoding.UTF8.GetString(bytes);
                },
                $"bodies[{i}]", errors);
            var decoded = BodyDefCodec.TryFromJson(merged, $"bodies[{i}]", errors);
            // A body with any codec error is left out of the comparison without notice.
            if (decoded != null && !errors.IsNotEmpty)
            {
                result[decoded.Id] = decoded;
            }
        }
        _comparisonCacheMod = _mod;
        _comparisonCacheAssets = _textAssets;
        _comparisonCacheTarget = _request.TargetBodyId;
        _comparisonCacheModBodies = result;
        return _comparisonCacheModBodies;
    }

    private IReadOnlyList<BodyDef> CurrentComparisonBodies(BodyDef editedBody = null)
    {
        var catalogue = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var body in ScopeBaseBodies)
        {
            catalogue[body.Id] = body;
        }
        if (EditsStarSystem)
        {
            // Bodies the mod removes from the star system, with everything that depends on them.
            foreach (var removedId in StarSystemOverlayComposer.RemovalClosure(catalogue.Values.ToList(), ScopeRemoved(_mod.Manifest)))
            {
                catalogue.Remove(removedId);
            }
        }
        var candidateId = editedBody?.Id ?? CandidateId();
        // The candidate is removed here and again after the mod bodies are overlaid, because a mod
        // body decoded under the candidate's id would otherwise bring it back.
        catalogue.Remove(candidateId);
        var removed = _request.OverrideBodyId; // source-scope rename retires the old definition
        if (removed is { Length: > 0 })
        {
            catalogue.Remove(removed);
        }
        foreach (var remainingModBody in DecodedModBodies())
        {
            catalogue[remainingModBody.Key] = remainingModBody.Value;
        }
        // The members of a pending binary pair are re-parented onto the candidate, so the
        // comparison sees them as the pair being edited rather than as separate bodies.
        catalogue.Remove(candidateId);
        foreach (var pendingMemberId in PendingBinaryMemberIds(editedBody))
        {
            // Pair members are re-parented only when they are already in the catalogue. Unknown
            // ids are ignored.
            if (catalogue.TryGetValue(pendingMemberId, out var shipped))
            {
                catalogue[pendingMemberId] = shipped with
                {
                    ParentId = candidateId, BinaryMember = true, Orbit = null,
                };
            }
        }
        // An explicitly decoded candidate is overlaid last by its own id.
        if (editedBody != null)
        {
            // Overlaying the candidate last means no earlier step can replace it.
            catalogue[editedBody.Id] = editedBody;
        }
        return catalogue.Values.ToList();
    }

    private List<string> PendingBinaryMemberIds(BodyDef editedBody = null)
    {
        var ids = new List<string>(2);
        // An explicit decoded candidate names its own pair; otherwise the form's draft does.
        if (editedBody != null)
        {
            if (editedBody.Binary is { } binary)
            {
                if (binary.PrimaryId.Length > 0) { ids.Add(binary.PrimaryId); }
                // A pair naming the same body twice yields one id, and empty ids are skipped.
                if (binary.SecondaryId.Length > 0 && binary.SecondaryId != binary.PrimaryId) { ids.Add(binary.SecondaryId); }
            }
            return ids;
        }
        if (!_model.BlockPresent("binary"))
        {
            return ids;
        }
        var primaryId = _model.DisplayValue("binary.primaryId");
        var secondaryId = _model.DisplayValue("binary.secondaryId");
        if (primaryId.Length > 0) { ids.Add(primaryId); }
        if (secondaryId.Length > 0 && secondaryId != primaryId) { ids.Add(secondaryId); }
        return ids;
    }

    /// <summary>
    /// This ranks by the log of the radius ratio, so bodies half and twice the candidate's size tie
    /// (ln 2). Radii below 1 are clamped to avoid the log of zero. Only base bodies are ranked.
    /// </summary>
    private IReadOnlyList<BodyDef> NearestComparisons(BodyDef candidate, int count) =>
        ScopeBaseBodies
            .OrderBy(body => System.Math.Abs(System.Math.Log(
                System.Math.Max(body.Radius, 1) / System.Math.Max(candidate.Radius, 1))))
            .Take(count)
            .ToList();
}
