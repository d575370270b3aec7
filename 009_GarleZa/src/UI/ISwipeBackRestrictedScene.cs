namespace GarleZa.UI
{
    /// <summary>
    /// Marks a scene (flight) where the swipe-back gesture remembers its pre-press frame only
    /// while the scene's own pages are open (<see cref="SwipeBack.SetScenePagesOpen"/>).
    /// </summary>
    public interface ISwipeBackRestrictedScene
    {
    }
}
