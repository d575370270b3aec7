using System;
using Godot;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Visual-only "moment of impact" burst. One sprite carrying
/// <c>res://assets/shaders/explosion.gdshader</c>, lifetime = <see
/// cref="ExplosionVisualProfile.LifetimeSeconds"/> scaled by <see
/// cref="VisualClock.TimeScale"/>, freed at expiry. No collision,
/// no gameplay effect. Parameters: <see cref="ImpactSpeed"/>,
/// <see cref="SpanMetres"/>, <see cref="AirDensity"/>, <see
/// cref="ExplodingFuelMassKg"/>, <see cref="InVacuum"/>, <see
/// cref="SurfaceNormal"/>.
/// </summary>
public partial class ExplosionEffect : Node2D
{
    private const string ShaderPath = "res://assets/shaders/explosion.gdshader";
    private const string PerlinPath = "res://assets/shaders/flame_noise.png";

    private static Shader _shader;
    private static Texture2D _perlin;
    private static Texture2D _whitePixel;

    private ShaderMaterial _material;
    private double _age;
    private double _lifetime;
    /// <summary>
    /// Progress is never negative, so -1 forces the first push of the progress uniform.
    /// </summary>
    private float _lastProgress = -1f;
    /// <summary>
    /// NaN never compares equal, so the first SyncFrame always writes Position, even when the
    /// computed position is zero.
    /// </summary>
    private Vector2 _lastPosition = new(float.NaN, float.NaN);

    public double ImpactSpeed { get; set; } = 8.0;
    public double SpanMetres { get; set; } = 4.0;

    /// <summary>Kinematic impact velocity (m/s).</summary>
    public Vec2D ImpactVelocity { get; set; }

    /// <summary>Air-relative velocity of the fuel mass at impact. Decides
    /// how hard the burst stretches in an atmosphere.</summary>
    public Vec2D AirRelativeVelocity { get; set; }

    /// <summary>Local atmospheric mass density (kg/m³).</summary>
    public double AirDensity { get; set; }

    /// <summary>Mass of propellant that actually drove the destroying contact.</summary>
    public double ExplodingFuelMassKg { get; set; }

    public bool InVacuum { get; set; }

    /// <summary>Optional outward contact normal in the parent's local frame.
    /// Null/zero means a free blast.</summary>
    public Vec2D? SurfaceNormal { get; set; }

    /// <summary>Local terrain heights across the blast patch (33 samples);
    /// flat ground y=0 when missing.</summary>
    public float[] SurfaceHeights { get; set; }

    /// <summary>World position of the burst.</summary>
    public Vec2D WorldPosition;

    /// <summary>Optional getter for the world origin that
    /// <see cref="WorldPosition"/> is placed relative to.</summary>
    public System.Func<Vec2D> WorldOriginGetter;

    /// <summary>World-space up used for the atmospheric stretch and the
    /// orientation of free bursts.</summary>
    public Vec2D UpDirection;

    /// <summary>Optional runtime getter for an effect that must follow a
    /// moving world object.</summary>
    public System.Func<Vec2D> FollowPositionGetter;

    /// <summary>
    /// Falls linearly from 1.0 at spawn to 0.1 at expiry. Halfway through gives 0.55. The 1e-3
    /// floor avoids dividing by zero before _Ready sets _lifetime.
    /// </summary>
    public double Freshness =>
        1.0 - 0.9 * Math.Clamp(_age / Math.Max(_lifetime, 1e-3), 0.0, 1.0);

    private static readonly StringName SnPerlinTex = "perlin_tex";
    private static readonly StringName SnProgress = "progress";
    private static readonly StringName SnBurstTimeScale = "burst_time_scale";
    private static readonly StringName SnSeed = "seed";
    private static readonly StringName SnGround = "ground";
    private static readonly StringName SnAtmo = "atmo";
    private static readonly StringName SnIntensity = "intensity";
    private static readonly StringName SnShockStrength = "shock_strength";
    private static readonly StringName SnLocalMin = "local_min";
    private static readonly StringName SnLocalMax = "local_max";
    private static readonly StringName SnLobes = "lobes";
    private static readonly StringName SnSparks = "spark_data";
    private static readonly StringName SnInertia = "inertia";
    private static readonly StringName SnAirStretch = "air_stretch";
    private static readonly StringName SnCombustion = "combustion";
    private static readonly StringName SnGroundHeights = "ground_heights";

    public override void _Ready()
    {
        ZIndex = 15;
        // Statics: loaded once per process, shared by every instance.
        _shader ??= GD.Load<Shader>(ShaderPath);
        _perlin ??= GD.Load<Texture2D>(PerlinPath);
        if (_shader == null || _perlin == null)
        {
            GD.PushWarning(
                $"Explosion effect requires {ShaderPath} and {PerlinPath}");
            QueueFree();
            return;
        }

        // The profile and every uniform below are fixed here, so these inputs must be set before
        // the node enters the tree. Only WorldPosition and the two getters are read again each
        // frame.
        var profile = ExplosionVisualProfile.For(
            SpanMetres, ImpactSpeed, ExplodingFuelMassKg, InVacuum);
        _lifetime = profile.LifetimeSeconds;

        // A null or near-zero normal means a free blast.
        bool ground = SurfaceNormal is { } normal && normal.LengthSquared > 1e-9;
        // Each burst needs its own material because its uniforms differ.
        _material = new ShaderMaterial { Shader = _shader };
        _material.SetShaderParameter(SnPerlinTex, _perlin);
        _material.SetShaderParameter(SnBurstTimeScale, profile.BurstTimeScale);
        // Each seed component lies in [0, 8).
        var seed = new Vector2(GD.Randf() * 8.0f, GD.Randf() * 8.0f);
        _material.SetShaderParameter(SnSeed, seed);

        // Per-burst spawn data: 5 flame lobes around the patch and 20 sparks,
        // each with a unit direction, so no two bursts repeat.
        var lobes = new Vector3[5];
        for (int i = 0; i < lobes.Length; i++)
        {
            // The five lobes sit 72° apart, rotated by seed.X. Radius stays within 0.42–0.54 and z
            // within 0.45–0.59.
            float angle = i * Mathf.Tau / lobes.Length + seed.X;
            float radius = 0.48f + 0.06f * Mathf.Sin(seed.Y + i * 2.7f);
            lobes[i] = new Vector3(
                Mathf.Cos(angle) * radius,
                Mathf.Sin(angle) * radius,
                0.52f + 0.07f * Mathf.Sin(i * 3.1f + seed.Y));
        }
        _material.SetShaderParameter(SnLobes, lobes);
        var sparks = new Vector4[20];
        for (int i = 0; i < sparks.Length; i++)
        {
            // There are 20 slots of 18° starting at -π. Jitter moves each spark at most ±0.3 slot
            // (±5.4°) from its slot centre, so sparks never swap order. Spark 0 lands at -171° ±
            // 5.4°.
            float angle = -Mathf.Pi + (i + 0.5f + (GD.Randf() - 0.5f) * 0.6f)
                          * Mathf.Tau / sparks.Length;
            sparks[i] = new Vector4(
                Mathf.Cos(angle), Mathf.Sin(angle),
                0.46f + GD.Randf() * 0.45f, GD.Randf());
        }
        _material.SetShaderParameter(SnSparks, sparks);

        _material.SetShaderParameter(SnGround, ground ? 1.0f : 0.0f);
        _material.SetShaderParameter(SnAtmo, InVacuum ? 0.0f : 1.0f);
        _material.SetShaderParameter(SnIntensity, profile.Heat);
        _material.SetShaderParameter(SnShockStrength, profile.ShockStrength);
        _material.SetShaderParameter(SnCombustion, profile.Combustion);
        // Contact inertia: how strongly the impact momentum anchors the burst
        // on the ground.
        _material.SetShaderParameter(
            SnInertia,
            ExplosionVisualProfile.GroundInertia(ImpactVelocity, SurfaceNormal));
        // Atmospheric stretch; none for ground contact or vacuum.
        Vec2D stretch = ground || InVacuum
            ? Vec2D.Zero
            : ExplosionVisualProfile.AirStretch(AirRelativeVelocity, UpDirection, AirDensity);
        _material.SetShaderParameter(
            SnAirStretch, new Vector2((float)stretch.X, (float)stretch.Y));

        // Half-extents of the flame square in units of the half diameter (the
        // sprite is scaled by it). Ground bursts reach up to the highest
        // terrain sample; atmospheric bursts take the stretched extent.
        float extent = InVacuum ? 1f : 1.7f;
        float groundCenterY = extent;
        if (ground)
        {
            // Missing heights degrade to the flat contact plane y = 0.
            float[] heights = SurfaceHeights ?? new float[33];
            _material.SetShaderParameter(SnGroundHeights, heights);
            groundCenterY = -extent;
            foreach (float height in heights) groundCenterY = Mathf.Max(groundCenterY, height);
            // +0.04 so the highest patch sample stays inside the square.
            groundCenterY = Mathf.Clamp(groundCenterY + 0.04f, -extent + 0.04f, extent);
        }
        Vec2D shaderExtent = ExplosionVisualProfile.AirExtent(stretch);
        // Only free atmospheric bursts take the stretched extent; ground and vacuum bursts stay
        // square.
        float extentX = ground || InVacuum ? extent : (float)shaderExtent.X;
        float extentY = ground || InVacuum ? extent : (float)shaderExtent.Y;
        // Atmospheric boxes are symmetric about the node.
        if (!ground && !InVacuum) groundCenterY = extentY;
        Vector2 localMin = new(-extentX, -extentY);
        Vector2 localMax = new(extentX, groundCenterY);
        _material.SetShaderParameter(SnLocalMin, localMin);
        _material.SetShaderParameter(SnLocalMax, localMax);

        // Ground bursts are oriented by the contact normal, all others by
        // the up direction.
        Vec2D up = ground ? SurfaceNormal!.Value : UpDirection;
        // A zero up vector leaves the burst unrotated.
        float rotation = up.LengthSquared > 1e-9 ? (float)up.NoseAngle() : 0f;
        float halfDiameter = (float)(profile.DiameterMetres * 0.5);
        AddChild(new Sprite2D
        {
            Texture = WhitePixel(),
            Centered = true,
            Material = _material,
            Scale = (localMax - localMin) * halfDiameter,
            Position = ((localMax + localMin) * (halfDiameter * 0.5f)).Rotated(rotation),
            Rotation = rotation,
        });
        // This sync draws the first frame at the right position with progress 0 before any
        // _Process call.
        SyncFrame();
    }

    public override void _Process(double delta)
    {
        // A null material means _Ready bailed out. QueueFree is deferred, so _Process can still
        // run once.
        if (_material == null) return;
        // Age advances in scaled game time, so a time scale of zero freezes the burst.
        _age += delta * VisualClock.TimeScale;
        // Expiry is checked before syncing, so the pushed progress stays below 1.
        if (_age >= _lifetime)
        {
            QueueFree();
            return;
        }
        // The follow getter overwrites WorldPosition before it is synced.
        if (FollowPositionGetter != null) WorldPosition = FollowPositionGetter();
        SyncFrame();
    }

    /// <summary>Refresh the shader's <c>progress</c> uniform and the node's
    /// parent-local position. Only changed values are pushed to Godot.
    /// </summary>
    private void SyncFrame()
    {
        // With no origin getter, WorldPosition is used directly as the parent-local position.
        Vec2D origin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;
        Vector2 position = new(
            (float)(WorldPosition.X - origin.X),
            (float)(WorldPosition.Y - origin.Y));
        if (position != _lastPosition)
        {
            Position = position;
            _lastPosition = position;
        }
        float progress = (float)(_age / _lifetime);
        if (progress != _lastProgress)
        {
            _material.SetShaderParameter(SnProgress, progress);
            _lastProgress = progress;
        }
    }

    private static Texture2D WhitePixel()
    {
        // One texture is created lazily and shared by every instance.
        if (_whitePixel != null) return _whitePixel;
        using var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        image.SetPixel(0, 0, new Color(1, 1, 1, 1));
        _whitePixel = ImageTexture.CreateFromImage(image);
        return _whitePixel;
    }
}
