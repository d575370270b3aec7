using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// One map deposit: a stripe along the local ground where the deposit lies
/// on its patch, and (when zoomed in) the small label with the source
/// beneath. The node is anchored at the deposit's centre on the ground and
/// rotated so its local up is the ground's outward radial there.
///
/// The colour comes from <c>AppTheme.ResourceOnArtwork</c> for the deposit's
/// kind; nothing about the deposit itself is recomputed here.
///
///   * the stripe is cut from the terrain's own profile over the span the
///     deposit covers, either from the already drawn ground line or from the
///     terrain samples of the current zoom bucket;
///   * `AppTheme.Deck.S(6)` is a FLOOR on the drawn half width, not a value the
///     deposit's own width is scaled into: zoomed out the stripe stays visible,
///     zoomed in it is the real patch;
///   * the stroke thickness is one screen line through the zoom.
///
/// The label fades across a small band (<c>TagFadeStartPx</c> to
/// <c>TagFadeEndPx</c>) of the deposit's on-screen width, so it eases in
/// rather than popping.
/// </summary>
public sealed partial class DepositMarkNode : Node2D
{
    // Cap on the samples cut from the terrain profile for one stripe.
    private const int MaxSamples = 512;

    // Geometry is rebuilt per log2 zoom bucket, at eight buckets per octave.
    private const double ZoomBucketsPerOctave = 8d;

    // The angular width the draw is cut across: the visible span rounded OUTWARD,
    // quantised at a quarter of the span.
    private const double ClipStepFraction = 0.25;

    /// <summary>
    /// Null until Bind. Sync and the builds dereference it, so Bind must come first.
    /// </summary>
    public ResourceDeposit? Deposit { get; private set; }

    /// <summary>
    /// A FLOOR on the drawn half width, in pixels - not a minimum span. Zoomed
    /// out the stripe stays visible; zoomed in it is the real patch and the
    /// floor has stopped mattering.
    /// </summary>
    public const float MinHalfWidthPx = 6f;

    // The label fades in as the deposit's on-screen width crosses this band.
    private const float TagFadeStartPx = 8f;
    private const float TagFadeEndPx = 20f;

    // The label is shown only while the deposit's up faces within 60 degrees of
    // screen up.
    private const double MinTagUpness = 0.5;

    // Stride bound when thinning the drawn line's samples into a stripe.
    private const int MaxStripeSamples = 1024;

    // Sentinel: no bucket drawn yet, or the cut follows the drawn line.
    private const long DrawnLineKey = long.MinValue;

    private int _vertexCount;
    private int _indexCount;

    // The label is a CHILD of this node: detaching this node detaches it.
    private DepositTagNode _tag = null!;

    // Where this deposit stands and the ground's own outward unit there, cached
    // at Bind (they are fixed for a deposit's life).
    private Vec2D _anchor, _up, _right;
    private float _rotation;

    // The position last applied to the node, so an unchanged frame does not
    // touch the transform.
    private Vector2 _appliedPosition = new(float.NaN, float.NaN);

    // Ground positions and outward-to-ground unit vectors for the current cut,
    // in this node's local pixels.
    private Vector2[] _ground = [];
    private Vector2[] _down = [];

    // The same points expanded into quads, plus the matching triangle indices.
    private Vector2[] _points = [];
    private Color[] _colors = [];
    private int[] _indices = [];

    private bool _hasGeometry;
    private Color _color;

    // Redraw cadence. Geometry is reused while the zoom stays in one bucket, the
    // quantised clip range is unchanged and the terrain is unchanged.
    // `_clipLo/_clipHi` are the quantised indices of the angular range the
    // samples were cut across; `_groundVersion` is the drawn line's version the
    // last drawn-line cut was built from.
    private long _zoomBucket = DrawnLineKey;
    private long _clipLo;
    private long _clipHi;
    private int _terrainVersion = unchecked((int)0x80000000);
    private int _groundVersion = unchecked((int)0x80000000);

    // The bound on re-sampling settling terrain (see `Sync`), in engine
    // milliseconds.
    private ulong _builtMsec;
    private const ulong TerrainResampleMsec = 250;

    private readonly DepositGroundProfile _profile = new();

    public override void _Ready()
    {
        // The label is built HERE, not in .tscn; `Sync` is the single caller of
        // its placement.
        _tag = new DepositTagNode { Name = "Tag" };
        // Bind calls into `_tag`, so _Ready must have run before Bind.
        AddChild(_tag);
    }

    public void Bind(ResourceDeposit deposit, CelestialBody body)
    {
        // Rebinding the same deposit keeps the cached cut and placement.
        if (ReferenceEquals(Deposit, deposit))
        {
            return;
        }

        Deposit = deposit;

        // The node's anchor and outward direction, fixed for the deposit's
        // life: the deposit's angular centre on the ground, along that point's
        // radial (sampled from the terrain).
        double angle = deposit.CenterAngle;
        Vec2D radial = new(Math.Cos(angle), Math.Sin(angle));
        _anchor = radial * body.SurfaceRadiusAt(angle);
        _up = radial;
        // `_up` turned a quarter turn, giving the ground's tangent at the anchor.
        _right = new Vec2D(-_up.Y, _up.X);
        _rotation = (float)_up.NoseAngle();

        Rotation = _rotation;

        // Theme token, not an inline literal. Per bind, not per paint - the kind
        // of a live deposit does not change.
        _color = AppTheme.ResourceOnArtwork(deposit.Kind);

        // A different deposit needs a fresh cut.
        _zoomBucket = DrawnLineKey;

        // A node may be rebound onto another deposit, whose cut and ground
        // stamp are the previous one's; reset them so the next `Sync` rebuilds.
        _groundVersion = int.MinValue;
        _hasGeometry = false;
        _appliedPosition = new Vector2(float.NaN, float.NaN);

        _tag.Bind(deposit);
    }

    /// <summary>
    /// The clip a deposit needs at a camera: the zoom bucket, its zoom, the
    /// drawn half width, the visible half span and the view's angle relative
    /// to the deposit's centre, all in radians.
    /// </summary>
    public static Clip ClipOf(ResourceDeposit deposit, double radius, double pxPerMetre,
                              double viewAngle, double viewHalfSpanMetres)
    {
        // There are eight buckets per octave. pxPerMetre = 4 gives log2 2, so bucket 16;
        // pxPerMetre = 5 gives 18.58, so bucket 18.
        long bucket = (long)Math.Floor(Math.Log2(Math.Max(pxPerMetre, 1e-12)) * ZoomBucketsPerOctave);
        // This is the bucket's lower edge, so zoom <= pxPerMetre < zoom * 2^(1/8). Bucket 18 gives
        // about 4.757.
        double zoom = Math.Pow(2, bucket / ZoomBucketsPerOctave);
        // Takes the larger of the deposit's real angular half width and the pixel floor turned
        // into radians at this zoom.
        double halfWidth = Math.Max(deposit.HalfWidthRad(radius),
                                    AppTheme.Deck.S(MinHalfWidthPx) / zoom / radius);
        // The visible half span in radians, widened by pxPerMetre / zoom (between 1 and 2^(1/8))
        // because the cut is made at the bucket's zoom.
        double span = viewHalfSpanMetres * pxPerMetre / zoom / radius;
        return new Clip(bucket, zoom, halfWidth, span,
                        ResourceDeposits.Delta(deposit.CenterAngle, viewAngle));
    }

    /// <summary>
    /// The deposit's angular extent at a zoom bucket and the part of it in view.
    /// </summary>
    public readonly struct Clip(long bucket, double zoom, double halfWidth, double span,
                                double toView)
    {
        public readonly long Bucket = bucket;

        // The bucket's own zoom, kept beside it.
        public readonly double Zoom = zoom;
        public readonly double HalfWidth = halfWidth;
        public readonly double Span = span;
        public readonly double ToView = toView;
        /// <summary>
        /// Lo and Hi intersect the deposit's extent with the view window, both relative to the
        /// deposit's centre. Lo == Hi counts as out of view.
        /// </summary>
        public readonly double Lo = Math.Max(-halfWidth, toView - span);
        public readonly double Hi = Math.Min(halfWidth, toView + span);

        /// <summary>Whether any of the deposit is visible at all.</summary>
        public bool InView => Lo < Hi;
    }

    /// <summary>
    /// The zoom bucket for a screen scale, holding the currently drawn bucket
    /// while the scale stays within half a bucket below and one and a half
    /// above it, so the cut does not flip back and forth at a boundary.
    /// </summary>
    private long HeldBucket(double pxPerMetre)
    {
        double log = Math.Log2(Math.Max(pxPerMetre, 1e-12))
                   * ZoomBucketsPerOctave;
        // This holds the bucket. A held bucket B survives while log lies in [B - 0.5, B + 1.5),
        // which is half a bucket beyond floor's own [B, B + 1) on each side. With B = 16, log 15.6
        // keeps 16 and log 15.4 gives 15. The sentinel check makes the first call after Bind floor
        // afresh.
        if (_zoomBucket != DrawnLineKey && log >= _zoomBucket - 0.5 && log < _zoomBucket + 1.5)
        {
            return _zoomBucket;
        }

        return (long)Math.Floor(log);
    }

    /// <summary>
    /// Whether the label is currently going to be shown - past the fade-in,
    /// within reach of the view, and facing up enough on screen.
    /// </summary>
    public bool TagWanted { get; private set; }

    /// <summary>The label's footprint, in the panel's pixels.</summary>
    public Rect2 TagScreenRect { get; private set; }

    /// <summary>
    /// Places and styles the deposit for the latest camera: settles the stripe's
    /// cut, and the label's place and visibility in one pass.
    /// </summary>
    /// <param name="clip">
    /// The deposit's extent and the part of it in view for this frame.
    /// </param>
    /// <param name="tagReachMetres">
    /// How far from the view's angle the label may be placed along the ground.
    /// </param>
    /// <param name="pxPerMetre">
    /// The screen scale the whole pass places the ground under - passed rather
    /// than re-read, so the pass reads one camera.
    /// </param>
    /// <param name="terrainResampleSpent">
    /// Whether a rebuild caused only by changed terrain has already been taken
    /// this frame; set here when this node takes it.
    /// </param>
    public void Sync(CelestialBody body, in DrawnGroundArc drawn, Vec2D worldOrigin,
                     Vec2D viewCentre, double pxPerMetre, in Clip clip,
                     double tagReachMetres, float cameraRotation, int mines,
                     ref bool terrainResampleSpent)
    {
        // Own the actual Godot transform, so the label child's global position
        // follows it.
        ResourceDeposit deposit = Deposit!;
        // Position is the anchor relative to worldOrigin. The transform is written only when this
        // changes.
        var placed = new Vector2(
            (float)(_anchor.X - worldOrigin.X),
            (float)(_anchor.Y - worldOrigin.Y));
        // NaN never compares equal, so the first Sync after Bind always writes Position.
        if (placed != _appliedPosition)
        {
            _appliedPosition = placed;
            Position = placed;
        }

        double radius = body.Radius;
        // The clip's half width bounds only the label's range.
        double halfWidth = clip.HalfWidth;

        // The held bucket can differ from clip.Bucket, so the drawn half width is recomputed at
        // the held zoom rather than taken from the clip.
        long bucket = HeldBucket(pxPerMetre);
        double zoom = Math.Pow(2, bucket / ZoomBucketsPerOctave);

        double drawnHalfWidth = Math.Max(deposit.HalfWidthRad(radius),
                                         AppTheme.Deck.S(MinHalfWidthPx) / zoom / radius);

        if (drawn.IsDrawn)
        {
            // The stripe is cut from the drawn ground line's own samples, and
            // rebuilt when the bucket or the drawn line's version changes.
            if (bucket != _zoomBucket || drawn.Version != _groundVersion
                || _clipLo != DrawnLineKey)
            {
                _zoomBucket = bucket;
                _groundVersion = drawn.Version;
                // Marking the cut as drawn-line makes the terrain path's index comparison differ,
                // so switching back rebuilds too.
                _clipLo = DrawnLineKey;
                BuildOnDrawnLine(body, in drawn, drawnHalfWidth, zoom);
                QueueRedraw();
            }
        }
        else
        // Cut per CAMERA step, quantised OUTWARD, so panning within a step
        // redraws nothing.
        {
            // clip.Span was scaled for clip.Zoom, so this rescales it to the held bucket's zoom
            // and then takes a quarter of it as the quantum.
            double clipStep = clip.Span * clip.Zoom / zoom * ClipStepFraction;
            // Floor and ceiling widen the range outward. With Lo = -0.013, Hi = 0.021 and a step
            // of 0.01, the indices are -2 and 3. The cut is then [-0.02, 0.03], clamped to the
            // drawn half width below.
            long clipLowIndex = (long)Math.Floor(clip.Lo / clipStep);
            long clipHighIndex = (long)Math.Ceiling(clip.Hi / clipStep);

            // A terrain change alone rebuilds at most every
            // `TerrainResampleMsec`, and only once per paint.
            ulong nowMsec = Time.GetTicksMsec();
            // A terrain change alone rebuilds only when 250 ms have passed since this node's last
            // build and the frame's one terrain-only resample has not already been taken.
            bool terrainDue = body.TerrainVersion != _terrainVersion
                              && nowMsec - _builtMsec >= TerrainResampleMsec
                              && !terrainResampleSpent;
            bool moved = bucket != _zoomBucket || clipLowIndex != _clipLo
                         || clipHighIndex != _clipHi;
            if (moved || terrainDue)
            {
                // Only a rebuild caused by terrain alone spends the per-frame flag. Camera-driven
                // rebuilds do not.
                if (!moved)
                {
                    terrainResampleSpent = true;
                }

                _builtMsec = nowMsec;
                _zoomBucket = bucket;
                _clipLo = clipLowIndex;
                _clipHi = clipHighIndex;
                // This is recorded on every rebuild, so a camera-driven rebuild also absorbs any
                // pending terrain change.
                _terrainVersion = body.TerrainVersion;
                Build(body,
                      Math.Max(-drawnHalfWidth, clipLowIndex * clipStep),
                      Math.Min(drawnHalfWidth, clipHighIndex * clipStep),
                      drawnHalfWidth, zoom);
                QueueRedraw();
            }
        }

        // The label follows the ground under the view's angle, clamped into the
        // deposit's extent and its own reach.
        double reach = tagReachMetres / radius;
        double clampLo = Math.Max(-halfWidth, clip.ToView - reach);
        double clampHi = Math.Min(halfWidth, clip.ToView + reach);

        float localRotation = cameraRotation - _rotation;
        // This is the full on-screen width of the deposit. Where S(x) = x, 14 px gives (14 - 8) /
        // (20 - 8) = 0.5.
        float alpha = TagAlpha(2 * deposit.HalfWidthMeters * pxPerMetre);

        // The label needs three things: its reach window must overlap the deposit, the deposit's
        // up must be within 60 degrees of screen up (cos >= 0.5), and the fade must be non-zero.
        TagWanted = clampLo <= clampHi && Math.Cos(localRotation) >= MinTagUpness && alpha > 0;
        if (!TagWanted)
        {
            return;
        }

        // Clamping zero puts the label at the deposit's centre when the centre lies inside
        // [clampLo, clampHi], otherwise at the nearer end of that window. The return above
        // guarantees clampLo <= clampHi, which Math.Clamp requires.
        double o = deposit.CenterAngle + Math.Clamp(0, clampLo, clampHi);
        var labelPoint = new Vec2D(Math.Cos(o), Math.Sin(o)) * body.SurfaceRadiusAt(o);

        _tag.Place(Local(labelPoint), (float)(1 / pxPerMetre), localRotation, mines,
                   alpha);

        // The chip rect the view's hit test reads: the label point relative to
        // the view centre, rotated by the camera and scaled to pixels.
        Vec2D d = labelPoint - viewCentre;
        // Rotates by the negative camera rotation, so the offset is in screen axes before it is
        // scaled to pixels.
        double cos = Math.Cos(-cameraRotation), sin = Math.Sin(-cameraRotation);
        var drawOrigin = new Vector2(
            (float)((cos * d.X - sin * d.Y) * pxPerMetre),
            (float)((sin * d.X + cos * d.Y) * pxPerMetre));
        TagScreenRect = _tag.ChipRect(drawOrigin);
    }

    /// <summary>
    /// Shows or hides the label outright.
    /// </summary>
    public void ShowTag(bool shown)
    {
        // On top of the frame's own wanted state, so an explicit show still cannot
        // reveal a label that is not wanted.
        _tag.SetShown(shown && TagWanted);
    }

    /// <summary>Eases the label in as the deposit's on-screen width grows.</summary>
    private static float TagAlpha(double widthPx) =>
        (float)Math.Clamp((widthPx - AppTheme.Deck.S(TagFadeStartPx))
                          / (AppTheme.Deck.S(TagFadeEndPx) - AppTheme.Deck.S(TagFadeStartPx)),
                          0, 1);

    /// <summary>
    /// The node-local point placed at a body point, about the deposit's own
    /// ground point.
    /// </summary>
    private Vector2 Local(Vec2D bodyPoint)
    {
        Vec2D p = bodyPoint - _anchor;
        // Godot's y axis points down, so local up along `_up` maps to negative y.
        return new Vector2((float)p.Dot(_right), (float)(-p.Dot(_up)));
    }

    /// <summary>
    /// Cuts the stripe's samples from the ground arc the drawn line already
    /// stands on: the deposit's angular span falls into one or two slices of
    /// the arc, each laid as its own stripe.
    /// </summary>
    private void BuildOnDrawnLine(CelestialBody body, in DrawnGroundArc ground, double halfWidth,
                                  double zoom)
    {
        var angles = new ReadOnlySpan<double>(ground.Angles, 0, ground.Count);
        double[] radiiArr = ground.Radii;
        GroundArcSlice s0 = default, s1 = default;
        int nSpans = GroundArcSlice.Over(angles, Deposit!.CenterAngle, halfWidth,
                                         out s0, out s1);
        if (nSpans == 0)
        {
            _hasGeometry = false;
            return;
        }

        // The upper bound on the points the two pieces can write.
        int total = s0.Count + (nSpans == 2 ? s1.Count : 0);
        EnsureGround(total);

        // The smallest spacing kept between neighbouring samples: one screen
        // line at the draw zoom.
        double spacing = AppTheme.Deck.S(1f) / zoom;

        // The second slice is written straight after the first in the same buffers.
        int count = SetPiece(angles, radiiArr, in s0, 0, spacing);
        int second = nSpans == 2
            ? SetPiece(angles, radiiArr, in s1, count, spacing) : 0;
        BeginStripes(DepositStripe.VertexCount(count) + (nSpans == 2 ? DepositStripe.VertexCount(second) : 0),
                     DepositStripe.IndexCount(count) + (nSpans == 2 ? DepositStripe.IndexCount(second) : 0));
        float widthPx = WidthPx(body, halfWidth, zoom);
        // Each slice is its own stripe, so nothing bridges the gap between them. Its flags say
        // whether each end lies on the deposit's edge.
        AddStripe(0, count, zoom, widthPx,
                  s0.StartsAtDeposit, s0.EndsAtDeposit);
        if (nSpans == 2)
        {
            AddStripe(count, second, zoom, widthPx,
                      s1.StartsAtDeposit, s1.EndsAtDeposit);
        }

        PerfProbe.Count("DepositMark.samples", count + second);
    }

    /// <summary>
    /// One slice's stripe points into the ground buffers. Both ends of a piece
    /// are interpolated at the slice's cut and never dropped; interior samples
    /// are taken at a stride and kept only when they stand at least `spacing`
    /// from the last kept point and from the end. Returns the number written.
    /// </summary>
    private int SetPiece(ReadOnlySpan<double> angles, double[] radiiArr,
                         in GroundArcSlice s, int at, double spacing)
    {
        // The stride is ceil(Count / 1022): 1 up to 1022 samples, and 3 for 3000. The two
        // interpolated ends plus the strided interior then stay near MaxStripeSamples.
        int want = (s.Count + MaxStripeSamples - 3) / (MaxStripeSamples - 2);
        // Squared so the comparisons skip a square root.
        double floor2 = spacing * spacing;
        int o = at;

        Vec2D bp = Lerp(DrawnPoint(angles, radiiArr, s.Lo),
                        DrawnPoint(angles, radiiArr, s.Lo + 1), s.StartT);
        SetGround(o++, bp);
        // The end point is computed before the loop so that interior samples within `spacing` of
        // it are dropped. It is always written last.
        Vec2D ep = Lerp(
            DrawnPoint(angles, radiiArr, s.Hi - 1),
            DrawnPoint(angles, radiiArr, s.Hi), s.EndT);

        for (int i = s.Lo + 1; i < s.Hi; i += Math.Max(want, 1))
        {
            Vec2D ground = new(Math.Cos(angles[i]), Math.Sin(angles[i]));
            Vec2D p = ground * radiiArr[i];
            if ((p - bp).LengthSquared >= floor2 && (ep - p).LengthSquared >= floor2)
            {
                SetGround(o++, p, ground);
                // Spacing is measured from the last kept point, not the last visited one.
                bp = p;
            }
        }

        SetGround(o++, ep);
        return o - at;
    }

    /// <summary>
    /// Rebuilds the deposit's sample table and its cut over `centre + [lo, hi]`,
    /// at up to `MaxSamples` points - once per zoom bucket, never per frame.
    /// </summary>
    private void Build(CelestialBody body, double lo, double hi,
                       double halfWidth, double zoom)
    {
        ResourceDeposit deposit = Deposit!;

        // The angular pitch of the terrain's own cells at four pixels of this
        // zoom; without one, the cut is spread evenly over `MaxSamples`.
        double pixel = 1d / zoom;
        // ArcStepMetres gives metres, and dividing by the radius turns that into radians.
        double pitch = PlanetVisualController.ArcStepMetres(4 * pixel, body.Terrain.AuthoredSampleCount, body.Radius) / body.Radius;
        // A non-positive pitch falls back to an even spread of MaxSamples points over [lo, hi].
        double step = pitch > 0 ? pitch : (hi - lo) / (MaxSamples - 1);

        _profile.Build(body, deposit.CenterAngle + lo, deposit.CenterAngle + hi, step, MaxSamples);
        int n = _profile.Count;
        // Fewer than two samples make no stripe. Clearing the flag keeps _Draw from submitting
        // stale buffers.
        if (n < 2)
        {
            _hasGeometry = false;
            return;
        }

        EnsureGround(n);

        for (int k = 0; k < n; k++)
        {
            double angle = _profile.AngleAt(k);
            SetGround(k, new Vec2D(Math.Cos(angle), Math.Sin(angle)) * _profile.RadiusAt(k));
        }

        BeginStripes(DepositStripe.VertexCount(n), DepositStripe.IndexCount(n));

        // A cut that reaches the deposit's own edge ends in an END CAP.
        AddStripe(0, n, zoom, WidthPx(body, halfWidth, zoom),
                  lo <= -halfWidth + 1e-15, hi >= halfWidth - 1e-15);
        PerfProbe.Count("DepositMark.samples", n);
    }

    private static Vec2D DrawnPoint(ReadOnlySpan<double> angles, double[] radii, int i) =>
        new Vec2D(Math.Cos(angles[i]), Math.Sin(angles[i])) * radii[i];

    /// <summary>
    /// A point `t` of the way along from `a` to `b`.
    /// </summary>
    private static Vec2D Lerp(Vec2D a, Vec2D b, double t) => a + (b - a) * t;

    /// <summary>
    /// Grows the ground buffers to at least `count`.
    /// </summary>
    private void EnsureGround(int count)
    {
        if (_ground.Length >= count)
        {
            return;
        }

        // Doubling keeps regrowth rare. Old contents are dropped, and every build rewrites from
        // index zero.
        int cap = Math.Max(count, 2 * _ground.Length);
        _ground = new Vector2[cap];
        _down = new Vector2[cap];
    }

    /// <summary>
    /// Records sample k's position and its outward unit, derived from the point
    /// itself; a point at the body's centre falls back to the deposit's own up.
    /// </summary>
    private void SetGround(int k, Vec2D bodyPoint)
    {
        double length = bodyPoint.Length;
        // A zero-length point has no direction, hence the fallback.
        SetGround(k, bodyPoint, length > 0 ? bodyPoint / length : _up);
    }

    /// <summary>
    /// Records `k`'s position and outward unit, in this node's local frame.
    /// </summary>
    private void SetGround(int k, Vec2D bodyPoint, Vec2D unit)
    {
        _ground[k] = Local(bodyPoint);
        // This is the negation of Local's mapping of `unit`: the vector points from the ground
        // toward the body's centre, in local pixels.
        _down[k] = new Vector2((float)(-unit.Dot(_right)), (float)unit.Dot(_up));
    }

    /// <summary>
    /// The stripe's full width at the draw zoom, in screen lines.
    /// </summary>
    private static float WidthPx(CelestialBody body, double halfWidth, double zoom)
    {
        // Metres across (2 * halfWidth * radius) times pixels per metre, divided by one screen
        // line.
        return (float)(2 * halfWidth * body.Radius * zoom
                       / AppTheme.Deck.S(1f));
    }

    private void BeginStripes(int vertices, int indices)
    {
        if (_points.Length < vertices)
        {
            int cap = Math.Max(vertices, 2 * _points.Length);
            _points = new Vector2[cap];
            _colors = new Color[cap];
        }

        if (_indices.Length < indices)
        {
            _indices = new int[Math.Max(indices, 2 * _indices.Length)];
        }

        // Stripes are appended from zero after this; capacity is left as it is.
        _vertexCount = 0;
        _indexCount = 0;
    }

    private void AddStripe(int from, int count, double zoom, float widthPx,
                           bool startEnd, bool endEnd)
    {
        int vertexCount = DepositStripe.VertexCount(count);
        int indexCount = DepositStripe.IndexCount(count);

        DepositStripe.FillVertices(
            _ground.AsSpan(from, count), _down.AsSpan(from, count),
            (float)(AppTheme.Deck.S(1f) / zoom), widthPx, _color,
            1f, startEnd, endEnd,
            _points.AsSpan(_vertexCount, vertexCount),
            _colors.AsSpan(_vertexCount, vertexCount));
        DepositStripe.FillIndices(_indices.AsSpan(_indexCount, indexCount), count, _vertexCount);

        _vertexCount += vertexCount;
        _indexCount += indexCount;
        _hasGeometry = true;
    }

    public override void _Draw()
    {
        // This is cleared when the last build found nothing to draw.
        if (!_hasGeometry)
        {
            return;
        }

        DepositStripe.Submit(GetCanvasItem(),
                             _indices.AsSpan(0, _indexCount),
                             _points.AsSpan(0, _vertexCount),
                             _colors.AsSpan(0, _vertexCount));
    }
}
