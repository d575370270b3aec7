/*
 * Builds the part and body editor forms of the mods screen: labelled input rows, the live part
 * preview's textures and definition, id clash checks against the draft manifest, part saving and
 * the stock-world picker. The preview is drawn by the game's own renderers: sprite, layered and
 * deploy art are registered in the shared caches, PreviewDefFromState builds a PartDef carrying
 * PreviewSpriteId, and CleanupPartEditorPreviewArt removes those entries again.
 * _previewDeployArtTouched records whether the deploy or layered caches were written, so cleanup
 * only clears them when needed. Draft images decoded for the preview are kept in
 * _previewImageTextures under "draftId/file", and the moving-parts image saver evicts its entry
 * when a file is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    /// <summary>
    /// Appends two spaces and a down-pointing triangle when open, or a right-pointing one when
    /// closed, to the localized heading.
    /// </summary>
    private static string AdvancedTitle(bool open) => Loc.T("ADVANCED") + "  " + (open ? "▾" : "▸");

    /// <summary>A field row plus optional inline error and helper text beneath it.</summary>
    private static Control FieldBox(Control row, string hint, Label? error = null)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 1);
        box.AddChild(row);
        // Wide layout indents its hint/error lines to the inputs; stacked ones
        // already carry the label above them, so they start at the panel edge.
        int indent = UseCompactEditorLayout ? 0 : Mathf.RoundToInt(AppTheme.S(150) + 8);
        // The error line goes above the hint, and each one gets its own margin wrapper so both
        // share the same indent.
        if (error is not null)
        {
            var wrap = new MarginContainer();
            wrap.AddThemeConstantOverride("margin_left", indent);
            wrap.AddChild(error);
            box.AddChild(wrap);
        }
        if (!string.IsNullOrEmpty(hint))
        {
            var hintLabel = UiKit.SansLabel(hint, 10, AppTheme.TextSecondary);
            hintLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            var wrap = new MarginContainer();
            wrap.AddThemeConstantOverride("margin_left", indent);
            wrap.AddChild(hintLabel);
            box.AddChild(wrap);
        }
        return box;
    }

    /// <summary>
    /// The input is handed back through out so the caller can read or hook its text; the returned
    /// row is only the layout.
    /// </summary>
    private Control PartFieldLine(string label, string value, out LineEdit input)
    {
        var line = EditorFieldRow();
        var caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        // Stacked rows fit their text; the 150px side column is only used in the wide layout.
        if (!UseCompactEditorLayout) caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.AddChild(caption);
        input = new LineEdit { Text = value, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        line.AddChild(input);
        return line;
    }

    /// <summary>
    /// Both inputs split the row's free width equally, and their placeholders show which end of the
    /// span each one holds.
    /// </summary>
    private Control SpanFieldLine(string label, string from, string to, out LineEdit fromInput, out LineEdit toInput)
    {
        var line = EditorFieldRow();
        var caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        if (!UseCompactEditorLayout) caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.AddChild(caption);
        var fields = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        fields.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        fromInput = new LineEdit { Text = from, PlaceholderText = Loc.T("start"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        toInput = new LineEdit { Text = to, PlaceholderText = Loc.T("end"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        fields.AddChild(fromInput);
        fields.AddChild(toInput);
        line.AddChild(fields);
        return line;
    }

    /// <summary>
    /// Items are the raw enum names in Enum.GetValues order, and EnumSelected relies on that same
    /// order to map an index back to a value.
    /// </summary>
    private Control EnumLine<T>(string label, T selected, out OptionButton option) where T : struct, Enum
    {
        var line = EditorFieldRow();
        var caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        if (!UseCompactEditorLayout) caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        line.AddChild(caption);
        option = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var values = Enum.GetValues<T>();
        int index = 0;
        for (int i = 0; i < values.Length; i++)
        {
            option.AddItem(values[i].ToString());
            // If several entries equal selected, the last one wins; if none do, index stays 0 and
            // the first value is shown.
            if (values[i].Equals(selected)) index = i;
        }
        option.Select(index);
        line.AddChild(option);
        return line;
    }

    private Control ChoiceLine(string label, string[] options, int selected, out OptionButton option)
    {
        var line = EditorFieldRow();
        var caption = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        if (!UseCompactEditorLayout) caption.CustomMinimumSize = new Vector2(AppTheme.S(150), 0);
        line.AddChild(caption);
        option = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FitToLongestItem = false, ClipText = true };
        foreach (string item in options) option.AddItem(item);
        // options must not be empty: with none, Math.Clamp gets a maximum below its minimum and
        // throws. Out-of-range picks are pulled to the first or last item.
        option.Select(Math.Clamp(selected, 0, options.Length - 1));
        line.AddChild(option);
        return line;
    }

    /// <summary>The named scale laws a part's scaling rules offer, in the order the pickers list them.</summary>
    private static readonly (string Label, PartScaleLaw Law)[] ScaleLawChoices =
    {
        ("Area (width × height)", PartScaleLaw.Area),
        ("Width", PartScaleLaw.Width),
        ("Height", PartScaleLaw.Height),
        ("Volume (width² × height)", PartScaleLaw.Volume),
        ("Solid (width^1.5 × height^1.5)", PartScaleLaw.Solid),
        ("Fixed (no change)", PartScaleLaw.Fixed),
    };

    /// <summary>
    /// A law not among the named choices gets an extra "Custom" entry showing its powers; a law
    /// with WidthPower 0.5 and HeightPower 2 shows "Custom (width^0.5 × height^2)".
    /// </summary>
    private Control ScaleLawLine(string label, PartScaleLaw current, Action<PartScaleLaw> write)
    {
        var choices = new List<string>(ScaleLawChoices.Length + 1);
        int selected = -1;
        for (int i = 0; i < ScaleLawChoices.Length; i++)
        {
            choices.Add(Loc.T(ScaleLawChoices[i].Label));
            if (ScaleLawChoices[i].Law == current) selected = i;
        }
        if (selected < 0)
        {
            choices.Add(Loc.F("Custom (width^{0:0.##} × height^{1:0.##})", current.WidthPower, current.HeightPower));
            selected = choices.Count - 1;
        }
        Control line = ChoiceLine(label, choices.ToArray(), selected, out OptionButton option);
        option.ItemSelected += index =>
        {
            // Picking the Custom entry, whose index equals ScaleLawChoices.Length, writes the
            // original law back unchanged, so a custom law survives until a named one is chosen.
            if (index >= 0 && index < ScaleLawChoices.Length) write(ScaleLawChoices[index].Law);
            else write(current);
        };
        return line;
    }

    /// <summary>
    /// Maps the picker's index back to a value by position; an index of -1 (nothing selected) or
    /// one past the end yields the enum's first value.
    /// </summary>
    private static T EnumSelected<T>(OptionButton option) where T : struct, Enum
    {
        T[] values = Enum.GetValues<T>();
        int index = option.Selected;
        return index >= 0 && index < values.Length ? values[index] : values[0];
    }

    /// <summary>
    /// The sprite entry is always dropped; the deploy and layered entries only when
    /// RefreshPreviewDeployArt registered something since the last cleanup.
    /// </summary>
    private void CleanupPartEditorPreviewArt()
    {
        PartSpriteCache.Remove(PreviewSpriteId);
        if (!_previewDeployArtTouched) return;
        _previewDeployArtTouched = false;
        // Purge only our synthetic id.
        DeployableArtCache.Remove(PreviewSpriteId);
        LayeredEngineArtCache.Remove(PreviewSpriteId);
    }

    private Texture2D? ResolvePreviewPieceTexture(string draftId, string? texRef)
    {
        if (string.IsNullOrWhiteSpace(texRef)) return null;
        if (texRef.StartsWith("res://", StringComparison.Ordinal))
        {
            if (!ResourceLoader.Exists(texRef)) return null;
            return ResourceLoader.Load<Texture2D>(texRef, null, ResourceLoader.CacheMode.Reuse);
        }
        string file = texRef.StartsWith("images/", StringComparison.Ordinal)
            ? texRef["images/".Length..]
            : texRef;
        string cacheKey = draftId + "/" + file;
        // Only successful decodes are cached, so a missing, oversized or corrupt file is retried
        // on every call.
        if (_previewImageTextures.TryGetValue(cacheKey, out Texture2D? existing)) return existing;
        byte[]? bytes = _drafts.ReadImage(draftId, file);
        if (bytes is null) return null;
        // The byte limit is checked before decoding and the pixel limits after, so oversized files
        // never reach Image.
        if (!ModAssetPathPolicy.PngBytesWithinLimits(bytes)) return null;
        var img = new Image();
        if (img.LoadPngFromBuffer(bytes) != Error.Ok) return null;
        if (!ModAssetPathPolicy.ImageDimensionsAllowed(img.GetWidth(), img.GetHeight())) return null;
        var tex = ImageTexture.CreateFromImage(img);
        _previewImageTextures[cacheKey] = tex;
        return tex;
    }

    /// <summary>Textures for the preview part's deploy pieces, keyed by piece id;
    /// pieces whose texture doesn't resolve are left out.</summary>
    private Dictionary<string, Texture2D>? PieceTexturesFor(string draftId, PartDef def)
    {
        // Returns null when the part has no deploy spec, but an empty map when it has one and no
        // piece texture resolves.
        DeployableSpec? d = def.Deploy;
        if (d is null) return null;
        var map = new Dictionary<string, Texture2D>();
        foreach (DeployablePieceSpec piece in DeployableGeometry.EffectivePieces(d))
        {
            Texture2D? texture = ResolvePreviewPieceTexture(draftId, piece.Texture);
            if (texture is not null) map[piece.Id] = texture;
        }
        return map;
    }

    /// <summary>Register (or clear) the preview's deploy art so the SAME renderer
    /// the game uses draws the part mid-state — one rendering path for both.</summary>
    private void RefreshPreviewDeployArt(string draftId, PartDef def)
    {
        // Both caches are emptied first, so art the draft no longer has is not drawn from a
        // previous refresh.
        DeployableArtCache.Remove(PreviewSpriteId);
        LayeredEngineArtCache.Remove(PreviewSpriteId);
        LayeredPartArt? layered = LayeredPreviewArt(draftId, def);
        if (layered is not null)
        {
            LayeredEngineArtCache.Register(PreviewSpriteId, layered);
            _previewDeployArtTouched = true;
        }
        DeployableSpec? d = def.Deploy;
        // Layered art is registered even when the part has no deploy spec.
        if (d is null) return;
        foreach (DeployablePieceSpec piece in DeployableGeometry.EffectivePieces(d))
        {
            Texture2D? tex = ResolvePreviewPieceTexture(draftId, piece.Texture);
            if (tex is null) continue;
            // Entries are keyed by def.Id; for a def built by PreviewDefFromState that is
            // PreviewSpriteId, the id cleanup removes.
            DeployableArtCache.Register(def.Id, piece.Id, tex);
            _previewDeployArtTouched = true;
        }
    }

    private LayeredPartArt? LayeredPreviewArt(string draftId, PartDef def)
    {
        LayeredArtRef? art = def.LayeredArt;
        // Both the main and rotor textures must resolve; if either is missing no layered art is
        // built.
        if (art is null ||
            ResolvePreviewPieceTexture(draftId, art.MainTexture) is not { } main ||
            ResolvePreviewPieceTexture(draftId, art.RotorTexture) is not { } rotor)
            return null;
        // LayerKind is matched case-insensitively, so "WheelSpin" and "wheelspin" are the same;
        // any other value, including an empty one, falls back to EngineGimbal.
        LayeredPartKind kind = art.LayerKind.ToLowerInvariant() switch
        {
            "wheelspin" => LayeredPartKind.WheelSpin,
            "controlsurface" => LayeredPartKind.ControlSurface,
            "propellerspin" => LayeredPartKind.PropellerSpin,
            _ => LayeredPartKind.EngineGimbal,
        };
        // The rotor rectangle and pivot are converted from double to the float Godot types.
        return new LayeredPartArt(
            main,
            rotor,
            new Rect2((float)art.RotorRect.X, (float)art.RotorRect.Y, (float)art.RotorRect.W, (float)art.RotorRect.H),
            new Vector2((float)art.RotorPivot.U, (float)art.RotorPivot.V),
            kind);
    }

    private string NextPastedImageName(string draftId)
    {
        // Names are compared ignoring case, so with "pasted1.png" and "PASTED2.png" present the
        // result is "pasted3.png".
        var existing = new HashSet<string>(_drafts.ListImages(draftId), StringComparer.OrdinalIgnoreCase);
        int i = 1;
        string name;
        // The number is incremented after use, so the first name tried is pasted1.png.
        do name = $"pasted{i++}.png"; while (existing.Contains(name));
        return name;
    }

    /// <summary>
    /// Every callback captures draftId, so the editor reads and writes images of this one draft.
    /// </summary>
    private MovingPartsEditorAssets BuildMovingPartsAssets(string draftId) => new()
    {
        ListModImages = () =>
        {
            var rels = new List<string>();
            // The "images/" prefix added here is the one ResolvePreviewPieceTexture strips again.
            foreach (string f in _drafts.ListImages(draftId)) rels.Add("images/" + f);
            return rels;
        },
        // A res:// path loads the stock resource; anything else reads the draft.
        ResolveTexture = rel => ResolvePreviewPieceTexture(draftId, rel),
        SaveImage = (name, bytes) =>
        {
            string rel = _drafts.WriteImage(draftId, name, bytes);
            // Evicting the cached texture makes the next resolve decode the newly written bytes
            // instead of the old image.
            _previewImageTextures.Remove(draftId + "/" + ModStore.ImageLibraryFileName(name));
            return rel;
        },
        ClipboardImage = ClipboardImage.ReadPngAsync,
        NextPastedName = () => NextPastedImageName(draftId),
    };

    private void RefreshPreviewSpriteRegistration(string draftId, string partId, PartEditorState s)
    {
        // Sprite precedence: unsaved pending bytes, then the saved sprite unless cleared (which
        // needs a non-empty part id), then the inherited art's texture unless cleared, else no
        // sprite.
        byte[]? bytes = s.PendingSprite ?? (!s.SpriteCleared && s.HasSavedSprite && partId.Length > 0
            ? _drafts.ReadPartSprite(draftId, partId)
            : null);
        if (bytes is not null)
        {
            PartSpriteCache.RegisterPng(PreviewSpriteId, bytes);
            return;
        }
        if (!s.SpriteCleared && s.InheritedArtId is { } inheritedArt)
        {
            Texture2D? inherited = PartSpriteCache.TextureFor(inheritedArt);
            if (inherited is not null)
            {
                PartSpriteCache.RegisterTexture(PreviewSpriteId, inherited);
                return;
            }
        }
        PartSpriteCache.Remove(PreviewSpriteId);
    }

    private PartDef PreviewDefFromState(string id, PartEditorState s, PartDef? existing)
    {
        double Dim(string key, double fallback) => PartEditorModel.ValidDimension(s, key, fallback);
        // Reads the sprite cache as it stands, so the sprite registration should be refreshed
        // first for TextureRef to match what is registered.
        bool importedArt = PartSpriteCache.Contains(PreviewSpriteId);
        // The ability specs are default-constructed because the preview only needs to know which
        // abilities exist; width and height fall back to the saved part's values, or 1 for a new
        // part.
        return new PartDef
        {
            Id = PreviewSpriteId,
            Name = s.Name.Length == 0 ? Loc.T("Part") : s.Name,
            Engine = s.Abilities.Contains(PartAbility.Engine) ? new EngineSpec() : null,
            Tank = s.Abilities.Contains(PartAbility.Tank) ? new TankSpec() : null,
            Wheel = s.Abilities.Contains(PartAbility.Wheel) ? new WheelSpec() : null,
            Parachute = s.Abilities.Contains(PartAbility.Parachute) ? new ParachuteSpec() : null,
            Width = Dim("width", existing?.Width ?? 1),
            Height = Dim("height", existing?.Height ?? 1),
            DryMass = existing?.DryMass ?? 1,
            TextureRef = importedArt || s.SpriteCleared ? null : existing?.TextureRef,
            LayeredArt = s.LayeredArt,
            Collider = s.Collider,
            CentreOfMassOffset = s.Com,
            Deploy = s.Deploy,
        };
    }

    /// <summary>
    /// Regular and escape nozzles are drawn alike; a row whose X, Y or angle does not parse is
    /// skipped rather than failing the preview.
    /// </summary>
    private static List<(Vec2D Offset, Vec2D Direction)> PreviewNozzlesFor(PartEditorState s)
    {
        var nozzles = new List<(Vec2D, Vec2D)>();
        foreach (PartNozzleRow row in s.Nozzles.Concat(s.EscapeNozzles))
        {
            if (NumberInput.TryParse(row.X, out double x) &&
                NumberInput.TryParse(row.Y, out double y) &&
                NumberInput.TryParse(row.AngleDeg, out double angle))
                nozzles.Add((new Vec2D(x, y), PartEditorModel.ThrustDirection(angle)));
        }
        return nozzles;
    }

    /// <summary>Same id as the player files see it: NFC-normalized and case-insensitive.</summary>
    private static bool SameItemFolder(string? a, string b) =>
        a != null && string.Equals(a.Normalize(NormalizationForm.FormC), b.Normalize(NormalizationForm.FormC), StringComparison.OrdinalIgnoreCase);

    // ---- ID uniqueness ----
    private bool PartIdExists(string draftId, string id, int? editingIndex)
    {
        // A draft that cannot be found reports no clash.
        InstalledMod? mod = FindDraft(draftId);
        if (mod is null) return false;
        for (int i = 0; i < mod.Manifest.Parts.Count; i++)
        {
            if (editingIndex is not null && editingIndex.Value == i) continue;   // its own entry
            // Ids clash across Unicode normalization and case, so "Engine" and "engine" count as
            // the same part.
            if (SameItemFolder(JsonString(mod.Manifest.Parts[i], "id"), id)) return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike PartIdExists this set compares ids exactly, and entries with no id are left out.
    /// </summary>
    private HashSet<string> OtherIds(string draftId, Func<ModManifest, JsonArray> pick, int? editingIndex)
    {
        var ids = new HashSet<string>();
        InstalledMod? mod = FindDraft(draftId);
        if (mod is null) return ids;
        JsonArray entries = pick(mod.Manifest);
        for (int i = 0; i < entries.Count; i++)
        {
            if (editingIndex is not null && editingIndex.Value == i) continue;
            string id = JsonString(entries[i], "id");
            if (id.Length > 0) ids.Add(id);
        }
        return ids;
    }

    private HashSet<string> OtherPartIds(string draftId, int? editingIndex) =>
        OtherIds(draftId, m => m.Parts, editingIndex);

    private HashSet<string> OtherBodyIds(string draftId, int? editingIndex) =>
        OtherIds(draftId, m => m.Bodies, editingIndex);

    private void SaveDraftPart(string draftId, PartDef def, int? index)
    {
        InstalledMod? mod = FindDraft(draftId);
        if (mod is null) return;
        ModManifest current = mod.Manifest;
        // The parts array is deep-cloned so the current manifest stays unchanged until
        // SaveManifest replaces it.
        JsonArray parts = current.Parts.DeepClone().AsArray();
        JsonObject json = PartDefCodec.ToJson(def);
        // A null or out-of-range index appends the part as a new entry instead of replacing one.
        if (index is { } i && i >= 0 && i < parts.Count) parts[i] = json;
        else AotJson.Add(parts, json);
        SaveManifest(current.With(parts: parts), Loc.F("Saved part \"{0}\".", def.Name));
    }

    // ---- Numeric/colour parsing (shared by the part/body editors) ----
    private static bool Positive(string text, out double value) =>
        NumberInput.TryParse(text, out value) && value > 0;

    /// <summary>
    /// Zero is accepted here, while Positive rejects it; both reject text that does not parse.
    /// </summary>
    private static bool NonNegative(string text, out double value) =>
        NumberInput.TryParse(text, out value) && value >= 0;

    /// <summary>
    /// Unparsable text yields the fallback, never an error.
    /// </summary>
    private static double DoubleOr(string text, double fallback) =>
        NumberInput.TryParse(text, out double value) ? value : fallback;

    private static string Hex(uint color) => ColorHex.Format(color);

    private static bool TryColor(string text, out uint color) => BodyHexColor.TryParse(text, out color);

    // ---- Body picker ----
    private void ShowStockBodyPicker(string draftId)
    {
        UiAudio.Instance?.PlayClick();
        InstalledMod? draft = FindDraft(draftId);
        // ReplaceSolarSystem switches the picker between copying stock worlds into the draft's own
        // system and overriding them in the stock one.
        bool solarSystems = draft?.Manifest.ReplaceSolarSystem ?? false;
        UiModal overlay = OpenEditorModal(
            solarSystems ? Loc.T("COPY STOCK WORLD") : Loc.T("EDIT STOCK WORLD"),
            out VBoxContainer content,
            520,
            600);
        var note = UiKit.SansLabel(solarSystems
            ? Loc.T("Copy a stock world into this system, then edit its properties and orbit.")
            : Loc.T("Pick a stock world to edit, remove or restore. Body Studio opens with its current values."), 11, AppTheme.TextSecondary);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(note);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        content.AddChild(list);
        // Badge state: ids already present in the draft's bodies count as copied or overridden,
        // and ids in RemovedBodyIds as removed.
        var overridden = new HashSet<string>();
        var removed = new HashSet<string>();
        if (draft is not null)
        {
            foreach (JsonNode? node in draft.Manifest.Bodies)
            {
                if (node is JsonObject body && body["id"] is JsonValue id) overridden.Add(id.ToString());
            }
            foreach (string id in draft.Manifest.RemovedBodyIds) removed.Add(id);
        }
        foreach (BodyDef stock in SolarSystem.DefaultCatalog())
        {
            // In copy mode, roots without a parent, barycenters and binary members are not
            // offered.
            if (solarSystems && (stock.ParentId is null || stock.IsBarycenter || stock.BinaryMember)) continue;
            BodyDef def = stock;
            bool done = overridden.Contains(def.Id);
            bool gone = removed.Contains(def.Id);
            var row = UiKit.DetailActionRow(LucideIcons.Globe, def.Name, def.Id,
                () =>
                {
                    overlay.QueueFree();
                    // _modal is cleared only when it still points at this overlay, so a modal
                    // opened since then is kept.
                    if (ReferenceEquals(_modal, overlay)) _modal = null;
                    if (draft?.Manifest.ReplaceSolarSystem == true)
                    {
                        if (done)
                        {
                            // A copied world is reopened from its existing entry instead of being
                            // copied twice.
                            JsonObject existing = draft.Manifest.Bodies.OfType<JsonObject>()
                                .First(body => JsonString(body, "id") == def.Id);
                            OpenBodyStudio(draftId, existing, null);
                            return;
                        }
                        // The draft's star is its first body without a parentId; stock worlds
                        // orbiting "sun" are reparented to it, and every other world to the home
                        // body.
                        string? star = draft.Manifest.Bodies.OfType<JsonObject>().FirstOrDefault(body => body["parentId"] is null)?["id"]?.ToString();
                        var root = def with { ParentId = def.ParentId == "sun" ? star : draft.Manifest.HomeBodyId };
                        JsonObject copy = SolarSystemTemplate.StockBodyJson(root);
                        JsonArray bodies = draft.Manifest.Bodies.DeepClone().AsArray();
                        // A clone is appended, so the copy handed to Body Studio is a separate
                        // node from the one stored in the array.
                        bodies.Add(copy.DeepClone());
                        CommitDraft(draftId, draft.Manifest.With(bodies: bodies), () =>
                        {
                            _summary.Text = Loc.F("Copied {0} into this system.", def.Name);
                            // The new body is the last entry, so its index is bodies.Count - 1.
                            OpenBodyStudio(draftId, copy, bodies.Count - 1);
                        });
                        return;
                    }
                    // In override mode nothing is copied; Body Studio opens on the stock id and
                    // loads its current values.
                    OpenBodyStudio(draftId, null, null, overrideBodyId: def.Id);
                },
                gone ? Loc.T("REMOVED") : (done ? (solarSystems ? Loc.T("COPIED") : Loc.T("OVERRIDDEN")) : null),
                gone ? AppTheme.Danger : AppTheme.Success);
            list.AddChild(row);
        }
        AddEditorCancelAction(overlay, Loc.T("CLOSE"));
    }
}
