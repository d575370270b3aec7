/*
 * Pushes a body's coast detail into the shader parameters of one or more materials, and keeps
 * those parameters current as the camera zoom and the map origin change. Configure must run first.
 * It picks the materials and the detail, and resets every cache so the next SetZoom and SetOrigin
 * calls write in full. SetZoom and SetOrigin do nothing until an enabled detail is configured. The
 * 512x512 noise texture is static, so it is built once and shared by every instance.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Fills a body's surfaces' coast-detail shader parameters from its CoastDetail: the shared
/// 512x512 R8 noise lattice, the cap, the draw margin and the depth radii (Configure), and the
/// per-frame octave fades, exact-octave count and octave count from the camera's metres per
/// pixel (SetZoom). Every write is guarded so unchanged frames do no GPU work; with no detail
/// the octave count is 0.
/// </summary>
internal sealed class CoastDetailUniforms
{
    /// <summary>
    /// Sizes of the fixed shader arrays; every loop stops at 12 octaves, and NearestZones sends at
    /// most 8 zones.
    /// </summary>
    public const int ShaderOctaves = 12;
    public const int ShaderZones = 8;
    /// <summary>
    /// An octave fades in as its feature size on screen grows from 1.5 to 4 pixels.
    /// </summary>
    private const double FadeStartPixels = 1.5;
    private const double FadeEndPixels = 4.0;
    /// <summary>
    /// Fades are rounded to steps of 1/64, so small zoom changes usually leave them unchanged and
    /// skip the write.
    /// </summary>
    private const float FadeQuantum = 1f / 64f;
    private const double HardwareFilterSteps = 256.0;
    private const double HardwareErrorPixels = 0.25;

    private static readonly StringName SnNoise = "coast_noise";
    private static readonly StringName SnCap = "coast_cap_metres";
    private static readonly StringName SnOctaveCount = "coast_octave_count";
    private static readonly StringName SnExactOctaves = "coast_exact_octaves";
    private static readonly StringName SnOctave = "coast_octave";
    private static readonly StringName SnOctavePhase = "coast_octave_phase";
    private static readonly StringName SnRuggedness = "coast_ruggedness";
    private static readonly StringName SnRuggednessPhase = "coast_ruggedness_phase";
    private static readonly StringName SnZoneCount = "coast_zone_count";
    private static readonly StringName SnZone = "coast_zone";
    private static readonly StringName SnDepth = "coast_depth";
    private static readonly StringName SnDrawMargin = "coast_draw_margin_metres";

    private static ImageTexture? _noise;
    private ShaderMaterial[] _materials = [];
    private CoastDetail? _detail;
    private readonly Vector4[] _octaves = new Vector4[ShaderOctaves];
    private readonly Vector2[] _phases = new Vector2[ShaderOctaves];
    private readonly Vector4[] _zones = new Vector4[ShaderZones];
    private readonly float[] _fades = new float[ShaderOctaves];
    private readonly int[] _zoneOrder = new int[ShaderZones];
    /// <summary>
    /// Null and -1 mean "not yet written", so the first SetOrigin or SetZoom always writes.
    /// </summary>
    private Vector2I? _origin;
    private int _count = -1;
    private int _exact = -1;

    public static ImageTexture NoiseTexture()
    {
        if (_noise != null)
        {
            return _noise;
        }

        // The data is read as 512x512 single-channel 8-bit texels, one byte each.
        using var image = Image.CreateFromData(
            512, 512, false, Image.Format.R8, CoastDetailNoise.R8);
        return _noise = ImageTexture.CreateFromImage(image);
    }

    public void Configure(CoastDetail? detail, double drawMarginMetres, params ShaderMaterial[] materials)
    {
        _materials = materials;
        // A detail that is present but disabled is treated the same as no detail.
        _detail = detail is { IsEnabled: true } ? detail : null;
        _count = -1;
        _exact = -1;
        _origin = null;
        // Every real fade lies between 0 and 1, so -1 never matches and the next SetZoom rewrites
        // every octave.
        Array.Fill(_fades, -1f);
        var cap = (float)(_detail?.CapMetres ?? 0.0);
        foreach (var material in materials)
        {
            material.SetShaderParameter(SnCap, cap);
            if (_detail == null)
            {
                // An octave count of 0 turns the effect off; the remaining parameters are then
                // left unset.
                material.SetShaderParameter(SnOctaveCount, 0);
                continue;
            }

            material.SetShaderParameter(SnNoise, NoiseTexture());
            material.SetShaderParameter(SnDrawMargin, (float)drawMarginMetres);
            // The centre texel fills both x and y, followed by the zero-depth and full-depth
            // radii.
            material.SetShaderParameter(SnDepth, new Vector4(
                (float)_detail.CentreTexel, (float)_detail.CentreTexel,
                (float)_detail.DepthZeroRadiusMetres, (float)_detail.DepthFullRadiusMetres));
            var ruggedness = _detail.Ruggedness;
            material.SetShaderParameter(SnRuggedness, new Vector4((float)ruggedness.Cos, (float)ruggedness.Sin,
                (float)ruggedness.Scale, (float)CoastDetail.RuggednessSpan));
        }
    }

    public void SetZoom(double metresPerPixel)
    {
        var detail = _detail;
        if (detail == null)
        {
            return;
        }

        var octaves = detail.Octaves;
        var count = 0;
        var rewrote = false;
        for (var i = 0; i < octaves.Length && i < ShaderOctaves; i++)
        {
            // An octave's feature size in metres, then in screen pixels.
            var featureSize = detail.MetresPerTexel / octaves[i].Scale * 8.0;
            // The 1e-9 floor keeps a zero or negative zoom from dividing by zero.
            var pixels = featureSize / Math.Max(metresPerPixel, 1e-9);
            var fade = (float)CoastDetail.Smoothstep(FadeStartPixels, FadeEndPixels, pixels);
            fade = MathF.Round(fade / FadeQuantum) * FadeQuantum;
            if (fade > 0f)
            {
                // The count ends just after the highest octave that is still visible.
                count = i + 1;
            }

            if (_fades[i] == fade)
            {
                continue;
            }

            // Fades are quantized, so the octave array is rewritten only when one of them changes.
            _fades[i] = fade;
            // The fade is folded into the amplitude in w, so a faded octave sends amplitude 0.
            _octaves[i] = new Vector4((float)octaves[i].Cos, (float)octaves[i].Sin,
                (float)octaves[i].Scale, (float)(octaves[i].Amplitude * fade));
            rewrote = true;
        }
        if (rewrote)
        {
            foreach (var material in _materials)
            {
                // Any single changed fade resends the whole 12-entry array to every material.
                material.SetShaderParameter(SnOctave, _octaves);
            }
        }

        // The exact-octave count is computed every frame but sent only when it changes.
        var exact = ExactOctaves(detail, metresPerPixel);
        if (_exact != exact)
        {
            _exact = exact;
            foreach (var material in _materials)
            {
                material.SetShaderParameter(SnExactOctaves, exact);
            }
        }

        if (_count == count)
        {
            return;
        }
        _count = count;
        foreach (var material in _materials)
        {
            material.SetShaderParameter(SnOctaveCount, count);
        }
    }

    /// <summary>
    /// Writes the octave and ruggedness phases and the nearest flat zones for the map anchored at
    /// <paramref name="origin"/>, so the shader's origin-relative reading matches the coast the
    /// detail gives at each texel. An unchanged origin writes nothing.
    /// </summary>
    public void SetOrigin(Vector2I origin)
    {
        var detail = _detail;
        if (detail == null || _origin == origin)
        {
            return;
        }

        _origin = origin;
        var octaves = detail.Octaves;
        for (var i = 0; i < octaves.Length && i < ShaderOctaves; i++)
        {
            _phases[i] = Phase(in octaves[i], origin);
        }

        var zoneCount = NearestZones(detail, origin);
        foreach (var material in _materials)
        {
            material.SetShaderParameter(SnOctavePhase, _phases);
            material.SetShaderParameter(SnRuggednessPhase, Phase(detail.Ruggedness, origin));
            material.SetShaderParameter(SnZoneCount, zoneCount);
            material.SetShaderParameter(SnZone, _zones);
        }
    }

    /// <summary>
    /// The error that hardware filtering adds grows with an octave's amplitude divided by 256
    /// filter steps. It is compared with a quarter pixel expressed in metres. The result is one
    /// past the last octave whose error exceeds that bound.
    /// </summary>
    internal static int ExactOctaves(CoastDetail detail, double metresPerPixel)
    {
        // Octaves whose hardware-filtering error exceeds a quarter pixel count as exact.
        var errorMetres = HardwareErrorPixels * metresPerPixel;
        var octaves = detail.Octaves;
        var count = 0;
        for (var i = 0; i < octaves.Length && i < ShaderOctaves; i++)
        {
            var hardwareErrorMetres = octaves[i].Amplitude
                * CoastDetailNoise.MaxStepPerTexel / HardwareFilterSteps;
            if (hardwareErrorMetres > errorMetres)
            {
                count = i + 1;
            }
        }
        return count;
    }

    private static Vector2 Phase(in CoastDetail.Octave octave, Vector2I origin)
    {
        // Rotates the origin by the octave's angle, scales it, then adds the offset, giving the
        // octave's lattice coordinate at the origin.
        var u = (octave.Cos * origin.X - octave.Sin * origin.Y) * octave.Scale + octave.OffsetX;
        var v = (octave.Sin * origin.X + octave.Cos * origin.Y) * octave.Scale + octave.OffsetY;
        return new Vector2((float)Wrap(u), (float)Wrap(v));
    }

    /// <summary>
    /// Wraps into [0, 512). Example: -10 gives -10 - (-1 * 512) = 502.
    /// </summary>
    private static double Wrap(double value) => value - Math.Floor(value / 512.0) * 512.0;

    private int NearestZones(CoastDetail detail, Vector2I origin)
    {
        var count = 0;
        Span<double> best = stackalloc double[ShaderZones];
        for (var i = 0; i < detail.ZoneCount; i++)
        {
            detail.Zone(i, out var x, out var y, out _, out var radius);
            var dx = x - origin.X;
            var dy = y - origin.Y;
            // Distance from the origin to the zone's edge; negative when the origin lies inside
            // the zone.
            var covered = Math.Sqrt(dx * dx + dy * dy) - radius;
            // The first 8 zones take slots in order; after that, slot -1 means a zone must
            // displace a worse one.
            var slot = count < ShaderZones ? count++ : -1;
            if (slot < 0)
            {
                var farthest = 0;
                for (var j = 1; j < ShaderZones; j++)
                {
                    if (best[j] > best[farthest])
                    {
                        farthest = j;
                    }
                }

                // A zone no closer than the current farthest is dropped, so on a tie the earlier
                // zone stays.
                if (best[farthest] <= covered)
                {
                    continue;
                }
                slot = farthest;
            }

            best[slot] = covered;
            _zoneOrder[slot] = i;
        }

        // Slots are sent in slot order, not sorted by distance, with positions made relative to
        // the origin.
        for (var i = 0; i < count; i++)
        {
            detail.Zone(_zoneOrder[i], out var x, out var y, out var amp, out var radius);
            _zones[i] = new Vector4((float)(x - origin.X), (float)(y - origin.Y), (float)amp, (float)radius);
        }
        return count;
    }
}
