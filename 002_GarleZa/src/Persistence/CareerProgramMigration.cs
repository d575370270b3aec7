using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Persistence;

/// <summary>Structured migration from context-free v1 unlock ids to durable v2 unlock facts.</summary>
public static class CareerProgramMigration
{
    /// <summary>Saves outside story mode are always supported; story saves need a career version from 0 to 2.</summary>
    public static bool Supports(Savegame save)
        => save.Mode != "story" || (save.CareerVersion >= 0 && save.CareerVersion <= 2);

    public static Savegame Upgrade(Savegame save)
    {
        // Saves that already have a program, or are not story saves, come back unchanged, so
        // upgrading twice is harmless.
        if (save.Program != null || save.Mode != "story") return save;
        if (!Supports(save)) throw new LegacyCareerSaveException(save.Name);
        var catalog = ProgramResearchCatalog.Stock;
        var owned = new HashSet<string>(System.StringComparer.Ordinal);

        // Unknown part ids are skipped; each known part grants its required
        // technology together with that technology's prerequisites.
        foreach (var id in save.UnlockedPartIds)
        {
            var def = PartCatalog.TryById(id);
            if (def != null) AddWithPrerequisites(PartChoice.From(def));
        }
        // Parts already on the launch design and on vessels also grant their technologies, so
        // nothing the save already uses is left locked.
        foreach (var choice in save.UnlockedPartChoices) AddWithPrerequisites(choice);
        AddRequiredParts(save.LaunchBlueprint);
        foreach (var vessel in save.Vessels) AddRequiredParts(vessel.Blueprint);

        // Negative research XP is clamped to 0.
        var economy = ProgramEconomy.FromSnapshot(50000L,
            System.Math.Max(0, save.ResearchXp), [], owned, 0);
        return save with
        {
            CareerVersion = 2,
            Program = ProgramSave.Capture(new ProgramState(ProgramRules.Career, economy)),
            AcceptedMissionId = null,
        };

        void AddTechnology(string id)
        {
            // owned.Add stops repeats, so shared or cyclic prerequisites end the recursion. An id
            // missing from the catalog is still marked owned but not expanded, and a null id is
            // ignored.
            if (id == null || !owned.Add(id) || catalog.TryById(id) is not { } tech) return;
            foreach (var prerequisite in tech.PrerequisiteIds) AddTechnology(prerequisite);
        }

        void AddWithPrerequisites(PartChoice choice)
        {
            if (catalog.TryRequiredTechnology(choice, out var id)) AddTechnology(id);
        }

        void AddRequiredParts(GridBlueprint blueprint)
        {
            foreach (var placed in blueprint.Parts)
                if (PartCatalog.Resolve(placed) is { } def) AddWithPrerequisites(PartChoice.From(def));
        }
    }
}
