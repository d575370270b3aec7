using System.Collections.Generic;
using System.IO;
using GarleZa.Core;
using GarleZa.Core.Bodies;

namespace GarleZa.Net.Authority;

/// <summary>
/// Serialisers for and reference table source classes in a recorded checkpoint. Each one works in
/// only one direction at a time, and it doesn't encode the same symbolic references more than once,
/// nor does it illegally point to invalid references.
/// </summary>
internal static class CheckpointReferences
{
    /// <summary>
    /// A writer's interface to the referencing encoder. It keeps track of all the object
    /// references it has handled so far and encodes all recurring structures as a table,
    /// so later encounters can be encoded as the same graph index.
    /// Every new object id equals its one-based position in the objects list.
    /// </summary>
    internal sealed class Writer
    {
        private readonly SolarSystem? _system;
        /// <summary>
        /// Keyed by reference identity, so two distinct objects with equal values still get
        /// separate ids.
        /// </summary>
        private readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
        private readonly List<object> _objects = [];

        internal Writer(SolarSystem? system = null)
        {
            _system = system;
        }

        // The owning environment is authoritative for body identity; never look up a definition that this
        // environment doesn't own just because another environment with the same seed has an equal value.
        internal string BodyId(object definition)
        {
            if (_system is not null)
            {
                // Matches only by reference against this system's own bodies; with no system
                // given, every call throws.
                foreach (var body in _system.Bodies) if (ReferenceEquals(body.DefinitionIdentity, definition)) return body.Id;
            }
            throw new InvalidDataException("Checkpoint body definition is outside its source environment.");
        }

        /// <summary>All the tracked references, in the order they were encountered.</summary>
        internal IReadOnlyList<object> Objects => _objects;

        internal int Register(object? value)
        {
            // Null always encodes as 0, which is why real ids start at 1.
            if (value is null) return 0;
            if (_ids.TryGetValue(value, out var existing)) return existing;
            // Ids are one-based positions in the list: the third distinct object gets id 3 and
            // sits at index 2.
            var id = _objects.Count + 1;
            _objects.Add(value);
            _ids.Add(value, id);
            return id;
        }
    }

    /// <summary>
    /// Decodes and restores symbolic reference tables into their closed-world instances.
    /// </summary>
    internal sealed class Reader
    {
        private readonly object[] _objects;
        private readonly SolarSystem _system;

        internal Reader(SolarSystem system, IReadOnlyList<object> objects)
        {
            _system = system;
            _objects = new object[objects.Count];
            // Null entries are refused here, so Resolve never hands back null for a nonzero id.
            for (var i = 0; i < objects.Count; i++) _objects[i] = objects[i] ?? throw new InvalidDataException("Missing checkpoint reference.");
        }

        internal IReadOnlyList<object> Objects => _objects;

        internal T? Resolve<T>(int id) where T : class
        {
            if (id == 0) return null;
            // Id 1 reads index 0; a negative id, an id past the table, or an entry of another type
            // throws.
            if (id >= 0 && id <= _objects.Length && _objects[id - 1] is T value) return value;
            throw new InvalidDataException("Missing or incompatible checkpoint reference.");
        }

        internal CelestialBody Body(string id) => _system.TryById(id) ?? throw new InvalidDataException("Missing checkpoint body.");

        internal void RequireSystem(SolarSystem system)
        {
            // Compared by reference, so an equal but separate system is still refused.
            if (!ReferenceEquals(_system, system)) throw new InvalidDataException("Checkpoint references belong to another environment.");
        }
    }
}
