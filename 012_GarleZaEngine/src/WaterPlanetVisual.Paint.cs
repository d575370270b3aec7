using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

public partial class WaterPlanetVisual
{
    /// <summary>
    /// Paints the body's mapped terrain and water for one view: the body's art and water map are
    /// bound on a body change, the map is anchored at the texel under the view centre (so UVs stay
    /// small), and the surface is drawn either as the material mesh (authored masks) or as one strip
    /// column per arc angle: terrain from the surface chain's ground down to the closure depth, the
    /// rock above each gap in the ground, a backing band under the sea, and water from the wave
    /// crest down to the column's water floor.
    /// Edited (dug or built) contour chunks in view are drawn over it as cut triangles.
    /// </summary>
    /// <param name="angles">Column angles around the body, in its frame; <paramref name="count"/> of
    /// them are used (all when negative).</param>
    /// <param name="offset">Body centre minus view focus, in metres.</param>
    /// <param name="unitsPerMetre">Canvas units a metre, turned by <paramref name="cameraAngle"/>
    /// and placed at <paramref name="canvasOffset"/>.</param>
    public void Paint(CelestialBody body, Texture2D? picture, double[] angles, SurfaceChain chain,
        Vec2D offset, double closureDepth, Vec2D viewCentre, double visibleRadius, double metresPerPixel,
        double unitsPerMetre, double cameraAngle, Vector2 canvasOffset, int count)
    {
        if (body.Water is not { } water) return;
        Configure(body);
        var projection = _projection!;
        if (count < 0) count = angles.Length;
        count = Math.Min(count, Math.Min(angles.Length, chain.Count));
        var seaRadius = body.Radius + water.SeaLevel;
        var crestRadius = seaRadius + water.WaveEnvelopeMetres;
        _waveOriginAngle = Math.Atan2(viewCentre.Y, viewCentre.X);
        _paintedWaves = ApplyZoom(water, seaRadius, metresPerPixel) > 0f;
        var cosine = Math.Cos(cameraAngle);
        var sine = Math.Sin(cameraAngle);
        // The limb shading reads the body centre in canvas units.
        var centreUnits = offset * unitsPerMetre;
        _limbCentre = new Vec2D(canvasOffset.X + centreUnits.X * cosine - centreUnits.Y * sine,
            canvasOffset.Y + centreUnits.X * sine + centreUnits.Y * cosine);
        _limbUnits = unitsPerMetre;
        _limbAngle = cameraAngle;

        // The map is anchored at the texel under the view centre.
        var centreUv = projection.UvAt(viewCentre);
        var origin = new Vector2I((int)Math.Floor(centreUv.X * _coordinateSize), (int)Math.Floor(centreUv.Y * _coordinateSize));
        if (_mapOriginTexel != origin)
        {
            _mapOriginTexel = origin;
            _terrainMaterial!.SetShaderParameter(SnMapOriginTexel, origin);
            _waterMaterial!.SetShaderParameter(SnMapOriginTexel, origin);
            if (water.Map is not null)
            {
                Span<double> kernel = stackalloc double[16];
                projection.Field.CopyCellKernel(origin.X, origin.Y, kernel);
                SetKernelRow(SnKernelRow0, kernel[..4]);
                SetKernelRow(SnKernelRow1, kernel[4..8]);
                SetKernelRow(SnKernelRow2, kernel[8..12]);
                SetKernelRow(SnKernelRow3, kernel[12..16]);
            }
            var detailOrigin = new Vector2(
                (float)WaterPlanetGeometry.DetailOriginAt(origin.X, _coordinateSize, _mapTexelMetres, DetailPeriodXMetres),
                (float)WaterPlanetGeometry.DetailOriginAt(origin.Y, _coordinateSize, _mapTexelMetres, DetailPeriodYMetres));
            _terrainMaterial.SetShaderParameter(SnDetailOrigin, detailOrigin);
            _waterMaterial.SetShaderParameter(SnDetailOrigin, detailOrigin);
            _coast.SetOrigin(origin);
        }
        bool hasPicture = picture != null;
        if (_hasPicture != hasPicture)
        {
            _hasPicture = hasPicture;
            _terrainMaterial!.SetShaderParameter(SnHasPicture, hasPicture);
        }

        _bandMesh.Begin();
        if (WaterPlanetGeometry.UsesMaterialMesh(body))
            PaintMaterial(body, picture, angles, count, offset, closureDepth, viewCentre, visibleRadius,
                metresPerPixel, unitsPerMetre, cameraAngle, canvasOffset, origin);
        else
            PaintColumns(body, picture, angles, chain, count, offset, closureDepth, viewCentre, seaRadius,
                crestRadius, unitsPerMetre, cosine, sine, canvasOffset, origin);
        _bandMesh.Submit(_bands, picture?.GetRid() ?? default);
        PaintCuts(body, picture, offset, viewCentre, visibleRadius, metresPerPixel, unitsPerMetre,
            cosine, sine, canvasOffset, origin, seaRadius);
        Painted = true;
    }

    /// <summary>One terrain and one water strip column per arc angle.</summary>
    private void PaintColumns(CelestialBody body, Texture2D? picture, double[] angles, SurfaceChain chain, int count,
        Vec2D offset, double closureDepth, Vec2D viewCentre, double seaRadius, double crestRadius,
        double unitsPerMetre, double cosine, double sine, Vector2 canvasOffset, Vector2I origin)
    {
        var water = body.Water!;
        if (count < 2)
        {
            _terrain.Submit(_terrainIndices, 0, _terrainVertices, _colors, _terrainUvs, 0, default);
            _water.Submit(_indices, 0, _waterVertices, _waterColors, _waterUvs, 0, default);
            return;
        }
        EnsureColumnScratch(count);
        int kept = FillAll(_colKeep, count);
        EnsureBuffers(kept);
        var mapped = water.Map is not null;
        var pictureMapping = BodyArtBinder.PictureFor(body);
        // Canvas position of the body centre, and the map texel of the body centre.
        var centre = offset * unitsPerMetre;
        var shift = new ColumnShift
        {
            shiftX = canvasOffset.X + centre.X * cosine - centre.Y * sine,
            shiftY = canvasOffset.Y + centre.X * sine + centre.Y * cosine,
        };
        var uvCentre = _projection!.UvAt(default);
        shift.uvShiftX = uvCentre.X * _coordinateSize - 0.5 - origin.X;
        shift.uvShiftY = uvCentre.Y * _coordinateSize - 0.5 - origin.Y;
        var viewRadius = viewCentre.Length;
        void AddBandVertex(double r, double uvScale, in ColumnAxis at)
        {
            _bandMesh.Add(default, default, new Color(0f, 1f, 1f, 1f));
            WriteColumnVertex(_bandMesh.Vertices, _bandMesh.Uvs, _bandMesh.Count - 1, r, uvScale, in shift, in at);
        }
        var previousAxis = default(ColumnAxis);
        var previousScale = 1d;
        for (var k = 0; k < kept; k++)
        {
            var i = _colKeep[k];
            _colCos[i] = Math.Cos(angles[i]);
            _colSin[i] = Math.Sin(angles[i]);
            var ground = chain.GroundAt(i);
            var column = WaterPlanetGeometry.ColumnAt(ground, crestRadius, closureDepth, viewRadius);
            _colPinned[i] = ground >= seaRadius;
            // Terrain from the ground down to the closure; the backing band from the sea surface
            // down to the ground where the sea covers it.
            var r = i * TerrainVerticesPerColumn;
            _colRadii[r] = ground;
            _colRadii[r + 1] = column.InnerGround;
            _colRadii[r + 2] = _colPinned[i] ? ground : crestRadius;
            _colRadii[r + 3] = ground;

            var direction = new Vec2D(_colCos[i], _colSin[i]);
            var axis = new ColumnAxis
            {
                axisX = (direction.X * cosine - direction.Y * sine) * unitsPerMetre,
                axisY = (direction.X * sine + direction.Y * cosine) * unitsPerMetre,
            };
            var uvDirection = _projection.UvAt(direction) - uvCentre;
            axis.uvAxisX = uvDirection.X * _coordinateSize;
            axis.uvAxisY = uvDirection.Y * _coordinateSize;
            var pictureScale = WaterPlanetGeometry.PictureScale(mapped, pictureMapping, seaRadius, ground, body.MaxSurfaceRadius);
            for (var v = 0; v < TerrainVerticesPerColumn; v++)
            {
                var index = k * TerrainVerticesPerColumn + v;
                WriteColumnVertex(_terrainVertices, _terrainUvs, index, _colRadii[r + v], pictureScale, in shift, in axis);
                _colors[index] = new Color(0f, 1f, 1f, v < 2 ? 1f : BackingBandAlpha);
            }

            // The rock above each gap in the ground (cave roofs, arches), from the previous
            // column to this one, drawn as terrain down to no deeper than the column's closure.
            for (var b = 0; k > 0 && b < chain.VoidCountAt(i - 1); b++)
            {
                if (!WaterPlanetGeometry.TrySolidBand(chain, i - 1, b, column.InnerGround, out var band)) continue;
                AddBandVertex(band.Outer0, previousScale, in previousAxis);
                AddBandVertex(band.Outer1, pictureScale, in axis);
                AddBandVertex(band.Inner1, pictureScale, in axis);
                AddBandVertex(band.Outer0, previousScale, in previousAxis);
                AddBandVertex(band.Inner1, pictureScale, in axis);
                AddBandVertex(band.Inner0, previousScale, in previousAxis);
            }
            previousAxis = axis;
            previousScale = pictureScale;

            // Water from the crest (or the dry ground) down to the column's water floor.
            var surface = _colPinned[i] ? ground : crestRadius;
            var shore = mapped ? (float)(water.Map!.DistanceAtAngle(angles[i]) / Math.Max(water.WaveLengthMetres, 1d)) : 1f;
            var phase = _waveAmplitude > 0 ? (float)Math.IEEERemainder(angles[i] - _waveOriginAngle, Math.Tau) : 0f;
            WriteColumnVertex(_waterVertices, _waterUvs, k * 2, surface, 1d, in shift, in axis);
            WriteColumnVertex(_waterVertices, _waterUvs, k * 2 + 1, Math.Min(column.InnerWater, surface), 1d, in shift, in axis);
            var depthScale = Math.Max(water.MaxDepth, 1d);
            _waterColors[k * 2] = new Color((float)((seaRadius - surface) / depthScale), phase, shore, 1f);
            _waterColors[k * 2 + 1] = new Color((float)((seaRadius - column.InnerWater) / depthScale), phase, shore, 1f);
        }
        _terrain.Submit(_terrainIndices, (kept - 1) * 12, _terrainVertices, _colors, _terrainUvs,
            kept * TerrainVerticesPerColumn, picture?.GetRid() ?? default);
        _water.Submit(_indices, (kept - 1) * 6, _waterVertices, _waterColors, _waterUvs, kept * 2, default);
    }

    /// <summary>The cut triangles of every edited contour chunk in view, drawn over the surface.</summary>
    private void PaintCuts(CelestialBody body, Texture2D? picture, Vec2D offset, Vec2D viewCentre,
        double visibleRadius, double metresPerPixel, double unitsPerMetre, double cosine, double sine,
        Vector2 canvasOffset, Vector2I origin, double seaRadius)
    {
        var field = body.MaterialField;
        if (field is null || field.EditedContourChunkCount == 0)
        {
            if (_cuts.Visible) _cuts.Visible = false;
            return;
        }
        var context = new CutContext
        {
            field = field, metresPerPixel = metresPerPixel, viewCentre = viewCentre,
            visibleRadius = visibleRadius, body = body, mapped = body.Water?.Map is not null,
            pictureMapping = BodyArtBinder.PictureFor(body), seaRadius = seaRadius,
            pictureRadius = body.MaxSurfaceRadius, offset = offset, unitsPerMetre = unitsPerMetre,
            canvasOffset = canvasOffset, cosine = cosine, sine = sine, map = _projection!, origin = origin,
        };
        var vertices = 0;
        for (var chunk = 0; chunk < field.EditedContourChunkCount; chunk++)
            if (IsChunkVisible(chunk, in context))
                vertices += field.CutTriangleChunkAt(chunk).Length * 3;
        EnsureCutBuffers(vertices);
        for (var chunk = 0; chunk < field.EditedContourChunkCount; chunk++)
        {
            if (!IsChunkVisible(chunk, in context)) continue;
            foreach (var triangle in field.CutTriangleChunkAt(chunk))
            {
                AppendCutVertex(triangle.A, ref context);
                AppendCutVertex(triangle.B, ref context);
                AppendCutVertex(triangle.C, ref context);
            }
        }
        _cutCount = context.cutCount;
        if (_cuts.Visible != _cutCount > 0) _cuts.Visible = _cutCount > 0;
        _cuts.Submit(_cutIndices, _cutCount, _cutVertices, _cutColors, _cutUvs, _cutCount, picture?.GetRid() ?? default);
    }
}
