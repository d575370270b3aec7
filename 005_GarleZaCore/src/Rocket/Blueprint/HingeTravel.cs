/*
 * Works out and edits how a hinge part on a grid blueprint moves: the range of angles it may take,
 * the angle it turns to, its turn and return speeds, and a speed cap based on how far the parts it
 * carries reach. The angle range starts from the part definition's joint bounds, taken as offsets
 * from the rest angle, and is narrowed by the part's own clockwise and anticlockwise limits. A
 * mirrored part swaps those two limit fields and negates its target angle, both when reading and
 * when writing. Reach is memoised per blueprint and per hinge id. The With methods return new
 * GridPart copies.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class HingeTravel
{
    /// <summary>
    /// TipLimited divides this by the reach to get an angular speed cap; a reach of 4 m gives 3
    /// rad/s.
    /// </summary>
    public const double TipSpeedLimitMetresPerSecond = 12.0;

    /// <summary>
    /// A side with at most this much room counts as unable to turn.
    /// </summary>
    private const double NoRoomRadians = 1e-6;

    /// <summary>
    /// A missing bound means no limit on that side. With rest angle 0.5 and min -1, the low end is
    /// -0.5.
    /// </summary>
    public static (double MinRadians, double MaxRadians) PartRange(PartDef def) => (
        def.JointMinAngle is { } min ? def.JointRestAngle + min : double.NegativeInfinity,
        def.JointMaxAngle is { } max ? def.JointRestAngle + max : double.PositiveInfinity);

    /// <summary>
    /// Used for writing: a non-finite limit is stored as π, so NaN never gets saved.
    /// </summary>
    public static double ClampLimit(double radians)
        => double.IsFinite(radians) ? Math.Clamp(radians, 0, Math.PI) : Math.PI;

    /// <summary>
    /// Mirroring flips direction, so a mirrored part reads the stored anticlockwise field.
    /// </summary>
    public static double CwLimit(GridPart part) => Limit(part.Mirrored
        ? part.HingeCcwLimitRad
        : part.HingeCwLimitRad);

    public static double CcwLimit(GridPart part) => Limit(part.Mirrored
        ? part.HingeCwLimitRad
        : part.HingeCcwLimitRad);

    /// <summary>
    /// Used for reading: an unset or non-finite limit gives +∞, which adds no restriction.
    /// </summary>
    private static double Limit(double? stored)
        => stored is { } value && double.IsFinite(value) ? Math.Clamp(value, 0, Math.PI) : double.PositiveInfinity;

    /// <summary>
    /// Intersects the definition range with [-ccw, cw]. For a definition range [-1, 1] with ccw 0.2
    /// and cw 0.5, the result is [-0.2, 0.5].
    /// </summary>
    public static (double Min, double Max) Range(PartDef def, GridPart part)
    {
        var (defMin, defMax) = PartRange(def);
        var low = Math.Max(defMin, -CcwLimit(part));
        var high = Math.Min(defMax, CwLimit(part));

        // If the part limits leave nothing in common with the definition range, they are ignored.
        return low <= high ? (low, high) : (defMin, defMax);
    }

    public static (double CcwMax, double CwMax) Limits(PartDef def, GridPart part)
    {
        var (min, max) = Range(def, part);
        // Turns the range into two magnitudes in [0, π]; an unbounded side becomes π.
        return (Math.Clamp(-min, 0, Math.PI), Math.Clamp(max, 0, Math.PI));
    }

    /// <summary>
    /// Widens the range so that it includes the current angle, even one outside the limits.
    /// </summary>
    public static (double Min, double Max) Reachable(PartDef def, GridPart part, double angle)
    {
        var (min, max) = Range(def, part);
        return (Math.Min(min, angle), Math.Max(max, angle));
    }

    /// <summary>
    /// Returns the angle in the stored, unmirrored frame. An authored finite value takes priority.
    /// </summary>
    private static double OwnTurnsTo(PartDef def, GridPart part)
    {
        if (part.HingeTurnsToRad is { } authored && double.IsFinite(authored))
            return authored;

        var (min, max) = Range(def, part);
        var clockwiseAllowed = part.Mirrored ? -min : max;
        var anticlockwiseAllowed = part.Mirrored ? max : -min;

        // The default points toward whichever side has room. For an unmirrored range [-1, 0],
        // clockwise has no room, so the result is -π.
        return clockwiseAllowed <= NoRoomRadians && anticlockwiseAllowed > NoRoomRadians
            ? -Math.PI
            : Math.PI;
    }

    public static double TurnsTo(PartDef def, GridPart part)
    {
        var turns = OwnTurnsTo(def, part);
        var (min, max) = Range(def, part);
        // Applies the mirror sign, then clamps so the target always lies in range. The -π in the
        // example above becomes -1.
        return Math.Clamp(part.Mirrored ? -turns : turns, min, max);
    }

    /// <summary>
    /// A target of zero counts as clockwise.
    /// </summary>
    public static bool TurnsClockwise(PartDef def, GridPart part)
        => (part.Mirrored ? -OwnTurnsTo(def, part) : OwnTurnsTo(def, part)) >= 0;

    /// <summary>
    /// The lower bound keeps speeds above zero and the upper bound is π rad/s. Non-finite input
    /// falls back to 0.6.
    /// </summary>
    public static double ClampSpeed(double radiansPerSecond)
        => double.IsFinite(radiansPerSecond)
            ? Math.Clamp(radiansPerSecond, 1.7453292519943294e-06, Math.PI)
            : 0.6;

    public static double TurnSpeed(GridPart part)
        => part.HingeTurnSpeed is { } value ? ClampSpeed(value) : 0.6;

    public static double ReturnSpeed(GridPart part)
        => part.HingeReturnSpeed is { } value ? ClampSpeed(value) : 0.6;

    /// <summary>
    /// Movement in the same sign as the turn direction uses the turn speed, and movement against it
    /// uses the return speed. A delta of zero counts as positive.
    /// </summary>
    public static double SpeedToward(PartDef def, GridPart part, double delta)
        => TurnsClockwise(def, part) == delta >= 0 ? TurnSpeed(part) : ReturnSpeed(part);

    /// <summary>
    /// Speeds at or below 0.6 pass through unchanged. Above that, the cap is 12/reach, never below
    /// 0.6. A reach of 10 m gives 1.2, and a reach of 40 m gives 0.6.
    /// </summary>
    public static double TipLimited(GridBlueprint blueprint, GridPart hinge, double speed)
    {
        const double floor = 0.6;
        if (speed <= floor)
            return speed;

        var reach = RestReachMetres(blueprint, hinge);
        // Zero reach comes from a hinge or definition that cannot be resolved, or from no child
        // parts; the speed is then left as it is.
        return reach <= 0 ? speed : Math.Min(speed, Math.Max(floor, TipSpeedLimitMetresPerSecond / reach));
    }

    private static readonly BlueprintMemo<System.Collections.Concurrent.ConcurrentDictionary<string, double>> Reaches
        = new(_ => new System.Collections.Concurrent.ConcurrentDictionary<string, double>());

    public static double RestReachMetres(GridBlueprint blueprint, GridPart hinge)
        => Reaches.Get(blueprint).GetOrAdd(hinge.InstanceId, ComputeReachFn, blueprint);

    private static readonly Func<string, GridBlueprint, double> ComputeReachFn = ComputeReach;

    /// <summary>
    /// Reach is the largest distance from the hinge's rest centre to a child's rest centre, plus
    /// half that child's diagonal. This bounds each child's rectangle with a circle.
    /// </summary>
    private static double ComputeReach(string hingeId, GridBlueprint blueprint)
    {
        var hinge = blueprint.ByInstanceId(hingeId);
        var def = hinge is null ? null : PartCatalog.Resolve(hinge);
        if (hinge is null || def is null)
            return 0;

        var placement = BlueprintRestPlacement.Of(blueprint);
        var (centreX, centreY) = GridBlueprintPhysics.Of(blueprint).BboxCentre;
        var origin = new Vec2D(centreX, centreY);

        var hingeCentre = RestCentre(placement, origin, hinge, def);
        var reach = 0.0;

        foreach (var childId in JointTopology.ChildSideOf(blueprint, hingeId))
        {
            var child = blueprint.ByInstanceId(childId);
            var childDef = child is null ? null : PartCatalog.Resolve(child);
            if (child is null || childDef is null) continue;

            var (_, _, widthMetres, heightMetres) = PartPlacement.RectMetres(childDef, child);
            var far = (RestCentre(placement, origin, child, childDef) - hingeCentre).Length
                      + 0.5 * Math.Sqrt(widthMetres * widthMetres + heightMetres * heightMetres);
            if (far > reach) reach = far;
        }

        return reach;
    }

    private static Vec2D RestCentre(BlueprintRestPlacement placement, Vec2D origin,
        GridPart part, PartDef def)
    {
        var (x, y) = PartPlacement.CentreMetres(def, part);
        var point = new Vec2D(x, y) - origin;
        // Without a rest placement, the point stays unplaced.
        return placement?.Apply(part.InstanceId, point) ?? point;
    }

    public static GridPart WithTurnsTo(GridPart part, double radians)
    {
        var clamped = Math.Clamp(radians, -Math.PI, Math.PI);
        // Stores the angle in the unmirrored frame, undoing the negation applied in TurnsTo.
        return new GridPart(part) { HingeTurnsToRad = part.Mirrored ? -clamped : clamped };
    }

    /// <summary>
    /// Mirrored parts write the opposite field, matching how CwLimit and CcwLimit read them.
    /// </summary>
    public static GridPart WithCwLimit(GridPart part, double radians) => part.Mirrored
        ? new GridPart(part) { HingeCcwLimitRad = ClampLimit(radians) }
        : new GridPart(part) { HingeCwLimitRad = ClampLimit(radians) };

    public static GridPart WithCcwLimit(GridPart part, double radians) => part.Mirrored
        ? new GridPart(part) { HingeCwLimitRad = ClampLimit(radians) }
        : new GridPart(part) { HingeCcwLimitRad = ClampLimit(radians) };

    public static GridPart With(GridPart part, HingeSetting setting, double value)
    {
        // Callers must handle null, which is returned for non-finite values and for unknown
        // settings.
        if (!double.IsFinite(value))
            return null;

        return setting switch
        {
            HingeSetting.TurnsTo => WithTurnsTo(part, value),
            HingeSetting.CwLimit => WithCwLimit(part, value),
            HingeSetting.CcwLimit => WithCcwLimit(part, value),
            HingeSetting.TurnSpeed => new GridPart(part) { HingeTurnSpeed = ClampSpeed(value) },
            HingeSetting.ReturnSpeed => new GridPart(part) { HingeReturnSpeed = ClampSpeed(value) },
            _ => null,
        };
    }

    public static double ClampSetting(HingeSetting setting, double value, double speedCap = double.PositiveInfinity)
    {
        if (!double.IsFinite(value)) return double.NaN;
        return setting switch
        {
            HingeSetting.TurnsTo => Math.Clamp(value, -Math.PI, Math.PI),
            HingeSetting.CwLimit or HingeSetting.CcwLimit => ClampLimit(value),
            HingeSetting.TurnSpeed or HingeSetting.ReturnSpeed => ClampSpeed(Math.Min(value, speedCap)),
            _ => double.NaN,
        };
    }

    /// <summary>
    /// Compares the raw stored fields, including HingeFreeSwing, so two unset values count as
    /// equal.
    /// </summary>
    public static bool SameSettings(GridPart a, GridPart b)
        => a.HingeTurnsToRad == b.HingeTurnsToRad
           && a.HingeCcwLimitRad == b.HingeCcwLimitRad
           && a.HingeCwLimitRad == b.HingeCwLimitRad
           && a.HingeTurnSpeed == b.HingeTurnSpeed
           && a.HingeReturnSpeed == b.HingeReturnSpeed
           && a.HingeFreeSwing == b.HingeFreeSwing;

    /// <summary>
    /// Returns effective values rather than stored ones: the target is clamped and mirror-adjusted,
    /// and the limits come from the combined range.
    /// </summary>
    public static double Get(PartDef def, GridPart part, HingeSetting setting) => setting switch
    {
        HingeSetting.TurnsTo => TurnsTo(def, part),
        HingeSetting.CwLimit => Limits(def, part).CwMax,
        HingeSetting.CcwLimit => Limits(def, part).CcwMax,
        HingeSetting.TurnSpeed => TurnSpeed(part),
        HingeSetting.ReturnSpeed => ReturnSpeed(part),
        _ => double.NaN,
    };
}
