namespace GarleZa.Net;

/// <summary>
/// A bidirectional, string-message pipe between exactly two peers. This is the
/// entire transport contract: the session layer holds one of these per player and
/// talks only that way, so adding a new transport means adding one of these and
/// nothing else.
/// </summary>
public interface IPeerLink
{
    /// <summary>Human-readable, used in logs and the UI. Unique enough to tell peers apart.</summary>
    string Label { get; }

    /// <summary>False once either side has gone away. Sending on a closed link is a no-op.</summary>
    bool IsOpen { get; }

    /// <summary>Never blocks. Queues one message for the other side.</summary>
    void Send(string message);

    /// <summary>Never blocks. Returns false when no complete message is waiting.</summary>
    bool TryReceive(out string message);

    /// <summary>Idempotent. After this, <see cref="IsOpen"/> is false for both sides.</summary>
    void Close();

    /// <summary>
    /// The peer's verified identity, not a claim. Null for links without one.
    /// </summary>
    public string? VerifiedIdentity => null;

    /// <summary>
    /// The peer's network-level source endpoint — the address that actually opened
    /// this connection — for ban enforcement (MultiplayerBans).
    ///
    /// The identity is self-declared, so this is the one value a peer cannot
    /// fabricate. Null for links with no meaningful one, such as the in-memory pair.
    /// </summary>
    public string? RemoteAddress => null;

    /// <summary>
    /// Caps the size of any single inbound message before it is buffered in full.
    /// Connection adapters that accept untrusted peers apply the cap to their reads
    /// and drop a peer that exceeds it.
    /// </summary>
    public void LimitReceive(int maximumBytes)
    {
        // By default the cap is ignored; only adapters that override this enforce it.
        _ = maximumBytes;
    }

    /// <summary>
    /// Links without RTC get a completed task holding default options.
    /// </summary>
    public Task<Transport.RtcPeerOptions> PrepareRtcAsync()
        => Task.FromResult(new Transport.RtcPeerOptions());

    /// <summary>
    /// Sends frame bytes. By default they are encoded as one-to-one Latin-1
    /// text; a binary transport overrides this.
    /// </summary>
    public void SendBytes(ReadOnlySpan<byte> frame)
        => Send(System.Text.Encoding.Latin1.GetString(frame));

    /// <summary>Whether that text encoding is exact.</summary>
    public bool CarriesBinary => false;

    /// <summary>
    /// What stands here and has been neither delivered nor released by the
    /// transport, in characters of message text.
    /// </summary>
    public int QueuedSendCharacters => 0;

    /// <summary>
    /// The seconds of queued sending that stand between the newest byte and the
    /// wire on this link.
    /// </summary>
    public double QueuedSendSeconds => 0;

    /// <summary>
    /// Whether <see cref="QueuedSendCharacters"/> and
    /// <see cref="QueuedSendSeconds"/> describe a send queue shared with other links.
    /// </summary>
    public bool SharesSendQueue => false;

    /// <summary>
    /// Seconds this transport can buffer before its queue reports as flooded and
    /// is discarded rather than delivered. Zero means it has no such ceiling.
    /// </summary>
    public double BatchSeconds => 0;

    /// <summary>
    /// Waits for the adapter's close work to return before process shutdown.
    ///
    /// The game's quit path can exit the process immediately after it has asked
    /// the connection to close, so it waits here once with a hard ceiling. The
    /// default is true for trivial links; transport adapters that can actually
    /// wait are expected to override it.
    /// </summary>
    public bool WaitUntilClosed(TimeSpan timeout)
    {
        // The default does not wait and always reports that closing finished.
        return true;
    }
}
