/*
 * Holds the fixed list of readout numbers, each with its enum value, string id, labels, help text,
 * group and sample text, and turns enum values, string ids, groups and flight situations into
 * those entries and display strings. At type initialization an array indexed by each stat's
 * integer value is built from All, so lookup by enum is a bounds check and an index, while lookup
 * by id walks the list. ReadoutLayout calls TryGet to drop stats with no entry and walks
 * Situations when it shows or hides a number everywhere. ReadoutDefaults supplies a row list for
 * each of those same six situations.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim.Readout
{
	// Every number the player can put on their readout, with its labels, help text,
	// group and a sample value.
	public static class ReadoutCatalog
	{
		// Display order per group.
		public static readonly IReadOnlyList<ReadoutStatDef> All = new ReadoutStatDef[]
		{
			new(ReadoutStat.Altitude, "altitude",
				Loc.Mark("ALT"), Loc.Mark("Altitude"),
				Loc.Mark("Height above the ground below you, or above sea level when you are high up."),
				ReadoutStatGroup.Flight, "12.40 km"),
			new(ReadoutStat.Speed, "speed",
				Loc.Mark("SPD"), Loc.Mark("Speed"),
				Loc.Mark("How fast you are moving around the world you are near."),
				ReadoutStatGroup.Flight, "842.0 m/s"),
			new(ReadoutStat.VerticalSpeed, "verticalSpeed",
				Loc.Mark("VS"), Loc.Mark("Vertical speed"),
				Loc.Mark("Climb rate. Negative means you are coming down: the number to watch when landing."),
				ReadoutStatGroup.Flight, "+126 m/s"),
			new(ReadoutStat.HorizontalSpeed, "horizontalSpeed",
				Loc.Mark("HS"), Loc.Mark("Horizontal speed"),
				Loc.Mark("Speed along the ground. Bring it near zero before touching down."),
				ReadoutStatGroup.Flight, "310 m/s"),
			new(ReadoutStat.Throttle, "throttle",
				Loc.Mark("THR"), Loc.Mark("Throttle"),
				Loc.Mark("Engine power setting, with OFF while the engines are shut down."),
				ReadoutStatGroup.Flight, "75%"),
			new(ReadoutStat.ThrustToWeight, "twr",
				Loc.Mark("TWR"), Loc.Mark("Thrust to weight"),
				Loc.Mark("Engine push compared with your weight here. Left: now. Right: full throttle. Above 1.00 you can lift off."),
				ReadoutStatGroup.Engines, "1.42/1.80"),
			new(ReadoutStat.Acceleration, "acceleration",
				Loc.Mark("ACC"), Loc.Mark("Acceleration"),
				Loc.Mark("How fast your engines change your speed. Left: now. Right: full throttle. The number to plan a burn with far from any world."),
				ReadoutStatGroup.Engines, "3.1/12.4 m/s²"),
			new(ReadoutStat.Thrust, "thrust",
				Loc.Mark("THRUST"), Loc.Mark("Thrust"),
				Loc.Mark("The force your engines are producing right now."),
				ReadoutStatGroup.Engines, "1,240 kN"),
			new(ReadoutStat.Sail, "sail",
				Loc.Mark("SAIL"), Loc.Mark("Solar sail"),
				Loc.Mark("The force from starlight, or why the sail is not pushing. Above 5% of light speed a craft cannot arrive at a star, so even inside its zone it gets no starlight. Shown only on craft with sails."),
				ReadoutStatGroup.Engines, "11.4 mN"),
			new(ReadoutStat.Mass, "mass",
				Loc.Mark("MASS"), Loc.Mark("Mass"),
				Loc.Mark("Total mass of the craft, fuel included."),
				ReadoutStatGroup.Engines, "86.2 t"),
			new(ReadoutStat.Fuel, "fuel",
				Loc.Mark("FUEL"), Loc.Mark("Fuel left (all tanks)"),
				Loc.Mark("Fuel in every tank as a share of full."),
				ReadoutStatGroup.Engines, "64%"),
			new(ReadoutStat.DeltaV, "deltaV",
				Loc.Mark("DV"), Loc.Mark("Delta-v (this stage)"),
				Loc.Mark("How much you can still change your speed with this stage's fuel. Compare it with the burn you plan."),
				ReadoutStatGroup.Engines, "2,310 m/s"),
			new(ReadoutStat.BurnTime, "burnTime",
				Loc.Mark("BURN"), Loc.Mark("Burn time (this stage)"),
				Loc.Mark("How long this stage's fuel lasts at the current throttle."),
				ReadoutStatGroup.Engines, "1:48"),
			new(ReadoutStat.Apoapsis, "apoapsis",
				Loc.Mark("AP"), Loc.Mark("Apoapsis"),
				Loc.Mark("The highest point of your path."),
				ReadoutStatGroup.Orbit, "182.4 km"),
			new(ReadoutStat.TimeToApoapsis, "timeToApoapsis",
				Loc.Mark("T-AP"), Loc.Mark("Time to apoapsis"),
				Loc.Mark("Time until you reach the highest point. Shown while climbing."),
				ReadoutStatGroup.Orbit, "2:31"),
			new(ReadoutStat.Periapsis, "periapsis",
				Loc.Mark("PE"), Loc.Mark("Periapsis"),
				Loc.Mark("The lowest point of your path. Above the atmosphere means a stable orbit."),
				ReadoutStatGroup.Orbit, "104.9 km"),
			new(ReadoutStat.TimeToPeriapsis, "timeToPeriapsis",
				Loc.Mark("T-PE"), Loc.Mark("Time to periapsis"),
				Loc.Mark("Time until you reach the lowest point. Shown while you are heading for it."),
				ReadoutStatGroup.Orbit, "41:07"),
			new(ReadoutStat.Period, "period",
				Loc.Mark("PERIOD"), Loc.Mark("Orbit period"),
				Loc.Mark("How long one full lap takes. Shown on a closed orbit."),
				ReadoutStatGroup.Orbit, "1:29:12"),
			new(ReadoutStat.Eccentricity, "eccentricity",
				Loc.Mark("ECC"), Loc.Mark("Eccentricity"),
				Loc.Mark("How stretched the orbit is: 0 is a circle, 1 and above escapes."),
				ReadoutStatGroup.Orbit, "0.012"),
			new(ReadoutStat.DynamicPressure, "dynamicPressure",
				Loc.Mark("Q"), Loc.Mark("Air load (Q)"),
				Loc.Mark("How hard the air pushes on the craft. Turns amber when it is high enough to throttle back. Shown in air."),
				ReadoutStatGroup.Surroundings, "24.6 kPa"),
			new(ReadoutStat.AirPressure, "airPressure",
				Loc.Mark("PRES"), Loc.Mark("Air pressure"),
				Loc.Mark("Pressure of the air around you. Shown in air."),
				ReadoutStatGroup.Surroundings, "38.2 kPa"),
			new(ReadoutStat.Gravity, "gravity",
				Loc.Mark("GRAV"), Loc.Mark("Gravity here"),
				Loc.Mark("The pull of the world you are near, where you are now."),
				ReadoutStatGroup.Surroundings, "9.72 m/s²"),
			new(ReadoutStat.Body, "body",
				Loc.Mark("AT"), Loc.Mark("Where you are"),
				Loc.Mark("The world whose gravity you are in."),
				ReadoutStatGroup.Surroundings, "EARTH"),
			new(ReadoutStat.Power, "power",
				Loc.Mark("PWR"), Loc.Mark("Battery charge"),
				Loc.Mark("Stored electricity. Turns amber, then red, as it runs low."),
				ReadoutStatGroup.Craft, "88%"),
			new(ReadoutStat.Heat, "heat",
				Loc.Mark("HEAT"), Loc.Mark("Hottest part"),
				Loc.Mark("How close your hottest part is to failing: 100% destroys it."),
				ReadoutStatGroup.Craft, "34%"),
			new(ReadoutStat.Parts, "parts",
				Loc.Mark("PARTS"), Loc.Mark("Part count"),
				Loc.Mark("How many parts the craft you are flying has."),
				ReadoutStatGroup.Craft, "148"),
			new(ReadoutStat.Warp, "warp",
				Loc.Mark("WARP"), Loc.Mark("Time warp"),
				Loc.Mark("How fast time is running."),
				ReadoutStatGroup.Time, "10×"),
			new(ReadoutStat.Clock, "clock",
				Loc.Mark("TIME"), Loc.Mark("Real clock"),
				Loc.Mark("The time of day on your device."),
				ReadoutStatGroup.Time, "21:47"),
			new(ReadoutStat.Gamma, "gamma",
				Loc.Mark("GAMMA"), Loc.Mark("Time dilation"),
				Loc.Mark("How much slower your clock runs than the galaxy's. Shown near light speed."),
				ReadoutStatGroup.Interstellar, "2.294"),
			new(ReadoutStat.ShipClock, "shipClock",
				Loc.Mark("SHIP"), Loc.Mark("Ship time"),
				Loc.Mark("Time the crew has lived through since leaving the star."),
				ReadoutStatGroup.Interstellar, "3.2 y"),
			new(ReadoutStat.UniverseClock, "universeClock",
				Loc.Mark("GALAXY"), Loc.Mark("Galaxy time"),
				Loc.Mark("Time that passed for everyone else since you left the star."),
				ReadoutStatGroup.Interstellar, "7.4 y"),
			new(ReadoutStat.StopWarning, "stopWarning",
				"", Loc.Mark("Too fast to stop"),
				Loc.Mark("A warning while you are moving too fast to stop at a star."),
				ReadoutStatGroup.Interstellar, "TOO FAST TO STOP"),
			new(ReadoutStat.Fps, "fps",
				Loc.Mark("FPS"), Loc.Mark("Frames per second"),
				Loc.Mark("How smoothly the game is running. Green is good, red is struggling."),
				ReadoutStatGroup.Performance, "60"),
			new(ReadoutStat.FrameTime, "frameTime",
				Loc.Mark("FRAME"), Loc.Mark("Frame time"),
				Loc.Mark("Milliseconds the game spends on each frame."),
				ReadoutStatGroup.Performance, "6.4 ms"),
			new(ReadoutStat.Objects, "objects",
				Loc.Mark("OBJ"), Loc.Mark("Objects in the world"),
				Loc.Mark("Craft, debris and asteroids the game is tracking."),
				ReadoutStatGroup.Performance, "23"),
		};

		/// <summary>
		/// Static field initializers run in the order they appear, so All must stay above this
		/// field; moved above it, BuildByStat would find All still null and type initialization
		/// would fail.
		/// </summary>
		private static readonly ReadoutStatDef[] ByStat = BuildByStat();

		/// <summary>
		/// Builds a table indexed by each stat's integer value. For example, if the largest value
		/// in All were 34, the table would have 35 slots, each holding the entry for that value.
		/// </summary>
		private static ReadoutStatDef[] BuildByStat()
		{
			// Starting at zero means that even with no entries, the table still has one slot,
			// which is left null.
			int max = 0;
			foreach (var def in All)
				max = Math.Max(max, (int)def.Stat);
			// One slot past the largest value. Enum values with no entry in All leave their slot
			// null, and TryGet reports those as missing.
			var array = new ReadoutStatDef[max + 1];
			// If All named the same stat twice, the later entry would overwrite the earlier one
			// here. A negative enum value would throw during type initialization.
			foreach (var def in All)
				array[(int)def.Stat] = def;
			return array;
		}

		/// <summary>
		/// Runs in constant time. It returns false for any stat that has no catalogue entry,
		/// whether its value falls outside the table or lands on a null gap. ReadoutLayout.SetRows
		/// relies on this to drop rows that have nothing to draw.
		/// </summary>
		public static bool TryGet(ReadoutStat stat, out ReadoutStatDef def)
		{
			int i = (int)stat;
			// The range check comes before indexing, so a cast from an out-of-range or negative
			// integer gives false instead of throwing.
			def = i >= 0 && i < ByStat.Length ? ByStat[i] : null;
			// Success is judged by the slot being non-null, so in-range gaps and out-of-range
			// values both end up here as false with def set to null.
			return def != null;
		}

		/// <summary>
		/// This is for callers that treat a missing entry as a bug: it turns TryGet's false into an
		/// ArgumentOutOfRangeException naming the parameter.
		/// </summary>
		public static ReadoutStatDef Get(ReadoutStat stat)
		{
			// The exception is thrown only when TryGet found no entry, either because the value is
			// out of range or because its slot is a null gap.
			if (!TryGet(stat, out var def))
				throw new ArgumentOutOfRangeException(nameof(stat));
			return def;
		}

		/// <summary>
		/// A linear scan in display order. String equality here is ordinal and case-sensitive, so
		/// "TWR" does not match "twr". The first matching entry wins, and a null id matches nothing
		/// because every id in All is a literal.
		/// </summary>
		public static bool TryById(string id, out ReadoutStatDef def)
		{
			// With about three dozen entries, a scan is enough; no id dictionary is kept.
			foreach (var d in All)
				if (d.Id == id) { def = d; return true; }
			// def is set to null before returning false, so callers must check the result before
			// using it.
			def = null;
			return false;
		}

		// What getting this number needs to work.
		public static ReadoutNeeds NeedsOf(ReadoutStat stat) => stat switch
		{
			ReadoutStat.Altitude => ReadoutNeeds.Altitude,

			ReadoutStat.Apoapsis or ReadoutStat.TimeToApoapsis or ReadoutStat.Periapsis
				or ReadoutStat.TimeToPeriapsis or ReadoutStat.Period or ReadoutStat.Eccentricity
				=> ReadoutNeeds.Orbit,

			ReadoutStat.ThrustToWeight or ReadoutStat.Acceleration
				or ReadoutStat.Thrust or ReadoutStat.Mass => ReadoutNeeds.Engines,

			ReadoutStat.Fuel or ReadoutStat.DeltaV or ReadoutStat.BurnTime
				=> ReadoutNeeds.Engines | ReadoutNeeds.Budget,

			ReadoutStat.Heat => ReadoutNeeds.Heat,
			ReadoutStat.Sail => ReadoutNeeds.Sail,

			_ => ReadoutNeeds.None,
		};

		/// <summary>
		/// Performance and any value not listed explicitly both fall to the default arm, so an
		/// unknown group is still shown under "PERFORMANCE" rather than causing a throw.
		/// </summary>
		public static string GroupName(ReadoutStatGroup group) => group switch
		{
			ReadoutStatGroup.Flight => "FLIGHT",
			ReadoutStatGroup.Engines => "ENGINES AND FUEL",
			ReadoutStatGroup.Orbit => "ORBIT",
			ReadoutStatGroup.Surroundings => "SURROUNDINGS",
			ReadoutStatGroup.Craft => "CRAFT",
			ReadoutStatGroup.Time => "TIME",
			ReadoutStatGroup.Interstellar => "BETWEEN STARS",
			_ => "PERFORMANCE",
		};

		/// <summary>
		/// Gives a lowercase id for each situation. Interstellar and any unlisted value share the
		/// default arm, so every input maps to one of the six strings.
		/// </summary>
		public static string SituationId(FlightSituation situation) => situation switch
		{
			FlightSituation.Ground => "ground",
			FlightSituation.Atmosphere => "atmosphere",
			FlightSituation.Space => "space",
			FlightSituation.Orbit => "orbit",
			FlightSituation.Astronaut => "astronaut",
			_ => "interstellar",
		};

		/// <summary>
		/// Short display names, kept separate from SituationId so the shown words ("Air", "Stars")
		/// can differ from the ids ("atmosphere", "interstellar"). The default arm again covers
		/// Interstellar.
		/// </summary>
		public static string SituationName(FlightSituation situation) => situation switch
		{
			FlightSituation.Ground => "Ground",
			FlightSituation.Atmosphere => "Air",
			FlightSituation.Space => "Space",
			FlightSituation.Orbit => "Orbit",
			FlightSituation.Astronaut => "Astronaut",
			_ => "Stars",
		};

		/// <summary>
		/// Gives a one-sentence explanation for each situation. Interstellar shares the default
		/// arm, as in the two methods above.
		/// </summary>
		public static string SituationHint(FlightSituation situation) => situation switch
		{
			FlightSituation.Ground => "On the ground: sitting on the pad, landed, driving or floating.",
			FlightSituation.Atmosphere => "In the air: launch, re-entry and descent.",
			FlightSituation.Space => "In space: above the air, not yet in a stable orbit, or leaving this world.",
			FlightSituation.Orbit => "In orbit: circling a world on a stable path.",
			FlightSituation.Astronaut => "An astronaut outside the craft, walking or floating.",
			_ => "Between stars: crossing from one star to the next.",
		};

		/// <summary>
		/// The six situations in a fixed order. ReadoutLayout.ShowsEverywhere and SetEverywhere
		/// walk this list. ReadoutDefaults has an entry for each of these six, for both desktop and
		/// touch, so RowsFor can look up any of them. A situation added here without a defaults
		/// entry would make those lookups throw.
		/// </summary>
		public static readonly IReadOnlyList<FlightSituation> Situations =
			new[] { FlightSituation.Ground, FlightSituation.Atmosphere,
				FlightSituation.Space, FlightSituation.Orbit,
				FlightSituation.Astronaut, FlightSituation.Interstellar };
	}
}
