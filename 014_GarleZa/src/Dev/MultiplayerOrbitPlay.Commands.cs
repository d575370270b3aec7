using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.Dev;

/// <summary>
/// Two wall-clock processes that each make a craft from its own save file and
/// fly in earth orbit together, or out at the Moon. No key capture, so either
/// process can be driven headless through the CommandFile.
///
///   godot --path . -- --dev-mp-orbit trace.jsonl --show-craft A
///   godot --path . -- --dev-mp-orbit trace.jsonl --show-craft B --join LAN-ip:42425
///   godot --path . -- --dev-mp-orbit trace.jsonl --show-craft A --join LAN-ip:42427 --camp
/// </summary>
// Node not Control: this drives a FlightScene (a Node2D) whose viewport draws the
// whole scene, so it must live inside a viewport rather than become the viewport.
public partial class MultiplayerOrbitPlay : Node
{
    private void RunCommand(string command, GameSession session, FlightScene flight, double now)
    {
        GD.Print($"MP_ORBIT command: {command}, t={session.World.SimTime:R}");
        WorldState world = session.World;
        Vessel vessel = world.ActiveVessel;

        // At most two pieces come back: the verb and everything after it. "throttle 0.5" gives
        // words[1] = "0.5", but "throttle 0.5 x" gives "0.5 x", which does not parse. Commands
        // that need more words split the text again.
        string[] words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // This is the single numeric argument, read with the invariant culture so "0.5" means a
        // half whatever the machine's locale. When it is missing or unparsable it is 1, which is
        // why bare "throttle" means full throttle and bare "closein" closes at 1 m/s.
        double arg = words.Length > 1
            && double.TryParse(words[1], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value : 1;

        switch (words.Length == 0 ? "" : words[0])
        {
            case "eva":
                // Crew stand at a station part (a dock node), so walk the crew list
                // rather than pattern-matching the blueprint for a part with a port.
                foreach ((string partInstanceId, IReadOnlyList<CrewMember> crewList)
                    in vessel.State.CrewByPart)
                {
                    foreach (CrewMember member in crewList)
                    {
                        // Only this process's crew count. The first such member found is the one
                        // who leaves, one per command.
                        if (!session.IsMyCrew(member.Id)) continue;
                        session.Sim.Input.EvaExitPartInstanceId = partInstanceId;
                        session.Sim.Input.EvaExitCrewMemberId = member.Id;
                        _phase = command;
                        return;
                    }
                }
                // With none of our crew aboard, nothing is requested and the phase stays as it
                // was.
                break;
            case "grabber":
            {
                // Toggles the craft's n-th grabbing unit (claw/magnet), 1-based so
                // the first one flies on `grabber` alone. The worker does the range
                // check and the raycast, so this only has to name the particular
                // one; the snapshot it produces is what the other viewer checks.
                int tgrab = (int)Number(words, 1, 1);
                int found = 0;
                foreach (GridPart candidate in world.ActiveVessel.Blueprint?.Parts
                    ?? Array.Empty<GridPart>())
                {
                    if (PartCatalog.Resolve(candidate)?.Grabber == null) continue;
                    // Only parts with a grabber are counted, 1-based, so "grabber 2" is the second
                    // grabbing unit in blueprint order whatever lies between them. A count of zero
                    // or less never matches and prints nothing.
                    if (++found == tgrab)
                    {
                        session.Sim.Input.ToggleGrabberInstanceId = candidate.InstanceId;
                        GD.Print($"MP_ORBIT grabber {tgrab}: toggled {candidate.InstanceId}");
                        break;
                    }
                }
                // After a match found equals tgrab, so this prints only when the craft has fewer
                // units than asked for: two grabbers and "grabber 3" prints "has 2".
                if (found < tgrab)
                    GD.Print($"MP_ORBIT grabber {tgrab}: the craft has {found} grabbing unit(s)");
                break;
            }
            case "lagsnap":
                LagSnapshotService.Request("cli command");
                break;
            case "jointwave":
                // Sinusoidal hinge/rotor commands the whole time, so a joint has to
                // keep tracking a *moving* desired angle rather than settling on a
                // constant one. That is what separates a body replay from proper
                // joint playback as far as the viewers are concerned.
                _jointWave = true;
                _phase = command;
                break;
            case "jointoff":
                _jointWave = false;
                break;
            case "pulse":
            case "rcs2d":
            case "spin":
                _pulseKind = command;
                _pulse = true;
                _pulseStart = now;
                _lastPulse = -1;
                _phase = command;
                break;
            case "program":
                ReportProgram(session);
                break;
            case "coast":
                _pulse = false;
                flight.Controller.DevHoldControl(0, 0, 0, 0, false);
                _phase = command;
                break;
            case "burn":
                if (vessel.Remote) break; // not ours to fly (e.g. `switchany` landed here)
                _pulse = false;
                flight.Controller.DevHoldControl(0, 0, 0, 0.3, true);
                _phase = command;
                break;
            case "throttle":
                if (vessel.Remote) break; // not ours to fly (e.g. `switchany` landed here)
                _pulse = false;
                // This is the same hold as burn, with the argument as throttle in place of 0.3.
                // The phase still reads "burn", so status readers see one phase for both.
                flight.Controller.DevHoldControl(0, 0, 0, arg, true);
                _phase = "burn";
                break;
            case "walk":
                _pulse = false;
                flight.Controller.DevHoldControl(arg, 0, 0, 0, false);
                _phase = command;
                break;
            case "relwatch":
            {
                // Logs the *actual* craft-to-suit offset as published, so a run can
                // show the seated body reproduced the EVA's world pose and followed
                // it through. The offset changes the moment the suit grips the
                // ladder, and reading this off the sim each frame is how a test
                // proves that continuity rather than asserting it.
                string[] tokens = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // With fewer than three words nothing changes, and any earlier watch keeps
                // running.
                if (tokens.Length < 3) break;
                _relCraft = tokens[1];
                _relSuit = tokens[2];
                // This is an absolute wall-clock deadline, compared with now in LogRelativePose.
                _relUntil = now + (tokens.Length > 3
                    && double.TryParse(tokens[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double secs)
                    ? secs : 10);
                break;
            }
            case "jump":
                session.Sim.Input.JumpRequested = true;
                _phase = command;
                break;
            case "clip":
                session.Sim.Input.ToggleClipRequested = true;
                _phase = command;
                break;
            case "chute":
                session.Sim.Input.DeployParachutes = true;
                _phase = command;
                break;
            case "flag":
                session.Sim.Input.PlantFlagRequested = true;
                _phase = command;
                break;
            case "cut":
                if (vessel.Remote) break; // not ours to fly (e.g. `switchany` landed here)
                _pulse = false;
                flight.Controller.DevHoldControl(0, 0, 0, 0, false);
                session.Sim.Input.EngineForceOff = true;
                _phase = command;
                break;
            case "hatch":
                GD.Print($"MP_ORBIT hatch: candidate={world.EvaBoardCandidate?.VesselId ?? "-"} " +
                    $"blocked={(world.EvaBoardBlocked is { } h ? $"{h.VesselId}:{h.Reason}" : "-")}");
                break;
            case "board":
                GD.Print($"MP_ORBIT board: candidate={world.EvaBoardCandidate?.VesselId ?? "-"} " +
                    $"blocked={(world.EvaBoardBlocked is { } b ? $"{b.VesselId}:{b.Reason}" : "-")} " +
                    $"(needs the suit within {0.5:0.0} m of a free hatch)");
                _pulse = false;
                flight.Controller.DevHoldControl(0, 0, 0, 0, false);
                session.Sim.Input.BoardRequested = true;
                _phase = command;
                break;
            case "approach":
            {
                // Matches the first remote station's motion, plus a closing speed
                // of 1 m/s along the line to it.
                if (vessel.Remote || vessel.Kind != VesselKind.Player) break;
                foreach (Vessel other in world.Vessels)
                {
                    if (!other.Remote || other.Kind != VesselKind.Player) continue;
                    vessel.State.Velocity = other.State.Velocity
                        + (other.State.Position - vessel.State.Position).Normalized() * 1;
                    vessel.Rails = null;
                    _phase = command;
                    return;
                }
                break;
            }
            case "undock":
            {
                // Releases the craft's own bond: the sim's component labels switch
                // back to independent vessels (one each), which is what the two
                // viewers have to agree on.
                if (vessel.Remote) break;
                GridBlueprint? assembly = vessel.Blueprint;
                if (assembly?.DockBonds is not { Count: > 0 }) break;
                // The release goes through port A of the first bond only, so further bonds need
                // further commands.
                session.Sim.Input.UndockPortInstanceId = assembly.DockBonds[0].A;
                _phase = command;
                break;
            }
            case "closein":
            {
                // Traces the final approach: matches the station's motion plus the
                // argument's closing speed along the line to it. A non-numeric
                // argument names the station instead.
                if (vessel.Remote || vessel.Kind != VesselKind.Player) break;
                foreach (Vessel other in world.Vessels)
                {
                    if (!other.Remote || other.Kind != VesselKind.Player) continue;
                    // A word that parses as a number is a speed and anything else is a station id,
                    // in which case arg has fallen back to 1. "closein 0.2" closes on the first
                    // remote pilot craft at 0.2 m/s, "closein st1" closes on st1 at 1 m/s, and
                    // "closein 0" only matches its velocity.
                    string? wantedStation = words.Length > 1
                        && !double.TryParse(words[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? words[1] : null;
                    if (wantedStation != null && other.Id != wantedStation) continue;
                    Vec2D aim = other.State.Position - vessel.State.Position;
                    vessel.State.Velocity = other.State.Velocity
                        + aim.Normalized() * arg;   // along the line: plain closing
                    vessel.Rails = null;
                    _phase = command;
                    return;
                }
                break;
            }
            case "switch":
            {
                // Hands control to the next craft this process owns, by name when one
                // is given: after `launch hls`, naming the HLS lets the moon-seat tests
                // fly *it* from the seat instead of the Orion it was launched past.
                string? wanted = words.Length > 1 ? words[1] : null;
                foreach (Vessel other in world.Vessels)
                {
                    // The current craft and remote craft are skipped, and a refused switch moves
                    // on to the next candidate.
                    if (other.Id == vessel.Id || other.Remote) continue;
                    if (wanted != null && other.Id != wanted) continue;
                    if (!world.TrySetActiveVessel(other.Id)) continue;

                    GD.Print($"MP_ORBIT switched to {other.Id} kind={other.Kind}");
                    _phase = command;
                    return;
                }
                GD.Print($"MP_ORBIT switch: nothing else of ours to fly " +
                    $"(staying on {vessel.Id})");
                break;
            }
            case "switchany":
            {
                // Walks every vessel in the world and states who owns it: under the
                // craft lease model (docs/ownership) `TrySetActiveVessel` succeeds
                // for *any* vessel and the sim applies our input to whatever we
                // switched to, so "switchany then burn" flew a remote craft.
                string start = vessel.Id;
                foreach (Vessel other in world.Vessels)
                {
                    if (other.Id == start) continue;
                    bool allowed = world.TrySetActiveVessel(other.Id);
                    GD.Print($"MP_ORBIT switchany {other.Id} kind={other.Kind} " +
                        $"remote={other.Remote} mine={!other.Remote} allowed={allowed}");
                    // Switching back after each successful try leaves the active vessel where it
                    // began. A refused switch changes nothing, so there is nothing to undo.
                    if (allowed) world.TrySetActiveVessel(start);
                }
                _phase = command;
                break;
            }
            case "mirror":
                // The flight's own left/right flip: what V does, so a run can put
                // one craft's blueprint into the opposite handedness.
                GD.Print($"MP_ORBIT mirror {world.ActiveVessel.Id}: " +
                    flight.Controller.MirrorActiveVessel(false));
                _phase = command;
                break;
            case "hulls":
            {
                // Every vessel's hull as "instanceId@gridX,gridY" lines, sorted: what
                // the suit test diffs before and after the assembly plane is pushed
                // out, since that push has to leave every hull byte for byte alone.
                List<string> report = [];
                foreach (Vessel each in world.Vessels)
                {
                    if (each.Blueprint == null) continue;
                    List<string> cells = [];
                    foreach (GridPart part in each.Blueprint.Parts)
                        cells.Add($"{part.InstanceId}@{part.GridX},{part.GridY}"
                            + (part.Mirrored ? "m" : ""));
                    // Ordinal sorts make the line independent of vessel order, part order and
                    // culture, so two processes' lines compare as plain strings. An "m" marks a
                    // mirrored part, and vessels with no blueprint are left out.
                    cells.Sort(StringComparer.Ordinal);
                    report.Add($"{each.Id}=[{string.Join(" ", cells)}]");
                }
                report.Sort(StringComparer.Ordinal);
                GD.Print($"MP_ORBIT hulls {string.Join(" ", report)}");
                _phase = command;
                break;
            }
            case "sync":
                GD.Print($"MP_ORBIT sync: {session.Sync() ?? "sent"}");
                _phase = command;
                break;
            case "solid":
                // Asks the host about the craft that was ours when this process
                // joined escaped its bubble (a launch, a walked-away suit) - the
                // protection the joiner no longer extends to it over the wire.
                session.Client?.RequestSolid(vessel.Id);
                GD.Print($"MP_ORBIT solid {vessel.Id} protected={session.SafeZones.IsProtected(vessel.Id)} " +
                    $"optedOut={session.SafeZones.IsOptedOut(vessel.Id)}");
                _phase = command;
                break;
            case "warp":
                // Advances the commanded warp by three notches.
                session.StepWarp(3);
                _phase = command;
                break;
            case "farwarp":
                // Both warp steps are relative to the commanded notch. Stepping by 5 minus the
                // current notch lands on notch 5, so from notch 2 it steps +3. realtime steps by
                // minus the current notch to reach 0.
                session.StepWarp(5 - session.Sim.TimeWarp.CommandedIndex);
                _phase = command;
                break;
            case "realtime":
                session.StepWarp(-session.Sim.TimeWarp.CommandedIndex);
                _phase = command;
                break;
            case "stage":
            {
                // 'stage 2' fires the stage below, not the one towards the pad, so a
                // run starts in a known stage when the Moon-return stack sits under a
                // launch stage. Bare 'stage' is the launch again. Without this the
                // Debug panel was the only way to drop a stage, and a mod panel does
                // not make it into every build a run needs to compare.
                flight.Controller.DevPressStage(words.Length > 1 ? (int)arg : 1);
                _phase = "stage";
                break;
            }
            case "deploy":
                // Ours to *drive*: a remote craft's output state is displayed the
                // moment its snapshot lands (RequestStateSnapshot), and pressing the
                // button locally would then be silently undone a second later.
                if (vessel.Remote) break;
                GridBlueprint? deployBp = vessel.Blueprint;
                if (deployBp == null) break;
                // Only the first deployable in blueprint order is toggled per command.
                foreach (GridPart part in deployBp.Parts)
                {
                    if (PartCatalog.Resolve(part)?.Deploy == null) continue;
                    session.Sim.Input.ToggleDeployableInstanceId = part.InstanceId;
                    GD.Print($"MP_ORBIT deploy toggle {part.InstanceId} ({part.CatalogId}) " +
                             $"at={vessel.State.DeployableFraction.GetValueOrDefault(part.InstanceId):0.000}");
                    _phase = command;
                    return;
                }
                GD.Print("MP_ORBIT deploy: no deployable on this craft");
                break;
            case "bay":
            {
                // Cargo bays are named explicitly rather than found by walking the
                // blueprint: the Orion Columbia has two (a rear-end one beside the
                // nozzle chain, hull-labelled cc_bay_lo, and a forward service-
                // module one, cc_bay_hi), and a walk toggles only the first, which
                // left the FWD bay half open by accident. 'bay' alone is the rear
                // Flag bay, as before, so no existing run changes meaning.
                string bayId = command.Split(' ', StringSplitOptions.RemoveEmptyEntries) is
                    { Length: > 1 } w ? w[1] : "cc_bay_lo";
                session.Sim.Input.ToggleCargoBayInstanceId = bayId;
                GD.Print($"MP_ORBIT bay toggle {bayId} on {vessel.Id}");
                break;
            }
            case "fairing":
                // Jettisons the craft's first shroud that is still attached. The
                // worker owns the part's half (S), so this presses it on this client
                // whatever this process owns, which is the point: jettisoning is
                // something other peers see happen.
                if (vessel.Remote) break;
                GridBlueprint? fairingBp = vessel.Blueprint;
                if (fairingBp == null) break;
                foreach (GridPart part in fairingBp.Parts)
                {
                    if (PartCatalog.Resolve(part)?.Fairing == null) continue;
                    session.Sim.Input.JettisonFairingInstanceId = part.InstanceId;
                    GD.Print($"MP_ORBIT fairing jettison {part.InstanceId} ({part.CatalogId})");
                    _phase = command;
                    return;
                }
                GD.Print("MP_ORBIT fairing: none left on this craft");
                break;
            case "laser":
            {
                // Pulses the craft's laser once: a firing window long enough to hit
                // and be hit in. What this determinism test drives; a player holds
                // F (Flight.cs) and pays for what the beam strikes on top.
                foreach (GridPart part in vessel.Blueprint?.Parts ?? Array.Empty<GridPart>())
                {
                    // Only the first laser fires, and the phase is set even when the craft has
                    // none.
                    if (PartCatalog.Resolve(part)?.Laser == null) continue;
                    session.Sim.Input.ToggleLaserInstanceId = part.InstanceId;
                    GD.Print($"MP_LASER tap {part.InstanceId} wall={now:F3} sim={world.SimTime:R}");
                    break;
                }
                _phase = command;
                break;
            }
            case "sas":
                session.Sim.Input.SasToggle = true;
                _phase = command;
                break;
            case "lights":
                foreach (GridPart part in vessel.Blueprint?.Parts ?? Array.Empty<GridPart>())
                {
                    // Only the first crewed part's lights are toggled.
                    if (PartCatalog.Resolve(part)?.Crew == null) continue;
                    session.Sim.Input.ToggleCabinLightsInstanceId = part.InstanceId;
                    break;
                }
                _phase = command;
                break;
            case "spectate":
                // Watch the first remote craft. LookAt changes only how we *view*;
                // it never takes the lease, so the script keeps firing at its own
                // craft and what the screenshot sees is somebody else's.
                foreach (Vessel other in world.Vessels)
                {
                    if (!session.IsRemotelyControlled(other)) continue;
                    if (other.Kind != VesselKind.Player) continue;
                    if (session.PlayerNameOf(other) == null) continue;
                    // ??= keeps the vessel we started from across repeated spectate commands, so
                    // hopping between remote craft never records another remote craft as the way
                    // back.
                    session.SpectateReturnVesselId ??= world.ActiveVesselId;
                    // A refused watch ends the search rather than trying the next candidate.
                    if (!flight.Controller.WatchVessel(other)) break;
                    // Which *peer* owns it too, not only whose name it carries:
                    // two spectators can be watching two different directors who
                    // share a call-sign, and only the peer identifies the pair.
                    session.SpectatingPeerId = (LocalServer.Host ?? session.Host)?.LeaseOwner(other.Id)
                        ?? other.LeaseOwnerId;
                    GD.Print($"MP_ORBIT spectating {session.SpectatingPeerId} " +
                        $"craft={other.Id} clock={(LocalServer.Host ?? session.Host)?.AuthorityDomainOf(session.SpectatingPeerId ?? "")}");
                    _phase = command;
                    break;
                }
                break;
            case "unspectate":
                flight.Controller.StopSpectating();
                _phase = command;
                break;
            case "relaunch":
                // A fresh blueprint onto the shared pad, and the fresh instances take
                // the lease in place of the ones just consumed.
                GD.Print($"MP_ORBIT relaunch from {world.ActiveVessel.Id}");
                flight.Controller.RestartFromLaunchBlueprint();
                _phase = command;
                break;
            case "capture":
                Capture();
                break;
            case "crew":
                // Opens the EVA flow - and leopard-crawl, which is a mode of it:
                // "crew" then a 'g' pick puts this process into crawl, and the
                // test reads the mode and ownership back out of the state file.
                flight.Controller.DevOpenEvaMenu();
                break;
            case "stall":
                // Freezes the process for a while without closing its session link,
                // to stand in for a loaded or backgrounded machine.
                System.Threading.Thread.Sleep(750);
                break;
            case "droplink":
                // Severs this process's session link the way Windows does when its
                // socket buffer overflows, without closing the flight or the worker.
                session.Client?.DebugDropLink();
                GD.Print("MP_ORBIT droplink: session link closed");
                break;
            case "quit":
                // Buffered trace lines are flushed before the tree quits, so the last commands
                // reach disk. The exit code is 0.
                _trace?.Flush();
                GetTree().Quit(0);
                break;
            default:
                string[] all = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // An empty command arrives here with no words and is reported as unknown. Anything
                // else gets one more chance as a campaign command.
                if (all.Length == 0 || !RunCampaignCommand(all, command, session, flight, now))
                    GD.Print("MP_ORBIT unknown command: ", command);
                break;
        }
        // Every case that breaks out of the switch rewrites the status file. The cases that return
        // early (eva, approach, closein, switch, deploy, fairing) leave the file as the previous
        // command wrote it.
        WriteStatus(session);
    }

    /// <summary>First deployable's progress, 0..1: the map marker's phase read.</summary>
    private static double FirstDeploy(Vessel v)
    {
        // This returns whichever entry the dictionary enumerates first. It returns -1, outside
        // 0..1, when the craft has no deployable.
        foreach (double f in v.State.DeployableFraction.Values) return f;
        return -1;
    }

    private static double TotalFuel(Vessel vessel)
    {
        double kg = 0;
        // The total is the sum over every tank, so a craft without tanks reads 0.
        foreach (KeyValuePair<string, double> tank in vessel.State.TankFuelKg) kg += tank.Value;
        return kg;
    }

    /// <summary>
    /// The target's position in this craft's frame once per second while the
    /// watch is open: the observable the hand-off test compares with no screen.
    /// </summary>
    private void LogRelativePose(WorldState world, double now)
    {
        // Nothing is logged until a relwatch names a craft, nor after its deadline. A missing
        // craft or suit id also skips the line.
        if (_relCraft == null || now > _relUntil) return;
        Vessel? craft = world.ById(_relCraft);
        Vessel? other = world.ById(_relSuit);
        if (craft == null || other == null) return;

        Vec2D rel = other.State.Position - craft.State.Position;
        (double sin, double cos) = Math.SinCos(-craft.State.Angle);
        double lx = rel.X * cos - rel.Y * sin;
        double ly = rel.X * sin + rel.Y * cos;
        GD.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"MP_ORBIT rel t={world.SimTime:0.000} lx={lx:0.000} ly={ly:0.000} " +
            $"v={craft.State.Velocity.Length:0.00} grip={other.State.Astronaut?.LadderPartId ?? "-"}"));
    }

    private void WriteStatus(GameSession session)
    {
        List<object> vessels = [];
        foreach (Vessel vessel in session.World.Vessels)
        {
            int crew = 0;
            // Crew is the total across every part's list.
            foreach (IReadOnlyList<CrewMember> list in vessel.State.CrewByPart.Values)
                crew += list.Count;

            // Altitude is the distance from the body's centre less its radius, rounded to whole
            // metres: 6,471,000 m out from a 6,371,000 m body reads 100000. Speed is rounded to
            // 0.1 m/s and fuel to 0.1 kg.
            vessels.Add(new
            {
                id = vessel.Id,
                kind = vessel.Kind.ToString(),
                remote = vessel.Remote,
                engineOn = vessel.State.EngineOn,
                throttle = vessel.State.Throttle,
                // Every part, not just the engines: docking moves the count of labels
                // rather than this, and the craft-identity check tells an absorbed
                // craft apart by it.
                parts = vessel.Blueprint?.Parts.Count ?? 0,
                crew,
                bonds = vessel.Blueprint?.DockBonds.Count ?? 0,
                body = vessel.PrimaryBody.Id,
                altitude = Math.Round(vessel.State.Position.Length - vessel.PrimaryBody.Radius),
                speed = Math.Round(vessel.State.Velocity.Length, 1),
                // Not classified until its snapshot arrives: a remote craft mid-recovery
                // reads false here, which is "in limbo", not a failure.
                ghost = vessel.Ghost,
                sleeping = vessel.Sleeping,
                playerName = session.PlayerNameOf(vessel),
                // Enough to prove the sim actually advanced: otherwise "mine" can mean
                // "the spawn values I started with, because the sim never ticked".
                posX = vessel.State.Position.X,
                posY = vessel.State.Position.Y,
                velX = vessel.State.Velocity.X,
                velY = vessel.State.Velocity.Y,
                // Who is entitled to drive this craft right now. A cross-process
                // flight can only ever be controlled from a process whose own peer
                // id equals this, so "a craft I do not own ended up active" is a
                // one-line check against the trace.
                owner = vessel.LeaseOwnerId,
                frozen = vessel.FrozenByHost,
                hidden = vessel.PresentationHidden,
                // The attitude, which a crew walk changes the instant a suit takes
                // the climb handle and turns the craft under it.
                angle = vessel.State.Angle,
                stages = vessel.Stages.Count,
                fuel = Math.Round(TotalFuel(vessel), 1),
            });
        }

        // wall is Unix milliseconds, a clock both processes share, so their status files can be
        // lined up even when their sim times differ.
        object payload = new
        {
            t = session.World.SimTime,
            me = session.MyName,
            peer = session.Client?.PeerId,
            wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            warp = session.Sim.TimeWarp.EffectiveRate,
            activeVesselId = session.World.ActiveVesselId,
            canControlTime = session.CanControlTime,
            passenger = session.IsPassenger,
            syncState = session.SyncState.ToString(),
            // How far ahead of the server's clock this process is running. The
            // hand-off checks read it: a correction must not be able to run a
            // brake that the rollback already extended.
            aheadOfServer = session.SecondsAheadOfServer,
            phase = _phase,
            warpNotch = session.Sim.TimeWarp.CommandedIndex,
            navTarget = session.World.NavTargetVesselId,
            navTargetBody = session.World.NavTargetBodyId,
            notices = _notices.ToArray(),
            spectating = session.SpectatingPeerId,
            spectateFrom = session.SpectateReturnVesselId,
            // Which system this process is flying from, and whether a galaxy binding
            // decided that choice: both have to match across two processes in
            // different systems that meet, or they would not be viewing one battle.
            home = session.World.Galaxy.CurrentSystemId,
            journey = session.Client?.IsJourney ?? false,
            vessels,
        };

        // Written beside the target and renamed over it, so a reader never sees
        // a half-written file.
        string path = Path.Combine(AppPaths.Root, "orbit-state.json");
        // The temporary file sits in the same directory, so the move is a rename on one volume.
        // Passing true lets it replace the previous status.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(payload));
        File.Move(path + ".tmp", path, true);
    }

    private async void Capture()
    {
        // Waiting for FramePostDraw means the viewport texture holds a finished frame rather than
        // one still being drawn. Each capture overwrites orbit-play.png.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image? image = GetViewport().GetTexture().GetImage();
        image.SavePng(Path.Combine(AppPaths.Root, "orbit-play.png"));
    }

    /// <summary>
    /// The trace is disposed whenever the node leaves the tree, including exits that do not go
    /// through the quit command.
    /// </summary>
    public override void _ExitTree() => _trace?.Dispose();

    /// <summary>
    /// DEBUG, DOCK POLISH: chases the target each physics tick instead of
    /// flying a schedule. The SPRINT 23 test flies the *player's own* controls
    /// (the `move`/`mark` CommandFile script) instead; this stays as a second,
    /// lower-level tool for poking at the net/sim rather than the flight.
    /// Drives THIS process's craft lateral onto the target's station line, holding
    /// both at the same speed. On the dock line walk-in closes but never
    /// engages: the break-off safety's defensible case is a dock that is about
    /// to take negative relative speed, and on that line the relative speed only
    /// ever rises (~0.1 m/s^2 of simulated gravity, each client's own prediction),
    /// so the test can never reach the bond. Park the target out on the line
    /// (`position X 0`, at least the station's closing stop distance out: about
    /// v_rel^2/(2*a) where a is the controlled vessel's actual acceleration),
    /// `dockdrive <him> 0` matches speeds on the line, then `dockdrive <him> 8
    /// 120 axis` closes by line-of-centres distance until the bond forms.
    /// Both must be recruited by then (rule 4), otherwise the side reported as
    /// unrecruited is nudged too and the two diverge.
    /// </summary>
    private bool StartDockDrive(GameSession session, FlightScene flight, string[] words, double now)
    {
        WorldState world = session.World;
        // "dockdrive stop" ends a running drive and does nothing when none is running.
        if (words.Length > 1 && words[1] == "stop")
        {
            StopDockDrive(flight, "stopped");
            return true;
        }
        // The target is looked up by vessel id first, then by name.
        Vessel? target = words.Length > 1
            ? world.ById(words[1]) ?? VesselNamed(session, words[1])
            : null;
        // Every path returns true, so the command counts as handled even when it only prints this
        // message.
        if (!world.HasActiveVessel || target == null)
        {
            GD.Print("MP_ORBIT dockdrive: needs a craft and a target");
            return true;
        }
        _dockDriveTarget = target.Id;
        // Speed is word 2 and the time limit is word 3, with 0.4 and 120 passed as fallbacks.
        // "axis" must be word 4, so the speed and limit have to be given for it to count. Axis
        // mode and the default inward mode exclude each other.
        _dockDriveSpeed = Number(words, 2, 0.4);
        _dockDriveAxis = words.Length > 4 && words[4] == "axis";
        _dockDriveIn = !_dockDriveAxis;
        _dockDriveUntil = now + Number(words, 3, 120);
        _dockDriveBonds = world.ActiveVessel.Blueprint?.DockBonds.Count ?? 0;
        _dockDriveFrom = world.ActiveVessel.Id;
        // Both the command schedule and the log schedule start due immediately.
        _dockDriveNextCommand = now;
        _dockDriveNextLog = now;
        _phase = "dockdrive";
        GD.Print(
            $"MP_ORBIT dockdrive {world.ActiveVessel.Id} -> {target.Id} " +
            $"speed={_dockDriveSpeed} bonds={_dockDriveBonds}");
        return true;
    }

    private void StopDockDrive(FlightScene flight, string why)
    {
        // With no drive running this returns at once, so repeated calls are harmless. Otherwise
        // the held controls are zeroed.
        if (_dockDriveTarget == null) return;
        GD.Print("MP_ORBIT dockdrive end: " + why);
        _dockDriveTarget = null;
        flight.Controller.DevHoldControl(0, 0, 0, 0, false);
    }

    /// <summary>
    /// The nearest free dock port of each craft, as world positions with the
    /// outward port normal: the target's port is leading the approach when the
    /// normal points back towards this craft.
    /// </summary>
    private static bool NearestPorts(Vessel mine, Vessel theirs, out Vec2D myPort,
        out Vec2D theirPort, out Vec2D theirNormal)
    {
        double best = double.PositiveInfinity;
        myPort = theirPort = theirNormal = default;
        // Each craft contributes at most 8 ports, so at most 64 pairs are compared. Each loop
        // stops at the first index with no port, so ports are taken to be numbered without gaps.
        for (int i = 0; i < 8; i++)
        {
            if (!PortCentre(mine, i, out Vec2D localPort)) break;
            Vec2D worldPort = mine.State.Position + Rotate(localPort, mine.State.Angle);
            for (int j = 0; j < 8; j++)
            {
                if (!PortCentre(theirs, j, out Vec2D localOther)) break;
                Vec2D worldOther = theirs.State.Position + Rotate(localOther, theirs.State.Angle);
                double d = (worldOther - worldPort).Length;
                // The strict comparison keeps the first pair found on a tie.
                if (d >= best) continue;
                best = d;
                myPort = worldPort;
                theirPort = worldOther;
                // The normal is zero when the port sits at the craft's origin, where the unit
                // vector is undefined. The negated test also sends a NaN length down that branch.
                theirNormal = !(localOther.Length > 1e-6)
                    ? default : Rotate(localOther * (1 / localOther.Length), theirs.State.Angle);
            }
        }
        // best stays infinite only when either craft had no port, and then all three outputs are
        // zero vectors.
        return double.IsFinite(best);
    }

    private static Vec2D Rotate(Vec2D v, double angle)
    {
        double s = Math.Sin(angle);
        double c = Math.Cos(angle);
        // This is a counter-clockwise rotation: (1,0) rotated by pi/2 gives (0,1).
        return new Vec2D(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }
}
