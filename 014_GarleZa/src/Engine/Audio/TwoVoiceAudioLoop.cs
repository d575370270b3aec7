/*
 * Plays one stream in a seamless loop by alternating two child AudioStreamPlayers, recomputing
 * gains on each Update or SetGain call. SetStream works out the crossfade window from the stream
 * length, and Mix then runs AdvanceLoopCrossfade and ApplyVolumes. When the loop reaches the
 * crossfade point, the idle voice starts at the loop start and the two voices swap roles once the
 * fade completes. With random start enabled, playback waits for the first nonzero gain and starts
 * at a random point. An idle timer can then stop it again, so the next sound starts at a new
 * position.
 */
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Loops one stream with two players, crossfading from the tail of the loop back into its start
/// with equal-power gains.
/// </summary>
internal sealed class TwoVoiceAudioLoop
{
    private const float VolumeQuantizationDb = .25f;
    private readonly Node _owner;
    private readonly AudioStreamPlayer _voiceA;
    private readonly AudioStreamPlayer _voiceB;
    private readonly double _fadeInSeconds;
    private readonly double _fadeOutSeconds;
    private readonly double _loopStartSeconds;
    private readonly double _loopTailSkipSeconds;
    private readonly double _requestedCrossfadeSeconds;
    private double _loopCrossfadeSeconds;
    private readonly double _idleStopSeconds;
    private StringName _bus;
    private double _maxVolume;
    private AudioStream _stream;
    private System.Random _randomStart;
    private double _gain;
    private float _pitch = 1f;
    private bool _paused;
    private bool _playing;
    /// <summary>
    /// Index of the voice carrying the loop, 0 for _voiceA and 1 for _voiceB; the other voice only
    /// plays during a crossfade.
    /// </summary>
    private int _currentVoice;
    private bool _nextVoiceStarted;
    /// <summary>
    /// Positive infinity makes the crossfade progress in AdvanceLoopCrossfade clamp to 0, so no
    /// crossfade starts while no usable stream is set.
    /// </summary>
    private double _loopCrossfadeStartSeconds = double.PositiveInfinity;
    private double _currentVoiceGain = 1f;
    private double _nextVoiceGain;
    /// <summary>
    /// NaN never compares equal to a float, so the first SetVoiceVolume after construction or a
    /// stop always writes the volume.
    /// </summary>
    private float _lastVoiceADb = float.NaN;
    private float _lastVoiceBDb = float.NaN;
    private double _silentSince = double.NaN;

    public TwoVoiceAudioLoop(
        Node owner,
        AudioStream stream,
        string voicePrefix,
        StringName bus,
        double maxVolume,
        double fadeInSeconds,
        double fadeOutSeconds,
        double loopCrossfadeSeconds,
        double loopStartSeconds = 0,
        double loopTailSkipSeconds = 0,
        bool startAtRandomOnDemand = false,
        double idleStopSeconds = 0)
    {
        _idleStopSeconds = idleStopSeconds;
        _owner = owner;
        // _bus must be assigned before CreateVoice runs, because each new player copies it as its
        // bus.
        _bus = bus;
        _maxVolume = maxVolume;
        _fadeInSeconds = fadeInSeconds;
        _fadeOutSeconds = fadeOutSeconds;
        _loopStartSeconds = loopStartSeconds;
        _loopTailSkipSeconds = loopTailSkipSeconds;
        _requestedCrossfadeSeconds = loopCrossfadeSeconds;
        _voiceA = CreateVoice(voicePrefix + "A");
        _voiceB = CreateVoice(voicePrefix + "B");
        if (startAtRandomOnDemand)
        {
            _randomStart = new System.Random();
        }
        SetStream(stream);
    }

    public bool Playing => _playing;

    public double MaxVolume
    {
        get => _maxVolume;
        set => _maxVolume = value;
    }

    public void SetStream(AudioStream stream)
    {
        StopPlayback();
        _stream = null;
        _loopCrossfadeStartSeconds = double.PositiveInfinity;
        _voiceA.Stream = stream;
        _voiceB.Stream = stream;

        double length = stream?.GetLength() ?? 0;
        double playableLength = length - _loopStartSeconds - _loopTailSkipSeconds;
        // A NaN or infinite length, or a start offset plus tail skip that uses up the whole
        // stream, leaves _stream null, so Update, SetGain and the crossfade all do nothing.
        if (!double.IsFinite(playableLength) || playableLength <= 0)
        {
            _voiceA.Stream = null;
            _voiceB.Stream = null;
            return;
        }

        _stream = stream;

        // The fade is capped at half the playable span. For example, a length of 10 s, a loop
        // start of 1 and a tail skip of 1 give a playable span of 8 s, so a 0.75 s request stands
        // and the crossfade starts at 10 - 1 - 0.75 = 8.25 s.
        _loopCrossfadeSeconds = System.Math.Min(_requestedCrossfadeSeconds, playableLength * .5);
        _loopCrossfadeStartSeconds = length - _loopTailSkipSeconds - _loopCrossfadeSeconds;
        // Random-start loops stay silent here and start later in StartAtRandomPosition, once a
        // nonzero gain arrives.
        if (_randomStart != null) return;
        _playing = true;
        _voiceA.Play((float)_loopStartSeconds);
    }

    public void SetPitch(float pitch)
    {
        // Skips the write when the pitch is unchanged, so callers can pass the same value every
        // frame.
        if (pitch == _pitch) return;
        _pitch = pitch;
        _voiceA.PitchScale = pitch;
        _voiceB.PitchScale = pitch;
    }

    public void SetBus(StringName bus)
    {
        if (_bus == bus) return;
        _bus = bus;
        _voiceA.Bus = bus;
        _voiceB.Bus = bus;
    }

    public void Update(double targetGain, double realDeltaSeconds)
    {
        if (_stream == null || _paused) return;

        double target = double.IsFinite(targetGain)
            ? System.Math.Clamp(targetGain, 0, 1)
            : 0;
        // Clamping the frame time to 0.25 s stops one long stall from jumping the fade most of the
        // way at once.
        double deltaSeconds = double.IsFinite(realDeltaSeconds)
            ? System.Math.Clamp(realDeltaSeconds, 0, .25)
            : 0;
        if (!_playing)
        {
            if (target <= 0) return;
            StartAtRandomPosition();
        }
        // Unlike SetGain, this moves toward the target at the fade-in and fade-out rates rather
        // than jumping.
        _gain = AudioGain.Slew(_gain, target, deltaSeconds, _fadeInSeconds, _fadeOutSeconds);
        Mix(target);
    }

    public void SetGain(double gain)
    {
        if (_stream == null || _paused) return;

        double target = double.IsFinite(gain) ? System.Math.Clamp(gain, 0, 1) : 0;
        if (!_playing)
        {
            if (target <= 0) return;
            StartAtRandomPosition();
        }
        _gain = target;
        Mix(target);
    }

    private void Mix(double target)
    {
        AdvanceLoopCrossfade();
        ApplyVolumes();
        // Only random-start loops stop on idle; other loops keep running at zero volume so that
        // they stay in phase.
        if (_randomStart == null) return;
        double elapsedSeconds = Time.GetTicksMsec() / 1000d;
        bool idle = target <= 0 && _gain <= 0;
        // Once target and gain have both been zero for _idleStopSeconds, the voices stop, and the
        // next nonzero gain restarts at a new random point.
        if (SilenceGrace.HasLasted(ref _silentSince, idle, elapsedSeconds, _idleStopSeconds))
            StopPlayback();
    }

    public void Silence()
    {
        _gain = 0;
        ApplyVolumes();
        // Random-start loops stop at once; others keep playing silently.
        if (_randomStart != null) StopPlayback();
    }

    public void Stop()
    {
        _gain = 0;
        StopPlayback();
    }

    public void Pause()
    {
        if (_paused) return;
        // Update and SetGain return early while paused, so the crossfade state freezes along with
        // the streams.
        _paused = true;
        _voiceA.StreamPaused = true;
        _voiceB.StreamPaused = true;
    }

    public void Resume()
    {
        if (!_paused) return;
        _paused = false;
        _voiceA.StreamPaused = false;
        _voiceB.StreamPaused = false;
    }

    public void Shutdown()
    {
        StopVoice(_voiceA);
        StopVoice(_voiceB);
        // Clearing _stream and both player streams leaves the loop inert until SetStream is called
        // again.
        _stream = null;
        _paused = false;
        _playing = false;
        _loopCrossfadeStartSeconds = double.PositiveInfinity;
        _gain = 0;
        _currentVoice = 0;
        _nextVoiceStarted = false;
        _currentVoiceGain = 1;
        _nextVoiceGain = 0;
        _lastVoiceADb = float.NaN;
        _lastVoiceBDb = float.NaN;
    }

    private void StartAtRandomPosition()
    {
        // The start is drawn between the loop start and the crossfade point, so a fresh voice
        // never begins inside the fade. For example, 0 to 8.25 s with NextDouble 0.4 gives 3.3 s.
        // Without a Random the start is the loop start.
        double maximumStart = System.Math.Max(_loopStartSeconds, _loopCrossfadeStartSeconds);
        double position = _loopStartSeconds + (_randomStart?.NextDouble() ?? 0) * (
            maximumStart - _loopStartSeconds);
        _currentVoice = 0;
        _currentVoiceGain = 1;
        _nextVoiceGain = 0;
        _nextVoiceStarted = false;
        _playing = true;
        _voiceA.Play((float)position);
    }

    private void StopPlayback()
    {
        _playing = false;
        _voiceA.Stop();
        _voiceB.Stop();
        _currentVoice = 0;
        _currentVoiceGain = 1;
        _nextVoiceGain = 0;
        _nextVoiceStarted = false;
        _lastVoiceADb = float.NaN;
        _lastVoiceBDb = float.NaN;
        // The cached dB values were reset to NaN above, so the next ApplyVolumes overwrites this
        // floor.
        _voiceA.VolumeDb = -80;
        _voiceB.VolumeDb = -80;
    }

    private AudioStreamPlayer CreateVoice(string name)
    {
        var player = new AudioStreamPlayer
        {
            Name = name,
            Bus = _bus,
            Autoplay = false,
            PlaybackType = AudioServer.PlaybackType.Stream,
            VolumeDb = -80,
        };
        _owner.AddChild(player, false, Node.InternalMode.Disabled);
        return player;
    }

    private void AdvanceLoopCrossfade()
    {
        AudioStreamPlayer current = Voice(_currentVoice);
        AudioStreamPlayer next = Voice(1 - _currentVoice);
        if (_stream == null) return;

        // The current voice reaching its end outside a crossfade restarts it at the loop start and
        // drops any partial fade.
        if (!current.Playing)
        {
            // Inside a crossfade the voice that finished is often the one we are
            // fading out, and the next one is already carrying the audible copy.
            if (_nextVoiceStarted && next.Playing)
            {
                FinishCrossfade(current);
                return;
            }

            next.Stop();
            current.Play((float)_loopStartSeconds);
            _currentVoiceGain = 1;
            _nextVoiceGain = 0;
            _nextVoiceStarted = false;
            return;
        }

        double position = current.GetPlaybackPosition();
        // Progress runs from 0 to 1 across the crossfade window. For example, a position of 8.625
        // s with a start of 8.25 s and a length of 0.75 s gives 0.5.
        double progress = System.Math.Clamp(
            (position - _loopCrossfadeStartSeconds) / _loopCrossfadeSeconds, 0, 1);
        if (progress <= 0)
        {
            _currentVoiceGain = 1;
            _nextVoiceGain = 0;
            return;
        }

        if (!_nextVoiceStarted)
        {
            _nextVoiceStarted = true;
            // The incoming voice starts only once per fade, on the first frame past the crossfade
            // point.
            next.Play((float)_loopStartSeconds);
        }

        SurfaceAmbienceMix.CrossfadeGains gains =
            SurfaceAmbienceMix.EqualPowerGains(progress);
        _currentVoiceGain = gains.Current;
        _nextVoiceGain = gains.Next;

        // At full progress the outgoing voice is stopped and the roles swap, so the next frame
        // measures position on the new voice.
        if (progress >= 1) FinishCrossfade(current);
    }

    private void FinishCrossfade(AudioStreamPlayer previous)
    {
        previous.Stop();
        _currentVoice = 1 - _currentVoice;
        _currentVoiceGain = 1;
        _nextVoiceGain = 0;
        _nextVoiceStarted = false;
    }

    private void ApplyVolumes()
    {
        double baseVolume = AudioVolume.EffectsLevel(_gain * _maxVolume);
        // The non-current voice gets the incoming gain only after it has been started; otherwise
        // its level is zero.
        double voiceAMultiplier = _currentVoice == 0 ? _currentVoiceGain :
            _nextVoiceStarted ? _nextVoiceGain : 0;
        double voiceBMultiplier = _currentVoice == 1 ? _currentVoiceGain :
            _nextVoiceStarted ? _nextVoiceGain : 0;
        SetVoiceVolume(_voiceA, ref _lastVoiceADb, baseVolume * voiceAMultiplier);
        SetVoiceVolume(_voiceB, ref _lastVoiceBDb, baseVolume * voiceBMultiplier);
    }

    private static void SetVoiceVolume(AudioStreamPlayer player, ref float lastDb, double linear)
    {
        float db = AudioGain.ToDb(linear);
        // Quantize dB, not linear gain.
        if (db > -80) db = Mathf.Round(db / VolumeQuantizationDb) * VolumeQuantizationDb;
        // Skips redundant writes to the player.
        if (db == lastDb) return;
        lastDb = db;
        player.VolumeDb = db;
    }

    private AudioStreamPlayer Voice(int index)
    {
        return index == 0 ? _voiceA : _voiceB;
    }

    private static void StopVoice(AudioStreamPlayer player)
    {
        player.Stop();
        player.StreamPaused = false;
        player.Stream = null;
    }
}
