/*
 * Finds, for each non-fairing part, the fairing shell that encloses it, and separately which
 * enclosed parts stick out through their fairing's visible outline. Compute works per assembly
 * segment and merges the results. ComputeChunk sweeps each part's rectangle upward through a stack
 * of shells wide enough to contain it, and retries along X for sideways shells.
 * ComputePokingThrough starts from that enclosure map and probes four inset corners of each
 * enclosed part against the authored collider polygons of fairings on the same frame. Each result
 * comes through its own BlueprintMemo, and the poke test reads EnclosingFairingIds first.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class FairingEnclosure
{
    private static readonly BlueprintMemo<IReadOnlyDictionary<string, string>> Cache = new(Compute);
    /// <summary>
    /// Shared empty map returned when no part is enclosed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    public static IReadOnlyDictionary<string, string> EnclosingFairingIds(GridBlueprint blueprint) => Cache.Get(blueprint);

    public static bool IsEnclosed(GridBlueprint blueprint, string instanceId)
        => EnclosingFairingIds(blueprint).ContainsKey(instanceId);

    /// <summary>
    /// Returns null when the part is not enclosed or the id is unknown.
    /// </summary>
    public static string? EnclosingFairingId(GridBlueprint blueprint, string instanceId)
    {
        EnclosingFairingIds(blueprint).TryGetValue(instanceId, out string? fairingId);
        return fairingId;
    }

    public static bool PokesThroughShell(GridBlueprint blueprint, string instanceId)
        => PokingCache.Get(blueprint).Contains(instanceId);

    private const double PokeThroughToleranceMetres = 0.05;
    private static readonly BlueprintMemo<IReadOnlySet<string>> PokingCache = new(ComputePokingThrough);
    private static readonly IReadOnlySet<string> NoneSet = new HashSet<string>();

    /// <summary>
    /// Only parts that are already enclosed are checked, so an empty enclosure map returns NoneSet
    /// at once.
    /// </summary>
    private static IReadOnlySet<string> ComputePokingThrough(GridBlueprint blueprint)
    {
        IReadOnlyDictionary<string, string> enclosed = EnclosingFairingIds(blueprint);
        if (enclosed.Count == 0)
        {
            return NoneSet;
        }

        Dictionary<string, TankTaper> tapers = FairingVisualTaperResolver.Resolve(blueprint);
        var fairings = new List<(GridPart Part, FairingHalves.CellRect Rect, Vec2D[][]? Hull)>();
        foreach (GridPart p in blueprint.Parts)
        {
            if (p.FairingSpent)
            {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(p);
            if (def == null || def.Category != PartCategory.Fairing)
            {
                continue;
            }

            Vec2D[][]? hull = null;
            // Cargo bays and tapered fairings get no hull, so their plain rectangle serves as
            // their shape and any corner inside it counts as hidden.
            if (!p.FairingIsCargoBay && !tapers.ContainsKey(p.InstanceId))
            {
                (long frameWidthCells, long frameHeightCells) = PartOrientation.CellSize(p, def);
                hull = PartFootprint.AuthoredColliderPolygons(def, p, frameWidthCells, frameHeightCells);
            }

            fairings.Add((p, FairingHalves.RectOf(p, def), hull));
        }

        HashSet<string>? poking = null;
        // Corners are probed this far inside the payload rather than on its edges.
        const double probeInset = 0.25;
        foreach (string payloadId in enclosed.Keys)
        {
            GridPart? payload = blueprint.ByInstanceId(payloadId);
            if (payload == null)
            {
                continue;
            }

            PartDef? payloadDef = PartCatalog.Resolve(payload);
            if (payloadDef == null)
            {
                continue;
            }

            FairingHalves.CellRect r = FairingHalves.RectOf(payload, payloadDef);
            // The inset is capped at half the payload's size; a payload 0.3 wide gets an inset of
            // 0.15, so left and right both fall on its centre line.
            double insetX = Math.Min(probeInset, (r.X1 - r.X0) * 0.5);
            double insetY = Math.Min(probeInset, (r.Y1 - r.Y0) * 0.5);
            double left = r.X0 + insetX;
            double right = r.X1 - insetX;
            double bottom = r.Y0 + insetY;
            double top = r.Y1 - insetY;
            // A payload counts as poking through if any one of its four probe corners is not
            // hidden.
            if (Hidden(new Vec2D(left, bottom), payload.FrameId, fairings) &&
                Hidden(new Vec2D(right, bottom), payload.FrameId, fairings) &&
                Hidden(new Vec2D(right, top), payload.FrameId, fairings) &&
                Hidden(new Vec2D(left, top), payload.FrameId, fairings))
            {
                continue;
            }

            (poking ??= new HashSet<string>()).Add(payloadId);
        }

        return poking ?? NoneSet;
    }

    /// <summary>
    /// Decides whether one corner is behind a fairing on the same frame. A corner outside every
    /// fairing rectangle of that frame is treated as hidden. Only a corner that lies inside some
    /// rectangle, but is accepted by none of the matching fairings, returns false.
    /// </summary>
    private static bool Hidden(Vec2D corner, string frameId, List<(GridPart Part, FairingHalves.CellRect Rect, Vec2D[][]? Hull)> fairings)
    {
        const double tol = 0.0001;
        bool inEnvelope = false;
        foreach ((GridPart part, FairingHalves.CellRect r, Vec2D[][]? hull) in fairings)
        {
            if (!string.Equals(part.FrameId, frameId, System.StringComparison.Ordinal))
            {
                continue;
            }

            // The rectangle test allows the same 0.0001 slack outward, so a corner lying on a
            // fairing's edge still falls inside its envelope.
            if (corner.X < r.X0 - tol || corner.X > r.X1 + tol ||
                corner.Y < r.Y0 - tol || corner.Y > r.Y1 + tol)
            {
                continue;
            }

            inEnvelope = true;
            if (hull == null)
            {
                return true;
            }

            foreach (Vec2D[] poly in hull)
            {
                if (PartFootprint.ContainsPoint(poly, corner))
                {
                    return true;
                }
            }
        }

        // Reached when no matching fairing accepted the corner; the corner is hidden only if none
        // of those fairings had it in its rectangle.
        return !inEnvelope;
    }

    private static IReadOnlyDictionary<string, string> Compute(GridBlueprint blueprint)
    {
        Assembly assembly = AssemblyCompiler.Compile(blueprint);
        Dictionary<string, TankTaper> tapers = FairingVisualTaperResolver.Resolve(blueprint);

        // As in the cover test, a later segment's entry replaces an earlier one for the same
        // instance id.
        if (assembly.Segments.Count > 1)
        {
            Dictionary<string, string>? union = null;
            foreach (GridBlueprint segment in assembly.Segments)
            {
                IReadOnlyDictionary<string, string> part = ComputeChunk(segment, tapers);
                if (part.Count == 0)
                {
                    continue;
                }

                union ??= new Dictionary<string, string>();
                foreach ((string instanceId, string fairingId) in part)
                {
                    union[instanceId] = fairingId;
                }
            }

            return union ?? Empty;
        }

        return ComputeChunk(blueprint, tapers);
    }

    private static IReadOnlyDictionary<string, string> ComputeChunk(
        GridBlueprint blueprint, IReadOnlyDictionary<string, TankTaper> tapers)
    {
        var shells = new List<FairingHalves.ShellRect>();
        FairingHalves.CollectShellRects(blueprint.Parts, shells, tapers);
        if (shells.Count == 0)
        {
            return Empty;
        }

        // Each shell is kept with its instance id, its bounds and whether it is a cargo bay; Sweep
        // prefers cargo bays as the enclosing id.
        var shellBounds = new List<(string Id, PartBounds Bounds, bool CanDetach)>(shells.Count);
        List<(string Id, PartBounds Bounds, bool CanDetach)>? sidewaysShellBounds = null;
        foreach (FairingHalves.ShellRect shell in shells)
        {
            FairingHalves.CellRect r = shell.Rect;
            var bounds = new PartBounds(r.X0, r.Y0, r.X1, r.Y1);
            shellBounds.Add((shell.Wall.InstanceId, bounds, shell.IsCargoBay));
            // Sideways shells are also stored transposed, so the same upward sweep can run along
            // X.
            if (shell.Sideways)
            {
                (sidewaysShellBounds ??= new()).Add((shell.Wall.InstanceId, bounds.Transposed, shell.IsCargoBay));
            }
        }

        var result = new Dictionary<string, string>();
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def == null || def.Category == PartCategory.Fairing || part.AboveFairings)
            {
                continue;
            }

            // If the blueprint lists an instance id twice, the first part with that id keeps its
            // result.
            if (result.ContainsKey(part.InstanceId))
            {
                continue;
            }

            PartBounds b = BoundsOf(part, def);
            string? enclosingId = Sweep(b, shellBounds);
            // Only when no upright stack encloses the part is its transposed rectangle swept
            // through the transposed sideways shells.
            if (enclosingId == null && sidewaysShellBounds != null)
            {
                enclosingId = Sweep(b.Transposed, sidewaysShellBounds);
            }

            if (enclosingId != null)
            {
                result[part.InstanceId] = enclosingId;
            }
        }

        return result.Count == 0 ? Empty : result;
    }

    /// <summary>
    /// Climbs from the part's bottom. Any shell whose X range contains the part's and whose Y range
    /// covers the current height lifts y to that shell's top. The loop ends when y reaches the
    /// part's top or a pass finds nothing. Example: for a part spanning Y 0 to 3, shell A at Y 0 to
    /// 2 lifts y to 2 and sets plugId to A; cargo bay B at Y 2 to 4 then lifts y to 4 and replaces
    /// it, so B is returned.
    /// </summary>
    private static string? Sweep(PartBounds b, List<(string Id, PartBounds Bounds, bool CanDetach)> fairings)
    {
        const double Tol = 0.0001;

        double y = b.Y0;
        string? plugId = null;
        bool stock = false;
        bool progressed = true;
        while (y < b.Y1 - Tol && progressed)
        {
            progressed = false;
            foreach (var shell in fairings)
            {
                // Requiring Y1 > y + Tol means every match raises y, so the loop cannot stall on
                // the same shell.
                if (b.X0 >= shell.Bounds.X0 - Tol && b.X1 <= shell.Bounds.X1 + Tol &&
                    shell.Bounds.Y0 <= y + Tol && shell.Bounds.Y1 > y + Tol)
                {
                    // The first shell found is kept unless a cargo-bay shell comes later and
                    // replaces it; once a cargo bay is chosen, the id no longer changes.
                    if (plugId == null || (shell.CanDetach && !stock))
                    {
                        plugId = shell.Id;
                        stock = shell.CanDetach;
                    }

                    y = shell.Bounds.Y1;
                    progressed = true;
                }
            }
        }

        // A stack that stops below the part's top encloses nothing, even if some shells matched.
        return y >= b.Y1 - Tol ? plugId : null;
    }

    private static PartBounds BoundsOf(GridPart p, PartDef def)
    {
        FairingHalves.CellRect r = FairingHalves.RectOf(p, def);
        return new PartBounds(r.X0, r.Y0, r.X1, r.Y1);
    }

    private readonly record struct PartBounds(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// Swaps the X and Y axes, turning a horizontal extent into a vertical one for the upward
        /// sweep.
        /// </summary>
        public PartBounds Transposed => new(Y0, X0, Y1, X1);
    }
}
