/*
 * Gates custom-flight technology by research state. Quote checks a technology against the catalog,
 * rules and economy and reports the first refusal, and Purchase spends science only when that
 * quote allows it. The availability checks map parts, sized variants, placed propellant loads and
 * capabilities to their required technologies. Every method uses the stock research catalog when
 * none is passed.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>Atomic quote/purchase gateway for custom-flight technology research.</summary>
public static class ProgramResearch
{
    public static ProgramResearchQuote Quote(
        ProgramRules rules, ProgramEconomy economy, string? technologyId,
        ProgramResearchCatalog? catalog = null)
    {
        catalog ??= ProgramResearchCatalog.Stock;
        var technology = catalog.TryById(technologyId);
        // Prerequisites not yet researched; an unknown technology yields an empty list.
        var missing = technology?.PrerequisiteIds
            .Where(id => !economy.ResearchedTechnologyIds.Contains(id)).ToArray() ?? [];
        // Refusals are checked in a fixed order, so only the first failing rule is reported:
        // unknown id, then disabled research, already researched, missing prerequisites and
        // science. For example, 40 science against a cost of 100 gives NotEnoughScience.
        var refusal = technology is null
            ? ProgramResearchRefusal.UnknownTechnology
            : !rules.Research ? ProgramResearchRefusal.ResearchDisabled
            : economy.ResearchedTechnologyIds.Contains(technologyId!)
                ? ProgramResearchRefusal.AlreadyResearched
            : missing.Length > 0 ? ProgramResearchRefusal.PrerequisitesMissing
            : economy.Science < technology.ScienceCost
                ? ProgramResearchRefusal.NotEnoughScience
            : ProgramResearchRefusal.None;
        return new ProgramResearchQuote(technologyId, technology?.ScienceCost ?? 0,
            economy.Science, Array.AsReadOnly(missing), refusal);
    }

    public static ProgramResearchPurchaseResult Purchase(
        ProgramRules rules, ProgramEconomy economy, string? technologyId,
        ProgramResearchCatalog? catalog = null)
    {
        var quote = Quote(rules, economy, technologyId, catalog);
        if (!quote.CanPurchase)
            return new ProgramResearchPurchaseResult(false, quote);
        // The cost is applied as a negative science delta with zero funds, and the technology id
        // is passed as ResearchTechnologyId.
        var applied = economy.TryApply(new ProgramTransaction(
            "research:" + technologyId, 0, -quote.ScienceCost,
            ResearchTechnologyId: technologyId));
        // A rejected transaction keeps the quote's figures but changes its refusal to
        // TransactionRejected.
        var final = applied ? quote : quote with
            { Refusal = ProgramResearchRefusal.TransactionRejected };
        return new ProgramResearchPurchaseResult(applied, final);
    }

    public static bool IsPartAvailable(
        ProgramRules rules, ProgramEconomy economy, PartChoice choice,
        ProgramResearchCatalog? catalog = null)
    {
        catalog ??= ProgramResearchCatalog.Stock;
        // With research off, any choice the research catalog can resolve is available without
        // looking up technologies.
        if (!rules.Research && catalog.TryResolveChoice(choice, out _))
            return true;
        if (!catalog.TryRequiredTechnology(choice, out var technologyId))
        {
            // Parts from families the research catalog does not know fall back to the part
            // catalog's buildable flag; a known family with no technology mapping for this choice
            // is unavailable.
            if (!catalog.ContainsFamily(choice.CatalogId)) return PartCatalog.Resolve(choice) is { Buildable: true };
            return false;
        }
        // A null technology id means the part needs no research.
        return !rules.Research || technologyId is null
            || economy.ResearchedTechnologyIds.Contains(technologyId);
    }

    /// <summary>
    /// Both the part's base choice and, when it has a size preset, its exact sized choice must be
    /// available.
    /// </summary>
    public static bool IsPartAvailable(
        ProgramRules rules, ProgramEconomy economy, PartDef resolvedPart,
        ProgramResearchCatalog? catalog = null) =>
        IsPartAvailable(rules, economy, PartChoice.From(resolvedPart), catalog)
        && (resolvedPart.SizePreset is not { } size
            || IsPartAvailable(rules, economy, new PartChoice(
                resolvedPart.Id, resolvedPart.VariantKey, size.Width, size.Height), catalog));

    /// <summary>
    /// Availability of an actual placed part. Besides the resolved part itself,
    /// a solid propellant load or an exotic fuel load also requires the matching
    /// capability.
    /// </summary>
    public static bool IsPlacedPartAvailable(
        ProgramRules rules, ProgramEconomy economy, GridPart placedPart,
        PartDef resolvedPart, ProgramResearchCatalog? catalog = null) =>
        IsPartAvailable(rules, economy, resolvedPart, catalog)
        && (!SolidPropellant.IsSolidLoaded(placedPart, resolvedPart)
            || IsCapabilityAvailable(rules, economy, ProgramCapability.SolidPropellant, catalog))
        && (!string.Equals(TankFuelLoad.CustomFuel(placedPart, resolvedPart), "Exotic Fuel",
            StringComparison.OrdinalIgnoreCase)
            || IsCapabilityAvailable(rules, economy, ProgramCapability.ExoticPropellant, catalog));

    public static bool IsCapabilityAvailable(ProgramRules rules, ProgramEconomy economy,
        ProgramCapability capability, ProgramResearchCatalog? catalog = null)
    {
        catalog ??= ProgramResearchCatalog.Stock;
        if (!catalog.TryCapabilityTechnology(capability, out var technologyId))
            return false; // missing/unknown content is never silently granted
        // Disabled research or a capability mapped to no technology makes it available; otherwise
        // the mapped technology must be researched.
        return !rules.Research || technologyId is null
               || economy.ResearchedTechnologyIds.Contains(technologyId);
    }

    public static string RefusalText(
        ProgramResearchQuote quote, ProgramResearchCatalog? catalog = null)
    {
        catalog ??= ProgramResearchCatalog.Stock;
        // None yields an empty string, and any unlisted refusal such as TransactionRejected yields
        // the generic message. With a cost of 100 and 40 science, the shortfall text reads "Earn
        // 60 more science."
        return quote.Refusal switch
        {
            ProgramResearchRefusal.None => "",
            ProgramResearchRefusal.ResearchDisabled =>
                Loc.T("All technology is available in this world."),
            ProgramResearchRefusal.UnknownTechnology =>
                Loc.T("This technology is unavailable."),
            ProgramResearchRefusal.AlreadyResearched =>
                Loc.T("Already researched."),
            ProgramResearchRefusal.PrerequisitesMissing =>
                Loc.F("Research {0} first.",
                    string.Join(", ", quote.MissingPrerequisiteIds.Select(id =>
                        Loc.T(catalog.TryById(id)?.Title ?? id)))),
            ProgramResearchRefusal.NotEnoughScience =>
                Loc.F("Earn {0:N0} more science.",
                    quote.ScienceCost - quote.AvailableScience),
            _ => Loc.T("The research purchase could not be completed."),
        };
    }
}
