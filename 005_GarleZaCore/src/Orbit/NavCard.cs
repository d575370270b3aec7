using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// A NaN Value means the row shows no number. Mode and Text apply only to the row kinds that use
/// them.
/// </summary>
internal readonly record struct NavCardRow(
    NavCardRowKind Kind,
    double Value = double.NaN,
    SasHoldMode Mode = SasHoldMode.Hold,
    string? Text = null);

// The mode-agnostic nav card's content: the same set of rows whether the
// card is showing a maneuver node, a planned transfer, or a landing
// solution — variants just produce different rows, never a different
// shape.
internal sealed class NavCard
{
    internal required string Title { get; init; }
    internal required IReadOnlyList<NavCardRow> Rows { get; init; }
    /// <summary>
    /// Suggestion is shown with SuggestionTone, mirroring the Message and Tone of NavAdvice.
    /// </summary>
    internal required string Suggestion { get; init; }
    internal required NavAdviceTone SuggestionTone { get; init; }
    internal required NavCardDistanceScale DistanceScale { get; init; }
    internal required bool ShowsTarget { get; init; }

    // The maneuver phase the card reports.
    internal ManeuverPhase Phase { get; init; }

    // Whether the card's delta-v row matches the node that would actually run
    // automatically.
    internal bool DeltaVFollowsPlan { get; init; }
}
