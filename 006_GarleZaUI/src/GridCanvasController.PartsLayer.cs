using Godot;

#nullable enable

namespace GarleZa.UI;

public partial class GridCanvas
{
    /// <summary>A drawing node for the parts layer, painted by the canvas controller.</summary>
    internal sealed partial class GridPartsLayer : Node2D
    {
        /// <summary>The canvas controller this child belongs to.</summary>
        public GridCanvasController? Controller;
        /// <summary>Backdrop pass when true; main pass otherwise.</summary>
        public bool Backdrop;

        /// <summary>Paints the parts layer.</summary>
        public override void _Draw()
        {
            // Controller must be assigned before drawing, or this throws. Backdrop tells the
            // controller which of the two passes to paint.
            Controller!.DrawPartsLayer(this);
        }
    }
}
