/*
 * Draws the map layers that belong to the active vessel's surroundings. These are the loaded
 * system's other luminous stars as soft points, the manoeuvre-node glyph with its trajectory and
 * drag handles, and the manual-navigation transfer path and its marks. Each frame,
 * PrepareManeuverNodeOverlay resets and sets the node's screen position, alpha, label text and
 * keepout. DrawManeuverNodeOverlay reads that state, draws the glyph, and refills
 * _maneuverNodeHandleHits. TryBeginManeuverNodeDrag hit-tests pointer input against those stored
 * results, so a drag can only start on something drawn in an earlier frame. UpdateManeuverNodeDrag
 * and EndManeuverNodeDrag then edit the active vessel's node and report persistent changes.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;
using Godot;

namespace GarleZa.Engine
{
    internal sealed partial class MapViewController
    {
        /// <summary>
        /// Draws each luminous non-sun star of the loaded system as a point with an optional name
        /// label, placed relative to the active vessel's primary body, which is the camera's
        /// origin.
        /// </summary>
        private void DrawLoadedSystemStellarStars(double lightYearsPerPixel, bool activeInterstellar,
            MapViewCamera cam, Vector2 view)
        {
            // Written as a negated comparison so that NaN, zero and negative scales all return
            // early.
            if (!(lightYearsPerPixel > 0))
            {
                return;
            }

            // In active interstellar view the stars fade in as the galaxy layer fades out.
            // Otherwise the individual-star curve for this scale is used.
            float fade = activeInterstellar
                ? 1f - GalacticMapScale.GalaxyAlpha(lightYearsPerPixel)
                : GalacticMapScale.IndividualStarAlpha(lightYearsPerPixel);
            if (fade <= 0.001f)
            {
                return;
            }

            SolarSystem solarSystem = World.SolarSystem;
            CelestialBody sun = solarSystem.Sun;
            IReadOnlyList<CelestialBody> bodies = solarSystem.Bodies;
            double evalTime = World.EvalTime;
            IBodyMotionSource bodyMotion = World.BodyMotion;
            Vec2D primaryAbsolute = World.ActiveVessel.PrimaryBody.PositionAtTime(evalTime, bodyMotion);
            Vec2D sunAbsolute = sun.PositionAtTime(evalTime, bodyMotion);
            var systems = GalacticCatalog.Default;
            // An unknown current system id falls back to Sol, so the label always has a position
            // in light years.
            Vec2D systemLightYears = (systems.TryById(World.Galaxy.CurrentSystemId) ?? systems.Sol)
                .PositionLightYears;
            float labelAlpha = GalacticMapScale.StarLabelAlpha(lightYearsPerPixel);
            float nearPx = MapPx(3f);
            float farPx = MapPx(8f);
            float labelMargin = MapPx(16f);
            // The view rectangle is grown by the margin on every side. For a 1000×600 view with a
            // 16 px margin, it spans (-16,-16) with size 1032×632, so stars just off-screen can
            // still be drawn and labelled.
            Rect2 labelBounds = new Rect2(-labelMargin, -labelMargin,
                view.X + (labelMargin * 2f), view.Y + (labelMargin * 2f));
            Vec2D viewSize = ToVec(view);
            for (var i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                // Skips bodies with no positive luminosity (NaN included), barycentres, black
                // holes and the system's own sun.
                if (!(body.Luminosity > 0) || body.IsBarycenter || body.BlackHole != null || body == sun)
                {
                    continue;
                }

                var absolute = body.PositionAtTime(evalTime, bodyMotion);
                // The star's distance from the sun, converted to screen pixels, goes through
                // SmoothBand with the 3 and 8 map-pixel bounds. This is then scaled by the zoom
                // fade.
                float visible = (float)GalacticMapScale.SmoothBand((absolute - sunAbsolute).Length
                    / _metresPerPixel, nearPx, farPx) * fade;
                if (visible <= 0.001f)
                {
                    continue;
                }
                // The locked body ignores the body filter and keeps full visibility.
                visible *= body.Id == _lockBodyId ? 1f : BodyFilterFade(body);
                if (visible <= 0.001f)
                {
                    continue;
                }

                var screen = ToScreenPoint(cam.WorldToScreen(absolute - primaryAbsolute, viewSize), view);
                if (!labelBounds.HasPoint(screen))
                {
                    continue;
                }
                // A star with a gas model is coloured from its one-bar temperature. Any other star
                // uses its schematic dot colour.
                var point = LoadedStarPoint(body, body.Gas is { } gas
                    ? StarPointColor(body, gas.OneBarTemperatureK)
                    : SchematicDotColour(body), lightYearsPerPixel);
                // The point's own alpha is taken out of the colour and multiplied into the draw
                // alpha together with visibility.
                var presentedColour = new Color(point.Colour, 1f);
                DrawLuminousPoint(MapCanvasRid, screen, point.Radius,
                    new Color(presentedColour, visible * point.Colour.A));
                // The label alpha combines star visibility, the zoom label curve, the loaded-star
                // factor and a falloff by screen position. Labels under 0.04 are skipped, but the
                // dot is already drawn.
                float finalLabel = visible * labelAlpha * LoadedStarLabelAlpha
                    * StarNameCentreAlpha(screen, view);
                if (finalLabel < 0.04f)
                {
                    continue;
                }

                int labelSize = MapFont(9);
                var labelPosition = screen + new Vector2(MapPx(6f), -MapPx(5f));
                // PlaceLabel may move labelPosition through the ref parameter. A false result
                // means no slot was found, and the name is not presented.
                if (PlaceLabel(screen, ref labelPosition, Loc.T(body.DisplayName), labelSize, false, view))
                {
                    PresentStarName(Loc.T(body.DisplayName), systemLightYears,
                        absolute - sunAbsolute, screen, labelPosition, labelSize,
                        new Color(presentedColour, finalLabel), null, MapNameLayer.Star);
                }
            }
        }

        private static float StarPointOpacity(float brightness)
            => GalacticStarLod.StarGlyphAlpha(brightness);

        // How far (0..1) a star's drawn dot has shrunk below its SOI outline: 0 at every canonical
        // (loaded) scale, rising toward 1 once the galactic survey's faint floor has taken over. The
        // unresolved dot and the resolved SOI both already exist at that zoom—this only gates how much
        // of the handoff is shown as the bare point source rather than the dot vanishing the instant
        // its outline draws.
        private static float StarPointShare(float physicalRadiusPx)
            => 1f - (float)GalacticMapScale.SmoothBand(physicalRadiusPx, MapPx(1.5f), MapPx(4f));

        // The radius/opacity a star is glyph-drawn at, given its SOI is only crossing into resolution:
        // the unresolved floor's own radius/opacity at this zoom, blended toward StarPointRadiusPx/full
        // opacity by how resolved the star is, so the dot continues seamlessly into the resolved SOI
        // outline rather than holding at a pixel the moment its outline appears. At every canonical
        // (loaded) scale this is the unchanged value—no star is still unresolved then.
        private float StarPointRadiusPx => BodyDotRadiusFloorPx * 1.7f;

        /// <summary>
        /// Leaves the glyph unchanged when there is no SOI or the zoom is past the inside-SOI
        /// limit. Otherwise it moves the radius geometrically toward the resolved size and the
        /// opacity linearly toward 1 by share. For example, glyph 2 px, resolved 8 px and share 0.5
        /// give 2·4^0.5 = 4 px, and opacity 0.4 becomes 0.7.
        /// </summary>
        private (float radius, float alpha) StarPointAtZoom(float glyphRadius, float glyphOpacity,
            double soiRadiusLightYears, double lightYearsPerPixel)
        {
            if (!(soiRadiusLightYears > 0)
                || lightYearsPerPixel > GalacticStarLod.InsideSoiMaxLightYearsPerPixel(_viewHalfShortPx))
            {
                return (glyphRadius, glyphOpacity);
            }
            float share = GalacticStarLod.InsideSoiShare(soiRadiusLightYears, lightYearsPerPixel,
                _viewHalfShortPx);
            // Requiring a positive glyphRadius keeps the ratio below from dividing by zero.
            if (share <= 0f || !(glyphRadius > 0f))
            {
                return (glyphRadius, glyphOpacity);
            }
            // Taking the max keeps the ratio at least 1, so blending can only grow the dot.
            float resolved = Mathf.Max(glyphRadius, StarPointRadiusPx);
            return (glyphRadius * Mathf.Pow(resolved / glyphRadius, share),
                Mathf.Lerp(glyphOpacity, 1f, share));
        }

        /// <summary>
        /// A zero radius past the zoom limit makes StarPointAtZoom return the glyph values
        /// untouched. The overload below follows the same rule for procedural samples.
        /// </summary>
        private double InsideSoiRadius(StarSystemDef system, double lightYearsPerPixel)
            => lightYearsPerPixel <= GalacticStarLod.InsideSoiMaxLightYearsPerPixel(_viewHalfShortPx)
                ? StellarSoiBoundary.RadiusLightYears(system) : 0d;

        private double InsideSoiRadius(ProceduralStarSample sample, double lightYearsPerPixel)
            => lightYearsPerPixel <= GalacticStarLod.InsideSoiMaxLightYearsPerPixel(_viewHalfShortPx)
                ? StellarSoiBoundary.RadiusLightYears(sample) : 0d;

        private void DrawLuminousPoint(Vector2 centre, float radius, Color colour)
            => DrawLuminousPoint(CanvasRid, centre, radius, colour);

        /// <summary>
        /// Stamps the shared soft-point texture centred on the point, tinted by colour. Almost
        /// fully transparent colours draw nothing.
        /// </summary>
        private void DrawLuminousPoint(Rid canvas, Vector2 centre, float radius, Color colour)
        {
            if (colour.A <= 0.001f || _galacticStarPointTexture == null)
            {
                return;
            }
            // The quad reaches three radii out from the centre on each side so the halo is not
            // clipped. A 2 px radius gives a 12 px square.
            float size = radius * 3f;
            RenderingServer.CanvasItemAddTextureRect(canvas, new Rect2(
                centre - new Vector2(size, size), new Vector2(size * 2f, size * 2f)),
                _luminousPointTextureRid, false, colour);
        }

        /// <summary>
        /// Builds a 32×32 white texture whose alpha is a radial glow: a tight core plus a wider
        /// halo, faded to zero at the rim.
        /// </summary>
        private static Texture2D BuildGalacticStarPointTexture()
        {
            using var image = Image.CreateEmpty(32, 32, true, Image.Format.Rgba8);
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // 15.5 is the centre between the two middle pixels, so nx and ny run from -1
                    // to 1 across the texture.
                    float nx = (x - 15.5f) / 15.5f;
                    float ny = (y - 15.5f) / 15.5f;
                    float d2 = (nx * nx) + (ny * ny);
                    // The steep exponent gives a sharp core and the gentler one a broad halo.
                    // Their sum is clamped to 1.
                    float core = MathF.Exp(-d2 * 18f);
                    float halo = LuminousPointHaloStrength
                        * MathF.Exp(-d2 * 4.5f);
                    // The edge factor goes to zero between 0.65 and 1 of the normalised radius, so
                    // the square's border and corners stay transparent.
                    float edge = 1f - Mathf.SmoothStep(0.65f, 1f, MathF.Sqrt(d2));
                    image.SetPixel(x, y, new Color(1f, 1f, 1f,
                        Mathf.Clamp(core + halo, 0f, 1f) * edge));
                }
            }
            // Mipmaps let the small texture scale down to tiny point sizes without shimmering.
            image.GenerateMipmaps();
            return ImageTexture.CreateFromImage(image);
        }

        /// <summary>
        /// Claims a pointer for a manoeuvre-node drag and returns true when it does. It uses the
        /// node position and handle segments recorded by the last prepare and draw pass.
        /// </summary>
        private bool TryBeginManeuverNodeDrag(Vector2 screenPos, int pointerId)
        {
            // _maneuverNodeAlpha comes from PrepareManeuverNodeOverlay. A nearly invisible or
            // culled node cannot be grabbed.
            if (EmbeddedPreview || _maneuverNodeAlpha <= 0.02f || World == null || World.Vessels.Count == 0)
            {
                return false;
            }
            var vessel = World.ActiveVessel;
            ManeuverNode? node = ManualManeuverNode.Active(vessel);
            if (node == null)
            {
                return false;
            }
            // A press within 8 map pixels of the node centre takes priority over the handles and
            // starts a move along the orbit.
            if (screenPos.DistanceTo(_maneuverNodeScreen) <= MapPx(8f))
            {
                _maneuverNodeDrag = new ManeuverNodeDrag
                {
                    PointerId = pointerId,
                    NodeId = node.Id,
                    StartScreen = screenPos,
                    ScreenAxis = Vector2.Zero,
                    WorldDirection = Vec2D.Zero,
                    StartNode = node,
                    MovesNode = true
                };
                _mouseHoverScreen = null;
                return true;
            }
            // The search starts at a 10 px threshold and only accepts strictly closer segments, so
            // on a tie the earliest handle wins.
            float best = MapPx(10f);
            ManeuverNodeHandleHit? hit = null;
            for (var i = 0; i < _maneuverNodeHandleHits.Count; i++)
            {
                var candidate = _maneuverNodeHandleHits[i];
                float distance = DistanceToSegment(screenPos, candidate.Start, candidate.Tip);
                if (distance >= best)
                {
                    continue;
                }
                best = distance;
                hit = candidate;
            }
            if (!hit.HasValue)
            {
                return false;
            }
            var value = hit.Value;
            Vec2D direction = ManualManeuverNode.HandleDirection(node, value.Handle);
            // A handle with a near-zero world direction has no usable axis, so the press is not
            // claimed.
            if (direction.LengthSquared < 1e-20)
            {
                return false;
            }
            _maneuverNodeDrag = new ManeuverNodeDrag
            {
                PointerId = pointerId,
                NodeId = node.Id,
                StartScreen = screenPos,
                ScreenAxis = value.Axis,
                WorldDirection = direction,
                StartNode = node,
                MovesNode = false
            };
            _mouseHoverScreen = null;
            return true;
        }

        /// <summary>
        /// Applies pointer motion to the active drag, either by moving the node to a new orbit time
        /// or by changing its delta-v along the grabbed handle.
        /// </summary>
        private void UpdateManeuverNodeDrag(Vector2 screenPos)
        {
            var drag = _maneuverNodeDrag;
            if (drag == null)
            {
                return;
            }

            Vessel? activeVessel = World?.ActiveVessel;
            ManeuverNode? node = activeVessel == null ? null : ManualManeuverNode.Active(activeVessel);
            // Ends the drag if the node has been removed or replaced by one with a different id.
            if (node == null || node.Id != drag.NodeId)
            {
                EndManeuverNodeDrag();
                return;
            }
            // PointerMoved latches once the pointer travels more than 3 map pixels and is not
            // cleared for the rest of the drag. EndManeuverNodeDrag uses it to tell a tap from a
            // drag.
            if ((screenPos - drag.StartScreen).Length() > MapPx(3f))
            {
                drag.PointerMoved = true;
            }
            if (drag.MovesNode)
            {
                // A node move waits for real pointer movement. It then needs a conic leg under the
                // pointer within the move tolerance, or nothing changes this frame.
                if (!drag.PointerMoved
                    || !TryFindConicOrbitTapWarpTarget(
                        screenPos,
                        out double targetTime,
                        out _,
                        out _,
                        out OrbitLegHit leg,
                        ManeuverNodeMoveTolerancePx)
                    || leg == null)
                {
                    return;
                }

                // The hit time is turned into time since the leg's epoch. Negative or non-finite
                // values fall outside the leg and are ignored.
                double nodeTime = targetTime - leg.EpochEvalTime;
                if (nodeTime < 0 || !double.IsFinite(nodeTime))
                {
                    return;
                }
                OrbitState state = OrbitSolver.StateAtTime(leg.Elements, nodeTime);
                if (state.Position.LengthSquared < 1e-12 || state.Velocity.LengthSquared < 1e-20)
                {
                    return;
                }
                // The node repeats only on an elliptic leg with no end angle, that is, a full
                // closed orbit. It then repeats every orbital period.
                bool absoluteApoapsis = leg.Elements.IsElliptic && leg.ToTheta is null;
                activeVessel.UpsertManeuverNode(node.With(
                    executionTime: targetTime,
                    primaryBodyId: leg.Primary.Id,
                    positionAtNode: state.Position,
                    velocityAtNode: state.Velocity,
                    repeats: absoluteApoapsis,
                    repeatPeriod: absoluteApoapsis ? leg.Elements.Period : 0d));
                drag.WorldChanged = true;
                RequestRedraw();
                return;
            }
            // The pointer's offset is projected onto the handle's screen axis, and each pixel adds
            // 5 units of delta-v along the world direction. Dragging 20 px backwards gives -100.
            // The change is always applied to StartNode, so it does not build up from frame to
            // frame.
            float distance = (screenPos - drag.StartScreen).Dot(drag.ScreenAxis);
            Vec2D inertialDelta = drag.WorldDirection * (distance * 5d);
            activeVessel.UpsertManeuverNode(ManualManeuverNode.AddDeltaV(drag.StartNode, inertialDelta));
            // WorldChanged follows only the latest frame. Returning to the start point clears it.
            drag.WorldChanged = Math.Abs(distance) > 1e-6;
            RequestRedraw();
        }

        /// <summary>
        /// Clears the drag before raising events, so handlers see no active drag. A persistence
        /// change is reported only if the node was edited.
        /// </summary>
        private void EndManeuverNodeDrag(Vector2? releasePosition = null, bool openMenuOnNodeTap = false)
        {
            ManeuverNodeDrag? drag = _maneuverNodeDrag;
            if (drag == null)
            {
                return;
            }
            _maneuverNodeDrag = null;
            if (drag.WorldChanged)
            {
                PersistentWorldChanged?.Invoke();
            }
            // A press on the node centre that never moved counts as a tap and opens the node menu
            // at the release point, if the caller asks for that.
            if (openMenuOnNodeTap && drag.MovesNode && !drag.PointerMoved && releasePosition.HasValue)
            {
                OpenManeuverNodeMenu(releasePosition.Value);
            }
        }

        /// <summary>
        /// Returns the distance from point to the nearest point on the segment, with the projection
        /// clamped to the ends. For start (0,0), end (10,0) and point (15,3), the clamp gives
        /// (10,0) and a distance of about 5.83. A segment of near-zero length falls back to the
        /// distance from start.
        /// </summary>
        private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 delta = end - start;
            float lengthSquared = delta.LengthSquared();
            if (lengthSquared <= 1e-8f)
            {
                return point.DistanceTo(start);
            }
            float amount = Mathf.Clamp((point - start).Dot(delta) / lengthSquared, 0f, 1f);
            return point.DistanceTo(start + (delta * amount));
        }

        /// <summary>Screen-space conic legs of the planned trajectory, rebuilt only when the
        /// node or the trajectory section count changes, or the cache has aged out — legs depend on
        /// post-burn state, not on which body happens to be the focus this frame (the focus only
        /// offsets the whole geometry).</summary>
        private void RefreshManeuverNodeLegHits(Vessel active)
        {
            ManeuverNode? node = ManualManeuverNode.Active(active);
            // With no node or no delta-v, the legs and cache key are cleared, so the next real
            // node always rebuilds.
            if (node == null || !ManualManeuverNode.HasDeltaV(node))
            {
                _maneuverNodeLegHits.Clear();
                _maneuverNodeCacheNode = null;
                return;
            }
            int sections = OrbitTrajectorySectionsSetting;
            ulong frame = Godot.Engine.GetProcessFrames();
            // The cache is keyed on node object identity, so a replaced node instance forces a
            // rebuild. The unsigned frame difference ages the cache out after
            // LegCacheMaxAgeFrames.
            if (ReferenceEquals(node, _maneuverNodeCacheNode)
                && sections == _maneuverNodeCacheTrajectorySections
                && frame - _maneuverNodeCacheBuiltFrame < LegCacheMaxAgeFrames)
            {
                return;
            }
            _maneuverNodeLegHits.Clear();
            CelestialBody? primary = World.SolarSystem.TryById(node.PrimaryBodyId);
            ManeuverPlanner.PostBurnState? post = ManualManeuverNode.PostBurnState(node);
            // The post-burn state is turned into elements using the primary's effective
            // gravitational parameter. An unknown primary or a missing post-burn state gives null.
            KeplerianElements? postElements = primary == null || post == null
                ? null
                : OrbitSolver.FromStateVector(post.Position, post.Velocity,
                    World.EffectiveMu(primary));
            // Non-drawable elements leave the list empty, but the cache is still stamped, so the
            // empty result stands until the node, section count or age changes.
            if (primary != null && postElements != null && postElements.IsDrawable)
            {
                BuildOrbitLegHits(_maneuverNodeLegHits, postElements, primary,
                    node.ExecutionTime, sections, null, false);
            }
            _maneuverNodeCacheNode = node;
            _maneuverNodeCacheTrajectorySections = sections;
            _maneuverNodeCacheBuiltFrame = frame;
        }

        /// <summary>Overlay visibility shared by the trajectory and glyph: zoom fade on the node
        /// orbit times the node primary's SOI fade.</summary>
        private float ManeuverNodeVisibility(ManeuverNode node, CelestialBody nodePrimary, CelestialBody activePrimary,
            double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen)
        {
            // A node state that gives no orbit makes the whole overlay invisible.
            KeplerianElements? nodeOrbit = OrbitSolver.FromStateVector(
                node.PositionAtNode, node.VelocityAtNode, World.EffectiveMu(nodePrimary));
            if (nodeOrbit == null)
            {
                return 0f;
            }
            return VesselOrbitZoomFade(nodeOrbit, pxPerM)
                * AncestorLegSoiFade(nodePrimary, activePrimary, evalTime, pxPerM, toScreen);
        }

        /// <summary>
        /// Draws the cached post-burn legs as polylines. Each leg is shifted from its own primary
        /// into the active primary's frame and faded by its own SOI fade.
        /// </summary>
        private void DrawManeuverNodeTrajectory(CelestialBody activePrimary, double evalTime, double pxPerM,
            Func<Vec2D, Vector2> toScreen)
        {
            ManeuverNode? node = ManualManeuverNode.Active(World.ActiveVessel);
            var primary = node == null ? null : World.SolarSystem.TryById(node.PrimaryBodyId);
            if (node == null || !ManualManeuverNode.HasDeltaV(node) || primary == null
                || _maneuverNodeLegHits.Count == 0)
            {
                return;
            }
            float fade = ManeuverNodeVisibility(node, primary, activePrimary, evalTime, pxPerM, toScreen);
            if (fade <= 0f)
            {
                return;
            }
            Vec2D activeOrigin = activePrimary.PositionAtTime(evalTime, World.BodyMotion);
            for (var i = 0; i < _maneuverNodeLegHits.Count; i++)
            {
                OrbitLegHit leg = _maneuverNodeLegHits[i];
                float legFade = AncestorLegSoiFade(leg.Primary, activePrimary, evalTime, pxPerM, toScreen);
                if (legFade <= 0f)
                {
                    continue;
                }
                Vec2D shift = leg.Primary.PositionAtTime(evalTime, World.BodyMotion) - activeOrigin;
                var samples = ScreenSamplesForLeg(leg, shift, toScreen);
                // A polyline needs at least two screen samples, so shorter legs are skipped.
                if (samples.Count >= 2)
                {
                    NavPathPolyline(NavMarkerSlot.ManeuverNodeTrajectory, samples, fade * legFade,
                        SasModeStyle.ColorOf(SasHoldMode.Node));
                }
            }
        }

        /// <summary>Resets and, when the node is visible on screen, rebuilds the transient overlay
        /// state consumed by touch grab and drawing.</summary>
        private void PrepareManeuverNodeOverlay(CelestialBody activePrimary, double evalTime, double pxPerM,
            Func<Vec2D, Vector2> toScreen)
        {
            // Resetting first means that a node that is hidden, culled or missing this frame
            // leaves no stale handle hits or alpha for input to use.
            _maneuverNodeHandleHits.Clear();
            _maneuverNodeAlpha = 0f;
            ManeuverNode? node = ManualManeuverNode.Active(World.ActiveVessel);
            var primary = node == null ? null : World.SolarSystem.TryById(node.PrimaryBodyId);
            if (node == null || primary == null)
            {
                return;
            }
            float fade = ManeuverNodeVisibility(node, primary, activePrimary, evalTime, pxPerM, toScreen);
            if (fade <= 0f)
            {
                return;
            }
            // The node's position is relative to its own primary, so the offset between primaries
            // moves it into the active primary's frame used by toScreen.
            Vec2D shift = primary.PositionAtTime(evalTime, World.BodyMotion) - activePrimary.PositionAtTime(evalTime, World.BodyMotion);
            Vector2 screen = toScreen(node.PositionAtNode + shift);
            Vector2 viewport = ((CanvasItem)_host).GetViewportRect().Size;
            float cullMargin = MapPx(42f);
            // Nodes more than 42 map pixels off any edge are culled and stay at zero alpha.
            if (screen.X < -cullMargin || screen.Y < -cullMargin
                || screen.X > viewport.X + cullMargin || screen.Y > viewport.Y + cullMargin)
            {
                return;
            }
            _maneuverNodeScreen = screen;
            _maneuverNodeAlpha = fade;
            double deltaV = node.DeltaVMagnitude;
            // The label is rebuilt only when delta-v changes. A value of 1523 shows as "Node 1.52
            // km/s" and 250.34 as "Node 250.3 m/s".
            if (deltaV != _maneuverNodeLabelDeltaV)
            {
                _maneuverNodeLabelDeltaV = deltaV;
                _maneuverNodeLabel = deltaV >= 1_000 ? Loc.F("Node {0:0.##} km/s", deltaV / 1_000)
                    : Loc.F("Node {0:0.#} m/s", deltaV);
            }
            double delta = node.ExecutionTime - evalTime;
            // The countdown string is rebuilt only when the floored second changes. A delta of
            // 12.7 floors to 12 and -0.3 to -1. A non-finite delta maps to long.MinValue.
            long deltaSecond = double.IsFinite(delta) ? (long)Math.Floor(delta) : long.MinValue;
            if (deltaSecond != _maneuverNodeCountdownSecond)
            {
                _maneuverNodeCountdownSecond = deltaSecond;
                _maneuverNodeCountdown = SignedCountdown(delta);
            }
            // The keepout covers the node's handles and the label beside it.
            float headingTextWidth = Mathf.Max(MapLabelFont.GetStringSize(_maneuverNodeLabel,
                    HorizontalAlignment.Left, -1f, MapFont(10)).X,
                MapLabelFont.GetStringSize(_maneuverNodeCountdown, HorizontalAlignment.Left, -1f, MapFont(10)).X);
            // The keepout runs from 34 px left of the node to the further of the handle tip or the
            // end of the label text, which starts 36 px right. It is 68 px tall and centred on the
            // node.
            float handleLength = MapPx(34f);
            float right = Mathf.Max(screen.X + handleLength, screen.X + MapPx(36f) + headingTextWidth);
            _navMarkerKeepouts.Add(new Rect2(
                screen.X - handleLength,
                screen.Y - handleLength,
                right - (screen.X - handleLength),
                handleLength * 2f));
        }

        /// <summary>
        /// Draws the node ring, the handle arrows and the delta-v and countdown chip from state set
        /// by PrepareManeuverNodeOverlay. It records each handle's hit segment for later drags.
        /// </summary>
        private void DrawManeuverNodeOverlay()
        {
            float visible = _maneuverNodeAlpha;
            if (visible <= 0f)
            {
                return;
            }
            ManeuverNode? node = ManualManeuverNode.Active(World.ActiveVessel);
            if (node == null)
            {
                return;
            }
            Vector2 nodeScreen = _maneuverNodeScreen;
            Color nodeColour = SasModeStyle.ColorOf(SasHoldMode.Node);
            FadeCircle(NavMarkerSlot.ManeuverNode, nodeScreen, MapPx(4f), nodeColour with { A = .92f * visible });
            FadeCircle(NavMarkerSlot.ManeuverNode, nodeScreen, MapPx(1.7f),
                AppTheme.WithA(AppTheme.Canvas, visible));
            foreach (ManeuverNodeHandle handle in ManeuverNodeHandles)
            {
                Vec2D inertial = ManualManeuverNode.HandleDirection(node, handle);
                if (inertial.LengthSquared < 1e-20)
                {
                    continue;
                }
                Vec2D screenDirection = CurrentCamera().WorldDirToScreenDir(inertial);
                Vec2D axis = screenDirection.Normalized();
                var axisScreen = new Vector2((float)axis.X, (float)axis.Y);
                // Each arrow shaft runs from 7 px to 25 px out, and a 7 px long, 8 px wide
                // arrowhead ends at 30 px.
                Vector2 start = nodeScreen + (axisScreen * MapPx(7f));
                Vector2 tip = nodeScreen + (axisScreen * MapPx(30f));
                Vector2 side = new Vector2(-axisScreen.Y, axisScreen.X) * MapPx(4f);
                // Any handle that is not prograde, retrograde or radial-out is coloured as
                // radial-in.
                Color colour = handle switch
                {
                    ManeuverNodeHandle.Prograde => SasModeStyle.ColorOf(SasHoldMode.Prograde),
                    ManeuverNodeHandle.Retrograde => SasModeStyle.ColorOf(SasHoldMode.Retrograde),
                    ManeuverNodeHandle.RadialOut => SasModeStyle.ColorOf(SasHoldMode.RadialOut),
                    _ => SasModeStyle.ColorOf(SasHoldMode.RadialIn)
                };
                colour.A *= visible;
                FadeLine(NavMarkerSlot.ManeuverNode, start, tip - (axisScreen * MapPx(5f)), colour,
                    MapPx(1.5f));
                FadeTriangle(NavMarkerSlot.ManeuverNode, tip, tip - (axisScreen * MapPx(7f)) + side,
                    tip - (axisScreen * MapPx(7f)) - side, colour);
                // The grab segment starts 12 px out rather than at the drawn 7 px shaft start, and
                // ends at the arrow tip.
                _maneuverNodeHandleHits.Add(new ManeuverNodeHandleHit(handle,
                    nodeScreen + (axisScreen * MapPx(12f)), tip, axisScreen));
            }

            int labelSize = MapFont(10);
            Vector2 labelPosition = nodeScreen + new Vector2(MapPx(36f), MapPx(4f));
            float labelWidth = Mathf.Max(
                MapLabelFont.GetStringSize(_maneuverNodeLabel, HorizontalAlignment.Left, -1f, labelSize).X,
                MapLabelFont.GetStringSize(_maneuverNodeCountdown, HorizontalAlignment.Left, -1f, labelSize).X);
            Rect2 chip = MapChipRect(labelPosition, labelWidth, labelSize, MapTextPx(11f), labelSize);
            var labelKey = new OrbitLabelKey(OrbitLabelSite.ManeuverNode, null, 0);
            // PlaceOrbitLabel returns an offset applied to both text and chip, and a visibility
            // that scales everything drawn after it.
            Vector2 offset = PlaceOrbitLabel(in labelKey, nodeScreen, chip, _navOutwardFrom, false,
                out float labelVisible);
            labelPosition += offset;
            chip.Position += offset;
            visible *= labelVisible;
            FadeChip(NavMarkerSlot.ManeuverNode, chip, AppTheme.Deck.Line, visible);
            FadeText(NavMarkerSlot.ManeuverNode, labelPosition, _maneuverNodeLabel, MapFont(10),
                new Color(nodeColour, NucleusLabelFullViews * visible));
            FadeText(NavMarkerSlot.ManeuverNode, labelPosition + new Vector2(0f, MapTextPx(11f)),
                _maneuverNodeCountdown, MapFont(10), new Color(AppTheme.Deck.Ink, visible));
        }

        public ManualNavigationSession? ManualNavigation { get; set; }

        /// <summary>Whether the manual navigation planning surface applies to the current world.</summary>
        private bool ManualNavigationShows
        {
            get
            {
                var session = ManualNavigation;
                return session != null && session.ShowsFor(World);
            }
        }

        /// <summary>
        /// The automatic stellar-departure solution is hidden while the manual navigation surface
        /// is shown.
        /// </summary>
        private StellarDepartureSolution? StellarDepartureForUi()
            => ManualNavigationShows ? null : World.StellarDeparture;

        /// <summary>
        /// Returns nothing to draw when manual navigation is off for this world or the active
        /// vessel is an astronaut.
        /// </summary>
        private ManualTransfer? ManualTransferToDraw()
        {
            if (!ManualNavigationShows || ActiveIsAstronaut())
            {
                return null;
            }
            return ManualNavigation!.Transfer;
        }

        /// <summary>
        /// Draws the ejection arc from now until SOI exit in the primary's frame. It then draws the
        /// transfer arc from the exit, or from now if there is no ejection, to arrival. A
        /// non-finite arrival is passed on as NaN.
        /// </summary>
        private void DrawManualTransferPath(CelestialBody primary, double evalTime, double pxPerM,
            Func<Vec2D, Vector2> toScreen)
        {
            var preview = ManualTransferToDraw();
            if (preview == null)
            {
                return;
            }
            Color colour = GarleZa.UI.Hud.ManualNavColors.Efficiency(preview.Efficiency);
            double now = World.SimTime;
            double transferStart = now;
            if (preview.Ejection is { } ejection)
            {
                float ejectionAlpha = VesselOrbitZoomFade(ejection.Conic.Elements, pxPerM, primary.SoiRadius);
                ConicTrack ejectionConic = ejection.Conic;
                DrawManualArc(in ejectionConic, now, ejection.ExitTime, Vec2D.Zero, ejectionAlpha, colour,
                    toScreen);
                transferStart = ejection.ExitTime;
            }
            double arrival = double.IsFinite(preview.ArrivalTime) ? preview.ArrivalTime : double.NaN;
            ConicTrack transfer = preview.Transfer;
            DrawManualArc(in transfer, transferStart, arrival, MainFrameOffset(preview, primary, evalTime),
                MainArcAlpha(preview, primary, evalTime, pxPerM, toScreen), colour, toScreen);
        }

        /// <summary>
        /// Rebuilds the manual-navigation arrival and approach screen marks and adds keepouts for
        /// those visible enough. Stale marks are cleared first, so a hidden session leaves nothing
        /// behind.
        /// </summary>
        private void ComputeManualNavigationKeepouts(CelestialBody primary, KeplerianElements? vesselOrbit,
            double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen)
        {
            _manualMarks = default;
            if (!ManualNavigationShows || ActiveIsAstronaut())
            {
                return;
            }
            ManualMarks marks = default;

            var preview = ManualNavigation!.Transfer;
            // An arrival mark exists only when the transfer has a finite arrival time. Its keepout
            // is added only above 0.1 alpha.
            if (preview is not null && double.IsFinite(preview.ArrivalTime))
            {
                marks.Valid = true;
                marks.Arrival = toScreen(preview.Transfer.StateAt(preview.ArrivalTime).Position
                    + MainFrameOffset(preview, primary, evalTime));
                marks.ArrivalAlpha = ArrivalAlpha(preview, pxPerM);
                if (marks.ArrivalAlpha > 0.1f)
                {
                    _navMarkerKeepouts.Add(NavMarkerKeepoutRect(marks.Arrival));
                }
            }

            // ManualNavigation is known to be non-null here because ManualNavigationShows passed.
            // Final approach and line approach fill the approach fields in different ways.
            if (ManualNavigation.FinalApproach)
            {
                ComputeFinalApproachMark(ref marks, vesselOrbit, pxPerM, toScreen);
            }
            else
            {
                ComputeApproachLineMark(ref marks, primary, vesselOrbit, evalTime, pxPerM, toScreen);
            }
            if (marks.Approach && marks.Valid)
            {
                // When both marks exist, the approach mark fades according to how it relates to
                // the arrival mark, before its keepout is decided.
                marks.ApproachAlpha *= YieldToBurnHere(marks.Arrival, marks.ArrivalAlpha, marks.ApproachCraft);
            }
            if (marks.Approach && marks.ApproachAlpha > 0.1f)
            {
                _navMarkerKeepouts.Add(NavMarkerKeepoutRect(marks.ApproachCraft));
            }
            _manualMarks = marks;
        }
    }
}
