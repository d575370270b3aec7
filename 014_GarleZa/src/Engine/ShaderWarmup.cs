/*
 * Warms the flight-world shaders by drawing each one in a tiny offscreen SubViewport whose MSAA
 * and HDR settings match a chosen render-target format. Run records each format in a static set
 * and adds a ShaderWarmup node only the first time that format is seen. _Ready loads or reuses
 * cached shaders, builds one canvas item per entry, and subscribes to the rendering server's
 * post-draw signal. OnFramePostDraw counts frames whose canvas draw calls reach the entry count,
 * then unsubscribes and frees the node. If the node leaves the tree without completing, its format
 * is forgotten so a later Run warms it again.
 */
using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Renders each flight-world shader once in a small offscreen viewport so
/// that launch does not compile pipelines mid-flight. Keyed on both msaa
/// sample count and hdr, since the pipeline variant depends on the host
/// viewport's render-target format.
/// </summary>
public partial class ShaderWarmup : Node
{
    public static void Run(Node host)
    {
        // Uses the host viewport's current 2D MSAA and HDR settings as the format to warm.
        Godot.Viewport viewport = host.GetViewport();
        Run(host, viewport.Msaa2D, viewport.UseHdr2D);
    }

    /// <summary>
    /// Value equality makes this a dictionary key, so the two engine_plume entries stay separate
    /// because their StockPlumeProfile flags differ.
    /// </summary>
    private readonly record struct Entry(
        string Path, Primitive Primitive, bool StockPlumeProfile = false);

    /// <summary>
    /// Value equality lets RequestedFormats treat two requests with the same sample count and HDR
    /// flag as one format.
    /// </summary>
    private readonly record struct RenderFormat(Godot.Viewport.Msaa Samples, bool Hdr);

    /// <summary>
    /// Selects the canvas item built for an entry: a sprite, a raw triangle array, or a
    /// one-instance MultiMesh with or without per-instance colour.
    /// </summary>
    private enum Primitive
    {
        Sprite,
        Triangles,
        Particles,
        ColoredParticles,
    }

    private const string PerlinPath = "res://assets/shaders/flame_noise.png";
    /// <summary>
    /// Sprites and particles sit at (2, 2) and the triangle spans 1 to 3, so every item falls
    /// inside this 8×8 target.
    /// </summary>
    private const int ViewportSide = 8;
    private const int CompletedDrawsRequired = 2;
    private const int MaximumDrawAttempts = 8;

    private SubViewport _target = null!;
    private RenderFormat _format;
    private int _drawAttempts;
    private int _completedDraws;
    private bool _completed;
    /// <summary>
    /// Guards against removing the post-draw handler twice, since both OnFramePostDraw and
    /// _ExitTree disconnect it.
    /// </summary>
    private bool _subscribed;

    // Every shader a flight world can draw. Each pipeline is rendered once and
    // the viewport is released only after two complete frames have passed, or
    // once the attempt limit runs out.
    private static readonly Entry[] FlightShaders =
    [
        new("engine_plume", Primitive.Sprite),
        new("engine_plume", Primitive.Sprite, true),
        new("smoke_ribbon", Primitive.Triangles),
        new("engine_glow", Primitive.Sprite),
        new("lamp_glow", Primitive.Sprite),
        new("nozzle_glow", Primitive.Sprite),
        new("volumetric_plume", Primitive.ColoredParticles),
        new("plume_splash", Primitive.Sprite),
        new("explosion", Primitive.Sprite),
        new("nuke_explosion", Primitive.Sprite),
        new("entry_fx_ribbon", Primitive.Triangles),
        new("entry_fx_glow", Primitive.Triangles),
        new("entry_fx_particle", Primitive.Particles),
        new("parachute_canopy", Primitive.Triangles),
        new("wave_beam", Primitive.Sprite),
        new("planet_rings", Primitive.Triangles),
        new("planet_ring_shadow", Primitive.Triangles),
        new("planet_terrain_far", Primitive.Triangles),
        new("surface_plume", Primitive.Sprite),
        new("surface_plume_fountain", Primitive.Sprite),
    ];

    /// <summary>
    /// Shared by all warmup nodes so each shader loads once per process; a null load is never
    /// stored, so it is retried on the next warmup.
    /// </summary>
    private static readonly Dictionary<Entry, Shader?> Shaders = [];
    /// <summary>
    /// Formats that are warming or already warmed; _ExitTree removes a format whose warmup did not
    /// complete.
    /// </summary>
    private static readonly HashSet<RenderFormat> RequestedFormats = [];

    /// <summary>
    /// Warms every flight pipeline for the given render-target format, once
    /// per format. Does nothing on a headless display.
    /// </summary>
    public static void Run(Node host, Godot.Viewport.Msaa samples, bool hdr)
    {
        // Returns before the noise prewarm and before recording the format.
        if (DisplayServer.GetName() == "headless")
        {
            return;
        }

        RenderFormat format = new(samples, hdr);
        // Runs ahead of the duplicate check, so every call that is not headless prewarms the
        // noise, including repeats of a known format.
        SurfacePlumeNoise.Prewarm();
        if (!RequestedFormats.Add(format))
        {
            return;
        }

        // _format is set before AddChild, because _Ready reads it once the node enters the tree.
        ShaderWarmup warmup = new() { Name = "ShaderWarmup", _format = format };
        host.AddChild(warmup);
    }

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;

        _target = new SubViewport { Size = new Vector2I(ViewportSide, ViewportSide) };
        _target.Disable3D = true;
        _target.GuiDisableInput = true;
        // Matching the host's samples and HDR gives the same render-target format, which selects
        // the pipeline variant to compile.
        _target.Msaa2D = _format.Samples;
        _target.UseHdr2D = _format.Hdr;
        // Makes the hidden target render every frame, even though nothing displays it.
        _target.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        AddChild(_target);

        Texture2D perlin = GD.Load<Texture2D>(PerlinPath);
        using Image whitePixel = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        whitePixel.Fill(Colors.White);
        ImageTexture source = ImageTexture.CreateFromImage(whitePixel);

        foreach (Entry entry in FlightShaders)
        {
            if (!Shaders.TryGetValue(entry, out Shader? shader))
            {
                shader = entry.Path == "engine_plume"
                    ? EngineFlameRenderer.GetPlumeShader(entry.StockPlumeProfile)
                    : GD.Load<Shader>($"res://assets/shaders/{entry.Path}.gdshader");
                if (shader is null)
                {
                    // An entry without a shader gets no canvas item, so it adds no draw call.
                    continue;
                }
                Shaders.Add(entry, shader);
            }

            ShaderMaterial material = new() { Shader = shader };
            // The same noise texture is bound under both parameter names.
            material.SetShaderParameter("perlin_tex", perlin);
            material.SetShaderParameter("noise_tex", perlin);

            CanvasItem item;
            if (entry.Primitive == Primitive.Sprite)
            {
                item = new Sprite2D
                {
                    Texture = source,
                    Position = new Vector2(2.0f, 2.0f),
                };
            }
            else if (entry.Primitive == Primitive.Triangles)
            {
                item = new TriangleWarmup();
            }
            else
            {
                // ColoredParticles enables per-instance colour; Particles uses the same one-quad
                // MultiMesh without it.
                bool colored = entry.Primitive == Primitive.ColoredParticles;
                MultiMesh multiMesh = new()
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
                    UseColors = colored,
                    UseCustomData = true,
                    Mesh = new QuadMesh { Size = Vector2.One },
                    InstanceCount = 1,
                    VisibleInstanceCount = 1,
                };

                multiMesh.SetInstanceTransform2D(0, new Transform2D(0.0f, new Vector2(2.0f, 2.0f)));
                if (colored)
                {
                    multiMesh.SetInstanceColor(0, Colors.White);
                }
                // Custom data is enabled for both particle kinds, so instance 0 receives a value
                // in either case.
                multiMesh.SetInstanceCustomData(0, Colors.White);

                item = new MultiMeshInstance2D { Multimesh = multiMesh };
            }

            item.Material = material;
            _target.AddChild(item);
        }

        // Subscribes only after every item is in the target, so the first counted frame includes
        // all of them.
        RenderingServer.FramePostDraw += OnFramePostDraw;
        _subscribed = true;
    }

    private void OnFramePostDraw()
    {
        // Canvas draw calls that this SubViewport issued in the frame just drawn.
        int drawCalls = _target.GetRenderInfo(
            Godot.Viewport.RenderInfoType.Canvas,
            Godot.Viewport.RenderInfo.DrawCallsInFrame);
        // Each warmed item contributes at least one draw call, so a frame with
        // at least as many draw calls as entries counts as complete.
        if (drawCalls >= FlightShaders.Length)
        {
            _completedDraws++;
        }

        _drawAttempts++;
        // Continues until two complete frames have been seen or eight frames have been checked.
        // For example, complete frames on attempts 3 and 5 finish at attempt 5, and a run with no
        // complete frames stops at attempt 8.
        if (_completedDraws < CompletedDrawsRequired && _drawAttempts < MaximumDrawAttempts)
        {
            return;
        }

        _completed = _completedDraws >= CompletedDrawsRequired;
        if (PerfProbe.Enabled)
        {
            GD.Print(
                $"PERF shaderwarmup completed={_completed} drawCalls={drawCalls}"
                + $" msaa={_format.Samples} hdr={_format.Hdr} attempts={_drawAttempts}");
        }
        if (!_completed)
        {
            GD.PushWarning("Shader warmup did not render every effect pipeline.");
        }
        // Disconnects before QueueFree, so the handler is not called again while the node waits to
        // be freed.
        DisconnectPostDraw();
        QueueFree();
    }

    public override void _ExitTree()
    {
        // Also disconnects when the node is removed before OnFramePostDraw finishes, so the static
        // signal never calls a freed node.
        DisconnectPostDraw();
        if (!_completed)
        {
            // Forgetting the format lets a later Run for the same format add a new warmup.
            RequestedFormats.Remove(_format);
        }
    }

    private void DisconnectPostDraw()
    {
        if (!_subscribed)
        {
            return;
        }
        _subscribed = false;
        RenderingServer.FramePostDraw -= OnFramePostDraw;
    }

    /// <summary>
    /// Submits one small triangle through CanvasItemAddTriangleArray, the
    /// path used by triangle-array effects.
    /// </summary>
    private partial class TriangleWarmup : Node2D
    {
        public override void _Draw()
        {
            // Draws a single white triangle through (1,1), (3,1) and (1,3) with UVs at three
            // texture corners, using the triangle-array path rather than a sprite.
            RenderingServer.CanvasItemAddTriangleArray(
                GetCanvasItem(),
                indices: new[] { 0, 1, 2 },
                points: new[]
                {
                    new Vector2(1.0f, 1.0f),
                    new Vector2(3.0f, 1.0f),
                    new Vector2(1.0f, 3.0f),
                },
                colors: new[]
                {
                    Colors.White,
                    Colors.White,
                    Colors.White,
                },
                uvs: new[]
                {
                    Vector2.Zero,
                    Vector2.Right,
                    Vector2.Down,
                });
        }
    }
}
