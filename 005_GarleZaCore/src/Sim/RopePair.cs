using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Rope link between two vessel parts. Anchors are part-local offsets. MaxLength is the rope
/// length; Stiffness/Damping optionally add a spring pull, and both null leave a pure
/// length constraint. Winch commands are stored per end.
/// </summary>
public sealed class RopePair
{
    public RopePair() {}

    /// <summary>
    /// Copies configuration, commands and ApproachBraking. The solver outputs (tension, motor draw,
    /// cable speed, status and power fraction) start at their defaults.
    /// </summary>
    [SetsRequiredMembers]
    public RopePair(RopePair source)
    {
        VesselIdA = source.VesselIdA;
        PartInstanceIdA = source.PartInstanceIdA;
        VesselIdB = source.VesselIdB;
        PartInstanceIdB = source.PartInstanceIdB;
        AnchorLocalA = source.AnchorLocalA;
        AnchorLocalB = source.AnchorLocalB;
        MaxLength = source.MaxLength;
        Stiffness = source.Stiffness;
        Damping = source.Damping;
        CommandA = source.CommandA;
        CommandB = source.CommandB;
        ApproachBraking = source.ApproachBraking;
    }

    public required string VesselIdA { get; init; }
    public required string PartInstanceIdA { get; init; }
    public required string VesselIdB { get; init; }
    public required string PartInstanceIdB { get; init; }
    public required Vec2D AnchorLocalA { get; init; }
    public required Vec2D AnchorLocalB { get; init; }
    public required double MaxLength { get; set; }
    public WinchCommand CommandA { get; set; }
    public WinchCommand CommandB { get; set; }

    // Written by the solver during each step.
    public double TensionNewtons { get; internal set; }
    public double MotorDrawKw { get; internal set; }
    /// <summary>
    /// Only positive values loosen the constraint in RopeConstraintResolver.
    /// </summary>
    public double CableSpeedMetresPerSecond { get; internal set; }
    public WinchStatus WinchStatus { get; internal set; }
    internal double WinchPowerFraction;
    public double ApproachBraking { get; internal set; }

    /// <summary>
    /// Negative values act as zero in the resolver.
    /// </summary>
    public double? Stiffness { get; init; }
    public double? Damping { get; init; }

    /// <summary>
    /// The Id depends on end order: swapping the ends gives a different Id, and two pairs on the
    /// same parts share one.
    /// </summary>
    public string Id => PartInstanceIdA + "|" + PartInstanceIdB;
}
