namespace GarleZa.UI.Hud;

/// <summary>A state a panel keeps across a swap.</summary>
public interface IHudCarryState
{
    /// <summary>Captures the state as a value.</summary>
    object CaptureState();

    /// <summary>
    /// The state is a plain object, so a wrong type shows only at run time.
    /// </summary>
    void RestoreState(object state);
}
