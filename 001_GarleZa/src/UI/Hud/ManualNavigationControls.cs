using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI.Hud;

/// <summary>
/// The player's manual-navigation state for a flight view: on or off, mode, turns, and node, plus each body's chosen
/// arrival altitude, all kept in the user settings.
/// </summary>
public sealed class ManualNavigationControls
{
    private const double AimableDeltaV = 0.1;
    private const double PointableDistance = 20;
    private readonly UserSettings _settings;
    private readonly Action _save;

    public ManualNavigationControls(UserSettings settings, Action save)
    {
        _settings = settings;
        _save = save;
        // A null settings object gives each field its default. These are the same values
        // ResetSettings restores (Rendezvous, 12 turns, any node, transfer shown).
        Session.Enabled = settings?.ManualNavigation ?? false;
        Session.Mode = settings?.ManualNavigationMode ?? ManualTransferMode.Rendezvous;
        Session.MaxTurns = settings?.ManualNavigationMaxTurns ?? 12;
        Session.Node = settings?.ManualNavigationNode ?? ApproachNode.Any;
        Session.ShowTransfer = settings?.ManualNavigationShowTransfer ?? true;
    }
    
    /// <summary>
    /// long.MinValue matches no key a label is built with, so the first read always builds the
    /// text. The Encounter label uses key -1 and shares this cache.
    /// </summary>
    private long _burnLabelKey = long.MinValue;
    private string _burnLabel = "";

    /// <summary>
    /// The label properties take no world, so they use the one the last BurnArrow or ApproachArrow
    /// call recorded. Until one of those runs, they return "" or amber.
    /// </summary>
    private WorldState _labelWorld;
    private ManualFinalKind _approachLabelKind;
    private long _approachLabelKey = long.MinValue;
    private string _approachLabel = "";

    /// <summary>
    /// The live session.
    /// </summary>
    public ManualNavigationSession Session { get; } = new(true);

    public Action<bool> Switched { get; set; }

    public bool ShowsFor(WorldState world) => Session.ShowsFor(world);

    /// <summary> Flips the feature on or off, and forget any pin for on again. </summary>
    public void Toggle()
    {
        bool enabled = !Session.Enabled;
        Session.Enabled = enabled;
        // The session is reset on both switch-on and switch-off, so turning the feature on again
        // never resumes a stale plan.
        Session.Reset();
        if (_settings != null)
            _settings.ManualNavigation = enabled;
        // _save runs even without settings, so it must be non-null.
        _save();
        Switched?.Invoke(enabled);
    }
    
    public void SetMode(ManualTransferMode mode)
    {
        if (Session.Mode == mode)
            return;
        Session.Mode = mode;
        if (_settings != null)
            _settings.ManualNavigationMode = mode;
        _save();
    }

    public void StepTurns(int steps) => SetTurns(Session.MaxTurns + steps);

    public void SetTurns(int turns)
    {
        // Turns stay within 0..24, so StepTurns(+3) from 23 lands on 24. A clamp that leaves the
        // value unchanged saves nothing.
        int clamped = Math.Clamp(turns, 0, 24);
        if (clamped == Session.MaxTurns)
            return;
        Session.MaxTurns = clamped;
        if (_settings != null)
            _settings.ManualNavigationMaxTurns = clamped;
        _save();
    }

    public void StepNode(int direction)
    {
        const int count = 3;
        // Any direction moves exactly one step, and adding count keeps the modulo non-negative.
        // For example, from node 0 with direction -5: (0 - 1 + 3) % 3 = 2. The enum's three values
        // must be 0, 1 and 2.
        SetNode((ApproachNode)(((int)Session.Node + Math.Sign(direction) + count) % count));
    }

    public void SetNode(ApproachNode node)
    {
        if (Session.Node == node)
            return;
        Session.Node = node;
        if (_settings != null)
            _settings.ManualNavigationNode = node;
        _save();
    }

    public bool ShowTips => _settings?.ManualNavigationShowTips ?? true;

    public void ToggleTips()
    {
        if (_settings == null)
            return;
        _settings.ManualNavigationShowTips = !_settings.ManualNavigationShowTips;
        _save();
    }

    public void ToggleTransfer()
    {
        Session.ShowTransfer = !Session.ShowTransfer;
        if (_settings != null)
            _settings.ManualNavigationShowTransfer = Session.ShowTransfer;
        _save();
    }

    /// <summary> Back to each setting's default: best transfer, transfer shown, default turns, and the first node. </summary>
    public void ResetSettings()
    {
        // Enabled is left as it is; only the preferences go back to their defaults.
        Session.Mode = ManualTransferMode.Rendezvous;
        Session.ShowTransfer = true;
        Session.MaxTurns = 12;
        Session.Node = ApproachNode.Any;
        if (_settings != null)
        {
            _settings.ManualNavigationMode = Session.Mode;
            _settings.ManualNavigationShowTransfer = true;
            _settings.ManualNavigationMaxTurns = Session.MaxTurns;
            _settings.ManualNavigationNode = Session.Node;
            _settings.ManualNavigationShowTips = true;
        }
        _save();
    }

    /// <summary> The altitude the player set for the map's arrival node. </summary>
    public bool TryArrivalAltitude(WorldState world, out double metres)
    {
        // NaN is what the caller sees when no arrival body exists.
        metres = double.NaN;
        CelestialBody body = ManualNavigationRequests.ArrivalBody(world);
        if (body == null)
            return false;
        metres = ManualNavigationRequests.AltitudeFor(body, _settings?.ManualNavigationAltitudes);
        return true;
    }

    public void SetAltitude(WorldState world, double metres)
    {
        if (_settings == null)
            return;
        CelestialBody body = ManualNavigationRequests.ArrivalBody(world);
        if (body == null)
            return;
        double clamped = ManualNavigationRequests.ClampAltitude(body, metres);
        // The comparison is against the stored altitude, or the body's default, so re-entering the
        // same value saves nothing. Writing needs a non-null altitude map whenever settings exist.
        if (clamped == ManualNavigationRequests.AltitudeFor(body, _settings.ManualNavigationAltitudes))
            return;
        _settings.ManualNavigationAltitudes[body.Id] = clamped;
        _save();
    }

    public void StepAltitude(WorldState world, int steps)
    {
        if (_settings == null)
            return;
        CelestialBody body = ManualNavigationRequests.ArrivalBody(world);
        if (body == null)
            return;
        double current = ManualNavigationRequests.AltitudeFor(body, _settings.ManualNavigationAltitudes);
        double stepped = ManualNavigationRequests.StepAltitude(body, current, steps);
        if (stepped == current)
            return;
        _settings.ManualNavigationAltitudes[body.Id] = stepped;
        _save();
    }

    public void Update(WorldState world, double realDelta, double warpRate)
    {
        if (!ShowsFor(world))
            return;
        Vessel ship = world.ActiveVessel;
        if (!NavCardComposer.HasTarget(world))
        {
            // Losing the target resets the plan, except while aligning for the final approach.
            if (!Session.FinalApproach)
                Session.Reset();
            return;
        }
#if GARLEZA_OTHER_VERSION // another version's kind: nothing here makes a surface ship, and the planner itself reports a craft on the ground (ManualNavBlock.OnTheGround)
        if (ship.Kind == VesselKind.Surface) // surface ships have no orbit to plan from
            return;
#endif
        Session.Update(world, ship, realDelta, warpRate, _settings?.ManualNavigationAltitudes);
    }

    /// <summary>What holding Align means right now, for that row's own label, or "" if there is nothing to hold.</summary>
    public string BurnLabel
    {
        get
        {
            double total;
            if (Session.FinalApproach)
            {
                WorldState world = _labelWorld;
                if (world == null || !world.HasActiveVessel
                    || !ManualNavigationRequests.TryTargetRelative(world, world.ActiveVessel,
                        out _, out Vec2D relVel))
                    return "";
                total = relVel.Length;
            }
            else
            {
                if (Session.EntersTarget)
                    return Label(-1, Loc.T("Encounter"));
                ManualTransfer transfer = Session.Transfer;
                if (transfer == null)
                    return "";
                total = transfer.StartDeltaV;
            }
            // Tenths of a m/s below 1 km/s and tens above, so the label is only rebuilt when its text can change.
            long key = (long)Math.Round(total * (total >= 1000 ? AimableDeltaV : 10));
            return key == _burnLabelKey
                ? _burnLabel
                : Label(key, $"Δv {TelemetryText.Speed(total)}");
        }
    }

    private string Label(long key, string text)
    {
        if (key == _burnLabelKey)
            return _burnLabel;
        _burnLabelKey = key;
        return _burnLabel = text;
    }

    /// <summary>The plotted burn's own direction for the ship's arrow, or null when the computer is not in control.</summary>
    public Vec2D? BurnArrow(WorldState world)
    {
        _labelWorld = world;
        // Recording the world here is what lets BurnLabel, ApproachLabel and ApproachColor read it
        // later.
        return OverridesManeuver(world, out Vec2D? direction) ? direction : null;
    }

    /// <summary>Whether the plotted manoeuvre has this session's heading, and what that heading is if it is a real burn.</summary>
    public bool OverridesManeuver(WorldState world, out Vec2D? direction)
    {
        direction = null;
        if (world == null || !ShowsFor(world))
            return false;
        if (Session.FinalApproach)
        {
            // On the final approach the burn points against the relative velocity, and is left unset while that
            // velocity is too small to aim by.
            if (world.HasActiveVessel
                && ManualNavigationRequests.TryTargetRelative(world, world.ActiveVessel, out _, out Vec2D relVel)
                && relVel.Length > AimableDeltaV)
                direction = -relVel / relVel.Length;
            // This returns true with a null direction, so the plotted manoeuvre is still
            // overridden but no arrow shows.
            return true;
        }
        ManualTransfer transfer = Session.Transfer;
        // Dividing BurnDeltaV by StartDeltaV gives a unit heading. The 0.1 floor keeps that
        // division away from near-zero.
        if (transfer != null && transfer.Exact && !Session.Locked && transfer.StartDeltaV > AimableDeltaV)
            direction = transfer.BurnDeltaV / transfer.StartDeltaV;
        return true; // Locked spans the burn itself, where the plotted line has gone but is still the right answer.
    }

    /// <summary>What ending this session's pass means, measured at the distance it counts as there.</summary>
    public ManualFinalKind FinalKind(WorldState world) => FinalKindOf(world, Session);

    /// <summary>
    /// Classifies the session's closest approach against the contact distance of this world's target.
    /// </summary>
    public static ManualFinalKind FinalKindOf(WorldState world, ManualNavigationSession session)
    {
        ApproachPoint closest = session.Closest;
        // The contact distance is recomputed on every call, because the target or either hull can
        // change between frames.
        return ManualApproachPlanner.Classify(ref closest, ContactDistance(world));
    }

    /// <summary>
    /// The centre-to-centre distance this pass counts as contact with the target: both hulls' half diagonals, and for
    /// a body its radius.
    /// </summary>
    private static double ContactDistance(WorldState world)
    {
        // Without an active vessel, only the target's own size counts.
        double ownHalf = world.HasActiveVessel ? HalfDiagonal(world.ActiveVessel) : 0;
        string vesselId = world.NavTargetVesselId;
        if (vesselId != null)
        {
            Vessel vessel = world.VesselAnywhere(vesselId);
            if (vessel != null)
                return ownHalf + HalfDiagonal(vessel);
        }
        string bodyId = world.NavTargetBodyId;
        if (bodyId != null)
        {
            CelestialBody body = world.SolarSystem.TryById(bodyId);
            if (body != null)
                return ownHalf + body.Radius;
        }
        return ownHalf;
    }

    private static double HalfDiagonal(Vessel vessel)
    {
        GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics physics = vessel.Physics;
        // A 6 by 8 hull gives 0.5 × √(36 + 64) = 5. A vessel without physics counts as a point.
        return physics == null ? 0 : 0.5 * Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
    }

    /// <summary>
    /// Which way this pass's marker says to hold the nose.
    /// </summary>
    public Vec2D? ApproachArrow(WorldState world)
    {
        _labelWorld = world;
        if (!ShowsFor(world) || !Session.FinalApproach || !world.HasActiveVessel)
            return null;
        Vec2D relPos;
        Vec2D relVel;
        if (!ManualNavigationRequests.TryTargetRelative(world, world.ActiveVessel, out relPos, out relVel))
            return null;
        ApproachPoint closest = Session.Closest;
        switch (FinalKind(world))
        {
            case ManualFinalKind.Near:
                // Within 20 m the arrow is dropped rather than spinning about a nearly coincident
                // target.
                return relPos.Length <= PointableDistance ? null : relPos; // the live line at the target, marker hidden
            case ManualFinalKind.Closest:
                return closest.Offset; // settled, but the miss is still small enough to point at it
            default:
                // Nearly drifting, where a marker flapping through every heading would read as noise rather than
                // information; hidden until the closure is worth pointing at.
                return relVel.Length > AimableDeltaV
                    ? -relVel
                    : null;
        }
    }

    /// <summary>What the marker is, in one line. Empty inbound at the pin, where that line and its distance have the say.</summary>
    public string ApproachLabel
    {
        get
        {
            WorldState world = _labelWorld;
            if (world == null || !Session.FinalApproach || !world.HasActiveVessel)
                return "";
            ManualFinalKind kind = FinalKind(world);
            if (kind == ManualFinalKind.Near)
            {
                // The live range to the target, in whole metres below a kilometre and decametres above, so a steady
                // closure does not rebuild the string every frame.
                if (!ManualNavigationRequests.TryTargetRelative(world, world.ActiveVessel,
                        out Vec2D distance, out _))
                    return "";
                double metres = distance.Length;
                // Below a kilometre the key is whole metres (0..999). Above, it is 100000 plus
                // decametres, so the two ranges never share a key: 1000 m gives 100100 and 2345 m
                // gives 100235.
                long key = (long)Math.Round(metres < 1000 ? metres : 100000 + metres / 10);
                return Same(kind, key) ? _approachLabel : ApproachText(kind, key,
                    Loc.F("Distance {0}", TelemetryText.Length(metres)));
            }
            ApproachPoint closest = Session.Closest;
            double time = closest.Time - world.SimTime;
            long timeKey = MissionClock.CountdownKey(time);
            if (kind == ManualFinalKind.Closest)
                timeKey = timeKey * 1000003 + (long)Math.Round(Session.Closest.Distance); // a settled miss stops moving
            // Same also compares the kind, so a change of classification always rebuilds the text,
            // even when the keys coincide.
            if (Same(kind, timeKey))
                return _approachLabel;
            string when = MissionClock.FormatCountdown(time);
            string text = kind switch
            {
                ManualFinalKind.Closest => Loc.F("Closest {0} in {1}", TelemetryText.Length(Session.Closest.Distance), when),
                ManualFinalKind.Encounter => Loc.F("Encounter in {0}", when),
                _ => Loc.F("Impact in {0}", when),
            };
            return ApproachText(kind, timeKey, text);
        }
    }

    /// <summary>Whether the cached label was built for this kind and <paramref name="key"/>.</summary>
    private bool Same(ManualFinalKind kind, long key)
        => kind == _approachLabelKind && key == _approachLabelKey;

    private string ApproachText(ManualFinalKind kind, long key, string text)
    {
        _approachLabelKind = kind;
        _approachLabelKey = key;
        return _approachLabel = text;
    }

    /// <summary>The colour the approach marker wears, by how this pass has been classified.</summary>
    public Godot.Color ApproachColor
    {
        get
        {
            WorldState world = _labelWorld;
            if (world == null || !Session.FinalApproach)
                return AppTheme.Deck.Amber;
            return FinalKind(world) switch
            {
                ManualFinalKind.Near => AppTheme.Deck.Green,
                ManualFinalKind.Impact => AppTheme.Deck.Red,
                _ => AppTheme.Deck.Amber,
            };
        }
    }
}
