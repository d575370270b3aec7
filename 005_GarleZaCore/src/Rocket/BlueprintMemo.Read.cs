using System.Threading;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket;

public sealed partial class BlueprintMemo<T>
{
    /// <summary>The slot published for <paramref name="blueprint"/> (inline or weakly keyed), or null before the first.</summary>
    private Slot? Read(GridBlueprint blueprint)
    {
        if (!Inline)
            return _table.TryGetValue(blueprint, out var holder) ? Volatile.Read(ref holder.Current) : null;
        var slots = Volatile.Read(ref blueprint.MemoHolders);
        return slots is null ? null : Volatile.Read(ref slots[_index]) as Slot;
    }
}
