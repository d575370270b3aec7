using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Decal
{
	/// <summary>
	/// Resolves which parts a decal touches, and carries decal targets and placement along when parts are copied, moved or docked.
	/// </summary>
	public static class DecalTargets
	{
		/// <summary>
		/// Size tolerance, in metres, below which a part's width or height counts as unchanged.
		/// </summary>
		private const double SameSizeMetres = 5e-7;

		/// <summary>
		/// Every part the decal paints when baked on its own with no stored pick - the ids of the parts that come out of the bake carrying a decal.
		/// </summary>
		public static IReadOnlyList<string> CaptureVisible(GridBlueprint blueprint, Decal decal)
		{
			// Drop any stored pick so the bake follows geometry alone; otherwise the capture would
			// only repeat the pick already stored.
			Decal bare = decal.TargetPartInstanceIds == null ? decal : decal.WithTargetParts(null);
			// Baked with this decal alone, so parts painted by other decals do not count.
			GridBlueprint portrayed = DecalBake.BakeDecalsToParts(blueprint.With(decals: [bare]));

			List<string> targets = new ();
			foreach (GridPart part in portrayed.Parts)
				if (part.Decals.Count > 0)
					targets.Add(part.InstanceId);

			return targets;
		}

		/// <summary>
		/// Stores the captured pick on every decal that had none. A decal that already carries a pick, or whose capture is empty, is left alone; the blueprint is returned unchanged when nothing was captured.
		/// </summary>
		public static GridBlueprint CaptureAutomatic(GridBlueprint blueprint)
		{
			List<Decal> captured = null;
			for (int i = 0; i < blueprint.Decals.Count; i++)
			{
				Decal decal = blueprint.Decals[i];
				if (decal.TargetPartInstanceIds != null) continue;

				IReadOnlyList<string> targets = CaptureVisible(blueprint, decal);
				if (targets.Count == 0) continue;

				// The list is copied only on the first change, so a blueprint with nothing
				// captured comes back as the same instance.
				captured ??= [.. blueprint.Decals];
				captured[i] = decal.WithTargetParts(targets);
			}

			return captured != null ? blueprint.With(decals: captured) : blueprint;
		}

		/// <summary>
		/// Gives a decal back the part targets it would carry were it committed now.<br />
		/// An explicitly empty pick is left alone. A pinned pick that still projects is kept unless <paramref name="recapture"/> asks for a new capture.<br />
		/// When the capture is empty, a pinned pick that no longer projects is cleared; otherwise the decal is returned as it is. A capture equal to the stored pick keeps the decal unchanged.
		/// </summary>
		public static Decal Reattach(GridBlueprint blueprint, Decal decal, bool recapture)
		{
			// A null pick means "no pick"; an empty non-null pick is kept as it is and is never
			// recaptured.
			if (decal.TargetPartInstanceIds?.Count == 0) return decal;

			// A stored pick that no longer paints any part counts as not pinned, so it can be
			// recaptured or cleared below.
			bool pinned = decal.TargetPartInstanceIds != null && Projects(blueprint, decal);
			if (pinned && !recapture) return decal;

			IReadOnlyList<string> captured = CaptureVisible(blueprint, decal);
			if (captured.Count == 0)
				return decal.TargetPartInstanceIds != null && !pinned ? decal.WithTargetParts(null) : decal;

			// Returning the same instance when nothing changed lets ReattachEach detect "no
			// change" by reference.
			if (decal.TargetPartInstanceIds != null && SameIds(decal.TargetPartInstanceIds, captured))
				return decal;

			return decal.WithTargetParts(captured);
		}

		/// <summary>
		/// Whether the decal carries a pick that holds exactly the parts a capture would produce now.
		/// </summary>
		public static bool TargetsAreAuto(GridBlueprint blueprint, Decal decal)
		{
			IReadOnlyList<string> targets = decal.TargetPartInstanceIds;
			return targets != null && SameIds(targets, CaptureVisible(blueprint, decal));
		}

		/// <summary>
		/// Runs <see cref="Reattach"/> on every decal listed in <paramref name="recaptureById"/>. Returns the new decal list, or null when no decal changed.
		/// </summary>
		public static List<Decal> ReattachEach(GridBlueprint blueprint, IReadOnlyDictionary<string, bool> recaptureById)
		{
			List<Decal> touched = null;
			IReadOnlyList<Decal> all = blueprint.Decals;
			for (int i = 0; i < all.Count; i++)
			{
				Decal decal = all[i];
				// Decals not listed in the dictionary are left untouched.
				if (!recaptureById.TryGetValue(decal.InstanceId, out bool recapture)) continue;

				Decal verdicted = Reattach(blueprint, decal, recapture);
				// This relies on Reattach returning the very instance it was given when it changes
				// nothing.
				if (!ReferenceEquals(verdicted, decal))
				{
					touched ??= [.. all];
					touched[i] = verdicted;
				}
			}

			return touched;
		}

		/// <summary>
		/// Whether the decal, baked on its own with its stored pick, still paints onto any part.
		/// </summary>
		private static bool Projects(GridBlueprint blueprint, Decal decal)
		{
			GridBlueprint baked = DecalBake.BakeDecalsToParts(blueprint.With(decals: [decal]));
			foreach (GridPart part in baked.Parts)
				if (part.Decals.Count > 0)
					return true;

			return false;
		}

		private static bool SameIds(IReadOnlyList<string> a, IReadOnlyList<string> b)
		{
			// Order is ignored, so [a, b] matches [b, a].
			if (a.Count != b.Count) return false;

			HashSet<string> set = new (a);
			foreach (string id in b)
				if (!set.Contains(id)) return false;

			return true;
		}

		/// <summary>
		/// The parts a decal overlaps, front-most first (the render order, reversed). Parts that allow overlap are skipped, as are parts on another frame when the blueprint has frames.
		/// Free-rotated or warped parts are tested against their outline; all others against their cell span with a strict interior overlap.
		/// </summary>
		public static IReadOnlyList<GridPart> Candidates(GridBlueprint blueprint, Decal decal)
		{
			List<GridPart> candidates = new ();
			IReadOnlyList<GridPart> sorted = PartRenderOrder.Resolve(blueprint);
			// Walk the render order backwards so the front-most parts come first.
			for (int i = sorted.Count - 1; i >= 0; i--)
			{
				GridPart part = sorted[i];
				PartDef def = PartCatalog.Resolve(part);
				if (def == null || def.AllowsPartOverlap) continue;
				// The frame filter applies only when the blueprint has frames.
				if (part.FrameId != decal.FrameId && blueprint.HasFrames) continue;
				// A cell span is axis-aligned, so it cannot stand in for a turned or warped part.
				// Angles within 1e-9 degrees count as unturned.
				if (Math.Abs(part.FreeAngleDeg) > 1e-9 || DecalHostShape.HasWarpedOutline(def, part))
				{
					if (DecalHostShape.Overlaps(DecalHostShape.DecalOutline(decal), DecalHostShape.Outline(def, part)))
						candidates.Add(part);
					continue;
				}

				(double px0, double py0, double px1, double py1) = PartPlacement.TrueCellSpan(def, part);
				if (Overlaps(decal, px0, py0, px1 - px0, py1 - py0))
					candidates.Add(part);
			}

			return candidates;
		}

		/// <summary>
		/// The parts every one of the decals overlaps - the intersection of their candidate picks, in the first decal's candidate order.
		/// </summary>
		public static IReadOnlyList<GridPart> SharedCandidates(GridBlueprint blueprint, IReadOnlyList<Decal> decals)
		{
			if (decals.Count == 0) return [];

			IReadOnlyList<GridPart> shared = Candidates(blueprint, decals[0]);
			// Stops early once the intersection is empty, since no later decal can add parts back.
			for (int i = 1; i < decals.Count && shared.Count > 0; i++)
			{
				HashSet<string> others = new ();
				foreach (GridPart candidate in Candidates(blueprint, decals[i]))
					others.Add(candidate.InstanceId);

				List<GridPart> both = new (shared.Count);
				foreach (GridPart part in shared)
					if (others.Contains(part.InstanceId))
						both.Add(part);

				shared = both;
			}

			return shared;
		}

		/// <summary>
		/// The decals that still reach one of the live parts.<br />
		/// A decal pinned to part ids keeps only the ids that are live, and is dropped when none are. A decal with no pick is kept as it is. No live parts means no decals.
		/// </summary>
		public static IReadOnlyList<Decal> FilterToParts(IReadOnlyList<Decal> decals, IReadOnlySet<string> livePartIds)
		{
			List<Decal> kept = new ();
			// An empty live set drops every decal, including those with no pick.
			if (livePartIds.Count == 0) return kept;

			foreach (Decal decal in decals)
			{
				if (decal.TargetPartInstanceIds == null)
				{
					kept.Add(decal);
					continue;
				}

				List<string> live = new ();
				foreach (string id in decal.TargetPartInstanceIds)
					if (livePartIds.Contains(id)) live.Add(id);

				// Surviving ids keep their original order.
				if (live.Count > 0) kept.Add(decal.WithTargetParts(live));
			}

			return kept;
		}

		/// <summary>
		/// One dock guest's decals carried through its dock transform: each decal's box is turned by <paramref name="quarterTurns"/> about the origin and translated by (<paramref name="dx"/>, <paramref name="dy"/>).
		/// Pinned part ids are mapped through <paramref name="partIdMap"/>; an unmapped id is kept only when <paramref name="idPrefix"/> is null, otherwise dropped. The anchor is mapped the same way and falls back to the first surviving target.
		/// With a prefix, each decal gets a merged instance id.
		/// </summary>
		public static IReadOnlyList<Decal> TransformGuestForDock(IReadOnlyList<Decal> decals, int originX, int originY, int quarterTurns, int dx, int dy, string idPrefix, IReadOnlyDictionary<string, string> partIdMap)
		{
			List<Decal> baked = new (decals.Count);
			// & 3 maps any int into 0..3, negatives included: -1 & 3 = 3.
			int q = quarterTurns & 3;
			foreach (Decal decal in decals)
			{
				double corrX = decal.GridX + decal.SubX - originX;
				double corrY = decal.GridY + decal.SubY - originY;
				double w = decal.GridEffW, h = decal.GridEffH;
				(double cx, double cy) = RotateCorner(corrX, corrY, w, h, q);
				double destX = cx + originX + dx;
				double destY = cy + originY + dy;
				// The 1e-9 nudge makes a value like 2.9999999999 floor to 3, not 2.
				int gx = (int) Math.Floor(destX + 1e-9);
				int gy = (int) Math.Floor(destY + 1e-9);

				IReadOnlyList<string> targets = null;
				string anchor = null;
				if (decal.TargetPartInstanceIds != null)
				{
					List<string> kept = new ();
					foreach (string pin in decal.TargetPartInstanceIds)
					{
						if (partIdMap.TryGetValue(pin, out string merged)) kept.Add(merged);
						else if (idPrefix == null) kept.Add(pin);
					}
					targets = kept;

					string authoredAnchor = decal.AnchorPartInstanceId;
					if (authoredAnchor != null)
					{
						if (partIdMap.TryGetValue(authoredAnchor, out string survivor)) anchor = survivor;
						else if (idPrefix == null) anchor = authoredAnchor;
					}
					// With no surviving anchor, the first kept target becomes the anchor.
					if (anchor == null && kept.Count > 0) anchor = kept[0];
				}

				Decal duplicate = decal.Duplicate(idPrefix == null ? decal.InstanceId : DockMergeIdentity.MergedId(idPrefix, decal.InstanceId));
				// The quarter turn adds to the decal's own turn. The sub-cell part is whatever
				// destX and destY keep beyond the whole cell.
				baked.Add(duplicate.With(null, gx, gy, null, null, (decal.Rotation + q) & 3, null, null, null, null, destX - gx, destY - gy)
					.WithAttachment(targets, anchor));
			}

			return baked;
		}

		/// <summary>
		/// Moves every anchored decal along with its anchor part from the old parts to <paramref name="newParts"/>. A decal without an anchor, or whose anchor is missing on either side, stays where it is.
		/// Returns the old decal list itself when nothing moved.
		/// </summary>
		public static IReadOnlyList<Decal> FollowAnchors(GridBlueprint oldBlueprint, IReadOnlyList<GridPart> newParts)
		{
			// The same list instance comes back, so callers can compare by reference.
			if (oldBlueprint.Decals.Count == 0) return oldBlueprint.Decals;

			Dictionary<string, GridPart> oldById = IndexParts(oldBlueprint.Parts);
			Dictionary<string, GridPart> newById = IndexParts(newParts);

			List<Decal> touched = null;
			for (int i = 0; i < oldBlueprint.Decals.Count; i++)
			{
				Decal decal = oldBlueprint.Decals[i];
				Decal followed = FollowAnchor(decal, oldById, newById);
				if (ReferenceEquals(followed, decal))
				{
					// No list exists until the first change. After that, unchanged decals are
					// appended too.
					touched?.Add(decal);
					continue;
				}

				if (touched == null)
				{
					touched = new (oldBlueprint.Decals.Count);
					// Backfill the unchanged decals before index i so that positions line up with
					// the old list.
					for (int j = 0; j < i; j++) touched.Add(oldBlueprint.Decals[j]);
				}
				touched.Add(followed);
			}

			return touched ?? (IReadOnlyList<Decal>) oldBlueprint.Decals;
		}

		private static Decal FollowAnchor(Decal decal, IReadOnlyDictionary<string, GridPart> oldById, IReadOnlyDictionary<string, GridPart> newById)
		{
			string anchor = decal.AnchorPartInstanceId;
			// The anchor must exist in both the old and the new parts. Otherwise there is no
			// motion to follow.
			if (anchor == null || !oldById.TryGetValue(anchor, out GridPart oldPart) || !newById.TryGetValue(anchor, out GridPart newPart))
				return decal; //   unanchored or its anchor is gone - keep the author's placement

			return Carry(decal, oldPart, newPart);
		}

		/// <summary>
		/// Copies of the decals that belong to a set of copied parts. Each pinned decal is carried from its anchor part (or its first target) to that part's copy, gets a new id and the copy's frame, and has its targets mapped to the copies' ids (falling back to the anchor's copy).
		/// Decals with no pick, or whose anchor part was not copied, are skipped.
		/// </summary>
		public static List<Decal> CopyWithParts(IReadOnlyList<Decal> decals, IReadOnlyList<GridPart> sources, IReadOnlyList<GridPart> copies, IReadOnlyDictionary<string, string> copyIds, Func<string> nextDecalId)
		{
			List<Decal> placed = new ();
			if (decals.Count == 0 || sources.Count == 0) return placed;

			Dictionary<string, GridPart> sourceById = IndexParts(sources);
			Dictionary<string, GridPart> copyById = IndexParts(copies);

			for (int i = 0; i < decals.Count; i++)
			{
				Decal decal = decals[i];
				IReadOnlyList<string> targets = decal.TargetPartInstanceIds;
				// A null or empty pick has no part to travel with.
				if (targets == null || targets.Count == 0) continue;

				// An unanchored decal travels with its first target.
				string anchorSource = decal.AnchorPartInstanceId ?? targets[0];
				if (!sourceById.TryGetValue(anchorSource, out GridPart oldPart) || !copyIds.TryGetValue(anchorSource, out string anchorCopyId) || !copyById.TryGetValue(anchorCopyId, out GridPart newPart)) continue;

				List<string> copyTargets = new (targets.Count);
				for (int t = 0; t < targets.Count; t++)
					if (copyIds.TryGetValue(targets[t], out string copyId))
						copyTargets.Add(copyId);
				// When no target was copied, the anchor's copy alone is targeted, so the copy
				// never carries an empty pick.
				if (copyTargets.Count == 0) copyTargets.Add(anchorCopyId);

				Decal carried = Carry(decal, oldPart, newPart);
				Decal replacement = new (carried)
				{
					InstanceId = nextDecalId(),
					FrameId = newPart.FrameId,
					TargetPartInstanceIds = copyTargets,
					AnchorPartInstanceId = decal.AnchorPartInstanceId == null ? null : anchorCopyId,
				};

				placed.Add(replacement);
			}

			return placed;
		}

		/// <summary>
		/// A decal carried from one part to another: its turn relative to the part is kept, it is resized by the change in the part's size, and its position is mapped through the old part's authored frame onto the new part.
		/// When either part is free-rotated, or a non-uniform stretch meets a locally rotated decal, the decal's centre is carried; otherwise its box corners are carried and the new corner is their minimum.
		/// </summary>
		private static Decal Carry(Decal decal, GridPart oldPart, GridPart newPart)
		{
			// Returning the same instance lets FollowAnchors see "nothing moved" by reference.
			if (SamePose(oldPart, newPart)) return decal;

			PartDef oldDef = PartCatalog.Resolve(oldPart);
			PartDef newDef = PartCatalog.Resolve(newPart);
			if (oldDef == null || newDef == null) return decal;

			// Turn relative to the part; a mirrored part reverses the direction. Example:
			// unmirrored part at 1, decal at 3 gives relative 2; on an unmirrored new part at 0 it
			// lands at 2.
			int sanityPaint = oldPart.Mirrored ? oldPart.Rotation - decal.Rotation : decal.Rotation - oldPart.Rotation;
			sanityPaint = Mod4(sanityPaint);
			int sanityLand = newPart.Mirrored ? newPart.Rotation - sanityPaint : newPart.Rotation + sanityPaint;
			sanityLand = Mod4(sanityLand);

			// The same relative rule in degrees, with no wrapping.
			double sanityOldLocal = oldPart.Mirrored ? oldPart.FreeAngleDeg - decal.FreeAngleDeg : decal.FreeAngleDeg - oldPart.FreeAngleDeg;
			double sanityLand2 = newPart.Mirrored ? newPart.FreeAngleDeg - sanityOldLocal : newPart.FreeAngleDeg + sanityOldLocal;

			(double sx, double sy) = Stretch(oldPart, oldDef, newPart, newDef);
			(double rsx, double rsy) = DecalAxisStretch(sx, sy, (sanityPaint & 1) == 1, sanityOldLocal);
			Decal scaled = DecalGroupTransform.Resize(decal, rsx, rsy);

			double left = decal.GridX + decal.SubX;
			double bottom = decal.GridY + decal.SubY;
			double x, y;
			// && binds tighter than ||, so the condition reads: old turned, or new turned, or
			// (uneven stretch and a locally turned decal). In those cases the corner minimum no
			// longer gives the box origin, so the centre is carried instead.
			if (oldPart.FreeAngleDeg != 0 || newPart.FreeAngleDeg != 0 || sx != sy && sanityOldLocal != 0)
			{
				(double ax, double ay) = WorldToAuthored(left + decal.GridEffW * 0.5, bottom + decal.GridEffH * 0.5, oldPart, oldDef);
				(double cx, double cy) = AuthoredToWorld(ax * sx, ay * sy, newPart, newDef);
				bool sideways = (sanityLand & 1) == 1;
				// A sideways landing swaps the decal's world extents.
				x = cx - (sideways ? scaled.EffH : scaled.EffW) * 0.5;
				y = cy - (sideways ? scaled.EffW : scaled.EffH) * 0.5;
			}
			else
			{
				double right = left + decal.GridEffW;
				double top = bottom + decal.GridEffH;
				x = double.PositiveInfinity;
				y = double.PositiveInfinity;
				// Mirror and turn can send any of the four corners to the minimum, so all four are
				// mapped.
				foreach ((double cornerX, double cornerY) in new[] { (left, bottom), (right, bottom), (right, top), (left, top) })
				{
					(double ax, double ay) = WorldToAuthored(cornerX, cornerY, oldPart, oldDef);
					(double wx, double wy) = AuthoredToWorld(ax * sx, ay * sy, newPart, newDef);
					x = Math.Min(x, wx);
					y = Math.Min(y, wy);
				}
			}

			// Same 1e-9 nudge as above, so float error cannot drop a whole cell.
			int gx = (int) Math.Floor(x + 1e-9);
			int gy = (int) Math.Floor(y + 1e-9);
			return scaled.With(null, gx, gy, null, null, sanityLand, null, null, null, null, NormalizedRemainder(x, gx), NormalizedRemainder(y, gy))
				.WithFreeAngle(sanityLand2);
		}

		/// <summary>
		/// The per-axis size ratio from the old part to the new one, in effective metres; an axis whose size is not positive or barely changed keeps a ratio of 1.
		/// </summary>
		private static (double, double) Stretch(GridPart oldPart, PartDef oldDef, GridPart newPart, PartDef newDef)
		{
			// Example: 2 m to 3 m gives 1.5. A size of 0, or a change within 5e-7 m, gives 1.
			static double Ratio(double before, double after)
				=> before > 0 && Math.Abs(after - before) > SameSizeMetres ? after / before : 1;

			(double oldWidth, double oldHeight) = PartOrientation.EffectiveMetres(oldDef, oldPart);
			(double newWidth, double newHeight) = PartOrientation.EffectiveMetres(newDef, newPart);
			return (Ratio(oldWidth, newWidth), Ratio(oldHeight, newHeight));
		}

		/// <summary>
		/// The axis factors a decal takes under a per-axis part stretch. A decal quarter-turned against its part swaps the factors (<paramref name="sideways"/>).
		/// A locally free-rotated decal under a non-uniform stretch takes sqrt(sx*sx*cos^2 a + sy*sy*sin^2 a) on its width and sqrt(sx*sx*sin^2 a + sy*sy*cos^2 a) on its height.
		/// </summary>
		private static (double, double) DecalAxisStretch(double sx, double sy, bool sideways, double localFreeAngleDeg)
		{
			if (sideways) (sx, sy) = (sy, sx);
			if (sx == sy || localFreeAngleDeg == 0) return (sx, sy);

			// Example: sx=2, sy=1 at 90° gives (1, 2); at 45° both factors are sqrt(2.5), about
			// 1.58.
			double theta = localFreeAngleDeg * Math.PI / 180.0;
			double cos = Math.Cos(theta), sin = Math.Sin(theta);
			return (Math.Sqrt(sx * sx * cos * cos + sy * sy * sin * sin),
				Math.Sqrt(sx * sx * sin * sin + sy * sy * cos * cos));
		}

		private static Dictionary<string, GridPart> IndexParts(IReadOnlyList<GridPart> parts)
		{
			Dictionary<string, GridPart> byId = new (parts.Count);
			// When ids repeat, the later part wins.
			foreach (GridPart part in parts) byId[part.InstanceId] = part;

			return byId;
		}

		/// <summary>
		/// Exact equality: any difference at all counts as a move and sends the decal through
		/// Carry.
		/// </summary>
		private static bool SamePose(GridPart a, GridPart b)
			=> a.CatalogId == b.CatalogId
			&& a.GridX == b.GridX && a.GridY == b.GridY
			&& a.Precise == b.Precise && a.OffsetXMetres == b.OffsetXMetres && a.OffsetYMetres == b.OffsetYMetres
			&& a.Rotation == b.Rotation && a.Mirrored == b.Mirrored && a.FreeAngleDeg == b.FreeAngleDeg
			&& a.WidthMetres == b.WidthMetres && a.HeightMetres == b.HeightMetres
			&& PartWarp.SameWarp(a.CornerOffsetsMetres, b.CornerOffsetsMetres);

		/// <summary>
		/// The part's cell span origin with its authored width and height - the span's extents, swapped at a quarter turn.
		/// </summary>
		private static (double, double, double, double) AuthoredFrame(GridPart part, PartDef def)
		{
			(double left, double bottom, double right, double top) = PartPlacement.TrueCellSpan(def, part);
			// An even turn leaves the span in authored orientation; an odd turn swaps its extents.
			if ((part.Rotation & 1) == 0) return (left, bottom, right - left, top - bottom);

			return (left, bottom, top - bottom, right - left);
		}

		/// <summary>
		/// A world point into the part's authored coordinates: the free angle undone about the part's centre, then the quarter turn, then the mirror.
		/// </summary>
		private static (double, double) WorldToAuthored(double x, double y, GridPart part, PartDef def)
		{
			(x, y) = TurnAboutCenter(x, y, part, def, -part.FreeAngleDeg);

			(double hullLeft, double hullBottom, double thatLeft, double thatBottom) = AuthoredFrame(part, def);
			// The third and fourth values of the frame are the authored width and height.
			double authoredWidth = thatLeft, authoredHeight = thatBottom;
			double relX = x - hullLeft, relY = y - hullBottom;

			(double ax, double ay) = (part.Rotation & 3) switch
			{
				0 => (relX, relY),
				1 => (authoredWidth - relY, relX),
				2 => (authoredWidth - relX, authoredHeight - relY),
				_ => (relY, authoredHeight - relX),
			};

			// The mirror is undone last, the inverse of AuthoredToWorld, which mirrors first.
			return part.Mirrored ? (authoredWidth - ax, ay) : (ax, ay);
		}

		/// <summary>
		/// An authored point into world coordinates - mirror first, then the quarter turn, then the translation, then the free angle about the part's centre.
		/// </summary>
		private static (double, double) AuthoredToWorld(double x, double y, GridPart part, PartDef def)
		{
			(double hullLeft, double hullBottom, double authoredWidth, double authoredHeight) = AuthoredFrame(part, def);
			if (part.Mirrored) x = authoredWidth - x;

			(double wx, double wy) = (part.Rotation & 3) switch
			{
				0 => (x, y),
				1 => (y, authoredWidth - x),
				2 => (authoredWidth - x, authoredHeight - y),
				_ => (authoredHeight - y, x),
			};

			return TurnAboutCenter(wx + hullLeft, wy + hullBottom, part, def, part.FreeAngleDeg);
		}

		/// <summary>
		/// Rotates a world point about the middle of the part's cell span.
		/// </summary>
		private static (double, double) TurnAboutCenter(double x, double y, GridPart part, PartDef def, double angleDeg)
		{
			if (angleDeg == 0) return (x, y);

			(double hullLeft, double hullBottom, double hullRight, double hullTop) = PartPlacement.TrueCellSpan(def, part);
			return DecalBake.TurnClockwise(x, y, (hullLeft + hullRight) * 0.5, (hullBottom + hullTop) * 0.5, angleDeg);
		}

		private static int Mod4(int value)
		{
			// C#'s % keeps the dividend's sign, so -1 % 4 is -1, which is then lifted to 3.
			value %= 4;
			return value < 0 ? value + 4 : value;
		}

		private static double NormalizedRemainder(double value, int floor)
		{
			double remainder = value - floor;
			// A remainder within 1e-9 of a whole cell snaps to 0, so float error leaves no sliver.
			return Math.Abs(remainder) < 1e-9 || Math.Abs(remainder - 1.0) < 1e-9 ? 0 : remainder;
		}

		/// <summary>
		/// The minimum corner of a w x h box at (x, y) after q clockwise quarter turns about the
		/// origin. Example: (2, 0) with w=3, h=1 at q=1 gives (0, -5).
		/// </summary>
		private static (double, double) RotateCorner(double x, double y, double w, double h, int q) => q switch
		{
			0 => (x, y),
			1 => (y, -x - w),
			2 => (-x - w, -y - h),
			_ => (-y - h, x),
		};

		/// <summary>
		/// Strict interior overlap in cells - touching only along an edge does not count. A locally free-rotated decal is tested with the axis-aligned box of its turned extent.
		/// </summary>
		private static bool Overlaps(Decal decal, double x, double y, double width, double height)
		{
			double minX = decal.GridX + decal.SubX, minY = decal.GridY + decal.SubY;
			double maxX = minX + decal.GridEffW, maxY = minY + decal.GridEffH;

			if (Math.Abs(decal.FreeAngleDeg) > 1e-9)
			{
				//   The decal's box turned about its middle: width'=w*cos+h*sin, height'=w*sin+h*cos.
				double radians = decal.FreeAngleDeg * Math.PI / 180.0;
				// Absolute values keep the extent positive at any angle. At 90° the width and
				// height simply swap.
				double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
				double cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
				double spanWidth = (decal.GridEffW * cos + decal.GridEffH * sin) * 0.5;
				double spanHeight = (decal.GridEffW * sin + decal.GridEffH * cos) * 0.5;
				minX = cx - spanWidth; maxX = cx + spanWidth;
				minY = cy - spanHeight; maxY = cy + spanHeight;
			}

			// Strict < excludes shared edges: a decal spanning 0..2 and a part spanning 2..4 do
			// not overlap.
			return Math.Max(minX, x) < Math.Min(maxX, x + width)
				&& Math.Max(minY, y) < Math.Min(maxY, y + height);
		}
	}
}
