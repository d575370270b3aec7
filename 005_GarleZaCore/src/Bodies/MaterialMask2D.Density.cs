using System.IO.Compression;

namespace GarleZa.Core.Bodies;

public sealed partial class MaterialMask2D
{
    /// <summary>
    /// Decodes the mask's base64 zlib cells, one byte per cell, into <paramref name="density"/>; with
    /// null it only checks that the data decodes to exactly Width × Height cells.
    /// </summary>
    private static void ReadDensity(in MaterialMaskDef def, byte[]? density)
    {
        int cells = def.Width * def.Height;
        byte[] target = density ?? new byte[cells];
        try
        {
            using var compressed = new MemoryStream(Convert.FromBase64String(def.DensityDeflateBase64 ?? ""));
            using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
            int read = 0;
            while (read < cells)
            {
                int n = zlib.Read(target, read, cells - read);
                if (n == 0) break;
                read += n;
            }
            // Too few cells, or any byte past the last cell, is a damaged mask.
            if (read != cells || zlib.ReadByte() != -1)
                throw new InvalidDataException($"Material mask density must hold exactly {cells} cells.");
        }
        catch (FormatException error)
        {
            throw new InvalidDataException("Material mask density is not valid base64.", error);
        }
    }
}
