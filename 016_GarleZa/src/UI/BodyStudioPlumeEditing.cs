using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

// The plume studio's own arithmetic, pulled out of its view so it can be tested as what it
// is rather than only through the screen drawing it.
//
// The decisions here are pure functions of a specification, so the studio and the preview
// read heights, arcs and activity the same way.
internal static class BodyStudioPlumeEditing
{
    // The narrowest arc a group keeps, so a drag cannot leave a strip too thin for a
    // pointer press to target.
    public const double MinArcWidthRad = 0.02;

    // A new group's starting width: a quarter turn.
    public const double NewGroupArcWidthRad = Math.PI / 2.0;

    // The tilt a drag may give a field.
    public const double MaxTiltRad = 0.6;

    // The largest variation a plume's own size and strength may be given.
    public const double MaxSizeVariation = 0.9;
    public const double MaxStrengthVariation = 0.9;

    /// <summary>
    /// Kept below 1: at a quiet level of 1 or more EpisodeShare always reads 0, and the site never
    /// erupts.
    /// </summary>
    public const double MaxQuietLevel = 0.95;

    // The floor of a plume when it is resting, as a fraction of its height; it is also the
    // narrowest width a height allows.
    public const double MinActiveFraction = 0.01;

    // The longest a spoken duration may be.
    public const double MaxRampSeconds = 1e6;

    public const string LengthSymbol = "km";

    public const string MetreSymbol = "m";
    public const string MinutesSymbol = "min";
    public const string SecondSymbol = "s";
    /// <summary>
    /// Times of 120 s or more read in minutes: 90 s stays 90 s, 150 s reads as 2.5 min.
    /// </summary>
    public const double MinutesFromSeconds = 120.0;

    // How many full eruption cycles from `from` to look for an episodic site's next event.
    public const int EruptionSearchCycles = 200;

    /// <summary>
    /// A 10,000 m plume is at least 100 m wide.
    /// </summary>
    public static double MinWidth(double heightMetres) => MinActiveFraction * heightMetres;

    // The widest material can drift from the vent for a height, by the rule
    // PlumeLook.MaxWidthFor defines, so the drag clamps to the number the work can be made for.
    public static double MaxWidth(double heightMetres, double ventMetres) =>
        PlumeLook.MaxWidthFor(heightMetres, ventMetres);

    /// <summary>
    /// Drift is bounded at 30 heights either way: a 2,000 m plume may drift 60 km.
    /// </summary>
    public static double MaxDrift(double heightMetres) => 30.0 * heightMetres;

    // Applies a new height to a look and keeps its shape honest: width and the stated drift
    // are scale proportions and travel with it, a width wider than MaxWidth for the new height
    // is trimmed to it, and one narrower than the floor is brought up to it. Returns whether
    // the width had to be trimmed to fit.
    public static PlumeLook WithHeight(PlumeLook look, double heightMetres, out bool trimmed)
    {
        trimmed = false;
        // A height that is zero, negative or NaN gives no ratio, so width and drift are left as
        // they were rather than divided by it.
        if (!(look.HeightMetres > 0)) return look with { HeightMetres = heightMetres };
        // Going from 2,000 m to 3,000 m gives a ratio of 1.5, so an 800 m width becomes 1,200 m.
        var ratio = heightMetres / look.HeightMetres;
        var width = look.WidthMetres * ratio;
        var fits = MaxWidth(heightMetres, look.VentWidthMetres);
        var floor = MinWidth(heightMetres);
        // Only the upper trim is reported. Being raised to the floor leaves trimmed false.
        if (width > fits) { width = fits; trimmed = true; }
        else if (width < floor) width = floor;
        var drift = Math.Clamp(look.DriftMetres * ratio, -MaxDrift(heightMetres),
            MaxDrift(heightMetres));
        return look with
        {
            HeightMetres = heightMetres,
            WidthMetres = width,
            DriftMetres = drift,
        };
    }

    // The unit a plume editor's field reads in. An explicit plume unit wins; otherwise a
    // length reads in kilometres, a time in minutes from two minutes up and in seconds below
    // that, and every other quantity in its program default.
    public static MeasureUnit Unit(MeasureQuantity quantity, double si, MeasureUnit? plumeChoice = null)
    {
        if ((plumeChoice ?? BodyStudioUnits.PlumeUnit(quantity)) is { } own) return own;
        var symbol = quantity == MeasureQuantity.Length ? LengthSymbol :
            quantity == MeasureQuantity.Time ? (Math.Abs(si) >= MinutesFromSeconds ? MinutesSymbol : SecondSymbol) : null;
        // A symbol the quantity does not list falls back to the program default.
        return (symbol is null ? null : UnitBySymbol(quantity, symbol))
            ?? MeasureUnits.UnitsFor(quantity)[MeasureUnits.DefaultIndex(quantity)];
    }

    // The kilometre a plume panel speaks its own horizontal distances in.
    public static MeasureUnit Kilometres => UnitBySymbol(MeasureQuantity.Length, LengthSymbol).Value;

    private static MeasureUnit? UnitBySymbol(MeasureQuantity quantity, string symbol)
    {
        foreach (var unit in MeasureUnits.UnitsFor(quantity))
            if (unit.Symbol == symbol) return unit;
        return null;
    }

    // The unit a chip click moves to from the one a field is SHOWING. A length toggles
    // between metres and kilometres; every other quantity climbs its own list from the
    // shown unit rather than from the program preference.
    public static MeasureUnit NextUnit(MeasureQuantity quantity, MeasureUnit shown)
    {
        if (quantity == MeasureQuantity.Length)
            return UnitBySymbol(quantity, shown.Symbol == LengthSymbol ? MetreSymbol : LengthSymbol)
                ?? shown;
        var units = MeasureUnits.UnitsFor(quantity);
        // An unlisted shown unit advances from the program preference's index instead.
        var shownIndex = BodyStudioUnits.IndexOf(quantity, shown);
        return units[MeasureUnits.NextIndex(quantity, shownIndex)];
    }

    // The chip tooltip for a chip showing a given unit: what it reads now and what a click
    // advances to, in the order the click cycles.
    public static string ChipTooltip(MeasureQuantity quantity, MeasureUnit shown)
    {
        var next = NextUnit(quantity, shown);
        var symbols = new List<string>();
        // Length lists only the two units its chip toggles between, not its whole list.
        if (quantity == MeasureQuantity.Length) { symbols.Add(MetreSymbol); symbols.Add(LengthSymbol); }
        else foreach (var unit in MeasureUnits.UnitsFor(quantity)) symbols.Add(unit.Symbol);
        return Loc.F("Unit: {0}. Click for {1} ({2}). Changes how plume fields show their values, nothing else.",
            shown.Symbol, next.Symbol, string.Join(" · ", symbols));
    }

    // Whether two plume settings say the same thing, within a relative tolerance.
    public static bool SameValue(double a, double b) =>
        a == b || Math.Abs(a - b) <= 1e-9 * Math.Max(Math.Abs(a), Math.Abs(b));

    // Rounds a looked-up model value to a spelling the chip can show.
    public static double Readable(double value)
    {
        var a = Math.Abs(value);
        if (a >= 100) return Math.Round(value);
        if (a >= 10) return Math.Round(value, 1);
        // Values under 0.01 stay unrounded, since two places would show them as zero: 1234.6 reads
        // 1235, 12.34 reads 12.3, 1.234 reads 1.23, 0.004 stays.
        if (a < MinActiveFraction) return value;
        return Math.Round(value, 2);
    }

    // A height drag's poses. ORIGIN is the look when the drag began; CURRENT is what the
    // fields already hold. Scaling from the origin rather than the current look keeps a drag
    // from compounding its own steps.
    public static PlumeLook WithHeightFrom(PlumeLook origin, PlumeLook current, double heightMetres)
    {
        // The vent comes from the current look, so a vent edited mid-drag still bounds the width.
        var look = WithHeight(origin with { VentWidthMetres = current.VentWidthMetres },
            heightMetres, out _);
        // Only height, width and drift come from the origin. Every other field keeps its current
        // value.
        return current with
        {
            HeightMetres = look.HeightMetres,
            WidthMetres = look.WidthMetres,
            DriftMetres = look.DriftMetres,
        };
    }

    // Whether a stated width is one the renderer can draw at that height, phrased for the
    // hint under the field (null when it can).
    public static string? WidthIssue(PlumeLook look, double widthMetres, Func<double, string> length)
    {
        var hi = MaxWidth(look.HeightMetres, look.VentWidthMetres);
        var lo = MinWidth(look.HeightMetres);
        // The finiteness test catches NaN, which would pass both comparisons. The 0.05% slack
        // either way lets a width within rounding of a limit pass.
        if (!double.IsFinite(widthMetres) || widthMetres > hi * 1.0005)
            return Loc.F("Fallout width: at most {0} for this height. Material thrown at 45 degrees lands four heights apart, plus the vent length.", length(hi));
        if (widthMetres < lo * 0.9995)
            return Loc.F("Fallout width: at least {0} for this height (a hundredth of it).", length(lo));
        return null;
    }

    // Whether a stated vent opening is one the renderer can draw beside this fallout width.
    public static string? VentIssue(PlumeLook look, double ventMetres, Func<double, string> length)
    {
        if (!double.IsFinite(ventMetres) || ventMetres < 0 || ventMetres > 500000)
            return Loc.F("Vent length: type 0 (a single vent) to {0}.", length(500000));
        if (look.WidthMetres > MaxWidth(look.HeightMetres, ventMetres) * 1.0005)
            return Loc.F("Vent length: this fallout width needs a vent of at least {0}. Narrow the fallout first.", length(look.WidthMetres - 4.0 * look.HeightMetres));
        return null;
    }

    // Whether a stated drift is one the renderer can place.
    public static string? DriftIssue(PlumeLook look, double driftMetres, Func<double, string> length)
    {
        // The 30 in the message repeats MaxDrift's factor and must change with it. The negated
        // test also fails NaN.
        if (!double.IsFinite(driftMetres) || !(Math.Abs(driftMetres) <= MaxDrift(look.HeightMetres) * 1.0005))
            return Loc.F("Drift: at most {0} either way ({1:0} heights).",
                length(MaxDrift(look.HeightMetres)), 30.0);
        return null;
    }

    // An arc at a new center, wrapped onto the turn.
    public static PlumeScatter MovedArc(PlumeScatter group, double center) =>
        group with { ArcCenterRad = PlumeLayout.Wrap(center) };

    // Resizes an arc by dragging one of its ends to the pointer; no end or no centre changes
    // nothing.
    public static PlumeScatter ResizedArc(PlumeScatter group, PlumeArcEnd end, double pointer)
    {
        // A group with no centre has no ends to drag.
        if (end == PlumeArcEnd.None || group.ArcCenterRad is not { } center) return group;
        var half = 0.5 * group.ArcWidthRad;
        var low = center - half;
        var high = center + half;
        // Measured from whichever bound the drag holds, so a whole-turn wrap of the pointer
        // is not read as a tiny gesture.
        if (end == PlumeArcEnd.High)
        {
            high += PlumeLayout.Wrap(pointer - high);
            // The low end stays put, and the arc keeps between MinArcWidthRad and one full turn.
            high = Math.Clamp(high, low + MinArcWidthRad, low + 2 * Math.PI);
        }
        else
        {
            low += PlumeLayout.Wrap(pointer - low);
            // Mirrors the high case: the high end stays put under the same width bounds.
            low = Math.Clamp(low, high - 2 * Math.PI, high - MinArcWidthRad);
        }
        var width = Math.Min(high - low, 2 * Math.PI);
        return group with
        {
            ArcCenterRad = PlumeLayout.Wrap(0.5 * (low + high)),
            ArcWidthRad = width,
        };
    }

    // Which of an arc's two ends a point takes hold of, or nothing when it is anywhere else.
    // Each press grabs whichever end is closest.
    public static PlumeArcEnd PickArcEnd(double center, double width, double pointer, double tolerance)
    {
        var toLow = PlumeLayout.Separation(center - 0.5 * width, pointer);
        var toHigh = PlumeLayout.Separation(center + 0.5 * width, pointer);
        // A press inside the arc but beyond tolerance of both ends grabs nothing; OnArc is the
        // test for the interior.
        if (Math.Min(toLow, toHigh) > tolerance) return PlumeArcEnd.None;
        // A tie goes to the low end, as on a zero-width arc.
        return toLow <= toHigh ? PlumeArcEnd.Low : PlumeArcEnd.High;
    }

    // Whether a point lies on an arc given its centre and width, within a tolerance.
    public static bool OnArc(double center, double width, double pointer, double tolerance) =>
        PlumeLayout.Separation(center, pointer) <= 0.5 * width + tolerance;

    // The position in the field's placed list a row shows and edits: the specification's own
    // plume entries in their order, skipping entries that never draw or carry no angle. -1
    // when the row is no specification plume, so an index the field does not hold edits
    // nothing rather than some other plume's angle.
    public static int ExactSite(BodySurfacePlumes field, IReadOnlyList<PlumeSite> sites, int index)
    {
        if (index < 0 || index >= field.Plumes.Count) return -1;
        for (int i = 0, plume = 0; plume < field.Plumes.Count && i < sites.Count; plume++)
        {
            // The walk stops at the first grouped site, so only sites ahead of every group can
            // match a specification plume.
            if (sites[i].Group != -1) return -1;
            var spec = field.Plumes[plume];
            // Hidden or unaimed plumes hold no site and do not advance i. With A drawable, B
            // hidden and C drawable, index 2 maps to site 1 and index 1 gives -1.
            if (!spec.Look.IsDrawable || !double.IsFinite(spec.AngleRad)) continue;
            if (plume == index) return i;
            i++;
        }
        return -1;
    }

    // For each resolved site, which specification plume entry owns its angle and drawable
    // look (independent plumes), or -1 when the site came from an arc's selection instead,
    // filled into a caller-owned list so the editor's targeting stays allocation-free.
    public static void ExactOwners(BodySurfacePlumes field, IReadOnlyList<PlumeSite> sites,
        List<int> owners)
    {
        // Clearing first lets a caller reuse its list. It ends holding exactly one owner per site.
        owners.Clear();
        for (int i = 0, plume = 0; i < sites.Count; i++)
        {
            if (sites[i].Group != -1)
            {
                owners.Add(-1);
                continue;
            }
            // The same skip as ExactSite, so a hidden or unaimed plume's studio index and its
            // resolved site can never disagree.
            while (plume < field.Plumes.Count &&
                (!field.Plumes[plume].Look.IsDrawable || !double.IsFinite(field.Plumes[plume].AngleRad)))
                plume++;
            // Sites left over once the specification plumes run out have no owner.
            owners.Add(plume < field.Plumes.Count ? plume : -1);
            plume++;
        }
    }

    public static int SiteCount(IReadOnlyList<PlumeSpec> plumes, IReadOnlyList<PlumeScatter> groups)
    {
        int total = plumes.Count;
        // A negative group count adds nothing.
        foreach (var group in groups) total += Math.Max(0, group.Count);
        return total;
    }

    public static int PlacedInGroup(IReadOnlyList<PlumeSite> sites, int group)
    {
        int placed = 0;
        foreach (var site in sites) if (site.Group == group) placed++;
        return placed;
    }

    // How far along its cycle an episodic site is right now: 0 at or below its quiet level,
    // rising to 1 at full intensity. A non-episodic site always reads 1, and a quiet level
    // of 1 or more always reads 0.
    public static double EpisodeShare(PlumeActivity activity, PlumeState state)
    {
        if (!activity.IsEpisodic) return 1.0;
        var quiet = Math.Clamp(activity.QuietLevel, 0.0, 1.0);
        // With quiet 0.2 and intensity 0.6, the share is 0.4 / 0.8 = 0.5.
        return quiet >= 1.0 ? 0.0 : Math.Clamp((state.Intensity - quiet) / (1.0 - quiet), 0.0, 1.0);
    }

    // Sites currently erupting, out of those the filter includes.
    public static int Erupting(IReadOnlyList<PlumeSite> sites, double simSeconds,
        Func<PlumeSite, bool> include, out int considered)
    {
        considered = 0;
        int erupting = 0;
        foreach (var site in sites)
        {
            if (!include(site)) continue;
            considered++;
            // A site counts as erupting only when strictly above its quiet level.
            if (EpisodeShare(site.Activity, site.StateAt(simSeconds)) > 0) erupting++;
        }
        return erupting;
    }

    // The mean over the included sites of each site's own intensity times its own strength,
    // sampled at the middle of each slot across the span.
    public static void SampleActivity(IReadOnlyList<PlumeSite> sites, Func<PlumeSite, bool> include,
        double start, double span, float[] samples)
    {
        // The slots accumulate with +=, so values from a previous call must go first.
        Array.Clear(samples);
        int counted = 0;
        foreach (var site in sites)
        {
            if (!include(site)) continue;
            counted++;
            for (int i = 0; i < samples.Length; i++)
            {
                // Four slots over a span of 8 from 0 sample at 1, 3, 5 and 7.
                var t = start + span * (i + 0.5) / samples.Length;
                var s = site.StateAt(t);
                // Each included site weighs the same in the mean, however strong.
                samples[i] += s.Intensity * s.Strength;
            }
        }
        // With no included site the samples stay zero rather than dividing by zero.
        if (counted == 0) return;
        for (int i = 0; i < samples.Length; i++) samples[i] /= counted;
    }

    // The next time any episodic site starts erupting after `from`, or null when none will
    // within the search window. Found by stepping at a fraction of each site's own cycle
    // length, catching the rising edge, then riding up to the peak from that edge.
    public static double? NextEruption(IReadOnlyList<PlumeSite> sites,
        Func<PlumeSite, bool> include, double from)
    {
        double? next = null;
        foreach (var site in sites)
        {
            if (!include(site)) continue;
            if (!site.Activity.IsEpisodic) continue;
            var activity = site.Activity;
            // Periods are held between 10 s and 1e7 s.
            var period = Math.Clamp(activity.PeriodSeconds, 10.0, 1e7);
            var cycle = period * Math.Max(MinActiveFraction, activity.ActiveFraction)
                * (1.0 - 0.8 * Math.Clamp(activity.Randomness, 0.0, 1.0));
            // The step always lies between period/4096 and period/256. A period of 1000 s, active
            // fraction 0.1 and no randomness gives a cycle of 100 s and a step of 3.906 s.
            var step = Math.Max(period / 4096.0, Math.Min(period / 256.0, cycle / 4.0));
            // Each site is searched at most 200 periods ahead.
            var horizon = from + 200.0 * period;
            // Later sites stop searching at the earliest result so far.
            if (next is { } caught) horizon = Math.Min(horizon, caught);
            var t = from;
            // Only a rising edge counts, so an eruption already under way at `from` is not
            // reported.
            var wasErupting = EpisodeShare(activity, site.StateAt(t)) > 0;
            while (t < horizon)
            {
                t += step;
                var erupts = EpisodeShare(activity, site.StateAt(t)) > 0;
                if (erupts && !wasErupting)
                {
                    // Rides the rise up from the first step above the floor rather than
                    // trusting one sample.
                    var peak = Peak(site, t, step);
                    // The value kept is a peak time, and a later peak does not replace an earlier
                    // one.
                    if (next is { } earlier && peak >= earlier) break;
                    next = peak;
                    break;
                }
                wasErupting = erupts;
            }
        }
        return next;
    }

    // The moment of a site's strongest intensity, found by climbing in eighth-steps from the
    // eruption's first step above the floor until the intensity stops rising.
    private static double Peak(PlumeSite site, double start, double step)
    {
        var t = start;
        var strongest = site.StateAt(t).Intensity;
        var fine = step / 8.0;
        // Climbing stops on a plateau as well as a fall, and never runs beyond 100,000
        // eighth-steps.
        for (int i = 0; i < 100000; i++)
        {
            var intensity = site.StateAt(t + fine).Intensity;
            if (intensity <= strongest) break;
            strongest = intensity;
            t += fine;
        }
        return t;
    }

    // A new unit for the Shuffle button, between 1 and 999,999: never reuses `current`, so
    // the button always visibly changes something.
    public static int Reroll(int current, ulong entropy)
    {
        // The modulus plus one keeps the result in 1 to 999,999.
        var unit = (int)(PlumeHash.Mix(entropy, (uint)current) % 999999UL) + 1;
        // A collision takes the next value, wrapping 999,999 round to 1.
        return unit == current ? (unit % 999999) + 1 : unit;
    }

    // One team's typing into a plume field. The fields fire ValueChanged on EVERY edit, typed
    // or not, and only a typed one is a change the drawn field should follow.
    public sealed class FieldTyping
    {
        // Whether the field was typed into since it was entered or last settled.
        public bool Edited { get; private set; }

        // The team reached the field; nothing is typed yet.
        public void FocusEntered() => Edited = false;

        public void Typed() => Edited = true;

        // A direct write with the field drawn (a +/- button): whatever is on screen is the
        // answer, so no half-typed draft may overwrite it.
        public void Settled() => Edited = false;

        // Whether a pending edit IS one: typed, and different from the live value.
        public bool Changes(double typed, double live) => Edited && !SameValue(typed, live);
    }
}

// An inclusive pixel extent for an art canvas.
internal readonly record struct ArtCanvas(int Width, int Height)
{
    public override string ToString() => $"{Width:N0} × {Height:N0} px";
}
