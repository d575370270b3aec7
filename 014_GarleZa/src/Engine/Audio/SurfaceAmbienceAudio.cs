/*
 * Plays one biome ambience loop (earth, ocean or wind) and a separate underwater loop, and sets
 * their gains each frame. Update smooths the aerodynamic gain and refreshes its cached biome and
 * submersion targets at most every 0.1 s, or at once when the vessel or its primary body changes.
 * It then picks one ambience by priority, fades the old stream out before swapping in a new one,
 * and multiplies the environment gain by the aerodynamic gain. Map muting, Silence and Shutdown
 * stop the loops and reset this state.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Surface ambience loop chosen from the biome below the vessel (green land, ocean, or ice and
/// desert wind). A second loop takes over while the vessel is fully submerged.
/// </summary>
public partial class SurfaceAmbienceAudio : Node
{
    private const string EarthAmbienceAsset = "res://audio/earth_ambience.ogg";
    private const string OceanAmbienceAsset = "res://audio/ocean_ambience.ogg";
    private const string WindAmbienceAsset = "res://audio/strong_wind_ambience.ogg";
    private const string UnderwaterAmbienceAsset = "res://audio/underwater_ambience.ogg";
    private const double EarthBaseVolume = 0.34;
    private const double OceanBaseVolume = 0.30;
    private const double WindBaseVolume = 0.05;
    private const double UnderwaterBaseVolume = 0.70;
    /// <summary>
    /// At or below this gain, an outgoing loop counts as silent, and a pending stream swap can go
    /// ahead.
    /// </summary>
    private const double SilentGain = 0.0001;

    private TwoVoiceAudioLoop? _loop;
    private TwoVoiceAudioLoop? _underwater;
    private AudioStream? _earthStream, _oceanStream, _windStream;
    private AmbienceKind _activeKind = AmbienceKind.None;
    private bool _mapMuted;
    private double _environmentGain;
    private double _aerodynamicGain = 1.0;
    /// <summary>
    /// Starting at infinity makes the first Update refresh the targets. Shutdown restores this
    /// value.
    /// </summary>
    private double _targetAge = double.PositiveInfinity;
    private const double TargetRefreshSeconds = 0.1;
    private Vessel? _targetVessel;
    private CelestialBody? _targetBody;
    private bool _underwaterTarget;
    private double _earthTarget, _oceanTarget, _windTarget;

    public static SurfaceAmbienceAudio? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        _earthStream = AudioResourceLoader.Load(EarthAmbienceAsset);
        _oceanStream = AudioResourceLoader.Load(OceanAmbienceAsset);
        _windStream = AudioResourceLoader.Load(WindAmbienceAsset);
        // The loop starts with no stream. Activate sets the stream and MaxVolume for each ambience
        // kind.
        _loop = new TwoVoiceAudioLoop(this, null, "SurfaceAmbience", "World",
            EarthBaseVolume, 0.0, 0.0, 5.0, 0.0, 0.0);
        _underwater = new TwoVoiceAudioLoop(this,
            AudioResourceLoader.Load(UnderwaterAmbienceAsset), "UnderwaterAmbience",
            "World", UnderwaterBaseVolume, 3.0, 1.5, 5.0, 0.0, 0.0);
    }

    public override void _ExitTree()
    {
        Shutdown();
        if (Instance == this) Instance = null;
    }

    public void Update(WorldState world, Vessel activeVessel, bool mapVisible,
        double aerodynamicGain, double realDeltaSeconds)
    {
        SetMapMuted(mapVisible);
        // NaN or infinite input becomes 0; other values are clamped to 0..1, so 1.4 becomes 1.0.
        var rawAerodynamicGain = double.IsFinite(aerodynamicGain)
            ? Math.Clamp(aerodynamicGain, 0.0, 1.0)
            : 0.0;
        _aerodynamicGain = ReentryAudioMix.AdvanceAmbienceGain(
            _aerodynamicGain, rawAerodynamicGain, realDeltaSeconds);
        // The aerodynamic gain and the target age still advance while the map is muted. The early
        // return then skips both loops, the underwater one included.
        _targetAge += realDeltaSeconds;
        if (_mapMuted) return;
        // Targets are also refreshed when the vessel or body changes, so a switch is heard without
        // waiting out the 0.1 s interval.
        if (_targetAge >= TargetRefreshSeconds ||
            !ReferenceEquals(activeVessel, _targetVessel) ||
            !ReferenceEquals(activeVessel.PrimaryBody, _targetBody))
        {
            _targetAge = 0.0;
            _targetVessel = activeVessel;
            _targetBody = activeVessel.PrimaryBody;
            _underwaterTarget = VesselSoundEnvironment.IsFullySubmerged(
                activeVessel, world.EvalTime);
            _earthTarget = SurfaceAmbienceMix.EarthGreenBiomeGain(world, activeVessel);
            _oceanTarget = SurfaceAmbienceMix.OceanBiomeGain(world, activeVessel);
            _windTarget = SurfaceAmbienceMix.WindBiomeGain(
                world, activeVessel, EarthIceOrDesertAt(activeVessel));
        }
        var underwater = _underwaterTarget;
        var earth = _earthTarget;
        var ocean = _oceanTarget;
        var wind = _windTarget;
        // Being underwater suppresses all surface ambience. Otherwise ocean wins over wind, and
        // wind over earth: with ocean 0.2 and earth 0.5, Ocean plays at 0.2.
        var kind = underwater ? AmbienceKind.None
            : ocean > 0.0 ? AmbienceKind.Ocean
            : wind > 0.0 ? AmbienceKind.Wind
            : earth > 0.0 ? AmbienceKind.Earth
            : AmbienceKind.None;
        var target = kind switch
        {
            AmbienceKind.Ocean => ocean,
            AmbienceKind.Wind => wind,
            AmbienceKind.Earth => earth,
            _ => 0.0,
        };
        _underwater?.Update(underwater ? 1.0 : 0.0, realDeltaSeconds);
        // While the old loop is still audible, each frame only fades it toward zero and returns.
        // Once it is silent, the loop stops, the stream is swapped and the gain restarts at 0,
        // then ramps toward the new target in that same frame.
        if (kind != _activeKind)
        {
            // Fade the current ambience out before switching to the new one.
            if (_loop!.Playing && _environmentGain > SilentGain)
            {
                _environmentGain = SurfaceAmbienceMix.AdvanceGain(_environmentGain, 0.0, realDeltaSeconds);
                _loop.SetGain(_environmentGain * _aerodynamicGain);
                return;
            }
            _loop.Stop();
            Activate(kind);
            _environmentGain = 0.0;
        }
        _environmentGain = SurfaceAmbienceMix.AdvanceGain(_environmentGain, target, realDeltaSeconds);
        // For example, an environment gain of 0.5 with an aerodynamic gain of 0.4 gives 0.2.
        _loop?.SetGain(_environmentGain * _aerodynamicGain);
    }

    /// <summary>
    /// Only a change of state acts. Unmuting does nothing here, and the next Update resumes the
    /// mix; muting zeroes the gain and stops both loops.
    /// </summary>
    public void SetMapMuted(bool muted)
    {
        if (_mapMuted == muted) return;
        _mapMuted = muted;
        if (!muted) return;
        _environmentGain = 0.0;
        _loop?.Stop();
        _underwater?.Silence();
    }

    /// <summary>
    /// Activate(None) clears the stream, so any later biome counts as a kind change and starts from
    /// zero gain.
    /// </summary>
    public void Silence()
    {
        _loop?.Stop();
        _environmentGain = 0.0;
        _aerodynamicGain = 1.0;
        _mapMuted = false;
        Activate(AmbienceKind.None);
        _underwater?.Silence();
    }

    public void Pause()
    {
        _loop?.Pause();
        _underwater?.Pause();
    }

    public void Resume()
    {
        _loop?.Resume();
        _underwater?.Resume();
    }

    /// <summary>
    /// Clearing the cached vessel and body forces a fresh target read on the next Update.
    /// </summary>
    public void Shutdown()
    {
        _targetVessel = null;
        _targetBody = null;
        _targetAge = double.PositiveInfinity;
        Silence();
        _underwater?.Shutdown();
        _loop?.Shutdown();
        _earthStream = null; _oceanStream = null; _windStream = null;
    }

    private void Activate(AmbienceKind kind)
    {
        _activeKind = kind;
        if (_loop == null) return;
        // None uses the earth volume, but gets a null stream below.
        _loop.MaxVolume = kind switch
        {
            AmbienceKind.Ocean => OceanBaseVolume,
            AmbienceKind.Wind => WindBaseVolume,
            _ => EarthBaseVolume,
        };
        _loop.SetStream(kind switch
        {
            AmbienceKind.Earth => _earthStream,
            AmbienceKind.Ocean => _oceanStream,
            AmbienceKind.Wind => _windStream,
            _ => null,
        });
    }

    /// <summary>
    /// Only a body with id "earth" is checked. A position within 1e-6 of the origin returns false
    /// before Atan2, which gives the longitude in radians from -π to π.
    /// </summary>
    private static bool EarthIceOrDesertAt(Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        if (body.Id != "earth") return false;
        var relative = vessel.State.Position;
        if (relative.LengthSquared <= 1.0e-12) return false;
        var longitude = Math.Atan2(relative.Y, relative.X);
        return GroundColorRingCache.IsIceOrDesertAt(body, longitude);
    }

    private enum AmbienceKind { None, Earth, Ocean, Wind }
}
