using Godot;

namespace GarleZa.UI
{
    /// <summary>
    /// Transition extension point called between selections.
    /// </summary>
    internal interface ISelectionGlider
    {
        /// <summary>
        /// The rectangle is in global space, unlike ITouchHitArea's local test.
        /// </summary>
        void GlideFrom(Rect2 fromGlobal);
    }
}
