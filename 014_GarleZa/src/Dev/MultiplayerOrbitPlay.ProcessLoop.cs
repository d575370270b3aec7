/*
 * Per-frame developer driver for multiplayer orbit testing. In the builder scene it only polls a
 * command file. In flight it logs session events and, once a trace is open, prints periodic
 * receive-mix and link-meter lines. It also injects synthetic joint and control inputs, runs probe
 * and dock-drive steps, and writes one CSV row per vessel to the trace. The command file
 * orbit-command.txt under AppPaths.Root is shared by the flight and builder paths through a single
 * poll timer, and it is deleted before its command runs. All timers are wall-clock seconds taken
 * from Time.GetTicksUsec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Godot;

namespace GarleZa.Dev;

public partial class MultiplayerOrbitPlay : Node
{
    public override void _Process(double delta)
    {
        if (s_headlessFps > 0 && DisplayServer.GetName() == "headless")
        {
            // Headless processes are paced to the same fixed frame rate.
            ulong budgeted = 1_000_000UL / (ulong)s_headlessFps;
            ulong nowUsec = Time.GetTicksUsec();
            // The first paced frame is never delayed because the stamp starts at 0; for example,
            // at 60 fps the budget is 16666 µs, so if 10000 µs have passed the process sleeps 6666
            // µs.
            if (_pacedFrameUsec != 0 && nowUsec - _pacedFrameUsec < budgeted)
                OS.DelayUsec((int)(budgeted - (nowUsec - _pacedFrameUsec)));
            // The stamp is taken after the delay so the next budget is measured from the end of
            // this sleep.
            _pacedFrameUsec = Time.GetTicksUsec();
        }
        // Percent is the chance per frame of a stall; Next has an exclusive upper bound, so MaxMs
        // + 1 makes MaxMs itself a possible stall length.
        if (_trace is not null && s_hitch is { } spec
            && spec.Rng.NextDouble() * 100 < spec.Percent)
        {
            // Artificial presentation hitch: the process stalls while network frames keep
            // arriving. Skipped while a command file is waiting.
            if (!File.Exists(Path.Combine(AppPaths.Root, "orbit-command.txt")))
                Thread.Sleep(spec.Rng.Next(spec.MinMs, spec.MaxMs + 1));
        }
        // The early return keeps every step below from running in the builder, including tracing.
        if (_trace is not null || (Enabled && Bootstrap.Session is { IsClient: true }))
        {
            // In the builder, only the command file is polled.
            if (Bootstrap.Session is not null && GetTree().CurrentScene is BuilderScene)
            {
                PollBuilderCommand();
                return;
            }
        }
        // Without a trace, only event logging runs, and only for a networked session with a flight
        // in progress.
        if (_trace is null && Enabled)
        {
            GameSession? evSession = Bootstrap.Session;
            if (evSession is not null && evSession.IsNetworked && (Flight is not null))
                LogSessionEvents(evSession);
        }
        // Everything past here needs an open trace, a session and a flight.
        if (_trace is null || Bootstrap.Session is null || Flight is null)
            return;
        double now = Time.GetTicksUsec() / 1_000_000.0;
        // This is the wall time between traced frames; on the first traced frame it is measured
        // against whatever _lastFrameWall initially holds.
        double frameMs = (now - _lastFrameWall) * 1000;
        _lastFrameWall = now;
        WorldState world = Bootstrap.Session.World;

        LogRelativePose(world, now);

        LogSessionEvents(Bootstrap.Session);

        // Attach the receive tally once the session's client instance exists.
        SessionClient? evalClient = Bootstrap.Session.Client;
        // Comparing by reference re-attaches the tally callback whenever the session exposes a
        // different client instance.
        if (evalClient is not null && !ReferenceEquals(evalClient, _talliedClient))
        {
            _talliedClient = evalClient;
            evalClient.DebugMessageReceived = TallyReceived;
        }
        // Per-kind received-character window.
        if (now >= _nextMixLog && _rxMix.Count > 0)
        {
            _nextMixLog = now + 60;
            StringBuilder mix = new("MP_ORBIT rxmix");
            foreach (KeyValuePair<string, (long Chars, long Frames)> e
                in _rxMix.OrderByDescending(e => e.Value.Frames).Take(14))
            {
                mix.Append(' ').Append(e.Key).Append('=').Append(e.Value.Chars)
                    .Append('/').Append(e.Value.Frames);
            }
            GD.Print(mix.ToString());
            _rxMix.Clear();
        }
        // Printed every 15 s; rtt is shown in whole milliseconds, or -1 when the counters carry no
        // round-trip time.
        if (now >= _nextMeterLog && Bootstrap.Session.Client is { } meterClient)
        {
            _nextMeterLog = now + 15;
            LinkMeter meter = meterClient.LinkMeter;
            NetworkCounters counters = meterClient.ReadNetworkCounters(null);
            GD.Print($"MP_ORBIT meter sentFrames={meter.SentFrames} recvFrames={meter.ReceivedFrames} sentChars={meter.SentCharacters} "
                + $"recvChars={meter.ReceivedCharacters} route={meterClient.Route} reconnects={meterClient.ReconnectCount} "
                + $"backlog={meterClient.UploadBacklogCharacters} allRecv={counters.BytesReceived} allSent={counters.BytesSent} "
                + $"lostMotion={counters.LostMotionUpdates} rtt={(counters.HasRtt ? counters.RttSeconds * 1000 : -1):0}");
        }

        // Each scan steps forward from the previous index and wraps around, trying each part at
        // most once; with 5 parts and index 3, it tries 4, 0, 1, 2, 3. An empty part list runs no
        // iterations, so the modulo never divides by zero.
        if (_jointWave && now >= _nextJointWave)
        {
            _nextJointWave = now + 0.1;
            Vessel lead = world.ActiveVessel;
            if (now >= _nextPistonTap && lead.Blueprint is { } pistonBp)
            {
                _nextPistonTap = now + 2.5;
                for (int tries = 0; tries < pistonBp.Parts.Count; tries++)
                {
                    _pistonWaveIndex = (_pistonWaveIndex + 1) % pistonBp.Parts.Count;
                    GridPart part = pistonBp.Parts[_pistonWaveIndex];
                    if (PartCatalog.Resolve(part)?.Piston is not null)
                    {
                        Bootstrap.Session.Sim.Input.ToggleJointInstanceId = part.InstanceId;
                        break;
                    }
                }
            }

            GridBlueprint? blueprint = lead.Blueprint;
            if (blueprint is not null && blueprint.Parts.Count > 0)
            {
                for (int tries = 0; tries < blueprint.Parts.Count; tries++)
                {
                    _jointWaveIndex = (_jointWaveIndex + 1) % blueprint.Parts.Count;
                    GridPart part = blueprint.Parts[_jointWaveIndex];
                    if (PartCatalog.Resolve(part)?.Hinge is not null)
                    {
                        Bootstrap.Session.Sim.Input.JointTargetInstanceId = part.InstanceId;
                        // The target flips every 2 s: (int)(now * 0.5) % 2 is 0 for now in [0, 2),
                        // giving 0.7, and 1 for [2, 4), giving -0.7.
                        Bootstrap.Session.Sim.Input.JointTargetAngle = (int)(now * 0.5) % 2 == 0
                            ? 0.7 : -0.7;
                        break;
                    }
                }
            }
        }
        if (_pulse)
        {
            // The quarter advances three times a second through 0..3, so a full cycle lasts 4/3 s,
            // and controls are sent only when the quarter changes.
            int quarter = (int)((now - _pulseStart) * 3) % 4;
            if (quarter != _lastPulse)
            {
                _lastPulse = quarter;
                // Quarter 0 gives +1, quarter 2 gives -1, and the other quarters give 0; rcs2d
                // adds a lateral +1 on quarter 1 and -1 on quarter 3.
                int vertical = quarter == 2 ? -1 : quarter == 0 ? 1 : 0;
                if (_pulseKind == "spin")
                    Flight.Controller.DevHoldControl(0, 0, vertical, 0, false);
                else
                {
                    if (_pulseKind == "rcs2d")
                    {
                        int lateral = quarter == 1 ? 1 : quarter == 3 ? -1 : 0;
                        Flight.Controller.DevHoldControl(vertical, lateral, 0, 0, false);
                    }
                    else
                        Flight.Controller.DevHoldControl(vertical, 0, 0, 0, false);
                }
            }
        }
        // The file is deleted before RunCommand, so each command runs once. A whitespace-only file
        // is left in place and is read again on every poll.
        if (now >= _nextCommandPoll)
        {
            _nextCommandPoll = now + 0.25;
            string commandPath = Path.Combine(AppPaths.Root, "orbit-command.txt");
            if (File.Exists(commandPath))
            {
                string command = File.ReadAllText(commandPath).Trim();
                if (command.Length > 0)
                {
                    File.Delete(commandPath);
                    RunCommand(command, Bootstrap.Session, Flight!, now);
                }
            }
        }

        // These three steps run on every traced frame before the vessel check, so they still run
        // when the world has no vessels.
        ProbeFrame(Bootstrap.Session, now);
        RemoteProbeFrame(Bootstrap.Session, now);
        DockDriveFrame(Bootstrap.Session, Flight!, now);
        if (world.Vessels.Count == 0)
            return;
        Vessel active = world.ActiveVessel;
        long epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        KeplerianElements? els = OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, world.EffectiveMu(active.PrimaryBody));
        // Altitudes are a(1 ± e) minus the body radius; a = 7000, e = 0.01 and radius 6371 give
        // 699 and 559. Both are NaN when the solver returns null.
        double apo = els is null ? double.NaN
            : els.SemiMajorAxis * (1 + els.Eccentricity) - active.PrimaryBody.Radius;
        double peri = els is null ? double.NaN
            : els.SemiMajorAxis * (1 - els.Eccentricity) - active.PrimaryBody.Radius;
        // Clearance is NaN while in orbit and is resolved against the surface otherwise.
        double clearance = InOrbit ? double.NaN
            : SurfaceContactResolver.SurfaceClearance(world, active);
        Vec2D origin = Flight.Controller.DevWorldOrigin - active.State.Position;
        LogLasers(world, active, now);
        // Rows use invariant culture with round-trip formatting; relative position and velocity
        // are taken against the active vessel, so its own row has zeros there.
        foreach (Vessel v in world.Vessels)
        {
            Vec2D rel = v.State.Position - active.State.Position;
            Vec2D relVel = v.State.Velocity - active.State.Velocity;
            _trace!.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{now:R},{frameMs:R},{world.SimTime:R},{_phase},{active.Id},{v.Id},{v.Remote},{v.Kind}," +
                $"{rel.X:R},{rel.Y:R},{relVel.X:R},{relVel.Y:R},{v.Rails is not null},{v.Ghost}," +
                $"{epoch},{v.State.EngineOn},{v.State.Throttle:R}," +
                $"{active.State.Angle:R},{v.State.Angle:R},{apo:R},{peri:R},{active.State.Position.X:R},{active.State.Position.Y:R}," +
                $"{active.State.Velocity.X:R},{active.State.Velocity.Y:R},{active.PrimaryBody.Id},{clearance:R},{v.Blueprint?.Parts.Count ?? 0},{v.Sleeping},{v.PresentationHidden},{FirstDeploy(v):R},{origin.X:R},{origin.Y:R}"));
        }
        // The trace is flushed and the status written at most once per second.
        if (now >= _nextFlush)
        {
            _trace!.Flush();
            WriteStatus(Bootstrap.Session);
            _nextFlush = now + 1.0;
        }
    }

    private void PollBuilderCommand()
    {
        // The builder polls the same command file as the flight scene.
        double now = Time.GetTicksUsec() / 1_000_000.0;
        // This shares _nextCommandPoll with the flight path, so both poll at the same 0.25 s
        // cadence.
        if (now < _nextCommandPoll)
            return;
        _nextCommandPoll = now + 0.25;
        string commandPath = Path.Combine(AppPaths.Root, "orbit-command.txt");
        if (!File.Exists(commandPath))
            return;
        string command = File.ReadAllText(commandPath).Trim();
        if (command.Length == 0)
            return;
        File.Delete(commandPath);
        // The command is non-empty after Trim, so the split always yields a first word; words
        // other than quit and launch are ignored.
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        GD.Print("MP_ORBIT builder command: " + command
            + " replace=" + (BuilderHandoff.PendingReplaceVesselId ?? "-"));
        if (words[0] == "quit")
        {
            _trace?.Flush();
            GetTree().Quit(0);
            return;
        }
        if (words[0] == "launch")
            LaunchCommand(command, words);
    }

    /// <summary>Run a launch command (named blueprint + orbit/body args).</summary>
    private void LaunchCommand(string command, string[] words)
    {
        // For "launch preset:alpha 300", the selector becomes "preset:alpha" because the trailing
        // digits and spaces are cut. Digits at the end of a preset name are cut too.
        string selector = words.Length > 1 ? words[1] : "default";
        // A preset selector takes the rest of the command, without trailing digits and spaces.
        if (selector.StartsWith("preset:", StringComparison.Ordinal))
            selector = command[command.IndexOf("preset:", StringComparison.Ordinal)..]
                .TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ');
        // The "default" selector maps to an empty override.
        s_blueprintOverride = selector == "default" ? "" : selector;
        // For non-preset launches the orbit comes from the third word via Number, with 0 as the
        // passed default; the body comes from the fourth word when present.
        s_orbitOverride = selector.StartsWith("preset:", StringComparison.Ordinal)
            ? 0.0 : Number(words, 2, 0);
        // A preset launch brings its own body.
        s_bodyOverride = !selector.StartsWith("preset:", StringComparison.Ordinal)
            && words.Length > 3 ? words[3] : null;
        // The scene changes only when staging succeeds, but the phase is reset either way.
        bool staged = StageGuestLaunch();
        GD.Print($"MP_ORBIT launch {selector} orbit={s_orbitOverride} km body={s_bodyOverride ?? "earth"}: staged={staged}");
        if (staged)
            GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
        // Reset the phase so a stale earlier phase is not carried into the next run.
        _phase = "launch";
    }

    /// <summary>
    /// Prints one line per laser shot still within a second of its start: the muzzle position
    /// relative to the active vessel and the firing vessel's position.
    /// </summary>
    private static void LogLasers(WorldState world, Vessel active, double now)
    {
        foreach (Vessel vessel in world.Vessels)
        {
            // Vessels with no weapon start times, or with no blueprint, have nothing to report.
            if (vessel.State.WeaponStartedAt.Count == 0)
                continue;
            GridBlueprint? bp = vessel.Blueprint;
            if (bp is null)
                continue;
            IReadOnlyList<VesselBlueprintRuntimeInfo.LaserUnit> lasers
                = VesselBlueprintRuntimeInfo.Of(bp).Lasers;
            for (int li = 0; li < lasers.Count; li++)
            {
                VesselBlueprintRuntimeInfo.LaserUnit laser = lasers[li];
                // Start times are keyed by the laser's instance id; lasers never fired are
                // skipped.
                if (!vessel.State.WeaponStartedAt.TryGetValue(laser.InstanceId, out double started))
                    continue;
                double age = world.SimTime - started;
                // Age is measured in sim time, so shots older than one simulated second are no
                // longer printed.
                if (age > 1.0)
                    continue;
                // The first element of the muzzle tuple is used as the muzzle position.
                Vec2D muzzleRel = WeaponResolver.Muzzle(vessel, laser).Item1 - active.State.Position;
                Godot.GD.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"MP_LASER frame wall={now:F3} sim={world.SimTime:R} vessel={vessel.Id} "
                    + $"remote={vessel.Remote} start={started:R} age={age:F4} "
                    + $"muzzleRel=({muzzleRel.X:F1},{muzzleRel.Y:F1}) pos=({vessel.State.Position.X:F1},{vessel.State.Position.Y:F1})"));
            }
        }
    }
}
