using GarleZa.Core.Missions;

namespace GarleZa.Core.Training;

/// <summary>
/// One playable lesson in the flight school. The wrapped mission keeps its
/// phase, objective and safety schema; objectives remain explicit
/// requirements and are not credited merely because a panel was opened.
/// <see cref="TopicId"/> groups a lesson by subject, separately from the
/// mission's Chapter route.
/// </summary>
public sealed class TrainingLesson
{
  public required string TopicId { get; init; }
  public required MissionDef Mission { get; init; }
  public IReadOnlyList<string> SuggestedLessonIds { get; init; } = [];
  public bool IsChallenge { get; init; }

  public string Id => Mission.Id;
  public string Title => Mission.Title;
  public string Summary => Mission.Summary;
  public int EstimatedMinutes => Mission.EstimatedMinutes;
  /// <summary>
  /// Builder lessons allow extra launches, and so does training_colony_launch, named by id.
  /// </summary>
  public bool AllowsAdditionalLaunches => StartsInBuilder || Id == "training_colony_launch";
  public bool OffersNewRocket
    => Mission.Objectives.Any(objective => objective is DockSeparateLaunchesObjective);
  public bool StartsInBuilder => Mission.StartKind == MissionStartKind.GuidedBuild;

  /// <summary>
  /// The copy drops progression gates, rewards and ordering. Prerequisites become suggestions, read
  /// from source before the copy clears them. A challenge is a persistent operation or a lesson
  /// over 15 minutes, e.g. 16. Persistent operations then start in the builder.
  /// </summary>
  public static TrainingLesson FromMission(MissionDef source, string topicId)
  {
    ArgumentNullException.ThrowIfNull(source);
    ArgumentException.ThrowIfNullOrWhiteSpace(topicId);
    return new TrainingLesson
    {
      TopicId = topicId,
      SuggestedLessonIds = source.PrerequisiteIds,
      IsChallenge = source.StartKind == MissionStartKind.PersistentOperation
        || source.EstimatedMinutes > 15,
      Mission = new MissionDef(source)
      {
        ChapterId = topicId,
        CriticalOrder = 0,
        WorldMode = MissionWorldMode.Isolated,
        StartKind = source.StartKind == MissionStartKind.PersistentOperation
          ? MissionStartKind.GuidedBuild
          : source.StartKind,
        PrerequisiteIds = [],
        Requirements = new ProgressionRequirement(),
        Reward = null,
        Bonuses = [],
        SideMission = false,
        CompleteFlavour = Loc.Mark("Lesson complete."),
      },
    };
  }
}
