/*
 * Splits a line segment into dash pieces, clipped to a viewport grown by a margin. The dash
 * pattern stays in phase with the unclipped start, and EndPhase gives the phase at the far end, so
 * the next segment can carry on the pattern. After construction, MoveNext is called until it
 * returns false. Any invalid input leaves the clipped length at zero, so no pieces come out.
 */
namespace GarleZa.Core.Maths;

public struct ViewportDashSegment
{
    public const int MaxPieces = 16384;

    private readonly Vec2D _start, _direction;
    private readonly double _length, _prefix, _dash, _gap;
    private double _cursor, _edge;
    private bool _inDash;
    private int _pieces;
    public double EndPhase {
        get;
    }

    public ViewportDashSegment(Vec2D start, Vec2D end, Vec2D viewportSize, double margin, double dash, double gap, double phase) : this()
    {
        // EndPhase is set before the viewport checks, so an off-screen or clipped-away segment
        // still passes its phase along. For example, period 10, phase -3 and length 25 normalize
        // to phase 7 and give EndPhase (7+5)%10 = 2.
        double period = dash + gap;
        double sourceLength = (end - start).Length;
        if (!double.IsFinite(sourceLength) || !double.IsFinite(period) || !double.IsFinite(phase) || dash <= 0 || gap <= 0)
            return;
        phase = (phase % period + period) % period;
        EndPhase = (phase + sourceLength % period) % period;
        if (sourceLength <= 0.0001 || !double.IsFinite(margin) || margin < 0 || !double.IsFinite(viewportSize.X) || !double.IsFinite(viewportSize.Y)
            || viewportSize.X <= 0 || viewportSize.Y <= 0)
            return;

        var a = start;
        var b = end;
        // The clip rectangle runs from -margin to viewportSize + margin.
        if (!Clip(ref a, ref b, new(-margin, -margin), viewportSize + new Vec2D(margin, margin)))
            return;
        _length = (b - a).Length;
        if (_length <= 0.0001)
            return;
        _start = a;
        _direction = (b - a) / _length;
        // _prefix is the distance cut from the front by clipping. Adding it to the phase puts the
        // on-screen dashes where they would fall without clipping.
        _prefix = (a - start).Length;
        _dash = dash;
        _gap = gap;
        phase = (phase + _prefix % period) % period;
        _inDash = phase < dash;
        // _edge is the distance to the next dash or gap boundary. For example, with dash 4 and gap
        // 6, phase 2 starts in a dash with edge 2, and phase 7 starts in a gap with edge 3.
        _edge = (_inDash ? dash : period) - phase;
    }

    public bool MoveNext(out Vec2D start, out Vec2D end, out double midpointDistance)
    {
        end = start = default;
        midpointDistance = 0;
        // Each pass uses up one dash or gap. Gaps are skipped inside the loop, and the last piece
        // is cut at _length. No more than MaxPieces dashes are returned.
        while (_cursor < _length && _pieces < MaxPieces)
        {
            double pieceEnd = Math.Min(_edge, _length);
            // This stops the loop if a boundary fails to move forward, for example when adding a
            // tiny dash to a huge distance.
            if (pieceEnd <= _cursor)
                return false;
            double pieceStart = _cursor;
            bool wasInDash = _inDash;
            _cursor = pieceEnd;
            _inDash = !_inDash;
            _edge = pieceEnd + (_inDash ? _dash : _gap);
            if (wasInDash)
            {
                _pieces++;
                start = _start + _direction * pieceStart;
                end = _start + _direction * pieceEnd;
                // The midpoint distance is measured from the unclipped start.
                midpointDistance = _prefix + (pieceStart + pieceEnd) * 0.5;
                return true;
            }
        }
        return false;
    }

    private static bool Clip(ref Vec2D a, ref Vec2D b, Vec2D min, Vec2D max)
    {
        // Cohen-Sutherland clipping with at most 8 rounds. Each round moves one outside endpoint
        // onto a boundary, trying Y bits (4 or 8) before X bits (1 or 2). Running out of rounds,
        // or getting a non-finite point, rejects the segment.
        for (int i = 0; i < 8; i++)
        {
            int aOutcode = Outcode(a, min, max), bOutcode = Outcode(b, min, max);
            if ((aOutcode | bOutcode) == 0) return true;
            if ((aOutcode & bOutcode) != 0) return false;
            int outcode = aOutcode != 0 ? aOutcode : bOutcode;
            Vec2D clipped;
            if ((outcode & 12) != 0)
            {
                double clippedY = (outcode & 4) != 0 ? min.Y : max.Y;
                clipped = new(Intersect(a.Y, b.Y, a.X, b.X, clippedY), clippedY);
            }
            else
            {
                double clippedX = (outcode & 1) != 0 ? min.X : max.X;
                clipped = new(clippedX, Intersect(a.X, b.X, a.Y, b.Y, clippedX));
            }
            if (!double.IsFinite(clipped.X) || !double.IsFinite(clipped.Y)) return false;
            if (aOutcode != 0) a = clipped;
            else b = clipped;
        }
        return false;
    }

    private static double Intersect(double a, double b, double otherA, double otherB, double edge)
    {
        // Gives the other coordinate where the line crosses edge, as (otherA*b - otherB*a +
        // edge*(otherB-otherA))/(b-a). The fused multiply-add terms add back the rounding error of
        // both products, so the cross difference stays accurate.
        double p = otherA * b, q = otherB * a;
        double error = Math.FusedMultiplyAdd(otherA, b, -p) - Math.FusedMultiplyAdd(otherB, a, -q);
        return (p - q + error) / (b - a) + edge * ((otherB - otherA) / (b - a));
    }

    private static int Outcode(Vec2D p, Vec2D min, Vec2D max)
        => (p.X < min.X ? 1 : p.X > max.X ? 2 : 0) | (p.Y < min.Y ? 4 : p.Y > max.Y ? 8 : 0);
}
