/*
 * Builds the settings dialog: Open creates a modal and Populate fills it with titled sections of
 * rows. Each row's callback writes straight into the shared UserSettings from Bootstrap and
 * usually saves at once. The graphics section is built in full right away. Every later section
 * gets its header at once, but its rows are built afterwards, either one per frame by
 * BuildOnePerFrame or, when a sectionAdded callback is given, on demand through EnsureBuilt using
 * the PendingSections table. Small helpers map between choice indices and setting values, and the
 * renderer rows differ for Android, desktop or neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>Modal settings dialog. Changes persist immediately.</summary>
public static class SettingsDialog
{
    /// <summary>Width of a narrower "Key bindings" button.</summary>
    private const float KeyBindingsButtonWidth = 220f;

    /// <summary>
    /// The debris rows: whether parts that break off explode or are kept,
    /// with a slider for how much of the debris to keep.
    /// </summary>
    private static void AddDebrisRows(VBoxContainer section, Bootstrap bs,
                                       UserSettings settings, WorldState world)
    {
        // The mode is read once and drives both the initial choice index and whether the
        // percentage slider starts visible.
        var mode = DebrisPreference.Mode(settings);
        // The percentage slider runs from 0 to 100 in steps of 1. Each change is rounded to an
        // int, so a raw value of 37.6 is stored as 38.
        var kept = UiKit.RangedSliderRow(
            Loc.T("Debris kept"), settings.DebrisKeepPercent, 0, 100,
            v =>
            {
                // Math.Round rounds halves to even by default, so 2.5 becomes 2. With step 1 the
                // slider normally delivers whole numbers anyway.
                settings.DebrisKeepPercent = (int)Math.Round(v);
                // The world is null when the dialog is opened outside a loaded world. In that case
                // only the stored setting changes, and it is saved below.
                if (world != null)
                    DebrisPreference.ApplyTo(world, settings);
                bs.SaveSettings();
            },
            step: 1,
            format: v => $"{(int)Math.Round(v)}%");
        kept.Name = "DebrisKeptSlider";
        // The slider only means something when debris is kept. The choice callback below flips
        // this same visibility when the mode changes.
        kept.Visible = mode == DebrisMode.Keep;

        // Index 0 is Explode and index 1 is Keep. Any mode other than Explode starts on Keep.
        var choice = SettingsChoice(
            Loc.T("Debris"),
            new[] { Loc.T("Explode"), Loc.T("Keep") },
            mode == DebrisMode.Explode ? 0 : 1,
            i =>
            {
                settings.DebrisMode = i == 0 ? DebrisMode.Explode : DebrisMode.Keep;
                // The slider is declared before the choice so that this lambda can capture it and
                // show it only for Keep.
                kept.Visible = i == 1;
                if (world != null)
                    DebrisPreference.ApplyTo(world, settings);
                bs.SaveSettings();
            });
        choice.Name = "DebrisChoice";

        // The order is fixed: the choice, then the slider directly under it, then the note.
        section.AddChild(choice);
        section.AddChild(kept);
        // With no world, `world?.SharedWorld == true` is false, so the single-player note about
        // phones is shown.
        section.AddChild(UiKit.BodyLabel(
            world?.SharedWorld == true
                ? Loc.T("Multiplayer always uses Explode. Your choice applies to single player.")
                : Loc.T("Explode is lighter on phones. Command pods and crew are never removed."),
            11, AppTheme.TextDim));
    }

    /// <summary>
    /// Returns null without creating a modal when Bootstrap is not ready. Otherwise it returns the
    /// modal, whose content Populate fills.
    /// </summary>
    public static Control? Open(Node parent, WorldState? world = null)
    {
        var bs = Bootstrap.Instance;
        if (bs == null) return null;

        var modal = UiModal.Open(parent, Loc.T("SETTINGS"));
        // Populate's false result can't happen here, because Bootstrap was already checked above.
        Populate(modal.Content, modal, world);
        modal.AddAction(Loc.T("CLOSE"), () =>
        {
            // Saves once more on close, even though each row already saved its own change, then
            // plays the click and closes the modal.
            bs.SaveSettings();
            UiAudio.Instance?.PlayClack();
            modal.Close();
        }, primary: true);
        return modal;
    }

    /// <summary>
    /// Fills <paramref name="box"/> with the dialog's sections. Returns false if
    /// settings aren't initialized yet (the caller keeps the box empty).
    ///
    /// Section labels are added to <paramref name="box"/> right away; the first
    /// section's body is built here and the others later, one per frame. With a
    /// <paramref name="sectionAdded"/> callback the label is reported as the
    /// section appears and the later bodies are built on demand through
    /// <see cref="EnsureBuilt"/>.
    /// </summary>
    public static bool Populate(VBoxContainer box, Node overlayParent,
                                 WorldState? world = null,
                                 Action<string, Control>? sectionAdded = null)
    {
        // Returns before adding anything to the box, so the caller is left with an empty box.
        var bs = Bootstrap.Instance;
        if (bs == null) return false;

        // Every row's lambda captures this one settings object and mutates it in place before
        // calling SaveSettings.
        var settings = bs.Settings;

        // Spacing between the rows of each section.
        int rowGap = Mathf.RoundToInt(AppTheme.S((AppTheme.IsMobile || UiKit.StackFormFields) ? 4f : 8f));

        // Cheats are withheld in story progression.
        bool allowCheats = world?.Progression.IsStory != true;

        // BeginSection is a local function defined at the end of Populate. It captures the box,
        // the row gap and the sectionAdded callback.
        var general = BeginSection(Loc.T("GRAPHICS"));
        // Light mode is applied through bs.SetLightMode. There is no SaveSettings call here.
        var lightModeToggle = UiKit.ToggleRow(Loc.T("Light mode"), AppTheme.PreferredLightMode, bs.SetLightMode);
        lightModeToggle.Name = "LightModeToggle";
        general.AddChild(lightModeToggle);
        // Array.IndexOf returns -1 when the saved cap is not one of the options. The labels below
        // are built in option order, so a label's index is also the index of its value.
        int fpsIdx = Array.IndexOf(UserSettings.FpsCapOptions, settings.FpsCap);
        if (fpsIdx < 0) fpsIdx = 1; // fall back to the second option for unknown saved values
        var fpsLabels = new string[UserSettings.FpsCapOptions.Length];
        for (int i = 0; i < fpsLabels.Length; i++)
            fpsLabels[i] = UserSettings.FpsCapOptions[i].ToString();
        // The callback stores the option at the chosen index, so the value always comes from the
        // options array itself.
        general.AddChild(SettingsChoice(Loc.T("FPS cap"), fpsLabels, fpsIdx,
            i =>
            {
                settings.FpsCap = UserSettings.FpsCapOptions[i];
                bs.SaveSettings();
            }));
        // On phones the OS owns vsync; the switch would lie.
        if (!OS.HasFeature("mobile"))
        {
            // The vsync toggle is only added off mobile, so mobile settings never show it.
            var vsyncToggle = UiKit.ToggleRow(Loc.T("Vertical sync"), settings.Vsync,
                on =>
                {
                    settings.Vsync = on;
                    bs.SaveSettings();
                });
            vsyncToggle.Name = "VsyncToggle";
            vsyncToggle.TooltipText = Loc.T("Shows each frame when your screen is ready for it. Turning it off can lower input delay but may tear the picture.");
            general.AddChild(vsyncToggle);
        }
        // Read and write go through the touch readout on a device that does
        // not use the desktop flight HUD.
        bool touchReadout = !AppTheme.UseDesktopFlightHud;
        // The same touchReadout flag is used to read and to write, so the toggle reflects exactly
        // the set of readouts it changes.
        var showFps = UiKit.ToggleRow(Loc.T("Show frame rate"),
            settings.Readout.ShowsEverywhere(ReadoutStat.Fps, touchReadout),
            b => { settings.Readout.SetEverywhere(ReadoutStat.Fps, b, touchReadout);
                   bs.SaveSettings(); });
        showFps.Name = "ShowFrameRate";
        showFps.TooltipText = Loc.T("Adds an FPS row to the flight readout in every phase of a flight. A phase that already shows 12 rows gives up its last one.");
        general.AddChild(showFps);
        // There are three labels, with the third depending on mobile. The helpers at the bottom of
        // the class map Off to 0, Quality to 2 and any other level to 1.
        general.AddChild(SettingsChoice(
            Loc.T("Edge smoothing"),
            new[] { Loc.T("Off"), "2x MSAA", OS.HasFeature("mobile") ? "2x + FXAA" : "4x + FXAA" },
            AntiAliasingToIndex(settings.AntiAliasing),
            i =>
            {
                settings.AntiAliasing = IndexToAntiAliasing(i);
                bs.SaveSettings();
            }));
        // Android takes precedence. The desktop rows appear only when Android is unavailable, and
        // no API row is added when neither is available.
        if (AndroidRenderer.Available)
            AddGraphicsApiRows(general);
        else if (DesktopRenderer.Available)
            AddDesktopGraphicsApiRows(general);
        // The selected index is the enum cast to int, and the callback casts the index back. So
        // the label order must follow the PlanetResolutionMode values. A null setting shows the
        // platform default without storing it.
        var planetResolution = SettingsChoice(
            Loc.T("Planet resolution"),
            [Loc.T("Full"), Loc.T("Balanced")],
            (int)(settings.PlanetResolution ?? PlanetLayerResolution.DefaultFor(AppTheme.IsMobile)),
            i =>
            {
                settings.PlanetResolution = (PlanetResolutionMode)i;
                bs.SaveSettings();
            });
        planetResolution.Name = "PlanetResolutionChoice";
        planetResolution.TooltipText = Loc.T("Balanced draws planets, seas and clouds at a lower resolution under sharp craft, for a smoother frame rate on phones.");
        general.AddChild(planetResolution);
        // UI size is a special slider that saves on release rather than on every change; see
        // UiKitUiScaleRow.
        general.AddChild(UiKitUiScaleRow(bs, settings));
        // Auto follows the device's own rotation lock.
        if (AppTheme.IsMobile)
        {
            // Like the planet choice, the index is a cast enum, so the labels must follow the
            // ScreenOrientationMode order. Applying and storing the choice is left to
            // bs.SetScreenOrientation.
            var screenOrientationChoice = SettingsChoice(
                Loc.T("Screen orientation"),
                new[] { Loc.T("Portrait"), Loc.T("Landscape"), Loc.T("Auto") },
                (int)settings.ScreenOrientation,
                i => bs.SetScreenOrientation((ScreenOrientationMode)i));
            screenOrientationChoice.Name = "ScreenOrientationChoice";
            general.AddChild(screenOrientationChoice);
            general.AddChild(UiKit.BodyLabel(
                Loc.T("Auto turns with your device and follows its rotation lock."),
                11, AppTheme.TextDim));
        }
        // The label shows the fullscreen shortcut when one is bound.
        if (AppTheme.IsDesktop)
        {
            // The binding label is null when no key is bound, and the row then says just
            // "Fullscreen".
            var fullscreenBinding = GameKeyMap.BindingLabelFor(settings, "fullscreen_toggle");
            // The initial state is read from the actual window. The toggle goes through
            // bs.SetFullscreen rather than writing to settings here.
            general.AddChild(UiKit.ToggleRow(
                fullscreenBinding is null
                    ? Loc.T("Fullscreen")
                    : Loc.F("Fullscreen ({0})", fullscreenBinding),
                bs.IsWindowFullscreen,
                b => bs.SetFullscreen(b)));
        }
        general.AddChild(UiKit.ToggleRow(Loc.T("Engine camera shake"), settings.EngineCameraShake,
            b => { settings.EngineCameraShake = b; bs.SaveSettings(); }));
        // The star glint that marks a craft too far away to draw.
        var distantMarkers = UiKit.ToggleRow(Loc.T("Distant craft markers"),
            settings.ShowDistantVesselMarkers,
            b => { settings.ShowDistantVesselMarkers = b; bs.SaveSettings(); });
        distantMarkers.TooltipText = Loc.T("The star glint that marks a craft too far away to draw. Tapping one selects that craft.");
        general.AddChild(distantMarkers);
        general.AddChild(UiKit.ToggleRow(Loc.T("Volumetric exhaust trails"), settings.ExperimentalVolumetricPlumes,
            b => { settings.ExperimentalVolumetricPlumes = b; bs.SaveSettings(); }));
        var dayNight = UiKit.ToggleRow(Loc.T("Day and night lighting"),
            settings.DayNightLighting,
            b => { settings.DayNightLighting = b; bs.SaveSettings(); });
        dayNight.TooltipText = Loc.T("Planets and moons are lit from their star in flight: the far side is dark and the light moves with their orbit. The map stays fully lit.");
        general.AddChild(dayNight);
        // The debris rows close the graphics section.
        AddDebrisRows(general, bs, settings, world);

        // The rest of the sections get their labels now and their bodies later,
        // in the order listed below.
        var later = new List<(VBoxContainer section, Action<VBoxContainer> fill)>();
        // The header is created immediately through BeginSection, and only the fill action is
        // queued. The order of these calls therefore fixes both the header order and the build
        // order.
        void AddLaterSection(string title, Action<VBoxContainer> fill)
        {
            later.Add((BeginSection(title), fill));
        }

        // The language rows are given overlayParent so that anything they open can sit above this
        // dialog.
        AddLaterSection(Loc.T("LANGUAGE"),
            language => LanguageSettings.Fill(language, overlayParent));
        // backdropChoice is null on the desktop HUD, which leaves only the editor link and the
        // caption in this section.
        AddLaterSection(Loc.T("FLIGHT READOUT"), readout =>
        {
            // The simple pick comes first, and the editor link sits under it.
            var backdropChoice = !AppTheme.UseDesktopFlightHud
                ? ReadoutSettingsDialog.TouchBackdropChoice(
                    settings.Hud.Touch, bs.SaveSettings)
                : null;
            if (backdropChoice is not null)
                readout.AddChild(backdropChoice);
            var customise = UiKit.LinkRow(
                Loc.T("Customize the readout"),
                () =>
                {
                    // The readout editor gets the current flight situation when there is an active
                    // vessel, and null otherwise.
                    var modal = ReadoutSettingsDialog.Open(overlayParent,
                        world is { HasActiveVessel: true }
                            ? FlightSituationClassifier.For(world, world.ActiveVessel!)
                            : null);
                    // The refresh is only wired up when both the editor modal and the touch
                    // backdrop row exist. IsInstanceValid guards against the settings rows having
                    // been freed while the editor was open.
                    if (modal != null && backdropChoice != null)
                        modal.Closed += () =>
                        {
                            // The editor edits the same settings that chose a
                            // simple backdrop. Reflect new values when returning.
                            if (GodotObject.IsInstanceValid(backdropChoice))
                                backdropChoice.Control.Selected =
                                    settings.Hud.Touch.TouchReadoutBackdrop;
                        };
                });
            customise.Name = "ReadoutButton";
            customise.CustomMinimumSize = new Vector2(0, UiKit.FormRowHeight);
            readout.AddChild(customise);
            readout.AddChild(UiKit.BodyLabel(
                Loc.T("Choose the numbers shown during flight, for each phase of a mission."),
                11, AppTheme.TextDim));
        });
        AddLaterSection(Loc.T("GAMEPLAY"), gameplay =>
        {
            gameplay.AddChild(EditorHandleTargets.SettingRow());
            // When cheats are not allowed, the toggle shows off whatever is saved, and its
            // callback returns early. The stored CheatPartClipping value is therefore left
            // untouched.
            var clip = UiKit.ToggleRow(
                allowCheats ? Loc.T("Part clipping cheat")
                            : Loc.T("Part clipping cheat (locked in Career)"),
                allowCheats && settings.CheatPartClipping,
                b =>
                {
                    if (!allowCheats) return;
                    settings.CheatPartClipping = b;
                    bs.SaveSettings();
                });
            // Disabling and the tooltip are applied only when the row is itself a BaseButton.
            if (clip is BaseButton clipButton)
            {
                clipButton.Disabled = !allowCheats;
                if (allowCheats)
                    clipButton.TooltipText = Loc.T("Lets parts overlap in the builder.");
                if (!allowCheats)
                    clipButton.TooltipText = Loc.T("Part clipping is unavailable during Career missions");
            }
            gameplay.AddChild(clip);
            var slowMotionToggle = UiKit.ToggleRow(Loc.T("Slow-motion time warp"),
                settings.SlowMotionWarp,
                b =>
                {
                    settings.SlowMotionWarp = b;
                    bs.SaveSettings();
                });
            slowMotionToggle.TooltipText = Loc.T("Offer 0.5×, 0.25× and 0.1× below real time. Off, slowing down from 1× pauses.");
            gameplay.AddChild(slowMotionToggle);
            var ignition = UiKit.ToggleRow(Loc.T("Full throttle on ignition"),
                settings.IgnitionFullThrottle,
                b =>
                {
                    settings.IgnitionFullThrottle = b;
                    bs.SaveSettings();
                });
            ignition.TooltipText = Loc.T("Turning the engines on with the throttle at 0% sets it to 100%. Off, the throttle stays where it is.");
            gameplay.AddChild(ignition);
            // Indices are Recent 0, Always 1 and Hidden 2. Any stored mode other than Always or
            // Hidden shows as Recent.
            gameplay.AddChild(SettingsChoice(
                Loc.T("Multiplayer chat"),
                [Loc.T(ChatOverlay.ModeLabel(ChatDisplayMode.Recent)),
                 Loc.T(ChatOverlay.ModeLabel(ChatDisplayMode.Always)),
                 Loc.T(ChatOverlay.ModeLabel(ChatDisplayMode.Hidden))],
                settings.ChatDisplay == ChatDisplayMode.Always ? 1
                    : settings.ChatDisplay == ChatDisplayMode.Hidden ? 2 : 0,
                i =>
                {
                    // This is the reverse of the mapping above: any index that is not 1 or 2 is
                    // stored as Recent.
                    settings.ChatDisplay = i == 1 ? ChatDisplayMode.Always
                        : i == 2 ? ChatDisplayMode.Hidden : ChatDisplayMode.Recent;
                    bs.SaveSettings();
                }));
            var netStats = UiKit.ToggleRow(Loc.T("Network stats in multiplayer"),
                settings.ShowNetworkStats,
                b =>
                {
                    settings.ShowNetworkStats = b;
                    bs.SaveSettings();
                });
            netStats.TooltipText = Loc.T("Show a live panel in shared-world flight: the route your game uses, ping, traffic, lost updates and the server's speed.");
            gameplay.AddChild(netStats);
            gameplay.AddChild(SettingsChoice(
                Loc.T("Temperature unit"),
                [Loc.T("Celsius"), Loc.T("Fahrenheit")],
                settings.TemperatureUnit == TemperatureUnit.Fahrenheit ? 1 : 0,
                i =>
                {
                    settings.TemperatureUnit = i == 1
                        ? TemperatureUnit.Fahrenheit
                        : TemperatureUnit.Celsius;
                    bs.SaveSettings();
                }));
            // When the policy forbids editing, only the notice is shown and no gravity choice is
            // offered.
            if (!GravityModelEditPolicy.CanEdit(world))
            {
                gameplay.AddChild(UiKit.BodyLabel(Loc.T(GravityModelEditPolicy.SharedWorldNotice),
                    11, AppTheme.TextDim));
            }
            else
            {
                // With a world open, the row shows and edits the world's own model through
                // SetGravityModel, and does not save settings. Without a world, it edits the
                // default in settings and saves. For example, picking N-body with no world stores
                // GravityModel.NBody as the default for new worlds.
                gameplay.AddChild(SettingsChoice(
                    world == null ? Loc.T("Default gravity model") : Loc.T("World gravity model"),
                    [Loc.T("Patched conics"), Loc.T("N-body")],
                    (world?.GravityModel ?? settings.GravityModel) == GravityModel.NBody ? 1 : 0,
                    i =>
                    {
                        var model = i == 1 ? GravityModel.NBody : GravityModel.PatchedConics;
                        if (world != null) world.SetGravityModel(model);
                        else { settings.GravityModel = model; bs.SaveSettings(); }
                    }));
                gameplay.AddChild(UiKit.BodyLabel(
                    world == null ? Loc.T("New worlds use this model. Existing worlds keep their saved model.")
                                  : Loc.T("Saved with this world. Changes take effect when you resume. N-body adds a gravity button to the map, with a slider for every world."),
                    11, AppTheme.TextDim));
            }
            gameplay.AddChild(UiKit.ToggleRow(
                Loc.T("Gravity assist suggestions"),
                settings.GravityAssistsEnabled,
                enabled =>
                {
                    settings.GravityAssistsEnabled = enabled;
                    // The change is written to settings and also pushed to the open world if there
                    // is one, then saved.
                    world?.SetGravityAssistsEnabled(enabled);
                    bs.SaveSettings();
                }));
            // Whole sections from 3 to 20, with each value rounded to an int before it is stored.
            gameplay.AddChild(UiKit.RangedSliderRow(
                Loc.T("Orbit line sections"),
                settings.OrbitTrajectorySections,
                3,
                20,
                v =>
                {
                    settings.OrbitTrajectorySections = (int)System.Math.Round(v);
                    bs.SaveSettings();
                },
                step: 1,
                format: v => $"{(int)System.Math.Round(v)}"));
            gameplay.AddChild(UiKit.BodyLabel(
                Loc.T("Default: 6 sections."), 11, AppTheme.TextDim));
        });
        AddLaterSection(Loc.T("AUDIO"), audio =>
        {
            // Each volume slider stores its value and pushes it to AudioVolume straight away, so
            // the change is heard while dragging.
            audio.AddChild(UiKit.SliderRow(
                Loc.T("Master volume"), settings.VolumeMaster,
                v => { settings.VolumeMaster = v; AudioVolume.Master = v; bs.SaveSettings(); }));
            audio.AddChild(UiKit.SliderRow(
                Loc.T("Effects volume"), settings.VolumeEffects,
                v => { settings.VolumeEffects = v; AudioVolume.Effects = v; bs.SaveSettings(); }));
            audio.AddChild(UiKit.SliderRow(
                Loc.T("Music volume"), settings.VolumeMusic,
                v => { settings.VolumeMusic = v; AudioVolume.Music = v; bs.SaveSettings(); }));
            // The song list opens on top of the settings.
            var songsButton = UiKit.LinkRow(Loc.T("Songs"), () => SongsSettings.Open(overlayParent));
            // The link row is given a name and the standard form row height, like the other link
            // rows.
            songsButton.Name = "SongsButton";
            songsButton.CustomMinimumSize = new Vector2(0, UiKit.FormRowHeight);
            audio.AddChild(songsButton);
        });
        if (AppTheme.IsDesktop)
            // Opens a second modal on top of this one.
            AddLaterSection(Loc.T("CONTROLS"), controls =>
            {
                var keyBindings = UiKit.LinkRow(Loc.T("Key bindings"),
                    () => KeyBindingsDialog.Open(overlayParent));
                keyBindings.CustomMinimumSize = new Vector2(0, UiKit.FormRowHeight);
                controls.AddChild(keyBindings);
            });
        // The analytics toggle both saves the preference and tells the telemetry client about it.
        AddLaterSection(Loc.T("PRIVACY"), privacy =>
        {
            privacy.AddChild(UiKit.ToggleRow(Loc.T("Share gameplay analytics"),
                settings.AnonymousAnalyticsEnabled,
                enabled =>
                {
                    settings.AnonymousAnalyticsEnabled = enabled;
                    // The notice version is only recorded when collection is released. Saving
                    // happens before the client is notified of the change.
                    if (TelemetryClient.CollectionReleased)
                        settings.AnalyticsNoticeVersion = 2;
                    bs.SaveSettings();
                    TelemetryClient.Instance?.PreferenceChanged();
                }));
            var privacyNote = UiKit.BodyLabel(
                TelemetryClient.CollectionReleased
                    ? Loc.T("Optional broad feature and performance counts only. No player/device ID, save names, content, exact location, or advertising. Details: game-site.example/privacy/")
                    : Loc.T("Collection is not active in this build. Preference is saved for a future release. No player/device ID, save names, content, exact location, or advertising. Details: game-site.example/privacy/"),
                11, AppTheme.TextDim);
            // The note is long, so it wraps at word boundaries.
            privacyNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            privacy.AddChild(privacyNote);
        });

        // This spacer goes in after every section header, so it ends up at the bottom of the box.
        box.AddChild(UiKit.Spacer(16));

        // With a callback the bodies wait until their section is opened;
        // otherwise they are built one per frame.
        if (sectionAdded != null)
            foreach (var (section, fill) in later)
                PendingSections.AddOrUpdate(section, () => fill(section));
        else
            BuildOnePerFrame(box, later);
        // Reports success even though the later sections may still be empty at this point.
        return true;

        // The first call finds the box empty and adds no separator. Each later call adds spacer,
        // rule and spacer before its section.
        VBoxContainer BeginSection(string title)
        {
            // Sections after the first are separated by a dim rule.
            if (box.GetChildCount() > 0)
            {
                box.AddChild(UiKit.Spacer(8));
                box.AddChild(UiKit.DimRule());
                box.AddChild(UiKit.Spacer(4));
            }
            var section = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            // All sections share the row gap worked out at the top of Populate: 4 scaled on mobile
            // or with stacked form fields, 8 otherwise.
            section.AddThemeConstantOverride("separation", rowGap);
            section.AddChild(UiKit.SectionLabel(title));
            box.AddChild(section);
            // Called once the section is in the box and holds only its header. For deferred
            // sections the caller receives the section before any rows exist.
            sectionAdded?.Invoke(title, section);
            // Every child entering the tree passes through KeepStackedRowPitch, which ignores
            // anything that is not a single-column grid.
            section.ChildEnteredTree += child => KeepStackedRowPitch(child);
            return section;
        }
    }

    /// <summary>Builds a section's deferred body the first time its modal opens.</summary>
    public static void EnsureBuilt(Control section)
    {
        // Does nothing when no build is pending for this section: the graphics section, one
        // already built, or a control this class never registered. The entry is removed before
        // fill runs, so a repeat call cannot build the rows twice. Because the table's keys are
        // weak, pending entries also disappear with their section.
        if (!PendingSections.TryGetValue(section, out var fill)) return;
        PendingSections.Remove(section);
        fill();
    }

    /// <summary>Deferred section bodies, built the first time their section opens.</summary>
    private static readonly ConditionalWeakTable<Control, Action> PendingSections = new();

    /// <summary>
    /// Builds the remaining sections one per frame. Stops when the anchor
    /// leaves the tree.
    /// </summary>
    private static async void BuildOnePerFrame(Node anchor,
        List<(VBoxContainer section, Action<VBoxContainer> fill)> sections)
    {
        // Sections are built in list order. If the anchor is not inside the tree, the loop fills
        // every section at once without waiting.
        foreach (var (section, fill) in sections)
        {
            if (anchor.IsInsideTree())
            {
                // Waits one process frame before each section, so in a tree each section costs one
                // frame.
                await anchor.ToSignal(anchor.GetTree(), SceneTree.SignalName.ProcessFrame);
                // Stops for good once the anchor is freed or removed from the tree, so the
                // remaining sections stay with headers only.
                if (!GodotObject.IsInstanceValid(anchor) || !anchor.IsInsideTree()) return;
            }
            // A section freed in the meantime is skipped, and the loop goes on to the next one.
            if (GodotObject.IsInstanceValid(section)) fill(section);
        }
    }

    /// <summary>A dialog section is a vertical run of two-column form rows. Keep
    /// their vertical pitch even when the whole panel is stacked to one column.</summary>
    private static void KeepStackedRowPitch(Node child)
    {
        // Acts only when form fields are stacked and the child is a GridContainer with exactly one
        // column.
        if (!UiKit.StackFormFields || child is not GridContainer grid || grid.Columns != 1)
            return;
        // The stacked rows get a scaled vertical gap of 8.
        grid.AddThemeConstantOverride("v_separation",
            Mathf.RoundToInt(AppTheme.S(8f)));
    }

    /// <summary>
    /// UI scale as a percentage slider (70% to 130%); a drag preview resizes
    /// live, release saves.
    /// </summary>
    private static Control UiKitUiScaleRow(Bootstrap bs, UserSettings settings)
    {
        // The range is 0.7 to 1.3 in steps of 0.05. The label rounds the value times 100, so 0.85
        // shows as 85%. The change callback only resizes live and saves nothing.
        var row = UiKit.RangedSliderRow(
            Loc.T("UI size"),
            settings.UiScale, 0.7, 1.3,
            v => bs.ApplyUiScaleLive(v),
            step: 0.05,
            format: v => $"{(int)Math.Round(v * 100)}%",
            100, null, null, 0);
        // Saving is hooked to both the gesture end and the drag end of the inner slider, and the
        // DragEnded argument is ignored.
        if (row.GetNodeOrNull<ScrollFriendlySlider>("Controls/Slider") is { } slider)
        {
            slider.GestureEnded += () => bs.SaveSettings();
            slider.DragEnded += _ => bs.SaveSettings();
        }
        return row;
    }

    private static Control SettingsChoice(string label, string[] options, int selected,
                                           Action<int> onChange)
    {
        // Every choice row in this dialog is built through this one wrapper.
        return UiKit.ChoiceRow(label, options, selected, onChange);
    }

    private static void AddGraphicsApiRows(VBoxContainer section)
    {
        // The index is the cast AndroidRenderer.Choice, so the labels follow the order Automatic,
        // Vulkan, OpenGL ES. Setting CurrentChoice is the only effect; no SaveSettings call is
        // made.
        var choice = SettingsChoice(
            Loc.T("Graphics API"),
            [Loc.T("Automatic"), "Vulkan", "OpenGL ES"],
            (int)AndroidRenderer.CurrentChoice,
            i => AndroidRenderer.CurrentChoice = (AndroidRenderer.Choice)i);
        choice.Name = "GraphicsApiChoice";
        choice.TooltipText = Loc.T("Automatic uses Vulkan unless this phone's graphics chip has known Vulkan problems or the game failed to start with it. Pick OpenGL ES if the screen stays black or the game closes on its own.");
        section.AddChild(choice);

        // The caption describes the renderer currently in use, which can differ from the choice
        // until the next start.
        section.AddChild(UiKit.BodyLabel(GraphicsApiCaption(AndroidRenderer.Current()),
                                         11, AppTheme.TextDim));
    }

    /// <summary>What the renderer is right now, and why it is what it is.</summary>
    private static string GraphicsApiCaption(AndroidRenderer.Status? status)
    {
        // Only a non-null status with UsesCompatibility set counts as OpenGL ES. A null status
        // reads as Vulkan.
        var used = status is { UsesCompatibility: true } ? "OpenGL ES" : "Vulkan";
        var line = Loc.F("In use: {0}. A change applies the next time you open the game.", used);
        // Only the reason codes "gpu" and "failed" add an explanation. A null or any other reason
        // leaves just the in-use line.
        var reason = status?.Reason switch
        {
            "gpu" => Loc.T("Automatic picked OpenGL ES because this graphics chip has known Vulkan problems."),
            "failed" => Loc.T("Automatic switched to OpenGL ES after the game failed to start twice with Vulkan."),
            _ => null
        };
        return reason is null ? line : $"{line} {reason}";
    }

    /// <summary>The desktop ways of choosing a graphics API, in the order
    /// <see cref="DesktopRenderer.Choices"/> offers them.</summary>
    private static void AddDesktopGraphicsApiRows(VBoxContainer section)
    {
        // Options are built in Choices order so that option i always stands for choices[i]. Any
        // value not listed is labelled Automatic.
        var choices = DesktopRenderer.Choices;
        var options = new string[choices.Count];
        for (int i = 0; i < choices.Count; i++)
            options[i] = choices[i] switch
            {
                DesktopRenderer.Choice.Vulkan => "Vulkan",
                DesktopRenderer.Choice.Direct3D12 => "Direct3D 12",
                DesktopRenderer.Choice.OpenGL => "OpenGL",
                _ => Loc.T("Automatic"),
            };

        // When the current choice is not in the list, IndexOf gives -1, which Math.Max turns into
        // the first option.
        var index = Math.Max(0, Array.IndexOf(choices.ToArray(),
                                               DesktopRenderer.CurrentChoice));
        var choice = SettingsChoice(Loc.T("Graphics API"), options, index,
            i => DesktopRenderer.CurrentChoice = choices[i]);
        choice.Name = "GraphicsApiChoice";
        choice.TooltipText = Loc.T("Automatic uses the game's default graphics API and switches to OpenGL if no graphics card driver supports it or the game failed to start twice. Pick another one if the screen stays black or the game closes on its own.");
        section.AddChild(choice);

        section.AddChild(UiKit.BodyLabel(DesktopGraphicsApiCaption(DesktopRenderer.Current()),
                                         11, AppTheme.TextDim));
    }

    /// <summary>What the renderer is right now, and why it is what it is.</summary>
    private static string DesktopGraphicsApiCaption(DesktopRenderer.Status? status)
    {
        // A null status or a null backend shows "?". An unlisted backend shows "OpenGL" when
        // UsesOpenGL is set, and the raw backend string otherwise.
        var used = status?.Backend switch
        {
            "d3d12" => "Direct3D 12",
            "metal" => "Metal",
            "vulkan" => "Vulkan",
            null => "?",
            _ when status.Value.UsesOpenGL => "OpenGL",
            var other => other,
        };
        var line = Loc.F("In use: {0}. A change applies the next time you open the game.", used);
        // Only the reason codes "failed" and "software" add an explanation.
        var reason = status?.Reason switch
        {
            "failed" => Loc.T("Automatic switched to OpenGL after the game failed to start twice."),
            "software" => Loc.T("Automatic switched to OpenGL because no graphics card driver was found for the default graphics API."),
            _ => null
        };
        return reason is null ? line : $"{line} {reason}";
    }

    /// <summary>
    /// Off maps to 0, Quality to 2, and Balanced or any other level to 1, matching the three labels
    /// in the graphics section.
    /// </summary>
    private static int AntiAliasingToIndex(AntiAliasingLevel level)
        => level switch
        {
            AntiAliasingLevel.Off => 0,
            AntiAliasingLevel.Quality => 2,
            _ => 1,
        };

    /// <summary>
    /// This is the inverse of the mapping above. Any index other than 0 or 2, including
    /// out-of-range ones, becomes Balanced.
    /// </summary>
    private static AntiAliasingLevel IndexToAntiAliasing(int idx)
        => idx switch
        {
            0 => AntiAliasingLevel.Off,
            2 => AntiAliasingLevel.Quality,
            _ => AntiAliasingLevel.Balanced,
        };
}
