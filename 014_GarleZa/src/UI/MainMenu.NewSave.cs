using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Dev;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;

namespace GarleZa.UI;

// Home menu → NEW SAVE form and its info dialogs, plus the developer entry points that open menu screens,
// debug scenarios and sample dialogs directly.
public partial class MainMenu
{
    // NEW SAVE: name, world layout, system scale, vehicle balance and, for sandbox worlds, the optional world
    // systems, mods and starting place; the footer key then starts the program or opens the builder.
    private void BuildNewSave()
    {
        // The screen is rebuilt from scratch on every push. Form state lives in fields such as
        // _newWorldMods, _newSaveSolarSystemScale, _newVehicleBalance and _newProgramRules, so
        // re-entering the form shows the last choices.
        ClearStack(true);
        UiKit.AddScreenHeader(_stack,
            _flowMode == GameMode.Story ? Loc.T("NEW CAREER SAVE") : Loc.T("NEW SANDBOX SAVE"),
            () => { ClackFx(); PopScreen(); }, backDestination: "MAIN MENU");

        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
        _stack.AddChild(body);

        bool career = _flowMode == GameMode.Story;
        bool compact = AppTheme.IsCompact || AppTheme.IsMobile;
        // Both columns start as the body. Only a sandbox form in short landscape splits into two
        // side-by-side columns. Career later points advancedColumn at the ADVANCED SETUP
        // disclosure instead.
        VBoxContainer primaryColumn = body;
        VBoxContainer advancedColumn = body;
        if (!career && MenuPage.IsShortLandscape)
        {
            var columns = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            VBoxContainer Column()
            {
                var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
                column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
                columns.AddChild(column);
                return column;
            }
            columns.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(24f)));
            body.AddChild(columns);
            primaryColumn = Column();
            advancedColumn = Column();
        }

        var edit = new LineEdit
        {
            PlaceholderText = career ? Loc.T("Name your campaign") : Loc.T("Name your save"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        UiFocus.DisableFor(edit);
        // Set after DisableFor, so All is the focus mode that stays on the field and GrabFocus at
        // the end can land on it.
        edit.FocusMode = FocusModeEnum.All;
        UiKit.ApplyLineEdit(edit, new Vector2(0, SaveActionsKeySize));
        FormGroup(primaryColumn, Loc.T("NAME")).AddChild(edit);

        // These stay null unless this is a sandbox form with the bundled world installed. Every
        // use goes through ?.Invoke or sits inside that branch.
        UiMergedButtonRow worldChoices = null;
        Action worldPicked = null;
        Action refreshWorldSummary = null;
        if (_flowMode == GameMode.Sandbox && BundledWorldChoice.IsInstalled())
        {
            BundledWorldChoice.Prefetch();
            VBoxContainer worldGroup = FormGroup(primaryColumn, Loc.T("WORLD"));
            Label worldSummary = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
            worldChoices = UiMergedButtonRow.Choice([Loc.T("SOLAR SYSTEM"),
                compact ? Loc.T("POCKET WORLDS") : Loc.T("POCKET WORLDS · N-BODY")],
                BundledWorldChoice.IsSelected(_newWorldMods) ? 1 : 0, _ => worldPicked?.Invoke());
            worldChoices.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, SaveActionsKeySize));
            worldGroup.AddChild(worldChoices);
            worldGroup.AddChild(worldSummary);
            void RefreshWorldSummary()
            {
                // A null world means the plain solar-system layout. The summary then uses the
                // fixed sentence instead of body count, host and ratio.
                BundledWorld world = BundledWorldChoice.SelectedWorld(_newWorldMods);
                worldSummary.Text = world == null
                    ? Loc.T("Every body orbits the sun - the classic layout.")
                    : Loc.F(
                        "{0} around {1} at {2}. Within a sphere of influence, follow the orbit of that world.",
                        Loc.T(world.Bodies.Count == 1 ? "BODY" : "BODIES"),
                        world.HostDisplayName,
                        world.Scale.RatioLabel);
            }
            RefreshWorldSummary();
            refreshWorldSummary = RefreshWorldSummary;
        }

        if (career)
        {
            // Career never splits into columns, so body is also the primary column here.
            FormGroup(body, Loc.T("QUICK CAREER · RECOMMENDED")).AddChild(UiKit.BodyLabel(
                Loc.T("1:20 system · Forgiving · 1.67× orbital resources · 60% chemical ISP/Δv"), 12, AppTheme.TextSecondary));

            UiDisclosure setup = UiKit.Disclosure(Loc.T("ADVANCED SETUP"));
            body.AddChild(setup);
            advancedColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            advancedColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
            setup.Body.AddChild(advancedColumn);
        }

        Label scaleSummary = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        Label balanceSummary = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        void UpdateSummaries() => UpdateNewSaveWorldSummary(scaleSummary, balanceSummary);
        var scaleLabels = compact ? new[] { "1:20", "1:10", "1:1" }
            : new[] { Loc.T("1:20 QUICK"), Loc.T("1:10 COMPACT"), Loc.T("1:1 FULL") };
        var scaleChoices = new UiMergedButtonRow();
        for (int i = 0; i < scaleLabels.Length; i++)
        {
            int index = i;
            scaleChoices.AddButton(scaleLabels[i], () => { PickScale(index); UpdateSummaries(); });
        }
        // Exact compares against the fixed ratios: 0.05 selects 1:20, 0.1 selects 1:10, and any
        // other value, including 1.0, shows as 1:1.
        scaleChoices.Selected = _newSaveSolarSystemScale == 0.05
            ? 0
            : (_newSaveSolarSystemScale == 0.1 ? 1 : 2);
        // WorldSelectionChanged runs first, then the scale row is re-read from the field. That
        // keeps the buttons matching whatever scale the world pick leaves behind.
        worldPicked = () =>
        {
            WorldSelectionChanged(worldChoices.Selected);
            scaleChoices.Selected = _newSaveSolarSystemScale == 0.05
                ? 0
                : (_newSaveSolarSystemScale == 0.1 ? 1 : 2);
            refreshWorldSummary?.Invoke();
            UpdateSummaries();
        };
        scaleChoices.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, SaveActionsKeySize));
        Node scaleGroup = FormGroup(advancedColumn, Loc.T("SYSTEM SCALE"), ShowScaleInfo, Loc.T("system scale"));
        scaleGroup.AddChild(scaleChoices);
        scaleGroup.AddChild(scaleSummary);

        var balanceChoices = UiMergedButtonRow.Choice([Loc.T("STANDARD"), Loc.T("FORGIVING")],
            _newVehicleBalance != VehicleBalance.Standard ? 1 : 0, index =>
        {
            _newVehicleBalance = index == 1 ? VehicleBalance.Forgiving : VehicleBalance.Standard;
            UpdateSummaries();
        });
        balanceChoices.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, SaveActionsKeySize));
        Node balanceGroup = FormGroup(advancedColumn, Loc.T("VEHICLE BALANCE"), ShowBalanceInfo, Loc.T("vehicle balance"));
        balanceGroup.AddChild(balanceChoices);
        balanceGroup.AddChild(balanceSummary);
        // One call fills both summaries before the form is shown. After that, each scale, balance
        // or world change refreshes them.
        UpdateSummaries();

        if (_flowMode == GameMode.Sandbox)
        {
            var contentDisclosure = UiKit.Disclosure(Loc.T("WORLD SYSTEMS"));
            contentDisclosure.SetStatus(Loc.T("OPTIONAL"), AppTheme.TextSecondary);
            body.AddChild(contentDisclosure);
            contentDisclosure.Body.AddChild(UiKit.BodyLabel(
                Loc.T("Choose the systems this world plays with. All are off by default."),
                11, AppTheme.TextSecondary));
            // Each toggle replaces the record with a copy that changes one flag and keeps the
            // others.
            contentDisclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Research technology"), _newProgramRules.Research,
                value => _newProgramRules = _newProgramRules with { Research = value }));
            contentDisclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Contracts"), _newProgramRules.Contracts,
                value => _newProgramRules = _newProgramRules with { Contracts = value }));
            contentDisclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Launch funding"), _newProgramRules.Funding,
                value => _newProgramRules = _newProgramRules with { Funding = value }));
            contentDisclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Consumable colony resources"), _newProgramRules.ResourceLimits,
                value => _newProgramRules = _newProgramRules with { ResourceLimits = value }));
            contentDisclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Communication network"), _newProgramRules.CommNetwork,
                value => _newProgramRules = _newProgramRules with { CommNetwork = value }));
            contentDisclosure.Body.AddChild(UiKit.BodyLabel(
                Loc.T("Uncrewed craft take commands only with a dish and a line of sight to crew or a ground station."),
                11, AppTheme.TextSecondary));
            UiDisclosure advanced = UiKit.Disclosure(Loc.T("ADVANCED"));
            body.AddChild(advanced);
            Node advancedFlow = advanced.Body;
            void RefreshAdvancedStatus() => RefreshStagingContentControls(advanced);
            RefreshAdvancedStatus();

            advancedFlow.AddChild(UiKit.SectionLabel(Loc.T("MODS")));
            var contentButton = new HudButton
            {
                Text = _newWorldMods.Count == 0 ? Loc.T("SELECT MODS") : Loc.F("SELECT MODS · {0} SELECTED", _newWorldMods.Count),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, SaveActionsKeySize)),
            };
            // Declared ahead of the mods button because its picker callback must refresh the start
            // label. The action itself is assigned once the start button exists.
            Action startChanged = null;
            contentButton.Pressed += () =>
            {
                ClickFx();
                WorldContentPicker.Open(this, _newWorldMods, selection =>
                {
                    _newWorldMods = selection.Mods;
                    contentButton.Text = _newWorldMods.Count == 0
                        ? Loc.T("SELECT MODS")
                        : Loc.F("SELECT MODS · {0} SELECTED", _newWorldMods.Count);
                    // SelectedWorld reads _newWorldMods, so a new mod selection can change the
                    // world summary and the start label.
                    refreshWorldSummary?.Invoke();
                    startChanged?.Invoke();
                    RefreshAdvancedStatus();
                }, null, null);
            };
            advancedFlow.AddChild(contentButton);

            advancedFlow.AddChild(UiKit.SectionLabel(Loc.T("STARTING PLACE")));
            var startButton = new HudButton
            {
                Text = NewStartLabel(),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, SaveActionsKeySize)),
            };
            startChanged = () =>
            {
                startButton.Text = NewStartLabel();
                RefreshAdvancedStatus();
            };
            startButton.Pressed += () => { ClickFx(); OpenStartPicker(startChanged); };
            advancedFlow.AddChild(startButton);
            advancedFlow.AddChild(UiKit.BodyLabel(Loc.T("Shared worlds can start here too."), 11, AppTheme.TextSecondary));
        }

        Button launch = MenuPage.FooterKey(UiKit.DialogButton(
            _flowMode == GameMode.Story ? Loc.T("START PROGRAM") : Loc.T("BUILD ROCKET"), null, true));
        // The name is read when the key is pressed, not when the form is built.
        launch.Pressed += () => CreateSaveFromForm(edit.Text);
        Footer.AddChild(launch);

#if GARLEZA_OTHER_VERSION // another version's name cleaning while typing (Licensing.SanitizePlayerName); here the name is cleaned when the key is pressed
        bool normalizingName = false;
        edit.TextChanged += _ =>
        {
            if (!normalizingName)
                edit.Text = Licensing.SanitizePlayerName(edit.Text);
        };
#endif
        edit.GrabFocus();
    }

    private void UpdateNewSaveWorldSummary(Label scaleSummary, Label balanceSummary)
    {
        var scale = SolarSystemScale.FromLengthFactor(_newSaveSolarSystemScale);
        scaleSummary.Text = Loc.F("Bodies and routes are {0}; orbital speeds are {1:0.#}% of real scale.",
            scale.RatioLabel, scale.OrbitalSpeedFactor * 100.0);
        balanceSummary.Text = VehicleBalanceRules.Description(_newVehicleBalance, scale);
    }

    // Index 0, 1 and 2 are the 1:20, 1:10 and 1:1 keys of the SYSTEM SCALE row. A scale picked by
    // hand is kept when the pocket worlds are turned off again.
    private void PickScale(int index)
    {
        _newSaveSolarSystemScale = index switch { 0 => 0.05, 1 => 0.1, _ => 1.0 };
        _scaleBeforePocketWorlds = double.NaN;
    }

    // Index 1 of the WORLD row picks the bundled N-body pocket worlds, which play at their own scale;
    // index 0 drops them and gives back the scale the form had before.
    private void WorldSelectionChanged(int selected)
    {
        if (selected == 1)
        {
            if (BundledWorldChoice.IsSelected(_newWorldMods)) return;
            _newWorldMods = BundledWorldChoice.Select(_newWorldMods);
            if (!BundledWorldChoice.IsSelected(_newWorldMods)) return;
            _scaleBeforePocketWorlds = _newSaveSolarSystemScale;
            _newSaveSolarSystemScale = BundledWorldChoice.SolarSystemScale;
            return;
        }
        _newWorldMods = BundledWorldChoice.Deselect(_newWorldMods);
        if (!double.IsNaN(_scaleBeforePocketWorlds))
            _newSaveSolarSystemScale = _scaleBeforePocketWorlds;
        _scaleBeforePocketWorlds = double.NaN;
    }

    // The ADVANCED disclosure says whether mods or a starting place have been chosen.
    private void RefreshStagingContentControls(UiDisclosure advanced)
    {
        bool custom = _newWorldMods.Count > 0 || _newStartName != null;
        advanced.SetStatus(custom ? Loc.T("CUSTOM") : Loc.T("DEFAULT"),
            custom ? AppTheme.Accent : AppTheme.TextSecondary);
    }

    // START PROGRAM / BUILD ROCKET: writes the new pre-flight save with the form's choices, then opens
    // it as the saves list would (the program hub for a career or a program, else the builder).
    private void CreateSaveFromForm(string name)
    {
        name = PlayerNames.Clean(name);
        if (name.Length == 0)
        {
            ShowMessage(Loc.T("Name the save"), Loc.T("Type a name for the new save first."));
            return;
        }
        var store = new SavegameStore();
        if (store.Exists(name))
        {
            ShowMessage(Loc.T("Name already used"), Loc.T("Choose a different name for the new save."));
            return;
        }
        Savegame fresh;
        try
        {
            var selection = WorldContent.Resolve(_newWorldMods, startOfNewWorld: true);
            Savegame draft = Savegame.PreFlight(name, _flowMode, _newVehicleBalance, _newSaveSolarSystemScale)
                with { RequiredMods = selection.Mods };
            if (_flowMode == GameMode.Sandbox && _newProgramRules != ProgramRules.Sandbox)
                draft = draft with { Program = ProgramSave.Capture(ProgramSetup.Create(_newProgramRules)) };
            fresh = WithChosenStart(WorldContent.WithContentStart(draft, selection), selection);
            WorldContent.ValidateSavedReferences(fresh, selection.Catalog);
            store.Save(fresh);
        }
        catch (Exception ex)
        {
            ShowMessage(Loc.T("Could not create save"), ex.Message);
            return;
        }
        _saveFilesHint = true;
        Resume(fresh);
    }

    /// <summary>
    /// Without an info action the group holds just the caption. With one, an icon button sits right
    /// after the caption in a fixed-width slot.
    /// </summary>
    private static VBoxContainer FormGroup(VBoxContainer parent, string caption, Action onInfo = null, string what = null)
    {
        var group = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        group.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        parent.AddChild(group);
        Label label = UiKit.SectionLabel(caption);
        if (onInfo == null)
        {
            group.AddChild(label);
            return group;
        }

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        row.AddThemeConstantOverride("separation", 0);
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);

        Button info = UiKit.PlainIconButton(LucideIcons.Info, onInfo, 32f);
        info.TooltipText = Loc.F("More about {0}", what);
        Vector2 infoSize = info.CustomMinimumSize;
        // The slot reserves only the button's width with zero height, so the row keeps the label's
        // height.
        var slot = new Control { CustomMinimumSize = new Vector2(infoSize.X, 0), MouseFilter = MouseFilterEnum.Ignore };
        info.AnchorLeft = 0f;
        info.AnchorRight = 1f;
        info.AnchorTop = 0.5f;
        info.AnchorBottom = 0.5f;
        info.OffsetLeft = 0f;
        info.OffsetRight = 0f;
        // Anchored at mid-height with offsets of ±half its size, the button is centred on the row
        // and extends equally above and below it. For example, a 40-pixel button gets offsets of
        // -20 and +20.
        info.OffsetTop = -infoSize.Y * 0.5f;
        info.OffsetBottom = infoSize.Y * 0.5f;
        slot.AddChild(info);
        row.AddChild(slot);
        group.AddChild(row);
        return group;
    }

    private void ShowScaleInfo()
    {
        UiModal modal = UiModal.Open(this, Loc.T("SYSTEM SCALE"));
        var column = modal.Content;
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        column.AddChild(UiKit.BodyLabel(Loc.T("How big the solar system is. Smaller systems mean shorter climbs and shorter trips between worlds."), 13));
        // The quoted speed shares are the square roots of the length ratios (√0.05 ≈ 0.224, √0.1 ≈
        // 0.316). Change them together with the ratio.
        AddInfoBlock(column, Loc.T("1:20 QUICK"), Loc.T("Bodies and routes are 1:20; orbital speeds are 22.4% of real scale. Atmosphere top and density height are 30% of real scale for a playable climb."));
        AddInfoBlock(column, Loc.T("1:10 COMPACT"), Loc.T("Bodies and routes are 1:10; orbital speeds are 31.6% of real scale. Atmosphere top and density height are 50% of real scale for a playable climb."));
        AddInfoBlock(column, Loc.T("1:1 FULL"), Loc.T("Real body sizes, routes, orbital speeds and atmosphere. The longest and most demanding option."));
        AddInfoBlock(column, Loc.T("YOUR PARTS"), Loc.T("Parts keep their authored dimensions, mass, thrust, tank and battery capacity, aero and handling in every mode."));
        modal.AddAction(Loc.T("CLOSE"), () => { ClickFx(); modal.Close(); });
    }

    private void ShowBalanceInfo()
    {
        UiModal modal = UiModal.Open(this, Loc.T("VEHICLE BALANCE"));
        var column = modal.Content;
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        column.AddChild(UiKit.BodyLabel(Loc.T("Compact systems raise orbital-engine propellant and ion-power use so rockets keep a useful design margin. Forgiving trims the use further."), 13));
        AddInfoBlock(column, Loc.T("STANDARD"), Loc.T("No extra allowance beyond the scale adjustment."));
        AddInfoBlock(column, Loc.T("FORGIVING"), Loc.T("Engines use two thirds of the standard propellant and power."));
        AddInfoBlock(column, Loc.T("WITH YOUR CURRENT CHOICES"), Loc.F("{0} The exact values also appear in ROCKET INFO.",
            VehicleBalanceRules.Description(_newVehicleBalance, SolarSystemScale.FromLengthFactor(_newSaveSolarSystemScale))));
        modal.AddAction(Loc.T("CLOSE"), () => { ClickFx(); modal.Close(); });
    }

    private static void AddInfoBlock(Container column, string heading, string body)
    {
        column.AddChild(UiKit.SectionLabel(heading));
        column.AddChild(UiKit.BodyLabel(body, 12, AppTheme.TextSecondary));
    }

    // Readable simulation age for the saves list: minutes, then hours and minutes, then days, then years.
    private static string FormatSimAge(double simSeconds)
    {
        double minutes = simSeconds / 60.0;
        if (minutes < 60.0)
            return $"{(int)minutes} min";
        double hours = minutes / 60.0;
        // Hours are shown up to 47h 59m before switching to days.
        if (hours < 48.0)
            return $"{(int)hours}h {(int)(minutes % 60.0):D2}m";
        double days = hours / 24.0;
        if (days < 365.0)
            return $"{(int)days}d {(int)(hours % 24.0)}h";
        double years = days / 365.25;
        return years < 1000.0
            ? $"{years:F1}y"
            : InterstellarReadout.FormatDuration(simSeconds);
    }

    private void OpenSettingsScreen()
    {
        GetTree().ChangeSceneToFile("res://scenes/settings.tscn");
    }

    public void DevOpenSettings()
    {
        OpenSettingsScreen();
    }

    public void DevOpenAnalyticsNotice()
    {
        AnalyticsNoticeDialog.Show(this, true);
    }

    public void DevOpenDebug()
    {
        PushScreen(BuildDebugList);
    }

    public void DevOpenPlay()
    {
        PushScreen(BuildPlay);
    }

    /// <summary>
    /// A null shader stops at the lab list. Otherwise _shaderLabName is set before the editor is
    /// pushed over the lab, so back returns to the list.
    /// </summary>
    public void DevOpenShaderLab(string shader)
    {
        PushScreen(BuildShaderLab);
        if (shader == null)
            return;
        _shaderLabName = shader;
        PushScreen(BuildShaderEditor);
    }

    /// <summary>
    /// A negative index opens the whole category. Any other index is clamped to child 0..2, so 7
    /// opens child 2.
    /// </summary>
    public void DevOpenParachuteLab(int scaleIndex = -1)
    {
        DebugScenarioCategory category = DebugScenarioCategories[2];
        if (scaleIndex >= 0)
            category = category.Children[Math.Clamp(scaleIndex, 0, 2)];
        PushScreen(() => BuildDebugCategory(category));
    }

    /// <summary>
    /// The first bench with an equal key is staged before the flight scene loads. An unknown key
    /// throws instead of doing nothing.
    /// </summary>
    public void DevLaunchParachuteBench(string key)
    {
        foreach (DebugScenarios.ParachuteBench bench in DebugScenarios.ParachuteBenches)
        {
            if (bench.Key == key)
            {
                DebugHandoff.StageScenario(bench.Build, null);
                GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
                return;
            }
        }
        throw new ArgumentException("Unknown parachute bench", nameof(key));
    }

    public void DevOpenReentryDebug(bool heavy = false)
    {
        DebugScenarioCategory category = DebugScenarioCategories[1];
        if (heavy)
            category = category.Children[1];
        PushScreen(() => BuildDebugCategory(category));
    }

    public void DevOpenDebugCareerMissions()
    {
        PushScreen(BuildDebugCareerMissionList);
    }

    public void DevPressEscape()
    {
        HandleEscape();
    }

    public void DevOpenInfo()
    {
        PushScreen(BuildMoreHub);
    }

    public void DevOpenGuide()
    {
        PushScreen(BuildMoreHub);
        PushScreen(BuildGuideList);
    }

    public void DevOpenCredits()
    {
        PushScreen(BuildCredits);
    }

    public void DevOpenLicenses()
    {
        PushScreen(Licenses.Index);
    }

    public void DevHostDirect(string saveName, int port)
    {
        HostAndJoin(saveName, port, null, null);
    }

    public void DevJoinDirect(string address)
    {
        BeginJoin(address);
    }

    /// <summary>
    /// Parent screens are pushed first so back navigation walks up through them. Screen 0 and
    /// unknown values leave just the multiplayer screen.
    /// </summary>
    public void DevOpenMultiplayer(int screen)
    {
        PushScreen(BuildMultiplayer);
        switch (screen)
        {
            case 1:
                PushScreen(BuildHostWorld);
                return;
            case 2:
                PushScreen(BuildJoinRoom);
                return;
            case 3:
                PushScreen(BuildJoinAddress);
                return;
            case 4:
                PushScreen(BuildHostWorld);
                PushScreen(BuildHostNewWorld);
                return;
            case 5:
                PushScreen(BuildHostWorld);
                // The host world name is set before the confirm screen is pushed.
                _hostWorldName = "Inspection World";
                PushScreen(BuildHostConfirm);
                return;
            case 6:
                PushScreen(BuildConnectionTest);
                return;
            case 7:
                PushScreen(BuildConnectionTestSample);
                return;
            default:
                return;
        }
    }

    private void BuildConnectionTestSample()
    {
        ClearStack(true);
        var panel = new ConnectionTestPanel(ConnectionTestSample.Start);
        UiKit.AddScreenHeader(_stack, Loc.T("CONNECTION TEST"),
            () => { ClackFx(); panel.Stop(); PopScreen(); }, backDestination: "MAIN MENU");
        _stack.AddChild(panel);
        // Deferred so Begin runs after the panel has been added to the tree.
        panel.CallDeferred(ConnectionTestPanel.MethodName.Begin);
    }

    public void DevOpenInfoSection(int index)
    {
        // Out-of-range indices are ignored rather than thrown.
        if (index < 0 || index >= InfoContent.Sections.Length)
            return;
        InfoSection section = InfoContent.Sections[index];
        PushScreen(() => BuildInfoSection(section));
    }

    public void DevOpenSaves()
    {
        _flowMode = GameMode.Sandbox;
        PushSavesListNow(BuildSavesList);
    }

    public void DevOpenSingleSave()
    {
        _flowMode = GameMode.Sandbox;
        PushSavesListNow(() => BuildSavesList(1));
    }

    /// <summary>
    /// _loadSavesNow is true only for the duration of this push. The finally resets it even if
    /// building the screen throws.
    /// </summary>
    private void PushSavesListNow(Action build)
    {
        _loadSavesNow = true;
        try
        {
            PushScreen(build);
        }
        finally
        {
            _loadSavesNow = false;
        }
    }

    public void DevOpenSaveActions(bool duplicateDialog)
    {
        var store = new SavegameStore(null);
        List<string> names = store.ListNames();
        // With no saves this entry point silently does nothing. The delete entry point below
        // throws instead.
        if (names.Count == 0)
            return;
        Savegame save = store.Load(names[0]);
        _flowMode = GameMode.Sandbox;
        // The list goes in first so the dialog opens on top of it.
        PushSavesListNow(BuildSavesList);
        if (duplicateDialog)
        {
            ShowDuplicateDialog(save, store);
            return;
        }
        ShowSaveActions(save, store);
    }

    public void DevOpenSaveDelete()
    {
        var store = new SavegameStore(null);
        List<Savegame> saves = store.List();
        if (saves.Count == 0)
            throw new InvalidOperationException("A saved world is required.");
        _flowMode = GameMode.Sandbox;
        PushSavesListNow(BuildSavesList);
        ShowDeleteConfirm(saves[0], store);
    }

    public void DevOpenNewSave(bool career)
    {
        _flowMode = career ? GameMode.Story : GameMode.Sandbox;
        if (career)
        {
            // These match the quick-career preset the form advertises: 1:20 and Forgiving.
            // The pocket-world scale memory is cleared to NaN.
            _newSaveSolarSystemScale = 0.05;
            _scaleBeforePocketWorlds = double.NaN;
            _newVehicleBalance = VehicleBalance.Forgiving;
        }
        PushScreen(BuildNewSave);
    }

    public void DevOpenWorldContent()
    {
        WorldContentPicker.Open(this, _newWorldMods, selection => _newWorldMods = selection.Mods, null, null);
    }

    public void DevOpenWorldSystems()
    {
        const string saveName = "World systems check";
        var store = new SavegameStore(null);
        // An existing save with this name is reused. Otherwise a sandbox pre-flight with contracts
        // on is built and written once, so the dialog always has a stored save to patch.
        Savegame save = store.Exists(saveName)
            ? store.Load(saveName)
            : Savegame.PreFlight(saveName, GameMode.Sandbox, VehicleBalance.Standard, 1.0) with
            {
                LaunchBlueprint = new GridBlueprint
                {
                    Parts = new[] { new GridPart { InstanceId = "engine", CatalogId = "engine_raptor" } },
                },
                Program = ProgramSave.Capture(ProgramSetup.Create(ProgramRules.Sandbox with { Contracts = true })),
            };
        if (!store.Exists(saveName))
            store.Save(save);
        WorldSystemsDialog.Open(this, save, store,
            updated => PatchSavegameCache(saveName, updated), ShowMessage, ClickFx);
    }

    public void DevOpenMissingModsPrompt()
    {
        // This save exists only in memory and is never written to the store.
        var save = new Savegame
        {
            SchemaVersion = 101,
            Name = "Mobile layout check",
            StartBodyId = "earth",
            SimTime = 0.0,
            EpochSimTime = 0.0,
            ActiveVesselId = "",
            Vessels = new List<VesselSnapshot>(),
            LaunchBlueprint = GridBlueprint.Empty,
        };
        ShowMissingModsPrompt(save, new List<string> { "Advanced Engines", "Outer Planets Pack" }, true);
    }
}
