/*
 * Keeps the fabrication room's materials strip, temporary-bag picker and canvas statistics cards
 * up to date. RefreshEmbeddedMaterials prices the blueprint through the embedded context and
 * caches the result. It then builds a change key, so the strip is laid out again only when the
 * price, selection, width or UI scale changes. The layout fills the available width greedily and
 * otherwise falls back to a narrow "fab" mode. OpenEmbeddedBag groups the bag's parts into picker
 * rows whose buttons place a part at the view centre. BuildSelectionPanel builds the stats column
 * and the FAB column before laying them out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Builder used inside the rocket fabrication room of a colony scene:
/// the embedded materials strip, the temporary bag picker and the on-canvas
/// statistics cards.</summary>
internal sealed partial class BuilderController
{
    private void RefreshEmbeddedMaterials(BuilderEmbeddedContext context)
    {
        // Nothing happens until the strip's row and host exist. Bag counts are refreshed on every
        // call, before the change key can cut the call short.
        if (_embeddedGaugeRow == null || _embeddedStripHost == null) return;
        RefreshEmbeddedBagCounts();
        // Repricing happens only when _blueprint refers to a different object than the one last
        // priced. If DescribeMaterials is absent, the price falls back to no note and an empty
        // material list.
        if (!ReferenceEquals(_embeddedPricedBlueprint, _blueprint))
        {
            _embeddedPricedBlueprint = _blueprint;
            _embeddedPrice = context.DescribeMaterials?.Invoke(_blueprint) ?? (null, Array.Empty<EmbeddedMaterial>());
        }
        var (note, materials) = _embeddedPrice;
        var selected = SelectedPartCost();
        float width = _embeddedStripHost.Size.X;
        // Everything that affects layout goes into one string. Each material contributes its kind,
        // its need rounded to whole kilograms and its shortage flag. If the key matches the
        // previous call, the whole relayout is skipped.
        string key =
            note + "|" + selected + "|" + Mathf.RoundToInt(width) + "|" + AppTheme.UiScale +
            "|" + string.Join(";", materials.Select(m => $"{m.Kind}:{m.NeedKg.ToString("0", CultureInfo.InvariantCulture)}:{m.Short}"));
        if (key == _embeddedMaterialsKey) return;
        _embeddedMaterialsKey = key;
        // The cost tag lists only kinds above 0.5 kg, under the part's prefix with any trailing
        // colon removed.
        if (selected is { } part)
            _embeddedCostTag.Set(part.prefix.TrimEnd(':'),
                ResourceKinds.All.Where(k => part.cost[k] > 0.5).Select(k => (k, part.cost[k])));
        (ResourceKind Kind, double NeedKg)[] build = materials.Where(m => m.NeedKg > 0.5).Select(m => (m.Kind, m.NeedKg)).ToArray();
        // The build tag gets the same 0.5 kg filter. When nothing passes, its label says there is
        // nothing new to build.
        _embeddedBuildTag.Set(build.Length > 0 ? T("Build total") : T("Build total: nothing new"), build);

        // A mobile device in landscape is treated as compact, just like a compact theme.
        bool compact = AppTheme.IsCompact || (AppTheme.IsMobile && !AppTheme.IsPortrait);
        float gap = AppTheme.S(8f), bag = _embeddedBagKey != null ? AppTheme.S(144f) + gap : 0f;
        float cost = selected.HasValue ? _embeddedCostTag.CustomMinimumSize.X + gap : 0f;
        float build0 = _embeddedBuildTag.CustomMinimumSize.X + gap;
        // Four gauges (a gauge card is g unscaled pixels wide, see EvaMaterialGauge.SetCardWidth)
        // plus 24 px of fixed spacing.
        static float RowW(float g) => AppTheme.S(g) * 4f + 24f;
        // Gauges shrink to 144 units only when the default width plus the build and cost tags
        // overflows but a 144-wide row plus the build tag fits. At scale 1, RowW(144) is 144*4+24
        // = 600. With a build tag of 90 that totals 690, so the shrink happens when the strip is
        // at least 690 wide.
        float gauge = RowW(EmbeddedGaugeWidth) + build0 + cost > width && RowW(144f) + build0 <= width
            ? 144f : EmbeddedGaugeWidth;
        float row = RowW(gauge);
        float note0 = note != null ? AppTheme.S(160f) + gap : 0f;
        // Fab mode is forced on compact layouts, or when even the gauge row alone is wider than
        // the strip.
        bool fab = compact || row > width;
        float used = row;
        // The extras are admitted in order: build total first, then selected-part cost, then note.
        // Each one must fit in the width left after the ones already admitted.
        bool showBuild = !fab && used + build0 <= width;
        used += showBuild ? build0 : 0f;
        bool showCost = !fab && selected.HasValue && used + cost <= width;
        used += showCost ? cost : 0f;
        bool showNote = !fab && note != null && used + note0 <= width;
        // Every resource kind gets a gauge, so _embeddedGauges must hold an entry for each kind.
        // Kinds absent from the price show a need of zero and no shortage. When _embeddedStock is
        // null, the priced HaveKg replaces the stock lookup.
        foreach (var k in ResourceKinds.All)
        {
            double g = 0;
            bool s = false;
            double stock = EmbeddedStockKg(k);
            foreach (var m in materials) if (m.Kind == k) { g = m.NeedKg; s = m.Short; if (_embeddedStock == null) stock = m.HaveKg; }
            _embeddedGauges[k].SetCardWidth(gauge);
            _embeddedGauges[k].Set(stock, g, s, fab);
        }
        // The text is assigned only when it differs, which avoids needless relayout of the label.
        if (_embeddedNote.Text != (note ?? "")) _embeddedNote.Text = note ?? "";
        SetVisibleIfChanged(_embeddedNote, showNote);
        SetVisibleIfChanged(_embeddedCostTag, showCost);
        SetVisibleIfChanged(_embeddedBuildTag, showBuild);
        if (_embeddedBagSpacer != null) SetVisibleIfChanged(_embeddedBagSpacer, !fab);
        if (_embeddedBagKey != null)
        {
            if (_embeddedBagIcon != null) EvaIcons.Resize(_embeddedBagIcon, FabSideTight);
            // In fab mode the bag key narrows to an icon-sized 44 units and its name is hidden.
            var bagSize = new Vector2(AppTheme.S(fab ? 44f : 144f), 0);
            if (_embeddedBagKey.CustomMinimumSize != bagSize) _embeddedBagKey.CustomMinimumSize = bagSize;
            SetVisibleIfChanged(_embeddedBagName, !fab);
        }
        // Gauge spacing tightens from 8 to 4 units in fab mode. The override is written only when
        // the value changes.
        int separation = Mathf.RoundToInt(AppTheme.S(fab ? 4f : 8f));
        if (_embeddedGaugeRow.GetThemeConstant("separation") != separation)
            _embeddedGaugeRow.AddThemeConstantOverride("separation", separation);
        // The strip is taller in fab mode (68 versus 58 units).
        var stripSize = new Vector2(0, AppTheme.S(fab ? 68f : 58f));
        if (_embeddedStripHost.CustomMinimumSize != stripSize) _embeddedStripHost.CustomMinimumSize = stripSize;
    }

    /// <summary>The bag opens a picker of the parts removed during this build, grouped by
    /// part and dry mass. Picking one closes the picker and places it in the middle of the view.</summary>
    private void OpenEmbeddedBag()
    {
        IReadOnlyList<InventoryItem> bag = Embedded?.BagItems?.Invoke();
        // Without a bag callback, or if it returns null, no modal opens.
        if (bag == null) return;
        UiModal modal = UiModal.Open(_host, T("TEMPORARY BAG"), 440f);
        // pendingStock is null when there is no pending callback. Every row then reports zero
        // committed parts.
        HashSet<string> pendingStock = Embedded?.PendingBagItems?.Invoke().Select(item => item.Id).ToHashSet();
        modal.Content.AddChild(UiKit.BodyLabel(
            T("Parts removed during this build can be reused here, from the palette, or by importing a rocket. Unused parts are permanently deleted when you confirm. Cancel restores the original parts."),
            11, AppTheme.TextSecondary));
        var grouped = new List<(GridPart Part, PartDef Def, int Count, int Committed)>();
        foreach (InventoryItem item in bag)
        {
            // Items with a non-positive count, or whose part does not resolve to a catalog
            // definition, are left out.
            if (item.Count <= 0) continue;
            PartDef def = PartCatalog.Resolve(item.Part);
            if (def == null) continue;
            PartChoice choice = PartChoice.From(item.Part);
            double dry = MaterialCost.Of(item.Part).TotalKg;
            int committed = pendingStock?.Contains(item.Id) == true ? item.Count : 0;
            // Items merge into the first existing group with the same PartChoice and a dry mass
            // within EmbeddedReusableMassToleranceKg. The group keeps the first item's GridPart,
            // which later serves as the placement template.
            int existing = grouped.FindIndex(g => PartChoice.From(g.Part) == choice &&
                Math.Abs(MaterialCost.Of(g.Part).TotalKg - dry) <= EmbeddedReusableMassToleranceKg);
            if (existing < 0) grouped.Add((item.Part, def, item.Count, committed)); else grouped[existing] = grouped[existing] with { Count = grouped[existing].Count + item.Count, Committed = grouped[existing].Committed + committed };
        }
        if (grouped.Count == 0)
            modal.Content.AddChild(UiKit.BodyLabel(T("The temporary bag is empty."), 13));
        foreach (var (part, def, count, committed) in grouped)
        {
            // The template is copied onto the active frame, keeping the bag part's rotation and
            // mirroring.
            var template = new GridPart(part) { FrameId = _activeFrameId };
            Button btn = UiKit.DialogButton("", () =>
            {
                modal.Close();
                // Spawn where the player is looking — the grid view's midpoint.
                Vec2D centre = _canvas.CentreCell();
                (long w, long h) = RotatedCellSize(template, def);
                // The part's lower-left cell is offset by half its rotated size so that it sits
                // centred on the view. For example, centre X 10 and width 3 give a left of
                // RoundCell(8.5).
                long left = RoundCell(centre.X - w * 0.5), bottom = RoundCell(centre.Y - h * 0.5);
                // The id is formed from _instanceCounter before placement. It is selected and kept
                // in view only if TryPlaceCatalogAt succeeds.
                string instance = "p" + _instanceCounter;
                if (TryPlaceCatalogAt(def, left, bottom, (template.Rotation, template.Mirrored), template))
                {
                    Select(instance);
                    _canvas.RequestKeepSelectionInView();
                }
            });
            btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            btn.TooltipText = T("Place one in the middle of the view");
            // Decorative children ignore the mouse so that clicks and the tooltip reach the button
            // underneath.
            var rowH = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            var contentPad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            contentPad.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            int padX = Mathf.RoundToInt(AppTheme.S(12f));
            int padY = Mathf.RoundToInt(AppTheme.S(8f));
            contentPad.AddThemeConstantOverride("margin_left", padX);
            // The right margin adds the vertical padding as well, leaving extra room beside the
            // count label.
            contentPad.AddThemeConstantOverride("margin_right", padX + padY);
            contentPad.AddThemeConstantOverride("margin_top", padY);
            contentPad.AddThemeConstantOverride("margin_bottom", padY);
            contentPad.AddChild(rowH);
            rowH.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
            var thumb = new PartThumbnail { Part = def, CustomMinimumSize = AppTheme.Size(EmbeddedBagIconSize, EmbeddedBagIconSize) };
            rowH.AddChild(thumb);
            var lines = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
            Label no = UiKit.SansLabel(PartPalette.DisplayName(def), 13, AppTheme.TextPrimary);
            no.MouseFilter = Control.MouseFilterEnum.Ignore;
            lines.AddChild(no);
            Label info = UiKit.BodyLabel(PartPalette.TileMetricLabel(def) + (committed > 0 ? F(". {0} removed during this build", committed) : ""), 11, AppTheme.TextSecondary);
            info.MouseFilter = Control.MouseFilterEnum.Ignore;
            lines.AddChild(info);
            rowH.AddChild(lines);
            Label cnt = UiKit.SansLabel("×" + count.ToString(CultureInfo.InvariantCulture), 14, AppTheme.TextPrimary);
            cnt.MouseFilter = Control.MouseFilterEnum.Ignore;
            cnt.VerticalAlignment = VerticalAlignment.Center;
            rowH.AddChild(cnt);
            // The button is tall enough for the thumbnail, both vertical margins and 4 more scaled
            // units, because the padded content is a child rather than the button's own text.
            btn.CustomMinimumSize = new Vector2(0, AppTheme.S(EmbeddedBagIconSize) + 2 * padY + AppTheme.S(4f));
            btn.AddChild(contentPad);
            modal.Content.AddChild(btn);
        }
    }

    /// <summary>Tooltip text used by the canvas's rotate button.</summary>
    private static string RotateFabTooltip => T("Rotate 90°");

    /// <summary>Info column in the top-right corner of the canvas: the grid
    /// statistics card and the selection statistics card, plus the
    /// rotate / mirror FAB column.</summary>
    private void BuildSelectionPanel()
    {
        // The layout step runs last, because it arranges the stats column and the FAB column built
        // just before it.
        BuildStatsPanel();
        BuildFabColumn();
        LayoutSelectionPanel();
    }

    /// <summary>Stats column: grid card on top, selection card underneath, as one
    /// column that grows leftwards off the canvas' top-right corner.</summary>
    private void BuildStatsPanel()
    {
        var wrap = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        wrap.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
        // The anchor is the top-right corner with growth toward the start, so wider content
        // extends leftwards onto the canvas.
        wrap.GrowHorizontal = Control.GrowDirection.Begin;   // column grows leftwards
        wrap.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(12f)));
        wrap.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(12f)));
        _canvasHost.AddChild(wrap);

        var col = new VBoxContainer();
        _selectionPanel = col;
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        col.MouseFilter = Control.MouseFilterEnum.Pass;
        // The column starts shown or hidden according to _infoOpen.
        col.Visible = _infoOpen;
        // A minimum width keeps the cards from collapsing while their labels are empty.
        col.CustomMinimumSize = AppTheme.Size(ColonyNoteMinWidth, 0f);
        wrap.AddChild(col);

        _statsLabel = MakeStatsLabel();
        _statsPanel = MakeStatsCard(_statsLabel);
        col.AddChild(_statsPanel);
        _selectionStatsLabel = MakeStatsLabel();
        _selectionStatsPanel = MakeStatsCard(_selectionStatsLabel);
        col.AddChild(_selectionStatsPanel);
    }

    /// <summary>
    /// Smart word wrapping combined with expand-fill lets long statistics lines wrap within the
    /// column width rather than widening it.
    /// </summary>
    private static Label MakeStatsLabel()
    {
        var label = new Label { Text = "" };
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return label;
    }

    /// <summary>
    /// The label is wrapped in scaled padding inside a panel that uses the shared card style.
    /// </summary>
    private static PanelContainer MakeStatsCard(Label label)
    {
        var card = new PanelContainer();
        card.AddUiStyleboxOverride("panel", StatsCardStyle());
        var pad = new MarginContainer();
        pad.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(10f)));
        pad.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(10f)));
        pad.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(8f)));
        pad.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(8f)));
        pad.AddChild(label);
        card.AddChild(pad);
        return card;
    }

    /// <summary>Card surface shared by the grid statistics card and the
    /// selection statistics card.</summary>
    private static StyleBoxFlat StatsCardStyle() => UiKit.RoundBox(
        AppTheme.WithA(AppTheme.Surface, 0.94f), AppTheme.WithA(AppTheme.Accent, 0.30f), 1,
        12, 8, null, 0f, 2f);
}
