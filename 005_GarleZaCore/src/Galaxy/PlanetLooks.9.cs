using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Paint;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    /// <summary>
    /// Ordinal order follows declaration order, so inserting or reordering members changes the
    /// stored value of every member after it.
    /// </summary>
    private enum GiantClass
    {
        Ammonia,

        Butterscotch,

        WaterWhite,

        Azure,

        Alkali,

        Hot,

        Exotic,

        Rust,

        Grey,
    }

    /// <summary>
    /// Restores whatever tracker was current when the scope was opened. Nested scopes must be
    /// disposed innermost first, or an outer tracker comes back too early.
    /// </summary>
    internal readonly struct VarietyScope : IDisposable
    {
        private readonly object?   _previous;
        internal VarietyScope(object?    previous) => _previous   =   previous;
        /// <summary>
        /// A default-constructed scope holds null, so disposing it clears the current tracker.
        /// </summary>
        public   void Dispose() => _varietyTracker = (VarietyTracker?)_previous;
    }

    private readonly partial struct GasLook : IEquatable<GasLook>
    {
        /// <summary>
        /// Mixes every field with a fixed multiplier. The products wrap around in C#'s default
        /// unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            const int multiplier = -1521134295;

            int hash = EqualityComparer<uint>.Default.GetHashCode(ggi);
            hash = hash * multiplier + EqualityComparer<uint>.Default.GetHashCode(ggj);
            hash = hash * multiplier + EqualityComparer<uint>.Default.GetHashCode(ggk);
            // The array is hashed and compared by reference, so two looks with equal colours in
            // different arrays are unequal.
            hash = hash * multiplier + EqualityComparer<uint[]>.Default.GetHashCode(ggl);
            hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(ggm);
            hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(ggn);
            hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(ggo);
            hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(ggp);
            hash = hash * multiplier + EqualityComparer<double>.Default.GetHashCode(ggq);
            return hash;
        }

        public override bool Equals(object? obj) => obj is GasLook other && Equals(other);

        public bool Equals(GasLook other)
        {
            return EqualityComparer<uint>.Default.Equals(ggi, other.ggi)
                && EqualityComparer<uint>.Default.Equals(ggj, other.ggj)
                && EqualityComparer<uint>.Default.Equals(ggk, other.ggk)
                && EqualityComparer<uint[]>.Default.Equals(ggl, other.ggl)
                && EqualityComparer<double>.Default.Equals(ggm, other.ggm)
                && EqualityComparer<double>.Default.Equals(ggn, other.ggn)
                && EqualityComparer<double>.Default.Equals(ggo, other.ggo)
                && EqualityComparer<double>.Default.Equals(ggp, other.ggp)
                && EqualityComparer<double>.Default.Equals(ggq, other.ggq);
        }

        public void Deconstruct(out uint Zone, out uint Belt, out uint Accent, out uint[] Colors, out double Bands, out double Storms,
            out double Turbulence, out double Vortex)
        {
            Zone       = this.Zone;
            Belt       = this.Belt;
            Accent     = this.Accent;
            Colors     = this.Colors;
            Bands      = this.Bands;
            Storms     = this.Storms;
            Turbulence = this.Turbulence;
            Vortex     = this.Vortex;
        }
    }

    private enum DryFamily
    {
        Terracotta,
        Salt,
        Basalt,
        Mineral,
        Shale,
        Ochre,
        Teal,
        Violet,
        Crimson,
        Obsidian,
        Bone,
    }

    private readonly record struct DeckTint(string Id, double Hue, double Saturation, double Value);

    private sealed class VarietyTracker
    {
        public readonly Dictionary<string, List<string>> Used = new();

        /// <summary>
        /// Creates the list the first time a key is asked for and stores it. Later calls return
        /// that same instance, so callers' additions persist in Used.
        /// </summary>
        public List<string> For(string key) => Used.TryGetValue(key, out List<string>? items) ? items : Used[key] = new List<string>(4);
    }
}
