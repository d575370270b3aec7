namespace GarleZa.Core.Bodies;

/// <summary>
/// The bake-ring arithmetic: one formula, run by the editor (where the timeline
/// lives) and by the renderer (which only knows the clock). Two copies would diverge,
/// and a divergence here is not a glitch but two different clouds.
/// </summary>
public static class CloudEvolution
{
    /// <summary>The base ring.</summary>
    public const int Slots = 3;

    /// <summary>The step at which a bake begins, in fields.</summary>
    public const double OffsetSpan = 0.5;

    /// <summary>No field in this slot.</summary>
    public const long Empty = long.MinValue;

    /// <summary>
    /// Governor lower bound. Below this, smearing is a no-op and output is byte-identical
    /// to the pre-governor shader — "never slower" holds.
    /// </summary>
    public const double SmearStartCyclesPerFrame = 0.004;

    /// <summary>
    /// Governor upper bound. At and above this rate smearing is at full strength.
    /// </summary>
    public const double SmearFullCyclesPerFrame = 0.03;

    /// <summary>The style's nominal sweep, in one cycle per this many seconds.</summary>
    public static double StylePeriodSeconds(CloudCoverStyle style) => style switch
    {
        CloudCoverStyle.Clumps => 129600,
        CloudCoverStyle.Storms => 100000,
        CloudCoverStyle.Swirls => 80000,
        CloudCoverStyle.Dust => 150000,
        CloudCoverStyle.Deck => 300000,
        CloudCoverStyle.Haze => 250000,
        CloudCoverStyle.Bands => 400000,
        _ => 129600,
    };

    /// <summary>True only for generated layers with a positive, finite rate.</summary>
    public static bool Evolves(BodyCloudCover cover) =>
        !cover.UsesMap && cover.Evolution > 0 && double.IsFinite(cover.Evolution);

    /// <summary>
    /// Seconds for one cycle at this rate. Infinite if paused or the field is map-backed.
    /// </summary>
    public static double PeriodSeconds(BodyCloudCover cover) =>
        Evolves(cover) ? StylePeriodSeconds(cover.Style) / cover.Evolution : double.PositiveInfinity;

    /// <summary>
    /// The animation phase. It is <em>unbounded</em> — it grows without limit. When the period or the
    /// time is not finite, the phase is fixed at <see cref="OffsetSpan"/>.
    /// </summary>
    public static double Phase(BodyCloudCover cover, double simTime)
    {
        var period = PeriodSeconds(cover);
        // Example: Clumps at Evolution 2 has a 64800 s period, so simTime 97200 gives phase 1.5.
        // Paused or map-backed cover falls to the fixed phase 0.5, which needs fields 0 and 1.
        return double.IsFinite(period) && double.IsFinite(simTime) ? simTime / period : OffsetSpan;
    }

    /// <summary>
    /// The slot a field lives in — and therefore which fields a slot can hold at once. Three
    /// consecutive integers differ in all three, so the three fields a phase needs never collide.
    /// </summary>
    public static int SlotOf(long field) => (int)(((field % Slots) + Slots) % Slots);

    /// <summary>
    /// The range of fields the cloud needs at this phase, lowest first: from <c>floor(phase - 0.5)</c> up to
    /// <c>floor(phase) + 1</c>. That is two or three consecutive fields, which the three-slot ring is sized for.
    /// </summary>
    public static (long Lower, long Upper) FieldsNeeded(double phase)
    {
        // Phase 1.5 needs fields 1 to 2, and phase 1.2 needs fields 0 to 2. The half-field offset
        // is what makes three slots necessary.
        return ((long)Math.Floor(phase - OffsetSpan), (long)Math.Floor(phase) + 1);
    }

    /// <summary>
    /// The phase the resident fields can be profiled at — <paramref name="wanted"/> if every needed field is
    /// resident, else the latest time no later than it that a run of adjacent resident fields covers. Null if
    /// none can be. This is the rule that stops an unfinished bake showing through.
    /// </summary>
    public static double? UsablePhase(double wanted, ReadOnlySpan<long> slotFields)
    {
        var (lower, upper) = FieldsNeeded(wanted);
        if (Holds(slotFields, lower, upper)) return wanted;

        // What each held field is good for is the whole run of fields it has with its own neighbours.
        Double? best = null;
        for (var index = 0; index < slotFields.Length; index++)
        {
            var field = slotFields[index];
            if (field == Empty) continue;

            // The highest field still adjacent above this one is the one it trades with next.
            var lowest = field;
            // Despite its name, lowest climbs to the top of the adjacent held run above field. The
            // climb is bounded by Slots because the ring holds no more than that.
            while (lowest - field < Slots && Contains(slotFields, lowest + 1))
                lowest++;

            if (lowest == field) continue; // nothing above: this field is spent entirely as the lower of its pair
            if (field + OffsetSpan > wanted) continue; // not entered yet — the lower window does not start
            // BitDecrement keeps the phase just below lowest, so floor(time) + 1 equals lowest and
            // the top field stays both needed and held. Example: with fields 3 and 4 held and
            // wanted 5.2, the result is just under 4.0.
            var time = Math.Min(wanted, Math.BitDecrement((double)lowest));
            if (best is null || time > best) best = time;
        }
        return best;
    }

    /// <summary>
    /// The field the bake should produce next, or null if nothing needs baking. The lowest missing needed field
    /// comes first. Once all needed fields are resident, the field after them is baked if its slot holds
    /// something outside the needed range — that is what turns the ring over as time advances.
    /// </summary>
    public static long? NextBake(double phase, ReadOnlySpan<long> slotFields)
    {
        var (lower, upper) = FieldsNeeded(phase);
        // A slot holding some other field counts as missing, and the lowest such field is returned
        // first.
        for (var wanted = lower; wanted <= upper; wanted++)
            if (slotFields[SlotOf(wanted)] != wanted) return wanted;

        // All needed fields are resident; move on only when the target would not steal one that is still needed.
        var frontier = upper + 1;
        var slot = slotFields[SlotOf(frontier)];
        // With three needed fields, the frontier shares lower's slot, so nothing is baked. With
        // two, it shares the slot of lower - 1, which is spent. Empty also compares below lower.
        return slot != frontier && (slot < lower || slot > upper) ? frontier : null;
    }

    /// <summary>
    /// Temporal smearing strength: 0 at cyclesPerFrame ≤ 0.004, 1 at ≥ 0.03, cubic-Hermite between
    /// (smoothstep). Zero at the lower end keeps static and slow cover byte-identical; the smoothstep
    /// makes the turn-on imperceptible.
    /// </summary>
    public static double Smear(double cyclesPerFrame)
    {
        // The comparison is negated so that NaN also yields 0.
        if (!(cyclesPerFrame > SmearStartCyclesPerFrame)) return 0;
        if (cyclesPerFrame >= SmearFullCyclesPerFrame) return 1;

        var t = (cyclesPerFrame - SmearStartCyclesPerFrame) / (SmearFullCyclesPerFrame - SmearStartCyclesPerFrame);
        // Example: 0.017 gives t = 0.5 and a strength of 0.5.
        return t * t * (3 - 2 * t);
    }

    private static bool Holds(ReadOnlySpan<long> slots, long first, long last)
    {
        // Every field in the range must sit in its own slot. A stale occupant of that slot fails
        // the check.
        for (var field = first; field <= last; field++)
            if (slots[SlotOf(field)] != field) return false;
        return true;
    }

    private static bool Contains(ReadOnlySpan<long> slots, long field) => slots[SlotOf(field)] == field;
}
