/*
 * Builds, caches and draws the galactic map's star meshes. Each frame,
 * DrawBatchedGalacticStarField resolves a fine and a coarse StarMeshLevel for the visible area. A
 * level whose mesh no longer covers the view starts a bake on the thread pool, and a later frame
 * turns the finished StarMeshData into Godot meshes on the main thread. The bakes sample
 * procedural and catalogue stars into a cell-keyed collection and split off remnants. Each kept
 * star is laid out as a textured quad relative to the region origin. KeepStarMeshLevels holds one
 * earlier level as a backfill and prunes the rest, and drawing blends the three levels by weight
 * and takes labels from one of them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using Vec2D = GarleZa.Core.Maths.Vec2D;
using static GarleZa.Core.Galaxy.GalacticMapScale;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Finds or creates the level for this cell size and reference scale. It promotes a finished
    /// bake to Ready and starts a new bake when Ready does not cover the view. It never blocks on a
    /// running bake, and it always returns a level, which it adds to levels if it was new.
    /// </summary>
    private MapViewController.StarMeshLevel? ResolveStarMeshLevel(
        List<MapViewController.StarMeshLevel> levels, double cellSize, Vec2D visibleMin,
        Vec2D visibleMax, Func<StarMeshRegion, float, bool, GeneratedStarMapCache, StarMeshBuffers, StarMeshData> bake,
        bool needSamples = false, double reference = double.NaN)
    {
        // NaN only marks an omitted argument, and it must be replaced before the lookup. NaN never
        // compares equal to itself, so a NaN reference would miss every stored level and add a new
        // one on each call.
        if (double.IsNaN(reference)) reference = DefaultReference(cellSize);
        MapViewController.StarMeshLevel? level = null;
        foreach (var existing in levels)
            if (existing.CellSize == cellSize && existing.Reference == reference) { level = existing; break; }
        if (level == null)
        {
            level = new MapViewController.StarMeshLevel { CellSize = cellSize, Reference = reference };
            levels.Add(level);
        }

        // Device resources are owned by the main thread.
        var pending = level.Pending;
        // Only a completed task is inspected, so a running bake is left alone and checked again on
        // a later call.
        if (pending is { IsCompleted: true })
        {
            // Pending is cleared before the result is read, so a success and a failure both free
            // the level to start its next bake.
            level.Pending = null;
            if (pending.IsCompletedSuccessfully)
            {
                // The baked data is disposed at the end of this block, after UploadStarMesh has
                // built the cache from it.
                using var data = pending.Result;
                // The previous cache is disposed before it is replaced, so each level holds at
                // most one uploaded mesh.
                level.Ready?.Dispose();
                level.Ready = UploadStarMesh(data, level.PendingRegion);
                level.ReadyHasSamples = level.PendingHasSamples;
            }
            else
            {
                level.FailedRegion = level.PendingRegion; // Do not resubmit a known-bad region each frame.
                GD.PushWarning("Star mesh bake failed: " + pending.Exception?.GetBaseException().Message);
            }
        }

        // Ready must cover the visible rectangle plus one cell on every side. For example, with
        // cellSize 10 and a view from 0 to 100, it must contain -10 to 110 on each axis. When
        // samples are needed, a mesh baked without them counts as stale.
        var margin = new Vec2D(cellSize, cellSize);
        bool current = level.Ready is { } ready && ready.Contains(visibleMin - margin, visibleMax + margin)
                       && (!needSamples || level.ReadyHasSamples);
        // Counts frames where a level left over from history is already current, so it is reused
        // without a rebake.
        if (current && !level.SelectedLastTime)
            PerfProbe.Count("MapView.FieldHistoryHits", 1);
        if (!current && level.Pending == null)
        {
            // A bake is started only when the level is stale and idle, and only for a region other
            // than the last one that failed.
            var region = StarMeshRegion.Around(visibleMin, visibleMax, cellSize, reference);
            if (level.FailedRegion != region)
            {
                // The pixel scale and the star cache are read here on the main thread, and the
                // worker uses only these captured copies.
                float scale = MapPx(1f);
                level.PendingRegion = region;
                level.PendingHasSamples = needSamples;
                var stars = GeneratedStars;
                // The in-flight count goes up before the task is queued, and the finally block
                // lowers it whether the bake returns or throws.
                Interlocked.Increment(ref _starMeshJobsInFlight);
                level.Pending = Task.Run(() =>
                {
                    using var allocation = PerfProbe.MeasureWorkerAllocation("MapView.StarMeshBake");
                    try
                    {
                        // The deep-sky catalogue is held in scope only for the length of this
                        // bake.
                        using var deepSky = DeepSkyCatalog.Use(stars.Overlay.DeepSky);
                        return bake(region, scale, needSamples, stars, _starMeshBuffers);
                    }
                    finally { Interlocked.Decrement(ref _starMeshJobsInFlight); }
                });
            }
        }
        // The flag is set whenever this level still has a bake outstanding; nothing in this method
        // clears it.
        if (level.Pending != null) _starMeshAwaitingUpload = true;
        return level;
    }

    /// <summary>While the fine or coarse level is not ready, keeps the nearest previously selected Ready level
    /// as a backfill so a reverse zoom does not flash stars off for one rebake. Unselected levels drop their
    /// pending bake and are removed once they hold nothing.</summary>
    private MapViewController.StarMeshLevel? KeepStarMeshLevels(
        List<MapViewController.StarMeshLevel> levels, MapViewController.StarMeshLevel? fine, MapViewController.StarMeshLevel? coarse)
    {
        MapViewController.StarMeshLevel? kept = null;
        // A backfill is looked for only while the fine or coarse level still lacks a mesh.
        if (fine?.Ready == null || coarse?.Ready == null)
        {
            // Falls back to a target of 1 when neither the fine nor the coarse level is given.
            double target = fine?.Reference ?? coarse?.Reference ?? 1;
            double best = double.PositiveInfinity;
            foreach (var level in levels)
            {
                if (ReferenceEquals(level, fine) || ReferenceEquals(level, coarse)
                    || level.Ready == null || !level.SelectedLastTime) continue;
                // Closeness is the absolute log of the scale ratio, so a level at half and a level
                // at double the target are equally near. For example, with target 2, levels at 1
                // and at 4 both score about 0.693. Because of the strict less-than, the earlier of
                // the two wins.
                double gap = Math.Abs(Math.Log(level.Reference / target));
                if (gap < best) { best = gap; kept = level; }
            }
        }
        // The loop runs in reverse so that RemoveAt does not shift an entry that has not been
        // visited yet.
        for (int i = levels.Count - 1; i >= 0; i--)
        {
            var level = levels[i];
            // The kept level is marked as selected too. This keeps it eligible as a backfill on
            // the next frame, since only levels selected last time can be chosen.
            level.SelectedLastTime = ReferenceEquals(level, fine) || ReferenceEquals(level, coarse) || ReferenceEquals(level, kept);
            if (level.SelectedLastTime) level.LastUsedFrame = _galaxyFrame;
            else
            {
                // An unselected level loses its outstanding bake. It stays in the list only while
                // it still holds an uploaded mesh that can serve later as history.
                DiscardStarBake(level.Pending);
                level.Pending = null;
                if (level.Ready == null) levels.RemoveAt(i);
            }
        }
        return kept;
    }

    /// <summary>
    /// Disposes every level and empties the list.
    /// </summary>
    private static void DisposeStarMeshLevels(List<MapViewController.StarMeshLevel> levels)
    {
        foreach (var level in levels) level.Dispose();
        levels.Clear();
    }

    /// <summary>
    /// Turns baked data into a cache that can be drawn. It must run on the main thread, because it
    /// creates the meshes and pairs each label system with the opacity at the same index.
    /// </summary>
    private GalacticStarMeshCache UploadStarMesh(StarMeshData data, StarMeshRegion region)
    {
        using var perf = PerfProbe.Measure("MapView.GalacticMeshUpload");
        var labels = new GalacticVisualLabel[data.LabelSystems.Length];
        for (var index = 0; index < labels.Length; index++)
        {
            var system = data.LabelSystems[index];
            // The label dot alpha is the label opacity scaled by the glyph alpha for the star's
            // catalogue brightness.
            labels[index] = new GalacticVisualLabel(system.Id, system.PositionLightYears, StarLabel(system),
                CatalogStarColour(system), data.LabelOpacities[index], LabelPriority(system),
                data.LabelOpacities[index] * GalacticStarLod.StarGlyphAlpha(CatalogStarBrightness(system)));
        }

        return new GalacticStarMeshCache
        {
            CellSizeLightYears = region.CellSize, MinCellX = region.MinCellX, MaxCellX = region.MaxCellX,
            MinCellY = region.MinCellY, MaxCellY = region.MaxCellY, OriginLightYears = region.Origin,
            // Each star becomes one two-triangle quad.
            Mesh = UploadStarQuads(data.Stars), StarCount = data.Stars.StarCount,
            DetailMesh = data.Detail.StarCount > 0 ? UploadStarQuads(data.Detail) : null,
            DetailCount = data.Detail.StarCount, Labels = labels,
            HistoryChargeBytes = StarMeshHistoryCharge(data, labels), Samples = data.Samples, Remnants = data.Remnants,
        };
    }

    private static ArrayMesh UploadStarQuads(StarMeshArrays quads)
    {
        using var perf = PerfProbe.MeasureDeep("MapView.StarUploadQuads");
        // Each star is counted as 152 bytes: 4 vertices of 8-byte position, 16-byte colour and
        // 8-byte UV, plus 6 four-byte indices. The count is taken before the empty check, so
        // zero-star uploads add nothing.
        PerfProbe.Count("MapView.StarUploadBytes", quads.StarCount * (4L * (sizeof(float) * 2 + sizeof(float) * 4 + sizeof(float) * 2) + 6 * sizeof(int)));
        PerfProbe.Count("MapView.StarUploadStars", quads.StarCount);
        var mesh = new ArrayMesh();
        // With no stars, the method returns a mesh with no surface instead of adding an empty one.
        if (quads.StarCount == 0) return mesh;

        var arrays = new Godot.Collections.Array();
        try
        {
            // Godot expects the surface array to be sized to ArrayType.Max, and the slots not set
            // below stay empty.
            arrays.Resize((int)Mesh.ArrayType.Max);
            // Only the written prefix goes into each array: 4 entries per star for vertex data and
            // 6 for indices.
            using var vertices = Variant.CreateFrom(quads.Vertices.AsSpan(0, quads.StarCount * 4));
            using var colours = Variant.CreateFrom(quads.Colours.AsSpan(0, quads.StarCount * 4));
            using var uvs = Variant.CreateFrom(quads.Uvs.AsSpan(0, quads.StarCount * 4));
            using var indices = Variant.CreateFrom(quads.Indices.AsSpan(0, quads.StarCount * 6));
            arrays[(int)Mesh.ArrayType.Vertex] = vertices;
            arrays[(int)Mesh.ArrayType.Color] = colours;
            arrays[(int)Mesh.ArrayType.TexUV] = uvs;
            arrays[(int)Mesh.ArrayType.Index] = indices;
            using (PerfProbe.MeasureDeep("MapView.StarUploadNativeSurface"))
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }
        finally { arrays.Dispose(); }
    }

    /// <summary>
    /// Featured systems get FeaturedLabelPriority added to their brightness.
    /// DrawBatchedGalacticStarLabels uses that threshold to give them the famous-label fade.
    /// </summary>
    private static float LabelPriority(StarSystemDef system) =>
        (system.IsFeatured ? FeaturedLabelPriority : 0f) + CatalogStarBrightness(system);

    /// <summary>
    /// Bakes the stars of one star field for a region. Remnants go to their own list. Every other
    /// sample is faded by the outskirts opacity of the galaxy's density-scaled light at its offset
    /// from the galaxy centre, and samples with opacity of 0.01 or less are dropped. When
    /// keepSamples is set, samples are returned unfiltered, remnants included.
    /// </summary>
    private static StarMeshData BakeGalaxyFieldStars(GalaxyStarField field, StarMeshRegion region, bool keepSamples,
        float pixelScale, GeneratedStarMapCache mapStars, StarMeshBuffers buffers)
    {
        using var scratch = buffers.Scratch.Rent();
        var samples = scratch.Samples;
        // The sample cap is the region's cell count with a margin of three cells per axis, clamped
        // so it fits an int. For example, cells 0 to 9 on both axes give (9+3)×(9+3) = 144.
        field.QueryAtLevel(region.Min, region.Max, region.CellSize, samples,
            (int)Math.Min(268_435_455L, (region.MaxCellX - region.MinCellX + 3L) * (region.MaxCellY - region.MinCellY + 3L)),
            false);
        var stars = scratch.FieldStars;
        stars.EnsureCapacity(samples.Count);
        var remnants = scratch.Remnants;
        foreach (var sample in samples)
        {
            var glyph = mapStars.Appearance(sample);
            if (MeshRemnant.Is(glyph))
            {
                remnants.Add(MeshRemnant.Of(sample, glyph));
                continue;
            }
            float opacity = (float)GalacticStarLod.OutskirtsOpacity(field.Galaxy.StarDensityPeak
                * GalaxyDensity.LightAt(field.Galaxy, sample.PositionLightYears - field.Galaxy.PositionLightYears).Total);
            if (opacity <= 0.01f) continue;
            stars.Add(new GalacticVisualStar(sample.PositionLightYears, ProceduralStarColour(glyph.TemperatureK),
                glyph.Brightness, opacity, glyph.Brightness, -1));
        }

        return new StarMeshData
        {
            Stars = LayOutStarMesh(stars, region, pixelScale, buffers),
            Samples = keepSamples ? samples.ToArray() : Array.Empty<ProceduralStarSample>(),
            Remnants = remnants.ToArray()
        };
    }
    /// <summary>
    /// Bakes the Milky Way region from two sources: procedural samples, and catalogue systems that
    /// fall inside the region. Both feed the same cell-keyed detailStars collection through
    /// AddGalacticVisual. It then derives the label list from the catalogue systems that kept their
    /// cell, and optionally the matching procedural samples.
    /// </summary>
    private static StarMeshData BakeMilkyWayStars(
   StarMeshRegion region, float pixelScale, bool keepSamples, GeneratedStarMapCache mapStars, StarMeshBuffers buffers)
    {
        using var scratch = buffers.Scratch.Rent();
        double cellSize = region.CellSize;
        var budget = new GalacticVisualBudget { cellSize = cellSize };
        var min = region.Min;
        var max = region.Max;

        var proceduralSamples = scratch.Samples;
        // An empty galaxy skips procedural sampling, so only catalogue systems are baked.
        if (!mapStars.Overlay.EmptyGalaxy)
            ProceduralGalaxySampler.QueryVisualLevelInto(
                min,
                max,
                cellSize,
                proceduralSamples,
                (int)Math.Max(2500L, Math.Min(268_435_455L, region.CellCount)));

        var detailStars = scratch.Cells;
        detailStars.EnsureCapacity(proceduralSamples.Count + 64);
        var remnants = scratch.Remnants;
        foreach (var sample in proceduralSamples)
        {
            var glyph = mapStars.Appearance(sample);
            if (MeshRemnant.Is(glyph))
            {
                remnants.Add(MeshRemnant.Of(sample, glyph));
                continue;
            }
            AddGalacticVisual(
                detailStars,
                sample.PositionLightYears,
                new GalacticVisualStar(
                    sample.PositionLightYears,
                    ProceduralStarColour(glyph.TemperatureK),
                    glyph.Brightness,
                    1f,
                    glyph.Brightness,
                    -1),
                ref budget);
        }

        var candidates = scratch.LabelCandidates;
        var outskirts = scratch.Detail;
        // The catalogue outskirts are laid out only when the full-catalogue fade is above zero at
        // half the level's reference scale.
        bool maximumDetail = GalacticStarLod.FullCatalogAlpha(region.ReferenceLightYearsPerPixel * 0.5) > 0f;
        bool virtualGalaxy = mapStars.Overlay.EmptyGalaxy; // an unloaded world still has a real catalogue
        foreach (var system in mapStars.Overlay.Catalog.Systems)
        {
            var position = system.PositionLightYears;
            if (position.X < min.X || position.X > max.X || position.Y < min.Y || position.Y > max.Y) continue;
            // Outside a virtual galaxy, each catalogue star's opacity is one minus the procedural
            // blend at its distance from Sol, and stars that end up at or below 0.001 are skipped.
            float opacity = virtualGalaxy ? 1f
                : (float)(1d - ProceduralGalaxySampler.ProceduralBlend(system.DistanceFromSolLightYears));
            if (opacity <= 0.001f) continue;

            float brightness = CatalogStarBrightness(system);
            var star = new GalacticVisualStar(position, CatalogStarColour(system), brightness,
                opacity, brightness * opacity, -1);
            if (!GalacticStarLod.KeepCatalogOverview(system))
            {
                // Stars outside the overview remain as points, but their names wait for real zoom.
                if (maximumDetail) outskirts.Add(star);
                continue;
            }

            // A system becomes a label candidate only if its magnitude is at or below the labelled
            // limit and its glyph is at least 0.3 visible. A missing magnitude is read as 13. The
            // stored label value is the candidate's index, or -1 for no label.
            int label = system.ApparentMagnitude.GetValueOrDefault(13) <= LabelledStarMaximumMagnitude
                && opacity * GalacticStarLod.StarGlyphAlpha(brightness) >= 0.3f ? candidates.Count : -1;
            if (label >= 0) candidates.Add((system, opacity, LabelPriority(system)));
            AddGalacticVisual(detailStars, position, star with { Label = label }, ref budget);
        }

        // Only candidates whose star survived as the entry for its cell are flagged, so a label
        // never names a star that lost its cell.
        var usedByCell = scratch.LabelFlags(candidates.Count);
        foreach (var selected in detailStars.Values)
            if (selected.Label >= 0) usedByCell[selected.Label] = true;
        var labelled = scratch.Labelled;
        labelled.EnsureCapacity(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
            if (usedByCell[i]) labelled.Add(candidates[i]);
        // Sorted by descending priority, so the cap below keeps the highest-priority labels.
        labelled.Sort((left, right) => right.Priority.CompareTo(left.Priority));
        int cached = Math.Min(labelled.Count, MaximumCachedStarLabels);
        var systems = new StarSystemDef[cached];
        var opacities = new float[cached];
        // The priority is dropped here, because UploadStarMesh recomputes it from each system.
        for (int i = 0; i < cached; i++) (systems[i], opacities[i], _) = labelled[i];

        var samples = Array.Empty<ProceduralStarSample>();
        // Retained samples are all remnants, plus each procedural sample that is the one occupying
        // its cell in detailStars.
        if (keepSamples)
        {
            var retained = scratch.RetainedSamples;
            retained.EnsureCapacity(proceduralSamples.Count);
            foreach (var sample in proceduralSamples)
            {
                if (MeshRemnant.Is(mapStars.Appearance(sample)))
                {
                    retained.Add(sample);
                    continue;
                }
                // This key must match the cell key AddGalacticVisual uses for detailStars, or
                // retained samples will not line up.
                var cellXY = ((long)Math.Floor(sample.PositionLightYears.X / cellSize),
                    (long)Math.Floor(sample.PositionLightYears.Y / cellSize));
                // Matching on position picks out the sample that won its cell, not just any sample
                // that falls inside the cell.
                if (detailStars.TryGetValue(cellXY, out var detailSample)
                    && detailSample.PositionLightYears.Equals(sample.PositionLightYears)) retained.Add(sample);
            }
            samples = retained.ToArray();
        }
        return new StarMeshData
        {
            Samples = samples,
            Stars = LayOutStarMesh(detailStars.Values, region, pixelScale, buffers),
            Detail = outskirts.Count > 0 ? LayOutStarMesh(outskirts, region, pixelScale, buffers) : StarMeshArrays.Empty,
            Remnants = remnants.ToArray(),
            LabelSystems = systems,
            LabelOpacities = opacities,
        };
    }

    /// <summary>
    /// Writes one quad per star into arrays taken from the buffers. Positions are stored as offsets
    /// from the region origin: the subtraction is done in double before the cast to float, which
    /// keeps precision far from the origin.
    /// </summary>
    private static StarMeshArrays LayOutStarMesh(
        System.Collections.Generic.ICollection<GalacticVisualStar> stars, StarMeshRegion region,
        float pixelScale, StarMeshBuffers buffers)
    {
        int count = stars.Count;
        if (count == 0) return StarMeshArrays.Empty;

        var arrays = new StarMeshArrays(buffers, count);
        double reference = region.ReferenceLightYearsPerPixel;
        int starIndex = 0;
        foreach (var star in stars)
        {
            var centre = new Vector2(
                (float)(star.PositionLightYears.X - region.Origin.X),
                (float)(star.PositionLightYears.Y - region.Origin.Y));
            // Converts the glyph's pixel radius to light years. For example, 2 px × 0.55 ×
            // pixelScale 1 × 0.5 ly per pixel × 3 gives a half-width of 1.65 ly.
            var worldRadius = (float)(GalacticStarLod.StarGlyphRadiusPixels(star.Brightness, reference)
                                      * 0.55 * pixelScale * reference * 3d);
            // Vertex alpha is the star's opacity times the point opacity for its brightness, and
            // the draw calls multiply this by the level alpha.
            var tint = new Color(star.Colour, star.Opacity * StarPointOpacity(star.Brightness));
            WriteStarQuad(arrays.Vertices, arrays.Colours, arrays.Uvs, arrays.Indices, starIndex, centre, worldRadius, tint);
            starIndex++;
        }

        return arrays;
    }

    /// <summary>
    /// Fills the four corners and six indices for one star. Corners run (-,-), (+,-), (+,+), (-,+),
    /// UVs span the full texture, and the triangles are (0,1,2) and (0,2,3). For example, star 2
    /// writes vertices 8 to 11 and indices 12 to 17.
    /// </summary>
    private static void WriteStarQuad(
        Vector2[] vertices, Color[] colours, Vector2[] uvs, int[] indices, int starIndex, Vector2 centre,
        float radius, Color tint)
    {
        int vertex = starIndex * 4;
        vertices[vertex] = centre + new Vector2(-radius, -radius);
        vertices[vertex + 1] = centre + new Vector2(radius, -radius);
        vertices[vertex + 2] = centre + new Vector2(radius, radius);
        vertices[vertex + 3] = centre + new Vector2(-radius, radius);
        uvs[vertex] = new Vector2(0f, 0f);
        uvs[vertex + 1] = new Vector2(1f, 0f);
        uvs[vertex + 2] = new Vector2(1f, 1f);
        uvs[vertex + 3] = new Vector2(0f, 1f);
        colours[vertex] = colours[vertex + 1] = colours[vertex + 2] = colours[vertex + 3] = tint;
        int index = starIndex * 6;
        indices[index] = vertex; indices[index + 1] = vertex + 1; indices[index + 2] = vertex + 2;
        indices[index + 3] = vertex; indices[index + 4] = vertex + 2; indices[index + 5] = vertex + 3;
    }

    /// <summary>
    /// Draws one star glyph sized for the zoom and returns the point radius it drew.
    /// </summary>
    private float DrawStarGlyph(Vector2 at, float brightness, Color colour, float alpha,
        double lightYearsPerPixel, double soiRadiusLightYears = 0)
    {
        var (point, opacity) = StarPointAtZoom(
            MapPx((float)(GalacticStarLod.StarGlyphRadiusPixels(brightness, lightYearsPerPixel) * 0.55)),
            StarPointOpacity(brightness), soiRadiusLightYears, lightYearsPerPixel);
        DrawLuminousPoint(at, point, new Color(colour, alpha * opacity));
        return point;
    }

    /// <summary>
    /// Draws the galactic star field for one frame. Both levels come from the same list and go
    /// through KeepStarMeshLevels before the weights are computed, because the weights depend on
    /// which of the three levels have meshes. The fine, coarse and history levels are drawn in that
    /// order.
    /// </summary>
    private void DrawBatchedGalacticStarField(
        Vec2D min, Vec2D max,
        double lightYearsPerPixel, float alpha, StarSystemDef? current, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        var (fineSelection, coarseSelection, fineWeight, coarseWeight) =
            GalacticStarLod.MeshLevels(lightYearsPerPixel);
        // Samples are requested only while star labels are visible, because
        // CollectProceduralStarLabels reads them from the cache.
        var fineLevel = ResolveStarMeshLevel(_milkyWayStarLevels, fineSelection.CellLightYears, min, max, MilkyWayBake,
            StarLabelAlpha(lightYearsPerPixel) > 0.001f,
            fineSelection.ReferenceLightYearsPerPixel);
        var coarseLevel = ResolveStarMeshLevel(_milkyWayStarLevels, coarseSelection.CellLightYears, min, max, MilkyWayBake,
            StarLabelAlpha(lightYearsPerPixel) > 0.001f,
            coarseSelection.ReferenceLightYearsPerPixel);
        var kept = KeepStarMeshLevels(_milkyWayStarLevels, fineLevel, coarseLevel);
        var (fineAlpha, coarseAlpha, historyAlpha) = GalacticStarLod.ReadyLevelWeights(
            fineWeight, coarseWeight, fineLevel.Ready != null, coarseLevel.Ready != null, kept?.Ready != null);
        float catalogue = GalacticStarLod.FullCatalogAlpha(lightYearsPerPixel);
        DrawMilkyWayLevel(fineLevel.Ready, alpha * fineAlpha, catalogue, lightYearsPerPixel, toScreen, view);
        DrawMilkyWayLevel(coarseLevel.Ready, alpha * coarseAlpha, catalogue, lightYearsPerPixel, toScreen, view);
        DrawMilkyWayLevel(kept?.Ready, alpha * historyAlpha, catalogue, lightYearsPerPixel, toScreen, view);
        _broadCurrentNameOwnedLocally = CurrentNameOwnedLocally(lightYearsPerPixel);
        PlaceBroadLandmarkLabels(current, toScreen, view);

        // Labels come from the history level once its weight is above 0.5. Otherwise they come
        // from whichever of coarse and fine weighs more, and fine wins a tie.
        var label = historyAlpha > 0.5f ? kept?.Ready : coarseAlpha > fineAlpha
                ? coarseLevel.Ready : fineLevel.Ready;
        if (label != null) DrawBatchedGalacticStarLabels(label, lightYearsPerPixel, alpha, toScreen, view);
        DrawBroadStellarLandmarks(current, alpha, toScreen, view);
        // The count covers the fine and coarse levels only, not the history level.
        PerfProbe.Count("MapView.galacticStars", (fineLevel.Ready?.StarCount ?? 0) + (coarseLevel.Ready?.StarCount ?? 0));
    }

    /// <summary>
    /// Draws one level's main mesh, procedural labels and remnants at the given alpha. The detail
    /// mesh is also drawn with its alpha multiplied by detailAlpha, and is skipped when that
    /// product is negligible.
    /// </summary>
    private void DrawMilkyWayLevel(
        GalacticStarMeshCache? cache, float alpha, float detailAlpha, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        if (cache == null || alpha <= 0.001f) return;
        DrawGalacticStarMesh(cache, alpha, toScreen);
        CollectProceduralStarLabels(cache.Samples, lightYearsPerPixel, alpha);
        DrawMeshRemnants(cache, alpha, lightYearsPerPixel, toScreen, view);
        if (cache.DetailMesh == null || detailAlpha * alpha <= 0.001f) return;
        _painter.DrawMesh(
            cache.DetailMesh,
            _galacticStarPointTexture,
            LightYearMeshTransform(cache.OriginLightYears, cache.BaselineLightYears, toScreen),
            new Color(1, 1, 1, alpha * detailAlpha));
    }

    private void DrawGalacticStarMesh(GalacticStarMeshCache cache, float alpha,
        Func<Vec2D, Vector2> toScreen)
    {
        if (alpha <= 0.001f || cache.StarCount == 0) return;

        _painter.DrawMesh(cache.Mesh, _galacticStarPointTexture,
            LightYearMeshTransform(cache.OriginLightYears, cache.BaselineLightYears, toScreen), new Color(1, 1, 1, alpha));
    }

    private void DrawMeshRemnants(GalacticStarMeshCache cache, float alpha,
        double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view) =>
        DrawMeshRemnants(cache.Remnants, alpha, lightYearsPerPixel, toScreen, view);

    /// <summary>
    /// Draws remnants whose screen position lies inside the view plus an 8 px margin. It skips any
    /// remnant whose seed the preview already owns, and returns early while generated black holes
    /// are effectively invisible.
    /// </summary>
    private void DrawMeshRemnants(MeshRemnant[] remnants, float alpha, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        if (remnants.Length == 0 || alpha <= 0.001f
            || GeneratedBlackHoleVisibility(lightYearsPerPixel) <= 0.001f) return;
        var margin = MapPx(8f);
        var viewport = new Rect2(-margin, -margin, view.X + margin * 2, view.Y + margin * 2);
        for (int index = 0; index < remnants.Length; index++)
        {
            var remnant = remnants[index];
            var at = toScreen(remnant.PositionLightYears);
            if (!viewport.HasPoint(at) || PreviewOwnsStar(remnant.Seed)) continue;
            if (remnant.NeutronStar)
                DrawGeneratedNeutronStar(at, remnant.Seed, remnant.Brightness, alpha, lightYearsPerPixel);
            else
                DrawGeneratedBlackHole(at, remnant.Brightness, alpha, lightYearsPerPixel);
        }
    }

    /// <summary>
    /// Builds a screen transform for mesh vertices stored as light-year offsets from origin. It
    /// maps origin and points one baseline away on each axis, then divides by the baseline to get
    /// per-light-year axes, which assumes toScreen is linear over that span. For example, 1000 ly
    /// mapping to 50 px gives an axis length of 0.05.
    /// </summary>
    private static Transform2D LightYearMeshTransform(Vec2D origin, double baselineLightYears, Func<Vec2D, Vector2> toScreen)
    {
        var offset = toScreen(origin);
        float scale = (float)(1d / baselineLightYears);
        var xAxis = (toScreen(origin + new Vec2D(baselineLightYears, 0)) - offset) * scale;
        var yAxis = (toScreen(origin + new Vec2D(0, baselineLightYears)) - offset) * scale;
        return new Transform2D(xAxis, yAxis, offset);
    }

    /// <summary>
    /// Queues the cached labels in their stored order, which is highest priority first, until
    /// StarLabelMaximumBudget are queued. It skips the target, ship and preview-anchor systems.
    /// Featured systems and "sol" use the famous-label fade, and "sol" always gets a full dot.
    /// </summary>
    private void DrawBatchedGalacticStarLabels(GalacticStarMeshCache cache, double lightYearsPerPixel,
        float alpha, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        float labelAlpha = StarLabelAlpha(lightYearsPerPixel);
        float famousAlpha = FamousStarLabelAlpha(lightYearsPerPixel);
        // The early return depends on the famous fade alone, so ordinary labels are dropped
        // whenever famous ones are hidden.
        if (famousAlpha <= 0.001f || alpha <= 0.001f) return;
        string? currentId = World.StellarTarget?.StarSystemId;
        string? shipSystemId = World.Galaxy.CurrentSystemId;
        string? previewAnchorId = _starZoomAnchor?.Id;
        float viewportMargin = MapPx(NebulaNamedStarMinimumRadiusPx);
        var cardinalViewport = new Rect2(-viewportMargin, -viewportMargin,
            view.X + viewportMargin * 2f, view.Y + viewportMargin * 2f);
        int budget = StarLabelMaximumBudget;
        // Loaded labels are immutable; only the moving view rectangle is per-frame work.
        foreach (var entry in cache.Labels)
        {
            if (entry.SystemId == currentId || entry.SystemId == shipSystemId
                || entry.SystemId == previewAnchorId) continue;
            float alphaForEntry = entry.Priority >= FeaturedLabelPriority
                || entry.SystemId == "sol" ? famousAlpha : labelAlpha;
            if (alphaForEntry <= 0.001f) continue;
            var screen = toScreen(entry.PositionLightYears);
            if (!cardinalViewport.HasPoint(screen)) continue;
            QueueStarLabel(screen, screen + new Vector2(MapPx(6), -MapPx(5)), entry.Text, MapFont(9),
                new Color(entry.Colour, alpha * alphaForEntry * entry.Opacity * LoadedStarLabelAlpha),
                entry.Priority, entry.PositionLightYears, true, MapPx(6), MapPx(3),
                entry.SystemId == "sol" ? 1f : alpha * entry.DotAlpha);
            if (--budget <= 0) break;
        }
    }

    /// <summary>
    /// Loads the star-sizing shader into a material and assigns it to the host.
    /// </summary>
    private void InitializeStarSizing()
    {
        _starSizingMaterial = new ShaderMaterial
        {
            Shader = Godot.GD.Load<Shader>("res://assets/shaders/map_star_sizing.gdshader"),
        };
        _host.Material = _starSizingMaterial;
    }

}
