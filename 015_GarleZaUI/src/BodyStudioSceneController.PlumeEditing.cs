/*
 * Edits a body's surface plumes, held as single plumes in _plumeList and scattered groups in
 * _plumeGroups, with _plumeSel naming the one being edited. Changes go through EditPlume or
 * EditGroup. Each skips a result equal to the current record, records an undo snapshot of the
 * plumes JSON, swaps in the new record, then calls AfterPlumeEdit. That runs WritePlumes, which
 * serializes both lists into the model, and refreshes the editor, row labels, overlay and
 * timeline. Changing the selection rebuilds the inline editor under the chosen row once a
 * zero-length timer fires. Undo and redo restore a JSON snapshot and reload the lists.
 */
using System;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using Godot;
namespace GarleZa.UI;
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// UpdatePlumeInclude sets this and _plumeShownClock back to these starting values on every
    /// selection or data change.
    /// </summary>
    private int _plumeShownActive = -1;
    private long _plumeShownClock = long.MinValue;

    /// <summary>
    /// Builds a labelled colour input with a swatch and a danger-coloured note underneath. The
    /// selection, the form generation and an error key are captured at build time and handed to a
    /// PlumeColorField, which handles typing, submit, focus loss and swatch picks.
    /// </summary>
    private Control PlumeColorRow(
        string name,
        string label,
        uint argb,
        Action<uint> set)
    {
        var row = NewFieldRow(label, false, out var editBox, out _);
        var edit = new LineEdit
        {
            Name = $"Plume{name}",
            Text = BodyFieldText.Color(argb, false),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(edit, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 36f), 12, true);
        // The key starts with PlumesPath and a dot, the same prefix that RemovePlumeEditor and
        // AfterPlumeHistoryMove pass to ClearInputErrors, so this field's errors are cleared when
        // the editor closes or history moves.
        var errorKey = $"{PlumesPath}.{_plumeSel.Key}.{name}";
        var note = PlumeHintLabel("");
        UiThemeBinding.AddUiColorOverride(
            note,
            new StringName("font_color"),
            AppTheme.DangerBright);
        // Copied into locals so the field keeps the selection and generation it was built with,
        // even after _plumeSel or _plumeFormGeneration change later.
        var owner = _plumeSel;
        var generation = _plumeFormGeneration;
        // Typing applies a readable colour; submit, focus loss and a swatch pick settle it.
        var field = new PlumeColorField
        {
            edit = edit, controller = this, owner = owner, generation = generation,
            errorKey = errorKey, label = label, note = note, set = set,
        };
        edit.TextChanged += field.Apply;
        edit.TextSubmitted += field.OnTextSubmitted;
        edit.FocusExited += field.Settle;
        editBox.AddChild(edit);
        // A swatch pick goes through the same Apply handler as typing.
        AddColorSwatch(editBox, edit, label, field.Apply, false);
        EndFieldRow(editBox, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40f)), null);
        var wrap = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Zero separation keeps the error note tight against the input row.
        wrap.AddThemeConstantOverride("separation", 0);
        wrap.AddChild(row);
        wrap.AddChild(PlumeUnderInput(note));
        return wrap;
    }

    /// <summary>
    /// Bounds-checked lookup that returns null for -1 or a stale index, e.g. index 3 when the list
    /// holds 3 plumes; every caller bails out on null.
    /// </summary>
    private PlumeSpec CurrentPlume(int index)
    {
        return index >= 0 && index < _plumeList.Count ? _plumeList[index] : null;
    }

    private PlumeScatter CurrentGroup(int index)
    {
        return index >= 0 && index < _plumeGroups.Count ? _plumeGroups[index] : null;
    }

    /// <summary>
    /// Returns null when the selection points past the end of its list.
    /// </summary>
    private PlumeLook SelectedLook()
    {
        return _plumeSel.Group
            ? CurrentGroup(_plumeSel.Index)?.Look
            : CurrentPlume(_plumeSel.Index)?.Look;
    }

    private PlumeActivity SelectedActivity()
    {
        return _plumeSel.Group
            ? CurrentGroup(_plumeSel.Index)?.Activity
            : CurrentPlume(_plumeSel.Index)?.Activity;
    }

    /// <summary>
    /// Applies a pure transform to one plume. PlumeSpec is used with `with`, and `==` on a record
    /// compares members, so a change that yields an equal record writes nothing and records no
    /// history.
    /// </summary>
    private void EditPlume(
        int index,
        Func<PlumeSpec, PlumeSpec> change,
        string coalesceKey,
        bool rebuild = false)
    {
        var current = CurrentPlume(index);
        if (current == null)
        {
            return;
        }
        var next = change(current);
        if (next == current)
        {
            return;
        }
        // The plume index is prefixed to the key, so repeated edits of one field on plume 2 share
        // "plume2.<key>" and stay apart from the same field on another plume; a null key passes
        // through as null.
        RecordPlumeEdit(coalesceKey == null ? null : $"plume{index}.{coalesceKey}");
        _plumeList[index] = next;
        AfterPlumeEdit(rebuild);
    }

    private void EditGroup(
        int index,
        Func<PlumeScatter, PlumeScatter> change,
        string coalesceKey,
        bool rebuild = false)
    {
        var current = CurrentGroup(index);
        if (current == null)
        {
            return;
        }
        var next = change(current);
        if (next == current)
        {
            return;
        }
        // Prefixed with "group" so a group and a plume at the same index never share a coalescing
        // key.
        RecordPlumeEdit(coalesceKey == null ? null : $"group{index}.{coalesceKey}");
        _plumeGroups[index] = next;
        AfterPlumeEdit(rebuild);
    }

    /// <summary>
    /// Routes a look change to whichever list the selection refers to, without rebuilding the
    /// editor.
    /// </summary>
    private void EditLook(
        Func<PlumeLook, PlumeLook> change,
        string coalesceKey)
    {
        if (_plumeSel.Group)
        {
            EditGroup(_plumeSel.Index,
                g => g with { Look = change(g.Look) }, coalesceKey);
        }
        else
        {
            EditPlume(_plumeSel.Index,
                p => p with { Look = change(p.Look) }, coalesceKey);
        }
    }

    private void EditActivity(
        Func<PlumeActivity, PlumeActivity> change,
        string coalesceKey,
        bool rebuild = false)
    {
        if (_plumeSel.Group)
        {
            EditGroup(_plumeSel.Index,
                g =>
                {
                    var activity = change(g.Activity);
                    // Roam is kept only when the new activity is episodic, so a group set to
                    // steady also stops roaming in the same record.
                    return g with
                    {
                        Activity = activity,
                        Roam = g.Roam && activity.IsEpisodic,
                    };
                }, coalesceKey, rebuild);
        }
        else
        {
            EditPlume(_plumeSel.Index,
                p => p with { Activity = change(p.Activity) }, coalesceKey, rebuild);
        }
    }

    /// <summary>
    /// A mode switch breaks coalescing so it becomes its own undo step, and passes rebuild true so
    /// the editor is rebuilt rather than refreshed field by field.
    /// </summary>
    private void SetPlumeActivityMode(bool episodic)
    {
        _plumeHistory.BreakCoalescing();
        EditActivity(a =>
        {
            // Returning the same activity makes EditPlume or EditGroup see an equal record and
            // skip the write.
            if (a.IsEpisodic == episodic)
            {
                return a;
            }
            // Choosing Steady means Steady. Turning episodic off for a grouped plume clears Roam
            // in the same event so the saved data stays coherent.
            if (!episodic)
            {
                return PlumeActivity.Steady;
            }
            // Choosing Episodic grants the preset's own rhythm when it has one.
            var preset = PlumePresets.ById(_plumeSel.Group
                ? CurrentGroup(_plumeSel.Index)?.Preset
                : CurrentPlume(_plumeSel.Index)?.Preset);
            // Falls back to a default episodic activity when the preset is unknown or its own
            // activity is steady.
            return preset?.Activity is { IsEpisodic: true } ? preset.Activity
                : new PlumeActivity { Mode = PlumeActivityMode.Episodic };
        }, null, true);
    }

    private void SetGroupSpread(int index, bool arc)
    {
        if (CurrentGroup(index) == null)
        {
            return;
        }
        _plumeHistory.BreakCoalescing();
        // Without an ore body the arc centre defaults to angle 0.0.
        var center = OreBody() is { } body
            ? ViewCenterAngle(body)
            : 0.0;
        // With arc set, the group gathers into an arc around its centre (the view centre when it
        // has none); without it, it spreads over the whole body.
        EditGroup(index, new PlumeArcToggle { arc = arc, center = center }.Apply, null, true);
    }

    /// <summary>
    /// Always writes first, so the refreshes read the new data. The rebuild branch has no timeline
    /// call because BuildPlumeEditor ends with RefreshPlumeTimeline once it adds an editor.
    /// </summary>
    private void AfterPlumeEdit(bool rebuild)
    {
        WritePlumes();
        if (rebuild)
        {
            BuildPlumeEditor();
            RefreshPlumeRowLabels();
            RefreshPlumeOverlay();
        }
        else
        {
            RefreshPlumeFields();
            RefreshPlumeRowLabels();
            RefreshPlumeOverlay();
            RefreshPlumeTimeline();
        }
    }

    /// <summary>
    /// Reselecting the current item does nothing. Otherwise focus is released with commit while the
    /// old editor is still in the tree, then the selection and include filter change even when the
    /// list host is gone.
    /// </summary>
    private void SelectPlume(PlumeSelection item, bool scrollList = false)
    {
        if (item == _plumeSel)
        {
            return;
        }
        ReleasePlumeFocus(true);
        _plumeHistory.BreakCoalescing();
        var previous = _plumeSel;
        _plumeSel = item;
        UpdatePlumeInclude();
        if (_plumeHost == null || !GodotObject.IsInstanceValid(_plumeHost))
        {
            return;
        }
        StylePlumeRow(previous, false);
        StylePlumeRow(item, true);
        var old = _plumeEditor;
        if (old != null && GodotObject.IsInstanceValid(old)
            && _plumeRowViews.TryGetValue(item, out var anchor)
            && GodotObject.IsInstanceValid(anchor.Item1)
            && old.GetIndex() < anchor.Item1.GetIndex())
        {
            // The editor only ever opens below its own row. When that row is above the row the
            // user clicked, closing it would otherwise slide the list under their finger.
            for (Node parent = _plumeHost.GetParent(); parent != null; parent = parent.GetParent())
            {
                if (parent is ScrollContainer scroll)
                {
                    // Scrolls up by the closing editor's height plus the list separation, e.g. a
                    // 300 px editor with gap 8 takes ScrollVertical from 500 to 192, clamped at 0.
                    var gap = _plumeHost.GetThemeConstant("separation");
                    scroll.ScrollVertical = System.Math.Max(0,
                        scroll.ScrollVertical - Mathf.RoundToInt(old.Size.Y + gap));
                    break;
                }
            }
        }
        RemovePlumeEditor();
        RefreshPlumeOverlay();
        RefreshPlumeTimeline();
        if (!item.Any)
        {
            return;
        }
        // Every selection bumps the token, so a deferred build from an earlier click sees a newer
        // token or a different selection and does nothing.
        var token = ++_plumeEditorToken;
        _host.GetTree().CreateTimer(0.0).Timeout += () =>
        {
            if (token != _plumeEditorToken || _plumeSel != item)
            {
                return;
            }
            BuildPlumeEditor();
            // Unless scrollList is set, the row is scrolled to only when its editor would extend
            // past the bottom of the view.
            ScrollToPlumeRow(item, onlyWhenHidden: !scrollList);
        };
    }

    // Rows indicate the selection themselves: a panel around it, and the row's ordinary text
    // colour everywhere else. That keeps the list calm and keeps contrast predictable.
    private void StylePlumeRow(PlumeSelection item, bool selected)
    {
        if (!item.Any || !_plumeRowViews.TryGetValue(item, out var view)
            || !GodotObject.IsInstanceValid(view.Item1))
        {
            return;
        }
        view.Item1.Configure(selected
            ? KeycapChrome.Variant.Accent
            : KeycapChrome.Variant.RowCard,
            2f, 12f, 8f);
        // The tuple's third item takes the primary text colour and the second item the secondary
        // one; both turn accent-bright when selected.
        UiThemeBinding.AddUiColorOverride(view.Item3, new StringName("font_color"),
            selected ? AppTheme.AccentBright : AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(view.Item2, new StringName("font_color"),
            selected ? AppTheme.AccentBright : AppTheme.TextSecondary);
    }

    /// <summary>
    /// Always removes the current editor first, then inserts the new one directly after its row,
    /// e.g. a row at child index 4 puts the editor at 5. It returns without an editor when the
    /// host, row view or selected record is missing.
    /// </summary>
    private void BuildPlumeEditor()
    {
        RemovePlumeEditor();
        if (_plumeHost == null || !GodotObject.IsInstanceValid(_plumeHost) || !_plumeSel.Any)
        {
            return;
        }
        if (!_plumeRowViews.TryGetValue(_plumeSel, out var anchor)
            || !GodotObject.IsInstanceValid(anchor.Item1))
        {
            return;
        }
        Control editor = _plumeSel.Group
            ? (CurrentGroup(_plumeSel.Index) is { } g ? PlumeGroupEditor(_plumeSel.Index, g) : null)
            : (CurrentPlume(_plumeSel.Index) is { } p ? PlumeEditor(_plumeSel.Index, p) : null);
        if (editor == null)
        {
            return;
        }
        _plumeHost.AddChild(editor);
        _plumeHost.MoveChild(editor, anchor.Item1.GetIndex() + 1);
        _plumeEditor = editor;
        RefreshPlumeTimeline();
    }

    /// <summary>
    /// Drops all per-editor state: the height base, input errors under the plumes path, field
    /// bindings and timeline controls, then frees the editor node.
    /// </summary>
    private void RemovePlumeEditor()
    {
        _plumeHeightBase = null;
        ClearInputErrors($"{PlumesPath}.");
        _plumeFields.Clear();
        _plumeActivityTimeline = null;
        _plumeActivityReadout = null;
        DetachAndQueueFree(_plumeEditor);
        _plumeEditor = null;
    }

    private void ScrollToPlumeRow(PlumeSelection item, bool onlyWhenHidden = false)
    {
        // Produces names such as "Plume0" or "PlumeGroup2"; invariant culture keeps the digits
        // independent of locale.
        var name = (item.Group ? "PlumeGroup" : "Plume") + item.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _host.GetTree().CreateTimer(0.0).Timeout += () =>
        {
            if (_plumeHost == null || !GodotObject.IsInstanceValid(_plumeHost)
                || _plumeHost.FindChild(name, false, false) is not Control panel)
            {
                return;
            }
            for (Node parent = panel.GetParent(); parent != null; parent = parent.GetParent())
            {
                if (parent is ScrollContainer scroll)
                {
                    // When not limited to hidden rows, nothing is scrolled if this scroll
                    // container also holds the preview stage.
                    if (!onlyWhenHidden
                        && _previewContainer is { } stage
                        && GodotObject.IsInstanceValid(stage)
                        && scroll.IsAncestorOf(stage))
                    {
                        return;
                    }
                    // How far the panel's bottom, plus a scaled peek margin, runs past the bottom
                    // of the scroll viewport; zero or less means it already fits.
                    var overflow = panel.GlobalPosition.Y + panel.Size.Y + AppTheme.S(PlumeEditorPeekPx)
                        - (scroll.GlobalPosition.Y + scroll.Size.Y);
                    if (onlyWhenHidden && overflow <= 0f)
                    {
                        return;
                    }
                    // Scrolls so the panel's top sits 8 scaled pixels below the top of the
                    // viewport.
                    scroll.ScrollVertical += Mathf.RoundToInt(
                        panel.GlobalPosition.Y - scroll.GlobalPosition.Y - AppTheme.S(8f));
                    return;
                }
            }
        };
    }

    /// <summary>
    /// Unlike SelectPlume, rebuilds the whole list, since an add, duplicate or new selection
    /// changes the rows themselves.
    /// </summary>
    private void SelectNewPlumeRow(PlumeSelection item)
    {
        ReleasePlumeFocus(true);
        _plumeHistory.BreakCoalescing();
        _plumeSel = item;
        UpdatePlumeInclude();
        RebuildPlumeList();
        ScrollToPlumeRow(item);
    }

    /// <summary>
    /// Sets the predicate that picks which layout sites belong to the selection: all sites with no
    /// selection, the sites of one group, or the one site ExactSite maps the plume's list index to.
    /// </summary>
    private void UpdatePlumeInclude()
    {
        ++_plumeDataVersion;
        _plumeShownClock = long.MinValue;
        _plumeShownActive = -1;
        if (!_plumeSel.Any)
        {
            _plumeInclude = _ => true;
            return;
        }
        if (_plumeSel.Group)
        {
            var group = _plumeSel.Index;
            _plumeInclude = site => site.Group == group;
            return;
        }
        var siteIndex = BodyStudioPlumeEditing.ExactSite(_plumeField,
            GarleZa.Core.Bodies.PlumeLayout.Sites(_plumeField), _plumeSel.Index);
        _plumeInclude = site => site.Index == siteIndex;
    }

    private void OpenPlumePresetPicker(PlumeSelection resetting, bool group)
    {
        // With a selection to reset the picker replaces that item's preset; otherwise the group
        // flag chooses between adding a group and adding a single plume.
        var picker = UiModal.Open((Node)_uiLayer ?? _host,
            resetting.Any ? Loc.T("RESET TO A PRESET")
            : group ? Loc.T("NEW SCATTERED GROUP") : Loc.T("NEW PLUME"),
            JumpPickerWidth);
        picker.Content.AddChild(UiKit.BodyLabel(resetting.Any
            ? Loc.T("Every look and activity value comes from the preset. The place, name and tilt stay.")
            : Loc.T("Start from a real plume type, then change what you like."),
            12, AppTheme.TextSecondary));
        // The preset id of the item being reset; its row is shown as selected.
        var current = resetting.Any
            ? (resetting.Group ? CurrentGroup(resetting.Index)?.Preset : CurrentPlume(resetting.Index)?.Preset)
            : null;
        foreach (var preset in PlumePresets.All)
        {
            var chosen = preset;
            var row = UiKit.DetailActionRow(
                group ? LucideIcons.Sparkles : LucideIcons.Flame,
                Loc.T(preset.Label),
                Loc.F<string,string,string>("{0}. {1} tall, erupts {2}.", Loc.T(preset.Description),
                    PlumeLengthText(preset.Look.HeightMetres),
                    ActivityWord(preset.Activity)),
                () =>
                {
                    picker.Close();
                    if (resetting.Any)
                    {
                        ResetPlumeToPreset(resetting, chosen);
                    }
                    else if (group)
                    {
                        AddPlumeGroup(chosen);
                    }
                    else
                    {
                        AddPlume(chosen);
                    }
                },
                selected: chosen.Id == current);
            row.Name = "PlumePreset_" + preset.Id;
            picker.Content.AddChild(row);
        }
    }

    /// <summary>
    /// Refuses when no sites are left. The snapshot is recorded before the add, so undo removes the
    /// new plume.
    /// </summary>
    private void AddPlume(PlumePreset preset)
    {
        if (SitesLeft() <= 0)
        {
            return;
        }
        CancelPlumeGesture();
        RecordPlumeEdit();
        // Starts from the view centre, or the launch angle without an ore body, then moves off
        // occupied sites.
        var angle = OreBody() is { } body
            ? ViewCenterAngle(body)
            : LaunchAngleOr(0.0);
        _plumeList.Add(new PlumeSpec
        {
            Preset = preset.Id,
            AngleRad = GarleZa.Core.Bodies.PlumeLayout.Wrap(FreePlumeAngle(angle)),
            Look = preset.Look,
            Activity = preset.Activity,
        });
        WritePlumes();
        SelectNewPlumeRow(new PlumeSelection(false, _plumeList.Count - 1));
    }

    // Steps alternately forward and backward from the wanted angle until no existing site is
    // within one gap of the candidate.
    private double FreePlumeAngle(double angle)
    {
        var sites = GarleZa.Core.Bodies.PlumeLayout.Sites(_plumeField);
        var radius = OreBody()?.Radius ?? EditedRadius();
        // The gap shrinks as the radius grows: radius 100,000 gives 0.5 rad, 1,000,000 gives 0.05
        // rad, and the 0.02 floor takes over above 2,500,000. A radius below 1 counts as 1.
        var gap = System.Math.Max(0.02, 50000.0 / System.Math.Max(1.0, radius));
        for (var step = 0; step < 64; step++)
        {
            var candidate = angle + (step % 2 == 0 ? 1 : -1) * ((step + 1) / 2) * gap;
            var clear = true;
            foreach (var site in sites)
            {
                if (GarleZa.Core.Bodies.PlumeLayout.Separation(site.AngleRad, candidate) < gap)
                {
                    clear = false;
                }
            }
            if (clear)
            {
                return candidate;
            }
        }
        // After 64 crowded candidates the wanted angle is used as it is.
        return angle;
    }

    private void AddPlumeGroup(PlumePreset preset)
    {
        var left = SitesLeft();
        if (left <= 0)
        {
            return;
        }
        CancelPlumeGesture();
        RecordPlumeEdit();
        var center = OreBody() is { } body
            ? ViewCenterAngle(body)
            : LaunchAngleOr(0.0);
        // The new seed is one more than the largest existing seed, and at least 1, e.g. seeds 3
        // and 7 give 8.
        var seed = 1;
        foreach (var existing in _plumeGroups)
        {
            seed = System.Math.Max(seed, existing.Seed + 1);
        }
        // Caps the group at 4 sites or the number left, e.g. 2 left gives a group of 2.
        var count = System.Math.Min(4, left);
        _plumeGroups.Add(new PlumeScatter
        {
            Preset = preset.Id,
            Count = count,
            Seed = seed,
            MinSpacingRad = System.Math.PI / 2 / (4 * System.Math.Max(1, count)),
            ArcCenterRad = GarleZa.Core.Bodies.PlumeLayout.Wrap(center),
            ArcWidthRad = System.Math.PI / 2,
            Look = preset.Look,
            Activity = preset.Activity,
            Roam = false,
        });
        WritePlumes();
        SelectNewPlumeRow(new PlumeSelection(true, _plumeGroups.Count - 1));
    }

    /// <summary>
    /// Replaces only the preset id, look and activity, so place, name and tilt stay. The status
    /// uses PlumeTitle after the edit, and a group's Roam survives only with an episodic preset.
    /// </summary>
    private void ResetPlumeToPreset(PlumeSelection item, PlumePreset preset)
    {
        _plumeHistory.BreakCoalescing();
        if (item.Group)
        {
            EditGroup(item.Index, g => g with
            {
                Preset = preset.Id,
                Look = preset.Look,
                Activity = preset.Activity,
                Roam = g.Roam && preset.Activity.IsEpisodic,
            }, null, rebuild: true);
        }
        else
        {
            EditPlume(item.Index, p => p with
            {
                Preset = preset.Id,
                Look = preset.Look,
                Activity = preset.Activity,
            }, null, rebuild: true);
        }
        SetStatus(Loc.F<string,string>("{0} now looks and erupts like {1}.", PlumeTitle(item), Loc.T(preset.Label)),
            false, false);
    }

    // The copy is nudged, not stacked on the original, so "Delete" stops being the only way
    // to tell them apart.
    private void DuplicatePlumeItem(PlumeSelection item)
    {
        // A group copy needs as many free sites as the group has; a plume copy needs one.
        CancelPlumeGesture();
        if (item.Group)
        {
            var group = CurrentGroup(item.Index);
            if (group == null || SitesLeft() < group.Count)
            {
                return;
            }
            RecordPlumeEdit();
            // Same arrangement, but it rolls its own pattern: a copy that drew four identical
            // puffs in the same four places would not read as a second anything. The copy lands
            // after the original and is selected.
            _plumeGroups.Insert(item.Index + 1,
                group with { Seed = BodyStudioPlumeEditing.Reroll(group.Seed, Godot.Time.GetTicksUsec()) });
            WritePlumes();
            SelectNewPlumeRow(new PlumeSelection(true, item.Index + 1));
            return;
        }
        var plume = CurrentPlume(item.Index);
        if (plume == null || SitesLeft() <= 0)
        {
            return;
        }
        RecordPlumeEdit();
        // The copy gets no name and an angle moved clear of existing sites, then lands right after
        // the original.
        _plumeList.Insert(item.Index + 1, plume with
        {
            Name = null,
            AngleRad = GarleZa.Core.Bodies.PlumeLayout.Wrap(FreePlumeAngle(plume.AngleRad)),
        });
        WritePlumes();
        SelectNewPlumeRow(new PlumeSelection(false, item.Index + 1));
    }

    private void DeletePlumeItem(PlumeSelection item)
    {
        CancelPlumeGesture();
        ReleasePlumeFocus(true);
        // The title is read before removal, because afterwards the index would name another item
        // or nothing.
        var title = PlumeTitle(item);
        if (item.Group)
        {
            if (CurrentGroup(item.Index) == null)
            {
                return;
            }
            RecordPlumeEdit();
            _plumeGroups.RemoveAt(item.Index);
        }
        else
        {
            if (CurrentPlume(item.Index) == null)
            {
                return;
            }
            RecordPlumeEdit();
            _plumeList.RemoveAt(item.Index);
        }
        // Indexes after the removed item shift down, so the selection is cleared rather than left
        // pointing at a neighbour.
        _plumeSel = PlumeSelection.None;
        WritePlumes();
        UpdatePlumeInclude();
        RebuildPlumeList();
        SetStatus(Loc.F<string>("{0} deleted. Undo in the top bar brings it back.", title), false, false);
    }

    /// <summary>
    /// Rebuilds the plume field from both lists and stores its JSON at PlumesPath. It then clears
    /// the legacy flag, re-reads the draft to refresh _plumeIssue, bumps the data version, resets
    /// the include filter and marks the model dirty.
    /// </summary>
    private void WritePlumes()
    {
        _plumeField = new BodySurfacePlumes
        {
            Plumes = _plumeList.ToArray(),
            Scatter = _plumeGroups.ToArray(),
        };
        var json = GarleZa.Core.Bodies.BodyDefCodec.PlumesToJson(_plumeField);
        // `??=` only fills a key that is missing or null, so both arrays are always present even
        // when the lists are empty.
        json["plumes"] ??= new JsonArray();
        json["scatter"] ??= new JsonArray();
        _model.SetNode(PlumesPath, json);
        _plumeLegacy = false;
        _plumeIssue = ReadDraftPlumes(out _, out _);
        ++_plumeDataVersion;
        UpdatePlumeInclude();
        MarkDirty(false);
        RefreshPlumeHistoryButtons();
    }

    /// <summary>
    /// Returns null when the patch has no node at PlumesPath; RestorePlumes reads that null as
    /// "reset the path".
    /// </summary>
    private string PlumesSnapshot()
    {
        return BodyPatchEditorModel.Read(_model.Patch, PlumesPath)?.ToJsonString();
    }

    private void RestorePlumes(string snapshot)
    {
        // A null snapshot stands for a state with no plume override, so the path is reset instead
        // of set.
        if (snapshot == null)
        {
            _model.ResetPath(PlumesPath);
            return;
        }
        _model.SetNode(PlumesPath, JsonNode.Parse(snapshot));
    }

    /// <summary>
    /// Called before a change is applied, so the snapshot holds the state to return to.
    /// </summary>
    private void RecordPlumeEdit(string coalesceKey = null)
    {
        _plumeHistory.Record(PlumesSnapshot(), coalesceKey);
        RefreshPlumeHistoryButtons();
    }

    private void UndoPlumeEdit()
    {
        CancelPlumeGesture();
        if (!_plumeHistory.CanUndo)
        {
            return;
        }
        // Releasing without commit bumps the form generation, so handlers built for the old form
        // are released along with focus before the snapshot is taken.
        ReleasePlumeFocus(false);
        // The current state goes into TryUndo, and the snapshot it hands back is restored.
        if (!_plumeHistory.TryUndo(PlumesSnapshot(), out var snapshot))
        {
            return;
        }
        RestorePlumes(snapshot);
        AfterPlumeHistoryMove(Loc.T("Undone"));
    }

    private void RedoPlumeEdit()
    {
        CancelPlumeGesture();
        if (!_plumeHistory.CanRedo)
        {
            return;
        }
        ReleasePlumeFocus(false);
        if (!_plumeHistory.TryRedo(PlumesSnapshot(), out var snapshot))
        {
            return;
        }
        RestorePlumes(snapshot);
        AfterPlumeHistoryMove(Loc.T("Redone"));
    }

    // When the list keeps its shape only the open editor and the rows are refreshed; otherwise
    // the tab is rebuilt.
    private void AfterPlumeHistoryMove(string status)
    {
        // Bumping the generation separates fields built before the restore from the reloaded
        // state.
        ++_plumeFormGeneration;
        _plumeHeightBase = null;
        ClearInputErrors($"{PlumesPath}.");
        var plumeCount = _plumeList.Count;
        var groupCount = _plumeGroups.Count;
        var overridden = _model.PathOverridden(PlumesPath);
        LoadPlumeState();
        var sameShape = OnPlumesTab
            && plumeCount == _plumeList.Count
            && groupCount == _plumeGroups.Count
            && overridden == _model.PathOverridden(PlumesPath)
            && !_plumeUnreadable
            && _plumeHost != null
            && GodotObject.IsInstanceValid(_plumeHost);
        if (sameShape)
        {
            MarkDirty(false);
            BuildPlumeEditor();
            RefreshPlumeRowLabels();
            RefreshPlumeOverlay();
            RefreshPlumeTimeline();
            RefreshPlumeHistoryButtons();
        }
        else
        {
            MarkDirty(OnPlumesTab);
        }
        SetStatus(status, false, false);
    }

    /// <summary>
    /// Acts only when focus is inside the form. Without commit the form generation is bumped before
    /// focus is released.
    /// </summary>
    private void ReleasePlumeFocus(bool commit)
    {
        if (_form == null || !GodotObject.IsInstanceValid(_form))
        {
            return;
        }
        var focused = _host.GetViewport()?.GuiGetFocusOwner();
        if (focused == null || !_form.IsAncestorOf(focused))
        {
            return;
        }
        if (!commit)
        {
            ++_plumeFormGeneration;
        }
        _host.GetViewport().GuiReleaseFocus();
    }

    private void RefreshPlumeHistoryButtons()
    {
        RefreshHeaderHistoryButtons();
    }

    /// <summary>
    /// Returns the plume history on the plumes tab, the resource history on the resources tab, and
    /// null on any other tab.
    /// </summary>
    private BodyStudioEditHistory TabHistory()
    {
        if (OnPlumesTab)
        {
            return _plumeHistory;
        }
        return OnResourcesTab ? _resourceHistory : null;
    }
}
