/*
 * Gathers the distinct (id, version) mod pins declared by saved-world JSON files under a root
 * folder. Collect walks five fixed subfolders in order through CollectFolder, which hands each
 * .json file to CollectFile. A shared list and set carry results across all folders, so a pin's
 * position is fixed by the first file that declares it. Checkpoint envelopes are unwrapped before
 * the world is validated, and any unreadable or malformed file stops the whole collection with an
 * InvalidDataException naming that file.
 */
using System.Text.Json;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>Collect mod pins from world, timeline mission, campaign, and mission checkpoint files.</summary>
internal static class SaveModRequirements
{
    /// <summary>Collects unique mod pins from persistent saves and recovery checkpoints.</summary>
    public static List<(string Id, string Version)> Collect(string root)
    {
        // The list keeps first-seen order for the caller while the set rejects repeats; a pair
        // like ("a","1") found in two files appears once, but ("a","2") is kept as a separate pin.
        var pins = new List<(string,string)>();
        var seen = new HashSet<(string,string)>();
        CollectFolder(Path.Combine(root,"saves"), false, false, pins, seen);
        // Only manual_saves is searched into subfolders, and the two scenario folders always treat
        // their files as checkpoint envelopes.
        CollectFolder(Path.Combine(root,"manual_saves"), true, false, pins, seen);
        CollectFolder(Path.Combine(root,"scenario_runs"), false, true, pins, seen);
        CollectFolder(Path.Combine(root,"scenario_recovery"), false, true, pins, seen);
        CollectFolder(Path.Combine(root,"sponsored_recovery"), false, false, pins, seen);
        return pins;
    }

    private static void CollectFolder(string folder, bool recursive, bool scenario, List<(string,string)> pins, HashSet<(string,string)> seen)
    {
        // A missing folder contributes nothing rather than failing.
        if (!Directory.Exists(folder)) return;
        var stack = new Stack<string>();
        stack.Push(folder);
        while (stack.Count > 0)
        {
            string directory = stack.Pop();
            // Each popped directory, including the starting folder, is rejected if it is a link,
            // so the walk never follows one.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Cannot inspect linked checkpoint folder '" + directory + "'.");
            foreach (string entry in OrdinalListing.Entries(directory))
            {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Subfolders of a non-recursive folder are ignored, and pushing onto a stack
                    // makes the walk depth-first.
                    if (recursive) stack.Push(entry);
                    continue;
                }
                if (!Path.GetExtension(entry).Equals(".json", StringComparison.OrdinalIgnoreCase)) continue;
                // The link check comes after the extension test, so only linked .json files abort
                // the walk and other linked files are skipped.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Cannot inspect linked checkpoint '" + entry + "'.");
                CollectFile(entry, scenario, pins, seen);
            }
        }
    }

    private static void CollectFile(string path, bool scenario, List<(string,string)> pins, HashSet<(string,string)> seen)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a saved world or mission attempt.");
            // Files carrying sponsoredSaveName or careerSaveName, and every file from a scenario
            // folder, are envelopes whose world sits under checkpoint.
            bool sponsored = root.TryGetProperty("sponsoredSaveName", out _);
            if (scenario || sponsored ||
                root.TryGetProperty("careerSaveName", out _))
            {
                // The envelope needs an integer schemaVersion equal to 1 and a checkpoint property
                // before the inner value is validated as a world.
                if (!ReadVersion(root, out int envelopeVersion) ||
                    envelopeVersion != (sponsored ? 1 : 1) ||
                    !root.TryGetProperty("checkpoint", out JsonElement nested))
                    throw new InvalidDataException("Unsupported mission checkpoint format.");
                root = nested;
            }
            // The world must be an object with schemaVersion from 1 to 101 inclusive and a vessels
            // array, even when it declares no mods.
            if (root.ValueKind != JsonValueKind.Object || !ReadVersion(root, out int schemaVersion) ||
                schemaVersion < 1 || schemaVersion > 101 ||
                !root.TryGetProperty("vessels", out JsonElement vessels) || vessels.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Unsupported saved-world format.");
            // A world without requiredMods adds no pins, but a value that is present and not an
            // array is an error.
            if (!root.TryGetProperty("requiredMods", out JsonElement requirements)) return;
            if (requirements.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Invalid mod requirements.");
            foreach (JsonElement requirement in requirements.EnumerateArray())
            {
                // Each entry must be an object whose id and version are non-blank strings, and a
                // single bad entry fails the whole file.
                if (requirement.ValueKind != JsonValueKind.Object ||
                    !requirement.TryGetProperty("id", out JsonElement id) ||
                    !requirement.TryGetProperty("version", out JsonElement version) ||
                    id.ValueKind != JsonValueKind.String ||
                    version.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(id.GetString()) || string.IsNullOrWhiteSpace(version.GetString()))
                    throw new InvalidDataException("Invalid mod requirements.");
                var pin = (id.GetString()!, version.GetString()!);
                if (seen.Add(pin)) pins.Add(pin);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        { throw new InvalidDataException("Cannot inspect mod requirements in '" + path + "': " + exception.Message, exception); }
    }

    /// <summary>
    /// Returns false, leaving version at 0, when schemaVersion is missing, is not a number, or is
    /// not a whole value that fits in an int, such as 1.5.
    /// </summary>
    private static bool ReadVersion(JsonElement value, out int version)
    {
        version = 0;
        return value.TryGetProperty("schemaVersion", out JsonElement element) &&
               element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out version);
    }
}
