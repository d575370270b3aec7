/*
 * Plays the engine loops of other nearby vessels and queued destruction one-shots through a fixed
 * pool of three Godot players, delaying each sound change by its travel time. Each Update reads
 * the listener's air density and thrust and updates the explosion bus gains. If sound carries, it
 * then fires due one-shots and runs scan, track advance, voice assignment and voice easing, in
 * that order, each step reading what the previous one wrote. A table of up to six tracked vessels
 * keeps live and heard firing state across frames, while voices keep their vessel between frames.
 * Silence and StopAllVoices reset everything at once; Pause and Resume only toggle stream pausing.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

// Distant vessel audio: candidates by proximity, slot assignment with held
// tracks across scans, pitch/gain from range and closing speed.
// Pooled voices only — never one player per source.
public partial class WorldSoundAudio : Node
{
    private const string EngineLoopAsset = "res://audio/engine_loop.mp3";

    // Kept low so a distant ship does not out-shout the listener's own engine.
    private const double MaxVolume = 0.55;
    /// <summary>
    /// Six vessels can keep tracking state while only three are audible at once.
    /// </summary>
    private const int VoiceCount = 3;
    private const int MaxTracked = VoiceCount * 2;
    /// <summary>
    /// Once the queue is full, EnqueueDistantExplosion drops new explosions; queued ones are kept.
    /// </summary>
    private const int MaxPendingOneShots = 24;
    /// <summary>
    /// Used as blend = step / seconds, so a 1/60 s frame moves gain about 0.067 of the way to its
    /// target and pitch about 0.056.
    /// </summary>
    private const double GainSmoothingSeconds = 0.25;
    private const double PitchSmoothingSeconds = 0.3;
    // PitchScale is only written when the change exceeds this.
    private const float PitchWriteEpsilon = 0.005f;
    /// <summary>
    /// With the quietest voice at target gain 0.2, a candidate needs more than 0.3 to take its
    /// slot.
    /// </summary>
    private const double VoiceStealFactor = 1.5;

    /// <summary>
    /// Live entries are 0 to _trackedCount - 1; slots past that are reset to default.
    /// </summary>
    private readonly Tracked[] _tracked = new Tracked[MaxTracked];
    private int _trackedCount;
    /// <summary>
    /// Cached so EnqueueDistantExplosion, which takes no density, uses the value from the last
    /// Update; after Silence it is 0.0 until the next Update.
    /// </summary>
    private double _listenerDensity;
    /// <summary>
    /// Base time for every one-shot and edge deadline.
    /// </summary>
    private double _simTime;
    private readonly List<PendingOneShot> _pendingOneShots = new();
    private readonly Voice[] _voices = new Voice[VoiceCount];
    private double _explosionGain = 1.0;
    private double _dryExplosionGain = 1.0;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node.
    /// </summary>
    public static WorldSoundAudio? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        for (var i = 0; i < VoiceCount; i++)
        {
            var player = new AudioStreamPlayer
            {
                Name = $"DistantEngine{i}",
                Bus = WorldAudioBus.DistantLoopName(i),
                Autoplay = false,
                VolumeDb = -80f,
            };
            // Every player loads the same loop stream; players differ only in bus and name.
            player.Stream = AudioResourceLoader.Load(EngineLoopAsset, true);
            AddChild(player);
            // Voice index matches the bus index, which AdvanceVoices relies on when it sets each
            // loop cutoff by i.
            _voices[i] = new Voice { Player = player };
        }
    }

    public override void _ExitTree()
    {
        // Silence also puts the explosion bus gains back to 1.0, so none are left lowered after
        // removal.
        Silence();
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }

    /// <summary>
    /// Called once per frame; EnqueueDistantExplosion depends on the density and time this stores.
    /// </summary>
    public void Update(WorldState world, Vessel listener, double wallDelta)
    {
        // Pending-edge deadlines are world time and must not happen to be
        // exactly 0.0 just because the density gate blocked this frame's scan.
        _simTime = world.SimTime;

        var listenerBody = listener.PrimaryBody;
        var listenerAtmosphere = listenerBody.Atmosphere;
        // A body without an atmosphere gives zero density, and the Propagates gate below decides
        // what that means.
        _listenerDensity = listenerAtmosphere is null
            ? 0.0
            : listenerAtmosphere.DensityAtAltitude(listenerBody.AtmosphereAltitudeAt(listener.State.Position));

        // The listener's own thrust drives the distant explosion gain, and a
        // second, dry gain for the own ship.
        var listenerThrusting = listener.Sleeping
            ? 0.0
            : VesselFuel.CurrentThrust(listener, AmbientAir.At(listenerBody, listener.State.Position));
        // Both gains advance from their previous values before the propagation gate, so they keep
        // easing even while nothing else is heard.
        _explosionGain = DistantExplosionMix.Advance(_explosionGain, listenerThrusting, wallDelta, false);
        _dryExplosionGain = DistantExplosionMix.Advance(
            _dryExplosionGain, listenerThrusting, wallDelta, withoutFuel: true);
        WorldAudioBus.SetDistantExplosionGain(_explosionGain, _dryExplosionGain);

        // Queued explosions are dropped here, not deferred. Tracks are cleared too, so vessels
        // that come back into hearing enter as new tracks with Heard taken straight from their
        // firing state.
        if (!WorldSoundPropagation.Propagates(_listenerDensity))
        {
            // Vacuum / trace atmosphere carries nothing.
            if (_pendingOneShots.Count > 0)
                _pendingOneShots.Clear();
            ClearTracked();
            StopAllVoices();
            return;
        }

        // Runs before the scan, so one-shots whose deadline is this frame's time play this frame.
        DrainPendingOneShots();

        var engineRange = WorldSoundPropagation.AudibleRangeMetres(22000.0, _listenerDensity);
        // Each step below reads fields written by the one before: distance and firing, then Gain,
        // then voice targets.
        ScanEmitters(world, listener, engineRange);
        AdvanceTracked(engineRange);
        AssignVoices();
        AdvanceVoices(wallDelta);
    }

    // Destruction one-shots are queued and fire after the sound's arrival
    // delay, exactly like the distant engine edges.
    public void EnqueueDistantExplosion(VesselExplosionSoundKind kind, double fuelMassKg, double distanceMetres)
    {
        // Uses last frame's cached density.
        if (!WorldSoundPropagation.Propagates(_listenerDensity))
            return;
        // Burst kinds are not queued here.
        if (kind is VesselExplosionSoundKind.DestroyedBurst or VesselExplosionSoundKind.CrewInnerBurst)
            return;
        var audibleRange = WorldSoundPropagation.AudibleRangeMetres(
            kind == VesselExplosionSoundKind.FueledTankAtmosphere
                ? 45000.0
                : 12000.0,
            _listenerDensity);
        // Gains at or below 0.01 are not queued at all.
        var gain = WorldSoundPropagation.Loudness(distanceMetres, 600.0, audibleRange);
        if (gain <= 0.01)
            return;
        if (_pendingOneShots.Count >= MaxPendingOneShots)
            return;

        // The deadline is measured from the last Update's time; the entry plays in the first
        // Update whose time reaches it.
        _pendingOneShots.Add(new PendingOneShot
        {
            AtSimTime = _simTime + WorldSoundPropagation.ArrivalDelaySeconds(distanceMetres),
            Kind = kind,
            FuelMassKg = fuelMassKg,
            Gain = gain,
            DistanceMetres = distanceMetres,
        });
    }

    public void Silence()
    {
        _pendingOneShots.Clear();
        ClearTracked();
        _listenerDensity = 0.0;
        _explosionGain = _dryExplosionGain = 1.0;
        WorldAudioBus.SetDistantExplosionGain(1.0, 1.0);
        StopAllVoices();
    }

    /// <summary>
    /// Only pauses streams; tracks, targets and queued one-shots stay as they are.
    /// </summary>
    public void Pause()
    {
        for (var i = 0; i < VoiceCount; i++)
            _voices[i].Player.StreamPaused = true;
    }

    public void Resume()
    {
        for (var i = 0; i < VoiceCount; i++)
            _voices[i].Player.StreamPaused = false;
    }

    private void DrainPendingOneShots()
    {
        // Iterating backwards lets RemoveAt run without skipping entries; several entries due in
        // the same frame play from newest to oldest.
        for (var i = _pendingOneShots.Count - 1; i >= 0; i--)
        {
            if (_simTime < _pendingOneShots[i].AtSimTime)
                continue;

            var entry = _pendingOneShots[i];
            _pendingOneShots.RemoveAt(i);
            // Muffle and reverb follow the travel distance.
            WorldAudioBus.SetDistantOneShotCutoff((float)WorldSoundPropagation.DistantMuffleCutoffHz(entry.DistanceMetres));
            WorldAudioBus.SetDistantOneShotReverb((float)WorldSoundPropagation.DistantReverbWet(entry.DistanceMetres));
            // The entry is already removed, so it is lost if no UiAudio instance exists.
            UiAudio.Instance?.PlayDistantVesselExplosion(entry.Kind, entry.FuelMassKg, entry.Gain);
        }
    }

    // Candidate scan: other vessels able to thrust, on the listener's
    // primary body, within engine range.
    private void ScanEmitters(WorldState world, Vessel listener, double engineRange)
    {
        // Entries not reached again by Upsert in this scan stay untouched and are removed by the
        // sweep below.
        for (var i = 0; i < _trackedCount; i++)
            _tracked[i].Touched = false;

        // Compares squared distances so the square root is taken only for vessels in range.
        var rangeSquared = engineRange * engineRange;
        var listenerPosition = listener.State.Position;
        var listenerVelocity = listener.State.Velocity;
        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            // Vessels near the listener but orbiting another primary body are skipped.
            if (ReferenceEquals(vessel, listener) || !ReferenceEquals(vessel.PrimaryBody, listener.PrimaryBody))
                continue;
            var toVessel = vessel.State.Position - listenerPosition;
            var distanceSquared = toVessel.LengthSquared;
            if (distanceSquared > rangeSquared)
                continue;
            // A vessel that cannot thrust is not upserted, so an existing track for it is swept
            // this frame.
            if (!VesselFuel.CanThrust(vessel, ThrustSourceClass.NonPropeller))
                continue;

            var firing =
                !vessel.Sleeping
                && ((vessel.State.EngineOn && vessel.State.Throttle > 0.0)
                    || VesselFuel.HasUnstoppableBurn(vessel));
            var distance = Math.Sqrt(distanceSquared);
            // Positive when approaching: a vessel 1000 m along +x moving at -50 m/s along x
            // relative to the listener gives -(-50 * 1000) / 1000 = 50. Within 1 m this is 0,
            // which avoids dividing by a tiny distance.
            var closingSpeed = distance > 1.0
                ? -(vessel.State.Velocity - listenerVelocity).Dot(toVessel) / distance
                : 0.0;

            Upsert(vessel, firing, distance, closingSpeed);
        }

        // Swap-remove from the back: the entry moved into slot i comes from a higher index, which
        // this loop has already passed, so it is touched. Table order is not kept.
        for (var i = _trackedCount - 1; i >= 0; i--)
        {
            if (_tracked[i].Touched)
                continue;
            _tracked[i] = _tracked[--_trackedCount];
            // Clears the vacated slot so it no longer holds the vessel reference.
            _tracked[_trackedCount] = default;
        }
    }

    private void ClearTracked()
    {
        if (_trackedCount == 0)
            return;
        Array.Clear(_tracked, 0, _trackedCount);
        _trackedCount = 0;
    }

    // An unstoppable burn is heard at full throttle.
    private static double AudibleThrottle(Vessel vessel)
    {
        return VesselFuel.HasUnstoppableBurn(vessel) ? 1.0 : vessel.State.Throttle;
    }

    /// <summary>
    /// Linear search by reference; a vessel found in the table is updated in place through ref.
    /// </summary>
    private void Upsert(Vessel vessel, bool firing, double distance, double closingSpeed)
    {
        for (var i = 0; i < _trackedCount; i++)
        {
            if (!ReferenceEquals(_tracked[i].Vessel, vessel))
                continue;

            ref var entry = ref _tracked[i];
            entry.Touched = true;
            entry.DistanceMetres = distance;
            entry.ClosingSpeedMps = closingSpeed;
            // Schedule an edge only when the firing state changes.
            if (firing != entry.Firing)
            {
                entry.HasPendingEdge = true;
                entry.PendingEdgeFiring = firing;
                // If firing flips back before this deadline, the edge is overwritten with a new
                // value and time, so the earlier change is never heard.
                entry.PendingEdgeSimTime = _simTime + WorldSoundPropagation.ArrivalDelaySeconds(distance);
                // Firing changes now, but Heard changes only when AdvanceTracked reaches the
                // deadline.
                entry.Firing = firing;
            }
            // The heard level follows the throttle while firing.
            if (entry.Firing)
                entry.HeardLevel =
                    WorldSoundPropagation.EngineThrottleLevel(AudibleThrottle(vessel));
            return;
        }

        // A vessel is not compared with existing tracks before it is skipped, however close it is.
        if (_trackedCount >= MaxTracked)
            return; // table full; the rest stay untracked until a slot frees

        // A first sighting has no arrival delay: Heard equals Firing at once.
        _tracked[_trackedCount++] = new Tracked
        {
            Vessel = vessel,
            Firing = firing,
            Heard = firing,
            DistanceMetres = distance,
            ClosingSpeedMps = closingSpeed,
            HeardLevel = WorldSoundPropagation.EngineThrottleLevel(AudibleThrottle(vessel)),
            Touched = true, // a brand-new track is never stale-swept in its own arrival frame
        };
    }

    private void AdvanceTracked(double engineRange)
    {
        for (var i = 0; i < _trackedCount; i++)
        {
            ref var entry = ref _tracked[i];
            // Applies a due edge before computing gain, so a stop that arrives this frame already
            // gives zero.
            if (entry.HasPendingEdge && _simTime >= entry.PendingEdgeSimTime)
            {
                entry.Heard = entry.PendingEdgeFiring;
                entry.HasPendingEdge = false;
            }
            entry.Gain = entry.Heard
                ? WorldSoundPropagation.Loudness(entry.DistanceMetres, 180.0, engineRange)
                    * entry.HeardLevel
                : 0.0;
            // Small gains are floored to exactly 0.0, which AssignVoices treats as not a
            // candidate.
            if (entry.Gain <= 0.01)
                entry.Gain = 0.0;
        }
    }

    // Hold a vessel's slot until it goes quiet or dark; then the strongest
    // un-slotted candidate in range steals a free or quieter slot.
    private void AssignVoices()
    {
        // Every voice's target is reset first, so a voice with no vessel fades toward silence at
        // pitch 1.0.
        for (var vi = 0; vi < VoiceCount; vi++)
        {
            var voice = _voices[vi];
            voice.TargetGain = 0.0;
            voice.TargetPitch = 1.0;
            if (voice.Vessel is null)
                continue;
            var held = false;
            for (var ti = 0; ti < _trackedCount; ti++)
            {
                if (!ReferenceEquals(_tracked[ti].Vessel, voice.Vessel))
                    continue;
                BindTargets(voice, _tracked[ti]);
                held = true;
                break;
            }
            // A released voice keeps TargetGain 0.0 and fades out in AdvanceVoices; it can still
            // take a new vessel in the second pass.
            if (!held || voice.TargetGain <= 0.0)
                voice.Vessel = null;
        }

        // Candidates are visited in table order, and each takes the first free voice.
        for (var ti = 0; ti < _trackedCount; ti++)
        {
            ref var entry = ref _tracked[ti];
            if (entry.Gain <= 0.0 || IsVoiced(entry.Vessel))
                continue;

            Voice? target = null;
            foreach (var voice in _voices)
            {
                if (voice.Vessel is null)
                {
                    target = voice;
                    break;
                }
            }
            // Steal a slot only when this candidate is clearly louder, so
            // voices do not flutter between similar engines.
            if (target is null)
            {
                Voice? quietest = null;
                foreach (var voice in _voices)
                {
                    // Chosen by target gain; voices released above have 0.0, but any free voice
                    // was already taken, so only held voices remain here.
                    if (quietest is null || voice.TargetGain < quietest.TargetGain)
                        quietest = voice;
                }
                if (quietest is not null && entry.Gain > quietest.TargetGain * VoiceStealFactor)
                    target = quietest;
            }
            if (target is null)
                continue;

            // Overwriting Vessel takes the slot from its previous vessel. The voice keeps its
            // current gain and pitch, so the new engine eases in from the old level.
            target.Vessel = entry.Vessel;
            BindTargets(target, entry);
        }
    }

    /// <summary>
    /// Pitch comes from closing speed, and the lowpass cutoff from distance.
    /// </summary>
    private static void BindTargets(Voice voice, in Tracked entry)
    {
        voice.TargetGain = entry.Gain;
        voice.TargetPitch = WorldSoundPropagation.DopplerPitchScale(entry.ClosingSpeedMps);
        voice.TargetCutoffHz = (float)WorldSoundPropagation.DistantMuffleCutoffHz(entry.DistanceMetres);
    }

    private bool IsVoiced(Vessel vessel)
    {
        foreach (var voice in _voices)
        {
            if (ReferenceEquals(voice.Vessel, vessel))
                return true;
        }
        return false;
    }

    private void AdvanceVoices(double wallDelta)
    {
        // The step is clamped to 0 to 0.25 s, and a non-finite delta gives 0, which freezes easing
        // for the frame.
        var step = double.IsFinite(wallDelta) ? Math.Clamp(wallDelta, 0.0, 0.25) : 0.0;
        var blend = Math.Min(1.0, step / GainSmoothingSeconds);
        var pitchBlend = Math.Min(1.0, step / PitchSmoothingSeconds);
        for (var i = 0; i < VoiceCount; i++)
        {
            var voice = _voices[i];
            var gain = voice.CurrentGain + (voice.TargetGain - voice.CurrentGain) * blend;
            // Snaps to silence only while the target is zero, so a fade can finish but an audible
            // target is never cut.
            if (gain < 0.001 && voice.TargetGain <= 0.0)
                gain = 0.0;
            ApplyVoiceGain(voice, gain);

            voice.CurrentPitch += (voice.TargetPitch - voice.CurrentPitch) * pitchBlend;
            var pitch = (float)voice.CurrentPitch;
            if (MathF.Abs(pitch - voice.AppliedPitch) >= PitchWriteEpsilon)
            {
                voice.AppliedPitch = pitch;
                voice.Player.PitchScale = pitch;
            }
            // Cutoff is written every frame straight from the target, without easing.
            WorldAudioBus.SetDistantLoopCutoff(i, voice.TargetCutoffHz);
        }
    }

    // Eased gain is scaled by the effects volume before conversion to dB.
    private static void ApplyVoiceGain(Voice voice, double gain)
    {
        voice.CurrentGain = gain;
        var volume = AudioVolume.EffectsLevel(gain * MaxVolume);
        if (volume > 0.0 && !voice.Playing)
        {
            // Playing is set even when the player has no stream, so Play is not retried every
            // frame.
            voice.Playing = true;
            if (voice.Player.Stream is not null)
                voice.Player.Play();
        }
        if (AudioGain.HasChanged(voice.AppliedVolume, volume))
        {
            voice.AppliedVolume = volume;
            voice.Player.VolumeDb = volume > 0.0 ? AudioGain.ToDb(volume) : -80f;
        }
        if (gain == 0.0 && voice.Playing && volume <= 0.0)
        {
            voice.Playing = false;
            voice.Player.Stop();
        }
    }

    /// <summary>
    /// Stops at once without fading and writes pitch and volume to the player only when they differ
    /// from the reset values.
    /// </summary>
    private void StopAllVoices()
    {
        for (var i = 0; i < VoiceCount; i++)
        {
            var voice = _voices[i];
            voice.Vessel = null;
            voice.TargetGain = 0.0;
            voice.TargetPitch = 1.0;
            voice.CurrentPitch = 1.0;
            if (voice.AppliedPitch != 1f)
            {
                voice.AppliedPitch = 1f;
                voice.Player.PitchScale = 1f;
            }
            if (voice.CurrentGain != 0.0 || voice.Playing)
            {
                voice.CurrentGain = 0.0;
                voice.AppliedVolume = 0.0;
                voice.Playing = false;
                voice.Player.VolumeDb = -80f;
                voice.Player.Stop();
            }
        }
    }

    /// <summary>
    /// A class, so foreach loops and locals change the pooled voice itself.
    /// </summary>
    private sealed class Voice
    {
        public AudioStreamPlayer Player = null!;
        public Vessel? Vessel;
        public double CurrentGain;
        public double TargetGain;
        public bool Playing;
        /// <summary>
        /// -1.0 makes the first ApplyVoiceGain call write VolumeDb.
        /// </summary>
        public double AppliedVolume = -1.0;
        public double TargetPitch = 1.0;
        public double CurrentPitch = 1.0;
        public float AppliedPitch = 1.0f;
        // Per-voice lowpass cutoff, set from distance.
        public float TargetCutoffHz = 800f;
    }

    /// <summary>
    /// Queued explosion, played once _simTime reaches AtSimTime.
    /// </summary>
    private struct PendingOneShot
    {
        public double AtSimTime;
        public VesselExplosionSoundKind Kind;
        public double FuelMassKg;
        public double Gain;
        public double DistanceMetres;
    }

    /// <summary>
    /// A struct that is changed only through ref or read through in; changes made to a copy would
    /// be lost.
    /// </summary>
    private struct Tracked
    {
        public Vessel Vessel;
        public bool Firing;       // live state
        public bool Heard;        // state as it has ARRIVED at the listener
        public bool HasPendingEdge;
        public bool PendingEdgeFiring;
        /// <summary>
        /// World time at which PendingEdgeFiring becomes Heard.
        /// </summary>
        public double PendingEdgeSimTime;
        public double DistanceMetres;
        public double ClosingSpeedMps;
        // Engine level from the throttle while last firing.
        public double HeardLevel;
        /// <summary>
        /// Recomputed by every AdvanceTracked; 0.0 means silent and not offered a voice.
        /// </summary>
        public double Gain;
        /// <summary>
        /// Marks entries the current scan reached; the others are swept.
        /// </summary>
        public bool Touched;
    }
}
