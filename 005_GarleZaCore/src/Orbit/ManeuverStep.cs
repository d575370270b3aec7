using System;

namespace GarleZa.Core.Orbit;

/// <summary>
/// One entry of the maneuver path: a celestial-body id, plus a target vessel
/// id where the step needs one.
/// </summary>
public sealed class ManeuverStep
{
    /// <summary>The Step kind.</summary>
    public ManeuverStepKind Kind { get; }

    /// <summary>The id of the celestial body the step refers to.</summary>
    public string BodyId { get; }

    /// <summary>The id of the target vessel, if any.</summary>
    public string? TargetVesselId { get; }

    /// <summary>Initializes a new instance of the <see cref="ManeuverStep" /> class.</summary>
    public ManeuverStep(ManeuverStepKind kind, string bodyId, string? targetVesselId = null)
    {
        // Null, empty and whitespace-only ids all throw here, so every constructed step carries a
        // non-blank body id.
        if (string.IsNullOrWhiteSpace(bodyId))
        {
            throw new ArgumentException("A maneuver step requires a body id.", nameof(bodyId));
        }

        this.Kind = kind;
        this.BodyId = bodyId;
        // Stored unchecked; null means no target vessel, and nothing ties it to Kind.
        this.TargetVesselId = targetVesselId;
    }
}
