using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

// A mod's shader overrides: full-code replacements for the game's shaders, written into
// the mod.
internal sealed partial class ModsScreenController
{
    /// <summary>The editor target for a draft's shaders: load, save and reset go to the mod,
    /// and a shader without a saved copy loads the shipped code. One target per draft.</summary>
    private ShaderLabView.Target ShaderTarget(string draftId) =>
        _shaderTargets.TryGetValue(draftId, out var target) ? target : _shaderTargets[draftId] = new ShaderLabView.Target
        {
            ParentLabel = Loc.T("EDIT MOD"),
            OnArtwork = true,
            Saved = name => _drafts.ReadShader(draftId, name)
                ?? ShaderOverrides.StockCode(name),
            HasCopy = name => _drafts.ReadShader(draftId, name) != null,
            IsRejected = _ => false,
            Apply = (tree, name, code) => SaveDraftShader(tree, draftId, name, code),
            Reset = name =>
            {
                // Deleting the copy is not enough on its own: the list refresh and reapply make
                // the mod stop using the shader.
                _drafts.DeleteShader(draftId, name);
                _mods = _store.List();
                ApplyAuthoringContext(draftId);
            },
            ApplyLabel = Loc.T("Save"),
            ResetBody = Loc.T("This mod stops replacing the shader and the saved copy is deleted."),
            LiveText = Loc.T("This mod's copy is saved."),
            AppliedText = Loc.T("Saved in this mod."),
            CheckedText = Loc.T("No errors. Save to put it in this mod."),
        };

    /// <summary>Compiles a draft's shader and stores the result: a body identical to the
    /// shipped code removes the copy instead of pinning a duplicate. Any edit reapplies the mod.</summary>
    private async Task<ShaderOverrides.CheckResult> SaveDraftShader(SceneTree tree, string draftId,
        string name, string code)
    {
        // The code is compiled before any file is touched. A failed check returns with nothing
        // written and nothing reapplied.
        ShaderOverrides.CheckResult result = await ShaderOverrides.Check(tree, name, code);
        if (!result.Ok)
            return result;
        // This is an exact string comparison. Saving the stock code unchanged leaves no copy, so
        // HasCopy becomes false. A single changed character keeps a copy.
        if (code == ShaderOverrides.StockCode(name))
            _drafts.DeleteShader(draftId, name);
        else
            _drafts.WriteShader(draftId, name, code);
        _mods = _store.List();
        ApplyAuthoringContext(draftId);
        return result;
    }

    private void AddShadersCard(VBoxContainer card, string draftId)
    {
        var shaders = _drafts.ListShaders(draftId);
        // A section header: the count and the add action above a short explanation and the list.
        card.AddChild(DraftSectionHeader(Loc.F("SHADERS ({0})", shaders.Count), Loc.T("ADD SHADER"),
            () => ShowShaderPicker(draftId)));
        card.AddChild(UiKit.BodyLabel(Loc.T(
            "Replace how the game draws something, such as the builder grid or the "
            + "engine flames, in worlds that use this mod. The main menu draws before "
            + "any world opens, so it keeps the original shaders."),
            11, AppTheme.TextSecondary));
        if (shaders.Count == 0)
        {
            card.AddChild(EmptyDraftHint(Loc.T("No shaders yet.")));
            return;
        }
        foreach (var shader in shaders)
        {
            // entry is only meaningful when known is true. Rows for unknown names use the plain
            // icon and get the UNUSED tag.
            bool known = ShaderOverrides.TryEntry(shader, out var entry);
            card.AddChild(UiKit.DetailActionRow(
                known && entry!.IsInclude ? LucideIcons.Link : LucideIcons.Sparkles,
                shader,
                known ? Loc.T("Replaces the game's shader") : Loc.T("The game has no shader with this name"),
                () => ShowShaderEditor(draftId, shader),
                known ? null : Loc.T("UNUSED"),
                AppTheme.Warning));
        }
    }

    // Adding a shader: pick a game shader that the draft doesn't replace yet.
    private void ShowShaderPicker(string draftId)
    {
        UiAudio.Instance?.PlayClick();
        var overlay = OpenEditorModal(Loc.T("ADD SHADER"), out var editor, 520, 600);
        var search = new LineEdit { PlaceholderText = Loc.T("Filter shaders") };
        UiKit.ApplySearchField(search, new Vector2(0, 40));
        editor.AddChild(search);
        var hint = UiKit.SansLabel(Loc.T("Pick a game shader to replace. The editor opens with its current code; change only what you need."),
            11, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        editor.AddChild(hint);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        editor.AddChild(list);
        // The set of shaders already replaced is read once when the picker opens. Those shaders
        // never appear in the list.
        var taken = new HashSet<string>(_drafts.ListShaders(draftId), StringComparer.Ordinal);
        // The whole list is rebuilt on every keystroke.
        search.TextChanged += _ => populate();
        populate();
        AddEditorCancelAction(overlay, Loc.T("CLOSE"));

        void populate()
        {
            // QueueFree removes the old rows at the end of the frame. The new rows are added after
            // them in the meantime.
            foreach (var child in list.GetChildren())
                child.QueueFree();
            // An empty or all-space query lists every shader that is not taken.
            string query = search.Text.Trim();
            var entries = ShaderOverrides.Entries
                .Where(e => !taken.Contains(e.Name)
                    && (query.Length == 0 || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(e => e.IsInclude).ThenBy(e => e.Name, StringComparer.Ordinal)
                .ToList();
            if (entries.Count == 0)
            {
                list.AddChild(UiKit.SansLabel(Loc.T("No matching shader."),
                    11, AppTheme.TextSecondary));
                return;
            }
            foreach (var entry in entries)
                list.AddChild(UiKit.DetailActionRow(
                    entry.IsInclude ? LucideIcons.Link : LucideIcons.Sparkles,
                    entry.Name, ShaderLabView.Describe(entry), () =>
                    {
                        // QueueFree is deferred, so GetParent still answers on the next line.
                        overlay.QueueFree();
                        // The picker sits above the shader list; the editor pushes onto it.
                        if (overlay.GetParent() == _modal)
                            _modal = null;
                        ShowShaderEditor(draftId, entry.Name);
                    }));
        }
    }

    // The editor pushes onto the draft's shader list: going back reopens the draft with that
    // list shown again.
    private void ShowShaderEditor(string draftId, string shaderName)
    {
        // This does nothing if the page slots are not built yet or the draft no longer exists.
        if (_viewSlot == null || _contentColumn == null) return;
        if (FindDraft(draftId) == null) return;
        ApplyAuthoringContext(draftId);
        _modal?.QueueFree();
        _modal = null;
        CloseCreateDraftView();
        CloseDraftEditorView();
        _contentColumn.Visible = false;
        _viewSlot.Visible = true;
        var (editorPage, page) = MountPage();
        _draftEditorPage = editorPage;
        _draftEditorId = draftId;
        _draftEditorColumn = page.Body;
        ShaderLabView.BuildEditor(_host, page.Body, shaderName,
            () =>
            {
                UiAudio.Instance?.PlayClack();
                ReopenDraftAtShaders(draftId);
            },
            () => ShowShaderEditor(draftId, shaderName),
            ShaderTarget(draftId));
    }

    /// <summary>Reopens a draft with its shaders section scrolled in.</summary>
    private void ReopenDraftAtShaders(string draftId)
    {
        var reopened = FindDraft(draftId);
        if (reopened == null) return;
        ShowDraftEditor(reopened);
        RevealDraftCard(ShadersCardName);
    }

    // Dev shortcuts: straight onto a draft's shader list, or onto one shader's editor.
    public void DevOpenDraftShaders(string? modId = null)
    {
        var mod = DevDraft(modId);
        if (mod != null)
            ReopenDraftAtShaders(mod.Manifest.Id);
    }

    public void DevOpenShaderEditor(string shaderName, string? modId = null)
    {
        var mod = DevDraft(modId);
        if (mod != null)
            ShowShaderEditor(mod.Manifest.Id, shaderName);
    }

    /// <summary>Writes tweaked stock copies of two game shaders into a draft so its shader
    /// list isn't empty, then reopens the draft at that list.</summary>
    public void DevSeedShaders(string? modId = null)
    {
        var mod = DevDraft(modId);
        if (mod == null)
            return;
        // These are written straight to the draft, with no compile check and no stock comparison.
        // The appended line keeps each copy different from stock.
        foreach (string name in new[] { "builder_grid.gdshader", "engine_plume.gdshader" })
            _drafts.WriteShader(mod.Manifest.Id,
                name, ShaderOverrides.StockCode(name) + "// tweaked\n");
        // The list is refreshed before reopening, so the new shaders show.
        _mods = _store.List();
        ReopenDraftAtShaders(mod.Manifest.Id);
    }
}
