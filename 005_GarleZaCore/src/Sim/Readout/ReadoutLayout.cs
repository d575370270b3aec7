using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim.Readout
{
	// The player's readout configuration. A situation the player has not touched uses
	// ReadoutDefaults.
	//
	// Pure data, no IO.
	//
	// Revision counts every change.
	public sealed class ReadoutLayout
	{
		public int Revision { get; private set; }

		private readonly Dictionary<FlightSituation, List<ReadoutStat>> _custom = new();
		/// <summary>
		/// These starting values, ResetAll and IsDefault must agree, or a fresh layout will not
		/// count as default.
		/// </summary>
		private bool _enabled = true;
		private ReadoutFont _font;
		private int _sizePercent = 100;
		private int _opacityPercent = 100;
		private bool _backing;
		private bool _valueColors = true;

		public bool Enabled
		{
			get => _enabled;
			set => Set(ref _enabled, value);
		}

		public ReadoutFont Font
		{
			get => _font;
			set
			{
				if (_font == value) return;
				_font = value;
				Revision++;
			}
		}

		public int SizePercent
		{
			get => _sizePercent;
			// Clamped to 70–160 and snapped to 5-point steps: 83 becomes 85, 72 becomes 70, and
			// 200 becomes 160.
			set => Set(ref _sizePercent, Snap(value, MinSizePercent, MaxSizePercent, SizeStepPercent));
		}

		public int OpacityPercent
		{
			get => _opacityPercent;
			// Clamped to 40–100 and snapped to 5-point steps: 63 becomes 65, and 10 becomes 40.
			set => Set(ref _opacityPercent, Snap(value, MinOpacityPercent, MaxOpacityPercent, OpacityStepPercent));
		}

		public bool Backing
		{
			get => _backing;
			set => Set(ref _backing, value);
		}

		public bool ValueColors
		{
			get => _valueColors;
			set => Set(ref _valueColors, value);
		}

		/// <summary>
		/// Keeps the first occurrence of each known stat, in order, up to MaxRows, and ignores the
		/// rest. An empty sequence stores an empty list that hides every row, which is not the same
		/// as ResetRows. Revision rises even when nothing changed.
		/// </summary>
		public void SetRows(FlightSituation situation, IEnumerable<ReadoutStat> rows)
		{
			var rule = new List<ReadoutStat>();
			foreach (var stat in rows)
			{
				if (rule.Count >= MaxRows)
					break;
				// Unknown stats are dropped: there is nothing to draw.
				if (ReadoutCatalog.TryGet(stat, out _) && !rule.Contains(stat))
					rule.Add(stat);
			}

			_custom[situation] = rule;
			Revision++;
		}

		// Whether this number shows in every situation.
		public bool ShowsEverywhere(ReadoutStat stat, bool touchHud)
		{
			foreach (var situation in ReadoutCatalog.Situations)
				if (!Contains(RowsFor(situation, touchHud), stat)) return false;
			return true;
		}

		// Shows the number in every situation, or hides it everywhere. Whatever else a
		// situation shows stays put; full lists drop their last number to make room.
		// A situation that changes to exactly its defaults loses its customisation.
		public void SetEverywhere(ReadoutStat stat, bool shown, bool touchHud)
		{
			foreach (var situation in ReadoutCatalog.Situations)
			{
				var rows = RowsFor(situation, touchHud);
				if (Contains(rows, stat) == shown) continue;

				var trimmed = new List<ReadoutStat>(rows.Count + 1);
				foreach (var s in rows)
					if (s != stat) trimmed.Add(s);
				if (shown)
				{
					// A full list loses its last row, so the new stat always lands at the end.
					if (trimmed.Count >= MaxRows) trimmed.RemoveAt(trimmed.Count - 1);
					trimmed.Add(stat);
				}

				// A list equal to the defaults is dropped rather than stored, so that situation
				// keeps following ReadoutDefaults.
				if (SameRows(trimmed, ReadoutDefaults.RowsFor(situation, touchHud)))
					ResetRows(situation);
				else
					SetRows(situation, trimmed);
			}
		}

		private static bool SameRows(List<ReadoutStat> a, IReadOnlyList<ReadoutStat> b)
		{
			if (a.Count != b.Count) return false;
			for (int i = 0; i < a.Count; i++)
				if (a[i] != b[i]) return false;
			return true;
		}

		private static bool Contains(IReadOnlyList<ReadoutStat> rows, ReadoutStat stat)
		{
			for (int i = 0; i < rows.Count; i++)
				if (rows[i] == stat) return true;
			return false;
		}

		public void ResetRows(FlightSituation situation)
		{
			// Bumps Revision only when a customisation existed.
			if (_custom.Remove(situation))
				Revision++;
		}

		// Back to the untouched layout: default rows everywhere and the default look.
		public void ResetAll()
		{
			// Fields are written directly, so a reset bumps Revision exactly once, even when
			// nothing changed.
			_custom.Clear();
			_enabled = true;
			_font = ReadoutFont.Mono;
			_sizePercent = DefaultSizePercent;
			_opacityPercent = DefaultOpacityPercent;
			_backing = false;
			_valueColors = true;
			Revision++;
		}

		public const int MinSizePercent = 70;
		public const int DefaultSizePercent = 100;
		public const int MaxSizePercent = 160;
		public const int SizeStepPercent = 5;

		public const int MinOpacityPercent = 40;
		public const int DefaultOpacityPercent = 100;
		public const int MaxOpacityPercent = 100;
		public const int OpacityStepPercent = 5;

		public const int MaxRows = 12;

		/// <summary>
		/// One custom list serves both HUDs, and touchHud only picks which defaults apply. Later
		/// SetRows calls replace the stored list rather than edit it.
		/// </summary>
		public IReadOnlyList<ReadoutStat> RowsFor(FlightSituation situation, bool touchHud)
		{
			if (!_custom.TryGetValue(situation, out var rule))
				return ReadoutDefaults.RowsFor(situation, touchHud);
			return rule;
		}

		public bool IsCustom(FlightSituation situation)
			=> _custom.ContainsKey(situation);

		// True when the saved choice is exactly what the player has never touched.
		public bool IsDefault
			=> _custom.Count == 0 && _enabled && _font == ReadoutFont.Mono
				&& _sizePercent == DefaultSizePercent && _opacityPercent == DefaultOpacityPercent
				&& !_backing && _valueColors;

		private void Set<T>(ref T field, T value)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			Revision++;
		}

		/// <summary>
		/// Rounding is to the nearest step from min. With step 5 and integer input, a tie at .5
		/// cannot occur.
		/// </summary>
		private static int Snap(int value, int min, int max, int step)
		{
			int clamped = Math.Clamp(value, min, max);
			return min + (int)Math.Round((double)(clamped - min) / step) * step;
		}
	}
}
