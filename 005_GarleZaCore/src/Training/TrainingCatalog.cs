/*
 * Validates a set of training topics and lessons and indexes both by ordinal id. From them it
 * derives a MissionCatalog of the lessons' missions, plus two lists that split the topics by
 * whether any lesson uses them. The constructor throws ArgumentException on the first rule a topic
 * or lesson breaks, so a built catalog satisfies every check below. Lookups, search and Recommend
 * then only read this fixed state. The stock catalog joins adapted career missions, each given a
 * topic by TopicFor, with exercise lessons, and is cached per part-catalog generation.
 */
using GarleZa.Core.Missions;

namespace GarleZa.Core.Training;

public sealed class TrainingCatalog
{
    /// <summary>
    /// Also heads StarterSequence and is placed under the recovery topic by TopicFor.
    /// </summary>
    public const string IntroductionLessonId = "fire_and_water";

    public IReadOnlyList<TrainingTopic> Topics { get; }
    /// <summary>
    /// With TopicsNeedingContent this splits Topics in its original order: each topic lands in
    /// exactly one of the two lists, depending on whether any lesson's TopicId equals its id.
    /// </summary>
    public IReadOnlyList<TrainingTopic> TopicsWithLessons { get; }
    public IReadOnlyList<TrainingTopic> TopicsNeedingContent { get; }
    public IReadOnlyList<TrainingLesson> Lessons { get; }
    public MissionCatalog Missions { get; }

    /// <summary>
    /// Both indexes compare ids ordinally, so "Flight" and "flight" are different keys.
    /// </summary>
    readonly Dictionary<string, TrainingLesson> _byId;
    readonly Dictionary<string, TrainingTopic> _topicsById;

    public TrainingCatalog(
        IEnumerable<TrainingTopic> topics,
        IEnumerable<TrainingLesson> lessons)
    {
        // Each input sequence is copied to an array once, so the checks and the derived lists
        // below all see the same items.
        Topics = topics.ToArray();
        Lessons = lessons.ToArray();
        _topicsById = new Dictionary<string, TrainingTopic>(StringComparer.Ordinal);
        _byId = new Dictionary<string, TrainingLesson>(StringComparer.Ordinal);
        // Topics are indexed first because the lesson checks need them; a blank id or title, or an
        // id already added by an earlier topic, stops construction.
        foreach (var topic in Topics)
            if (string.IsNullOrWhiteSpace(topic.Id) || string.IsNullOrWhiteSpace(topic.Title) ||
                !_topicsById.TryAdd(topic.Id, topic))
                throw new ArgumentException("Training topics require unique ids and titles.", nameof(topics));
        foreach (var lesson in Lessons)
        {
            // A lesson needs a TopicId already in the topic index and a non-blank id not used by
            // an earlier lesson.
            if (!_topicsById.ContainsKey(lesson.TopicId) || string.IsNullOrWhiteSpace(lesson.Id) ||
                !_byId.TryAdd(lesson.Id, lesson))
                throw new ArgumentException("Training lessons require unique ids and a known topic.",
                    nameof(lessons));
            // A lesson owns its starting contract: an isolated world with no rewards, bonuses,
            // prerequisites or requirements.
            var mission = lesson.Mission;
            // Beyond the rules in the comment above, the mission needs at least one phase, at
            // least one objective and a positive time estimate. A persistent-operation start is
            // refused, and a scenario start also needs a non-blank ScenarioId.
            if (mission.WorldMode != MissionWorldMode.Isolated ||
                mission.Reward != null || mission.Bonuses.Count != 0 ||
                mission.PrerequisiteIds.Count != 0 || mission.Requirements.HasRequirements ||
                mission.Phases.Count == 0 || mission.Objectives.Count == 0 ||
                mission.EstimatedMinutes <= 0 ||
                mission.StartKind == MissionStartKind.PersistentOperation ||
                (mission.StartKind == MissionStartKind.Scenario &&
                 string.IsNullOrWhiteSpace(mission.ScenarioId)))
                throw new ArgumentException("Lesson '" + lesson.Id +
                    "' is not independent playable training.", nameof(lessons));
        }
        // Suggestions are checked in a second pass, so a lesson may suggest one listed after it;
        // by now every lesson id is in the index.
        foreach (var lesson in Lessons)
        foreach (var id in lesson.SuggestedLessonIds)
            if (!_byId.ContainsKey(id))
                throw new ArgumentException("Lesson '" + lesson.Id + "' suggests an unknown lesson.",
                    nameof(lessons));
        // Built only after every lesson passed, so it holds validated missions in lesson order.
        Missions = new MissionCatalog(Lessons.Select(lesson => lesson.Mission));
        TopicsWithLessons = Topics.Where(topic => Lessons.Any(lesson => lesson.TopicId == topic.Id))
            .ToArray();
        // Example: if no lesson has TopicId "power", a topic with id "power" appears here and not
        // in TopicsWithLessons.
        TopicsNeedingContent = Topics.Where(topic => Lessons.All(lesson => lesson.TopicId != topic.Id))
            .ToArray();
    }

    /// <summary>
    /// Returns null for a null or unknown id, where ById and Topic throw on an unknown id.
    /// </summary>
    public TrainingLesson? TryById(string lessonId) =>
        lessonId != null && _byId.TryGetValue(lessonId, out var lesson) ? lesson : null;
    public TrainingLesson ById(string lessonId) => _byId[lessonId];
    public TrainingTopic Topic(string topicId) => _topicsById[topicId];

    public IReadOnlyList<TrainingLesson> FindLessons(string? query = null, string? topicId = null)
    {
        // Splitting with no separators breaks the query on whitespace and drops empty entries, so
        // a null or blank query gives no words and every lesson passing the topic filter matches.
        // Otherwise each word must occur, ignoring case, in the lesson's title or summary or its
        // topic's title or summary, and different words may match different fields. Example:
        // "first orbit" keeps a lesson titled "Your first orbit" but drops one whose texts contain
        // only "orbit".
        var words = (query ?? "").Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        return Lessons.Where(lesson =>
            (topicId == null || lesson.TopicId == topicId) && words.All(word =>
                lesson.Title.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                lesson.Summary.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                Topic(lesson.TopicId).Title.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                Topic(lesson.TopicId).Summary.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// The order Recommend walks for the introduction; ids absent from the catalog are skipped
    /// because TryById returns null for them.
    /// </summary>
    static readonly string[] StarterSequence =
    [
        "fire_and_water", "make_it_yours", "two_stage_flight", "clean_break",
        "sideways_is_up", "your_first_orbit",
    ];

    /// <summary>Return the current lesson, else continue the introduction, else the first unfinished lesson.</summary>
    public TrainingLesson? Recommend(TrainingProgressState progress) =>
        TryById(progress.CurrentLessonId) ??
        StarterSequence.Where(id => !progress.CompletedLessonIds.Contains(id))
            .Select(TryById).FirstOrDefault(lesson => lesson != null) ??
        Lessons.FirstOrDefault(lesson => !progress.CompletedLessonIds.Contains(lesson.Id));

    /// <summary>
    /// Every id TopicFor returns is in this list, which the constructor's known-topic check
    /// requires for the adapted career lessons.
    /// </summary>
    static readonly TrainingTopic[] StockTopics =
    [
        new("flight", Loc.Mark("Flight essentials"), Loc.Mark("Controls, SAS, staging, time warp and instruments.")),
        new("building", Loc.Mark("Rocket building"), Loc.Mark("Engines, fuel, balance and working stages.")),
        new("navigation", Loc.Mark("Orbits and navigation"), Loc.Mark("Maps, orbital maneuvers, transfers and capture.")),
        new("recovery", Loc.Mark("Reentry and recovery"), Loc.Mark("Heat, parachutes and bringing a vehicle home.")),
        new("docking", Loc.Mark("Working in space"), Loc.Mark("Rendezvous, RCS, docking, refueling and stations.")),
        new("landing", Loc.Mark("Landing"), Loc.Mark("Airless descents and atmospheric arrivals.")),
        new("crew", Loc.Mark("Crew and EVA"), Loc.Mark("Leaving a craft, boarding and surface expeditions.")),
        new("power", Loc.Mark("Electric power"), Loc.Mark("Solar panels, batteries and long flights.")),
        new("vehicles", Loc.Mark("Surface vehicles"), Loc.Mark("Aircraft, rovers and boats.")),
        new("mechanisms", Loc.Mark("Moving parts"), Loc.Mark("Deployables, cargo bays and useful mechanisms.")),
        new("construction", Loc.Mark("EVA construction"), Loc.Mark("Inventory, spare parts and repairs in the field.")),
        new("colonies", Loc.Mark("Exploration and colonies"), Loc.Mark("Scanning, mining, storage and local construction.")),
        new("automation", Loc.Mark("Flight automation"), Loc.Mark("Useful programs that operate a vehicle.")),
        new("interstellar", Loc.Mark("Interstellar travel"), Loc.Mark("Preparing, departing and arriving at another star.")),
        new("advanced_building", Loc.Mark("Advanced building"), Loc.Mark("Precise placement, groups, decals and editor tools.")),
    ];

    /// <summary>
    /// Keeps a catalog and the part-catalog generation it was built for in one object, so one read
    /// of _stock yields a matching pair.
    /// </summary>
    sealed record StockEntry(TrainingCatalog Catalog, int Generation);
    static readonly object StockLock = new();
    static StockEntry? _stock;

    /// <summary>
    /// Each career mission is adapted and then given a topic by TopicFor, which throws for an
    /// unmapped id, so one unmapped career mission makes this method fail. Exercise lessons follow,
    /// and the constructor validates the whole set.
    /// </summary>
    public static TrainingCatalog CreateStock() => new(StockTopics,
        Career.StockCareerContent.Missions().Select(mission =>
                TrainingLesson.FromMission(TrainingExerciseContent.AdaptExisting(mission), TopicFor(mission.Id)))
            .Concat(TrainingExerciseContent.Lessons()));

    /// <summary>Rebuilt when the part catalog generation changes.</summary>
    public static TrainingCatalog Stock
    {
        get
        {
            // Read once, before any build: if the generation changes while the catalog is built,
            // the entry is stored under the older number and the next read rebuilds.
            int generation = Rocket.Parts.PartCatalog.Generation;
            var cached = _stock;
            if (cached is not null && cached.Generation == generation) return cached.Catalog;
            lock (StockLock)
            {
                cached = _stock;
                // Checked again under the lock so callers that waited while another thread built
                // the catalog reuse it instead of building again.
                if (cached is not null && cached.Generation == generation) return cached.Catalog;
                var catalog = CreateStock();
                _stock = new StockEntry(catalog, generation);
                return catalog;
            }
        }
    }

    /// <summary>
    /// Several career mission ids share a topic, and IntroductionLessonId matches through the
    /// constant; any other id throws ArgumentException.
    /// </summary>
    static string TopicFor(string id) => id switch
    {
        "make_it_yours" or "two_stage_flight" => "flight",
        "clean_break" or "your_first_orbit" or "free_moon_probe_landing"
            => "building",
        "sideways_is_up" or "mars_transfer" or "venus_transfer" or "moonbound" or "jupiter_refueling_transfer" => "navigation",
        "terminal_descent" or IntroductionLessonId or "lunar_return_burnup" or "venus_return" or "mars_ascent_return" => "recovery",
        "long_approach" or "separate_launch_docking" or "orbital_handshake" or "io_to_ganymede" or "mars_orbit_docking" or "venus_orbit_docking"
            or "lunar_refueling" => "docking",
        "guided_moon_landing" or "venus_probe" or "venus_landing" => "landing",
        "moon_flag_return" or "first_eva" or "mars_flag" or "south_pole"
            or "mars_breakdown_drill" => "crew",
        "electricity" => "power",
        "maiden_flight" or "harbor_run" or "mars_probe_rover" or "heavy_moon_rover" or "heavy_sea_boat" => "vehicles",
        "io_surface_link" => "mechanisms",
        _ => throw new ArgumentException("No training topic is authored for '" + id + "'.", nameof(id)),
    };
}
