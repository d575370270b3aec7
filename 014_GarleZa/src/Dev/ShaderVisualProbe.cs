/*
 * Renders shader test cases from a JSON array named on the command line and saves each as a PNG.
 * Each case is built twice, over a flat color and over tinted noise, each time in its own
 * SubViewport with the case's shader, uniforms, textures and primitive. _Ready parses the flags
 * and filters the cases. _Process then alternates between building a batch and, after a fixed
 * number of frames, reading back every pending viewport, writing its image and freeing it.
 * LoadTexture serves all texture specs through one cache, including procedurally generated ones.
 * After the last capture the engine's canvas shader cache can be copied out.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GarleZa.Dev;

/// <summary>Instantiates the exact representative draw-command cases extracted from each shader and captures them.</summary>
public partial class ShaderVisualProbe : Node
{
    /// <summary>
    /// Number of _Process calls to wait after a batch is built; the pre-decrement means capture
    /// happens on the 24th call after the build.
    /// </summary>
    private const int SettleFrames = 24;
    /// <summary>
    /// Cloned case rows; cloning keeps them valid after the parsed JsonDocument is disposed at the
    /// end of _Ready.
    /// </summary>
    private readonly List<JsonElement> _cases = new();
    /// <summary>
    /// Viewports from the most recent batch, captured and freed together once the wait runs out.
    /// </summary>
    private readonly List<Pending> _pending = new();
    private string _outDir = "";
    /// <summary>
    /// Null unless --shader-visual-cache-output was given, in which case ExportShaderCache does
    /// nothing.
    /// </summary>
    private string? _cacheOutDir;
    /// <summary>
    /// Texture cache keyed by the full spec string, shared by all cases and both backgrounds.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textures = new();
    /// <summary>
    /// Index of the next case to build; Build also uses it in wrapper node names.
    /// </summary>
    private int _next;
    /// <summary>
    /// Cases per batch; each case yields two viewports, so up to 24 viewports are alive at once.
    /// </summary>
    private const int BatchSize = 12;
    private int _wait;
    private bool _active;

    private sealed class Pending { public string Name = ""; public SubViewport? Viewport; }

    /// <summary>
    /// Separate seed types give the plate generator and the noise generator their own LCG state,
    /// each starting from a fixed seed.
    /// </summary>
    private struct PlateSeed { public uint seed; }

    private struct NoiseSeed { public uint seed; }

    public override void _Ready()
    {
        string? inputPath = null;
        var tag = "run";
        string? output = null;
        HashSet<string>? only = null;
        var args = OS.GetCmdlineUserArgs();
        // Each recognised flag consumes the following argument, so a flag given last with no value
        // is ignored; a repeated flag keeps its last value.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--shader-visual" && i + 1 < args.Length) inputPath = args[++i];
            else if (args[i] == "--shader-visual-tag" && i + 1 < args.Length) tag = args[++i];
            else if (args[i] == "--shader-visual-output" && i + 1 < args.Length) output = args[++i];
            else if (args[i] == "--shader-visual-cache-output" && i + 1 < args.Length) _cacheOutDir = args[++i];
            else if (args[i] == "--shader-visual-only" && i + 1 < args.Length)
                only = new HashSet<string>(args[++i].Split(',', '+'));
        }
        // Without --shader-visual the probe removes itself and _Process never activates.
        if (inputPath is null) { QueueFree(); return; }
        using var doc = JsonDocument.Parse(ReadSource(inputPath));
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            // A row is kept only when its "shader" string is in the filter; with no filter every
            // row is kept.
            if (only is not null && !only.Contains(row.GetProperty("shader").GetString()!)) continue;
            _cases.Add(row.Clone());
        }
        _outDir = ProjectSettings.GlobalizePath(output ?? $"user://shader_visual/{tag}");
        System.IO.Directory.CreateDirectory(_outDir);
        _active = true;
        GD.Print($"SHADERVISUAL start cases={_cases.Count} out={_outDir}");
    }

    public override void _Process(double delta)
    {
        if (!_active) return;
        // Global shader parameters are pinned to fixed values every frame so shaders reading them
        // render the same in every run.
        RenderingServer.GlobalShaderParameterSet("warp_time", 3.21f);
        RenderingServer.GlobalShaderParameterSet("plume_boil", new Vector2(0.31f, 0.72f));
        RenderingServer.GlobalShaderParameterSet("star_time", 5.0f);
        if (_pending.Count > 0)
        {
            // Returns while the batch is still settling; capture and the next batch wait until
            // _wait reaches zero.
            if (--_wait > 0) return;
            foreach (var p in _pending)
            {
                // Reads the rendered viewport texture back to the CPU.
                using var image = p.Viewport!.GetTexture().GetImage();
                // Files are named <shader>__<case>__bg<0|1>.png; an existing file with the same
                // name is overwritten.
                System.IO.File.WriteAllBytes($"{_outDir}/{p.Name}.png", image.SavePngToBuffer());
                ((Node)p.Viewport.GetParent()).QueueFree();
            }
            _pending.Clear();
        }
        // Reached only after the final batch has been captured, because the pending branch returns
        // early while waiting.
        if (_next >= _cases.Count)
        {
            ExportShaderCache();
            GD.Print("SHADERVISUAL done");
            _active = false;
            return;
        }
        for (int q = 0; q < BatchSize && _next < _cases.Count; q++)
        {
            var item = _cases[_next];
            for (int bg = 0; bg < 2; bg++)
            {
                // A failing case is logged as a warning and the loop carries on with the other
                // background and the remaining cases.
                try { Build(item, bg); }
                catch (Exception ex) { GD.PushWarning($"SHADERVISUAL case failed {Label(item)}: {ex.Message}"); }
            }
            _next++;
        }
        // The wait restarts even when every build in the batch failed.
        _wait = SettleFrames;
    }

    /// <summary>
    /// Builds "&lt;shader&gt;__&lt;case&gt;", e.g. shader "glow" and case "a" give "glow__a".
    /// </summary>
    private static string Label(JsonElement c) => $"{c.GetProperty("shader").GetString()}__{c.GetProperty("case").GetString()}";

    private void Build(JsonElement c, int bg)
    {
        var shader = c.GetProperty("shader").GetString()!;
        var size = c.GetProperty("size");
        var px = new Vector2I(size[0].GetInt32(), size[1].GetInt32());
        var wrapper = new Node { Name = $"case{_next}_{bg}" };
        AddChild(wrapper);
        // UpdateMode.Always keeps the viewport rendering on every frame while it settles, so the
        // readback sees a current frame.
        var sub = new SubViewport { Size = px, Disable3D = true, TransparentBg = false, Msaa2D = Viewport.Msaa.Msaa2X, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        wrapper.AddChild(sub);
        // Background 0 is the case's "background" color, or black if none; background 1 is the
        // tinted 256-pixel noise texture, which shows how the shader blends.
        if (bg == 0)
            sub.AddChild(new ColorRect { Color = c.TryGetProperty("background", out var bgc) ? ToColor(bgc) : Colors.Black, Size = px });
        else
            sub.AddChild(new TextureRect { Texture = LoadTexture("noise:256"), Size = px, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, Modulate = new Color(0.55f, 0.6f, 0.75f) });
        string abs = c.TryGetProperty("shader_path", out var sp) ? ReadSource(sp.GetString()!) : ResourceLoader.Load<Shader>($"res://assets/shaders/{shader}.gdshader").Code;
        double t = c.TryGetProperty("time", out var tv) ? tv.GetDouble() : 7.5;
        // Every whole-word TIME becomes a parenthesised literal, so animation is frozen: 7.5
        // becomes "(7.5)", 3 becomes "(3.0)" and 1.23456 becomes "(1.2346)". The invariant culture
        // always writes a '.' separator.
        string fixed_src = System.Text.RegularExpressions.Regex.Replace(abs, @"\bTIME\b", "(" + t.ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture) + ")");
        var shader_res = new Shader { Code = fixed_src };
        var mat = new ShaderMaterial { Shader = shader_res };
        // extracted uniform values are coerced per declared type
        var declared = new Dictionary<string, Variant.Type>();
        // Collects each uniform's declared Variant type from the compiled shader so JSON values
        // can be coerced to match.
        foreach (var info in shader_res.GetShaderUniformList(false))
        {
            var d = info.AsGodotDictionary();
            declared[d["name"].AsString()] = (Variant.Type)d["type"].AsInt32();
        }
        if (c.TryGetProperty("uniforms", out var u))
            foreach (var p in u.EnumerateObject())
                mat.SetShaderParameter(p.Name, ToVariant(p.Value, declared.GetValueOrDefault(p.Name, Variant.Type.Float)));
        // "textures" maps uniform names to texture specs, each resolved through LoadTexture.
        if (c.TryGetProperty("textures", out var tex))
            foreach (var p in tex.EnumerateObject())
                mat.SetShaderParameter(p.Name, LoadTexture(p.Value.GetString()!));
        // "texture" is used only when it is a string; otherwise the primitive gets no texture.
        var texture = c.TryGetProperty("texture", out var t0) && t0.ValueKind == JsonValueKind.String ? LoadTexture(t0.GetString()!) : null;
        var mod = c.TryGetProperty("modulate", out var m) ? ToColor(m) : Colors.White;
        var primitive = c.TryGetProperty("primitive", out var prim) ? prim.GetString() : "rect";
        MultiMesh? multimesh = null;
        if (primitive == "multimesh")
        {
            var instances = c.GetProperty("instances");
            // A unit QuadMesh lets each instance's scale give its size directly in pixels.
            multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform2D, UseColors = true, UseCustomData = true, Mesh = new QuadMesh { Size = Vector2.One }, InstanceCount = instances.GetArrayLength() };
            int i = 0;
            foreach (var inst in instances.EnumerateArray())
            {
                // Instance fields: rotation, scale (w, h), zero skew and origin (x, y). Color
                // defaults to white and custom data to all zeros.
                var xf = new Transform2D((float)inst.GetProperty("rot").GetDouble(), new Vector2((float)inst.GetProperty("w").GetDouble(), (float)inst.GetProperty("h").GetDouble()), 0, new Vector2((float)inst.GetProperty("x").GetDouble(), (float)inst.GetProperty("y").GetDouble()));
                multimesh.SetInstanceTransform2D(i, xf);
                multimesh.SetInstanceColor(i, inst.TryGetProperty("color", out var color) ? ToColor(color) : Colors.White);
                multimesh.SetInstanceCustomData(i, inst.TryGetProperty("custom", out var cd) ? ToColor(cd) : new Color(0, 0, 0, 0));
                i++;
            }
        }
        CanvasItem item = primitive switch
        {
            "sprite" => new Sprite2D { Texture = texture ?? LoadTexture("white"), Centered = false, Scale = new Vector2(px.X / (float)(texture?.GetSize().X ?? 1), px.Y / (float)(texture?.GetSize().Y ?? 1)), Modulate = mod },
            "polygon" => new TriangleItem(c.GetProperty("polygon"), texture),
            "mesh" => new TriangleItem(c.GetProperty("polygon"), texture, mod, px),
            "multimesh" => new MultiMeshInstance2D
            {
                Multimesh = multimesh,
                Texture = texture,
                Modulate = mod,
            },
            _ => new ColorRect { Color = mod, Size = px },
        };
        // Only the drawn item gets the shader material, not the background.
        item.Material = mat;
        sub.AddChild(item);
        _pending.Add(new Pending { Name = $"{Label(c)}__bg{bg}", Viewport = sub });
    }

    /// <summary>
    /// Godot resource paths go through FileAccess; any other path is read as a plain OS file.
    /// </summary>
    private static string ReadSource(string path) => path.StartsWith("res://", StringComparison.Ordinal) || path.StartsWith("user://", StringComparison.Ordinal) ? FileAccess.GetFileAsString(path) : System.IO.File.ReadAllText(path);

    private void ExportShaderCache()
    {
        // With no cache output directory, nothing is copied or printed.
        if (_cacheOutDir is null) return;
        var cacheRoot = ProjectSettings.GlobalizePath("user://shader_cache/CanvasShaderRD");
        var destinationRoot = ProjectSettings.GlobalizePath(_cacheOutDir);
        int exported = 0;
        if (System.IO.Directory.Exists(cacheRoot))
            foreach (var file in System.IO.Directory.EnumerateFiles(cacheRoot, "*", System.IO.SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the cache root, creating subdirectories and
                // overwriting existing files.
                var destination = System.IO.Path.Combine(destinationRoot, System.IO.Path.GetRelativePath(cacheRoot, file));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
                System.IO.File.Copy(file, destination, true);
                exported++;
            }
        // Printed even when the cache directory is missing, with a count of zero.
        GD.Print($"SHADERVISUAL cache files={exported} out={destinationRoot}");
    }

    private Texture2D LoadTexture(string spec)
    {
        // Any spec that loaded before is returned from the cache; specs that threw were never
        // stored and are retried.
        if (_textures.TryGetValue(spec, out var cached)) return cached;
        Texture2D texture;
        if (spec == "star_noise") texture = GarleZa.Engine.StarPainter.NoiseTexture();
        else if (spec == "plume_noise") texture = GarleZa.Engine.SurfacePlumeNoise.Texture;
        else if (spec == "nebula_lattice") texture = ResourceLoader.Load<Texture2D>("res://assets/effects/menu_nebula_lattice.png");
        else if (spec.StartsWith("bake:"))
        {
            // Format "bake:<shader>:<W>x<H>". For example, "bake:foo:64x32" renders foo.gdshader
            // once into a 64x32 viewport.
            var p = spec.Split(':');
            var d = p[2].Split('x');
            var size = new Vector2I(int.Parse(d[0]), int.Parse(d[1]));
            var rect = new ColorRect { Material = new ShaderMaterial { Shader = ResourceLoader.Load<Shader>($"res://assets/shaders/{p[1]}.gdshader") }, Size = size };
            var viewport = new SubViewport { Size = size, Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
            viewport.AddChild(rect);
            // The bake viewport stays a child of the probe, and its live viewport texture is what
            // gets cached.
            AddChild(viewport);
            texture = viewport.GetTexture();
        }
        else if (spec.StartsWith("sparse:") || spec.StartsWith("smooth:"))
        {
            // The size follows the colon, so "smooth:128" gives a 128x128 image.
            var n = int.Parse(spec[(spec.IndexOf(':') + 1)..]);
            bool sparse = spec.StartsWith("sparse:");
            var image = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
            PlateSeed state;
            state.seed = 777u;
            var control = new Color[9, 9];
            // A 9x9 grid of dark bluish control colors is drawn first from seed 777. Those 243
            // draws also advance the state that the sparse pattern uses afterwards.
            for (int cy = 0; cy < 9; cy++) for (int cx = 0; cx < 9; cx++) control[cx, cy] = new Color(0.02f + 0.08f * Nz(ref state), 0.03f + 0.08f * Nz(ref state), 0.06f + 0.12f * Nz(ref state), 1f);
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                if (sparse)
                {
                    // About 1.5% of pixels become stars with brightness 0.1 to 0.5 and random
                    // alpha; all other pixels are transparent black.
                    bool star = Nz(ref state) < 0.015f;
                    float bright = star ? 0.1f + 0.4f * Nz(ref state) : 0f;
                    image.SetPixel(x, y, new Color(bright, bright * 0.97f, bright * 0.9f, star ? Nz(ref state) : 0f));
                }
                else
                {
                    // Maps pixels onto the 8x8 cells between control points. The last pixel gives
                    // fx = 8, so the cell is clamped to 7 with a fraction of 1, landing exactly on
                    // control column 8.
                    float fx = x * 8f / (n - 1), fy = y * 8f / (n - 1);
                    int cx = Math.Min((int)fx, 7), cy = Math.Min((int)fy, 7);
                    // Bilinear blend: lerp along x on the two rows, then lerp between them along
                    // y.
                    image.SetPixel(x, y, control[cx, cy].Lerp(control[cx + 1, cy], fx - cx).Lerp(control[cx, cy + 1].Lerp(control[cx + 1, cy + 1], fx - cx), fy - cy));
                }
            }
            texture = ImageTexture.CreateFromImage(image);
        }
        else if (spec.StartsWith("noise:") || spec == "white")
        {
            // "noise:256" gives a 256x256 image and "white" a single white pixel. Noise starts
            // from seed 12345 and has random RGB with alpha between 0.5 and 1.
            var n = spec == "white" ? 1 : int.Parse(spec[6..]);
            var image = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
            NoiseSeed state;
            state.seed = 12345u;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                image.SetPixel(x, y, spec == "white" ? Colors.White : new Color(NextUnit(ref state), NextUnit(ref state), NextUnit(ref state), 0.5f + 0.5f * NextUnit(ref state)));
            texture = ImageTexture.CreateFromImage(image);
        }
        else
        {
            if (System.IO.Path.IsPathFullyQualified(spec))
            {
                var user = "user://shader-visual-" + Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(spec);
                var absolute = ProjectSettings.GlobalizePath(user);
                try
                {
                    System.IO.File.Copy(spec, absolute);
                    texture = ResourceLoader.Load<Texture2D>(user) ?? throw new System.IO.InvalidDataException($"Cannot load probe texture: {spec}");
                }
                finally { System.IO.File.Delete(absolute); }
            }
            else texture = ResourceLoader.Load<Texture2D>(spec) ?? throw new System.IO.InvalidDataException($"Cannot load probe texture: {spec}");
            // A NoiseTexture2D is replaced by an ImageTexture snapshot when GetImage returns an
            // image; otherwise the noise texture itself is kept.
            if (texture is NoiseTexture2D noise) texture = noise.GetImage() is { } image ? ImageTexture.CreateFromImage(image) : texture;
        }
        _textures[spec] = texture;
        return texture;
    }

    /// <summary>
    /// Reads [r, g, b] or [r, g, b, a]; alpha defaults to 1.
    /// </summary>
    private static Color ToColor(JsonElement a) => new((float)a[0].GetDouble(), (float)a[1].GetDouble(), (float)a[2].GetDouble(), a.GetArrayLength() > 3 ? (float)a[3].GetDouble() : 1f);

    /// <summary>
    /// JSON booleans pass through as they are. Numbers are coerced by declared type: Int uses
    /// GetInt32, Bool means non-zero, and everything else becomes float. Any other value is treated
    /// as an array.
    /// </summary>
    private static Variant ToVariant(JsonElement v, Variant.Type type)
    {
        float F(int i) => (float)v[i].GetDouble();
        switch (v.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number: return type == Variant.Type.Int ? v.GetInt32() : type == Variant.Type.Bool ? v.GetDouble() != 0 : (float)v.GetDouble();
        }
        int n = v.GetArrayLength();
        // Nested arrays become Vector2, Vector3 or Vector4 arrays, chosen by the width of the
        // first row; any width other than 2 or 3 is read as four components.
        if (n > 0 && v[0].ValueKind == JsonValueKind.Array)
        {
            int width = v[0].GetArrayLength();
            if (width == 2) { var a2 = new Vector2[n]; for (int i = 0; i < n; i++) a2[i] = new Vector2((float)v[i][0].GetDouble(), (float)v[i][1].GetDouble()); return a2; }
            if (width == 3) { var a3 = new Vector3[n]; for (int i = 0; i < n; i++) a3[i] = new Vector3((float)v[i][0].GetDouble(), (float)v[i][1].GetDouble(), (float)v[i][2].GetDouble()); return a3; }
            var a = new Vector4[n]; for (int i = 0; i < n; i++) a[i] = new Vector4((float)v[i][0].GetDouble(), (float)v[i][1].GetDouble(), (float)v[i][2].GetDouble(), (float)v[i][3].GetDouble()); return a;
        }
        switch (type)
        {
            case Variant.Type.Color: return new Color(F(0), F(1), F(2), n > 3 ? F(3) : 1f);
            case Variant.Type.Vector2: return new Vector2(F(0), F(1));
            case Variant.Type.Vector2I: return new Vector2I((int)F(0), (int)F(1));
            case Variant.Type.Vector3: return new Vector3(F(0), F(1), F(2));
            case Variant.Type.Vector4: return new Vector4(F(0), F(1), F(2), F(3));
            case Variant.Type.Vector4I: return new Vector4I((int)F(0), (int)F(1), (int)F(2), (int)F(3));
            case Variant.Type.PackedFloat32Array: var pf = new float[n]; for (int i = 0; i < n; i++) pf[i] = F(i); return pf;
            case Variant.Type.PackedInt32Array: var pi = new int[n]; for (int i = 0; i < n; i++) pi[i] = (int)F(i); return pi;
            // An undeclared or unlisted type is chosen by length, so [1, 2] becomes a Vector2 and
            // any length other than 2 or 3 a Vector4.
            default: return n switch { 2 => new Vector2(F(0), F(1)), 3 => new Vector3(F(0), F(1), F(2)), _ => new Vector4(F(0), F(1), F(2), F(3)) };
        }
    }

    private static float Nz(ref PlateSeed state)
    {
        // LCG step relying on uint arithmetic wrapping modulo 2^32. The top 24 bits divided by
        // 2^24 give a value in [0, 1). From seed 12345 the first value is 342300 / 16777216, about
        // 0.0204.
        state.seed = state.seed * 1664525u + 1013904223u;
        return (state.seed >> 8) / 16777216f;
    }

    private static float NextUnit(ref NoiseSeed state)
    {
        // Same LCG as Nz, but on its own state type so the noise and plate generators never share
        // a sequence.
        state.seed = state.seed * 1664525u + 1013904223u;
        return (state.seed >> 8) / 16777216f;
    }

    /// <summary>Colored triangle primitive.</summary>
    private sealed partial class TriangleItem : Node2D
    {
        private readonly Vector2[] _points, _uvs;
        private readonly Color[] _colors;
        private readonly int[] _indices;
        private readonly Texture2D? _texture;
        private readonly ArrayMesh? _mesh;
        private readonly Color _commandModulate;

        // node forms must be parameterless for Godot's instantiation
        public TriangleItem() : this(default, null) { }

        /// <summary>
        /// Points are required. UVs default to zero vectors, colors are padded with white up to the
        /// point count, and indices come from JSON or from triangulating the points.
        /// </summary>
        public TriangleItem(JsonElement poly, Texture2D? texture, Color? commandModulate = null, Vector2? viewportBounds = null)
        {
            _texture = texture;
            _points = Vec2s(poly.GetProperty("points"));
            _uvs = poly.TryGetProperty("uvs", out var uvs) ? Vec2s(uvs) : new Vector2[_points.Length];
            var colors = new List<Color>();
            if (poly.TryGetProperty("colors", out var cs)) foreach (var c in cs.EnumerateArray()) colors.Add(ShaderVisualProbe.ToColor(c));
            while (colors.Count < _points.Length) colors.Add(Colors.White);
            _colors = colors.ToArray();
            var indices = new List<int>();
            if (poly.TryGetProperty("indices", out var ixs)) foreach (var i in ixs.EnumerateArray()) indices.Add(i.GetInt32());
            _indices = indices.Count > 0 ? indices.ToArray() : Geometry2D.TriangulatePolygon(_points);
            if (commandModulate is { } modulate)
            {
                _commandModulate = modulate;
                _mesh = new ArrayMesh();
                using var arrays = new Godot.Collections.Array();
                // Mesh surface arrays need one slot per Mesh.ArrayType entry; unused slots stay
                // null.
                arrays.Resize(13);
                using var vertices = Variant.CreateFrom(_points);
                using var vertexColors = Variant.CreateFrom(_colors);
                using var vertexUvs = Variant.CreateFrom(_uvs);
                using var triangleIndices = Variant.CreateFrom(_indices);
                arrays[(int)Mesh.ArrayType.Vertex] = vertices;
                arrays[(int)Mesh.ArrayType.Color] = vertexColors;
                arrays[(int)Mesh.ArrayType.TexUV] = vertexUvs;
                arrays[(int)Mesh.ArrayType.Index] = triangleIndices;
                _mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                // Sets the canvas item's custom rect to the whole viewport, so its bounds are that
                // area rather than ones worked out from the drawn content.
                if (viewportBounds is { } bounds) RenderingServer.CanvasItemSetCustomRect(GetCanvasItem(), true, new Rect2(Vector2.Zero, bounds));
            }
        }

        private static Vector2[] Vec2s(JsonElement a)
        {
            var list = new List<Vector2>();
            foreach (var v in a.EnumerateArray()) list.Add(new Vector2((float)v[0].GetDouble(), (float)v[1].GetDouble()));
            return list.ToArray();
        }

        public override void _Draw()
        {
            // The mesh path applies the command modulate through DrawMesh. The other path draws
            // the triangle array with per-vertex colors and the texture RID, or an empty RID when
            // there is no texture.
            if (_mesh is not null) { DrawMesh(_mesh, _texture, Transform2D.Identity, _commandModulate); return; }
            var rid = _texture?.GetRid() ?? default;
            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), _indices, _points, _colors, _uvs, null, null, rid);
        }

        /// <summary>
        /// Disposes the ArrayMesh this node created when it leaves the tree.
        /// </summary>
        public override void _ExitTree() => _mesh?.Dispose();
    }
}
