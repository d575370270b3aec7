/*
 * Splits a part's decals into two lists: the left copies each decal unchanged, the right mirrors
 * each one across the right half, and every copy is clipped at the part's right edge.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Decal
{
	public static class FairingDecalSplit
	{
		public static (IReadOnlyList<PartDecal> Left, IReadOnlyList<PartDecal> Right) Split(
			GridPart p, double authoredWidthCells, double? leftWidthCells = null)
		{
			if (p.Decals.Count == 0)
				return (Array.Empty<PartDecal>(), Array.Empty<PartDecal>());

			// Without a given width, the left half takes the floor of half: 5 cells gives 2 left,
			// 3 right.
			double leftWidth = leftWidthCells ?? Math.Floor(authoredWidthCells / 2);
			double rightWidth = authoredWidthCells - leftWidth;
			var left = new List<PartDecal>(p.Decals.Count);
			var right = new List<PartDecal>(p.Decals.Count);
			foreach (var dec in p.Decals) {
				left.Add(new PartDecal(dec) { ClipAtPartRightEdge = true });
				// Mirrors the decal's box across the right half: with halves 2 and 3, a one-cell
				// decal at 2.5 lands at 1.5.
				double origin = rightWidth - (dec.LocalX + dec.SubX - leftWidth) - dec.GridEffW;
				long whole = (long)Math.Floor(origin);
				right.Add(new PartDecal(dec) {
					LocalX = whole, SubX = origin - whole,
					Rotation = (4 - dec.Rotation) & 3,
					FreeAngleDeg = -dec.FreeAngleDeg,
					MirrorX = !dec.MirrorX,
					MirrorAssetOffsetX = !dec.MirrorAssetOffsetX,
					ClipAtPartRightEdge = true
				});
			}
			return (left, right);
		}
	}
}
