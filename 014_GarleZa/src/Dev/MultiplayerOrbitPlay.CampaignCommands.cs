using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.Dev;

public partial class MultiplayerOrbitPlay : Node
{
    /// <summary>
    /// One line of the probe's pilot script.
    /// </summary>
    /// <remarks>
    /// The campaign words (<c>launch</c> through <c>rules</c> and the reading ones
    /// beyond) live here rather than in the main dispatcher purely so that one stays
    /// inside the chained-switch budget; the two halves share nothing but the
    /// session and the flight screen, which is what they are.
    /// </remarks>
    private bool RunCampaignCommand(string[] words, string command,
        GameSession session, FlightScene flight, double now)
    {
        WorldState world = session.World;
        // flown is null when there is no active vessel, so every case that reads it checks first
        // or goes through ?. to reach it.
        Vessel flown = world.HasActiveVessel ? world.ActiveVessel : null;
        switch (words[0])
        {
            case "bonds":
            {
                GridBlueprint bondedBlueprint = flown?.Blueprint;
                if (bondedBlueprint == null)
                {
                    GD.Print("MP_ORBIT bonds: no craft");
                    return true;
                }

                Assembly structure = flown.Structure;
                // The same set the host undocks along, so the precomputed split
                // below is the split the authority would actually produce: a
                // cargo bay's opening is not a connection in either place.
                HashSet<string> open = CargoBayResolver.OpenWallIds(flown.State);
                for (int b = 0; b < bondedBlueprint.DockBonds.Count; b++)
                {
                    DockBond bond = bondedBlueprint.DockBonds[b];
                    StructureBond graphBond = null;
                    // Only dock and rotating-dock bonds count. If several match, the last one
                    // wins. A pair joined any other way falls through to the in-chunk branch.
                    foreach (StructureBond candidate in structure.Bonds)
                    {
                        bool undockable = candidate.Kind == BondKind.Dock
                            || candidate.Kind == BondKind.RotatingDock;
                        if (!undockable)
                        {
                            continue;
                        }
                        // A blueprint bond has no direction, so the graph bond matches with its
                        // parent and child either way round.
                        if ((candidate.ParentPartId == bond.A && candidate.ChildPartId == bond.B)
                            || (candidate.ParentPartId == bond.B && candidate.ChildPartId == bond.A))
                        {
                            graphBond = candidate;
                        }
                    }

                    // The split as a server would produce it now, in pieces only:
                    // a graph bond cuts its component, an in-chunk mate is refused
                    // rather than carved out of its chunk.
                    List<int> split = new List<int>();
                    if (graphBond != null)
                    {
                        foreach (StructureSurgery.Piece piece in StructureSurgery.DetachBond(
                                     structure, graphBond.Id,
                                     flown.State.JointAngle))
                        {
                            // A piece's size is the total of parts over all its chunks, so the
                            // split reads in parts on both branches.
                            int count = 0;
                            foreach (GridBlueprint chunk in piece.Structure.Chunks)
                            {
                                count += chunk.Parts.Count;
                            }
                            split.Add(count);
                        }
                    }
                    else
                    {
                        // A part that is in no segment gives a negative index, and the bond then
                        // prints an empty split.
                        int partChunk = structure.SegmentOf(bond.A);
                        if (partChunk >= 0)
                        {
                            foreach (HashSet<string> seg in GridBlueprintUndock.PartitionExcludingBond(
                                         structure.Segments[partChunk], bond, open))
                            {
                                split.Add(seg.Count);
                            }
                        }
                    }

                    GD.Print($"MP_ORBIT bonds {b}: {bond.A} <-> {bond.B} " +
                             $"{(graphBond != null ? "graph" : "in-chunk")} " +
                             $"split=[{string.Join(",", split)}]");
                }
                GD.Print($"MP_ORBIT bonds total={bondedBlueprint.DockBonds.Count} " +
                         $"graphBonds={structure.Bonds.Count} chunks={structure.Chunks.Count} " +
                         $"parts={bondedBlueprint.Parts.Count}");
            }

                return true;
            case "undockat":
                // Send the host a port to undock, as the button would, from the
                // craft that is flown: the graph carve and the immediate descent
                // only talk to it, and every client should then draw two craft.
                if (flown == null || flown.Remote
                    || flown.Blueprint is not { } flownBlueprint
                    || words.Length < 2)
                {
                    GD.Print("MP_ORBIT undockat: nothing to undock");
                    return true;
                }

                // A number within the bond list picks that bond's A part. Anything else, including
                // an out-of-range or negative number, is sent as a literal instance id. For
                // example, with three bonds "undockat 1" sends DockBonds[1].A and "undockat 7"
                // sends "7".
                string whichPort = int.TryParse(words[1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int portIndex)
                    && portIndex >= 0 && portIndex < flownBlueprint.DockBonds.Count
                    ? flownBlueprint.DockBonds[portIndex].A
                    : words[1];
                session.Sim.Input.UndockPortInstanceId = whichPort;
                GD.Print($"MP_ORBIT undockat {whichPort} on {flown.Id} " +
                         $"parts={flownBlueprint.Parts.Count} t={world.SimTime:0.00}");
                _phase = "undock";
                return true;
            case "soi":
                // What the celestia of every system name when this host catalogs
                // them, and each one's SOI cap: a body with no declared cap whose
                // children it owns swallows their SOIs whole, which is what made a
                // catalog star one flat field of star-sized discs and left a moon
                // site unreachable until the app had warped a long way out.
                foreach (CelestialBody celestial in world.SolarSystem.Bodies)
                {
                    GD.Print(string.Create(CultureInfo.InvariantCulture, 
                        $"MP_ORBIT soi {celestial.Id} parent={celestial.Parent?.Id ?? "-"} " +
                        $"radius={celestial.Radius:0} soi={celestial.SoiRadius:0} " +
                        $"mu={celestial.Mu:G4} barycenter={celestial.IsBarycenter} " +
                        $"kind={celestial.Kind} " +
                        $"gas={celestial.Gas != null} water={celestial.Water != null}"));
                }
                return true;
            case "dv":
                // Add a tangential change directly, and let it be the thing whose
                // conic says where the craft is bound: a +9 arrow could not warp
                // the eleven minutes a hyperbola has to the probe's moon, and the
                // move that would has to change the energy instead. One step above
                // escape does it, which is a few percent of this circular orbit.
                if (flown == null || flown.Remote)
                {
                    GD.Print("MP_ORBIT dv: no local craft");
                    return true;
                }

                // The change is added along the current velocity, whatever the name. A speed of
                // 2000 with dv 100 becomes 2100, and a negative argument slows the craft by the
                // same rule.
                Vec2D radial = flown.State.Velocity;
                flown.State.Velocity = radial + (radial * (Number(words, 1, 100.0) / radial.Length));
                // Every placing command here wakes the vessel and drops its rails, so the edited
                // state is the one stepped from rather than one carried on from before.
                flown.Sleeping = false;
                flown.Rails = null;
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT dv {Number(words, 1, 100.0)}: speed " +
                    $"{radial.Length:0.0} -> {flown.State.Velocity.Length:0.0} " +
                    $"body={flown.PrimaryBody.Id} t={world.SimTime:0.00}"));
                return true;
            case "clocks":
                // The two clocks and the session's agreement with them, so a run
                // that says an event is five minutes out by firing at zero is
                // distinguishable from one that is gambling on a fresh estimate.
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT clocks system={world.Galaxy.CurrentSystemId} " +
                    $"sim={world.SimTime:R} universe={world.UniverseTime.Seconds:R} " +
                    $"offset={world.Galaxy.UniverseTimeOffset.Seconds:R} " +
                    $"sync={session.SyncState} ahead={session.SecondsAheadOfServer:R}"));
                return true;
            case "jumpto":
                // Put the flown craft a few tenths apart from another one around the same
                // body, so a dispute that matters fast — astronauts arguing over a seat —
                // is reachable without flying a suit around until the rate limit lapses.
                string target = words.Length > 1 ? words[1] : null;
                // The target is looked up by id first and then by name.
                Vessel tvessel = target != null ? world.ById(target) ?? VesselNamed(session, target) : null;
                if (flown == null || flown.Remote || tvessel == null || tvessel.PrimaryBody != flown.PrimaryBody)
                {
                    GD.Print("MP_ORBIT jumpto: needs a local craft and a target on the same body");
                    return true;
                }

                double gap = Number(words, 2, 50.0);
                // The gap and the closing speed both lie along the world X axis, not along the
                // orbit. For example, "jumpto B 50 2" puts the craft 50 m to +X of B, moving 2 m/s
                // towards it.
                flown.State.Position = tvessel.State.Position + new Vec2D(gap, 0.0);
                flown.State.Velocity = tvessel.State.Velocity
                    + new Vec2D(-Number(words, 3, 0.0), 0.0);
                flown.Sleeping = false;
                flown.Rails = null;
                GD.Print(FormattableString.Invariant(
                    $"MP_ORBIT jumpto {tvessel.Id} gap={gap} sync={session.SyncState} t={world.SimTime:0.00}"));
                return true;
            case "orbit":
                // The flown craft's orbit as the app reckons it, so its reading can be
                // checked against the host's rather than taken on trust.
                if (flown == null)
                {
                    return true;
                }

                // The solver can return null, and the print then leaves the element fields blank.
                // The nan flag checks only the X components.
                KeplerianElements answer = OrbitSolver.FromStateVector(
                    flown.State.Position, flown.State.Velocity,
                    world.EffectiveMu(flown.PrimaryBody));
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT orbit {flown.Id} body={flown.PrimaryBody.Id} r={flown.State.Position.Length:0} " +
                    $"v={flown.State.Velocity.Length:0.0} e={answer?.Eccentricity:0.#####} a={answer?.SemiMajorAxis:0} " +
                    $"pe={answer?.PeriapsisRadius:0} t={world.SimTime:0.00} " +
                    $"nan={double.IsNaN(flown.State.Position.X) || double.IsNaN(flown.State.Velocity.X)}"));
                return true;
            case "bodies":
                // The bodies one navigable star catalogs, so an expected index can be
                // checked against the host on both sides rather than trusted to agree.
                StarSystemDef dissected = GalacticCatalog.Default.TryById(
                    words.Length > 1 ? words[1] : "");
                if (dissected == null)
                {
                    GD.Print("MP_ORBIT bodies: unknown system");
                    return true;
                }

                List<string> bodies = new();
                foreach (BodyDef body in StarSystemContent.BuildCatalog(dissected))
                {
                    bodies.Add(body.Atmosphere is { } gas
                        ? FormattableString.Invariant(
                            $"{body.Id}[g={body.SurfaceGravity:0.0},air={gas.SurfaceDensity:0.###}]")
                        : FormattableString.Invariant(
                            $"{body.Id}[g={body.SurfaceGravity:0.0}]"));
                }
                GD.Print($"MP_ORBIT bodies {dissected.Id} navigable={dissected.IsNavigable}: " +
                    string.Join(" ", bodies));
                return true;
            case "journey":
                // Leave the introductory system for the specified one, as the button would.
                session.Client?.RequestJourney();
                GD.Print("MP_ORBIT journey requested");
                return true;
            case "jstate":
                // Where this host has put the world and whether it believes it is private.
                GameSession jstate = session;
                GD.Print($"MP_ORBIT jstate system={world.Galaxy.CurrentSystemId} home={world.Galaxy.HomeSystemId} journey={jstate.Client?.IsJourney} inter={flown != null && world.Galaxy.IsInterstellar(flown.Id)} private={world.PrivateInterstellarAuthority} sync={session.SyncState} vessels={world.Vessels.Count}");
                return true;
            case "stars":
                // The navigable stars around home and the bodies each one catalogs.
                StarSystemDef home = GalacticCatalog.Default.TryById("sol");
                foreach (StarSystemDef star in GalacticCatalog.Default.QueryCircle(
                             home.PositionLightYears, Number(words, 1, 12.0), 30))
                {
                    if (!star.IsNavigable)
                    {
                        continue;
                    }

                    List<string> starBodies = new List<string>();
                    foreach (BodyDef starBody in StarSystemContent.BuildCatalog(star))
                    {
                        starBodies.Add(starBody.Id);
                    }
                    GD.Print($"MP_ORBIT star {star.Id} \"{star.Name}\": {string.Join(" ", starBodies)}");
                }
                return true;
            case "tp":
                // Teleport the player into an orbit, onto a surface or to another player.
                string tpKind = words.Length > 1 ? words[1] : "";
                string tpResult;
                if (tpKind == "orbit" && words.Length > 2)
                {
                    tpResult = session.Teleport(TeleportDestination.InOrbit(words[2],
                        new OrbitSpawn(Number(words, 3, 400.0) * 1e3, Number(words, 4, 0.0), false)));
                }
                else if (tpKind == "surface" && words.Length > 2)
                {
                    tpResult = session.Teleport(TeleportDestination.Surface(words[2],
                        words.Length > 3 ? words[3] : null));
                }
                else if (tpKind == "player" && words.Length > 2)
                {
                    tpResult = PlayerNamed(session, words[2]) is { } tpPlayer
                        ? session.TeleportTo(tpPlayer.Id)
                        : "no such player";
                }
                else
                {
                    tpResult = "usage: tp orbit BODY KM [PHASE] | tp surface BODY [STRUCTURE] | tp player NAME";
                }
                // A null result means the request went out with no immediate answer.
                GD.Print($"MP_ORBIT tp {command}: {tpResult ?? "requested"}");
                _phase = "tp";
                return true;
            case "watchacross":
                if (words.Length < 2 || PlayerNamed(session, words[1]) is not { } watched)
                {
                    GD.Print("MP_ORBIT watchacross: no such player");
                    return true;
                }

                GD.Print($"MP_ORBIT watchacross {watched.Name}: " +
                         $"{session.SpectateAcrossSystems(watched.Id) ?? "requested"}");
                _phase = "watch";
                return true;
            case "visit":
            case "goto":
                // What the player list offers for another player, and with goto, taking it.
                if (words.Length < 2 || PlayerNamed(session, words[1]) is not { } visited)
                {
                    GD.Print($"MP_ORBIT {words[0]}: no such player");
                    return true;
                }

                Vessel mine = session.World.HasActiveVessel ? session.World.ActiveVessel : null;
                Vessel theirs = session.CraftToVisitOf(visited.Id);
                // Spectating is offered across systems, or for a craft here that is not the one
                // this player flies. Goto needs a craft to visit or a flight in another system,
                // and also CanTeleport.
                bool canSpectate = session.CanSpectateAcrossSystems(visited.Id)
                    || (theirs != null && (mine == null || theirs.Id != mine.Id));
                bool canGo = (theirs != null || session.FliesInAnotherSystem(visited.Id))
                    && session.CanTeleport;
                GD.Print($"MP_ORBIT visit {visited.Name}: spectate={canSpectate} goto={canGo} " +
                         $"where=\"{session.PlayerLocation(visited.Id)}\" " +
                         $"reason=\"{session.VisitUnavailableReason(visited.Id)}\"");
                if (words[0] == "goto")
                {
                    GD.Print($"MP_ORBIT goto {visited.Name}: " +
                             $"{(canGo ? session.TeleportTo(visited.Id) ?? "requested" : "not offered")}");
                }
                _phase = words[0];
                return true;
            case "hopto":
                // Move the suit beside the target as it stands beside the nearest craft,
                // turned with the target.
                Vessel hopTarget = words.Length > 1 ? VesselNamed(session, words[1]) : null;
                if (flown == null || flown.Kind != VesselKind.Astronaut || hopTarget == null)
                {
                    GD.Print("MP_ORBIT hopto: needs an astronaut and a target");
                    return true;
                }

                Vessel reference = null;
                // The reference is the nearest craft to the suit around the same body, never the
                // target or the suit itself. Anything on another body is skipped because positions
                // are only compared around one body.
                foreach (Vessel other in world.Vessels)
                {
                    if (other == flown || other == hopTarget || other.Kind != VesselKind.Player
                        || other.PrimaryBody != flown.PrimaryBody)
                    {
                        continue;
                    }
                    if (reference == null
                        || (other.State.Position - flown.State.Position).Length
                           < (reference.State.Position - flown.State.Position).Length)
                    {
                        reference = other;
                    }
                }
                // The target was looked up by name with no body test, so its body is checked here
                // before its position is used.
                if (reference == null || hopTarget.PrimaryBody != flown.PrimaryBody)
                {
                    GD.Print("MP_ORBIT hopto: no reference craft");
                    return true;
                }

                // The suit keeps its offset from the nearest craft, turned by how much the target
                // is rotated relative to that craft. For example, 3 m along +X of a reference at
                // angle 0, hopped to a target at π/2, lands 3 m along +Y of the target.
                Vec2D offset = flown.State.Position - reference.State.Position;
                double turnBy = hopTarget.State.Angle - reference.State.Angle;
                flown.State.Position = hopTarget.State.Position
                    + Rotate(offset, Math.Cos(turnBy), Math.Sin(turnBy));
                // The target's velocity is copied unrotated so the suit drifts with the target
                // rather than with the reference.
                flown.State.Velocity = hopTarget.State.Velocity;
                flown.Rails = null;
                flown.Sleeping = false;
                GD.Print(FormattableString.Invariant(
                    $"MP_ORBIT hopto {hopTarget.Id} from {reference.Id} offset={offset.Length:0.00} m"));
                return true;
            case "drill":
                // Toggle the flown craft's drill by its one-based index.
                int wantedDrill = (int)Number(words, 1, 1.0);
                int drills = 0;
                if (flown?.Blueprint is { } drillBlueprint)
                {
                    foreach (GridPart part in drillBlueprint.Parts)
                    {
                        if (PartCatalog.Resolve(part)?.Drill == null)
                        {
                            continue;
                        }
                        // This pre-increment makes the index one-based. The break leaves drills
                        // equal to the wanted index, which skips the shortage message below. An
                        // index of 0 or below matches nothing and prints nothing.
                        if (++drills == wantedDrill)
                        {
                            session.Sim.Input.ToggleDrillInstanceId = part.InstanceId;
                            GD.Print($"MP_ORBIT drill {wantedDrill}: toggled {part.InstanceId} " +
                                     $"digging={flown.State.DiggingDrillIds.Count}");
                            break;
                        }
                    }
                }
                if (drills < wantedDrill)
                {
                    GD.Print($"MP_ORBIT drill {wantedDrill}: the craft has {drills} drill(s)");
                }
                return true;
            case "hostseat":
            case "hostdock":
                // On the hosting player's authority world: seat a suit beside a craft, or
                // bring the second craft's docking port onto the first one's.
                SessionHost host = LocalServer.Host;
                if (host == null || words.Length < 3)
                {
                    GD.Print($"MP_ORBIT {words[0]}: needs the hosting player and two ids");
                    return true;
                }

                // The authority world is found from the second id, and the first id must then be
                // in that same world for the lookup below to succeed.
                WorldState authority = host.AuthorityWorldOwning(words[2]);
                Vessel first = authority?.ById(words[1]);
                Vessel second = authority?.ById(words[2]);
                if (authority == null || first == null || second == null
                    || first.PrimaryBody != second.PrimaryBody)
                {
                    GD.Print($"MP_ORBIT {words[0]}: both must be in one authority world around one body");
                    return true;
                }

                if (words[0] == "hostseat")
                {
                    Vessel beside = null;
                    foreach (Vessel other in authority.Vessels)
                    {
                        if (other == first || other == second || other.Kind != VesselKind.Player
                            || other.PrimaryBody != first.PrimaryBody)
                        {
                            continue;
                        }
                        if (beside == null
                            || (other.State.Position - first.State.Position).Length
                               < (beside.State.Position - first.State.Position).Length)
                        {
                            beside = other;
                        }
                    }
                    if (beside == null)
                    {
                        GD.Print("MP_ORBIT hostseat: no reference craft beside the suit");
                        return true;
                    }

                    // This is the same stand-beside move as hopto, but on the host's authority
                    // world. The second id is the target, and the nearest other craft to the suit
                    // is the reference.
                    Vec2D seatOffset = first.State.Position - beside.State.Position;
                    double seatTurn = second.State.Angle - beside.State.Angle;
                    first.State.Position = second.State.Position
                        + Rotate(seatOffset, Math.Cos(seatTurn), Math.Sin(seatTurn));
                    first.State.Velocity = second.State.Velocity;
                    first.Rails = null;
                    first.Sleeping = false;
                    GD.Print(FormattableString.Invariant(
                        $"MP_ORBIT hostseat {first.Id} beside {second.Id} (from {beside.Id}, offset {seatOffset.Length:0.00} m)"));
                    return true;
                }

                if (!PortCentre(first, (int)Number(words, 3, 0.0), out Vec2D firstPort)
                    || !PortCentre(second, (int)Number(words, 4, 0.0), out Vec2D secondPort))
                {
                    GD.Print("MP_ORBIT hostdock: both craft need that docking port");
                    return true;
                }

                // Math.Sign of the port's local Y gives the side of the first craft the port
                // faces, so dockSide is a unit step outward from it. A port at local Y = 0 gives a
                // zero step and no stand-off.
                Vec2D dockSide = new Vec2D(0.0, Math.Sign(firstPort.Y));
                // When both ports sit on the same side of their own craft, the second craft is
                // turned half a circle so the two ports face each other. When they sit on opposite
                // sides, it keeps the first craft's angle.
                double flip = Math.Sign(firstPort.Y) == Math.Sign(secondPort.Y) ? Math.PI : 0.0;
                double firstCos = Math.Cos(first.State.Angle);
                double firstSin = Math.Sin(first.State.Angle);
                double secondAngle = first.State.Angle + flip;
                Vec2D portPoint = first.State.Position + Rotate(firstPort, firstCos, firstSin);
                second.State.Angle = secondAngle;
                // The second craft's port lands 0.7 m outward from the first craft's port. For
                // example, with both angles 0, firstPort (0,2) and secondPort (0,2): the flip
                // makes the second port (0,-2), so its centre goes to (0,2) + (0,0.7) - (0,-2) =
                // (0,4.7).
                second.State.Position = portPoint + Rotate(dockSide, firstCos, firstSin) * 0.7
                    - Rotate(secondPort, Math.Cos(secondAngle), Math.Sin(secondAngle));
                // Copying both velocities makes the pair move as one body from the first step, so
                // the gap set above is still the gap the host measures.
                second.State.Velocity = first.State.Velocity;
                second.State.AngularVelocity = first.State.AngularVelocity;
                second.Rails = null;
                second.Sleeping = false;
                first.Sleeping = false;
                GD.Print(FormattableString.Invariant(
                    $"MP_ORBIT hostdock {second.Id} to {first.Id} gap={(second.State.Position - first.State.Position).Length:0.00} m"));
                return true;
            case "hosttilt":
            case "hostnear":
            case "hostput":
            case "hostspread":
                // Place craft on the hosting player's authority world directly.
                SessionHost placer = LocalServer.Host;
                if (placer == null || words.Length < 3)
                {
                    GD.Print($"MP_ORBIT {words[0]}: needs the hosting player and arguments");
                    return true;
                }

                // hostnear names the suit first and the craft second. The other three commands
                // name the craft first.
                string placedId = words[0] == "hostnear" ? words[2] : words[1];
                WorldState placeWorld = placer.AuthorityWorldOwning(placedId);
                Vessel placed = placeWorld?.ById(placedId);
                if (placeWorld == null || placed == null)
                {
                    GD.Print($"MP_ORBIT {words[0]}: no such craft in an authority world");
                    return true;
                }

                CelestialBody ground = placed.PrimaryBody;
                // up is the unit vector from the body's centre to the craft, and along is up
                // turned a quarter.
                Vec2D up = placed.State.Position.Normalized();
                Vec2D along = new Vec2D(-up.Y, up.X);
                double surfaceAngle = Math.Atan2(up.Y, up.X);
                if (words[0] == "hostput")
                {
                    // Subtracting the altitude above the surface from the distance to the centre
                    // gives the ground radius under the craft. The craft is placed that far out
                    // plus the first argument, 1000 m by default.
                    double surfaceRadius = placed.State.Position.Length
                        - ground.SurfaceAltitudeAt(placed.State.Position);
                    TeleportPlacement.PlaceAt(placeWorld, placed, ground,
                        up * (surfaceRadius + Number(words, 2, 1000.0)),
                        along * Number(words, 3, 0.0) + up * Number(words, 4, 0.0),
                        placed.State.Angle);
                    placed.Rails = null;
                    placed.Sleeping = false;
                    GD.Print(string.Create(CultureInfo.InvariantCulture, 
                        $"MP_ORBIT hostput {placed.Id} agl={ground.SurfaceAltitudeAt(placed.State.Position):0.0} " +
                        $"vel=({placed.State.Velocity.Dot(along):0.0} along, {placed.State.Velocity.Dot(up):0.0} up)"));
                    return true;
                }

                if (words[0] == "hosttilt")
                {
                    // surfaceAngle + π/2 is the upright angle hostspread also uses. The argument
                    // leans the craft from it in degrees, 30 by default.
                    double tilt = surfaceAngle + Math.PI / 2.0 + Number(words, 2, 30.0) * Math.PI / 180.0;
                    TeleportPlacement.PlaceAt(placeWorld, placed, ground,
                        TeleportPlacement.GroundedPosition(placed, ground, surfaceAngle, tilt, 0.0),
                        Vec2D.Zero, tilt);
                    placed.Rails = null;
                    placed.Sleeping = false;
                    GD.Print(string.Create(CultureInfo.InvariantCulture, 
                        $"MP_ORBIT hosttilt {placed.Id} by {Number(words, 2, 30.0):0.0} deg " +
                        $"agl={ground.SurfaceAltitudeAt(placed.State.Position):0.00}"));
                    return true;
                }

                if (words[0] == "hostnear")
                {
                    Vessel suit = placeWorld.ById(words[1]);
                    if (suit == null || suit.PrimaryBody != ground)
                    {
                        GD.Print("MP_ORBIT hostnear: the suit must be in the same world around the same body");
                        return true;
                    }

                    // The stand-off is in the craft's frame: the X word along its local X, and the
                    // Y word negated. The default is 3 m along local X.
                    Vec2D standOff = new Vec2D(Number(words, 3, 3.0), -Number(words, 4, 0.0));
                    suit.State.Position = placed.State.Position
                        + Rotate(standOff, Math.Cos(placed.State.Angle), Math.Sin(placed.State.Angle));
                    suit.State.Velocity = placed.State.Velocity;
                    suit.Rails = null;
                    suit.Sleeping = false;
                    if (suit.State.Astronaut is { } suitState)
                    {
                        // The suit is moved away from any rung it held, so the ladder ids are
                        // cleared with it.
                        suitState.LadderVesselId = null;
                        suitState.LadderPartId = null;
                    }
                    GD.Print(FormattableString.Invariant(
                        $"MP_ORBIT hostnear {suit.Id} at {(suit.State.Position - placed.State.Position).Length:0.00} m from {placed.Id}"));
                    return true;
                }

                // The spacing is floored at 1 m, so a zero or negative argument cannot stack craft
                // on one spot.
                double spacing = Math.Max(1.0, Number(words, 2, 8.0));
                double spreadSide = Number(words, 3, 0.0);
                int spread = 0;
                foreach (Vessel other in placeWorld.Vessels)
                {
                    // Only uncrewed craft that have a blueprint, orbit the same body and lie
                    // within 2000 m are moved. The placed craft itself stays where it is and is
                    // the origin of the row.
                    if (other == placed || other.Kind != VesselKind.Player || other.Blueprint == null
                        || other.PrimaryBody != ground
                        || (other.State.Position - placed.State.Position).Length > 2000.0)
                    {
                        continue;
                    }

                    int aboard = 0;
                    foreach (IReadOnlyList<CrewMember> crew in other.State.CrewByPart.Values)
                    {
                        aboard += crew.Count;
                    }
                    if (aboard > 0)
                    {
                        continue;
                    }

                    spread++;
                    // With side 0 the slots alternate 1, -1, 2, -2, 3 for the first, second, third
                    // craft found. A positive side gives 1, 2, 3 and a negative one gives -1, -2,
                    // -3, all on one side of the placed craft.
                    int slot = spreadSide != 0.0
                        ? Math.Sign(spreadSide) * spread
                        : (spread % 2 == 1 ? 1 : -1) * ((spread + 1) / 2);
                    // The arc length is turned into an angle around the body. For example, slot 2
                    // at 8 m spacing on a craft 600000 m from the centre is 16 / 600000 ≈ 2.7e-5
                    // rad. The radius is the placed craft's own distance from the centre, not the
                    // ground radius.
                    double slotAngle = surfaceAngle + slot * spacing / placed.State.Position.Length;
                    TeleportPlacement.PlaceAt(placeWorld, other, ground,
                        TeleportPlacement.GroundedPosition(other, ground, slotAngle, slotAngle + Math.PI / 2.0, 0.0),
                        Vec2D.Zero, slotAngle + Math.PI / 2.0);
                    other.Rails = null;
                    other.Sleeping = false;
                }
                GD.Print(FormattableString.Invariant(
                    $"MP_ORBIT hostspread {spread} craft every {spacing:0.0} m from {placed.Id} side={spreadSide:0}"));
                return true;
            case "persist":
                // What the world keeps across a save: flags, rocks, collected cells and digs.
                List<string> flags = new List<string>();
                foreach (PlantedFlag flag in world.PlantedFlags)
                {
                    flags.Add(FormattableString.Invariant($"{flag.Id}@{flag.BodyId}:{flag.SurfaceAngle:0.00000}"));
                }
                List<string> rocks = new List<string>();
                foreach (DroppedRock rock in world.DroppedRocks)
                {
                    rocks.Add(rock.BodyId);
                }
                int collectedCells = 0;
                foreach (HashSet<long> cells in world.CollectedRockCells.Values)
                {
                    collectedCells += cells.Count;
                }
                List<string> digs = new List<string>();
                foreach (CelestialBody dug in world.SolarSystem.Bodies)
                {
                    int editedChunks = dug.SnapshotMaterialEdits().Length;
                    if (dug.Digs.Count > 0 || editedChunks > 0)
                    {
                        digs.Add($"{dug.Id}x{dug.Digs.Count}+{editedChunks}chunks");
                    }
                }
                GD.Print($"MP_ORBIT persist system={world.Galaxy.CurrentSystemId} " +
                         $"flags=[{string.Join(" ", flags)}] rocks=[{string.Join(" ", rocks)}] " +
                         $"collectedCells={collectedCells} digs=[{string.Join(" ", digs)}]");
                return true;
            case "spectatep":
                if (words.Length < 2 || PlayerNamed(session, words[1]) is not { } spectated)
                {
                    GD.Print("MP_ORBIT spectatep: no such player");
                    return true;
                }

                GD.Print($"MP_ORBIT spectatep {spectated.Name}: " +
                         $"{flight.Controller.SpectatePlayer(spectated.Id)} " +
                         $"across={session.SpectatingAcrossSystems}");
                _phase = "spectate";
                return true;
            case "elsewhere":
                // The player's craft in other systems, as the host last listed them.
                foreach (CraftElsewhere listed in session.Client?.CraftsElsewhere
                                                   ?? Array.Empty<CraftElsewhere>())
                {
                    GD.Print($"MP_ORBIT elsewhere {listed.VesselId} \"{listed.Name}\" " +
                             $"system={listed.SystemId} {listed.Situation} {listed.BodyName} " +
                             $"pilot={listed.Pilot ?? "-"}");
                }
                GD.Print($"MP_ORBIT elsewhere: {session.Client?.CraftsElsewhere.Count ?? 0} listed " +
                         $"(rev {session.Client?.CraftsElsewhereRevision}), asking again");
                session.Client?.RequestCraftsElsewhere();
                return true;
            case "flyelse":
                IReadOnlyList<CraftElsewhere> elsewhere = session.Client?.CraftsElsewhere;
                string flyId = words.Length > 1
                    ? words[1]
                    : elsewhere is { Count: > 0 } ? elsewhere[0].VesselId : null;
                GD.Print($"MP_ORBIT flyelse {flyId ?? "?"}: " +
                         $"{(flyId == null ? "nothing listed" : session.Client?.FlyCraftElsewhere(flyId) ?? "requested")}");
                session.Client?.RequestCraftsElsewhere();
                _phase = "flyelse";
                return true;
            case "target":
                string targetName = words.Length > 1 ? words[1] : "none";
                Vessel navTarget = targetName == "none" ? null : VesselNamed(session, targetName);
                // "none" clears the target. An unknown name prints set=false without calling
                // TrySetNavTargetVessel.
                bool targetSet = targetName == "none"
                    ? world.TrySetNavTargetVessel(null)
                    : navTarget != null && world.TrySetNavTargetVessel(navTarget.Id);
                string policy = navTarget == null || flown == null
                    ? ""
                    : NavigationTargetPolicy.Evaluate(world, flown, navTarget).Message;
                GD.Print($"MP_ORBIT target {targetName}: set={targetSet} " +
                         $"now={world.NavTargetVesselId ?? "none"} {policy}");
                return true;
            case "targetbody":
                world.SetNavTargetBody(words.Length > 1 && words[1] != "none" ? words[1] : null);
                GD.Print($"MP_ORBIT targetbody: now={world.NavTargetBodyId ?? "none"}");
                return true;
            case "passes":
                List<RendezvousPass> passes = PassesToTarget(world, flown, out string passesWhy);
                if (passes == null)
                {
                    GD.Print($"MP_ORBIT passes: {passesWhy}");
                }
                else
                {
                    List<string> passLines = new List<string>();
                    foreach (RendezvousPass pass in passes)
                    {
                        passLines.Add(string.Create(CultureInfo.InvariantCulture, 
                            $"in {pass.EncounterTime - world.SimTime:0} s at {pass.MinDistance:0} m, " +
                            $"{pass.RelativeVelocity.Length:0.0} m/s"));
                    }
                    GD.Print("MP_ORBIT passes: " +
                             (passLines.Count == 0 ? "none" : string.Join("; ", passLines)));
                }
                return true;
            case "warpmeet":
                // Warp to shortly before a pass by the target.
                List<RendezvousPass> meetPasses = PassesToTarget(world, flown, out string meetWhy);
                if (meetPasses == null || meetPasses.Count == 0 || flown == null)
                {
                    // meetWhy is null when the list exists but is empty, so the fallback names
                    // that case.
                    GD.Print($"MP_ORBIT warpmeet: {meetWhy ?? "no pass ahead"}");
                    return true;
                }

                // The pass index is clamped into the list, and the lead is seconds before the
                // encounter. For example, "warpmeet 5 60" with three passes warps to 60 s before
                // pass 2.
                RendezvousPass meet = meetPasses[(int)Math.Clamp(Number(words, 1, 0.0), 0.0, meetPasses.Count - 1)];
                WarpTo(session, meet.EncounterTime - Number(words, 2, 30.0), meet.VesselPosition,
                    flown.PrimaryBody.Id);
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT warpmeet: pass in {meet.EncounterTime - world.SimTime:0} s at {meet.MinDistance:0} m; " +
                    $"can control time={session.CanControlTime}"));
                _phase = "warpmeet";
                return true;
            case "warpfor":
                // Ask the conic forward and warp to where the craft will then be, so a
                // departure or an arrival can be reached without sitting through it. On
                // a host the vessel is the player's own; on a guest it is theirs too,
                // which is what exercises warping while in command of someone else.
                if (flown == null)
                {
                    return true;
                }

                double seconds = Number(words, 1, 600.0);
                KeplerianElements orbit = OrbitSolver.FromStateVector(
                    flown.State.Position, flown.State.Velocity,
                    world.EffectiveMu(flown.PrimaryBody));
                if (orbit == null)
                {
                    GD.Print("MP_ORBIT warpfor: no conic");
                    return true;
                }

                OrbitState there = OrbitSolver.StateAtTime(orbit, seconds);
                // The warp target time is the current sim time plus the same seconds the conic was
                // asked forward, so the position and the time belong together.
                WarpTo(session, world.SimTime + seconds, there.Position, flown.PrimaryBody.Id);
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT warpfor {seconds:0} s; can control time=" +
                    $"{session.CanControlTime} refusal={session.WarpRefusal() ?? "none"}"));
                _phase = "warpfor";
                return true;
            case "warpidx":
                // Reach a warp index by whatever means will take it. StepWarp moves one
                // index at a time and the host clamps each one, so a target the pilot's
                // permission does not allow stops where it can and says so: this is how
                // a caller that cannot have a slider finds out which stops it may have.
                int ldIndex = (int)Number(words, 1, 0.0);
                // StepWarp takes a change, not an index. For example, with index 2 commanded,
                // "warpidx 5" asks for +3.
                session.StepWarp(ldIndex - session.Sim.TimeWarp.CommandedIndex);
                GD.Print($"MP_ORBIT warpidx {ldIndex}: now={session.Sim.TimeWarp.CommandedIndex} " +
                         $"rate={session.Sim.TimeWarp.EffectiveRate:R} " +
                         $"refusal={session.WarpRefusal() ?? "none"}");
                _phase = "warp";
                return true;
            case "pause":
                // Drop all the way back to the pause, which stops the reference as well.
                session.StepWarp(-4 - session.Sim.TimeWarp.CommandedIndex);
                GD.Print($"MP_ORBIT pause: idx={session.Sim.TimeWarp.CommandedIndex}");
                _phase = "pause";
                return true;
            case "evatake":
                // Put the first part a piece of crew aboard any other craft can reach into
                // their suit, the way the host asking would: this is what exercises a
                // craft flown over the wire having a part taken off it, whose cut the app
                // must then make rather than wait a second for a frame to say so.
                if (flown == null || flown.Kind != VesselKind.Astronaut)
                {
                    GD.Print("MP_ORBIT evatake: needs an astronaut");
                    return true;
                }

                // The first part that passes the check, across craft in world order, is taken.
                // Craft around another body are never tried.
                foreach (Vessel craftElsewhere in world.Vessels)
                {
                    if (craftElsewhere == flown || craftElsewhere.Blueprint == null
                        || craftElsewhere.PrimaryBody != flown.PrimaryBody)
                    {
                        continue;
                    }

                    foreach (GridPart part in craftElsewhere.Blueprint.Parts)
                    {
                        // Check takes the command by ref, so what is encoded below is the command
                        // as Check left it.
                        EvaBuildCommand taking = EvaBuildCommand.Take(craftElsewhere.Id, part.InstanceId);
                        if (EvaConstruction.Check(world, flown, ref taking) != EvaBuildRefusal.None)
                        {
                            continue;
                        }

                        session.Sim.Input.EvaBuildVesselId = craftElsewhere.Id;
                        session.Sim.Input.EvaBuildCommand = taking.Encode();
                        GD.Print($"MP_ORBIT evatake: {part.CatalogId} {part.InstanceId} of " +
                                 $"{craftElsewhere.Id}");
                        _phase = "eva";
                        return true;
                    }
                }
                GD.Print("MP_ORBIT evatake: nothing in reach to take");
                return true;
            case "evaground":
                // Stand the first part in the suit's bag somewhere it is allowed to put
                // one: a stretch of ground off the path from the craft, and in the air
                // when the ground is spoken for. A host that sent the refused places as
                // well as that one's client swallowed them.
                if (flown == null || flown.Kind != VesselKind.Astronaut
                    || SuitInventory.Bag(flown) is not { Count: > 0 } evaBag)
                {
                    GD.Print("MP_ORBIT evaground: needs an astronaut with a part in the bag");
                    return true;
                }

                // Away from the part (a supported cell stays in the bag rather than re-occupying
                // the spot it came from), and upright: the body's circle runs the same way
                // everywhere, so "along the circle from the suit" would include a spot at the
                // suit's feet, which is underground on a planet and refused on ground.
                Vec2D away = (flown.State.Position).Normalized();
                Vec2D alongGround = new Vec2D(-away.Y, away.X);
                EvaBuildRefusal sideRefusal = EvaBuildRefusal.None;
                double[] ranges = words.Length > 1
                    ? new[] { Number(words, 1, 2.2) }
                    : new[] { 2.2, 3.5, 5.0, 7.0, 10.0 };
                // Each range is tried on one side and then the other, nearest first. With no
                // argument the order is 2.2, -2.2, 3.5, -3.5 and so on. The refusal printed at the
                // end is the last one seen.
                foreach (double range in ranges)
                foreach (double side in new[] { 1.0, -1.0 })
                {
                    EvaBuildCommand putting = EvaBuildCommand.PlaceGround(
                        flown.Id, evaBag[0].Id,
                        flown.State.Position + (alongGround * (range * side)),
                        followSlope: true, rotation: 0, mirrored: false);
                    EvaConstruction.PlacementPreview seen =
                        EvaConstruction.PreviewPlacement(world, flown, in putting);
                    sideRefusal = seen.Refusal;
                    if (sideRefusal != EvaBuildRefusal.None)
                    {
                        continue;
                    }

                    session.Sim.Input.EvaBuildVesselId = flown.Id;
                    session.Sim.Input.EvaBuildCommand = putting.Encode();
                    GD.Print($"MP_ORBIT evaground: {evaBag[0].Part.CatalogId} {range * side:0.0} m from the suit");
                    _phase = "eva";
                    return true;
                }

                GD.Print($"MP_ORBIT evaground: no clear ground beside the suit ({sideRefusal})");
                return true;
            case "evaany":
                // Ask somebody aboard a crewed craft out, the way the trigger near a
                // seat would, so a test need not run a suit around the craft to find
                // them: and reporting whether it is mine, which is what decides who
                // hears about it and whether the broadcast lands the seat.
                if (flown == null)
                {
                    return true;
                }

                // Only the first occupied part, in the dictionary's order, and its first crew
                // member are asked out.
                foreach ((string partId, IReadOnlyList<CrewMember> occupants) in flown.State.CrewByPart)
                {
                    if (occupants.Count == 0)
                    {
                        continue;
                    }

                    session.Sim.Input.EvaExitPartInstanceId = partId;
                    session.Sim.Input.EvaExitCrewMemberId = occupants[0].Id;
                    GD.Print($"MP_ORBIT evaany: asked {occupants[0].Id} out of " +
                             $"{partId} (mine={session.IsMyCrew(occupants[0].Id)})");
                    _phase = "eva";
                    return true;
                }
                GD.Print("MP_ORBIT evaany: nobody aboard");
                return true;
            case "leavesync":
                GD.Print($"MP_ORBIT leavesync: {session.LeaveSync()}");
                return true;
            case "rawlease":
                // The bare request, bypassing the app's own refusal, so the host's
                // refusal to *transfer* can be exercised by asking it to transfer.
                if (words.Length < 2 || session.Client is not { } rawLeaseClient)
                {
                    GD.Print("MP_ORBIT rawlease: VESSELID");
                    return true;
                }

                rawLeaseClient.RequestLease(words[1]);
                GD.Print($"MP_ORBIT rawlease {words[1]} asked");
                return true;
            case "takeover":
                // Exercise the same path the menu's button takes, and report what the
                // app itself believed it could do: asking when it believes it may not
                // would be a bug in either this or the host.
                Vessel craft = words.Length > 1 ? VesselNamed(session, words[1]) : null;
                if (craft == null)
                {
                    GD.Print("MP_ORBIT takeover: no such craft");
                    return true;
                }

                // allowed is read before anything is asked, so it reports what the app believed
                // before the request. A remote craft goes through a lease on a guest, and anything
                // else is made active locally.
                bool allowed = session.CouldTakeOver(craft);
                if (session.Client is { } client && craft.Remote)
                {
                    client.RequestLease(craft.Id);
                }
                else
                {
                    world.TrySetActiveVessel(craft.Id);
                }
                GD.Print($"MP_ORBIT takeover {craft.Id}: couldTakeOver={allowed} " +
                         $"remote={craft.Remote}");
                _phase = "takeover";
                return true;
            case "watch":
                // Aim the flight camera at another craft, as the menu's watch list does:
                // the thing under test is what is drawn, not which craft the camera is
                // already on, so pick one away from the flown craft and say so.
                Vessel aimed = words.Length > 1 ? VesselNamed(session, words[1]) : null;
                GD.Print($"MP_ORBIT watch {aimed?.Id ?? "?"}: {aimed != null && flight.Controller.WatchVessel(aimed)}");
                _phase = "watch";
                return true;
            case "recover":
                // Bring the flown craft home, as the craft menu's button does.
                if (flown != null)
                {
                    session.Client?.RequestRecoverVessel(flown.Id);
                }
                GD.Print($"MP_ORBIT recover {flown?.Id}");
                return true;
            case "remove":
                // Delete the named craft, defaulting to the flown one which on a
                // guest is theirs rather than the host's.
                Vessel doomed = words.Length > 1 ? VesselNamed(session, words[1]) : flown;
                if (doomed != null)
                {
                    session.Client?.RequestRemoveVessel(doomed.Id);
                }
                GD.Print($"MP_ORBIT remove {doomed?.Id}");
                return true;
            case "unban":
            case "bans":
                // Ban roll and unban: an unban names the banned player by the name they had,
                // which is the only way a host looks one up since the key is a token.
                if (command == "bans" || words.Length < 2)
                {
                    session.RefreshBans();
                }
                IReadOnlyList<SessionHost.BanRow> roll = session.BanRows();
                foreach (SessionHost.BanRow row in roll)
                {
                    GD.Print($"MP_ORBIT ban {row.Key} name={row.Name} since={row.SinceUtc}");
                }
                if (words[0] == "unban" && words.Length > 1)
                {
                    SessionHost.BanRow match = roll.FirstOrDefault(row =>
                        string.Equals(row.Name, words[1], StringComparison.OrdinalIgnoreCase));
                    // Every listed row has a key, so a null key is the default row: no name matched.
                    if (match.Key is null)
                    {
                        GD.Print($"MP_ORBIT unban {words[1]}: no such ban");
                    }
                    else
                    {
                        session.Unban(match.Key);
                        GD.Print($"MP_ORBIT unban {words[1]}: sent");
                    }
                }
                else
                {
                    GD.Print($"MP_ORBIT bans: {roll.Count} listed, asking again");
                }
                return true;
            case "power":
                string action = words.Length > 1 ? words[1] : "";
                // who is read only when a third word is given. The three everyone-powers never use
                // it.
                GameSession.PlayerRow? who = words.Length > 2 ? PlayerNamed(session, words[2]) : null;
                if (action == "syncall")
                {
                    session.SyncEveryone();
                }
                else if (action == "cleardebris")
                {
                    session.ClearAllDebris();
                }
                else if (action == "summonall")
                {
                    session.SummonEveryone();
                }
                else
                {
                    if (who == null)
                    {
                        GD.Print("MP_ORBIT power: no such player");
                        return true;
                    }
                    GameSession.PlayerRow player = who.Value;
                    switch (action)
                    {
                        case "summon": session.Summon(player.Id); break;
                        case "freeze": session.SetFrozen(player.Id, true); break;
                        case "unfreeze": session.SetFrozen(player.Id, false); break;
                        case "blowup": session.BlowUp(player.Id); break;
                        case "meteor": session.DropMeteor(player.Id); break;
                        case "kick": session.Kick(player.Id); break;
                        case "ban": session.Ban(player.Id); break;
                        // Without a body word tpto falls to the default branch and is reported as
                        // an unknown kind.
                        case "tpto" when words.Length > 3:
                            session.UsePower("teleport_to", player.Id,
                                TeleportDestination.InOrbit(words[3],
                                    new OrbitSpawn(Number(words, 4, 400.0) * 1e3, -Math.PI / 2.0)));
                            break;
                        case "cohost": session.SetCoHost(player.Id, true); break;
                        default:
                            GD.Print($"MP_ORBIT power: unknown kind {action}");
                            return true;
                    }
                }

                GD.Print($"MP_ORBIT power {action} {who?.Name}: sent (I am co-host=" +
                         $"{session.IsCoHost(session.Client?.PeerId ?? "")})");
                return true;
            case "rules":
                // Each flag is on when its word is positive. The first two default off and the
                // last two on. The debris lifetime is sent only when a sixth word is given.
                session.SetRules(Number(words, 1, 0.0) > 0.0, Number(words, 2, 0.0) > 0.0,
                    Number(words, 3, 1.0) > 0.0, Number(words, 4, 1.0) > 0.0);
                if (words.Length > 5)
                {
                    session.SetDebrisLifetime(Number(words, 5, 0.0));
                }
                GD.Print("MP_ORBIT rules sent");
                return true;
            case "chat":
                // "chat " is five characters, so the rest of the raw line is sent as typed,
                // spacing included. A bare "chat" sends "hello".
                session.SendChat(command.Length > 5 ? command.Substring(5) : "hello");
                return true;
            case "rename":
                if (words.Length > 1)
                {
                    session.Rename(words[1]);
                }
                return true;
            case "marks":
                // Every mark left on the world, with a hash of the digs and craters, so
                // two sides can be compared line by line.
                foreach (PlantedFlag flag in world.PlantedFlags)
                {
                    GD.Print(FormattableString.Invariant(
                        $"MP_ORBIT marks flag {flag.Id} body={flag.BodyId} angle={flag.SurfaceAngle:F6}"));
                }
                foreach (DroppedRock rock in world.DroppedRocks)
                {
                    GD.Print(FormattableString.Invariant(
                        $"MP_ORBIT marks rock {rock.Sample.Id} body={rock.BodyId}"));
                }
                foreach ((string cellBody, HashSet<long> cells) in world.CollectedRockCells)
                {
                    GD.Print($"MP_ORBIT marks collected body={cellBody} cells={cells.Count}");
                }
                foreach (CelestialBody dug in world.SolarSystem.Bodies)
                {
                    // This filter is HasDigs, while persist counts a body when it has digs or
                    // edited chunks, so the two commands can list different bodies.
                    if (!dug.HasDigs)
                    {
                        continue;
                    }

                    MaterialEditChunk2D[] edits = dug.SnapshotMaterialEdits();
                    // This is a 17/31 polynomial hash over chunk coordinates, densities and sample
                    // indices. Long arithmetic wraps in the default unchecked context. The edits
                    // are folded in the order the snapshot returns them, so two sides agree only
                    // if they snapshot the same chunks in the same order.
                    long digHash = 17;
                    int samples = 0;
                    foreach (MaterialEditChunk2D edit in edits)
                    {
                        digHash = digHash * 31 + edit.X * 7919 + edit.Y;
                        for (int i = 0; i < edit.Densities.Length; i++)
                        {
                            digHash = digHash * 31 + edit.Densities[i] + edit.SampleIndices[i] * 3;
                        }
                        samples += edit.Densities.Length;
                    }
                    GD.Print($"MP_ORBIT marks dig body={dug.Id} chunks={edits.Length} samples={samples} hash={digHash:X}");
                }
                foreach (CelestialBody cratered in world.SolarSystem.Bodies)
                {
                    IReadOnlyList<Crater> craters = cratered.Craters;
                    if (craters.Count == 0)
                    {
                        continue;
                    }

                    long craterHash = 17;
                    foreach (Crater crater in craters)
                    {
                        // Angle is rounded to a millionth of a radian and depth to a centimetre
                        // before hashing, so floating noise finer than that does not split the two
                        // sides' hashes.
                        craterHash = craterHash * 31 + (long)Math.Round(crater.CentreAngle * 1e6)
                            + (long)Math.Round(crater.DepthMetres * 100.0);
                    }
                    GD.Print($"MP_ORBIT marks crater body={cratered.Id} count={craters.Count} hash={craterHash:X}");
                }
                GD.Print($"MP_ORBIT marks end system={world.Galaxy.CurrentSystemId} " +
                         $"flags={world.PlantedFlags.Count} rocks={world.DroppedRocks.Count}");
                return true;
            case "sasmode":
                // Case is ignored, and Enum.TryParse also accepts a numeric string.
                if (words.Length > 1 && Enum.TryParse(words[1], true,
                        out SasHoldMode picked))
                {
                    // SAS is asked on only when it is off, because the input toggles it and asking
                    // while it is on would switch it off under the new mode.
                    if (flown != null && !flown.State.SasEnabled)
                    {
                        session.Sim.Input.SasToggle = true;
                    }
                    session.Sim.Input.SasModeRequest = picked;
                    GD.Print($"MP_ORBIT sasmode {picked}");
                }

                return true;
            case "bomb":
                // Set one of the flown craft's bombs off, as the host and the app both
                // read it: `words[1]` indexes its bombs rather than naming an instance
                // id, which nothing in a test does not otherwise know and the search
                // would have to be repeated at every call site.
                int wanted = (int)Number(words, 1, 0.0);
                int found = 0;
                foreach (GridPart part in flown?.Blueprint?.Parts ?? Array.Empty<GridPart>())
                {
                    PartDef def = PartCatalog.Resolve(part);
                    if (def?.Category != PartCategory.Bomb)
                    {
                        continue;
                    }

                    // Bombs are counted from zero with a post-increment, unlike drill, which
                    // counts from one. With no craft the empty part list prints "none (seen=0)".
                    if (found++ == wanted)
                    {
                        session.Sim.Input.DetonateBombInstanceId = part.InstanceId;
                        GD.Print($"MP_ORBIT bomb detonate {part.InstanceId} on {flown.Id} " +
                                 $"body={flown.PrimaryBody.Id}");
                        return true;
                    }
                }
                GD.Print($"MP_ORBIT bomb: none (seen={found})");
                return true;
            case "cutchute":
                // Cut the flown craft's parachute free, the way recovery does: the host
                // runs the same detachment a connection grade undoes and every client
                // learns the state out of the snapshot.
                foreach (GridPart part in flown?.Blueprint?.Parts ?? Array.Empty<GridPart>())
                {
                    // Only the first parachute found is cut.
                    if (PartCatalog.Resolve(part)?.Parachute == null)
                    {
                        continue;
                    }
                    session.Sim.Input.CutParachuteInstanceId = part.InstanceId;
                    flown.State.ParachuteState.TryGetValue(part.InstanceId,
                        out ParachuteState was);
                    GD.Print($"MP_ORBIT cutchute {part.InstanceId} was={was}");
                    return true;
                }
                GD.Print("MP_ORBIT cutchute: none");
                return true;
            case "chutes":
                // Every parachute's state and whether its canopy is drawn at all,
                // compared across sides at the same instant: a prober clock below the
                // journey horizon used to freeze the host's vessels, which is what
                // made a host's own test read opening-to-destroyed on its own side.
                bool any = false;
                foreach (Vessel probeVessel in world.Vessels)
                {
                    foreach ((string id, ParachuteState state) in probeVessel.State.ParachuteState)
                    {
                        any = true;
                        string rigging = probeVessel.State.ParachuteRigging.TryGetValue(
                            id, out ParachuteRigging r)
                            ? string.Create(CultureInfo.InvariantCulture, 
                                $"{(r.Detached ? "letgo" : "tied")} " +
                                $"opacity={(r.Count > 0 ? ParachuteDynamics.Opacity(in r, ref r.Canopies[0]) : 0):0.00}")
                            : "none";
                        GD.Print($"MP_ORBIT chutes {probeVessel.Id} {id} {state} canopy={rigging} " +
                            $"ghost={probeVessel.Ghost} t={world.SimTime:0.0}");
                    }
                }
                if (!any)
                {
                    GD.Print("MP_ORBIT chutes: none");
                }
                return true;
            case "fts":
                // Blow the flown craft's flight termination unit open: the same path the "X"
                // key and its on-screen button send, so a dev run proves the wire -> SimInput
                // -> Simulation.Step seam the way a keypress would, without synthesising one.
                foreach (GridPart part in flown?.Blueprint?.Parts ?? Array.Empty<GridPart>())
                {
                    if (PartCatalog.Resolve(part)?.FlightTermination == null)
                    {
                        continue;
                    }
                    session.Sim.Input.ActivateFlightTerminationInstanceId = part.InstanceId;
                    GD.Print($"MP_ORBIT fts {part.InstanceId} on {flown.Id} t={world.SimTime:0.00}");
                    return true;
                }
                GD.Print("MP_ORBIT fts: none");
                return true;
            case "climb":
                // Send the RCS climb keys, the way an EVA player's Shift and Ctrl
                // are sent before the click they accompany: a pulse would fade in a
                // few frames and outrun the altitude test's waits, and holding goes
                // through the player's own user control so the suit it reads is the
                // one beside the player rather than the vehicle behind them. 0 stops.
                double climbAction = Number(words, 1, 0.0);
                // Both directions are released first so that switching direction never leaves the
                // opposite key held.
                Input.ActionRelease("rcs_up");
                Input.ActionRelease("rcs_down");
                if (climbAction > 0.0)
                {
                    Input.ActionPress("rcs_up", 1f);
                }
                else if (climbAction < 0.0)
                {
                    Input.ActionPress("rcs_down", 1f);
                }

                AstronautRuntimeState held = flown?.State.Astronaut;
                GD.Print($"MP_ORBIT climb {climbAction} grip={held?.LadderPartId ?? "-"} " +
                         $"on={held?.LadderVesselId ?? "-"} clipped={held?.Clipped}");
                return true;
            case "ladder":
                // What the trigger sees right now: whether a rung is within reach, and whether
                // the suit is holding one. The same resolver the host's trigger runs, so a step
                // up a hull does not need a frame of UI to tell a test whether it is at a ladder.
                AstronautRuntimeState grip = flown?.State.Astronaut;
                bool reaching = flown != null && grip != null
                    && AstronautClimbResolver.TryFindLadderInReach(world, flown, out string _, out string _);
                GD.Print($"MP_ORBIT ladder grip={grip?.LadderPartId ?? "-"} " +
                         $"on={grip?.LadderVesselId ?? "-"} clipped={grip?.Clipped} reach={reaching}");
                return true;
            case "entry":
                // Put the flown craft into a descent its own physics will finish: it is
                // set outside `atmos`, where the drag entry scene opens, so it comes back
                // around and cleanly on its own. The arguments are the altitude it starts
                // at, the speed it comes in at, and the path's angle against the surface.
                if (flown == null || flown.Remote)
                {
                    GD.Print("MP_ORBIT entry: no local craft");
                    return true;
                }

                // Here "inward" is the position divided by its length, so it points from the
                // body's centre out to the craft. "aloft" is that vector turned a quarter.
                Vec2D inward = flown.State.Position / flown.State.Position.Length;
                Vec2D aloft = new Vec2D(-inward.Y, inward.X);
                // Flipping aloft to agree with the current velocity keeps the craft going around
                // the body in the same sense it already was.
                if (aloft.Dot(flown.State.Velocity) < 0f)
                {
                    aloft = -aloft;
                }

                double fpa = Number(words, 3, 3.0) * Math.PI / 180.0;
                double speed = Number(words, 2, 7500.0);
                // The first argument is kilometres above the body's radius, so 100 puts the craft
                // 100000 m above it.
                flown.State.Position = inward
                    * (flown.PrimaryBody.Radius + Number(words, 1, 100.0) * 1e3);
                // A positive path angle leans the velocity towards the body. For example, at 3°
                // and 7500 m/s the result is about 7490 m/s along the surface and 392 m/s down.
                Vec2D heading = (aloft * Math.Cos(fpa) - inward * Math.Sin(fpa)) * speed;
                flown.State.Velocity = heading;
                // The craft's angle is set from the new heading in the same step as the velocity,
                // so it starts the descent pointing along its path with no spin.
                flown.State.Angle = Math.Atan2(heading.X, -heading.Y);
                flown.State.AngularVelocity = 0.0;
                flown.Sleeping = false;
                flown.Rails = null;
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT entry alt={Number(words, 1, 100.0)}km speed={speed} " +
                    $"fpa={Number(words, 3, 3.0)} body={flown.PrimaryBody.Id} t={world.SimTime:0.00}"));
                return true;
            case "aimat":
                // Turn the flown craft so the weapon at index one is on the named body,
                // which is what the auto aim does each frame and a resolver test needs
                // without flying there first. A ship pitches about its centre of mass,
                // so a weapon off that point orbits it: the turn is iterated on the
                // weapon's own lever rather than assumed to leave it where it began.
                Vessel weaponTarget = words.Length > 1
                    ? world.ById(words[1]) ?? VesselNamed(session, words[1])
                    : null;
                if (flown == null || flown.Remote || weaponTarget == null
                    || weaponTarget.PrimaryBody != flown.PrimaryBody
                    || flown.Blueprint is not { } aimedBlueprint
                    || VesselBlueprintRuntimeInfo.Of(aimedBlueprint).Lasers is not { Count: > 0 } aimedWeapons)
                {
                    GD.Print("MP_ORBIT aimat: needs a local armed craft and a target on the same body");
                    return true;
                }

                // The muzzle is off the centre of mass, so each turn moves it and the bearing has
                // to be taken again. Four passes of the signed angle, Atan2(cross, dot) between
                // nose and line of sight, let the turn settle rather than stop after one guess.
                for (int turn = 0; turn < 4; turn++)
                {
                    (Vec2D muzzle, Vec2D nose, _) = WeaponResolver.Muzzle(flown, aimedWeapons[0]);
                    Vec2D towards = weaponTarget.State.Position - muzzle;
                    double ahead = Math.Atan2(
                        nose.X * towards.Y - nose.Y * towards.X,
                        nose.X * towards.X + nose.Y * towards.Y);
                    flown.State.Angle += ahead;
                }
                flown.State.AngularVelocity = 0.0;
                flown.Sleeping = false;
                flown.Rails = null;
                (Vec2D muzzleFinal, Vec2D noseFinal, _) = WeaponResolver.Muzzle(flown, aimedWeapons[0]);
                Vec2D lineOfSight = weaponTarget.State.Position - muzzleFinal;
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT aimat {weaponTarget.Id} range={lineOfSight.Length:0.0} " +
                    $"miss={Math.Abs(noseFinal.X * lineOfSight.Y - noseFinal.Y * lineOfSight.X):0.00} " +
                    $"t={world.SimTime:0.00}"));
                return true;
            case "drive":
                // Hold a steady RCS translation along the craft's own rightward axis
                // (positive) or its leftward axis (negative), through the same held
                // actions the player's keys and click direction use so her centre of
                // mass travels rather than pulsing: a drive test needs to outlast
                // several of the grab wire's position frames, which a pulse fades out
                // well before. 0 stops all RCS.
                double driveAmount = Number(words, 1, 0.0);
                Input.ActionRelease("rcs_left");
                Input.ActionRelease("rcs_right");
                if (driveAmount > 0.0)
                {
                    // The drive strength is capped at 1, so 0.4 drives at 0.4 and 3 drives at 1.
                    Input.ActionPress("rcs_right",
                        (float)Math.Min(1.0, driveAmount));
                }
                else if (driveAmount < 0.0)
                {
                    Input.ActionPress("rcs_left",
                        (float)Math.Min(1.0, -driveAmount));
                }
                GD.Print($"MP_ORBIT drive {driveAmount} rcs={flown?.State.RcsEnabled}");
                return true;
            case "progstop":
                // Take the flown craft's program out of its pilot's hands without
                // changing what it steers towards, the way pressing drive unseats a
                // pilot: the program keeps running under its own rules, so what moves
                // the craft after this is that independence and not the program going
                // idle, which laying a burn line would answer instead of this.
                session.Sim.Input.ProgramTakeOverRequested = true;
                GD.Print($"MP_ORBIT progstop on {flown?.Id}");
                return true;
            case "progpause":
                // Hold or release an engine program, the way SimInput.ProgramPauseRequest
                // carries the request to the host and the Simulation tick applies it.
                session.Sim.Input.ProgramPauseRequest = Number(words, 1, 1.0) > 0.0;
                GD.Print($"MP_ORBIT progpause {session.Sim.Input.ProgramPauseRequest} on {flown?.Id}");
                return true;
            case "progkind":
                // Switch the flown craft's pilot program between PROGRADE and CIRCULARIZE,
                // carrying the per-kind launch arguments the way the app's program-choice
                // menu would after a period number, so a test can put the craft on the same
                // program an ordered launch puts it on and then read its behaviour off the
                // conic rather than setting the input by hand and trusting the state.
                s_programKind = words.Length > 1 ? words[1] : "none";
                s_programArg = Number(words, 2, 0.0);
                GD.Print($"MP_ORBIT progkind {s_programKind} {s_programArg}");
                return true;
            case "grabrock":
                // Take hold of the rock the reach found, which is what the player's
                // click does through the same request flag the host applies.
                session.Sim.Input.GrabRockRequested = true;
                GD.Print($"MP_ORBIT grabrock candidate={world.RockGrabCandidate != null}");
                return true;
            case "throwrock":
                session.Sim.Input.ThrowRockRequested = true;
                return true;
            case "takerock":
                session.Sim.Input.TakeRockRequested = true;
                return true;
            case "marker":
                // A marker where the probe's craft stands, so a test that sent
                // the player off can be checked against where she is now.
                if (flown != null)
                {
                    session.DropMarker(flown.PrimaryBody.Id, flown.State.Position);
                }
                return true;
            case "launch":
                LaunchCommand(command, words);
                return true;
            case "rebuild":
                GD.Print($"MP_ORBIT rebuild from {flown?.Id}");
                flight.Controller.RebuildFromFlight();
                return true;
            case "builder":
                GD.Print("MP_ORBIT builder: opening");
                flight.Controller.OpenBuilderFromFlight();
                return true;
            case "status":
                return true;
            case "stages":
                if (flown == null)
                {
                    return true;
                }

                List<string> stageListing = new List<string>();
                foreach (StageSpec stage in flown.Stages)
                {
                    List<string> parts = new List<string>();
                    foreach (string id in stage.PartIds)
                    {
                        parts.Add(id + "="
                            + (flown.Blueprint?.ByInstanceId(id)?.CatalogId ?? "?")
                            + (stage.OffIds.Contains(id) ? "(off)" : "")
                            + (stage.ForceOnIds.Contains(id) ? "(on)" : ""));
                    }
                    stageListing.Add("[" + string.Join(",", parts) + "]");
                }
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT stages {flown.Id} n={flown.Stages.Count} engineOn={flown.State.EngineOn} " +
                    $"throttle={flown.State.Throttle:0.00} " +
                    $"disabledEngines=[{string.Join(",", flown.State.DisabledEngineIds)}] " +
                    $"{string.Join(" ", stageListing)}"));
                return true;
            case "info":
                PrintInfo(session);
                return true;
            case "specprobe":
                StartSpectateProbe(now, Number(words, 1, 10.0));
                return true;
            case "dockdrive":
                return StartDockDrive(session, flight, words, now);
            case "remprobe":
                return StartRemoteProbe(session, words, now);
            case "tagprobe":
                return StartTagProbe(session, words, now);
            case "hud":
                PrintHud(session);
                return true;
            case "srvreport":
                // Ask the host for what a player sends when reporting a problem and print
                // the server and world rows on this side too, so the two meters can be
                // compared in one run rather than on two terminals.
                if (session.Client is not { } reportClient)
                {
                    GD.Print("MP_ORBIT srvreport: not a guest");
                    return true;
                }

                // The reply comes later through this callback, so its rows print after the line
                // below. A null text carries the error instead.
                reportClient.RequestBugReport((text, error) =>
                {
                    if (text == null)
                    {
                        GD.Print($"MP_ORBIT srvreport error: {error}");
                        return;
                    }
                    foreach (string row in text.Split('\n'))
                    {
                        if (row.StartsWith("server:", StringComparison.Ordinal)
                            || row.StartsWith("world:", StringComparison.Ordinal)
                            || row.StartsWith("process:", StringComparison.Ordinal))
                        {
                            GD.Print($"MP_ORBIT srvreport {row.TrimEnd()}");
                        }
                    }
                });
                GD.Print(string.Create(CultureInfo.InvariantCulture, 
                    $"MP_ORBIT srvreport: sent; me: mem={OS.GetStaticMemoryUsage() / 1048576}MB " +
                    $"managed={GC.GetTotalMemory(false) / 1048576}MB fps={Godot.Engine.GetFramesPerSecond():0} " +
                    $"process={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0:0.0}ms " +
                    $"objects={Performance.GetMonitor(Performance.Monitor.ObjectCount):0} " +
                    $"nodes={Performance.GetMonitor(Performance.Monitor.ObjectNodeCount):0}"));
                return true;
            case "hold":
                _pulse = false;
                // The words are passed in the order 3, 4, 2, 1, and the final flag is whether word
                // 1 is positive.
                flight.Controller.DevHoldControl(
                    Number(words, 3, 0.0), Number(words, 4, 0.0),
                    Number(words, 2, 0.0), Number(words, 1, 0.0), Number(words, 1, 0.0) > 0);
                _phase = "hold";
                return true;
            case "hitch":
                // This blocks the thread running the command for the given seconds, 1 by default,
                // so the whole process stalls for that long.
                System.Threading.Thread.Sleep((int)(Number(words, 1, 1.0) * 1000));
                GD.Print($"MP_ORBIT hitch {Number(words, 1, 1.0)} s done");
                return true;
            // False tells the caller this word is not one of these commands.
            default:
                return false;
        }

        Vec2D Rotate(Vec2D vector, double cos, double sin)
        {
            // This turns the vector anticlockwise by the angle whose cosine and sine are given.
            // For example, (1,0) with cos 0 and sin 1 becomes (0,1).
            return new Vec2D(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
        }
    }
}
