using System.Collections.Generic;

namespace GarleZa.Net;

/// <summary>One line of chat as it arrived off the wire. Immutable.</summary>
public readonly record struct ChatEntry(
    long Seq, string FromId, string FromName, string Text, double At,
    ChatKind Kind);

/// <summary>
/// Bounded, append-only chat history with a monotonic revision and sequence.
///
/// The sequence is the read marker: it never resets, so "unread" is simply
/// <c>LastSeq > ReadSeq</c>. The revision ticks on every mutation so the panel
/// can rebuild cheaply instead of diffing. FIFO eviction at
/// <see cref="Capacity"/> keeps a hostile host from growing one unboundedly;
/// <see cref="RetentionSeconds"/> ages messages out.
/// </summary>
public sealed class ChatLog
{
    public const int Capacity = 100;

    /// <summary>Half an hour.</summary>
    public const double RetentionSeconds = 1800f;

    private readonly Queue<ChatEntry> _entries = new();

    public int Revision { get; private set; }
    public long LastSeq { get; private set; }
    public long ReadSeq { get; set; }

    public int Count => _entries.Count;

    /// <summary>Assigns the next sequence number, stores the entry, evicts FIFO.</summary>
    public void Add(ChatEntry entry)
    {
        // The incoming Seq is overwritten, and numbering starts at 1.
        LastSeq++;
        _entries.Enqueue(entry with { Seq = LastSeq });
        while (_entries.Count > Capacity) _entries.Dequeue();
        Revision++;
    }

    public void Clear()
    {
        // LastSeq and ReadSeq are left alone, so unread tracking continues after a clear.
        if (_entries.Count == 0) return;
        _entries.Clear();
        Revision++;
    }

    /// <summary>Drop entries older than <see cref="RetentionSeconds"/> from the front.</summary>
    public void Prune(double now)
    {
        bool changed = false;
        // Pruning works only from the front. An entry exactly RetentionSeconds old is kept.
        while (_entries.Count > 0 && now - _entries.Peek().At > RetentionSeconds)
        {
            _entries.Dequeue();
            changed = true;
        }
        if (changed) Revision++;
    }

    /// <summary>Everything, oldest first.</summary>
    public List<ChatEntry> Snapshot() => new(_entries);
}

/// <summary>
/// Remembers the chat log of each world so that a new session can carry over
/// which history was already read in the previous one.
/// </summary>
internal static class ChatReadMemory
{
    public readonly record struct Session(ChatLog Log, string OwnId);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Session> Logs =
        new(StringComparer.Ordinal);

    /// <summary>Swap and return a different prior generation that needs completion.</summary>
    public static Session? Swap(string worldKey, Session session)
    {
        Session previous;
        lock (Gate)
        {
            bool had = Logs.TryGetValue(worldKey, out previous);
            Logs[worldKey] = session;
            // Re-registering the same log returns null, so the caller has nothing to complete.
            return had && !ReferenceEquals(previous.Log, session.Log) ? previous : null;
        }
    }

    /// <summary>
    /// With no prior session, everything counts as read. Otherwise a manual line
    /// counts as read when the same sender, name and text was already read, or
    /// was sent by us, in the previous session.
    /// </summary>
    public static void MarkHistoryRead(ChatLog log, Session? previous)
    {
        // With no prior session, the whole history counts as read.
        if (previous is not { } old) { log.ReadSeq = log.LastSeq; return; }
        var absorbedIds = new HashSet<(string FromId, string FromName, string Text)>();
        foreach (var e in old.Log.Snapshot())
            if (e.Kind == ChatKind.Player && (e.Seq <= old.Log.ReadSeq || e.FromId == old.OwnId))
                absorbedIds.Add((e.FromId, e.FromName, e.Text));
        // The read marker only moves forward.
        long seq = log.ReadSeq;
        foreach (var e in log.Snapshot())
            if (e.Kind == ChatKind.Player &&
                absorbedIds.Contains((e.FromId, e.FromName, e.Text)))
                seq = Math.Max(seq, e.Seq);
        log.ReadSeq = seq;
    }
}
