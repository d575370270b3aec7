/*
 * Builds the resource part of the body studio: an abundance editor with one numeric row per
 * resource kind, then the ore region section, whose layout chip (generated, random with a count,
 * or manual) decides what the region list shows. Each text field validates on every keystroke,
 * records an undo step through RecordResourceEdit, writes into _model by JSON path, then marks the
 * scene dirty. Redraws come at three depths: RebuildOreHost redraws the whole section with its
 * chip, RebuildOreList redraws only the rows under _oreListHost, and RefreshOreSummary and
 * RefreshOreRowDetails patch label text in place. _oreRowDetails pairs each row's detail label
 * with its index; BuildOreList empties it before OreRow refills it.
 */
namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using Godot;
using static Godot.Control;

sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Lays out the explanation, one row per kind in AbundanceKinds, and a reset button only when
    /// this body overrides the resources path.
    /// </summary>
    private void BuildAbundance(VBoxContainer col)
    {
        // The explanation depends on whether the effective node at ResourcesPath is a JSON object,
        // whether set here or inherited; otherwise the abundance is derived and the text says how.
        col.AddChild(UiKit.BodyLabel(_model.EffectiveNode(ResourcesPath) is System.Text.Json.Nodes.JsonObject
            ? Loc.T("How rich the body is in each resource, 0 (none) to 1 (plentiful). Generated and random layouts pick each region's resource and richness from these.")
            : Loc.T("Worked out from the body: small bodies hold more rare elements, icy and watery ones more fuel. Type a value to set your own. Generated and random layouts pick each region's resource and richness from these."),
            12, AppTheme.TextSecondary));

        // Taken once, so every row is filled from the same snapshot of the source.
        BodyResources shown = AbundanceShown();
        foreach (ResourceKind kind in AbundanceKinds)
        {
            col.AddChild(AbundanceRow(kind, ResourceProfile.Abundance(shown, kind)));
        }

        // Without an override at this path there is nothing of this body's own to drop, so no
        // button is added.
        if (!_model.PathOverridden(ResourcesPath))
        {
            return;
        }

        Button reset = UiKit.OutlinedButton(Loc.T("RESET RESOURCES"), () =>
        {
            // The undo step is recorded before the model changes, the same order the text handlers
            // use.
            RecordResourceEdit(null);
            _model.ResetPath(ResourcesPath);
            // Errors typed into the old fields would otherwise outlive the values they refer to.
            ClearInputErrors(ResourcesPath);
            // The list holds the manual regions. Nothing of it survives.
            _oreSelected = -1;
            MarkDirty(true);
        }, LucideIcons.RotateCcw);
        // With a base value the reset falls back to it; without one the body derives its abundance
        // again.
        reset.TooltipText = _model.HasBaseValue(ResourcesPath)
            ? Loc.T("Restore the inherited abundance and ore regions")
            : Loc.T("Remove your abundance and ore regions: the body works them out itself again");
        col.AddChild(reset);
    }

    /// <summary>
    /// The row handlers call this on every keystroke to compare the typed number with the one
    /// currently shown, so the comparison uses the same source the row was filled from.
    /// </summary>
    private BodyResources AbundanceShown()
    {
        // What the body holds right now: the edited block, a block it
        // inherits, or what it works out for itself.
        return EditedResources() is { } edited
            ? edited
            : OreBody() is { } body ? ResourceProfile.Derived(body) : BodyResources.None;
    }

    /// <summary>
    /// The key doubles as the JSON path under resources and as the error key for this field, so a
    /// kind with key k is written to and reported under "resources.k".
    /// </summary>
    private Control AbundanceRow(ResourceKind kind, double value)
    {
        string key = ResourceKinds.Key(kind);
        string path = "resources." + key;
        FieldGridRow gridRow = NewFieldRow(Loc.T(ResourceKinds.Name(kind)),
            false, out HBoxContainer row, out CenterContainer slot);
        slot.AddChild(UiKit.IconLabel(LucideIcons.Resource(kind),
            12, AppTheme.Resource(kind)));

        LineEdit box = new LineEdit
        {
            Name = "Abundance_" + key,
            Text = BodyFieldText.Number(value),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        StyleStudioField(box, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth,
            38f), 13, true);
        box.TextChanged += NumberAware(box, BodyFieldKind.Number, text =>
        {
            // Written as a negated range test so NaN also fails: every comparison with NaN is
            // false, so a NaN never reaches the model.
            if (!BodyNumberText.TryParse(text.Trim(), out double parsed) ||
                !(parsed >= 0 && parsed <= 1))
            {
                // An invalid entry only reports the error and returns; the model keeps its last
                // good value.
                _inputErrors[path] = Loc.F("{0}: type an abundance from 0 to 1", Loc.T(ResourceKinds.Name(kind)));
                SetStatus(_inputErrors[path], true, false);
                MarkDirty(false);
                return;
            }
            _inputErrors.Remove(path);
            // Typing the value already shown writes nothing: if the derived abundance is 0.4 and
            // the user types 0.4, no override is created and the body stays derived.
            if (parsed == ResourceProfile.Abundance(AbundanceShown(), kind))
            {
                return;
            }

            // Order matters: record the undo step, make sure the resources object exists so the
            // child path has a parent, write the value, then tell the layouts, which pick regions
            // from abundance.
            RecordResourceEdit(path);
            EnsureResourcesBlock();
            _model.SetNode(path, System.Text.Json.Nodes.JsonValue.Create(parsed));
            MarkDirty(false);
            AfterOreLayoutInputs();
        });
        row.AddChild(box);
        EndFieldRow(row, FieldSlot(UnitSlotWidth()),
            FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        return gridRow;
    }

    // ------------------------------------------------- ore regions

    private void RebuildOreHost()
    {
        // The host may have been freed or never built while the section is not on screen; there is
        // nothing to redraw then.
        if (_oreHost is null || !GodotObject.IsInstanceValid(_oreHost))
        {
            return;
        }
        // Region errors belong to the rows about to be destroyed, so they are cleared first.
        ClearInputErrors(RegionsPath);
        ClearChildren(_oreHost);
        BuildOreRegions();
        // The markers on the map follow the rebuilt rows.
        RefreshOreOverlay();
    }

    // A change inside the list rebuilds the rows but not the mode chip
    // above them, so the scroll box holds its offset.
    private void RebuildOreList()
    {
        // Without a live list host there are no rows to replace, so the whole section is built
        // again, which recreates the host.
        if (_oreListHost is null || !GodotObject.IsInstanceValid(_oreListHost))
        {
            RebuildOreHost();
            return;
        }
        ClearInputErrors("resources.regions[");
        ClearChildren(_oreListHost);
        BuildOreList();
        RefreshOreSummary();
        RefreshOreOverlay();
    }

    // The generated-mode summary, one sentence that spells the rule out
    // for the body in question. Without a body it falls back to the
    // general rule.
    private string OreSummaryText()
        => OreBody() is not null
            ? Loc.P(OreLayout().Count,
                "This body gets {0} region from its size and abundance: at least one of each resource it holds, and exotic matter only on some bodies.",
                "This body gets {0} regions from its size and abundance: at least one of each resource it holds, and exotic matter only on some bodies.")
            : Loc.T("Regions follow from the body's size and abundance.");

    /// <summary>
    /// _oreSummary is non-null only after a build in generated mode, so in the other modes this
    /// does nothing.
    /// </summary>
    private void RefreshOreSummary()
    {
        if (_oreSummary is null || !GodotObject.IsInstanceValid(_oreSummary))
        {
            // Only the generated mode shows the summary.
            return;
        }
        string text = OreSummaryText();
        // Assigning the same string is still a layout write.
        if (_oreSummary.Text != text)
        {
            _oreSummary.Text = text;
        }
    }

    /// <summary>
    /// Rebuilds the section top down: mode chip, help for the mode, mine cap line, plan issue, then
    /// a fresh list host filled by BuildOreList.
    /// </summary>
    private void BuildOreRegions()
    {
        VBoxContainer col = _oreHost;
        // Cleared first so a summary label left over from a previous generated build is not
        // refreshed after the mode has changed.
        _oreSummary = null;
        CelestialBody? body = OreBody();
        // With no body to size, the cap shown falls back to 3.
        int cap = body is null ? 3 : ResourceDeposits.MineCapFor(body);
        string[] modeNames = LocAll(OreModeNames);
        string[] modeTooltips = LocAll(OreModeTooltips);
        // The chip index is cast straight to the mode, so the order of OreModeNames must match the
        // order of ResourceRegionMode.
        col.AddChild(UiKit.ChoiceRow(Loc.T("Layout"), modeNames, (int)_oreMode,
            choice => SetOreMode((ResourceRegionMode)(byte)choice), modeTooltips));

        // The chip's help sits under the chip.
        switch (_oreMode)
        {
            case ResourceRegionMode.Generated:
                _oreSummary = UiKit.BodyLabel(OreSummaryText(),
                    12, AppTheme.TextSecondary);
                col.AddChild(_oreSummary);
                break;
            case ResourceRegionMode.Random:
                col.AddChild(OreCountRow());
                col.AddChild(UiKit.BodyLabel(Loc.T(
                    "Placed and chosen like generated regions, the same in every world. Regions never sit under open water."),
                    12, AppTheme.TextSecondary));
                break;
            default:
                col.AddChild(UiKit.BodyLabel(AppTheme.IsMobile
                    ? Loc.T("Exactly the regions below. SHOW ON PREVIEW opens the preview at a region. There, tap a region to select it, drag it along the ground to move it, or drag its end handles to resize it.")
                    : Loc.T("Exactly the regions below. Click a region on the preview to select it, drag it along the ground to move it, or drag its end handles to resize it."),
                    12, AppTheme.TextSecondary));
                break;
        }

        col.AddChild(UiKit.BodyLabel(Loc.F(
            "Mine cap: {0} per region, from the body's size. On each region the first {1} mines yield in full, later ones less, and mines past the cap nothing.",
            cap, ResourceDeposits.FullYieldMinesFor(cap)),
            11, AppTheme.TextDim));

        // A null issue means the plan has nothing to report, and no red line is added.
        string issue = OrePlanIssue();
        if (issue is not null)
        {
            col.AddChild(UiKit.BodyLabel(issue,
                12, AppTheme.DangerBright));
        }

        // Recreated on every section build, which keeps RebuildOreList pointed at the host that is
        // currently on screen.
        _oreListHost = new VBoxContainer { Name = "OreRegionList", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _oreListHost.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        col.AddChild(_oreListHost);
        BuildOreList();
    }

    // The rows themselves, rebuilt when the list changes shape: a
    // value changes one row's detail in place (RefreshOreRowDetails).
    private void BuildOreList()
    {
        VBoxContainer col = _oreListHost;
        _oreRowDetails.Clear();
        CelestialBody? body = OreBody();
        int cap = body is null ? 3 : ResourceDeposits.MineCapFor(body);
        IReadOnlyList<ResourceDeposit> resolved = OreLayout();
        // Manual mode lists the authored regions; every other mode lists the layout resolved for
        // the body.
        bool manual = _oreMode == ResourceRegionMode.Manual;
        int count = manual ? _oreList.Count : resolved.Count;

        // A shorter list drops a selection past its end.
        if (_oreSelected >= count)
        {
            // If region 4 was selected and the list shrinks to three, the selection becomes -1 and
            // no editor opens.
            _oreSelected = -1;
        }

        col.AddChild(UiKit.SectionLabel(Loc.F("Regions ({0})", count)));

        if (count == 0)
        {
            col.AddChild(UiKit.BodyLabel(manual
                    ? Loc.T("No regions yet: this body has nothing to mine. Add one, or start from the generated layout.")
                    : Loc.T("This body gets no regions: give it some abundance, or a count above zero."),
                12, AppTheme.TextSecondary));
        }

        // The selected row is followed by its detail block: an editor for authored regions, a
        // read-only readout for resolved ones.
        for (int i = 0; i < count; i++)
        {
            // Generated rows show the derived values.
            if (manual)
            {
                AuthoredResourceRegion region = _oreList[i];
                col.AddChild(OreRow(i, region.Resource, region.Richness,
                    region.WidthMeters, region.Angle));
                if (i == _oreSelected)
                {
                    col.AddChild(OreEditor(i, region, cap));
                }
            }
            else
            {
                ResourceDeposit deposit = resolved[i];
                col.AddChild(OreRow(i, deposit.Kind, deposit.Richness,
                    2 * deposit.HalfWidthMeters, deposit.CenterAngle));
                if (i == _oreSelected)
                {
                    col.AddChild(OreReadout(deposit));
                }
            }
        }

        // Bottom-left placement like every other Add row.
        HFlowContainer actions = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        if (manual)
        {
            Button add = UiKit.OutlinedButton(Loc.T("ADD REGION"), AddOreRegion, LucideIcons.Plus);
            add.Name = "OreAdd";
            // Adding stops at 32 regions, the same ceiling the count field accepts, and needs a
            // body to place the region on.
            add.Disabled = _oreList.Count >= 32 || body is null;
            add.TooltipText = _oreList.Count >= 32
                ? Loc.F("A body can hold up to {0} regions", 32)
                : Loc.T("Add a region where the preview is looking, or in the widest free stretch of ground");
            actions.AddChild(add);
        }
        Button copy = UiKit.OutlinedButton(manual
                ? Loc.T("START FROM THE GENERATED LAYOUT")
                : Loc.T("EDIT THIS LAYOUT BY HAND"),
            CopyLayoutToManual, LucideIcons.Copy);
        copy.Name = "OreCopyLayout";
        // Both copy directions need a body, because the generated layout is worked out from it.
        copy.Disabled = body is null;
        copy.TooltipText = manual
            ? Loc.T("Replace the list with the regions this body would generate (undo brings your list back)")
            : Loc.T("Switch to MANUAL with these regions in the list, ready to move, resize or delete");
        actions.AddChild(copy);
        col.AddChild(actions);
    }

    // The region count of the count mode: same numeric FieldRow as the
    // other body fields, written only once it parses and differs from
    // the last written value.
    private Control OreCountRow()
    {
        // The count is committed only when it parses, lies between 0 and 32, and differs from
        // _oreCount.
        FieldGridRow gridRow = NewFieldRow(Loc.T("Number of regions"),
            false, out HBoxContainer row, out CenterContainer slot);
        // With no count of its own yet, the field shows how many regions the resolved layout has.
        LineEdit box = new LineEdit
        {
            Name = "OreCount",
            Text = (_oreCount ?? OreLayout().Count).ToString(CultureInfo.CurrentCulture),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        StyleStudioField(box, new Vector2(UiKit.StackFormFields ? 0 : FieldInputMinWidth,
            38f), 13, true);
        box.TextChanged += NumberAware(box, BodyFieldKind.Integer, text =>
        {
            if (!BodyNumberText.TryParseInteger(text.Trim(), out int parsed) ||
                parsed < 0 || parsed > 32)
            {
                _inputErrors[OreCountErrorKey] = Loc.F("Number of regions: type a whole number from 0 to {0}",
                    32);
                SetStatus(_inputErrors[OreCountErrorKey], true, false);
                MarkDirty(false);
                return;
            }
            _inputErrors.Remove(OreCountErrorKey);
            // While _oreCount is null no integer equals it, so the first valid entry is always
            // written, even when it matches the count shown.
            if (parsed == _oreCount)
            {
                return;
            }
            // The undo step is recorded before _oreCount changes; WriteOrePlan then stores the
            // plan.
            RecordResourceEdit(OreCountErrorKey);
            _oreCount = parsed;
            WriteOrePlan();
        });
        row.AddChild(box);
        EndFieldRow(row, FieldSlot(UnitSlotWidth()),
            FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        return gridRow;
    }

    // One placed region.
    private Control OreRow(int index, ResourceKind kind, int richness, double widthMeters, double angle)
    {
        bool selected = index == _oreSelected;
        // Clicking the selected row sends -1, so a second click closes its detail block.
        PanelContainer row = UiKit.RowCard(() => SelectOreRegion(selected ? -1 : index, false));
        row.Name = "OreRegion" + index.ToString(CultureInfo.InvariantCulture);
        // The highlight chrome applies only when the card is a KeycapPanel; any other card looks
        // the same selected or not.
        if (selected && row is KeycapPanel keycap)
        {
            keycap.Configure(KeycapChrome.Variant.Primary, 2f, 12f, 8f);
        }
        row.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0,
            PlumeTimelineHeightPx));

        // The inner containers ignore the mouse so clicks pass through to the card and reach its
        // select handler.
        HBoxContainer line = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddChild(line);

        Label swatch = UiKit.IconLabel(LucideIcons.Resource(kind),
            13, AppTheme.Resource(kind));
        swatch.VerticalAlignment = VerticalAlignment.Center;
        line.AddChild(swatch);

        VBoxContainer text = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        text.AddThemeConstantOverride("separation", 0);
        line.AddChild(text);

        Label name = UiKit.SansLabel(Loc.T(ResourceKinds.Name(kind)), 13,
            selected ? AppTheme.AccentBright : AppTheme.TextPrimary);
        name.ClipText = true;
        text.AddChild(name);

        Label detail = UiKit.SansLabel(OreRowDetail(widthMeters, angle), 11,
            AppTheme.TextSecondary);
        detail.ClipText = true;
        text.AddChild(detail);
        // Refreshed in place rather than rebuilt with the list (see
        // RefreshOreRowDetails), so the row keeps this label.
        _oreRowDetails.Add((detail, index));

        // Richness is clamped to the three pips, so 0 still lights one and anything above 3 lights
        // all three.
        line.AddChild(new ResourcePips
        {
            Steps = 3,
            Lit = Math.Clamp(richness, 1, 3),
            Color = AppTheme.Resource(kind),
        });

        return row;
    }

    private string OreRowDetail(double widthMeters, double angle)
        => Loc.F("{0} wide · {1}", ShortSpan(widthMeters), AngleText(angle));

    // The angle in the current unit; degrees sit right against the number.
    private static string AngleText(double angle)
    {
        // The angle is normalized before conversion, so equal directions written with different
        // turns print the same.
        MeasureUnit unit = BodyStudioUnits.Current(MeasureQuantity.Angle);
        double shown = unit.FromSi(ResourceDeposits.Normalize(angle));
        // Decimals shrink as the magnitude grows: at or above PercentScale none, from 10 one,
        // below that up to two, so 3.14159 prints as 3.14 when PercentScale is above it.
        string text = shown.ToString(Math.Abs(shown) >= PercentScale ? "0" : Math.Abs(shown) >= 10 ? "0.#" : "0.##",
                CultureInfo.CurrentCulture);
        // A degree sign sits against the number; any other symbol gets a space.
        return unit.Symbol == "°"
            ? text + unit.Symbol
            : text + " " + unit.Symbol;
    }

    /// <summary>
    /// Only manual rows are edited in place, so other modes keep the labels they were built with.
    /// </summary>
    private void RefreshOreRowDetails()
    {
        if (_oreMode != ResourceRegionMode.Manual)
        {
            return;
        }
        foreach ((Label detail, int index) in _oreRowDetails)
        {
            // Entries can point past a list that has just shrunk or at labels already freed, until
            // the next BuildOreList replaces them.
            if (index >= _oreList.Count || !GodotObject.IsInstanceValid(detail))
            {
                continue;
            }
            string text = OreRowDetail(_oreList[index].WidthMeters, _oreList[index].Angle);
            // Writing the value back even when unchanged still costs a
            // relayout.
            if (detail.Text != text)
            {
                detail.Text = text;
            }
        }
    }

    /// <summary>
    /// A read-only block for a resolved deposit, with its richness, cap, detection and pad
    /// distance, plus a button that centres the preview on the deposit at its full width.
    /// </summary>
    private Control OreReadout(ResourceDeposit deposit)
    {
        VBoxContainer box = OreDetailBox();
        box.AddChild(UiKit.BodyLabel(Loc.F(
            "Richness {0} of 3, mine cap {1}, {2}. {3}.",
            deposit.Richness, deposit.MineCap, DetectionText(deposit.Detection),
            PadDistance(deposit.CenterAngle)),
            12, AppTheme.TextSecondary));
        HFlowContainer actions = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        actions.AddChild(UiKit.OutlinedButton(Loc.T("SHOW ON PREVIEW"), () =>
            FocusPreviewOnOreRegion(deposit.CenterAngle, 2 * deposit.HalfWidthMeters),
            LucideIcons.Crosshair));
        box.AddChild(actions);
        return box;
    }

    /// <summary>
    /// Any detection other than DeepSpace or Geo gets the samples text.
    /// </summary>
    private static string DetectionText(DepositDetection detection) => detection switch
    {
        DepositDetection.DeepSpace => Loc.T("a telescope can spot it"),
        DepositDetection.Geo => Loc.T("a geo scanner finds it"),
        _ => Loc.T("only samples find it"),
    };

    // The block for one region, shown under its row when it is selected.
    private static VBoxContainer OreDetailBox()
    {
        // Both the readout and the manual editor use this box, so both carry the name
        // OreRegionEditor.
        VBoxContainer box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.Name = "OreRegionEditor";
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        return box;
    }
}
