/*
 * Keeps training files under a "training" folder. profile.json holds progress and the current
 * attempt token, attempts/ holds one checkpoint per lesson, drafts/ holds one builder draft per
 * lesson, and recovery/ keeps copies set aside on restart. Per-lesson file names are the lowercase
 * hex SHA-256 of the lesson ID, so every ID maps to a fixed-length name. All public members except
 * the path helpers lock one static object, so instances with different roots still run one at a
 * time. Checkpoint and draft writes are refused unless the lesson and token match the profile's
 * current attempt, and failed loads keep the file and set LoadWarning instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Assets;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket;
using GarleZa.Core.Training;

namespace GarleZa.Persistence;

/// <summary>External training progress plus one active lesson checkpoint.</summary>
public sealed class TrainingStore
{
    /// <summary>
    /// Static, so every instance shares it. C# lock is re-entrant, which lets locked methods call
    /// LoadProgress and IsCurrent, which lock it again.
    /// </summary>
    private static readonly object Sync = new();

    private readonly string? _rootOverride;

    public TrainingStore(string? rootOverride = null) =>
        _rootOverride = rootOverride is null ? null : StoragePaths.Normalize(rootOverride);

    public string Root => Path.Combine(_rootOverride ?? AppPaths.Root, "training");
    public string ProfilePath => Path.Combine(Root, "profile.json");
    /// <summary>
    /// Reset to null at the start of each TryLoadAttempt and TryLoadDraft and set only when that
    /// load fails. Callers must read it right after the call.
    /// </summary>
    public string? LoadWarning { get; private set; }

    public string AttemptPath(string lessonId)
    {
        // The hash turns any lesson ID, including one with path characters, into a 64-character
        // hex file name.
        string hash = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(lessonId)))
            .ToLowerInvariant();
        return Path.Combine(Root, "attempts", hash + ".json");
    }

    public TrainingProgressState LoadProgress()
    {
        // A missing profile gives an empty state with attempt number 0. Decode errors are not
        // caught here.
        lock (Sync)
            return File.Exists(ProfilePath)
                ? TrainingCodec.DecodeProfile(File.ReadAllText(ProfilePath))
                : new TrainingProgressState(null, null, 0);
    }

    public TrainingAttempt? TryLoadAttempt(TrainingLesson lesson)
    {
        lock (Sync)
        {
            LoadWarning = null;
            string path = AttemptPath(lesson.Id);
            if (!File.Exists(path)) return null;
            try
            {
                var attempt = TrainingCodec.DecodeAttempt(File.ReadAllText(path));
                // Version mismatches are thrown as InvalidOperationException so they end up in the
                // same warning path as a corrupt file.
                if (attempt.LessonId != lesson.Id ||
                    attempt.TemplateVersion != TrainingSession.TemplateVersion ||
                    attempt.LessonVersion != lesson.Mission.ScenarioVersion)
                    throw new InvalidOperationException(
                        "This lesson checkpoint uses a different version.");
                return attempt;
            }
            catch (Exception ex) when (ex is SavegameCodecException or System.Text.Json.JsonException
                or InvalidOperationException or FormatException or OverflowException
                or ArgumentException or IOException or UnauthorizedAccessException)
            {
                // The file is neither moved nor deleted. Only a restarting BeginLesson moves it to
                // recovery.
                LoadWarning = Loc.F(
                    "{0} Its file has been kept. Starting again preserves a recovery copy.",
                    ex.Message);
                return null;
            }
        }
    }

    public long BeginLesson(TrainingCatalog catalog, string lessonId, bool restart)
    {
        lock (Sync)
        {
            var progress = LoadProgress();
            // The new token comes from the progress state and is saved only after any old files
            // have been set aside.
            long token = progress.BeginLesson(catalog, lessonId);
            if (restart)
            {
                PreserveAttempt(lessonId);
                PreserveDraft(lessonId);
            }
            SaveProgress(progress);
            return token;
        }
    }

    public void SaveAttempt(TrainingAttempt attempt)
    {
        lock (Sync)
        {
            // A session whose token was replaced by a later BeginLesson gets an exception here
            // instead of overwriting the newer attempt.
            if (!IsCurrent(attempt.LessonId, attempt.AttemptToken))
                throw new InvalidOperationException(
                    "This training attempt has been replaced by another session.");
            if (attempt.Checkpoint.Mode != "training")
                throw new InvalidOperationException(
                    "Only isolated training worlds can be checkpointed here.");
            string path = AttemptPath(attempt.LessonId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AppPaths.WriteAllTextAtomic(path, TrainingCodec.EncodeAttempt(attempt));
        }
    }

    public bool Complete(string lessonId, long token)
    {
        lock (Sync)
        {
            var progress = LoadProgress();
            // If the progress state refuses completion, nothing is written and the checkpoint and
            // draft stay.
            if (!progress.CompleteLesson(lessonId, token)) return false;
            // Progress is saved before the files are removed, so completion is recorded even if a
            // delete then throws.
            SaveProgress(progress);
            string path = AttemptPath(lessonId);
            if (File.Exists(path)) File.Delete(path);
            string draft = DraftPath(lessonId);
            if (File.Exists(draft)) File.Delete(draft);
            return true;
        }
    }

    /// <summary>
    /// An attempt is current only when the profile's lesson ID and attempt number both equal the
    /// given values.
    /// </summary>
    public bool IsCurrent(string lessonId, long token)
    {
        lock (Sync)
        {
            var progress = LoadProgress();
            return progress.CurrentLessonId == lessonId &&
                   progress.AttemptNumber == token;
        }
    }

    /// <summary>
    /// Not locked itself. Its callers hold Sync.
    /// </summary>
    private void SaveProgress(TrainingProgressState progress)
    {
        Directory.CreateDirectory(Root);
        AppPaths.WriteAllTextAtomic(ProfilePath, TrainingCodec.EncodeProfile(progress));
    }

    private void PreserveAttempt(string lessonId)
    {
        string path = AttemptPath(lessonId);
        if (!File.Exists(path)) return;
        string recovery = Path.Combine(Root, "recovery");
        Directory.CreateDirectory(recovery);
        // The GUID suffix keeps each recovery copy distinct, so overwrite: false never hits an
        // earlier copy.
        File.Copy(path, Path.Combine(recovery,
            Path.GetFileNameWithoutExtension(path) + "-" +
            Guid.NewGuid().ToString("N") + ".json"), overwrite: false);
        File.Delete(path);
    }

    /// <summary>The one current builder draft for this lesson, when it exists.</summary>
    public string DraftPath(string lessonId) =>
        Path.Combine(Root, "drafts", Path.GetFileName(AttemptPath(lessonId)));

    public TrainingBuilderDraft? TryLoadDraft(TrainingLesson lesson)
    {
        lock (Sync)
        {
            LoadWarning = null;
            string path = DraftPath(lesson.Id);
            if (!File.Exists(path)) return null;
            try
            {
                var draft = TrainingBuilderDraft.Decode(File.ReadAllText(path));
                // A lesson that does not allow additional launches also has its draft rejected,
                // even when the versions match.
                if (draft.LessonId != lesson.Id ||
                    draft.LessonVersion != lesson.Mission.ScenarioVersion ||
                    draft.TemplateVersion != TrainingSession.TemplateVersion ||
                    !lesson.AllowsAdditionalLaunches)
                    throw new InvalidOperationException(
                        "This builder draft uses a different lesson version.");
                return draft;
            }
            catch (Exception ex) when (ex is SavegameCodecException
                or BlueprintCodecException or CraftBlueprintCodecException
                or System.Text.Json.JsonException or InvalidOperationException
                or FormatException or OverflowException or ArgumentException
                or IOException or UnauthorizedAccessException)
            {
                LoadWarning = Loc.F(
                    "{0} Its file has been kept. Starting again preserves a recovery copy.",
                    ex.Message);
                return null;
            }
        }
    }

    public void SaveDraft(TrainingBuilderDraft draft)
    {
        lock (Sync)
        {
            // A stale token throws, so a replaced builder session cannot overwrite the current
            // attempt's draft.
            if (!IsCurrent(draft.LessonId, draft.AttemptToken))
                throw new InvalidOperationException(
                    "This training builder attempt has been replaced.");
            string path = DraftPath(draft.LessonId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AppPaths.WriteAllTextAtomic(path, draft.Encode());
        }
    }

    public void FinishDraft(string lessonId, long token)
    {
        lock (Sync)
        {
            // With a stale token this returns without deleting, so a newer attempt's draft
            // survives.
            if (!IsCurrent(lessonId, token)) return;
            string path = DraftPath(lessonId);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private void PreserveDraft(string lessonId)
    {
        string path = DraftPath(lessonId);
        if (!File.Exists(path)) return;
        string recovery = Path.Combine(Root, "recovery");
        Directory.CreateDirectory(recovery);
        // The "draft-" prefix separates these copies from checkpoint copies made from the same
        // hashed name.
        File.Copy(path, Path.Combine(recovery, "draft-" +
            Path.GetFileNameWithoutExtension(path) + "-" +
            Guid.NewGuid().ToString("N") + ".json"));
        File.Delete(path);
    }
}
