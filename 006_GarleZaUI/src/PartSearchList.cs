namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using Godot;


// A virtualized list: keeps a pool of rows, each bound to one entry for as long as that entry is visible; a row
// already bound to a still-visible entry is left alone when the viewport moves.
internal sealed partial class PartSearchList : Container {
  // A block's Header value for "no header here".
  public const int NoHeader = int.MinValue;
  // One section of the list: `Count` entries under the header keyed by `Header` (or `NoHeader`), whose height is
  // `HeaderHeight`; `HeaderAlone` reaches the layout only when the block has a header.
  internal readonly record struct Block(int Count, int Header, float HeaderHeight, bool HeaderAlone = false);

  private sealed class Slot {
    public required PartSearchRow Row;
    public int Index = -1;
  }

  private readonly Func<PartSearchRow> _newRow;
  private readonly Action<PartSearchRow, int> _bind;
  private readonly Func<int, Control> _newHeader;
  private readonly float _rowHeight;
  private readonly float _rowGap;
  private readonly float _columnGap;
  private readonly int _columns;
  private readonly List<Slot> _pool = new();
  private readonly Dictionary<int, Control> _headers = new();
  private readonly List<(Control Header, PartSearchListLayout.Line Line)> _visibleHeaders = new();
  private PartSearchListLayout _layout = new(Array.Empty<PartSearchListLayout.Section>(), 1, 1, 0);
  private int[] _sectionHeaders = Array.Empty<int>();
  private int _selected = -1;
  private (int From, int To) _range = (-1, -1);

  public PartSearchList(int columns, float rowHeight, float rowGap, float columnGap,
      Func<PartSearchRow> newRow, Action<PartSearchRow, int> bind, Func<int, Control> newHeader) {
    _columns = columns;
    _rowHeight = rowHeight;
    _rowGap = rowGap;
    _columnGap = columnGap;
    _newRow = newRow;
    _bind = bind;
    _newHeader = newHeader;
    SizeFlagsHorizontal = SizeFlags.ExpandFill;
  }

  // The natural height of the header widget behind `key`, creating the widget if it doesn't exist yet.
  public float HeaderHeight(int key) => Header(key).GetCombinedMinimumSize().Y;

  public void SetBlocks(IReadOnlyList<Block> blocks) {
    var sections = new List<PartSearchListLayout.Section>(blocks.Count);
    _sectionHeaders = new int[blocks.Count];
    for (var i = 0; i < blocks.Count; i++) {
      var block = blocks[i];
      var hasHeader = block.Header != NoHeader;
      _sectionHeaders[i] = block.Header;
      // A block without a header gets zero header height.
      sections.Add(new PartSearchListLayout.Section(block.Count, hasHeader ? block.HeaderHeight : 0, hasHeader && block.HeaderAlone));
    }
    _layout = new PartSearchListLayout(sections, _columns, _rowHeight, _rowGap);
    _range = (-1, -1);
    // Entry indices refer to the old blocks, so every row is unbound and rebound on the next
    // ShowViewport.
    foreach (var slot in _pool) {
      slot.Index = -1;
    }
    UpdateMinimumSize();
    QueueSort();
  }

  private Control Header(int key) {
    if (_headers.TryGetValue(key, out var header)) {
      return header;
    }
    header = _newHeader(key);
    // Headers start hidden because HeaderHeight can create one before its line is ever in view.
    header.Visible = false;
    AddChild(header);
    _headers[key] = header;
    return header;
  }

  // `index` is an entry's position in the list.
  public PartSearchListLayout.Line BoundsFor(int index) => _layout.ForEntry(index);

  public double RevealTopFor(int index) => _layout.RevealTop(index);

  public void SetSelected(int selected) {
    if (_selected == selected) {
      return;
    }
    _selected = selected;
    foreach (var slot in _pool) {
      // The Index check stops unbound slots from matching a selection of -1.
      slot.Row.SetSelected(slot.Index >= 0 && slot.Index == selected);
    }
  }

  public void ShowViewport(float offset, float height) {
    var (firstLine, lineCount) = _layout.Visible(offset, height, _rowHeight + _rowGap);
    var visible = (From: firstLine, To: firstLine + lineCount);
    // An unchanged visible range returns here, so bindings, header visibility and positions stay
    // as they were. SetBlocks resets the range to force a full pass.
    if (visible == _range) {
      return;
    }
    _range = visible;
    // Only rows whose entry left the visible range get recycled; a row still bound to a visible entry keeps
    // its binding.
    var (minEntry, maxEntryExcl) = (-1, -1);
    for (var line = visible.From; line < visible.To; line++) {
      var ln = _layout.Lines[line];
      if (!ln.IsHeader) {
        if (minEntry < 0) {
          minEntry = ln.FirstEntry;
        }
        maxEntryExcl = ln.FirstEntry + ln.Count;
      }
    }
    foreach (var slot in _pool) {
      if (slot.Index < minEntry || slot.Index >= maxEntryExcl) {
        slot.Index = -1;
      }
    }
    // All headers shown last time are hidden first; those still in view are shown again below.
    foreach (var (header, _) in _visibleHeaders) {
      header.Visible = false;
    }
    _visibleHeaders.Clear();
    for (var line = visible.From; line < visible.To; line++) {
      var ln = _layout.Lines[line];
      if (ln.IsHeader) {
        var header = Header(_sectionHeaders[ln.Section]);
        header.Visible = true;
        _visibleHeaders.Add((header, ln));
        continue;
      }
      for (var i = 0; i < ln.Count; i++) {
        var entry = ln.FirstEntry + i;
        var slot = FindSlot(entry);
        if (slot == null) {
          // A free slot is reused before a new row is made, so the pool grows only to the peak
          // number of visible entries and never shrinks.
          slot = FindSlot(-1);
          if (slot == null) {
            slot = new Slot { Row = _newRow() };
            AddChild(slot.Row);
            _pool.Add(slot);
          }
          slot.Index = entry;
          _bind(slot.Row, entry);
        }
        // Selection is reapplied on every pass so a row moved to a new entry doesn't show the
        // previous entry's state.
        slot.Row.SetSelected(entry == _selected);
        if (!slot.Row.Visible) {
          slot.Row.Visible = true;
        }
        // Marks the row as in view once it's bound to its entry.
        slot.Row.SetInView(true);
      }
    }
    foreach (var slot in _pool) {
      if (slot.Index < 0 && slot.Row.Visible) {
        slot.Row.Visible = false;
      }
    }
    Arrange();
    QueueSort();
  }

  private Slot? FindSlot(int index) {
    foreach (var slot in _pool) {
      if (slot.Index == index) {
        return slot;
      }
    }
    return null;
  }

  public override Vector2 _GetMinimumSize() => new(0, (float)_layout.Height);

  // Lays the bound rows and the visible headers out whenever the container sorts its children.
  public override void _Notification(int what) {
    if (what == NotificationSortChildren) {
      Arrange();
    }
  }

  private void Arrange() {
    // E.g. width 300, 3 columns, gap 10: (300 - 20) / 3 ≈ 93.3. Clamped to 0 when the gaps exceed
    // the width.
    var columnWidth = Mathf.Max(0f, (Size.X - _columnGap * (_columns - 1)) / _columns);
    foreach (var slot in _pool) {
      if (slot.Index < 0) {
        continue;
      }
      var ln = _layout.ForEntry(slot.Index);
      // The entry's offset within its line gives its column.
      var column = slot.Index - ln.FirstEntry;
      FitChildInRect(slot.Row, new Rect2(column * (columnWidth + _columnGap), (float)ln.Top, columnWidth, (float)ln.Height));
    }
    foreach (var (header, ln) in _visibleHeaders) {
      FitChildInRect(header, new Rect2(0, (float)ln.Top, Size.X, (float)ln.Height));
    }
  }
}
