using GarleZa.Core;

namespace GarleZa.Core.Bodies;

/// <summary>
/// How brightly a body shines, by id alone — so the renderer paints it the same way the
/// simulation reads it.
/// </summary>
public static class BodyShine
{
    /// <summary>
    /// How brightly the body shines. An explicit value wins; barycentres don't shine; a binary
    /// member is judged by its parent; otherwise a body without a parent shines and any other doesn't.
    /// </summary>
    public static double Luminosity(BodyDef body, IReadOnlyDictionary<string, BodyDef>? byId)
    {
        // An explicit value wins even over the barycentre rule, and even when it is zero.
        if (body.Luminosity is { } explicitValue) return explicitValue;
        if (body.IsBarycenter) return 0.0;

        var radiant = body;
        // A parent missing from byId, or a null byId, leaves the member judged by its own
        // ParentId.
        if (body.BinaryMember && body.ParentId != null
                              && byId != null && byId.TryGetValue(body.ParentId, out var parent))
            radiant = parent;
        return radiant.ParentId == null ? 1.0 : 0.0;
    }

    public static bool IsStar(BodyDef body, IReadOnlyDictionary<string, BodyDef>? byId)
        => body.BlackHole is null && Luminosity(body, byId) > 0.0;
}
