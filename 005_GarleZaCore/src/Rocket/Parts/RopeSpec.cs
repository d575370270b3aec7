namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Optional per-part tuning for the rope joint constraint. Carried on GridPart.Override under
/// CustomFields["jointType"]="rope" + CustomFields["ropeSpec"]. Absent of overrides, the constraint picks its
/// own defaults.
/// </summary>
public sealed record RopeSpec
{
    /// <summary>
    /// k in F = -k * max(0, d - L) * n. Higher = sharper, more spike-prone.
    /// </summary>
    public double? StiffnessNewtonsPerMetre { get; init; }

    /// <summary>
    /// c in F_extra = -c * (v_rel · n) * n. Absorbs energy when the tether is being stretched fast.
    /// </summary>
    public double? DampingNewtonsPerMetrePerSec { get; init; }

    /// <summary>
    /// Sustained tether force at which the rope snaps.
    /// </summary>
    public double? BreakForceNewtons { get; init; }
}
