using System.Text;

namespace GarleZa.Net;

/// <summary>
/// Frame kinds of the binary link transport: the first byte of a frame names its kind.
/// </summary>
public static class LinkBytes
{
    /// <summary>A packet.</summary>
    public const byte Packet = 1;

    /// <summary>A packed frame.</summary>
    public const byte Packed = 2;

    /// <summary>A batch frame.</summary>
    public const byte Batch = 3;

    /// <summary>A bulk frame.</summary>
    public const byte Bulk = 4;

    /// <summary>The peer capability word.</summary>
    public const string Capability = "bin";

    /// <summary>Whether the message is a byte-transport frame.</summary>
    public static bool Is(string message)
    {
        // An empty message is never a frame.
        if (message.Length == 0) return false;
        char c = message[0];
        // Compares the first character's code with the kind bytes 1 to 4. Text frames starting
        // with a printable character never match.
        return c >= Packet && c <= Bulk;
    }

    /// <summary>Whether the frame is a byte-transport frame.</summary>
    public static bool Is(ReadOnlySpan<byte> frame)
        => frame.Length > 0 && frame[0] >= Packet && frame[0] <= Bulk;

    /// <summary>Whether the frame is a byte-transport frame carrying this kind.</summary>
    public static bool IsKind(string message, byte kind)
        => message.Length > 0 && message[0] == kind;

    /// <summary>Copies a frame to bytes; its text is in Latin-1 by construction.</summary>
    public static int CopyTo(ReadOnlySpan<char> message, Span<byte> destination)
        => Encoding.Latin1.GetBytes(message, destination);
}
