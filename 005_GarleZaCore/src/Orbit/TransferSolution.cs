using GarleZa.Core.Bodies;

namespace GarleZa.Core.Orbit;

/// <summary>
/// The planner's chosen transfer toward one target.
/// </summary>
public sealed class TransferSolution
{
    /// <summary>
    /// NaN means "not set", and the getter then derives the window from the orbit.
    /// </summary>
    private double _maneuverProtectionSeconds = double.NaN;
    private BodyInterceptPrediction? _bodyIntercept;

    /// <summary>
    /// The gravity regime these estimates are valid in.
    /// </summary>
    public GravityParameters Gravity { get; init; }

    /// <summary>
    /// Required even for vessel targets, but target matching uses TargetVesselId when one is
    /// present.
    /// </summary>
    public required string TargetBodyId { get; init; }
    /// <summary>
    /// The linked vessel identity, or null for a primary-body selection.
    /// Ambiguous vessel names never reach the planner, and identity prevents a
    /// plan from drawing a planet marker or probing an unrelated body.
    /// </summary>
    public string? TargetVesselId { get; init; }
    public required string SharedParentId { get; init; }
    public required TransferKind Kind { get; init; }
    public KeplerianElements? PredictedOrbit { get; init; }
    public EncounterPrediction? Encounter { get; init; }
    /// <summary>The guarded physical body marker for an SOI crossed during an arc.</summary>
    public BodyInterceptPrediction? BodyIntercept
    {
        get => _bodyIntercept;
        init => _bodyIntercept = value;
    }

    internal TransferSolution WithBodyIntercept(BodyInterceptPrediction? marker)
    {
        // This is a shallow copy, so lists and predictions stay shared with the original. The
        // backing field is written directly because the init accessor cannot be used after
        // construction.
        var enriched = (TransferSolution)MemberwiseClone();
        enriched._bodyIntercept = marker;
        return enriched;
    }
    /// <summary>
    /// Upcoming source-body departures that pass a useful distance from a vessel
    /// target, with ties broken toward the earlier desirable departure.
    /// </summary>
    public IReadOnlyList<RendezvousPass>? RendezvousPasses { get; init; }

    /// <summary>
    /// A re-plan's memo of <see cref="RendezvousPasses"/>, null when the cache
    /// did not apply.
    /// </summary>
    internal RendezvousPassCache? RendezvousCache { get; init; }

    /// <summary>
    /// What the rendezvous search ran against: our own synthesized conic when
    /// the vessel maneuvers, its measured osculating one otherwise.
    /// </summary>
    internal KeplerianElements? CorrectionSearchedOrbit { get; init; }

    /// <summary>
    /// Every pass in the window was missed and the sweep covered less than the
    /// synodic period.
    /// </summary>
    internal bool WindowsRunOut { get; init; }

    /// <summary>The velocity-match pass, when guidance matches the target's velocity.</summary>
    public RendezvousPass? VelocityMatch { get; init; }

    /// <summary>
    /// The arc's burn interval is in flight. Protection holds the solution rather
    /// than letting it retarget between the snapshot and the burn's actuation.
    /// </summary>
    public bool ManeuverBurnHoldActive { get; init; }

    /// <summary>
    /// <see cref="ManeuverProtectionWindow"/> for this solution's orbit and limits: the
    /// clock-independent bound on how far the solved transition can sit from the vessel's
    /// position. Callers turn it into a range through <see cref="TryGetManeuverWindow"/>.
    /// </summary>
    public double ManeuverProtectionSeconds
    {
        get
        {
            // A stored value wins only when valid. The init accessor already turns invalid values
            // into NaN.
            if (ManeuverProtectionWindow.IsValidSeconds(_maneuverProtectionSeconds))
            {
                return _maneuverProtectionSeconds;
            }
            // With no valid stored value, PredictedOrbit must be set. The fallback is recomputed
            // on every read, not cached.
            return VelocityMatch is null
                ? ManeuverProtectionWindow.ForOrbit(PredictedOrbit!)
                : ManeuverProtectionWindow.ForVelocityMatch(PredictedOrbit!);
        }
        init => _maneuverProtectionSeconds =
            ManeuverProtectionWindow.IsValidSeconds(value) ? value : double.NaN;
    }

    /// <summary>
    /// Returns the raw field, which is NaN when nothing valid was set, unlike the property that
    /// fills it in.
    /// </summary>
    internal double StoredManeuverProtectionSeconds => _maneuverProtectionSeconds;

    /// <summary>
    /// When the vessel first entered the guarded-match transition range.
    /// </summary>
    public double? InterceptMatchRangeSince { get; init; }

    /// <summary>
    /// Apply the shared predicate to the current solution and observation.
    /// </summary>
    public bool TryGetManeuverWindow(out double start, out double end)
    {
        return ManeuverProtectionWindow.TryGetBounds(
            BodyIntercept,
            VelocityMatch,
            ManeuverProtectionSeconds,
            InterceptMatchRangeSince,
            out start,
            out end);
    }

    /// <summary>Human-readable caveat, e.g. node rotation is uncovered.</summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Whether this plan carries a usable predicted post-burn orbit: only the Hohmann branch
    /// does. The host must never synthesize a fallback post-burn orbit when this returns false.
    /// </summary>
    public bool HasPrediction => Kind == TransferKind.Predicted && PredictedOrbit is not null;

    /// <summary>No workable transfer geometry or approach mode: state what stopped it.</summary>
    public static TransferSolution Unreachable(
        string targetBodyId,
        string sharedParentId,
        string warning,
        GravityParameters gravity = default)
        => new()
        {
            Gravity = gravity,
            TargetBodyId = targetBodyId,
            SharedParentId = sharedParentId,
            Kind = TransferKind.Unreachable,
            Warning = warning,
        };
}
