/*
 * Saves, lists and removes scripted missions as JSON files in a scripts folder, one file per
 * mission, converting through ScriptMissionCodec. A mission's identifier is reduced to a file-name
 * stem, so distinct identifiers can share a stem; such files are told apart by a numeric suffix.
 * The file that belongs to a mission is found by decoding each candidate and comparing its Id.
 * Save, Exists and Delete all go through that lookup, so a mission keeps writing to the file it
 * already has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.Persistence;

/// <summary>Thrown when a scripted mission's bytes cannot be decoded.</summary>
public sealed class ScriptMissionCodecException : Exception
{
    public ScriptMissionCodecException(string message) : base(message) { }
}

/// <summary>
/// Stores user authored scripted missions as JSON files in AppPaths.Root/scripts
/// (or the given root override), one file per mission.
/// </summary>
public sealed class ScriptMissionStore
{
    /// <summary>
    /// Normalized once in the constructor; null means the folder sits under AppPaths.Root, which
    /// DirectoryPath reads on every call.
    /// </summary>
    private readonly string _rootOverride;
    /// <summary>
    /// FindPath probes at most this many names: stem, stem-2, up to stem-256.
    /// </summary>
    private const int MaxCollisionCandidates = 256;
    private const string FallbackFileName = "script_mission";

    public ScriptMissionStore(string rootOverride = null)
    {
        _rootOverride = rootOverride == null ? null : StoragePaths.Normalize(rootOverride);
    }

    /// <summary>
    /// Decodes every top-level .json file. A file that fails to read or decode is skipped and, when
    /// a list is given, reported as "file: message", so one bad file does not hide the rest. A
    /// missing folder gives an empty list.
    /// </summary>
    public IReadOnlyList<ScriptMissionDef> LoadUserMissions(List<string> errors = null)
    {
        var dir = DirectoryPath();
        if (!Directory.Exists(dir))
        {
            return Array.Empty<ScriptMissionDef>();
        }

        var loaded = new List<ScriptMissionDef>();
        foreach (var path in OrdinalListing.Files(dir, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                loaded.Add(ScriptMissionCodec.Decode(File.ReadAllText(path)));
            }
            catch (Exception exception)
            {
                errors?.Add(Path.GetFileName(path) + ": " + exception.Message);
            }
        }

        // Sorted by Name ignoring case, so listing order does not depend on file names.
        loaded.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return loaded;
    }

    public void SaveUserMission(ScriptMissionDef mission)
    {
        Directory.CreateDirectory(DirectoryPath());
        // Reuses the file that already holds this Id, so an update overwrites it instead of
        // creating a second copy.
        var path = FindPath(mission.Id);
        if (path == null)
        {
            var baseName = BaseFileName(mission.Id);
            // A new mission takes the first free name: stem.json, then stem-2.json, stem-3.json
            // and so on.
            for (var suffix = 1; ; suffix++)
            {
                path = CandidatePath(baseName, suffix);
                if (!File.Exists(path))
                {
                    break;
                }
            }
        }

        AppPaths.WriteAllTextAtomic(path, ScriptMissionCodec.Encode(mission), true);
    }

    public bool Exists(string missionId) => FindPath(missionId) != null;

    public void Delete(string missionId)
    {
        var path = FindPath(missionId);
        if (path != null)
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Returns the first candidate whose decoded Id equals missionId exactly (ordinal), or null.
    /// Missing names are skipped rather than ending the search, so a deleted stem-2.json does not
    /// hide stem-3.json.
    /// </summary>
    private string FindPath(string missionId)
    {
        var baseName = BaseFileName(missionId);
        for (var suffix = 1; suffix <= MaxCollisionCandidates; suffix++)
        {
            var candidate = CandidatePath(baseName, suffix);
            if (!File.Exists(candidate))
            {
                continue;
            }

            try
            {
                var decoded = ScriptMissionCodec.Decode(File.ReadAllText(candidate));
                if (decoded.Id == missionId)
                {
                    return candidate;
                }
            }
            catch (Exception)
            {
                // An unreadable candidate is not our stable mission. Keep looking so
                // a corrupt alias cannot block saving the requested safe identifier.
            }
        }

        return null;
    }

    private string CandidatePath(string baseName, int suffix)
    {
        // Suffix 1 is the bare stem; for example stem "orbit" with suffix 3 gives orbit-3.json.
        var name = suffix == 1 ? baseName : baseName + "-" + suffix;
        return Path.Combine(DirectoryPath(), name + ".json");
    }

    /// <summary>
    /// Distinct mission identifiers can fold into one file name; suffixed
    /// aliases keep every save apart.
    /// </summary>
    private static string BaseFileName(string missionId)
    {
        var name = SafeFileName(missionId);
        // An identifier with no kept characters, such as "!!!", leaves an empty stem and falls
        // back to script_mission.
        if (name.Length == 0)
        {
            return FallbackFileName;
        }

        // A reserved device name gets "_mission" appended so the file can be created.
        if (ModIdentity.IsWindowsReservedName(name))
        {
            name += "_mission";
        }

        return name;
    }

    private string DirectoryPath() => Path.Combine(_rootOverride ?? AppPaths.Root, "scripts");

    /// <summary>
    /// Keeps letters, digits, '-' and '_', maps whitespace to _, drops every
    /// other character, and trims leading and trailing _.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var built = new List<char>(value.Length);
        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                built.Add(c);
            }
            else if (c == '-' || c == '_')
            {
                built.Add(c);
            }
            else if (char.IsWhiteSpace(c))
            {
                built.Add('_');
            }
        }

        // Example: " My Mission!" maps to "_My_Mission" ('!' dropped, spaces to '_'), and the trim
        // gives "My_Mission". char.IsLetterOrDigit also keeps non-ASCII letters.
        return new string(built.ToArray()).Trim('_');
    }
}
