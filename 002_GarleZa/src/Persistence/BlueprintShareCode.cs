using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GarleZa.Persistence;

using GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Pack/unpack a <see cref="GridBlueprint"/> as a single copy-pasteable text line: the <c>SG1:</c>
/// magic, then the GZip(<see cref="BlueprintCodec"/> JSON) payload in Base64.
/// </summary>
public static class BlueprintShareCode
{
    public const string Magic = "SG1:";

    /// <summary>
    /// A sane upper bound on inflated-to-compressed ratio, enough to reject a zip-bomb (unbounded memory).
    /// </summary>
    public const int MaxExpansion = 100;

    /// <summary>Floor for the ratio bound, so a tiny share code is not rejected while a genuine blueprint inflates.</summary>
    public const long MinDecodedAllowance = 4L << 20;

    public static string Encode(GridBlueprint blueprint) => EncodeJson(BlueprintCodec.Encode(blueprint));

    public static string Encode(CraftBlueprint craft) => EncodeJson(CraftBlueprintCodec.Encode(craft));

    private static string EncodeJson(string json)
    {
        var utf8 = Encoding.UTF8.GetBytes(json);

        using var ms = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its trailer is flushed. leaveOpen
        // keeps ms readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(utf8, 0, utf8.Length);

        return Magic + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// No caller cap applies, so only the ratio bound and its floor limit inflation.
    /// </summary>
    public static GridBlueprint Decode(string code) => DecodeCraft(code).Blueprint;

    /// <summary>Decodes with a caller-supplied cap on the inflated size, so a caller holding a tighter absolute bound than the installation one can pass it through.</summary>
    public static GridBlueprint Decode(string code, long maxDecodedBytes) => DecodeCraft(code, maxDecodedBytes).Blueprint;

    public static CraftBlueprint DecodeCraft(string code, long maxDecodedBytes = long.MaxValue)
    {
        string json = UnpackJson(code, maxDecodedBytes);
        // Any codec failure surfaces as the share-code exception, carrying the codec's message.
        try { return CraftBlueprintCodec.DecodeImported(json, true); }
        catch (Exception e) { throw new BlueprintShareCodeException(Loc.F("The share code is not a valid rocket: {0}", e.Message)); }
    }

    internal static string UnpackJson(string code, long maxDecodedBytes = long.MaxValue)
    {
        // Tolerate whitespace/pasted newlines but reject anything that isn't a known magic prefix.
        string trimmed = Regex.Replace(code, @"\s+", "");

        if (!trimmed.StartsWith(Magic, StringComparison.Ordinal))
            throw new BlueprintShareCodeException(Loc.F("This does not look like a rocket share code. Expected one starting with \"{0}\".", Magic));

        string b64 = trimmed.Substring(Magic.Length);

        byte[] gz;
        try { gz = Convert.FromBase64String(b64); }
        catch { throw new BlueprintShareCodeException(Loc.T("The share code is truncated or has invalid characters.")); }

        // Inflate at most a bounded number of bytes. A blueprint decodes to hundreds of KB while its gzip is a few KB,
        // so without this a maliciously tiny code expands to unbounded memory (zip-bomb).
        // The cap is the tighter of the installation-wide ceiling and the caller's own tolerance.
        long generousBound = Math.Max(MinDecodedAllowance, (long)gz.Length * MaxExpansion);
        // The caller's cap can only tighten the bound. For example, a 2 KB payload allows max(4
        // MiB, 200 KB) = 4 MiB, and a 100 KB payload allows 10,000,000 bytes.
        long bound = Math.Min(generousBound, maxDecodedBytes);
        byte[] bytes;
        try
        {
            using var ms = new MemoryStream(gz);
            using var decompressor = new GZipStream(ms, CompressionMode.Decompress);
            using var gunzip = new MemoryStream();
            var buf = new byte[81920];
            long total = 0;
            int read;
            while ((read = decompressor.Read(buf, 0, buf.Length)) > 0)
            {
                total += read;
                // The check runs before the write, so the output buffer never holds more than the
                // bound.
                if (total > bound)
                    // Cite the limit by kind: a caller's own bound is advice about the caller, not about
                    // this installation's ceiling, and is therefore not named as one.
                    throw new BlueprintShareCodeException(bound == generousBound ? Loc.T("The share code expands far more than any rocket, so it is not a valid rocket.") : Loc.F("This rocket is larger than the {0} MB allowed here.", maxDecodedBytes / (1024 * 1024)));
                gunzip.Write(buf, 0, read);
            }
            bytes = gunzip.ToArray();
        }
        catch (BlueprintShareCodeException) { throw; }
        catch { throw new BlueprintShareCodeException(Loc.T("The share code is corrupted (gzip step failed).")); }

        try { return Encoding.UTF8.GetString(bytes); }
        catch { throw new BlueprintShareCodeException(Loc.T("The share code contains invalid text encoding.")); }
    }
}

/// <summary>
/// The message is already localized text shown as is.
/// </summary>
public sealed class BlueprintShareCodeException : Exception
{
    public BlueprintShareCodeException(string message) : base(message) { }
}
