using System;

namespace GarleZa.Core.Hud;

/// Lays the EVA action keys out in columns: the order they are drawn in, which of them are
/// shown, and the arithmetic for how many stand in a column. The widths and heights are
/// arithmetic rather than measurements, so every routine that lays out or sizes the column
/// gets the same answer.
public static class EvaActionColumn {
	/// The order the keys are drawn in, the build key first.
	public static readonly EvaActionKey[] Order = new[] {
		EvaActionKey.Build, EvaActionKey.Clip, EvaActionKey.Board, EvaActionKey.TakeRock,
		EvaActionKey.ThrowRock, EvaActionKey.PlantFlag, EvaActionKey.GrabRock
	};

	/// One bit per key in the mask of shown keys.
	public static int Bit(EvaActionKey key) => 1 << (int)key;

	/// The key's place among the keys actually drawn – the number of drawn keys that precede
	/// it in Order.
	public static int IndexOf(EvaActionKey key, int shownMask) {
		// Counts only the drawn keys that come before this one. The key's own bit is never
		// counted, so the result is the same whether or not the key is shown.
		var shown = 0;
		for (var i = 0; i < Order.Length; i++) {
			if (Order[i] == key) return shown;
			if ((shownMask & Bit(Order[i])) != 0) shown++;
		}
		// A key that is not in Order lands after every drawn key.
		return shown;
	}

	/// How many keys stand one above another before a column wraps. The small tolerance keeps
	/// a height that fits a count exactly from flooring one key short.
	public static int KeysPerColumn(double height, double keyHeight, double gap) {
		// Written as !(keyHeight > 0) so that a NaN key height also falls back to one key.
		if (!(keyHeight > 0) || !double.IsFinite(height)) return 1;
		// Adding one gap to the height counts n keys against n gaps. Height 95, key 20, gap 5
		// gives 100 / 25 = 4 keys. A quotient that should be exactly whole but comes out just
		// under it is lifted by the tolerance.
		var perColumn = (int)Math.Floor((height + gap) / (keyHeight + gap) + 1e-9);
		return Math.Max(1, perColumn);
	}

	/// Which column and which row a position falls in.
	public static (int column, int row) Slot(int index, int perColumn) {
		// A zero or negative per-column count acts as 1, and a negative index acts as 0.
		var size = Math.Max(1, perColumn);
		var position = Math.Max(0, index);
		return (position / size, position % size);
	}

	/// How many columns hold `count` keys when each stands at most `perColumn` keys high.
	public static int Columns(int count, int perColumn) =>
		count <= 0 ? 0 : (count + Math.Max(1, perColumn) - 1) / Math.Max(1, perColumn);

	/// How many rows the fullest column holds.
	public static int Rows(int count, int perColumn) =>
		count <= 0 ? 0 : Math.Min(count, Math.Max(1, perColumn));

	/// How tall one column of `count` keys is, gap spans included.
	public static double Height(int count, int perColumn, double keyHeight, double gap) {
		var rows = Rows(count, perColumn);
		// Three rows of 20 with a gap of 5 give 3·20 + 2·5 = 70.
		return rows == 0 ? 0 : rows * keyHeight + (rows - 1) * gap;
	}
}
