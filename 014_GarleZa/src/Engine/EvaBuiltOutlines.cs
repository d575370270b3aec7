using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Control whose drawing is delegated to the <see cref="Paint"/> callback.
/// </summary>
internal sealed partial class EvaBuiltOutlines : Control
{
    public Action<Control> Paint { get; init; }

    /// <summary>
    /// Draws nothing when Paint is unset. Paint is init-only, so the callback is fixed after
    /// construction.
    /// </summary>
    public override void _Draw()
    {
        Paint?.Invoke(this);
    }
}
