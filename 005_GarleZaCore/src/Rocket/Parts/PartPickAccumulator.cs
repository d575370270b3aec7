using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Collects part-pick candidates by distance and decides the winner: priority candidates first,
/// then a direct hit (distance 0), then the nearest candidate, with deferred candidates only
/// winning when nothing else does.
/// </summary>
public struct PartPickAccumulator
{
    private GridPart? _priority;
    private double _priorityDistance;
    private GridPart? _direct;
    private GridPart? _directDeferred;
    private GridPart? _near;
    private double _nearDistance;
    private GridPart? _nearDeferred;
    private double _nearDeferredDistance;

    /// <summary>
    /// Offer a candidate: its distance (0 = the part itself was hit, infinity = ignored), whether
    /// it is deferred, and whether it is a priority candidate that wins outright.
    /// </summary>
    public void Offer(GridPart part, double distance, bool deferred = false, bool priority = false)
    {
        if (double.IsPositiveInfinity(distance))
            return;
        if (priority && (_priority is null || distance < _priorityDistance))
        {
            // The nearest priority candidate is kept, and the first one wins ties. It also goes on
            // through the direct and near checks below.
            _priority = part;
            _priorityDistance = distance;
        }
        if (distance == 0)
        {
            if (deferred)
            {
                // The first direct hit offered is kept, so offer order decides among several.
                _directDeferred ??= part;
            }
            else
            {
                _direct ??= part;
            }
            return;
        }
        if (deferred)
        {
            if (_nearDeferred is null || distance < _nearDeferredDistance)
            {
                _nearDeferred = part;
                _nearDeferredDistance = distance;
            }
        }
        else if (_near is null || distance < _nearDistance)
        {
            _near = part;
            _nearDistance = distance;
        }
    }

    /// <summary>Whether any non-deferred candidate was directly hit.</summary>
    public readonly bool HasDirectHit => _direct is not null;

    /// <summary>The winner: a priority candidate, else a direct hit, else the nearest, else a deferred candidate.</summary>
    public readonly GridPart? Result => _priority ?? _direct ?? _near ?? _directDeferred ?? _nearDeferred;

    /// <summary>
    /// Like <see cref="Result"/>, but a nearest non-deferred candidate only beats a directly hit
    /// deferred one when it lies within <paramref name="shellYieldDistance"/>.
    /// </summary>
    public readonly GridPart? DirectShellResult(double shellYieldDistance)
    {
        if (_priority is not null)
        {
            return _priority;
        }
        if (_direct is not null)
        {
            return _direct;
        }
        // A deferred part hit directly yields only to a near part within the given distance. With
        // a yield of 0.25, a near part at 0.2 wins and one at 0.3 loses.
        if (_near is not null
            && (_directDeferred is null || _nearDistance <= shellYieldDistance))
        {
            return _near;
        }
        return _directDeferred ?? _nearDeferred;
    }

    /// <summary>
    /// The winner with a direct hit ranked ahead of a priority candidate; otherwise as
    /// <see cref="Result"/>.
    /// </summary>
    public readonly GridPart? VisibleFirstResult =>
        _direct ?? _priority ?? _near ?? _directDeferred ?? _nearDeferred;
}
