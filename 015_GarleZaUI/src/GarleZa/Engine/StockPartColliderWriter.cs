/*
 * Rewrites a stock part's part.json under the parts asset folder with new collider keys and an
 * optional centre of mass. The file is read and parsed as a JSON object,
 * PartDefCodec.ApplyColliderKeys edits that tree in place, and the result is written back indented
 * over the same path. Every failure, whether a missing file, a parse error or a write error,
 * returns false with a message in error instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;
using Godot;

namespace GarleZa.Engine;

public static class StockPartColliderWriter
{
    private const string AssetsRoot = "res://assets/parts/";

    public static bool Write(string partId, PartColliderSpec collider, Vec2D? com, out string error)
    {
        // Cleared up front so a true result always comes with an empty message.
        error = "";
        string jsonPath = AssetsRoot + partId + "/part.json";
        if (!Godot.FileAccess.FileExists(jsonPath))
        {
            error = "No stock part.json at " + jsonPath;
            return false;
        }

        JsonObject root;
        try
        {
            using var rf = Godot.FileAccess.Open(jsonPath, Godot.FileAccess.ModeFlags.Read);
            if (rf == null) { error = "Could not open " + jsonPath; return false; }
            string text = rf.GetAsText();
            // A top-level array or scalar is rejected, since ApplyColliderKeys needs an object to
            // edit.
            if (JsonNode.Parse(text) is not JsonObject parsed)
            {
                error = jsonPath + " is not a JSON object";
                return false;
            }

            root = parsed;
        }
        catch (Exception ex)
        {
            error = "Read failed: " + ex.Message;
            return false;
        }

        // Any keys this call leaves alone are written back as they were read, because only this
        // parsed tree is serialised.
        PartDefCodec.ApplyColliderKeys(root, collider, com);

        try
        {
            var wopts = new JsonSerializerOptions { WriteIndented = true };
            string pretty = root.ToJsonString(wopts);
            // Godot's Write mode creates the file or truncates an existing one, so the whole
            // indented document replaces the old contents.
            using var wf = Godot.FileAccess.Open(jsonPath, Godot.FileAccess.ModeFlags.Write);
            if (wf == null)
            {
                error = "Could not write " + jsonPath + " (res:// is read-only in an exported build)";
                return false;
            }

            wf.StoreString(pretty);
            return true;
        }
        catch (Exception ex)
        {
            error = "Write failed: " + ex.Message;
            return false;
        }
    }
}
