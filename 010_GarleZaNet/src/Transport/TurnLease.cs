/*
 * Validates a JSON TURN credential response and turns it into a lease that holds a
 * credential-bearing TURN URI plus local refresh and expiry times. TryParse checks size, the
 * issued/refresh/expires ordering, a single ICE server with a single allowed UDP URL, and the
 * username and password, then folds the escaped credentials into the URI. The server's millisecond
 * timestamps are used only as offsets from issuedAt, added to the local time the request started,
 * so only the server's durations matter and not its absolute clock. NeedsRefresh, IsExpired and
 * CreatePeerOptions compare a caller-supplied time on that same local clock, and peer options are
 * refused once the lease has expired.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GarleZa.Net.Transport;

/// <summary>A complete, receipt-anchored TURN lease. URL and credential are intentionally absent.</summary>
public sealed class TurnLease
{
    private const int MaxJsonBytes = 32 * 1024;
    /// <summary>
    /// A lease whose expiresAt is more than 1,800,000 ms after issuedAt is rejected.
    /// </summary>
    private const int MaxLifetimeMilliseconds = 30 * 60 * 1000;
    /// <summary>
    /// The only URL accepted in the response; the credential URI built later reuses this host, port
    /// and transport.
    /// </summary>
    private const string UdpEndpoint = "turn:turn.cloudflare.com:3478?transport=udp";
    private readonly string _nativeUri;
    /// <summary>
    /// Lower bound for IsExpired: any time before the response arrived counts as expired.
    /// </summary>
    private readonly double _receivedAt;
    private readonly double _refreshAt;
    private readonly double _expiresAt;

    private TurnLease(string nativeUri, double receivedAt, double refreshAt, double expiresAt)
    {
        _nativeUri = nativeUri;
        _receivedAt = receivedAt;
        _refreshAt = refreshAt;
        _expiresAt = expiresAt;
    }

    public static bool TryParse(ReadOnlyMemory<byte> json, double requestStartedAt, double receivedAt,
        out TurnLease? lease)
    {
        lease = null;
        // Rejects empty or oversized input and times that are negative, non-finite, or out of
        // order.
        if (json.Length == 0 || json.Length > MaxJsonBytes || !double.IsFinite(requestStartedAt) ||
            !double.IsFinite(receivedAt) || requestStartedAt < 0.0 || receivedAt < requestStartedAt)
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            // Requires 0 <= issuedAt < refreshAfter < expiresAt, all whole numbers, and a total
            // lifetime within the 30-minute cap.
            if (root.ValueKind != JsonValueKind.Object || !Integer(root, "issuedAt", out long issued) ||
                issued < 0 || !Integer(root, "refreshAfter", out long refresh) || refresh <= issued ||
                !Integer(root, "expiresAt", out long expires) || expires <= refresh ||
                expires - issued > MaxLifetimeMilliseconds)
                return false;
            // Example: issuedAt 1,000 and refreshAfter 601,000 with requestStartedAt 50.0 give
            // refreshAt 650.0 (600 s after the request started); anchoring to the start rather
            // than the receipt makes the lease end no later than the server intended.
            double refreshAt = requestStartedAt + (refresh - issued) / 1000.0;
            double expiresAt = requestStartedAt + (expires - issued) / 1000.0;
            // Rejects a lease that has already run out by the time the response arrived.
            if (!double.IsFinite(expiresAt) || expiresAt <= receivedAt)
                return false;

            if (!root.TryGetProperty("iceServers", out JsonElement servers) ||
                servers.ValueKind != JsonValueKind.Array || servers.GetArrayLength() != 1)
                return false;
            JsonElement server = servers[0];
            if (server.ValueKind != JsonValueKind.Object ||
                !server.TryGetProperty("urls", out JsonElement urls) ||
                urls.ValueKind != JsonValueKind.Array || urls.GetArrayLength() != 1 ||
                urls[0].ValueKind != JsonValueKind.String || urls[0].GetString() != UdpEndpoint ||
                !Credential(server, "username", out string username) ||
                !Credential(server, "credential", out string password))
                return false;
            // Escaping keeps characters such as ':' or '@' inside the credentials from breaking
            // the user-info part of the URI.
            string uri = "turn:" + Uri.EscapeDataString(username) + ":" + Uri.EscapeDataString(password) +
                         "@turn.cloudflare.com:3478?transport=udp";
            if (uri.Length > 4_096)
                return false;
            lease = new TurnLease(uri, receivedAt, refreshAt, expiresAt);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON, or nesting deeper than 8, yields false rather than an exception.
            return false;
        }
    }

    public bool NeedsRefresh(double now) => IsExpired(now) || now >= _refreshAt;
    internal double RefreshInSeconds(double now) => Math.Max(0.0, _refreshAt - now);
    /// <summary>
    /// A non-finite time, or one earlier than receipt (a clock that moved backwards), is treated as
    /// expired.
    /// </summary>
    public bool IsExpired(double now) => !double.IsFinite(now) || now < _receivedAt || now >= _expiresAt;

    public RtcPeerOptions CreatePeerOptions(bool relayOnly, double now)
    {
        if (IsExpired(now))
            throw new InvalidOperationException("TURN credentials have expired.");
        return new RtcPeerOptions { IceServers = new[] { _nativeUri }, RelayOnly = relayOnly };
    }

    public override string ToString() => "TURN credential lease";

    /// <summary>
    /// Fails for a missing key, a non-number, or a number with a fraction or outside the long
    /// range.
    /// </summary>
    private static bool Integer(JsonElement obj, string key, out long value)
    {
        value = 0;
        return obj.TryGetProperty(key, out JsonElement item) &&
               item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out value);
    }

    private static bool Credential(JsonElement obj, string key, out string value)
    {
        value = "";
        if (!obj.TryGetProperty(key, out JsonElement item) || item.ValueKind != JsonValueKind.String)
            return false;
        string? text = item.GetString();
        // Credentials must be 1 to 1,024 characters of printable ASCII with no spaces or control
        // characters.
        if (string.IsNullOrEmpty(text) || text.Length > 1_024)
            return false;
        foreach (char character in text)
            if (character <= ' ' || character >= 0x7F)
                return false;
        value = text;
        return true;
    }
}
