using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// In-memory piece for the deployable editor: full multi-pose timeline.
/// </summary>
internal sealed class EditablePiece
{
    public string Id = "piece";
    public string Texture = "";
    public PartLocalRect BaseRect;
    public Vec2D? Pivot;
    public List<Pose> Poses = new() { Pose.Identity, Pose.Identity };

    public Pose Stowed
    {
        get => Poses[0];
        set => Poses[0] = value;
    }

    public Pose Deployed
    {
        get => Poses[^1];
        set => Poses[^1] = value;
    }

    public Vec2D PivotOrCentre() =>
        Pivot ?? new Vec2D(BaseRect.X + BaseRect.W * 0.5, BaseRect.Y + BaseRect.H * 0.5);
    public string AttachTo;
    public DeployableAttachAnchor AttachAt;
    public bool InheritRotation;
    public DeployableEasing Easing;
    public double Delay;
    public double Duration = 1;
    public bool MirrorX;
    public List<PieceMotionSpec> Motions = new();
    public bool HasCollision;
    public DeployableCollisionShape CollisionShape;
    public double CollisionThickness = 0.1;
    public IReadOnlyList<PartColliderPolygon> CollisionPolygons;
    private DeployablePieceSpec _motion;

    public struct Pose
    {
        public double RotationRad;
        public Vec2D Scale;
        public Vec2D Translate;

        public static Pose Identity => new() { RotationRad = 0, Scale = new Vec2D(1, 1), Translate = Vec2D.Zero };
    }

    /// Pose at checkpoint index (0 = stowed, last = deployed).
    public Pose PoseAt(int key)
    {
        // Out-of-range keys clamp to the nearest end, and an empty list yields identity.
        if (Poses.Count == 0) return Pose.Identity;
        if (key < 0) key = 0;
        if (key >= Poses.Count) key = Poses.Count - 1;
        return Poses[key];
    }

    public void SetPose(int key, Pose pose)
    {
        if (key < 0 || key >= Poses.Count) return;
        Poses[key] = pose;
    }

    private const double KeyTolerance = 1.0e-10;

    /// Grow or shrink the timeline to the given pose count (at least two);
    /// the stowed and deployed poses stay at the ends.
    public void EnsurePoseCount(int count)
    {
        // Example: [A,B,C] grown to 5 gives [A,B,C,C,C] (copies of deployed inserted before it);
        // shrunk to 2 it gives [A,C].
        if (count < 2) count = 2;
        while (Poses.Count < count) Poses.Insert(Poses.Count - 1, Poses[^1]);
        while (Poses.Count > count) Poses.RemoveAt(Poses.Count - 2);
    }

    public DeployablePieceSpec ToSpec(IReadOnlyList<double> times)
    {
        // ToSpec resizes Poses to times.Count, so even HasDeploy and SampleAt change the list's
        // length. It also keeps Poses[last] and the MidKeys indices in range.
        EnsurePoseCount(times.Count);
        int last = times.Count - 1;
        // Without a captured motion, a channel is written only if some pose differs from identity.
        // Otherwise it stays null and is omitted.
        DeployableLerpScalar? rot = _motion is null && Poses.Any(p => p.RotationRad != 0)
            ? new DeployableLerpScalar(Poses[0].RotationRad, Poses[last].RotationRad)
            {
                Mids = MidKeys(times, i => Poses[i].RotationRad,
                    (t, v) => new DeployableScalarKey(t, v)),
            }
            : null;
        DeployableLerpVec2? scale = _motion is null && Poses.Any(p => !IsOne(p.Scale))
            ? new DeployableLerpVec2(Poses[0].Scale, Poses[last].Scale)
            {
                Mids = MidKeys(times, i => Poses[i].Scale,
                    (t, v) => new DeployableVec2Key(t, v)),
            }
            : null;
        DeployableLerpVec2? trans = _motion is null && Poses.Any(p => !IsZero(p.Translate))
            ? new DeployableLerpVec2(Poses[0].Translate, Poses[last].Translate)
            {
                Mids = MidKeys(times, i => Poses[i].Translate,
                    (t, v) => new DeployableVec2Key(t, v)),
            }
            : null;
        if (_motion is not null)
        {
            // Keep the mids of every UNEDITED channel; answer each EDITED
            // channel from the user's pose keys.
            rot = EditedRotation(times);
            scale = EditedVector(times, scaleChannel: true);
            trans = EditedVector(times, scaleChannel: false);
        }

        // The copy constructor keeps every captured spec field not set below.
        return new DeployablePieceSpec(_motion ?? new DeployablePieceSpec())
        {
            Id = Id,
            Texture = Texture,
            Rect = BaseRect,
            Pivot = Pivot,
            RotationRad = rot,
            Scale = scale,
            Translate = trans,
            AttachTo = AttachTo,
            AttachAt = AttachAt,
            InheritRotation = InheritRotation,
            Easing = Easing,
            Delay = Delay,
            Duration = Duration,
            MirrorX = MirrorX,
            Motions = Motions.ToArray(),
        };
    }

    /// Mid checkpoints of the timeline; null when there are only two.
    private static IReadOnlyList<TKey> MidKeys<TValue, TKey>(
        IReadOnlyList<double> times, Func<int, TValue> value,
        Func<double, TValue, TKey> make)
    {
        // Two checkpoints carry only the stowed and deployed values, so there are no mids.
        if (times.Count <= 2) return null;
        var keys = new List<TKey>(times.Count - 2);
        for (int i = 1; i < times.Count - 1; i++)
            keys.Add(make(times[i], value(i)));
        return keys;
    }

    public Pose SampleAt(IReadOnlyList<double> times, double t) =>
        Sample(ToSpec(times), t);

    public static EditablePiece FromSpec(DeployablePieceSpec p,
        IReadOnlyList<DeployableCollisionSpec> collision,
        IReadOnlyList<double> times = null)
    {
        // With no times given, only stowed and deployed are sampled.
        times ??= TwoKeyTimes;
        var poses = new List<Pose>(times.Count);
        foreach (double t in times) poses.Add(Sample(p, t));
        // Only the first collision entry with this piece's Id is used.
        var c = collision?.FirstOrDefault(c => c.Piece == p.Id);

        return new EditablePiece
        {
            _motion = p,
            Id = p.Id,
            Texture = p.Texture,
            BaseRect = p.Rect,
            Pivot = p.Pivot,
            Poses = poses,
            AttachTo = p.AttachTo,
            AttachAt = p.AttachAt,
            InheritRotation = p.InheritRotation,
            Easing = p.Easing,
            Delay = p.Delay,
            Duration = p.Duration,
            MirrorX = p.MirrorX,
            Motions = new List<PieceMotionSpec>(p.Motions),
            HasCollision = c is not null,
            CollisionShape = c?.Shape ?? DeployableCollisionShape.Rect,
            CollisionThickness = c?.ThicknessMetres ?? 0.1,
            CollisionPolygons = c?.Polygons,
        };
    }

    /// Deep copy so cancelling an edit cannot mutate the caller's rows.
    public EditablePiece Clone() => new()
    {
        _motion = _motion,
        Id = Id,
        Texture = Texture,
        BaseRect = BaseRect,
        Pivot = Pivot,
        Poses = new List<Pose>(Poses),
        AttachTo = AttachTo,
        AttachAt = AttachAt,
        InheritRotation = InheritRotation,
        Easing = Easing,
        Delay = Delay,
        Duration = Duration,
        MirrorX = MirrorX,
        Motions = new List<PieceMotionSpec>(Motions),
        HasCollision = HasCollision,
        CollisionShape = CollisionShape,
        CollisionThickness = CollisionThickness,
        CollisionPolygons = CollisionPolygons,
    };

    /// <summary>
    /// A 1e-9 tolerance treats scale and translate values within rounding of identity as identity.
    /// </summary>
    private static bool IsOne(Vec2D v) => Math.Abs(v.X - 1) < 1e-9 && Math.Abs(v.Y - 1) < 1e-9;
    private static bool IsZero(Vec2D v) => Math.Abs(v.X) < 1e-9 && Math.Abs(v.Y) < 1e-9;

    private static readonly double[] TwoKeyTimes = { 0.0, 1.0 };

    /// The piece's animation at global time t.
    private static Pose Sample(DeployablePieceSpec spec, double time)
    {
        double local = spec.LocalFraction(time);
        return new Pose
        {
            RotationRad = spec.RotationRad?.At(local) ?? 0,
            Scale = spec.Scale?.At(local) ?? new Vec2D(1, 1),
            Translate = spec.Translate?.At(local) ?? Vec2D.Zero,
        };
    }

    public void ClearDeploy()
    {
        // Dropping the captured spec makes ToSpec rebuild from poses. With identity poses every
        // channel becomes null.
        _motion = null;
        for (int i = 0; i < Poses.Count; i++) Poses[i] = Pose.Identity;
        Easing = GarleZa.Core.Rocket.Parts.DeployableEasing.Linear;
        Delay = 0;
        Duration = 1;
    }

    /// Whether the piece currently animates anything.
    public bool HasDeploy(IReadOnlyList<double> times)
    {
        var spec = ToSpec(times);
        return spec.RotationRad is not null || spec.Scale is not null
            || spec.Translate is not null;
    }

    /// Freeze the current timeline into `_motion` so later pose edits keep
    /// every channel the user did NOT touch.
    public void CaptureMotion(IReadOnlyList<double> times)
    {
        _motion = ToSpec(times);
        // Replacing Poses with samples of the captured spec makes every slot equal its baseline.
        // After this, only later pose edits change the saved channels.
        Resample(times);
    }

    /// Rebuild `Poses` at the given timeline's new times, sampling the
    /// captured motion. Poses — not keys — are the user-facing unit, so a
    /// retimed piece always edits the world the user can see.
    public void Resample(IReadOnlyList<double> times)
    {
        if (_motion is null) return;
        Poses.Clear();
        foreach (double t in times) Poses.Add(Sample(_motion, t));
    }

    /// Timing edits resample too: the picture steers, not the fractions.
    public void SetTiming(IReadOnlyList<double> times, DeployableEasing easing,
        double delay, double duration)
    {
        // Capture under the old timing first, so the animation as currently seen becomes the keys
        // before the timing changes underneath it.
        CaptureMotion(times);
        Easing = easing;
        Delay = delay;
        Duration = duration;
        _motion = new DeployablePieceSpec(_motion)
        {
            Easing = easing, Delay = delay, Duration = duration,
        };
        // Re-sample at the new timing so Poses equal the new baseline and no checkpoint reads as
        // edited.
        Resample(times);
    }

    /// At the end of its segment the local moment is exactly 1, so that
    /// moment can still be posed. Past it there is nothing to pose.
    public bool CanPoseAt(double time) =>
        _motion is null || _motion.LocalFraction(time) <= 1.0000000001;
    /// The global moment whose local fraction equals `local` on this
    /// piece's segment (mids sit at local fractions). Lookup solved
    /// numerically: easing has no inverse.
    public static double GlobalKeyTime(DeployablePieceSpec piece, double local)
    {
        double lo = 0, hi = 1;
        // Bisection over [0,1]: after 48 halvings the interval is 2^-48 wide (about 3.6e-15), far
        // below KeyTolerance. It assumes the easing curve never decreases on [0,1].
        for (int i = 0; i < 48; i++)
        {
            double mid = (lo + hi) * 0.5;
            if (DeployableEasingCurve.Apply(piece.Easing, mid) < local) lo = mid;
            else hi = mid;
        }

        // Maps the eased fraction back to global time. For example, Delay 0.2, Duration 0.5 and a
        // solved fraction of 0.4 give 0.2 + 0.5 * 0.4 = 0.4.
        return piece.Delay + piece.Duration * (lo + hi) * 0.5;
    }

    /// The rotation channel the editor should save: the captured mids kept
    /// everywhere the user did NOT pose, plus the poses they DID. A channel
    /// never posed stays exactly the file's own, so opening and saving a
    /// part does not rewrite what it shipped with.
    private DeployableLerpScalar? EditedRotation(IReadOnlyList<double> times)
    {
        var m = _motion.RotationRad;
        return EditChannel(times, i => Poses[i].RotationRad,
            t => Sample(_motion, t).RotationRad,
            m?.Stowed ?? 0, m?.Deployed ?? 0, m?.Mids?.Select(k => (k.At, k.Value)))
            is { } keys
            ? new DeployableLerpScalar(keys[0], keys[1])
            {
                Mids = keys.Count <= 2 ? null
                    : keys.Where(k => k.Key > 0 && k.Key < 1)
                        .Select(k => new DeployableScalarKey(k.Key, k.Value)).ToArray(),
            }
            : m;
    }

    private DeployableLerpVec2? EditedVector(IReadOnlyList<double> times, bool scaleChannel)
    {
        var m = scaleChannel ? _motion.Scale : _motion.Translate;
        var basis = scaleChannel ? new Vec2D(1, 1) : Vec2D.Zero;
        var keys = EditChannel(times, i => scaleChannel ? Poses[i].Scale : Poses[i].Translate,
            t => scaleChannel ? Sample(_motion, t).Scale : Sample(_motion, t).Translate,
            m?.Stowed ?? basis, m?.Deployed ?? basis, m?.Mids?.Select(k => (k.At, k.Value)));
        if (keys is not null)
        {
            var result = new DeployableLerpVec2(keys[0], keys[1])
            {
                Mids = keys.Count <= 2 ? null
                    : keys.Where(k => k.Key > 0 && k.Key < 1)
                        .Select(k => new DeployableVec2Key(k.Key, k.Value)).ToArray(),
            };
            return result;
        }

        return m;
    }

    /// channel's keys from its pose column, or null when the channel was not
    /// changed this session (nothing to gain from rewriting it).
    private SortedDictionary<double, T> EditChannel<T>(IReadOnlyList<double> times,
        Func<int, T> current, Func<double, T> baseline, T start, T end,
        IEnumerable<(double At, T Value)> mids)
    {
        SortedDictionary<double, T> keys = null;
        for (int i = 0; i < times.Count; i++)
        {
            var value = current(i);
            // Exact equality against the captured motion decides whether a checkpoint counts as
            // edited. Resample writes these same sampled values into Poses, so an untouched slot
            // always matches and any change, however small, opens the channel.
            if (EqualityComparer<T>.Default.Equals(value, baseline(times[i]))) continue;
            double local = _motion.LocalFraction(times[i]);
            if (local > 1.0000000001 /* past this piece's segment */) continue;
            if (keys == null)
            {
                keys = new SortedDictionary<double, T>
                {
                    [0] = start, [1] = end,
                };
                if (mids != null)
                {
                    // First edit of this channel: open it and keep all of the
                    // file's own mids.
                    foreach (var m in mids) keys[m.At] = m.Value;
                }
            }

            // A checkpoint before the piece's segment clamps to local 0, so posing it overwrites
            // the stowed end key.
            double at = Math.Clamp(local, 0, 1);
            // The loop breaks before keys[at] is assigned, so the dictionary is never changed
            // while it is being enumerated.
            foreach (double key in keys.Keys)
            {
                // Editors often enter a global checkpoint then re-read it as a
                // local fraction. Snap that inverse-easing rounding back to the
                // same key we sampled instead of storing a near-duplicate mid.
                if (Math.Abs(key - at) <= KeyTolerance)
                {
                    at = key;
                    break;
                }
            }
            keys[at] = value;
        }

        return keys;
    }

    /// A keyed checkpoint may only move strictly inside this piece's
    /// segment; the boundaries are owned by the piece timing editor.
    public bool CanMoveCheckpoint(double oldTime, double newTime)
    {
        // Slots with no stored mid key are computed from timing and may move freely.
        if (_motion is null || !HasChannelKey(oldTime)) return true;
        double local = _motion.LocalFraction(newTime);
        // Local 0 and 1 belong to the stowed and deployed keys, so a moved mid must land strictly
        // between them.
        return local > KeyTolerance && local < 1.0 - KeyTolerance;
    }

    /// Does the edited rotation/scale/translate channel have a key at this
    /// exact global time? Only existing keys may be moved; sampled pose
    /// slots without keys remain computed from timing.
    private bool HasChannelKey(double time)
    {
        var p = _motion;
        // Only mids are compared, so the stowed and deployed ends never count as movable keys.
        return p.RotationRad?.Mids?.Any(k => MatchesGlobal(k.At, time)) == true
            || p.Scale?.Mids?.Any(k => MatchesGlobal(k.At, time)) == true
            || p.Translate?.Mids?.Any(k => MatchesGlobal(k.At, time)) == true;
    }

    /// Does a checkpoint stored at `local`, converted to global time by
    /// inverting its easing, sit at the slot being edited?
    private bool MatchesGlobal(double local, double global) =>
        Math.Abs(GlobalKeyTime(_motion, local) - global) <= KeyTolerance;

    public void ChangeCheckpoint(double oldTime, double? newTime)
    {
        if (_motion is null) return;
        var motion = _motion;
        // The initializer runs before _motion is reassigned, so MatchesGlobal and LocalFraction
        // inside ChangeKeys still read the previous spec.
        _motion = new DeployablePieceSpec(motion)
        {
            RotationRad = motion.RotationRad is { } rot ? rot with
            {
                Mids = ChangeKeys(rot.Mids, oldTime, newTime, k => k.At,
                    (k, at) => k with { At = at }),
            } : null,
            Scale = motion.Scale is { } scale ? scale with
            {
                Mids = ChangeKeys(scale.Mids, oldTime, newTime, k => k.At,
                    (k, at) => k with { At = at }),
            } : null,
            Translate = motion.Translate is { } translate ? translate with
            {
                Mids = ChangeKeys(translate.Mids, oldTime, newTime, k => k.At,
                    (k, at) => k with { At = at }),
            } : null,
        };
    }

    private IReadOnlyList<T> ChangeKeys<T>(IReadOnlyList<T> keys,
        double oldTime, double? newTime, Func<T, double> at, Func<T, double, T> move)
    {
        // When no key matches, the same list instance is returned unchanged.
        if (keys is null || !keys.Any(k => MatchesGlobal(at(k), oldTime))) return keys;
        var result = new List<T>(keys.Count);
        foreach (var key in keys)
        {
            if (!MatchesGlobal(at(key), oldTime))
            {
                result.Add(key);
            }
            else if (newTime is { } time)
            {
                // A null newTime drops the matching key. Otherwise the key moves to the new time's
                // local fraction under this piece's timing.
                result.Add(move(key, _motion.LocalFraction(time)));
            }
        }

        // Mids stay in ascending local order after a move. An empty result becomes null, meaning
        // no mids.
        result.Sort((a, b) => at(a).CompareTo(at(b)));
        return result.Count == 0 ? null : result;
    }
}
