/*
 * Holds free (non-solid) angular tracks around an origin and answers solid, support,
 * free-interval, nearest-boundary and segment-sweep queries against them. The constructor builds a
 * two-pass bin index that lists, for each of 1024 equal angle bins, the indices of tracks touching
 * it. The field also keeps the outermost roof and deepest floor over all tracks, which queries use
 * to return early. Per-angle queries go through FreeIntervalsAt, which merges the intervals of the
 * bin's tracks into sorted caller spans. Geometric queries instead scan every track's segments.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

public sealed class RadialSolidField
{
    /// <summary>
    /// Each bin is Tau/1024, about 0.006136 radians wide.
    /// </summary>
    public const int BinCount = 1024;
    private const double AngularBinWidth = Math.Tau / BinCount;
    /// <summary>
    /// Padding added to every computed angular half-width so that rounding in Asin cannot exclude a
    /// track that just touches the window.
    /// </summary>
    private const double AngularQueryTolerance = 1e-12;

    private readonly RadialFreeTrack[] _tracks;
    /// <summary>
    /// Has BinCount + 1 entries. The track indices for bin b occupy slots _binOffsets[b] up to but
    /// not including _binOffsets[b + 1] in _binTrackIds.
    /// </summary>
    private readonly int[] _binOffsets;
    /// <summary>
    /// Stores positions in _tracks rather than track Id values. This is why the constructor caps
    /// the track count at short.MaxValue.
    /// </summary>
    private readonly short[] _binTrackIds;
    private readonly double _maxRoofRadius;
    private readonly double _minFloorRadius;
    /// <summary>
    /// Holds track Id values rather than array positions, because IsCaveTrack is asked by Id.
    /// </summary>
    private readonly int[] _caveTrackIds;

    /// <summary>
    /// With no tracks, IsSolidAt reports solid everywhere inside the envelope. The other queries
    /// report nothing found, or return the envelope radius.
    /// </summary>
    public static readonly RadialSolidField Empty = new([]);

    public IReadOnlyList<RadialFreeTrack> Tracks => _tracks;
    public bool IsEmpty => _tracks.Length == 0;
    public double MaxRoofRadius => _maxRoofRadius;
    public double MinFloorRadius => _minFloorRadius;

    public RadialSolidField(RadialFreeTrack[] tracks)
    {
        _tracks = tracks ?? Array.Empty<RadialFreeTrack>();
        if (_tracks.Length > short.MaxValue)
            throw new ArgumentException("Track count exceeds the field index range.");

        _maxRoofRadius = 0d;
        // Starts at double.MaxValue so that the first track lowers it. An empty field resets it to
        // 0 further down.
        _minFloorRadius = double.MaxValue;
        var caveIds = new List<int>();
        foreach (var track in _tracks)
        {
            if (track.Cave)
                caveIds.Add(track.Id);
            if (track.MaxRoofRadius > _maxRoofRadius)
                _maxRoofRadius = track.MaxRoofRadius;
            if (track.MinFloorRadius < _minFloorRadius)
                _minFloorRadius = track.MinFloorRadius;
        }
        _caveTrackIds = [.. caveIds];
        if (_tracks.Length == 0)
        {
            _binOffsets = Array.Empty<int>();
            _binTrackIds = Array.Empty<short>();
            _minFloorRadius = 0d;
            return;
        }

        // First counting pass. offsets[b + 1] counts the tracks touching bin b, and the prefix sum
        // below turns these counts into start slots.
        var offsets = new int[BinCount + 1];
        for (var i = 0; i < _tracks.Length; i++)
        {
            var track = _tracks[i];
            // Bins can fall outside 0..1023 for angles stored past 2π or below 0. For example,
            // ThetaStart 6.28 and ThetaEnd 6.30 give bins 1023 to 1026, which wrap to 1023, 0, 1
            // and 2.
            var startBin = (int)Math.Floor(track.ThetaStart / AngularBinWidth);
            var endBin = (int)Math.Floor(track.ThetaEnd / AngularBinWidth);
            for (var bin = startBin; bin <= endBin; bin++)
                offsets[(bin % BinCount + BinCount) % BinCount + 1]++;
        }

        // After this prefix sum, offsets[BinCount] is the total number of bin entries.
        for (var bin = 0; bin < BinCount; bin++)
            offsets[bin + 1] += offsets[bin];
        _binOffsets = offsets;
        _binTrackIds = new short[offsets[BinCount]];

        // Per-bin write cursors. This fill pass computes exactly the same bins as the counting
        // pass, so each bin's slots are filled exactly.
        var next = new int[BinCount];
        for (short i = 0; i < _tracks.Length; i++)
        {
            var track = _tracks[i];
            var startBin = (int)Math.Floor(track.ThetaStart / AngularBinWidth);
            var endBin = (int)Math.Floor(track.ThetaEnd / AngularBinWidth);
            for (var bin = startBin; bin <= endBin; bin++)
            {
                var wrapped = (bin % BinCount + BinCount) % BinCount;
                _binTrackIds[_binOffsets[wrapped] + next[wrapped]++] = i;
            }
        }
    }

    public bool MightIntersectCircle(double theta, double radius, double boundingRadius)
    {
        if (_tracks.Length == 0)
            return false;
        // Pads the bounding radius by 2 units. For radius 1000 and bounding radius 8, the slack is
        // 10, and a field whose outermost roof is 985 is rejected at once because 990 > 985.
        var slack = boundingRadius + 2d;
        if (radius - slack > _maxRoofRadius)
            return false;

        var normalizedTheta = NormalizeTheta(theta);
        var angularRadius = CircleAngularRadius(radius, slack);
        // Scans every track rather than the bin index, and returns on the first track that passes
        // both the radial and the angular test.
        for (var index = 0; index < _tracks.Length; index++)
        {
            var track = _tracks[index];
            if (radius - slack <= track.MaxRoofRadius &&
                radius + slack >= track.MinFloorRadius &&
                IntersectsAngularWindow(track, normalizedTheta, angularRadius))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Angular half-width, in θ, of a circle of the given distance seen at the given radius.
    /// </summary>
    private static double CircleAngularRadius(double radius, double distance)
    {
        // When the circle reaches the origin, every angle is possible and Asin would get an
        // argument above 1. Returning π makes IntersectsAngularWindow accept any track.
        if (distance >= radius)
            return Math.PI; // brushes the axis: no circular cap
        // For distance 10 at radius 1000, this gives about 0.0100 radians plus the tolerance.
        return Math.Asin(distance / radius) + AngularQueryTolerance;
    }

    /// <summary>
    /// Angular wrap matters at lengths where a track spans the 2π seam.
    /// </summary>
    private static bool IntersectsAngularWindow(RadialFreeTrack track, double theta, double slack)
    {
        // The track's span is widened by slack on both sides. Theta, which lies in [0, 2π), is
        // then tested unshifted and shifted by ±2π. For example, a track from 6.2 to 6.4 with
        // slack 0.01 accepts theta 0.05, because 0.05 + 2π ≈ 6.333.
        if (slack >= Math.PI || track.ThetaStep >= Math.PI)
            return true;
        var start = track.ThetaStart - slack;
        var end = track.ThetaEnd + slack;
        if ((theta >= start && theta <= end) ||
            (theta + Math.Tau >= start && theta + Math.Tau <= end))
        {
            return true;
        }
        return theta - Math.Tau >= start && theta - Math.Tau <= end;
    }

    /// <summary>
    /// Throws when more than <paramref name="cap"/> free tracks overlap at any angle.
    /// </summary>
    public void ValidateColumnCap(int cap)
    {
        // With no more than cap tracks in total, the overlap count can never exceed cap, so the
        // sweep is skipped.
        if (_tracks.Length <= cap)
            return;

        var events = new List<(double Angle, int Change)>(_tracks.Length * 2);
        foreach (var track in _tracks)
        {
            var start = NormalizeTheta(track.ThetaStart);
            // The end keeps the track's span length, so it can pass 2π.
            var end = start + (track.ThetaEnd - track.ThetaStart);
            events.Add((start, 1));
            events.Add((end, -1));
            // A span that crosses 2π is also added shifted down by 2π, so its coverage just above
            // 0 is counted against tracks stored there.
            if (end > Math.Tau)
            {
                events.Add((start - Math.Tau, 1));
                events.Add((end - Math.Tau, -1));
            }
        }

        // At equal angles, +1 events sort before -1 events. Tracks that merely touch therefore
        // count as overlapping: with cap 1, one track ending at 1.0 and another starting at 1.0
        // raise the count to 2 and throw.
        events.Sort(static (a, b) =>
            a.Angle != b.Angle ? a.Angle.CompareTo(b.Angle) : b.Change.CompareTo(a.Change));
        var count = 0;
        foreach (var (angle, change) in events)
        {
            count += change;
            if (count > cap)
            {
                throw new InvalidOperationException(
                    $"Angle θ={angle:F4} is covered by {count} free " +
                    $"tracks (per-column cap {cap}); the bake must " +
                    "merge or drop.");
            }
        }
    }

    private static double NormalizeTheta(double theta)
    {
        // % keeps the sign of theta, so -0.5 becomes about 5.783. Rounding can still produce
        // exactly 2π, which FreeIntervalsAt clamps.
        var normalized = theta % Math.Tau;
        if (normalized < 0d)
            normalized += Math.Tau;
        return normalized;
    }

    /// <summary>
    /// Linear scan of the cave Id list built in the constructor.
    /// </summary>
    public bool IsCaveTrack(int trackId)
    {
        foreach (var id in _caveTrackIds)
            if (id == trackId) return true;
        return false;
    }

    /// <summary>
    /// Writes the merged free intervals at theta into the spans, sorted by floor, and returns their
    /// count. It never writes past floors.Length; roofs and trackIds must be at least that long. A
    /// merged interval keeps the track Id of the interval it was merged into.
    /// </summary>
    public int FreeIntervalsAt(double theta, Span<double> floors, Span<double> roofs, Span<int> trackIds)
    {
        if (_tracks.Length == 0)
            return 0;

        var normalizedTheta = NormalizeTheta(theta);
        var bin = (int)(normalizedTheta / AngularBinWidth);
        // Guards against a normalized angle that rounds to 2π, which would otherwise index bin
        // 1024.
        if (bin >= BinCount)
            bin = BinCount - 1;

        var count = 0;
        var end = _binOffsets[bin + 1];
        for (var slot = _binOffsets[bin]; slot < end; slot++)
        {
            var track = _tracks[_binTrackIds[slot]];
            // The second lookup finds tracks stored with angles past 2π, the third those stored
            // with angles below 0.
            if (track.TryIntervalAt(normalizedTheta, out var floor, out var roof) ||
                track.TryIntervalAt(normalizedTheta + Math.Tau, out floor, out roof) ||
                track.TryIntervalAt(normalizedTheta - Math.Tau, out floor, out roof))
            {
                count = InsertInterval(floors, roofs, trackIds, count, floor, roof, track.Id);
            }
        }
        return count;
    }

    /// <summary>
    /// Handles three cases. A new interval that overlaps or touches an existing one widens it. When
    /// the spans are full, the nearest interval is widened and the new track Id is dropped.
    /// Otherwise the interval is inserted in floor order. Both widening cases end in
    /// CompactIntervals.
    /// </summary>
    private static int InsertInterval(Span<double> floors, Span<double> roofs, Span<int> trackIds,
        int count, double floor, double roof, int trackId)
    {
        for (var i = 0; i < count; i++)
        {
            if (floor <= roofs[i] && roof >= floors[i])
            {
                if (floor < floors[i]) floors[i] = floor;
                if (roof > roofs[i]) roofs[i] = roof;
                // Widening can reach later intervals. For example, in [0,5], [10,15], [20,25],
                // adding [4,21] first gives [0,21], and compaction then absorbs [10,15] and
                // [20,25] into [0,25], leaving a count of 1.
                return CompactIntervals(floors, roofs, trackIds, count);
            }
        }

        if (count >= floors.Length)
        {
            // Out of room: widen the nearest interval to take in the new one.
            var nearest = 0;
            var nearestGap = double.MaxValue;
            for (var i = 0; i < count; i++)
            {
                // Overlaps were handled above, so this gap is the distance from the new interval
                // to interval i. The merge then also covers the solid gap between them.
                var gap = floor > roofs[i] ? floor - roofs[i] : floors[i] - roof;
                if (gap < nearestGap)
                {
                    nearestGap = gap;
                    nearest = i;
                }
            }
            if (floor < floors[nearest]) floors[nearest] = floor;
            if (roof > roofs[nearest]) roofs[nearest] = roof;
            return CompactIntervals(floors, roofs, trackIds, count);
        }

        var insert = count;
        // Finds the first interval with a greater floor. An interval with an equal floor goes
        // after the existing ones.
        for (var i = 0; i < count; i++)
        {
            if (floor < floors[i]) { insert = i; break; }
        }
        // The full check above guarantees count < floors.Length, so shifting right by one stays in
        // bounds.
        for (var i = count; i > insert; i--)
        {
            floors[i] = floors[i - 1];
            roofs[i] = roofs[i - 1];
            trackIds[i] = trackIds[i - 1];
        }
        floors[insert] = floor;
        roofs[insert] = roof;
        trackIds[insert] = trackId;
        return count + 1;
    }

    /// <summary>
    /// Coalesce only abutting intervals. A positive gap is real terrain, not an approximation seam.
    /// </summary>
    private static int CompactIntervals(Span<double> floors, Span<double> roofs, Span<int> trackIds, int count)
    {
        // Expects intervals sorted by floor. In a single pass, each interval whose floor is at or
        // below the current roof is folded into it, and the current interval's track Id is kept.
        var write = 0;
        for (var read = 1; read < count; read++)
        {
            if (floors[read] <= roofs[write])
            {
                if (roofs[read] > roofs[write])
                    roofs[write] = roofs[read];
                continue;
            }

            write++;
            floors[write] = floors[read];
            roofs[write] = roofs[read];
            trackIds[write] = trackIds[read];
        }
        return write + 1;
    }

    public bool IsSolidAt(double theta, double radius, double envelopeRadius)
    {
        // Outside the envelope nothing is solid. Inside the envelope, an empty field is solid
        // everywhere.
        if (radius > envelopeRadius)
            return false;
        if (_tracks.Length == 0)
            return true;

        // Above the highest roof or below the deepest floor anywhere in the
        // field: solid at every θ, no bin walk.
        if (radius > _maxRoofRadius || radius < _minFloorRadius)
            return true;

        Span<double> floors = stackalloc double[8];
        Span<double> roofs = stackalloc double[8];
        Span<int> trackIds = stackalloc int[8];
        var count = FreeIntervalsAt(theta, floors, roofs, trackIds);
        // The tolerance scales with radius: 6e-3 at radius 6e6. Points within it of a floor or
        // roof read as solid, so surface points count as ground.
        var epsilon = 1e-9 * Math.Max(1d, radius);
        for (var i = 0; i < count; i++)
        {
            if (radius > floors[i] + epsilon && radius < roofs[i] - epsilon)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Support radius at (theta, referenceRadius): the floor of the free interval
    /// holding referenceRadius, else the lowest free floor at or above it.
    /// </summary>
    public double SupportRadiusAt(double theta, double referenceRadius, double envelopeRadius)
    {
        // At or above the highest roof, no free interval can hold or lie above the reference.
        if (_tracks.Length == 0 || referenceRadius >= _maxRoofRadius)
            return envelopeRadius;

        Span<double> floors = stackalloc double[8];
        Span<double> roofs = stackalloc double[8];
        Span<int> trackIds = stackalloc int[8];
        var count = FreeIntervalsAt(theta, floors, roofs, trackIds);

        // Intervals are ascending and disjoint. A reference inside one is
        // supported by its floor; otherwise the next floor above it is used.
        for (var i = count - 1; i >= 0; i--)
        {
            // Clipping to the envelope collapses intervals lying wholly above it, so they are
            // skipped. Example: intervals [100,200] and [300,400] with envelope 350 give 300 for
            // reference 320, and 300 for reference 250 via the next loop.
            var floor = Math.Min(floors[i], envelopeRadius);
            var roof = Math.Min(roofs[i], envelopeRadius);
            // Floors are exclusive and roofs inclusive. A reference exactly on a floor fails here,
            // but the next loop still returns that same floor.
            if (roof > floor && referenceRadius > floor && referenceRadius <= roof)
                return floor;
        }

        var nextFloor = envelopeRadius;
        for (var i = 0; i < count; i++)
        {
            var floor = Math.Min(floors[i], envelopeRadius);
            var roof = Math.Min(roofs[i], envelopeRadius);
            if (roof > floor && floor >= referenceRadius && floor < nextFloor)
                nextFloor = floor;
        }
        return nextFloor;
    }

    /// <summary>
    /// Returns the free interval containing <paramref name="referenceRadius"/>,
    /// clipped to the envelope.
    /// </summary>
    public bool TryFreeRegionAt(double theta, double referenceRadius, double envelopeRadius,
        out double floorRadius, out double roofRadius, out int trackId)
    {
        // Outputs are set before any early return. A trackId of -1 means nothing was found.
        floorRadius = 0d;
        roofRadius = 0d;
        trackId = -1;
        if (_tracks.Length == 0)
            return false;

        Span<double> floors = stackalloc double[8];
        Span<double> roofs = stackalloc double[8];
        Span<int> trackIds = stackalloc int[8];
        var count = FreeIntervalsAt(theta, floors, roofs, trackIds);
        for (var i = 0; i < count; i++)
        {
            var floor = Math.Min(floors[i], envelopeRadius);
            var roof = Math.Min(roofs[i], envelopeRadius);
            if (roof <= floor || referenceRadius <= floor || referenceRadius > roof)
                continue;

            floorRadius = floor;
            roofRadius = roof;
            trackId = trackIds[i];
            return true;
        }
        return false;
    }

    public bool TryNearestBoundary(double px, double py, double maxDistance, out TerrainContact hit)
    {
        hit = default;
        if (_tracks.Length == 0)
            return false;

        // The squared bound shrinks to each new best distance, so later segments must be strictly
        // closer. A segment at exactly maxDistance is never reported.
        var maxSquared = maxDistance * maxDistance;
        var found = false;
        var hitX = 0d;
        var hitY = 0d;
        var normalX = 0d;
        var normalY = 0d;
        var boundary = RadialFreeTrack.BoundaryKind.Floor;
        var trackId = -1;

        // The field never extends past the outermost free roof or the deepest
        // interval floor, so a point clearing either of them by more than the
        // query range needs no per-track walk.
        var pointRadius = Math.Sqrt(px * px + py * py);
        if (pointRadius - _maxRoofRadius > maxDistance)
            return false;
        if (_minFloorRadius - pointRadius > maxDistance)
            return false;

        var normalizedTheta = NormalizeTheta(Math.Atan2(py, px));
        // A point within maxDistance of the origin gets a half-width of π, so every track is
        // walked.
        var angularRadius = CircleAngularRadius(pointRadius, maxDistance);
        for (var trackIndex = 0; trackIndex < _tracks.Length; trackIndex++)
        {
            var track = _tracks[trackIndex];
            if (!IntersectsAngularWindow(track, normalizedTheta, angularRadius))
                continue;

            for (var segment = 0; segment < track.SegmentCount; segment++)
            {
                track.GetSegment(segment,
                    out var ax, out var ay, out var bx, out var by,
                    out var normalXValue, out var normalYValue, out var surface);

                ClosestOnSegment(px, py, ax, ay, bx, by,
                    out var cx, out var cy);
                var dx = px - cx;
                var dy = py - cy;
                var distanceSquared = dx * dx + dy * dy;
                // Ties keep the segment found first.
                if (distanceSquared >= maxSquared)
                    continue;

                maxSquared = distanceSquared;
                hitX = cx;
                hitY = cy;
                normalX = normalXValue;
                normalY = normalYValue;
                boundary = surface;
                trackId = track.Id;
                found = true;
            }
        }

        if (!found)
            return false;

        hit = new TerrainContact(
            new Maths.Vec2D(hitX, hitY),
            new Maths.Vec2D(normalX, normalY),
            boundary,
            trackId);
        return true;
    }

    public bool SweepSegment(double ax, double ay, double bx, double by,
        out double tHit, out TerrainContact hit)
    {
        // Only hits with a parameter below 1 replace tHit. A contact exactly at b is therefore not
        // reported, and on a miss tHit stays 1.
        tHit = 1d;
        hit = default;
        if (_tracks.Length == 0)
            return false;

        var startRadius = Math.Sqrt(ax * ax + ay * ay);
        var endRadius = Math.Sqrt(bx * bx + by * by);
        var minimumRadius = Math.Min(startRadius, endRadius);
        var maximumRadius = Math.Max(startRadius, endRadius);
        // A chord can pass closer to the origin than either endpoint. For example, from (-10,5) to
        // (10,5) the endpoints are about 11.18 from the origin, but the closest point is (0,5), at
        // distance 5.
        ClosestOnSegment(0d, 0d, ax, ay, bx, by, out var originX, out var originY);
        minimumRadius = Math.Min(minimumRadius,
            Math.Sqrt(originX * originX + originY * originY));
        if (minimumRadius > _maxRoofRadius || maximumRadius < _minFloorRadius)
            return false;

        var found = false;
        // Unlike the other queries, this scans every segment of every track with no angular
        // filter, keeping the smallest parameter along a→b.
        for (var trackIndex = 0; trackIndex < _tracks.Length; trackIndex++)
        {
            var track = _tracks[trackIndex];
            for (var segment = 0; segment < track.SegmentCount; segment++)
            {
                track.GetSegment(segment,
                    out var cx0, out var cy0, out var cx1, out var cy1,
                    out var normalXValue, out var normalYValue, out var surface);
                if (!SegmentsIntersect(ax, ay, bx, by, cx0, cy0, cx1, cy1,
                        out var tAB, out var ix, out var iy))
                    continue;

                if (tAB < tHit)
                {
                    tHit = tAB;
                    hit = new TerrainContact(new Maths.Vec2D(ix, iy),
                        new Maths.Vec2D(normalXValue, normalYValue), surface, track.Id);
                    found = true;
                }
            }
        }
        return found;
    }

    private static void ClosestOnSegment(double px, double py, double ax, double ay,
        double bx, double by, out double cx, out double cy)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lengthSquared = dx * dx + dy * dy;
        // A segment of near-zero length is treated as its start point.
        if (lengthSquared < 1e-18)
        {
            cx = ax;
            cy = ay;
            return;
        }

        // Projects the point onto the segment's line and clamps the parameter to [0, 1], so the
        // result is the nearest point on the segment itself.
        var t = ((px - ax) * dx + (py - ay) * dy) / lengthSquared;
        if (t < 0d)
            t = 0d;
        else if (t > 1d)
            t = 1d;
        cx = ax + dx * t;
        cy = ay + dy * t;
    }

    private static bool SegmentsIntersect(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy,
        out double tAB, out double ix, out double iy)
    {
        tAB = ix = iy = 0d;
        var rDx = bx - ax;
        var rDy = by - ay;
        var sEx = dx - cx;
        var sEy = dy - cy;
        // This is the 2D cross product of the two directions. Parallel or collinear segments give
        // about zero and are reported as no hit.
        var denom = rDx * sEy - rDy * sEx;
        if (Math.Abs(denom) < 1e-18)
            return false;

        var cmX = cx - ax;
        var cmY = cy - ay;
        var t = (cmX * sEy - cmY * sEx) / denom;
        var u = (cmX * rDy - cmY * rDx) / denom;
        // Parameters up to 1e-9 beyond the ends still count and are clamped below. Example:
        // (0,0)–(2,0) against (1,-1)–(1,1) gives denom 4, t = 0.5 and u = 0.5, so the hit is at
        // (1,0).
        if (t < -1e-9 || t > 1d + 1e-9 || u < -1e-9 || u > 1d + 1e-9)
            return false;
        if (t < 0d) t = 0d; else if (t > 1d) t = 1d;
        tAB = t;
        ix = ax + rDx * t;
        iy = ay + rDy * t;
        return true;
    }

}
