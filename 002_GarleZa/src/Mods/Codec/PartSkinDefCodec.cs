/*
 * Reads and writes part-skin JSON. TryFromJson checks, in order, a non-empty id, then a texture or
 * an opaque tint, then at least one usable tag, and returns null at the first check that fails,
 * adding a diagnostic. ToJson always writes id, name and tags, and adds texture and tint only when
 * they are set. Both directions share one rule: an empty string counts as absent.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec
{
    /// <summary>
    /// The on-disk part-skin document, tolerant-reader. A skin is cosmetic only — it names a full-colour texture, a
    /// tint, or both, and the parts that may wear it (<c>tags</c>).
    /// </summary>
    public static class PartSkinDefCodec
    {
        /// <summary>
        /// Parse a skin; <paramref name="errors"/> carries everything found. Returns <see langword="null"/> when
        /// it's unusable; <paramref name="path"/> names the source in diagnostics.
        /// </summary>
        public static PartSkinDef? TryFromJson(JsonObject json, string path, CodecErrors errors)
        {
            // The id is checked first, so a skin without one gets no further diagnostics about its
            // texture, tint or tags.
            string? id = RequiredString(json, "id", path, errors);
            if (id is null)
                return null;
            string? texture = OptionalString(json, "texture");
            // A tint that fails to parse adds its own error and yields null, so a skin with no
            // texture then also reports that it needs a texture or tint.
            int? tint = OptionalTint(json, "tint", path, errors);
            if (texture is null && tint is null)
            {
                errors.Add(path + ": skin needs a `texture`, a `tint` (\"#RRGGBB\"), or both.");
                return null;
            }
            var tags = new List<string>();
            // A non-array tags value is ignored, and so is any entry that isn't a non-empty
            // string; for example ["", 3] gives an empty list and the skin is rejected.
            if (json["tags"] is JsonArray arr)
                foreach (JsonNode? t in arr)
                    if (t is JsonValue v && v.TryGetValue(out string? tag) && !string.IsNullOrEmpty(tag))
                        tags.Add(tag!);
            if (tags.Count == 0)
            {
                errors.Add(path + ": skin needs a non-empty `tags` array (which parts can wear it).");
                return null;
            }
            // A missing or empty name falls back to the id.
            string? name = json["name"] is JsonValue n && n.TryGetValue(out string? s) && !string.IsNullOrEmpty(s) ? s : null;
            return new PartSkinDef { Id = id, Name = name ?? id, TextureRef = texture, TintRgb = tint, Tags = tags };
        }

        /// <summary>The skin's wire form (inverse of <see cref="TryFromJson"/> modulo validity).</summary>
        public static JsonObject ToJson(PartSkinDef def)
        {
            var tags = new JsonArray();
            foreach (string t in def.Tags)
                AotJson.Add(tags, t);
            var o = new JsonObject
            {
                ["id"] = AotJson.V(def.Id),
                ["name"] = AotJson.V(def.Name),
                ["tags"] = tags,
            };
            if (def.TextureRef is not null)
                o["texture"] = AotJson.V(def.TextureRef);
            // OR-ing in 0xFF000000 restores the alpha byte, so 0x336699 is written as 0xFF336699
            // and passes OptionalTint's opaque check when read back.
            if (def.TintRgb is int rgb)
                o["tint"] = AotJson.V(ColorHex.Format(0xFF000000u | (uint)rgb));
            return o;
        }

        private static string? RequiredString(JsonObject json, string key, string path, CodecErrors errors)
        {
            string? s = OptionalString(json, key);
            if (s is not null)
                return s;
            errors.Add(path + ": skin needs a non-empty string `" + key + "`.");
            return null;
        }

        private static string? OptionalString(JsonObject json, string key) =>
            json[key] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrEmpty(s) ? s : null;

        private static int? OptionalTint(JsonObject json, string key, string path, CodecErrors errors)
        {
            if (json[key] is null)
                return null;
            // Only a parsed value whose top byte is 0xFF is accepted; the mask then keeps the low
            // 24 RGB bits.
            if (ColorHex.TryParse(json[key], out uint c) && (c >> 24) == 0xFF)
                return (int)(c & 0xFFFFFFu);
            errors.Add(path + ": `" + key + "` must be an opaque color \"#RRGGBB\".");
            return null;
        }
    }
}
