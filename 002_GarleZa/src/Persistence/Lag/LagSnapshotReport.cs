/*
 * Turns recorded lag data into text. FramesCsv writes one row per LagFrame under CsvHeader.
 * StatsBlock prints a LagFrameStats summary followed by its worst frames. Both format numbers with
 * invariant culture, so decimals always use a dot whatever the machine locale. This keeps the CSV
 * columns and the printed values consistent across machines.
 */
using System;
using System.Globalization;
using System.Text;

namespace GarleZa.Persistence.Lag;

public static class LagSnapshotReport
{
    /// <summary>
    /// The column order here must match the Append chain in FramesCsv, so a new LagFrame field has
    /// to be added in both places in the same position.
    /// </summary>
    public const string CsvHeader = "time_s,real_ms,tick_ms,flight_ms,sim_dt_s,warp,vessels,gen0,gen1,gen2,alloc_kb,gc_pause_ms,process_ms,physics_ms,draw_calls,objects,flags";

    public static string FramesCsv(LagFrame[] frames)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // The capacity allows about 90 characters per row plus 128 spare, so 100 frames reserve
        // 9128 characters; a low guess only makes the builder grow. An empty array yields just the
        // header line.
        StringBuilder b = new StringBuilder(frames.Length * 90 + 128).AppendLine(CsvHeader);
        foreach (LagFrame frame in frames)
        {
            // The header ends with AppendLine's platform newline, while every row ends with a bare
            // '\n'. Warp uses "0.##", which drops trailing zeros: 1 prints "1" and 2.5 prints
            // "2.5". Integer fields print unformatted.
            b.Append(frame.Time.ToString("0.000", c)).Append(',')
                .Append(frame.RealMs.ToString("0.00", c)).Append(',')
                .Append(frame.TickMs.ToString("0.00", c)).Append(',')
                .Append(frame.FlightMs.ToString("0.00", c)).Append(',')
                .Append(frame.SimSeconds.ToString("0.0000", c)).Append(',')
                .Append(frame.Warp.ToString("0.##", c)).Append(',')
                .Append(frame.Vessels.ToString(c)).Append(',')
                .Append(frame.Gen0.ToString(c)).Append(',')
                .Append(frame.Gen1.ToString(c)).Append(',')
                .Append(frame.Gen2.ToString(c)).Append(',')
                .Append(frame.AllocatedKb.ToString(c)).Append(',')
                .Append(frame.GcPauseMs.ToString("0.00", c)).Append(',')
                .Append(frame.ProcessMs.ToString("0.00", c)).Append(',')
                .Append(frame.PhysicsMs.ToString("0.00", c)).Append(',')
                .Append(frame.DrawCalls.ToString(c)).Append(',')
                .Append(frame.Objects.ToString(c)).Append(',')
                .Append(frame.Flags.ToString(c)).Append('\n');
        }
        return b.ToString();
    }

    public static string StatsBlock(LagFrameStats stats)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // With zero frames only this one line is returned, and neither the averages nor Worst are
        // read.
        if (stats.Frames == 0)
            return "no frames recorded yet\n";
        StringBuilder b = new StringBuilder();
        // The Append overload that takes a provider formats every interpolated hole with invariant
        // culture.
        b.Append(c, $"frames {stats.Frames} over {stats.Seconds:0.0} s, average {stats.AverageFps:0.0} fps, 1% low {stats.OnePercentLowFps:0.0} fps\n");
        b.Append(c, $"frame ms: median {stats.MedianMs:0.0}, p95 {stats.P95Ms:0.0}, p99 {stats.P99Ms:0.0}, max {stats.MaxMs:0.0}\n");
        b.Append(c, $"frames over 33 ms: {stats.FramesOver33Ms}, over 100 ms: {stats.FramesOver100Ms}\n");
        b.Append(c, $"flight frame avg {stats.AverageFlightMs:0.00} ms, of it sim tick avg {stats.AverageTickMs:0.00} ms\n");
        b.Append(c, $"GC collections in window: gen0 {stats.Gen0Collections}, gen1 {stats.Gen1Collections}, gen2 {stats.Gen2Collections}; ");
        // Dividing by 1024.0 prints megabytes with one decimal, so an AllocatedKb of 5120 prints
        // "5.0 MB".
        b.Append(c, $"GC pause total {stats.GcPauseMs:0.0} ms; allocated {stats.AllocatedKb / 1024.0:0.0} MB\n");
        b.Append("worst frames (time s, real ms, tick ms, flight ms, GC pause ms, warp, vessels):\n");
        // Worst is printed in the order stats supplies it; nothing here sorts or limits it.
        foreach (LagFrame frame in stats.Worst)
        {
            b.Append(c, $"  t={frame.Time:0.000} real={frame.RealMs:0.0} tick={frame.TickMs:0.0} flight={frame.FlightMs:0.0} ");
            b.Append(c, $"gc={frame.GcPauseMs:0.0} warp={frame.Warp:0.##} vessels={frame.Vessels}\n");
        }
        return b.ToString();
    }
}
