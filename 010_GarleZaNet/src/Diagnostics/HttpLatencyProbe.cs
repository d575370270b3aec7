using GarleZa;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Connect and response times for an account server, an update feed or a server list, measured
/// the way a player's machine reaches it.
/// </summary>
/// <remarks>
/// The point is to tell what is slow. "Loading the news feed takes eight seconds" is not useful;
/// "DNS was fine, both addresses connected in under a second, the first request answered in six
/// seconds" is — now we know it is the server, not the network.
/// </remarks>
public static class HttpLatencyProbe
{
    /// <summary>How many back-to-back requests are timed once the connection exists.</summary>
    public const int Samples = 12;

    /// <summary>How long to wait for one address to accept a connection before giving up.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);

    /// <summary>Runs the whole probe against <paramref name="uri"/>.</summary>
    public static async Task<HttpLatency> RunAsync(
        Uri uri, int samples, HttpMessageHandler? handler, CancellationToken cancellation)
    {
        // One stopwatch covers the lookup only; the connect and request timings each use their own
        // clock.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(uri.DnsSafeHost, cancellation).ConfigureAwait(false);
            double dnsMs = stopwatch.Elapsed.TotalMilliseconds;

            // Each family is timed on its own, so the report can say "IPv6 is broken on this
            // network" rather than "connecting was slow".
            Task<FamilyConnect> ipv4Task = TimeFamilyAsync(addresses, AddressFamily.InterNetwork, uri.Port, cancellation);
            // Both families start before either is awaited, so they run side by side and the wait
            // is bounded by the slower one, at most about ConnectTimeout.
            Task<FamilyConnect> ipv6Task = TimeFamilyAsync(addresses, AddressFamily.InterNetworkV6, uri.Port, cancellation);
            FamilyConnect ipv4 = await ipv4Task.ConfigureAwait(false);
            FamilyConnect ipv6 = await ipv6Task.ConfigureAwait(false);
            // The faster family that answered counts as the connect time; for example IPv4 at 40
            // ms with IPv6 not offered gives 40. If neither answered it becomes NaN.
            double connectMs = Math.Min(ipv4.Connected ? ipv4.Ms : double.MaxValue, ipv6.Connected ? ipv6.Ms : double.MaxValue);
            if (connectMs == double.MaxValue)
                connectMs = double.NaN;

            // Only a handler created here is disposed with the client; a handler passed in stays
            // with the caller.
            using var http = new HttpClient(handler ?? new SocketsHttpHandler(), disposeHandler: handler is null)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            var samplesMs = new List<double>();
            double firstRequestMs = double.NaN;
            for (int i = 0; i < samples; i++)
            {
                // There is a 400 ms gap between requests but none before the first, so 12 samples
                // add at least 11 × 400 = 4.4 s. A cancelled delay throws past the inner catch to
                // the outer one.
                if (i > 0)
                    await Task.Delay(400, cancellation).ConfigureAwait(false);

                // Each request gets its own 10 s limit, linked to the caller's token; it runs out
                // before the client's 15 s timeout.
                using var cancelOne = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                cancelOne.CancelAfter(TimeSpan.FromSeconds(10));

                var clock = Stopwatch.StartNew();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Head, uri);
                    using HttpResponseMessage response = await http.SendAsync(request, cancelOne.Token).ConfigureAwait(false);
                    double elapsed = clock.Elapsed.TotalMilliseconds;
                    // Some servers refuse HEAD: a 400 or 405 still means the connection worked and
                    // how long it took, which is what this measures. What does not count is a
                    // server-error answer from a proxy in front of the real one.
                    if ((int)response.StatusCode < 500)
                    {
                        // Failures and 5xx answers are never added here, so LatencyStats.From
                        // counts them as lost against the attempted total.
                        samplesMs.Add(elapsed);
                        if (double.IsNaN(firstRequestMs))
                            firstRequestMs = elapsed;
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
                {
                    // A lost packet or a timeout is a data point (loss over time), not a stop.
                }
            }

            return new HttpLatency(dnsMs, connectMs, firstRequestMs, LatencyStats.From(samplesMs, samples), uri.ToString(), "")
            {
                Ipv4 = ipv4,
                Ipv6 = ipv6
            };
        }
        catch (Exception exception)
        {
            // Any failure, including the lookup or a cancellation that reaches here, becomes a
            // result with NaN times and the message instead of an exception.
            return new HttpLatency(double.NaN, double.NaN, double.NaN, LatencyStats.None, uri.ToString(), exception.Message);
        }
    }

    /// <summary>
    /// Times one family on its own. Racing both at once would return whichever answers first and
    /// hide a dead address family behind a live one.
    /// </summary>
    static async Task<FamilyConnect> TimeFamilyAsync(IPAddress[] addresses, AddressFamily family, int port, CancellationToken cancellation)
    {
        // Only the first address of the family is tried.
        IPAddress? address = Array.Find(addresses, candidate => candidate.AddressFamily == family);
        if (address is null)
            return FamilyConnect.NotOffered;

        var clock = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(ConnectTimeout);
            using Socket socket = await HappyEyeballs.ConnectSocketAsync(address, port, timeout.Token).ConfigureAwait(false);
            return new FamilyConnect(true, clock.Elapsed.TotalMilliseconds, null);
        }
        catch (Exception exception) when ((exception is SocketException or OperationCanceledException) && !cancellation.IsCancellationRequested)
        {
            // Caller cancellation is excluded by the filter and propagates; only a socket error or
            // this method's own timeout becomes a failure result.
            return new FamilyConnect(true, double.NaN, DescribeConnectError(exception));
        }
    }

    /// <summary>
    /// What a failed connect means to the person running the test. A timed-out connect is
    /// reported as "no answer in N s" rather than as the cancellation exception's text.
    /// </summary>
    static string DescribeConnectError(Exception exception)
        => exception is OperationCanceledException
            ? Loc.F("no answer in {0:0} s", ConnectTimeout.TotalSeconds)
            : exception.Message;
}
