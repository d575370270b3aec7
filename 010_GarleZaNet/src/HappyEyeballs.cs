using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace GarleZa.Net;

/// <summary>
/// Staggered RFC 8305-style TCP racing with address-family interleaving: resolved addresses are
/// alternated by family starting with the resolver's first, attempts start one delay apart, and the
/// first connection to succeed wins while the others are cancelled and disposed.
/// </summary>
public static class HappyEyeballs
{
    public static readonly TimeSpan AttemptDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Socket send-buffer size for WebSocket connections (128 KiB).</summary>
    public const int WebSocketSendBufferBytes = 131_072;
    /// <summary>
    /// This is null where SocketsHttpHandler is unsupported, and then there is no WebSocket
    /// invoker.
    /// </summary>
    private static readonly Lazy<HttpMessageInvoker?> SharedInvoker = new(() => SocketsHttpHandler.IsSupported
        ? new HttpMessageInvoker(new SocketsHttpHandler { ConnectCallback = ConnectWebSocketAsync }, disposeHandler: true)
        : null);

    /// <summary>An HTTP client whose connections race resolved addresses.</summary>
    public static HttpClient CreateClient(TimeSpan timeout) =>
        new(CreateHandler(), disposeHandler: true) { Timeout = timeout };

    /// <summary>Handler for callers that manage invocation and disposal themselves.</summary>
    public static HttpMessageHandler CreateHandler() =>
        SocketsHttpHandler.IsSupported
            ? new SocketsHttpHandler { ConnectCallback = ConnectAsync }
            : new HttpClientHandler();

    /// <summary>
    /// The shared invoker for WebSocket upgrades (§11.3.1): the same address racing as HTTP, with a
    /// wider socket send buffer.
    /// </summary>
    public static HttpMessageInvoker? WebSocketInvoker => SharedInvoker.Value;

    public static async ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellation)
    {
        DnsEndPoint endPoint = context.DnsEndPoint;
        // A literal address skips DNS resolution.
        IPAddress[] addresses = IPAddress.TryParse(endPoint.Host, out IPAddress? literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(endPoint.Host, cancellation).ConfigureAwait(false);
        Socket socket = await RaceAsync(
            Interleave(addresses),
            (address, linked) => ConnectSocketAsync(address, endPoint.Port, linked),
            AttemptDelay, cancellation).ConfigureAwait(false);
        // The stream owns the socket, so disposing the stream closes the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// The WebSocket socket connector (§11.3.1) additionally widens the socket send buffer.
    /// </summary>
    private static async ValueTask<Stream> ConnectWebSocketAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellation)
    {
        // The cast holds because ConnectAsync always returns a NetworkStream.
        var stream = (NetworkStream)await ConnectAsync(context, cancellation).ConfigureAwait(false);
        try
        {
            stream.Socket.SendBufferSize = WebSocketSendBufferBytes;
        }
        catch (SocketException)
        {
            // A kernel that refuses the setting keeps its default; sends still complete.
        }
        return stream;
    }

    public static async Task<Socket> ConnectSocketAsync(IPAddress address, int port, CancellationToken cancellation)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, port), cancellation).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // The socket is disposed on every failure, including cancellation.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Alternates addresses of the first address's family with those of the other family,
    /// keeping the resolver's order within each family.
    /// </summary>
    public static IReadOnlyList<IPAddress> Interleave(IReadOnlyList<IPAddress> addresses)
    {
        // For example, [v6a, v6b, v4a] becomes [v6a, v4a, v6b]. Every family other than the first
        // one lands in the other list.
        if (addresses.Count < 2)
            return addresses;
        var preferred = new List<IPAddress>();
        var other = new List<IPAddress>();
        foreach (IPAddress address in addresses)
            (address.AddressFamily == addresses[0].AddressFamily ? preferred : other).Add(address);
        var ordered = new List<IPAddress>(addresses.Count);
        for (int index = 0; index < Math.Max(preferred.Count, other.Count); index++)
        {
            if (index < preferred.Count)
                ordered.Add(preferred[index]);
            if (index < other.Count)
                ordered.Add(other[index]);
        }
        return ordered;
    }

    /// <summary>
    /// Starts one attempt per address, each after the previous one fails or the delay elapses, and
    /// returns the first success. Losing attempts are cancelled and disposed once they complete.
    /// </summary>
    public static async Task<T> RaceAsync<T>(
        IReadOnlyList<IPAddress> addresses,
        Func<IPAddress, CancellationToken, Task<T>> connect,
        TimeSpan delay,
        CancellationToken cancellation)
        where T : class, IDisposable
    {
        // An empty address list is reported as HostNotFound.
        if (addresses.Count == 0)
            throw new SocketException((int)SocketError.HostNotFound);
        using CancellationTokenSource race = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var running = new List<Task<T>>();
        var waiting = new List<Task>();
        Exception? lastError = null;
        int next = 0;
        try
        {
            while (next < addresses.Count || running.Count > 0)
            {
                if (next < addresses.Count)
                    running.Add(connect(addresses[next++], race.Token));
                // After the last address starts, only an attempt or cancellation ends the wait. A
                // cancelled race completes the stagger, which then throws.
                Task stagger = next < addresses.Count
                    ? Task.Delay(delay, race.Token)
                    : Task.Delay(Timeout.Infinite, race.Token);
                // A failed attempt does not wait out the stagger. When no attempt is left running,
                // the outer loop starts the next address at once.
                while (running.Count > 0)
                {
                    waiting.Clear();
                    waiting.AddRange(running);
                    waiting.Add(stagger);
                    Task completed = await Task.WhenAny(waiting).ConfigureAwait(false);
                    if (completed == stagger)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        break;
                    }
                    var attempt = (Task<T>)completed;
                    running.Remove(attempt);
                    if (attempt.IsCompletedSuccessfully)
                        return attempt.Result;
                    // A cancelled attempt carries no Exception, so it is recorded as cancellation.
                    lastError = attempt.Exception?.InnerException ?? new OperationCanceledException(cancellation);
                }
                cancellation.ThrowIfCancellationRequested();
            }
            // Rethrows the last attempt's error with its original stack.
            ExceptionDispatchInfo.Throw(lastError!);
            throw lastError!;
        }
        finally
        {
            // The winner was removed from running before returning, so only losers are cancelled.
            // A loser that still connects is disposed, and failed ones have their exception
            // observed.
            race.Cancel();
            foreach (Task<T> pending in running)
            {
                _ = pending.ContinueWith(task =>
                {
                    if (task.IsCompletedSuccessfully)
                    {
                        task.Result.Dispose();
                        return;
                    }
                    _ = task.Exception;
                }, TaskScheduler.Default);
            }
        }
    }
}
