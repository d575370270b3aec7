using System.Text;

namespace GarleZa.Mods;

/// <summary>Mod GPU-shader slots: the ONE place the strict-UTF-8 text decode and the
/// slot cap live, so every producer of a shader bundle file applies identical rules.</summary>
public static class ModShaders
{
    /// <summary>Per-file byte cap (256 KB) — an oversized <c>shaders/*</c> file is a
    /// bundle error.</summary>
    public const int MaxCodeBytes = 262144;

    /// <summary>UTF-8 text → code, without a BOM (a Byte Order Mark); throws on invalid UTF-8 sequences or unpaired surrogates. Shared by bundle read/convert/unpack.</summary>
    static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>UTF-8 text → normalized code: BOM stripped, invalid bytes rejected (false).</summary>
    public static bool TryDecode(byte[] bytes, out string code)
    {
        var span = bytes.AsSpan();
        // Stripped before decoding because the decoder would otherwise keep the BOM as a leading
        // U+FEFF in the code.
        if (span.StartsWith(Bom)) span = span[3..];
        try
        {
            code = Strict.GetString(span);
            return true;
        }
        catch (ArgumentException)
        {
            // The out value must be assigned on failure too; callers rely only on the false
            // result.
            code = "";
            return false;
        }
    }

    static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>Code → canonical UTF-8 bytes exactly as saved and shipped.</summary>
    public static byte[] Encode(string code) => new UTF8Encoding(false).GetBytes(code);

    /// <summary>Reads a loose mod folder's <c>shaders/</c> directory → slot filename ->
    /// code: top-level files only, valid slot names only (stray files skipped), the cap,
    /// BOM-stripping decode; every problem is reported to <paramref name="errors"/>
    /// prefixed with <paramref name="modId"/>. Results are sorted by name.</summary>
    internal static SortedDictionary<string, string> ReadFolder(string? modDirectory,
        string modId, List<string> errors)
    {
        // Ordinal ordering keeps slot order independent of culture.
        var slots = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var shadersDir = Path.Combine(modDirectory!, "shaders");
        // A mod without a shaders folder simply has no slots; this is not an error.
        if (!Directory.Exists(shadersDir)) return slots;
        foreach (var path in Core.Assets.OrdinalListing.Files(shadersDir, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // Files with invalid slot names are skipped without an error.
            if (!Persistence.ShaderOverrideStore.IsValidName(name)) continue;
            try
            {
                // Length gate BEFORE ReadAllBytes: a stray huge file streams nothing.
                if (new FileInfo(path).Length > ModShaders.MaxCodeBytes)
                {
                    // MaxCodeBytes / 1024 prints as 256.
                    errors.Add($"{modId}: shader {name} is larger than {ModShaders.MaxCodeBytes / 1024} KB");
                    continue;
                }
                if (!ModShaders.TryDecode(File.ReadAllBytes(path), out var code))
                    errors.Add($"{modId}: shader {name} is not valid UTF-8 text");
                else
                    slots[name] = code;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is reported and the remaining slots are still read.
                errors.Add($"{modId}: shader {name} could not be read");
            }
        }
        return slots;
    }
}
