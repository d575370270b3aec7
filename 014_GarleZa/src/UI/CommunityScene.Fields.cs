/*
 * Holds the field state of the community hub scene: static option tables, layout containers,
 * current filter and search choices, and per-tab data. The option tables pair a label marked for
 * localization with a plain value, and the string fields default to the first entry of their
 * table.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Godot;
using GarleZa.Community;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Community hub — three tabs: Rockets, Mods, and My uploads.
/// </summary>
public partial class CommunityScene : Control
{
    /// <summary>
    /// The field is readonly, so one source lasts for this scene instance; once cancelled, its
    /// token stays cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly AddedCommunityRockets _added = new();
    private readonly CommunityBlocklist _blocked = new();

    // Catalog sort: TOP (downloads), NEW and FEATURED.
    private static readonly (string Label, string Value)[] SortModes =
    {
        (Loc.Mark("TOP"), "downloads"),
        (Loc.Mark("NEW"), "new"),
        (Loc.Mark("FEATURED"), "featured"),
    };

    // Rocket types (`tag`).
    private static readonly IReadOnlyList<(string Label, string Value)> TypeFilters = BuildTypeFilters();

    private static readonly (string Label, string Value)[] AutomationFilters =
    {
        (Loc.Mark("All rockets"), "all"),
        (Loc.Mark("Automation included"), "programmed"),
        (Loc.Mark("No automation"), "manual"),
    };

    private static readonly string[] TabLabels =
    {
        Loc.Mark("ROCKETS"),
        Loc.Mark("MODS"),
        Loc.Mark("MY UPLOADS"),
    };

    // The report reasons this client offers.
    private static readonly (string Label, string Value)[] ReportReasons =
    {
        (Loc.Mark("Sexual or graphic content"), "sexual"),
        (Loc.Mark("Hate, harassment or threats"), "hate"),
        (Loc.Mark("Personal information"), "personal-information"),
        (Loc.Mark("Copyright infringement"), "copyright"),
        (Loc.Mark("Spam or misleading content"), "spam"),
        (Loc.Mark("Illegal content"), "illegal"),
        (Loc.Mark("Something else"), "other"),
    };

    /// <summary>
    /// The toolbar and body each get a gutter and a column set to fill horizontal space, while the
    /// filter and tab bars keep default sizing.
    /// </summary>
    private readonly VBoxContainer _filterBar = new();
    private readonly HBoxContainer _tabBar = new();
    private readonly MarginContainer _toolbarGutter = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly MarginContainer _bodyGutter = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly VBoxContainer _toolbarColumn = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly VBoxContainer _bodyColumn = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };

    /// <summary>
    /// Starts at "downloads", the value of the first SortModes entry, TOP.
    /// </summary>
    private string _sort = "downloads";
    /// <summary>
    /// Starts at "all", the value of the first AutomationFilters entry, All rockets.
    /// </summary>
    private string _automation = "all";
    private string _searchQuery = "";

    // Per-tab state.
    private readonly List<CommunityRocket> _browseItems = new();
    private readonly List<CommunityMod> _modItems = new();
    /// <summary>
    /// Mods keep their own sort and search, separate from the rocket fields, with the same starting
    /// values.
    /// </summary>
    private string _modSort = "downloads";
    private string _modSearch = "";

    // Mod directory + keys.
    private readonly ModStore _library = new(null, "mods");
    /// <summary>
    /// Not readonly, so the whole map can be replaced; ordinal comparison makes key lookups
    /// case-sensitive and culture-independent.
    /// </summary>
    private Dictionary<string, string> _installedVersions = new(StringComparer.Ordinal);
    private readonly List<(Button Button, CommunityMod Mod, bool Mine)> _modKeys = new();
}
