using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// A full screen <see cref="Control"/> holding a map pane's selection and its
/// countdown rings, so those can be repainted on their own rather than together
/// with the main map item.
/// </summary>
/// <remarks>
/// The overlay draws and ticks only through the callbacks the map installs;
/// with none installed it does nothing.
/// </remarks>
public partial class MapSelectionOverlay : Control
{
    /// <summary>
    /// Installed by the map and cleared by it before release.
    /// </summary>
    internal Action Paint, Tick;

    public override void _Process(double delta) => Tick?.Invoke();
    /// <summary>
    /// _Draw runs only when the control is redrawn, so Paint is not called every frame by itself.
    /// </summary>
    public override void _Draw() => Paint?.Invoke();
}
