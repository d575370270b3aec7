/*
 * Makes a HUD window id from a title by borrowing the mod id composer with seven 'x' characters
 * prefixed. Uniqueness is checked on the part after them, which is then returned. An invalid
 * result retries with no title.
 */
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;

namespace GarleZa.Mods;

public static class HudWindowIdentity
{
    private const string Fallback = "window";
    private static readonly string BudgetPrefix = new string('x', 7);

    public static string NewWindowId(string title, Func<string, bool> taken)
    {
        var id = ModIdentity.ComposeUniqueId(
            BudgetPrefix,
            title,
            Fallback,
            candidate => taken(candidate[BudgetPrefix.Length..]));
        id = id[BudgetPrefix.Length..];
        return CustomInstrumentRules.IsValidId(id) ? id : NewWindowId(null, taken);
    }
}
