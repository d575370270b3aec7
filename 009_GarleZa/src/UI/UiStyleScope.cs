using GarleZa.Core.Hud;

namespace GarleZa.UI;

/// <summary>
/// Godot-side wrapper around the <see cref="StyleScopeLedger"/> that tracks
/// whether a styling flight is in progress.
/// </summary>
public static class UiStyleScope
{
    /// <summary>See <see cref="StyleScopeLedger.IsActive"/>.</summary>
    public static bool InFlight => Ledger.IsActive;

    public static void EnterFlight(object owner)
    {
        Ledger.Enter(owner);
    }

    public static void ExitFlight(object owner)
    {
        Ledger.Exit(owner);
    }

    /// <summary>
    /// There is one ledger for the whole process. Enter and Exit forward the owner unchanged, so
    /// nesting and pairing follow the ledger's own rules.
    /// </summary>
    private static readonly StyleScopeLedger Ledger = new();
}
