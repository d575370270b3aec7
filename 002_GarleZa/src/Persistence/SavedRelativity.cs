using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Persistence
{
	/// <summary>
	/// The relative-time reference state at the moment a document was last saved.
	/// All offsets are <b>differential</b>: they are subtracted from the
	/// corresponding live integrators at load time rather than being installed as
	/// absolute values, so any time origin the loading process establishes
	/// (<c>SimulationClock.Genesis</c>, the GPS time platform, an archive load's
	/// import origin) is preserved for every sim second that accrues afterwards and
	/// the saved representative time is reproduced exactly at the reference moment.
	/// </summary>
	public sealed record SavedRelativity
	{
		/// <summary>
		/// The displayed simulation time's offset from
		/// <c>SimulationClock.Genesis</c>. The displayed time clock runs as
		/// <c>Genesis + SecondsSinceStart + UniverseTimeOffset</c>, so capturing
		/// this offset freezes the saved moment while leaving the transit engine's
		/// continuous <c>SecondsSinceStart</c> running undisturbed.
		/// </summary>
		public PreciseTime UniverseTimeOffset { get; init; }

		/// <summary>
		/// The session transit's proper (controlled) velocity, light-years per
		/// sim-second. Session-scoped: saved so the document remembers the
		/// operator's coasting velocity, and so archive position updates resume
		/// carrying the session's aboard-time state at the original transit clock
		/// instants they were keyframed to.
		/// </summary>
		public Vec2D TransitProperVelocity { get; init; }

		/// <summary>
		/// The departure instant (s since start) of the restored
		/// <see cref="TransitProperVelocity"/>; paired with
		/// <see cref="TransitDepartureUniverseTime"/> to reconstruct the session's
		/// piecewise-continuous aboard accumulation.
		/// </summary>
		public double TransitDepartureSimTime { get; init; }

		/// <summary>
		/// The display's representative instant at the departure instant, for the
		/// same reconstruction.
		/// </summary>
		public PreciseTime TransitDepartureUniverseTime { get; init; }

		/// <summary>
		/// Each archive's universe-time offset (the simulation's representative
		/// time minus that archive's internal playhead), keyed by archive type
		/// name. Subtracted from the live archive playheads at load so the saved
		/// absolute playheads are reproduced.
		/// </summary>
		public IReadOnlyDictionary<string, PreciseTime> ArchiveOffsets { get; init; } = new Dictionary<string, PreciseTime>();

		/// <summary>
		/// The system clock's own integrator offset at the saved moment,
		/// distinct from <see cref="UniverseTimeOffset"/>: that one is the
		/// representative simulation time's offset, while this is the per-system
		/// clock's. Recording both lets a save round-trip driven by the system
		/// clock's integrator reproduce its absolute time exactly at the reference
		/// moment, just as archive clocks already do.
		/// </summary>
		public PreciseTime SystemClockEpoch { get; init; }

		/// <summary>
		/// Per-archive analogue of <see cref="SystemClockEpoch"/>, keyed by
		/// archive type name exactly as in <see cref="ArchiveOffsets"/>: each
		/// archive's own clock offset is captured explicitly so the restore stays
		/// exact for every archive clock.
		/// </summary>
		public IReadOnlyDictionary<string, PreciseTime> ArchiveClockEpochs { get; init; } = new Dictionary<string, PreciseTime>();

		/// <summary>
		/// The live chart frame's origin remainder, in light-years, at the saved
		/// moment.
		/// </summary>
		public Vec2D FrameOriginRemainderLightYears { get; init; }
	}
}
