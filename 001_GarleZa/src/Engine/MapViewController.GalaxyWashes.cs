using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Net;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    // Draws a galaxy's nebula wash at the camera's current zoom. The wash is the two finest
    // levels the zoom needs, blended by the fractional part of the level; whatever they do not
    // yet cover stands in from the nearest other finished bake, and the rest is the flat colour
    // returned through `standIn`. Returns the share of the wash the drawn levels cover.
    private float DrawGalaxyWash(GalaxyDef galaxy, Vec2D min, Vec2D max, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, float alpha, out Color standIn)
    {
        // The culled and over-limit paths return this white with zero coverage.
        standIn = Colors.White;
        double half = galaxy.RadiusLightYears;
        Vec2D center = galaxy.PositionLightYears;
        if (center.X + half < min.X || center.X - half > max.X || center.Y + half < min.Y || center.Y - half > max.Y)
            return 0f;
        // Four galaxies a frame at most.
        if (_galaxyWashesThisFrame >= 4)
            return 0f;
        // Only galaxies that pass the cull count toward the limit.
        _galaxyWashesThisFrame++;
        if (!_galaxyWashes.TryGetValue(galaxy.Id, out var cache))
        {
            // Until a bake finishes the flat colour stands in for it from the first frame.
            cache = new GalaxyWashCache
            {
                Galaxy = galaxy,
                StandIn = alpha >= 0.5f ? new Color(1f, 1f, 1f, 0f) : Colors.White,
                StandInFrom = alpha >= 0.5f ? new Color(1f, 1f, 1f, 0f) : Colors.White,
            };
            _galaxyWashes[galaxy.Id] = cache;
        }
        // This stamp is what EvictGalaxyWashes compares against its 120-frame limit.
        cache.LastFrame = _galaxyFrame;
        var span = max - min;
        // The widest the draw can reach: the visible span bloated by six tenths a side.
        double reach = Math.Max(span.X, span.Y) * 2.2;
        // Asking finer than the screen scale only buys time, not image.
        double wanted = Math.Max(lightYearsPerPixel * MapPx(8), reach / 160d);
        // Each level is half an octave, and its texel is 2^(level/2) light-years: wanted 16 gives
        // level 8, wanted 22.6 gives level 9, and 19 gives level about 8.5, so fine 8 with blend
        // 0.5.
        double level = 2 * Math.Log2(wanted);
        int fine = (int)Math.Floor(level);
        float blend = (float)(level - fine);
        // This is the wanted texel measured in screen pixels, and it sets each bake's zoom below.
        double texelPerZoom = wanted / lightYearsPerPixel;
        var now = Time.GetTicksMsec();
        EvictGalaxyWashLevels(cache, fine - 1, fine + 2, NearestGalaxyWashBake(cache, level, fine, now, min, max));
        // The pair in use.
        var low = GalaxyWashBakeAt(cache, fine, min, max, texelPerZoom);
        var high = GalaxyWashBakeAt(cache, fine + 1, min, max, texelPerZoom);
        var lowReady = GalaxyWashReady(low, now, min, max);
        var highReady = GalaxyWashReady(high, now, min, max);
        // The blend is the remainder between the two levels; what each bake owes the pass is
        // what this same blend says of it.
        var covered = GalaxyWashBlend.Mix(blend, lowReady, highReady, out var lowOwed, out var highOwed);
        DrawGalaxyWashBake(low, alpha, lowOwed, lowReady, now, min, max, toScreen);
        DrawGalaxyWashBake(high, alpha, highOwed, highReady, now, min, max, toScreen);
        // The tolerance absorbs float error in the coverage sum.
        if (covered < 0.999f)
        {
            // What neither level covers stands in from the nearest finished bake of any other
            // level; what none covers is the stand-in colour.
            var stand = NearestGalaxyWashBake(cache, level, fine, now, min, max);
            if (stand is not null)
            {
                var standReady = GalaxyWashReady(stand, now, min, max);
                var owed = (1f - covered) * standReady;
                DrawGalaxyWashBake(stand, alpha, owed, standReady, now, min, max, toScreen);
                covered += owed;
            }
            standIn = cache.StandInAt(now);
        }
        // A bake still running or fading in owes another frame.
        if (!GalaxyWashSettled(low, now) || !GalaxyWashSettled(high, now))
            _starMeshAwaitingUpload = true;
        PerfProbe.Count("MapView.GalaxyWashJobs", Volatile.Read(ref _galaxyWashJobsInFlight));
        PerfProbe.Count("MapView.GalaxyWashLevels", cache.Levels.Count);
        return covered;
    }

    // A bake is settled while nothing is running for it and its fade is over.
    private static bool GalaxyWashSettled(GalaxyWashBake bake, ulong now)
        => bake.Job is null && (bake.Texture is null || GalaxyWashFade(bake, now) >= 1f);

    // The bake for one level: uploads a finished job, and starts a new one when the finished
    // image does not cover the view. Returns what has finished, not what is asked for next.
    private GalaxyWashBake GalaxyWashBakeAt(GalaxyWashCache cache, int level, Vec2D min, Vec2D max, double texelPerZoom)
    {
        if (!cache.Levels.TryGetValue(level, out var bake))
        {
            bake = new GalaxyWashBake();
            cache.Levels[level] = bake;
        }
        if (bake.Job is { IsCompleted: true } finished)
        {
            bake.Job = null;
            bake.Cancellation?.Dispose();
            bake.Cancellation = null;
            // A cancelled job is not a failure. The level stays open and rebakes as soon as
            // coverage falls short.
            if (!finished.IsCompletedSuccessfully && !finished.IsCanceled)
            {
                // Hold the level off for a cooldown before trying again.
                bake.Failed = true;
                bake.FailedMs = Time.GetTicksMsec();
                GD.PushWarning($"Galaxy wash bake failed for '{cache.Galaxy.Id}': {finished.Exception?.GetBaseException().Message}");
            }
            else if (finished.IsCompletedSuccessfully && finished.Result is (var pixels, var from, var to, var stand))
            {
                using (PerfProbe.Measure("MapView.GalaxyWashUpload"))
                using (var image = Image.CreateFromData(pixels.Width, pixels.Height, false, Image.Format.Rgba8, pixels.Rgba))
                {
                    // The old one goes no sooner than the fade. The standing-out colour
                    // is the one now on glass, sampled before the bake behind it changes.
                    bake.Previous?.Dispose();
                    // Whatever Previous held is already disposed, so this overwrite leaks nothing.
                    bake.Previous = bake.Texture;
                    bake.PreviousRid = bake.TextureRid;
                    bake.PreviousMin = bake.Min;
                    bake.PreviousMax = bake.Max;
                    // A new texture every bake rather than one overwritten in place; the one two
                    // bakes back is disposed above.
                    bake.Texture = ImageTexture.CreateFromImage(image);
                    bake.TextureRid = bake.Texture.GetRid();
                    bake.Min = from;
                    bake.Max = to;
                    bake.ShownMs = Time.GetTicksMsec();
                    // What neither level covers stands in until it does: the standing-out colour
                    // faded to this one.
                    cache.StandInFrom = cache.StandInAt(bake.ShownMs);
                    cache.StandIn = stand;
                    cache.StandInMs = bake.ShownMs;
                }
            }
        }
        // This is how much of the view the finished image covers. Below 1, a rebake is asked for.
        var coverage = bake.Texture is null ? 0f : GalaxyWashCoverage(bake.Min, bake.Max, min, max);
        // A failed bake is retried after five seconds.
        if (bake.Failed && Time.GetTicksMsec() - bake.FailedMs >= 5000)
            bake.Failed = false;
        if (coverage < 1f && bake.Job is null && !bake.Failed)
        {
            // This matches the level formula above, so level 8 bakes 16 ly texels.
            var texel = Math.Pow(2, level / 2.0);
            var zoom = texel / texelPerZoom;
            // Bloated six tenths of the visible span a side, snapped to the texel grid.
            var screen = max - min;
            // For a view 100 ly wide, that is 60 a side, 220 in all, which matches the 2.2 reach
            // above. At texel 16 it gives about 14 to 15 texels.
            var bloat = screen * 0.6;
            var bakeMin = new Vec2D(
                Math.Floor((min.X - bloat.X) / texel) * texel,
                Math.Floor((min.Y - bloat.Y) / texel) * texel);
            // Because wanted is at least reach/160, the fine level's texel is at least wanted/√2,
            // so the pair here spans at most about 227 texels plus snapping. The 320 cap rarely
            // binds.
            var width = Math.Clamp((int)Math.Ceiling((max.X + bloat.X - bakeMin.X) / texel), 2, 320);
            var height = Math.Clamp((int)Math.Ceiling((max.Y + bloat.Y - bakeMin.Y) / texel), 2, 320);
            var galaxy = cache.Galaxy;
            // The scale is read on this thread, so the bake uses the value from when it was
            // queued.
            var uiScale = MapPx(1f);
            // The visible rectangle, in this texel grid's own coordinates.
            var focus = new GalaxyWashBaker.TexelWindow(
                (int)Math.Floor((min.X - bakeMin.X) / texel),
                (int)Math.Floor((min.Y - bakeMin.Y) / texel),
                (int)Math.Ceiling((max.X - bakeMin.X) / texel),
                (int)Math.Ceiling((max.Y - bakeMin.Y) / texel));
            var worker = AcquireGalaxyWashWorker();
            if (worker is null)
            {
                // The workers are all mid-bake: retry the next frame.
                _starMeshAwaitingUpload = true;
                return bake;
            }
            // The token is only created once a worker is held, so the early return above leaves
            // nothing to dispose.
            bake.Cancellation = new CancellationTokenSource();
            var cancellation = bake.Cancellation.Token;
            // Counted from here, before the closure can start: Interlocked.Increment in the
            // body would leave a frame where the bake ran but the probe read zero.
            Interlocked.Increment(ref _galaxyWashJobsInFlight);
            // The closure reads only the locals captured above, never bake or cache.
            bake.Job = Task.Run(() =>
            {
                using (PerfProbe.MeasureWorkerAllocation("MapView.GalaxyWashBake"))
                {
                    try
                    {
                        return worker.Bake(galaxy, bakeMin, width, height, texel, zoom, uiScale, cancellation, focus);
                    }
                    finally
                    {
                        // This sits in finally so that failed and cancelled bakes also leave the
                        // count.
                        Interlocked.Decrement(ref _galaxyWashJobsInFlight);
                        // Release the worker only after its result has been captured; marking idle
                        // while still reading its ResultImage would let a second bake overwrite it.
                        Volatile.Write(ref worker.Busy, 0);
                    }
                }
            });
        }
        return bake;
    }

    // How much of a wash rectangle one finished bake can show now.
    private static float GalaxyWashReady(GalaxyWashBake bake, ulong now, Vec2D min, Vec2D max)
    {
        var (current, settling) = GalaxyWashBakeWeights(bake, now, min, max);
        return current + settling;
    }

    // The fade between a bake's previous image and its new one.
    private static float GalaxyWashFade(GalaxyWashBake bake, ulong now)
        => now > bake.ShownMs ? (float)Math.Clamp((now - bake.ShownMs) / GalaxyWashCrossfadeMs, 0.0, 1.0) : 0f;

    // How much of a rectangle the newest and the previous image each cover, the new one's fade
    // eased in.
    private static (float Current, float Settling) GalaxyWashBakeWeights(GalaxyWashBake bake, ulong now, Vec2D min, Vec2D max)
    {
        if (bake.Texture is null)
            return (0f, 0f);
        var polar = GalaxyWashCoverage(bake.Min, bake.Max, min, max);
        // The previous image is kept until the fade-in ends, so the frame it replaces draws
        // under it meanwhile.
        var settled = bake.Previous is not null ? GalaxyWashCoverage(bake.PreviousMin, bake.PreviousMax, min, max) : 0f;
        return GalaxyWashBlend.BakeWeights(polar, settled, GalaxyWashFade(bake, now));
    }

    // How much of a rectangle an image covering [bakeMin, bakeMax] shows.
    private static float GalaxyWashCoverage(Vec2D bakeMin, Vec2D bakeMax, Vec2D min, Vec2D max)
        => GalaxyWashBlend.Coverage(bakeMin, bakeMax, min, max);

    // The nearest finished bake of any level but the pair in use: what a rectangle neither of
    // them covers is stood in with.
    private static GalaxyWashBake? NearestGalaxyWashBake(GalaxyWashCache cache, double level, int fine, ulong now, Vec2D min, Vec2D max)
    {
        GalaxyWashBake? nearest = null;
        var distance = double.PositiveInfinity;
        foreach (var (glevel, bake) in cache.Levels)
        {
            // The pair in use is skipped because it is already drawn.
            if (glevel == fine || glevel == fine + 1 || bake.Texture is null)
                continue;
            // Only a strictly nearer level replaces the current pick, so ties keep the first
            // found. Bakes that show nothing of the view are skipped.
            if (Math.Abs(glevel - level) >= distance || GalaxyWashReady(bake, now, min, max) <= 0f)
                continue;
            distance = Math.Abs(glevel - level);
            nearest = bake;
        }
        return nearest;
    }

    // A bake's share of the rectangle: its previous image and its current one, each weighted by
    // its coverage and the fade, scaled by the share owed over what the bake can show.
    private void DrawGalaxyWashBake(
        GalaxyWashBake bake,
        float alpha,
        float share,
        float ready,
        ulong now,
        Vec2D min,
        Vec2D max,
        Func<Vec2D, Vector2> toScreen)
    {
        if (bake.Texture is null) return;
        // The old image is released the frame the fade finishes, before any early return.
        if (bake.Previous is not null && GalaxyWashFade(bake, now) >= 1f)
        {
            bake.Previous.Dispose();
            bake.Previous = null;
        }
        // Written as !(ready > 0f) so that a NaN ready also returns.
        if (share <= 0f || !(ready > 0f))
            return;
        var (current, settling) = GalaxyWashBakeWeights(bake, now, min, max);
        // The bake's weights add up to ready, so dividing by it turns them into parts of the
        // share. With share 0.5, ready 0.8 and alpha 1, the current 0.6 draws at 0.375 and the
        // settling 0.2 at 0.125, which totals 0.5.
        var result = alpha * share / ready;
        if (bake.Previous is not null)
            DrawGalaxyWashTexture(bake.PreviousRid, bake.PreviousMin, bake.PreviousMax, result * settling, toScreen);
        DrawGalaxyWashTexture(bake.TextureRid, bake.Min, bake.Max, result * current, toScreen);
    }

    // One bake's image drawn under the current camera.
    private void DrawGalaxyWashTexture(Rid texture, Vec2D min, Vec2D max, float alpha, Func<Vec2D, Vector2> toScreen)
    {
        if (alpha <= 0.002f) return;
        var origin = toScreen(min);
        // Light-years → screen, each axis its own basis vector.
        var xAxis = toScreen(new Vec2D(max.X, min.Y)) - origin;
        var yAxis = toScreen(new Vec2D(min.X, max.Y)) - origin;
        // This maps the unit rectangle onto the bake's light-year rectangle. The identity reset
        // afterwards keeps later commands on this canvas item untransformed.
        RenderingServer.CanvasItemAddSetTransform(_galaxyWashCanvasRid, new Transform2D(xAxis, yAxis, origin));
        RenderingServer.CanvasItemAddTextureRect(
            _galaxyWashCanvasRid, new Rect2(0, 0, 1, 1), texture, false, new Color(1f, 1f, 1f, alpha));
        RenderingServer.CanvasItemAddSetTransform(_galaxyWashCanvasRid, Transform2D.Identity);
    }

    // Keeps the levels within [lowest, highest] and the fallback bake; disposes and drops
    // the rest.
    private static void EvictGalaxyWashLevels(GalaxyWashCache cache, int lowest, int highest, GalaxyWashBake? fallback)
    {
        // The levels are collected first and removed after, because removing from the dictionary
        // while enumerating it throws.
        cache.Evictions.Clear();
        foreach (var (level, bake) in cache.Levels)
            if ((level < lowest || level > highest) && !ReferenceEquals(bake, fallback)) cache.Evictions.Add(level);
        foreach (var level in cache.Evictions)
        {
            cache.Levels[level].Dispose();
            cache.Levels.Remove(level);
        }
    }
    private void EvictGalaxyWashes()
    {
        if (_galaxyWashes.Count == 0)
            return;
        _galaxyWashEvictions.Clear();
        // A galaxy not drawn for 120 frames loses every level along with its cache.
        foreach (var (id, cache) in _galaxyWashes)
            if (_galaxyFrame - cache.LastFrame >= 120)
                _galaxyWashEvictions.Add(id);
        foreach (var id in _galaxyWashEvictions)
        {
            foreach (var bake in _galaxyWashes[id].Levels.Values)
                bake.Dispose();
            _galaxyWashes.Remove(id);
        }
    }
    private void ClearGalaxyWashes()
    {
        foreach (var cache in _galaxyWashes.Values)
            foreach (var bake in cache.Levels.Values)
                bake.Dispose();
        _galaxyWashes.Clear();
    }

    // Draws the nebula wash as one quad over the whole view, its UVs mapped back through the
    // wash's plane axes.
    private void DrawNebulaWash(Texture2D wash, Vector2 centre, Vector2 xAxis, Vector2 yAxis, float halfHeight, float alpha, bool overStars, Vector2 view)
    {
        if (alpha <= 0.002f)
            return;
        // Inverting the affine maps a screen corner back to the plane's coordinates.
        var cross = xAxis.X * yAxis.Y - xAxis.Y * yAxis.X;
        // Near-parallel axes have no inverse, and a non-positive halfHeight would divide by zero
        // or flip the UVs.
        if (Math.Abs(cross) < 1e-6f || halfHeight <= 0f) return;
        // A couple of pixels past the view's edges.
        var margin = MapPx(2);
        _washQuadPoints[0] = new Vector2(-margin, -margin);
        _washQuadPoints[1] = new Vector2(view.X + margin, -margin);
        _washQuadPoints[2] = new Vector2(view.X + margin, view.Y + margin);
        _washQuadPoints[3] = new Vector2(-margin, view.Y + margin);
        var colour = new Color(1, 1, 1, alpha);
        for (var i = 0; i < 4; i++)
        {
            var rel = _washQuadPoints[i] - centre;
            // This solves rel = s·xAxis + t·yAxis by Cramer's rule. The view centre maps to UV
            // (0.5, 0.5), and s = ±1 maps to the texture's edges.
            var s = (rel.X * yAxis.Y - rel.Y * yAxis.X) / cross;
            var t = (xAxis.X * rel.Y - xAxis.Y * rel.X) / cross;
            // t is divided by halfHeight so that ±halfHeight along yAxis reaches the vertical
            // edges.
            _washQuadUvs[i] = new Vector2((s + 1f) * 0.5f, (t / halfHeight + 1f) * 0.5f);
            _washQuadColours[i] = colour;
        }
        // Over the stars the quad goes through the painter; under them it is drawn on the
        // wash's own canvas item through the noise material.
        if (overStars)
        {
            _painter.DrawPrimitive(_washQuadPoints, _washQuadColours, _washQuadUvs, wash);
            return;
        }
        SetNebulaWashNoise();
        RenderingServer.CanvasItemAddPrimitive(
            _nebulaWashCanvasRid, _washQuadPoints, _washQuadColours, _washQuadUvs, wash.GetRid());
    }
    // The noise rows the wash is drawn under, for the view it moved to: the wash's level and the
    // next one coarser, each as the wash's origin and the two screen axes in noise cells.
    private void SetNebulaWashNoise()
    {
        // The uniforms are written only once while _nebulaWashNoiseSet stays set.
        if (_nebulaWashNoiseSet || _nebulaWashMaterial is null) return;
        _nebulaWashNoiseSet = true;
        // The 1e-12 floor keeps Log2 finite for a zero span. With a span of 40, level is 4, so the
        // cells are 16 and 32 light-years and the octave blend is 0.
        var level = Math.Log2(Math.Max(_washFrameSpanLightYears, 1e-12) / 2.5);
        var fine = Math.Floor(level);
        var coarse = Math.Pow(2, fine);
        var finer = coarse * 2;
        var material = _nebulaWashMaterial;
        WriteNoiseUniform(material, 0, NoiseOriginA, NoiseOrigin(coarse));
        WriteNoiseUniform(material, 1, NoiseXA, NoiseAxis(_washFrameX, coarse));
        WriteNoiseUniform(material, 2, NoiseYA, NoiseAxis(_washFrameY, coarse));
        WriteNoiseUniform(material, 3, NoiseOriginB, NoiseOrigin(finer));
        WriteNoiseUniform(material, 4, NoiseXB, NoiseAxis(_washFrameX, finer));
        WriteNoiseUniform(material, 5, NoiseYB, NoiseAxis(_washFrameY, finer));
        var octave = (float)(level - fine);
        if (octave != _nebulaWashOctaveWritten)
        {
            _nebulaWashOctaveWritten = octave;
            material.SetShaderParameter(NoiseOctaveB, octave);
        }
    }
    // Pushes one of the noise material's vector uniforms only when its value changes.
    private void WriteNoiseUniform(ShaderMaterial material, int slot, StringName name, Vector2 value)
    {
        // Skipping equal values spares a shader-parameter call every frame.
        if (_nebulaWashNoiseWritten[slot] == value) return;
        _nebulaWashNoiseWritten[slot] = value;
        material.SetShaderParameter(name, value);
    }
    // The wash's origin in noise cells, wrapped into one period.
    private Vector2 NoiseOrigin(double cell)
    {
        // This wraps into [0, period) for negative origins as well, unlike %, and keeps the value
        // small before it is cast to float.
        static double Wrap(double v) => v - NebulaWashNoisePeriod * Math.Floor(v / NebulaWashNoisePeriod);
        return new Vector2((float)Wrap(_washFrameOrigin.X / cell), (float)Wrap(_washFrameOrigin.Y / cell));
    }
    // One screen pixel along the plane, in noise cells.
    private static Vector2 NoiseAxis(Vec2D alongLightYears, double cell)
        => new((float)(alongLightYears.X / cell), (float)(alongLightYears.Y / cell));

    // Queues a wheel zoom toward the pointer, clamped to the current level's zoom limits.
    private void QueueWheelZoom(Vector2 pointer, double factor)
    {
        _wheelZoomPointer = pointer;
        // The ceiling depends on whether the galaxy or a system is shown.
        _wheelZoom.Add(_metresPerPixel, factor, MinimumMetresPerPixel(), GalaxyShown ? GalacticMaximumMetresPerPixel : SystemMaximumMetresPerPixel);
    }
    private void StepWheelZoom(double delta)
    {
        if (!_wheelZoom.Active)
            return;
        var target = _wheelZoom.Step(_metresPerPixel, delta);
        // An unchanged target means no zoom happens this step.
        if (target == _metresPerPixel)
            return;
        ZoomAt(_wheelZoomPointer, target / _metresPerPixel);
        RequestRedraw();
    }

    // +/- : one step of zoom at the view's centre — the keyboard's twin for the scroll
    // wheel. Held while the inspector covers the map: its buttons own the keystrokes there.
    public void ZoomByKey(double factor)
    {
        if (PerfProbe.NonInteractive || Presenting) return;
        if (_infoPanel is { } panel && GodotObject.IsInstanceValid(panel)) return;
        // This rejects NaN, infinite, zero, negative and no-op factors.
        if (!double.IsFinite(factor) || factor <= 0 || factor == 1) return;
        // A pending wheel zoom would otherwise keep pulling against the key step.
        _wheelZoom.Reset();
        // ZoomAt takes a metres-per-pixel ratio, so a factor of 2 halves it and zooms in.
        ZoomAt(_host.GetViewportRect().Size * 0.5f, 1 / factor);
        RequestRedraw();
    }
}
