/*
 * Renders the map's largest scale in layers. First comes a gas haze, baked off-thread at up to
 * three blended detail levels, with a synchronously baked preview filling whatever the baked
 * levels leave uncovered. Then come eight galaxy visibility tiers, each backed by a cached query
 * window that is rebuilt off-thread and turned into a dot mesh that crossfades from the previous
 * one. Overlays for named structures and the observable horizon are drawn by a separate method.
 * The render thread polls every background task once per frame and adopts finished results into
 * textures or meshes, keeping at most one haze job and one job per tier in flight. It disposes
 * device resources when a haze level's weight reaches zero, a tier drops out of range or cluster
 * member geometry goes unused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Evicts member geometry that has not been used for 120 frames.
    /// </summary>
    private void EvictClusterMemberCaches()
    {
        // With nothing cached, return before touching the reused scratch list.
        if (_clusterMemberCaches.Count == 0)
            return;
        // Keys are gathered into a reused scratch list and removed afterwards, because removing
        // entries from the dictionary while enumerating it would throw.
        _clusterMemberEvictions.Clear();
        foreach ((int clusterIndex, ClusterMemberCache cache) in _clusterMemberCaches)
        {
            // Frame counters are unsigned and subtracted unchecked, so a wrapped counter cannot
            // throw. For example, a cache last used at frame 1000 is evicted at frame 1120, when
            // the difference reaches 120.
            if (unchecked(_galaxyFrame - cache.LastFrame) >= 120UL)
            {
                // The geometry is disposed here because, once the entry leaves the dictionary,
                // nothing else here holds it.
                cache.Geometry.Dispose();
                _clusterMemberEvictions.Add(clusterIndex);
            }
        }
        foreach (int clusterIndex in _clusterMemberEvictions)
            _clusterMemberCaches.Remove(clusterIndex);
    }
    private void ClearClusterMemberCaches()
    {
        // Hit sources and the hit projection are cleared together with the geometry, so none of
        // them outlive the caches they were built alongside.
        foreach (ClusterMemberCache cache in _clusterMemberCaches.Values)
            cache.Geometry.Dispose();
        _clusterMemberCaches.Clear();
        _clusterMemberHitSources.Clear();
        _clusterMemberHitProjection = null;
    }
    /// <summary>The large-scale tier: the cosmic haze first, then every visibility tier's galaxies; the overlays
    /// (you-are-here, structures, horizon) draw on top.</summary>
    private void DrawCosmicWeb(GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max, double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Structure hit regions are rebuilt every frame; DrawStructure adds back only the
        // structures that got a label.
        _structureHitRegions.Clear();
        using var scope = PerfProbe.Measure("MapView.DrawCosmicWeb");
        DrawCosmicHaze(min, max, lightYearsPerPixel, toScreen, view);
        // Tiers draw in order 0 to 7 after the haze, so each later tier paints over the earlier
        // ones.
        for (int t = 0; t < 8; t++)
            DrawCosmicTier(t, min, max, lightYearsPerPixel, toScreen, view);
    }

    /// <summary>The cosmic web's gas, baked into textures and blended across detail levels. Drawn under the
    /// galaxy tiers; the overlays go on top.</summary>
    private void DrawCosmicHaze(GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max, double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        // SmoothBand gives the haze opacity from the current zoom over the range from the
        // fade-start constant to 250000 light years per pixel.
        float alpha = GalacticMapScale.SmoothBand(lightYearsPerPixel, CosmicHazeFadeStartLightYearsPerPixel, 250000d);
        // When the haze is effectively invisible, every bake, the preview and the timing state are
        // dropped; zooming back in starts again from nothing.
        if (alpha <= 0.001f)
        {
            ClearCosmicHaze();
            return;
        }
        // One shared clock for every blended level.
        ulong now = Time.GetTicksMsec();
        // The view span is the larger of the two extents, in light years.
        double viewSpan = Math.Max(max.X - min.X, max.Y - min.Y);
        // The expansion is predicted from how the span changed since the last frame. On the first
        // frame, or after a clear, the last time is 0 and the elapsed time passed in is 0.
        _cosmicHazeZoomExpansion = CosmicHazeBaker.PredictZoomExpansion(_cosmicHazeLastSpan, viewSpan,
            _cosmicHazeLastMs == 0UL ? 0d : (now - _cosmicHazeLastMs) / 1000d);
        _cosmicHazeLastSpan = viewSpan;
        // The blend only advances after a first timestamp exists; 16 ms since the last frame steps
        // it by 0.016 s.
        if (_cosmicHazeLastMs != 0UL)
            _cosmicHazeBlend.Step((now - _cosmicHazeLastMs) / 1000d);
        _cosmicHazeLastMs = now;
        // Updating before drawing means a bake that finished this frame is adopted and shown in
        // the same frame.
        UpdateCosmicHaze(min, max, lightYearsPerPixel);
        // Sums each level's blend weight times the share of the view its region covers. Weights
        // 0.5 and 0.5 with coverages 1 and 0.4 give 0.7.
        float bakedCoverage = 0f;
        for (int level = 0; level < 3; level++)
        {
            CosmicHazeBake? bake = _cosmicHaze[level];
            if (bake != null)
                bakedCoverage += _cosmicHazeBlend.Weight(level) * bake.Region.Coverage(min, max);
        }
        // The uncovered remainder (0.3 in that example) is the opacity for the preview drawn
        // beneath the baked levels.
        float holeMaskAlpha = Math.Max(0f, 1f - bakedCoverage);
        if (holeMaskAlpha > 0.001f)
        {
            // The preview is only planned or rebaked when some part of the view actually needs it.
            EnsureCosmicHazePreview(min, max);
            DrawHazeTexture(_cosmicHazePreview, _cosmicHazePreviewRegion, alpha * holeMaskAlpha, min, max, toScreen);
        }
        for (int level = 0; level < 3; level++)
        {
            CosmicHazeBake? bake = _cosmicHaze[level];
            if (bake == null)
                continue;
            float weight = _cosmicHazeBlend.Weight(level);
            // A level whose weight has reached zero is freed unless it is the blend target. The
            // target is kept because it may sit at zero weight just as it starts fading in.
            if (weight == 0f && level != _cosmicHazeBlend.Target)
            {
                bake.Texture.Dispose();
                _cosmicHaze[level] = null;
                continue;
            }
            // Opacity is also scaled by coverage, so a level that covers only part of the view
            // contributes only that share.
            DrawHazeTexture(bake.Texture, bake.Region, alpha * weight * bake.Region.Coverage(min, max), min, max, toScreen);
        }
        // Redraws continue while the blend is moving or a bake is pending, so a finished job is
        // noticed on the next frame without any other input.
        if (_cosmicHazeBlend.Moving || _cosmicHazePending != null)
            RequestRedraw();
    }

    /// <summary>Adopts a finished bake into its level and starts the next one when the current levels are too
    /// coarse or do not cover the predicted view.</summary>
    private void UpdateCosmicHaze(GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max, double lightYearsPerPixel)
    {
        // At most one haze request is pending at a time; it is polled here once per frame.
        CosmicHazeRequest? done = _cosmicHazePending;
        if (done != null)
        {
            // A pending region that no longer overlaps the view at all is abandoned, even if it
            // has already finished.
            if (done.Region.Coverage(min, max) <= 0f)
                CancelHazeJob();
            else if (done.Job.IsCompleted)
            {
                // A faulted bake is reported and blocks new haze bakes for 5 seconds, so a failing
                // bake is not restarted every frame.
                if (done.Job.IsFaulted)
                {
                    ReportCosmicJobFailure("haze", done.Job.Exception);
                    _cosmicHazeRetryAfterMs = Time.GetTicksMsec() + 5000UL;
                    CancelHazeJob();
                }
                else if (done.Job.IsCompletedSuccessfully)
                {
                    // TryAdopt returns the level slot that receives the bake, or a negative value,
                    // in which case the result is discarded.
                    int adopted = _cosmicHazeBlend.TryAdopt();
                    if (adopted >= 0)
                    {
                        // The job's bytes are read as half-float RGBA at the region's width and
                        // height. The image is only needed to create the texture.
                        using var image = Image.CreateFromData(done.Region.Width, done.Region.Height, false, Image.Format.Rgbah, done.Job.Result);
                        image.GenerateMipmaps(false);
                        // Any texture already in the chosen slot is disposed before it is
                        // replaced.
                        _cosmicHaze[adopted]?.Texture.Dispose();
                        _cosmicHaze[adopted] = new CosmicHazeBake(ImageTexture.CreateFromImage(image), done.Region);
                    }
                    // Every completed branch ends in CancelHazeJob, which clears the pending
                    // request and disposes its token source once the job has ended.
                    CancelHazeJob();
                }
                else
                    CancelHazeJob(); // Stale/cancelled completions are normal and deliberately silent.
            }
        }
        // The level is the floor of LevelFor's result, computed with the pixel scale widened by
        // MapPx(2.5f).
        int level = (int)Math.Floor(CosmicHazeBaker.LevelFor(min, max, lightYearsPerPixel * MapPx(2.5f)));
        CosmicHazeBaker.Region region = CosmicHazeBaker.Plan(min, max, level);
        // During eased wheel zoom out, plan for the span the zoom is heading to (at most three times the view).
        double expansion = _cosmicHazeZoomExpansion;
        // When an eased wheel zoom out is active, the ratio of target to current metres per pixel
        // (capped at 3) can only raise the predicted expansion, never lower it.
        if (_wheelZoom.Active && _wheelZoom.Target > _metresPerPixel)
            expansion = Math.Max(expansion, Math.Min(3d, _wheelZoom.Target / _metresPerPixel));
        // The view is padded by (expansion − 1) times its size on each side. A 100 ly wide view
        // with expansion 1.5 gains 50 ly per side, giving a 200 ly wide plan.
        var predictedHalf = (max - min) * (expansion - 1d);
        var predictedMin = min - predictedHalf;
        var predictedMax = max + predictedHalf;
        if (expansion > 1d)
            region = CosmicHazeBaker.Plan(predictedMin, predictedMax, level);
        // Sharpness and coverage are judged against the blend's target level only; a target below
        // zero means no bake exists yet.
        CosmicHazeBake? bestAvailable = _cosmicHazeBlend.Target < 0 ? null : _cosmicHaze[_cosmicHazeBlend.Target];
        // A new bake is needed when there is none, when it misses the predicted view, or when its
        // texel is over 1.5 times the planned one. A texel of 4 against a planned 2 exceeds 3, so
        // it rebakes.
        bool needsSharper = bestAvailable == null
            || !bestAvailable.Region.Covers(predictedMin, predictedMax)
            || bestAvailable.Region.Texel > region.Texel * 1.5;
        // A bake starts only when it is needed, no request is pending, the previous worker has
        // finished and the failure backoff has passed.
        if (!needsSharper || _cosmicHazePending != null || (_cosmicHazeWorker is { IsCompleted: false } || Time.GetTicksMsec() < _cosmicHazeRetryAfterMs))
            return;
        var cancel = new CancellationTokenSource();
        var token = cancel.Token;
        // The worker lambda captures these locals, not the fields, so later frames cannot change
        // what it bakes.
        var planned = region;
        // Passing the token to Task.Run as well means a cancel that arrives before the task starts
        // ends it without running the bake.
        _cosmicHazeWorker = Task.Run(() =>
        {
            // Pool worker (the allocation probe counts renderer-thread GC pressure; this is not it).
            using var workerAllocation = PerfProbe.MeasureWorkerAllocation("MapView.CosmicHazeBake");
            return CosmicHazeBaker.Bake(planned, token);
        }, token);
        _cosmicHazePending = new CosmicHazeRequest(planned, _cosmicHazeWorker, cancel);
    }

    /// <summary>The always-present low-detail level covering the whole current view, rebaked only when the view
    /// goes outside it or its texels are more than 1.5 times too coarse.</summary>
    private void EnsureCosmicHazePreview(GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max)
    {
        // A fresh preview plan is made every call and is used both as the yardstick and as the
        // rebake target.
        CosmicHazeBaker.Region fresh = CosmicHazeBaker.PlanPreview(min, max);
        // The current preview is kept while it still covers the view and is at most 1.5 times
        // coarser than the fresh plan.
        if (_cosmicHazePreview != null && _cosmicHazePreviewRegion.Covers(min, max)
            && _cosmicHazePreviewRegion.Texel <= fresh.Texel * 1.5)
            return;
        using var scope = PerfProbe.Measure("MapView.CosmicHazePreview");
        // This bake runs on the render thread and cannot be cancelled, unlike the level bakes.
        var data = CosmicHazeBaker.Bake(fresh, CancellationToken.None); // small and synchronous by construction
        using var image = Image.CreateFromData(fresh.Width, fresh.Height, false, Image.Format.Rgbah, data);
        if (_cosmicHazePreview == null)
            _cosmicHazePreview = ImageTexture.CreateFromImage(image); // first use only
        else if (_cosmicHazePreview.GetWidth() == fresh.Width && _cosmicHazePreview.GetHeight() == fresh.Height)
            _cosmicHazePreview.Update(image); // same dimensions → blit, no realloc
        else
            _cosmicHazePreview.SetImage(image); // region changed shape: one reallocation, not per frame
        _cosmicHazePreviewRegion = fresh;
    }
    private void ClearCosmicHaze()
    {
        // The pending job is cancelled first, so nothing is adopted into the levels being cleared.
        CancelHazeJob();
        for (int level = 0; level < 3; level++)
        {
            _cosmicHaze[level]?.Texture.Dispose();
            _cosmicHaze[level] = null;
        }
        _cosmicHazeBlend.Reset();
        // A zero timestamp makes the next DrawCosmicHaze skip the blend step and predict with zero
        // elapsed time, as on a first frame.
        _cosmicHazeLastMs = 0UL;
        _cosmicHazeLastSpan = 0d;
        _cosmicHazeZoomExpansion = 1d;
        _cosmicHazeRetryAfterMs = 0UL;
        _cosmicHazePreview?.Dispose();
        _cosmicHazePreview = null;
        // A still-running worker is kept, so UpdateCosmicHaze waits for it to end before starting
        // another bake.
        if (_cosmicHazeWorker is { IsCompleted: true })
            _cosmicHazeWorker = null;
    }
    private void CancelHazeJob()
    {
        var pending = _cosmicHazePending;
        if (pending == null)
            return;
        // Cancel only signals the token; the bake itself must observe it.
        pending.Cancel.Cancel();
        // The token source is disposed in a continuation, so the worker never sees it disposed
        // while still running. The continuation runs on the thread pool, not the render thread.
        pending.Job.ContinueWith(completed =>
        {
            _ = completed.Exception; // observe any fault without returning to the render thread
            pending.Cancel.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // The request is cleared at once, though a new bake still waits until the old worker has
        // completed.
        _cosmicHazePending = null;
    }
    /// <summary>Draws a baked region as one quad mapped onto its place on screen.</summary>
    private void DrawHazeTexture(Texture2D texture, CosmicHazeBaker.Region region, float alpha, GarleZa.Core.Maths.Vec2D viewMin, GarleZa.Core.Maths.Vec2D viewMax, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen)
    {
        if (alpha <= 0.001f || region.Coverage(viewMin, viewMax) <= 0f)
            return;
        // The transform sends the unit square onto the region: the origin goes to the region's
        // minimum corner, and the axes go to the screen images of its two adjacent corners.
        var regionMin = region.Min;
        var regionMaximum = region.Max;
        var origin = toScreen(regionMin);
        var xAxis = toScreen(new GarleZa.Core.Maths.Vec2D(regionMaximum.X, regionMin.Y)) - origin;
        var yAxis = toScreen(new GarleZa.Core.Maths.Vec2D(regionMin.X, regionMaximum.Y)) - origin;
        // ONE transform, set and reset: no push/pop that a clipped frame could skip.
        _painter.DrawSetTransformMatrix(new Transform2D(xAxis, yAxis, origin));
        // A 1×1 rectangle in that space fills the whole region. The colour only modulates alpha.
        _painter.DrawTextureRect(texture, new Rect2(0f, 0f, 1f, 1f), false, new Color(1f, 1f, 1f, alpha));
        _painter.DrawSetTransformMatrix(Transform2D.Identity);
    }
    /// <summary>One visibility tier: a cache window built off-thread, its dot layer with a crossfade from the
    /// previous layer, and the galaxies large enough to draw on their own — fading in/out by projected cell size.</summary>
    private void DrawCosmicTier(int tier, GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max, double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Visibility depends on the tier's cell size in pixels; a 1e6 ly cell at 50000 ly per
        // pixel measures 20 px. It ramps between MapPx(24) and the fade-end constant.
        float visibility = GalacticMapScale.SmoothBand(CosmicWeb.CellLightYears(tier) / lightYearsPerPixel, MapPx(24f), MapPx(CosmicTierFadeEndPx));
        var cache = _cosmicTiers[tier];
        if (visibility <= 0.001f)
        {
            // The cache is only freed when no build is in flight; a cache with a running job stays
            // so its result is adopted when the tier returns.
            if (cache is { Job: null })
            {
                cache.Dots?.Dispose();
                cache.PreviousDots?.Dispose();
                _cosmicTiers[tier] = null;
            }
            return; // below this tier's range: frees the device memory, the cache window rebuilds on return
        }
        cache ??= _cosmicTiers[tier] = new CosmicTierCache { Tier = tier };
        cache.LastFrame = _galaxyFrame;
        var job = cache.Job;
        // A finished job is taken off the cache before adopting, which lets a rebuild be queued in
        // the same frame. A job that did not succeed is reported instead.
        if (job is { IsCompleted: true })
        {
            cache.Job = null;
            if (job.IsCompletedSuccessfully)
                AdoptCosmicTier(cache, job.Result);
            else
                ReportCosmicJobFailure($"tier {tier}", job.Exception);
        }
        // A rebuild is triggered when the cache was never built, when the view leaves the cached
        // window, or when zoom drifts past CosmicRebuildZoomFactor either way. With factor f and a
        // build at 1000 ly/px, zoom must stay between 1000/f and 1000·f.
        if (cache.BuiltLightYearsPerPixel <= 0 || min.X < cache.Min.X || min.Y < cache.Min.Y || max.X > cache.Max.X
            || max.Y > cache.Max.Y || lightYearsPerPixel > cache.BuiltLightYearsPerPixel * CosmicRebuildZoomFactor
            || lightYearsPerPixel < cache.BuiltLightYearsPerPixel / CosmicRebuildZoomFactor)
        {
            if (cache.Job == null) // at most one build per tier in flight
            {
                // The query window is padded by CosmicQueryPadding times the view size on each
                // side, so small pans stay inside the cache.
                var half = (max - min) * CosmicQueryPadding;
                var queryMin = min - half;
                var queryMax = max + half;
                // The build zoom travels with the result and becomes BuiltLightYearsPerPixel and
                // the dot sizing scale.
                double zoom = lightYearsPerPixel;
                // Copy the catalog reference: the populator can swap it while this worker is still iterating.
                var deepSky = GeneratedStars.Overlay.DeepSky;
                cache.Job = Task.Run(() =>
                {
                    // Pool worker (the allocation probe counts renderer-thread GC pressure; this is not it).
                    using var workerAllocation = PerfProbe.MeasureWorkerAllocation("MapView.CosmicTierBake");
                    using var catalogScope = DeepSkyCatalog.Use(deepSky);
                    var big = new List<GalaxyDef>();
                    // QueryTier fills the list with the tier's galaxies in the padded window,
                    // limited by CosmicTierCellBudget.
                    CosmicWeb.QueryTier(tier, queryMin, queryMax, big, CosmicTierCellBudget);
                    return (big, queryMin, queryMax, zoom);
                });
            }
        }
        // A retiring layer lives for at most one crossfade duration.
        float fade = 1f; // fraction of the live dot layer shown; retired-layer fade derives from it
        if (cache.PreviousDots != null)
        {
            // The fade is the elapsed share of the crossfade, clamped to 0–1. Halfway through, the
            // old and new layers each draw at half the tier visibility.
            fade = (float)Math.Clamp((Time.GetTicksMsec() - cache.FadeStartMs) / CosmicTierCrossfadeMs, 0.0, 1.0);
            // The retiring layer is dropped once the fade completes, or when there is no point
            // texture to draw it with.
            if (fade >= 1f || _galacticStarPointTexture == null)
            {
                cache.PreviousDots.Dispose();
                cache.PreviousDots = null;
                fade = 1f;
            }
            else
            {
                _painter.DrawMesh(cache.PreviousDots, _galacticStarPointTexture, LightYearMeshTransform(cache.PreviousOrigin, cache.PreviousBaseline, toScreen), new Color(1f, 1f, 1f, visibility * (1f - fade)));
                // Redraws continue for as long as the crossfade is running.
                RequestRedraw();
            }
        }
        if (cache.Dots != null && cache.DotCount > 0 && _galacticStarPointTexture != null)
            _painter.DrawMesh(cache.Dots, _galacticStarPointTexture, LightYearMeshTransform(cache.Origin, TierBaseline(cache), toScreen), new Color(1f, 1f, 1f, visibility * fade));
        // Galaxies kept aside in Big are drawn one by one every frame, outside the dot mesh.
        foreach (var galaxy in cache.Big)
            DrawOneGalaxy(galaxy, isMilkyWay: false, min, max, lightYearsPerPixel, toScreen, view, 0f);
        PerfProbe.Count("MapView.cosmicGalaxies", cache.DotCount + cache.Big.Count);
    }
    /// <summary>
    /// The baseline is half the cache window's width, never below 1. It is passed with the origin
    /// to LightYearMeshTransform.
    /// </summary>
    private static double TierBaseline(CosmicTierCache cache) => Math.Max(1, (cache.Max.X - cache.Min.X) * 0.5);
    /// <summary>Commits an off-thread bake's galaxies to the cache: the small ones become the dot layer (wide
    /// galaxies are drawn individually instead), baked around the layer's origin and drawn through
    /// <see cref="LightYearMeshTransform"/>; the previous layer is kept for a crossfade.</summary>
    private void AdoptCosmicTier(CosmicTierCache cache, (List<GalaxyDef> Big, GarleZa.Core.Maths.Vec2D Min, GarleZa.Core.Maths.Vec2D Max, double Zoom) result)
    {
        using var scope = PerfProbe.Measure("MapView.AdoptCosmicTier");
        cache.PreviousDots?.Dispose(); // a second burst during a fade: the newest previous layer supersedes it
        cache.PreviousDots = null;
        // A previous layer is kept only if it has dots; an empty mesh is disposed instead.
        if (cache.Dots != null && cache.DotCount > 0)
        {
            cache.PreviousDots = cache.Dots;
            cache.PreviousOrigin = cache.Origin;
            cache.PreviousBaseline = TierBaseline(cache);
            cache.FadeStartMs = Time.GetTicksMsec();
        }
        else
            cache.Dots?.Dispose();
        // The cache window becomes the padded query window, not the view that requested it.
        cache.Min = result.Min;
        cache.Max = result.Max;
        cache.BuiltLightYearsPerPixel = result.Zoom;
        cache.Big.Clear();
        cache.Dots = null;
        cache.DotCount = 0;
        // Dot vertices are stored relative to the window centre, so 32-bit float coordinates stay
        // small even far from the map's origin.
        cache.Origin = (result.Min + result.Max) * 0.5;
        // cellLightYears holds the build zoom in light years per pixel.
        double cellLightYears = result.Zoom;
        int count = 0;
        // A galaxy whose radius spans at least MapPx(3) pixels goes to Big; 5000 ly at 1000 ly/px
        // is 5 px. The rest are counted as dots.
        foreach (var galaxy in result.Big)
            if (galaxy.RadiusLightYears / cellLightYears >= MapPx(3f))
                cache.Big.Add(galaxy);
            else
                count++;
        // With no dots, Dots stays null and DotCount stays 0, so nothing is drawn for this layer.
        if (count == 0)
            return;
        // Each dot needs four vertices and six indices, forming two triangles.
        var vertices = new Vector2[count * 4];
        var colours = new Color[count * 4];
        var uvs = new Vector2[count * 4];
        var indices = new int[count * 6];
        int written = 0;
        foreach (var galaxy in result.Big)
        {
            double radiusCells = galaxy.RadiusLightYears / cellLightYears;
            if (radiusCells >= MapPx(3f))
                continue;
            // One square per galaxy with its colour at every vertex, so the per-vertex colour tints it:
            // quasars in the quasar colour, the rest their dot colour, dimmer when their star density is low.
            bool bright = galaxy.NucleusAccretion >= 0.9;
            // Half the square is the larger of 0.8 × the pixel radius and a pixel floor, converted
            // back to light years and tripled. If MapPx(1.1f) is 1.1, a 0.5 px dim galaxy at 1000
            // ly/px gets 1.1 × 1000 × 3 = 3300 ly.
            float half = (float)(Math.Max(radiusCells * 0.8f, MapPx(bright ? 1.4f : 1.1f)) * cellLightYears * 3d);
            var center = new Vector2((float)(galaxy.PositionLightYears.X - cache.Origin.X), (float)(galaxy.PositionLightYears.Y - cache.Origin.Y));
            // The lift runs from 0.3 to 1 and is full at a star density peak of 2 or more; a peak
            // of 1 gives 0.65. It becomes the alpha of non-bright dots.
            float densityLift = 0.3f + 0.7f * (float)Math.Min(1d, galaxy.StarDensityPeak / 2d);
            var galaxyColour = bright ? new Color(QuasarColour, 1f) : new Color(GalaxySpriteCache.DotColour(galaxy), densityLift);
            int vertex = written * 4;
            vertices[vertex] = center + new Vector2(-half, -half);
            vertices[vertex + 1] = center + new Vector2(half, -half);
            vertices[vertex + 2] = center + new Vector2(half, half);
            vertices[vertex + 3] = center + new Vector2(-half, half);
            // The UVs span the whole point texture, corner to corner.
            uvs[vertex] = Vector2.Zero;
            uvs[vertex + 1] = Vector2.Right;
            uvs[vertex + 2] = Vector2.One;
            uvs[vertex + 3] = Vector2.Down;
            colours[vertex] = colours[vertex + 1] = colours[vertex + 2] = colours[vertex + 3] = galaxyColour;
            int index = written * 6;
            // Triangles (v0, v1, v2) and (v0, v2, v3) cover the square.
            indices[index] = vertex;
            indices[index + 1] = vertex + 1;
            indices[index + 2] = vertex + 2;
            indices[index + 3] = vertex;
            indices[index + 4] = vertex + 2;
            indices[index + 5] = vertex + 3;
            written++;
        }
        var arrays = new Godot.Collections.Array();
        // Godot's surface array must be sized to ArrayType.Max; unset slots stay empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Color] = colours;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        cache.Dots = mesh;
        // Both loops use the same size test, so written equals count here.
        cache.DotCount = written;
    }
    private void DrawCosmicOverlays(GarleZa.Core.Maths.Vec2D min, GarleZa.Core.Maths.Vec2D max, double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Each overlay draws over the previous one, so the horizon ends up on top.
        DrawYouAreHere(lightYearsPerPixel, toScreen, view);
        foreach (var structure in CosmicStructureCatalog.All)
            DrawStructure(structure, lightYearsPerPixel, toScreen, view);
        DrawObservableHorizon(lightYearsPerPixel, toScreen, view);
    }
    private void DrawStructure(CosmicStructureDef structure, double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        float pixelRadius = (float)(structure.RadiusLightYears / lightYearsPerPixel);
        // Opacity rises between 40 px and the nebula minimum radius, then falls between 700 px and
        // the structure label maximum radius.
        float alpha = GalacticMapScale.SmoothBand(pixelRadius, MapPx(40f), MapPx(NebulaNamedStarMinimumRadiusPx))
            * (1f - GalacticMapScale.SmoothBand(pixelRadius, MapPx(700f), MapPx(StructureLabelMaximumRadiusPx)));
        if (alpha <= 0.02f)
            return;
        var centre = toScreen(structure.PositionLightYears);
        float margin = pixelRadius + MapPx(120f);
        // Structures whose centre lies more than their radius plus 120 px off screen are skipped.
        if (centre.X < -margin || centre.Y < -margin || centre.X > view.X + margin || centre.Y > view.Y + margin)
            return;
        var colour = StructureColour(structure.Kind);
        string name = structure.Name;
        // Walls and superclusters get the smaller font.
        int font = MapFont(structure.Kind is CosmicStructureKind.Wall or CosmicStructureKind.Supercluster ? 11 : 12);
        var nameWidth = MapLabelFont.GetStringSize(name, HorizontalAlignment.Left, -1, font);
        var nameOrigin = centre + new Vector2(-nameWidth.X * 0.5f, -MapPx(6f));
        float nameMargin = MapPx(8f);
        // The label is clamped inside the view with a margin. Math.Max keeps each upper bound at
        // or above the lower one when the label is wider than the view.
        nameOrigin = new Vector2(Math.Clamp(nameOrigin.X, nameMargin, Math.Max(nameMargin, view.X - nameWidth.X - nameMargin)),
            Math.Clamp(nameOrigin.Y, font + nameMargin, Math.Max(font + nameMargin, view.Y - MapPx(14f) - nameMargin)));
        float visibility = 0.85f * alpha * BodyNameCentreAlpha(nameOrigin + new Vector2(nameWidth.X * 0.5f, 0f), view);
        var rect = new Rect2(nameOrigin.X, nameOrigin.Y - font, nameWidth.X, font + MapPx(14f));
        // A spot is free only if it clears the label rectangles already placed this frame; a
        // claimed rectangle is added so later labels avoid it.
        bool labelled = visibility >= 0.04f && LabelSpotFree(rect, view);
        if (labelled)
        {
            _galaxyLabelRects.Add(rect);
            var mapName = PresentStarName(name, structure.PositionLightYears, Vec2D.Zero, centre, nameOrigin, font, new Color(colour, visibility), proceduralId: null, MapNameLayer.Structure);
            string kindCaption = StructureKindLabel(structure.Kind);
            // The kind caption is skipped when the name already contains the kind word, matched
            // case-insensitively.
            if (mapName != null && !name.Contains(KindWord(structure.Kind), StringComparison.OrdinalIgnoreCase))
            {
                int captionFont = MapFont(9);
                var width = MapLabelFont.GetStringSize(kindCaption, HorizontalAlignment.Left, -1, captionFont);
                mapName.Caption = kindCaption;
                mapName.CaptionFont = captionFont;
                mapName.CaptionOffset = new Vector2((nameWidth.X - width.X) * 0.5f, MapPx(14f));
                mapName.CaptionShare = 0.64705884f;
            }
        }
        // The outline follows the name's current alpha in the structure layer, so it does not
        // depend on whether a label was placed this frame.
        float holeOutlineAlpha = StarNameAlpha(name, MapNameLayer.Structure);
        if (holeOutlineAlpha > 0.001f)
        {
            var kind = structure.Kind;
            if (kind is CosmicStructureKind.Void or CosmicStructureKind.Wall)
            {
                // orientation holds the cosine of the angle, and sine its sine.
                double orientation = Math.Cos(structure.OrientationRadians);
                double sine = Math.Sin(structure.OrientationRadians);
                // The long radius is the short radius divided by Elongation.
                double shortRadius = structure.RadiusLightYears, longRadius = shortRadius / structure.Elongation;
                for (int point = 0; point < _structureOutline.Length; point++)
                {
                    // Angles are divided by Length − 1, so the last point repeats the first and
                    // the ellipse closes.
                    float angle = point * (float)Math.Tau / (_structureOutline.Length - 1);
                    double cx = Math.Cos(angle) * shortRadius, cy = Math.Sin(angle) * longRadius;
                    // Each ellipse point is rotated by the structure's orientation and then offset
                    // from its position.
                    _structureOutline[point] = toScreen(structure.PositionLightYears + new Vec2D(cx * orientation - cy * sine, cx * sine + cy * orientation));
                }
                _painter.DrawPolyline(_structureOutline, new Color(colour, 0.21176471f * holeOutlineAlpha), MapPx(1.1f), true);
            }
        }
        if (!labelled)
            return;
        // Only labelled structures get a hit region, of MapPx(40) radius around the centre.
        _structureHitRegions.Add(new PointHitRegion<CosmicStructureDef>(structure, centre, MapPx(40f)));
    }
    /// <summary>The edge of what can be observed: a boundary at the cosmic microwave background horizon, and a
    /// dimmer ring further out at the particle horizon, with a caption explaining both.</summary>
    private void DrawObservableHorizon(double lightYearsPerPixel, Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen, Vector2 view)
    {
        const double cmbRadiusLightYears = 45.4e9, particleRadiusLightYears = 46.5e9;
        // At 1e9 ly per pixel, the 45.4e9 ly boundary spans 45.4 px.
        double cmbPixels = cmbRadiusLightYears / lightYearsPerPixel;
        if (cmbPixels < MapPx(40f))
            return; // too small on screen to show
        float alpha = GalacticMapScale.SmoothBand(cmbPixels, MapPx(40f), MapPx(NebulaLabelKeepOutMaximumRadiusPx));
        // The arc call reports whether the CMB boundary was drawn and where its caption should
        // anchor.
        bool cmbShown = DrawHorizonArc(cmbRadiusLightYears, lightYearsPerPixel, toScreen, view, HorizonColour, alpha, MapPx(3f), glow: true, out var cmbLabelAt);
        DrawHorizonArc(particleRadiusLightYears, lightYearsPerPixel, toScreen, view, ParticleHorizonColour, alpha * 0.7f, MapPx(1.2f), glow: false, out _);
        // No caption is drawn when the CMB arc is hidden or while Presenting.
        if (!cmbShown || Presenting)
            return;
        // The four caption lines are localised once, formatted in the current culture, and reused.
        if (_horizonCaption[0] == null)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string cmbG = 45.4.ToString("0.0", culture), particleG = 46.5.ToString("0.0", culture);
            _horizonCaption[0] = Loc.T("Edge of the observable universe");
            _horizonCaption[1] = Loc.F("Cosmic microwave background: {0} billion ly", cmbG);
            _horizonCaption[2] = Loc.F("Particle horizon: {0} billion ly", particleG);
            _horizonCaption[3] = Loc.T("The universe goes on beyond it, unseen");
        }
        float width = 0f;
        // The caption width is the widest of its four lines.
        for (int line = 0; line < _horizonCaption.Length; line++)
            width = Math.Max(width, MapLabelFont.GetStringSize(_horizonCaption[line], HorizontalAlignment.Left, -1, MapFont(line == 0 ? 12 : 9)).X);
        float x = Math.Clamp(cmbLabelAt.X + MapPx(8f), MapPx(8f), Math.Max(MapPx(8f), view.X - width - MapPx(8f)));
        float headingSize = MapPx(10f) + MapFont(12);
        // The rectangle's height covers the heading plus three 9-point lines up to the 30 px
        // offset.
        var rect = new Rect2(x, cmbLabelAt.Y - headingSize, width, headingSize + MapPx(30f) + MapPx(2f));
        // Before being reserved against other labels, the rectangle is slid clear of the HUD if it
        // overlaps it.
        if (!LabelSpotClearOfHud(rect, view))
            rect = SlideClearOfHud(rect, view);
        _galaxyLabelRects.Add(rect);
        var at = new Vector2(rect.Position.X, rect.Position.Y + headingSize);
        DrawMapLabel(at + new Vector2(0f, -MapPx(10f)), _horizonCaption[0], MapFont(12), new Color(HorizonColour, NucleusLabelFullViews * alpha));
        DrawMapLabel(at + new Vector2(0f, MapPx(4f)), _horizonCaption[1], MapFont(9), new Color(HorizonColour, 0.7f * alpha));
        DrawMapLabel(at + new Vector2(0f, MapPx(17f)), _horizonCaption[2], MapFont(9), new Color(HorizonColour, 0.7f * alpha));
        DrawMapLabel(at + new Vector2(0f, MapPx(30f)), _horizonCaption[3], MapFont(9), new Color(HorizonColour, PassingRingAlpha * alpha));
    }
}
