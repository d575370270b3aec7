/*
 * Collects error messages in the order they are added; ModCodecException carries such a list and
 * prints each entry as an indented bullet under its header.
 */
namespace GarleZa.Core.Codec;

public sealed class CodecErrors
{
    private readonly List<string> _entries = new();
    public void Add(string message) => _entries.Add(message);
    public bool IsEmpty => _entries.Count == 0;
    public bool IsNotEmpty => _entries.Count > 0;
    public int Count => _entries.Count;
    /// <summary>
    /// Returns a read-only view over the live list, so later Add calls show through it.
    /// </summary>
    public IReadOnlyList<string> ToList() => _entries.AsReadOnly();
    public override string ToString() => string.Join("\n", _entries);
}

/// <summary>Raised by codecs and I/O loaders with an accumulated error list.</summary>
public sealed class ModCodecException : Exception
{
    public IReadOnlyList<string> Errors { get; }
    public ModCodecException(IReadOnlyList<string> errors)
        : base("ModCodecException:\n  - " + string.Join("\n  - ", errors))
    {
        Errors = errors;
    }
}
