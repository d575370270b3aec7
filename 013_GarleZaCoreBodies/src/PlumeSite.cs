namespace GarleZa.Core.Bodies;

/// <summary>
/// One eruption site, resolved where the plume is drawn: the plume's own angle
/// (deterministically scattered within its group's arc when it belongs to one),
/// its tilt, the activity schedule, and the authored look.
/// </summary>
/// <remarks>
/// Built by <see cref="PlumeLayout.Sites"/>. Plain plumes keep their authored
/// angle and full size. A roaming group member wanders inside its arc; a static
/// one keeps the angle its draw rolled.
/// </remarks>
public sealed class PlumeSite
{
    /// <summary>
    /// Index among the drawn plumes, for diagnostics. Not an identity: it shifts
    /// when authored plumes ahead of this one are added, removed or reordered.
    /// </summary>
    public required int Index { get; init; }
    /// <summary>
    /// Set only for plain plumes; the layout gives scatter members no name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>The group this site was drawn from, or -1 for a plainly authored plume.</summary>
    public int Group { get; init; } = -1;

    /// <summary>
    /// Already wrapped into (-pi, pi]. For a roaming site this is the placement roll used for
    /// spacing, not the angle drawn over time.
    /// </summary>
    public required double AngleRad { get; init; }
    /// <summary>
    /// Kept within [-0.6, 0.6] by the layout.
    /// </summary>
    public required double TiltRad { get; init; }

    public required PlumeLook Look { get; init; }
    /// <summary>
    /// Shared by every member of a scatter group.
    /// </summary>
    public required PlumeActivity Activity { get; init; }

    /// <summary>
    /// Per-site seed. A roaming site uses it to wander its angle too, so each
    /// eruptor repositions independently; it is stable across calls.
    /// </summary>
    public required ulong Key { get; init; }

    /// <summary>Whether this site wanders its angle (a roaming scatter group member).</summary>
    public bool Roams { get; init; }

    /// <summary>The scatter arc centre, for a roaming site's repositioning.</summary>
    public double ArcCenterRad { get; init; }

    /// <summary>The scatter arc width (also the wander width).</summary>
    public double ArcWidthRad { get; init; }

    /// <summary>
    /// The angle to draw the site at this sim second: its rolled angle for a
    /// static member (or a plain plume), a deterministic wander within its arc,
    /// sampled once per activity cycle, for a roaming one.
    /// </summary>
    public double AngleAt(double simSeconds)
    {
        // A plain plume or static member never moves, and no hash runs.
        if (!Roams) return AngleRad;
        // The angle holds for a whole activity cycle and changes only when the cycle index does.
        var cycle = Activity.CycleIndex(simSeconds, Key);
        double x = PlumeHash.Unit(PlumeHash.Mix(Key, (ulong)cycle), 693779UL);
        // Example: centre 0, width 0.4 and x 0.75 give 0.1 rad. Wrap keeps an arc that straddles
        // pi in range.
        return PlumeLayout.Wrap(ArcCenterRad + (x - 0.5) * ArcWidthRad);
    }

    /// <summary>
    /// Uses the same Key as the wander, so angle and activity agree on the site's cycle.
    /// </summary>
    public PlumeState StateAt(double simSeconds) => Activity.Evaluate(simSeconds, Key);
}
