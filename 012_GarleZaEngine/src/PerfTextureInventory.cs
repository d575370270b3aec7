/*
 * Records textures as they load and, on demand, prints one JSON line for each live texture, font,
 * font atlas page, shader and viewport that it can reach. Track adds a weak reference and a path,
 * but only while PerfProbe.TextureInventory is set. Dump first copies that list under its lock and
 * records every target still alive. It then walks the scene tree from the root, following
 * object-typed properties that hold a Resource and every child node. Fonts are collected by RID
 * during the walk, and their atlas pages are listed afterwards through the primary text server.
 * The output sits between begin and end lines that carry the frame number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Textures register as they load; the weakly referenced list plus a scene walk names
/// every still-live texture, since the renderer holds no public list. Empty cost while off.
/// </summary>
internal static class PerfTextureInventory
{
    /// <summary>
    /// Weak references let a tracked texture still be freed. Entries are never removed, so dead
    /// references keep counting toward the 8192 cap in Track. Track and Dump share this list by
    /// locking on the list itself.
    /// </summary>
    static readonly List<(WeakReference<Texture2D> Ref, string Path)> Loaded = new();

    internal static void Track(Texture2D texture, string path)
    {
        // Returning before the lock keeps the cost at one flag check while the probe is off.
        if (!PerfProbe.TextureInventory) return;
        lock (Loaded)
            if (Loaded.Count < 8192) Loaded.Add(new(new WeakReference<Texture2D>(texture), path));
    }

    internal static void Dump(Node owner, int frame)
    {
        // Instance ids already visited. This set stops property and child cycles, and its 8192 cap
        // bounds the whole walk.
        var seen = new HashSet<ulong>();
        // Keyed by RID id, so a texture reached both from the loaded list and from the scene walk
        // is recorded once, under whichever path reached it first.
        var textures = new HashSet<ulong>();
        var records = new List<JsonObject>();
        var fontRids = new Dictionary<ulong, (Rid Rid, string Path)>();
        var textServer = TextServerManager.GetPrimaryInterface();
        void FontRid(Rid rid, string path)
        {
            // Skips RID id 0, Godot's empty RID. Past 256 distinct fonts, later ones are dropped
            // without notice.
            if (rid.Id == 0 || fontRids.Count >= 256) return;
            fontRids.TryAdd(rid.Id, (rid, path));
        }
        void TextFonts(Control control, string text, string language, string path)
        {
            // Shapes only visible text of 1 to 2048 characters. Reading each glyph's font_rid
            // gives the fonts the shaper actually chose, not only those the theme font lists.
            if (!control.IsVisibleInTree() || text.Length == 0 || text.Length > 2048) return;
            var fonts = control.GetThemeFont("font").GetRids();
            // The shaped buffer is a text-server RID, so the finally block frees it even if
            // shaping throws.
            var shaped = textServer.CreateShapedText();
            try
            {
                textServer.ShapedTextAddString(shaped, text, fonts, control.GetThemeFontSize("font_size"),
                    null, language);
                foreach (var glyph in textServer.ShapedTextGetGlyphs(shaped))
                    FontRid(glyph["font_rid"].AsRid(), path + ":shaped-font");
            } finally { textServer.FreeRid(shaped); }
        }
        void Texture(Texture2D texture, string path)
        {
            if (!GodotObject.IsInstanceValid(texture)) return;
            var rid = texture.GetRid().Id;
            // HashSet.Add returns false for a RID already recorded, which ends the call before any
            // image is read.
            if (!textures.Add(rid)) return;
            using Image? image = texture.GetImage();
            records.Add(new() { ["rid"] = rid, ["owner"] = path, ["type"] = texture.GetClass().ToString(),
                ["width"] = texture.GetWidth(), ["height"] = texture.GetHeight(),
                ["format"] = image?.GetFormat().ToString() ?? "unreadable", ["mips"] = image?.GetMipmapCount() ?? 0 });
        }
        void Visit(GodotObject obj, string path)
        {
            // Checks run in order: the object must be valid, the cap not yet reached, and the id
            // not already seen.
            if (!GodotObject.IsInstanceValid(obj) || seen.Count >= 8192 || !seen.Add(obj.GetInstanceId())) return;
            // Textures are leaves: they are recorded but their properties are not walked.
            if (obj is Texture2D t) { Texture(t, path); return; }
            if (obj is Font font) foreach (var rid in font.GetRids()) FontRid(rid, path);
            if (obj is Shader shader) records.Add(new() { ["shader"] = path, ["resource"] = shader.ResourcePath });
            // Each object-typed property holding a Resource is followed, with the property name
            // added after a colon, e.g. "root/Main/Sprite:texture".
            foreach (Godot.Collections.Dictionary info in obj.GetPropertyList())
                if (info["type"].AsInt32() == (long)Variant.Type.Object &&
                    obj.Get(info["name"].AsStringName()).AsGodotObject() is Resource resource)
                    Visit(resource, path + ":" + (string)info["name"]);
            if (obj is Node node)
            {
                if (node is Label label) TextFonts(label, label.Text, label.Language, path);
                else if (node is Button button) TextFonts(button, button.Text, button.Language, path);
                if (node is Viewport vp)
                {
                    Texture(vp.GetTexture(), path + ":color-target");
                    records.Add(new() { ["viewport"] = path, ["msaa"] = vp.Msaa2D.ToString(),
                        ["hdr"] = vp.UseHdr2D, ["visible"] = vp.GetVisibleRect().Size.ToString(),
                        ["renderPixels"] = ViewportPixels.Size(vp).ToString() });
                }
                // Child paths add "/" and the node name, so a path reads like a node path from the
                // root.
                foreach (var child in node.GetChildren()) Visit(child, path + "/" + (string)child.Name);
            }
        }
        (WeakReference<Texture2D> Ref, string Path)[] snapshot;
        // The copy is taken under the lock so that the long work below runs without holding it.
        lock (Loaded) snapshot = Loaded.ToArray();
        foreach (var (reference, path) in snapshot)
            if (reference.TryGetTarget(out var texture)) Texture(texture, path);
        // Starting at the tree's root covers the whole scene, not just the owner's subtree.
        Visit(owner.GetTree().Root, "root");
        foreach (var (rid, path) in fontRids.Values)
        {
            var name = textServer.FontGetName(rid);
            records.Add(new() { ["font"] = path, ["rid"] = rid.Id, ["name"] = name });
            // Each cached size of a font can own several atlas textures. Every page whose image is
            // not null becomes one record with its byte size.
            foreach (var size in textServer.FontGetSizeCacheList(rid))
                for (long i = 0; i < textServer.FontGetTextureCount(rid, size); i++)
                    if (textServer.FontGetTextureImage(rid, size, i) is { } image)
                        records.Add(new() { ["fontAtlas"] = path, ["rid"] = rid.Id, ["name"] = name,
                            ["size"] = size.ToString(), ["index"] = i, ["imageId"] = image.GetInstanceId(),
                            ["width"] = image.GetWidth(), ["height"] = image.GetHeight(),
                            ["format"] = image.GetFormat().ToString(), ["bytes"] = image.GetDataSize() });
        }
        GD.Print($"PERF texture-inventory begin frame={frame} records={records.Count}");
        foreach (var record in records)
            GD.Print($"PERF texture-inventory frame={frame} {record.ToJsonString()}");
        GD.Print($"PERF texture-inventory end frame={frame}");
    }
}
