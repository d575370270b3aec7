using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A "start your game here" anchor: a body in a particular star system,
/// plus the structure class used when seeding the start.
/// </summary>
public sealed record StartLocation
{
    /// <summary>
    /// GlobalBodyId matches the value "sol" exactly and then returns BodyId without a system
    /// prefix.
    /// </summary>
    public required string SystemId { get; init; }

    /// <summary>Body id within that system.</summary>
    public required string BodyId { get; init; }

    /// <summary>Structure class id. Resolved at game-start seeding time.</summary>
    public string StructureId { get; init; } = "";

    /// <summary>Original id from the source the entry came from. Informational.</summary>
    public string SourceId { get; init; } = "";

    /// <summary>
    /// Full id for the body in the current galaxy map. Sol bodies keep their
    /// original local ids; other bodies are namespaced by their system.
    /// </summary>
    public string GlobalBodyId => SystemId == "sol" ? BodyId : StarSystemBodyIds.Body(SystemId, BodyId);

    /// <summary>
    /// True for bodies the player can start on. Excludes parentless bodies,
    /// gas, black-hole and binary bodies, luminous bodies, and stars and
    /// stellar remnants.
    /// </summary>
    public static bool CanStartOn(BodyDef body)
    {
        if (body.ParentId == null) return false;
        // Any value being present disqualifies the body, whatever that value holds.
        if (body.Gas.HasValue) return false;
        if (body.BlackHole.HasValue) return false;
        if (body.Binary.HasValue) return false;
        // Null or zero luminosity passes; only a positive value rejects.
        if (body.Luminosity is > 0) return false;
        string kind = body.Kind;
        // These are exact, case-sensitive matches; any other kind string passes this check.
        if (kind == "star" || kind == "white dwarf" || kind == "brown dwarf"
            || kind == "neutron star") return false;
        return true;
    }
}
