using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

internal sealed partial class PlanetVisualController
{
    /// <summary>Rock colour for a body whose rocks name no tint.</summary>
    private const uint DefaultRockTint = 0xFF8A7F72;

    /// <summary>
    /// The body's surface rocks along the painted ground arc: every candidate cell of the body's
    /// deterministic scatter (<see cref="SurfaceRocks"/>) inside the arc's angles holds at most one
    /// rock, stood on the arc's ground at its angle and drawn as a quad of the rock atlas, tilted
    /// off the local up, fading in as it grows past a pixel or so. Structure footprints and rocks
    /// already collected stay empty.
    /// </summary>
    private void DrawSurfaceRocks(Vector2[] arcPts, double[] angles, Vec2D bodyOffset)
    {
        BodyRocks? rocks = Body?.Appearance.Rocks;
        int n = Math.Min(arcPts.Length, angles.Length);
        if (rocks is not { IsDrawable: true } || n < 2) return;
        Texture2D atlas = RockAtlas();
        if (atlas == null) return;
        // Rocks smaller than the minimum on screen are skipped outright.
        if (rocks.MaxSizeMetres * 2 * CameraZoom < RockMinPx) return;
        EnsureStructureSpans();
        HashSet<long>? collected = CollectedRockCellsProvider?.Invoke(Body.Id);
        long cellCount = SurfaceRocks.CellCount(rocks, Body.Radius);
        double cellAngle = Math.Tau / cellCount;
        Color tint = ColorFromAARRGGBB(rocks.Tint ?? DefaultRockTint);
        double first = Math.Min(angles[0], angles[n - 1]), last = Math.Max(angles[0], angles[n - 1]);
        long firstCell = (long)Math.Floor(first / cellAngle), lastCell = (long)Math.Ceiling(last / cellAngle);
        int drawn = 0, segment = 0;
        for (long cell = firstCell; cell <= lastCell && drawn < MaxRocksPerPaint; cell++)
        {
            if (!SurfaceRocks.TryInstance(rocks, cellCount, cell, RockAtlasGrid * RockAtlasGrid, out SurfaceRockInstance rock))
                continue;
            long wrapped = ((cell % cellCount) + cellCount) % cellCount;
            if (collected != null && collected.Contains(wrapped)) continue;
            double angle = (cell + rock.Offset) * cellAngle;
            if (angle < first || angle > last || InStructureSpan(angle)) continue;
            double px = rock.SizeMetres * 2 * CameraZoom;
            if (px < RockMinPx) continue;
            // The ground under the rock, between the two arc samples around its angle.
            while (segment + 2 < n && angles[segment + 1] < angle) segment++;
            double span = angles[segment + 1] - angles[segment];
            float t = span > 0 ? (float)Math.Clamp((angle - angles[segment]) / span, 0, 1) : 0f;
            Vector2 ground = arcPts[segment].Lerp(arcPts[segment + 1], t);
            double ux = ground.X - bodyOffset.X, uy = ground.Y - bodyOffset.Y;
            double length = Math.Sqrt(ux * ux + uy * uy);
            if (length <= 0) continue;
            ux /= length;
            uy /= length;
            // The tangent runs with increasing angle; local up is away from the body.
            double tx = -uy, ty = ux;
            float fade = (float)Math.Clamp((px - RockMinPx) / (RockFullPx - RockMinPx), 0, 1);
            Color color = tint * (float)rock.Brightness;
            color.A = rocks.Alpha * fade;
            double size = rock.SizeMetres;
            // The atlas cell is square; its baseline sits a share of the way up the cell.
            double bottom = -RockArtBaselineFrac * size * 2;
            EmitRockQuad(ground.X, ground.Y, tx, ty, ux, uy, Math.Cos(rock.TiltRad), Math.Sin(rock.TiltRad),
                -size, size, bottom, bottom + size * 2, rock.Shape, rock.Flip ? -1f : 1f, color);
            drawn++;
        }
        FlushTexturedBatch(atlas, _rockCanvas.GetCanvasItem());
    }

    /// <summary>Debug overlay: the material field's solid boundary (and its edited chunks) as lines.</summary>
    private void DrawSolidBoundaryDebug(Vec2D bodyOffset)
    {
        MaterialField2D? field = Body?.MaterialField;
        if (field == null) return;
        Rid canvas = _host.GetCanvasItem();
        float width = (float)(1.5 / Math.Max(CameraZoom, 1e-9));
        var offset = new Vector2((float)bodyOffset.X, (float)bodyOffset.Y);
        foreach (MaterialBoundary2D b in field.Boundaries)
            RenderingServer.CanvasItemAddLine(canvas, offset + new Vector2((float)b.A.X, (float)b.A.Y),
                offset + new Vector2((float)b.B.X, (float)b.B.Y), Colors.Magenta, width);
        foreach (MaterialBoundary2D b in field.EditedBoundaries)
            RenderingServer.CanvasItemAddLine(canvas, offset + new Vector2((float)b.A.X, (float)b.A.Y),
                offset + new Vector2((float)b.B.X, (float)b.B.Y), Colors.Cyan, width);
    }
}
