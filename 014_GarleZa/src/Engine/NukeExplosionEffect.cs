using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Instant scripted blast renderer for a confirmed nuclear detonation.
///
/// It renders one expanding explosion centred at the detonation point:
/// either a rising atmospheric fireball with a cap-cloud column, or a softer vacuum
/// shock shell, drawn by <c>nuke_explosion.gdshader</c> on a single quad. This script
/// only syncs the quad to the rendering frame and advances the shader's <c>progress</c>
/// and <c>sim_seconds</c> parameters.
/// </summary>
public partial class NukeExplosionEffect : Node2D
{
    /// <summary>Detonation point in the blast body's planet-centred inertial frame (metres).</summary>
    public Vec2D PrimaryPosition;

    /// <summary>Body whose inertial frame holds <see cref="PrimaryPosition"/>.</summary>
    public required CelestialBody PrimaryBody;

    /// <summary>Scene-frame body getter for resolving the blast body's position.</summary>
    public required Func<CelestialBody> SceneFrameGetter;

    /// <summary>Evaluation-time getter for the current scene (seconds).</summary>
    public required Func<double> EvalTimeGetter;

    /// <summary>Body motion source getter.</summary>
    public required Func<IBodyMotionSource> BodyMotionGetter;

    /// <summary>Optional world origin (camera translation) for the global rendering reference frame.</summary>
    public Func<Vec2D>? WorldOriginGetter;

    /// <summary>Continuous simulation-time getter (seconds) driving the clock.</summary>
    public required Func<double> SimTimeGetter;

    /// <summary>Simulated time of detonation (seconds).</summary>
    public required double StartSimTime;

    /// <summary>Warhead yield, kilotons.</summary>
    public required double YieldKilotons;

    /// <summary>Destruction radius from physics (metres). The visual extent is derived from this.</summary>
    public required double BlastRadiusMetres;

    /// <summary>True for an atmospheric fireball with a cap cloud; false for a vacuum shock shell.</summary>
    public required bool Atmospheric;

    /// <summary>
    /// Lengthens a vacuum blast 1.6x, and in an atmosphere trims the quad's local bounds to y ≤
    /// 0.04.
    /// </summary>
    public required bool GroundBurst;

    /// <summary>Local-up direction at the detonation point (zero in vacuum, where the burst is symmetric).</summary>
    public required Vec2D UpDirection;

    private const string ShaderPath = "res://assets/shaders/nuke_explosion.gdshader";
    private const string PerlinPath = "res://assets/shaders/flame_noise.png";

    private static readonly StringName SnPerlinTex = "perlin_tex";
    private static readonly StringName SnProgress = "progress";
    private static readonly StringName SnSimSeconds = "sim_seconds";
    private static readonly StringName SnAtmo = "atmo";
    private static readonly StringName SnGround = "ground";
    private static readonly StringName SnSeed = "seed";
    private static readonly StringName SnLocalMin = "local_min";
    private static readonly StringName SnLocalMax = "local_max";

    private static Shader? _shader;
    private static Texture2D? _perlin;
    private static Texture2D? _whitePixel;

    private ShaderMaterial? _material;
    /// <summary>
    /// Placeholder until _Ready derives the real duration from the blast model.
    /// </summary>
    private double _duration = 60.0;

    // Last values pushed to the GPU, so redundant SetShaderParameter calls are skipped on
    // frames where neither the quantised progress nor the quantised clock changes.
    private float _lastProgress = -1f;
    /// <summary>
    /// The -1 sentinels can never equal a quantised value, which is ≥ 0, so the first sync always
    /// pushes both.
    /// </summary>
    private float _lastSimSeconds = -1f;
    // World position last synced; NaN never compares equal for the first frame.
    private Vector2 _lastPosition = new Vector2(float.NaN, float.NaN);

    // Cap on concurrent explosion shaders/meshes; past the cap a new detonation simply gets
    // no visual (the warhead physics is unaffected).
    private const int MaxLive = 4;
    /// <summary>
    /// Static, so shared by every instance. _Ready increments it and _ExitTree decrements it.
    /// Spawners are expected to check CanSpawn first.
    /// </summary>
    private static int _liveCount;
    /// <summary>True while a new explosion effect may be created (the live cap allows it).</summary>
    public static bool CanSpawn => _liveCount < MaxLive;

    public override void _Ready()
    {
        // Counted before the asset check. A node freed early still gets _ExitTree, so the count
        // stays balanced.
        _liveCount++;
        // Sit above the terrain-mask silhouettes and the missile/booster graphics so
        // the fireball/cloud/shock-shell is never hidden behind them by draw order.
        ZIndex = 15;
        // Loaded once per process and shared. A failed load stays null and is retried by the next
        // instance.
        _shader ??= GD.Load<Shader>(ShaderPath);
        _perlin ??= GD.Load<Texture2D>(PerlinPath);
        if (_shader == null || _perlin == null)
        {
            GD.PushWarning(
                $"Nuclear effect requires {ShaderPath} and {PerlinPath}");
            QueueFree();
            return;
        }

        // Derive the animation clock from the model so clock and physics stay aligned.
        double scale = NuclearBlastModel.Scale(YieldKilotons);
        _duration = Atmospheric
            ? NuclearBlastModel.AtmosphericDurationSeconds(scale)
            : NuclearBlastModel.VacuumDurationSeconds(scale);
        // A ground burst without an atmosphere lasts longer.
        if (!Atmospheric && GroundBurst)
            _duration *= 1.6;
        // The quad must enclose the whole visual envelope: the cap cloud's height in an
        // atmosphere, or the shock shell's radius in vacuum, with some padding.
        double visualRadius = Atmospheric
            ? NuclearBlastModel.CloudHeightMetres(BlastRadiusMetres) / 0.9
            : NuclearBlastModel.VacuumShellRadiusMetres(BlastRadiusMetres) / 0.85;

        _material = new ShaderMaterial { Shader = _shader };
        _material.SetShaderParameter(SnPerlinTex, _perlin);
        // Stable per-blast noise phase distinguishes concurrent events without making
        // one explosion pulse internally frame to frame.
        _material.SetShaderParameter(SnSeed, new Vector2(GD.Randf() * 8f, GD.Randf() * 8f));
        _material.SetShaderParameter(SnAtmo, Atmospheric ? 1f : 0f);
        _material.SetShaderParameter(SnGround, GroundBurst ? 1f : 0f);
        var localMin = new Vector2(-1f, -1f);
        // An atmospheric ground burst keeps y from -1 to 0.04 only, so most of the far half of the
        // envelope falls outside the quad.
        var localMax = new Vector2(1f, Atmospheric && GroundBurst ? 0.04f : 1f);
        _material.SetShaderParameter(SnLocalMin, localMin);
        _material.SetShaderParameter(SnLocalMax, localMax);

        // The quad is rotated to the local-up direction, when there is one.
        float angle = 0f;
        // The threshold avoids normalising the zero vacuum up vector; the angle then stays 0.
        if (UpDirection.LengthSquared > 1e-9)
            angle = (float)UpDirection.Normalized().NoseAngle();

        // The quad spans the blast-local bounds scaled by the visual extent.
        var quad = new Sprite2D
        {
            Texture = WhitePixel(),
            Centered = true,
            Material = _material,
            Scale = (localMax - localMin) * (float)visualRadius,
            Position = ((localMax + localMin) * (float)(visualRadius * 0.5)).Rotated(angle),
            Rotation = angle,
        };
        AddChild(quad);
        // Synced once here so the first drawn frame already has its position and timing.
        SyncFrame();
    }

    public override void _ExitTree()
    {
        // Pairs with the increment in _Ready.
        _liveCount--;
    }

    public override void _Process(double delta)
    {
        SyncFrame();
    }

    /// <summary>Repositions against the blast body's inertial frame, advances the clock, and
    /// pushes changed timing parameters.</summary>
    private void SyncFrame()
    {
        Vec2D worldOrigin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;

        // The anchor is the blast body's position resolved in the current scene frame.
        Vec2D inertialOffset = ReferenceFrame.Position(
            PrimaryPosition,
            PrimaryBody,
            SceneFrameGetter(),
            EvalTimeGetter(),
            BodyMotionGetter());
        Vec2D offset = inertialOffset - worldOrigin;
        var pos = new Vector2((float)offset.X, (float)offset.Y);
        // The NaN initial value never compares equal, so the first sync always sets Position.
        if (pos != _lastPosition)
        {
            _lastPosition = pos;
            Position = pos;
        }

        // A clock reading before StartSimTime clamps to 0 and shows the first frame.
        double elapsed = Math.Max(SimTimeGetter() - StartSimTime, 0.0);
        if (elapsed >= _duration)
        {
            // The clock is simulation time, so a paused sim holds the blast and time warp speeds
            // it to its end.
            QueueFree();
            return;
        }

        // Floor-quantising the normalized progress onto 4096 bins is visually lossless
        // while avoiding uniform churn on most frames.
        float progress = (float)(Math.Floor(elapsed / _duration * 4096) / 4096);
        if (progress != _lastProgress)
        {
            _lastProgress = progress;
            _material.SetShaderParameter(SnProgress, progress);
        }
        // The elapsed seconds are quantised to 1/64 s.
        float simSec = (float)(Math.Floor(elapsed * 64) / 64);
        if (simSec != _lastSimSeconds)
        {
            _lastSimSeconds = simSec;
            _material.SetShaderParameter(SnSimSeconds, simSec);
        }
    }

    /// <summary>1x1 opaque white texture sampled by the explosion quad. Cached for the
    /// process; never disposed.</summary>
    private static Texture2D WhitePixel()
    {
        // One texture is shared by every blast for the life of the process.
        if (_whitePixel != null)
            return _whitePixel;
        var img = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        img.SetPixel(0, 0, new Color(1f, 1f, 1f, 1f));
        _whitePixel = ImageTexture.CreateFromImage(img);
        return _whitePixel;
    }
}
