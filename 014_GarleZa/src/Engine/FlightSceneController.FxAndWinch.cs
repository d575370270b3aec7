using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine
{
    /// <summary>
    /// One flight controller, owned by <see cref="FlightScene"/>.
    /// </summary>
    internal sealed partial class FlightSceneController
    {
        /// <summary>
        /// This decides whether the re-entry effect trailing the vessel could reach into the
        /// viewport. It is always false while the world layer is hidden or the body has no
        /// atmosphere.
        /// </summary>
        private bool EntryFxVisible(Vessel vessel)
        {
            if (WorldLayerHidden || vessel.PrimaryBody.Atmosphere == null) return false;
            double radius = VesselRuntimePhysics.BoundingRadius(vessel);
            EntryFxConfig fx = vessel.PrimaryBody.Atmosphere.EntryFx;
            // The reach scales with the atmosphere's strength multiplier and with a base length
            // that grows with the vessel's bounding radius.
            double reach = EntryFxGeometry.MaximumReach(
                2800d * fx.StrengthMultiplier,
                EntryFxModel.BaseLengthMultiplier(radius) * fx.LengthMultiplier);
            // The precise double origin is used here to place the vessel relative to the camera.
            Vec2D screen = VesselVisualPositionP(vessel) - _worldOriginPrecise - new Vec2D(_camera.Position.X, _camera.Position.Y);
            Vector2 viewport = _host.GetViewportRect().Size;
            // The effect extends opposite to the velocity, that is, behind the direction of
            // travel.
            return EntryFxVisibility.IntersectsView(
                screen, -vessel.State.Velocity.Normalized() * reach, radius,
                _camera.Rotation, viewport.X, viewport.Y, _effectiveZoom);
        }
    /// <summary>Plays the cue for a laser pulse, or for a beam's charge and fire.</summary>
    private static void PlayWeaponSound(LaserBoltVisual.WeaponSound sound, double loudness)
        {
            UiAudio a = UiAudio.Instance;
            switch (sound)
            {
                case LaserBoltVisual.WeaponSound.Pulse:
                    a?.PlayLaserShot(loudness);
                    break;
                case LaserBoltVisual.WeaponSound.BeamCharge:
                    a?.PlayWaveCharge(loudness);
                    break;
                case LaserBoltVisual.WeaponSound.BeamFire:
                    a?.PlayWaveFire(loudness);
                    break;
            }
        }

    /// <summary>Steps the laser bolts by the sim time elapsed since their last step.</summary>
    private void StepLaserBolts()
    {
        double time = _world.SimTime;
        // NaN marks that there was no earlier step, so the first step gets a zero interval instead
        // of the whole sim time.
        double interval = double.IsNaN(_laserBoltsSimTime) ? 0d : time - _laserBoltsSimTime;
        _laserBoltsSimTime = time;
        _laserBolts.Step(_world, _sceneFrameBody, _worldOrigin, _effectiveZoom, interval);
    }

            /// <summary>
        /// Stage a stock material-mask body, given water, in a distant orbit around the stock sun.
        /// </summary>
        public void DevWaterMaterialBody(string bodyId)
        {
            ValidateWaterProbeStep(0);
            BodyDef source = null; BodyDef star = null;
            // A single pass finds both bodies. If an id appeared twice, the later entry would win.
            foreach (BodyDef def in SolarSystem.DefaultCatalog()) { if (def.Id == bodyId) source = def; if (def.Id == "sun") star = def; }
            // The body must have material-mask terrain and the catalog must contain "sun",
            // otherwise the call throws.
            if (source?.Terrain is not { MaterialMask: not null } || star == null) throw new ArgumentException("Expected a stock material-mask body.", nameof(bodyId));
            // The stock body is copied with its parent changed to the sun and a 1e11 orbit. Its
            // water depth is capped at its own radius.
            SolarSystem system = SolarSystem.FromCatalog(new[] { star, source with {
                ParentId = star.Id, Orbit = new BodyOrbitDef(1e11, 1e11, 0, 0),
                Water = new WaterDef { SurfaceColor = 0xFF3182AE, DeepColor = 0xFF183757, MaxDepth = source.Radius, WaveAmplitudeMetres = 0.3 } } });
            StageWaterMaterialWorld(system, bodyId);
        }

        public void DevWaterMaterialWorld() => CreateWaterMaterialWorld(false);
        public void DevWaterMappedMaterialWorld() => CreateWaterMaterialWorld(true);


        /// <summary>
        /// Stage a dry probe body with a shallow sea and one free cave track below its surface.
        /// </summary>
        public void DevWaterTrackWorld()
        {
            ValidateWaterProbeStep(0);
            double[] clearTerrain = new double[64]; System.Array.Fill(clearTerrain, 100);
            double[] floor = new double[9]; double[] roof = new double[9];
            System.Array.Fill(floor, 60); System.Array.Fill(roof, 80);
            SolarSystem probe = SolarSystem.FromCatalog(new[] {
                new BodyDef { Id = "sun", Name = "Probe star", Radius = 1000, SurfaceGravity = 9.8 },
                new BodyDef { Id = "water_probe", Name = "Dry cave water probe", Radius = 1000, SurfaceGravity = 9.8, ParentId = "sun", Orbit = new BodyOrbitDef(1e7, 1e7, 0, 0),
                    Water = new WaterDef { SeaLevelFraction = 0.05, SurfaceColor = 0xFF3182AE, DeepColor = 0xFF183757, WaveAmplitudeMetres = 0.3 },
                    Terrain = new TerrainDef { Kind = "sampledRadial", DetailAmplitude = 0, HeightSamplesMetres = clearTerrain,
                        FreeTracks = new[] { new FreeTrackDef { Id = 1, ThetaStartRad = -Math.PI / 2 - 0.04, ThetaStepRad = 0.01,
                            FloorHeightsMetres = floor, RoofHeightsMetres = roof } } } }});
            StageWaterMaterialWorld(probe, "water_probe");
        }

        private void CreateWaterMaterialWorld(bool mapped)
        {
            ValidateWaterProbeStep(0);
            // A 105 m water disc with one corner left dry, a dry pocket left of centre and a wet pocket
            // right of it.
            byte[] half = new byte[65 * 65];
            for (int z = 0; z < 65; z++)
            {
                for (int x = 0; x < 65; x++)
                {
                    Vec2D p = new((x - 32) * 4, (z - 32) * 4);
                    // The mask is 65×65 at 4 m per pixel with pixel 32 at the centre, so it covers
                    // -128..128 m. Inside 105 m, only points with X ≥ -15 and Y ≤ 30 stay dry.
                    bool liquid = p.Length < 105 && (p.X < -15 || p.Y > 30);
                    // The two pockets are applied after the disc so they override it. The dry
                    // pocket at (-50, 0) and the wet pocket at (40, 0) each have a 12 m radius.
                    if ((p - new Vec2D(-50, 0)).Length < 12) liquid = false;
                    if ((p - new Vec2D(40, 0)).Length < 12) liquid = true;
                    // Rows are z-major, and 255 marks liquid while 0 marks anything else.
                    half[z * 65 + x] = liquid ? (byte)255 : (byte)0;
                }
            }
            using var compressed = new System.IO.MemoryStream();
            using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true))
                zlib.Write(half);
            byte[] contourBytes = new byte[16 * 16];
            // The left 8 of each row's 16 columns are liquid and the right half is empty. The
            // contour is only used when mapped is true.
            for (int z = 0; z < 16; z++) for (int x = 0; x < 8; x++) contourBytes[z * 16 + x] = 255;
            WaterMapDef contour = mapped ? new WaterMap2D(16, 16, 1, contourBytes, "linear").ToDef() : null;
            var terrainSamples = new double[64]; if (mapped) System.Array.Fill(terrainSamples, 0);
            var probe = SolarSystem.FromCatalog(new[] {
                new BodyDef { Id = "sun", Name = "Probe star", Radius = 1000, SurfaceGravity = 9.8 },
                new BodyDef { Id = "water_probe", Name = "Material water probe", Radius = 100, SurfaceGravity = 9.8, ParentId = "sun", Orbit = new BodyOrbitDef(1e7, 1e7, 0, 0),
                    Water = new WaterDef { SurfaceColor = 0xFF3182AE, DeepColor = 0xFF183757, MaxDepth = 100, WaveAmplitudeMetres = 0.3, Map = contour, CoastWidthMetres = 5 },
                    Terrain = new TerrainDef { Kind = "sampledRadial", DetailAmplitude = 0, HeightSamplesMetres = terrainSamples,
                        MaterialMask = new MaterialMaskDef { Width = 65, Height = 65, MetresPerPixel = 4,
                            OriginPixelX = 32, OriginPixelY = 32, DensityDeflateBase64 = Convert.ToBase64String(compressed.ToArray()) } } } });
            StageWaterMaterialWorld(probe, "water_probe");
        }

        private void StageWaterMaterialWorld(SolarSystem system, string bodyId)
        {
            CelestialBody body = system.ById(bodyId);
            // The vessel starts 20 m above the highest surface point, straight down the negative Y
            // axis at angle -π/2.
            var vessel = new Vessel("material_probe", body, new VesselState { Position = new Vec2D(0, -body.MaxSurfaceRadius - 20) },
                DefaultStarterBlueprint());
            // The handoff must be staged before the reload so the reloaded scene starts from this
            // world.
            DebugHandoff.StageRelaunch(new WorldState(system, new List<Vessel> { vessel }, vessel.Id));
            _host.GetTree().ReloadCurrentScene();
        }

        /// <summary>Top-down viewport pixels (as <c>DevScreenPoint</c> uses) -> the water probe's surface
        /// depth, ground clearance and material state at that exact world point.</summary>
        public Godot.Collections.Dictionary DevWaterScreenPoint(double screenX, double screenY)
        {
            ValidateWaterProbeStep(0);
            // The inverse canvas transform turns viewport pixels into world-root local units.
            // Adding the world origin gives a position whose angle and length are taken from the
            // body centre below.
            Vector2 local = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse() * new Vector2((float)screenX, (float)screenY);
            Vec2D position = _worldOrigin + new Vec2D(local.X, local.Y);
            CelestialBody body = _activeVessel.PrimaryBody;
            Water water = body.Water!;
            double angle = Math.Atan2(position.Y, position.X);
            double depth = water.SurfaceRadiusAt(body.Radius, angle, _world.EvalTime) - position.Length;
            double ground = position.Length - body.Radius - body.Terrain.HeightAt(angle, 0);
            bool solid = body.IsSolidRockAt(angle, position.Length);
            // A point counts as liquid only when it lies below the wave surface and outside rock.
            return new Godot.Collections.Dictionary { ["seaDepth"] = depth, ["groundClearance"] = ground, ["solid"] = solid, ["liquid"] = depth > 0 && !solid };
        }

        /// <summary>Drop a 16 m hull at the first angle where the water is deeper than 1 km, advance to the
        /// end of the local wave period and return the geometry snapshot there.</summary>
        public Godot.Collections.Dictionary DevWaterWideHull(double pixelsPerMetre)
        {
            CelestialBody body = _activeVessel.PrimaryBody;
            Water water = body.Water!;
            const int Steps = 2048;
            double angle = -Math.PI / 2;
            bool found = false;
            for (int step = 0; step < Steps; step++)
            {
                // The scan runs 2048 evenly spaced angles starting at -π/2 (about 0.0031 rad
                // apart) and keeps the first angle deeper than 1000 m.
                angle = -Math.PI / 2 + step * 2 * Math.PI / Steps;
                double depth = water.Map is { } map
                    ? map.DistanceAtAngle(angle)
                    : water.SeaLevel - body.Terrain.HeightAt(angle, 0);
                if (depth > 1000)
                {
                    found = true;
                    break;
                }
            }
            // A body with no angle deeper than 1000 m cannot take the hull probe.
            if (!found) throw new InvalidOperationException("This body has no deep ocean for the hull probe.");
            // The vessel is dropped first, and only then is its blueprint replaced by a single 16
            // m × 0.2 m truss.
            DevWaterDrop(angle, 0.2, 0, pixelsPerMetre);
            _activeVessel.SetBlueprint(new GridBlueprint
            {
                Name = "Water boundary probe", Parts = new[] { new GridPart { InstanceId = "water_probe", CatalogId = "truss", WidthMetres = 16, HeightMetres = 0.2 } }
            }, true);
            // This advances by the rest of the local wave cycle, (1 - phase / 2π) × period. For
            // example, phase π/2 with an 8 s period waits 8 × 0.75 = 6 s.
            DevWaterTime(water.WavePeriodSeconds * (1 - water.WavePhaseAt(angle, body.Radius + water.SeaLevel, _world.EpochSimTime) / (2 * Math.PI)));
            return DevWaterGeometrySnapshot();
        }

        public Godot.Collections.Dictionary DevWaterGeometrySnapshot()
        {
            ValidateWaterProbeStep(0);
            Vessel vessel = _activeVessel;
            CelestialBody body = vessel.PrimaryBody;
            Water water = body.Water!;
            WaterDisplacement.Result hydro = WaterDisplacement.Measure(vessel, _world.EvalTime);
            var polygons = VesselCollisionGeometry.BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);
            int corners = 0, wet = 0;
            foreach (var polygon in polygons)
                foreach (Vec2D p in polygon.Vertices)
                {
                    // Vertices are counted per polygon, so a vertex shared by two polygons is
                    // counted twice.
                    corners++;
                    double angle = Math.Atan2(p.Y, p.X);
                    // The material mask decides solidity when the body has one; otherwise the
                    // radial terrain height does.
                    bool solid = body.MaterialField?.BaseMask != null ? body.MaterialField.IsSolidAt(p)
                        : p.Length <= body.Radius + body.Terrain.HeightAt(angle, 0);
                    if (p.Length < water.SurfaceRadiusAt(body.Radius, angle, _world.EvalTime) && !solid) wet++;
                }
            return new Godot.Collections.Dictionary {
                ["time"] = _world.SimTime, ["area"] = hydro.Area, ["displacedMass"] = hydro.DisplacedMass,
                ["centroidX"] = hydro.CentreOffset.X, ["centroidY"] = hydro.CentreOffset.Y,
                ["corners"] = corners, ["wetCorners"] = wet, ["waveContact"] = WaterDisplacement.HasMovingSurfaceContact(vessel),
                ["sleeping"] = vessel.Sleeping };
        }

        private void SpawnWaterSplashes()
        {
            // A change of scene frame drops the splashes placed in the old frame.
            if (!ReferenceEquals(_waterSplashFrame, _sceneFrameBody)) { _waterSplashes?.Clear(); _waterSplashFrame = _sceneFrameBody; }
            // The cursor resumes after the last event read, so each splash event is handled only
            // once.
            for (int i = _waterSplashCursor.ReadFrom(_world); i < _world.SimEvents.Count; i++)
            {
                if (_world.SimEvents[i] is not WaterSplashEvent splash) continue;
                CelestialBody body = _world.SolarSystem.ById(splash.BodyId);
                Vec2D position = GarleZa.Core.Sim.ReferenceFrame.Position(splash.WorldPosition, body, _sceneFrameBody, _world.EvalTime, _world.BodyMotion);
                // Splashes farther than 60 km from the world origin are skipped, sound included.
                if ((position - _worldOrigin).Length > 60000) continue;
                if (splash.WasActive) UiAudio.Instance?.PlaySplash(splash.BodyId, splash.WorldPosition);
                // The visual is created on the first splash that needs it. Its getters read the
                // live origin and zoom on every call.
                if (_waterSplashes == null)
                {
                    _waterSplashes = new WaterSplashVisual { Name = "WaterSplashes",
                        WorldOriginGetter = () => _worldOrigin, PixelsPerMetreGetter = () => _effectiveZoom };
                    _worldRoot.AddChild(_waterSplashes);
                }
                // The splash points outward from the body centre and uses the body's water surface
                // colour.
                _waterSplashes.Emit(position, splash.WorldPosition.Normalized(), PlanetVisual.ColorFromAARRGGBB(body.Water!.SurfaceColor), splash.Strength);
            }
        }

        /// <summary>Opens the order panel of one winch's cable on its tapped reel.</summary>
        private void OpenWinchMenu(GridPart part, PartDef def, Vector2 screenPos)
        {
            // Ids are captured instead of the part so the closures below look the winch up again
            // on each call.
            string vesselId = _activeVessel.Id;
            string partId = part.InstanceId;
            Vessel owner = _activeVessel;
            // Any open flight menu or winch panel is closed first, so only one is open at a time.
            _flightActionMenu?.Close();
            _winchPanel?.Close();
            _winchPanel = new DeckContextPanel
            {
                Name = "WinchActions",
                Title = def.Name,
                Width = 236,
                Outside = DeckContextPanel.OutsidePress.Close,
            };
            ((Node)_hudRoot ?? _hudLayer).AddChild(_winchPanel);
            var menu = _winchPanel;
            // The field is cleared only if it still holds this panel, so a stale panel closing
            // later cannot null a newer one.
            menu.Closed += () => { if (ReferenceEquals(_winchPanel, menu)) _winchPanel = null; };
            // Connection is checked only once, when the panel opens. Detach keeps this enabled
            // state, while the other commands follow the readout's status.
            bool connected = WinchResolver.FindPair(_world, vesselId, partId) != null;
            var readout = new WinchReadout(
                () => WinchResolver.FindPair(_world, vesselId, partId),
                () => WinchResolver.RatedPullNewtons(owner, partId),
                PartAnchorStillValid(partId, true), menu.Close);
            menu.Body.AddChild(readout);
            if (!connected)
            {
                menu.Body.AddChild(new DeckParagraph
                {
                    Text = Loc.T("No cable attached. Place a new winch in the builder to restore its cable and end fitting."),
                    WrapWidth = 220,
                });
            }
            var keys = new GridContainer { Columns = 2, MouseFilter = Control.MouseFilterEnum.Ignore };
            keys.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
            keys.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
            menu.Body.AddChild(keys);
            DeckMenuItem reelIn = MakeCommandMenuItem(Loc.T("Reel in"), WinchCommand.ReelIn);
            DeckMenuItem payOut = MakeCommandMenuItem(Loc.T("Pay out"), WinchCommand.PayOut);
            DeckMenuItem hold = MakeCommandMenuItem(Loc.T("Hold brake"), WinchCommand.Hold);
            var detach = new DeckMenuItem
            {
                Text = Loc.T("Detach"),
                Destructive = true,
                Disabled = !connected,
                Touch = AppTheme.IsMobile,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            detach.Pressed += () => { SendWinchCommand(WinchCommand.Detach); menu.Close(); };
            keys.AddChild(detach);
            readout.StatusChanged = status =>
            {
                // Reel in and pay out are offered only while the cable is slack. Hold is offered
                // whenever there is any status at all.
#if GARLEZA_OTHER_VERSION
                reelIn.Disabled = status != WinchStatus.Slack;
                payOut.Disabled = status != WinchStatus.Slack;
#endif
                hold.Disabled = !status.HasValue;
            };
            // The panel is anchored to a zero-size rect at the tapped point.
            menu.Open(new Rect2(screenPos, Vector2.Zero));

            // A command key for this winch. Disabled follows the connection found when the panel
            // opened.
            DeckMenuItem MakeCommandMenuItem(string title, WinchCommand command)
            {
                var item = new DeckMenuItem
                {
                    Text = title,
                    Disabled = !connected,
                    Touch = AppTheme.IsMobile,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                };
                item.Pressed += () => SendWinchCommand(command);
                keys.AddChild(item);
                return item;
            }

            // Part id and action are set together so the sim reads a matching pair.
            void SendWinchCommand(WinchCommand command)
            {
                if (_sim == null) return;
                _sim.Input.WinchPartInstanceId = partId;
                _sim.Input.WinchAction = command;
            }
        }


        // ---- Polled input ----------------------------------------------------------------------------

        private static readonly StringName ActEngineToggle = "engine_toggle";
        private static readonly StringName ActMapToggle = "map_toggle";
        private static readonly StringName ActMapFindCraft = "map_find_craft";
        private static readonly StringName ActMirrorVessel = "mirror_vessel";
        private static readonly StringName ActParachute = "parachute";
        private static readonly StringName ActEvaBoard = "eva_board";
        private static readonly StringName ActEvaPlantFlag = "eva_plant_flag";
        private static readonly StringName ActEvaJump = "eva_jump";
        private static readonly StringName ActEvaRun = "eva_run";
        private static readonly StringName ActEvaSidearm = "eva_sidearm";
        private static readonly StringName ActEvaFire = "eva_fire";
        private static readonly StringName ActEvaClip = "eva_clip";
        private static readonly StringName ActFireLasers = "fire_lasers";
        private static readonly StringName ActPauseToggle = "pause_toggle";
        private static readonly StringName ActChatOpen = "chat_open";
        private static readonly StringName ActRcsDown = "rcs_down";
        private static readonly StringName ActRcsLeft = "rcs_left";
        private static readonly StringName ActRcsRight = "rcs_right";
        private static readonly StringName ActRcsToggle = "rcs_toggle";
        private static readonly StringName ActRcsUp = "rcs_up";
        private static readonly StringName ActRcsYawLeft = "rcs_yaw_left";
        private static readonly StringName ActRcsYawRight = "rcs_yaw_right";
        private static readonly StringName ActRotateLeft = "rotate_left";
        private static readonly StringName ActRotateRight = "rotate_right";
        private static readonly StringName ActJointLeft = "joint_left";
        private static readonly StringName ActJointRight = "joint_right";
        private static readonly StringName ActSasToggle = "sas_toggle";
        private static readonly StringName ActEvaBuild = "eva_build";
        private static readonly StringName ActScreenshotMode = "screenshot_mode";
        private static readonly StringName ActStage = "stage";
        private static readonly StringName ActThrottleCut = "throttle_zero";
        private static readonly StringName ActThrottleDown = "throttle_down";
        private static readonly StringName ActThrottleFull = "throttle_hard_arm";
        private static readonly StringName ActThrottleUp = "throttle_up";
        private static readonly StringName ActUiCancel = "ui_cancel";
        private static readonly StringName ActWarpDown = "warp_down";
        private static readonly StringName ActWarpUp = "warp_up";
        private static readonly StringName ActZoomIn = "zoom_in";
        private static readonly StringName ActZoomOut = "zoom_out";

        private static readonly StringName[] PolledPressActions =
        {
            ActEngineToggle, ActStage, ActParachute,

            ActEvaBoard, ActEvaJump, ActEvaSidearm, ActEvaFire, ActEvaClip,

            ActFireLasers,

            ActEvaPlantFlag,

            ActWarpUp, ActWarpDown, ActMapToggle, ActMapFindCraft, ActMirrorVessel,

            ActRcsToggle, ActSasToggle, ActEvaBuild,
        };

        private static readonly StringName SnCanvasUp = "canvas_up";
        // Ghost look: semi-transparent, untinted.
        private static readonly Color GhostModulate = new Color(1, 1, 1, 0.35f);
        private static readonly Color PadShareModulate = new Color(1, 1, 1, 0.5f);
        /// <summary>
        /// The variable is read once, at type initialisation, and only the exact value "1" enables
        /// it.
        /// </summary>
        private static readonly bool PoseDebugEnabled =
            System.Environment.GetEnvironmentVariable("RF_POSEDBG") == "1";
        private static readonly (string Label, double Duration)[] DeepSpaceProbePhases =
        {
            ("coast", 2d),
            ("burn", 4d),
            ("coast-after-burn", 10d),
            ("rcs", 12d),
            ("coast-after-rcs", 16d),
        };
        /// <summary>
        /// The {10d:0} format renders as "10".
        /// </summary>
        private static readonly string StagingAtWarpText =
            $"Staging needs time warp at {10d:0}× or slower";
        private static readonly System.Collections.Generic.IReadOnlySet<string> EvaNoErrorParts =
            new System.Collections.Generic.HashSet<string>();

        private bool RevealChatWindow(bool focus)
        {
            if (_flightDeck == null) return false;
            HudWindowManagerController windows = _flightDeck.Controller;
            bool wasShowing = windows.IsShowing("chat");
            HudWindowState state = windows.Layout.Window("chat");
            bool wasCollapsed = state != null && state.Collapsed;
            // If Reveal fails, the method returns before the saved state is touched.
            if (!windows.Reveal("chat")) return false;
            // A state is kept only when chat was hidden or collapsed. It stays null when chat was
            // already open and expanded, leaving nothing to restore.
            _chatWindowBefore = !wasShowing || wasCollapsed ? (!wasShowing, wasCollapsed) : null;
            if (focus && windows.Instrument("chat") is ChatInstrument chat) chat.FocusInput();
            return true;
        }
        private static readonly StringName[] TouchWindowActions =
        {
            "hud_window_1", "hud_window_2", "hud_window_3", "hud_window_4",
            "hud_window_5", "hud_window_6", "hud_window_7", "hud_window_8",
            "hud_window_9", "hud_window_10", "hud_window_11",
        };
        private static readonly StringName ActFreeCamera = "free_camera";
        private static readonly GuidanceStepDef LostCraftProcedure = new GuidanceStepDef
        {
            Id = "mission_craft_lost",
            Title = Loc.Mark("Rocket lost"),
            Body = Loc.Mark("This rocket can no longer complete the mission. Open RECOVERY to revert to an earlier moment or the launch."),
            Pinned = true,
        };
        /// <summary>
        /// This copies the lost-craft step and changes only its body text.
        /// </summary>
        private static readonly GuidanceStepDef LostBuiltCraftProcedure = new GuidanceStepDef(LostCraftProcedure)
        {
            Body = Loc.Mark("This rocket can no longer complete the mission. Open RECOVERY to revert to the launch or back to the builder.")
        };
        private static readonly bool MobilePlatform = OS.HasFeature("mobile");
        private static readonly StringName ActSaveOpen = "save_open";
        private static readonly StringName ActLoadOpen = "load_open";
        private void RequestFlagPlant()
        {
            _sim.Input.PlantFlagRequested = true;
            _sim.Input.PlantFlagDecalId = FlagPlanting.PlantableId(
                _world, _session, AstronautHud.RememberedFlagDecalId);
        }

        private Vec2D CurrentWorldOrigin() => _worldOrigin;

        private string SpectatingName() => SpectatingPlayerName(out _spectatingCraft);

        private bool IsMapVisible() => _mapView.Visible;
    }
}
