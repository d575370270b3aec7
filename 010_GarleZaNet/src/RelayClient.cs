using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Net.Transport;

namespace GarleZa.Net
{
    /// <summary>
    /// Client for the service's "/v1/relay/rooms" namespace: the short-code channel that carries
    /// the signaling messages between a room's host and its guest.
    /// </summary>
    public sealed class RelayClient
    {
        public const string RoomsPath = "/v1/relay/rooms";

        /// <summary>
        /// This is 32 characters with no I, O, 0 or 1. Lease requests refuse codes containing
        /// anything else.
        /// </summary>
        private const string RoomCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// This caps the lease answer at 32768 bytes, whether or not the service declares a length.
        /// </summary>
        private const int MaximumLeaseBytes = 32768;

        public string BaseUrl { get; }
        private readonly HttpClient _http;
        private readonly SignRequest? _sign;

        /// <summary>
        /// Produces the request-authenticity headers for one call, given the verb and the path
        /// that is about to be requested. May return null, in which case no headers are added.
        /// </summary>
        public delegate System.Collections.Generic.IReadOnlyDictionary<string, string>? SignRequest(string method, string path);

        public RelayClient(string baseUrl, SignRequest? sign = null, HttpClient? http = null)
        {
            // Trailing slashes are trimmed so that BaseUrl + RoomsPath never produces "//".
            BaseUrl = baseUrl.TrimEnd('/');
            _sign = sign;
            // The 20-second timeout applies only to the client made here, not to a caller-supplied
            // one.
            _http = http ?? HappyEyeballs.CreateClient(TimeSpan.FromSeconds(20));
        }

        /// <summary>
        /// Open a room with the service and get back the short code the host hands out. The
        /// request body is empty.
        /// </summary>
        /// <exception cref="HttpRequestException">On a transport failure.</exception>
        public async Task<string> CreateRoomAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + RoomsPath);
            request.Content = new ByteArrayContent(System.Array.Empty<byte>());
            // The signature covers the verb and the path only, not the host or any query.
            ApplyHeaders(request.Headers, "POST", RoomsPath);
            using HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Room creation failed ({(int)response.StatusCode}): {body}");
            }
            // A body that is not an object, or that lacks "code", yields null and the error below.
            // Malformed JSON throws from Parse.
            string? code = (JsonNode.Parse(body) as JsonObject)?["code"]?.GetValue<string>();
            if (string.IsNullOrEmpty(code))
            {
                throw new InvalidOperationException("The relay did not return a room code.");
            }
            return code!;
        }

        /// <summary>
        /// The WebSocket address of a room, carrying the caller's role and name. The scheme
        /// follows the base URL.
        /// </summary>
        public Uri RoomUri(string code, string role, string playerName, bool framing = true)
        {
            string scheme = BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            // BaseUrl must contain "://". Everything after it, including any port and path prefix,
            // is kept.
            string authority = BaseUrl.Substring(BaseUrl.IndexOf("://", StringComparison.Ordinal) + 3);
            string name = Uri.EscapeDataString(playerName);
            // Only the host asks for framing.
            string framingQuery = framing && role == "host" ? $"&v={3}" : "";
            return new Uri($"{scheme}://{authority}{RoomsPath}/{code}?role={role}&name={name}{framingQuery}");
        }

        /// <summary>A link the room host answers on.</summary>
        public Task<WebSocketLink> OpenHostAsync(string code, string playerName, TimeSpan timeout) =>
            Open(code, "host", playerName, timeout);
        /// <summary>A link to join a room.</summary>
        public Task<WebSocketLink> OpenGuestAsync(string code, string playerName, TimeSpan timeout) =>
            Open(code, "guest", playerName, timeout);

        private async Task<WebSocketLink> Open(string code, string role, string playerName, TimeSpan timeout)
        {
            Uri uri = RoomUri(code, role, playerName);
            // The signed path leaves out the query string, matching the path ConfigureRoomSocket
            // signs.
            string path = RoomsPath + "/" + code;
            var link = await WebSocketLink.ConnectAsync(uri, $"relay-{role}", timeout, options =>
            {
                // Keep the host's signaling connection alive while it waits for a guest.
                if (role == "host") RelayHostListener.ConfigureKeepAlive(options);
                IReadOnlyDictionary<string, string>? headers = _sign?.Invoke("GET", path);
                if (headers != null) foreach (var (name, value) in headers) options.SetRequestHeader(name, value);
            }).ConfigureAwait(false);
            // Relay credentials are fetched only when the link asks for its ICE configuration, not
            // while connecting.
            link.IceConfiguration = new RelayIceConfiguration(() => RequestTurnLeaseAsync(code));
            link.AllowBinaryFrames = false;
            // A guest batches its outgoing messages over a short window.
            if (role == "guest") link.BatchSeconds = 0.05;
            return link;
        }

        internal void ConfigureRoomSocket(ClientWebSocketOptions options, string code)
        {
            IReadOnlyDictionary<string, string>? headers = _sign?.Invoke("GET", RoomsPath + "/" + code);
            if (headers == null) return;
            foreach (var (name, value) in headers) options.SetRequestHeader(name, value);
        }

        internal async Task<TurnLease?> RequestTurnLeaseAsync(string code) =>
            (await RequestTurnLeaseWithReasonAsync(code).ConfigureAwait(false)).Lease;

        /// <summary>
        /// Ask the service for relay credentials for a room. Returns the lease, or null and the
        /// reason it could not be had.
        /// </summary>
        internal async Task<(TurnLease? Lease, string? Reason)> RequestTurnLeaseWithReasonAsync(string code)
        {
            // The code is checked before any network call. Exactly 6 characters are required,
            // case-sensitive, so lowercase codes fail.
            if (code.Length != 6) return (null, "bad room code");
            foreach (char c in code)
            {
                if (RoomCodeAlphabet.IndexOf(c) < 0) return (null, "bad room code");
            }
            // Both the start time and the finish time go to TryParse, so the round trip lies
            // between them.
            double started = RelayIceConfiguration.Now();
            // One 8-second budget covers the send, the headers and every body read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            string path = RoomsPath + "/" + code + "/turn";
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            try
            {
                ApplyHeaders(request.Headers, "POST", path);
                using HttpResponseMessage response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return (null, $"the service answered {(int)response.StatusCode}");
                }
                // A missing Content-Length compares as false, so such answers fall through to the
                // bounded read below.
                if (response.Content.Headers.ContentLength > MaximumLeaseBytes)
                {
                    return (null, "the answer was too large");
                }
                using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                // The buffer is one byte over the cap. The loop stops once it is full, so at most
                // 32769 bytes are read however much is sent.
                byte[] bytes = new byte[MaximumLeaseBytes + 1];
                int length = 0;
                while (length < bytes.Length)
                {
                    int read = await stream.ReadAsync(bytes.AsMemory(length), timeout.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    length += read;
                }
                return TurnLease.TryParse(bytes.AsMemory(0, length), started, RelayIceConfiguration.Now(), out TurnLease lease)
                    ? (lease, null)
                    : (null, "the answer was not usable");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Every failure, including the 8-second cancellation, comes back as the exception
                // type name. OutOfMemoryException still propagates.
                return (null, exception.GetType().Name);
            }
        }

        private void ApplyHeaders(HttpRequestHeaders headers, string method, string path)
        {
            IReadOnlyDictionary<string, string>? signed = _sign?.Invoke(method, path);
            if (signed == null) return;
            // TryAddWithoutValidation keeps header format checks from rejecting the values the
            // signer produces.
            foreach (var (name, value) in signed) headers.TryAddWithoutValidation(name, value);
        }
    }
}
