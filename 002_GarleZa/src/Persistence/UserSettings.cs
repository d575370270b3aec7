using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Persistence;

/// <summary>Persisted user preferences (JSON).</summary>
public sealed class UserSettings
{
    /// <summary>Allowed <see cref="FpsCap"/> values, lowest first.</summary>
    public static readonly int[] FpsCapOptions = { 30, 60, 120 };
    /// <summary>Default frame cap for settings migration and resets.</summary>
    public const int DefaultFpsCap = 60;
    /// <summary>Default root UI scale.</summary>
    public const double DefaultUiScale = 1.0;
    /// <summary>Smallest root UI scale offered in settings.</summary>
    public const double MinUiScale = 0.7;
    /// <summary>Largest root UI scale offered in settings.</summary>
    public const double MaxUiScale = 1.3;

    /// <summary>Frame rate cap.</summary>
    public int FpsCap { get; set; } = DefaultFpsCap;
    /// <summary>Vertical sync.</summary>
    public bool Vsync { get; set; } = true;
    /// <summary>Root UI scale.</summary>
    public double UiScale { get; set; } = DefaultUiScale;

    public bool LightMode { get; set; }

    /// <summary>Clamps a stored root UI scale to the supported settings range without trusting corrupt JSON.</summary>
    public static double ClampUiScale(double value)
    {
        // IsFinite is checked first because Math.Clamp passes NaN through unchanged. NaN and
        // ±Infinity fall back to DefaultUiScale, while finite values are bounded (5.0 becomes 1.3,
        // 0.2 becomes 0.7).
        return double.IsFinite(value)
            ? Math.Clamp(value, MinUiScale, MaxUiScale)
            : DefaultUiScale;
    }
    /// <summary>Anti-aliasing quality tier used by rendered scene and UI surfaces.</summary>
    public AntiAliasingLevel AntiAliasing { get; set; } = AntiAliasingLevel.Balanced;
    /// <summary>Whether launches consider gravity-assist routes around other bodies.</summary>
    public bool GravityAssistsEnabled { get; set; } = true;
    /// <summary>Display temperature unit.</summary>
    public TemperatureUnit TemperatureUnit { get; set; }
    /// <summary>Point-mass vs N-body target gravity in the sim.</summary>
    public GravityModel GravityModel { get; set; }
    /// <summary>Manual transfer/approach assist instead of snap-to-target.</summary>
    public bool ManualNavigation { get; set; }
    /// <summary>Last manual transfer mode (circular →/← or intercept).</summary>
    public ManualTransferMode ManualNavigationMode { get; set; }
    /// <summary>Approach vs encounter when manual mode is Intercept.</summary>
    public ApproachNode ManualNavigationNode { get; set; }

    /// <summary>Last saved altitude (km) per manual transfer mode key.</summary>
    public Dictionary<string, double> ManualNavigationAltitudes { get; set; } = new();

    /// <summary>Max circular ↔ prograde/retrograde nudges before fusing (reaching the moon).</summary>
    public int ManualNavigationMaxTurns { get; set; } = 12;

    /// <summary>Show the transfer ellipse + intercept marker; when off, only heading, target, and clock.</summary>
    public bool ManualNavigationShowTransfer { get; set; } = true;

    /// <summary>Show mode-switching hint lines below the nav strip.</summary>
    public bool ManualNavigationShowTips { get; set; } = true;

    /// <summary>
    /// This initializer does not go through the setter, so it must stay within the Min/Max range
    /// below and equal DefaultOrbitTrajectorySections.
    /// </summary>
    private int _orbitTrajectorySections = DefaultOrbitTrajectorySections;

    /// <summary>
    /// Number of trajectory chunks sampled in the map view (3…20). Higher looks smoother but costs more CPU.
    /// </summary>
    public int OrbitTrajectorySections
    {
        get => _orbitTrajectorySections;
        // Clamping in the setter also applies to values read back from JSON. For example, 50 is
        // stored as 20, and 0 or negative counts are stored as 3.
        set => _orbitTrajectorySections = Math.Clamp(value, MinOrbitTrajectorySections, MaxOrbitTrajectorySections);
    }

    public const int MinOrbitTrajectorySections = 3;
    /// <summary>
    /// Keep this equal to the _orbitTrajectorySections initializer so that a reset and a fresh
    /// instance agree.
    /// </summary>
    public const int DefaultOrbitTrajectorySections = 6;
    public const int MaxOrbitTrajectorySections = 20;
    public bool ShowPerfOverlay { get; set; }
    /// <summary>Show the live ping / relay health indicator on the control room screen.</summary>
    public bool ShowNetworkStats { get; set; }
    /// <summary>When the last frame passed the lag threshold, capture a snapshot.</summary>
    public bool LagSnapshotAutoOnStall { get; set; } = true;
    /// <summary>Camera shake from storage-bay door/ramp and low-altitude main-engine fire.</summary>
    public bool EngineCameraShake { get; set; } = true;
    /// <summary>World-space volumetric engine plume. When off, falls back to the static mesh plume.</summary>
    public bool ExperimentalVolumetricPlumes { get; set; } = true;
    /// <summary>Global day/night + sun-glint look.</summary>
    public bool DayNightLighting { get; set; } = true;
    /// <summary>
    /// Stable key string for the day/night lighting value. A value stored under an old string would
    /// not match a renamed one.
    /// </summary>
    internal const string DayNightLightingKey = "dayNightLightingOn";

    /// <summary>
    /// Debris simulation preference. Null means "auto-detect".
    /// </summary>
    public DebrisMode? DebrisMode { get; set; }

    /// <summary>Planet LOD preference. Null means the client picks a default.</summary>
    public PlanetResolutionMode? PlanetResolution { get; set; }

    /// <summary>Preferred kept share of launched debris. Clamped to 0..100; 0 disables debris.</summary>
    public const int DefaultDebrisKeepPercent = 100;
    public int DebrisKeepPercent
    {
        get => _debrisKeepPercent;
        // The upper bound is DefaultDebrisKeepPercent, so changing that constant also moves the
        // cap. For example, -5 is stored as 0 and 150 is stored as 100.
        set => _debrisKeepPercent = Math.Clamp(value, 0, DefaultDebrisKeepPercent);
    }
    /// <summary>
    /// This initializer bypasses the clamp, so it must stay within 0..DefaultDebrisKeepPercent.
    /// </summary>
    private int _debrisKeepPercent = DefaultDebrisKeepPercent;

    /// <summary>Master volume scalar (0..1) applied on top of every audio bus.</summary>
    public double VolumeMaster { get; set; } = 1.0;

    /// <summary>Sound-effects bus volume scalar (0..1).</summary>
    public double VolumeEffects { get; set; } = 1.0;

    /// <summary>Music/ambience bus volume scalar (0..1).</summary>
    public double VolumeMusic { get; set; } = 0.7;

    /// <summary>Draw always-on global map markers for distant vessels in player gameplay.</summary>
    public bool ShowDistantVesselMarkers { get; set; } = true;

    /// <summary>Live warp changes fade speed instead of changing in one sim step.</summary>
    public bool SlowMotionWarp { get; set; } = true;

    /// <summary>Ignition sets the first engine slider to full.</summary>
    public bool IgnitionFullThrottle { get; set; } = true;

    /// <summary>Fullscreen playfield mode.</summary>
    public bool Fullscreen { get; set; }

    /// <summary>Preferred mobile app orientation while the app is in foreground.</summary>
    public ScreenOrientationMode ScreenOrientation { get; set; }

    /// <summary>Allow anonymous coarse analytics. Disabled by default until the player explicitly opts in.</summary>
    public bool AnonymousAnalyticsEnabled { get; set; }

    /// <summary>Version of the first-run analytics disclosure the player has already seen.</summary>
    public int AnalyticsNoticeVersion { get; set; }

    /// <summary>The current analytics disclosure version.</summary>
    public const int CurrentAnalyticsNoticeVersion = 2;

    /// <summary>Sandbox option: skip part-overlap rejection when assembling a new vehicle.</summary>
    public bool CheatPartClipping { get; set; }

    public ChatDisplayMode ChatDisplay { get; set; }

    /// <summary>Enlarge part touch targets on mobile.</summary>
    public bool EnlargeMobilePartTouchTargets { get; set; } = true;

    /// <summary>Touch: scale on circular transform handles and their hit radius (0.75–2.0, default 1.0).</summary>
    public double EditorHandleGrabScale { get; set; } = 1.0;
    public const double MinEditorHandleGrabScale = 0.75;
    public const double MaxEditorHandleGrabScale = 2.0;
    /// <summary>
    /// The EditorHandleGrabScale setter stores values as given, so the 0.75–2.0 range holds only
    /// where this method is applied.
    /// </summary>
    public static double ClampEditorHandleGrabScale(double value)
    {
        // Non-finite input falls back to 1.0, the property's default. Finite input is bounded, so
        // 3.0 becomes 2.0 and 0.5 becomes 0.75.
        return double.IsFinite(value)
            ? Math.Clamp(value, MinEditorHandleGrabScale, MaxEditorHandleGrabScale)
            : 1.0;
    }

    /// <summary>Touch: pick parts by dragging a rectangle over them. Off = a drag picks just the one part under it.</summary>
    public bool BuilderLassoTouchSelect { get; set; }

    /// <summary>Re-snap attached decals when resizing or moving a part.</summary>
    public bool BuilderSnapDecals { get; set; } = true;

    /// <summary>When on, only whole decals can be selected and moved.</summary>
    public bool BuilderDecalOnlySelection { get; set; } = true;

    /// <summary>Resizing a part that another part rests on slides the upper part so it keeps touching.</summary>
    public bool BuilderResizePushesParts { get; set; } = true;

    /// <summary>Placement precision: legacy continuous drop, recommended snap, or exact attach-port alignment.</summary>
    public PlacementPrecision BuilderPlacementPrecision { get; set; }

    /// <summary>Dragging a part back onto the palette panel removes it from the vehicle.</summary>
    public bool BuilderDropOnPaletteDeletes { get; set; } = true;

    /// <summary>Double-clicking a part also selects every part connected to it.</summary>
    public bool BuilderDoubleTapSelectsConnected { get; set; } = true;

    /// <summary>Show part collider wireframes in Builder.</summary>
    public bool BuilderShowColliders { get; set; }
    /// <summary>
    /// These overlay toggles default to off, like BuilderShowColliders.
    /// </summary>
    public bool BuilderShowCentreOfMass { get; set; }
    public bool BuilderShowAeroCentre { get; set; }
    public bool BuilderShowThrustCentre { get; set; }

    /// <summary>Flight/Map body-studio orbit-shape preview (ellipse, parabola, or hyperbola).</summary>
    public BodyStudioOrbitShape BodyStudioOrbitShape { get; set; }
    /// <summary>Flight/Map body-studio day/night override; null follows app lighting.</summary>
    public bool? BodyStudioDayNight { get; set; }

    /// <summary>
    /// This sets the length of the default SavedColorSlots array only. A deserialized array
    /// replaces it whole, and its length is not checked here.
    /// </summary>
    public const int ColorSlotCount = 8;

    /// <summary>Persisted RGBA8888 palette slots.</summary>
    public uint[] SavedColorSlots { get; set; } = new uint[ColorSlotCount];

    /// <summary>Recently used program-label values. Most recent first.</summary>
    public List<string> SavedProgramValues { get; set; } = new();
    /// <summary>
    /// Cap for SavedProgramValues. Nothing in this class trims the list, so the limit holds only
    /// where values are added.
    /// </summary>
    public const int MaxSavedProgramValues = 24;

    /// <summary>Vehicle-shell "bases" — named, reusable shells the player keeps apart from stock ones.</summary>
    public Dictionary<string, List<string>> AuthoringBases { get; set; } = new();

    /// <summary>Bundled demo mods that have already been added at least once.</summary>
    public HashSet<string> BundledModsSeen { get; set; } = new();

    /// <summary>User keyboard-binding overrides keyed by <c>"KeyboardRegion/ActionName"</c>; value is the packed chord.
    /// Empty map means every action uses its built-in default.</summary>
    public Dictionary<string, long> KeyBindingOverrides { get; set; } = new();

    /// <summary>Flag decal id; preserved for old saves.</summary>
    public string PlantFlagDecalId { get; set; }
    /// <summary>Map stock-body category keys hidden from labels and map lists.</summary>
    public HashSet<string> MapHiddenBodyCategories { get; set; } = new() { "asteroids", "kuiperBelt" };
    /// <summary>Player display name. No default — unset until the player enters one.</summary>
    public string PlayerName { get; set; }
    /// <summary>UI language code (e.g. "en"). Empty = not yet chosen.</summary>
    public string? Language { get; set; }
    /// <summary>Ties the vehicle name to the player name (see <see cref="PlayerName"/>) as whoever created it.</summary>
    public bool HangarNameLinked { get; set; }
    /// <summary>Name of the player who created an <see cref="HangarNameLinked"/> vehicle. Empty when not linked.</summary>
    public string HangarNameCreator { get; set; }
    /// <summary>Remembers explicit exceptions for joining sessions with different content.</summary>
    public bool JoinWithDifferentContent { get; set; }

    /// <summary>Paint preferences.</summary>
    public PaintPreferences Paint { get; set; } = new();

    /// <summary>Long-press readout customization. See <see cref="ReadoutLayout"/>.</summary>
    public ReadoutLayout Readout { get; set; } = new();

    /// <summary>HUD settings preferences. See <see cref="HudSettings"/>.</summary>
    public HudSettings Hud { get; set; } = new();
}
