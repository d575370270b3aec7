/*
 * Records which bodies of one solar system have their terrain mutated between Begin and either
 * Capture or Cancel. The constructor subscribes Observe to each body and unsubscribes the bodies
 * already done if one subscription throws; Dispose removes all subscriptions. On a body's first
 * mutation while active, Observe runs the optional callback and starts change tracking on that
 * body. Capture collects non-empty change sets sorted by body id. Capture and Cancel both end the
 * boundary by cancelling tracking on touched bodies and clearing the lists. A failure inside
 * Capture marks the recorder faulted, and Begin then refuses to start again.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

internal sealed class TerrainMutationRecorder : IDisposable {
    private SolarSystem? _system;
    private readonly Action<CelestialBody> _observe;
    private readonly List<CelestialBody> _touched;
    private readonly HashSet<CelestialBody> _seen;
    private readonly List<TerrainBodyChange> _changes;
    private bool _active;
    private bool _reversible;
    private bool _faulted;
    private Action<CelestialBody>? _beforeMutation;

    /// <summary>Whether a recording boundary is currently active.</summary>
    internal bool IsActive => _active;

    internal TerrainMutationRecorder(SolarSystem system) {
        ArgumentNullException.ThrowIfNull(system);
        // A single delegate instance is kept so the Stop calls remove the same delegate that was
        // added.
        _observe = Observe;
        _touched = new List<CelestialBody>(system.Bodies.Count);
        _seen = new HashSet<CelestialBody>(system.Bodies.Count);
        _changes = new List<TerrainBodyChange>(system.Bodies.Count);
        int subscribed = 0;
        try {
            foreach (var body in system.Bodies) {
                body.ObserveTerrainMutations(_observe);
                subscribed++;
            }
            _system = system;
        } catch {
            for (var index = 0; index < subscribed; index++) {
                system.Bodies[index].StopObservingTerrainMutations(_observe);
            }
            throw;
        }
    }

    internal void Begin(bool reversible = false, Action<CelestialBody>? beforeMutation = null) {
        ObjectDisposedException.ThrowIf(_system is null, this);
        if (_active || _faulted) {
            throw new InvalidOperationException("Terrain recording requires an idle, healthy boundary.");
        }
        _active = true;
        _reversible = reversible;
        _beforeMutation = beforeMutation;
    }

    internal TerrainBodyChange[] Capture() {
        RequireActive();
        try {
            foreach (var body in _touched) {
                var changes = body.CaptureTerrainChanges();
                if (!changes.IsEmpty) {
                    _changes.Add(new TerrainBodyChange(body.Id, changes));
                }
            }
            // Ordinal sorting gives an order independent of culture and of the order in which
            // bodies were mutated.
            _changes.Sort(static (a, b) => string.CompareOrdinal(a.BodyId, b.BodyId));
            // The array is copied out before End clears _changes in the finally block.
            return _changes.ToArray();
        } catch {
            _faulted = true;
            throw;
        } finally {
            // End runs on success and on failure, so touched bodies leave tracking on both paths.
            End();
        }
    }

    internal void Cancel() {
        RequireActive();
        End();
    }

    public void Dispose() {
        // Disposing while active throws rather than dropping an open boundary.
        if (_active) {
            throw new InvalidOperationException("Complete or cancel terrain recording before disposal.");
        }
        if (_system is null) return;
        foreach (var body in _system.Bodies) {
            body.StopObservingTerrainMutations(_observe);
        }
        _system = null;
    }

    private void Observe(CelestialBody body) {
        // A mutation reported outside an active, healthy boundary throws from inside the body's
        // notification.
        RequireActive();
        if (_seen.Contains(body)) return;
        // The callback and BeginTerrainChanges run before the body is marked seen, so if either
        // throws the body is not recorded.
        _beforeMutation?.Invoke(body);
        body.BeginTerrainChanges(_reversible);
        _seen.Add(body);
        _touched.Add(body);
    }

    private void RequireActive() {
        ObjectDisposedException.ThrowIf(_system is null, this);
        if (!_active || _faulted) {
            throw new InvalidOperationException("Terrain mutation requires an active recording boundary.");
        }
    }

    private void End() {
        foreach (var body in _touched) {
            body.CancelTerrainChanges();
        }
        _touched.Clear();
        _seen.Clear();
        _changes.Clear();
        _active = false;
        _beforeMutation = null;
    }
}
