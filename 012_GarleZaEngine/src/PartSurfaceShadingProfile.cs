using System.Runtime.CompilerServices;
using GarleZa.Core.Rocket.Decal;
using Godot;


namespace GarleZa.Engine;

/// <summary>
/// A part's surface shading, read from its art's brightness and coverage. A plain texture yields one
/// profile; layered art yields the main image combined with its rotor layer placed at its rect.
/// Profiles are cached per texture or art and released when those are.
/// </summary>
public sealed class PartSurfaceShadingProfile
{
    const float ShellHalfSpan = 0.5f;

    const int ImageRowSamples = 128;

    // The profile grid's size: one cell per column and row the shading resolves over.
    const int ColumnCount = 65;

    /// <summary>
    /// This is 33 rows of ColumnCount cells (65 × 33).
    /// </summary>
    const int ProfileCells = 2145;

    /// <summary>
    /// The tall body mesh's vertical samples. Faceted terrace edges lie between two mesh rows, so this
    /// must be even: a corner then lands on an even coarse column, where the interpolation is exact.
    /// </summary>
    public const int TallMeshRows = 16;

    /// <summary>
    /// Weak keys let a profile go when its texture does.
    /// </summary>
    static readonly ConditionalWeakTable<Texture2D, PartSurfaceShadingProfile> Cache = new();

    static readonly ConditionalWeakTable<LayeredPartArt, PartSurfaceShadingProfile> LayeredCache = new();

    // Variants skinned around the one finish (see Skins): keyed by the texture rather than the art so a
    // skin we build ourselves has a natural key and nothing pins it once it is forgotten.
    static readonly ConditionalWeakTable<Texture2D,
        ConditionalWeakTable<LayeredPartArt, PartSurfaceShadingProfile>> SkinnedLayeredCache = new();

    readonly float[] _shade;
    readonly int _rows;

    /// <summary>
    /// Where this profile starts on the part's u axis; <see cref="At"/> maps a local u (0..1) into the
    /// part's own u through this and <see cref="_uSpan"/>.
    /// </summary>
    readonly float _uStart;

    /// <summary>
    /// This is 1 on a full profile and ±0.5 on a half, so a non-uniform AcrossSpans gives 64 or 32.
    /// </summary>
    readonly float _uSpan;

    /// <summary>
    /// True when every stored shade is the same value, so a strip needs only one span across.
    /// </summary>
    readonly bool _uniform;

    /// <summary>
    /// The left half of the part's u axis (0..0.5), read as it is. Null on a half itself.
    /// </summary>
    readonly PartSurfaceShadingProfile? _leftHalf;

    /// <summary>
    /// The same half read mirrored, u running from 1 back to 0.5. Null on a half itself.
    /// </summary>
    readonly PartSurfaceShadingProfile? _mirroredHalf;

    PartSurfaceShadingProfile(float[] shade, int rows)
    {
        _shade = shade;
        _rows = rows;
        _uSpan = 1f;
        _uniform = IsUniform(shade);
        // Both halves share this shade array rather than copying it. The half constructor builds
        // no halves of its own, so ShellHalf on a half returns that half.
        _leftHalf = new PartSurfaceShadingProfile(_shade, _rows, 0f, 0.5f);
        // Mirrored: local u 0 maps to part u 1 and local u 1 maps to 0.5.
        _mirroredHalf = new PartSurfaceShadingProfile(_shade, _rows, 1f, -0.5f);
    }

    /// <param name="uStart">Where this profile starts on the part's own u axis.</param>
    /// <param name="uSpan">How much of the part's u a full local u covers; negative when mirrored.</param>
    PartSurfaceShadingProfile(float[] shade, int rows, float uStart, float uSpan)
    {
        _shade = shade;
        _rows = rows;
        _uStart = uStart;
        _uSpan = uSpan;
        _uniform = IsUniform(shade);
    }

    public static PartSurfaceShadingProfile For(Texture2D texture) =>
        Cache.GetValue(texture, static key => Build(key, null, default, followHeight: false));

    public static PartSurfaceShadingProfile For(LayeredPartArt art) => LayeredCache.GetValue(art,
        static key => Build(key.MainTexture, key.RotorTexture, key.RotorRect, FollowsHeight(key)));

    /// <summary>
    /// The profile for this art worn with another main texture. Without an override, or with the art's own
    /// main texture, this is the art's regular profile.
    /// </summary>
    public static PartSurfaceShadingProfile For(LayeredPartArt art, Texture2D? mainOverride) =>
        mainOverride == null || ReferenceEquals(mainOverride, art.MainTexture)
            ? For(art)
            : SkinnedLayeredCache.GetOrCreateValue(mainOverride).GetValue(art,
                key => Build(mainOverride, key.RotorTexture, key.RotorRect, FollowsHeight(key)));

    /// <summary>
    /// One half of the shell: the left half as it is, or mirrored. A profile that is already a half
    /// returns itself.
    /// </summary>
    public PartSurfaceShadingProfile ShellHalf(bool mirrored) =>
        (mirrored ? _mirroredHalf : _leftHalf) ?? this;

    /// <summary>The rows a spine's terraces are sampled over — the game's granularity (see <see cref="TallMeshRows"/>).</summary>
    public int MeshRows => _rows <= 1 ? 1 : TallMeshRows;

    /// <summary>
    /// How many cross-sections a long strip's cells split into. A <see cref="_uniform"/> profile shows
    /// nothing more in many cells than in one; any other gets spans in proportion to its u extent.
    /// </summary>
    public int AcrossSpans => _uniform ? 1 : Mathf.RoundToInt(64 * System.MathF.Abs(_uSpan));

    /// <summary>
    /// u is clamped before the mapping. On the mirrored half, u 0.25 reads part u 1 - 0.5 × 0.25 =
    /// 0.875.
    /// </summary>
    public float At(float u, float v) => SurfaceShading.Sample(_shade, _rows, _uStart + _uSpan * Mathf.Clamp(u, 0f, 1f), v);

    // Only an engine gimbal's shading follows the height of its art.
    static bool FollowsHeight(LayeredPartArt art) => art.Kind == LayeredPartKind.EngineGimbal;

    // A profile is uniform when all of its shades are equal.
    static bool IsUniform(float[] shade)
    {
        for (int i = 1; i < shade.Length; i++)
        {
            // The comparison is exact. Arrays of zero or one element count as uniform.
            if (shade[i] != shade[0]) return false;
        }

        return true;
    }

    static PartSurfaceShadingProfile Build(Texture2D main, Texture2D? rotor, Rect2 rotorRect, bool followHeight)
    {
        var luma = new float[ProfileCells];
        var alpha = new float[luma.Length];

        bool any = Accumulate(main, new Rect2(0f, 0f, 1f, 1f), luma, alpha);
        if (rotor != null)
        {
            // The rotor adds into the same accumulators, so where it overlaps the main image the
            // two blend by weight.
            any |= Accumulate(rotor, rotorRect, luma, alpha);
        }

        // any stays false only when no layer could be read or every rect was empty. A layer that
        // is fully transparent still counts as read.
        if (!any)
        {
            var flat = new float[ColumnCount];
            System.Array.Fill(flat, 1f);
            // A single row of full brightness is uniform, so MeshRows and AcrossSpans are both 1.
            return new PartSurfaceShadingProfile(flat, 1);
        }

        return new PartSurfaceShadingProfile(SurfaceShading.Resolve(luma, alpha, followHeight, out int rows), rows);
    }

    static bool Accumulate(Texture2D texture, Rect2 rect, float[] weightedLuma, float[] alphaWeight)
    {
        // An empty or inverted rect contributes nothing and counts as unread.
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f) return false;

        using Image? image = TextureReadback.ReadLevelZero(texture, preferCompressed: false);
        if (image == null || image.IsEmpty())
        {
            GD.PushWarning($"Part surface shading: cannot read {texture.ResourcePath}");
            return false;
        }

        int width = image.GetWidth();
        int tall = image.GetHeight();

        // Tall images are read every step-th row, so a column costs at most about ImageRowSamples reads;
        // each read stands for its share of the rect's height.
        int step = System.Math.Max(1, tall / ImageRowSamples);
        // Each sampled row carries an equal share of the rect's height. For example, 300 rows give
        // step 2 and 150 reads, so each read weighs rect height / 150.
        float weight = rect.Size.Y / ((tall + step - 1) / step);

        for (int a = 0; a < ColumnCount; a++)
        {
            float iu = (SurfaceShading.ColumnU(a) - rect.Position.X) / rect.Size.X;
            // Columns outside the layer's rect are left to the other layers.
            if (iu < 0f || iu > 1f) continue;

            int x = System.Math.Clamp((int)System.Math.Round(iu * (width - 1d)), 0, width - 1);

            for (int v = 0; v < tall; v += step)
            {
                Color pixel = image.GetPixel(x, v);
                // Near-transparent pixels add neither brightness nor coverage.
                if (pixel.A <= 0.02f) continue;

                // The pixel's row centre is placed within the rect's vertical extent.
                int cell = SurfaceShading.RowOf(rect.Position.Y + rect.Size.Y * (v + 0.5f) / tall) * ColumnCount + a;
                // Luma is premultiplied by coverage and weight, and coverage is kept separately
                // alongside it.
                weightedLuma[cell] += (0.2126f * pixel.R + 0.7152f * pixel.G + 0.0722f * pixel.B) * pixel.A * weight;
                alphaWeight[cell] += pixel.A * weight;
            }
        }

        return true;
    }
}
