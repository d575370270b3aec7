/*
 * Runs the construction workspace that an astronaut opens while on EVA in flight. Each frame,
 * SyncEvaDraft checks that the draft's suit is still the active, living astronaut on the same body
 * and has not jumped. If that fails it cancels the draft; otherwise it keeps the anchor, the grid,
 * the docked controls and the included craft in step with the suit, and re-quotes on timers.
 * Screen picks are mapped to world points and hit-tested against player craft, which are then
 * folded into the draft at workspace poses. Part actions fill a hand queue that SyncEvaHandQueue
 * feeds, one rechecked command at a time, into the single simulation input slot.
 */
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Physics;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Engine;

/// <summary>The EVA construction workspace in flight: the embedded draft's material cost, closing the
/// workspace, keeping its anchor and controls in step with the suit, and picking, including and
/// outlining nearby built craft.</summary>
internal sealed partial class FlightSceneController
{
	/// <summary>
	/// Returns a null status and no rows when there is nothing to price: no draft parts and no
	/// included craft, or a missing suit.
	/// </summary>
	private (string Status, IReadOnlyList<EmbeddedMaterial> Materials) DraftMaterials(GridBlueprint draft)
	{
		EmbeddedMaterial[] none = Array.Empty<EmbeddedMaterial>();
		if (draft.Parts.Count == 0 && _evaIncludedTargets.Count == 0)
			return (null, none);
		Vessel suit = _world.ById(_evaDraftSuit ?? "");
		if (suit == null)
			return (null, none);
		EvaDraftConstruction.DraftQuote quote = EvaWorkspaceQuote(draft, suit);
		// If the quote was refused and so carries a zero bill, only the not-yet-built parts are
		// priced, so the panel still shows what the draft needs.
		MaterialBill cost = quote.Refusal != EvaBuildRefusal.None && quote.Cost == MaterialBill.Zero
			? NewPartsCost(draft) : quote.Cost;
		string status = WeldBudgetText.CostLine(cost, quote.Budget, quote.Spent, quote.Transported,
			_world.LocalResourcesUnlimited).Text;
		// A cost line starting with "Cost " is dropped, and so is any line whose bill prints
		// empty; only other lines are returned as status.
		status = status.StartsWith("Cost ", StringComparison.Ordinal) ? null
			: WeldBudgetText.ShortBill(cost).Length == 0 ? null : status;
		List<EmbeddedMaterial> rows = new();
		foreach (ResourceKind kind in ResourceKinds.All)
		{
			double required = cost[kind];
			// Amounts of 0.5 or less, and NaN or infinite amounts, produce no row.
			if (required <= 0.5 || !double.IsFinite(required))
				continue;
			double spent = Math.Max(0.0, quote.Spent[kind]);
			// Example: required 10, spent 3, transported 4 gives have 7 and capacity 11. An
			// infinite budget gives an infinite capacity, and the row is flagged once spent
			// exceeds transported by more than 0.001.
			double have = Math.Max(0.0, required - spent);
			double capacity = double.IsPositiveInfinity(quote.Budget[kind])
				? double.PositiveInfinity : have + Math.Max(0.0, quote.Transported[kind]);
			rows.Add(new EmbeddedMaterial(kind, required, capacity, quote.Spent[kind] > quote.Transported[kind] + 0.001));
		}
		return (status, rows);
	}

	/// <summary>
	/// Sums the launched cost of each draft part whose instance id is not in the workspace's built
	/// set; a part whose definition does not resolve adds nothing.
	/// </summary>
	private MaterialBill NewPartsCost(GridBlueprint draft)
	{
		IReadOnlySet<string> built = _evaWorldWorkspace.BuiltPartIds;
		// Tapers are resolved over the whole draft, built parts included, then looked up per
		// instance; a part with no entry is priced with a null taper.
		Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(draft);
		MaterialBill total = MaterialBill.Zero;
		foreach (GridPart part in draft.Parts)
		{
			if (built.Contains(part.InstanceId))
				continue;
			PartDef def = PartCatalog.Resolve(part);
			if (def != null) total += MaterialCost.Launched(part, def,
				tapers.TryGetValue(part.InstanceId, out TankTaper taper) ? taper : null);
		}
		return total;
	}

	/// <summary>
	/// Modals are closed first. The draft is then captured before included craft are restored and
	/// the workspace reference is cleared, so the saved draft reflects the workspace as the player
	/// left it.
	/// </summary>
	private void CloseEvaWorkspace()
	{
		_evaConfirmDiscardModal?.Close();
		_evaConfirmDiscardModal = null;
		_evaConfirmDiscardAction = null;
		if (_evaDiscardModal != null && GodotObject.IsInstanceValid(_evaDiscardModal))
			_evaDiscardModal.Close();
		_evaDiscardModal = null;
		if (_evaWorkspace == null)
			return;

		BuilderScene builder = _evaWorkspace;
		_evaDraft = builder.CaptureEmbeddedDraft();
		RestoreEvaIncludedCraft();
		_evaWorkspace = null;
		_evaBuiltOutlines?.QueueFree();
		_evaBuiltOutlines = null;
		// A workspace still closing from an earlier session is freed before this one takes its place.
		if (_evaClosingWorkspace != null && GodotObject.IsInstanceValid(_evaClosingWorkspace))
			_evaClosingWorkspace.QueueFree();
		// The builder is kept as the closing workspace until its close finishes, so a later close
		// can free it early.
		_evaClosingWorkspace = builder;
		// The callback clears the closing reference only if it still names this builder, because a
		// newer close may already have replaced it.
		builder.BeginEmbeddedClose(() =>
		{
			if (_evaClosingWorkspace == builder)
				_evaClosingWorkspace = null;
			if (GodotObject.IsInstanceValid(builder))
				builder.QueueFree();
		});
		SnapCameraToEvaSuit();

		// The controls go back to their saved parent at the saved index, clamped to the last
		// child. For example, index 5 under a parent with 3 children gives index 2. Nulling the
		// parent marks the restore as done.
		if (_controls != null && _evaControlsParent != null)
		{
			_controls.Reparent(_evaControlsParent, true);
			_evaControlsParent.MoveChild(_controls, Math.Min(_evaControlsIndex, _evaControlsParent.GetChildCount() - 1));
			_evaControlsParent = null;
		}
		if (_freeCamReturnHud != null && _evaCameraReturnParent != null)
		{
			// The return HUD is undocked, its hint is reset and it is unsuppressed before it is
			// moved back.
			_freeCamReturnHud.DockArea = null;
			_freeCamReturnHud.HintAction = "map_find_craft";
			_freeCamReturnHud.Suppressed = false;
			_freeCamReturnHud.Reparent(_evaCameraReturnParent, true);
			_evaCameraReturnParent.MoveChild(_freeCamReturnHud,
				Math.Min(_evaCameraReturnIndex, _evaCameraReturnParent.GetChildCount() - 1));
			_evaCameraReturnParent = null;
		}
		RefreshGameUiVisibility();
		OnEvaBuildOpenChanged(false);
		GameKeyMap.SetEvaPlacingKeysTaken(Bootstrap.Instance?.Settings, false);
	}

	/// <summary>
	/// Docks the free-camera return HUD and the flight controls inside the builder's free canvas
	/// rectangle.
	/// </summary>
	private void SyncEvaWorldControls()
	{
		if (_evaWorkspace == null)
			return;
		Rect2 dock = _evaWorkspace.Controller.CanvasFreeGlobalRect;
		if (_freeCamReturnHud != null)
		{
			_freeCamReturnHud.DockArea = dock;
			_freeCamReturnHud.Suppressed = UiModal.IsBlockingInput;
		}
		if (_controls == null)
			return;
		// The modal owns the screen. Hide the world controls rather than reparenting them under its backdrop.
		float gap = AppTheme.S(8f);
		if (UiModal.IsBlockingInput)
		{
			if (_controls.Visible) _controls.Visible = false;
			return;
		}
		// Example: viewport height 1080, dock bottom 900, gap 8 gives an offset of 188 px from the
		// bottom edge, a left edge of dock X + 8 and a width of the dock width − 16.
		_controls.Controller.SetEvaDock(
			AppTheme.ViewportSize.Y - dock.End.Y + gap,
			keysAbove: false,
			leftPx: dock.Position.X + gap,
			widthPx: dock.Size.X - gap * 2f);
		if (!_controls.Visible) _controls.Visible = true;
	}

	/// <summary>
	/// Called per frame; without an open workspace it only handles a pending automatic unclip.
	/// </summary>
	private void SyncEvaDraft()
	{
		if (_evaWorkspace == null)
		{
			SyncEvaAutoClip();
			return;
		}
		// The draft is cancelled if the active vessel is not the draft's suit, is not a living
		// astronaut, has changed primary body, or jumped.
		if (!(_world.ActiveVesselId == _evaDraftSuit && _activeVessel.Kind == VesselKind.Astronaut
			&& _activeVessel.State.Astronaut is { IsDead: false } astronaut
			&& _activeVessel.PrimaryBody.Id == _evaDraftBodyId
			&& !EvaSuitMovedDiscontinuously(_activeVessel)))
		{
			CancelEvaUnifiedDraft();
			return;
		}
		KeepEvaDraftAnchorAlive(_activeVessel);
		SettleEvaWorldGridOnLanding(_activeVessel);
		SyncEvaWorldControls();
		SyncEvaIncludedCraft();
		// Outlines are redrawn while the overlap refusal holds and once more on the frame it ends,
		// so stale outlines are erased.
		bool outlinedBuilt = _evaQuote.Refusal == EvaBuildRefusal.Overlaps;
		if (outlinedBuilt || _evaOutlinesShown)
			_evaBuiltOutlines?.QueueRedraw();
		_evaOutlinesShown = outlinedBuilt;
		// The grid and every target were anchored when the workspace opened. As the astronaut moves,
		// this view must move with it; otherwise the suit slides across fixed menu cells.
		AlignEvaWorldGridToScreen();
		FollowEvaIncludedCraft();
		SyncEvaFarParts();
		// Stock and target poses refresh once a second. The world validity is re-quoted when the suit
		// has moved a quarter metre, the vessel count changed, or five seconds have passed.
		double now = Time.GetTicksMsec() / 1000.0;
		if (now < _evaDraftRefreshAt)
			return;
		// The refresh below therefore runs at most once per second of engine time.
		_evaDraftRefreshAt = now + 1.0;
		_evaWorkspace.Controller.RefreshEmbeddedStock();
		GridBlueprint draft = _evaWorkspace.Controller.Blueprint;
		foreach (string targetId in _evaIncludedTargets)
			if (_world.ById(targetId) is { } target)
				draft = _evaWorldWorkspace.UpdateTargetPose(draft, targetId, EvaCraftWorkspacePose(target), 0);
		// The workspace is updated only when the pose updates produced a different blueprint.
		if (draft != _evaWorkspace.Controller.Blueprint)
			_evaWorkspace.UpdateEmbeddedDraft(draft);
		Vec2D suitAt = _activeVessel.State.Position - DraftWorldOrigin;
		// Example: the suit moved 0.2 m, the vessel count is unchanged and 3 s have passed since
		// the last quote, so no re-quote happens.
		if ((suitAt - _evaQuotedSuitAt).Length < 0.25
			&& _world.Vessels.Count == _evaQuotedVesselCount
			&& now < _evaQuotedAt + 5.0) return;
		_evaQuotedSuitAt = suitAt;
		_evaQuotedVesselCount = _world.Vessels.Count;
		_evaQuotedAt = now;
		// Both cached sources are dropped along with the world revalidation below.
		_evaBagDraftSource = null;
		_evaQuoteSource = null;
		_evaWorkspace.Controller.RefreshEmbeddedWorldValidity();
	}

	/// <summary>
	/// Does nothing while the draft drifts, has no vessel anchor, or is anchored to the suit
	/// itself. While the anchor craft exists, its current origin and the sim time are recorded each
	/// frame.
	/// </summary>
	private void KeepEvaDraftAnchorAlive(Vessel suit)
	{
		if (_evaDraftDrift != null || string.IsNullOrEmpty(_evaDraftAnchor.VesselId)
			|| _evaDraftAnchor.VesselId == suit.Id)
			return;
		Vessel anchor = _world.ById(_evaDraftAnchor.VesselId);
		if (anchor != null)
		{
			_evaRiderLastOrigin = _evaDraftAnchor.At(anchor);
			_evaRiderLastTime = _world.SimTime;
			return;
		}
		// The anchor craft is gone. Fix the draft at the last known rider origin, otherwise at the
		// suit's current position, and let it drift with the suit from there.
		Vec2D last = double.IsFinite(_evaRiderLastTime) ? _evaRiderLastOrigin : suit.State.Position;
		_evaDraftAnchor = EvaAimAnchor.Fixed(last);
		_evaDraftDrift = EvaDriftFrame.Through(suit, last, _world.SimTime);
		_evaRiderLastTime = double.NaN;
		_evaQuoteSource = null;
		// Zeroing the refresh time makes the next SyncEvaDraft refresh at once.
		_evaDraftRefreshAt = 0;
	}

	/// <summary>
	/// Runs only while the draft drifts and is not waiting, and the astronaut is in a standing pose
	/// and walking on ground.
	/// </summary>
	private void SettleEvaWorldGridOnLanding(Vessel suit)
	{
		// A drifting draft settles once the astronaut stands on something.
		if (_evaDraftDrift == null || _evaDraftWaiting
			|| suit.State.Astronaut is not { } astronaut
			|| !AstronautLocomotionResolver.IsStandingPose(suit, astronaut))
			return;
		// The actual footing body becomes the anchor; with none, the origin stays fixed.
		if (!AstronautLocomotionResolver.IsWalkingOnGround(_world, suit,
			out _, out _, out Vessel standingVessel))
			return;
		Vec2D at = DraftWorldOrigin;
		// With a standing vessel, the anchor stores the draft origin's offset from that vessel's
		// position. Otherwise the origin is fixed in the world.
		_evaDraftAnchor = standingVessel == null ? EvaAimAnchor.Fixed(at)
			: new EvaAimAnchor(standingVessel.Id, at - standingVessel.State.Position, false);
		_evaDraftDrift = null;
		_evaQuoteSource = null;
		_evaDraftRefreshAt = 0;
		// A negative-infinity quote time fails the five-second check, so SyncEvaDraft re-quotes on
		// its next refresh.
		_evaQuotedAt = double.NegativeInfinity;
	}

	private void RememberEvaSuitMotion(Vessel suit)
	{
		_evaSuitLastPosition = suit.State.PrecisePosition;
		_evaSuitLastVelocity = suit.State.Velocity;
		_evaSuitLastTime = _world.SimTime;
	}

	/// <summary>
	/// The new sample is stored before judging, so each call compares against the previous call
	/// only.
	/// </summary>
	private bool EvaSuitMovedDiscontinuously(Vessel suit)
	{
		// A rewind or a missing sample counts as a jump. Over a short step the move must match the
		// averaged velocity within a wide margin; longer gaps are not judged.
		double dt = _world.SimTime - _evaSuitLastTime;
		Vec2D matchedDrift = suit.State.PrecisePosition - _evaSuitLastPosition;
		Vec2D launchVelocity = _evaSuitLastVelocity;
		RememberEvaSuitMotion(suit);
		if (!double.IsFinite(dt) || dt < 0)
			return true;
		if (dt > 0.25)
			return false;
		// The expected move is the trapezoid of the two velocities. Example: velocities (10,0) and
		// (12,0) over dt 0.1 give an expected (1.1,0), and the actual move must stay within 120 of
		// it.
		Vec2D launchPad = (launchVelocity + suit.State.Velocity) * (dt * 0.5);
		return (matchedDrift - launchPad).Length > 120;
	}

	/// <summary>
	/// A pending unclip is dropped if the suit is missing, dead or no longer clipped.
	/// </summary>
	private void SyncEvaAutoClip()
	{
		if (!_evaUnclipWhenClear) return;
		Vessel suit = _world.ById(_evaDraftSuit ?? "");
		if (suit?.State?.Astronaut is not { IsDead: false, Clipped: true })
		{
			_evaUnclipWhenClear = false;
			return;
		}
		// Unclip only once the active suit no longer overlaps any craft.
		if (_world.ActiveVesselId != suit.Id || AstronautClipResolver.OverlapsCraft(_world, suit))
			return;
		// The flag is cleared with the request, so the toggle is asked for only once.
		_sim.Input.ToggleClipRequested = true;
		_evaUnclipWhenClear = false;
	}

	/// <summary>
	/// Maps the screen point through the inverse canvas transform plus the world origin into world
	/// coordinates.
	/// </summary>
	private bool TrySelectEvaBuiltCraft(Vector2 screenPosition)
	{
		if (_evaWorkspace == null || _evaDraftWaiting || _world.ById(_evaDraftSuit ?? "") is not { } suit)
			return false;
		Vector2 local = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse() * screenPosition;
		Vec2D point = new Vec2D(local.X, local.Y) + _worldOrigin;
		foreach (Vessel candidate in _world.Vessels)
		{
			// Only player craft with a blueprint on the suit's primary body, not already included,
			// and within their bounding radius plus 1 of the point are hit-tested.
			if (candidate.Kind != VesselKind.Player || candidate.Blueprint == null
				|| candidate.PrimaryBody != suit.PrimaryBody
				|| _evaIncludedTargets.Contains(candidate.Id)
				|| (candidate.State.Position - point).Length >
				VesselCollisionGeometry.BoundingRadius(candidate) + 1.0)
				continue;
			// The pick tolerance is 0.3 on mobile and 0.05 otherwise. The first hit in vessel
			// order wins.
			GridPart part = VesselHitTester.HitTest(candidate, point,
				AppTheme.IsMobile ? 0.3 : 0.05, PartPickShapes.Instance,
				null, AppTheme.IsDesktop);
			if (part == null)
				continue;
			EvaBuildRefusal refusal = EvaConstruction.Editable(_world, suit, candidate);
			// An editable craft can still have the picked part outside the wearer's reach; give an exact
			// too-far answer so it is not confused with "nothing editable here".
			if (refusal == EvaBuildRefusal.None && !EvaConstruction.DraftReachableParts(suit, candidate).Contains(part.InstanceId))
				refusal = EvaBuildRefusal.OutOfReach;
			if (refusal != EvaBuildRefusal.None)
			{
				if (refusal == EvaBuildRefusal.OutOfReach)
					_evaWorkspace.Controller.ShowBuilderToast(Loc.T("Too far away to select. Move closer."));
				else
					_evaWorkspace.Controller.ShowEmbeddedBuildError(EvaBuildRefusals.Text(refusal));
				// A refused hit still returns true, so the click is consumed and not passed on as
				// an empty pick.
				return true;
			}
			AdoptEvaBuiltCraft(candidate, part.InstanceId);
			return true;
		}
		return false;
	}

	private void StartNewEvaWorldDraft()
	{
		ReturnToEvaWorldGrid();
	}

	/// <summary>
	/// Yields an action only for a parachute part whose state is recorded and not stowed; every
	/// other case returns an empty list.
	/// </summary>
	private IReadOnlyList<EmbeddedPartAction> EvaPartActions(string workspacePartId)
	{
		var actions = new List<EmbeddedPartAction>();
		if (!_evaWorldWorkspace.TryLocalPart(workspacePartId, out string vesselId, out string localPartId)
			|| _world.ById(vesselId) is not { } vessel)
			return actions;
		GridPart part = vessel.Blueprint?.ByInstanceId(localPartId);
		PartDef def = part == null ? null : PartCatalog.Resolve(part);
		if (def?.Parachute == null || _world.ById(_evaDraftSuit ?? "") is not { } suit
			|| !vessel.State.ParachuteState.TryGetValue(localPartId, out ParachuteState parachuteState)
			|| parachuteState == ParachuteState.Stowed)
			return actions;
		EvaBuildCommand repack = EvaBuildCommand.Repack(vesselId, localPartId);
		actions.Add(HandAction(Loc.T("PARACHUTE"), Loc.T("REPACK NOW"),
			Loc.T("Pack this used parachute so it deploys again. It happens at once."),
			suit, new[] { repack }, Loc.T("your astronaut repacks the parachute")));
		return actions;
	}

	private EmbeddedPartAction HandAction(string group, string label, string tooltip, Vessel suit,
		IReadOnlyList<EvaBuildCommand> commands, string what)
	{
		// Only the first command is checked, by reference so the check may adjust it. A refusal
		// disables the action and replaces the tooltip with the refusal text.
		EvaBuildCommand first = commands[0];
		EvaBuildRefusal refusal = EvaConstruction.Check(_world, suit, ref first);
		return new EmbeddedPartAction(group, label, refusal == EvaBuildRefusal.None
			? tooltip : EvaBuildRefusals.Text(refusal), refusal == EvaBuildRefusal.None,
			() => { _evaHandQueue.Clear(); foreach (EvaBuildCommand command in commands) _evaHandQueue.Enqueue(command);
				_evaWorkspace?.Controller.ShowBuilderToast(Loc.F("{0} goes into the hands.", what)); });
	}

	private void SyncEvaHandQueue()
	{
		if (_evaHandQueue.Count == 0 || _sim.Input.EvaBuildCommand != null)
			return;
		// The queue is dropped when the draft's suit is gone or is not the active vessel.
		if (_evaDraftSuit is not { } suitId || _world.ById(suitId) is not { } suit || _world.ActiveVesselId != suit.Id)
		{
			_evaHandQueue.Clear(); return;
		}
		// One simulation command slot is deliberate. Revalidate when it opens, so a queued command does
		// not act on a target that changed while the previous one was running.
		EvaBuildCommand command = _evaHandQueue.Dequeue();
		EvaBuildRefusal refusal = EvaConstruction.Check(_world, suit, ref command);
		if (refusal != EvaBuildRefusal.None)
		{
			// One refused command drops the rest of the queue too.
			_evaHandQueue.Clear();
			_evaWorkspace?.Controller.ShowEmbeddedBuildError(EvaBuildRefusals.Text(refusal));
			return;
		}
		_sim.Input.EvaBuildVesselId = command.VesselId;
		_sim.Input.EvaBuildCommand = command.Encode();
	}

	/// <summary>
	/// Draws only while the quote is refused for overlap, and only the blocking craft's parts that
	/// are within the suit's reach.
	/// </summary>
	private void DrawEvaBuiltOutlines(Control surface)
	{
		if (_evaWorkspace == null || _evaQuote.Refusal != EvaBuildRefusal.Overlaps
			|| _evaQuote.BlockingVesselId is not { } targetId
			|| _world.ById(_evaDraftSuit ?? "") is not { } suit)
			return;
		// Projection preserves rotation, so the four part corners outline each reachable part.
		Transform2D worldToSurface = surface.GetGlobalTransformWithCanvas().AffineInverse()
			* _worldRoot.GetGlobalTransformWithCanvas();
		Span<Vec2D> corners = stackalloc Vec2D[4];
		Rect2 visible = surface.GetViewportRect();
		foreach (Vessel target in _world.Vessels)
		{
			if (target.Id != targetId || target.Kind != VesselKind.Player || target.Blueprint == null
				|| target.PrimaryBody != suit.PrimaryBody || _evaIncludedTargets.Contains(target.Id)
				|| (target.State.Position - suit.State.Position).Length >
				VesselCollisionGeometry.BoundingRadius(target) + GuidanceMarkerMinVesselApparentPx)
				continue;
			VesselPoseSnapshot pose = VesselPoseSnapshot.For(target);
			foreach (GridPart part in target.Blueprint.Parts)
			{
				PartDef def = PartCatalog.Resolve(part);
				if (def == null)
					continue;
				pose.PartRectCornersBodyLocal(part, def, corners);
				if (!EvaConstruction.InReach(suit, target, corners))
					continue;
				// Rings that fall outside the surface's viewport are skipped.
				for (int index = 0; index < 4; index++)
				{
					// Corners are rotated by the craft angle, offset by its position and the world
					// origin, then mapped into surface space.
					Vec2D point = target.State.Position + corners[index].Rotated(target.State.Angle) - _worldOrigin;
					_evaOutlinePoints[index] = worldToSurface * new Vector2((float)point.X, (float)point.Y);
				}
				// A fifth point repeating the first closes the polyline.
				_evaOutlinePoints[4] = _evaOutlinePoints[0];
				Rect2 bounds = new(_evaOutlinePoints[0], Vector2.Zero);
				for (int i = 1; i < 4; i++) bounds = bounds.Expand(_evaOutlinePoints[i]);
				// The corners' bounding box is grown by 1 before being tested against the
				// viewport.
				if (visible.Intersects(bounds.Grow(1)))
					surface.DrawPolyline(_evaOutlinePoints, AppTheme.Danger, 1, true);
			}
		}
	}

	/// <summary>
	/// Rope parts are removed first, so the pose is computed for the craft's standalone grid.
	/// </summary>
	private FramePose EvaCraftWorkspacePose(Vessel craft)
	{
		GridBlueprint standalone = RopePairResolver.WithoutRopeParts(craft.Blueprint);
		FramePose frame = PartFrames.BodyGrid(standalone);
		(double bboxX, double bboxY) = GridBlueprintPhysics.Of(standalone).BboxCentre;
		Vec2D standaloneCentre = frame.Apply(new Vec2D(bboxX, bboxY));
		double componentAngle = craft.State.Angle - frame.AngleRad;
		// Y is negated here and again in the result, converting between the grid's Y sense and the
		// world's.
		Vec2D component = new Vec2D(standaloneCentre.X, -standaloneCentre.Y).Rotated(componentAngle);
		Vec2D root = craft.State.Position - component - DraftWorldOrigin;
		Vec2D local = root.Rotated(-DraftWorldAngle);
		// The angle relative to the draft frame is converted from radians to degrees; for example,
		// a relative angle of π/2 gives 90.
		return FramePose.Of((componentAngle - DraftWorldAngle) * 180.0 / Math.PI,
			local.X, -local.Y);
	}

	/// <summary>
	/// Includes the craft, then selects the picked part and activates the craft's root frame.
	/// </summary>
	private void AdoptEvaBuiltCraft(Vessel craft, string partId)
	{
		if (_evaWorkspace == null || _evaDraftWaiting || craft.Blueprint == null)
			return;
		IncludeEvaCraft(craft);
		_evaWorkspace.SelectEmbeddedPart(_evaWorldWorkspace.WorkspacePartId(craft.Id, partId));
		_evaWorkspace.ActivateEmbeddedFrame(_evaWorldWorkspace.RootFrameId(craft.Id));
	}

	private void IncludeEvaCraft(Vessel craft)
	{
		// The set's Add doubles as the duplicate check: an already included craft leaves the draft
		// unchanged.
		if (_evaWorkspace == null || craft.Blueprint == null || !_evaIncludedTargets.Add(craft.Id))
			return;
		GridBlueprint current = _evaWorkspace.CaptureEmbeddedDraft();
		HashSet<string> before = current.Parts.Select(p => p.InstanceId).ToHashSet();
		GridBlueprint includedDraft = _evaWorldWorkspace.IncludeTarget(current, craft.Id,
			EvaDraftConstruction.LiveView(craft), EvaCraftWorkspacePose(craft), true);
		// Only instance ids absent before the include are passed as the newly added parts.
		_evaWorkspace.UpdateEmbeddedDraft(includedDraft,
			includedDraft.Parts.Where(p => !before.Contains(p.InstanceId)).Select(p => p.InstanceId).ToHashSet());
		SyncEvaIncludedCraft();
	}

	/// <summary>
	/// Picks the craft whose nearest collision polygon is closest to the point and closer than the
	/// margin. Example: with margin 2 and polygons at 1.5 and 0.8, the one at 0.8 wins.
	/// </summary>
	private string IncludeEvaCraftAt(Vector2 screenPosition, double margin)
	{
		if (_evaWorkspace == null || _evaDraftWaiting || _world.ById(_evaDraftSuit ?? "") is not { } suit)
			return null;
		Vector2 local = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse() * screenPosition;
		Vec2D point = new Vec2D(local.X, local.Y) + _worldOrigin;
		Vessel best = null;
		double bestDistance = margin;
		foreach (Vessel candidate in _world.Vessels)
		{
			if (candidate.Kind != VesselKind.Player || candidate.Blueprint == null
				|| candidate.PrimaryBody != suit.PrimaryBody || _evaIncludedTargets.Contains(candidate.Id)
				|| (candidate.State.Position - point).Length >
				VesselCollisionGeometry.BoundingRadius(candidate) + margin)
				continue;
			foreach (VesselCollisionGeometry.WorldPolygon polygon in VesselCollisionGeometry.BuildWorldPolygons(
				candidate, candidate.State.Position, candidate.State.Angle))
			{
				double distance = EvaConstruction.DistanceToPolygon(point, polygon.Vertices);
				if (distance >= bestDistance)
					continue;
				best = candidate;
				bestDistance = distance;
			}
		}
		// Returns null when nothing is in range or the nearest craft is not editable; in that case
		// no other candidate is tried.
		if (best == null || EvaConstruction.Editable(_world, suit, best) != EvaBuildRefusal.None)
			return null;
		IncludeEvaCraft(best);
		return _evaWorldWorkspace.RootFrameId(best.Id);
	}
}
