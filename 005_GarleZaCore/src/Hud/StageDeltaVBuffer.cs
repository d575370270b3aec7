using System;

namespace GarleZa.Core.Hud;

/// <summary>
/// Caller-owned scratch for the per-stage delta-v figures. Read it through Count, the totals and
/// Row(i) only, never the backing array, which may be larger than Count.
/// </summary>
public sealed class StageDeltaVBuffer
{
    private StageDeltaVRow[] _rows = new StageDeltaVRow[4];

    public int Count { get; internal set; }
    public int CurrentIndex { get; internal set; } = -1;
    public double TotalDeltaV { get; internal set; }
    public double TotalDeltaVVacuum { get; internal set; }
    public double TotalBurnSeconds { get; internal set; }
    public double Gravity { get; internal set; }
    public double MassKg { get; internal set; }

    /// <summary>
    /// Returned by ref so the filler writes rows in place. Only the array length bounds the index,
    /// not Count.
    /// </summary>
    internal ref StageDeltaVRow Row(int index) => ref _rows[index];

    internal void Reset(int count)
    {
        if (_rows.Length < count)
        {
            // Contents are not copied. For example, capacity 4 and count 5 give 8 slots, while
            // count 20 gives 20. Gravity and MassKg are left as they were.
            _rows = new StageDeltaVRow[Math.Max(count, _rows.Length * 2)];
        }

        Count = count;
        CurrentIndex = -1;
        TotalDeltaV = 0;
        TotalDeltaVVacuum = 0;
        TotalBurnSeconds = 0;
    }
}
