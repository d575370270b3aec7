using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.Persistence;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private void ShowDraftItemJsonEditor(
      string draftId,
      string kind,
      int index,
      JsonItemEditorSession? session = null)
    {
      InstalledMod? draft = FindDraft(draftId);
      if (draft == null)
        return;
      var item = DraftArrayForKind(draft.Manifest, kind);
      if (item == null || index < 0 || index >= item.Count)
        return;
      JsonObject? existing = item[index] as JsonObject;
      // Passing an existing session reopens the editor with its earlier text and error. Original
      // is a deep copy, so later edits to the draft do not change it.
      JsonItemEditorSession jsonItemEditorSession = session ?? new JsonItemEditorSession()
      {
        DraftId = draftId,
        Kind = kind,
        Index = index,
        Original = existing?.DeepClone().AsObject() ?? new JsonObject(),
        Text = existing?.ToJsonString(JsonOptions.Indented()) ?? "{}"
      };
      this._jsonItemEditor = jsonItemEditorSession;
      VBoxContainer layer;
      var overlay = this.OpenEditorModal(GarleZa.Loc.F<string>("EDIT {0} JSON", kind.ToUpperInvariant()), out layer, 760, 520);
      TextEdit textEdit = new TextEdit()
      {
        Text = jsonItemEditorSession.Text,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        SizeFlagsVertical = Control.SizeFlags.ExpandFill
      };
      TextEditTouchScroll.Attach(textEdit);
      layer.AddChild(textEdit);
      textEdit.TextChanged += () =>
      {
        jsonItemEditorSession.Text = textEdit.Text;
        overlay.QueueRedraw();
      };
      Label label = UiKit.BodyLabel(jsonItemEditorSession.Error, 11, AppTheme.Caution);
      layer.AddChild(label);
      overlay.Closing += () =>
      {
        jsonItemEditorSession.Text = textEdit.Text;
        this._jsonItemEditor = null;
      };
      this.AddEditorCancelAction(overlay, null, () =>
      {
        this._jsonItemEditor = null;
        this.ReturnToDraft(draftId);
      });
#if GARLEZA_OTHER_VERSION // another version's SAVE of this button (ExitAuthoringEdit, RefreshModsList, UpdateModsDetail: no version here has them); DraftItemJsonForm.Save (ModsScreenController.Forms.cs) saves it, and refuses an item changed on disk
      ((BaseButton) this.AddEditorAction(overlay, GarleZa.Loc.T("SAVE"), true)).Pressed += () =>
      {
        try
        {
          JsonNode? jsonNode = JsonNode.Parse(textEdit.Text);
          if (jsonNode == null)
            throw new InvalidOperationException(GarleZa.Loc.T("JSON is empty."));
          // AsObject throws when the text parses to an array or a scalar. The catch below turns
          // that into an inline error and keeps the modal open.
          JsonObject raw = jsonNode.AsObject();
          string error;
          if (!this.ValidateDraftItemJson(draftId, kind, index, raw, out _, out error))
          {
            jsonItemEditorSession.Error = error;
            if (label != null)
              label.Text = jsonItemEditorSession.Error;
            overlay.QueueRedraw();
          }
          else
          {
            jsonItemEditorSession.Text = raw.ToJsonString(JsonOptions.Indented());
            jsonItemEditorSession.Error = "";
            if (label != null)
              label.Text = "";
            // The session is cleared before the save, because the refresh calls that follow
            // rebuild the screen.
            this._jsonItemEditor = null;
            this.SaveDraftRawArrayItem(draftId, kind, raw, index);
            this.ExitAuthoringEdit();
            this.RefreshModsList(true, true);
            this.UpdateModsDetail();
            overlay.QueueFree();
          }
        }
        catch (Exception ex)
        {
          jsonItemEditorSession.Error = ex.Message;
          if (label != null)
            label.Text = jsonItemEditorSession.Error;
          overlay.QueueRedraw();
        }
      };
#else
      var form = new DraftItemJsonForm { session = jsonItemEditorSession, editor = textEdit, error = label, owner = this,
        draftId = draftId, kind = kind, index = index, overlay = overlay };
      AddEditorAction(overlay, GarleZa.Loc.T("SAVE"), true).Pressed += form.Save;
#endif
    }

    private static JsonArray? DraftArrayForKind(ModManifest manifest, string kind) =>
      kind == "part" ? manifest.Parts : (kind == "body" ? manifest.Bodies : (kind == "structure" ? manifest.Structures : null));

    private bool ValidateDraftItemJson(string draftId, string kind, int index, JsonObject raw, out string id, out string error)
    {
      id = JsonString(raw, "id");
      error = "";
      CodecErrors errors = new CodecErrors();
      if (kind == "part")
      {
        PartDef? fromJson = PartDefCodec.TryFromJson(raw, "part", errors);
        if (fromJson == null || errors.IsNotEmpty)
        {
          error = GarleZa.Loc.F<string>("Part JSON error: {0}", string.Join("; ", errors.ToList()));
          return false;
        }
      }
      else if (kind == "body")
      {
        List<InstalledMod> list = Enumerable.ToList<InstalledMod>(this._store.List());
        int draftIndex = list.FindIndex(mod => mod.Manifest.Id == draftId);
        if (draftIndex < 0)
        {
          error = Loc.T("The mod is no longer installed.");
          return false;
        }
        InstalledMod draft = list[draftIndex];
        // Bodies are checked in the context of every installed mod. The draft's body array is
        // copied and this one entry is replaced, so the stored manifest stays unchanged during
        // validation.
        JsonArray bodies = draft.Manifest.Bodies.DeepClone().AsArray();
        bodies[index] = raw.DeepClone();
        list[draftIndex] = new InstalledMod()
        {
          Directory = draft.Directory,
          Manifest = draft.Manifest.With(bodies: bodies)
        };
        List<string> enabledIds = AuthoringContext.EnabledIds(AuthoringSettings, list, draftId);
        // Single throws if the draft has no status entry or more than one. An out-of-range index
        // throws one step earlier. From the save button, both reach the catch and appear as the
        // error text.
        ModApplyStatus stat = ModManager.ValidateAll(list, enabledIds).ModStatuses.Single(result => result.Id == draftId);
        if (!stat.Applied)
        {
          error = GarleZa.Loc.F<string>("Body JSON error: {0}", string.Join("; ", stat.Errors));
          return false;
        }
      }
      else if (kind == "structure")
      {
        if (StructureDefCodec.TryFromJson(raw, "structure", errors) == null || errors.IsNotEmpty)
        {
          error = GarleZa.Loc.F<string>("Structure JSON error: {0}", string.Join("; ", errors.ToList()));
          return false;
        }
      }
      else
      {
        error = GarleZa.Loc.T("Unknown draft item type.");
        return false;
      }
      // The id check runs after the codec or body checks, so their errors are reported first. Any
      // kind still fails when "id" is empty.
      if (id.Length != 0)
        return true;
      error = GarleZa.Loc.F<string>("{0} id is required.", kind);
      return false;
    }

    private bool ItemIdExists(string draftId, string kind, string id, int? editingIndex)
    {
      // An unknown kind counts as "no such id".
      return kind == "part" ? this.PartIdExists(draftId, id, editingIndex) : (kind == "body" ? this.BodyIdExists(draftId, id, editingIndex) : kind == "structure" && this.StructureIdExists(draftId, id, editingIndex));
    }

    private void SaveDraftRawArrayItem(string draftId, string kind, JsonObject raw, int index)
    {
      InstalledMod? installedMod = this.FindDraft(draftId);
      if (installedMod == null)
        return;
      ModManifest manifest = installedMod.Manifest;
      // All three arrays are deep-cloned so the current manifest is never mutated. With always
      // receives a full set of arrays, not only the edited one.
      JsonArray parts = manifest.Parts.DeepClone().AsArray();
      JsonArray bodies = manifest.Bodies.DeepClone().AsArray();
      JsonArray structures = manifest.Structures.DeepClone().AsArray();
      JsonArray? edited;
      if (!(kind == "part"))
        edited = kind == "body" ? bodies : (kind == "structure" ? structures : null);
      else
        edited = parts;
      JsonArray? target = edited;
      // An unknown kind or a stale index skips the save with no message.
      if (target == null || index < 0 || index >= target.Count)
        return;
      // raw is stored as given, not cloned, so the caller must not change it after this call.
      target[index] = raw;
      this.SaveManifest(manifest.With(parts: parts, bodies: bodies, structures: structures), GarleZa.Loc.F<string>("Saved {0} JSON.", kind));
    }

    /// <summary>
    /// The old files' bytes are read now, and the move happens only when the returned action runs.
    /// Null means nothing to move: the old id is empty, the id is unchanged, no asset exists, or
    /// the kind is unknown.
    /// </summary>
    private Action? TakeDraftSprites(string draftId, string kind, string oldId, string newId)
    {
      if (oldId.Length == (0) || oldId == newId)
        return null;
      byte[]? sprite;
      byte[]? picture;
      byte[]? closeUp;
      switch (kind)
      {
        case "part":
          sprite = this._drafts.ReadPartSprite(draftId, oldId);
          if (sprite != null)
            return () => this._drafts.MoveItemAsset(draftId, ModLayout.PartSpritePath(oldId), ModLayout.PartSpritePath(newId), sprite);
          break;
        case "structure":
          byte[]? art = this._drafts.ReadStructureSprite(draftId, oldId);
          if (art != null)
            return () => this._drafts.MoveItemAsset(draftId, ModLayout.StructureSpritePath(oldId), ModLayout.StructureSpritePath(newId), art);
          break;
        case "body":
          picture = this._drafts.ReadBodySprite(draftId, oldId);
          closeUp = this._drafts.ReadBodyClosePicture(draftId, oldId);
          if (picture == null && closeUp == null)
            return null;
          return () =>
          {
            // The body picture and the close-up are moved independently, so either one may be
            // missing.
            if (picture != null)
              this._drafts.MoveItemAsset(draftId, ModLayout.BodyPicturePath(oldId), ModLayout.BodyPicturePath(newId), picture);
            if (closeUp == null)
              return;
            this._drafts.MoveItemAsset(draftId, ModLayout.BodyClosePicturePath(oldId), ModLayout.BodyClosePicturePath(newId), closeUp);
          };
        default:
          return null;
      }
      return null;
    }

    private void ShowPartEditor(string draftId, JsonObject existingJson, int? index)
    {
      this.ShowPartEditor(draftId, existingJson, index, (PartEditorState?) null);
    }
}
