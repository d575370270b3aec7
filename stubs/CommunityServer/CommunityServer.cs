// STAND-IN for the Community Hangar server (the public community API the game's CommunityClient
// talks to), which cannot be had here. It serves the same routes over HttpListener on 127.0.0.1,
// keeps everything (creators, uploads, reports) in memory, and checks the creators' request
// signatures. Uploads are published at once: there is no moderation, no human check beyond
// visiting the verification address, and nothing survives a restart.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleZa.Stubs;

public sealed class CommunityServer : IDisposable
{
    const int PageSize = 24;
    readonly HttpListener _listener = new();
    readonly object _gate = new();
    readonly Dictionary<string, Creator> _creators = new();
    readonly Dictionary<string, Ticket> _tickets = new();
    readonly List<Rocket> _rockets = new();
    readonly List<Mod> _mods = new();
    int _next;

    sealed class Creator { public required string Id, Name, Key, CreatedAt; }
    sealed class Ticket { public required string Id, CreatorId; public bool Verified, Consumed; }
    sealed class Rocket
    {
        public required string Id, CreatorId, Title, Craft, CreatedAt; public required byte[] Preview;
        public required JsonArray Tags, Mods; public string? Description; public string Status = "published";
        public int Version = 1, Downloads, Reports;
    }
    sealed class Mod
    {
        public required string Id, CreatorId, PackageId, Version, Name, Author; public required byte[] Archive, Preview;
        public required JsonObject Listing, Contents; public string Status = "published", CreatedAt = "";
        public int VersionNumber = 1, Downloads, Reports; public List<(string Version, string Notes)> History = new();
    }

    public CommunityServer(int port) => BaseUrl = $"http://127.0.0.1:{port}/";

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public void Dispose() { if (_listener.IsListening) _listener.Stop(); _listener.Close(); }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var (status, body, type, headers) = Route(context.Request);
            response.StatusCode = status;
            response.ContentType = type;
            foreach (var (name, value) in headers) response.Headers[name] = value;
            response.OutputStream.Write(body);
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(new JsonObject { ["error"] = ex.Message }.ToJsonString()));
        }
        finally { response.Close(); }
    }

    record struct Reply(int Status, byte[] Body, string Type, Dictionary<string, string> Headers);

    static Reply Json(JsonNode node, int status = 200) => new(status, Encoding.UTF8.GetBytes(node.ToJsonString()), "application/json", new());
    static Reply Error(int status, string message, string? code = null) => Json(new JsonObject { ["error"] = message, ["code"] = code }, status);
    static Reply Bytes(byte[] bytes, string type) => new(200, bytes, type, new());

    Reply Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var method = request.HttpMethod;
        var query = request.QueryString;
        JsonObject? body = null;
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }
        lock (_gate)
        {
            var caller = Caller(request);
            switch (method, path)
            {
                case ("POST", ["v1", "creators"]): return Register(body!);
                case ("GET", ["verify", var ticket]): return Verify(ticket);
                case ("POST", ["v1", "rockets"]): return caller is null ? Unsigned() : UploadRocket(caller, body!);
                case ("GET", ["v1", "rockets"]): return ListRockets(query);
                case ("GET", ["v1", "rockets", var id, "preview"]): return FindRocket(id) is { } r ? Bytes(r.Preview, "image/png") : Missing();
                case ("GET", ["v1", "rockets", var id, "download"]):
                    if (FindRocket(id) is not { } rocket) return Missing();
                    rocket.Downloads++;
                    return Bytes(Encoding.UTF8.GetBytes(rocket.Craft), "application/json");
                case ("POST", ["v1", "rockets", var id, "report"]):
                    if (FindRocket(id) is not { } reported) return Missing();
                    reported.Reports++;
                    return Json(new JsonObject());
                case ("DELETE", ["v1", "rockets", var id]):
                    if (caller is null) return Unsigned();
                    if (FindRocket(id) is not { } own || own.CreatorId != caller.Id) return Error(403, "Only the creator can unpublish this.");
                    own.Status = "unpublished";
                    return Json(new JsonObject());
                case ("GET", ["v1", "me", "rockets"]):
                    return caller is null ? Unsigned() : Json(new JsonArray(_rockets.Where(r => r.CreatorId == caller.Id).Select(OwnedRocketJson).ToArray()));
                case ("POST", ["v1", "mods", "lookup"]): return Lookup(body!);
                case ("POST", ["v1", "mods"]): return caller is null ? Unsigned() : UploadMod(caller, body!);
                case ("GET", ["v1", "mods"]): return ListMods(query);
                case ("GET", ["v1", "mods", var id]): return FindMod(id) is { } m ? Json(ModJson(m)) : Missing();
                case ("GET", ["v1", "mods", var id, "preview"]): return FindMod(id) is { } mp ? Bytes(mp.Preview, "image/png") : Missing();
                case ("GET", ["v1", "mods", var id, "download"]):
                    if (FindMod(id) is not { } mod) return Missing();
                    mod.Downloads++;
                    var reply = Bytes(mod.Archive, "application/zip");
                    reply.Headers["X-Content-Sha256"] = Sha(mod.Archive);
                    return reply;
                case ("POST", ["v1", "mods", var id, "report"]):
                    if (FindMod(id) is not { } reportedMod) return Missing();
                    reportedMod.Reports++;
                    return Json(new JsonObject());
                case ("DELETE", ["v1", "mods", var id]):
                    if (caller is null) return Unsigned();
                    if (FindMod(id) is not { } ownMod || ownMod.CreatorId != caller.Id) return Error(403, "Only the creator can unpublish this.");
                    ownMod.Status = "unpublished";
                    return Json(new JsonObject());
                case ("GET", ["v1", "me", "mods"]):
                    return caller is null ? Unsigned() : Json(new JsonArray(_mods.Where(m => m.CreatorId == caller.Id).Select(OwnedModJson).ToArray()));
                case ("GET", ["v1", "me"]): return caller is null ? Unsigned() : Json(ProfileJson(caller));
                case ("PUT", ["v1", "me", "name"]):
                    if (caller is null) return Unsigned();
                    var name = (body?["displayName"]?.GetValue<string>() ?? "").Trim();
                    if (name.Length is 0 or > 32) return Error(400, "A name must be 1 to 32 characters.", "bad_name");
                    caller.Name = name;
                    return Json(new JsonObject { ["displayName"] = name });
                case ("POST", ["v1", "me", "key"]): return caller is null ? Unsigned() : RotateKey(caller, body!);
                case ("POST", ["v1", "upload-tickets"]):
                    if (caller is null) return Unsigned();
                    var ticketId = NewId("t");
                    _tickets[ticketId] = new Ticket { Id = ticketId, CreatorId = caller.Id };
                    return Json(new JsonObject { ["ticketId"] = ticketId });
                case ("GET", ["v1", "upload-tickets", var ticketOf, "verification"]):
                    if (caller is null) return Unsigned();
                    if (!_tickets.TryGetValue(ticketOf, out var t) || t.CreatorId != caller.Id) return Missing();
                    return Json(new JsonObject { ["browserUrl"] = t.Verified ? null : BaseUrl + "verify/" + Uri.EscapeDataString(t.Id) });
                default: return Missing();
            }
        }
    }

    static Reply Missing() => Error(404, "Not found.", "not_found");
    static Reply Unsigned() => Error(401, "This request needs a signed creator identity.", "unsigned");

    string NewId(string prefix) => $"{prefix}{++_next:x6}";
    static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>The creator whose key signed "METHOD\nraw path\ntime" within five minutes, or null.</summary>
    Creator? Caller(HttpListenerRequest request)
    {
        var id = request.Headers["X-Creator-Id"];
        var time = request.Headers["X-Timestamp"];
        var signature = request.Headers["X-Signature"];
        if (id is null || time is null || signature is null || !_creators.TryGetValue(id, out var creator)) return null;
        if (!long.TryParse(time, out var seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300) return null;
        var message = Encoding.UTF8.GetBytes($"{request.HttpMethod}\n{request.RawUrl}\n{time}");
        try { return Verifies(creator.Key, message, Convert.FromBase64String(signature)) ? creator : null; }
        catch (FormatException) { return null; }
    }

    static bool Verifies(string spkiBase64, byte[] message, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    Reply Register(JsonObject body)
    {
        var key = body["publicKey"]?.GetValue<string>();
        if (string.IsNullOrEmpty(key)) return Error(400, "A public key is required.", "bad_key");
        try { using var probe = ECDsa.Create(); probe.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _); }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return Error(400, "The public key is not readable.", "bad_key"); }
        var creator = new Creator { Id = NewId("c"), Name = body["displayName"]?.GetValue<string>() ?? "Rocket Builder", Key = key, CreatedAt = Now() };
        _creators[creator.Id] = creator;
        return Json(new JsonObject { ["creatorId"] = creator.Id });
    }

    Reply RotateKey(Creator caller, JsonObject body)
    {
        var key = body["publicKey"]?.GetValue<string>() ?? "";
        var proof = body["proof"]?.GetValue<string>() ?? "";
        try
        {
            if (!Verifies(key, Encoding.UTF8.GetBytes(caller.Id + "\n" + key), Convert.FromBase64String(proof)))
                return Error(400, "The new key did not prove itself.", "bad_proof");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return Error(400, "The new key is not readable.", "bad_key"); }
        if (_creators.Values.Any(c => c.Key == key)) return Error(409, "That key already signs for a creator.", "key_taken");
        caller.Key = key;
        return Json(new JsonObject());
    }

    Reply Verify(string ticketId)
    {
        if (!_tickets.TryGetValue(ticketId, out var ticket)) return Missing();
        ticket.Verified = true;
        return new(200, Encoding.UTF8.GetBytes("<html><body>Check complete. Return to the game.</body></html>"), "text/html", new());
    }

    /// <summary>An upload spends the caller's unspent ticket; a second upload on it is refused with 403.</summary>
    Reply? SpendTicket(Creator caller, JsonObject body)
    {
        var id = body["ticketId"]?.GetValue<string>() ?? "";
        if (!_tickets.TryGetValue(id, out var ticket) || ticket.CreatorId != caller.Id) return Error(403, "The upload ticket is not valid.", "bad_ticket");
        if (ticket.Consumed) return Error(403, "The upload ticket was already used.", "ticket_used");
        ticket.Consumed = true;
        return null;
    }

    Rocket? FindRocket(string id) => _rockets.FirstOrDefault(r => r.Id == id && r.Status == "published");
    Mod? FindMod(string id) => _mods.FirstOrDefault(m => m.Id == id && m.Status == "published");

    Reply UploadRocket(Creator caller, JsonObject body)
    {
        var craft = body["craft"]?.GetValue<string>();
        var title = (body["title"]?.GetValue<string>() ?? "").Trim();
        if (string.IsNullOrEmpty(craft) || JsonNode.Parse(craft) is not JsonObject) return Error(400, "The rocket is not readable.", "bad_craft");
        if (title.Length == 0) return Error(400, "A title is required.", "bad_title");
        if (SpendTicket(caller, body) is { } refused) return refused;
        var preview = Convert.FromBase64String(body["preview"]?.GetValue<string>() ?? "");
        var tags = body["tags"]?.DeepClone() as JsonArray ?? new JsonArray();
        var mods = body["mods"]?.DeepClone() as JsonArray ?? new JsonArray();
        var updateId = body["updateId"]?.GetValue<string>();
        var rocket = updateId is null ? null : _rockets.FirstOrDefault(r => r.Id == updateId && r.CreatorId == caller.Id);
        if (updateId is not null && rocket is null) return Error(404, "There is no rocket of yours to update.", "not_found");
        if (rocket is null)
        {
            rocket = new Rocket { Id = NewId("r"), CreatorId = caller.Id, Title = title, Craft = craft, Preview = preview, Tags = tags, Mods = mods, CreatedAt = Now() };
            _rockets.Add(rocket);
        }
        else
        {
            rocket.Title = title; rocket.Craft = craft; rocket.Preview = preview; rocket.Tags = tags; rocket.Mods = mods;
            rocket.Version++; rocket.Status = "published";
        }
        rocket.Description = body["description"]?.GetValue<string>();
        return Json(new JsonObject { ["rocketId"] = rocket.Id, ["versionId"] = $"{rocket.Id}-v{rocket.Version}", ["status"] = rocket.Status });
    }

    static bool HasProgram(Rocket r) => JsonNode.Parse(r.Craft)?["flightProgram"] is JsonObject;

    Reply ListRockets(System.Collections.Specialized.NameValueCollection query)
    {
        IEnumerable<Rocket> items = _rockets.Where(r => r.Status == "published");
        if (query["tag"] is { } tag) items = items.Where(r => r.Tags.Any(t => t?.GetValue<string>() == tag));
        if (query["q"] is { } q) items = items.Where(r => r.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (r.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        if (query["automation"] is { } automation) items = items.Where(r => HasProgram(r) == (automation == "programmed"));
        if (query["mod"] is { } mod) items = items.Where(r => r.Mods.Any(m => m?.GetValue<string>() == mod));
        items = query["sort"] == "new" ? items.Reverse() : items.OrderByDescending(r => r.Downloads);
        return Page(items.Select(RocketJson).ToList(), query["cursor"]);
    }

    static Reply Page(List<JsonObject> all, string? cursor)
    {
        var start = int.TryParse(cursor, out var c) ? Math.Max(c, 0) : 0;
        var items = new JsonArray(all.Skip(start).Take(PageSize).ToArray<JsonNode?>());
        return Json(new JsonObject { ["items"] = items, ["nextCursor"] = start + PageSize < all.Count ? (start + PageSize).ToString() : null });
    }

    JsonObject RocketJson(Rocket r)
    {
        var craft = JsonNode.Parse(r.Craft) as JsonObject;
        var dependencies = new JsonArray();
        foreach (var id in r.Mods.Select(m => m?.GetValue<string>()))
        {
            var mod = _mods.LastOrDefault(m => m.PackageId == id && m.Status == "published");
            dependencies.Add(new JsonObject
            {
                ["packageId"] = id, ["modId"] = mod?.Id, ["title"] = mod?.Name ?? id, ["version"] = mod?.Version ?? "", ["bundled"] = false,
            });
        }
        return new JsonObject
        {
            ["id"] = r.Id, ["versionId"] = $"{r.Id}-v{r.Version}", ["creatorId"] = r.CreatorId, ["title"] = r.Title,
            ["authorName"] = _creators[r.CreatorId].Name, ["tags"] = r.Tags.DeepClone(),
            ["partCount"] = (craft?["parts"] as JsonArray)?.Count ?? 0, ["widthCells"] = CellsAcross(craft, "x", "width"), ["heightCells"] = CellsAcross(craft, "y", "height"),
            ["downloads"] = r.Downloads, ["previewUrl"] = $"v1/rockets/{r.Id}/preview", ["downloadUrl"] = $"v1/rockets/{r.Id}/download",
            ["blueprintSha256"] = Sha(Encoding.UTF8.GetBytes(r.Craft)), ["previewSha256"] = Sha(r.Preview),
            ["featured"] = false, ["hasFlightProgram"] = HasProgram(r), ["description"] = r.Description, ["dependencies"] = dependencies,
        };
    }

    /// <summary>
    /// How many 0.2 m cells the craft's parts span along one axis: from each part's cell and its size in
    /// metres (turned a quarter when its rotation is odd); a part with no size written spans one cell.
    /// </summary>
    static long CellsAcross(JsonObject? craft, string cellKey, string sizeKey)
    {
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        foreach (var part in (craft?["parts"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var turned = ((part["rotation"]?.GetValue<int>() ?? 0) & 1) != 0;
            var size = part[turned ? (sizeKey == "width" ? "height" : "width") : sizeKey]?.GetValue<double>() ?? 0.2;
            var start = (part[cellKey]?.GetValue<long>() ?? 0) * 0.2;
            low = Math.Min(low, start);
            high = Math.Max(high, start + size);
        }
        return high > low ? (long)Math.Ceiling((high - low) / 0.2 - 1e-9) : 0;
    }

    JsonObject OwnedRocketJson(Rocket r) => new()
    {
        ["id"] = r.Id, ["versionId"] = $"{r.Id}-v{r.Version}", ["title"] = r.Title, ["status"] = r.Status == "published" ? "approved" : r.Status,
        ["reviewReason"] = "", ["downloads"] = r.Downloads, ["submittedAt"] = r.CreatedAt, ["rocketStatus"] = r.Status,
        ["versionNumber"] = r.Version, ["hasFlightProgram"] = HasProgram(r),
    };

    JsonObject ProfileJson(Creator c) => new()
    {
        ["creatorId"] = c.Id, ["displayName"] = c.Name, ["createdAt"] = c.CreatedAt,
        ["rocketCount"] = _rockets.Count(r => r.CreatorId == c.Id && r.Status == "published"),
        ["modCount"] = _mods.Count(m => m.CreatorId == c.Id && m.Status == "published"),
    };

    Reply UploadMod(Creator caller, JsonObject body)
    {
        byte[] archive;
        try { archive = Convert.FromBase64String(body["archive"]?.GetValue<string>() ?? ""); }
        catch (FormatException) { return Error(400, "The mod archive is not readable.", "bad_archive"); }
        if (ReadManifest(archive) is not var (manifest, contents)) return Error(400, "The archive holds no readable mod.json.", "bad_archive");
        var packageId = manifest["id"]?.GetValue<string>();
        var version = manifest["version"]?.GetValue<string>();
        if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(version)) return Error(400, "mod.json needs an id and a version.", "bad_archive");
        var updateId = body["updateId"]?.GetValue<string>();
        var mod = updateId is null ? null : _mods.FirstOrDefault(m => m.Id == updateId && m.CreatorId == caller.Id);
        if (updateId is not null && mod is null) return Error(404, "There is no mod of yours to update.", "not_found");
        if (mod is null && _mods.Any(m => m.PackageId == packageId && m.CreatorId != caller.Id && m.Status == "published"))
            return Error(409, $"Another creator already shares a mod with the id \"{packageId}\".", "id_taken");
        if (mod is not null && mod.PackageId != packageId) return Error(400, "An update must keep the mod's id.", "id_changed");
        if (SpendTicket(caller, body) is { } refused) return refused;
        var listing = body["listing"]?.DeepClone() as JsonObject ?? new JsonObject();
        var preview = Convert.FromBase64String(body["preview"]?.GetValue<string>() ?? "");
        var name = manifest["name"]?.GetValue<string>() ?? packageId;
        var author = manifest["author"]?.GetValue<string>() ?? "";
        if (mod is null)
        {
            mod = new Mod
            {
                Id = NewId("m"), CreatorId = caller.Id, PackageId = packageId, Version = version, Name = name, Author = author,
                Archive = archive, Preview = preview, Listing = listing, Contents = contents, CreatedAt = Now(),
            };
            _mods.Add(mod);
        }
        else
        {
            mod.History.Add((mod.Version, mod.Listing["notes"]?.GetValue<string>() ?? ""));
            mod.Version = version; mod.Name = name; mod.Author = author; mod.Archive = archive; mod.Preview = preview;
            mod.Listing = listing; mod.Contents = contents; mod.VersionNumber++; mod.Status = "published";
        }
        return Json(new JsonObject { ["modId"] = mod.Id, ["versionId"] = $"{mod.Id}-v{mod.VersionNumber}", ["version"] = version, ["status"] = mod.Status });
    }

    /// <summary>mod.json (at the root or under one wrapper folder) and what the mod holds, by folder.</summary>
    static (JsonObject Manifest, JsonObject Contents)? ReadManifest(byte[] archive)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(e => e.FullName == "mod.json")
                ?? zip.Entries.FirstOrDefault(e => e.FullName.Count(c => c == '/') == 1 && e.FullName.EndsWith("/mod.json"));
            if (entry is null) return null;
            var prefix = entry.FullName[..^"mod.json".Length];
            using var stream = entry.Open();
            if (JsonNode.Parse(stream) is not JsonObject manifest) return null;
            int Count(string folder, string file) => zip.Entries.Count(e => e.FullName.StartsWith(prefix + folder + "/") && e.Name == file);
            var contents = new JsonObject
            {
                ["parts"] = Count("parts", "part.json"), ["bodies"] = Count("bodies", "body.json"), ["structures"] = Count("structures", "structure.json"),
                ["presets"] = Count("presets", "preset.json"), ["skins"] = Count("skins", "skin.json"), ["styles"] = Count("appearance", "style.json"),
                ["asteroids"] = Count("asteroids", "asteroid.json"), ["systems"] = Count("systems", "system.json"), ["hud"] = Count("hud", "window.json"),
                ["images"] = zip.Entries.Count(e => e.FullName.StartsWith(prefix + "images/")),
                ["shaders"] = zip.Entries.Count(e => e.FullName.StartsWith(prefix + "shaders/")),
                ["deepSky"] = zip.Entries.Count(e => e.FullName.StartsWith(prefix + "deepsky/")),
                ["replacesSolarSystem"] = manifest["replaceSolarSystem"]?.GetValue<bool>() ?? false,
                ["galaxy"] = manifest["galaxy"] is JsonValue g && g.TryGetValue(out string? galaxy) ? galaxy : manifest["galaxy"] is null ? "stock" : "procedural",
            };
            return (manifest, contents);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }

    Reply ListMods(System.Collections.Specialized.NameValueCollection query)
    {
        IEnumerable<Mod> items = _mods.Where(m => m.Status == "published");
        if (query["tag"] is { } tag) items = items.Where(m => (m.Listing["tags"] as JsonArray)?.Any(t => t?.GetValue<string>() == tag) == true);
        if (query["contains"] is { } kind) items = items.Where(m => m.Contents[kind] is JsonValue v && v.TryGetValue(out int n) && n > 0);
        if (query["q"] is { } q) items = items.Where(m => m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (m.Listing["title"]?.GetValue<string>() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        items = query["sort"] == "new" ? items.Reverse() : items.OrderByDescending(m => m.Downloads);
        return Page(items.Select(ModJson).ToList(), query["cursor"]);
    }

    JsonObject ModJson(Mod m)
    {
        var history = new JsonArray();
        foreach (var (version, notes) in m.History) history.Add(new JsonObject { ["item1"] = version, ["item2"] = notes });
        return new JsonObject
        {
            ["id"] = m.Id, ["versionId"] = $"{m.Id}-v{m.VersionNumber}", ["creatorId"] = m.CreatorId, ["packageId"] = m.PackageId,
            ["version"] = m.Version, ["title"] = m.Listing["title"]?.GetValue<string>() ?? m.Name, ["authorName"] = _creators[m.CreatorId].Name,
            ["summary"] = m.Listing["summary"]?.GetValue<string>() ?? "", ["tags"] = m.Listing["tags"]?.DeepClone() ?? new JsonArray(),
            ["contents"] = m.Contents.DeepClone(), ["archiveBytes"] = m.Archive.LongLength, ["downloads"] = m.Downloads, ["featured"] = false,
            ["previewUrl"] = $"v1/mods/{m.Id}/preview", ["downloadUrl"] = $"v1/mods/{m.Id}/download", ["archiveSha256"] = Sha(m.Archive),
            ["previewSha256"] = Sha(m.Preview), ["rocketCount"] = RocketsUsing(m),
            ["description"] = m.Listing["description"]?.GetValue<string>(), ["notes"] = m.Listing["notes"]?.GetValue<string>(),
            ["history"] = history, ["packageAuthor"] = m.Author,
        };
    }

    /// <summary>The shared rockets that depend on the mod.</summary>
    int RocketsUsing(Mod m) => _rockets.Count(r => r.Status == "published" && r.Mods.Any(x => x?.GetValue<string>() == m.PackageId));

    JsonObject OwnedModJson(Mod m) => new()
    {
        ["id"] = m.Id, ["versionId"] = $"{m.Id}-v{m.VersionNumber}", ["packageId"] = m.PackageId, ["version"] = m.Version,
        ["title"] = m.Listing["title"]?.GetValue<string>() ?? m.Name, ["status"] = m.Status == "published" ? "approved" : m.Status,
        ["modStatus"] = m.Status, ["reviewReason"] = null, ["downloads"] = m.Downloads, ["submittedAt"] = m.CreatedAt,
        ["versionNumber"] = m.VersionNumber, ["rocketCount"] = RocketsUsing(m),
    };

    Reply Lookup(JsonObject body)
    {
        var result = new JsonArray();
        foreach (var id in (body["ids"] as JsonArray ?? new JsonArray()).Select(n => n?.GetValue<string>()).Distinct())
            if (_mods.LastOrDefault(m => m.PackageId == id && m.Status == "published") is { } mod)
                result.Add(new JsonObject { ["packageId"] = id, ["modId"] = mod.Id, ["title"] = mod.Name, ["version"] = mod.Version, ["bundled"] = false });
        return Json(result);
    }
}
