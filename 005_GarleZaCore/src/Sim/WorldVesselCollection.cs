using System.Collections.ObjectModel;

namespace GarleZa.Core.Sim;

/// <summary>
/// Read-only view of a world's vessels. Callers can enumerate and index, but cannot add, remove, or
/// reorder what this view shows; the owner of the wrapped list can still change it.
/// </summary>
public sealed class WorldVesselCollection : ReadOnlyCollection<Vessel>
{
    /// <summary>
    /// Same list the base wraps, kept as List&lt;Vessel&gt; so the hiding members below skip
    /// interface calls. They bind only when the static type is WorldVesselCollection, not through
    /// IList or the base type.
    /// </summary>
    private readonly List<Vessel> _source;

    internal WorldVesselCollection(List<Vessel> source) : base(source)
    {
        _source = source;
    }

    /// <summary>
    /// Hides <see cref="ReadOnlyCollection{T}.Count"/> to read straight from the wrapped list.
    /// </summary>
    public new int Count => _source.Count;

    /// <summary>
    /// Hides the base indexer to read straight from the wrapped list.
    /// </summary>
    public new Vessel this[int index] => _source[index];

    /// <summary>
    /// Hides <see cref="ReadOnlyCollection{T}.GetEnumerator"/> with the wrapped list's own struct
    /// enumerator, so <c>foreach</c> over this type does not allocate.
    /// </summary>
    public new List<Vessel>.Enumerator GetEnumerator() => _source.GetEnumerator();
}
