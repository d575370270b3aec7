namespace GarleZa.Core.Hud;

/// <summary>One retained event. Plain data and deliberately free of UI types: identical
/// inputs give an identical log regardless of rendering or time warp (§11).</summary>
public readonly record struct HudLogEntry(double SimTime, double MissionSeconds, string Text, HudEventTone Tone);

/// <summary>
/// Bounded, deterministic record of the mission's events. A new event appends and, once the
/// log is full, the oldest leaves.
/// </summary>
public sealed class HudEventLog
{
    public const int Capacity = 50;

    private readonly HudLogEntry[] _entries = new HudLogEntry[Capacity];
    private int _start;

    public int Count { get; private set; }

    /// <summary>Increases with each appended event and with each clear of a non-empty log.
    /// A surface comparing a stored value against this asks a question it can answer in
    /// O(1).</summary>
    public long Revision { get; private set; }

    /// <summary>Total events that have left the front of the retained window because it was
    /// full.</summary>
    public long Dropped { get; private set; }

    /// <summary>The entry at <paramref name="index"/>, oldest first; only the first <see cref="Count"/> are set.</summary>
    public HudLogEntry this[int index] => _entries[(_start + index) % Capacity];

    public void Add(double simTime, double missionSeconds, string text, HudEventTone tone)
    {
        // A blank event is ignored and does not bump Revision.
        if (string.IsNullOrWhiteSpace(text))
            return;
        var entry = new HudLogEntry(simTime, missionSeconds, text.Trim(), tone);
        if (Count < Capacity)
        {
            // The next free slot wraps past the array's end.
            _entries[(_start + Count) % Capacity] = entry;
            Count++;
        }
        else
        {
            // When full, the oldest slot is overwritten and the start advances. Example: with
            // start 0 the entry lands in slot 0, and slot 1 becomes the oldest.
            _entries[_start] = entry;
            _start = (_start + 1) % Capacity;
            Dropped++;
        }

        Revision++;
    }

    public void Clear()
    {
        // Clearing an empty log leaves Revision unchanged. Dropped is never reset by a clear.
        if (Count == 0)
            return;
        Array.Clear(_entries);
        _start = 0;
        Count = 0;
        Revision++;
    }
}
