using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using FlightProgram = GarleZa.Core.Scripting.FlightProgram;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Dev
{
    /// <summary>
    /// Multiplayer orbit test harness. It stages the guest's launch, places the
    /// guest's craft beside the host, waits until the pair is together and
    /// traces the flight.
    /// </summary>
    public partial class MultiplayerOrbitPlay : Node
    {
        /// <summary>
        /// When this peer has nothing of its own to fly, it leaves flight
        /// for the builder.
        /// </summary>
        public bool LeaveFlightForBuilder()
        {
            if (!Enabled) return false;
            var flight = GetTree().CurrentScene as FlightScene;
            // Outside a flight scene there is nothing to leave, so this counts as done.
            if (flight == null) return true;
            if (StayAsLanded) return false;
            var sim = Bootstrap.Session;
            if (sim == null || sim.World.Vessels.Count == 0) return false;
            // The builder opens only when the active vessel is controlled from another peer.
            if (!sim.IsRemotelyControlled(sim.World.ActiveVessel)) return false;
            GD.Print("MP_ORBIT nothing of ours to fly: opening the builder");
            flight.Controller.OpenBuilderFromFlight();
            return true;
        }

        /// <summary>
        /// Stage the guest's launch through the builder handoff: blueprint,
        /// body, optional orbit and optional flight program.
        /// </summary>
        public bool StageGuestLaunch()
        {
            if (!Enabled) return false;
            var sim = Bootstrap.Session;
            // Only a client stages a launch.
            if (sim == null || !sim.IsClient) return false;
            BuilderHandoff.PendingBlueprint = Blueprint();
            BuilderHandoff.PendingSpawnBodyId = s_bodyOverride ?? "earth";
            BuilderHandoff.PendingSpawnStructureId = null;
            double orbitKm = 0;
            // An override takes precedence over MP_PLAY_ORBIT_KM. A failed parse leaves 0, which
            // means no orbit. Example: 400 km becomes an OrbitSpawn at 400000 m.
            if (s_orbitOverride is { } staged) { orbitKm = staged; }
            else double.TryParse(Godot.OS.GetEnvironment("MP_PLAY_ORBIT_KM"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out orbitKm);
            BuilderHandoff.PendingSpawnOrbit = orbitKm > 0
                ? new OrbitSpawn(orbitKm * 1000, 0, false)
                : null;
            // Kinds "none" and "wait" never build a guided program. "wait" falls through to the
            // waiting program below, and so does "none" when MP_PLAY_PROGRAM is "1". If neither
            // branch runs, the pending program fields are left as they were.
            if (s_programKind is { } programKind
                && programKind is not ("none" or "wait"))
            {
                BuilderHandoff.PendingFlightProgram = GuidedProgram(
                    programKind, s_programArg);
                BuilderHandoff.PendingFlightProgramArmed = true;
                BuilderHandoff.PendingFlightProgramParameters = null;
            }
            else if (Godot.OS.GetEnvironment("MP_PLAY_PROGRAM") == "1"
                || s_programKind == "wait")
            {
                BuilderHandoff.PendingFlightProgram = WaitingProgram();
                BuilderHandoff.PendingFlightProgramArmed = true;
                BuilderHandoff.PendingFlightProgramParameters = null;
            }
            return true;
        }

        /// <summary>
        /// A program that logs that it is aboard and then waits on a flag
        /// that never turns true, so the runner stays active.
        /// </summary>
        private static FlightProgram WaitingProgram() =>
            new("MP check program", new[]
            {
                new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
                    new[]
                    {
                        new ProgramBlock("aboard", ProgramBlockKind.Log,
                            message: ProgramLogLine),
                        new ProgramBlock("wait", ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.Flag("never", false)),
                    }),
            });

        private static FlightProgram GuidedProgram(string kind, double arg)
        {
            // "stage" defaults to a 6-second climb. Any kind other than "voyage" or "burn" falls
            // through to Ascend.
            if (kind == "stage") return StagingProgram(arg > 0 ? arg : 6.0);
            GuidanceTaskSpec gtask;
            if (kind == "voyage")
            {
                // This is the only task given a TimeoutSeconds of 0.
                gtask = new GuidanceTaskSpec
                {
                    Kind = GuidanceTaskKind.AutoVoyage,
                    TargetBodyId = "moon",
                    TimeoutSeconds = 0,
                };
            }
            else if (kind == "burn")
            {
                gtask = new GuidanceTaskSpec
                {
#if GARLEZA_OTHER_VERSION // another version's burn kinds: here circularizing is a task of its own, which reads no delta-v
                    Kind = GuidanceTaskKind.Burn,
                    Burn = BurnKind.Circularize,
                    DeltaV = arg > 0 ? arg : 300.0,
#else
                    Kind = GuidanceTaskKind.Circularize,
#endif
                    TimeoutSeconds = 3600,
                };
            }
            else
            {
                // Example: with no argument the target is 120 × 1000 = 120000 m.
                gtask = new GuidanceTaskSpec
                {
                    Kind = GuidanceTaskKind.AscentProfile,
                    TargetAltitudeM = (arg > 0 ? arg : 120.0) * 1000,
                    TimeoutSeconds = 3600,
                };
            }
            return new FlightProgram("MP guided program",
                new[]
                {
                    new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
                        new[]
                        {
                            new ProgramBlock("aboard", ProgramBlockKind.Log,
                                message: ProgramLogLine),
                            new ProgramBlock("guide", ProgramBlockKind.Guidance,
                                guidance: gtask),
                            new ProgramBlock("done", ProgramBlockKind.Log,
                                message: "guidance finished"),
                            new ProgramBlock("wait", ProgramBlockKind.WaitUntil,
                                condition: ProgramExpression.Flag("never", false)),
                        }),
                });
        }

        /// <summary>
        /// A multi-stage launch as a program that logs its steps: stage,
        /// throttle up, climb for the given seconds, then stage twice.
        /// </summary>
        private static FlightProgram StagingProgram(double seconds)
        {
            // The constant id is the block id plus "-s", for example "climb-s".
            ProgramBlock Wait(string id, double s) =>
                new(id, ProgramBlockKind.WaitSeconds, null,
                    ProgramExpression.Constant(id + "-s", s, ProgramUnit.Seconds));

            return new("MP staging program", new[]
            {
                new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
                    new[]
                    {
                        new ProgramBlock("aboard", ProgramBlockKind.Log,
                            message: ProgramLogLine),
                        ActionBlock("light", ActionKind.StageNext, 0),
                        ActionBlock("engines", ActionKind.EngineOn, 0),
                        ActionBlock("full", ActionKind.SetThrottle, 1.0),
                        Wait("climb", seconds),
                        ActionBlock("legs", ActionKind.StageNext, 0),
                        Wait("gap", 1),
                        new ProgramBlock("splitting", ProgramBlockKind.Log,
                            message: "program fires the separator"),
                        ActionBlock("split", ActionKind.StageNext, 0),
                        new ProgramBlock("done", ProgramBlockKind.Log,
                            message: "program staged"),
                        new ProgramBlock("wait", ProgramBlockKind.WaitUntil,
                            condition: ProgramExpression.Flag("never", false)),
                    }),
            });
        }

        private static void ReportProgram(GameSession session)
        {
            string ok = "missing";
            var host = LocalServer.Host ?? session.Host;
            if (host != null)
            {
                foreach (var v in session.World.Vessels)
                {
                    // On the host process a live runner on any vessel in its authority worlds
                    // counts as "ok". The log line is not checked here.
                    var r = host.AuthorityWorldOwning(v.Id)?.ById(v.Id)?.Autopilot
                        as FlightProgramRunner;
                    // Once set, "ok" is never reset, so one live runner is enough. A completed
                    // runner leaves "missing".
                    if (r != null && !r.Completed) ok = "ok";
                }
            }
            else if (session.World.ActiveVessel.Autopilot is FlightProgramRunner runner
                && !runner.Completed)
            {
                // On a guest, "ok" needs the ProgramLogLine entry that the "aboard" block writes.
                // A live runner without it reports "unlogged".
                var entries = new List<FlightProgramRunner.LogEntry>();
                runner.CopyLog(entries);
                ok = entries.Exists(pe => pe.Text == ProgramLogLine)
                    ? "ok" : "unlogged";
                foreach (var pe in entries)
                    GD.Print($"MP_ORBIT program log t={pe.SimTime:0.0} {pe.Text}");
            }
            foreach (var v in session.World.Vessels)
                if (v.Autopilot is FlightProgramRunner r)
                    GD.Print($"MP_ORBIT program on {v.Id} completed={r.Completed} failed={r.Failed}"
                        + $" end={r.EndMessage} remote={session.IsRemotelyControlled(v)}"
                        + $" engine={v.State.EngineOn} thr={v.State.Throttle:0.00}");
            GD.Print("MP_ORBIT program " + ok);
        }

        /// <summary>
        /// On the process that hosts the sim, teleports the first vehicle
        /// leased to another peer beside the active vessel. With
        /// MP_PLAY_KEEP_WORLD=1 the world is left as it is.
        /// </summary>
        public bool PlaceGuestBesideHost()
        {
            if (!Enabled || Flight == null) return false;
            var session = Bootstrap.Session;
            if (session == null || (LocalServer.Host ?? session.Host) is not { } host) return false;
            // The world is left untouched but still reports success.
            if (System.Environment.GetEnvironmentVariable("MP_PLAY_KEEP_WORLD") == "1")
                return true;
            string activeId = session.World.ActiveVesselId;
            string guestPeer = session.Client?.PeerId;
            foreach (var vessel in host.ServerWorld.Vessels)
            {
                if (vessel.Kind != VesselKind.Player || vessel.Id == activeId) continue;
                string owner = host.LeaseOwner(vessel.Id) ?? vessel.LeaseOwnerId;
                // Unleased craft and craft leased to this process's own client peer are skipped.
                if (owner == null || owner == guestPeer) continue;
                // Only the first candidate is moved. A failed teleport returns false without
                // trying the others.
                if (!host.Teleport(vessel.Id, activeId, host.HostName)) return false;
                GD.Print("MP_ORBIT host placed guest craft " + vessel.Id + " beside " + activeId);
                return true;
            }
            return false;
        }

        private static void Place(Vessel vessel, Vec2D position, Vec2D velocity,
            double angle, WorldState world)
        {
            vessel.State.Position = position;
            vessel.State.Velocity = velocity;
            vessel.State.Angle = angle;
            // Spin, engine, throttle and lit solids are cleared so the vessel coasts on the given
            // state.
            vessel.State.AngularVelocity = 0;
            vessel.State.EngineOn = false;
            vessel.State.Throttle = 0;
            vessel.State.LitSolidIds.Clear();
            vessel.State.RcsEnabled = true;
            vessel.Sleeping = false;
            // Rails are rebuilt from the same state vector so they agree with the placed position.
            // A state vector with no conic throws instead of leaving stale rails.
            vessel.Rails = new RailsState(
                OrbitSolver.FromStateVector(position, velocity,
                    world.EffectiveMu(vessel.PrimaryBody))
                ?? throw new InvalidOperationException("The orbit fixture did not produce a conic."),
                world.SimTime, vessel.PrimaryBody, angle, 0, position, velocity, angle, 0);
        }

        private void TallyReceived(System.Text.Json.Nodes.JsonObject message, int length)
        {
            string type = NetProtocol.TypeOf(message);
            if (type == "packet_v8")
            {
                string payload = message["data"]?.GetValue<string>();
                if (payload != null && payload.Length >= 64)
                {
                    try
                    {
                        // 64 Base64 characters decode to exactly 48 bytes, so indexes 6, 7 and 40
                        // are always in range. A bad payload leaves the tally under "packet_v8".
                        var header = Convert.FromBase64String(payload[..64]);
                        type = $"pk{header[6]}.{header[7]}.{header[40]}";
                    }
                    catch (System.FormatException) { }
                }
            }
            // For an unseen type TryGetValue yields (0, 0), so the first frame stores (1, length).
            _rxMix.TryGetValue(type, out var tally);
            _rxMix[type] = (tally.Frames + 1, tally.Bytes + length);
        }

        public bool ScenarioReady()
        {
            if (!Enabled || Flight == null) return false;
            var session = Bootstrap.Session;
            // Not ready while the active vessel is remote, unless StayAsLanded keeps an active
            // vessel.
            if (session == null || !session.IsNetworked || (session.World.ActiveVessel.Remote && !(StayAsLanded && session.World.HasActiveVessel))) return false;
            double clock = Time.GetTicksMsec() / 1000.0;
            // A guest asks every three seconds to be teleported beside the
            // first other player that is not the host.
            if (Godot.OS.GetEnvironment("MP_PLAY_JOIN_BESIDE") == "1"
                && session.IsClient && clock >= _nextJoinAttempt)
            {
                // Requests are spaced three seconds apart. Only the first eligible player is tried
                // each time.
                _nextJoinAttempt = clock + 3.0;
                foreach (var row in session.Players())
                {
                    if (row.IsSelf || row.IsHost) continue;
                    string note = session.TeleportTo(row.Id);
                    GD.Print("MP_ORBIT teleport beside " + row.Name + ": " + (note ?? "requested"));
                    break;
                }
            }
            // ReadyAlone skips the proximity check once any vessel exists.
            if (ReadyAlone && session.World.Vessels.Count > 0) return true;
            foreach (var v in session.World.Vessels)
            {
                // Example: in orbit with bounding radii of 5 m and 3 m, reach is 80 + 2 × (5 + 3)
                // = 96 m.
                double reach = InOrbit ? 80 : PadNeighbourMetres;
                // Widen the reach by both vessels' bounding radii.
                reach += 2 * (VesselCollisionGeometry.BoundingRadius(v)
                    + VesselCollisionGeometry.BoundingRadius(session.World.ActiveVessel));
                if (v.Id != session.World.ActiveVesselId && v.Kind == VesselKind.Player
                    && (v.State.Position - session.World.ActiveVessel.State.Position).Length <= reach)
                {
                    // The neighbour becomes the navigation target.
                    session.World.SetNavTargetVessel(v.Id);
                    return true;
                }
            }
            return false;
        }

        public void StartTrace()
        {
            // A second call does nothing, so the trace file is never reopened mid-run.
            if (!Enabled || _trace != null) return;
            var session = Bootstrap.Session;
            if (session == null) return;
            _capsuleId = session.World.ActiveVesselId;
            Flight?.Controller.DevSetEffectiveZoom(10.0);
            // Godot processes nodes with a lower priority first, so this node runs after
            // default-priority nodes each frame.
            ProcessPriority = 100;
            // With MP_PLAY_CSV=0 the writer goes to Stream.Null, so later writes need no separate
            // check.
            _trace = Godot.OS.GetEnvironment("MP_PLAY_CSV") == "0"
                ? new StreamWriter(Stream.Null)
                : new StreamWriter(Path.Combine(AppPaths.Root, "orbit-play.csv"));
            _trace.WriteLine("wall,frameMs,sim,phase,active,other,remote,kind,rx,ry,rvx,rvy,rails,ghost,utcMs,engineOn,throttle,activeAngle,otherAngle,apo,peri,ax,ay,avx,avy,abody,alt,parts,sleeping,hidden,deploy,camx,camy");
            // Seeds the wall clock so the first frameMs is measured from this point.
            _lastFrameWall = Time.GetTicksUsec() / 1e6;
            GD.Print($"MP_ORBIT ready: {session.MyName}, active={_capsuleId}, t={session.World.SimTime:R}");
        }

        /// <summary>
        /// Reads MP_PLAY_HITCH as pct,lo_ms,hi_ms[,seed]. Without a seed the
        /// host uses 1 and the guest 2.
        /// </summary>
        private static (double rate, int lo, int hi, Random rng)? ParseHitch()
        {
            // An unset variable splits to one element and is rejected by the length check.
            var bits = Godot.OS.GetEnvironment("MP_PLAY_HITCH").Split(',', StringSplitOptions.TrimEntries);
            if (bits.Length < 3
                || !double.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
                || !int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo)
                || !int.TryParse(bits[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hi)
                || h <= 0 || lo < 0 || hi < lo) return null;
            // A fixed seed makes the pattern repeatable. Host and guest default to different seeds
            // so they do not stall together. Example: "5,20,80" on the host gives 5% of frames,
            // 20–80 ms, seed 1.
            int seed = bits.Length > 3 && int.TryParse(bits[3], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var s)
                ? s : (Godot.OS.GetEnvironment("MP_PLAY_SIDE") == "host" ? 1 : 2);
            GD.Print($"MP_ORBIT hitch {h}% of frames for {lo}-{hi} ms (seed {seed})");
            return (h, lo, hi, new Random(seed));
        }
    }
}
