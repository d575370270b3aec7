/*
 * Saves and reloads a sponsored flight, which is a funded world's separate assignment run, as
 * versioned JSON that holds a full world checkpoint. The codec validates on both encode and
 * decode, so only isolated assignment checkpoints with no program and no required mods round-trip.
 * The session builds or restores the flight's world under WorldSaveTransaction.Sync and writes
 * checkpoints through the store. Before each overwrite, the store rejects attempts that are
 * superseded or would clear a disqualification. The file also holds a pooled stream writer and
 * telemetry helpers that normalize build info and keep a per-run marker file.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.Persistence;

public sealed record SponsoredAssignmentAttempt
{
    public const int SchemaVersion = 1;

    public required string SponsoredSaveName { get; init; }
    public required string AttemptId { get; init; }
    public int TemplateVersion { get; init; } = 1;
    public required Savegame Checkpoint { get; init; }

    /// <summary>
    /// Derived from AttemptId, so an id "abc" gives "sponsored:abc".
    /// </summary>
    public string ReceiptId => "sponsored:" + AttemptId;
}



public static class SponsoredAssignmentCodec
{
    public static string Encode(SponsoredAssignmentAttempt attempt)
    {
	Validate(attempt);
	// The checkpoint is reparsed into a node so it nests as a JSON object rather than an escaped
	// string.
	return new JsonObject
	{
            ["schemaVersion"] = SponsoredAssignmentAttempt.SchemaVersion,
            ["sponsoredSaveName"] = attempt.SponsoredSaveName,
            ["attemptId"] = attempt.AttemptId,
            ["templateVersion"] = attempt.TemplateVersion,
            ["checkpoint"] = JsonNode.Parse(SavegameCodec.Encode(attempt.Checkpoint))
            	}.ToJsonString();
	
	}
    public static SponsoredAssignmentAttempt Decode(string text)
    {
	JsonObject root = JsonNode.Parse(text)?.AsObject()
	    ?? throw new SavegameCodecException("The sponsored flight is not a JSON object.");
	// A missing field yields null, which never equals SchemaVersion, so it is rejected too.
	if (root["schemaVersion"]?.GetValue<int>() !=
	    SponsoredAssignmentAttempt.SchemaVersion)
	    throw new SavegameCodecException("Unsupported sponsored-flight version. Its original file has been kept.");
	// Missing fields default to empty or 0 instead of throwing, and Validate below rejects them;
	// only a missing checkpoint gets its own error.
	SponsoredAssignmentAttempt attempt = new ()
        	{
            	SponsoredSaveName = root["sponsoredSaveName"]?.GetValue<string>() ?? "",
            	AttemptId = root["attemptId"]?.GetValue<string>() ?? "",
            	TemplateVersion = root["templateVersion"]?.GetValue<int>() ?? 0,
            	Checkpoint = SavegameCodec.Decode(
                root["checkpoint"]?.ToJsonString() ??
                    throw new SavegameCodecException("The sponsored flight has no checkpoint."))
        	};
	Validate(attempt); return attempt;
	}
    /// <summary>
    /// Requires a non-blank world name, a 32-hex-digit Guid "N" id, template version 1, and an
    /// assignment-mode checkpoint with no program and no required mods.
    /// </summary>
    internal static void Validate(SponsoredAssignmentAttempt attempt)
    {
	if (string.IsNullOrWhiteSpace(attempt.SponsoredSaveName) ||
	    !Guid.TryParseExact(attempt.AttemptId, "N", out _) ||
	    attempt.TemplateVersion != 1 ||
	    attempt.Checkpoint.Mode !=
	       "assignment" ||
	    attempt.Checkpoint.Program is not null ||
	    attempt.Checkpoint.RequiredMods.Count != 0)
	    throw new SavegameCodecException("The sponsored flight is unsupported or is not an isolated supplied flight. Its file has been kept.");
	}
    }



public sealed class SponsoredAssignmentSession
{
    private readonly SponsoredAssignmentStore _attempts;
    private readonly SavegameStore _saves;
    public string BoundSaveName { get; }
    public string AttemptId { get; }
    public WorldState World { get; }
    public MissionDef Mission => SponsoredAssignment.Mission;
    public bool Completed { get; private set; }

    private SponsoredAssignmentSession(
	string name, string id, WorldState world, string root)
    {
	BoundSaveName = name;
	AttemptId = id;
	World = world;
	_attempts = new (root);
	_saves = new (root);
	}
    public static SponsoredAssignmentSession Start(
	string saveName, string rootOverride = null)
    {
	// Holding the shared lock keeps the funding check, world setup and first checkpoint write from
	// interleaving with other save operations.
	lock (WorldSaveTransaction.Sync)
	    {
	    SavegameStore saves = new (rootOverride);
	    RequireFunded(saves.Load(saveName));
	    WorldContent.ActivateStock();
	    WorldState world = SavegameAdapter.FreshLaunchWorld(
		 ProgramResearchCatalog.StarterBlueprint(), WorldContent.HomeBodyId);
            world.Progression.Mode = GameMode.Sandbox;
            world.Progression.VehicleBalance = VehicleBalance.Standard;
            world.Progression.Program = null;
            world.Progression.AcceptedMissionId =
                "sponsored_research_flight";
            // Mission states are reset so completion is judged only by this flight.
            world.MissionStates = new Dictionary<string, MissionState>();
            // Each start gets a new id, so checkpoints from an earlier attempt stop matching once
            // Begin writes this one.
            SponsoredAssignmentSession session = new (saveName,
                Guid.NewGuid().ToString("N"), world, rootOverride);
            session._attempts.Begin(
                session.CaptureCheckpoint());
	    return session;
	    }
	}
    public static SponsoredAssignmentSession Resume(
	string saveName, string rootOverride = null)
    {
	lock (WorldSaveTransaction.Sync)
	    {
	    SavegameStore saves = new (rootOverride);
	    RequireFunded(saves.Load(saveName));
	    SponsoredAssignmentStore store = new (rootOverride);
	    // A null result covers both a missing file and an unreadable one; LoadWarning is set only
	    // for the latter.
	    SponsoredAssignmentAttempt attempt = store.TryLoad(saveName) ??
		throw new InvalidOperationException(store.LoadWarning ??
		    Loc.T("This world has no sponsored flight to resume."));
	    WorldContent.ActivateStock();
	    WorldState world = SavegameAdapter.FromSavegame(attempt.Checkpoint);
	    // The rebuilt world is checked again because the codec does not look at the shared-world
	    // or content-mod state.
	    RequireIsolated(world);
	    return new (saveName, attempt.AttemptId, world, rootOverride);
	    }
	}
    
    public SponsoredAssignmentAttempt CaptureCheckpoint()
    {
	RequireIsolated(World);
	// Disqualification is only ever set here, never cleared, so it carries into every later
	// checkpoint.
	bool cheated = !WorldCheats.Capture(World).IsNone;
	if (cheated) World.Progression.AssignmentDisqualified = true;
	// TemplateVersion keeps its default of 1, which Validate requires.
	return new SponsoredAssignmentAttempt
        	{
            	SponsoredSaveName = BoundSaveName,
            	AttemptId = AttemptId,
            	Checkpoint = SavegameAdapter.ToSavegame(World,
                BoundSaveName + " · Sponsored flight", "earth",
                ProgramResearchCatalog.StarterBlueprint())
        	};
	}

    public void SaveCheckpoint()
    {
	if (!Completed) _attempts.Save(CaptureCheckpoint());
	}
    /// <summary>
    /// Capturing first records any cheat before the mission check, so a disqualified flight throws
    /// even when its mission is done. Once a commit succeeds, later calls return true without doing
    /// anything.
    /// </summary>
    public bool CommitIfCompleted()
    {
	if (Completed) return true;
	SponsoredAssignmentAttempt attempt = CaptureCheckpoint();
	if (attempt.Checkpoint.AssignmentDisqualified)
	    throw new InvalidOperationException(
		"This sponsored flight cannot pay because cheats or teleportation were used. Start a fresh sponsored flight.");
	if (!World.MissionStates.TryGetValue(Mission.Id,
	    out MissionState mission) || !mission.IsCompleted) return false;
	// If the save store refuses the commit, Completed stays false and a later call can retry.
	Completed = _saves.CommitSponsoredAssignment(attempt);
	return Completed;
	}
    public void Leave() => SaveCheckpoint();
 
    /// <summary>
    /// A save whose Program is null fails because null != true.
    /// </summary>
    internal static void RequireFunded(Savegame save)
    {
	bool assignment = save.Mode is "assignment" or
		"training";
	if (assignment || save.Program?.Rules.Funding != true)
	    throw new InvalidOperationException(
		"Sponsored flights are available to worlds with funds enabled.");
	save.Program.Restore();
	}
    private static void RequireIsolated(WorldState world)
    {
	if (!world.Progression.IsAssignment || world.Progression.Program != null ||
	    world.SharedWorld || world.ContentMods.Count != 0)
	    throw new InvalidOperationException("Payment requires an isolated supplied sponsored flight.");
	}
    }


public sealed class SponsoredAssignmentStore
{
    private readonly string _root;
    public string LoadWarning { get; private set; }

    public SponsoredAssignmentStore(string rootOverride = null)
	=> _root = StoragePaths.Normalize(rootOverride ?? AppPaths.Root);
    /// <summary>
    /// There is one checkpoint path per world key, so starting a new flight replaces the previous
    /// attempt.
    /// </summary>
    public string PathFor(string name) => Path.Combine(_root, "manual_saves",
    	".worlds", WorldSaveStorage.Key(name), ".assignment", "attempt.json");
    /// <summary>
    /// LoadWarning is cleared on each call and set only when a failure is turned into a null
    /// result.
    /// </summary>
    public SponsoredAssignmentAttempt TryLoad(string name)
    {
	lock (WorldSaveTransaction.Sync)
	    {
	    WorldSaveTransaction.Recover(_root);
	    LoadWarning = null;
	    string path = PathFor(name);
	    try
		{
		WorldSaveTransaction.ValidatePath(_root, path);
		if (Directory.Exists(path))
		    throw new IOException("A folder occupies the sponsored-flight checkpoint.");
		if (!File.Exists(path)) return null;
		SponsoredAssignmentAttempt attempt =
		    SponsoredAssignmentCodec.Decode(File.ReadAllText(path));
		// The stored name must match the requested one, so a file copied from another world's
		// folder is refused.
		if (attempt.SponsoredSaveName != name)
		    throw new SavegameCodecException("This sponsored flight belongs to another world.");
		return attempt;
		}
	    catch (Exception e) when (e is SavegameCodecException or JsonException or InvalidOperationException or FormatException or OverflowException or IOException or UnauthorizedAccessException)
		{
		LoadWarning = Loc.F(
		    "This sponsored flight cannot resume. Its original file has been kept. {0}",
		    e.Message);
		return null;
		}
	    }
	}
    internal void Begin(SponsoredAssignmentAttempt attempt)
    {
	lock (WorldSaveTransaction.Sync)
	    {
	    WorldSaveTransaction.Recover(_root);
	    string path = PathFor(attempt.SponsoredSaveName);
	    WorldSaveTransaction files = new (_root);
            // An existing attempt is copied to a uniquely named recovery file before the new one
            // is written, and both go through the same transaction.
            if (File.Exists(path))
                files.Copy(path, RecoveryPath(_root,
                    attempt.SponsoredSaveName), overwrite: false);
            files.Write(path, SponsoredAssignmentCodec.Encode(attempt), true);
            files.Commit();
            }
    	}

    internal void Save(SponsoredAssignmentAttempt attempt)
    {
	lock (WorldSaveTransaction.Sync)
	    {
	    // Refuses the save if the file on disk holds a different attempt, or is disqualified when
	    // this checkpoint is not. This stops an older session from overwriting a newer start or
	    // clearing a disqualification.
	    RequireCurrent(attempt);
            AppPaths.WriteAllTextAtomic(PathFor(attempt.SponsoredSaveName),
                SponsoredAssignmentCodec.Encode(attempt));
	    }
	}
    internal SponsoredAssignmentAttempt RequireCurrent(
	SponsoredAssignmentAttempt attempt)
    {
	SponsoredAssignmentAttempt current =
	    TryLoad(attempt.SponsoredSaveName) ??
		throw new IOException(LoadWarning ??
		    "This sponsored-flight attempt no longer exists.");
	if (current.AttemptId != attempt.AttemptId)
	    throw new IOException("A newer sponsored flight has replaced this attempt.");
	if (current.Checkpoint.AssignmentDisqualified &&
	    !attempt.Checkpoint.AssignmentDisqualified)
	    throw new IOException("This sponsored flight has been disqualified by cheats or teleportation.");
	return current;
	}
    internal static string RecoveryPath(string root, string name)
        => Path.Combine(root, "sponsored_recovery",
            WorldSaveStorage.Key(name) + "-" + Guid.NewGuid().ToString("N") +
            ".json");

    }
    /// <summary>
    /// Each GetMemory or GetSpan call first flushes pending bytes to the stream, so every buffer it
    /// hands out starts at offset 0 of the pooled array.
    /// </summary>
    sealed class StreamBufferWriter(Stream stream) : IBufferWriter<byte>, IDisposable
    {
    private const int MinimumBytes = 64 * 1024;
    private byte[] _array = ArrayPool<byte>.Shared.Rent(MinimumBytes);
    private int _pending;

    public void Advance(int count)
    {
	if (count < 0 || _pending + count > _array.Length)
	    throw new ArgumentOutOfRangeException(nameof(count));
	_pending += count;
        }
    public Memory<byte> GetMemory(int sizeHint = 0)
    {
	Ensure(sizeHint);
	return _array.AsMemory(_pending);
        }
    public Span<byte> GetSpan(int sizeHint = 0)
    {
	Ensure(sizeHint);
	return _array.AsSpan(_pending);
        }
    private void Ensure(int sizeHint)
    {
	WritePending();
	// A hint of 0 is treated as 1, and the array is replaced only when the hint exceeds its
	// length.
	int wanted = Math.Max(sizeHint, 1);
	if (_array.Length >= wanted) return;
	ArrayPool<byte>.Shared.Return(_array);
	_array = ArrayPool<byte>.Shared.Rent(wanted);
        }
    private void WritePending()
    {
	if (_pending == 0) return;
	stream.Write(_array, 0, _pending); _pending = 0;
        }
    /// <summary>
    /// The array goes back to the pool even if the final flush throws.
    /// </summary>
    public void Dispose()
    {
	try { WritePending(); }
	finally { ArrayPool<byte>.Shared.Return(_array); _array = []; }
        }
    }

public static class TelemetryBuildInfo
{
    public const string DefaultVersion = "1.0.0";
    public const string DefaultChannel = "beta";

    /// <summary>
    /// Accepts 2 to 4 dot-separated groups of 1 to 4 ASCII digits, optionally followed by a dash
    /// and 1 to 12 letters or digits, within 24 characters. For example "2.3.1-RC1" returns
    /// "2.3.1-rc1", while "2" or "2.x" returns "1.0.0".
    /// </summary>
    public static string NormalizeVersion(string value)
    {
	if (string.IsNullOrWhiteSpace(value) || value.Length > 24)
	    return DefaultVersion;
	int dash = value.IndexOf('-');
	string core = dash < 0 ? value : value[..dash];
	string suffix = dash < 0 ? null : value[(dash + 1)..];
	string[] numbers = core.Split('.');
	if (numbers.Length is < 2 or > 4) return DefaultVersion;
	foreach (string item in numbers)
	    if (item.Length is < 1 or > 4 || item.Any(c => !char.IsAsciiDigit(c)))
		return DefaultVersion;
	if (suffix is not null &&
	    (suffix.Length is < 1 or > 12 || suffix.Any(
	        c => !char.IsAsciiLetterOrDigit(c))))
	    return DefaultVersion;
	return value.ToLowerInvariant();
    }

    /// <summary>
    /// A null value also falls to the discard arm and becomes beta.
    /// </summary>
    public static string NormalizeChannel(string value) => value switch
    {
	"store" => "store",
	_ => DefaultChannel
	};

    public static string PlatformFamily(string osName) => osName switch
    {
	"Windows" => "windows",
	"macOS" => "macos",
	"Linux" => "linux",
	"Android" => "android",
	"iOS" => "ios",
	_ => "unknown"
    };
    }

/// <summary>
/// Keeps a "screen version" file while the app runs and deletes it on Close, so a file left at the
/// next start shows that the previous run did not close. _generation counts every change so the
/// background writer can tell whether its write is stale.
/// </summary>
public sealed class TelemetryRunMarker
{
    public const string FileName = "telemetry_run.txt";
    
    private const int MaxScreenLength = 32, MaxVersionLength = 24;
    private readonly string _path, _version;
    private string _wanted; private bool _writeQueued;
    private long _generation; private readonly object _gate = new();

    public TelemetryRunMarker(string directory, string version)
	{
	_path = Path.Combine(directory, FileName);
	_version = IsVersion(version) ? version : "unknown";
	}

    /// <summary>
    /// A bad first word becomes "unknown", and the version is kept only when exactly two words are
    /// present.
    /// </summary>
    public (string Screen, string Version)? PreviousUnclean()
    {
	try
	    {
	    if (!File.Exists(_path)) return null;
	    string[] words = File.ReadAllText(_path).Trim().Split(' ');
	    string screen = words[0].Length is > 0 and <= MaxScreenLength &&
		IsWord(words[0]) ? words[0] : "unknown";
	    string version = words.Length == 2 && IsVersion(words[1])
		? words[1] : null;
	    return (screen, version);
	    }
	catch (Exception e) when (
	    e is IOException or UnauthorizedAccessException) { return null; }
	}

    public void Open(string screen)
    {
	string content = Content(screen);
	lock (_gate) { _wanted = content; _generation++; }
	Write(content);
	}

    public void MoveInBackground(string screen)
    {
	string content = Content(screen);
	bool start;
	// At most one background writer is queued at a time; later calls only update _wanted and
	// _generation for that writer to pick up.
	lock (_gate) { _wanted = content; _generation++; start = !_writeQueued; _writeQueued = true; }
	if (start) Task.Run(WriteWanted);
	}

    public void Close()
    {
	// _wanted is cleared before deleting so a running writer notices the close and deletes the
	// file again after its own write.
	lock (_gate) { _wanted = null; _generation++; }
	Delete();
	}

    internal void WaitForWrites()
    {
	while (true)
	    {
	    lock (_gate) if (!_writeQueued) return;
	    Thread.Sleep(1);
	    }
	}

    /// <summary>
    /// Example: the writer reads generation 5 and writes; if a move raised it to 6 meanwhile, it
    /// loops and writes the newer content; if Close nulled it, it deletes the file and stops.
    /// </summary>
    private void WriteWanted()
    {
	while (true)
	    {
	    string wanted; long generation;
	    lock (_gate) { wanted = _wanted; generation = _generation; }
	    if (wanted != null) Write(wanted);
	    lock (_gate)
		{
		if (_generation == generation) { _writeQueued = false; return; }
		if (_wanted == null && wanted != null) { _writeQueued = false; Delete(); return; }
		}
	    }
	}

    private void Delete()
    {
	try { if (File.Exists(_path)) File.Delete(_path); }
	catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

    private void Write(string content)
    {
	try { File.WriteAllText(_path, content); }
	catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

    private string Content(string screen) => (IsWord(screen) && screen.Length <= MaxScreenLength
	? screen : "unknown") + " " + _version;

    private static bool IsWord(string text)
    {
	foreach (char c in text)
	    if (c is (< 'a' or > 'z') and not '_') return false;
	return true;
	}

    /// <summary>
    /// Uppercase fails, so "1.0-RC" would be stored as "unknown".
    /// </summary>
    private static bool IsVersion(string text)
    {
	if (text.Length is > MaxVersionLength or 0) return false;
	foreach (char c in text)
	    if (c is not ('.' or '-' or (>= '0' and <= '9') or (>= 'a' and <= 'z'))) return false;
	return true;
	}
    }
