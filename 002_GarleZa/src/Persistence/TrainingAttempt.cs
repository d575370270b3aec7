/*
 * Holds the persisted state of a training lesson attempt, so a lesson can resume from its saved
 * world checkpoint with its finished guidance steps, tied to the lesson and template versions.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.Persistence;

public sealed record TrainingAttempt
{
    public const int SchemaVersion = 1;
    public required string LessonId { get; init; }
    public required long AttemptToken { get; init; }
    public required int TemplateVersion { get; init; }
    public required int LessonVersion { get; init; }
    public required Savegame Checkpoint { get; init; }
    public IReadOnlyList<string> CompletedGuidanceStepIds { get; init; } = [];
}
