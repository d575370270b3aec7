using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Column-aligned ground chain for the static surface paths: per-column
/// envelope radius, water distance and the void bands below the surface.
/// </summary>
public sealed partial class SurfaceChain
{
    // Per-column sampling.
    private double[] _envelope = System.Array.Empty<double>();
    private double[] _waterDistance = System.Array.Empty<double>();

    // Validity keys.
    private CelestialBody? _cachedBody;
    private int _cachedTerrainVersion;
    private double _cachedMinPeriod;
    private int _cachedCount;
    private bool _cachedSorted;

    // Cache mirrors.
    private double[] _cachedEnvelope = System.Array.Empty<double>();
    private double[] _cachedWaterDistance = System.Array.Empty<double>();
    private double[] _cachedAngles = System.Array.Empty<double>();

    // Stratified below-surface structure: per-column packed void bands (CSR).
    private int[] _firstVoid = System.Array.Empty<int>();
    /// <summary>
    /// CSR layout: column i owns band slots _firstVoid[i] to _firstVoid[i] + _voidCount[i] - 1 in
    /// the floor, roof and carved arrays. Bands go outward: TryGetBand takes void j+1 as the next
    /// above void j, and IsOpenAt reads the last band as topmost.
    /// </summary>
    private int[] _voidCount = System.Array.Empty<int>();
    private double[] _voidFloor = System.Array.Empty<double>();
    private double[] _voidRoof = System.Array.Empty<double>();
    private bool[] _voidCarved = System.Array.Empty<bool>();
    private int _voidTotal;

    private const double TrackVisibleClearancePeriods = 8;
    private const double TrackVisibleLengthPeriods = 60;
    /// <summary>
    /// 1 mm, turned into an angle through the body radius in InsertTrackMouthEvents.
    /// </summary>
    private const double TrackEventEpsMetres = 0.001;
    /// <summary>
    /// A sample-to-sample radius change beyond 4 times the arc between samples counts as steep.
    /// </summary>
    private const double SteepJumpRatio = 4;

    /// <summary>Columns in the current chain (0 = not built).</summary>
    public int Count { get; private set; }

    /// <summary>Envelope radius at chain column i.</summary>
    public double EnvelopeAt(int i) => _envelope[i];

    /// <summary>Water distance at chain column i.</summary>
    public double WaterDistanceAt(int i) => _waterDistance[i];

    /// <summary>Void-band count at chain column i.</summary>
    public int VoidCountAt(int i) => _voidCount[i];

    /// <summary>Void band k at chain column i: floor/roof signed radii, and whether
    /// it is a carved void (has air) as opposed to solid rock above liquid.</summary>
    public void GetVoid(int i, int k, out double floor, out double roof, out bool carved)
    {
        int b = _firstVoid[i] + k;
        floor = _voidFloor[b];
        roof = _voidRoof[b];
        carved = _voidCarved[b];
    }

    /// <summary>The floor of the column's first void, else the envelope.</summary>
    public double GroundAt(int i)
    {
        // A column with no voids stands on its envelope.
        return _voidCount[i] > 0 ? _voidFloor[_firstVoid[i]] : _envelope[i];
    }

    /// <summary>True when column i's topmost void opens onto the sky (decorate the ground).</summary>
    public bool IsOpenAt(int i)
    {
        int n = _voidCount[i];
        // Open when the topmost void's roof reaches or passes the envelope.
        return n > 0 && _voidRoof[_firstVoid[i] + n - 1] >= _envelope[i];
    }

    /// <summary>Where decoration stands: on the structure's actual ground if it opens
    /// to the sky (else the envelope, so covered pockets and caves get no props).</summary>
    public double DecorationGroundAt(int i) => IsOpenAt(i) ? _voidFloor[_firstVoid[i] + _voidCount[i] - 1] : _envelope[i];

    /// <summary>The solid band just above void j (inner = its roof, outer = the next
    /// void's floor or the envelope); false when the band is empty.</summary>
    public bool TryGetBand(int i, int j, out double inner, out double outer)
    {
        int first = _firstVoid[i];
        inner = _voidRoof[first + j];
        outer = j + 1 < _voidCount[i] ? _voidFloor[first + j + 1] : _envelope[i];
        // Touching or overlapping radii give an empty band and false.
        return outer > inner;
    }

    /// <summary>
    /// Only cave tracks hide. Each is hidden when its clearance is under 8 LOD periods or its arc
    /// is under 60. At LOD 2 m that means clearance under 16 m or length under 120 m. A zero LOD or
    /// an unknown id hides nothing, and the first track with the id decides.
    /// </summary>
    private static bool HiddenAtLod(RadialSolidField field, int trackId, double lodMetres, double radius)
    {
        if (lodMetres <= 0) return false;
        foreach (var track in field.Tracks)
        {
            if (track.Id == trackId)
                return track.Cave && (track.TypicalClearance < lodMetres * TrackVisibleClearancePeriods
                    || (track.ThetaEnd - track.ThetaStart) * radius < lodMetres * TrackVisibleLengthPeriods);
        }

        return false;
    }

    private void GrowVoids()
    {
        // Capacity doubles from at least 64 slots. The per-column start and count arrays are not
        // resized here.
        int n = System.Math.Max(64, _voidFloor.Length * 2);
        System.Array.Resize(ref _voidFloor, n);
        System.Array.Resize(ref _voidRoof, n);
        System.Array.Resize(ref _voidCarved, n);
    }

    // Adds event angles at each track's ends, and around steep roof or floor jumps,
    // that fall inside the base angle range; the result is merged in order, with
    // angles closer than a quarter of the event epsilon dropped.
    public static double[] InsertTrackMouthEvents(RadialSolidField field, double bodyRadius, double[] baseAngles)
    {
        if (field.IsEmpty || baseAngles.Length < 2) return baseAngles;
        // Radius is floored at 1 m so a tiny or zero radius cannot blow up the angle. A 1,000,000
        // m body gives 1e-9 rad.
        double epsAngle = TrackEventEpsMetres / System.Math.Max(bodyRadius, 1);
        double lo0 = baseAngles[0];
        double hi0 = baseAngles[baseAngles.Length - 1];
        // Each track centre is wrapped to within π of the range midpoint, so a track stored across
        // the ±π seam lands in the same frame as baseAngles.
        double refTheta = (lo0 + hi0) * 0.5;
        System.Collections.Generic.List<double>? events = null;
        foreach (var track in field.Tracks)
        {
            double center = track.ThetaStart + (track.ThetaEnd - track.ThetaStart) * 0.5;
            double c = refTheta + Angles.WrapPi(center - refTheta);
            double half = (track.ThetaEnd - track.ThetaStart) * 0.5;
            double a0 = c - half;
            double a1 = c + half;
            // Each mouth gets a pair of angles, one epsilon outside the track and one exactly at
            // its end, to bracket the edge.
            if (a0 > lo0 && a0 < hi0) { (events ??= new()).Add(a0 - epsAngle); events.Add(a0); }
            if (a1 > lo0 && a1 < hi0) { (events ??= new()).Add(a1); events.Add(a1 + epsAngle); }
            // A steep jump in a track's roof or floor between samples gets an event
            // at both ends of that step.
            double roofStep = track.ThetaStep * bodyRadius;
            var floorR = track.FloorRadii;
            var roofR = track.RoofRadii;
            for (int i = 0; i + 1 < track.SampleCount; i++)
            {
                // The negated comparisons count NaN radii as steep.
                bool steep = !(System.Math.Abs(roofR[i + 1] - roofR[i]) <= roofStep * SteepJumpRatio)
                    || !(System.Math.Abs(floorR[i + 1] - floorR[i]) <= roofStep * SteepJumpRatio);
                if (!steep) continue;
                double s0 = a0 + i * track.ThetaStep;
                // An event pair is added only when the whole step lies inside the base range.
                if (s0 < lo0 || s0 + track.ThetaStep > hi0) continue;
                (events ??= new()).Add(s0);
                events.Add(s0 + track.ThetaStep);
            }
        }
        if (events == null) return baseAngles;
        // The merge below requires baseAngles to be ascending, as the use of its first and last
        // entries as bounds already assumes.
        events.Sort();
        var merged = new double[baseAngles.Length + events.Count];
        int ia = 0, io = 0, n = 0;
        while (ia < baseAngles.Length || io < events.Count)
        {
            double v = io >= events.Count ? baseAngles[ia++]
                : ia >= baseAngles.Length ? events[io++]
                : baseAngles[ia] <= events[io] ? baseAngles[ia++] : events[io++];
            // The first of any run of near-equal angles survives, and on exact ties the base angle
            // comes first.
            if (n == 0 || !(v - merged[n - 1] < epsAngle * 0.25)) merged[n++] = v;
        }
        // When nothing was dropped, the merged array is returned without a copy.
        if (n == merged.Length) return merged;
        var exact = new double[n];
        System.Array.Copy(merged, exact, n);
        return exact;
    }
}
