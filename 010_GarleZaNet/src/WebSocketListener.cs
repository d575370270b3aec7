/*
 * Listens on one port over HttpListener and turns each WebSocket handshake into a WebSocketLink
 * that is queued for TryAccept. Start runs a background accept loop, and each request is upgraded
 * on its own task. Close cancels the loop and stops the listener, which makes the pending wait
 * throw and end the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Net.WebSockets;
namespace GarleZa.Net;

/// <summary>Accepts WebSocket peers over HttpListener.</summary>
public sealed class WebSocketListener : IPeerListener
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<IPeerLink> _accepted = new();
    private readonly CancellationTokenSource _cts = new();
    private int _peerOrdinal;

    public int Port { get; }
    public string? FailureReason { get; private set; }

    public WebSocketListener(int port, bool localOnly = false)
    {
        Port = port;
        // "+" binds every host name on the port, while localOnly limits it to loopback.
        string host = localOnly ? "127.0.0.1" : "+";
        _listener.Prefixes.Add($"http://{host}:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(() => AcceptLoop());
    }

    /// <summary>
    /// Never blocks; false when no upgraded link is waiting.
    /// </summary>
    public bool TryAccept(out IPeerLink? link) => _accepted.TryDequeue(out link);

    public void Close()
    {
        _cts.Cancel();
        try
        {
            _listener.Stop();
            _listener.Close();
        }
        catch (Exception)
        {
            // Already closed.
        }
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var context = await _listener.GetContextAsync().ConfigureAwait(false);
                // Upgrading off the loop means a slow handshake never holds up the next accept.
                _ = Task.Run(() => Upgrade(context));
            }
        }
        catch (ObjectDisposedException)
        {
            // Closed.
        }
        catch (HttpListenerException)
        {
            // Listener stopped.
        }
        catch (Exception e)
        {
            // Any other error ends accepting for good and is kept here.
            FailureReason = e.Message;
        }
    }

    private async Task Upgrade(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            // Anything that is not a WebSocket handshake gets nothing.
            context.Response.StatusCode = 426;
            context.Response.Close();
            return;
        }
        try
        {
            var ws = await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
            // Starts at 1, so two peers from the same endpoint still get different labels.
            int peer = Interlocked.Increment(ref _peerOrdinal);
            // Inbound peers may send at most 64 KiB per message, far below the 16 MiB transport
            // maximum.
            _accepted.Enqueue(new WebSocketLink(ws.WebSocket, $"ws:{context.Request.RemoteEndPoint}#{peer}", 65536)
            {
                RemoteAddress = context.Request.RemoteEndPoint?.Address.ToString(),
                // Abort, not Close, so the connection is dropped at once.
                AbortConnection = context.Response.Abort,
            });
        }
        catch (Exception)
        {
            // A failed handshake queues no link.
            try { context.Response.Close(); }
            catch (Exception) { }
        }
    }
}
