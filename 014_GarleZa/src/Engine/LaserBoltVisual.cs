using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// The lasers of every vessel in the world: pulses in flight as short bolts, a beam's charge as a
/// glow at its muzzle and its firing as a line out to its range. Everything is placed on the hulls
/// as they are drawn, in metres from the world origin under the world root. Each new pulse, and a
/// beam that starts to charge or to fire, asks for its cue through <see cref="SoundRequested"/>.
/// </summary>
public partial class LaserBoltVisual : Node2D
{
    public enum WeaponSound { Pulse, BeamCharge, BeamFire }

    /// <summary>Full loudness for a shooter this close to the listener, in metres.</summary>
    private const double FullLoudnessMetres = 150.0;
    /// <summary>A cue is heard up to this many times the laser's range.</summary>
    private const double AudibleRanges = 4.0;
    /// <summary>Thinnest stroke, in screen pixels, so a far bolt never vanishes.</summary>
    private const float MinStrokePixels = 1.5f;

    /// <summary>Plays a cue at a loudness from 0 to 1.</summary>
    public Action<WeaponSound, double> SoundRequested;

    private readonly Func<Vessel, Vec2D> _scenePosition;
    private readonly Func<Vessel, float> _sceneRotation;
    private readonly Func<Vessel, Vec2D> _sceneVelocity;
    private readonly List<Stroke> _strokes = new();

    private readonly record struct Stroke(Vector2 From, Vector2 To, float Width, Color Color);

    /// <param name="scenePosition">A vessel's drawn position in the scene frame.</param>
    /// <param name="sceneRotation">A vessel's drawn rotation.</param>
    /// <param name="sceneVelocity">A vessel's velocity in the scene frame.</param>
    public LaserBoltVisual(Func<Vessel, Vec2D> scenePosition, Func<Vessel, float> sceneRotation,
        Func<Vessel, Vec2D> sceneVelocity)
    {
        _scenePosition = scenePosition;
        _sceneRotation = sceneRotation;
        _sceneVelocity = sceneVelocity;
    }

    /// <summary>Forgets every drawn bolt and beam.</summary>
    public void Clear()
    {
        _strokes.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// Rebuilds the strokes from the world's weapons. <paramref name="interval"/> is the sim time
    /// since the last step: a pulse released inside it, or a beam whose phase changed inside it,
    /// gets its cue.
    /// </summary>
    public void Step(WorldState world, CelestialBody sceneFrameBody, Vec2D worldOrigin, double zoom, double interval)
    {
        _strokes.Clear();
        double pixel = 1.0 / Math.Max(zoom, 1e-9);
        double now = world.SimTime;
        Vessel listener = world.ActiveVessel;
        Vec2D cameraVelocity = listener != null ? _sceneVelocity(listener) : Vec2D.Zero;
        WorldVesselCollection vessels = world.Vessels;
        for (int v = 0; v < vessels.Count; v++)
        {
            Vessel vessel = vessels[v];
            VesselState state = vessel.State;
            if (state.WeaponShots.Count == 0 && state.WeaponStartedAt.Count == 0)
            {
                continue;
            }
            Vec2D hull = _scenePosition(vessel) - worldOrigin;
            // The muzzle offsets are computed at the physics angle; the drawn hull may be turned
            // a little further (render lead), and the offsets follow it.
            double turn = _sceneRotation(vessel) - state.Angle;
            IReadOnlyList<VesselBlueprintRuntimeInfo.LaserUnit> units = Units(vessel);

            for (int s = 0; s < state.WeaponShots.Count; s++)
            {
                WeaponShot shot = state.WeaponShots[s];
                LaserSpec spec = SpecOf(units, shot.PartId, out FlameColor color);
                Vec2D head = hull + (shot.Position - state.PrecisePosition).Rotated(turn);
                // The streak lies along the bolt's motion as the camera sees it.
                Vec2D motion = shot.Velocity - state.Velocity + _sceneVelocity(vessel) - cameraVelocity;
                Vec2D along = motion.LengthSquared > 1e-12 ? motion.Normalized() : shot.Velocity.Normalized();
                double length = Math.Min(spec.BoltLengthMetres, shot.Velocity.Length * Math.Max(shot.Age, 1e-3));
                Add(head - along * length, head, spec.BoltWidthMetres, pixel, ColorOf(color, 1f));
            }

            for (int u = 0; u < units.Count; u++)
            {
                VesselBlueprintRuntimeInfo.LaserUnit unit = units[u];
                if (!state.WeaponStartedAt.TryGetValue(unit.InstanceId, out double started))
                {
                    continue;
                }
                LaserSpec spec = unit.Spec;
                if (spec.Mode != LaserMode.Beam)
                {
                    if (started > now - interval && started <= now)
                    {
                        Cue(WeaponSound.Pulse, vessel, listener, spec);
                    }
                    continue;
                }
                WeaponTiming.BeamPhase phase = WeaponTiming.Phase(spec, now - started, out double progress);
                WeaponTiming.BeamPhase before = WeaponTiming.Phase(spec, now - interval - started, out _);
                if (phase != before && phase == WeaponTiming.BeamPhase.Charging)
                {
                    Cue(WeaponSound.BeamCharge, vessel, listener, spec);
                }
                else if (phase != before && phase == WeaponTiming.BeamPhase.Firing)
                {
                    Cue(WeaponSound.BeamFire, vessel, listener, spec);
                }
                if (phase is not (WeaponTiming.BeamPhase.Charging or WeaponTiming.BeamPhase.Firing))
                {
                    continue;
                }
                (Vec2D point, Vec2D direction, _) = WeaponResolver.Muzzle(vessel, unit);
                Vec2D muzzle = hull + (point - state.Position).Rotated(turn);
                if (phase == WeaponTiming.BeamPhase.Charging)
                {
                    // The glow swells from the bolt's width to four times it as the charge fills.
                    double radius = spec.BoltWidthMetres * (1.0 + 3.0 * progress);
                    Add(muzzle, muzzle, radius * 2.0, pixel, ColorOf(unit.BoltColor, (float)(0.3 + 0.7 * progress)));
                }
                else
                {
                    Vec2D end = muzzle + direction.Rotated(turn) * spec.RangeMetres;
                    Add(muzzle, end, spec.BoltWidthMetres * 2.0, pixel, ColorOf(unit.BoltColor, 0.6f));
                    Add(muzzle, end, spec.BoltWidthMetres * 0.6, pixel, Colors.White);
                }
            }
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach (Stroke stroke in _strokes)
        {
            if (stroke.From == stroke.To)
            {
                DrawCircle(stroke.From, stroke.Width * 0.5f, stroke.Color);
            }
            else
            {
                DrawLine(stroke.From, stroke.To, stroke.Color, stroke.Width, true);
            }
        }
    }

    /// <summary>The lasers a vessel carries: an astronaut's sidearm, or its blueprint's lasers.</summary>
    private static IReadOnlyList<VesselBlueprintRuntimeInfo.LaserUnit> Units(Vessel vessel)
    {
        if (EvaSidearm.TryUnit(vessel, out VesselBlueprintRuntimeInfo.LaserUnit sidearm))
        {
            return new[] { sidearm };
        }
        return vessel.Blueprint is { } blueprint
            ? VesselBlueprintRuntimeInfo.Of(blueprint).Lasers
            : Array.Empty<VesselBlueprintRuntimeInfo.LaserUnit>();
    }

    /// <summary>The spec and bolt colour of the laser that fired a shot; a part no longer on the hull draws as the sidearm.</summary>
    private static LaserSpec SpecOf(IReadOnlyList<VesselBlueprintRuntimeInfo.LaserUnit> units, string partId, out FlameColor color)
    {
        for (int i = 0; i < units.Count; i++)
        {
            if (units[i].InstanceId == partId)
            {
                color = units[i].BoltColor;
                return units[i].Spec;
            }
        }
        color = EvaSidearm.Spec.BoltColor;
        return EvaSidearm.Spec;
    }

    private static Color ColorOf(FlameColor color, float alpha)
        => new(color.R, color.G, color.B, alpha);

    private void Add(Vec2D from, Vec2D to, double widthMetres, double pixel, Color color)
    {
        float width = (float)Math.Max(widthMetres, MinStrokePixels * pixel);
        _strokes.Add(new Stroke(new Vector2((float)from.X, (float)from.Y), new Vector2((float)to.X, (float)to.Y), width, color));
    }

    /// <summary>Asks for a cue, as loud as the shooter is near the listener; the listener's own weapons play at full loudness.</summary>
    private void Cue(WeaponSound sound, Vessel shooter, Vessel listener, LaserSpec spec)
    {
        if (SoundRequested == null)
        {
            return;
        }
        double loudness = 1.0;
        if (listener != null && !ReferenceEquals(shooter, listener))
        {
            double distance = (_scenePosition(shooter) - _scenePosition(listener)).Length;
            loudness = WorldSoundPropagation.Loudness(distance, FullLoudnessMetres, spec.RangeMetres * AudibleRanges);
        }
        if (loudness > 0.0)
        {
            SoundRequested(sound, loudness);
        }
    }
}
