namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
    /// <summary>An edit refused before anything was priced or placed.</summary>
    private static EditPrepared Refusal(EvaBuildRefusal reason)
        => new(reason, null!, null!, Array.Empty<Rocket.Blueprint.GridPart>(), Array.Empty<Rocket.Blueprint.GridPart>(), null!);

    /// <summary>An edit refused because of one draft part, named in the clash so the caller can show it.</summary>
    private static EditPrepared Refusal(EvaBuildRefusal reason, string draftPartId)
        => Refusal(reason) with { Blocker = new HullClash("", draftPartId, "") };
}
