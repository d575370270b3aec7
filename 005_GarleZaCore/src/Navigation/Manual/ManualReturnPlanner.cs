using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using Math = System.Math;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// Plans the return legs: from a moon back to its parent, or back down to the body the craft
/// orbits. Off a moon with a refined ejection, the escape from the moon and the return from the
/// point the craft actually leaves it are iterated against each other until they agree.
/// </summary>
public static class ManualReturnPlanner
{
    /// <summary>Searches the return for the given geometry.</summary>
    public static ManualPlanStatus Plan(ManualTransferRequest request, out ManualTransfer? transfer)
    {
        transfer = null;

        bool fromMoon = request.Geometry == ManualGeometry.ReturnFromMoon;
        // Only the two return geometries are planned here; anything else is Unsupported with the
        // transfer left null.
        if (!fromMoon && request.Geometry != ManualGeometry.ReturnToBody)
            return ManualPlanStatus.Unsupported;

        // From a moon the return goes to the moon's parent, otherwise to the body the craft
        // orbits; the target radius counts from that body's centre.
        var body = fromMoon ? request.ParentBody : request.OriginBody;
        double radius = body.Radius + request.TargetAltitude;
        bool rendezvous = request.Mode == ManualTransferMode.Rendezvous;
        double now = request.Now;
        var craftState = request.Craft.StateAt(now);

        ReturnBurn burn;
        if (fromMoon && request.RefineEjection)
        {
            // The return is first solved from the moon's own state, then refined from the
            // point where the craft actually leaves the moon's SOI.
            var originState = request.OriginTrack.StateAt(now);
            // This first solve, from the moon's state now, supplies the first request for the
            // ejection match below.
            if (!ReturnToPlanetSolver.TrySolve(body.Mu, body.Radius, body.SoiRadius,
                                               originState.Position, originState.Velocity,
                                               now, radius, rendezvous, false, out burn))
                return ManualPlanStatus.Failed;

            var wanted = burn.Velocity - originState.Velocity; // the excess speed the escape must deliver
            var originMatcher = new FixedPointSolver2D();
            for (int step = 0; step < ManualTransferPlanner.MaxMatchSteps; step++)
            {
                if (!EjectionSolver.TrySolve(request.OriginBody.Mu, request.OriginBody.SoiRadius,
                                             craftState.Position, now, wanted,
                                             request.Craft.Prograde, out var ej))
                    return ManualPlanStatus.Failed;
                // The moon is taken at the exit time and the exit position is relative to it, so
                // their sum is the leaving point in the parent's frame.
                var moon = request.OriginTrack.StateAt(ej.ExitTime);
                var at = moon.Position + ej.ExitPosition;
                if (!ReturnToPlanetSolver.TrySolve(body.Mu, body.Radius, body.SoiRadius,
                                                   at, moon.Velocity, ej.ExitTime, radius, rendezvous, false, out burn))
                    return ManualPlanStatus.Failed;

                var need = burn.Velocity - moon.Velocity;   // what the escape has to deliver there
                var miss = need - wanted;
                // Converged once the need and the request agree within 0.1 m/s.
                if (miss.Length < ManualTransferPlanner.MatchTolerance)
                {
                    // The published burn is the one at the craft now onto the ejection; its
                    // efficiency is multiplied by that of the step off the moon's velocity.
                    BurnFigures.Burn(craftState.Velocity, ej.StartVelocity, out var deliveryBurn, out double deliveryDeltaV, out double deliveryEfficiency);
                    BurnFigures.Burn(moon.Velocity, burn.Velocity, out _, out _, out double leavingEfficiency);
                    transfer = Publish(request, burn, deliveryBurn, deliveryDeltaV, deliveryEfficiency * leavingEfficiency,
                                       radius, ej, exact: true);
                    return ManualPlanStatus.Planned;
                }
                // Each request and the need it produced go to the matcher, whose estimate is the
                // next request; 20 misses end in Failed.
                originMatcher.Add(wanted, need);
                wanted = originMatcher.Estimate();
            }
            return ManualPlanStatus.Failed;
        }

        // Without refinement the return is solved once, from the moon's state or the craft's own.
        var start = fromMoon ? request.OriginTrack.StateAt(now) : craftState;
        if (!ReturnToPlanetSolver.TrySolve(body.Mu, body.Radius, body.SoiRadius,
                                           start.Position, start.Velocity, now, radius, rendezvous, !fromMoon, out burn))
            return ManualPlanStatus.Failed;

        BurnFigures.Burn(start.Velocity, burn.Velocity, out var startBurn, out double startDeltaV, out double startEfficiency);
        // Solved from the moon's state instead of the craft's, the figures are marked not exact.
        transfer = Publish(request, burn, startBurn, startDeltaV, startEfficiency, radius, null, exact: !fromMoon);
        return ManualPlanStatus.Planned;
    }

    /// <summary>
    /// The transfer's published shape. Where the solver did not insert, the arrival is priced
    /// as the step to circular speed at the target radius, and the efficiency weighs the
    /// departure's efficiency by its share of the total.
    /// </summary>
    private static ManualTransfer Publish(ManualTransferRequest request, in ReturnBurn burn,
                                          Vec2D deltaV, double startDeltaV, double startEfficiency, double targetRadius,
                                          Ejection? ejection, bool exact)
    {
        var primary = request.Geometry == ManualGeometry.ReturnFromMoon ? request.ParentBody : request.OriginBody;
        double endDeltaV = 0;
        // Only insertion mode prices the arrival, and only when the solver left it to a second
        // burn; a non-finite arrival time keeps it at 0.
        if (request.Mode == ManualTransferMode.Rendezvous && !burn.Insertion && double.IsFinite(burn.ArrivalTime))
        {
            var conic = burn.Conic;
            var arrival = conic.StateAt(burn.ArrivalTime);
            // Only speed is matched, in either direction: with μ = 4e12 and a 1,000 km radius
            // circular speed is 2,000 m/s, so arriving at 2,600 m/s costs 600 m/s.
            endDeltaV = Math.Abs(arrival.Velocity.Length - Math.Sqrt(primary.Mu / targetRadius));
        }
        double total = startDeltaV + endDeltaV;
        // The arrival counts at full efficiency: 1,000 m/s at 0.8 plus 500 m/s gives (800 + 500) /
        // 1,500 ≈ 0.87. At 0.1 m/s or less in all the efficiency is 1, avoiding a division by near
        // zero.
        double efficiency = total > 0.1 ? (startEfficiency * startDeltaV + endDeltaV) / total : 1;

        return new ManualTransfer
        {
            Geometry = request.Geometry,
            DepartureTime = request.Now,
            ArrivalTime = burn.ArrivalTime,
            BurnDeltaV = deltaV,
            StartDeltaV = startDeltaV,
            EndDeltaV = endDeltaV,
            TotalDeltaV = total,
            Efficiency = efficiency,
            Transfer = burn.Conic,
            Ejection = ejection,
            Exact = exact,
            Insertion = burn.Insertion,
        };
    }
}
