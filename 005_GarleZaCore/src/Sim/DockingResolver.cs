using System;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using StructureSurgery = GarleZa.Core.Rocket.Assemblies.StructureSurgery;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>
/// Proximity detection, capture assist, merge and undock: touching dock
/// ports facing each other fuse two vessels into one assembly (the selected
/// ship if one of the pair is it, else the lexically lower vessel id). The
/// guest's parts, fuel, crew and inventory move across at their current
/// fill. Suppression is per port pair, and detection is gated off while
/// timewarping.
/// </summary>
public static class DockingResolver
{
    /// <summary>
    /// Relative departure speed of the released piece along the line between
    /// the two pieces' centres of mass.
    /// </summary>
    public const double UndockSeparationSpeedMetresPerSec = 1.5;

    /// <summary>
    /// How long the just-parted ports refuse to merge with each other after
    /// an undock.
    /// </summary>
    public const double RedockSuppressionSeconds = 2.0;

    /// <summary>
    /// Min sim-time spacing of repeated diagnostics for the same reason and
    /// vessel pair.
    /// </summary>
    private const double DockDebugMinIntervalSeconds = 0.5;

    /// <summary>
    /// Extra reach (m) added to the two bounding radii in the coarse pair scan.
    /// </summary>
    public const double DockProximityMetres = 1.0;

    /// <summary>
    /// Lateral slack (m) added to the port touch window.
    /// </summary>
    private const double DockTouchSlopMetres = 0.08;
    private const double DockLateralSlopMetres = 0.08;

    /// <summary>
    /// Extra along-axis distance (m) allowed for a contact capture.
    /// </summary>
    private const double DockContactCaptureNormalMetres = 1.0;

    /// <summary>
    /// Extra lateral distance (m) allowed for a contact capture; also caps the
    /// coaxial lateral bypass.
    /// </summary>
    internal const double DockContactCaptureLateralMetres = 0.45;

    /// <summary>
    /// Default cap on along-port closing speed (m/s) for a merge when a port's
    /// spec sets none.
    /// </summary>
    public const double DockClosingSpeedMetresPerSec = 8.0;

    /// <summary>
    /// Default tolerance (rad) of the two port faces from flat opposition
    /// (normals pointing at each other, dot product near -1) when a port's
    /// spec sets none.
    /// </summary>
    public const double DockAlignmentToleranceRad = 0.2;

    /// <summary>
    /// Range (m) between two free, facing port centres within which the
    /// magnetic assist pulls the active vessel toward the other vessel's port.
    /// </summary>
    public const double MagnetRangeMetres = 2.5;

    /// <summary>Peak magnetic pull (m/s²), reached as the port centres meet; it falls to zero at <see cref="MagnetRangeMetres"/>.</summary>
    public const double MagnetMaxPullAccelMetresPerSec2 = 0.6;

    /// <summary>Fraction of the relative port velocity removed per second of assist.</summary>
    public const double MagnetDampingPerSecond = 0.8;

    /// <summary>No pull while the ports' relative speed exceeds this.</summary>
    public const double MagnetMaxRelSpeedMetresPerSec = 3.0;
    /// <summary>
    /// Facing tolerance for the magnetic assist only: cos(0.4) is about 0.921, so the face dot must
    /// be at most about -0.921, against about -0.980 for the 0.2 rad dock default. The assist
    /// therefore starts pulling at a looser angle than a merge will later accept.
    /// </summary>
    private const double MagnetAlignmentToleranceRad = 0.4;

    /// <summary>
    /// No dock scan above this time scale.
    /// </summary>
    public const double MaxDockScanTimeScale = 10.0;

    /// <summary>
    /// Wildcard port in a suppression key: covers every port pair between two
    /// vessels. <see cref="SuppressPairRedock"/> writes these.
    /// </summary>
    public const string AnyPort = "*";

    /// <summary>
    /// Slack (m) of the facing test's on-side check along each port's face axis
    /// (used in <see cref="PortsFacing"/>).
    /// </summary>
    private const double PortFacingPenetrationSlopMetres = 0.05;

    /// <summary>
    /// Slack (m) added to the two ports' touch reaches before a pair is
    /// measured closely.
    /// </summary>
    private const double PortPairReachMetres = 1.531;

    /// <summary>
    /// Appended to a released piece's blueprint name by FreedBlueprintName, which first strips any
    /// copies already at the end, so a name carries it at most once.
    /// </summary>
    private const string FreedSuffix = " mod";

    /// <summary>
    /// Public entry with no dormant filter: every vessel in the world list is considered for the
    /// scan.
    /// </summary>
    public static void Tick(WorldState state, Action<string>? debugLog = null, bool preferSelectedVessel = true)
    {
        Tick(state, debugLog, preferSelectedVessel, null);
    }

    /// <summary>
    /// Sweep-and-prune scan of port-carrying player vessels;
    /// <paramref name="dormant"/> skips unchanged dormant vessels.
    /// </summary>
    internal static void Tick(
        WorldState state,
        Action<string>? debugLog,
        bool preferSelectedVessel,
        DormantOrbits? dormant)
    {
        // Above ten times real time no pair is tested this tick, so nothing docks at high warp.
        if (state.TimeScale > MaxDockScanTimeScale)
        {
            return;
        }

        // The workspace is created on first use and then reused every tick; its candidate list and
        // consumed set are cleared on entry and again on exit, so no vessel reference is kept
        // between ticks.
        Workspace work = state.DockingWork ??= new Workspace();
        List<DockCandidate> candidates = work.Candidates;
        candidates.Clear();
        work.Removed.Clear();
        for (int index = 0; index < state.Vessels.Count; index++)
        {
            // A vessel the dormant filter reports unchanged is left out before any of its other
            // fields are read.
            if (dormant != null && dormant.SkipsUnchanged(index, state.Vessels[index]))
            {
                continue;
            }
            Vessel vessel = state.Vessels[index];
            // Only live player vessels enter the scan: warp-suspended, ghost and host-frozen
            // vessels are skipped here, and vessels without a blueprint or without docking ports
            // below.
            if (vessel.Kind != VesselKind.Player || vessel.SuspendedByWarp || vessel.Ghost
                || vessel.FrozenByHost)
            {
                continue;
            }

            GridBlueprint? blueprint = vessel.Blueprint;
            if (blueprint is null)
            {
                continue;
            }

            // Port count comes from the cached runtime info for this vessel and blueprint; a
            // vessel with zero ports cannot take part in any dock and is not added.
            int ports = VesselBlueprintRuntimeInfo.Of(vessel, blueprint).DockingPortCount;
            if (ports <= 0)
            {
                continue;
            }

            // Each candidate stores its bounding radius and sweep slack, and the DockCandidate
            // constructor derives MinX (left edge of the padded extent) and X from the vessel's
            // position at this moment.
            candidates.Add(new DockCandidate(
                vessel,
                ports,
                VesselCollisionGeometry.BoundingRadius(vessel),
                LocalFrame.SweepSlack(vessel.State)));
        }

        // A single candidate has no partner; the list is cleared before returning, as at the end
        // of the method.
        if (candidates.Count < 2)
        {
            candidates.Clear();
            return;
        }

        // Sorted ascending by MinX with ties broken by ordinal vessel id (DockSweepOrder), so the
        // inner loop below can stop at the first vessel whose left edge lies beyond the current
        // vessel's right reach.
        CoherentSort.Sort(candidates, work.SortScratch, work.SortedLastPass, new DockSweepOrder());
        HashSet<Vessel> removed = work.Removed;
        List<DockCandidate> ordered = candidates;
        // With fast paths disabled the scan never uses the cached X values and reads live
        // positions for every reach test.
        bool warmSort = !SimFastPaths.Disabled;
        for (int i = 0; i < ordered.Count; i++)
        {
            DockCandidate left = ordered[i];
            Vessel a = left.Vessel;
            // A vessel already consumed by a dock this tick, as host or as guest, takes part in no
            // second dock.
            if (removed.Count > 0 && removed.Contains(a))
            {
                continue;
            }

            // The cached X is only valid until the first merge of the tick moves a host; once
            // anything is in the removed set, live positions are read instead.
            bool allowX = warmSort && removed.Count == 0;
            // Right reach of the left vessel: its X plus bounding radius, the 1 m proximity margin
            // and its sweep slack. Example: X = 100, radius 5, slack 0.2 gives 106.2 m.
            double reachA = (allowX ? left.X : a.State.Position.X) + left.BoundingRadius + DockProximityMetres + left.Slack;
            if (allowX)
            {
                // The last vessel in sorted order has no one to its right to pair with.
                if (i + 1 >= ordered.Count)
                {
                    continue;
                }

                DockCandidate next = ordered[i + 1];
                // Quick skip: the next vessel's left edge (X minus radius and slack, i.e. its
                // MinX) is the smallest of all later ones, so if it already lies beyond reachA no
                // later vessel can overlap.
                if ((next.X - next.BoundingRadius - next.Slack) > reachA)
                {
                    continue;
                }
            }
            // One frame per left vessel; both positions of each pair are measured in it, so the
            // centre distance is taken between values sharing one origin.
            LocalFrame frame = LocalFrame.Around(a.State);
            for (int k = i + 1; k < ordered.Count; k++)
            {
                DockCandidate right = ordered[k];
                Vessel b = right.Vessel;
                // Sweep-and-prune cut: in MinX order, once one vessel starts beyond reachA all
                // later ones do too. Example: reachA 106.2 m and a right vessel with left edge 107
                // m ends the inner loop.
                if ((allowX ? right.X : b.State.Position.X) - right.BoundingRadius - right.Slack > reachA)
                {
                    break;
                }
                if (removed.Count > 0 && removed.Contains(b))
                {
                    continue;
                }

                int aPorts = left.DockingPortCount;
                int bPorts = right.DockingPortCount;
                // Every scanned candidate has at least one port, so this flag is set for every
                // pair and each rejection below is logged when the rate limit allows.
                bool portDebug = aPorts > 0 || bPorts > 0;

                // A pair the contact resolver marks as passing through each other is not docked
                // this tick.
                if (OrbitalContactResolver.PassesThrough(state, a.Id, b.Id))
                {
                    if (portDebug && BeginDockDebug(state, debugLog, "suppressed", a, b))
                    {
                        debugLog!(
                            "DOCK reject pair reason=passes-through " + PairSummary(a, b, aPorts, bPorts));
                    }
                    continue;
                }

                // Vessels orbiting different primary bodies never dock, whatever their positions.
                if (a.PrimaryBody != b.PrimaryBody)
                {
                    if (portDebug && BeginDockDebug(state, debugLog, "primary", a, b))
                    {
                        debugLog!(
                            "DOCK reject pair reason=different-primary " + PairSummary(a, b, aPorts, bPorts));
                    }
                    continue;
                }

                Vec2D av = frame.Position(a.State);
                Vec2D bv = frame.Position(b.State);
                double dx = av.X - bv.X;
                double dy = av.Y - bv.Y;
                double dist2 = (dx * dx) + (dy * dy);
                // Coarse test: centres must lie within both bounding radii plus 1 m. Example:
                // radii 4 and 3 give reach 8 m, so a centre distance of 8.5 m (dist2 72.25 > 64)
                // is rejected.
                double reach = left.BoundingRadius + right.BoundingRadius + DockProximityMetres;
                if (dist2 > (reach * reach))
                {
                    // Only near misses are logged for this reason: pairs no further apart than
                    // reach plus MaxDockScanTimeScale metres, so far-apart pairs add nothing to
                    // the log.
                    if (portDebug
                        && dist2 <= (reach + MaxDockScanTimeScale) * (reach + MaxDockScanTimeScale)
                        && BeginDockDebug(state, debugLog, "reach", a, b))
                    {
                        double dist = Math.Sqrt(dist2);
                        debugLog!(
                            "DOCK reject pair reason=coarse-distance "
                            + PairSummary(a, b, aPorts, bPorts)
                            + $" centreDist={dist:0.###}m "
                            + $"reach={reach:0.###}m");
                    }
                    continue;
                }

                // The full port-level test and merge; a false result leaves both vessels free for
                // other pairs later in the sweep.
                if (!TryDockPair(state, a, b, debugLog, preferSelectedVessel))
                {
                    continue;
                }
                // After a merge the guest is gone and the host has a new structure and pose, so
                // both are excluded from the rest of the tick and the inner loop for this left
                // vessel stops.
                removed.Add(a);
                removed.Add(b);
                break;
            }
        }

        // Cleared so the workspace holds no vessel references between ticks.
        candidates.Clear();
        removed.Clear();
    }

    /// <summary>
    /// Magnetic docking assist: the nearest free port pair between the active
    /// vessel and another vessel that faces in flat opposition, moves slowly
    /// enough and is not suppressed pulls the active vessel toward the other
    /// port for one dt, with the relative port velocity damped.
    /// </summary>
    public static void CaptureAssistStep(WorldState state, double dt)
    {
        CaptureAssistStep(state, dt, null);
    }

    /// <summary>Hot-path tick entry; <paramref name="dormant"/> skips undisturbed dormant legs.</summary>
    internal static void CaptureAssistStep(WorldState state, double dt, DormantOrbits? dormant)
    {
        // With no vessels there is nothing to assist, and ActiveVessel is not read.
        if (state.Vessels.Count == 0)
        {
            return;
        }

        CaptureAssistStep(state, state.ActiveVessel, dt, dormant);
    }

    /// <summary>
    /// Magnetic assist for the given active vessel.
    /// </summary>
    public static void CaptureAssistStep(WorldState state, Vessel active, double dt)
    {
        CaptureAssistStep(state, active, dt, null);
    }

    internal static void CaptureAssistStep(
        WorldState state,
        Vessel active,
        double dt,
        DormantOrbits? dormant)
    {
        // A non-positive step is ignored; with a negative dt the damping term would add relative
        // velocity instead of removing it.
        if (dt <= 0.0)
        {
            return;
        }
        // The assist runs only at real-time scale; any warp above 1x, with 1e-6 allowed for
        // rounding, skips it.
        if (state.TimeScale > 1.0 + 1e-6)
        {
            return;
        }
        // The active vessel must still be in the world, not pinned and not a ghost; below it must
        // also be a player vessel, awake, and carry a blueprint with at least one docking port.
        if (!state.ContainsVessel(active)
            || active.Pinned
            || active.Ghost)
        {
            return;
        }
        if (active.Kind != VesselKind.Player)
        {
            return;
        }

        if (active.Sleeping)
        {
            return;
        }

        GridBlueprint? activeBlueprint = active.Blueprint;
        if (activeBlueprint == null)
        {
            return;
        }

        if (VesselBlueprintRuntimeInfo.Of(active, activeBlueprint).DockingPortCount <= 0)
        {
            return;
        }
        // Ports of every vessel are measured in one frame around the active vessel, so centres and
        // velocities of both sides can be compared directly.
        LocalFrame frame = LocalFrame.Around(active.State);
        List<DockPortPose> activePorts = PortsOf(active, in frame);
        if (activePorts.Count == 0)
        {
            return;
        }
        // Bounding radius of the active vessel, reused in the per-candidate coarse range test.
        double activeReach = VesselCollisionGeometry.BoundingRadius(active);

        // cos(0.4 rad) is about 0.921; PortsFacing then needs a face dot of at most about -0.921.
        double alignCos = Math.Cos(MagnetAlignmentToleranceRad);
        // Starts at the magnet range, so only pairs strictly closer than 2.5 m can be chosen; the
        // nearest pair over all candidates and all port combinations wins.
        double bestDist = MagnetRangeMetres;
        string? bestCandidateId = null;
        DockPortPose? bestActive = null;
        DockPortPose? bestCandidate = null;
        for (int vi = 0; vi < state.Vessels.Count; vi++)
        {
            if (dormant != null && dormant.SkipsUnchanged(vi, state.Vessels[vi]))
            {
                continue;
            }
            Vessel candidate = state.Vessels[vi];
            if (ReferenceEquals(candidate, active))
            {
                continue;
            }

            // Candidates pass the same filters as the dock scan, plus the same primary body as the
            // active vessel.
            if (candidate.Kind != VesselKind.Player
                || candidate.SuspendedByWarp
                || candidate.Ghost
                || candidate.FrozenByHost
                || candidate.PrimaryBody != active.PrimaryBody)
            {
                continue;
            }

            // Only the active-to-candidate direction of the lock policy is asked here;
            // TryDockPairInternal asks both directions before merging.
            if (CraftLockPolicy.JoinRefused(state, active, candidate))
            {
                continue;
            }

            GridBlueprint? cBp = candidate.Blueprint;
            if (cBp == null || VesselBlueprintRuntimeInfo.Of(candidate, cBp).DockingPortCount <= 0)
            {
                continue;
            }

            if (candidate.Sleeping)
            {
                continue;
            }

            // Coarse cull before any port is posed: centres further apart than both radii plus the
            // magnet range cannot have ports within range. Example: radii 4 and 3 give 9.5 m.
            Vec2D candidateWorld = frame.Position(candidate.State);
            Vec2D activeWorld = frame.Position(active.State);
            double dx = candidateWorld.X - activeWorld.X;
            double dy = candidateWorld.Y - activeWorld.Y;
            double candidateReach = VesselCollisionGeometry.BoundingRadius(candidate);
            double maxReach = activeReach + candidateReach + MagnetRangeMetres;
            if ((dx * dx) + (dy * dy) > (maxReach * maxReach))
            {
                continue;
            }

            List<DockPortPose> candidatePorts = PortsOf(candidate, in frame);
            foreach (DockPortPose cp in candidatePorts)
            {
                // A port that is mated, holds a bond, has its face covered or touches another port
                // of its own vessel was marked Occupied by CollectPorts and is never pulled.
                if (cp.Occupied)
                {
                    continue;
                }

                foreach (DockPortPose ap in activePorts)
                {
                    if (ap.Occupied)
                    {
                        continue;
                    }

                    double gdx = cp.World.X - ap.World.X;
                    double gdy = cp.World.Y - ap.World.Y;
                    double d = Math.Sqrt((gdx * gdx) + (gdy * gdy));
                    // Port centres must be strictly closer than the magnet range, where the pull
                    // would be zero anyway.
                    if (d >= MagnetRangeMetres)
                    {
                        continue;
                    }

                    if (d > bestDist)
                    {
                        continue;
                    }

                    // Exact distance ties are broken by ordinal candidate vessel id, then active
                    // port id, then candidate port id; the lower ids win, so the choice does not
                    // depend on the order of the vessel list.
                    if (d == bestDist
                        && bestActive is { } tieActive
                        && bestCandidate is { } tieCandidate)
                    {
                        int order = string.CompareOrdinal(candidate.Id, bestCandidateId);
                        if (order == 0)
                        {
                            order = string.CompareOrdinal(ap.Id, tieActive.Id);
                        }
                        if (order == 0)
                        {
                            order = string.CompareOrdinal(cp.Id, tieCandidate.Id);
                        }
                        if (order >= 0)
                        {
                            continue;
                        }
                    }

                    // The cheap distance and tie tests run before the facing test; a pair that
                    // fails here leaves the previous best in place.
                    if (!PortsFacing(ap, cp, alignCos))
                    {
                        continue;
                    }

                    // Relative port velocity includes each vessel's spin and joint motion as
                    // stored by CollectPorts; above 3 m/s the pair gets no assist.
                    double absVx = ap.WorldVelocity.X - cp.WorldVelocity.X;
                    double absVy = ap.WorldVelocity.Y - cp.WorldVelocity.Y;
                    if ((absVx * absVx) + (absVy * absVy) > (MagnetMaxRelSpeedMetresPerSec * MagnetMaxRelSpeedMetresPerSec))
                    {
                        continue;
                    }

                    // A port pair or vessel pair still inside its redock suppression time is
                    // skipped; expired entries are removed as a side effect of this lookup.
                    if (IsSuppressed(state, active.Id, ap.Id, candidate.Id, cp.Id))
                    {
                        continue;
                    }

                    bestDist = d;
                    bestCandidateId = candidate.Id;
                    bestActive = ap;
                    bestCandidate = cp;
                }
            }
        }

        // No free, facing, slow, unsuppressed pair within range: the active vessel's velocity is
        // left alone.
        if (!(bestActive is { } pa) || !(bestCandidate is { } pb))
        {
            return;
        }

        double rx = pb.World.X - pa.World.X;
        double ry = pb.World.Y - pa.World.Y;
        double rLen = Math.Sqrt((rx * rx) + (ry * ry));
        // Coincident port centres give no pull direction; the step ends without damping either.
        if (rLen < 1e-6)
        {
            return;
        }

        // Pull falls linearly from 0.6 m/s² at contact to zero at 2.5 m. Example: ports 1.25 m
        // apart give 0.3 m/s², so a 0.02 s step adds 0.006 m/s toward the other port.
        double pull = MagnetMaxPullAccelMetresPerSec2 * (1.0 - (rLen / MagnetRangeMetres));
        // Damping fraction for this step, capped at 1 so one step removes at most all relative
        // port velocity. Example: dt 0.02 gives 0.016; dt of 1.25 s or more gives 1.
        double damp = Math.Min(1.0, MagnetDampingPerSecond * dt);
        double paVx = pa.WorldVelocity.X - pb.WorldVelocity.X;
        double paVy = pa.WorldVelocity.Y - pb.WorldVelocity.Y;
        Vec2D v0 = active.State.Velocity;
        // Both the pull and the damped relative velocity are applied to the active vessel alone;
        // the other vessel's state is not touched.
        active.State.Velocity = new Vec2D(
            v0.X + ((rx / rLen) * pull * dt) - (paVx * damp),
            v0.Y + ((ry / rLen) * pull * dt) - (paVy * damp));
        // Cached rails assume the old path.
        active.Rails = null;
    }

    /// <summary>Detection and immediate structural merge of two vessels whose ports touch.</summary>
    public static bool TryDockPair(
        WorldState state,
        Vessel a,
        Vessel b,
        Action<string>? debugLog = null,
        bool preferSelectedVessel = true)
    {
        // Uses the strict touch window; the wider contact-capture window is reached only through
        // TryDockPairForContact.
        return TryDockPairInternal(state, a, b, debugLog, allowContactCapture: false, preferSelectedVessel);
    }

    /// <summary>
    /// Same test and merge with the contact-capture window, whose limits are widened by 1 m along
    /// the port axis and 0.45 m across it.
    /// </summary>
    public static bool TryDockPairForContact(
        WorldState state,
        Vessel a,
        Vessel b,
        Action<string>? debugLog = null,
        bool preferSelectedVessel = true)
    {
        return TryDockPairInternal(state, a, b, debugLog, allowContactCapture: true, preferSelectedVessel);
    }

    private static bool TryDockPairInternal(
        WorldState state,
        Vessel a,
        Vessel b,
        Action<string>? debugLog,
        bool allowContactCapture,
        bool preferSelectedVessel)
    {
        // A host-frozen vessel is never merged.
        if (a.FrozenByHost || b.FrozenByHost)
        {
            return false;
        }
        // Both directions of the lock policy must allow the join.
        if (CraftLockPolicy.JoinRefused(state, a, b) || CraftLockPolicy.JoinRefused(state, b, a))
        {
            return false;
        }

        // Without selected-vessel preference the pair is put in ordinal id order, so the same two
        // vessels give the same host whichever order they were passed in.
        if (!preferSelectedVessel && string.CompareOrdinal(a.Id, b.Id) > 0)
        {
            (a, b) = (b, a);
        }

        // Port poses of both vessels are measured in one frame around a.
        LocalFrame frame = LocalFrame.Around(a.State);
        List<DockPortPose> aPorts = PortsOf(a, in frame);
        List<DockPortPose> bPorts = PortsOf(b, in frame);
        // A side with no collected port, for example with every port inside a sealed fairing,
        // cannot dock.
        if (aPorts.Count == 0 || bPorts.Count == 0)
        {
            if (BeginDockDebug(state, debugLog, "ports", a, b))
            {
                debugLog!(
                    "DOCK reject pair reason=missing-port " + PairSummary(a, b, aPorts.Count, bPorts.Count));
            }
            return false;
        }

        // endDist2 tracks the nearest pair that passes every gate; the best and debug values track
        // the nearest pair overall, passing or not, for the diagnostic.
        double endDist2 = double.PositiveInfinity;
        DockPortPose? aEnd = null, bEnd = null;
        double bestClosing = 0;
        double bestTouchDist = double.PositiveInfinity;
        string bestAId = "", bestBId = "";
        double debugClosing = 0, debugDot = 0;
        bool debugSuppressed = false;
        double debugNormalDistance = 0;
        double debugLateralDistance = 0;
        bool debugFaceFirst = false;
        foreach (DockPortPose ap in aPorts)
        {
            if (ap.Occupied)
            {
                continue;
            }

            foreach (DockPortPose bp in bPorts)
            {
                if (bp.Occupied)
                {
                    continue;
                }

                double dx = ap.World.X - bp.World.X;
                double dy = ap.World.Y - bp.World.Y;
                double dist2 = (dx * dx) + (dy * dy);
                bool suppressed = IsSuppressed(state, a.Id, ap.Id, b.Id, bp.Id);
                double reach = ap.TouchReachMetres + bp.TouchReachMetres + PortPairReachMetres;
                // Without a log sink, pairs beyond both touch reaches plus 1.531 m are skipped
                // before the costlier measures; with one, every pair is measured so the nearest
                // can be reported.
                if (debugLog == null && dist2 > (reach * reach))
                {
                    continue;
                }

                double closing = PortClosingSpeed(ap, bp);
                double flatOpp = PortFaceDot(ap, bp);
                // Both sides test each port's base face; DockSideFacing returns it unchanged.
                int sideA = DockSideFacing(a, ap, b, bp.World);
                int sideB = DockSideFacing(b, bp, a, ap.World);
                PortTouchInfo window = PortTouchWindow(a, ap, sideA, b, bp, sideB);

                // The nearest pair's margin is how far it lies outside its window: the larger of
                // the along-axis and lateral overshoots, negative when inside both.
                if (dist2 < bestTouchDist)
                {
                    bestTouchDist = dist2;
                    double normalLimit = allowContactCapture ? window.CaptureNormalLimit : window.NormalLimit;
                    double lateralLimit = allowContactCapture ? window.CaptureLateralLimit : window.LateralLimit;
                    bestClosing = Math.Max(window.NormalDistance - normalLimit, window.LateralDistance - lateralLimit);
                    bestAId = ap.Id;
                    bestBId = bp.Id;
                    debugClosing = closing;
                    debugDot = flatOpp;
                    debugSuppressed = suppressed;
                    debugNormalDistance = window.NormalDistance;
                    debugLateralDistance = window.LateralDistance;
                    debugFaceFirst = window.FaceFirst;
                }
                // A pair qualifies only if it touches, is no further than the best qualifying pair
                // so far, and is not suppressed; the closing-speed and facing gates follow.
                bool touching = allowContactCapture ? window.ContactCaptures : window.Touches;
                if (!touching || dist2 > endDist2 || suppressed)
                {
                    continue;
                }

                (double closingSpeedMax, double alignCos) = CombinedDockGates(a, ap.Id, b, bp.Id);
                // The closing-speed cap and alignment tolerance are the stricter of the two ports'
                // specs, each falling back to the defaults of 8 m/s and 0.2 rad.
                if (closing > closingSpeedMax)
                {
                    continue;
                }

                // CombinedDockGates returns a tolerance in radians; it is turned here into the
                // cosine PortsFacing expects.
                if (!PortsFacing(ap, bp, Math.Cos(alignCos)))
                {
                    continue;
                }

                // The qualifying pair with the smallest centre distance wins; since the test above
                // skips only larger distances, a later pair at an equal distance replaces the
                // earlier one.
                endDist2 = dist2;
                aEnd = ap;
                bEnd = bp;
            }
        }

        // No pair passed every gate; the diagnostic names the first reason that applies to the
        // nearest pair overall.
        if (aEnd is null || bEnd is null)
        {
            if (BeginDockDebug(state, debugLog, "candidate", a, b))
            {
                double nearestDistance = Math.Sqrt(bestTouchDist);
                string rejectReason = DockCandidateRejectReason(
                    nearestDistance,
                    bestClosing,
                    debugClosing,
                    debugDot,
                    debugSuppressed);
                double axisAlignmentErrorDegrees = AxisAlignmentErrorDegrees(debugDot);
                debugLog!(
                    "DOCK reject candidate reason=" + rejectReason
                    + " " + PairSummary(a, b, aPorts.Count, bPorts.Count)
                    + $" nearest={bestAId}<->{bestBId} "
                    + $"dist={nearestDistance:0.###}m "
                    + $"touch={bestClosing:0.###}m "
                    + $"closing={debugClosing:0.###}m/s "
                    + $"dot={debugDot:0.###} "
                    + $"axisErr={axisAlignmentErrorDegrees:0.#}deg "
                    + $"suppressed={debugSuppressed} "
                    + $"normal={debugNormalDistance:0.###}m "
                    + $"lateral={debugLateralDistance:0.###}m "
                    + $"faceFirst={debugFaceFirst}");
            }
            return false;
        }

        // Host choice: with preference, the active vessel hosts when it is one of the two,
        // otherwise the ordinally lower id hosts. Example: ids a7 and b2 with b2 active make b2
        // host; with neither active, a7 hosts.
        bool aIsControlled = preferSelectedVessel
            ? a.Id == state.ActiveVesselId || (b.Id != state.ActiveVesselId
                && string.CompareOrdinal(a.Id, b.Id) <= 0)
            : string.CompareOrdinal(a.Id, b.Id) <= 0;
        Vessel host;
        Vessel guest;
        string hostPortId;
        string guestPortId;
        Vec2D hostAnchorPos;
        Vec2D guestAnchorPos;

        if (aIsControlled)
        {
            host = a;
            guest = b;
            hostPortId = aEnd.Value.Id;
            guestPortId = bEnd.Value.Id;
            hostAnchorPos = aEnd.Value.World;
            guestAnchorPos = bEnd.Value.World;
        }
        else
        {
            host = b;
            guest = a;
            hostPortId = bEnd.Value.Id;
            guestPortId = aEnd.Value.Id;
            hostAnchorPos = bEnd.Value.World;
            guestAnchorPos = aEnd.Value.World;
        }
        // A remote peer hosts its own vessels; merging one here would delete
        // it out from under that peer.
        int hostBasePortDir = DockSideFacing(host, aIsControlled ? aEnd.Value : bEnd.Value, guest, guestAnchorPos);
        int guestBasePortDir = DockSideFacing(guest, aIsControlled ? bEnd.Value : aEnd.Value, host, hostAnchorPos);
        if (host.Remote || guest.Remote)
        {
            return false;
        }

        // Merge poses the guest flush and fuses it; its out values echo the face directions passed
        // in.
        bool aligned = Merge(
            state,
            host,
            guest,
            hostPortId,
            guestPortId,
            hostBasePortDir,
            guestBasePortDir,
            out int hostDockPortDir,
            out int guestDockPortDir);
        // A merge is logged without rate limiting; a failed merge goes through the rate-limited
        // reject log.
        if (aligned)
        {
            debugLog?.Invoke(
                $"DOCK merged host={host.Id} guest={guest.Id} " +
                $"ports={hostPortId}<->{guestPortId} " +
                $"dirs={hostDockPortDir}/{guestDockPortDir}");
            return aligned;
        }

        if (BeginDockDebug(state, debugLog, "merge-failed", a, b))
        {
            debugLog!(
                "DOCK reject candidate reason=merge-geometry "
                + PairSummary(a, b, aPorts.Count, bPorts.Count)
                + $" ports={hostPortId}<->{guestPortId} "
                + $"dirs={hostBasePortDir}/{guestBasePortDir}");
        }
        return aligned;
    }

    /// <summary>
    /// One ordered pair key for the redock suppression table. Ordinal order is only
    /// a storage convention; suppression must not depend on which side was probed.
    /// </summary>
    public readonly record struct PortPair(
        string VesselA,
        string PortA,
        string VesselB,
        string PortB);

    /// <summary>
    /// Canonical suppression key, independent of argument order.
    /// </summary>
    public static PortPair SuppressionKey(
        string vesselA,
        string portA,
        string vesselB,
        string portB)
    {
        // Ordered by vessel id, then by port id when both vessel ids are equal, so both argument
        // orders map to one key. Example: (v2, p1, v1, p9) becomes (v1, p9, v2, p1).
        int order = string.CompareOrdinal(vesselA, vesselB);
        if (order < 0 || (order == 0 && string.CompareOrdinal(portA, portB) <= 0))
        {
            return new PortPair(vesselA, portA, vesselB, portB);
        }

        return new PortPair(vesselB, portB, vesselA, portA);
    }

    /// <summary>Suppress a just-undocked port pair for <see cref="RedockSuppressionSeconds"/>.</summary>
    public static void SuppressRedock(
        WorldState state,
        string vesselA,
        string portA,
        string vesselB,
        string portB)
    {
        // An existing entry for the pair is overwritten, so a repeated undock restarts the
        // two-second window from the current sim time.
        state.DockSuppressionUntil[SuppressionKey(vesselA, portA, vesselB, portB)]
            = state.SimTime + RedockSuppressionSeconds;
    }

    /// <summary>
    /// Suppress every port pair between two vessels for <paramref name="seconds"/>.
    /// </summary>
    public static void SuppressPairRedock(
        WorldState state,
        string vesselA,
        string vesselB,
        double seconds)
    {
        // The key with AnyPort on both sides blocks every port pair between the two vessels, as
        // IsSuppressed also looks up this wildcard form.
        state.DockSuppressionUntil[SuppressionKey(vesselA, AnyPort, vesselB, AnyPort)]
            = state.SimTime + seconds;
    }

    /// <summary>
    /// Checks the exact port pair and the wildcard vessel pair, in that order.
    /// </summary>
    private static bool IsSuppressed(
        WorldState state,
        string vesselA,
        string portA,
        string vesselB,
        string portB)
    {
        // With an empty table no keys are built.
        if (state.DockSuppressionUntil.Count == 0)
        {
            return false;
        }

        return IsSuppressedKey(state, SuppressionKey(vesselA, portA, vesselB, portB))
            || IsSuppressedKey(state, SuppressionKey(vesselA, AnyPort, vesselB, AnyPort));
    }

    /// <summary>
    /// An entry counts while its end time is later than SimTime.
    /// </summary>
    private static bool IsSuppressedKey(WorldState state, PortPair key)
    {
        if (!state.DockSuppressionUntil.TryGetValue(key, out double until))
        {
            return false;
        }
        // Once SimTime reaches the end time the entry is removed on this read, so the table is
        // pruned lazily by lookups.
        if (until <= state.SimTime)
        {
            state.DockSuppressionUntil.Remove(key);
            return false;
        }
        return true;
    }

    private static double PortFaceDot(
        DockPortPose a,
        DockPortPose b)
    {
        // A zero-length face axis falls back to (0,-1); two such ports give a dot of 1, which
        // never counts as facing.
        Vec2D axisA = NormalizedOr(a.FaceAxisWorld, new Vec2D(0, -1));
        Vec2D axisB = NormalizedOr(b.FaceAxisWorld, new Vec2D(0, -1));
        return (axisA.X * axisB.X) + (axisA.Y * axisB.Y);
    }

    private static bool PortsFacing(
        DockPortPose a,
        DockPortPose b,
        double alignCos)
    {
        // Flat opposition first: the face dot must be at most -cos(tolerance). Example: tolerance
        // 0.2 rad gives about 0.980, so axes 10° off head-on (dot about -0.985) pass and 15° off
        // (about -0.966) fail.
        if (PortFaceDot(a, b) > -alignCos)
        {
            return false;
        }

        // Beyond flat opposition, each port must lie on the side the other's
        // face points to (within a small slack); coincident ports qualify.
        Vec2D between = b.World - a.World;
        if (between.LengthSquared <= 1e-12)
        {
            return true;
        }

        Vec2D axisA = NormalizedOr(a.FaceAxisWorld, new Vec2D(0, -1));
        Vec2D axisB = NormalizedOr(b.FaceAxisWorld, new Vec2D(0, -1));
        double penetration = PortFacingPenetrationSlopMetres;
        // Each port must lie no more than 5 cm behind the other's face plane: B's offset along A's
        // axis above -0.05, and A's offset along B's axis (minus between) above -0.05.
        return
            (axisA.X * between.X + axisA.Y * between.Y) > -penetration
            && (axisB.X * between.X + axisB.Y * between.Y) < penetration;
    }

    /// <summary>
    /// Maps a face index to a body direction: 0 to (0,-1), 1 to (1,0), 2 to (0,1), 3 to (-1,0); any
    /// other value is treated as 0.
    /// </summary>
    private static Vec2D BlueprintDirBody(int dir) => dir switch
    {
        0 => new Vec2D(0, -1),
        1 => new Vec2D(1, 0),
        2 => new Vec2D(0, 1),
        3 => new Vec2D(-1, 0),
        _ => new Vec2D(0, -1)
    };

    /// <summary>
    /// Vessel-body direction to world direction (vessel <c>Angle</c> only).
    /// </summary>
    private static Vec2D BodyDirToWorld(
        Vec2D bodyDir,
        double vesselAngle)
    {
        // Counter-clockwise rotation by the vessel angle only; joint poses are applied before this
        // through the pose snapshot.
        double cos = Math.Cos(vesselAngle);
        double sin = Math.Sin(vesselAngle);
        return new Vec2D((cos * bodyDir.X) - (sin * bodyDir.Y), (sin * bodyDir.X) + (cos * bodyDir.Y));
    }

    /// <summary>
    /// Outward face of <paramref name="port"/> used for the touch window: its base face.
    /// </summary>
    private static int DockSideFacing(
        Vessel vessel,
        DockPortPose port,
        Vessel other,
        Vec2D otherPortWorld)
    {
        // The other vessel and its port position are not consulted; the tested face is always the
        // port's base face.
        return port.BaseFaceDir;
    }

    /// <summary>
    /// Builds the strict and contact-capture windows for a port pair and measures the pair's actual
    /// offset against port A's face.
    /// </summary>
    private static PortTouchInfo PortTouchWindow(
        Vessel a,
        DockPortPose portA,
        int sideA,
        Vessel b,
        DockPortPose portB,
        int sideB)
    {
        // Touch is measured from the ports' own extents along and across the
        // face of port A.
        double normalA = PortNormalExtentMetres(a, portA.Id, sideA);
        // docked is the centre gap of two flush ports, half the sum of their extents along their
        // faces. Example: extents 0.5 and 0.3 m give 0.4 m.
        double normalB = PortNormalExtentMetres(b, portB.Id, sideB);
        double docked = (normalA + normalB) * 0.5;
        // The tighter acquire range of the two ports widens the along-axis window, each defaulting
        // to 0.08 m when the port has no spec.
        double acquire = Math.Min(
            DockSpecOf(a, portA.Id)?.AcquireRangeMetres ?? 0.08,
            DockSpecOf(b, portB.Id)?.AcquireRangeMetres ?? 0.08);
        double normalLimit = docked + acquire;
        double tangentA = PortTangentExtentMetres(a, portA.Id, sideA);
        double tangentB = PortTangentExtentMetres(b, portB.Id, sideB);
        // Lateral window: half the narrower port's width plus 8 cm. Example: widths 1.0 and 0.6 m
        // give 0.38 m; with acquire 0.08 the normal limit is 0.48 m and the capture limits are
        // 1.48 m and 0.83 m.
        double lateralLimit = (Math.Min(tangentA, tangentB) * 0.5) + DockTouchSlopMetres;
        double captureNormalLimit = normalLimit + DockContactCaptureNormalMetres;
        double captureLateralLimit = lateralLimit + DockContactCaptureLateralMetres;

        // The offset is split along port A's posed side direction (fallback (1,0)); the normal
        // distance is unsigned, so a port behind A's face measures like one in front of it.
        Vec2D normalAxis = NormalizedOr(PortSideWorldDir(a, portA.Id, sideA), new Vec2D(1, 0));
        Vec2D between = portB.World - portA.World;
        double normalDistance = Math.Abs(between.Dot(normalAxis));
        // Lateral distance by Pythagoras; the Max keeps a tiny negative from rounding out of the
        // square root.
        double lateralDistance = Math.Sqrt(Math.Max(0, between.LengthSquared - (normalDistance * normalDistance)));

        // A lateral offset within this bypass still counts as face-first, so a
        // nearly coaxial pair of differently sized ports can mate.
        double coaxialLateralBypass = Math.Min(
            DockContactCaptureLateralMetres,
            ((tangentA + tangentB) * 0.5) - (0.25 * Math.Min(tangentA, tangentB)));

        // docked is stored as MateGap. Example bypass for widths 1.0 and 0.6 m: min(0.45, 0.8 -
        // 0.15) = 0.45 m.
        return new PortTouchInfo(
            normalDistance,
            lateralDistance,
            normalLimit,
            lateralLimit,
            captureNormalLimit,
            captureLateralLimit,
            docked,
            coaxialLateralBypass);
    }

    /// <summary>
    /// Reads both ports' docking specs and returns the stricter gate values for the pair.
    /// </summary>
    private static (double ClosingSpeedMax, double AlignCos) CombinedDockGates(
        Vessel a,
        string portAId,
        Vessel b,
        string portBId)
    {
        DockingSpec? aSpec = DockSpecOf(a, portAId);
        DockingSpec? bSpec = DockSpecOf(b, portBId);
        // Min picks the stricter port for both values. Example: caps of 5 and unset give 5 m/s;
        // tolerances 0.1 and 0.3 rad give 0.1 rad.
        double closingSpeedMax = Math.Min(
            aSpec?.ClosingSpeedMaxMetresPerSec ?? DockClosingSpeedMetresPerSec,
            bSpec?.ClosingSpeedMaxMetresPerSec ?? DockClosingSpeedMetresPerSec);
        double alignCos = Math.Min(
            aSpec?.AlignmentToleranceRad ?? DockAlignmentToleranceRad,
            bSpec?.AlignmentToleranceRad ?? DockAlignmentToleranceRad);
        return (closingSpeedMax, alignCos);
    }

    /// <summary>
    /// Null when the port's part is not in the blueprint, its definition does not resolve, or it
    /// has no docking spec.
    /// </summary>
    private static DockingSpec? DockSpecOf(Vessel vessel, string portId)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(portId);
        return part is null ? null : PartCatalog.Resolve(part)?.Docking;
    }

    private static double PortNormalExtentMetres(
        Vessel vessel,
        string portId,
        int dockFaceDir)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(portId);
        if (part is null)
        {
            // A missing part or definition falls back to 8 cm, the same default as the acquire
            // range.
            return 0.08;
        }

        PartDef? def = PartCatalog.Resolve(part);
        if (def is null)
        {
            return 0.08;
        }

        // An odd rotation turns the part a quarter turn, so its effective width and height trade
        // places on the grid.
        bool swap = (part.Rotation & 1) == 1;
        (double w, double h) = PartOrientation.EffectiveMetres(def, part);
        double cellW = swap ? h : w;
        double cellH = swap ? w : h;
        // Odd face directions (1 and 3) are horizontal in BlueprintDirBody, so the extent along
        // them is the cell width; even ones use the height. Example: a 2 x 0.5 m port rotated once
        // (cell 0.5 x 2) facing dir 1 gives 0.5 m.
        bool odd = (dockFaceDir & 1) != 0;
        return odd ? cellW : cellH;
    }

    private static double PortTangentExtentMetres(
        Vessel vessel,
        string portId,
        int dockFaceDir)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(portId);
        if (part is null)
        {
            return 0.08;
        }

        PartDef? def = PartCatalog.Resolve(part);
        if (def is null)
        {
            return 0.08;
        }

        bool swap = (part.Rotation & 1) == 1;
        (double w, double h) = PartOrientation.EffectiveMetres(def, part);
        double cellW = swap ? h : w;
        double cellH = swap ? w : h;
        // The complement of PortNormalExtentMetres: for the same rotated 2 x 0.5 m port facing dir
        // 1 it returns 2 m, the width across the face.
        bool odd = (dockFaceDir & 1) != 0;
        return odd ? cellH : cellW;
    }

    /// <summary>
    /// Closing speed of two ports along the line between them (positive when
    /// approaching); the full relative speed when they coincide.
    /// </summary>
    private static double PortClosingSpeed(
        DockPortPose a,
        DockPortPose b)
    {
        double relX = a.WorldVelocity.X - b.WorldVelocity.X;
        double relY = a.WorldVelocity.Y - b.WorldVelocity.Y;

        double offsetX = a.World.X - b.World.X;
        double offsetY = a.World.Y - b.World.Y;
        double offsetLen = Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY));
        // Coincident ports have no line between them; the whole relative speed is returned, so any
        // motion counts as closing.
        if (offsetLen <= 1e-6)
        {
            return Math.Sqrt((relX * relX) + (relY * relY));
        }

        // Minus the relative velocity projected on the unit offset from b to a. Example: a at
        // (1,0) moving at (-2,0) toward a resting b gives -(-2/1) = 2 m/s; moving away gives -2.
        return -(((relX * offsetX) + (relY * offsetY)) / offsetLen);
    }

    /// <summary>
    /// One-line identity of a pair for the DOCK log lines: ids, names, kinds, primary bodies and
    /// port counts.
    /// </summary>
    private static string PairSummary(
        Vessel a,
        Vessel b,
        int portsA,
        int portsB)
        => $"a={a.Id} \"{a.Name}\" kind={a.Kind} body={a.PrimaryBody.Id} "
           + $"b={b.Id} \"{b.Name}\" kind={b.Kind} body={b.PrimaryBody.Id} "
           + $"ports={portsA}/{portsB}";

    /// <summary>
    /// Gate detector diagnostics to <see cref="DockDebugMinIntervalSeconds"/> of
    /// sim time per (reason, unordered vessel pair).
    /// </summary>
    private static bool BeginDockDebug(
        WorldState state,
        Action<string>? debugLog,
        string reason,
        Vessel a,
        Vessel b)
    {
        // No sink, nothing to rate-limit; callers then skip building the message.
        if (debugLog is null)
        {
            return false;
        }
        // Key is stored lower id first, so (a, b) and (b, a) share one stamp.
        DebugKey stamp = string.CompareOrdinal(a.Id, b.Id) <= 0
            ? new DebugKey(reason, a.Id, b.Id)
            : new DebugKey(reason, b.Id, a.Id);
        // Creates the workspace if the scan has not run yet, since this is also reached from
        // TryDockPair called directly.
        Dictionary<DebugKey, double> last = (state.DockingWork ??= new Workspace()).DebugLast;
        double now = state.SimTime;
        // Blocked only while the last stamp is not ahead of SimTime and less than 0.5 s old.
        // Example: logged at 10.0 s, a repeat at 10.3 s is dropped and one at 10.5 s is logged; a
        // stamp ahead of SimTime never blocks.
        if (last.TryGetValue(stamp, out double prev)
            && prev <= now
            && (now - prev) < DockDebugMinIntervalSeconds)
        {
            return false;
        }

        last[stamp] = now;
        return true;
    }

    /// <summary>Human-readable reason for a rejected touching candidate pair.</summary>
    private static string DockCandidateRejectReason(
        double distance,
        double touchDistance,
        double closing,
        double dot,
        bool suppressed)
    {
        // Checks run in order and the first match names the reason; this one compares the nearest
        // centre distance with the nearest pair's window margin from TryDockPairInternal.
        if (distance > touchDistance)
        {
            return "not-touching";
        }

        if (suppressed)
        {
            return "redock-suppressed";
        }

        // Uses the default 8 m/s cap, not the ports' specs, so a pair stopped by a stricter spec
        // can report a later reason or unknown.
        if (closing > DockClosingSpeedMetresPerSec)
        {
            return "too-fast";
        }

        // dot is face opposition (-1 facing, 1 same direction); gate is dot <= -cos(tol).
        if (dot > -Math.Cos(DockAlignmentToleranceRad))
        {
            return "face-misaligned";
        }

        // Reached when none of the default checks explains the rejection, for example a port-spec
        // gate or the on-side part of the facing test.
        return "unknown";
    }

    /// <summary>
    /// Angle in degrees from the magnitude of the face dot product
    /// <paramref name="dot"/> (clamped to 0..1).
    /// </summary>
    private static double AxisAlignmentErrorDegrees(double dot)
    {
        // The sign is dropped, so dots of -0.98 and 0.98 both give acos(0.98), about 11.5°.
        double outward = Math.Clamp(Math.Abs(dot), 0.0, 1.0);
        return Math.Acos(outward) * (180.0 / Math.PI);
    }

    private static List<DockPortPose> PortsOf(Vessel vessel, in LocalFrame frame)
    {
        // The list belongs to the vessel and is rebuilt on every call, so a caller must finish
        // with one result before calling again for the same vessel.
        PortWorkspace work = vessel.DockingPortWork ??= new PortWorkspace();
        List<DockPortPose> ports = work.Ports;
        CollectPorts(vessel, in frame, ports);
        return ports;
    }

    internal static void CollectPorts(
        Vessel vessel,
        in LocalFrame frame,
        List<DockPortPose> result)
    {
        // Cleared first, so a vessel without a blueprint yields an empty list rather than stale
        // ports.
        result.Clear();
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null)
        {
            return;
        }

        VesselPoseSnapshot snapshot = VesselPoseSnapshot.For(vessel);
        double vesselCos = Math.Cos(vessel.State.Angle);
        double vesselSin = Math.Sin(vessel.State.Angle);
        Vec2D originWorld = frame.Position(vessel.State);
        // Maps enclosed part ids to their fairing id; used to drop ports behind a sealed wall.
        IReadOnlyDictionary<string, string> fairings = PosedEnclosure.EnclosingFairingIds(bp, vessel.State);
        IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> dockingParts = VesselBlueprintRuntimeInfo.Of(bp).DockingParts;
        for (int i = 0; i < dockingParts.Count; i++)
        {
            GridPart part = dockingParts[i].Part;
            PartDef def = dockingParts[i].Def;
            // A port inside a sealed fairing neither docks nor captures.
            if (fairings.TryGetValue(part.InstanceId, out string? fairingId)
                && FairingSeal.IsWallSealed(vessel.State, fairingId))
            {
                continue;
            }
            // Rest centre in body space, moved by the part's joint pose through the snapshot, then
            // turned by the vessel angle into a world offset added to the frame position.
            Vec2D centreBody = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);
            Vec2D centreLocal = snapshot.TransformBodyPoint(part.InstanceId, centreBody);
            Vec2D offset = centreLocal.Rotated(vesselCos, vesselSin);
            Vec2D world = originWorld + offset;
            // Face 0 of the part after its rotation and mirroring is the base face; its world axis
            // follows the joint pose and then the vessel angle, like the centre.
            int baseFace = PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, 0);
            Vec2D faceWorld = BodyDirToWorld(
                snapshot.TransformBodyDirection(part.InstanceId,
                    BlueprintDirBody(baseFace)),
                vessel.State.Angle);
            // Port velocity is vessel velocity plus the spin velocity at the port's offset plus
            // any joint motion at the port.
            Vec2D jointVelocity = BodyDirToWorld(
                snapshot.JointVelocityAtBodyPoint(part.InstanceId, centreLocal),
                vessel.State.Angle);
            Vec2D spin = Vec2D.SpinVelocity(vessel.State.AngularVelocity, offset);
            (double w, double h) = PartOrientation.EffectiveMetres(def, part);
            DockingSpec? dockSpec = def.Docking;
            // Acquire range floored at 8 cm. TouchReach is the mean of |w| and |h| plus acquire;
            // example: a 1 x 0.5 m port with the default gives 0.75 + 0.08 = 0.83 m.
            double acquire = Math.Max(dockSpec?.AcquireRangeMetres ?? 0.08, 0.08);
            result.Add(new DockPortPose(
                part.InstanceId,
                world,
                vessel.State.Velocity + spin + jointVelocity,
                baseFace,
                faceWorld,
                ((Math.Abs(w) + Math.Abs(h)) * 0.5) + acquire,
                false));
        }

        // Occupancy is decided after every port is collected, because it compares ports of the
        // same vessel with each other.
        MarkOccupied(vessel, bp, result);
    }

    private static void MarkOccupied(
        Vessel vessel,
        GridBlueprint bp,
        List<DockPortPose> ports)
    {
        Assembly structure = vessel.Structure;
        for (int index = 0; index < ports.Count; index++)
        {
            DockPortPose port = ports[index];
            // Any of three signs occupies a port: its blueprint marks it mated, a dock or capture
            // bond names it, or its segment reports the face covered.
            if (DockedPorts.IsMated(bp, port.Id)
                || HoldsStructureDock(structure, port.Id)
                || FaceCovered(structure, port.Id))
            {
                ports[index] = port with { Occupied = true };
            }
        }

        // Two ports of the same vessel touching face to face hold each other.
        if (ports.Count < 2)
        {
            return;
        }
        // Self-touch uses the default 0.2 rad tolerance and the strict touch window, not the
        // contact window.
        double alignCos = Math.Cos(DockAlignmentToleranceRad);
        for (int first = 0; first < ports.Count; first++)
        {
            for (int second = first + 1; second < ports.Count; second++)
            {
                DockPortPose a = ports[first];
                DockPortPose b = ports[second];
                // A pair already fully occupied has nothing to change; a pair with one free port
                // still marks both.
                if (a.Occupied && b.Occupied)
                {
                    continue;
                }

                // Cheap distance cull by the sum of the two touch reaches before the facing test
                // and the touch window.
                double maxReach = a.TouchReachMetres + b.TouchReachMetres;
                if ((a.World - b.World).LengthSquared > maxReach * maxReach
                    || !PortsFacing(a, b, alignCos))
                {
                    continue;
                }

                // The entries are reread inside the loop so earlier marks are seen; both are
                // replaced with Occupied copies since DockPortPose is an immutable record struct.
                PortTouchInfo window = PortTouchWindow(vessel, a, a.BaseFaceDir, vessel, b, b.BaseFaceDir);
                if (window.Touches)
                {
                    ports[first] = a with { Occupied = true };
                    ports[second] = b with { Occupied = true };
                }
            }
        }
    }

    /// <summary>
    /// True when the port is either end of a dock or capture bond.
    /// </summary>
    private static bool HoldsStructureDock(Assembly structure, string portId)
    {
        foreach (StructureBond bond in structure.Bonds)
        {
            // Only dock and capture bonds count; other bond kinds do not occupy a port.
            bool latch = bond.Kind switch
            {
                BondKind.Dock or BondKind.Capture => true,
                _ => false
            };
            if (latch && (bond.ParentPartId == portId || bond.ChildPartId == portId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the port's segment reports its face covered.
    /// </summary>
    private static bool FaceCovered(Assembly structure, string portId)
    {
        // A port with no segment (SegmentOf below zero) is treated as uncovered.
        int chunk = structure.SegmentOf(portId);
        return chunk >= 0 && DockedPorts.IsFaceCovered(structure.Segments[chunk], portId);
    }

    /// <summary>
    /// World-frame outward direction of a port side (0..3 = up, right, down,
    /// left) under the vessel's current pose; the unposed direction when the
    /// part is missing.
    /// </summary>
    private static Vec2D PortSideWorldDir(
        Vessel vessel,
        string portId,
        int sideDir)
    {
        GridPart? part = vessel.Blueprint?.ByInstanceId(portId);
        if (part is null)
        {
            return BodyDirToWorld(BlueprintDirBody(sideDir), vessel.State.Angle);
        }

        // Same chain as CollectPorts: face index to body direction, joint pose through the
        // snapshot, then the vessel angle.
        Vec2D local = VesselPoseSnapshot.For(vessel).TransformBodyDirection(part.InstanceId, BlueprintDirBody(sideDir));
        return BodyDirToWorld(local, vessel.State.Angle);
    }

    /// <summary>
    /// Normalize <paramref name="value"/> or return <paramref name="fallback"/> when too small.
    /// </summary>
    private static Vec2D NormalizedOr(
        Vec2D value,
        Vec2D fallback)
    {
        double len = value.Length;
        // Written as !(len > 1e-9) so a NaN length also takes the fallback.
        if (!(len > 1e-9))
        {
            return fallback;
        }

        return value / len;
    }

    /// <summary>
    /// Pose <paramref name="guest"/> flush against the host's port, then fuse
    /// it into <paramref name="host"/>.
    /// </summary>
    private static bool Merge(
        WorldState state,
        Vessel host,
        Vessel guest,
        string hostPortId,
        string guestPortId,
        int hostDockFaceDir,
        int guestDockFaceDir,
        out int usedHostDockFaceDir,
        out int usedGuestDockFaceDir)
    {
        // The out directions are the inputs unchanged; the flush pose is applied first because the
        // structural fusion measures its bond from the current poses.
        usedHostDockFaceDir = hostDockFaceDir;
        usedGuestDockFaceDir = guestDockFaceDir;
        FlushMateGuestPose(host, hostPortId, hostDockFaceDir, guest, guestPortId, guestDockFaceDir);
        // true selects the DockedEvent path; null keeps the default dock log line.
        return MergeStructural(state, host, guest, hostPortId, guestPortId, true, null);
    }

    /// <summary>
    /// Merge of an externally chosen port pair; the guest is first posed flush
    /// (see <see cref="FlushMateGuestPose"/>).
    /// </summary>
    public static bool MergeRequested(
        WorldState state,
        Vessel host,
        Vessel guest,
        string hostPortId,
        string guestPortId,
        int hostDockFaceDir,
        int guestDockFaceDir)
    {
        // The echoed face directions are discarded; the result is MergeStructural's.
        return Merge(state, host, guest, hostPortId, guestPortId, hostDockFaceDir, guestDockFaceDir,
            out _, out _);
    }

    /// <summary>
    /// The structural fusion beneath both the dock merge and the capture: the
    /// guest's parts get fresh ids, its structure is attached to the host's by a
    /// measured <see cref="BondKind.Capture"/> bond between the anchor ports,
    /// re-rooted on the guest's command part when the guest is heavier, and the
    /// result is committed. Emits <see cref="DockedEvent"/> only for the dock path.
    /// </summary>
    private static bool MergeStructural(
        WorldState state,
        Vessel host,
        Vessel guest,
        string hostAnchorId,
        string guestAnchorId,
        bool emitDockedEvent,
        string? logLine)
    {
        GridBlueprint? hostBlueprint = host.Blueprint;
        GridBlueprint? guestBlueprint = guest.Blueprint;
        // Each guard here returns false before either structure is changed.
        if (hostBlueprint is null || guestBlueprint is null)
        {
            return false;
        }

        if (hostBlueprint.ByInstanceId(hostAnchorId) is null)
        {
            return false;
        }

        GridPart? refGuestPart = guestBlueprint.ByInstanceId(guestAnchorId);
        PartDef? refGuestDef = refGuestPart is null
            ? null
            : PartCatalog.Resolve(refGuestPart);
        if (refGuestPart is null || refGuestDef is null)
        {
            return false;
        }

        int guestChunkIdx = guest.Structure.SegmentOf(guestAnchorId);
        if (guestChunkIdx < 0)
        {
            return false;
        }

        // Guest part ids get a prefix chosen against the host blueprint and the guest's name;
        // idRename maps every old guest id to its prefixed id.
        string prefix = DockMergeIdentity.FreshGuestPrefix(hostBlueprint, guestBlueprint.Name);
        var (prefixed, idRename) = StructureProjection.PrefixPartIds(guest.Structure, prefix);

        VesselPoseSnapshot hostSnapshot = VesselPoseSnapshot.For(host);
        VesselPoseSnapshot guestSnapshot = VesselPoseSnapshot.For(guest);
        LocalFrame frame = LocalFrame.Around(host.State);
        Vec2D hostVesselWorld = frame.Position(host.State);
        Vec2D guestVesselWorld = frame.Position(guest.State);
        var hostVesselFrame = new SegmentTransform(host.State.Angle, hostVesselWorld);
        var guestVesselFrame = new SegmentTransform(guest.State.Angle, guestVesselWorld);
        // World transforms of the two anchor segments: each vessel's pose composed with that
        // segment's pose in its body.
        var hostAnchorSegFrame = hostVesselFrame.Compose(hostSnapshot.ChunkToBodyLocal(hostAnchorId));
        var guestAnchorSegFrame = guestVesselFrame.Compose(guestSnapshot.ChunkToBodyLocal(guestAnchorId));

        // Centre of the guest anchor part in its own segment, passed to MeasuredBond with the two
        // segment frames.
        Vec2D anchorPartCentreGuestLocal =
            AssemblyPose.PartCentreInSegment(guest.Structure.Segments[guestChunkIdx], refGuestPart, refGuestDef);

        // The connector is a rigid attachment measured from the current,
        // already flush poses of the two anchor segments.
        StructureBond attachment = StructureSurgery.MeasuredBond(
            BondKind.Capture,
            hostAnchorId,
            idRename[guestAnchorId],
            hostAnchorSegFrame,
            guestAnchorSegFrame,
            anchorPartCentreGuestLocal);

        // The prefixed guest structure is attached to the host's structure through the measured
        // capture bond.
        Assembly merged = StructureSurgery.Attach(host.Structure, prefixed, attachment);

        // Joint angles of both sides, the guest's under their fresh ids.
        var jointAngles = new Dictionary<string, double>(
            host.State.JointAngle.Count + guest.State.JointAngle.Count);
        // Host angles are copied first, then the guest's under renamed ids; a guest id without a
        // rename keeps its old key.
        foreach (var (id, angle) in host.State.JointAngle)
        {
            jointAngles[id] = angle;
        }

        foreach (var (id, angle) in guest.State.JointAngle)
        {
            string key = idRename.TryGetValue(id, out string? fresh) ? fresh : id;
            jointAngles[key] = angle;
        }

        // A heavier guest takes the root: re-root onto its command chunk.
        double hostMass = (host.Physics
            ?? GridBlueprintPhysics.Of(hostBlueprint, null, null, null)).TotalMass;
        // Masses come from the cached physics when present, else from blueprint-only physics with
        // no fuel, crew or inventory.
        double guestMass = (guest.Physics
            ?? GridBlueprintPhysics.Of(guestBlueprint, null, null, null)).TotalMass;
        // Strictly heavier: on equal mass the host's root stays. CommandChunkId falls back to the
        // guest's first chunk, so re-rooting is skipped only for a guest with no segments.
        if (guestMass > hostMass)
        {
            string? guestCommand = CommandChunkId(prefixed);
            if (guestCommand is not null)
            {
                merged = StructureSurgery.ReRoot(merged, guestCommand, jointAngles).Structure;
            }
        }

        // The merged structure is flattened under the host blueprint's name.
        GridBlueprint mergedBlueprint = StructureProjection.Flatten(merged, hostBlueprint.Name);
        // Prime the merge-time structural form so the first physics tick
        // doesn't re-solve the just-authored topology.
        AssemblyCompiler.Prime(mergedBlueprint, merged);

        _ = mergedBlueprint.DockBonds[^1];

        // The merged structure and joint angles are passed so CommitMerge can take the merged
        // moment of inertia from the posed assembly.
        CommitMerge(
            state,
            host,
            guest,
            mergedBlueprint,
            idRename,
            hostAnchorId,
            guestAnchorId,
            emitDockedEvent,
            logLine,
            merged,
            jointAngles);
        // Success is reported after CommitMerge has run; the guest is no longer in the world.
        return true;
    }

    /// <summary>
    /// Capture from a structural event: the same fusion as a dock merge,
    /// without the flush pose and without a <see cref="DockedEvent"/>.
    /// </summary>
    internal static bool CapturePosed(
        WorldState state,
        Vessel host,
        Vessel guest,
        string hostAnchorId,
        string guestAnchorId,
        string? logLine = null)
    {
        // The guest keeps its current pose; MergeStructural measures the bond from wherever the
        // two anchors are now.
        if (host.Blueprint is null || guest.Blueprint is null)
        {
            return false;
        }

        return MergeStructural(state, host, guest, hostAnchorId, guestAnchorId,
            emitDockedEvent: false, logLine);
    }

    /// <summary>
    /// Chunk holding the first command part, else the first chunk, else
    /// <c>null</c> for an empty structure.
    /// </summary>
    private static string? CommandChunkId(Assembly structure)
    {
        for (int i = 0; i < structure.Segments.Count; i++)
        {
            foreach (GridPart part in structure.Segments[i].Parts)
            {
                // Segments are searched in order, and the first part whose resolved category is
                // Command decides the chunk.
                if (PartCatalog.Resolve(part)?.Category == PartCategory.Command)
                {
                    return structure.ChunkIds[i];
                }
            }
        }

        return structure.Segments.Count > 0 ? structure.ChunkIds[0] : null;
    }

    /// <summary>
    /// The hand-off of a fusion: the guest's fuel, crew, inventory, stages and
    /// charge carry over under the renames, the merged vessel keeps linear and
    /// angular momentum and its anchor port's world pose, and the guest is
    /// removed from the world.
    /// </summary>
    private static void CommitMerge(
        WorldState state,
        Vessel host,
        Vessel guest,
        GridBlueprint mergedBlueprint,
        IReadOnlyDictionary<string, string> idMap,
        string hostPortId,
        string guestPortId,
        bool emitDockedEvent,
        string? logLine,
        Assembly? mergedStructureForInertia = null,
        Dictionary<string, double>? mergedAnglesForInertia = null)
    {
        // Rope topology of both vessels is captured before any id or vessel changes, so it can be
        // remapped and reapplied afterwards.
        RopeTopologySnapshot topology = RopeTopologySnapshot.Capture(state, host, guest);

        LocalFrame frame = LocalFrame.Around(host.State);
        Vec2D hostVesselWorld = frame.Position(host.State);
        bool distinctLaunches = host.HasDistinctLaunchLineage(guest);
        GridBlueprint hostBlueprint = host.Blueprint!;
        GridBlueprint guestBlueprint = guest.Blueprint!;
        // World centre and axis angle of the host port before the merge; the merged vessel is
        // later turned and moved so this port ends where it was.
        Vec2D mergedAnchorPartCentreWorld = PortCenter(
            in frame,
            host,
            hostPortId);
        double mergedAnchorPreviousAxisAngle = PartWorldAxisAngle(host, hostPortId);

        // Fuel and crew maps are seeded on both vessels before they are read below.
        VesselFuel.EnsureSeeded(host);
        VesselFuel.EnsureSeeded(guest);
        CrewSeats.SeedIfNeeded(host, state);
        CrewSeats.SeedIfNeeded(guest, state);

        // Merged fuel starts from the host's map and adds guest tanks under their fresh ids; a
        // guest entry without a rename is dropped.
        var rawMergedFuel = new Dictionary<string, double>(host.State.TankFuelKg);
        foreach (var (id, mass) in guest.State.TankFuelKg)
        {
            if (idMap.TryGetValue(id, out string? freshId))
            {
                rawMergedFuel[freshId] = mass;
            }
        }

        // Crew merge like fuel: host entries as they are, guest entries only under renamed ids.
        var mergedCrew = new Dictionary<string, IReadOnlyList<CrewMember>>(
            host.State.CrewByPart.Count + guest.State.CrewByPart.Count);
        foreach (var (partId, crew) in host.State.CrewByPart)
        {
            mergedCrew[partId] = crew;
        }

        foreach (var (partId, crew) in guest.State.CrewByPart)
        {
            if (idMap.TryGetValue(partId, out string? freshId))
            {
                mergedCrew[freshId] = crew;
            }
        }

        // Inventory merges the same way as crew.
        var mergedInventory = new Dictionary<string, IReadOnlyList<InventoryItem>>(
            host.State.InventoryByPart.Count + guest.State.InventoryByPart.Count);
        foreach (
            var (partId, inventory) in host.State.InventoryByPart)
        {
            mergedInventory[partId] = inventory;
        }

        foreach (
            var (partId, inventory) in guest.State.InventoryByPart)
        {
            if (idMap.TryGetValue(partId, out string? freshId))
            {
                mergedInventory[freshId] = inventory;
            }
        }

        // Physics of host, guest and merged blueprint at their current fills; the merged one gives
        // the new bbox centre and, when no structure is passed, the merged moment of inertia.
        var hostBefore = GridBlueprintPhysics.Of(
            hostBlueprint,
            host.State.TankFuelKg,
            host.State.CrewByPart,
            host.State.InventoryByPart);
        var guestBefore = GridBlueprintPhysics.Of(
            guestBlueprint,
            guest.State.TankFuelKg,
            guest.State.CrewByPart,
            guest.State.InventoryByPart);
        var beforeMerge = GridBlueprintPhysics.Of(
            mergedBlueprint,
            rawMergedFuel,
            mergedCrew,
            mergedInventory);

        // Masses for the momentum balance include fuel, crew and inventory at their current fill.
        double hostMass = hostBefore.TotalMass;
        double guestMass = guestBefore.TotalMass;
        double totalMass = hostMass + guestMass;
        double angle = host.State.Angle;

        // Each centre-of-mass offset is turned into world by its own vessel's angle.
        Vec2D hostComOffsetWorld = RotateBodyLocalVecToWorld(
            VesselPoseSnapshot.For(host).CentreOfMassBodyLocal(),
            angle);
        Vec2D guestComOffsetWorld = RotateBodyLocalVecToWorld(
            VesselPoseSnapshot.For(guest).CentreOfMassBodyLocal(),
            guest.State.Angle);

        // Angular momentum of the pair about the merged centre of mass; the
        // merged spin divides it by the merged body's own moment of inertia.
        var hostDyn = AssemblyPhysics.Compute(host.Pose, host.State.TankFuelKg, host.State.CrewByPart,
            host.State.InventoryByPart);
        // Moments of inertia of each vessel as posed now, each about its own centre of mass.
        var guestDyn = AssemblyPhysics.Compute(guest.Pose, guest.State.TankFuelKg, guest.State.CrewByPart,
            guest.State.InventoryByPart);
        double hostI = hostDyn.MomentOfInertia;
        double guestI = guestDyn.MomentOfInertia;

        Vec2D hostComWorld = hostVesselWorld + hostComOffsetWorld;
        Vec2D guestComWorld = frame.Position(guest.State) + guestComOffsetWorld;
        // Velocity of each centre of mass: vessel velocity plus spin at the offset.
        Vec2D hostBboxVelocity = VelocityAtOffset(host.State.Velocity, host.State.AngularVelocity, hostComOffsetWorld);
        Vec2D guestBboxVelocity = VelocityAtOffset(guest.State.Velocity, guest.State.AngularVelocity, guestComOffsetWorld);

        // Merged centre of mass and velocity are mass-weighted means, falling back to the host's
        // values when the total is zero. Example: 2000 kg at 1 m/s and 1000 kg at 4 m/s give 2
        // m/s.
        Vec2D comPos = totalMass > 0
            ? (hostComWorld * hostMass + guestComWorld * guestMass) / totalMass
            : hostComWorld;
        Vec2D comVel = totalMass > 0
            ? (hostBboxVelocity * hostMass + guestBboxVelocity * guestMass) / totalMass
            : hostBboxVelocity;

        Vec2D hostCom2Com = hostComWorld - comPos;
        Vec2D guestCom2Com = guestComWorld - comPos;

        // Angular momentum about the merged centre: each body's own spin times its inertia plus m
        // times r cross v of its centre. Example: host at rest, guest 1000 kg, 2 m off the centre,
        // moving 1 m/s across the line gives 2000 kg·m²/s.
        double mergedL = hostI * host.State.AngularVelocity
            + guestI * guest.State.AngularVelocity
            + hostMass * hostCom2Com.Cross(hostBboxVelocity)
            + guestMass * guestCom2Com.Cross(guestBboxVelocity);
        double hostIMerged = mergedStructureForInertia is null
            ? beforeMerge.MomentOfInertia
            : AssemblyPhysics.Compute(
                AssemblyPose.Compute(mergedStructureForInertia, mergedAnglesForInertia ?? new()),
                rawMergedFuel, mergedCrew, mergedInventory).MomentOfInertia;
        // Merged spin is that momentum over the merged inertia, zero when the inertia is not
        // positive.
        double mergedAngularVelocity = hostIMerged > 0 ? mergedL / hostIMerged : 0.0;

        // Expected origin: the host's position shifted by the change of bbox centre between host
        // and merged blueprints, rotated from blueprint space (y down) into world.
        PreciseVec2 expectedCentrePreciseWorld = host.State.PrecisePosition
            + RotateBlueprintOffsetToWorld(
                beforeMerge.BboxCentre.Item1 - hostBefore.BboxCentre.Item1,
                beforeMerge.BboxCentre.Item2 - hostBefore.BboxCentre.Item2,
                angle);
        // After the new blueprint is set, fuel is rewritten from the merged map and physics
        // rebuilt before the guest's remaining runtime state is moved across.
        host.SetBlueprint(mergedBlueprint, true);
        host.State.PrecisePosition = expectedCentrePreciseWorld;
        host.State.AngularVelocity = mergedAngularVelocity;
        host.State.SasTargetAngle = host.State.Angle;
        host.State.SasTargetValid = host.State.SasEnabled;
        host.State.AtmosphericEntryHeatingActive |= guest.State.AtmosphericEntryHeatingActive;
        host.State.TankFuelKg.Clear();
        foreach (var (id, mass) in rawMergedFuel)
        {
            host.State.TankFuelKg[id] = mass;
        }
        host.RebuildPhysics();

        // Moves the rest of the guest's runtime state into the host under the renamed ids; physics
        // is rebuilt a second time after the move.
        VesselRuntimeState.MoveRemapped(guest.State, host.State, idMap);
        host.RebuildPhysics();

        // Turn the merged vessel so the host port's world axis angle matches the one recorded
        // before the merge, with the difference wrapped by Angles.WrapPi.
        double actualMergedAngle = PartWorldAxisAngle(host, hostPortId);
        double angleCorrection = Angles.WrapPi(mergedAnchorPreviousAxisAngle - actualMergedAngle);
        host.State.Angle += angleCorrection;
        Vec2D postRotationCentre = PortCenter(
            in frame,
            host,
            hostPortId);
        // Then translate so the host port centre lands back on its pre-merge point; the turn comes
        // first because it moves the port.
        Vec2D precisePositionCorrection = mergedAnchorPartCentreWorld - postRotationCentre;
        host.State.MoveBy(precisePositionCorrection);
        // Origin velocity derived back from the merged centre-of-mass velocity and spin, with the
        // centre's offset measured after the final move.
        host.State.Velocity = BboxVelocityFromCom(comVel, mergedAngularVelocity, comPos - frame.Position(host.State));
        host.State.SasTargetAngle = host.State.Angle;

        // Grabber anchors are cleared; charge and capacity add up, and crew health takes the
        // larger of the two.
        host.State.GrabberAnchors.Clear();
        host.State.ChargeKwh += guest.State.ChargeKwh;
        host.State.MaxChargeKwh += guest.State.MaxChargeKwh;
        if (guest.State.CrewHealth > host.State.CrewHealth)
        {
            host.State.CrewHealth = guest.State.CrewHealth;
        }
        // Charge is capped to the summed capacity when there is any. Example: 8 + 5 kWh of charge
        // into 10 kWh total capacity leaves 10 kWh.
        if (host.State.MaxChargeKwh > 0.0
            && host.State.ChargeKwh > host.State.MaxChargeKwh)
        {
            host.State.ChargeKwh = host.State.MaxChargeKwh;
        }
        // Guest stages are appended after the host's, with part ids remapped.
        if (guest.Stages.Count > 0)
        {
            host.Stages.AddRange(StageOps.Remap(guest.Stages, idMap));
        }
        // Alerts stay muted, and the vessel stays abandoned, only when both vessels were.
        host.HazardAlertsMuted &= guest.HazardAlertsMuted;
        host.Abandoned &= guest.Abandoned;

        // Lineage arrays are copied only for the event, and before MergeLaunchLineage changes the
        // host's list.
        string[]? hostLaunch = emitDockedEvent ? LineageArray(host) : null;
        string[]? guestLaunch = emitDockedEvent ? LineageArray(guest) : null;
        var hostUnlock = host.UnlockedBy;
        var guestUnlock = guest.UnlockedBy;
        string hostLeaseOwner = host.LeaseOwnerId;
        string guestLeaseOwner = guest.LeaseOwnerId;
        host.MergeLaunchLineage(guest);

        // Capture continuity state before the guest is removed
        bool wasActive = state.ActiveVesselId == host.Id || state.ActiveVesselId == guest.Id;
        // If the guest was active, control moves to the host before the guest is removed.
        bool activeWasGuest = state.ActiveVesselId == guest.Id;
        bool targetWasGuest = state.NavTargetVesselId == guest.Id;

        if (state.ActiveVesselId == guest.Id)
        {
            state.ActiveVesselId = host.Id;
        }

        // Host rope ends keep their ids and guest ends take renamed ids on the host; the topology
        // is applied before the guest is removed.
        topology?.RemapTo(host, host.Id, null);
        topology?.RemapTo(host, guest.Id, idMap);
        topology?.Apply(state);

        state.RemoveVessel(guest);

        // A nav target on the guest moves to the host, or is cleared when the host is now the
        // active vessel.
        if (targetWasGuest)
        {
            state.SetNavTargetVessel(host.Id == state.ActiveVesselId ? null : host.Id);
        }

        string guestDisplay = guest.Name;
        // Guest log entries join the host's in sim-time order; the dock line is appended after
        // that.
        MergeFlightLogs(host.FlightLog, guest.FlightLog);
        FlightLogRecorder.Append(
            state, host,
            logLine ?? GarleZa.Loc.F<string>("Docked with {0}", guestDisplay),
            FlightLogCategory.Action);

        // Runs after the guest is removed; it needs only the guest's fields and the id map.
        TransferGuestAutomation(state, host, guest, idMap);

        // Capture merges skip the event; GuestPortInstanceId is the guest port's renamed id,
        // looked up in idMap.
        if (emitDockedEvent)
        {
            state.SimEvents.Add(new DockedEvent
            {
                HostVesselId = host.Id,
                GuestVesselId = guest.Id,
                HostPortInstanceId = hostPortId,
                GuestPortInstanceId = idMap[guestPortId],
                GuestPartIdMap = idMap,
                ActiveWasGuest = activeWasGuest,
                WorldPosition = host.State.Position,
                OriginShift = frame.Position(host.State) - hostVesselWorld,
                WasActive = wasActive,
                JoinedDistinctLaunches = distinctLaunches,
                HostMassKg = hostMass,
                GuestMassKg = guestMass,
                HostLaunchLineageIds = hostLaunch!,
                GuestLaunchLineageIds = guestLaunch!,
                HostUnlockedBy = hostUnlock,
                GuestUnlockedBy = guestUnlock,
                HostLeaseOwnerId = hostLeaseOwner,
                GuestLeaseOwnerId = guestLeaseOwner
            });
        }
    }

    /// <summary>
    /// Snapshot of a vessel's launch lineage, copied into the event.
    /// </summary>
    private static string[] LineageArray(Vessel vessel)
    {
        // A copy, so later lineage changes on the vessel do not alter the event.
        var ids = new string[vessel.LaunchLineageIds.Count];
        vessel.LaunchLineageIds.CopyTo(ids);
        return ids;
    }

    /// <summary>
    /// Hands the guest's running automation to the merged vessel unless the
    /// host already runs one; a program that has to stop is logged.
    /// </summary>
    private static void TransferGuestAutomation(
        WorldState state,
        Vessel host,
        Vessel guest,
        IReadOnlyDictionary<string, string> idMap)
    {
        // At most one automation ends up on the host: the guest's active script is considered
        // first, and once carried over it counts as running, so the guest's autopilot is then
        // reported stopped.
        bool hostRunsAutomation = RunsAutomationFor(state, host);
        if (state.ActiveScript is IPilotFlightAutomation active
            && !active.Completed
            && active.VesselId == guest.Id)
        {
            if (hostRunsAutomation)
            {
                ReportStoppedAutomation(state, host, guest, active.Name);
                state.ActiveScript = null;
            }
            else
            {
                state.ActiveScript = RebindAutomation(active, host.Id, idMap);
                hostRunsAutomation = true;
            }
        }

        // A guest without an unfinished autopilot has nothing more to carry over.
        if (guest.Autopilot is not { Completed: false } autopilot)
        {
            return;
        }

        if (hostRunsAutomation)
        {
            ReportStoppedAutomation(state, host, guest, autopilot.Name);
            return;
        }

        IFlightAutomation rebound = RebindAutomation(autopilot, host.Id, idMap);
        host.Autopilot = rebound;
        // Input defaults to a fresh ControlInput; a program runner brings its own program,
        // otherwise the guest's program is copied with part ids remapped, or stays null.
        host.AutopilotInput = guest.AutopilotInput ?? new ControlInput();
        host.FlightProgram = rebound is FlightProgramRunner r
            ? r.Program
            : guest.FlightProgram == null
                ? null
                : FlightProgramRoleRebinder.RemapPartIds(guest.FlightProgram, idMap);
        host.FlightProgramArmed = guest.FlightProgramArmed;
    }

    /// <summary>
    /// True when an unfinished autopilot or active script belongs to the vessel.
    /// </summary>
    private static bool RunsAutomationFor(WorldState state, Vessel vessel)
    {
        if (vessel.Autopilot is { Completed: false })
        {
            return true;
        }

        IFlightAutomation? active = state.ActiveScript;
        if (active is null || active.Completed)
        {
            return false;
        }

        // A pilot automation names its vessel; any other script belongs to whichever vessel is
        // active.
        string owner = active is IPilotFlightAutomation pilot
            ? pilot.VesselId
            : state.ActiveVesselId;
        return owner == vessel.Id;
    }

    private static void ReportStoppedAutomation(
        WorldState state,
        Vessel host,
        Vessel guest,
        string programName)
    {
        FlightLogRecorder.Append(
            state,
            host,
            GarleZa.Loc.F<string, string, string>(
                "Program {0} from {1} stopped: {2} keeps its own program",
                programName,
                guest.Name,
                host.Name),
            FlightLogCategory.Action,
            true);
    }

    private static T RebindAutomation<T>(
        T automation,
        string hostId,
        IReadOnlyDictionary<string, string> idMap)
        where T : IFlightAutomation
    {
        // Non-pilot automation is returned unchanged; a pilot one has its part ids renamed and is
        // bound to the host id in place.
        if (automation is IPilotFlightAutomation pilot)
        {
            pilot.RemapPartIds(idMap);
            pilot.BindVessel(hostId);
        }
        return automation;
    }

    /* Undock / split ------------------------------------------------------ */

    /// <summary>
    /// Player's undock command: release what is docked on the given port.
    /// Returns the freed vessel's id, or null if nothing was released.
    /// </summary>
    public static string? Undock(WorldState state, Vessel vessel, string portInstanceId)
    {
        // Default release: 1.5 m/s separation, an UndockedEvent, and control moving to the smaller
        // piece.
        return UndockCore(state, vessel, portInstanceId, UndockSeparationSpeedMetresPerSec,
            emitEvent: true, switchControlToSmaller: true);
    }

    /// <summary>
    /// Cut the vessel at the port's dock or capture bond (or a twin bond, or a
    /// builder seam), split it into two vessels, and suppress a redock of the
    /// pair for a short while.
    /// </summary>
    internal static string? UndockCore(
        WorldState state,
        Vessel vessel,
        string portInstanceId,
        double separationSpeed,
        bool emitEvent,
        bool switchControlToSmaller)
    {
        // No blueprint, nothing to cut.
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null)
        {
            return null;
        }
        Assembly structure = vessel.Structure;

        // The port's bond (parent side or child side), if it is one.
        StructureBond? bond = null;
        // The first dock or capture bond naming the port at either end is used.
        foreach (StructureBond candidate in structure.Bonds)
        {
            bool latch = candidate.Kind switch
            {
                BondKind.Dock or BondKind.Capture => true,
                _ => false
            };
            if (latch && (candidate.ParentPartId == portInstanceId
                || candidate.ChildPartId == portInstanceId))
            {
                bond = candidate;
                break;
            }
        }

        // away holds the partner part on the far side of the cut, whichever path finds it.
        string away;
        (StructureBond Bond, string Partner)? twin = bond == null
            ? TwinBondOf(vessel, structure, portInstanceId)
            : null;
        // Only tried when no bond names the port itself.
        if (twin is { } twinBond)
        {
            // No bond names this port, but a touching port on another chunk
            // shares a bond with its chunk.
            bond = twinBond.Bond;
            away = twinBond.Partner;
        }
        else if (bond != null)
        {
            // The partner is the bond's other end.
            away = bond.ParentPartId == portInstanceId
                ? bond.ChildPartId
                : bond.ParentPartId;
        }
        else
        {
            // Builder-authored seam in a segment.
            DockBond? seam = null;
            // Blueprint dock bonds are searched first, then the normalized seams of the port's own
            // segment.
            foreach (DockBond candidate in bp.DockBonds)
            {
                if (candidate.A == portInstanceId || candidate.B == portInstanceId)
                {
                    seam = candidate;
                    break;
                }
            }

            seam ??= BuilderSeamAt(structure, portInstanceId);

            if (seam == null)
            {
                return null;
            }

            // A seam names its two ports as A and B; the partner is the other one.
            away = seam.A == portInstanceId ? seam.B : seam.A;
        }

        // A port inside a fairing whose wall is not open (or opening) cannot be released.
        IReadOnlyDictionary<string, string> fairings = PosedEnclosure.EnclosingFairingIds(bp, vessel.State);
        if ((fairings.TryGetValue(portInstanceId, out string? portFairing)
                && !CargoBayResolver.IsWallOpenOrOpening(vessel.State, portFairing))
            || (fairings.TryGetValue(away, out string? awayFairing)
                && !CargoBayResolver.IsWallOpenOrOpening(vessel.State, awayFairing)))
        {
            return null;
        }

        // pieces ends up as the connected parts after the cut; anything other than two frees
        // nothing.
        IReadOnlyList<StructureSurgery.Piece> pieces;
        if (bond != null)
        {
            // The bond is detached; if both sides stay connected, every other dock or capture bond
            // between the same two chunks is removed too.
            pieces = StructureSurgery.DetachBond(structure, bond.Id, vessel.State.JointAngle);
            if (pieces.Count == 1)
            {
                pieces = DetachWithParallelBonds(structure, bond, vessel.State.JointAngle) ?? pieces;
            }

            if (pieces.Count == 1)
            {
                // The cut left the structure connected: keep the reduced
                // structure, anchored on the tapped port, and free nothing.
                Assembly whole = pieces[0].Structure;
                // The same instance back means the detach changed nothing, so the vessel is left
                // as it was.
                if (ReferenceEquals(whole, structure))
                {
                    return null;
                }

                // The reduced structure still lost a bond, so the vessel takes a new blueprint and
                // is re-anchored so the tapped port keeps its world angle and centre.
                double angleBefore = PartWorldAxisAngle(vessel, portInstanceId);
                LocalFrame frame = LocalFrame.Around(vessel.State);
                Vec2D centreBefore = PortCenter(in frame, vessel, portInstanceId);
                GridBlueprint reduced = StructureProjection.Flatten(whole, bp.Name);
                AssemblyCompiler.Prime(reduced, whole);
                RopeTopologySnapshot topology = RopeTopologySnapshot.Capture(state, vessel, null);
                vessel.SetBlueprint(reduced, false);
                ReanchorToReference(in frame, vessel, portInstanceId, angleBefore, centreBefore);
                topology?.RemapTo(vessel, vessel.Id, null);
                topology?.Apply(state);
                return null;
            }
        }
        else
        {
            // Seam path: the port and its partner must share one segment.
            int chunk = structure.SegmentOf(portInstanceId);
            if (chunk < 0)
            {
                return null;
            }

            GridBlueprint segment = structure.Segments[chunk];
            if (segment.ByInstanceId(away) == null)
            {
                return null;
            }

            var seamBond = new DockBond { A = portInstanceId, B = away };
            HashSet<string> openWalls = CargoBayResolver.OpenWallIds(vessel.State);
            // The segment is partitioned with the seam left out and the open-wall ids passed in;
            // fewer than two groups means the sides stay joined through other parts.
            List<HashSet<string>> groups = GridBlueprintUndock.PartitionExcludingBond(segment, seamBond, openWalls);
            if (groups.Count < 2)
            {
                // The blocked event names the bridging parts when DockSeamBridge finds any.
                if (emitEvent)
                {
                    ReportUndockBlocked(state, vessel, portInstanceId,
                        DockSeamBridge.Find(segment, portInstanceId, away, openWalls));
                }
                return null;
            }

            // The tapped side comes first, the others by lowest part id, before the chunk is split
            // into that many sides.
            OrderTappedSideFirst(groups, portInstanceId);
            var sides = new List<IReadOnlySet<string>>(groups.Count);
            foreach (HashSet<string> group in groups)
            {
                sides.Add(group);
            }

            StructureSurgery.SplitResult split = StructureSurgery.SplitChunk(
                structure, structure.ChunkIds[chunk], sides, vessel.State.JointAngle);
            // The same instance back means the split did nothing.
            if (ReferenceEquals(split.Structure, structure))
            {
                return null;
            }

            // Connected pieces of the split structure, posed by the chunk poses in the old body.
            pieces = StructureSurgery.PartitionConnected(split.Structure, split.ChunkPosesInOldBody);
        }

        // Only a clean two-way split is released.
        if (pieces.Count != 2)
        {
            return null;
        }

        // Cargo state and position are captured before the split reshapes and moves the vessel.
        CargoReleaseSnapshot cargoSnapshot = CargoReleaseSnapshot.Capture(state, vessel);
        PreciseVec2 positionBefore = vessel.State.PrecisePosition;
        Vessel? freed = SplitAtPieces(state, vessel, pieces, portInstanceId, away, separationSpeed,
            switchControlToSmaller);
        if (freed == null)
        {
            return null;
        }

        string freedId = freed.Id;
        // Three suppressions: this port pair and every port pair of the two vessels for 2 s, and
        // contact handling between them for 0.5 s, so the parted pieces do not dock again straight
        // away.
        SuppressRedock(state, vessel.Id, portInstanceId, freedId, away);
        SuppressPairRedock(state, vessel.Id, freedId, RedockSuppressionSeconds);
        OrbitalContactResolver.SuppressPair(state, vessel.Id, freedId, state.SimTime + 0.5);
        // OriginShift is how far the kept vessel's precise position moved during the split.
        if (emitEvent)
        {
            state.SimEvents.Add(new UndockedEvent
            {
                SourceVesselId = vessel.Id,
                FreedVesselId = freedId,
                PortInstanceId = portInstanceId,
                WorldPosition = vessel.State.Position,
                OriginShift = vessel.State.PrecisePosition - positionBefore
            });
        }
        cargoSnapshot?.ReportPair(state, vessel, freed);
        return freedId;
    }

    /// <summary>The normalized dock bond at this port in its own segment, else null.</summary>
    private static DockBond? BuilderSeamAt(Assembly structure, string portInstanceId)
    {
        int segmentIndex = structure.SegmentOf(portInstanceId);
        if (segmentIndex < 0)
        {
            return null;
        }

        // Seams come from a normalized form of the segment; the first naming the port is returned.
        IReadOnlyList<DockBond> bonds = DockSeamDeriver.Normalize(structure.Segments[segmentIndex]).DockBonds;
        for (int i = 0; i < bonds.Count; i++)
        {
            if (bonds[i].A == portInstanceId || bonds[i].B == portInstanceId)
            {
                return bonds[i];
            }
        }

        return null;
    }

    private static void ReportUndockBlocked(
        WorldState state,
        Vessel vessel,
        string portInstanceId,
        (GridPart Near, GridPart Far)? bridge)
    {
        // Bridge part ids and names stay null when no bridge was found.
        state.SimEvents.Add(new UndockBlockedEvent
        {
            VesselId = vessel.Id,
            PortInstanceId = portInstanceId,
            WasActive = vessel.Id == state.ActiveVesselId,
            BridgeNearPartId = bridge?.Near.InstanceId,
            BridgeFarPartId = bridge?.Far.InstanceId,
            BridgeNearPartName = bridge is { } near ? PartCatalog.Resolve(near.Near)?.Name : null,
            BridgeFarPartName = bridge is { } far ? PartCatalog.Resolve(far.Far)?.Name : null
        });
    }

    /// <summary>
    /// Split the vessel into two pieces: the one holding
    /// <paramref name="keepRefPartId"/> stays the vessel, the one holding
    /// <paramref name="freedRefPartId"/> becomes the returned new vessel.
    /// </summary>
    internal static Vessel? SplitAtPieces(
        WorldState state,
        Vessel vessel,
        IReadOnlyList<StructureSurgery.Piece> pieces,
        string keepRefPartId,
        string freedRefPartId,
        double separationSpeed,
        bool switchControlToSmaller)
    {
        if (pieces.Count != 2)
        {
            return null;
        }

        int keepIdx = -1;
        int freedIdx = -1;
        // Each reference part must lie in a different one of the two pieces; otherwise nothing is
        // split.
        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].Structure.ByInstanceId(keepRefPartId) != null)
            {
                keepIdx = i;
            }
            if (pieces[i].Structure.ByInstanceId(freedRefPartId) != null)
            {
                freedIdx = i;
            }
        }

        if (keepIdx < 0 || freedIdx < 0 || keepIdx == freedIdx)
        {
            return null;
        }

        // refPartIds is indexed by piece, so each piece's anchor part sits at that piece's index.
        var refPartIds = new string[2];
        refPartIds[keepIdx] = keepRefPartId;
        refPartIds[freedIdx] = freedRefPartId;
        List<Vessel> split = SplitIntoPieces(state, vessel, pieces, keepIdx, refPartIds, separationSpeed,
            switchControlToSmaller);
        // With two pieces exactly one freed vessel comes back.
        return split.Count == 1 ? split[0] : null;
    }

    /// <summary>
    /// Split the vessel into its pieces: piece <paramref name="keepIdx"/> stays
    /// on the vessel, every other piece becomes a new vessel. Each piece keeps
    /// its reference part's world pose and the pre-split motion at its place;
    /// with two pieces, a separation speed pushes them apart along the line
    /// between their centres of mass, split by mass unless one side is anchored.
    /// Charge splits by battery capacity.
    /// </summary>
    internal static List<Vessel> SplitIntoPieces(
        WorldState state,
        Vessel vessel,
        IReadOnlyList<StructureSurgery.Piece> pieces,
        int keepIdx,
        IReadOnlyList<string> refPartIds,
        double separationSpeed = 0.0,
        bool switchControlToSmaller = false)
    {
        GridBlueprint source = vessel.Blueprint!;
        int count = pieces.Count;
        LocalFrame frame = LocalFrame.Around(vessel.State);
        var ids = new HashSet<string>[count];
        var refAngles = new double[count];
        var refCentres = new Vec2D[count];
        // Every piece's part ids and its reference part's world angle and centre are recorded from
        // the unsplit vessel, before any blueprint changes.
        for (int i = 0; i < count; i++)
        {
            ids[i] = new HashSet<string>();
            foreach (GridPart part in pieces[i].Structure.AllParts)
            {
                ids[i].Add(part.InstanceId);
            }
            refAngles[i] = PartWorldAxisAngle(vessel, refPartIds[i]);
            refCentres[i] = PortCenter(in frame, vessel, refPartIds[i]);
        }

        PreciseVec2 position = vessel.State.PrecisePosition;
        Vec2D velocity = vessel.State.Velocity;
        double angle = vessel.State.Angle;
        double angularVelocity = vessel.State.AngularVelocity;
        var kicks = new Vec2D[count];
        // Only a two-piece split with a non-zero speed gets a kick; other splits keep the
        // pre-split motion alone.
        if (count == 2 && separationSpeed != 0.0)
        {
            int other = 1 - keepIdx;
            (double keptMass, Vec2D keptCom) = SideMassComWorld(in frame, vessel, ids[keepIdx]);
            (double otherMass, Vec2D otherCom) = SideMassComWorld(in frame, vessel, ids[other]);
            Vec2D between = otherCom - keptCom;
            double length = between.Length;
            // The kick axis runs from the kept piece's centre of mass to the other's; when they
            // coincide it falls back to body (0,-1) turned by the vessel angle.
            Vec2D axis = length > 1e-9 ? between / length : RotateBodyLocalToWorld(0.0, -1.0, angle);
            double pairMass = keptMass + otherMass;
            // Speeds split by inverse mass, so momentum is kept and the relative speed equals
            // separationSpeed. Example: 1.5 m/s with kept 3000 kg and other 1000 kg gives -0.375
            // and 1.125 m/s; zero total mass gives -0.75 and 0.75.
            double keptSpeed = pairMass > 0.0 ? -separationSpeed * otherMass / pairMass : -separationSpeed * 0.5;
            double otherSpeed = pairMass > 0.0 ? separationSpeed * keptMass / pairMass : separationSpeed * 0.5;
            string? anchoredPart = AnchorResolver.HeldBy(vessel);
            // An anchored side does not move: the whole separation speed goes to the other side.
            if (anchoredPart != null)
            {
                if (ids[keepIdx].Contains(anchoredPart))
                {
                    keptSpeed = 0.0;
                    otherSpeed = separationSpeed;
                }
                else if (ids[other].Contains(anchoredPart))
                {
                    keptSpeed = -separationSpeed;
                    otherSpeed = 0.0;
                }
            }
            kicks[keepIdx] = axis * keptSpeed;
            kicks[other] = axis * otherSpeed;
        }

        double charge = vessel.State.ChargeKwh;
        var blueprints = new GridBlueprint[count];
        var capacities = new double[count];
        double capacityTotal = 0.0;
        // Each piece is flattened (freed pieces under the suffixed name) and primed, and its
        // battery capacity is added to the total.
        for (int i = 0; i < count; i++)
        {
            Assembly piece = pieces[i].Structure;
            blueprints[i] = StructureProjection.Flatten(piece, i == keepIdx ? source.Name : FreedBlueprintName(source.Name));
            AssemblyCompiler.Prime(blueprints[i], piece);
            capacities[i] = BatteryCapacity(blueprints[i]);
            capacityTotal += capacities[i];
        }

        // Rope topology and the stage list are taken before the kept vessel's blueprint changes.
        RopeTopologySnapshot topology = RopeTopologySnapshot.Capture(state, vessel, null);
        List<StageSpec> stagesBeforeSplit = vessel.Stages;
        vessel.SetBlueprint(blueprints[keepIdx], false);
        ReanchorToReference(in frame, vessel, refPartIds[keepIdx], refAngles[keepIdx], refCentres[keepIdx]);
        vessel.State.MaxChargeKwh = capacities[keepIdx];
        // Charge splits in proportion to capacity, each share capped at its own capacity. Example:
        // 12 kWh over 6 and 4 kWh gives 7.2 capped to 6 and 4.8 capped to 4; no capacity at all
        // leaves zero.
        vessel.State.ChargeKwh = capacityTotal > 0.0
            ? Math.Min(capacities[keepIdx], charge * capacities[keepIdx] / capacityTotal)
            : 0.0;
        Vec2D keptShift = vessel.State.PrecisePosition - position;
        // Velocity at the new origin: pre-split velocity plus spin at the origin's shift, plus the
        // kick.
        vessel.State.Velocity = velocity + Vec2D.SpinVelocity(angularVelocity, keptShift) + kicks[keepIdx];
        vessel.State.SasTargetAngle = vessel.State.Angle;
        vessel.State.SasTargetValid = vessel.State.SasEnabled;
        vessel.State.GrabberAnchors.Clear();

        var freed = new List<Vessel>(count - 1);
        for (int i = 0; i < count; i++)
        {
            if (i == keepIdx)
            {
                continue;
            }

            // Each freed piece starts with the old pose, velocity and settings, then takes its
            // parts' runtime state and is re-anchored like the kept vessel.
            string id = FreshUndockId(state, vessel.Id);
            var pieceState = new VesselState
            {
                PrecisePosition = position,
                Velocity = velocity,
                Angle = angle,
                AngularVelocity = angularVelocity,
                SasEnabled = vessel.State.SasEnabled,
                SasTargetValid = vessel.State.SasEnabled,
                SasTargetAngle = angle,
                CrewHealth = vessel.State.CrewHealth,
                AtmosphericEntryHeatingActive = vessel.State.AtmosphericEntryHeatingActive
            };
            var pieceVessel = new Vessel(id, vessel.PrimaryBody, pieceState, blueprints[i], false,
                FreedPieceName(pieces[i].Structure, source.Name, vessel))
            {
                HazardAlertsMuted = vessel.HazardAlertsMuted,
                Abandoned = vessel.Abandoned
            };
            pieceVessel.InheritLaunchLineage(vessel);
            // The freed piece gets a copy of the flight log and only the stages whose parts it
            // holds.
            pieceVessel.FlightLog = new List<FlightLogEntry>(vessel.FlightLog);
            pieceVessel.Stages = StageOps.FilterTo(stagesBeforeSplit, ids[i], false);
            pieceVessel.State.MaxChargeKwh = capacities[i];
            pieceVessel.State.ChargeKwh = capacityTotal > 0.0
                ? Math.Min(capacities[i], charge * capacities[i] / capacityTotal)
                : 0.0;
            // Runtime state of this piece's parts moves from the source vessel to the new one.
            VesselRuntimeState.Move(vessel.State, pieceVessel.State, ids[i]);
            ReanchorToReference(in frame, pieceVessel, refPartIds[i], refAngles[i], refCentres[i]);
            Vec2D pieceShift = pieceVessel.State.PrecisePosition - position;
            pieceVessel.State.Velocity = velocity + Vec2D.SpinVelocity(angularVelocity, pieceShift) + kicks[i];
            pieceVessel.State.SasTargetAngle = pieceVessel.State.Angle;
            pieceVessel.RebuildPhysics();
            pieceVessel.Kind = VesselKind.Player;
            state.AddVessel(pieceVessel);
            // takesControl is true for a freed piece with fewer parts than the kept one in a
            // two-way split.
            bool takesControl = count == 2 && switchControlToSmaller
                && blueprints[i].Parts.Count < blueprints[keepIdx].Parts.Count;
            VesselSplit.Record(state, vessel, pieceVessel, takesControl, false, false);
            freed.Add(pieceVessel);
        }

        vessel.Stages = StageOps.FilterTo(stagesBeforeSplit, ids[keepIdx], false);
        // Rope ends on every piece are remapped from the source vessel's id, then applied once.
        topology?.RemapTo(vessel, vessel.Id, null);
        foreach (Vessel pieceVessel in freed)
        {
            topology?.RemapTo(pieceVessel, vessel.Id, null);
        }
        topology?.Apply(state);

        Vessel? controlPiece = null;
        // The control piece is the freed one when it has fewer parts than the kept one.
        if (count == 2 && switchControlToSmaller && freed.Count == 1
            && blueprints[1 - keepIdx].Parts.Count < blueprints[keepIdx].Parts.Count)
        {
            controlPiece = freed[0];
        }

        KeepAutomationWithItsParts(vessel, freed, controlPiece);
        if (count == 2 && switchControlToSmaller && state.ActiveVesselId == vessel.Id && freed.Count == 1)
        {
            bool keptControllable = VesselKindPolicy.IsControllable(vessel);
            bool freedControllable = VesselKindPolicy.IsControllable(freed[0]);
            // Control moves to the freed piece when both or neither are controllable and it is the
            // smaller one, or when only the freed piece is controllable.
            if (keptControllable == freedControllable ? controlPiece != null : freedControllable)
            {
                state.ActiveVesselId = freed[0].Id;
            }
        }

        return freed;
    }

    /// <summary>The released piece's blueprint name: the source name with one freed suffix.</summary>
    internal static string FreedBlueprintName(string name)
    {
        string trimmed = name;
        // Repeated suffixes are stripped first, so the name gains exactly one suffix however often
        // a piece is released.
        while (trimmed.EndsWith(FreedSuffix, StringComparison.Ordinal))
        {
            trimmed = trimmed.Substring(0, trimmed.Length - FreedSuffix.Length);
        }
        return trimmed + FreedSuffix;
    }

    /// <summary>
    /// The released piece's display name: its first segment's own name, else
    /// the parent's name when it differs from the parent's id, else null.
    /// </summary>
    internal static string? FreedPieceName(Assembly piece, string parentBlueprintName, Vessel parent)
    {
        if (piece.Segments.Count > 0)
        {
            string? name = piece.Segments[0].Name;
            // A segment name that is blank or equal to the parent blueprint name does not count.
            if (!string.IsNullOrWhiteSpace(name) && name != parentBlueprintName)
            {
                return name;
            }
        }

        // A parent named only by its id gives null.
        return parent.Name != parent.Id ? parent.Name : null;
    }

    /// <summary>
    /// When the kept vessel lost control of its flight program (it is not
    /// controllable and holds none of the program's role parts), move the
    /// program and autopilot to the controllable split piece holding most
    /// role parts, preferring <paramref name="controlPiece"/> on a tie.
    /// </summary>
    private static void KeepAutomationWithItsParts(
        Vessel kept,
        List<Vessel> split,
        Vessel? controlPiece)
    {
        FlightProgram? program = kept.FlightProgram ?? (kept.Autopilot as FlightProgramRunner)?.Program;
        // Nothing moves when there is no program, the kept vessel is still controllable, or it
        // still holds any role part.
        if (program is null
            || VesselKindPolicy.IsControllable(kept)
            || RolePartsOn(kept, program) > 0)
        {
            return;
        }

        Vessel? heir = null;
        int bestRoleParts = -1;
        string? bestLowestPartId = null;
        for (int i = 0; i < split.Count; i++)
        {
            Vessel candidate = split[i];
            if (!VesselKindPolicy.IsControllable(candidate))
            {
                continue;
            }

            int roleParts = RolePartsOn(candidate, program);
            string lowestPartId = LowestPartId(candidate);
            // Best piece: most role parts; on a tie the control piece wins, otherwise the lower
            // lowest part id wins, unless the current best is already the control piece.
            bool better = roleParts > bestRoleParts
                || (roleParts == bestRoleParts
                    && (ReferenceEquals(candidate, controlPiece)
                        || (!ReferenceEquals(heir, controlPiece)
                            && string.CompareOrdinal(lowestPartId, bestLowestPartId) < 0)));
            if (!better)
            {
                continue;
            }

            heir = candidate;
            bestRoleParts = roleParts;
            bestLowestPartId = lowestPartId;
        }

        if (heir is null)
        {
            return;
        }

        IFlightAutomation? automation = kept.Autopilot;
        heir.FlightProgram = kept.FlightProgram;
        heir.FlightProgramArmed = kept.FlightProgramArmed;
        heir.Autopilot = automation;
        // The heir gets a snapshot of the kept input, or a fresh one; with no autopilot its input
        // is null.
        heir.AutopilotInput = automation is null ? null : kept.AutopilotInput?.Snapshot() ?? new ControlInput();
        (automation as IPilotFlightAutomation)?.BindVessel(heir.Id);

        // The kept vessel is left with no program or autopilot and its armed flag set to true.
        kept.FlightProgram = null;
        kept.FlightProgramArmed = true;
        kept.Autopilot = null;
        kept.AutopilotInput = null;
    }

    private static string LowestPartId(Vessel vessel)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        // Falls back to the vessel id when there are no parts.
        if (blueprint is null || blueprint.Parts == null || blueprint.Parts.Count == 0)
        {
            return vessel.Id;
        }

        string lowest = blueprint.Parts[0].InstanceId;
        for (int i = 1; i < blueprint.Parts.Count; i++)
        {
            string id = blueprint.Parts[i].InstanceId;
            if (string.CompareOrdinal(id, lowest) < 0)
            {
                lowest = id;
            }
        }
        return lowest;
    }

    private static int RolePartsOn(Vessel vessel, FlightProgram program)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint is null)
        {
            return 0;
        }

        int count = 0;
        // Counts each listed id found in the blueprint; an id listed in two roles counts twice.
        for (int role = 0; role < program.Roles.Count; role++)
        {
            IReadOnlyList<string> ids = program.Roles[role].PartInstanceIds;
            for (int i = 0; i < ids.Count; i++)
            {
                if (blueprint.ByInstanceId(ids[i]) != null)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>A fresh id for a released piece.</summary>
    private static string FreshUndockId(WorldState state, string sourceId)
    {
        // A spawn-id source, when present, decides the id.
        if (state.SpawnIds is { } spawnIds)
        {
            return spawnIds.Next("");
        }

        // Without a spawn-id source, derive a deterministic unused id.
        string baseId = FormattableString.Invariant($"{DerivedVesselId.Stem(sourceId)}-u{state.SimTime:0}");
        // The fallback is the source's stem plus -u and the sim time rounded to a whole number,
        // with -1, -2 and so on on a clash. Example: SimTime 125.4 gives a base ending -u125, then
        // -u125-1.
        if (!state.IsVesselIdInUse(baseId))
        {
            return baseId;
        }

        int suffix = 1;
        string candidate;
        do
        {
            candidate = $"{baseId}-{suffix++}";
        } while (state.IsVesselIdInUse(candidate));
        return candidate;
    }

    private static HashSet<string> IdSet(IReadOnlyList<GridPart> parts)
    {
        // Instance ids of the given parts; duplicates collapse.
        var ids = new HashSet<string>();
        foreach (GridPart part in parts)
        {
            ids.Add(part.InstanceId);
        }
        return ids;
    }

    /// <summary>
    /// Fuel map restricted to the given parts.
    /// </summary>
    private static Dictionary<string, double> FuelSubset(
        IReadOnlyDictionary<string, double> fuel,
        HashSet<string> ids)
    {
        // Entries for parts outside ids are left out.
        var result = new Dictionary<string, double>();
        foreach (var (partId, mass) in fuel)
        {
            if (ids.Contains(partId))
            {
                result[partId] = mass;
            }
        }
        return result;
    }

    /// <summary>
    /// Charge capacity of a blueprint's powered parts.
    /// </summary>
    private static double BatteryCapacity(GridBlueprint bp)
    {
        double capacity = 0.0;
        foreach (GridPart part in bp.Parts)
        {
            // Parts whose definition does not resolve add nothing.
            PartDef? def = PartCatalog.Resolve(part);
            if (def != null)
            {
                capacity += GarleZa.Core.Rocket.BatteryNetwork.EffectiveMaxChargeKwh(part, def);
            }
        }
        return capacity;
    }

    /// <summary>
    /// Put a named part back where it was: first the vessel turns so the
    /// part's world axis angle matches <paramref name="refAngleBefore"/>, then
    /// it moves so the part's centre lands on <paramref name="refCentreBefore"/>.
    /// </summary>
    internal static void ReanchorToReference(
        in LocalFrame frame,
        Vessel vessel,
        string partId,
        double refAngleBefore,
        Vec2D refCentreBefore)
    {
        // Rotation first, then translation: turning the vessel moves the part's centre, so the
        // offset is measured after the turn.
        double actualAngle = PartWorldAxisAngle(vessel, partId);
        double angleCorrection = Angles.WrapPi(refAngleBefore - actualAngle);
        vessel.State.Angle += angleCorrection;
        Vec2D refCentreAfter = PortCenter(
            in frame,
            vessel,
            partId);
        vessel.State.MoveBy(refCentreBefore - refCentreAfter);
    }

    /// <summary>
    /// Mass and mass-weighted world centre of the given parts at the vessel's
    /// current pose; the vessel origin when they weigh nothing.
    /// </summary>
    private static (double Mass, Vec2D ComWorld) SideMassComWorld(
        in LocalFrame frame,
        Vessel vessel,
        HashSet<string> ids)
    {
        Vec2D vesselPos = frame.Position(vessel.State);
        VesselPoseSnapshot snapshot = VesselPoseSnapshot.For(vessel);
        double cos = Math.Cos(vessel.State.Angle);
        double sin = Math.Sin(vessel.State.Angle);
        double totalMass = 0.0;
        Vec2D weighted = Vec2D.Zero;

        // Parts outside ids or without a definition are skipped; each part's mass weights its
        // posed centre of mass in world.
        foreach (GridPart part in vessel.Structure.AllParts)
        {
            if (!ids.Contains(part.InstanceId))
            {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(part);
            if (def is null)
            {
                continue;
            }

            double li = VesselPoseSnapshot.PartMass(vessel, part, def);
            var local = snapshot.PartComBodyLocal(part, def);
            var world = vesselPos + local.Rotated(cos, sin);
            totalMass += li;
            weighted += world * li;
        }

        return (totalMass, totalMass > 0
            ? weighted / totalMass
            : vesselPos);
    }

    /// <summary>
    /// Midpoint of the physics bounding box in blueprint coordinates.
    /// </summary>
    private static (double X, double Y) Centre(GridBlueprintPhysics phys) =>
        ((phys.BboxMin.Item1 + phys.BboxMax.Item1) * 0.5,
         (phys.BboxMin.Item2 + phys.BboxMax.Item2) * 0.5);

    /// <summary>Blueprint-space offset (y down) to world offset.</summary>
    private static Vec2D RotateBlueprintOffsetToWorld(
        double blueprintDx,
        double blueprintDy,
        double angle) => RotateBodyLocalToWorld(blueprintDx, -blueprintDy, angle);

    /// <summary>
    /// Velocity of the point at <paramref name="offset"/> from a body origin
    /// moving at <paramref name="bboxVelocity"/> and spinning at
    /// <paramref name="omega"/>.
    /// </summary>
    private static Vec2D VelocityAtOffset(
        Vec2D bboxVelocity,
        double omega,
        Vec2D offset) => new(
            bboxVelocity.X - omega * offset.Y,
            bboxVelocity.Y + omega * offset.X);

    /// <summary>
    /// Bbox-origin velocity of a body spinning at <paramref name="omega"/> about
    /// its CoM, which sits <paramref name="comOffsetFromBbox"/> from its origin.
    /// </summary>
    private static Vec2D BboxVelocityFromCom(
        Vec2D comVelocity,
        double omega,
        Vec2D comOffsetFromBbox) => new(
            comVelocity.X + omega * comOffsetFromBbox.Y,
            comVelocity.Y - omega * comOffsetFromBbox.X);

    private static Vec2D RotateBodyLocalVecToWorld(Vec2D local, double angle) =>
        RotateBodyLocalToWorld(local.X, local.Y, angle);

    /// <summary>
    /// Vessel-body-local vector to world (vessel <c>Angle</c> only).
    /// </summary>
    private static Vec2D RotateBodyLocalToWorld(double localX, double localY, double angle)
    {
        return new Vec2D(localX, localY).Rotated(angle);
    }

    /// <summary>
    /// A part's rest centre relative to <paramref name="bboxCentre"/>, with the
    /// blueprint's y-down flipped to body y-up.
    /// </summary>
    private static Vec2D RestCentreBodyLocal(
        GridPart part,
        PartDef def,
        (double Width, double Height) bboxCentre)
    {
        // Rotation swap as elsewhere; the cell centre is origin plus half the cell, then y is
        // negated to go from y-down to y-up.
        bool swap = (part.Rotation & 1) == 1;
        (double w, double h) = PartOrientation.EffectiveMetres(def, part);
        double cellW = swap ? h : w;
        double cellH = swap ? w : h;
        double nodeLeft = part.OriginXMetres + (cellW * 0.5);
        double nodeTopYDown = part.OriginYMetres + (cellH * 0.5);
        return new Vec2D(nodeLeft - bboxCentre.Width, -(nodeTopYDown - bboxCentre.Height));
    }

    /// <summary>
    /// World-frame outward direction of a port's base face under the vessel's
    /// current pose.
    /// </summary>
    private static Vec2D PortFaceWorld(
        Vessel vessel,
        string portId)
    {
        // The part must exist in the blueprint; the face chain matches CollectPorts.
        GridBlueprint bp = vessel.Blueprint!;
        GridPart part = bp.ByInstanceId(portId)!;
        int baseFace = PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, 0);
        Vec2D local = VesselPoseSnapshot.For(vessel).TransformBodyDirection(portId,
            BlueprintDirBody(baseFace));
        return BodyDirToWorld(local, vessel.State.Angle);
    }

    /// <summary>
    /// World angle of a part's +x body axis: vessel <c>Angle</c> composed with
    /// the part's posed direction.
    /// </summary>
    internal static double PartWorldAxisAngle(
        Vessel vessel,
        string partId)
    {
        // The part's body +x after its joint pose, as an angle, added to the vessel angle.
        Vec2D axis = VesselPoseSnapshot.For(vessel).TransformBodyDirection(partId, new Vec2D(1, 0));
        return vessel.State.Angle + Math.Atan2(axis.Y, axis.X);
    }

    /// <summary>
    /// World centre of a port part: the vessel's frame position plus
    /// <see cref="PortOffsetWorld"/>.
    /// </summary>
    internal static Vec2D PortCenter(
        in LocalFrame frame,
        Vessel vessel,
        string portId)
    {
        // The port part must exist and resolve, as the null-forgiving reads in PortOffsetWorld
        // assume.
        Vec2D rest = PortOffsetWorld(vessel, portId);
        return frame.Position(vessel.State) + rest;
    }

    /// <summary>
    /// World offset of a part's posed rest centre from the vessel's origin, at
    /// the current pose.
    /// </summary>
    internal static Vec2D PortOffsetWorld(
        Vessel vessel,
        string portId)
    {
        GridBlueprint bp = vessel.Blueprint!;
        GridPart part = bp.ByInstanceId(portId)!;
        PartDef def = PartCatalog.Resolve(part)!;
        // Rest centre in body space, through the joint pose, then turned by the vessel angle; no
        // frame origin is added.
        Vec2D centreBody = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);
        VesselPoseSnapshot snapshot = VesselPoseSnapshot.For(vessel);
        Vec2D centreLocal = snapshot.TransformBodyPoint(part.InstanceId, centreBody);
        return RotateBodyLocalToWorld(centreLocal.X, centreLocal.Y, vessel.State.Angle);
    }

    /// <summary>
    /// Pose the guest flush against the host: turn it so its port faces the
    /// host's port head-on, then place its port one mate gap (half the sum of
    /// the two ports' normal extents) out along the host port's normal.
    /// </summary>
    private static void FlushMateGuestPose(
        Vessel host,
        string hostPortId,
        int hostSideDir,
        Vessel guest,
        string guestPortId,
        int guestSideDir)
    {
        // The fallbacks point the two normals opposite ways, (0,-1) for the host and (0,1) for the
        // guest.
        Vec2D hostNormal = NormalizedOr(
            PortSideWorldDir(host, hostPortId, hostSideDir),
            new Vec2D(0, -1));
        Vec2D guestNormal = NormalizedOr(
            PortSideWorldDir(guest, guestPortId, guestSideDir),
            new Vec2D(0, 1));
        var awayB = new Vec2D(-hostNormal.X, -hostNormal.Y);

        // Signed angle from the guest normal to the reverse of the host normal, via atan2 of cross
        // and dot; turning by it puts the two faces head-on.
        double rotation = Math.Atan2(
            (guestNormal.X * awayB.Y) - (guestNormal.Y * awayB.X),
            (guestNormal.X * awayB.X) + (guestNormal.Y * awayB.Y));

        // The guest origin relative to its port, turned with the guest.
        Vec2D offsetFromAnchor = -PortOffsetWorld(guest, guestPortId);
        double c = Math.Cos(rotation);
        double s = Math.Sin(rotation);
        // The origin offset is turned by the same angle, matching where the guest origin sits
        // relative to its port after the turn.
        Vec2D rotOffset = offsetFromAnchor.Rotated(c, s);

        guest.State.Angle = Angles.WrapPi(guest.State.Angle + rotation);
        // Flush gap: half the sum of the two normal extents. Example: 0.4 and 0.2 m put the port
        // centres 0.3 m apart along the host normal.
        double touchNormal = (PortNormalExtentMetres(host, hostPortId, hostSideDir)
            + PortNormalExtentMetres(guest, guestPortId, guestSideDir)) * 0.5;
        Vec2D flushed = PortOffsetWorld(host, hostPortId)
            + (hostNormal * touchNormal) + rotOffset;
        // The guest origin is set relative to the host's precise position; its velocity is left
        // unchanged.
        guest.State.PrecisePosition = host.State.PrecisePosition + flushed;
    }

    /// <summary>
    /// Concatenate two flight logs into host's, ordered by <c>SimTime</c>; the
    /// append order breaks ties.
    /// </summary>
    internal static void MergeFlightLogs(
        List<FlightLogEntry> host,
        List<FlightLogEntry> guest)
    {
        host.AddRange(guest);
        // Each entry carries its append index, so at equal time host entries stay before guest
        // ones; Array.Sort itself is not stable.
        var indexed = new (FlightLogEntry Entry, int Order)[host.Count];
        for (int i = 0; i < indexed.Length; i++)
        {
            indexed[i] = (host[i], i);
        }

        Array.Sort(indexed, (a, b) =>
        {
            int byTime = a.Entry.SimTime.CompareTo(b.Entry.SimTime);
            return byTime != 0 ? byTime : a.Order.CompareTo(b.Order);
        });
        for (int i = 0; i < indexed.Length; i++)
        {
            host[i] = indexed[i].Entry;
        }
    }

    /// <summary>
    /// Sort the group holding the tapped port first, the rest by lowest part id.
    /// </summary>
    internal static void OrderTappedSideFirst(
        List<HashSet<string>> groups,
        string portInstanceId)
    {
        groups.Sort((a, b) =>
        {
            // t is negative when a holds the port and b does not, which sorts a first.
            int t = (b.Contains(portInstanceId) ? 1 : 0)
                    - (a.Contains(portInstanceId) ? 1 : 0);
            return t != 0 ? t : PartIdOrder.CompareLowest(a, b);
        });
    }

    /// <summary>
    /// The nearest facing port on another chunk of the same vessel within the
    /// capture window, and the dock or capture bond between the two chunks.
    /// Returns the bond and the partner port, else <c>null</c>.
    /// </summary>
    private static (StructureBond Bond, string Partner)? TwinBondOf(
        Vessel vessel,
        Assembly structure,
        string portInstanceId)
    {
        int chunk = structure.SegmentOf(portInstanceId);
        if (chunk < 0)
        {
            return null;
        }

        LocalFrame frame = LocalFrame.Around(vessel.State);
        // Ports are collected for the whole vessel; the subject is the tapped port if it is still
        // collected.
        var ports = PortsOf(vessel, in frame);
        DockPortPose? subject = null;
        foreach (DockPortPose port in ports)
        {
            if (port.Id == portInstanceId)
            {
                subject = port;
            }
        }

        if (subject is not DockPortPose subjectPort)
        {
            return null;
        }

        // wall holds the distance of the best partner so far; only closer facing ports on other
        // chunks inside the capture window replace it.
        double alignCos = Math.Cos(DockAlignmentToleranceRad);
        double wall = double.PositiveInfinity;
        DockPortPose? bestOther = null;
        foreach (DockPortPose candidate in ports)
        {
            if (candidate.Id == portInstanceId || structure.SegmentOf(candidate.Id) == chunk)
            {
                continue;
            }

            double distance = (candidate.World - subjectPort.World).Length;
            if (distance >= wall || !PortsFacing(subjectPort, candidate, alignCos))
            {
                continue;
            }

            PortTouchInfo window = PortTouchWindow(
                vessel,
                subjectPort,
                DockSideFacing(vessel, subjectPort, vessel, candidate.World),
                vessel,
                candidate,
                DockSideFacing(vessel, candidate, vessel, subjectPort.World));
            // The contact-capture limits are checked here without the face-first condition.
            if (window.NormalDistance <= window.CaptureNormalLimit
                && window.LateralDistance <= window.CaptureLateralLimit)
            {
                wall = distance;
                bestOther = candidate;
            }
        }

        if (bestOther is not DockPortPose other)
        {
            return null;
        }

        int otherChunk = structure.SegmentOf(other.Id);
        // The partner counts only if a dock or capture bond links the two chunks.
        return BondBetweenChunks(structure, chunk, otherChunk, null) is StructureBond bond
            ? (bond, other.Id)
            : null;
    }

    /// <summary>
    /// Remove the bond and every other dock or capture bond between the same
    /// two chunks; returns the two connected pieces, else null when no other
    /// bond was removed or the structure does not fall into two pieces.
    /// </summary>
    private static IReadOnlyList<StructureSurgery.Piece>? DetachWithParallelBonds(
        Assembly structure,
        StructureBond bond,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        int parent = structure.SegmentOf(bond.ParentPartId);
        int child = structure.SegmentOf(bond.ChildPartId);
        // Both ends must sit in existing, different chunks.
        if (parent < 0 || child < 0 || parent == child)
        {
            return null;
        }

        Assembly scratch = StructureSurgery.RemoveBond(structure, bond.Id);
        bool removedRetainedBond = false;
        // Every other dock or capture bond between the two chunks is removed one at a time until
        // none is left.
        for (; ; )
        {
            StructureBond? retained = BondBetweenChunks(scratch, parent, child, bond.Id);
            if (retained == null)
            {
                break;
            }

            scratch = StructureSurgery.RemoveBond(scratch, retained.Id);
            removedRetainedBond = true;
        }

        // If no other bond linked the chunks, this adds nothing to the plain detach.
        if (!removedRetainedBond)
        {
            return null;
        }

        // Pieces are posed from the unmodified structure's joint pose.
        AssemblyPose pose = AssemblyPose.Compute(structure, jointAngles);
        IReadOnlyList<StructureSurgery.Piece> pieces
            = StructureSurgery.PartitionConnected(scratch, pose.SegmentTransforms);
        return pieces.Count == 2 ? pieces : null;
    }

    /// <summary>Dock or capture bond between two chunks (either direction), else null.</summary>
    private static StructureBond? BondBetweenChunks(
        Assembly structure,
        int chunkA,
        int chunkB,
        string? excludeId)
    {
        foreach (StructureBond bond in structure.Bonds)
        {
            bool latch = bond.Kind switch
            {
                BondKind.Dock or BondKind.Capture => true,
                _ => false
            };
            if (!latch || bond.Id == excludeId)
            {
                continue;
            }

            int parent = structure.SegmentOf(bond.ParentPartId);
            int child = structure.SegmentOf(bond.ChildPartId);
            // Either direction counts; the first match in bond order is returned.
            if (parent == chunkA && child == chunkB || parent == chunkB && child == chunkA)
            {
                return bond;
            }
        }

        return null;
    }

    internal sealed class Workspace
    {
        internal void ForgetVessel(string id)
        {
            // Keys are gathered first and removed afterwards, since removing from a dictionary
            // while enumerating its keys throws.
            _staleDebugKeys.Clear();
            foreach (DebugKey key in DebugLast.Keys)
            {
                if (key.VesselA == id || key.VesselB == id)
                {
                    _staleDebugKeys.Add(key);
                }
            }

            foreach (DebugKey key in _staleDebugKeys)
            {
                DebugLast.Remove(key);
            }

            _staleDebugKeys.Clear();
        }

        /// <summary>
        /// Scan lists, sort state and the consumed-vessel set are cleared each tick; DebugLast
        /// keeps its stamps across ticks.
        /// </summary>
        internal readonly List<DockCandidate> Candidates = new();
        internal readonly List<DockCandidate> SortScratch = new();
        internal readonly CoherentSort.Order SortedLastPass = new();
        internal readonly HashSet<Vessel> Removed = new();
        internal readonly Dictionary<DebugKey, double> DebugLast = new();
        private readonly List<DebugKey> _staleDebugKeys = new();
    }

    /// <summary>
    /// Per-vessel scratch for PortsOf, rewritten on each call.
    /// </summary>
    internal sealed class PortWorkspace
    {
        internal readonly List<DockPortPose> Ports = new();
    }

    /// <summary>
    /// Reason plus both vessel ids, stored lower id first by BeginDockDebug.
    /// </summary>
    internal readonly record struct DebugKey(string Reason, string VesselA, string VesselB);

    private readonly record struct PortTouchInfo(
        double NormalDistance,
        double LateralDistance,
        double NormalLimit,
        double LateralLimit,
        double CaptureNormalLimit,
        double CaptureLateralLimit,
        double MateGap,
        double CoaxialLateralBypass)
    {
        /// <summary>
        /// Face-first when the offset is at least as much along the axis as across it, or the
        /// lateral offset is within the coaxial bypass. Example: normal 0.3 and lateral 0.4 fail
        /// the first test but pass with a 0.45 bypass.
        /// </summary>
        public bool FaceFirst
            => NormalDistance >= LateralDistance
            || LateralDistance <= CoaxialLateralBypass;

        /// <summary>
        /// A strict touch needs face-first and both strict limits.
        /// </summary>
        public bool Touches
            => FaceFirst && NormalDistance <= NormalLimit
               && LateralDistance <= LateralLimit;

        /// <summary>
        /// Contact capture uses the widened limits with the same face-first rule.
        /// </summary>
        public bool ContactCaptures
            => FaceFirst && NormalDistance <= CaptureNormalLimit
               && LateralDistance <= CaptureLateralLimit;
    }

    private readonly struct DockSweepOrder : CoherentSort.IOrder<DockCandidate>
    {
        public int Compare(in DockCandidate x, in DockCandidate y)
        {
            // Ascending left edge, ties by ordinal vessel id.
            int ascending = x.MinX.CompareTo(y.MinX);
            return ascending == 0 ? string.CompareOrdinal(x.Vessel.Id, y.Vessel.Id) : ascending;
        }
    }

    internal readonly record struct DockCandidate : IVesselCandidate
    {
        public DockCandidate(Vessel Vessel, int DockingPortCount, double BoundingRadius, double Slack)
        {
            this.Vessel = Vessel;
            this.DockingPortCount = DockingPortCount;
            this.BoundingRadius = BoundingRadius;
            this.Slack = Slack;
            // MinX is the left edge of the padded extent and X the centre, both fixed at
            // construction.
            MinX = Vessel.State.Position.X - BoundingRadius - Slack;
            X = Vessel.State.Position.X;
        }

        public Vessel Vessel { get; init; }
        public int DockingPortCount { get; init; }
        public double BoundingRadius { get; init; }
        public double Slack { get; init; }
        public double MinX { get; }
        public double X { get; }
    }

    /// <summary>
    /// One port's measured state in the caller's frame; Occupied is set afterwards by MarkOccupied
    /// through with-copies.
    /// </summary>
    internal readonly record struct DockPortPose(
        string Id,
        Vec2D World,
        Vec2D WorldVelocity,
        int BaseFaceDir,
        Vec2D FaceAxisWorld,
        double TouchReachMetres,
        bool Occupied = false);
}
