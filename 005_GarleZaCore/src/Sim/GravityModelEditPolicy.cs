namespace GarleZa.Core.Sim;

// Shared multiplayer authority must not diverge because ordinary players disagree
// about debug GUI toggles. Keep this predicate free of Avalonia controls.
public static class GravityModelEditPolicy
{
    public static string SharedWorldNotice => Loc.T("Multiplayer worlds always use patched conics.");

    /// <summary>
    /// Editable unless SharedWorld is explicitly true; a null world counts as editable.
    /// </summary>
    public static bool CanEdit(WorldState? world) => world?.SharedWorld != true;
}
