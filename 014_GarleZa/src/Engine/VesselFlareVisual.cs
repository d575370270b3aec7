using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// Draws a soft, twinkling star over every vessel that is too small on screen to read as anything
/// else. The star's strength is the product of two smooth curves in log-size space:
///
/// <list type="bullet">
/// <item><b>Fade in</b> — no star at or above <see cref="FadeInStartPx"/> true on-screen size, full
/// strength by <see cref="FadeInFullPx"/>.</item>
/// <item><b>Fade out</b> — driven by the on-screen size of a reference vessel
/// (<see cref="FadeReferenceSizeM"/> × zoom): full strength down to <see cref="FadeOutStartPx"/>, gone
/// by <see cref="FadeOutEndPx"/>. A vessel inside an atmosphere shifts this curve by up to
/// <see cref="FadeOutMaxAtmoLogShift"/>, scaled by its air density, so it fades out sooner.</item>
/// </list>
///
/// <para>
/// Where stars overlap, the lower-priority one fades out over the footprint. Priority is: navigable
/// non-active vessel → larger vessel size → deterministic id hash → id. Drawing uses at most
/// <see cref="MaxQuadsPerCall"/> quads per
/// <see cref="RenderingServer.CanvasItemAddTriangleArray(Rid, ReadOnlySpan{int}, ReadOnlySpan{Vector2}, ReadOnlySpan{Color}, ReadOnlySpan{Vector2}, ReadOnlySpan{int}, ReadOnlySpan{float}, Rid, int)"/>
/// call, reusing preallocated arrays.
/// </para>
/// </summary>
/// <remarks>
/// Each vessel's position comes from <see cref="LocalPositionForVessel"/>, mapped to the screen through
/// <see cref="WorldRoot"/>'s canvas transform. Star sizes scale by <see cref="AppTheme.S"/> so they stay
/// in step with the HUD on UI-scale changes. Click-to-select goes through <see cref="FlareAtScreen"/>.
/// </remarks>
public partial class VesselFlareVisual : Godot.Control
{
    /// <summary>A vessel at or above this true on-screen size gets no star.</summary>
    private const float FadeInStartPx = 9f;

    /// <summary>Full star at or below this true on-screen size.</summary>
    private const float FadeInFullPx = 1f;

    /// <summary>Reference-vessel on-screen size below which the star starts to fade out with zoom.</summary>
    private const float FadeOutStartPx = 0.008f;

    /// <summary>Reference-vessel on-screen size at which the star is fully gone.</summary>
    private const float FadeOutEndPx = 0.0005f;

    /// <summary>Size of the reference vessel whose on-screen size drives the zoom fade, in metres.</summary>
    private const float FadeReferenceSizeM = 6f;

    /// <summary>
    /// Atmospheric density (<c>kg/m<sup>3</sup></c>, sea level) at which the atmosphere shift of the
    /// fade reaches its maximum; denser air is capped there.
    /// </summary>
    private const double FadeOutSeaLevelDensityKgM3 = 1.225;

    /// <summary>
    /// Exponent on the density ratio the atmosphere shift scales with. Below 1, so much of the shift
    /// remains as the air thins with altitude.
    /// </summary>
    private const double FadeOutDensityExponent = 0.4;

    /// <summary>Padding around the screen when culling vessels that cannot draw a visible star.</summary>
    private const float OffscreenCullMarginPx = 48f;

    /// <summary>Minimum overlap footprint, in unscaled pixels, so tiny stars still fade against close neighbours.</summary>
    private const float OverlapFootprintFloorPx = 8f;

    /// <summary>Within this fraction of the footprint the lower-priority star is hidden entirely.</summary>
    private const float OverlapFadeInnerRatio = 0.24f;

    /// <summary>Fraction of the footprint beyond which two stars do not overlap.</summary>
    private const float OverlapFadeOuterRatio = 0.5f;

    /// <summary>Overlap fade below which a star is not drawn.</summary>
    private const float MinOverlapFade = 0.02f;

    /// <summary>Exponential rolloff sharpness of the overlap fade.</summary>
    private const float OverlapFadeSharpness = 6f;

    /// <summary>
    /// Normalises the overlap rolloff so it spans exactly 0 to 1. With sharpness 6 this is e^6 − 1
    /// ≈ 402.4.
    /// </summary>
    private static readonly float OverlapFadeExpSpan = MathF.Exp(OverlapFadeSharpness) - 1f;

    /// <summary>
    /// Largest natural-log shift the atmosphere applies to the zoom fade, reached at
    /// <see cref="FadeOutSeaLevelDensityKgM3"/>.
    /// </summary>
    private static readonly float FadeOutMaxAtmoLogShift = MathF.Log(600f);

    /// <summary>Cached <c>ln</c> of <see cref="FadeInStartPx"/>.</summary>
    private static readonly float LogFadeInStart = MathF.Log(FadeInStartPx);

    /// <summary>Cached <c>ln</c> of <see cref="FadeInFullPx"/>.</summary>
    private static readonly float LogFadeInFull = MathF.Log(FadeInFullPx);

    /// <summary>Cached <c>ln</c> of <see cref="FadeOutStartPx"/>.</summary>
    private static readonly float LogFadeOutStart = MathF.Log(FadeOutStartPx);

    /// <summary>Cached <c>ln</c> of <see cref="FadeOutEndPx"/>.</summary>
    private static readonly float LogFadeOutEnd = MathF.Log(FadeOutEndPx);

    /// <summary>Star half size at full strength, in unscaled pixels, for a vessel and for debris.</summary>
    private const float PlayerHalfSizePx = 8f;

    private const float DebrisHalfSizePx = 5f;

    /// <summary>Debris star, as a fraction of a vessel star's alpha.</summary>
    private const float DebrisAlpha = 0.7f;

    /// <summary>Below this alpha a candidate is skipped.</summary>
    private const float MinDrawAlpha = 0.02f;

    /// <summary>Cap on star quads per <see cref="RenderingServer.CanvasItemAddTriangleArray(Rid, ReadOnlySpan{int}, ReadOnlySpan{Vector2}, ReadOnlySpan{Color}, ReadOnlySpan{Vector2}, ReadOnlySpan{int}, ReadOnlySpan{float}, Rid, int)"/> call.</summary>
    private const int MaxQuadsPerCall = 15000;

    /// <summary>
    /// Twinkle clock wraps at this period. The twinkle terms run at 2, 3 and 3.5 rad/s, which all
    /// repeat within <c>4π</c> seconds, so the wrap leaves the visual unchanged while keeping
    /// <see cref="_time"/> small and precise after long runs.
    /// </summary>
    private const double TwinkleWrapSeconds = 4 * Math.PI;

    /// <summary>Minimum pick radius around a drawn star, in unscaled pixels.</summary>
    private const float MinPickRadiusPx = 14f;

    private readonly List<DrawnFlare> _drawn = new();
    private readonly List<FlareCandidate> _candidates = new();
    private static Texture2D _starTex;          // small four-pointed sparkle, lazily built
    private double _time;
    private bool _drewFlares;
    /// <summary>
    /// 256 vertices and 384 indices hold 64 quads before the first doubling.
    /// </summary>
    private Vector2[] _quadPoints = new Vector2[256];
    private Vector2[] _quadUvs = new Vector2[256];
    private Color[] _quadColors = new Color[256];
    private int[] _quadIndices = new int[384];
    private int _quadCount;
    private readonly PointGrid2D _overlapGrid = new();
    private float[] _candidateX = new float[256];
    private float[] _candidateY = new float[256];


    /// <summary>The world whose vessels get stars.</summary>
    public WorldState World;

    /// <summary>
    /// The world layer everything in this view renders under. Its canvas transform maps
    /// <see cref="LocalPositionForVessel"/> results to the screen. Wired up by the owning view.
    /// </summary>
    public Node2D WorldRoot;

    /// <summary>A vessel's position in <see cref="WorldRoot"/>'s local space.</summary>
    public System.Func<Vessel, Vector2> LocalPositionForVessel;

    /// <summary>The map zoom in pixels per metre; a non-positive or non-finite value draws nothing.</summary>
    public System.Func<double> EffectiveZoomPxPerMetre;

    /// <summary>True while the map is showing; no stars are drawn then.</summary>
    public System.Func<bool> IsMapVisible;

    /// <summary>Returns false while the stars are turned off.</summary>
    public System.Func<bool> IsEnabled;

    /// <summary>Returns the active warp rate, which speeds up the twinkle.</summary>
    public System.Func<double> WarpRate;

    /// <summary>True while the map is showing or the stars are turned off.</summary>
    private bool Suppressed => IsMapVisible?.Invoke() == true || IsEnabled?.Invoke() == false;

    /// <summary>Test-only scan without drawing, so the drawn-star list can be read without Godot's draw pass.</summary>
    public void DevForceDraw() => ScanFlares(null);

    /// <summary>Test-only first scanned star (skipping the given vessel): its name, screen position
    /// and drawn radius, or null.</summary>
    public (string Name, Vector2 Screen, float RadiusPx)? DevFirstDrawnFlare(string excludeVesselId = null)
    {
        // Order follows the world's vessel order, filtered by overlap.
        foreach (var d in _drawn)
        {
            if (excludeVesselId == null || d.Vessel.Id != excludeVesselId)
                return (d.Vessel.Name, d.Screen, d.RadiusPx);
        }
        return null;
    }

    /// <summary>Nearest vessel whose drawn star — or, for tiny ones, the minimum pick radius — covers
    /// this screen position; null if none. Ties go to the closest centre.</summary>
    public Vessel FlareAtScreen(Vector2 screenPos)
    {
        Vessel best = null;
        double bestDistSquared = double.PositiveInfinity;
        // Leniency is a floor, not an addition: a big star keeps exactly its own radius.
        float minPickRadiusPx = AppTheme.S(MinPickRadiusPx);
        foreach (var d in _drawn)
        {
            // Small stars get the minimum radius; large ones keep their own.
            float pickRadiusPx = Mathf.Max(d.RadiusPx, minPickRadiusPx);
            float dx = d.Screen.X - screenPos.X;
            float dy = d.Screen.Y - screenPos.Y;
            float distSquared = dx * dx + dy * dy;
            // Using >= keeps the earlier star when two are exactly equally close.
            if (distSquared > pickRadiusPx * pickRadiusPx || distSquared >= bestDistSquared) continue;
            bestDistSquared = distSquared;
            best = d.Vessel;
        }
        return best;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Draw only — clicks pass through.
        MouseFilter = MouseFilterEnum.Ignore;
        // Smooth filtering with mipmaps so the star sprite stays soft at every size.
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // Additive glow so the stars read as light even over a bright body.
        Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
    }

    // Twinkling is continuous, so redraw every frame. While suppressed, redraw only once more to clear the last stars.
    public override void _Process(double delta)
    {
        double warpRate = Math.Clamp(WarpRate?.Invoke() ?? 1.0, 1.0, 100.0);
        // Time still advances while suppressed. Warp is clamped so the twinkle is never slower
        // than real time nor faster than 100×, and a missing WarpRate counts as 1.
        _time = (_time + delta * warpRate) % TwinkleWrapSeconds;
        if (Suppressed)
        {
            // One last redraw runs ScanFlares, which returns early with _drewFlares false, so
            // redraws stop after the stars are cleared.
            if (_drewFlares)
                QueueRedraw();
            return;
        }
        QueueRedraw();
    }

    // Everything here is cosmetic, so it is skipped outright while the map is up or while the effect is toggled off.
    public override void _Draw()
    {
        using (PerfProbe.Measure("VesselFlares.Draw"))
        {
            ScanFlares(StarTexture());
        }
    }

    private void ScanFlares(Texture2D tex)
    {
        // Cleared before any early return, so a skipped frame leaves nothing pickable and no
        // pending clear redraw.
        _drewFlares = false;
        _drawn.Clear();
        _candidates.Clear();

        if (World == null || WorldRoot == null || LocalPositionForVessel == null) return;
        if (Suppressed) return;
        double zoom = EffectiveZoomPxPerMetre?.Invoke() ?? 0.0;
        if (zoom <= 0.0 || !double.IsFinite(zoom)) return;

        // The reference vessel's on-screen size drives the zoom fade for every star.
        float logReferencePx = MathF.Log((float)(FadeReferenceSizeM * zoom));
        // Shared by every vessel in vacuum. Fade-out starts at 0.008/6 ≈ 0.0013 px/m and ends at
        // 0.0005/6 ≈ 0.00008 px/m.
        float baseFadeOut = Smooth(LogFadeOutEnd, LogFadeOutStart, logReferencePx);
        if (baseFadeOut <= 0f) return;
        // Smooth runs from the larger edge to the smaller, so it falls as size grows. Taken on the
        // reference vessel, it removes every star once a 6 m craft reaches 9 px, i.e. at 1.5 px/m
        // or more.
        float zoomFadeIn = Smooth(LogFadeInStart, LogFadeInFull, logReferencePx);
        if (zoomFadeIn <= 0f) return;

        Transform2D worldToScreen = WorldRoot.GetGlobalTransformWithCanvas();
        // The margin keeps stars whose centre is just off screen but whose sprite still shows.
        Rect2 cullRect = GetViewportRect().Grow(OffscreenCullMarginPx);
        float time = (float)_time;
        WorldVesselCollection vessels = World.Vessels;

        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel vessel = vessels[i];
            double sizeM = Math.Max(vessel.Width, vessel.Height);
            float truePx = (float)(sizeM * zoom);
            // Vessels already large on screen are dropped before the more costly position
            // transform.
            if (truePx >= FadeInStartPx) continue;

            Vector2 screen = worldToScreen * LocalPositionForVessel(vessel);
            // Non-finite positions are skipped so they never reach the grid or the draw arrays.
            if (!float.IsFinite(screen.X) || !float.IsFinite(screen.Y) || !cullRect.HasPoint(screen)) continue;

            // Atmosphere pulls the zoom fade earlier, scaled by the air density around the vessel.
            float atmoShift = AtmosphereLogShift(vessel);
            // Subtracting the shift makes the vessel fade as if the reference were smaller. At
            // sea-level density (shift ln 600) the fade starts at 4.8 px and ends at 0.3 px of
            // reference size.
            float fadeOut = atmoShift > 0f
                ? Smooth(LogFadeOutEnd, LogFadeOutStart, logReferencePx - atmoShift)
                : baseFadeOut;
            if (fadeOut <= 0f) continue;

            // The zoom fade-in and the vessel's own fade-in are combined with a minimum, so either
            // one alone can suppress the star. A zero size gives log −∞, which clamps to full
            // strength.
            float fade = fadeOut * MathF.Min(zoomFadeIn, Smooth(LogFadeInStart, LogFadeInFull, MathF.Log(truePx)));
            bool isDebris = vessel.Kind == VesselKind.Debris;
            // The power lifts partial fades so stars stay visible longer; fade 0.5 gives alpha ≈
            // 0.79.
            float alpha = MathF.Pow(fade, 0.35f);
            if (isDebris)
                alpha *= DebrisAlpha;
            if (alpha < MinDrawAlpha) continue;

            // Deterministic per-vessel seed, so the twinkle and tint never change from frame to frame.
            uint hash = HashId(vessel.Id);
            // The low 16 bits of the hash map to a phase in [0, 2π].
            float twinkleSeed = (hash & 0xFFFFu) * (2f * MathF.PI / 0xFFFF);
            // The twinkle factor stays between 0.72 and 1.0.
            float twinkle = 0.86f + 0.14f * (0.6f * MathF.Sin(time * 2f + twinkleSeed)
                                           + 0.4f * MathF.Sin(time * 3.5f + twinkleSeed * 1.7f));
            // Scales with fade and carries no jitter, so the overlap footprint stays steady from
            // frame to frame while the drawn size pulses.
            float overlapHalfSize = AppTheme.S(isDebris ? DebrisHalfSizePx : PlayerHalfSizePx) * fade;
            // The size jitter keeps the half size between 0.88 and 1.0 of the overlap half size.
            float halfSize = overlapHalfSize * (0.94f + 0.06f * MathF.Sin(time * 3f + twinkleSeed * 2.3f));
            if (halfSize < 0.5f) continue;

            // Bits 16–23 of the hash pick the tint. Green stays in 0.95–1 and blue in 0.9–1,
            // trading off against each other.
            float tint = ((hash >> 16) & 0xFFu) / 255f;
            Color color = new(1f, 0.95f + 0.05f * tint, 0.9f + 0.1f * (1f - tint), alpha * twinkle);
            bool isPreferredNonActive = vessel.Id != World.ActiveVesselId && VesselKindPolicy.IsNavigableTarget(vessel);
            _candidates.Add(new FlareCandidate(vessel, screen, halfSize, overlapHalfSize, color, hash, isPreferredNonActive, sizeM));
        }

        float footprintFloor = AppTheme.S(OverlapFootprintFloorPx);
        BuildOverlapGrid(footprintFloor);
        Rid item = GetCanvasItem();
        // Overlap runs only after every candidate is collected, so each star is tested against the
        // full set.
        for (int i = 0; i < _candidates.Count; i++)
        {
            FlareCandidate candidate = _candidates[i];
            float overlapFade = OverlapFade(i, footprintFloor);
            if (overlapFade < MinDrawAlpha)
                continue;
            float starAlpha = candidate.Color.A * overlapFade;
            Color drawColor = new(candidate.Color.R, candidate.Color.G, candidate.Color.B, starAlpha);
            if (tex != null)
            {
                AddQuad(item, tex, candidate.Screen, candidate.HalfSizePx, drawColor);
                _drewFlares = true;
            }
            // Recorded even without a texture, so a test scan still fills the pick list. The
            // jittered half size is used as the pick radius.
            _drawn.Add(new DrawnFlare(candidate.Vessel, candidate.Screen, candidate.HalfSizePx));
        }

        if (tex != null)
            FlushQuads(item, tex);
    }

    private void AddQuad(Rid item, Texture2D tex, Vector2 centre, float half, Color color)
    {
        // Flushing at the cap bounds each call. The arrays still grow up to MaxQuadsPerCall quads.
        if (_quadCount == MaxQuadsPerCall)
            FlushQuads(item, tex);
        int baseIndex = _quadCount * 4;
        if (baseIndex + 4 > _quadPoints.Length)
        {
            int newLength = _quadPoints.Length * 2;
            Array.Resize(ref _quadPoints, newLength);
            Array.Resize(ref _quadUvs, newLength);
            Array.Resize(ref _quadColors, newLength);
            // Keeps 6 indices for every 4 vertices after growth.
            Array.Resize(ref _quadIndices, (newLength / 4) * 6);
        }
        _quadPoints[baseIndex] = centre + new Vector2(-half, -half);
        _quadPoints[baseIndex + 1] = centre + new Vector2(+half, -half);
        _quadPoints[baseIndex + 2] = centre + new Vector2(+half, +half);
        _quadPoints[baseIndex + 3] = centre + new Vector2(-half, +half);
        _quadUvs[baseIndex] = new Vector2(0f, 0f);
        _quadUvs[baseIndex + 1] = new Vector2(1f, 0f);
        _quadUvs[baseIndex + 2] = new Vector2(1f, 1f);
        _quadUvs[baseIndex + 3] = new Vector2(0f, 1f);
        _quadColors[baseIndex] = _quadColors[baseIndex + 1] = _quadColors[baseIndex + 2] = _quadColors[baseIndex + 3] = color;
        int indexStart = _quadCount * 6;
        _quadIndices[indexStart] = baseIndex;
        _quadIndices[indexStart + 1] = baseIndex + 1;
        _quadIndices[indexStart + 2] = baseIndex + 2;
        // Two triangles, 0-1-2 and 0-2-3, cover the quad.
        _quadIndices[indexStart + 3] = baseIndex;   
        _quadIndices[indexStart + 4] = baseIndex + 2;
        _quadIndices[indexStart + 5] = baseIndex + 3;
        _quadCount++;
    }

    private void FlushQuads(Rid item, Texture2D tex)
    {
        if (_quadCount == 0) return;
        int vertexCount = _quadCount * 4;
        RenderingServer.CanvasItemAddTriangleArray(
            item,
            _quadIndices[..(_quadCount * 6)],
            _quadPoints[..vertexCount],
            _quadColors[..vertexCount],
            _quadUvs[..vertexCount],
            null,
            null,
            tex.GetRid());
        // Resetting lets the same arrays be refilled for the next batch.
        _quadCount = 0;
    }

    private void BuildOverlapGrid(float footprintFloor)
    {
        int count = _candidates.Count;
        if (_candidateX.Length < count)
        {
            // Grows to at least count, doubling otherwise; Y is kept the same length as X.
            Array.Resize(ref _candidateX, Math.Max(count, _candidateX.Length * 2));
            Array.Resize(ref _candidateY, _candidateX.Length);
        }
        float maxHalfSize = 0f;
        for (int i = 0; i < count; i++)
        {
            FlareCandidate candidate = _candidates[i];
            _candidateX[i] = candidate.Screen.X;
            _candidateY[i] = candidate.Screen.Y;
            maxHalfSize = Mathf.Max(maxHalfSize, candidate.OverlapHalfSizePx);
        }
        // Cell size is half the largest possible footprint, so an overlapping neighbour is never
        // more than one cell away; the 3×3 search in OverlapFade relies on this. The floor of 1
        // keeps the cell size positive at very small UI scales.
        float cellSize = Mathf.Max(footprintFloor, 2f * maxHalfSize) * 0.5f;
        _overlapGrid.Build(
            new ReadOnlySpan<float>(_candidateX, 0, count),
            new ReadOnlySpan<float>(_candidateY, 0, count),
            Mathf.Max(cellSize, 1f));
    }

    /// <summary>
    /// The result is the minimum fade over all higher-priority neighbours, so a star is dimmed only
    /// by stars that outrank it. It drops straight to 0 once any such neighbour is inside the inner
    /// radius.
    /// </summary>
    private float OverlapFade(int candidateIndex, float footprintFloor)
    {
        FlareCandidate a = _candidates[candidateIndex];
        float fade = 1f;
        (int centreCell, int centreRow) = _overlapGrid.CellAt(a.Screen.X, a.Screen.Y);
        for (int yCell = centreRow - 1; yCell <= centreRow + 1; yCell++)
        {
            for (int xCell = centreCell - 1; xCell <= centreCell + 1; xCell++)
            {
                ReadOnlySpan<int> indices = _overlapGrid.Cell(xCell, yCell);
                for (int k = 0; k < indices.Length; k++)
                {
                    int bIndex = indices[k];
                    if (bIndex == candidateIndex)
                        continue;
                    FlareCandidate b = _candidates[bIndex];
                    if (!HasHigherOverlapPriority(in b, in a))
                        continue;
                    // Example at UI scale 1: two full-strength vessel stars (half size 8) give
                    // footprint 16. They stop interacting at distance 8, and the lower one is
                    // hidden within 3.84.
                    float footprint = MathF.Max(
                        footprintFloor,
                        a.OverlapHalfSizePx + b.OverlapHalfSizePx);
                    float radius = footprint * 0.5f;
                    float dx = a.Screen.X - b.Screen.X;
                    float dy = a.Screen.Y - b.Screen.Y;
                    float distSquared = dx * dx + dy * dy;
                    if (distSquared >= radius * radius) continue;
                    float innerRadius = footprint * OverlapFadeInnerRatio;
                    if (distSquared <= innerRadius * innerRadius)
                        return 0f;
                    float distance = MathF.Sqrt(distSquared);
                    float frac = Mathf.Clamp((distance - innerRadius) / (radius - innerRadius), 0f, 1f);
                    // Exponential rolloff normalised by OverlapFadeExpSpan: frac 0 gives 0 and
                    // frac 1 gives 1. The fade stays near 1 until close to the inner radius; at
                    // frac 0.5 it is 1 − (e^3 − 1)/(e^6 − 1) ≈ 0.95.
                    float thisFade = 1f - (MathF.Exp(OverlapFadeSharpness * (1f - frac)) - 1f) / OverlapFadeExpSpan;
                    fade = MathF.Min(fade, thisFade);
                }
            }
        }
        return fade;
    }

    /// <summary>
    /// True when a outranks b. For distinct ids this is a strict total order, so of any two
    /// overlapping stars exactly one fades and the highest-ranked keeps full strength. A lower hash
    /// wins.
    /// </summary>
    private static bool HasHigherOverlapPriority(in FlareCandidate a, in FlareCandidate b)
    {
        if (a.IsPreferredNonActive != b.IsPreferredNonActive)
            return a.IsPreferredNonActive;
        if (a.VesselSizeM != b.VesselSizeM)
            return a.VesselSizeM > b.VesselSizeM;
        if (a.Hash != b.Hash)
            return a.Hash < b.Hash;
        return string.CompareOrdinal(a.Vessel.Id, b.Vessel.Id) < 0;
    }

    /// <summary>
    /// Log-size shift of the zoom fade for a vessel inside an atmosphere: zero in vacuum, up to
    /// <see cref="FadeOutMaxAtmoLogShift"/> at sea-level density.
    /// </summary>
    private static float AtmosphereLogShift(Vessel vessel)
    {
        CelestialBody body = vessel.PrimaryBody;
        Atmosphere atmosphere = body.Atmosphere;
        if (atmosphere == null) return 0f;
        double density = atmosphere.DensityAtAltitude(body.AtmosphereAltitudeAt(vessel.State.Position));
        if (density <= 0.0) return 0f;
        // The ratio is capped at 1 so denser air adds no further shift. Example: a tenth of
        // sea-level density gives 0.1^0.4 ≈ 0.40, a shift of about 2.55, roughly a 13× earlier
        // fade.
        double densityRatio = Math.Min(density / FadeOutSeaLevelDensityKgM3, 1.0);
        return FadeOutMaxAtmoLogShift * (float)Math.Pow(densityRatio, FadeOutDensityExponent);
    }

    /// <summary>Cubic smooth-step of <paramref name="x"/> from <paramref name="edge0"/> to <paramref name="edge1"/>, clamped to [0, 1].</summary>
    private static float Smooth(float edge0, float edge1, float x)
    {
        // Edges may be given in either order; when edge0 exceeds edge1 the curve falls as x rises.
        float t = Mathf.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Deterministic per-vessel hash for the twinkle seed, tint and overlap ordering.</summary>
    /// <remarks>FNV-1a over the id's chars.</remarks>
    private static uint HashId(string id)
    {
        uint hash = 2166136261u;
        // 32-bit FNV-1a over UTF-16 chars. uint multiply wraps, so the result is stable across
        // runs and platforms.
        foreach (char ch in id) hash = (hash ^ ch) * 16777619u;
        return hash;
    }

    private static Texture2D StarTexture()
    {
        // Static cache, built once on the first draw and shared by every instance.
        if (_starTex != null) return _starTex;
        // Bright core, faint halo and soft spikes along both axes, white with the shape in alpha.
        const int edge = 32;
        Image image = Image.CreateEmpty(edge, edge, false, Image.Format.Rgba8);
        float centre = (edge - 1) * 0.5f;
        for (int row = 0; row < edge; row++)
        {
            for (int col = 0; col < edge; col++)
            {
                // x and y run from −1 to 1 across the texture.
                float x = (col - centre) / centre;
                float y = (row - centre) / centre;
                float r = MathF.Sqrt(x * x + y * y);
                float core = MathF.Exp(-r * r * 48f);
                float halo = 0.04f * MathF.Exp(-r * r * 5f);
                // Two spikes, along the centre row and the centre column. Thickness falls off per
                // texel while length tapers with the normalised coordinate.
                float ticks = MathF.Exp(-MathF.Abs(row - centre) / 1.4f) * MathF.Pow(MathF.Max(0f, 1f - MathF.Abs(x)), 0.55f)
                            + MathF.Exp(-MathF.Abs(col - centre) / 1.4f) * MathF.Pow(MathF.Max(0f, 1f - MathF.Abs(y)), 0.55f);
                image.SetPixel(col, row, new Color(1f, 1f, 1f, Mathf.Clamp(core + halo + ticks, 0f, 1f)));
            }
        }
        // Mipmaps back the LinearWithMipmaps filter set in _Ready, keeping the star soft when
        // drawn small.
        image.GenerateMipmaps();
        _starTex = ImageTexture.CreateFromImage(image);
        return _starTex;
    }

    private readonly struct DrawnFlare
    {
        public DrawnFlare(Vessel vessel, Vector2 screen, float radiusPx)
        {
            Vessel = vessel;
            Screen = screen;
            RadiusPx = radiusPx;
        }

        public Vessel Vessel { get; }
        public Vector2 Screen { get; }
        public float RadiusPx { get; }
    }

    /// <summary>Per-frame scan result before overlap fade and draw.</summary>
    private readonly struct FlareCandidate
    {
        public FlareCandidate(Vessel vessel, Vector2 screen, float halfSizePx, float overlapHalfSizePx, Color color, uint hash, bool isPreferredNonActive, double vesselSizeM)
        {
            Vessel = vessel;
            Screen = screen;
            HalfSizePx = halfSizePx;
            OverlapHalfSizePx = overlapHalfSizePx;
            Color = color;
            Hash = hash;
            IsPreferredNonActive = isPreferredNonActive;
            VesselSizeM = vesselSizeM;
        }

        public Vessel Vessel { get; }
        public Vector2 Screen { get; }
        public float HalfSizePx { get; }
        /// <summary>Half size without the size jitter, used for the overlap footprint.</summary>
        public float OverlapHalfSizePx { get; }
        public Color Color { get; }
        public uint Hash { get; }
        public bool IsPreferredNonActive { get; }
        public double VesselSizeM { get; }
    }
}
