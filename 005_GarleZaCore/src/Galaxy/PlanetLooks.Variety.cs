/*
 * Holds private lookup types for varying planet looks: two classification enums, a tint record and
 * a tracker of used string ids per key. It also holds a disposable scope whose Dispose puts the
 * shared _varietyTracker field back to the value passed to its constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using static GarleZa.Core.Galaxy.GenMath;

namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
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

    internal readonly struct VarietyScope : IDisposable
    {
        private readonly object?   _previous;
        internal VarietyScope(object?    previous) => _previous   =   previous;
        public   void Dispose() => _varietyTracker = (VarietyTracker?)_previous;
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
        /// The first request for a key creates and stores a list with capacity 4, so later calls
        /// with the same key return and extend that same list.
        /// </summary>
        public List<string> For(string key) => Used.TryGetValue(key, out List<string>? items) ? items : Used[key] = new List<string>(4);
    }
}
