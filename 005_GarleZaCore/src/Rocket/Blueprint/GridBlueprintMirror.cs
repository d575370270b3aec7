/*
 * Mirrors a blueprint's parts, dock bonds, decals and SAS calibrations across a vertical line, and
 * supplies per-part helpers for vertical flips, flips about a metre axis and quarter turns about a
 * pivot. The one-argument TryHorizontal measures the cell span covered by all part footprints and
 * passes it to the span overload. That overload mirrors each part, retries off-grid plain parts
 * about the shared metre axis and keeps the retry only where OffGridBonds accepts it, then flips
 * bonds, decals and calibrations and builds the result through GridBlueprint.With. A false return
 * leaves the output equal to the source.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public static class GridBlueprintMirror
{
    /// <summary>
    /// Mirrors the whole build across the horizontal extent of its parts' footprints. False when the
    /// build is empty or a part's definition can't be resolved.
    /// </summary>
    public static bool TryHorizontal(GridBlueprint source, out GridBlueprint mirrored)
    {
        // Assigned first so every false return hands back the unchanged source.
        mirrored = source;
        if (source.Parts.Count == 0)
        {
            return false;
        }

        // Starting from the opposite extremes lets the first part set both bounds. maxX is the
        // exclusive right edge: parts at GridX 2 (width 3) and GridX 10 (width 1) give the span
        // 2..11.
        long minX = long.MaxValue;
        long maxX = long.MinValue;
        for (int i = 0; i < source.Parts.Count; i++)
        {
            GridPart part = source.Parts[i];
            PartDef def = PartCatalog.Resolve(part);
            // A single unresolvable part aborts the whole mirror instead of flipping only some
            // parts.
            if (def == null) return false;
            long width = PartOrientation.CellSize(part, def).Width;
            minX = Math.Min(minX, part.GridX);
            maxX = Math.Max(maxX, part.GridX + width);
        }

        return TryHorizontal(source, minX, maxX, out mirrored);
    }

    /// <summary>
    /// Mirrors every part about the shared span <paramref name="minX"/>..<paramref name="maxX"/>, so a
    /// group of parts flips as one rigid unit. False when the span is empty or a part's definition
    /// can't be resolved.
    /// </summary>
    public static bool TryHorizontal(GridBlueprint source, long minX, long maxX, out GridBlueprint mirrored)
    {
        mirrored = source;
        // An empty or inverted span has no axis to reflect about, so it is refused.
        if (source.Parts.Count == 0 || minX >= maxX)
        {
            return false;
        }

        // Every definition is checked before any part is built, so a failure never leaves a
        // half-mirrored list.
        for (int i = 0; i < source.Parts.Count; i++)
        {
            if (PartCatalog.Resolve(source.Parts[i]) == null) return false;
        }

        var parts = new List<GridPart>(source.Parts.Count);
        for (int i = 0; i < source.Parts.Count; i++)
        {
            GridPart part = source.Parts[i];
            parts.Add(HorizontalPart(part, PartCatalog.Resolve(part), minX, maxX));
        }

        // Off-grid plain parts mirror about the shared axis instead, where that keeps their bonds.
        double gridMetres = GridBlueprint.GridCellMetres;
        // This is twice the axis position in metres. The span 2..11 gives 13 × 0.2 = 2.6, so the
        // axis lies at 1.3 m.
        double axisSumMetres = (minX + maxX) * gridMetres;
        for (int i = 0; i < source.Parts.Count; i++)
        {
            GridPart part = source.Parts[i];
            PartDef def = PartCatalog.Resolve(part);
            if (!OffGridBonds.IsOffGridPlainPart(def, part))
            {
                continue;
            }

            // The candidate is tested against the list that already holds the other mirrored
            // parts. It replaces entry i only when OffGridBonds reports that its bonds survive,
            // and otherwise the span result stays.
            GridPart onAxis = HorizontalPartAbout(part, def, axisSumMetres);
            if (OffGridBonds.KeepsBonds(parts, i, def, onAxis))
            {
                parts[i] = onAxis;
            }
        }

        // Bond endpoints keep their ids because mirroring never changes part instance ids.
        var bonds = new List<DockBond>(source.DockBonds.Count);
        for (int i = 0; i < source.DockBonds.Count; i++)
        {
            DockBond bond = source.DockBonds[i];
            bonds.Add(new DockBond
            {
                A = bond.A,
                B = bond.B,
                // The port pose is kept; angle and X offset flip sign.
                PosedPort = bond.PosedPort,
                AngleRad = NegateClean(bond.AngleRad),
                OffsetX = NegateClean(bond.OffsetX),
                OffsetY = bond.OffsetY
            });
        }

        mirrored = source.With(
            parts: parts,
            dockBonds: bonds,
            // Anchored decals follow their part; the others flip across the span.
            decals: HorizontalDecals(source, parts, minX, maxX),
            stages: HorizontalStages(source.Stages),
            // The calibration flips sign with the build.
            sasCalibration: SasCalibrationAngle.Normalize(-source.SasCalibration));
        return true;
    }

    /// <summary>
    /// The copy is made lazily when the first stage with its own calibration is found, so the
    /// original list is returned when no stage has one. Stages without a calibration keep their
    /// entries.
    /// </summary>
    private static IReadOnlyList<StageSpec> HorizontalStages(IReadOnlyList<StageSpec> stages)
    {
        List<StageSpec> mirrored = null;

        for (int i = 0; i < stages.Count; i++)
        {
            double? calibration = stages[i].SasCalibration;
            if (!calibration.HasValue)
            {
                continue;
            }

            mirrored ??= new List<StageSpec>(stages);
            mirrored[i] = new StageSpec(stages[i]) { SasCalibration = SasCalibrationAngle.Normalize(-calibration.Value) };
        }

        return mirrored ?? stages;
    }

    /// <summary>
    /// Mirrors one part across <paramref name="minX"/>..<paramref name="maxX"/>: its position, flip,
    /// free angle and gimbal centre.
    /// </summary>
    public static GridPart HorizontalPart(GridPart part, PartDef def, long minX, long maxX)
    {
        (int rotation, bool mirrored) = PartOrientation.ComposeScreenFlipH(part.Rotation, part.Mirrored);

        // For precise parts the cell coordinate is reflected without subtracting the width. The
        // width is removed in metres instead, by negating the offset after adding the rotated
        // metre width, and Normalize is applied to the result.
        if (part.Precise)
        {
            (double mirroredSizeX, double mirroredSizeY) = PartPlacement.RotatedMetres(def, part);
            return PartPlacement.Normalize(new GridPart(part)
            {
                GridX = minX + maxX - part.GridX,
                OffsetXMetres = -(part.OffsetXMetres + mirroredSizeX),
                Rotation = rotation,
                Mirrored = mirrored,
                FreeAngleDeg = NegateClean(part.FreeAngleDeg),
                GimbalCentreRad = NegateClean(part.GimbalCentreRad)
            });
        }

        // Cell parts reflect their whole footprint. In the span 2..11, a part at GridX 4 with
        // width 2 lands at 13 − 4 − 2 = 7 and covers 7..9, the mirror of 4..6.
        long sizeX = PartOrientation.CellSize(part, def).Width;
        return new GridPart(part)
        {
            GridX = minX + maxX - part.GridX - sizeX,
            Rotation = rotation,
            Mirrored = mirrored,
            FreeAngleDeg = NegateClean(part.FreeAngleDeg),
            GimbalCentreRad = NegateClean(part.GimbalCentreRad)
        };
    }

    /// <summary>
    /// Mirrors one part across minY..maxY. It is the Y-axis counterpart of HorizontalPart, using
    /// the footprint height and the vertical screen flip.
    /// </summary>
    public static GridPart VerticalPart(GridPart part, PartDef def, long minY, long maxY)
    {
        (int rotation, bool mirrored) = PartOrientation.ComposeScreenFlipV(part.Rotation, part.Mirrored);

        if (part.Precise)
        {
            (double mirroredSizeX, double mirroredSizeY) = PartPlacement.RotatedMetres(def, part);
            return PartPlacement.Normalize(new GridPart(part)
            {
                GridY = minY + maxY - part.GridY,
                OffsetYMetres = -(part.OffsetYMetres + mirroredSizeY),
                Rotation = rotation,
                Mirrored = mirrored,
                FreeAngleDeg = NegateClean(part.FreeAngleDeg),
                GimbalCentreRad = NegateClean(part.GimbalCentreRad)
            });
        }

        long sizeY = PartOrientation.CellSize(part, def).Height;
        return new GridPart(part)
        {
            GridY = minY + maxY - part.GridY - sizeY,
            Rotation = rotation,
            Mirrored = mirrored,
            FreeAngleDeg = NegateClean(part.FreeAngleDeg),
            GimbalCentreRad = NegateClean(part.GimbalCentreRad)
        };
    }

    /// <summary>
    /// Mirrors one part about the axis whose metre sum is given (twice the axis position), so the
    /// part's own, possibly off-grid, offset stays exact.
    /// </summary>
    public static GridPart HorizontalPartAbout(GridPart part, PartDef def, double axisSumMetres)
    {
        (int rotation, bool mirror) = PartOrientation.ComposeScreenFlipH(part.Rotation, part.Mirrored);
        // The new origin maps the part's far edge onto the near side of the axis. With axis sum
        // 2.6, origin 0.5 and rotated width 0.4, the origin becomes 2.6 − 0.9 = 1.7.
        double swell = PartPlacement.RotatedMetres(def, part).Item1;
        return WithOrigin(new GridPart(part)
        {
            Rotation = rotation,
            Mirrored = mirror,
            FreeAngleDeg = NegateClean(part.FreeAngleDeg),
            GimbalCentreRad = NegateClean(part.GimbalCentreRad)
        }, axisSumMetres - (part.OriginXMetres + swell), part.OriginYMetres);
    }

    public static GridPart VerticalPartAbout(GridPart part, PartDef def, double axisSumMetres)
    {
        (int rotation, bool mirror) = PartOrientation.ComposeScreenFlipV(part.Rotation, part.Mirrored);
        // Uses the rotated height, because this flip reflects Y only.
        double swell = PartPlacement.RotatedMetres(def, part).Item2;
        return WithOrigin(new GridPart(part)
        {
            Rotation = rotation,
            Mirrored = mirror,
            FreeAngleDeg = NegateClean(part.FreeAngleDeg),
            GimbalCentreRad = NegateClean(part.GimbalCentreRad)
        }, part.OriginXMetres, axisSumMetres - (part.OriginYMetres + swell));
    }

    /// <summary>
    /// Turns one part a quarter turn about a pivot point (metres): the footprint's origin orbits the
    /// pivot while the part's orientation composes one step.
    /// </summary>
    public static GridPart RotatedAbout(
        GridPart part,
        PartDef def,
        bool clockwise,
        double pivotXMetres,
        double pivotYMetres)
    {
        (double sx, double sy) = PartPlacement.RotatedMetres(def, part);
        // The origin is taken relative to the pivot so the turn reduces to a swap of these two
        // values.
        double rx = part.OriginXMetres - pivotXMetres;
        double ry = part.OriginYMetres - pivotYMetres;
        (int rotation, bool mirror) = clockwise
            ? PartOrientation.ComposeRotateCW(part.Rotation, part.Mirrored)
            : PartOrientation.ComposeRotateCCW(part.Rotation, part.Mirrored);

        double newRx;
        double newRy;
        // Clockwise maps (rx, ry) to (ry, −(rx + sx)), measured from the footprint's far X edge.
        // For pivot 0, origin (1, 0) and size 0.4 × 0.2, the footprint x 1..1.4, y 0..0.2 becomes
        // x 0..0.2, y −1.4..−1, with origin (0, −1.4).
        if (clockwise)
        {
            newRx = ry;
            newRy = -(rx + sx);
        }
        else
        {
            // Counter-clockwise uses the far Y edge instead. The same footprint becomes x −0.2..0,
            // y 1..1.4, with origin (−0.2, 1).
            newRx = -(ry + sy);
            newRy = rx;
        }

        return WithOrigin(new GridPart(part) { Rotation = rotation, Mirrored = mirror },
            pivotXMetres + newRx, pivotYMetres + newRy);
    }

    /// <summary>
    /// Sets a part's footprint origin to an absolute metre position: on exact cells when the part
    /// isn't precise and both axes are cell-aligned, otherwise as a normalized precise placement.
    /// </summary>
    private static GridPart WithOrigin(GridPart part, double originXMetres, double originYMetres)
    {
        const double cell = GridBlueprint.GridCellMetres;
        // Rounding to the nearest cell absorbs floating error. For example, 1.4 / 0.2 may fall
        // just below 7, yet it still rounds to cell 7.
        long gridX = (long)Math.Round(originXMetres / cell);
        long gridY = (long)Math.Round(originYMetres / cell);
        // A tolerance of one micrometre decides whether the rounded cell is close enough to count
        // as aligned.
        const double cellEpsilon = 1e-6;
        bool cellAligned = Math.Abs(originXMetres - (gridX * cell)) <= cellEpsilon
            && Math.Abs(originYMetres - (gridY * cell)) <= cellEpsilon;
        // A precise part stays precise even when it is aligned. A non-precise part off the cell
        // grid becomes precise, with its whole position moved into the metre offsets and the cells
        // set to zero before Normalize.
        if (!part.Precise && cellAligned)
        {
            return new GridPart(part) { GridX = gridX, GridY = gridY, OffsetXMetres = 0.0, OffsetYMetres = 0.0 };
        }

        return PartPlacement.Normalize(new GridPart(part)
        {
            Precise = true,
            GridX = 0,
            GridY = 0,
            OffsetXMetres = originXMetres,
            OffsetYMetres = originYMetres
        });
    }

    private static IReadOnlyList<GarleZa.Core.Rocket.Decal.Decal> HorizontalDecals(
        GridBlueprint source, IReadOnlyList<GridPart> parts, long minX, long maxX)
    {
        // FollowAnchors supplies the positions for anchored decals. When there are no decals, it
        // is returned unchanged.
        IReadOnlyList<GarleZa.Core.Rocket.Decal.Decal> fallback = DecalTargets.FollowAnchors(source, parts);
        if (source.Decals.Count == 0)
        {
            return fallback;
        }

        var mirrored = new List<GarleZa.Core.Rocket.Decal.Decal>(source.Decals.Count);
        for (int i = 0; i < source.Decals.Count; i++)
        {
            GarleZa.Core.Rocket.Decal.Decal decal = source.Decals[i];
            string anchor = decal.AnchorPartInstanceId;
            // A decal counts as anchored only when its part exists both in the source and in the
            // mirrored list. It then takes entry i of the follow result and toggles MirrorX.
            if (anchor != null && source.ByInstanceId(anchor) != null && ContainsPart(parts, anchor))
            {
                mirrored.Add(fallback[i].WithMirrorX(!decal.MirrorX));
                continue;
            }

            // Unanchored decals sit on the blueprint surface and flip across the span.
            double MirroredStart(long gridX, double subX, double effW) =>
                minX + maxX - (gridX + subX) - effW;
            double x = MirroredStart(decal.GridX, decal.SubX, decal.GridEffW);
            // The tiny nudge keeps a value such as 6.9999999999 from flooring to 6.
            long gridX = (long)Math.Floor(x + 1e-9);
            // With two's complement masking, quarter turn 1 becomes 3 and 3 becomes 1, while 0 and
            // 2 stay as they are.
            int rotation = (-decal.Rotation) & 3;
            mirrored.Add(decal
                .With(gridX: gridX, rotation: rotation, subX: NormalizedRemainder(x, gridX))
                .WithFreeAngle(NegateClean(decal.FreeAngleDeg))
                .WithMirrorX(!decal.MirrorX));
        }

        return mirrored;
    }

    /// <summary>
    /// A linear scan by instance id, so each call costs time proportional to the part count.
    /// </summary>
    private static bool ContainsPart(IReadOnlyList<GridPart> parts, string instanceId)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].InstanceId == instanceId)
            {
                return true;
            }
        }
        return false;
    }

    private static double NormalizedRemainder(double value, long floor)
    {
        double remainder = value - floor;
        // A remainder within 1e-9 of zero is stored as exactly 0.0.
        return Math.Abs(remainder) < 1e-9 ||
               Math.Abs(remainder - 1.0) < 1e-9 ? 0.0 : remainder;
    }

    /// <summary>
    /// Returns positive zero for zero input, so a flip never produces −0.0. A negative zero would
    /// compare equal but can format as "-0".
    /// </summary>
    private static double NegateClean(double value) => value == 0.0 ? 0.0 : -value;
}
