using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// The animation starting points the part creator offers, and the engine
/// pictures they cut out.
/// </summary>
internal static class AnimationTemplates
{
    /// <summary>Engine pictures directory.</summary>
    internal const string ArtDir = "res://assets/parts/images/";

    /// <summary>
    /// These ids are what Build switches on and what StartingPoints offers; renaming one breaks the
    /// match between the two.
    /// </summary>
    internal const string Piston = "piston";
    internal const string Propeller = "propeller";
    internal const string Rotor = "rotor";
    internal const string HingedArm = "hinged-arm";
    internal const string Beacon = "beacon";

    // Propeller.png's width over height, so the motor keeps its aspect.
    private const double PropellerAspect = 0.6659619450317125;

    // PropellerBlade.png's width over height, so the blade is drawn to scale.
    private const double PropellerBladeAspect = 6.826589595375722;

    /// <summary>Retract / deploy durations, seconds.</summary>
    private const double PistonDeploySeconds = 1.5;
    private const double HingeDeploySeconds = 1.2;

    /// <summary>Time for the blades to edge onto the camera.</summary>
    private const double PropellerSweepSeconds = 0.16;

    /// <summary>Edge-on negative X scale.</summary>
    private const double PropellerEdgeOnSquash = -0.9;

    /// <summary>The rotor template's angular rate, rad/s: two turns a second.</summary>
    private const double RotorRadPerSec = 12.566370614359172;

    /// <summary>Spin-up ramp to full speed, seconds.</summary>
    private const double SpinUpSeconds = 1.0;

    /// <summary>From dark to lit to dark, seconds.</summary>
    private const double BeaconPeriodSeconds = 1.0;

    /// <summary>
    /// Builds the starting point's spec from the engine's pictures at the
    /// part's size.
    /// </summary>
    internal static DeployableSpec Build(string id, double w, double h)
    {
        // Clamping both sides to at least 0.1 m keeps every piece's rect non-empty. It also keeps
        // Fit's maxW / maxH from dividing by zero. A zero or negative size becomes 0.1.
        w = Math.Max(w, 0.1);
        h = Math.Max(h, 0.1);

        switch (id)
        {
            case Piston:
                return BuildPiston(w, h);

            case Propeller:
                return BuildPropeller(w, h);

            case Rotor:
                return BuildRotor(w, h);

            case HingedArm:
                return BuildHingedArm(w, h);

            case Beacon:
                return BuildBeacon(w, h);

            default:
                // An id outside the five constants throws here; no fallback spec is returned.
                throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown animation template.");
        }
    }

    /// <summary>
    /// Negative Y is toward the part's top edge: the head's rect starts at -0.5 h and the base's
    /// ends at +0.5 h.
    /// </summary>
    private static DeployableSpec BuildPiston(double w, double h)
    {
        // Rod and head ride together. Barrel and base stay put.
        var travel = new DeployableLerpVec2(Vec2D.Zero, new Vec2D(0.0, -0.5 * h));

        // Rod and head share one travel, so they always move the same distance. With h = 2 both
        // rise 1 m when deployed.
        return new DeployableSpec
        {
            DeploySeconds = PistonDeploySeconds,
            Pieces =
            [
                new DeployablePieceSpec
                {
                    Id = "rod",
                    Texture = ArtDir + "PistonRod_S.png",
                    Rect = new PartLocalRect(-0.25 * w, -0.35 * h, 0.5 * w, 0.5 * h),
                    Translate = travel,
                    Easing = DeployableEasing.EaseInOut,
                },
                new DeployablePieceSpec
                {
                    Id = "barrel",
                    Texture = ArtDir + "PistonBarrel_S.png",
                    Rect = new PartLocalRect(-0.4 * w, -0.1 * h, 0.8 * w, 0.4 * h),
                },
                new DeployablePieceSpec
                {
                    Id = "base",
                    Texture = ArtDir + "PistonBase_S.png",
                    Rect = new PartLocalRect(-0.5 * w, 0.3 * h, 1.0 * w, 0.2 * h),
                },
                new DeployablePieceSpec
                {
                    Id = "head",
                    Texture = ArtDir + "PistonHead_S.png",
                    Rect = new PartLocalRect(-0.5 * w, -0.5 * h, 1.0 * w, 0.18 * h),
                    Translate = travel,
                    Easing = DeployableEasing.EaseInOut,
                },
            ],
        };
    }

    /// <summary>
    /// Rects are given by their top-left corner in part-local metres, centred on the part.
    /// </summary>
    private static DeployableSpec BuildPropeller(double w, double h)
    {
        // The motor sits on the part's bottom edge, fitted into 0.7 of its
        // width and 0.75 of its height. The blades span the full width,
        // centred a little below the motor's top.
        var (motorW, motorH) = Fit(PropellerAspect, 0.7 * w, 0.75 * h);
        // Places the motor's bottom on the part's bottom edge at +0.5 h. With w = h = 1, Fit gives
        // about 0.4995 × 0.75, so motorY = -0.25.
        var motorY = 0.5 * h - motorH;

        // The blade height keeps the picture's aspect but never exceeds a quarter of the part's
        // height. With w = 1 it is about 0.146 m. With h = 0.4 it is capped at 0.1 m.
        var bladeH = Math.Min(w / PropellerBladeAspect, 0.25 * h);
        // The blade strip is centred 0.12 of the motor's height below the motor's top.
        var bladeY = motorY + 0.12 * motorH - 0.5 * bladeH;

        return new DeployableSpec
        {
            Pieces =
            [
                new DeployablePieceSpec
                {
                    Id = "motor",
                    Texture = ArtDir + "Propeller.png",
                    Rect = new PartLocalRect(-0.5 * motorW, motorY, motorW, motorH),
                },
                new DeployablePieceSpec
                {
                    Id = "blades",
                    Texture = ArtDir + "PropellerBlade.png",
                    Rect = new PartLocalRect(-0.5 * w, bladeY, w, bladeH),
                    Pivot = new Vec2D(0.0, bladeY + 0.5 * bladeH),
                    Motions =
                    [
                        new PieceMotionSpec
                        {
                            // The X scale swings by -0.9 every 0.16 s about the pivot at the blade
                            // strip's centre, so the blades narrow toward edge-on. It follows the
                            // throttle and reaches full speed over 1 s.
                            Kind = PieceMotionKind.Wave,
                            Trigger = PieceMotionTrigger.EngineFiring,
                            Property = PieceMotionProperty.Scale,
                            Wave = PieceMotionWave.Sine,
                            Amount = new Vec2D(PropellerEdgeOnSquash, 0.0),
                            PeriodSeconds = PropellerSweepSeconds,
                            FollowThrottle = true,
                            RampSeconds = SpinUpSeconds,
                        },
                    ],
                },
            ],
        };
    }

    /// <summary>
    /// The rotor spins at 4π rad/s, two turns a second, ramped in over 1 s.
    /// </summary>
    private static DeployableSpec BuildRotor(double w, double h)
    {
        // A fan, a propeller, a turbine: one picture, turning in place while
        // the engine runs, following the throttle.
        //
        // The rect is square, the part's smaller dimension on each side, so
        // the tip of a blade in any orientation stays inside the footprint.
        var s = Math.Min(w, h);

        return new DeployableSpec
        {
            Pieces =
            [
                new DeployablePieceSpec
                {
                    // The piece reuses the template id string as its own id.
                    Id = Rotor,
                    Texture = ArtDir + "WheelSmallRotor.png",
                    Rect = new PartLocalRect(-0.5 * s, -0.5 * s, s, s),
                    Motions =
                    [
                        new PieceMotionSpec
                        {
                            Kind = PieceMotionKind.Spin,
                            Trigger = PieceMotionTrigger.EngineFiring,
                            RadPerSec = RotorRadPerSec,
                            FollowThrottle = true,
                            RampSeconds = SpinUpSeconds,
                        },
                    ],
                },
            ],
        };
    }

    private static DeployableSpec BuildHingedArm(double w, double h)
    {
        // The arm swings on a hinge fixed at its pivot and keeps its full
        // length from closed to open.
        var thickness = Math.Max(0.1 * w, Math.Min(0.3 * w, 0.15 * h));

        return new DeployableSpec
        {
            DeploySeconds = HingeDeploySeconds,
            Pieces =
            [
                new DeployablePieceSpec
                {
                    // The pivot is at the centre of the rect's top edge, so the arm turns a
                    // quarter turn (0 to -π/2) about that end.
                    Id = "arm",
                    Texture = ArtDir + "LandingLegSmallRod.png",
                    Rect = new PartLocalRect(-0.5 * thickness, -0.5 * h, thickness, h),
                    Pivot = new Vec2D(0.0, -0.5 * h),
                    RotationRad = new DeployableLerpScalar(0.0, -Math.PI * 0.5),
                    Easing = DeployableEasing.EaseOut,
                },
            ],
        };
    }

    private static DeployableSpec BuildBeacon(double w, double h)
    {
        // Two pics, one spot: the dark lamp always, the lit one fading in and
        // out over it while the craft has power. The throttle does not speed
        // it up.
        var s = Math.Min(w, h);

        // Both pieces share one square rect, so the lit picture sits exactly over the dark one.
        var rect = new PartLocalRect(-0.5 * s, -0.5 * s, s, s);

        return new DeployableSpec
        {
            Pieces =
            [
                new DeployablePieceSpec
                {
                    Id = "lamp",
                    Texture = ArtDir + "NavLight.png",
                    Rect = rect,
                },
                new DeployablePieceSpec
                {
                    Id = "light",
                    Texture = ArtDir + "NavLightLit.png",
                    Rect = rect,
                    Motions =
                    [
                        new PieceMotionSpec
                        {
                            // Opacity runs a triangle wave over 1 s while powered, with a 0.1 s
                            // ramp. It has no FollowThrottle.
                            Kind = PieceMotionKind.Wave,
                            Trigger = PieceMotionTrigger.Powered,
                            Property = PieceMotionProperty.Opacity,
                            Wave = PieceMotionWave.Triangle,
                            Amount = new Vec2D(1.0, 0.0),
                            PeriodSeconds = BeaconPeriodSeconds,
                            RampSeconds = BeaconPeriodSeconds * 0.1,
                        },
                    ],
                },
            ],
        };
    }

    /// <summary>Largest size of the aspect that fits the box, keeping the ratio.</summary>
    private static (double w, double h) Fit(double aspect, double maxW, double maxH)
    {
        // A picture wider than the box is limited by width, otherwise by height. Aspect 0.666 in a
        // 0.7 × 0.75 box gives (0.4995, 0.75).
        return aspect > maxW / maxH ? (maxW, maxW / aspect) : (maxH * aspect, maxH);
    }

    /// <summary>
    /// A part is animated only when its deployable has at least one picture
    /// and something that moves or loops.
    /// </summary>
    internal static bool IsAnimated(PartDef def)
    {
        var deploy = def.Deploy;

        // A part with no deployable, or one with no pieces, is never animated. Pieces alone are
        // not enough without motion or loops.
        return deploy is { Pieces.Count: > 0 } && (deploy.HasMotion || deploy.HasLoops);
    }

    /// <summary>
    /// The spec scaled to hold the same proportions in a part of another
    /// size. Distances scale by each axis' factor, and the collider's
    /// thickness by their geometric mean.
    /// </summary>
    internal static DeployableSpec FitToPart(
        DeployableSpec source, double fromW, double fromH, double toW, double toH)
    {
        // A from-size of zero or less leaves that axis unscaled instead of dividing by it.
        var kx = fromW > 0.0 ? toW / fromW : 1.0;
        var ky = fromH > 0.0 ? toH / fromH : 1.0;
        // Abs keeps the square root real if a factor is negative. With kx = 2 and ky = 0.5, the
        // thickness factor is 1.
        var kLine = Math.Sqrt(Math.Abs(kx * ky));

        var pieces = new List<DeployablePieceSpec>(source.Pieces.Count);

        foreach (var p in source.Pieces)
        {
            // The copy constructor carries every other field over; only the geometry below is
            // replaced.
            pieces.Add(new DeployablePieceSpec(p)
            {
                Rect = new PartLocalRect(p.Rect.X * kx, p.Rect.Y * ky, p.Rect.W * kx, p.Rect.H * ky),
                Pivot = p.Pivot is { } pv ? new Vec2D(pv.X * kx, pv.Y * ky) : null,
                Translate = ScaleTravel(p.Translate),
                Motions = p.Motions.Select(ScaleMotion).ToArray(),
            });
        }

        var collision = source.Collision.Select(ScaleCollision).ToArray();

        return new DeployableSpec(source)
        {
            Pieces = pieces,
            Collision = collision,
            CentreOfMassTravel = ScaleTravel(source.CentreOfMassTravel),
        };

        // The local functions capture kx and ky, so every scaled value uses the same two factors.
        Vec2D ScaleVec(Vec2D v) => new(v.X * kx, v.Y * ky);

        DeployableLerpVec2? ScaleTravel(DeployableLerpVec2? t)
        {
            // A null travel stays null. Mid keys keep their At times, and only their positions
            // scale.
            return t is not { } travel ? null : new DeployableLerpVec2(
                ScaleVec(travel.Stowed),
                ScaleVec(travel.Deployed))
            {
                Mids = travel.Mids?.Select(k => new DeployableVec2Key(k.At, ScaleVec(k.Value))).ToArray(),
            };
        }

        // A slide's offset scales with the part; other amounts are ratios and
        // stay. The face depth follows the height.
        PieceMotionSpec ScaleMotion(PieceMotionSpec m)
        {
            // FaceDepth scales by the vertical factor alone, even when the width changes.
            return m with
            {
                Amount = m.Property == PieceMotionProperty.Offset ? ScaleVec(m.Amount) : m.Amount,
                FaceDepth = m.FaceDepth * ky,
            };
        }

        // Piece and Shape are copied unchanged. Null polygons stay null.
        DeployableCollisionSpec ScaleCollision(DeployableCollisionSpec c)
        {
            return new DeployableCollisionSpec
            {
                Piece = c.Piece,
                Shape = c.Shape,
                ThicknessMetres = c.ThicknessMetres * kLine,
                Polygons = c.Polygons?.Select(poly => new PartColliderPolygon
                {
                    Points = poly.Points.Select(ScaleVec).ToList(),
                }).ToList(),
            };
        }
    }

    /// <summary>
    /// The starting points offered in the creator: each one cuts a spec out of
    /// the engine's pictures, at the part's size, to save setting up a common
    /// motion by hand.
    /// </summary>
    internal static readonly AnimationTemplate[] StartingPoints =
    [
        new(Piston, Loc.Mark("Piston"), Loc.Mark("A rod and head slide out of a barrel when the part opens.")),
        new(Propeller,
            Loc.Mark("Propeller"),
            Loc.Mark("Blades on a motor, spinning seen from the side while the engine runs.")),
        new(Rotor,
            Loc.Mark("Spinning rotor"),
            Loc.Mark("One picture turning in place while the engine runs: fans, propellers, turbines. For a wheel hub, use the Roll with wheel motion instead.")),
        new(HingedArm, Loc.Mark("Hinged arm or door"), Loc.Mark("Swings out from a hinge at the top when the part opens.")),
        new(Beacon, Loc.Mark("Blinking beacon"), Loc.Mark("A lamp that blinks while the craft has power.")),
    ];

    /// <summary>Art the templates cut out.</summary>
    internal static readonly string[] ArtUsed =
    [
        ArtDir + "PistonRod_S.png",
        ArtDir + "PistonBarrel_S.png",
        ArtDir + "PistonBase_S.png",
        ArtDir + "PistonHead_S.png",
        ArtDir + "Propeller.png",
        ArtDir + "PropellerBlade.png",
        ArtDir + "WheelSmallRotor.png",
        ArtDir + "LandingLegSmallRod.png",
        ArtDir + "NavLight.png",
        ArtDir + "NavLightLit.png",
    ];
}
