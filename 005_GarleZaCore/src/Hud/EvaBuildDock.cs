using System;

namespace GarleZa.Core.Hud;

/// How the keys are drawn while the build pad is up: as a dock beside the pad, or stacked
/// with it when the keys go above.
public static class EvaBuildDock {
	/// The key grid beside or above a pad: one column of keys beside it, or up to two keys
	/// per row above it, with as many rows as those need.
	public static (int columns, int rows) KeyGrid(int keyCount, int padRows, bool keysAbove = false) {
		if (keyCount <= 0) return (0, 0);
		if (keysAbove) {
			// Above the pad there are at most two keys per row, rounded up. Five keys give 2
			// columns by 3 rows.
			var columns = Math.Min(keyCount, 2);
			return (columns, (keyCount + columns - 1) / columns);
		}
		return (1, keyCount);
	}

	/// The outer size of the column while the pad is up: the pad's footprint, and the key
	/// grid beside it – or stacked with it when the keys go above.
	public static (double width, double height) Size(int padColumns, int padRows, double cell, int keyCount, double key, double gap, bool keysAbove = false) {
		var padWidth = padColumns * cell;
		var padHeight = padRows * cell;
		var (columns, rows) = KeyGrid(keyCount, padRows, keysAbove);
		// With no keys there is also no gap, and the size is the pad alone.
		if (columns == 0) return (padWidth, padHeight);
		var gridWidth = columns * key + (columns - 1) * gap;
		var gridHeight = rows * key + (rows - 1) * gap;
		// Above: the widths overlap and the heights add across one gap. Beside: the widths add
		// across one gap and the taller part sets the height.
		return keysAbove
			? (Math.Max(padWidth, gridWidth), padHeight + gap + gridHeight)
			: (padWidth + gap + gridWidth, Math.Max(padHeight, gridHeight));
	}
}
