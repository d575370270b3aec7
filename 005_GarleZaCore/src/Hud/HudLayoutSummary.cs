/*
 * Turns a HudLayout into five label and value rows: the placed window count, the phases that carry
 * per-phase visibility choices, the scale, the simple flag and the custom card titles. Every label
 * and fixed value goes through Loc.T.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarleZa.Core.Hud;

/// <summary>
/// The HUD layout as labelled values, for every place that shows one, so the labels the player reads are the
/// same everywhere.
/// </summary>
public static class HudLayoutSummary
{
    public static List<(string Label, string Value)> Describe(HudLayout layout) {
        var rows = new List<(string, string)> {
            (Loc.T("Windows placed"), layout.Windows.Count.ToString(CultureInfo.InvariantCulture)),
        };
        var arranged = new StringBuilder();
        int count = 0;
        foreach (var phase in HudContexts.All) {
            if (!layout.IsCustom(phase)) {
                continue;
            }
            // The post-increment puts a separator before every name except the first.
            if (count++ > 0) {
                arranged.Append(", ");
            }
            arranged.Append(HudContexts.Name(phase));
        }
        // With no arranged phase the value reads as stock, and with every one of HudContexts.All
        // it reads as all phases. Any other count lists only the arranged names, such as two names
        // joined by ", ".
        rows.Add((Loc.T("Phases arranged"), count == 0 ? Loc.T("None (stock)") : count == HudContexts.All.Count ? Loc.T("All phases") : arranged.ToString()));
        rows.Add((Loc.T("HUD scale"), layout.ScalePercent + " %"));
        rows.Add((Loc.T("Simple"), layout.Simple ? Loc.T("On") : Loc.T("Off")));
        var cards = new StringBuilder();
        foreach (var def in layout.CustomWindows) {
            if (cards.Length > 0) {
                cards.Append(", ");
            }
            cards.Append(def.Title);
        }
        rows.Add((Loc.T("Windows of its own"), cards.Length == 0 ? Loc.T("None") : cards.ToString()));
        return rows;
    }
}
