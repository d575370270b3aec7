using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The deployment mechanism carried by a deployable part: its moving pieces, how long a
/// deployment takes, and the collision shapes that stand in for pieces while deployed.
/// </summary>
/// <remarks>
/// A mechanism is a set of <see cref="DeployablePieceSpec"/> pieces, each animating
/// from its stowed transform to its deployed keyframe
/// (<see cref="DeployableLerpScalar"/> / <see cref="DeployableLerpVec2"/>) over its
/// window — parts carry no code, so every part shape is data. <see cref="DeployablePieceSpec.AttachTo"/>
/// parents a piece under another, so pieces with unequal
/// travel move as one rigid body.
///
/// <para><see cref="EditorCheckpoints"/> lists the editor slider's stops as deployment
/// fractions; an empty list keeps the default.</para>
/// </remarks>
public sealed class DeployableSpec
{
    public DeployableSpec() { }

    /// <summary>
    /// Every property is copied. The lists, and the Mids lists inside the lerp record structs, are
    /// shared with the source rather than cloned.
    /// </summary>
    public DeployableSpec(DeployableSpec spec)
    {
        DeploySeconds = spec.DeploySeconds;
        Pieces = spec.Pieces;
        Collision = spec.Collision;
        EditorCheckpoints = spec.EditorCheckpoints;
        CentreOfMassTravel = spec.CentreOfMassTravel;
        SolidBody = spec.SolidBody;
    }

    /// <summary>
    /// Whether the deployed shape counts as a solid body.
    /// </summary>
    public bool SolidBody { get; init; }

    /// <summary>Where the assembly centre of mass sits over travel, from stowed to deployed.
    /// Null when the mechanism does not move it.</summary>
    public DeployableLerpVec2? CentreOfMassTravel { get; init; }

    /// <summary>How long a deployment (or stow) takes, in seconds.</summary>
    public double DeploySeconds { get; init; } = 0.22;

    /// <summary>The editor slider's drag stops as deployment fractions. An empty list
    /// keeps the default.</summary>
    public IReadOnlyList<double> EditorCheckpoints { get; init; } = [];

    /// <summary>The motion pieces — each moves from its stowed transform to its deployed
    /// keyframe over its <see cref="DeployablePieceSpec.Duration"/> window.</summary>
    public IReadOnlyList<DeployablePieceSpec> Pieces { get; init; } = [];

    /// <summary>The collision replacements that stand in for pieces while deployed.</summary>
    public IReadOnlyList<DeployableCollisionSpec> Collision { get; init; } = [];

    /// <summary>True if any piece has a deployed keyframe to move to.</summary>
    public bool HasMotion
    {
        get
        {
            // Only keyframe channels count. A piece carrying only looping Motions does not make
            // this true (see HasLoops).
            for (var i = 0; i < Pieces.Count; i++)
            {
                var p = Pieces[i];
                if (p.RotationRad.HasValue || p.Scale.HasValue || p.Translate.HasValue)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// True if any piece carries a <see cref="PieceMotionSpec"/> cycler.
    /// </summary>
    public bool HasLoops
    {
        get
        {
            for (var i = 0; i < Pieces.Count; i++)
                if (Pieces[i].Motions.Count > 0) return true;

            return false;
        }
    }
}

/// <summary>
/// One piece of a <see cref="DeployableSpec"/>: its texture layer and the
/// per-channel journey it rides from its stowed transform to its deployed one.
/// </summary>
public sealed class DeployablePieceSpec
{
    public DeployablePieceSpec() { }

    /// <summary>
    /// As with DeployableSpec, Motions and each channel's Mids list are shared with the source
    /// instance, not duplicated.
    /// </summary>
    public DeployablePieceSpec(DeployablePieceSpec p)
    {
        Id = p.Id;
        Texture = p.Texture;
        Rect = p.Rect;
        Pivot = p.Pivot;
        RotationRad = p.RotationRad;
        Scale = p.Scale;
        Translate = p.Translate;
        AttachTo = p.AttachTo;
        AttachAt = p.AttachAt;
        InheritRotation = p.InheritRotation;
        Easing = p.Easing;
        Delay = p.Delay;
        Duration = p.Duration;
        MirrorX = p.MirrorX;
        MirroredArt = p.MirroredArt;
        Motions = p.Motions;
    }

    public string Id { get; init; } = "";

    /// <summary>Art path of the piece's texture.</summary>
    public string Texture { get; init; } = "";

    /// <summary>The piece's source sub-rect in the art's texture space.</summary>
    public PartLocalRect Rect { get; init; }

    /// <summary>Optional rotation/scale pivot; null uses the default.</summary>
    public Vec2D? Pivot { get; init; }

    /// <summary>Rotation keyframes in RADIANS about <see cref="Pivot"/>.</summary>
    public DeployableLerpScalar? RotationRad { get; init; }

    /// <summary>Scale keyframes per axis, lerped the same way.</summary>
    public DeployableLerpVec2? Scale { get; init; }

    /// <summary>Translate keyframes in game metres, lerped the same way.</summary>
    public DeployableLerpVec2? Translate { get; init; }

    /// <summary>Optional parent piece, resolved by id against the same
    /// <see cref="DeployableSpec.Pieces"/> list. Null places the piece at the part root.</summary>
    public string AttachTo { get; init; }

    /// <summary>Where the attached piece's pivot rides the parent: its centre (the default), its
    /// tip, its start or its far X edge (<see cref="DeployableAttachAnchor"/>).</summary>
    public DeployableAttachAnchor AttachAt { get; init; }

    /// <summary>Whether the parent's rotation applies to this piece's <see cref="Translate"/> /
    /// <see cref="Scale"/>: false (default) keeps world axes, true turns along with it.</summary>
    public bool InheritRotation { get; init; }

    public DeployableEasing Easing { get; init; }

    /// <summary>Offset into the deployment sweep before this piece starts moving.</summary>
    public double Delay { get; init; }

    /// <summary>Length of the piece's motion once its delay elapses.</summary>
    public double Duration { get; init; } = 1.0;

    /// <summary>This piece is the mirrored instance of a part's piece.</summary>
    public bool MirrorX { get; init; }

    /// <summary>Whether the shared art is drawn mirrored for this piece.</summary>
    public bool MirroredArt { get; init; }

    /// <summary>The looping motions this piece carries.</summary>
    public IReadOnlyList<PieceMotionSpec> Motions { get; init; } = [];

    /// <summary>The piece's LOCAL 0→1 fraction at deployment fraction <paramref name="t"/>
    /// (0 stowed, 1 deployed): the delay/duration window over the global sweep, then the
    /// easing.</summary>
    public double LocalFraction(double t)
    {
        double linear;
        // A zero or negative duration makes the piece snap, 0 before Delay and 1 from Delay on,
        // and this also avoids dividing by zero.
        if (Duration <= 0.0)
            linear = t >= Delay ? 1.0 : 0.0;
        else
        {
            // For example, Delay 0.2 and Duration 0.5 at t = 0.45 give a linear 0.5, which EaseIn
            // turns into 0.25.
            linear = (t - Delay) / Duration;
            // The clamp keeps the easing input within 0..1. Before its delay the piece stays
            // stowed, and after its window it stays deployed.
            linear = linear < 0.0 ? 0.0 : linear > 1.0 ? 1.0 : linear;
        }

        return DeployableEasingCurve.Apply(Easing, linear);
    }
}

/// <summary>Collision shape that replaces one mechanism piece while a
/// <see cref="DeployableSpec"/> is deployed.</summary>
public sealed class DeployableCollisionSpec
{
    /// <summary>The mechanism piece this replaces (must match a
    /// <see cref="DeployablePieceSpec.Id"/> on the same part).</summary>
    public string Piece { get; init; } = "";

    public DeployableCollisionShape Shape { get; init; }

    /// <summary>Cone base thickness in metres.</summary>
    public double ThicknessMetres { get; init; } = 0.1;

    /// <summary>Solid polygon(s) in piece-local metres, used when non-empty.</summary>
    public IReadOnlyList<PartColliderPolygon> Polygons { get; init; }

    public bool HasPolygons
    {
        get
        {
            // Polygons has no default, so null is expected. Null and empty both mean no polygons,
            // and polygons with fewer than three points are ignored.
            if (Polygons == null) return false;
            foreach (var p in Polygons)
            {
                if (p.Points.Count >= 3) return true;
            }

            return false;
        }
    }
}

/// <summary>Interpolation between two scalar keys (e.g. rotation radians).</summary>
/// <remarks>Optional <see cref="Mids"/> adds strictly increasing keyframe times in
/// (0, 1) with scalar values. A nonempty list drives a Catmull-Rom-style spline through
/// times 0, mids, 1.</remarks>
public readonly record struct DeployableLerpScalar(
    double Stowed,
    double Deployed)
{
    public IReadOnlyList<DeployableScalarKey> Mids { get; init; }

    /// <summary>
    /// A null Mids compares as false here, so null and empty both mean a plain two-key lerp.
    /// </summary>
    public bool HasMids => Mids?.Count > 0;

    /// <summary>The facet's value at deployment fraction <paramref name="t"/> (0 → <see cref="Stowed"/>,
    /// 1 → <see cref="Deployed"/>, linear between the two — or, with <see cref="Mids"/>, threaded through
    /// them as a spline).</summary>
    public double At(double t)
    {
        // This is a straight lerp. t is not clamped, so values outside 0..1 extrapolate along the
        // same line.
        if (Mids == null || Mids.Count == 0)
            return Stowed + (Deployed - Stowed) * t;

        return DeployableTrack.Sample(new ScalarTrack(Stowed, Deployed, Mids), t);
    }

    private readonly struct ScalarTrack(double stowed, double deployed, IReadOnlyList<DeployableScalarKey> mids)
        : DeployableTrack.IKeys
    {
        private readonly double _stowed = stowed;
        private readonly double _deployed = deployed;
        private readonly IReadOnlyList<DeployableScalarKey> _mids = mids;

        public int Count => _mids.Count + 2;

        /// <summary>
        /// Index 0 is time 0, indices 1..Mids.Count map to the mids in order, and the last index is
        /// time 1. With two mids, Count is 4 and index 3 reads 1.0.
        /// </summary>
        public double Time(int i) => i <= 0 ? 0.0 : i < _mids.Count + 1 ? _mids[i - 1].At : 1.0;

        public double Value(int i) =>
            i <= 0 ? _stowed : i < _mids.Count + 1 ? _mids[i - 1].Value : _deployed;
    }
}

/// <summary>One strictly interior scalar keyframe of a
/// <see cref="DeployableLerpScalar"/> channel.</summary>
public readonly record struct DeployableScalarKey(double At, double Value);

/// <summary>Interpolation between two Vec2 keys (translate).</summary>
public readonly record struct DeployableLerpVec2(Vec2D Stowed, Vec2D Deployed)
{
    public IReadOnlyList<DeployableVec2Key> Mids { get; init; }

    public bool HasMids => Mids?.Count > 0;

    public Vec2D At(double t)
    {
        if (Mids == null || Mids.Count == 0)
            return new Vec2D(
                Stowed.X + (Deployed.X - Stowed.X) * t,
                Stowed.Y + (Deployed.Y - Stowed.Y) * t);

        // X and Y are splined separately over the same key times, so each axis gets its own
        // tangents.
        return new Vec2D(
            DeployableTrack.Sample(new ComponentTrack(Stowed.X, Deployed.X, Mids, true), t),
            DeployableTrack.Sample(new ComponentTrack(Stowed.Y, Deployed.Y, Mids, false), t));
    }

    private readonly struct ComponentTrack(
        double stowed,
        double deployed,
        IReadOnlyList<DeployableVec2Key> mids,
        bool x)
        : DeployableTrack.IKeys
    {
        private readonly double _stowed = stowed;
        private readonly double _deployed = deployed;
        private readonly IReadOnlyList<DeployableVec2Key> _mids = mids;
        private readonly bool _x = x;

        public int Count => _mids.Count + 2;

        public double Time(int i) => i <= 0 ? 0.0 : i < _mids.Count + 1 ? _mids[i - 1].At : 1.0;

        public double Value(int i) => i <= 0
            ? _stowed
            : i < _mids.Count + 1
                ? _x ? _mids[i - 1].Value.X : _mids[i - 1].Value.Y
                : _deployed;
    }
}

/// <summary>One strictly interior Vec2 translate keyframe.</summary>
public readonly record struct DeployableVec2Key(double At, Vec2D Value);

/// <summary>
/// Curve sampling over an optional ordered mid-key spine: a Catmull-Rom-style Hermite
/// spline through 0, each mid's time, 1. Linearly extrapolated outside the domain;
/// equal-time segments collapse to their right endpoint value.
/// </summary>
public static class DeployableTrack
{
    public interface IKeys
    {
        int Count { get; }
        double Time(int i);
        double Value(int i);
    }

    /// <summary>Slope of segment <paramref name="seg"/>; zero for an equal-time segment.</summary>
    private static double Slope<TKeys>(TKeys keys, int seg)
        where TKeys : struct, IKeys
    {
        // A gap under 1e-9, including a negative one from out-of-order mids, yields slope 0 rather
        // than a division by a tiny or zero dt.
        var dt = keys.Time(seg + 1) - keys.Time(seg);
        return dt < 1e-9 ? 0.0 : (keys.Value(seg + 1) - keys.Value(seg)) / dt;
    }

    public static double Sample<TKeys>(TKeys keys, double t)
        where TKeys : struct, IKeys
    {
        // This needs Count >= 2 so that segment last - 1 exists. Both tracks here supply stowed
        // and deployed keys plus the mids.
        int last = keys.Count - 1;
        // Outside the first and last key times the value continues along that end segment's
        // straight slope, not the curve.
        if (t <= keys.Time(0))
            return keys.Value(0) + Slope(keys, 0) * (t - keys.Time(0));
        if (t >= keys.Time(last))
            return keys.Value(last) + Slope(keys, last - 1) * (t - keys.Time(last));

        int seg = 0;
        while (seg < last - 1 && t > keys.Time(seg + 1)) seg++;
        double t0 = keys.Time(seg), dt = keys.Time(seg + 1) - t0;
        // Coincident key times give a step, and the right key's value wins.
        if (dt < 1e-9) return keys.Value(seg + 1);

        double u = (t - t0) / dt;
        // End tangents use the one-sided segment slope, and interior ones average the two
        // neighbouring slopes. Keys 0→0, 0.5→1, 1→0 sampled at t = 0.25 give m0 = 2, m1 = 0 and a
        // value of 0.625.
        double m0 = seg == 0 ? Slope(keys, 0) : 0.5 * (Slope(keys, seg - 1) + Slope(keys, seg));
        double m1 = seg + 1 == last ? Slope(keys, last - 1) : 0.5 * (Slope(keys, seg) + Slope(keys, seg + 1));
        double u2 = u * u, u3 = u2 * u;
        // This is the cubic Hermite basis. Slopes are per unit of t, so they are scaled by dt into
        // the segment's 0..1 u range.
        return (2 * u3 - 3 * u2 + 1) * keys.Value(seg) + (u3 - 2 * u2 + u) * dt * m0
               + (-2 * u3 + 3 * u2) * keys.Value(seg + 1) + (u3 - u2) * dt * m1;
    }
}

public static class DeployableEasingCurve
{
    public static double Apply(DeployableEasing easing, double t)
    {
        // Non-positive input gives 0 for every easing, Overshoot included.
        if (t <= 0.0) return 0.0;
        // Overshoot skips this clamp. Its formula also returns exactly 1 at t = 1, and inputs
        // above 1 keep following the cubic.
        if (t >= 1.0 && easing != DeployableEasing.Overshoot) return 1.0;
        // Overshoot rises past 1 before settling, so t = 0.8 gives about 1.046. EaseInOut's two
        // halves meet at t = 0.5 with value 0.5.
        return easing switch
        {
            DeployableEasing.EaseIn => t * t,
            DeployableEasing.EaseOut => 1.0 - (1.0 - t) * (1.0 - t),
            DeployableEasing.EaseInOut => t < 0.5 ? 2.0 * t * t : 1.0 - 2.0 * (1.0 - t) * (1.0 - t),
            DeployableEasing.Overshoot => 1.0 + (t - 1.0) * (t - 1.0) * (2.70158 * (t - 1.0) + 1.70158),
            _ => t,
        };
    }
}


