using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Godot;
using GarleZa.Persistence;
using GarleZa.Community;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using static GarleZa.Loc;

namespace GarleZa.UI;

sealed partial class BuilderController
{
    // Bench driver: emits touch events on the real canvas.
    private void BenchTouch(int index, Vector2 at, bool pressed) =>
        BenchPush(new InputEventScreenTouch { Index = index, Position = at, Pressed = pressed });
    private void BenchTouchDrag(int index, Vector2 at, Vector2 relative) =>
        BenchPush(new InputEventScreenDrag { Index = index, Position = at, Relative = relative });
    /// <summary>
    /// A pinch: two fingers spread apart about a point just above the canvas
    /// centre, then fold back together, while the pair drifts across the canvas.
    /// </summary>
    private Task BenchPinch(string name, int reps)
    {
        var rect = _canvas.GetGlobalRect();
        var center = rect.Position + rect.Size * new Vector2(0.5f, 0.4f);
        // Each finger starts 10% of the shorter canvas side from the centre point, so they begin
        // 20% of that side apart.
        float spread = Math.Min(rect.Size.X, rect.Size.Y) * 0.1f;
        Vector2 a = default, b = default;
        // The spread grows over the first half of the track and folds back
        // over the second.
        return BenchSequence(name, reps, 40,
            (_, _) =>
            {
                a = center - new Vector2(spread, 0f);
                b = center + new Vector2(spread, 0f);
                BenchTouch(0, a, true);
                BenchTouch(1, b, true);
            },
            (_, s) =>
            {
                // leg rises 0→20 and falls back to 0 by step 40. At leg 20 the radius is spread ×
                // (1 + 20 × 0.08) = 2.6 × spread, and at step 40 it is back to spread.
                int leg = s <= 20 ? s : 40 - s;
                // The pair drifts as a whole while pinching, up to (60, 20) px at step 40, so the
                // gesture pans as well as zooms.
                var swing = new Vector2(s * 1.5f, s * 0.5f);
                float r = spread * (1f + leg * 0.08f);
                var na = center + swing - new Vector2(r, 0f);
                var nb = center + swing + new Vector2(r, 0f);
                // Relative is the true delta from the last reported point. That holds only because
                // a and b are advanced to na and nb after every step.
                BenchTouchDrag(0, na, na - a);
                BenchTouchDrag(1, nb, nb - b);
                a = na;
                b = nb;
            },
            _ =>
            {
                // Fingers lift in the reverse order to how they were pressed, at their last
                // dragged positions.
                BenchTouch(1, b, false);
                BenchTouch(0, a, false);
            });
    }

    private Task BenchPanAfterZoom(string name, int reps)
    {
        var rect = _canvas.GetGlobalRect();
        var center = rect.Position + rect.Size * new Vector2(0.45f, 0.5f);
        return BenchSequence(name, reps, 24,
            (r, _) => BenchWheel(center, r % 2 == 0),
            (r, s) =>
            {
                // The sign alternates per rep, so even reps pan one way and odd reps pan back. The
                // wheel argument alternates with it.
                float sign = r % 2 == 0 ? 1f : -1f;
                // The middle button is pressed only on the first step. Later steps are drag
                // motions carrying the Middle mask.
                if (s == 1)
                    BenchButton(center, MouseButton.Middle, true);
                BenchMotion(center + new Vector2(sign * 6f * s, sign * 3f * s),
                    new Vector2(sign * 6f, sign * 3f), MouseButtonMask.Middle);
            },
            r =>
            {
                float sign = r % 2 == 0 ? 1f : -1f;
                // 24 steps × (6, 3) px is the final motion point, so the middle button is released
                // where the drag ended.
                BenchButton(center + new Vector2(sign * 24f * 6, sign * 12f * 6),
                    MouseButton.Middle, false);
            });
    }

    private Task BenchPan(string name, int reps)
    {
        var start = _canvas.GetGlobalRect().Position + new Vector2(40f, 40f);
        float dir = 1f;
        return BenchGesture(name, reps, 30,
            () =>
            {
                // dir is flipped before each rep, so the first rep runs in the negative direction
                // and successive reps undo each other's pan.
                dir = -dir;
                BenchButton(start, MouseButton.Middle, true);
            },
            s => BenchMotion(start + new Vector2(dir * 8f * s, dir * 4f * s),
                new Vector2(dir * 8f, dir * 4f), MouseButtonMask.Middle),
            () => BenchButton(start + new Vector2(dir * 8f * 30, dir * 4f * 30),
                MouseButton.Middle, false));
    }

    private async Task BenchStaging(int reps)
    {
        // stage-select toggles indices 0 and 1, and stage-assign reads _stageDrafts[1], so both
        // need a second stage.
        if (_stageDrafts.Count < 2)
        {
            GD.Print("EDITBENCH staging skipped: fewer than two stages");
            return;
        }
        // The stages button opens the editor; each rep closes it again and
        // waits until it is gone.
        await BenchMeasure("staging-open", reps, () => _stagingFab.EmitSignal(BaseButton.SignalName.Pressed),
            null, () => CloseStagingDialog(), BenchStagingClosed);
        await BenchStagingClosed();
        // The open measurement leaves the dialog closed, so it is reopened for the later steps.
        if (!StagingEditorOpen)
            ToggleStagingPanel();
        await BenchSettle();
        if (_stagingEditor == null)
        {
            GD.Print("EDITBENCH staging skipped: the editor did not open");
            return;
        }
        var editor = _stagingEditor;
        bool flip = false;
        await BenchMeasure("stage-select", reps, () =>
        {
            flip = !flip;
            editor.Select(flip ? 1 : 0);
        });
        // Stage 0 is selected, so toggling a part of stage 1 assigns it across stages.
        editor.Select(0);
        await BenchSettle();
        // The open editor's footprint must not cost the builder anything.
        await BenchIdle("idle-stage-shown");
        // A real assignment: the last part of the second stage is moved, and
        // the matching undo restores the plan, so the bench never leaves the
        // blueprint mutated.
        string foreign = _stageDrafts[1].PartIds.Last();
        await BenchMeasure("stage-assign", reps, () => ToggleStagePart(foreign),
            null, () => editor.DevPressButton("Undo stage edit"));
        // The stage selection is cleared before closing so the editor is left with no stage
        // picked.
        editor.Select(null);
        await BenchSettle();
        CloseStagingDialog();
        await BenchStagingClosed();
    }

    private async Task BenchStagingClosed()
    {
        // Waits at most 240 frames for both the dialog and the dock to go, then settles whether or
        // not they did.
        for (int i = 0; i < 240 && (_stagingDialog != null || _stagingDock != null); i++)
            await BenchFrame();
        await BenchSettle();
    }

    public void DevPoseEdit(string pose)
    {
        string[] geo;
        // Every pose first drops the carry hold, so the hold set by a carry pose lasts only until
        // the next pose.
        _canvas.Controller.DevHoldCarry = false;
        var bench = FrontendHost.Current?.Settings;
        if (pose == "release")
        {
            // Finish the in-progress drag: a latched button+motion on the canvas,
            // or the palette drag.
            if (_editPoseDragEnd is { } end)
            {
                BenchButton(end, MouseButton.Left, false);
            }
            else if (_canvas.Controller.IsDraggingPalettePart)
            {
                _canvas.Controller.EndPaletteDrag(_editPosePaletteEnd);
            }
            _editPoseDragEnd = null;
            return;
        }
        if (pose == "clip:on" || pose == "clip:off")
        {
            // Toggle part clipping through the live settings.
            if (bench != null)
            {
                bench.CheatPartClipping = pose == "clip:on";
                _canvas.QueueRedraw();
                return;
            }
        }
        if (pose == "mirror:on" || pose == "mirror:off")
        {
            SetMirrorMode(pose == "mirror:on");
            return;
        }
        if (pose.StartsWith("ref:"))
        {
            DevLoadReferenceImage(pose.Substring("ref:".Length));
            return;
        }
        // Restore the editor's framing before the next pose measures.
        _canvas.FrameBlueprintForSnapshot(_canvas.Size, 0.15f);
        // Invariant culture makes "1.5" parse the same in every locale.
        if (pose.StartsWith("zoom:") && float.TryParse(pose.Substring("zoom:".Length),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float ppc))
        {
            var (pan, zoom) = _canvas.Controller.ViewState;
            _canvas.Controller.ViewState = (pan, zoom * ppc);
            return;
        }
        // settle:a:b first zooms to framed × b. After 0.3 s it carries the view back to the framed
        // pan at framed × a. For example, settle:1:3 zooms in 3× and then carries back to the
        // framed zoom.
        if (pose.StartsWith("settle:") &&
            (geo = pose.Split(':')).Length == 3 &&
            float.TryParse(geo[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float settleAt) &&
            float.TryParse(geo[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float settleFactor))
        {
            var framed = _canvas.Controller.ViewState;
            _canvas.Controller.ViewState = (framed.Pan, framed.Zoom * settleFactor);
            // After a short delay, carry the view back to the framed pan at
            // the settle zoom.
            _host.GetTree().CreateTimer(0.3).Timeout += () =>
            {
                // The timer can fire after the canvas has been freed.
                if (GodotObject.IsInstanceValid(_canvas))
                    _canvas.Controller.DevFocusCell(new Vector2((float)framed.Pan.X, (float)framed.Pan.Y),
                        framed.Zoom * settleAt);
            };
            return;
        }
        if (pose.StartsWith("carry:") && float.TryParse(pose.Substring("carry:".Length),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float carryBy))
        {
            // After a short delay, hold the carry on and zoom about the centre.
            _host.GetTree().CreateTimer(0.3).Timeout += () =>
            {
                // The timer can fire after the canvas has been freed. The hold is set only when it
                // does fire.
                if (!GodotObject.IsInstanceValid(_canvas)) return;
                _canvas.Controller.DevHoldCarry = true;
                _canvas.Controller.DevZoomAround(_canvas.Size * 0.5f, carryBy);
            };
            return;
        }
        var ids = BenchPickParts(2);
        if (ids.Count == 0) return;

        // Every pose but the plain frame focuses the view on the first picked part.
        if (pose != "frame")
        {
            var zoomHost = FindByInstanceId(ids[0]);
            if (zoomHost != null && PartCatalog.Resolve(zoomHost) is var zoomDef && zoomDef != null)
            {
                var zc = PartPlacement.CentreMetres(zoomDef, zoomHost);
                // Dividing the metre centre by the cell size gives the cell coordinates
                // DevFocusCell expects.
                const double m = CellMetres;
                _canvas.Controller.DevFocusCell(
                    new Vector2((float)(zc.X / m), (float)(zc.Y / m)),
                    0.6f);
                // Re-pick: the layout changes with the framing, and the pose must
                // measure parts that are really on the zoomed screen.
                ids = BenchPickParts(2);
                if (ids.Count == 0) return;
            }
        }

        if (pose == "select")
        {
            BenchClick(BenchPartCentre(ids[0]));
        }
        else if (pose == "drag")
        {
            Select(ids[0]);
            var s = BenchPartCentre(ids[0]);
            // At least 4 px per step, so the drag still moves at very low zoom. It makes six
            // one-cell steps to the right.
            float pitch = Math.Max(4f, _canvas.Controller.DevPixelsPerCell);
            BenchMotion(s, Vector2.Zero, (MouseButtonMask)0);
            BenchButton(s, MouseButton.Left, true);
            for (int i = 1; i <= 6; i++)
                BenchMotion(s + new Vector2(pitch * i, 0f), new Vector2(pitch, 0f), MouseButtonMask.Left);
            // The button stays down. The "release" pose lifts it at this point.
            _editPoseDragEnd = s + new Vector2(pitch * 6f, 0f);
        }
        else if (pose == "palette")
        {
            var def = PartCatalog.TryById("fuel_tank");
            if (def != null)
            {
                var cr = _canvas.GetGlobalRect();
                // The palette drag starts near the bottom-right of the canvas (85%, 95%) and is
                // held at (70%, 45%). That point is stored so "release" drops the part there.
                _editPosePaletteEnd = cr.Position + new Vector2(cr.Size.X * 0.7f, cr.Size.Y * 0.45f);
                _canvas.Controller.BeginPalettePartDrag(def, cr.Position + new Vector2(cr.Size.X * 0.85f, cr.Size.Y * 0.95f));
                _canvas.Controller.UpdatePaletteDrag(_editPosePaletteEnd);
            }
        }
    }

    private static double Percentile(List<double> values, double p)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        // Index is (int)(count × p), capped at the last element. With 10 values, p = 0.5 picks
        // index 5 (the upper median), p = 0.95 picks index 9, and p = 1 is capped from 10 to 9. An
        // empty list gives 0. The sort works on a copy, so the caller's list keeps its order.
        return sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * p))];
    }

    private BuilderEmbeddedContext Embedded => _host.EmbeddedContext;
    internal bool ExternalWorldView => Embedded?.HasExternalView == true;
    internal IReadOnlySet<string> EmbeddedBuiltPartIds => Embedded?.BuiltPartIds?.Invoke();
    internal static float EmbeddedPaletteExtraHeight =>
        AppTheme.IsMobile ? FabSideTouch : EmbeddedPaletteCostHeight;
    internal static float EmbeddedPaletteTileWidth => AppTheme.IsMobile ? 120 : 96;
    private static float EmbeddedPaletteDockWidth => EmbeddedPaletteTileWidth + 4f;

    private static (
        (ResourceKind kind, double tonnes)[] costs,
        string detail) CatalogPartCost(PartChoice choice)
    {
        // The generation is read before the lock. A table from an older catalog generation is
        // discarded whole, so cached costs never outlive the catalog they came from.
        int generation = PartCatalog.Generation;
        // The cache is static and shared, so reads and fills happen under one lock.
        lock (EmbeddedPartCostLock)
        {
            var table = _embeddedPartCosts;
            if (table is null || table.Generation != generation)
                _embeddedPartCosts = table = new EmbeddedPartCostTable(generation);
            if (table.Costs.TryGetValue(choice, out var cached))
                return cached;
            var bill = WeldPlan.CostOf(choice);
            var costs = ResourceKinds.All
                .Where(kind => bill[kind] > 0.5)
                .Select(kind => (kind, tonnes: bill[kind]))
                .ToArray();
            string detail = costs.Length > 0
                ? string.Join(", ", costs.Select(item => ResourceKinds.Name(item.kind) + " " + WeldBudgetText.Tonnes(item.tonnes)))
                : T("No materials required");
            // The stored entry is also the return value, so later calls get the identical tuple.
            return table.Costs[choice] = (costs, detail);
        }
    }

    private static (ResourceKind kind, double tonnes)[] EmbeddedPartCost(PartDef def) =>
        CatalogPartCost(PartChoice.From(def)).costs;

    private string EmbeddedPartCostDetail(PartDef def) =>
        Embedded?.DescribePart?.Invoke(def) is { } description && !string.IsNullOrWhiteSpace(description)
            ? description
            : CatalogPartCost(PartChoice.From(def)).detail;

    /// <summary>Stock left in the report's materials at hand, for the palette card's
    /// badge. Infinite until a stock has been stamped.</summary>
    internal double EmbeddedStockKg(ResourceKind kind) =>
        _embeddedStock is MaterialBill b ? b[kind] : double.PositiveInfinity;

    /// <summary>Reusable parts of this kind in the bag inventory, as last counted by
    /// <see cref="RefreshEmbeddedBagCounts"/>.</summary>
    internal int EmbeddedBagCount(PartDef def) =>
        _embeddedBagCounts.TryGetValue(PartChoice.From(def), out var count) ? count : 0;

    private void RefreshEmbeddedBagCounts()
    {
        if (Embedded?.BagItems is not { } bagItems)
            return;
        var inventory = bagItems();
        // A recount happens only when the source hands back a different inventory object or the
        // catalog generation changed.
        if (ReferenceEquals(inventory, _embeddedBagCounted) &&
            _embeddedBagCatalogGeneration == PartCatalog.Generation)
            return;
        if (_embeddedBagCatalogGeneration != PartCatalog.Generation)
        {
            _embeddedBagCatalogGeneration = PartCatalog.Generation;
            // Palette dry masses belong to one catalog generation and are dropped with it.
            _embeddedPaletteDryMass.Clear();
        }
        _embeddedBagCounted = inventory;
        _embeddedBagCounts.Clear();
        for (int i = 0; i < inventory.Count; i++)
        {
            // Empty stacks are not counted.
            if (inventory[i].Count <= 0)
                continue;
            var choice = PartChoice.From(inventory[i].Part);
            if (!_embeddedPaletteDryMass.TryGetValue(choice, out double paletteDryKg))
            {
                var def = PartCatalog.Resolve(choice);
                // Parts the catalog cannot resolve are left out of the counts.
                if (def is null)
                    continue;
                paletteDryKg = MaterialCost.Of(
                    def,
                    PartVariants.Template(def),
                    null).TotalKg;
                _embeddedPaletteDryMass[choice] = paletteDryKg;
            }
            // A part counts as reusable only if its mass is within tolerance of the catalog
            // template's dry mass.
            if (Math.Abs(MaterialCost.Of(inventory[i].Part).TotalKg - paletteDryKg) >
                EmbeddedReusableMassToleranceKg)
                continue;
            // Stacks of the same choice add up in a long and are capped at int.MaxValue, so
            // duplicates cannot overflow.
            _embeddedBagCounts[choice] = (int)Math.Min(int.MaxValue,
                (long)_embeddedBagCounts.GetValueOrDefault(choice) + inventory[i].Count);
        }
        // Freed tiles are pruned before the redraw is queued.
        _embeddedCostTiles.RemoveAll(static tile => !GodotObject.IsInstanceValid(tile));
        foreach (var tile in _embeddedCostTiles)
            tile.QueueRedraw();
    }

    /// <summary>Re-stamp the stock from the report's materials at hand and redraw the
    /// cards so their cost badges show the new numbers. No-op without a materials
    /// source, or when no kind's stock moved by 0.5 or more.</summary>
    internal void RefreshEmbeddedStock()
    {
        if (Embedded?.MaterialsAtHand is not { } materialsAtHand)
            return;
        var stock = materialsAtHand();
        // The stock is unchanged only if every kind stays within 0.5. One moved kind re-stamps all
        // of them.
        if (_embeddedStock is { } old &&
            ResourceKinds.All.All(kind => SameStock(old[kind], stock[kind])))
            return;
        _embeddedStock = stock;
        _embeddedCostTiles.RemoveAll(tile => !GodotObject.IsInstanceValid(tile));
        foreach (var tile in _embeddedCostTiles)
            tile.QueueRedraw();
        // A recount re-stamps a possibly different stock on the same
        // blueprint: the selection's affordability must be re-judged.
        _embeddedMaterialsKey = "";
        _embeddedPricedBlueprint = null;
        RefreshEmbeddedBanner();
    }

    /// <summary>True when a kind's stock moved by less than 0.5, so its badge reads
    /// the same.</summary>
    private static bool SameStock(double a, double b) =>
        a.Equals(b) || Math.Abs(a - b) < 0.5;

    /// <summary>Inspector material rows: an unplaced choice quotes its catalog cost,
    /// a placed part the launched bill.</summary>
    private List<(string label, string value, UiColor? color)> EmbeddedMaterialRows(PartDef def, GridPart placed)
    {
        var rows = new List<(string label, string value, UiColor? color)>();
        MaterialBill cost;
        if (placed == null)
        {
            // No instance yet: price the catalog choice.
            cost = WeldPlan.CostOf(PartChoice.From(def));
        }
        else
        {
            var tapers = TankTaperResolver.Resolve(_blueprint);
            tapers.TryGetValue(placed.InstanceId, out var taper);
            cost = MaterialCost.Launched(placed, def, taper);
            double ratio = StandardAreaRatio(def, placed);
            // Ratios within 0.005 of 1 count as standard. Others print to two decimals, e.g. 1.5
            // gives "1.5×".
            if (Math.Abs(ratio - 1.0) > 0.005)
                rows.Add((T("Materials"), F("{0}× the standard part's area, so {0}× its materials",
                    ratio.ToString("0.##", CultureInfo.InvariantCulture)), null));
        }
        bool any = false;
        foreach (var kind in ResourceKinds.All)
        {
            // Kinds of 0.5 t or less are omitted, matching the catalog cost filter.
            if (cost[kind] <= 0.5) continue;
            any = true;
            rows.Add((ResourceKinds.Name(kind), WeldBudgetText.Tonnes(cost[kind]), AppTheme.Resource(kind)));
        }
        if (!any)
            // Label the state instead of printing a lone zero.
            rows.Add((T("Materials"), T("None needed"), null));
        return rows;
    }

    /// <summary>The placed part's footprint area relative to its standard catalog
    /// part; 1 when the standard part has no area.</summary>
    private static double StandardAreaRatio(PartDef def, GridPart part)
    {
        // An unknown catalog id falls back to def itself.
        var standard = PartCatalog.TryById(part.CatalogId) ?? def;
        double standardArea = standard.Width * standard.Height;
        // Returning 1 here avoids dividing by a zero area.
        if (standardArea <= 0)
            return 1;
        var (widthMetres, heightMetres) = PartOrientation.EffectiveMetres(def, part);
        if (!part.Warped)
            return widthMetres * heightMetres / standardArea;

        // Warped parts take the resolver's override area ratio.
        return TankTaperResolver.OverrideAreaRatio(def, part)
            * def.Width * def.Height / standardArea;
    }

    /// <summary>The launched cost of the current selection with a label prefix — one
    /// part, or several through <see cref="SelectedPartsCost"/>. Null when there is
    /// nothing new to price.</summary>
    private (string prefix, MaterialBill cost)? SelectedPartCost()
    {
        if (_selectedInstanceIds.Count > 1)
            return SelectedPartsCost();
        // A single part is priced only if it is not yet built, is present in the blueprint and
        // resolves in the catalog.
        if (_selectedInstanceIds.Count != 1 || _selectedInstanceId is not { } selected ||
            (Embedded?.BuiltPartIds?.Invoke().Contains(selected) ?? false) ||
            _blueprint.ByInstanceId(selected) is not { } placed ||
            PartCatalog.Resolve(placed) is not { } def)
            return null;
        var tapers = TankTaperResolver.Resolve(_blueprint);
        tapers.TryGetValue(selected, out var taper);
        var cost = MaterialCost.Launched(placed, def, taper);
        // The consequence of a resize, not a claim about the part.
        double ratio = StandardAreaRatio(def, placed);
        string note = Math.Abs(ratio - 1.0) > 0.005
            ? F(" ({0}× by area)", ratio.ToString("0.##", CultureInfo.InvariantCulture))
            : "";
        return (PartPalette.DisplayName(def) + note + ":", cost);
    }

    /// <summary>A multi-part selection's combined launched cost, counting only parts
    /// that are not already built. Null when none is priced.</summary>
    private (string prefix, MaterialBill cost)? SelectedPartsCost()
    {
        // The bill is a pure function of the blueprint and the selection, so cache
        // it and only re-price when either changes.
        int subjects = 0;
        // XOR of ordinal hashes ignores selection order. The count is paired with it in the key.
        foreach (var id in _selectedInstanceIds)
            subjects ^= StringComparer.Ordinal.GetHashCode(id);
        var key = (_selectedInstanceIds.Count, subjects);
        // The blueprint is compared by reference, so any new blueprint instance reprices.
        if (ReferenceEquals(_selectionPricedBlueprint, _blueprint) && _selectionPricedKey == key)
            return _selectionPrice;
        _selectionPricedBlueprint = _blueprint;
        _selectionPricedKey = key;

        var existing = Embedded?.BuiltPartIds?.Invoke();
        var tapers = TankTaperResolver.Resolve(_blueprint);
        var cost = MaterialBill.Zero;
        int priced = 0;
        foreach (var id in _selectedInstanceIds)
        {
            if (existing != null && existing.Contains(id)) continue;
            if (_blueprint.ByInstanceId(id) is not { } placed) continue;
            if (PartCatalog.Resolve(placed) is not { } def) continue;
            tapers.TryGetValue(id, out var taper);
            cost += MaterialCost.Launched(placed, def, taper);
            priced++;
        }
        // A null result is cached as well.
        return _selectionPrice = priced > 0
            ? (P(priced, "{0} new part selected:", "{0} new parts selected:"), cost)
            : null;
    }

    /// <summary>Commit pending draw strokes and snapshot the baked blueprint,
    /// internal draws included.</summary>
    internal GridBlueprint CaptureEmbeddedDraft()
    {
        // Pending strokes are committed first so they are baked into the snapshot.
        CommitPendingDrawStrokes();
        return BakedBlueprint();
    }

    /// <summary>Rebind the bay to the embedded editor's draft, reselecting the given
    /// part when it is still present.</summary>
    internal void AdoptEmbeddedDraft(GridBlueprint blueprint, string selectedPartId)
    {
        if (Embedded == null)
            return;
        // The flag covers only the adoption and is reset even if AdoptBlueprint throws.
        _adoptingEmbeddedExisting = true;
        try
        {
            AdoptBlueprint(blueprint, null);
        }
        finally
        {
            _adoptingEmbeddedExisting = false;
        }
        // The given part is reselected only if it survived the adoption.
        if (selectedPartId != null && _blueprint.ByInstanceId(selectedPartId) != null)
            Select(selectedPartId);
        SyncExternalWorldView();
    }
}
