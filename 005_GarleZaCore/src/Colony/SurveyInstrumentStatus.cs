using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony
{
    /// <summary>
    /// What an installed survey part, a ground scanner or a telescope, is doing right now, for the
    /// part's own panel. A player can tell at a glance why a scanner produces nothing and what
    /// would make it work.
    /// </summary>
    public readonly record struct SurveyInstrumentStatus(
        SurveyInstrumentState State,
        bool Telescope,
        double CeilingMeters,
        double PassSeconds = 0d)
    {
        /// <summary>
        /// The shown status for a scanner part, or <see langword="null"/> when <paramref name="part"/>
        /// isn’t a survey instrument at all. Checks, in order, being between stars, ground, the
        /// ceiling and power, and reads the orbit a pass is measured against.
        /// </summary>
        /// <param name="part">One installed part, resolved against the blueprint it came from.</param>
        public static SurveyInstrumentStatus? Of(WorldState world, Vessel vessel, GridPart part)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null) return null;

            // The telescope check comes first, so a part with both specs reads as a telescope.
            // Telescopes never report TooHigh or NoGround.
            if (def.Telescope is not null)
                return new SurveyInstrumentStatus(
                    world.Galaxy.IsInterstellar(vessel.Id) ? SurveyInstrumentState.BetweenStars
                        : !SurveyResolver.AloftForTelescope(world, vessel) ? SurveyInstrumentState.OnGround
                        : !SurveyResolver.Powered(vessel, part.InstanceId) ? SurveyInstrumentState.NoPower
                        : WorkingOrOutOfSync(world),
                    Telescope: true,
                    CeilingMeters: 0d);  // a telescope has no ceiling

            GeoScannerSpec? scanner = def.GeoScanner;
            if (scanner is null) return null;

            CelestialBody body = vessel.PrimaryBody;
            // The ceiling is worked out in every state, since the panel carries it along.
            double ceiling = SurveyResolver.ScanCeilingMeters(body, scanner);
            SurveyInstrumentState state;
            // The first failing check wins, so between stars outranks no ground, no ground
            // outranks height, and height outranks power. A zero-length position counts as too
            // high, so no pass is ever timed from it.
            if (world.Galaxy.IsInterstellar(vessel.Id))
                state = SurveyInstrumentState.BetweenStars;
            else if (!ResourceProfile.HasGround(body))
                state = SurveyInstrumentState.NoGround;
            else if (vessel.State.Position.Length <= 0d
                || vessel.State.Position.Length - body.Radius > ceiling)
                state = SurveyInstrumentState.TooHigh;
            else if (!SurveyResolver.Powered(vessel, part.InstanceId))
                state = SurveyInstrumentState.NoPower;
            else
                state = WorkingOrOutOfSync(world);

            // A pass is timed only while the scanner is working; 0 where there’s no bound orbit to
            // measure.
            double passSeconds = 0d;
            if (state == SurveyInstrumentState.Working)
            {
                Vec2D position = vessel.State.Position, velocity = vessel.State.Velocity;
                // Z component of the 2D cross product r × v; its sign gives the direction of
                // travel. For example, position (7,000,000, 0) m and velocity (0, 7,500) m/s give
                // 5.25e10.
                double angularMomentum = position.X * velocity.Y - position.Y * velocity.X;
                // When MeanMotion gives no value, the pass stays 0 and Text falls back to plain
                // "Scanning". A mean motion of 0.001 rad/s gives a pass of about 6,283 s.
                if (SurveyResolver.MeanMotion(body, position.Length, velocity, angularMomentum) is { } n)
                    passSeconds = 2d * Math.PI / n;
            }

            return new SurveyInstrumentStatus(state, Telescope: false, ceiling, passSeconds);
        }

        // A powered scanner or telescope works where permanent edits are allowed and otherwise
        // waits out of sync.
        private static SurveyInstrumentState WorkingOrOutOfSync(WorldState world)
            => WorldEditPolicy.AllowsPermanentEdits(world)
                ? SurveyInstrumentState.Working
                : SurveyInstrumentState.OutOfSync;

        /// <summary>
        /// Stored untranslated; Text runs it through Loc.T on every read.
        /// </summary>
        public static readonly string TelescopeWorkingText = Loc.Mark("Observing, spots some regions of worlds near it");

        /// <summary>The readout line, in the player’s language.</summary>
        public string Text => State switch
        {
            SurveyInstrumentState.Working
                => Telescope
                    ? Loc.T(TelescopeWorkingText)
                    : PassSeconds > 0d
                        ? Loc.F("Scanning, one pass per orbit ({0})",
                            InterstellarReadout.FormatDuration(PassSeconds))
                        : Loc.T("Scanning"),
            SurveyInstrumentState.OutOfSync
                => Telescope
                    ? Loc.T("Paused out of sync, press SYNC to observe")
                    : Loc.T("Paused out of sync, press SYNC to scan"),
            SurveyInstrumentState.TooHigh
                => Loc.F("Too high, scans below {0}", Kilometers(CeilingMeters)),
            SurveyInstrumentState.NoGround => Loc.T("Idle, no ground to scan here"),
            SurveyInstrumentState.NoPower => Loc.T("No power"),
            SurveyInstrumentState.OnGround => Loc.T("Idle on the ground"),
            _ => Loc.T("Idle between stars"),
        };

        /// <summary>Whole kilometres, rounded to the nearest ten from 100 km up; negative lengths
        /// show as zero.</summary>
        public static string Kilometers(double meters)
        {
            double km = Math.Max(0d, meters) / 1000d;
            // From 100 km up, values round to the nearest ten, with midpoints away from zero.
            // 125,000 m gives 130 km, 123,456 m gives 120 km, and 99,600 m gives 100 km.
            double rounded = km >= 100d ? Math.Round(km / 10d, MidpointRounding.AwayFromZero) * 10d
                : Math.Round(km, MidpointRounding.AwayFromZero);
            // Invariant culture gives a comma group separator whatever the player's locale, so
            // 1,230 always prints as "1,230".
            string number = rounded.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            return Loc.F("{0} km", number);
        }

        /// <summary>True where the shown status is one the player can fix: too high, without power
        /// or out of sync.</summary>
        public bool IsCaution => State is SurveyInstrumentState.TooHigh
            or SurveyInstrumentState.NoPower or SurveyInstrumentState.OutOfSync;
    }
}
