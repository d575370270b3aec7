using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Moves suits standing on a pad out past the edge of the pad's clear span on their own side of
/// its middle, trying slots further out until one can be placed on the surface.
/// </summary>
public sealed record PadSuitClearance(
    IReadOnlyList<string> SuitIds,
    string BodyId,
    double PadAngle,
    double MinTangentMetres,
    double MaxTangentMetres)
{
    // How many slots outward are tried before a suit is left where it stands.
    private const int SlotAttempts = 16;

    /// <returns>The ids of the suits that were moved.</returns>
    public IReadOnlyList<string> StepAside(WorldState world)
    {
        var moved = new List<string>();
        for (var i = 0; i < SuitIds.Count; i++)
        {
            // Suits missing from the world or standing on another body are skipped and not
            // reported as moved.
            if (world.ById(SuitIds[i]) is { } suit
                && suit.PrimaryBody.Id == BodyId
                && Place(world, suit))
            {
                moved.Add(suit.Id);
            }
        }
        return moved;
    }

    private bool Place(WorldState world, Vessel suit)
    {
        var body = suit.PrimaryBody;
        // The radius is floored at 1 m so the tangent-to-angle division below never uses a zero or
        // tiny radius.
        var radius = Math.Max(1.0, body.SurfaceRadiusAt(PadAngle));
        var axis = new Vec2D(Math.Cos(PadAngle), Math.Sin(PadAngle));
        var crest = new Vec2D(-axis.Y, axis.X);
        // The suit leaves past the edge of the clear span on the side of its middle it stands on.
        var now = (suit.State.Position - axis * radius).Dot(crest);
        // A suit exactly at the middle leaves on the positive side.
        var direction = now >= 0.5 * (MinTangentMetres + MaxTangentMetres) ? 1.0 : -1.0;
        var start = direction > 0 ? MaxTangentMetres : MinTangentMetres;

        var standoff = VesselCollisionGeometry.BoundingRadius(suit);
        // Slots are one suit width plus 3 m apart. A bounding radius of 1 puts the slots 4, 9 and
        // 14 m beyond the span edge.
        var step = 2.0 * standoff + 3.0;
        for (var attempt = 0; attempt < SlotAttempts; attempt++)
        {
            var tangent = start + direction * (standoff + 3.0 + attempt * step);
            // Dividing the arc length by the radius turns it into an angle about the body.
            if (TeleportPlacement.PlaceOnSurfaceAt(
                    world, suit, body, PadAngle + tangent / radius) != TeleportOutcome.Placed)
            {
                continue;
            }
            // Rails is cleared and the suit woken only after a successful placement.
            suit.Rails = null;
            suit.Sleeping = false;
            return true;
        }
        // After 16 failed slots the suit is left in place and not reported as moved.
        return false;
    }
}
