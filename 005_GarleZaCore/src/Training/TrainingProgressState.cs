/*
 * Records which training lessons are finished and which lesson attempt is in progress, stamping
 * each attempt with a rising number. BeginLesson sets the current lesson and increments the
 * number. CompleteLesson records completion only when both the lesson id and the number match the
 * current attempt, so an attempt superseded by a later begin cannot complete. AbandonLesson clears
 * the current lesson but leaves the number unchanged, so later attempts still get fresh numbers.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Training;

/// <summary>Profile-owned completion record for free-play training lessons.</summary>
public sealed class TrainingProgressState
{
    private readonly HashSet<string> _completedLessonIds;

    public TrainingProgressState(
        IEnumerable<string>? completedLessonIds = null,
        string? currentLessonId = null,
        long attemptNumber = 0)
    {
        if (attemptNumber < 0) throw new ArgumentOutOfRangeException(nameof(attemptNumber));
        // Ordinal comparison matches ids exactly. Blank ids are dropped and duplicate ids merge.
        _completedLessonIds = new HashSet<string>(StringComparer.Ordinal);
        if (completedLessonIds is not null)
            foreach (var id in completedLessonIds)
                if (!string.IsNullOrWhiteSpace(id)) _completedLessonIds.Add(id);
        CurrentLessonId = string.IsNullOrWhiteSpace(currentLessonId) ? null : currentLessonId;
        AttemptNumber = attemptNumber;
    }

    public IReadOnlySet<string> CompletedLessonIds => _completedLessonIds;
    public string? CurrentLessonId { get; private set; }
    public long AttemptNumber { get; private set; }

    /// <summary>Start a fresh proof attempt for a lesson and return its opaque number.</summary>
    public long BeginLesson(TrainingCatalog catalog, string lessonId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (catalog.TryById(lessonId) is null)
            throw new ArgumentException("Unknown training lesson.", nameof(lessonId));
        // checked throws at long.MaxValue instead of wrapping negative, and it does so before any
        // state changes.
        long next = checked(AttemptNumber + 1);
        CurrentLessonId = lessonId;
        AttemptNumber = next;
        return next;
    }

    /// <summary>Accept completion only for the current attempt stamp.</summary>
    public bool CompleteLesson(string lessonId, long attemptNumber)
    {
        // If BeginLesson returns 3 and is then called again and returns 4, completing with 3
        // fails.
        if (CurrentLessonId is null || CurrentLessonId != lessonId || AttemptNumber != attemptNumber)
            return false;
        _completedLessonIds.Add(lessonId);
        CurrentLessonId = null;
        return true;
    }

    /// <summary>Invalidate an unfinished attempt without recording progress.</summary>
    public void AbandonLesson() => CurrentLessonId = null;

    /// <summary>
    /// Builds a new set from the ids, so later completions on either object do not show in the
    /// other.
    /// </summary>
    public TrainingProgressState Copy() =>
        new(_completedLessonIds, CurrentLessonId, AttemptNumber);
}
