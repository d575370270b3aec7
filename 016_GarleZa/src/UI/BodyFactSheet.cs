using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Orbit;


namespace GarleZa.UI
{
	public readonly record struct BodyFact(string Label, string Value, string Unit = "", string Note = "")
	{
		/// The value with its unit and note joined the way a fact card reads:
		/// "620 km", "0.20 (e)", "365.26 d (Earth calendar year)".
		public string Joined
		{
			get
			{
				string joined = Unit.Length == 0 ? Value : Value + " " + Unit;
				return Note.Length == 0 ? joined : joined + " (" + Note + ")";
			}
		}
	}

	/// One titled group of facts, with its heading and its card heading.
	public sealed record BodyFactSection(
		string Key,
		string Heading,
		string CardHeading,
		IReadOnlyList<BodyFact> Facts);

	/// The facts shown for a celestial body or an asteroid, grouped into
	/// sections.
	public sealed class BodyFactSheet
	{
		/// The gravitational constant; the Mass fact inverts μ/G.
		public const double GravitationalConstant = 6.6743e-11;

		/// A compressed-scale mass is related to the Sun's from a hundredth of
		/// it, otherwise to the Earth's from a thousandth of it.
		private const double SunMassesShownFrom = 1.0 / 100.0;
		private const double EarthMassesShownFrom = 1.0 / 1000.0;

		/// The name, the kind caption and the kind caption in card form.
		public required string Name { get; init; }
		public required string Caption { get; init; }
		public required string CardCaption { get; init; }

		/// The notice shown for a hypothetical world; null for others.
		public string Notice { get; init; }

		/// The sentence stating that values are simulated at a reduced scale.
		/// Null at real scale.
		public string ScaleNote { get; init; }

		/// The scale chip's text, as in "0.10x scaled simulation". Null at real
		/// scale.
		public string ScaleLabel { get; init; }

		/// The sections, in the order they are shown: physical facts always;
		/// star facts for a luminous body; the orbit around the parent; the
		/// atmosphere; the hydrosphere; resources last.
		public required IReadOnlyList<BodyFactSection> Sections { get; init; }

		/// The resource summary behind the final section; null where none was
		/// given.
		public BodyResourceSummary Resources { get; init; }

		public static BodyFactSheet For(
			CelestialBody body,
			SolarSystem system = null,
			BodyResourceSummary resources = null)
		{
			SolarSystemScale scale = body.SystemScale;
			var sections = new List<BodyFactSection>();

			var physical = new List<BodyFact>
			{
				Length(Loc.T("Radius"), body.Radius),
				Mass(Loc.T("Mass"), body.Mu / GravitationalConstant, scale),
				new(Loc.T("Surface gravity"), body.SurfaceGravity.ToString("F2"), "m/s²"),
				new(Loc.T("μ (GM)"), BodyFieldText.Scientific(body.Mu), "m³/s²")
			};
			// A sphere of influence that is infinite or NaN is left out.
			if (double.IsFinite(body.SoiRadius))
			{
				physical.Add(Length(Loc.T("Sphere of influence"), body.SoiRadius));
			}

			sections.Add(new("Physical", Loc.T("Physical"), Loc.T("PHYSICAL"), physical));

			// Only a body with positive luminosity gets the star section.
			if (body.Luminosity > 0)
			{
				GasEnvelope atmosphere = body.Gas;

				// Whether the star has a habitable zone; a star too hot for the
				// formula says so instead.
				StarZones zones = StarZones.Of(body);
				// Null when the star has no zone and is not too hot for one; the fact is then
				// omitted.
				string habitable =
					zones.HabitableTextAt(scale)
					?? (StarZones.TooHotForZone(body) ? Loc.T(TooHotForHabitableZone) : null);
				string snowLine = zones.SnowLineTextAt(scale);

				// A star orbiting a barycenter also shows the pair's habitable zone.
				string circumbinary = body.Parent is { IsBarycenter: true } pair && system != null
					? StarZones.CircumbinaryHabitableText(system, pair)
					: null;

				var star = new List<BodyFact>
				{
					new(Loc.T("Luminosity"), Luminosity(body.Luminosity))
				};
				if (atmosphere != null)
				{
					star.Add(new BodyFact(Loc.T("Surface temperature"), atmosphere.OneBarTemperatureK.ToString("N0"), "K"));
				}
				if (habitable != null)
				{
					star.Add(new BodyFact(Loc.T("Habitable zone"), habitable));
				}
				if (circumbinary != null)
				{
					star.Add(new BodyFact(Loc.T("Circumbinary zone"), circumbinary));
				}
				if (snowLine != null)
				{
					star.Add(new BodyFact(Loc.T("Snow line"), snowLine));
				}

				sections.Add(new("Star", Loc.T("Star"), Loc.T("STAR"), star));
			}

			// The heading names the parent, so an orbit without a parent is not shown.
			if (body.Orbit != null && body.Parent != null)
			{
				KeplerianElements orbit = body.Orbit;

				sections.Add(new(
					"Orbit",
					Loc.F<string>("Orbit around {0}", Loc.T(body.Parent.DisplayName)),
					Loc.F<string>("ORBIT around {0}", Loc.T(body.Parent.DisplayName)),
				[
					Length(Loc.T("Semi-major axis"), orbit.SemiMajorAxis),
					Length(Loc.T("Periapsis"), orbit.PeriapsisRadius),
					Length(Loc.T("Apoapsis"), orbit.ApoapsisRadius),
					new(Loc.T("Eccentricity"), orbit.Eccentricity.ToString("F4")),
					Duration(Loc.T("Orbital period"), orbit.Period)
				]));
			}

			Atmosphere air = body.Atmosphere;
			if (air != null)
			{
				sections.Add(new(
					"Air",
					Loc.T("Atmosphere"),
					Loc.T("ATMOSPHERE"),
				[
					new BodyFact(Loc.T("Surface density"), air.SurfaceDensity.ToString("F3"), "kg/m³"),
					new BodyFact(Loc.T("Scale height"), (air.ScaleHeight / 1000.0).ToString("F1"), "km"),
					Length(Loc.T("Top altitude"), air.TopAltitude)
				]));
			}

			Water water = body.Water;
			if (water != null)
			{
				sections.Add(new(
					"Water",
					Loc.T("Hydrosphere"),
					Loc.T("HYDROSPHERE"),
				[
					new BodyFact(Loc.T("Sea level above radius"), water.SeaLevel.ToString("F0"), "m"),
					new BodyFact(Loc.T("Density"), water.Density.ToString("F0"), "kg/m³"),
					new BodyFact(Loc.T("Liquid temperature"), water.TemperatureK.ToString("F0"), "K"),
					new BodyFact(Loc.T("Splashdown threshold"), water.SplashdownSpeed.ToString("F0"), "m/s")
				]));
			}

			if (resources != null)
			{
				sections.Add(new(
					"Mining",
					resources.IsSystem ? Loc.T("System resources") : Loc.T("Resources"),
					resources.IsSystem ? Loc.T("SYSTEM RESOURCES") : Loc.T("RESOURCES"),
					resources.Facts()));
			}

			return new BodyFactSheet
			{
				Name = Loc.T(body.DisplayName),
				Caption = KindCaption(body, upperKind: false),
				CardCaption = KindCaption(body, upperKind: true),
				Notice =
					HypotheticalWorld.IsHypothetical(body.DisplayName)
						? HypotheticalWorld.Notice
						: null,
				ScaleNote = ScaleNoteFor(scale),
				ScaleLabel = ScaleLabelFor(scale),
				Sections = sections,
				Resources = resources
			};
		}

		public static BodyFactSheet ForAsteroid(Vessel asteroid, WorldState world)
		{
			CelestialBody primary = asteroid.PrimaryBody;
			SolarSystemScale scale = primary.SystemScale;
			VesselState state = asteroid.State;

			KeplerianElements elements =
				OrbitSolver.FromStateVector(state.Position, state.Velocity, world.EffectiveMu(primary));

			// Resting wins over the orbit state, with 2 passed as the surface test's tolerance. A
			// null element set reads as falling, and a non-elliptic one as escaping.
			string relation = asteroid.Sleeping || SleepResolver.IsOnSurface(world, asteroid, 2d)
				? Loc.F<string>("resting on {0}", Loc.T(primary.DisplayName))
				: elements == null
					? Loc.F<string>("falling toward {0}", Loc.T(primary.DisplayName))
					: elements.IsElliptic
						? Loc.F<string>("orbiting {0}", Loc.T(primary.DisplayName))
						: Loc.F<string>("escaping {0}", Loc.T(primary.DisplayName));

			var sections = new List<BodyFactSection>();

			double spin = Math.Abs(state.AngularVelocity);
			sections.Add(new(
				"Physical",
				Loc.T("Physical"),
				Loc.T("PHYSICAL"),
			[
				new BodyFact(Loc.T("Size"), $"{asteroid.Width:F0} × {asteroid.Height:F0}", "m"),
				Mass(Loc.T("Mass"), asteroid.Mass, scale),
				spin > 1e-9
					? Duration(Loc.T("Rotation period"), 2 * Math.PI / spin)
					: new BodyFact(Loc.T("Rotation period"), Loc.T("not rotating"))
			]));
			if (elements != null && elements.IsElliptic)
			{
				sections.Add(new(
					"Orbit",
					Loc.F<string>("Orbit around {0}", Loc.T(primary.DisplayName)),
					Loc.F<string>("ORBIT around {0}", Loc.T(primary.DisplayName)),
				[
					Length(Loc.T("Semi-major axis"), elements.SemiMajorAxis),
					Length(Loc.T("Periapsis altitude"), elements.PeriapsisRadius - primary.Radius),
					Length(Loc.T("Apoapsis altitude"), elements.ApoapsisRadius - primary.Radius),
					new(Loc.T("Eccentricity"), elements.Eccentricity.ToString("F4")),
					Duration(Loc.T("Orbital period"), elements.Period)
				]));
			}
			else
			{
				// Without an elliptic orbit the section states the path instead.
				sections.Add(new(
					"Path",
					Loc.F<string>("Path around {0}", Loc.T(primary.DisplayName)),
					Loc.F<string>("PATH around {0}", Loc.T(primary.DisplayName)),
				[
					new(Loc.T("Trajectory"), elements == null ? (asteroid.Sleeping ? Loc.T("at rest") : Loc.T("straight down")) : Loc.T("escaping"))
				]));
			}

			double speed = state.Velocity.Length;
			sections.Add(new("Now", Loc.T("Now"), Loc.T("NOW"),
			[
				Length(Loc.T("Altitude"), state.Position.Length - primary.Radius),
				speed >= 1000
					? new BodyFact(Loc.T("Speed"), (speed / 1000d).ToString("F2"), "km/s")
					: new BodyFact(Loc.T("Speed"), speed.ToString("F1"), "m/s")
			]));

			return new BodyFactSheet
			{
				Name = asteroid.Name,
				Caption = Loc.F<string>("Asteroid {0}", relation),
				CardCaption = Loc.F<string>("ASTEROID {0}", relation),
				ScaleNote = ScaleNoteFor(scale),
				ScaleLabel = ScaleLabelFor(scale),
				Sections = sections
			};
		}

		/// The chip text for a scale below real, as in "0.10x scaled
		/// simulation"; null at real scale.
		private static string ScaleLabelFor(SolarSystemScale scale)
		{
			return scale == SolarSystemScale.Full
				? null
				: Loc.F<string>("{0} scaled simulation", scale.RatioLabel);
		}

		/// The sentence stating that the values shown are simulated, for a
		/// scale below real; null at real scale.
		private static string ScaleNoteFor(SolarSystemScale scale)
		{
			return scale == SolarSystemScale.Full
				? null
				: Loc.F<string>("{0} scaled simulation: distances, mass, and orbital periods below are simulated values.", scale.RatioLabel);
		}

		/// The body's kind as a caption phrase, with its kinship where it has
		/// one: a barycenter names both stars of its pair, a binary partner
		/// names its partner, an orbiting body names its parent.
		public static string KindCaption(CelestialBody body, bool upperKind)
		{
			string stored = BodyClass.KindLabel(body.Kind);
			string kind = upperKind ? stored.ToUpperInvariant() : stored;

			// A barycenter missing either partner falls through to the partner and parent
			// captions.
			if (body.IsBarycenter
				&& body.BinaryPrimary != null
				&& body.BinarySecondary != null)
			{
				string pair = upperKind
					? Loc.F<string, string>("BINARY PAIR: {0} and {1}", Loc.T(body.BinaryPrimary.DisplayName), Loc.T(body.BinarySecondary.DisplayName))
					: Loc.F<string, string>("Binary pair: {0} and {1}", Loc.T(body.BinaryPrimary.DisplayName), Loc.T(body.BinarySecondary.DisplayName));
				// A pair that itself orbits a parent names it too.
				if (body.Parent != null)
				{
					return Loc.F<string, string>(
						"{0}, orbiting {1}",
						pair,
						Loc.T(body.Parent.DisplayName));
				}

				return pair;
			}

			if (body.BinaryPartner is { } partner)
			{
				return Loc.F<string, string>("{0}, binary partner of {1}", kind, Loc.T(partner.DisplayName));
			}

			if (body.Parent == null)
			{
				return kind;
			}

			// Only the kind "moon" reads "of"; every other kind reads "orbiting".
			return body.Kind == "moon"
				? Loc.F<string, string>("{0} of {1}", kind, Loc.T(body.Parent.DisplayName))
				: Loc.F<string, string>("{0} orbiting {1}", kind, Loc.T(body.Parent.DisplayName));
		}

		/// Metres, stepped up the way orbits are printed: 620 km, 384.40 Mm,
		/// 1.47 Gm.
		private static BodyFact Length(string label, double m)
		{
			// Unlike BodyFieldText.Length, decimals here are fixed per unit: 384,400,000 m shows
			// as 384.40 Mm and 620,000 m as 620.0 km.
			double magnitude = Math.Abs(m);
			if (magnitude >= 1e9)
			{
				return new BodyFact(label, (m / 1e9).ToString("F2"), "Gm");
			}

			if (magnitude >= 1e6)
			{
				return new BodyFact(label, (m / 1e6).ToString("F2"), "Mm");
			}

			if (magnitude >= 1000)
			{
				return new BodyFact(label, (m / 1000d).ToString("F1"), "km");
			}

			return new BodyFact(label, m.ToString("F1"), "m");
		}

		/// Seconds, stepped up to the largest unit whole enough to read; the
		/// year is 365.25 days.
		private static BodyFact Duration(string label, double seconds)
		{
			double magnitude = Math.Abs(seconds);
			// 3.15576e7 s is 365.25 × 86400.
			if (magnitude >= 3.15576e7)
			{
				return new BodyFact(label, (seconds / 3.15576e7).ToString("F2"), Loc.T("years"));
			}

			if (magnitude >= 86400)
			{
				return new BodyFact(label, (seconds / 86400d).ToString("F2"), Loc.T("days"));
			}

			if (magnitude >= 3600)
			{
				return new BodyFact(label, (seconds / 3600d).ToString("F2"), "h");
			}

			if (magnitude >= 60)
			{
				return new BodyFact(label, (seconds / 60d).ToString("F1"), "min");
			}

			return new BodyFact(label, seconds.ToString("F1"), "s");
		}

		/// Kilograms. At a compressed scale the note relates the mass to the
		/// Sun's or the Earth's, through their gravitational parameters.
		private static BodyFact Mass(string label, double kg, SolarSystemScale scale)
		{
			string value = BodyFieldText.Scientific(kg);

			// The Sun or Earth note is added only at full scale and only for a positive mass. The
			// negated test also sends NaN here.
			if (scale != SolarSystemScale.Full || !(kg > 0))
			{
				return new BodyFact(label, value, "kg");
			}

			// Multiplying by G turns the mass back into μ, so it can be compared with the Sun's
			// and the Earth's gravitational parameters.
			double sunMu = kg * GravitationalConstant;

			double sunMassesInSun = sunMu / 1.32712440018e20;
			// Below a hundredth of the Sun, the Earth comparison is tried; below a thousandth of
			// the Earth, no note is added.
			if (sunMassesInSun >= SunMassesShownFrom)
			{
				return new BodyFact(label, value, "kg", Relative(
					sunMassesInSun,
					Loc.Mark("Sun"),
					Loc.Mark("Suns")));
			}

			double earthMassesInSun = sunMu / 3.986004418e14;
			if (earthMassesInSun >= EarthMassesShownFrom)
			{
				return new BodyFact(label, value, "kg", Relative(
					earthMassesInSun,
					Loc.Mark("Earth"),
					Loc.Mark("Earths")));
			}

			return new BodyFact(label, value, "kg");
		}

		private static string Relative(double ratio, string one, string many)
		{
			string formatted = ratio >= 100
				? ratio.ToString("N0", CultureInfo.CurrentCulture)
				: ratio.ToString(ratio >= 1 ? "0.##" : "0.###", CultureInfo.CurrentCulture);
			// The singular is used only when the rounded text is exactly "1", so 1.004 prints "1
			// Sun".
			return formatted + " " + (formatted == "1" ? Loc.T(one) : Loc.T(many));
		}

		private static string Luminosity(double solar)
		{
			if (solar >= 1)
			{
				return Loc.F<double>("{0:0.##} × the Sun", solar);
			}

			double percent = solar * 100;
			// Two significant digits, however small the share.
			int decimals = Math.Max(0, 1 - (int)Math.Floor(Math.Log10(percent)));
			return Loc.F<string>("{0}% of the Sun", percent.ToString("F" + decimals, CultureInfo.CurrentCulture));
		}

static readonly string TooHotForHabitableZone = Loc.Mark("None, the star is too hot");
	}
}
