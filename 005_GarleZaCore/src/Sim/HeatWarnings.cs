using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class HeatWarnings
{
    /// Maximum number of warning rows reported.
    public const int MaxRows = 4;
    /// Minimum temperature change that counts as a rising or falling trend,
    /// with margin for floating-point noise.
    public const double TrendEpsilonK = 0.05;
    public const double WarningFraction = 0.67;
    public const double SevereFraction = 0.9;

    /// Remembers the last inputs and output list so an unchanged temperature
    /// table is not recomputed, plus per-part visibility and trend state.
    public sealed class Tracker
    {
        public void Reset()
        {
            Visible.Clear();
            TrendReferenceK.Clear();
            LastOutput = null;
        }

        internal object? LastTemps;
        internal long LastStamp;
        internal GridBlueprint? LastBlueprint;
        internal int LastGeneration;
        internal List<Entry>? LastOutput;
        internal readonly HashSet<string> Visible = new();
        internal readonly Dictionary<string, double> TrendReferenceK = new();
    }

    public readonly record struct Entry(
        string InstanceId, string Name, double TempK,
        double Fraction, double Score, bool IsHeatShield);

    private static readonly Comparison<Entry> ByScoreDescending =
        static (a, b) => b.Score.CompareTo(a.Score);

    public static void Collect(Vessel vessel, Tracker tracker, List<Entry> output)
    {
        GridBlueprint? bp = vessel.Blueprint;
        var temps = vessel.State.PartTemperatureK;
        // Skip only when the same output list, temperature table at the same Stamp, blueprint and
        // catalog generation are seen again. Trends do not advance on skipped calls.
        if (ReferenceEquals(tracker.LastOutput, output)
            && ReferenceEquals(tracker.LastTemps, temps)
            && tracker.LastStamp == temps.Stamp
            && ReferenceEquals(tracker.LastBlueprint, bp)
            && tracker.LastGeneration == PartCatalog.Generation)
            return;
        output.Clear();
        if (bp == null || temps.Count == 0)
        {
            tracker.Reset();
            return;
        }
        // Cache keys are stored only after the empty case, whose reset leaves LastOutput null so
        // the next call recomputes.
        tracker.LastOutput = output;
        tracker.LastTemps = temps;
        tracker.LastStamp = temps.Stamp;
        tracker.LastBlueprint = bp;
        tracker.LastGeneration = PartCatalog.Generation;
        foreach (var p in bp.Parts)
        {
            if (!temps.TryGetValue(p.InstanceId, out double t)) continue;
            var part = PartCatalog.Resolve(p);
            if (part == null || part.MaxTemperatureK <= 0) continue;
            double fraction = LoadFraction(t, part.MaxTemperatureK);
            bool isHeatShield = part.HeatShield != null;
            int trend = ObserveTrend(tracker, p.InstanceId, t);
            // Above 0.9 a part is always shown, and at or below 0.67 it is always hidden. In
            // between, a rising trend shows it, a falling one hides it, and no trend keeps its
            // state.
            if (fraction > SevereFraction)
                tracker.Visible.Add(p.InstanceId);
            else if (fraction <= WarningFraction)
                tracker.Visible.Remove(p.InstanceId);
            else if (trend > 0)
                tracker.Visible.Add(p.InstanceId);
            else if (trend < 0)
                tracker.Visible.Remove(p.InstanceId);
            if (!tracker.Visible.Contains(p.InstanceId)) continue;
            output.Add(new Entry(p.InstanceId, part.Name, t, fraction, fraction, isHeatShield));
        }
        output.Sort(ByScoreDescending);
        // Visible can hold more parts than the rows kept here.
        if (output.Count > MaxRows)
            output.RemoveRange(MaxRows, output.Count - MaxRows);
    }

    public static double LoadFraction(double tempK, double maxTempK)
    {
        double span = maxTempK - 290;
        if (span <= 0) return tempK >= maxTempK ? 1 : 0;
        // 0 at 290 K and 1 at the maximum: max 1290 K and 960 K give 0.67. Values may fall below 0
        // or exceed 1.
        return (tempK - 290) / span;
    }

    // Keep each part's last observed temperature separately from the last
    // reported direction: only a move past the dither band may change which
    // arrow is shown.
    // First observation and non-movement report no trend, so the part's
    // current visibility is kept.
    private static int ObserveTrend(Tracker tracker, string instanceId, double tempK)
    {
        if (!tracker.TrendReferenceK.TryGetValue(instanceId, out double last))
        {
            tracker.TrendReferenceK[instanceId] = tempK;
            return 0;
        }
        // The reference moves only when a change exceeds 0.05 K, so slow drift accumulates. From
        // 1000, readings of 1000.03 then 1000.06 report 0 then +1.
        double delta = tempK - last;
        if (delta > TrendEpsilonK)
        {
            tracker.TrendReferenceK[instanceId] = tempK;
            return 1;
        }
        if (delta < -TrendEpsilonK)
        {
            tracker.TrendReferenceK[instanceId] = tempK;
            return -1;
        }
        return 0;
    }
}
