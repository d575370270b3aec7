using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// <summary>
    /// Each loaded part's dry material in loading order: the bought part's dry cost, less the dry
    /// material of the carried part it reuses from the bag. Parts the catalog cannot resolve book
    /// nothing.
    /// </summary>
    private static IEnumerable<MaterialBill> LoadedDryCostSchedule(
        IReadOnlyList<GridPart> loaded, IReadOnlyList<InventoryItem> bag, IReadOnlyList<GridPart> bought)
    {
        int[] carried = MatchTemporaryParts(loaded, bag);
        for (int i = 0; i < bought.Count && i < loaded.Count; i++)
        {
            PartDef def = PartCatalog.Resolve(bought[i]);
            if (def == null) continue;
            MaterialBill dry = MaterialCost.Of(def, bought[i]);
            yield return carried[i] >= 0 ? Positive(dry - Minimum(dry, CarriedDry(bag[carried[i]].Part))) : dry;
        }
    }
}
