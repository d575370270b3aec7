/*
 * Turns a flight program into a text share code and back. Encode serializes it with
 * FlightProgramCodec, gzips the UTF-8 JSON, base64-encodes the bytes and prepends Magic, and
 * Decode undoes those steps in reverse order. Both directions cap the JSON at MaxDecodedBytes, and
 * malformed codes are reported as FlightProgramShareCodeException.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GarleZa.Persistence;

public sealed class FlightProgramShareCodeException(string message) : Exception(message);

/// <summary>
/// Portable share code for a complete flight program: prefixed base64 over a
/// gzip stream of the program's JSON.
/// </summary>
public static class FlightProgramShareCode
{
    public const string Magic = "RFP1:";
    /// <summary>
    /// Also checked chunk by chunk while decompressing, so a tiny code cannot inflate into
    /// unbounded memory.
    /// </summary>
    public const long MaxDecodedBytes = 512L * 1024;
    /// <summary>
    /// Rejects oversized input before the regex and base64 work runs.
    /// </summary>
    public const int MaxCodeChars = 1024 * 1024;

    /// <summary>Encodes a program. Throws FlightProgramShareCodeException when the JSON exceeds <see cref="MaxDecodedBytes"/>.</summary>
    public static string Encode(GarleZa.Core.Scripting.FlightProgram program)
    {
        var json = Encoding.UTF8.GetBytes(FlightProgramCodec.Encode(program));
        if (json.Length > MaxDecodedBytes)
            throw new FlightProgramShareCodeException(Loc.T("This program is too large to share as a code."));

        using var memory = new MemoryStream();
        // Disposing the gzip stream at the end of this block flushes its footer into memory before
        // ToArray reads it; leaveOpen keeps memory readable afterwards.
        using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(json, 0, json.Length);
        return Magic + Convert.ToBase64String(memory.ToArray());
    }

    /// <summary>Decodes a share code. Whitespace-tolerant. Throws FlightProgramShareCodeException on any malformed input.</summary>
    public static ImportedFlightProgram Decode(string code)
    {
        if (code.Length > MaxCodeChars)
            throw new FlightProgramShareCodeException(Loc.T("The program code is too long."));

        // Whitespace is stripped so codes split across lines still decode, and the prefix check
        // sees the cleaned text.
        var cleaned = Regex.Replace(code, @"\s+", "");
        if (!cleaned.StartsWith(Magic, StringComparison.Ordinal))
            throw new FlightProgramShareCodeException(Loc.F("Expected a program code starting with \"{0}\".", Magic));

        byte[] gz;
        try { gz = Convert.FromBase64String(cleaned[Magic.Length..]); }
        catch { throw new FlightProgramShareCodeException(Loc.T("The program code is truncated or has invalid characters.")); }

        // Codec and gzip errors raised here are rewrapped with their message, while the size-limit
        // exception passes through unchanged.
        try
        {
            using var source = new MemoryStream(gz);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            using var decoded = new MemoryStream();
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // Counting per chunk stops inflation as soon as the limit is crossed.
                if (total > MaxDecodedBytes)
                    throw new FlightProgramShareCodeException(Loc.T("The program code expands past the 512 KB limit."));
                decoded.Write(buffer, 0, read);
            }
            var json = Encoding.UTF8.GetString(decoded.ToArray());
            return new ImportedFlightProgram(FlightProgramCodec.Decode(json));
        }
        catch (FlightProgramShareCodeException) { throw; }
        catch (Exception e) { throw new FlightProgramShareCodeException(Loc.F("The program code is invalid: {0}", e.Message)); }
    }
}
