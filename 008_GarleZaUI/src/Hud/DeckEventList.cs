#nullable disable

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>The mission log: the detail behind the Events tab. The last seven lines.</summary>
public partial class DeckEventList : Control
{
    public int MaxLines { get; set; } = 7;

    /// <summary>How many lines always hold their height, empty ones included.</summary>
    public int MinimumLines { get; set; } = 3;

    /// <summary>
    /// On mobile the height is always MinimumLines. Elsewhere it follows the row count, so 10 rows
    /// with 3 and 7 give 7, and 1 row gives 3. The Math.Max keeps Clamp's upper bound from dropping
    /// below its lower one, which would throw.
    /// </summary>
    private int ShownLines =>
        AppTheme.IsMobile ? MinimumLines : Math.Clamp(_lines.Count, MinimumLines, Math.Max(MinimumLines, MaxLines));

    private int VisibleLines => HudLineFit.LinesThatFit(Size.Y, LineHeight, AppTheme.Deck.S(2f), 1);

    public float TextWidth { get; set; } = 236f;

    private float MinTextWidth =>
        AppTheme.Deck.S(AppTheme.IsMobile ? Mathf.Min(TextWidth, TouchTextWidth) : TextWidth);

    public string EmptyText
    {
        get => _emptyText;
        set
        {
            if (_emptyText == value)
                return;
            _emptyText = value;
            if (_lines.Count == 0)
                QueueRedraw();
        }
    }

    /// <summary>Interned marked key, so a runtime-locale swap re-reads the live string.</summary>
    private string _emptyText = Loc.Mark("No events yet");

    private readonly List<Line> _lines = new();
    private readonly List<string> _words = new();
    /// <summary>Per-entry stamp text, memoised on the live clock so a low-rate poll
    /// can never redraw it inside one of its own seconds.</summary>
    private readonly List<string> _stamps = new();
    private long _builtRevision = -1;
    private int _builtDensity = -1;
    private float _builtWidth = -1f;
    private float _stampWidth;
    private bool _follow = true;
    private int _scroll;

    public IDeckLogLines Source
    {
        get => _source;
        set
        {
            if (_source == value)
                return;
            _source = value;
            // Forces a rebuild even when the new source reports the same revision as the old one.
            _builtRevision = long.MinValue;
            QueueRedraw();
        }
    }
    private IDeckLogLines _source;

    /// <summary>End on the newest line, as a freshly opened log does.</summary>
    public void FollowNewest()
    {
        _follow = true;
        _scroll = MaxScroll;
        QueueRedraw();
    }

    public override void _Ready()
    {
        MouseFilter = AppTheme.IsMobile ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;
        // A resize changes TextColumnWidth, and that makes the next draw rebuild the wrapping.
        Resized += QueueRedraw;
    }

    private const string ShortestStamp = "T+00:00:00";

    /// <summary>
    /// Subscribed only while in the tree, so a node outside it is not kept on the Changed event.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        _builtRevision = -1;
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Repaint only when the log actually changed.</summary>
    public void Poll()
    {
        if (_source == null || _source.Revision == _builtRevision)
            return;
        EnsureBuilt();
        QueueRedraw();
    }

    /// <summary>Rebuild a stale layout and report a size change to layout. Report
    /// it directly: a container waits for its children to report, and a deeper one
    /// is not one of them -- so this tab grew and the window beneath it was pushed way.</summary>
    private void EnsureBuilt()
    {
        if (!IsStale())
            return;
        // Compare the height and stamp width before and after, so layout is only asked to
        // re-measure when the minimum size could really change.
        int before = ShownLines;
        float beforeStamp = _stampWidth;
        Rebuild();
        if (ShownLines != before || !Mathf.IsEqualApprox(_stampWidth, beforeStamp))
            UpdateMinimumSize();
    }

    private static int StampSize => AppTheme.Deck.FontSize(12);

    /// <summary>The log is dense tabular text, so it runs at this panel's density,
    /// same as the roster and nav -- a page's unscaled size there is unreadable.</summary>
    private static int TextSize => AppTheme.Deck.FontSize(12);
    private static float Gap => AppTheme.Deck.S(10f);
    private static float RailWidth => AppTheme.Deck.S(6f);

    /// <summary>60 wide at once dropped the text to 180 and wrapped well inside the
    /// 60px the panel grew there -- the column backed up under the heading beside it.</summary>
    private const float TouchTextWidth = 180f;

    private static float LineHeight =>
        AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(TextSize) + AppTheme.Deck.S(2f);

    private static float StampTextWidth(string stamp) => AppTheme.HudFont.GetStringSize(
            stamp, HorizontalAlignment.Left, -1f, StampSize).X;

    public override Vector2 _GetMinimumSize()
    {
        if (IsStale())
            Rebuild();
        return new Vector2(Mathf.Ceil(_stampWidth + Gap + MinTextWidth + RailWidth),
            Mathf.Ceil(ShownLines * LineHeight - AppTheme.Deck.S(2f)));
    }

    /// <summary>
    /// A negative built width means no build has happened yet, so the width test is skipped until
    /// one does.
    /// </summary>
    private bool IsStale() =>
        _builtRevision != (_source?.Revision ?? -1)
        || _builtDensity != AppTheme.Deck.Revision
        || (_builtWidth >= 0f && !Mathf.IsEqualApprox(_builtWidth, TextColumnWidth));

    /// <summary>
    /// The column is never narrower than MinTextWidth, so a squeezed panel wraps at that width
    /// instead of collapsing.
    /// </summary>
    private float TextColumnWidth => Mathf.Max(MinTextWidth, Size.X - _stampWidth - Gap - RailWidth);

    /// <summary>Wrap every entry to the text column now, so the count is always real.
    /// Drawing used to own this; the layout then sized one line off a column it did
    /// not know yet, and the detail grew under it. A wrapped entry keeps one stamp.</summary>
    private void Rebuild()
    {
        _builtRevision = _source?.Revision ?? -1;
        _builtDensity = AppTheme.Deck.Revision;
        // Starts from the shortest stamp's width, so the column keeps that width even with no
        // entries or only unstamped ones.
        float stampWidth = StampTextWidth(ShortestStamp);
        _stamps.Clear();
        for (int i = 0; _source != null && i < _source.Count; i++)
        {
            double seconds = _source.StampSeconds(i);
            // A NaN time leaves the stamp empty; no stamp is drawn and the column does not widen
            // for it.
            string stamp = double.IsNaN(seconds) ? "" : MissionClock.FormatStamp(seconds);
            _stamps.Add(stamp);
            if (stamp.Length > 0)
                stampWidth = Mathf.Max(stampWidth, StampTextWidth(stamp));
        }
        _stampWidth = Mathf.Ceil(stampWidth);
        _builtWidth = TextColumnWidth;
        bool follow = _follow;
        _lines.Clear();
        if (_source == null)
            return;

        var font = AppTheme.HudFont;
        int size = TextSize;
        float width = _builtWidth;
        for (int i = 0; i < _source.Count; i++)
            Wrap(font, size, width, _source.Text(i), _stamps[i], _source.Color(i));
        int max = MaxScroll;
        // Rows may have shrunk, so an unfollowed position is clamped back into range.
        _scroll = follow ? max : Mathf.Clamp(_scroll, 0, max);
    }

    private void Wrap(Font font, int size, float width, string text, string stamp, Color color)
    {
        if (text.IndexOf('\n') < 0 && font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X <= width)
        {
            _lines.Add(new Line(stamp, text, color));
            return;
        }

        _words.Clear();
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            _words.Add(word);
        string current = "";
        bool first = true;
        foreach (string word in _words)
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            // The length test means a single word wider than the column gets its own row unsplit,
            // and that row may overflow.
            if (current.Length > 0
                && font.GetStringSize(candidate, HorizontalAlignment.Left, -1f, size).X > width)
            {
                _lines.Add(new Line(first ? stamp : "", current, color, first));
                first = false;
                current = word;
            }
            else
            {
                current = candidate;
            }
        }
        // If no row was emitted, as with empty or all-space text, one row is still added so the
        // entry keeps its stamp.
        if (current.Length > 0 || first)
            _lines.Add(new Line(first ? stamp : "", current, color, first));
    }

    private int MaxScroll => Math.Max(0, _lines.Count - VisibleLines);

    public static Color ColorOf(HudEventTone tone) => tone switch
    {
        HudEventTone.Nominal => AppTheme.Deck.Green,
        HudEventTone.Caution => AppTheme.Deck.Amber,
        HudEventTone.Warning => AppTheme.Deck.Red,
        _ => AppTheme.Deck.Ink,
    };

    public override void _Draw()
    {
        EnsureBuilt();
        var font = AppTheme.HudFont;
        float lineHeight = LineHeight;
        float baseline = AppTheme.LayoutFont(font).GetAscent(TextSize);
        float stampWidth = _stampWidth;
        float columnX = Mathf.Round(stampWidth + Gap);

        if (_lines.Count == 0)
        {
            // The width is floored at 1 so a panel no wider than the rail still gets a positive
            // wrap width.
            DrawMultilineString(font, new Vector2(0f, Mathf.Round(baseline)), Loc.T(EmptyText),
                HorizontalAlignment.Left, Mathf.Max(1f, Size.X - RailWidth),
                TextSize, modulate: AppTheme.Deck.Unit);
            return;
        }

        int visible = VisibleLines;
        int maxScroll = MaxScroll;
        // Clamped again here because a resize since the last scroll can change VisibleLines.
        _scroll = _follow ? maxScroll : Mathf.Clamp(_scroll, 0, maxScroll);
        int end = Math.Min(_lines.Count, _scroll + visible);
        // Against a fixed height a long entry's head scrolls away under the header,
        // so every entry rests on its head -- the partial thumbnail this replaced.
        int first = _scroll;
        // Step forward to the next row that starts an entry, but never past end - 1, so at least
        // one row is always drawn. With rows 4-5 being the tail of an entry and row 6 its
        // successor, a scroll of 4 starts drawing at 6.
        while (first < end - 1 && !_lines[first].EntryStart)
            first++;
        // While following, the skipped rows are left blank at the top so the newest row keeps its
        // place at the foot. With scroll 4 and first 6, drawing starts two lines down. When
        // scrolled back, drawing starts at the top.
        float y = (_follow ? first - _scroll : 0) * lineHeight;
        for (int line = first; line < end; line++)
        {
            Line l = _lines[line];
            float rowY = Mathf.Round(y + baseline);
            if (l.Stamp.Length > 0)
            {
                float textWidth = StampTextWidth(l.Stamp);
                // Stamps are right-aligned against the text column.
                DrawString(font, new Vector2(Mathf.Round(stampWidth - textWidth), rowY),
                    l.Stamp, HorizontalAlignment.Left, -1, StampSize, AppTheme.Deck.Label);
            }
            DrawString(font, new Vector2(columnX, rowY),
                l.Text, HorizontalAlignment.Left, -1, TextSize, l.Color);
            y += lineHeight;
        }

        // Here the row count exceeds visible, so maxScroll = count - visible is at least 1 and the
        // division below cannot hit zero.
        if (_lines.Count > visible)
        {
            float ty = Size.Y;
            // Snap in ancestor space. The rail is drawn after the scroller children too,
            // so a local-space x + width + hairline snap only exposed destination
            // aliasing from the panel's read-only UI zoom; keep the live rail crisp.
            float trackX = AppTheme.Deck.SnapToPixel(GetGlobalTransformWithCanvas().Origin.X + Size.X - AppTheme.Deck.S(1f))
                - GetGlobalTransformWithCanvas().Origin.X;
            DeckChrome.VLine(this, trackX, 0f, ty, AppTheme.Deck.Line);
            // The thumb is proportional to the visible share, but never shorter than 8 scaled
            // units. A height of 100 showing 4 of 10 rows gives a thumb of 40.
            float thumb = Mathf.Max(AppTheme.Deck.S(8f), ty * visible / _lines.Count);
            float travel = (ty - thumb) * ((float)_scroll / maxScroll);
            DrawRect(new Rect2(trackX - AppTheme.Deck.Hairline, travel,
                    AppTheme.Deck.Hairline * 3f, thumb),
                _follow ? AppTheme.Deck.LineStrong : AppTheme.Deck.Label);
        }
    }

    /// <summary>One draw-ready row. Stamp is the row's mission time, and only on the
    /// row an entry starts on: a wrapped remainder is the same occurrence, and its
    /// stamp would claim a second one. Empty on that row, so it stays aligned.</summary>
    private readonly struct Line
    {
        public Line(string stamp, string text, Color color, bool entryStart = true)
        {
            Stamp = stamp;
            Text = text;
            Color = color;
            EntryStart = entryStart;
        }

        public bool EntryStart { get; }
        public string Stamp { get; }
        public string Text { get; }
        public Color Color { get; }
    }

    private float _dragCarry;

    public override void _GuiInput(InputEvent @event)
    {
        // Phones scroll with a finger, only here. A line is the unit a tap's eye
        // expects, so its height is the unit an unreported native press accumulates
        // in -- these rows are not a whole multiple of it.
        if (@event is InputEventScreenDrag drag)
        {
            // Sideways drags and unscrollable logs are not accepted, so they still reach other
            // handlers.
            if (Mathf.Abs(drag.Relative.Y) < Mathf.Abs(drag.Relative.X) || MaxScroll == 0)
                return;
            _dragCarry += drag.Relative.Y;
            float line = LineHeight;
            // The int cast truncates toward zero and the remainder stays in the carry. With a line
            // height of 16, a carry of 40 moves 2 lines and keeps 8, and -40 moves -2 and keeps
            // -8.
            int moved = (int)(_dragCarry / line);
            if (moved != 0)
            {
                _dragCarry -= moved * line;
                // Negated because dragging the finger down brings older rows into view.
                ScrollBy(-moved);
            }
            AcceptEvent();
            return;
        }
        if (@event is InputEventScreenTouch { Pressed: true })
            _dragCarry = 0f;

        if (@event is not InputEventMouseButton { Pressed: true } mouse)
            return;

        int step = mouse.ButtonIndex switch
        {
            MouseButton.WheelUp => -1,
            MouseButton.WheelDown => 1,
            _ => 0,
        };
        if (step == 0)
            return;
        ScrollBy(step);
        AcceptEvent();
    }

    private void ScrollBy(int step)
    {
        int max = MaxScroll;
        int next = Mathf.Clamp(_scroll + step, 0, max);
        // This is set even when the position does not change, so a wheel-down at the foot resumes
        // following. When nothing can scroll, max is 0, and following can never be left.
        _follow = next >= max;              // back at the foot: resume following
        if (next == _scroll)
            return;
        _scroll = next;
        QueueRedraw();
    }
}
