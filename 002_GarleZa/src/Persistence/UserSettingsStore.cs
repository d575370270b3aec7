/*
 * Loads and saves the user's preferences as one JSON object in a settings file, either under the
 * application root or under a root given to the constructor. Load builds a fresh UserSettings and
 * copies in only the values that read cleanly and pass range or option checks, so anything else
 * keeps its default. Load and Save share state: a read failure makes the next Save throw, and
 * unparsable or partly invalid text is kept in memory and written to a uniquely named recovery
 * file before the next Save replaces the settings file. Save writes keys in a fixed order and
 * sorts dictionary and set contents ordinally.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public sealed partial class UserSettingsStore
{
    /// <summary>
    /// Name of the settings file; recovery backups written by Save go in the same folder under
    /// their own unique names.
    /// </summary>
    const string FileName = "settings.json";
    /// <summary>
    /// Normalized root folder chosen at construction; when null, FilePath falls back to
    /// AppPaths.Root.
    /// </summary>
    readonly string? _rootOverride;
    /// <summary>
    /// Raised during a Load when a container key holds the wrong kind of JSON node or an
    /// authoringBases entry is malformed, so the load still succeeds but a recovery warning and
    /// backup are arranged.
    /// </summary>
    bool _invalidValues;
    /// <summary>
    /// Set when the file existed but could not be read; Save checks it so it does not replace a
    /// file whose contents were never seen.
    /// </summary>
    bool _readFailed;
    /// <summary>
    /// Original file text kept after a failed parse or a partial recovery; Save writes it to a
    /// backup once and then clears it.
    /// </summary>
    string? _recoveryContents;
    /// <summary>
    /// Warning text from the most recent Load, or null when the file loaded cleanly or did not
    /// exist.
    /// </summary>
    public string? RecoveryWarning { get; private set; }
    /// <summary>
    /// A null override leaves the root to be resolved from AppPaths.Root each time FilePath is
    /// read.
    /// </summary>
    public UserSettingsStore(string? rootOverride = null)
    {
        _rootOverride = rootOverride is null ? null : StoragePaths.Normalize(rootOverride);
    }
    /// <summary>
    /// Computed on every access, so with no override it follows AppPaths.Root even if that changes
    /// after construction.
    /// </summary>
    string FilePath => Path.Combine(_rootOverride ?? AppPaths.Root, FileName);

    /// <summary>
    /// Each key is read on its own: a missing key, a value of the wrong type or an unknown option
    /// leaves that field at its UserSettings default, while the other keys still load.
    /// </summary>
    public UserSettings Load()
    {
        var path = FilePath;
        // Clears the state left by any earlier Load so warnings and backups reflect only this
        // file.
        _invalidValues = false;
        _readFailed = false;
        _recoveryContents = null;
        RecoveryWarning = null;
        // A missing file is a normal first run: defaults come back with no warning, and Save will
        // be allowed to create the file.
        if (!File.Exists(path)) return new UserSettings();
        // Declared outside the try so the catch blocks can keep the text for a backup once it has
        // been read.
        string? raw = null;
        try
        {
            raw = File.ReadAllText(path);
            // A valid document whose root is an array or a scalar is treated like malformed JSON,
            // so it takes the same catch path with defaults and a backup.
            if (JsonNode.Parse(raw) is not JsonObject root) throw new JsonException("Settings must be a JSON object.");
            var s = new UserSettings();
            // Only caps listed in UserSettings.FpsCapOptions are accepted; any other number keeps
            // the default rather than being rounded to the nearest option.
            if (TryRead<int>(root, "fpsCap", out var fpsCap)
                && Array.IndexOf(UserSettings.FpsCapOptions, fpsCap) >= 0) s.FpsCap = fpsCap;
            if (TryRead<double>(root, "uiScale", out var uiScale))
                s.UiScale = UserSettings.ClampUiScale(uiScale);
            if (TryRead<bool>(root, "lightMode", out var light)) s.LightMode = light;
            if (TryRead<bool>(root, "vsync", out var vsync)) s.Vsync = vsync;
            // Option strings are matched exactly and case-sensitively; an unknown string falls to
            // the discard arm, which assigns back the default the new object already holds.
            if (TryRead<string>(root, "chatDisplay", out var chat))
                s.ChatDisplay = chat switch
                {
                    "always" => ChatDisplayMode.Always,
                    "hidden" => ChatDisplayMode.Hidden,
                    "recent" => ChatDisplayMode.Recent,
                    _ => s.ChatDisplay
                };
            if (TryRead<string>(root, "temperatureUnit", out var tempUnit))
                s.TemperatureUnit = tempUnit switch
                {
                    "fahrenheit" => TemperatureUnit.Fahrenheit,
                    "celsius" => TemperatureUnit.Celsius,
                    _ => s.TemperatureUnit
                };
            if (TryRead<string>(root, "antiAliasing", out var aa))
                s.AntiAliasing = aa switch
                {
                    "off" => AntiAliasingLevel.Off,
                    "quality" => AntiAliasingLevel.Quality,
                    "balanced" => AntiAliasingLevel.Balanced,
                    _ => s.AntiAliasing
                };
            if (TryRead<string>(root, "gravityModel", out var gravity))
                s.GravityModel = gravity switch
                {
                    "nbody" => GravityModel.NBody,
                    "patchedConics" => GravityModel.PatchedConics,
                    _ => s.GravityModel
                };
            if (TryRead<bool>(root, "gravityAssistsEnabled", out var gravityAssists))
                s.GravityAssistsEnabled = gravityAssists;
            if (TryRead<bool>(root, "manualNavigation", out var manualNav))
                s.ManualNavigation = manualNav;
            if (TryRead<string>(root, "manualNavigationMode", out var manualMode))
                s.ManualNavigationMode = manualMode switch
                {
                    "flyby" => ManualTransferMode.Flyby,
                    "rendezvous" => ManualTransferMode.Rendezvous,
                    _ => s.ManualNavigationMode
                };
            // Clamped to 0..24, so 30 becomes 24 and -3 becomes 0.
            if (TryRead<int>(root, "manualNavigationMaxTurns", out var manualTurns))
                s.ManualNavigationMaxTurns = Math.Clamp(manualTurns, 0, 24);
            if (TryRead<string>(root, "manualNavigationNode", out var manualNode))
                s.ManualNavigationNode = manualNode switch
                {
                    "ascending" => ApproachNode.Ascending,
                    "descending" => ApproachNode.Descending,
                    "any" => ApproachNode.Any,
                    _ => s.ManualNavigationNode
                };
            if (TryRead<bool>(root, "manualNavigationShowTransfer", out var manualTransfer))
                s.ManualNavigationShowTransfer = manualTransfer;
            if (TryRead<bool>(root, "manualNavigationShowTips", out var manualTips))
                s.ManualNavigationShowTips = manualTips;
            // Each altitude is kept only when it is a finite number above zero; bad entries are
            // skipped quietly and do not set the invalid-values flag.
            if (ReadContainer<JsonObject>(root, "manualNavigationAltitudes") is { } manualAltitudes)
                foreach (var entry in manualAltitudes)
                    if (entry.Value is JsonValue altitude && altitude.TryGetValue<double>(out var metres)
                        && double.IsFinite(metres) && metres > 0)
                        s.ManualNavigationAltitudes[entry.Key] = metres;
            if (TryRead<int>(root, "orbitTrajectorySections", out var sections))
                s.OrbitTrajectorySections = sections;
            if (TryRead<bool>(root, "engineCameraShake", out var shake)) s.EngineCameraShake = shake;
            if (TryRead<bool>(root, "slowMotionWarp", out var slowMo)) s.SlowMotionWarp = slowMo;
            if (TryRead<bool>(root, "ignitionFullThrottle", out var igniteFull))
                s.IgnitionFullThrottle = igniteFull;
            if (TryRead<bool>(root, "showDistantVesselMarkers", out var distantMarkers))
                s.ShowDistantVesselMarkers = distantMarkers;
            if (TryRead<bool>(root, "experimentalVolumetricPlumes", out var volumetric))
                s.ExperimentalVolumetricPlumes = volumetric;
            // The JSON key dayNightLightingOn maps to the DayNightLighting property; Save writes
            // the same key.
            if (TryRead<bool>(root, "dayNightLightingOn", out var dayNight)) s.DayNightLighting = dayNight;
            if (TryRead<string>(root, "debrisMode", out var debris))
                s.DebrisMode = debris switch
                {
                    "explode" => DebrisMode.Explode,
                    "keep" => DebrisMode.Keep,
                    _ => s.DebrisMode
                };
            if (TryRead<string>(root, "planetResolution", out var resolution))
                s.PlanetResolution = resolution switch
                {
                    "full" => PlanetResolutionMode.Full,
                    "balanced" => PlanetResolutionMode.Balanced,
                    _ => s.PlanetResolution
                };
            if (TryRead<int>(root, "debrisKeepPercent", out var keepPercent))
                s.DebrisKeepPercent = keepPercent;
            if (TryRead<bool>(root, "fullscreen", out var fullscreen)) s.Fullscreen = fullscreen;
            if (TryRead<string>(root, "screenOrientation", out var screenOrientation))
                s.ScreenOrientation = screenOrientation switch
                {
                    "portrait" => ScreenOrientationMode.Portrait,
                    "landscape" => ScreenOrientationMode.Landscape,
                    "auto" => ScreenOrientationMode.Auto,
                    _ => s.ScreenOrientation
                };
            if (TryRead<bool>(root, "anonymousAnalyticsEnabled", out var analyticsEnabled))
                s.AnonymousAnalyticsEnabled = analyticsEnabled;
            // Negative versions are floored to 0, so -5 reads as 0.
            if (TryRead<int>(root, "analyticsNoticeVersion", out var analyticsNotice))
                s.AnalyticsNoticeVersion = Math.Max(0, analyticsNotice);
            if (TryRead<bool>(root, "showPerfOverlay", out var perf)) s.ShowPerfOverlay = perf;
            if (TryRead<bool>(root, "showNetworkStats", out var net)) s.ShowNetworkStats = net;
            if (TryRead<bool>(root, "lagSnapshotAutoOnStall", out var autoSnap))
                s.LagSnapshotAutoOnStall = autoSnap;
            // Each volume prefers the current key and falls back to the older one, then clamps to
            // 0..1, so 1.4 becomes 1.
            if (ReadNumber(root, "masterVolume", "volumeMaster") is { } volume)
                s.VolumeMaster = Math.Clamp(volume, 0, 1);
            if (ReadNumber(root, "effectsVolume", "volumeEffects") is { } effectsVolume)
                s.VolumeEffects = Math.Clamp(effectsVolume, 0, 1);
            if (ReadNumber(root, "musicVolume", "volumeMusic") is { } musicVolume)
                s.VolumeMusic = Math.Clamp(musicVolume, 0, 1);
            if (TryRead<string>(root, "plantFlagDecalId", out var flag)
                && !string.IsNullOrWhiteSpace(flag)) s.PlantFlagDecalId = flag;
            // The value is trimmed before the check, so " auto " is skipped like "auto" and " en "
            // is stored as "en"; blank or auto keeps the default.
            if (TryRead<string>(root, "language", out var language)
                && !string.IsNullOrWhiteSpace(language)
                && language.Trim() != "auto") s.Language = language.Trim();
            // Blank names are ignored and kept names are trimmed; the hangar creator name further
            // down is only checked for blankness, not trimmed.
            if (TryRead<string>(root, "playerName", out var playerName)
                && !string.IsNullOrWhiteSpace(playerName))
                s.PlayerName = playerName.Trim();
            if (TryRead<bool>(root, "hangarNameLinked", out var hangarNameLinked))
                s.HangarNameLinked = hangarNameLinked;
            if (TryRead<string>(root, "hangarNameCreator", out var hangarNameCreator)
                && !string.IsNullOrWhiteSpace(hangarNameCreator))
                s.HangarNameCreator = hangarNameCreator;
            if (TryRead<bool>(root, "joinWithDifferentContent", out var joinDifferent))
                s.JoinWithDifferentContent = joinDifferent;
            if (TryRead<bool>(root, "cheatPartClipping", out var clip))
                s.CheatPartClipping = clip;
            if (TryRead<bool>(root, "enlargeMobilePartTouchTargets", out var enlargeHandles))
                s.EnlargeMobilePartTouchTargets = enlargeHandles;
            if (TryRead<double>(root, "editorHandleGrabScale", out var grabScale))
                s.EditorHandleGrabScale = UserSettings.ClampEditorHandleGrabScale(grabScale);
            if (TryRead<bool>(root, "builderLassoTouchSelect", out var lassoTouch))
                s.BuilderLassoTouchSelect = lassoTouch;
            if (TryRead<bool>(root, "builderDecalOnlySelection", out var decalOnly))
                s.BuilderDecalOnlySelection = decalOnly;
            if (TryRead<bool>(root, "builderSnapDecals", out var snapDecals))
                s.BuilderSnapDecals = snapDecals;
            if (TryRead<bool>(root, "builderResizePushesParts", out var resizePushes))
                s.BuilderResizePushesParts = resizePushes;
            if (TryRead<bool>(root, "builderDropOnPaletteDeletes", out var dropDelete))
                s.BuilderDropOnPaletteDeletes = dropDelete;
            if (TryRead<bool>(root, "builderDoubleTapSelectsConnected", out var connSelect))
                s.BuilderDoubleTapSelectsConnected = connSelect;
            // Read directly instead of through TryRead and compared after trimming and
            // lower-casing, so "FREE" maps to Free; any other string, including a JSON null
            // string, becomes Grid, which Save never writes out.
            if (root["builderPlacementPrecision"] is JsonValue precVal
                && precVal.TryGetValue<string>(out var precRaw))
                s.BuilderPlacementPrecision = (precRaw?.Trim().ToLowerInvariant()) switch
                {
                    "0.1" => PlacementPrecision.Tenth,
                    "0.05" => PlacementPrecision.Twentieth,
                    "0.01" => PlacementPrecision.Centi,
                    "free" => PlacementPrecision.Free,
                    _ => PlacementPrecision.Grid,
                };
            if (TryRead<bool>(root, "builderShowColliders", out var showColliders))
                s.BuilderShowColliders = showColliders;
            if (TryRead<bool>(root, "builderShowCentreOfMass", out var showCoM))
                s.BuilderShowCentreOfMass = showCoM;
            if (TryRead<bool>(root, "builderShowAeroCentre", out var showAero))
                s.BuilderShowAeroCentre = showAero;
            if (TryRead<bool>(root, "builderShowThrustCentre", out var showThrust))
                s.BuilderShowThrustCentre = showThrust;
            // The string key wins when it reads as a string; only otherwise is the older boolean
            // consulted, where true maps to SemiMajorAxis and false to Apsides.
            if (TryRead<string>(root, "bodyStudioOrbitShape", out var orbitShape))
                s.BodyStudioOrbitShape = orbitShape switch
                {
                    "semiMajorAxis" => BodyStudioOrbitShape.SemiMajorAxis,
                    "period" => BodyStudioOrbitShape.Period,
                    "apsides" => BodyStudioOrbitShape.Apsides,
                    _ => s.BodyStudioOrbitShape,
                };
            else if (TryRead<bool>(root, "bodyStudioOrbitBySemiMajorAxis", out var orbitBySma))
                s.BodyStudioOrbitShape = orbitBySma ? BodyStudioOrbitShape.SemiMajorAxis : BodyStudioOrbitShape.Apsides;
            if (TryRead<bool>(root, "bodyStudioDayNight", out var studioDayNight))
                s.BodyStudioDayNight = studioDayNight;
            // Runs after musicVolume is read, so a false musicEnabled mutes music even when a
            // volume was stored; Save never writes this key.
            if (TryRead<bool>(root, "musicEnabled", out var music) && !music) s.VolumeMusic = 0;
            // Maps a category key to a list of ids. An entry with an empty key or a non-array
            // value marks the file as invalid and is skipped.
            if (ReadContainer<JsonObject>(root, "authoringBases") is { } authoringBases)
            {
                foreach (var entry in authoringBases)
                {
                    if (string.IsNullOrEmpty(entry.Key)
                        || entry.Value is not JsonArray rawList)
                    {
                        _invalidValues = true;
                        continue;
                    }
                    var recent = new List<string>();
                    foreach (var item in rawList)
                    {
                        // Drops non-strings, empty ids, an id equal to its own category key, and
                        // repeats, keeping first-seen order; for key "a", ["b","a","b",""] yields
                        // ["b"].
                        if (item is not JsonValue value || !value.TryGetValue<string>(out var id)
                            || string.IsNullOrEmpty(id) || id == entry.Key || recent.Contains(id)) continue;
                        recent.Add(id);
                    }
                    // Categories left with no usable ids are not stored, which matches Save
                    // skipping empty lists.
                    if (recent.Count > 0) s.AuthoringBases[entry.Key] = recent;
                }
            }
            // Non-string or empty entries are dropped without marking the file invalid.
            if (ReadContainer<JsonArray>(root, "bundledModsSeen") is { } bundled)
                foreach (var item in bundled)
                    if (item is JsonValue value && value.TryGetValue<string>(out var id)
                        && !string.IsNullOrEmpty(id)) s.BundledModsSeen.Add(id);
            // A binding of 0 is skipped, so only non-zero overrides are loaded.
            if (ReadContainer<JsonObject>(root, "keyBindings") is { } bindings)
                foreach (var kvp in bindings)
                    if (kvp.Value is JsonValue value && value.TryGetValue<long>(out var binding)
                        && binding != 0) s.KeyBindingOverrides[kvp.Key] = binding;
            // Reads at most the first eight entries and keeps each at its own index; an entry
            // outside 0..uint.MaxValue is skipped, so [-1, 255] leaves slot 0 untouched and sets
            // slot 1 to 255.
            if (ReadContainer<JsonArray>(root, "savedColorSlots") is { } slots)
                for (int i = 0; i < slots.Count && i < 8; i++)
                    if (slots[i] is JsonValue v && v.TryGetValue<long>(out long colour)
                        && colour >= 0 && colour <= uint.MaxValue)
                        s.SavedColorSlots[i] = (uint)colour;
            // Keeps file order, drops blanks and exact duplicates, and stops once 24 values are
            // held, so any later entries are not read.
            if (ReadContainer<JsonArray>(root, "savedProgramValues") is { } programValues)
                foreach (var item in programValues)
                {
                    if (s.SavedProgramValues.Count >= 24) break;
                    if (item is JsonValue value && value.TryGetValue<string>(out var source)
                        && !string.IsNullOrWhiteSpace(source)
                        && !s.SavedProgramValues.Contains(source))
                        s.SavedProgramValues.Add(source);
                }
            // Nested paint, readout and HUD objects are decoded by their codecs; a non-object
            // value there marks the file invalid through ReadContainer.
            if (ReadContainer<JsonObject>(root, "paint") is { } paint)
                s.Paint = PaintPreferencesCodec.Decode(paint);
            if (ReadContainer<JsonObject>(root, "readout") is { } readout)
                s.Readout = ReadoutLayoutCodec.Decode(readout);
            if (ReadContainer<JsonObject>(root, "hud") is { } hud)
                s.Hud = HudLayoutCodec.DecodeSettings(hud);
            if (ReadContainer<JsonArray>(root, "mapHiddenBodyCategories") is { } hiddenCategories)
            {
                // The stored list replaces the defaults instead of adding to them, so an empty
                // array means nothing is hidden; when the key is absent the defaults remain.
                s.MapHiddenBodyCategories.Clear();
                foreach (var item in hiddenCategories)
                    if (item is JsonValue value && value.TryGetValue<string>(out var category)
                        && !string.IsNullOrEmpty(category))
                        s.MapHiddenBodyCategories.Add(category);
            }
            // Valid values are still returned, but the raw text is kept so Save can back it up
            // before overwriting it.
            if (_invalidValues)
            {
                _recoveryContents = raw;
                RecoveryWarning = Loc.T("Some settings were invalid; valid preferences were retained. The original file will be backed up before saving.");
            }
            return s;
        }
        catch (JsonException)
        {
            // raw holds the file text, which goes to a backup on the next Save while defaults are
            // used.
            _recoveryContents = raw;
            RecoveryWarning = Loc.T("Settings could not be parsed; defaults were loaded. The original file will be backed up before saving.");
            return new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No text is kept here; the flag makes Save throw so the unread file is not replaced
            // with defaults.
            _readFailed = true;
            RecoveryWarning = Loc.F<string>("Settings could not be read: {0}", ex.Message);
            return new UserSettings();
        }
    }
    /// <summary>
    /// Throws IOException if the last Load could not read the file. Otherwise it writes any pending
    /// recovery backup and then rewrites the whole settings file, so keys this method does not
    /// write are not kept.
    /// </summary>
    public void Save(UserSettings settings)
    {
        if (_readFailed) throw new IOException("Cannot replace settings that could not be read.");
        // The backup is written before the main file is replaced, and its GUID "N" name (32 hex
        // digits) keeps it from overwriting earlier backups; clearing the field makes later saves
        // skip this step.
        if (_recoveryContents is not null)
        {
            AppPaths.WriteAllTextAtomic(Path.Combine(Path.GetDirectoryName(FilePath)!,
                $"settings.recovery-{Guid.NewGuid():N}.json"), _recoveryContents, overwrite: true);
            _recoveryContents = null;
        }
        // Option strings mirror the ones Load parses, so values round-trip; each switch's discard
        // arm supplies the string for every remaining value, for example any chat mode other than
        // Always or Hidden is written as "recent". The scale values are clamped again, so an
        // out-of-range value in memory is not persisted.
        var root = new JsonObject
        {
            ["fpsCap"] = AotJson.V(settings.FpsCap),
            ["uiScale"] = AotJson.V(UserSettings.ClampUiScale(settings.UiScale)),
            ["lightMode"] = AotJson.V(settings.LightMode),
            ["vsync"] = AotJson.V(settings.Vsync),
            ["chatDisplay"] = AotJson.V(settings.ChatDisplay switch
            {
                ChatDisplayMode.Always => "always",
                ChatDisplayMode.Hidden => "hidden",
                _ => "recent"
            }),
            ["temperatureUnit"] = AotJson.V(settings.TemperatureUnit == TemperatureUnit.Fahrenheit ? "fahrenheit" : "celsius"),
            ["antiAliasing"] = AotJson.V(settings.AntiAliasing switch
            {
                AntiAliasingLevel.Off => "off",
                AntiAliasingLevel.Quality => "quality",
                _ => "balanced"
            }),
            ["gravityModel"] = AotJson.V(settings.GravityModel == GravityModel.NBody
                ? "nbody" : "patchedConics"),
            ["gravityAssistsEnabled"] = AotJson.V(settings.GravityAssistsEnabled),
            ["manualNavigation"] = AotJson.V(settings.ManualNavigation),
            ["manualNavigationMode"] = AotJson.V(settings.ManualNavigationMode == ManualTransferMode.Flyby
                ? "flyby" : "rendezvous"),
            ["manualNavigationMaxTurns"] = AotJson.V(settings.ManualNavigationMaxTurns),
            ["manualNavigationNode"] = AotJson.V(settings.ManualNavigationNode switch
            {
                ApproachNode.Ascending => "ascending",
                ApproachNode.Descending => "descending",
                _ => "any"
            }),
            ["manualNavigationShowTransfer"] = AotJson.V(settings.ManualNavigationShowTransfer),
            ["manualNavigationShowTips"] = AotJson.V(settings.ManualNavigationShowTips),
            ["showPerfOverlay"] = AotJson.V(settings.ShowPerfOverlay),
            ["showNetworkStats"] = AotJson.V(settings.ShowNetworkStats),
            ["lagSnapshotAutoOnStall"] = AotJson.V(settings.LagSnapshotAutoOnStall),
            ["engineCameraShake"] = AotJson.V(settings.EngineCameraShake),
            ["showDistantVesselMarkers"] = AotJson.V(settings.ShowDistantVesselMarkers),
            ["slowMotionWarp"] = AotJson.V(settings.SlowMotionWarp),
            ["ignitionFullThrottle"] = AotJson.V(settings.IgnitionFullThrottle),
            ["experimentalVolumetricPlumes"] = AotJson.V(settings.ExperimentalVolumetricPlumes),
            ["dayNightLightingOn"] = AotJson.V(settings.DayNightLighting),
            ["fullscreen"] = AotJson.V(settings.Fullscreen),
            ["screenOrientation"] = AotJson.V(settings.ScreenOrientation switch
            {
                ScreenOrientationMode.Landscape => "landscape",
                ScreenOrientationMode.Auto => "auto",
                _ => "portrait"
            }),
            ["anonymousAnalyticsEnabled"] = AotJson.V(settings.AnonymousAnalyticsEnabled),
            ["analyticsNoticeVersion"] = AotJson.V(settings.AnalyticsNoticeVersion),
            ["masterVolume"] = AotJson.V(settings.VolumeMaster),
            ["effectsVolume"] = AotJson.V(settings.VolumeEffects),
            ["musicVolume"] = AotJson.V(settings.VolumeMusic),
            ["cheatPartClipping"] = AotJson.V(settings.CheatPartClipping),
            ["enlargeMobilePartTouchTargets"] = AotJson.V(settings.EnlargeMobilePartTouchTargets),
            ["editorHandleGrabScale"] = AotJson.V(UserSettings.ClampEditorHandleGrabScale(settings.EditorHandleGrabScale)),
            ["builderLassoTouchSelect"] = AotJson.V(settings.BuilderLassoTouchSelect),
            ["builderDecalOnlySelection"] = AotJson.V(settings.BuilderDecalOnlySelection),
            ["builderSnapDecals"] = AotJson.V(settings.BuilderSnapDecals),
            ["builderResizePushesParts"] = AotJson.V(settings.BuilderResizePushesParts),
            ["builderDropOnPaletteDeletes"] = AotJson.V(settings.BuilderDropOnPaletteDeletes),
            ["builderDoubleTapSelectsConnected"] = AotJson.V(settings.BuilderDoubleTapSelectsConnected),
            ["builderShowColliders"] = AotJson.V(settings.BuilderShowColliders),
            ["builderShowCentreOfMass"] = AotJson.V(settings.BuilderShowCentreOfMass),
            ["builderShowAeroCentre"] = AotJson.V(settings.BuilderShowAeroCentre),
            ["builderShowThrustCentre"] = AotJson.V(settings.BuilderShowThrustCentre),
            ["bodyStudioOrbitShape"] = AotJson.V(settings.BodyStudioOrbitShape switch
            {
                BodyStudioOrbitShape.SemiMajorAxis => "semiMajorAxis",
                BodyStudioOrbitShape.Period => "period",
                _ => "apsides",
            }),
            ["plantFlagDecalId"] = AotJson.V(settings.PlantFlagDecalId),
            ["playerName"] = AotJson.V(settings.PlayerName),
            ["language"] = AotJson.V(settings.Language),
            ["hangarNameLinked"] = AotJson.V(settings.HangarNameLinked),
            ["hangarNameCreator"] = AotJson.V(settings.HangarNameCreator),
            ["joinWithDifferentContent"] = AotJson.V(settings.JoinWithDifferentContent),
        };
        // Nullable settings are written only when set, so a null value leaves the key absent and
        // Load keeps the default.
        if (settings.BodyStudioDayNight is { } studioDayNight)
            root["bodyStudioDayNight"] = AotJson.V(studioDayNight);
        root["orbitTrajectorySections"] = AotJson.V(settings.OrbitTrajectorySections);
        // Grid is stored by leaving the key out; the other levels use the same strings Load
        // recognizes.
        if (settings.BuilderPlacementPrecision != PlacementPrecision.Grid)
            root["builderPlacementPrecision"] = AotJson.V(settings.BuilderPlacementPrecision switch
            {
                PlacementPrecision.Tenth => "0.1",
                PlacementPrecision.Twentieth => "0.05",
                PlacementPrecision.Centi => "0.01",
                _ => "free",
            });
        if (settings.DebrisMode is { } debrisMode)
            root["debrisMode"] = AotJson.V(debrisMode == DebrisMode.Explode ? "explode" : "keep");
        if (settings.PlanetResolution is { } planetResolution)
            root["planetResolution"] = AotJson.V(planetResolution == PlanetResolutionMode.Balanced
                ? "balanced" : "full");
        root["debrisKeepPercent"] = AotJson.V(settings.DebrisKeepPercent);
        // Categories are written in ordinal order and empty lists are skipped, so the output does
        // not depend on dictionary order; ids inside a list keep their stored order.
        var authoringBases = new JsonObject();
        var categories = new List<string>(settings.AuthoringBases.Keys);
        categories.Sort(StringComparer.Ordinal);
        foreach (var category in categories)
        {
            var recent = settings.AuthoringBases[category];
            if (recent.Count == 0) continue;
            var list = new JsonArray();
            foreach (var id in recent) AotJson.Add(list, id);
            authoringBases[category] = list;
        }
        if (authoringBases.Count > 0) root["authoringBases"] = authoringBases;
        if (settings.BundledModsSeen.Count > 0)
        {
            var seen = new JsonArray();
            var ids = new List<string>(settings.BundledModsSeen);
            ids.Sort(StringComparer.Ordinal);
            foreach (var id in ids) AotJson.Add(seen, id);
            root["bundledModsSeen"] = seen;
        }
        if (settings.ManualNavigationAltitudes.Count > 0)
        {
            var altitudes = new JsonObject();
            var keys = new List<string>(settings.ManualNavigationAltitudes.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (var key in keys)
                altitudes[key] = AotJson.V(settings.ManualNavigationAltitudes[key]);
            root["manualNavigationAltitudes"] = altitudes;
        }
        if (settings.KeyBindingOverrides.Count > 0)
        {
            var bindings = new JsonObject();
            var actions = new List<string>(settings.KeyBindingOverrides.Keys);
            actions.Sort(StringComparer.Ordinal);
            foreach (var action in actions)
                bindings[action] = AotJson.V(settings.KeyBindingOverrides[action]);
            root["keyBindings"] = bindings;
        }
        // The array is written only if at least one slot is non-zero, and then all slots are
        // written, zeros included, so each position lines up with Load's index-based read.
        bool anySlotStored = false;
        foreach (uint slot in settings.SavedColorSlots)
            if (slot != 0) { anySlotStored = true; break; }
        if (anySlotStored)
        {
            var arr = new JsonArray();
            foreach (uint slot in settings.SavedColorSlots)
                AotJson.Add(arr, (long)slot);
            root["savedColorSlots"] = arr;
        }
        // Program values keep their stored order rather than being sorted.
        if (settings.SavedProgramValues.Count > 0)
        {
            var values = new JsonArray();
            foreach (var source in settings.SavedProgramValues) AotJson.Add(values, source);
            root["savedProgramValues"] = values;
        }
        // Written even when empty, because Load treats an empty array as "clear the defaults"
        // while a missing key keeps them.
        var hidden = new JsonArray();
        var hiddenIds = new List<string>(settings.MapHiddenBodyCategories);
        hiddenIds.Sort(StringComparer.Ordinal);
        foreach (var id in hiddenIds) AotJson.Add(hidden, id);
        root["mapHiddenBodyCategories"] = hidden;
        root["paint"] = PaintPreferencesCodec.Encode(settings.Paint);
        // Readout and HUD layouts are left out while they equal their defaults; paint is always
        // written.
        if (!settings.Readout.IsDefault)
            root["readout"] = ReadoutLayoutCodec.Encode(settings.Readout);
        if (!settings.Hud.IsDefault)
            root["hud"] = HudLayoutCodec.EncodeSettings(settings.Hud);
        var path = FilePath;
        // The folder is created first in case the root does not exist yet, then the indented JSON
        // replaces the file through AppPaths.WriteAllTextAtomic.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AppPaths.WriteAllTextAtomic(path, root.ToJsonString(JsonOptions.Indented()), overwrite: true);
    }
    /// <summary>
    /// Returns the node under key when it is of kind T. A node of another kind marks the file
    /// invalid and returns null; an absent key or a JSON null is not flagged, so "paint": [] is
    /// flagged while "paint": null is not.
    /// </summary>
    T? ReadContainer<T>(JsonObject root, string key) where T : JsonNode
    {
        var node = root[key];
        if (node is T typed) return typed;
        if (node is not null) _invalidValues = true;
        return null;
    }
    /// <summary>
    /// Tries the current key and then the legacy one; when both exist the current key wins, and
    /// null tells the caller to keep its default.
    /// </summary>
    double? ReadNumber(JsonObject root, string primaryKey, string legacyKey) =>
        TryRead<double>(root, primaryKey, out var primary) ? primary
            : TryRead<double>(root, legacyKey, out var legacy) ? legacy : null;
}
