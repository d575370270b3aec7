/*
 * Builds the Plumes tab form for bodies with ground. The form has an eruption timeline section and
 * a list of single plumes and scattered groups, with the selected entry's editor placed under its
 * row. BuildPlumes clears every cached control reference before building. RebuildPlumeList redraws
 * only the list and keeps the timeline, then refreshes the overlay and timeline. The summary
 * counts vents from the laid-out field, while the add buttons check a 64-vent cap against the
 * authored lists. A reset button appears whenever the plumes path is overridden, even when the
 * stored data cannot be read.
 */
using Godot;
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using static GarleZa.UI.AppTheme;
using static GarleZa.Loc;

namespace GarleZa.UI;

// The Plumes tab edits two parallel authored lists, single spots and scattered
// groups.
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Tab index 9 is the Plumes tab.
    /// </summary>
    private bool OnPlumesTab => _tab == 9;

    private void BuildPlumes(VBoxContainer col)
    {
        // Every cached control is dropped because the previous form's nodes are being replaced,
        // and the editor token is advanced so it differs from any value taken for the old editor.
        _plumeHost = null;
        _plumeTimeline = null;
        _plumeTimelineCaption = null;
        _plumeClockLabel = null;
        _plumeEruptingReadout = null;
        _plumeActivityTimeline = null;
        _plumeActivityReadout = null;
        _plumeFields.Clear();
        _plumeRowLabels.Clear();
        _plumeRowViews.Clear();
        _plumeEditor = null;
        _plumeEditorToken++;
        col.AddChild(UiKit.BodyLabel(T(IsMobile
            ? "Volcanoes and geysers. They show in flight, never on the map."
            : "Eruption plumes rising from the ground: volcanoes like Io's, icy geysers like " +
              "Enceladus's. They show in the flight view only, never on the map."),
            12, AppTheme.TextSecondary));
        RefreshPlumeHistoryButtons();
        // Bodies without ground stop after the caution text and leave _plumeHost null, which makes
        // RebuildPlumeList return at once.
        if (EditingGroundless())
        {
            col.AddChild(UiKit.BodyLabel(T("Stars, gas giants and black holes have no ground to " +
                "erupt from, so they have no plumes."), 12,
                AppTheme.Caution));
            return;
        }
        LoadPlumeState();
        // The timeline section goes above the list on desktop and below it on mobile.
        if (!IsMobile) BuildPlumeTimeline(BeginSection(col, T("ERUPTIONS")));
        VBoxContainer panel = BeginSection(col, T("PLUMES"));
        _plumeHost = new VBoxContainer { Name = "PlumeList", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _plumeHost.AddThemeConstantOverride("separation", Mathf.RoundToInt(S(8)));
        panel.AddChild(_plumeHost);
        BuildPlumeList();
        AddEffectHint(panel, BodyEffectHints.Plumes);
        if (IsMobile) BuildPlumeTimeline(BeginSection(col, T("ERUPTIONS")));
        RefreshPlumeOverlay();
    }

    private void RebuildPlumeList()
    {
        if (_plumeHost == null || !GodotObject.IsInstanceValid(_plumeHost)) return;
        // Stale validation errors for the old fields are cleared by path prefix before the fields
        // are rebuilt.
        ClearInputErrors("appearance.surfacePlumes.");
        _plumeFields.Clear();
        _plumeRowLabels.Clear();
        _plumeRowViews.Clear();
        _plumeEditor = null;
        _plumeEditorToken++;
        // The eruption timeline built by BuildPlumes is kept; only the activity widgets are
        // cleared for rebuilding.
        _plumeActivityTimeline = null;
        _plumeActivityReadout = null;
        ClearChildren(_plumeHost);
        BuildPlumeList();
        RefreshPlumeOverlay();
        RefreshPlumeTimeline();
    }

    private void BuildPlumeList()
    {
        VBoxContainer col = _plumeHost;
        _plumeSummary = UiKit.BodyLabel(PlumeSummaryText(),
            12, AppTheme.TextSecondary);
        _plumeSummary.Name = "PlumeSummary";
        col.AddChild(_plumeSummary);
        if (_plumeLegacy)
            col.AddChild(UiKit.BodyLabel(T("These plumes use the older evenly spaced form. They " +
                "show here as one scattered group, and your first change saves them in the new form."),
                12, AppTheme.TextSecondary));
        if (_plumeIssue is { } issue)
            col.AddChild(UiKit.BodyLabel(issue, 12, AppTheme.DangerBright));

        // Unreadable data offers only the reset, since there is no list to edit.
        if (_plumeUnreadable)
        {
            col.AddChild(UiKit.BodyLabel(T("The plumes in this draft cannot be read, so they " +
                "cannot be edited here. Reset them, or fix the file by hand."),
                12, AppTheme.TextSecondary));
            AddPlumeReset(col);
            return;
        }

        col.AddChild(UiKit.BodyLabel(IsMobile
            ? T("On the preview, tap a vent to select it; drag pins and arc ends to move them.")
            : T("Click a vent on the preview to select it. Drag a pin along the ground to move " +
                "it, and drag a group's arc or its end handles to move or resize it."),
            12, AppTheme.TextSecondary));
        col.AddChild(UiKit.SectionLabel(F("Plumes at exact places ({0})", _plumeList.Count)));
        if (_plumeList.Count == 0)
            col.AddChild(UiKit.BodyLabel(T("None yet. A plume at an exact place can carry a name, " +
                "like Pele or Loki."), 12, AppTheme.TextDim));
        for (int i = 0; i < _plumeList.Count; i++)
        {
            var item = new PlumeSelection(false, i);
            col.AddChild(PlumeRow(item));
            // The selected entry's editor is inserted directly under its row; a selection that
            // matches no row draws no editor.
            if (item == _plumeSel) col.AddChild(_plumeEditor = PlumeEditor(i, _plumeList[i]));
        }
        Button add = UiKit.OutlinedButton(T("ADD PLUME"),
            () => OpenPlumePresetPicker(PlumeSelection.None, false), LucideIcons.Plus);
        add.Name = "PlumeAdd";
        // Both add buttons are disabled once the authored plumes and groups reach 64 vents; a
        // negative SitesLeft counts the same.
        add.Disabled = SitesLeft() <= 0;
        add.TooltipText = add.Disabled
            ? F("A body can hold up to {0} vents", 64)
            : T("Add a plume where the preview is looking, from a preset");
        col.AddChild(add);

        col.AddChild(UiKit.SectionLabel(F("Scattered groups ({0})", _plumeGroups.Count)));
        if (_plumeGroups.Count == 0)
            col.AddChild(UiKit.BodyLabel(T("None yet. A scattered group places several vents by " +
                "seed, anywhere or within an arc."), 12, AppTheme.TextDim));
        for (int i = 0; i < _plumeGroups.Count; i++)
        {
            var item = new PlumeSelection(true, i);
            col.AddChild(PlumeRow(item));
            if (item == _plumeSel) col.AddChild(_plumeEditor = PlumeGroupEditor(i, _plumeGroups[i]));
        }
        Button addGroup = UiKit.OutlinedButton(T("ADD SCATTERED GROUP"),
            () => OpenPlumePresetPicker(PlumeSelection.None, true), LucideIcons.Plus);
        addGroup.Name = "PlumeAddGroup";
        addGroup.Disabled = SitesLeft() <= 0;
        addGroup.TooltipText = addGroup.Disabled
            ? F("A body can hold up to {0} vents", 64)
            : T("Add a group of vents placed by seed around where the preview is looking");
        col.AddChild(addGroup);
        AddPlumeReset(col);
    }

    private void AddPlumeReset(VBoxContainer col)
    {
        // The reset is offered only when this draft overrides the plumes path.
        if (!_model.PathOverridden(PlumesPath)) return;
        Button reset = UiKit.OutlinedButton(T("RESET PLUMES"), () =>
        {
            // Any gesture and field focus are ended before the state is replaced. The edit is
            // recorded first so the reset can be undone, and the form generation is advanced with
            // it.
            CancelPlumeGesture();
            ReleasePlumeFocus(false);
            RecordPlumeEdit();
            _plumeFormGeneration++;
            _model.ResetPath(PlumesPath);
            _plumeSel = PlumeSelection.None;
            LoadPlumeState();
            MarkDirty();
        }, LucideIcons.RotateCcw);
        reset.Name = "PlumeReset";
        reset.TooltipText = _model.HasBaseValue(PlumesPath)
            ? T("Restore the inherited plumes") : T("Remove every plume you added");
        col.AddChild(reset);
    }

    private int SitesLeft()
    {
        // The cap uses the site count of the authored lists, not the laid-out field used by the
        // summary.
        return 64
            - BodyStudioPlumeEditing.SiteCount(_plumeList, _plumeGroups);
    }

    private string PlumeSummaryText()
    {
        // Vents are counted from the laid-out field, so this total can be lower than what the
        // groups request when not every vent fits.
        int sites = PlumeLayout.Sites(_plumeField).Count;
        if (_plumeList.Count == 0 && _plumeGroups.Count == 0)
            return T("This body has no plumes.");
        return F("{0} at exact places and {1}: {2} in all, of at most {3}.",
            P(_plumeList.Count, "{0} plume", "{0} plumes"),
            P(_plumeGroups.Count, "{0} scattered group", "{0} scattered groups"),
            P(sites, "{0} vent", "{0} vents"), 64);
    }

    /// <summary>
    /// Unknown or missing preset ids read as "Custom".
    /// </summary>
    private static string PresetLabel(string id) =>
        T(PlumePresets.ById(id)?.Label ?? "Custom");

    private static string PresetText(string id) =>
        PlumePresets.ById(id) is { } preset
            ? F("{0} preset", T(preset.Label)) : T("Custom");

    private static string ActivityWord(PlumeActivity activity) =>
        activity.IsEpisodic ? T("in episodes") : T("all the time");

    private string PlumeTitle(PlumeSelection item)
    {
        if (!item.Group)
            return item.Index < _plumeList.Count && !string.IsNullOrEmpty(
                _plumeList[item.Index].Name)
                    ? _plumeList[item.Index].Name!
                    : F("Plume {0}", item.Index + 1);
        if (item.Index >= _plumeGroups.Count) return "";
        PlumeScatter group = _plumeGroups[item.Index];
        return F("{0}: {1}", PresetLabel(group.Preset),
            P(group.Count, "{0} vent", "{0} vents"));
    }

    private string PlumeDetail(PlumeSelection item)
    {
        if (!item.Group)
        {
            if (item.Index >= _plumeList.Count) return "";
            PlumeSpec plume = _plumeList[item.Index];
            return string.Join(" · ", PresetText(plume.Preset),
                F("{0} tall", PlumeLengthText(plume.Look.HeightMetres)),
                AngleUnitText(ResourceDeposits.Normalize(plume.AngleRad)),
                ActivityWord(plume.Activity));
        }
        if (item.Index >= _plumeGroups.Count) return "";
        PlumeScatter group = _plumeGroups[item.Index];
        // An arc is described only when it has a centre and is narrower than a full turn;
        // otherwise the group covers the whole body.
        string arc = group.ArcCenterRad is { } center && group.ArcWidthRad < Math.PI * 2
            ? F("{0} arc at {1}", AngleUnitText(group.ArcWidthRad),
                AngleUnitText(ResourceDeposits.Normalize(center)))
            : T("whole body");
        // placed comes from the laid-out sites, so "only N fit" appears when layout placed fewer
        // vents than requested, e.g. 8 requested and 5 placed.
        int placed = BodyStudioPlumeEditing.PlacedInGroup(PlumeLayout.Sites(_plumeField), item.Index);
        string text = string.Join(" · ", F("{0} tall", PlumeLengthText(group.Look.HeightMetres)),
            arc, ActivityWord(group.Activity));
        // Roaming is mentioned only for episodic groups.
        if (group.Roam && group.Activity.IsEpisodic) text += " · " + T("roams");
        if (placed < group.Count) text += " · " + F("only {0} fit", placed);
        return text;
    }
}
