/*
 * Drives cargo bay doors on vessels. Toggle and SetOpen record which walls are commanded open in
 * CargoBayOpenIds. Step then moves each wall's CargoBayFraction toward 0 or 1. When a cohort of
 * walls finishes opening, any docked bonds and loose contents are split off into new vessels.
 * Closing first looks for vessels in the way and captures player vessels that fit fully inside the
 * bay. Every change is reported through world.SimEvents, and the query helpers read the same two
 * per-vessel collections.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using Cohort = GarleZa.Core.Rocket.Blueprint.CargoBays.Cohort;

namespace GarleZa.Core.Sim;

public static class CargoBayResolver
{
	/// <summary>
	/// Seconds for a full door swing. Step adds dt/2.2 per call, so with dt 0.5 a wall goes 0.227,
	/// 0.455, 0.682, 0.909 and is clamped to 1 on the fifth step.
	/// </summary>
	public const double DoorSeconds = 2.2;
	/// <summary>
	/// Slack in metres when testing whether a guest polygon vertex lies within the cohort's
	/// rectangle while closing.
	/// </summary>
	public const double CaptureToleranceMetres = 0.06;
	/// <summary>
	/// Grows the bay rectangle by this much on every side when VesselInsideOpenBay tests a guest's
	/// position.
	/// </summary>
	const double OpenBayGuestMarginMeters = 1.0;

	/// <summary>
	/// Opens the cohort holding instanceId if any of its members is not commanded open; otherwise
	/// it tries to close the cohort.
	/// </summary>
	public static void Toggle(WorldState world, Vessel vessel, string instanceId)
	{
		Apply(world, vessel, instanceId, null);
	}

	/// <summary>
	/// Does nothing when the cohort's commanded state already equals the requested one.
	/// </summary>
	public static void SetOpen(WorldState world, Vessel vessel, string instanceId, bool open)
	{
		Apply(world, vessel, instanceId, open);
	}

	/// <summary>
	/// open is null for a toggle. The method returns silently without a blueprint, the part, a
	/// cargo-bay definition, or an openable cohort. Opening commands every member open in one go.
	/// Closing asks FindCloseBlocker first and stops with a blocked event if something is in the
	/// way; otherwise it captures the fitting vessels and only then clears the members.
	/// </summary>
	private static void Apply(WorldState world, Vessel vessel, string instanceId, bool? open)
	{
		GridBlueprint blueprint = vessel.Blueprint;
		if (blueprint == null)
			return;
		GridPart part = blueprint.ByInstanceId(instanceId);
		if (part == null)
			return;
		PartDef def = PartCatalog.Resolve(part);
		if (def == null || !CargoBays.IsCargoBayPart(part, def))
			return;
		Cohort cohort = CargoBays.CohortContaining(blueprint, instanceId);
		if (cohort == null || !cohort.CanOpen)
			return;
		VesselState state = vessel.State;
		// fullyOpen reflects commanded ids, not the animated fraction. A cohort with even one
		// uncommanded member counts as closed, so toggling it opens all members.
		bool fullyOpen = true;
		for (int i = 0; i < cohort.MemberIds.Count; i++)
		{
			if (!state.CargoBayOpenIds.Contains(cohort.MemberIds[i]))
			{
				fullyOpen = false;
				break;
			}
		}
		// With one member uncommanded, SetOpen(false) also returns here, because fullyOpen is
		// already false.
		if (open.HasValue && open.Value == fullyOpen)
			return;
		bool causedByActive = world.ActiveVesselId == vessel.Id;
		if (!fullyOpen)
		{
			for (int i = 0; i < cohort.MemberIds.Count; i++)
				state.CargoBayOpenIds.Add(cohort.MemberIds[i]);
			Wake(vessel);
			world.SimEvents.Add(new CargoBayToggledEvent
			{
				OriginVesselId = vessel.Id,
				FairingInstanceId = instanceId,
				Opening = true,
				WasActive = causedByActive,
			});
			return;
		}
		// Runs while the members are still in CargoBayOpenIds. capturable is filled only when no
		// blocker is returned.
		Vessel blocker = FindCloseBlocker(world, vessel, cohort, out List<Vessel> capturable);
		if (blocker != null)
		{
			world.SimEvents.Add(new CargoBayCloseBlockedEvent
			{
				OriginVesselId = vessel.Id,
				BlockingVesselId = blocker.Id,
				WasActive = causedByActive,
			});
			return;
		}
		for (int i = 0; i < capturable.Count; i++)
		{
			Vessel candidate = capturable[i];
			GridBlueprint cbp = candidate.Blueprint;
			if (cbp == null || cbp.Parts.Count == 0)
				continue;
			// A refused candidate is skipped and left where it is; the doors still close.
			if (CraftLockPolicy.JoinRefused(world, vessel, candidate))
				continue;
			// The capture event follows the camera if either the host or the captured vessel is
			// the active one.
			bool followCamera = causedByActive || world.ActiveVesselId == candidate.Id;
			string candidateName = candidate.Name;
			// The host's position is taken in a frame fixed around its pre-capture state. Its
			// change after CapturePosed becomes OriginShift, which is how far the host origin
			// moved when the guest joined.
			LocalFrame closedFrame = LocalFrame.Around(vessel.State);
			Vec2D preShared = closedFrame.Position(vessel.State);
			// The bond runs from the cohort's first member to the candidate's first part.
			bool captured = DockingResolver.CapturePosed(
				world,
				vessel,
				candidate,
				cohort.MemberIds[0],
				cbp.Parts[0].InstanceId,
				GarleZa.Loc.F("Secured {0} in the cargo bay", candidateName)
			);
			if (captured)
				world.SimEvents.Add(new CargoCapturedEvent
				{
					OriginVesselId = vessel.Id,
					CapturedVesselName = candidateName,
					OriginShift = closedFrame.Position(vessel.State) - preShared,
					WasActive = followCamera,
				});
		}
		// Cleared only after captures, so Step then animates these walls down from their current
		// fractions.
		for (int i = 0; i < cohort.MemberIds.Count; i++)
			state.CargoBayOpenIds.Remove(cohort.MemberIds[i]);
		Wake(vessel);
		world.SimEvents.Add(new CargoBayToggledEvent
		{
			OriginVesselId = vessel.Id,
			FairingInstanceId = instanceId,
			Opening = false,
			WasActive = causedByActive,
		});
	}

	public static void Step(WorldState world, double dt)
	{
		Step(world, dt, null);
	}

	/// <summary>
	/// Skips a non-positive dt, vessels the dormant filter reports unchanged, pinned vessels,
	/// vessels with no fractions and no commands, and vessels without a blueprint.
	/// </summary>
	internal static void Step(WorldState world, double dt, DormantOrbits dormant)
	{
		if (dt <= 0)
			return;
		for (int v = 0; v < world.Vessels.Count; v++)
		{
			if (dormant != null && dormant.SkipsUnchanged(v, world.Vessels[v]))
				continue;
			Vessel vessel = world.Vessels[v];
			if (vessel.Pinned)
				continue;
			VesselState state = vessel.State;
			if (state.CargoBayFraction.Count == 0 && state.CargoBayOpenIds.Count == 0)
				continue;
			if (vessel.Blueprint == null)
				continue;
			StepVessel(world, vessel, dt);
		}
	}

	/// <summary>
	/// Moves each member's fraction one step toward its target. Removals and releases are collected
	/// in lists and applied after the loop, so the collections being walked are not changed
	/// mid-loop.
	/// </summary>
	private static void StepVessel(WorldState world, Vessel vessel, double dt)
	{
		GridBlueprint blueprint = vessel.Blueprint;
		VesselState state = vessel.State;
		IReadOnlyList<Cohort> cohorts = CargoBays.Resolve(blueprint);
		if (cohorts.Count == 0 && state.CargoBayFraction.Count == 0)
			return;
		List<string> stale = null;
		List<Cohort> finished = null;
		double step = dt / DoorSeconds;
		for (int c = 0; c < cohorts.Count; c++)
		{
			Cohort cohort = cohorts[c];
			bool reachedOpen = false;
			for (int m = 0; m < cohort.MemberIds.Count; m++)
			{
				string memberId = cohort.MemberIds[m];
				// The target is 1 if commanded open, else 0. A wall with no stored fraction reads
				// as 0.
				double target = state.CargoBayOpenIds.Contains(memberId) ? 1.0 : 0.0;
				double current =
					state.CargoBayFraction.TryGetValue(memberId, out double stored) ? stored : 0.0;
				if (current == target)
				{
					// A wall that rests at 0 but still has an entry is dropped. This keeps
					// CargoBayFraction empty for closed bays, which lets Step skip the vessel. A
					// wall that lands on 0 this step is removed on the next call.
					if (target == 0.0 && state.CargoBayFraction.ContainsKey(memberId))
						(stale ??= new List<string>()).Add(memberId);
					continue;
				}
				if (current < target)
				{
					current = Math.Min(target, current + step);
					// Set only when a member arrives at 1 during this step, so contents are
					// released once per opening, not on every step while the bay stays open.
					if (current >= 1.0)
						reachedOpen = true;
				}
				else
					current = Math.Max(target, current - step);
				state.CargoBayFraction[memberId] = current;
			}
			// Members can sit at different fractions, so every member must be at 1 before release.
			if (reachedOpen && CohortFullyOpen(state, cohort))
				(finished ??= new List<Cohort>()).Add(cohort);
		}
		if (stale != null)
			for (int i = 0; i < stale.Count; i++)
				state.CargoBayFraction.Remove(stale[i]);
		// Release runs after all fraction updates because it can replace the vessel's blueprint
		// and stages.
		if (finished != null)
			for (int f = 0; f < finished.Count; f++)
				ReleaseContent(world, vessel, finished[f]);
	}

	/// <summary>
	/// A missing entry counts as not open, so true needs a stored value of at least 1 for every
	/// member.
	/// </summary>
	static bool CohortFullyOpen(VesselState state, Cohort cohort)
	{
		for (int i = 0; i < cohort.MemberIds.Count; i++)
			if (
				!state.CargoBayFraction.TryGetValue(cohort.MemberIds[i], out double v)
				|| v < 1.0
			)
				return false;
		return true;
	}

	static void ReleaseContent(WorldState world, Vessel vessel, Cohort cohort)
	{
		// Bonds are released first; grid contents are then split from whatever blueprint remains.
		ReleaseCapturedBonds(world, vessel, cohort);
		ReleaseGridContent(world, vessel, cohort);
	}

	/// <summary>
	/// Each pass re-reads the blueprint and undocks the first posed dock bond with an end in the
	/// cohort (A is checked before B). The loop ends when no such bond is left, when UndockCore
	/// returns null, or after 64 passes. Each released child becomes a persistent-contact player
	/// vessel off rails.
	/// </summary>
	static void ReleaseCapturedBonds(WorldState world, Vessel vessel, Cohort cohort)
	{
		for (int guard = 0; guard < 64; guard++)
		{
			GridBlueprint blueprint = vessel.Blueprint;
			if (blueprint == null)
				return;
			string wallMember = null;
			foreach (DockBond bond in blueprint.DockBonds)
			{
				if (!bond.HasPose)
					continue;
				if (cohort.Contains(bond.A))
					wallMember = bond.A;
				else if (cohort.Contains(bond.B))
					wallMember = bond.B;
				if (wallMember != null)
					break;
			}
			if (wallMember == null)
				return;
			string release = DockingResolver.UndockCore(
				world,
				vessel,
				wallMember,
				0,
				false,
				false
			);
			if (release == null)
				return;
			Vessel child = world.ById(release);
			if (child != null)
			{
				child.Kind = VesselKind.Player;
				child.ContactPersistent = true;
				child.Rails = null;
			}
		}
	}

	static void ReleaseGridContent(WorldState world, Vessel vessel, Cohort staleCohort)
	{
		GridBlueprint blueprint = vessel.Blueprint;
		if (blueprint == null)
			return;
		// The cohort is looked up again in the current blueprint by the passed cohort's first
		// member, and must still be openable.
		Cohort cohort = CargoBays.CohortContaining(blueprint, staleCohort.MemberIds[0]);
		if (cohort == null || !cohort.CanOpen)
			return;
		List<GridPart> content = CargoBays.ContentParts(blueprint, cohort);
		if (content.Count == 0)
			return;
		Assembly structure = vessel.Structure;
		// On a linked structure, only contents in the same segment as the bay's first member are
		// kept.
		if (structure.Links.Count > 0)
		{
			int mountSegment = structure.SegmentOf(cohort.MemberIds[0]);
			for (int i = content.Count - 1; i >= 0; i--)
				if (structure.SegmentOf(content[i].InstanceId) != mountSegment)
					content.RemoveAt(i);
			if (content.Count == 0)
				return;
		}
		// A negative segment means the first member is in no segment, so nothing is released.
		int segment = structure.SegmentOf(cohort.MemberIds[0]);
		if (segment < 0)
			return;
		RemoveGroupsWeldedOutside(structure.Segments[segment], cohort, content, structure.Bonds);
		if (content.Count == 0)
			return;
		// Everything that is not content stays on the host. If that would leave no parts, nothing
		// is split.
		HashSet<string> releaseIds = BlueprintSurgery.IdSet(content);
		List<GridPart> keptParts = new List<GridPart>(blueprint.Parts.Count - content.Count);
		foreach (GridPart part in blueprint.Parts)
			if (!releaseIds.Contains(part.InstanceId))
				keptParts.Add(part);
		if (keptParts.Count == 0)
			return;
		// Pre-split pose, velocity, spin and stages are saved here, because the host's blueprint
		// and position are replaced below.
		var snapshot = CargoReleaseSnapshot.Capture(world, vessel);
		GridBlueprintPhysics parentPhysics = GridBlueprintPhysics.Of(blueprint);
		(double cx, double cy) preCentre = Centre(parentPhysics);
		PreciseVec2 preShared = vessel.State.PrecisePosition;
		Vec2D preVel = vessel.State.Velocity;
		double parentAngle = vessel.State.Angle;
		double preAngularVelocity = vessel.State.AngularVelocity;
		List<StageSpec> originalStages = vessel.Stages;
		VesselPoseSnapshot mountPose =
			vessel.Structure.Links.Count > 0 ? VesselPoseSnapshot.For(vessel) : null;
		HashSet<string> keptIds = BlueprintSurgery.IdSet(keptParts);
		// Only the content parts are partitioned. Each mechanically connected group becomes its
		// own released vessel.
		List<HashSet<string>> structureGroups = StructurePartition.Partition(
			new GridBlueprint
			{
				Name = blueprint.Name,
				Parts = content,
				Frames = blueprint.Frames,
			},
			VesselPartitioner.MechanicalPair
		);
		List<IReadOnlySet<string>> groupSets = new List<IReadOnlySet<string>>(
			structureGroups.Count + 1
		);
		// Index 0 is the kept hull, so pieces[0] is the host and pieces[i] for i ≥ 1 matches
		// structureGroups[i-1].
		groupSets.Add(keptIds);
		foreach (HashSet<string> set in structureGroups)
			groupSets.Add(set);
		IReadOnlyList<StructureSurgery.Piece> pieces = StructureSurgery.PartitionIntoGroups(
			structure,
			groupSets,
			vessel.State.JointAngle
		);
		if (pieces[0] == null)
			return;
		GridBlueprint keepBp = SeparatorResolver.PieceBlueprint(
			blueprint,
			pieces[0].Structure,
			blueprint.Name,
			originalStages,
			false
		);
		// Live anchors are captured only when the structure has links, which is when mountPose
		// exists.
		SeparatorResolver.LiveAnchor? keepAnchor =
			mountPose == null
				? null
				: SeparatorResolver.CaptureLiveAnchor(
					mountPose,
					blueprint.ByInstanceId(keepBp.Parts[0].InstanceId),
					preShared,
					parentAngle
				);
		List<(
			HashSet<string> ids,
			GridBlueprint blueprint,
			(double x, double y) centre,
			SeparatorResolver.LiveAnchor? anchor
		)> releasePieces = new List<(
			HashSet<string>,
			GridBlueprint,
			(double, double),
			SeparatorResolver.LiveAnchor?
		)>();
		// Null pieces and pieces whose blueprint has no parts are skipped.
		for (int index = 1; index < groupSets.Count; index++)
		{
			StructureSurgery.Piece piece = pieces[index];
			if (piece == null)
				continue;
			GridBlueprint pieceBp = SeparatorResolver.PieceBlueprint(
				blueprint,
				piece.Structure,
				blueprint.Name + " cargo",
				originalStages,
				false
			);
			var bays = pieceBp.Parts;
			if (bays.Count == 0)
				continue;
			SeparatorResolver.LiveAnchor? bayAnchor =
				mountPose == null
					? null
					: SeparatorResolver.CaptureLiveAnchor(
						mountPose,
						blueprint.ByInstanceId(bays[0].InstanceId),
						preShared,
						parentAngle
					);
			releasePieces.Add(
				(BlueprintSurgery.IdSet(bays), pieceBp, Centre(GridBlueprintPhysics.Of(pieceBp)), bayAnchor)
			);
		}
		// If no piece survives, the host is left untouched.
		if (releasePieces.Count == 0)
			return;
		GridBlueprintPhysics keepNewPhysics = GridBlueprintPhysics.Of(keepBp);
		// Keeps the hull in place as its bounding-box centre shifts. For example, with angle 0 and
		// the kept box centre moved 2 m along local x, the new position is 2 m along world x from
		// the old one.
		PreciseVec2 newPreciseParent =
			preShared + OffsetFromParent(Centre(keepNewPhysics));
		// Captured before SetBlueprint so ropes can be remapped onto the host and each child
		// afterwards.
		RopeTopologySnapshot ropeSnapshot = RopeTopologySnapshot.Capture(world, vessel);
		vessel.SetBlueprint(keepBp, false);
		vessel.State.PrecisePosition = newPreciseParent;
		vessel.Stages = StageOps.FilterTo(originalStages, keptIds, false);
		vessel.Rails = null;
		vessel.Sleeping = false;
		vessel.ContactPersistent = true;
		if (keepAnchor.HasValue)
		{
			SeparatorResolver.LiveAnchor valueOrDefault = keepAnchor.GetValueOrDefault();
			SeparatorResolver.ApplyLiveAnchor(vessel, keepBp.Parts[0], valueOrDefault, parentAngle);
		}
		List<Vessel> released = new List<Vessel>();
		foreach (
			(
				HashSet<string> ids,
				GridBlueprint pieceBlueprint,
				(double x, double y) centre,
				SeparatorResolver.LiveAnchor? anchor
			) in releasePieces
		)
		{
			Vec2D offset = OffsetFromParent(centre);
			// Each child starts at its centre's world offset. Its velocity is the parent's plus
			// the spin velocity at that offset, it keeps the parent's angle and spin, and
			// throttle, engine and RCS are off.
			VesselState state = new VesselState
			{
				PrecisePosition = preShared + offset,
				Velocity = preVel + Vec2D.SpinVelocity(preAngularVelocity, offset),
				Angle = parentAngle,
				AngularVelocity = preAngularVelocity,
				Throttle = 0,
				EngineOn = false,
				RcsEnabled = false,
			};
			VesselRuntimeState.CopySharedScalars(vessel.State, state);
			// Per-part runtime state for the child's ids goes to the child. Prune later drops from
			// the host everything outside keptIds.
			VesselRuntimeState.Move(vessel.State, state, ids);
			Vessel child = new Vessel(
				FreshId(world, DerivedVesselId.Stem(vessel.Id) + "-cargo"),
				vessel.PrimaryBody,
				state,
				pieceBlueprint,
				false
			)
			{
				Kind = VesselKind.Player,
				ContactPersistent = true,
				Rails = null,
				Stages = StageOps.FilterTo(originalStages, ids, false),
			};
			// The child keeps the parent's launch lineage.
			child.InheritLaunchLineage(vessel);
			if (anchor.HasValue)
			{
				SeparatorResolver.LiveAnchor valueOrDefault2 = anchor.GetValueOrDefault();
				SeparatorResolver.AnchorPiece(
					child,
					pieceBlueprint.Parts[0],
					valueOrDefault2,
					preShared,
					preVel,
					parentAngle,
					preAngularVelocity,
					Vec2D.Zero
				);
			}
			world.AddVessel(child);
			VesselSplit.Record(world, vessel, child, false, false, false);
			released.Add(child);
			snapshot?.ReportPair(world, vessel, child);
		}
		// Ropes are remapped for the host and every child before Apply writes the result to the
		// world.
		VesselRuntimeState.Prune(vessel.State, keptIds);
		ropeSnapshot?.RemapTo(vessel, vessel.Id, null);
		foreach (Vessel releasedVessel in released)
			ropeSnapshot?.RemapTo(releasedVessel, vessel.Id, null);
		ropeSnapshot?.Apply(world);
		// Each pair among the host and the children is passed once, so freshly split pieces can be
		// excluded from overlap contact with each other.
		for (int i = 0; i < released.Count; i++)
		{
			OrbitalContactResolver.ExcludeSpawnOverlaps(world, vessel, released[i]);
			for (int j = i + 1; j < released.Count; j++)
				OrbitalContactResolver.ExcludeSpawnOverlaps(world, released[i], released[j]);
		}

		// Turns a bounding-box centre into a world offset from the pre-split centre, rotated by
		// the parent angle.
		Vec2D OffsetFromParent((double x, double y) centre) =>
			VesselFrame.WorldOffset(
				centre.x - preCentre.cx,
				centre.y - preCentre.cy,
				parentAngle
			);
	}

	/// <summary>
	/// Partitions all non-cohort parts into mechanical groups. A group stays releasable only if
	/// every id in it is content and none is an end of a structure bond. Otherwise all of its
	/// content parts are removed from content.
	/// </summary>
	static void RemoveGroupsWeldedOutside(
		GridBlueprint bp,
		Cohort cohort,
		List<GridPart> content,
		IReadOnlyList<StructureBond> bonds
	)
	{
		HashSet<string> releaseIds = BlueprintSurgery.IdSet(content);
		List<GridPart> remaining = new List<GridPart>(bp.Parts.Count);
		foreach (GridPart part in bp.Parts)
			if (!cohort.Contains(part.InstanceId))
				remaining.Add(part);
		HashSet<string> remainingIds = BlueprintSurgery.IdSet(remaining);
		GridBlueprint remainingBp = new GridBlueprint
		{
			Name = bp.Name,
			Parts = remaining,
			Frames = bp.Frames,
			DockBonds = BlueprintSurgery.FilterDockBonds(bp.DockBonds, remainingIds),
		};
		foreach (
			HashSet<string> group in StructurePartition.Partition(
				remainingBp,
				VesselPartitioner.MechanicalPair
			)
		)
		{
			bool whollyContent = true;
			foreach (string id in group)
			{
				if (!releaseIds.Contains(id) || AnchorsBond(bonds, id))
				{
					whollyContent = false;
					break;
				}
			}
			if (whollyContent)
				continue;
			for (int i = content.Count - 1; i >= 0; i--)
				if (group.Contains(content[i].InstanceId))
					content.RemoveAt(i);
		}
	}

	/// <summary>
	/// True when the part is the parent or the child of any structure bond.
	/// </summary>
	static bool AnchorsBond(IReadOnlyList<StructureBond> bonds, string partId)
	{
		for (int i = 0; i < bonds.Count; i++)
			if (bonds[i].ParentPartId == partId || bonds[i].ChildPartId == partId)
				return true;
		return false;
	}

	/// <summary>
	/// Checks other vessels that are not remote, orbit the same body and have parts. It returns the
	/// first one that overlaps the bay without fitting inside. Player vessels whose every vertex
	/// lies in a content-holding cohort go into capturable instead.
	/// </summary>
	static Vessel FindCloseBlocker(
		WorldState world,
		Vessel host,
		Cohort cohort,
		out List<Vessel> capturable
	)
	{
		capturable = new List<Vessel>();
		GridBlueprint hostBp = host.Blueprint;
		GridBlueprintPhysics hp = host.Physics ?? GridBlueprintPhysics.Of(hostBp);
		cohort.MetreRect();
		var pose = VesselPoseSnapshot.For(host);
		string firstMember = cohort.MemberIds[0];
		double hostRadius = VesselCollisionGeometry.BoundingRadius(host);
		double cosA = Math.Cos(-host.State.Angle);
		double sinA = Math.Sin(-host.State.Angle);
		double tol = CaptureToleranceMetres;
		LocalFrame hostFrame = LocalFrame.Around(host.State);
		Vec2D hostPos = hostFrame.Position(host.State);
		for (int i = 0; i < world.Vessels.Count; i++)
		{
			Vessel other = world.Vessels[i];
			if (ReferenceEquals(other, host) || other.Remote)
				continue;
			if (!ReferenceEquals(other.PrimaryBody, host.PrimaryBody))
				continue;
			GridBlueprint obp = other.Blueprint;
			if (obp == null || obp.Parts.Count == 0)
				continue;
			// Broad-phase cut: with bounding radii of 5 m and 3 m, vessels whose centres are more
			// than 9 m apart are skipped.
			double slack = hostRadius + VesselCollisionGeometry.BoundingRadius(other) + 1.0;
			Vec2D otherPos = hostFrame.Position(other.State);
			Vec2D delta = otherPos - hostPos;
			if (delta.X * delta.X + delta.Y * delta.Y > slack * slack)
				continue;
			var worldPolygons = VesselCollisionGeometry.BuildWorldPolygons(
				other,
				otherPos,
				other.State.Angle
			);
			if (worldPolygons.Count == 0)
				continue;
			bool fitsInside = true;
			bool overlaps = false;
			foreach (var polygon in worldPolygons)
			{
				Vec2D[] verts = polygon.Vertices;
				(double x, double y)[] local = new (double, double)[verts.Length];
				for (int v = 0; v < verts.Length; v++)
				{
					Vec2D p = verts[v] - hostPos;
					Vec2D rotated = p.Rotated(cosA, sinA);
					Vec2D mb = pose.InverseTransformBodyPoint(firstMember, rotated);
					local[v] = (mb.X + hp.BboxCentre.X, hp.BboxCentre.Y - mb.Y);
				}
				// One vertex inside marks an overlap, and one vertex outside clears fitsInside.
				// Both flags carry across all of the vessel's polygons.
				for (int v = 0; v < local.Length; v++)
				{
					var (px, py) = local[v];
					if (cohort.ContainsMetrePoint(px, py, tol))
						overlaps = true;
					else
						fitsInside = false;
				}
				// With no vertex inside, each polygon edge is tested against every row span, with
				// the span's coordinates scaled by openFraction.
				if (!overlaps)
				{
					var spans = cohort.RowSpans;
					const double openFraction = 0.2;
					for (int edge = 0; edge < local.Length && !overlaps; edge++)
					{
						(double x, double y) a = local[edge];
						(double x, double y) b = local[(edge + 1) % local.Length];
						for (int s = 0; s < spans.Count && !overlaps; s++)
						{
							(double x0, double x1, double y0, double y1) band = spans[s];
							if (
								SegmentIntersectsRect(
									a,
									b,
									band.x0 * openFraction,
									band.y0 * openFraction,
									band.x1 * openFraction,
									band.y1 * openFraction
								)
							)
								overlaps = true;
						}
					}
				}
			}
			// A fitting vessel in a content-holding cohort is never a blocker. If it is not a
			// player vessel it is neither captured nor blocking.
			if (fitsInside && cohort.HoldsContent)
			{
				if (other.Kind is VesselKind.Player)
					capturable.Add(other);
			}
			else if (overlaps)
				return other;
		}
		return null;
	}

	/// <summary>
	/// Liang–Barsky clipping: t0 and t1 bound the part of a→b that lies inside each slab, and the
	/// segment hits the rectangle if that range stays non-empty.
	/// </summary>
	static bool SegmentIntersectsRect(
		(double x, double y) a,
		(double x, double y) b,
		double x0,
		double y0,
		double x1,
		double y1
	)
	{
		double dx = b.x - a.x;
		double dy = b.y - a.y;
		double t0 = 0.0;
		double t1 = 1.0;
		if (!ClipEdge(-dx, a.x - x0, ref t0, ref t1))
			return false;
		if (!ClipEdge(dx, x1 - a.x, ref t0, ref t1))
			return false;
		if (!ClipEdge(-dy, a.y - y0, ref t0, ref t1))
			return false;
		if (!ClipEdge(dy, y1 - a.y, ref t0, ref t1))
			return false;
		return t0 <= t1;
	}

	/// <summary>
	/// p is the edge's direction along the boundary normal and q its distance inside. When p is 0
	/// the segment is parallel, and it passes only if q ≥ 0. Example: a=(0,0), b=(2,0) against x0=1
	/// gives p=-2, q=-1, u=0.5, so t0 becomes 0.5.
	/// </summary>
	static bool ClipEdge(double p, double q, ref double t0, ref double t1)
	{
		if (p == 0.0)
			return q >= 0.0;
		double u = q / p;
		if (p < 0.0)
		{
			if (u > t1)
				return false;
			if (u > t0)
				t0 = u;
		}
		else
		{
			if (u < t0)
				return false;
			if (u < t1)
				t1 = u;
		}
		return true;
	}

	/// <summary>
	/// Clears Sleeping and Rails on the vessel.
	/// </summary>
	private static void Wake(Vessel vessel)
	{
		vessel.Sleeping = false;
		vessel.Rails = null;
	}

	/// <summary>
	/// A closing door counts as open until its fraction reaches 0.
	/// </summary>
	public static bool IsWallOpen(VesselState state, string partInstanceId)
	{
		return state.CargoBayFraction.TryGetValue(partInstanceId, out double value) && value > 0.0;
	}

	public static double FractionFor(Vessel vessel, string partInstanceId)
	{
		return vessel.State.CargoBayFraction.TryGetValue(partInstanceId, out double value)
			? value
			: 0.0;
	}

	/// <summary>
	/// True while any cohort member's fraction differs from its commanded target.
	/// </summary>
	public static bool HasMotionPending(Vessel vessel)
	{
		GridBlueprint blueprint = vessel.Blueprint;
		if (blueprint == null)
			return false;
		VesselState state = vessel.State;
		IReadOnlyList<Cohort> cohorts = CargoBays.Resolve(blueprint);
		for (int c = 0; c < cohorts.Count; c++)
			for (int m = 0; m < cohorts[c].MemberIds.Count; m++)
			{
				string memberId = cohorts[c].MemberIds[m];
				double target = state.CargoBayOpenIds.Contains(memberId) ? 1.0 : 0.0;
				if (FractionFor(vessel, memberId) != target)
					return true;
			}
		return false;
	}

	/// <summary>
	/// Also counts walls that are commanded open but have not moved yet.
	/// </summary>
	public static bool IsWallOpenOrOpening(VesselState state, string partInstanceId)
	{
		return IsWallOpen(state, partInstanceId) || state.CargoBayOpenIds.Contains(partInstanceId);
	}

	/// <summary>
	/// Returns null when nothing is moving or commanded, or when no id qualifies. Otherwise it
	/// returns the union of walls with a positive fraction and commanded ids.
	/// </summary>
	public static HashSet<string> OpenWallIds(VesselState state)
	{
		VersionedDictionary<string, double> fractions = state.CargoBayFraction;
		VersionedSet<string> commanded = state.CargoBayOpenIds;
		if (fractions.Count == 0 && commanded.Count == 0)
			return null;
		HashSet<string> open = null;
		foreach (var (partId, value) in fractions)
			if (value > 0.0)
				(open ??= new HashSet<string>()).Add(partId);
		foreach (string partId in commanded)
			(open ??= new HashSet<string>()).Add(partId);
		return open;
	}

	/// <summary>
	/// Collects whole cohorts of parts flagged open at spawn. A part already covered by an earlier
	/// cohort is skipped, and null is returned if there are none.
	/// </summary>
	public static HashSet<string> OpenWallIdsAtSpawn(GridBlueprint blueprint)
	{
		HashSet<string> open = null;
		foreach (GridPart part in blueprint.Parts)
		{
			if (!part.FairingIsCargoBay || !part.CargoBayOpenAtSpawn)
				continue;
			if (open != null && open.Contains(part.InstanceId))
				continue;
			Cohort cohort = OpenCohortAtSpawn(blueprint, part, PartCatalog.Resolve(part));
			if (cohort != null)
				(open ??= new HashSet<string>()).UnionWith(cohort.MemberIds);
		}
		return open;
	}

	internal static Cohort OpenCohortAtSpawn(GridBlueprint blueprint, GridPart part, PartDef def)
	{
		if (
			def == null
			|| !part.FairingIsCargoBay
			|| !part.CargoBayOpenAtSpawn
			|| !CargoBays.IsCargoBayPart(part, def)
		)
			return null;
		Cohort cohort = CargoBays.CohortContaining(blueprint, part.InstanceId);
		return cohort != null && cohort.CanOpen ? cohort : null;
	}

	/// <summary>
	/// Counts as a close tap when there is no blueprint, no openable cohort, no hit, or a hit on a
	/// cohort member. It is false only when the tap lands on some other part.
	/// </summary>
	public static bool IsCloseTap(
		Vessel host,
		string wallInstanceId,
		Vec2D worldPos,
		double paddingMetres = 0.0,
		IPartPickShapes shapes = null
	)
	{
		GridBlueprint blueprint = host.Blueprint;
		if (blueprint == null)
			return true;
		Cohort cohort = CargoBays.CohortContaining(blueprint, wallInstanceId);
		if (cohort == null || !cohort.CanOpen)
			return true;
		GridPart hit = VesselHitTester.HitTest(host, worldPos, paddingMetres, shapes);
		if (hit == null)
			return true;
		for (int i = 0; i < cohort.MemberIds.Count; i++)
			if (cohort.MemberIds[i] == hit.InstanceId)
				return true;
		return false;
	}

	/// <summary>
	/// Skipped entirely when the host has no fraction entries.
	/// </summary>
	public static bool VesselInsideOpenBay(Vessel host, Vessel guest) =>
		host.State.CargoBayFraction.Count > 0
		&& VesselInsideBay(host, guest, true, OpenBayGuestMarginMeters);

	public static bool VesselInsideClosedBay(Vessel host, Vessel guest) =>
		VesselInsideBay(host, guest, false, 0.0);

	/// <summary>
	/// Tests only the guest's position point. That point is mapped into metre coordinates as in
	/// FindCloseBlocker and checked against each openable cohort whose open state matches the open
	/// argument, within the margin.
	/// </summary>
	private static bool VesselInsideBay(Vessel host, Vessel guest, bool open, double marginMeters)
	{
		GridBlueprint hostBp = host.Blueprint;
		if (hostBp == null)
			return false;
		if (!ReferenceEquals(host.PrimaryBody, guest.PrimaryBody))
			return false;
		IReadOnlyList<Cohort> cohorts = CargoBays.Resolve(hostBp);
		if (cohorts.Count == 0)
			return false;

		GridBlueprintPhysics hostPhysics =
			host.Physics ?? GridBlueprintPhysics.Of(hostBp);
		var hostPose = VesselPoseSnapshot.For(host);
		double inverseCos = Math.Cos(-host.State.Angle);
		double inverseSin = Math.Sin(-host.State.Angle);
		LocalFrame hostFrame = LocalFrame.Around(host.State);
		Vec2D relative = hostFrame.Position(guest.State) - hostFrame.Position(host.State);
		Vec2D atSpawnOrientation = relative.Rotated(inverseCos, inverseSin);
		for (int c = 0; c < cohorts.Count; c++)
		{
			Cohort cohort = cohorts[c];
			if (!cohort.CanOpen)
				continue;
			bool anyWallOpen = false;
			for (int m = 0; m < cohort.MemberIds.Count; m++)
			{
				if (IsWallOpen(host.State, cohort.MemberIds[m]))
				{
					anyWallOpen = true;
					break;
				}
			}
			if (anyWallOpen != open)
				continue;
			Vec2D bodyMetres = hostPose.InverseTransformBodyPoint(
				cohort.MemberIds[0],
				atSpawnOrientation
			);
			double metreX = bodyMetres.X + hostPhysics.BboxCentre.X;
			double metreY = hostPhysics.BboxCentre.Y - bodyMetres.Y;
			(double minX, double minY, double maxX, double maxY) rect = cohort.MetreRect();
			if (
				metreX >= rect.minX - marginMeters
				&& metreX <= rect.maxX + marginMeters
				&& metreY >= rect.minY - marginMeters
				&& metreY <= rect.maxY + marginMeters
			)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Midpoint of the physics bounding box.
	/// </summary>
	private static (double cx, double cy) Centre(GridBlueprintPhysics phys) =>
		(
			(phys.BboxMin.X + phys.BboxMax.X) * 0.5,
			(phys.BboxMin.Y + phys.BboxMax.Y) * 0.5
		);

	/// <summary>
	/// True for a command pod in the blueprint or any part with at least one crew entry.
	/// </summary>
	private static bool HasCommandOrCrew(GridBlueprint blueprint, VesselState state)
	{
		if (
			blueprint != null
			&& VesselBlueprintRuntimeInfo.Of(blueprint).HasCommandPod
		)
			return true;
		foreach (var kv in state.CrewByPart)
			if (kv.Value.Count > 0)
				return true;
		return false;
	}

	/// <summary>
	/// Uses world.SpawnIds when present. Otherwise it appends the smallest unused number counting
	/// from 1, such as a prefix followed by 1, then 2.
	/// </summary>
	private static string FreshId(WorldState world, string prefix)
	{
		EncounterSpawnIds encounterSpawnIds = world.SpawnIds;
		if (encounterSpawnIds != null)
			return encounterSpawnIds.Next("");
		int n = 1;
		while (world.IsVesselIdInUse(prefix + n))
			n++;
		return prefix + n;
	}
}
