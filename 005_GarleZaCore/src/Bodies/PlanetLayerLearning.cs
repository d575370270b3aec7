using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// What the candidate pass has learned about each body's own cost, so a question that
/// cannot be settled from geometry alone (at what resolution does a given body lose the
/// beat) is settled by whether that body's last candidates actually met the beat.
/// </summary>
/// <remarks>
/// A static table is tuned to whichever machine's measurements it was tuned on, and the
/// cost it answers for is set by what a body puts under the feature rather than by the
/// feature alone. Accumulated per body, frames split by the scale they drew: a body's own
/// candidate frames tend to run at one scale, so each band is an A/B of that body rather
/// than of two bodies.
/// </remarks>
public sealed class PlanetLayerLearning
{
    /// <summary>
    /// Reports a slot needs before its numbers are trusted.
    /// </summary>
    public const int MinSamples = 4;
    /// <summary>
    /// EMA weight on a new sample, so a body whose composition changes underfoot is relearned
    /// rather than held by its old history.
    /// </summary>
    public const double Gain = 0.25;

    /// <summary>A full band answers <see cref="Verdict.OnTime"/> inside this factor of the interval.</summary>
    public const double LateFrameRatio = 1.08;
    /// <summary>A late frame's GPU share that means the layer's own draw is what ran long.</summary>
    public const double GpuBoundShare = 0.8;

    /// <summary>A late frame's GPU share at which a step is called too heavy for its band to prove.</summary>
    public const double HeavyGpuShare = 1.2;

    /// <summary>How much faster a candidate must run than the full band not to be called no gain.</summary>
    public const double RequiredGainMs = 0.5;

    /// <summary>The number of body and band pairs learned so far.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Records one retired candidate frame against the body whose pass it was.
    /// </summary>
    /// <param name="pixelsPerMetre">The scale the candidate supplied; anything without a
    /// positive finite scale is not attributable to a band and is dropped.</param>
    public void Record(string bodyId, double pixelsPerMetre, bool reduced, double frameMs, double gpuMs)
    {
        // Zero, negative or non-finite timings are dropped rather than pulling the averages.
        if (frameMs <= 0.0 || gpuMs <= 0.0 || !double.IsFinite(frameMs) || !double.IsFinite(gpuMs))
            return;
        int octave = OctaveOf(pixelsPerMetre);
        // int.MinValue is the value OctaveOf returns for an unusable scale.
        if (octave == int.MinValue)
            return;

        var key = (bodyId, octave);
        // Entry and Slot are structs, so the value fetched here is a copy.
        if (!_entries.TryGetValue(key, out var entry))
            entry = new Entry();

        if (reduced)
            entry.Reduced.Add(frameMs, gpuMs);
        else
            entry.Full.Add(frameMs, gpuMs);

        // Writing the copy back is what keeps the update. Without it, the changes would be lost.
        _entries[key] = entry;
    }

    /// <summary>What the numbers accumulated at this scale last say about whether the body's
    /// pass can reach the beat.</summary>
    public Verdict Advice(string bodyId, double pixelsPerMetre, double intervalMs)
    {
        if (!(intervalMs > 0.0))
            return Verdict.Unknown;
        int octave = OctaveOf(pixelsPerMetre);
        if (octave == int.MinValue || !_entries.TryGetValue((bodyId, octave), out var entry))
            return Verdict.Unknown;
        // Until the full slot has MinSamples reports there is no verdict, whatever the reduced
        // slot holds.
        if (!entry.Full.Known)
            return Verdict.Unknown;

        // Either the frame came within 8% of the interval, or it ran late while the GPU used under
        // 80% of it. At 16.7 ms that means a frame up to about 18.0 ms or GPU time up to about
        // 13.4 ms.
        if (entry.Full.FrameMs <= intervalMs * LateFrameRatio || entry.Full.GpuMs <= intervalMs * GpuBoundShare)
            return Verdict.OnTime;

        // A reduced step that is not clearly faster than the full one buys nothing.
        if (entry.Reduced.Known && entry.Reduced.FrameMs > entry.Full.FrameMs - RequiredGainMs)
            return Verdict.NoGain;

        // At a 16.7 ms interval, GPU time of about 20 ms or more counts as heavy.
        return entry.Full.GpuMs >= intervalMs * HeavyGpuShare ? Verdict.ReducedHeavy : Verdict.Reduced;
    }

    /// <summary>Forgets everything learned.</summary>
    public void Clear() => _entries.Clear();

    public enum Verdict
    {
        /// <summary>Nothing has been learned at this scale, or not yet enough of it.</summary>
        Unknown,
        /// <summary>The full layer already meets the beat at this scale.</summary>
        OnTime,
        /// <summary>The reduced candidate was no faster than the full layer, so reducing buys nothing.</summary>
        NoGain,
        /// <summary>The layer still straggles and is the frame's main consumer when it does.</summary>
        Reduced,
        /// <summary>The layer still straggles, and its GPU time reaches <see cref="HeavyGpuShare"/>
        /// of the interval.</summary>
        ReducedHeavy,
        /// <summary>A trial forced while the frame has little headroom; nothing in this version
        /// advises it.</summary>
        ForceTrialLowHeadroom
    }

    /// <summary>
    /// Keyed by body and band. Scales from 2 to just under 4 px per metre share octave 1, and 0.3
    /// px per metre falls in octave -2.
    /// </summary>
    private readonly Dictionary<(string BodyId, int Octave), Entry> _entries = new();

    /// <summary>Two scales share a band when they fall within the same power of two.</summary>
    public static int OctaveOf(double pixelsPerMetre)
        => pixelsPerMetre > 0.0 && double.IsFinite(pixelsPerMetre)
            ? (int)Math.Floor(Math.Log2(pixelsPerMetre))
            : int.MinValue;

    private struct Slot
    {
        public double FrameMs;
        public double GpuMs;
        public int Count;

        public void Add(double frameMs, double gpuMs)
        {
            // The first report seeds the slot; later ones move it towards themselves by Gain.
            if (Count == 0)
            {
                FrameMs = frameMs;
                GpuMs = gpuMs;
            }
            else
            {
                // With Gain 0.25, a slot at 20 ms that receives 24 ms moves to 21 ms.
                FrameMs += (frameMs - FrameMs) * Gain;
                GpuMs += (gpuMs - GpuMs) * Gain;
            }
            // Count saturates rather than wrapping negative.
            if (Count < int.MaxValue)
                Count++;
        }

        /// <summary>
        /// The first three reports already shape the averages, but they are not acted on.
        /// </summary>
        public readonly bool Known => Count >= MinSamples;
    }

    private struct Entry
    {
        public Slot Full;
        public Slot Reduced;
    }
}
