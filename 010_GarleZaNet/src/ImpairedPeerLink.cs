namespace GarleZa.Net;

/// <summary>
/// An <see cref="IPeerLink"/> that gives the link it wraps a condition — joins,
/// leaves, reconnects and re-hosts run over it, so all of those meet the
/// condition too (see <see cref="ImpairedPacketPeer"/> for the packet lane).
/// Used by dev mode to simulate RTT and loss on the in-memory pair.
/// </summary>
/// <remarks>
/// Batches are split into their members before scheduling, and each member is
/// delayed, dropped or duplicated on its own. Both directions are held under
/// one gate.
/// </remarks>
public sealed class ImpairedPeerLink : IPeerLink
{
    private readonly IPeerLink _inner;
    private readonly NetConditions.Direction _up, _down;
    private readonly Func<double> _now;
    private readonly List<(double Due, string Message)> _outgoing = new();
    private readonly List<(double Due, string Message)> _incoming = new();
    private readonly object _gate = new();
    /// <summary>
    /// Shared by Send and TryReceive, so it is only touched under _gate.
    /// </summary>
    private readonly List<string> _split = new();

    /// <summary>The characters of message text held in the outgoing queue.</summary>
    private int _outgoingCharacters;

    public ImpairedPeerLink(IPeerLink inner, NetConditions.Direction up,
                            NetConditions.Direction down, Func<double> now)
    {
        _inner = inner;
        _up = up;
        _down = down;
        _now = now;
    }

    public string Label => _inner.Label;
    public bool IsOpen => _inner.IsOpen;
    public string? VerifiedIdentity => _inner.VerifiedIdentity;
    public string? RemoteAddress => _inner.RemoteAddress;
    public void LimitReceive(int maximumBytes) => _inner.LimitReceive(maximumBytes);

    public Task<Transport.RtcPeerOptions> PrepareRtcAsync() => _inner.PrepareRtcAsync();

    public double BatchSeconds => _inner.BatchSeconds;
    public bool CarriesBinary => _inner.CarriesBinary;

    /// <summary>Everything held here until it is due, plus what the inner link is still holding.</summary>
    public int QueuedSendCharacters
    {
        get
        {
            lock (_gate) return _inner.QueuedSendCharacters + _outgoingCharacters;
        }
    }

    /// <summary>The inner link's figure.</summary>
    public double QueuedSendSeconds => _inner.QueuedSendSeconds;

    public bool SharesSendQueue => _inner.SharesSendQueue;

    /// <summary>
    /// Whether a message is a motion packet: a binary packet frame carries its
    /// lane in the second character, a text one in its JSON prefix.
    /// </summary>
    internal static bool IsMotionPacket(string message)
    {
        // Anything not of LinkBytes kind 1 is treated as text and matched against the JSON prefix.
        if (!LinkBytes.IsKind(message, 1))
            return message.StartsWith(MotionPacketPrefix, StringComparison.Ordinal);
        // A lane of 1 in the second character marks motion, the same lane number the text prefix
        // carries.
        return message.Length > 1 && message[1] == 1;
    }

    /// <summary>
    /// An ordinal prefix match, so it only recognises this exact field order and spacing.
    /// </summary>
    private static readonly string MotionPacketPrefix = "{\"t\":\"packet_v8\",\"lane\":1,";

    /// <summary>
    /// Schedules the message, or each member of a batch, for sending.
    ///
    /// A send while the inner link is closed is dropped, so a caller pumping it
    /// cannot spin forever on a connection that will never carry it.
    /// </summary>
    public void Send(string message)
    {
        // Checked before taking the lock; a link that closes after this point still schedules the
        // message.
        if (!_inner.IsOpen) return;

        double now = _now();
        lock (_gate)
        {
            // A batch of kind 3 is split so each member is delayed, dropped or duplicated on its
            // own. Members are later sent one by one, not rebatched.
            if (LinkBytes.IsKind(message, 3))
            {
                _split.Clear();
                BatchingLink.Split(message, _split);
                foreach (var part in _split)
                    ScheduleUp(now, part);
            }
            else
            {
                ScheduleUp(now, message);
            }
        }
        // Messages with zero delay leave at once. Flush takes the same gate itself.
        Flush(now);
    }

    /// <summary>One outgoing message through impairment — the step <see cref="Send"/> takes for each message.</summary>
    private void ScheduleUp(double now, string message)
    {
        // Scheduling is sized by message characters, not encoded bytes.
        int copies = _up.Schedule(now, message.Length, IsMotionPacket(message),
                                  out double due, out double dupDue);
        if (copies >= 1) Add(_outgoing, due, message, ref _outgoingCharacters);
        if (copies == 2) Add(_outgoing, dupDue, message, ref _outgoingCharacters);
    }

    private void ScheduleDown(double now, string message)
    {
        // Incoming messages are not counted toward the queued characters.
        int counted = 0;
        int copies = _down.Schedule(now, message.Length, IsMotionPacket(message),
                                    out double due, out double dupDue);
        if (copies >= 1) Add(_incoming, due, message, ref counted);
        if (copies == 2) Add(_incoming, dupDue, message, ref counted);
    }

    /// <summary>
    /// Delivers a due incoming message, sending anything now due outward on
    /// the way.
    /// </summary>
    public bool TryReceive(out string message)
    {
        double now = _now();
        // Receiving also releases due sends, so a caller that only polls for input still moves
        // outgoing traffic.
        Flush(now);

        lock (_gate)
        {
            // Drains the inner link completely on every call; at most one message is delivered.
            while (_inner.TryReceive(out var next))
            {
                if (LinkBytes.IsKind(next, 3))
                {
                    _split.Clear();
                    BatchingLink.Split(next, _split);
                    foreach (var part in _split)
                        ScheduleDown(now, part);
                }
                else
                {
                    ScheduleDown(now, next);
                }
            }

            if (TakeDue(_incoming, now, out message))
                return true;
        }

        message = "";
        return false;
    }

    public void Close() => _inner.Close();
    public bool WaitUntilClosed(TimeSpan timeout) => _inner.WaitUntilClosed(timeout);

    /// <summary>Sends everything due, in order, and leaves the rest held.</summary>
    private void Flush(double now)
    {
        lock (_gate)
        {
            while (TakeDue(_outgoing, now, out var next))
            {
                // Decremented as each message leaves, so QueuedSendCharacters drops by exactly
                // what was handed to the inner link.
                _outgoingCharacters -= next.Length;
                _inner.Send(next);
            }
        }
    }

    private static void Add(List<(double, string)> list, double due, string message,
                            ref int characters)
    {
        list.Add((due, message));
        characters += message.Length;
    }

    /// <summary>Removes and returns the first held message that is due.</summary>
    private static bool TakeDue(List<(double Due, string Message)> list, double now, out string message)
    {
        // The first due message in insertion order, not the earliest due one, so differing delays
        // can reorder messages.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Due > now) continue;
            message = list[i].Message;
            list.RemoveAt(i);
            return true;
        }

        message = "";
        return false;
    }
}
