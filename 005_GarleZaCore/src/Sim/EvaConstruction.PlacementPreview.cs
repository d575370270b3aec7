using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    /// <summary>
    /// The geometry and verdict a weld would have the moment its part is placed, without placing
    /// anything.
    /// </summary>
    /// <param name="Refusal">
    /// <see cref="EvaBuildRefusal.None"/> when the placement is legal.
    /// </param>
    /// <param name="Placed">
    /// The part as it looks once seated — flipped, the right way round, welded where it was aimed.
    /// </param>
    /// <param name="ChunkIndex">
    /// The segment it lands in, or <c>-1</c> when it stands by itself.
    /// </param>
    /// <param name="GroundCorners">
    /// For a ground weld the four corners of the spot in world space, whether or not the weld is
    /// legal there. Otherwise the world corners of the candidate placement, or <c>null</c> when
    /// there are none.
    /// </param>
    public readonly record struct PlacementPreview(
        EvaBuildRefusal Refusal, GridPart Placed, int ChunkIndex,
        Maths.Vec2D[]? GroundCorners = null);

    /// <summary>
    /// Every amount in this bill is positive infinity.
    /// </summary>
    private static readonly MaterialBill Unlimited =
        new(double.PositiveInfinity, double.PositiveInfinity,
            double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// This is ten degrees (π/18). StandUpright refuses with GroundTooUneven when the settled base
    /// leans further than this from the local radial.
    /// </summary>
    public static readonly double MaxUprightLeanRadians = 0.17453292519943295;
}
