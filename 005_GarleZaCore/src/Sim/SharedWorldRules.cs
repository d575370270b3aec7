/*
 * Holds the host-set co-op rules for a shared world, along with the preset tables that settings
 * screens choose from. Static helpers snap any value to the nearest preset index or force a raw
 * value into its allowed range. Instances carry the live rule fields. IsDefault, CopyFrom and
 * SameAs each list the same nine fields, and Copy relies on CopyFrom, so a new rule field must be
 * added to all three.
 */
using System;

namespace GarleZa.Core.Sim
{
    /// <summary>Co-op rules for the shared world.</summary>
    public sealed class SharedWorldRules
    {
        /// <summary>
        /// These are radians per second, ordered from fastest to slowest, and they line up by index
        /// with MaxHingeSpeedLabels. HingeSpeedLabels finds the 0.6 entry by exact equality, so
        /// changing that value here also moves the stock tag.
        /// </summary>
        public static readonly double[] MaxHingeSpeedPresets =
        {
            Math.PI,
            Math.PI * 0.5,
            Math.PI / 3.0,
            0.6,                 // game standard
            Math.PI / 12.0,
            Math.PI / 36.0,
        };

        /// <summary>
        /// Static initializers run in textual order, so this line must stay below
        /// MaxHingeSpeedPresets. Otherwise HingeSpeedLabels would read a null array while the class
        /// is being initialized.
        /// </summary>
        public static readonly string[] MaxHingeSpeedLabels = HingeSpeedLabels();

        /// <summary>
        /// Values are in seconds, and index 0 is the only non-positive entry.
        /// NearestDebrisLifetimePreset depends on that when it reserves index 0 for off.
        /// </summary>
        public static readonly double[] DebrisLifetimePresets =
        {
            0.0,   // OFF — keep forever (default)
            30.0,
            60.0,
            120.0,
            300.0,
            600.0,
        };

        /// <summary>Upper bound for the custom debris lifetime.</summary>
        public const double MaxDebrisLifetimeSeconds = 86400.0;

        /// <summary>
        /// These line up by index with DebrisLifetimePresets, so both arrays must keep six entries
        /// in the same order.
        /// </summary>
        public static readonly string[] DebrisLifetimeLabels =
        {
            Loc.Mark("OFF"),
            Loc.Mark("30 s"),
            Loc.Mark("1 min"),
            Loc.Mark("2 min"),
            Loc.Mark("5 min"),
            Loc.Mark("10 min"),
        };

        /// <summary>Labels for the hinge-speed presets, with the stock value called out.</summary>
        private static string[] HingeSpeedLabels()
        {
            var labels = new string[MaxHingeSpeedPresets.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                double val = MaxHingeSpeedPresets[i];
                // Converts to whole degrees per second using invariant culture, so the label never
                // takes a local number format. For example, 0.6 rad/s gives "34°/s (stock)" and
                // Math.PI / 36 gives "5°/s".
                string degPerSec = (val * 180.0 / Math.PI).ToString(
                    "0", System.Globalization.CultureInfo.InvariantCulture) + "°/s";
                labels[i] = val == 0.6
                    ? degPerSec + " (stock)" : degPerSec;
            }

            return labels;
        }

        /// <summary>
        /// Scans from index 1 and keeps the closest preset. Because the comparison is strict, ties
        /// keep the earlier index, and NaN returns 0. For example, 0.7 is 0.1 away from 0.6 and
        /// about 0.35 away from Math.PI / 3, so it returns 3.
        /// </summary>
        public static int NearestMaxHingeSpeedPreset(double radPerSec)
        {
            int best = 0;
            for (int i = 1; i < MaxHingeSpeedPresets.Length; i++)
            {
                if (Math.Abs(MaxHingeSpeedPresets[i] - radPerSec) <
                    Math.Abs(MaxHingeSpeedPresets[best] - radPerSec))
                    best = i;
            }

            return best;
        }

        /// <summary>
        /// A non-finite value falls back to Math.PI, which matches the field default. Anything else
        /// is clamped between a tiny positive floor and Math.PI, so 5.0 becomes Math.PI and 0
        /// becomes the floor.
        /// </summary>
        public static double NormalizeMaxHingeSpeed(double radPerSec)
        {
            if (!double.IsFinite(radPerSec))
                return Math.PI;
            return Math.Clamp(radPerSec, 1.7453292519943294e-06,
                Math.PI);
        }

        /// <summary>
        /// Zero, negative and NaN inputs return 0 (off). Positive values search only from index 1,
        /// so they never land on off. Ties keep the earlier preset: 45 s is 15 s from both 30 s and
        /// 60 s, so it returns 1.
        /// </summary>
        public static int NearestDebrisLifetimePreset(double seconds)
        {
            if (!(seconds > 0.0))
                return 0;

            int best = 1;
            for (int i = 2; i < DebrisLifetimePresets.Length; i++)
            {
                if (Math.Abs(DebrisLifetimePresets[i] - seconds) <
                    Math.Abs(DebrisLifetimePresets[best] - seconds))
                    best = i;
            }

            return best;
        }

        /// <summary>
        /// Positive infinity returns 0 (off) here rather than being capped. Finite positive values
        /// are rounded half-to-even and capped, so 100000 becomes 86400.
        /// </summary>
        public static double NormalizeDebrisLifetime(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds <= 0.0)
                return 0.0;
            return Math.Min(Math.Round(seconds), MaxDebrisLifetimeSeconds);
        }

        public bool AllowDrills;
        public bool AllowBombs;
        /// <summary>
        /// This is the only rule that starts enabled, and IsDefault expects it to be true.
        /// </summary>
        public bool AllowTakeover = true;
        public bool AllowTeleport;
        public bool EveryoneCoHost;
        /// <summary>
        /// Seconds before a debris vessel expires; 0 (default) keeps debris
        /// forever.
        /// </summary>
        public double DebrisLifetimeSeconds;
        /// <summary>Co-op ceiling on gyroscopic-hinge torquer speed.</summary>
        public double MaxHingeSpeedRadPerSec = Math.PI;

        /// <summary>Cheats allowed in the shared world.</summary>
        public WorldCheats AllowedCheats;

        /// <summary>Allow vessels to talk over the comm network.</summary>
        public bool CommNetwork;

        /// <summary>
        /// True only when every field still holds its initializer value. Doubles are compared
        /// exactly, so a hinge speed that is merely close to Math.PI counts as non-default.
        /// </summary>
        public bool IsDefault => !AllowDrills && !AllowBombs && AllowTakeover && !AllowTeleport
            && !EveryoneCoHost && DebrisLifetimeSeconds == 0.0
            && MaxHingeSpeedRadPerSec == Math.PI
            && AllowedCheats.IsNone && !CommNetwork;

        /// <summary>
        /// Overwrites every rule field of this instance from other. A null other throws on the
        /// first read.
        /// </summary>
        public void CopyFrom(SharedWorldRules other)
        {
            AllowDrills = other.AllowDrills;
            AllowBombs = other.AllowBombs;
            AllowTakeover = other.AllowTakeover;
            AllowTeleport = other.AllowTeleport;
            EveryoneCoHost = other.EveryoneCoHost;
            DebrisLifetimeSeconds = other.DebrisLifetimeSeconds;
            MaxHingeSpeedRadPerSec = other.MaxHingeSpeedRadPerSec;
            AllowedCheats = other.AllowedCheats;
            CommNetwork = other.CommNetwork;
        }

        /// <summary>
        /// The new instance starts with initializer defaults, and CopyFrom then replaces every
        /// field.
        /// </summary>
        public SharedWorldRules Copy()
        {
            var c = new SharedWorldRules();
            c.CopyFrom(this);
            return c;
        }

        /// <summary>
        /// Compares with == throughout, so AllowedCheats is matched by whatever equality
        /// WorldCheats defines.
        /// </summary>
        public bool SameAs(SharedWorldRules other)
        {
            return AllowDrills == other.AllowDrills
                && AllowBombs == other.AllowBombs
                && AllowTakeover == other.AllowTakeover
                && AllowTeleport == other.AllowTeleport
                && EveryoneCoHost == other.EveryoneCoHost
                && DebrisLifetimeSeconds == other.DebrisLifetimeSeconds
                && MaxHingeSpeedRadPerSec == other.MaxHingeSpeedRadPerSec
                && AllowedCheats == other.AllowedCheats
                && CommNetwork == other.CommNetwork;
        }
    }
}
