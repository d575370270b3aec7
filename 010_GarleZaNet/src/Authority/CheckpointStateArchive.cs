/*
 * Adapts the core's StateCheckpointArchive to the checkpoint binary format in three roles: a
 * collector that only registers references, a writer that emits values and reference ids, and a
 * reader that consumes them from a byte array. Writer and reader must visit values in the same
 * sequence, because the stream carries no field tags. References travel as one-based ids, with 0
 * meaning null.
 */
using System;
using System.IO;
using GarleZa.Core;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// Concrete format adapter for the core's transient simulation-state archive used by restore points.
/// </summary>
internal static class CheckpointStateArchive
{
    internal sealed class Collector(CheckpointReferences.Writer references) : StateCheckpointArchive
    {
        internal override bool IsReading => false;
        internal override T? Reference<T>(T? value) where T : class
        {
            // Only assigns or reuses an id and writes nothing, so this pass fills the reference
            // table without producing bytes.
            references.Register(value);
            return value;
        }
    }

    internal sealed class Writer(CheckpointBinary.Writer writer, CheckpointReferences.Writer references) : StateCheckpointArchive
    {
        internal override bool IsReading => false;
        internal override bool Boolean(bool value)
        {
            writer.Bool(value);
            return value;
        }
        internal override int Integer(int value)
        {
            writer.Int(value);
            return value;
        }
        internal override double Number(double value)
        {
            writer.Double(value);
            return value;
        }
        internal override string Text(string value)
        {
            writer.String(value, 4096);
            return value;
        }
        internal override int Count(int value)
        {
            writer.Count(value);
            return value;
        }
        internal override int LargeCount(int value)
        {
            writer.LargeCount(value, "simulator craft state");
            return value;
        }
        internal override T? Reference<T>(T? value) where T : class
        {
            // Register returns the existing id for an object it has already seen, so repeated
            // references share one id.
            writer.Int(references.Register(value));
            return value;
        }
    }

    internal sealed class Reader(byte[] bytes, CheckpointReferences.Reader references) : StateCheckpointArchive
    {
        private int _offset;
        private int _elements;

        internal int ElementCount => _elements;

        /// <summary>
        /// True only once every byte has been consumed, which exposes trailing data.
        /// </summary>
        internal bool Finished => _offset == bytes.Length;

        internal override bool IsReading => true;

        // Propagate malformed archive data as corruption. Every valid value was written by the matching writer.
        internal override bool Boolean(bool _) => Read(static (ref CheckpointBinary.Reader reader) => reader.Bool());
        internal override int Integer(int _) => Read(static (ref CheckpointBinary.Reader reader) => reader.Int());
        internal override double Number(double _) => Read(static (ref CheckpointBinary.Reader reader) => reader.Double());
        internal override string Text(string _) => Read(static (ref CheckpointBinary.Reader reader) => reader.String(4096));

        /// <summary>
        /// Resolve rejects ids outside the table or of the wrong type.
        /// </summary>
        internal override T? Reference<T>(T? _) where T : class => references.Resolve<T>(Integer(0));

        internal override int Count(int _)
        {
            // Routed through LargeCount so that small counts also add to the running element total
            // before the tighter cap applies.
            var value = LargeCount(0);
            if (value > 16384) throw new InvalidDataException("Invalid checkpoint count.");
            return value;
        }

        internal override int LargeCount(int _)
        {
            var value = Integer(0);
            // A count of 30 with 20 unread bytes fails, as does any total pushing the cumulative
            // element count past 524288.
            if (value < 0 || value > 524288 - _elements || value > bytes.Length - _offset)
                throw new InvalidDataException("Invalid checkpoint count.");
            _elements += value;
            return value;
        }

        private T Read<T>(ReadValue<T> read)
        {
            var binary = new CheckpointBinary.Reader(bytes.AsSpan(_offset), 524288);
            var value = read(ref binary);
            // With 100 bytes, offset 10 and 4 bytes read, 86 bytes remain and the offset becomes
            // 14.
            _offset = bytes.Length - binary.RemainingBytes;
            return value;
        }

        private delegate T ReadValue<T>(ref CheckpointBinary.Reader reader);
    }
}
