/*
 * Supplies the UI inspection harness with helpers for several jobs. It pushes synthetic mouse
 * clicks, drags and hovers into the viewport, searches the scene tree, and records failure or
 * readiness in shared state fields. It also builds fixture worlds and savegames for the star-zone
 * and fleet screens. Tooltip capture is a small state machine: RequestTooltip stores a spec, and
 * each PendingTooltip call hovers the target and arms a settle delay, retrying up to three hovers.
 * MarkReady then calls TooltipCaptured to confirm a popup is visible, or frees stray popups when
 * no tooltip was asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
    /// <summary>
    /// Sends a left press and then a release at the same centre point, so the viewport sees one
    /// complete click. Passing true to PushInput makes the positions count as viewport-local
    /// coordinates.
    /// </summary>
    private void PushGuiClick(Control control)
    {
        Vector2 center = control.GetGlobalRect().GetCenter();

        var press = new InputEventMouseButton();
        press.Position = center;
        press.GlobalPosition = center;
        press.ButtonIndex = MouseButton.Left;
        press.Pressed = true;
        GetViewport().PushInput(press, true);

        var release = new InputEventMouseButton();
        release.Position = center;
        release.GlobalPosition = center;
        release.ButtonIndex = MouseButton.Left;
        release.Pressed = false;
        GetViewport().PushInput(release, true);
    }

    /// <summary>
    /// Presses at the centre, moves left by the width plus 24 px, and releases there. For an
    /// unscaled control 100 px wide centred at x=300, the release lands at x=176, which is 74 px
    /// past the left edge at 250.
    /// </summary>
    private void PushGuiDragOut(Control control)
    {
        Vector2 start = control.GetGlobalRect().GetCenter();
        Vector2 end = start - new Vector2(control.Size.X + 24f, 0f);

        var press = new InputEventMouseButton();
        press.Position = start;
        press.GlobalPosition = start;
        press.ButtonIndex = MouseButton.Left;
        press.Pressed = true;
        GetViewport().PushInput(press, true);

        var motion = new InputEventMouseMotion();
        motion.Position = end;
        motion.GlobalPosition = end;
        GetViewport().PushInput(motion, true);

        var release = new InputEventMouseButton();
        release.Position = end;
        release.GlobalPosition = end;
        release.ButtonIndex = MouseButton.Left;
        release.Pressed = false;
        GetViewport().PushInput(release, true);
    }

    /// <summary>
    /// Mission ids missing from the stock catalog, and missions with no reward, are skipped. Each
    /// reward's unlock list is expanded by the progression catalog before it is unioned in, so
    /// repeated ids across missions add nothing twice.
    /// </summary>
    private static void AddMissionParts(ProgressionSnapshot progression, params string[] missionIds)
    {
        CareerCatalog catalog = CareerCatalog.Stock;
        foreach (string missionId in missionIds)
        {
            MissionReward reward = catalog.Missions.TryById(missionId)?.Reward;
            if (reward != null)
            {
                progression.UnlockedPartIds.UnionWith(catalog.Progression.ExpandUnlockPartIds(reward.UnlockPartIds));
            }
        }
    }

    /// <summary>
    /// Same search as FindNode, but a miss throws, so callers can use the result without a null
    /// check.
    /// </summary>
    private static T RequireNode<T>(Node node) where T : Node
    {
        T found = FindNode<T>(node);
        if (found == null)
        {
            throw new InvalidOperationException("Required " + typeof(T).Name + " was not found in the scene.");
        }
        return found;
    }

    /// <summary>
    /// Depth-first pre-order search that checks the starting node itself first. It returns the
    /// first match in child order, or null when the subtree holds none.
    /// </summary>
    private static T FindNode<T>(Node node) where T : Node
    {
        if (node is T match)
        {
            return match;
        }
        foreach (Node child in node.GetChildren())
        {
            T found = FindNode<T>(child);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Adds every match, including the starting node, in pre-order. It keeps descending into a
    /// match's children, so nested matches are collected too.
    /// </summary>
    private static void FindNodes<T>(Node node, List<T> results) where T : Node
    {
        if (node is T match)
        {
            results.Add(match);
        }
        foreach (Node child in node.GetChildren())
        {
            FindNodes(child, results);
        }
    }

    /// <summary>
    /// Matches button text exactly and case-sensitively, and returns the first hit in pre-order.
    /// </summary>
    private static Button FindButtonByText(Node node, string text)
    {
        if (node is Button button && button.Text == text)
        {
            return button;
        }
        foreach (Node child in node.GetChildren())
        {
            Button found = FindButtonByText(child, text);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Stops per-frame processing so the harness goes no further after a failure. A later call
    /// overwrites the stored message.
    /// </summary>
    private void Fail(string message)
    {
        _failed = true;
        _error = message;
        _state = "failed";
        SetProcess(false);
        GD.PrintErr("[ui-inspection] FAILED: " + message);
    }

    /// <summary>
    /// Processing stops before any check, so a failure here leaves the state at "failed" rather
    /// than retrying.
    /// </summary>
    private void MarkReady()
    {
        SetProcess(false);
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        // The visible size must equal the requested size exactly, component by component.
        if (viewportSize != new Vector2(_size.X, _size.Y))
        {
            Fail($"Viewport is {viewportSize}, expected {_size}.");
            return;
        }
        // With no tooltip requested, any leftover tooltip popups are freed. With one requested, a
        // missing popup fails the run and returns before the state becomes "ready".
        if (_tooltipSpec == null)
        {
            FreeTooltips(GetTree().Root);
        }
        else if (!TooltipCaptured())
        {
            return;
        }
        _state = "ready";
        _readyFrame = Godot.Engine.GetProcessFrames();
        GD.Print("[ui-inspection] " + StatusJson());
    }

    /// <summary>
    /// QueueFree defers deletion to the end of the frame. The loop does not descend into a popup it
    /// has just queued.
    /// </summary>
    private static void FreeTooltips(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (TooltipPlacement.IsTooltipPopup(child))
            {
                child.QueueFree();
            }
            else
            {
                FreeTooltips(child);
            }
        }
    }

    /// <summary>
    /// Deletes the temporary save at most once. Clearing the name makes any repeat call a no-op.
    /// </summary>
    private void CleanupPreviewCaptureSave()
    {
        if (_previewCaptureSaveName == null)
        {
            return;
        }
        new SavegameStore(null).Delete(_previewCaptureSaveName);
        _previewCaptureSaveName = null;
    }

    /// <summary>
    /// Builds an 85-character name by cycling the pattern, which must not be empty because the
    /// index is taken modulo its length. With "ab " the last index is 84 % 3 = 0, giving 'a'. A
    /// final space is replaced with 'z', so the last character is never a space.
    /// </summary>
    private static string LongCrewName(string pattern)
    {
        const int length = 85;
        var builder = new StringBuilder(length);
        while (builder.Length < length)
        {
            builder.Append(pattern[builder.Length % pattern.Length]);
        }
        if (builder[length - 1] == ' ')
        {
            builder[length - 1] = 'z';
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns what BodyDayCycle.LightAngle yields for the body at time zero in a fresh standard
    /// solar system.
    /// </summary>
    private static double NoonAngle(string bodyId)
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        return BodyDayCycle.LightAngle(solarSystem.ById(bodyId), 0d, solarSystem.LightSources, null);
    }

    /// <summary>
    /// The scenario has the form "name" or "name:fraction", with the fraction parsed in invariant
    /// culture. "star-zone:0.25" gives 0.25, while "star-zone" or "star-zone:abc" fall back to 0.1.
    /// </summary>
    private static WorldState StarZoneScenario(string scenario)
    {
        string[] parts = scenario.Split(':');
        double speedFraction = parts.Length > 1
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : 0.1;

        WorldState world = DebugScenarios.InterstellarApproach();
        world.ClearInterstellarTarget();
        StarSystemDef system = GalacticCatalog.Default.TryById("cns5-3627");
        Vec2D direction = system.PositionLightYears.Normalized();

        InterstellarVesselState galaxyState = world.Galaxy.StateFor(world.ActiveVesselId);
        // Places the vessel on the line from the galactic origin to the system, half the stellar
        // SOI radius short of the star. This puts it inside that boundary.
        galaxyState.PositionLightYears = system.PositionLightYears - direction * (0.5 * StellarSoiBoundary.RadiusLightYears(system));
        world.Galaxy.SetInterstellarLocalFrameOrigin(galaxyState.PositionLightYears);
        // The target speed is the fraction times c: 0.1 gives 29,979,245.8 m/s. It is stored as
        // proper velocity and converted back to coordinate velocity for the vessel state.
        world.Galaxy.TransitProperVelocity = RelativisticMotion.ProperVelocity(direction * (speedFraction * 299792458.0));
        galaxyState.VelocityMetresPerSecond = RelativisticMotion.CoordinateVelocity(world.Galaxy.TransitProperVelocity);

        Vessel vessel = world.ActiveVessel;
        // The local velocity is zeroed so the only motion is the interstellar transit set above.
        vessel.State.Velocity = Vec2D.Zero;
        vessel.SetBlueprint(new GridBlueprint
        {
            Name = "Star zone sailer",
            Parts = new[]
            {
                new GridPart { InstanceId = "reactor", CatalogId = "reactor", GridX = 0, GridY = -18, WidthMetres = 3.6, HeightMetres = 3.6 },
                new GridPart { InstanceId = "pod", CatalogId = "command_probe", GridX = 5, GridY = 0, WidthMetres = 1.6, HeightMetres = 1.2 },
                new GridPart { InstanceId = "sail", CatalogId = "solar_sail", GridX = 5, GridY = 6, WidthMetres = 1.6, HeightMetres = 0.4 },
                new GridPart { InstanceId = "panel", CatalogId = "solar_panel", GridX = 13, GridY = 0, WidthMetres = 0.4, HeightMetres = 1.2 },
            },
        }, true);
        // Sail and panel are marked deployed at fraction 1, meaning fully open. The reactor and
        // pod are left as they are.
        foreach (string deployableId in new[] { "sail", "panel" })
        {
            vessel.State.DeployedDeployableIds.Add(deployableId);
            vessel.State.DeployableFraction[deployableId] = 1d;
        }
        return world;
    }

    /// <summary>
    /// Exactly these six actions use the fleet fixture save.
    /// </summary>
    private static bool IsFleetInspection(string action)
    {
        return action == "career-fleet"
            || action == "career-fleet-empty"
            || action == "career-fleet-scroll"
            || action == "career-fleet-services"
            || action == "career-fleet-suit"
            || action == "career-fleet-refit";
    }

    /// <summary>
    /// The empty variant returns a pre-flight save carrying only the program state, with no
    /// vessels. The full variant builds a world with recovered, refitted, grounded, orbiting and
    /// dormant craft. Any recovery or refit that fails throws.
    /// </summary>
    private static Savegame BuildFleetInspectionSave(bool empty)
    {
        WorldContent.ActivateStock();
        var program = new ProgramState(ProgramRules.Career, new ProgramEconomy(48000, 180, 0), null, null, null);
        if (empty)
        {
            return Savegame.PreFlight("Fleet inspection - empty", GameMode.Story, VehicleBalance.Standard, 1d) with
            {
                Program = ProgramSave.Capture(program),
                WorldInitialized = true,
            };
        }

        GridBlueprint starter = ProgramResearchCatalog.StarterBlueprint();
        // Copies the starter blueprint with every part's crew count set to zero. The filler craft
        // below use this crewless copy.
        GridBlueprint crewless = starter.With(
            null,
            starter.Parts.Select(part => new GridPart(part) { CrewCount = 0 }).ToArray(),
            null, null, null, null, false, null, null, null, null);

        IReadOnlyList<PackedSpare> spares = new[]
        {
            new PackedSpare { HolderPartId = "capsule", CatalogId = "battery_slim", WidthMetres = 0.8, HeightMetres = 0.2, Count = 2 },
        };
        WorldState world = SavegameAdapter.FreshLaunchWorld(
            crewless.With(
                "Endeavour - recovered lunar research vehicle with a deliberately long fleet name",
                null, null, null, null, null, false, null, null, spares, null),
            "earth", null, null, null, false, 1d, TerrainGeneration.ContinuousSeams, null, 0, null, "sol", 0d, false, null);
        world.Progression.Mode = GameMode.Story;
        world.Progression.CareerVersion = 2;
        world.Progression.Program = program;

        Vessel launched = world.ActiveVessel;
        // Every ground fixture is placed relative to this polar angle of the launch site. An
        // offset of d / radius radians is an arc of d along the surface.
        double baseAngle = Math.Atan2(launched.State.Position.Y, launched.State.Position.X);
        launched.HasFlown = true;
        // Fuel, temperature and scorch are altered before recovery, so the recovered record
        // carries non-default service values.
        launched.State.TankFuelKg["tank"] = 137.25;
        launched.State.PartTemperatureK["tank"] = 540d;
        launched.State.SetPartScorch("capsule", new PartScorchState(0.55, 8, 1));
        if (!world.TryRecoverCraft(launched, "earth", null, out _))
        {
            throw new InvalidOperationException("Fleet service fixture could not recover.");
        }

        Vessel astronaut = EvaResolver.NewAstronaut(
            world,
            new CrewMember("inspection-astronaut", "Commander Valentina - recovered survey suit", false, "astronaut"),
            world.SolarSystem.Earth);
        // The astronaut stands 30 units of arc from the launch site, with its heading set a
        // quarter turn past its position angle.
        astronaut.State.Position = TeleportPlacement.GroundedPosition(
            astronaut, astronaut.PrimaryBody, baseAngle + 30d / astronaut.PrimaryBody.Radius, baseAngle + Math.PI / 2, 0d);
        astronaut.State.Angle = baseAngle + Math.PI / 2;
        astronaut.HasFlown = true;
        world.AddVessel(astronaut);
        if (!world.TryRecoverCraft(astronaut, "earth", null, out _))
        {
            throw new InvalidOperationException("Fleet suit fixture could not recover.");
        }

        Vessel refitVessel = FixtureGroundCraft(
            world, "inspection-refit", "Pathfinder - actual refit with retained crew and removed engine rack",
            starter, baseAngle + 70d / launched.PrimaryBody.Radius);
        world.AddVessel(refitVessel);
        if (!world.TryRecoverCraft(refitVessel, "earth", null, out RecoveredCraft refitCraft))
        {
            throw new InvalidOperationException("Fleet refit fixture could not recover.");
        }
        // Removes the part whose instance id is "engine" from the recovered blueprint. The service
        // revision of the recovered craft is passed with the refit.
        GridBlueprint refitted = refitCraft.Craft.Blueprint.With(
            null,
            refitCraft.Craft.Blueprint.Parts.Where(p => p.InstanceId != "engine").ToArray(),
            null, null, null, null, false, null, null, null, null);
        if (!world.TryRefitRecoveredCraft(refitCraft.Id, null, refitCraft.ServiceRevision, refitted, out string refitError))
        {
            throw new InvalidOperationException("Fleet refit fixture failed: " + refitError);
        }

        // Adds twelve recovered craft at arcs 110, 140, ... 440, with fuel set to index * 37 kg,
        // which runs from 0 to 407.
        for (int index = 0; index < 12; index++)
        {
            Vessel returned = FixtureGroundCraft(
                world, "inspection-returned-" + index, $"Survey return {index + 1:00} - stored exploration capsule",
                crewless, baseAngle + (110 + index * 30) / launched.PrimaryBody.Radius);
            returned.State.TankFuelKg["tank"] = index * 37;
            world.AddVessel(returned);
            if (!world.TryRecoverCraft(returned, "earth", null, out _))
            {
                throw new InvalidOperationException("Fleet scrolling fixture could not recover.");
            }
        }

        // This craft is put to sleep and added without being recovered, so it stays in the world
        // as a vessel.
        Vessel parked = FixtureGroundCraft(
            world, "inspection-parked", "Ground survey vehicle - parked at the home workshop",
            crewless, baseAngle + 550d / launched.PrimaryBody.Radius);
        parked.Sleeping = true;
        world.AddVessel(parked);

        // Five orbiters at phase angles 0.4, 0.6, 0.8, 1.0 and 1.2 rad, all at the same altitude.
        for (int index = 0; index < 5; index++)
        {
            AddFixtureOrbit(world, "inspection-orbit-" + index, $"Aurora {index + 1} - active orbital research spacecraft",
                crewless, world.SolarSystem.Earth, 0.4 + index * 0.2);
        }
        // Whatever vessel sits first in the list becomes active. This overrides the choice
        // AddFixtureOrbit made.
        world.ActiveVesselId = world.Vessels[0].Id;

        StarSystemDef system = GalacticCatalog.Default.TryById("cns5-3627");
        WorldState stellarWorld = world.PrepareStellarSystemWorld(system, null, null);
        // Prefers the "proxima-b" body of the system and otherwise takes the first body that has a
        // parent and a positive Mu.
        CelestialBody dormantBody = stellarWorld.SolarSystem.TryById(StarSystemBodyIds.Body(system.Id, "proxima-b"))
            ?? stellarWorld.SolarSystem.Bodies.First(body => body.Parent != null && body.Mu > 0d);
        AddFixtureOrbit(stellarWorld, "inspection-dormant", "Voyager - waiting in a dormant star system", crewless, dormantBody, 0.7);
        // The stellar world is captured and stored as a dormant system on the main world's galaxy,
        // so its orbiter travels with the save.
        world.Galaxy.StoreDormant(stellarWorld.CaptureDormantStellarSystem());

        return SavegameAdapter.ToSavegame(world, "Fleet inspection - read-only", "earth", starter, null, false);
    }

    /// <summary>
    /// Builds an already-flown vessel on Earth, grounded at the given polar angle, with its heading
    /// set to that angle plus π/2.
    /// </summary>
    private static Vessel FixtureGroundCraft(WorldState world, string id, string name, GridBlueprint blueprint, double angle)
    {
        var vessel = new Vessel(id, world.SolarSystem.Earth, new VesselState(), blueprint, name) { HasFlown = true };
        vessel.State.Position = TeleportPlacement.GroundedPosition(vessel, vessel.PrimaryBody, angle, angle + Math.PI / 2, 0d);
        vessel.State.Angle = angle + Math.PI / 2;
        return vessel;
    }

    /// <summary>
    /// Builds a circular orbit 180,000 above the body's radius at the given phase angle. The vessel
    /// becomes active only if the world has none.
    /// </summary>
    private static void AddFixtureOrbit(WorldState world, string id, string name, GridBlueprint blueprint, CelestialBody body, double angle)
    {
        var (position, velocity, heading) = TeleportPlacement.CircularOrbitState(body.Radius + 180000d, body.Mu, angle, false);
        var vessel = new Vessel(id, body, new VesselState { Position = position, Velocity = velocity, Angle = heading }, blueprint, name);
        world.AddVessel(vessel);
        if (!world.HasActiveVessel)
        {
            world.ActiveVesselId = id;
        }
    }

    /// <summary>
    /// A Flight Deck action that the controller rejects fails the run rather than being ignored.
    /// </summary>
    private void ApplyProgAction(string action)
    {
        FlightScene flight = RequireNode<FlightScene>(GetTree().Root);
        if (!flight.Controller.DevProgAction(action))
        {
            Fail("UI inspection: '" + action + "' is not a Flight Deck action here");
        }
    }

    /// <summary>
    /// Keeps the part of the action after ShowTooltipAction and resets the retry counters. The
    /// action must be at least as long as that prefix.
    /// </summary>
    private void RequestTooltip(string action)
    {
        _tooltipSpec = action.Substring(ShowTooltipAction.Length);
        _tooltipShown = false;
        _tooltipAttempt = 0;
    }

    private void ResetTooltipRequest()
    {
        _tooltipSpec = null;
        _tooltipShown = false;
        _tooltipAttempt = 0;
    }

    /// <summary>
    /// Returns false when there is no request, or when the last hover produced a visible tooltip,
    /// or when three hovers have been tried. Otherwise it issues a new hover, or fails when no
    /// target matches, and returns true.
    /// </summary>
    private bool PendingTooltip()
    {
        if (_tooltipSpec == null)
        {
            return false;
        }
        if (_tooltipShown)
        {
            if (HasVisibleTooltip(GetTree().Root) || _tooltipAttempt >= 3)
            {
                return false;
            }
            _tooltipShown = false;
        }
        _tooltipShown = true;
        _tooltipAttempt++;

        string spec = _tooltipSpec;
        var anchor = new Vector2(0.5f, 0.5f);
        // An "@x,y" suffix sets the hover anchor as a fraction of the target rect. The default is
        // the centre. A suffix at index 0 is not treated as an anchor.
        int at = spec.LastIndexOf('@');
        if (at > 0)
        {
            string[] coords = spec.Substring(at + 1).Split(',');
            if (coords.Length == 2 && TryParseNumber(coords[0], out double x) && TryParseNumber(coords[1], out double y))
            {
                anchor = new Vector2((float)x, (float)y);
            }
            // The suffix is stripped even when its numbers fail to parse; in that case the anchor
            // stays at the centre.
            spec = spec.Substring(0, at);
        }

        Control target = FindTooltipTarget(spec);
        if (target == null)
        {
            Fail("show-tooltip: no visible control matches '" + spec + "'");
            return true;
        }

        // Clears old popups and sets TooltipPlacement.Suppressed to false before hovering.
        FreeTooltips(GetTree().Root);
        TooltipPlacement.Suppressed = false;
        // Maps the control's local rect through its canvas transform into viewport space. With
        // rect position (100,40), size (200,20) and anchor (0.25,0.5), the hover point is
        // (150,50).
        Rect2 rect = target.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, target.Size);
        Vector2 hoverPoint = rect.Position + rect.Size * anchor;
        var offscreen = new Vector2(-1f, -1f);

        // Moves the pointer off-screen first, so the following motion arrives as a fresh entry
        // onto the target.
        var leave = new InputEventMouseMotion();
        leave.Position = offscreen;
        leave.GlobalPosition = offscreen;
        GetTree().Root.PushInput(leave, true);

        var hover = new InputEventMouseMotion();
        hover.Position = hoverPoint;
        hover.GlobalPosition = hoverPoint;
        GetTree().Root.PushInput(hover, true);

        // The settle time is the project tooltip delay plus 0.35 s. The default delay of 0.5 gives
        // 0.85 s.
        _uiSettleRemaining = ProjectSettings.GetSetting("gui/timers/tooltip_delay_sec", 0.5).AsDouble() + 0.35;
        _frameCountdown = 1;
        return true;
    }

    /// <summary>
    /// Fails with the stored spec when no tooltip popup is visible anywhere under the root.
    /// </summary>
    private bool TooltipCaptured()
    {
        if (HasVisibleTooltip(GetTree().Root))
        {
            return true;
        }
        Fail("show-tooltip: no tooltip appeared for '" + _tooltipSpec + "'");
        return false;
    }

    /// <summary>
    /// A spec starting with "/" is an absolute node path, and one starting with "~" is a
    /// tooltip-text substring. Anything else is a node-name pattern passed to FindChild, searching
    /// recursively and including unowned nodes. Path and name hits that are hidden in the tree give
    /// null.
    /// </summary>
    private Control FindTooltipTarget(string spec)
    {
        Window root = GetTree().Root;
        if (spec.StartsWith('/'))
        {
            Control byPath = root.GetNodeOrNull<Control>(spec);
            if (byPath == null || !byPath.IsVisibleInTree())
            {
                return null;
            }
            return byPath;
        }
        if (spec.StartsWith('~'))
        {
            return FindByTooltip(root, spec.Substring(1));
        }
        Control byName = root.FindChild(spec, true, false) as Control;
        if (byName == null || !byName.IsVisibleInTree())
        {
            return null;
        }
        return byName;
    }

    /// <summary>
    /// Pre-order search below the node, skipping the node itself. It returns the first visible
    /// control whose tooltip text contains the text, ignoring case.
    /// </summary>
    private static Control FindByTooltip(Node node, string text)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Control control && control.IsVisibleInTree()
                && control.TooltipText.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return control;
            }
            Control found = FindByTooltip(child, text);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Searches the whole subtree and stops at the first tooltip popup whose Visible flag is set.
    /// </summary>
    private static bool HasVisibleTooltip(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (TooltipPlacement.IsTooltipPopup(child) && ((Window)child).Visible)
            {
                return true;
            }
            if (HasVisibleTooltip(child))
            {
                return true;
            }
        }
        return false;
    }
}
