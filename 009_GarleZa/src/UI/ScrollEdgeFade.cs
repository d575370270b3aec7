/*
 * Drives a fade shader on a scroll container's content so the content fades out only along the
 * edges where part of it is hidden. A factory installs a fresh material on the content and adds
 * this node as a child of the scroll. On entering the tree, every descendant of the content that
 * has no material of its own is made to inherit that material, and tree signals keep this current
 * as nodes come and go. Each frame the visible rect is clipped by clipping ancestors and the
 * viewport, hidden amounts are measured per axis, and shader parameters are written only when they
 * change noticeably. Leaving the tree undoes every inheritance claim and removes the content's
 * material.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

// Axis-aware viewport fade for every scroll and paging viewport.
//
// This node drives a fade shader on a scroll viewport's content, fading it
// toward whichever edges content is actually cut along. Edges with nothing
// cut off stay unfaded. The effect is purely visual — it never alters
// interaction or scroll clipping.
public sealed partial class ScrollEdgeFade : Node
{
    /// <summary>
    /// Default fade size in unscaled pixels; it passes through AppTheme.S before use.
    /// </summary>
    private const float DefaultFadeExtent = 28f;
    /// <summary>
    /// Pixels of hidden content over which an edge's strength ramps from 0 to 1.
    /// </summary>
    private const float FadeRampPx = 10f;
    /// <summary>
    /// A hidden amount of 0.5px or less counts as nothing hidden, so rounding never switches an
    /// edge's fade on.
    /// </summary>
    private const float EdgeTolerancePx = 0.5f;
    /// <summary>
    /// The fade never covers more than a quarter of the visible extent on its axis.
    /// </summary>
    private const float MaxFadeViewportFraction = 0.25f;
    private const float OpaqueSurfaceAlpha = 0.9f;
    private const float Epsilon = 0.05f;
    private const float StrengthEpsilon = 0.004f;
    /// <summary>
    /// Number of Update calls between probes for an opaque surface behind the scroll.
    /// </summary>
    private const int SurfaceProbeFrames = 30;

    private static readonly StringName FadeTopParameter = "fade_top";
    private static readonly StringName FadeBottomParameter = "fade_bottom";
    private static readonly StringName FadeHeightParameter = "fade_height";
    private static readonly StringName FadeTopEnabledParameter = "fade_top_enabled";
    private static readonly StringName FadeBottomEnabledParameter = "fade_bottom_enabled";
    private static readonly StringName FadeLeftParameter = "fade_left";
    private static readonly StringName FadeRightParameter = "fade_right";
    private static readonly StringName FadeWidthParameter = "fade_width";
    private static readonly StringName FadeLeftEnabledParameter = "fade_left_enabled";
    private static readonly StringName FadeRightEnabledParameter = "fade_right_enabled";
    private static readonly StringName FadeToColorParameter = "fade_to_color";
    private static readonly StringName FadeColorParameter = "fade_color";
    private static readonly StringName PanelStyle = "panel";
    /// <summary>
    /// Metadata keys written onto claimed items; the same keys are used by every instance, so
    /// nested fades share one claim count per item.
    /// </summary>
    private static readonly StringName MaterialClaimCountMeta = "rf_scroll_fade_material_claim_count";
    private static readonly StringName OriginalParentMaterialMeta = "rf_scroll_fade_original_parent_material";
    private static readonly LazyResource<Shader> FadeShaderResource = new("res://assets/shaders/staging_scroll_fade.gdshader");
    private static Shader FadeShader => FadeShaderResource.Value;

    private readonly ScrollContainer _scroll;
    private readonly CanvasItem _content;
    private readonly ShaderMaterial _material;
    /// <summary>
    /// Items this instance has switched to UseParentMaterial. The set makes each instance count at
    /// most once per item.
    /// </summary>
    private readonly HashSet<CanvasItem> _materialClaims = new();
    /// <summary>
    /// Ancestors with ClipContents, rebuilt on every tree entry.
    /// </summary>
    private readonly List<Control> _clipAncestors = new();
    private readonly float _fadeHeight;
    private readonly float _fadeWidth;
    private readonly bool _vertical;
    private readonly bool _horizontal;
    /// <summary>
    /// The content's UseParentMaterial before Create overrode it; _ExitTree restores it.
    /// </summary>
    private readonly bool _originalContentParentMaterial;
    /// <summary>
    /// Last values written per axis. They are reset to default on tree entry so the next Update
    /// writes every parameter.
    /// </summary>
    private FadeState _verticalState;
    private FadeState _horizontalState;
    private int _surfaceProbeCountdown;
    /// <summary>
    /// -1 means no mode has been written yet, which forces a surface probe on the next
    /// UpdateFadeTarget.
    /// </summary>
    private int _paintedFadeMode = -1;
    private Color _paintedFadeColor;

    private ScrollEdgeFade(ScrollContainer scroll, CanvasItem content, float fadeHeight, float fadeWidth, bool vertical, bool horizontal)
    {
        _scroll = scroll;
        _content = content;
        _fadeHeight = fadeHeight;
        _fadeWidth = fadeWidth;
        _vertical = vertical;
        _horizontal = horizontal;
        _originalContentParentMaterial = content.UseParentMaterial;
        _material = new ShaderMaterial { Shader = FadeShader };
    }

    /// <summary>
    /// Vertical-only fade. The width argument passed to Create is never read because _horizontal is
    /// false.
    /// </summary>
    public static ScrollEdgeFade Attach(
        ScrollContainer scroll,
        CanvasItem content,
        float fadeHeight = DefaultFadeExtent
    )
    {
        return Create(scroll, content, fadeHeight, DefaultFadeExtent, true, false);
    }

    public static ScrollEdgeFade AttachHorizontal(
        ScrollContainer scroll,
        CanvasItem content,
        float fadeWidth = DefaultFadeExtent
    )
    {
        return Create(scroll, content, DefaultFadeExtent, fadeWidth, false, true);
    }

    public static ScrollEdgeFade AttachBoth(
        ScrollContainer scroll,
        CanvasItem content,
        float fadeHeight = DefaultFadeExtent,
        float fadeWidth = DefaultFadeExtent
    )
    {
        return Create(scroll, content, fadeHeight, fadeWidth, true, true);
    }

    /// <summary>
    /// Refuses content that already has a material, since the fade would otherwise replace it. If
    /// the scroll is already in the tree, AddChild runs _EnterTree at once.
    /// </summary>
    private static ScrollEdgeFade Create(
        ScrollContainer scroll,
        CanvasItem content,
        float fadeHeight,
        float fadeWidth,
        bool vertical,
        bool horizontal
    )
    {
        if (content.Material != null)
        {
            throw new InvalidOperationException("ScrollEdgeFade content cannot already own a material.");
        }

        var fade = new ScrollEdgeFade(scroll, content, fadeHeight, fadeWidth, vertical, horizontal)
        {
            Name = "ScrollEdgeFade",
        };
        content.Material = fade._material;
        content.UseParentMaterial = false;
        scroll.AddChild(fade);
        return fade;
    }

    public override void _EnterTree()
    {
        // Reinstalls the material when an earlier exit removed it. A material set by something
        // else in the meantime is left in place.
        if (_content.Material == null)
        {
            _content.Material = _material;
            _content.UseParentMaterial = false;
        }

        // Resetting these makes the next Update rewrite every shader parameter and probe the
        // surface immediately.
        _verticalState = default;
        _horizontalState = default;
        _surfaceProbeCountdown = 0;
        _paintedFadeMode = -1;
        // Clip ancestors are captured once per entry, so changes above the scroll only take effect
        // after re-entry.
        CollectClipAncestors();
        ClaimDescendants(_content);
        // These signals fire for every node in the whole tree; the handlers filter for nodes under
        // the content.
        GetTree().NodeAdded += OnNodeAdded;
        GetTree().NodeRemoved += OnNodeRemoved;
    }

    public override void _Ready()
    {
        // Paints once as soon as the node is ready, before the first process frame.
        Update();
    }

    public override void _ExitTree()
    {
        GetTree().NodeAdded -= OnNodeAdded;
        GetTree().NodeRemoved -= OnNodeRemoved;

        // Items that have already been freed are skipped inside ReleaseMaterial.
        foreach (CanvasItem item in _materialClaims)
        {
            ReleaseMaterial(item);
        }

        _materialClaims.Clear();

        // The content is only reset while it still uses this material, so a material assigned by
        // something else survives.
        if (GodotObject.IsInstanceValid(_content) && _content.Material == _material)
        {
            _content.Material = null;
            _content.UseParentMaterial = _originalContentParentMaterial;
        }
    }

    public override void _Process(double delta)
    {
        Update();
    }

    /// <summary>
    /// Public so callers can repaint on demand. While the scroll is hidden it returns early and
    /// leaves the previous parameters, and the probe countdown, unchanged.
    /// </summary>
    public void Update()
    {
        if (!_scroll.IsVisibleInTree())
        {
            return;
        }

        UpdateFadeTarget();

        // The visible rect can never extend past any clipping ancestor, so
        // intersect each clip rect explicitly. This also covers a container
        // nested inside another (e.g. a tab page).
        Rect2 scissor = _scroll.GetGlobalRect();
        for (var i = 0; i < _clipAncestors.Count; i++)
        {
            Control ancestor = _clipAncestors[i];
            if (GodotObject.IsInstanceValid(ancestor))
            {
                scissor = Intersect(scissor, ancestor.GetGlobalRect());
            }
        }

        // Also clip to the viewport's visible area, mapped back into canvas
        // coordinates. Disjoint rects give a valid zero-size result
        // (dragged off-screen).
        Transform2D localToScreen = _scroll.GetCanvasTransform().AffineInverse();
        Rect2 screenClip = _scroll.GetViewportRect();
        var localScissor = new Rect2(
            localToScreen * screenClip.Position,
            screenClip.Size * localToScreen.Scale.Abs());
        scissor = Intersect(scissor, localScissor);

        // When the content is not a Control, the hidden amounts come from the scroll bar values
        // instead of geometry.
        var scrolledContent = _content as Control;
        Rect2 contentRect = scrolledContent?.GetGlobalRect() ?? default;

        // A visible height of 1px or less skips the axis entirely, so its shader parameters keep
        // their last values.
        if (_vertical && scissor.Size.Y > 1f)
        {
            VScrollBar scrollBar = _scroll.GetVScrollBar();
            float hiddenTop;
            float hiddenBottom;

            if (scrolledContent == null)
            {
                // Example: Value 100, MaxValue 500, Page 200 gives 100 hidden above and 200 hidden
                // below.
                hiddenTop = (float)scrollBar.Value;
                hiddenBottom = (float)(scrollBar.MaxValue - scrollBar.Page - scrollBar.Value);
            }
            else
            {
                // Measure hidden-top/hidden-bottom geometrically from the
                // content's extent against the clip, so pixels drawn beyond
                // the logical scroll range still count as overflow.
                hiddenTop = scissor.Position.Y - contentRect.Position.Y;
                hiddenBottom = contentRect.End.Y - scissor.End.Y;
            }

            UpdateAxis(
                scissor.Position.Y,
                scissor.End.Y,
                scissor.Size.Y,
                hiddenTop,
                hiddenBottom,
                _fadeHeight,
                FadeTopParameter,
                FadeBottomParameter,
                FadeHeightParameter,
                FadeTopEnabledParameter,
                FadeBottomEnabledParameter,
                ref _verticalState
            );
        }

        if (_horizontal)
        {
            // For a DragScroll, its overflow slots scaled by the scroll's global X scale are
            // trimmed from the clip's sides. This runs after the vertical axis, so it only affects
            // the horizontal fade. Example: slots 20 and 30 at scale 1.5 trim 30 and 45 from a
            // 300px-wide clip, leaving 225.
            if (_scroll is DragScroll dragScroll)
            {
                float scale = _scroll.GetGlobalTransform().Scale.X;
                float startSlot = dragScroll.OverflowSlotStart * scale;
                float endSlot = dragScroll.OverflowSlotEnd * scale;
                if (startSlot + endSlot > 0f)
                {
                    // Keep the overflow slots reserved at either side out
                    // of the faded area.
                    scissor = new Rect2(
                        scissor.Position.X + startSlot,
                        scissor.Position.Y,
                        Math.Max(0f, scissor.Size.X - startSlot - endSlot),
                        scissor.Size.Y);
                }
            }
        }

        if (_horizontal && scissor.Size.X > 1f)
        {
            HScrollBar scrollBar = _scroll.GetHScrollBar();
            float hiddenLeft;
            float hiddenRight;

            if (scrolledContent == null)
            {
                hiddenLeft = (float)scrollBar.Value;
                hiddenRight = (float)(scrollBar.MaxValue - scrollBar.Page - scrollBar.Value);
            }
            else
            {
                hiddenLeft = scissor.Position.X - contentRect.Position.X;
                hiddenRight = contentRect.End.X - scissor.End.X;
            }

            UpdateAxis(
                scissor.Position.X,
                scissor.End.X,
                scissor.Size.X,
                hiddenLeft,
                hiddenRight,
                _fadeWidth,
                FadeLeftParameter,
                FadeRightParameter,
                FadeWidthParameter,
                FadeLeftEnabledParameter,
                FadeRightEnabledParameter,
                ref _horizontalState
            );
        }
    }

    /// <summary>
    /// Chooses whether the shader tints toward AppTheme.Canvas (mode 1) or uses alpha only (mode
    /// 0). The mode is passed as a float to fade_to_color.
    /// </summary>
    private void UpdateFadeTarget()
    {
        // Surface discovery walks up the ancestor chain, which is too costly
        // for every frame. The surface behind only changes occasionally, so
        // it is re-probed once every SurfaceProbeFrames frames.
        if (--_surfaceProbeCountdown > 0 && _paintedFadeMode >= 0)
        {
            return;
        }

        _surfaceProbeCountdown = SurfaceProbeFrames;
        bool lightMode = AppTheme.IsLightMode && !HasOpaqueSurfaceBehind();
        int fadeMode = lightMode ? 1 : 0;
        Color fadeColor = AppTheme.Canvas;

        if (fadeMode != _paintedFadeMode)
        {
            _paintedFadeMode = fadeMode;
            _material.SetShaderParameter(FadeToColorParameter, (float)fadeMode);
        }

        // The color is only pushed in light mode; in dark mode fade_color keeps whatever value it
        // last had.
        if (lightMode && fadeColor != _paintedFadeColor)
        {
            _paintedFadeColor = fadeColor;
            _material.SetShaderParameter(FadeColorParameter, fadeColor);
        }
    }

    // True when an opaque color fill or panel sits between the scroll and
    // its viewport or canvas layer. There the fade does not tint toward
    // AppTheme.Canvas and relies on the shader's alpha ramp alone.
    private bool HasOpaqueSurfaceBehind()
    {
        // The walk starts at the scroll itself and stops at the first Viewport or CanvasLayer, the
        // same bound used for clip ancestors.
        for (Node? node = _scroll; node != null; node = node.GetParent())
        {
            if (node is Viewport or CanvasLayer)
            {
                break;
            }

            if (node is ColorRect rect && rect.Color.A >= OpaqueSurfaceAlpha)
            {
                return true;
            }

            if (node is PanelContainer or Godot.Panel)
            {
                // Only a StyleBoxFlat that draws its center can count as opaque. Any other
                // stylebox type is treated as see-through.
                var style = ((Control)node).GetThemeStylebox(PanelStyle) as StyleBoxFlat;
                if (style != null && style.DrawCenter && style.BgColor.A >= OpaqueSurfaceAlpha)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Negative sizes clamp to zero. Example: x ranges 0..100 and 150..200 give left 150, right
    /// 100, and width 0 positioned at 150.
    /// </summary>
    private static Rect2 Intersect(Rect2 a, Rect2 b)
    {
        float left = Math.Max(a.Position.X, b.Position.X);
        float top = Math.Max(a.Position.Y, b.Position.Y);
        float right = Math.Min(a.End.X, b.End.X);
        float bottom = Math.Min(a.End.Y, b.End.Y);
        return new Rect2(left, top, Math.Max(0f, right - left), Math.Max(0f, bottom - top));
    }

    /// <summary>
    /// Turns one axis's clip edges and hidden amounts into shader parameters for the start and end
    /// edges. Example: if AppTheme.S(28) is 28 and the visible extent is 80, then extent = min(28,
    /// 20) = 20. If S(10) is 10, ramp = 10, and hiddenStart 5.5 gives strength (5.5 - 0.5) / 10 =
    /// 0.5.
    /// </summary>
    private void UpdateAxis(
        float start,
        float end,
        float visibleExtent,
        float hiddenStart,
        float hiddenEnd,
        float fadeExtent,
        StringName startParameter,
        StringName endParameter,
        StringName extentParameter,
        StringName startEnabledParameter,
        StringName endEnabledParameter,
        ref FadeState state
    )
    {
        // AppTheme.S scales the fade with the interface it overlays, capped
        // at a fraction of the visible extent.
        float extent = Math.Min(AppTheme.S(fadeExtent), visibleExtent * MaxFadeViewportFraction);
        // The ramp is at least 1px so the strength division never uses a near-zero divisor. It is
        // also never longer than the fade itself.
        float ramp = Math.Max(1f, Math.Min(extent, AppTheme.S(FadeRampPx)));
        float startStrength = Math.Clamp((hiddenStart - EdgeTolerancePx) / ramp, 0f, 1f);
        float endStrength = Math.Clamp((hiddenEnd - EdgeTolerancePx) / ramp, 0f, 1f);

        // UpdateAxis runs per frame and the scissor arithmetic jitters at
        // floating-point level, so write only on a meaningful change.
        if (!state.Initialized || Math.Abs(start - state.Start) > Epsilon)
        {
            state.Start = start;
            _material.SetShaderParameter(startParameter, start);
        }

        if (!state.Initialized || Math.Abs(end - state.End) > Epsilon)
        {
            state.End = end;
            _material.SetShaderParameter(endParameter, end);
        }

        if (!state.Initialized || Math.Abs(extent - state.Extent) > Epsilon)
        {
            state.Extent = extent;
            _material.SetShaderParameter(extentParameter, extent);
        }

        // Strengths are written on a visible difference, and always when
        // they reach exactly 0 or 1, so the ramp ends are painted precisely.
        // The first application is always written.
        if (!state.Initialized || StrengthChanged(startStrength, state.StartStrength))
        {
            state.StartStrength = startStrength;
            _material.SetShaderParameter(startEnabledParameter, startStrength);
        }

        if (!state.Initialized || StrengthChanged(endStrength, state.EndStrength))
        {
            state.EndStrength = endStrength;
            _material.SetShaderParameter(endEnabledParameter, endStrength);
        }

        // Only set after every parameter has been written at least once.
        state.Initialized = true;
    }

    /// <summary>
    /// Example: painted 0.002 with a new value of 0 differs by less than 0.004, yet still returns
    /// true because 0 is a ramp end.
    /// </summary>
    private static bool StrengthChanged(float value, float painted)
    {
        return Math.Abs(value - painted) > StrengthEpsilon
            || value != painted && (value == 0f || value == 1f);
    }

    private void CollectClipAncestors()
    {
        _clipAncestors.Clear();

        // Starts at the scroll's parent, since the scroll's own rect is already the starting
        // scissor.
        for (Node? parent = _scroll.GetParent(); parent != null; parent = parent.GetParent())
        {
            if (parent is Viewport or CanvasLayer)
            {
                break;
            }

            if (parent is Control control && control.ClipContents)
            {
                _clipAncestors.Add(control);
            }
        }
    }

    /// <summary>
    /// Claims a node newly added under the content, so late-built rows inherit the fade like the
    /// existing ones.
    /// </summary>
    private void OnNodeAdded(Node node)
    {
        if (node == this || !_content.IsAncestorOf(node))
        {
            return;
        }

        // Claim only when every ancestor up to the content is already
        // claimed; branches below a node with its own material stay out.
        for (Node? ancestor = node.GetParent(); ancestor != _content; ancestor = ancestor.GetParent())
        {
            if (ancestor is null or Viewport)
            {
                return;
            }

            if (ancestor is CanvasItem claim && !_materialClaims.Contains(claim))
            {
                return;
            }
        }

        // Viewports are excluded here just as in ClaimBranch.
        if (node is Viewport)
        {
            return;
        }

        // A node that is already inheriting is still claimed so its original setting is recorded
        // and later restored.
        if (node is CanvasItem item && (item.Material == null || item.UseParentMaterial))
        {
            ClaimMaterial(item);
        }
    }

    private void OnNodeRemoved(Node node)
    {
        // Runs for every removed node in the tree. Remove returns false for anything this instance
        // never claimed.
        if (node is CanvasItem item && _materialClaims.Remove(item))
        {
            // Release the claim whenever a node leaves the tree; it is
            // claimed again if it is re-added under the content.
            ReleaseMaterial(item);
        }
    }

    /// <summary>
    /// Skips this fade node itself in case it lies under the content.
    /// </summary>
    private void ClaimDescendants(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child != this)
            {
                ClaimBranch(child);
            }
        }
    }

    /// <summary>
    /// Recursively claims a subtree. It does not descend into Viewports or into items that have
    /// their own material, so only the unbroken inheriting region under the content is claimed.
    /// </summary>
    private void ClaimBranch(Node node)
    {
        if (node is Viewport)
        {
            return;
        }

        if (node is CanvasItem item)
        {
            if (item.Material != null && !item.UseParentMaterial)
            {
                // A node with its own material owns its own composite.
                // Inheritance never crosses that boundary.
                return;
            }

            ClaimMaterial(item);
        }

        foreach (Node child in node.GetChildren())
        {
            if (child != this)
            {
                ClaimBranch(child);
            }
        }
    }

    private void ClaimMaterial(CanvasItem item)
    {
        // A second claim by the same instance does nothing, which keeps the shared count at one
        // per instance.
        if (!_materialClaims.Add(item))
        {
            return;
        }

        int count = item.HasMeta(MaterialClaimCountMeta)
            ? item.GetMeta(MaterialClaimCountMeta).AsInt32()
            : 0;

        // Only the first claim across all instances records the original setting. Example: two
        // fades claim an item whose original value is false, so the count goes 0→1 (false saved),
        // then 1→2.
        if (count == 0)
        {
            item.SetMeta(OriginalParentMaterialMeta, item.UseParentMaterial);
        }

        item.SetMeta(MaterialClaimCountMeta, count + 1);
        item.UseParentMaterial = true;
    }

    /// <summary>
    /// Static because the count lives on the item itself. Continuing the example, the first release
    /// lowers 2→1, and the second restores false and deletes both keys.
    /// </summary>
    private static void ReleaseMaterial(CanvasItem item)
    {
        if (!GodotObject.IsInstanceValid(item) || !item.HasMeta(MaterialClaimCountMeta))
        {
            return;
        }

        int count = item.GetMeta(MaterialClaimCountMeta).AsInt32();
        if (count > 1)
        {
            item.SetMeta(MaterialClaimCountMeta, count - 1);
            return;
        }

        // If the original value was never recorded, the item falls back to not inheriting.
        item.UseParentMaterial = item.HasMeta(OriginalParentMaterialMeta)
            && item.GetMeta(OriginalParentMaterialMeta).AsBool();
        item.RemoveMeta(MaterialClaimCountMeta);
        item.RemoveMeta(OriginalParentMaterialMeta);
    }

    /// <summary>
    /// Last values written to the shader for one axis. When Initialized is false, UpdateAxis writes
    /// every value regardless of how much it changed.
    /// </summary>
    private struct FadeState
    {
        public float Start;
        public float End;
        public float Extent;
        public float StartStrength;
        public float EndStrength;
        public bool Initialized;
    }
}
