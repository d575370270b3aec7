/*
 * Defines the multiplayer protocol's message-type names and size limits, plus the static helpers
 * that build and read its JSON messages. An outgoing message starts from Message, which tags its
 * type under "t", and Write helpers add teleport destinations, orbits, flight programs, program
 * logs, cheats and colony sharing; the matching Read helpers decode them. Readers use the guarded
 * accessors Str, OptStr, Num, Int and Bool, which return a fallback rather than throw on missing
 * or wrongly typed fields, and the larger decoders return null or an error text for malformed or
 * oversized input. Pack and Unpack carry large text as Base64 of Deflate data, and Unpack caps the
 * inflated size. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

public static class NetProtocol
{
    /// <summary>
    /// Protocol number compared against a host's announced value in JoinRejectReason.
    /// </summary>
    public const int Version = 83;
    /// <summary>
    /// Matches the output of EvaDraftBaseKey: a SHA-256 digest is 32 bytes, which
    /// Convert.ToHexString renders as 64 characters.
    /// </summary>
    public const int EvaDraftBaseKeyLength = 64;
    public const string Hello = "hello";
    public const string PreviousJoinField = "previousJoin";
    public const string JoinTimingField = "timing";
    public const string JoinProgress = "join_progress";
    public const string Welcome = "welcome";
    public const string RoomShared = "room_shared";
    public const string Reject = "reject";
    public const string Clock = "clock";
    public const string Motion = "motion";
    public const string VesselAdded = "vessel_added";
    public const string ArtRequest = "art_request";
    public const string Art = "art";
    public const string FlagPicture = "flag_picture";
    public const string VesselRemoved = "vessel_removed";
    public const string LeaseChanged = "lease_changed";
    public const string Launch = "launch";
    public const string LaunchResult = "launch_result";
    public const string ProgramLog = "program_log";
    public const int MaxProgramLogEntries = 64;
    /// <summary>
    /// Derived from MaxProgramParameters: 256 * 4 = 1024 characters per log text.
    /// </summary>
    public const int MaxProgramLogText = NetProtocol.MaxProgramParameters * 4;
    public const string Warp = "warp";
    public const string PeerJoined = "peer_joined";
    public const string PeerLeft = "peer_left";
    public const string Bye = "bye";
    public const string Lease = "lease";
    public const string LeaseResult = "lease_result";
    public const string ControlRequest = "control_request";
    public const string ControlPrompt = "control_prompt";
    public const string ControlAnswer = "control_answer";
    public const string ControlResult = "control_result";
    public const string ModRequest = "mod_request";
    public const string ModBundle = "mod_bundle";
    public const string ModError = "mod_error";
    public const string VesselOperation = "vessel_operation";
    public const string VesselOperationResult = "vessel_operation_result";
    public const string WorldItems = "world_items";
    public const string RockThrown = "rock_thrown";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Fx = "fx";
    public const string ClockAck = "cack";
    public const string Solid = "solid";
    public const string Rename = "rename";
    public const string VesselAppearance = "vessel_appearance";
    public const string PeerRenamed = "peer_renamed";
    public const string Rules = "rules";
    public const string CoHost = "cohost";
    public const string Admin = "admin";
    public const string Cheats = "cheats";
    public const string ColonySharing = "colony_sharing";
    public const string CraftLock = "craft_lock";
    public const string CommClosed = "comm_closed";
    public const string CraftOwners = "craft_owners";
    public const string Teleport = "teleport";
    public const string BlowUp = "blowup";
    public const string Freeze = "freeze";
    public const string Sync = "sync";
    public const string Mark = "mark";
    public const string Notice = "notice";
    public const string Chat = "chat";
    public const string Strike = "strike";
    public const string ChatHistory = "chat_history";
    public const string ServerLog = "server_log";
    public const string BanList = "ban_list";
    public const string BugReportRequest = "bug_report_request";
    public const string BugReportReply = "bug_report_reply";
    public const string RocketsRequest = "rockets_request";
    public const string Rockets = "rockets";
    public const string RocketGet = "rocket_get";
    public const string RocketCode = "rocket_code";
    public const string RocketPut = "rocket_put";
    public const string RocketDelete = "rocket_delete";
    public const string RocketResult = "rocket_result";
    internal const string Packet = "packet_v8";
    internal const string BulkFrame = "bulk";
    public const string HostPeerId = "host";
    /// <summary>
    /// Counts characters, not bytes, because Unpack checks the length of the decoded text.
    /// </summary>
    public const int MaxUnpackedChars = 256 * 1024 * 1024;
    public const int MaxProgramChars = 1024 * 1024;
    public const int MaxProgramParameters = 256;

    public static string EvaDraftBaseKey(string wireCode)
    {
        // Hashes the UTF-8 bytes of wireCode and returns the digest as uppercase hex, so the same
        // code always yields the same 64-character key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(wireCode)));
    }

    public static JsonObject Message(string type)
    {
        // Every message carries its type under "t", which TypeOf reads back.
        var o = new JsonObject(); o["t"] = type; return o;
    }

    public static string JoinVersionMismatchReason(
        string code, int hostVersion, int guestVersion)
    {
        // The first sentence names the version axis: "protocol" selects protocol wording, and any
        // other code gets save-format wording.
        var axis = code == "protocol"
            ? Loc.F("This session speaks protocol {0}; your build speaks {1}.",
                hostVersion, guestVersion)
            : Loc.F("This session uses save format {0}; your build uses {1}.",
                hostVersion, guestVersion);
        // If either version is unknown (zero or negative), no side can be blamed. Otherwise the
        // older side is told to update: host 80 and guest 83 produces "Ask the host to update the
        // game."
        var advice = hostVersion <= 0 || guestVersion <= 0
            ? Loc.T("Both players need the same game version.")
            : hostVersion < guestVersion
                ? Loc.T("Ask the host to update the game.")
                : Loc.T("Update your game.");
        return axis + " " + advice;
    }

    public static string? JoinRejectReason(JsonObject rejection)
    {
        // Both fields go through Str, so a missing or non-string value becomes an empty string
        // instead of throwing.
        var reason = Str(rejection, "reason");
        var code = Str(rejection, "code");
        if (code != "protocol" && code != "schema")
        {
            // Do not translate game names or arbitrary messages.
            return Loc.Show(reason);
        }

        // A missing version is recovered from the reason's text prefix.
        int hostVersion = Int(rejection, code, -1);
        if (hostVersion <= 0)
        {
            var prefix = code == "protocol"
                ? "This session speaks protocol "
                : "This session uses save format ";
            // Parsing the prefix only works when the reason uses exactly the English wording that
            // JoinVersionMismatchReason's format strings start with.
            if (!reason.StartsWith(prefix, StringComparison.Ordinal))
            {
                // This host did not announce a known version axis.
                return Loc.Show(reason);
            }
            // The number ends at the first semicolon after the prefix. Example: "This session
            // speaks protocol 82; your build speaks 83." gives the slice "82".
            var end = reason.IndexOf(';', prefix.Length);
            // NumberStyles.None accepts digits only, with no sign, spaces or separators, so "+82"
            // or " 82" falls back to the original reason.
            if (end < 0 || !int.TryParse(
                    reason[prefix.Length..end],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out hostVersion) || hostVersion <= 0)
            {
                return Loc.Show(reason);
            }
        }
        // The guest side of the comparison: Version for the protocol axis, and the fixed 101 for
        // the schema axis.
        var guestVersion = code == "protocol" ? Version : 101;
        if (hostVersion != guestVersion)
        {
            // The message is rebuilt from the two numbers rather than showing the host's text, so
            // the advice reflects this build's own version.
            return JoinVersionMismatchReason(code, hostVersion, guestVersion);
        }

        // The versions match. Keep the original reason.
        return Loc.Show(reason);
    }

    public static string Pack(string text)
    {
        byte[] raw = Encoding.UTF8.GetBytes(text);
        // GetBuffer can be longer than the written data, which is why only packed.Length bytes are
        // encoded below.
        using var packed = new MemoryStream();
        // The deflate stream must be disposed before reading the buffer so its final block is
        // flushed. leaveOpen keeps the MemoryStream usable after that.
        using (var deflate = new DeflateStream(packed, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(raw, 0, raw.Length);
        return Convert.ToBase64String(packed.GetBuffer(), 0, (int)packed.Length);
    }

    // Inflate `packed` back into text. Returns null if it is not a valid payload at all,
    // or if the text would grow past maxChars.
    public static string? Unpack(string packed, int maxChars = MaxUnpackedChars)
    {
        try
        {
            // FromBase64String throws FormatException on bad Base64, and the inflater throws
            // InvalidDataException on corrupt data; the catch below turns both into null.
            using var stream = new MemoryStream(Convert.FromBase64String(packed));
            using var inflate = new DeflateStream(stream, CompressionMode.Decompress);
            using var reader = new StreamReader(inflate, Encoding.UTF8);

            var result = new System.Text.StringBuilder();
            var buffer = new char[8192];
            int n;
            // Reads 8192 characters at a time and checks the limit before appending. Example: with
            // maxChars 10000, the first chunk brings the total to 8192, and a second full chunk
            // would reach 16384, so null is returned without building the rest.
            while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (result.Length + n > maxChars) return null; // a decompression bomb
                result.Append(buffer, 0, n);
            }
            return result.ToString();
        }
        // A broken payload must fail as data instead of propagating an arbitrary decompressor exception into the pump.
        catch (Exception e) when (e is FormatException or InvalidDataException)
        {
            return null;
        }
    }

    // The save inside a welcome: compressed under `savez`, or plain under `save`.
    public static string WelcomeSave(JsonObject welcome)
    {
        // A welcome without "savez" uses "save", and an absent or non-string "save" yields an
        // empty string.
        if (welcome["savez"] is null) return Str(welcome, "save");
        // A "savez" that fails to unpack, or exceeds MaxUnpackedChars, yields an empty string
        // rather than null.
        return Unpack(OptStr(welcome, "savez") ?? "", MaxUnpackedChars) ?? "";
    }

    // Malformed network JSON is expected and must degrade predictably.
    // This keeps a throwing parser inside one transport, short of killing the client.
    public static JsonObject? Parse(string text)
    {
        try
        {
            // Valid JSON whose top level is an array or a scalar also yields null, because only an
            // object passes the cast.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception) // deliberate wire-boundary catch
        {
            return null;
        }
    }

    public static void WriteDestination(JsonObject o, TeleportDestination destination)
    {
        // The body is always written; ReadDestination treats a missing or empty body as no
        // destination at all.
        o["body"] = destination.BodyId;
        if (destination.StructureId != null)
        {
            o["site"] = destination.StructureId;
        }
        // A surface angle is written only when there is neither an orbit nor a site.
        if (destination.Orbit is null && destination.StructureId is null &&
            destination.SurfaceAngleRad is { } angle && double.IsFinite(angle))
        {
            o["surf"] = angle;
        }
        // The orbit fields share this object, so "alt", "angle" and "retro" sit beside "body".
        WriteOrbit(o, destination.Orbit);
    }

    public static TeleportDestination? ReadDestination(JsonObject o)
    {
        var body = OptStr(o, "body");
        if (string.IsNullOrEmpty(body))
        {
            return null;
        }
        // An orbit wins over a site; a surface angle counts only with neither.
        var orbit = ReadOrbit(o);
        // The site is ignored whenever an orbit is present, so a packet with both decodes as an
        // orbit destination.
        var site = orbit is null ? OptStr(o, "site") : null;
        // The surface angle must be a finite number; otherwise it is dropped rather than failing
        // the whole destination.
        double? surface = orbit is null && site is null && o["surf"] is JsonValue sv
                          && sv.TryGetValue<double>(out var a) && double.IsFinite(a)
            ? a : null;
        return new TeleportDestination(body, site, orbit, surface);
    }

    public static JsonObject LaunchSiteNode(TeleportDestination site)
    {
        var node = new JsonObject();
        WriteDestination(node, site);
        return node;
    }

    public static TeleportDestination? ReadLaunchSite(JsonObject message)
    {
        // A missing or non-object "launchSite" means no launch site; an object without a usable
        // body also returns null through ReadDestination.
        return message["launchSite"] is JsonObject node ? ReadDestination(node) : null;
    }

    // An orbit spawn, or none. `alt` marks its presence.
    public static void WriteOrbit(JsonObject o, OrbitSpawn? orbit)
    {
        if (orbit is null)
        {
            return;
        }
        // The presence of "alt" is what ReadOrbit checks, so it must be written whenever an orbit
        // exists.
        o["alt"] = orbit.AltitudeMetres;
        o["angle"] = orbit.AngleRad;
        o["retro"] = orbit.Retrograde;
    }

    public static OrbitSpawn? ReadOrbit(JsonObject o)
    {
        // Once "alt" is present, an unreadable altitude becomes NaN, a missing angle defaults to
        // -π/2, and a missing or unreadable retro flag reads as false.
        return o["alt"] is null
            ? null
            : new OrbitSpawn(Num(o, "alt", double.NaN), Num(o, "angle", -Math.PI / 2),
                             Bool(o, "retro"));
    }

    /// A vessel's flight-computer program, or none. `doc` is the canonical JSON of
    /// the program's code; `params` its finite parameter values. An unarmed
    /// program is written too.
    public static void WriteProgram(JsonObject o, FlightProgramLaunch? automation)
    {
        if (automation is null)
        {
            return;
        }
        var parameters = new JsonObject();
        // Non-finite parameter values are dropped here, because ReadProgram rejects the whole
        // block if any value is not finite.
        foreach (var (name, value) in automation.Parameters)
        {
            if (double.IsFinite(value))
            {
                parameters[name] = value;
            }
        }
        // The program code travels as a JSON string nested inside the block, which ReadProgram
        // decodes with FlightProgramCodec.Decode.
        o["program"] = new JsonObject
        {
            ["doc"] = FlightProgramCodec.EncodeNode(automation.Program).ToJsonString(),
            ["armed"] = automation.Armed,
            ["params"] = parameters
        };
    }

    /// The inverse: JUST the program block, refusing a malformed one rather than
    /// running a fragment (`error` says why). Null with no error means the packet
    /// carried no program.
    public static FlightProgramLaunch? ReadProgram(JsonObject o, out string? error)
    {
        error = null;
        // Only an absent "program" key means no program. Any value present, even a non-object, is
        // checked below and can produce an error.
        if (o["program"] is not { } node)
        {
            return null;
        }
        try
        {
            if (node is not JsonObject block)
            {
                throw new FlightProgramCodecException("the program block is malformed");
            }
            // GetValue<string> throws InvalidOperationException when "doc" is not a string, and
            // the catch below turns that into an error message.
            var doc = block["doc"]?.GetValue<string>()
                      ?? throw new FlightProgramCodecException("the program is missing");
            // The length is checked before decoding, so an oversized program is refused without
            // being parsed.
            if (doc.Length > MaxProgramChars)
            {
                throw new FlightProgramCodecException("the program is too large");
            }
            var program = FlightProgramCodec.Decode(doc);
            var parameters = new Dictionary<string, double>(StringComparer.Ordinal);
            if (block["params"] is JsonObject ps)
            {
                // The parameter count is capped before any value is read.
                if (ps.Count > MaxProgramParameters)
                {
                    throw new FlightProgramCodecException("the program has too many parameter values");
                }
                foreach (var (name, value) in ps)
                {
                    // A JSON null gives NaN and is rejected below; a non-numeric value throws
                    // inside GetValue and is caught by the handler.
                    var number = value?.GetValue<double>() ?? double.NaN;
                    if (!double.IsFinite(number))
                    {
                        throw new FlightProgramCodecException($"parameter '{name}' is not a number");
                    }
                    parameters[name] = number;
                }
            }
            // Constructing a runner validates the parameters against the program.
            _ = new FlightProgramRunner(program, parameters);
            // A missing "armed" flag reads as false. A missing "params" object yields an empty
            // parameter set, which the runner construction above has already accepted.
            return new FlightProgramLaunch(program, Bool(block, "armed"), parameters);
        }
        catch (Exception e) when (e is FlightProgramCodecException or InvalidOperationException
                                  or FormatException or ArgumentException or JsonException)
        {
            // The exception's message becomes the error text, and no partial program is returned.
            error = e.Message;
            return null;
        }
    }

    // A program-log message for the vessel `vesselId`, carrying the newest runner log entries.
    public static JsonObject ProgramLogMessage(string vesselId, FlightProgramRunner runner)
    {
        var entries = new List<FlightProgramRunner.LogEntry>();
        runner.CopyLog(entries);
        var wire = new JsonArray();
        // Only the newest MaxProgramLogEntries entries are sent, each text capped.
        for (int i = Math.Max(0, entries.Count - MaxProgramLogEntries); i < entries.Count; i++)
        {
            var entry = entries[i];
            // Text longer than MaxProgramLogText (1024 characters) is cut to its first 1024, so it
            // passes the length check in ReadProgramLog.
            var text = entry.Text.Length > MaxProgramLogText
                ? entry.Text[..MaxProgramLogText]
                : entry.Text;
            AotJson.Add(wire, new JsonObject
            {
                ["t"] = entry.SimTime,
                ["s"] = text,
                ["b"] = entry.BlockId,
                ["n"] = entry.Count,
                ["c"] = (int)entry.Color
            });
        }
        var message = Message(ProgramLog);
        message["vessel"] = vesselId;
        message["entries"] = wire;
        return message;
    }

    /// Decode a program-log message's entries. Returns null when the peer sent an
    /// oversize or malformed batch; unknown colors fail validation at the packet
    /// boundary instead of being silently displayed as a fallback color.
    public static List<FlightProgramRunner.LogEntry>? ReadProgramLog(JsonObject o)
    {
        // A batch larger than the sender's own cap is refused outright instead of being truncated.
        if (o["entries"] is not JsonArray entries || entries.Count > MaxProgramLogEntries)
        {
            return null;
        }
        var decoded = new List<FlightProgramRunner.LogEntry>(entries.Count);
        try
        {
            foreach (var node in entries)
            {
                if (node is not JsonObject e)
                {
                    // Any bad entry rejects the whole batch, so a caller never gets a partial log.
                    return null;
                }
                var time = e["t"]?.GetValue<double>() ?? double.NaN;
                var text = e["s"]?.GetValue<string>();
                // A missing count defaults to 1 and a missing color to 0. Those defaults are then
                // checked like sent values: the count must be at least 1 and the color must be a
                // defined ProgramColor.
                int count = e["n"]?.GetValue<int>() ?? 1;
                var colorValue = e["c"]?.GetValue<int>() ?? 0;
                if (!double.IsFinite(time) || text is null
                    || text.Length > MaxProgramLogText
                    || count < 1 || !Enum.IsDefined((ProgramColor)(byte)colorValue))
                {
                    return null;
                }
                // The block id is optional and may be null.
                decoded.Add(new FlightProgramRunner.LogEntry(
                    time, text, e["b"]?.GetValue<string>(), count, (ProgramColor)(byte)colorValue));
            }
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException)
        {
            // GetValue throws these when a field has the wrong JSON type, for example a string
            // where the time should be.
            return null;
        }
        return decoded;
    }

    public static string TypeOf(JsonObject message) => Str(message, "t");

    // Messages touching this file are untrusted input and must not throw.
    // This type guard keeps peer JSON from throwing in packet handlers.
    public static string Str(JsonObject o, string key) => OptStr(o, key) ?? "";

    public static string? OptStr(JsonObject o, string key)
    {
        // Succeeds only for a string value, so a number or boolean under the key reads as null.
        return o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    // Same guards as the string accessors: a wrongly-typed or invalid number falls back instead of throwing.
    public static double Num(JsonObject o, string key, double fallback = 0)
    {
        var node = o[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            // Any exception from the numeric check, including a value of the wrong type, returns
            // the fallback.
            return JsonNumericValidation.GetFiniteSaveDouble(node);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    // An integer; wrongly typed values fall back instead of throwing.
    public static int Int(JsonObject o, string key, int fallback = 0)
    {
        var node = o[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            // A value that is not an integer, such as a string or boolean, throws here and yields
            // the fallback.
            return node.GetValue<int>();
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// key lets the same ten flags be written under a name other than "cheats"; ReadCheats takes
    /// the same parameter for reading them back.
    /// </summary>
    public static void WriteCheats(JsonObject message, WorldCheats cheats,
                                   string key = Cheats)
    {
        message[key] = new JsonObject
        {
            ["fuel"] = cheats.InfiniteFuel,
            ["oxygen"] = cheats.InfiniteOxygen,
            ["indestructible"] = cheats.IndestructibleParts,
            ["noGravity"] = cheats.NoGravity,
            ["noHeat"] = cheats.NoHeatDamage,
            ["noScorch"] = cheats.NoScorchMarks,
            ["evaParts"] = cheats.FreeEvaParts,
            ["deposits"] = cheats.RevealDeposits,
            ["resources"] = cheats.UnlimitedResources,
            ["probes"] = cheats.ProbesAlwaysConnected
        };
    }

    /// Per-player private colony sharing: each entry `player`, optional `name`,
    /// and `bodies`, a plain array of body strings.
    public static void WriteColonySharing(JsonObject message, GarleZa.Core.Colony.ColonySharing sharing)
    {
        var players = new JsonArray();
        foreach (var (player, name, bodies) in sharing.Records())
        {
            var bodyList = new JsonArray();
            foreach (var body in bodies)
            {
                AotJson.Add(bodyList, AotJson.V(body));
            }
            var entry = new JsonObject
            {
                ["player"] = player,
                ["bodies"] = bodyList
            };
            // An empty name is left out. The reader then gets null from OptStr for that entry.
            if (name.Length > 0)
            {
                entry["name"] = name;
            }
            AotJson.Add(players, entry);
        }
        message["privateColonies"] = players;
    }

    public static GarleZa.Core.Colony.ColonySharing ReadColonySharing(JsonObject message)
    {
        if (message["privateColonies"] is not JsonArray players)
        {
            return GarleZa.Core.Colony.ColonySharing.None;
        }
        var decoded = new List<(string Player, string Name, IEnumerable<string> Bodies)>();
        foreach (var node in players)
        {
            // At most MaxProgramLogText (1024) player entries are read, and the rest of the array
            // is ignored.
            if (decoded.Count >= MaxProgramLogText)
            {
                break;
            }
            if (node is not JsonObject entry)
            {
                continue;
            }
            var player = OptStr(entry, "player");
            // Entries without a string player or a bodies array are skipped rather than failing
            // the whole list.
            if (player is null || entry["bodies"] is not JsonArray bodyNodes)
            {
                continue;
            }
            var bodies = new List<string>();
            foreach (var body in bodyNodes)
            {
                // Each player keeps at most 32 body strings, and non-string bodies are skipped.
                if (bodies.Count >= 32)
                {
                    break;
                }
                if (body is JsonValue value && value.TryGetValue<string>(out var letter))
                {
                    bodies.Add(letter);
                }
            }
            decoded.Add((player, OptStr(entry, "name")!, bodies));
        }
        return GarleZa.Core.Colony.ColonySharing.From(decoded);
    }

    public static void WritePlayerCheats(
        JsonObject message, IReadOnlyDictionary<string, WorldCheats> cheats)
    {
        var o = new JsonObject();
        var players = new List<string>(cheats.Keys);
        // Players are written in ordinal order, so the same cheats always give the same JSON.
        players.Sort(StringComparer.Ordinal);
        foreach (var player in players)
        {
            // Each player's cheats are written as one integer from ToBits, which ReadPlayerCheats
            // turns back with FromBits.
            o[player] = cheats[player].ToBits();
        }
        message["playerCheats"] = o;
    }

    public static Dictionary<string, WorldCheats> ReadPlayerCheats(JsonObject message)
    {
        var result = new Dictionary<string, WorldCheats>(StringComparer.Ordinal);
        if (message["playerCheats"] is not JsonObject o)
        {
            return result;
        }
        foreach (var (player, node) in o)
        {
            // Entries with an empty player name or a value that is not an integer are skipped.
            if (string.IsNullOrEmpty(player)
                || node is not JsonValue value || !value.TryGetValue<int>(out var bits))
            {
                continue;
            }
            var cheats = WorldCheats.FromBits(bits);
            // Players whose decoded cheats report IsNone are left out, so the result holds only
            // players with some cheat enabled.
            if (!cheats.IsNone)
            {
                result[player] = cheats;
            }
        }
        return result;
    }

    public static WorldCheats? ReadCheats(JsonObject message, string key = Cheats)
    {
        if (message[key] is not JsonObject o)
        {
            return null;
        }
        // A flag that is missing or not a boolean reads as false, so an empty cheats object means
        // no cheats.
        return new WorldCheats(
            Bool(o, "fuel"),
            Bool(o, "oxygen"),
            Bool(o, "indestructible"),
            Bool(o, "noGravity"),
            Bool(o, "noHeat"),
            Bool(o, "noScorch"),
            Bool(o, "evaParts"),
            Bool(o, "deposits"),
            Bool(o, "resources"),
            Bool(o, "probes"));
    }

    public static bool Bool(JsonObject o, string key, bool fallback = false)
    {
        var node = o[key];
        if (node is null)
        {
            return fallback;
        }
        try
        {
            // A value that is not a JSON boolean, such as the string "true" or the number 1,
            // throws here and yields the fallback.
            return node.GetValue<bool>();
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
