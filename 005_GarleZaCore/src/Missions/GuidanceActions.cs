namespace GarleZa.Core.Missions;

/// <summary>
/// Names of the guidance-input actions and the shared bookkeeping of the
/// actions the player has issued.
/// </summary>
public static class GuidanceActions
{
    /// <summary>
    /// Returns the opposing action name, or null for actions with no opposite.
    /// </summary>
    public static string Opposite(string action) => action switch
    {
        "rotate_left" => "rotate_right",
        "rotate_right" => "rotate_left",
        "throttle_up" => "throttle_down",
        "throttle_down" => "throttle_up",
        _ => null
    };

    /// <summary>
    /// Remembers that the player issued <paramref name="action"/>. Issuing an
    /// action first forgets its opposite.
    /// </summary>
    public static void Record(HashSet<string> pending, string action)
    {
        // Removing the opposite first means pending never holds both sides of a pair. Actions
        // without an opposite are simply added, and repeats are absorbed by the set.
        string opposite = Opposite(action);
        if (opposite != null)
            pending.Remove(opposite);
        pending.Add(action);
    }
}
