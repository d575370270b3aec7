/*
 * Loads the cosmic structure definitions from a JSON resource embedded in this assembly, once and
 * lazily. It also exposes them as an array and by id lookup. Parse checks the outer shape and
 * turns each object entry into a CosmicStructureDef. It converts galactic longitude, latitude and
 * distance into a position, and derives an orientation from that position's heading plus an
 * optional angle.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Galaxy;
public static class CosmicStructureCatalog
{
    private const string ResourceSuffix="galaxy.structures.json";
    /// <summary>
    /// Lazy with its default mode runs Load once, even across threads. If Load throws, that
    /// exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CosmicStructureDef[]> Data=new(Load);
    public static CosmicStructureDef[] All=>Data.Value;
    public static CosmicStructureDef? TryById(string? id)
    {
        if(id is null)return null;
        // A linear, case-sensitive scan. If ids repeat, the first entry in file order wins.
        foreach(var structure in Data.Value)if(structure.Id==id)return structure;
        return null;
    }
    private static CosmicStructureDef[] Load()
    {
        var assembly=typeof(CosmicStructureCatalog).Assembly;
        // Matches on the name's ending, ignoring case, because manifest names carry a namespace
        // prefix. If several names match, the first one returned is used.
        var resource=assembly.GetManifestResourceNames().FirstOrDefault(
            name=>name.EndsWith(ResourceSuffix,StringComparison.OrdinalIgnoreCase));
        if(resource is null)
            throw new InvalidOperationException("The embedded cosmic structure catalog was not found. Check the assets/galaxy EmbeddedResource entry.");
        using var stream=assembly.GetManifestResourceStream(resource)!;
        using var reader=new StreamReader(stream);
        return Parse(reader.ReadToEnd()).ToArray();
    }
    public static List<CosmicStructureDef> Parse(string json)
    {
        // A root that is not an object, or a missing 'structures' array, throws
        // InvalidDataException.
        var root=JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("The structure catalog must hold a JSON object.");
        if(root["structures"] is not JsonArray entries)throw new InvalidDataException("The structure catalog needs a 'structures' array.");
        var structures=new List<CosmicStructureDef>(entries.Count);
        foreach(var item in entries)
        {
            // Entries that are not objects are skipped without error. Required fields marked with
            // ! have no fallback, so a missing or wrongly typed field throws instead.
            if(item is not JsonObject entry)continue;
            string id=entry["id"]!.GetValue<string>();
            double distance=entry["distanceLightYears"]!.GetValue<double>();
            var position=GalacticProjection.FromGalactic(
                entry["galacticLongitudeDeg"]!.GetValue<double>(),
                entry["galacticLatitudeDeg"]!.GetValue<double>(),distance);
            // Orientation starts from the heading returned by DeterministicMath.Atan2 for the
            // position's Y and X. The optional angleFromSightDeg value is converted from degrees
            // and added to it.
            double heading=DeterministicMath.Atan2(position.Y,position.X);
            // Kind strings must match one of the six lowercase names exactly, and anything else
            // throws with the entry's id. Elongation defaults to 1 and is raised to at least 1, so
            // 0.5 becomes 1. Source defaults to null and disputed to false.
            structures.Add(new CosmicStructureDef
            {
                Id=id,
                Name=entry["name"]!.GetValue<string>(),
                Kind=entry["kind"]!.GetValue<string>() switch
                {
                    "group" => CosmicStructureKind.Group,
                    "cluster" => CosmicStructureKind.Cluster,
                    "attractor" => CosmicStructureKind.Attractor,
                    "supercluster" => CosmicStructureKind.Supercluster,
                    "void" => CosmicStructureKind.Void,
                    "wall" => CosmicStructureKind.Wall,
                    var other => throw new InvalidDataException($"Structure '{id}' has an unknown kind '{other}'."),
                },
                PositionLightYears=position,
                DistanceLightYears=distance,
                RadiusLightYears=entry["radiusLightYears"]!.GetValue<double>(),
                Strength=entry["strength"]!.GetValue<double>(),
                Elongation=Math.Max(1,entry["elongation"]?.GetValue<double>()??1),
                OrientationRadians=heading+(entry["angleFromSightDeg"]?.GetValue<double>()??0)*Math.PI/180,
                Source=entry["source"]?.GetValue<string>(),
                IsDisputed=entry["disputed"]?.GetValue<bool>()??false
            });
        }
        return structures;
    }
}
