using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarleZa.Core.Audio;

namespace GarleZa.Persistence;

// Each player's own songs, kept under their Data folder like settings are.
//
// library.json is the manifest; each song's bytes are stored under the
// SHA-256 of their content, so importing the same song twice keeps one copy.
// This class only keeps the list, the selections and the files.
public sealed class MusicLibrary
{
    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 bytes. Import enforces it, and its error message quotes it as
    /// 32 MB.
    /// </summary>
    public const int MaxFileBytes = 32 * 1024 * 1024; // one song, not a suite
    public const int MaxTracks = 200;                 // a quota, not a limit on taste

    private readonly string _root;
    private List<Track> _tracks = [];
    private Dictionary<MusicCue, string> _selections = [];
    // Set when library.json exists but can not be read. Its contents are NEVER
    // written back over: a transient read fault would otherwise empty the
    // library while every song's bytes stay behind. Every mutation refuses to
    // save instead.
    public string? LoadError { get; private set; }

    public IReadOnlyList<Track> Tracks => _tracks;
    public string DirectoryPath => _root;

    public MusicLibrary(string dataRoot)
    {
        _root = Path.Combine(dataRoot, "music");
        var manifest = Path.Combine(_root, "library.json");
        // No manifest means an empty library. LoadError stays null, so the first Import can create
        // it.
        if (!File.Exists(manifest)) return;

        try
        {
            // A choked disk or an alien manifest must cost nothing but these
            // settings: neither may stop the game from starting.
            if (new FileInfo(manifest).Length > 256 * 1024)
                throw new InvalidDataException("The song library is too large.");
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            var root = document.RootElement;
            // Only version 1 is read. Any other value rejects the whole file rather than guessing
            // at its layout.
            if (root.GetProperty("version").GetInt32() != 1)
                throw new InvalidDataException("This song library needs a different game version.");
            var tracks = new List<Track>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in root.GetProperty("tracks").EnumerateArray())
            {
                var track = new Track(
                    item.GetProperty("id").GetString()!,
                    item.GetProperty("name").GetString()!,
                    item.GetProperty("format").GetString()!);
                // One bad entry rejects the whole manifest. A duplicate id, or more than MaxTracks
                // entries, fails the same way Import would refuse them.
                if (!ValidId(track.Id) || !ValidFormat(track.Format) ||
                    string.IsNullOrWhiteSpace(track.Name) || track.Name.Length > 100 ||
                    !ids.Add(track.Id) || tracks.Count >= MaxTracks)
                    throw new InvalidDataException("The song library contains invalid entries.");
                tracks.Add(track);
            }
            var selections = new Dictionary<MusicCue, string>();
            foreach (var item in root.GetProperty("selections").EnumerateObject())
            {
                // Enum.TryParse also accepts numeric text such as "42", so IsDefined is what
                // rejects cue numbers with no name.
                if (!Enum.TryParse<MusicCue>(item.Name, out var cue) || !Enum.IsDefined(cue) ||
                    item.Value.GetString() is not { } id || !ids.Contains(id))
                    throw new InvalidDataException("The song library contains an invalid selection.");
                selections.Add(cue, id);
            }
            // Assigned only after every entry has passed, so a failed load leaves both fields
            // empty rather than half-filled.
            _tracks = tracks;
            _selections = selections;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or
                                       UnauthorizedAccessException or JsonException or
                                       InvalidOperationException or KeyNotFoundException or
                                       ArgumentException or FormatException)
        {
            LoadError = Loc.F("Your song library could not be loaded. Its files were kept. {0}", e.Message);
        }
    }

    public Track? Selected(MusicCue cue) =>
        _selections.TryGetValue(cue, out var id) ? _tracks.Find(t => t.Id == id) : null;

    public string PathFor(Track track)
    {
        // Checking id and format here keeps the path inside the music folder, even for a Track
        // built outside this class.
        if (!ValidId(track.Id) || !ValidFormat(track.Format))
            throw new InvalidDataException("Invalid song path.");
        return Path.Combine(_root, track.Id + "." + track.Format);
    }

    // Returns the track: importing the same bytes twice keeps one copy.
    public Track Import(byte[] bytes, string name, string format)
    {
        EnsureWritable();
        if (!ValidFormat(format) || bytes.Length == 0 || bytes.Length > MaxFileBytes)
            throw new InvalidDataException("Choose an MP3, Ogg Vorbis or WAV file up to 32 MB.");
        // 64 lowercase hex characters, exactly the shape ValidId accepts.
        var id = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var existing = _tracks.Find(t => t.Id == id);
        // The existing track keeps its first name and format; the name and format passed now are
        // ignored.
        if (existing != null)  // same bytes, same file: rewrite it
        {
            AppPaths.WriteAllBytesAtomic(PathFor(existing), bytes); // healing a damaged copy
            return existing;
        }
        // Checked after the duplicate lookup, so a full library can still re-import a song it
        // already holds.
        if (_tracks.Count >= MaxTracks)
            throw new InvalidDataException("Your library is full (200 songs).");
        name = CleanName(name);
        var track = new Track(id, name, format);
        Directory.CreateDirectory(_root);
        // The song is written before the manifest names it.
        AppPaths.WriteAllBytesAtomic(PathFor(track), bytes);
        // Copy, save, then swap: if Save throws, the in-memory list is unchanged and only an
        // unlisted file remains.
        var tracks = new List<Track>(_tracks) { track };
        Save(tracks, _selections);
        _tracks = tracks;
        return track;
    }

    // id null lifts a cue back to its built-in melody.
    public void Select(MusicCue cue, string? id)
    {
        EnsureWritable();
        // IsDefined rejects values cast from integers that name no cue.
        if (!Enum.IsDefined(cue) || (id != null && !_tracks.Exists(t => t.Id == id)))
            throw new ArgumentException("Choose a song in your library.");
        var selections = new Dictionary<MusicCue, string>(_selections);
        if (id == null) selections.Remove(cue);
        else selections[cue] = id;
        Save(_tracks, selections);
        _selections = selections;
    }

    private void EnsureWritable()
    {
        if (LoadError != null)
            throw new InvalidDataException(LoadError);
    }

    // The manifest is written after the song bytes it names: a crash between
    // the two leaves an unlisted file at worst, never an entry without its song.
    private void Save(List<Track> tracks, Dictionary<MusicCue, string> selections)
    {
        Directory.CreateDirectory(_root);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteStartArray("tracks");
            foreach (var t in tracks)
            {
                writer.WriteStartObject();
                writer.WriteString("id", t.Id);
                writer.WriteString("name", t.Name);
                writer.WriteString("format", t.Format);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartObject("selections");
            // Keys are written as enum names, which the constructor parses back with
            // Enum.TryParse.
            foreach (var pair in selections)
                writer.WriteString(pair.Key.ToString(), pair.Value);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        AppPaths.WriteAllBytesAtomic(Path.Combine(_root, "library.json"), stream.ToArray());
    }

    private static string CleanName(string name)
    {
        // Control characters out (no invisible text in lists), by rune rather
        // than by char so nothing is ever split in half, and 100 Unicode
        // characters is what the limit means -- not 100 UTF-16 char slots.
        var bounded = new StringBuilder();
        foreach (var rune in name.Trim().EnumerateRunes())
        {
            if (Rune.IsControl(rune)) continue;
            // This counts UTF-16 units, matching the Name.Length > 100 check on load. A rune whose
            // units would cross 100 is dropped whole. With 99 units used, a 2-unit emoji stops the
            // loop at 99.
            if (bounded.Length + rune.Utf16SequenceLength > 100) break;
            bounded.Append(rune.ToString());
        }
        // If nothing survives trimming and filtering, the song gets a default name instead of an
        // empty one.
        return bounded.Length == 0 ? "Imported song" : bounded.ToString();
    }

    private static bool ValidFormat(string format) => format is "mp3" or "ogg" or "wav";
    /// <summary>
    /// Lowercase only, matching the ToLowerInvariant in Import.
    /// </summary>
    private static bool ValidId(string? id) =>
        id is { Length: 64 } && id.All(c => char.IsAsciiHexDigitLower(c));

    public sealed record Track(string Id, string Name, string Format);
}
