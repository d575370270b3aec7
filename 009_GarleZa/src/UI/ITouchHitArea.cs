using Godot;

namespace GarleZa.UI
{
    /// <summary>
    /// Custom hit test in local coordinates for touch targets.
    /// </summary>
    internal interface ITouchHitArea
    {
        /// <summary>
        /// Callers must convert the touch point into local space first.
        /// </summary>
        bool HitsLocal(Vector2 local);
    }
}
