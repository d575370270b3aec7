using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>Edits a part's **moving parts** -- the little animated bits drawn on the part (a
/// spinning rotor, a pulsing core) -- and how the part unfolds into its pose. It is a small **image
/// editor**: one row of the part's pictures along a shared frame, a swimlane per picture that keeps
/// what that picture does along the way, and a *motion library* that attaches behaviour to it.</summary>
public partial class MovingPartsEditor : Control
{
    /// <summary>
    /// These hint texts state the collision rules authors rely on, such as motions never moving the
    /// solid shape. They must change together with the collision behaviour they describe.
    /// </summary>
    internal static readonly string NotSolidHint = Loc.Mark("Off: this picture is only drawn. On: it blocks the ground and other craft.");
    internal static readonly string SolidAtRestHint = Loc.Mark("It collides where it rests. Spinning, pulsing and other motions are only drawn: they do not move the solid shape.");
    internal static readonly string SolidWhileOpeningHint = Loc.Mark("It collides where it is drawn as the part opens and closes. Spinning, pulsing and other motions are only drawn.");
    /// <summary>
    /// With the part's own shape off, the closed part collides only through its solid pictures. A
    /// part with no solid pictures then has no collision shape of its own while closed or open.
    /// </summary>
    internal static readonly string SolidBodyHint = Loc.Mark("On: the part's own shape (COLLISION in the part form) always collides, and solid pictures add to it. Off: for a part that folds away completely, like a landing leg. Closed, it collides as its solid pictures' closed position; open, only its solid pictures collide.");

    /// <summary>The common motions, each a one-click starting point: an icon, a plain-English name
    /// and a line about what it looks like, backed by a real spec. Deliberately a *library of
    /// motions* rather than a per-property control board -- how a wheel turns or a flame brightens
    /// is decided by the part's own design (which way it turns, what colour it glows, what wiggles);
    /// the library holds those decisions so a part-designer does not re-derive them for every
    /// engine.</summary>
    internal static readonly MotionPreset[] MotionPresets =
    [
        new(LucideIcons.Fan, Loc.Mark("Spin"), Loc.Mark("Turns round and round: rotors, fans, turbines, a spinning ring."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Spin,
                Trigger = PieceMotionTrigger.EngineFiring,
                RadPerSec = 2 * Math.PI,
                FollowThrottle = true,
                RampSeconds = 1,
            }),
        new(LucideIcons.Repeat, Loc.Mark("Rolling surface"), Loc.Mark("The picture slides through itself: a drum spinning toward you (spin drives), treads, conveyors, flowing energy."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Scroll,
                Trigger = PieceMotionTrigger.EngineFiring,
                ScrollSpeed = new Vec2D(0, 1),
                FollowThrottle = true,
                RampSeconds = 1,
            }),
        new(LucideIcons.MoveVertical, Loc.Mark("Piston or pusher plate"), Loc.Mark("Strikes fast and eases back every cycle: pulse drives, pistons, recoil."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Wave,
                Trigger = PieceMotionTrigger.EngineFiring,
                Property = PieceMotionProperty.Offset,
                Wave = PieceMotionWave.Kick,
                Amount = new Vec2D(0, 0.3),
                PeriodSeconds = 0.6,
                RampSeconds = 0.3,
            }),
        new(LucideIcons.RotateCw, Loc.Mark("Swing"), Loc.Mark("Rocks back and forth: antennas, pendulums, scanning dishes."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Wave,
                Trigger = PieceMotionTrigger.Always,
                Property = PieceMotionProperty.Turn,
                Wave = PieceMotionWave.Sine,
                Amount = new Vec2D(15 * Math.PI / 180, 0),
                PeriodSeconds = 2,
            }),
        new(LucideIcons.Scaling, Loc.Mark("Pulse"), Loc.Mark("Grows and shrinks: a breathing reactor core, a throbbing field."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Wave,
                Trigger = PieceMotionTrigger.Always,
                Property = PieceMotionProperty.Scale,
                Wave = PieceMotionWave.Sine,
                Amount = new Vec2D(0.1, 0.1),
                PeriodSeconds = 1.2,
            }),
        new(LucideIcons.Lightbulb, Loc.Mark("Light"), Loc.Mark("Hidden while off, shines (and can blink) while on: beacons, windows, warning lamps."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Wave,
                Trigger = PieceMotionTrigger.Powered,
                Property = PieceMotionProperty.Opacity,
                Wave = PieceMotionWave.Square,
                Amount = new Vec2D(1, 0),
                PeriodSeconds = 1,
                RampSeconds = 0.1,
            }),
        new(LucideIcons.Flame, Loc.Mark("Glow with throttle"), Loc.Mark("Fades in as the engine throttles up: hot nozzles, energy rings."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Follow,
                Source = PieceMotionSource.Throttle,
                Property = PieceMotionProperty.Opacity,
                Amount = new Vec2D(1, 0),
                RampSeconds = 0.4,
            }),
        new(LucideIcons.FlipVertical, Loc.Mark("Tilt with fin"), Loc.Mark("Turns about its own horizontal axis with the fin's steering, seen from the side: grid fins, flaps. Draw the picture face-on; FACE sets where it points at rest."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Follow,
                Source = PieceMotionSource.ControlDeflection,
                Property = PieceMotionProperty.Rotation,
                Amount = new Vec2D(1, 0),
                FaceAngleRad = -Math.PI / 2,
                FaceDepth = 0.1,
                RampSeconds = 0,
            }),
        new(LucideIcons.CircleDot, Loc.Mark("Roll with wheel"), Loc.Mark("Turns exactly as the wheel rolls: hubs, spokes, tire treads. Add the turning piece as its own picture and put its pivot at the axle."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Follow,
                Source = PieceMotionSource.WheelRoll,
                Property = PieceMotionProperty.Turn,
                Amount = new Vec2D(1, 0),
                RampSeconds = 0,
            }),
        new(LucideIcons.Crosshair, Loc.Mark("Steer with gimbal"), Loc.Mark("Tilts with the engine's steering, like a real nozzle. Put the pivot at the nozzle's throat."),
            new PieceMotionSpec {
                Kind = PieceMotionKind.Follow,
                Source = PieceMotionSource.Gimbal,
                Property = PieceMotionProperty.Turn,
                Amount = new Vec2D(1, 0),
                RampSeconds = 0,
            }),
    ];

    private static readonly PieceMotionTrigger[] Triggers =
        [PieceMotionTrigger.Always, PieceMotionTrigger.EngineFiring, PieceMotionTrigger.Deployed, PieceMotionTrigger.Powered];
    private static readonly PieceMotionProperty[] Properties =
        [PieceMotionProperty.Turn, PieceMotionProperty.Offset, PieceMotionProperty.Scale, PieceMotionProperty.Opacity, PieceMotionProperty.Rotation];
    /// <summary>
    /// PropertyNames is read by index alongside Properties, so the two arrays must keep the same
    /// order and length. Scale is shown as "Size" and Glow as "Light".
    /// </summary>
    private static readonly string[] PropertyNames = [Loc.Mark("Turn"), Loc.Mark("Move"), Loc.Mark("Size"), Loc.Mark("Light"), Loc.Mark("Tilt")];
    private static readonly PieceMotionSource[] Sources =
        [PieceMotionSource.Throttle, PieceMotionSource.Gimbal, PieceMotionSource.ControlDeflection, PieceMotionSource.WheelRoll];
    private static readonly PieceMotionWave[] Waves =
        [PieceMotionWave.Sine, PieceMotionWave.Triangle, PieceMotionWave.Saw, PieceMotionWave.Square, PieceMotionWave.Kick];

    /// <summary>One entry of the motion library: the icon shown on the picture's card, a
    /// plain-English name, a line about what it looks like, and a full starting spec. Every field is
    /// adjustable afterward -- the preset is a starting point, not a mode.</summary>
    internal readonly record struct MotionPreset(string Icon, string Title, string Detail, PieceMotionSpec Spec);

#if GARLEZA_OTHER_VERSION // cannot compile: the compiled form of a reference-gathering local function whose display struct (ReferenceAudit) no file declares; StockImageRefs gathers references through its own Take (MovingPartsEditor.MotionCards.cs)
    private static void PushReference(string reference, ref ReferenceAudit a)
    {
        if (reference == null || !reference.StartsWith("res://", StringComparison.Ordinal) || a.listed.Contains(reference)
            || !ResourceLoader.Exists(reference))
            return;
        // listed is the duplicate guard. It must be filled before the next call, or a repeated
        // reference would be looked up and added a second time.
        a.listed.Add(reference);
        // refs gets each reference at most once, and only after it has passed every check above.
        a.refs.Add(reference);
    }
#endif

    /// <summary>
    /// A keyframe -- a fold-state time that stays visible. A handle dropped in empty timeline space
    /// becomes one, so the person can place the boundary *between* states (at about half a fold, say)
    /// rather than only AT the boundaries between states.
    ///
    /// They bound the segments shown as separate curves. Without one, a GLOBAL motion -- one that
    /// ZEROES A PROPERTY at the neutral state (a Tilt preset zeroes its turn at rest), graphing as a
    /// straight line to zero through neutral -- chopped at the neutral states reads as three
    /// overlapping segments. A keyframe mid-fold is the place to cut it honestly.
    ///
    /// SESSION-ONLY, deliberately: the EffectiveMotion a key gives before the first pose (the
    /// FULL-TILT edge of the Tilt sheet) is not yet promoted to the DATA, so persisting keys now
    /// would fork the curve the renderer draws from the one the editor shows.
    /// </summary>
    private void AddKeyframe(double at)
    {
        // A key must lie strictly between 0 and 1. Times at either end or outside the fold are
        // ignored.
        if (at <= 0 || at >= 1) return;
        // A time that falls within KeyTimeTolerance of an existing key counts as that key and is
        // dropped. For example, with a key at 0.5, a drop at 0.5 plus less than the tolerance adds
        // nothing.
        foreach (var existing in KeyTimes)
            if (Math.Abs(existing - at) < KeyTimeTolerance) return;
        // New keys are appended, so KeyTimes is in insertion order, not time order.
        KeyTimes.Add(at);
    }

    /// <summary>
    /// One snapshot holds the whole editable state in a single record: times, pieces, checkpoints,
    /// the deploy settings, the COM travel, the selection and the solid-body flag. Selected is
    /// taken from the same moment as Pieces, so restoring both together keeps the selection
    /// pointing at the matching piece.
    /// </summary>
    private readonly record struct UndoSnapshot(
        List<double> Times, List<EditablePiece> Pieces, List<double> Checkpoints, bool DeployEnabled,
        List<Vec2D> ComTravel, double DeploySeconds, int Selected, bool SolidBody);

    /// <summary>The panel in the focus's parent container. Identity is walked *up* from the
    /// parent, NOT down from the found control, so the probe never depends on knowing the
    /// TabContainer's child layout (tab content is currently DIRECT children).</summary>
    private readonly record struct InspectorFocus(int[] ChildPath, string Text, int Caret);
}
