/*
 * Holds the career's chapters, missions and progression catalog together, and checks them on
 * construction by throwing one ArgumentException that lists every problem found. Chapters are
 * indexed by id, so a duplicate id fails before validation runs. Validation walks the missions in
 * catalog order and compares each critical mission with the critical mission before it. It then
 * appends the progression catalog's own errors. A stock instance is cached together with the
 * part-catalog generation it was built from, and is rebuilt under a lock once that generation
 * changes.
 */
using GarleZa.Core.Missions;

namespace GarleZa.Core.Career;

/// <summary>
/// A career chapter keyed by Id in CareerCatalog. Requirements defaults to an empty
/// ProgressionRequirement rather than null.
/// </summary>
public sealed class CareerChapterDef
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Promise { get; init; }
    public int Order { get; init; }
    public ProgressionRequirement Requirements { get; init; } = new();
}

/// <summary>Pure career graph: chapter → mission → progression rewards.</summary>
public sealed class CareerCatalog
{
    public const string FinaleMissionId = "mars_flag";
    public const string EvilTwinChapterId = "evil_twin";
    public const string HumanityPlanBChapterId = "plan_b";
    private readonly Dictionary<string, CareerChapterDef> _chaptersById;

    /// <summary>
    /// True only for the two ids EvilTwinChapterId and HumanityPlanBChapterId, compared as exact
    /// strings, so a null or differently cased id gives false.
    /// </summary>
    public static bool IsSideMissionGateChapter(string chapterId) =>
        chapterId is EvilTwinChapterId or HumanityPlanBChapterId;

    public CareerCatalog(
        IReadOnlyList<CareerChapterDef> chapters,
        MissionCatalog missions,
        CareerProgressionCatalog progression)
    {
        Chapters = chapters;
        Missions = missions;
        Progression = progression;
        _chaptersById = new Dictionary<string, CareerChapterDef>();
        foreach (var chapter in chapters)
        {
            // TryAdd rejects a chapter whose id is already present, so a duplicate fails
            // immediately instead of replacing the earlier chapter.
            if (!_chaptersById.TryAdd(chapter.Id, chapter)) throw new ArgumentException($"Duplicate career chapter '{chapter.Id}'.");
        }
        Validate();
    }

    public IReadOnlyList<CareerChapterDef> Chapters { get; }

    public MissionCatalog Missions { get; }

    public CareerProgressionCatalog Progression { get; }

    /// <summary>
    /// Throws KeyNotFoundException for an id that no chapter has.
    /// </summary>
    public CareerChapterDef Chapter(string id) => _chaptersById[id];

    private void Validate()
    {
        var errors = new List<string>();
        // Only critical missions (not side missions, CriticalOrder above zero) update this.
        // Adjacency follows the order of Missions.All, not CriticalOrder: if All lists critical A,
        // then a side mission, then critical B, then A is compared with B.
        MissionDef? previousCritical = null;
        foreach (var mission in Missions.All)
        {
            if (!_chaptersById.ContainsKey(mission.ChapterId)) errors.Add($"Mission '{mission.Id}' has unknown chapter.");
            if (mission.Phases.Count == 0) errors.Add($"Mission '{mission.Id}' has no phases.");
            if (mission.StartKind == MissionStartKind.Scenario && string.IsNullOrWhiteSpace(mission.ScenarioId)) errors.Add($"Scenario mission '{mission.Id}' has no scenario.");
            if (mission.StartKind == MissionStartKind.Scenario && mission.WorldMode != MissionWorldMode.Isolated) errors.Add($"Scenario mission '{mission.Id}' is not isolated.");
            if (mission.StartKind == MissionStartKind.PersistentOperation && mission.WorldMode != MissionWorldMode.Persistent) errors.Add($"Persistent mission '{mission.Id}' is isolated.");
            // A fresh set is made for each mission, so different missions may reuse the same bonus
            // id. Only repeats within one mission are reported.
            var bonusIds = new HashSet<string>();
            foreach (var bonus in mission.Bonuses)
            {
                if (string.IsNullOrWhiteSpace(bonus.Id) || !bonusIds.Add(bonus.Id)) errors.Add($"Mission '{mission.Id}' has a duplicate or blank bonus id.");
                if (bonus.ResearchXp <= 0) errors.Add($"Mission '{mission.Id}' has a non-paying bonus.");
            }
            if (!mission.SideMission && mission.CriticalOrder > 0)
            {
                if (previousCritical != null)
                {
                    if (previousCritical.Skill == mission.Skill) errors.Add($"Critical missions '{previousCritical.Id}' and '{mission.Id}' repeat skill {mission.Skill}.");
                    // A repeated start kind is tolerated only when the later mission sets
                    // AllowRepeatedStartKind. A repeated skill has no such exception.
                    if (previousCritical.StartKind == mission.StartKind && !mission.AllowRepeatedStartKind) errors.Add($"Critical missions '{previousCritical.Id}' and '{mission.Id}' repeat start {mission.StartKind}.");
                }
                previousCritical = mission;
            }
        }
        if (!Missions.Contains(FinaleMissionId)) errors.Add("Career finale is missing.");
        errors.AddRange(Progression.ValidationErrors);
        // Errors are collected first so that a single exception reports every problem, one per
        // line.
        if (errors.Count > 0) throw new ArgumentException(string.Join("\n", errors));
    }

    public static CareerCatalog CreateStock(IReadOnlyList<GarleZa.Core.Rocket.Parts.PartDef> parts)
    {
        var missions = new MissionCatalog(StockCareerContent.Missions());
        return new CareerCatalog(
            StockCareerContent.Chapters,
            missions,
            StockCareerProgression.Build(parts, missions.All));
    }

    private static readonly object StockLock = new();

    private sealed record StockEntry(CareerCatalog Catalog, int Generation);

    private static StockEntry? _stock;

    /// <summary>
    /// Reads _stock once into a local, so the generation check and the returned catalog come from
    /// the same entry. The fast path takes no lock, and a missing or stale entry goes to the locked
    /// rebuild.
    /// </summary>
    public static CareerCatalog Stock
    {
        get
        {
            var entry = _stock;
            if (entry == null || entry.Generation != GarleZa.Core.Rocket.Parts.PartCatalog.Generation)
            {
                return RebuildStockForGeneration();
            }
            return entry.Catalog;
        }
    }

    public static void RebuildStock()
    {
        // Rebuilds even when the generation is unchanged, replacing any cached entry.
        lock (StockLock)
        {
            _stock = new StockEntry(
                CreateStock(GarleZa.Core.Rocket.Parts.PartCatalog.StockPalette),
                GarleZa.Core.Rocket.Parts.PartCatalog.Generation);
        }
    }

    private static CareerCatalog RebuildStockForGeneration()
    {
        lock (StockLock)
        {
            var generation = GarleZa.Core.Rocket.Parts.PartCatalog.Generation;
            var existing = _stock;
            // Re-checks under the lock, so threads that all saw a stale entry build only once. The
            // first thread builds, and the later ones return the stored catalog.
            if (existing != null && existing.Generation == generation) return existing.Catalog;
            var catalog = CreateStock(GarleZa.Core.Rocket.Parts.PartCatalog.StockPalette);
            _stock = new StockEntry(catalog, generation);
            return catalog;
        }
    }
}
