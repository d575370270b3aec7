/*
 * Talks to a remote JSON-over-HTTP API to browse, fetch and publish rockets and mods, and to
 * manage the creator profile, upload tickets and the key pair that signs owner calls. Public
 * methods build a relative path, with escaped segments and a query of non-empty pairs, and pass it
 * to GetJsonAsync, GetBytesAsync or SendJsonAsync. All three funnel into SendAsync, which resolves
 * the path against one base address, attaches the JSON body and, for signed calls, signature
 * headers. SendAsync and ReadJsonAsync turn transport failures, refusals and unreadable answers
 * into CommunityException. Owner setup calls first run EnsureRegisteredAsync, so a creator id
 * exists and any interrupted key change is settled before signing. Downloads are hashed with
 * SHA-256 and compared to the digest the server named.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Persistence;

namespace GarleZa.Community;

/// <summary>
/// The Community Hangar's HTTP API: browsing, downloading and publishing rockets and mods, the
/// creator's profile and uploads, and the signed identity behind them. Every call goes to one
/// base address: the <c>GARLEZA_API_URL</c> setting, else the public host. Owner calls carry the
/// identity's signature headers; failures surface as <see cref="CommunityException"/>.
/// </summary>
public sealed class CommunityClient
{
    /// <summary>
    /// Used when neither the constructor's baseUrl argument nor the environment variable gives an
    /// address.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.game-community.example";
    /// <summary>
    /// Name of the environment variable the constructor reads; an explicit baseUrl argument takes
    /// precedence over it.
    /// </summary>
    public const string BaseUrlSetting = "GARLEZA_API_URL";

    /// <summary>
    /// The value is the string the API uses; the label is what the player sees. Planets map to
    /// "planets" here but to "bodies" in ModContentFilters, so the two lists are not
    /// interchangeable.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> ModCategories { get; } =
    [
        (Loc.Mark("Parts"), "parts"), (Loc.Mark("Planets"), "planets"), (Loc.Mark("Star systems"), "systems"),
        (Loc.Mark("Structures"), "structures"), (Loc.Mark("HUD"), "hud"), (Loc.Mark("Visuals"), "visuals"),
        (Loc.Mark("Gameplay"), "gameplay"),
    ];

    /// <summary>The "contains" filter of the mod catalog: one row per kind of content.</summary>
    public static IReadOnlyList<(string Label, string Value)> ModContentFilters { get; } =
    [
        (Loc.Mark("Parts"), "parts"), (Loc.Mark("Planets"), "bodies"), (Loc.Mark("Structures"), "structures"),
        (Loc.Mark("Star systems"), "systems"), (Loc.Mark("Skins"), "skins"), (Loc.Mark("Asteroids"), "asteroids"),
        (Loc.Mark("HUD windows"), "hud"), (Loc.Mark("Shaders"), "shaders"), (Loc.Mark("Deep sky"), "deepsky"),
    ];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; IncludeFields also
    /// covers types that expose public fields instead of properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    /// <summary>
    /// Shared by every instance built without its own client, so connections are reused. Its
    /// 60-second timeout surfaces as a TaskCanceledException, which SendAsync reports as an
    /// unanswered call.
    /// </summary>
    static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    readonly HttpClient _http;
    readonly Uri _base;
    /// <summary>
    /// Not readonly because the Identity property fills it lazily on first use.
    /// </summary>
    CommunityIdentity? _identity;

    public CommunityClient(string? baseUrl = null, HttpClient? http = null, CommunityIdentity? identity = null)
    {
        var url = baseUrl ?? Environment.GetEnvironmentVariable(BaseUrlSetting) ?? DefaultBaseUrl;
        // Trimming and re-adding one slash makes the base end in exactly one "/". A base path
        // "/api" becomes "/api/", so "v1/mods" resolves to "/api/v1/mods"; without the slash it
        // would replace the last segment and resolve to "/v1/mods".
        _base = new Uri(url.TrimEnd('/') + "/", UriKind.Absolute);
        _http = http ?? SharedHttp;
        _identity = identity;
    }

    /// <summary>This device's creator identity, loaded on first use.</summary>
    public CommunityIdentity Identity => _identity ??= CommunityIdentity.Shared();

    /// <summary>
    /// Until a creator id exists, SignatureHeaders returns null and signed calls go out without
    /// signature headers.
    /// </summary>
    public bool IsRegistered => Identity.CreatorId is not null;

    /// <summary>"812 KB", "3.4 MB": a download size a player reads.</summary>
    public static string SizeText(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
    };

    // ---- rockets ------------------------------------------------------------------------------

    public Task<CommunityCatalogPage> CatalogPageAsync(string sort, string? tag, string? search, string? cursor,
        string? automation = null, CancellationToken cancellationToken = default, string? modId = null) =>
        GetJsonAsync<CommunityCatalogPage>("v1/rockets" + Query(("sort", sort), ("tag", tag), ("q", search),
            ("cursor", cursor), ("automation", automation is "all" ? null : automation), ("mod", modId)), false, cancellationToken);

    /// <summary>
    /// A server-given preview address takes precedence: an absolute one replaces the base when
    /// combined in SendAsync, and a relative one resolves against it. The fallback path escapes the
    /// id so characters such as "/" or "?" cannot alter the route.
    /// </summary>
    public Task<byte[]> PreviewAsync(CommunityRocket rocket, CancellationToken cancellationToken = default) =>
        GetBytesAsync(rocket.PreviewUrl is { Length: > 0 } url ? url : $"v1/rockets/{Esc(rocket.Id)}/preview", cancellationToken);

    /// <summary>The rocket's craft, read as an import: automation arrives paused.</summary>
    public async Task<CraftBlueprint> DownloadCraftAsync(CommunityRocket rocket, CancellationToken cancellationToken = default)
    {
        var bytes = await GetBytesAsync(rocket.DownloadUrl is { Length: > 0 } url ? url : $"v1/rockets/{Esc(rocket.Id)}/download",
            cancellationToken).ConfigureAwait(false);
        // Checked before decoding, so a corrupted transfer fails with a retry message instead of a
        // decode error. A missing or empty expected hash skips the comparison.
        RequireSha256(bytes, rocket.BlueprintSha256);
        // The downloaded bytes are read as UTF-8 text before the codec parses them.
        return CraftBlueprintCodec.DecodeImported(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// Signed, but it does not call EnsureRegisteredAsync. An unregistered device sends it without
    /// signature headers.
    /// </summary>
    public async Task<CommunityUploadResult> SubmitAsync(CraftBlueprint craft, string title, IReadOnlyList<string> tags,
        string ticketId, byte[] previewPng, string? updateId = null, IReadOnlyList<string>? mods = null,
        string? description = null, CancellationToken cancellationToken = default)
    {
        // A null updateId or description becomes a JSON null, a null mods list becomes an empty
        // array, and the PNG travels as base64.
        var body = new JsonObject
        {
            ["ticketId"] = ticketId, ["title"] = title, ["tags"] = Strings(tags), ["updateId"] = updateId,
            ["mods"] = Strings(mods ?? []), ["description"] = description,
            ["craft"] = CraftBlueprintCodec.Encode(craft), ["preview"] = Convert.ToBase64String(previewPng),
        };
        return await SendJsonAsync<CommunityUploadResult>(HttpMethod.Post, "v1/rockets", body, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Signed only when the device is registered, so a player without a creator id can still
    /// report, unsigned.
    /// </summary>
    public Task ReportAsync(string rocketId, string reason, CancellationToken cancellationToken = default) =>
        SendJsonAsync<JsonNode>(HttpMethod.Post, $"v1/rockets/{Esc(rocketId)}/report", new JsonObject { ["reason"] = reason }, IsRegistered, cancellationToken);

    /// <summary>
    /// A DELETE with no body. It is signed so that only the owner's key can unpublish.
    /// </summary>
    public Task UnpublishAsync(string rocketId, CancellationToken cancellationToken = default) =>
        SendJsonAsync<JsonNode>(HttpMethod.Delete, $"v1/rockets/{Esc(rocketId)}", null, true, cancellationToken);

    /// <summary>
    /// Awaiting is needed here because a Task of List cannot be returned directly as a Task of
    /// IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<CommunityOwnedRocket>> MyRocketsAsync(CancellationToken cancellationToken = default) =>
        await GetJsonAsync<List<CommunityOwnedRocket>>("v1/me/rockets", true, cancellationToken).ConfigureAwait(false);

    // ---- mods ---------------------------------------------------------------------------------

    public Task<CommunityModPage> ModsPageAsync(string sort, string? tag, string? contains, string? search, string? cursor,
        CancellationToken cancellationToken = default) =>
        GetJsonAsync<CommunityModPage>("v1/mods" + Query(("sort", sort), ("tag", tag), ("contains", contains),
            ("q", search), ("cursor", cursor)), false, cancellationToken);

    public Task<CommunityMod> ModDetailAsync(string modId, CancellationToken cancellationToken = default) =>
        GetJsonAsync<CommunityMod>($"v1/mods/{Esc(modId)}", false, cancellationToken);

    public Task<byte[]> ModPreviewAsync(CommunityMod mod, CancellationToken cancellationToken = default) =>
        GetBytesAsync(mod.PreviewUrl is { Length: > 0 } url ? url : $"v1/mods/{Esc(mod.Id)}/preview", cancellationToken);

    /// <summary>The mod's archive and its SHA-256 (hex), checked against what the hub sent.</summary>
    public async Task<(byte[] Archive, string Sha256)> DownloadModAsync(string modId, CancellationToken cancellationToken = default)
    {
        // Calls SendAsync directly instead of GetBytesAsync because the response headers carry the
        // expected hash.
        using var response = await SendAsync(HttpMethod.Get, $"v1/mods/{Esc(modId)}/download", null, false, cancellationToken).ConfigureAwait(false);
        var archive = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // The limit is checked after the whole body has been read into memory. A larger archive is
        // rejected before it is hashed or returned.
        if (archive.LongLength > ImportPolicy.MaxModArchiveBytes)
            throw new CommunityException(Loc.T("The download is larger than a mod may be."));
        // If the header is absent, expected is null and RequireSha256 only computes and returns
        // the hash.
        var expected = response.Headers.TryGetValues("X-Content-Sha256", out var values) ? values.FirstOrDefault() : null;
        return (archive, RequireSha256(archive, expected));
    }

    /// <summary>Which of these package ids the Hangar already lists, and at what version.</summary>
    public async Task<IReadOnlyList<CommunityModLookup>> LookupModsAsync(IEnumerable<string> packageIds,
        CancellationToken cancellationToken = default) =>
        await SendJsonAsync<List<CommunityModLookup>>(HttpMethod.Post, "v1/mods/lookup",
            new JsonObject { ["ids"] = Strings(packageIds) }, false, cancellationToken).ConfigureAwait(false);

    public async Task<CommunityModUploadResult> SubmitModAsync(byte[] archive, CommunityModListing listing, string ticketId,
        byte[] previewPng, string? updateModId = null, CancellationToken cancellationToken = default)
    {
        // Checked before base64 encoding, which grows the payload by a third, and before any
        // network traffic.
        if (archive.LongLength > ImportPolicy.MaxModArchiveBytes)
            throw new CommunityException(Loc.F("A mod can be at most {0}.", SizeText(ImportPolicy.MaxModArchiveBytes)));
        // The listing is serialized with the same options that are used to read answers, so field
        // names stay camelCase.
        var body = new JsonObject
        {
            ["ticketId"] = ticketId, ["updateId"] = updateModId, ["listing"] = JsonSerializer.SerializeToNode(listing, Json),
            ["archive"] = Convert.ToBase64String(archive), ["preview"] = Convert.ToBase64String(previewPng),
        };
        return await SendJsonAsync<CommunityModUploadResult>(HttpMethod.Post, "v1/mods", body, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like ReportAsync, it is signed only when the device is registered.
    /// </summary>
    public Task ReportModAsync(string modId, string reason, CancellationToken cancellationToken = default) =>
        SendJsonAsync<JsonNode>(HttpMethod.Post, $"v1/mods/{Esc(modId)}/report", new JsonObject { ["reason"] = reason }, IsRegistered, cancellationToken);

    public Task UnpublishModAsync(string modId, CancellationToken cancellationToken = default) =>
        SendJsonAsync<JsonNode>(HttpMethod.Delete, $"v1/mods/{Esc(modId)}", null, true, cancellationToken);

    /// <summary>
    /// Awaited for the same List-to-IReadOnlyList conversion as MyRocketsAsync.
    /// </summary>
    public async Task<IReadOnlyList<CommunityOwnedMod>> MyModsAsync(CancellationToken cancellationToken = default) =>
        await GetJsonAsync<List<CommunityOwnedMod>>("v1/me/mods", true, cancellationToken).ConfigureAwait(false);

    // ---- uploads ------------------------------------------------------------------------------

    public async Task<CommunityUploadTicket> CreateUploadTicketAsync(IReadOnlyList<string> kinds, long maxTotalBytes,
        CancellationToken cancellationToken = default)
    {
        // Registers if needed and settles any pending key, so the signed ticket request carries
        // headers the server can verify.
        await EnsureRegisteredAsync(cancellationToken).ConfigureAwait(false);
        return await SendJsonAsync<CommunityUploadTicket>(HttpMethod.Post, "v1/upload-tickets",
            new JsonObject { ["kinds"] = Strings(kinds), ["maxBytes"] = maxTotalBytes }, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Where the player completes the human check for a ticket; a null address means it is done.</summary>
    public Task<CommunityVerification> VerificationUrlAsync(string ticketId, CancellationToken cancellationToken = default) =>
        GetJsonAsync<CommunityVerification>($"v1/upload-tickets/{Esc(ticketId)}/verification", true, cancellationToken);

    // ---- profile and identity -----------------------------------------------------------------

    public async Task<CommunityProfile> ProfileAsync(CancellationToken cancellationToken = default)
    {
        // Registration comes first because "v1/me" is meaningless without a creator id.
        await EnsureRegisteredAsync(cancellationToken).ConfigureAwait(false);
        return await GetJsonAsync<CommunityProfile>("v1/me", true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Submits the display name; answers the name the hub settled on.</summary>
    public async Task<string> SubmitDisplayNameAsync(string displayName, CancellationToken cancellationToken = default)
    {
        await EnsureRegisteredAsync(cancellationToken).ConfigureAwait(false);
        var answer = await SendJsonAsync<JsonObject>(HttpMethod.Put, "v1/me/name",
            new JsonObject { ["displayName"] = displayName }, true, cancellationToken).ConfigureAwait(false);
        // A missing "displayName" field becomes null and is reported as an unreadable answer.
        return answer["displayName"]?.GetValue<string>() ?? throw new CommunityException(Loc.T("The Hangar sent an unreadable answer."));
    }

    /// <summary>The profile a backed-up identity signs for, asked with that identity's key.</summary>
    public async Task<CommunityProfile> BackupProfileAsync(CommunityIdentity backup, CancellationToken cancellationToken = default)
    {
        // Without a creator id, SignatureHeaders would return null and the request would go out
        // unsigned.
        if (backup.CreatorId is null) throw new CommunityIdentityBackupException(Loc.T("This backup holds no Hangar profile."));
        // The backup is passed as the signer, so its key signs this one request. This client's own
        // identity is left unchanged.
        using var response = await SendAsync(HttpMethod.Get, "v1/me", null, true, cancellationToken, backup).ConfigureAwait(false);
        return await ReadJsonAsync<CommunityProfile>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Registers this device's key as a new creator and saves the creator id.</summary>
    public async Task RegisterAsync(CancellationToken cancellationToken = default)
    {
        var identity = Identity;
        var body = new JsonObject { ["publicKey"] = identity.PublicKeySpkiBase64(), ["displayName"] = identity.DisplayName };
        // Sent unsigned because no creator id exists yet; the public key is sent as base64 SPKI.
        var answer = await SendJsonAsync<JsonObject>(HttpMethod.Post, "v1/creators", body, false, cancellationToken).ConfigureAwait(false);
        var creatorId = answer["creatorId"]?.GetValue<string>() ?? throw new CommunityException(Loc.T("The Hangar sent an unreadable answer."));
        // The creator id is stored only after a readable answer. On any failure the identity stays
        // unregistered, and the next EnsureRegisteredAsync tries again.
        identity.CompleteRegistration(creatorId);
    }

    /// <summary>Replaces this creator's key: a new key is kept pending until the hub accepts it.</summary>
    public async Task ResetKeyAsync(CancellationToken cancellationToken = default)
    {
        // This also settles an older pending key first, so a new rotation never overwrites one
        // still in flight.
        await EnsureRegisteredAsync(cancellationToken).ConfigureAwait(false);
        Identity.BeginKeyRotation();
        // If this fails without a refusal, the pending key remains, and later owner calls offer it
        // again through EnsureRegisteredAsync.
        await SettlePendingKeyAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes a key change whose answer was lost: the pending key is offered again, signed by the
    /// current key and proven by the new one, and adopted once the hub accepts it.
    /// </summary>
    public async Task SettlePendingKeyAsync(CancellationToken cancellationToken = default)
    {
        var identity = Identity;
        var pending = identity.PendingKey;
        // Returns at once with no pending key or no creator id, which keeps this cheap to run
        // before every owner setup call.
        if (pending is null || identity.CreatorId is null) return;
        var publicKey = Convert.ToBase64String(pending.ExportSubjectPublicKeyInfo());
        // The proof is the new key's signature over the creator id, a newline and the new public
        // key, showing possession of it. The request itself is still signed with the current key.
        var proof = Convert.ToBase64String(CommunityIdentity.SignWith(pending, Encoding.UTF8.GetBytes(identity.CreatorId + "\n" + publicKey)));
        try
        {
            await SendJsonAsync<JsonNode>(HttpMethod.Post, "v1/me/key", new JsonObject { ["publicKey"] = publicKey, ["proof"] = proof },
                true, cancellationToken).ConfigureAwait(false);
        }
        catch (CommunityException refused) when (refused.StatusCode is >= 400 and < 500 and not 401 and not 429)
        {
            // The hub refused the key (not an unsigned call or a busy hub): the old key goes on signing.
            identity.AbandonKeyRotation();
            // Rethrown after abandoning the rotation so the caller still sees the server's
            // refusal.
            throw;
        }
        // Reached only when the server accepts. A 401, a 429, a 5xx or a network failure skips
        // both this line and the abandon, so the pending key is kept for a retry.
        identity.CompleteKeyRotation();
    }

    /// <summary>
    /// The headers that sign one request: the creator id, the time, and the key's signature over
    /// "METHOD\npath\ntime". Null before the device is registered.
    /// </summary>
    public IReadOnlyDictionary<string, string>? SignatureHeaders(string method, string path) => SignatureHeaders(Identity, method, path);

    /// <summary>
    /// The signed string is the uppercased method, the path with its query as SendAsync resolves
    /// it, and the time. For example, GET on "/api/v1/me" signs "GET\n/api/v1/me\n" followed by the
    /// seconds.
    /// </summary>
    static IReadOnlyDictionary<string, string>? SignatureHeaders(CommunityIdentity identity, string method, string path)
    {
        if (identity.CreatorId is null) return null;
        // Whole Unix seconds are formatted with the invariant culture, so the digits do not depend
        // on the player's locale.
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var signature = identity.Sign(Encoding.UTF8.GetBytes($"{method.ToUpperInvariant()}\n{path}\n{time}"));
        return new Dictionary<string, string>
        {
            ["X-Creator-Id"] = identity.CreatorId, ["X-Timestamp"] = time, ["X-Signature"] = Convert.ToBase64String(signature),
        };
    }

    // ---- transport ----------------------------------------------------------------------------

    async Task EnsureRegisteredAsync(CancellationToken cancellationToken)
    {
        // Registration must come first: SettlePendingKeyAsync does nothing without a creator id.
        if (!IsRegistered) await RegisterAsync(cancellationToken).ConfigureAwait(false);
        await SettlePendingKeyAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<T> GetJsonAsync<T>(string path, bool signed, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, signed, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    async Task<byte[]> GetBytesAsync(string pathOrUrl, CancellationToken cancellationToken)
    {
        // Always unsigned, since the callers fetch previews and crafts, possibly from server-given
        // absolute addresses.
        using var response = await SendAsync(HttpMethod.Get, pathOrUrl, null, false, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<T> SendJsonAsync<T>(HttpMethod method, string path, JsonNode? body, bool signed, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, path, body, signed, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// signer is only used to sign with an identity other than this client's, as BackupProfileAsync
    /// does.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string pathOrUrl, JsonNode? body, bool signed,
        CancellationToken cancellationToken, CommunityIdentity? signer = null)
    {
        // An absolute pathOrUrl replaces the base entirely; a relative one is appended to the base
        // path.
        var uri = new Uri(_base, pathOrUrl);
        using var request = new HttpRequestMessage(method, uri);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // The signature covers uri.PathAndQuery after resolution, which includes the base path,
        // the escaping and the query, rather than the raw argument.
        if (signed && SignatureHeaders(signer ?? Identity, method.Method, uri.PathAndQuery) is { } headers)
            foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpResponseMessage response;
        try
        {
            // The request is disposed when this method returns; the response is not and is handed
            // on.
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new CommunityException(Loc.F("Could not reach the Community Hangar: {0}", ex.Message));
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new CommunityException(Loc.F("The Community Hangar did not answer in time: {0}", ex.Message));
        }
        // Success responses are returned open; every caller wraps them in using.
        if (response.IsSuccessStatusCode) return response;
        // Error responses are disposed here after their body has been read for a message.
        using (response)
        {
            string? message = null, code = null;
            try
            {
                // The body is read as a JSON object with optional "error" and "code" strings.
                // Non-JSON or differently shaped bodies leave both null.
                if (JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) is JsonObject error)
                {
                    message = error["error"]?.GetValue<string>();
                    code = error["code"]?.GetValue<string>();
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
            // Without a server message, a generic text with the status (for example "(503)") is
            // used. The status and code are attached so callers can filter on them, as
            // SettlePendingKeyAsync does.
            throw new CommunityException(message ?? Loc.F("The Community Hangar refused the request ({0}).", (int)response.StatusCode),
                (int)response.StatusCode, code);
        }
    }

    static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty body is parsed as "null". A null result is accepted only when T is
            // JsonNode, used by calls whose answer is ignored. Any other type throws, which is
            // reported as unreadable.
            return JsonSerializer.Deserialize<T>(text.Length == 0 ? "null" : text, Json)
                ?? (typeof(T) == typeof(JsonNode) ? default! : throw new JsonException("empty answer"));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // A NotSupportedException from a type the serializer cannot handle is also reported as
            // an unreadable answer.
            throw new CommunityException(Loc.T("The Hangar sent an unreadable answer."), (int)response.StatusCode);
        }
    }

    /// <summary>The bytes' SHA-256 (hex); throws when the hub named another.</summary>
    static string RequireSha256(byte[] bytes, string? expected)
    {
        // The hash is lowercase hex, which is also the form DownloadModAsync returns.
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        // The comparison ignores case so an uppercase digest from the server still matches.
        if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new CommunityException(Loc.T("The download was damaged on the way. Try again."));
        return actual;
    }

    /// <summary>
    /// Escapes a single path segment, so a "/" in an id becomes "%2F" instead of starting a new
    /// segment.
    /// </summary>
    static string Esc(string segment) => Uri.EscapeDataString(segment);

    static JsonArray Strings(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    static string Query(params (string Key, string? Value)[] pairs)
    {
        // Null and empty values are dropped and keys are left unescaped. With sort "new", no tag
        // and q "moon base", the result is "?sort=new&q=moon%20base".
        var parts = pairs.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!));
        var query = string.Join("&", parts);
        // With no values left, returns an empty string so no stray "?" is appended to the path.
        return query.Length == 0 ? "" : "?" + query;
    }
}
