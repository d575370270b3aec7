using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;


/// <summary>
/// A caption beside buttons (<see cref="UiMergedButtonRow"/>) can't live on one line once the VN dialog
/// squeezes. This lays out exactly two children — caption and control — side by side when there's room,
/// stacked one-per-line when part of the U□ won't fit, and when that's the case, so are its siblings.
/// </summary>
/// <remarks>
/// The shape comes from the tree: line edits stretch the dialog column to fit, but merged buttons
/// clamp theirs shut below their natural (merged) width. So when only part of the U□ fits, the caption
/// has to go above it, not get squeezed off the edge. An entry that stacks stacks the whole group
/// (<see cref="WrapGroup"/>): rows don't stack one at a time, because row heights are frozen by then
/// and a mixed shape would have to spill upward between them.
/// </remarks>
public partial class UiChoiceRow : Container
{
	/// <summary>Unscaled cap on how wide the control may run beside its caption.</summary>
	const float FillCap = 320f;
	/// <summary>
	/// Rows that share a group all stack or all stay side by side; one row that no longer fits
	/// stacks every row in the group.
	/// </summary>
	public sealed class WrapGroup
	{
		readonly List<UiChoiceRow> _rows = new();
		bool _stacked;

		/// <summary>
		/// Add skips rows already present, so adding the same row twice still leaves it in the list
		/// only once.
		/// </summary>
		internal void Add(UiChoiceRow row) { if (!_rows.Contains(row)) _rows.Add(row); }
		internal void Remove(UiChoiceRow row) => _rows.Remove(row);

		/// <summary>
		/// Whether this entry stacks, decided together with every other entry in the group so they all
		/// wrap or none do. Entries that steered clear of wrapping get invalidated to re-lay out.
		/// </summary>
		internal bool Stacked(UiChoiceRow asking)
		{
			bool stacked = false;
			for (int i = 0; i < _rows.Count; i++)
				if (_rows[i].WantsStack()) { stacked = true; break; }
			// Other rows are queued only when the shared shape flips. Queuing on every ask would
			// let each sort queue the others again without end.
			if (stacked != _stacked)
			{
				_stacked = stacked;
				// The asking row is in the middle of its own sort, so it is left out here.
				for (int i = 0; i < _rows.Count; i++)
					if (_rows[i] != asking) _rows[i].QueueSort();
			}
			return stacked;
		}
	}
	public UiChoiceRow() : this(new Label(), new UiMergedButtonRow())
	{
	}

	public UiChoiceRow(Control caption, UiMergedButtonRow control, bool forceStack = false, WrapGroup group = null)
	{
		_caption = caption;
		_control = control;
		_group = group;
		ForceStack = forceStack;
		// Seeded from forceStack so the first minimum size is already stacked, before any sort has
		// run.
		_stacked = forceStack;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MouseFilter = MouseFilterEnum.Pass;
		AddChild(caption);
		AddChild(control);
		group?.Add(this);
		TreeExiting += () => _group?.Remove(this);
	}

	/// <summary>Put the caption above its buttons no matter how much room there is.</summary>
	public bool ForceStack { get; }

	/// <summary>The counted row, for the menu to measure.</summary>
	public UiMergedButtonRow Control => _control;

	/// <summary>
	/// Let the control run as long as a column asks, even below its natural width, instead of bobbing with
	/// the caption's label: one stopping right is how many controls a menu has.
	/// </summary>
	public bool FillColumn
	{
		get => _fillColumn;
		set { if (_fillColumn == value) return; _fillColumn = value; QueueSort(); }
	}

	readonly Control _caption;
	readonly UiMergedButtonRow _control;
	readonly WrapGroup _group;
	bool _stacked;
	bool _fillColumn;
	float Gap => Mathf.Round(AppTheme.S(8f));
	float StackGap => Mathf.Round(AppTheme.S(4f));

	/// <summary>Would the control no longer fit beside the caption?</summary>
	bool WantsStack()
	{
		if (ForceStack) return true;
		float width = Size.X;
		if (width <= 0) return false;            // not sized yet; the wrong shape reads as no shape at all

		// Asked by real width rather than by the content column: a column that's PRESENT but NARROW has to
		// give just as much as one that isn't.
		// An inversion wider than a bar can't live on one: nothing narrower but the panel text gives.
		float control = _control.NaturalWidth;
		// With S(x) = x, caption 150, gap 8 and control 300: at width 600, 150 + 8 + 300 = 458
		// fits beside the caption; at width 400 it does not, so the row stacks.
		return control > Mathf.Min(AppTheme.S(FillCap), width) || _caption.GetCombinedMinimumSize().X + Gap + control > width;
	}

	/// <summary>The group's shape once anyone's is in hand — one decision per pass, from its first asker.</summary>
	bool ResolveStacked() => _group?.Stacked(this) ?? WantsStack();

	public override Vector2 _GetMinimumSize()
	{
		// Side by side stays one line all the way down: below the wrong width the USER STACKS.
		Vector2 caption = _caption.GetCombinedMinimumSize(), control = _control.GetCombinedMinimumSize();
		// Width is the wider child, not the sum, so the row never demands room for both side by
		// side. Too narrow a row stacks instead.
		return new Vector2(Mathf.Max(caption.X, control.X),
			_stacked ? caption.Y + StackGap + control.Y : Mathf.Max(caption.Y, control.Y));
	}

	public override void _Notification(int what)
	{
		if ((long)what != NotificationSortChildren) return;
		bool stacked = ResolveStacked();
		// _GetMinimumSize reads _stacked, so the size is refreshed only when the shape actually
		// changes.
		if (stacked != _stacked) { _stacked = stacked; UpdateMinimumSize(); }

		Vector2 caption = _caption.GetCombinedMinimumSize(), control = _control.GetCombinedMinimumSize();
		if (stacked)
		{
			FitChildInRect(_caption, new Rect2(0, 0, Size.X, caption.Y));
			FitChildInRect(_control, new Rect2(0, caption.Y + StackGap, Size.X, control.Y));
		}
		else
		{
			// The control is at least its minimum and natural width, but never wider than the row.
			float controlWidth = Mathf.Min(Size.X, Mathf.Max(control.X, _control.NaturalWidth));
			// With FillColumn set, it widens up to the scaled cap or to whatever the caption and
			// gap leave.
			if (_fillColumn) controlWidth = Mathf.Max(controlWidth, Mathf.Min(AppTheme.S(FillCap), Size.X - caption.X - Gap));
			float high = Mathf.Max(Size.Y, Mathf.Max(caption.Y, control.Y));
			// The caption gets the leftover width, clamped at zero; the control sits flush right.
			// Both are centred vertically.
			FitChildInRect(_caption, new Rect2(0, (high - caption.Y) * 0.5f,
				Mathf.Max(0f, Size.X - controlWidth - Gap), caption.Y));
			FitChildInRect(_control, new Rect2(Size.X - controlWidth, (high - control.Y) * 0.5f,
				controlWidth, control.Y));
		}
	}
}
