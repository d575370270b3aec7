using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.Net;
using static GarleZa.Loc;

namespace GarleZa.Engine
{
    /// <summary>
    /// The map view's camera, gestures, and craft overlays: pan (mouse drag / touch drag), zoom
    /// (wheel / pinch, anchored at the cursor), camera lock, right-drag selection, and the
    /// selection toolbar (rename & marker, mute warnings, delete).
    /// </summary>
    internal sealed partial class MapViewController
    {
        // ------------------------------------------------------------- craft selection & toolbar

        private void RefreshSelectionUi()
        {
            RefreshSelectionOverlay();
            RequestRedraw();
            int count = _bulkSelection.Count;
            if (count == 0)
            {
                CloseBulkBar();
                return;
            }

            // The bar is reopened if it was never opened or its node has already been freed.
            if (_bulkBar == null || !GodotObject.IsInstanceValid(_bulkBar)) OpenBulkBar();
            _bulkBar!.SetTitle(F("{0} craft selected", count));

            VesselBulkSelection.Resolve(World!, _bulkSelection, _bulkVessels);
            GameSession? session = CurrentBulkSession();
            bool anyUnmuted = false;
            int markerable = 0;
            int deletable = 0;
            for (int i = 0; i < _bulkVessels.Count; i++)
            {
                // The label follows the same rule as ToggleBulkHazardWarnings: mute if any craft
                // would still warn.
                anyUnmuted |= !_bulkVessels[i].HazardAlertsMuted;
                if (VesselTapMenu.CanEditAppearance(session, _bulkVessels[i])) markerable++;
                // Without a session the refusal is null, so every resolved craft counts as
                // deletable.
                if (session?.BulkDeletionRefusal(_bulkVessels[i]) == null) deletable++;
            }
            // _bulkVessels is a shared scratch list. It is emptied after each use so it does not
            // hold vessel references between refreshes.
            _bulkVessels.Clear();
            KeepBulkBarClearOfHud(_bulkBar);

            SetBulkButton(_bulkMuteButton, anyUnmuted ? T("MUTE WARNINGS") : T("UNMUTE WARNINGS"), false);
            // A null text keeps the existing label and toggles only the enabled state.
            SetBulkButton(_bulkMarkerButton, null, markerable == 0);
            // The count appears only with more than one craft selected and at least one deletable.
            // Three selected with two deletable reads "DELETE 2".
            SetBulkButton(_bulkDeleteButton,
                deletable == 0 || count == 1 ? T("DELETE") : F("DELETE {0}", deletable), deletable == 0);
        }

        /// <summary>
        /// Keeps the bar clear of the HUD obstacles in the lower half of the screen that overlap
        /// its width.
        /// </summary>
        private void KeepBulkBarClearOfHud(UiModal bar)
        {
            // Without a collector, the bar's placement is left unchanged.
            if (CollectHudObstacles == null) return;
            _bulkBarObstacles.Clear();
            CollectHudObstacles(_bulkBarObstacles);
            Vector2 size = _host.GetViewportRect().Size;
            float halfWidth = AppTheme.S(BulkBarWidth) * 0.5f;
            float left = size.X * 0.5f - halfWidth;
            float right = size.X * 0.5f + halfWidth;
            float topReservedY = 0f;
            foreach (Rect2 r in _bulkBarObstacles)
            {
                // Obstacles whose top edge is in the upper half of the screen are ignored.
                if (r.Position.Y < size.Y * 0.5f) continue;
                // Obstacles that do not overlap the bar's centred horizontal span are ignored.
                if (r.End.X < left || r.Position.X > right) continue;
                // The reserve is the height from the obstacle's top to the screen bottom. On a
                // 1000 px tall view, an obstacle starting at 880 reserves 120, and the largest
                // reserve wins.
                topReservedY = Mathf.Max(topReservedY, size.Y - r.Position.Y);
            }
            _bulkBarObstacles.Clear();
            bar.KeepClearOfTopAndBottom(0f, topReservedY);
        }

        private static void SetBulkButton(Button? button, string? text, bool disabled)
        {
            if (button == null) return;
            // Properties are written only when they change, since this runs on every selection
            // refresh. A null button means the bar is not open.
            if (text != null && button.Text != text) button.Text = text;
            if (button.Disabled != disabled) button.Disabled = disabled;
        }

        private void OpenBulkBar()
        {
            var bar = UiModal.OpenNonBlocking(_host.GetParent() ?? _host, T("Craft selected"), BulkBarWidth);
            bar.EscapeDismissEnabled = false;
            bar.UseCompactHeaderSpacing();
            var hint = UiKit.SansLabel(
                AppTheme.IsMobile
                    ? T("Hold, then drag to select again.")
                    : OS.GetName() == "macOS"
                        ? T("Right-drag selects. Shift adds, Cmd+Shift removes, Esc clears.")
                        : T("Right-drag selects. Shift adds, Ctrl+Shift removes, Esc clears."),
                12, AppTheme.TextSecondary);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            bar.Content.AddChild(hint);

            _bulkMarkerButton = bar.AddAction(T("NAME & MARKER"), OpenBulkMarkerDialog);
            _bulkMarkerButton.TooltipText = T("Rename the selected craft or give them one map icon and color.");
            _bulkMuteButton = bar.AddAction(T("MUTE WARNINGS"), ToggleBulkHazardWarnings);
            _bulkMuteButton.TooltipText = T("Stop or restore hazard warnings for the selected craft.");
            _bulkDeleteButton = bar.AddAction(T("DELETE"), ConfirmBulkDelete, destructive: true);
            _bulkDeleteButton.TooltipText = T("Remove the selected craft from the world.");
            bar.Closing += () =>
            {
                // A bar that has since been replaced must not clear the current selection.
                if (_bulkBar != bar) return;
                _bulkBar = null;
                ClearBulkSelection();
            };
            _bulkBar = bar;
        }

        private void CloseBulkBar()
        {
            UiModal? bar = _bulkBar;
            // Clear the field before closing. The Closing handler then sees a different bar and
            // returns early, so closing from here never re-enters ClearBulkSelection.
            _bulkBar = null;
            _bulkMuteButton = null;
            _bulkMarkerButton = null;
            _bulkDeleteButton = null;
            // The bar may already have been freed, for example after closing itself.
            if (bar != null && GodotObject.IsInstanceValid(bar)) bar.Close();
        }

        private List<GarleZa.Core.Sim.Vessel> SelectedCraft()
        {
            VesselBulkSelection.Resolve(World!, _bulkSelection, _bulkVessels);
            // Copy the vessels, because the scratch list is cleared next. Callers may keep or edit
            // the copy; OpenBulkMarkerDialog removes from it.
            var craft = new List<GarleZa.Core.Sim.Vessel>(_bulkVessels);
            _bulkVessels.Clear();
            return craft;
        }

        // ----------------------------------------------------- toolbar actions

        private void ConfirmBulkDelete()
        {
            List<GarleZa.Core.Sim.Vessel> windows = SelectedCraft();
            // If none of the selected ids still resolve to craft, only the stale selection is
            // cleared.
            if (windows.Count == 0) { ClearBulkSelection(); return; }
            // A host handler takes over the deletion. PersistentWorldChanged is raised only on the
            // local dialog path below.
            if (DeleteVesselsRequested != null)
            {
                DeleteVesselsRequested(windows, AfterBulkDelete);
                return;
            }

            VesselDeletionDialog.OpenBulk(_host.GetParent() ?? _host,
                World!, CurrentBulkSession(), windows, deleted =>
                {
                    PersistentWorldChanged?.Invoke();
                    AfterBulkDelete(deleted);
                });
        }

        /// <summary>
        /// Shared between the dialog's local path and <see cref="DeleteVesselsRequested"/>, so a
        /// host that owns the write still restores the right map affordances once it resolves.
        /// </summary>
        private void AfterBulkDelete(int deleted)
        {
            CloseTapCard();
            // This must run before ClearBulkSelection, which empties the set consulted here.
            if (_selectedVesselId != null && _bulkSelection.Contains(_selectedVesselId))
                ClearSelectedVesselOrbitLine();
            ClearBulkSelection();
            RequestRedraw();
        }

        private void OpenBulkMarkerDialog()
        {
            GameSession? session = CurrentBulkSession();
            List<GarleZa.Core.Sim.Vessel> craft = SelectedCraft();
            // Craft the session does not allow to be edited are dropped. Their count is passed to
            // the dialog.
            int uneditable = craft.RemoveAll(v => !VesselTapMenu.CanEditAppearance(session, v));
            // When no selected craft is editable, no dialog opens.
            if (craft.Count == 0) return;
            VesselAppearanceDialog.OpenForMany(_host.GetParent() ?? _host, craft, changed =>
            {
                // Share each changed appearance with the session, then flag the world as changed.
                foreach (GarleZa.Core.Sim.Vessel vessel in changed)
                    FrontendHost.Current?.Session?.ShareAppearance(vessel);
                PersistentWorldChanged?.Invoke();
                RequestRedraw();
            }, skipped: uneditable);
        }

        /// <summary>
        /// One button for the whole selection: mutes them all if any would still warn, otherwise
        /// unmutes them all.
        /// </summary>
        private void ToggleBulkHazardWarnings()
        {
            List<GarleZa.Core.Sim.Vessel> craft = SelectedCraft();
            bool anyUnmuted = craft.Exists(v => !v.HazardAlertsMuted);
            foreach (GarleZa.Core.Sim.Vessel vessel in craft)
                vessel.HazardAlertsMuted = anyUnmuted;
            // Refresh so the button label flips to match the new state.
            RefreshSelectionUi();
        }

        /// <summary>
        /// Developer auto-drive only: selects every candidate craft the session allows, for the
        /// bulk-selection render check.
        /// </summary>
        internal void DevSelectAllCraft()
        {
            if (World == null) return;
            GameSession? session = CurrentBulkSession();
            _bulkSelection.Clear();
            foreach (GarleZa.Core.Sim.Vessel vessel in World.Vessels)
            {
                // Only candidates the session does not refuse are selected, the same filter
                // applied to a manual selection.
                if (!VesselBulkSelection.IsCandidate(World, vessel)) continue;
                if (session?.BulkSelectionRefusal(vessel) != null) continue;
                _bulkSelection.Add(vessel.Id);
            }
            _selectionVersion++;
            RefreshSelectionUi();
        }

        /// <summary>
        /// Developer auto-drive only: open the same rename and marker dialog the bulk-selection
        /// toolbar opens, so a render check can capture it with a selection live.
        /// </summary>
        internal void DevOpenBulkMarkerDialog() => OpenBulkMarkerDialog();

        // ------------------------------------------------------------------ camera lock

        private CelestialBody LockBody() =>
            (_lockBodyId != null ? CameraLockSystem.TryById(_lockBodyId) : null) ?? CameraLockSystem.Sun;

        private GarleZa.Core.Sim.Vessel LockVessel()
        {
            // With no vessel lock, or a locked id no longer in CameraLockVessels, the result is
            // null.
            if (_lockVesselId == null) return null;
            IReadOnlyList<GarleZa.Core.Sim.Vessel> windows = CameraLockVessels;
            for (int i = 0; i < windows.Count; i++)
                if (windows[i].Id == _lockVesselId) return windows[i];
            return null;
        }

        private Vec2D LockAnchorWorld(double evalTime)
        {
            RebaseCameraSystem(World!.EvalTime);
            evalTime = CameraLockTime;
            GarleZa.Core.Sim.Vessel lockedVessel = LockVessel();
            if (lockedVessel != null)
            {
                // Keep the body lock on the vessel's primary. A later release then falls back to
                // that body rather than an older one.
                _lockBodyId = lockedVessel.PrimaryBody.Id;
                Vec2D localPosition = CameraLockVesselPosition(lockedVessel);
                // The cached anchor is the last known vessel position. The release branch below
                // uses it to hold the view in place.
                _lockAnchorWorld = lockedVessel.PrimaryBody.PositionAtTime(evalTime, CameraLockMotion) + localPosition;
            }
            else if (_lockVesselId != null)
            {
                // A locked vessel that no longer exists releases to its parent body, and the view
                // stays where it last was.
                _lockVesselId = null;
                Vec2D body = LockBody().PositionAtTime(evalTime, CameraLockMotion);
                // The pan absorbs the anchor jump: old anchor + old pan = new anchor + new pan, so
                // the view does not move.
                _panOffset = _panOffset.Add(_lockAnchorWorld - body);
                _lockAnchorWorld = body;
            }
            else if (_lockLagrange is LagrangeTarget point)
            {
                if (TryLagrangeLockAnchor(point, evalTime, out Vec2D anchor)) _lockAnchorWorld = anchor;
                else
                {
                    // The point can no longer be resolved: release to the body, keeping the view
                    // where it was.
                    _lockLagrange = null;
                    Vec2D body = LockBody().PositionAtTime(evalTime, CameraLockMotion);
                    _panOffset = _panOffset.Add(_lockAnchorWorld - body);
                    _lockAnchorWorld = body;
                }
            }
            else
            {
                _lockAnchorWorld = LockBody().PositionAtTime(evalTime, CameraLockMotion);
            }

            return _lockAnchorWorld;
        }

        /// <summary>
        /// Follows a change of the active star system. A remote-star camera is handed back to the
        /// local lock body once the vessel is in that system again. Otherwise, without a vessel
        /// lock, the pan offset is converted into the new system's frame and the lock moves to
        /// its Sun.
        /// </summary>
        private void RebaseCameraSystem(double evalTime)
        {
            StarSystemDef current = CurrentStarSystem();
            Vec2D root = World!.SolarSystem.Sun.PositionAtTime(evalTime, World.BodyMotion);
            if (_cameraRemoteStar != null)
            {
                // The camera is handed back only when the preview star is the current system and
                // the active vessel is not interstellar.
                if (_cameraRemoteStar.Id == current.Id && !World.Galaxy.IsInterstellar(World.ActiveVessel!.Id))
                {
                    // The remote body is evaluated at the preview time with no motion source,
                    // matching how it was shown. The pan then absorbs the difference from its
                    // local position.
                    Vec2D remoteBody = LockBody().PositionAtTime(_remotePreviewEvalTime, (IBodyMotionSource?)null);
                    _cameraRemoteStar = null;
                    Vec2D local = LockBody().PositionAtTime(evalTime, World.BodyMotion);
                    _panOffset = _panOffset.Add(remoteBody - local);
                    _lockAnchorWorld = local;
                }
                // The system record is refreshed even while a remote star keeps the camera. This
                // way a later system change is measured from the current system.
                _lockSystem = current;
                _lockSystemRootWorld = root;
                return;
            }
            // Crossing while locked onto a vessel keeps the vessel lock; any other lock is
            // rebased onto the new system's Sun.
            if (_lockSystem != null && _lockSystem.Id != current.Id && LockVessel() == null)
            {
                // The offset is converted between the two systems' light-year positions, taking
                // the anchor's offset from the old system root into account.
                _panOffset = MapCameraLockRules.RebaseStellarOffset(
                    _panOffset, _lockAnchorWorld - _lockSystemRootWorld,
                    _lockSystem.PositionLightYears, current.PositionLightYears);
                _lockVesselId = null;
                _lockBodyId = World.SolarSystem.Sun.Id;
                _lockAnchorWorld = root;
            }
            _lockSystem = current;
            _lockSystemRootWorld = root;
        }

        /// <summary>
        /// Hands the camera lock up a level while the view is too wide for it, then down to the
        /// child body, vessel or Lagrange point nearest the view centre that fits the view. The
        /// view itself stays where it is through every change.
        /// </summary>
        private void UpdateCameraLock()
        {
            if (World?.ActiveVessel == null) return;
            RebaseCameraSystem(World.EvalTime);
            Vector2 size = _host.GetViewportRect().Size;
            // This is the half-span of the view's short side in metres, not a per-pixel scale. For
            // example, an 800 px short side at 2000 m/px gives 400 × 2000 = 800,000 m.
            double metresPerPixel = _metresPerPixel * Math.Min(size.X, size.Y) * 0.5;
            // The remote camera is released once the view spans more than three times the remote
            // star's sphere-of-influence radius.
            if (_cameraRemoteStar != null &&
                metresPerPixel > StellarSoiBoundary.RadiusMetres(_cameraRemoteStar) * 3.0)
            {
                ReleaseRemoteCamera();
            }
            double evalTime = CameraLockTime;

            // The world point at the view centre: every lock change below re-expresses the pan
            // against the new anchor, so the view stays put.
            PreciseVec2 composed = _panOffset.Add(LockAnchorWorld(evalTime));
            Vec2D composedValue = composed.Value;

            // Release every lock the view has grown too wide for.
            while (true)
            {
                if (_lockVesselId != null)
                {
                    GarleZa.Core.Sim.Vessel lockedVessel = LockVessel();
                    // A missing vessel ends the climb, since LockAnchorWorld has already released
                    // it.
                    if (lockedVessel == null ||
                        metresPerPixel <= MapCameraLockRules.VesselCaptureRadiusMetres(lockedVessel.PrimaryBody) * 3.0)
                        break;
                    _lockVesselId = null;
                }
                else if (_lockLagrange is LagrangeTarget lockedPoint)
                {
                    if (metresPerPixel <= LagrangeLockCaptureRadius(lockedPoint) * 3.0) break;
                    _lockLagrange = null;
                }
                else
                {
                    CelestialBody lockedBody = LockBody();
                    // A root body always keeps the lock, so this loop stops at the top of the
                    // hierarchy.
                    if (lockedBody.Parent == null ||
                        metresPerPixel <= MapCameraLockRules.CaptureRadiusMetres(lockedBody) * 3.0)
                        break;
                    _lockBodyId = lockedBody.Parent.Id;
                }
                _panOffset = composed.Add(-LockAnchorWorld(evalTime));
            }

            // Descend onto the best candidate nearest the view centre until a vessel holds the
            // lock or nothing closer fits the view.
            while (_lockVesselId == null)
            {
                CelestialBody parent = LockBody();
                CelestialBody best = null;
                GarleZa.Core.Sim.Vessel bestVessel = null;
                // A starting score of 1 means a candidate wins only if the view centre lies inside
                // its capture radius. A body 4e6 m off-centre with a 1e7 m radius scores 0.4.
                double bestScore = 1;
                IReadOnlyList<CelestialBody> bodies = CameraLockSystem.Bodies;
                for (int i = 0; i < bodies.Count; i++)
                {
                    CelestialBody child = bodies[i];
                    if (!ReferenceEquals(child.Parent, parent) || !IsBodyShown(child)) continue;
                    double captureRadius = MapCameraLockRules.CaptureRadiusMetres(child);
                    // A child is only a candidate once the view is narrow enough for its capture
                    // radius.
                    if (metresPerPixel > captureRadius * LockInViewHalves) continue;

                    Vec2D offset = child.PositionAtTime(evalTime, CameraLockMotion) - composedValue;
                    double score = offset.Length / captureRadius;
                    if (score >= bestScore) continue;

                    bestScore = score;
                    best = child;
                }

                // Vessels orbiting the locked body, or one of its ancestors, compete with the
                // child bodies; only navigable targets count.
                IReadOnlyList<GarleZa.Core.Sim.Vessel> otherVessels = CameraLockVessels;
                Vec2D? parentPosition = null;
                for (int i = 0; i < otherVessels.Count; i++)
                {
                    GarleZa.Core.Sim.Vessel candidate = otherVessels[i];
                    CelestialBody body = candidate.PrimaryBody;
                    bool directChild = ReferenceEquals(body, parent);
                    if (!directChild && !IsAncestorOf(body, parent)) continue;

                    double captureRadius = MapCameraLockRules.VesselCaptureRadiusMetres(body);
                    if (metresPerPixel > captureRadius * LockInViewHalves) continue;
                    // Vessels that are not navigable targets never take the lock.
                    if (!VesselKindPolicy.IsNavigableTarget(candidate)) continue;

                    Vec2D position = body.PositionAtTime(evalTime, CameraLockMotion) + CameraLockVesselPosition(candidate);
                    if (!directChild)
                    {
                        // A vessel around an ancestor only counts once it is well clear of the
                        // locked body.
                        parentPosition ??= parent.PositionAtTime(evalTime, CameraLockMotion);
                        // Distance is measured from the locked body's surface and must exceed the
                        // half-view span. Vessels close to the locked body are left to it.
                        if ((position - parentPosition.Value).Length - parent.Radius <=
                            metresPerPixel * LockInViewHalves) continue;
                    }
                    Vec2D offset = position - composedValue;
                    double score = offset.Length / captureRadius;
                    if (score >= bestScore) continue;

                    bestScore = score;
                    bestVessel = candidate;
                    // A closer vessel replaces any body picked so far, so at most one of best and
                    // bestVessel is set.
                    best = null;
                }

                // Priority is vessel, then child body, then a Lagrange point. A vessel lock ends
                // the loop. A body lock moves one level down the finite body tree, so the loop
                // always terminates.
                if (bestVessel != null) _lockVesselId = bestVessel.Id;
                else if (best != null) _lockBodyId = best.Id;
                else if (_lockLagrange == null && PickLagrangeLock(parent, composedValue, metresPerPixel,
                    evalTime) is LagrangeTarget point)
                {
                    _lockLagrange = point;
                }
                else break;

                _panOffset = composed.Add(-LockAnchorWorld(evalTime));
            }
        }

        private static bool IsAncestorOf(CelestialBody ancestor, CelestialBody body)
        {
            // The walk starts at the parent, so a body is never its own ancestor.
            for (CelestialBody? p = body.Parent; p != null; p = p.Parent)
                if (ReferenceEquals(p, ancestor)) return true;
            return false;
        }

        // ---------------------------------------------------------------- pan / zoom

        private void PanByScreenDelta(Vector2 dx)
        {
            CancelFindCraftGlide();
            // A pan cancels any wheel zoom still in progress.
            _wheelZoom.Reset();
            MapViewCamera camera = CurrentCamera();
            PreciseVec2 before = camera.PreciseFocus;
            camera.PanByScreenDelta(ToVec(dx));
            // Only the focus change is added, at full precision, so the lock anchor is unaffected.
            _panOffset = _panOffset.Add(camera.PreciseFocus.Minus(before));
            RequestRedraw();
        }

        private void MarkMousePanMoved(Vector2 position)
        {
            // Movement of up to 3 px still counts as a click rather than a pan.
            if (position.DistanceTo(_panStartMouse) > 3f) _panMoved = true;
        }

        /// <summary>
        /// Whether the galaxy-scale zoom range is available: the flight session's interstellar
        /// navigation flag, or the world's interstellar policy without a session.
        /// </summary>
        private bool GalaxyShown =>
            World != null && (FlightSession?.InterstellarNavigationAvailable ??
                InterstellarPolicy.Allows(World));

        /// <summary>
        /// <paramref name="baseMetresPerPixel"/> lets a gesture that zooms several times in one pass
        /// (one batch of touch events) apply relative to the value at the pass's start rather than
        /// the partially-applied value, which otherwise slips each application's clamp and lands
        /// noticeably short.
        /// </summary>
        private void ZoomAt(Vector2 screenPos, double factor, double? baseMetresPerPixel = null)
        {
            CancelFindCraftGlide();
            bool galaxyShown = GalaxyShown;
            // When zooming out at galactic scale, the pivot may snap to a hit nucleus's screen
            // point.
            if (factor < 1 && galaxyShown) screenPos = CaptureGalacticZoomAnchor(screenPos);

            // Zooming out over a body hands the camera lock to that body.
            CelestialBody? hit = factor < 1 ? HitTestBody(screenPos)?.Body : null;
            MapViewCamera camera = CurrentCamera();
            PreciseVec2 before = camera.PreciseFocus;
            // This must follow CurrentCamera above, which sets _cameraPrecisionMagnitude for this
            // frame. The minimum metres per pixel is derived from that magnitude, with 1e-9 passed
            // as the lower bound.
            double basePrecisionMetresPerPixel = MapPrecisionZoom.MinimumMetresPerPixel(
                _cameraPrecisionMagnitude, 1e-9);
            camera.ZoomAt(ToVec(screenPos), ToVec(_host.GetViewportRect().Size), factor,
                baseMetresPerPixel, basePrecisionMetresPerPixel,
                galaxyShown ? GalacticMaximumMetresPerPixel : SystemMaximumMetresPerPixel);
            _metresPerPixel = camera.MetresPerPixel;
            _panOffset = _panOffset.Add(camera.PreciseFocus.Minus(before));
            // The body lock is taken after the pan has been updated, so the captured view includes
            // this zoom.
            if (hit != null) CaptureBodyZoomAnchor(hit);
            // Zooming in while still at galactic scale drops a star anchor that is not the
            // current stellar target.
            if (factor > 1 && GalacticMapScale.LightYearsPerPixel(_metresPerPixel) >
                0.75 && _starZoomAnchor?.Id != World?.StellarTarget?.StarSystemId)
                _starZoomAnchor = null;
        }

        /// <summary>
        /// Locks the camera onto a body the pointer was over while zooming, keeping the view
        /// where it is, unless the view is already too wide for that body to hold a lock. A root
        /// body always takes the lock.
        /// </summary>
        private void CaptureBodyZoomAnchor(CelestialBody body)
        {
            // Only bodies of the lock system, matched by identity, that are not already locked can
            // take the lock.
            if (CameraLockSystem.TryById(body.Id) != body || LockBody() == body) return;
            Vector2 size = _host.GetViewportRect().Size;
            double metresPerPixel = _metresPerPixel * Math.Min(size.X, size.Y) * 0.5;
            if (body.Parent != null &&
                metresPerPixel > MapCameraLockRules.CaptureRadiusMetres(body) * LockInViewHalves) return;

            // The composed view point is held fixed while the lock switches to the body.
            PreciseVec2 anchor = _panOffset.Add(LockAnchorWorld(CameraLockTime));
            _lockVesselId = null;
            _lockBodyId = body.Id;
            _panOffset = anchor.Add(-LockAnchorWorld(CameraLockTime));
        }

        private Vector2 CaptureGalacticZoomAnchor(Vector2 screenPos)
        {
            PointHitRegion<StarSystemDef>? nucleusHit = null;
            var bestNucleusDistance = double.PositiveInfinity;
            // Among overlapping hits, the nearest by squared screen distance wins. Nuclei take
            // precedence over galaxies, and galaxies over stars.
            foreach (PointHitRegion<StarSystemDef> region in _nucleusHitRegions)
            {
                if (!region.HitTest(screenPos)) continue;
                double distance = region.DistanceSquared(screenPos);
                if (distance >= bestNucleusDistance) continue;
                bestNucleusDistance = distance;
                nucleusHit = region;
            }
            if (nucleusHit != null)
            {
                PointHitRegion<StarSystemDef> hit = nucleusHit.Value;
                if (_remotePreviewStar != null && hit.Target.Id != _remotePreviewStar.Id)
                    ReleaseRemoteSystemPreview();
                _starZoomAnchor = hit.Target;
                _galaxyZoomAnchor = null;
                // The zoom pivots on the nucleus itself, not the cursor.
                return hit.Screen;
            }

            PointHitRegion<GalaxyDef>? hitGalaxy = null;
            var bestGalaxyDistance = double.PositiveInfinity;
            foreach (PointHitRegion<GalaxyDef> region in _galaxyHitRegions)
            {
                if (!region.HitTest(screenPos)) continue;
                double distance = region.DistanceSquared(screenPos);
                if (distance >= bestGalaxyDistance) continue;
                bestGalaxyDistance = distance;
                hitGalaxy = region;
            }
            if (hitGalaxy != null)
            {
                PointHitRegion<GalaxyDef> hit = hitGalaxy.Value;
                // The home galaxy is the map's own frame and needs no anchor.
                _galaxyZoomAnchor = hit.Target.Id == "milky-way" ? null : hit.Target;
                _starZoomAnchor = null;
                return screenPos;
            }

            _galaxyZoomAnchor = null;
            PointHitRegion<StarHitTarget>? hitStar = null;
            var bestDistance = double.PositiveInfinity;
            // Field and cluster star regions must be built before the star hit list is scanned.
            MaterializeGalaxyFieldHits();
            MaterializeClusterMemberHits();
            foreach (PointHitRegion<StarHitTarget> region in _starHitRegions)
            {
                if (!region.HitTest(screenPos)) continue;
                double distance = region.DistanceSquared(screenPos);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                hitStar = region;
            }

            if (hitStar != null)
            {
                PointHitRegion<StarHitTarget> region = hitStar.Value;
                StarSystemDef? resolved = region.Target.Resolve();
                double lightYearsPerPixel = GalacticMapScale.LightYearsPerPixel(_metresPerPixel);
                // Pulling back onto another star closes the remote preview, unless the preview
                // is still shown close up.
                if (resolved != null && _remotePreviewStar != null && resolved.Id != _remotePreviewStar.Id &&
                    !NucleusCloseUp(_remotePreviewStar, lightYearsPerPixel,
                        CaptureLightYears(lightYearsPerPixel, _host.GetViewportRect().Size)))
                {
                    ReleaseRemoteSystemPreview();
                }

                _starZoomAnchor = resolved;
            }
            return screenPos;
        }

        /// <summary>
        /// The gesture's position when it lies within the viewport, otherwise the viewport
        /// centre.
        /// </summary>
        private Vector2 GesturePosition(InputEventGesture gesture)
        {
            Vector2 position = gesture.Position;
            Vector2 size = _host.GetViewportRect().Size;
            return position.X >= 0 && position.Y >= 0 && position.X <= size.X && position.Y <= size.Y
                ? position : size * 0.5f;
        }

        /// <summary>
        /// Frames the active vessel's orbit, locked onto its primary body. Without an active
        /// vessel the home planet (or the first body) is framed; in interstellar space the view
        /// centres on the vessel at a fixed galactic scale.
        /// </summary>
        public void FitToActiveOrbit()
        {
            CancelFindCraftGlide();
            ReleaseRemoteCamera();
            // Re-anchor to the current system first, so a fit issued right after a star return
            // lands on the new system rather than converting an old-frame anchor.
            if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
            GarleZa.Core.Sim.Vessel vessel = World?.ActiveVessel;
            Vector2 size = _host.GetViewportRect().Size;
            // Margin is reserved for star labels, with a floor of 200 px on small viewports.
            float shortSide = Math.Max(
                Math.Min(size.X, size.Y) - NebulaNamedStarMinimumRadiusPx, 200f);
            if (vessel == null)
            {
                // This default radius is used when there is no system or it has no bodies.
                double radius = 6.371e6;
                SolarSystem system = World?.SolarSystem;
                if (system != null)
                {
                    CelestialBody earth = system.TryById("earth") ??
                        (system.Bodies.Count > 0 ? system.Bodies[0] : null);
                    if (earth != null) radius = earth.Radius;
                }
                // The body's radius fills half the usable short side. With 600 px, 6.371e6 / 300 ≈
                // 21,237 m/px.
                _metresPerPixel = radius / (shortSide * 0.5);
                _panOffset = PreciseVec2.Zero;
                _cameraAngle = 0;
                _rotationEngaged = false;
                _lockBodyId = null;
                _lockVesselId = null;
            }
            else if (World.Galaxy.IsInterstellar(vessel.Id))
            {
                // The interstellar fit uses a fixed galactic scale, independent of orbit size.
                _metresPerPixel = AstronomicalUnits.LightYearsToMetres(InterstellarFindLightYearsPerPixel);
                _panOffset = ActivePositionPrecise(vessel);
                _cameraAngle = 0;
                _rotationEngaged = false;
                // The lock stays on the vessel's primary body; the pan offset carries the vessel.
                _lockBodyId = vessel.PrimaryBody.Id;
                _lockVesselId = null;
            }
            else
            {
                CelestialBody parent = vessel.PrimaryBody;
                _metresPerPixel = ActiveOrbitFitMetresPerPixel();
                _panOffset = PreciseVec2.Zero;
                _cameraAngle = 0;
                _rotationEngaged = false;
                _lockBodyId = parent.Id;
                _lockVesselId = null;
            }
        }

        /// <summary>
        /// Recentres the camera on the active vessel at the zoom it already has, instead of the
        /// orbit fit zoom <see cref="FitToActiveOrbit"/> re-derives, and ends any pan or pinch in
        /// progress.
        /// </summary>
        public void CenterOnActiveVesselPreserveZoom()
        {
            CancelFindCraftGlide();
            ReleaseRemoteCamera();
            _wheelZoom.Reset();
            if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
            GarleZa.Core.Sim.Vessel vessel = World?.ActiveVessel;
            _lockBodyId = vessel?.PrimaryBody.Id;
            _lockVesselId = null;
            _panOffset = vessel == null ? PreciseVec2.Zero : ActivePositionPrecise(vessel);
            _panning = false;
            _touchPanning = false;
            _touchPinching = false;
            _touchPoints.Clear();
            RequestRedraw();
        }

        private MapViewCamera CurrentCamera()
        {
            if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
            PreciseVec2 focus = _panOffset;
            GarleZa.Core.Sim.Vessel activeVessel = World?.ActiveVessel;
            // The magnitude stays infinite unless an active-vessel branch below sets it.
            _cameraPrecisionMagnitude = double.PositiveInfinity;
            if (activeVessel != null)
            {
                // Evaluate the lock anchor and the primary body at the same moment.
                double evalTime = World.EvalTime;
                Vec2D lockAnchor = LockAnchorWorld(evalTime);
                // Re-read the pan offset after LockAnchorWorld. Releasing a vanished vessel or
                // Lagrange lock there shifts _panOffset, and the earlier copy would be stale.
                focus = _panOffset;
                StarSystemDef? remote = _cameraRemoteStar;
                if (remote != null)
                {
                    // Remote focus = remote star's galactic position in the active frame + lock
                    // anchor + pan.
                    focus = GalacticPositionInActiveFrame(remote.PositionLightYears).Add(lockAnchor).Add(focus);
                }
                else
                {
                    Vec2D? vesselLocal = LockAnchorInActivePrimaryFrame(activeVessel);
                    if (vesselLocal.HasValue)
                    {
                        focus = focus.Add(vesselLocal.Value);
                        _cameraPrecisionMagnitude = MapPrecisionZoom.Magnitude(focus.Value);
                    }
                    else
                    {
                        Vec2D body = activeVessel.PrimaryBody.PositionAtTime(evalTime, World.BodyMotion);
                        focus = focus.Add(lockAnchor - body);
                        _cameraPrecisionMagnitude = Math.Max(MapPrecisionZoom.Magnitude(lockAnchor),
                            MapPrecisionZoom.Magnitude(body));
                    }
                }
            }
            return new MapViewCamera(focus, _metresPerPixel, _cameraAngle);
        }
    }
}
