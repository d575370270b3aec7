using System;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// How the Body Studio spells each measured quantity right now, program-wide rather than
/// per editor.
///
/// A chip should agree across every surface, so the choice is a property of the studio
/// rather than of a row, and these chips are its only way to change it. The saved body
/// stays SI, because this is a display preference and not a change of unit.
/// </summary>
internal static class BodyStudioUnits
{
    // The chosen index per quantity; a quantity missing here reads at its default.
    static readonly Dictionary<MeasureQuantity, int> Choice = [];

    // A plume surface's own unit per quantity, kept apart from the main chip's choice.
    static readonly Dictionary<MeasureQuantity, GarleZa.Core.Maths.MeasureUnit> PlumeChoice = [];

    // The chosen one for a quantity, or the quantity's default.
    public static int IndexOf(MeasureQuantity quantity) =>
        Choice.TryGetValue(quantity, out var index) ? index : MeasureUnits.DefaultIndex(quantity);

    // The unit the surface is expressed in for this quantity right now.
    public static MeasureUnit Current(MeasureQuantity quantity) =>
        MeasureUnits.UnitsFor(quantity)[IndexOf(quantity)];

    // Advances one step and gives back the new unit. Every surface that holds a chip for
    // this quantity shares the answer, so none of them can disagree with its neighbour.
    public static MeasureUnit Cycle(MeasureQuantity quantity)
    {
        // Stores an index rather than a unit, so Current re-reads the list. It advances from the
        // shared preference; CycleFrom advances from what a surface shows.
        Choice[quantity] = MeasureUnits.NextIndex(quantity, IndexOf(quantity));
        return Current(quantity);
    }

    /// <summary>
    /// Every surface's unit preference back at the default, for the headless UI tests, so a
    /// choice one test left behind cannot change what the next one reads.
    /// </summary>
    public static void Reset()
    {
        Choice.Clear();
        // Plume choices live in their own map, so clearing Choice alone would leave a plume unit
        // for the next test.
        PlumeChoice.Clear();
    }

    // The unit a plume editor's fields are spoken in, or null when none was chosen.
    public static MeasureUnit? PlumeUnit(MeasureQuantity quantity) =>
        PlumeChoice.TryGetValue(quantity, out var unit) ? unit : null;

    // A chip's click moves its own surface only: the Body Studio's still speaks whatever
    // it always did, because one editor's chip never moves another's.
    public static void ChoosePlumeUnit(MeasureQuantity quantity, MeasureUnit unit) =>
        PlumeChoice[quantity] = unit;

    // Advances from the unit a surface is SHOWING rather than from the shared preference.
    public static MeasureUnit CycleFrom(MeasureQuantity quantity, int shownIndex)
    {
        // The result lands in the shared Choice, so cycling from one surface's shown index moves
        // the preference every surface reads.
        Choice[quantity] = MeasureUnits.NextIndex(quantity, shownIndex);
        return Current(quantity);
    }

    // Chooses a specific unit and gives back the one the choice resolved to. Falls back to
    // the current unit when the quantity has no such unit, so a caller bug shows the studio's
    // spelling instead of failing.
    public static MeasureUnit Choose(MeasureQuantity quantity, MeasureUnit unit)
    {
        // An unlisted unit resolves to the current index and is still written, so HasChoice turns
        // true though the spelling is unchanged.
        Choice[quantity] = IndexOf(quantity, unit);
        return Current(quantity);
    }

    // The index a unit holds in the chip list, or the current index when unlisted.
    public static int IndexOf(MeasureQuantity quantity, MeasureUnit unit)
    {
        var units = MeasureUnits.UnitsFor(quantity);
        for (var i = 0; i < units.Count; i++)
            if (units[i] == unit) return i;
        // Falls back to the preference instead of -1, so callers can index UnitsFor with the
        // result directly.
        return IndexOf(quantity);
    }

    // Whether a unit was chosen for this quantity.
    public static bool HasChoice(MeasureQuantity quantity) => Choice.ContainsKey(quantity);

    // An SI number's text spelled in the chosen unit; text that does not read as a number
    // is passed through unchanged.
    public static string ToDisplay(MeasureQuantity quantity, string siText)
    {
        if (!BodyNumberText.TryParse(siText, out var si)) return siText;
        return BodyFieldText.Number(Current(quantity).FromSi(si));
    }

    // The inverse: a number typed in the chosen unit, written back as SI text; text that
    // does not read as a number is passed through unchanged.
    public static string ToSi(MeasureQuantity quantity, string displayText)
    {
        if (!BodyNumberText.TryParse(displayText, out var value)) return displayText;
        // Reads the unit current at write-back time, so a cycle between display and write-back
        // would read the typed number in the new unit.
        return BodyNumberText.Format(Current(quantity).ToSi(value));
    }

    // The chip tooltip: the unit the click advances from and the unit it advances to, listed in
    // the order the chip click cycles.
    public static string ChipTooltip(MeasureQuantity quantity) =>
        ChipTooltip(quantity, IndexOf(quantity));

    // The chip tooltip naming what the chip is SHOWING rather than the preference.
    public static string ChipTooltip(MeasureQuantity quantity, int shownIndex)
    {
        var units = MeasureUnits.UnitsFor(quantity);
        // A stale index still names a listed unit: with three units, an index of 5 reads as index
        // 2.
        shownIndex = Math.Clamp(shownIndex, 0, units.Count - 1);
        var next = units[MeasureUnits.NextIndex(quantity, shownIndex)];
        var symbols = new List<string>(units.Count);
        foreach (var unit in units) symbols.Add(unit.Symbol);
        return Loc.F("Unit: {0}. Click for {1} ({2}). Only the display changes; the saved value stays the same.",
            units[shownIndex].Symbol, next.Symbol, string.Join(" · ", symbols));
    }
}
