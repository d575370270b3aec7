/*
 * Captures, for one pad and player, what a colony launch from that pad can draw on: the pad's
 * refusal, the body's name, the budget, the transported supply, the housing seats and the site.
 * Quote and RefusalText then judge any blueprint against that record alone and do not read the
 * world again. A refused pad yields zeroed bills, zero seats and no site.
 */
namespace GarleZa.Core.Colony
{
    public sealed record ColonyLaunchContext(
        ColonyPad Pad,
        string BodyName,
        MaterialBill Budget,
        MaterialBill Transported,
        int HousingSeats,
        bool HousingUnlimited,
        ColonyLaunchRefusal PadRefusal,
        ColonyPadSite? Site)
    {
        /// <summary>
        /// Only Capture sets this, and only for a pad that is not refused. When true, Quote prices
        /// the raw blueprint and marks the quote as consuming stock, instead of preparing the
        /// design against Budget.
        /// </summary>
        public bool ResourceLimits { get; init; }

        public static ColonyLaunchContext Capture(
            Sim.WorldState world,
            ColonyPad pad,
            string? playerKey,
            string? retiringVesselId = null)
        {
            var refusal = ColonyLaunch.PadRefusal(world, pad, playerKey, out var body, out _, retiringVesselId);
            // Falls back to the pad's BodyId when no body came back.
            var bodyName = body?.DisplayName ?? pad.BodyId;
            if (refusal != ColonyLaunchRefusal.None)
                return new ColonyLaunchContext(pad, bodyName, MaterialBill.Zero,
                    MaterialBill.Zero, 0, false, refusal, null);
            // The null-forgiving operator relies on a None refusal having come with a body.
            var budget = ColonyBudget.Measure(world, body!, playerKey, retiringVesselId);
            var reservoir = ColonyLaunch.Supply(world, pad, playerKey, retiringVesselId);
            return new ColonyLaunchContext(
                pad, bodyName, ColonyLaunch.BudgetOf(world, budget, playerKey),
                reservoir?.Available ?? MaterialBill.Zero, budget.HousingSeats,
                ColonyLaunch.HousingUnlimited(world, budget), ColonyLaunchRefusal.None,
                ColonyLaunch.Site(world, pad, retiringVesselId))
            {
                ResourceLimits = ColonyStockPayment.Required(world, playerKey),
            };
        }

        public ColonyLaunchQuote Quote(Rocket.Blueprint.GridBlueprint blueprint)
        {
            var design = ResourceLimits ? blueprint : ColonyLaunch.Prepare(blueprint, Budget);
            var cost = ResourceLimits
                ? MaterialCost.OfBlueprint(design)
                : ColonyLaunch.CostOf(design, Budget);
            var crew = ColonyLaunch.CrewOf(design);
            // An empty design is refused ahead of any pad refusal.
            var verdict = design.Parts.Count == 0
                ? ColonyLaunchRefusal.EmptyDesign
                : PadRefusal;
            // A refused quote still carries the cost and crew, so callers can show them.
            if (verdict != ColonyLaunchRefusal.None)
                return new ColonyLaunchQuote(cost, MaterialBill.Zero, MaterialBill.Zero,
                    crew, 0, verdict);
            var quote = ColonyLaunch.Judge(cost, crew, Budget, Transported,
                HousingSeats, HousingUnlimited)
                with { ConsumesStock = ResourceLimits };
            // The site is checked only after Judge passes, so a budget or housing refusal wins
            // over a site refusal.
            if (quote.Refusal == ColonyLaunchRefusal.None)
                quote = quote with { Refusal = ColonyLaunch.SiteRefusal(Site, design) };
            return quote;
        }

        /// <summary>
        /// Always prepares the blueprint against Budget and uses the captured Site, whatever
        /// ResourceLimits holds.
        /// </summary>
        public string RefusalText(Rocket.Blueprint.GridBlueprint blueprint,
            ColonyLaunchRefusal refusal)
            => ColonyLaunch.Text(refusal, Site, ColonyLaunch.Prepare(blueprint, Budget));
    }
}
