/*
 * Drives the builder through scripted touch drags and slider edits at each placement precision and
 * reports whether the results match the expected numbers. Each check reads a rect or value,
 * performs one canvas drag or slider change, reads again, and hands a name, a pass flag and a
 * before-and-after text to Report. The pass flag is never used to branch, so later checks run
 * whatever earlier ones returned. The verification value is threaded by ref through the rect and
 * handle helpers. Both probes save the placement precision and restore it at the end before
 * printing a done line.
 */
using Godot;

namespace GarleZa.UI
{
    using Core.Rocket.Blueprint;
    using Core.Rocket.Parts;
    using Core.Rocket.Decal;
    using Engine;
    using Persistence;

    internal sealed partial class BuilderController
    {
        public void DevProbeOffGridGestures()
        {
            // All assets and the frontend host are checked before anything is changed, so a
            // missing one leaves the blueprint and settings untouched.
            var tank = PartCatalog.AtSize("fuel_tank", 1.6, 0.8);
            var bar = PartCatalog.AtSize("concrete_block", 0.4, 0.4);
            var host = FrontendHost.Current;
            if (tank is null || bar is null || host is null
                || DecalImageRegistry.ById("square") is null)
            {
                GD.PushWarning("Off-grid gesture probe assets are unavailable");
                return;
            }

            // Precision and the decal-snap setting are saved here and restored after the last
            // check. Snap is forced on so the decal drags below run with snapping enabled.
            var probePrecision = Precision;
            var probeSnapDecals = host.Settings.BuilderSnapDecals;
            host.Settings.BuilderSnapDecals = true;
            // Drag vectors are in cells, so an expected metre change is the cell count times this
            // constant.
            const double cell = CellMetres;
            // A 1.6x0.8 tank beside a free-offset 0.4x0.4 bar and one decal on the tank,
            // framed and then driven through the same drags a finger makes.
            _blueprint = new GridBlueprint
            {
                Name = "Off-grid gesture probe",
                Parts = new[]
                {
                    new GridPart
                    {
                        // The tank keeps GridPart's default grid position. The bar is marked
                        // Precise with a 2.1 m X offset and is passed through
                        // PartPlacement.Normalize, so the fixture holds one grid part and one
                        // free-offset part.
                        InstanceId = "tank", CatalogId = tank.Id,
                        WidthMetres = tank.Width, HeightMetres = tank.Height,
                    },
                    PartPlacement.Normalize(new GridPart
                    {
                        InstanceId = "bar", CatalogId = bar.Id,
                        WidthMetres = bar.Width, HeightMetres = bar.Height,
                        Precise = true, OffsetXMetres = 2.1,
                    }),
                },
                Decals = new[]
                {
                    new Decal
                    {
                        // The decal is sized in cells (1, 1, 2x2) and anchored to the tank, so the
                        // decal checks below read and compare in cells, not metres.
                        InstanceId = "flag", AssetId = "square", GridX = 1, GridY = 1,
                        WidthCells = 2, HeightCells = 2,
                        TargetPartInstanceIds = new[] { "tank" }, AnchorPartInstanceId = "tank",
                    },
                },
            };
            // The counters match the fixture's two parts and one decal.
            _instanceCounter = 2;
            _decalCounter = 1;
            // The view is focused on cell (6, 2) at zoom 1.4 before the first refresh.
            _canvas.Controller.DevFocusCell(new Vector2(6f, 2f), 1.4f);
            RefreshAll();

            var canvas = _canvas.Controller;
            var handles = new[]
            {
                RectGizmoHandle.TopLeft, RectGizmoHandle.Top, RectGizmoHandle.TopRight,
                RectGizmoHandle.Right, RectGizmoHandle.BottomRight, RectGizmoHandle.Bottom,
                RectGizmoHandle.BottomLeft, RectGizmoHandle.Left,
            };
            // verification carries the canvas controller and all eight edge and corner handles for
            // the helpers below.
            var verification = new TransformHandleVerification { Canvas = canvas, Handles = handles };
            // Grid mode is set before the bar is cycled to, so the handle pass labelled "grid"
            // runs under that precision.
            SetPrecision(PlacementPrecision.Grid);
            Cycle("bar", ref verification);
            PressHandle("grid", "bar", ref verification);

            // 1. Grid mode: a one-cell drag on the right handle widens the bar by one cell.
            {
                // A tap drag of (1, 0) completes the gesture. The check passes only if X and
                // height stay within 2e-6 and width grows by exactly one cell.
                var g0 = Rect("bar", ref verification);
                canvas.DevDragPartHandle(RectGizmoHandle.Right,
                    new Vector2(1f, 0f), tap: true);
                var g1 = Rect("bar", ref verification);
                Report("grid drag right +1 cell",
                    Same(g1.X, g0.X, 0.000002) && Same(g1.W, g0.W + cell, 0.000002)
                    && Same(g1.H, g0.H, 0.000002),
                    $"{RectText(g0)} -> {RectText(g1)}");
            }

            // 2. 0.1 mode: a half-cell drag on a handle is one 0.1 m magnet step and the
            // part stays precise.
            SetPrecision(PlacementPrecision.Tenth);
            Cycle("tank", ref verification);
            {
                // In 0.1 mode, half a cell must equal one MagnetMaxMetres step, and the tank must
                // still be Precise after the resize.
                var t0 = Rect("tank", ref verification);
                canvas.DevDragPartHandle(RectGizmoHandle.Right,
                    new Vector2(0.5f, 0f), tap: true);
                var t1 = Rect("tank", ref verification);
                Report("0.1 drag right +0.1 m",
                    Same(t1.X, t0.X, 0.000002)
                    && Same(t1.W, t0.W + MagnetMaxMetres, 0.000002)
                    && FindByInstanceId("tank").Precise,
                    $"{RectText(t0)} -> {RectText(t1)}");
                // The copy pins the starting rect for the left-handle check: X drops by one step,
                // width grows by one step, and the right edge X + W stays where it was.
                var t1b = t1;
                canvas.DevDragPartHandle(RectGizmoHandle.Left,
                    new Vector2(-0.5f, 0f), tap: true);
                var t2 = Rect("tank", ref verification);
                Report("0.1 drag left -0.1 m",
                    Same(t2.X, t1b.X - MagnetMaxMetres, 0.000002)
                    && Same(t2.W, t1b.W + MagnetMaxMetres, 0.000002)
                    && Same(t2.X + t2.W, t1b.X + t1b.W, 0.000002),
                    $"{RectText(t1b)} -> {RectText(t2)}");
                // A Top drag of +0.5 in Y is expected to grow the height with Y fixed, so the
                // rect's Y is the edge opposite the top handle.
                var t2b = t2;
                canvas.DevDragPartHandle(RectGizmoHandle.Top,
                    new Vector2(0f, 0.5f), tap: true);
                var t3 = Rect("tank", ref verification);
                Report("0.1 drag top +0.1 m",
                    Same(t3.Y, t2b.Y, 0.000002)
                    && Same(t3.H, t2b.H + MagnetMaxMetres, 0.000002)
                    && Same(t3.W, t2b.W, 0.000002),
                    $"{RectText(t2b)} -> {RectText(t3)}");
                PressHandle("0.1", "tank", ref verification);
                // A pinch cancels the active resize and restores the width box.
                var t3b = Rect("tank", ref verification);
                // The width box text is captured before the pinch, so its restoration can be
                // checked along with the rect.
                var oldTankWidth = _transformWidthEdit?.Text;
                // tap: false leaves the drag open, so t4 must differ from t3b to prove a resize
                // was in progress. After the second finger, t5 must equal t3b and the width box
                // must read as before.
                canvas.DevDragPartHandle(RectGizmoHandle.Right,
                    new Vector2(1.5f, 0f), tap: false);
                var t4 = Rect("tank", ref verification);
                canvas.DevSecondFinger();
                var t5 = Rect("tank", ref verification);
                const string pinchName = "0.1 pinch cancels resize";
                var pinchCancelled = !SameRect(t3b, t4) && SameRect(t3b, t5)
                    && _transformWidthEdit?.Text == oldTankWidth;
                Report(pinchName, pinchCancelled,
                    $"{RectText(t3b)} -> {RectText(t4)} -> {RectText(t5)}, width box {oldTankWidth} -> {_transformWidthEdit?.Text}");
            }

            // 3. Free mode: a fractional-cell drag resizes by the finger distance.
            SetPrecision(PlacementPrecision.Free);
            Cycle("tank", ref verification);
            {
                // Free mode uses 0.37 of a cell, which is neither a half nor a whole cell. A
                // looser 0.004 tolerance allows for conversion rounding, and the must-change
                // clause still fails if nothing moved.
                var f0 = Rect("tank", ref verification);
                canvas.DevDragPartHandle(RectGizmoHandle.Right,
                    new Vector2(0.37f, 0f), tap: true);
                var f1 = Rect("tank", ref verification);
                Report("free drag right +0.074 m",
                    Same(f1.X, f0.X, 0.000002)
                    && Same(f1.W, f0.W + 0.37 * cell, 0.004)
                    && !Same(f1.W, f0.W, 0.000002),
                    $"{RectText(f0)} -> {RectText(f1)}");
            }

            // 4. 0.1 mode: a half-cell body drag moves the decal half a cell.
            CloseTransformDock();
            // The transform dock is closed before the decal checks, and 0.1 mode is set before the
            // decal is selected and refreshed.
            SetPrecision(PlacementPrecision.Tenth);
            SelectDecal("flag");
            RefreshAll();
            // FlagRect reads in cells, so a half-cell body drag (RectGizmoHandle.None) must shift
            // X by exactly 0.5 with Y and width unchanged.
            var dm0 = FlagRect(ref verification);
            canvas.DevDragDecal(RectGizmoHandle.None, new Vector2(0.5f, 0f), tap: true);
            var dm1 = FlagRect(ref verification);
            Report("0.1 decal move +0.5 cell",
                Same(dm1.X, dm0.X + 0.5, 0.000002)
                && Same(dm1.Y, dm0.Y, 0.000002)
                && Same(dm1.W, dm0.W, 0.000002),
                $"{RectCellsText(dm0)} -> {RectCellsText(dm1)}");

            // 5. 0.1 mode: a half-cell drag on the right handle widens the decal half a cell.
            SelectDecal("flag");
            // The decal is reselected before each check. A half-cell right-handle drag must widen
            // it by 0.5 cell while X stays fixed.
            var dr0 = FlagRect(ref verification);
            canvas.DevDragDecal(RectGizmoHandle.Right,
                new Vector2(0.5f, 0f), tap: true);
            var dr1 = FlagRect(ref verification);
            Report("0.1 decal resize right +0.5 cell",
                Same(dr1.X, dr0.X, 0.000002)
                && Same(dr1.W, dr0.W + 0.5, 0.000002),
                $"{RectCellsText(dr0)} -> {RectCellsText(dr1)}");

            // 6. A pinch during a 0.1 decal resize restores the decal.
            SelectDecal("flag");
            // As with the tank, the open drag must change the width before the pinch. After the
            // pinch, all four of X, Y, W and H must be back at dc0.
            var dc0 = FlagRect(ref verification);
            canvas.DevDragDecal(RectGizmoHandle.Right,
                new Vector2(1.5f, 0f), tap: false);
            var dc1 = FlagRect(ref verification);
            canvas.DevSecondFinger();
            var dc2 = FlagRect(ref verification);
            Report("0.1 pinch cancels decal resize",
                !Same(dc1.W, dc0.W, 0.000002)
                && Same(dc2.X, dc0.X, 0.000002) && Same(dc2.Y, dc0.Y, 0.000002)
                && Same(dc2.W, dc0.W, 0.000002) && Same(dc2.H, dc0.H, 0.000002),
                $"{RectCellsText(dc0)} -> {RectCellsText(dc1)} -> {RectCellsText(dc2)}");

            // 7. Grid mode: a one-cell body drag moves the decal one cell.
            SetPrecision(PlacementPrecision.Grid);
            SelectDecal("flag");
            // Only the X difference is checked, exactly one cell, so the result does not depend on
            // where the earlier steps left the decal.
            var d0 = FlagRect(ref verification);
            canvas.DevDragDecal(RectGizmoHandle.None, new Vector2(1f, 0f), tap: true);
            var d1 = FlagRect(ref verification);
            Report("grid decal move +1 cell",
                Same(d1.X - d0.X, 1.0, 0.000002) && Same(d1.Y, d0.Y, 0.000002),
                $"{RectCellsText(d0)} -> {RectCellsText(d1)}");

            // 8. The slider steps follow the mode they affect.
            SetPrecision(PlacementPrecision.Grid);
            // Each precision must set the length slider step to its own unit: one cell in grid
            // mode, MagnetMaxMetres in 0.1 mode and the EmbeddedReusableMassToleranceKg constant
            // in free mode.
            Report("grid length step", Same(LengthSliderStepMetres, cell, 0.000002),
                $"{LengthSliderStepMetres:0.###} m");
            SetPrecision(PlacementPrecision.Tenth);
            Report("0.1 length step", Same(LengthSliderStepMetres, MagnetMaxMetres,
                0.000002), $"{LengthSliderStepMetres:0.###} m");
            SetPrecision(PlacementPrecision.Free);
            Report("free length step", Same(LengthSliderStepMetres,
                EmbeddedReusableMassToleranceKg, 0.000002),
                $"{LengthSliderStepMetres:0.###} m");

            // Restoring precision and the snap setting, then clearing the selection, returns those
            // settings to their saved values. The probe blueprint itself stays loaded.
            SetPrecision(probePrecision);
            host.Settings.BuilderSnapDecals = probeSnapDecals;
            ClearSelection();
            RefreshAll();
            _canvas.QueueRedraw();
            GD.Print("OFFGRID probe done");
        }

        /// <summary>Dev probe: the piston start-length slider at every placement precision,
        /// then a winch's start-length and max-length sliders in 0.1 mode.</summary>
        public void DevProbeOffGridLengthSliders()
        {
            // The ?. makes both a missing piston size and a piston entry without Piston data fail
            // this check.
            var pistonDef = PartCatalog.AtSize("piston", 0.4, 1.0);
            var block = PartCatalog.AtSize("concrete_block", 0.4, 0.4);
            if (pistonDef?.Piston is null || block is null)
            {
                GD.PushWarning("Off-grid slider probe assets are unavailable");
                return;
            }

            // verification carries the piston definition and the block for the Open and slider
            // helpers.
            var verification = new PistonSliderVerification { PistonDef = pistonDef, Block = block };
            var probePrecision = Precision;
            // A 0.4x1 piston and its 0.4x0.4 load stacked on it, both one 0.1 m magnet
            // step off the grid.
            _blueprint = new GridBlueprint
            {
                Name = "Off-grid slider probe",
                Parts = new[]
                {
                    PartPlacement.Normalize(new GridPart
                    {
                        InstanceId = "piston", CatalogId = pistonDef.Id,
                        WidthMetres = pistonDef.Width, HeightMetres = pistonDef.Height,
                        Precise = true, OffsetYMetres = MagnetMaxMetres,
                    }),
                    PartPlacement.Normalize(new GridPart
                    {
                        InstanceId = "load", CatalogId = block.Id,
                        WidthMetres = block.Width, HeightMetres = block.Height,
                        Precise = true,
                        OffsetYMetres = MagnetMaxMetres + pistonDef.Height,
                    }),
                },
            };
            // Only the instance counter is set, because this fixture has no decals.
            _instanceCounter = 2;
            RefreshAll();

            // Each Open call sets a precision, expects that step on the start-length slider and
            // asks for a start length. The sequence goes 0.1, grid, free and back to 0.1, so each
            // mode is checked right after a different one was active.
            Open("0.1 piston start 1.1 m", PlacementPrecision.Tenth, MagnetMaxMetres, 1.1, ref verification);
            Open("0.1 piston start 1.3 m", PlacementPrecision.Tenth, MagnetMaxMetres, 1.3, ref verification);
            Open("grid piston start 1.4 m", PlacementPrecision.Grid, CellMetres, 1.4, ref verification);
            Open("grid piston start 1.6 m", PlacementPrecision.Grid, CellMetres, 1.6, ref verification);
            Open("free piston start 1.237 m", PlacementPrecision.Free,
                EmbeddedReusableMassToleranceKg, 1.237, ref verification);
            Open("0.1 piston start 1.5 m", PlacementPrecision.Tenth, MagnetMaxMetres, 1.5, ref verification);

            // A winch's sliders in 0.1 mode step by one magnet step and set exactly the
            // asked cable lengths.
            ClosePartSettingsPopup();
            // The winch check swaps the piston fixture for an example craft. If it holds several
            // winches, the loop keeps the last one in part order.
            _blueprint = WinchExamples.Tug();
            RefreshAll();
            GridPart winchPart = null;
            foreach (var part in _blueprint.Parts)
                if (PartCatalog.Resolve(part)?.Winch is not null) winchPart = part;
            if (winchPart is null)
            {
                // A missing winch is reported as a failure instead of returning, so the final
                // restore still runs.
                Report("winch", false, "no winch in the example craft");
            }
            else
            {
                var winch = PartCatalog.Resolve(winchPart).Winch;
                var instance = winchPart.InstanceId;
                SetPrecision(PlacementPrecision.Tenth);
                SetSingleSelection(instance);
                RefreshAll();
                OpenPartSettingsPopup();
                // The first two sliders are taken as start length and max length, in that order.
                // Fewer than two is reported as a failure.
                var sliders = BuilderSliders(ref verification);
                if (sliders.Count < 2)
                {
                    Report("winch", false, $"{sliders.Count} sliders in the part settings");
                }
                else
                {
                    // Asks for 0.3 m above the minimum, a whole number of 0.1 m steps from it. A
                    // missing start length reads as -1, so the comparison fails.
                    var asked = winch.MinLengthMetres + 0.3;
                    sliders[0].Value = asked;
                    var actualStart = WinchStartLength(FindByInstanceId(instance)).GetValueOrDefault(-1);
                    Report("0.1 winch start length",
                        Same(sliders[0].Step, MagnetMaxMetres) && Same(actualStart, asked),
                        $"slider step {sliders[0].Step:0.###} m, asked {asked:0.###} m, " +
                        $"cable {actualStart:0.####} m");
                    // The cap is set 0.7 m below the maximum and read back from the part's
                    // WinchCableLimitMetres, with -1 standing for a missing value.
                    var cap = winch.MaxLengthMetres - 0.7;
                    sliders[1].Value = cap;
                    var actualCap = FindByInstanceId(instance).WinchCableLimitMetres.GetValueOrDefault(-1);
                    Report("0.1 winch max length", Same(sliders[1].Step, MagnetMaxMetres)
                        && Same(actualCap, cap),
                        $"slider step {sliders[1].Step:0.###} m, asked {cap:0.###} m, " +
                        $"cap {actualCap:0.####} m");
                }
                ClosePartSettingsPopup();
            }

            // Restores the saved precision and clears the selection; the winch example blueprint
            // remains loaded.
            SetPrecision(probePrecision);
            ClearSelection();
            RefreshAll();
            _canvas.QueueRedraw();
            GD.Print("OFFGRID slider probe done");
        }
    }
}
