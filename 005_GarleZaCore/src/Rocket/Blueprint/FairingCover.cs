/*
 * Decides which non-fairing parts are fully hidden behind fairing shells and, for each such part,
 * which cargo-bay walls overlap it. Compute splits the blueprint into assembly segments when there
 * is more than one and merges their results. ComputeChunk gathers shell rectangles and fairing
 * halves, then tests each candidate part's rectangle against the shells that overlap it. Covers
 * does the geometric test by slicing the part into horizontal bands and checking that each band is
 * spanned from left to right. Results are fetched through a BlueprintMemo built over Compute.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class FairingCover
{
    /// <summary>
    /// Slack used in every edge comparison, so shells that only touch a part's edge do not count as
    /// overlapping it, and gaps or slivers thinner than this are ignored.
    /// </summary>
    private const double Tol = 0.0001;

    /// <summary>
    /// Maps each covered part's instance id to the instance ids of the cargo-bay walls overlapping
    /// it; an empty list means no cargo-bay shell overlaps that part.
    /// </summary>
    private static readonly BlueprintMemo<IReadOnlyDictionary<string, IReadOnlyList<string>>> Cache = new(Compute);
    /// <summary>
    /// Shared empty result for blueprints or segments in which no part is covered.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Empty = new Dictionary<string, IReadOnlyList<string>>();

    public static IReadOnlyDictionary<string, IReadOnlyList<string>> CoveredParts(GridBlueprint blueprint) => Cache.Get(blueprint);

    public static bool IsCovered(GridBlueprint blueprint, string instanceId) => CoveredParts(blueprint).ContainsKey(instanceId);

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Compute(GridBlueprint blueprint)
    {
        Assembly assembly = AssemblyCompiler.Compile(blueprint);
        Dictionary<string, TankTaper> tapers = FairingVisualTaperResolver.Resolve(blueprint);

        // With several segments, each one is processed on its own; if an instance id appears in
        // more than one segment, the later segment's entry replaces the earlier one.
        if (assembly.Segments.Count > 1)
        {
            Dictionary<string, IReadOnlyList<string>>? union = null;
            foreach (GridBlueprint segment in assembly.Segments)
            {
                IReadOnlyDictionary<string, IReadOnlyList<string>> part = ComputeChunk(segment, tapers);
                if (part.Count == 0)
                {
                    continue;
                }

                union ??= new Dictionary<string, IReadOnlyList<string>>();
                foreach ((string instanceId, IReadOnlyList<string> detachIds) in part)
                {
                    union[instanceId] = detachIds;
                }
            }

            return union ?? Empty;
        }

        return ComputeChunk(blueprint, tapers);
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ComputeChunk(
        GridBlueprint blueprint, IReadOnlyDictionary<string, TankTaper> tapers)
    {
        var shells = new List<FairingHalves.ShellRect>();
        FairingHalves.CollectShellRects(blueprint.Parts, shells, tapers);
        foreach (GridPart p in blueprint.Parts)
        {
            // Spent halves are skipped, and warped or tapered halves are skipped too unless they
            // are cargo bays.
            if (p.FairingSpent || ((p.Warped || tapers.ContainsKey(p.InstanceId)) && !p.FairingIsCargoBay))
            {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(p);
            if (def != null && FairingHalves.IsHalf(def))
            {
                // Each remaining half becomes a shell rectangle; an odd Rotation sets the last
                // flag.
                shells.Add(new FairingHalves.ShellRect(p, FairingHalves.RectOf(p, def), p.FairingIsCargoBay, (p.Rotation & 1) == 1));
            }
        }

        if (shells.Count == 0)
        {
            return Empty;
        }

        Dictionary<string, IReadOnlyList<string>>? result = null;
        var region = new List<FairingHalves.CellRect>();
        var detachIds = new List<string>();
        var cuts = new List<double>();
        var spans = new List<(double X0, double X1)>();

        foreach (GridPart part in blueprint.Parts)
        {
            // Parts flagged AboveFairings, and fairing parts themselves, are never reported as
            // covered.
            if (part.AboveFairings)
            {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(part);
            if (def == null || def.Category == PartCategory.Fairing)
            {
                continue;
            }

            FairingHalves.CellRect r = FairingHalves.RectOf(part, def);
            region.Clear();
            detachIds.Clear();
            foreach (FairingHalves.ShellRect shell in shells)
            {
                FairingHalves.CellRect s = shell.Rect;
                // A shell counts only if it overlaps the part by more than Tol on both axes; for
                // example, a shell ending at X1 = 2.0 beside a part starting at X0 = 2.0 is
                // ignored.
                if (s.X0 >= r.X1 - Tol || s.X1 <= r.X0 + Tol || s.Y0 >= r.Y1 - Tol || s.Y1 <= r.Y0 + Tol)
                {
                    continue;
                }

                region.Add(s);
                // Cargo-bay walls among the overlapping shells are recorded once each, in shell
                // order.
                if (shell.IsCargoBay && !detachIds.Contains(shell.Wall.InstanceId))
                {
                    detachIds.Add(shell.Wall.InstanceId);
                }
            }

            // The part is covered only when the overlapping shells together leave no gap anywhere
            // over its rectangle.
            if (region.Count == 0 || !Covers(r, region, cuts, spans))
            {
                continue;
            }

            result ??= new Dictionary<string, IReadOnlyList<string>>();
            // ToArray copies the list because detachIds is cleared and reused for the next part.
            result[part.InstanceId] = detachIds.ToArray();
        }

        return result ?? Empty;
    }

    /// <summary>
    /// Returns whether the union of the shells covers r. The Y range of r is cut at every shell top
    /// or bottom that lies strictly inside it; within each resulting band the set of shells is
    /// constant, so one probe at the band's midpoint decides the whole band. cuts and spans are
    /// scratch lists supplied by the caller and cleared here.
    /// </summary>
    private static bool Covers(
        FairingHalves.CellRect r, List<FairingHalves.CellRect> shells, List<double> cuts, List<(double X0, double X1)> spans)
    {
        cuts.Clear();
        cuts.Add(r.Y0);
        cuts.Add(r.Y1);
        foreach (FairingHalves.CellRect s in shells)
        {
            if (s.Y0 > r.Y0 + Tol && s.Y0 < r.Y1 - Tol)
            {
                cuts.Add(s.Y0);
            }

            if (s.Y1 > r.Y0 + Tol && s.Y1 < r.Y1 - Tol)
            {
                cuts.Add(s.Y1);
            }
        }

        cuts.Sort();
        for (int index = 0; index + 1 < cuts.Count; index++)
        {
            // Bands thinner than Tol, such as those between two shell edges at nearly the same
            // height, are skipped.
            if (cuts[index + 1] - cuts[index] <= Tol)
            {
                continue;
            }

            double mid = (cuts[index] + cuts[index + 1]) * 0.5;
            spans.Clear();
            foreach (FairingHalves.CellRect s in shells)
            {
                if (s.Y0 < mid && s.Y1 > mid)
                {
                    spans.Add((s.X0, s.X1));
                }
            }

            // Spans are sorted by start and merged left to right, with reach holding the furthest
            // X covered without a gap. Example: for r spanning X 0 to 2, spans (0,1) and (1.5,2)
            // stop at 1.5 > 1 + Tol, leaving reach at 1, so the band is uncovered; with (0,1) and
            // (1,2), reach becomes 2.
            spans.Sort();
            double reach = r.X0;
            foreach ((double spanFrom, double spanTo) in spans)
            {
                if (spanFrom > reach + Tol)
                {
                    break;
                }

                if (spanTo > reach)
                {
                    reach = spanTo;
                }
            }

            // A band with no spans leaves reach at r.X0, so it fails here unless r has no width.
            if (reach < r.X1 - Tol)
            {
                return false;
            }
        }

        return true;
    }
}
