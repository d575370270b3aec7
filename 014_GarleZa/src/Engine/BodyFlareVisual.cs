using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// A body seen as an essentially point-like light source is drawn as a self-illuminated flare
/// rather than as a disc: a magnitude-scaled sprite with no terminator or lighting of its own.
///
/// Planets and moons get a halo with a whiter core; stars get a glare built from a bloom or
/// spiked glare texture, a horizontal streak, lens ghosts and a core. Both give way to the
/// body's own rendered disc as it grows on screen.
/// </summary>
public partial class BodyFlareVisual : Control
{
    /// <summary>
    /// Fills the parent, ignores the mouse and blends additively, which keeps every flare bright
    /// against dark space.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
    }

    /// <summary>
    /// No flare is drawn while the map is visible or while effects are suppressed.
    /// </summary>
    private bool FlaresHidden => (IsMapVisible?.Invoke() ?? false) || (IsSuppressed?.Invoke() ?? false);

    public WorldState World;
    public Node2D WorldRoot;
    public Func<CelestialBody, Vector2> LocalPositionForBody;
    public Func<double> EffectiveZoomPxPerMetre;
    public Func<bool> IsMapVisible;

    /// <summary>
    /// While this returns true no flare draws at all.
    /// </summary>
    public Func<bool> IsSuppressed;

    /// <summary>
    /// Observer's position in world-local coordinates. Apparent magnitudes are measured from it;
    /// while it is unset every body uses the fallback magnitude.
    /// </summary>
    public Func<Vector2> ObserverLocalPosition;

    /// <summary>
    /// Whether the planet renderer drew a body's own disc this frame. Unset means the disc is
    /// assumed drawn.
    /// </summary>
    public Func<CelestialBody, bool> HasRenderedDisc;

    /// <summary>
    /// Half-size in pixels of the flare drawn for a body in the last draw pass (its tap radius),
    /// or 0 when none was drawn. Empty while flares are hidden.
    /// </summary>
    public float DrawnFlareHalfPx(CelestialBody body) =>
        _drawnHalfPx.TryGetValue(body, out float px) ? px : 0f;

    // Rendered-disc fade, in log of pixels: a planet's flare is full while its rendered disc is
    // below 4 px across and gone once the disc reaches 12 px.
    private const float FadeInStartPx = 12f;
    private const float FadeInFullPx = 4f;
    private static readonly float LogFadeInStart = MathF.Log(FadeInStartPx);
    private static readonly float LogFadeInFull = MathF.Log(FadeInFullPx);
    private const float StarHandoffStartViewFraction = 0.12f;
    private const float StarHandoffEndViewFraction = 0.35f;
    private const double DefaultAlbedoSqrt = 0.5; // nominal albedo for a reflecting body

    // Flares fade out between these apparent magnitudes.
    private const float MagFadeStartMag = 5.0f;
    private const float MagFadeEndMag = 6.5f;

    // Magnitude used while there is no observer position.
    private const float BrightFallbackMag = -5f;

    // Distances are measured from an eye raised above the observer by this many half-view heights.
    private const double EyeAltitudeViewFactor = 1.2;

    // The glow's half-size grows with brightness (magnitudes brighter than the fade end),
    // linearly and quadratically, up to a cap.
    private const float SizeLinPxPerMag = 0.32f;
    private const float SizeQuadPxPerMag2 = 0.016f;
    private const float MaxHalfSizePx = 17.0f;

    // Over this many magnitudes alpha eases from 70% to full.
    private const float FullBrightMagRange = 33f;
    private const float MinBrightAlpha = 0.7f;

    // A small whiter core over the halo.
    private const float CoreSizeFraction = 0.45f;
    private const float CoreWhiteLift = 0.75f;
    private const float StarWhiteLift = 0.6f;
    private const float SunHaloWhiteLift = 0.04f;
    private const float SunHaloBrightWhiteLift = 0.20f;
    private const float SunStreakWhiteLift = 0.15f;
    private const float SunStreakAlpha = 0.30f;
    private const float SunStreakFaintReach = 0.70f;
    private const float SunStreakBrightReach = 1.40f;
    private const float SunStreakHeightShare = 0.06f;
    private const float SunStreakMinHalfHeightPx = 3f;
    private const float SunGhostWhiteLift = 0.15f;
    private const float SunGhostFaintShare = 0.35f;
    private const float SunSpikeFadeStart = 0.18f;
    private const float SunSpikeFadeEnd = 0.42f;
    private const float SunBloomReach = 0.55f;
    private const float SunCoreBrightWhiteLift = 0.70f;
    private const float SunCoreMinHalfPx = 7f;
    private const float SunCoreSizeFraction = 0.16f;
    private const float SunCoreBrightSizeFraction = 0.13f;
    private const float SunCoreAlphaGain = 1.35f;
    private const float SunCoreBrightShare = 0.30f;

    // The star's glare blends from a point source to a shown disc across these disc radii.
    private const float SunDiscPointPx = 1.5f;
    private const float SunDiscShownPx = 14f;

    private const float SunCoreShowDiscPx = 4f;
    private const float SunCoreHideDiscPx = 22f;
    private const float SunGlareMinDiscReach = 1.30f;
    private const float SunGlareFadeFullMag = -17f;
    private const float SunGlareFadeEndMag = -14f;
    private const float SunGlareBrightReferenceMag = -27f;
    private const float SunGlareMinHalfSizePx = 68f;
    private const float SunGlareMaxHalfSizePx = 315f;
    private const float SunGlareMaxViewportFraction = 0.52f;
    private const float SunGlareOffscreenMarginPx = 300f;
    private const float SunGlareMinAlpha = 0.015f;
    private const float SunGlareMinimumVisibility = 0.8f;

    private static Texture2D _glowTex;
    private static Texture2D _sunGlareTex;
    private static Texture2D _sunBloomTex;
    private static Texture2D _sunStreakTex;

    private const float MinDrawAlpha = 0.02f;
    private const float OffscreenCullMarginPx = 48f;

    // Half-size of each flare drawn in the last pass, keyed by body identity.
    private readonly Dictionary<CelestialBody, float> _drawnHalfPx =
        new(ReferenceEqualityComparer.Instance);

    // Everything a redraw depends on; _Process repaints only when it changes.
    private readonly record struct DrawKeyData(Transform2D ToScreen, double Zoom, double EvalTime, Vector2 ViewSize, SolarSystem System, int Dimming);

    private DrawKeyData? _paintedKey;
    private bool _drewFlares;
    // Lens ghosts: position along the source-to-centre line, half-size share of the glare,
    // alpha share.
    private static readonly Vector3[] Ghosts =
    {
        new(0.52f, 0.075f, 0.16f),
        new(1.14f, 0.150f, 0.10f),
        new(1.72f, 0.280f, 0.075f),
        new(2.55f, 0.190f, 0.09f),
    };
    private const float SunTapHalfPx = 24f;
    private const float BlackHoleTapHalfPx = 16f;
    private const double GlareDimmingMagnitudes = 7.0;

    // The system last scanned for dimming stars. The answer is stable for a loaded system, so
    // normal redraws never rescan it.
    private SolarSystem _dimmingCheckedFor;
    private bool _anyDimmingStar;

    // A star's glare hue mixes this share of its corona colour into its photosphere colour; the
    // glare's size and alpha grow with log luminosity between the faint and full ends.
    private const double GlareCoronaShare = 0.30;
    private const float GlareDiscWhiteLift = 0.15f;
    private const float GlareYellowWhiteLift = 0.30f;
    private const float GlareFaintLogLuminosity = -4f;
    private const float GlareFullLogLuminosity = 1f;
    private const float GlareFaintSizeScale = 0.6f;
    private const float GlareFaintAlphaScale = 0.85f;

    private static readonly float GlowHaloEdge = MathF.Exp(-2.6f);

    private sealed class GlareColors
    {
        public Color Hue;
        public float CoreWhiteLift;
        public float SpikeAngle;
        public float SizeScale;
        public float AlphaScale;
    }

    /// <summary>
    /// Keyed weakly by body instance, so an entry goes away with its body. A body's glare colours
    /// are resolved once and never refreshed.
    /// </summary>
    private static readonly ConditionalWeakTable<CelestialBody, GlareColors> GlareColorCache = new();

    public override void _Process(double delta)
    {
        if (FlaresHidden)
        {
            // One redraw clears the flares. That pass sets _drewFlares to false, so no further
            // redraws are queued while hidden.
            if (_drewFlares) QueueRedraw();
            return;
        }

        DrawKeyData? key = CurrentDrawKey();
        // A null key means the view is not wired yet, and nothing is queued.
        if (key is not null && key != _paintedKey) QueueRedraw();
    }

    private DrawKeyData? CurrentDrawKey()
    {
        if (World == null || WorldRoot == null) return null;
        return new(WorldRoot.GetGlobalTransformWithCanvas(),
            EffectiveZoomPxPerMetre?.Invoke() ?? 0.0, World.EvalTime,
            GetViewportRect().Size, World.SolarSystem, DimmingKey());
    }

    /// <summary>
    /// Quantized sum of the active dimming contributions, so a dimming star repaints while an
    /// otherwise unchanged frame does not.
    /// </summary>
    private int DimmingKey()
    {
        if (!AnyDimmingStar()) return 0;
        double product = 0.0;
        IReadOnlyList<CelestialBody> bodies = World.SolarSystem.Bodies;
        for (int i = 0; i < bodies.Count; i++)
            if (bodies[i].Appearance?.Star?.Dimming is { } dimming)
                product += StarDimmingCycle.DisplayDimming(dimming, VisualClock.StarSeconds);
        // Quantized to 1/512, so changes smaller than that do not trigger a repaint.
        return (int)Math.Round(product * 512.0);
    }

    private bool AnyDimmingStar()
    {
        SolarSystem system = World.SolarSystem;
        // Compared by reference. Bodies added to the same system object are not rescanned.
        if (system == _dimmingCheckedFor) return _anyDimmingStar;
        _dimmingCheckedFor = system;
        _anyDimmingStar = false;
        foreach (CelestialBody body in system.Bodies)
            if (body.Appearance?.Star?.Dimming != null) { _anyDimmingStar = true; break; }
        return _anyDimmingStar;
    }

    /// <summary>
    /// Apparent magnitude of a body as seen from the observer's eye. A self-luminous body
    /// radiates its own output, dimmed by its dimming cycle; a reflector is lit by its nearest
    /// luminous ancestor (or from the origin when there is none) with the nominal albedo.
    /// </summary>
    private float ApparentMagnitude(CelestialBody body, Vector2 bodyLocal, Vector2 observerLocal, double eyeAltitudeMetres)
    {
        float localDistance = (bodyLocal - observerLocal).Length();
        double distanceAu = Photometry.ReferenceAstronomicalUnits(
            Math.Sqrt(localDistance * localDistance + eyeAltitudeMetres * eyeAltitudeMetres), body.SystemScale);

        if (body.Luminosity > 0.0)
        {
            double magnitude = Photometry.StarApparentMagnitude(distanceAu, body.Luminosity);
            // The dimming cycle is applied at the current visual-clock instant; the floor bounds
            // how far it can dim.
            if (body.Appearance?.Star?.Dimming is { } dimming)
            {
                double display = StarDimmingCycle.DisplayDimming(dimming, VisualClock.StarSeconds);
                // Seven magnitudes per decade of remaining light. A display dimming of 0.5 makes
                // the star about 2.1 magnitudes fainter. The 0.05 floor caps the loss at about 9.1
                // magnitudes, and it keeps the logarithm finite when dimming reaches 1.
                magnitude -= GlareDimmingMagnitudes * Math.Log10(Math.Max(1.0 - display, 0.05));
            }
            return (float)magnitude;
        }

        Vec2D position = body.PositionAtTime(World.EvalTime, World.BodyMotion);
        CelestialBody star = body.Parent;
        // Empty loop body. It climbs parents until it finds a luminous one or runs out.
        for (; star != null && !(star.Luminosity > 0.0); star = star.Parent) { }
        // With no luminous ancestor, the light is taken to come from the origin.
        Vec2D sunPosition = star?.PositionAtTime(World.EvalTime, World.BodyMotion) ?? Vec2D.Zero;
        double sunDistanceAu = Photometry.ReferenceAstronomicalUnits((position - sunPosition).Length, body.SystemScale);
        return (float)Photometry.ApparentMagnitude(
            Photometry.ReferenceDiameterKilometres(body.Radius, body.SystemScale),
            DefaultAlbedoSqrt, sunDistanceAu, distanceAu);
    }

    public override void _Draw()
    {
        _drewFlares = false;
        // Cleared before any early return, so a skipped pass leaves no stale key.
        _paintedKey = null;
        _drawnHalfPx.Clear();
        if (World == null || WorldRoot == null || LocalPositionForBody == null) return;
        // After the outputs are cleared, so a hidden view keeps no flares from an earlier frame.
        if (FlaresHidden) return;
        double zoom = EffectiveZoomPxPerMetre?.Invoke() ?? 0.0;
        if (zoom <= 0.0 || !double.IsFinite(zoom)) return;

        Transform2D toScreen = WorldRoot.GetGlobalTransformWithCanvas();
        Rect2 viewRect = GetViewportRect();
        // Bodies are drawn a margin beyond the viewport so a flare straddling the edge does not
        // vanish; stars get a wider margin for their glare.
        Rect2 drawMargin = viewRect.Grow(OffscreenCullMarginPx);
        Rect2 glareMargin = viewRect.Grow(SunGlareOffscreenMarginPx);
        Texture2D glowTexture = GlowTexture();
        Vector2? observerPlacement = ObserverLocalPosition?.Invoke();
        // Half the view height in metres, times 1.2. At 1080 px and 0.001 px/m that is 540 000 m ×
        // 1.2 = 648 000 m. Every body is then at least this far from the eye, so a body under the
        // observer keeps a finite magnitude.
        double eyeAltitudeMetres = viewRect.Size.Y * .5 / zoom * EyeAltitudeViewFactor;

        IReadOnlyList<CelestialBody> bodies = World.SolarSystem.Bodies;
        for (int i = 0; i < bodies.Count; i++)
        {
            CelestialBody body = bodies[i];
            if (body.IsBarycenter) continue;

            bool star = body.Luminosity > 0.0;
            Vector2 worldLocal = LocalPositionForBody(body);
            Vector2 screen = toScreen * worldLocal;
            if (!double.IsFinite(screen.X) || !double.IsFinite(screen.Y)) continue;
            // Stars use the 300 px margin so glare from a star just off screen still shows.
            if (!(star ? glareMargin : drawMargin).HasPoint(screen)) continue;
            // A black hole draws no flare; it only registers a tap size.
            if (body.BlackHole.HasValue)
                _drawnHalfPx[body] = AppTheme.S(BlackHoleTapHalfPx);
            else
            {

            float skyFactor = 1.0f, tintWeight = 0.0f, discRadiusPx = 0.0f;
            float diameterPx = (float)(body.Radius * 2.0 * zoom);
            bool renderedDisc = HasRenderedDisc?.Invoke(body) ?? true;
            if (star)
            {
                // The glare gives way as the star's disc grows to a share of the viewport.
                float discPx = MathF.Min(viewRect.Size.X, viewRect.Size.Y);
                // With a 1080 px short side, the glare fades as the star's diameter goes from
                // about 130 px to 378 px.
                skyFactor = 1.0f - Mathf.SmoothStep(discPx * StarHandoffStartViewFraction,
                    discPx * StarHandoffEndViewFraction, diameterPx);
                // Stays 0 when the disc was not drawn, so the glare behaves as a point source.
                if (renderedDisc) discRadiusPx = diameterPx * 0.5f;
            }
            // Suppressed only for a disc actually drawn this frame: while the disc has not
            // painted, the flare is all that shows.
            else if (renderedDisc)
            {
                // Edges are reversed on log diameter. A disc 4 px across or smaller gives 1, one
                // 12 px or larger gives 0, and about 6.9 px (their geometric mean) gives 0.5. A
                // zero diameter gives log −∞, which clamps to 1.
                skyFactor = diameterPx >= FadeInStartPx ? 0.0f
                    : Mathf.SmoothStep(LogFadeInStart, LogFadeInFull, MathF.Log(diameterPx));
                // The flare is never smaller than the rendered disc it overlays.
                tintWeight = diameterPx * 0.5f * 1.25f;
            }
            // A planet whose disc was not drawn keeps skyFactor 1 at any size.
            if (skyFactor <= 0.0f) continue;
            float magnitude = observerPlacement is { } observerLocal
                ? ApparentMagnitude(body, worldLocal, observerLocal, eyeAltitudeMetres)
                : BrightFallbackMag;

            if (star)
            {
                // The tap size is fixed and does not follow the glare's drawn size.
                if (DrawSunGlare(body, screen, viewRect, magnitude, skyFactor, discRadiusPx)) { _drewFlares = true; _drawnHalfPx[body] = AppTheme.S(SunTapHalfPx); }
                continue;
            }

            skyFactor *= 1.0f - Mathf.SmoothStep(MagFadeStartMag, MagFadeEndMag, magnitude);
            if (skyFactor <= 0f) continue;

            // Magnitudes brighter than the fade end. At magnitude −3.5, fade is 10, giving 0.32 ×
            // 10 + 0.016 × 100 = 4.8 px before theme scaling. The 17 px cap is reached near fade
            // 24, about magnitude −17.6.
            float fade = MathF.Max(0f, MagFadeEndMag - magnitude);
            // Reaches 1 at fade 33, about magnitude −26.5. At fade 10 the alpha factor is 0.7 +
            // 0.3 × 10/33 ≈ 0.79.
            float volume = Mathf.Clamp(fade / FullBrightMagRange, 0f, 1f);

            // The 0.35 power keeps alpha high while the disc handoff shrinks the flare. A
            // skyFactor of 0.5 still gives about 0.78.
            float alpha = MathF.Pow(skyFactor, 0.35f) * (MinBrightAlpha + (1f - MinBrightAlpha) * volume);
            // The cap applies before theme scaling and before skyFactor. The disc floor in
            // tintWeight is applied after both, unscaled.
            float half = MathF.Max(AppTheme.S(Mathf.Clamp(SizeLinPxPerMag * fade + SizeQuadPxPerMag2 * fade * fade,
                0f, MaxHalfSizePx)) * skyFactor, tintWeight);
            if (alpha < MinDrawAlpha || half < 0.5f) continue;

            Color tint = FlareTint(body);
            DrawGlow(glowTexture, screen, half, new Color(tint.R, tint.G, tint.B, alpha));
            float core = half * CoreSizeFraction;
            DrawGlow(glowTexture, screen, core,
                new Color(Mathf.Lerp(tint.R, 1f, CoreWhiteLift), Mathf.Lerp(tint.G, 1f, CoreWhiteLift),
                    Mathf.Lerp(tint.B, 1f, CoreWhiteLift), alpha));
            _drewFlares = true;
            _drawnHalfPx[body] = half;
            }
        }

        // Recorded only when the pass completes. An early return leaves it null, so _Process keeps
        // queuing redraws until a pass finishes.
        _paintedKey = new(toScreen, zoom, World.EvalTime, viewRect.Size, World.SolarSystem, DimmingKey());
    }

    /// <summary>
    /// Draws a star's glare: ghosts and a streak while it is a point, a bloom that turns into a
    /// spiked glare as it brightens, and a core that fades once its disc is shown. Returns
    /// whether anything was drawn.
    /// </summary>
    private bool DrawSunGlare(CelestialBody body, Vector2 screen, Rect2 viewRect, float magnitude, float discHandoff, float discRadiusPx)
    {
        // Magnitude alone can lower visibility only to 0.8. Only the disc handoff can hide a
        // star's glare completely.
        float visibility = discHandoff * MathF.Max(SunGlareMinimumVisibility,
            1f - Smooth(SunGlareFadeFullMag, SunGlareFadeEndMag, magnitude));
        if (visibility <= 0f) return false;

        GlareColors colors = GlareColorsFor(body);
        // Reversed edges: magnitude −14 gives 0 and −27 gives 1. Magnitude −20.5 gives 0.5, which
        // after the 0.58 power puts the nominal half-size near 68 + 247 × 0.67 ≈ 233 px.
        float brightness = Smooth(SunGlareFadeEndMag, SunGlareBrightReferenceMag, magnitude);
        float sizeCurve = MathF.Pow(brightness, 0.58f);
        float nominalHalf = Mathf.Lerp(SunGlareMinHalfSizePx, SunGlareMaxHalfSizePx, sizeCurve) * colors.SizeScale;
        // The cap applies after theme scaling. A 1080 px short side caps the half-size at about
        // 562 px.
        float viewportCap = MathF.Min(viewRect.Size.X, viewRect.Size.Y) * SunGlareMaxViewportFraction;
        float cappedHalf = MathF.Min(AppTheme.S(nominalHalf), viewportCap);
        float sizeFade = MathF.Pow(visibility, 0.68f);
        // The glare reaches at least 1.3 × the disc radius before the visibility fade.
        float glareHalf = MathF.Max(cappedHalf, discRadiusPx * SunGlareMinDiscReach) * sizeFade;
        float alpha = MathF.Pow(visibility, 0.52f) * Mathf.Lerp(0.68f, 1f, brightness) * colors.AlphaScale;
        if (alpha < SunGlareMinAlpha || glareHalf < 0.5f) return false;

        Color hue = colors.Hue;
        // 0 while the disc radius is 1.5 px or less, 1 from 14 px. Ghosts and streak fade by the
        // remaining point share.
        float discShown = Smooth(SunDiscPointPx, SunDiscShownPx, discRadiusPx);
        float pointShare = 1f - discShown;
        float brightSquared = brightness * brightness;
        Vector2 opticalCentre = viewRect.Position + viewRect.Size * 0.5f;

        float ghostAlpha = alpha * pointShare * Mathf.Lerp(SunGhostFaintShare, 1f, brightness);
        if (ghostAlpha >= MinDrawAlpha)
            DrawSunGhosts(screen, opticalCentre, glareHalf, ghostAlpha, hue);

        // Grows with brightness to the 1.5 power, so faint stars get almost no streak.
        float streakAlpha = alpha * pointShare * SunStreakAlpha * brightness * MathF.Sqrt(brightness);
        if (streakAlpha >= MinDrawAlpha)
        {
            // The streak never spans more than the viewport's width.
            float streakHalfWidth = MathF.Min(viewRect.Size.X * 0.5f,
                glareHalf * Mathf.Lerp(SunStreakFaintReach, SunStreakBrightReach, brightness));
            float streakHalfHeight = MathF.Max(SunStreakMinHalfHeightPx, glareHalf * SunStreakHeightShare);
            DrawTextureRect(SunStreakTexture(),
                new Rect2(screen.X - streakHalfWidth, screen.Y - streakHalfHeight, streakHalfWidth * 2f, streakHalfHeight * 2f),
                false, TowardWhite(hue, SunStreakWhiteLift, streakAlpha));
        }

        Color halo = TowardWhite(hue, Mathf.Lerp(SunHaloWhiteLift, SunHaloBrightWhiteLift, brightSquared), alpha);
        // Bloom alone below brightness 0.18, spiked glare alone above 0.42. Between them the two
        // alphas sum to the glare alpha.
        float spikeShare = Smooth(SunSpikeFadeStart, SunSpikeFadeEnd, brightness);
        if (spikeShare < 1f)
        {
            halo.A = alpha * (1f - spikeShare);
            DrawGlow(SunBloomTexture(), screen, glareHalf * SunBloomReach, halo);
        }
        if (spikeShare > 0f)
        {
            halo.A = alpha * spikeShare;
            DrawSetTransform(screen, colors.SpikeAngle, Vector2.One);
            DrawGlow(SunGlareTexture(), Vector2.Zero, glareHalf, halo);
            // Reset so later draws are not rotated about this star.
            DrawSetTransformMatrix(Transform2D.Identity);
        }

        float coreHalf = MathF.Max(SunCoreMinHalfPx,
            glareHalf * Mathf.Lerp(SunCoreSizeFraction, SunCoreBrightSizeFraction, brightness));
        // As the disc shows, the core is limited to 1/0.3 ≈ 3.3 × the disc radius.
        coreHalf = Mathf.Lerp(coreHalf, MathF.Min(coreHalf, discRadiusPx / SunCoreBrightShare), discShown);
        // The core is full up to a 4 px disc radius and gone at 22 px.
        float coreShare = 1f - Smooth(SunCoreShowDiscPx, SunCoreHideDiscPx, discRadiusPx);
        if (coreShare > 0f)
        {
            DrawGlow(GlowTexture(), screen, coreHalf,
                TowardWhite(hue, Mathf.Lerp(colors.CoreWhiteLift, 1f, SunCoreBrightWhiteLift * brightSquared),
                    MathF.Min(1f, alpha * Mathf.Lerp(SunCoreAlphaGain, 1f, brightness)) * coreShare));
        }
        return true;
    }

    private static Color TowardWhite(Color tint, float lift, float alpha) =>
        new(Mathf.Lerp(tint.R, 1f, lift), Mathf.Lerp(tint.G, 1f, lift), Mathf.Lerp(tint.B, 1f, lift), alpha);

    private void DrawSunGhosts(Vector2 source, Vector2 opticalCentre, float glareHalf, float alpha, Color hue)
    {
        Vector2 axis = opticalCentre - source;
        // Within 2 px of the centre the axis is too short to place ghosts along it.
        if (axis.LengthSquared() < 4f) return;
        // Ghosts appear only once the source is off the optical centre.
        float offAxis = Smooth(glareHalf * 0.08f, glareHalf * SunBloomReach, axis.Length());
        if (offAxis <= 0f) return;
        alpha *= offAxis;
        Texture2D texture = GlowTexture();
        for (int i = 0; i < Ghosts.Length; i++)
        {
            Vector3 ghost = Ghosts[i];
            // Shares above 1 place a ghost past the optical centre, on the side opposite the
            // source.
            DrawGhost(texture, source + axis * ghost.X, glareHalf * ghost.Y,
                TowardWhite(hue, SunGhostWhiteLift, alpha * ghost.Z));
        }
    }

    private void DrawGhost(Texture2D texture, Vector2 centre, float half, Color color)
    {
        if (half < 0.5f) return;
        DrawGlow(texture, centre, half, color);
    }

    private void DrawGlow(Texture2D texture, Vector2 centre, float half, Color color)
    {
        DrawTextureRect(texture, new Rect2(centre.X - half, centre.Y - half, half * 2f, half * 2f), false, color);
    }

    /// <summary>
    /// A top-level body with a gas envelope glows at its black-body colour; otherwise the body's
    /// palette colour is used, lifted toward white for a top-level body.
    /// </summary>
    private static Color FlareTint(CelestialBody body)
    {
        // Only a top-level body with a positive one-bar temperature takes the black-body colour.
        if (body.Parent == null && body.Gas is { } gas && gas.OneBarTemperatureK > 0.0)
        {
            var (r, g, b) = BlackBody.Rgb(gas.OneBarTemperatureK);
            return new Color((float)r, (float)g, (float)b, 1f);
        }
        Color tint = BodyPalette.Identity(body);
        if (body.Parent == null)
            tint = new Color(Mathf.Lerp(tint.R, 1f, StarWhiteLift), Mathf.Lerp(tint.G, 1f, StarWhiteLift),
                Mathf.Lerp(tint.B, 1f, StarWhiteLift), 1f);
        return tint;
    }

    private static GlareColors GlareColorsFor(CelestialBody body) =>
        GlareColorCache.GetValue(body, ResolveGlareColors);

    private static GlareColors ResolveGlareColors(CelestialBody body)
    {
        float r, g, b, whiteness;
        int seed;
        if (StarLook.IsStellarKind(body.Kind))
        {
            StarLook look = StarPainter.LookFor(body);
            StarLook.Rgb mixed = look.Photosphere.Lerp(look.Corona, GlareCoronaShare);
            var (tintR, tintG, tintB) = StarPainter.RemnantTint(RelativisticSky.SurfaceStops(body.Mu, body.Radius));
            r = (float)mixed.R * tintR;
            g = (float)mixed.G * tintG;
            b = (float)mixed.B * tintB;
            whiteness = (float)look.Whiteness;
            seed = look.Seed;
        }
        else
        {
            Color tint = FlareTint(body);
            r = tint.R;
            g = tint.G;
            b = tint.B;
            whiteness = 0.3f;
            // Bodies of other kinds get a seed in 0–99 999 from their id hash.
            seed = (int)(GalacticCatalog.StableHash(body.Id) % 100000ul);
        }

        // Scales the brightest channel to 1. The 0.0001 floor avoids division by zero for black.
        float peak = MathF.Max(MathF.Max(r, g), MathF.Max(b, 0.0001f));
        r /= peak;
        g /= peak;
        b /= peak;
        float yellowness = Mathf.Clamp(MathF.Min(r, g) - b, 0f, 1f);
        // A missing or non-positive value counts as 1. Log 0 then gives a luminous share of about
        // 0.9, a size scale of about 0.96.
        double luminosity = body.AuthoredLuminosity is double authored && authored > 0.0 ? authored : 1.0;
        float luminous = Smooth(GlareFaintLogLuminosity, GlareFullLogLuminosity, (float)Math.Log10(luminosity));
        return new GlareColors
        {
            Hue = TowardWhite(new Color(r, g, b, 1f), GlareDiscWhiteLift + GlareYellowWhiteLift * yellowness, 1f),
            CoreWhiteLift = Mathf.Clamp(0.2f + 0.5f * whiteness, 0f, 1f),
            SpikeAngle = (float)(seed * 0.61803398875 % 1.0 * Math.Tau),
            SizeScale = Mathf.Lerp(GlareFaintSizeScale, 1f, luminous),
            AlphaScale = Mathf.Lerp(GlareFaintAlphaScale, 1f, luminous),
        };
    }

    private static Texture2D GlowTexture()
    {
        if (_glowTex != null) return _glowTex;
        Image image = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dx = (x - 15.5f) / 15.5f;
                float dy = (y - 15.5f) / 15.5f;
                float r2 = dx * dx + dy * dy;
                float core = MathF.Exp(-r2 * 14f);
                // Subtracts the halo's value at radius 1, so the halo reaches zero at the
                // inscribed circle. The corners are clipped to zero.
                float halo = 0.3f * MathF.Max(0f, MathF.Exp(-r2 * 2.6f) - GlowHaloEdge) / (1f - GlowHaloEdge);
                image.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp(core + halo, 0f, 1f)));
            }
        }
        // Mipmaps are needed by the LinearWithMipmaps filter set in _Ready.
        image.GenerateMipmaps(false);
        _glowTex = ImageTexture.CreateFromImage(image);
        return _glowTex;
    }

    private static float BloomProfile(float r2)
    {
        float edge = 1f - Smooth(0.54f, 1f, MathF.Sqrt(r2));
        return 0.32f * MathF.Exp(-r2 * 70f)
            + (0.3f * MathF.Exp(-r2 * 8f) + 0.06f * MathF.Exp(-r2 * 2.4f)) * edge;
    }

    private static Texture2D SunBloomTexture()
    {
        if (_sunBloomTex != null) return _sunBloomTex;
        Image image = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float dx = (x - 63.5f) / 63.5f;
                float dy = (y - 63.5f) / 63.5f;
                float radius = MathF.Sqrt(dx * dx + dy * dy);
                // A bloom texel at radius r samples the glare profile at r × 0.55. Drawing the
                // bloom at 0.55 of the glare half-size therefore lines its profile up with the
                // bloom term baked into the spiked glare texture, so the crossfade between them
                // does not jump in size.
                float scaled = radius * SunBloomReach;
                // This extra fade brings the bloom to zero at the texture edge.
                float alpha = BloomProfile(scaled * scaled) * (1f - Smooth(0.25f, 1f, radius));
                image.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp(alpha, 0f, 1f)));
            }
        }
        image.GenerateMipmaps(false);
        _sunBloomTex = ImageTexture.CreateFromImage(image);
        return _sunBloomTex;
    }

    private static Texture2D SunGlareTexture()
    {
        if (_sunGlareTex != null) return _sunGlareTex;
        Image image = Image.CreateEmpty(256, 256, false, Image.Format.Rgba8);
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float dx = (x - 127.5f) / 127.5f;
                float dy = (y - 127.5f) / 127.5f;
                float r2 = dx * dx + dy * dy;
                float radius = MathF.Sqrt(r2);
                float edge = 1f - Smooth(0.82f, 1f, radius);
                float bloom = BloomProfile(r2);
                float horizontal = 0.14f * MathF.Exp(-MathF.Abs(dy) * 155f) * MathF.Exp(-MathF.Abs(dx) * 2.4f);
                float vertical = 0.075f * MathF.Exp(-MathF.Abs(dx) * 115f) * MathF.Exp(-MathF.Abs(dy) * 4.2f);
                float diagonalA = MathF.Abs((dx + dy) * 0.70710677f);
                float diagonalB = MathF.Abs((dx - dy) * 0.70710677f);
                float diagonal = 0.11f * (MathF.Exp(-diagonalA * 105f) + MathF.Exp(-diagonalB * 105f)) * MathF.Exp(-radius * 3f);
                float angle = MathF.Atan2(dy, dx);
                // |cos(5a)| and |cos(9a)| give 10 and 18 narrow rays.
                float raysFive = MathF.Pow(MathF.Abs(MathF.Cos(angle * 5f + 0.37f)), 68f);
                float raysNine = MathF.Pow(MathF.Abs(MathF.Cos(angle * 9f - 0.52f)), 170f);
                float rays = (0.72f + 0.28f * MathF.Sin(angle * 5f + 1.1f))
                    * (0.13f * raysFive * MathF.Exp(-radius * 2.25f) + 0.085f * raysNine * MathF.Exp(-radius * 3.3f))
                    * Smooth(0.045f, 0.14f, radius) * edge;
                float alpha = Mathf.Clamp(bloom + (horizontal + vertical + diagonal) * edge + rays, 0f, 1f);
                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        image.GenerateMipmaps(false);
        _sunGlareTex = ImageTexture.CreateFromImage(image);
        return _sunGlareTex;
    }

    private static Texture2D SunStreakTexture()
    {
        if (_sunStreakTex != null) return _sunStreakTex;
        Image image = Image.CreateEmpty(256, 16, false, Image.Format.Rgba8);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float ax = MathF.Abs((x - 127.5f) / 127.5f);
                float ay = MathF.Abs((y - 7.5f) / 7.5f);
                float length = MathF.Exp(-ax * ax * 3.2f) * (1f - Smooth(0.6f, 1f, ax));
                float core = MathF.Exp(-ay * ay * 9f);
                float soft = 0.2f * MathF.Exp(-ay * ay * 2.5f) * (1f - ay);
                float alpha = Mathf.Clamp(length * (core + soft), 0f, 1f);
                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        image.GenerateMipmaps(false);
        _sunStreakTex = ImageTexture.CreateFromImage(image);
        return _sunStreakTex;
    }

    private static float Smooth(float edge0, float edge1, float value)
    {
        // Edges may come in either order; reversed edges give a falling curve. The edges must
        // differ.
        float t = Mathf.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
