using System;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Colony;

public sealed class DepositGroundProfile
{
    //per-sample angle and mine-mouth radius — the draw reads exactly what the surface analysis sees, including
    //where a crater hole is dry through no height difference. Rebuilt in place, so a survey change (rare: a few
    //per minute at most) is one allocation-free pass; the arrays grow to the peak sample count and stay
    private double[] _angles = Array.Empty<double>();

    private double[] _radii = Array.Empty<double>();

    private readonly SurfaceChain _chain = new();

    private double[] _events = Array.Empty<double>();

    public int Count { get; private set; }

    //the sample step actually used — stepRad, doubled until the span fits in maxSamples
    public double StepRad { get; private set; }

    public double AngleAt(int i) => _angles[i];

    public double RadiusAt(int i) => _radii[i];

    private const double EndSliverSteps = 0.05;

    //[from, to] at ~stepRad — the SAME grid as ColonyRegions.Area so every cell landing in a span's aggregate is
    //sampled here (the draw fades its arcs with the span's derated yield). Every deposit mouth boundary on the
    //span interior — bucket seams and rim crossings (the grid's adaptive bisection measures Δangle past
    //~MouthSnapRad, which placements can exceed by one bucket width) — is also a sample point, via
    //SurfaceChain's inserters, so mouth endpoints are EXACT angles instead of drifting grid multiples: derated
    //strip seam joints persist through K-rebases (they ride absolute sample angles), and the span draw
    //subdivides each seam chord onto the radius ridges so the flat chord pins them (90° and 180° mouths sat tens
    //of render-px off the host ridge, near the endpoints where the quadratic reads as linear)
    public void Build(CelestialBody body, double from, double to, double stepRad, int maxSamples)
    {
        // Bad span or step: Count drops to 0 and the arrays keep their old contents, so callers
        // must read no further than Count.
        if (to <= from || !double.IsFinite(from) || !double.IsFinite(to) || stepRad <= 0d || !double.IsFinite(stepRad))
        {
            Count = 0;
            return;
        }

        // Two is the floor because both span ends are always stored.
        maxSamples = Math.Max(2, maxSamples);
        var step = stepRad;
        long first, last;
        while (true)
        {
            // first and last are the grid multiples strictly inside (from, to), so with both ends
            // the total is last - first + 3 samples. E.g. from 0.05, to 1.05, step 0.1 gives
            // 1..10, 12 samples. At maxSamples 8 the step doubles to 0.2, giving 1..5, 7 samples.
            first = (long)Math.Floor(from / step) + 1;
            last = (long)Math.Ceiling(to / step) - 1;
            if (last - first + 3 <= maxSamples)
                break;
            step *= 2d;
        }

        StepRad = step;

        //a bare limit or cell edge in a sliver (well under a step) beside an end spends a sample on a
        //span too thin for the draw; drop those
        if (first * step - from < EndSliverSteps * step)
            first++;
        if (to - last * step < EndSliverSteps * step)
            last--;

        // Dropping both slivers can leave last below first. The clamp still keeps the two end
        // samples.
        var interior = (int)Math.Max(0, last - first + 1);
        var count = interior + 2;
        EnsureCapacity(count);
        _angles[0] = from;
        for (var i = 0; i < interior; i++)
            _angles[i + 1] = (first + i) * step;
        _angles[count - 1] = to;

        //track mouths: loose ore on a cell's or manifestation's edge can slide its mouth angle past the
        //Δangle ≤ EdgeSnapRad-ish snap the grid's bisection keys off — popping the whole marker at min-Lod; so
        //insert the mouth angle as a sample point too. Off-radius additions: draw subdivision runs over the
        //chain unchanged, area aggregation walks KnownBuckets
        double[] anchors = _angles;
        if (!body.SolidField.IsEmpty)
        {
            // The whole array is handed over, so _events is kept exactly count long. It is reused
            // only when that size repeats.
            if (_events.Length != count) _events = new double[count];
            Array.Copy(_angles, _events, count);
            anchors = SurfaceChain.InsertTrackMouthEvents(body.SolidField, body.Radius, _events);
            count = anchors.Length;
            EnsureCapacity(count);
            // The inserter may return its input unchanged or a new, longer array. Only the latter
            // needs copying back, after the capacity check above.
            if (!ReferenceEquals(anchors, _events))
                Array.Copy(anchors, _angles, count);
            anchors = _angles;
        }

        Count = count;
        if (body.MaterialField?.BaseMask != null)
        {
            for (var i = 0; i < count; i++)
                _radii[i] = body.SurfaceRadiusAt(anchors[i]);
            return;
        }

        //seas: the mouth sits on whichever surface the miner digs DOWN to — a basin the sea floods reads
        //the coast, exactly as VesselKinematics.MineSurfaceRadiusWalked's gis cap does
        _chain.Build(body, anchors, count, step * 2d);
        var water = body.Water;
        // With no water, coast is negative infinity and the ground radius always wins.
        var coast = water != null ? body.Radius + water.SeaLevel : double.NegativeInfinity;
        for (var i = 0; i < count; i++)
        {
            var ground = _chain.DecorationGroundAt(i);
            _radii[i] = coast > ground && !body.CraterDryBelowSeaAt(anchors[i]) ? coast : ground;
        }
    }

    private void EnsureCapacity(int count)
    {
        // Both arrays grow together, at least doubling, and never shrink, so _radii always covers
        // every _angles index.
        if (_angles.Length >= count)
            return;
        var len = Math.Max(count, _angles.Length * 2);
        Array.Resize(ref _angles, len);
        Array.Resize(ref _radii, len);
    }
}
