using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using GarleZa.Core.Rocket.Parts;
using Control = Godot.Control;
using Mathf = Godot.Mathf;
using ShaderOverrides = GarleZa.Engine.ShaderOverrides;
using DeepSkyEditing = GarleZa.Mods.DeepSkyEditing;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonValue = System.Text.Json.Nodes.JsonValue;
using ModManifest = GarleZa.Mods.ModManifest;

namespace GarleZa.UI;

/// <summary>
/// The Mods workshop screen: its local state (the draft being edited, the installed
/// list) and its browse/detail/confirm flow.
/// </summary>
internal sealed partial class ModsScreenController
{
    /// <summary>
    /// Re-reads the typical galaxy from the live entry (falling back to the saved JSON),
    /// releases the old section bindings and rebuilds the size and look sections against it.
    /// </summary>
    private HashSet<string> RebuildGalaxySizeAndLook(DeepSkyEditorSession session, VBoxContainer size, VBoxContainer look,
        HashSet<string> sectionPaths)
    {
        var form = session.Form;
        // A failed parse leaves parsed null, so the saved JSON is tried next. typical stays null
        // if both fail or if the result is not a GalaxyDef, and the sections are built with that
        // null.
        DeepSkyEditing.TryParse(DeepSkyKind.Galaxy, form.LiveEntry(GalaxyTypicalDials), out var parsed, out _);
        if (parsed is null)
            DeepSkyEditing.TryParse(DeepSkyKind.Galaxy, form.Json, out parsed, out _);
        var typical = parsed as GalaxyDef;
        // The previous section's bindings are released before its controls are cleared.
        // form.Section returns the paths the rebuild binds, and the caller passes them back here
        // next time.
        form.Release(sectionPaths);
        ClearChildren(size);
        ClearChildren(look);
        return form.Section(() => BuildGalaxySizeAndLook(session, size, look, typical));
    }

    /// <summary>
    /// The <c>look</c> section of a nebula's editor, with the kind's own look as the reference.
    /// </summary>
    private void BuildGalaxyLook(DeepSkyEditorSession session, VBoxContainer look)
    {
        look.AddChild(UiKit.SectionLabel(Loc.T("LOOK")));
        look.AddChild(UiKit.BodyLabel(Loc.T("Untouched values keep the look of the nebula's kind."),
            fontSize: 11, color: AppTheme.TextSecondary));
        look.AddChild(FormPicker(session.Form, "look.shape", Loc.T("Shape"), NebulaShapes, false, null));
        look.AddChild(FormColour(session, "look.primary", Loc.T("Main color")));
        look.AddChild(FormColour(session, "look.secondary", Loc.T("Second color")));

        // The kind's own look gives each dial and count its reference value. The seed has none.
        var kindLook = NebulaLook.ForKind(session.Form.NebulaKind());
        look.AddChild(FormDial(session.Form, "look.secondaryShare", Loc.T("Second color share"), kindLook.SecondaryShare, false));
        look.AddChild(FormDial(session.Form, "look.brightness", Loc.T("Brightness"), kindLook.Brightness, false));
        look.AddChild(FormDial(session.Form, "look.turbulence", Loc.T("Turbulence"), kindLook.Turbulence, false));
        look.AddChild(FormDial(session.Form, "look.dust", Loc.T("Dust lanes"), kindLook.Dust, false));
        look.AddChild(FormDial(session.Form, "look.cavity", Loc.T("Cavity"), kindLook.Cavity, false));
        look.AddChild(FormDial(session.Form, "look.completeness", Loc.T("Shell completeness"), kindLook.Completeness, false));
        look.AddChild(FormDial(session.Form, "look.coreStar", Loc.T("Hot star glow"), kindLook.CoreStar, false));
        look.AddChild(FormDial(session.Form, "look.backdrop", Loc.T("Starlight behind"), kindLook.Backdrop, false));
        look.AddChild(FormDial(session.Form, "look.waist", Loc.T("Waist"), kindLook.Waist, false));
        look.AddChild(FormDial(session.Form, "look.bulb", Loc.T("Bowl"), kindLook.Bulb, false));
        look.AddChild(FormNumber(session, "look.pillars", Loc.T("Pillars (0–8)"), false, true, kindLook.Pillars));
        look.AddChild(FormNumber(session, "look.spokes", Loc.T("Dark spokes (0–8)"), false, true, kindLook.Spokes));
        look.AddChild(FormNumber(session, "look.shells", Loc.T("Shells (1–3)"), false, true, kindLook.Shells));
        look.AddChild(FormNumber(session, "look.seed", Loc.T("Pattern seed"), false, true, null));
    }

    /// <summary>
    /// Rebuilds the placement fields for the form's current way of giving a position.
    /// </summary>
    private void BuildDeepSkyPlacementPage(DeepSkyEditorSession session, VBoxContainer fields)
    {
        var form = session.Form;
        // Children are removed from the tree immediately, because QueueFree frees them only later.
        // This leaves the new fields as the only children.
        foreach (var stale in fields.GetChildren().ToList())
        {
            fields.RemoveChild(stale);
            stale.QueueFree();
        }
        // Placement bindings are rebuilt with the fields, so none are left pointing at removed
        // controls.
        form.PlacementBindings.Clear();

        // The distance label states the upper limit, formatted as "1e13".
        var distanceUnit = Loc.F("Distance (light-years, up to {0:0.#e0})", 1e13);
        switch (form.PlacementForm)
        {
            // Form 0 is galactic and form 1 is equatorial, and both take a distance. Any other
            // value gives map X/Y only.
            case 0:
                fields.AddChild(FormPlacementNumber(session, "galacticLongitudeDeg", Loc.T("Galactic longitude (°)")));
                fields.AddChild(FormPlacementNumber(session, "galacticLatitudeDeg", Loc.T("Galactic latitude (°)")));
                fields.AddChild(FormPlacementNumber(session, "distanceLightYears", distanceUnit));
                break;
            case 1:
                fields.AddChild(FormPlacementNumber(session, "rightAscensionDeg", Loc.T("Right ascension (°)")));
                fields.AddChild(FormPlacementNumber(session, "declinationDeg", Loc.T("Declination (°)")));
                fields.AddChild(FormPlacementNumber(session, "distanceLightYears", distanceUnit));
                break;
            default:
                fields.AddChild(FormPlacementNumber(session, "xLightYears", Loc.T("Map X (light-years)")));
                fields.AddChild(FormPlacementNumber(session, "yLightYears", Loc.T("Map Y (light-years)")));
                break;
        }
    }

    private void SwitchPlacementForm(DeepSkyEditorSession session, VBoxContainer fields, UiChoiceRow choice, int[] options, int index)
    {
        choice.Control.Selected = index;
        session.Form.SwitchPlacement(options[index]);
        BuildDeepSkyPlacementPage(session, fields);
        // Notified after the rebuild, so listeners see the new form's fields.
        session.Form.NotifyEdited();
    }

    private void RequestPlacementForm(DeepSkyEditorSession session, VBoxContainer fields, UiChoiceRow choice, int[] options, int index)
    {
        var form = session.Form;
        if (!form.PlacementChanged) { SwitchPlacementForm(session, fields, choice, options, index); return; }
        // While placement values are edited, the choice is set back to the current form until the
        // guard confirms. SwitchPlacementForm then sets it to the new index.
        choice.Control.Selected = Array.IndexOf(options, form.PlacementForm);
        GuardDeepSkyEdits(form, () => SwitchPlacementForm(session, fields, choice, options, index));
    }

    /// <summary>
    /// Switches the stock part picker between its copy and template tabs by reopening it.
    /// </summary>
    private void SwitchStockPartTab(UiModal overlay, string draftId, bool copyMode, int tab)
    {
        // Tab 0 is copy mode. Picking the tab already shown does nothing.
        if ((tab == 0) == copyMode) return;
        overlay.QueueFree();
        // _modal is cleared only if it still refers to this overlay, so a modal opened since then
        // is left alone.
        if (ReferenceEquals(_modal, overlay)) _modal = null;
        ShowStockPartPicker(draftId, tab == 0);
    }

    /// <summary>
    /// Shows only the stock parts whose id or name holds the search text.
    /// </summary>
    private static void FilterStockParts(LineEdit search, List<(Control Row, PartThumbnail Thumbnail, PartDef Part)> rows, Label empty)
    {
        var query = search.Text.Trim();
        var shown = 0;
        foreach (var (row, _, part) in rows)
        {
            // An empty query shows every part.
            var matches = query.Length == 0
                || part.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                || part.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
            row.Visible = matches;
            if (matches) shown++;
        }
        // The message is refreshed on every filter but shown only when no row matches.
        empty.Text = Loc.F("No stock part matches “{0}”.", query);
        empty.Visible = shown == 0;
    }

    /// <summary>
    /// Fills in a few part thumbnails per frame while the picker stays open.
    /// </summary>
    private static void LoadStockPartThumbnails(UiModal overlay, List<(Control Row, PartThumbnail Thumbnail, PartDef Part)> rows, int next)
    {
        // Ends the deferred chain once the picker is closed or queued for freeing, so no batch
        // touches thumbnails that are being freed.
        if (!GodotObject.IsInstanceValid(overlay) || overlay.IsQueuedForDeletion()) return;
        // Each batch covers at most PartThumbnailsPerFrame rows. If that were 4 with 10 rows, the
        // batches would be 0–3, 4–7 and 8–9.
        var end = Math.Min(rows.Count, next + PartThumbnailsPerFrame);
        for (; next < end; next++)
            rows[next].Thumbnail.Part = rows[next].Part;
        if (next < rows.Count)
            Callable.From(() => LoadStockPartThumbnails(overlay, rows, end)).CallDeferred();
    }

    /// <summary>
    /// Opens the part editor on a picked stock part, as a copy or as the part to edit.
    /// </summary>
    private void PickStockPart(UiModal overlay, string draftId, bool copyMode, PartDef def)
    {
        overlay.QueueFree();
        if (ReferenceEquals(_modal, overlay)) _modal = null;
        // The part goes in a different argument slot for copying than for editing.
        if (copyMode)
        {
            ShowPartEditor(draftId, null, null, null, null, null, def, null);
            return;
        }
        ShowPartEditor(draftId, null, null, null, null, def, null, null);
    }

    private static bool HasId(JsonObject body, string id) => JsonString(body, "id") == id;

    private static bool HasId(BodyDef body, string id) => body.Id == id;

    /// <summary>
    /// A missing id, or one that is not a value node, never equals a non-null id.
    /// </summary>
    private static bool PatchHasId(JsonObject patch, string id) => (patch["id"] as JsonValue)?.ToString() == id;

    /// <summary>
    /// The text a choice button shows: the chosen option's label, the stored value when no
    /// option matches it, or the kind's default when nothing is stored.
    /// </summary>
    private static string ChoiceButtonText((string Value, string Label)[] options, DeepSkyForm.Binding binding)
    {
        // FirstOrDefault on a tuple array returns a default tuple with a null Label, so a null
        // label means no option holds the stored value.
        var label = options.FirstOrDefault(option => option.Value == binding.Value).Label;
        if (label is not null) return Loc.T(label);
        // A stored value that matches no option is shown as is, not localised.
        return binding.Value ?? Loc.T("Default for the kind");
    }

    /// <summary>
    /// The list behind a choice button; picking an entry stores it in the binding.
    /// </summary>
    private void OpenChoicePicker(DeepSkyForm form, DeepSkyForm.Binding binding, (string Value, string Label)[] options,
        string label, Button button, bool required, Action? onChanged)
    {
        var picker = UiModal.Open(_host, label.ToUpperInvariant(), 420f);
        picker.CloseOnBackdropTap = true;

        void choose(string? chosen)
        {
            // changed is taken before the value is overwritten. The form is told of every pick,
            // but onChanged runs only when the value differs.
            var changed = binding.Value != chosen;
            binding.Value = chosen;
            button.Text = ChoiceButtonText(options, binding);
            picker.Close();
            form.NotifyEdited();
            if (changed) onChanged?.Invoke();
        }

        // A required choice offers no "default" row. When nothing is stored, the default row
        // carries the check mark.
        if (!required)
            picker.Content.AddChild(UiKit.ActionRow(
                binding.Value == null ? LucideIcons.CircleCheck : LucideIcons.RotateCcw,
                Loc.T("Default for the kind"), () => choose(null)));
        foreach (var (value, optionLabel) in options)
            picker.Content.AddChild(UiKit.ActionRow(
                value == binding.Value ? LucideIcons.CircleCheck : LucideIcons.Circle,
                Loc.T(optionLabel), () => choose(value)));
    }

    /// <summary>
    /// Lists the engine's shaders that match the search text; the ones the draft already
    /// replaces carry a badge.
    /// </summary>
    private void FillShaderList(VBoxContainer list, LineEdit search, UiModal overlay, string draftId, HashSet<string> taken)
    {
        // The old rows are detached at once so the fresh list is built alone. Freeing waits for
        // the frame to end.
        while (list.GetChildCount() > 0)
        {
            var stale = list.GetChild(0);
            list.RemoveChild(stale);
            stale.QueueFree();
        }
        var query = search.Text.Trim();
        var shown = 0;
        foreach (var entry in ShaderOverrides.Entries)
        {
            // An empty query lists every shader.
            if (query.Length > 0 && !entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            shown++;
            var shader = entry.Name;
            list.AddChild(UiKit.DetailActionRow(entry.IsInclude ? LucideIcons.Link : LucideIcons.Sparkles, shader,
                entry.IsInclude ? Loc.T("Shared code used by other shaders") : Loc.T("Shader"),
                () => OpenListedShader(overlay, draftId, shader),
                taken.Contains(shader) ? Loc.T("REPLACED") : null, AppTheme.Success));
        }
        if (shown == 0)
        {
            var none = UiKit.SansLabel(Loc.F("No shader matches “{0}”.", query), 11, AppTheme.TextSecondary);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            list.AddChild(none);
        }
    }

    private void OpenListedShader(UiModal overlay, string draftId, string shader)
    {
        overlay.QueueFree();
        if (ReferenceEquals(_modal, overlay)) _modal = null;
        ShowShaderEditor(draftId, shader);
    }

    private void ReturnToDraft(string draftId)
    {
        // The click sound is skipped when no audio instance exists.
        UiAudio.Instance?.PlayClack();
        ReopenDraft(draftId);
    }

    /// <summary>
    /// A named card in the star system editor, returning the column its rows go in.
    /// </summary>
    private static VBoxContainer AddSystemSection(VBoxContainer content, string name)
    {
        var card = UiKit.Card(18f, 16f);
        card.Name = name;
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Spacing is scaled by the theme and rounded to whole pixels.
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        card.AddChild(body);
        content.AddChild(card);
        return body;
    }

    /// <summary>
    /// A missing object, a missing key or a non-value node all give an empty string.
    /// </summary>
    private static string StellarText(JsonObject? stellar, string key) =>
        stellar?[key] is JsonValue value ? value.ToString() : "";

    /// <summary>
    /// Fills the star's fields from a main-sequence spectral type (the typed one, else the star's own).
    /// </summary>
    private void FillStarFromSpectralType(LineEdit spectral, StarSystemDef star, LineEdit temperature, LineEdit mass,
        LineEdit radius, LineEdit luminosity)
    {
        // Typed text takes precedence. An empty or blank field falls back to the star's own type.
        var type = spectral.Text.Trim().Length > 0 ? spectral.Text.Trim() : star.Star.SpectralType;
        var parameters = DwarfSequence.Default.AtSpectralType(type);
        if (parameters is null)
        {
            ShowMessage(Loc.T("UNKNOWN SPECTRAL TYPE"), Loc.T("Use a main-sequence type such as G2V, K5V, M4V or A0V."));
            return;
        }
        // The field is overwritten with the type as the sequence returns it.
        spectral.Text = parameters.SpectralType;
        (temperature.Text, mass.Text, radius.Text, luminosity.Text) = StarSystemEditing.StarText(parameters);
    }

    /// <summary>
    /// Saves the star's typed values, and its moved place when the system can be placed.
    /// </summary>
    private void SaveSystemStar(string draftId, string systemId, LineEdit name, LineEdit spectral, LineEdit temperature,
        LineEdit mass, LineEdit radius, LineEdit luminosity, LineEdit soi, Vec2D? placedAt, LineEdit? longitude, LineEdit? distance)
    {
        var draft = FindDraft(draftId);
        if (draft is null) return;
        if (!StarSystemEditing.TryEditStar(draft.Manifest, systemId, name.Text, spectral.Text, temperature.Text, mass.Text,
                radius.Text, luminosity.Text, soi.Text, out var updated, out var error))
        {
            ShowMessage(Loc.T("INVALID STAR VALUE"), error);
            return;
        }
        // Placement is saved only when a position and both place fields are present. An invalid
        // place aborts the whole save, including the star values.
        if (placedAt is { } at && longitude is not null && distance is not null)
        {
            if (!StarSystemEditing.TryEditedPlacement(at, longitude.Text, distance.Text, out var moved, out var placeError))
            {
                ShowMessage(Loc.T("INVALID PLACE"), placeError);
                return;
            }
            // The moved placement is written into the system's own edit layer.
            updated = StarSystemEditing.WithLayer(updated, systemId, edit => edit["placement"] = moved);
        }
        CommitSystemChange(draftId, systemId, updated);
    }

    private void CommitSystemManifest(string draftId, string systemId, ModManifest manifest) =>
        CommitDraft(draftId, manifest, () => ShowStarSystemEditor(draftId, systemId));

    private void RemoveSystemEdits(string draftId, string systemId, ModManifest updated,
        IReadOnlyList<StarSystemEditDrop> orphans) =>
        CommitSystemManifest(draftId, systemId, StarSystemEditing.WithoutEdits(updated, systemId, orphans));

    /// <summary>
    /// Starts a new planet around the system's root body, asking first what to do with an
    /// unfinished body in the studio.
    /// </summary>
    private void StartSystemPlanet(string draftId, string systemId, string slot, string rootId)
    {
        // The first action continues with the unfinished body. The second opens a new planet
        // around the root only if discarding succeeded.
        AskAboutUnfinishedBody(draftId, slot,
            () => OpenSystemBodyStudio(draftId, systemId, null, null, false, false),
            discard =>
            {
                if (discard()) OpenSystemBodyStudio(draftId, systemId, null, rootId, false, false);
            });
    }

    /// <summary>
    /// Starts a new moon, asking first what to do with an unfinished body in the studio,
    /// then which body it circles.
    /// </summary>
    private void StartSystemMoon(string draftId, string systemId, string slot, IReadOnlyList<BodyDef> bodies)
    {
        AskAboutUnfinishedBody(draftId, slot,
            () => OpenSystemBodyStudio(draftId, systemId, null, null, false, false),
            discard => PickParentForMoon(draftId, systemId, bodies, discard));
    }

    private void EditSystemBody(string draftId, string systemId, BodyDef body) =>
        OpenSystemBodyStudio(draftId, systemId, body.Id, null, false, false);

    private void RestoreSystemBody(string draftId, string systemId, string bodyId, IReadOnlyList<BodyDef> baseBodies)
    {
        var draft = FindDraft(draftId);
        if (draft is null) return;
        // The body is reset against the given base bodies and the result is committed, which
        // reopens the system editor.
        CommitSystemManifest(draftId, systemId,
            StarSystemEditing.RestoreBody(draft.Manifest, systemId, bodyId, baseBodies));
    }

    /// <summary>
    /// Lets the player pick a catalogue entry on the map to place a new deep-sky object near.
    /// </summary>
    private void PickNearPlace(Label nearLabel, Action<Vec2D> placed)
    {
        PickDeepSkyPlace(entry =>
        {
            // The position is handed on before the label names the picked entry.
            placed(entry.PositionLightYears);
            nearLabel.Text = Loc.F("Near: {0}", entry.Name);
        });
    }
}
