/*
 * Builds a forecast of every body's state by integrating a private copy of the ephemeris forward
 * on demand, caching one row of states per time node. Each query takes a lock, adds nodes until
 * the requested time is covered, finds the bracketing pair of nodes by binary search and
 * interpolates between them. The node lists, the step counter and the exhausted flag are shared
 * state guarded by that lock.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Lazily integrates all bodies from a copy of the live ephemeris and stores their
/// states at shared time nodes. States between nodes are Hermite-interpolated.
/// </summary>
internal sealed class NumericalBodyForecast
{
    private readonly int _stepsPerNode;
    private readonly string[] _ids;
    private readonly int _maxSteps;
    private int _steps;
    private bool _exhausted;

    internal double Horizon { get; }

    private readonly object _gate = new();
    private readonly BodyEphemeris _bodies = new();
    private readonly Dictionary<string, int> _indices = new(StringComparer.Ordinal);
    private readonly List<double> _times = new();
    private readonly List<OrbitState[]> _states = new();

    internal NumericalBodyForecast(SolarSystem system, BodyEphemeris live,
        Func<CelestialBody, double> mu, int stepsPerNode = 8)
    {
        // Each node spans at most this many maximum-length integrator steps.
        _stepsPerNode = Math.Clamp(stepsPerNode, 1, 8);
        _bodies.CopyStateFrom(live);
        _ids = new string[system.Bodies.Count];
        for (int i = 0; i < _ids.Length; i++)
        {
            var body = system.Bodies[i];
            _ids[i] = body.Id;
            _indices.Add(body.Id, i);
            // The copy's gravity is rescaled by the ratio of the supplied mu to the body's own,
            // while barycenters and massless bodies keep their scale.
            if (!body.IsBarycenter && body.Mu > 0) _bodies.SetMuScale(body.Id, mu(body) / body.Mu);
        }
        // Keep the stored steps bounded as the number of bodies grows.
        int pairs = Math.Max(1, _ids.Length * (_ids.Length - 1) / 2);
        // For example, 10 bodies give 45 pairs, and 4,000,000 / 45 = 88,888 is capped at 32,768,
        // while 100 bodies give 4,950 pairs and 808 steps.
        _maxSteps = Math.Min(32768, 4_000_000 / pairs);
        Horizon = live.CurrentTime + _bodies.MaxStepSeconds * _maxSteps;
        Record();
    }

    private void Record()
    {
        var row = new OrbitState[_ids.Length];
        for (int i = 0; i < _ids.Length; i++)
            if (!_bodies.TryStateNow(_ids[i], out row[i])) throw new InvalidOperationException("Incomplete forecast seed.");
        _times.Add(_bodies.CurrentTime);
        _states.Add(row);
    }

    internal bool TryStateAtTime(string bodyId, double time, out OrbitState state,
        bool extend = true)
    {
        state = default;
        bool got = false;
        try
        {
            // Callers that don't extend never block, and they get false while another thread holds
            // the lock.
            if (extend) System.Threading.Monitor.Enter(_gate, ref got);
            else System.Threading.Monitor.TryEnter(_gate, ref got);
            if (!got || time < _times[0] || time > Horizon || !_indices.TryGetValue(bodyId, out int body))
                return false;
            while (_times[^1] < time)
            {
                if (!extend || _exhausted || _steps + _stepsPerNode + 1 > _maxSteps ||
                    _states.Count >= _maxSteps / _stepsPerNode + 1)
                    return false;
                double h = Math.Min(_bodies.MaxAdvanceSeconds, _bodies.MaxStepSeconds * _stepsPerNode);
                double node = _bodies.CurrentTime + h;
                // A step that is not positive, is not finite, or does not move the time marks the
                // forecast exhausted, so later calls fail at once.
                if (!(h > 0) || !double.IsFinite(node) || node <= _bodies.CurrentTime)
                {
                    _exhausted = true;
                    return false;
                }
                try { _steps += _bodies.StepTo(node); }
                catch (InvalidOperationException) { _exhausted = true; return false; }
                Record();
            }
            int lo = 0, hi = _times.Count - 1;
            // This keeps _times[lo] <= time <= _times[hi], which holds because the loop above
            // extended the last node up to time.
            while (hi - lo > 1)
            {
                int mid = (hi + lo) >> 1;
                if (_times[mid] <= time) lo = mid;
                else hi = mid;
            }
            var a = _states[lo][body];
            var b = _states[hi][body];
            state = time == _times[lo] ? a
                : time == _times[hi] ? b
                : OrbitState.Hermite(ref a, ref b, _times[hi] - _times[lo], time - _times[lo]);
            // The state is still assigned when false is returned for a non-finite result.
            return double.IsFinite(state.Position.LengthSquared) && double.IsFinite(state.Velocity.LengthSquared);
        }
        finally { if (got) System.Threading.Monitor.Exit(_gate); }
    }
}
