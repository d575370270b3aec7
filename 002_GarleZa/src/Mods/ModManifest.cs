/*
 * Holds one mod's definitions as raw JSON arrays and objects, together with its solar-system,
 * galaxy and start settings, and converts it to and from JSON text. TryFromJson checks the shape
 * of a parsed object and collects every problem into a CodecErrors list, returning null if any
 * were found; FromJson wraps it and throws instead. ToJson writes the manifest back and leaves out
 * anything empty or at its default, which TryFromJson reads back as the same value. With builds
 * altered copies: item arrays pass through ModLayout.SortItems, the removed-id lists go into new
 * lists, and the start and deep-sky objects are deep-cloned.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// One universe-overhaul mod, read from and written to JSON.
///
/// On top of the mod's definitions it carries:
///
///   <c>replaceSolarSystem</c>  whether the bodies it defines replace the stock
///                              solar system or are added to it as extra bodies.
///   <c>homeBodyId</c>          which body a replacement solar system starts on.
///   <c>start</c>               the loadout a launch begins from.
/// </summary>
public sealed class ModManifest
{
    /// <summary>
    /// Id, Name and Version are required; TryFromJson rejects a manifest in which any of them is
    /// missing, is not a string or is an empty string.
    /// </summary>
    public required string Id            { get; init; }
    public required string Name          { get; init; }
    public required string Version       { get; init; }
    public string           Author          { get; init; } = "";
    public string           Description     { get; init; } = "";
    /// <summary>
    /// 100 is also the value TryFromJson uses when "loadOrder" is absent, so a default order
    /// survives a round trip.
    /// </summary>
    public int              LoadOrder       { get; init; } = 100;
    /// <summary>
    /// Each item array holds raw JSON entries; TryFromJson and With both order them with
    /// ModLayout.SortItems for their kind.
    /// </summary>
    public JsonArray        Parts           { get; init; } = new();
    public JsonArray        Bodies          { get; init; } = new();
    /// <summary>
    /// The removed-id lists hold only non-empty strings when read, because ReadStringList drops any
    /// other entry.
    /// </summary>
    public IReadOnlyList<string> RemovedBodyIds { get; init; } = Array.Empty<string>();
    public JsonArray        Structures      { get; init; } = new();
    public JsonArray        StructurePresets { get; init; } = new();
    public IReadOnlyList<string> RemovedStructureIds { get; init; } = Array.Empty<string>();
    public JsonArray        Skins           { get; init; } = new();
    public JsonArray        Asteroids       { get; init; } = new();
    public IReadOnlyList<string> RemovedAsteroidIds { get; init; } = Array.Empty<string>();
    public JsonArray        AppearanceStyles { get; init; } = new();
    public JsonArray        StarSystems     { get; init; } = new();
    public JsonArray        HudWindows      { get; init; } = new();

    /// <summary>
    /// Whether this mod's bodies replace the stock solar system outright, or join
    /// it. False is the default.
    /// </summary>
    public bool ReplaceSolarSystem { get; init; }

    /// <summary>
    /// The body a replacement solar system starts on.
    /// </summary>
    public string? HomeBodyId { get; init; }

    /// <summary>
    /// The mod's own dynamics for a replacement universe; under a join the stock
    /// dynamics apply.
    /// </summary>
    public GravityModel? GravityModel { get; init; }

    /// <summary>
    /// Whether this mod lays out its own galaxy ("galaxy": "empty", "none" or a
    /// procedural universe) instead of keeping the stock one.
    /// </summary>
    public bool EmptyGalaxy { get; init; }

    /// <summary>A procedural galaxy layout, when the mod wrote one rather than naming a fixed layout.</summary>
    public UniverseSpec? Universe { get; init; }

    /// <summary>Named galaxy layouts. A procedural universe stores its layout in <see cref="Universe"/>.</summary>
    public const string GalaxyEmpty = "empty";
    /// <summary>
    /// "stock" keeps the stock galaxy and is never written out; a manifest without a galaxy key
    /// reads back as stock.
    /// </summary>
    public const string GalaxyStock = "stock";
    /// <summary>
    /// Read as a second spelling of "empty"; ToJson writes GalaxyEmpty, so "none" becomes "empty"
    /// after a round trip.
    /// </summary>
    private const string GalaxyEmptyAlias = "none";

    /// <summary>Optional "start": the loadout a launch begins from.</summary>
    public JsonObject? Start { get; init; }

    /// <summary>Optional "nebulae": deep-sky patch section for nebulae.</summary>
    public JsonObject? Nebulae { get; init; }
    /// <summary>Optional "clusters": deep-sky patch section for clusters.</summary>
    public JsonObject? Clusters { get; init; }
    /// <summary>Optional "galaxies": deep-sky patch section for galaxies.</summary>
    public JsonObject? Galaxies { get; init; }

    /// <summary>
    /// Adds the top-level bodies to the bodies of each star system; a system entry that is not an
    /// object or has no "bodies" array adds nothing. Example: 3 bodies and systems holding 2 and 4
    /// bodies give 9.
    /// </summary>
    public int CountWorlds(){
        int n = Bodies.Count;
        foreach (JsonNode? sys in StarSystems)
            if (sys is JsonObject o && o["bodies"] is JsonArray bs) n += bs.Count;
        return n;
    }

    /// <summary>Whether any deep-sky patch section holds anything.</summary>
    public bool HasDeepSky
        => Nebulae is { Count: > 0 } || Clusters is { Count: > 0 } || Galaxies is { Count: > 0 };

    /// <summary>The patch section for one deep-sky kind.</summary>
    public JsonObject? DeepSkySection(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => Nebulae,
        DeepSkyKind.Cluster => Clusters,
        _ => Galaxies,
    };

    /// <summary>Returns a copy carrying one deep-sky patch section; an empty section
    /// clears it.</summary>
    public ModManifest WithDeepSkySection(DeepSkyKind kind, JsonObject? section)
    {
        // A section with no entries is stored as null, so an empty {} is never kept.
        // replaceDeepSky makes With take all three sections as passed: the two untouched ones get
        // their current value, and the chosen one can become null, which With's plain ?? fallback
        // would otherwise replace with the old section.
        var value = section is { Count: > 0 } ? section : null;
        return With(
            nebulae:  kind == DeepSkyKind.Nebula  ? value : Nebulae,
            clusters: kind == DeepSkyKind.Cluster ? value : Clusters,
            galaxies: kind == DeepSkyKind.Galaxy  ? value : Galaxies,
            replaceDeepSky: true);
    }

    /// <summary>
    /// Returns a copy of this manifest with the given values replaced; a null
    /// argument keeps the current value.
    /// </summary>
    public ModManifest With(
        string?                   id              = null,
        string?                   name            = null,
        string?                   version         = null,
        string?                   author          = null,
        string?                   description     = null,
        int?                      loadOrder       = null,
        JsonArray?                parts           = null,
        JsonArray?                bodies          = null,
        IReadOnlyList<string>?    removedBodyIds  = null,
        JsonArray?                structures      = null,
        JsonArray?                structurePresets = null,
        IReadOnlyList<string>?    removedStructureIds = null,
        JsonArray?                skins           = null,
        JsonArray?                appearanceStyles = null,
        bool?                     replaceSolarSystem = null,
        string?                   homeBodyId      = null,
        GravityModel?             gravityModel    = null,
        bool?                     emptyGalaxy     = null,
        UniverseSpec?             universe        = null,
        JsonArray?                asteroids       = null,
        IReadOnlyList<string>?    removedAsteroidIds = null,
        JsonArray?                starSystems     = null,
        JsonArray?                hudWindows      = null,
        JsonObject?               start           = null,
        bool                      clearStart      = false,
        JsonObject?               nebulae         = null,
        JsonObject?               clusters        = null,
        JsonObject?               galaxies        = null,
        bool                      replaceDeepSky  = false
    )
    {
        // A joining mod carries no home body and no dynamics of its own.
        bool replaceResolved = replaceSolarSystem ?? ReplaceSolarSystem;
        // EmptyGalaxy follows an explicit emptyGalaxy first, then becomes true if a new universe
        // is passed, else stays as it was. Examples: With(universe: u) gives EmptyGalaxy true and
        // Universe u; With(emptyGalaxy: false) gives false and no Universe; With(emptyGalaxy:
        // true) keeps the stored Universe. Because null means "keep", Start can only be removed
        // through clearStart.
        var manifest = new ModManifest
        {
            Id          = id          ?? Id,
            Name        = name        ?? Name,
            Version     = version     ?? Version,
            Author      = author      ?? Author,
            Description = description ?? Description,
            LoadOrder   = loadOrder   ?? LoadOrder,

            ReplaceSolarSystem = replaceResolved,
            HomeBodyId   = replaceResolved ? homeBodyId   ?? HomeBodyId   : null,
            GravityModel = replaceResolved ? gravityModel ?? GravityModel : null,
            EmptyGalaxy = emptyGalaxy ?? (universe is not null || EmptyGalaxy),
            // Explicitly clearing the galaxy without a new layout drops the stored one.
            Universe = emptyGalaxy == false && universe is null ? null : universe ?? Universe,

            Parts    = ModLayout.SortItems(ModLayout.Parts,     parts    ?? Parts),
            Bodies   = ModLayout.SortItems(ModLayout.Bodies,    bodies   ?? Bodies),
            RemovedBodyIds = new List<string>(removedBodyIds ?? RemovedBodyIds),
            Structures    = ModLayout.SortItems(ModLayout.Structures, structures ?? Structures),
            StructurePresets = ModLayout.SortItems(ModLayout.Presets, structurePresets ?? StructurePresets),
            RemovedStructureIds = new List<string>(removedStructureIds ?? RemovedStructureIds),
            Skins         = ModLayout.SortItems(ModLayout.Skins, skins ?? Skins),
            AppearanceStyles = ModLayout.SortItems(ModLayout.AppearanceStyles, appearanceStyles ?? AppearanceStyles),

            Asteroids     = ModLayout.SortItems(ModLayout.Asteroids,   asteroids   ?? Asteroids),
            RemovedAsteroidIds = new List<string>(removedAsteroidIds ?? RemovedAsteroidIds),
            StarSystems   = ModLayout.SortItems(ModLayout.Systems,     starSystems ?? StarSystems),
            HudWindows    = ModLayout.SortItems(ModLayout.HudWindows,  hudWindows  ?? HudWindows),
            Start        = clearStart ? null : (start ?? Start)?.DeepClone().AsObject(),
            // With replaceDeepSky each section is taken as given, so a null one clears it.
            Nebulae   = (replaceDeepSky ? nebulae   : nebulae   ?? Nebulae)?.DeepClone().AsObject(),
            Clusters  = (replaceDeepSky ? clusters  : clusters  ?? Clusters)?.DeepClone().AsObject(),
            Galaxies  = (replaceDeepSky ? galaxies  : galaxies  ?? Galaxies)?.DeepClone().AsObject(),
        };
        return manifest;
    }
    /// <summary>
    /// A procedural universe takes precedence and is written as its own JSON; otherwise an empty
    /// galaxy becomes the string "empty", and null means the stock galaxy, which ToJson then omits.
    /// </summary>
    public static JsonNode? GalaxyJson(ModManifest manifest) => manifest.Universe is { } universe
        ? universe.ToJson()
        : manifest.EmptyGalaxy ? JsonValue.Create(GalaxyEmpty) : null;


    /// <summary>
    /// Keys are added in a fixed order, so the same manifest always produces the same text.
    /// </summary>
    public string ToJson()
    {
        var o = new JsonObject {
            ["id"]=Id,
            ["name"]=Name,
            ["version"]=Version,
        };
        // Empty Author and Description are left out; OptionalString reads an absent key back as
        // "".
        if (Author.Length>0) o["author"]=Author;
        if (Description.Length>0) o["description"]=Description;
        // loadOrder is always written, even at its default of 100.
        o["loadOrder"]=LoadOrder;

        // An absent list is read as empty, so omitting the array is lossless and keeps
        // the file's silhouette: a mod with no such thing writes no line for it.
        if (Parts.Count>0)         o["parts"]=Parts.DeepClone();
        // Written only when true, since an absent key is read as false.
        if (ReplaceSolarSystem)    o["replaceSolarSystem"]=ReplaceSolarSystem;
        if (HomeBodyId is not null) o["homeBodyId"]=HomeBodyId;
        // The enum is written under the name from ModLayout.GravityModelName, which TryFromJson
        // parses back with ModLayout.TryParseGravityModel.
        if (GravityModel.HasValue) o["gravityModel"]=ModLayout.GravityModelName(GravityModel.Value);
        // A procedural spec and the empty layout both end as one "galaxy" node.
        if (GalaxyJson(this) is { } galaxy) o["galaxy"]=galaxy;
        if (Bodies.Count>0)        o["bodies"]=Bodies.DeepClone();
        // The id lists are plain strings, so each one is written into a new JSON array with
        // AotJson.Add.
        if (RemovedBodyIds.Count>0)
        {
            JsonArray removed = new();
            foreach (string id in RemovedBodyIds) AotJson.Add(removed, id);
            o["removedBodyIds"]=removed;
        }
        if (Structures.Count>0)    o["structures"]=Structures.DeepClone();
        if (StructurePresets.Count>0) o["structurePresets"]=StructurePresets.DeepClone();
        if (RemovedStructureIds.Count>0)
        {
            JsonArray removed = new();
            foreach (string id in RemovedStructureIds) AotJson.Add(removed, id);
            o["removedStructureIds"]=removed;
        }
        if (Skins.Count>0)         o["skins"]=Skins.DeepClone();
        if (AppearanceStyles.Count>0) o["appearanceStyles"]=AppearanceStyles.DeepClone();
        if (Asteroids.Count>0)     o["asteroids"]=Asteroids.DeepClone();
        if (RemovedAsteroidIds.Count>0)
        {
            JsonArray removed = new();
            foreach (string id in RemovedAsteroidIds) AotJson.Add(removed, id);
            o["removedAsteroidIds"]=removed;
        }
        if (StarSystems.Count>0)   o["starSystems"]=StarSystems.DeepClone();
        if (HudWindows.Count>0)    o["hudWindows"]=HudWindows.DeepClone();
        // Start is written whenever it is set, even as an empty object, whereas the deep-sky
        // sections below need at least one entry.
        if (Start is not null)     o["start"]=Start.DeepClone();
        if (Nebulae is { Count: > 0 }) o["nebulae"]=Nebulae.DeepClone();
        if (Clusters is { Count: > 0 }) o["clusters"]=Clusters.DeepClone();
        if (Galaxies is { Count: > 0 }) o["galaxies"]=Galaxies.DeepClone();

        // Written as indented text using the options from JsonOptions.Indented.
        return o.ToJsonString(JsonOptions.Indented());
    }



    // -------------------------------------------------------------
    // from JSON
    // -------------------------------------------------------------
    public static ModManifest FromJson(JsonObject json)
    {
        // A null result or any collected error ends in a ModCodecException that carries every
        // message, so the caller sees all problems at once.
        CodecErrors errors=new CodecErrors();
        ModManifest? result=TryFromJson(json, errors);
        if(result==null || errors.IsNotEmpty) throw new ModCodecException(errors.ToList());
        return result;
    }

    public static ModManifest? TryFromJson(JsonObject json, CodecErrors errors)
    {
        // These shape checks run before the required fields are read, so a file with several
        // faults reports them together. Items later reads a non-array item key as an empty array.
        JsonNode? asteroids=json["asteroids"];
        if(asteroids!=null && !(asteroids is JsonArray))
            errors.Add("asteroids must be an array");
        JsonNode? removedAsteroids=json["removedAsteroidIds"];
        if(removedAsteroids!=null && !(removedAsteroids is JsonArray))
            errors.Add("removedAsteroidIds must be an array");
        JsonNode? systems=json["starSystems"];
        if(systems!=null && !(systems is JsonArray))
            errors.Add("starSystems must be an array");
        JsonNode? huds=json["hudWindows"];
        if(huds!=null && !(huds is JsonArray))
            errors.Add("hudWindows must be an array");
        JsonNode? start=json["start"];
        if(start!=null && !(start is JsonObject))
            errors.Add("start must be an object");
        // Each deep-sky section only has to be an object here; what it contains is not inspected
        // in this method.
        foreach(string section in new[]{"nebulae","clusters","galaxies"})
        {
            JsonNode? sky=json[section];
            if(sky!=null && !(sky is JsonObject))
                errors.Add(section+" must be an object with 'patches', 'removed' and 'added'");
        }


        // All three fields are read before the early return, so each missing field gets its own
        // error.
        string? id   = NonEmptyString(json,"id",errors);
        string? name = NonEmptyString(json,"name",errors);
        string? ver  = NonEmptyString(json,"version",errors);
        // Returning here skips every later check, so the only errors reported are these and the
        // shape errors above.
        if(id==null || name==null || ver==null) return null;
        bool replaceSolarSystem=false;
        JsonNode? rawReplace=json["replaceSolarSystem"];
        if(rawReplace!=null)
        {
            JsonValue? value=rawReplace as JsonValue;
            // TryGetValue<bool> accepts only JSON true or false; a string such as "true" is
            // reported as an error.
            if(value==null || !value.TryGetValue<bool>(out replaceSolarSystem))
                errors.Add("replaceSolarSystem must be a boolean");
        }

        // The body a replacement solar system starts on.
        string? homeBodyId=null;
        JsonNode? rawHome=json["homeBodyId"];
        if(rawHome!=null)
        {
            JsonValue? value=rawHome as JsonValue;
            // A whitespace-only id is rejected along with a non-string one.
            if(value==null || !value.TryGetValue<string>(out homeBodyId)
            || string.IsNullOrWhiteSpace(homeBodyId))
                errors.Add("homeBodyId must be a non-empty body id");
        }
        // This can add a second error when homeBodyId was present but invalid, because the invalid
        // value still counts as blank here.
        if(replaceSolarSystem && string.IsNullOrWhiteSpace(homeBodyId))
            errors.Add("A replacement solar system needs a homeBodyId");


        // The mod's own gameplay dynamics; only a replacement universe keeps them.
        GravityModel? gravityModel=null;
        // The model is parsed and checked even for a joining mod; it is dropped when the manifest
        // is built if replaceSolarSystem is false.
        JsonNode? rawGravity=json["gravityModel"];
        if(rawGravity!=null)
        {
            if(!(rawGravity is JsonValue v_gravity) || !v_gravity.TryGetValue<string>(out string? name_gravity)
            || !ModLayout.TryParseGravityModel(name_gravity,out GravityModel model))
                errors.Add("gravityModel must be \"patchedConics\" or \"nBody\"");
            else gravityModel=model;
        }
        string?              author      = OptionalString(json,"author",errors);
        string?              description = OptionalString(json,"description",errors);
        int                  loadOrder   = 100;
        JsonNode? rawOrder = json["loadOrder"];
        // TryGetValue<int> fails for a fraction such as 1.5 or a number outside the int range, and
        // either one is reported.
        if(rawOrder!=null)
        {
            JsonValue? value = rawOrder as JsonValue;
            if(value==null || !value.TryGetValue<int>(out loadOrder))
                errors.Add("loadOrder must be an integer");
        }
        bool emptyGalaxy=false;
        UniverseSpec? universe=null;
        JsonNode? rawGalaxy=json["galaxy"];
        if(rawGalaxy!=null)
        {
            string? galaxyName=null;
            // "stock" sets EmptyGalaxy to false, while "empty" and "none" set it to true. Any
            // other value goes to UniverseSpec.TryParse with the mod id, and a parsed spec turns
            // the galaxy empty. For an object that does not parse, this branch adds no error of
            // its own.
            bool namedLayout=rawGalaxy is JsonValue named
                && named.TryGetValue<string>(out galaxyName)
                && (galaxyName==GalaxyEmpty || galaxyName==GalaxyStock || galaxyName==GalaxyEmptyAlias);
            if(namedLayout)
                emptyGalaxy=galaxyName!=GalaxyStock;
            else if((universe=UniverseSpec.TryParse(rawGalaxy,id,errors))!=null)
                emptyGalaxy=true;
            else if(rawGalaxy is not JsonObject)
                errors.Add("galaxy must be \"stock\", \"empty\", \"procedural\" or a procedural universe object");
        }

        // The check covers the whole list, so errors already in it when it was passed in also make
        // this return null.
        if(errors.IsNotEmpty) return null;

        // GravityModel is kept only for a replacement solar system. Start and the deep-sky
        // sections are deep-cloned, so the manifest never shares nodes with the source JSON.
        ModManifest manifest=new ModManifest{
            Id=id, Name=name, Version=ver,
            ReplaceSolarSystem=replaceSolarSystem,
            GravityModel=replaceSolarSystem ? gravityModel : null,
            EmptyGalaxy=emptyGalaxy,
            Universe=universe,
            HomeBodyId=homeBodyId,
            Author=author,
            Description=description,
            LoadOrder=loadOrder,
            Parts         = Items(json, ModLayout.Parts),
            Bodies        = Items(json, ModLayout.Bodies),
            RemovedBodyIds = ReadStringList(json[ModLayout.Bodies.RemovedKey] as JsonArray),
            Structures    = Items(json, ModLayout.Structures),
            StructurePresets = Items(json, ModLayout.Presets),
            RemovedStructureIds = ReadStringList(json[ModLayout.Structures.RemovedKey] as JsonArray),
            Skins         = Items(json, ModLayout.Skins),
            Asteroids     = Items(json, ModLayout.Asteroids),
            RemovedAsteroidIds = ReadStringList(json[ModLayout.Asteroids.RemovedKey] as JsonArray),
            AppearanceStyles = Items(json, ModLayout.AppearanceStyles),
            StarSystems   = Items(json, ModLayout.Systems),
            HudWindows    = Items(json, ModLayout.HudWindows),
            Start         = (json["start"] as JsonObject)?.DeepClone().AsObject(),
            Nebulae       = (json["nebulae"] as JsonObject)?.DeepClone().AsObject(),
            Clusters      = (json["clusters"] as JsonObject)?.DeepClone().AsObject(),
            Galaxies      = (json["galaxies"] as JsonObject)?.DeepClone().AsObject(),
        };
        return manifest;
    }

    /// <summary>
    /// Looks up the array under the kind's manifest key and sorts it; a missing or non-array value
    /// gives a new empty array.
    /// </summary>
    private static JsonArray Items(JsonObject json, ModLayout.ItemKind kind)
        => json[kind.ManifestKey] is JsonArray a ? ModLayout.SortItems(kind, a) : new JsonArray();

    /// <summary>
    /// Keeps only string entries that are not empty, in their original order. Example: ["a", 3, "",
    /// "b"] gives ["a", "b"]. An absent or empty array returns the shared empty array.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(JsonArray? array)
    {
        if (array is null || array.Count == 0) return Array.Empty<string>();
        List<string> ids = new(array.Count);
        foreach (JsonNode? node in array)
            if (node is JsonValue leaf && leaf.TryGetValue<string>(out string? id) && id.Length > 0)
                ids.Add(id);
        return ids;
    }

    /// <summary>
    /// An absent key gives "". A non-string value is reported and also gives "", although the
    /// manifest is not built in that case because the error list is no longer empty.
    /// </summary>
    private static string OptionalString(JsonObject json,string key,CodecErrors errors)
    {
        JsonNode? value=json[key];
        if(value==null) return "";
        if(value is JsonValue leaf && leaf.TryGetValue<string>(out string? text)) return text;
        errors.Add(key+" must be a string");
        return "";
    }

    /// <summary>
    /// A missing key reports "is required". A value that is present but not a string, or is "",
    /// reports "must be a non-empty string". Example: "id": 5 fails TryGetValue, so text stays null
    /// and the second error is added. A string of only spaces passes this check.
    /// </summary>
    private static string? NonEmptyString(JsonObject json,string key,CodecErrors errors)
    {
        JsonNode? value=json[key];
        if(value==null){ errors.Add(key+" is required"); return null; }
        string? text=null;
        if(value is JsonValue v) v.TryGetValue<string>(out text);
        if(string.IsNullOrEmpty(text)){ errors.Add(key+" must be a non-empty string"); return null; }
        return text;
    }
}
