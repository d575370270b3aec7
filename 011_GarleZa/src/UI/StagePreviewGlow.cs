using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// An overlay that draws a screen's staging preview in two child layers,
/// artwork and badges, and pulses the artwork's glow while active.
/// </summary>
public partial class StagePreviewGlow : Control
{
    /// <summary>Paints the preview artwork.</summary>
    public Action<CanvasItem>? PaintArtwork;

    /// <summary>Paints the badges drawn over the artwork.</summary>
    public Action<CanvasItem>? PaintBadges;

    private PaintPass? _art, _badges;
    private bool _active;
    private double _elapsed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Only the badges layer shares this control's material. The artwork layer keeps its own,
        // which ApplyPartGlow sets.
        UseParentMaterial = true;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize);
        // The paint delegates are copied here once. They must be set before the node is ready,
        // because a later assignment never reaches the layers and a null one throws when its layer
        // draws.
        _art = new PaintPass { Paint = PaintArtwork, MouseFilter = MouseFilterEnum.Ignore };
        _badges = new PaintPass
        {
            Paint = PaintBadges,
            MouseFilter = MouseFilterEnum.Ignore,
            UseParentMaterial = true,
        };
        AddChild(_art);
        AddChild(_badges);
        Resized += RefreshArtwork;
        // SetActive may run before _Ready, when _art is still null and no glow could be applied,
        // so the current state is applied again here.
        SetActive(_active);
    }

    public void SetActive(bool active)
    {
        // The pulse restarts only on an actual change. A repeated SetActive(true) keeps its phase.
        if (active != _active)
            _elapsed = 0;  // restart the pulse
        _active = active;
        Visible = active;
        SetProcess(active);
        // Apply the glow for the current time right away.
        if (_art is not null)
            GuidanceFeedbackStyle.ApplyPartGlow(_art, AppTheme.AccentBrightOnArtwork,
                GuidanceFeedbackStyle.StagingGlow(_elapsed));
    }

    public void RefreshArtwork()
    {
        _art?.QueueRedraw();
        _badges?.QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // The pulse clock pauses while any ancestor is hidden.
        if (!_active || !IsVisibleInTree() || _art is null)
            return;
        _elapsed += delta;
        GuidanceFeedbackStyle.ApplyPartGlow(_art, AppTheme.AccentBrightOnArtwork,
            GuidanceFeedbackStyle.StagingGlow(_elapsed));
    }

    private sealed partial class PaintPass : Control
    {
        public Action<CanvasItem>? Paint;

        public override void _Draw() => Paint!.Invoke(this);
    }
}
