using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    /// <summary>The vessel and the part one accepted weld entry made (default for an entry not made).</summary>
    public readonly record struct WeldMade(string VesselId, string PartId)
    {
        /// <summary>False for the placeholder of an entry that was not made.</summary>
        public bool Exists => VesselId is not null;
    }

    /// <summary>A weld plan's price: what it costs, the budget and transported supply it is priced against, what it
    /// would spend from that supply, and why it is refused (<see cref="EvaBuildRefusal.None"/> when it is not).</summary>
    public sealed record WeldQuote(MaterialBill Cost, MaterialBill Budget, MaterialBill Transported, MaterialBill Spent,
        EvaBuildRefusal Refusal);

    /// <summary>A refused entry's part where it would have gone, and its corners in the world, for drawing.</summary>
    public readonly record struct WeldGhost(GridPart Part, Vec2D[] WorldCorners);

    /// <summary>Where a craft really is while its plan copy is previewed.</summary>
    public readonly record struct PlanPose(Vec2D Position, double Angle, CelestialBody PrimaryBody);

    /// <summary>
    /// A weld plan run on a copy of the world: the copy, how many entries it accepted and the first refusal, with
    /// every entry's own verdict, the ghosts of refused entries and the live poses of the crafts involved.
    /// </summary>
    public sealed record WeldPreview(WorldState Plan, int Accepted, EvaBuildRefusal FirstRefusal)
    {
        public IReadOnlyList<EvaBuildRefusal> Refusals { get; init; } = [];
        public IReadOnlyList<WeldGhost?> Unfit { get; init; } = [];
        public IReadOnlyDictionary<string, PlanPose> LivePoses { get; init; } = new Dictionary<string, PlanPose>();
    }

    /// <summary>
    /// One more part tried against a plan copy after the entries already made: <see cref="Preview"/> judges where an
    /// entry would put it, without welding it.
    /// </summary>
    public sealed class WeldProbe
    {
        private readonly WorldState _planWorld;
        private readonly List<WeldMade> _made;
        private readonly EvaBuildRefusal _choiceRefusal;

        public WeldProbe(WorldState planWorld, List<WeldMade> made, EvaBuildRefusal choiceRefusal)
        {
            _planWorld = planWorld;
            _made = made;
            _choiceRefusal = choiceRefusal;
        }

        /// <summary>The verdict on <paramref name="entry"/> as the next entry of the plan, with the part placed and its
        /// corners wherever the geometry gets that far.</summary>
        public EvaBuildRefusal Preview(Vessel planSuit, WeldEntry entry, out GridPart? placed, out Vec2D[]? worldCorners)
        {
            placed = null;
            worldCorners = null;
            if (_choiceRefusal != EvaBuildRefusal.None) return _choiceRefusal;
            return WeldOne(_planWorld, planSuit, entry, _made.Count, _made, false, true, null, MadeOfKinds.None,
                out placed, out worldCorners, out _);
        }
    }
}
