/*
 * Turns weld material figures into short player-facing strings: masses, per-resource bills, cost
 * and budget lines, button captions and transcript entries. Tonnes is the base mass formatter that
 * the bill, caption and line builders call, and TonnesLike lets one figure follow another's unit.
 * OverBudget follows a plan's planned references from the next step to an existing ground craft
 * and checks what that craft has already drawn against the budget. It returns a record that
 * OverBudgetLine turns into text, which PlacingLine can append after the mass. Figures of half a
 * kilogram or less count as absent almost everywhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarleZa.Core.Colony;

public static class WeldBudgetText
{
    /// <summary>Kilograms unless either figure reaches a tonne, so the two always read in
    /// the same unit.</summary>
    public static string TonnesLike(double kg, double like)
    {
        if (double.IsPositiveInfinity(kg)) return "∞";
        // NaN and negative infinity become 0 and negatives clamp to 0. Rounding comes before the
        // unit test, so 999.6 kg becomes 1000 and reads "1 t".
        double rounded = double.IsFinite(kg) ? Math.Round(Math.Max(0, kg)) : 0;
        // For example, 1500 kg with a companion of 200 goes to Tonnes and reads "1.5 t".
        if (like >= 1000 || rounded >= 1000) return Tonnes(rounded);
        return rounded.ToString("0", CultureInfo.InvariantCulture) + " kg";
    }

    public static string Tonnes(double kg)
    {
        // The negated test also catches NaN, so NaN and anything up to half a kilogram print "0
        // t".
        if (!(kg > 0.5)) return "0 t";
        if (double.IsPositiveInfinity(kg)) return "∞";
        if (kg < 1000) return Math.Round(kg).ToString("0", CultureInfo.InvariantCulture) + " kg";
        // Below 100 t one decimal is kept when nonzero: 1500 gives "1.5 t" and 2000 gives "2 t".
        // From 100000 kg only whole tonnes show, so 123456 gives "123 t".
        return (kg / 1000.0).ToString(kg >= 100000 ? "0" : "0.#", CultureInfo.InvariantCulture) + " t";
    }

    public static string Bill(MaterialBill bill)
    {
        var parts = new List<string>(4);
        foreach (ResourceKind k in ResourceKinds.All)
            if (bill[k] > 0.5 && double.IsFinite(bill[k])) parts.Add(Tonnes(bill[k]) + " " + ResourceKinds.Name(k).ToLowerInvariant());
        return string.Join(", ", parts);
    }

    /// <summary>The craft about to get heavier: a part mounted on the ground, followed through
    /// the plan's planned references, lands on a craft whose budget is already spent. Null when
    /// nothing gets heavier this way.</summary>
    public static OverBudgetCraft? OverBudget(Sim.WorldState world, System.Collections.Generic.IReadOnlyList<WeldEntry> plan, WeldEntry next, MaterialBill budget)
    {
        WeldEntry anchor = next;
        // The cap of plan.Count + 1 steps ends a walk through cyclic references. Whatever step was
        // reached last still faces the checks after the loop.
        for (int step = 0; step <= plan.Count; step++)
        {
            if (anchor.Mount != WeldMount.Ground) return null;
            int plannedIndex = WeldEntry.PlannedIndex(anchor.VesselRef);
            // A reference that is not planned names an existing craft, so this step becomes the
            // anchor.
            if (plannedIndex < 0) break;
            if (plannedIndex >= plan.Count) return null;
            anchor = plan[plannedIndex];
        }
        if (anchor.Mount != WeldMount.Ground || anchor.VesselRef == null) return null;
        if (world.ById(anchor.VesselRef) is not Sim.Vessel craft) return null;

        MaterialBill cost = WeldPlan.CostOf(next.Choice);
        MaterialBill spent = Sim.EvaConstruction.CraftBefore(craft);

        // This stays true only while every costed resource with a finite budget costs no more than
        // that budget, with 0.001 kg of slack. It is reported as FreeOnGround.
        bool crateOnlyWouldFit = true;
        foreach (ResourceKind k in ResourceKinds.All)
            if (cost[k] > 0.5 && !double.IsPositiveInfinity(budget[k]) && cost[k] > budget[k] + 0.001) crateOnlyWouldFit = false;

        // Only the first resource in ResourceKinds.All order is reported. A budget of 2000 with
        // 1999.9995 spent counts as reached.
        foreach (ResourceKind k in ResourceKinds.All)
            if (cost[k] > 0.5 && !double.IsPositiveInfinity(budget[k]) && spent[k] + 0.001 >= budget[k])
                return new OverBudgetCraft(craft.Name, k, spent[k], budget[k], crateOnlyWouldFit);
        return null;
    }

    public static string OverBudgetLine(OverBudgetCraft over)
    {
        string r = ResourceKinds.Name(over.Kind).ToLowerInvariant();
        // A budget of half a kilogram or less, or NaN, reads as no budget at all.
        if (!(over.BudgetKg > 0.5)) return Loc.F("No {0} budget here yet: crates and bins pay.", r);
        string line = Loc.F("{0} is over the {1} {2} budget: crates and bins pay.", over.CraftName, Tonnes(over.BudgetKg), r);
        return over.FreeOnGround ? Loc.F("{0} Free on its own craft.", line) : line;
    }

    /// <summary>The mass and the lift in one line. A refusal replaces everything after the
    /// mass; otherwise the budget flag, the rig note and the hint follow in that order.</summary>
    public static string PlacingLine(double massKg, double liftKg, string refusal, string overBudget, string rigNote, string how)
    {
        // An infinite lift drops the lift clause and leaves only the mass.
        string lift = double.IsFinite(liftKg) ? Loc.F("Mass {0}, you can lift {1}.", Tonnes(massKg), Tonnes(liftKg)) : Loc.F("Mass {0}.", Tonnes(massKg));
        if (!string.IsNullOrEmpty(refusal)) return lift + " " + refusal;
        string line = lift;
        if (!string.IsNullOrEmpty(overBudget)) line += " " + overBudget;
        // Only the rig note gets a closing period.
        if (!string.IsNullOrEmpty(rigNote)) line += " " + rigNote + ".";
        if (!string.IsNullOrEmpty(how)) line += " " + how;
        return line;
    }

    /// <summary>What the hull is about to cost, figures only; infinite figures are left out.</summary>
    public static string ShortBill(MaterialBill bill)
    {
        string s = "";
        foreach (ResourceKind k in ResourceKinds.All)
            if (bill[k] > 0.5 && double.IsFinite(bill[k])) s += (s.Length > 0 ? ", " : "") + Tonnes(bill[k]) + " " + ResourceKinds.Tag(k).ToLowerInvariant();
        return s;
    }

    public static (string Text, bool Warn) CostLine(MaterialBill cost, MaterialBill budget, MaterialBill spent, MaterialBill transported, bool cheat)
    {
        string bill = ShortBill(cost);
        // An empty bill reads as free before the cheat flag is even checked.
        if (bill.Length == 0) return (Loc.T("Free: it takes no materials"), false);
        if (cheat) return (Loc.T("Free: unlimited resources"), false);

        // In this method and in SpentLine, spent is read as the share paid from supplies, and cost
        // minus spent is the share the budget covers.
        bool unlimited = true, usable = false, over = false;
        foreach (ResourceKind k in ResourceKinds.All)
        {
            if (cost[k] <= 0.5) continue;
            if (!double.IsPositiveInfinity(budget[k])) unlimited = false;
            if (spent[k] > 0.5) usable = true;
            // The warning is raised when supplies fall short of that share by more than 0.001 kg
            // for any costed resource.
            if (spent[k] > transported[k] + 0.001) over = true;
        }
        if (unlimited) return (Loc.T("Free here: unlimited budget"), false);
        if (!usable) return (Loc.T("Free here: within the colony budget"), false);

        string have = "";
        foreach (ResourceKind k in ResourceKinds.All)
        {
            if (cost[k] <= 0.5) continue;
            double left = Math.Max(0, cost[k] - Math.Max(0, spent[k]));
            // For example, cost 3000, spent 1200 and transported 500 give left 1800 and all 2300.
            // TonnesLike(2300, 3000) then prints "2.3 t".
            double all = double.IsPositiveInfinity(budget[k]) ? double.PositiveInfinity : left + Math.Max(0, transported[k]);
            have += (have.Length > 0 ? ", " : "") + TonnesLike(all, cost[k]) + " " + ResourceKinds.Tag(k).ToLowerInvariant();
        }
        return (Loc.F("Cost {0} · have {1}", bill, have), over);
    }

    /// <summary>The Make new button says what it spends.</summary>
    public static string MakeNewCaption(bool cheat, string bodyName, MaterialBill budget)
    {
        if (cheat) return Loc.T("Make new · unlimited resources");
        // A null body name means there is no colony budget, so only reachable supplies pay.
        if (bodyName == null) return Loc.T("Make new · paid from crates and bins in reach");
        string have = "";
        bool allUnlimited = true;
        foreach (ResourceKind k in ResourceKinds.All)
        {
            // Only material kinds are counted. If no kind is a material, allUnlimited stays true
            // and the caption says unlimited.
            if (!ResourceKinds.IsMaterial(k)) continue;
            double kg = budget[k];
            if (!double.IsPositiveInfinity(kg)) allUnlimited = false;
            if (kg > 0.5) have += (have.Length > 0 ? ", " : "") + Tonnes(kg) + " " + ResourceKinds.Tag(k).ToLowerInvariant();
        }
        if (allUnlimited) return Loc.F("Make new · {0} budget: unlimited", bodyName);
        if (have.Length > 0) return Loc.F("Make new · {0} budget: {1}", bodyName, have);
        return Loc.F("Make new · no {0} budget yet, paid from crates and bins in reach", bodyName);
    }

    /// <summary>What a step actually spent once the budget ran out, for the transcript. An empty
    /// string when the step cost nothing.</summary>
    public static string SpentLine(MaterialBill cost, MaterialBill spent, bool cratesPaid = false)
    {
        // The negated test also treats a NaN total as free.
        if (!(cost.TotalKg > 0.5)) return "";
        MaterialBill fromBudget = MaterialBill.Zero;
        foreach (ResourceKind k in ResourceKinds.All)
            fromBudget = fromBudget.With(k, Math.Max(0, cost[k] - Math.Max(0, spent[k])));
        string paid = Bill(spent);
        if (paid.Length == 0) return Loc.T(". Budget covered it, nothing spent");
        string fromColony = Bill(fromBudget);
        string line = Loc.F(". Spent from {0}: {1}", Supplies(cratesPaid), paid);
        // The budget clause appears only when the budget covered more than half a kilogram of some
        // resource.
        return fromColony.Length > 0 ? line + Loc.F(". Budget covered {0}", fromColony) : line;
    }

    public static string Supplies(bool cratesPaid) => cratesPaid ? Loc.T("bins and crates") : Loc.T("bins");
}
