using System;

namespace GarleZa.Core.Bodies;

/// <summary>Helpers for <see cref="TerrainFeatureShape"/>: the stable text id persisted in body files and
/// exchange packs, resolved through lookup tables with the same invariants as every other kind enum -
/// members in declaration order, unique lowercase ids, ordinal order recorded in the persisted data version.
/// Case-insensitive so a hand-edited <c>.kts</c> file reads either way. Mirrors
/// <see cref="TerrainLayerShapes"/>.</summary>
public static class TerrainFeatureShapes {
    /// <summary>
    /// Position must match the TerrainFeatureShape member order. Id indexes by the enum value and
    /// TryParse casts the index back, so a new member goes here at its enum position.
    /// </summary>
    static readonly string[] Ids = [
        "crater", "volcano", "mountain", "hill", "mesa", "basin",
    ];

    /// <summary>The id count - one per <see cref="TerrainFeatureShape"/> member.</summary>
    public static int Count => Ids.Length;

    /// <summary>The stable id for a feature shape.</summary>
    public static string Id(TerrainFeatureShape shape) => Ids[(int)shape];

    /// <summary>Resolves a persisted id (case-insensitive) to its shape; false for an unknown id, which is
    /// how an unknown shape is told apart from one that parsed.</summary>
    public static bool TryParse(string id, out TerrainFeatureShape shape) {
        for (var i = 0; i < Ids.Length; i++) {
            if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase)) {
                shape = (TerrainFeatureShape)i;
                return true;
            }
        }
        // On failure the out value is only a filler, so callers must check the result.
        shape = TerrainFeatureShape.Crater;
        return false;
    }
}
