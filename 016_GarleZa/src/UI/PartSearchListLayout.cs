namespace GarleZa.UI;

/// <summary>
/// Lays sections out top to bottom as header lines and grid rows, each row holding up to columns
/// entries. Entries are numbered across all sections in order.
/// </summary>
public sealed class PartSearchListLayout
{
    /// <summary>
    /// Maps each entry index to the index of the line that holds it.
    /// </summary>
    private readonly int[] _entryLines;

    public IReadOnlyList<Line> Lines { get; }

    public double Height { get; }

    public PartSearchListLayout(
        IReadOnlyList<Section> sections,
        int columns,
        double rowHeight,
        double gap)
    {
        // With zero columns the row loop would never advance.
        if (columns < 1 || rowHeight <= 0 || gap < 0)
        {
            throw new ArgumentOutOfRangeException();
        }

        var lines = new List<Line>();
        var entryLines = new List<int>();
        double top = 0;
        for (int section = 0; section < sections.Count; ++section)
        {
            Section s = sections[section];
            // An empty section is dropped unless it asks for its header alone and that header has
            // height.
            if (s.Count <= 0 && !(s.HeaderAlone && s.HeaderHeight > 0))
            {
                continue;
            }

            if (s.HeaderHeight > 0)
            {
                lines.Add(new Line(top, s.HeaderHeight, -1, 0, section));
                top += s.HeaderHeight;
            }

            // Example: 7 entries, 3 columns, header 20, row 40, gap 8 give a header at 0–20, rows
            // at 20, 68 and 116, and a height of 156. Gaps fall only between rows of one section.
            for (int first = 0; first < s.Count; first += columns)
            {
                int n = Math.Min(columns, s.Count - first);
                int lineNo = lines.Count;
                lines.Add(new Line(top, rowHeight, entryLines.Count, n, section));
                for (int j = 0; j < n; ++j)
                {
                    entryLines.Add(lineNo);
                }
                top += rowHeight;
                if (first + n < s.Count)
                {
                    top += gap;
                }
            }
        }
        Lines = lines;
        Height = top;
        _entryLines = entryLines.ToArray();
    }

    /// <summary>
    /// Throws for an index outside the entries laid out.
    /// </summary>
    public Line ForEntry(int index) => Lines[_entryLines[index]];

    /// <summary>
    /// The offset for which <paramref name="index"/> is fully visible: where its grid row
    /// would sit, pulled down over a header the row opens — a section's first row is never
    /// scrolled to a position with its own header above the viewport edge.
    /// </summary>
    public double RevealTop(int index)
    {
        int line = _entryLines[index];
        double top = Lines[line].Top;
        // Consecutive header lines are all pulled in, such as a header-only section just above
        // this one. Only a section's first row has a header directly above it.
        while (line > 0 && Lines[line - 1].IsHeader)
        {
            top = Lines[--line].Top;
        }
        return top;
    }

    /// <summary>
    /// The lines overlapping the viewport from <paramref name="offset"/>, expanded upward and
    /// downward by <paramref name="overscan"/> so flips/hover see content just before it scrolls in.
    /// </summary>
    public (int FirstLine, int LineCount) Visible(double offset, double height, double overscan = 0)
    {
        if (height <= 0 || Lines.Count == 0)
        {
            return (0, 0);
        }

        // Overscan never extends the range above zero.
        double top = Math.Max(0, offset - overscan);
        double bottom = offset + height + overscan;

        // Lines are ordered by Top, and a line's end is the next line's start, so "Bottom >
        // top" is monotonic and the first visible line is found by bisection.
        int lo = 0;
        int hi = Lines.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (Lines[mid].Bottom <= top)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        int first = lo;
        // Scans forward to the first line starting at or below bottom.
        while (lo < Lines.Count && Lines[lo].Top < bottom)
        {
            ++lo;
        }
        return (first, lo - first);
    }

    /// <summary>
    /// One flow layout section.
    /// </summary>
    /// <param name="Count">The number of top-level items in the section.</param>
    /// <param name="HeaderHeight">The header height, or zero when the section has no header.</param>
    /// <param name="HeaderAlone">
    /// Lay the header line out even when the section has no items.
    /// </param>
    public readonly record struct Section(int Count, double HeaderHeight, bool HeaderAlone = false);

    /// <param name="Count">Entries on the line: zero for a header line, one or more for a grid row.</param>
    /// <param name="Section">The identity of the section which the line belongs to, for styling.</param>
    public readonly record struct Line(
        double Top,
        double Height,
        int FirstEntry,
        int Count,
        int Section)
    {
        public double Bottom => Top + Height;

        public bool IsHeader => Count == 0;
    }
}
