/*
 * Serializes a canonical body history by capturing its checkpoint and registering the catalog,
 * origin, head and each cursor's anchor and segment with a reference writer. The resulting object
 * table is stored next to a runtime blob of reference ids. Decoding runs in reverse: the object
 * table is decoded against the admitted solar system first, so the runtime ids can be resolved.
 * The checkpoint is then rebuilt and restored under a producer byte limit.
 * CanonicalCheckpointBindings checks objects bound during a restart against one captured history.
 * It swaps matching catalogs for the producer's and keeps one knot per index, and ValidateOrder
 * then confirms that knot times rise with index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Exact runtime checkpoint of canonical body history and captured cursors.</summary>
internal static class CanonicalBodyHistoryCheckpointCodec
{
    private const int Magic = 0x48424652;
    private const int Version = 1;
    internal const int MaximumBytes = 4 * 1024 * 1024;

    internal static byte[] Encode(CanonicalBodyHistory history)
        => Encode(history, out _);

    internal static byte[] Encode(CanonicalBodyHistory history, out int elementCount)
    {
        var captured = history.CaptureCheckpoint();
        var references = new CheckpointReferences.Writer(captured.Catalog.System);
        var runtime = new CheckpointBinary.Writer(MaximumBytes, "celestial history runtime", 512 * 1024);
        runtime.Int(captured.CacheCapacity);
        runtime.Int(captured.MaximumCursors);
        runtime.Int(references.Register(captured.Catalog));
        runtime.Int(references.Register(captured.Origin));
        runtime.Int(references.Register(captured.Head));
        // Each cursor entry is its domain as a signed long plus the anchor and segment reference
        // ids.
        runtime.Count(captured.Cursors.Count);
        foreach (var cursor in captured.Cursors)
        {
            runtime.Long((long)cursor.Domain);
            runtime.Int(references.Register(cursor.Anchor));
            runtime.Int(references.Register(cursor.Segment));
        }
        // Encoded after every Register call, so the table includes each object the runtime blob
        // refers to.
        var objects = CheckpointObjectTableCodec.Encode(references, out int objectElements);
        var writer = new CheckpointBinary.Writer(MaximumBytes, "celestial history", 512 * 1024);
        writer.Int(Magic);
        writer.Int(Version);
        // Both element counts are charged to the outer writer, which then reports the total
        // through elementCount.
        writer.IncludeElements(runtime.ElementCount);
        writer.IncludeElements(objectElements);
        // The object table comes before the runtime blob, and TryDecode reads them in that order.
        writer.Blob(objects);
        writer.Blob(runtime.Finish());
        elementCount = writer.ElementCount;
        return writer.Finish();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem admitted,
        out CanonicalBodyHistory? history, long maximumProducerBytes = 8L * 1024 * 1024)
        => TryDecode(bytes, admitted, out history, out _, maximumProducerBytes);

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem admitted,
        out CanonicalBodyHistory? history, out int elementCount,
        long maximumProducerBytes = 8L * 1024 * 1024)
    {
        history = null;
        elementCount = 0;
        if (bytes.Length > MaximumBytes) return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
            if (reader.Int() != Magic || reader.Int() != Version) return false;
            var objectBytes = reader.Blob(MaximumBytes);
            var runtimeBytes = reader.Blob(MaximumBytes);
            // Bytes after the two blobs, or an object table that fails against the admitted
            // system, reject the buffer.
            if (!reader.Finished || !CheckpointObjectTableCodec.TryDecode(
                    objectBytes, admitted, out var objectReader, out int objectElements))
                return false;
            var runtime = new CheckpointBinary.Reader(runtimeBytes, 512 * 1024);
            // The object table's elements are counted into the runtime reader, so the returned
            // elementCount covers both.
            runtime.IncludeElements(objectElements);
            int cacheCapacity = runtime.Int();
            int maximumCursors = runtime.Int();
            var catalog = objectReader.Resolve<CanonicalBodyCatalog>(runtime.Int());
            var origin = objectReader.Resolve<CanonicalBodyKnot>(runtime.Int());
            var head = objectReader.Resolve<CanonicalBodyKnot>(runtime.Int());
            int cursorCount = runtime.Count(16);
            // Unresolved references fail, and the cursor limit must be 1 to 256 with no more
            // cursors than it allows; maximumCursors 4 with 5 cursors is rejected.
            if (catalog == null || origin == null || head == null || cursorCount > maximumCursors ||
                maximumCursors < 1 || maximumCursors > 256)
                return false;
            var cursors = new CanonicalBodyCursorCheckpoint[cursorCount];
            for (int i = 0; i < cursorCount; i++)
            {
                // The domain was written as a signed long and is reinterpreted here, so values
                // above long.MaxValue survive the round trip.
                ulong domain = unchecked((ulong)runtime.Long());
                var anchor = objectReader.Resolve<CanonicalBodyKnot>(runtime.Int());
                var segment = objectReader.Resolve<CanonicalBodySegment>(runtime.Int());
                if (anchor == null || segment == null) return false;
                cursors[i] = new CanonicalBodyCursorCheckpoint(domain, anchor, segment);
            }
            if (!runtime.Finished) return false;
            var captured = new CanonicalBodyHistoryCheckpoint(catalog, origin, head,
                cacheCapacity, maximumCursors, cursors);
            // If the restore throws one of the three caught exception types, TryDecode returns
            // false instead of passing the exception on.
            history = CanonicalBodyHistory.RestoreCheckpoint(captured, maximumProducerBytes);
            elementCount = runtime.ElementCount;
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}

/// <summary>
/// Validates objects met during a restart against one captured producer history. Catalogs must
/// match it and are replaced by the producer's instance. Knots must lie inside its index and time
/// range, and one instance is kept per index.
/// </summary>
internal sealed class CanonicalCheckpointBindings
{
    private readonly CanonicalBodyHistoryCheckpoint _history;
    private readonly SortedDictionary<ulong, CanonicalBodyKnot> _knots = new();

    internal CanonicalCheckpointBindings(CanonicalBodyHistory history)
    {
        _history = history.CaptureCheckpoint();
        // The producer's own origin, head and cursor endpoints are bound first, so later knots
        // with the same indices must equal these instances.
        Bind(_history.Origin); Bind(_history.Head);
        foreach (var cursor in _history.Cursors)
        {
            Bind(cursor.Anchor); Bind(cursor.Segment.Start); Bind(cursor.Segment.End);
        }
    }

    internal object Bind(object value)
    {
        if (value is CanonicalBodyCatalog other)
        {
            var expected = _history.Catalog;
            if (!other.System.SharesDefinition(expected.System) ||
                other.Revision != expected.Revision || other.Multipliers.Count != expected.Multipliers.Count)
                throw new InvalidDataException("Restart celestial catalog differs from its producer.");
            var otherIds = other.CheckpointBodyIds();
            var expectedIds = expected.CheckpointBodyIds();
            // Body ids must appear in the same order, not merely as the same set.
            if (!otherIds.AsSpan().SequenceEqual(expectedIds))
                throw new InvalidDataException("Restart celestial body order differs from its producer.");
            foreach (var scale in other.Multipliers)
            {
                string bodyId = scale.Key; double multiplier = scale.Value;
                // Multipliers are compared by bit pattern, so 0.0 and -0.0 differ and a NaN
                // matches only an identical NaN.
                if (!expected.Multipliers.TryGetValue(bodyId, out double producerValue) ||
                    BitConverter.DoubleToInt64Bits(multiplier) != BitConverter.DoubleToInt64Bits(producerValue))
                    throw new InvalidDataException("Restart celestial gravity differs from its producer.");
            }
            // The producer's catalog is returned, so one shared instance replaces the restart's
            // copy.
            return expected;
        }
        // Values that are neither catalogs nor knots pass through unchanged.
        if (value is not CanonicalBodyKnot knot) return value;
        CheckpointObjectTableCodec.RequireKnotCatalog(knot, _history.Catalog);
        // A knot must sit inside the producer history: index no greater than the head's, time
        // between origin and head inclusive.
        if (knot.Index > _history.Head.Index || knot.Time < _history.Origin.Time ||
            knot.Time > _history.Head.Time)
            throw new InvalidDataException("Restart celestial knot is outside producer history.");
        // A repeated index must be the same knot, and the first bound instance is returned so
        // every reference to that index shares it.
        if (_knots.TryGetValue(knot.Index, out var existing))
        {
            CheckpointObjectTableCodec.RequireSameKnot(existing, knot);
            return existing;
        }
        // Caps the table at 524288 distinct knot indices.
        if (_knots.Count == 512 * 1024)
            throw new InvalidDataException("Restart celestial knot limit exceeded.");
        _knots.Add(knot.Index, knot);
        return knot;
    }

    internal void ValidateOrder()
    {
        // Walks knots in ascending index order, since the dictionary is sorted, and requires
        // strictly rising time; indices 3 and 5 both at time 10.0 throw.
        double previous = double.NegativeInfinity;
        foreach (var knot in _knots.Values)
        {
            if (knot.Time <= previous)
                throw new InvalidDataException("Restart celestial knots are not ordered.");
            previous = knot.Time;
        }
    }
}
