/*
 * Works out, for each fairing shell body in a blueprint, how far its top and bottom ends are
 * pinched inward so that it slopes toward the fairing parts it touches, and returns the results
 * keyed by part instance id. Resolve memoizes a whole-blueprint pass; that pass compiles the
 * blueprint into chunks and resolves each chunk through a second memo. For each part, a committed
 * detached taper is used as it stands. Otherwise the contacts on its local top and bottom faces
 * are measured in cells, corrected for widths that are not whole cells, and turned into a
 * TankTaper with world corners and an area ratio.
 */
using System;
using System.Collections.Generic;

using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Assemblies;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Visual taper for fairing shell bodies that slope toward the fairing parts they touch.</summary>
public static class FairingVisualTaperResolver
{
	/// <summary>
	/// One grid cell is 0.2 m, so cell counts from the contact graph become metre insets by
	/// multiplying by this.
	/// </summary>
	private const double MetresPerCell = 0.2;

	/// <summary>
	/// Faces are numbered clockwise from the top, so adding a count of quarter turns and masking
	/// with 3 rotates a face direction.
	/// </summary>
	private const int FaceTop = 0;
	private const int FaceRight = 1;
	private const int FaceBottom = 2;
	private const int FaceLeft = 3;

	private const int Rotation90 = 1;
	private const int Rotation180 = 2;
	private const int Rotation270 = 3;

	private static readonly BlueprintMemo<Dictionary<string, TankTaper>> Cache =
		new BlueprintMemo<Dictionary<string, TankTaper>>(Compute);
	private static readonly BlueprintMemo<Dictionary<string, TankTaper>> ChunkCache =
		new BlueprintMemo<Dictionary<string, TankTaper>>(ComputeChunk);
	/// <summary>
	/// Held once, so every probe call receives the same predicate: a neighbour counts only if it is
	/// a fairing part.
	/// </summary>
	private static readonly Func<PartDef, bool> IsFairingDef = def => def.Category == PartCategory.Fairing;

	public static Dictionary<string, TankTaper> Resolve(GridBlueprint blueprint) => Cache.Get(blueprint);

	private static Dictionary<string, TankTaper> Compute(GridBlueprint blueprint)
	{
		if (blueprint.Parts.Count == 0)
		{
			return new Dictionary<string, TankTaper>();
		}
		Assembly assembly = AssemblyCompiler.Compile(blueprint);
		// With at most one chunk, the whole blueprint goes through the per-chunk path. Otherwise
		// each chunk is resolved alone and merged by instance id, and a later chunk's entry
		// replaces an earlier one with the same key.
		if (assembly.Chunks.Count <= 1)
		{
			return ResolveChunk(blueprint);
		}
		Dictionary<string, TankTaper> merged = new Dictionary<string, TankTaper>();
		for (int chunkIndex = 0; chunkIndex < assembly.Chunks.Count; chunkIndex++)
		{
			foreach (KeyValuePair<string, TankTaper> kv in ResolveChunk(assembly.Chunks[chunkIndex]))
			{
				merged[kv.Key] = kv.Value;
			}
		}
		return merged;
	}

	private static Dictionary<string, TankTaper> ResolveChunk(GridBlueprint blueprint) => ChunkCache.Get(blueprint);

	private static Dictionary<string, TankTaper> ComputeChunk(GridBlueprint blueprint)
	{
		BlueprintContactGraph graph = BlueprintContactGraph.Of(blueprint);
		Dictionary<string, TankTaper> byInstanceId = new Dictionary<string, TankTaper>();
		for (int index = 0; index < graph.Parts.Count; index++)
		{
			GridPart part = graph.Parts[index].Part;
			PartDef? def = graph.Parts[index].Def;
			if (def == null || !IsFairingShellBody(def))
			{
				continue;
			}
			// A committed taper is rebuilt as given, ahead of the disabled and warped checks, so a
			// part still carries it even when either flag is set.
			FairingTaperInsets? commit = part.DetachedFairingTaper;
			if (commit != null)
			{
				FairingTaperInsets k = commit.Value;
				byInstanceId[part.InstanceId] = BuildTaper(part, def, k.TopLeft, k.TopRight, k.BottomLeft, k.BottomRight);
				continue;
			}
			if (part.TaperDisabled || part.Warped)
			{
				continue;
			}

			// Mirroring and rotation decide which world side the part's own top and bottom face,
			// and contacts are recorded by world side.
			int topDir = WorldDirOfLocalFace(part.Rotation, part.Mirrored, FaceTop);
			int bottomDir = WorldDirOfLocalFace(part.Rotation, part.Mirrored, FaceBottom);
			(double topLeft, double topRight, bool exactTop) = ProbeFace(part, def, graph, index, topDir);
			(double bottomLeft, double bottomRight, bool exactBottom) = ProbeFace(part, def, graph, index, bottomDir);
			bool halfShell = FairingHalves.IsHalf(def);
			if (halfShell)
			{
				// A half shell has no right-hand slope. It is zeroed here so the all-zero check
				// can skip it, and again after the width adjustment, which can raise a zero right
				// inset when the difference is negative.
				topRight = 0;
				bottomRight = 0;
			}
			if (topLeft <= 0 && topRight <= 0 && bottomLeft <= 0 && bottomRight <= 0)
			{
				continue;
			}
			(double effW, double _) = PartOrientation.EffectiveMetres(def, part);
			long faceLen = PartOrientation.EffectiveCells(def, part).Item1;
			// Exact probe results are already in metres; only cell-counted insets need the width
			// correction.
			if (!exactTop && (topLeft > 0 || topRight > 0))
			{
				(double left, double right) = AdjustInsetsForExactWidth(part, faceLen, effW, topLeft, topRight);
				topLeft = left;
				topRight = right;
			}
			if (!exactBottom && (bottomLeft > 0 || bottomRight > 0))
			{
				(double left, double right) = AdjustInsetsForExactWidth(part, faceLen, effW, bottomLeft, bottomRight);
				bottomLeft = left;
				bottomRight = right;
			}
			if (halfShell)
			{
				topRight = 0;
				bottomRight = 0;
			}
			if (topLeft + topRight >= effW || bottomLeft + bottomRight >= effW)
			{
				// An end pinched to nothing is left untapered.
				continue;
			}
			byInstanceId[part.InstanceId] = BuildTaper(part, def, topLeft, topRight, bottomLeft, bottomRight);
		}
		return byInstanceId;
	}

	/// <summary>
	/// Where the part's width is not a whole number of cells, the insets measured in cells are off
	/// by the difference; it is taken off the inset at the far end of the sweep, depending on the
	/// part's rotation and mirroring, and neither inset goes below zero.
	/// </summary>
	private static (double Left, double Right) AdjustInsetsForExactWidth(
		GridPart part, long faceLen, double effW, double left, double right)
	{
		// Example: a 5-cell face spans 1.0 m, so with an effective width of 0.9 m the difference
		// is 0.1. For rotation 0 without mirroring, reversed is true and 0.1 comes off the right
		// inset.
		double diff = faceLen * MetresPerCell - effW;
		if (Math.Abs(diff) < 1e-9)
		{
			return (left, right);
		}
		int rotation = part.Rotation & 3;
		bool reversed = (rotation == 0 || rotation == 3) != part.Mirrored;
		if (reversed)
		{
			right -= diff;
		}
		else
		{
			left -= diff;
		}
		return (Math.Max(0, left), Math.Max(0, right));
	}

	/// <summary>Insets of one face: the part of it that touches other fairing parts, measured along the sweep.</summary>
	private static (double Left, double Right, bool Exact) ProbeFace(GridPart part, PartDef def,
		BlueprintContactGraph graph, int partIndex, int worldDir)
	{
		if (TaperFaceProbe.NeedsExact(part, graph, partIndex, worldDir, IsFairingDef))
		{
			(double left, double right) = TaperFaceProbe.Exact(part, def, graph, partIndex, worldDir, IsFairingDef);
			return (left, right, true);
		}

		long cells = PartOrientation.EffectiveCells(def, part).Item1;
		// The first index starts past the end and the last before the start, so after the loop
		// first > last means no fairing contact was found on this face.
		long first = cells;
		long last = -1;
		foreach (int ci in graph.ContactIndicesForPart(partIndex))
		{
			BlueprintContactGraph.Contact contact = graph.Contacts[ci];
			// Only face contacts count; overlapping parts and contacts on other faces or with
			// non-fairing neighbours are ignored.
			if (contact.Overlap)
			{
				continue;
			}
			int other = -1;
			int mineFace = -1;
			if (contact.A == partIndex)
			{
				other = contact.B;
				mineFace = contact.AFace;
			}
			else if (contact.B == partIndex)
			{
				other = contact.A;
				mineFace = contact.BFace;
			}
			if (mineFace != worldDir || other < 0)
			{
				continue;
			}
			BlueprintContactGraph.PartInfo neighbour = graph.Parts[other];
			if (neighbour.Def == null || neighbour.Def.Category != PartCategory.Fairing)
			{
				continue;
			}
			// Top and bottom faces run along X and side faces along Y. The lo and hi values are
			// the shared span relative to this part's origin, with hi exclusive.
			bool horizontal = worldDir == FaceTop || worldDir == FaceBottom;
			long lo = horizontal
				? Math.Max(part.GridX, neighbour.Part.GridX) - part.GridX
				: Math.Max(part.GridY, neighbour.Part.GridY) - part.GridY;
			long hi = horizontal
				? Math.Min(part.GridX + graph.Parts[partIndex].Width, neighbour.Part.GridX + neighbour.Width) - part.GridX
				: Math.Min(part.GridY + graph.Parts[partIndex].Height, neighbour.Part.GridY + neighbour.Height) - part.GridY;
			if (lo >= hi)
			{
				continue;
			}
			// Both span ends are mapped into sweep order. Rotation or mirroring can reverse that
			// order, so min and max of the pair are taken.
			long fLo = ColToSweepIndex(part.Rotation, part.Mirrored, lo, cells);
			long fHi = ColToSweepIndex(part.Rotation, part.Mirrored, hi - 1, cells);
			first = Math.Min(first, Math.Min(fLo, fHi));
			last = Math.Max(last, Math.Max(fLo, fHi));
		}

		if (first > last)
		{
			return (0, 0, false);
		}

		// Example: a 5-cell face touched on sweep cells 1 to 3 gets 0.2 m from the left and (5 - 1
		// - 3) × 0.2 = 0.2 m from the right. The same names are used for either face.
		double topLeftInset = first * MetresPerCell;
		double topRightInset = (cells - 1 - last) * MetresPerCell;
		return (topLeftInset, topRightInset, false);
	}

	private static TankTaper BuildTaper(GridPart part, PartDef def, double topLeftInset, double topRightInset,
		double bottomLeftInset, double bottomRightInset)
	{
		(double widthMetres, double heightMetres) = PartOrientation.EffectiveMetres(def, part);
		double halfW = widthMetres * 0.5;
		double halfH = heightMetres * 0.5;
		// The corners are in local metres around the part's centre, with y up, before rotation and
		// mirroring.
		Vec2D tl = new Vec2D(-halfW + topLeftInset, halfH);
		Vec2D tr = new Vec2D(halfW - topRightInset, halfH);
		Vec2D bl = new Vec2D(-halfW + bottomLeftInset, -halfH);
		Vec2D br = new Vec2D(halfW - bottomRightInset, -halfH);
		// Example: a 1 × 2 m body with 0.2 m top insets on each side has a 0.6 m top, so its area
		// is (0.6 + 1) / 2 × 2 = 1.6 and AreaRatio is 0.8. If either area is zero, the ratio falls
		// back to 1.
		double areaFull = ShoelaceArea([bl, br, tr, tl]);
		double fullRect = widthMetres * heightMetres;
		return new TankTaper
		{
			TopLeftInset = topLeftInset,
			TopRightInset = topRightInset,
			BottomLeftInset = bottomLeftInset,
			BottomRightInset = bottomRightInset,
			CellInsets = TankTaperResolver.CellInsetsOf(part, def, topLeftInset, topRightInset, bottomLeftInset, bottomRightInset),
			TopLeftWorld = ToWorld(part, def, tl),
			TopRightWorld = ToWorld(part, def, tr),
			BottomLeftWorld = ToWorld(part, def, bl),
			BottomRightWorld = ToWorld(part, def, br),
			AreaRatio = fullRect > 0 && areaFull > 0 ? areaFull / fullRect : 1,
		};
	}

	public static bool CanAutoTaper(PartDef def, GridPart part) => IsFairingShellBody(def) && !part.Warped;

	private static bool IsFairingShellBody(PartDef def)
	{
		// A shell body is a fairing part whose id contains "body", matched with case-sensitive
		// ordinal comparison.
		return def.Category == PartCategory.Fairing && def.Id.Contains("body", StringComparison.Ordinal);
	}

	private static int WorldDirOfLocalFace(int rotation, bool mirrored, int localDir)
	{
		int local = localDir;
		if (mirrored)
		{
			// Mirroring swaps left and right only, so top and bottom keep their directions before
			// rotation is added.
			if (local == FaceRight) local = FaceLeft;
			else if (local == FaceLeft) local = FaceRight;
		}
		return (local + rotation) & 3;
	}

	private static long ColToSweepIndex(int rotation, bool mirrored, long col, long faceLen)
	{
		// Example: with faceLen 5, column 1 at a 90° turn without mirroring becomes sweep index 3.
		// Mirroring and a 90° or 180° turn each reverse the order, so together they cancel out.
		long sweep = mirrored ? faceLen - 1 - col : col;
		return (rotation == Rotation90 || rotation == Rotation180)
			? faceLen - 1 - sweep
			: sweep;
	}

	private static Vec2D ToWorld(GridPart part, PartDef def, Vec2D local)
	{
		Vec2D rotated = TransformLocalPoint(local.X, local.Y, part.Rotation, part.Mirrored);
		(double widthMetres, double heightMetres) = PartOrientation.EffectiveMetres(def, part);
		// Odd quarter turns swap width and height when the part's centre is placed from its
		// origin.
		bool swapped = (part.Rotation & 1) == 1;
		double effW = swapped ? heightMetres : widthMetres;
		double effH = swapped ? widthMetres : heightMetres;
		double cx = part.OriginXMetres + effW * 0.5;
		double cy = part.OriginYMetres + effH * 0.5;
		return new Vec2D(rotated.X + cx, rotated.Y + cy);
	}

	private static Vec2D TransformLocalPoint(double x, double y, int rotation, bool mirrored)
	{
		if (mirrored)
		{
			x = -x;
		}
		// Mirroring negates x first; each case then turns the point by the given number of quarter
		// turns, for example (x, y) to (y, -x) for 90°.
		return (rotation & 3) switch
		{
			Rotation90 => new Vec2D(y, -x),
			Rotation180 => new Vec2D(-x, -y),
			Rotation270 => new Vec2D(-y, x),
			_ => new Vec2D(x, y),
		};
	}

	private static double ShoelaceArea(IReadOnlyList<Vec2D> verts)
	{
		double sum = 0;
		for (int i = 0; i < verts.Count; i++)
		{
			Vec2D p = verts[i];
			Vec2D q = verts[(i + 1) % verts.Count];
			sum += p.X * q.Y - q.X * p.Y;
		}
		// The absolute value makes the result independent of vertex winding.
		return Math.Abs(sum) * 0.5;
	}
}
