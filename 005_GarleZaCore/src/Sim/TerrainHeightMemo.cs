/*
 * Caches terrain heights sampled across a window of surface angle, so a caller can skip exact
 * height queries that a slope bound already settles. Begin accepts only bodies with no material
 * field or gas, a positive radius and a window inside ±π, and takes the maximum slope for that
 * window. It resets the cache when the body, terrain, terrain version or cell size changed, or
 * when more cells are needed. HeightAt samples the terrain and stores the result in a slot keyed
 * by cell index. Clears then bounds the height at an angle from the stored sample in that cell.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal sealed class TerrainHeightMemo {
    internal const double CellMetres = 0.02;
    private const int MinCells = 64, MaxCells = 16384;
    private long[] _tags = Array.Empty<long>();
    private double[] _angles = Array.Empty<double>(), _heights = Array.Empty<double>();
    private CelestialBody? _body;
    private Terrain? _terrain;
    private int _terrainVersion, _mask;
    private double _cellRad, _slope, _windowLow, _windowHigh;
    public bool Usable { get; private set; }

    public void Begin(CelestialBody body, double centre, double halfSpan) {
        Usable = false;
        if (body.MaterialField is not null || body.Gas is not null || !(body.Radius > 0)) return;
        if (!(halfSpan >= 0) || !(Math.Abs(centre) + halfSpan < Math.PI)) return;
        var terrain = body.Terrain;
        double slope = terrain.MaxSlopePerRadianNear(centre, halfSpan);
        if (!double.IsFinite(slope) || slope < 0) return;
        double cell = CellMetres / body.Radius;
        int cells = MinCells;
        while (cells < MaxCells && cells * cell < 2 * halfSpan) cells *= 2;
        if (!ReferenceEquals(_body, body) || !ReferenceEquals(_terrain, terrain)
            || _terrainVersion != body.TerrainVersion || _cellRad != cell || _tags.Length < cells) {
            _body = body; _terrain = terrain; _terrainVersion = body.TerrainVersion; _cellRad = cell;
            if (_tags.Length < cells) {
                _tags = new long[cells]; _angles = new double[cells]; _heights = new double[cells];
                // cells is always a power of two, so the mask maps any tag to a slot.
                _mask = cells - 1;
            }
            // long.MinValue marks empty slots after a reset.
            Array.Fill(_tags, long.MinValue);
        }
        _slope = slope; _windowLow = centre - halfSpan; _windowHigh = centre + halfSpan;
        Usable = true;
    }

    public bool Clears(double angle, double height) {
        // HeightAt requires Begin to have left Usable true, since it dereferences _terrain.
        if (!(angle >= _windowLow) || !(angle <= _windowHigh)) return false;
        long tag = (long)Math.Floor(angle / _cellRad);
        int slot = (int)(tag & _mask);
        // Each slot holds one cell, so another cell mapped to the same slot counts as a miss.
        if (_tags[slot] != tag) return false;
        double centre = _angles[slot];
        // A sample stored under an earlier window is rejected if it lies outside the current one.
        if (!(centre >= _windowLow) || !(centre <= _windowHigh)) return false;
        // Terrain at angle cannot rise above the sample plus slope times angular distance, so this
        // sum being at most height proves clearance.
        return _heights[slot] + _slope * Math.Abs(angle - centre) <= height;
    }

    public double HeightAt(double angle) {
        double height = _terrain!.HeightAt(angle, 0);
        long tag = (long)Math.Floor(angle / _cellRad);
        int slot = (int)(tag & _mask);
        _tags[slot] = tag; _angles[slot] = angle; _heights[slot] = height;
        return height;
    }
}
