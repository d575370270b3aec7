using System;
using System.Diagnostics;
using System.IO;

namespace GarleZa.Net
{
    /// A detailed, machine-readable timeline of one session's network and frame behaviour. It is
    /// switched on without a rebuild: create an empty <see cref="Marker"/> file in the log directory
    /// and this instance starts writing. Without the marker no file is written and the lines are kept
    /// only in the in-memory rings.
    ///
    /// Samples (cadenced readouts) and events (transitions and per-frame anomalies) are kept apart,
    /// each in its own in-memory ring, so a burst of events never overwrites the sample history. The
    /// file is flushed every second and capped in size.
    public sealed class NetDiagnostics : IDisposable
    {
        /// The arming marker filename. A file needs no client code, changes nothing for anyone who did
        /// not create it, and works even when the game will not start.
        public const string Marker = "multiplayer_diag.txt";

        /// The sample cadence, seconds.
        public const double SampleSeconds = 1;

        /// The in-memory event ring capacity.
        public const int EventCapacity = 1500;

        /// The in-memory sample ring capacity — a separate ring so samples are never overwritten by the
        /// events that arrive between them.
        public const int SampleCapacity = 1500;

        // The on-disk file cap. Once reached the file stops growing; the in-memory rings keep rotating.
        private const long MaxBytes = 64L * 1024 * 1024;
        private const double FlushSeconds = 1;
        private const double SlowTickSeconds = 0.05; // a fixed-step tick loop this slow
        private const double HitchSeconds = 0.1; // one whole frame this long

        private StreamWriter _writer;
        private readonly RotatingLogFile _rotating;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _gate = new object();
        /// <summary>
        /// The counters are long, so the modulo ring index does not overflow at any realistic line
        /// count.
        /// </summary>
        private long _eventCount, _sampleCount, _bytes;
        private bool _full;
        private double _lastFlush, _nextSample;

        private NetDiagnostics(StreamWriter writer, string side, RotatingLogFile rotating)
        {
            _writer = writer;
            _rotating = rotating;
            Side = side;
            OpenedUtc = DateTime.UtcNow;
        }

        /// The per-run file name for one side; each side writes its own file so writes never interleave.
        public static string FileFor(string side) => "multiplayer_diag_" + side + ".log";

        /// The side tag this instance writes, fixed at Open.
        public string Side { get; }

        /// True while the file writer exists.
        public bool WritesFile
        {
            get { lock (_gate) { return _writer != null; } }
        }

        /// When this instance was opened.
        public DateTime OpenedUtc { get; }

        /// The event-time clock, seconds since open.
        public double Elapsed => _clock.Elapsed.TotalSeconds;

        /// The mirror for written lines, assigned after Open. The mirrored line carries a DIAG prefix.
        /// It is invoked synchronously from the calling thread, and only while the file writer exists.
        public Action<string> Mirror { get; set; }

        /// Whether the marker file exists in a directory — what Open gates on.
        public static bool IsArmed(string root)
        {
            return File.Exists(Path.Combine(root, Marker));
        }

        /// Creates or deletes the marker file, so logging is on or off after a restart. False if the
        /// file operation failed.
        public static bool SetArmed(string root, bool armed)
        {
            try
            {
                string path = Path.Combine(root, Marker);
                if (armed)
                {
                    // The directory may not exist yet when arming, so it is created first.
                    Directory.CreateDirectory(root);
                    // An existing marker is left as is, so arming twice changes nothing.
                    if (!File.Exists(path))
                        File.WriteAllBytes(path, Array.Empty<byte>());
                }
                else if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// The runtime file switch. true: open this side's per-run file, write the in-memory event and
        /// sample rings as a backlog, and reset the size cap. false: flush and close (WritesFile turns
        /// false). False if the file could not be opened.
        public bool SetFileLogging(string root, bool on)
        {
            lock (_gate)
            {
                if (!on)
                {
                    // Errors on close are swallowed and the writer is dropped regardless, so
                    // switching off always succeeds.
                    try { _writer?.Flush(); _writer?.Dispose(); }
                    catch (Exception) { }
                    _writer = null;
                    return true;
                }
                if (_writer != null)
                {
                    // Already on: a second switch-on must not reset the cap or the counters.
                    return true;
                }
                try
                {
                    // Append keeps earlier runs' lines in the file. ReadWrite sharing lets the
                    // file be read while it is being written.
                    StreamWriter writer = new StreamWriter(new FileStream(Path.Combine(root, FileFor(Side)),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    writer.WriteLine("--- file log started utc=" + DateTime.UtcNow.ToString("O")
                        + "; the lines below are the timeline kept in memory so far ---");
                    // The event backlog is written whole before the sample backlog, so the two are
                    // not interleaved by time. Recent takes the same gate again, which Monitor
                    // allows on the owning thread.
                    foreach (string[] ring in new[] { Recent(false), Recent(true) })
                    {
                        foreach (string line in ring)
                            writer.WriteLine(line);
                    }
                    writer.Flush();
                    // The writer is kept only after the header and backlog succeed. If that
                    // throws, _writer stays null and logging stays off.
                    _writer = writer;
                    _full = false;
                    // The backlog written above is not counted toward the cap; counting starts
                    // from the next Line.
                    _bytes = 0;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>The per-run diagnostic file path for a root and side.</summary>
        public static string PathFor(string root, string side)
        {
            return Path.Combine(root, FileFor(side));
        }

        /// <summary>Open the per-run file for a side in a log directory if, and only if, the marker
        /// file is present, and set up this instance's in-memory rings. Without the marker no file is
        /// opened and only the in-memory rings are kept. Safe to call unconditionally at start.</summary>
        public static NetDiagnostics Open(string root, string side, RotatingLogFile rotating = null)
        {
            StreamWriter writer = null;
            try
            {
                if (File.Exists(Path.Combine(root, Marker)))
                    writer = new StreamWriter(new FileStream(Path.Combine(root, FileFor(side)),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            catch (Exception)
            {
                // A failed open leaves the instance ring-only rather than throwing to the caller.
                writer = null; // the instrument never breaks the game
            }
            NetDiagnostics diag = new NetDiagnostics(writer, side, rotating);
            // This first line always lands in the event ring and the rotating log, even when no
            // file was opened.
            diag.Line("diag", "opened side=" + side + " utc=" + diag.OpenedUtc.ToString("O")
                + " file=" + (writer != null ? 1 : 0));
            return diag;
        }

        /// A sample line (cadenced key=value readouts) vs an event line (a transition or per-frame
        /// anomaly).
        public static bool IsSample(string kind) =>
            kind == "client" || kind == "nearest" || kind == "frame" || kind == "scene"
            || kind == "world" || kind == "peer";

        // The in-memory history, one ring per kind so samples and events never contend for capacity.
        private readonly string[] _events = new string[EventCapacity];
        private readonly string[] _samples = new string[SampleCapacity];

        /// <summary>The most recent in-memory lines, oldest first: true picks the sample ring, false
        /// the event ring.</summary>
        public string[] Recent(bool samples)
        {
            lock (_gate)
            {
                string[] ring = samples ? _samples : _events;
                // n is the number of lines the ring still holds: the total written, capped at its
                // capacity. Before the ring wraps, n equals the count.
                int n = (int)Math.Min(samples ? _sampleCount : _eventCount, ring.Length);
                long count = samples ? _sampleCount : _eventCount;
                string[] buf = new string[n];
                for (int k = 0; k < n; k++)
                    buf[k] = ring[(count - n + k) % ring.Length];
                return buf;
            }
        }

        /// Record one timeline line. Every line joins its in-memory ring and, when present, the
        /// rotating log; it is written to the file while the file is open and below its cap, and
        /// forwarded to Mirror while the file writer exists. Flushes happen at most once per second.
        public void Line(string kind, string text)
        {
            string line = $"{DateTime.UtcNow:HH:mm:ss.fff} +{Elapsed:0.000} {Side} {kind} {text}";
            lock (_gate)
            {
                if (IsSample(kind))
                    _samples[_sampleCount++ % _samples.Length] = line;
                else
                    _events[_eventCount++ % _events.Length] = line;

                if (_rotating != null)
                {
                    _rotating.WriteLine(line);
                    // With no per-run writer, flush the rotating log on the same 1s cadence.
                    if (_writer == null && Elapsed - _lastFlush >= FlushSeconds)
                    {
                        _lastFlush = Elapsed;
                        _rotating.Flush();
                    }
                }

                if (_writer != null && !_full)
                {
                    try
                    {
                        _writer.WriteLine(line);
                        // This counts characters plus one for the newline, not encoded bytes, so
                        // the cap is approximate when lines hold non-ASCII text.
                        _bytes += line.Length + 1;
                        if (_bytes > MaxBytes)
                        {
                            // The line that crosses the cap and this notice are still written.
                            // From here on the file gets nothing until SetFileLogging turns it on
                            // again.
                            _full = true;
                            _writer.WriteLine("diag file size limit reached; further lines are only mirrored");
                        }
                        if (Elapsed - _lastFlush >= FlushSeconds)
                        {
                            _lastFlush = Elapsed;
                            _writer.Flush();
                            _rotating?.Flush();
                        }
                    }
                    catch (Exception)
                    {
                        _full = true; // the instrument never breaks the game
                    }
                }
            }
            if (_writer != null)
                Mirror?.Invoke("DIAG " + line);
        }

        // ---- frame-time / tick-time stats ----
        private int _frames, _slowTicks, _hitches;
        private double _dtSum, _dtMax, _tickSum, _tickMax;

        /// One finished render frame: the frame's wall dt and the whole tick-loop time.
        public void NoteFrame(double wallDt, double tickSeconds)
        {
            _frames++;
            _dtSum += wallDt;
            _dtMax = Math.Max(_dtMax, wallDt);
            _tickSum += tickSeconds;
            _tickMax = Math.Max(_tickMax, tickSeconds);
            // The comparison is strict: a tick loop of exactly SlowTickSeconds is not counted as
            // slow, and likewise for hitches.
            if (tickSeconds > SlowTickSeconds)
                _slowTicks++;
            if (wallDt > HitchSeconds)
                _hitches++;
        }

        /// Whether the sample window has elapsed. When it has, writes the "frame" sample for the
        /// window (if any frame was noted), resets the frame accumulators and returns true.
        public bool SampleDue()
        {
            double now = Elapsed;
            // _nextSample starts at 0, so the first call is always due. With no frames noted it
            // writes nothing and only starts the window.
            if (now < _nextSample)
                return false;
            // The next window counts from now, not from the previous deadline. A late call
            // therefore yields one sample rather than a burst of catch-up samples.
            _nextSample = now + SampleSeconds;
            if (_frames > 0)
                Line("frame", string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"n={_frames} dt_avg={_dtSum / _frames * 1000:0.0}ms dt_max={_dtMax * 1000:0.0}ms " +
                    $"tick_avg={_tickSum / _frames * 1000:0.00}ms tick_max={_tickMax * 1000:0.00}ms " +
                    $"slow_ticks={_slowTicks} hitches={_hitches}"));
            _frames = 0;
            // The accumulators are reset even when no frame was noted, so every window starts
            // empty.
            _dtSum = _dtMax = _tickSum = _tickMax = 0;
            _slowTicks = _hitches = 0;
            return true;
        }

        /// Flush and close.
        public void Dispose()
        {
            lock (_gate)
            {
                try { _writer?.Flush(); _writer?.Dispose(); }
                catch (Exception) { }
                _rotating?.Flush();
            }
        }
    }
}
