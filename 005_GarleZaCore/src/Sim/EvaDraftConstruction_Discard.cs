/*
 * Result of a draft build: a refusal, an optional vessel id and the quote, plus vessel id lists
 * that default to empty.
 */
namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    public readonly partial record struct DraftResult(
        EvaBuildRefusal Refusal, string? VesselId, DraftQuote Quote)
    {
        public IReadOnlyList<string> VesselIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> ChangedVesselIds { get; init; } = Array.Empty<string>();
    }
}
