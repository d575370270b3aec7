using System;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
namespace GarleZa.Engine;
/// <summary>
/// Joins one vehicle's simultaneous engine outlets into larger fading columns.
/// Estimate geometry drifts ~1 km across a cluster, so radius-only overlap leaves
/// Linked same-direction blooms cut by a visibly squared edge. One carried leader
/// Per vehicle holds its radius and opacity across frames until it sheds below
/// The leave threshold, so position jitter near the acceptance reach cannot
/// Exchange the value that sets the candidate reach.
/// </summary>
internal static class ExhaustTrailClusters
{
    const double MinimumReach = 3, Overlap = .75,
        LeaveSlack = 1.35;
    /// <summary>30 degrees; per-frame direction jitter is far smaller.</summary>
    internal const double DirectionAgreement = .8660254037844386;
    /// <summary>
    /// The reach area rivals the could-be-visible reach, so trails whose sheds
    /// hide past the visible disc bunch up near the viewport edge; drawn puffs
    /// Carry about 0.7 of the reach's mass. It also handicaps accepted
    /// Clusterings in the comparison below, a deliberate conservatism that
    /// Keeps the result a consequence of the efficient frontier, while the
    /// Stored reach and radius stay honest for modelling checks.
    /// </summary>
    const double VisibleRadiusShare = .7;

    /// <summary>
    /// Union-find lookup with path halving: each visited entry is repointed to its grandparent,
    /// which flattens later lookups. Every chain must end at an entry that is its own root, or this
    /// never returns.
    /// </summary>
    static int Root(Span<int> roots, int i)
    {
        while (roots[i] != i)
        {
            roots[i] = roots[roots[i]];
            i = roots[i];
        }
        return i;
    }

    /// <summary>
    /// Joins outlets of one vessel that fire the same way and overlap into columns: afterwards
    /// <c>roots[i]</c> is the index of the leader of outlet i's column (itself when it leads). Two
    /// outlets join when they are closer than their overlapping radii (at least
    /// <see cref="MinimumReach"/>), the reach stretched by <see cref="LeaveSlack"/> while they
    /// were joined last frame, and only when the joined column's visible share is no wider than
    /// the two alone. The last frame's leader keeps leading its column.
    /// </summary>
    internal static void Build(Span<Outlet> outlets, Span<int> roots)
    {
        for (int i = 0; i < outlets.Length; i++) roots[i] = i;
        for (int i = 0; i < outlets.Length; i++)
        for (int j = i + 1; j < outlets.Length; j++)
        {
            Outlet a = outlets[i], b = outlets[j];
            if (!string.Equals(a.Vessel, b.Vessel, StringComparison.Ordinal)
                || a.Direction.X * b.Direction.X + a.Direction.Y * b.Direction.Y < DirectionAgreement)
                continue;
            double distance = (a.Position - b.Position).Length;
            double reach = Math.Max(MinimumReach, (a.Radius + b.Radius) * Overlap);
            bool wereJoined = a.PreviousLeader == b.PreviousLeader && a.PreviousLeader >= 0
                || a.PreviousLeader == b.Identity || b.PreviousLeader == a.Identity;
            if (wereJoined) reach *= LeaveSlack;
            if (!(distance <= reach)) continue;
            // The joined column reaches half the gap past the wider outlet; its visible share must
            // not outgrow the two columns drawn apart.
            if ((distance * 0.5 + Math.Max(a.Radius, b.Radius)) * VisibleRadiusShare > a.Radius + b.Radius)
                continue;
            int rootA = Root(roots, i), rootB = Root(roots, j);
            if (rootA == rootB) continue;
            Outlet leaderA = outlets[rootA], leaderB = outlets[rootB];
            bool bLeads = leaderA.PreviousLeader == leaderB.Identity && leaderA.Identity != leaderB.PreviousLeader
                || leaderA.PreviousLeader != leaderB.Identity && leaderB.PreviousLeader != leaderA.Identity
                    && leaderB.Radius > leaderA.Radius;
            if (bLeads) roots[rootA] = rootB;
            else roots[rootB] = rootA;
        }
        for (int i = 0; i < outlets.Length; i++) roots[i] = Root(roots, i);
    }

    /// <summary>
    /// The column led by <paramref name="root"/>: its members' mass-weighted (radius squared)
    /// position and direction, and the radius (and start radius) that covers every member.
    /// </summary>
    internal static Column Measure(ReadOnlySpan<Outlet> outlets, ReadOnlySpan<int> roots, int root)
    {
        double weight = 0;
        Vec2D position = default, direction = default;
        for (int i = 0; i < outlets.Length; i++)
        {
            if (roots[i] != root) continue;
            double w = Math.Max(outlets[i].Radius * outlets[i].Radius, 1e-9);
            weight += w;
            position += outlets[i].Position * w;
            direction += outlets[i].Direction * w;
        }
        position = position * (1.0 / weight);
        double length = direction.Length;
        direction = length > 1e-12 ? direction * (1.0 / length) : outlets[root].Direction;
        double radius = 0, startRadius = 0;
        for (int i = 0; i < outlets.Length; i++)
        {
            if (roots[i] != root) continue;
            double offset = (outlets[i].Position - position).Length;
            radius = Math.Max(radius, offset + outlets[i].Radius);
            startRadius = Math.Max(startRadius, offset + outlets[i].StartRadius);
        }
        return new Column(position, direction, radius, startRadius);
    }

    internal readonly record struct Column(Vec2D Position, Vec2D Direction, double Radius, double StartRadius);
    internal readonly record struct Outlet(int Identity, string Vessel, Vec2D Position, Vec2D Direction,
        double Radius, double StartRadius, int PreviousLeader);
}
/// <summary>
/// Pure inactive-sprite parking decisions, kept outside Arch.Extended.Visuals so
/// They are unit-testable without the Godot-only query extension. Entities whose
/// OriginDistance is above LegacySpawnMetres get no sprite build at all.
/// </summary>
internal static class RailsSpriteParking
{
    /// <summary>
    /// 200 km of origin distance. Beyond it BuildFor builds nothing, and a parked entity may be
    /// freed.
    /// </summary>
    internal const double LegacySpawnMetres = 200000;

    internal const double WakeMarginFraction = .5;
    /// <summary>Screen-pixel floor of the join margin, keeping all four modes' ramps inside it.</summary>
    internal const double WakeMarginPixels = 64;
    /// <summary>Parking past this multiple of the wake threshold plus the joint's dwell is what separates a far entity from an orbit's edge.</summary>
    internal const double ParkReachFactor = 1.5;
    /// <summary>
    /// At 60 frames per second this is about 30 frames spent beyond the park band before parking.
    /// </summary>
    internal const double ParkDwellSeconds = .5;

    /// <summary>Parked entities past this many seconds, once beyond the spawn range, are freed.</summary>
    internal const double FreeAfterParkedSeconds = 30;
    /// <summary>Per-frame build cap; at the floor every admitted entity burns out in widely scattered frames.</summary>
    internal const int ParkedBuildsPerFrame = 2;

    /// <summary>Half the viewport diagonal in metres, the same derivation as StreamCandidateReach.
    /// A non-finite result reads as unbounded.</summary>
    internal static double ViewRadiusMetres(double viewportWidthPx, double viewportHeightPx,
        double pixelsPerMetre)
    {
        // !(x > 0) also catches NaN, so a zero, negative or unreadable scale means an unbounded
        // view, which keeps everything awake.
        if (!(pixelsPerMetre > 0) || !double.IsFinite(pixelsPerMetre)) return double.PositiveInfinity;
        // Example: 1920 × 1080 px has a diagonal of about 2202.9 px, so at 0.01 px/m the radius is
        // about 110,145 m.
        double radius = Math.Sqrt(viewportWidthPx * viewportWidthPx
            + viewportHeightPx * viewportHeightPx) / 2 / pixelsPerMetre;
        return double.IsFinite(radius) ? radius : double.PositiveInfinity;
    }

    /// <param name="drawReachMetres">Largest effect's own could-be-visible reach, with the
    /// Growth ramps and the 500 m floor already folded in by the caller. Folded into the
    /// Wake bound rather than trusting DrawRange's resting bounds, 33 km for the debris
    /// And NaN at 5.3 km for the wreck.</param>
    internal static double WakeReachMetres(double viewRadiusMetres, double pixelsPerMetre,
        double drawReachMetres)
        => pixelsPerMetre > 0 && double.IsFinite(pixelsPerMetre)
            && double.IsFinite(viewRadiusMetres) && double.IsFinite(drawReachMetres)
            ? viewRadiusMetres * ParkReachFactor + WakeMarginPixels / pixelsPerMetre
                + Math.Max(0, drawReachMetres)
            : double.PositiveInfinity;

    /// <summary>
    /// Advance mutates this in place. Both timers restart on every wake and again on entering park.
    /// </summary>
    internal sealed class Clock
    {
        internal bool Parked;
        internal double FarSeconds, ParkedSeconds;
        /// <summary>Parked-entity readback is its compact abstraction, not a pausable Variant.</summary>
        internal bool HasWritten;
        internal float PositionX, PositionY, Rotation;
        internal int ZIndex;
    }

    internal enum Build : byte { None, Live, Parked }

    /// <summary>
    /// The screen's view, never origin distance: hyperbolic navigation holds a close
    /// Craft and a far spawn-range legend entry on one ViewCenter, which would veto
    /// The parked legend for the whole hyperbolic window. OriginDistance gates only
    /// Whether a sprite exists at all;
    /// <see cref="LegacySpawnMetres"/> entities are never considered far regardless,
    /// Because a chain test legitimately moves their ViewCenter.
    /// </summary>
    internal static Build BuildFor(double originDistanceMetres, double viewDistanceMetres,
        double wakeReachMetres, bool keepAwake, bool parkedBuildAllowed)
    {
        // This check comes first, so keepAwake cannot give a sprite to an entity past the spawn
        // range.
        if (originDistanceMetres > LegacySpawnMetres) return Build.None;
        // The negated compare sends a NaN distance or an infinite wake reach to Live.
        if (keepAwake || !(viewDistanceMetres > wakeReachMetres)) return Build.Live;
        // A parked build additionally requires its distance to predate this frame's mutations,
        // Which the query gate and the rail seed already guarantee; the caller passes the
        // Abstraction clock here for it. Admission additionally spends the one global
        // Per-frame allowance: a running counter owned by the presentation pass, taken before
        // The query enumeration. Direct reconstruction under an empty burst touches no
        // Compact presence, an entity parked by it keeps its witness, writes nothing that
        // Frame, and is recounted by sprite absence the next.
        return parkedBuildAllowed ? Build.Parked : Build.None;
    }

    internal enum Verdict : byte { Live, Park, Free }

    /// <param name="keepAwake">PlaybackEngagesLiveSprite OR this entity's vessel id, the
    /// Gateway's OnLiftoff keep holding in abstraction: a ship that lifted off while its
    /// Origin was parked must not park on arrival, and nothing else ever clears a keep on
    /// A clock that is not running.</param>
    /// <param name="originDistanceMetres">The whole free gate's condition, evaluated after
    /// This frame's mutations so an entity crossing <see cref="LegacySpawnMetres"/> frees
    /// Instead of parking forever; the joint park-to-free move self-cleaned against it.</param>
    internal static Verdict Advance(Clock clock, double viewDistanceMetres,
        double wakeReachMetres, bool keepAwake, double wallDelta, double originDistanceMetres)
    {
        // Negative or NaN deltas count as zero, so the timers never run backwards.
        if (!(wallDelta > 0)) wallDelta = 0;
        // Waking needs only a distance within the wake reach, while parking needs one beyond 1.5
        // times it. In the band between, the entity keeps whichever state it already has.
        if (keepAwake || !(viewDistanceMetres > wakeReachMetres))
        {
            // Live wake drops every resting predicate before the sprite draws.
            clock.Parked = false;
            clock.FarSeconds = clock.ParkedSeconds = 0;
            return Verdict.Live;
        }

        // A parked entity is not re-tested against the park band. It stays parked until it wakes
        // or is freed.
        if (clock.Parked)
        {
            // Freeing needs both 30 s parked and an origin beyond 200 km. A parked entity inside
            // the spawn range stays parked indefinitely.
            clock.ParkedSeconds += wallDelta;
            // Retained compact state is cheap but still six OwnerArchetypes
            // Entities per recently viewed orbit; one excursion through the
            // Abstraction window must not retain them for the rest of the session.
            return clock.ParkedSeconds >= FreeAfterParkedSeconds
                && originDistanceMetres > LegacySpawnMetres ? Verdict.Free : Verdict.Park;
        }
        // Example: a 10 km wake reach puts the park band beyond 15 km, so between 10 and 15 km the
        // dwell clears every frame.
        if (!(viewDistanceMetres > wakeReachMetres * ParkReachFactor))
        {
            clock.FarSeconds = 0;
            return Verdict.Live;
        }
        clock.FarSeconds += wallDelta;
        // A zero dwell would let the wake and park thresholds flicker against each other.
        if (clock.FarSeconds < ParkDwellSeconds) return Verdict.Live;
        // The timers restart here, so the 30 s free delay counts from the moment of parking.
        clock.Parked = true;
        clock.FarSeconds = clock.ParkedSeconds = 0;
        return Verdict.Park;
    }
}
