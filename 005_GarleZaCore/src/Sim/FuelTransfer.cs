using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// One vessel's fuel-transfer operation, as recorded in <c>WorldState.FuelTransfers</c>:
/// what is moved between which parts of the same vessel, or overboard when there is no
/// destination at all.
/// </summary>
public sealed class FuelTransfer
{
    public FuelTransfer()
    {
    }

    /// <summary>
    /// This lets the With methods use an object initializer without setting the required members
    /// again.
    /// </summary>
    [SetsRequiredMembers]
    public FuelTransfer(FuelTransfer source)
    {
        this.VesselId = source.VesselId;
        this.Kind = source.Kind;
        // The part sets are shared by reference, not copied, so a change to one is seen by every
        // copy made from it.
        this.SourcePartIds = source.SourcePartIds;
        this.SourceTankInstanceId = source.SourceTankInstanceId;
        this.DestPartIds = source.DestPartIds;
        this.DestTankInstanceId = source.DestTankInstanceId;
        this.Completed = source.Completed;
    }

    public required string VesselId
    {
        init;
        get;
    }

    public TransferResource Kind
    {
        init;
        get;
    }

    /// <summary>
    /// The source tank's whole network: every part the operation <em>could</em> draw from.
    /// </summary>
    public required HashSet<string> SourcePartIds
    {
        init;
        get;
    }

    /// <summary>
    /// The source's <see cref="GridPart.InstanceId"/>.
    /// </summary>
    public string? SourceTankInstanceId
    {
        init;
        get;
    }

    /// <summary>
    /// The destination's whole network, or <c>null</c> for an overboard jettison.
    /// </summary>
    public HashSet<string>? DestPartIds
    {
        init;
        get;
    }

    public string? DestTankInstanceId
    {
        init;
        get;
    }

    /// <summary>
    /// Whether the source has been emptied.
    /// </summary>
    public bool Completed
    {
        init;
        get;
    }

    /// <summary>
    /// Jettison is decided by the part network, not by DestTankInstanceId.
    /// </summary>
    public bool HasDest => this.DestPartIds != null;

    /// <summary>
    /// A copy of this operation with a destination set and not completed.
    /// </summary>
    public FuelTransfer WithDest(HashSet<string> dest, string destTankInstanceId)
    {
        // A new destination starts a new transfer, so the completed flag is cleared.
        return new FuelTransfer(this)
        {
            DestPartIds = dest,
            DestTankInstanceId = destTankInstanceId,
            Completed = false
        };
    }

    /// <summary>
    /// A copy recording that the source has been emptied.
    /// </summary>
    public FuelTransfer WithCompleted()
    {
        return new FuelTransfer(this)
        {
            Completed = true
        };
    }

    /// <summary>
    /// Whether the two records describe the same operation: the same vessel, resource kind,
    /// source tank and destination tank. The part networks and <see cref="Completed"/> decide
    /// nothing.
    /// </summary>
    public static bool SamePair(FuelTransfer a, FuelTransfer b)
    {
        // A null destination tank equals null, so two jettisons from the same tank count as the
        // same operation.
        return a.VesselId == b.VesselId
            && a.Kind == b.Kind
            && a.SourceTankInstanceId == b.SourceTankInstanceId
            && a.DestTankInstanceId == b.DestTankInstanceId;
    }
}
