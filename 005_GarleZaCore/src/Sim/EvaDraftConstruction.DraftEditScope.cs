using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// <summary>The state one hull edit's part rules share (see PrepareEdit): the target and its draft, parts kept or priced, and the retrofit budget they draw on.</summary>
    private sealed partial class DraftEditScope
    {
        internal Vessel target = null!;
        internal GridBlueprint draft = null!;
        internal Dictionary<string, GridPart> retainedById = new(StringComparer.Ordinal);
        internal string? bodyId;
        internal MaterialBill retrofitBudget;
        internal Dictionary<string, MaterialBill> deltas = new(StringComparer.Ordinal);
        internal Dictionary<string, GridPart> priced = new(StringComparer.Ordinal);
        internal HashSet<string> originalIds = new(StringComparer.Ordinal);
        internal Prepared added = null!;
    }
}
