using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>The sole unified workspace: an embedded builder uses the actual world as its grid
/// and owns the screen band beneath the bar and pod panel.</summary>
internal sealed partial class FlightSceneController
{
    public string DevEvaWorkspacePartId(string targetId, string partId)
        => _evaWorldWorkspace.WorkspacePartId(targetId, partId);

    public string DevEvaCraftFrame(string targetId) => _evaWorldWorkspace.RootFrameId(targetId);

    public string? DevEvaActiveGrid => _evaWorkspace?.Controller.ActiveFrameId;

    public IReadOnlyList<InventoryItem> DevEvaDraftBag => EvaWorkspaceBag(false);

    public void DevReturnToEvaWorldGrid() => ReturnToEvaWorldGrid();

    public void DevCancelEvaDraft() => CancelEvaUnifiedDraft();

    public bool DevEvaLiveCraftVisible(string id)
        => _railsSprites.TryGetValue(id, out var sprite) && sprite.Visible;

    /// <summary>Turns a fixed draft frame to the camera rotation, but only while every part of the
    /// draft sits on a frame the workspace holds locally.</summary>
    private void AlignEvaWorldGridToScreen()
    {
        // && binds tighter than ||, so this returns when there is no workspace or when the anchor
        // turns with a named vessel.
        if (_evaWorkspace == null
            || _evaDraftAnchor.TurnsWithVessel && !string.IsNullOrEmpty(_evaDraftAnchor.VesselId)) return;
        double rotation = _camera.Rotation;
        // WrapPi makes angles a full turn apart compare equal, and changes under 1e-5 rad are
        // ignored.
        if (Math.Abs(Angles.WrapPi(rotation - _evaDraftAnchorAngle)) < 1e-5) return;
        // A single part without a frame, or not held locally, cancels the turn, so no part held
        // elsewhere is rotated out from under its pose.
        foreach (GridPart part in _evaWorkspace.Controller.Blueprint.Parts)
            if (part.FrameId == null
                || !_evaWorldWorkspace.TryLocalPart(part.InstanceId, out _, out _))
                return;
        _evaDraftAnchorAngle = rotation;
        _evaDraftRefreshAt = 0.0;
    }

    /// <summary>Moves each included craft in the draft to its live pose once it has moved past the
    /// follow tolerance, and hands the changed draft to the embedded builder.</summary>
    private void FollowEvaIncludedCraft()
    {
        if (_evaWorkspace == null || _evaDraftWaiting || _evaIncludedTargets.Count == 0) return;
        var before = _evaWorkspace.Controller.Blueprint;
        var after = before;
        foreach (string targetId in _evaIncludedTargets)
            if (_world.ById(targetId) is { } vessel)
                after = _evaWorldWorkspace.UpdateTargetPose(after, targetId,
                    EvaCraftWorkspacePose(vessel), EvaFollowToleranceMetres);
        // This relies on UpdateTargetPose handing back the same instance when no craft moved past
        // the tolerance, so an unchanged draft is never pushed to the builder.
        if (!ReferenceEquals(after, before))
            _evaWorkspace.UpdateEmbeddedPose(after);
    }

    /// <summary>The draft is stale on another body, when its craft anchor no longer resolves, or
    /// when the suit is more than 120 m from the draft origin.</summary>
    private bool EvaDraftAnchorStale(Vessel suit)
    {
        // && binds tighter than ||, so only a craft anchor without a drift frame can go stale by
        // failing to resolve.
        if (_evaDraftBodyId != suit.PrimaryBody.Id
            || _evaDraftDrift == null && !string.IsNullOrEmpty(_evaDraftAnchor.VesselId)
                && !_evaDraftAnchor.Resolve(_world).HasValue)
            return true;
        // For example, a suit 121 m from the origin makes the draft stale, and one 119 m away
        // keeps it.
        return (suit.State.Position - DraftWorldOrigin).Length > 120.0;
    }

    private async void OpenEvaWorkspace()
    {
        if (_evaWorkspace != null || _evaWorkspaceOpening || _evaDraftWaiting
            || _world.ActiveVessel is not { Kind: VesselKind.Astronaut, State.Astronaut: { IsDead: false } })
            return;
        if (!WorldEditPolicy.AllowsPermanentEdits(_world))
        {
            OpenEvaWorkspace​Now();
            return;
        }
        string suitId = _world.ActiveVessel.Id;
        _evaWorkspaceOpening = true;
        OnEvaBuildOpenChanged(true);
        // Let the opening state draw once, then build the workspace on the next process frame.
        await _host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // This method is async void and the host can be freed or leave the tree during either
        // wait, so validity is checked again after each await.
        if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()) return;
        await _host.ToSignal(_host.GetTree(), SceneTree.SignalName.ProcessFrame);
        if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()) return;
        // The flag is cleared before building so it never stays set, whatever the outcome.
        _evaWorkspaceOpening = false;
        try
        {
            // The map may have opened or the active vessel may have changed during the wait; in
            // either case the workspace is not built.
            if (!_mapView.Visible && _world.ActiveVesselId == suitId) OpenEvaWorkspaceNow();
        }
        finally
        {
            // If nothing opened, whether by refusal, a changed state or an exception, this undoes
            // the open state announced before the wait.
            if (_evaWorkspace == null) OnEvaBuildOpenChanged(false);
        }
    }

    /// <summary>Opens the EVA grid as a builder workspace embedded inside flight: snaps the camera
    /// to the suit, seats a live embedded builder over the world with the app bar and free-camera
    /// return tab moved above it, and frames the workspace.</summary>
    private void OpenEvaWorkspaceNow()
    {
        if (_evaWorkspace != null || _evaDraftWaiting
            || _world.ActiveVessel is not { Kind: VesselKind.Astronaut, State.Astronaut: { IsDead: false } } suit)
            return;
        // Only worlds that allow permanent edits have an EVA editor; elsewhere refuse with the reason.
        if (!WorldEditPolicy.AllowsPermanentEdits(_world))
        {
            _session.Notify(EvaBuildRefusals.Text(EvaBuildRefusal.PrivateTimeline));
            return;
        }

        SnapCameraToEvaSuit();
        // Reopening for the same suit with a live anchor keeps the previous draft and its included
        // craft.
        if (_evaDraftSuit != suit.Id || EvaDraftAnchorStale(suit))
        {
            _evaDraftBodyId = suit.PrimaryBody.Id;
            _evaDraft = null; // fresh grid at THIS spot
            _evaWorldWorkspace = new EvaWorldWorkspace();
            _evaIncludedTargets.Clear();
            _evaImportNames.Clear();
            _evaBagDraftSource = null;
            _evaDraftSuit = suit.Id;
            double draftRotation = GroundFrameAngle(suit);
            // The origin is 4 m along the frame and half the suit height less 0.08 m up. A 1.8 m
            // suit gives the frame offset (4, 0.82), which is then rotated to the frame angle.
            SetEvaDraftAnchor(suit, suit.State.Position + new Vec2D(4.0, suit.Height * 0.5 - 0.08)
                .Rotated(draftRotation));
        }
        // The unclip flag records that this open did the clipping, so the suit can be unclipped
        // later.
        if (!suit.State.Astronaut.Clipped)
        {
            _sim.Input.ToggleClipRequested = true;
            _evaUnclipWhenClear = true;
        }

        var builder = GD.Load<PackedScene>("res://scenes/builder.tscn").Instantiate<BuilderScene>();
        builder.Name = "EvaWorldBuilder";
        builder.EmbeddedContext = new BuilderEmbeddedContext
        {
            InitialBlueprint = _evaDraft ?? new GridBlueprint
            {
                Name = "EVA construction", Parts = Array.Empty<GridPart>()
            },
            Progression = ProgressionSnapshot.FromWorld(_world, _saveName),
            BodyId = suit.PrimaryBody.Id,
            BagItems = () => EvaWorkspaceBag(false),
            PendingBagItems = () => EvaWorkspaceBag(true),
            BuiltPartIds = () => _evaWorldWorkspace.BuiltPartIds,
            ImportGroups = _evaWorldWorkspace.ImportGroups,
            NewDraft = StartNewEvaWorldDraft,
            ReturnToWorldGrid = ReturnToEvaWorldGrid,
            IsRocketGridActive = () => _evaWorkspace?.Controller.ActiveFrameId != null,
            IsPartAllowed = def => def.Id != "astronaut" && !CrewSpecies.IsSpecies(def.Id),
            PreciseExternalView = DraftView,
            DraftImported = SeatImportedEvaDraft,
            MergeImportedDraft = MergeEvaWorldImport,
            DescribeMaterials = DraftMaterials,
            // The suit's weld budget plus the weld supply available to it.
            MaterialsAtHand = EvaMaterialsAtHand,
            ValidateDraft = draft =>
            {
                EvaDraftConstruction.DraftQuote quote = EvaWorkspaceQuote(draft, suit);
                return quote.Refusal != EvaBuildRefusal.None ? EvaRefusalText(quote) : null;
            },
            PositionDraft = draft =>
            {
                ConfirmEvaUnifiedDraft(draft, false);
            },
            CancelDraft = RequestCancelEvaWorkspace,
            PartActions = EvaPartActions,
            IncludeCraftAt = (sceneAt, angle) => IncludeEvaCraftAt(sceneAt, angle),
            IncludeCraftInRect = IncludeEvaCraftInRect,
            ErrorPartIds = EvaErrorPartIds,
            RemovalRefusal = EvaRemovalRefusal,
            ReachCircle = EvaReachCircle,
            FarEdits = EvaFarEdits,
            // Each EVA undo step also carries the frozen coordinates of retained
            // external rigids. Restoring the draft without them would put parts back at
            // poses computed for a later edit.
            CaptureHistoryPose = () => _evaWorldWorkspace.PoseSnapshot(),
            RealignHistory = (snapshot, poses) =>
                _evaWorldWorkspace.Realign(snapshot, poses as IReadOnlyDictionary<string, FramePose>)
        };
        // This must be set before MoveEvaGridIntoWorld, because SyncEvaGridLayer frees the grid
        // layer when no open or closing workspace exists.
        _evaWorkspace = builder;
        RememberEvaSuitMotion(suit);
        // The builder's grid material is drawn by a layer in the world root, with the grid's
        // transform.
        MoveEvaGridIntoWorld(builder);
        _evaBuiltOutlines = new EvaBuiltOutlines
        {
            Paint = DrawEvaBuiltOutlines,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // The outlines are added first so the builder, added after, draws above them.
        _hudLayer.AddChild(_evaBuiltOutlines);
        _hudLayer.AddChild(builder);
        RefreshGameUiVisibility();

        // One app bar and pod panel stream continuously across the swap. Transplant the
        // existing plates rather than rebuilding or artificially holding controls invisible.
        if (_controls != null)
        {
            // Parent and index are kept so the plates can be put back in their original slot on
            // close.
            _evaControlsParent = _controls.GetParent();
            _evaControlsIndex = _controls.GetIndex();
            _controls.Reparent(_hudLayer);
        }
        // The free-camera return tab moves above the workspace with its action.
        if (_freeCamReturnHud != null)
        {
            _evaCameraReturnParent = _freeCamReturnHud.GetParent();
            _evaCameraReturnIndex = _freeCamReturnHud.GetIndex();
            _freeCamReturnHud.HintAction = "free_camera";
            _freeCamReturnHud.Reparent(_hudLayer);
        }
        FrameEvaWorkspace();
        // At zooms that orient the camera, keep the planet's radial up.
        if (ShouldOrientCameraAtZoom(_effectiveZoom))
            _camera.Rotation = ActiveRadialCameraAngle();
        // This is announced again now that the workspace exists; the earlier announcement covered
        // only the opening state.
        OnEvaBuildOpenChanged(true);
        SyncEvaWorldControls();
    }

    /// <summary>While a draft of the active suit is open, the free camera rides the draft origin;
    /// otherwise it rides the active vessel.</summary>
    private PreciseVec2 FreeCameraRiderScene()
    {
        // The draft origin is ridden only when the draft belongs to the vessel currently active.
        if (_evaWorkspace != null && _evaDraftSuit == _activeVessel.Id
            && _world.ById(_evaDraftSuit) is { } draftSuit)
            return ReferenceFrame.PrecisePosition(PreciseVec2.From(DraftWorldOrigin),
                draftSuit.PrimaryBody, _sceneFrameBody, _world.EvalTime, _world.BodyMotion);
        return VesselScenePositionP(_activeVessel) + FloatingRestHeaveD(_activeVessel);
    }

    /// <summary>Frame snap is discontinuous but startup-only; it is still a view pose write.</summary>
    private void SnapCameraToEvaSuit()
    {
        CancelCameraTransition(false);
        EndCameraGestures();
        _camera.Position = Vector2.Zero;
        if (ShouldOrientCameraAtZoom(_effectiveZoom))
            _camera.Rotation = ActiveRadialCameraAngle();
        UpdateWorldOrigin();
    }

    private void FrameEvaWorkspace()
    {
        Vector2 size = AppTheme.ViewportSize;
        // For example, a 1920×1080 viewport with a 40 m edit view gives 1080 / 40 = 27 px per
        // metre.
        double fit = Math.Min(size.X, size.Y) / EvaEditViewMetres;
        // Written as !(a < b) so a NaN zoom also returns, and the view only ever zooms in to fit,
        // never out.
        if (!(_effectiveZoom < fit)) return;
        SetPilotCameraZoom(fit, _host.GetViewportRect().Size * 0.5f);
    }

    /// <summary>Anchors the draft at a fixed origin. Away from the ground it rides a nearby craft,
    /// or else drifts with the suit.</summary>
    private void SetEvaDraftAnchor(Vessel suit, Vec2D origin)
    {
        _evaDraftAnchorAngle = GroundFrameAngle(suit);
        _evaDraftDrift = null;
        // NaN marks that no rider sample has been taken yet for this anchor.
        _evaRiderLastTime = double.NaN;
        _evaDraftAnchor = EvaAimAnchor.Fixed(origin);
        double localRadius = suit.PrimaryBody.ContactRadiusAt(Math.Atan2(suit.State.Position.Y,
            suit.State.Position.X));
        // Within 80 m of the local surface the anchor stays fixed, using the same threshold as
        // GroundFrameAngle.
        if (suit.State.Position.Length - localRadius < 80.0) return;
        // The first matching rocket in world order wins; it must share the suit's body and lie
        // within its bounding radius plus the marker margin.
        foreach (Vessel craft in _world.Vessels)
            if (craft.Kind == VesselKind.Player && ReferenceEquals(craft.PrimaryBody, suit.PrimaryBody)
                && (craft.State.Position - suit.State.Position).Length
                < VesselCollisionGeometry.BoundingRadius(craft) + GuidanceMarkerMinVesselApparentPx)
            {
                _evaDraftAnchor = new EvaAimAnchor(craft.Id, origin - craft.State.Position, false);
                _evaDraftRiderAngle = craft.State.Angle;
                return;
            }
        // With no craft near, the draft drifts on a frame through the origin at the current sim
        // time.
        _evaDraftDrift = EvaDriftFrame.Through(suit, origin, _world.SimTime);
    }

    /// <summary>Near the ground the draft frame stands upright along the local radial; farther out
    /// it follows the camera's rotation.</summary>
    private double GroundFrameAngle(Vessel suit)
    {
        Vec2D toSuit = suit.State.Position;
        double contact = suit.PrimaryBody.ContactRadiusAt(Math.Atan2(toSuit.Y, toSuit.X));
        if (toSuit.Length - contact >= 80.0) return _camera.Rotation;
        return EvaResolver.AngleWithNoseAlong(toSuit / toSuit.Length);
    }

    /// <summary>Seats an imported draft beside the suit, resting on the ground frame, and lifts it
    /// in small steps along the frame's up while it still overlaps the body.</summary>
    private void SeatImportedEvaDraft(GridBlueprint blueprint)
    {
        Vessel? suit = _world.ById(_evaDraftSuit ?? "");
        if (suit == null || blueprint.Parts.Count == 0) return;
        var renderable = RopePairResolver.WithoutRopeParts(blueprint);
        FramePose pose = PartFrames.BodyGrid(renderable);
        (double centreX, double centreY) = GridBlueprintPhysics.Of(renderable, null, null, null).BboxCentre;
        Vec2D localCentre = pose.Apply(new Vec2D(centreX, centreY));
        double bottom = EvaDraftConstruction.PlacementBottom(_world, suit, blueprint);
        double frameRotation = GroundFrameAngle(suit);
        // The imported bounding-box centre is placed 4 m out, with its bottom brought level just
        // under the suit's feet.
        Vec2D proposed = suit.State.Position + new Vec2D(4.0 - localCentre.X,
            suit.Height * 0.5 - bottom - 0.08).Rotated(frameRotation);
        SetEvaDraftAnchor(suit, proposed);
        Vec2D normal = new Vec2D(0, -1).Rotated(frameRotation);
        // The draft is lifted at most 32 × 0.2 m = 6.4 m. Any result other than body overlap,
        // including other refusals, stops the lift.
        for (int step = 0; step < 32; step++)
        {
            (Vec2D offset, double angle) = DraftPose(suit, blueprint);
            if (EvaDraftConstruction.CheckPlacement(_world, suit, blueprint, offset, angle)
                != EvaBuildRefusal.InTheGround) break;
            proposed += normal * 0.2;
            // Re-anchoring at every step means each lifted origin may ride a craft or drift anew.
            SetEvaDraftAnchor(suit, proposed);
        }
    }

    /// <summary>The embedded grid's material is drawn by a layer in the world root, kept behind the
    /// first rocket sprite and placed each frame by SyncEvaGridLayer; the builder's own grid rect is
    /// hidden, not destroyed.</summary>
    private void MoveEvaGridIntoWorld(BuilderScene builder)
    {
        ColorRect src = builder.EmbeddedGridRect;
        if (_evaGridLayer == null || !GodotObject.IsInstanceValid(_evaGridLayer))
        {
            _evaGridLayer = new Node2D { Name = "EvaGrid" };
            _evaGridRect = new ColorRect { Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore };
            _evaGridLayer.AddChild(_evaGridRect);
            _worldRoot.AddChild(_evaGridLayer);
        }
        // Keep the grid layer behind the first rocket sprite.
        int firstPlate = -1;
        foreach (Node child in _worldRoot.GetChildren())
            if (child is RocketSprite) { firstPlate = child.GetIndex(); break; }
        // The layer only ever moves back behind the first rocket sprite, never forward.
        if (firstPlate >= 0 && _evaGridLayer.GetIndex() > firstPlate)
            _worldRoot.MoveChild(_evaGridLayer, firstPlate);
        _evaGridRect.Material = src.Material; // the builder's own material
        // The rect is hidden rather than freed because SyncEvaGridLayer still reads its transform,
        // size and material every frame.
        src.Visible = false;
        SyncEvaGridLayer();
    }

    /// <summary>Follows the open (or closing) builder's grid rect; frees the layer once no valid
    /// builder remains.</summary>
    private void SyncEvaGridLayer()
    {
        if (_evaGridLayer == null) return;
        var active = _evaWorkspace ?? _evaClosingWorkspace;
        // A closing workspace is still followed, so the grid stays placed until the close
        // finishes.
        if (active == null || !GodotObject.IsInstanceValid(active)
            || !GodotObject.IsInstanceValid(_evaGridLayer))
        {
            if (GodotObject.IsInstanceValid(_evaGridLayer)) _evaGridLayer.QueueFree();
            _evaGridLayer = null;
            _evaGridRect = null;
            return;
        }
        // Syncing the builder's view first keeps the layer on this frame's transform rather than
        // the last one.
        if (active.IsInsideTree()) active.SyncEmbeddedViewNow();
        ColorRect src = active.EmbeddedGridRect;
        if (_evaGridRect.Material != src.Material) _evaGridRect.Material = src.Material;

        // The layer takes the grid rect's transform relative to the world root; its size mirrors
        // the rect.
        var localTransform = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse()
            * src.GetGlobalTransformWithCanvas();
        // Writes happen only on change, to avoid needless transform and size updates.
        if (_evaGridLayer.Transform != localTransform) _evaGridLayer.Transform = localTransform;
        if (_evaGridRect.Size != src.Size) _evaGridRect.Size = src.Size;
    }

    /// <summary>Maps draft-local coordinates into the builder's canvas, using the precise draft
    /// origin relative to the world origin.</summary>
    private AffineView2D? DraftView()
    {
        var active = _evaWorkspace ?? _evaClosingWorkspace;
        if (active == null) return null;
        Vec2D origin = DraftWorldOrigin;
        Transform2D worldToCanvas = _worldRoot.GetGlobalTransformWithCanvas();
        Transform2D worldToBuilder = active.GetGlobalTransformWithCanvas().AffineInverse() * worldToCanvas;
        var axisX = new Vec2D(worldToBuilder.X.X, worldToBuilder.X.Y);
        var axisY = new Vec2D(worldToBuilder.Y.X, worldToBuilder.Y.Y);
        // Subtracting in precise form before converting keeps precision when the draft lies far
        // from the scene origin.
        Vec2D relative = PreciseVec2.From(origin) - _worldOriginPrecise;
        Vec2D translation = new Vec2D(worldToBuilder.Origin.X, worldToBuilder.Origin.Y)
            + axisX * relative.X + axisY * relative.Y;
        double angle = DraftWorldAngle;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // The Y axis is negated because draft-local Y points opposite to world Y, as in DraftPose
        // and EvaReachCircle.
        return new AffineView2D(axisX * cos + axisY * sin, axisX * sin - axisY * cos, translation);
    }

    /// <summary>The suit's position in draft-local coordinates, with the reach radius.</summary>
    private (Vec2D Centre, double Radius)? EvaReachCircle()
    {
        Vessel? suit = _world.ById(_evaDraftSuit ?? "");
        if (suit == null) return null;
        Vec2D local = (suit.State.Position - DraftWorldOrigin).Rotated(-DraftWorldAngle);
        // Y is flipped into draft-local orientation, matching DraftView.
        return (new Vec2D(local.X, -local.Y), GuidanceMarkerMinVesselApparentPx);
    }

    /// <summary>Edits beyond the suit's reach, recomputed only when the draft, the workspace, or the
    /// reach centre has moved on by more than a step.</summary>
    private EvaWorldWorkspace.FarEditCleanup? EvaFarEdits(GridBlueprint draft)
    {
        if (_evaWorkspace == null || _evaDraftWaiting || EvaReachCircle() is not { } reach) return null;
        // The cache keys on the draft and workspace instances and on the reach centre moving more
        // than one step.
        if (!ReferenceEquals(draft, _evaFarEditsSource)
            || !ReferenceEquals(_evaWorldWorkspace, _evaFarEditsWorkspace)
            || (reach.Centre - _evaFarEditsCentre).Length > EvaFarEditsStepMetres)
        {
            _evaFarEdits = _evaWorldWorkspace.DiscardFarEdits(draft, reach.Centre, reach.Radius);
            _evaFarEditsSource = draft;
            _evaFarEditsWorkspace = _evaWorldWorkspace;
            _evaFarEditsCentre = reach.Centre;
        }
        return _evaFarEdits;
    }

    private void SyncEvaFarParts()
    {
        if (_evaWorkspace == null || _evaDraftWaiting) return;
        var cleanup = EvaFarEdits(_evaWorkspace.Controller.Blueprint);
        if (cleanup == null) return;
        // Nothing is refreshed when the shown far set and removed count already match this
        // cleanup.
        if (cleanup.DeletedPartIds.Count + cleanup.RestoredPartIds.Count == _evaFarShown.Count
            && cleanup.FarRemovedCount == _evaFarRemovedShown
            && _evaFarShown.IsSupersetOf(cleanup.DeletedPartIds)
            && _evaFarShown.IsSupersetOf(cleanup.RestoredPartIds))
            return;
        _evaFarShown.Clear();
        _evaFarShown.UnionWith(cleanup.DeletedPartIds);
        _evaFarShown.UnionWith(cleanup.RestoredPartIds);
        _evaFarRemovedShown = cleanup.FarRemovedCount;
        // Clearing the quote source forces the next validation to quote the draft again.
        _evaQuoteSource = null;
        _evaWorkspace.Controller.RefreshEmbeddedWorldValidity();
    }

    /// <summary>The draft's centre offset and angle in the suit's own frame.</summary>
    private (Vec2D Offset, double Angle) DraftPose(Vessel suit, GridBlueprint draft)
    {
        var renderable = RopePairResolver.WithoutRopeParts(draft);
        FramePose pose = PartFrames.BodyGrid(renderable);
        (double centreX, double centreY) = GridBlueprintPhysics.Of(renderable, null, null, null).BboxCentre;
        Vec2D localCentre = pose.Apply(new Vec2D(centreX, centreY));
        Vec2D offset = DraftWorldOrigin + new Vec2D(localCentre.X, -localCentre.Y).Rotated(DraftWorldAngle)
            - suit.State.Position;
        // Both the offset and the angle are expressed in the suit's own frame.
        return (offset.Rotated(-suit.State.Angle), DraftWorldAngle + pose.AngleRad - suit.State.Angle);
    }

    private MaterialBill EvaMaterialsAtHand()
    {
        Vessel? suit = _world.ById(_evaDraftSuit ?? "");
        if (suit == null) return MaterialBill.Zero;
        MaterialBill budget = EvaConstruction.WeldBudget(_world, suit, null);
        MaterialBill supply = EvaConstruction.WeldSupply(_world, suit, null).Available;
        MaterialBill atHand = MaterialBill.Zero;
        // An infinite budget stays infinite, and negative values count as zero. A budget of 5 with
        // a supply of -2 gives 5; a budget of -1 with a supply of 3 gives 3.
        foreach (ResourceKind kind in ResourceKinds.All)
            atHand = atHand.With(kind, double.IsPositiveInfinity(budget[kind])
                ? double.PositiveInfinity
                : Math.Max(0.0, budget[kind]) + Math.Max(0.0, supply[kind]));
        return atHand;
    }
}
