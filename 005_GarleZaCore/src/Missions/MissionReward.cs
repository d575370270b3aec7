/*
 * Lists what completing a mission grants: parts by id or choice, badges and research experience.
 * Every list defaults to empty.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Missions;

public sealed class MissionReward
{
    public IReadOnlyList<string> UnlockPartIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<PartChoice> UnlockPartChoices { get; init; } = Array.Empty<PartChoice>();
    public IReadOnlyList<string> BadgeIds { get; init; } = Array.Empty<string>();
    public int ResearchXp { get; init; }
}
