/*
 * Exponential easing helpers and a small state machine that move a selection highlight from the
 * previously selected item's rect to its new rest rect. SelectionGlideGroup pairs the two halves
 * of a selection change: Out records the old chip's global rect, and Lit offers a background to
 * animate. Whichever of the two arrives second in the same process frame calls GlideFrom with the
 * recorded rect. Chips are grouped by their parent's instance id. SelectionGlideFrom then moves a
 * 0→1 progress toward 1 each frame with Chase, and Place interpolates from the stored origin
 * toward the rest rect.
 */
using System.Collections.Generic;
using Godot;
namespace GarleZa.UI;

/// <summary>
/// One eased picker selection movement.
/// </summary>
public static class SelectionGlide
{
    /// Speed of a picker-selection glide between items.
    public const float Rate = 16f;

    /// Closeness to the target at which a glide stops chasing and snaps.
    public const float SnapEpsilon = 0.002f;

    /// <summary>
    /// Distance in pixels below which ChasePx snaps to the target.
    /// </summary>
    public const float SnapPixels = 0.5f;

    private const float MinShownAlpha = 0.05f;

    public static float Chase(float current, float target, double delta)
    {
        // The step is frame-rate independent: each call closes 1−e^(−16·delta) of the gap. At
        // delta 1/60 that is about 0.234 of the remaining distance.
        float next = Mathf.Lerp(current, target, 1f - Mathf.Exp(-Rate * (float)delta));
        return Mathf.Abs(next - target) < SnapEpsilon ? target : next;
    }

    public static float ChasePx(float current, float target, double delta)
    {
        float next = Chase(current, target, delta);
        // The 0.002 snap inside Chase applies first, then the half-pixel snap.
        return Mathf.Abs(next - target) < SnapPixels ? target : next;
    }

    public static Vector2 ChasePx(Vector2 current, Vector2 target, double delta)
    {
        Vector2 next = new(Chase(current.X, target.X, delta), Chase(current.Y, target.Y, delta));
        // Each axis is chased separately, but the pixel snap uses the distance of the combined
        // vector.
        return (next - target).Length() < SnapPixels ? target : next;
    }

    /// Whether `control` is actually on screen for glide cues.
    public static bool OnScreen(Control control)
    {
        if (!control.IsInsideTree() || !control.IsVisibleInTree())
            return false;
        // The control and all its ancestors are checked, so any CanvasItem with own alpha below
        // 0.05, or any Control that UiFade.IsFadingOut reports true for, counts as off screen.
        for (Node? p = control; p is not null; p = p.GetParent())
        {
            if (p is CanvasItem ci)
            {
                if (ci.Modulate.A < MinShownAlpha)
                    return false;
                if (ci is Control c && UiFade.IsFadingOut(c))
                    return false;
            }
        }
        return true;
    }

    /// Linear interpolation between two global rects.
    public static Rect2 Between(Rect2 from, Rect2 to, float t)
        => new(from.Position.Lerp(to.Position, t), from.Size.Lerp(to.Size, t));
}

/// <summary>
/// One glide state machine: starts at an origin rect, converges on the chips-relative rest rect.
/// </summary>
internal struct SelectionGlideFrom
{
    private Rect2 _from;
    private float _t;

    public bool Active { get; private set; }

    /// Begin a glide from a global origin rect. Returns whether a glide is actually running.
    public bool Start(Rect2 fromGlobal)
    {
        // The negated comparisons also reject NaN sizes, since NaN > 0 is false.
        if (!(fromGlobal.Size.X > 0f) || !(fromGlobal.Size.Y > 0f))
            return false;
        _from = fromGlobal;
        _t = 0f;
        Active = true;
        return true;
    }

    public void Stop() => Active = false;

    /// Advance one frame. Returns whether the glide is still running.
    public bool Step(double delta)
    {
        if (!Active)
            return false;
        _t = SelectionGlide.Chase(_t, 1f, delta);
        // Chase snaps _t to exactly 1 once it is within 0.002, so this check does end the glide.
        if (_t >= 1f)
            Active = false;
        return Active;
    }

    public readonly Rect2 Place(CanvasItem item, Rect2 rest)
        => Active ? SelectionGlide.Between(item.GetGlobalTransform().AffineInverse() * _from, rest, _t) : rest;
}

/// <summary>
/// One picker's glide pairing across a swap.
/// </summary>
internal static class SelectionGlideGroup
{
    private sealed class Group
    {
        public ISelectionGlider? LitBg;
        public Rect2 OutRect;
        /// <summary>
        /// ulong.MaxValue means nothing is pending; a real frame counter never equals it.
        /// </summary>
        public ulong LitFrame = ulong.MaxValue;
        public ulong OutFrame = ulong.MaxValue;
    }

    private static readonly Dictionary<ulong, Group> Groups = new();

    private static Group? GroupOf(Control chip)
    {
        Node? parent = chip.GetParent();
        if (parent is null)
            return null;
        ulong id = parent.GetInstanceId();
        if (!Groups.TryGetValue(id, out Group? g))
        {
            // Once there are more than 64 groups, every group is dropped, including any pending
            // pairing.
            if (Groups.Count > 64)
                Groups.Clear();
            Groups[id] = g = new Group();
        }
        return g;
    }

    public static void Lit(Control chip, ISelectionGlider bg)
    {
        Group? g = GroupOf(chip);
        if (g is null)
            return;
        ulong frame = Godot.Engine.GetProcessFrames();
        if (!SelectionGlide.OnScreen(chip))
        {
            g.LitBg = null;
            g.LitFrame = g.OutFrame = ulong.MaxValue;
            return;
        }
        // If an Out was already recorded this frame, the glide starts from its rect and the record
        // is consumed. Otherwise the background waits for an Out later in the same frame.
        if (g.OutFrame == frame)
        {
            bg.GlideFrom(g.OutRect);
            g.OutFrame = ulong.MaxValue;
        }
        else
        {
            g.LitBg = bg;
            g.LitFrame = frame;
        }
    }
    public static void Out(Control chip)
    {
        // The tree check comes before GroupOf, so a chip outside the tree never creates a group.
        if (!chip.IsInsideTree() || GroupOf(chip) is not { } g)
            return;
        ulong frame = Godot.Engine.GetProcessFrames();
        if (!SelectionGlide.OnScreen(chip))
        {
            g.LitBg = null;
            g.LitFrame = g.OutFrame = ulong.MaxValue;
            return;
        }
        Rect2 rect = chip.GetGlobalRect();
        // The waiting background is used only if it is not a GodotObject or is still a valid
        // instance.
        if (g.LitFrame == frame && g.LitBg is { } bg
            && (bg is not GodotObject go || GodotObject.IsInstanceValid(go)))
        {
            bg.GlideFrom(rect);
            g.LitBg = null;
            g.LitFrame = ulong.MaxValue;
        }
        else
        {
            // With no matching Lit this frame, the rect is kept for a Lit later in the same frame.
            // Frame numbers from earlier frames never match.
            g.OutRect = rect;
            g.OutFrame = frame;
        }
    }
}
