namespace GarleZa.Core.Sim;

/// <summary>The comm link between two vessels: its status and hop count.</summary>
/// <param name="FailSafe">
/// The fail-safe inherited over this link, else <see cref="CommFailSafe.None"/>.
/// </param>
public readonly record struct CommLink(
    CommLinkStatus Status,
    int Hops,
    CommFailSafe FailSafe = CommFailSafe.None)
{
    /// <summary>True when <see cref="Status"/> grants player control.</summary>
    public bool HasControl => Status <= CommLinkStatus.Linked;
}
