/*
 * Keeps a short, time-ordered history of a vessel's moving-part values and produces smoothed
 * display values from it. Observe stores sim snapshots in a 32-slot ring, one flat row of channel
 * values per slot, and Sample either interpolates between two stored snapshots or predicts ahead
 * from the newest, then writes the result into one pooled VesselState. GeometryFor and PoseFor
 * hand that pooled state to callers only once Sample has run at least once for the currently bound
 * vessel. Any change of vessel, blueprint, structure, catalog generation or primary body rebinds,
 * which rebuilds the channel list and discards all history.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Presentation;

/// <summary>Display-only animation clock and reserved geometry masters.
/// It derives observable channels from the current blueprint/structure,
/// resizes only across those immutable bindings, anchors at the newest sim
/// sample and amortises continuous channels over later frames.</summary>
public sealed class MovingPartPresentation
{
    /// <summary>
    /// Number of snapshot slots in the ring; once full, each new sample overwrites the oldest.
    /// </summary>
    public const int Capacity = 32;
    /// <summary>
    /// Prediction past the newest sample is capped at this many seconds, so a stalled feed freezes
    /// motion instead of running away.
    /// </summary>
    public const double MaxExtrapolationSeconds = 0.25;
    /// <summary>
    /// The per-frame catch-up speed is the newest rate times CatchUpRateFactor, but never less than
    /// CatchUpMinimumRate units per second.
    /// </summary>
    public const double CatchUpMinimumRate = 1.0;
    public const double CatchUpRateFactor = 2.0;
    /// <summary>
    /// A remaining distance at or below this is snapped to the target rather than glided.
    /// </summary>
    public const double GlideSnapGap = 1e-3;
    /// <summary>
    /// A backward jump in walk phase smaller than this is held at the shown value; a larger one is
    /// accepted as a reset.
    /// </summary>
    public const double WalkPhaseResetMetres = 1.0;
    /// <summary>
    /// Upper bound accepted by the constructor for the per-vessel channel limit.
    /// </summary>
    public const int MaximumChannels = 4096;

    private enum Kind { Deploy, Cargo, Joint, WheelSpin, WheelCompression, Wing, Gimbal, WalkPhase }

    /// <summary>
    /// Equality over both Id and Kind lets Bind de-duplicate through a HashSet, while the same part
    /// can still carry several kinds.
    /// </summary>
    private readonly record struct Channel(string Id, Kind Kind);
    private readonly int _maximumChannels;
    private Vessel? _vessel;
    private GridBlueprint? _blueprint;
    private Assembly? _structure;
    private string? _bodyId;
    private int _catalogGeneration = -1;
    /// <summary>
    /// Channel order fixes the column index i used in every flattened array below.
    /// </summary>
    private Channel[] _channels = System.Array.Empty<Channel>();
    /// <summary>
    /// Flattened [slot * channelCount + channel] history; _rates and _targets use the same layout.
    /// </summary>
    private double[] _values = System.Array.Empty<double>();
    /// <summary>
    /// Staging row filled by Observe, so a sample rejected partway never touches the stored
    /// history.
    /// </summary>
    private double[] _incoming = System.Array.Empty<double>();
    private double[] _rates = System.Array.Empty<double>();
    private double[] _targets = System.Array.Empty<double>();
    private double[] _incomingRates = System.Array.Empty<double>();
    private double[] _incomingTargets = System.Array.Empty<double>();
    /// <summary>
    /// Sample times per ring slot; _head is the newest and _count is how many slots are valid.
    /// </summary>
    private readonly double[] _times = new double[Capacity];
    /// <summary>
    /// Pooled display state that Sample writes into and GeometryFor returns; it is null while no
    /// channels are supported.
    /// </summary>
    private VesselState? _geometry;
    private VesselPoseSnapshot? _pose;
    /// <summary>
    /// JointAngle.Version of the pooled geometry when _pose was built; -1 forces a rebuild.
    /// </summary>
    private int _poseJointVersion = -1;
    private int _count, _head;
    /// <summary>
    /// _observedSinceSample lets Sample tell a repeated frame on the same snapshot apart from a
    /// frame after a fresh observation.
    /// </summary>
    private bool _supported, _sampled, _observedSinceSample;
    private double _lastSampleTime = double.NaN;
    /// <summary>
    /// Last walk phase written to the astronaut, used to suppress small backward steps.
    /// </summary>
    private double _walkShown = double.NaN;
    /// <summary>
    /// Bumped when a deploy or cargo fraction changes and on every rebind.
    /// </summary>
    public int FractionVersion { get; private set; }

    public MovingPartPresentation(int maximumChannels = 1024)
    {
        if (maximumChannels < 1 || maximumChannels > MaximumChannels)
            throw new System.ArgumentOutOfRangeException(nameof(maximumChannels));
        _maximumChannels = maximumChannels;
    }
    public int ChannelCount => _channels.Length;
    public int SampleCount => _count;
    /// <summary>
    /// Counts the value history, the staging row and the time ring at 8 bytes per double.
    /// </summary>
    public long ReservedSampleBytes => (_values.Length + _incoming.Length + _times.Length) * 8L;

    /// <summary>Appends a cloned snapshot after its frame is accepted.
    /// Rejected or fork-time samples leave the reserved history unchanged.
    /// A held packet first repeats its newest accepted values up to <paramref
    /// name="heldUntil"/>, so lossless gaps do not collapse into catch-up.</summary>
    public bool Observe(Vessel vessel, double simTime, double heldUntil = double.NaN)
    {
        System.ArgumentNullException.ThrowIfNull(vessel);
        if (!double.IsFinite(simTime)) return false;
        // A mismatched vessel is rebound here, which clears history, so the sample below becomes
        // the first one.
        if (!Matches(vessel)) Bind(vessel);
        // Samples older than the newest are dropped, which keeps _times non-decreasing from oldest
        // to head.
        if (!_supported || (_count > 0 && simTime < _times[_head])) return false;
        // Only a hold strictly between the newest time and simTime inserts a pause slot; otherwise
        // no extra slot is added.
        if (_count > 0 && double.IsFinite(heldUntil) &&
            heldUntil > _times[_head] && heldUntil < simTime) RepeatNewest(heldUntil);
        for (int i = 0; i < _channels.Length; i++)
        {
            var channel = _channels[i];
            double value = Read(vessel.State, channel);
            // One bad channel rejects the whole snapshot; deploy and cargo fractions must stay
            // within 0 to 1.
            if (!double.IsFinite(value) ||
                ((channel.Kind is Kind.Deploy or Kind.Cargo) && (value < 0 || value > 1)))
                return false;
            _incoming[i] = value;
            // Joints take the sim's own angular velocity as their rate; a missing or non-finite
            // value becomes 0.
            _incomingRates[i] = channel.Kind == Kind.Joint &&
                vessel.State.JointAngularVelocity.TryGetValue(channel.Id, out var rate) &&
                double.IsFinite(rate) ? rate : 0.0;
            // NaN marks a joint with no commanded target, which CarriedOn treats as unbounded.
            _incomingTargets[i] = channel.Kind == Kind.Joint &&
                vessel.State.JointTargetAngle.TryGetValue(channel.Id, out var target) &&
                double.IsFinite(target) ? target : double.NaN;
        }
        // Other kinds take a finite-difference rate: deploy 0.2 at t=1 then 0.4 at t=1.5 gives
        // (0.4-0.2)/0.5 = 0.4 per second.
        if (_count > 0 && simTime > _times[_head])
        {
            double gap = simTime - _times[_head];
            for (int i = 0; i < _channels.Length; i++)
            {
                // Compares against the head row, which is still the previous sample because the
                // head has not advanced yet.
                double delta = _incoming[i] - _values[_head * _channels.Length + i];
                if (_channels[i].Kind is Kind.Deploy or Kind.Cargo)
                    _incomingRates[i] = delta / gap;
                else if (_channels[i].Kind == Kind.WheelSpin)
                    _incomingRates[i] = Angles.WrapPi(delta) / gap;
                else if (_channels[i].Kind == Kind.WalkPhase)
                    _incomingRates[i] = delta / gap;
            }
        }
        // A snapshot at exactly the newest time overwrites the head slot instead of taking a new
        // one.
        bool repeatsNewest = _count > 0 && simTime == _times[_head];
        if (_count > 0 && !double.IsFinite(simTime - _times[_head])) _count = 0;
        if (!repeatsNewest)
        {
            // Starts at slot 0 on an empty ring; otherwise advances circularly, and _count stops
            // growing at Capacity.
            _head = _count == 0 ? 0 : (_head + 1) % Capacity;
            if (_count < Capacity) _count++;
        }
        _times[_head] = simTime;
        _incoming.CopyTo(_values, _head * _channels.Length);
        _incomingRates.CopyTo(_rates, _head * _channels.Length);
        _incomingTargets.CopyTo(_targets, _head * _channels.Length);
        _observedSinceSample = true;
        // The first accepted sample is shown at once; a NaN frame length makes every channel snap
        // instead of glide.
        if (!_sampled) Sample(vessel, simTime, double.NaN);
        return true;
    }

    /// <summary>Carries the newest values forward to <paramref name="time"/>
    /// with zero rates, so a held gap reads as a pause.</summary>
    private void RepeatNewest(double time)
    {
        // Advances the head like Observe, copying values and targets but clearing rates, so
        // prediction from this slot stays still.
        int from = _head * _channels.Length;
        _head = (_head + 1) % Capacity;
        if (_count < Capacity) _count++;
        int to = _head * _channels.Length;
        _times[_head] = time;
        System.Array.Copy(_values, from, _values, to, _channels.Length);
        System.Array.Clear(_rates, to, _channels.Length);
        System.Array.Copy(_targets, from, _targets, to, _channels.Length);
    }

    /// <summary>Copies the temporal neighbours into one pooled geometry
    /// object. No history object or dictionary is allocated by a frame.</summary>
    public bool Sample(Vessel vessel, double simTime, double frameSimSeconds = double.NaN)
    {
        System.ArgumentNullException.ThrowIfNull(vessel);
        if (!double.IsFinite(simTime) || !Matches(vessel) || _count == 0 ||
            _geometry is null) return false;
        // Walks back from the head until a slot at or before simTime is found, giving old and new
        // neighbours and a blend t.
        int newIndex = _head, oldIndex = newIndex;
        double t = 0.0;
        // Example: slots at 1.0 and 1.5 with simTime 1.2 give t = 0.2 / 0.5 = 0.4; a time before
        // every slot ends with both indices on the oldest and t = 0.
        if (simTime < _times[newIndex])
        {
            for (int i = 1; i < _count; i++)
            {
                oldIndex = (_head - i + Capacity) % Capacity;
                if (simTime >= _times[oldIndex])
                {
                    t = (simTime - _times[oldIndex]) / (_times[newIndex] - _times[oldIndex]);
                    break;
                }
                newIndex = oldIndex;
            }
        }
        double extrapolate = 0.0;
        // Past the newest sample, both indices pin to the head and the gap beyond it is predicted,
        // capped at MaxExtrapolationSeconds.
        if (simTime > _times[_head])
        {
            extrapolate = System.Math.Min(simTime - _times[_head], MaxExtrapolationSeconds);
            oldIndex = newIndex = _head; t = 0.0;
        }
        // Zero means snap: on the first sample or a missing or non-positive frame length there is
        // no glide.
        double frameRawSeconds = !_sampled || !double.IsFinite(frameSimSeconds) ||
            frameSimSeconds <= 0 ? 0.0 : frameSimSeconds;
        double frameSeconds = frameRawSeconds;
        if (_sampled && simTime == _lastSampleTime && !_observedSinceSample)
            frameSeconds = -1.0; // a frame cannot advance twice for one snapshot
        _lastSampleTime = simTime;
        _observedSinceSample = false;
        bool changed = false;
        for (int i = 0; i < _channels.Length; i++)
        {
            double oldValue = _values[oldIndex * _channels.Length + i];
            double newValue = _values[newIndex * _channels.Length + i];
            var channel = _channels[i];
            // Wheel spin blends along the shorter arc, so angles near +pi and -pi do not sweep the
            // long way round.
            double value = oldValue == newValue ? oldValue :
                channel.Kind == Kind.WheelSpin
                    ? Angles.WrapPi(oldValue + Angles.WrapPi(newValue - oldValue) * t)
                    : oldValue * (1 - t) + newValue * t;
            if (extrapolate > 0)
            {
                // Kinds without a case (compression, wing, gimbal) hold the newest value;
                // fractions are clamped back into 0 to 1.
                value = channel.Kind switch
                {
                    Kind.Joint => CarriedOn(newValue,
                        _rates[newIndex * _channels.Length + i],
                        _targets[newIndex * _channels.Length + i], extrapolate),
                    Kind.Deploy or Kind.Cargo =>
                        System.Math.Clamp(newValue + _rates[newIndex * _channels.Length + i] * extrapolate, 0.0, 1.0),
                    Kind.WheelSpin => Angles.WrapPi(newValue +
                        _rates[newIndex * _channels.Length + i] * extrapolate),
                    Kind.WalkPhase => newValue + _rates[newIndex * _channels.Length + i] * extrapolate,
                    _ => newValue
                };
            }
            // Walk phase is written straight to the live vessel's astronaut rather than the pooled
            // geometry, and a repeated frame leaves it alone.
            if (channel.Kind == Kind.WalkPhase)
            {
                var astronaut = vessel.State.Astronaut;
                if (astronaut is not null && frameSeconds >= 0.0)
                {
                    if (!double.IsNaN(_walkShown) && value < _walkShown &&
                        _walkShown - value < WalkPhaseResetMetres)
                        value = _walkShown;
                    _walkShown = astronaut.WalkPhaseM = value;
                }
                continue;
            }
            bool continuous = channel.Kind is Kind.Joint or Kind.Deploy or Kind.Cargo;
            // A repeated frame on the same snapshot leaves joints and fractions exactly where the
            // last frame put them.
            if (continuous && frameSeconds < 0.0) continue;
            if (continuous && frameSeconds > 0.0)
            {
                // Example: remaining 0.5 with a newest rate of 0.2/s gives max(0.4, 1.0) * 0.016 =
                // 0.016 per 16 ms frame.
                double wanted = value,
                    // Preserve displayed velocity direction but exceed it so the
                    // catch-up ends, including between equal geometry samples.
                    rate = System.Math.Max(
                        System.Math.Abs(_rates[_head * _channels.Length + i])
                            * CatchUpRateFactor, CatchUpMinimumRate) * frameSeconds,
                    remaining = wanted - Read(_geometry, channel);
                if (System.Math.Abs(remaining) > rate && System.Math.Abs(remaining) > GlideSnapGap)
                    value = Read(_geometry, channel) + System.Math.Sign(remaining) * rate;
            }
            // Unchanged values are skipped, so neither the dictionaries nor FractionVersion are
            // touched.
            if (Read(_geometry, channel) == value) continue;
            switch (channel.Kind)
            {
                case Kind.Deploy: _geometry.DeployableFraction[channel.Id] = value; changed = true; break;
                case Kind.Cargo: _geometry.CargoBayFraction[channel.Id] = value; changed = true; break;
                // Only fraction writes set changed; joint writes are tracked through
                // JointAngle.Version, which PoseFor checks.
                case Kind.Joint: _geometry.JointAngle[channel.Id] = value; break;
                case Kind.WheelSpin: _geometry.WheelSpinAngle[channel.Id] = value; break;
                case Kind.WheelCompression: _geometry.WheelCompression[channel.Id] = value; break;
                case Kind.Wing: _geometry.WingControlDeflection[channel.Id] = value; break;
                // WalkPhase never reaches here, so this case covers only the gimbal channel.
                default: _geometry.GimbalAngle = value; break;
            }
        }
        if (changed) FractionVersion++;
        _sampled = true;
        return true;
    }

    /// <summary>Prediction follows the newest snapshot's direction, but not
    /// beyond its target. Uncommanded channels are constant velocity.</summary>
    private static double CarriedOn(double newest, double rate, double target, double seconds)
    {
        // Example: newest 10, rate 2, target 11: 0.25 s gives 10.5, 1 s clamps to 11; a target
        // behind the motion holds at 10.
        double value = newest + rate * seconds;
        if (double.IsNaN(target)) return value;
        return rate >= 0.0
            ? System.Math.Min(value, System.Math.Max(target, newest))
            : System.Math.Max(value, System.Math.Min(target, newest));
    }

    /// <summary>
    /// Null until Sample has succeeded for this exact binding, so callers never see a partly filled
    /// geometry.
    /// </summary>
    internal VesselState? GeometryFor(Vessel vessel) =>
        _sampled && Matches(vessel) ? _geometry : null;

    internal VesselPoseSnapshot PoseFor(Vessel vessel)
    {
        var geometry = GeometryFor(vessel);
        // Without pooled geometry or structural links, the live vessel pose is used directly.
        if (geometry is null || vessel.Structure.Links.Count == 0)
            return VesselPoseSnapshot.For(vessel);
        // The presentation pose is rebuilt only when the displayed joint angles have changed since
        // it was cached.
        if (_pose is null || _poseJointVersion != geometry.JointAngle.Version)
        {
            _pose = VesselPoseSnapshot.ForPresentation(vessel, geometry.JointAngle);
            _poseJointVersion = geometry.JointAngle.Version;
        }
        return _pose;
    }

    /// <summary>
    /// Vessel, blueprint and structure must be the same instances; the catalog generation and body
    /// id are compared by value.
    /// </summary>
    private bool Matches(Vessel vessel) =>
        ReferenceEquals(_vessel, vessel) && ReferenceEquals(_blueprint, vessel.Blueprint) &&
        ReferenceEquals(_structure, vessel.Structure) &&
        _catalogGeneration == PartCatalog.Generation &&
        _bodyId == vessel.PrimaryBody.Id;

    private void Bind(Vessel vessel)
    {
        _vessel = vessel;
        _blueprint = vessel.Blueprint;
        _structure = vessel.Structure;
        _bodyId = vessel.PrimaryBody.Id;
        _catalogGeneration = PartCatalog.Generation;
        // Everything is reset before the channel list is built, so an early return leaves the
        // presenter unsupported and Observe rejects every sample.
        _count = _head = 0;
        _sampled = false;
        _lastSampleTime = double.NaN;
        _walkShown = double.NaN;
        _supported = false;
        _pose = null;
        _poseJointVersion = -1;
        _geometry = null;
        _channels = System.Array.Empty<Channel>();
        _values = _incoming = System.Array.Empty<double>();
        _rates = _targets = _incomingRates = _incomingTargets = System.Array.Empty<double>();
        // Bumped even when unsupported, so listeners notice the rebind.
        FractionVersion++;
        if (_blueprint is null) return;
        var channels = new System.Collections.Generic.List<Channel>();
        var unique = new System.Collections.Generic.HashSet<Channel>();
        var info = VesselBlueprintRuntimeInfo.Of(_blueprint);
        if (vessel.Kind == VesselKind.Astronaut &&
            !Add(new Channel("", Kind.WalkPhase))) return;
        if (info.HasGimballedEngines && !Add(new Channel("", Kind.Gimbal))) return;
        foreach (var deployable in info.DeployableParts)
            if (!Add(new Channel(deployable.Part.InstanceId, Kind.Deploy))) return;
        for (int i = 0; i < _blueprint.Parts.Count; i++)
            if (_blueprint.Parts[i].FairingIsCargoBay &&
                !Add(new Channel(_blueprint.Parts[i].InstanceId, Kind.Cargo))) return;
        // Revolute links are keyed by their anchor part, so a piston on the same part below reuses
        // that joint channel.
        foreach (var link in _structure.Links)
            if (link.Kind == LinkKind.Revolute &&
                !Add(new Channel(link.AnchorPartId, Kind.Joint))) return;
        for (int i = 0; i < _blueprint.Parts.Count; i++)
        {
            var variant = PartCatalog.Resolve(_blueprint.Parts[i]);
            // Models without a piston are skipped.
            if (variant?.Piston is null) continue;
            var channel = new Channel(_blueprint.Parts[i].InstanceId, Kind.Joint);
            // Pistons already registered as revolute joints are kept; only a failed Add aborts the
            // bind.
            if (unique.Contains(channel) || Add(channel)) continue;
            return;
        }
        foreach (var wheel in info.Wheels)
            if (!Add(new Channel(wheel.InstanceId, Kind.WheelSpin)) ||
                !Add(new Channel(wheel.InstanceId, Kind.WheelCompression))) return;
        foreach (var wing in info.WingParts)
            if (!Add(new Channel(wing.Part.InstanceId, Kind.Wing))) return;
        // A vessel with no channels stays unsupported and keeps no geometry.
        if (channels.Count == 0) return;
        _channels = channels.ToArray();
        _incoming = new double[_channels.Length];
        // Histories are sized Capacity rows of channelCount, allocated once per bind so that later
        // frames do not allocate.
        _values = new double[Capacity * _channels.Length];
        _incomingRates = new double[_channels.Length];
        _incomingTargets = new double[_channels.Length];
        _rates = new double[Capacity * _channels.Length];
        _targets = new double[Capacity * _channels.Length];
        _geometry = new VesselState();
        _supported = true;

        bool Add(Channel channel)
        {
            // A duplicate counts as success; only a new channel beyond _maximumChannels fails,
            // which aborts the whole bind.
            if (!unique.Add(channel)) return true;
            if (channels.Count == _maximumChannels) return false;
            channels.Add(channel);
            return true;
        }
    }

    // Missing keys read as zero.
    private static double Read(VesselState state, Channel channel) => channel.Kind switch
    {
        Kind.Deploy => state.DeployableFraction.GetValueOrDefault(channel.Id),
        Kind.Cargo => state.CargoBayFraction.GetValueOrDefault(channel.Id),
        Kind.Joint => state.JointAngle.TryGetValue(channel.Id, out var angle) ? angle : 0.0,
        Kind.WheelSpin => state.WheelSpinAngle.GetValueOrDefault(channel.Id),
        Kind.WheelCompression => state.WheelCompression.GetValueOrDefault(channel.Id),
        Kind.WalkPhase => state.Astronaut?.WalkPhaseM ?? 0.0,
        Kind.Wing => state.WingControlDeflection.GetValueOrDefault(channel.Id),
        _ => state.GimbalAngle
    };
}
