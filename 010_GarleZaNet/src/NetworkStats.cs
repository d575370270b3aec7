using System.Globalization;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// The "CONNECTION" panel's live metrics: round-trip time, rates, losses and
/// the reconnect / prediction-rebuild counters. Built from plain values so the
/// formatting is testable without a socket or a 3D scene.
/// </summary>
public sealed class NetworkStats
{
    /// <summary>The window the byte and loss rates are measured over, in seconds.</summary>
    public const double RateWindowSeconds = 1.0;

    /// <summary>The ROW COUNT shown for one connection, including its route row.</summary>
    public const int RowCount = 10;

    /// <summary>
    /// The order must match the _values indexes used in Update, and the length must equal RowCount.
    /// </summary>
    private readonly string[] _keys =
    [
        Loc.Mark("ROUTE"),
        Loc.Mark("PING"),
        Loc.Mark("JITTER"),
        Loc.Mark("DOWN"),
        Loc.Mark("UP"),
        Loc.Mark("LOST MOTION"),
        Loc.Mark("UPLOAD QUEUE"),
        Loc.Mark("SERVER TICK"),
        Loc.Mark("RECONNECTS"),
        Loc.Mark("PREDICTION"),
    ];

    /// <summary>
    /// Entries stay null until the first Update, and Value shows them as "".
    /// </summary>
    private readonly string[] _values = new string[RowCount];

    /// <summary>
    /// NaN means no window has started, so the first Update only records a baseline.
    /// </summary>
    private double _windowStart = double.NaN;
    private long _windowReceived;
    private long _windowSent;
    private long _windowLost;

    /// <summary>Measured receive rate in bytes per second; NaN until measurable.</summary>
    public double ReceivedPerSecond { get; private set; } = double.NaN;

    /// <summary>Measured send rate in bytes per second; NaN until measurable.</summary>
    public double SentPerSecond { get; private set; } = double.NaN;

    /// <summary>Measured rate of NEW motion frames lost in flight; NaN until measurable.</summary>
    public double LostPerSecond { get; private set; } = double.NaN;

    /// <summary>The localized label of row <paramref name="row"/>.</summary>
    public string Key(int row) => Loc.T(_keys[row]);

    /// <summary>The value of row <paramref name="row"/>, as shown in the panel.</summary>
    public string Value(int row) => _values[row] ?? "";

    /// <summary>Refresh every row from a counters reading; call this once it changes.</summary>
    /// <param name="c">The current network counters.</param>
    /// <param name="serverRate">The server's measured simulation rate, server seconds per real second.</param>
    public void Update(in NetworkCounters c, double serverRate)
    {
        UpdateRates(in c);
        _values[0] = RouteLabel(c.Route);
        _values[1] = ConnectionHealthText.Ping(c.HasRtt, c.RttSeconds);
        // Jitter reuses the ping format and only appears when a round-trip time exists.
        _values[2] = c.HasRtt ? "±" + ConnectionHealthText.Ping(true, c.RttVariationSeconds) : "--";
        _values[3] = Rate(ReceivedPerSecond);
        _values[4] = Rate(SentPerSecond);
        // The per-second suffix appears only for a positive finite rate. "0.#" turns 2.5 into
        // "2.5" and 3.0 into "3".
        _values[5] = c.LostMotionUpdates.ToString(CultureInfo.InvariantCulture)
            + (double.IsFinite(LostPerSecond) && LostPerSecond > 0
                ? " (" + LostPerSecond.ToString("0.#", CultureInfo.InvariantCulture) + "/s)" : "")
            + (c.HeldMotionUpdates > 0
                ? ", " + Loc.F("{0} held", c.HeldMotionUpdates.ToString(CultureInfo.InvariantCulture)) : "");
        _values[6] = Size(c.UploadBacklogCharacters);
        // Clamping caps the text at "999". For example, 0.5 shows "50% of real time", and NaN or
        // infinity shows "measuring".
        _values[7] = double.IsFinite(serverRate)
            ? (Math.Clamp(serverRate, 0, 9.99) * 100).ToString("0", CultureInfo.InvariantCulture) + Loc.T("% of real time")
            : Loc.T("measuring");
        _values[8] = c.Reconnects.ToString(CultureInfo.InvariantCulture);
        // A non-finite correction is shown as 0.0 m.
        _values[9] = Loc.F("{0} rebuilds, {1} m off", c.PredictionRebuilds.ToString(CultureInfo.InvariantCulture),
            (double.IsFinite(c.CorrectionMetres) ? c.CorrectionMetres : 0).ToString("0.0", CultureInfo.InvariantCulture));
    }

    private void UpdateRates(in NetworkCounters c)
    {
        // A clock or counter that runs backwards starts a fresh window instead of yielding a
        // negative rate. The rates already shown stay until the next full window.
        if (double.IsNaN(_windowStart) || c.BytesReceived < _windowReceived || c.BytesSent < _windowSent
            || c.LostMotionUpdates < _windowLost || c.Now < _windowStart)
        {
            Restart(c);
            return;
        }

        double elapsed = c.Now - _windowStart;
        // Until a full window has passed, the previous rates stay and the window start is kept, so
        // elapsed keeps growing. Example: 3072 bytes over 1.5 s gives 2048 B/s, shown as "2.0
        // KB/s".
        if (elapsed < RateWindowSeconds)
        {
            return;
        }

        ReceivedPerSecond = (c.BytesReceived - _windowReceived) / elapsed;
        SentPerSecond = (c.BytesSent - _windowSent) / elapsed;
        LostPerSecond = (c.LostMotionUpdates - _windowLost) / elapsed;
        Restart(c);
    }

    private void Restart(in NetworkCounters c)
    {
        _windowStart = c.Now;
        _windowReceived = c.BytesReceived;
        _windowSent = c.BytesSent;
        _windowLost = c.LostMotionUpdates;
    }

    /// <summary>
    /// Names a connection route: WebRTC direct or TURN / relay WebSocket fallback
    /// / direct WebSocket, and "On this device" for a hosting session's loop.
    /// </summary>
    public static string RouteLabel(NetworkRoute route) => route switch
    {
        NetworkRoute.Local => Loc.T("On this device (hosting)"),
        NetworkRoute.WebRtcDirect => Loc.T("WebRTC (direct)"),
        NetworkRoute.WebRtcTurn => Loc.T("WebRTC (TURN relay)"),
        NetworkRoute.RelayWebSocket => Loc.T("Relay (WebSocket fallback)"),
        _ => Loc.T("WebSocket (direct to server)"),
    };

    /// <summary>True when traffic is riding the relay WebSocket fallback rather than a direct route.</summary>
    public static bool IsRelayFallback(NetworkRoute route) => route == NetworkRoute.RelayWebSocket;

    /// <summary>Classify a route from the transport's current shape.</summary>
    /// <param name="hosting">Whether this is a hosting session's loop.</param>
    /// <param name="nativeRoutePlaying">Whether the native multiplex reports a live WebRTC route.</param>
    /// <param name="turnCandidate">Whether the last connected native route's selected pair used a relay candidate on either side.</param>
    /// <param name="viaRelayRoom">Whether traffic is riding the relay WebSocket fallback room.</param>
    public static NetworkRoute ClassifyRoute(bool hosting, bool nativeRoutePlaying, bool turnCandidate, bool viaRelayRoom) =>
        hosting ? NetworkRoute.Local :
        nativeRoutePlaying ? (turnCandidate ? NetworkRoute.WebRtcTurn : NetworkRoute.WebRtcDirect) :
        viaRelayRoom ? NetworkRoute.RelayWebSocket :
        NetworkRoute.DirectWebSocket;

    /// <summary>True for an SDP candidate line whose type is "relay".</summary>
    public static bool IsRelayCandidate(string? candidate)
    {
        if (string.IsNullOrEmpty(candidate))
        {
            return false;
        }

        int typ = candidate.IndexOf(" typ ", StringComparison.Ordinal);
        if (typ < 0)
        {
            return false;
        }

        // The offset 5 skips " typ ". The type is the next space-delimited token, so "typ relay
        // raddr ..." yields "relay".
        var rest = candidate.AsSpan(typ + 5).TrimStart();
        int end = rest.IndexOf(' ');
        if (end >= 0)
        {
            rest = rest[..end];
        }

        return rest.Equals("relay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A rate, e.g. "4.2 KB/s"; "--" when not yet known.</summary>
    public static string Rate(double bytesPerSecond) =>
        double.IsFinite(bytesPerSecond) ? Size(bytesPerSecond) + "/s" : "--";

    /// <summary>A byte count with a readable unit, e.g. "18.4 KB".</summary>
    public static string Size(double bytes)
    {
        // Non-finite or negative input shows "0 B".
        if (!double.IsFinite(bytes) || bytes < 0)
        {
            bytes = 0;
        }

        return bytes switch
        {
            < 1024 => bytes.ToString("0", CultureInfo.InvariantCulture) + " B",
            < 1024 * 1024 => (bytes / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB",
            _ => (bytes / (1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " MB",
        };
    }
}
