namespace GarleZa.Core.Galaxy;

/// <summary>
/// When a map preview may bake again: a short wait after the last edit,
/// no second bake while one is running, and a finished bake that had by
/// then been overtaken is not used.
/// </summary>
public sealed class DeepSkyPreviewBakeState
{
    /// <summary>
    /// How long the colour editors must be quiet before baking, so a
    /// drag's burst of changes costs one bake, not one per step.
    /// </summary>
    public const double DebounceSeconds = 0.3;

    /// <summary>
    /// -1 means nothing scheduled. 0 means due on the next TryStart.
    /// </summary>
    private double _dueIn = -1;
    private int _generation;
    private int _bakingGeneration;

    /// <summary>True while a bake is running.</summary>
    public bool InFlight { get; private set; }

    /// <summary>True while there is any bake work at all.</summary>
    public bool NeedsProcess => InFlight || _dueIn >= 0;

    /// <summary>
    /// Schedules a re-bake. <paramref name="immediately"/> (a structural
    /// change such as switching documents) skips the wait; a bake that is
    /// already running is superseded when it finishes.
    /// </summary>
    public void MarkDirty(bool immediately = false)
    {
        _generation++;
        // Each edit restarts the 0.3 s wait, so edits arriving every 0.1 s keep pushing the bake
        // back.
        _dueIn = immediately ? 0 : DebounceSeconds;
    }

    /// <summary>
    /// Counts the delay down by <paramref name="delta"/>; returns true
    /// exactly once per due bake, when one should start now.
    /// </summary>
    public bool TryStart(double delta)
    {
        if (_dueIn < 0)
        {
            return false;
        }

        // Clamped at 0 because a negative value would read as nothing scheduled and lose the due
        // bake.
        _dueIn = Math.Max(0, _dueIn - delta);
        // While a bake runs, the due one waits at 0 and starts on the first call after Complete.
        if (_dueIn > 0 || InFlight)
        {
            return false;
        }

        _dueIn = -1;
        _bakingGeneration = _generation;
        InFlight = true;
        return true;
    }

    /// <summary>
    /// Called when a bake returns. True when no edit overtook it
    /// meanwhile, so its result is current and may be used.
    /// </summary>
    public bool Complete()
    {
        if (!InFlight)
        {
            return false;
        }

        InFlight = false;
        // Example: a bake starts at generation 3 and an edit makes it 4. This returns false, and
        // the edit has already scheduled the next bake.
        return _bakingGeneration == _generation;
    }

    /// <summary>Drops any scheduled bake and marks a running one as stale (the map went away).</summary>
    public void CancelPending()
    {
        // A running bake stays InFlight until Complete, which then returns false. No new bake
        // starts before it returns.
        _generation++;
        _dueIn = -1;
    }
}
