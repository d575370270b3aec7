/*
 * Draws map bodies onto per-body canvases. DrawBodyDisc sends black holes, barycenters, stars and
 * other bodies down separate paths, creating one SurfaceCanvas per body id and choosing which ring
 * layers receive this frame's commands. Stars also get a band swarm and an accretion disk: the
 * disk's ellipse axes come from the binary partner's relative position and velocity, and its drawn
 * region is clipped to the screen in the ellipse's own frame. Fields such as _ringCanvasRid,
 * _mapLight and _drawCanvasRid are set here for helpers called afterwards. Terrain outlines are
 * cached per body, and the black-hole disk texture is baked on a shared background task.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Engine;

// MapViewController is split across partial files by concern.
internal sealed partial class MapViewController
{
    /// <summary>
    /// Keeps one AccretionDiskVisual per body id. It places the visual at the body's screen centre,
    /// with axes taken from the pair's separation and relative velocity, then hands SetView the
    /// part of the disk's local frame that covers the screen.
    /// </summary>
    private void UpdateAccretionDisk(
        SurfaceCanvas               canvas,
        CelestialBody               body,
        Vec2D                       centre,
        MapViewCamera               camera,
        Vector2                     view,
        float                       alpha)
    {
        AccretionDiskDef? disk = body.Accretion;
        CelestialBody?    partner = body.BinaryPartner;
        if (disk == null || partner == null)
        {
            // The visual is hidden rather than freed, so it is reused if the disk or partner comes
            // back. The Visible check avoids assigning a value that is already false.
            if (_accretionDisks.TryGetValue(body.Id, out AccretionDiskVisual? hidden)
                && hidden.Visible)
                hidden.Visible = false;
            return;
        }

        if (!_accretionDisks.TryGetValue(body.Id, out AccretionDiskVisual? visual))
        {
            visual = new AccretionDiskVisual { Name = "AccretionDisk" };
            canvas.AddChild(visual);
            // Index 0 makes the disk draw before, and so beneath, the canvas's other children.
            canvas.MoveChild(visual, 0);
            _accretionDisks[body.Id] = visual;
        }

        if (!visual.Configure(body))
        {
            if (visual.Visible)
                visual.Visible = false;
            return;
        }

        // Live world motion is used only when the focus system's lookup by this id returns this
        // exact instance. Otherwise the body belongs to a remote preview, which is sampled at
        // _remotePreviewEvalTime without world motion; world time is used if no preview system is
        // set.
        bool pairInFocusSystem = ReferenceEquals(
            World.SolarSystem.TryById(body.Id),
            body);
        IBodyMotionSource? worldMotion = pairInFocusSystem
            ? World.BodyMotion
            : null;
        double            when = pairInFocusSystem || _remotePreviewSystem == null
            ? World.EvalTime
            : _remotePreviewEvalTime;
        // Both bodies are sampled at the same instant, so the differences below describe one
        // consistent moment.
        OrbitState bodyState = body.StateAtTime(when, worldMotion);
        OrbitState partnerState = partner.StateAtTime(when, worldMotion);
        (Vec2D separation, Vec2D relative) = AccretionDiskVisual.Axes(
            partnerState.Position - bodyState.Position,
            partnerState.Velocity - bodyState.Velocity,
            disk.OuterRadiusMetres);
        // These two screen vectors are the columns of the matrix that maps the ellipse's local
        // coordinates to screen pixels relative to the centre.
        Vec2D screenAcross = ScreenVector(separation, camera);
        Vec2D screenAlong = ScreenVector(relative, camera);
        visual.Place(
            new Vector2((float)centre.X, (float)centre.Y),
            new Vector2((float)screenAcross.X, (float)screenAcross.Y),
            new Vector2((float)screenAlong.X, (float)screenAlong.Y));

        // Determinant of that matrix. At zero the axes are parallel or zero-length, the matrix has
        // no inverse, and the disk is hidden.
        double axisDeterminant = screenAcross.X * screenAlong.Y
            - screenAcross.Y * screenAlong.X;
        if (axisDeterminant == 0)
        {
            if (visual.Visible)
                visual.Visible = false;
            return;
        }

        /* Intersect the screen with this ellipse's local axis frame. */
        double minLocalX = double.MaxValue, minLocalY = double.MaxValue;
        double maxLocalX = double.MinValue, maxLocalY = double.MinValue;
        // Corners run (0,0), (view.X,0), (view.X,view.Y), (0,view.Y). Each offset from the centre
        // is mapped back by Cramer's rule. With across (100,0), along (0,50), determinant 5000 and
        // centre (400,300), corner (0,0) gives offset (-400,-300). That maps to local (-4,-6), and
        // -4·across - 6·along returns (-400,-300).
        for (int corner = 0; corner < 4; corner++)
        {
            /* Map this screen corner into the ellipse's local axes. */
            double screenX = (corner == 1 || corner == 2 ? view.X : 0) - centre.X;
            double screenY = (corner >= 2 ? view.Y : 0) - centre.Y;
            double localX = (screenX * screenAlong.Y
                - screenY * screenAlong.X) / axisDeterminant;
            double localY = (screenAcross.X * screenY
                - screenAcross.Y * screenX) / axisDeterminant;
            minLocalX = Math.Min(minLocalX, localX);
            maxLocalX = Math.Max(maxLocalX, localX);
            minLocalY = Math.Min(minLocalY, localY);
            maxLocalY = Math.Max(maxLocalY, localY);
        }
        // The local box is limited to ±2.08 axis lengths, so a zoomed-in disk never gets a view
        // region beyond that; in the example above, -4 becomes -2.08.
        double overrun = 2.08;
        minLocalX = Math.Max(minLocalX, -overrun);
        minLocalY = Math.Max(minLocalY, -overrun);
        maxLocalX = Math.Min(maxLocalX, overrun);
        maxLocalY = Math.Min(maxLocalY, overrun);
        // If the screen lies wholly outside the clamp box, a range comes out empty or inverted and
        // a zero rectangle is sent instead.
        Rect2 bounds = maxLocalX > minLocalX && maxLocalY > minLocalY
            ? new Rect2(
                (float)minLocalX,
                (float)minLocalY,
                (float)(maxLocalX - minLocalX),
                (float)(maxLocalY - minLocalY))
            : new Rect2(0, 0, 0, 0);
        // The outer radius is converted to pixels at the current zoom, and the disk is drawn at
        // 80% of the caller's alpha.
        visual.SetView(
            bounds,
            disk.OuterRadiusMetres / camera.MetresPerPixel,
            alpha * 0.8f,
            VisualClock.StarSeconds);
    }

    /// <summary>World vector to screen pixels at the current camera angle.</summary>
    private static Vec2D ScreenVector(Vec2D world, MapViewCamera camera)
    {
        // Scales metres to pixels, then rotates by the camera angle. For example, (10,0) m at 2
        // m/px with angle π/2 becomes (0,5).
        Vec2D pixels = world / camera.MetresPerPixel;
        double cos = Math.Cos(camera.Angle);
        double sin = Math.Sin(camera.Angle);
        return new Vec2D(
            pixels.X * cos - pixels.Y * sin,
            pixels.X * sin + pixels.Y * cos);
    }

    /// <summary>
    /// True when the inner ring radius, squashed by tilt, exceeds 1.0 in the same units that
    /// DrawBodyDisc multiplies by the body's pixel radius.
    /// </summary>
    private static bool RingsClearOfDisc(BodyRings rings)
        => rings.ResolvedInner * RingGeometry.RenderSquash(rings.TiltSquash)
           > 1.0;

    private double DetailedSurfacePixelsPerSample
        // Phones sample the surface more coarsely.
        => _mobileMapSizing ? 8.0 : 4.0;

    /// <summary>
    /// While DrawBodyDisc draws a body's geometry, this points at that body's canvas; otherwise it
    /// falls back to the map canvas.
    /// </summary>
    private Rid CanvasRid
        => _drawCanvasRid.IsValid ? _drawCanvasRid : MapCanvasRid;

    /// <summary>
    /// The painter's target wins when valid. The host canvas item is fetched once and then reused
    /// for the controller's lifetime.
    /// </summary>
    private Rid MapCanvasRid
    {
        get
        {
            if (_painter.Target.IsValid)
                return _painter.Target;
            // Avoid repeated native <-> C# marshalling of the same RID.
            if (!_canvasItemRidCached)
            {
                _canvasItemRid = _host.GetCanvasItem();
                _canvasItemRidCached = true;
            }
            return _canvasItemRid;
        }
    }

    /// <summary>
    /// Returns the body's cached outline, rebuilding it only when the requested sample count or the
    /// body's TerrainVersion changes. Angles are evenly spaced at Tau/samples before
    /// InsertTrackMouthEvents runs. The traced array can differ in length from samples, so the
    /// buffers are sized from traced.
    /// </summary>
    private TerrainSilhouette TerrainSilhouetteFor(CelestialBody body, int samples)
    {
        if (!_terrainSilhouetteCache.TryGetValue(body, out TerrainSilhouette? cached))
        {
            cached = new TerrainSilhouette();
            _terrainSilhouetteCache[body] = cached;
        }
        if (cached.BaseCount == samples
            && cached.TerrainVersion == body.TerrainVersion)
            return cached;

        float step = Mathf.Tau / samples;
        double const0 = step * 2;

        double radius = body.Radius;
        // With water, ground below sea level is lifted to the sea surface. Without water, negative
        // infinity leaves the Max below with no effect.
        double baseHeight = body.Water is { } water ? radius + water.SeaLevel : double.NegativeInfinity;
        double[] angles = new double[samples];
        for (int index = 0; index < samples; index++)
            angles[index] = index * step;

        double[] traced = SurfaceChain.InsertTrackMouthEvents(
            body.SolidField, body.Radius, angles);
        int traceCount = traced.Length;
        // Coordinate buffers are reallocated only when the traced count changes; otherwise they
        // are overwritten in place.
        if (cached.LocalX.Length != traceCount)
        {
            cached.LocalX = new double[traceCount];
            cached.LocalY = new double[traceCount];
            cached.ScreenBuffer = new Vector2[traceCount];
        }
        cached.Angles = traced;
        cached.Chain.Build(body, traced, traceCount, const0);
        for (int index = 0; index < traceCount; index++)
        {
            double deformed = Math.Max(cached.Chain.GroundAt(index), baseHeight);
            cached.LocalX[index] = Math.Cos(traced[index]) * deformed;
            cached.LocalY[index] = Math.Sin(traced[index]) * deformed;
        }

        // BaseCount records the requested count rather than the traced count, because the
        // early-return check compares against what callers ask for.
        cached.SampleCount = traceCount;
        cached.BaseCount = samples;
        cached.TerrainVersion = body.TerrainVersion;
        return cached;
    }

    /// <summary>Whether this body is drawn with its true terrain outline.</summary>
    private static bool ShouldDrawTerrain(CelestialBody body, float rPx)
    {
        // The true outline is drawn only for a disc of at least 40 px radius whose terrain is not
        // flat and can deviate from the base radius.
        if (rPx < 40f)
            return false;
        if (body.Terrain is FlatTerrain)
            return false;
        return body.Terrain.MaxAbsHeightUpperBound > 0;
    }

    /// <summary>
    /// Draws one body. A black hole gets only its marker, and a barycenter gets only its dot or
    /// luminous point; neither uses a surface canvas. Any other body gets a canvas, ring layers,
    /// lighting, material, clouds and then its geometry. Stars stop after their own disc, swarm and
    /// accretion disk.
    /// </summary>
    private void DrawBodyDisc(
        CelestialBody           body,
        Vec2D                   origin,
        float                   radiusPx,
        float                   trueRadiusPx,
        Color                   colour,
        Color                   outline,
        Func<Vec2D, Vector2>    toScreen,
        double                  pxPerM,
        MapViewCamera?          drawCamera = null,
        StarPointStyle?         starPoint = null)
    {
        if (body.BlackHole is { } blackHole)
        {
            DrawBlackHoleMarker(toScreen(origin), trueRadiusPx,
                blackHole.Accretion, colour.A);
            return;
        }
        if (body.IsBarycenter)
        {
            /* A barycenter draws as a plain dot; when one of its members
               shines, the system dot is a luminous point that fades out as
               the pair separates on screen. */
            float discAlpha = colour.A
                * (float)Math.Max(
                    BarycenterSystemDotFade(body, pxPerM),
                    BarycenterMarkerFade(body, pxPerM));
            if (discAlpha > 0)
            {
                // The luminous point gets discAlpha·systemFade and the plain dot gets the
                // remainder, so they cross-fade. At a 13 px separation the system fade is 1 -
                // (13-6)/14 = 0.5, and each gets half.
                float systemFade = body.BinaryPrimary is { Luminosity: > 0 }
                    || body.BinarySecondary is { Luminosity: > 0 }
                    ? (float)BarycenterSystemDotFade(body, pxPerM) : 0;
                Color dominantColour = starPoint?.Colour
                    ?? BarycenterDotColour(body);
                if (systemFade > 0)
                {
                    Vector2 mark = toScreen(origin);
                    DrawLuminousPoint(
                        mark,
                        starPoint?.Radius
                            ?? MapPx(DepositRingRadiusPx),
                        new Color(
                            dominantColour,
                            discAlpha * systemFade
                                * (starPoint?.Colour.A ?? 1f)));
                }
                if (systemFade < 1)
                    DrawBarycenterDot(
                        toScreen(origin),
                        new Color(
                            dominantColour,
                            discAlpha * (1f - systemFade)));
            }
            return;
        }

        // Canvases are created once per body id and kept. _mapLight is reset so that a star, which
        // returns early, is left unlit.
        if (!_bodyCanvases.TryGetValue(body.Id, out SurfaceCanvas? bodyCanvas))
        {
            bodyCanvas = new SurfaceCanvas
            {
                Name = "Surface_" + body.Id,
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps
            };
            _bodyCanvases.Add(body.Id, bodyCanvas);
            _bodySurfaces.AddChild(bodyCanvas);
        }
        bodyCanvas.Painted = true;
        _mapLight = BodyLightState.Unlit;
        // Each painted canvas takes the next slot under _bodySurfaces, so surfaces stack in the
        // order they are drawn; the slot counter advances on every call.
        if (bodyCanvas.GetIndex() != _surfaceOrder)
            _bodySurfaces.MoveChild(bodyCanvas, _surfaceOrder);
        _surfaceOrder++;
        // Clears last frame's commands from the canvas and the ring underlay before anything is
        // drawn again.
        RenderingServer.CanvasItemClear(bodyCanvas.CanvasRid);
        if (bodyCanvas.RingsUnder != null)
            RenderingServer.CanvasItemClear(
                bodyCanvas.RingsUnder.GetCanvasItem());

        /* A ring system that stays clear of the disc draws BEHIND the body
           on the ring underlay, so the disc draws over any overlap. One that
           stands too close to the disc keeps separate ring, shadow and front
           layers on the body's canvas. */
        bool ringsClearOfDisc = false;
        BodyRings? rings = body.Appearance.Rings;
        // Rings are considered only when their outer edge reaches at least 4 px. On a star they
        // are considered only if they are a dust disk.
        if (rings != null && rings.HasContent
            && trueRadiusPx * rings.ResolvedOuter >= 4)
        {
            if (rings.DustDisk || !StarLook.IsStellarKind(body.Kind))
            {
                ringsClearOfDisc = RingsClearOfDisc(rings);
                if (ringsClearOfDisc)
                {
                    if (bodyCanvas.RingsUnder == null)
                    {
                        bodyCanvas.RingsUnder = new Node2D
                        {
                            Name = "RingsUnder_" + body.Id,
                            ShowBehindParent = true
                        };
                        _ringUnderlay.AddChild(bodyCanvas.RingsUnder);
                    }
                    if (!bodyCanvas.RingsUnder.Visible)
                        bodyCanvas.RingsUnder.Visible = true;
                }
                else
                {
                    // The ring node is created the first time it is needed and reused after that.
                    bodyCanvas.Rings ??= AddRingNode(bodyCanvas,
                        "PlanetRings", true);
                }
            }
        }

        // A Rings node left from an earlier call also qualifies here. The shadow and front layers
        // exist only in the on-canvas layout.
        if (!ringsClearOfDisc && bodyCanvas.Rings != null)
        {
            bodyCanvas.RingsShadow ??= AddRingNode(bodyCanvas,
                "PlanetRingsShadow", false);
            if (bodyCanvas.RingsFront == null)
            {
                bodyCanvas.RingsFront = AddRingNode(bodyCanvas,
                    "PlanetRingsFront", false);
                // The front layer sits just above the shadow layer.
                bodyCanvas.MoveChild(bodyCanvas.RingsFront,
                    bodyCanvas.RingsShadow.GetIndex() + 1);
            }
        }

        // In the underlay layout, the main and front ids both point at the underlay and the shadow
        // id stays invalid. Helpers check IsValid before drawing on any of them.
        _ringCanvasRid = !ringsClearOfDisc
                         && bodyCanvas.Rings != null
            ? bodyCanvas.Rings.GetCanvasItem()
            : (ringsClearOfDisc && bodyCanvas.RingsUnder != null
                ? bodyCanvas.RingsUnder.GetCanvasItem()
                : default);
        _ringShadowCanvasRid =
            !ringsClearOfDisc && bodyCanvas.RingsShadow != null
                ? bodyCanvas.RingsShadow.GetCanvasItem()
                : default;
        _ringFrontCanvasRid =
            !ringsClearOfDisc && bodyCanvas.RingsFront != null
                ? bodyCanvas.RingsFront.GetCanvasItem()
                : (ringsClearOfDisc ? _ringCanvasRid : default);
        // These may be different canvas items from those cleared above, so they are cleared on
        // their own.
        if (_ringCanvasRid.IsValid)
            RenderingServer.CanvasItemClear(_ringCanvasRid);
        if (_ringShadowCanvasRid.IsValid)
            RenderingServer.CanvasItemClear(_ringShadowCanvasRid);
        if (_ringFrontCanvasRid.IsValid)
            RenderingServer.CanvasItemClear(_ringFrontCanvasRid);
        // A supplied drawCamera overrides the current one. halfView is half the viewport diagonal,
        // in metres.
        MapViewCamera camera = drawCamera ?? CurrentCamera();
        Vector2 view = _host.GetViewportRect().Size;
        Vec2D centre = camera.WorldToScreen(origin, ToVec(view));
        double halfView = view.Length() * 0.5 * camera.MetresPerPixel;
        float skyFill = PlanetVisual.SkyFillFor(
            body, camera.Focus - origin, view.Y, 1.0 / camera.MetresPerPixel);
        // Stars skip material and clouds. A dust disk is drawn through DrawMapRings only if it is
        // on screen; otherwise the band swarm is drawn. Both are followed by the accretion disk
        // and the star disc.
        if (StarLook.IsStellarKind(body.Kind))
        {
            BodyRings? dustDisk = body.Appearance.Rings;
            if (dustDisk is { DustDisk: true, HasContent: true })
            {
                if (_ringCanvasRid.IsValid
                    && RingsOnScreen(dustDisk, ToGodot(centre), trueRadiusPx))
                    DrawMapRings(body, dustDisk, ToGodot(centre), trueRadiusPx,
                        camera);
            }
            else
            {
                DrawStarSwarm(bodyCanvas, body, centre, view,
                    trueRadiusPx);
            }
            UpdateAccretionDisk(bodyCanvas, body, centre,
                camera, view, colour.A);
            DrawStarDisc(bodyCanvas, body, centre, camera,
                view, trueRadiusPx, colour, starPoint);
            return;
        }
        // Lighting is computed only for discs of at least 4 px radius; smaller ones stay unlit.
        _mapLight = trueRadiusPx >= 4f
            ? MapLight(body, trueRadiusPx, view)
            : BodyLightState.Unlit;
        Material? material = null;
        // The limb material applies only to waterless bodies with an atmosphere or active light,
        // and only when Update succeeds. Otherwise null clears any earlier material. It is
        // assigned only when it changes.
        if (body.Water == null && trueRadiusPx >= 4f)
        {
            if (body.AtmosphereTopAltitude > 0 || _mapLight.Enabled)
            {
                bodyCanvas.Limb ??= new PlanetLimbMaterial(null);
                if (bodyCanvas.Limb.Update(body, centre, 1.0 / camera.MetresPerPixel,
                        camera.Angle, halfView, ref _mapLight, skyFill, default))
                    material = bodyCanvas.Limb.Material;
            }
        }
        if (bodyCanvas.Material != material)
            bodyCanvas.Material = material;

        if (CloudCoverLayer.Applies(body))
        {
            bodyCanvas.Clouds ??= new CloudCoverLayer(bodyCanvas, 0);
            double equatorAngle = CloudCoverLayer.EquatorAngle(body);
            bodyCanvas.Clouds.Update(body, ToGodot(centre), trueRadiusPx,
                (float)(camera.Angle + equatorAngle), trueRadiusPx,
                World.EvalTime, ref _mapLight, equatorAngle, true);
        }
        else
        {
            bodyCanvas.Clouds?.Hide();
        }
        // Redirects CanvasRid to this body's canvas for the geometry pass. The finally block
        // restores the previous id, and the current camera's viewport points, even if drawing
        // throws.
        Rid previousDrawCanvas = _drawCanvasRid;
        _drawCanvasRid = bodyCanvas.CanvasRid;
        if (drawCamera != null)
            RefreshViewportWorldPoints(camera, view);
        try
        {
            DrawBodyDiscGeometry(body, origin, radiusPx, trueRadiusPx,
                colour, outline, toScreen, camera, starPoint);
        }
        finally
        {
            _drawCanvasRid = previousDrawCanvas;
            if (drawCamera != null)
                RefreshViewportWorldPoints(CurrentCamera(), view);
        }
    }

    /// <summary>
    /// Draws a star's ring-band swarm. A swarm that lands wholly off
    /// screen is skipped before its ring node is created.
    /// </summary>
    private void DrawStarSwarm(
        SurfaceCanvas canvas,
        CelestialBody body,
        Vec2D centre,
        Vector2 view,
        float starRadiusPx)
    {
        // The outer radius comes from the last band and the inner radius from the first. The ring
        // node is created only once the swarm is visible. After that it is cleared on every call,
        // so a swarm that moves off screen leaves nothing stale behind.
        BodyRings? rings = body.Appearance.Rings;
        bool swarmRings = rings?.Bands?.Count > 0;
        if (!swarmRings && canvas.Rings == null)
            return;
        float outerPx = swarmRings
            ? (float)(starRadiusPx
                * rings!.Bands![^1].OuterRadiusFraction)
            : 0f;
        float innerPx = swarmRings
            ? (float)(starRadiusPx
                * rings!.Bands![0].InnerRadiusFraction)
            : 0f;
        Vector2 fieldCentre = ToGodot(centre);
        bool visible = swarmRings
            && outerPx >= 4f
            && !IsSwarmOffScreen(fieldCentre, innerPx,
                outerPx, view);
        if (canvas.Rings == null)
        {
            if (!visible)
                return;
            canvas.Rings = new Node2D
            {
                Name = "PlanetRings",
                ShowBehindParent = true
            };
            canvas.AddChild(canvas.Rings);
        }
        _ringCanvasRid = canvas.Rings.GetCanvasItem();
        RenderingServer.CanvasItemClear(_ringCanvasRid);
        if (visible)
            SwarmArt.Draw(
                _ringCanvasRid, body, fieldCentre, outerPx,
                1.0, World?.EvalTime ?? 0.0,
                new Rect2(Vector2.Zero, view));
    }

    private static bool IsSwarmOffScreen(
        Vector2 centre,
        float innerPx,
        float outerPx,
        Vector2 view)
    {
        // The swarm is off screen if the nearest screen point lies beyond its outer edge, or if
        // every corner lies inside its inner hole. For example, centre (-100,300) with outer
        // radius 50 on an 800×600 view has nearest point (0,300), 100 px away, so it is off
        // screen.
        float farthest = Math.Max(
            Math.Max(centre.DistanceTo(Vector2.Zero),
                centre.DistanceTo(new Vector2(view.X, 0))),
            Math.Max(centre.DistanceTo(new Vector2(0, view.Y)),
                centre.DistanceTo(view)));
        Vector2 nearest = new(
            Math.Clamp(centre.X, 0, view.X),
            Math.Clamp(centre.Y, 0, view.Y));
        return nearest.DistanceTo(centre) > outerPx || farthest < innerPx;
    }

    /// <summary>
    /// Each pixel is mapped to [-1,1] and scaled by Reach to a radius. Emission fades to zero
    /// toward the edge, inflow is added only beyond radius 3, and the azimuth is twisted by 2.4·ln
    /// r into spiral arms. Alpha is 1 - exp(-emission·k), so it approaches but never exceeds 1.
    /// </summary>
    private static Image BakeBlackHoleDiskImage()
    {
        const int Size = 512;
        byte[] pixels = new byte[Size * Size * 4];
        const double Reach = 16;
        for (int py = 0; py < Size; py++)
        for (int px = 0; px < Size; px++)
        {
            float x = (px - (Size - 1) * 0.5f)
                      / ((Size - 1) * 0.5f);
            float y = (py - (Size - 1) * 0.5f)
                      / ((Size - 1) * 0.5f);
            double radius = Math.Sqrt(x * x + y * y) * Reach;
            double brightness = BlackHoleDiskLight.Brightness(radius);
            double heat = BlackHoleDiskLight.Heat(radius);
            double visible = 1.0 - SmoothStepD(
                CosmicQueryPadding * Reach, Reach, radius);
            double inflow = StellarSoiFadeStartViewFraction * visible
                            * (radius > 3 ? 1 : 0);
            double azimuth = (Math.Atan2(y, x)
                              + 2.4 * Math.Log(
                                  Math.Max(radius, 1))) / Math.Tau;
            // The second noise term uses 66 cells per turn with period 66, so it wraps seamlessly
            // around the full circle.
            double structure = CosmicQueryPadding
                + ClusterStarLabelFadeBand * (
                    0.62 * WrappedNoise(
                        azimuth * SoiEntryMarkerFadeStartPx, radius * 0.55, 24)
                    + 0.38 * WrappedNoise(
                        azimuth * 66, radius * 1.9 + 7.3, 66));
            double emission = (brightness + inflow)
                              * visible * structure * DiskMapGain;
            Color colour = HeatColour(heat);
            float nearHorizon = (float)(
                Math.Clamp((brightness - 0.55) * 1.6, 0, 1)
                * Math.Min(structure, ClusterStarLabelFadeBand)
                / ClusterStarLabelFadeBand);
            colour = colour.Lerp(
                new Color(1f, 0.8f, 0.42f, 1), nearHorizon);
            float alpha = (float)(1.0 - Math.Exp(
                -emission * 1.4 * (1 + 1.5 * nearHorizon)));
            // Row-major layout, four bytes per pixel, with each channel rounded and clamped to
            // 0..255.
            int offset = (py * Size + px) * 4;
            pixels[offset] = (byte)Math.Clamp(
                (int)(colour.R * 255 + 0.5f), 0, 255);
            pixels[offset + 1] = (byte)Math.Clamp(
                (int)(colour.G * 255 + 0.5f), 0, 255);
            pixels[offset + 2] = (byte)Math.Clamp(
                (int)(colour.B * 255 + 0.5f), 0, 255);
            pixels[offset + 3] = (byte)Math.Clamp(
                (int)(alpha * 255 + 0.5f), 0, 255);
        }
        Image image = Image.CreateFromData(
            Size, Size, false,
            Image.Format.Rgba8, pixels);
        image.GenerateMipmaps();
        return image;
    }

    /// <summary>
    /// The texture is cached per controller, while the bake task is static and started at most once
    /// under the lock. Until the bake completes successfully this returns null and sets
    /// _starMeshAwaitingUpload. A faulted bake keeps returning null.
    /// </summary>
    private Texture2D? BlackHoleDiskTexture()
    {
        if (_blackHoleDiskTexture != null)
            return _blackHoleDiskTexture;
        Task<Image> bake;
        lock (BlackHoleDiskBakeLock)
        {
            bake = s_blackHoleDiskBake ??= Task.Run(
                BakeBlackHoleDiskImage);
        }
        if (!bake.IsCompletedSuccessfully)
        {
            _starMeshAwaitingUpload = true;
            return null;
        }
        _blackHoleDiskTexture = ImageTexture.CreateFromImage(bake.Result);
        return _blackHoleDiskTexture;
    }

    /// <summary>
    /// Value noise. The four corner hashes are blended with smoothstep weights, and x wraps modulo
    /// period while y does not. For x=-0.3 and period 24, px=-1 gives x0=-1, corrected to 23, and
    /// x1=0.
    /// </summary>
    private static double WrappedNoise(double x, double y, int period)
    {
        static double Hash(long sample, long series)
        {
            long z = sample * -7046029254386353131L
                     ^ series * -4417276706812531889L;
            z = (z ^ (z >>> 31)) * -4658895280553007687L;
            return (ulong)((z ^ (z >>> 29)) >>> 11) * 1.1102230246251565e-16;
        }
        double px = Math.Floor(x), py = Math.Floor(y);
        double tx = x - px, ty = y - py;
        double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
        long x0 = (long)px % period; if (x0 < 0) x0 += period;
        long x1 = (x0 + 1) % period;
        long y0 = (long)py, y1 = y0 + 1;
        double h00 = Hash(x0, y0), h10 = Hash(x1, y0);
        double h01 = Hash(x0, y1), h11 = Hash(x1, y1);
        return h00 + (h10 - h00) * sx + (h01 - h00) * sy
            + (h00 - h10 - h01 + h11) * sx * sy;
    }

    /// <summary>
    /// Hermite smoothstep. For example, SmoothStepD(0.2,0.6,0.4) clamps t to 0.5 and returns 0.5.
    /// </summary>
    private static double SmoothStepD(
        double edge0, double edge1, double value)
    {
        double t = Math.Clamp(
            (value - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Blends the channel-scaled cool colour into the hot colour as heat goes from 0.2 to 0.6. It
    /// then moves up to 30% toward the ring colour from 0.85 upward.
    /// </summary>
    private static Color HeatColour(double heat)
    {
        Color hot = BlackHoleDiskColour;
        Color cool = new(hot.R * LagrangeRelief, hot.G * LuminousPointHaloStrength,
            hot.B * GalaxyLabelAlphaFadeInEnd, 1f);
        return cool.Lerp(hot, (float)SmoothStepD(0.2, 0.6, heat))
            .Lerp(BlackHoleRingColour,
                (float)SmoothStepD(0.85, ClusterStarLabelFadeBand, heat) * 0.3f);
    }

    private void DrawBlackHoleMarker(
        Vector2 centre,
        double horizonPx,
        double accretion,
        float alpha)
    {
        if (alpha <= 0)
            return;
        // The disk texture is scaled to the larger of 16 horizon radii or 1.7 shadow radii, and is
        // skipped while it is still baking. The filled black shadow and the photon ring arc are
        // drawn over it, with the arc's segment count near 0.6 per pixel of radius, clamped.
        float shadowPx = BlackHoleShadowPx(horizonPx);
        float bright = (float)Math.Clamp(accretion, 0, 1);
        float diskRadius = (float)Math.Max(
            horizonPx * 16, shadowPx * 1.7f);
        Texture2D? disk = BlackHoleDiskTexture();
        if (disk != null)
            _painter.DrawTextureRect(disk, new Rect2(
                centre - new Vector2(diskRadius, diskRadius),
                new Vector2(diskRadius * 2, diskRadius * 2)),
                false, new Color(1, 1, 1, alpha * (0.6f + 0.4f * bright)));
        _painter.DrawCircle(centre, shadowPx, new Color(0, 0, 0, alpha));
        _painter.DrawArc(centre, shadowPx, 0, Mathf.Tau,
            Math.Clamp((int)(shadowPx * 0.6f), StarLabelMaximumBudget, 720),
            new Color(BlackHolePhotonRingColour,
                alpha * (0.45f + 0.25f * bright)),
            BlackHoleRingWidthPx(shadowPx), true);
    }

    /// <summary>
    /// The shadow radius is proportional to the horizon radius, with a floor of 3.5 mapped pixels.
    /// </summary>
    private float BlackHoleShadowPx(double horizonPx)
        => (float)Math.Max(
            horizonPx * 2.598076211353316,
            MapPx(3.5f));

    /// <summary>
    /// The ring width is 1.2% of the shadow radius, but never less than one mapped pixel.
    /// </summary>
    private float BlackHoleRingWidthPx(float shadowPx)
        => Math.Max(MapPx(1f),
            shadowPx * 0.012f);

    /// <summary>
    /// The label sits 5 mapped pixels beyond whichever is larger: the marker's outer edge or a
    /// 6.65-pixel minimum.
    /// </summary>
    private float BlackHoleLabelOffsetPx(double horizonPx)
        => Math.Max(MapPx(6f)
                    + MapPx(0.65f),
                BlackHoleMarkerOuterPx(horizonPx))
           + MapPx(5f);

    private float BlackHoleMarkerOuterPx(double horizonPx)
    {
        float shadowPx = BlackHoleShadowPx(horizonPx);
        // The arc stroke is centred on the shadow radius, so only half its width extends beyond
        // it.
        return shadowPx + 0.5f * BlackHoleRingWidthPx(shadowPx);
    }

    private void DrawBarycenterDot(Vector2 centre, Color colour)
    {
        _painter.DrawCircle(centre, MapPx(1.15f),
            new Color(colour, colour.A * 0.62f));
    }

    private Color BarycenterDotColour(CelestialBody body)
        => OrbitColourFor(body);

    /// <summary>
    /// Uses the sum of both members' semi-major axes, in pixels. It returns 0 when either member or
    /// orbit is missing, which the fades treat as a fully merged pair.
    /// </summary>
    private static double BinarySeparationPx(
        CelestialBody pair,
        double pxPerM)
    {
        if (pair.BinaryPrimary?.Orbit is not { } first ||
            pair.BinarySecondary?.Orbit is not { } second)
            return 0;
        return (first.SemiMajorAxis + second.SemiMajorAxis)
               * pxPerM;
    }

    /// <summary>
    /// Linear ramp clamped to [0,1]; for example, Ramp(13,6,20) returns 0.5.
    /// </summary>
    private static double Ramp(
        double value,
        double start,
        double end) => value <= start ? 0
        : value >= end ? 1
        : (value - start) / (end - start);

    private static double BinarySplitFade(
        CelestialBody pair,
        double pxPerM)
        => Ramp(BinarySeparationPx(pair, pxPerM),
            BinarySplitFadeStartPx,
            80);

    private static double BarycenterMarkerFade(
        CelestialBody pair,
        double pxPerM)
    {
        double separation = BinarySeparationPx(pair, pxPerM);
        double fade = Ramp(separation,
            BarycenterMarkerFadeStartPx,
            BarycenterMarkerFadeEndPx);
        // The marker also stays hidden until the dominant member's semi-major axis exceeds its
        // radius by 8 px, and reaches full strength at 20 px.
        if (fade <= 0 ||
            DominantBinaryMember(pair) is not { Orbit: { } dominant } member)
            return fade;
        double offset = (dominant.SemiMajorAxis
                         - member.Radius) * pxPerM;
        return fade * Ramp(offset,
            8,
            20);
    }

    /// <summary>
    /// 1 at separations of 6 px or less, falling to 0 at 20 px.
    /// </summary>
    private static double BarycenterSystemDotFade(
        CelestialBody pair,
        double pxPerM)
        => 1 - Ramp(BinarySeparationPx(pair, pxPerM),
            6,
            20);

    private static bool BarycenterStandsForPair(
        CelestialBody pair,
        CelestialBody? activePrimary,
        float discFade,
        bool nameShown,
        double pxPerM)
    {
        // && binds tighter than ||, so a shown name alone is enough; otherwise both the disc fade
        // and the system-dot fade must be positive.
        if (ReferenceEquals(pair, activePrimary)
            || IsAncestorBody(pair, activePrimary))
            return false;
        return nameShown || discFade > 0
            && BarycenterSystemDotFade(pair, pxPerM) > 0;
    }

    private void DrawBarycenterLabel(CelestialBody body, Vector2 centre,
        double pxPerM, float fade = 1)
    {
        // Skipped for non-barycenters, at zero alpha, while presenting, or when the label would
        // sit more than 8 px beyond the left, right or top edge, or 12 px below the bottom. It is
        // centred 15 px below the point.
        if (!body.IsBarycenter)
            return;
        double labelAlpha = BarycenterMarkerFade(body, pxPerM) * fade;
        if (labelAlpha <= 0)
            return;
        Vector2 view = _host.GetViewportRect().Size;
        int size = MapFont(10);
        if (Presenting)
            return;
        string text = "barycenter";
        float width = MapLabelFont.GetStringSize(text, fontSize: size).X;
        Vector2 position = new(
            centre.X - width * 0.5f,
            centre.Y + MapPx(15f));
        if (position.X < -MapPx(8f)
            || position.X > view.X + MapPx(8f)
            || position.Y < -MapPx(8f)
            || position.Y > view.Y + MapPx(12f))
            return;
        _painter.DrawString(MapLabelFont, position, text,
            HorizontalAlignment.Left, -1f, size,
            new Color(
                BodyPalette.Label(DominantBinaryMember(body)),
                (float)labelAlpha));
    }
}
