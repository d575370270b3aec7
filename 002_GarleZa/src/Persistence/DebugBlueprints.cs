using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Persistence;

/// <summary>The built-in debug blueprints.</summary>
public static class DebugBlueprints
{
    /// <summary>The launch pad's parts, as a share code.</summary>
    public const string LaunchpadPartsShareCode =
        "SG1:H4sIAAAAAAAAE5XS3QrCIBQH8FcZ59oi3We+xqKbiJBNpjDnmNKKsXdPVnR73JWcD3784biAa5Q04ionp+0AnOUEBmEkcKi1GXuZXGab1F500gGBUUzeAb8toNuwMtLQa4QXve1C2VhjxNA+ntJ5ESYv4IeMwDuw4Zl16xVweiwIKKk75bdiJX+MoRo77eBSlKNs49IyhstwbtNyGqPlmFbtiFbg0cqNq2K0EtO+R4hKVmHW76LnGOyMYRT/bff1AxfSW0f0AgAA";

    /// <summary>Decodes the launch pad parts and fills crewed parts left at the unset count up to their capacity.</summary>
    public static GridBlueprint LaunchpadParts()
    {
        var template = BlueprintShareCode.Decode(LaunchpadPartsShareCode);
        // Keeps the template's part order, one entry per part.
        var statefulParts = new List<GridPart>(template.Parts.Count);
        foreach (var part in template.Parts)
        {
            var capacity = PartCatalog.Resolve(part)?.CrewCapacity ?? 0;
            // Only a count of -1 is filled to capacity, and an explicit count, zero included, is
            // kept. Parts the catalog cannot resolve get capacity 0 and pass through unchanged.
            statefulParts.Add(capacity > 0 && part.CrewCount == -1
                ? new GridPart(part) { CrewCount = capacity }
                : part);
        }
        return template.With("Launchpad Parts", statefulParts);
    }
}
