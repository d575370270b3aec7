namespace GarleZa.UI.Hud;

/// <summary>Opt-in: the share of the deck a panel's body may take at most in a full window.</summary>
public interface IHudWindowScroll
{
    /// <summary>
    /// Only panels implementing this interface get a cap, and only in a full window.
    /// </summary>
    float MaxBodyShare { get; }
}
