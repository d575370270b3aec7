using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Blueprint-local geometry for a parachute part and the canopy it deploys.</summary>
public static class ParachuteCanopyGeometry
{
    /// <summary>Distance from the mount to the deployed canopy's centre, in canopy radii.</summary>
    public const double CanopyOffsetRadiusScale = 5.5;

    /// <summary>The live canopy mesh's visible fabric width as a fraction of its chord.</summary>
    public const double ContactWidthFraction = 0.94;

    /// <summary>The live canopy's ground-contact height as a fraction of its chord.</summary>
    public const double ContactHeightFraction = 0.36;

    /// <summary>Smallest contact half-width, as a fraction of the canopy radius.</summary>
    private const double CanopyMinimumGentleWidthFraction = 0.055;

    /// <summary>The canopy's contact half-width for the open share of its area.</summary>
    public static double ContactHalfWidth(double radius, double areaFraction)
        => radius * Math.Max(CanopyMinimumGentleWidthFraction, Math.Sqrt(Math.Max(0.0, areaFraction)));

    /// <summary>
    /// An area ratio of 2.25 gives 1.5 times the definition's radius.
    /// </summary>
    public static double EffectiveCanopyRadius(GridPart part, PartDef def)
        // The radius follows the square root of the part's area ratio.
        => def.ParachuteCanopyRadius
            * Math.Sqrt(TankTaperResolver.OverrideAreaRatio(def, part));

    /// <summary>The part's up direction for its rotation, in blueprint-local axes.</summary>
    public static Vec2D TopDirectionBodyLocal(GridPart part)
    {
        // Masking with 3 wraps any rotation to a quarter turn, negative ones too, so -1 behaves as
        // 3.
        return (part.Rotation & 3) switch
        {
            1 => new Vec2D(1, 0),
            2 => new Vec2D(0, 1),
            3 => new Vec2D(-1, 0),
            _ => new Vec2D(0, -1),
        };
    }

    /// <summary>The part's right direction for its rotation, flipped when the part is mirrored.</summary>
    public static Vec2D RightDirectionBodyLocal(GridPart part)
    {
        var mirrorSign = part.Mirrored ? -1.0 : 1.0;
        // Mirroring reverses only the right direction; the top direction is unchanged.
        return (part.Rotation & 3) switch
        {
            1 => new Vec2D(0, mirrorSign),
            2 => new Vec2D(-mirrorSign, 0),
            3 => new Vec2D(0, -mirrorSign),
            _ => new Vec2D(mirrorSign, 0),
        };
    }

    /// <summary>The part's centre relative to the blueprint's bounding-box centre, with Y pointing up.</summary>
    public static Vec2D PartCenterBodyLocal(GridPart part, PartDef def, GridBlueprintPhysics physics)
    {
        var centreX = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
        var centreY = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
        // An odd number of quarter turns swaps the part's width and height on the grid.
        var quarterTurned = (part.Rotation & 1) == 1;
        var (width, height) = PartOrientation.EffectiveMetres(def, part);
        var spanX = quarterTurned ? height : width;
        var spanY = quarterTurned ? width : height;
        // The origin is the part's corner with the smallest coordinates, so adding half the span
        // reaches its centre. Y is negated to point up. For example, origin X 2, width 4 and box
        // centre 1 give x = 3.
        return new(
            part.OriginXMetres - centreX + spanX * 0.5,
            -(part.OriginYMetres - centreY + spanY * 0.5));
    }

    /// <summary>The edge the canopy is attached to: half the part's height from its centre along the top direction.</summary>
    public static Vec2D MountBodyLocal(GridPart part, PartDef def, GridBlueprintPhysics physics)
    {
        // The unrotated height is used here because the top direction already carries the
        // rotation.
        var height = PartOrientation.EffectiveMetres(def, part).Item2;
        return PartCenterBodyLocal(part, def, physics) + TopDirectionBodyLocal(part) * (height * 0.5);
    }

    /// <summary>
    /// The deployed canopy's centre, <see cref="CanopyOffsetRadiusScale"/> canopy radii beyond the mount.
    /// </summary>
    public static Vec2D CanopyCenterBodyLocal(
        GridPart part,
        PartDef def,
        GridBlueprintPhysics physics)
    {
        var radius = EffectiveCanopyRadius(part, def);
        // Half the part's height reaches the mount, then 5.5 radii more. Height 1 and radius 2
        // give 11.5.
        var distance = PartOrientation.EffectiveMetres(def, part).Item2 * 0.5
            + radius * CanopyOffsetRadiusScale;
        return PartCenterBodyLocal(part, def, physics) + TopDirectionBodyLocal(part) * distance;
    }
}

/// <summary>
/// This is the cloth shape of one canopy for one state and phase, and every value is fixed at
/// construction.
/// </summary>
public readonly struct ParachuteClothGeometry
{
    /// <summary>The number of gores across the canopy.</summary>
    public const int Gores = 9;

    /// <summary>Height of the canopy's top edge above its centre, as a fraction of the radius.</summary>
    public const double SkirtOffset = 0.33;

    public readonly double Radius;
    public readonly double Width;
    public readonly double Height;
    private readonly double _fullness;
    private readonly double _load;
    private readonly double _shear;
    private readonly double _left;
    private readonly double _right;
    private readonly double _grounded;
    private readonly double _phase;
    private readonly double _folded;
    private readonly double _flutter;

    public ParachuteClothGeometry(
        double radius,
        in ParachuteCanopyState state,
        double phase)
    {
        Radius = radius;
        _load = Math.Clamp(state.Load, 0.0, 1.0);
        // Ground contact blends in fully after two thirds of a second.
        _grounded = Math.Clamp(state.ContactSeconds * 1.5, 0.0, 1.0);
        var sqrtInflation = Math.Sqrt(Math.Max(0.0, state.Inflation));
        var sqrtMinimum = Math.Sqrt(0.08);
        // Fullness runs from 0 at inflation 0.08 to 1 at full inflation. Inflation 0.25 gives
        // about 0.30.
        _fullness = Math.Clamp((sqrtInflation - sqrtMinimum) / (1.0 - sqrtMinimum), 0.0, 1.0);
        // Folding appears only on an unloaded canopy below 0.08 inflation. Inflation 0.04 at zero
        // load gives 0.5.
        _folded = (1.0 - _load) * (1.0 - Math.Clamp(state.Inflation / 0.08, 0.0, 1.0));
        // The width is never narrower than 0.055 radii, and becomes 0.8 radii once fully grounded.
        Width = radius * Lerp(Math.Max(0.055, sqrtInflation), 0.8, _grounded);
        // In the air the height runs from 1.15 radii when limp but loaded down to 0.455 when full
        // and unloaded. It flattens to 0.075 radii on the ground.
        Height = radius * Lerp(
            Lerp(1.15, 0.7, _fullness) * Lerp(0.65, 1.0, _load),
            0.075,
            _grounded);
        _shear = state.Shear;
        _left = state.CompressionLeft;
        _right = state.CompressionRight;
        _phase = phase;
        // The flutter amplitude is 0.012 radii under full load, 0.062 unloaded, and none on the
        // ground.
        _flutter = (1.0 - _grounded) * (0.012 + 0.05 * (1.0 - _load));
    }

    /// <summary>A point on the canopy: across by gore coordinate, down by <paramref name="t"/> from 0 to 1.</summary>
    public Vec2D Sample(double goreCoordinate, double t)
    {
        // Gore coordinates 0 to 9 map to -1 to 1 across the canopy, with 4.5 in the middle. The
        // 9.0 matches Gores.
        var angle = Math.Sin((goreCoordinate / 9.0 - 0.5) * Math.PI);
        // This is a quarter-circle profile: 1 at t = 0 and 0 at t = 1.
        var round = Math.Sqrt(Math.Max(0.0, 1.0 - t * t));

        // Fullness blends a bag-shaped profile into a round one.
        var profile = Lerp(Math.Sin(Math.PI * (0.18 + 0.82 * t)), round, _fullness);
        // The middle, at angle 0, takes the right side's compression.
        var compression = angle < 0 ? _left : _right;

        // Compression pinches most halfway down and not at all at either end.
        var halfWidth = Width * profile * (1.0 - compression * Math.Sin(Math.PI * t));
        var flutter = Radius * _flutter * (1.0 - t) * (1.0 - t)
            * Math.Sin(_phase * 5.3 + angle * 5.0 + t * 7.0);
        var resonance = Radius * _folded * (1.0 - _grounded) * 0.1
            * Math.Sin(_phase * 2.1 + t * 6.0);
        var sidewaysPull = Radius * _shear * (0.04 + 0.18 * t) * (1.0 - _grounded);
        var x = angle * halfWidth + flutter + resonance + sidewaysPull;

        // A small hump at the top of each gore, fading toward the skirt and on the ground.
        var capSide = Math.Sin(Math.PI * (goreCoordinate - Math.Floor(goreCoordinate)));
        // capSide is zero at whole gore coordinates, so the hump peaks mid-gore and vanishes at
        // every boundary.
        var capHump = Radius * 0.045 * capSide * (1.0 - t) * (1.0 - t) * (1.0 - _grounded);
        var skirt = Radius * SkirtOffset - Height * t + capHump;
        // Both profiles are about zero at t = 1, so this matches the general formula: 0.22 = 0.04
        // + 0.18 and the resonance term is the same. Setting it directly pins every gore to
        // exactly one x.
        if (t >= 1.0)
        {
            x = Radius * _shear * 0.22 * (1.0 - _grounded)
                + Radius * _folded * (1.0 - _grounded) * 0.1 * Math.Sin(_phase * 2.1 + 6.0);
        }
        return new(x, skirt);
    }

    /// <summary>
    /// Boundaries are clamped to 0..9 and sampled at t = 0, where whole coordinates carry no cap
    /// hump.
    /// </summary>
    public Vec2D SuspensionAttachment(int boundary)
        => Sample(Math.Clamp(boundary, 0, Gores), 0.0);

    /// <summary>How far the canopy reaches along a support direction.</summary>
    public double ContactSupport(Vec2D down)
    {
        // This is an upper bound on |x|: the width plus each sine-driven term at amplitude 1.
        var lateralExtent = Width + Radius * (
            _flutter + (0.1 * _folded + 0.22 * Math.Abs(_shear)) * (1.0 - _grounded));
        // The highest point is the top edge plus the largest cap hump.
        var trailingSkirt = Radius * (SkirtOffset + 0.045 * (1.0 - _grounded));
        // The lowest point is the edge at t = 1.
        var leadingExtent = Radius * SkirtOffset - Height;
        // Whichever of the top or bottom reaches further along down.Y is used, and the result is
        // never below 0.
        return Math.Max(0.0,
            lateralExtent * Math.Abs(down.X)
            + Math.Max(leadingExtent * down.Y, trailingSkirt * down.Y));
    }

    private static double Lerp(double from, double to, double weight)
        => from + (to - from) * weight;
}

/// <summary>Shrinks the canopies of a cluster so that neighbouring skirts fit side by side.</summary>
public static class ParachuteClusterFit
{
    /// <summary>Spacing allowance per unit of the two canopies' summed radii.</summary>
    public const double FanGaps = 5.0;

    /// <summary>The number of canopies a cluster holds without crowding.</summary>
    public const int UncrowdedCount = 6;

    /// <summary>
    /// Per-canopy radius multipliers, written to <paramref name="fit"/>; <paramref name="work"/>
    /// is scratch space of the same length.
    /// </summary>
    public static void Solve(
        ReadOnlySpan<double> lateral,
        ReadOnlySpan<double> halfWidth,
        ReadOnlySpan<double> radius,
        Span<double> fit,
        Span<double> work)
    {
        // The count comes from lateral, so the other spans must be at least this long. With fewer
        // than two canopies every fit stays 1.
        var count = lateral.Length;
        // Starting at 1 means a fit can only shrink a canopy.
        fit.Fill(1.0);

        // For each canopy, the tightest fit over every canopy beyond it, not just its neighbour.
        for (var anchor = 0; anchor < count - 1; anchor++)
        {
            var span = 0.0;
            double running;
            for (var downstream = anchor + 1; downstream < count; downstream++)
            {
                // This is the width needed if every canopy from anchor to downstream kept full
                // size. Half-widths 2, 3 and 1 give 5 + 4 = 9 for anchor 0 and downstream 2.
                span += halfWidth[downstream - 1] + halfWidth[downstream];
                // The available room is the lateral distance widened by 1/0.94 for the visible
                // fabric, plus 5 times the two radii.
                var opposite = (lateral[downstream] - lateral[anchor]) / ParachuteCanopyGeometry.ContactWidthFraction
                    + FanGaps * (radius[anchor] + radius[downstream]);
                // A near-zero span sets no limit.
                work[downstream] = span > 1e-6 ? opposite / span : 1.0;
            }
            running = 1.0;
            // Sweeping from the far end, running holds the tightest ratio at or beyond each
            // canopy. A crowded far pair therefore also shrinks the canopies between.
            for (var downstream = count - 1; downstream > anchor; downstream--)
            {
                running = Math.Min(running, work[downstream]);
                fit[downstream] = Math.Min(fit[downstream], running);
            }
            // The anchor takes the tightest ratio of all.
            fit[anchor] = Math.Min(fit[anchor], running);
        }
    }
}
