/*
 * Records that report an EVA draft build quote. DraftQuote carries the cost, budget, transported
 * and spent material bills, the bag slots used and a refusal. It can also hold a temporary bag,
 * reused placements and an optional HullClash naming a vessel and two clashing part ids.
 */
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    public readonly record struct DraftQuote(MaterialBill Cost, MaterialBill Budget, MaterialBill Transported, MaterialBill Spent, int BagUsed, EvaBuildRefusal Refusal)
    {
        /// <summary>
        /// Defaults to an empty array, so a quote built without this init still gives a non-null
        /// list.
        /// </summary>
        public IReadOnlyList<InventoryItem> TemporaryBag { get; init; } = Array.Empty<InventoryItem>();
        public IReadOnlyList<ReusedPlacement> ReusedPlacements { get; init; } = Array.Empty<ReusedPlacement>();

        public HullClash? Clash { get; init; }
        /// <summary>
        /// Null when Clash is null, otherwise the clash's VesselId.
        /// </summary>
        public string? BlockingVesselId => Clash?.VesselId;
    }

    public sealed record ReusedPlacement(string TargetVesselId, GridPart Part);

    public readonly record struct HullClash(
        string VesselId, string DraftPartId, string BlockerPartId)
    {
        public string? DraftVesselId { get; init; }
        public IReadOnlyList<string>? SunkPartIds { get; init; }
    }

    private sealed partial record StagedBatch;
}
