namespace GarleZa.Core.Bodies;

public sealed partial class SurfaceChain
{
    /// <summary>
    /// Samples the first <paramref name="count"/> angles: each column's envelope (terrain at the
    /// <paramref name="minPeriodRad"/> detail), water distance and the solid field's void bands
    /// below the envelope, innermost first. Cave tracks too small to see at that detail are
    /// left out. Envelope and water distance are reused while the body, its terrain version, the
    /// detail and the angles are unchanged.
    /// </summary>
    public void Build(CelestialBody body, double[] angles, int count, double minPeriodRad)
    {
        bool sorted = true;
        for (int i = 1; i < count && sorted; i++) sorted = angles[i] >= angles[i - 1];
        bool cached = ReferenceEquals(_cachedBody, body) && _cachedTerrainVersion == body.TerrainVersion
            && _cachedMinPeriod == minPeriodRad && _cachedCount == count && _cachedSorted == sorted
            && System.MemoryExtensions.SequenceEqual<double>(_cachedAngles.AsSpan(0, count), angles.AsSpan(0, count));
        if (_envelope.Length < count)
        {
            _envelope = new double[count];
            _waterDistance = new double[count];
            _firstVoid = new int[count];
            _voidCount = new int[count];
        }
        Count = count;
        if (cached)
        {
            System.Array.Copy(_cachedEnvelope, _envelope, count);
            System.Array.Copy(_cachedWaterDistance, _waterDistance, count);
        }
        else
        {
            var map = body.Water?.Map;
            for (int i = 0; i < count; i++)
            {
                _envelope[i] = body.Radius + body.Terrain.HeightAt(angles[i], minPeriodRad);
                // Land reads positive, open water negative; no sea at all is land everywhere.
                _waterDistance[i] = map?.DistanceAtAngle(angles[i]) ?? double.PositiveInfinity;
            }
            if (_cachedEnvelope.Length < count)
            {
                _cachedEnvelope = new double[count];
                _cachedWaterDistance = new double[count];
                _cachedAngles = new double[count];
            }
            System.Array.Copy(_envelope, _cachedEnvelope, count);
            System.Array.Copy(_waterDistance, _cachedWaterDistance, count);
            System.Array.Copy(angles, _cachedAngles, count);
            _cachedBody = body;
            _cachedTerrainVersion = body.TerrainVersion;
            _cachedMinPeriod = minPeriodRad;
            _cachedCount = count;
            _cachedSorted = sorted;
        }

        var field = body.SolidField;
        double lodMetres = minPeriodRad * body.Radius;
        System.Span<double> floors = stackalloc double[RadialFreeTrack.MaxFreeIntervalsPerColumn];
        System.Span<double> roofs = stackalloc double[RadialFreeTrack.MaxFreeIntervalsPerColumn];
        System.Span<int> trackIds = stackalloc int[RadialFreeTrack.MaxFreeIntervalsPerColumn];
        _voidTotal = 0;
        for (int i = 0; i < count; i++)
        {
            _firstVoid[i] = _voidTotal;
            _voidCount[i] = 0;
            int intervals = field.FreeIntervalsAt(angles[i], floors, roofs, trackIds);
            for (int k = 0; k < intervals; k++)
            {
                // Intervals come ascending; each is clipped to the envelope, and one that clips to
                // nothing or hides at this detail is skipped.
                double floor = System.Math.Min(floors[k], _envelope[i]);
                double roof = System.Math.Min(roofs[k], _envelope[i]);
                if (roof <= floor || HiddenAtLod(field, trackIds[k], lodMetres, body.Radius)) continue;
                if (_voidTotal == _voidFloor.Length) GrowVoids();
                _voidFloor[_voidTotal] = floor;
                _voidRoof[_voidTotal] = roof;
                // Digs (negative ids) and cave tracks hold air; other tracks are open gaps.
                _voidCarved[_voidTotal] = trackIds[k] < 0 || field.IsCaveTrack(trackIds[k]);
                _voidTotal++;
                _voidCount[i]++;
            }
        }
    }
}
