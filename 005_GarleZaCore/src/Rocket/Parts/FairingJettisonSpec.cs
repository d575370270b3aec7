namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Two-piece payload-fairing jettison tunings, attached to the fairing part via GridPart.Override.CustomFields
/// under the key "jettison.spec". The two halves separate in <em>opposite</em> lateral directions at
/// independently tunable speeds so the two pieces visibly fan out.
/// </summary>
public sealed record FairingJettisonSpec
{
    /// <summary>Lateral separation speed given to the top half. Null = default.</summary>
    public double? TopOutwardSpeedMetresPerSec { get; init; }

    /// <summary>Lateral separation speed given to the bottom half, along the opposite tangent from the top.
    /// Null = default.</summary>
    public double? BottomOutwardSpeedMetresPerSec { get; init; }
}
