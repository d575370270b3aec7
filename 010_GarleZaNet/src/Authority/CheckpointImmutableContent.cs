/*
 * Builds a shared table of immutable checkpoint objects (grid blueprints, assemblies and flight
 * programs), either by collecting them from a checkpoint writer and encoding them, or by decoding
 * bytes against a solar system. The encoded bytes and their SHA-256 hex fingerprint identify the
 * table. IdOf and Resolve translate between objects and 1-based ids, but only while the part
 * catalog generation it was built under still holds and no preview part is set.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Net.Authority;

internal sealed class CheckpointImmutableContent
{
    readonly object[] _objects;
    /// <summary>
    /// Keyed by reference identity, so two equal but distinct objects get separate ids; Add throws
    /// if the same reference appears twice.
    /// </summary>
    readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
    readonly int _catalogGeneration;
    internal string Fingerprint { get; }
    internal ReadOnlyMemory<byte> Bytes { get; }
    internal int ElementCount { get; }
    /// <summary>
    /// Content goes stale when the part catalog moves to another generation or a preview part
    /// appears; every lookup checks this first.
    /// </summary>
    internal bool IsCurrent => _catalogGeneration == PartCatalog.Generation &&
                               PartCatalog.PreviewPart is null;

    CheckpointImmutableContent(byte[] bytes, IReadOnlyList<object> objects, int elements)
    {
        _objects = new object[objects.Count];
        for (int i = 0; i < objects.Count; i++)
        {
            if (!IsReusable(objects[i]))
            {
                throw new InvalidDataException("Mutable object in checkpoint content table.");
            }
            _objects[i] = objects[i];
            // Ids start at 1, so 0 never names an entry; the object at index 2 gets id 3.
            _ids.Add(objects[i], i + 1);
        }
        Bytes = bytes;
        Fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        ElementCount = elements;
        _catalogGeneration = PartCatalog.Generation;
    }

    internal static bool IsReusable(object value) =>
        value is GridBlueprint or Assembly or FlightProgram;

    internal static CheckpointImmutableContent Capture(CheckpointReferences.Writer source)
    {
        if (PartCatalog.PreviewPart is not null)
        {
            throw new InvalidOperationException("Preview parts cannot enter checkpoint content.");
        }
        // References are collected first so that source.Objects holds everything the filter below
        // has to sort through.
        CheckpointObjectTableCodec.CollectReferences(source);
        var reusable = new CheckpointReferences.Writer();
        foreach (object value in source.Objects)
        {
            if (IsReusable(value))
            {
                reusable.Register(value);
            }
        }
        byte[] bytes = CheckpointObjectTableCodec.Encode(
            reusable, out int elements);
        return new CheckpointImmutableContent(bytes, reusable.Objects, elements);
    }

    internal static bool TryDecode(
        ReadOnlySpan<byte> bytes,
        SolarSystem system,
        out CheckpointImmutableContent? content)
    {
        content = null;
        try
        {
            // Decoding failures of the three caught exception kinds are reported as false instead
            // of being thrown to the caller.
            if (PartCatalog.PreviewPart is not null ||
                !CheckpointObjectTableCodec.TryDecode(bytes, system,
                    out CheckpointReferences.Reader reader, out int elements) ||
                reader.Objects.Any(value => !IsReusable(value)))
            {
                return false;
            }
            content = new CheckpointImmutableContent(
                bytes.ToArray(), reader.Objects, elements);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    internal int IdOf(object value)
    {
        if (!IsCurrent || !_ids.TryGetValue(value, out int id))
        {
            throw new InvalidOperationException("Checkpoint content is missing or has changed.");
        }
        return id;
    }

    internal object Resolve(int id)
    {
        // Rejects 0, negatives and ids past the table; with 4 objects, the valid ids are 1 to 4.
        if (!IsCurrent || id <= 0 || id > _objects.Length)
        {
            throw new InvalidDataException("Missing checkpoint content reference.");
        }
        return _objects[id - 1];
    }
}
