using System;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Galaxy;

namespace GarleZa.Engine;

/// <summary>
/// The nebula, galaxy, or star cluster being edited, baked the same way the star map draws it, so
/// the preview is what would be drawn: the zoomed-in look, not a rough stencil.
/// </summary>
public partial class DeepSkyPreviewCanvas : Control
{
    private const int MinimumBakeSize = 128;

    /// <summary>
    /// The largest side a bake is drawn at, however large the panel grows.
    /// </summary>
    public const int MaximumBakeSize = 512;

    private const float FitShare = 0.92f;
    private const int BackgroundStars = 70;
    private const int SoftGlowSize = 64;

    /// <summary>
    /// What the object is drawn at before the cloud arrives, dimmed, as a soft dot, so the preview
    /// is never blank while the bake runs.
    /// </summary>
    private const float BakingGlowAlpha = 0.35f;

    /// <summary>
    /// Starlight behind a diffuse nebula, held back so the margin around the ellipse stays dark.
    /// </summary>
    private const float BackdropAlpha = 0.5f;

    private static readonly Color Space = new(0.012f, 0.016f, 0.03f, 1f);

    private static readonly Color StarlightBackdrop = new(0.66f, 0.6f, 0.52f);

    private static readonly Color BackgroundStar = new(0.85f, 0.88f, 1f);

    private readonly DeepSkyPreviewBakeState _bakeState = new();

    private Task<BakeResult>? _job;
    private ImageTexture? _texture;
    private ImageTexture? _softGlow;
    private float _halfHeight = 1f;
    private Subject _shown;
    private Subject _baking;
    private int _bakedSize;

    /// <summary>The session's object, the fault banner's message already inside it.</summary>
    public Func<Subject>? Source { get; set; }

    /// <summary>Raised on every refresh with the object's fault message, null when it has none.</summary>
    public event Action<string?>? ProblemChanged;

    /// <inheritdoc />
    public override void _Ready()
    {
        // The nebula backdrop glow reaches about 0.96 of the short side from the centre, past the
        // panel's edge, so drawing is clipped.
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Ignore;
        MarkDirty(true);
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Pending work is cancelled before the textures are disposed.
        _bakeState.CancelPending();
        _texture?.Dispose();
        _texture = null;
        _softGlow?.Dispose();
        _softGlow = null;
    }

    /// <inheritdoc />
    public override void _Notification(int what)
    {
        // The panel grew past what the last bake was made for: rebake at the size the panel wants.
        // Shrinking the panel keeps the finer bake.
        if (what == NotificationResized && Source is not null && BakeSize() > _bakedSize)
        {
            // Not immediate, so the rebake starts on a later update rather than inside the
            // notification.
            MarkDirty();
        }
    }

    /// <summary>
    /// The session's object changed (another was chosen, or the whole file reopened) or the panel
    /// changed size, so bake it again, on the next update unless immediate.
    /// </summary>
    public void MarkDirty(bool immediately = false)
    {
        _bakeState.MarkDirty(immediately);
        SetProcess(true);
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        if (_job is { IsCompleted: true } finished)
        {
            _job = null;
            // A finished job always frees the slot, but its pixels are applied only while the
            // state still counts it as current.
            bool current = _bakeState.Complete();

            BakeResult done = finished.Result;
            if (done.Error is not null)
            {
                _bakedSize = 0; // the next resize bakes again instead of standing on a face that failed.
                GD.PushWarning("Deep-sky preview bake failed: " + done.Error);
            }
            else if (current && done.Rgba is not null)
            {
                // Rgba8 data must hold Width × Height × 4 bytes.
                using var image = Image.CreateFromData(done.Width, done.Height, false, Image.Format.Rgba8, done.Rgba);
                // Mipmaps keep the bake smooth when it is drawn smaller than it was baked, as
                // after the panel shrinks.
                image.GenerateMipmaps();
                _texture?.Dispose();
                _texture = ImageTexture.CreateFromImage(image);
                _halfHeight = done.HalfHeight;
                // The shown subject changes only together with the texture, so the draw geometry
                // always matches the pixels on screen.
                _shown = _baking;
                QueueRedraw();
            }
        }

        if (_bakeState.TryStart(delta))
        {
            Refresh();
        }

        // Processing stops when nothing is pending, and MarkDirty turns it back on.
        if (!_bakeState.NeedsProcess)
        {
            SetProcess(false);
        }
    }

    /// <summary>Takes the session's current object and bakes it on a worker thread.</summary>
    private void Refresh()
    {
        // With no source, the default subject has a null Def. The fault event still fires, with
        // null.
        Subject subject = Source?.Invoke() ?? default;
        ProblemChanged?.Invoke(subject.Problem);
        if (subject.Def is null)
        {
            // No job will start to finish this refresh, so it is ended here.
            _bakeState.Complete();
            return;
        }

        _baking = subject;
        if (_texture is null)
        {
            QueueRedraw(); // the glow on screen has to be the new object.
        }

        int size = BakeSize();
        // Recorded when the bake starts, so a resize during the bake compares against the size
        // already in flight.
        _bakedSize = size;
        // The subject and size are captured as locals, so the worker never reads fields the main
        // thread keeps changing.
        _job = Task.Run(() =>
        {
            try
            {
                return Bake(subject, size);
            }
            catch (Exception ex)
            {
                return new BakeResult(null!, 0, 0, 1f, ex.Message); // reported through the result, not the task.
            }
        });
    }

    private static BakeResult Bake(Subject subject, int size)
    {
        switch (subject.Def)
        {
            case NebulaDef nebula:
                NebulaSpriteBaker.Pixels nebulaPixels = NebulaSpriteBaker.Bake(nebula, size);
                return new BakeResult(
                    nebulaPixels.Rgba, nebulaPixels.Width, nebulaPixels.Height, (float)nebulaPixels.HalfHeight);

            case GalaxyDef galaxy:
                GalaxySpriteBaker.Pixels galaxyPixels = GalaxySpriteBaker.Bake(galaxy, size);
                return new BakeResult(
                    galaxyPixels.Rgba, galaxyPixels.Width, galaxyPixels.Height, (float)galaxyPixels.HalfHeight);

            case StarClusterDef cluster:
                StarClusterPreviewBaker.Pixels clusterPixels = StarClusterPreviewBaker.Bake(cluster, size);
                // Cluster bakes are square, so the half-height is always 1.
                return new BakeResult(clusterPixels.Rgba, clusterPixels.Size, clusterPixels.Size, 1f);

            default:
                throw new ArgumentException("Not a deep-sky object.", nameof(subject));
        }
    }

    /// <summary>
    /// The panel's short side times <see cref="FitShare" />, doubled up to the first power of two of
    /// at least <see cref="MinimumBakeSize" /> and stopped at <see cref="MaximumBakeSize" />.
    /// </summary>
    private int BakeSize()
    {
        float fit = Math.Min(Size.X, Size.Y) * FitShare;
        int size = MinimumBakeSize;
        // Doubling from 128 while below the fit, capped at 512. A 400×300 panel fits 276, which
        // goes 128, 256, 512. A 200×200 panel fits 184 and gets 256. A panel of zero size gets
        // 128.
        while (size < MaximumBakeSize && size < fit)
        {
            size *= 2;
        }

        return size;
    }

    /// <summary>
    /// The object is drawn centred, inset from the panel by <see cref="FitShare" />, over a dark
    /// field of background stars.
    /// </summary>
    public override void _Draw()
    {
        var bounds = new Rect2(Vector2.Zero, Size);
        DrawRect(bounds, Space);
        DrawBackgroundStars();

        var c = Size * 0.5f;
        // Half of the fitted short side, for example 138 for a 400×300 panel.
        float hx = Math.Min(Size.X, Size.Y) * 0.5f * FitShare;

        // Until the first bake arrives the object being baked is drawn; after that, the one last shown.
        Subject subject = _texture is null ? _baking : _shown;
        switch (subject.Def)
        {
            case NebulaDef nebula:
            {
                float a = (float)nebula.OrientationRadians;
                var xa = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * hx;
                var ya = new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * hx;

                // A diffuse nebula gets a glow of field light beneath the cloud, so its loose
                // tatters do not drift off over black space.
                if (nebula.Look.Backdrop > 0)
                {
                    // The glow reaches 2.08 times the object's half-width. Its flattening never
                    // drops below 0.65, so a thin nebula still gets a broad glow.
                    float glowRim = 2.08f;
                    float flatten = (float)Math.Max(nebula.AxisRatio, 0.65);
                    DrawSetTransformMatrix(new Transform2D(xa * glowRim, ya * glowRim * flatten, c));
                    DrawTextureRect(SoftGlow(), new Rect2(-1f, -1f, 2f, 2f), false,
                        new Color(StarlightBackdrop, BackdropAlpha * (float)nebula.Look.Backdrop));
                }

                DrawObject(xa, ya, c, NebulaSpriteCache.DotColour(nebula), (float)nebula.AxisRatio);
                break;
            }

            case GalaxyDef galaxy:
            {
                float a = (float)galaxy.OrientationRadians;
                var xa = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * hx;
                var ya = new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * hx;
                // The galaxy ratio is floored at 0.25 here, and only the placeholder dot uses it.
                DrawObject(xa, ya, c, GalaxySpriteCache.DotColour(galaxy), (float)Math.Max(galaxy.AxisRatio, 0.25));
                break;
            }

            case StarClusterDef cluster:
            {
                var (r, g, b) = StarClusterLook.KnotColour(cluster);
                // the bake is circular, so used both ways it is hx out from the focus in every direction.
                DrawObject(new Vector2(hx, 0f), new Vector2(0f, hx), c, new Color((float)r, (float)g, (float)b), 1f);
                break;
            }
        }

        // Leaves the canvas untransformed for anything drawn afterwards.
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// The finished baked cloud once it is in, else a soft falloff dot dimmed below it.
    /// </summary>
    private void DrawObject(Vector2 xAxis, Vector2 yAxis, Vector2 centre, Color bakingColour, float flat)
    {
        if (_texture is not null)
        {
            DrawSetTransformMatrix(new Transform2D(xAxis, yAxis, centre));
            // In axis units the rect spans x from -1 to 1 and y from -HalfHeight to HalfHeight.
            // With a half-height of 0.5, the bake is 2hx wide and hx tall.
            DrawTextureRect(_texture, new Rect2(-1f, -_halfHeight, 2f, 2f * _halfHeight), false);
        }
        else
        {
            // The placeholder dot is 0.8 of the object's size and squashed by the axis ratio.
            DrawSetTransformMatrix(new Transform2D(xAxis * 0.8f, yAxis * 0.8f * flat, centre));
            DrawTextureRect(
                SoftGlow(), new Rect2(-1f, -1f, 2f, 2f), false, new Color(bakingColour, BakingGlowAlpha));
        }
    }

    /// <summary>
    /// Backdrop stars: a fixed scatter generated from a constant bit pattern (no global random),
    /// so the panel's starfield is deterministic.
    /// </summary>
    private void DrawBackgroundStars()
    {
        // A constant seed, and each star mixes the previous hash with its index, so every redraw
        // places the same stars. X comes from bits 0–15, y from bits 16–31, and brightness from
        // bits 32–39, mapped into 0.15–0.6.
        ulong h = 0x9E3779B97F4A7C15ul;
        for (int i = 0; i < BackgroundStars; i++)
        {
            h = Mix(h + (ulong)i);
            float x = (float)((h & 0xFFFFul) / 65535.0) * Size.X;
            float y = (float)(((h >> 16) & 0xFFFFul) / 65535.0) * Size.Y;
            float brightness = 0.15f + 0.45f * (float)(((h >> 32) & 0xFFul) / 255.0);
            DrawRect(new Rect2(x, y, 1.2f, 1.2f), new Color(BackgroundStar, brightness));
        }
    }

    private static ulong Mix(ulong h)
    {
        h ^= h >> 31;
        h *= 0xBF58476D1CE4E5B9ul;
        h ^= h >> 29;
        return h;
    }

    /// <summary>The disc the dot falls back to: full in the middle, gone at the rim.</summary>
    private Texture2D SoftGlow()
    {
        // Built once and reused until _ExitTree disposes it.
        if (_softGlow is not null)
        {
            return _softGlow;
        }

        var image = Image.CreateEmpty(SoftGlowSize, SoftGlowSize, false, Image.Format.Rgba8);
        for (int y = 0; y < SoftGlowSize; y++)
        {
            for (int x = 0; x < SoftGlowSize; x++)
            {
                // Pixel 0 maps to -1 and pixel 63 to +1, about a centre of 31.5.
                float dx = (x - ((SoftGlowSize - 1) / 2f)) / ((SoftGlowSize - 1) / 2f);
                float dy = (y - ((SoftGlowSize - 1) / 2f)) / ((SoftGlowSize - 1) / 2f);
                // Alpha is (1 − r²)³. At r = 0.5 that is about 0.42, and it is zero at the rim and
                // in the corners beyond it.
                float d = Math.Max(0f, 1f - ((dx * dx) + (dy * dy)));
                image.SetPixel(x, y, new Color(1f, 1f, 1f, d * d * d));
            }
        }

        image.GenerateMipmaps();
        _softGlow = ImageTexture.CreateFromImage(image);
        return _softGlow;
    }

    /// <summary>
    /// One possibly-faulted member of a session, as the preview sees it. <see cref="Problem" /> set and
    /// <see cref="Def" /> null marks the object that failed to build.
    /// </summary>
    public readonly record struct Subject(DeepSkyKind Kind, object? Def, string? Problem);

    /// <summary>
    /// One bake's pixels in a shape common to the three bakers. A non-null <see cref="Error" /> is a
    /// finished failure.
    /// </summary>
    private readonly record struct BakeResult(
        byte[] Rgba,
        int Width,
        int Height,
        float HalfHeight,
        string? Error = null);
}
