/*
 * Builds the labels, info lines and tap menus the map shows for stars, galaxies, galactic nuclei,
 * bodies of other stars and vessels, and moves the camera to focus on them. The label and system
 * helpers feed the menus, and each menu action calls a focus, switch or delete method that ends by
 * requesting a redraw. The focus methods rebase the camera, then reset the same set of camera
 * fields (zoom anchors, body and vessel locks, pan offset, angle, rotation, scale). Pulsar planet
 * checks run on background tasks and cache their answers per galaxy overlay. The transfer drawing
 * methods turn orbits into screen polylines and cache the planned legs between frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.Engine
{
    internal sealed partial class MapViewController
    {
        string CruiseOptionLabel(StarSystemDef star, double distance, double speed)
        {
            // The value is grouped by size: 2.5e9 shows as "2.5 Gyr", 3.4e6 as "3.4 Myr", and
            // 12000 as "12,000 yr", because N0 adds digit grouping.
            var seconds = StellarDeparturePlanner.TripYears(distance, speed);
            string trip = seconds >= 1e9 ? $"{seconds / 1e9:0.0} Gyr"
                        : seconds >= 1e6 ? $"{seconds / 1e6:0.0} Myr"
                        : $"{seconds:N0} yr";
            double deltaV = StellarDeparturePlanner.EstimateDeltaV(World, star, speed);
            // When the delta-v estimate is infinite or NaN, the DV part is left out and the label
            // shows only speed and trip time.
            return double.IsFinite(deltaV)
                ? Loc.F("{0} · {1} · DV {2}", CompactSpeed(speed), trip, CompactSpeed(deltaV))
                : CompactSpeed(speed) + " · " + trip;
        }

        // One decimal below 10 km/s, whole km/s above.
        static string CompactSpeed(double metresPerSecond) =>
            metresPerSecond >= VesselNavAidSuppressDistanceMetres
                ? $"{metresPerSecond / 1000:0} km/s"
                : $"{metresPerSecond / 1000:0.0} km/s";

        string SystemContentsLine(StarSystemDef star)
        {
            // The current system uses the live catalog, a dormant system uses its stored catalog,
            // and any other star gets a catalog built from its definition.
            var catalog = star.Id == World.Galaxy.CurrentSystemId
                ? World.SolarSystem.AuthoredCatalog
                : World.Galaxy.DormantSystems.TryGetValue(star.Id, out var dormant)
                    ? dormant.System.AuthoredCatalog
                    : StarSystemContent.BuildCatalog(star);
            return StarSystemSummary.Of(catalog, star.Star).Line();
        }

        CelestialBody StarBodyForInfo(StarSystemDef star) => BrightestStar(StarSystemForInfo(star));
        /// <summary>
        /// Lookup order: the live system, then the remote preview when it matches this star and has
        /// been built, then a dormant system, and last a freshly built procedural system.
        /// </summary>
        SolarSystem StarSystemForInfo(StarSystemDef star)
        {
            if (star.Id == World.Galaxy.CurrentSystemId) return World.SolarSystem;
            if (_remotePreviewStar?.Id == star.Id && _remotePreviewSystem != null) return _remotePreviewSystem;
            return World.Galaxy.DormantSystems.TryGetValue(star.Id, out var dormant)
                ? dormant.System : BuildProceduralSystem(star);
        }

        // A multiple-star system's centre is its barycenter, which is not a
        // star to report; report the brightest member instead.
        static CelestialBody BrightestStar(SolarSystem system)
        {
            var central = system.Sun;
            if (!central.IsBarycenter) return central;
            var brightest = central;
            // The first non-barycenter body with positive luminosity replaces the barycenter, and
            // later bodies win only if they are strictly brighter, so ties keep the earlier one.
            // If no member has positive luminosity, the barycenter itself is returned.
            foreach (var body in system.Bodies)
                if (!body.IsBarycenter && body.Luminosity > 0
                    && (brightest.IsBarycenter || body.Luminosity > brightest.Luminosity))
                    brightest = body;
            return brightest;
        }

        void AddArchivedCraftActions(TapActionSheet sheet, StarSystemDef system)
        {
            // Because && binds tighter than ||, the current system is skipped only while no vessel
            // is between stars. Systems with no handler or no dormant entry are always skipped.
            bool wasInterstellar = World.Galaxy.InterstellarVessels.Count > 0;
            if (SwitchToArchivedVesselRequested == null
                || system.Id == World.Galaxy.CurrentSystemId && !wasInterstellar
                || !World.Galaxy.DormantSystems.TryGetValue(system.Id, out var dormant)) return;
            int shown = 0;
            foreach (var vessel in dormant.Vessels)
            {
                if (!VesselKindPolicy.IsControllable(vessel)) continue;
                // Non-controllable craft are skipped before counting, so at most four actions are
                // added and the fifth controllable craft ends the loop.
                if (shown++ == 4) break;
                // The id is copied into a local so each action's lambda keeps its own vessel's id.
                string id = vessel.Id;
                sheet.AddAction(Loc.F("GO TO {0}", vessel.Name.ToUpperInvariant()),
                    () => SwitchToArchivedVesselRequested?.Invoke(id));
            }
        }

        /// <summary>
        /// For "sol", a replacement home name from the index lookup is used when one exists, and
        /// the catalog name otherwise.
        /// </summary>
        string StarName(StarSystemDef system) =>
            system.Id == "sol" ? GalacticIndexLookup.ReplacedHomeName(World) ?? system.Name : system.Name;

        /// <summary>
        /// Pulsar dots carry a planet-existence marker for the map's list and
        /// dot labels — zoomed out, where the planet is too small to render.
        /// </summary>
        string StarLabel(StarSystemDef system) =>
            system.Star.Class == StellarClass.NeutronStar && PulsarKeepsPlanets(system)
                ? StarName(system) + PlanetMarker
                : StarName(system);

        /// <summary>
        /// Answered off the render thread. The first ask after an overlay
        /// change has nothing in hand and names nothing; every later one
        /// answers from memory. The remembered answers die with the overlay
        /// in hand.
        /// </summary>
        bool PulsarKeepsPlanets(StarSystemDef system)
        {
            // A different overlay instance, checked by reference, starts a new cache.
            var overlay = GalaxyOverlay.Current;
            if (!ReferenceEquals(_pulsarPlanetsOverlay, overlay))
            {
                // A new dictionary is made instead of clearing the old one. Tasks still running
                // hold the old one through `answers`, so their late results cannot land in the new
                // overlay's cache.
                _pulsarPlanets = new ConcurrentDictionary<string, bool>();
                _pulsarPlanetsAsked.Clear();
                _pulsarPlanetsOverlay = overlay;
            }
            if (_pulsarPlanets.TryGetValue(system.Id, out bool known)) return known;
            // An id already asked but not yet answered returns false again, without starting a
            // second task.
            if (!_pulsarPlanetsAsked.Add(system.Id)) return false;
            var answers = _pulsarPlanets;
            Task.Run(() =>
            {
                // A failing check is stored as false, so later asks answer from memory instead of
                // staying pending for good.
                try { answers[system.Id] = StarSystemSummary.PulsarHasPlanets(system, overlay); }
                catch (Exception) { answers[system.Id] = false; }
            });
            return false;
        }

        /// <summary>
        /// Galaxies are map landmarks: information, not travel, so the menu
        /// offers no navigation.
        /// </summary>
        void OpenGalaxyActionMenu(GalaxyDef galaxy, Vector2 screenPos)
        {
            var menu = new OverlayActionMenu(Loc.T(galaxy.Name).ToUpperInvariant(), 272f, true);
            menu.AddItem(Loc.T("Focus galaxy"), () =>
            {
                UiAudio.Instance?.PlayClick();
                FocusGalaxy(galaxy);
                // Clearing _openMenu after an action marks that no menu is open any more.
                _openMenu = null;
            });
            var nucleus = NucleusDef(galaxy);
            if (nucleus != null)
                menu.AddItem(Loc.T("Zoom to central black hole"), () =>
                {
                    UiAudio.Instance?.PlayClick();
                    FocusNucleus(nucleus);
                    _openMenu = null;
                });
            menu.AddSeparator();
            menu.AddDisabledNote(galaxy.KindGalaxyLabel);
            // The group line appears only when the galaxy has a group.
            if (galaxy.Group is { } group)
                menu.AddDisabledNote(group);
            // "Distance: 0 ly" for the galaxy you stand in reads as broken, not close.
            menu.AddDisabledNote(galaxy.Id == "milky-way"
                ? Loc.F("Center: {0} away", FormatLightYears(galaxy.DistanceLightYears))
                : Loc.F("Distance: {0}", FormatLightYears(galaxy.DistanceLightYears)));
            menu.AddDisabledNote(Loc.F("Diameter: {0}", FormatLightYears(galaxy.DiameterLightYears)));
            // A galaxy with a mass gets an estimated or measured note. A known galaxy with no mass
            // gets "none found", and an unknown galaxy gets no black hole line.
            if (galaxy.CentralBlackHoleSolarMasses is double holeMass)
                menu.AddDisabledNote(galaxy.BlackHoleIsEstimated
                    ? Loc.F("Central black hole: about {0} (estimated)", FormatSolarMasses(holeMass))
                    : Loc.F("Central black hole: {0}", FormatSolarMasses(holeMass)));
            else if (galaxy.IsKnown)
                menu.AddDisabledNote(Loc.T("No central black hole found"));
            menu.AddDisabledNote(Loc.T("Map landmark · no navigation target"));
            // The menu frees itself when it closes, so no other code has to dispose of it.
            menu.CloseRequested += () => menu.QueueFree();
            // screenPos is local to the host, so the host's screen position is added to give the
            // popup's global origin.
            Vector2 originGlobal = _host.GetScreenPosition() + screenPos;
            menu.PopupAt(_host, originGlobal);
            _openMenu = menu;
        }

        // Delegates to the core formatter.
        static string FormatLightYears(double lightYears) =>
            InterstellarReadout.FormatMapLightYears(lightYears);

        /// <summary>
        /// Examples: 4.3e6 gives "4.3 million Suns", 4e6 gives "4 million Suns" because "0.#" drops
        /// a zero decimal, 6.5e9 gives "6.5 billion Suns", and 500000 gives "500,000 Suns".
        /// Separators follow the current culture.
        /// </summary>
        static string FormatSolarMasses(double masses)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            if (masses >= 1e9)
                return Loc.F("{0} billion Suns", (masses / 1e9).ToString("0.#", culture));
            if (masses >= 1e6)
                return Loc.F("{0} million Suns", (masses / 1e6).ToString("0.#", culture));
            return Loc.F("{0} Suns", masses.ToString("N0", culture));
        }

        void OpenNucleusActionMenu(StarSystemDef nucleus, Vector2 screenPos)
        {
            var menu = new OverlayActionMenu(Loc.T(nucleus.Name).ToUpperInvariant(), 272f, true);
            menu.AddItem(Loc.T("Zoom in"), () =>
            {
                UiAudio.Instance?.PlayClick();
                FocusNucleus(nucleus);
                _openMenu = null;
            });
            menu.AddItem(Loc.T("Info"), () =>
            {
                UiAudio.Instance?.PlayClick();
                // Info shows the brightest member of the nucleus's system, not a barycenter.
                _infoPanel = BodyInfoPanel.Show(StarBodyForInfo(nucleus), _host, null, null);
                _openMenu = null;
            });
            menu.AddSeparator();
            menu.AddDisabledNote(Loc.F("Supermassive black hole: {0}", FormatSolarMasses(nucleus.Star.MassSolar)));
            menu.AddDisabledNote(Loc.F("Distance: {0}", FormatLightYears(nucleus.DistanceFromSolLightYears)));
            menu.CloseRequested += () => menu.QueueFree();
            Vector2 originGlobal = _host.GetScreenPosition() + screenPos;
            menu.PopupAt(_host, originGlobal);
            _openMenu = menu;
        }

        /// <summary>Zoom scales with the cube root of the hole's mass against
        /// Sgr A*, capped so the nucleus preview still fits.</summary>
        void FocusNucleus(StarSystemDef nucleus)
        {
            ReleaseRemoteCamera();
            if (World?.ActiveVessel == null) return;
            // The camera system is rebased before the anchors and pan offset are set against the
            // active frame.
            RebaseCameraSystem(World.EvalTime);
            _galaxyZoomAnchor = null;
            _starZoomAnchor = nucleus;
            // The camera stays locked to the active vessel's primary, and the pan offset moves the
            // view onto the nucleus from there.
            _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
            _lockVesselId = null;
            _panOffset = GalacticPositionInActiveFrame(nucleus.PositionLightYears);
            _cameraAngle = 0;
            _rotationEngaged = false;
            // A mass of 8 times Sgr A* gives a scale of 2. The floor of 1 solar mass keeps the
            // cube root off zero and negative masses. The result is raised to at least
            // CosmicQueryPadding and then capped by the preview fit.
            double massScale = Math.Cbrt(Math.Max(nucleus.Star.MassSolar, 1) / SagittariusAStarSolarMasses);
            double previewFit = 0.000056 * NucleusPreviewScale(nucleus);
            _metresPerPixel = AstronomicalUnits.LightYearsToMetres(
                Math.Min(NucleusFocusLightYearsPerPixel * Math.Max(massScale, CosmicQueryPadding), previewFit));
            RequestRedraw();
        }

        void FocusGalaxy(GalaxyDef galaxy)
        {
            ReleaseRemoteCamera();
            if (World?.ActiveVessel == null) return;
            RebaseCameraSystem(World.EvalTime);
            // Focusing the Milky Way clears the galaxy anchor, and any other galaxy becomes the
            // anchor.
            _galaxyZoomAnchor = galaxy.Id == "milky-way" ? null : galaxy;
            _starZoomAnchor = null;
            _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
            _lockVesselId = null;
            _panOffset = GalacticPositionInActiveFrame(galaxy.PositionLightYears);
            _cameraAngle = 0;
            _rotationEngaged = false;
            // The shorter viewport side is passed so that the galaxy's diameter fits both axes.
            var size = _host.GetViewportRect().Size;
            double lightYearsPerPixel = GalacticMapScale.FocusedGalaxyLightYearsPerPixel(
                galaxy.DiameterLightYears, Math.Min(size.X, size.Y));
            _metresPerPixel = AstronomicalUnits.LightYearsToMetres(lightYearsPerPixel);
            RequestRedraw();
        }

        /// <summary>Opens the action sheet for a body of a nearby but
        /// not-active star.</summary>
        TapActionSheet OpenRemoteBodyActionMenu(
            StarSystemDef star, CelestialBody body, Vector2 screenPos)
        {
            // The sheet key "body:{star}/{body}" identifies this body within this star.
            var sheet = OpenTapSheet(Loc.T(body.DisplayName), screenPos, $"body:{star.Id}/{body.Id}");
            // The distance is measured from the active galactic position to the star, in light
            // years.
            double distance = (star.PositionLightYears - ActiveGalacticPositionLightYears()).Length;
            // A body with a parent is described by what it orbits, and a parentless body as the
            // star's centre.
            sheet.AddNote(body.Parent is { } parent
                ? Loc.F("Orbits {0}, {1} away.", Loc.T(parent.DisplayName), FormatLightYears(distance))
                : Loc.F("The center of {0}, {1} away.", StarLabel(star), FormatLightYears(distance)));
            var chosen = PresentedStellarTarget;
            // The last argument marks whether this exact body is already the presented stellar
            // target.
            AddStellarNavigationActions(sheet, star, body.Id, Loc.T(body.DisplayName),
                chosen?.StarSystemId == star.Id && chosen.ObjectId == body.Id);
            sheet.AddAction(Loc.T("FOCUS"), () => FocusRemoteBody(star, body));
            // The preview system is handed to the panel only when this star is the one being
            // previewed.
            sheet.AddAction(Loc.T("INFO"), () => _infoPanel = BodyInfoPanel.Show(body,
                _host.GetParent() ?? _host,
                ReferenceEquals(_remotePreviewStar, star) ? _remotePreviewSystem : null,
                World));
            sheet.SetActionColumns(3);
            return sheet;
        }

        void FocusRemoteBody(StarSystemDef star, CelestialBody body)
        {
            if (World?.ActiveVessel == null) return;
            var system = StarSystemForInfo(star);
            double time = World.EvalTime;
            // The body's offset is taken from the system's central body at the current evaluation
            // time.
            var offset = body.PositionAtTime(time, null) - system.Sun.PositionAtTime(time, null);
            PresentAt(star.PositionLightYears, offset, BodyFocusMetresPerPixel(system, body), 0);
            HoldRemoteSystem(star, system);
            _starZoomAnchor = star;
            _rotationEngaged = false;
        }

        /// <summary>Fits the body and its moons' orbits into the screen's
        /// shorter side less a margin, but never into fewer than 200px.</summary>
        double BodyFocusMetresPerPixel(SolarSystem system, CelestialBody body)
        {
            // The extent starts at 1.5 body radii and grows to cover each direct moon with an
            // orbit, by its orbit reach plus its radius, with 10% margin.
            double extent = body.Radius * 1.5;
            foreach (var moon in system.Bodies)
                if (moon.Parent == body && moon.Orbit is { } o)
                    extent = Math.Max(extent, (OrbitReach(o) + moon.Radius) * 1.1);
            var size = _host.GetViewportRect().Size;
            // Example: body radius 1,000 km and one moon with a 10,000 km reach and a 100 km
            // radius give an extent of 11,110 km. If the visible side falls to the 200 px floor,
            // the scale is 11,110 km / 100 px = 111.1 km per pixel. The extent spans half the
            // side, from the centre outwards.
            double visible = Math.Max(Math.Min(size.X, size.Y) - NebulaNamedStarMinimumRadiusPx, 200);
            return extent / (visible * 0.5);
        }

        void OpenVesselActionMenu(string vesselId, Vector2 screenPos)
        {
            var vessel = World.ById(vesselId);
            StarSystemDef elsewhere = null;
            bool escorted = false;
            // The vessel is looked up in the live world first, then among formation craft, which
            // are treated as escorted, and last in the archive.
            if (vessel == null)
            {
                var escort = World.FormationVesselById(vesselId, out _);
                if (escort != null) { vessel = escort; escorted = true; }
            }
            if (vessel == null)
            {
                vessel = World.ArchivedVesselById(vesselId, out string systemId);
                if (vessel == null) return;
                // An archived craft's star is the preview star when the ids match, and the catalog
                // entry otherwise. If the catalog has no entry, elsewhere stays null and no
                // location or navigation is shown.
                elsewhere = _remotePreviewStar?.Id == systemId
                    ? _remotePreviewStar
                    : GalacticCatalog.Default.TryById(systemId);
            }
            // Any open tap card is closed before the vessel sheet opens.
            CloseTapCard();
            // Escorted craft get the between-stars location and deep-space navigation. Archived
            // craft get their star's location and stellar navigation to their primary body. Live
            // craft get neither. Switch and delete use the requested handlers when they are set,
            // and the local switch or confirm dialog otherwise.
            var sheet = VesselTapMenu.Open(_host.GetParent() ?? _host, World, FrontendHost.Current?.Session, vessel, new VesselTapMenu.Hooks
            {
                Location = escorted ? WaitingVesselLocation(vessel)
                    : elsewhere == null ? null : ArchivedVesselLocation(vessel, elsewhere),
                NavigationActions = escorted
                    ? sheet => AddDeepSpaceNavigationActions(sheet, vessel)
                    : elsewhere == null ? null
                    : sheet =>
                    {
                        var chosen = PresentedStellarTarget;
                        AddStellarNavigationActions(sheet, elsewhere, vessel.PrimaryBody.Id,
                            Loc.T(vessel.PrimaryBody.DisplayName),
                            chosen?.StarSystemId == elsewhere.Id && chosen.ObjectId == vessel.PrimaryBody.Id);
                    },
                SwitchRefusal = null,
                SwitchTo = v => { if (SwitchVesselRequested != null) SwitchVesselRequested(v); else SwitchToVessel(v.Id); RequestRedraw(); },
                EditAppearance = OpenVesselAppearanceDialog,
                Delete = v =>
                {
                    if (DeleteVesselRequested != null) DeleteVesselRequested(v);
                    else ConfirmDeleteVessel(v);
                },
                DeletesFlownCraft = DeleteVesselRequested != null,
                ShowInfo = v => _infoPanel = BodyInfoPanel.ShowAsteroid(v, World, _host.GetParent() ?? _host),
                Spectate = SpectateRequested,
                StopSpectating = StopSpectatingRequested,
                WatchCraft = WatchCraftRequested == null ? null
                    : v => { bool opened = WatchCraftRequested(v); RequestRedraw(); return opened; },
                NavigationChanged = RequestRedraw,
            }, _host.GetGlobalTransformWithCanvas() * screenPos);
            sheet.Card.PlaceBeside(
                _host.GetGlobalTransformWithCanvas() * screenPos,
                TapCardAnchor(screenPos));
            // The sheet is tracked under "vessel:" plus the id, so the same vessel maps to the
            // same sheet.
            TrackTapSheet(sheet, "vessel:" + vessel.Id, vessel.Id, screenPos);
        }

        string WaitingVesselLocation(Vessel vessel)
        {
            // The distance and relative figures are shown only when live vessels exist and the
            // resolver finds the craft relative to the active vessel. The length of the second out
            // value is formatted as a speed.
            if (World.Vessels.Count > 0
                && InterstellarFlightResolver.TryRelativeTarget(World, World.ActiveVessel, vessel.Id,
                    out var offset, out var relativePosition, out _))
                return Loc.F("Between stars · {0} away · {1} relative",
                    InterstellarReadout.FormatDistanceMetres(offset.Length),
                    InterstellarReadout.FormatSpeed(relativePosition.Length));
            return Loc.T("Waiting between stars");
        }

        /// <summary>Navigation to a craft waiting between stars; only offered
        /// while the active vessel is itself between stars.</summary>
        void AddDeepSpaceNavigationActions(TapActionSheet sheet, Vessel vessel)
        {
            // For the current target, the only action offered is to stop navigating.
            if (World.NavTargetVesselId == vessel.Id)
            {
                sheet.AddAction(Loc.T("STOP NAVIGATING"),
                    () => { World.SetNavTargetVessel(null); RequestRedraw(); });
                return;
            }
            // NAVIGATE is still added when not allowed, but disabled, with a note saying why.
            bool allowed = World.Vessels.Count > 0 && World.Galaxy.IsInterstellar(World.ActiveVesselId);
            sheet.AddAction(Loc.T("NAVIGATE"), () =>
            {
                // The target readout opens only when setting the target succeeds, but the map
                // redraws either way.
                if (World.TrySetNavTargetVessel(vessel.Id)) NavigationUiRequests.ShowTarget(World);
                RequestRedraw();
            }, allowed, false,
                allowed ? Loc.T("Set it as your navigation target.")
                    : Loc.T("Leave the star first: it is met between stars."));
        }

        string ArchivedVesselLocation(Vessel vessel, StarSystemDef star)
        {
            var position = RemoteVesselPosition(vessel, World.EvalTime);
            // The altitude treats the returned position as measured from the primary's centre,
            // minus the primary's radius.
            double altitude = position.Length - vessel.PrimaryBody.Radius;
            return Loc.F("{0} · altitude {1} · {2}", Loc.T(vessel.PrimaryBody.DisplayName),
                TelemetryPanel.FormatLength(altitude), StarLabel(star));
        }

        void SwitchToVessel(string vesselId)
        {
            // A craft absent from the live world is switched to from the archive.
            var switched = World.ById(vesselId) != null
                ? World.TrySetActiveVessel(vesselId)
                : World.SwitchToArchivedVessel(vesselId);
            // A failed switch neither saves the world nor redraws.
            if (!switched) return;
            PersistentWorldChanged?.Invoke();
            RequestRedraw();
        }

        void OpenVesselAppearanceDialog(Vessel vessel) =>
            VesselAppearanceDialog.Open(_host, vessel, () =>
            {
                // On save, the appearance is shared with the session when there is one, and then
                // the world is persisted.
                FrontendHost.Current?.Session?.ShareAppearance(vessel);
                PersistentWorldChanged?.Invoke();   // it saves
                RequestRedraw();
            }, ClearSelectedVesselOrbitLine);

        /// <summary>Drops the selected vessel's orbit line.</summary>
        void ClearSelectedVesselOrbitLine()
        {
            if (_selectedVesselId == null) return;
            _selectedVesselId = null;
            RequestRedraw();
        }

        void ConfirmDeleteVessel(Vessel vessel)
        {
            UiModal.Confirm(_host, Loc.T("Delete vessel"),
                    Loc.F("Delete \"{0}\"?\nThis removes it from the world permanently.", vessel.Name),
                    Loc.T("DELETE"),
                    () =>
                    {
                        // The active vessel is never deleted from here.
                        if (World.ActiveVesselId == vessel.Id) return;
                        // The world is persisted only when the deletion succeeded.
                        if (VesselDeletion.DeleteAnywhere(World, vessel.Id))
                            PersistentWorldChanged?.Invoke();
                    }, true)
                .Closing += () =>
                {
                    // This runs on every close, confirmed or cancelled, so the orbit line
                    // selection is always cleared.
                    RequestRedraw();
                    ClearSelectedVesselOrbitLine();
                };
        }

        /// The rails elements, but only while they orbit the vessel's current
        /// primary with that body's current mu; otherwise null.
        KeplerianElements CurrentRailsElements(Vessel vessel) =>
            vessel.Rails is { Parent: var parent } rails
            && parent == vessel.PrimaryBody
            && rails.Elements.Mu == World.EffectiveMu(vessel.PrimaryBody)
                ? rails.Elements : null;

        void DrawTransferTrajectory(BodyInterceptPrediction intercept, Func<Vec2D, Vector2> toScreen)
        {
            var transfer = intercept.TransferOrbit;
            if (transfer == null || !transfer.IsDrawable) return;
            // The transfer is sampled at 256 points, from its anomaly at epoch to the arrival
            // anomaly, with no offset.
            List<Vector2> points = ScreenSamplesForOrbit(transfer, transfer.TrueAnomalyAtEpoch,
                intercept.TransferArrivalTrueAnomaly, Vec2D.Zero, toScreen, 256);
            if (points.Count < 2) return;
            NavPathPolyline(NavMarkerSlot.TransferTrajectory, points, 1f, NavTargetColor);
        }

        void DrawPlannedTransferChain(BodyInterceptPrediction intercept, CelestialBody primary,
            KeplerianElements vesselOrbit, double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen)
        {
            string targetId = World.Transfer?.TargetBodyId;
            var target = targetId == null ? null : World.SolarSystem.TryById(targetId);
            if (target == null) return;
            var postBurn = PostBurnOrbit(intercept, primary, vesselOrbit);
            ulong frame = Godot.Engine.GetProcessFrames();
            // The legs are rebuilt at once for a new intercept, a new primary or no post-burn
            // orbit. When only the orbit geometry has drifted, they are rebuilt only after 6 or
            // more frames, which throttles rebuilding while the orbit changes.
            if (intercept != _plannedLegsFor || primary != _plannedLegsPrimary || postBurn == null
                || !TransferPlanner.OrbitGeometryMatches(_plannedLegsOrbit, postBurn)
                    && frame - _plannedLegsBuiltFrame >= 6)
            {
                _plannedLegHits.Clear();
                _plannedLegsFor = intercept;
                _plannedLegsPrimary = primary;
                _plannedLegsOrbit = postBurn;
                _plannedLegsBuiltFrame = frame;
                if (postBurn != null)
                {
                    // The target may be promoted to another body, and the legs are built and
                    // trimmed against that encounter body.
                    var encounterBody = NavTargetSoiEntry.PromoteTarget(target, primary);
                    BuildOrbitLegHits(_plannedLegHits, postBurn, primary, intercept.BurnTime, 6, encounterBody, false);
                    EndPlannedChainAtEncounter(_plannedLegHits, encounterBody, intercept.BurnTime, intercept.EncounterTime);
                }
            }
            var primaryPosition = primary.PositionAtTime(evalTime, World.BodyMotion);
            foreach (var leg in _plannedLegHits)
            {
                if (!leg.Elements.IsDrawable) continue;
                bool ownPrimary = leg.Primary == primary;
                // Legs around the primary fade with zoom against its sphere of influence, and legs
                // around other bodies fade through the ancestor check.
                float alpha = ownPrimary
                    ? VesselOrbitZoomFade(leg.Elements, pxPerM, primary.SoiRadius)
                    : AncestorLegSoiFade(leg.Primary, primary, evalTime, pxPerM, toScreen);
                if (alpha <= 0f) continue;
                // Legs around another body are shifted by that body's position relative to the
                // primary, so that every leg draws in the primary's frame.
                var offset = ownPrimary ? Vec2D.Zero
                    : leg.Primary.PositionAtTime(evalTime, World.BodyMotion) - primaryPosition;
                List<Vector2> points = ScreenSamplesForLeg(leg, offset, toScreen);
                if (points.Count >= 2)
                    NavPathPolyline(NavMarkerSlot.TransferTrajectory, points, alpha, NavTargetColor);
            }
        }

        static void EndPlannedChainAtEncounter(List<OrbitLegHit> legs, CelestialBody target,
            double burnTime, double encounterTime)
        {
            // The encounter time must be finite and after the burn. The negated comparison also
            // stops on a NaN burn time.
            if (!double.IsFinite(encounterTime) || !(encounterTime > burnTime)) return;
            // If some leg already orbits the target, the chain already ends there and is left as
            // it is.
            foreach (var leg in legs)
                if (leg.Primary == target) return;
            // Example: legs starting at 100, 400 and 900 with the encounter at 600. Leg 0 is
            // skipped because leg 1 starts by 600. Leg 1 is cut at its state 200 s past its epoch,
            // and leg 2 is removed.
            for (int i = 0; i < legs.Count; i++)
            {
                var leg = legs[i];
                // An encounter before the chosen leg's epoch leaves the chain unchanged.
                if (encounterTime < leg.EpochEvalTime) return;
                if (i + 1 < legs.Count && encounterTime >= legs[i + 1].EpochEvalTime) continue;
                // A leg ending in impact is left whole.
                if (leg.EndsInImpact) return;
                Vec2D position = OrbitSolver.StateAtTime(leg.Elements, encounterTime - leg.EpochEvalTime).Position;
                // A zero or NaN position leaves the chain unchanged, since no anomaly can be found
                // from it.
                if (!(position.LengthSquared > 0)) return;
                legs[i] = new OrbitLegHit
                {
                    Elements = leg.Elements,
                    Primary = leg.Primary,
                    FromTheta = leg.FromTheta,
                    ToTheta = OrbitSolver.TrueAnomalyAt(leg.Elements, position),
                    EpochEvalTime = leg.EpochEvalTime,
                };
                // Every leg after the cut one is dropped, so the chain ends at the encounter.
                legs.RemoveRange(i + 1, legs.Count - i - 1);
                return;
            }
        }
    }
}
