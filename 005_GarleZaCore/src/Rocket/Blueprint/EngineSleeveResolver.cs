using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Where a blueprint bolts fairings over separator-mounted engines - a separator core and the engine
/// bells seated in the column beyond its engine face. Each such run yields a <see cref="Sleeve"/>, the
/// set of engines it covers and the fitted shape of the sleeve, computed once per blueprint.
/// </summary>
public static class EngineSleeveResolver
{
    /// <summary>
    /// One separator-mounted engine's fitted cover, as a prism along the separator's world engine
    /// direction: the face span (<see cref="Cross0"/>..<see cref="Cross1"/>), the run's own edge
    /// (<see cref="Edge"/>), its length along the egress (<see cref="LengthCells"/>) and the top ring's
    /// span (<see cref="TopCross0"/>..<see cref="TopCross1"/>).
    /// <para>
    /// <see cref="X0"/>/<see cref="X1"/>/<see cref="BottomY"/>/<see cref="TopY"/> are the sleeve's
    /// world bounds: direction 0 keeps the legacy shape (<c>X0..X1 ; Edge..Edge+LengthCells</c>);
    /// the other directions take the bounding box of the face and the egress.
    /// </para>
    /// <para>
    /// The veil is cut into bands <see cref="StripCells"/> deep along the egress; <see cref="StripQuad"/>
    /// gives each band's face quad.
    /// </para>
    /// </summary>
    public readonly record struct Sleeve
    {
        private readonly double _stripCells;

        /// <summary>
        /// The top ring takes the face span, so there is no taper.
        /// </summary>
        public Sleeve(string separatorInstanceId, double x0, double x1, double bottomY, double topY)
            : this(separatorInstanceId, x0, x1, bottomY, topY, x0, x1)
        {
        }

        public Sleeve(string separatorInstanceId, double x0, double x1, double bottomY, double topY,
            double topX0, double topX1)
            : this(separatorInstanceId, 0, x0, x1, bottomY, topY - bottomY, topX0, topX1)
        {
        }

        /// <summary>
        /// The directional constructor - the one the walker builds, whatever the separator's Engine
        /// Direction: <paramref name="direction"/> (0 up, 1 right, 2 down, 3 left), the bolt-up FACE the
        /// run fans along (<paramref name="cross0"/>..<paramref name="cross1"/>), the egress (
        /// <paramref name="edge"/>..<paramref name="edge"/> + <paramref name="lengthCells"/>), and the top
        /// ring's span rides the direction's cross axis.
        /// </summary>
        public Sleeve(string separatorInstanceId, int direction,
            double cross0, double cross1, double edge, double lengthCells, double topCross0, double topCross1)
        {
            SeparatorInstanceId = separatorInstanceId;
            // The mask folds any int into 0..3, so 5 becomes 1 (right) and -1 becomes 3 (left).
            Direction = direction & 3;
            Cross0 = cross0;
            Cross1 = cross1;
            Edge = edge;
            LengthCells = lengthCells;
            TopCross0 = topCross0;
            TopCross1 = topCross1;
            if (Direction == PartOrientation.Up)
            {
                X0 = cross0; X1 = cross1;
                BottomY = edge; TopY = edge + lengthCells;
                TopX0 = topCross0; TopX1 = topCross1;
            }
            else
            {
                // Up and right run toward growing coordinates, down and left toward shrinking ones;
                // the bounds follow the egress sign.
                int egress = Direction is PartOrientation.Up or PartOrientation.Right ? 1 : -1;
                // Example: down, edge 10, length 4 gives end 6, so BottomY is 6 and TopY is 10.
                double end = edge + egress * lengthCells;
                if (Direction is PartOrientation.Up or PartOrientation.Down)
                {
                    // The X bounds widen to take in a top ring wider than the face. Example: face
                    // 2..6 and ring 1..7 give X0 1 and X1 7. The Up branch above keeps the face
                    // span as is.
                    X0 = Math.Min(cross0, topCross0); X1 = Math.Max(cross1, topCross1);
                    BottomY = Math.Min(edge, end); TopY = Math.Max(edge, end);
                    TopX0 = topCross0; TopX1 = topCross1;
                }
                else
                {
                    X0 = Math.Min(edge, end); X1 = Math.Max(edge, end);
                    BottomY = Math.Min(cross0, topCross0); TopY = Math.Max(cross1, topCross1);
                    TopX0 = topCross0; TopX1 = topCross1;
                }
            }
        }

        public string SeparatorInstanceId { get; }

        /// <summary>
        /// The sleeve's world X bounds: the face span for direction 0, the bounding box of face and
        /// egress otherwise.
        /// </summary>
        public double X0 { get; }

        public double X1 { get; }

        /// <summary>
        /// The sleeve's world Y bounds: for direction 0 <see cref="BottomY"/> is the run's edge and
        /// <see cref="TopY"/> is <c>BottomY + LengthCells</c>; otherwise the bounding box of face and egress.
        /// </summary>
        public double BottomY { get; }
        public double TopY { get; }

        /// <summary>
        /// The top RING's cross span - equal to <see cref="X0"/> / <see cref="X1"/> when the caller did
        /// not ask for a taper.
        /// </summary>
        public double TopX0 { get; }
        public double TopX1 { get; }

        /// <summary>
        /// Which way the run faces - one of <see cref="PartOrientation.Up"/>/<see cref="PartOrientation.Right"/>/
        /// <see cref="PartOrientation.Down"/>/<see cref="PartOrientation.Left"/> (the separator's WORLD
        /// Engine Direction). Up is the legacy shape (<see cref="X0"/>..<see cref="X1"/>,
        /// <see cref="BottomY"/>..<see cref="TopY"/>).
        /// </summary>
        public int Direction { get; }

        /// <summary>
        /// The face span across the egress.
        /// </summary>
        public double Cross0 { get; }
        public double Cross1 { get; }

        /// <summary>
        /// The run's own edge, and the veil's LENGTH from it along <see cref="Direction"/>'s egress.
        /// The top ring sits at the egress end.
        /// </summary>
        public double Edge { get; }
        public double LengthCells { get; }

        /// <summary>The top ring's span across the egress.</summary>
        public double TopCross0 { get; }
        public double TopCross1 { get; }

        /// <summary>
        /// The depth of one band along the veil, in cells; 1 when unset, and a value that is not a
        /// positive finite number is stored as 1.
        /// </summary>
        public double StripCells
        {
            // A default struct has 0 here, so the getter reports 1. The init rejects NaN,
            // infinities, zero and negatives the same way.
            get => _stripCells > 0 ? _stripCells : 1;
            init => _stripCells = double.IsFinite(value) && value > 0 ? value : 1;
        }

        /// <summary>The band count for the run's length -
        /// <c>ceil(LengthCells / StripCells)</c>; 0 for a sleeve with no veil below its top ring.</summary>
        public int StripCount => LengthCells <= 1e-4 ? 0 : Math.Max(1, (int)Math.Ceiling(LengthCells / StripCells - 1e-4));

        /// <summary>Band <paramref name="index"/>'s (bottom, top) depth along the veil, up to its length -
        /// <c>LengthCells = count * StripCells + remainder</c>, the leftover band first.</summary>
        public (double Bottom, double Top) StripDepths(int index)
        {
            double cells = StripCells;
            // The leftover band comes first. Example: length 5.5 and band depth 2 give 3 bands and
            // a leftover of 1.5: (0,1.5), (1.5,3.5), (3.5,5.5). An index of StripCount or more
            // reaches past LengthCells.
            double leftover = LengthCells - (StripCount - 1) * cells;
            return index <= 0 ? (0, leftover) : (leftover + (index - 1) * cells, leftover + index * cells);
        }

        /// <summary>A face point at <paramref name="cross"/> across the veil, <paramref name="depth"/>
        /// along the run's egress.</summary>
        public (double X, double Y) PointAt(double cross, double depth)
        {
            int egress = Direction is PartOrientation.Up or PartOrientation.Right ? 1 : -1;
            double along = Edge + egress * depth;
            // Up and down runs put the cross value on X; right and left put it on Y. Example:
            // left, edge 10, depth 3 gives X 7.
            return Direction == PartOrientation.Up || Direction == PartOrientation.Down
                ? (cross, along) : (along, cross);
        }

        /// <summary>Band <paramref name="index"/>'s face quad - the two corners at its far depth first,
        /// then the two at its near depth, the cross span interpolated between the face and the top ring.</summary>
        public ((double X, double Y) BottomSouth, (double X, double Y) BottomNorth,
                (double X, double Y) TopNorth, (double X, double Y) TopSouth) StripQuad(int index)
        {
            var (bottom, top) = StripDepths(index);
            // The floor keeps the divisions below finite when LengthCells is 0. The fraction runs
            // from 0 at the face to 1 at the top ring. Example: face 0..4, ring 1..3, length 4,
            // band 0..2 gives near corners 0 and 4 and far corners 1 and 3.
            double span = Math.Max(1e-4, LengthCells);
            double b0 = Lerp(Cross0, TopCross0, bottom / span), b1 = Lerp(Cross1, TopCross1, bottom / span);
            double t0 = Lerp(Cross0, TopCross0, top / span), t1 = Lerp(Cross1, TopCross1, top / span);
            // Far corners go t0 then t1 and near corners b1 then b0, so the four points go round
            // the quad rather than crossing it.
            return (PointAt(t0, top), PointAt(t1, top), PointAt(b1, bottom), PointAt(b0, bottom));
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }

    internal const double MinSeatedShare = 0.5;

    /// <summary>
    /// Longest sleeve the walker cuts - <see cref="Sleeve.LengthCells"/> is clamped to this many cells
    /// (scaled by the separator's scale).
    /// </summary>
    internal const double MaxLengthCells = 200;

    /// <summary>
    /// Where everything the controller asks of a blueprint is done ONCE - see
    /// <see cref="BlueprintMemo{T}"/>: <see cref="Resolve"/>, <see cref="CoveredEngineIds"/> and
    /// <see cref="TryFittedShape"/> all answer from the same computation.
    /// </summary>
    private static readonly BlueprintMemo<(IReadOnlyList<Sleeve> Sleeves, IReadOnlySet<string> CoveredIds,
            IReadOnlyDictionary<string, FittedShape> Fitted)> Cache =
        new(blueprint => Compute(blueprint), false, false);

    /// <summary>
    /// The fitted shape of the sleeve the walker built around one separator core
    /// (<see cref="FittedShape" />); false when no sleeve was fitted there.
    /// </summary>
    public static bool TryFittedShape(GridBlueprint blueprint, string separatorInstanceId, out FittedShape shape)
    {
        return Cache.Get(blueprint).Fitted.TryGetValue(separatorInstanceId, out shape);
    }

    /// <summary>
    /// The blueprint's sleeves - possibly none. Walks the compiled assembly's segments, so a sleeve
    /// bolted onto a member is still found (<see cref="AssemblyCompiler" />).
    /// </summary>
    public static IReadOnlyList<Sleeve> Resolve(GridBlueprint blueprint)
    {
        return Cache.Get(blueprint).Sleeves;
    }

    /// <summary>
    /// The engines covered by a sleeve, keyed by part instance id - built from the same column the
    /// walker cut, so the two cannot disagree about which bells are inside one.
    /// </summary>
    public static IReadOnlySet<string> CoveredEngineIds(GridBlueprint blueprint)
    {
        return Cache.Get(blueprint).CoveredIds;
    }

    private static (IReadOnlyList<Sleeve> Sleeves, IReadOnlySet<string> CoveredEngineIds,
        IReadOnlyDictionary<string, FittedShape> Fitted) Compute(GridBlueprint blueprint)
    {
        return Compute(blueprint, false);
    }

    /// <summary>
    /// <paramref name="fullScan" /> drops the graph's bounds index from
    /// <see cref="SleeveColumn.Build" /> and scans every part instead.
    /// </summary>
    internal static (IReadOnlyList<Sleeve> Sleeves, IReadOnlySet<string> CoveredEngineIds,
        IReadOnlyDictionary<string, FittedShape> Fitted) Compute(GridBlueprint blueprint, bool fullScan)
    {
        var sleeves = new List<Sleeve>();
        var coveredEngineIds = new HashSet<string>();
        var fitted = new Dictionary<string, FittedShape>();
        // An empty blueprint returns empty results without being compiled.
        if (blueprint.Parts.Count == 0) return (sleeves, coveredEngineIds, fitted);

        var assembly = AssemblyCompiler.Compile(blueprint);
        // All segments fill the same collections. A later fit for the same separator id replaces
        // an earlier one in fitted.
        foreach (var segment in assembly.Segments) ComputeSegment(segment, sleeves, coveredEngineIds, fitted, fullScan);
        return (sleeves, coveredEngineIds, fitted);
    }

    private static void ComputeSegment(GridBlueprint blueprint, List<Sleeve> sleeves,
        HashSet<string> coveredEngineIds, Dictionary<string, FittedShape> fitted, bool fullScan)
    {
        if (blueprint.Parts.Count == 0) return;
        var graph = BlueprintContactGraph.Of(blueprint);
        bool sawCoverable = false;
        // Separators in a segment are walked only when it holds at least one coverable engine.
        // Heat shields below are walked regardless.
        for (int i = 0; i < graph.Parts.Count && !sawCoverable; i++)
        {
            var def = graph.Parts[i].Def;
            sawCoverable = def is not null && IsCoverable(def);
        }

        // The sleeve is drawn along the separator's own Engine Direction, so the walk asks the core
        // whether the face in that direction carries engines.
        for (int i = 0; sawCoverable && i < graph.Parts.Count; i++)
        {
            var def = graph.Parts[i].Def;
            if (def is { ActsAsSeparator: true })
                TryAddSleeve(sleeves, graph.Parts[i], def, localDir: PartOrientation.Up, graph, coveredEngineIds,
                    fitted, fullScan);
        }
        // A heat shield is walked too: each separator against it gets a sleeve over the shield.
        for (int i = 0; i < graph.Parts.Count; i++)
        {
            var part = graph.Parts[i].Part;
            var def = graph.Parts[i].Def;
            if (def is { Category: PartCategory.HeatShield })
                TryAddHeatShieldSleeves(sleeves, part, def, graph, i);
        }
    }

    /// <summary>An engine that is not a launch escape and not a fairing is a sleeve candidate.</summary>
    private static bool IsCoverable(PartDef def) =>
        def.Engine is not null && def.LaunchEscape is null && def.Category != PartCategory.Fairing;

    /// <summary>
    /// Any part that is not a separator and not a fairing bounds a cover column.
    /// </summary>
    private static bool IsSolid(PartDef def) =>
        !def.ActsAsSeparator && (def.Fairing is null || def.Category != PartCategory.Fairing);

    /// <summary>
    /// Whether <paramref name="other"/> reaches past a plate's plane on the side the
    /// plate's <paramref name="worldDir"/> face looks at. Up/Right: the neighbour's far edge passes it;
    /// Down/Left: its low edge does.
    /// </summary>
    private static bool ReachesPastFace((double X0, double Y0, double X1, double Y1) part,
        (double X0, double Y0, double X1, double Y1) other, int worldDir) =>
        worldDir switch
        {
            PartOrientation.Up => other.Y0 <= part.Y1 + 1e-4 && other.Y1 > part.Y1 + 1e-4,
            PartOrientation.Right => other.X0 <= part.X1 + 1e-4 && other.X1 > part.X1 + 1e-4,
            PartOrientation.Down => other.Y1 >= part.Y0 - 1e-4 && other.Y0 < part.Y0 - 1e-4,
            _ => other.X1 >= part.X0 - 1e-4 && other.X0 < part.X0 - 1e-4
        };

    private static void TryAddSleeve(List<Sleeve> sleeves, BlueprintContactGraph.PartInfo sepInfo, PartDef sepDef,
        int localDir, BlueprintContactGraph graph, HashSet<string> coveredEngineIds,
        Dictionary<string, FittedShape> fitted, bool fullScan)
    {
        var sep = sepInfo.Part;
        int worldDir = PartOrientation.WorldDirOfLocalFace(sep.Rotation, sep.Mirrored, localDir);
        // A face a pin disconnects is OPEN on that side of the part: the sleeve does not mount there.
        if (sep.DisconnectsWorldFace(worldDir)) return;
        var span = PartPlacement.TrueCellSpan(sepDef, sep);
        double scale = SeparatorEngineGap.Scale(sep);

        // The separator's cross span ACROSS the face.
        var (faceCross0, faceCross1) = SeparatorEngineGap.FaceCrossSpan(sepInfo, worldDir,
            worldDir is PartOrientation.Up or PartOrientation.Down ? span.MinX : span.MinY,
            worldDir is PartOrientation.Up or PartOrientation.Down ? span.MaxX : span.MaxY);

        double edge = worldDir switch
        {
            PartOrientation.Up => span.MaxY,
            PartOrientation.Right => span.MaxX,
            PartOrientation.Down => span.MinY,
            _ => span.MinX
        };

        var column = SleeveColumn.Build(graph, worldDir, edge, faceCross0, faceCross1, fullScan);

        // Engines farther than 10 cells times the scale get no sleeve. Example: scale 2 allows up
        // to 20 cells.
        if (!column.Nearest(coverable: true, out double stackNear) || stackNear > 10 * scale + 1e-4)
            return; // no reachable stack at all - nothing to flare, drawn none
        // A solid part nearer than the first engine closes the column before it.
        if (column.Nearest(coverable: false, out double stackFar) && stackFar < stackNear - 1e-4)
            return;
        // The bay: the cross span of the nearest engine row.
        if (!column.SpanInBand(stackNear, scale, coverable: true, faceCross0, faceCross1,
                out double bayCross0, out double bayCross1))
            return;

        double lengthMax = MaxLengthCells * scale;
        bool stretch = sepDef.Separator?.SleeveStretch == true;
        double length = column.CoverEnd(bayCross0, bayCross1);
        double topCross0 = faceCross0;
        double topCross1 = faceCross1;

        // A solid part reaching past the engine chain ends the cut there, and the top ring takes the
        // span found at that distance.
        if (column.FirstBlockerPast(stackNear, bayCross0, bayCross1, out double blocker) && blocker <= lengthMax)
        {
            length = blocker;
            double spanCross0, spanCross1;
            // && binds tighter than ||. With stretch on, the seated hull span is tried first;
            // otherwise, or if it fails, the solid parts' span clipped to the face is used. If
            // both fail, the ring keeps the face span.
            if (stretch && column.SeatedHullSpanInBand(blocker, scale, bayCross0, bayCross1, out spanCross0, out spanCross1)
                || column.SpanInBand(blocker, scale, coverable: false, faceCross0, faceCross1, out spanCross0, out spanCross1))
            {
                topCross0 = spanCross0;
                topCross1 = spanCross1;
            }
        }

        length = Math.Min(length, lengthMax);
        if (length <= 1e-4) return;

        // Engines under a separator that vents their exhaust are not counted as covered.
        if (!SeparatorSettings.VentsExhaust(sep, sepDef))
            column.CollectCovered(bayCross0, bayCross1, length, coveredEngineIds);

        // Example: a ring 5 cells wide is 1 m, and a length of 12 cells is 2.4 m.
        double metersPerCell = 0.2;
        // Stored from the cut ring and length, before the part's own top width and length
        // overrides below and before the zero check. It can therefore differ from the drawn
        // sleeve, and the entry stays here even when that check drops the sleeve.
        fitted[sep.InstanceId] = new FittedShape((topCross1 - topCross0) * metersPerCell, length * metersPerCell);

        // The part's own top width, centred on the fitted ring.
        var size = SleeveShape.CleanTopWidth(sep.SleeveTopWidthMeters);
        if (size is { } topWidthMeters)
        {
            // Example: ring 2..8 and width 1 m give mid 5 and half 2.5 cells, so the ring becomes
            // 2.5..7.5.
            double mid = (topCross0 + topCross1) * 0.5;
            double half = topWidthMeters / metersPerCell * 0.5;
            topCross0 = mid - half;
            topCross1 = mid + half;
        }
        // The part's own length overrides the cut.
        var lengthSize = SleeveShape.CleanLength(sep.SleeveLengthMeters);
        if (lengthSize is { } lengthMeters)
        {
            // The override is not clamped to lengthMax. Example: 3 m becomes 15 cells.
            length = lengthMeters / metersPerCell;
        }
        // An exact zero check; the cut length was already held above 1e-4, so only the override
        // can reach this.
        if (length == 0) return;

        sleeves.Add(new Sleeve(sep.InstanceId, worldDir,
            cross0: faceCross0, cross1: faceCross1,
            edge: edge, lengthCells: length,
            topCross0: topCross0, topCross1: topCross1)
            { StripCells = PartVariants.UniformScale(sep) });
    }

    /// <summary>
    /// A heat shield walked as a separator's cover: each separator against the face opposite the
    /// shield's down face - or overlapping it and reaching past that face - gets a straight sleeve
    /// as long as the shield is deep, over the cross span both share.
    /// </summary>
    private static void TryAddHeatShieldSleeves(List<Sleeve> sleeves, GridPart shield, PartDef shieldDef,
        BlueprintContactGraph graph, int shieldIndex)
    {
        var span = PartPlacement.TrueCellSpan(shieldDef, shield);
        int worldDir = PartOrientation.WorldDirOfLocalFace(shield.Rotation, shield.Mirrored, PartOrientation.Down);
        // + binds tighter than &, so this is the opposite direction: down (2) gives up (0), left
        // (3) gives right (1).
        int far = worldDir + 2 & 3;
        // The run's own edge is the shield's near side toward the far direction; it runs across the shield.
        double edge = far switch { 0 => span.MinY, 1 => span.MinX, 2 => span.MaxY, _ => span.MaxX };
        bool nsFace = far is PartOrientation.Up or PartOrientation.Down;
        double faceLength = nsFace ? span.MaxY - span.MinY : span.MaxX - span.MinX;

        var contactIndices = graph.ContactIndicesForPart(shieldIndex);
        for (int c = 0; c < contactIndices.Length; c++)
        {
            var contact = graph.Contacts[contactIndices[c]];
            int otherIndex = -1, myFace = -1;
            if (contact.A == shieldIndex) { otherIndex = contact.B; myFace = contact.AFace; }
            else if (contact.B == shieldIndex) { otherIndex = contact.A; myFace = contact.BFace; }
            // A listed contact that names the shield on neither side is skipped.
            if (otherIndex < 0) continue;
            var other = graph.Parts[otherIndex];
            if (other.Def is not { ActsAsSeparator: true } || other.Part.DisconnectsWorldFace(far)) continue;
            var otherSpan = PartPlacement.TrueCellSpan(other.Def, other.Part);
            if (contact.Overlap)
            {
                // An overlapping separator counts only if it reaches past the shield's face.
                if (!ReachesPastFace(span, otherSpan, worldDir))
                    continue;
            }
            else if (myFace != worldDir) continue; // the separator stands on another side of the shield
            bool ns = far is PartOrientation.Up or PartOrientation.Down;
            var (cross0, cross1) = SeparatorEngineGap.FaceCrossSpan(other, far,
                ns ? otherSpan.MinX : otherSpan.MinY, ns ? otherSpan.MaxX : otherSpan.MaxY);
            // The sleeve covers the cross span the shield and the separator's face share. Example:
            // shield 0..10 and face 4..14 give 4..10. Shares under 1e-4 wide are skipped.
            double max0 = Math.Max(ns ? span.MinX : span.MinY, cross0);
            double min1 = Math.Min(ns ? span.MaxX : span.MaxY, cross1);
            if (max0 >= min1 - 1e-4) continue;
            // Heat-shield sleeves add nothing to the covered engine ids or to fitted.
            sleeves.Add(new Sleeve(other.Part.InstanceId, far,
                cross0: max0, cross1: min1,
                edge: edge, lengthCells: faceLength,
                topCross0: max0, topCross1: min1)
                {
                    StripCells = PartVariants.UniformScale(other.Part),
                });
        }
    }

    /// <summary>
    /// One column walk: the parts beyond a run's edge along its egress that overlap its cross span,
    /// each as its distance range along the egress and its extent across. Engines facing the bay are
    /// coverable; other solid parts bound the column.
    /// </summary>
    private readonly struct SleeveColumn
    {
        private const double Eps = 1e-4;

        /// <summary>
        /// ONE part's contribution to the column, in the walk's own frame: <see cref="Near"/> and
        /// <see cref="Far"/> are distances along the egress, <see cref="Cross0"/> and
        /// <see cref="Cross1"/> its extent across.
        /// </summary>
        private readonly record struct Entry(string InstanceId, double Near, double Far,
            double Cross0, double Cross1, bool Coverable, bool Hull);

        private readonly List<Entry> _entries;

        private SleeveColumn(List<Entry> entries) => _entries = entries;

        /// <summary>
        /// Per-thread scratch: every Build on a thread clears and refills this same list, and the
        /// returned column keeps a reference to it. A column is only good until the next Build on
        /// that thread, so each caller finishes with one column before building another.
        /// </summary>
        [System.ThreadStatic]
        private static List<Entry>? _entriesScratch;

        [System.ThreadStatic]
        private static List<int>? _candidatesScratch;

        /// <summary>
        /// Builds one sleeve run's column - the walked parts inside its egress window, each one's
        /// distance along <paramref name="direction"/>'s egress from <paramref name="edge"/>.
        /// </summary>
        public static SleeveColumn Build(BlueprintContactGraph graph, int direction, double edge,
            double cross0, double cross1, bool fullScan)
        {
            var entries = _entriesScratch ??= [];
            entries.Clear();
            bool alongX = direction == PartOrientation.Up || direction == PartOrientation.Down;
            bool egressPositive = direction == PartOrientation.Up || direction == PartOrientation.Right;
            var index = fullScan ? null : graph.BoundsIndex;
            var candidates = _candidatesScratch ??= [];
            candidates.Clear();
            // The query range is half-open from the edge outward along the egress.
            double query0 = egressPositive ? edge : double.NegativeInfinity;
            double query1 = egressPositive ? double.PositiveInfinity : edge;
            if (index is null)
            {
                for (int p = 0; p < graph.Parts.Count; p++) candidates.Add(p);
            }
            else if (alongX)
            {
                // The two calls swap argument order so the cross span and the egress range sit on
                // matching axes.
                index.Query(cross0, cross1, query0, query1, candidates);
            }
            else
            {
                index.Query(query0, query1, cross0, cross1, candidates);
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                int p = candidates[i];
                var info = graph.Parts[p];
                if (info.Def is null)
                {
                    continue;
                }

                var part = info.Part;
                var span = index?.Span(p) ?? PartPlacement.TrueCellSpan(info.Def, part);
                double spanBegin = alongX ? span.X0 : span.Y0;
                double spanEnd = alongX ? span.X1 : span.Y1;
                // A part that only touches the run's side within Eps is left out.
                if (spanEnd <= cross0 + SleeveColumn.Eps || spanBegin >= cross1 - SleeveColumn.Eps)
                {
                    continue; // off to the side of the run, not in it
                }

                double begin = alongX ? span.Y0 : span.X0;
                double end = alongX ? span.Y1 : span.X1;
                // The forward distance along the egress from the run's own edge, of each side.
                double near = egressPositive ? begin - edge : edge - end;
                double far = egressPositive ? end - edge : edge - begin;
                if (far <= SleeveColumn.Eps)
                {
                    continue; // wholly behind the run's own edge
                }

                bool coverable = EngineSleeveResolver.IsCoverable(info.Def) && SeparatorEngineGap.IsBayEngine(part, info.Def, direction);
                if (!coverable && !EngineSleeveResolver.IsSolid(info.Def))
                {
                    continue; // bounds nothing
                }

                // Near is clamped to 0 for a part straddling the edge.
                entries.Add(new Entry(part.InstanceId, Math.Max(0, near), far, spanBegin, spanEnd, coverable,
                    // Mateable tank hulls are marked for the seated-hull span.
                    !coverable && TankTaperResolver.IsMateable(info.Def)));
            }

            return new SleeveColumn(entries);
        }

        /// <summary>The nearest distance in the column of the given coverable kind - engines
        /// (<c>true</c>) or solid parts (<c>false</c>); false when there is none.</summary>
        public bool Nearest(bool coverable, out double distance)
        {
            distance = double.PositiveInfinity;
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Coverable == coverable && entry.Near < distance)
                {
                    distance = entry.Near;
                }
            }

            // Infinity is the none-found sentinel.
            return !double.IsPositiveInfinity(distance);
        }

        /// <summary>The union of the cross spans, clipped to the run's span, of the entries of the given
        /// kind within one row at a distance; false when none is there.</summary>
        public bool SpanInBand(double distance, double row, bool coverable, double cross0, double cross1,
            out double minCross, out double maxCross)
        {
            minCross = double.PositiveInfinity;
            maxCross = double.NegativeInfinity;
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Coverable != coverable)
                {
                    continue;
                }

                // The row is the band from distance to distance + row. An entry counts when its
                // range overlaps it by more than Eps.
                if (entry.Near >= distance + row - SleeveColumn.Eps || entry.Far <= distance + SleeveColumn.Eps)
                {
                    continue;
                }

                double a = Math.Max(cross0, entry.Cross0);
                double b = Math.Min(cross1, entry.Cross1);
                if (a >= b - SleeveColumn.Eps)
                {
                    continue; // off to one side of the run's span
                }

                minCross = Math.Min(minCross, a);
                maxCross = Math.Max(maxCross, b);
            }

            return minCross < maxCross;
        }

        /// <summary>
        /// The union of the full cross spans of the hull entries within one row at a distance whose
        /// overlap with the bay is at least half the narrower of the two; false when none is there.
        /// </summary>
        public bool SeatedHullSpanInBand(double distance, double row, double bayCross0, double bayCross1,
            out double minCross, out double maxCross)
        {
            minCross = double.PositiveInfinity;
            maxCross = double.NegativeInfinity;
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (!entry.Hull)
                {
                    continue;
                }

                if (entry.Near >= distance + row - SleeveColumn.Eps || entry.Far <= distance + SleeveColumn.Eps)
                {
                    continue;
                }

                double overlap = Math.Min(bayCross1, entry.Cross1) - Math.Max(bayCross0, entry.Cross0);
                double bayThick = Math.Min(bayCross1 - bayCross0, entry.Cross1 - entry.Cross0);
                if (overlap < bayThick * 0.5 - SleeveColumn.Eps)
                {
                    continue; // the hull here leaves more than half of the bay uncovered
                }

                // The hull's full span is taken, not clipped to the bay, so the ring can be wider
                // than the face. Example: bay 2..6, hull 3..9: overlap 3 is at least half of the
                // narrower width 4, so the span is 3..9.
                minCross = Math.Min(minCross, entry.Cross0);
                maxCross = Math.Max(maxCross, entry.Cross1);
            }

            return minCross < maxCross;
        }

        /// <summary>The farthest reach of the engines in the bay - the end of the covered cut.</summary>
        public double CoverEnd(double bayCross0, double bayCross1)
        {
            // 0 when no bay engine is in the column.
            double end = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (SleeveColumn.InBay(entry, bayCross0, bayCross1) && entry.Far > end)
                {
                    end = entry.Far;
                }
            }

            return end;
        }

        /// <summary>
        /// The nearest point where a solid part stands beyond the chain of bay engines climbing from
        /// <paramref name="from"/> - the chain's end, when it stops short of the solid part's far side;
        /// false when no solid part does.
        /// </summary>
        public bool FirstBlockerPast(double from, double bayCross0, double bayCross1, out double distance)
        {
            distance = double.PositiveInfinity;
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Coverable)
                {
                    continue; // engines are what the chain climbs, not what blocks it
                }

                // Climb from the solid part's near side through the bay engines that reach it.
                double reach = Math.Max(entry.Near, from);
                // Each hop moves reach to a strictly larger Far, so Count + 1 hops are enough for
                // any chain. Example: solid part 3..8, bay engines 0..4 and 4..6, from 0: reach
                // goes 3, then 4, then 6. The chain stops short of 8, so the blocker distance is
                // 6.
                for (int hop = 0; hop <= _entries.Count; hop++)
                {
                    bool onQuad = false;
                    for (int j = 0; j < _entries.Count; j++)
                    {
                        var rung = _entries[j];
                        if (!InBay(rung, bayCross0, bayCross1))
                        {
                            continue;
                        }

                        if (rung.Near > reach + SleeveColumn.Eps || rung.Far <= reach + SleeveColumn.Eps)
                        {
                            continue;
                        }

                        reach = rung.Far;
                        onQuad = true;
                    }

                    if (!onQuad)
                    {
                        break; // the chain ends here
                    }
                }

                if (reach < entry.Far - SleeveColumn.Eps)
                {
                    distance = Math.Min(distance, reach);
                }
            }

            return !double.IsPositiveInfinity(distance);
        }

        /// <summary>After a run is fitted: every engine under its veil, keyed by part instance id.</summary>
        public void CollectCovered(double bayCross0, double bayCross1, double length,
            HashSet<string> coveredEngineIds)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                // Only engines starting before the veil's end are counted, so an engine beginning
                // at or past the length is left out.
                if (SleeveColumn.InBay(entry, bayCross0, bayCross1) && entry.Near < length - SleeveColumn.Eps)
                {
                    coveredEngineIds.Add(entry.InstanceId);
                }
            }
        }

        /// <summary>A coverable part standing in the bay's cross span.</summary>
        private static bool InBay(Entry entry, double bayCross0, double bayCross1) =>
            entry.Coverable && entry.Cross1 > bayCross0 + SleeveColumn.Eps && entry.Cross0 < bayCross1 - SleeveColumn.Eps;
    }

    /// <summary>
    /// The fitted shape of one sleeve in metres - its top ring's width and its length - as the walker
    /// cut it, before a part's own top width or length is applied. Read it through
    /// <see cref="TryFittedShape" />; deconstructs as <c>var (topWidth, length) = ...</c>.
    /// </summary>
    public readonly record struct FittedShape(double TopWidthMeters, double LengthMeters);
}
