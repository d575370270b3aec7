using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// The shared SAS "hold this direction" command: one hold on the manual manoeuvre direction while the
/// editor is open, and one on the manoeuvre node's direction. Each is commanded as the ship's burn angle,
/// sent when a hold is thrown and afterwards re-sent only when the target has moved by a whole step.
/// </summary>
public sealed class SasAimControls
{
    public enum Source { Manual, Node }

    /// <summary>
    /// A hold is re-sent only when its target direction has actually moved by this much (0.3 degree).
    /// </summary>
    private const double ResendAngle = 0.005235987755982988;
    private const ulong ResendIntervalMsec = 250;
    private const ulong RepeatRequestMsec = 600;
    private const ulong SwitchDecisionMsec = 1500;
    /// <summary>
    /// These are static so the static Shown can read them. The constructor clears the vessel id, so
    /// a fresh instance starts with no aim record.
    /// </summary>
    private static string? _shownVesselId;
    private static Source _shownSource = Source.Manual;

    /// <summary>
    /// The SAS mode the deck shows for a vessel: its stored mode, except that an auto-hold reads as the
    /// manoeuvre or node hold it is aiming for.
    /// </summary>
    public static SasHoldMode Shown(Vessel vessel)
    {
        var stored = vessel.State.SasMode;
        if (stored != SasHoldMode.Aim)
            return stored;
        // The recorded source applies only to the vessel last aimed from here.
        if (_shownVesselId == vessel.Id)
            return _shownSource == Source.Node ? SasHoldMode.Node : SasHoldMode.Prograde;
        // A vessel not yet aimed from here: a manual node means the hold is on the node.
        return ManualManeuverNode.Direction(vessel) != null ? SasHoldMode.Node : SasHoldMode.Prograde;
    }

    /// <summary>
    /// The direction the manoeuvre hold targets: the manual editor's override when it has one, otherwise
    /// the plotted manoeuvre's direction.
    /// </summary>
    public Vec2D? ManeuverDirection(WorldState world)
    {
        return _manual.OverridesManeuver(world, out var direction) ? direction : GarleZa.Core.Orbit.ManeuverDirection.Of(world);
    }

    public static Vec2D? NodeDirection(Vessel? vessel)
    {
        return vessel == null ? null : ManualManeuverNode.Direction(vessel);
    }

    private readonly System.Func<Simulator?> _sim;
    private readonly ManualNavigationControls _manual;
    private readonly System.Func<bool> _locked;
    private Source _source = Source.Manual;
    private double _lastSentAngle = double.NaN;
    private ulong _lastSentMsec;
    private ulong _lastModeRequestMsec;
    private bool? _manualShown;
    private ulong _switchDecisionUntilMsec;

    public SasAimControls(System.Func<Simulator?> sim, ManualNavigationControls manual, System.Func<bool> locked)
    {
        _sim = sim;
        _manual = manual;
        _locked = locked;
        _shownVesselId = null;
    }

    /// <summary>
    /// The hand flicking a SAS triangle. Clicking the one that already shows switches SAS off. A node hold,
    /// or a prograde hold while the manoeuvre editor is open, aims at that direction; any other mode is
    /// requested as it is.
    /// </summary>
    public void Request(SasHoldMode mode)
    {
        var sim = _sim();
        if (sim == null || !sim.State.HasActiveVessel || _locked())
            return;
        var world = sim.State;
        var vessel = world.ActiveVessel;
        // Off is never treated as a toggle. The pending switch decision is dropped so it cannot
        // overturn this Off.
        if (vessel.State.SasEnabled && Shown(vessel) == mode && mode != SasHoldMode.Off)
        {
            _switchDecisionUntilMsec = 0;
            sim.Input.SasModeRequest = SasHoldMode.Off;
            return;
        }
        var direction = mode == SasHoldMode.Node ? NodeDirection(vessel) : (mode == SasHoldMode.Prograde && _manual.ShowsFor(world) ? ManeuverDirection(world) : null);
        // Node holds, and prograde holds while the editor shows, go through Aim rather than a
        // plain mode request.
        bool historicManualManeuver = mode == SasHoldMode.Node || (mode == SasHoldMode.Prograde && _manual.ShowsFor(world));
        if (!historicManualManeuver)
        {
            sim.Input.SasModeRequest = mode;
            return;
        }
        // With no direction to aim at, nothing is sent and SAS stays as it was.
        if (direction is not Vec2D target)
            return;
        // Cancel any pending decision so Update's window cannot switch off the hold just thrown.
        _switchDecisionUntilMsec = 0;
        Aim(sim, vessel, mode == SasHoldMode.Node ? Source.Node : Source.Manual, target, force: true);
    }

    /// <summary>
    /// Keeps an engaged auto-hold on its target. Opening the manoeuvre editor under a prograde hold decides,
    /// within a short window, whether to aim at the manoeuvre or switch SAS off; closing it under a manual
    /// auto-hold falls back to prograde or off. The node hold follows the node, and the manual hold follows
    /// the manoeuvre while the editor is open and switches off once it has closed.
    /// </summary>
    public void Update()
    {
        var sim = _sim();
        if (sim == null || !sim.State.HasActiveVessel)
            return;
        var world = sim.State;
        var vessel = world.ActiveVessel;
        var state = vessel.State;
        bool manualShown = _manual.ShowsFor(world);
        // The first call has no prior value, so it never counts as an editor change.
        bool manualEditorChanged = _manualShown is bool priorManualShown && priorManualShown != manualShown;
        // Stored before the locked, remote and debris return, so a toggle made while skipped is
        // not seen as a change later.
        _manualShown = manualShown;
        if (_locked() || vessel.Remote || vessel.Kind == VesselKind.Debris)
            return;
        ulong now = Time.GetTicksMsec();
        if (manualEditorChanged && state.SasEnabled)
        {
            if (manualShown && state.SasMode == SasHoldMode.Prograde)
            {
                _switchDecisionUntilMsec = now + SwitchDecisionMsec;
            }
            else if (!manualShown && state.SasMode == SasHoldMode.Aim && _source == Source.Manual)
            {
                var closeManeuver = GarleZa.Core.Orbit.ManeuverDirection.Of(world);
                // Returning to prograde only if the current hold already lines up with the plotted
                // manoeuvre, otherwise Off. Forced, so the 600 ms limit cannot delay it.
                RequestMode(sim, SasAimRule.Coincide(state.SasReferenceAngle, closeManeuver) ? SasHoldMode.Prograde : SasHoldMode.Off, now, force: true);
                return;
            }
        }
        // While the 1500 ms window is open nothing else runs. It resolves on the first frame a
        // manoeuvre direction exists, is cancelled when the editor closes or the hold changes, and
        // falls back to Off on timeout.
        if (_switchDecisionUntilMsec != 0)
        {
            if (!manualShown || !state.SasEnabled || state.SasMode != SasHoldMode.Prograde)
            {
                _switchDecisionUntilMsec = 0;
            }
            else if (ManeuverDirection(world) is Vec2D target)
            {
                _switchDecisionUntilMsec = 0;
                if (SasAimRule.Coincide(state.SasReferenceAngle, target))
                    Aim(sim, vessel, Source.Manual, target, force: true);
                else
                    RequestMode(sim, SasHoldMode.Off, now, force: true);
            }
            else if (now >= _switchDecisionUntilMsec)
            {
                _switchDecisionUntilMsec = 0;
                RequestMode(sim, SasHoldMode.Off, now, force: true);
            }
            return;
        }
        // Outside auto-hold the last angle is forgotten, so the next aim is measured against the
        // vessel's own reference.
        if (!state.SasEnabled || state.SasMode != SasHoldMode.Aim)
        {
            _lastSentAngle = double.NaN;
            return;
        }
        _shownVesselId = vessel.Id;
        _shownSource = _source;
        if (_source == Source.Node)
        {
            if (NodeDirection(vessel) is Vec2D direction)
                Aim(sim, vessel, Source.Node, direction);
            else
                RequestMode(sim, SasHoldMode.Off, now);
        }
        else if (!manualShown)
        {
            // A manual hold with the editor closed goes off, no more than once per 600 ms.
            RequestMode(sim, SasHoldMode.Off, now);
        }
        else if (ManeuverDirection(world) is Vec2D manualDirection)
        {
            Aim(sim, vessel, Source.Manual, manualDirection);
        }
    }

    /// <summary>
    /// Sends the burn angle toward the direction. A forced send goes at once; otherwise it goes only when
    /// no aim request is pending, the angle has moved at least <see cref="ResendAngle"/> from the last one
    /// sent (or, before any, from the hold SAS already has), and <see cref="ResendIntervalMsec"/> has passed.
    /// </summary>
    private void Aim(Simulator sim, Vessel vessel, Source source, Vec2D direction, bool force = false)
    {
        // When no burn angle exists, nothing is sent and no state changes.
        if (GuidanceAttitudeController.BurnAngle(direction, 1e-9) is not double target)
            return;
        double angle = Angles.WrapPi(target);
        ulong now = Time.GetTicksMsec();
        if (!force)
        {
            // An earlier aim request that is still set is not overwritten.
            if (sim.Input.SasAimAngleRequest != null)
                return;
            // Compared against the last angle sent, or, before any, the vessel's current hold reference.
            double reference = double.IsNaN(_lastSentAngle) ? vessel.State.SasReferenceAngle ?? double.NaN : _lastSentAngle;
            // Example: last sent 1.000 rad, new 1.004 rad, a difference of 0.004, below 0.00524,
            // so nothing is sent.
            if (!double.IsNaN(reference) && System.Math.Abs(GuidanceAttitudeController.ShortestAngleError(angle, reference)) < ResendAngle)
                return;
            // Tick counts only grow, so this unsigned difference cannot wrap.
            if (now - _lastSentMsec < ResendIntervalMsec)
                return;
        }
        // Source and shown state change only when an angle is actually sent.
        _source = source;
        _shownVesselId = vessel.Id;
        _shownSource = source;
        _lastSentAngle = angle;
        _lastSentMsec = now;
        sim.Input.SasAimAngleRequest = angle;
    }

    /// <summary>
    /// Requests a SAS mode, at most once per <see cref="RepeatRequestMsec"/> unless forced, and forgets the
    /// last sent angle so the next aim is measured afresh.
    /// </summary>
    private void RequestMode(Simulator sim, SasHoldMode mode, ulong now, bool force = false)
    {
        if (!force && now - _lastModeRequestMsec < RepeatRequestMsec)
            return;
        _lastModeRequestMsec = now;
        _lastSentAngle = double.NaN;
        sim.Input.SasModeRequest = mode;
    }
}
