namespace GarleZa.Engine;

using System;
using System.Collections.Generic;
using Bodies = GarleZa.Core.Bodies;
using Maths = GarleZa.Core.Maths;
using Sim = GarleZa.Core.Sim;

/// <summary>
/// Follows a burst by the mass-weighted centre of the tracked vessels. Once the burst has air drag
/// it drifts on the wind instead, and with no vessels but an explicit velocity it flies
/// ballistically.
/// </summary>
public sealed class ExplosionMotionAnchor
{
    /// <summary>
    /// Snapshot of one vessel taken at Time in the anchor body's frame; between refreshes it is
    /// extrapolated linearly.
    /// </summary>
    private struct Track
    {
        public Sim.Vessel Source;
        public bool Missing;
        public double Mass;
        public Maths.Vec2D Position;
        public Maths.Vec2D Velocity;
        public double Time;
    }

    private readonly Sim.WorldState _world;
    private readonly Bodies.CelestialBody _body;
    private readonly Track[] _tracks;
    private readonly double _totalMass;
    private readonly Maths.Vec2D _offset;
    private readonly Maths.Vec2D _birthPosition;
    private readonly Maths.Vec2D _releaseVelocity;
    private readonly Maths.Vec2D _wind;
    private readonly double _birthTime;
    private readonly double _airDrag;
    private readonly bool _ballisticFallback;

    /// <summary>
    /// Air density at the burst's birth position; zero when the burst is
    /// fixed to the surface or there is no air.
    /// </summary>
    public double AirDensity { get; }

    /// <summary>
    /// Wind is zero when there is no air, so this is then just the release velocity.
    /// </summary>
    public Maths.Vec2D AirRelativeVelocity => _releaseVelocity - _wind;

    public ExplosionMotionAnchor(Sim.WorldState world, Bodies.CelestialBody body,
        Maths.Vec2D position, IReadOnlyList<Sim.Vessel>? vessels = null,
        Maths.Vec2D? initialVelocity = null, bool fixedToSurface = false)
    {
        _world = world;
        _body = body;
        var tracks = new List<Track>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Surface/ground mode never consults a vessel (fixed anchor), so
        // track none. Live mode captures them all; a repeated id means the
        // same rigid fragment reported twice and is counted once.
        if (vessels != null && !fixedToSurface)
        {
            for (int i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                if (!ids.Add(vessel.Id)) continue;
                // The mass floor keeps a zero or negative mass from dropping the fragment and
                // keeps the total positive whenever any vessel is tracked.
                var track = new Track { Source = vessel, Mass = Math.Max(1e-3, vessel.Mass) };
                Refresh(ref track, vessel);
                tracks.Add(track);
                _totalMass += track.Mass;
            }
        }
        _tracks = tracks.ToArray();
        // Chosen so that Center() + _offset equals the given position at birth. With no tracks
        // Center() is zero, so the offset is the position itself.
        _offset = position - Center();
        _birthPosition = position;
        _birthTime = world.EvalTime;
        var launchMomentum = Maths.Vec2D.Zero;
        foreach (var t in _tracks) launchMomentum += t.Velocity * t.Mass;
        // An explicit velocity wins over the momentum average. For example, masses 1 and 3 at
        // velocities (4,0) and (0,0) give (1,0).
        _releaseVelocity = initialVelocity ?? (_totalMass > 0
            ? launchMomentum / _totalMass : Maths.Vec2D.Zero);
        // With no tracks, no explicit velocity and no air, LocalPosition stays at the birth
        // position.
        _ballisticFallback = !fixedToSurface && _tracks.Length == 0 && initialVelocity is not null;

        // Surface-fixed bursts stay put; every other burst drifts and slows
        // in the planet's actual atmosphere.
        if (fixedToSurface || body.Atmosphere is not { } atmosphere) return;
        double density = atmosphere.DensityAtAltitude(
            body.AtmosphereAltitudeAt(position));
        if (!double.IsFinite(density) || density <= 0.0) return;
        AirDensity = density;
        // Replicates the rigid-fragment model's 4·ρ/ρ₀ coefficient and
        // exponential displacement integral without advancing the body.
        _airDrag = 4.0 * Math.Clamp(density / 1.225, 0.0, 8.0);
        double air = Math.Sqrt(Math.Clamp(
            density / Math.Max(atmosphere.SurfaceDensity, 1e-12), 0.0, 1.0));
        _wind = AtmosphericEffectWind.At(position, air);
    }

    public Maths.Vec2D PositionIn(Bodies.CelestialBody sceneFrame)
    {
        var position = LocalPosition();
        return Sim.ReferenceFrame.Position(
            position, _body, sceneFrame, _world.EvalTime, _world.BodyMotion);
    }

    private Maths.Vec2D LocalPosition()
    {
        // Clamped so an evaluation time before birth never runs the burst backwards.
        double elapsed = Math.Max(0.0, _world.EvalTime - _birthTime);
        // Drag takes precedence: a burst in air no longer follows its vessels.
        if (_airDrag > 0.0)
        {
            // Closed-form displacement of a body whose velocity relaxes
            // exponentially toward the wind; a short series for tiny arguments.
            double u = _airDrag * elapsed;
            // The integral of e^(-k·t) over elapsed time. The series avoids cancellation in 1 -
            // e^(-u) near zero. For example, k=4 and 0.5 s give u=2 and (1-e^-2)/4 ≈ 0.216. The
            // limit 1/k bounds how far the release velocity carries the burst beyond the wind
            // drift.
            double integral = u < 1e-4
                ? elapsed * (1.0 - u * 0.5 + u * u / 6.0)
                : (1.0 - Math.Exp(-u)) / _airDrag;
            return _birthPosition + _wind * elapsed
                + (_releaseVelocity - _wind) * integral;
        }
        if (_ballisticFallback)
        {
            return _birthPosition + _releaseVelocity * elapsed;
        }
        return Center() + _offset;
    }

    /// <summary>
    /// Mass-weighted render position of the vessels; an empty list gives zero.
    /// </summary>
    public static Maths.Vec2D Centroid(Sim.WorldState world, Bodies.CelestialBody body,
        IReadOnlyList<Sim.Vessel> vessels)
    {
        var center = Maths.Vec2D.Zero;
        double mass = 0.0;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            double weight = Math.Max(1e-3, vessel.Mass);
            center += RenderPosition(world, vessel, body) * weight;
            mass += weight;
        }
        return mass > 0.0 ? center / mass : Maths.Vec2D.Zero;
    }

    private Maths.Vec2D Center()
    {
        var center = Maths.Vec2D.Zero;
        for (int i = 0; i < _tracks.Length; i++)
        {
            ref var track = ref _tracks[i];
            if (_world.ContainsVessel(track.Source))
            {
                Refresh(ref track, track.Source);
            }
            else if (!track.Missing)
            {
                // The tracked vessel may have been replaced by one with the
                // same id. Look it up once; the missing flag stops further
                // lookups after it is gone for good.
                var replacement = _world.ById(track.Source.Id);
                if (replacement is not null)
                {
                    track.Source = replacement;
                    Refresh(ref track, replacement);
                }
                else
                {
                    track.Missing = true;
                }
            }

            // Vessels that are gone keep drifting at their last velocity and still count toward
            // the total mass.
            double dt = Math.Max(0.0, _world.EvalTime - track.Time);
            center += (track.Position + track.Velocity * dt) * track.Mass;
        }
        return _totalMass > 0.0 ? center / _totalMass : Maths.Vec2D.Zero;
    }

    private void Refresh(ref Track track, Sim.Vessel vessel)
    {
        track.Position = RenderPosition(_world, vessel, _body);
        track.Velocity = Sim.ReferenceFrame.Velocity(
            vessel.State.Velocity, vessel.PrimaryBody, _body, _world.EvalTime, _world.BodyMotion);
        track.Time = _world.EvalTime;
    }

    private static Maths.Vec2D RenderPosition(
        Sim.WorldState world, Sim.Vessel vessel, Bodies.CelestialBody body)
    {
        // Draws the vessel ahead by the lead time; whether it is the active vessel is passed in.
        double lead = Sim.PoweredFlightIntegrator.BackgroundDebrisRenderLeadSeconds(
            vessel, vessel.Id != world.ActiveVesselId);
        var position = vessel.State.Position + vessel.State.Velocity * lead;
        return Sim.ReferenceFrame.Position(
            position, vessel.PrimaryBody, body, world.EvalTime, world.BodyMotion);
    }
}

/// <summary>Deterministic wind field around an air burst.</summary>
public static class AtmosphericEffectWind
{
    /// <summary>
    /// Tangential wind whose strength depends only on the radius and the air fraction, so the same
    /// inputs always give the same wind. Side adds a bias that grows with air.
    /// </summary>
    public static Maths.Vec2D At(Maths.Vec2D position, double air, double side = 0.0)
    {
        double r = position.Length;
        if (r < 1e-9) return Maths.Vec2D.Zero;
        air = Math.Clamp(air, 0.0, 1.0);

        double Sine(double scale, double phase) =>
            Math.Sin(r / scale + phase);

        // Three sines of the radius; the band stays within ±2.15, so the first term stays within
        // ±19.35.
        double band = Sine(1150.0, 1.3) + 0.7 * Sine(3400.0, 4.1)
            + 0.45 * Sine(9700.0, 2.2);
        // Wind is the atmospheric effect: zero in vacuum, diluted in thin air,
        // fullest where the density lets the fireball carry real momentum.
        double amount = 9.0 * band * SmoothStep(0.03, 0.2, air)
            * (1.0 - 0.75 * SmoothStep(0.8, 1.0, air))
            + side * (0.22 + 0.83 * air) * 0.5;

        // Unit vector perpendicular to the radius, turned counter-clockwise.
        var tangent = new Maths.Vec2D(-position.Y / r, position.X / r);
        return tangent * amount;
    }

    /// <summary>
    /// Requires hi &gt; lo.
    /// </summary>
    private static double SmoothStep(double lo, double hi, double x)
    {
        double t = Math.Clamp((x - lo) / (hi - lo), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }
}

/// <summary>
/// A profile of the ground, water or structure deck across an air burst.
///
/// The samples are spread evenly along the tangent through the burst origin
/// over <c>halfMetres · extent</c> to either side. For each one a bisection
/// along the up axis finds the supporting surface, and the result is stored
/// as a depth in units of <c>halfMetres</c>.
/// </summary>
public static class ExplosionSurfaceProfile
{
    public const int SampleCount = 33;

    // The sample span as a multiple of the burst's own radius.
    public const float AtmosphericExtent = 1.7f;
    private const int SearchSteps = 14;

    public static float[] Build(
        Sim.WorldState world, Bodies.CelestialBody body,
        Maths.Vec2D origin, Maths.Vec2D up,
        double halfMetres, float extent)
    {
        up = up.Normalized();
        var tangent = new Maths.Vec2D(-up.Y, up.X);
        var heights = new float[SampleCount];
        // Support is sought from just above the origin's own radius.
        double minimumProbeRadius = origin.Length + 0.05;
        const int n = SampleCount - 1;
        double half = halfMetres * extent;
        double originTheta = Math.Atan2(origin.Y, origin.X);
        bool dryCenter = body.Water is { } centerWater
            && origin.Length < centerWater.SurfaceRadiusAt(body.Radius, originTheta, world.EvalTime) - 0.1;
        bool materialField = body.MaterialField != null;

        for (int i = 0; i < heights.Length; i++)
        {
            // The first sample is at -half and the last at +half, spaced half/16 apart.
            double side = -half + 2.0 * half * i / n;
            var probe = origin + tangent * side;

            // Bisect along the up axis for the surface that supports this
            // probe: ground, a structure deck, or the open sea.
            double minRadius = -half;
            double maxRadius = half;
            for (int step = 0; step < SearchSteps; step++)
            {
                double mid = (minRadius + maxRadius) * 0.5;
                // A positive mid lies below the probe.
                var sample = probe - up * mid;
                double sampleTheta = Math.Atan2(sample.Y, sample.X);
                double supportRadius = body.AnchorSupportRadiusAt(
                    sampleTheta, minimumProbeRadius);
                // With water and no material field, support is capped at the bare terrain height.
                if (body.Water != null && !materialField)
                {
                    supportRadius = Math.Min(
                        supportRadius, body.Radius + body.Terrain.HeightAt(sampleTheta, 0.0));
                }
                if (Sim.SurfaceContactResolver.StructureDeckRadiusAt(
                        world, body, sampleTheta) is { } deckRadius
                    && deckRadius <= minimumProbeRadius + half)
                {
                    supportRadius = Math.Max(supportRadius, deckRadius);
                }
                // When the burst origin is below the water surface, the sea does not lift support,
                // so the profile finds the bed.
                if (!dryCenter && body.Water is { } water
                    && body.IsOceanAt(sampleTheta))
                {
                    supportRadius = Math.Max(supportRadius,
                        water.SurfaceRadiusAt(
                            body.Radius, sampleTheta, world.EvalTime));
                }
                // Above support: search deeper; otherwise search higher.
                if (sample.Length > supportRadius) minRadius = mid;
                else maxRadius = mid;
            }
            // Positive values mean the surface is below the probe. If no crossing is found, the
            // value ends near ±extent.
            heights[i] = (float)((minRadius + maxRadius) * 0.5 / halfMetres);
        }

        return heights;
    }
}

/// <summary>
/// Remembers, by reference, which shatter events have already been handled.
/// </summary>
public sealed class VesselShatterEventGate
{
    /// <summary>
    /// Reference equality means two events with equal values are marked separately.
    /// </summary>
    private readonly HashSet<Sim.VesselShatteredEvent> _seen = new(
        ReferenceEqualityComparer.Instance);
    private readonly List<Sim.VesselShatteredEvent> _keep = [];
    private const int PruneThreshold = 256;

    public bool TryMark(Sim.VesselShatteredEvent shatter) => _seen.Add(shatter);

    public void Clear() => _seen.Clear();

    /// <summary>
    /// Marks every shatter that originates from the impact origin or its
    /// carrier as already handled.
    /// </summary>
    public void SuppressBombShatters(
        IReadOnlyList<Sim.SimEvent> events, string impactOriginId, string carrierId)
    {
        for (int i = 0; i < events.Count; i++)
        {
            if (events[i] is not Sim.VesselShatteredEvent shatter) continue;
            // Marking these makes a later TryMark on them return false.
            if (shatter.OriginVesselId == impactOriginId
                || shatter.OriginVesselId == carrierId)
                _seen.Add(shatter);
        }
    }

    /// <summary>
    /// Bound dedup bookkeeping to the live event window: once crowded, only
    /// marks for events still in the window are kept.
    /// </summary>
    public void PruneIfCrowded(IReadOnlyList<Sim.SimEvent> liveEvents)
    {
        // Below 256 marks nothing is pruned. Marks for events no longer in the live list are
        // dropped.
        if (_seen.Count < PruneThreshold) return;
        _keep.Clear();
        for (int i = 0; i < liveEvents.Count; i++)
        {
            if (liveEvents[i] is Sim.VesselShatteredEvent shatter
                && _seen.Contains(shatter))
                _keep.Add(shatter);
        }
        _seen.Clear();
        for (int i = 0; i < _keep.Count; i++) _seen.Add(_keep[i]);
        _keep.Clear();
    }
}

/// <summary>
/// Tracks how far a single consumer has read a world's event list.
/// </summary>
public sealed class SimEventCursor
{
    private Sim.WorldState? _world;
    private ulong _generation;
    private int _readCount;

    /// <summary>
    /// The index of the first event appended since the last visit. A different
    /// world or a new event generation cannot be correlated by count; it
    /// starts again from the beginning.
    /// </summary>
    public int ReadFrom(Sim.WorldState world)
    {
        // The first call has no world, so it starts at 0.
        int start = ReferenceEquals(_world, world) && _generation == world.SimEventGeneration
            ? _readCount : 0;
        _world = world;
        _generation = world.SimEventGeneration;
        // Events appended after this call are returned from the next call.
        _readCount = world.SimEvents.Count;
        return start;
    }
}
