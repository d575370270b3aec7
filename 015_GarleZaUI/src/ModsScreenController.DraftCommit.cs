/*
 * Saves edited manifests into a draft with rollback, alongside a dev helper that seeds deep-sky
 * edits and small page helpers. CommitDraft fetches the draft's current manifest, then
 * TryWriteDraft writes the new one, reloads _mods from the store and reapplies the authoring
 * context. When the draft then fails to apply, the previous manifest is written back and applied
 * again, so a failed save leaves the draft as it was. A failing manifest with a start world gets
 * one trial without it, and the author must confirm before that version is committed. onSaved runs
 * only after a successful write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    // Dev shortcut: seeds a draft with a patched, a removed and an added nebula, a renamed
    // cluster and an added galaxy, then opens its deep-sky section.
    public void DevSeedDeepSky(string? modId = null)
    {
        InstalledMod? mod = DevDraft(modId);
        if (mod == null) return;
        var manifest = mod.Manifest;
        // The predicate passed here reports no id as taken, so minting never steps around an
        // existing id.
        string galaxyId = DeepSkyEditing.MintId(manifest.Id, "Tester Spiral", DeepSkyKind.Galaxy, _ => false);
        string specialId = DeepSkyEditing.MintId(manifest.Id, "Tester Glow", DeepSkyKind.Nebula, _ => false);
        manifest = DeepSkyEditing.WithPatch(manifest, DeepSkyKind.Nebula, "orion-nebula", new JsonObject
        {
            ["radiusLightYears"] = 16.0,
            ["look"] = new JsonObject { ["primary"] = new JsonArray(0.3, 0.55, 1.0) },
        });
        manifest = DeepSkyEditing.WithRemoved(manifest, DeepSkyKind.Nebula, "crab-nebula", true);
        manifest = DeepSkyEditing.WithAdded(manifest, DeepSkyKind.Nebula,
            DeepSkyEditing.NewEntry(DeepSkyKind.Nebula, specialId, "Tester Glow", new Vec2D(-1400, 300)));
        manifest = DeepSkyEditing.WithPatch(manifest, DeepSkyKind.Cluster, "pleiades",
            new JsonObject { ["name"] = "Subaru" });
        manifest = DeepSkyEditing.WithAdded(manifest, DeepSkyKind.Galaxy,
            DeepSkyEditing.NewEntry(DeepSkyKind.Galaxy, galaxyId, "Tester Spiral",
                new Vec2D(900_000, -300_000)));
        // The deep-sky section opens only if the commit saves; a rejected seed shows its errors
        // instead.
        CommitDraft(manifest.Id, manifest, () => DevOpenDraftDeepSky(manifest.Id));
    }

    /// <summary>
    /// Only these exact lowercase strings map to a kind; any other text, including other casing,
    /// gives null.
    /// </summary>
    private static DeepSkyKind? DevDeepSkyKind(string kind) => kind switch
    {
        "nebula" => DeepSkyKind.Nebula,
        "cluster" => DeepSkyKind.Cluster,
        "galaxy" => DeepSkyKind.Galaxy,
        _ => null,
    };

    private static HFlowContainer ActionFlow()
    {
        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // One scaled gap serves both directions, so wrapped rows of actions keep the same spacing
        // as buttons in a row.
        int gap = Mathf.RoundToInt(AppTheme.S(8));
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", gap);
        return flow;
    }

    private void ReopenDraft(string draftId)
    {
        var draft = FindDraft(draftId);
        if (draft != null)
            ShowDraftEditor(draft);
    }

    /// <summary>Saves an edited manifest into a draft. A manifest the game won't apply is
    /// rolled back and its errors shown; when dropping the start world would let it apply,
    /// the author is asked before that change is saved.</summary>
    private void CommitDraft(string draftId, ModManifest updated, Action onSaved)
    {
        ModManifest? previous = FindDraft(draftId)?.Manifest;
        // A draft that can no longer be found gets a message and nothing is written.
        if (previous == null)
        {
            ShowMessage(Loc.T("NOT SAVED"), Loc.T("This mod is no longer available."));
            return;
        }
        bool saved = false;
        try
        {
            saved = TryWriteDraft(draftId, updated, previous, out string errors);
            if (!saved)
            {
                if (updated.Start != null)
                {
                    // Builds the copy without the start world; every argument but the two booleans
                    // is null.
                    ModManifest withoutStart = updated.With(null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                        null, null, true, null, null, null, false);
                    // This write only tests whether the copy would apply.
                    if (TryWriteDraft(draftId, withoutStart, previous, out _))
                    {
                        // The previous manifest goes back at once, so nothing changes on disk
                        // until the author confirms.
                        TryWriteDraft(draftId, previous, previous, out _);
                        // Confirming runs the whole commit again with the copy and carries onSaved
                        // through.
                        ShowConfirm(Loc.T("CHANGE THE START WORLD?"),
                            Loc.T("This change removes the world new Sandboxes with this mod start on. "
                                + "They will start on the default world instead."),
                            Loc.T("CONTINUE"), AppTheme.Warning,
                            () => CommitDraft(draftId, withoutStart, onSaved), "CANCEL");
                        return;
                    }
                }
                ShowMessage(Loc.T("NOT SAVED"), errors);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            ShowMessage(Loc.T("NOT SAVED"), e.Message);
            return;
        }
        if (saved)
            onSaved();
    }

    /// <summary>Writes a manifest and applies the draft. If the draft then fails to apply, the
    /// previous manifest is written back and its errors are returned without the draft's id
    /// in front.</summary>
    private bool TryWriteDraft(string draftId, ModManifest updated, ModManifest previous, out string errors)
    {
        errors = "";
        _drafts.WriteManifest(updated);
        _mods = _store.List();
        // Looks only for this draft's status; failures of other mods don't stop the save.
        ModApplyStatus? failed = ApplyAuthoringContext(draftId).ModStatuses
            .FirstOrDefault(status => status.Id == draftId && !status.Applied);
        if (failed == null)
            return true;
        // Each error loses a leading "id: " prefix, e.g. for draft "d1" the error "d1: bad colour"
        // becomes "bad colour". Errors without that prefix stay as they are.
        errors = string.Join("\n", failed.Errors.Select(error =>
            error.StartsWith(draftId + ": ", StringComparison.Ordinal) ? error[(draftId.Length + 2)..] : error));
        // Reapplying after the rollback makes the game match the restored manifest again.
        _drafts.WriteManifest(previous);
        _mods = _store.List();
        ApplyAuthoringContext(draftId);
        return false;
    }
}
