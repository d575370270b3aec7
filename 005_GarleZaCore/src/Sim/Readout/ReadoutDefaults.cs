using System.Collections.Generic;

namespace GarleZa.Core.Sim.Readout
{
	// What the readout shows in each situation before the player has chosen anything.
	//
	// Order is the order the rows are listed in.
	public static class ReadoutDefaults
	{
		private static readonly ReadoutStat[] GroundRows =
		{
			ReadoutStat.ThrustToWeight, ReadoutStat.Sail,
		};

		private static readonly ReadoutStat[] AtmosphereRows =
		{
			ReadoutStat.ThrustToWeight, ReadoutStat.VerticalSpeed,
			ReadoutStat.Apoapsis, ReadoutStat.TimeToApoapsis,
			ReadoutStat.DynamicPressure, ReadoutStat.Periapsis, ReadoutStat.Sail,
		};

		private static readonly ReadoutStat[] SpaceRows =
		{
			ReadoutStat.ThrustToWeight, ReadoutStat.DeltaV,
			ReadoutStat.Apoapsis, ReadoutStat.TimeToApoapsis, ReadoutStat.Periapsis,
			ReadoutStat.VerticalSpeed, ReadoutStat.Sail,
		};

		private static readonly ReadoutStat[] OrbitRows =
		{
			ReadoutStat.Apoapsis, ReadoutStat.Periapsis,
			ReadoutStat.TimeToApoapsis, ReadoutStat.TimeToPeriapsis,
			ReadoutStat.DeltaV, ReadoutStat.ThrustToWeight, ReadoutStat.Sail,
		};

		private static readonly ReadoutStat[] AstronautRows =
		{
			ReadoutStat.VerticalSpeed, ReadoutStat.HorizontalSpeed,
		};

		// The touch HUD's version of each list: altitude and speed first, the apsides
		// left out, and the frame rate last.
		private static Dictionary<FlightSituation, ReadoutStat[]> WithInstruments(
			Dictionary<FlightSituation, ReadoutStat[]> source)
		{
			var result = new Dictionary<FlightSituation, ReadoutStat[]>();
			foreach (var (situation, rows) in source)
			{
				// Altitude and Speed go in front without a duplicate check, so a desktop list that
				// already held either would show it twice.
				var list = new List<ReadoutStat>
				{
					ReadoutStat.Altitude, ReadoutStat.Speed,
				};
				foreach (var stat in rows)
					if (stat != ReadoutStat.Apoapsis && stat != ReadoutStat.Periapsis)
						list.Add(stat);
				// Example: AtmosphereRows has 7 rows, drops Apoapsis and Periapsis, then gains
				// Altitude, Speed and Fps, giving 8.
				list.Add(ReadoutStat.Fps);
				result[situation] = list.ToArray();
			}
			return result;
		}

		private static readonly ReadoutStat[] InterstellarRows =
		{
			ReadoutStat.Gamma, ReadoutStat.ShipClock, ReadoutStat.UniverseClock,
			ReadoutStat.StopWarning, ReadoutStat.Sail,
		};

		/// <summary>
		/// Needs a key for every situation asked for, because RowsFor's indexer throws
		/// KeyNotFoundException on a missing one.
		/// </summary>
		private static readonly Dictionary<FlightSituation, ReadoutStat[]> Desktop =
			new()
			{
				[FlightSituation.Ground] = GroundRows,
				[FlightSituation.Atmosphere] = AtmosphereRows,
				[FlightSituation.Space] = SpaceRows,
				[FlightSituation.Orbit] = OrbitRows,
				[FlightSituation.Astronaut] = AstronautRows,
				[FlightSituation.Interstellar] = InterstellarRows,
			};

		/// <summary>
		/// Must stay below Desktop, since static fields initialise in text order and
		/// WithInstruments would otherwise read null.
		/// </summary>
		private static readonly Dictionary<FlightSituation, ReadoutStat[]> Touch =
			WithInstruments(Desktop);

		// The defaults for this situation, on the touch HUD or on desktop.
		public static IReadOnlyList<ReadoutStat> RowsFor(FlightSituation situation, bool touchHud)
			=> (touchHud ? Touch : Desktop)[situation];
	}
}
