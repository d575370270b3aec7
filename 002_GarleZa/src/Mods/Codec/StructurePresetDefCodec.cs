using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using System.Text.Json.Nodes;

namespace GarleZa.Mods.Codec;

/// <summary>
/// Two-way JSON codec for <see cref="StructurePresetDef"/> — the shared piece-layout
/// blueprint a structure references by id. Parsing is FAIL-SOFT: a preset that can't be
/// read returns null with errors added. Reuses <see cref="StructureDefCodec"/> for the
/// exact same validated piece / number / rect parsing structures use (required-string,
/// finite-number rules) — one reader, no divergence.
/// </summary>
public static class StructurePresetDefCodec
{
    /// <summary>
    /// Author one preset: <c>id</c>, <c>name</c>, optional <c>deckHeightMetres</c> (defaults 0)
    /// and <c>width</c> (defaults 0), optional <c>groundStation</c> (defaults false), and a
    /// non-empty <c>pieces</c> array parsed by the same rect/number rules as structure pieces.
    /// A piece's texture must be a <c>res://</c> path (shared engine art) — mod-relative preset
    /// textures are deliberately unsupported fail-soft.
    /// </summary>
    public static StructurePresetDef? TryFromJson(JsonObject json, string path, CodecErrors errors)
    {
        bool ok = true;
        string? id = StructureDefCodec.ReadNonEmptyString(json, "id", path, errors, ref ok);
        string? name = StructureDefCodec.ReadNonEmptyString(json, "name", path, errors, ref ok);
        // Both required strings are read before returning, so both can be reported together.
        if (!ok)
        {
            return null;
        }

        IReadOnlyList<StructurePieceSpec> pieces = StructureDefCodec.ReadPiecesList(json, "pieces", path + "/pieces", errors);
        // ReadPiecesList signals bad entries only through errors.
        if (errors.IsNotEmpty)
        {
            return null;
        }
        // A missing pieces key comes back as an empty list, so it is reported here.
        if (pieces.Count == 0)
        {
            errors.Add(path + ": a preset must have at least one piece");
            return null;
        }

        // Fail-soft guard: preset textures are res:// engine art only — mod-relative preset
        // textures are a deliberate non-feature (garleza.md §13.7), so a file slipping
        // one through must not become a guaranteed sprite-load error every time it's used.
        foreach (StructurePieceSpec p in pieces)
        {
            if (!p.Texture.StartsWith("res://", StringComparison.Ordinal))
            {
                errors.Add(path + ": preset piece '" + p.Id + "' texture must be a res:// path (shared engine art) — mod-relative preset textures are not supported");
                return null;
            }
        }

        // Non-numeric or non-bool optional values fall back silently to 0 or false.
        return new StructurePresetDef
        {
            Id = id,
            Name = name,
            DeckHeightMetres = StructureDefCodec.ReadOptionalDouble(json, "deckHeightMetres", 0),
            Width = StructureDefCodec.ReadOptionalDouble(json, "width", 0),
            GroundStation = StructureDefCodec.ReadOptionalBool(json, "groundStation", false),
            Pieces = pieces,
        };
    }

    /// <summary>Serialize one preset (two-way, round-trippable): the flat keys plus a
    /// <c>pieces</c> array via <see cref="StructureDefCodec"/>'s piece serializer.</summary>
    public static JsonObject ToJson(StructurePresetDef def)
    {
        var obj = new JsonObject
        {
            ["id"] = AotJson.V(def.Id),
            ["name"] = AotJson.V(def.Name),
        };
        // Zero and false are omitted because the reader defaults to them.
        if (def.DeckHeightMetres != 0)
        {
            obj["deckHeightMetres"] = AotJson.V(def.DeckHeightMetres);
        }
        if (def.Width != 0)
        {
            obj["width"] = AotJson.V(def.Width);
        }
        if (def.GroundStation)
        {
            obj["groundStation"] = AotJson.V(true);
        }

        // Pieces are always written because the reader requires at least one.
        var pieces = new JsonArray();
        // def.Pieces is IReadOnlyList<StructurePieceSpec> — foreach enumerator, no index cast.
        foreach (StructurePieceSpec p in def.Pieces)
        {
            AotJson.Add(pieces, StructureDefCodec.WritePiece(p));
        }

        obj["pieces"] = pieces;
        return obj;
    }
}
