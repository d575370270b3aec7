/*
 * Keeps an unfinished body edit on disk as one folder per body id, holding a versioned draft.json
 * and PNG files named by a kind prefix plus the first 16 hex digits of their SHA-256. Write calls
 * Read first, so a folder that Read rejected blocks any write. A write then either deletes the
 * folder, for a null patch, or checks identity and every picture, writes the pictures and the
 * JSON, and deletes PNGs the new draft no longer names. Read checks the version, the body id, the
 * identity and each picture's name against its hash, and turns any mismatch into a write-blocked
 * workspace with a notice instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// The folder of a body you are in the middle of editing: a save draft or a discarded new body.
/// It holds the picture as well as the numbers, and its own slug rather than the inside of the
/// mod, which keeps a half-made world out of every game until it is applied.
public sealed record BodyStudioWorkspace(
    JsonObject? Patch,
    byte[]? Picture,
    string? Notice = null,
    bool WriteBlocked = false)
{
    /// The draft layout's version; a draft of any other version is refused as unreadable.
    public const int WorkspaceVersion = 2;
    /// <summary>
    /// Name of the JSON file inside each body folder that lists the draft and the picture file
    /// names.
    /// </summary>
    private const string DraftFile = "draft.json";
    /// <summary>
    /// Each picture kind has its own prefix, and ReadPicture requires a reference to start with the
    /// expected one, so one kind's entry cannot load another kind's file.
    /// </summary>
    private const string PicturePrefix = "picture-";
    private const string ClosePicturePrefix = "closeup-";
    private const string HeightMapPrefix = "height-";
    private const string CloudMapPrefix = "clouds-";
    private const string DepthMapPrefix = "depth-";
    private const string ParkedPicturePrefix = "parked-";
    private const string GradientPrefix = "gradient-";
    private const string RingsPrefix = "rings-";
    /// <summary>
    /// Caps only the readable part of a folder name; the 8-digit hash is still appended after it.
    /// </summary>
    private const int FolderSlugLength = 40;

    /// <summary>
    /// NewSystemBodySlot appends this to a system id, and NewSlotSystem strips it back off.
    /// </summary>
    private static readonly string NewSystemBodySuffix = ":~new";

    /// <summary>
    /// Optional extra pictures, null when the draft names none; Read fills them through init.
    /// </summary>
    public byte[]? ClosePicture { get; init; }
    public byte[]? HeightMap { get; init; }
    public byte[]? CloudMap { get; init; }
    public byte[]? DepthMap { get; init; }
    public byte[]? AtmosphereGradient { get; init; }
    public byte[]? RingProfile { get; init; }
    public byte[]? ParkedPicture { get; init; }
    /// <summary>
    /// A deep copy of the draft's "studio" object; Look and LookArt come from the "archetype" and
    /// "art" entries of its "look" object.
    /// </summary>
    public JsonObject? Studio { get; init; }
    public string? Look { get; init; }
    public string? LookArt { get; init; }

    /// The slot that a system's new body is created into.
    public static string NewSystemBodySlot(string systemId) => systemId + NewSystemBodySuffix;
    /// <summary>
    /// Returns the system part of a slot id, or null. The length test needs at least one character
    /// before the suffix, so "sol:~new" gives "sol" but ":~new" alone gives null.
    /// </summary>
    private static string? NewSlotSystem(string? bodyId) =>
        bodyId is not null && bodyId.Length > NewSystemBodySuffix.Length && bodyId.EndsWith(NewSystemBodySuffix, StringComparison.Ordinal)
            ? bodyId[..^NewSystemBodySuffix.Length]
            : null;

    /// The patch's own name, which is what names its folder.
    public static string DraftName(JsonObject patch)
    {
        // A missing, non-string or blank name falls back to "New body".
        var name = BodyStudioEditTarget.String(patch["name"])?.Trim();
        return name is { Length: > 0 } ? name : "New body";
    }

    /// A folder for a body, derived from its id. The id holds characters a folder name cannot,
    /// and two ids may differ only in those characters, so the hash is what keeps drafts apart.
    public static string FolderName(string? bodyId)
    {
        // Every body with no id yet shares this one folder, which has no hash part.
        if (bodyId is null) return "new-body";
        var slug = ModIdentity.SlugSegment(bodyId);
        // Trimming hyphens after the cut keeps a trailing hyphen from doubling the separator
        // before the hash.
        if (slug.Length > FolderSlugLength) slug = slug[..FolderSlugLength].TrimEnd('-');
        // An id that yields no slug characters still gets a readable prefix.
        if (slug.Length == 0) slug = "body";
        // The hash covers the whole id, so ids cut to the same 40 characters or slugged alike
        // still get different folders.
        return slug + "-" + ContentHash(Encoding.UTF8.GetBytes(bodyId!))[..8];
    }

    /// <summary>
    /// A folder without draft.json is an ordinary empty workspace: no patch, no notice, writing
    /// allowed.
    /// </summary>
    internal static BodyStudioWorkspace Read(string directory, string? bodyId)
    {
        var folder = Path.Combine(directory, FolderName(bodyId));
        var file = Path.Combine(folder, DraftFile);
        if (!File.Exists(file)) return new BodyStudioWorkspace(null, null);
        try
        {
            // A root that parses as anything other than an object counts as unreadable.
            var root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
            // The version must be exactly 2, the stored bodyId must equal the requested one (both
            // may be null), and patch must be an object; each failure becomes a JsonException so
            // it lands in the catch below.
            if (root is null || root["workspaceVersion"]?.GetValue<int>() is not WorkspaceVersion
                || BodyStudioEditTarget.String(root["bodyId"]) != bodyId
                || root["patch"] is not JsonObject patch) throw new JsonException();
            // An identity failure throws InvalidOperationException, which the catch below also
            // takes, so a draft whose id drifted reads as unreadable.
            ValidateIdentity(bodyId, patch);
            var look = root["look"] as JsonObject;
            return new BodyStudioWorkspace(
                patch,
                ReadPicture(folder, root["picture"], PicturePrefix),
                null)
            {
                ClosePicture = ReadPicture(folder, root["closePicture"], ClosePicturePrefix),
                HeightMap = ReadPicture(folder, root["heightMap"], HeightMapPrefix),
                CloudMap = ReadPicture(folder, root["cloudMap"], CloudMapPrefix),
                DepthMap = ReadPicture(folder, root["depthMap"], DepthMapPrefix),
                AtmosphereGradient = ReadPicture(folder, root["gradient"], GradientPrefix),
                RingProfile = ReadPicture(folder, root["rings"], RingsPrefix),
                ParkedPicture = ReadPicture(folder, root["parkedPicture"], ParkedPicturePrefix),
                Studio = (root["studio"] as JsonObject)?.DeepClone().AsObject(),
                Look = BodyStudioEditTarget.String(look?["archetype"]),
                LookArt = BodyStudioEditTarget.String(look?["art"])
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException)
        {
            // Nothing is deleted or rewritten here, and WriteBlocked makes Write refuse until the
            // folder is fixed or moved.
            return new BodyStudioWorkspace(
                null,
                null,
                Loc.T("The saved body draft is unreadable or belongs to another body. Its files were preserved. Repair or move its folder in the mod's .body-studio folder before saving or applying."),
                true);
        }
    }

    /// <summary>
    /// A null patch discards the draft; otherwise every supplied picture replaces the draft's
    /// previous set.
    /// </summary>
    internal static void Write(
        string directory,
        string? bodyId,
        JsonObject? patch,
        byte[]? picture,
        byte[]? closePicture = null,
        string? look = null,
        string? lookArt = null,
        byte[]? heightMap = null,
        byte[]? cloudMap = null,
        byte[]? depthMap = null,
        byte[]? parkedPicture = null,
        JsonObject? studio = null,
        byte[]? gradient = null,
        byte[]? rings = null)
    {
        // Reading first means an unreadable draft is never overwritten or deleted, by either
        // branch below.
        var workspace = Read(directory, bodyId);
        if (workspace.WriteBlocked) throw new InvalidOperationException(workspace.Notice);
        var folder = Path.Combine(directory, FolderName(bodyId));
        if (patch is null)
        {
            // After removing this body's folder, the parent directory is removed too once it is
            // empty.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
                Directory.Delete(directory);
            return;
        }
        // The identity and all picture checks run before any folder or file is written, so a
        // rejected call leaves the previous draft as it was.
        ValidateIdentity(bodyId, patch);
        if (picture is not null && !PictureAllowed(picture))
            throw new InvalidOperationException("The draft picture is invalid.");
        if (closePicture is not null && !PictureAllowed(closePicture))
            throw new InvalidOperationException("The draft close-up picture is invalid.");
        if (heightMap is not null && !PictureAllowed(heightMap))
            throw new InvalidOperationException("The draft height map is invalid.");
        if (cloudMap is not null && !PictureAllowed(cloudMap))
            throw new InvalidOperationException("The draft cloud map is invalid.");
        if (depthMap is not null && !PictureAllowed(depthMap))
            throw new InvalidOperationException("The draft depth map is invalid.");
        if (gradient is not null && !PictureAllowed(gradient))
            throw new InvalidOperationException("The draft atmosphere gradient is invalid.");
        if (rings is not null && !PictureAllowed(rings))
            throw new InvalidOperationException("The draft ring strip is invalid.");
        if (parkedPicture is not null && !PictureAllowed(parkedPicture))
            throw new InvalidOperationException("The draft's switched-off picture is invalid.");
        Directory.CreateDirectory(folder);
        // picture and closePicture are always stored as keys, possibly null; the kinds below are
        // added only when given, and Read treats both the same.
        var root = new JsonObject
        {
            ["workspaceVersion"] = WorkspaceVersion,
            ["bodyId"] = bodyId,
            ["patch"] = patch.DeepClone(),
            ["picture"] = WritePicture(folder, picture, PicturePrefix),
            ["closePicture"] = WritePicture(folder, closePicture, ClosePicturePrefix)
        };
        if (WritePicture(folder, heightMap, HeightMapPrefix) is { } engravedName)
            root["heightMap"] = engravedName;
        if (WritePicture(folder, cloudMap, CloudMapPrefix) is { } cloudsName)
            root["cloudMap"] = cloudsName;
        if (WritePicture(folder, depthMap, DepthMapPrefix) is { } warpedName)
            root["depthMap"] = warpedName;
        if (WritePicture(folder, gradient, GradientPrefix) is { } shadedName)
            root["gradient"] = shadedName;
        if (WritePicture(folder, rings, RingsPrefix) is { } profiledName)
            root["rings"] = profiledName;
        if (WritePicture(folder, parkedPicture, ParkedPicturePrefix) is { } kettledName)
            root["parkedPicture"] = kettledName;
        // An empty studio object is not stored, so it reads back as null.
        if (studio is { Count: > 0 }) root["studio"] = studio.DeepClone();
        // The look is stored only with an archetype; its art may be null.
        if (look is not null)
            root["look"] = new JsonObject { ["archetype"] = look, ["art"] = lookArt };
        // The JSON is written after its pictures, so a written draft never names a picture that is
        // not yet on disk.
        AppPaths.WriteAllTextAtomic(Path.Combine(folder, DraftFile), root.ToJsonString(JsonOptions.Indented()));
        // Names are matched case-insensitively and in Unicode form C so the cleanup below still
        // recognises kept files on file systems that change case or form.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null entry is not a JsonValue and adds nothing.
        if (root["picture"] is JsonValue main) keep.Add(main.GetValue<string>().Normalize(NormalizationForm.FormC));
        foreach (var key in new[]
        {
            "closePicture", "heightMap", "cloudMap", "depthMap", "gradient", "rings", "parkedPicture"
        })
        {
            if (root[key] is JsonValue kept)
                keep.Add(kept.GetValue<string>().Normalize(NormalizationForm.FormC));
        }
        // Top-level PNGs from earlier writes that the new draft does not name are deleted, and
        // only after the JSON is saved.
        foreach (var path in Core.Assets.OrdinalListing.Files(folder, "*.png", SearchOption.TopDirectoryOnly))
            if (!keep.Contains(Path.GetFileName(path).Normalize(NormalizationForm.FormC))) File.Delete(path);
    }

    /// <summary>
    /// The name depends only on content, so a file already at that name is left as it is and
    /// unchanged pictures are not rewritten.
    /// </summary>
    private static string? WritePicture(string folder, byte[]? bytes, string prefix)
    {
        if (bytes is null) return null;
        var name = prefix + ContentHash(bytes)[..16] + ".png";
        var path = Path.Combine(folder, name);
        if (!File.Exists(path)) AppPaths.WriteAllBytesAtomic(path, bytes);
        return name;
    }

    /// <summary>
    /// A reference that is not a string makes GetValue throw, which Read's catch turns into an
    /// unreadable draft.
    /// </summary>
    private static byte[]? ReadPicture(string folder, JsonNode? reference, string prefix)
    {
        if (reference is null) return null;
        var name = reference.GetValue<string>();
        // Rejecting separators keeps every read inside this body's folder.
        if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.IndexOfAny(['/', '\\']) >= 0) throw new JsonException();
        // A missing file throws an IOException, which Read also catches.
        var bytes = File.ReadAllBytes(Path.Combine(folder, name));
        // Rebuilding the name from the bytes catches a file that was altered or swapped, and the
        // size check is repeated on every read.
        if (name != prefix + ContentHash(bytes)[..16] + ".png" || !PictureAllowed(bytes))
            throw new JsonException();
        return bytes;
    }

    /// <summary>
    /// Returns 64 lowercase hex digits; folder names take 8 and picture names take 16.
    /// </summary>
    private static string ContentHash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The bytes must carry readable PNG dimensions, and those dimensions must pass the mod asset
    /// policy.
    /// </summary>
    private static bool PictureAllowed(byte[] picture) =>
        ModAssetPathPolicy.TryReadPngDimensions(picture, out var width, out var height)
        && ModAssetPathPolicy.ImageDimensionsAllowed(width, height);

    /// <summary>
    /// For bodyId "sol:~new", "sol:moon" passes while "mars:moon" and "sol:~new" fail; for null,
    /// any id passes; otherwise the id must equal bodyId exactly.
    /// </summary>
    private static void ValidateIdentity(string? bodyId, JsonObject patch)
    {
        var id = BodyStudioEditTarget.Id(patch);
        if (id is null) throw new InvalidOperationException("The draft must keep the requested body identity.");
        // A body drafted in a system's new slot must take an id of its own inside that system.
        // An ordinary new body has no id yet, so any id is accepted for it.
        if (NewSlotSystem(bodyId) is { } newSystem
            ? !id.StartsWith(newSystem + ":", StringComparison.Ordinal) || id == bodyId
            : bodyId is not null && id != bodyId)
            throw new InvalidOperationException("The draft must keep the requested body identity.");
    }
}
