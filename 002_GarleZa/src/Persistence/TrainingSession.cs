/*
 * Runs one training lesson attempt over a WorldState and keeps its checkpoint in a TrainingStore.
 * StartScenario builds a fresh scenario world and restarts the lesson. BeginGuidedBuild only
 * issues a token for a builder-first lesson, and StartGuidedLaunch later takes the launched world
 * together with that token. Resume rebuilds the world from the stored checkpoint. Each session is
 * bound to its attempt token, and the store refuses its saves once a later BeginLesson has
 * replaced that token. Every creation path saves a checkpoint straight away, and saving stops once
 * CommitIfCompleted sees the store record completion.
 */
using System.Security.Cryptography;
using GarleZa.Core.Assets;
using GarleZa.Core.Codec;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Mods;

using System.Text.Json.Nodes;

namespace GarleZa.Persistence;


/// <summary>One current launch attempt.</summary>
public sealed class TrainingSession
{
    /// <summary>
    /// Stamped on attempts and drafts. TrainingStore rejects files with any other value, so
    /// changing it makes existing checkpoints and drafts unloadable.
    /// </summary>
    public const int TemplateVersion = 1;

    private readonly TrainingStore _store;

    private TrainingSession(
        TrainingLesson lesson, WorldState world, long token, TrainingStore store)
    {
        Lesson = lesson;
        World = world;
        AttemptToken = token;
        _store = store;
    }

    public TrainingLesson Lesson { get; }
    public MissionDef Mission => Lesson.Mission;
    public WorldState World { get; }
    public long AttemptToken { get; }
    public bool Completed { get; private set; }

    public static TrainingSession StartScenario(string lessonId, string? rootOverride = null)
    {
        var catalog = TrainingCatalog.Stock;
        var lesson = catalog.ById(lessonId);
        // Only scenario-start lessons with a scenario ID come this way. Builder lessons use
        // BeginGuidedBuild.
        if (lesson.Mission.StartKind != MissionStartKind.Scenario || lesson.Mission.ScenarioId is null)
            throw new InvalidOperationException("This lesson starts in the builder.");
        var world = TrainingScenarioFactory.Create(lesson.Mission.ScenarioId);
        InitializeWorld(world, lessonId);
        var store = new TrainingStore(rootOverride);
        // With restart set, any earlier checkpoint or draft for this lesson is moved to recovery
        // before the new token is stored.
        long token = store.BeginLesson(catalog, lessonId, restart: true);
        var session = new TrainingSession(lesson, world, token, store);
        // Writing the first checkpoint at once gives Resume something to load even if the player
        // leaves before any other save.
        session.SaveCheckpoint();
        return session;
    }

    /// <summary>
    /// The returned token must be passed unchanged to StartGuidedLaunch. Any BeginLesson in between
    /// makes it stale.
    /// </summary>
    public static long BeginGuidedBuild(string lessonId, string? rootOverride = null)
    {
        var catalog = TrainingCatalog.Stock;
        if (!catalog.ById(lessonId).StartsInBuilder)
            throw new InvalidOperationException("This lesson starts in flight.");
        return new TrainingStore(rootOverride).BeginLesson(
            catalog, lessonId, restart: true);
    }

    public static TrainingSession StartGuidedLaunch(
        string lessonId, WorldState world, long attemptToken, string? rootOverride = null)
    {
        var lesson = TrainingCatalog.Stock.ById(lessonId);
        // The launch world must be in training mode, have no content mods and not be shared.
        if (!lesson.StartsInBuilder ||
            world.Progression.Mode != GameMode.Training ||
            world.ContentMods.Count != 0 ||
            world.SharedWorld)
            throw new InvalidOperationException("Training launch requires a fresh, stock, isolated training world.");
        var store = new TrainingStore(rootOverride);
        // Fails if another session began this or another lesson after the build was started.
        if (!store.IsCurrent(lessonId, attemptToken))
            throw new InvalidOperationException("The selected lesson attempt has changed.");
        InitializeWorld(world, lessonId);
        var draft = store.TryLoadDraft(lesson);
        // A draft that exists but fails to load aborts the launch with the store's warning. A
        // missing draft leaves LoadWarning null and the launch continues.
        if (store.LoadWarning is not null) throw new InvalidOperationException(store.LoadWarning);
        // Only a draft from this same attempt counts. Of its step IDs, only steps the lesson marks
        // IsBuilderGuidance are copied into SeenGuidanceStepIds, matched ordinally.
        if (draft?.AttemptToken == attemptToken)
        {
            var stepIds = new HashSet<string>(
                draft.CompletedGuidanceStepIds, StringComparer.Ordinal);
            foreach (var phase in lesson.Mission.Phases)
                foreach (var step in phase.GuidanceSteps)
                    if (step.IsBuilderGuidance && stepIds.Contains(step.Id))
                        world.Progression.SeenGuidanceStepIds.Add(step.Id);
        }
        var session = new TrainingSession(lesson, world, attemptToken, store);
        session.SaveCheckpoint();
        // The draft is removed only after the first checkpoint was saved. If saving throws, the
        // draft stays on disk.
        store.FinishDraft(lessonId, attemptToken);
        return session;
    }

    public static TrainingSession Resume(string lessonId, string? rootOverride = null)
    {
        var catalog = TrainingCatalog.Stock;
        var lesson = catalog.ById(lessonId);
        var store = new TrainingStore(rootOverride);
        var attempt = store.TryLoadAttempt(lesson)
            ?? throw new InvalidOperationException(
                store.LoadWarning ?? "This lesson has no flight checkpoint yet.");
        var world = SavegameAdapter.FromSavegame(attempt.Checkpoint);
        if (world.Progression.Mode != GameMode.Training ||
            world.ContentMods.Count != 0 || world.SharedWorld)
            throw new InvalidOperationException("The checkpoint is not an isolated training world.");
        // InitializeWorld is not used here, so the restored world keeps its saved mission states.
        // Flight guidance progress comes back from the attempt file.
        world.FlightGuidanceCompletedStepIds.UnionWith(attempt.CompletedGuidanceStepIds);
        world.Structures = Catalogs.Structures;
        // BeginLesson runs without restart, so the existing checkpoint and draft are not moved to
        // recovery. Later saves must match the token it returns.
        long token = store.BeginLesson(catalog, lessonId, restart: false);
        var session = new TrainingSession(lesson, world, token, store);
        session.SaveCheckpoint();
        return session;
    }

    public TrainingAttempt CaptureCheckpoint()
    {
        // With no active vessel, the save falls back to the body ID "earth" and the starter
        // blueprint.
        var vessel = World.HasActiveVessel ? World.ActiveVessel : null;
        var save = SavegameAdapter.ToSavegame(
            World,
            Mission.Title,
            vessel?.PrimaryBody.Id ?? "earth",
            vessel?.Blueprint ?? Core.Rocket.Blueprint.DefaultBlueprints.Starter());
        return new TrainingAttempt
        {
            LessonId = Lesson.Id,
            AttemptToken = AttemptToken,
            TemplateVersion = TemplateVersion,
            LessonVersion = Mission.ScenarioVersion,
            Checkpoint = save,
            CompletedGuidanceStepIds = new List<string>(World.FlightGuidanceCompletedStepIds),
        };
    }

    public void SaveCheckpoint() => SaveCheckpoint(CaptureCheckpoint());

    public void SaveCheckpoint(TrainingAttempt checkpoint)
    {
        // Once Completed, saving does nothing, so a later Leave cannot recreate the checkpoint
        // that Complete deleted.
        if (!Completed) _store.SaveAttempt(checkpoint);
    }

    /// <summary>
    /// Completed becomes true only when the store accepts this lesson and token. If the store
    /// refuses, this returns false and a later call tries again.
    /// </summary>
    public bool CommitIfCompleted()
    {
        if (Completed) return true;
        if (World.MissionStates.TryGetValue(Lesson.Id, out var state) &&
            state.Status == MissionStatus.Completed)
            Completed = _store.Complete(Lesson.Id, AttemptToken);
        return Completed;
    }

    public void Leave() => SaveCheckpoint();

    /// <summary>
    /// Resets the world to a training run of this lesson: it clears mission states and flight
    /// guidance progress and reloads the stock structure catalog.
    /// </summary>
    private static void InitializeWorld(WorldState world, string lessonId)
    {
        world.Progression.Mode = GameMode.Training;
        world.Progression.AcceptedMissionId = lessonId;
        world.MissionStates = new Dictionary<string, MissionState>();
        world.FlightGuidanceCompletedStepIds.Clear();
        world.Structures = Catalogs.Structures;
    }
}
