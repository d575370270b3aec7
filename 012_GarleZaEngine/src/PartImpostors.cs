using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>
/// Part impostors: a part painted once by <see cref="PartVisualRenderer"/> into a texture at a
/// power-of-two pixels-per-unit band, then drawn as that one texture for as long as the part's look
/// and the zoom band hold. A miss queues a bake, rendered by an off-screen viewport one part a frame,
/// and the caller paints the part in full meanwhile.
/// </summary>
public static partial class PartImpostors
{
    /// <summary>The pixels-per-unit range a drawn impostor stays sharp and cheap in.</summary>
    public readonly record struct Range(float Min, float Max)
    {
        public static Range All => new(0f, float.PositiveInfinity);
        public bool Holds(float pxPerUnit) => pxPerUnit >= Min && pxPerUnit <= Max;
    }

    /// <summary>The widest impostor texture side, in pixels.</summary>
    private const int MaxSide = 1024;
    /// <summary>Cached impostors before the oldest are dropped.</summary>
    private const int MaxEntries = 384;
    private const int MaxPending = 64;

    private readonly record struct Key(string ArtKey, string PartId, int StateHash, Vector2 Size, float Band);

    private sealed class Bake
    {
        public required Key Key;
        public required PartDef Def;
        public required PartRenderState State;
        public required Rect2 Rect;
        public required Rect2 Reach;
        public required Vector2I Pixels;
    }

    private static readonly Dictionary<Key, Texture2D> Ready = new();
    private static readonly Queue<Key> ReadyOrder = new();
    private static readonly Queue<Bake> Pending = new();
    private static readonly HashSet<Key> Queued = new();
    private static Baker? _baker;
    private static long _hits, _misses, _baked, _evicted;

    /// <summary>Whether parts may be drawn from impostors; off, every part is painted in full.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Bakes queued or rendering.</summary>
    public static int PendingCount => Pending.Count + (_baker?.Busy == true ? 1 : 0);

    /// <summary>Screen pixels a unit of the target's space covers under <paramref name="basis"/>.</summary>
    public static float ScreenPxPerUnit(CanvasItem target, Transform2D basis)
    {
        if (!target.IsInsideTree()) return 0f;
        Transform2D toScreen = target.GetViewport().GetScreenTransform() * target.GetGlobalTransformWithCanvas() * basis;
        return Mathf.Sqrt(Mathf.Abs(toScreen.Determinant()));
    }

    /// <summary>
    /// Everything the part can paint, in the rectangle's space: its own rectangle grown by the
    /// seam overlap and by its deployable pieces over their whole motion.
    /// </summary>
    public static Rect2 PaintReach(Rect2 rect, PartDef def)
    {
        double w = Math.Max(def.Width, 1e-6), h = Math.Max(def.Height, 1e-6);
        var (min, max) = DeployableFraming.Bounds(def.Deploy, w, h);
        float sx = rect.Size.X / (float)w, sy = rect.Size.Y / (float)h;
        Vector2 centre = rect.GetCenter();
        // Part space runs Y up and the canvas Y down.
        var reach = new Rect2(
            centre.X + (float)min.X * sx, centre.Y - (float)max.Y * sy,
            (float)(max.X - min.X) * sx, (float)(max.Y - min.Y) * sy);
        return reach.Grow(PartSeamOverlap.Metres * Math.Max(Math.Abs(sx), Math.Abs(sy)));
    }

    /// <summary>
    /// What the part paints in <paramref name="state"/>: its reach, and a piston's rod where the extension
    /// carries it past the built length (PartVisualRenderer draws the built length over the rectangle's
    /// height, from its foot up, or from its top down when the head is fixed).
    /// </summary>
    private static Rect2 PaintReach(Rect2 rect, PartDef def, PartRenderState state)
    {
        Rect2 reach = PaintReach(rect, def);
        if (def.Piston == null || !(state.PistonBuiltLength > 0) || !(state.PistonExtension > 0)) return reach;
        float drawn = rect.Size.Y * (float)((state.PistonBuiltLength + state.PistonExtension) / state.PistonBuiltLength);
        float top = state.PistonHeadFixed ? rect.Position.Y : rect.End.Y - drawn;
        return reach.Merge(new Rect2(rect.Position.X, top, rect.Size.X, drawn));
    }

    /// <summary>The largest pixels-per-unit at which the part's whole reach in <paramref name="state"/> fits
    /// one impostor texture.</summary>
    public static float MaxPxPerUnit(Vector2 size, PartDef def, PartRenderState state)
    {
        Rect2 reach = PaintReach(new Rect2(-size * 0.5f, size), def, state);
        float side = Mathf.Max(reach.Size.X, reach.Size.Y);
        return side > 0f ? MaxSide / side : 0f;
    }

    /// <summary>
    /// Draws the part's impostor when one is ready for this look at the band of
    /// <paramref name="pxPerUnit"/>, narrowing <paramref name="range"/> to the band it holds for;
    /// false, with a bake queued, when none is ready. A band past the widest texture is not baked:
    /// the part is painted in full, which holds for <paramref name="range"/> while the zoom stays past it.
    /// </summary>
    public static bool TryDraw(CanvasItem canvas, Rect2 rect, PartDef def, PartRenderState state, float pxPerUnit, ref Range range)
    {
        if (!Enabled || !(pxPerUnit > 0f) || rect.Size.X <= 0f || rect.Size.Y <= 0f) return false;
        float band = NextPowerOfTwo(pxPerUnit), widest = MaxPxPerUnit(rect.Size, def, state);
        if (!(band > 0f)) return false;
        if (band > widest)
        {
            range = new Range(Math.Max(range.Min, widest), range.Max);
            return false;
        }
        var key = new Key(PartArtKey.For(def), def.Id, state.ContentHash(), rect.Size, band);
        Rect2 reach = PaintReach(rect, def, state);
        if (Ready.TryGetValue(key, out Texture2D? texture))
        {
            _hits++;
            canvas.DrawTextureRect(texture, reach, false);
            // Sharp from half the band (one texel a pixel at the band itself).
            range = new Range(Math.Max(range.Min, band * 0.5f), Math.Min(range.Max, band));
            return true;
        }
        _misses++;
        Queue(key, def, state, rect, reach, band);
        return false;
    }

    /// <summary>The impostor counters, for the inspection harness.</summary>
    public static string DevStatsJson() => new JsonObject
    {
        ["enabled"] = Enabled,
        ["ready"] = Ready.Count,
        ["pending"] = PendingCount,
        ["hits"] = _hits,
        ["misses"] = _misses,
        ["baked"] = _baked,
        ["evicted"] = _evicted,
    }.ToJsonString();

    private static float NextPowerOfTwo(float value) => MathF.Pow(2f, MathF.Ceiling(MathF.Log2(value)));

    private static void Queue(Key key, PartDef def, PartRenderState state, Rect2 rect, Rect2 reach, float band)
    {
        if (Queued.Contains(key) || Pending.Count >= MaxPending) return;
        var pixels = new Vector2I(
            Math.Clamp((int)MathF.Ceiling(reach.Size.X * band), 1, MaxSide),
            Math.Clamp((int)MathF.Ceiling(reach.Size.Y * band), 1, MaxSide));
        var copy = new PartRenderState();
        copy.CopyFrom(state);
        Queued.Add(key);
        Pending.Enqueue(new Bake { Key = key, Def = def, State = copy, Rect = rect, Reach = reach, Pixels = pixels });
        if (_baker == null && Godot.Engine.GetMainLoop() is SceneTree tree)
        {
            _baker = new Baker { Name = "PartImpostorBaker" };
            // Called from drawing, when the tree takes no new children.
            tree.Root.CallDeferred(Node.MethodName.AddChild, _baker);
        }
    }

    private static void Store(Key key, Texture2D texture)
    {
        Queued.Remove(key);
        Ready[key] = texture;
        ReadyOrder.Enqueue(key);
        _baked++;
        while (Ready.Count > MaxEntries && ReadyOrder.Count > 0)
            if (Ready.Remove(ReadyOrder.Dequeue())) _evicted++;
    }

    /// <summary>Renders one queued part a frame into an off-screen viewport and keeps the result.</summary>
    private sealed partial class Baker : Node
    {
        private SubViewport _viewport = null!;
        private BakeCanvas _canvas = null!;
        private Bake? _current;

        public bool Busy => _current != null;

        public override void _Ready()
        {
            _viewport = new SubViewport
            {
                TransparentBg = true,
                Disable3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
                CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.LinearWithMipmaps,
            };
            _canvas = new BakeCanvas();
            _viewport.AddChild(_canvas);
            AddChild(_viewport);
        }

        public override void _Process(double delta)
        {
            if (_current != null || Pending.Count == 0) return;
            _current = Pending.Dequeue();
            _viewport.Size = _current.Pixels;
            _canvas.Job = _current;
            _canvas.QueueRedraw();
            _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw,
                Callable.From(Finish), (uint)ConnectFlags.OneShot);
        }

        private void Finish()
        {
            Bake? job = _current;
            _current = null;
            if (job == null) return;
            Image? image = _viewport.GetTexture().GetImage();
            if (image == null || image.IsEmpty())
            {
                Queued.Remove(job.Key);
                return;
            }
            StraightAlpha(image);
            image.GenerateMipmaps();
            Store(job.Key, ImageTexture.CreateFromImage(image));
        }

        /// <summary>
        /// The viewport renders on a transparent background, so its texels hold colour premultiplied by
        /// alpha, while the part's canvas draws the impostor with the straight-alpha blend it draws the
        /// full paint with (a blend-mode material would hold for the whole canvas, full-painted parts too):
        /// each texel's colour is divided back out, and clear texels take their neighbours' colour so the
        /// filtered edge does not darken.
        /// </summary>
        private static void StraightAlpha(Image image)
        {
            image.Convert(Image.Format.Rgba8);
            byte[] data = image.GetData();
            for (int i = 0; i < data.Length; i += 4)
            {
                int alpha = data[i + 3];
                if (alpha is 0 or 255) continue;
                for (int c = i; c < i + 3; c++) data[c] = (byte)Math.Min(255, (data[c] * 255 + alpha / 2) / alpha);
            }
            image.SetData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, data);
            image.FixAlphaEdges();
        }
    }

    /// <summary>Paints the current job's part so its reach fills the viewport.</summary>
    private sealed partial class BakeCanvas : Node2D
    {
        public Bake? Job;

        public override void _Draw()
        {
            if (Job is not { } job) return;
            var scale = new Vector2(job.Pixels.X / job.Reach.Size.X, job.Pixels.Y / job.Reach.Size.Y);
            DrawSetTransform(-job.Reach.Position * scale, 0f, scale);
            PartVisualRenderer.Draw(this, job.Rect, job.Def, job.State);
            DrawSetTransformMatrix(Transform2D.Identity);
        }
    }
}
