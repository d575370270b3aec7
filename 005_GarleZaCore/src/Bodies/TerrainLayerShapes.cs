using System;

namespace GarleZa.Core.Bodies;

/// <summary>Helpers for <see cref="TerrainLayerShape"/>: the stable text id persisted in body files and
/// exchange packs, one lowercase id per member in declaration order. Case-insensitive on parsing.</summary>
public static class TerrainLayerShapes {
    /// <summary>The terrain kind id for a layered terrain.</summary>
    public const string LayersKind = "layers";

    /// <summary>
    /// Each id must sit at its TerrainLayerShape value, because Id and TryParse convert between
    /// array index and enum.
    /// </summary>
    static readonly string[] Ids = [
        "hills", "mountains", "rough", "craters", "volcanoes", "mesas", "dunes", "waves",
    ];

    /// <summary>The id count - one per <see cref="TerrainLayerShape"/> member.</summary>
    public static int Count => Ids.Length;

    /// <summary>The stable id for a layer shape.</summary>
    public static string Id(TerrainLayerShape shape) => Ids[(int)shape];

    /// <summary>Resolves a persisted id (case-insensitive) to its shape; false for an unknown id.</summary>
    public static bool TryParse(string id, out TerrainLayerShape shape) {
        for (var i = 0; i < Ids.Length; i++) {
            // Ordinal comparison keeps parsing independent of the current culture. A null id
            // matches nothing and ends in false.
            if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase)) {
                shape = (TerrainLayerShape)i;
                return true;
            }
        }
        shape = TerrainLayerShape.Hills;
        return false;
    }
}
