using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Off-screen raster for a warped part. The caller PAINTS the authored (unwarped) part into a
/// <see cref="SubViewport"/> via the <c>paint</c> delegate at a pixel size derived from the warped
/// quad; the resulting texture is then drawn onto the target as an 8×8 bilinear patch spanning
/// the four warped corners (tl, tr, br, bl). Entries are keyed by the caller's key, repainted when
/// their size or state hash changes, and pruned periodically once their target is gone or has
/// drawn a newer entry.
/// </summary>
internal static class WarpedPartRaster
{
    /// <summary>
    /// 8 gives a 9×9 grid: 81 vertices, 128 triangles, 384 indices.
    /// </summary>
    private const int PatchN = 8;

    private static Node? _holder;
    private static readonly Dictionary<string, Entry> Entries = new();
    /// <summary>
    /// Target instance id → last frame that target drew any entry. Prune compares this against each
    /// entry's LastUsedFrame.
    /// </summary>
    private static readonly Dictionary<ulong, ulong> TargetDrawFrame = new();
    private static readonly List<ulong> DeadTargetScratch = new();
    private static readonly List<string> PruneScratch = new();
    // Prune runs on at most one frame per this many frames.
    private const ulong PruneEveryFrames = 120;
    // Last frame index on which Prune ran.
    private static ulong _lastPruneFrame;
    /// <summary>
    /// These buffers are shared and refilled by every Draw call. Concurrent calls would overwrite
    /// each other's data.
    /// </summary>
    private static readonly int[] PatchIndices = BuildIndices();
    private static readonly Vector2[] PatchPoints = new Vector2[(PatchN + 1) * (PatchN + 1)];
    private static readonly Vector2[] PatchUvs = new Vector2[(PatchN + 1) * (PatchN + 1)];
    /// <summary>
    /// A single colour entry tints every vertex.
    /// </summary>
    private static readonly Color[] PatchColour = new Color[1];

    private static int[] BuildIndices()
    {
        var indices = new int[PatchN * PatchN * 6];
        int o = 0;
        for (int i = 0; i < PatchN; i++)
        for (int j = 0; j < PatchN; j++)
        {
            // a is the cell's top-left, b is right of a, c is below a, d is diagonal to a. For
            // i=j=0 that is 0, 1, 9, 10, and each cell splits along a–d.
            int a = i * (PatchN + 1) + j, b = a + 1, c = a + PatchN + 1, d = c + 1;
            indices[o++] = a; indices[o++] = b; indices[o++] = d;
            indices[o++] = a; indices[o++] = d; indices[o++] = c;
        }
        return indices;
    }

    private sealed class Entry
    {
        public required SubViewport Viewport;
        public required WarpedPartRasterNode Node;
        public Vector2I Size;
        public ulong LastUsedFrame;
        public ulong TargetId;
        /// <summary>
        /// Because the entry starts at this value, the first Draw repaints unless the caller's hash
        /// is int.MinValue.
        /// </summary>
        public int StateHash = int.MinValue;
    }

    /// <summary>
    /// Offsets are x,y pairs in corner order tl, tr, br, bl. X is added and Y is subtracted, and at
    /// least eight values are read. E.g. rect (0,0)–(2,4) with offsets[0]=0.5 and offsets[1]=1
    /// gives tl (0.5, −1).
    /// </summary>
    public static Vector2[] LocalCorners(Rect2 authoredRect, IReadOnlyList<double> offsets)
    {
        float minX = authoredRect.Position.X, minY = authoredRect.Position.Y;
        float maxX = authoredRect.End.X, maxY = authoredRect.End.Y;
        return new[]
        {
            new Vector2(minX + (float)offsets[0], minY - (float)offsets[1]),
            new Vector2(maxX + (float)offsets[2], minY - (float)offsets[3]),
            new Vector2(maxX + (float)offsets[4], maxY - (float)offsets[5]),
            new Vector2(minX + (float)offsets[6], maxY - (float)offsets[7])
        };
    }

    public static void Draw(CanvasItem target, Rect2 authoredRect, Vector2[] corners, string key,
        int stateHash, float pxPerMetre, int maxSidePx, Color tint,
        Action<CanvasItem, Rect2> paint)
    {
        // This also keeps the px-per-metre divisions below from dividing by zero.
        if (authoredRect.Size.X <= 0 || authoredRect.Size.Y <= 0) return;
        var tree = Godot.Engine.GetMainLoop() as SceneTree;
        if (tree is null) return;
        ulong frame = Godot.Engine.GetProcessFrames();
        EnsureHolder(tree);
        Prune(frame);

        var dims = WarpedRasterSize.ForQuad(
            (corners[0].X, corners[0].Y), (corners[1].X, corners[1].Y),
            (corners[2].X, corners[2].Y), (corners[3].X, corners[3].Y),
            pxPerMetre, maxSidePx);
        int w = dims.Item1, h = dims.Item2;
        var size = new Vector2I(w, h);

        if (!Entries.TryGetValue(key, out var entry))
        {
            var viewport = new SubViewport
            {
                TransparentBg = true,
                // No 3D world in this viewport.
                Disable3D = true,
                Size = size,
                RenderTargetClearMode = SubViewport.ClearMode.Always,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
                CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.LinearWithMipmaps
            };
            var node = new WarpedPartRasterNode();
            viewport.AddChild(node);
            entry = new Entry { Viewport = viewport, Node = node, Size = size };
            Entries[key] = entry;
            // The viewport is added deferred, so it stays outside the tree until then and the
            // branch below requests another redraw.
            _holder!.CallDeferred(Node.MethodName.AddChild, viewport);
        }

        entry.LastUsedFrame = frame;
        // A key drawn by two targets follows whichever drew it last.
        entry.TargetId = target.GetInstanceId();
        TargetDrawFrame[entry.TargetId] = frame;

        bool sizeChanged = entry.Size != size;
        if (sizeChanged || entry.StateHash != stateHash)
        {
            DevRepaints++;
            entry.Size = size;
            entry.StateHash = stateHash;
            if (sizeChanged) entry.Viewport.Size = size;
            entry.Node.AuthoredRect = authoredRect;
            // The two axes can differ. E.g. a 2 m × 4 m part rastered at 256×256 gives 128 px/m in
            // X and 64 in Y.
            entry.Node.PxPerMetreX = w / authoredRect.Size.X;
            entry.Node.PxPerMetreY = h / authoredRect.Size.Y;
            entry.Node.Paint = paint;
            entry.Node.QueueRedraw();
            // Re-arm after either a size change (fresh texture) or a content repaint.
            entry.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }

        if (!entry.Viewport.IsInsideTree())
        {
            // The target is asked to draw again on a later frame, when the viewport may be in the
            // tree and have a texture.
            target.CallDeferred(CanvasItem.MethodName.QueueRedraw);
            return;
        }

        var tex = entry.Viewport.GetTexture();
        if (tex is null) return;

        // Bilinear patch between the four warped corners; UVs span the whole raster.
        for (int i = 0; i <= PatchN; i++)
        {
            // q2 runs down the left (tl→bl) and right (tr→br) edges, and q1 runs across. UV (0,0)
            // lands on tl and (1,1) on br.
            float q2 = (float)i / PatchN;
            var lo = corners[0].Lerp(corners[3], q2);
            var hi = corners[1].Lerp(corners[2], q2);
            for (int j = 0; j <= PatchN; j++)
            {
                float q1 = (float)j / PatchN;
                int o = i * (PatchN + 1) + j;
                PatchPoints[o] = lo.Lerp(hi, q1);
                PatchUvs[o] = new Vector2(q1, q2);
            }
        }

        PatchColour[0] = tint;
        RenderingServer.CanvasItemAddTriangleArray(target.GetCanvasItem(), PatchIndices,
            PatchPoints, PatchColour, PatchUvs, null, null, tex.GetRid());
    }

    private static void EnsureHolder(SceneTree tree)
    {
        if (_holder is not null && GodotObject.IsInstanceValid(_holder)) return;
        _holder = new Node { Name = "WarpedPartRasters" };
        // The old entries' viewports were children of the freed holder, so they are dropped with
        // it.
        Entries.Clear();
        tree.Root.CallDeferred(Node.MethodName.AddChild, _holder);
    }

    private static void Prune(ulong frame)
    {
        // The frame counter is unsigned and starts from 0, so the first prune happens at frame 120
        // or later.
        if (frame - _lastPruneFrame < PruneEveryFrames) return;
        _lastPruneFrame = frame;

        PruneScratch.Clear();
        foreach (var (key, entry) in Entries)
        {
            var target = GodotObject.InstanceFromId(entry.TargetId) as CanvasItem;
            bool alive = target is not null && GodotObject.IsInstanceValid(target) && target.IsInsideTree();
            // The target has drawn a different entry since this one was last used.
            bool superseded = TargetDrawFrame.TryGetValue(entry.TargetId, out ulong lastDraw)
                && lastDraw > entry.LastUsedFrame && lastDraw < frame;
            // Requiring lastDraw < frame spares targets that already drew this frame and may still
            // be drawing this entry. Entries drawn in the target's latest draw frame are never
            // superseded.
            if (!alive || superseded) PruneScratch.Add(key);
        }

        DeadTargetScratch.Clear();
        foreach (ulong id in TargetDrawFrame.Keys)
        {
            var target = GodotObject.InstanceFromId(id) as CanvasItem;
            // Targets that are still valid but outside the tree keep their record; only their
            // entries are pruned.
            if (target is null || !GodotObject.IsInstanceValid(target)) DeadTargetScratch.Add(id);
        }
        foreach (ulong id in DeadTargetScratch) TargetDrawFrame.Remove(id);

        foreach (string key in PruneScratch)
        {
            var entry = Entries[key];
            Entries.Remove(key);
            if (GodotObject.IsInstanceValid(entry.Viewport)) entry.Viewport.QueueFree();
        }
    }

    /// <summary>
    /// Dev-only: raster repaints triggered since boot.
    /// </summary>
    internal static int DevRepaints;
}

/// <summary>
/// The off-screen child: draws the part through the caller's paint callback, scaled from metres
/// to raster pixels.
/// </summary>
internal partial class WarpedPartRasterNode : Node2D
{
    public Action<CanvasItem, Rect2>? Paint;
    public Rect2 AuthoredRect;
    public float PxPerMetreX = 1f;
    public float PxPerMetreY = 1f;

    public override void _Draw()
    {
        if (Paint is null) return;
        // Maps metres to raster pixels with the rect's position at the origin. E.g. rect at
        // (−1,−2) at 100 px/m sends (−1,−2) to (0,0) and (0,0) to (100,200).
        DrawSetTransformMatrix(new Transform2D(
            new Vector2(PxPerMetreX, 0f),
            new Vector2(0f, PxPerMetreY),
            new Vector2(-AuthoredRect.Position.X * PxPerMetreX,
                -AuthoredRect.Position.Y * PxPerMetreY)));
        Paint(this, AuthoredRect);
        // The transform is reset so nothing drawn afterwards on this node inherits the scale.
        DrawSetTransformMatrix(Transform2D.Identity);
    }
}
