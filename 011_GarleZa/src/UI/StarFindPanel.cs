using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// The two-level search page at the foot of the star list. The first level is a row of quick
/// searches (tap one and it searches at once) and the form of groups behind it; the second is the
/// results themselves, with a strip above to start a new search. The parts are built once and
/// shown as a whole.
///
/// The panel owns the form and the search, not the list. It names what it wants on screen and the
/// star list does it: the form fills the list's whole area while it is showing, and the results
/// otherwise keep to their own size. A search the server has not answered never holds the page up;
/// stars arrive as they come.
/// </summary>
internal sealed class StarFindPanel
{
    /// <summary>
    /// Rows asked for per request; a request is made only when the list is near its end.
    /// </summary>
    private const int BatchSize = 12;
    private const float ChipPadding = 10f;
    private const double OpenScrollDelaySeconds = 0.05;
    /// <summary>
    /// About eight polls a second.
    /// </summary>
    private const float PollSeconds = 0.12f;

    private static readonly int[] StarCounts = { 1, 2, 3 };
    /// <summary>
    /// Zero here means no minimum.
    /// </summary>
    private static readonly int[] PlanetCounts = { 0, 2, 3, 5 };
    private static readonly int[] MoonCounts = { 0, 2, 3 };

    /// <summary>
    /// What the form was last set to, kept across panels so a new one opens with the same filters.
    /// </summary>
    private static SystemQuery _remembered = SystemQuery.Everything;

    private readonly VBoxContainer _form;
    private readonly VBoxContainer _resultsView;
    private readonly Label _formSummary;
    private readonly Label _resultsSummary;
    private readonly Label _status;
    private readonly Timer _timer;
    private readonly Func<bool> _nearEnd;
    private readonly Vec2D _origin;
    private readonly int _maximumResults;
    private readonly Action<IReadOnlyList<GalacticIndexEntry>> _showResults;
    private readonly Action<bool> _showList;
    private readonly Comparison<GalacticIndexEntry> _nearestFirst;
    private readonly bool _shortScreen = StarSearchPanel.IsShortScreen;

    // Actions that set each control of the form from the current query.
    private readonly List<Action> _syncs = new();
    private readonly List<Button> _planetControls = new();
    private readonly List<GroupView> _groups = new();
    private string _lastStatus = "";
    private string _lastSummary = "";

    private List<GalacticIndexEntry> _results = new();
    private DragScroll _formScroll = null!;
    private SystemQuery _query;
    private SystemSearchSession? _session;

    // Search state
    private bool _activated;
    private bool _runOnActivate;
    private bool _editing = true;
    /// <summary>
    /// Reset at each RunSearch, so every search logs its own first failure.
    /// </summary>
    private bool _errorReported;

    // What the status line was last written for, so it is rewritten only when what it says would
    // change.
    private (bool? Running, bool? Exhausted, int Count, int Searched) _lastStatusKey =
        (null, null, -1, -1);

    public StarFindPanel(
        Vec2D originLightYears,
        int maximumResults,
        Action<IReadOnlyList<GalacticIndexEntry>> showResults,
        Func<bool> listNearEnd,
        Action<bool> showList)
    {
        _nearEnd = listNearEnd;
        _nearestFirst = NearestFirst;
        _origin = originLightYears;
        _maximumResults = maximumResults;
        _showResults = showResults;
        _showList = showList;
        _query = _remembered;

        // Hidden until Activate.
        Root = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = false };
        Root.AddThemeConstantOverride("separation", Gap());

        _form = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _form.AddThemeConstantOverride("separation", Gap());
        Root.AddChild(_form);

        _formScroll = new DragScroll
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _form.AddChild(_formScroll);

        var form = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        form.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        _formScroll.AddChild(form);
        ScrollEdgeFade.Attach(_formScroll, form);

        BuildSections(form);

        _formSummary = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        _formSummary.HorizontalAlignment = HorizontalAlignment.Center;
        // Beside a short screen's buttons there is no room to spend on a summary that says the same
        // thing as the group summaries.
        _formSummary.Visible = !_shortScreen;
        _form.AddChild(_formSummary);

        var actions = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("separation", Gap());
        var reset = UiKit.DialogButton(Loc.T("RESET"), ResetForm);
        reset.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(reset);
        _searchButton = UiKit.DialogButton(Loc.T("SEARCH"), RunSearch, primary: true);
        _searchButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(_searchButton);
        _form.AddChild(actions);

        _resultsView = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false,
        };
        _resultsView.AddThemeConstantOverride("separation", Gap());
        Root.AddChild(_resultsView);

        var strip = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        strip.AddThemeConstantOverride("separation", Gap());
        _resultsSummary = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        _resultsSummary.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _resultsSummary.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        strip.AddChild(_resultsSummary);
        var edit = UiKit.DialogButton(Loc.T("EDIT FILTERS"), EditFilters);
        edit.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        strip.AddChild(edit);
        _resultsView.AddChild(strip);

        _status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        _status.HorizontalAlignment = HorizontalAlignment.Center;
        _resultsView.AddChild(_status);

        // Polls the running search for arrivals until it is finished or the page is left.
        _timer = new Timer { WaitTime = PollSeconds, OneShot = false, Autostart = false };
        _timer.Timeout += Poll;
        // A child of Root, so it only ticks while the page is in the tree.
        Root.AddChild(_timer);

        // Leaving the tree pauses the search.
        Root.TreeExiting += Pause;

        SyncForm();

        // Opens a named group, so a shot of it can be taken.
        var group = DevOpenGroup;
        if (group != null)
        {
            DevOpenGroup = null;
            foreach (var view in _groups)
            {
                if (string.Equals(view.Title, group, StringComparison.OrdinalIgnoreCase))
                {
                    ToggleGroup(view);
                }
            }
        }
    }
    /// <summary>
    /// The last search run, kept across panels so reopening the page at the same place shows it
    /// again.
    /// </summary>
    private sealed class Saved
    {
        public required SystemQuery Query { get; init; }
        public required Vec2D Origin { get; init; }

        public required SystemFinder Finder { get; init; }

        // Whether the form was showing when the page was last left.
        public bool Editing { get; set; }
        public List<GalacticIndexEntry> Results { get; } = new();
    }

    /// <summary>
    /// One saved search for all panels; a search from another place replaces it.
    /// </summary>
    private static Saved? _saved;
    private readonly Button _searchButton;

    /// <summary>
    /// A name for a group to open when shown, for finding one to take a shot of.
    /// </summary>
    public static string? DevOpenGroup { get; set; }

    public static void DevSetForm(SystemQuery query) => _remembered = query;

    public static bool OpenOnFind { get; set; }
    /// <summary>
    /// The panel's full column; the star list adds it when the page is up.
    /// </summary>
    public VBoxContainer Root { get; }

    /// <summary>
    /// One collapsible filter group: its header, its body and what its summary last said.
    /// </summary>
    private sealed class GroupView
    {
        public required string Title { get; init; }
        public required Control Header { get; init; }
        public required Func<bool> IsActive { get; init; }
        public required VBoxContainer Body { get; init; }
        public required Label Chevron { get; init; }
        public required Label Summary { get; init; }
        public required Func<string> Text { get; init; }
        public bool Active { get; set; }
        public string LastText { get; set; } = "";
    }

    /// <summary>
    /// Sets the query to show; a query that is not empty is searched at once when the page is
    /// next activated.
    /// </summary>
    public void Select(SystemQuery query)
    {
        _query = Normalize(query);
        // The flag follows the query as given, before normalising.
        _runOnActivate = !query.IsEmpty;
    }

    /// <summary>
    /// Shows the page: runs a selected query, brings back the last search made from this place,
    /// or shows the form.
    /// </summary>
    public void Activate()
    {
        // Activating twice does not rebuild the page or restart the search.
        if (_activated)
        {
            // Already up: only the status line may need rewriting.
            Refresh();
            return;
        }

        _activated = true;
        Root.Visible = true;
        // A selected query wins over the saved search and the remembered form.
        if (_runOnActivate)
        {
            _runOnActivate = false;
            RunSearch();
            return;
        }
        var saved = _saved;
        if (saved != null && SameOrigin(saved.Origin))
        {
            // Left while editing: the form opens with the remembered filters, not the saved
            // search's query.
            if (saved.Editing)
            {
                _query = _remembered;
                ShowForm();
            }
            else
            {
                _query = saved.Query;
                RunSearch();
            }

            return;
        }

        _query = _remembered;
        ShowForm();
    }

    // Goes back to the form without running a new search, so looking at your filters does not
    // redo your last search.
    private void EditFilters()
    {
        UiAudio.Instance?.PlayClick();
        ShowForm();
    }
    public void Deactivate()
    {
        if (!_activated)
        {
            return;
        }

        _activated = false;
        Root.Visible = false;
        Pause();
        // The shared empty list clears what the star list shows.
        _showResults(NoResults);
        _showList(true);
    }
    private bool SameOrigin(Vec2D other)
    {
        // Origins within a millionth of a light year count as the same place.
        return (other - _origin).Length < 0.000001;
    }
    private static int Gap() => Mathf.RoundToInt(AppTheme.S(8));

    private void BuildSections(VBoxContainer host)
    {
        // Quick searches first; on a short screen they fold into a group of their own like the
        // filters below.
        var presets = _shortScreen
            ? Section(Group(host, Loc.T("QUICK SEARCHES"), () => Loc.F("{0} presets", SystemQueryPresets.All.Count), () => false), Loc.T("TAP ONE TO SEARCH AT ONCE"))
            : Section(host, Loc.T("QUICK SEARCHES"));
        var presetChips = new List<(Button Chip, SystemQueryPresets.Preset Preset)>();
        foreach (var preset in SystemQueryPresets.All)
        {
            var captured = preset;
            var item = UiKit.Chip(Loc.T(preset.Label), false, () => ApplyPreset(captured.Query), horizontalPadding: ChipPadding);
            // The tooltip says what the preset asks.
            item.TooltipText = Loc.T(preset.Description);
            item.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            presets.AddChild(item);
            presetChips.Add((item, captured));
        }
        _syncs.Add(() =>
        {
            // Matching may return none; a chip lights only for the preset the whole query equals.
            var active = SystemQueryPresets.Matching(_query);
            foreach (var (chip, preset) in presetChips)
            {
                SetPressed(chip, active is not null && active.Value.Id == preset.Id);
            }
        });

        if (!_shortScreen)
            host.AddChild(UiKit.SectionLabel(Loc.T("OR BUILD YOUR OWN")));
        var star = Group(host, Loc.T("STAR"), () => Loc.T(SystemQueryText.StarSummary(_query)), () => _query.StarMask != 0 || _query.MinStars > 1 || _query.MaxStars == 1 || _query.DysonSwarm);
        var starKinds = Section(star, Loc.T("STAR TYPE (PICK ANY)"));
        var starChips = new List<(Button Chip, int Bit)>();
        foreach (var kind in SystemQuery.StarKinds)
        {
            var bit = SystemQuery.StarBit(kind);
            var chip = ToggleChip(
                Loc.T(SystemQueryText.StarLabel(kind)),
                Loc.T(SystemQueryText.StarDescription(kind)),
                on => Change(_query with { StarMask = on ? _query.StarMask | bit : _query.StarMask & ~bit }));
            starKinds.AddChild(chip);
            starChips.Add((chip, bit));
        }
        _syncs.Add(() =>
        {
            foreach (var (chip, bit) in starChips)
            {
                SetPressed(chip, (_query.StarMask & bit) != 0);
            }
        });

        var count = Section(star, Loc.T("NUMBER OF STARS"));
        // Single is the -1 sentinel, because it is the one choice set by MaxStars rather than
        // MinStars. Any is 1, since every system has at least one star. 2+ gives MinStars 2 and
        // MaxStars 5.
        Exclusive(count,
            new[]
            {
                (Loc.T("Any"), 1),
                (Loc.T("Single"), -1),
                ("2+", 2),
                ("3+", 3),
            },
            () => _query.MaxStars == 1 ? -1 : _query.MinStars,
            value => Change(value >= 0
                ? _query with { MinStars = value, MaxStars = 5 }
                : _query with { MinStars = 1, MaxStars = 1 }),
            tooltips: new[] { Loc.T("Any number of stars."), Loc.T("A lone star."), Loc.T("Two or more stars bound together."), Loc.T("Three or more stars.") });

        // A swarm around the star itself, beside the kind rather than on one of its bodies, which is
        // why it is not among the planet kinds.
        var traits = Section(star, Loc.T("STAR TRAITS"));
        var dyson = ToggleChip(
            Loc.T("Dyson swarm"),
            Loc.T("A star wrapped in a swarm of collector panels. Extremely rare."),
            on => Change(_query with { DysonSwarm = on }));
        traits.AddChild(dyson);
        _syncs.Add(() => SetPressed(dyson, _query.DysonSwarm));

        var planets = Group(host, Loc.T("PLANETS"), () => Loc.T(SystemQueryText.PlanetSummary(_query)), () => _query.Planets != PlanetPresence.Any || _query.MinPlanets > 0 || _query.HasPlanetConditions);
        var presence = Section(planets, Loc.T("DOES THE STAR HAVE PLANETS?"));
        Exclusive(presence,
            new[]
            {
                (Loc.T("Either"), 0),
                (Loc.T("Yes"), 1),
                (Loc.T("None"), 2),
            },
            () => (int)_query.Planets,
            value => Change(_query with { Planets = (PlanetPresence)(byte)value }),
            tooltips: new[] { Loc.T("Planets or not."), Loc.T("Keeps at least one planet."), Loc.T("A star with no planets at all.") });

        var number = Section(planets, Loc.T("NUMBER OF PLANETS"));
        Exclusive(number, CountChoices(PlanetCounts), () => _query.MinPlanets, value => Change(_query with { MinPlanets = value }), planetGroup: true);

        // Any one of the ticked types is allowed.
        var kinds = Section(planets, Loc.T("PLANET TYPE (PICK ANY)"));
        var planetChips = new List<(Button Chip, int Bit)>();
        foreach (var kind in SystemQuery.PlanetKinds)
        {
            var bit = SystemQuery.PlanetBit(kind);
            var chip = ToggleChip(
                Loc.T(SystemQueryText.PlanetLabel(kind)),
                Loc.T(SystemQueryText.PlanetDescription(kind)),
                on => Change(_query with { PlanetMask = on ? _query.PlanetMask | bit : _query.PlanetMask & ~bit }));
            kinds.AddChild(chip);
            planetChips.Add((chip, bit));
            _planetControls.Add(chip);
        }
        _syncs.Add(() =>
        {
            foreach (var (chip, bit) in planetChips)
            {
                SetPressed(chip, (_query.PlanetMask & bit) != 0);
            }
        });

        // Conditions that no archetype bit can name.
        var conditions = Section(planets, Loc.T("PLANET TRAITS"));
        var habitable = ToggleChip(
            Loc.T("Habitable zone"),
            Loc.T("A rocky planet in its star's habitable zone."),
            on => Change(_query with { HabitableZone = on }));
        var ringed = ToggleChip(
            Loc.T("Ringed"),
            Loc.T("A planet wearing rings."),
            on => Change(_query with { Ringed = on }));
        var city = ToggleChip(
            Loc.T("City planet"),
            Loc.T("A temperate world covered by one city. Extremely rare."),
            on => Change(_query with { Ecumenopolis = on }));
        var planetLiquid = ToggleChip(
            Loc.T("Liquid surface"),
            Loc.T("A planet with a sea or lakes."),
            on => Change(_query with { PlanetLiquid = on }));
        conditions.AddChild(habitable);
        conditions.AddChild(ringed);
        conditions.AddChild(city);
        conditions.AddChild(planetLiquid);
        _planetControls.Add(habitable);
        _planetControls.Add(ringed);
        _planetControls.Add(city);
        _planetControls.Add(planetLiquid);

        var planetSize = Section(planets, Loc.T("PLANET SIZE (PICK ANY)"));
        var planetSizeChips = new List<(Button Chip, int Bit)>();
        foreach (var size in BodySizes.PlanetSizes)
        {
            var bit = BodySizes.Bit(size);
            var chip = ToggleChip(
                Loc.T(BodySizes.PlanetLabel(size)),
                Loc.T(BodySizes.PlanetDescription(size)),
                on => Change(_query with { PlanetSizeMask = on ? _query.PlanetSizeMask | bit : _query.PlanetSizeMask & ~bit }));
            planetSize.AddChild(chip);
            planetSizeChips.Add((chip, bit));
            _planetControls.Add(chip);
        }

        var planetGravity = Section(planets, Loc.T("PLANET GRAVITY (PICK ANY)"));
        var planetGravityChips = new List<(Button Chip, int Bit)>();
        foreach (var gravity in BodyGravities.All)
        {
            var bit = BodyGravities.Bit(gravity);
            var chip = ToggleChip(
                Loc.T(BodyGravities.Label(gravity)),
                Loc.T(BodyGravities.Description(gravity)),
                on => Change(_query with { PlanetGravityMask = on ? _query.PlanetGravityMask | bit : _query.PlanetGravityMask & ~bit }));
            planetGravity.AddChild(chip);
            planetGravityChips.Add((chip, bit));
            _planetControls.Add(chip);
        }
        _syncs.Add(() =>
        {
            foreach (var (chip, bit) in planetGravityChips) SetPressed(chip, (_query.PlanetGravityMask & bit) != 0);
            SetPressed(habitable, _query.HabitableZone);
            SetPressed(ringed, _query.Ringed);
            SetPressed(city, _query.Ecumenopolis);
            SetPressed(planetLiquid, _query.PlanetLiquid);
            foreach (var (chip, bit) in planetSizeChips) SetPressed(chip, (_query.PlanetSizeMask & bit) != 0);
        });

        var moons = Group(host, Loc.T("MOONS"), () => Loc.T(SystemQueryText.MoonSummary(_query)), () => _query.HasMoonConditions);
        var moonCount = Section(moons, Loc.T("MOONS AROUND ONE PLANET"));
        Exclusive(moonCount, CountChoices(MoonCounts), () => _query.MinMoons, value => Change(_query with { MinMoons = value }), planetGroup: true);

        var moonKinds = Section(moons, Loc.T("MOON TYPE (PICK ANY)"));
        var moonChips = new List<(Button Chip, int Bit)>();
        var air = ToggleChip(
            Loc.T("Has atmosphere"),
            Loc.T("Any moon thick enough to hold an atmosphere."),
            on => Change(_query with { MoonMask = on ? _query.MoonMask | MoonKinds.AirMask : _query.MoonMask & ~MoonKinds.AirMask }));
        moonKinds.AddChild(air);
        _planetControls.Add(air);

        foreach (var kind in MoonKinds.All)
        {
            var bit = MoonKinds.Bit(kind);
            var chip = ToggleChip(
                Loc.T(MoonKinds.Label(kind)),
                Loc.T(MoonKinds.Description(kind)),
                on => Change(_query with { MoonMask = on ? _query.MoonMask | bit : _query.MoonMask & ~bit }));
            moonKinds.AddChild(chip);
            moonChips.Add((chip, bit));
            _planetControls.Add(chip);
        }

        // Liquid and the host planet's habitable band, asked of the moons.
        var moonTraits = Section(moons, Loc.T("MOON TRAITS"));
        var moonLiquid = ToggleChip(
            Loc.T("Liquid surface"),
            Loc.T("A moon with a sea or lakes."),
            on => Change(_query with { MoonLiquid = on }));
        var moonHabitable = ToggleChip(
            Loc.T("Planet in habitable zone"),
            Loc.T("A moon of a planet (a giant too) in the star's habitable zone."),
            on => Change(_query with { MoonHabitableZone = on }));
        moonTraits.AddChild(moonHabitable);
        moonTraits.AddChild(moonLiquid);
        _planetControls.Add(moonHabitable);
        _planetControls.Add(moonLiquid);

        var moonGravity = Section(moons, Loc.T("MOON GRAVITY (PICK ANY)"));
        var moonGravityChips = new List<(Button Chip, int Bit)>();
        foreach (var gravity in BodyGravities.All)
        {
            var bit = BodyGravities.Bit(gravity);
            var chip = ToggleChip(
                Loc.T(BodyGravities.Label(gravity)),
                Loc.T(BodyGravities.Description(gravity)),
                on => Change(_query with { MoonGravityMask = on ? _query.MoonGravityMask | bit : _query.MoonGravityMask & ~bit }));
            moonGravity.AddChild(chip);
            moonGravityChips.Add((chip, bit));
            _planetControls.Add(chip);
        }

        var moonSize = Section(moons, Loc.T("MOON SIZE (PICK ANY)"));
        var moonSizeChips = new List<(Button Chip, int Bit)>();
        foreach (var size in BodySizes.MoonSizes)
        {
            var bit = BodySizes.Bit(size);
            var chip = ToggleChip(
                Loc.T(BodySizes.MoonLabel(size)),
                Loc.T(BodySizes.MoonDescription(size)),
                on => Change(_query with { MoonSizeMask = on ? _query.MoonSizeMask | bit : _query.MoonSizeMask & ~bit }));
            moonSize.AddChild(chip);
            moonSizeChips.Add((chip, bit));
            _planetControls.Add(chip);
        }
        _syncs.Add(() =>
        {
            // The atmosphere chip sets or clears every bit of AirMask at once and shows pressed
            // only when all of them are set.
            SetPressed(air, (_query.MoonMask & MoonKinds.AirMask) == MoonKinds.AirMask);
            foreach (var (chip, bit) in moonChips) SetPressed(chip, (_query.MoonMask & bit) != 0);
            SetPressed(moonLiquid, _query.MoonLiquid);
            SetPressed(moonHabitable, _query.MoonHabitableZone);
            foreach (var (chip, bit) in moonGravityChips) SetPressed(chip, (_query.MoonGravityMask & bit) != 0);
            foreach (var (chip, bit) in moonSizeChips) SetPressed(chip, (_query.MoonSizeMask & bit) != 0);
        });

        // Below 3000 light years counts as a narrowed range, and the summary is highlighted.
        var radius = Group(host, Loc.T("SEARCH RADIUS"), () => Loc.F("within {0}", SystemQueryText.RadiusLabel(_query.RadiusLightYears)), () => _query.RadiusLightYears < 3000);
        var area = Section(radius, Loc.T("HOW FAR FROM YOU TO LOOK"));
        var choices = new List<(string Label, int Value)>();
        foreach (var value in SystemQuery.RadiusChoices)
        {
            choices.Add((Loc.T(SystemQueryText.RadiusLabel(value)), (int)value));
        }

        // Radius is compared as a whole number on both sides; a chip lights only when the query's
        // radius equals its value once truncated.
        Exclusive(area, choices.ToArray(), () => (int)_query.RadiusLightYears, value => Change(_query with { RadiusLightYears = value }));
    }

    /// <summary>
    /// One filter group: a header button that opens and closes the body under it, and a summary
    /// that says what it is holding right now, so a narrow search still reads with every group
    /// shut. Only one group is open at a time.
    /// </summary>
    private VBoxContainer Group(VBoxContainer host, string title, Func<string> summary, Func<bool>? isActive = null, bool open = false)
    {
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", Gap());
        // Shut groups take no room.
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = false };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));

        // Hoisted ahead of its assignment below: the click handler needs it.
        var view = (GroupView)null!;

        var header = UiKit.RowCard(() => ToggleGroup(view));
        header.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // The card takes the tap; everything inside it ignores the mouse, so the whole header opens
        // its group.
        var inner = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", Gap());
        header.AddChild(inner);
        var heading = UiKit.SectionLabel(title);
        heading.MouseFilter = Control.MouseFilterEnum.Ignore;
        inner.AddChild(heading);
        // Clipped on one line rather than wrapped.
        var text = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        text.HorizontalAlignment = HorizontalAlignment.Right;
        text.AutowrapMode = TextServer.AutowrapMode.Off;
        text.ClipText = true;
        text.MouseFilter = Control.MouseFilterEnum.Ignore;
        inner.AddChild(text);
        var chevron = UiKit.IconLabel(LucideIcons.ChevronDown, 16, AppTheme.TextSecondary);
        chevron.MouseFilter = Control.MouseFilterEnum.Ignore;
        inner.AddChild(chevron);

        view = new GroupView
        {
            Title = title,
            Header = header,
            IsActive = isActive ?? (() => false),
            Body = body,
            Chevron = chevron,
            Summary = text,
            Text = summary,
        };
        _groups.Add(view);

        column.AddChild(header);
        column.AddChild(body);
        host.AddChild(column);
        return body;
    }

    private void ToggleGroup(GroupView group)
    {
        UiAudio.Instance?.PlayClick();
        // Worked out before the loop: tapping the open group closes every group, and tapping a
        // shut one opens it and shuts the rest.
        var open = !group.Body.Visible;
        foreach (var other in _groups)
        {
            var state = ReferenceEquals(other, group) && open;
            if (other.Body.Visible != state)
            {
                other.Body.Visible = state;
            }

            other.Chevron.Text = state ? LucideIcons.ChevronUp : LucideIcons.ChevronDown;
        }

        // A shut group, or a page not in the tree, has nothing to scroll to, and the scene tree is
        // needed for the timer.
        if (!open || !Root.IsInsideTree())
        {
            return;
        }

        // The page fits a phone's height at a time, so opening a group further down has to say
        // where it is. The body is not laid out until this frame ends, so the scroll is put after.
        Root.GetTree().CreateTimer(OpenScrollDelaySeconds).Timeout += () =>
        {
            // The header may be freed or the group shut again within the delay; either way there
            // is nothing to scroll to.
            if (!GodotObject.IsInstanceValid(group.Header) || !group.Body.Visible)
            {
                return;
            }

            // Header, then its column, then the form column in the scroll. The header's offset
            // from the top of that column is the scroll that brings it to the top.
            var panel = group.Header.GetParent().GetParent<Control>();
            _formScroll.ScrollVertical = Mathf.RoundToInt(group.Header.GlobalPosition.Y - panel.GlobalPosition.Y);
        };
    }

    // Count choices, each labelled by the shared count text.
    private static (string Label, int Value)[] CountChoices(int[] counts)
    {
        var choices = new (string Label, int Value)[counts.Length];
        for (int i = 0; i < counts.Length; i++)
        {
            choices[i] = (Loc.T(SystemQueryText.CountLabel(counts[i])), counts[i]);
        }

        return choices;
    }

    private HFlowContainer Section(VBoxContainer host, string title)
    {
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        column.AddChild(UiKit.SectionLabel(title));

        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        flow.AddThemeConstantOverride("h_separation", Gap());
        flow.AddThemeConstantOverride("v_separation", Gap());
        column.AddChild(flow);

        host.AddChild(column);
        return flow;
    }
    private Button ToggleChip(string text, string tooltip, Action<bool> changed)
    {
        // Declared first so the click handler can read the chip's pressed state after the toggle
        // has flipped it.
        Button chip = null!;
        chip = UiKit.Chip(text, false, () => changed(chip.ButtonPressed), horizontalPadding: ChipPadding);
        chip.TooltipText = tooltip;
        chip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        return chip;
    }

    /// <summary>
    /// A row of mutually exclusive choices, returning one value. Planet counts are disabled when the
    /// presence filter already rules every system out.
    /// </summary>
    private void Exclusive(HFlowContainer host, (string Label, int Value)[] choices, Func<int> current, Action<int> picked, bool planetGroup = false, string[]? tooltips = null)
    {
        var chips = new List<(Button Chip, int Value)>();
        for (int i = 0; i < choices.Length; i++)
        {
            var value = choices[i].Value;
            var chip = UiKit.Chip(choices[i].Label, false, () => picked(value), horizontalPadding: ChipPadding);
            chip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            if (tooltips != null)
            {
                // Tooltips are read by the same index as the choices, so the array must be at
                // least as long.
                chip.TooltipText = tooltips[i];
            }

            host.AddChild(chip);
            chips.Add((chip, value));
            if (planetGroup)
            {
                _planetControls.Add(chip);
            }
        }

        _syncs.Add(() =>
        {
            int now = current();
            foreach (var (chip, value) in chips)
            {
                SetPressed(chip, value == now);
            }
        });
    }

    private static void SetPressed(Button chip, bool on)
    {
        // Writes only on a real change, so syncing every chip after each edit leaves unchanged
        // chips alone.
        if (chip.ButtonPressed != on)
        {
            chip.ButtonPressed = on;
        }
    }

    // Every filter, archetype chip and trait toggle and radius row included, edits the query
    // through here, so normalising once returns the form you were shown.
    private void Change(SystemQuery changed)
    {
        _query = Normalize(changed);
        _remembered = _query;
        SyncForm();
    }

    private SystemQuery Normalize(SystemQuery query)
    {
        // This compares against the query before the change. The full clear below happens only on
        // the step into "no planets", not on every edit made while it is set.
        var were = _query;
        // Switching to no planets clears every planet and moon filter, which could no longer match.
        if (query.Planets == PlanetPresence.None && were.Planets != PlanetPresence.None)
        {
            return query with
            {
                MinPlanets = 0,
                PlanetMask = 0,
                HabitableZone = false,
                Ringed = false,
                Ecumenopolis = false,
                MinMoons = 0,
                MoonMask = 0,
                PlanetSizeMask = 0,
                PlanetLiquid = false,
                MoonSizeMask = 0,
                MoonLiquid = false,
                PlanetGravityMask = 0,
                MoonGravityMask = 0,
                MoonHabitableZone = false,
            };
        }

        // A planet filter set while no planets are asked for puts the presence back to either.
        if (query.Planets == PlanetPresence.None)
        {
            // Already set to "no planets" and a planet or moon condition still arrives (the chips
            // are disabled, so only a preset or a selected query brings one): the presence gives
            // way and the condition stays.
            if (query.HasPlanetConditions || query.HasMoonConditions || query.MinPlanets > 0)
            {
                query = query with { Planets = PlanetPresence.Any };
            }
        }

        return query;
    }

    private void ApplyPreset(SystemQuery preset)
    {
        // A quick search keeps the range already chosen; the presets ask about the stars, not about
        // how far they are asked for.
        _query = preset with { RadiusLightYears = _query.RadiusLightYears };
        SyncForm();
        RunSearch();
    }

    private void ResetForm()
    {
        UiAudio.Instance?.PlayClick();
        // The range survives a reset, as it does a quick search.
        _query = SystemQuery.Everything with { RadiusLightYears = _query.RadiusLightYears };
        SyncForm();
    }
    private void SyncForm()
    {
        foreach (var action in _syncs)
        {
            action();
        }

        foreach (var group in _groups)
        {
            // A group's summary is kept up whether or not the group is open.
            var text = group.Text();
            if (text != group.LastText)
            {
                group.LastText = text;
                group.Summary.Text = text;
            }

            var active = group.IsActive();
            // Set every time because the label is clipped to one line and the tooltip is where the
            // full text can be read.
            group.Summary.TooltipText = text;
            // The colour override is written only when the group's active state flips.
            if (active != group.Active)
            {
                group.Active = active;
                UiThemeBinding.AddUiColorOverride(group.Summary, "font_color", active ? AppTheme.AccentBright : AppTheme.TextSecondary);
            }
        }

        // With "no planets", every planet and moon control is disabled, since no choice among them
        // could match.
        var none = _query.Planets == PlanetPresence.None;
        foreach (var chip in _planetControls)
        {
            if (chip.Disabled != none)
            {
                chip.Disabled = none;
            }
        }

        // What the query describes, said under the form and beside the results, so whichever one you
        // are looking at says it. It is rewritten only when what it should say would change.
        var impossible = _query.Impossible();
        var summary = impossible != null
            ? Loc.T(impossible)
            : _query.IsEmpty ? Loc.T("Pick a quick search, or open a group above to narrow the search.")
            : Loc.T(SystemQueryText.Describe(_query));
        if (summary != _lastSummary)
        {
            _lastSummary = summary;
            _formSummary.Text = summary;
            _resultsSummary.Text = summary;
        }

        // A query no system can satisfy is never worth sending out.
        var disabled = impossible != null;
        if (_searchButton.Disabled != disabled)
            _searchButton.Disabled = disabled;
    }

    // ------------------------------------------------------------------
    // Searching
    // ------------------------------------------------------------------
    // Back to the form, keeping the results and the query for the next search.
    private void ShowForm()
    {
        // The timer exists to poll this search, and the form shows none.
        Pause();
        // Marks the saved search so the next Activate at this place opens the form instead of
        // rerunning it.
        if (_saved != null)
        {
            _saved.Editing = true;
        }

        _showResults(NoResults);
        _editing = true;
        _form.Visible = true;
        _resultsView.Visible = false;
        // The form fills the list's area while it shows; the results shrink to their own size and
        // give the list back.
        Root.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _showList(false);
        SyncForm();
    }

    private void RunSearch()
    {
        UiAudio.Instance?.PlayClick();

        Pause();
        _remembered = _query;

        // The finder is kept only while both the query and the origin match the saved ones.
        // Anything else starts a fresh finder and an empty list, so results from another query or
        // place are never mixed in.
        if (_saved == null || _saved.Query != _query || !SameOrigin(_saved.Origin))
        {
            // A new query or place needs a new finder; the same one picks up where it left off.
            _saved = new Saved
            {
                Query = _query,
                Origin = _origin,
                Finder = new SystemFinder(_origin, _query, overlay: null),
            };
        }

        _saved.Editing = false;
        // The list shown is the saved search's own list, not a copy, so arrivals drained into it
        // here stay with the saved search and come back when the page is reopened at the same
        // place.
        _results = _saved.Results;
        _showResults(_results);
        _errorReported = false;
        // Clearing the key makes the next Refresh write the status even if the count and distance
        // happen to equal those of the previous search.
        _lastStatusKey = (null, null, -1, -1);
        _editing = false;
        _form.Visible = false;
        _resultsView.Visible = true;
        Root.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        _showList(true);

        // A query no system can satisfy gets no session, so the status line shows why instead of a
        // count.
        if (_query.Impossible() == null)
        {
            _session = new SystemSearchSession(_saved.Finder);
            // One batch at a time, more as you scroll near the end of what has come in, so the
            // request stays the size of a screen instead of the size of the query.
            if (!_saved.Finder.Exhausted && _results.Count < _maximumResults)
            {
                _session.Request(BatchSize);
                _timer.Start();
            }
        }

        SyncForm();
        Refresh();
    }

    /// <summary>
    /// Stops polling and takes what the session holds into the list, sorted and cut to the
    /// maximum.
    /// </summary>
    private void Pause()
    {
        _timer.Stop();
        if (_session is not { } session)
        {
            return;
        }

        // The session hands over what it holds and is dropped, so calling Pause again (from
        // TreeExiting, Deactivate, ShowForm or RunSearch) only stops the timer.
        session.Pause(_results);
        _session = null;
        // Sort before cutting, so the cut drops the farthest. With a maximum of 50 and 62 results,
        // the 12 farthest go.
        _results.Sort(_nearestFirst);
        if (_results.Count > _maximumResults)
        {
            _results.RemoveRange(_maximumResults, _results.Count - _maximumResults);
        }
    }

    /// <summary>
    /// Puts whatever the server has said into the list, sorted the way searches are, and says so.
    /// </summary>
    private bool TakeArrivals()
    {
        if (_session is not { } session || session.Drain(_results) == 0)
        {
            return false;
        }

        _results.Sort(_nearestFirst);
        if (_results.Count > _maximumResults)
        {
            _results.RemoveRange(_maximumResults, _results.Count - _maximumResults);
        }

        _showResults(_results);
        return true;
    }

    private void Poll()
    {
        if (_session is not { } session)
        {
            return;
        }

        var changed = TakeArrivals();
        if (session.Error is { } error && !_errorReported)
        {
            // A failure is logged once, since a quiet stop looks the same as a search that has
            // nothing more to find.
            _errorReported = true;
            GD.PushWarning($"Star index search failed: {error}");
        }

        if (changed)
        {
            // Deferred until the list has taken the new rows.
            Callable.From(MaybeContinue).CallDeferred();
        }
        else
        {
            MaybeContinue();
        }

        Refresh();
    }

    /// <summary>
    /// Asks for another batch while the list has been scrolled near to its end and the search has
    /// more to give, and stops the timer once it has no more.
    /// </summary>
    public void MaybeContinue()
    {
        if (_session is not { } session)
        {
            return;
        }

        // A batch already in flight is never stacked with another; the next poll looks again once
        // it ends.
        if (session.Running)
        {
            return;
        }

        // Exhausted or full, take whatever came in with the last batch before the timer stops,
        // since no poll follows.
        if (session.Exhausted || _results.Count >= _maximumResults)
        {
            TakeArrivals();
            _timer.Stop();
            Refresh();
            return;
        }

        // Not near the end: no request, but the timer keeps running, so the check repeats every
        // poll until the list is scrolled down.
        if (_nearEnd())
        {
            session.Request(BatchSize);
        }
    }
    /// <summary>
    /// Nearer stars first, measured from where the search started.
    /// </summary>
    private int NearestFirst(GalacticIndexEntry a, GalacticIndexEntry b)
    {
        // Squared lengths keep the same order as lengths without a square root: stars 3 and 4
        // light years out compare as 9 and 16.
        var delta = a.PositionLightYears - _origin;
        var lengthSquared = delta.LengthSquared;

        return lengthSquared.CompareTo((b.PositionLightYears - _origin).LengthSquared);
    }

    // Called on every poll, where most say the same thing, so the status line is rewritten only
    // when what it says would change.
    private void Refresh()
    {
        // The status line lives in the results view, which is hidden while the form shows.
        if (_editing)
        {
            return;
        }

        // The searched distance is cut to whole light years, so a poll that moves it from 120.4 to
        // 120.9 leaves the key at 120 and the line is not rebuilt.
        var key = (_session?.Running, _session?.Exhausted, _results.Count, (int)(_session?.SearchedLightYears ?? 0));
        if (key == _lastStatusKey)
        {
            return;
        }

        _lastStatusKey = key;
        var text = StatusText();
        if (text != _lastStatus)
        {
            _lastStatus = text;
            _status.Text = text;
        }
    }

    private string StatusText()
    {
        var impossible = _query.Impossible();
        if (impossible != null)
        {
            return Loc.T(impossible);
        }

        // No session means no search is being shown from this panel yet, so the line stays blank.
        if (_session is null)
        {
            return "";
        }

        if (_session.Error != null)
        {
            return Loc.T("That search failed. Try another.");
        }

        var radius = InterstellarReadout.FormatMapLightYears(_query.RadiusLightYears);
        var searched = InterstellarReadout.FormatMapLightYears(_session.SearchedLightYears);
        var count = _results.Count;
        if (_session.Running)
        {
            return count == 0 ? Loc.F("Searching, {0} out so far...", searched)
                : Loc.F("{0} found, still searching ({1} out)...", count, searched);
        }

        if (_session.Exhausted)
        {
            return count == 0 ? Loc.F("None found within {0} of you. Widen the range or loosen a toggle.", radius)
                : Loc.F("{0} found. That is all within {1} of you.", count, radius);
        }

        // Neither running nor exhausted: either the list is full, or it waits for a scroll, and
        // then the distance given is how far it has looked, not the radius.
        return count >= _maximumResults ? Loc.F("The nearest {0}.", count)
            : Loc.F("{0} found within {1} of you.", count, searched);
    }

    private static readonly List<GalacticIndexEntry> NoResults = new();
}
