/*
 * Memoises body orbit states for the current pass so that repeated position and state queries
 * during one evaluation compute each body-time pair only once. Begin must be called before any
 * query: it starts a new pass and records the motion source. It rebuilds the body index only when
 * a different solar system is passed in. Each body has a lazily created open-addressed table keyed
 * by time. A slot counts only when its stored pass matches the current one, so advancing the pass
 * empties every table without clearing it. Small round-robin caches of recent ids and recent
 * bodies sit in front of the tables.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

internal sealed class ThermalBodyMotionCache : IBodyMotionSource
{
    private SolarSystem? _system;
    private IBodyMotionSource? _source;
    /// <summary>
    /// Never zero once Begin has run, so freshly allocated slots, which hold pass 0, always read as
    /// empty.
    /// </summary>
    private int _pass;

    private sealed class TimeTable
    {
        /// <summary>
        /// The three arrays are parallel and their length is always a power of two, so mask =
        /// length − 1 can wrap a slot index.
        /// </summary>
        private long[] _keys = new long[256];
        private int[] _passes = new int[256];
        private OrbitState[] _states = new OrbitState[256];
        private int _count;
        /// <summary>
        /// _count counts only the entries added in _countPass; a new pass restarts it at zero.
        /// </summary>
        private int _countPass;

        private static long KeyOf(double time)
            => time == 0 ? 0 : BitConverter.DoubleToInt64Bits(time);

        private static int SlotOf(long key, int mask)
            => (int)((ulong)(key * unchecked((long)0x9E3779B97F4A7C15)) >> 40) & mask;

        public bool TryGet(double time, int pass, out OrbitState state)
        {
            long key = KeyOf(time);
            int mask = _keys.Length - 1, slot = SlotOf(key, mask);
            // Linear probing stops at the first slot left over from another pass, which counts as
            // empty.
            while (_passes[slot] == pass)
            {
                if (_keys[slot] == key)
                {
                    state = _states[slot];
                    return true;
                }
                slot = (slot + 1) & mask;
            }
            state = default;
            return false;
        }

        public void Add(double time, int pass, in OrbitState state)
        {
            if (_countPass != pass)
            {
                _countPass = pass;
                _count = 0;
            }
            // Doubles the table before it becomes more than half full, so probe runs stay short
            // and an empty slot always exists. For example, with 256 slots the 129th entry of a
            // pass triggers growth to 512.
            if (2 * (_count + 1) > _keys.Length)
                Grow(pass);
            Insert(KeyOf(time), pass, in state);
            _count++;
        }

        private void Insert(long key, int pass, in OrbitState state)
        {
            int mask = _keys.Length - 1, slot = SlotOf(key, mask);
            while (_passes[slot] == pass)
                slot = (slot + 1) & mask;
            _keys[slot] = key;
            _passes[slot] = pass;
            _states[slot] = state;
        }

        private void Grow(int pass)
        {
            long[] oldKeys = _keys;
            int[] oldPasses = _passes;
            OrbitState[] oldStates = _states;
            _keys = new long[2 * oldKeys.Length];
            _passes = new int[2 * oldKeys.Length];
            _states = new OrbitState[2 * oldKeys.Length];
            // Only entries from the current pass are rehashed; stale ones are dropped.
            for (int i = 0; i < oldKeys.Length; i++)
                if (oldPasses[i] == pass)
                    Insert(oldKeys[i], pass, in oldStates[i]);
        }
    }

    private readonly Dictionary<string, int> _indexById =
        new(StringComparer.Ordinal);
    private readonly Dictionary<CelestialBody, int> _indexByBody =
        new(ReferenceEqualityComparer.Instance);
    private CelestialBody[] _bodies = [];
    private TimeTable[] _tables = [];

    private const int RecentSlots = 8;
    private readonly string[] _recentIds = new string[RecentSlots];
    private readonly double[] _recentTimes = new double[RecentSlots];
    private readonly OrbitState[] _recentStates = new OrbitState[RecentSlots];
    private int _recentNext;

    // Force callers commonly ask for the same body position/state pair at one
    // instant; keep that reference lookup bounded so random bodies do not sweep.
    private const int RecentBodySlots = 4;
    private readonly CelestialBody[] _recentBodies = new CelestialBody[RecentBodySlots];
    private readonly int[] _recentBodyIndex = new int[RecentBodySlots];
    private int _recentBodyNext;

    public bool AllowsAnalyticFallback => _source?.AllowsAnalyticFallback ?? true;

    public void Begin(SolarSystem system, IBodyMotionSource source)
    {
        // Skipping zero keeps the pass from ever matching the zeroed pass values in new tables,
        // even after the counter wraps around.
        if (++_pass == 0) _pass = 1;
        // Recent id entries belong to the previous pass and are cleared. The recent-body entries
        // map bodies to indices, which stay valid until the system changes.
        Array.Clear(_recentIds);
        _source = source;
        if (ReferenceEquals(system, _system)) return;
        _system = system;
        Array.Clear(_recentBodies);
        _indexById.Clear();
        _indexByBody.Clear();
        var bodies = system.Bodies;
        _bodies = new CelestialBody[bodies.Count];
        _tables = new TimeTable[bodies.Count];
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            _indexById.Add(body.Id, i);
            _indexByBody.Add(body, i);
            _bodies[i] = body;
        }
    }

    public bool TryStateAtTime(string bodyId, double evalTime, out OrbitState state)
    {
        for (int i = 0; !SimFastPaths.Disabled && i < RecentSlots; i++)
        {
            // Ids are matched by reference, so only the same string instance hits this cache;
            // other ids fall through to the dictionary.
            if (ReferenceEquals(_recentIds[i], bodyId) && _recentTimes[i].Equals(evalTime))
            { state = _recentStates[i]; return true; }
        }
        if (_indexById.TryGetValue(bodyId, out int index))
        {
            state = StateOf(index, evalTime);
            _recentIds[_recentNext] = bodyId;
            _recentTimes[_recentNext] = evalTime;
            _recentStates[_recentNext] = state;
            _recentNext = (_recentNext + 1) % RecentSlots;
            return true;
        }
        state = default;
        return false;
    }

    /// <summary>
    /// A body not in the current system gets index −1 and is computed directly, without caching.
    /// </summary>
    public Vec2D PositionOf(CelestialBody body, double evalTime)
        => SimFastPaths.Disabled
            ? body.PositionAtTime(evalTime, this)
            : IndexOf(body) is >= 0 and int index
                ? StateOf(index, evalTime).Position
                : body.PositionAtTime(evalTime, this);

    private int IndexOf(CelestialBody body)
    {
        for (int i = 0; i < RecentBodySlots; i++)
            if (ReferenceEquals(_recentBodies[i], body))
                return _recentBodyIndex[i];
        if (!_indexByBody.TryGetValue(body, out int index))
            index = -1;
        // Misses are remembered too, including the −1 for unknown bodies, overwriting the oldest
        // of the four slots.
        _recentBodies[_recentBodyNext] = body;
        _recentBodyIndex[_recentBodyNext] = index;
        _recentBodyNext = (_recentBodyNext + 1) % RecentBodySlots;
        return index;
    }

    private OrbitState StateOf(int index, double evalTime)
    {
        ref var table = ref _tables[index];
        // Tables are created on first use and stored back into the array through the ref.
        var slot = table ?? (table = new TimeTable());
        if (slot.TryGet(evalTime, _pass, out var state))
            return state;
        // Computed with the source given to Begin, then stored under the current pass.
        state = _bodies[index].StateAtTime(evalTime, _source!);
        slot.Add(evalTime, _pass, in state);
        return state;
    }
}
