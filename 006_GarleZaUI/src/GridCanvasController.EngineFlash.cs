using Godot;

#nullable enable

namespace GarleZa.UI;

public partial class GridCanvas
{
    /// <summary>A drawing node for an engine's flash, painted by the canvas controller.</summary>
    internal sealed partial class EngineFlashSprite : Node2D
    {
        /// <summary>The canvas controller that paints this sprite.</summary>
        public GridCanvasController? Controller;
        /// <summary>The engine part this flash belongs to.</summary>
        public string EnginePartId = "";
        /// <summary>Whether the flash is shown.</summary>
        public bool Enabled;
        /// <summary>Seconds of flash remaining.</summary>
        public double Remaining;
        /// <summary>Sprite-local seconds driving the flash's pulse.</summary>
        public double PulseElapsed;

        public override void _Draw()
        {
            // Controller must be assigned before the sprite is drawn. The null-forgiving
            // dereference throws if a sprite is drawn without one.
            Controller!.DrawEngineFlash(this);
        }
    }
}
