using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// Flat-map resource-pocket authoring: the list, detail rows, plan modes, list tools, canvas detail management,
/// and the resource-local history beside the full editor history.
/// </summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>One editor per region, shown only for the selected row.</summary>
    private Control OreEditor(int index, AuthoredResourceRegion region, int bodyCap)
    {
        VBoxContainer panel = OreDetailBox();
        GridContainer abundance = new() { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        abundance.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        abundance.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        foreach (ResourceKind kind in AbundanceKinds)
        {
            ResourceKind choice = kind;
            Button resource = UiKit.LeadIconDialogButton(
                Loc.T(ResourceKinds.Tag(kind)),
                LucideIcons.Resource(kind),
                () => EditOreRegion(index, r => r with { Resource = choice }, true),
                region.Resource == kind,
                13);
            resource.Name = $"OreResource_{ResourceKinds.Key(kind)}";
            resource.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            resource.TooltipText = Loc.T(ResourceKinds.Name(kind));
            // Only the label whose text is the icon glyph gets the resource colour; the caption
            // label keeps the theme colour.
            foreach (Node child in resource.FindChildren("*", "Label", true, false))
            {
                if (child is Label glyph && glyph.Text == LucideIcons.Resource(kind))
                {
                    UiThemeBinding.AddUiColorOverride(glyph, "font_color", AppTheme.Resource(kind));
                }
            }

            abundance.AddChild(resource);
        }
        panel.AddChild(FormRow(
            Loc.T("Resource"),
            abundance));
        panel.AddChild(UiKit.ChoiceRow(
            Loc.T("Richness"),
            RichnessNames,
            Math.Clamp(region.Richness, 1, 3) - 1,
            choice => EditOreRegion(index, r => r with { Richness = choice + 1 }, true),
            LocAll(RichnessTooltips)));

        // Without a body, the radius being edited sets the width limit.
        double bodyRadius = OreBody()?.Radius ?? EditedRadius();
        panel.AddChild(OreNumberRow(
            index, "Width", MeasureQuantity.Length, region.WidthMeters, BodyFieldKind.Number,
            text =>
            {
                // Accepted widths run from 50 m up to the body's maximum. Anything else returns a
                // message and writes nothing.
                if (!BodyNumberText.TryParse(text, out double width)
                    || width < 50d || width > ResourceRegionEditing.MaxWidthMeters(bodyRadius))
                {
                    return Loc.F(
                        "Width: type {0} to {1}",
                        ShortSpan(50d),
                        ShortSpan(ResourceRegionEditing.MaxWidthMeters(bodyRadius)));
                }

                EditOreRegion(index, r => r with { WidthMeters = width }, false, "width");
                return null;
            }));
        panel.AddChild(OreNumberRow(
            index, "Center", MeasureQuantity.Angle, ResourceDeposits.Normalize(region.Angle), BodyFieldKind.Number,
            text =>
            {
                // NaN and infinities are rejected. Any other finite angle is passed on as typed,
                // while the field itself shows the normalized angle.
                if (!BodyNumberText.TryParse(text, out double angle) || !double.IsFinite(angle))
                {
                    return Loc.T("Center: type an angle");
                }

                EditOreRegion(index, r => ResourceRegionEditing.Moved(r, angle), false, "angle");
                return null;
            },
            PadDistance(region.Angle)));
        panel.AddChild(OreMineCapRow(index, region, bodyCap));

        // A detection value that isn't among the choices gives -1, and the row then shows the
        // first choice.
        int detectionIndex = Array.FindIndex(DetectionChoices, c => c.Value == region.Detection);
        string[] detectionRows = new string[DetectionChoices.Length];
        string[] detectionTooltips = new string[DetectionChoices.Length];
        for (int i = 0; i < detectionRows.Length; i++)
        {
            detectionRows[i] = Loc.T(DetectionChoices[i].Label);
            detectionTooltips[i] = Loc.T(DetectionChoices[i].Tooltip);
        }

        panel.AddChild(UiKit.ChoiceRow(
            Loc.T("Found by"),
            detectionRows,
            Math.Max(0, detectionIndex),
            choice => EditOreRegion(index, r => r with { Detection = DetectionChoices[choice].Value }, true),
            detectionTooltips));
        HFlowContainer actions = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        actions.AddChild(UiKit.OutlinedButton(
            Loc.T("SHOW ON PREVIEW"),
            () => FocusPreviewOnOreRegion(region.Angle, region.WidthMeters),
            LucideIcons.Crosshair));
        Button remove = UiKit.OutlinedButton(Loc.T("DELETE REGION"), () => DeleteOreRegion(index), LucideIcons.Trash, destructive: true);
        remove.Name = "OreDelete";
        actions.AddChild(remove);
        panel.AddChild(actions);

        panel.AddChild(UiKit.AccentRule(0.2f));
        return panel;
    }

    /// <summary>One editor row: label, number field and unit chip, with an optional hint line below.</summary>
    private Control OreNumberRow(
        int index,
        string label,
        MeasureQuantity quantity,
        double value,
        BodyFieldKind kind,
        Func<string, string> commit,
        string hint = null)
    {
        VBoxContainer box = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 0);
        FieldGridRow row = NewFieldRow(Loc.T(label), true, out HBoxContainer editWrap, out _);
        Button unit = UnitChip(quantity);
        LineEdit edit = new()
        {
            Name = $"Ore{label}",
            Text = FieldText(kind, quantity, false, BodyNumberText.Format(value)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(edit, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth, 36f), 12, true);
        RegisterUnitRow(quantity, unit, () =>
        {
            // The list can have shrunk since this row was built. A unit change then has no region
            // to reread.
            if (index >= _oreList.Count)
            {
                return;
            }

            // Any quantity other than Angle is read back as the width.
            double shown = quantity == MeasureQuantity.Angle
                ? ResourceDeposits.Normalize(_oreList[index].Angle)
                : _oreList[index].WidthMeters;
            edit.Text = FieldText(kind, quantity, false, BodyNumberText.Format(shown));
        });
        string errorKey = $"{RegionsPath}[{index}].{label}";
        edit.TextChanged += NumberAware(edit, kind, text =>
        {
            // The typed text is converted from the display unit to SI before it is validated and
            // stored.
            string error = commit(BodyStudioUnits.ToSi(quantity, text).Trim());
            if (error is not null)
            {
                // The error is kept under this region and field, so a later valid entry in the
                // same field removes it.
                _inputErrors[errorKey] = error;
                SetStatus(error, true);
                MarkDirty();
                return;
            }

            _inputErrors.Remove(errorKey);
        });
        // Leaving the field ends the keystroke run, so returning to it starts a new undo step.
        edit.FocusExited += _resourceHistory.BreakCoalescing;
        editWrap.AddChild(edit);

        HBoxContainer unitSlot = FieldSlot(UnitSlotWidth());
        unitSlot.AddChild(unit);
        EndFieldRow(editWrap, unitSlot, FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        box.AddChild(row);
        if (hint is not null)
        {
            Label hintLabel = UiKit.SansLabel(hint, 11, AppTheme.TextDim);
            hintLabel.HorizontalAlignment = HorizontalAlignment.Right;
            hintLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            box.AddChild(hintLabel);
        }

        return box;
    }

    /// <summary>The per-region working cap: empty uses the body's own generated cap, 1..50 replaces it for just
    /// this region. The body's own default is shown as a placeholder rather than written into the field.</summary>
    private Control OreMineCapRow(int index, AuthoredResourceRegion region, int bodyCap)
    {
        FieldGridRow row = NewFieldRow(Loc.T("Mine cap"), true, out HBoxContainer editWrap, out _);

        LineEdit cap = new()
        {
            Name = "OreMineCap",
            Text = region.MineCap?.ToString(CultureInfo.CurrentCulture) ?? string.Empty,
            PlaceholderText = Loc.F("Body default: {0}", bodyCap),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(cap, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth, 36f), 12, true);
        string errorKey = $"{RegionsPath}[{index}].mineCap";
        cap.TextChanged += NumberAware(cap, BodyFieldKind.Integer, text =>
        {
            text = text.Trim();
            // Clearing the field removes the override and returns the region to the body's cap.
            if (text.Length == 0)
            {
                _inputErrors.Remove(errorKey);
                EditOreRegion(index, r => r with { MineCap = null }, false, "mineCap");
                return;
            }

            // Only whole numbers from 1 to 50 are accepted. Anything else is reported and leaves
            // the stored cap unchanged.
            if (!BodyNumberText.TryParseInteger(text, out int value)
                || value < 1 || value > 50)
            {
                _inputErrors[errorKey] = Loc.F(
                    "Mine cap: type a whole number from {0} to {1}, or leave it empty for the body's own",
                    1, 50);
                SetStatus(_inputErrors[errorKey], true);
                MarkDirty();
                return;
            }

            _inputErrors.Remove(errorKey);
            EditOreRegion(index, r => r with { MineCap = value }, false, "mineCap");
        });
        cap.FocusExited += _resourceHistory.BreakCoalescing;
        cap.TooltipText = Loc.T("Mines one player can work on this region. Leave it empty for the body's own cap.");
        editWrap.AddChild(cap);

        HBoxContainer actions = FieldSlot(UnitSlotWidth());
        // The clear button appears only while an override exists.
        if (region.MineCap is not null)
        {
            actions.AddChild(Tool(LucideIcons.X, Loc.T("Use the body's own cap"), () =>
            {
                _inputErrors.Remove(errorKey);
                // A full rebuild here lets the clear button disappear once the cap is gone.
                EditOreRegion(index, r => r with { MineCap = null }, true);
            }, 17));
        }

        EndFieldRow(editWrap, actions, FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        return row;
    }

    /// <summary>Choosing a mode writes the whole plan back immediately: it's meaningless half-filled.</summary>
    private void SetOreMode(ResourceRegionMode mode)
    {
        // Choosing the current mode leaves no history step.
        if (mode == _oreMode)
        {
            return;
        }

        RecordResourceEdit();
        // Read the layout before _oreMode changes: OreLayout rolls from the current mode, so this
        // seeds the count from what the user sees now. The seed is capped at 32, so a 40-deposit
        // layout starts as a count of 32.
        if (mode == ResourceRegionMode.Random && _oreCount is null)
        {
            _oreCount = Math.Min(OreLayout().Count, 32);
        }

        _oreMode = mode;
        // Row indices belong to the previous mode's list, so the selection is cleared.
        _oreSelected = -1;
        _inputErrors.Remove(OreCountErrorKey);
        WriteOrePlan();
        RebuildOreHost();
    }

    /// <summary>Selection rebuilds the list only, so a field being typed keeps focus through it.</summary>
    private void SelectOreRegion(int index, bool scrollList)
    {
        if (index == _oreSelected)
        {
            return;
        }

        // Selecting a different row ends any keystroke run, so the next edit starts its own undo
        // step.
        _resourceHistory.BreakCoalescing();
        _oreSelected = index;
        RebuildOreList();
        if (scrollList && index >= 0 && _oreListHost is not null)
        {
            string name = $"OreRegion{index.ToString(CultureInfo.InvariantCulture)}";
            // Deferred so the rows built by RebuildOreList exist and are laid out first. The host
            // may be freed in between, hence the validity check.
            Callable.From(() =>
            {
                if (_oreListHost is null || !GodotObject.IsInstanceValid(_oreListHost))
                {
                    return;
                }

                if (_oreListHost.FindChild(name, recursive: false, owned: false) is not Control row)
                {
                    return;
                }

                // Scrolls the nearest ScrollContainer ancestor; if no ancestor is one, nothing
                // moves.
                for (Node cursor = row.GetParent(); cursor is not null; cursor = cursor.GetParent())
                {
                    if (cursor is ScrollContainer scroll)
                    {
                        scroll.EnsureControlVisible(row);
                        return;
                    }
                }
            }).CallDeferred();
        }
    }

    private void EditOreRegion(
        int index,
        Func<AuthoredResourceRegion, AuthoredResourceRegion> change,
        bool rebuild,
        string coalesceKey = null)
    {
        if (index < 0 || index >= _oreList.Count)
        {
            return;
        }

        AuthoredResourceRegion edited = change(_oreList[index]);
        // An edit that produces an equal region writes nothing and leaves no undo step, so
        // re-choosing the current option is a no-op.
        if (edited == _oreList[index])
        {
            return;
        }

        // The key includes the region index, so typing into the same field of two different
        // regions never folds into one undo step.
        RecordResourceEdit(coalesceKey is null ? null : $"region{index}.{coalesceKey}");
        _oreList[index] = edited;
        WriteOrePlan();
        if (rebuild)
        {
            RebuildOreList();
        }
        else
        {
            // A number being typed: the row's blurb and the canvas move, the field keeps its focus.
            RefreshOreRowDetails();
            RefreshOreOverlay();
        }
    }

    /// <summary>Adds one region at a free angle near the view's centre, then selects it.</summary>
    private void AddOreRegion()
    {
        CelestialBody body = OreBody();
        // Nothing is added without a body or once 32 regions exist.
        if (body is null || _oreList.Count >= 32)
        {
            return;
        }

        RecordResourceEdit();
        double width = ResourceRegionEditing.DefaultWidthMeters(body.Radius);
        double angle = ResourceRegionEditing.FreeAngle(_oreList, body.Radius, ViewCenterAngle(body), width);
        // New regions start at richness 2.
        _oreList.Add(new AuthoredResourceRegion(NextOreKind(), angle, width, 2));
        int newIndex = _oreList.Count - 1;
        // Reset first so that SelectOreRegion cannot return early on an equal index and always
        // rebuilds the list with the new row.
        _oreSelected = -1;
        WriteOrePlan();
        SelectOreRegion(newIndex, true);
    }

    /// <summary>The first abundance kind no region uses yet, in the abundance order.</summary>
    private ResourceKind NextOreKind()
    {
        foreach (ResourceKind kind in AbundanceKinds)
        {
            bool used = false;
            foreach (AuthoredResourceRegion region in _oreList)
            {
                used |= region.Resource == kind;
            }

            if (!used)
            {
                return kind;
            }
        }

        // When every abundance kind is in use, the enum's default value is returned.
        return default;
    }

    /// <summary>One undo puts the region back wherever it was, so deleting the wrong one is fixable.</summary>
    private void DeleteOreRegion(int index)
    {
        if (index < 0 || index >= _oreList.Count)
        {
            return;
        }

        RecordResourceEdit();
        _oreList.RemoveAt(index);
        // The deleted row's unsaved number has nowhere left to go: and if another row still sits at that index,
        // the stale message would now blame a region the user never saw with that value in it.
        ClearInputErrors(RegionsPath);
        _oreSelected = -1;
        WriteOrePlan();
        RebuildOreList();
        SetStatus(Loc.T("Region deleted. Undo in the top bar brings it back."));
    }

    /// <summary>The preview sampler's exact deposits as an editable list.</summary>
    private void CopyLayoutToManual()
    {
        CelestialBody body = OreBody();
        if (body is null)
        {
            return;
        }

        // Copy what's previewed, as a snapshot.
        IReadOnlyList<ResourceDeposit> layout = _oreMode == ResourceRegionMode.Manual
            ? ResourceDeposits.Preview(
                body,
                OreProfile(body) with
                {
                    Regions = null,
                })
            : OreLayout();
        // In Manual mode the snapshot above is rolled from the profile with its plan removed, not
        // taken from the manual list. The history entry is recorded before the list is replaced.
        RecordResourceEdit();
        _oreList.Clear();
        _oreList.AddRange(ResourceRegionEditing.FromDeposits(layout, ResourceDeposits.MineCapFor(body)));
        _oreMode = ResourceRegionMode.Manual;
        _oreSelected = -1;
        WriteOrePlan();
        RebuildOreHost();
        SetStatus(Loc.P((long)_oreList.Count, "{0} region copied into the manual list.", "{0} regions copied into the manual list."));
    }

    /// <summary>The body's authored resources block to write into: existing, else one baselined from the body's
    /// derived profile, so editing a plan never silently replaces the abundance sliders with zeros.</summary>
    private void EnsureResourcesBlock()
    {
        if (_model.EffectiveNode(ResourcesPath) is System.Text.Json.Nodes.JsonObject)
        {
            return;
        }

        CelestialBody body = OreBody();
        BodyResources seed = body is not null
            ? ResourceProfile.Derived(body)
            : BodyResources.None;
        _model.SetNode(
            ResourcesPath,
            new System.Text.Json.Nodes.JsonObject
            {
                ["metal"] = Math.Round(seed.Metal, 3),
                ["rare"] = Math.Round(seed.Rare, 3),
                ["fuel"] = Math.Round(seed.Fuel, 3),
                ["exotic"] = Math.Round(seed.Exotic, 3),
            });
    }

    /// <summary>Always rewrites the whole plan node: the codec resets a partial one's omitted fields.</summary>
    private void WriteOrePlan()
    {
        ResourceRegionPlan plan = new()
        {
            Mode = _oreMode,
            Count = _oreCount,
            List = _oreList.ToArray(),
        };
        // An Automatic plan with no count and no list is the empty default. It is written only
        // when a resources block already exists, so a default plan never creates a block by
        // itself.
        bool removing = plan.Mode == ResourceRegionMode.Generated && plan.Count is null && plan.List.Count == 0;
        if (!removing || _model.EffectiveNode(ResourcesPath) is System.Text.Json.Nodes.JsonObject)
        {
            // With no base value under it, the default plan is dropped from the patch. If the base
            // has a value, the default is written out explicitly so it overrides that value.
            if (removing && !_model.HasBaseValue(RegionsPath))
            {
                _model.ResetPath(RegionsPath);
            }
            else
            {
                EnsureResourcesBlock();
                _model.SetNode(RegionsPath, BodyDefCodec.ResourceRegionsToJson(plan));
            }
        }

        // The editor is marked dirty even when nothing was written.
        MarkDirty();
        AfterOreLayoutInputs();
    }

    /// <summary>Generated modes rebuild the list from the new layout; Manual only redraws the overlay.</summary>
    private void AfterOreLayoutInputs()
    {
        if (_oreMode != ResourceRegionMode.Manual)
        {
            RebuildOreList();
        }
        else
        {
            RefreshOreOverlay();
        }

        RefreshResourceHistoryButtons();
    }

    /// <summary>The patch's own <c>resources</c> value as JSON: <c>null</c> when the patch doesn't hold it,
    /// "null" when it holds a JSON null.</summary>
    private string ResourcesSnapshot()
    {
        // Absent and JSON null are kept apart. A C# null means the patch lacks the key, and the
        // text "null" means the key holds a JSON null, so an undo can restore either state
        // exactly.
        if (!_model.Patch.ContainsKey(ResourcesPath))
        {
            return null;
        }

        return _model.Patch[ResourcesPath]?.ToJsonString() ?? "null";
    }

    private void RestoreResources(string snapshot)
    {
        if (snapshot is null)
        {
            _model.Patch.Remove(ResourcesPath);
        }
        else
        {
            // Parsing "null" yields a null node, so the key comes back holding a JSON null rather
            // than being removed.
            _model.Patch[ResourcesPath] = System.Text.Json.Nodes.JsonNode.Parse(snapshot);
        }
    }

    /// <summary>Records the state before an edit; a coalescing key folds a run of keystrokes into one step.</summary>
    private void RecordResourceEdit(string coalesceKey = null)
    {
        // The snapshot is the patch's whole resources entry, so one undo step restores the
        // abundances and the plan together.
        _resourceHistory.Record(ResourcesSnapshot(), coalesceKey);
        RefreshResourceHistoryButtons();
    }

    /// <summary>This tab's own Undo/Redo: whatever the list, a numeric field, or a plan button last did, and
    /// nothing else. Ctrl+Z, Ctrl+Shift+Z and Ctrl+Y reach them through <see cref="UnhandledKeyInput"/>.</summary>
    private void UndoResourceEdit()
    {
        CancelOreGesture();
        // The current snapshot is handed over so that a later redo can come back to it.
        if (!_resourceHistory.TryUndo(ResourcesSnapshot(), out string snapshot))
        {
            return;
        }

        RestoreResources(snapshot);
        AfterResourceHistoryMove(Loc.T("Undone"));
    }

    private void RedoResourceEdit()
    {
        CancelOreGesture();
        if (!_resourceHistory.TryRedo(ResourcesSnapshot(), out string snapshot))
        {
            return;
        }

        RestoreResources(snapshot);
        AfterResourceHistoryMove(Loc.T("Redone"));
    }

    /// <summary>Recomputes everything the restored patch could have changed, without recording the restore itself.</summary>
    private void AfterResourceHistoryMove(string status)
    {
        // Drop the cached profile before LoadOreState reads the plan, or the restored patch would
        // be read through stale values.
        InvalidateOreProfile();
        // Pending field errors describe text typed before the restore, and that text no longer
        // matches any field.
        ClearInputErrors(ResourcesPath);
        LoadOreState();
        // The restored list or layout may be shorter. For example, selection 5 with 3 restored
        // regions resets to no selection.
        if (_oreSelected >= (_oreMode == ResourceRegionMode.Manual ? _oreList.Count : OreLayout().Count))
        {
            _oreSelected = -1;
        }

        MarkDirty(OnResourcesTab);
        SetStatus(status);
    }

    /// <summary>One home for the header's undo state, whichever this tab's rows last touched.</summary>
    private void RefreshResourceHistoryButtons() => RefreshHeaderHistoryButtons();

    public void UnhandledKeyInput(InputEvent @event)
    {
        if (!_contentReady)
        {
            return;
        }

        // Plume keys first: they have their own routing for this tab.
        if (HandlePlumeKeyInput(@event))
        {
            return;
        }

        // A modal still up owns undo; and text fields keep native field editing for Ctrl+Z/Ctrl+Shift+Z.
        if (!OnResourcesTab || UiModal.IsBlockingInput)
        {
            return;
        }

        // Only the first press counts, so holding Ctrl+Z undoes one step rather than repeating.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key)
        {
            return;
        }

        // Meta lets Cmd work the same way as Ctrl.
        if (!key.CtrlPressed && !key.MetaPressed)
        {
            return;
        }

        // Ctrl+Z undoes. Ctrl+Shift+Z or Ctrl+Y redoes.
        if (key.Keycode == Key.Z && !key.ShiftPressed)
        {
            UndoResourceEdit();
        }
        else if (key.Keycode == Key.Z || key.Keycode == Key.Y)
        {
            RedoResourceEdit();
        }
        else
        {
            return;
        }

        // The key is consumed only when it triggered undo or redo; every other key passes on.
        _host.GetViewport().SetInputAsHandled();
    }

    private BodyResources? EditedResources()
    {
        if (_oreEditedValid)
        {
            return _oreEdited;
        }

        // With no resources object the result is null, and OreProfile then falls back to the
        // derived profile.
        _oreEdited = _model.EffectiveNode(ResourcesPath) is not System.Text.Json.Nodes.JsonObject o
            ? null
            : new BodyResources(
                Abundance(o, "metal"),
                Abundance(o, "rare"),
                Abundance(o, "fuel"),
                Abundance(o, "exotic"),
                Regions: ReadOrePlan(out _));
        // A null result is cached as well, until InvalidateOreProfile clears it.
        _oreEditedValid = true;
        return _oreEdited;
    }

    /// <summary>Everything the body's abundance or plan can change also changes the layout, so both go together.</summary>
    private void InvalidateOreProfile() => _oreEditedValid = false;

    /// <summary>One abundance as it would save: clamped to 0..1, and 0 when missing or unreadable.</summary>
    private static double Abundance(System.Text.Json.Nodes.JsonObject block, string key) =>
        block[key] is System.Text.Json.Nodes.JsonValue value
        && BodyDefCodec.TryReadDouble(value, out double amount)
            ? Math.Clamp(amount, 0d, 1d)
            : 0d;

    /// <summary><c>null</c> when the plan is absent; otherwise the codec's reading of it, with
    /// <paramref name="issue"/> set to its first error when it has any.</summary>
    private ResourceRegionPlan ReadOrePlan(out string issue)
    {
        issue = null;
        System.Text.Json.Nodes.JsonNode node = _model.EffectiveNode(RegionsPath);
        if (node is null)
        {
            return null;
        }

        CodecErrors errors = new();
        ResourceRegionPlan plan = BodyDefCodec.ResourceRegionsFromJson(node, RegionsErrorPath, errors);
        if (errors.IsNotEmpty)
        {
            // Only the first error is reported.
            issue = errors.ToList()[0];
        }

        return plan;
    }

    /// <summary>The specific problem with the plan node, for the message under the list; <c>null</c> when it is readable.</summary>
    private string OrePlanIssue()
    {
        ReadOrePlan(out string issue);
        return issue;
    }

    private void LoadOreState()
    {
        // An absent plan loads as the default plan.
        ResourceRegionPlan plan = ReadOrePlan(out _) ?? new ResourceRegionPlan();
        _oreMode = plan.Mode;
        _oreCount = plan.Count;
        _oreList.Clear();
        _oreList.AddRange(plan.List);
    }

    private BodyResources OreProfile(CelestialBody body) =>
        EditedResources() is BodyResources edited ? edited : ResourceProfile.Derived(body);

    /// <summary>The layout the preview draws and the list reads: rolled from the edited plan and abundance, and
    /// recomputed only when the body or the profile changes.</summary>
    private IReadOnlyList<ResourceDeposit> OreLayout()
    {
        CelestialBody body = OreBody();
        if (body is null)
        {
            return [];
        }

        BodyResources profile = OreProfile(body);
        // Generated modes roll from the mode and count being edited.
        if (_oreMode != ResourceRegionMode.Manual)
        {
            // Generated modes replace the plan with just mode and count. Manual list edits then
            // leave the profile unchanged, so the cached layout is reused.
            profile = profile with
            {
                Regions = new ResourceRegionPlan { Mode = _oreMode, Count = _oreCount },
            };
        }

        // A different body object, or a profile unequal to the cached one, re-rolls the preview.
        // Anything else returns the cached layout.
        if (!ReferenceEquals(body, _oreLayoutBody) || profile != _oreLayoutProfile)
        {
            _oreLayoutBody = body;
            _oreLayoutProfile = profile;
            _oreLayout = ResourceDeposits.Preview(body, profile);
        }

        return _oreLayout;
    }
}
