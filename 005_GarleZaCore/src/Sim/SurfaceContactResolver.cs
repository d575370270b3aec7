using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class SurfaceContactResolver
{
    // Radius of a structure's base vertex within its culture-specific skin without building the
    // structure, and keyed on the body's contact revision: a carve (or a skin re-roll) moves the
    // ground those radii came from. The footprint reach bound and the structure contact probe both
    // hit this on every frame a vessel is in a civilised system.
    private static double StructureBaseRadius(CelestialBody body, StructureDef def)
    {
        // The cache is cleared before its stamps are updated, so no radius computed against an
        // older terrain or catalog generation survives.
        var cache = StructureAnchors.GetValue(body, _ => new StructureAnchorCache());
        if (cache.TerrainVersion != body.TerrainVersion
            || cache.CatalogGeneration != PartCatalog.Generation)
        {
            cache.Radii.Clear();
            cache.TerrainVersion = body.TerrainVersion;
            cache.CatalogGeneration = PartCatalog.Generation;
        }
        if (cache.Radii.TryGetValue(def, out var cached)) return cached;
        // This is the surface radius under the structure plus its offset. A 1000 m surface with a
        // 2 m offset gives 1002.
        var radius = body.SurfaceRadiusAt(def.Angle) + def.TerrainOffsetMetres;
        // The lookup just above missed, so the key is not yet present for this call.
        cache.Radii.Add(def, radius);
        return radius;
    }

    private const double VertexCeilingMarginMetres = 1e-6;

    // How far the shared structure ceiling may run below the land a grounded step was resolved to.
    // The target lags the ship a frame, and pressure is released as it climbs, so only
    // overshoot-scale slack is accepted.
    private const double VertexCeilingRefreshMetres = 0.25;

    // A ceiling is only consulted for steps that carry the vessel close to its tightest point.
    // Anything airborne gets the answer 'the structure has no vertices under this footprint' for the
    // price of a map lookup instead of a ceiling fetch per step.
    private const double VertexCeilingMaxReachMetres = 4.0;

    private const double ToppleProbeReuseDisplacementMetres = 0.015;

    // Spacing of the boundary points sampled along a nearby material silhouette. Two centimetres is
    // well inside the carried terrain's own discretisation, so no silhouette is skipped and the
    // ground impulse's lever arms are only ever that close to the true contact point.
    private const double FaceProbeSpacingMetres = 0.02;
    /// <summary>
    /// At 0.02 m spacing, 512 samples cover 10.24 m of silhouette.
    /// </summary>
    private const int FaceProbeMaxSamples = 512;

    // The length scale contact constants are tuned for: roughly a Demo-rocket. Half a metre is the
    // smallest contact the tuning was done against (see Docs/FromScaleStrengthening.md).
    internal const double FullScaleContactRadiusMetres = 0.5;

    public static Action<string>? DebugRest;
    public static Action<string>? DebugRestVessel;

    private const double SupportContactBandMetres = 0.02;
    private const double BuriedFloorMarginMetres = 2.0;
    private const double StaticHoldMaxSlopeTan = 0.6;
    private const double StaticHoldMaxTangentSpeed = 2.0;
    private const double WheeledScrapeMaxClosingSpeed = 6.0;
    private const double RestLinearSpeed = 0.25;
    private const double SurfaceSeparationSlopMetres = 0.01;
    private const double SupportVertexEpsilonMetres = 0.03;
    private const double MinimumColliderSupportHalfWidthMetres = 0.03;
    private const double ColliderSupportStabilityMarginMetres = 0.03;
    private const double MaterialContactHeadroomMetres = 2.0;
    private const double GroundRestitution = 0.02;
    internal const double GroundFriction = 0.9;
    private const double SupportNormalBaselineMetres = 0.1;
    private const double FrictionLimitTolerance = 1e-6;
    private const double GroundRestingGripAcceleration = 14.4;
    private const double DebrisGroundRestitution = 0.08;
    private const double DebrisGroundFriction = 0.25;
    private const double DebrisGroundFrictionFallbackDeltaV = 0.08;
    private const double MaxToppleAngularAccel = 8.0;
    private const double ContactAngularDampingPerSecond = 2.5;
    private const int BaseSettleIterations = 12;
    private const int ChatterReversals = 3;
    private const int CaveWallBisectIterations = 14;

    [ThreadStatic]
    private static List<Vec2D>? _freeSpaceCandidateScratch;

    private const double MaterialSupportMaxDownwardNormal = 0.5;
    private const double SurfaceNormalMaterialReachMetres = 4.0;

    // Tiny craft break contact into short probe runs, and millimetre-scale solver slop is large on
    // their centimetre-scale motion. Growing both constants with the vessel's size below
    // `FullScaleContactRadiusMetres` — and nothing above it — keeps the weakest kind specifically
    // stable as it shrinks, while every craft one-half-metre scale and up gets the exact constants
    // it did before this existed. The separation slack was 2 mm before, which at the bottom of the
    // scale range was most of a metre's worth of creep; the friction band had the same shape.
    internal static double ContactLengthScale(double boundingRadius) =>
        boundingRadius >= FullScaleContactRadiusMetres
            ? 1.0
            : Math.Max(boundingRadius, 1e-4) / FullScaleContactRadiusMetres;

    /// <summary>
    /// A 0.1 m bounding radius gives a scale of 0.2. Anything at or above
    /// FullScaleContactRadiusMetres gives 1, and radius 0 is floored to 1e-4, giving 2e-4.
    /// </summary>
    internal static double ContactLengthScale(Vessel vessel) =>
        ContactLengthScale(VesselCollisionGeometry.BoundingRadius(vessel));

    // Speed of whole-craft lateral drift caused by gravity once every contact's normal force is
    // accounted for. This is what lets a held rover keep moving downhill without losing the latch
    // that prevents a parked wheeled craft from vibrating forever.
    internal static double UnheldSlideAcceleration(WorldState world, Vessel vessel)
    {
        var position = vessel.State.Position;
        var radial = position.Length;
        // A zero radial would divide by zero below. Without gravity nothing drives a slide.
        if (radial <= 1e-6 || world.NoGravityFor(vessel)) return 0.0;

        var body = vessel.PrimaryBody;
        var theta = Math.Atan2(position.Y, position.X);
        if (CarvedGroundWithin(vessel, VesselCollisionGeometry.BoundingRadius(vessel)))
            return 0.0;
        if (body.HasFreeSpaceBesidesDigs
            && radial < body.Radius + body.Terrain.HeightAt(theta, 0.0))
        {
            return 0.0;
        }

        // A structure owns this contact even while terrain and water are also in reach: settlements
        // are centred on their own pads, but their slopes, and steep shores under them, are the
        // same physical surface the vessel his. Mirrors `Resolve`'s contact dispatch exactly, so
        // coasting off a settlement's outlying roof is no longer the one surface the shared
        // "magnet" test is blind to.
        var normal = StructureSurfaceAt(world, vessel, theta)?.Normal
                     ?? SurfaceNormalAt(body, position, 0.0);
        normal = normal.Normalized();
        var normalUp = normal.Dot(position) / radial;
        // A normal facing sideways or downward is not something the vessel can slide along.
        if (normalUp <= 0.0) return 0.0;

        // This is sin(slope) minus friction times cos(slope), so it turns positive only where the
        // slope's tangent exceeds GroundFriction (about 42 degrees). With normalUp 0.6 it gives
        // 0.8 - 0.9 * 0.6 = 0.26. Dividing by radial squared scales it by the gravity magnitude mu
        // / r², so at 9.81 m/s² that slope slides at about 2.55 m/s².
        double tangentLimit = Math.Sqrt(Math.Max(
            0.0,
            1.0 - normalUp * normalUp)) - GroundFriction * normalUp;
        if (tangentLimit <= 1e-6) return 0.0;
        if (SupportSetHolds(world, vessel)) return 0.0;

        // The gravitational parameter is fetched only after every early exit.
        double mu = world.EffectiveMu(body);
        return tangentLimit * mu / (radial * radial);
    }

    // Every *resting* judgement on this vessel is made about the seats it is actually sitting on
    // (`SeatingApplies`), not about the extreme point of the footprint.
    //
    // For a vessel whose envelope is its own (`!SeatingApplies`) the seat *is* the centre of mass
    // and that point never seats it, so each judgement below reduces exactly to the answer it
    // always gave, without the envelope sweep.
    //
    // Hull-seated: `ToppleOffset` scans the whole extremal front and so instantiates the colliders
    // of a profile hull on every slide through this loop. The seat is within a fraction of a
    // centimetre of the COM, which is far smaller than any margin these judgements tolerate or the
    // terrain can resolve, so the full scan only ran when the overlap or the torque offset was
    // large. It runs in the rare case it can change the answer, and it also runs when no cached
    // overlap depth answers these judgements: callers may have a material field without the
    // immutable carve accumulator.
    private static bool SupportSetHolds(
        WorldState world, Vessel vessel)
    {
        if (!SeatingApplies(vessel)) return false;

        var state = vessel.State;
        var radius = VesselCollisionGeometry.BoundingRadius(vessel);
        var work = vessel.SurfaceContactWork;
        Vec2D toppleOffset;
        // The stored topple probe is reused only when the angle and the joint pose version match
        // exactly. The probe is then shifted by the vessel's translation since it was taken. Once
        // that drift exceeds the bounding radius the probe is taken again.
        if (work != null
            && work.HasToppleProbe
            && work.ToppleProbeAngle == state.Angle
            && work.ToppleProbePoseVersion == state.JointAngle.Version)
        {
            toppleOffset = state.Position - work.ToppleProbePosition;
            if (toppleOffset.LengthSquared > radius * radius)
            {
                ToppleOffset(world, vessel, out toppleOffset, out _, out _, out _, true);
            }
        }
        else
        {
            ToppleOffset(
                world,
                vessel,
                out toppleOffset,
                out _,
                out _,
                out _,
                true);
        }

        // The workspace is read again after the probe instead of reusing the earlier reference,
        // which may have been null before the probe ran.
        work = vessel.SurfaceContactWork;
        if (work == null || !work.ToppleHasSupport) return false;

        var position = state.Position;
        var radial = position.Length;
        if (radial <= 1e-6) return false;

        var up = position / radial;
        var shift = position - work.ToppleProbePosition;
        var lowOffset = work.ToppleSupportLow + shift;
        var highOffset = work.ToppleSupportHigh + shift;
        var lowLean = SupportLean(world, vessel, lowOffset, up);
        var highLean = SupportLean(world, vessel, highOffset, up);
        // atan(0.9) is about 0.733 rad (42 degrees). The extra 1e-6 keeps a support sitting
        // exactly on the friction angle inside the limit.
        var tippingLimit = Math.Atan(GroundFriction) + 1e-6;
        // When both supports lean past the limit in the same direction, no part of the footprint
        // can hold the craft.
        if ((lowLean > tippingLimit && highLean > tippingLimit)
            || (lowLean < -tippingLimit && highLean < -tippingLimit))
        {
            return false;
        }
        // When the low support leans at least as far as the high one, the pair holds without
        // consulting the centre of mass. Otherwise only the lean under the centre of mass decides.
        if (lowLean >= highLean) return true;

        var center = position
                     + VesselCollisionGeometry.BodyLocalToWorld(
                         VesselCollisionGeometry.CentreOfMassBodyLocal(vessel),
                         state.Angle);
        return Math.Abs(SupportLean(world, vessel, center, up)) <= tippingLimit;
    }

    private static double SupportLean(
        WorldState world,
        Vessel vessel,
        Vec2D point,
        Vec2D up)
    {
        var theta = Math.Atan2(point.Y, point.X);
        var normal = StructureSurfaceAt(world, vessel, theta)?.Normal
                     ?? SurfaceNormalAt(
                         vessel.PrimaryBody,
                         point,
                         SupportNormalBaselineMetres * ContactLengthScale(vessel));
        normal = normal.Normalized();
        // This is the signed angle from up to the surface normal, in (-π, π]. Its sign gives the
        // side the surface tips toward.
        return Math.Atan2(up.Cross(normal), up.Dot(normal));
    }

    internal static bool FrictionHolds(Vessel vessel, Vec2D normal, double friction)
    {
        var radial = vessel.State.Position.Length;
        if (radial <= 1e-6) return true;

        var normalUp = normal.Dot(vessel.State.Position) / radial;
        // `&&` binds tighter than `||`, so both branches require an upward-facing normal. The
        // first branch is tan² ≤ friction², and the second accepts a margin of
        // FrictionLimitTolerance. With normalUp 0.8 the test is 0.6 ≤ 0.72, which holds.
        return normalUp > 0.0
               && 1.0 - normalUp * normalUp <= friction * friction * normalUp * normalUp
               || normalUp > 0.0
               && Math.Sqrt(1.0 - normalUp * normalUp) - friction * normalUp
                   <= FrictionLimitTolerance;
    }

    // Most hulls are convex polygons whose corner rounding recreates all of their contactable
    // faces. A few interval ships in shipped climate maps and many sideloaded interval ships are
    // concave column vessels that never compare with one straight segment. These thresholds add
    // only the far-side vertices that reach within one face diagonal of the original extremal pair,
    // and then compare every contactor pair those vertices own. The wider diagonal band matters for
    // a compact ship whose offset lateral span is hidden behind a pair of rounded top corners. The
    // limit lets `Resolve` keep the full brute-force contract for any very large compact profile.
    private const double HullRefineBandMetres = 6.0;

    // How close to the surface the stability probe measures. A couple of centimetres past
    // the contact is where settling would carry any contactor still sinking, and is well
    // inside the corner rounding this resolver justifies instability with.
    private const double StabilityGroundBandMetres = 0.06;

    // The seat clears the ground on any topple at least this slow: at 0.06 rad/s a seat on a
    // 2 m radius pivot is already out before a player could react.
    public const double GlacialToppleTimescaleSeconds = 30.0;

    private const double TerrainPropMinLeverMetres = 0.24;

    // A player's own stick gives the vessel this much normal speed once it has put its weight
    // on the prop: enough to pass the approach test below, while leaving the seated state its
    // ninety-degree angular deadzone as the only thing that vibrates.
    private const double TerrainPropMinApproach = 0.2;

    private const double SeatToleranceRadians = 0.003490658503988659;

    // Ground support below this height above the contact cannot seat a vessel, even on a
    // high-friction plane whose lean threatens its seat: those configurations are limited by
    // the edge torque their own normal impulse returns, and are the physically settling
    // resting states of contacts too short to hold a full craft.
    private const double SeatMinComHeightMetres = 0.02;

    // The same argument moves a centimetre outward: lean on a contact that is only that far
    // from the pivot is limited by the restoring torque the rest normal's own offset returns,
    // rather than by the support's side — so below this lever it cannot seat anything either.
    private const double SeatMinLeverMetres = 0.05;

    // A vessel this far from its surface is not resting,
    // wherever its measured lean may wander: the base pad is a millimetre long on a centimetre
    // model, so a standing craft's lean never provably reaches zero and its seat would otherwise
    // hop between the nodes that pad visits each step — renormalising the angle by a whole turn
    // or zeroing the spin of a craft still rising away each time. Valid above ~7 km on Earth and
    // ~2 km on the Moon (both the scheme's inner-surface floor); a turning craft still carrying
    // its speed is given to free flight as soon as it leaves the surface.
    private const double AirborneToppleClearanceMetres = 60.0;

    // How much emptier than the loaded cargo a ship may be and still level — the edge-of-map
    // breakout reading level at every sample while it sat visibly leaning.
    // Steeper support contacts are still resolved normally: a slope may vectorise ballistic motion or
    // sit arbitrarily close to its static critical angle. What changes
    // below is that a support line holding the vessel can never be torqued out from under it.
    private const double EdgeSupportHalfWidthMetres = 0.25;

    // `EdgeSupportHalfWidthMetres` bounds where the *rest* normal's lean torque would push a
    // wheel contact to lower it, so on a ship narrower than ~2 m it blessed every static
    // wheel contact as stable — which the vertex reach floor already declined to do anywhere
    // narrow, scaling the strip to the skin's *maximum* contact reach (0.98 m on Earth's
    // multi-cost skin at its inclination extreme, ~0.5 m on the Moon) and so judging
    // ordinary parked balloon tyres unstable while taking the floor denial's word for
    // open-footprint vessels. The strip is now the ship's own: a resting ship's real
    // support is its wheels' patch sizes and spread, and off any surface a ship further
    // than its own width from support has no business being treated as footed.
    // Below this fraction of `EdgeSupportHalfWidthMetres` the footprint placements seating checks
    // probe (`Ship.AtPosition`) shrink with the support strip instead of keeping the
    // wide craft's quarter metre: without it a rim the support check had already admitted
    // was re-refused one probe later — the same gate at a narrower extent — leaving a
    // 25 kg cage rolling off its own height and shattering where any prop-sized craft
    // seated.
    private const double NarrowSupportFraction = 0.25;

    // Below this closing speed carried past the ground no restitution is added: the
    // restitution bias is what sends a higher-restitution prop probe bouncing, so the
    // thresholds that keep a grounded pogo stick out of the air must live inside the
    // resolver itself and not only in the callers that also report the detected launch
    // for clearances and navigation.
    private const double RestitutionMinClosingSpeed = 0.5;

    // A wheel deck only seats another hull while the wheels could still touch the prop, so the
    // probe for it only needs the wheels' own reach past the contact, and a hull whose footprint
    // never reaches that high is checked once and remembered.
    private const double WheelDeckReachMarginMetres = 0.5;

    // The parked hulls the frame already has — each one rebuilt from its blueprint on every
    // contact query a vessel near it makes, into scratch no query keeps.
    [ThreadStatic]
    private static List<Vessel>? _parkedDeckScratch;

    // Which wheel-reach groups contain a hull that can *tilt* the test shape — a joint anywhere
    // in the subtree, which may add to its short axis every physics iteration. A joint-free hull
    // has a fixed world footprint for the whole pass, so the probe cannot detect it.
    [ThreadStatic]
    private static byte _parkedDeckGroups;

    // Prefix sums of the group's wheeled footprints in body order, so one wheel's own entry time
    // and its patch exit (which wheels after it still run along it) come from the prefix and the
    // unchanged remainder, not from replaying every wheel.
    [ThreadStatic]
    private static Vec2D[]? _deckShifts;

    private const double ContactSampleBandMetres = 8.0;
    private const double ContactEdgeSampleSpacingMetres = 0.35;
    private const int ContactEdgeMaxSamplesPerEdge = 32;
    /// <summary>
    /// This is the slack above the footprint radius before the contact search is skipped outright.
    /// </summary>
    private const double ContactHeadroomMetres = 50.0;

    private const double TerrainSkipMarginMetres = 0.1;
    private const double WallContactThresholdMetres = 1.0;
    private const double NearDigMarginMetres = 30.0;
    private const double MaxPenetrationCorrectionMetres = 0.12;
    private const double TickCorrectionBudgetMetres = 0.36;
    private const double MaxSubstepUncappedCorrectionMetres = 0.35;

    #region Corrective-force contract

    // The contact depth the resolver itself treats as resolved to support. A part entering a terrain
    // sample center replaces the sample's height, so it is ground at the ordinary 0.1 m height
    // tolerance — and the remaining depth lies within this bound (see
    // Docs/Architecture/surface-contact-physics.md).
    public const double PartGroundToleranceMetres = 0.05;

    #endregion
    // Set only around the carvedness probes inside the bounded contact entry that has already
    // admitted the vessel: its footprint reaches the same ground this needs, and that entry did
    // the proximity part of this job. Every other caller keeps the live computation.
    [ThreadStatic]
    private static bool t_contactOnly;

    // Set only inside `BoundedSimulationContext.Evaluate`: the frame-start solve seeds the context
    // point once against the same shared ceiling and hands the result downstream, so perturbed solves
    // fall through to the brute scan and stay bit-for-bit equal to a free-running one — see
    // `Docs/VertexCeilingLift.md` for why the step-start seed instead treats live vertices as a floor.
    // Every other caller keeps the ceiling on.
    [ThreadStatic]
    internal static bool t_noVertexCeilings;

    // How many start-seed floor checks `BoundedSimulationContext` replaced with the shared ceiling.
    // Read through `HostProfile.VertexCeilingsOn` and reported by `Orbital.bench`.
    [ThreadStatic] internal static long t_vertexCeilingSkips;

    // How many times the pass over a ring of structure anchors ran. Read through
    // `HostProfile.StructureRingPrefilterOn`.
    [ThreadStatic] internal static long t_faceSupportScans;

    // How many promising resolutions offered their on-pad extent to the silhouette
    // probes. Read through `HostProfile.StructureFaceSupportOn`.
    [ThreadStatic] internal static long t_faceProbeQueries;

    private const double EdgeRestMaxTiltRad = 0.08;

    public static void Resolve(
        WorldState world,
        Vessel vessel,
        double dt = 0.0,
        bool smoothDeepCorrections = false,
        bool reuseToppleProbe = false,
        double? simTime = null)
    {
        if (!world.ContainsVessel(vessel) || vessel.Sleeping) return;

        var work = vessel.SurfaceContactWork;
        // Cleared on every call so a face contact flag from an earlier resolve cannot outlive it.
        if (work != null) work.FaceContact = false;

        var state = vessel.State;
        var radial = state.Position.Length;
        // Guards the divisions and atan2 below against a zero or non-finite position.
        if (radial <= 1e-6 || !double.IsFinite(radial)) return;

        var theta = Math.Atan2(state.Position.Y, state.Position.X);
        var up = state.Position / radial;
        var body = vessel.PrimaryBody;
        // A black hole has no surface. Inside its radius the vessel is swallowed, and in either
        // case no contact is resolved.
        if (body.IsBlackHole)
        {
            if (radial <= body.Radius) BlackHoleResolver.Swallow(world, vessel);
            return;
        }

        var water = body.Water;
        if (water != null)
        {
            var field = body.MaterialField;
            // The seabed freeze needs the whole bounding circle below the seabed radius, and a
            // positive seabed radius.
            if (field != null
                && field.SeabedRadius > 0.0
                && radial + VesselCollisionGeometry.BoundingRadius(vessel) < field.SeabedRadius)
            {
                state.Velocity = Vec2D.Zero;
                state.AngularVelocity = 0.0;
                vessel.Sleeping = true;
                vessel.Rails = null;
                vessel.HazardPoint = null;
                return;
            }

            var time = simTime ?? world.EvalTime;
            WaterDisplacement.Result displacement;
            using (HostProfile.Measure("SC.WaterMeasure"))
                displacement = WaterDisplacement.Measure(vessel, time);

            // Armed bombs are requested before the water impact resolver, which may end this call.
            if (displacement.IsSubmerged)
            {
                vessel.Rails = null;
                BombImpactResolver.RequestArmedBombs(world, vessel, displacement.MaximumImpactSpeed);
            }

            using (HostProfile.Measure("SC.WaterImpact"))
            {
                if (WaterImpactResolver.Resolve(world, vessel, time)) return;
            }

            if (displacement.IsSubmerged)
            {
                // Only vessels without a blueprint and not indestructible can shatter here.
                if (vessel.Blueprint == null
                    && !world.IndestructibleFor(vessel)
                    && displacement.MaximumImpactSpeed > SplashdownSpeedFor(water)
                    && !LiftSettleGrace.Covers(world, vessel, displacement.MaximumImpactSpeed))
                {
                    ShatterOrSignal(
                        world,
                        vessel,
                        displacement.MaximumImpactSpeed,
                        WaterlineContact(vessel, displacement),
                        null);
                    return;
                }

                bool restsInWater;
                using (HostProfile.Measure("SC.WaterRest"))
                    restsInWater = CanRestInWater(vessel, displacement, time);
                if (restsInWater)
                {
                    state.Velocity = Vec2D.Zero;
                    state.AngularVelocity = 0.0;
                    vessel.Sleeping = true;
                    vessel.HazardPoint = null;
                    return;
                }
            }
        }

        var material = body.MaterialFieldNear(
            state.Position,
            VesselCollisionGeometry.BoundingRadius(vessel) + MaterialContactHeadroomMetres);
        if (material != null)
        {
            var reach = VesselCollisionGeometry.BoundingRadius(vessel) + MaterialContactHeadroomMetres;
            var structureNear = StructureWithinReach(world, body, theta, radial, reach);
            var overOpenWater = false;
            if (body.AuthoredMaterialMask == null
                && !CarvedGroundWithin(vessel, VesselCollisionGeometry.BoundingRadius(vessel)))
            {
                var map = body.Water?.Map;
                // Open water needs more than two pixels plus the reach of water distance. It
                // counts only when the vessel also reaches the terrain surface height.
                if (map != null && map.DistanceAtAngle(theta) < -2.0 * map.MetresPerPixel - reach)
                {
                    overOpenWater = radial + reach >= body.Radius + body.Terrain.HeightAt(theta, 0.0);
                }
            }

            // The material field owns the contact only when no structure is in reach and the
            // vessel is not over open water.
            if (!structureNear && !overOpenWater && material.MightIntersectCircle(state.Position, reach))
            {
                ResolveMaterialContact(world, vessel, material, dt);
                return;
            }
            // Under a base mask, or below terrain height, the material field's answer stands and
            // terrain contact is skipped.
            if (!structureNear && !overOpenWater
                && (material.BaseMask != null
                    || radial < body.Radius + body.Terrain.HeightAt(theta, 0.0)))
            {
                return;
            }
        }

        if (body.HasFreeSpace && ResolveFreeSpaceContact(world, vessel, theta, radial, dt)) return;

        var boundingRadius = VesselCollisionGeometry.BoundingRadius(vessel);
        var localContactRadius = body.ContactRadiusAt(theta);
        // The ratio is clamped so asin stays defined when the vessel is closer to the centre than
        // its own radius. R 5 at r 1000 gives 0.005 rad.
        var angularHalfSpan = Math.Asin(Math.Min(1.0, boundingRadius / radial));
        var footprintRadius = FootprintContactRadius(world, vessel, theta, angularHalfSpan, localContactRadius);
        var lowestReach = radial - boundingRadius;
        if (lowestReach > footprintRadius + ContactHeadroomMetres) return;
        // An unbounded footprint radius falls back on the local contact radius plus headroom, and
        // contact is skipped only if static geometry cannot reach the surface.
        if (!double.IsFinite(footprintRadius)
            && lowestReach > localContactRadius + ContactHeadroomMetres
            && !StaticGeometryMayTouchSurface(world, vessel, up))
        {
            return;
        }

        var normalHint = StructureSurfaceAt(world, vessel, theta)?.Normal
                         ?? SurfaceNormalAt(vessel.PrimaryBody, state.Position, 0.0);
        SurfaceContact? found;
        using (HostProfile.Measure("SC.FindSurface"))
            found = FindSurfaceContact(world, vessel, up, normalHint);
        if (found == null) return;
        var contact = found.Value;

        var contactVelocity = VelocityAtOffset(vessel, contact.OffsetFromCenter);
        // Only motion into the surface counts as closing. Separating motion gives 0.
        var closingSpeed = Math.Max(0.0, -contactVelocity.Dot(contact.Normal));
        var blueprint = vessel.Blueprint;
        var runtimeInfo = blueprint != null ? VesselBlueprintRuntimeInfo.Of(blueprint) : null;
        // Under wheel drive, or for a winged wheeled craft closing slower than
        // WheeledScrapeMaxClosingSpeed, only the normal component counts as impact. A plane
        // rolling at 40 m/s and sinking at 3 m/s is judged at 3, not 40. Every other craft is
        // judged at the larger of the closing speed and its full contact speed.
        var impactSpeed = state.WheelDriveActive
                          || (closingSpeed < WheeledScrapeMaxClosingSpeed
                              && runtimeInfo != null
                              && runtimeInfo.HasWings
                              && runtimeInfo.HasWheels)
            ? closingSpeed
            : Math.Max(closingSpeed, contactVelocity.Length);
        if (ResolveImpactResponse(world, vessel, contact, impactSpeed, closingSpeed, false)) return;

        DebugRestVessel?.Invoke(vessel.Id);
        // A normal more than 60 degrees from up is treated as a wall.
        var wallContact = Math.Abs(contact.Normal.Dot(up)) < 0.5;
        var carved = CarvedGroundWithin(vessel, boundingRadius);
        var seated = wallContact ? contact : ContactAtSeatPivot(world, vessel, contact, reuseToppleProbe);
        CorrectPenetration(
            vessel,
            seated,
            wallContact || (carved && smoothDeepCorrections),
            dt > 0.0 && carved);
        // The cheap tests come first. SupportSetHolds may run a full topple probe, so it is
        // reached only when all of them fail.
        var gripHolds = wallContact
                        || carved
                        || FrictionHolds(vessel, seated.Normal, GroundFriction)
                        || world.NoGravityFor(vessel)
                        || SupportSetHolds(world, vessel);
        // Wall contacts always take the impulse path. Floor contacts try the multi-probe base
        // settle first and fall back to the single impulse when it declines.
        if (wallContact || !SettleBase(vessel, seated, dt, gripHolds))
        {
            ApplyGroundImpulse(vessel, seated, dt, gripHolds);
        }

        if (wallContact)
        {
            if (dt > 0.0)
            {
                // At dt 1/60 this keeps about 95.9% of the spin per step.
                var damping = Math.Exp(-ContactAngularDampingPerSecond * dt);
                state.AngularVelocity = SpinSettling.Damped(state.AngularVelocity, damping);
            }
            // Walls never reach the topple, damping or rest logic of a floor contact.
            vessel.Rails = null;
            return;
        }

        FinishFloorContact(world, vessel, seated, dt, true, !gripHolds);
    }

    private static double FootprintContactRadius(
        WorldState world,
        Vessel vessel,
        double theta,
        double angularHalfSpan,
        double localContactRadius)
    {
        var body = vessel.PrimaryBody;
        // On a gas body the slope is taken as zero.
        var slope = body.Gas != null ? 0.0 : body.Terrain.MaxSlopePerRadianNear(theta, angularHalfSpan);
        // A slope of 200 m per radian over 0.005 rad adds 1 m to the local radius.
        var radius = double.IsFinite(slope)
            ? localContactRadius + slope * angularHalfSpan
            : double.PositiveInfinity;
        var solidBound = SolidTerrainRadiusBound(body, theta, angularHalfSpan);
        // A finite solid bound replaces the slope estimate in either direction.
        if (double.IsFinite(solidBound)) radius = solidBound;
        return Math.Max(radius, MaxStructureRadiusWithin(world, vessel, theta, angularHalfSpan));
    }

    private static SurfaceContact ContactAtSeatPivot(
        WorldState world,
        Vessel vessel,
        SurfaceContact contact,
        bool reuseToppleProbe)
    {
        if (!SeatingApplies(vessel)) return contact;

        // A stored probe is reused at full scale, or on a smaller craft only when its angle has
        // not changed.
        var reuse = reuseToppleProbe
                    && (ContactLengthScale(vessel) >= 1.0
                        || vessel.SurfaceContactWork?.ToppleProbeAngle == vessel.State.Angle);
        double pastTipping;
        bool unseated;
        Vec2D seat;
        using (HostProfile.Measure("SC.ToppleSeat"))
            pastTipping = ToppleOffset(world, vessel, out _, out _, out unseated, out seat, reuse);
        if (pastTipping == 0.0 && !unseated) return contact;

        // Only the lever arm moves to the seat. The normal and penetration of the found contact
        // are kept.
        return contact with { OffsetFromCenter = seat - vessel.State.Position };
    }

    private static bool SettleBase(Vessel vessel, SurfaceContact contact, double dt, bool gripHolds)
    {
        var work = vessel.SurfaceContactWork;
        if (work == null || work.ProbeCount == 0 || !SeatingApplies(vessel)) return false;

        var lengthScale = ContactLengthScale(vessel);
        // Only craft below FullScaleContactRadiusMetres settle on their probe set.
        if (lengthScale >= 1.0) return false;

        var state = vessel.State;
        if (!work.HasToppleProbe
            || work.ToppleProbeAngle != state.Angle
            || work.ToppleProbePoseVersion != state.JointAngle.Version)
        {
            return false;
        }

        var normal = contact.Normal;
        // A contact closing at 0.5 m/s or more is an impact, not a base to settle.
        if (-VelocityAtOffset(vessel, contact.OffsetFromCenter).Dot(normal) >= 0.5) return false;

        var shift = state.Position - work.ToppleProbePosition;
        var band = StabilityGroundBandMetres * lengthScale;
        // This is the penetration converted to a probe gap along the normal, with the divisor
        // floored at TerrainPropMinApproach, minus the band. Penetration 0.01 on a level normal
        // with a 0.012 band gives -0.022. Any touching probe deeper than that leaves the contact
        // to the impulse path.
        var deepestGap = -contact.Penetration
                         / Math.Max(TerrainPropMinApproach, normal.Dot(contact.Radial))
                         - band;
        var touching = false;
        for (var index = 0; index < work.ProbeCount; index++)
        {
            // Every probe's accumulated impulse starts at zero, including probes skipped below.
            // This keeps the sums in SettleBaseNormals to this call only.
            work.ProbeImpulses[index] = 0.0;
            var gap = work.ProbeGaps[index];
            // A probe further out than the band plus the drift since the probe was taken cannot
            // touch this step.
            if (gap > band + shift.Length) continue;
            if (gap < deepestGap) return false;

            var offset = work.ProbePoints[index] + shift - state.Position;
            if (-VelocityAtOffset(vessel, offset).Dot(normal) >= 0.5) return false;
            touching = true;
        }
        if (!touching) return false;

        // The mass floor keeps the inverse finite for a massless vessel.
        var invMass = 1.0 / Math.Max(0.001, vessel.Mass);
        var invInertia = InverseInertia(vessel);
        var contactOffset = contact.OffsetFromCenter;
        var tangent = contact.Tangent;
        var tangentArm = contactOffset.Cross(tangent);
        var tangentEffectiveMass = invMass + tangentArm * tangentArm * invInertia;
        // This grip lets resting friction outlast a small normal impulse. A 10 kg craft at dt 1/60
        // under full gravity ratio gets up to 2.4 N·s. With no grip the limit comes from the
        // normal impulse alone.
        var gripLimit = gripHolds
            ? vessel.Mass * GroundRestingGripAcceleration * Math.Max(0.0, dt)
              * Math.Min(1.0, SweepGravityRatio(vessel))
            : 0.0;
        var frictionImpulse = 0.0;
        var pushed = 0.0;
        // Normal and friction passes alternate until a pass changes nothing or
        // BaseSettleIterations runs out. The method reports the base as settled either way.
        for (var iteration = 0; iteration < BaseSettleIterations; iteration++)
        {
            var changed = SettleBaseNormals(
                vessel, work, normal, dt, lengthScale, shift, invMass, invInertia, ref pushed);
            if (tangentEffectiveMass > 1e-12)
            {
                var slip = (VelocityAtOffset(vessel, contactOffset) + contact.JointSweep).Dot(tangent);
                if (Math.Abs(slip) > 1e-6)
                {
                    var limit = Math.Max(pushed * GroundFriction, gripLimit);
                    // The running friction total is clamped to the limit and only its change is
                    // applied. Otherwise friction from earlier iterations would be counted twice.
                    var next = Math.Clamp(frictionImpulse - slip / tangentEffectiveMass, -limit, limit);
                    if (next != frictionImpulse)
                    {
                        ApplyImpulse(vessel, contactOffset, tangent * (next - frictionImpulse), invMass, invInertia);
                        frictionImpulse = next;
                        changed = true;
                    }
                }
            }
            if (!changed) break;
        }
        return true;
    }

    private static bool SettleBaseNormals(
        Vessel vessel,
        Workspace work,
        Vec2D normal,
        double dt,
        double lengthScale,
        Vec2D shift,
        double invMass,
        double invInertia,
        ref double pushed)
    {
        var state = vessel.State;
        var slop = SurfaceSeparationSlopMetres * lengthScale;
        var band = StabilityGroundBandMetres * lengthScale;
        var points = work.ProbePoints;
        var gaps = work.ProbeGaps;
        var impulses = work.ProbeImpulses;
        var changed = false;
        for (var index = 0; index < work.ProbeCount; index++)
        {
            var point = points[index] + shift;
            var length = point.Length;
            if (length <= 1e-6) continue;

            // The gap is moved by the drift since the probe, projected onto the probe point's own
            // radial direction.
            var gap = gaps[index] + shift.Dot(point / length);
            if (gap > band) continue;

            double targetSpeed;
            if (dt > 0.0)
            {
                // This is the normal speed the probe may still approach at: enough to close the
                // gap plus slop in one step, and zero once the gap is below minus slop. A gap of
                // 0.005 with 0.002 slop at dt 1/60 allows -0.42 m/s. A gap of -0.005 allows 0.
                targetSpeed = -Math.Max(0.0, gap + slop) / dt;
            }
            else if (gap <= 0.0)
            {
                targetSpeed = 0.0;
            }
            else
            {
                continue;
            }

            var offset = point - state.Position;
            var arm = offset.Cross(normal);
            var effectiveMass = invMass + arm * arm * invInertia;
            if (effectiveMass <= 1e-12) continue;

            var speed = VelocityAtOffset(vessel, offset).Dot(normal);
            // The accumulated normal impulse is clamped at zero, so a probe can push the vessel
            // but never pull it. Only the change from the previous total is applied.
            var total = Math.Max(0.0, impulses[index] + (targetSpeed - speed) / effectiveMass);
            var delta = total - impulses[index];
            if (Math.Abs(delta) <= 1e-15) continue;

            impulses[index] = total;
            pushed += delta;
            changed = true;
            ApplyImpulse(vessel, offset, normal * delta, invMass, invInertia);
        }
        return changed;
    }

    private static bool GravityDrivesSpin(WorldState world, Vessel vessel, Vec2D pivot)
    {
        if (!PoweredFlightIntegrator.GravityApplies(world, vessel)) return false;

        var state = vessel.State;
        var centre = state.Position
                     + VesselCollisionGeometry.BodyLocalToWorld(
                         VesselCollisionGeometry.CentreOfMassBodyLocal(vessel),
                         state.Angle);
        var lever = centre - pivot;
        // This is positive when gravity's torque about the pivot has the same sign as the spin,
        // meaning gravity is speeding the rotation up.
        return lever.Cross(Gravity.AccelerationAtPoint(centre, vessel.PrimaryBody.Mu, null))
               * state.AngularVelocity > 0.0;
    }

    private static void DropContactChatter(Vessel vessel, double dt)
    {
        if (dt <= 0.0) return;

        var work = vessel.SurfaceContactWork ??= new Workspace();
        var spin = vessel.State.AngularVelocity;
        // Consecutive sign flips of the spin are counted. A spin of exactly zero gives a zero
        // product and resets the count.
        work.SpinReversals = spin * work.LastContactSpin < 0.0 ? work.SpinReversals + 1 : 0;
        work.LastContactSpin = spin;
        // After ChatterReversals flips in a row, the spin is dropped and the counters start over.
        if (work.SpinReversals < ChatterReversals) return;

        vessel.State.AngularVelocity = 0.0;
        work.LastContactSpin = 0.0;
        work.SpinReversals = 0;
    }

    private static void FinishFloorContact(
        WorldState world,
        Vessel vessel,
        SurfaceContact contact,
        double dt,
        bool reuseToppleProbe,
        bool slides)
    {
        var state = vessel.State;
        // Chatter is dropped before the topple probe, so the probe sees the cleared spin.
        DropContactChatter(vessel, dt);

        double pastTipping;
        Vec2D toppleOffset;
        bool unseated;
        Vec2D seat;
        using (HostProfile.Measure("SC.ToppleFinish"))
            pastTipping = ToppleOffset(world, vessel, out toppleOffset, out _, out unseated, out seat, reuseToppleProbe);

        var tipping = pastTipping != 0.0 || unseated;
        var seatedTipping = SeatingApplies(vessel) && tipping;
        var toppled = ApplyToppleTorque(world, vessel, contact, dt, pastTipping, toppleOffset, seatedTipping);
        // The slope hold applies only when no topple torque was applied this step.
        if (!toppled) ApplySlopeHold(vessel, contact, tipping);

        if (DebugRest != null)
        {
            // This diagnostic probe never reuses the stored probe, so it adds a full probe
            // whenever DebugRest is set.
            var probePast = ToppleOffset(world, vessel, out _, out _, out var probeUnseated, out _, false);
            DebugRest.Invoke(
                $"REST {(probePast == 0.0 && !probeUnseated ? "OK  " : "TIP ")} "
                + $"topplePast={probePast:F3} unseated={probeUnseated} "
                + $"angle={state.Angle:F3} av={state.AngularVelocity:F3} "
                + $"toppled={toppled}");
        }

        // Damping is skipped while gravity is driving a seated topple, under wheel drive or thrust
        // on a wheeled craft, or with no step length. Damping there would slow a real fall or
        // fight the drive.
        if (!(seatedTipping && GravityDrivesSpin(world, vessel, seat))
            && !state.WheelDriving
            && dt > 0.0
            && !IsThrustingWheeledCraft(vessel))
        {
            var damping = Math.Exp(-ContactAngularDampingPerSecond * dt);
            state.AngularVelocity = SpinSettling.Damped(state.AngularVelocity, damping);
        }

        bool canRest;
        using (HostProfile.Measure("SC.CanRest"))
            canRest = CanRest(world, vessel, contact, slides);
        if (canRest)
        {
            state.Velocity = Vec2D.Zero;
            state.AngularVelocity = 0.0;
            vessel.Sleeping = true;
            vessel.Rails = null;
            vessel.HazardPoint = null;
            return;
        }

        // Rails are cleared whether or not the vessel rests.
        vessel.Rails = null;
    }

    /// <summary>
    /// ThreadStatic fields take no per-thread initializer, so each thread builds its own list on
    /// first use.
    /// </summary>
    private static List<Vec2D> FreeSpaceCandidateScratch =>
        _freeSpaceCandidateScratch ??= new List<Vec2D>();
}
