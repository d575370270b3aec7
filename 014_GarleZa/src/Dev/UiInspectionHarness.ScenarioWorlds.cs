/*
 * Turns a scenario string into a ready WorldState for the UI inspection harness, mostly by
 * building a vessel, a world and sometimes a flight program or script. The branches are checked
 * from top to bottom and the first match wins, so a prefix that also begins a longer name must
 * come after the longer form; for example "pocketorbit" is tested before "pocket". Prefixed forms
 * ("career:", "bodybp:", "atmscale:" and so on) parse their arguments from the raw string, while
 * the fixed names later in the method are matched on the normalized key. Some branches change
 * process-wide state, such as activating mod content or replacing the body catalog, and that state
 * stays in place after the world is returned. Anything that no branch matches is passed to
 * DebugScenarios.ByName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Mods;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.Dev;

public partial class UiInspectionHarness : Node
{
        /// <summary>
        /// Each branch either returns a finished world or falls through. Argument parsing varies by
        /// branch: some use double.Parse and throw on bad text, while others use TryParse and fall
        /// back to a default. The _blueprintName and _shotModId fields are read only by the
        /// blueprintascent, blueprintreentry and authored Moon branches.
        /// </summary>
        private WorldState BuildScenarioWorld(string scenario)
        {
            // "career:<id>": a career mission. A mission that starts with a guided build launches
            // its guided blueprint (falling back to the stock first rocket or orbital launcher);
            // any other mission comes from the career scenario factory.
            if (scenario.StartsWith("career:", StringComparison.Ordinal))
            {
                // The career id is everything after the prefix. For example,
                // "career:your_first_orbit" gives "your_first_orbit".
                var careerId = scenario["career:".Length..];
                var careerCat = GarleZa.Core.Career.CareerCatalog.Stock;
                // First flight starts from make_it_yours's blueprint.
                var startId = careerId == "first_flight" ? "make_it_yours" : careerId;
                // TryById can return null for an unknown id. In that case the guided-build path is
                // skipped and the id goes to the scenario factory below.
                var startDef = careerCat.Missions.TryById(startId);
                if (startDef != null && startDef.StartKind == MissionStartKind.GuidedBuild)
                {
                    // The guided blueprint is used only when it has parts. A null or empty result
                    // falls back to the orbital launcher for your_first_orbit and to the first
                    // rocket for every other mission.
                    var startBp = GarleZa.Core.Career.CareerBlueprints.GuidedStart(startId);
                    if (startBp == null || startBp.Parts.Count == 0)
                        startBp = startId == "your_first_orbit"
                            ? GarleZa.Core.Career.CareerBlueprints.OrbitalLauncher()
                            : GarleZa.Core.Career.CareerBlueprints.FirstRocket();
                    // The guided path always launches from Earth. It sets Story mode and the
                    // career version before CareerDebugStart.Apply, so Apply runs against a world
                    // that is already in career form.
                    var world = SavegameAdapter.FreshLaunchWorld(startBp, "earth");
                    world.Progression.Mode = GameMode.Story;
                    world.Progression.CareerVersion = 2;
                    // Apply receives startId, not careerId. For first_flight the mission state is
                    // therefore set up as make_it_yours.
                    GarleZa.Core.Career.CareerDebugStart.Apply(world, careerCat, startId);
                    // The build step is skipped, so its builder guidance counts as seen.
                    foreach (var phase in startDef.Phases)
                    foreach (var step in phase.GuidanceSteps)
                        if (step.IsBuilderGuidance)
                            world.Progression.SeenGuidanceStepIds.Add(step.Id);
                    // The returned world has every builder guidance step of the start mission
                    // marked as seen, so the builder hints do not appear on a flight that skipped
                    // the build.
                    return world;
                }
                // Missions that do not start with a guided build are created at full solar-system
                // scale, and then CareerDebugStart is applied using the original careerId.
                var fsm = GarleZa.Core.Career.CareerScenarioFactory.Create(careerId, SolarSystemScale.Full);
                GarleZa.Core.Career.CareerDebugStart.Apply(fsm, GarleZa.Core.Career.CareerCatalog.Stock, careerId);
                return fsm;
            }

            // Loads a named save through SavegameStore and converts it with SavegameAdapter. The
            // name is the text after "save:".
            if (scenario.StartsWith("save:", StringComparison.Ordinal))
                return SavegameAdapter.FromSavegame(new SavegameStore().Load(scenario["save:".Length..]));

            if (scenario.StartsWith("reentrybp:", StringComparison.Ordinal))
            {
                // Example: "reentrybp:Capsule@80" loads "Capsule" at altitude 80. Without an '@'
                // the altitude stays 125. Because LastIndexOf is used, a design name may itself
                // contain '@'.
                var spec = scenario["reentrybp:".Length..];
                var altitude = 125.0;
                var marker = spec.LastIndexOf('@');
                if (marker >= 0)
                {
                    // double.Parse with the invariant culture means a malformed altitude throws
                    // instead of falling back to a default, and a decimal point is always '.'.
                    altitude = double.Parse(spec[(marker + 1)..], System.Globalization.CultureInfo.InvariantCulture);
                    spec = spec[..marker];
                }
                return DebugScenarios.ReentryWithBlueprint(new BlueprintStore().Load(spec), altitude);
            }

            if (scenario.StartsWith("orbitbp:", StringComparison.Ordinal))
            {
                // Loads the design from the blueprint store and places it in low Earth orbit under
                // the design's own stored name.
                var design = new BlueprintStore().Load(scenario["orbitbp:".Length..]);
                return DebugScenarios.LowEarthOrbitFromBlueprint(design.Name, design);
            }

            // Both exact names go to the mod's ready-made orbit scenario. This check must stay
            // before the general "pocket" prefix branch, which would otherwise claim them.
            if (scenario is "pocketorbit" or "pocketworldorbit")
                return GarleZa.Mods.PocketWorldDebugScenario.CreateOrbit();
            if (scenario.StartsWith("pocket", StringComparison.Ordinal))
            {
                // A modded world: capture and activate the n-body pocket universe, then launch the
                // starter in it. 'pocket:<x>' starts in orbit at that radius; 'pocket/<body>' picks
                // the start body (pip by default).
                var pocketWorld = GarleZa.Mods.WorldContent.Capture(
                    new[] { "spacegame.fun-nbody" });
                // Activate applies the captured content before the world is built, so
                // FreshLaunchWorld can resolve the pocket bodies. The same capture's Mods list is
                // also passed to the world.
                GarleZa.Mods.WorldContent.Activate(pocketWorld);
                // A number after the first ':' is the orbit radius. Example: "pocket:7e6" gives
                // 7e6. Text after ':' that does not parse, or no ':' at all, gives null, and the
                // vessel then starts on the surface.
                double? pocketRadius = scenario.Contains(':')
                    && double.TryParse(scenario[(scenario.IndexOf(':') + 1)..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var pr)
                    ? pr : null;
                // Example: "pocket/moonlet:5e5" picks body "moonlet" with radius 5e5. Any pocket
                // form without "pocket/" uses "pip".
                var pocketBodyId = scenario.StartsWith("pocket/", StringComparison.Ordinal)
                    ? scenario["pocket/".Length..].Split(':')[0] : "pip";
                // OrbitSpawn is given the radius and an angle of 0 only when a radius was parsed.
                // Otherwise orbit is null and FreshLaunchWorld performs a normal surface launch.
                var pocketWorld2 = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), pocketBodyId,
                    orbit: pocketRadius is double p
                        ? new GarleZa.Core.Sim.OrbitSpawn(p, 0)
                        : null,
                    contentMods: pocketWorld.Mods);
                // Two-body Keplerian gravity for this world.
                pocketWorld2.SetGravityModel(GarleZa.Core.Bodies.GravityModel.PatchedConics);
                // The gravity model is switched after the world has been created, so the spawn
                // itself is computed before PatchedConics is set.
                return pocketWorld2;
            }

            if (scenario.StartsWith("launchbp:", StringComparison.Ordinal))
            {
                // Loads a stored design and places it on the default Earth launch site. This
                // branch cannot catch "launch:" because "launchbp:" requires the "bp:".
                return SavegameAdapter.FreshLaunchWorld(
                    new BlueprintStore().Load(scenario["launchbp:".Length..]), "earth");
            }

            // "modbp:<mod>:<name>": captures and activates the mod's content, then launches the
            // named blueprint from Earth with those mods.
            if (scenario.StartsWith("modbp:", StringComparison.Ordinal))
            {
                // Example: "modbp:pack:sub:Lander" captures mod "pack:sub" and loads design
                // "Lander".
                var spec = scenario["modbp:".Length..];
                // The last ':' starts the design name, so the mod part may itself contain ':'.
                var nameSep = spec.LastIndexOf(':');
                // Capture and Activate run before the blueprint is loaded, so the mod's parts are
                // available when the design is resolved. They stay active after this method
                // returns.
                var modbpCapture = GarleZa.Mods.WorldContent.Capture(
                    new[] { spec[..nameSep] });
                GarleZa.Mods.WorldContent.Activate(modbpCapture);
                var blueprint = new BlueprintStore().Load(spec[(nameSep + 1)..]);
                return SavegameAdapter.FreshLaunchWorld(blueprint, "earth", contentMods: modbpCapture.Mods);
            }

            if (scenario.StartsWith("airbp:", StringComparison.Ordinal))
            {
                // Example: "airbp:Glider@1200" lifts "Glider" 1200 m. When '@' is followed by text
                // that does not parse, the name still ends at the '@' but the height falls back to
                // 500 m.
                var spec = scenario["airbp:".Length..];
                var split = spec.LastIndexOf('@');
                var altitude = split >= 0 &&
                    double.TryParse(spec[(split + 1)..], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsedAltitude)
                        ? parsedAltitude : 500;
                var world = SavegameAdapter.FreshLaunchWorld(
                    new BlueprintStore().Load(split < 0 ? spec : spec[..split]), "earth");
                // The launch world's vessel is moved straight up from the body centre. Dividing
                // the position by its length gives the unit radial vector, which is then scaled by
                // the height.
                var airVessel = world.ActiveVessel;
                var airSky = airVessel.State.Position;
                var up = airSky / airSky.Length;
                airVessel.State.MoveBy(up * altitude);
                // Zeroing the velocity, waking the vessel and clearing Rails together make it
                // start free at rest in the air, simulated by physics instead of sitting on the
                // pad.
                airVessel.State.Velocity = Vec2D.Zero;
                airVessel.Sleeping = false;
                airVessel.Rails = null;
                return world;
            }

            if (scenario.StartsWith("bodybp:", StringComparison.Ordinal))
            {
                // bodybp:<body>:<name>[~day|~night][@<metres>]: the design on a named body's
                // surface. @<metres> lifts it that high and frees it, at rest. ~day places it at the
                // body's noon point, ~night half a turn from it.
                var spec = scenario["bodybp:".Length..];
                // The suffixes are stripped from the end of the whole spec. "~night" also sets
                // day, because night placement is measured from the noon angle.
                var night = spec.EndsWith("~night", StringComparison.Ordinal);
                if (night) spec = spec[..^"~night".Length];
                var day = night || spec.EndsWith("~day", StringComparison.Ordinal);
                // Stripping only when night is false avoids cutting a second suffix from a name
                // that was already trimmed for "~night".
                if (day && !night) spec = spec[..^"~day".Length];
                // The body id runs up to the first ':'. An '@' counts as a height marker only if
                // it comes after that colon.
                var colon = spec.IndexOf(':');
                var at = spec.LastIndexOf('@');
                // Example: "bodybp:moon:Lander@200" gives body "moon", design "Lander" and 200 m.
                // A missing or unparseable height gives 0, and the vessel then stays where it was
                // placed.
                var atMetres = at > colon &&
                    double.TryParse(spec[(at + 1)..], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var held) ? held : 0;
                var design = new BlueprintStore().Load(at > colon ? spec[(colon + 1)..at] : spec[(colon + 1)..]);
                // With day set, the placement angle is NoonAngle of the body, plus π for night.
                // For example, a noon angle of 0.3 rad puts a night spawn at about 3.44 rad.
                // Without a suffix, SurfaceRocketFromBlueprint chooses its own placement. Both
                // calls add 8 of extra clearance.
                var placed = day
                    ? DebugScenarios.SurfaceRocketFromBlueprint(design.Name,
                        spec[..colon], design, NoonAngle(spec[..colon]) + (night ? System.Math.PI : 0), extraClearance: 8)
                    : DebugScenarios.SurfaceRocketFromBlueprint(design.Name, spec[..colon], design, extraClearance: 8);
                // Only a positive height lifts the vessel, along its radial direction. Like the
                // airbp branch, it is then given zero velocity, woken and taken off rails.
                if (atMetres > 0)
                {
                    var vessel = placed.ActiveVessel;
                    vessel.State.MoveBy(vessel.State.Position / vessel.State.Position.Length * atMetres);
                    vessel.State.Velocity = Vec2D.Zero;
                    vessel.Sleeping = false;
                    vessel.Rails = null;
                }
                return placed;
            }

            if (scenario.StartsWith("padstage:", StringComparison.Ordinal))
            {
                // padstage:<design>[:<stageCount>]: a design on the pad with its own staging and an
                // auto-stage script that stages <stageCount> times (default 1), a second apart.
                var parts = scenario.Split(':');
                // The split is done on the whole scenario, so parts[0] is "padstage" and parts[1]
                // is the design name.
                var design = new BlueprintStore().Load(parts[1]);
                // Example: "padstage:Heavy:3" fires three times. A missing or unparseable count
                // gives 1, and Math.Max turns 0 or a negative count into 1.
                var stageFires = parts.Length > 2 && int.TryParse(parts[2], out var parsed)
                    ? Math.Max(1, parsed) : 1;
                var stacked = DebugScenarios.SurfaceRocketFromBlueprint(design.Name, "earth", design, extraClearance: 8);
                // The stages are generated from the design and replace the vessel's staging before
                // the script is attached, so each StageNext walks through this generated order.
                stacked.ActiveVessel.Stages = StageOps.AutoGenerate(design);
                // Every entry waits 1.0 and then stages the next stage with no payload.
                var sequence = new (double, ActionKind, string)[stageFires];
                for (var fire = 0; fire < stageFires; fire++)
                    sequence[fire] = (1.0, ActionKind.StageNext, null);
                stacked.ActiveScript = DebugScenarios.TimedProgram("Auto Stage Seq", sequence);
                return stacked;
            }

            // The text after the colon is the body id to launch from, at solar-system scale 0.05.
            // The match ignores case, but the body id is passed as typed.
            if (scenario.StartsWith("compact20surface:", StringComparison.OrdinalIgnoreCase))
                return SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(),
                    scenario["compact20surface:".Length..], solarSystemScale: 0.05);
            // Same as the compact20surface form, but at scale 0.1.
            if (scenario.StartsWith("compact10surface:", StringComparison.OrdinalIgnoreCase))
                return SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(),
                    scenario["compact10surface:".Length..], solarSystemScale: 0.1);
            // Every name beginning with "starzone", in any case, is handed to StarZoneScenario in
            // full.
            if (scenario.StartsWith("starzone", StringComparison.OrdinalIgnoreCase))
                return StarZoneScenario(scenario);

            if (scenario.StartsWith("interstellar", StringComparison.OrdinalIgnoreCase))
            {
                // "interstellar[:<speed_km/s>[:<port>]]": DebugScenarios.InterstellarDeep, at 0.5 by
                // default, port 1 by default.
                if (scenario.Length == "interstellar".Length || scenario[12] == ':')
                {
                    // Example: "interstellar:2:3" gives speed 2 and port 3. "interstellar" alone,
                    // or fields that do not parse, give 0.5 and 1.
                    var legs = scenario.Split(':');
                    var speed = legs.Length > 1 && double.TryParse(legs[1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var kms)
                        ? kms : 0.5;
                    var port = legs.Length > 2 && int.TryParse(legs[2],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var gate)
                        ? gate : 1;
                    return DebugScenarios.InterstellarDeep(speed, port);
                }
            }

            if (scenario.StartsWith("orbitbody:", StringComparison.OrdinalIgnoreCase))
            {
                // "orbitbody:<bodyId>[:<radius>][:<name>]": a design (the starter when no name is
                // given) in orbit about any body; the radius defaults to four body radii.
                var legs = scenario["orbitbody:".Length..].Split(':');
                // The body radius for the default comes from SolarSystem.Standard(), not from the
                // world that FreshLaunchWorld builds.
                var body = SolarSystem.Standard().ById(legs[0]);
                var against = legs.Length > 1 && double.TryParse(legs[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var age)
                    ? age : body.Radius * 4;
                var design = legs.Length > 2
                    ? new BlueprintStore().Load(legs[2])
                    : GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter();
                // The spawn always uses the angle -π/2 together with the chosen radius. legs[0] is
                // passed as the body to spawn about.
                return SavegameAdapter.FreshLaunchWorld(design, legs[0],
                    orbit: new GarleZa.Core.Sim.OrbitSpawn(against, -Math.PI / 2));
            }

            if (scenario.StartsWith("nearbody:", StringComparison.OrdinalIgnoreCase))
            {
                // "nearbody:<id>": the stock starter just outside a body's sphere of influence,
                // 1.3 SOI radii out from it and co-moving with it, about the body's parent.
                var world = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");
                // The world is first built on Earth, and the vessel is then moved to the named
                // body's parent frame.
                var body = world.SolarSystem.ById(scenario["nearbody:".Length..]);
                // For a body that has no parent, the anchor falls back to the body itself.
                var anchor = body.Parent ?? body;
                var nearTime = world.SimTime;
                // Both positions are taken at the same current sim time, so the offset is the
                // body's present position relative to its parent.
                var offset = body.PositionAtTime(nearTime) - anchor.PositionAtTime(nearTime);
                var outward = offset / offset.Length;
                var vessel = world.ActiveVessel;
                vessel.PrimaryBody = anchor;
                // The vessel is placed on the line from the parent through the body, 1.3
                // sphere-of-influence radii beyond the body. For example, an SOI of 60,000 km puts
                // it 78,000 km past the body.
                vessel.State.Position = offset + outward * (body.SoiRadius * 1.3);
                // The body's velocity relative to the parent makes the vessel co-move with the
                // body. Angle, spin and throttle are zeroed, and it is woken and taken off rails.
                vessel.State.Velocity = body.VelocityAtTime(nearTime)
                    - anchor.VelocityAtTime(nearTime);
                vessel.State.Angle = 0;
                vessel.State.AngularVelocity = 0;
                vessel.State.Throttle = 0;
                vessel.Sleeping = false;
                vessel.Rails = null;
                return world;
            }

            if (scenario.StartsWith("beamcraft:", StringComparison.OrdinalIgnoreCase))
            {
                // beamcraft:<systemId>:<radii>:<degrees>[:<bodyId>|-][:immortal|drift|hold[:<speed>]]:
                // the vessel <radii> body radii above the chosen body (the first beaming star by
                // default), <degrees> off its beam axis, on a circular orbit. immortal, drift and
                // hold stop it with gravity off; immortal also makes parts indestructible, drift
                // sends it inward at <speed> m/s without heat damage.
                var parts = scenario["beamcraft:".Length..].Split(':');
                // The radii and degrees fields are required and parsed with double.Parse, so a
                // missing or malformed value throws.
                var radii = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                var degrees = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                // A body id of "-", or none given, leaves wanted null. The selector below then
                // picks the first body that has a beaming look.
                var wanted = parts.Length > 3 && parts[3] != "-" ? parts[3] : null;
                var immortal = parts.Length > 4 && parts[4] == "immortal";
                var drift = parts.Length > 4 && parts[4] == "drift";
                var driftSpeed = parts.Length > 5
                    ? double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture)
                    : 3e6; // 3000 km/s by default
                // drift and immortal both imply hold. The "hold" word on its own stops the vessel
                // without the extra effects.
                var hold = immortal || drift || (parts.Length > 4 && parts[4] == "hold");
                return DebugScenarios.InStarSystem(parts[0], (system, _) =>
                {
                    // The first delegate picks the centre body. If no body matches, it throws and
                    // names the system id.
                    foreach (var body in system.Bodies)
                        if (wanted != null
                            ? body.Id == wanted
                            : GarleZa.Core.Galaxy.StarBeamGeometry.BeamingLookOf(body) != null)
                            return body;
                    throw new InvalidOperationException($"No beaming star in {parts[0]}");
                }, (world, vessel, body) =>
                {
                    // The angle is the beam axis at the world's EvalTime plus the offset converted
                    // to radians. For example, 30 degrees adds about 0.524 rad.
                    var angle = GarleZa.Core.Galaxy.StarBeamGeometry.AxisAngleAt(
                        GarleZa.Core.Galaxy.StarBeamGeometry.BeamingLookOf(body), world.EvalTime)
                        + degrees * Math.PI / 180;
                    var outward = new Vec2D(Math.Cos(angle), Math.Sin(angle));
                    // The radius is measured from the body centre as (1 + radii) body radii. For
                    // example, radii 2 puts the vessel three radii out, that is, two radii above
                    // the surface.
                    vessel.State.Position = outward * (body.Radius * (1 + radii));
                    // Circular speed about the body.
                    var tangential = new Vec2D(-outward.Y, outward.X);
                    vessel.State.Velocity = tangential * Math.Sqrt(world.EffectiveMu(body)
                        / vessel.State.Position.Length);
                    vessel.State.Angle = 0;
                    vessel.PrimaryBody = body;
                    vessel.Rails = null;
                    vessel.Sleeping = false;
                    // IndestructibleParts is set on every spawn, so it is cleared for anything
                    // other than immortal.
                    world.IndestructibleParts = immortal;
                    if (!hold) return;
                    // A held vessel loses its orbital speed: drift moves it inward at driftSpeed,
                    // and the other hold modes stop it. Gravity is then turned off for the whole
                    // world, and heat damage is turned off only for drift.
                    vessel.State.Velocity = drift ? outward * -driftSpeed : Vec2D.Zero;
                    world.NoGravity = true;
                    world.NoHeatDamage = drift;
                });
            }

            if (scenario.StartsWith("starbody:", StringComparison.OrdinalIgnoreCase))
            {
                // starbody:<systemId>:<bodyId>[@<preset>]: the vessel at one of the star-system spawn
                // presets (landed, high, ecc, flyby; in orbit by default), or with
                // @orbit=<r1>:<r2>[:<degrees>] on an orbit from r1 to r2, starting at r1 in the
                // direction <degrees> counter-clockwise.
                var spec = scenario["starbody:".Length..];
                // The spawn defaults to LowOrbit. Any preset word that is not recognized also
                // keeps LowOrbit.
                var spawn = DebugScenarios.StarSpawn.LowOrbit;
                double[] offBeat = null;
                var at = spec.IndexOf('@');
                // An "@orbit=" suffix is parsed into numbers and stripped. Setting at to -1 keeps
                // it from also being read as a preset name.
                if (at >= 0 && spec[(at + 1)..].StartsWith("orbit=", StringComparison.Ordinal))
                {
                    // Every ':'-separated value must parse, or double.Parse throws.
                    offBeat = Array.ConvertAll(spec[(at + 1 + "orbit=".Length)..].Split(':'),
                        v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
                    spec = spec[..at];
                    at = -1;
                }
                if (at >= 0)
                {
                    spawn = spec[(at + 1)..].ToLowerInvariant() switch
                    {
                        "landed" => DebugScenarios.StarSpawn.Landed,
                        "high" => DebugScenarios.StarSpawn.HighOrbit,
                        "ecc" => DebugScenarios.StarSpawn.EccentricOrbit,
                        "flyby" => DebugScenarios.StarSpawn.Flyby,
                        _ => spawn
                    };
                    spec = spec[..at];
                }
                // The system id is everything before the last ':'. The remaining spec, with its
                // system prefix, is passed as the body id to system.ById.
                var cmd = DebugScenarios.InStarSystem(spec[..spec.LastIndexOf(':')], (system, _) => system.ById(spec), spawn);
                // The custom orbit is applied only when at least two radii were given. With fewer,
                // the preset placement from InStarSystem is kept.
                if (offBeat != null && offBeat.Length >= 2)
                {
                    // Vis-viva speed at the first radius, on the orbit whose semi-major axis is the
                    // mean of the two radii.
                    var vessel = cmd.ActiveVessel;
                    var mu = vessel.PrimaryBody.Mu;
                    // Example: r1 = 1e7 and r2 = 2e7 give a semi-major axis of 1.5e7 and a speed
                    // of sqrt(mu·(2/1e7 − 1/1.5e7)), which is faster than circular speed at r1
                    // because the orbit is raised toward r2.
                    var sma = (offBeat[0] + offBeat[1]) / 2;
                    var speed = Math.Sqrt(mu * (2 / offBeat[0] - 1 / sma));
                    var ccw = (offBeat.Length > 2 ? offBeat[2] : 0) * Math.PI / 180;
                    var dir = new Vec2D(Math.Cos(ccw), Math.Sin(ccw));
                    vessel.State.Position = dir * offBeat[0];
                    // The counter-clockwise tangent is negated, so the vessel moves clockwise. At
                    // 90°, the position is (0, r1) and the velocity is (+speed, 0).
                    vessel.State.Velocity = new Vec2D(-dir.Y, dir.X) * -speed;
                    // The nose is turned to face along the new velocity, and Rails is cleared so
                    // that physics uses the edited state.
                    vessel.State.Angle = vessel.State.Velocity.NoseAngle();
                    vessel.Rails = null;
                }
                return cmd;
            }

            // From here on, most fixed names are compared against this normalized key rather than
            // the raw scenario string.
            var key = NormalizeScenarioName(scenario);
            if (key is "walker" or "walkermoon" or "walkeridle")
            {
                // The spider walker preset with its flight program installed: walkermoon starts on
                // the Moon, walkeridle without auto-staging.
                var (blueprint, walkerProgram) = SpiderWalkerPreset();
                var walker = SavegameAdapter.FreshLaunchWorld(blueprint,
                    key == "walkermoon" ? "moon" : "earth", solarSystemScale: 1);
                // The walker program is installed on the active vessel. It is armed unless the key
                // is walkeridle. No parameter values are passed.
                new FlightProgramLaunch(walkerProgram,
                        armed: key != "walkeridle", parameters: null)
                    .InstallOn(walker, walker.ActiveVessel);
                return walker;
            }

            if (key == "fullsurface")
                return SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");

            if (key == "automationbuttons")
            {
                // The starter carrying the button-style program, armed and running.
                var starterWorld = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");
                // The program is attached, armed and given a runner as the autopilot. All three
                // are set, so the program is already running when the world is returned. The
                // display and values branches below follow the same pattern.
                var stockProgram = BuildButtonStyleProgram();
                starterWorld.ActiveVessel.FlightProgram = stockProgram;
                starterWorld.ActiveVessel.FlightProgramArmed = true;
                starterWorld.ActiveVessel.Autopilot =
                    new FlightProgramRunner(stockProgram, parameterValues: null);
                return starterWorld;
            }

            if (key == "automationdisplays")
            {
                // The starter carrying the display program, armed and running.
                var displayWorld = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");
                var displayProgram = BuildDisplayProgram();
                displayWorld.ActiveVessel.FlightProgram = displayProgram;
                displayWorld.ActiveVessel.FlightProgramArmed = true;
                displayWorld.ActiveVessel.Autopilot =
                    new FlightProgramRunner(displayProgram, parameterValues: null);
                return displayWorld;
            }

            if (key == "automationvalues")
            {
                // The starter carrying a program that exposes a parameter and three variables,
                // armed and running.
                var valuesWorld = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");
                // One metres-number type is shared by the "orbit" parameter and the "peak"
                // variable.
                var counter = ProgramType.Number(ProgramUnit.Metres);
                // On start, the program sets peak from 0 to 84250 m and then waits on a flag that
                // is always false. Its parameter, with a default of 120,000 m and no upper bound,
                // and its three variables stay fixed at their displayed values.
                var valuesProgram = new FlightProgram("Launch Program",
                    new[]
                    {
                        new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart,
                            new[] { new ProgramBlock("climb", ProgramBlockKind.SetVariable, action: null,
                                value: ProgramExpression.Constant("peak-value", 84250, ProgramUnit.Metres), name: "peak"),
                                    new ProgramBlock("hold", ProgramBlockKind.WaitUntil, action: null,
                                        // never true, so the hold never ends
                                        condition: ProgramExpression.Flag("never", false)) }),
                    },
                    parameters: new[] { new ProgramParameter("orbit", "Target orbit", counter,
                        defaultValue: 120_000, maximum: double.PositiveInfinity) },
                    variables: new[]
                    {
                        new ProgramVariable("peak", counter,
                            ProgramExpression.Constant("peak-start", 0, ProgramUnit.Metres)),
                        new ProgramVariable("staged", ProgramType.Boolean,
                            ProgramExpression.Flag("staged-start", true)),
                        new ProgramVariable("passes", ProgramType.Number(ProgramUnit.Scalar),
                            ProgramExpression.Constant("passes-start", 3, ProgramUnit.Scalar)),
                    });
                valuesWorld.ActiveVessel.FlightProgram = valuesProgram;
                valuesWorld.ActiveVessel.FlightProgramArmed = true;
                valuesWorld.ActiveVessel.Autopilot =
                    new FlightProgramRunner(valuesProgram, parameterValues: null);
                return valuesWorld;
            }

            if (key == "automationstatus")
            {
                // A running hold block waiting for an altitude (100 km) the vessel never reaches.
                var statusWorld = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth");
                // The condition compares the sea-level altitude sensor with 100,000 m using
                // GreaterOrEqual. The result is a Boolean condition for the WaitUntil block.
                var altitudeOperand = ProgramExpression.SensorValue("altitude",
                    ProgramSensorKind.AltitudeAsl);
                var targetAltitude = ProgramExpression.Constant("target", 100_000, ProgramUnit.Metres);
                var waitExpr = ProgramExpression.Apply("wait-for-altitude",
                    ProgramExpressionKind.GreaterOrEqual, ProgramType.Boolean,
                    new ProgramExpression[] { altitudeOperand, targetAltitude });
                var statusProgram = new FlightProgram("Launch Program",
                    new[]
                    {
                        new ProgramEventStack("launch", "On launch", ProgramEventKind.OnStart,
                            new[] { new ProgramBlock("wait", ProgramBlockKind.WaitUntil,
                                action: null, condition: waitExpr) }),
                    });
                statusWorld.ActiveVessel.FlightProgram = statusProgram;
                statusWorld.ActiveVessel.FlightProgramArmed = true;
                statusWorld.ActiveVessel.Autopilot =
                    new FlightProgramRunner(statusProgram, parameterValues: null);
                return statusWorld;
            }

            if (scenario.StartsWith("atmscale:", StringComparison.Ordinal))
            {
                // "atmscale:<heightScale>:<proportional|playable|planetary>:<hd-km|->[:<body>:<peri-km>]":
                // every atmosphere under the given compaction scaling, Earth's topped at <hd-km>
                // when given (hd <= 0 keeps it), launched with an atmosphere height scale of
                // 1 / <heightScale>. Optional :<body>:<peri-km> starts the vessel in a circular
                // orbit at that altitude about the body.
                var parts = scenario["atmscale:".Length..].Split(':');
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // The height scale is required and parsed strictly. The world is launched at its
                // reciprocal, so a value of 10 gives solarSystemScale 0.1.
                var heightScale = double.Parse(parts[0], inv);
                // Any other word, or a missing one, selects Auto.
                var scaling = parts.Length > 1 && parts[1] == "proportional"
                    ? AtmosphereCompactScaling.Proportional
                    : parts.Length > 1 && parts[1] == "playable"
                        ? AtmosphereCompactScaling.Playable
                        : AtmosphereCompactScaling.Auto;
                // The Earth cap is given in km and converted to metres. Example: "80" gives 80,000
                // m. A value of "-", a missing field or a value of 0 or less leaves Earth's
                // atmosphere unchanged except for its scaling mode.
                var hd = parts.Length > 2 && parts[2] != "-"
                    ? double.Parse(parts[2], inv) * 1000 : 0;
                // Resets the catalogs to their defaults, rewrites the atmospheres and leaves the
                // result active for the rest of this capture process.
                Mods.Catalogs.ResetToDefaults();
                // Every body is copied into the new list, including bodies without an atmosphere,
                // so ReplaceAll receives the complete system.
                var overridden = new List<BodyDef>();
                foreach (var body in Mods.Catalogs.System)
                {
                    if (body.Atmosphere is not { } atmosphere) { overridden.Add(body); continue; }
                    var adjust = body.Id == "earth" && hd > 0;
                    // For the capped Earth atmosphere, the scale height is rescaled so its ratio
                    // to the top altitude is kept. For example, a scale height of 8 km under a 160
                    // km top, capped to 80 km, becomes 4 km. EntryFx, breathability and surface
                    // pressure are copied across.
                    overridden.Add(body with
                    {
                        Atmosphere = adjust
                            ? new AtmosphereDef(atmosphere.SurfaceDensity,
                                atmosphere.ScaleHeight * hd / atmosphere.TopAltitude, hd)
                            {
                                EntryFx = atmosphere.EntryFx,
                                Breathable = atmosphere.Breathable,
                                SurfacePressure = atmosphere.SurfacePressure,
                                CompactScaling = scaling,
                            }
                            : atmosphere with { CompactScaling = scaling }
                    });
                }
                Mods.Catalogs.ReplaceAll(system: overridden);
                var scaled = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth",
                    solarSystemScale: 1 / heightScale);
                // An orbit is set up only when both the body and the periapsis altitude are given.
                if (parts.Length > 4)
                {
                    // The body is read from the scaled world, so its radius and Mu are the
                    // compacted values. The periapsis altitude in km is added to that radius.
                    var body = scaled.SolarSystem.ById(parts[3]);
                    var vessel = scaled.ActiveVessel;
                    var periDist = body.Radius + double.Parse(parts[4], inv) * 1000;
                    vessel.PrimaryBody = body;
                    // The vessel starts directly below the body centre and moves along +x at
                    // circular speed sqrt(Mu / r), which is a counter-clockwise circular orbit.
                    vessel.State.Position = new Vec2D(0, -periDist);
                    vessel.State.Velocity = new Vec2D(Math.Sqrt(body.Mu / periDist), 0);
                    vessel.State.Angle = 0;
                    vessel.State.AngularVelocity = 0;
                    vessel.Rails = null;
                }
                return scaled;
            }

            if (key is "compact20surface" or "scale20surface")
                return SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth",
                    solarSystemScale: 0.05);

            // This works like the compact surface case, but the starter is then moved onto a
            // circular orbit around Earth.
            if (key is "compact20orbit" or "scale20orbit")
            {
                // Earth's atmosphere compacted to 0.05, with the starter on a circular orbit 6 km
                // above the surface, engines off.
                var compactOrbit = SavegameAdapter.FreshLaunchWorld(
                    GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(), "earth",
                    solarSystemScale: 0.05);
                var earth = compactOrbit.SolarSystem.Earth;
                // With Earth's radius R, the orbit radius is R + 6000 m. The vessel starts at (0,
                // −r) with velocity (sqrt(Mu / r), 0), which gives counter-clockwise motion.
                var orbitRadius = earth.Radius + 6000;
                var orbiting = compactOrbit.ActiveVessel;
                orbiting.State.Position = new Vec2D(0, -orbitRadius);
                orbiting.State.Velocity = new Vec2D(Math.Sqrt(earth.Mu / orbitRadius), 0);
                orbiting.State.Angle = 0;
                orbiting.State.AngularVelocity = 0;
                orbiting.State.Throttle = 0;
                // The engine is switched off and the lit solid-motor list is cleared, so the
                // vessel coasts without thrust from the pad state.
                orbiting.State.EngineOn = false;
                orbiting.State.LitSolidIds.Clear();
                orbiting.Rails = null;
                orbiting.Sleeping = false;
                return compactOrbit;
            }

            if (key is "layerjoint" or "layerjointflat")
            {
                // Every part is built through BuildGridPart together with the key, so the same
                // list serves both layerjoint variants.
                var design = new GridBlueprint
                {
                    Name = "Layered Arm",
                    Parts = new[]
                    {
                        BuildGridPart(key, "pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, -8),
                        BuildGridPart(key, "joint", new PartChoice("joint_revolute", null, 0.4, 0.4), -1, 0),
                        BuildGridPart(key, "arm", new PartChoice("fuel_tank", null, 1.6, 0.8), -4, 2),
                        new GridPart(BuildGridPart(key, "arm-back", new PartChoice("fuel_tank", null, 1.6, 0.4), -4, 4, layer: -1, tint: 0xDD3333)) { TaperDisabled = true },
                        new GridPart(BuildGridPart(key, "stub", new PartChoice("fuel_tank", null, 1.6, 0.8), 4, -8))
                        {
                            // Wrapping the built part in a new GridPart copy lets its width,
                            // height and taper be overridden without changing what BuildGridPart
                            // returned.
                            WidthMetres = 1.2,
                            HeightMetres = 1.2,
                            TaperDisabled = true,
                        },
                        new GridPart(BuildGridPart(key, "front", new PartChoice("fuel_tank", null, 1.6, 0.8), 6, -2, layer: 1,
                            tint: 0x3366DD))
                        {
                            WidthMetres = 0.8,
                            HeightMetres = 6,
                            TaperDisabled = true,
                        },
                    },
                };
                // The vessel is put into low Earth orbit first. The joint state is then edited on
                // that vessel's state.
                var world = DebugScenarios.LowEarthOrbitFromBlueprint("Layered Arm", design);
                var layeredVessel = world.ActiveVessel.State;
                // The revolute joint is made active and unlocked, and its angle is set to 0.9 so
                // it starts already bent.
                layeredVessel.ActiveJointId = "joint";
                layeredVessel.UnlockedJointIds.Add("joint");
                layeredVessel.JointAngle["joint"] = 0.9;
                return world;
            }

            if (key is "bigstation" or "bigspacestation")
            {
                var bigDesign = BigSpaceStationBlueprint();
                return DebugScenarios.LowEarthOrbitFromBlueprint("Big Space Station", bigDesign);
            }

            if (key is "grabberstation" or "grabberasteroidstation")
                return DebugScenarios.GrabberAsteroidStation(BigSpaceStationBlueprint());

            if (key is "bigrocket" or "bigrocketstaging")
            {
                // The built-in "Big Rocket" starts in orbit with its engine on at full throttle.
                // The script stages it once after 1.5.
                var bigRocket = BuiltInBlueprintByName("Big Rocket");
                var world = DebugScenarios.LowEarthOrbitFromBlueprint("Big Rocket", bigRocket);
                var rocket = world.ActiveVessel.State;
                rocket.EngineOn = true;
                rocket.Throttle = 1;
                world.ActiveScript = DebugScenarios.TimedProgram("Auto Stage",
                    new (double Wait, ActionKind Action, string Payload)[]
                    {
                        (1.5, ActionKind.StageNext, null),
                    });
                return world;
            }

            // All six spellings build the same station through OrbitStress100FromBlueprint.
            if (key is "bigstationstress100" or "bigstationstressx100" or "bigstation100" or
                "bigspacestationstress100" or "bigspacestationstressx100" or "bigspacestation100")
            {
                var bigDesign = BigSpaceStationBlueprint();
                return DebugScenarios.OrbitStress100FromBlueprint("Big Space Station", bigDesign);
            }

            if (key is "bigstationreentry" or "stationreentry" or "bigspacestationreentry")
            {
                var bigDesign = BigSpaceStationBlueprint();
                return DebugScenarios.ReentryFromBlueprint("Station Reentry", bigDesign);
            }

            // Used only when a blueprint name has been set. Otherwise the key falls through to the
            // later checks and then to ByName.
            if (key.StartsWith("blueprintascent", StringComparison.Ordinal) && _blueprintName != null)
            {
                var blueprint = new BlueprintStore();
                GridBlueprint saved;
                // A missing file in the blueprint store falls back to the built-in blueprint of
                // the same name. Other load errors are not caught.
                try { saved = blueprint.Load(_blueprintName); } catch (FileNotFoundException) { saved = BuiltInBlueprintByName(_blueprintName); }
                // Digits after "blueprintascent" become the wait value passed with 5000. Example:
                // "blueprintascent500" gives FastAscent(saved, 0, 500, 5000). A key with no number
                // uses 760 and 9000.
                return int.TryParse(key.Substring("blueprintascent".Length), out var waitCenti)
                    ? DebugScenarios.FastAscent(saved, 0, waitCenti, 5000)
                    : DebugScenarios.FastAscent(saved, 0, 760, 9000);
            }

            if (key == "blueprintreentry" && _blueprintName != null)
            {
                var blueprint = new BlueprintStore();
                GridBlueprint saved;
                // The blueprint is loaded the same way as in the ascent branch, with the built-in
                // fallback, and then sent into the reentry scenario under its own name.
                try { saved = blueprint.Load(_blueprintName); } catch (FileNotFoundException) { saved = BuiltInBlueprintByName(_blueprintName); }
                return DebugScenarios.ReentryFromBlueprint(_blueprintName, saved);
            }

            if (key is "launchpadparts" or "launchpadpartstest")
                return SavegameAdapter.FreshLaunchWorld(DebugBlueprints.LaunchpadParts(), "earth");

            if (key is "stabilizerpreview" or "stabilizerart")
            {
                var design = new GridBlueprint
                {
                    Name = "Stabilizer Art Check",
                    Parts = new[]
                    {
                        new GridPart
                        {
                            InstanceId = "stab", CatalogId = "stabilizer", GridX = -5, GridY = -4,
                            Rotation = 1, WidthMetres = 1.2, HeightMetres = 1.6,
                        },
                    },
                };
                var world = DebugScenarios.LowEarthOrbitFromBlueprint("Stabilizer Art Check", design);
                // The stabilizer deflected by the control deflection it has at this size.
                world.ActiveVessel.State.WingControlDeflection["stab"] = PartCatalog.AtSize("stabilizer", 1.2, 1.6, null).WingControlDeflectionRad;
                return world;
            }

            if (key is "decaltruss" or "decaltrussclip")
            {
                var design = new GridBlueprint
                {
                    Name = "Truss Alpha Holes",
                    Parts = new[]
                    {
                        new GridPart
                        {
                            // A 3.2 m by 0.4 m truss, with a 16 by 2 cell decal anchored on it and
                            // placed at the same grid origin so the decal covers it.
                            InstanceId = "truss", CatalogId = "truss", GridX = -8, GridY = -1,
                            WidthMetres = 3.2, HeightMetres = 0.4,
                        },
                    },
                    Decals = new[]
                    {
                        new Decal
                        {
                            InstanceId = "truss-paint", AssetId = "United States",
                            GridX = -8, GridY = -1, WidthCells = 16, HeightCells = 2,
                            TargetPartInstanceIds = new[] { "truss" }, AnchorPartInstanceId = "truss",
                        },
                    },
                };
                return DebugScenarios.LowEarthOrbitFromBlueprint("Truss Alpha Holes", design);
            }

            if (key is "decalsilhouette" or "decalalphaclip" or "decalsilhouetteoff")
            {
                // The key ending in "off" builds the same nose-cone decal with ClipToPartShape set
                // to false. The other two names clip it.
                var clip = key != "decalsilhouetteoff";
                var design = new GridBlueprint
                {
                    Name = "Decal Silhouette",
                    Parts = new[]
                    {
                        new GridPart
                        {
                            InstanceId = "nose", CatalogId = "nosecone",
                            GridX = -6, GridY = -9, WidthMetres = 2.4, HeightMetres = 3.6,
                        },
                    },
                    Decals = new[]
                    {
                        new Decal
                        {
                            InstanceId = "flag", AssetId = "USA", GridX = -8, GridY = 0,
                            WidthCells = 9, HeightCells = 5, TargetPartInstanceIds = new[] { "nose" },
                            AnchorPartInstanceId = "nose", ClipToPartShape = clip,
                        },
                    },
                };
                return DebugScenarios.LowEarthOrbitFromBlueprint("Decal Silhouette", design);
            }

            if (key is "decalwarpclip" or "decalcornerclip" or "decalwarpclipoff")
            {
                // As with the silhouette case, only "decalwarpclipoff" turns clipping off. The
                // square decal carries corner offsets and a tint.
                var clip = key != "decalwarpclipoff";
                var design = new GridBlueprint
                {
                    Name = "Decal Corner Clip",
                    Parts = new[]
                    {
                        new GridPart
                        {
                            InstanceId = "tank", CatalogId = "fuel_tank",
                            GridX = -6, GridY = -24, WidthMetres = 2.4, HeightMetres = 9.6,
                        },
                    },
                    Decals = new[]
                    {
                        new Decal
                        {
                            InstanceId = "warped", AssetId = "square", GridX = -3, GridY = -3,
                            WidthCells = 6, HeightCells = 6, TintArgb = 0xFFE07E2Au,
                            CornerOffsets = new[] { 0, 0, 4.5, 0, 4.5, 0, 0, 0 },
                            TargetPartInstanceIds = new[] { "tank" }, AnchorPartInstanceId = "tank",
                            ClipToPartShape = clip,
                        },
                    },
                };
                return DebugScenarios.LowEarthOrbitFromBlueprint("Decal Corner Clip", design);
            }

            if (key is "decaltexturescale" or "decaltiling")
            {
                var design = new GridBlueprint
                {
                    Name = "Repeated Decal Texture",
                    Parts = new[]
                    {
                        new GridPart
                        {
                            InstanceId = "tank", CatalogId = "fuel_tank",
                            GridX = -6, GridY = -6, WidthMetres = 2.4, HeightMetres = 2.4,
                        },
                    },
                    Decals = new[]
                    {
                        new Decal
                        {
                            InstanceId = "tiles", AssetId = "heatshield_hex",
                            GridX = -6, GridY = -6, WidthCells = 12, HeightCells = 12,
                            TintArgb = 0xFF454B55u, TextureScale = 0.5,
                            TargetPartInstanceIds = new[] { "tank" }, AnchorPartInstanceId = "tank",
                        },
                    },
                };
                return DebugScenarios.LowEarthOrbitFromBlueprint("Repeated Decal Texture", design);
            }

            if (scenario.StartsWith("launchpreset:", StringComparison.OrdinalIgnoreCase))
            {
                var spec = scenario["launchpreset:".Length..];
                string structureId = null;
                // Example: "launchpreset:Big Rocket@pad_b" launches the built-in "Big Rocket" from
                // structure "pad_b". Without an '@', the structure comes from the Earth spawn pad.
                var markerIndex = spec.LastIndexOf('@');
                if (markerIndex >= 0)
                {
                    structureId = spec[(markerIndex + 1)..];
                    spec = spec[..markerIndex];
                }
                var blueprint = BuiltInBlueprintByName(spec);
                // If Earth has no spawn pad, the structure id stays null, and FreshLaunchWorld
                // receives no structure id.
                structureId ??= Mods.Catalogs.Structures.SpawnPadFor("earth")?.Id;
                return SavegameAdapter.FreshLaunchWorld(blueprint, "earth", spawnStructureId: structureId);
            }

            if (scenario.StartsWith("launch:", StringComparison.OrdinalIgnoreCase))
            {
                // Same parsing as launchpreset, but the design is loaded from the blueprint store
                // instead of the built-in list. Example: "launch:MyShip@pad_b".
                var spec = scenario["launch:".Length..];
                string structureId = null;
                var markerIndex = spec.LastIndexOf('@');
                if (markerIndex >= 0)
                {
                    structureId = spec[(markerIndex + 1)..];
                    spec = spec[..markerIndex];
                }
                var blueprint = new BlueprintStore().Load(spec);
                structureId ??= Mods.Catalogs.Structures.SpawnPadFor("earth")?.Id;
                return SavegameAdapter.FreshLaunchWorld(blueprint, "earth", spawnStructureId: structureId);
            }

            // The three Moon scenarios match their constant names exactly and are checked last
            // before the fallback.
            if (scenario == MoonColonyScenario)
                return MoonColonyWorld();
            if (scenario == MoonProspectScenario)
                return MoonProspectWorld();
            if (scenario == MoonAuthoredScenario)
                return MoonAuthoredWorld(_shotModId);
            // Any other name, including names that fell through the branches above, is resolved by
            // DebugScenarios.ByName.
            return DebugScenarios.ByName(scenario);
    }
}
