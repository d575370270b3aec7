/*
 * Tracks, by reference identity, the set of owner objects holding a style scope open. Generation
 * increments only when the set goes from empty to non-empty or back, and Enter and Exit return
 * true exactly on those transitions. A duplicate Enter or an unknown Exit returns false and
 * changes nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Hud;

public sealed class StyleScopeLedger
{
    private readonly HashSet<object> _owners = new(ReferenceEqualityComparer.Instance);

    public bool IsActive => _owners.Count > 0;

    public int Generation { get; private set; }

    public bool Enter(object owner)
    {
        bool wasActive = IsActive;
        if (!_owners.Add(owner))
        {
            return false;
        }

        if (wasActive)
        {
            return false;
        }

        Generation++;
        return true;
    }

    public bool Exit(object owner)
    {
        if (!_owners.Remove(owner))
        {
            return false;
        }

        if (IsActive)
        {
            return false;
        }

        Generation++;
        return true;
    }
}
