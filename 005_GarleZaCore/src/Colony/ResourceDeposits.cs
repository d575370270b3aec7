using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Colony
{
    /// <summary>The deterministic deposit layout for one body - the single authority the map, the legs
    /// and the mining prospects all read. Deposits are pure data derived from the body's resource profile.
    /// A manually authored body takes its layout from the authored list (<see cref="Of(CelestialBody)"/>).</summary>
    public static class ResourceDeposits
    {
        /// <summary>Arc length one traverse sector targets.</summary>
        private const double SectorArcMetres = 600000d;
        /// <summary>Upper clamp for the sector count.</summary>
        public const int MaxSectors = 32;

        /// <summary>Arc length one resource region targets. Independent of <see cref="SectorArcMetres"/>
        /// (a region is not a traverse sector).</summary>
        public const double RegionArcMetres = 3000000d;
        /// <summary>Hard ceiling on generated regions.</summary>
        public const int MaxGeneratedRegions = 16;
        /// <summary>Scales the body's Exotic abundance into the chance of an extra Exotic region.</summary>
        public const double ExoticRegionOdds = 6d;

        /// <summary>A region's half-width as a share of its slot's arc, jittered up to double.
        /// <see cref="SlotMargin"/> is where the placement search starts inside the slot, as a share of the
        /// slot width; it also scales the knob jitter.</summary>
        private const double SlotHalfWidthShare = 0.08;
        /// <summary>
        /// Because each slot is searched from SlotMargin over 0.6 of its width, the centres of
        /// neighbouring regions placed in their own slots stay at least 0.4 slot widths apart.
        /// </summary>
        private const double SlotMargin = 0.2;
        public const double MaxRegionHalfWidthMeters = 25000d;
        /// <summary>Width floor for a generated region.</summary>
        private const double MinRegionHalfWidthMeters = 200d;
        /// <summary>Mine cap step-function terms: the cap follows MineCapAtOneKm + MineCapPerDecade · log10(radius / 1 km),
        /// rounded and clamped to MinMineCap..MaxMineCap; <see cref="MineCapRadiusMeters"/> holds the steps.</summary>
        private const double MineCapAtOneKm = 2d;
        /// <summary>
        /// Each table entry is where this formula crosses a half. For example, log10(2.371) = 0.375
        /// gives 2 + 1.5 = 3.5, so 2371 m is where the cap rounds past 3. Entries grow by 10^0.25.
        /// </summary>
        private const double MineCapPerDecade = 4d;
        public const int MinMineCap = 3;
        public const int MaxMineCap = 20;

        /// <summary>Radius at which the cap steps past MinMineCap + index.</summary>
        private static readonly double[] MineCapRadiusMeters =
        {
            2371d, 4217d, 7499d, 13335d, 23714d, 42170d, 74989d, 133352d, 237137d, 421697d, 749894d,
            1333521d, 2371374d, 4216965d, 7498942d, 13335214d, 23713737d,
        };

        /// <summary>
        /// Zero for a body without ground. Otherwise the circumference over 600 km, rounded, at
        /// least 1 below 50 km radius and 2 above, at most 32. Example: radius 600 km gives 3 770
        /// km / 600 km = 6.28, so 6 sectors.
        /// </summary>
        public static int SectorCount(CelestialBody body)
        {
            if (!ResourceProfile.HasGround(body)) return 0;

            int n = (int)Math.Round(2d * Math.PI * body.Radius / SectorArcMetres);
            int floor = body.Radius < 50000d ? 1 : 2;
            return Math.Clamp(n, floor, MaxSectors);
        }

        public static int SectorOf(CelestialBody body, double angle)
        {
            int count = SectorCount(body);
            if (count <= 0) return -1;
            // Normalize can return exactly 2π when a tiny negative remainder has a full turn
            // added, so the index is clamped to count - 1. A body with no sectors gives -1.
            return Math.Clamp((int)(Normalize(angle) / (2d * Math.PI) * count), 0, count - 1);
        }

        public static bool Reaches(CelestialBody body, ResourceDeposit deposit, int sector)
        {
            int count = SectorCount(body);
            if (count <= 0 || sector < 0 || sector >= count) return false;
            double width = 2d * Math.PI / count;
            // A deposit reaches a sector when its centre is within half a sector plus its own
            // half-width of the sector's middle, so one deposit can reach several sectors.
            return Math.Abs(Delta((sector + 0.5d) * width, deposit.CenterAngle)) <= width / 2d + deposit.HalfWidthRad(body.Radius);
        }

        /// <summary>The radius step function: 3 under about 2.4 km, one more per quarter decade of radius,
        /// at most 20.</summary>
        public static int MineCapFor(CelestialBody body)
        {
            double r = body.Radius;
            // The table holds MaxMineCap - MinMineCap entries, so the index below stays in range.
            // Widening the cap range needs more entries. Example: 600 km passes the first ten
            // entries, giving 13.
            int cap = MinMineCap;
            while (cap < MaxMineCap && r >= MineCapRadiusMeters[cap - MinMineCap]) cap++;
            return cap;
        }

        /// <summary>ceil(cap/3) full-rate slots per body, at least one.</summary>
        public static int FullYieldMinesFor(int cap) => Math.Max(1, (cap + 2) / 3);

        /// <summary>Mine <paramref name="index"/>'s yield share; 0 beyond the cap.</summary>
        public static double MineYield(ResourceDeposit deposit, int index)
        {
            if (index < 1 || index > deposit.MineCap) return 0d;
            int full = Math.Min(deposit.FullYieldMines, deposit.MineCap);
            // Past the full-rate mines the share tapers linearly down to the last one. Full is
            // clamped to the cap, so the divisor is at least 1. Example: cap 13 with 5 full mines
            // gives mine 6 8/9 and mine 13 1/9.
            return index <= full ? 1d : (deposit.MineCap + 1 - index) / (double)(deposit.MineCap + 1 - full);
        }

        public static string CapText(int mines, int cap) => mines.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "/" + cap.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A region's total output: mines run 1..min(mines, cap), each a MineYield share of
        /// KgPerFullMine. Mines beyond the cap add nothing.</summary>
        public static double RegionYieldKg(ResourceDeposit deposit, int mines)
        {
            double sum = 0d;
            // A zero or negative mine count gives 0. Example: cap 3 with one full mine gives 1 +
            // 2/3 + 1/3, two full mines' worth.
            for (int i = 1, n = Math.Min(mines, deposit.MineCap); i <= n; i++)
                sum += MineYield(deposit, i);
            return sum * deposit.KgPerFullMine;
        }

        /// <summary>
        /// Keyed by body reference and held only while the body lives. The layout is built on first
        /// read, so a later change to the same body's profile is not picked up.
        /// </summary>
        private static readonly ConditionalWeakTable<CelestialBody, IReadOnlyList<ResourceDeposit>> Cache = new();

        /// <summary>The body's deposit layout, generated once and cached. A manually authored body gets its
        /// authored list.</summary>
        public static IReadOnlyList<ResourceDeposit> Of(CelestialBody body)
        {
            return Cache.GetValue(body, Generate);
        }

        /// <summary>The live survey beside the cached table: a survey that holds no legacy entry for this
        /// body gives back the cached array.</summary>
        public static IReadOnlyList<ResourceDeposit> Of(CelestialBody body, ResourceSurvey survey)
        {
            return survey.HasLegacy(body.Id) ? survey.WithLegacy(body) : Of(body);
        }

        /// <summary>A deposit by id: the active table wins; other ids resolve through the legacy table;
        /// anything else is null.</summary>
        public static ResourceDeposit ById(CelestialBody body, string depositId)
        {
            IReadOnlyList<ResourceDeposit> all = Of(body);
            for (int i = 0; i < all.Count; i++)
                if (all[i].Id == depositId) return all[i];
            // Only the cached table is searched here, never a survey.
            return LegacyResourceDeposits.ById(body, depositId);
        }

        /// <summary>The deposit an angle falls in: a containing legacy deposit wins, else the nearest
        /// containing one; null when none contains it.</summary>
        public static ResourceDeposit At(CelestialBody body, double angle)
        {
            return At(Of(body), body, angle);
        }

        public static ResourceDeposit At(CelestialBody body, double angle, ResourceSurvey survey)
            => At(Of(body, survey), body, angle);

        public static ResourceDeposit At(IReadOnlyList<ResourceDeposit> all, CelestialBody body, double angle)
        {
            ResourceDeposit near = null;
            double nearD = double.PositiveInfinity;
            for (int i = 0; i < all.Count; i++)
            {
                ResourceDeposit d = all[i];
                double gap = Math.Abs(Delta(angle, d.CenterAngle));
                if (gap > d.HalfWidthRad(body.Radius)) continue;
                // A containing legacy deposit returns at once, even when a generated one is
                // nearer. Among the rest the smallest gap wins, the earlier one on a tie.
                if (d.Legacy) return d;
                if (gap < nearD) { near = d; nearD = gap; }
            }
            return near;
        }
        /// <summary>Shortest signed delta, (-PI, PI].</summary>
        public static double Delta(double from, double to)
        {
            double d = Normalize(to - from);
            // Example: from 350° to 10° gives +20°, and from 10° to 350° gives -20°. Exactly half
            // a turn comes out as +π.
            return d > Math.PI ? d - 2d * Math.PI : d;
        }

        public static double Normalize(double angle)
        {
            // Non-finite angles map to 0 so NaN never reaches sectors or placement.
            if (!double.IsFinite(angle)) return 0d;
            double tau = 2d * Math.PI;
            double result = angle % tau;
            // C# % keeps the dividend's sign, so a negative remainder is lifted by one turn.
            return result < 0d ? result + tau : result;
        }

        /// <summary>The guaranteed floor plus the circumference over <see cref="RegionArcMetres"/>, clamped to
        /// <see cref="MaxGeneratedRegions"/>.</summary>
        public static int GeneratedRegionCount(CelestialBody body, int guaranteed)
        {
            int surface = (int)Math.Round(2d * Math.PI * body.Radius / RegionArcMetres);
            // Example: radius 600 km with three guaranteed kinds gives 3 770 km / 3 000 km,
            // rounded to 1, so 4 regions.
            return Math.Clamp(guaranteed + surface, guaranteed, MaxGeneratedRegions);
        }

        /// <summary>Probes for the fallback placement.</summary>
        private const int FallbackTries = 64;
        /// <summary>Salt for the per-body region generator seed.</summary>
        private const ulong RegionSalt = 6829438486553103197UL;
        /// <summary>Placement tries per region.</summary>
        private const int PlacementTries = 8;
        /// <summary>Steepness sampling: samples across the region, the flat-enough threshold, the half-span of
        /// each height difference, and the cap on the probed half-width.</summary>
        private const int SlopeSamples = 3;
        private const double FlatEnoughSteepness = 0.02d;
        private const double SlopeHalfSpanMeters = 10d;
        private const double SlopeProbeHalfMeters = 1000d;
        /// <summary>Attempts rolled one by one before the rest fold into one roll.</summary>
        public const int MaxRolledAttempts = 8;
        /// <summary>Salt for the folded roll.</summary>
        private const ulong FoldSalt = 0xD1B54A32D192ED03UL;

        /// <summary>The layout from the body's own resource profile.</summary>
        internal static IReadOnlyList<ResourceDeposit> Generate(CelestialBody body) => Generate(body, ResourceProfile.Of(body));

        /// <summary>The Settings preview's form: the SAME generator the draft body would get, over a profile
        /// passed in rather than read from <see cref="CelestialBody.AuthoredResources"/> — so the preview
        /// is the layout the authored text produces, named by a body that does not exist yet.</summary>
        public static IReadOnlyList<ResourceDeposit> Preview(CelestialBody body, BodyResources profile) => Generate(body, profile);

        private static IReadOnlyList<ResourceDeposit> Generate(CelestialBody body, BodyResources profile)
        {
            if (!ResourceProfile.HasGround(body)) return Array.Empty<ResourceDeposit>();

            ResourceRegionPlan regions = profile.Regions;
            // A profile with no region plan and no deposit count yields nothing, whatever its
            // abundances.
            if (regions == null && profile.DepositCount == 0) return Array.Empty<ResourceDeposit>();

            // Hand-authored regions are taken as written.
            if (regions is { Mode: ResourceRegionMode.Manual }) return Manual(body, regions.List, MineCapFor(body));

            // Nothing to mine.
            double sum = profile.Metal + profile.Rare + profile.Fuel;
            // Written as !(x > 0) so a NaN Exotic also counts as none.
            if (sum <= 0d && !(profile.Exotic > 0d)) return Array.Empty<ResourceDeposit>();

            // The seed depends on the body id alone, so a body keeps its layout across runs. All
            // draws below come in a fixed order: adding, removing or reordering one changes every
            // body's layout and region ids.
            var rng = new Rng(Hash(body.Id) ^ RegionSalt);
            var materials = new List<ResourceKind>(17);  // 16 ceiling + one Exotic
            if (profile.Metal > 0d) materials.Add(ResourceKind.Metal);
            if (profile.Rare > 0d) materials.Add(ResourceKind.Rare);
            if (profile.Fuel > 0d) materials.Add(ResourceKind.Fuel);
            int guaranteed = materials.Count;
            // Because of the short-circuit, this draw is taken only when Exotic is positive, so
            // giving a body any Exotic shifts every later draw. Example: Exotic 0.05 gives a 0.3
            // chance.
            bool exotic = profile.Exotic > 0d && rng.Next() < profile.Exotic * ExoticRegionOdds;
            int surface;
            if (regions is { Mode: ResourceRegionMode.Random })
            {
                // The else below clears exotic whenever no slot is free, so it is never appended
                // later.
                surface = Math.Clamp(regions.Count ?? guaranteed, 0, MaxSectors);
                // An Exotic region takes one of the author's slots when there is room past the guaranteed
                // ones; otherwise it is dropped.
                if (exotic && surface > guaranteed) surface--; else exotic = false;
            }
            else surface = GeneratedRegionCount(body, guaranteed);

            // Kinds are listed Metal, Rare, Fuel, so a short author count drops Fuel first, then
            // Rare.
            if (materials.Count > surface) materials.RemoveRange(surface, materials.Count - surface);
            if (sum <= 0d)
            {
                materials.Clear();                    // exotic-only body: a single Exotic region
                if (surface > 0 || exotic) materials.Add(ResourceKind.Exotic);
                exotic = false;
                // Setting surface to the count stops the fill loop from calling PickKind with a
                // zero sum.
                surface = materials.Count;
            }
            while (materials.Count < surface) materials.Add(PickKind(profile, sum, rng.Next()));
            // Appended past surface, so the list can exceed the 16-region ceiling by one.
            if (exotic) materials.Add(ResourceKind.Exotic);
            int n = materials.Count;
            if (n == 0) return Array.Empty<ResourceDeposit>();

            // Shuffle so the kinds do not sit in a fixed order around the body.
            for (int i = materials.Count - 1; i > 0; i--)
            {
                // Next is below 1, so j never exceeds i.
                int j = (int)(rng.Next() * (i + 1));
                (materials[j], materials[i]) = (materials[i], materials[j]);
            }
            int full = FullYieldMinesFor(MineCapFor(body));
            double width = 2d * Math.PI / n;
            // Example: radius 600 km with four regions gives a width of π/2 and an arc of about
            // 942 km. The size draw then gives 75 to 150 km, and the 25 to 50 km cap wins.
            double halfArc = width * body.Radius;       // one slot's arc, metres
            double scanFrom = rng.Next() * 2d * Math.PI;
            var deposits = new List<ResourceDeposit>(n);
            List<(int slot, ResourceKind kind, int richness, double halfWidth, DepositDetection detection, double width)> pleaded = null;
            // Per slot, in a fixed draw order: richness, width cap, size, detection, knob, placement offset.
            for (int slot = 0; slot < n; slot++)
            {
                // Every slot takes all six draws before placement, and placement draws nothing. A
                // slot that fails to place therefore does not shift the draws of later slots.
                ResourceKind kind = materials[slot];
                int richness = PickRichness(ResourceProfile.Abundance(profile, kind), rng.Next());
                double halfW = MaxRegionHalfWidthMeters * (1d + rng.Next());
                double size = Math.Min(halfArc * SlotHalfWidthShare * (1d + rng.Next()), halfW);
                // The floor is itself capped at 8% of the slot arc, so on a tiny body it cannot
                // push a region past that share.
                size = Math.Max(size, Math.Min(MinRegionHalfWidthMeters, halfArc * SlotHalfWidthShare));
                DepositDetection detection = PickDetection(richness, rng.Next());
                // Richness 1 gives 0.34 to 0.54. Richness 3 gives 0.78 to 0.98 before the 0.95
                // clamp.
                double knob = Math.Clamp(0.12d + 0.22d * richness + rng.Next() * SlotMargin, 0.05d, 0.95d);
                double placed = rng.Next();

                // Search the slot from SlotMargin over 0.6 of its width for the flattest dry spot.
                double from = scanFrom + slot * width;
                // The angle may lie past 2π here. It is normalized when stored, and SectorOf
                // normalizes its own copy.
                double angle = FlattestDry(body, size, placed, from + SlotMargin * width, 0.6d * width);
                if (double.IsNaN(angle))
                {
                    (pleaded ??= new()).Add((slot, kind, richness, size, detection, knob));
                    continue;                             // retried below
                }
                // Ids carry the slot index after the shuffle plus the kind, so they are unique
                // within the layout.
                deposits.Add(new ResourceDeposit(IdOf(body.Id, slot, kind), body.Id, SectorOf(body, angle), kind,
                    richness, Normalize(angle), size, detection, knob, MineCapFor(body), full));
            }

            // A kind that found no dry spot in its slot gets one fallback anywhere clear, unless another region
            // already carries it; Exotic is never retried. A second miss drops the region.
            if (pleaded != null)
                foreach (var (slot, kind, richness, size, detection, knob) in pleaded)
                {
                    // HasKind also sees fallback regions added earlier in this loop.
                    if (kind == ResourceKind.Exotic || HasKind(deposits, kind)) continue;
                    double angle = FirstDryClear(body, deposits, size);
                    if (double.IsNaN(angle)) continue;
                    deposits.Add(new ResourceDeposit(IdOf(body.Id, slot, kind), body.Id, SectorOf(body, angle), kind,
                        richness, Normalize(angle), size, detection, knob, MineCapFor(body), full));
                }

            return deposits.ToArray();
        }

        /// <summary>An authored list in authored order, at most <see cref="MaxSectors"/> rows: richness clamped to
        /// 1..3, the cap to 1..50, the half-width to half the circumference; detection (unless authored) and the
        /// knob roll per id.
        /// <param name="bodyCap">The body's cap, used where a row authors none.</param></summary>
        private static IReadOnlyList<ResourceDeposit> Manual(CelestialBody body, IReadOnlyList<AuthoredResourceRegion> authored, int bodyCap)
        {
            var deposits = new List<ResourceDeposit>(authored.Count);
            double halfCircumference = Math.PI * body.Radius;
            for (int slot = 0; slot < authored.Count && slot < MaxSectors; slot++)
            {
                AuthoredResourceRegion d = authored[slot];
                // The slot index is still used up, so later rows keep ids tied to their authored
                // position.
                if (!double.IsFinite(d.Angle) || d.WidthMeters <= 0d) continue;  // defensive

                string id = ManualIdOf(body.Id, slot, d.Resource);
                int richness = Math.Clamp(d.Richness, 1, 3);
                int cap = Math.Clamp(d.MineCap ?? bodyCap, 1, 50);
                // The rolls depend only on the id, that is, on row position and kind. When
                // Detection is authored no draw is taken for it, and the knob takes the first draw
                // instead of the second.
                var rng = new Rng(Hash(id));   // per-id seed
                DepositDetection detection = d.Detection ?? PickDetection(richness, rng.Next());
                double knob = Math.Clamp(0.12d + 0.22d * richness + rng.Next() * SlotMargin, 0.05d, 0.95d);
                double angle = Normalize(d.Angle);

                // The half-width is half the authored width, capped at half the circumference so
                // one region covers at most the whole body.
                deposits.Add(new ResourceDeposit(id, body.Id, SectorOf(body, angle), d.Resource,
                    richness, angle, Math.Min(d.WidthMeters / 2d, halfCircumference), detection, knob, cap, FullYieldMinesFor(cap)));
            }
            return deposits.ToArray();
        }

        private static bool HasKind(List<ResourceDeposit> list, ResourceKind kind)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Kind == kind) return true;
            return false;
        }

        /// <summary>Tries <see cref="PlacementTries"/> golden-ratio spaced points across [from, from + span],
        /// skips authored ocean, keeps the flattest and stops at the first flat enough one. NaN when every
        /// point is wet.</summary>
        private static double FlattestDry(CelestialBody body, double half, double placed, double from, double span)
        {
            const double kStep = 0.618034d;               // golden-ratio low discrepancy
            double best = double.NaN;
            double bestSteep = double.PositiveInfinity;
            double probeHalf = Math.Min(half, SlopeProbeHalfMeters);
            for (int k = 0; k < PlacementTries; k++)
            {
                // Frac of a golden-ratio stride spreads the eight tries evenly over the span,
                // whatever placed is.
                double angle = from + Frac(placed + k * kStep) * span;
                if (body.IsAuthoredOceanAt(angle)) continue;
                // Passing bestSteep lets Steepness stop early. A cut-short result is already at
                // least bestSteep and is rejected below, so stopping early never changes the pick.
                double steep = Steepness(body, angle, probeHalf, bestSteep);
                if (steep < bestSteep)
                {
                    bestSteep = steep;
                    best = angle;
                    // 0.02 is a 0.4 m rise across the 20 m run.
                    if (steep <= FlatEnoughSteepness) break;   // flat enough
                }
            }
            return best;
        }

        /// <summary>The first of <see cref="FallbackTries"/> evenly spaced dry angles clear of every placed
        /// deposit; NaN when there is none.</summary>
        private static double FirstDryClear(CelestialBody body, List<ResourceDeposit> placed, double half)
        {
            double probe = half / body.Radius;
            for (int tri = 0; tri < FallbackTries; tri++)
            {
                // Probes sit 5.625° apart, half a step off zero, and do not depend on the
                // generator.
                double angle = (tri + 0.5d) * 2d * Math.PI / FallbackTries;
                if (body.IsAuthoredOceanAt(angle)) continue;
                bool clear = true;
                for (int p = 0; p < placed.Count && clear; p++)
                    clear = Math.Abs(Delta(angle, placed[p].CenterAngle)) > probe + placed[p].HalfWidthRad(body.Radius);
                if (clear) return angle;
            }
            return double.NaN;
        }

        /// <summary>The generated id: body id, "#R", the slot index, ':' and the kind letter.</summary>
        public static string IdOf(string bodyId, int index, ResourceKind kind)
            => bodyId + "#R" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + KindLetter(kind);

        /// <summary>The same packing with 'M', so a hand id can never equal a generated one.</summary>
        public static string ManualIdOf(string bodyId, int index, ResourceKind kind)
            => bodyId + "#M" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + KindLetter(kind);

        /// <summary>The kind letter region ids end with.</summary>
        internal static char KindLetter(ResourceKind kind) => kind switch
        {
            ResourceKind.Metal => 'm', ResourceKind.Rare => 'r', ResourceKind.Exotic => 'x', _ => 'f',
        };

        public static bool IsWellFormedId(string bodyId, string depositId) =>
            IsRegionId(bodyId, depositId) || LegacyResourceDeposits.IsWellFormedId(bodyId, depositId);

        /// <summary>The legacy id shape, as opposed to the region shape.</summary>
        public static bool IsLegacyId(string bodyId, string depositId)
            => LegacyResourceDeposits.IsWellFormedId(bodyId, depositId);

        private static bool IsRegionId(string bodyId, string depositId)
        {
            if (string.IsNullOrEmpty(bodyId) || string.IsNullOrEmpty(depositId)) return false;
            if (depositId.Length <= bodyId.Length + 2 || !depositId.StartsWith(bodyId, StringComparison.Ordinal)
                || depositId[bodyId.Length] != '#' || depositId[bodyId.Length + 1] is not ('R' or 'M')) return false;
            int at = bodyId.Length + 2;
            // 31 is the highest slot any layout produces, since both generators and Manual stop at
            // MaxSectors slots. Exactly ':' and one kind letter must follow.
            if (!Number(depositId, ref at, max: 31) || at + 2 != depositId.Length || depositId[at] != ':') return false;
            return depositId[at + 1] is 'f' or 'm' or 'r' or 'x';
        }

        /// <summary>Strict decimal at <paramref name="at"/>: no sign, no leading zero, at most four digits,
        /// at most <paramref name="max"/>.</summary>
        internal static bool Number(string text, ref int at, int max)
        {
            int start = at, value = 0;
            while (at < text.Length && text[at] is >= '0' and <= '9' && at - start < 4) value = value * 10 + (text[at++] - '0');
            if (at == start) return false;                 // needs a digit
            if (at < text.Length && text[at] is >= '0' and <= '9') return false;  // too many digits
            if (at - start > 1 && text[start] == '0') return false;  // "01" is not "1"
            return value <= max;
        }

        /// <summary>A kind drawn in proportion to the Metal, Rare and Fuel abundances.</summary>
        private static ResourceKind PickKind(BodyResources profile, double sum, double u)
        {
            double pick = u * sum;
            // Cumulative pick. Example: Metal 0.5, Rare 0.3, Fuel 0.2 and u 0.6 leave 0.1 after
            // Metal and -0.2 after Rare, so Rare.
            if ((pick -= profile.Metal) < 0d) return ResourceKind.Metal;
            if ((pick -= profile.Rare) < 0d) return ResourceKind.Rare;
            // Reached by Fuel's share or by rounding. Without Fuel it falls back to whichever of
            // Metal and Rare is present.
            return profile.Fuel > 0d ? ResourceKind.Fuel : profile.Metal > 0d ? ResourceKind.Metal : ResourceKind.Rare;
        }

        /// <summary>Richness 3, 2 or 1; the richer outcomes grow likelier with abundance.</summary>
        internal static int PickRichness(double abundance, double u)
        {
            // Example: abundance 0.5 gives richness 3 at 14%, 2 at 28% and 1 at 58%.
            double poor = 0.06d + 0.16d * abundance;
            double middle = 0.22d + 0.12d * abundance;
            return u < poor ? 3 : u < poor + middle ? 2 : 1;
        }

        /// <summary>
        /// Richness 3 is never Sampling.
        /// </summary>
        internal static DepositDetection PickDetection(int richness, double u) => richness switch
        {
            3 => u < 0.6d ? DepositDetection.DeepSpace : DepositDetection.Geo,
            2 => u < 0.35d ? DepositDetection.DeepSpace : u < 0.8d ? DepositDetection.Geo : DepositDetection.Sampling,
            _ => u < 0.2d ? DepositDetection.DeepSpace : u < 0.65d ? DepositDetection.Geo : DepositDetection.Sampling,
        };

        /// <summary>Floor-frac into [0, 1).</summary>
        internal static double Frac(double x) => x - Math.Floor(x);

        /// <summary>The largest height difference across <see cref="SlopeSamples"/> points spread over
        /// ±<paramref name="halfWidthMeters"/>, each measured over ±<see cref="SlopeHalfSpanMeters"/>, as rise
        /// over run; stops early once it reaches <paramref name="giveUpAt"/>.</summary>
        internal static double Steepness(CelestialBody body, double angle, double halfWidthMeters, double giveUpAt = double.PositiveInfinity)
        {
            Terrain terrain = body.AuthoredTerrain;
            double radius = body.Radius;
            // A zero, negative or NaN radius reads as flat.
            if (!(radius > 0d)) return 0d;
            double span = SlopeHalfSpanMeters / radius;
            double worst = 0d;
            double run = 2d * SlopeHalfSpanMeters;
            for (int i = 0; i < SlopeSamples; i++)
            {
                // With three samples the points fall at -h, 0 and +h around the angle.
                double at = angle + (2d * i / (SlopeSamples - 1) - 1d) * halfWidthMeters / radius;
                double rise = Math.Abs(terrain.PlacementHeightAt(at + span) - terrain.PlacementHeightAt(at - span));
                if (rise > worst) worst = rise;
                if (worst / run >= giveUpAt) break;
            }
            return worst / run;
        }

        /// <summary>FNV-1a 64 over the string's chars.</summary>
        internal static ulong Hash(string text)
        {
            // Hashes whole UTF-16 chars. Unlike string.GetHashCode, which .NET randomizes per
            // process, it is stable across runs, and every seed here relies on that.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 1099511628211UL;
            }
            return hash;
        }

        /// <summary>Exact-count simulation: any of the last EIGHT attempts found it — the
        /// generator reseeds per attempt (Hash(depositId) ^ attempt*SALT ^ salt), so seeking is free — else the
        /// earlier stretch from <paramref name="first"/> folds to ONE roll at 1 − (1 − p)^count and the last
        /// eight roll exactly. count ≤ 8 degenerates to the exact walk; p saturates at one. Cost O(8), never
        /// O(attempt count).</summary>
        public static bool AnyAttemptFinds(ulong depositIdHash, long first, long last, ulong salt, double chance)
        {
            if (first > last || !(chance > 0d)) return false;
            // Spans of eight or more roll only the last eight exactly. Shorter spans roll every
            // attempt.
            long exactFirst = last - first >= PlacementTries ? last - PlacementTries + 1 : first;
            for (long a = last; a >= exactFirst; a--) if (Roll(depositIdHash, a, salt) < chance) return true;
            long folded = exactFirst - first;
            if (folded <= 0) return false;
            // Example: chance 0.01 over attempts 0 to 99 rolls 92 to 99 exactly and folds the 92
            // earlier ones into 1 - 0.99^92, about 0.60.
            double p = chance >= 1d ? 1d : 1d - Math.Pow(1d - chance, folded);
            // FoldSalt and the folded count keep this roll apart from every exact attempt's roll.
            // It also depends on first, so the same window must be passed each time to get the
            // same answer.
            return Roll(depositIdHash ^ FoldSalt, first, salt ^ unchecked((ulong)(folded * -4658895280553007687L))) < p;
        }

        /// <summary>The roll for one attempt on a deposit: a pure function of id, attempt and salt.</summary>
        public static double Roll(string depositId, long attempt, ulong salt)
            => Roll(Hash(depositId), attempt, salt);

        /// <summary>The hoisted form: hash the deposit id ONCE and roll across attempts — the exact stream the
        /// string form feeds.</summary>
        public static double Roll(ulong depositIdHash, long attempt, ulong salt)
        {
            // Each attempt reseeds, so any attempt's roll can be computed without drawing the
            // earlier ones.
            var rng = new Rng(depositIdHash ^ (ulong)(attempt * -7046029254386353131L) ^ salt);
            return rng.Next();
        }

        // SplitMix64, doubles in [0, 1).
        internal struct Rng
        {
            /// <summary>
            /// This is a mutable struct, so a copy carries its own state. Passing an Rng by value
            /// forks the stream instead of advancing it.
            /// </summary>
            private ulong _state;
            public Rng(ulong seed) { _state = seed; }
            public double Next()
            {
                ulong z = _state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                // The top 53 bits times 2^-53 give a double in [0, 1) that never reaches 1.
                return ((z ^ (z >> 31)) >> 11) * (1d / 9007199254740992d);
            }
        }
    }
}
