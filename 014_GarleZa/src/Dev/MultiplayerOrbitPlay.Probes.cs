/*
 * Runs the dev script's timed sampling probes, the dock drive and the hud print, all driven once
 * per frame by the caller. Each Start method clears its sample list and sets a deadline. The
 * matching Frame method appends one sample per call until the deadline passes, then prints its
 * summary and goes idle again; negative infinity marks an idle probe. TagProbeFrame is only
 * reached through RemoteProbeFrame, which calls it first on every frame. The dock drive sends an
 * RCS command at most once per command interval and logs at most once per log interval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.Dev;

// The script's sampling probes (specprobe, remprobe, tagprobe), the dock drive's per-frame control
// and the hud report. A probe records one sample per frame until its deadline and then prints one
// summary line, so two processes can be compared from their logs.
public partial class MultiplayerOrbitPlay : Node
{
    /// <summary>
    /// Between commands DockDriveFrame returns before DevHoldControl, so the RCS inputs are
    /// recomputed at most every 0.1 s of `now`.
    /// </summary>
    private const double DockDriveCommandSeconds = 0.1;
    private const double DockDriveLogSeconds = 1.0;
    /// <summary>
    /// This is the velocity error that saturates an RCS axis: an error of 0.25 m/s gives an input
    /// of 0.5, and 0.5 m/s or more gives ±1.
    /// </summary>
    private const double DockDriveFullRcsMetresPerSecond = 0.5;

    /// <summary>"specprobe [s]": sample the craft in view (the watched one while spectating).</summary>
    private void StartSpectateProbe(double now, double seconds)
    {
        // Clearing the list here throws away an unfinished earlier run, so a repeated specprobe
        // starts a fresh sample.
        _probe.Clear();
        _probeUntil = now + seconds;
        GD.Print(FormattableString.Invariant($"MP_ORBIT specprobe: sampling {seconds:0.#} s"));
    }

    private void ProbeFrame(GameSession session, double now)
    {
        // The summary branch below sets this back to negative infinity, so the summary prints only
        // once per run.
        if (double.IsNegativeInfinity(_probeUntil)) return;
        WorldState world = session.World;
        if (now <= _probeUntil)
        {
            // Frames with no craft in view add nothing, so n counts only the frames that had a
            // craft.
            if (session.ViewedCraft() is { } craft)
            {
                Vec2D primary = craft.PrimaryBody.PositionAtTime(world.EvalTime);
                // Rails takes precedence over ghost, and ghost over remote; physics is the
                // fallback.
                string path = craft.Rails is not null ? "rails" : craft.Ghost ? "ghost"
                    : craft.Remote ? "remote" : "physics";
                _probe.Add(new ProbeSample(now, world.EvalTime, craft.Id, craft.PrimaryBody.Id,
                    craft.State.Position, primary, craft.State.Angle, craft.State.AngularVelocity,
                    craft.State.Velocity.Length, path));
            }
            return;
        }
        // This is reached on the first frame after the deadline. The probe is marked idle before
        // the empty check, so the early return still ends the run.
        _probeUntil = double.NegativeInfinity;
        if (_probe.Count == 0)
        {
            GD.Print("MP_ORBIT specprobe: no craft in view");
            return;
        }
        // The largest step between two frames of the same craft shows a jump in what the camera
        // follows; a path change shows where the state came from switching.
        double maxStep = 0, maxTurn = 0;
        int switches = 0;
        for (int i = 1; i < _probe.Count; i++)
        {
            ProbeSample a = _probe[i - 1], b = _probe[i];
            // A change of craft or primary body counts as a switch and skips the step and turn,
            // since positions of different craft or bodies would not show a jump.
            if (a.VesselId != b.VesselId || a.PrimaryId != b.PrimaryId) { switches++; continue; }
            maxStep = Math.Max(maxStep, (b.Craft - a.Craft).Length);
            // IEEERemainder wraps the turn into [-π, π], so a turn from 6.2 rad to 0.1 rad counts
            // as about 0.183 rad rather than 6.1.
            maxTurn = Math.Max(maxTurn, Math.Abs(Math.IEEERemainder(b.Angle - a.Angle, 2 * Math.PI)));
            // A path change on the same craft and body counts as a switch, yet its step still goes
            // into maxStep.
            if (a.Path != b.Path) switches++;
        }
        ProbeSample last = _probe[^1];
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT specprobe {last.VesselId} n={_probe.Count} wall={last.Wall - _probe[0].Wall:0.00} eval={last.Eval - _probe[0].Eval:0.00} maxStep={maxStep:0.000} maxTurn={maxTurn:0.0000} switches={switches} body={last.PrimaryId} alt={(last.Craft - last.Primary).Length:0} rate={last.Rate:0.0000} speed={last.Speed:0.0} path={last.Path}"));
        _probe.Clear();
    }

    /// <summary>"remprobe &lt;craft|player&gt; [s]": sample another craft as this process shows it.</summary>
    private bool StartRemoteProbe(GameSession session, string[] words, double now)
    {
        if (words.Length < 2)
        {
            GD.Print("MP_ORBIT remprobe: needs a craft or a player");
            return true;
        }
        // A word that names no craft is kept as a raw id, so a craft with that id can still be
        // found by ById on later frames.
        _remoteProbeId = VesselNamed(session, words[1])?.Id ?? words[1];
        _remoteProbe.Clear();
        // The duration comes from the third word, with 10.0 passed as the fallback.
        _remoteProbeUntil = now + Number(words, 2, 10.0);
        GD.Print($"MP_ORBIT remprobe: sampling {_remoteProbeId}");
        return true;
    }

    private void RemoteProbeFrame(GameSession session, double now)
    {
        // Calling the tag probe here lets both probes advance on the same frame.
        TagProbeFrame(session, now);
        if (double.IsNegativeInfinity(_remoteProbeUntil)) return;
        WorldState world = session.World;
        if (now <= _remoteProbeUntil)
        {
            Vessel? craft = world.ById(_remoteProbeId);
            Vessel? active = world.HasActiveVessel ? world.ActiveVessel : null;
            // A missing craft still adds a sample, so it counts as a gap. With no active vessel
            // the relative offset is zero.
            _remoteProbe.Add(craft is null
                ? new RemoteSample(now, false, default, default, 0, false, false, "", active?.Id ?? "")
                : new RemoteSample(now, true,
                    active is null ? default : craft.State.Position - active.State.Position,
                    craft.State.Position, craft.State.Angle, craft.Ghost, craft.PresentationHidden,
                    craft.PrimaryBody.Id, active?.Id ?? ""));
            return;
        }
        _remoteProbeUntil = double.NegativeInfinity;
        int present = 0, ghost = 0, hidden = 0, gaps = 0;
        double maxJump = 0;
        for (int i = 0; i < _remoteProbe.Count; i++)
        {
            RemoteSample s = _remoteProbe[i];
            if (!s.Present) { gaps++; continue; }
            present++;
            if (s.Ghost) ghost++;
            if (s.Hidden) hidden++;
            // The jump is measured on the offset from the active vessel, so motion shared by both
            // craft cancels out. It is taken only between adjacent present samples with the same
            // primary body and active vessel.
            if (i > 0 && _remoteProbe[i - 1] is { Present: true } p && p.PrimaryId == s.PrimaryId && p.ActiveId == s.ActiveId)
                maxJump = Math.Max(maxJump, (s.Relative - p.Relative).Length);
        }
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT remprobe {_remoteProbeId} n={_remoteProbe.Count} present={present} missing={gaps} ghost={ghost} hidden={hidden} maxJump={maxJump:0.000}"));
        _remoteProbe.Clear();
    }

    /// <summary>"tagprobe &lt;player&gt; [s]": sample where the galaxy tags place a player.</summary>
    private bool StartTagProbe(GameSession session, string[] words, double now)
    {
        GameSession.PlayerRow? player = words.Length > 1 ? PlayerNamed(session, words[1]) : null;
        if (player is null)
        {
            GD.Print("MP_ORBIT tagprobe: needs a player");
            return true;
        }
        _tagProbePeer = player.Value.Id;
        _tagProbe.Clear();
        // Starting at -1 makes the first frame's revision count as one update, including the
        // host's constant 0.
        _tagLastRevision = -1;
        _tagRevisions = 0;
        _tagProbeUntil = now + Number(words, 2, 10.0);
        GD.Print($"MP_ORBIT tagprobe: sampling {player.Value.Name}");
        return true;
    }

    private void TagProbeFrame(GameSession session, double now)
    {
        if (double.IsNegativeInfinity(_tagProbeUntil)) return;
        if (now <= _tagProbeUntil)
        {
            // A client counts the position updates it received; the host's table is always
            // current.
            int revision = session.Client?.PlayerPositionsRevision ?? 0;
            // On the host the revision stays 0, so updates ends at 1 there.
            if (revision != _tagLastRevision)
            {
                _tagLastRevision = revision;
                _tagRevisions++;
            }
            // The scratch list is reused on every frame. If the peer appears more than once, the
            // last entry wins.
            session.CollectPlayerPositions(_tagScratch, out _);
            PlayerGalacticPosition? tag = null;
            foreach (PlayerGalacticPosition position in _tagScratch)
                if (position.PeerId == _tagProbePeer) tag = position;
            _tagProbe.Add(tag is { } t
                ? new TagSample(now, true, t.Interstellar, t.SystemId, t.Interstellar ? t.LightYears : t.RootMetres)
                : new TagSample(now, false, false, "", default));
            return;
        }
        _tagProbeUntil = double.NegativeInfinity;
        int present = 0, systemChanges = 0;
        double maxStep = 0;
        for (int i = 0; i < _tagProbe.Count; i++)
        {
            TagSample s = _tagProbe[i];
            if (!s.Present) continue;
            present++;
            if (i == 0 || !_tagProbe[i - 1].Present) continue;
            TagSample p = _tagProbe[i - 1];
            if (p.SystemId != s.SystemId || p.Interstellar != s.Interstellar) systemChanges++;
            else maxStep = Math.Max(maxStep, (s.Point - p.Point).Length);
        }
        // at reports the last sample only, or "-" when that sample had no tag.
        string where = _tagProbe.Count > 0 && _tagProbe[^1].Present
            ? (_tagProbe[^1].Interstellar ? "interstellar" : _tagProbe[^1].SystemId) : "-";
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT tagprobe {_tagProbePeer} n={_tagProbe.Count} present={present} updates={_tagRevisions} systemChanges={systemChanges} maxStep={maxStep:G4} at={where}"));
        _tagProbe.Clear();
    }

    /// <summary>
    /// The running dock drive: every command interval the RCS is held to bring this craft's velocity
    /// relative to the target to the drive speed along its line (port to port, or centre to centre
    /// in axis mode; a speed of 0 matches speeds), and the drive ends when a new bond forms, the
    /// craft changes or time runs out.
    /// </summary>
    private void DockDriveFrame(GameSession session, FlightScene flight, double now)
    {
        if (_dockDriveTarget == null) return;
        WorldState world = session.World;
        Vessel? target = world.ById(_dockDriveTarget);
        // The drive belongs to the craft that started it. Switching the active vessel or losing
        // the target ends it.
        if (!world.HasActiveVessel || world.ActiveVessel.Id != _dockDriveFrom || target == null)
        {
            StopDockDrive(flight, "craft or target gone");
            return;
        }
        Vessel mine = world.ActiveVessel;
        int bonds = mine.Blueprint?.DockBonds.Count ?? 0;
        // Any dock bond count above the stored one means a new bond has formed.
        if (bonds > _dockDriveBonds)
        {
            StopDockDrive(flight, $"docked, bonds={bonds}");
            return;
        }
        if (now > _dockDriveUntil)
        {
            StopDockDrive(flight, "time is up");
            return;
        }
        if (now < _dockDriveNextCommand) return;
        _dockDriveNextCommand = now + DockDriveCommandSeconds;

        Vec2D line;
        // In port mode, a failed NearestPorts falls back to the centre-to-centre line.
        if (_dockDriveIn && NearestPorts(mine, target, out Vec2D myPort, out Vec2D theirPort, out _))
            line = theirPort - myPort;
        else
            line = target.State.Position - mine.State.Position;
        double distance = line.Length;
        // Below 1e-6 m the direction is zero, so the error becomes -relative and the drive only
        // matches velocities.
        Vec2D along = distance > 1e-6 ? line * (1 / distance) : default;
        Vec2D relative = mine.State.Velocity - target.State.Velocity;
        // For example, a drive speed of 0.2 m/s with along (1,0) and relative (0.05,0) gives an
        // error of (0.15,0). That becomes an input of 0.3 on the craft axis aligned with the line.
        Vec2D error = along * _dockDriveSpeed - relative;
        // The RCS axes are the craft's own: x to its side, y along it.
        Vec2D local = Rotate(error, -mine.State.Angle);
        double rcsX = Math.Clamp(local.X / DockDriveFullRcsMetresPerSecond, -1, 1);
        double rcsY = Math.Clamp(local.Y / DockDriveFullRcsMetresPerSecond, -1, 1);
        flight.Controller.DevHoldControl(rcsX, rcsY, 0, 0, false);

        if (now < _dockDriveNextLog) return;
        _dockDriveNextLog = now + DockDriveLogSeconds;
        // closing is positive while the craft approaches along the line.
        double closing = -relative.Dot(along);
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT dockdrive d={distance:0.00} closing={closing:0.000} rcs=({rcsX:0.00},{rcsY:0.00}) bonds={bonds}"));
    }

    /// <summary>"hud": the readings the flight HUD shows for the craft in view.</summary>
    private static void PrintHud(GameSession session)
    {
        WorldState world = session.World;
        if (session.ViewedCraft() is not { } craft)
        {
            GD.Print("MP_ORBIT hud: no craft in view");
            return;
        }
        // A new sampler is built on every call, and it is asked only for the altitude, orbit,
        // engine and budget readings.
        ReadoutSample s = new ReadoutSampler().Sample(world, craft,
            ReadoutNeeds.Altitude | ReadoutNeeds.Orbit | ReadoutNeeds.Engines | ReadoutNeeds.Budget);
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT hud {craft.Id} situation={s.Situation} body={s.BodyName} alt={s.Altitude:0} speed={s.Speed:0.0} vs={s.VerticalSpeed:0.0} apo={s.ApoapsisAltitude:0} peri={s.PeriapsisAltitude:0} throttle={s.Throttle:0.00} engine={s.EngineOn} twr={s.ThrustToWeight:0.00} fuel={s.FuelFraction:0.000} dv={s.DeltaV:0} warp={s.WarpRate:0.#} nav={world.NavTargetVesselId ?? world.NavTargetBodyId ?? "-"}"));
    }
}
