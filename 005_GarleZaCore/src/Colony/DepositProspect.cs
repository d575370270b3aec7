using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

    //the nearest revealed deposit to a spot: On = inside its width (SurfaceMeters 0), else SurfaceMeters is the
    //signed surface distance to its near edge
    public readonly record struct DepositBearing(ResourceDeposit Deposit, double SurfaceMeters, bool On);

    //what one spot on a picked survey would say to a Drill rigged where the probe sits. Sim-owned so the
//Instruments row reads from core instead of replaying Colony's own admission here. Deposit set with
    //NextYield 0 = found but the region is full, Deposit null = no ore found yet; Mines is the regional tally
    //(including plans, so placing again sees the next roll, not the same one).
    public readonly record struct RigSpotReport(RigSpot Verdict, ResourceDeposit? Deposit,
                                                int Mines = 0, double NextYield = 0d, int SharedMines = 0);

    //Yield is the roll the mine reads THIS frame. Verdict names the parts the numbers don't speak
    //for themselves.
    public readonly record struct MineReport(MineVerdict Verdict, ResourceDeposit? Deposit, double GainKg,
                                               double StorageKg, bool Unlimited,
                                               ColonyRegion Region = default, double Yield = 0d,
                                               double StorageShortKg = 0d);

    public static class DepositProspect
    {
        public const double MarksBelowAltitudeMeters = 50000d;

        /// <summary>
        /// The readout ceiling is the larger of the floor and this share of the radius. A 600 km
        /// body gives 200 km; a 90 km body stays at the 50 km floor.
        /// </summary>
        public const double ReadoutRadiusShare = 1d / 3d;

        //the altitude under which the deposit readout shows: a fixed floor, or a third of the body's radius
        public static double ReadoutCeilingMeters(CelestialBody body)
            => System.Math.Max(MarksBelowAltitudeMeters, body.Radius * ReadoutRadiusShare);

        public static bool IsProspectBody(WorldState world, CelestialBody body)
            => ResourceProfile.HasGround(body) && !IsHomeWorld(world, body);

        /// <summary>
        /// Home only inside the home system: a body matching HomeBodyId in another system is still
        /// a prospect body.
        /// </summary>
        public static bool IsHomeWorld(WorldState world, CelestialBody body)
            => body.Id == world.HomeBodyId && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId;

        //the revealed deposit under angle, else the one whose edge is nearest along the surface
        public static DepositBearing? Nearest(CelestialBody body, double angle, ResourceSurvey survey)
        {
            // Null also follows below when deposits exist but none on this body is revealed.
            if (body.Radius <= 0d || !double.IsFinite(angle) || survey.RevealedCount(body.Id) == 0)
                return null;
            var deposits = ResourceDeposits.Of(body, survey);
            ResourceDeposit? best = null;
            var bestDistance = double.PositiveInfinity;
            var surfaceMeters = 0d;
            var on = false;
            // A deposit covering the spot always beats one that doesn't. bestDistance is in
            // radians once on and in meters before, and the first covering hit overwrites the
            // meters regardless. E.g. at radius 1,000,000 m, 0.012 rad off a 0.01 rad half-width
            // is 2,000 m, signed as ResourceDeposits.Delta(angle, center) is.
            for (var i = 0; i < deposits.Count; i++)
            {
                var deposit = deposits[i];
                if (!survey.IsRevealed(deposit)) continue;
                var delta = ResourceDeposits.Delta(angle, deposit.CenterAngle);
                var halfWidth = deposit.HalfWidthRad(body.Radius);
                var off = System.Math.Abs(delta);
                if (off <= halfWidth)
                {
                    if (!on || off < bestDistance)
                    {
                        best = deposit;
                        bestDistance = off;
                        surfaceMeters = 0d;
                        on = true;
                    }
                }
                else if (!on)
                {
                    var meters = (off - halfWidth) * body.Radius;
                    if (meters < bestDistance)
                    {
                        best = deposit;
                        bestDistance = meters;
                        surfaceMeters = delta > 0d ? meters : -meters;
                    }
                }
            }
            if (best != null)
                return new DepositBearing(best, surfaceMeters, on);
            return null;
        }

        //the bearing a vessel low over a prospect body reads; null in interstellar space or above the ceiling
        public static DepositBearing? For(WorldState world, Vessel vessel)
        {
            var body = vessel.PrimaryBody;
            if (world.Galaxy.IsInterstellar(vessel.Id) || !IsProspectBody(world, body))
                return null;
            if (world.SurveyView.RevealedCount(body.Id) == 0)
                return null;
            var position = vessel.State.Position;
            var radius = position.Length;
            var ceiling = ReadoutCeilingMeters(body);
            // This first test needs no angle and uses MaxContactRadius. The second repeats it
            // against the terrain under the vessel.
            if (!double.IsFinite(radius) || radius - body.MaxContactRadius > ceiling)
                return null;
            var angle = System.Math.Atan2(position.Y, position.X);
            if (radius - body.SurfaceRadiusAt(angle) > ceiling)
                return null;
            return Nearest(body, angle, world.SurveyView);
        }

        /// <summary>
        /// A missing fraction counts as fully out. 0.999 accepts a fraction that settles just short
        /// of 1.
        /// </summary>
        public static bool RigDeployed(Vessel vessel, GridPart part)
            => vessel.State.DeployedDeployableIds.Contains(part.InstanceId) &&
               (!vessel.State.DeployableFraction.TryGetValue(part.InstanceId, out var fraction) || fraction >= 0.999);

        public static RigSpotReport? JudgeRigSpot(WorldState world, CelestialBody body, double angle,
                                                  string playerKey)
            => JudgeRigSpot(world, body, angle, playerKey, System.Array.Empty<double>());

        //what that spot would say to a Drill RIGGED there; planned rigs on the same deposit count toward
        //its tally
        public static RigSpotReport? JudgeRigSpot(WorldState world, CelestialBody body, double angle,
                                                  string playerKey,
                                                  IReadOnlyList<double> plannedRigAngles)
        {
            if (!IsProspectBody(world, body) || !double.IsFinite(angle))
                return null;
            var deposits = ResourceDeposits.Of(body, world.SurveyView);
            var deposit = ResourceDeposits.At(deposits, body, angle);
            if (deposit is null || !world.SurveyView.IsRevealed(deposit))
                return new RigSpotReport(RigSpot.NoFoundDeposit, null);
            var colony = ColonyBudget.Measure(world, body, playerKey);
            var region = colony.RegionOf(deposit);
            var mines = region.Mines;
            // Plans are matched by deposit Id, and each adds one to the tally, so the cap check
            // and the next roll see them. E.g. MineCap 3, one mine, two plans on it: 3 mines,
            // RegionFull, NextYield 0.
            for (var i = 0; i < plannedRigAngles.Count; i++)
            {
                var planned = ResourceDeposits.At(deposits, body, plannedRigAngles[i]);
                if (planned is not null && planned.Id == deposit.Id)
                    mines++;
            }
            if (mines >= deposit.MineCap)
                return new RigSpotReport(RigSpot.RegionFull, deposit, mines, 0d, region.SharedMines);
            // NextYield is the roll for mines + 1, the rig about to be placed.
            return new RigSpotReport(RigSpot.OnDeposit, deposit, mines,
                                     ResourceDeposits.MineYield(deposit, mines + 1), region.SharedMines);
        }

        //surface angles of planned Drill parts on vessels around the given body, appended to into
        public static void PlannedRigAngles(WorldState planPreview, string bodyId, List<double> into)
        {
            // Appends only: into is never cleared here.
            var vessels = planPreview.Vessels;
            for (var v = 0; v < vessels.Count; v++)
            {
                var vessel = vessels[v];
                if (vessel.PrimaryBody.Id != bodyId) continue;
                var grid = vessel.Blueprint;
                if (grid is null) continue;
                for (var p = 0; p < grid.Parts.Count; p++)
                {
                    var part = grid.Parts[p];
                    if (!EvaConstruction.IsPlannedPartId(part.InstanceId)) continue;
                    var def = PartCatalog.Resolve(part);
                    if (def is null || def.Extractor is null) continue;
                    into.Add(ColonyBudget.PartSurfaceAngle(vessel, part, def));
                }
            }
        }

        //Null = off-mission: not an extractor, or not a prospect body
        public static MineReport? JudgeRig(WorldState world, Vessel vessel, GridPart part, PartDef def,
                                            string playerKey)
        {
            var body = vessel.PrimaryBody;
            if (def.Extractor is null || !IsProspectBody(world, body))
                return null;
            var angle = ColonyBudget.PartSurfaceAngle(vessel, part, def);
            // Unlike JudgeRigSpot, this overload takes the survey directly. Revealed state is
            // checked separately below.
            var deposit = ResourceDeposits.At(body, angle, world.SurveyView);
            if (deposit is null)
                return new MineReport(MineVerdict.NoDeposit, null, 0d, 0d, false);
            if (!world.SurveyView.IsRevealed(deposit))
                return new MineReport(MineVerdict.Unrevealed, deposit, 0d, 0d, false);

            var colony = ColonyBudget.Measure(world, body, playerKey);
            var kind = deposit.Kind;
            var region = colony.RegionOf(deposit);
            var storage = colony.StorageKg(kind);
            var counted = false;
            var shared = false;
            // The loop stops at the first entry for this vessel and part, and shared is read from
            // that entry only.
            for (var i = 0; i < colony.Mines.Count && !counted; i++)
            {
                counted = colony.Mines[i].VesselId == vessel.Id && colony.Mines[i].PartId == part.InstanceId;
                shared = counted && colony.Mines[i].Shared;
            }
            // Not in the colony's mine list: gain is 0 either way, but storage and shortfall are
            // still reported.
            if (!counted)
            {
                var capped = false;
                for (var i = 0; i < colony.OverCapRigs.Count && !capped; i++)
                    capped = colony.OverCapRigs[i].VesselId == vessel.Id && colony.OverCapRigs[i].PartId == part.InstanceId;
                //region-cap is its own verdict: the region's mine count is maxed, so this rig gains nothing
                return new MineReport(capped ? MineVerdict.RegionFull : MineVerdict.NotCounted, deposit,
                                      0d, storage, colony.IsInfinite(kind), region, 0d,
                                      colony.StorageShortKg(kind));
            }
            var infinite = colony.IsInfinite(kind);
            // region.Mines already includes this rig here, unlike JudgeRigSpot, which reads the
            // yield for mines + 1.
            var yield = ResourceDeposits.MineYield(deposit, region.Mines);
            //an over-cap rig on the SAME spot earns while this one runs: the over-cap earner ships its yield
            //even while this region's loss cap holds it at 0.0 — so this instance, past the region's WHOLE
            //don't-ship tally, would read its full standing rate while earning nothing of it. The loss
            //system's own "== cap" overdraw dial conflates exactly those two (once depleted at a full dial,
            //an over-cap rig's disposal-capped rate equals this one's standing rate); read the over-cap fact
            //directly so the verdict, the kg/s clamp and the paused depletion all ride one answer
            var regionHasOverCap = region.AtCap && HasOverCapRig(colony, deposit);
            // Gain drops to 0 when an over-cap rig sits on this deposit of an at-cap region, while
            // yield is still reported.
            var gain = regionHasOverCap ? 0d : yield * deposit.KgPerFullMine;
            var above = colony.MinedKg(kind);
            // Surplus is available when another region of the same kind is at cap, or when this
            // region has an over-cap rig.
            var surplusAvailable = !OnlyCappedRegion(colony, deposit) || regionHasOverCap;
            var counts = colony.IsHome || colony.IsCheat ||
                         (shared && colony.IsOwnInfinite(kind)) || (surplusAvailable && storage >= above - gain);
            // With infinite stock, net is 0 when the rig counts and positive infinity when it
            // doesn't. Otherwise only the kg between above - gain and above that fall under
            // storage count. E.g. above 800, gain 300: storage 1000 gives 300, storage 600 gives
            // 100, storage 400 gives 0.
            var net = infinite ? counts ? 0d : double.PositiveInfinity
                               : System.Math.Max(0d, System.Math.Min(above, storage) -
                                                     System.Math.Min(System.Math.Max(0d, above - gain), storage));
            return new MineReport(MineVerdict.Counted, deposit, net, storage,
                                  infinite, region, yield, colony.StorageShortKg(kind));
        }

        /// <summary>
        /// Matched by deposit Id, so any over-cap rig on the same deposit qualifies.
        /// </summary>
        private static bool HasOverCapRig(ColonyBudget colony, ResourceDeposit deposit)
        {
            for (var i = 0; i < colony.OverCapRigs.Count; i++)
                if (colony.OverCapRigs[i].Deposit.Id == deposit.Id)
                    return true;
            return false;
        }

        private static bool OnlyCappedRegion(ColonyBudget colony, ResourceDeposit deposit)
        {
            for (var i = 0; i < colony.Regions.Count; i++)
            {
                var r = colony.Regions[i];
                // Returns false as soon as another deposit of the same kind has an at-cap region.
                // This deposit's own region is never considered.
                if (r.Deposit.Id != deposit.Id && r.Deposit.Kind == deposit.Kind && r.AtCap)
                    return false;
            }
            return true;
        }
    }
