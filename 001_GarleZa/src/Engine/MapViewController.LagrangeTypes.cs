/*
 * Holds the small data types that MapViewController uses for Lagrange navigation markers, sphere
 * passes, ring backdrops, warp spots, fade slots and on-screen nebulae. Most are readonly record
 * structs, so they compare by value and are changed only through with-expressions, which make
 * copies. Several expose Deconstruct so callers can unpack them positionally. Two are mutable
 * classes whose fields are updated in place.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;

#nullable enable

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private readonly partial record struct LagrangeNavMarker : IEquatable<LagrangeNavMarker>
    {
        public float Alpha { get; init; }
        public double WarpTime { get; init; }
        public Vec2D WarpRel { get; init; }
        public Color Tint { get; init; }
        public Vector2? Secondary { get; init; }

        /// <summary>
        /// Callers unpack by position, so the out parameters must keep this order; WarpTime and
        /// Alpha sit among values of other types, but swapping two parameters of the same type
        /// would still compile and silently mix up values.
        /// </summary>
        public void Deconstruct(out NavMarkerSlot Slot, out Vector2 Centre, out string? Title, out string? Detail, out float Alpha, out double WarpTime, out Vec2D WarpRel, out Color Tint, out Vector2? Secondary)
        {
            Slot = this.Slot;
            Centre = this.Centre;
            Title = this.Title;
            Detail = this.Detail;
            Alpha = this.Alpha;
            WarpTime = this.WarpTime;
            WarpRel = this.WarpRel;
            Tint = this.Tint;
            Secondary = this.Secondary;
        }
    }

    /// <summary>
    /// Value equality covers all six properties, including the Body reference, so two passes are
    /// equal only when every field matches.
    /// </summary>
    private readonly record struct LagrangeSpherePass : IEquatable<LagrangeSpherePass>
    {
        public LagrangeSpherePass(CelestialBody Body, Vec2D EntryRel, double EntryTime, Vec2D LowestRel, double LowestAltitude, float LowestAlpha)
        {
            this.Body = Body;
            this.EntryRel = EntryRel;
            this.EntryTime = EntryTime;
            this.LowestRel = LowestRel;
            this.LowestAltitude = LowestAltitude;
            this.LowestAlpha = LowestAlpha;
        }

        public CelestialBody Body { get; init; }
        public Vec2D EntryRel { get; init; }
        public double EntryTime { get; init; }
        public Vec2D LowestRel { get; init; }
        public double LowestAltitude { get; init; }
        public float LowestAlpha { get; init; }

        /// <summary>
        /// EntryTime and LowestAltitude are both double, so a positional unpack that lists them in
        /// the wrong order compiles without error; keep this order matched to the constructor.
        /// </summary>
        public void Deconstruct(out CelestialBody Body, out Vec2D EntryRel, out double EntryTime, out Vec2D LowestRel, out double LowestAltitude, out float LowestAlpha)
        {
            Body = this.Body;
            EntryRel = this.EntryRel;
            EntryTime = this.EntryTime;
            LowestRel = this.LowestRel;
            LowestAltitude = this.LowestAltitude;
            LowestAlpha = this.LowestAlpha;
        }
    }

    /// <summary>
    /// Suited for use as a dictionary or set key, because equality and hashing combine PrimaryId,
    /// SecondaryId and Number; string comparison is ordinal, and a null SecondaryId equals only
    /// another null.
    /// </summary>
    private readonly record struct LagrangeMarkerKey : IEquatable<LagrangeMarkerKey>
    {
        public LagrangeMarkerKey(string PrimaryId, string? SecondaryId, int Number) { this.PrimaryId = PrimaryId; this.SecondaryId = SecondaryId; this.Number = Number; }
        public string PrimaryId { get; init; }
        public string? SecondaryId { get; init; }
        public int Number { get; init; }
        public void Deconstruct(out string PrimaryId, out string? SecondaryId, out int Number) { PrimaryId = this.PrimaryId; SecondaryId = this.SecondaryId; Number = this.Number; }
    }

    /// <summary>
    /// A class rather than a struct, so holders share one instance and field writes are seen by
    /// every reference to it.
    /// </summary>
    private sealed class LagrangeMarker
    {
        public MapNameMotion Motion;
        public bool LabelLeft;
        public int TitleFont;
        public float TitleWidth;
        /// <summary>
        /// Starts as an empty string, so Title is non-null unless a caller assigns null.
        /// </summary>
        public string Title = "";
    }

    /// <summary>
    /// Immutable snapshot of one ring's position, size, squash and angle; equal snapshots compare
    /// equal by value.
    /// </summary>
    private readonly record struct RingBackdrop : IEquatable<RingBackdrop>
    {
        public RingBackdrop(Vector2 Centre, float Outer, float Squash, float Angle) { this.Centre = Centre; this.Outer = Outer; this.Squash = Squash; this.Angle = Angle; }

        public Vector2 Centre { get; init; }
        public float Outer { get; init; }
        public float Squash { get; init; }
        public float Angle { get; init; }

        public void Deconstruct(out Vector2 Centre, out float Outer, out float Squash, out float Angle) { Centre = this.Centre; Outer = this.Outer; Squash = this.Squash; Angle = this.Angle; }
    }

    private readonly record struct NavWarpSpot : IEquatable<NavWarpSpot>
    {
        /// <summary>
        /// Kind uses NavWarpKind, and Time and Rel are carried alongside the screen Centre so one
        /// value holds both screen and simulation data.
        /// </summary>
        public NavWarpSpot(Vector2 Centre, double Time, Vec2D Rel, NavWarpKind Kind) { this.Centre = Centre; this.Time = Time; this.Rel = Rel; this.Kind = Kind; }

        public Vector2 Centre { get; init; }
        public double Time { get; init; }
        public Vec2D Rel { get; init; }
        public NavWarpKind Kind { get; init; }

        public void Deconstruct(out Vector2 Centre, out double Time, out Vec2D Rel, out NavWarpKind Kind) { Centre = this.Centre; Time = this.Time; Rel = this.Rel; Kind = this.Kind; }
    }

    /// <summary>
    /// Mutable per-slot state; readonly on the lists fixes only the list references, so their
    /// contents can still be cleared and refilled.
    /// </summary>
    private sealed class FadeSlot
    {
        public readonly List<FadeCommand> Commands = new();
        public readonly List<List<Vector2>> PointBuffers = new();
        public int Index;
        public float Fade;
        public bool Painted;
        /// <summary>
        /// Kept apart from PointBuffers.Count, so the number of buffers in use can be below the
        /// number of lists held.
        /// </summary>
        public int PointBuffersUsed;
    }

    private readonly partial record struct NebulaOnScreen : IEquatable<NebulaOnScreen>
    {
        /// <summary>
        /// Not positional, so with no Deconstruct it cannot be unpacked as a tuple; values are read
        /// through the named properties.
        /// </summary>
        public NebulaOnScreen(NebulaDef Nebula, Vector2 Centre, float RadiusPixels, float Alpha, Vector2 Anchor, float AnchorRadius) { this.Nebula = Nebula; this.Centre = Centre; this.RadiusPixels = RadiusPixels; this.Alpha = Alpha; this.Anchor = Anchor; this.AnchorRadius = AnchorRadius; }
        public NebulaDef Nebula { get; init; }
        public Vector2 Centre { get; init; }
        public float RadiusPixels { get; init; }
        public float Alpha { get; init; }
        public Vector2 Anchor { get; init; }
        public float AnchorRadius { get; init; }
    }
}
