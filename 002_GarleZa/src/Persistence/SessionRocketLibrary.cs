/*
 * Keeps a per-world registry of rocket blueprints that players share. Each blueprint's share code
 * lives in its own file named by a random hex id. The registry is read lazily into _entries; Put,
 * Reassign and Delete edit that list, rewrite index.json whole and bump Revision, so callers can
 * compare Revision to notice changes. Put checks name, size and decodability before touching disk,
 * caps new entries per world and per owner, and lets only the entry's owner key update it. Ids
 * pass IsValidId before they become file names, so each code file is named directly inside the
 * world directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Per world directory of blueprints shared with this world during a
/// multiplayer session:
/// <code>
/// worlds/session_rockets/&lt;world&gt;/index.json          the registry (entry order)
/// worlds/session_rockets/&lt;world&gt;/&lt;id&gt;.code      one blueprint share code each
/// </code>
/// The registry is small, so it is parsed into memory on first use and written
/// back whole (WriteAllTextAtomic).
/// </summary>
public sealed class SessionRocketLibrary
{
    public const string FolderName = "session_rockets";

    public const string IndexFileName = "index.json";

    /// <summary>
    /// Put refuses new entries at this count, and Loaded stops reading rows past it.
    /// </summary>
    public const int MaxRockets = 100;

    /// <summary>
    /// Checked only when publishing a new rocket, not on update or Reassign.
    /// </summary>
    public const int MaxPerOwner = 12;

    /// <summary>
    /// Measured in UTF-16 characters and checked before the costlier decode.
    /// </summary>
    public const int MaxCodeChars = 184_320;

    public const int MaxNameLength = 60;

    /// <summary>
    /// In hex characters; NewId draws 16 / 2 = 8 random bytes.
    /// </summary>
    public const int IdLength = 16;

    private readonly string _directory;

    /// <summary>
    /// Null until the first Loaded call; afterwards the in-memory registry that every mutator edits
    /// in place and SaveIndex writes out. index.json is not re-read after that.
    /// </summary>
    private List<Entry> _entries;

    public SessionRocketLibrary(string directory)
    {
        _directory = StoragePaths.Normalize(directory);
    }

    /// <summary>The world's own directory inside the session library.</summary>
    public static string DirectoryFor(string root, string worldName)
        => Path.Combine(root, FolderName, WorldSaveStorage.Key(worldName));

    /// <summary>
    /// Starts at 0 per instance and is incremented after each successful Put, Reassign or Delete.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Returns the cached list itself, so it reflects later changes.
    /// </summary>
    public IReadOnlyList<Entry> Entries => Loaded();

    public Entry Find(string id)
    {
        foreach (var entry in Loaded())
        {
            if (entry.Id == id)
            {
                return entry;
            }
        }

        return null;
    }

    public string ReadCode(string id)
    {
        // Requires a registered id as well as a well-formed one, so a .code file with no registry
        // row is never returned.
        if (!IsValidId(id) || Find(id) == null)
        {
            return null;
        }

        var path = CodePath(id);
        try
        {
            // A missing file and an I/O failure both yield null.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Publish (id null) or update (a registry id whose owner equals
    /// <paramref name="ownerKey"/>). The code is decoded first so an unreadable
    /// or empty blueprint is never stored.
    /// </summary>
    public Entry Put(string id, string name, string code, string ownerKey, string ownerName, out string error)
    {
        error = null;
        var cleanName = CleanName(name);
        if (cleanName.Length == 0)
        {
            error = Loc.T("Give the rocket a name first.");
            return null;
        }

        if (string.IsNullOrEmpty(code) || code.Length > MaxCodeChars)
        {
            error = Loc.T("That rocket is too large to share in this world.");
            return null;
        }

        int parts;
        try
        {
            // Decoding only validates and counts parts; the caller's code text is what gets
            // stored.
            parts = BlueprintShareCode.DecodeCraft(code, long.MaxValue).Blueprint.Parts.Count;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            error = Loc.T("That rocket could not be read.");
            return null;
        }

        if (parts == 0)
        {
            error = Loc.T("An empty rocket cannot be shared.");
            return null;
        }

        var entries = Loaded();
        // Round-trip ("o") UTC timestamp stored as text; a new entry uses it for both created and
        // updated.
        var now = DateTime.UtcNow.ToString("o");
        Entry record;
        int slot;
        if (id != null)
        {
            slot = entries.FindIndex(e => e.Id == id);
            if (!IsValidId(id) || slot < 0)
            {
                error = Loc.T("That rocket is no longer in this world.");
                return null;
            }

            var existing = entries[slot];
            // Ordinal comparison of owner keys; a different key cannot update, even with the same
            // display name.
            if (existing.OwnerKey != ownerKey)
            {
                error = Loc.T("Only the player who shared that rocket can update it.");
                return null;
            }

            // Copies the record, keeping Id, OwnerKey and CreatedUtc; Version goes up by one, for
            // example 3 to 4.
            record = existing with
            {
                Name = cleanName,
                OwnerName = ownerName,
                Version = existing.Version + 1,
                UpdatedUtc = now,
                PartCount = parts
            };
        }
        else
        {
            // The world and per-owner caps apply only here; an update never grows the list.
            if (entries.Count >= MaxRockets)
            {
                error = Loc.F(@"This world already holds {0} shared rockets. Ask the host to remove some.", MaxRockets);
                return null;
            }

            var owned = 0;
            foreach (var existing in entries)
            {
                if (existing.OwnerKey == ownerKey)
                {
                    owned++;
                }
            }

            if (owned >= MaxPerOwner)
            {
                error = Loc.F(@"You already share {0} rockets here. Update or remove one first.", MaxPerOwner);
                return null;
            }

            // slot -1 means the record is appended below rather than replacing one.
            slot = -1;
            record = new Entry(NewId(), cleanName, ownerKey, ownerName, 1, now, now, parts);
        }

        // The code file is written before the list changes, so a failed write leaves the list and
        // index.json as they were.
        Directory.CreateDirectory(_directory);
        WriteAtomic(CodePath(record.Id), code);
        if (slot >= 0)
        {
            entries[slot] = record;
        }
        else
        {
            entries.Add(record);
        }

        SaveIndex();
        Revision++;
        return record;
    }

    /// <summary>Moves every rocket owned by one player to another owner key.</summary>
    public bool Reassign(string fromOwnerKey, string toOwnerKey)
    {
        // Rewrites OwnerKey on each matching entry and leaves OwnerName as it was; the index is
        // saved and Revision bumped only when at least one entry matched.
        var entries = Loaded();
        var changed = false;
        for (var index = 0; index < entries.Count; index++)
        {
            if (entries[index].OwnerKey != fromOwnerKey)
            {
                continue;
            }

            entries[index] = entries[index] with { OwnerKey = toOwnerKey };
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        SaveIndex();
        Revision++;
        return true;
    }

    public bool Delete(string id)
    {
        if (!IsValidId(id))
        {
            return false;
        }

        var entries = Loaded();
        var slot = entries.FindIndex(e => e.Id == id);
        if (slot < 0)
        {
            return false;
        }

        // The row is removed and the index saved before the code file; a code file that cannot be
        // deleted is left unreferenced, and ReadCode will not serve it without a row.
        entries.RemoveAt(slot);
        SaveIndex();
        try
        {
            File.Delete(CodePath(id));
        }
        catch (IOException)
        {
        }

        Revision++;
        return true;
    }

    /// <summary>
    /// Exactly 16 characters of 0-9 and lower-case a-f, the form NewId produces; upper-case hex is
    /// rejected.
    /// </summary>
    public static bool IsValidId(string id)
    {
        if (id == null || id.Length != IdLength)
        {
            return false;
        }

        foreach (var c in id)
        {
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Single-line, length-bounded display name: runs of whitespace and control
    /// characters become one space, unpaired surrogates are dropped, and Unicode
    /// format characters (such as bidi marks) are dropped, so a name cannot flip
    /// surrounding interface text.
    /// </summary>
    public static string CleanName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var builder = new StringBuilder(Math.Min(raw.Length, MaxNameLength));
        var pendingSpace = false;
        // Reads at most 8 × 60 = 480 input characters, so a long string of dropped characters
        // still ends the scan early.
        var scan = Math.Min(raw.Length, MaxNameLength * 8);
        for (var index = 0; index < scan && builder.Length < MaxNameLength; index++)
        {
            var c = raw[index];
            if (char.IsSurrogate(c))
            {
                // Astral letters arrive as a valid high+low pair. An unpaired
                // (or high-then-non-low) surrogate is invalid UTF-16 and is
                // dropped outright, never upconverted to U+FFFD.
                if (char.IsHighSurrogate(c) && index + 1 < raw.Length && char.IsLowSurrogate(raw[index + 1]))
                {
                    // A pair needs two slots plus one for a pending space; if that does not fit,
                    // the name ends rather than splitting the pair, so at length 59 no pair is
                    // added.
                    if (builder.Length + (pendingSpace ? 3 : 2) > MaxNameLength)
                    {
                        break;
                    }

                    if (pendingSpace)
                    {
                        builder.Append(' ');
                    }

                    pendingSpace = false;
                    builder.Append(c).Append(raw[++index]);
                }

                continue;
            }

            // Set only once something is kept, so leading whitespace is dropped; a space is
            // written only before a following kept character, so trailing whitespace never shows.
            // Example: "  a \t b " becomes "a b".
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            // Skipped without clearing pendingSpace, so "a", space, a format character, "b" still
            // gives "a b".
            if (char.GetUnicodeCategory(c) == UnicodeCategory.Format)
            {
                continue;
            }

            if (pendingSpace)
            {
                // The space and the next character need two slots; at length 59 the name ends
                // instead of gaining a trailing space.
                if (builder.Length + 2 > MaxNameLength)
                {
                    break;
                }

                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    private string CodePath(string id) => Path.Combine(_directory, id + ".code");

    /// <summary>
    /// Lower-cased so the hex text matches IsValidId.
    /// </summary>
    private static string NewId()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(IdLength / 2)).ToLowerInvariant();

    /// <summary>
    /// Parses index.json once. A missing file, a non-object root or no "rockets" array gives an
    /// empty list. A row is skipped when it is not an object, its id is invalid or already seen
    /// (first kept), or its cleaned name or owner is empty; version is raised to at least 1 and
    /// parts to at least 0.
    /// </summary>
    private List<Entry> Loaded()
    {
        if (_entries != null)
        {
            return _entries;
        }

        // Assigned before reading, so even a failed parse is cached and the file is not parsed
        // again.
        _entries = [];
        var path = Path.Combine(_directory, IndexFileName);
        if (!File.Exists(path))
        {
            return _entries;
        }

        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["rockets"] is not JsonArray array)
            {
                return _entries;
            }

            foreach (var node in array)
            {
                if (node is not JsonObject item)
                {
                    continue;
                }

                // A non-string value here throws, ending the read at the catch below with earlier
                // rows kept.
                var id = item["id"]?.GetValue<string>();
                if (!IsValidId(id) || _entries.Exists(e => e.Id == id))
                {
                    continue;
                }

                var name = CleanName(item["name"]?.GetValue<string>());
                var owner = item["owner"]?.GetValue<string>() ?? "";
                if (name.Length == 0 || owner.Length == 0)
                {
                    continue;
                }

                _entries.Add(new Entry(
                    id,
                    name,
                    owner,
                    item["ownerName"]?.GetValue<string>() ?? "",
                    Math.Max(1, item["version"]?.GetValue<int>() ?? 1),
                    item["created"]?.GetValue<string>() ?? "",
                    item["updated"]?.GetValue<string>() ?? "",
                    Math.Max(0, item["parts"]?.GetValue<int>() ?? 0)));
                if (_entries.Count >= MaxRockets)
                {
                    break;
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Entries read so far are kept; the next save rewrites the file.
        }

        return _entries;
    }

    /// <summary>
    /// Writes every cached entry in list order under "rockets", with the same keys Loaded reads.
    /// </summary>
    private void SaveIndex()
    {
        var rows = new JsonArray();
        foreach (var entry in Loaded())
        {
            AotJson.Add(rows, new JsonObject
            {
                ["id"] = entry.Id,
                ["name"] = entry.Name,
                ["owner"] = entry.OwnerKey,
                ["ownerName"] = entry.OwnerName,
                ["version"] = entry.Version,
                ["created"] = entry.CreatedUtc,
                ["updated"] = entry.UpdatedUtc,
                ["parts"] = entry.PartCount
            });
        }

        var root = new JsonObject { ["rockets"] = rows };
        Directory.CreateDirectory(_directory);
        WriteAtomic(Path.Combine(_directory, IndexFileName), root.ToJsonString());
    }

    private static void WriteAtomic(string path, string text)
    {
        AppPaths.WriteAllTextAtomic(path, text, durable: true);
    }

    /// <summary>One shared rocket. <see cref="Version"/> counts its updates.</summary>
    public sealed record Entry(
        string Id,
        string Name,
        string OwnerKey,
        string OwnerName,
        int Version,
        string CreatedUtc,
        string UpdatedUtc,
        int PartCount);
}
