namespace GarleZa.Core.Galaxy;

// One star's live plasma events. Every event is derived from the star's seed, its channel and its
// time slot alone, so the same moment always yields the same events.
public static class StarActivity
{
    public enum Kind { Prominence, Flare, Eruption }

    // Five prominence channels, two flare channels and one eruption channel, each on its own slot grid.
    private const int ProminenceChannels = 5, FlareChannels = 2;
    private const double ProminenceSlotSeconds = 70, FlareSlotSeconds = 26, EruptionSlotSeconds = 140;
    private const ulong Salt = 0x9E3779B97F4A7C15UL;

    /// <summary>
    /// Channels 0 to 4 are prominences, 5 and 6 flares, 7 the eruption; at most 24 events (8
    /// channels × 3 slots) can come back.
    /// </summary>
    public const int Channels = ProminenceChannels + FlareChannels + 1;

    // Every event still visible at `time` (it has not yet ended) or beginning within `lookahead`.
    // Each channel looks at its slot holding `time` and the slots either side. `key` summarises which
    // events were returned.
    public static int Sample(int seed, double activity, double time, double lookahead, Span<Event> output, out long key)
    {
        key = 0;
        // Returns with `key` 0 when nothing can be produced.
        if (activity <= 0 || !double.IsFinite(time) || output.IsEmpty) return 0;
        // Capping at 1 keeps occurrence chances and slot lengths in their designed range.
        activity = Math.Min(activity, 1);

        int count = 0;
        // Stops once `output` is full, so later channels (flares, then the eruption) are the ones
        // dropped.
        for (int channel = 0; channel < Channels && count < output.Length; channel++)
        {
            double slot = SlotSeconds(channel, activity);
            // Floor, not truncation, so a time of -1 s with a 70 s slot falls in slot -1.
            long index = (long)Math.Floor(time / slot);
            // Only slots index+1 and earlier are checked, so a lookahead longer than about one
            // slot still finds nothing further ahead.
            for (long slotIndex = index - 1; slotIndex <= index + 1 && count < output.Length; slotIndex++)
            {
                if (!TryEvent(seed, activity, channel, slotIndex, slot, out var e)) continue;
                if (e.Start + e.Duration < time || e.Start > time + lookahead) continue;
                output[count++] = e;
                // The same events returned in the same order always give the same key.
                key = key * 31 + channel * 1000003L + slotIndex;
            }
        }
        return count;
    }

    private static double SlotSeconds(int channel, double activity)
    {
        double baseSlot = channel < ProminenceChannels ? ProminenceSlotSeconds
            : channel < ProminenceChannels + FlareChannels ? FlareSlotSeconds
            : EruptionSlotSeconds;
        // Each channel's slot grows by 17.3% per channel index, so grid boundaries do not line up.
        // At activity 1 channel 0 is 70 s and channel 7 about 309.5 s; near zero activity every
        // slot is about 2.86 times longer.
        return baseSlot * (1 + 0.173 * channel) / (0.35 + 0.65 * activity);
    }

    // Whether (and what) this star produces in one slot: a SplitMix64 stream keyed by the star, its
    // channel, and its slot index, in a fixed draw order so the same event comes out every time. Quieter
    // stars leave more slots empty.
    private static bool TryEvent(int seed, double activity, int channel, long slotIndex, double slot, out Event e)
    {
        ulong state = GenMath.SplitMix((ulong)seed * Salt ^ (ulong)channel * 0xBF58476D1CE4E5B9UL ^ (ulong)(slotIndex * -7723592293110705685L));
        // The top 53 bits are scaled into [0, 1).
        double Next() { state = GenMath.SplitMix(state + Salt); return (state >> 11) * (1.0 / 9007199254740992.0); }

        Kind kind;
        double occurrence;
        // Prominences never occur below activity 0.05 and hit the 0.95 cap from about activity
        // 0.77. At activity 0.5: prominence 0.65, flare about 0.38, eruption 0.15.
        if (channel < ProminenceChannels) { kind = Kind.Prominence; occurrence = activity < 0.05 ? 0 : Math.Min(0.95, 0.1 + 1.1 * activity); }
        else if (channel < ProminenceChannels + FlareChannels) { kind = Kind.Flare; occurrence = Math.Pow(activity, 1.4); }
        else { kind = Kind.Eruption; occurrence = 0.6 * activity * activity; }
        // An empty slot uses only this one draw.
        if (Next() >= occurrence) { e = default; return false; }

        double angle = Next() * (2 * Math.PI);
        double start = slotIndex * slot;
        switch (kind)
        {
            case Kind.Prominence:
            {
                // Starting in the first 20% of the slot and lasting 0.75 to 1.2 slots, a
                // prominence can run into the next slot, which is why Sample also checks the slot
                // before the current one.
                double lifetime = slot * (0.75 + 0.45 * Next());
                // The product of two draws skews the height towards its low end of 0.06 to 0.16.
                e = new Event(kind, angle, start + slot * 0.2 * Next(), lifetime,
                    HalfWidth: 0.05 + 0.08 * Next(),
                    Height: 0.04 + 0.1 * Next() * Next() + 0.02,
                    Strength: 0.6 + 0.4 * Next(),
                    DiscRadius: 0);
                break;
            }
            case Kind.Flare:
            {
                double duration = 5 + 9 * Next();
                // Flare and eruption slots are at least about 48 s and 309 s, longer than the 14 s
                // and 40 s maximum durations, so these events always end inside their slot.
                e = new Event(kind, angle, start + (slot - duration) * Next(), duration,
                    HalfWidth: 0.04 + 0.06 * Next(),
                    Height: 0,
                    Strength: 0.5 + 0.5 * Next(),
                    DiscRadius: Math.Sqrt(Next()) * 0.97);
                break;
            }
            default:
            {
                double duration = 22 + 18 * Next();
                e = new Event(kind, angle, start + (slot - duration) * Next(), duration,
                    HalfWidth: 0.08 + 0.1 * Next(), Height: 0.9 + 0.8 * Next(), Strength: 0.6 + 0.4 * Next(), DiscRadius: 0);
                break;
            }
        }
        // These three are drawn last, so any draw added above changes them too.
        e = e with
        {
            Variant = Next(),
            Skew = Next() * 2 - 1,
            Lean = Next() * 2 - 1
        };
        return true;
    }

    public readonly record struct Event(Kind Kind, double AngleRad, double Start, double Duration,
        double HalfWidth, double Height, double Strength, double DiscRadius,
        double Variant = 0, double Skew = 0, double Lean = 0);
}
