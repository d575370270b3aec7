using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class CargoBays
{
    public enum BayShape
    {
        Full,
        LeftHalf,
        RightHalf,
        LeftDoor,
        RightDoor,
    }

    /// <summary>
    /// Tolerance in grid cells. Edges and coordinates closer than this count as equal.
    /// </summary>
    private const double Tol = 0.0001;

    /// <summary>True when, in the part's natural orientation, a
    /// one-sided half's door sits on local +X.</summary>
    public static bool OneSideDoorOnLocalRight(GridPart part) =>
        part.CargoBayHalfDoorFlipped;

    /// <summary>True when a one-sided half's door sits on bay +X,
    /// after mirroring.</summary>
    public static bool OneSideDoorOnBayRight(GridPart part) =>
        part.Mirrored != part.CargoBayHalfDoorFlipped;

    public enum DoorStyle
    {
        // Door at the wall's centre.
        Split,
        // One fairing panel with a single door spanning the whole panel.
        FullWidth,
        // A single half-wall element: one side door, and where it sits
        // depends on how the element is mirrored.
        OneSide,
        // A fairing panel typed as a half; a matching partner in the
        // stack makes the pair one split bay.
        HalfShell,
    }

    /// <summary>
    /// How a part's cargo-bay door reads: a half fairing as
    /// <see cref="DoorStyle.HalfShell"/> (the caller checks for a
    /// matching partner before trusting this label), a part with a half
    /// door as <see cref="DoorStyle.OneSide"/>, one with a single door as
    /// <see cref="DoorStyle.FullWidth"/>, and otherwise
    /// <see cref="DoorStyle.Split"/>.
    /// </summary>
    public static DoorStyle DoorStyleOf(GridPart part, PartDef def)
    {
        // Checked first, so a half fairing reads as HalfShell whatever its door flags say.
        if (FairingHalves.IsHalf(def))
            return DoorStyle.HalfShell;
        if (part.CargoBayHasHalfDoor)
            return DoorStyle.OneSide;
        return part.CargoBayHasSingleDoor ? DoorStyle.FullWidth : DoorStyle.Split;
    }

    /// <summary>
    /// The cohorts of a blueprint: adjacent open cargo-bay
    /// parts of one style, opened and handled as one. Deterministic.
    /// </summary>
    /// <remarks>
    /// Computed per flight part-stack (<see cref="AssemblyCompiler"/>): a
    /// fairing's cargo bay follows the one stack it belongs to.
    /// </remarks>
    public static IReadOnlyList<Cohort> Resolve(GridBlueprint blueprint) => Cache.Get(blueprint);

    /// <summary>The cohort holding the given part instance, or null.</summary>
    public static Cohort? CohortContaining(GridBlueprint blueprint, string instanceId)
    {
        IReadOnlyList<Cohort> cohorts = Resolve(blueprint);
        for (int i = 0; i < cohorts.Count; i++)
            if (cohorts[i].Contains(instanceId))
                return cohorts[i];
        return null;
    }

    /// <summary>
    /// True for a fairing part flagged as a cargo bay that has not been spent.
    /// </summary>
    public static bool IsCargoBayPart(GridPart part, PartDef def) =>
        part.FairingIsCargoBay
        && !part.FairingSpent
        && def.Category == PartCategory.Fairing;

    /// <summary>
    /// True when one part is an open cargo-bay wall, the other is not,
    /// and the other is enclosed by a fairing.
    /// </summary>
    public static bool OpenWallGripsPair(GridBlueprint blueprint,
        IReadOnlySet<string> openWallIds, GridPart a, GridPart b) =>
        WallGripsContent(blueprint, openWallIds, a, b)
        || WallGripsContent(blueprint, openWallIds, b, a);

    private static bool WallGripsContent(GridBlueprint blueprint,
        IReadOnlySet<string> openWallIds, GridPart wall, GridPart other) =>
        openWallIds.Contains(wall.InstanceId)
        && !openWallIds.Contains(other.InstanceId)
        && FairingEnclosure.IsEnclosed(blueprint, other.InstanceId);

    /// <summary>True for a fairing panel's body shell part, by its
    /// catalog naming scheme.</summary>
    public static bool IsShellBodyDef(PartDef def) =>
        def.Category == PartCategory.Fairing
        && def.Id.Contains("body", StringComparison.Ordinal);

    /// <summary>A fairing that may be a cargo bay: a half wall, or one
    /// wider than 0.2 in its catalog width.</summary>
    public static bool DefSupportsCargoBay(PartDef def) =>
        def.Category == PartCategory.Fairing
        && (FairingHalves.IsHalf(def) || def.Width > 0.2);

    /// <summary>
    /// A part opens only when its def allows a bay, it has no free angle, and any warp is a door
    /// taper.
    /// </summary>
    public static bool CanBeCargoBay(PartDef def, GridPart part) =>
        DefSupportsCargoBay(def)
        && part.FreeAngleDeg == 0
        && (!part.Warped || IsDoorTaperWarp(def, part));

    /// <summary>
    /// A trapezoid warp whose top and bottom insets each leave part of the
    /// wall's width, rather than shearing the whole wall.
    /// </summary>
    public static bool IsDoorTaperWarp(PartDef def, GridPart part)
    {
        // Warps that are not trapezoids never qualify.
        if (!PartWarp.IsTrapezoid(part.CornerOffsetsMetres, out TankTaperInsets taper))
            return false;
        double widthM = PartOrientation.EffectiveMetres(def, part).Item1;
        // Both sums must be strictly below the width. For a 1.0 m wall, insets of 0.3 and 0.3
        // leave 0.4 m and pass; 0.5 and 0.5 meet at a point and fail.
        return taper.TopLeft + taper.TopRight < widthM
               && taper.BottomLeft + taper.BottomRight < widthM;
    }

    /// <summary>
    /// The non-fairing parts of the cohort's flight stack that sit inside
    /// its bay. Nothing when the cohort cannot open or its shape holds no
    /// content.
    /// </summary>
    public static List<GridPart> ContentParts(GridBlueprint blueprint, Cohort cohort)
    {
        var parts = new List<GridPart>();
        if (!cohort.CanOpen || !cohort.HoldsContent) return parts;

        Assembly assembly = AssemblyCompiler.Compile(blueprint);
        // Members share one stack, so the first member's segment stands for all. With no members,
        // or no segment found, the whole blueprint is scanned.
        int segment = cohort.MemberIds.Count > 0
            ? assembly.SegmentOf(cohort.MemberIds[0])
            : -1;
        IEnumerable<GridPart> sources = segment >= 0
            ? assembly.Segments[segment].Parts
            : blueprint.Parts;
        foreach (GridPart part in sources)
        {
            PartDef? def = PartCatalog.Resolve(part);
            // Unresolved parts, fairings (including the bay walls) and parts flagged above the
            // fairings never count as content.
            if (def == null || def.Category == PartCategory.Fairing
                || part.AboveFairings || !InsideBay(part, def, cohort))
                continue;
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>
    /// The part and the content rows are turned into the cohort frame, where rows run bottom to top
    /// along +Y. The part must lie between the lowest floor and the highest ceiling, and within the
    /// X range of every row it properly crosses.
    /// </summary>
    private static bool InsideBay(GridPart p, PartDef def, Cohort cohort)
    {
        const double tol = Tol;
        (double x0, double x1, double y0, double y1) = ToBayFrame(Span(FairingHalves.RectOf(p, def)), cohort.Rotation);
        IReadOnlyList<(double BayX0, double BayX1, double BayY0, double BayY1)> spans = cohort.ContentRowSpans;
        if (spans.Count == 0) return false;
        // Relies on ContentRowSpans being in stack order, with spans[0] the lowest row.
        double floor = ToBayFrame(spans[0], cohort.Rotation).BayY0;
        double ceiling = ToBayFrame(spans[spans.Count - 1], cohort.Rotation).BayY1;
        if (y0 < floor - tol || y1 > ceiling + tol)
            return false;
        for (int r = 0; r < spans.Count; r++)
        {
            (double rowX0, double rowX1, double rowY0, double rowY1) = ToBayFrame(spans[r], cohort.Rotation);
            // Every row the body crosses bounds it across. A row it
            // merely meets edge-on does not.
            if (y0 < rowY1 - tol && y1 > rowY0 + tol
                && (x0 < rowX0 - tol || x1 > rowX1 + tol))
                return false;
        }
        return true;
    }

    private static IReadOnlyList<Cohort> Compute(GridBlueprint blueprint)
    {
        // Group each flight stack on its own, then concatenate.
        Assembly assembly = AssemblyCompiler.Compile(blueprint);
        // Stays null until a stack yields a cohort; with none, one shared empty array is returned.
        List<Cohort>? all = null;
        for (int s = 0; s < assembly.Segments.Count; s++)
        {
            IReadOnlyList<Cohort> segment = ComputeSegment(assembly.Segments[s]);
            if (segment.Count == 0) continue;
            (all ??= new List<Cohort>()).AddRange(segment);
        }
        return all ?? (IReadOnlyList<Cohort>)Array.Empty<Cohort>();
    }

    /// <summary>
    /// Members gather by flood fill over JoinedWalls among parts with equal keys, so joining is
    /// transitive: A and C group through B even when they don't touch. Cohorts come out in the
    /// order their first part appears in bayParts.
    /// </summary>
    private static IReadOnlyList<Cohort> ComputeSegment(GridBlueprint blueprint)
    {
        List<GridPart>? bayParts = null;
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def == null || !IsCargoBayPart(part, def)) continue;
            (bayParts ??= new List<GridPart>()).Add(part);
        }
        if (bayParts == null) return Array.Empty<Cohort>();

        // The door style, the part's rotation and its door side are
        // cohort keys: only parts that agree on all three group. A half
        // shell with a matching partner anywhere in the stack counts as
        // a split bay.
        var style = new Dictionary<string, (DoorStyle Style, int Rotation, bool HalfDoorFlipped)>();
        foreach (GridPart part in bayParts)
        {
            // Not null: bayParts holds only parts whose def resolved above.
            PartDef def = PartCatalog.Resolve(part)!;
            DoorStyle doorStyle = DoorStyleOf(part, def);
            if (doorStyle == DoorStyle.HalfShell)
            {
                bool matchedPair = false;
                // The scan includes the part itself. One matched partner anywhere in the stack is
                // enough, even one that lands in another cohort.
                foreach (GridPart other in bayParts)
                {
                    if (FairingHalves.IsMatchedPair(part, def, other, PartCatalog.Resolve(other)))
                    {
                        matchedPair = true;
                        break;
                    }
                }
                if (matchedPair)
                    doorStyle = DoorStyle.Split;
            }
            // One-sided walls key on their bay-side door, and unmatched halves and full-width
            // doors key on mirroring. Split bays ignore it, so a mirrored split part groups with
            // an unmirrored one, and matched left and right halves share a key.
            bool flipped = doorStyle switch
            {
                DoorStyle.OneSide => OneSideDoorOnBayRight(part),
                DoorStyle.FullWidth or DoorStyle.HalfShell => part.Mirrored,
                _ => false,
            };
            // Rotation is masked to quarter turns 0 to 3. In two's complement, -1 & 3 is 3, so
            // negative turns fold in.
            style.Add(part.InstanceId, (doorStyle, part.Rotation & 3, flipped));
        }

        // Contents resolve against the payload enclosed by the fairings.
        List<FairingHalves.CellRect>? payload = PayloadRects(blueprint);

        var cohorts = new List<Cohort>();
        var used = new HashSet<string>();
        foreach (GridPart part in bayParts)
        {
            // Add returns false when an earlier flood already claimed this part.
            if (!used.Add(part.InstanceId)) continue;

            var members = new List<GridPart> { part };
            var frontier = new Stack<GridPart>();
            frontier.Push(part);
            while (frontier.Count > 0)
            {
                GridPart current = frontier.Pop();
                foreach (GridPart other in bayParts)
                {
                    if (used.Contains(other.InstanceId)) continue;
                    if (style[current.InstanceId] != style[other.InstanceId]) continue;
                    if (!JoinedWalls(current, other, payload)) continue;
                    used.Add(other.InstanceId);
                    members.Add(other);
                    frontier.Push(other);
                }
            }

            // Sorted bottom to top, then left to right, in the unrotated grid. BuildCohort
            // re-sorts rotated cohorts.
            members.Sort((a, b) => CompareInStack(a, b, 0));
            cohorts.Add(BuildCohort(blueprint, members));
        }
        return cohorts;
    }

    /// <summary>
    /// Walks members as rows, bottom to top. A row is one member or a matched pair sharing a floor.
    /// An ineligible member, a bad pair, a change of shape, or a row not flush on the last one
    /// stops the walk. Such a cohort gets rotation 0, shape Full, a zero box and no spans.
    /// </summary>
    private static Cohort BuildCohort(GridBlueprint blueprint, List<GridPart> members)
    {
        int rotation = members[0].Rotation & 3;
        bool uniformRotation = true;
        for (int i = 1; i < members.Count; i++)
            if ((members[i].Rotation & 3) != rotation)
                uniformRotation = false;

        // The cohort frame: members read in stack order along its +Y.
        // Members sharing one rotation re-sort in that frame; a cohort
        // of mixed rotations cannot open.
        if (uniformRotation && rotation != 0)
        {
            // Sorts a copy. The ids below are read after it, so MemberIds follow the cohort frame.
            members = new List<GridPart>(members);
            members.Sort((a, b) => CompareInStack(a, b, rotation));
        }

        var ids = new string[members.Count];
        for (int i = 0; i < members.Count; i++) ids[i] = members[i].InstanceId;

        bool canOpen = uniformRotation;
        BayShape shape = BayShape.Full;
        double minX0 = double.PositiveInfinity,
            maxX1 = double.NegativeInfinity,
            minY0 = double.PositiveInfinity,
            maxY1 = double.NegativeInfinity;
        // Previous row's top and X span in the cohort frame. They are read only once a row exists.
        double yAbove = 0, topX0 = 0, topX1 = 0;

        var rows = new List<(double X0, double X1, double Y0, double Y1)>(members.Count);
        List<(double X0, double X1, double Y0, double Y1)>? contentRows = null;
        int k = 0;
        while (k < members.Count && canOpen)
        {
            GridPart part = members[k];
            PartDef? def = PartCatalog.Resolve(part);
            if (def == null || !CanBeCargoBay(def, part))
            {
                canOpen = false;
                break;
            }
            // laid comes from FairingHalves.RectOf and feeds the content rows. truth comes from
            // PartPlacement.TrueCellSpan and feeds the box and RowSpans.
            var laid = Span(FairingHalves.RectOf(part, def));
            var truth = TrueSpan(part, def);
            DoorStyle piece = DoorStyleOf(part, def);
            BayShape own = piece switch
            {
                DoorStyle.OneSide => OneSideDoorOnBayRight(part) ? BayShape.RightDoor : BayShape.LeftDoor,
                DoorStyle.HalfShell => part.Mirrored ? BayShape.RightHalf : BayShape.LeftHalf,
                _ => BayShape.Full,
            };
            // Sorting puts a same-floor partner right after its part. A third wall on that floor
            // then fails the flush check, because its floor lies below the row's top.
            int consumed = 1;
            // Two matched halves side by side in the stack form one
            // full-width bay.
            if (k + 1 < members.Count
                && Math.Abs(BayRectOf(members[k + 1], rotation).Y0
                    - ToBayFrame(laid, rotation).BayY0) <= Tol)
            {
                GridPart partner = members[k + 1];
                PartDef? partnerDef = PartCatalog.Resolve(partner);
                // A same-floor neighbour that is not an eligible matched partner stops the cohort
                // from opening.
                if (partnerDef == null || !CanBeCargoBay(partnerDef, partner)
                    || !FairingHalves.IsMatchedPair(part, def, partner, partnerDef))
                {
                    canOpen = false;
                    break;
                }
                laid = Union(laid, Span(FairingHalves.RectOf(partner, partnerDef)));
                truth = Union(truth, TrueSpan(partner, partnerDef));
                // A paired row counts as Full whatever the halves' own shapes are.
                own = BayShape.Full;
                consumed = 2;
            }
            // The first row fixes the cohort's shape.
            if (rows.Count == 0)
                shape = own;
            else if (own != shape)
            {
                // A stack of the same bay in different door styles has no bay door.
                canOpen = false;
                break;
            }
            var here = ToBayFrame(laid, rotation);
            // X overlap must exceed Tol, so rows touching only at an edge fail.
            if (rows.Count > 0)
            {
                // Each row must sit directly on the one below and overlap
                // it; a one-sided bay's rows must also share one centre.
                bool structuralStep = Math.Abs(here.BayY0 - yAbove) > Tol
                    || here.BayX1 <= topX0 + Tol
                    || here.BayX0 >= topX1 - Tol;
                // Compares doubled centres to avoid halving. Rows 0..4 and 1..3 both sum to 4 and
                // pass.
                if (!structuralStep && shape is BayShape.LeftDoor or BayShape.RightDoor)
                    structuralStep = Math.Abs(here.BayX0 + here.BayX1 - topX0 - topX1) > Tol;
                if (structuralStep)
                {
                    canOpen = false;
                    break;
                }
            }
            // The box grows from truth spans in source-grid cells, not in the cohort frame.
            if (truth.X0 < minX0) minX0 = truth.X0;
            if (truth.X1 > maxX1) maxX1 = truth.X1;
            if (truth.Y0 < minY0) minY0 = truth.Y0;
            if (truth.Y1 > maxY1) maxY1 = truth.Y1;
            yAbove = here.BayY1;
            topX0 = here.BayX0;
            topX1 = here.BayX1;
            // RowSpans stay in source-grid cells. RowUnderDoors trims one-sided rows and turns
            // them back.
            rows.Add(RowUnderDoors(truth, shape, rotation));
            // Content rows are allocated only when a row's laid span first differs from its truth.
            // Earlier rows have laid equal to truth, so copying them from rows is exact. With no
            // difference at all, ContentRowSpans reuses RowSpans.
            if (contentRows == null)
            {
                if (laid != truth)
                {
                    contentRows = new List<(double X0, double X1, double Y0, double Y1)>(rows);
                    // Drops the just-added truth row; its laid form is added next.
                    contentRows.RemoveAt(contentRows.Count - 1);
                }
            }
            contentRows?.Add(RowUnderDoors(laid, shape, rotation));
            // Skips the partner when a pair formed this row.
            k += consumed;
        }

        var cohort = new Cohort
        {
            MemberIds = ids,
            Rotation = canOpen ? rotation : 0,
            Shape = canOpen ? shape : BayShape.Full,
            CanOpen = canOpen,
            CellX0 = canOpen ? minX0 : 0,
            CellX1 = canOpen ? maxX1 : 0,
            CellY0 = canOpen ? minY0 : 0,
            CellY1 = canOpen ? maxY1 : 0,
            RowSpans = canOpen ? rows : Array.Empty<(double X0, double X1, double Y0, double Y1)>(),
            ContentRowSpans = canOpen ? contentRows ?? rows : Array.Empty<(double X0, double X1, double Y0, double Y1)>(),
        };
        return cohort;
    }

    // A one-sided bay's row keeps only the half under its door, in the
    // cohort frame; other shapes keep the whole row.
    private static (double X0, double X1, double Y0, double Y1) RowUnderDoors(
        (double X0, double X1, double Y0, double Y1) row, BayShape shape, int rotation)
    {
        if (shape is not (BayShape.LeftDoor or BayShape.RightDoor))
            return row;
        var bay = ToBayFrame(row, rotation);
        var opened = shape == BayShape.LeftDoor
            ? (bay.BayX0, DoorEdge(bay.BayX0, bay.BayX1, false), bay.BayY0, bay.BayY1)
            : (DoorEdge(bay.BayX0, bay.BayX1, true), bay.BayX1, bay.BayY0, bay.BayY1);
        // -rotation & 3 is the inverse quarter turn: rotation 1 is undone by 3.
        return ToBayFrame(opened, -rotation);
    }

    /// <summary>
    /// Where a one-sided row's kept half ends. On whole-cell edges it snaps so an odd centre cell
    /// stays out. 0..3 gives 1 for a left door and 2 for a right door; 0..4 gives 2 for both, with
    /// Tol keeping float noise off the boundary.
    /// </summary>
    private static double DoorEdge(double x0, double x1, bool rightDoor)
    {
        double door = (x0 + x1) * 0.5;
        // Fractional edges keep the exact midpoint.
        if (!IsWholeCell(x0) || !IsWholeCell(x1))
            return door;
        return rightDoor ? Math.Ceiling(door - Tol) : Math.Floor(door + Tol);
    }

    private static bool IsWholeCell(double cells) => Math.Abs(cells - Math.Round(cells)) <= Tol;

    private static (double X0, double X1, double Y0, double Y1) Span(FairingHalves.CellRect r) =>
        (r.X0, r.X1, r.Y0, r.Y1);

    private static (double X0, double X1, double Y0, double Y1) TrueSpan(GridPart p, PartDef def)
    {
        (double x0, double x1, double y0, double y1) = PartPlacement.TrueCellSpan(def, p);
        return (x0, y0, x1, y1);
    }

    private static (double X0, double X1, double Y0, double Y1) Union(
        (double X0, double X1, double Y0, double Y1) a,
        (double X0, double X1, double Y0, double Y1) b) =>
        (Math.Min(a.X0, b.X0), Math.Max(a.X1, b.X1),
            Math.Min(a.Y0, b.Y0), Math.Max(a.Y1, b.Y1));

    /// <summary>
    /// Orders by floor, then by left edge, in the given frame. Values within Tol compare equal.
    /// </summary>
    private static int CompareInStack(GridPart a, GridPart b, int rotation)
    {
        (double ax0, double ax1, double ay0, double ay1) = BayRectOf(a, rotation);
        (double bx0, double bx1, double by0, double by1) = BayRectOf(b, rotation);
        return Math.Abs(ay0 - by0) > Tol
            ? ay0.CompareTo(by0)
            : Math.Abs(ax0 - bx0) > Tol ? ax0.CompareTo(bx0) : 0;
    }

    /// <summary>
    /// An unresolvable part falls back to a zero-size rect at its grid cell.
    /// </summary>
    private static (double X0, double X1, double Y0, double Y1)
        BayRectOf(GridPart p, int rotation) =>
        ToBayFrame(PartCatalog.Resolve(p) is { } def
            ? Span(FairingHalves.RectOf(p, def))
            : ((double)p.GridX, (double)p.GridX, (double)p.GridY, (double)p.GridY), rotation);

    /// <summary>
    /// A rectangle in source-grid coordinates re-expressed in a bay's
    /// cohort frame, for rotations of 90° multiples.
    /// </summary>
    public static (double BayX0, double BayX1, double BayY0, double BayY1) ToBayFrame(
        (double X0, double X1, double Y0, double Y1) grid, int rotation)
    {
        // With rotation 1, grid (0, 2, 1, 3) becomes (-3, -1, 0, 2). Each negated pair swaps, so
        // low stays below high.
        switch (rotation & 3)
        {
            case 1: return (-grid.Y1, -grid.Y0, grid.X0, grid.X1);
            case 2: return (-grid.X1, -grid.X0, -grid.Y1, -grid.Y0);
            case 3: return (grid.Y0, grid.Y1, -grid.X1, -grid.X0);
            default: return grid;
        }
    }

    // Two walls join when connected edge to edge, or when merely
    // edge-adjacent with one payload part overlapping both.
    private static bool JoinedWalls(GridPart a, GridPart b,
        List<FairingHalves.CellRect>? payload)
    {
        PartDef? defA = PartCatalog.Resolve(a);
        PartDef? defB = PartCatalog.Resolve(b);
        if (defA == null || defB == null)
            return false;
        if (PartPlacement.ConnectedEdgeAdjacent(defA, a, defB, b))
            return true;
        // With no enclosed payload, only connected edges join.
        if (payload == null || !PartPlacement.EdgeAdjacent(defA, a, defB, b))
            return false;
        var rectA = FairingHalves.RectOf(a, defA);
        var rectB = FairingHalves.RectOf(b, defB);
        // Overlap is strict, so a payload part that merely touches a wall does not bridge it.
        foreach (FairingHalves.CellRect p in payload)
            if (Overlaps(p, rectA) && Overlaps(p, rectB))
                return true;
        return false;
    }

    // The cell rectangles of the parts a fairing encloses, or null when
    // there are none.
    private static List<FairingHalves.CellRect>? PayloadRects(
        GridBlueprint blueprint)
    {
        // Keys are enclosed parts' ids; only the keys are used here.
        IReadOnlyDictionary<string, string> owners =
            FairingEnclosure.EnclosingFairingIds(blueprint);
        if (owners.Count == 0) return null;
        List<FairingHalves.CellRect>? rects = null;
        foreach (GridPart candidate in blueprint.Parts)
        {
            if (!owners.ContainsKey(candidate.InstanceId)) continue;
            PartDef? def = PartCatalog.Resolve(candidate);
            if (def != null)
                (rects ??= new List<FairingHalves.CellRect>())
                    .Add(FairingHalves.RectOf(candidate, def));
        }
        return rects;
    }

    /// <summary>
    /// Needs more than Tol of depth on both axes. Shared edges don't count.
    /// </summary>
    private static bool Overlaps(FairingHalves.CellRect a, FairingHalves.CellRect b) =>
        a.X0 < b.X1 - Tol && b.X0 < a.X1 - Tol && a.Y0 < b.Y1 - Tol && b.Y0 < a.Y1 - Tol;

    private static readonly BlueprintMemo<IReadOnlyList<Cohort>> Cache = new(Compute, false, false);

    /// <summary>A group of adjacent cargo-bay parts, opened and handled
    /// as one; <see cref="MemberIds"/> preserves its stack order.</summary>
    public sealed class Cohort
    {
        public required IReadOnlyList<string> MemberIds { get; init; }

        /// <summary>False for a cohort whose members cannot form one
        /// bay: no door, and nothing renders as one.</summary>
        public required bool CanOpen { get; init; }

        /// <summary>The cohort frame's rotation — the shared rotation of
        /// its members — in quarter turns. Zero (and the plain grid)
        /// unless the cohort can open: box geometry in
        /// <see cref="BayRect"/> and <see cref="ContentParts"/> read in
        /// this frame.</summary>
        public int Rotation { get; init; }

        public BayShape Shape { get; init; }

        /// <summary>
        /// Only cohorts of unmatched halves reach LeftHalf or RightHalf, since a paired row becomes
        /// Full; those shapes hold no content.
        /// </summary>
        public bool HoldsContent => Shape is BayShape.Full or BayShape.LeftDoor or BayShape.RightDoor;

        /// <summary>The lowest X of the cohort's bounding box, in
        /// source-grid cells.</summary>
        public required double CellX0 { get; init; }

        /// <summary>The highest X of the cohort's bounding box, in
        /// source-grid cells.</summary>
        public required double CellX1 { get; init; }

        /// <summary>The lowest Y of the cohort's bounding box, in
        /// source-grid cells.</summary>
        public required double CellY0 { get; init; }

        /// <summary>The highest Y of the cohort's bounding box, in
        /// source-grid cells.</summary>
        public required double CellY1 { get; init; }

        /// <summary>The cohort's bounding box re-expressed in the cohort
        /// frame, in cells.</summary>
        public (double X0, double X1, double Y0, double Y1) BayRect =>
            CargoBays.ToBayFrame((CellX0, CellX1, CellY0, CellY1), Rotation);

        /// <summary>Each member row's span, bottom to top.</summary>
        public required IReadOnlyList<(double X0, double X1, double Y0, double Y1)> RowSpans { get; init; }

        /// <summary>The row spans used to decide which parts sit inside the bay.</summary>
        public IReadOnlyList<(double X0, double X1, double Y0, double Y1)> ContentRowSpans { get; init; }
            = Array.Empty<(double X0, double X1, double Y0, double Y1)>();

        /// <summary>Metre-space point-in-bay test: true when the point
        /// lies within any row span, widened by the tolerance.</summary>
        public bool ContainsMetrePoint(double x, double y, double tol)
        {
            // Same 0.2 m per cell as MetreRect. Bounds are inclusive, tol is in metres, and rows
            // are in source-grid cells. A cohort that can't open has no rows, so it holds no
            // point.
            const double metresPerCell = 0.2;
            for (int i = 0; i < RowSpans.Count; i++)
            {
                var row = RowSpans[i];
                if (x >= row.X0 * metresPerCell - tol
                    && x <= row.X1 * metresPerCell + tol
                    && y >= row.Y0 * metresPerCell - tol
                    && y <= row.Y1 * metresPerCell + tol)
                    return true;
            }
            return false;
        }

        public bool Contains(string instanceId)
        {
            for (int i = 0; i < MemberIds.Count; i++)
                if (MemberIds[i] == instanceId) return true;
            return false;
        }

        /// <summary>The cohort box in metres (0.2 m to the cell), as
        /// (X0, Y0, X1, Y1).</summary>
        public (double X0, double Y0, double X1, double Y1) MetreRect()
        {
            // Order is (X0, Y0, X1, Y1), unlike the cell tuples. A cohort that can't open gives
            // all zeros.
            const double metresPerCell = 0.2;
            return (CellX0 * metresPerCell, CellY0 * metresPerCell,
                CellX1 * metresPerCell, CellY1 * metresPerCell);
        }
    }
}
