using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Resolves a <see cref="DeployableSpec"/> into world-space piece quads — the
/// walker and the per-frame deploy of <see cref="DeployableGeometry"/>.
/// </summary>
public static partial class DeployableGeometry
{
    /// <summary>
    /// Reusable scratch for <c>ResolveReusable</c>. On the same spec, a repeated
    /// fraction returns the previous result without resolving again.
    /// </summary>
    internal sealed class Workspace
    {
        /// <summary>
        /// Compared by reference, so a spec rebuilt with equal contents still reallocates the
        /// scratch arrays.
        /// </summary>
        internal DeployableSpec? Spec;
        internal ResolvedPiece[] Result = Array.Empty<ResolvedPiece>();
        internal bool[] Resolved = Array.Empty<bool>();
        internal int[] Parents = Array.Empty<int>();
        /// <summary>
        /// NaN never equals any fraction, so a fresh or invalidated workspace always resolves on
        /// the next call.
        /// </summary>
        internal double Fraction = double.NaN;
    }

    /// <summary>
    /// Resolves into the workspace's scratch with no action deltas; a repeated
    /// fraction returns the kept result.
    /// </summary>
    internal static ResolvedPiece[] ResolveReusable(DeployableSpec spec, double t, Workspace work)
        => ResolveReusable(spec, t, work, null);

    /// <summary>
    /// The animation walker, overlaying per-piece action <paramref name="deltas"/>.
    /// The scratch is always refreshed, because the deltas can change while the
    /// fraction stays the same.
    /// </summary>
    internal static ResolvedPiece[] ResolveAnimated(
        DeployableSpec spec, double t, PieceMotionDelta[]? deltas, Workspace work)
    {
        work.Fraction = double.NaN;               // invalidate: deltas change with action state
        return ResolveReusable(spec, t, work, deltas);
    }

    /// <summary>
    /// The returned array is the workspace's own Result, so the next call on the same workspace
    /// overwrites it in place.
    /// </summary>
    private static ResolvedPiece[] ResolveReusable(DeployableSpec spec, double t, Workspace work,
        PieceMotionDelta[]? deltas)
    {
        var pieces = EffectivePieces(spec);
        if (!ReferenceEquals(work.Spec, spec))
        {
            work.Spec = spec;
            work.Fraction = double.NaN;
            work.Result = new ResolvedPiece[pieces.Count];
            work.Resolved = new bool[pieces.Count];
            work.Parents = new int[pieces.Count];
            // With duplicate ids the later piece wins the index slot.
            var index = new Dictionary<string, int>(pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
                index[pieces[i].Id] = i;
            // Parent index: -1 means no AttachTo, -2 means AttachTo names an unknown id. Both are
            // negative, so the walker never places such a piece from a parent.
            for (int i = 0; i < pieces.Count; i++)
                work.Parents[i] = pieces[i].AttachTo is { } id ? (index.TryGetValue(id, out int p) ? p : -2) : -1;
        }
        // Exact equality: a NaN fraction never hits and always resolves again.
        if (work.Fraction == t)
            return work.Result;
        work.Fraction = t;

        var result = work.Result;
        var resolved = work.Resolved;
        Array.Clear(resolved);
        bool progress = true;
        // Sweeps until a pass places nothing, so pieces may be listed in any order. Example: a
        // three-piece chain listed child-first takes three placing passes and one empty pass.
        while (progress)
        {
            progress = false;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (resolved[i])
                {
                    continue;
                }
                var piece = pieces[i];
                ResolvedPiece? parent = null;
                if (piece.AttachTo is not null)
                {
                    int pi = work.Parents[i];
                    if (pi < 0 || !resolved[pi])
                    {
                        continue;                   // parent not placed yet (or missing)
                    }
                    parent = result[pi];
                }
                result[i] = ResolveOne(piece, parent, t, DeltaAt(deltas, i, piece));
                resolved[i] = true;
                progress = true;
            }
        }
        // Unresolvable pieces (cycle / missing parent) resolve on their own coords.
        for (int i = 0; i < pieces.Count; i++)
        {
            // This also catches children of unresolved pieces. They get no anchor shift and no
            // inherited rotation.
            if (!resolved[i])
            {
                result[i] = ResolveOne(pieces[i], null, t, DeltaAt(deltas, i, pieces[i]));
            }
        }
        return result;
    }

    /// <summary>The piece's action delta. No deltas: the rest baseline for a
    /// piece with motions, else the zero identity.</summary>
    private static PieceMotionDelta DeltaAt(PieceMotionDelta[]? deltas, int i, DeployablePieceSpec piece)
    {
        // Deltas shorter than the piece list leave the trailing pieces on the rest or identity
        // delta.
        if (deltas == null || i >= deltas.Length)
            return piece.Motions.Count != 0 ? PieceMotionRig.RestDelta(piece) : PieceMotionDelta.Identity;
        return deltas[i];
    }

    /// <summary>
    /// Order: own scale and rotation about the pivot, then translate, then a rigid snap onto the
    /// parent anchor, then the parent's rotation about that anchor, then offset and shift.
    /// </summary>
    private static ResolvedPiece ResolveOne(DeployablePieceSpec piece, ResolvedPiece? parent, double t,
        in PieceMotionDelta motion)
    {
        var r = piece.Rect;
        var bw = new Vec2D(r.X + r.W * 0.5, r.Y + r.H * 0.5);
        var pivot = piece.Pivot ?? bw;
        double f = piece.LocalFraction(t);
        double aRot = piece.RotationRad?.At(f) ?? 0;
        double rot = aRot + motion.Rotation;
        var size = piece.Scale?.At(f) ?? new Vec2D(1, 1);
        // Action scale multiplies the authored scale per axis; (1,1) leaves it unchanged.
        size = new Vec2D(size.X * motion.Scale.X, size.Y * motion.Scale.Y);
        var tr = piece.Translate?.At(f) ?? Vec2D.Zero;
        double cos = Math.Cos(rot), sin = Math.Sin(rot);

        // Authored (x,y): scaled and rotated about the pivot, then translated.
        var r0 = piece.Rect;
        Vec2D Apply(Vec2D q)
        {
            // Scale is applied before rotation. Example: pivot (0,0), size (2,1), rot 90°, point
            // (1,0): dx=2, dy=0 gives (0,2) before translation.
            double dx = (q.X - pivot.X) * size.X;
            double dy = (q.Y - pivot.Y) * size.Y;
            return new Vec2D(pivot.X + cos * dx - sin * dy + tr.X, pivot.Y + sin * dx + cos * dy + tr.Y);
        }

        var a = Apply(new Vec2D(r0.X, r0.Y));
        var b = Apply(new Vec2D(r0.X + r0.W, r0.Y));
        var c = Apply(new Vec2D(r0.X + r0.W, r0.Y + r0.H));
        var d = Apply(new Vec2D(r0.X, r0.Y + r0.H));
        var center = Apply(bw);
        var localPivot = Apply(pivot);
        var tip = Apply(TipPointAuthored(piece));

        if (parent is { } par)
        {
            var anchor = par.AnchorFor(piece.AttachAt);
            var local = piece.AttachTo is not null ? localPivot : center;
            // A rigid shift that puts the resolved pivot on the anchor. Example: anchor (5,0),
            // pivot at (1,0) shifts every point by (4,0).
            double ox = anchor.X - local.X, oy = anchor.Y - local.Y;
            a = new Vec2D(a.X + ox, a.Y + oy);
            b = new Vec2D(b.X + ox, b.Y + oy);
            c = new Vec2D(c.X + ox, c.Y + oy);
            d = new Vec2D(d.X + ox, d.Y + oy);
            center = new Vec2D(center.X + ox, center.Y + oy);
            tip = new Vec2D(tip.X + ox, tip.Y + oy);
            localPivot = anchor;

            if (piece.InheritRotation)
            {
                double pr = par.WorldRotation;
                // Parent rotations within 1e-9 rad are dropped, both from the points and from rot.
                if (Math.Abs(pr) > 1e-9)
                {
                    double pc = Math.Cos(pr), ps = Math.Sin(pr);
                    Vec2D RotAround(Vec2D p)
                    {
                        double dx = p.X - anchor.X, dy = p.Y - anchor.Y;
                        return new Vec2D(anchor.X + pc * dx - ps * dy, anchor.Y + ps * dx + pc * dy);
                    }
                    a = RotAround(a); b = RotAround(b); c = RotAround(c); d = RotAround(d);
                    center = RotAround(center);
                    tip = RotAround(tip);
                    // localPivot stays the anchor.
                    rot += pr;
                }
            }
        }

        // Action offset (delta.Offset): rotated by the parent's world rotation
        // only when the piece inherits it.
        var off = motion.Offset;
        if (off.X != 0 || off.Y != 0)
        {
            if (parent is { } parPl && piece.InheritRotation)
            {
                double pr = parPl.WorldRotation;
                double pc = Math.Cos(pr), ps = Math.Sin(pr);
                off = new Vec2D(pc * off.X - ps * off.Y, ps * off.X + pc * off.Y);
            }
        }
        // Shift: a body-local shift in the piece's own resolved orientation.
        if (motion.Shift.X != 0 || motion.Shift.Y != 0)
        {
            // Uses rot after inheritance. Example: rot 90°, Shift (1,0) moves the piece by (0,1).
            double bc = Math.Cos(rot), bs = Math.Sin(rot);
            off = new Vec2D(off.X + bc * motion.Shift.X - bs * motion.Shift.Y,
                off.Y + bs * motion.Shift.X + bc * motion.Shift.Y);
        }
        if (off.X != 0 || off.Y != 0)
        {
            a = new Vec2D(a.X + off.X, a.Y + off.Y);
            b = new Vec2D(b.X + off.X, b.Y + off.Y);
            c = new Vec2D(c.X + off.X, c.Y + off.Y);
            d = new Vec2D(d.X + off.X, d.Y + off.Y);
            center = new Vec2D(center.X + off.X, center.Y + off.Y);
            tip = new Vec2D(tip.X + off.X, tip.Y + off.Y);
            // Unlike inherited rotation, the offset also moves the origin off the anchor.
            localPivot = new Vec2D(localPivot.X + off.X, localPivot.Y + off.Y);
        }

        return new ResolvedPiece(piece.Id, a, b, c, d, localPivot, tip, center, rot, piece.MirroredArt,
            motion.Opacity, motion.Scroll.X, motion.Scroll.Y);
    }
}
