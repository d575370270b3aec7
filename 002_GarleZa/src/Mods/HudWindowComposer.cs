/*
 * Turns a mod's hudWindows JSON into custom instrument definitions. Stage checks each entry, gives
 * its folder id the mod's namespace, decodes it and collects every problem as a warning. Apply
 * then merges the staged definitions into a shared ordered dictionary, where a staged id replaces
 * any existing entry.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Persistence;

namespace GarleZa.Mods;

public static class HudWindowComposer
{
    public const int MaxPerMod = 32;

    public static string ComposeId(string modId, string fileId)
    {
        if (string.IsNullOrEmpty(fileId))
        {
            return null;
        }

        // An invalid mod id is first composed into a valid one, with "mod" as the fallback, before
        // its namespace is taken.
        var ns = ModIdentity.OwnerNamespace(ModIdentity.IsValidId(modId) ? modId : ModIdentity.ComposeId("", modId, "mod"));
        var composed = ns + fileId;
        // Null when the namespaced id breaks the instrument id rules, for example when it is too
        // long.
        return CustomInstrumentRules.IsValidId(composed) ? composed : null;
    }

    public static List<CustomInstrumentDef> Stage(ModManifest manifest, List<string> warnings)
    {
        var staged = new List<CustomInstrumentDef>();
        var windows = manifest.HudWindows;
        for (var index = 0; index < windows.Count; index++)
        {
            // The cap counts only staged windows, so skipped entries do not use it up. The count
            // left out includes the current window, so 40 entries stopped at index 32 report 8.
            if (staged.Count >= MaxPerMod)
            {
                warnings.Add($"{manifest.Id}: only the first {MaxPerMod} HUD windows are used; {windows.Count - index} left out.");
                break;
            }
            if (windows[index] is not JsonObject json)
            {
                warnings.Add($"{manifest.Id}: hudWindows[{index}] is not an object and was left out.");
                continue;
            }

            var fileId = json["id"] is JsonValue id && id.TryGetValue(out string raw) ? raw : "";
            var header = manifest.Id + ": hud/" + fileId;
            var composedId = ComposeId(manifest.Id, fileId);
            if (composedId == null)
            {
                warnings.Add($"{header}: the folder name must be lower-case a-z, 0-9, '.', '_' or '-' and short enough " +
                             $"that \"{manifest.Id}.\" plus it fits 57 characters; the window was left out.");
                continue;
            }

            var local = json.DeepClone().AsObject();
            // The id is removed from the decoded JSON because the composed, namespaced id is
            // passed to Decode separately.
            local.Remove("id");
            var decoded = CustomInstrumentCodec.Decode(local.ToJsonString(), composedId);
            foreach (var warning in decoded.Warnings)
            {
                warnings.Add($"{header}: {warning}");
            }
            if (decoded.Def == null)
            {
                warnings.Add($"{header}: {decoded.Error ?? "the window cannot be read"} The window was left out.");
                continue;
            }

            staged.Add(decoded.Def);
        }
        return staged;
    }

    public static void Apply(IReadOnlyList<CustomInstrumentDef> staged, OrderedDictionary<string, CustomInstrumentDef> merged)
    {
        foreach (var def in staged)
        {
            // A staged def whose id is already present replaces it; removing the old entry first
            // re-adds the def as a new entry rather than assigning over the old one.
            merged.Remove(def.Id);
            merged[def.Id] = def;
        }
    }
}
