/*
 * Plays background music through two Godot audio voices that crossfade between tracks and into
 * their own restarts, so a song never loops abruptly. Callers set the intent: menu, workshop,
 * flight or preview calls pick a cue, and RefreshFromSettings turns that cue into a desired path
 * from the library or the stock catalog. Each frame, _Process compares the desired path with the
 * playing one, loads songs on a worker task, and swaps voices only after the previous fade has
 * finished. Volume is each voice's gain times the duck factor and the user's music level; pausing,
 * backgrounding or muting freezes all of this.
 */
using Godot;
using System;
using System.Threading.Tasks;
using Loc = GarleZa.Loc;
using GarleZa.Core.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using NativeFilePicker = GarleZa.Engine.NativeFilePicker;

namespace GarleZa.Engine.Audio;

public partial class MusicAudio : Node
{
    private const double MaxVolume = .6;
    private const double FlightFadeSeconds = 1.5;
    private const double MenuFadeSeconds = .5;
    private const double LoopFadeSeconds = .75;
    private readonly MusicPhase _phase = new MusicPhase();
    private readonly AudioStreamPlayer[] _players = new AudioStreamPlayer[2];
    private readonly double[] _gains = new double[2];
    /// <summary>
    /// NaN never equals anything, so the first volume of each voice is always written.
    /// </summary>
    private readonly float[] _appliedDb = { float.NaN, float.NaN };
    private MusicCue _cue;
    private MusicCue? _preview;
    private string? _desiredKey;
    private string? _currentKey;
    private string? _loadingKey;
    private string? _failedKey;
    private Task<AudioStream?>? _loadTask;
    private int _incoming;
    private double _fadeSeconds = .5;
    private double _sampleSeconds;
    private double _duck = 1;
    private double _targetDuck = 1;
    private bool _paused;
    private bool _background;
    private bool _shutdown;
    private bool _active;
    private bool _flight;
    private bool _flightNeedsInitial;
    public static MusicAudio? Instance { get; private set; }
    public MusicLibrary Library { get; private set; } = null!;
    public MusicCue CurrentCue => _cue;
    public string? PlaybackWarning { get; private set; }
    public event Action<string>? PlaybackIssue;
    public override void _Ready()
    {
        Instance = this;
        ProcessMode = ProcessModeEnum.Always;
        Library = new MusicLibrary(AppPaths.Root);
        for (var i = 0; i < _players.Length; i++)
        {
            _players[i] = new AudioStreamPlayer { Name = "MusicVoice" + i, Bus = "Master", VolumeDb = -80f, PlaybackType = AudioServer.PlaybackType.Stream };
            AddChild(_players[i]);
        }
    }
    public void StartMenuMusic() => StartScene(MusicCue.Menu);
    public void StartWorkshopMusic() => StartScene(MusicCue.Workshop);
    private void StartScene(MusicCue cue)
    {
        // Scene music cancels flight ducking by putting the duck target back to full volume.
        _flight = _paused = false; _targetDuck = 1; _active = true;
        SetCue(cue);
    }
    public void StartFlight()
    {
        // Clearing _desiredKey makes the next SetCue run even if the cue is unchanged, and
        // _flightNeedsInitial makes the first UpdateFlight classify at once instead of waiting a
        // quarter second.
        _flight = true; _paused = false; _active = true; _sampleSeconds = 0;
        _flightNeedsInitial = true;
        _phase.Reset(MusicCue.Surface);
        _desiredKey = null;
    }
    public void UpdateFlight(WorldState world, Vessel vessel, double pressure, bool engineFiring, double realSeconds)
    {
        if (!_flight)
            return;
        // Ducking is set on every call, even between samples. With the engine off, 12500 pressure
        // gives 1 - .7 * .5 = .65, and 25000 or more bottoms out at .3.
        _targetDuck = engineFiring ? .45 : 1 - .7 * Math.Clamp(pressure / 25000, 0, 1);
        _sampleSeconds += realSeconds;
        // Time is summed across calls so that the phase receives the real time between samples,
        // which are taken about every quarter second.
        if (_sampleSeconds < .25 && !_flightNeedsInitial)
            return;
        MusicCue cue;
        if (world.Galaxy.IsInterstellar(vessel.Id))
        {
            cue = MusicCue.DeepSpace;
        }
        else
        {
            cue = MusicPhase.Classify(FlightSample(world, vessel, pressure));
        }
        // The first sample becomes the phase's starting cue instead of the Surface
        // placeholder set in StartFlight.
        if (_flightNeedsInitial) _phase.Reset(cue);
        _flightNeedsInitial = false;
        SetCue(_phase.Update(cue, _sampleSeconds));
        _sampleSeconds = 0;
    }
    private static MusicFlightSample FlightSample(WorldState world, Vessel vessel, double pressure)
    {
        CelestialBody body = vessel.PrimaryBody;
        VesselState state = vessel.State;
        double r = state.Position.Length;
        double alt = body.SurfaceAltitudeAt(state.Position);
        // Radial speed is velocity projected on the outward position vector; positive means
        // climbing.
        double radial = r > 0 ? state.Velocity.Dot(state.Position) / r : 0;
        // && binds tighter than ||, so a sleeping vessel always counts as on the surface.
        bool surface = vessel.Sleeping || Math.Abs(radial) <= 5 && SleepResolver.IsOnSurface(world, vessel, 2);
        // The escape test compares kinetic energy per unit mass, v²/2, with mu/r. The radius term
        // is clamped, so a 600000 radius gives 3000 and a 10000 radius gives 100.
        return new MusicFlightSample(true, surface, body.Parent is null,
            alt, body.Atmosphere?.TopAltitude ?? 0, Math.Clamp(body.Radius * .005, 100, 3000), radial,
            pressure, r > 0 && state.Velocity.LengthSquared * .5 >= body.Mu / r,
            body.AtmosphereAltitudeAt(state.Position));
    }
    private void SetCue(MusicCue cue)
    {
        // A null _desiredKey, left by StartFlight or Stop, forces a refresh even for the same cue.
        if (_cue == cue && _desiredKey is not null)
            return;
        _cue = cue;
        RefreshFromSettings();
    }
    public void Preview(MusicCue cue)
    {
        _preview = cue;
        RefreshFromSettings();
    }
    public void EndPreview()
    {
        _preview = null;
        RefreshFromSettings();
    }
    public void RefreshFromSettings()
    {
        // Clearing the failed key lets a song that failed before be tried again.
        _failedKey = null;
        // While a warning stands, the voice may be playing the stock fallback under the selected
        // key, so forgetting _currentKey forces a reload.
        if (PlaybackWarning is not null) _currentKey = null;
        // With no scene and no preview the desired key becomes null, and _Process fades both
        // voices out.
        if (!_active && _preview is null) { _desiredKey = null; return; }
        var cue = _preview ?? _cue;
        var track = Library.Selected(cue);
        _desiredKey = track is null ? MusicCatalog.StockPath(cue) : Library.PathFor(track);
    }
    public void Pause()
    {
        _paused = true;
        ApplyPause();
    }
    public void Resume()
    {
        _paused = false;
        ApplyPause();
    }
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationPaused) _background = true;
        else if (what == NotificationApplicationResumed) _background = false;
        else return;
        ApplyPause();
    }
    private bool ApplyPause()
    {
        bool muted = AudioVolume.MusicLevel(1) <= 0;
        // A preview plays through a manual pause but not through backgrounding or a muted music
        // level.
        var paused = _background || (_paused && _preview is null) || muted;
        for (var slot = 0; slot < 2; slot++)
        {
            var voice = _players[slot];
            if (voice is not null && voice.Stream is not null && voice.StreamPaused != paused)
                voice.StreamPaused = paused;
        }
        return paused;
    }
    public override void _Process(double delta)
    {
        if (_shutdown)
            return;
        // While paused, nothing fades, loads or loops, so the music resumes exactly where it
        // stopped.
        if (ApplyPause())
            return;
        // Capping the step at .1 keeps a long frame from jumping a fade or duck in one go; the
        // duck moves one unit per second.
        delta = Math.Clamp(delta, 0, .1);
        _duck = Mathf.MoveToward(_duck, _preview.HasValue ? 1 : _targetDuck, delta);
        // Here incoming is the other slot, the one fading out; a load result is taken only once it
        // is silent, so two voices are never both fading in.
        var incoming = 1 - _incoming;
        var finished = _gains[incoming] == 0;
        if (_loadTask is { IsCompleted: true } && finished)
        {
            var stream = _loadTask.GetAwaiter().GetResult();
            _loadTask = null;
            // The warning is raised only when the finished load is still the wanted one.
            if (PlaybackWarning is not null && _loadingKey == _desiredKey) PlaybackIssue?.Invoke(PlaybackWarning);
            // Replacing the desired key during a blocking load supersedes this earlier result.
            if (_loadingKey == _desiredKey && stream is not null) BeginStream(stream, _loadingKey!, _preview.HasValue || !_flight ? .5 : FlightFadeSeconds);
            else stream?.Dispose();
            // Marking the key failed stops it from reloading every frame until settings are
            // refreshed.
            if (stream is null) _failedKey = _loadingKey;
        }
        if (_loadTask is null && _desiredKey is not null && _desiredKey != _currentKey && _desiredKey != _failedKey)
        {
            _loadingKey = _desiredKey;
            var key = _loadingKey!;
            var fallback = MusicCatalog.StockPath(_preview ?? _cue);
            // Key and fallback are copied into locals so the worker does not read fields the main
            // thread may change.
            _loadTask = Task.Run(() => LoadSong(key, fallback));
        }
        incoming = 1 - _incoming;
        finished = _gains[incoming] == 0;
        var player = _players[_incoming];
        // Streams have their own looping turned off, so looping is done here by restarting the
        // same stream on the other voice.
        if (finished && player.Stream is not null && _currentKey == _desiredKey && _loadTask is null)
        {
            var length = player.Stream.GetLength();
            // The loop fade is at most .75 s and at most a fifth of the song; a 2 s clip gets .4
            // s.
            var loopFade = Math.Min(LoopFadeSeconds, length * .2);
            if (!player.Playing || player.GetPlaybackPosition() >= length - loopFade)
                BeginStream(player.Stream, _currentKey!, loopFade);
        }
        for (var slot = 0; slot < 2; slot++)
        {
            var target = slot == _incoming && _desiredKey is not null ? 1 : 0;
            // The step is delta over _fadeSeconds, so a full fade from 0 to 1 takes _fadeSeconds.
            _gains[slot] = Mathf.MoveToward(_gains[slot], target, delta / _fadeSeconds);
            // The sine curve gives an equal-power crossfade: a gain of .5 plays at about .707.
            var level = Math.Sin(_gains[slot] * Math.PI / 2);
            var db = AudioGain.ToDb(AudioVolume.MusicLevel(MaxVolume * _duck * level));
            // Rounding to quarter decibels skips tiny volume writes; -6.13 becomes -6.25.
            db = MathF.Round(db * 4f) / 4f;
            if (_appliedDb[slot] != db) { _players[slot].VolumeDb = db; _appliedDb[slot] = db; }
            if (slot == _incoming && _desiredKey is not null)
                continue;
            if (_gains[slot] == 0 && _players[slot].Stream is not null)
            {
                _players[slot].Stop();
                _players[slot].Stream = null;
                // When nothing is desired the current voice is released too, so a later cue starts
                // a fresh load.
                if (slot == _incoming)
                    _currentKey = null;
            }
        }
    }
    private void BeginStream(AudioStream stream, string key, double seconds)
    {
        _incoming = 1 - _incoming;
        var player = _players[_incoming];
        // The new voice starts silent at gain 0, and the cached dB is set to match, so the fade
        // begins from silence.
        player.Stop(); player.Stream = stream; player.VolumeDb = -80; _appliedDb[_incoming] = -80; _gains[_incoming] = 0;
        player.Play();
        _currentKey = key;
        // The .1 floor keeps the gain step in _Process from dividing by zero.
        _fadeSeconds = Math.Max(.1, seconds);
    }
    /// <summary>
    /// This runs on a worker task; a non-null PlaybackWarning means the result is the stock
    /// fallback or nothing.
    /// </summary>
    private AudioStream? LoadSong(string key, string fallback)
    {
        try
        {
            AudioStream? stream = key.StartsWith("res://", StringComparison.Ordinal)
                ? AudioResourceLoader.Load(key)
                : ImportedMusic.Load(NativeFilePicker.ReadAllBytes(key, 33554432), out _);
            if (stream != null)
            {
                PlaybackWarning = null;
                // Resource songs are duplicated before their loop flag is cleared, so the change
                // is made on a copy.
                var result = key.StartsWith("res://", StringComparison.Ordinal) ? (AudioStream)stream.Duplicate() : stream;
                DisableLoop(result); return result;
            }
        }
        catch (Exception e) { GD.PushWarning("Song could not be played: " + key + ": " + e.Message); }
        PlaybackWarning = Loc.T("The selected song is unavailable. Playing the stock song; your selection was kept.");
        // When the failed key is already the stock path there is nothing else to try, and null
        // marks the key failed.
        if (key == fallback) return null;
        var stock = AudioResourceLoader.Load(fallback);
        if (stock is null) return null;
        var fallbackResult = (AudioStream)stock.Duplicate(); DisableLoop(fallbackResult); return fallbackResult;
    }
    private static void DisableLoop(AudioStream stream)
    {
        switch (stream)
        {
            case AudioStreamOggVorbis ogg: ogg.Loop = false; break;
            case AudioStreamMP3 mp3: mp3.Loop = false; break;
            case AudioStreamWav wav: wav.LoopMode = AudioStreamWav.LoopModeEnum.Disabled; break;
        }
    }
    public void Stop()
    {
        _active = _flight = false;
        // Only the intent is cleared; _Process fades the voices out, unlike Shutdown, which stops
        // them at once.
        _preview = null; _desiredKey = null;
    }
    public void Shutdown()
    {
        _shutdown = true;
        for (var i = 0; i < 2; i++)
            if (_players[i] is not null) { _players[i].Stop(); _players[i].Stream = null; }
    }
    public override void _ExitTree()
    {
        Shutdown();
        // Clears the singleton only if it still points at this node.
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }
}
