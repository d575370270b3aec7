/*
 * Shows a modal for choosing which mods one world uses, mixing library mods with saved copies the
 * world already holds. Open resolves each current reference to a manifest, optionally preselects
 * one library mod, then draws rows through a local Refresh that rebuilds the grid from
 * dictionaries shared by every handler. On APPLY the selection is put in canonical order, unsaved
 * library picks are frozen, and the resolved content is passed to accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Searchable multi-select for mods frozen when this Sandbox is created.</summary>
public static class WorldContentPicker
{
    public static UiModal Open(Node owner, IReadOnlyList<WorldModReference> current,
        Action<WorldContentSelection> accept, string? selectLibraryModId = null, string? worldName = null)
    {
        var modal = UiModal.Open(owner, T("SELECT MODS"), 640, true, 0.72f, null, 0.65f);
        if (AppTheme.IsMobile) modal.UseCompactHeaderSpacing();
        modal.Content.AddChild(UiKit.BodyLabel(worldName is null
            ? T("Select multiple packs, with up to one replacement solar system.")
            : F("For {0}. Select multiple packs, with up to one replacement solar system.", worldName),
            11, AppTheme.TextSecondary));
        var library = new ModStore();
        var retained = new WorldModStore();
        var installed = library.List().ToDictionary(mod => mod.Manifest.Id, StringComparer.Ordinal);
        // The keys of choices are the selection. A non-null value keeps that saved copy, and null
        // means the library copy is frozen on apply.
        var choices = current.ToDictionary(mod => mod.Id, mod => mod, StringComparer.Ordinal);
        // Holds each id's starting reference, so turning a mod off and on again restores its saved
        // copy instead of switching it to the library.
        var sources = new Dictionary<string, WorldModReference?>(choices, StringComparer.Ordinal);
        var manifests = installed.ToDictionary(pair => pair.Key, pair => pair.Value.Manifest,
            StringComparer.Ordinal);
        var errors = UiKit.BodyLabel("", 11, AppTheme.Danger);
        foreach (var reference in current)
        {
            // The resolved manifest replaces the library one, so the row shows the saved copy's
            // name, kind and version. Each failure overwrites errors.Text, so only the last
            // message is shown.
            try { manifests[reference.Id] = retained.Resolve(reference, library).Manifest; }
            catch (Exception ex)
            {
                errors.Text = ex.Message;
                // The placeholder is added only when the library has no manifest for this id.
                // Otherwise the library manifest stays in place.
                if (!manifests.ContainsKey(reference.Id))
                    manifests[reference.Id] = new ModManifest
                    {
                        Id = reference.Id,
                        Name = F("{0} (unavailable)", reference.Id),
                        Version = reference.Version,
                    };
            }
        }
        if (selectLibraryModId is not null)
        {
            if (installed.TryGetValue(selectLibraryModId, out var selected))
            {
                // Only one solar-system replacement may be selected, so any other replacement is
                // dropped first. ToArray takes a snapshot because removing keys while enumerating
                // the dictionary would throw.
                if (selected.Manifest.ReplaceSolarSystem)
                    foreach (var id in choices.Keys
                                 .Where(id => manifests[id].ReplaceSolarSystem).ToArray())
                        choices.Remove(id);
                manifests[selectLibraryModId] = selected.Manifest;
                // Null in both maps makes this mod come from the library, even if the world had a
                // saved copy of it.
                choices[selectLibraryModId] = null;
                sources[selectLibraryModId] = null;
            }
            else errors.Text = T("That mod is no longer in the library. Choose from the available packs.");
        }
        errors.Visible = errors.Text.Length > 0;
        modal.Content.AddChild(errors);
        LineEdit? search = null;
        // The search field is created only for more than five manifests, so later code checks
        // search for null.
        if (manifests.Count > 5)
        {
            search = new LineEdit { PlaceholderText = T("Search installed mods") };
            UiKit.ApplyLineEdit(search, new Vector2(0, 44), 13);
            modal.Content.AddChild(search);
        }
        var rows = new GridContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        void UpdateColumns()
        {
            var size = modal.GetViewportRect().Size;
            // Two columns only on mobile in landscape with at least 600 scaled units of width. For
            // example, width 1400 at scale 2 gives 700 and two columns, but at scale 2.5 it gives
            // 560 and one column.
            var columns = AppTheme.IsMobile && size.X > size.Y && size.X / AppTheme.UiScale >= 600 ? 2 : 1;
            if (rows.Columns != columns) rows.Columns = columns;
        }
        modal.Resized += UpdateColumns;
        UpdateColumns();
        rows.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        rows.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        modal.Content.AddChild(rows);
        var status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        modal.Content.AddChild(status);
        void Refresh()
        {
            // Every state change calls Refresh, which discards all rows and rebuilds them, so rows
            // never hold stale state.
            foreach (var child in rows.GetChildren(false)) { rows.RemoveChild(child); child.QueueFree(); }
            var filter = search?.Text.Trim() ?? "";
            // Solar-system replacements come first, then names sorted case-insensitively.
            foreach (var pair in manifests
                         .OrderBy(pair => pair.Value.ReplaceSolarSystem ? 0 : 1)
                         .ThenBy(pair => pair.Value.Name, StringComparer.OrdinalIgnoreCase))
            {
                var id = pair.Key;
                var manifest = pair.Value;
                if (filter.Length > 0 && !manifest.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && !id.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                // Clicking the card flips the current selection through the same handler as the
                // toggle.
                var row = UiKit.RowCard(() => OnToggled(!choices.ContainsKey(id)));
                row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                var body = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
                row.AddChild(body);
                var toggle = new UiToggle { ButtonPressed = choices.ContainsKey(id), TooltipText = manifest.Name };
                body.AddChild(toggle);
                var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                body.AddChild(content);
                content.AddChild(UiKit.BodyLabel(manifest.Name, 14, AppTheme.TextPrimary));
                var source = choices.TryGetValue(id, out var pinned) && pinned is not null
                    ? F("Saved copy · v{0}", pinned.Version) : F("Library · v{0}", manifest.Version);
                var kind = manifest.ReplaceSolarSystem ? T("Solar system") : T("Content pack");
                content.AddChild(UiKit.BodyLabel(F("{0} · {1}", kind, source), 11, AppTheme.TextSecondary));
                // The reload button appears only for a selected saved copy that also has a library
                // version to switch to.
                if (choices.ContainsKey(id) && pinned is not null && installed.ContainsKey(id))
                {
                    var update = UiKit.IconButton(LucideIcons.RotateCw, () =>
                    {
                        choices[id] = null;
                        sources[id] = null;
                        // Swapping the manifest lets the row show the library copy's kind and
                        // version after Refresh.
                        manifests[id] = installed[id].Manifest;
                        Refresh();
                    });
                    update.TooltipText = T("Use the current library copy in this world");
                    body.AddChild(update);
                }
                void OnToggled(bool on)
                {
                    if (on)
                    {
                        if (manifest.ReplaceSolarSystem)
                            foreach (var key in choices.Keys.Where(key => manifests[key].ReplaceSolarSystem).ToArray())
                                choices.Remove(key);
                        // Restores the starting saved copy when there is one, and otherwise null
                        // for the library copy.
                        choices[id] = sources.GetValueOrDefault(id);
                    }
                    else choices.Remove(id);
                    errors.Text = "";
                    errors.Visible = false;
                    Refresh();
                }
                toggle.Toggled += OnToggled;
                rows.AddChild(row);
            }
            // Shown only when nothing is known at all. A filter that hides every row shows no
            // message.
            if (manifests.Count == 0)
                rows.AddChild(UiKit.BodyLabel(T("No mods installed. Import or create one from the MODS library."),
                    13, AppTheme.TextSecondary));
            // Counts the whole selection, including rows hidden by the search filter.
            status.Text = choices.Count == 0
                ? T("No mods · Stock solar system and parts")
                : P(choices.Count, "{0} mod selected · Only this Sandbox is affected",
                    "{0} mods selected · Only this Sandbox is affected");
        }
        if (search is not null) search.TextChanged += _ => Refresh();
        Refresh();
        modal.Content.AddChild(UiKit.ActionRow(LucideIcons.RotateCcw, T("Clear selected mods"), () =>
        {
            // sources is left as it is, so selecting a mod again still restores its saved copy.
            choices.Clear();
            errors.Text = "";
            errors.Visible = false;
            Refresh();
        }));
        modal.AddAction(T("CANCEL"), modal.Close);
        modal.AddAction(T("APPLY"), () =>
        {
            try
            {
                var references = new List<WorldModReference>();
                // Every selected id has a manifest entry, because current ids and the preselected
                // id were all added to manifests.
                foreach (var id in WorldModOrder.Canonical(choices.Keys.Select(key => (key, manifests[key]))))
                    references.Add(choices[id] ?? retained.Freeze(installed[id]));
                accept(WorldContent.Resolve(references, library, retained));
                modal.Close();
            }
            catch (Exception ex)
            {
                // On failure the modal stays open and accept is not called.
                errors.Text = ex.Message;
                errors.Visible = true;
                // Scrolls to the top so the error label above the rows is visible.
                modal.Scroll.ScrollVertical = 0;
            }
        }, true);
        return modal;
    }
}
