/*
 * Handles the builder's placement editing. It runs the overflow menu for floating buttons that
 * don't fit, the placement precision setting, magnet snap targets and fine placement, and moving
 * or nudging selected parts and decals with their mirror twins kept in step. It also does
 * metre-based collision checks, edits a part's rect directly and switches the active frame with
 * the grid view. Hover positions in metres go through FinePlacementFor, which hands magnet targets
 * to the solver and returns a candidate GridPart. Each edit builds a new blueprint through With
 * and commits it to _blueprint only after AcceptEmbeddedReachEdit approves. The methods share
 * _blueprint, _selectedInstanceIds, _mirrorMode and _activeFrameId.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Acts as a toggle: a press while a menu is open and not already closing closes it. Otherwise
    /// it builds one row for each button flagged in _fabOverflowed, in _fabPriority order, so
    /// _fabLabels and _fabOverflowed are read at the same index as _fabPriority.
    /// </summary>
    private void OpenFabOverflowMenu()
    {
        if (this._fabOverflowButton == null) return;
        if (this._fabOverflowMenu is { IsClosing: false } existing)
        {
            existing.Close();
            return;
        }

        var menu = UiModal.OpenNonBlocking(this._host, string.Empty, FabOverflowMenuWidth);
        menu.Name = "BuilderToolMenu";
        menu.UseHeaderlessActionList();
        menu.CloseOnOutsideTap = true;
        // Clears the field only if it still points at this menu, so a late close of an older menu
        // cannot drop the reference to a newer one.
        menu.Closed += () =>
        {
            if (ReferenceEquals(this._fabOverflowMenu, menu)) this._fabOverflowMenu = null;
        };

        for (var i = 0; i < this._fabPriority.Length; i++)
        {
            if (!this._fabOverflowed[i]) continue;
            var fab = this._fabPriority[i];
            // The precision row shows the current precision and the mirror row shows its on/off
            // state. In embedded mode the delete row uses the embedded label. Every other row uses
            // its stored label.
            var label = ReferenceEquals(fab, this._precisionFab)
                ? Loc.F("PRECISION: {0}", BuilderFinePlacement.Label(this.Precision))
                : ReferenceEquals(fab, this._mirrorFab)
                    ? (this._mirrorMode ? Loc.T("MIRROR PLACEMENT: ON") : Loc.T("MIRROR PLACEMENT: OFF"))
                    : ReferenceEquals(fab, this._deleteFab) && this.Embedded != null
                        ? this.EmbeddedDeleteLabel()
                    : this._fabLabels[i];
            // The precision row gets the magnet icon; other rows reuse the button's text as the
            // icon. A delete row is marked destructive only outside embedded mode or when the
            // embedded label is the plain localized "DELETE".
            var row = UiKit.ActionRow(
                ReferenceEquals(fab, this._precisionFab) ? LucideIcons.Magnet : fab.Text,
                label,
                () =>
                {
                    // The menu closes before the press is forwarded, so the action runs with the
                    // menu already dismissed.
                    menu.Close();
                    this.PressFab(fab);
                },
                destructive: ReferenceEquals(fab, this._deleteFab)
                    && (this.Embedded == null || this.EmbeddedDeleteLabel() == Loc.T("DELETE")));
            // Copies the button's disabled state so an unavailable action can't be triggered from
            // the menu.
            row.Disabled = fab.Disabled;
            menu.Content.AddChild(row);
        }

        this._fabOverflowMenu = menu;
        // The field is set before anchoring, so input handling sees the menu at once.
        menu.AnchorLeftOf(this._fabOverflowButton, this._canvasHost);
    }

    /// <summary>
    /// Returns true only when Escape closes the menu. An outside tap closes it but returns false,
    /// so the same tap still reaches whatever lies underneath.
    /// </summary>
    private bool HandleFabOverflowInput(InputEvent input)
    {
        if (this._fabOverflowMenu is not { IsClosing: false } menu) return false;
        if (input is InputEventKey { Pressed: true } key && key.Keycode == Key.Escape)
        {
            menu.Close();
            this.GetViewport().SetInputAsHandled();
            return true;
        }
        // A touch press and a left mouse press both count as a tap; any other input yields null
        // and is ignored.
        Vector2? tapPos = input switch
        {
            InputEventScreenTouch touch when touch.Pressed => touch.Position,
            InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mouse => mouse.Position,
            _ => null,
        };
        // Taps on the overflow button itself are left to its own press, which closes the menu
        // through OpenFabOverflowMenu's toggle. If the button reference is null, outside taps
        // never close the menu.
        if (tapPos is { } pos && !menu.CardRect.HasPoint(pos)
            && this._fabOverflowButton is { } tool
            && !tool.GetGlobalRect().HasPoint(pos))
        {
            menu.Close();
        }
        return false;
    }

    /// <summary>
    /// Runs a menu row's action as if its button had been tapped directly.
    /// </summary>
    private void PressFab(Button fab)
    {
        // The mirror button is driven by flipping its pressed state instead of emitting Pressed.
        if (ReferenceEquals(fab, this._mirrorFab))
        {
            fab.ButtonPressed = !fab.ButtonPressed;
            return;
        }
        fab.EmitSignal(BaseButton.SignalName.Pressed);
    }
    /// <summary>
    /// Skips writing the theme override when the current constant already has that value.
    /// </summary>
    private static void SetMarginIfChanged(MarginContainer m, string side, int value)
    {
        if (m.GetThemeConstant(side) != value)
        {
            m.AddThemeConstantOverride(side, value);
        }
    }
    /// <summary>
    /// Restyles the top bar, launch stats, issues chip, stat labels and every floating button for
    /// the current responsive sizes. FitFabColumn runs last, after all buttons have been restyled.
    /// </summary>
    private void ReapplyResponsiveControlSizing()
    {
        this.RestyleTopBarControls();
        this.RefreshSpawnBodyButton();
        this.StyleLaunchStats();
        if (this._issuesLabel != null)
        {
            this.ApplyIssuesChip();
        }
        this._statsLabel?.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        this._selectionStatsLabel?.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        foreach (var fab in this._fabPriority)
        {
            // The precision button is skipped here because StylePrecisionFab styles it below.
            if (!ReferenceEquals(fab, this._precisionFab))
            {
                // Uses the same danger rule as the overflow menu's destructive rows, so the delete
                // button looks alike in both places.
                StyleIconFab(fab,
                    danger: ReferenceEquals(fab, this._deleteFab)
                        && (this.Embedded == null || this.EmbeddedDeleteLabel() == Loc.T("DELETE")));
            }
        }
        if (this._fabOverflowButton != null)
        {
            StyleIconFab(this._fabOverflowButton,
                danger: false);
        }
        this.RestyleLayersFab();
        this.StylePrecisionFab();
        this.FitFabColumn();
    }
    /// <summary>
    /// With no frontend host, this falls back to the enum's default value.
    /// </summary>
    public PlacementPrecision Precision
        => FrontendHost.Current?.Settings.BuilderPlacementPrecision ?? default;
    public bool FineMode => BuilderFinePlacement.IsFine(this.Precision);
    public double PrecisionStepMetres => BuilderFinePlacement.StepMetres(this.Precision);
    /// <summary>
    /// Does nothing when there is no host or the value is unchanged. Otherwise it saves the
    /// setting, updates the precision button, rebuilds the part settings popup only if it is open,
    /// and redraws the canvas.
    /// </summary>
    public void SetPrecision(PlacementPrecision precision)
    {
        var host = FrontendHost.Current;
        if (host == null || host.Settings.BuilderPlacementPrecision == precision)
        {
            return;
        }
        host.Settings.BuilderPlacementPrecision = precision;
        host.SaveSettings();
        this.SyncPrecisionFab();
        if (this._partSettingsPopup != null)
        {
            this.RebuildPartSettingsPopup();
        }
        this._canvas?.QueueRedraw();
    }
    /// <summary>
    /// Converts a fixed 8 screen pixels into metres, capped at MagnetMaxMetres. At 40 px per metre
    /// that is 8 / 40 = 0.2 m unless the cap is smaller. A zoom of zero or less gives a threshold
    /// of 0.
    /// </summary>
    public static double MagnetThresholdMetres(double pxPerMetre)
        => pxPerMetre <= 0 ? 0 : Math.Min(MagnetMaxMetres, 8 / pxPerMetre);
    internal List<FineRect> MagnetTargets(ICollection<string>? exclude)
        => this.MagnetTargetsOn(this._activeFrameId, exclude);
    /// <summary>
    /// Collects the true rects of the parts on the given frame that resolve to a catalog def and
    /// are not in exclude. A null frameId means the main grid. The list is presized to the
    /// blueprint's part count.
    /// </summary>
    internal List<FineRect> MagnetTargetsOn(string? frameId, ICollection<string>? exclude)
    {
        var targets = new List<FineRect>(this._blueprint.Parts.Count);
        foreach (var other in this._blueprint.Parts)
        {
            if (exclude != null && exclude.Contains(other.InstanceId))
            {
                continue;
            }
            if (other.FrameId != frameId)
            {
                continue;
            }
            var otherDef = PartCatalog.Resolve(other);
            if (otherDef == null)
            {
                continue;
            }
            var (l, b, w, h) = BuilderFinePlacement.TrueRect(otherDef, other);
            targets.Add(new FineRect(l, b, w, h));
        }
        // In mirror mode on the main grid, adds a zero-width rect at the mirror axis spanning from
        // -1e6 m upward by 2e6 m, so parts can snap to the mirror line at any height.
        if (this._mirrorMode && frameId == null)
        {
            targets.Add(new FineRect(
                this.MirrorPlacementAxisX * CellMetres,
                -1e6, 0d, 2e6));
        }
        return targets;
    }
    /// <summary>
    /// Returns null for compound defs, and for whole-cell defs outside fine mode, so the caller
    /// keeps ordinary cell placement for those. The candidate carries the requested rotation and
    /// flip.
    /// </summary>
    internal GridPart? FinePlacementFor(PartDef def, (int Rotation, bool Flip) orientation,
        double hoverXMetres, double hoverYMetres, double thresholdMetres,
        IReadOnlyList<FineRect>? targets = null)
    {
        if (def.Compound != null)
        {
            return null;
        }
        if (!this.FineMode && BuilderFinePlacement.IsWholeCellDef(def))
        {
            return null;
        }
        var candidate = new GridPart(PartVariants.Template(def)) { Rotation = orientation.Rotation, Mirrored = orientation.Flip };
        if (!this.FineMode)
        {
            // Outside fine mode, the hover point is treated as the part's centre. Hovering 3.2
            // cells across with a rotated width of 2 cells passes 3.2 - 1 = 2.2 to RoundCell; the
            // result is then canonicalised.
            var (cellW, cellH) = RotatedCellSize(def, orientation.Rotation);
            return BuilderPreciseEdit.Canonical(new GridPart(candidate) { GridX = RoundCell(hoverXMetres / CellMetres - cellW / 2d), GridY = RoundCell(hoverYMetres / CellMetres - cellH / 2d) }, def);
        }
        // In fine mode the hover point is also the part centre, so the lower-left corner is found
        // by subtracting half the rotated size. The solver snaps this corner to the precision step
        // or to magnet targets within the threshold. When no targets are given it uses the active
        // frame's targets with nothing excluded.
        var (partWMetres, partHMetres) = PartPlacement.RotatedMetres(def, candidate);
        var (leftCaptured, baseCaptured) = BuilderFinePlacement.Solve(
            hoverXMetres - partWMetres * 0.5, hoverYMetres - partHMetres * 0.5,
            partWMetres, partHMetres, this.PrecisionStepMetres,
            targets ?? this.MagnetTargets(null), thresholdMetres);
        return BuilderFinePlacement.PlaceAt(candidate, def, leftCaptured, baseCaptured);
    }
    /// <summary>
    /// The return value says whether the fine path handled the request; placed says whether the
    /// catalog placement itself succeeded. A false return leaves the caller to place the part some
    /// other way.
    /// </summary>
    public bool TryPlaceCatalogFineAt(PartDef def, (int Rotation, bool Flip) orientation,
        double hoverXMetres, double hoverYMetres, double thresholdMetres, out bool placed)
    {
        placed = false;
        var position = this.FinePlacementFor(def, orientation, hoverXMetres, hoverYMetres, thresholdMetres);
        if (position == null)
        {
            return false;
        }
        placed = this.TryPlaceCatalogAt(def, position.GridX, position.GridY, orientation, position);
        return true;
    }
    /// <summary>
    /// Reflects the part across the mirror axis. The new left edge is 2 * axis minus the old right
    /// edge: with the axis at 0 m, a part with left 1 m and width 2 m spans 1..3 and its twin spans
    /// -3..-1. The bottom is kept, the rotation and flip are composed with a horizontal screen
    /// flip, and the free and gimbal angles are negated.
    /// </summary>
    private GridPart FineMirrorOf(GridPart part, PartDef def, string instanceId)
    {
        var (left, bottom, width, _) = PartPlacement.RectMetres(def, part);
        var axisX = this.MirrorPlacementAxisX * CellMetres;
        var (rotation, flip) = PartOrientation.ComposeScreenFlipH(part.Rotation, part.Mirrored);
        return BuilderFinePlacement.PlaceAt(new GridPart(part)
        {
            InstanceId = instanceId,
            Rotation = rotation,
            Mirrored = flip,
            FreeAngleDeg = -part.FreeAngleDeg,
            GimbalCentreRad = -part.GimbalCentreRad,
        }, def, 2 * axisX - (left + width), bottom);
    }
    /// <summary>
    /// Returns null outside mirror mode, and also when the reflected twin has the same X origin and
    /// precision flag as the placed part. That happens for a part sitting symmetrically on the
    /// axis, which would mirror onto itself.
    /// </summary>
    internal GridPart? FineMirrorGhost(GridPart placed, PartDef def)
    {
        if (!this._mirrorMode)
        {
            return null;
        }
        var twin = this.FineMirrorOf(placed, def, string.Empty);
        return twin.OriginXMetres == placed.OriginXMetres && twin.Precise == placed.Precise
            ? null
            : twin;
    }
    /// <summary>
    /// Returns false for an empty selection or a zero move. Selections with locked imports or
    /// section parts go to MoveSelectionOnActiveGrid. A part counts as changed only when Translate
    /// returns a different instance from the one passed in.
    /// </summary>
    public bool TryMoveSelectedByMetres(double dxMetres, double dyMetres, bool gainMissingTwins = false)
    {
        if (this._selectedInstanceIds.Count == 0)
        {
            return false;
        }
        if (dxMetres == 0 && dyMetres == 0)
        {
            return false;
        }
        if (this.HasLockedImportSelection || this.SelectionHasSection)
        {
            return this.MoveSelectionOnActiveGrid(dxMetres, dyMetres);
        }
        var moved = new Dictionary<string, GridPart>();
        var anyChanged = false;
        foreach (var part in this._blueprint.Parts)
        {
            if (!this._selectedInstanceIds.Contains(part.InstanceId))
            {
                continue;
            }
            var def = PartCatalog.Resolve(part);
            if (def == null)
            {
                continue;
            }
            var c = BuilderFinePlacement.Translate(part, def, dxMetres, dyMetres);
            anyChanged |= !ReferenceEquals(c, part);
            moved[part.InstanceId] = c;
        }
        if (this._mirrorMode)
        {
            // Each twin is moved once: a twin that is itself selected, or whose original did not
            // move, is skipped. If either part of the pair is precise, the twin becomes an exact
            // mirror image of the moved original. Otherwise it is translated by -dx and the same
            // dy.
            foreach (var (original, twin, fraction, drift) in this.MirrorCounterpartsOfSelection())
            {
                if (moved.ContainsKey(twin.InstanceId)
                    || !moved.TryGetValue(original.InstanceId, out var movedOriginal))
                {
                    continue;
                }
                var twinDef = PartCatalog.Resolve(twin);
                if (twinDef == null)
                {
                    continue;
                }
                var c = movedOriginal.Precise || twin.Precise
                    ? this.MirrorImageOf(movedOriginal, twin)
                    : BuilderFinePlacement.Translate(twin, twinDef, -dxMetres, dyMetres);
                anyChanged |= !ReferenceEquals(c, twin);
                moved[twin.InstanceId] = c;
            }
        }
        if (!anyChanged)
        {
            return false;
        }
        // Rebuilds the list in the blueprint's original order, swapping in moved parts by instance
        // id.
        var updated = new List<GridPart>(this._blueprint.Parts.Count);
        foreach (var part in this._blueprint.Parts)
        {
            updated.Add(moved.TryGetValue(part.InstanceId, out var m) ? m : part);
        }
        // Only when asked, missing mirror twins are added for the selection; their ids are
        // returned as extra targets for decals to follow.
        var extraDecalTargets = gainMissingTwins
            ? this.AddMissingMirrorTwins(updated, this._selectedInstanceIds)
            : null;
        var next = this._blueprint.With(parts: updated, decals: this.DecalsFollowing(updated, extraDecalTargets));
        // The embedded reach check can reject the edit, in which case _blueprint and the view stay
        // unchanged.
        if (!this.AcceptEmbeddedReachEdit(this._blueprint, next))
        {
            return false;
        }
        this._blueprint = next;
        // Uses the drag refresh; TryNudgeKey flushes the deferred refresh after nudging.
        this.RefreshForDrag();
        this._canvas.QueueRedraw();
        this.ReportSelectionMoved();
        return true;
    }
    /// <summary>
    /// Needs a primary selected part that resolves to a catalog def. Outside fine mode each
    /// direction moves exactly one cell and shift and alt are ignored. Undo is pushed only once a
    /// non-zero move has been worked out.
    /// </summary>
    public bool TryNudgeSelected(int dirX, int dirY, bool shift, bool alt)
    {
        if (this._selectedInstanceId == null || this._selectedInstanceIds.Count == 0)
        {
            return false;
        }
        var primary = this.FindByInstanceId(this._selectedInstanceId);
        if (primary == null)
        {
            return false;
        }
        var def = PartCatalog.Resolve(primary);
        if (def == null)
        {
            return false;
        }
        if (!this.FineMode)
        {
            if (dirX == 0 && dirY == 0)
            {
                return false;
            }
            this.PushUndo();
            return this.TryMoveSelectedByMetres(dirX * CellMetres, dirY * CellMetres);
        }
        // In fine mode the step comes from the precision plus the shift and alt modifiers. The
        // delta is taken from the primary part's true origin to its next step target, so the
        // primary lands on the step grid and the rest of the selection moves by the same delta.
        var stepMetres = BuilderFinePlacement.NudgeStepMetres(this.Precision, shift, alt);
        var (left, bottom) = BuilderFinePlacement.TrueOrigin(primary, def);
        var dx = dirX == 0 ? 0 : BuilderFinePlacement.NudgeTarget(left, dirX, stepMetres) - left;
        var dy = dirY == 0 ? 0 : BuilderFinePlacement.NudgeTarget(bottom, dirY, stepMetres) - bottom;
        if (dx == 0 && dy == 0)
        {
            return false;
        }
        this.PushUndo();
        return this.TryMoveSelectedByMetres(dx, dy);
    }
    /// <summary>
    /// Always false while clipping is enabled. Otherwise it returns true at the first existing part
    /// whose rect overlaps and whose hull collides. Skipped parts are the ignored instance, parts
    /// on other frames, unresolved defs, pairs the candidate def may overlap, and parts that allow
    /// overlap.
    /// </summary>
    public bool CollidesWithExistingMetres(
        double x0, double y0, double w, double h,
        string? ignoreInstance,
        PartDef? candidateDef = null,
        GridPart? candidate = null)
    {
        if (this.ClippingEnabled)
        {
            return false;
        }
        foreach (var p in this._blueprint.Parts)
        {
            if (ignoreInstance != null && p.InstanceId == ignoreInstance)
            {
                continue;
            }
            if (this.IsSectionPart(p))
            {
                continue;
            }
            var pDef = PartCatalog.Resolve(p);
            if (pDef == null)
            {
                continue;
            }
            if (!BuilderPreciseEdit.RectOverlapsPart(x0, y0, w, h, p, pDef))
            {
                continue;
            }
            if (candidateDef != null && PartOverlapAllowed(candidateDef, pDef))
            {
                continue;
            }
            if (pDef.AllowsPartOverlap)
            {
                continue;
            }
            if (HullsCollide(candidateDef, candidate, p, pDef))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A null argument keeps the current value. Any new size is normalized first, then the resized
    /// part is placed at the requested or current origin. Returns false when none of the compared
    /// placement and size fields change.
    /// </summary>
    public bool TrySetPartRectMetres(string instanceId, double? x0, double? y0, double? w, double? h,
        bool pushUndo = true)
    {
        var part = this.FindByInstanceId(instanceId);
        var def = part == null ? null : PartCatalog.Resolve(part);
        if (part == null || def == null)
        {
            return false;
        }
        var previous = part;
        if (w.HasValue || h.HasValue)
        {
            var (curW, curH) = PartOrientation.EffectiveMetres(def, part);
            previous = new GridPart(part)
            {
                WidthMetres = GridPart.NormalizeFreeSizeMetres(w ?? curW, true),
                HeightMetres = GridPart.NormalizeFreeSizeMetres(h ?? curH, true),
            };
        }
        var (curLeft, curBase) = BuilderFinePlacement.TrueOrigin(part, def);
        var updated = BuilderFinePlacement.PlaceAt(previous, def, x0 ?? curLeft, y0 ?? curBase);
        if (updated.Precise == part.Precise && updated.GridX == part.GridX
            && updated.GridY == part.GridY && updated.OffsetXMetres == part.OffsetXMetres
            && updated.OffsetYMetres == part.OffsetYMetres && updated.WidthMetres == part.WidthMetres
            && updated.HeightMetres == part.HeightMetres)
        {
            return false;
        }
        var parts = new List<GridPart>(this._blueprint.Parts);
        var index = parts.FindIndex(p => p.InstanceId == instanceId);
        if (index < 0)
        {
            return false;
        }
        // The twin is looked up from the part before the edit, then replaced by the mirror image
        // of the updated part.
        var twin = this.MirrorTwinOf(part);
        parts[index] = updated;
        if (twin != null)
        {
            var twinId = twin.InstanceId;
            var twinIndex = parts.FindIndex(p => p.InstanceId == twinId);
            if (twinIndex >= 0)
            {
                parts[twinIndex] = this.MirrorImageOf(updated, twin);
            }
        }
        var next = this._blueprint.With(parts: parts,
            decals: this.DecalsFollowing(parts));
        if (!this.AcceptEmbeddedReachEdit(this._blueprint, next))
        {
            return false;
        }
        // Undo is pushed only after the reach check accepts, just before the commit, so a rejected
        // edit leaves no undo entry.
        if (pushUndo)
        {
            this.PushUndo();
        }
        this._blueprint = next;
        this.RefreshAll();
        this._canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Ctrl and Meta combinations are ignored so shortcuts pass through. A selected decal takes
    /// priority over selected parts. Any recognised nudge key returns true, consuming the key even
    /// when nothing moved.
    /// </summary>
    private bool TryNudgeKey(InputEventKey key)
    {
        if (key.CtrlPressed || key.MetaPressed)
        {
            return false;
        }
        var decal = this._selectedDecalInstanceId != null;
        if (!decal && this._selectedInstanceIds.Count == 0)
        {
            return false;
        }
        int dirX = 0, dirY = 0;
        if (key.IsAction(NudgeLeftAction))
        {
            dirX = -1;
        }
        else if (key.IsAction(NudgeRightAction))
        {
            dirX = 1;
        }
        else if (key.IsAction(NudgeUpAction))
        {
            dirY = 1;
        }
        else if (key.IsAction(NudgeDownAction))
        {
            dirY = -1;
        }
        else
        {
            return false;
        }
        if (decal)
        {
            this.TryNudgeSelectedDecals(dirX, dirY, key.ShiftPressed, key.AltPressed);
            return true;
        }
        this.TryNudgeSelected(dirX, dirY, key.ShiftPressed, key.AltPressed);
        this.FlushDeferredRefresh();
        return true;
    }

    /// <summary>
    /// Outside fine mode, each direction moves the decals one whole cell. Auto targets are captured
    /// before the move and recaptured after it; if the move fails, the undo entry just pushed is
    /// dropped.
    /// </summary>
    private bool TryNudgeSelectedDecals(int dirX, int dirY, bool shift, bool alt)
    {
        if (dirX == 0 && dirY == 0 || this._selectedDecalInstanceId == null)
        {
            return false;
        }
        var primary = this.FindDecalByInstanceId(this._selectedDecalInstanceId);
        if (primary == null)
        {
            return false;
        }
        double dx = dirX, dy = dirY;
        if (this.FineMode)
        {
            var stepMetres = BuilderFinePlacement.NudgeStepMetres(this.Precision, shift, alt);
            dx = this.DecalNudgeCells(primary.GridX + primary.SubX, dirX, stepMetres);
            dy = this.DecalNudgeCells(primary.GridY + primary.SubY, dirY, stepMetres);
        }
        var snapshotGen = this.SelectedDecalAutoTargets();
        this.PushUndo();
        if (!this.MoveSelectedDecalsBy(dx, dy, this.DecalCellSnap))
        {
            this.DropUnusedUndo();
            return false;
        }
        this.RecaptureSelectedDecalTargets(snapshotGen);
        this.RefreshAll();
        return true;
    }

    /// <summary>
    /// Returns the nudge in cells. Without decal snap it is one step in the given direction,
    /// converted from metres to cells. With snap it is the distance from the origin to the next
    /// step target, converted back to cells.
    /// </summary>
    private double DecalNudgeCells(double originCells, int direction, double stepMetres)
    {
        if (direction == 0)
        {
            return 0;
        }
        if (!this.DecalSnap)
        {
            return direction * stepMetres / CellMetres;    // free cell
        }
        var origin = originCells * CellMetres;
        return (BuilderFinePlacement.NudgeTarget(origin, direction, stepMetres) - origin) / CellMetres;
    }

    public string? ActiveFrameId => this._activeFrameId;
    /// <summary>
    /// A part counts as a section part when its frame differs from the active frame, so on the main
    /// grid every framed part is one.
    /// </summary>
    public bool IsSectionPart(GridPart part) => part.FrameId != this._activeFrameId;
    public bool IsSectionDecal(GarleZa.Core.Rocket.Decal.Decal decal) => decal.FrameId != this._activeFrameId;
    public bool EditingSection => this._activeFrameId != null;
    public bool TransformMode => this._transformMode;
    /// <summary>
    /// Unknown frame ids, and any frame while an embedded world grid is locked in external view,
    /// fall back to the main grid.
    /// </summary>
    public void ActivateFrame(string? frameId)
    {
        if (frameId != null && !this.HasFrame(frameId))
        {
            frameId = null;
        }
        if (this.ExternalWorldView && this.EmbeddedWorldGridLocked)
        {
            frameId = null;
        }
        if (frameId == this._activeFrameId)
        {
            return;
        }
        // Entering a frame from the main grid saves the mirror mode and turns it off. Returning to
        // the main grid turns it back on only if it was on before. Moving directly between two
        // frames leaves mirror mode as it is.
        var enteringFromMain = this._activeFrameId == null;
        this._activeFrameId = frameId;
        if (enteringFromMain)
        {
            this._mirrorBeforeGroupEdit = this._mirrorMode;
            if (this._mirrorMode)
            {
                this.SetMirrorMode(false);
            }
        }
        else if (frameId == null && this._mirrorBeforeGroupEdit)
        {
            this._mirrorBeforeGroupEdit = false;
            this.SetMirrorMode(true);
        }
        this.HidePartInfo();
        this.SyncGridView();
        this.RefreshSelectionUi();
        this._canvas.QueueRedraw();
    }
    /// <summary>
    /// On the main grid the axis is returned unchanged. Inside a frame the axis is mapped through
    /// the frame's pose at an anchor height. In external world view that height is the reach circle
    /// centre's Y; otherwise it is a cached value.
    /// </summary>
    public double MirrorLineXOnActiveGrid
    {
        get
        {
            var axisX = this.MirrorPlacementAxisX;
            if (this._activeFrameId == null)
            {
                return axisX;
            }
            double anchorY;
            if (this.ExternalWorldView && this.Embedded?.ReachCircle?.Invoke() is { } reach)
            {
                anchorY = reach.Item1.Y;
            }
            else
            {
                // The cache is keyed by the blueprint reference and frame id, so any new blueprint
                // instance forces the anchor to be recomputed.
                if (!ReferenceEquals(this._blueprint, this._mirrorAnchorBlueprint)
                    || this._activeFrameId != this._mirrorAnchorFrame)
                {
                    this._mirrorAnchorBlueprint = this._blueprint;
                    this._mirrorAnchorFrame = this._activeFrameId;
                    this._mirrorAnchorY = MirrorAxisLine.AnchorYMetres(this._blueprint, this._activeFrameId);
                }
                anchorY = this._mirrorAnchorY;
            }
            return MirrorAxisLine.OnGridCells(this._blueprint.PoseOfFrame(this._activeFrameId), axisX, anchorY);
        }
    }
    private bool HasFrame(string frameId)
    {
        foreach (var frame in this._blueprint.Frames)
        {
            if (frame.Id == frameId)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Switches only when every selected part found shares one frame; a shared null frame returns
    /// to the main grid. A mixed selection, or one where no part is found, leaves the active frame
    /// alone.
    /// </summary>
    private void ActivateFrameOfSelection()
    {
        if (!this._blueprint.HasFrames || this._selectedInstanceIds.Count == 0)
        {
            return;
        }
        string? frameId = null;
        var first = true;
        foreach (var id in this._selectedInstanceIds)
        {
            var part = this.FindByInstanceId(id);
            if (part == null)
            {
                continue;
            }
            if (first)
            {
                frameId = part.FrameId;
                first = false;
            }
            else if (part.FrameId != frameId)
            {
                return;
            }
        }
        if (!first)
        {
            this.ActivateFrame(frameId);
        }
    }
    /// <summary>
    /// When the active frame's pose differs from the viewed pose, the pan is rebased from the old
    /// pose to the new one before the grid tilt is applied.
    /// </summary>
    private void SyncGridView()
    {
        if (this._canvas == null)
        {
            return;
        }
        var pose = this._blueprint.PoseOfFrame(this._activeFrameId);
        if (pose.AngleRad != this._viewPose.AngleRad || pose.OffsetX != this._viewPose.OffsetX
            || pose.OffsetY != this._viewPose.OffsetY)
        {
            this._canvas.Controller.RebasePan(this._viewPose, pose);
            this._viewPose = pose;
        }
        this.ApplyGridTilt();
    }
    /// <summary>
    /// In external world view, syncing that view replaces the surface tilt; otherwise the grid
    /// surface is tilted by the pose angle.
    /// </summary>
    private void ApplyGridTilt()
    {
        if (this.ExternalWorldView)
        {
            this.SyncExternalWorldView();
            return;
        }
        this.ApplyGridSurfaceTilt((float)this._viewPose.AngleRad);
    }
}
