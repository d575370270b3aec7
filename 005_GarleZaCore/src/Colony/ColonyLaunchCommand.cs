/*
 * Turns a colony launch pad into a structure id and back, and defines the exception that carries a
 * launch refusal; the body id is not in the id, so decoding takes it separately.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>A launch pad in a colony on a body, identified by a structure id of the form
/// "colony-pad|{vessel}|{part}".</summary>
public sealed record ColonyPad(string BodyId, string VesselId, string PartId)
{
    private const string Prefix = "colony-pad|";

    public string Encode() => Prefix + VesselId + "|" + PartId;

    public static bool TryDecode(string bodyId, string structureId, out ColonyPad pad)
    {
        pad = null!;
        if (bodyId == null || structureId == null || !structureId.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var rest = structureId[Prefix.Length..];
        var cut = rest.IndexOf('|');
        // A cut at 0 means an empty vessel id, and a cut at the end means an empty part id;
        // "colony-pad|v1|p2" gives rest "v1|p2", cut 2, vessel "v1", part "p2".
        if (cut <= 0 || cut == rest.Length - 1) return false;
        pad = new ColonyPad(bodyId, rest[..cut], rest[(cut + 1)..]);
        return true;
    }

    public static bool IsPadSite(string structureId) => structureId != null && structureId.StartsWith(Prefix, StringComparison.Ordinal);
}

/// <summary>
/// With no message given, the text comes from the refusal.
/// </summary>
public sealed class ColonyLaunchRefusedException(ColonyLaunchRefusal refusal, string? message = null)
    : System.InvalidOperationException(message ?? ColonyLaunch.Text(refusal))
{
    public ColonyLaunchRefusal Refusal { get; } = refusal;
}
