/*
 * Adapts the rocket builder to run inside an EVA host that is reached through `Embedded`. It
 * restyles and hides the editor chrome, and it keeps the canvas projection matched to the host's
 * world view so that frame cells line up with world metres. It decides which frame the hover and
 * freshly moved parts belong to, using the nearest part and any surface ship the host reports. It
 * also passes validity checks, hazard rings and the world-grid lock through to the host, and
 * builds a material strip. Most steps read the shared `_blueprint`, `_activeFrameId` and selection
 * fields, and they return early while there is no host or external view.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI
{
    /// <summary>
    /// Builds the small rocket editor inside <see cref="BuilderScene"/> and applies backend rules.
    /// </summary>
    internal sealed partial class BuilderController
    {
        /// <summary>The EVA HUD is a host for builder controls, not a full editor.</summary>
        private void ApplyEmbeddedChrome()
        {
            // Nothing below runs until there is a host context and the launch button exists,
            // because every later step touches controls the editor has already built.
            if (Embedded == null || _launchButton == null)
                return;
            (bool Mobile, float Scale) style = (AppTheme.IsMobile, AppTheme.UiScale);
            if (_embeddedTitle != null && _embeddedTitleStyle != style)
            {
                _embeddedTitleStyle = style;
                _embeddedTitle.Text = AppTheme.IsMobile
                    ? Loc.T("BUILD")
                    : Loc.T("EVA BUILD");
                _embeddedTitle.AddThemeFontSizeOverride("font_size",
                    AppTheme.FontSize(AppTheme.IsMobile ? 12 : 14));
                if (_embeddedTitleIcon != null)
                    EvaIcons.Resize(_embeddedTitleIcon, 32f);
            }
            if (_embeddedTitle != null)
            {
                // The title hides only on mobile, only when the host offers a new-draft action,
                // and only below the width that fits both the title and the NEW key.
                SetVisibleIfChanged(_embeddedTitle, !AppTheme.IsMobile ||
                                                    Embedded.NewDraft == null ||
                                                    AppTheme.LogicalWidth >=
                                                    EmbeddedTitleWithNewMinWidth);
            }
            if (_embeddedTitleIcon != null)
            {
                // The icon copies the title's visibility, so it must be set after the title's
                // visibility has been decided above.
                SetVisibleIfChanged(_embeddedTitleIcon,
                    _embeddedTitle?.Visible == true);
            }
            if (_embeddedNewKey != null)
            {
                string draft = AppTheme.IsMobile
                    ? Loc.T("NEW")
                    : Loc.T("NEW BUILD");
                if (_embeddedNewKey.Text != draft)
                    _embeddedNewKey.Text = draft;
            }
            // In the external world view the button confirms the build. Otherwise it only
            // positions the draft. Compact layouts use the short label or the map-pin icon.
            string confirm = ExternalWorldView
                ? (AppTheme.IsCompact ? Loc.T("BUILD") : Loc.T("CONFIRM BUILD"))
                : (AppTheme.IsCompact ? LucideIcons.MapPin : Loc.T("POSITION"));
            if (_launchButton.Text != confirm)
                _launchButton.Text = confirm;
            _launchButton.TooltipText = ExternalWorldView
                ? Loc.T("Confirm this draft and build it using carried parts and ores")
                : Loc.T("Position this draft in the world. Nothing is built until you confirm.");
            _backButton.TooltipText = Loc.T("Cancel EVA building");
            if (_rotateFab != null)
            {
                string rotateTip;
                // Key hints are added to the rotate tooltip only on desktop in the external view,
                // when settings exist and the `eva_build_rotate` binding is found. Every other
                // case gets the plain tooltip.
                if (ExternalWorldView && AppTheme.IsDesktop &&
                    FrontendHost.Current?.Settings is { } evaKeys &&
                    GameKeyMap.All.FirstOrDefault(
                        b => b.ActionId == "eva_build_rotate") is { } evaBinding)
                {
                    rotateTip = TooltipKeys.Compose(
                        RotateFabTooltip,
                        GameKeyMap.EffectiveKeys(evaKeys, evaBinding)
                            .Select(GameKeyMap.KeyLabel).ToArray());
                }
                else
                {
                    rotateTip = RotateFabTooltip;
                }
                if (_rotateFab.TooltipText != rotateTip)
                    _rotateFab.TooltipText = rotateTip;
            }
            _loadButton.TooltipText = Loc.T("Import a saved rocket into this draft");
            _nameEdit.PlaceholderText = Loc.T("EVA BUILD");
            // These standalone-editor controls have no role in EVA building and are hidden on
            // every call.
            _nameEdit.Visible = false;
            _spawnBodyButton.Visible = false;
            _automationButton.Visible = false;
            _rocketInfoButton.Visible = false;
            _chatButton.Visible = false;
            _desktopStatsSlot.Visible = false;
            _launchStatsHost.Visible = false;
            RefreshEmbeddedBanner();
            SetVisibleIfChanged(_ruleSetup, false);
            SetVisibleIfChanged(_ruleFile, false);
            // With the host and canvas ignoring the mouse and the backdrop hidden, the world shows
            // through and pointer events fall through to the host; the projection is synced right
            // after.
            if (ExternalWorldView)
            {
                _host.MouseFilter = Control.MouseFilterEnum.Ignore;
                _host.GetNode<ColorRect>("Backdrop").Hide();
                _canvas.MouseFilter = Control.MouseFilterEnum.Ignore;
                SyncExternalWorldView();
            }
        }

        /// <summary>Draw with the carried part's final projection in the same frame.</summary>
        internal void SyncEmbeddedViewNow()
        {
            // The projection is updated before the grid shader is synced, so the shader reads this
            // frame's projection and not the previous one.
            SyncExternalWorldView();
            _canvas?.Controller.SyncGridShaderNow();
        }

        /// <summary>
        /// Maps the host's world view onto the canvas. The active frame's x direction is pushed
        /// through the view; its length gives pixels per metre and its angle gives the grid tilt.
        /// The host's centre is unprojected to world metres, moved into frame-local space, and
        /// divided by CellMetres to give the focus in cells. For example, 40 px per metre with a
        /// 0.5 m cell gives 20 px per cell.
        /// </summary>
        internal void SyncExternalWorldView()
        {
            AffineView2D view;
            if (_canvas == null || Embedded == null ||
                !Embedded.TryGetExternalView(out view))
                return;
            FramePose framePose = _blueprint.PoseOfFrame(_activeFrameId);
            Vec2D axis = view.TransformVector(new Vec2D(
                framePose.Cos, -framePose.Sin));
            double cellScale = axis.Length;
            Vec2D focus;
            // A zero, non-finite or negative scale, or a screen centre that cannot be unprojected,
            // leaves the previous tilt and projection untouched.
            if (cellScale <= 0 || !double.IsFinite(cellScale) ||
                !view.TryUnproject(new Vec2D(_host.Size.X * 0.5,
                    _host.Size.Y * 0.5), out focus))
                return;
            float tilt = (float)Math.Atan2(axis.Y, axis.X);
            ApplyGridSurfaceTilt(tilt);
            Vec2D focusCells = framePose.ApplyInverse(focus) / CellMetres;
            _canvas.Controller.SetExternalProjection(
                focusCells, (float)(cellScale * CellMetres));
        }

        /// <summary>
        /// EVA reach in frame-cell coordinates. False outside the external
        /// world view or when the host reports no reach.
        /// </summary>
        internal bool TryEmbeddedReachCells(out Vec2D centre, out double radius)
        {
            // The outputs are zeroed first, so a false result always comes with a default centre
            // and a zero radius.
            centre = default;
            radius = 0;
            if (!ExternalWorldView ||
                Embedded?.ReachCircle?.Invoke() is not { } reach)
                return false;
            // The reach centre is in world metres. It is taken into the active frame's local space
            // and then divided into cells; the radius is divided by CellMetres alone.
            Vec2D local =
                _blueprint.PoseOfFrame(_activeFrameId).ApplyInverse(reach.Center);
            centre = new Vec2D(local.X / CellMetres, local.Y / CellMetres);
            radius = reach.Radius / CellMetres;
            return true;
        }

        /// <summary>
        /// Rounds the reach centre's x, in cells, to the nearest half cell: 3.3 cells doubles to
        /// 6.6, rounds to 7 and halves to 3.5. Outside the external view, or with no reach, the
        /// axis is 0.
        /// </summary>
        private double EmbeddedMirrorAxisX()
        {
            if (ExternalWorldView &&
                Embedded?.ReachCircle?.Invoke() is { } reach)
                return Math.Round(reach.Center.X / CellMetres * 2) / 2;
            return 0;
        }

        /// <summary>
        /// Chooses the frame the hover follows from the pointer position. The global pointer is
        /// taken into host-local pixels, then unprojected to world metres.
        /// </summary>
        private void FollowEmbeddedGrid(PartDef carried, Godot.Vector2 globalPos)
        {
            if (EmbeddedWorldGridLocked)
                return;
            AffineView2D view;
            if (!ExternalWorldView || Embedded == null ||
                !Embedded.TryGetExternalView(out view))
                return;
            Godot.Vector2 local = _host.GetGlobalTransformWithCanvas().AffineInverse() *
                                  globalPos;
            Vec2D world;
            if (!view.TryUnproject(new Vec2D(local.X, local.Y), out world))
                return;
            // The search margin is half the carried part's longer side plus 0.4. A 2 by 1 part
            // gives 0.5 * 2 + 0.4 = 1.4.
            double margin = 0.5 * Math.Max(carried.Width, carried.Height) + 0.4;
            double distance;
            GridPart nearest = NearestEmbeddedPart(world, margin, null, out distance);
            bool fromPart = nearest != null;
            string overlayFrame = nearest?.FrameId;
            // A free-moving surface ship overlapping the part network takes
            // over; when none is in range the nearest part decides, and past
            // both the world grid is the fallback.
            string includeFrame = Embedded.IncludeCraftAt?.Invoke(
                globalPos, fromPart ? distance : margin);
            if (includeFrame != null)
                overlayFrame = includeFrame;
            // When neither a part nor a ship is found, `overlayFrame` is null and `ActivateFrame`
            // receives null.
            if (overlayFrame != _activeFrameId)
                ActivateFrame(overlayFrame);
        }

        /// <summary>
        /// The nearest grid part by point-to-rect distance in part coordinates,
        /// within <paramref name="margin"/>; null when none is that close.
        /// <paramref name="exclude"/> holds parts that must not count as the
        /// surface, such as a selection being borne along together.
        /// </summary>
        private GridPart NearestEmbeddedPart(Vec2D point,
            double margin,
            IReadOnlySet<string> exclude,
            out double distance)
        {
            // The search starts at the margin, so only parts whose gap is at most the margin
            // qualify; when none does, `distance` comes back equal to the margin. Parts with no
            // catalog definition are skipped.
            distance = margin;
            GridPart nearest = null;
            foreach (GridPart part in _blueprint.Parts)
            {
                if (exclude != null && exclude.Contains(part.InstanceId))
                    continue;
                PartDef def = PartCatalog.Resolve(part);
                if (def == null)
                    continue;
                (double x, double y, double width, double height) = PartPlacement.RectMetres(def, part);
                // Compared in part coordinates: the rect stays axis-aligned,
                // so rotation changes nothing about which gap is nearest.
                Vec2D local = _blueprint.PoseOf(part).ApplyInverse(point);
                // `dx` and `dy` are how far the point lies outside the rect on each axis, and zero
                // inside. For a rect spanning x 0 to 2, a point at x 3 with y inside gives dx 1,
                // dy 0 and a gap of 1. A point inside the rect has a gap of 0.
                double dx = Math.Max(0, Math.Max(x - local.X, local.X - (x + width)));
                double dy = Math.Max(0, Math.Max(y - local.Y, local.Y - (y + height)));
                double gap = Math.Sqrt(dx * dx + dy * dy);
                // The comparison is strict, so a later part with an equal gap replaces the earlier
                // one.
                if (gap > distance)
                    continue;
                distance = gap;
                nearest = part;
            }
            return nearest;
        }

        /// <summary>
        /// Projects <paramref name="point"/> to the screen and asks the host for
        /// a surface ship within <paramref name="margin"/> of it. Null keeps the
        /// current grid.
        /// </summary>
        private string IncludeEmbeddedCraftNear(Vec2D point, double margin)
        {
            AffineView2D view;
            if (Embedded?.IncludeCraftAt == null ||
                !Embedded.TryGetExternalView(out view))
                return null;
            // World metres go to host pixels through the view, then to global coordinates through
            // the host's canvas transform. These are the same coordinates `FollowEmbeddedGrid`
            // passes to `IncludeCraftAt`.
            Vec2D screen = view.Project(point);
            Godot.Vector2 global = _host.GetGlobalTransformWithCanvas() *
                                   new Godot.Vector2((float)screen.X,
                                       (float)screen.Y);
            return Embedded.IncludeCraftAt.Invoke(global, margin);
        }

        /// <summary>
        /// Re-homes the just-moved selection to the grid of the part or surface
        /// ship it now touches, then flush-snaps it when clipping is off. Free
        /// space keeps the selection's grid; the world-grid lock skips the
        /// re-homing.
        /// </summary>
        internal void AdoptNeighbourGridAfterMove()
        {
            // Needs both a primary part and a non-empty selection. Putting the primary first makes
            // it the part that `AdoptEmbeddedNeighbourGrid` uses for the ship check.
            if (!ExternalWorldView || _selectedInstanceId == null ||
                _selectedInstanceIds.Count == 0)
                return;
            // Primary first, then the rest of the selection.
            List<string> ids = new() { _selectedInstanceId };
            foreach (string id in _selectedInstanceIds)
                if (id != _selectedInstanceId)
                    ids.Add(id);
            HashSet<string> idSet = new(ids);
            if (!EmbeddedWorldGridLocked)
                AdoptEmbeddedNeighbourGrid(ids, idSet);
            // Flush-snapping runs after any re-homing, so it snaps in the new frame. The blueprint
            // is replaced only when `Snap` returns a different instance.
            if (!ClippingEnabled)
            {
                GridBlueprint flushed = PartFlushSnap.Snap(_blueprint, idSet);
                if (!ReferenceEquals(flushed, _blueprint))
                    RestoreBlueprint(flushed);
            }
            // The refresh and redraw run even when nothing was re-homed or snapped.
            RefreshAll();
            _canvas.QueueRedraw();
        }

        private void AdoptEmbeddedNeighbourGrid(List<string> ids, HashSet<string> idSet)
        {
            string originFrame = null;
            bool first = true;
            GridPart nearest = null;
            double nearestDistance = double.PositiveInfinity;
            double fallbackMargin = 0;
            Vec2D point = Vec2D.Zero;
            // Finds the closest non-selected part to any selected part's world centre, each within
            // that part's own margin. The whole re-homing is abandoned if any part cannot be
            // resolved, or if the selection spans more than one frame.
            for (int i = 0; i < ids.Count; i++)
            {
                GridPart part = _blueprint.ByInstanceId(ids[i]);
                PartDef def = part != null ? PartCatalog.Resolve(part) : null;
                if (def == null)
                    return;
                if (first)
                    originFrame = part.FrameId;
                else if (part.FrameId != originFrame)
                    return;
                (double x, double y, double width, double height) =
                    PartPlacement.RectMetres(def, part);
                // The rect centre is taken from part coordinates into world metres through the
                // part's pose.
                Vec2D centre = _blueprint.PoseOf(part).Apply(
                    new Vec2D(x + width * 0.5, y + height * 0.5));
                double margin = 0.5 * Math.Max(width, height) + 0.4;
                if (first)
                {
                    point = centre;
                    fallbackMargin = margin;
                }
                first = false;
                // Passing `idSet` as the exclusion keeps the selection from finding itself as the
                // surface.
                GridPart partNearest = NearestEmbeddedPart(
                    centre, margin, idSet, out double distance);
                if (partNearest != null && distance < nearestDistance)
                {
                    nearest = partNearest;
                    nearestDistance = distance;
                }
            }
            // A surface ship at the first dragged piece overrides the nearest
            // part; with neither, the selection keeps its grid.
            string targetFrame = nearest?.FrameId;
            // The ship is looked for only at the first part's centre. The margin is the best part
            // distance when a part was found, and otherwise the first part's margin.
            string includeFrame = IncludeEmbeddedCraftNear(
                point, nearest != null ? nearestDistance : fallbackMargin);
            if (includeFrame != null)
                targetFrame = includeFrame;
            else if (nearest == null)
                return;
            // A selection already on the target frame is left alone.
            if (targetFrame == originFrame)
                return;
            // `Rehome` may return null, and then the blueprint and the active frame stay as they
            // were.
            GridBlueprint adopted = PartGridAdoption.Rehome(
                _blueprint, ids, targetFrame);
            if (adopted == null)
                return;
            RestoreBlueprint(adopted);
            ActivateFrame(targetFrame);
        }

        internal bool HandleEmbeddedWorldInput(InputEvent @event)
        {
            // World input reaches the canvas only in the external view and while no modal is
            // blocking input; in any other case it is reported as unhandled.
            return ExternalWorldView && !UiModal.IsBlockingInput &&
                   _canvas.Controller.HandleExternalWorldInput(@event);
        }

        internal void ClearEmbeddedWorldSelection()
        {
            ClearSelection();
            _canvas.QueueSelectionRedraw();
            RefreshAll();
        }

        internal void RefreshEmbeddedWorldValidity()
        {
            if (!ExternalWorldView)
                return;
            // The selection is snapshotted before `SyncPrimarySelection`, so the selection UI and
            // overlay are redrawn only when that call actually changed the count or the primary
            // part.
            int selectedCount = _selectedInstanceIds.Count;
            string selectedId = _selectedInstanceId;
            SyncPrimarySelection();
            if (selectedCount != _selectedInstanceIds.Count ||
                selectedId != _selectedInstanceId)
            {
                RefreshSelectionUi();
                _canvas.QueueSelectionRedraw();
            }
            // The priced blueprint is cleared before `UpdateIssues` runs.
            _embeddedPricedBlueprint = null;
            UpdateIssues();
        }

        internal void ShowEmbeddedBuildError(string message)
        {
            FlashIssues(message);
        }

        /// <summary>Parts to draw hazard-ringed this frame (EVA build rules).</summary>
        internal IReadOnlySet<string> EmbeddedErrorPartIds
        {
            get => _embeddedErrorPartIds;
        }

        /// <summary>
        /// Updates the hazard-ring set from the host and redraws only when it
        /// changed, so steady frames stay free of canvas redraws.
        /// </summary>
        private void RefreshEmbeddedErrorParts()
        {
            // With no host, or a host that does not supply error ids, the current hazard set is
            // kept.
            Func<IReadOnlySet<string>> source = Embedded?.ErrorPartIds;
            if (source == null)
                return;
            IReadOnlySet<string> latest = source();
            // `SetEquals` compares contents, so a fresh set holding the same ids does not cause a
            // redraw.
            if (latest.SetEquals(_embeddedErrorPartIds))
                return;
            _embeddedErrorPartIds = latest;
            _canvas.QueueRedraw();
        }

        /// <summary>
        /// Revalidates the draft when it changed since the last check, unless
        /// the pointer is still held.
        /// </summary>
        private void StepEmbeddedValidity()
        {
            // This compares blueprint instances, not contents. While the pointer is held the check
            // is put off until release, so a drag is not revalidated on every frame.
            if (ReferenceEquals(_blueprint, _embeddedCheckedBlueprint) ||
                _canvas.Controller.ExternalPointerHeld)
                return;
            UpdateIssues();
        }

        /// <summary>
        /// Forwards a pick rect in screen coordinates to the host, so the host
        /// can include the surface ships it covers.
        /// </summary>
        internal void IncludeEmbeddedCraftInRect(Rect2 screenRect)
        {
            // Without a host or a callback this does nothing.
            Embedded?.IncludeCraftInRect?.Invoke(screenRect);
        }

        /// <summary>The EVA close animation dissolves the grid, not a mounted canvas.</summary>
        internal void BeginEmbeddedClose(Action done)
        {
            // The host stops taking the mouse, and every other canvas item except the canvas and
            // `GridSurface` is hidden. The canvas is made fully transparent, so only the grid
            // surface plays the close; `done` is handed to that animation.
            _host.MouseFilter = Control.MouseFilterEnum.Ignore;
            foreach (Node child in _host.GetChildren())
            {
                if (child is CanvasItem item && child != _canvas &&
                    child.Name != "GridSurface")
                    item.Visible = false;
            }
            _canvas.Modulate = Colors.Transparent;
            _canvas.Controller.BeginGridClose(done);
        }

        // ---- World-grid lock --------------------------------
        // While the lock is on, the hover no longer follows rockets or angled
        // pieces and moved parts are not re-homed to a neighbouring grid.
        internal bool EmbeddedWorldGridLocked
        {
            get; private set;
        }

        private void ReturnToEmbeddedWorldGrid()
        {
            // Each call flips the lock. The host is asked to return to the world grid only when
            // the lock turns on; turning it off just unlocks.
            EmbeddedWorldGridLocked = !EmbeddedWorldGridLocked;
            if (EmbeddedWorldGridLocked)
                Embedded?.ReturnToWorldGrid?.Invoke();
            RefreshEmbeddedWorldGridFab();
        }

        /// <summary>
        /// Offers the world-grid toggle only while the host can return to the
        /// world grid, and syncs its pressed state and tooltip with the lock.
        /// </summary>
        private void RefreshEmbeddedWorldGridFab()
        {
            if (_embeddedWorldGridFab == null)
                return;
            // Offering the fab depends only on whether the host supplies `ReturnToWorldGrid`.
            SetFabRelevant(_embeddedWorldGridFab,
                Embedded?.ReturnToWorldGrid != null);
            // `SetPressedNoSignal` syncs the button without firing its toggle again, which would
            // flip the lock back.
            if (_embeddedWorldGridFab.ButtonPressed != EmbeddedWorldGridLocked)
                _embeddedWorldGridFab.SetPressedNoSignal(EmbeddedWorldGridLocked);
            _embeddedWorldGridFab.TooltipText = EmbeddedWorldGridLocked
                ? Loc.T("WORLD GRID ON: everything is placed on the world grid. Press to follow rockets and angled pieces again.")
                : Loc.T("WORLD GRID OFF: parts follow the grid of the rocket or piece they are held against. Press to use only the world grid.");
        }

        /// <summary>
        /// The toolbar switches from DELETE to a temporary-bag action once the
        /// selection, with its mirror counterparts, touches any part that is
        /// already built.
        /// </summary>
        private string EmbeddedDeleteLabel()
        {
            // With no built-part set from the host, or an empty selection, the label stays DELETE.
            IReadOnlySet<string> built = Embedded?.BuiltPartIds?.Invoke();
            if (built == null || _selectedInstanceIds.Count == 0)
                return Loc.T("DELETE");
            bool hasBuilt = false;
            bool hasNew = false;
            // Mirror counterparts are counted, so a new part whose mirror twin is already built
            // gives the mixed label "MOVE BUILT TO TEMP BAG / DELETE NEW".
            foreach (string id in ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds))
            {
                if (built.Contains(id)) hasBuilt = true;
                else hasNew = true;
            }
            return hasBuilt ? (hasNew
                ? Loc.T("MOVE BUILT TO TEMP BAG / DELETE NEW")
                : Loc.T("MOVE TO TEMP BAG")) : Loc.T("DELETE");
        }

        private void RefreshEmbeddedDeleteAction()
        {
            if (Embedded == null) return;
            RefreshEmbeddedBanner();
            if (_deleteFab == null)
                return;
            string label = EmbeddedDeleteLabel();
            // The tooltip, the icon and the danger style are all keyed on whether the label equals
            // the localized DELETE text.
            string tooltip = label == Loc.T("DELETE")
                ? Loc.T("Delete selection from the draft")
                : Loc.T("Unused parts in the temporary bag are permanently deleted when you confirm. Cancel restores originals.");
            if (_deleteFab.TooltipText != tooltip)
                _deleteFab.TooltipText = tooltip;
            string icon = label == Loc.T("DELETE") ? LucideIcons.Trash : LucideIcons.Package;
            if (_deleteFab.Text != icon) _deleteFab.Text = icon;
            bool danger = label == Loc.T("DELETE");
            // The fab is restyled only when its danger meta is missing or differs, so repeated
            // refreshes leave the style alone.
            if (!_deleteFab.HasMeta(FabDangerMeta) ||
                _deleteFab.GetMeta(FabDangerMeta).AsBool() != danger)
                StyleIconFab(_deleteFab, danger, !danger);
        }

        private void RefreshEmbeddedBanner()
        {
            // The banner is the EVA host's material strip: it exists once the
            // host supplies either source and hides for a bare external view.
            BuilderEmbeddedContext host = Embedded;
            if (host == null || _colonyBanner == null)
                return;
            // The strip shows when the host supplies either material source.
            bool show = host.MaterialsAtHand != null || host.DescribeMaterials != null;
            if (_colonyBanner.Visible != show)
                _colonyBanner.Visible = show;
            if (!show)
                return;
            // The strip's controls are built once, on first show; `_embeddedGaugeRow` marks that
            // they already exist.
            if (_embeddedGaugeRow == null)
                BuildEmbeddedBanner();
            RefreshEmbeddedMaterials(host);
        }

        private void BuildEmbeddedBanner()
        {
            EditorTopBarChrome.StyleDock(
                _colonyBanner,
                EditorTopBarChrome.DockEdge.Left);
            // The strip host takes the place of the hidden colony flow inside the same VBox
            // parent.
            VBoxContainer root = _colonyFlow.GetParent<VBoxContainer>();
            _colonyFlow.Hide();
            _embeddedStripHost = new Control
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ClipContents = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            root.AddChild(_embeddedStripHost);
            // Each resize resets the materials key and refreshes the materials from the current
            // host.
            _embeddedStripHost.Resized += () =>
            {
                _embeddedMaterialsKey = "";
                if (Embedded is { } host)
                    RefreshEmbeddedMaterials(host);
            };
            _embeddedGaugeRow = new HBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _embeddedGaugeRow.SetAnchorsAndOffsetsPreset(
                Control.LayoutPreset.FullRect);
            _embeddedStripHost.AddChild(_embeddedGaugeRow);
            // One gauge is made for every resource kind and kept in `_embeddedGauges` by kind.
            foreach (ResourceKind kind in ResourceKinds.All)
            {
                EvaMaterialGauge gauge = new() { Kind = kind };
                _embeddedGauges[kind] = gauge;
                _embeddedGaugeRow.AddChild(gauge);
            }
            // The note starts hidden. It wraps on word boundaries and keeps a scaled minimum width
            // of 160.
            _embeddedNote = UiKit.SansLabel(
                "", 11, AppTheme.TextSecondary);
            _embeddedNote.VerticalAlignment = VerticalAlignment.Center;
            _embeddedNote.Visible = false;
            _embeddedNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _embeddedNote.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _embeddedNote.CustomMinimumSize = new Vector2(AppTheme.S(160), 0);
            _embeddedGaugeRow.AddChild(_embeddedNote);
            // With a stretch ratio of 0.01 the spacer takes almost none of the spare width shared
            // with the note, whose ratio is left at the default.
            _embeddedBagSpacer = new Control
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsStretchRatio = 0.01f,
            };
            _embeddedGaugeRow.AddChild(_embeddedBagSpacer);
            // Two cost tags, one for the selection and one with the build icon, are added hidden.
            _embeddedCostTag = new EvaCostTag { Visible = false, Selection = true };
            _embeddedGaugeRow.AddChild(_embeddedCostTag);
            _embeddedBuildTag = new EvaCostTag { Visible = false, BuildIcon = true };
            _embeddedGaugeRow.AddChild(_embeddedBuildTag);
            BuilderEmbeddedContext host = Embedded;
            // The bag key is added only when the host offers a bag action or bag items. The host's
            // own `OpenBag` is preferred, with the local `OpenEmbeddedBag` as the fallback.
            if (host != null && (host.OpenBag != null || host.BagItems != null))
            {
                _embeddedBagKey = BuildEmbeddedBagKey(
                    host.OpenBag ?? OpenEmbeddedBag);
                _embeddedGaugeRow.AddChild(_embeddedBagKey);
            }
            // Stock is fetched here only if it has not been loaded yet.
            if (_embeddedStock == null) RefreshEmbeddedStock();
        }

        /// <summary>
        /// Temporary-bag key: the backpack icon above the bag's name; pressing
        /// it opens the bag.
        /// </summary>
        private Button BuildEmbeddedBagKey(Action open)
        {
            // `FocusMode.None` keeps the key from taking keyboard focus when clicked.
            Button key = new()
            {
                FocusMode = Control.FocusModeEnum.None,
                TooltipText = Loc.T("Open the temporary bag. Unused parts are permanently deleted when you confirm; cancel restores originals."),
            };
            key.Pressed += open;
            UiColor rule = AppTheme.RuleStrong;
            // The fill alpha rises from 0.05 at rest to 0.11 on hover and 0.16 when pressed, and
            // the border strengthens with each step.
            key.AddThemeStyleboxOverride("normal", AppTheme.Box(
                AppTheme.WithA(AppTheme.TextPrimary, 0.05f), rule, radius: 2));
            key.AddThemeStyleboxOverride("hover", AppTheme.Box(
                AppTheme.WithA(AppTheme.TextPrimary, 0.11f),
                AppTheme.WithA(AppTheme.TextPrimary, 0.55f), radius: 2));
            key.AddThemeStyleboxOverride("pressed", AppTheme.Box(
                AppTheme.WithA(AppTheme.TextPrimary, 0.16f),
                AppTheme.TextPrimary, radius: 2));
            key.AddThemeStyleboxOverride("focus", AppTheme.EmptyFocus());
            // The body fills the key and ignores the mouse, so clicks pass through the icon and
            // name to the button underneath.
            VBoxContainer body = new()
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.Center,
            };
            body.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            body.AddThemeConstantOverride("separation", 0);
            _embeddedBagIcon = EvaIcons.Create(
                EvaIcons.Symbol.Bag, FabSideTight);
            body.AddChild(_embeddedBagIcon);
            _embeddedBagName = UiKit.SansLabel(
                Loc.T("TEMPORARY BAG"), 11, AppTheme.TextPrimary);
            _embeddedBagName.AddThemeFontOverride("font", AppTheme.HudBoldFont);
            _embeddedBagName.HorizontalAlignment = HorizontalAlignment.Center;
            _embeddedBagName.MouseFilter = Control.MouseFilterEnum.Ignore;
            body.AddChild(_embeddedBagName);
            key.AddChild(body);
            return key;
        }

    }
}
