/*
 * Holds at most Capacity values, one per path key from StoragePaths.Key, and returns a value only
 * when the whole key (path, stamp, catalog generation and pixel size) matches the one it was
 * stored with. Every add and removal touches _byPath and _recent together. A lookup with a
 * mismatched key drops the stale entry instead of returning it.
 */
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

public readonly record struct BlueprintThumbnailKey(
    string Path,
    FileStamp Stamp,
    int CatalogGeneration,
    int PixelSize);

/// <summary>Bounded lookup that can never apply bytes belonging to another file stamp.</summary>
public sealed class BlueprintThumbnailCache<T>
{
    /// <summary>
    /// Each entry is a node shared with _recent, so a hit or an eviction can move or drop it
    /// without searching the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(BlueprintThumbnailKey Key, T Value)>> _byPath =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// The front is the most recently put or hit entry, and the back is the next one to be evicted.
    /// </summary>
    private readonly LinkedList<(BlueprintThumbnailKey Key, T Value)> _recent = [];

    public BlueprintThumbnailCache(int capacity)
    {
        if (capacity < 1) throw new System.ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }

    public int Capacity { get; }
    public int Count => _byPath.Count;

    public bool TryGet(BlueprintThumbnailKey key, out T value)
    {
        if (_byPath.TryGetValue(StoragePaths.Key(key.Path), out var node))
        {
            // Record struct equality compares all four fields, so a new stamp, generation or pixel
            // size for the same path is a miss.
            if (node.Value.Key == key)
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            _recent.Remove(node);
            _byPath.Remove(StoragePaths.Key(key.Path));
        }
        value = default!;
        return false;
    }

    public void Put(BlueprintThumbnailKey key, T value)
    {
        if (_byPath.TryGetValue(StoragePaths.Key(key.Path), out var old))
        {
            _recent.Remove(old);
            _byPath.Remove(StoragePaths.Key(key.Path));
        }
        _byPath[StoragePaths.Key(key.Path)] = _recent.AddFirst((key, value));
        // Put first removes any entry for the same path, so only the new node can push Count over
        // Capacity. For example, with capacity 2 holding A and B, putting C evicts whichever of
        // them is at the back.
        while (_byPath.Count > Capacity && _recent.Last is { } oldest)
        {
            _recent.RemoveLast();
            _byPath.Remove(StoragePaths.Key(oldest.Value.Key.Path));
        }
    }
}
