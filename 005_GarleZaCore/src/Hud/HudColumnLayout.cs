using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// Lays windows out in columns inside an area. Column 0 sits at the area's edge and further
/// columns run inward toward the inner limit; every placed window becomes an obstacle for the
/// ones that follow.
///
/// A window that does not fit at its own height in any column may be shortened toward its
/// floor where a run allows it, may spill to the area's other edge, and otherwise lands in
/// the tallest free run down the columns.
public static class HudColumnLayout {
	// How far a run may fall short of a shortened window and still take it.
	private const double Slack = .5;

	/// The share of the area's height a shortened window keeps at least, when its floor is
	/// lower than that.
	public const double ShrinkRoomShare = .35;

	/// Windows taller than this share of the area may be shortened toward their floors inside
	/// a column.
	public const double LongWindowShare = .5;

	[ThreadStatic] private static List<HudRect> _blockers;

	/// Places every window in the columns at the shared width and returns the number of
	/// windows that no column held at its own height.
	public static int Stack(IReadOnlyList<double> heights, double width, bool fromRight, HudRect area,
		double gap, double innerLimit, IReadOnlyList<HudRect> obstacles, List<HudRect> into,
		bool spillToOtherEdge = false, IReadOnlyList<double> minHeights = null,
		IReadOnlyList<HudRect> keepClear = null) {
		into.Clear();
		var overflown = 0;
		if (heights.Count == 0) return overflown;

		var blockers = _blockers ??= new List<HudRect>();
		blockers.Clear();
		// The caller's obstacles are copied, so placed windows block later ones without changing
		// the caller's list.
		for (var i = 0; i < obstacles.Count; i++) blockers.Add(obstacles[i]);

		var columns = ColumnCount(width, fromRight, area, gap, innerLimit);
		var columnY = new double[columns];
		System.Array.Fill(columnY, area.Y);
		var firstColumn = 0;
		// The spill stack runs at the edge opposite column 0.
		var spillX = fromRight ? area.X : area.Right - width;
		var spillCursor = area.Y;

		// Every rect the column hands back becomes an obstacle for the windows that follow.
		void Place(HudRect rect) {
			into.Add(rect);
			blockers.Add(rect);
		}
		// Stacks the window down the area's other edge, if it still fits there.
		bool TrySpill(double height) {
			var y = Below(spillX, spillCursor, width, height, gap, blockers);
			if (y + height > area.Bottom) return false;
			Place(new HudRect(spillX, y, width, height));
			spillCursor = y + height + gap;
			return true;
		}

		for (var i = 0; i < heights.Count; i++) {
			var height = heights[i];
			var placed = false;
			// Only a long window with a floor may be shortened inside a column.
			var shrinks = minHeights != null && i < minHeights.Count && height > area.Height * LongWindowShare;
			var min = shrinks ? Math.Min(height, Math.Max(0, minHeights[i])) : height;
			// Area 1000, height 700, floor 200: squeezed = min(700, max(200, 350)) = 350.
			var squeezed = Math.Min(height, Math.Max(min, area.Height * ShrinkRoomShare));
			// Starting at firstColumn means a later window never returns to an earlier column.
			for (var c = firstColumn; c < columns; c++) {
				// Before the second column, the area's other edge gets a chance.
				if (c == 1 && spillToOtherEdge && TrySpill(height)) {
					placed = true;
					break;
				}
				var columnX = ColumnX(c, width, fromRight, area, gap);
				var y = Below(columnX, columnY[c], width, height, gap, blockers);
				if (y + height <= area.Bottom) {
					Place(new HudRect(columnX, y, width, height));
					firstColumn = c;
					columnY[c] = y + height + gap;
					placed = true;
					break;
				}
				// The window does not fit here, but a shortened form may: it takes the run it
				// lands in, up to its own height, when the run holds at least the squeezed size.
				if (!shrinks) continue;
				y = Below(columnX, columnY[c], width, squeezed, gap, blockers);
				RunEnd(columnX, y, width, gap, area, blockers, out var end, out _);
				// With Slack 0.5, a run of 349.5 still takes a window squeezed to 350.
				if (end - y + Slack < squeezed) continue;
				var shortened = Math.Min(height, end - y);
				Place(new HudRect(columnX, y, width, shortened));
				firstColumn = c;
				columnY[c] = y + shortened + gap;
				placed = true;
				break;
			}
			// A single column still has the other edge to spill to.
			if (!placed && columns == 1 && spillToOtherEdge && TrySpill(height)) placed = true;
			if (!placed) {
				overflown++;
				// The tallest free run down any column, scanning past each obstacle in turn.
				var bestColumn = 0;
				var bestY = area.Y;
				// MinValue lets the first run win even when its length is negative.
				var bestRun = double.MinValue;
				for (var c = 0; c < columns; c++) {
					var x = ColumnX(c, width, fromRight, area, gap);
					var top = columnY[c];
					// The pass limit bounds the scan. Each pass jumps past the obstacle that ended
					// the previous run.
					for (var pass = 0; pass <= blockers.Count; pass++) {
						var runY = Below(x, top, width, 0, gap, blockers);
						var overlapped = RunEnd(x, runY, width, gap, area, blockers, out var runEnd, out var past);
						if (runEnd - runY > bestRun) {
							bestRun = runEnd - runY;
							bestY = runY;
							bestColumn = c;
						}
						// Stops when no obstacle ended the run or the scan has reached the area's
						// bottom.
						if (!overlapped || runY >= area.Bottom) break;
						top = past;
					}
				}
				// A window with a floor is cut to the run, never below its floor, and kept
				// inside the area.
				var hasFloor = minHeights != null && i < minHeights.Count;
				var floor = hasFloor ? Math.Min(height, Math.Max(0, minHeights[i])) : height;
				var fitted = hasFloor ? Math.Min(height, Math.Max(floor, bestRun)) : height;
				var landY = hasFloor ? Math.Max(area.Y, Math.Min(bestY, area.Bottom - fitted)) : bestY;
				var landX = ColumnX(bestColumn, width, fromRight, area, gap);
				if (hasFloor && keepClear != null) {
					// It also stays above any keep-clear rect below it in its column, lifted
					// first and then cut, never below its floor.
					var limit = area.Bottom;
					for (var k = 0; k < keepClear.Count; k++) {
						var r = keepClear[k];
						// Only keep-clear rects within a gap of the column horizontally, and
						// reaching below landY, limit it.
						if (landX < r.Right + gap && landX + width > r.X - gap && r.Bottom > landY)
							limit = Math.Min(limit, r.Y - gap);
					}
					if (landY + fitted > limit) {
						landY = Math.Max(area.Y, limit - fitted);
						// The floor wins over the limit, so the window may still reach past it.
						fitted = Math.Max(floor, Math.Min(fitted, limit - landY));
					}
				}
				Place(new HudRect(landX, landY, width, fitted));
				columnY[bestColumn] = landY + fitted + gap;
			}
		}
		return overflown;
	}

	/// The end of the free run starting at `y` in a column: the top of the nearest obstacle
	/// below it less the gap, or the area's bottom when there is none. `pastEnd` is where the
	/// air below that obstacle begins. Returns whether an obstacle ended the run.
	private static bool RunEnd(double x, double y, double width, double gap, HudRect area,
		IReadOnlyList<HudRect> obstacles, out double end, out double pastEnd) {
		end = area.Bottom;
		pastEnd = area.Bottom;
		var overlapped = false;
		for (var i = 0; i < obstacles.Count; i++) {
			var o = obstacles[i];
			// Only obstacles whose gap-padded top lies at or below y can end the run. Of those,
			// the nearest one wins.
			if (x < o.Right + gap && x + width > o.X - gap &&
				o.Y - gap >= y && o.Y - gap < end) {
				end = o.Y - gap;
				pastEnd = o.Bottom + gap;
				overlapped = true;
			}
		}
		return overlapped;
	}

	/// How many columns of the given width fit between the area's edge and the inner limit.
	public static int ColumnCount(double width, bool fromRight, HudRect area, double gap,
		double innerLimit) {
		// A zero or negative width gets one column.
		if (width <= 0) return 1;
		var span = fromRight ? area.Right - innerLimit : innerLimit - area.X;
		// Span 500, width 150, gap 10: 510 / 160 = 3.18, so 3 columns (3·150 + 2·10 = 470).
		return Math.Max(1, (int)Math.Floor((span + gap) / (width + gap)));
	}

	public static double ColumnX(int index, double width, bool fromRight, HudRect area, double gap) =>
		fromRight ? area.Right - width - index * (width + gap) : area.X + index * (width + gap);

	/// The first y at or below `y` where a rect of this size clears every obstacle by the gap.
	public static double Below(double x, double y, double width, double height, double gap,
		IReadOnlyList<HudRect> obstacles) {
		// Repeated because moving below one obstacle can meet another already checked. At most one
		// pass more than there are obstacles.
		for (var pass = 0; pass <= obstacles.Count; pass++) {
		var moved = false;
		for (var i = 0; i < obstacles.Count; i++) {
			var o = obstacles[i];
			if (x < o.Right + gap && x + width > o.X - gap &&
				y < o.Bottom + gap && y + height > o.Y - gap) {
				y = o.Bottom + gap;
				moved = true;
			}
		}
		if (!moved) break;
		}
		return y;
	}

	/// Moves the rect, keeping its size, so that it lies inside the area where it can.
	public static HudRect ClampInto(HudRect rect, HudRect area) {
		// A rect wider or taller than the area aligns with the area's left or top edge.
		var x = Math.Max(area.X, Math.Min(rect.X, area.Right - rect.Width));
		var y = Math.Max(area.Y, Math.Min(rect.Y, area.Bottom - rect.Height));
		return rect.At(x, y);
	}
}
