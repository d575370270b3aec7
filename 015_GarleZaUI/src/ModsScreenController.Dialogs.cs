using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private string ShineSourceImage(string draftId, string file)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(file);
        var tokenStart = name.LastIndexOf(ShineSuffix, System.StringComparison.Ordinal);
        // A stem counts as shined only when ShineSuffix is followed by digits or nothing. A result
        // of -1 means no suffix, and 0 means the suffix would leave an empty base name.
        if (tokenStart <= 0 || name[(tokenStart + ShineSuffix.Length)..]
            .Any(c => c is < '0' or > '9'))
            return file;
        // The input's extension is kept, so a source saved with a different extension is not found
        // and the file itself is returned.
        var candidate = name[..tokenStart] + System.IO.Path.GetExtension(file);
        return _drafts.ReadImage(draftId, candidate) != null ? candidate : file;
    }

    // Name for the new shine picture: the original's name plus the suffix
    // marker, bumped until it isn't already used.
    private string ShinedImageName(string draftId, string original)
    {
        // Taken names are compared ignoring case and after ImageLibraryFileName, because that is
        // the form the draft stores them in.
        var taken = new System.Collections.Generic.HashSet<string>(
            _drafts.ListImages(draftId), System.StringComparer.OrdinalIgnoreCase);
        var baseName = System.IO.Path.GetFileNameWithoutExtension(original);
        for (var n = 1; ; n++)
        {
            // The first try carries no number and later ones carry 2, 3 and so on. The result is
            // always .png, whatever the original's extension.
            var candidate = baseName + ShineSuffix
                + (n == 1 ? "" : n.ToString(System.Globalization.CultureInfo.InvariantCulture))
                + ".png";
            if (!taken.Contains(GarleZa.Mods.ModStore.ImageLibraryFileName(candidate)))
                return candidate;
        }
    }

    private void CopyDraftPart(string draftId, JsonObject json)
    {
        if (json == null) return;
        var copyErrs = new CodecErrors();
        var copied = PartDefCodec.TryFromJson(json, "parts[]", copyErrs);
        // A part that fails to decode is not copied. The error shows in the summary.
        if (copied == null) { _summary.Text = GarleZa.Loc.T("This part has errors. Fix its JSON before copying it."); return; }
        ShowPartEditor(draftId, null, null, null, null, null, copied,
            copied.Id.Length > 0 ? _drafts.ReadPartSprite(draftId, copied.Id) : null);
    }

    private void ShowStockPartPicker(string draftId, bool copyMode = true)
    {
        GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
        var overlay = OpenEditorModal(GarleZa.Loc.T("PARTS FROM THE GAME"), out var col, 560, 640);
        // Switching tabs rebuilds the whole picker, and the old modal is freed by OpenEditorModal.
        col.AddChild(UiKit.TabRow(new[] { GarleZa.Loc.T("COPY AS NEW"), GarleZa.Loc.T("OVERRIDE") }, copyMode ? 0 : 1,
            v => ShowStockPartPicker(draftId, v == 0)), false);
        var search = new Godot.LineEdit { PlaceholderText = GarleZa.Loc.T("Filter stock parts") };
        UiKit.ApplySearchField(search, new Godot.Vector2(0f, 40f), 14);
        col.AddChild(search, false);
        col.AddChild(UiKit.BodyLabel(copyMode
            ? GarleZa.Loc.T("Pick a part to start a new one from. Its pictures, colliders, animation and stats are copied into a new part with its own name; the original stays in the game unchanged.")
            : GarleZa.Loc.T("Pick a stock part to change it everywhere. The editor opens with its current values (colliders, moving pieces, stats); change only what you need."), 11, AppTheme.TextSecondary), false);
        var list = new Godot.VBoxContainer { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        col.AddChild(list, false);
        var empty = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        empty.Visible = false;
        col.AddChild(empty, false);

        var overridden = DraftOverrideIds(draftId, "parts");
        var rows = new System.Collections.Generic.List<(Godot.Control card, PartThumbnail thumb, PartDef def)>();
        foreach (var part in PartCatalog.StockAll)
        {
            // Parts whose id ends in _half get no row of their own.
            if (part.Id.EndsWith("_half", System.StringComparison.Ordinal)) continue; // shown with their full part
            var def = part;
            var thumb = new PartThumbnail { CustomMinimumSize = AppTheme.Size(44, 44) };
            var row = UiKit.DetailActionRow("", def.Name.Length > 0 ? def.Name : def.Id,
                $"{def.Id} · {def.Category}",
#if GARLEZA_OTHER_VERSION // another version's pick (RecordSecondarySource, StockCopy, FindPlacedShape, StockPartReference, CopyPlacedShape, ShowPartEditor's stockHalf: no version here has them); PickStockPart (ModsScreenController.GalaxyAndSystem.cs) opens the editor
                () =>
            {
                var source = def;
                var halfDef = PartCatalog.Stock.Any(candidate => candidate.Id == def.Id + "_half")
                    ? PartCatalog.Get(def.Id + "_half") : null;
                var isHalf = false;
                // A half with its own shape opens to edit; the main column stays one part
                // whichever you pick here.
                if (copyMode)
                {
                    // Copy mode links the new part's secondary id to the stock half if one exists,
                    // otherwise to a half derived from the part.
                    source = GarleZa.Mods.StockCopy.ToPart(def);
                    RecordSecondarySource(draftId, source.Id + GarleZa.Mods.StockCopy.SecondarySuffix,
                        (halfDef ?? GarleZa.Mods.StockCopy.HalfOf(def)).Id);
                }
                else if (FindPlacedShape(draftId, "parts", def.Id) == null)
                {
                    source = halfDef ?? StockPartReference(draftId, "parts", def.Id) ?? def;
                    isHalf = halfDef != null;
                }
                if (copyMode)
                {
                    var sprite = _drafts.ReadPartSprite(draftId, def.Id);
                    // The placed shape is copied to the new id only when the draft has no sprite
                    // of its own for this part.
                    if (sprite == null) CopyPlacedShape(draftId, "parts", def.Id,
                        source.Id + GarleZa.Mods.StockCopy.SecondarySuffix);
                    ShowPartEditor(draftId, null, null, null, null, null, source, sprite);
                }
                else ShowPartEditor(draftId, null, null, null, null, null, source, null, stockHalf: isHalf);
            }
#else
                () => PickStockPart(overlay, draftId, copyMode, def)
#endif
                , overridden.Contains(def.Id) && !copyMode ? GarleZa.Loc.T("OVERRIDDEN") : null,
                AppTheme.Accent, false, leading: thumb);
            list.AddChild(row, false);
            rows.Add((row, thumb, def));
        }

        search.TextChanged += _ =>
        {
            var needle = search.Text.Trim();
            var matches = 0;
            foreach (var (card, thumb, def) in rows)
            {
                var visible = needle.Length == 0 || def.Id.Contains(needle, System.StringComparison.OrdinalIgnoreCase)
                    || def.Name.Contains(needle, System.StringComparison.OrdinalIgnoreCase);
                card.Visible = visible;
                if (!visible) continue;
                matches++;
                // fill a thumbnail only when its row is showing and it isn't done yet
                if (thumb.Part == null) thumb.Part = def;
            }
            empty.Text = GarleZa.Loc.T("No parts match that filter.");
            empty.Visible = matches == 0;
        };
        var next = 0;
        // Thumbnails load 16 per deferred call so the modal opens without waiting for every part.
        // Hidden rows and rows already filled do not count toward the 16.
        void Page()
        {
            var needle = search.Text.Trim();
            var added = 0;
            while (next < rows.Count && added < 16)
            {
                var (card, thumb, def) = rows[next++];
                var visible = needle.Length == 0 || def.Id.Contains(needle, System.StringComparison.OrdinalIgnoreCase)
                    || def.Name.Contains(needle, System.StringComparison.OrdinalIgnoreCase);
                card.Visible = visible;
                if (visible && thumb.Part == null)
                {
                    thumb.Part = def;
                    added++;
                }
            }
            // Paging continues on the next idle frame until every row has been visited.
            if (next < rows.Count) Godot.Callable.From(Page).CallDeferred();
        }
        Godot.Callable.From(Page).CallDeferred();
        AddEditorCancelAction(overlay, GarleZa.Loc.T("CLOSE"));
    }

    private System.Collections.Generic.HashSet<string> DraftOverrideIds(string draftId, string arrayKey)
    {
        var ids = new System.Collections.Generic.HashSet<string>();
        var draft = FindDraft(draftId);
        if (draft == null) return ids;
        // Any key other than parts or structures reads the bodies array.
        var array = arrayKey switch
        {
            "parts" => draft.Manifest.Parts,
            "structures" => draft.Manifest.Structures,
            _ => draft.Manifest.Bodies,
        };
        // Entries without an object shape or a value id are skipped.
        foreach (var node in array)
            if ((node as JsonObject)?["id"] is JsonValue id) ids.Add(id.ToString());
        return ids;
    }

    private void OpenBodyStudio(string draftId, JsonObject existingJson, int? index,
        string overrideBodyId = null, bool newStar = false, bool newBlackHole = false, string newParentId = null)
    {
        GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
        // The handoff is stored before the scene change because this screen is replaced by the
        // body studio.
        BodyStudioHandoff.Open(draftId, existingJson, index, overrideBodyId, newStar: newStar,
            newBlackHole: newBlackHole, newParentId: newParentId);
        _host.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
    }

    // worlds: step one of adding a body — choose what kind
    private void ShowNewWorldKindPicker(string draftId)
    {
        // Proceeding opens a new planet straight away. The kind choice is shown only on the
        // discard path, and each kind opens only if discarding returns true.
        AskAboutUnfinishedBody(draftId, null, () =>
        {
            OpenBodyStudio(draftId, null, null);
        }, discard => ShowNewWorldKinds(draftId, discard));
    }

    // worlds: the kinds of body
    private void ShowNewWorldKinds(string draftId, System.Func<bool> discardUnfinished)
    {
        GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
        _modal?.QueueFree();
        var modal = UiModal.Open(_host, GarleZa.Loc.T("ADD WORLD"), width: 420f);
        _modal = modal;
        modal.Closed += () => { if (_modal == modal) _modal = null; };
        var intro = UiKit.SansLabel(GarleZa.Loc.T("A planet can have ground, air and oceans. A star shines: it powers solar panels and heats craft that fly close, based on its luminosity and size. A black hole has only mass: nothing that crosses its event horizon comes back, and small ones tear craft apart with their tides."), 13, AppTheme.TextPrimary);
        intro.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(intro);
        modal.AddAction(GarleZa.Loc.T("CANCEL"), () => { GarleZa.Engine.Audio.UiAudio.Instance?.PlayClack(); modal.Close(); });
        modal.AddAction(GarleZa.Loc.T("BLACK HOLE"), () =>
        {
            modal.Close();
            if (discardUnfinished()) OpenBodyStudio(draftId, null, null, null, newBlackHole: true);
        });
        modal.AddAction(GarleZa.Loc.T("STAR"), () =>
        {
            modal.Close();
            if (discardUnfinished()) OpenBodyStudio(draftId, null, null, null, newStar: true);
        });
        modal.AddAction(GarleZa.Loc.T("PLANET"), () =>
        {
            modal.Close();
            if (discardUnfinished()) OpenBodyStudio(draftId, null, null);
        }, primary: true);
    }

    private bool BodyIdExists(string draftId, string id, int? editingIndex)
    {
        var draft = FindDraft(draftId);
        if (draft == null) return false;
        for (var i = 0; i < draft.Manifest.Bodies.Count; i++)
            if ((editingIndex == null || editingIndex.Value != i)
                && SameItemFolder(JsonString(draft.Manifest.Bodies[i], "id"), id)) return true;
        return false;
    }

    private bool StructureIdExists(string draftId, string id, int? editingIndex)
    {
        var draft = FindDraft(draftId);
        if (draft == null) return false;
        for (var i = 0; i < draft.Manifest.Structures.Count; i++)
            if ((editingIndex == null || editingIndex.Value != i)
                && SameItemFolder(JsonString(draft.Manifest.Structures[i], "id"), id)) return true;
        return false;
    }

    private void RemoveDraftArrayItem(string draftId, string kind, int index)
    {
        var draft = FindDraft(draftId);
        if (draft == null) return;
        var manifest = draft.Manifest;
        // The three arrays are edited as deep clones. The stored manifest stays untouched until
        // the new one is saved or committed, and every early return leaves it exactly as it was.
        var parts = manifest.Parts.DeepClone().AsArray();
        var bodies = manifest.Bodies.DeepClone().AsArray();
        var structures = manifest.Structures.DeepClone().AsArray();
        switch (kind)
        {
            case "part":
                if (index < 0 || index >= parts.Count) return;
                var partId = JsonString(parts[index], "id");
                parts.RemoveAt(index);
                if (partId.Length > 0) _drafts.DeletePartSprite(draftId, partId);
                break;
            case "body":
                if (index < 0 || index >= bodies.Count) return;
                var bodyId = JsonString(bodies[index], "id");
                // In replace-solar-system mode the home body and any root body, meaning one with a
                // missing or null parentId, cannot be removed. The user gets a message instead and
                // nothing changes.
                if (manifest.ReplaceSolarSystem && (bodyId == manifest.HomeBodyId || bodies[index]?["parentId"] == null))
                { ShowMessage(GarleZa.Loc.T("Body required"), GarleZa.Loc.T("The root star and home body must remain. Choose another home body before removing this one.")); return; }
                // A body that still has orbiting children or structures on it is not deleted. Its
                // studio opens instead, so nothing is left pointing at a missing body.
                if (bodies.OfType<JsonObject>().Any(body => JsonString(body, "parentId") == bodyId)
                    || structures.OfType<JsonObject>().Any(structure => JsonString(structure, "bodyId") == bodyId))
                { OpenBodyStudio(draftId, bodies[index] as JsonObject, index); return; }
                bodies.RemoveAt(index);
                var cleaned = manifest.With(bodies: bodies);
                // The body sprite is deleted only in the commit callback, after the trimmed
                // manifest is accepted.
                CommitDraft(draftId, cleaned, () =>
                {
                    if (bodyId.Length > 0) _drafts.DeleteBodySprite(draftId, bodyId);
                    Refresh();
                    var d = FindDraft(draftId);
                    if (d != null) ShowDraftEditor(d);
                });
                return;
            case "structure":
                if (index < 0 || index >= structures.Count) return;
                structures.RemoveAt(index);
                break;
            default:
                return;
        }
        var updated = manifest.With(parts: parts, bodies: bodies, structures: structures);
        SaveManifest(updated, GarleZa.Loc.F("Removed {0} from \"{1}\".", kind, updated.Name));
        Refresh();
        // The draft is looked up again because the earlier object still holds the manifest from
        // before the removal.
        var refreshedDraft = FindDraft(draftId);
        if (refreshedDraft != null) ShowDraftEditor(refreshedDraft);
    }

    private GarleZa.Mods.InstalledMod FindDraft(string id)
    {
        foreach (var mod in _drafts.List())
            if (mod.Manifest.Id == id) return mod;
        return null;
    }

    private void ShowMessage(string title, string message)
    {
        OpenPrompt(title, message, confirmLabel: GarleZa.Loc.T("OK"), confirmColor: AppTheme.AccentBright, onConfirm: null);
    }

    private void ShowSaveApplyWarning(string message)
    {
        ShowMessage(GarleZa.Loc.T("SAVED WITH ERRORS"), message);
        _saveApplyWarning = message;
        var modal = _modal;
        // The warning lasts only while this prompt is the current modal. A late close from an
        // older modal leaves it alone.
        modal.Closing += () => { if (_modal == modal) _saveApplyWarning = null; };
    }

    private void ShowConfirm(string title, string message, string confirmLabel, UiColor confirmColor,
        System.Action onConfirm, string cancelLabel = "CANCEL")
    {
        OpenPrompt(title, message, confirmLabel, confirmColor, onConfirm, cancelLabel);
    }

    private void OpenPrompt(string title, string message, string confirmLabel, UiColor confirmColor,
        System.Action onConfirm, string cancelLabel = "CANCEL")
    {
        // Only one modal exists at a time, so any open one is freed first.
        _modal?.QueueFree();
        var modal = UiModal.Open(_host, title, width: 420f);
        _modal = modal;
        // The identity check stops a replaced modal's late Closed event from clearing the newer
        // one.
        modal.Closed += () => { if (_modal == modal) _modal = null; };
        var body = UiKit.SansLabel(message, 13, AppTheme.TextPrimary);
        body.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(body);
        // Without onConfirm there is only a CLOSE button, and cancelLabel is ignored.
        modal.AddAction(onConfirm == null ? GarleZa.Loc.T("CLOSE") : GarleZa.Loc.T(cancelLabel), () =>
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClack();
            modal.Close();
        });
        if (onConfirm != null)
        {
            // Danger colours make the confirm button destructive and never primary.
            var destructive = confirmColor == AppTheme.Danger || confirmColor == AppTheme.DangerBright;
            modal.AddAction(confirmLabel, () =>
            {
                GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
                // The modal closes before onConfirm runs, so onConfirm can open its own modal.
                modal.Close();
                onConfirm();
            }, primary: !destructive, destructive: destructive);
        }
    }

    private UiModal OpenEditorModal(string title, out Godot.VBoxContainer col, int width = 520, int height = 280)
    {
        _modal?.QueueFree();
        // Content height is capped at height minus 120 and never below 120. For example, 640 gives
        // 520 and 200 gives 120.
        var modal = UiModal.Open(_host, title, width: width,
            portraitContentHeightFraction: 0.78f, contentHeight: System.Math.Max(120, height - 120));
        _modal = modal;
        modal.Closed += () => { if (_modal == modal) _modal = null; };
        col = modal.Content;
        return modal;
    }

    private Godot.Button AddEditorCancelAction(UiModal modal, string text = null, System.Action onBack = null)
    {
        // The label defaults to BACK when onBack is given and CANCEL otherwise. onBack replaces
        // closing the modal.
        return modal.AddAction(text ?? (onBack != null ? GarleZa.Loc.T("BACK") : GarleZa.Loc.T("CANCEL")), () =>
        {
            UiAudio.Instance?.PlayClack();
            if (onBack != null) onBack(); else modal.Close();
        });
    }

    private static Godot.Button AddEditorAction(UiModal modal, string text,
        bool primary = true) => modal.AddAction(text, primary: primary);

    private static string BodyDisplayName(string id, ModManifest manifest = null)
    {
        // A name from the manifest is shown as written, and an empty one counts as missing. Only
        // names from the catalogs, or the fallback, are localized.
        var bodies = manifest?.Bodies ?? new JsonArray();
        var name = JsonString(bodies.OfType<JsonObject>().FirstOrDefault(body => JsonString(body, "id") == id), "name");
        if (name.Length != 0) return name;
        var catalogName = Catalogs.System.FirstOrDefault(body => body.Id == id)?.Name
            ?? GarleZa.Core.Bodies.SolarSystem.DefaultCatalog().FirstOrDefault(body => body.Id == id)?.Name
            ?? "Unknown world";
        return GarleZa.Loc.T(catalogName);
    }

    // "<name> · <id>" for the editor rows — works for stock content too, whose
    // JSON carries no name.
    private static string DraftNodeSummary(JsonNode node, string kind, ModManifest manifest)
    {
        var name = JsonString(node, "name");
        var id = JsonString(node, "id");
        // The result looks like "Dock · On Moon · 3 pieces · Launch site" for a structure, or "Io
        // · Orbits Jupiter" for a body.
        var title = name.Length > 0 ? name
            : kind switch
            {
                "body" => BodyDisplayName(id, manifest),
                "part" => Catalogs.Parts.FirstOrDefault(part => part.Id == id)?.Name
                    ?? GarleZa.Loc.T("Unnamed part"),
                _ => GarleZa.Loc.T("Unnamed landmark"),
            };
        if (kind == "body")
        {
            var parentId = JsonString(node, "parentId");
            if (parentId.Length > 0) title += GarleZa.Loc.F(" · Orbits {0}", BodyDisplayName(parentId, manifest));
        }
        else if (kind == "structure")
        {
            var onBody = JsonString(node, "bodyId");
            if (onBody.Length > 0) title += GarleZa.Loc.F(" · On {0}", BodyDisplayName(onBody, manifest));
            title += GarleZa.Loc.P(JsonArrayCount(node, "pieces"), " · {0} piece", " · {0} pieces");
            if (JsonBool(node, "isSpawnPad")) title += GarleZa.Loc.T(" · Launch site");
            if (JsonBool(node, "showOnMap")) title += GarleZa.Loc.T(" · Map marker");
        }
        return title;
    }

    private static string JsonString(JsonNode node, string key)
    {
        // Returns "" for a non-object, a missing key, or a non-string value, never null, so
        // callers can test Length.
        if (node is not JsonObject dict || dict[key] is not JsonValue value) return "";
        try { return value.GetValue<string>(); }
        catch { return ""; }
    }

    private static int JsonArrayCount(JsonNode node, string key)
    {
        return node is JsonObject dict && dict[key] is JsonArray array ? array.Count : 0;
    }

    private static bool JsonBool(JsonNode node, string key)
    {
        // Returns false for anything that is not a JSON boolean.
        if (node is not JsonObject dict || dict[key] is not JsonValue value) return false;
        try { return value.GetValue<bool>(); }
        catch { return false; }
    }

    /// <summary>
    /// Spaces, slashes, backslashes and hyphens become underscores, so "my part-2" becomes
    /// "my_part_2". All other characters are kept.
    /// </summary>
    private static string SafeFilename(string name)
        => name.Replace(' ', '_').Replace('/', '_').Replace('\\', '_').Replace('-', '_');
}
