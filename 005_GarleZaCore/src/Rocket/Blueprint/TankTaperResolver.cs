/*
 * Works out auto-taper shapes for fuel tanks and the size ratios that scale part mass, capacity
 * and other outputs. Resolve compiles the blueprint and sends each segment to ComputeChunk, which
 * builds an untapered contact graph. For each auto-taper tank it probes its local top and bottom
 * faces for mateable neighbours in the same frame, turns the untouched end cells into insets, and
 * passes them to BuildTaper, which makes the trapezoid, world corners and area ratio. LockTapers
 * writes resolved insets into parts' LockedTankTaper, which ComputeChunk then uses in place of
 * probing. UnlockTapers clears them.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// One tank's taper. Insets are part-local metres, measured inward from each end of the top and
/// bottom edges. The world corners are the same four points after ToWorld.
/// </summary>
public sealed class TankTaper
{
    public required double TopLeftInset { get; init; }
    public required double TopRightInset { get; init; }
    public required double BottomLeftInset { get; init; }
    public required double BottomRightInset { get; init; }
    public required Vec2D TopLeftWorld { get; init; }
    public required Vec2D TopRightWorld { get; init; }
    public required Vec2D BottomLeftWorld { get; init; }
    public required Vec2D BottomRightWorld { get; init; }
    /// <summary>
    /// Trapezoid area over the full effW × effH rectangle. Example: effW 1.0, effH 0.4, top insets
    /// 0.2 and 0.2, bottom insets 0 gives (0.6 + 1.0) / 2 × 0.4 = 0.32, so the ratio is 0.8.
    /// </summary>
    public required double AreaRatio { get; init; }

    /// <summary>
    /// The insets rounded to the 0.2 m cell grid
    /// (see <see cref="TankTaperResolver.CellInsetsOf"/>).
    /// </summary>
    public TankTaperInsets CellInsets { get; init; }

    /// <summary>
    /// Same corner order as the polygon in BuildTaper. A new array is built on each access.
    /// </summary>
    public Vec2D[] VerticesWorld =>
    [
        BottomLeftWorld,
        BottomRightWorld,
        TopRightWorld,
        TopLeftWorld
    ];
}

public static class TankTaperResolver
{
    /// <summary>
    /// Whole-blueprint results. Cache.Get takes Compute as its producer.
    /// </summary>
    static readonly BlueprintMemo<Dictionary<string, TankTaper>> Cache =
        new(Compute, true, true);

    public static Dictionary<string, TankTaper> Resolve(GridBlueprint blueprint)
        => Cache.Get(blueprint);

    static Dictionary<string, TankTaper> Compute(GridBlueprint blueprint)
    {
        // An empty blueprint returns an empty map before any compilation.
        if (blueprint.Parts.Count == 0) return new();
        var asm = AssemblyCompiler.Compile(blueprint);
        // With one segment the whole blueprint is resolved as a single chunk and nothing needs
        // merging.
        if (asm.Segments.Count <= 1) return ResolveChunk(blueprint);
        var all = new Dictionary<string, TankTaper>();
        // Each segment is resolved on its own, so only contacts inside a segment can taper a tank.
        // A repeated id keeps the value from the later segment.
        foreach (var chunk in asm.Segments)
            foreach (var (id, taper) in ResolveChunk(chunk))
                all[id] = taper;
        return all;
    }

    internal static Dictionary<string, TankTaper> ResolveChunk(GridBlueprint blueprint)
        => ChunkCache.Get(blueprint);

    static readonly BlueprintMemo<Dictionary<string, TankTaper>> ChunkCache =
        new(ComputeChunk, true, true);

    static Dictionary<string, TankTaper> ComputeChunk(GridBlueprint blueprint)
    {
        if (blueprint.Parts.Count == 0) return new();
        // The graph is built by OfUntapered, and every probe below reads its parts and contacts.
        var graph = BlueprintContactGraph.OfUntapered(blueprint);
        var result = new Dictionary<string, TankTaper>();

        for (var i = 0; i < graph.Parts.Count; i++)
        {
            var p = graph.Parts[i].Part;
            var def = graph.Parts[i].Def;
            if (def == null || def.Category != PartCategory.Fuel) continue;
            // Only fuel parts whose tank definition enables AutoTaper get an entry.
            if (def.Tank is not { AutoTaper: true }) continue;

            // Locked insets skip probing and the TaperDisabled and Warped checks. They still pass
            // through BuildTaper's validity tests.
            if (p.LockedTankTaper is { } locked)
            {
                var absorbed = BuildTaper(p, def,
                    locked.TopLeft, locked.TopRight,
                    locked.BottomLeft, locked.BottomRight);
                if (absorbed != null) result[p.InstanceId] = absorbed;
                continue;
            }
            if (p.TaperDisabled || p.Warped) continue;

            // Local face 0 is the top and local face 2 the bottom; they are mapped to world
            // directions so they can match contact faces.
            var aWorld = WorldDirOfLocalFace(p.Rotation, p.Mirrored, 0);
            var bWorld = WorldDirOfLocalFace(p.Rotation, p.Mirrored, 2);
            var (topLeft, topRight, topExact) = ProbeFace(p, def, graph, i, aWorld);
            var (bottomLeft, bottomRight, bottomExact) = ProbeFace(p, def, graph, i, bWorld);
            // A tank with no inset at any corner gets no entry, so callers see it as untapered.
            if (topLeft <= 0 && topRight <= 0 && bottomLeft <= 0 && bottomRight <= 0)
                continue;

            var effW = PartOrientation.EffectiveMetres(def, p).Width;
            var faceLen = PartOrientation.EffectiveCells(def, p).Width;

            // Insets found by the cell probe are corrected for the part's
            // sub-cell width; exact probes are taken as they are.
            if (!topExact)
            {
                // Only cell-probe results with a non-zero inset on that face are adjusted, because
                // the shortfall correction applies to an edge that is actually inset.
                if (topLeft > 0 || topRight > 0)
                    (topLeft, topRight) =
                        AdjustInsetsForExactWidth(p, faceLen, effW, topLeft, topRight);
            }
            if (!bottomExact)
            {
                if (bottomLeft > 0 || bottomRight > 0)
                    (bottomLeft, bottomRight) =
                        AdjustInsetsForExactWidth(p, faceLen, effW, bottomLeft, bottomRight);
            }

            var taper = BuildTaper(p, def, topLeft, topRight, bottomLeft, bottomRight);
            if (taper != null) result[p.InstanceId] = taper;
        }

        return result;
    }

    static TankTaper? BuildTaper(
        GridPart p,
        PartDef def,
        double topLeft,
        double topRight,
        double bottomLeft,
        double bottomRight)
    {
        // An edge whose two insets reach or exceed the width would collapse or cross, so no taper
        // is made. Example: effW 0.6 with insets 0.4 and 0.2 returns null.
        var (effW, effH) = PartOrientation.EffectiveMetres(def, p);
        if (topLeft + topRight >= effW) return null;
        if (bottomLeft + bottomRight >= effW) return null;

        var halfW = effW * 0.5;
        var halfH = effH * 0.5;
        // Corners are centred on the part, with +y at the top edge and -y at the bottom edge,
        // before rotation and mirroring.
        var topLeftL = new Vec2D(-halfW + topLeft, halfH);
        var topRightL = new Vec2D(halfW - topRight, halfH);
        var bottomLeftL = new Vec2D(-halfW + bottomLeft, -halfH);
        var bottomRightL = new Vec2D(halfW - bottomRight, -halfH);

        var poly = new[] { bottomLeftL, bottomRightL, topRightL, topLeftL };
        var absorbedArea = ShoelaceArea(poly);
        var baseArea = effW * effH;
        // A zero-sized part or zero-area polygon gives no taper, which also keeps AreaRatio from
        // dividing by zero.
        if (baseArea <= 0 || absorbedArea <= 0) return null;

        return new TankTaper
        {
            TopLeftInset = topLeft,
            TopRightInset = topRight,
            BottomLeftInset = bottomLeft,
            BottomRightInset = bottomRight,
            CellInsets = CellInsetsOf(
                p, def, topLeft, topRight, bottomLeft, bottomRight),
            TopLeftWorld = ToWorld(p, def, topLeftL),
            TopRightWorld = ToWorld(p, def, topRightL),
            BottomLeftWorld = ToWorld(p, def, bottomLeftL),
            BottomRightWorld = ToWorld(p, def, bottomRightL),
            AreaRatio = absorbedArea / baseArea
        };
    }

    /// <summary>
    /// Memo for LockTapers, built with different flags from the resolve caches.
    /// </summary>
    static readonly BlueprintMemo<GridBlueprint> LockedCache =
        new(ComputeLockedTapers, false, false);

    public static GridBlueprint LockTapers(GridBlueprint blueprint)
        => LockedCache.Get(blueprint);

    /// <summary>
    /// Existing locks are kept as they are; Resolve already returned their insets. The parts array
    /// is copied on the first change only, and the same blueprint instance is returned when nothing
    /// changes.
    /// </summary>
    static GridBlueprint ComputeLockedTapers(GridBlueprint blueprint)
    {
        var tapers = Resolve(blueprint);
        if (tapers.Count == 0) return blueprint;

        GridPart[]? updated = null;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (part.LockedTankTaper is not null) continue;
            if (!tapers.TryGetValue(part.InstanceId, out var taper)) continue;

            updated ??= CopyParts(blueprint);
            // Copy of the part with only LockedTankTaper replaced.
            updated[i] = new GridPart(part)
            {
                LockedTankTaper = new TankTaperInsets(
                    taper.TopLeftInset,
                    taper.TopRightInset,
                    taper.BottomLeftInset,
                    taper.BottomRightInset)
            };
        }

        return updated == null
            ? blueprint
            : blueprint.With(parts: updated);
    }

    /// <summary>
    /// Mirror of ComputeLockedTapers. It clears every lock with copy-on-write and returns the input
    /// when no part is locked.
    /// </summary>
    public static GridBlueprint UnlockTapers(GridBlueprint blueprint)
    {
        GridPart[]? updated = null;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (part.LockedTankTaper is null) continue;

            updated ??= CopyParts(blueprint);
            updated[i] = new GridPart(part)
            {
                LockedTankTaper = null
            };
        }

        return updated == null
            ? blueprint
            : blueprint.With(parts: updated);
    }

    static GridPart[] CopyParts(GridBlueprint blueprint)
    {
        var arr = new GridPart[blueprint.Parts.Count];
        for (var i = 0; i < arr.Length; i++) arr[i] = blueprint.Parts[i];
        return arr;
    }

    /// <summary>
    /// Area scale relative to the catalogue size. It returns 1.0 when there is no size override or
    /// when the catalogue area is zero.
    /// </summary>
    public static double OverrideAreaRatio(PartDef def, GridPart part)
    {
        // Warped parts take their area from the warp.
        if (part.Warped) return PartWarp.AreaRatio(def, part);
        // Pistons: the area spans the longer of the part's height and
        // its travel.
        if (def.Piston != null)
        {
            // Example: a 0.4 × 0.4 piston with effective size 0.4 × 0.4 and travel 1.2 gives 0.4 ×
            // 1.2 / 0.16 = 3.
            var baseArea = def.Width * def.Height;
            if (baseArea <= 0) return 1.0;
            var (effW, effH) = PartOrientation.EffectiveMetres(def, part);
            var travel = PistonTravel.TravelLength(def, part);
            return effW * Math.Max(effH, travel) / baseArea;
        }
        if (part.WidthMetres == null && part.HeightMetres == null) return 1.0;
        var baseArea2 = def.Width * def.Height;
        if (baseArea2 <= 0) return 1.0;
        var (effW2, effH2) = PartOrientation.EffectiveMetres(def, part);
        return (effW2 * effH2) / baseArea2;
    }

    /// <summary>
    /// The bulk-scaling factor applied to this part's MASS, including any
    /// per-part scaling law (<see cref="PartDef.Scaling"/>).
    /// </summary>
    public static double OverrideMassRatio(PartDef def, GridPart part)
    {
        // A scaling law, when present, replaces plain area scaling for mass.
        if (def.Scaling != null)
            return LawRatio(def, part, def.Scaling.Mass);
        return OverrideAreaRatio(def, part);
    }

    /// <summary>
    /// As <see cref="OverrideMassRatio"/>, for the fuel capacity.
    /// </summary>
    public static double OverrideCapacityRatio(PartDef def, GridPart part)
    {
        if (def.Scaling != null)
            return LawRatio(def, part, def.Scaling.Capacity);
        return OverrideAreaRatio(def, part);
    }

    /// <summary>Torque multiplier (per-part <see cref="PartDef.Scaling"/>.Torque).</summary>
    public static double OverrideTorqueRatio(PartDef def, GridPart part)
        => LawRatio(def, part, def.Scaling?.Torque ?? PartScaleLaw.Area);

    /// <summary>Power multiplier (per-part <see cref="PartDef.Scaling"/>.Power).</summary>
    public static double OverridePowerRatio(PartDef def, GridPart part)
        => LawRatio(def, part, def.Scaling?.Power ?? PartScaleLaw.Area);

    /// <summary>Generation multiplier (per-part <see cref="PartDef.Scaling"/>.Generation).</summary>
    public static double OverrideGenerationRatio(PartDef def, GridPart part)
        => LawRatio(def, part, def.Scaling?.Generation ?? PartScaleLaw.Area);

    /// <summary>Lift multiplier (per-part <see cref="PartDef.Scaling"/>.Lift).</summary>
    public static double OverrideLiftRatio(PartDef def, GridPart part)
        => LawRatio(def, part, def.Scaling?.Lift ?? PartScaleLaw.Area);

    /// <summary>
    /// A law's ratio in template-normalised units: <c>Factor(wx, hy) * (R /
    /// (wx * hy))</c>. For Area the catalogue ratio comes back untouched —
    /// every area-law part's arithmetic is bit-identical to
    /// <see cref="OverrideAreaRatio"/>. The degenerate zero-bulk case has no
    /// meaningful normaliser and degrades to the raw ratio rather than
    /// dividing by zero.
    /// </summary>
    static double LawRatio(PartDef def, GridPart part, PartScaleLaw law)
    {
        // The area ratio is divided by the orientation scale factors' product and multiplied by
        // the law's own factor. When r equals wx × hy, the result is just Factor(wx, hy).
        var r = OverrideAreaRatio(def, part);
        if (law.IsArea) return r;
        var (wx, hy) = PartOrientation.ScaleFactors(def, part);
        var bulk = wx * hy;
        return bulk > 0 ? law.Factor(wx, hy) * (r / bulk) : r;
    }

    public static double EffectiveFuelCapacity(GridPart part, PartDef def, TankTaper? taper)
    {
        // The taper cuts capacity by its area share before the size and solid-propellant
        // multipliers are applied.
        var baseCap = taper == null
            ? def.FuelCapacity
            : def.FuelCapacity * taper.AreaRatio;
        return baseCap
            * OverrideCapacityRatio(def, part)
            * SolidPropellant.CapacityMultiplier(part, def);
    }

    /// <summary>
    /// The part's dry mass after its authored SIZE is applied — template
    /// dry mass, mass factor, fuel-load multiplier and balloon gas — with
    /// no taper.
    /// </summary>
    public static double UntaperedDryMass(GridPart part, PartDef def)
    {
        // A ballast part with a set fill mass uses that mass alone, ignoring size and fuel load.
        if (def.Ballast != null && part.BallastMassKg is { } fill)
            return fill;
        return def.DryMass * OverrideMassRatio(def, part)
               * TankFuelLoad.MassMultiplier(part, def)
               + BalloonGas.GasMass(def, part);
    }

    public static double EffectiveDryMass(GridPart part, PartDef def, TankTaper? taper)
    {
        if (def.Ballast != null && part.BallastMassKg is { } fill)
            return fill;
        // The taper scales the template dry mass by area share, then the mass ratio applies.
        var bodyMass = (taper == null
                           ? def.DryMass
                           : def.DryMass * taper.AreaRatio)
                       * OverrideMassRatio(def, part);
        // Balloons add gas mass and skip the fuel-load multiplier.
        if (def.Balloon != null)
            return bodyMass + BalloonGas.GasMass(def, part);
        // Solid-loaded parts derive dry mass from the body mass and the tapered, scaled capacity.
        if (SolidPropellant.IsSolidLoaded(part, def))
        {
            var cap = EffectiveFuelCapacity(part, def, taper);
            return SolidPropellant.DryMass(part, def, bodyMass, cap);
        }
        return bodyMass * TankFuelLoad.MassMultiplier(part, def);
    }

    /// <summary>
    /// Takes the part's sub-cell width shortfall (face cells × 0.2 m minus
    /// its effective width) off the inset on its close side.
    /// </summary>
    static (double left, double right) AdjustInsetsForExactWidth(
        GridPart part,
        long faceLen,
        double effW,
        double left,
        double right)
    {
        // Shortfall between the cell span and the true width. Example: a 3-cell face is 0.6 m;
        // with effW 0.5 the shortfall is 0.1. A negative value, when effW is wider than the span,
        // makes the inset grow instead.
        var absorbed = faceLen * 0.2 - effW;

        if (Math.Abs(absorbed) < 1e-9)
        {
            return (left, right);
        }

        var rot = part.Rotation & 3;
        // The close side is the right for rotations 0 and 3 and the left for 1 and 2; mirroring
        // swaps it. Results are clamped at zero, so a 0.05 inset with a 0.1 shortfall becomes 0.
        var horizontalRight = rot == 0 || rot == 3;
        if (horizontalRight != part.Mirrored) right -= absorbed;
        else left -= absorbed;

        return (Math.Max(0, left), Math.Max(0, right));
    }

    /// <summary>The taper insets snapped onto the 0.2 m cell grid, with
    /// the part's sub-cell width shortfall added back on its close side.
    /// Precise parts keep their exact insets.</summary>
    internal static TankTaperInsets CellInsetsOf(
        GridPart part,
        PartDef def,
        double topLeft,
        double topRight,
        double bottomLeft,
        double bottomRight)
    {
        // Adds the shortfall back and snaps to a whole cell only when within 1e-6 of one;
        // otherwise the raw value is kept. Example: adjusted 0.1 plus shortfall 0.1 gives raw 1.0,
        // which returns 0.2.
        static double ToCells(double adjusted, double absorbed)
        {
            // An edge with no inset stays at zero and does not pick up the shortfall.
            if (adjusted <= 1e-9) return 0d; // no inset on this edge
            const double C = 0.2;
            var raw = (adjusted + absorbed) / C;
            var rounded = Math.Round(raw);
            return Math.Max(0d, Math.Abs(raw - rounded) < 1e-6 ? rounded : raw) * C;
        }
        // Precise parts keep their metre insets unchanged.
        if (part.Precise)
            return new TankTaperInsets(topLeft, topRight, bottomLeft, bottomRight);
        var faceLen = PartOrientation.EffectiveCells(def, part).Width;
        var effW = PartOrientation.EffectiveMetres(def, part).Width;
        var absorbedTotal = faceLen * 0.2 - effW;
        var rot = part.Rotation & 3;
        var horizontalRight = rot == 0 || rot == 3;
        // The same close-side rule as AdjustInsetsForExactWidth, so the shortfall is added back on
        // the side it was taken from.
        var close = horizontalRight != part.Mirrored;
        var left = close ? 0.0 : absorbedTotal;
        var right = close ? absorbedTotal : 0.0;
        return new TankTaperInsets(
            ToCells(topLeft, left), ToCells(topRight, right),
            ToCells(bottomLeft, left), ToCells(bottomRight, right));
    }

    /// <summary>
    /// The insets of one face of a part, in metres: the cells at either end
    /// that no mateable neighbour in the same frame touches along the given
    /// world direction. The flag is set when the exact probe was used.
    /// </summary>
    static (double topLeft, double topRight, bool exact) ProbeFace(GridPart part, PartDef def,
        BlueprintContactGraph graph, int partIndex, int worldDir)
    {
        // When TaperFaceProbe.NeedsExact says so, the exact probe replaces the cell sweep below,
        // and its result skips the width adjustment.
        if (TaperFaceProbe.NeedsExact(part, graph, partIndex, worldDir, IsMateableDef))
        {
            var (left, right) = TaperFaceProbe.Exact(part, def, graph, partIndex, worldDir, IsMateableDef);
            return (left, right, true);
        }

        var faceLen = PartOrientation.EffectiveCells(def, part).Width;
        // The sweep starts with min above max, so a face with no counted contact yields zero
        // insets.
        var minSweep = faceLen;
        long maxSweep = -1;
        var faceIndices = graph.ContactIndicesForPart(partIndex);
        foreach (var faceContactIndex in faceIndices)
        {
            var c = graph.Contacts[faceContactIndex];
            // Overlap contacts never count as touching a face.
            if (c.Overlap) continue;
            var other = -1;
            int otherFace = -1;
            if (c.A == partIndex) { other = c.B; otherFace = c.AFace; }
            else if (c.B == partIndex) { other = c.A; otherFace = c.BFace; }
            else continue;
            // The contact's face for this part's slot (AFace when it is A, BFace when it is B)
            // must equal the probed world direction.
            if (otherFace != worldDir || other < 0) continue;

            var o = graph.Parts[other];
            if (o.Def == null || !IsMateable(o.Def)) continue;
            // Only neighbours in the same frame count.
            if (o.Part.FrameId != part.FrameId) continue;

            long overlapMin, overlapMax;
            // Faces 0 and 2 overlap along X, the others along Y, in cells from the part's origin.
            // Example: part at X 10 and width 4, neighbour at X 12 and width 4, gives overlap 2 to
            // 4.
            if (worldDir is 0 or 2)
            {
                overlapMin = Math.Max(part.GridX, o.Part.GridX) - part.GridX;
                overlapMax = Math.Min(part.GridX + graph.Parts[partIndex].Width, o.Part.GridX + o.Width) - part.GridX;
            }
            else
            {
                overlapMin = Math.Max(part.GridY, o.Part.GridY) - part.GridY;
                overlapMax = Math.Min(part.GridY + graph.Parts[partIndex].Height, o.Part.GridY + o.Height) - part.GridY;
            }
            if (overlapMin >= overlapMax) continue;

            // Both ends of the overlap are mapped because mirroring or rotation can reverse their
            // order in sweep space.
            var sweep1 = ColToSweepIndex(part.Rotation, part.Mirrored, overlapMin, faceLen);
            var sweep2 = ColToSweepIndex(part.Rotation, part.Mirrored, overlapMax - 1, faceLen);
            minSweep = Math.Min(minSweep, Math.Min(sweep1, sweep2));
            maxSweep = Math.Max(maxSweep, Math.Max(sweep1, sweep2));
        }

        long topLeftCols, topRightCols;
        if (minSweep > maxSweep)
        {
            topLeftCols = 0;
            topRightCols = 0;
        }
        else
        {
            topLeftCols = minSweep;
            // Only cells beyond the outermost touched ones count as insets; gaps between
            // neighbours do not. Example: faceLen 5 touched over sweep 1 to 3 gives 0.2 m each
            // side.
            topRightCols = faceLen - 1 - maxSweep;
        }

        return (topLeftCols * 0.2, topRightCols * 0.2, false);
    }

    /// <summary>
    /// Whether auto-taper can apply to this part — necessary, but not
    /// sufficient (a neighbour must also be present; see
    /// <see cref="ProbeFace"/>).
    /// </summary>
    public static bool CanAutoTaper(PartDef def, GridPart part)
    {
        // The same category, tank and warp tests as ComputeChunk. TaperDisabled and locks are not
        // considered here.
        if (def.Category != PartCategory.Fuel) return false;
        if (def.Tank is not { AutoTaper: true }) return false;
        if (part.Warped) return false;
        return true;
    }

    /// <summary>
    /// Held in a field so the same delegate instance is passed to every TaperFaceProbe call.
    /// </summary>
    static readonly Func<PartDef, bool> IsMateableDef = IsMateable;

    /// <summary>
    /// Command, fuel, docking and recovery parts always mate; any other part mates only if it acts
    /// as a separator.
    /// </summary>
    internal static bool IsMateable(PartDef def)
    {
        switch (def.Category)
        {
            case PartCategory.Command:
            case PartCategory.Fuel:
            case PartCategory.Docking:
            case PartCategory.Recovery:
                return true;
        }
        return def.ActsAsSeparator;
    }

    static int WorldDirOfLocalFace(int rotation, bool mirrored, int localDir)
    {
        // Mirroring swaps local faces 1 and 3 before rotation. Example: rotation 3, mirrored,
        // local face 1 becomes 3, then (3 + 3) & 3 = 2.
        var d = localDir;
        if (mirrored)
        {
            if (d == 1) d = 3;
            else if (d == 3) d = 1;
        }
        return (d + rotation) & 3;
    }

    static long ColToSweepIndex(int rotation, bool mirrored, long col, long faceLen)
    {
        // Example: faceLen 4, col 0, mirrored gives 3, and rotation 1 turns that back to 0.
        var afterMirror = mirrored ? faceLen - 1 - col : col;
        // Rotations 1 and 2 run the face's columns the other way.
        if (rotation is 1 or 2)
        {
            return faceLen - 1 - afterMirror;
        }
        return afterMirror;
    }

    /// <summary>
    /// The centred local point is turned, then offset from the part origin by half its rotated
    /// bounds. Odd rotations swap width and height for those bounds.
    /// </summary>
    static Vec2D ToWorld(GridPart part, PartDef def, Vec2D local)
    {
        var rot = TransformLocalPoint(local.X, local.Y, part.Rotation, part.Mirrored);
        var (effW, effH) = PartOrientation.EffectiveMetres(def, part);
        var swap = (part.Rotation & 1) == 1;
        var boundsW = swap ? effH : effW;
        var boundsH = swap ? effW : effH;
        var minX = part.OriginXMetres + boundsW * 0.5;
        var minY = part.OriginYMetres + boundsH * 0.5;
        return new Vec2D(rot.X + minX, rot.Y + minY);
    }

    static Vec2D TransformLocalPoint(double x, double y, int rotation, bool mirrored)
    {
        // Mirroring negates x before rotating. Rotation 1 maps (x, y) to (y, -x).
        if (mirrored) x = -x;
        switch (rotation & 3)
        {
            case 1: return new Vec2D(y, -x);
            case 2: return new Vec2D(-x, -y);
            case 3: return new Vec2D(-y, x);
            default: return new Vec2D(x, y);
        }
    }

    static double ShoelaceArea(IReadOnlyList<Vec2D> verts)
    {
        var sum = 0.0;
        for (var i = 0; i < verts.Count; i++)
        {
            var a = verts[i];
            var b = verts[(i + 1) % verts.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        // The absolute value makes the area independent of the vertices' winding.
        return Math.Abs(sum) * 0.5;
    }
}
