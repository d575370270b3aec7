/*
 * Caches aerodynamic results per integer bin in a 128-slot direct-mapped array. Prepare must run
 * before TryGet or Store. It compares blueprint and pose by reference, plus the catalog generation
 * and geometry version. If any of these changed, it bumps a stamp so that stale entries stop
 * matching without the array being cleared.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Sim;
/// <summary>
/// Fixed-width store of aerodynamic results by bin, valid while the blueprint, part catalog,
/// pose and geometry version stay the same.
/// </summary>
internal sealed class AeroGeometryHistory
{
    internal const int Capacity = 128;
    private struct Entry { internal int BinPlusOne, Stamp; internal AeroModel.Result Value; }
    private Entry[]? _entries;
    private GridBlueprint? _blueprint;
    private int _generation = -1, _stamp = 1;
    private object? _pose;
    private long _geometryVersion = long.MinValue;
    private bool _enabled;
    internal long Hits { get; private set; }
    internal long Misses { get; private set; }
    public AeroGeometryHistory(bool enabled = true)
    {
        _enabled = enabled;
    }
    internal bool Prepare(GridBlueprint? blueprint, object? pose, long geometryVersion, bool shapeHeld)
    {
        if (!_enabled || !shapeHeld)
            return false;
        if (!ReferenceEquals(_blueprint, blueprint) || _generation != PartCatalog.Generation ||
            !ReferenceEquals(_pose, pose) || _geometryVersion != geometryVersion)
        {
            _blueprint = blueprint;
            _generation = PartCatalog.Generation;
            _pose = pose;
            _geometryVersion = geometryVersion;
            Invalidate();
        }
        // The array is allocated on first use, so this line always yields true.
        return (_entries ??= new Entry[Capacity]) != null;
    }
    internal bool TryGet(int bin, out AeroModel.Result result)
    {
        // Slot is bin & 127, so bins 5 and 133 share slot 5. BinPlusOne tells them apart and keeps
        // a zeroed slot from matching bin 0.
        ref var entry = ref _entries![bin & (Capacity - 1)];
        if (entry.BinPlusOne == bin + 1 && entry.Stamp == _stamp) { result = entry.Value; Hits++; return true; }
        Misses++;
        result = default;
        return false;
    }
    internal void Store(int bin, AeroModel.Result value) =>
        _entries![bin & (Capacity - 1)] = new Entry { BinPlusOne = bin + 1, Stamp = _stamp, Value = value };
    private void Invalidate()
    {
        // At int.MaxValue the array is cleared and the stamp restarts at 1, so old stamps cannot
        // match again.
        if (++_stamp != int.MaxValue) return;
        if (_entries != null) System.Array.Clear(_entries);
        _stamp = 1;
    }
}
