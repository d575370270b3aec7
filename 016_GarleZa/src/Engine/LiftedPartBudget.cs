namespace GarleZa.Engine;

/// <summary>At most <see cref="Capacity"/> parts are lifted at once. When there are more candidates,
/// the most recently moved ones are lifted, ties broken by candidate order.</summary>
internal sealed class LiftedPartBudget
{
    /// <summary>A part that moved within this long keeps its place.</summary>
    internal const double IdleSeconds = 0.5;
    /// <summary>
    /// Move times in the caller's seconds, keyed by part id.
    /// </summary>
    private readonly Dictionary<string, double> _lastMoved = new(StringComparer.Ordinal);
    private readonly HashSet<string> _lifted = new(StringComparer.Ordinal);
    private readonly List<string> _waiting = [];
    private readonly List<int> _order = [];
    private readonly RecencyOrder _byRecency = new();
    /// <summary>Cached so sorting allocates no delegate.</summary>
    private readonly Comparison<int> _compareRecency;
    private readonly HashSet<string> _keep = new(StringComparer.Ordinal);
    private readonly List<string> _stale = [];
    private bool _waitingMoved;
    /// <param name="capacity">How many may be lifted at once.</param>
    internal LiftedPartBudget(int capacity)
    {
        Capacity = capacity;
        _compareRecency = _byRecency.Compare;
    }
    internal int Capacity { get; }
    /// <summary>The candidates the last choice left waiting, in the order the callers passed them.</summary>
    internal IReadOnlyList<string> Waiting => _waiting;
    internal bool IsLifted(string partId) => _lifted.Contains(partId);
    /// <summary>Picks who is lifted: everyone if they fit, otherwise the most recently moved.</summary>
    internal void Choose(IReadOnlyList<string> candidates)
    {
        _lifted.Clear();
        _waiting.Clear();
        _waitingMoved = false;
        // Forgetting happens first, so a part that leaves and later returns counts as never moved.
        ForgetAllBut(candidates);
        // Everyone fits, so no sort is needed and Waiting stays empty.
        if (candidates.Count <= Capacity)
        {
            for (int i = 0; i < candidates.Count; i++)
                _lifted.Add(candidates[i]);
            return;
        }
        _order.Clear();
        // Compare reads this shared buffer, so it has to be filled before the sort.
        double[] moved = _byRecency.Prepare(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            _order.Add(i);
            // A part that never moved sorts after every part that has.
            moved[i] = _lastMoved.TryGetValue(candidates[i], out double at) ? at : double.NegativeInfinity;
        }
        _order.Sort(_compareRecency);
        // Capacity is below the candidate count here, so _order has enough entries.
        for (int i = 0; i < Capacity; i++)
            _lifted.Add(candidates[_order[i]]);
        for (int i = 0; i < candidates.Count; i++)
            if (!_lifted.Contains(candidates[i])) _waiting.Add(candidates[i]);
    }
    /// <summary>Records a move, and notes whether a part that is not lifted moved.</summary>
    internal void NoteMoved(string partId, double now)
    {
        _lastMoved[partId] = now;
        // This is judged against the last choice.
        if (!_lifted.Contains(partId)) _waitingMoved = true;
    }
    /// <summary>True once a part that is not lifted has moved and a lifted one has been idle for
    /// <see cref="IdleSeconds"/> or never moved.</summary>
    internal bool ShouldChooseAgain(double now)
    {
        if (!_waitingMoved) return false;
        // A lifted part with no recorded move counts as idle.
        foreach (string partId in _lifted)
            if (!_lastMoved.TryGetValue(partId, out double at) || now - at >= IdleSeconds)
                return true;
        return false;
    }
    /// <summary>Drops clocks for parts offered no longer, so the map is bounded by what is offered.</summary>
    private void ForgetAllBut(IReadOnlyList<string> candidates)
    {
        if (_lastMoved.Count == 0) return;
        _keep.Clear();
        for (int i = 0; i < candidates.Count; i++)
            _keep.Add(candidates[i]);
        _stale.Clear();
        // Stale ids are collected first because removing keys while enumerating them throws.
        foreach (string partId in _lastMoved.Keys)
            if (!_keep.Contains(partId)) _stale.Add(partId);
        for (int i = 0; i < _stale.Count; i++)
            _lastMoved.Remove(_stale[i]);
    }
    private sealed class RecencyOrder
    {
        private double[] _moved = Array.Empty<double>();
        /// <summary>Grows the buffer when needed and returns it.</summary>
        public double[] Prepare(int count)
        {
            if (_moved.Length < count) _moved = new double[Math.Max(count, _moved.Length * 2)];
            return _moved;
        }
        /// <param name="a">Index into the candidates.</param>
        /// <param name="b">Another index.</param>
        /// <returns>Most recently moved first, then candidate order, which is what keeps the choice stable.</returns>
        public int Compare(int a, int b)
        {
            // b is compared against a so the order is descending, e.g. moved[a] = 3 and moved[b] =
            // 5 puts b first. The index tie-break keeps the order deterministic, since List.Sort
            // is not stable.
            int byMoved = _moved[b].CompareTo(_moved[a]);
            return byMoved != 0 ? byMoved : a.CompareTo(b);
        }
    }
}
