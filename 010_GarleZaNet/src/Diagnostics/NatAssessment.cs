namespace GarleZa.Net.Diagnostics;

/// <summary>
/// How the NAT in front of this device behaves, as judged from the STUN answers, with a
/// summary and advice for the player.
/// </summary>
public sealed record NatAssessment(
    NatKind Kind,
    bool PortPreserved,
    ProbeStatus Status,
    string Summary,
    string Advice)
{
    /// <summary>
    /// Whether a friend can reach this device directly: it either has a public address or sits
    /// behind a friendly NAT.
    /// </summary>
    public bool CanConnectDirectly => Kind
        is NatKind.Open or NatKind.EndpointIndependent;
}
