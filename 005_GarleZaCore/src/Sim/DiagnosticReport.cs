/*
 * Builds a host-neutral plain-text diagnostics report from a device-info struct and a
 * MemoryRecorder. Build writes the device header first. If the recorder has no latest sample it
 * stops there; otherwise it adds current memory and world counts from that sample, then peaks, the
 * largest memory jump and a timeline. Small helpers format byte counts as megabytes, seconds as
 * compact durations, and blank strings as "unknown", so missing device fields still give a
 * complete line.
 */
using System.Globalization;
using System.Text;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Device + game info for the report header.
    /// </summary>
    public readonly struct DiagnosticDeviceInfo
    {
        public string Model { get; init; }
        public string Os { get; init; }
        public string Cpu { get; init; }
        public int CpuCores { get; init; }
        public string Gpu { get; init; }
        public string Renderer { get; init; }
        /// <summary>
        /// A negative value prints as "n/a" through Mb rather than a negative megabyte figure.
        /// </summary>
        public long TotalRamBytes { get; init; }
        public string GameVersion { get; init; }
        public string ScreenSize { get; init; }
        public double Fps { get; init; }
        public double MinFps { get; init; }
    }

    /// <summary>
    /// The host-neutral plain-text readout: device, current memory + world, peaks, the biggest memory jump, and a
    /// small timeline. One string out, no platform API: any platform share or paste destination consumes it.
    /// </summary>
    public static class DiagnosticReport
    {
        /// <summary>
        /// Compose the report.
        /// </summary>
        public static string Build(MemoryRecorder recorder, DiagnosticDeviceInfo device)
        {
            StringBuilder sb = new StringBuilder(1024);

            sb.Append("=== GARLEZA DIAGNOSTICS ===\n");
            sb.Append("build   ").Append(Or(device.GameVersion)).Append('\n');
            sb.Append("device  ").Append(Or(device.Model)).Append("  ").Append(Or(device.Os)).Append('\n');
            sb.Append("cpu     ").Append(Or(device.Cpu));
            // A core count of zero or less leaves out the " xN" suffix, so an unknown count prints
            // as just the CPU name.
            if (device.CpuCores > 0)
            {
                sb.Append(" x").Append(device.CpuCores);
            }
            sb.Append('\n');
            sb.Append("gpu     ").Append(Or(device.Gpu)).Append("  [").Append(Or(device.Renderer)).Append("]\n");
            sb.Append("ram     ").Append(Mb(device.TotalRamBytes)).Append('\n');
            sb.Append("screen  ").Append(Or(device.ScreenSize)).Append('\n');
            sb.Append("fps     ").Append(device.Fps.ToString("F0", CultureInfo.InvariantCulture))
              .Append("  (min ").Append(device.MinFps.ToString("F0", CultureInfo.InvariantCulture)).Append(")\n");

            MemorySample? latest = recorder.Latest;
            // With no samples the report ends here after the note, without the "=== END ==="
            // trailer that the full report gets.
            if (latest is null)
            {
                sb.Append("\n(no memory samples yet)\n");
                return sb.ToString();
            }
            MemorySample s = latest.Value;

            sb.Append("\n--- MEMORY NOW ---\n");
            sb.Append("managed heap   ").Append(Mb(s.ManagedBytes)).Append('\n');
            sb.Append("engine static  ").Append(Mb(s.EngineStaticBytes)).Append('\n');
            sb.Append("allocated tot  ").Append(Mb(s.TotalAllocatedBytes)).Append('\n');
            sb.Append("gc counts      g0=").Append(s.Gen0Collections).Append(" g1=").Append(s.Gen1Collections)
              .Append(" g2=").Append(s.Gen2Collections).Append('\n');

            sb.Append("\n--- WORLD NOW ---\n");
            sb.Append("vessels ").Append(s.VesselCount).Append("  (debris ").Append(s.DebrisCount).Append(")\n");
            sb.Append("parts   ").Append(s.PartCount).Append('\n');
            sb.Append("rewind  short=").Append(s.RewindShortCount).Append(" long=").Append(s.RewindLongCount).Append('\n');
            sb.Append("body    ").Append(Or(s.PrimaryBodyId)).Append("  warp x")
              .Append(s.TimeScale.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("session ").Append(Duration(s.SessionSeconds)).Append('\n');

            sb.Append("\n--- PEAKS ---\n");
            // Each peak line appears only when the recorder holds that sample, so the PEAKS
            // heading can be followed by no lines at all.
            if (recorder.PeakManaged is MemorySample pm)
            {
                sb.Append("peak heap    ").Append(Mb(pm.ManagedBytes)).Append("  at ").Append(Duration(pm.SessionSeconds))
                  .Append(", ").Append(pm.VesselCount).Append(" vessels").Append(", ").Append(pm.PartCount).Append(" parts\n");
            }
            if (recorder.PeakVessels is MemorySample pv)
            {
                sb.Append("peak vessels ").Append(pv.VesselCount).Append("  at ").Append(Duration(pv.SessionSeconds))
                  .Append(", heap ").Append(Mb(pv.ManagedBytes)).Append('\n');
            }
            // The jump line needs both a recorded sample and a positive byte count. The window is
            // the fixed literal 5.0 formatted with "0.#", which prints as "5".
            if (recorder.LargestJumpAt is MemorySample lj && recorder.LargestJumpBytes > 0L)
            {
                sb.Append("biggest jump +").Append(Mb(recorder.LargestJumpBytes)).Append(" in ")
                  .Append((5.0).ToString("0.#", CultureInfo.InvariantCulture)).Append("s, at ")
                  .Append(Duration(lj.SessionSeconds)).Append(" (").Append(lj.VesselCount).Append(" vessels)\n");
            }

            AppendTimeline(sb, recorder);

            sb.Append("=== END ===\n");
            return sb.ToString();
        }

        private static void AppendTimeline(StringBuilder sb, MemoryRecorder r)
        {
            int n = r.Timeline.Count;
            // With fewer than two timeline samples the whole timeline section, including its
            // heading and sample count, is omitted.
            if (n < 2)
            {
                return;
            }

            sb.Append("\n--- TIMELINE (heap MB / vessels) ---\n");
            for (int i = 0; i < n; i++)
            {
                MemorySample m = r.Timeline[i];
                // Heap is rounded to whole megabytes here, for example 157286400 bytes / 1048576 =
                // 150, unlike the one-decimal Mb helper.
                string mb = (m.ManagedBytes / (1024.0 * 1024.0)).ToString("F0", CultureInfo.InvariantCulture);
                // Left-padding the duration to 7 characters and the megabyte figure to 5 keeps the
                // columns aligned for typical values.
                sb.Append(Duration(m.SessionSeconds).PadLeft(7)).Append("  ")
                  .Append(mb.PadLeft(5)).Append("  ").Append(m.VesselCount).Append('\n');
            }
            sb.Append("(samples ").Append(r.SampleCount).Append(")\n");
        }

        private static string Mb(long bytes)
        {
            // Negative byte counts are treated as unavailable. Otherwise one decimal is kept, for
            // example 1572864 bytes gives "1.5 MB".
            if (bytes < 0L)
            {
                return "n/a";
            }
            return (bytes / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        }

        private static string Duration(double seconds)
        {
            // Negative seconds are clamped so the report never shows a negative duration.
            if (seconds < 0.0)
            {
                seconds = 0.0;
            }
            // The cast truncates fractions, and seconds are dropped once an hour is reached:
            // 3725.9 gives total 3725, h=1, m=2, so "1h02m". 125 gives "2m05s" and 42 gives "42s".
            int total = (int)seconds;
            int h = total / 3600;
            int m = (total % 3600) / 60;
            int sec = total % 60;
            return h > 0 ? h + "h" + m.ToString("00") + "m" : (m > 0 ? m + "m" + sec.ToString("00") + "s" : sec + "s");
        }

        private static string Or(string value)
        {
            // Null, empty or whitespace-only values all print as "unknown", so a header line never
            // ends with a blank field.
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }
    }
}
