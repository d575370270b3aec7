using System.Collections.Concurrent;
namespace GarleZa.Net;

/// <summary>
/// An <see cref="IPeerLink"/> whose other end is in the same process.
///
/// This is what makes the whole multiplayer feature testable and dev-mode
/// simulatable without two machines: a host and a client run against each other
/// through a pair of these, and dev mode wraps one in an impairment shim to
/// simulate RTT and loss. <see cref="HostedWorld"/> uses a pair as the local
/// player's loopback.
/// </summary>
public sealed class InMemoryLink : IPeerLink
{
    /// <summary>
    /// A string goes in and the same string comes out, so binary frames carried
    /// as text arrive exactly.
    /// </summary>
    public bool CarriesBinary => true;

    /// <summary>
    /// Always assigned in CreatePair before either link is returned.
    /// </summary>
    private InMemoryLink _other = null!;
    public string Label { get; }

    private readonly ConcurrentQueue<string> _inbox = new();
    /// <summary>
    /// Volatile because one end reads the other end's flag, possibly from another thread.
    /// </summary>
    private volatile bool _open = true;

    private InMemoryLink(string label) => Label = label;

    /// <summary>Two links wired to each other: A.Send comes out of B.TryReceive and back.</summary>
    public static (InMemoryLink A, InMemoryLink B) CreatePair(string label)
    {
        var a = new InMemoryLink(label + ":a");
        var b = new InMemoryLink(label + ":b");
        a._other = b;
        b._other = a;
        return (a, b);
    }

    /// <summary>
    /// Open only while both ends are, so closing either end closes the link for both sides.
    /// </summary>
    public bool IsOpen => _open && _other is { _open: true };

    public void Send(string message)
    {
        if (!IsOpen) return;

        // FIFO and synchronous-enough for a test: no order to get right across threads,
        // and "send returned" already means "the other side can receive it".
        _other._inbox.Enqueue(message);
    }

    public bool TryReceive(out string message) => _inbox.TryDequeue(out message!);

    /// <summary>
    /// Clears this end's flag only. TryReceive does not check it, so messages already queued can
    /// still be taken.
    /// </summary>
    public void Close() => _open = false;
}

/// <summary>
/// An <see cref="IPeerListener"/> fed links explicitly. Used for in-memory
/// connections, where the caller decides when a link is offered.
/// </summary>
public sealed class ManualPeerListener : IPeerListener
{
    private readonly ConcurrentQueue<IPeerLink> _pending = new();

    public void Offer(IPeerLink link) => _pending.Enqueue(link);

    public bool TryAccept(out IPeerLink link) => _pending.TryDequeue(out link!);

    /// <summary>
    /// Does nothing: links already offered can still be accepted.
    /// </summary>
    public void Close() { }
}
