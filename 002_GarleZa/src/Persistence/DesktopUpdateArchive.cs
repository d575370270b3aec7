/*
 * Hashes a downloaded file as lowercase hex and unpacks a .zip or a gzip-compressed tar into a
 * folder the caller names. The archive type comes from the fileName argument, not from the bytes,
 * and any other ending throws. RequiredFreeBytes is a plain multiple of the archive size, so a 100
 * MB archive asks for 700 MB.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Unpacks a downloaded release and measures it. The caller decides what is
/// expected of an archive, so nothing here assumes one.
/// </summary>
public static class DesktopUpdateArchive
{
    public static string Sha256Hex(string file)
    {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void Extract(string archive, string fileName, string destination)
    {
        // Earlier contents of destination are deleted first, so each extraction starts from an
        // empty folder.
        if (Directory.Exists(destination))
            Directory.Delete(destination, recursive: true);
        Directory.CreateDirectory(destination);

        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(archive, destination);
            return;
        }
        if (fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            using FileStream source = File.OpenRead(archive);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            // With overwriteFiles false, an entry whose target file already exists throws instead
            // of replacing it.
            TarFile.ExtractToDirectory(gzip, destination, overwriteFiles: false);
            return;
        }
        throw new InvalidOperationException("Unknown archive type: " + fileName);
    }

    /// <remarks>Seven bytes for each archive byte.</remarks>
    public static long RequiredFreeBytes(long archiveBytes) => archiveBytes * 7L;
}
