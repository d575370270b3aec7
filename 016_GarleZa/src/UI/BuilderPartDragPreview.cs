using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

/// <summary>
/// Mutable canvas feedback for an in-progress grid part drag. It intentionally never
/// writes through <see cref="BuilderModel"/>: a half-dragged visual translation must
/// not become a save/revision candidate. The renderer can observe it by reference,
/// so cursor motion remains local component state instead of a root redraw per pixel.
/// </summary>
internal sealed class BuilderPartDragPreview
{
    /// <summary>
    /// This holds every dragged id, including mirrors. The mirror set is always a subset of this
    /// one, because Begin adds to both and Clear empties both.
    /// </summary>
    private readonly HashSet<string> _instanceIds = new();

    public int Count => _instanceIds.Count;
    /// <summary>
    /// These expose the live sets rather than copies, so a held reference sees later Begin and
    /// Clear calls.
    /// </summary>
    public HashSet<string> InstanceIds => _instanceIds;
    public HashSet<string> MirrorInstanceIds => _mirrorInstanceIds;
    public long DeltaX { get; private set; }
    public long DeltaY { get; private set; }

    /// <summary>Monotonic coherent-drag identity. It advances on every clear, so
    /// gesture-local renderer caches can distinguish a late callback from the previous
    /// gesture even when a converging drag returns to delta zero.</summary>
    public int Generation { get; private set; }

    /// <summary>
    /// A null mirror id means the drag has no mirrored part.
    /// </summary>
    public void Begin(IEnumerable<string> instanceIds, string? mirrorInstanceId)
        => Begin(instanceIds, mirrorInstanceId is null
            ? Array.Empty<string>() : new[] { mirrorInstanceId });

    public void Begin(IEnumerable<string> instanceIds, IEnumerable<string> mirrorInstanceIds)
    {
        // Clearing first means each Begin starts a new generation with zero deltas and no fine
        // state.
        Clear();
        foreach (string instanceId in instanceIds) _instanceIds.Add(instanceId);
        // Mirror ids also go into the main set, because the offset lookups first test the main set
        // and only then check for mirroring.
        foreach (string instanceId in mirrorInstanceIds)
        {
            _instanceIds.Add(instanceId);
            _mirrorInstanceIds.Add(instanceId);
        }
    }

    private readonly HashSet<string> _mirrorInstanceIds = new();

    /// <summary>Whether a metre-based preview is active in place of the whole-cell
    /// <see cref="DeltaX"/>/<see cref="DeltaY"/> delta.</summary>
    public bool FineActive { get; private set; }
    public double FineDeltaXMetres { get; private set; }
    public double FineDeltaYMetres { get; private set; }

    /// <summary>Sets the metric preview. Returns false, changing nothing, when the same
    /// metric preview is already active.</summary>
    public bool SetFineDelta(double xMetres, double yMetres)
    {
        // The comparison is exact equality on doubles. The same values still count as a change
        // when fine mode was off, because this call turns it on.
        if (FineActive && FineDeltaXMetres == xMetres && FineDeltaYMetres == yMetres)
            return false;
        FineActive = true;
        FineDeltaXMetres = xMetres;
        FineDeltaYMetres = yMetres;
        return true;
    }

    /// <summary>
    /// While fine mode is active, any whole-cell delta is ignored here even if it is non-zero.
    /// </summary>
    public bool HasDelta => FineActive ? FineDeltaXMetres != 0 || FineDeltaYMetres != 0
        : DeltaX != 0 || DeltaY != 0;

    /// <summary>This part's own metre preview when a fine delta is active; zero
    /// otherwise — callers that need the whole-cell preview reach for
    /// <see cref="OffsetFor"/>.</summary>
    public (double X, double Y) FineOffsetFor(string instanceId)
        => !FineActive || !_instanceIds.Contains(instanceId) ? (0, 0)
            : !_mirrorInstanceIds.Contains(instanceId) ? (FineDeltaXMetres, FineDeltaYMetres)
            : (-FineDeltaXMetres, FineDeltaYMetres);

    /// <summary>
    /// This leaves the fine state as it is, so an active fine preview still wins in HasDelta.
    /// SetGridDelta is the call that leaves fine mode.
    /// </summary>
    public bool SetDelta(long x, long y)
    {
        if (DeltaX == x && DeltaY == y) return false;
        DeltaX = x;
        DeltaY = y;
        return true;
    }

    /// <summary>Sets a pure whole-cell preview and clears any metre state. Returns whether
    /// a cell preview or fine state changed; leaving a fine drag counts as a change even
    /// when both target cells are zero.</summary>
    public bool SetGridDelta(long x, long y)
    {
        bool changed = FineActive || DeltaX != x || DeltaY != y;
        FineActive = false;
        FineDeltaXMetres = 0d;
        FineDeltaYMetres = 0d;
        DeltaX = x;
        DeltaY = y;
        return changed;
    }

    public (long X, long Y) OffsetFor(string instanceId)
        => !_instanceIds.Contains(instanceId) ? (0, 0)
            : !_mirrorInstanceIds.Contains(instanceId) ? (DeltaX, DeltaY)
            : (-DeltaX, DeltaY); // Mirror transform has already flipped the local X axis.

    public void Clear()
    {
        // The generation advances even when the preview is already empty. It wraps on overflow in
        // the default unchecked context.
        Generation++;
        _instanceIds.Clear();
        _mirrorInstanceIds.Clear();
        DeltaX = 0;
        DeltaY = 0;
        FineActive = false;
        FineDeltaXMetres = 0d;
        FineDeltaYMetres = 0d;
    }
}
