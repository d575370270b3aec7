/*
 * Decides whether, and how far, parts dragged during EVA may move while each moving part or import
 * group keeps an outline inside a reach circle. Create sorts the moving parts into rules and turns
 * their collision polygons into outlines once. It also records whether the setup is consistent; if
 * it is not, every query fails. Reach is tested by moving the circle centre against the drag
 * (mirrored in X for mirrored rules) rather than moving the outlines. TryClamp and
 * TryClampPlacement first set which outlines each rule admits, then Project pulls the delta
 * inward, and TryLattice or Refine choose a quantised candidate that Stable confirms. The
 * admission flags are mutable per-instance state, so admitted-only checks depend on the most
 * recent clamp call.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using Vec2D = GarleZa.Core.Maths.Vec2D;
namespace GarleZa.Core.Sim;

/// <summary>
/// Keeps parts dragged during EVA within reach: after the drag (mirrored for mirrored parts),
/// each moved part or import group must keep some of its outline inside the reach circle.
/// Candidates are checked again after <see cref="PartPlacement"/> quantisation.
/// </summary>
public sealed class EvaDragReachConstraint
{
    /// <summary>
    /// Slack added to the radius before squaring, so an outline that just touches the circle edge
    /// still counts despite rounding.
    /// </summary>
    private const double Tolerance = 1e-6;
    /// <summary>
    /// Project aims this far inside the radius, so a result that quantisation nudges outward is
    /// still in reach.
    /// </summary>
    private const double BoundaryInsetMetres = 1e-4;
    /// <summary>
    /// One rule per moving part or per import group; a delta is in reach only if every rule has an
    /// outline in reach.
    /// </summary>
    private readonly Rule[] _rules;
    /// <summary>
    /// Turns world deltas into the frame in which rule motion is applied; TurnInverse maps back.
    /// </summary>
    private readonly FramePose _axes;
    /// <summary>
    /// False when Create found an inconsistent setup; Within then rejects everything.
    /// </summary>
    private readonly bool _valid;

    private EvaDragReachConstraint(Rule[] rules, FramePose axes, bool valid)
    {
        _rules = rules;
        _axes = axes;
        _valid = valid;
    }

    /// <summary>
    /// Validity is lost when nothing moves, a moving id has no part on the blueprint, a group
    /// member still on the blueprint stays behind, a rule mixes mirror senses, any vertex is not
    /// finite, or a rule ends with no outline of three or more vertices.
    /// </summary>
    public static EvaDragReachConstraint Create(
        GridBlueprint blueprint,
        IReadOnlySet<string> movingPartIds,
        IReadOnlySet<string> mirroredPartIds,
        FramePose movementAxes,
        EvaImportGroups? imports = null)
    {
        List<(bool Mirror, List<Outline> Polygons)> ruleBuilders = new();
        Dictionary<(string Key, bool Imported), int> ruleIndices = new();
        bool valid = movingPartIds.Count > 0;
        (double centreX, double centreY) =
            GridBlueprintPhysics.Of(blueprint).BboxCentre;
        // Collision vertices are offset by the blueprint's bounding-box centre before each part
        // pose is applied.
        Vec2D movementOrigin = new(centreX, centreY);
        Dictionary<string, int> partRule = new(StringComparer.Ordinal);
        foreach (GridPart part in blueprint.Parts)
        {
            if (!movingPartIds.Contains(part.InstanceId)) continue;
            // A null mirrored set counts as no mirrored parts.
            bool mirror = mirroredPartIds?.Contains(part.InstanceId) == true;
            EvaImportGroups.Group? importGroup = null;
            if (imports != null && imports.TryGroup(part.InstanceId, out EvaImportGroups.Group found))
            {
                importGroup = found;
            }
            (string key, bool imported) ruleKey = (importGroup?.Id ?? part.InstanceId, importGroup != null);
            if (!ruleIndices.TryGetValue(ruleKey, out int rule))
            {
                rule = ruleBuilders.Count;
                ruleIndices.Add(ruleKey, rule);
                // The first part seen sets the rule's mirror sense; later members must match it.
                ruleBuilders.Add((mirror, new List<Outline>()));
                if (importGroup != null)
                {
                    foreach (string memberId in importGroup.PartIds)
                    {
                        // Every member of an import group still on the blueprint must move with it.
                        if (blueprint.ByInstanceId(memberId) == null || movingPartIds.Contains(memberId)) continue;
                        valid = false;
                    }
                }
            }
            else if (ruleBuilders[rule].Mirror != mirror)
            {
                // All members of one rule must share the same mirror sense.
                valid = false;
            }
            partRule.Add(part.InstanceId, rule);
        }
        foreach (string movingPartId in movingPartIds)
        {
            if (!partRule.ContainsKey(movingPartId)) valid = false;
        }
        foreach (BlueprintCollisionGeometry.LocalPolygon localPolygon in
            BlueprintCollisionGeometry.StaticPolygons(blueprint))
        {
            // Polygons of parts that are not moving are skipped.
            if (!partRule.TryGetValue(localPolygon.PartInstanceId, out int rule)) continue;
            FramePose pose = blueprint.PoseOf(blueprint.ByInstanceId(localPolygon.PartInstanceId)!);
            Vec2D[] vertices = new Vec2D[localPolygon.Vertices.Count];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = pose.Apply(localPolygon.Vertices[i] + movementOrigin);
                valid &= Finite(vertices[i]);
            }
            // Polygons with fewer than three vertices are dropped, though their vertices were
            // still checked for finiteness.
            if (vertices.Length >= 3) ruleBuilders[rule].Polygons.Add(new Outline(vertices));
        }
        Rule[] rules = new Rule[ruleBuilders.Count];
        for (int i = 0; i < rules.Length; i++)
        {
            rules[i] = new Rule(ruleBuilders[i].Mirror, ruleBuilders[i].Polygons.ToArray());
            valid &= rules[i].Polygons.Length > 0;
        }
        return new EvaDragReachConstraint(rules, movementAxes, valid && rules.Length > 0);
    }

    public bool Contains(Vec2D delta, Vec2D centre, double radius) =>
        Within(delta, centre, radius, admittedOnly: false);

    /// <summary>
    /// Every rule needs some outline whose squared distance to the shifted centre is at most
    /// (radius + Tolerance)². Example: radius 2 gives a limit of about 4.000008; a local delta (1,
    /// 0) moves an unmirrored rule's query to centre − (1, 0) and a mirrored one's to centre + (1,
    /// 0). With admittedOnly false, every outline is considered.
    /// </summary>
    private bool Within(Vec2D delta, Vec2D centre, double radius, bool admittedOnly)
    {
        if (!_valid || !Finite(delta) || !Finite(centre) || !double.IsFinite(radius) || radius < 0d)
        {
            return false;
        }
        double limit = (radius + Tolerance) * (radius + Tolerance);
        Vec2D movementLocal = _axes.Turn(delta);
        if (!Finite(movementLocal)) return false;
        foreach (Rule rule in _rules)
        {
            // The reach centre seen from the rule's outlines after the drag.
            Vec2D profileQuery = centre - rule.Motion(movementLocal);
            // Passing the limit as the stop value ends the search at the first outline in reach;
            // the extra comparison catches a search that finished with only farther outlines.
            if (!rule.Nearest(profileQuery, limit, out _, out double distanceSquared, admittedOnly) || distanceSquared > limit) return false;
        }
        return true;
    }

    /// <summary>
    /// Clamps <paramref name="desiredDelta"/> so the dragged parts stay within reach. With a
    /// positive <paramref name="step"/> a projected result is snapped to the lattice around
    /// <paramref name="latticeOrigin"/>; otherwise an unstable projection is refined towards the
    /// last safe delta, which is also the fallback.
    /// </summary>
    public bool TryClamp(Vec2D desiredDelta, Vec2D lastValidDelta, Vec2D circleCentre, double radius,
        out Vec2D clamped, double step = 0d, Vec2D latticeOrigin = default)
    {
        // Each early failure returns the last valid delta unchanged; once past these checks the
        // method always returns true.
        clamped = lastValidDelta;
        // The zero delta must be in reach, so a circle that already misses the parts refuses
        // clamping; this call also checks the centre and radius.
        if (!Finite(desiredDelta) || !Finite(lastValidDelta) || !Finite(latticeOrigin) ||
            !double.IsFinite(step) || step < 0d ||
            !Contains(Vec2D.Zero, circleCentre, radius))
        {
            return false;
        }
        // The fallback is the last valid delta if still in reach, else zero. It is then quantised
        // and kept only if the quantised value and its round trip through the movement axes both
        // stay in reach.
        Vec2D safe = Contains(lastValidDelta, circleCentre, radius) ? lastValidDelta : Vec2D.Zero;
        Vec2D serialisedSafe = Quantize(safe);
        safe = Contains(serialisedSafe, circleCentre, radius) &&
               Contains(_axes.TurnInverse(Quantize(_axes.Turn(serialisedSafe))), circleCentre, radius)
            ? serialisedSafe
            : Vec2D.Zero;
        // Admit only the outlines within reach at the safe delta.
        foreach (Rule rule in _rules)
        {
            // Outlines admitted here bound every admitted-only check in the rest of this call.
            rule.Prepare(circleCentre - rule.Motion(_axes.Turn(safe)), radius + Tolerance);
        }
        Vec2D projected;
        // The success flag is ignored; whatever candidate Project last reached is tested by the
        // steps below.
        Project(desiredDelta, circleCentre, radius, out projected);
        // Only a delta that projection changed is snapped; an unchanged desired delta goes on to
        // the stability test.
        if (step > 0d && !projected.Equals(desiredDelta))
        {
            if (TryLattice(projected, desiredDelta, circleCentre, radius, step, latticeOrigin, out clamped)) return true;
            if (TryLattice(safe, desiredDelta, circleCentre, radius, step, latticeOrigin, out clamped)) return true;
            // No stable lattice point lies near either delta, so keep the safe delta.
            clamped = safe;
            return true;
        }
        if (Stable(projected, circleCentre, radius, out Vec2D stable))
        {
            // An unchanged desired delta is returned unquantised; a projected one is replaced by
            // its quantised form.
            clamped = projected.Equals(desiredDelta) ? desiredDelta : stable;
            return true;
        }
        // Otherwise bisect between the safe delta and the projection.
        return Refine(safe, projected, circleCentre, radius, out clamped);
    }

    /// <summary>
    /// Clamps <paramref name="desiredDelta"/> into reach for a placement, considering every
    /// outline; fails when no stable candidate is found.
    /// </summary>
    public bool TryClampPlacement(Vec2D desiredDelta, Vec2D circleCentre, double radius,
        out Vec2D clamped, double step = 0d, Vec2D latticeOrigin = default)
    {
        // There is no fallback delta here: any failed step returns false with clamped left at
        // default.
        clamped = default;
        if (!_valid || !Finite(desiredDelta) || !Finite(circleCentre) || !Finite(latticeOrigin) ||
            !double.IsFinite(radius) || radius < 0d || !double.IsFinite(step) || step < 0d)
        {
            return false;
        }
        // Every outline counts, since a placement has no earlier safe position to restrict them.
        foreach (Rule rule in _rules) rule.AdmitAll();
        if (!Project(desiredDelta, circleCentre, radius, out Vec2D projected))
        {
            return false;
        }
        if (step > 0d && !projected.Equals(desiredDelta))
        {
            return TryLattice(projected, desiredDelta, circleCentre, radius, step, latticeOrigin, out clamped);
        }
        if (!Stable(projected, circleCentre, radius, out Vec2D stable))
        {
            return false;
        }
        clamped = projected.Equals(desiredDelta) ? desiredDelta : stable;
        return true;
    }

    /// <summary>
    /// On success the candidate is either the untouched desired delta or a quantised stable delta.
    /// Each pass moves the candidate rule by rule, just enough to bring that rule's nearest
    /// admitted point to the inset radius. A later rule's move can push an earlier one out again,
    /// so up to 16 passes run, with a stability check after each. It fails when a rule has no
    /// admitted outline, a distance is unusable, or the passes do not settle.
    /// </summary>
    private bool Project(Vec2D desiredDelta, Vec2D circleCentre, double radius, out Vec2D candidate)
    {
        candidate = desiredDelta;
        if (Within(desiredDelta, circleCentre, radius, admittedOnly: true) &&
            Stable(desiredDelta, circleCentre, radius, out Vec2D already))
        {
            return true;
        }
        double targetRadius = Math.Max(0d, radius - BoundaryInsetMetres);
        for (int iteration = 0; iteration < 16; iteration++)
        {
            foreach (Rule rule in _rules)
            {
                Vec2D query = circleCentre - rule.Motion(_axes.Turn(candidate));
                // A stop value of −1 prevents early exit except when the query lies inside an
                // outline.
                if (!rule.Nearest(query, -1d, out Vec2D nearest, out double distanceSquared, true))
                {
                    return false;
                }
                if (distanceSquared <= targetRadius * targetRadius) continue;
                double distance = Math.Sqrt(distanceSquared);
                if (!(distance > 0d) || !double.IsFinite(distance)) return false;
                // Pull the outline just inside the inset reach circle.
                Vec2D oldPivotMovement = (query - nearest) * (1d - targetRadius / distance);
                // Motion is its own inverse, so applying it again and turning back gives the world
                // delta that produces that shift.
                candidate += _axes.TurnInverse(rule.Motion(oldPivotMovement));
            }
            if (Stable(candidate, circleCentre, radius, out Vec2D stable))
            {
                candidate = stable;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Searches the 9 × 9 block of lattice points centred on the lattice point nearest projected,
    /// ring by ring, and keeps the stable point closest to projected, breaking near-ties (within
    /// 1e-12) by closeness to desired. A ring-2 point can be nearer than a ring-1 corner, so every
    /// ring is scanned. Example: step 0.5, origin (0, 0), projected (1.2, −0.3) give indices
    /// round(2.4) = 2 and round(−0.6) = −1, so ring 0 is (1.0, −0.5).
    /// </summary>
    private bool TryLattice(Vec2D projected, Vec2D desired, Vec2D centre, double radius, double step,
        Vec2D origin, out Vec2D result)
    {
        result = default;
        double baseX = Math.Round((projected.X - origin.X) / step);
        double baseY = Math.Round((projected.Y - origin.Y) / step);
        if (!double.IsFinite(baseX) || !double.IsFinite(baseY)) return false;
        double best = double.PositiveInfinity;
        double bestDesired = double.PositiveInfinity;
        for (int ring = 0; ring <= 4; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            for (int dy = -ring; dy <= ring; dy++)
            {
                // Skips inner points that a smaller ring has already visited.
                if (ring > 0 && Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue;
                Vec2D candidate = new(origin.X + (baseX + dx) * step, origin.Y + (baseY + dy) * step);
                double projectedDistance = (candidate - projected).LengthSquared;
                double candidateDesired = (candidate - desired).LengthSquared;
                // Pruned before the costly stability test.
                if (projectedDistance > best + 1e-12) continue;
                if (Math.Abs(projectedDistance - best) <= 1e-12 && candidateDesired >= bestDesired) continue;
                if (Stable(candidate, centre, radius, out Vec2D stable))
                {
                    result = stable;
                    best = projectedDistance;
                    bestDesired = candidateDesired;
                }
            }
        }
        // Best stays infinite when no lattice point was stable.
        return double.IsFinite(best);
    }

    /// <summary>
    /// Bisects the fraction along safe → candidate 40 times and keeps the last stable point; if
    /// none was stable, it returns safe as passed in. It always returns true.
    /// </summary>
    private bool Refine(Vec2D safe, Vec2D candidate, Vec2D circleCentre, double radius, out Vec2D clamped)
    {
        Vec2D low = safe;
        double lowT = 0d;
        double highT = 1d;
        for (int iteration = 0; iteration < 40; iteration++)
        {
            double middle = (lowT + highT) * 0.5;
            Vec2D point = safe + (candidate - safe) * middle;
            if (Stable(point, circleCentre, radius, out Vec2D stable))
            {
                lowT = middle;
                low = stable;
            }
            else highT = middle;
        }
        clamped = low;
        return true;
    }

    private static bool Finite(Vec2D point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    private static Vec2D Quantize(Vec2D point) =>
        new(PartPlacement.Quantize(point.X), PartPlacement.Quantize(point.Y));

    /// <summary>
    /// Requires three readings to be in reach using admitted outlines: the quantised world delta,
    /// that value quantised again in movement axes and turned back, and the original point
    /// quantised in movement axes and turned back. A passing candidate stays in reach whether it is
    /// rounded in world axes or in movement axes.
    /// </summary>
    private bool Stable(Vec2D point, Vec2D centre, double radius, out Vec2D rounded)
    {
        rounded = Quantize(point);
        return Within(rounded, centre, radius, admittedOnly: true) &&
               Within(_axes.TurnInverse(Quantize(_axes.Turn(rounded))), centre, radius, admittedOnly: true) &&
               Within(_axes.TurnInverse(Quantize(_axes.Turn(point))), centre, radius, admittedOnly: true);
    }

    /// <summary>A convex contour with its axis-aligned bounds.</summary>
    private readonly struct Outline
    {
        public readonly Vec2D[] Vertices;
        private readonly double _minX, _minY, _maxX, _maxY;

        public Outline(Vec2D[] vertices)
        {
            Vertices = vertices;
            _minX = _minY = double.PositiveInfinity;
            _maxX = _maxY = double.NegativeInfinity;
            foreach (Vec2D vertex in vertices)
            {
                _minX = Math.Min(_minX, vertex.X);
                _maxX = Math.Max(_maxX, vertex.X);
                _minY = Math.Min(_minY, vertex.Y);
                _maxY = Math.Max(_maxY, vertex.Y);
            }
        }

        /// <summary>
        /// Squared distance to the bounding box. It is zero inside the box and never exceeds the
        /// distance to the contour, so it can rule outlines out cheaply.
        /// </summary>
        public double LowerBoundSquared(Vec2D point)
        {
            double dx = Math.Max(0d, Math.Max(_minX - point.X, point.X - _maxX));
            double dy = Math.Max(0d, Math.Max(_minY - point.Y, point.Y - _maxY));
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Squared distance from <paramref name="point"/> to the contour, zero when the point is
        /// inside; <paramref name="nearest"/> receives the closest edge point, or the point itself.
        /// </summary>
        public double Nearest(Vec2D point, out Vec2D nearest)
        {
            nearest = default;
            // A point on the same side of every edge, or on an edge, lies inside the convex
            // contour; tracking both sides accepts either winding order.
            bool allLeft = true;
            bool allRight = true;
            double best = double.PositiveInfinity;
            for (int i = 0; i < Vertices.Length; i++)
            {
                Vec2D start = Vertices[i];
                Vec2D edge = Vertices[(i + 1) % Vertices.Length] - start;
                Vec2D offset = point - start;
                double cross = edge.X * offset.Y - edge.Y * offset.X;
                if (cross < 0d) allLeft = false;
                if (cross > 0d) allRight = false;
                // A degenerate edge (length² ≤ 1e-18) is measured from its start vertex to avoid
                // dividing by almost zero.
                double t = edge.LengthSquared <= 1e-18
                    ? 0d
                    : Math.Clamp((offset.X * edge.X + offset.Y * edge.Y) / edge.LengthSquared, 0d, 1d);
                Vec2D onEdge = start + edge * t;
                double distance = (point - onEdge).LengthSquared;
                if (distance < best)
                {
                    best = distance;
                    nearest = onEdge;
                }
            }
            if (allLeft || allRight)
            {
                nearest = point;
                return 0d;
            }
            return best;
        }
    }

    /// <summary>
    /// Holds one part's or import group's outlines, its mirror sense and per-outline admission
    /// flags; the flags start all false until Prepare or AdmitAll sets them.
    /// </summary>
    private sealed class Rule
    {
        private readonly bool _mirror;
        public readonly Outline[] Polygons;
        private readonly bool[] _admitted;

        public Rule(bool mirrored, Outline[] polygons)
        {
            _mirror = mirrored;
            Polygons = polygons;
            _admitted = new bool[polygons.Length];
        }

        public void AdmitAll() => Array.Fill(_admitted, true);

        /// <summary>
        /// Negates X for mirrored rules; applying it twice gives back the original vector.
        /// </summary>
        public Vec2D Motion(Vec2D vector) =>
            _mirror ? new Vec2D(-vector.X, vector.Y) : vector;

        public void Prepare(Vec2D previousQuery, double radius)
        {
            // A lone outline is always admitted, even when it is out of reach at the previous
            // position.
            if (Polygons.Length == 1)
            {
                _admitted[0] = true;
                return;
            }
            for (int i = 0; i < Polygons.Length; i++)
            {
                // The box test runs first so the exact distance is computed only for outlines that
                // might be in reach.
                _admitted[i] = Polygons[i].LowerBoundSquared(previousQuery) <= radius * radius &&
                    Polygons[i].Nearest(previousQuery, out _) <= radius * radius;
            }
        }

        /// <summary>
        /// Returns the closest outline considered; returns false for a non-finite point or when no
        /// outline was considered.
        /// </summary>
        public bool Nearest(Vec2D point, double stopSquared, out Vec2D nearest, out double bestSquared,
            bool admittedOnly = false)
        {
            nearest = default;
            bestSquared = double.PositiveInfinity;
            if (!Finite(point)) return false;
            for (int i = 0; i < Polygons.Length; i++)
            {
                if (admittedOnly && !_admitted[i]) continue;
                Outline polygon = Polygons[i];
                // An outline whose box is already farther than the best found cannot win.
                if (polygon.LowerBoundSquared(point) > bestSquared) continue;
                double candidate;
                Vec2D candidatePoint;
                candidate = polygon.Nearest(point, out candidatePoint);
                if (candidate < bestSquared)
                {
                    bestSquared = candidate;
                    nearest = candidatePoint;
                }
                // Stops at an outline containing the point or once the best is within stopSquared.
                if (candidate == 0d || bestSquared <= stopSquared) return true;
            }
            return double.IsFinite(bestSquared);
        }
    }
}
