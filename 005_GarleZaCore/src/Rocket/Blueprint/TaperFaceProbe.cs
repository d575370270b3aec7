/*
 * Works out how far each end of one face of a part should taper in, based on how much of that face
 * its touching neighbours cover. NeedsExact asks whether precise shaping applies, either because
 * the part is Precise or because one of its shaping neighbours on that face is. Exact takes the
 * combined stretch that those neighbours cover along the face and turns the bare stretch at each
 * end into an inset. ShapingNeighbour is the shared filter that both methods run on every contact
 * of the part.
 */
using System;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

internal static class TaperFaceProbe
{
	/// <summary>
	/// Clean snaps insets below this to zero, so tiny leftovers from rounding produce no taper.
	/// </summary>
	private const double MinInsetMetres = 1e-05;
	/// <summary>
	/// Only a fifth of each bare stretch becomes inset: if the part's own span is 0..2 and
	/// neighbours cover 0.5..2, the low inset is 0.5 × 0.2 = 0.1 and the high inset is 0.
	/// </summary>
	private const double OverlapInsetFlareFactor = 0.2;

	public static bool NeedsExact(GridPart part, BlueprintContactGraph graph, int partIndex,
		int worldDir, Func<PartDef, bool> shapes)
	{
		if (part.Precise)
			return true;
		var contacts = graph.ContactIndicesForPart(partIndex);
		for (int e = 0; e < contacts.Length; e++)
			if (ShapingNeighbour(graph, contacts[e], partIndex, worldDir, shapes) is { Part.Precise: true })
				return true;
		return false;
	}

	public static (double AnteriorX, double AnteriorZ) Exact(GridPart part, PartDef def,
		BlueprintContactGraph graph, int partIndex, int worldDir, Func<PartDef, bool> shapes)
	{
		var span = PartPlacement.TrueCellSpan(def, part);
		// Faces 0 and 2 run along X; faces 1 and 3 run along Y.
		bool horiz = worldDir is 0 or 2;
		double ownLat1 = horiz ? span.MinX : span.MinY, ownLat2 = horiz ? span.MaxX : span.MaxY;
		// Starts inverted, so overlap1 > overlap2 afterwards means no neighbour overlapped the
		// face at all.
		double overlap1 = double.PositiveInfinity, overlap2 = double.NegativeInfinity;
		var contacts = graph.ContactIndicesForPart(partIndex);
		for (int e = 0; e < contacts.Length; e++)
		{
			if (ShapingNeighbour(graph, contacts[e], partIndex, worldDir, shapes) is not { } n)
				continue;
			var nSpan = PartPlacement.TrueCellSpan(n.Def, n.Part);
			double n1 = horiz ? nSpan.MinX : nSpan.MinY, n2 = horiz ? nSpan.MaxX : nSpan.MaxY;
			double lo = Math.Max(ownLat1, n1), hi = Math.Min(ownLat2, n2);
			// Neighbours that overlap the face by 0.0001 or less, including ones that only touch
			// at a corner, are ignored.
			if (hi - lo <= 0.0001)
				continue;
			if (lo < overlap1)
				overlap1 = lo;
			if (hi > overlap2)
				overlap2 = hi;
		}
		// With no covering neighbour there is no taper on either side.
		if (overlap1 > overlap2)
			return (0, 0);
		double insetLow = Clean((overlap1 - ownLat1) * OverlapInsetFlareFactor);
		double insetHigh = Clean((ownLat2 - overlap2) * OverlapInsetFlareFactor);
		// Rotation 1 or 2 and mirroring each flip which world end maps to which anterior value, so
		// when both apply they cancel and the pair keeps its order.
		return part.Mirrored == (part.Rotation is 1 or 2)
			? (insetLow, insetHigh)
			: (insetHigh, insetLow);
	}

	private static double Clean(double insetMetres)
		=> insetMetres < MinInsetMetres ? 0 : PartPlacement.Quantize(insetMetres);

	/// <summary>
	/// Returns the part's neighbour across this contact only if the contact is not an overlap,
	/// involves this part, uses face index worldDir on this part's side, and joins parts in the
	/// same frame; the neighbour's Def must also pass the caller's shapes predicate.
	/// </summary>
	private static BlueprintContactGraph.PartInfo? ShapingNeighbour(BlueprintContactGraph graph,
		int contactIndex, int partIndex, int worldDir, Func<PartDef, bool> shapes)
	{
		var contact = graph.Contacts[contactIndex];
		if (contact.Overlap)
			return null;
		int otherIndex, otherFace;
		if (contact.A == partIndex)
		{
			otherIndex = contact.B;
			otherFace = contact.AFace;
		}
		else if (contact.B == partIndex)
		{
			otherIndex = contact.A;
			otherFace = contact.BFace;
		}
		else
			return null;
		if (otherFace != worldDir)
			return null;
		var other = graph.Parts[otherIndex];
		if (other.Part.FrameId != graph.Parts[partIndex].Part.FrameId)
			return null;
		return other.Def is not null && shapes(other.Def) ? other : null;
	}
}
