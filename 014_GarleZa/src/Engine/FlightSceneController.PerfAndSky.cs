/*
 * Runs the flight scene's sky, starfield, body visuals and replicated terrain, and carries out
 * `RF_PERF` script steps. `ApplyPerfScriptStep` handles one verb at a time. Most verbs set a
 * one-shot flag on the shared `_sim.Input`; some store a held value in a `_perf…` field, and
 * others call a dev helper directly. The "part" verb fills `_perfPartQueue`, which
 * `DrainPerfPartQueue` empties one entry per call. `UpdateSky` combines eased star brightness,
 * atmosphere visibility and galactic position into the starfield's visibility and alpha.
 * `SyncNeighbourVisuals` skips any body already in `_moonVisuals`, so running `SyncMoonVisuals`
 * first keeps a moon from getting two visuals. `HandleReplicatedTerrain` applies new terrain
 * events and refreshes every visual of each body they touch.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>
/// Body and starfield visuals, replicated terrain, and <c>RF_PERF</c>
/// scripting of the flight scene.
/// </summary>
internal sealed partial class FlightSceneController
{
    /// <summary>
    /// The planet layer scale: the perf override when set, else the player's
    /// resolution choice, else the platform default.
    /// </summary>
    private static double PlanetLayerScale()
    {
        // NaN means no override. Any other value is used by its magnitude, so an override of -0.5
        // gives a scale of 0.5.
        if (!double.IsNaN(PerfProbe.PlanetScaleOverride))
        {
            return Math.Abs(PerfProbe.PlanetScaleOverride);
        }

        // With no `Bootstrap` instance, or no stored choice, `choice` is null and the platform
        // default is used instead.
        var choice = Bootstrap.Instance?.Settings.PlanetResolution;
        var mode = choice ?? PlanetLayerResolution.DefaultFor(MobilePlatform);
        return PlanetLayerResolution.ScaleFor(mode);
    }

    /// <summary>
    /// An unknown verb is logged as an error and changes nothing. Verbs that set a flag on `input`
    /// act on the next simulation read of that input, not right away.
    /// </summary>
    private void ApplyPerfScriptStep(string verb, string arg)
    {
        var input = _sim.Input;
        switch (verb)
        {
            // The loop stops when `CanStepUp` turns false, leaving the commanded rate at the top
            // level.
            case "warp-max":
                // Steps up one click at a time until the top warp level.
                while (_sim.TimeWarp.CanStepUp)
                {
                    _sim.TimeWarp.StepUp();
                }
                break;
            case "engine-toggle":
                input.EngineToggle = true; break;
            case "engine-off":
                input.EngineForceOff = true; break;
            case "engine-on":
                // Unlike "engine-toggle", this only toggles when the engine is off, so repeating
                // it keeps the engine on.
                if (!_activeVessel.State.EngineOn) { input.EngineToggle = true; }
                break;
            case "engine-hammer":
                // The cast truncates toward zero, and 0 is the fallback given to `PerfNumber`.
                _perfEngineHammerPeriod = (int)PerfNumber(arg, 0);
                break;
            case "throttle": _perfHoldThrottle = PerfNumber(arg, 1.0); break;
            case "rotate": _perfHoldRotation = PerfHold(arg); break;
            case "rcs":
            {
                // `Split` always returns at least one element, so `parts[0]` exists. Without a
                // comma, the Y hold is cleared to null while X is still set.
                var parts = arg.Split(',');
                _perfHoldRcsX = PerfHold(parts[0]);
                _perfHoldRcsY = parts.Length > 1 ? PerfHold(parts[1]) : null;
                break;
            }
            case "rcs-yaw": _perfHoldRcsYaw = PerfHold(arg); break;
            case "wheel": _perfHoldWheel = PerfHold(arg); break;
            case "rcs-toggle": input.RcsToggle = true; break;
            case "sas-toggle": input.SasToggle = true; break;
            case "sas":
                // The parse ignores case. A name that fails to parse leaves `SasModeRequest`
                // untouched and logs nothing.
                if (Enum.TryParse<SasHoldMode>(arg, true, out var mode))
                {
                    input.SasModeRequest = mode;
                }
                break;
            case "stage": input.StageNextSeparator = true; break;
            case "stage-index": input.ActivateStageIndex = (int)PerfNumber(arg, 0); break;
            case "stage-auto":
                // The count given to `DevFireStages` falls back to 1.
                DevFireStages((int)PerfNumber(arg, 1));
                break;
            case "chutes": input.AdvanceParachutes = true; break;
            case "chutes-deploy": input.DeployParachutes = true; break;
            case "chutes-cut": input.CutAllParachutes = true; break;
            case "deploy-all": DevToggleAllDeployables(); break;
            case "deploy-force": DevForceAllDeployablesOpenForShot(); break;
            case "cargo-all": DevToggleCargoBays(); break;
            case "joints": DevPoseJoints(PerfNumber(arg, 0)); break;
            case "station":
                if (Enum.TryParse<StationCommand>(arg, true, out var command))
                {
                    input.StationCommand = command;
                }

                break;
            case "part":
                QueuePerfParts(arg);
                break;
            case "eva": DevExitFirstCrew(); break;
            case "board": input.BoardRequested = true; break;
            case "jump": input.JumpRequested = true; break;
            case "flag": input.PlantFlagRequested = true; break;
            case "rock-grab": input.GrabRockRequested = true; break;
            case "rock-throw": input.ThrowRockRequested = true; break;
            case "sidearm": DevDrawSidearm(); break;
            case "fire-sidearm": DevFireSidearm(); break;
            case "lights": DevCabinLightsOn(); break;
            case "program-signal": input.ProgramSignalName = arg; break;
            case "map": ToggleMapMode(); break;
            case "map-zoom":
                // Map-mode zoom given in pixels per metre. Opens the map when
                // hidden so a script can use it standalone.
                if (!_mapView.Visible) { ToggleMapMode(); }

                // The argument is a reciprocal. For example "0.01" pixels per metre becomes 100
                // metres per pixel.
                _mapView.Controller.DevSetMetresPerPixel(
                    1.0 / PerfNumber(arg, EvaFollowToleranceMetres));
                break;
            case "zoom":
                // Sets the effective camera zoom directly.
                DevSetEffectiveZoom(PerfNumber(arg, 1.0));
                break;
            case "map-galaxy":
            {
                // Galactic-map focus, arg "<target>:<zoom>". Opens the map
                // when hidden.
                var colon = arg.LastIndexOf(':');
                // A missing colon (-1) or an empty target (0) skips the step, and the map is not
                // opened.
                if (colon <= 0) { break; }

                if (!_mapView.Visible) { ToggleMapMode(); }

                // `LastIndexOf` lets the target itself contain colons. "a:b:40" focuses on "a:b"
                // at zoom 40.
                _mapView.Controller.DevFocusGalaxyAt(
                    arg[..colon],
                    PerfNumber(arg[(colon + 1)..], 80.0));
                break;
            }
            case "free-look":
            {
                // Takes "a[,b]", where a missing second value is 0.
                var parts = arg.Split(',');
                DevSetFreeLook(
                    PerfNumber(parts[0], 0.0),
                    parts.Length > 1 ? PerfNumber(parts[1], 0.0) : 0.0);
                break;
            }
            case "colliders":
                // Same debug-draw path as the hitbox debug tool.
                DevSetDebugColliders(arg != "off");

                break;
            case "hud":
                // Shows or hides the HUD so its frame cost can be measured.
                DevSetHudVisible(arg != "off");

                break;
            case "warp":
            {
                // Warp restarts from real time and climbs while the next level is still at or
                // below the target, so it lands on the highest level not above it. With levels 1,
                // 5, 10, 50 and target 20 it stops at 10.
                double target = PerfNumber(arg, 1.0);
                _sim.TimeWarp.ResetToRealTime();
                while (_sim.TimeWarp.CanStepUp && _sim.TimeWarp.Levels[_sim.TimeWarp.CommandedIndex + 1] <= target)
                {
                    _sim.TimeWarp.StepUp();
                }

                // Logs the rate actually reached, which can be lower than the requested target.
                GD.Print($"PERF warp: rate={_sim.TimeWarp.CommandedRate}");
                break;
            }
            case "warp-up":
                _sim.TimeWarp.StepUp(); break;
            case "warp-down":
                _sim.TimeWarp.StepDown(); break;
            case "pin":
            {
                // Takes up to three comma-separated values, and any missing value is 0.
                var parts = arg.Split(',');
                DevPinVessel(
                    PerfNumber(parts[0], 0.0),
                    parts.Length > 1 ? PerfNumber(parts[1], 0.0) : 0.0,
                    parts.Length > 2 ? PerfNumber(parts[2], 0.0) : 0.0);

                break;
            }
            case "unpin":
                // Clears the dev hold and the rails and wakes the vessel through the sleep
                // resolver. This is the same release sequence "drop" runs.
                _devHoldSimulation = false;
                _activeVessel.Rails = null;
                _sim.SleepResolver.WakePublic(_activeVessel);
                break;
            case "drop":
            {
                // Like pin with the second value negated, then released at once.
                var parts = arg.Split(',');
                // The first value falls back to 1000 rather than 0, and the second is negated. For
                // example "500,20" pins with (500, -20, 0), then releases it in the same step.
                DevPinVessel(
                    PerfNumber(parts[0], 1000.0),
                    -(parts.Length > 1 ? PerfNumber(parts[1], 0.0) : 0.0),
                    parts.Length > 2 ? PerfNumber(parts[2], 0.0) : 0.0);

                _devHoldSimulation = false;
                _activeVessel.Rails = null;
                _sim.SleepResolver.WakePublic(_activeVessel);
                break;
            }
            case "teleport":
            {
                var parts = arg.Split(',');
                // Takes "body[,second]", where the second field is null when absent. A non-null
                // result means the teleport was refused and the vessel was not moved.
                var failure = TeleportActive(TeleportDestination.Surface(
                    parts[0],
                    parts.Length > 1 ? parts[1] : null));

                if (failure is not null)
                {
                    GD.PushError($"PERF teleport refused: {failure}");
                }

                break;
            }
            case "teleport-orbit":
            {
                var parts = arg.Split(',');
                // Takes "body[,altitude]", with 200000 as the default. The other two `OrbitSpawn`
                // arguments are always -π/2 and false.
                var failure = TeleportActive(TeleportDestination.InOrbit(parts[0],
                    new OrbitSpawn(
                        parts.Length > 1 ? PerfNumber(parts[1], 200_000.0) : 200_000.0,
                        -Math.PI / 2.0,
                        false)));

                if (failure is not null)
                {
                    GD.PushError($"PERF teleport refused: {failure}");
                }

                break;
            }
            case "switch":
                // Switches control to the first other vessel, or with "largest"
                // to the first other vessel of at least two parts.
                for (int i = 0; i < _world.Vessels.Count; i++)
                {
                    var candidate = _world.Vessels[i];
                    if (candidate == _activeVessel)
                    {
                        continue;
                    }

                    // A vessel with no blueprint counts as zero parts, so "largest" skips it.
                    if (arg == "largest" && (candidate.Blueprint?.Parts.Count ?? 0) < 2)
                    {
                        continue;
                    }

                    SwitchToFlightVessel(candidate);
                    break;
                }

                break;
            case "infinite-fuel":
                // Turns on infinite fuel for the world and tops off the active
                // vessel's tanks.
                _world.InfiniteFuel = true;
                VesselFuel.TopOffAllTanks(_activeVessel);
                break;
            case "light-solids":
                // Lights every solid motor of the active vessel's blueprint.
                if (_activeVessel.Blueprint is not { } blueprint)
                {
                    break;
                }

                foreach (var part in blueprint.Parts)
                {
                    // Parts the catalog cannot resolve are skipped by the null-conditional access.
                    if (GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part)?.Engine is { IsSolidMotor: true })
                    {
                        _activeVessel.State.LitSolidIds.Add(part.InstanceId);
                    }
                }

                break;
            case "bomb":
            case "dock-approach":
            case "undock":
            case "fts":
            case "drill":
            case "abort":
                // These six verbs go by name to `ApplyPerfAction`.
                ApplyPerfAction(verb);
                break;
            // "wait" is listed so it does not reach the error branch. It changes no state here.
            case "wait":
                break;
            default:
                // A typo here must not look like a supported event: the soak
                // would report a clean run for an event that never fired.
                GD.PushError($"PERF unknown script verb: {verb}");
                break;
        }
    }

    /// <summary>
    /// Queues one per-instance input for each part of the active vessel that
    /// matches the filter and supports the given kind, up to the limit.
    /// </summary>
    private void QueuePerfParts(string arg)
    {
        // <kind>:<all|id=X|catalog-substring>[:limit[:value]]
        var parts = arg.Split(':');
        // The kind must always be given. It decides both which parts qualify and which
        // `ControlInput` slot the drain writes.
        var kind = parts[0];
        var filter = parts.Length > 1 ? parts[1] : "all";
        // The limit is checked before any match, so a limit of 0 or below queues nothing. For
        // example "engine:all:2" queues the first two engine parts in blueprint order.
        var limit = parts.Length > 2 ? (int)PerfNumber(parts[2], int.MaxValue) : int.MaxValue;
        if (_activeVessel.Blueprint is not { } blueprint)
        {
            return;
        }

        int queued = 0;
        foreach (var part in blueprint.Parts)
        {
            if (queued >= limit)
            {
                break;
            }

            // A filter starting "id=" compares the whole instance id exactly. Otherwise "all"
            // matches every part, and anything else is a case-sensitive substring of the catalog
            // id.
            bool matches = filter.StartsWith("id=", StringComparison.Ordinal)
                ? part.InstanceId == filter[3..]
                : filter == "all" || part.CatalogId.Contains(filter, StringComparison.Ordinal);
            if (!matches)
            {
                continue;
            }

            // An unresolved catalog entry is skipped and does not count toward the limit.
            var def = PartCatalog.Resolve(part);
            if (def is null)
            {
                continue;
            }

            // An unknown kind maps to false, so nothing is queued but the log line still reports
            // queued=0. "cargo" is judged from the part instance's own flag, not from the catalog
            // definition.
            bool capable = kind switch
            {
                "engine" => def.Engine is not null,
                "deploy" => def.Deploy is not null,
                "cargo" => part.FairingIsCargoBay,
                "wheel" => def.Wheel is not null,
                "drill" => def.Drill is not null,
                "laser" => def.Laser is not null,
                "grabber" => def.Grabber is not null,
                "joint" or "joint-target" => def.Hinge is not null || def.Piston is not null,
                "lights" => def.Crew is not null,
                "fairing" => def.Fairing is not null,
                "separator" => def.Separator is not null,
                "les" => def.LaunchEscape is not null,
                "fts" => def.FlightTermination is not null,
                "chute" or "chute-deploy" or "chute-cut" => def.Parachute is not null,
                "battery-drain" or "battery-on" => def.Battery is not null,
                "undock" => def.Docking is not null,
                "bomb" => def.Bomb is not null,
                _ => false,
            };

            if (!capable)
            {
                continue;
            }

            // The optional fourth field travels with the entry, and only "joint-target" reads it
            // when drained.
            _perfPartQueue.Enqueue((kind, part.InstanceId, parts.Length > 3 ? parts[3] : null));
            queued++;
        }

        // The log shows how many parts matched, so a filter that matched nothing is visible in the
        // run output.
        GD.Print($"PERF part queue: kind={kind} filter={filter} queued={queued}");
    }

    /// <summary>
    /// Fires the next queued per-instance input through the same
    /// <c>ControlInput</c> slot the player's tap uses, unless a tap of the
    /// same kind is still pending.
    /// </summary>
    private void DrainPerfPartQueue()
    {
        // `Peek` reads the head entry, so this method should only be called while the queue holds
        // at least one entry.
        var input = _sim.Input;
        // While the head's kind still has a tap pending, the whole queue waits, including entries
        // of other kinds behind it.
        if (TapPending(input, _perfPartQueue.Peek().Item1))
        {
            return;
        }

        // At most one entry is dequeued per call, which writes one instance id into the input.
        var (kind, instance, value) = _perfPartQueue.Dequeue();
        switch (kind)
        {
            case "engine": input.ToggleEngineInstanceId = instance; break;
            case "deploy": input.ToggleDeployableInstanceId = instance; break;
            case "cargo": input.ToggleCargoBayInstanceId = instance; break;
            case "wheel": input.ToggleWheelInstanceId = instance; break;
            case "drill": input.ToggleDrillInstanceId = instance; break;
            case "laser": input.ToggleLaserInstanceId = instance; break;
            case "grabber": input.ToggleGrabberInstanceId = instance; break;
            case "joint": input.ToggleJointInstanceId = instance; break;
            case "joint-target":
                input.JointTargetInstanceId = instance;
                // With no fourth field the target angle is 1.0. A value that does not parse falls
                // back to 1.0 as well.
                input.JointTargetAngle = value is null ? 1.0 : PerfNumber(value, 1.0);
                break;
            case "lights": input.ToggleCabinLightsInstanceId = instance; break;
            case "fairing": input.JettisonFairingInstanceId = instance; break;
            case "separator": input.FireSeparatorInstanceId = instance; break;
            case "les": input.ActivateLaunchEscapeInstanceId = instance; break;
            case "fts": input.ActivateFlightTerminationInstanceId = instance; break;
            case "chute": input.AdvanceParachuteInstanceId = instance; break;
            case "chute-deploy": input.DeployParachuteInstanceId = instance; break;
            case "chute-cut": input.CutParachuteInstanceId = instance; break;
            case "battery-drain": input.DrainBatteryInstanceId = instance; break;
            case "battery-on": input.ReactivateBatteryInstanceId = instance; break;
            case "undock": input.UndockPortInstanceId = instance; break;
            // "bomb" ignores the instance id. `TapPending` has no case for "bomb" or
            // "joint-target", so those entries are never held back.
            case "bomb": DevDetonateFirstBombAfter(0.0); break;
        }
    }

    // Whether the input this frame's replay produced still carries a pending
    // tap of `kind` — the caller holds that kind back to one per frame.
    private static bool TapPending(ControlInput input, string kind) => kind switch
    {
        "engine" => input.ToggleEngineInstanceId != null,
        "deploy" => input.ToggleDeployableInstanceId != null,
        "cargo" => input.ToggleCargoBayInstanceId != null,
        "wheel" => input.ToggleWheelInstanceId != null,
        "drill" => input.ToggleDrillInstanceId != null,
        "laser" => input.ToggleLaserInstanceId != null,
        "grabber" => input.ToggleGrabberInstanceId != null,
        "joint" => input.ToggleJointInstanceId != null,
        "lights" => input.ToggleCabinLightsInstanceId != null,
        "fairing" => input.JettisonFairingInstanceId != null,
        "separator" => input.FireSeparatorInstanceId != null,
        "les" => input.ActivateLaunchEscapeInstanceId != null,
        "fts" => input.ActivateFlightTerminationInstanceId != null,
        "chute" => input.AdvanceParachuteInstanceId != null,
        "chute-deploy" => input.DeployParachuteInstanceId != null,
        "chute-cut" => input.CutParachuteInstanceId != null,
        "battery-drain" => input.DrainBatteryInstanceId != null,
        "battery-on" => input.ReactivateBatteryInstanceId != null,
        "undock" => input.UndockPortInstanceId != null,
        _ => false,
    };
    /// <summary>
    /// Does nothing without a primary planet visual, and leaves the starfield as it was.
    /// `snapStars` skips the fade so the brightness jumps straight to its target.
    /// </summary>
    private void UpdateSky(bool snapStars = false)
    {
        if (_planet is null)
        {
            return;
        }

        _planet.Controller.SkyFill = ComputeSkyFill();
        var visibility = EaseStarBrightness(ComputeStarBrightness(), snapStars)
            * StarFlightStarfieldOpacity();
        // The atmosphere factor only decides whether the starfield is shown, not its alpha. For
        // example, visibility 0.5 with sky visibility 0.05 gives 0.025, which is below 0.03, so
        // the starfield is hidden.
        var visible = !PerfProbe.DisableStarfield && visibility * ComputeStarSkyVisibility() >= 0.03f;
        // Writes `Visible` only when it changes, not every frame.
        if (visible != _starfieldVisible)
        {
            _starfieldVisible = visible;
            _starfield.Visible = visible;
        }

        // The galactic sky visibility is refreshed every
        // StarfieldSkyRefreshFrames frames; the modulate below still tracks
        // the star brightness every frame.
        if (_starfieldSkyRefresh-- <= 0)
        {
            _starfieldSkyRefresh = StarfieldSkyRefreshFrames;
            var interstellar = _world.Galaxy.StateFor(_activeVessel.Id);
            // Outside interstellar flight the galactic factor is always 1.
            _starfieldGalacticVisibility = interstellar is not null
                ? GalacticSky.StarVisibility(interstellar.PositionLightYears)
                : 1f;
        }

        var domeAlpha = visibility * _starfieldGalacticVisibility;
        // Changes of 0.005 or less are skipped unless the alpha reaches exactly 0 or 1, so fades
        // still finish at their ends. For example, going from 0.500 to 0.503 is skipped, and a
        // later 0.506 is written because it differs from the stored 0.500 by 0.006.
        if (domeAlpha != _starfieldAlpha && (Math.Abs(domeAlpha - _starfieldAlpha) > 0.005f
            || domeAlpha == 0f || domeAlpha == 1f))
        {
            _starfieldAlpha = domeAlpha;
            _starfield.Modulate = new Color(1f, 1f, 1f, domeAlpha);
        }
    }

    private float EaseStarBrightness(float target, bool snap)
    {
        // Wall-clock delta, not the frame delta.
        var ticks = Time.GetTicksUsec();
        // Uses microsecond ticks, so the fade runs at the same speed under time warp or a changed
        // engine time scale.
        double seconds = (ticks - _starFadeTicks) / 1_000_000.0;
        _starFadeTicks = ticks;
        // A gap above 0.5 s, such as a pause or a hitch, or a gap of zero or less jumps to the
        // target instead of fading.
        if (snap || seconds <= 0 || seconds > 0.5)
        {
            _starBrightness = target;
            return target;
        }

        // ~0.4 s time constant.
        float eased = target + ((_starBrightness - target) * (float)Math.Exp(-seconds / 0.4));
        // Snapping within 0.002 lets the fade settle on the exact target, which the alpha's 0/1
        // rule in `UpdateSky` relies on.
        if (Math.Abs(eased - target) < 0.002f)
        {
            eased = target;
        }

        _starBrightness = eased;
        return eased;
    }

    private float ComputeStarBrightness()
    {
        // With the world layer hidden or in interstellar space, stars are always at full
        // brightness.
        if (WorldLayerHidden || _world.Galaxy.IsInterstellar(_activeVessel.Id))
        {
            return 1f;
        }

        double halfExtentMetres = PlanetVisual.ViewRadialHalfExtentFor(
            _worldOrigin,
            _host.GetViewportRect().Size,
            Math.Max(_effectiveZoom, DeepestEffectiveZoom),
            _camera.Rotation);
        return (float)StarFade.BrightnessAt(
            _activeVessel.PrimaryBody,
            _worldOrigin,
            halfExtentMetres);
    }

    private float ComputeSkyFill()
    {
        // No sky fill in interstellar flight.
        return _world.Galaxy.IsInterstellar(_activeVessel.Id)
            ? 0f
            : ComputeSkyFill(_activeVessel.PrimaryBody, Vec2D.Zero);
    }

    private float ComputeSkyFill(CelestialBody body, Vec2D bodyScenePosition)
    {
        if (WorldLayerHidden)
        {
            return 0f;
        }

        // The world origin minus the body's scene position gives the view's position relative to
        // that body, so the same call serves each neighbour.
        return PlanetVisual.SkyFillFor(
            body,
            _worldOrigin - bodyScenePosition,
            _host.GetViewportRect().Size.Y,
            Math.Max(_effectiveZoom, DeepestEffectiveZoom));
    }

    private float ComputeStarSkyVisibility()
    {
        if (WorldLayerHidden || _world.Galaxy.IsInterstellar(_activeVessel.Id))
        {
            return 1f;
        }

        var body = _activeVessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        // No atmosphere, or a top altitude that is not positive, gives full visibility. The
        // negated comparison also treats a NaN top altitude this way.
        if (atmosphere is null || !(atmosphere.TopAltitude > 0))
        {
            return 1f;
        }

        var viewport = _host.GetViewportRect().Size;
        var zoom = Math.Max(_effectiveZoom, DeepestEffectiveZoom);
        var parallax = PlanetVisual.SkyParallaxFor(
            body,
            _worldOrigin,
            viewport,
            zoom,
            _camera.Rotation);
        // Zoom is in pixels per metre, so half the viewport diagonal in pixels divided by zoom
        // gives metres. For example, parallax 0.2, a 1000 px half diagonal and zoom 0.01 give
        // 20,000 m.
        var viewDepth = parallax * (viewport.Length() * 0.5) / zoom;
        // Adding that depth to the real altitude makes a zoomed-out view read stars as if from
        // higher up.
        var altitude = body.AtmosphereAltitudeAt(_worldOrigin) + viewDepth;
        return (float)atmosphere.StarVisibilityAtAltitude(altitude);
    }

    /// <summary>
    /// Reads the replicated terrain events appended since the last call:
    /// each one runs through <see cref="ReplicatedTerrainResolver.Apply"/>
    /// unless the session client already applies them
    /// (<c>Client.AppliesReplicatedTerrainInSession</c>), and the visuals of
    /// every affected body are refreshed.
    /// </summary>
    private void HandleReplicatedTerrain()
    {
        // Only shared worlds replicate terrain.
        if (!_world.SharedWorld)
        {
            // Worlds that are not shared return early, so the cursor is never read for them.
            return;
        }

        // When the session client already applies terrain writes, this method only refreshes
        // visuals, so nothing is carved twice.
        var writesApplied = Bootstrap.Session?.Client?.AppliesReplicatedTerrainInSession == true;

        // The count is taken once, so events appended during the loop are handled on the next
        // call.
        int terrainEventCount = _world.SimEvents.Count;
        for (int i = _replicatedTerrainCursor.ReadFrom(_world); i < terrainEventCount; i++)
        {
            // Only the unread tail is scanned, applied in arrival order.
            switch (_world.SimEvents[i])
            {
                // Nukes not marked `Replicated` are skipped here. A nuke is applied even when its
                // body id does not resolve.
                case NukeDetonatedEvent nuke when nuke.Replicated:
                    if (!writesApplied)
                    {
                        ReplicatedTerrainResolver.Apply(_world, nuke);
                    }

                    var nukeBody = _world.SolarSystem.TryById(nuke.BodyId);
                    if (nukeBody is not null)
                    {
                        InvalidateTerrainVisuals(nukeBody);
                    }

                    break;
                // Restore events have no `Replicated` filter, and one event may refresh several
                // bodies.
                case TerrainRestoredEvent restore:
                    if (!writesApplied)
                    {
                        ReplicatedTerrainResolver.Apply(_world, restore);
                    }

                    foreach (var bodyId in restore.BodyIds)
                    {
                        var body = _world.SolarSystem.TryById(bodyId);
                        if (body is not null)
                        {
                            InvalidateTerrainVisuals(body);
                        }
                    }

                    break;
                // Unlike a nuke, a dig on an unknown body is neither applied nor refreshed.
                case DigCarvedEvent dig when dig.Replicated:
                    var digBody = _world.SolarSystem.TryById(dig.BodyId);
                    if (digBody is not null)
                    {
                        if (!writesApplied)
                        {
                            ReplicatedTerrainResolver.Apply(_world, dig);
                        }

                        InvalidateTerrainVisuals(digBody);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Every flight-scene visual of one body re-reads its terrain: the
    /// primary, the moons, the neighbours and the visual retained for a
    /// camera transition.
    /// </summary>
    private void InvalidateTerrainVisuals(CelestialBody body)
    {
        // A body can have several visuals at once, such as primary, moon, neighbour or retained
        // source. Each one whose `Body` is this instance is refreshed.
        if (_planet.Controller.Body == body)
        {
            _planet.Controller.InvalidateTerrain();
        }

        foreach (var moonVisual in _moonVisuals.Values)
        {
            if (moonVisual.Controller.Body == body)
            {
                moonVisual.Controller.InvalidateTerrain();
            }
        }

        foreach (var neighbour in _neighbourVisuals.Values)
        {
            if (neighbour.Controller.Body == body)
            {
                neighbour.Controller.InvalidateTerrain();
            }
        }

        // The visual retained for a camera transition is refreshed too.
        var retainedSource = _cameraTransitionSourceBodyVisual;
        if (retainedSource is not null && retainedSource.Controller.Body == body)
        {
            retainedSource.Controller.InvalidateTerrain();
        }
    }

    /// <summary>
    /// Keeps one visual per direct moon of the active vessel's primary,
    /// positioned relative to the primary from <c>BodyMotion</c>.
    /// </summary>
    private void SyncMoonVisuals()
    {
        // Freeing every visual and clearing `_moonVisualsPrimary` makes the next call after
        // interstellar flight rebuild them from scratch.
        if (_world.Galaxy.IsInterstellar(_activeVessel.Id))
        {
            // No moon visuals in interstellar flight.
            foreach (var moonVisual in _moonVisuals.Values)
            {
                moonVisual.QueueFree();
            }

            _moonVisuals.Clear();
            _moonVisualsPrimary = null;
            return;
        }

        var primary = _activeVessel.PrimaryBody;
        // Visuals are rebuilt only when the primary changes. Otherwise the existing ones are
        // reused and only repositioned.
        if (primary != _moonVisualsPrimary)
        {
            foreach (var moonVisual in _moonVisuals.Values)
            {
                moonVisual.QueueFree();
            }

            _moonVisuals.Clear();
            _moonVisualsPrimary = primary;

            foreach (var body in _world.SolarSystem.Bodies)
            {
                // Only bodies whose `Parent` is exactly the primary qualify, and barycentres never
                // get a moon visual.
                if (body.Parent == primary && !body.IsBarycenter)
                {
                    var visual = new PlanetVisual
                    {
                        Body = body,
                        // The world's own structure catalog.
                        StructureCatalogOverride = _world.Structures,
                        Camera = _camera,
                    };
                    _worldRoot.AddChild(visual);
                    _moonVisuals[body.Id] = visual;
                }
            }
        }

        double t = _world.EvalTime;
        foreach (var (_, visual) in _moonVisuals)
        {
            // Relative to the primary.
            var moonPos = visual.Controller.Body.PositionAtTime(t, _world.BodyMotion) - primary.PositionAtTime(t, _world.BodyMotion);
            visual.Controller.BodyWorldPos = moonPos;
            visual.Controller.WorldOrigin = _worldOrigin;
            visual.Controller.CameraZoom = _effectiveZoom;
            visual.Controller.SimulationTime = t;
            visual.Controller.BodyMotion = _world.BodyMotion;
            visual.Controller.LightSources = _world.SolarSystem.LightSources;
        }
    }

    /// <summary>
    /// Every OTHER body that is large enough on screen and near the view gets
    /// a world-positioned visual parented to WorldRoot. The vessel's own
    /// primary, barycentres, moons and bodies retained by a camera or map
    /// transition are skipped, and no neighbour is drawn while the world
    /// layer is hidden or in interstellar flight.
    /// </summary>
    private void SyncNeighbourVisuals()
    {
        var primary = _activeVessel.PrimaryBody;
        bool interstellar = _world.Galaxy.IsInterstellar(_activeVessel.Id);

        double zoom = Math.Max(_effectiveZoom, DeepestEffectiveZoom);
        var vw = _host.GetViewportRect().Size;

        // Half the viewport diagonal plus slack, so overhang never pops a body.
        double visibilityMargin = vw.Length() * 0.5 + 64.0;
        var cameraPos = new Vec2D(_camera.Position.X, _camera.Position.Y);
        var transitionSource = _cameraTransitionSourceBodyVisual?.Controller.Body;
        var retainedMapSource = _mapSwitchRetainedSourceBody;
        bool hideWorld = WorldLayerHidden;

        var bodies = _world.SolarSystem.Bodies;
        double now = _world.EvalTime;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            bool hasVisual = _neighbourVisuals.TryGetValue(body.Id, out var existing);

            // Anything drawn elsewhere counts as primary here and never gets a neighbour visual.
            bool isPrimary = body == primary
                || body.IsBarycenter
                || _moonVisuals.ContainsKey(body.Id)
                || body == transitionSource
                || body == retainedMapSource;

            double visualRadius = BodyVisualRadius(body);
            // Rings widen the radius only when they have content, belong to a dust disk or a
            // non-stellar body, and still show at this zoom.
            if (body.Appearance.Rings is { HasContent: true } bodyRings
                && (bodyRings.DustDisk || !StarLook.IsStellarKind(body.Kind))
                && RingView.ReachFade(
                    bodyRings, body.Radius * zoom,
                    Math.Max(vw.X, vw.Y)) > 0.0)
            {
                visualRadius = Math.Max(visualRadius, body.Radius * bodyRings.ResolvedOuter);
            }
            // Tiny-on-camera gate with hysteresis on the drawn diameter:
            // spawn at 2 px, release below 1.5 px.
            double onCamera = visualRadius * 2 * zoom;
            bool overBudget = !isPrimary && !hideWorld && !interstellar
                && onCamera >= (hasVisual ? 1.5 : 2.0);

            Vec2D scenePos = default;
            if (overBudget)
            {
                // Position and distance are computed only for bodies that passed the size gate.
                scenePos = ReferenceFrame.Position(Vec2D.Zero, body, _sceneFrameBody, now, _world.BodyMotion);
                // Conservative visibility against the surface envelope.
                double reach = Math.Max(body.MaxSurfaceRadiusUpperBound, visualRadius) * zoom;
                // Keeps the body while its nearest possible edge is within the margin of the
                // camera centre. For example, a 1920×1080 view gives about 1101 + 64 ≈ 1165 px.
                overBudget = (scenePos - _worldOrigin - cameraPos).Length * zoom - reach <= visibilityMargin;
            }

            if (!overBudget)
            {
                // Released visuals are hidden and freed after the sweep.
                if (hasVisual)
                {
                    _neighbourReleaseScratch.Add(body.Id);
                }

                continue;
            }

            if (!hasVisual)
            {
                // The `PerfProbe` switches are read only when a visual is created, so changing
                // them later does not affect existing neighbours.
                existing = new PlanetVisual
                {
                    Name = "Neighbour_" + body.Id,
                    Body = body,
                    StructureCatalogOverride = _world.Structures,
                    Camera = _camera,
                    Visible = !PerfProbe.DisablePlanetVisual,
                    BodyPictureVisible = !PerfProbe.DisableBodyPicture,
                    InteriorFillVisible = !PerfProbe.DisablePlanetFill,
                };
                _worldRoot.AddChild(existing);
                _neighbourVisuals[body.Id] = existing;
            }

            var visual = existing;
            visual.Controller.BodyWorldPos = scenePos;
            visual.Controller.WorldOrigin = _worldOrigin;
            visual.Controller.CameraZoom = _effectiveZoom;
            visual.Controller.SimulationTime = now;
            visual.Controller.BodyMotion = _world.BodyMotion;
            visual.Controller.LightSources = _world.SolarSystem.LightSources;
            // Each neighbour gets its own sky fill, measured from its own scene position.
            visual.Controller.SkyFill = ComputeSkyFill(body, scenePos);
            // The sky shell only where the body's sky intersects the view.
            visual.Controller.SkyShellEnabled = SourceSkyIntersectsView(body, scenePos);
        }

        // Free the released visuals after the sweep.
        for (int i = 0; i < _neighbourReleaseScratch.Count; i++)
        {
            // `Remove` with an out value frees only visuals still present, so a repeated id is
            // harmless.
            if (_neighbourVisuals.Remove(_neighbourReleaseScratch[i], out var released))
            {
                released.Visible = false;
                released.QueueFree();
            }
        }

        _neighbourReleaseScratch.Clear();
    }

    private static double BodyVisualRadius(CelestialBody body)
    {
        // A black hole's radius is scaled by half of `CoastPrefetchMarginMetres`. A halo scales
        // the radius by 1 + reach, so a reach of 0.5 gives 1.5×.
        double radius = body.IsBlackHole
            ? body.Radius * CoastPrefetchMarginMetres * 0.5
            : body.Appearance.HasHalo
                ? body.Radius * (1.0 + body.Appearance.HaloReach)
                : body.Radius;
        if (body.Accretion is { } disk)
        {
            // An accretion disk widens the radius to 2.08 times its outer radius whenever that is
            // larger.
            radius = Math.Max(radius, disk.OuterRadiusMetres * 2.08);
        }

        return radius;
    }

    /// <summary>
    /// Exposes the program goal button as a plain `Control`, or null.
    /// </summary>
    internal Control? ProgramGoalControl => _programGoal;

    private Rect2? ProgramGoalRect
    {
        get
        {
            // Returns null when the button is missing, hidden, or hidden by an ancestor in the
            // tree.
            if (_programGoal is not { Visible: true } button || !button.IsVisibleInTree())
            {
                return null;
            }

            return button.GetGlobalRect();
        }
    }
}
