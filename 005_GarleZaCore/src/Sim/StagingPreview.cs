using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// What a rocket is worth at each stage of its flight, computed entirely in advance.
/// </summary>
/// <remarks>
/// Each stage is applied to the set of parts still attached: launch escapes and
/// jettisoned fairing cohorts come off, separators drop what
/// <see cref="StagePlan.DroppedSetForSeparator"/> names, engines are switched on
/// or off, and piston heads are released. What remains is then cut down to the
/// piece holding the flight-control part and weighed.
/// </remarks>
public static class StagingPreview
{
    /// <summary>
    /// One stage, measured.
    /// </summary>
    /// <param name="Mass">Mass of the parts still assembled after the stage.</param>
    /// <param name="ThrustVacuum">Thrust of the enabled engines in vacuum.</param>
    /// <param name="ThrustSeaLevel">Thrust of the enabled engines at sea level.</param>
    /// <param name="ThrustAirBreathing">Thrust of the enabled air-breathing engines.</param>
    /// <param name="SasCalibration">The calibration in force once the stage has run.</param>
    /// <param name="PartCount">Parts still assembled after the stage.</param>
    public readonly record struct Outcome(
        double Mass,
        double ThrustVacuum,
        double ThrustSeaLevel,
        double ThrustAirBreathing,
        double SasCalibration,
        int PartCount)
    {
        /// <summary>The thrust triple as one value.</summary>
        public IgnitionThrust.Rating Thrust => new IgnitionThrust.Rating(ThrustVacuum, ThrustSeaLevel, ThrustAirBreathing);
    }

    /// <summary>
    /// Measures the blueprint after each of the given stages.
    /// </summary>
    /// <returns>
    /// One outcome per stage, or <c>null</c> when the token fires first.
    /// </returns>
    public static Outcome[] Compute(
        GridBlueprint blueprint,
        IReadOnlyList<StageSpec> stages,
        CancellationToken cancel = default) =>
        Compute(blueprint, stages, cancel, Memos.Get(blueprint));

    /// <summary>
    /// The body of <see cref="Compute"/>, with the memo handed in.
    /// </summary>
    internal static Outcome[]? Compute(
        GridBlueprint blueprint, IReadOnlyList<StageSpec> stages,
        CancellationToken cancel, Memo? memo)
    {
        // The stage list to run comes only from the argument, so the blueprint's own stages are
        // dropped here.
        var own = PistonLayout.LaunchVehicle(blueprint);

        var launch = own.With(decals: Array.Empty<Decal>(),
            stages: Array.Empty<StageSpec>());
        // The bit index follows this blueprint's part order, and keys stay valid only while the
        // blueprint is unchanged.
        KeyBuilder? keys = memo is null ? null : new KeyBuilder(launch);

        var partIds = new HashSet<string>();
        var engines = new HashSet<string>();
        foreach (var part in launch.Parts)
        {
            partIds.Add(part.InstanceId);
            var def = PartCatalog.Resolve(part);
            // Launch-escape engines never enter the enabled set, so the remainder is always
            // measured with them switched off.
            if (def?.Engine is not null && def.LaunchEscape is null
                && part.EngineEnabled)
                engines.Add(part.InstanceId);
        }
        // Carried from stage to stage until a stage sets its own calibration.
        double calibration = SasCalibrationAngle.Normalize(launch.SasCalibration);

        var outcomes = new Outcome[stages.Count];
        var separators = new List<string>();
        var boundHeads = new List<string>();
        for (int i = 0; i < stages.Count; i++)
        {
            // A cancelled request never reads its result, so stop measuring.
            if (cancel.IsCancellationRequested)
                return null;
            var stage = stages[i];
            if (stage.SasCalibration is { } reboosted)
                calibration = SasCalibrationAngle.Normalize(reboosted);
            bool removed = false;
            bool bombStaged = false;
            // Both lists are reused across stages and hold only the current stage's work.
            separators.Clear();
            boundHeads.Clear();
            foreach (string partId in stage.PartIds)
            {
                // A part already gone does nothing when staged.
                if (!partIds.Contains(partId)) continue;
                var part = launch.ByInstanceId(partId);
                var def = part is null ? null : PartCatalog.Resolve(part);
                if (part is null || def is null) continue;
                StagedAction actionOntoPart = stage.ActionFor(partId);
                // Only these three actions do anything, and winches are ignored whatever the
                // action.
                if (actionOntoPart is not (StagedAction.Toggle or StagedAction.ForceOn
                    or StagedAction.ForceOff)
                    || def.Winch is not null)
                    continue;
                // Flight termination empties the vehicle and ends this stage. Every later stage
                // then finds no live part and measures zero.
                if (def.FlightTermination is not null)
                {
                    partIds.Clear();
                    break;
                }
                if (def.LaunchEscape is not null)
                {
                    // Removed directly. The pod-side cut afterwards drops whatever it held up.
                    removed |= partIds.Remove(partId);
                    continue;
                }
                if (def.ActsAsSeparator)
                {
                    // Separators are resolved after the piston heads are released, so their
                    // dropped sets see the released bonds.
                    separators.Add(partId);
                    continue;
                }
                if (def.Category == PartCategory.Bomb)
                {
                    // A bomb only empties the vehicle if it is still attached after this stage's
                    // separations.
                    bombStaged = true;
                    continue;
                }
                if (def.Piston is not null)
                {
                    // Only a head that detaches and is not yet released is queued.
                    if (part.PistonDetach != PistonDetachMode.Off
                        && !part.PistonHeadReleased)
                        boundHeads.Add(partId);
                    continue;
                }
                if (def.Category is PartCategory.Propulsion)
                {
                    // ForceOff, or Toggle of a running engine, switches it off. ForceOn, or Toggle
                    // of an idle one, switches it on.
                    if (actionOntoPart is StagedAction.ForceOff
                        || actionOntoPart is StagedAction.Toggle && engines.Contains(partId))
                        engines.Remove(partId);
                    else
                        engines.Add(partId);
                    continue;
                }
                if (def.Category is PartCategory.Fairing)
                {
                    // Cargo bays are never jettisoned, and ForceOff leaves a fairing in place.
                    // Toggle and ForceOn both drop the whole cohort.
                    if (!part.FairingIsCargoBay
                        && actionOntoPart is not StagedAction.ForceOff)
                    {
                        var walk = FairingJettisonResolver.WalkFairingCohort(launch, partId);
                        foreach (string walked in walk)
                            removed |= partIds.Remove(walked);
                    }
                    continue;
                }
            }
            /* Released heads change the bonds, so the partition runs on the
               blueprint with the heads already let go. */
            if (boundHeads.Count > 0 && partIds.Count > 0)
            {
                // The new blueprint stays in use for every later stage. Memo keys name only part
                // sets and not released heads, so the memo is bypassed for the rest of the sweep.
                launch = PistonLayout.WithReleasedHeads(launch, boundHeads);
                keys = null;
                // Cut at once, on the released bonds, before separators choose what they drop.
                KeepPodSide(launch, partIds,
                    VesselPartitioner.MechanicalPair, compiled: false);
            }
            foreach (string sep in separators)
            {
                // Skips a separator that an earlier one in this stage already dropped.
                if (!partIds.Contains(sep)) continue;
                foreach (var dropped in StagePlan.DroppedSetForSeparator(launch, partIds, sep))
                    removed |= partIds.Remove(dropped);
            }
            // The cut runs only when something came off and something remains.
            if (removed && partIds.Count > 0)
                KeepPodSideMemo(launch, partIds, memo, keys);
            if (bombStaged && StillCarriesStagedBomb(launch, partIds, stage))
                partIds.Clear();
            // The engine set may still name parts that are gone. Measurement and keys only look at
            // live parts.
            outcomes[i] = MeasureMemo(launch, partIds, engines, calibration, memo, keys);
        }
        return outcomes;
    }

    /// <summary>
    /// A keep reached through the memo: keyed by the live part set alone.
    /// </summary>
    private static void KeepPodSideMemo(
        GridBlueprint own, HashSet<string> live, Memo? memo, KeyBuilder? keys)
    {
        // Without a memo, or once keys are disabled, the cut runs directly.
        if (memo is null || keys is null)
        {
            KeepPodSide(own, live, static (_, _, _, _, _, _, _) => true, compiled: true);
            return;
        }
        // The key is taken before the cut, because the cut changes the live set in place.
        var key = new PartsKey(keys.Bits(live), Array.Empty<ulong>());
        if (memo.TryPodSide(in key, out var kept))
        {
            // On a hit, the live set is rebuilt from the stored bits.
            keys.Restrict(live, kept);
            return;
        }
        KeepPodSide(own, live, static (_, _, _, _, _, _, _) => true, compiled: true);
        memo.AddPodSide(in key, keys.Bits(live));
    }

    /// <summary>
    /// A measurement reached through the memo: keyed by the live part set and
    /// the enabled engines among it.
    /// </summary>
    private static Outcome MeasureMemo(
        GridBlueprint own, HashSet<string> live, HashSet<string> enabled,
        double calibration, Memo? memo, KeyBuilder? keys)
    {
        // An empty vehicle goes straight to the zero outcome without touching the memo.
        if (memo is null || keys is null || live.Count == 0)
            return Measure(own, live, enabled, calibration);
        // Enabled engines are limited to live parts, so engines that are already gone do not split
        // otherwise equal keys.
        var key = new PartsKey(keys.Bits(live), keys.Bits(enabled, live));
        if (!memo.TryMeasure(in key, out var raw))
        {
            var blueprint = Remaining(own, live, enabled);
            raw = (GridBlueprintPhysics.Of(blueprint).TotalMass,
                IgnitionThrust.Of(blueprint));
            memo.AddMeasure(in key, raw);
        }
        // Calibration and part count are not cached, because stages with the same parts can differ
        // in calibration.
        var (mass, thrust) = raw;
        return new Outcome(mass, thrust.Vacuum, thrust.SeaLevel, thrust.AirBreathing,
            calibration, live.Count);
    }

    /// <summary>
    /// Whether any part of this stage that is still attached is a bomb.
    /// </summary>
    private static bool StillCarriesStagedBomb(
        GridBlueprint own, HashSet<string> live, StageSpec stage)
    {
        foreach (var partId in stage.PartIds)
        {
            if (!live.Contains(partId)) continue;
            var part = own.ByInstanceId(partId);
            if (part is null) continue;
            if (PartCatalog.Resolve(part)?.Category != PartCategory.Bomb)
                continue;
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // The parts still on the vehicle.
    // ------------------------------------------------------------------

    /// <summary>
    /// What remains of the vehicle: its live parts with their engine
    /// enablements, staging switched off.
    /// </summary>
    private static GridBlueprint Remaining(
        GridBlueprint own, HashSet<string> live, HashSet<string>? enabled)
    {
        var parts = new List<GridPart>(live.Count);
        foreach (var part in own.Parts)
        {
            if (!live.Contains(part.InstanceId)) continue;
            // A null enabled set keeps each part's enablement as it stands, which is how the
            // partition probe uses it.
            if (enabled is null)
            {
                parts.Add(part);
                continue;
            }
            // Only a part whose enablement changes is cloned.
            bool on = enabled.Contains(part.InstanceId);
            parts.Add(part.EngineEnabled == on
                ? part
                : new GridPart(part) { EngineEnabled = on });
        }
        return own.With(parts: parts, stages: Array.Empty<StageSpec>());
    }

    // ------------------------------------------------------------------
    // The surviving piece is the one holding the flight-control part.
    // ------------------------------------------------------------------

    /// <summary>
    /// Cuts the live set down to the piece holding the vehicle's flight-control
    /// part; failing that, the first piece holding a command part; failing that,
    /// the largest piece.
    /// </summary>
    private static void KeepPodSide(
        GridBlueprint own, HashSet<string> live, VesselPartitioner.FaceBondPredicate bonds,
        bool compiled)
    {
        var probe = Remaining(own, live, null);
        var pieces = compiled
            ? StructurePartition.Partition(probe, bonds)
            : VesselPartitioner.Partition(probe, bonds);
        // With a single piece, or none, the live set stays as it is.
        if (pieces.Count <= 1) return;

        HashSet<string>? pod = null;
        // The control part is looked up on the full blueprint. If it is no longer live, no piece
        // holds it and the search falls through to command parts.
        string? controlPartId = VesselBlueprintRuntimeInfo.Of(own).ControlPartId;
        if (controlPartId is not null)
            foreach (var piece in pieces)
                if (piece.Contains(controlPartId)) pod = piece;

        // The first piece in partition order that holds a command part wins.
        foreach (var piece in pieces)
        {
            if (pod is not null) break;
            foreach (var id in piece)
            {
                var part = own.ByInstanceId(id);
                if (part is null) continue;
                if (PartCatalog.Resolve(part)?.Category == PartCategory.Command)
                {
                    pod = piece;
                    break;
                }
            }
            if (pod is not null) break;
        }
        // The largest piece is kept last, and ties go to the earlier piece.
        if (pod is null)
            foreach (var piece in pieces)
                if (pod is null || piece.Count > pod.Count) pod = piece;

        // The pod is set here, since at least two pieces exist.
        live.IntersectWith(pod!);
    }

    /// <summary>
    /// Thrust and mass of the remainder.
    /// </summary>
    private static Outcome Measure(
        GridBlueprint own, HashSet<string> live, HashSet<string> enabled, double calibration)
    {
        // Nothing left flying is zero thrust and zero mass.
        if (live.Count == 0)
            return new Outcome(0, 0, 0, 0, calibration, 0);
        var blueprint = Remaining(own, live, enabled);
        var thrust = IgnitionThrust.Of(blueprint);
        return new Outcome(
            GridBlueprintPhysics.Of(blueprint).TotalMass,
            thrust.Vacuum, thrust.SeaLevel, thrust.AirBreathing,
            calibration, live.Count);
    }

    /// <summary>
    /// One memo per blueprint.
    /// </summary>
    private static readonly BlueprintMemo<Memo> Memos = new(static _ => new Memo());

    /// <summary>
    /// The stage measurements and pod-side keeps of one blueprint, keyed by
    /// part sets. Each table is cleared once it reaches its cap.
    /// </summary>
    internal sealed class Memo
    {
        /// <summary>
        /// At the cap a table is cleared wholesale, with no per-entry eviction.
        /// </summary>
        private const int MaxEntries = 4096;

        public bool TryMeasure(in PartsKey key, out (double Mass, IgnitionThrust.Rating Thrust) value)
        {
            // One lock guards both tables.
            lock (_gate) return _measures.TryGetValue(key, out value);
        }

        public void AddMeasure(in PartsKey key, (double Mass, IgnitionThrust.Rating Thrust) value)
        {
            lock (_gate)
            {
                if (_measures.Count >= MaxEntries)
                    _measures.Clear();
                _measures[key] = value;
            }
        }
        public bool TryPodSide(in PartsKey key, out ulong[] kept)
        {
            lock (_gate) return _podSides.TryGetValue(key, out kept!);
        }

        public void AddPodSide(in PartsKey key, ulong[] kept)
        {
            lock (_gate)
            {
                if (_podSides.Count >= MaxEntries)
                    _podSides.Clear();
                _podSides[key] = kept;
            }
        }
        private readonly object _gate = new();
        private readonly Dictionary<PartsKey, (double, IgnitionThrust.Rating)> _measures = new();
        private readonly Dictionary<PartsKey, ulong[]> _podSides = new();
    }

    internal readonly struct PartsKey : IEquatable<PartsKey>
    {
        private readonly ulong[] _live;
        private readonly ulong[] _enabled;
        /// <summary>
        /// The hash is computed once. The key holds the arrays it was given, so they must not
        /// change afterwards.
        /// </summary>
        private readonly int _hash;

        public PartsKey(ulong[] live, ulong[] enabled)
        {
            _live = live;
            _enabled = enabled;
            var code = new HashCode();
            foreach (var w in live) code.Add(w);
            foreach (var w in enabled) code.Add(w);
            _hash = code.ToHashCode();
        }

        /// <summary>
        /// The stored hashes are compared first, which rejects most unequal keys before the arrays
        /// are compared.
        /// </summary>
        public bool Equals(PartsKey other) =>
            _hash == other._hash && _live.AsSpan().SequenceEqual(other._live)
            && _enabled.AsSpan().SequenceEqual(other._enabled);

        public override bool Equals(object? obj) => obj is PartsKey k && Equals(k);

        public override int GetHashCode() => _hash;
    }

    /// <summary>
    /// One sweep's part index and bit vectors: built once, turning each key
    /// from a hash over the strings into one shift per part the set names.
    /// </summary>
    private sealed class KeyBuilder
    {
        private readonly GridBlueprint _own;
        private readonly int _words;
        private readonly Dictionary<string, int> _index = new();

        public KeyBuilder(GridBlueprint own)
        {
            _own = own;
            for (int i = 0; i < own.Parts.Count; i++)
                _index.TryAdd(own.Parts[i].InstanceId, i);
            // Rounds up to whole words. For example, 130 parts need (130 + 63) / 64 = 3 words.
            _words = (own.Parts.Count + 63) / 64;
        }

        public ulong[] Bits(HashSet<string> ids, HashSet<string>? within = null)
        {
            var bits = new ulong[_words];
            foreach (var id in ids)
            {
                if (within is not null && !within.Contains(id)) continue;
                if (_index.TryGetValue(id, out int i))
                    bits[i >> 6] |= 1UL << (i & 63);
            }
            return bits;
        }

        public void Restrict(HashSet<string> live, ulong[] kept)
        {
            // The live set is rebuilt from scratch in part order.
            live.Clear();
            for (int i = 0; i < _own.Parts.Count; i++)
                if ((kept[i >> 6] & (1UL << (i & 63))) != 0)
                    live.Add(_own.Parts[i].InstanceId);
        }
    }
}
