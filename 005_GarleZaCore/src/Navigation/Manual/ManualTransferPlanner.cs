using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using Math = System.Math;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// Searches the Manual transfer for its cheapest arrival time. Direct legs and legs that start
/// on a child body are scanned over an arrival window with Lambert arcs in one frame and then
/// narrowed with a bracket search; off a child body the departure can be refined against the
/// craft's own ejection. Return legs are handed to <see cref="ManualReturnPlanner"/>.
/// </summary>
public static class ManualTransferPlanner
{
    /// <summary>The scan's spacing in periods of the target's orbit (12 per period).</summary>
    private const int SamplesPerPeriod = 12;

    /// <summary>A departure faster than this many times the circular speed at the start ends the scan.</summary>
    private const double MaxDepartureSpeedFactor = 2;

    /// <summary>The angle margin for the arrival window, in radians.</summary>
    private const double MinArrivalAngle = 0.001;

    /// <summary>The shortest time from now to an arrival, in seconds.</summary>
    private const double MinLeadSeconds = 60;

    /// <summary>The least lead to an arrival, as a share of the time to the pass.</summary>
    private const double MinLeadShare = 1.0 / 6;

    /// <summary>The most steps one narrowing gets.</summary>
    private const int MaxRefineSteps = 50;

    /// <summary>The largest spread of cost over the bracket the search settles for, in m/s.</summary>
    private const double CostTolerance = 0.05;

    /// <summary>The bracket width, as a share of the target's period, that counts as settled.</summary>
    private const double WidthShareOfPeriod = 0.0001388888888888889;

    /// <summary>Below this squared burn there is no heading left to settle.</summary>
    private const double NegligibleBurnSquared = 0.01;

    /// <summary>The angle between two burns whose directions have settled, in radians (two degrees).</summary>
    private static readonly double HeadingTolerance = 2 * (Math.PI / 180);

    /// <summary>How close the escape's delivered velocity has to come to the wanted one, in m/s.</summary>
    internal const double MatchTolerance = 0.1;

    /// <summary>How many iterations the ejection match gets.</summary>
    internal const int MaxMatchSteps = 20;

    /// <summary>
    /// Plans the transfer for a geometry: the search for direct legs and legs from a child
    /// body, or the return legs.
    /// </summary>
    public static ManualPlanStatus Plan(ManualTransferRequest request, out ManualTransfer? transfer) =>
        request.Geometry switch
        {
            ManualGeometry.Local => new Search(request).Run(out transfer),
            ManualGeometry.FromChildBody => new Search(request).Run(out transfer),
            ManualGeometry.ReturnFromMoon or ManualGeometry.ReturnToBody => ManualReturnPlanner.Plan(request, out transfer),
            _ => Unsupported(out transfer),
        };

    /// <summary>
    /// Plans the transfer that arrives at a demanded moment, for direct legs and legs from a
    /// child body.
    /// </summary>
    public static ManualPlanStatus PlanArrivingAt(ManualTransferRequest request, double arrivalTime, out ManualTransfer? transfer)
    {
        transfer = null;
        return request.Geometry switch
        {
            ManualGeometry.Local or ManualGeometry.FromChildBody
                => new Search(request).RunAt(arrivalTime, out transfer),
            _ => Unsupported(out transfer),
        };
    }

    private static ManualPlanStatus Unsupported(out ManualTransfer? transfer)
    {
        transfer = null;
        return ManualPlanStatus.Unsupported;
    }

    /// <summary>One evaluated arrival time: its departure state and burn, its bar figures, and the ejection where refined.</summary>
    private struct Candidate
    {
        public double ArrivalTime;
        public double DepartureTime;
        public Vec2D DeparturePosition;
        public Vec2D DepartureVelocity;
        public Vec2D StartBurn;
        public double StartDeltaV;
        public double EndDeltaV;
        public double TotalDeltaV;
        public double Efficiency;
        public bool Refined;
        public Ejection Ejection; // meaningful exactly when refined

        /// <summary>The search's cost: the bar's Total for insertion, otherwise the departure burn.</summary>
        public readonly double Cost(ManualTransferMode mode) => mode == ManualTransferMode.Rendezvous ? TotalDeltaV : StartDeltaV;
    }

    /// <summary>
    /// One planning run: the shared frame and endpoints, the solver, and the reused scratch.
    /// </summary>
    private sealed class Search
    {
        private readonly ManualTransferRequest _request;
        private readonly bool _fromChild;
        private readonly double _frameMu;
        private readonly ConicTrack _start;
        private readonly FixedPointSolver2D _matcher = new();
        private readonly List<Candidate> _candidates = [];

        public Search(ManualTransferRequest request)
        {
            _request = request;
            _fromChild = request.Geometry == ManualGeometry.FromChildBody;
            // From a child body the arcs are drawn in the parent's frame from the child's own
            // track; otherwise in the origin body's frame from the craft's track.
            _frameMu = _fromChild ? request.ParentBody.Mu : request.OriginBody.Mu;
            _start = _fromChild ? request.OriginTrack : request.Craft;
        }

        private ManualTransferMode Mode => _request.Mode;

        public ManualPlanStatus Run(out ManualTransfer? transfer)
        {
            transfer = null;
            // Only a closed target orbit has passes to scan.
            if (!_request.Target.IsClosed)
                return ManualPlanStatus.Unsupported;
            if (!TryArrivalWindow(out var windowStart, out var windowEnd))
                return ManualPlanStatus.NoWindow;

            ScanArrivals(windowStart, windowEnd);
            // A bracket needs three samples: a lowest one with a neighbour on each side.
            if (_candidates.Count < 3)
                return ManualPlanStatus.NoWindow;

            int best = LowestIndex(0, _candidates.Count - 1);
            // The cheapest arrival at the scan's end means the true optimum lies outside it.
            if (best == 0 || best == _candidates.Count - 1)
                return ManualPlanStatus.NoWindow;

            // Refinement replaces departures with ones from the craft's actual exit, so the costs
            // and the cheapest index can change.
            bool refineDeparture = _fromChild && _request.RefineEjection;
            if (refineDeparture && !TryRefineAround(ref best))
                return ManualPlanStatus.Failed;
            // Checked again because refinement can move the best to an end, and the narrowing
            // reads the entries on both sides of it.
            if (best == 0 || best == _candidates.Count - 1)
                return ManualPlanStatus.NoWindow;

            if (!TryNarrow(best, refineDeparture, out var chosen))
                return ManualPlanStatus.Failed;
            return TryPublish(chosen, out transfer) ? ManualPlanStatus.Planned : ManualPlanStatus.Failed;
        }

        /// <summary>
        /// The transfer that arrives at a demanded moment: a single evaluation there, refined
        /// when its departure starts on a child body.
        /// </summary>
        public ManualPlanStatus RunAt(double arrivalTime, out ManualTransfer? transfer)
        {
            transfer = null;
            // The negated test also rejects NaN. No window is computed here: any arrival more than
            // 60 s ahead and within the target's valid time is tried.
            if (!(arrivalTime > _request.Now + MinLeadSeconds) || arrivalTime > _request.TargetValidUntil)
                return ManualPlanStatus.NoWindow;
            if (!TryEvaluate(arrivalTime, out var candidate))
                return ManualPlanStatus.Failed;
            if (_fromChild && _request.RefineEjection && !TryRefine(ref candidate))
                return ManualPlanStatus.Failed;
            return TryPublish(candidate, out transfer) ? ManualPlanStatus.Planned : ManualPlanStatus.Failed;
        }

        /// <summary>
        /// The arrivals worth scanning: the target's run around its pass near the point where
        /// a transfer can meet it, from the orbits' crossing angles, or from a tangent transfer
        /// where they do not cross.
        /// </summary>
        private bool TryArrivalWindow(out double windowStart, out double windowEnd)
        {
            windowStart = windowEnd = 0;
            double now = _request.Now;
            var target = _request.Target;
            var from = _start.StateAt(now).Position;
            // Bearing of the start now in the frame; the window edges are the target's passes of
            // this bearing.
            double bearing = Math.Atan2(from.Y, from.X);

            if (ConicGeometry.TryCrossingAngles(in _start, in target, out var angleA, out var angleB))
            {
                double passA = _start.NextPassTime(now, angleA);
                double passB = _start.NextPassTime(now, angleB);
                // A pass at or before now, or non-finite, means that crossing offers no pass.
                bool hasA = passA > now && double.IsFinite(passA);
                bool hasB = passB > now && double.IsFinite(passB);
                if (!hasA && !hasB)
                    return false;
                double pass, lead;
                if (hasA && hasB)
                {
                    var candidateA = ConicGeometry.NearestPassTime(in target, passA, angleA);
                    var candidateB = ConicGeometry.NearestPassTime(in target, passB, angleB);
                    // With two crossings, the one where the target's nearest pass comes closest in
                    // time to the start's own pass wins.
                    bool fromA = Math.Abs(candidateA - passA) < Math.Abs(candidateB - passB);
                    pass = fromA ? candidateA : candidateB;
                    // The lead is a sixth of the time to the start's pass: a pass 6,000 s away
                    // gives 1,000 s.
                    lead = ((fromA ? passA : passB) - now) * MinLeadShare;
                }
                else if (hasA)
                {
                    pass = ConicGeometry.NearestPassTime(in target, passA, angleA);
                    lead = (passA - now) * MinLeadShare;
                }
                else
                {
                    pass = ConicGeometry.NearestPassTime(in target, passB, angleB);
                    lead = (passB - now) * MinLeadShare;
                }
                if (!double.IsFinite(pass))
                    return false;

                // The window runs around the chosen pass, moved on a period if it already ended.
                windowStart = target.LastPassTime(pass, bearing + MinArrivalAngle * target.Direction);
                windowEnd = target.NextPassTime(pass, bearing - MinArrivalAngle * target.Direction);
                if (windowEnd < now)
                {
                    windowStart += target.Period;
                    windowEnd += target.Period;
                }
                // No arrival earlier than the lead or 60 s from now, whichever is later: with a 30
                // s lead the 60 s floor applies.
                windowStart = Math.Max(windowStart, Math.Max(now + lead, now + MinLeadSeconds));
                windowEnd = Math.Min(windowEnd, _request.TargetValidUntil);
                // An emptied window returns false, which Run reports as NoWindow.
                return windowStart < windowEnd;
            }

            // Orbits that never cross fall back to the arrival of a tangent transfer.
            if (!ConicGeometry.TryTangentTransfer(in _start, in target, from, now, out var transferTime, out var arrivalAngle))
                return false;
            double contactPass = ConicGeometry.NearestPassTime(in target, transferTime, arrivalAngle);
            if (!double.IsFinite(contactPass))
                return false;
            windowStart = target.LastPassTime(contactPass, bearing + MinArrivalAngle * target.Direction);
            windowEnd = target.NextPassTime(contactPass, bearing - MinArrivalAngle * target.Direction);
            if (windowEnd < now)
            {
                windowStart += target.Period;
                windowEnd += target.Period;
            }
            windowStart = Math.Max(windowStart, Math.Max(now + (transferTime - now) * MinLeadShare,
                                                         now + MinLeadSeconds));
            windowEnd = Math.Min(windowEnd, _request.TargetValidUntil);
            return windowStart < windowEnd;
        }

        /// <summary>
        /// Evaluates the arrival times over the window into the candidate buffer, a twelfth of
        /// the target's period apart and at least three samples. The sweep runs from the latest
        /// arrival down and stops after a departure faster than the speed limit; then one extra
        /// sample an eighth of a step inside each end is added.
        /// </summary>
        private void ScanArrivals(double windowStart, double windowEnd)
        {
            _candidates.Clear();
            double span = windowEnd - windowStart;
            // Twelve steps per target period, never fewer than two, so at least three samples: a
            // window of half a period gives 6 steps and 7 samples.
            int steps = Math.Max(2, (int)(SamplesPerPeriod * span / _request.Target.Period));
            double step = span / steps;
            var start = _start.StateAt(_request.Now);
            // Twice circular speed at the start's current radius: with μ = 4e12 at 1,000 km that
            // is 2 × 2,000 = 4,000 m/s.
            double maxSpeed = MaxDepartureSpeedFactor * Math.Sqrt(_frameMu / start.Position.Length);
            // Latest arrival first. Failed evaluations are skipped, leaving gaps; the first sample
            // over the speed limit is kept and ends the sweep.
            for (int i = steps; i >= 0; i--)
            {
                if (TryEvaluate(windowStart + i * step, out var candidate))
                {
                    _candidates.Add(candidate);
                    if (candidate.DepartureVelocity.Length > maxSpeed)
                        break;
                }
            }
            // Back to ascending arrival time, which the neighbour-based bracketing below relies
            // on.
            _candidates.Reverse();
            if (_candidates.Count > 1)
            {
                var last = _candidates.Count - 1;
                double gap = _candidates[last].ArrivalTime - _candidates[last - 1].ArrivalTime;
                // An extra sample an eighth of the last gap before the latest arrival, inserted
                // before it so the order holds: a gap of 800 s puts it 100 s earlier.
                if (TryEvaluate(_candidates[last].ArrivalTime - gap / 8, out var break2))
                    _candidates.Insert(last, break2);
            }
            if (_candidates.Count > 1)
            {
                double gap = _candidates[1].ArrivalTime - _candidates[0].ArrivalTime;
                // Likewise an eighth of the first gap after the earliest, inserted at index 1.
                if (TryEvaluate(_candidates[0].ArrivalTime + gap / 8, out var break1))
                    _candidates.Insert(1, break1);
            }
        }

        /// <summary>
        /// One arrival time: the Lambert departure from the start's state now, its burn, and
        /// the arrival figures against the target.
        /// </summary>
        private bool TryEvaluate(double arrivalTime, out Candidate candidate)
        {
            candidate = default;
            double now = _request.Now;
            var from = _start.StateAt(now);
            var to = _request.Target.StateAt(arrivalTime);
            // The arc always leaves from the start's state now and flies for the time left to
            // arrival, in the start's sense of motion.
            if (!IzzoLambert.TrySolve(from.Position, to.Position, arrivalTime - now, _frameMu,
                                      _start.Prograde, out var arc))
                return false;
            BurnFigures.Burn(from.Velocity, arc.Departure, out var startBurn, out double startDeltaV, out double startEfficiency);
            candidate = new Candidate
            {
                ArrivalTime = arrivalTime,
                DepartureTime = now,
                DeparturePosition = from.Position, DepartureVelocity = arc.Departure,
                StartBurn = startBurn, StartDeltaV = startDeltaV,
            };
            FinishArrival(ref candidate, arc.Arrival, to.Velocity, startEfficiency);
            return true;
        }

        /// <summary>
        /// Adds the arrival half of an evaluation: the figures off the arc's endpoint against
        /// the target (the insertion against the body where there is one), and the efficiency
        /// the two burns score together.
        /// </summary>
        private void FinishArrival(ref Candidate candidate, Vec2D arcArrival, Vec2D targetVelocity, double startEfficiency)
        {
            BurnFigures.Burn(arcArrival, targetVelocity, out _, out double endDeltaV, out double endEfficiency);
            // Against a body the arrival figure becomes the insertion cost at the target altitude;
            // Total adds the two as flown.
            if (_request.TargetBody is { } body)
                endDeltaV = BurnFigures.InsertionDeltaV(endDeltaV, body, _request.TargetAltitude);
            candidate.EndDeltaV = endDeltaV;
            candidate.TotalDeltaV = candidate.StartDeltaV + endDeltaV;
            candidate.Efficiency = BurnFigures.Efficiency(Mode, candidate.StartDeltaV, startEfficiency,
                                                          endDeltaV, endEfficiency);
        }

        /// <summary>
        /// Refines a candidate off a child body: the ejection is solved for the velocity the
        /// craft still owes the child, the Lambert arc from the exit point to the target, and
        /// the two are iterated until the arc's need matches what the ejection was asked for.
        /// </summary>
        private bool TryRefine(ref Candidate candidate)
        {
            double now = _request.Now;
            var craft = _request.Craft.StateAt(now);
            var target = _request.Target.StateAt(candidate.ArrivalTime);
            var child = _request.OriginTrack.StateAt(now);
            // The first request is the unrefined departure velocity relative to the child now.
            var wanted = candidate.DepartureVelocity - child.Velocity;
            // The matcher is shared across refinements in this run, so its pairs are cleared
            // first.
            _matcher.Reset();
            for (int step = 0; step < MaxMatchSteps; step++)
            {
                if (!EjectionSolver.TrySolve(_request.OriginBody.Mu, _request.OriginBody.SoiRadius,
                                             craft.Position, now, wanted,
                                             _request.Craft.Prograde, out var ejection))
                    return false;
                // The escape has to leave before the arrival; the negated test also rejects a NaN
                // exit time.
                if (!(ejection.ExitTime < candidate.ArrivalTime))
                    return false;
                child = _request.OriginTrack.StateAt(ejection.ExitTime);
                // The child is taken at the exit time and the exit position is relative to it, so
                // the sum is the leaving point in the parent's frame.
                var at = child.Position + ejection.ExitPosition;
                // The arc gets only the flight time left after the exit.
                if (!IzzoLambert.TrySolve(at, target.Position, candidate.ArrivalTime - ejection.ExitTime,
                                          _frameMu, _start.Prograde, out var arc))
                    return false;

                var need = arc.Departure - child.Velocity;
                var miss = need - wanted;
                if (miss.Length < MatchTolerance)
                {
                    // The burn shown becomes the one at the craft now onto the ejection, while the
                    // departure time and state move to the exit; the efficiency multiplies the
                    // delivery burn's by that of the step off the child's velocity.
                    BurnFigures.Burn(craft.Velocity, ejection.StartVelocity, out var deliveryBurn, out var deliveryDeltaV, out var deliveryEfficiency);
                    BurnFigures.Burn(child.Velocity, arc.Departure, out _, out _, out var exitEfficiency);
                    candidate.DepartureTime = ejection.ExitTime;
                    candidate.DeparturePosition = at;
                    candidate.DepartureVelocity = arc.Departure;
                    candidate.StartBurn = deliveryBurn;
                    candidate.StartDeltaV = deliveryDeltaV;
                    candidate.Ejection = ejection;
                    candidate.Refined = true;
                    FinishArrival(ref candidate, arc.Arrival, target.Velocity, deliveryEfficiency * exitEfficiency);
                    return true;
                }
                // Each request and the need it produced go to the matcher, whose estimate is the
                // next request; after 20 misses the refinement fails, which fails the plan.
                _matcher.Add(wanted, need);
                wanted = _matcher.Estimate();
            }
            return false;
        }

        /// <summary>
        /// Refines the scan's best and its neighbours, then extends any side whose refined
        /// cost still improves, since the refined best need not be the scan's.
        /// </summary>
        private bool TryRefineAround(ref int best)
        {
            // best − 1 and best + 1 exist because Run has already ruled out a best at either end.
            for (int i = best - 1; i <= best + 1; i++)
                if (!TryRefineAt(i))
                    return false;
            var center = Cost(best);
            // Neither refined neighbour is cheaper, so the scan's best stands.
            if (!(Cost(best - 1) < center) && !(Cost(best + 1) < center))
                return true;

            int low = best - 1, high = best + 1;
            if (Cost(best - 1) < center)
            {
                double previous = Cost(best - 1);
                // Walks toward earlier arrivals while the refined cost keeps falling; the first
                // rise is refined too and stays in the range.
                while (low > 0)
                {
                    low--;
                    if (!TryRefineAt(low))
                        return false;
                    double cost = Cost(low);
                    if (cost > previous)
                        break;
                    previous = cost;
                }
            }
            if (Cost(best + 1) < center)
            {
                double previous = Cost(best + 1);
                while (high < _candidates.Count - 1)
                {
                    high++;
                    if (!TryRefineAt(high))
                        return false;
                    double cost = Cost(high);
                    if (cost > previous)
                        break;
                    previous = cost;
                }
            }
            // Only the refined entries from low to high compete; unrefined ones outside are
            // ignored.
            best = LowestIndex(low, high);
            return true;
        }

        private bool TryRefineAt(int index)
        {
            var candidate = _candidates[index];
            // Candidate is a struct, so the list hands out a copy; it is written back only once
            // refined, and refining twice is skipped.
            if (candidate.Refined)
                return true;
            if (!TryRefine(ref candidate))
                return false;
            _candidates[index] = candidate;
            return true;
        }

        private double Cost(int index) => _candidates[index].Cost(Mode);

        private int LowestIndex(int from, int to)
        {
            int best = from;
            // Strictly lower, so a tie keeps the earlier arrival.
            for (int i = from + 1; i <= to; i++)
                if (Cost(i) < Cost(best))
                    best = i;
            return best;
        }

        /// <summary>
        /// Narrows around the best candidate with a bracket search, keeping the cheapest
        /// evaluation, until the cost spread or the bracket width is small enough and the
        /// burn's heading has settled.
        /// </summary>
        private bool TryNarrow(int best, bool refine, out Candidate chosen)
        {
            // The bracket is the best with its two neighbours, which exist because best is never
            // an end here.
            chosen = _candidates[best];
            var left = _candidates[best - 1];
            var right = _candidates[best + 1];
            if (!BracketMinimizer<Vec2D>.TryCreate(
                    left.ArrivalTime, left.Cost(Mode), left.StartBurn,
                    chosen.ArrivalTime, chosen.Cost(Mode), chosen.StartBurn,
                    right.ArrivalTime, right.Cost(Mode), right.StartBurn,
                    out var search))
                return false;
            // The settled width scales with the target: a period of 7,200,000 s gives 1,000 s.
            double tolerance = _request.Target.Period * WidthShareOfPeriod;
            for (int step = 0; step < MaxRefineSteps; step++)
            {
                if (!TryEvaluate(search.NextGuess(), out var middle))
                    return false;
                // Each guess is refined like the scan's entries so its cost is measured the same
                // way.
                if (refine && !TryRefine(ref middle))
                    return false;
                // Only a strictly cheaper evaluation replaces the choice, so the result is the
                // cheapest seen, not the bracket's middle.
                if (middle.Cost(Mode) < chosen.Cost(Mode))
                    chosen = middle;
                if (!search.Insert(middle.ArrivalTime, middle.Cost(Mode), middle.StartBurn))
                    return false;
                // Small spread or width alone is not enough; the burn's direction must also have
                // settled. No settlement in 50 steps fails the plan.
                if ((search.Spread < CostTolerance || search.Width < tolerance)
                    && HeadingSettled(search))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the bracket names a burn whose direction stopped moving: its outer burns'
        /// headings agree, or the middle burn is too small to have a heading.
        /// </summary>
        private static bool HeadingSettled(in BracketMinimizer<Vec2D> bracket)
        {
            // A squared length under 0.01 is a burn under 0.1 m/s.
            if (bracket.Middle.LengthSquared < NegligibleBurnSquared)
                return true;
            var left = bracket.Left;
            var right = bracket.Right;
            // Unsigned angle between the bracket's outer burns, compared with two degrees.
            return Math.Abs(Math.Atan2(left.Cross(right), left.Dot(right))) < HeadingTolerance;
        }

        /// <summary>The chosen candidate in the published shape.</summary>
        private bool TryPublish(in Candidate chosen, out ManualTransfer? transfer)
        {
            transfer = null;
            // The drawn path starts from the departure state at its own time, which is the exit
            // time when refined.
            if (!ConicTrack.TryFromState(chosen.DeparturePosition, chosen.DepartureVelocity, _frameMu,
                                         chosen.DepartureTime, out var path))
                return false;
            transfer = new ManualTransfer
            {
                Geometry = _request.Geometry,
                DepartureTime = _request.Now,
                ArrivalTime = chosen.ArrivalTime,
                BurnDeltaV = chosen.StartBurn,
                StartDeltaV = chosen.StartDeltaV,
                EndDeltaV = chosen.EndDeltaV,
                TotalDeltaV = chosen.TotalDeltaV,
                Efficiency = chosen.Efficiency,
                Transfer = path,
                Ejection = chosen.Refined ? chosen.Ejection : null,
                Exact = !_fromChild || chosen.Refined,
            };
            return true;
        }
    }
}
