/*
 * Builds lightweight listings of blueprint JSON without fully deserializing it. Parse streams the
 * top-level object once, keeping the name and schema version and counting the elements of the
 * parts and stages arrays. Each listing carries a FileStamp of UTC write time and length; being a
 * record struct, two stamps are equal exactly when both values match. Compare orders listings by
 * name case-insensitively, then by path. BlueprintLibrary groups listings with folder names.
 */
namespace GarleZa.Persistence;

using System.Text.Json;

public sealed record BlueprintLibrary(
    IReadOnlyList<BlueprintListing> Listings,
    IReadOnlyList<string> Folders);

public readonly record struct FileStamp(
    long LastWriteTicksUtc,
    long Length)
{
    public static FileStamp Of(FileInfo info)
    {
        return new FileStamp(info.LastWriteTimeUtc.Ticks, info.Length);
    }
}

public sealed record BlueprintListing(
    string Path,
    string Name,
    int PartCount,
    int StageCount,
    FileStamp Stamp)
{
    public string Folder { get; init; } = "";

    public static BlueprintListing? Parse(ReadOnlySpan<byte> json, string path, FileStamp stamp)
    {
        try
        {
            var reader = new Utf8JsonReader(json, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;

            string? name = null;
            int? schema = null;
            // -1 marks an absent parts array; an empty array counts 0 and still passes.
            int parts = -1;
            int stages = 0;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("name"u8)) { reader.Read(); if (reader.TokenType != JsonTokenType.String) return null; name = reader.GetString(); }
                else if (reader.ValueTextEquals("schemaVersion"u8)) { reader.Read(); if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out int schemaVersion)) return null; schema = schemaVersion; }
                else if (reader.ValueTextEquals("parts"u8)) { reader.Read(); if (reader.TokenType != JsonTokenType.StartArray) return null; parts = CountElements(ref reader); }
                else if (reader.ValueTextEquals("stages"u8)) { reader.Read(); if (reader.TokenType == JsonTokenType.StartArray) stages = CountElements(ref reader); else reader.Skip(); }
                else { reader.Read(); reader.Skip(); }
            }
            // Accepted only with a string name, a parts array and a schema version from 3 to 32;
            // for example, schema 2 returns null.
            return name != null && parts >= 0 && schema is >= 3 and <= 32 ? new BlueprintListing(path, name, parts, stages, stamp) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Entered with the reader on StartArray; Skip steps over nested content, so [{…},{…},3] counts
    /// 3, and the reader stops on EndArray.
    /// </summary>
    private static int CountElements(ref Utf8JsonReader reader)
    {
        int count = 0;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            count++;
            reader.Skip();
        }
        return count;
    }

    public static int Compare(BlueprintListing a, BlueprintListing b)
    {
        int byName = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        // Ordinal path tie-break keeps same-named listings in a stable order.
        return byName != 0 ? byName : StringComparer.Ordinal.Compare(a.Path, b.Path);
    }
}
