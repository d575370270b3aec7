/*
 * Records a piece split off a source vessel: Record stamps the piece, then appends one split value
 * to two world lists.
 */
using GarleZa.Core.Maths;
namespace GarleZa.Core.Sim;

/// <summary>
/// Record of a vessel piece split off from a source vessel.
/// </summary>
public readonly record struct VesselSplit(
    string SourceVesselId,
    string PieceVesselId,
    bool ReceivesControl,
    bool TotalLoss = false)
{
    /// <summary>
    /// Sets the piece's source id and staged flag, then adds the same split to VesselSplits and
    /// TickSplits.
    /// </summary>
    internal static void Record(
        WorldState world,
        Vessel source,
        Vessel piece,
        bool receivesControl = false,
        bool staged = false,
        bool totalLoss = false)
    {
        piece.SplitSourceId = source.Id;
        piece.SplitStaged = staged;
        var split = new VesselSplit(source.Id, piece.Id, receivesControl, totalLoss);
        world.VesselSplits.Add(split);
        world.TickSplits.Add(split);
    }
}
