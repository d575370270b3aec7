using System;
using System.Runtime;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Persistence.Lag;

namespace GarleZa.Engine
{
    /// <summary>
    /// Process-wide rolling frame log, always on. One ring read by the snapshot.
    ///
    /// Nothing is drawn: every number is read from the engine or from counters
    /// the GC keeps anyway, so the per frame cost is a handful of reads.
    /// Frame times come from Time.GetTicksUsec(), not from delta, because delta
    /// is what this class is trying to explain.
    /// </summary>
    internal static class LagSnapshotRecorder
    {
        /// <summary>
        /// At 60 fps, 8192 frames hold about 136 s of history (8192 / 60 = 136.5).
        /// </summary>
        public const int Capacity = 8192;

        private static long _lastUsec;
        private static double _clock;
        private static float _flightMs;
        private static float _tickMs;
        private static bool _flightSeen;
        private static long _lastAllocated;
        private static double _lastPauseMs;
        private static double _lastSimTime = double.NaN;

        /// <summary>Frames for this process, oldest overwritten.</summary>
        public static readonly LagFrameRing Ring = new(Capacity);

        /// <summary>
        /// Called with the flight loop's own measurement of a physics tick, stored
        /// and written into the next frame.
        /// </summary>
        public static void NoteFlight(double flightSeconds, double tickSeconds)
        {
            _flightMs = (float)(flightSeconds * 1000.0);
            _tickMs = (float)(tickSeconds * 1000.0);
            _flightSeen = true;
        }

        /// <summary>Called once per _process. The first call primes the baselines.</summary>
        public static void Frame(bool paused)
        {
            ulong now = Time.GetTicksUsec();
            long nowUsec = (long)now;
            // Zero means not yet primed. The first call has no earlier timestamp to subtract, so
            // it only stores baselines and adds no frame.
            if (_lastUsec == 0)
            {
                _lastUsec = nowUsec;
                _lastAllocated = GC.GetAllocatedBytesForCurrentThread();
                _lastPauseMs = GC.GetTotalPauseDuration().TotalMilliseconds;
                return;
            }

            // The elapsed time is in microseconds, for example 16667 us gives 16.667 ms. _clock
            // adds the same span in seconds.
            float realMs = (nowUsec - _lastUsec) / 1000f;
            _lastUsec = nowUsec;
            _clock += realMs / 1000.0;

            // This counts only bytes allocated on the calling thread, so allocations made by
            // worker threads are not included.
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            double pauseMs = GC.GetTotalPauseDuration().TotalMilliseconds;

            // Sim time advanced since the previous frame.
            WorldState world = DiagnosticsCollector.World;
            Simulator sim = DiagnosticsCollector.Simulator;
            float simSeconds = 0f;
            if (world != null)
            {
                double t = world.SimTime;
                // NaN means there is no earlier sim time. After the world disappears and comes
                // back, the first frame reports 0 rather than a jump measured against the old
                // world.
                if (double.IsNaN(_lastSimTime) == false)
                {
                    simSeconds = (float)(t - _lastSimTime);
                }
                _lastSimTime = t;
            }
            else
            {
                _lastSimTime = double.NaN;
            }

            // Bit 1 means the tree is paused and bit 2 means a world was present.
            byte flags = 0;
            if (paused)
            {
                flags |= 1;
            }
            if (world != null)
            {
                flags |= 2;
            }

            LagFrame frame = new()
            {
                Time = _clock,
                RealMs = realMs,
                TickMs = _flightSeen ? _tickMs : 0f,
                FlightMs = _flightSeen ? _flightMs : 0f,
                SimSeconds = simSeconds,
                Warp = sim == null ? 0f : (float)sim.TimeWarp.EffectiveRate,
                Vessels = world?.Vessels.Count ?? 0,
                Gen0 = GC.CollectionCount(0),
                Gen1 = GC.CollectionCount(1),
                Gen2 = GC.CollectionCount(2),
                AllocatedKb = (int)System.Math.Min(int.MaxValue,
                    (allocated - _lastAllocated) / 1024L),
                GcPauseMs = (float)(pauseMs - _lastPauseMs),
                ProcessMs = (float)(Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0),
                PhysicsMs = (float)(Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0),
                DrawCalls = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame),
                Objects = (int)Performance.GetMonitor(Performance.Monitor.ObjectCount),
                Flags = flags,
            };
            Ring.Add(ref frame);

            // The baselines are moved only after the frame is built, so each frame holds the
            // change since the previous frame.
            _lastAllocated = allocated;
            _lastPauseMs = pauseMs;
            _flightSeen = false;
        }
    }
}
