using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Resolves a body's plumes into the sites the draw paints. A plain plume is its
/// own site; a <see cref="PlumeScatter"/> group expands into one site per member,
/// each roll a pure function of the group's seed, so the layout never changes
/// as the clock runs.
/// </summary>
/// <remarks>
/// The layout is cached per plume field and pinned by unit tests.
/// </remarks>
public static class PlumeLayout
{
    /// <summary>
    /// How many placements a member tries before it is skipped, so a tight
    /// spacing over a small arc still ends.
    /// </summary>
    public const int PlacementAttempts = 48;

    /// <summary>
    /// The body's eruption sites in draw order: plain plumes first, as authored,
    /// then each group's members. Empty for a featureless field.
    /// </summary>
    public static IReadOnlyList<PlumeSite> Sites(BodySurfacePlumes field) => Cache.GetValue(field, static f => new Slot { Sites = Resolve(f) }).Sites;

    /// <summary>
    /// Wraps an angle into <c>(-pi, pi]</c>.
    /// </summary>
    public static double Wrap(double angle)
    {
        // C# % keeps the dividend's sign, so the remainder lies in (-2pi, 2pi) and may need one
        // more shift. Example: 4 rad becomes about -2.28. A non-finite angle comes out NaN.
        angle %= 2 * Math.PI;
        if (angle > Math.PI) angle -= 2 * Math.PI;
        else if (angle <= -Math.PI) angle += 2 * Math.PI;
        return angle;
    }

    /// <summary>
    /// Angular distance between two angles, wrapped into <c>[0, pi]</c>: 0 means
    /// they are the same direction round the limb, pi that they are opposite.
    /// </summary>
    public static double Separation(double a, double b) => Math.Abs(Wrap(a - b));

    /// <summary>
    /// Keyed by reference and dropped when the field is collected. The list is resolved once, so a
    /// field must not change after its first lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<BodySurfacePlumes, Slot> Cache = new();

    private sealed class Slot
    {
        public IReadOnlyList<PlumeSite> Sites = Array.Empty<PlumeSite>();
    }

    private static List<PlumeSite> Resolve(BodySurfacePlumes field)
    {
        var sites = new List<PlumeSite>();

        // The 64-site cap is shared. Plain plumes take their slots before any group.
        for (var i = 0; i < field.Plumes.Count && sites.Count < 64; i++)
        {
            var p = field.Plumes[i];
            // Key hashes the authored index i, not the site index. Skipped plumes keep later keys
            // stable, but reordering the authored list moves them.
            if (!p.Look.IsDrawable || !double.IsFinite(p.AngleRad)) continue;
            sites.Add(new PlumeSite
            {
                Index = sites.Count,
                Name = p.Name,
                AngleRad = Wrap(p.AngleRad),
                TiltRad = double.IsFinite(p.TiltRad) ? Math.Clamp(p.TiltRad, -0.6, 0.6) : 0,
                Look = p.Look,
                Activity = p.Activity,
                Key = PlumeHash.Mix(948935UL, (ulong)i),
            });
        }

        for (var g = 0; g < field.Scatter.Count; g++)
        {
            var sc = field.Scatter[g];
            if (!sc.Look.IsDrawable) continue;

            var (arcCenter, arcWidth) = sc.Arc;
            var spacing = double.IsFinite(sc.MinSpacingRad) ? Math.Max(0, sc.MinSpacingRad) : 0;
            var sizeVariation = double.IsFinite(sc.SizeVariation) ? Math.Clamp(sc.SizeVariation, 0, 1) : 0;
            var tiltVariation = double.IsFinite(sc.TiltVariationRad) ? Math.Clamp(sc.TiltVariationRad, 0, 0.6) : 0;
            // A negative seed is reinterpreted by the uint cast. The group's position is mixed in,
            // so reordering groups changes every roll.
            var groupKey = PlumeHash.Mix((uint)sc.Seed, 97155042UL + (ulong)g);
            // A negative count yields no members.
            var count = Math.Clamp(sc.Count, 0, 64);
            // Shared across a group's members, so every attempt draws a fresh number. It resets
            // for each group.
            ulong attempt = 0;

            for (var n = 0; n < count && sites.Count < 64; n++)
            {
                double? placed = null;
                // The target is re-rolled per attempt, so one near-collision
                // moves on rather than failing the member outright.
                for (var t = 0; t < PlacementAttempts; t++)
                {
                    double x = PlumeHash.Unit(groupKey, attempt++);
                    double candidate = Wrap(arcCenter + (x - 0.5) * arcWidth);
                    // Checked against every site so far, including plain plumes and earlier
                    // groups.
                    if (Crowded(sites, candidate, spacing)) continue;
                    placed = candidate;
                    break;
                }
                // A member not placed within the attempt limit is dropped. n still advances, so
                // later members keep their keys.
                if (placed is not double angle) continue;

                ulong memberKey = PlumeHash.Mix(groupKey, 20862UL + (ulong)n);
                // Example: variation 0.4 and a unit of 0.5 give 0.8. Only a factor other than 1
                // makes a scaled copy.
                double factor = 1 - sizeVariation * PlumeHash.Unit(memberKey, 20782UL);
                // Maps the unit to [-1, 1], so tilt lies in plus or minus the variation.
                double tilt = (PlumeHash.Unit(memberKey, 28951UL) * 2 - 1) * tiltVariation;

                sites.Add(new PlumeSite
                {
                    Index = sites.Count,
                    AngleRad = angle,
                    TiltRad = tilt,
                    Look = factor == 1 ? sc.Look : sc.Look.Scaled(factor),
                    Activity = sc.Activity,
                    Key = memberKey,
                    Group = g,
                    // Wander only exists on a schedule to wander on.
                    Roams = sc.Roam && sc.Activity.IsEpisodic,
                    ArcCenterRad = arcCenter,
                    ArcWidthRad = arcWidth,
                });
            }
        }

        return sites;
    }

    private static bool Crowded(List<PlumeSite> sites, double angle, double spacing)
    {
        // Zero spacing turns the check off and skips the scan.
        if (spacing <= 0) return false;
        foreach (var s in sites) if (Separation(s.AngleRad, angle) < spacing) return true;
        return false;
    }
}
