/*
 * Works out the program state that enabling Funding and/or Research would produce, and what that
 * change grants. Change applies every grant to one economy snapshot: starting funds go in once
 * when Funding switches on and the economy shows no funds history. When Research switches on, it
 * walks TechnologiesInUse and applies one transaction per technology that is not yet researched.
 * TechnologiesInUse collects catalog technologies from design parts, packed spares and world-use
 * flags, putting prerequisites before the technologies that need them. The returned record carries
 * the new state together with the funds and technology ids actually granted.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Career;

/// <summary>The program state a change produces, with the funds and technologies it granted.</summary>
public sealed record ProgramSystemsChange(ProgramState Program, long FundsGranted, IReadOnlyList<string> TechnologiesGranted);

/// <summary>
/// Grants the starting wallet and starting research of enabling Funding/Research at a program,
/// as receipt-guarded changes tagged <see cref="ProgramWorldSystems"/>.
/// </summary>
public static class ProgramWorldSystems
{
    /// <summary>
    /// The starting grant uses one fixed receipt id, while research receipts append the technology
    /// id to the prefix below, giving one receipt per technology.
    /// </summary>
    public const string StartingFundsReceiptId = "world-systems:starting-funds";
    public const string ResearchGrantReceiptPrefix = "world-systems:research:";

    /// <summary>
    /// The program as it would stand after enabling the systems <paramref name="rules"/> adds over
    /// <paramref name="current"/>. Starting funds are granted only when the program never held funds;
    /// research is granted for the technologies <paramref name="use"/> already needs.
    /// </summary>
    public static ProgramSystemsChange Change(ProgramState current, ProgramRules rules, ProgramWorldUse use, ProgramResearchCatalog catalog = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(use);

        // All grants below are applied to this snapshot, which becomes the economy of the returned
        // state.
        ProgramEconomy economy = current.Economy.Snapshot();
        long fundsGranted = 0;
        // Funds are granted only when Funding goes from off to on and TryApply succeeds; otherwise
        // fundsGranted stays 0. Example: funding was off, funds and debt are 0 and no transaction
        // moved either, so 50000 is granted.
        if (rules.Funding
            && !current.Rules.Funding
            && NeverHeldFunds(economy)
            && economy.TryApply(new ProgramTransaction(StartingFundsReceiptId, 50000L, 0)))
        {
            fundsGranted = 50000L;
        }

        var granted = new List<string>();
        // Research is granted only when it goes from off to on. Ids come in prerequisite-first
        // order, and an id is reported as granted only when its transaction applies.
        if (rules.Research && !current.Rules.Research)
        {
            foreach (string technologyId in TechnologiesInUse(use, catalog))
            {
                if (economy.ResearchedTechnologyIds.Contains(technologyId))
                    continue;
                if (economy.TryApply(new ProgramTransaction(ResearchGrantReceiptPrefix + technologyId, 0L, 0, ResearchTechnologyId: technologyId)))
                    granted.Add(technologyId);
            }
        }

        // The new state takes the requested rules and carries over current contracts, milestones
        // and launch checkpoint.
        return new ProgramSystemsChange(
            new ProgramState(rules, economy, current.Contracts.Snapshot(), current.Milestones.Snapshot(), current.LaunchCheckpointId),
            fundsGranted,
            granted.AsReadOnly());
    }

    /// <summary>
    /// The catalog technologies the program's designs and activities use, prerequisites first.
    /// </summary>
    public static IReadOnlyList<string> TechnologiesInUse(ProgramWorldUse use, ProgramResearchCatalog catalog = null)
    {
        // A null catalog falls back to the stock catalog.
        catalog ??= ProgramResearchCatalog.Stock;
        var ordered = new List<string>();
        // Ordinal set shared by every design, part and flag, so each technology appears once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (Rocket.Blueprint.GridBlueprint design in use.Designs)
        {
            if (design is null)
                continue;

            foreach (Rocket.Blueprint.GridPart part in design.Parts)
                AddParts(part);
            foreach (KeyValuePair<string, IReadOnlyList<Sim.InventoryItem>> store in Sim.PackedSpares.Stores(design))
            foreach (Sim.InventoryItem item in store.Value)
            {
                // Spares with a count of zero or less add no technologies.
                if (item.Count > 0)
                    AddParts(item.Part);
            }
        }

        if (use.FlightPrograms)
            AddForCapability(ProgramCapability.FlightAutomation);
        if (use.CrewOnEva)
            AddForCapability(ProgramCapability.Eva);
        if (use.BeyondHomeStar)
            AddForCapability(ProgramCapability.InterstellarTravel);

        return ordered.AsReadOnly();

        // Depth-first: marking the id as seen before recursing stops prerequisite cycles, and
        // appending it after its prerequisites gives the order. Example: if B needs A, Add("B")
        // yields A, B. Ids that the catalog does not know are dropped, but the technologies that
        // depend on them are still added.
        void Add(string id)
        {
            if (id is null || seen.Contains(id))
                return;
            ProgramResearchTechnology technology = catalog.TryById(id);
            if (technology is null)
                return;
            seen.Add(id);
            foreach (string prerequisite in technology.PrerequisiteIds)
                Add(prerequisite);
            ordered.Add(id);
        }

        void AddForCapability(ProgramCapability capability)
        {
            if (catalog.TryCapabilityTechnology(capability, out string technologyId))
                Add(technologyId);
        }

        void AddForChoice(Rocket.Parts.PartChoice choice)
        {
            if (catalog.TryRequiredTechnology(choice, out string technologyId))
                Add(technologyId);
        }

        void AddParts(Rocket.Blueprint.GridPart part)
        {
            Rocket.Parts.PartDef definition = Rocket.Parts.PartCatalog.Resolve(part);
            if (definition is null)
                return;

            AddForChoice(Rocket.Parts.PartChoice.From(definition));
            // A part with a size preset is also checked as a choice at those preset dimensions.
            if (definition.SizePreset is (double width, double length))
                AddForChoice(new Rocket.Parts.PartChoice(definition.Id, definition.VariantKey, width, length));

            if (Rocket.Parts.SolidPropellant.IsSolidLoaded(part, definition))
                AddForCapability(ProgramCapability.SolidPropellant);
            if (string.Equals(Rocket.Parts.TankFuelLoad.CustomFuel(part, definition), "Exotic Fuel", StringComparison.OrdinalIgnoreCase))
                AddForCapability(ProgramCapability.ExoticPropellant);
            // Clusters count only when the part sets a multiplier above 1 and its definition
            // supports it.
            if (part.EngineMultiplier > 1 && definition.SupportsEngineMultiplier)
                AddForCapability(ProgramCapability.EngineClusters);
            if (part.FairingIsCargoBay)
                AddForCapability(ProgramCapability.CargoBays);
        }
    }

    /// <summary>
    /// A zero balance alone is not enough: any past transaction that moved funds or debt means the
    /// program has held funds.
    /// </summary>
    private static bool NeverHeldFunds(ProgramEconomy economy)
    {
        if (economy.Funds != 0 || economy.AdvanceDebt != 0)
            return false;
        foreach (ProgramTransaction transaction in economy.Transactions.Values)
        {
            if (transaction.FundsDelta != 0 || transaction.DebtDelta != 0)
                return false;
        }

        return true;
    }
}
