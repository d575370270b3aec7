/*
 * Draws deployed parachute canopies as shaded cloth meshes with rigging lines, under a
 * RocketSprite parent. Sync caches which blueprint parts are parachutes. For each visible canopy
 * it turns the simulated state into body-local positions, culls against the viewport and folds
 * rounded values into a hash, so QueueRedraw fires only when the picture changes. _Draw rebuilds
 * each kept canopy's mesh from that cached state, draws the main line and the fan of suspension
 * lines, then submits the cloth triangles. Canopy objects persist per part instance between frames
 * and are dropped once their part is no longer visible.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// A suspended canopy is generated cloth. Every frame the visible canopies
/// are built as gore segments, joined by lines from the confluence to the
/// attachment points. Motion state is read from ParachuteDynamics; this node
/// contains no force equation.
public sealed partial class ParachuteVisual : Node2D
{
    private const int Gores = 9;
    private const int ColumnsPerGore = 3;
    private const int RopeSegments = 8;
    /// <summary>
    /// Fraction of the tail-to-centre span at which the main line meets the suspension lines; 0.16
    /// places the confluence 16% of the way from the tail.
    /// </summary>
    private const float ConfluenceFraction = 0.16f;

    /// <summary>
    /// Crown fractions from the skirt (0) to the apex (1); each is also the V texture coordinate of
    /// its row.
    /// </summary>
    private static readonly double[] Rows = { 0.0, 0.18, 0.38, 0.6, 0.8, 0.94, 1.0 };
    /// <summary>
    /// Built once and shared by all canopies, because the triangle layout does not depend on canopy
    /// state.
    /// </summary>
    private static readonly int[] Indices = BuildIndices();
    private static readonly Color RedFabric = new(0.886f, 0.271f, 0.204f, 1f);
    private static readonly Color WhiteFabric = new(0.945f, 0.925f, 0.882f, 1f);

    private GarleZa.Core.Rocket.Blueprint.GridBlueprint? _blueprint;
    private int _generation = -1;
    private string? _vesselId;
    /// <summary>
    /// Keyed by part instance id, with one Canopy per rigged canopy cell; entries live across
    /// frames until a Sync no longer sees the part.
    /// </summary>
    private readonly Dictionary<string, Canopy[]> _chutes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch list so keys are collected while enumerating _chutes and removed afterwards.
    /// </summary>
    private readonly List<string> _prune = new();
    /// <summary>
    /// Parts whose catalog definition has a parachute; rebuilt only when the blueprint reference or
    /// the catalog generation changes.
    /// </summary>
    private readonly List<(GridPart Part, PartDef Parachute)> _parts = new();
    /// <summary>
    /// Nine points for the eight-segment curve drawn by Rope.
    /// </summary>
    private readonly Vector2[] _rope = new Vector2[9];
    /// <summary>
    /// Fan buffers hold point pairs: 10 lines × 2 straight, 10 × 8 segments × 2 slack, and 4 lines
    /// when only every third is drawn (8 and 64).
    /// </summary>
    private readonly Vector2[] _straightFan = new Vector2[20];
    private readonly Vector2[] _slackFan = new Vector2[160];
    private readonly Vector2[] _distantStraightFan = new Vector2[8];
    private readonly Vector2[] _distantSlackFan = new Vector2[64];
    /// <summary>
    /// Hash of everything the last Sync found that affects drawing; an equal hash skips the redraw.
    /// </summary>
    private int _drawKey;
    private RocketSprite? _host;

    public override void _Ready()
    {
        // Null when the parent is not a RocketSprite, in which case the feedback tint is
        // transparent.
        _host = GetParent() as RocketSprite;
        Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/parachute_canopy.gdshader") };
    }

    public void Sync(Vessel? vessel, WorldState? world, double delta)
    {
        using var _ = PerfProbe.Measure("ParachuteVisual.Sync");
        if (vessel?.Blueprint == null || vessel.Physics == null) { Clear(); return; }
        // A different vessel discards every cached canopy, so arrays from the previous vessel are
        // not reused.
        if (_vesselId != vessel.Id) { Clear(); _vesselId = vessel.Id; }
        if (!ReferenceEquals(_blueprint, vessel.Blueprint) || _generation != PartCatalog.Generation)
        {
            _blueprint = vessel.Blueprint;
            _generation = PartCatalog.Generation;
            _parts.Clear();
            for (int i = 0; i < _blueprint.Parts.Count; i++)
            {
                var part = _blueprint.Parts[i];
                if (PartCatalog.Resolve(part) is { Parachute: not null } parachute) _parts.Add((part, parachute));
            }
        }
        // With no parachute parts and nothing cached there is nothing to do; if canopies are still
        // cached, the loop runs and prunes them.
        if (_parts.Count == 0 && _chutes.Count == 0) return;
        _seen.Clear();
        var hash = new HashCode();
        var com = VesselRuntimePhysics.Of(vessel).CentreOfMassBodyLocal;
        // Direction opposite the position vector, turned into the vessel's frame; used to sag
        // slack lines.
        var down = ParachuteDynamics.Rotate(-vessel.State.Position.Normalized(), -vessel.State.Angle);
        // Quantised to 1/30 s: 1.05 s becomes 31/30 ≈ 1.033, so phase and hash change at most 30
        // times a second.
        double clock = Math.Floor(VisualClock.ElapsedSeconds * 30.0) / 30.0;
        var transform = GetGlobalTransformWithCanvas();
        var viewport = GetViewportRect();
        foreach (var tracked in _parts)
        {
            var part = tracked.Part;
            var def = tracked.Parachute;
            // Parts with no rigging or zero canopies are not marked seen and are pruned below.
            if (!vessel.State.ParachuteRigging.TryGetValue(part.InstanceId, out var rigging) || rigging.Count == 0) continue;
            bool any = false;
            for (int i = 0; i < rigging.Count; i++) any |= ParachuteDynamics.Opacity(ref rigging, ref rigging.Canopies[i]) > 0.0;
            if (!any) continue;
            _seen.Add(part.InstanceId);
            // A cached array whose length differs from the rigging count is replaced with fresh
            // canopies.
            if (!_chutes.TryGetValue(part.InstanceId, out var items) || items.Length != rigging.Count)
            {
                items = CreateCanopies(rigging.Count);
                _chutes[part.InstanceId] = items;
            }
            float effectiveRadius = (float)ParachuteCanopyGeometry.EffectiveCanopyRadius(part, def);
            // Canopy offsets are relative to the carrier; the carrier's offset from the vessel is
            // added only when the rigging's body is the primary body.
            Vec2D localPosition = rigging.BodyId == vessel.PrimaryBody.Id ? rigging.CarrierPosition - vessel.State.Position : Vec2D.Zero;
            uint phaseSeed = 0;
            // String hash with wrapping uint arithmetic, giving each part a stable phase across
            // frames.
            foreach (var glyph in part.InstanceId) phaseSeed = phaseSeed * 31 + glyph;
            for (int i = 0; i < rigging.Count; i++)
            {
                var cell = rigging.Canopies[i];
                var canopy = items[i];
                canopy.Centre = Local(cell.Offset + localPosition, vessel.State.Angle, com);
                canopy.Tail = Local(cell.TailOffset + localPosition, vessel.State.Angle, com);
                canopy.Angle = (float)Angles.WrapPi(cell.Angle - vessel.State.Angle);
                canopy.Radius = effectiveRadius;
                canopy.Fade = (float)ParachuteDynamics.Opacity(ref rigging, ref cell);
                canopy.Down = new Vector2((float)down.X, (float)down.Y);
                // Offset of 0 to about 10: seed 1000 gives 1000 % 997 = 3 → 0.030 for canopy 0,
                // and 8919 % 997 = 943 → 9.46 for canopy 1.
                canopy.Phase = clock + ((long)phaseSeed + i * 7919L) % 997L / 99.7;
                canopy.Motion = cell;
                canopy.FeedbackTint = _host?.PartFeedbackTint(part.InstanceId) ?? Colors.Transparent;
                // Cull bounds: a 3R square around the centre, stretched to include the tail and
                // grown by half the rope length so sagging lines are not clipped.
                var cullRect = new Rect2(canopy.Centre - Vector2.One * effectiveRadius * 1.5f, Vector2.One * effectiveRadius * 3f)
                    .Expand(canopy.Tail)
                    .Grow((float)cell.RopeLength * 0.5f);
                canopy.InView = viewport.Intersects(transform * cullRect, false);
                // InView is hashed so entering or leaving view triggers a redraw; culled canopies
                // add nothing more.
                hash.Add(canopy.InView);
                if (!canopy.InView) continue;
                hash.Add(canopy.FeedbackTint);
                // Values are rounded to fixed steps (0.01 units for positions) so tiny movements
                // do not force a redraw.
                hash.Add((int)Math.Round(canopy.Centre.X * 100f));
                hash.Add((int)Math.Round(canopy.Centre.Y * 100f));
                hash.Add((int)Math.Round(canopy.Tail.X * 100f));
                hash.Add((int)Math.Round(canopy.Tail.Y * 100f));
                hash.Add((int)Math.Round(canopy.Angle * 500f));
                hash.Add((int)Math.Round(cell.Inflation * 128.0));
                hash.Add((int)Math.Round(cell.Load * 64.0));
                hash.Add((int)Math.Round(cell.Shear * 64.0));
                hash.Add((int)Math.Round(cell.CompressionLeft * 64.0));
                hash.Add((int)Math.Round(cell.CompressionRight * 64.0));
                hash.Add((int)Math.Round(Math.Min(1.0, cell.ContactSeconds * 1.5) * 64.0));
                hash.Add((int)Math.Round(canopy.Fade * 128f));
                hash.Add(effectiveRadius);
                hash.Add(canopy.Down);
                // While contact time is under one second the quantised clock keeps the cloth
                // animating; after that a canopy redraws only when other hashed values change.
                if (cell.ContactSeconds < 1.0) hash.Add(clock);
            }
        }
        _prune.Clear();
        foreach (var key in _chutes.Keys) if (!_seen.Contains(key)) _prune.Add(key);
        foreach (var key in _prune) _chutes.Remove(key);
        hash.Add(_chutes.Count);
        // Zoom is hashed because rope width and line quality in _Draw depend on it.
        hash.Add(GetGlobalTransformWithCanvas().X.Length());
        int next = hash.ToHashCode();
        if (next == _drawKey) return;
        _drawKey = next;
        QueueRedraw();
    }

    private static Vector2 Local(Vec2D worldOffset, double angle, Vec2D com)
    {
        // Turns a vessel-relative world offset into body axes by the negative vessel angle, then
        // shifts it by the centre of mass.
        var rotated = ParachuteDynamics.Rotate(worldOffset, -angle) + com;
        return new Vector2((float)rotated.X, (float)rotated.Y);
    }

    private static Vector2 ClothPoint(in Canopy canopy, Vec2D point) =>
        canopy.Centre + new Vector2((float)point.X, (float)point.Y).Rotated(canopy.Angle);

    /// <summary>
    /// Fills the canopy's Vertices, Uvs, Colours and Attachments in place for _Draw's triangle call
    /// and line fan.
    /// </summary>
    private static void BuildCloth(Canopy q)
    {
        var cloth = new ParachuteClothGeometry(q.Radius, ref q.Motion, q.Phase);
        for (int c = 0; c < 9; c++)
        {
            // Gores alternate red and white; the feedback tint is blended in by its alpha, so a
            // transparent tint leaves the fabric unchanged.
            Color fabric = (c & 1) == 0 ? RedFabric : WhiteFabric;
            Color tint = q.FeedbackTint;
            fabric = fabric.Lerp(tint with { A = 1f }, tint.A);
            for (int r = 0; r < Rows.Length; r++)
            {
                double crown = Rows[r];
                for (int edge = 0; edge < 3; edge++)
                {
                    // Edges 0, 1 and 2 sit at columns c, c+0.5 and c+1, so neighbouring gores
                    // repeat their shared edge as separate vertices and keep hard colour seams.
                    double column = c + edge * 0.5;
                    double angle = (column / 9.0 - 0.5) * Math.PI;
                    int index = (c * Rows.Length + r) * 3 + edge;
                    q.Vertices[index] = ClothPoint(q, cloth.Sample(column, crown));
                    q.Uvs[index] = new Vector2((float)(column / 9.0), (float)crown);
                    // Brightest mid-canopy: column 4.5 gives angle 0 and factor 1.0, column 0
                    // gives −π/2 and 0.76; it rises up to 6% toward the apex and scales from 0.88
                    // at zero load to 1.0 at full.
                    float shade = (float)((0.76 + 0.24 * Math.Cos(angle)) * (1.0 + 0.06 * crown) * (0.88 + 0.12 * q.Motion.Load));
                    if (edge == 1) shade *= 1.025f;
                    q.Colours[index] = new Color(fabric.R * shade, fabric.G * shade, fabric.B * shade, q.Fade);
                }
            }
        }
        // Line attachment points are the ten gore edges of the first row.
        for (int c = 0; c <= 9; c++) q.Attachments[c] = q.Vertices[c == 9 ? 8 * Rows.Length * 3 + 2 : c * Rows.Length * 3];
    }

    public override void _Draw()
    {
        using var _ = PerfProbe.Measure("ParachuteVisual.Draw");
        const float MinimumWidth = 0.001f;
        var transform = GetGlobalTransformWithCanvas();
        // Canvas scale in pixels per local unit, floored at 0.001 so the division below stays
        // finite.
        float pixels = (float)Math.Max(MinimumWidth, transform.X.Length());
        // About 0.55 pixel wide on screen with a floor of 0.012 units: 0.055 at 10 px per unit,
        // the floor at 100 px per unit.
        float ropeWidth = Math.Max(0.012f, 0.55f / pixels);
        foreach (var items in _chutes.Values)
            foreach (var canopy in items)
            {
                // Canopies with no fade or out of view skip even the mesh build.
                if (canopy.Fade <= 0f || !canopy.InView) continue;
                BuildCloth(canopy);
                var span = canopy.Centre - canopy.Tail;
                float restLength = (float)canopy.Motion.RopeLength;
                float slack = Mathf.Max(0f, restLength - span.Length());
                float sag = (float)Math.Clamp(canopy.Motion.ContactSeconds * 1.5, 0.0, 1.0);
                // A taut line stays straight; slack adds a sag that fades out
                // as the contact time grows.
                var sagOffset = canopy.Down * (1f - sag) * Mathf.Min(restLength * 0.45f, Mathf.Sqrt(slack * restLength * 0.4f));
                const float HardConfluence = ConfluenceFraction;
                // The confluence lies on a parabola bowed by sagOffset at t = 0.16 (4·0.16·0.84 ≈
                // 0.54 of it); lineMid is the same parabola at t = 0.08 (≈ 0.29), the point Rope
                // passes through.
                var confluence = canopy.Tail + span * HardConfluence + sagOffset * (4f * HardConfluence * (1f - HardConfluence));
                var lineMid = canopy.Tail + span * (HardConfluence * 0.5f) + sagOffset * (2f * HardConfluence * (1f - HardConfluence * 0.5f));
                var ropeColour = new Color(0.87f, 0.84f, 0.76f, canopy.Fade * 0.72f);
                // The main line from the tail to the confluence is drawn
                // straight, or as a quadratic curve when it sags.
                Rope(canopy.Tail, confluence, lineMid, ropeColour, ropeWidth * 1.6f);
                ropeColour.A *= 0.7f;

                // Small canopies on screen draw only every third line; slack
                // lines are drawn as curves of eight segments.
                int quality = canopy.Radius * pixels < 10f ? 3 : 1;
                // A Bezier whose control is offset by 0.44·sagOffset bows by 0.22·sagOffset at its
                // middle, so curves are used when that bow reaches 0.02 units, the same limit Rope
                // uses.
                bool slackSag = (sagOffset * 0.22f).LengthSquared() >= 0.0004f;
                var ropeFan = quality == 1 ? slackSag ? _slackFan : _straightFan : slackSag ? _distantSlackFan : _distantStraightFan;
                int fanCount = 0;
                for (int i = 0; i <= 9; i += quality)
                {
                    var attachment = canopy.Attachments[i];
                    if (!slackSag)
                    {
                        ropeFan[fanCount++] = confluence;
                        ropeFan[fanCount++] = attachment;
                        continue;
                    }
                    var control = (confluence + attachment) * 0.5f + sagOffset * 0.44f;
                    var previous = confluence;
                    for (int segment = 1; segment <= 8; segment++)
                    {
                        float t = segment / 8f;
                        float inverse = 1f - t;
                        var point = confluence * (inverse * inverse) + control * (2f * inverse * t) + attachment * (t * t);
                        // Each segment is written as its own pair because DrawMultiline draws
                        // disjoint segments.
                        ropeFan[fanCount++] = previous;
                        ropeFan[fanCount++] = point;
                        previous = point;
                    }
                }
                DrawMultiline(ropeFan, ropeColour, ropeWidth);

                // Submitted after the lines so the cloth covers the line ends; this node's canopy
                // shader material applies to it.
                RenderingServer.CanvasItemAddTriangleArray(
                    GetCanvasItem(), Indices, canopy.Vertices, canopy.Colours, canopy.Uvs);
            }
    }

    private void Rope(Vector2 a, Vector2 b, Vector2 mid, Color colour, float width)
    {
        var direct = (a + b) * 0.5f;
        // A midpoint within 0.02 units of the straight midpoint draws a single segment.
        if ((mid - direct).LengthSquared() < 0.0004f)
        {
            DrawLine(a, b, colour, width);
            return;
        }
        // Chosen so the quadratic Bezier passes through mid at t = 0.5: ¼a + ½control + ¼b = mid.
        var control = mid * 2f - direct;
        for (int i = 0; i <= 8; i++)
        {
            float t = i / 8f;
            float inverse = 1f - t;
            _rope[i] = a * (inverse * inverse) + control * (2f * inverse * t) + b * (t * t);
        }
        DrawPolyline(_rope, colour, width);
    }
    private static int[] BuildIndices()
    {
        // 9 gores × 6 row bands × 2 quads × 6 indices = 648.
        var result = new int[9 * (Rows.Length - 1) * 2 * 6];
        int i = 0;
        for (int c = 0; c < 9; c++)
            for (int r = 0; r < Rows.Length - 1; r++)
                for (int e = 0; e < 2; e++)
                {
                    // v is edge e of row r in gore c and v + 3 is the same edge one row up, so the
                    // two triangles cover the quad between edges e and e+1 across rows r and r+1.
                    int v = (c * Rows.Length + r) * 3 + e;
                    int next = v + 3;
                    result[i++] = v; result[i++] = next; result[i++] = v + 1;
                    result[i++] = v + 1; result[i++] = next; result[i++] = next + 1;
                }
        return result;
    }

    private static Canopy[] CreateCanopies(int count)
    {
        var result = new Canopy[count];
        for (int i = 0; i < count; i++) result[i] = new Canopy();
        return result;
    }
    private void Clear()
    {
        // Redraws only when something was cached, so repeated calls do nothing.
        if (_chutes.Count == 0) return;
        _chutes.Clear(); QueueRedraw();
    }

    /// <summary>
    /// Per-canopy state kept between frames: Sync writes pose, fade and motion, and _Draw rebuilds
    /// the mesh arrays from them.
    /// </summary>
    private sealed class Canopy
    {
        public Vector2 Centre;
        public Vector2 Tail;
        public Vector2 Down;
        public float Angle;
        public float Radius;
        public float Fade;
        public double Phase;
        public bool InView;
        public Color FeedbackTint;
        public ParachuteCanopyState Motion;
        /// <summary>
        /// 189 entries: 9 gores × 3 columns × 7 rows, indexed (gore × 7 + row) × 3 + edge.
        /// </summary>
        public readonly Vector2[] Vertices = new Vector2[Gores * ColumnsPerGore * Rows.Length];
        public readonly Vector2[] Uvs = new Vector2[Gores * ColumnsPerGore * Rows.Length];
        public readonly Color[] Colours = new Color[Gores * ColumnsPerGore * Rows.Length];
        public readonly Vector2[] Attachments = new Vector2[Gores + 1];
    }
}
