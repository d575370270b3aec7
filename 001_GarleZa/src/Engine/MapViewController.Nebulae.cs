/*
 * Draws the galactic chart's nebulae, nova flares and dimming stars, names the nebulae and opens
 * their tap menus, marks the orbit point under the mouse, and caches the orbit legs that taps test
 * against. The label pass reads `_nebulaeOnScreen` for the current frame. It fills
 * `_nebulaKeepOut`, `_galaxyLabelRects` and `_nebulaHits`. The two nebula tap handlers read
 * `_nebulaHits`: one tests label rects, the other finds the nearest disc. `ClearNebulaHits`
 * empties the on-screen list and the hits. The nova and dimming lists are rebuilt only when the
 * `GalacticCatalog.Default` instance changes, and the orbit legs are rebuilt only when their cache
 * keys stop matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using Vessel = GarleZa.Core.Sim.Vessel;

namespace GarleZa.Engine;

/// <summary>
/// The chart half of the sim UI — the map view and everything it drives: panning,
/// pinch zoom, camera focus, the orbit prediction, grabbing a route node, the burn
/// menu, hazard checks.
/// </summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// Paints one nebula's texture as a transformed rect, so the image's own square
    /// corners never show: the image fades to transparent toward its own edge and the
    /// transform turns it into the nebula's real shape (and its rotation). Without a
    /// sprite, a soft point stands in.
    /// </summary>
    private void DrawNebulaSprite(NebulaDef nebula, Vector2 centre, double radiusPixels, float alpha, bool overStars,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Along the major axis, then along the minor axis.
        double along = nebula.RadiusLightYears * CosmicRebuildZoomFactor;
        Vec2D c = nebula.PositionLightYears;
        double cos = Math.Cos(nebula.OrientationRadians), sin = Math.Sin(nebula.OrientationRadians);
        // axisA and axisB run in screen space from the centre to the point one scaled radius along
        // the orientation and to the point one radius perpendicular to it. As the columns of the
        // Transform2D, they map a unit local rect onto the rotated nebula. With orientation 0,
        // axisA is toScreen(c + (along, 0)) - centre.
        Vector2 axisA = toScreen(c + new Vec2D(cos * along, sin * along)) - centre;
        Vector2 axisB = toScreen(c + new Vec2D(-sin * along, cos * along)) - centre;

        // Scaled by the same factor as `along`, so the sprite cache is asked for a texture that
        // fits the drawn size.
        double px = radiusPixels * CosmicRebuildZoomFactor;
        // On a cache miss the soft-point branch below draws instead. If there is no point texture
        // either, nothing is drawn.
        if (NebulaSpriteCache.TryGet(nebula, (float)px, out var sprite))
        {
            // The sprite cross-fades into its wash by the deep-zoom weight; over the
            // stars the sprite keeps its full brightness.
            float wash = sprite.Wash != null && sprite.Width > 0
                ? NebulaWash.DeepWeight(2.0 * px / sprite.Width, radiusPixels, view.Length(), MapPx(1f))
                : 0f;
            // wash works as a cross-fade weight: at 0 only the sprite draws, at 1 only the wash,
            // and in between both draw. At a wash of 0.25 the sprite keeps 0.75 of alpha and the
            // wash gets 0.25. The Width > 0 test keeps 2*px/Width from dividing by zero, and with
            // no wash texture the weight is 0.
            if (wash < 1f)
            {
                float brightness = overStars ? 1f : NebulaWash.SpriteBrightness(radiusPixels, view.Length());
                _painter.DrawSetTransformMatrix(new Transform2D(axisA, axisB, centre));
                // The local rect spans x from -1 to 1 and y from -HalfHeight to HalfHeight. After
                // the transform the sprite reaches the full axisA both ways but only HalfHeight of
                // axisB, so a HalfHeight of 0.5 gives a shape half as tall as it is wide.
                _painter.DrawTextureRect(sprite.Texture, new Rect2(-1f, -sprite.HalfHeight, 2f, 2f * sprite.HalfHeight),
                    false, new Color(brightness, brightness, brightness, alpha * (1f - wash)));
                // Resets the painter transform so later draws in the frame are not rotated or
                // skewed by this nebula's axes.
                _painter.DrawSetTransformMatrix(Transform2D.Identity);
            }
            if (wash > 0f)
                DrawNebulaWash(sprite.Wash, centre, axisA, axisB, sprite.HalfHeight, alpha * wash, overStars, view);
        }
        else if (_galacticStarPointTexture != null)
        {
            // Unlike the sprite path, the minor axis here is flattened by AxisRatio. The ±0.8 rect
            // makes the point 80% of the radius, and it is drawn at 35% of alpha in the nebula's
            // dot colour.
            _painter.DrawSetTransformMatrix(new Transform2D(axisA, axisB * (float)nebula.AxisRatio, centre));
            _painter.DrawTextureRect(_galacticStarPointTexture, new Rect2(-0.8f, -0.8f, 1.6f, 1.6f), false,
                new Color(NebulaSpriteCache.DotColour(nebula), alpha * 0.35f));
            _painter.DrawSetTransformMatrix(Transform2D.Identity);
        }
    }

    /// <summary>
    /// Paints a nebula's soft starlight backdrop behind the stars, widened past the
    /// nebula's own radius and never flatter than a fixed ratio.
    /// </summary>
    private void DrawNebulaBackdrop(NebulaDef nebula, Vector2 centre, float alpha, Func<Vec2D, Vector2> toScreen)
    {
        // Each nebula's look scales the backdrop. Below 0.004 alpha the backdrop is skipped as
        // invisible.
        alpha *= (float)nebula.Look.Backdrop;
        if (alpha <= 0.004f) return;

        double along = nebula.RadiusLightYears * DiskMapGain;
        Vec2D position = nebula.PositionLightYears;
        double cos = Math.Cos(nebula.OrientationRadians), sin = Math.Sin(nebula.OrientationRadians);
        // Clamps the flattening, so a nebula with AxisRatio 0.3 still gets a backdrop 0.65 as tall
        // as it is long, while 0.9 stays 0.9.
        double flatten = Math.Max(nebula.AxisRatio, .65);
        Vector2 axisA = toScreen(position + new Vec2D(cos * along, sin * along)) - centre;
        Vector2 axisB = toScreen(position + new Vec2D(-sin * along * flatten, cos * along * flatten)) - centre;

        // Same axis-matrix mapping as the sprite path: the ±1 glow rect fills the ellipse spanned
        // by axisA and axisB.
        _painter.DrawSetTransformMatrix(new Transform2D(axisA, axisB, centre));
        _painter.DrawTextureRect(NebulaSpriteCache.SoftGlow, new Rect2(-1f, -1f, 2f, 2f), false,
            new Color(StarlightBackdropColour, alpha));
        _painter.DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Names the nebulae on screen. The bright, moderately sized headline nebulae become
    /// keep-outs first; labels then place in tier order, and every nebula shown registers
    /// its tap target, with or without a label.
    /// </summary>
    private void DrawNebulaLabels(Vector2 view)
    {
        if (_nebulaeOnScreen.Count == 0)
            return;

        float diagonal = view.Length();
        float onePx = MapPx(1f);
        // Keep-outs are rebuilt on every call from this frame's on-screen list, so stale rects
        // from earlier frames never block labels.
        _nebulaKeepOut.Clear();
        foreach (var shown in _nebulaeOnScreen)
        {
            // Only tier-0 nebulae at 0.6 alpha or more, with a radius between 3 px and the
            // keep-out maximum, reserve space. Very large ones would otherwise block most label
            // spots.
            if (NebulaMapBand.LabelTier(shown.Nebula) != 0 || shown.Alpha < 0.6f
                || shown.RadiusPixels < MapPx(3f) || shown.RadiusPixels > MapPx(NebulaLabelKeepOutMaximumRadiusPx))
                continue;
            // The keep-out is a square with a half-side of 80% of the radius, centred on the
            // nebula. A 50 px nebula blocks an 80 × 80 px square.
            float half = shown.RadiusPixels * 0.8f;
            _nebulaKeepOut.Add((new Rect2(shown.Centre.X - half, shown.Centre.Y - half, 2f * half, 2f * half), shown.Nebula));
        }

        int font = MapFont(9);
        // Tiers run 0, 1, 2 in order, so higher-priority names claim spots first. A nebula whose
        // tier falls outside 0..2 is visited by no pass, so it gets neither a label nor a hit.
        for (int tier = 0; tier < 3; tier++)
        {
            // Walks the list from its end, so within a tier later entries claim label spots before
            // earlier ones.
            for (int index = _nebulaeOnScreen.Count - 1; index >= 0; index--)
            {
                var shown = _nebulaeOnScreen[index];
                if (NebulaMapBand.LabelTier(shown.Nebula) != tier)
                    continue;
                Rect2 label = default;
                float labelAlpha = NebulaMapBand.LabelAlpha(shown.RadiusPixels, shown.Alpha, diagonal, onePx);
                // When the label has faded out, `label` stays a zero-size rect. The nebula is
                // still offered to RegisterNebulaHit, which may give it a disc target alone.
                if (labelAlpha > 0.001f)
                    label = PlaceNebulaLabel(shown, font, diagonal, view, labelAlpha);
                RegisterNebulaHit(shown, label);
            }
        }
    }

    /// <summary>
    /// Places one nebula's name. A large nebula takes it over its anchor, then below, then
    /// above; a smaller one to the right, below, then left. The first spot clear of the
    /// other labels and of other nebulae's keep-outs wins; the placed rect, or an empty one.
    /// </summary>
    private Rect2 PlaceNebulaLabel(NebulaOnScreen shown, int font, float diagonal, Vector2 view, float alpha)
    {
        NebulaDef nebula = shown.Nebula;
        // The incoming alpha is further faded by BodyNameCentreAlpha at the anchor. A label whose
        // final opacity falls under 0.04 is not placed.
        alpha *= BodyNameCentreAlpha(shown.Anchor, view);
        if (alpha * NebulaLabelOpacity < 0.04f)
            return default;

        float width = NebulaLabelWidth(nebula, font);
        float height = font + MapPx(2f);
        Vector2 anchor = shown.Anchor;
        // Large nebulae, except bow shocks, are labelled on top of their anchor. Bow shocks and
        // smaller nebulae take offset spots beside it.
        bool inside = nebula.Kind != NebulaKind.BowShock && shown.RadiusPixels >= MapPx(LagrangeRouteFadeFromPx);
        // The offset is the smaller of 70% of the anchor radius and 12% of the view diagonal. An
        // anchor radius of 100 px on a 1000 px diagonal gives min(70, 120) = 70 px.
        float clearance = Math.Min(shown.AnchorRadius * 0.7f, diagonal * 0.12f);
        float gap = MapPx(4f);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Vector2 baseline;
            if (inside)
            {
                // The three tries shift the centred label by 0, then 1.4 font heights down, then
                // 1.4 up.
                float shift = attempt switch { 0 => 0f, 1 => 1.4f, _ => -1.4f };
                // The label is centred horizontally. The baseline drops 0.35 font so the text sits
                // visually centred on the anchor.
                baseline = anchor + new Vector2(-width * 0.5f, font * 0.35f + shift * font);
            }
            else
            {
                // In order: upper right, centred below, then upper left, each kept clear of the
                // anchor by clearance plus the 4 px gap.
                baseline = attempt switch
                {
                    0 => anchor + new Vector2(clearance + gap, -clearance),
                    1 => anchor + new Vector2(-width * 0.5f, clearance + gap + font),
                    _ => anchor + new Vector2(-clearance - gap - width, -clearance),
                };
            }

            // The rect runs from one font height above the baseline, with 2 px extra height for
            // descenders. It is the rect tested and recorded for collisions.
            var rect = new Rect2(baseline.X, baseline.Y - font, width, height);
            // A spot that hits another label or another nebula's keep-out moves on to the next
            // try. After three misses the method returns an empty rect.
            if (!LabelSpotFree(rect, view) || OnAnotherNebula(rect, nebula))
                continue;

            // Recording the rect makes later labels in this pass avoid it.
            _galaxyLabelRects.Add(rect);
            // A bow shock's name is tied to its apex rather than its centre position.
            PresentStarName(nebula.Name,
                nebula.Kind == NebulaKind.BowShock ? nebula.ApexLightYears : nebula.PositionLightYears,
                Vec2D.Zero, anchor, baseline, font,
                new Color(NebulaLabelColour(nebula.Kind), NebulaLabelOpacity * alpha), null, MapNameLayer.Nebula);
            return rect;
        }
        return default;
    }

    /// <summary>No label may sit on another nebula's keep-out.</summary>
    private bool OnAnotherNebula(Rect2 rect, NebulaDef owner)
    {
        // A nebula's own keep-out is skipped by reference, so its label may sit over itself.
        foreach (var (keepOut, nebula) in _nebulaKeepOut)
        {
            if (!ReferenceEquals(nebula, owner) && keepOut.Intersects(rect))
                return true;
        }
        return false;
    }

    private float NebulaLabelWidth(NebulaDef nebula, int font)
    {
        // Widths are cached per nebula id together with the font size, so a change in font size
        // forces a fresh measurement.
        if (_nebulaLabelWidths.TryGetValue(nebula.Id, out var cached) && cached.Item1 == font)
            return cached.Item2;

        float width = MapLabelFont.GetStringSize(nebula.Name, HorizontalAlignment.Left, -1f, font).X;
        _nebulaLabelWidths[nebula.Id] = (font, width);
        return width;
    }

    private void RegisterNebulaHit(NebulaOnScreen shown, Rect2 label)
    {
        // Nebulae under 0.3 alpha get no tap target at all, even with a label.
        if (shown.Alpha < 0.3f)
            return;

        // Nebulae drawn under 150 px get a disc target clamped between 12 px and the tap maximum,
        // so a 5 px nebula is still tappable at 12 px. At 150 px or more the disc is 0 and only
        // the label can be tapped.
        float radius = shown.RadiusPixels < MapPx(150f)
            ? Math.Clamp(shown.RadiusPixels, MapPx(12f), MapPx(NebulaTapMaximumRadiusPx))
            : 0f;
        // With no disc and no label there is nothing to tap, so no hit is added.
        if (radius <= 0f && label.Size.X <= 0f)
            return;

        _nebulaHits.Add(new NebulaHit(shown.Nebula, shown.Centre, radius, label));
    }

    /// <summary>A nebula's "Go to" target: its central star in the catalog, or null.</summary>
    private StarSystemDef NebulaCentralStar(NebulaDef nebula)
    {
        if (nebula.CentralSystemId == null)
            return null;
        // Looked-up results are cached by id, including a null from a failed lookup, so a missing
        // star is not searched for again.
        if (_nebulaCentralStars.TryGetValue(nebula.Id, out var cached))
            return cached;

        StarSystemDef star = GalacticCatalog.Default.TryById(nebula.CentralSystemId);
        _nebulaCentralStars[nebula.Id] = star;
        return star;
    }

    private static Color NebulaLabelColour(NebulaKind kind) => kind switch
    {
        NebulaKind.Emission => EmissionLabelColour,
        NebulaKind.Reflection => ReflectionLabelColour,
        NebulaKind.Planetary => PlanetaryLabelColour,
        NebulaKind.SupernovaRemnant => RemnantLabelColour,
        NebulaKind.Superbubble => BubbleLabelColour,
        _ => DarkLabelColour,
    };

    private bool TryOpenNebulaLabelMenu(Vector2 screenPos)
    {
        // Label rects are grown by 4 px each side, so taps just off the text still count.
        float slop = MapPx(4f);
        foreach (var hit in _nebulaHits)
        {
            // Hits registered without a label are left to TryOpenNebulaBodyMenu.
            if (hit.Label.Size.X <= 0f)
                continue;
            if (!hit.Label.Grow(slop).HasPoint(screenPos))
                continue;
            // The first matching label consumes the tap. If that card was just closed, the tap is
            // consumed without reopening it, so a closing tap does not bounce the menu back.
            if (!JustClosedTapCardFor(NebulaCardKey(hit.Nebula)))
                OpenNebulaActionMenu(hit.Nebula, screenPos);
            return true;
        }
        return false;
    }

    private bool TryOpenNebulaBodyMenu(Vector2 screenPos)
    {
        NebulaDef nearest = null;
        float nearestDistanceSquared = float.PositiveInfinity;
        // Picks the disc whose centre is nearest the tap, among discs that contain it. On an exact
        // tie the earlier hit stays, because equal distances are rejected.
        foreach (var hit in _nebulaHits)
        {
            if (hit.Radius <= 0f)
                continue;
            float distanceSquared = (screenPos - hit.Centre).LengthSquared();
            if (distanceSquared > hit.Radius * hit.Radius || distanceSquared >= nearestDistanceSquared)
                continue;
            nearestDistanceSquared = distanceSquared;
            nearest = hit.Nebula;
        }

        if (nearest == null)
            return false;
        if (!JustClosedTapCardFor(NebulaCardKey(nearest)))
            OpenNebulaActionMenu(nearest, screenPos);
        return true;
    }

    private void OpenNebulaActionMenu(NebulaDef nebula, Vector2 screenPos)
    {
        TapActionSheet sheet = OpenTapSheet(Loc.T(nebula.Name), screenPos, NebulaCardKey(nebula));
        // When Sol's position lies inside the nebula, the note says so instead of giving a
        // distance.
        string where = NebulaMapBand.Contains(nebula, GalacticCatalog.Default.Sol.PositionLightYears)
            ? Loc.T("the Sun lies inside it")
            : Loc.F("{0} away", FormatLightYears(nebula.DistanceLightYears));
        sheet.AddNote(Loc.F("{0}, {1}. {2} across.", Loc.T(nebula.KindLabel), where, FormatLightYears(nebula.DiameterLightYears)));
        sheet.AddNote(Loc.T(nebula.Description));
        sheet.AddAction(Loc.T("FOCUS"), () => FocusNebula(nebula), true, false, null);

        StarSystemDef star = NebulaCentralStar(nebula);
        // The go-to action appears only when the central system id resolves to a catalog star.
        if (star != null)
            sheet.AddAction(Loc.F("GO TO {0}", StarName(star).ToUpperInvariant()), () => FocusNebulaStar(star), true, false, null);
    }

    /// <summary>
    /// The same key is used to open the sheet and to check JustClosedTapCardFor, so the two must
    /// match.
    /// </summary>
    private static string NebulaCardKey(NebulaDef nebula) => "nebula:" + nebula.Id;

    /// <summary>
    /// Centres the chart on a nebula: the remote camera and the zoom anchors release, the
    /// view squares away, and the scale fits the nebula's width to the chart.
    /// </summary>
    private void FocusNebula(NebulaDef nebula)
    {
        ReleaseRemoteCamera();
        _galaxyZoomAnchor = null;
        _starZoomAnchor = null;
        // The chart locks to the active vessel's primary, and the pan offset places the nebula
        // within that body's frame.
        _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
        _lockVesselId = null;
        _panOffset = GalacticPositionInActiveFrame(nebula.PositionLightYears);
        _cameraAngle = 0d;
        _rotationEngaged = false;
        Vector2 view = _host.GetViewportRect().Size;
        // The nebula's diameter is spread over a fraction of the shorter view side. A 100 ly
        // nebula on 800 px with a fraction of 0.5 gets 100/400 = 0.25 ly per pixel, converted to
        // metres. The Max(1) keeps a zero-size view from dividing by zero.
        _metresPerPixel = AstronomicalUnits.LightYearsToMetres(
            nebula.DiameterLightYears / Math.Max(1d, Math.Min(view.X, view.Y) * NebulaFocusViewFraction));
        RequestRedraw();
    }

    /// <summary>Centres the chart on a nebula's central star, zooms in at least to star scale and opens its menu.</summary>
    private void FocusNebulaStar(StarSystemDef star)
    {
        ReleaseRemoteCamera();
        _galaxyZoomAnchor = null;
        // Anchoring the zoom on the star keeps it as the pivot while the user zooms afterwards.
        _starZoomAnchor = star;
        _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
        _lockVesselId = null;
        _panOffset = GalacticPositionInActiveFrame(star.PositionLightYears);
        _cameraAngle = 0d;
        _rotationEngaged = false;
        // Min only ever zooms in: a view already finer than the star-focus scale keeps its current
        // scale.
        _metresPerPixel = AstronomicalUnits.LightYearsToMetres(
            Math.Min(GalacticMapScale.LightYearsPerPixel(_metresPerPixel), NebulaStarFocusLightYearsPerPixel));
        RequestRedraw();
        // The star's menu opens at the view centre, where the star now sits.
        OpenStarActionMenu(star, _host.GetViewportRect().Size * 0.5f);
    }

    private void ClearNebulaHits()
    {
        _nebulaeOnScreen.Clear();
        _nebulaHits.Clear();
        _nebulaProjection = null;
    }

    public bool DevFocusNebula(string nebulaId)
    {
        // Returns false with no world loaded or an unknown id, so callers can report failure.
        NebulaDef nebula = World == null ? null : NebulaCatalog.TryById(nebulaId);
        if (nebula == null)
            return false;
        FocusNebula(nebula);
        return true;
    }

    public bool DevOpenNebulaMenu(string nebulaId)
    {
        NebulaDef nebula = World == null ? null : NebulaCatalog.TryById(nebulaId);
        if (nebula == null)
            return false;
        OpenNebulaActionMenu(nebula, _host.GetViewportRect().Size * 0.5f);
        return true;
    }

    /// <summary>Flares the known novae in view: a glowing point and an expanding ring as each outburst fades.</summary>
    private void DrawNovaFlares(Vec2D min, Vec2D max, double lightYearsPerPixel, float alpha, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        GalacticCatalog catalog = GalacticCatalog.Default;
        // The list is rebuilt only when the default catalog instance changes, compared by
        // reference.
        if (!ReferenceEquals(catalog, _novaeCatalog))
        {
            _novaeCatalog = catalog;
            var novae = new List<(StarSystemDef, NovaDef)>();
            foreach (KnownStarSystem known in KnownStarSystemCatalog.All.Values)
            {
                // Only known systems that carry a nova and resolve in the current catalog enter
                // the list.
                if (known.Nova is not { } nova)
                    continue;
                StarSystemDef system = catalog.TryById(known.SystemId);
                if (system != null)
                    novae.Add((system, nova));
            }
            _novae = novae.ToArray();
        }

        double starSeconds = VisualClock.StarSeconds;
        for (int index = 0; index < _novae.Length; index++)
        {
            (StarSystemDef system, NovaDef nova) = _novae[index];
            // Sampled on the shared star clock. An outburst at 0.002 brightness or less is treated
            // as over.
            float brightness = (float)NovaCycle.Sample(ref nova, starSeconds).Brightness;
            if (brightness <= 0.002f)
                continue;

            Vec2D position = system.PositionLightYears;
            // Skipped outside the light-year bounds, or when the system is drawn resolved at this
            // scale and its own drawing owns the star.
            if (position.X < min.X || position.X > max.X || position.Y < min.Y || position.Y > max.Y
                || ResolvedSystemOwnsStar(system, lightYearsPerPixel))
                continue;

            Vector2 screen = toScreen(position);
            // A 40 px margin lets flares whose glow reaches into view still draw.
            if (screen.X < -40f || screen.Y < -40f || screen.X > view.X + 40f || screen.Y > view.Y + 40f)
                continue;

            // The point grows with brightness: at 1 its radius is 18.5 units, at 0.5 it is 10.5.
            DrawLuminousPoint(screen, MapPx(2.5f + 16f * brightness), new Color(NovaFlareColour, alpha * brightness));
            float fade = 1f - brightness;
            // The ring widens as the outburst fades. At brightness 0.25 the fade is 0.75, so the
            // ring radius is 8 + 30 = 38 units and its alpha is 0.5 × 0.85 of alpha.
            _painter.DrawArc(screen, MapPx(8f + 40f * fade), 0f, Mathf.Tau, 64,
                new Color(NovaFlareColour, alpha * Mathf.Sqrt(brightness) * 0.85f), MapPx(1.8f), true);
        }
    }

    /// <summary>Darkens the known dimming stars in view by a black point over their star point.</summary>
    private void DrawDimmingStars(Vec2D min, Vec2D max, double lightYearsPerPixel, float alpha, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        GalacticCatalog catalog = GalacticCatalog.Default;
        // Rebuilt the same way as the nova list, when the catalog instance changes.
        if (!ReferenceEquals(catalog, _dimmingCatalog))
        {
            _dimmingCatalog = catalog;
            var dimmingStars = new List<(StarSystemDef, StarDimmingDef)>();
            foreach (KnownStarSystem known in KnownStarSystemCatalog.All.Values)
            {
                StarDimmingDef dimming = known.Dimming;
                if (dimming == null)
                    continue;
                StarSystemDef system = catalog.TryById(known.SystemId);
                if (system != null)
                    dimmingStars.Add((system, dimming));
            }
            _dimmingStars = dimmingStars.ToArray();
        }

        double starSeconds = VisualClock.StarSeconds;
        for (int index = 0; index < _dimmingStars.Length; index++)
        {
            var entry = _dimmingStars[index];
            StarSystemDef system = entry.Item1;
            float dimming = (float)StarDimmingCycle.DisplayDimming(entry.Item2, starSeconds);
            if (dimming <= 0.002f)
                continue;

            Vec2D position = system.PositionLightYears;
            if (position.X < min.X || position.X > max.X || position.Y < min.Y || position.Y > max.Y
                || ResolvedSystemOwnsStar(system, lightYearsPerPixel))
                continue;

            Vector2 screen = toScreen(position);
            if (screen.X < -40f || screen.Y < -40f || screen.X > view.X + 40f || screen.Y > view.Y + 40f)
                continue;

            // The black disc uses the same radius the star point has at this zoom, so it covers
            // the star exactly. Its alpha follows the dimming amount.
            float radius = StarPointAtZoom(ChartedLandmarkRadius(system), 1f, InsideSoiRadius(system, lightYearsPerPixel), lightYearsPerPixel).Item1;
            DrawLuminousPoint(screen, radius, new Color(0f, 0f, 0f, alpha * dimming));
        }
    }

    /// <summary>
    /// Marks the point on a drawn orbit the mouse hovers over, where a tap would warp to,
    /// unless the engine is on or the mouse is over the HUD, a vessel marker or a body.
    /// </summary>
    private void DrawOrbitHoverDot()
    {
        if (_mouseHoverScreen is not { } mouse)
            return;
        if (World == null || World.Vessels.Count == 0)
            return;
        if (ActiveEngineIsOn())
            return;

        Vector2 view = _host.GetViewportRect().Size;
        if (mouse.X < 0f || mouse.Y < 0f || mouse.X > view.X || mouse.Y > view.Y)
            return;
        // The mouse is ignored over any HUD element that the IsPointOverHud callback reports, and
        // over vessel markers.
        if (IsPointOverHud?.Invoke(mouse) ?? false)
            return;
        if (HitTestVesselMarker(mouse) != null)
            return;

        // A degenerate trajectory is tested before bodies, so it wins over a body under the mouse.
        // A conic orbit is only tried when no body is hit.
        bool found = TryFindDegenerateTrajectoryTapWarpTarget(mouse, out double _, out Vec2D offset, out string bodyId);
        if (!found && HitTestBody(mouse) != null)
            return;
        if (!found)
            found = TryFindConicOrbitTapWarpTarget(mouse, out double _, out offset, out bodyId, out OrbitLegHit _, OrbitTapTolerancePx);
        if (!found)
            return;

        CelestialBody body = World.SolarSystem.TryById(bodyId);
        if (body == null)
            return;

        MapViewCamera camera = CurrentCamera();
        // The target body's position is taken relative to the active primary, because the camera
        // is centred in that primary's frame.
        Vec2D relative = body.PositionAtTime(World.EvalTime, World.BodyMotion)
            - World.ActiveVessel.PrimaryBody.PositionAtTime(World.EvalTime, World.BodyMotion);
        Vector2 dot = ToGodot(camera.WorldToScreen(relative + offset, ToVec(view)));
        _painter.DrawCircle(dot, MapPx(3.4f), new Color((Color)AppTheme.OrbitLine, NucleusLabelFullViews));
    }

    /// <summary>
    /// Keeps the tappable orbit legs current. While the cache still fits the vessel, its
    /// primary, the nav target and the section count, only the first leg is re-anchored
    /// to the new elements; otherwise the legs are rebuilt.
    /// </summary>
    private void RefreshOrbitLegHits(Vessel active, KeplerianElements elements, CelestialBody primary, double evalTime)
    {
        // While thrusting in a binary system, only the burning leg is built. The cache is
        // invalidated by clearing the vessel id, so the next coasting call rebuilds.
        if (VesselFuel.IsThrusting(active) && InBinarySystem(primary))
        {
            _orbitLegHits.Clear();
            BuildBurningLeg(_orbitLegHits, elements, primary, evalTime);
            _legCacheVesselId = null;
            return;
        }

        RailsState rails = active.Rails;
        string navTargetId = TrajectoryBoundaryTargetBodyId();
        GravityAssistProposal proposal = World.GravityAssistStage.HasValue ? World.GravityAssistProposal : null;
        // A gravity-assist proposal needs at least one section more than its legs, so the chosen
        // count never drops below the setting.
        int sections = proposal != null
            ? Math.Max(OrbitTrajectorySectionsSetting, proposal.TrajectoryLegs.Count + 1)
            : OrbitTrajectorySectionsSetting;
        ulong frame = Godot.Engine.GetProcessFrames();
        // The cache holds only for the same vessel, primary, nav target and section count. It must
        // also be younger than the age limit, not rewound in time, and non-empty.
        bool cacheValid = active.Id == _legCacheVesselId
            && ReferenceEquals(primary, _legCachePrimary)
            && navTargetId == _legCacheNavTargetId
            && sections == _legCacheTrajectorySections
            && frame - _legCacheBuiltFrame < LegCacheMaxAgeFrames
            && evalTime >= _legCacheEvalTime
            && _orbitLegHits.Count > 0;
        // While thrusting with several legs, a cache under 6 frames old is kept untouched to avoid
        // rebuilding every frame.
        if (cacheValid && _orbitLegHits.Count > 1 && VesselFuel.IsThrusting(active) && frame - _legCacheBuiltFrame < 6ul)
            return;

        bool sameRails = rails != null && ReferenceEquals(rails, _legCacheRails);
        // The first leg is re-anchored to the current true anomaly and epoch while keeping its
        // end, escape, impact and draw markers. This happens when the rails are unchanged, the
        // geometry still matches, or the cache is under 6 frames old.
        if (cacheValid && (sameRails || TransferPlanner.OrbitGeometryMatches(_legCacheElements, elements) || frame - _legCacheBuiltFrame < 6ul))
        {
            OrbitLegHit first = _orbitLegHits[0];
            _orbitLegHits[0] = new OrbitLegHit
            {
                Elements = elements,
                Primary = primary,
                FromTheta = elements.TrueAnomalyAtEpoch,
                ToTheta = first.ToTheta,
                EpochEvalTime = evalTime,
                EndsInEscape = first.EndsInEscape,
                EndsInImpact = first.EndsInImpact,
                DrawToTheta = first.DrawToTheta,
                EndsAtStellarSoi = first.EndsAtStellarSoi,
            };
            return;
        }

        // Otherwise all legs are rebuilt, and every cache key is stored so the next call can
        // compare against it.
        _orbitLegHits.Clear();
        BuildOrbitLegHits(_orbitLegHits, elements, primary, evalTime, sections, NavTargetBoundary(primary), true);
        _legCacheRails = rails;
        _legCacheElements = elements;
        _legCacheVesselId = active.Id;
        _legCachePrimary = primary;
        _legCacheNavTargetId = navTargetId;
        _legCacheTrajectorySections = sections;
        _legCacheBuiltFrame = frame;
        _legCacheEvalTime = evalTime;
    }
}
