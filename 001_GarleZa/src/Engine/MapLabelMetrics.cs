using System;
using System.Runtime.CompilerServices;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// A memo of label sizes per text and font size, for one font at a time. Each
/// key hashes to one slot, and a later key that lands there replaces it. The
/// memo is cleared when the font changes.
/// </summary>
internal sealed class MapLabelMetrics : IDisposable
{
    internal long Hits { get; private set; }
    internal long Misses { get; private set; }
    internal int RetainedArrayBytes => (_entries?.Length ?? 0) * Unsafe.SizeOf<Entry>();

    internal Vector2 Measure(Font font, string text, int fontSize)
    {
        // Unsubscribes from the old font and empties the memo before taking the new one.
        if (!ReferenceEquals(font, _font))
        {
            Dispose();
            _font = font;
            font.Changed += Invalidate;
        }

        _entries ??= new Entry[Capacity];
        // Capacity is a power of two, so the mask acts as a modulo and also makes negative hashes
        // usable: -3 lands in slot 509.
        ref var entry = ref _entries[HashCode.Combine(text, fontSize) & (Capacity - 1)];
        if (entry.FontSize == fontSize && string.Equals(entry.Text, text, StringComparison.Ordinal))
        {
            ++Hits;
            return entry.Size;
        }

        ++Misses;
        var size = font.GetStringSize(text, HorizontalAlignment.Left, -1.0f, fontSize);
        // Replaces whatever key held the slot.
        entry = new Entry { Text = text, FontSize = fontSize, Size = size };
        return size;
    }

    private void Invalidate()
    {
        // Keeps the array and empties its slots.
        if (_entries is not null) Array.Clear(_entries);
    }

    public void Dispose()
    {
        if (_font is not null) _font.Changed -= Invalidate;
        _font = null;
        _entries = null;
        Hits = Misses = 0;
    }

    private const int Capacity = 512;
    private Entry[] _entries;
    private Font _font;

    private struct Entry
    {
        internal string Text;
        internal int FontSize;
        internal Vector2 Size;
    }
}
