/*
 * A two-way checkpoint codec: subclasses override the primitive hooks to write or read, and the
 * helpers build maps, enums and fixed-length arrays out of those hooks. The same call sequence
 * therefore serves saving and loading. The base hooks hand their input straight back, and
 * LargeCount defers to Count.
 */
namespace GarleZa.Core.Sim;

/// <summary>
/// Two-way checkpoint visitor: the same calls write a state when saving and
/// read it back when <see cref="IsReading"/> is set.
/// </summary>
internal abstract class StateCheckpointArchive
{
    internal abstract bool IsReading { get; }

    internal virtual bool Boolean(bool value) => value;

    internal virtual int Integer(int value) => value;

    internal virtual double Number(double value) => value;

    internal virtual string? Text(string? value) => value;

    internal virtual int Count(int value) => value;

    internal virtual int LargeCount(int value) => Count(value);

    internal virtual T Reference<T>(T value) where T : class => value;

    internal void Map<T>(Dictionary<string, T> values, Func<StateCheckpointArchive, T, T> visit)
    {
        // The count goes first; when reading, the returned value is the stored count and the map
        // is rebuilt from empty.
        int count = LargeCount(values.Count);
        if (IsReading)
        {
            values.Clear();
            for (int i = 0; i < count; i++)
            {
                // When reading, the Text argument is ignored and visit receives default, so the
                // callback must return the value it reads.
                string key = Text(null) ?? throw new ArgumentException("Missing checkpoint map key.");
                if (!values.TryAdd(key, visit(this, default!)))
                    throw new ArgumentException("Duplicate checkpoint map key.");
            }
            return;
        }
        foreach (var entry in values)
        {
            Text(entry.Key);
            visit(this, entry.Value);
        }
    }

    internal T Enumeration<T>(T value) where T : struct, Enum
    {
        int raw = Integer(Convert.ToInt32(value));
        T result = (T)Enum.ToObject(typeof(T), raw);
        // Catches values the enum cannot hold: a byte-based enum read back as 300 becomes 44,
        // which fails the comparison.
        if (Convert.ToInt64(result) != raw || !Enum.IsDefined(result))
            throw new ArgumentException("Invalid checkpoint enum.");
        return result;
    }

    internal void Fixed(double[] values)
    {
        RequireLength(values.Length);
        for (int i = 0; i < values.Length; i++)
            values[i] = Number(values[i]);
    }

    internal void Fixed(int[] values)
    {
        RequireLength(values.Length);
        for (int i = 0; i < values.Length; i++)
            values[i] = Integer(values[i]);
    }

    internal void Fixed(bool[] values)
    {
        RequireLength(values.Length);
        for (int i = 0; i < values.Length; i++)
            values[i] = Boolean(values[i]);
    }

    internal void RequireLength(int length)
    {
        // When reading, a stored length that differs from the array throws, so arrays are never
        // resized.
        if (Count(length) != length)
            throw new ArgumentException("Checkpoint state shape does not match its program.");
    }

    internal int SchemaVersion { get; set; } = int.MaxValue;
}
