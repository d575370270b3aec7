using System;

namespace GarleZa.Core.Sim
{
	/// <summary>
	/// Decides, second by second, whether the flight has stopped making progress: the simulated
	/// clock is expected to advance by the vessel's real-time rate multiplied by the real time
	/// elapsed, and a window that falls too short of that is a stall.
	///
	/// The expectation is rate times wall clock and never rate times frames. A dropped frame is
	/// the same wall clock with less to show for it — it shortens a window's time, never its
	/// expectation.
	/// </summary>
	public sealed class FlightStallDetector
	{
		/// <summary>Seconds of wall clock per judged window.</summary>
		public const double WindowSeconds = 1.0;

		/// <summary>Consecutive stalled windows before the episode begins.</summary>
		public const int WindowsToBegin = 5;

		/// <summary>Consecutive healthy windows before the episode ends.</summary>
		public const int WindowsToEnd = 2;

		/// <summary>Progress below this fraction of the expected advance is a stall.</summary>
		public const double StalledProgressFraction = 0.5;

		/// <summary>What one frame cost.</summary>
		public readonly record struct Frame(
			double RealSeconds,
			double FrameSeconds,
			double TickSeconds,
			bool Dropped,
			double SimSeconds,
			double ExpectedRate,
			double MaxStepSeconds = double.PositiveInfinity)
		{
			public double RealSeconds { get; init; } = RealSeconds;
			public double FrameSeconds { get; init; } = FrameSeconds;
			public double TickSeconds { get; init; } = TickSeconds;
			public bool Dropped { get; init; } = Dropped;
			public double SimSeconds { get; init; } = SimSeconds;
			public double ExpectedRate { get; init; } = ExpectedRate;
			public double MaxStepSeconds { get; init; } = MaxStepSeconds;
		}

		/// <summary>The result of offering one frame.</summary>
		public enum Change { None, Began, Ended }

		private readonly Totals _window = new();
		private int _stalledRun;
		private int _healthyRun;

		/// <summary>Whether an episode is underway.</summary>
		public bool Stalled { get; private set; }

		/// <summary>
		/// Everything observed during the current or most recent episode: the stalled windows
		/// from its beginning onwards.
		/// </summary>
		public Totals Episode { get; } = new();

		/// <summary>
		/// The simulated progress a window of this length at this rate is owed. The cap at
		/// <c>rate × MaxStepSeconds</c> mirrors the engine's own step cap: a single frame can
		/// never advance the clock by more, so a window full of dropped frames is owed that and
		/// no more. The floor stops a sub-1× rate being owed less per second than it produces.
		/// </summary>
		public static double ExpectedAdvance(double realSeconds, double rate, double maxStepSeconds)
		{
			// A non-positive or NaN step cap means no cap. Example: 0.25 s at rate 4 with a 0.1 s
			// cap owes max(0.4, 0.25) = 0.4; at rate 0.5 the floor wins, max(0.05, 0.125) = 0.125.
			var advance = maxStepSeconds > 0.0 ? Math.Min(realSeconds, maxStepSeconds) : realSeconds;
			return Math.Max(rate * advance, Math.Min(rate, 1.0) * realSeconds);
		}

		public Change Offer(in Frame frame)
		{
			_window.Add(frame);
			// Frames accumulate until at least one wall-clock second is held; a single long frame
			// can fill a window alone.
			if (_window.RealSeconds < WindowSeconds)
				return Change.None;
			// A window owed nothing, such as one at rate zero, is dropped without touching either
			// run, so it neither extends nor breaks a streak.
			if (_window.ExpectedSimSeconds <= 0.0)
			{
				_window.Clear();
				return Change.None;
			}
			var change = Change.None;
			if (_window.IsStalled)
			{
				// The windows that begin the episode belong to it.
				if (!Stalled && _stalledRun == 0)
					Episode.Clear();
				// Episode is cleared only when a stalled run starts outside an episode, so after
				// Ended it still holds the finished one. Healthy windows are never added to it.
				Episode.Add(_window);
				_stalledRun++;
				_healthyRun = 0;
				// Began fires once, on the fifth consecutive stalled window; later stalled windows
				// only extend the episode.
				if (!Stalled && _stalledRun >= WindowsToBegin)
				{
					Stalled = true;
					change = Change.Began;
				}
			}
			else
			{
				_stalledRun = 0;
				// Healthy windows count only during an episode, and any stalled window resets the
				// count, so Ended needs two in a row.
				if (Stalled && ++_healthyRun >= WindowsToEnd)
				{
					Stalled = false;
					_healthyRun = 0;
					change = Change.Ended;
				}
			}
			_window.Clear();
			return change;
		}

		/// <summary>What one stretch of wall clock cost, and what it should have bought.</summary>
		public sealed class Totals
		{
			public int Windows { get; private set; }
			public int Frames { get; private set; }
			public int DroppedFrames { get; private set; }
			public double RealSeconds { get; private set; }
			public double FrameSeconds { get; private set; }
			public double TickSeconds { get; private set; }
			public double SimSeconds { get; private set; }
			public double ExpectedSimSeconds { get; private set; }
			public double LongestGapSeconds { get; private set; }
			public double LongestFrameSeconds { get; private set; }
			public double LongestTickSeconds { get; private set; }

			/// <summary>Simulated seconds gained per expected.</summary>
			public double Progress => ExpectedSimSeconds > 0.0 ? SimSeconds / ExpectedSimSeconds : 1.0;

			/// <summary>
			/// Example: 2.0 s expected and 0.9 s gained is stalled, since 0.9 &lt; 0.5 × 2.0.
			/// </summary>
			public bool IsStalled =>
				ExpectedSimSeconds > 0.0 && SimSeconds < StalledProgressFraction * ExpectedSimSeconds;

			internal void Add(in Frame frame)
			{
				// NaN, infinite, zero and negative inputs count as zero, so one bad frame cannot
				// poison the sums. The step cap is passed on unfiltered.
				var real = Finite(frame.RealSeconds);
				var frameSeconds = Finite(frame.FrameSeconds);
				var tick = Finite(frame.TickSeconds);
				Frames++;
				if (frame.Dropped)
					DroppedFrames++;
				RealSeconds += real;
				FrameSeconds += frameSeconds;
				TickSeconds += tick;
				SimSeconds += Finite(frame.SimSeconds);
				ExpectedSimSeconds +=
					ExpectedAdvance(real, Finite(frame.ExpectedRate), frame.MaxStepSeconds);
				if (real > LongestGapSeconds)
					LongestGapSeconds = real;
				if (frameSeconds > LongestFrameSeconds)
					LongestFrameSeconds = frameSeconds;
				if (tick > LongestTickSeconds)
					LongestTickSeconds = tick;
			}

			internal void Add(Totals window)
			{
				// Windows counts merged windows only; a window built from frames leaves it at
				// zero.
				Windows++;
				Frames += window.Frames;
				DroppedFrames += window.DroppedFrames;
				RealSeconds += window.RealSeconds;
				FrameSeconds += window.FrameSeconds;
				TickSeconds += window.TickSeconds;
				SimSeconds += window.SimSeconds;
				ExpectedSimSeconds += window.ExpectedSimSeconds;
				if (window.LongestGapSeconds > LongestGapSeconds)
					LongestGapSeconds = window.LongestGapSeconds;
				if (window.LongestFrameSeconds > LongestFrameSeconds)
					LongestFrameSeconds = window.LongestFrameSeconds;
				if (window.LongestTickSeconds > LongestTickSeconds)
					LongestTickSeconds = window.LongestTickSeconds;
			}

			internal void Clear()
			{
				Windows = 0;
				Frames = 0;
				DroppedFrames = 0;
				RealSeconds = 0.0;
				FrameSeconds = 0.0;
				TickSeconds = 0.0;
				SimSeconds = 0.0;
				ExpectedSimSeconds = 0.0;
				LongestGapSeconds = 0.0;
				LongestFrameSeconds = 0.0;
				LongestTickSeconds = 0.0;
			}

			private static double Finite(double value) =>
				double.IsFinite(value) && value > 0.0 ? value : 0.0;
		}
	}
}
