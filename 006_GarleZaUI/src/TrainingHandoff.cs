using System.Linq;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.UI;

// Cross-scene handoff from the Training suite into the builders + the boot Play overlay. Static
// (like ShowcasePreview.Current) — plain values, set by one scene and consumed once by the next.
public static class TrainingHandoff
{
    // A training session handed to the next scene.
    public static TrainingSession? PendingSession { get; set; }

    // Fresh start from a lesson's Open, or a builder self-navigation preserving the unsaved draft.
    public static BuilderRequest? PendingBuilder { get; set; }

    // Where the suite was left, so the Overview's Close brings the student back instead of dropping
    // them onto the boot Play overlay. Consumed on Close / a Continue path.
    public static ReturnContext? ReturnTo { get; set; }

    // A topic to scroll to when the suite opens.
    public static string? PendingTopicId { get; set; }

    /// <summary>
    /// Draft and ContinuingSession default to null, so a fresh lesson start passes only the lesson
    /// id and the attempt token.
    /// </summary>
    public sealed record BuilderRequest(
        string LessonId,
        long AttemptToken,
        TrainingSession? ContinuingSession = null,
        TrainingBuilderDraft? Draft = null);

    public sealed record ReturnContext(string ScenePath, string? SaveName = null);

    /// <summary>
    /// Read-and-clear: the first call returns the pending value and every later call returns null
    /// until a scene sets it again, so each handoff is consumed once.
    /// </summary>
    public static TrainingSession? ConsumeSession() { var s = PendingSession; PendingSession = null; return s; }
    public static BuilderRequest? ConsumeBuilder() { var r = PendingBuilder; PendingBuilder = null; return r; }

    // A one-shot "open the boot sim-start card" flag, set by a lesson deck's Play mode after it has
    // staged the lesson draft, so the boot scene opens the card and lets the learner review / load
    // a starter before pressing Play. Consumed once by the boot scene.
    public static bool OpenPlayOnMenu { get; set; }
    /// <summary>
    /// Same one-shot rule for the flag: after one true, later calls return false until it is set
    /// again.
    /// </summary>
    public static bool ConsumeOpenPlayOnMenu() { var r = OpenPlayOnMenu; OpenPlayOnMenu = false; return r; }

    public static ReturnContext? ConsumeReturn() { var r = ReturnTo; ReturnTo = null; return r; }
}
