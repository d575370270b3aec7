using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Picks where a new game begins: a star system first, then a world in it.
/// </summary>
public static class StartLocationPicker
{
    const float Width = 640f;
    const float ListWidth = 480f;
    const int FilterThreshold = 12;
    const float ListContentHeightFraction = 0.78f;

    /// <summary>
    /// The galaxy-wide star-system picker used to start outside the Solar System.
    /// <paramref name="onRefused"/> catches a pick that is not a star system, or of the home system while a home note is set.
    /// </summary>
    public static UiModal PickStarSystem(Node parent, string title, string hint,
        Action<StarSystemDef> onPick, Action<string> onRefused = null, GalaxyOverlay galaxy = null,
        string homeNote = null, string homeSystemName = null, string homeSearchName = null)
    {
        galaxy ??= GalaxyOverlay.Current;
        UiAudio.Instance?.PlayClick();
        var modal = UiModal.Open(parent, title, Width, true, 0.76f, 4000f, ListContentHeightFraction);
        modal.CloseOnBackdropTap = true;
        modal.DisableContentScroll();
        if (StarSearchPanel.IsShortScreen) modal.UseCompactHeaderSpacing();

        // The header already says what this sheet is.
        else modal.Content.AddChild(UiKit.BodyLabel(hint, 11, AppTheme.TextSecondary));

        // This row goes straight to the caller's home catalog and never passes through the
        // search's refusal checks.
        if (homeSystemName != null)
            modal.Content.AddChild(UiKit.DetailActionRow(LucideIcons.Sun, homeSystemName,
                Loc.T("The home system's stars, planets and moons"),
                () => { modal.Close(); onPick(galaxy.Catalog.Sol); }));

        StarSearchPanel.Build(modal.Content, new StarSearchPanel.Options
        {
            Galaxy = galaxy,
            OriginLightYears = Vec2D.Zero,                       // NEAREST reads as “nearest the home system”.
            Visited = GalacticIndexLookup.ContentSystemEntries(galaxy),
            HomeSystemName = homeSearchName,
            ResolveDesignation = (text, entries) => GalacticIndexLookup.ResolveDesignation(text, entries, null, galaxy),
            Kinds = StarSearchPanel.IsStarOrPlanet,
            Accept = homeNote == null && homeSystemName == null ? null
                : (GalacticIndexEntry entry) => !GalacticIndex.IsHomeSystem(entry),
            DroppedHint = homeNote,
            DistinctEntries = true,
            Placeholder = Loc.T("Search stars and planets"),
            HeaderHost = modal.HeaderExtras,
            OnPick = entry =>
            {
                // A search entry whose target is not in the star catalog is refused rather than
                // picked, and the sheet stays open for another try.
                var star = galaxy.Catalog.TryById(entry.TargetId);
                if (star == null)
                    onRefused?.Invoke(Loc.T("That is not a star system. Pick a star, black hole or planet."));
                else if (homeNote != null && star.Id == "sol")
                    onRefused?.Invoke(homeNote);
                else
                {
                    // Closed before the callback, so a sheet the callback opens is not stacked
                    // under this one.
                    modal.Close();
                    onPick(star);
                }
            },
        });
        return modal;
    }

    /// <summary>
    /// The game-start bodies of <paramref name="solBodies"/> -- every world you could open a new game on.
    /// <paramref name="solBodies"/> is the catalog the caller knows the home system by.
    /// </summary>
    /// <param name="galaxy">the overlay <paramref name="chosen"/>'s star list was built from; the live one otherwise</param>
    /// <param name="chosen">the world a game would start on, marked so re-opening the picker shows it</param>
    public static void Open(Node parent, string intro, Action<string, BodyDef> onPick,
        IReadOnlyList<BodyDef> solBodies = null, GalaxyOverlay galaxy = null,
        (string SystemId, string BodyId)? chosen = null, string homeSystemName = null)
    {
        galaxy ??= GalaxyOverlay.Current;

        var sol = solBodies ?? Mods.Catalogs.System;

        // A mod replacing Sol gives the home system its own name.
        string replacedName = homeSystemName ?? GalacticIndexLookup.ReplacedHomeName(sol);
        // replacedName stays null unless a mod renamed the home system; the search's home note
        // below depends on that.
        string homeName = replacedName ?? Loc.T(StockHomeSystemName);

        var modal = UiModal.Open(parent, Loc.T("STARTING PLACE"), width: ListWidth);
        modal.CloseOnBackdropTap = true;
        modal.Content.AddChild(UiKit.BodyLabel(intro, 13, AppTheme.TextSecondary));

        // A chosen system outside the home system is pinned as the first row.
        var chosenStar = chosen is { } c && c.SystemId != "sol"
            ? galaxy.Catalog.TryById(c.SystemId) : null;
        // Kept as a plain string so the row callbacks do not reach back into the nullable tuple.
        string chosenBodyId = chosen?.BodyId;
        if (chosenStar != null)
        {
            var bodies = StarSystemContent.BuildCatalog(chosenStar, galaxy);
            modal.Content.AddChild(UiKit.DetailActionRow(
                LucideIcons.Star, chosenStar.Name,
                ChosenLine(bodies, chosen.Value.BodyId, Loc.T("Pick another world around this star")),
                () => { modal.Close(); PickBody(parent, chosenStar.Id, chosenStar.Name, bodies, onPick, chosenBodyId); }, selected: true));
        }
        // The home row is marked only when the marked system is the home system.
        bool solChosen = chosen?.SystemId == "sol";
        modal.Content.AddChild(UiKit.DetailActionRow(
            LucideIcons.Sun, homeName,
            solChosen ? ChosenLine(sol, chosenBodyId, Loc.T("The home system's planets and moons"))
                      : Loc.T("The home system's planets and moons"),
            () => { modal.Close(); PickBody(parent, "sol", homeName, sol, onPick, solChosen ? chosenBodyId : null); },
            selected: solChosen));
        // Starting in the home system has to go through the home row, which uses the caller's
        // catalog; the search gets a home note, so it always drops home entries and refuses a pick
        // of the home system.
        modal.Content.AddChild(UiKit.DetailActionRow(
            LucideIcons.Search, Loc.T("Another star"),
            (galaxy ?? GalaxyOverlay.Current).EmptyGalaxy
                ? Loc.T("One of the stars these mods add")
                : Loc.T("Any star in the galaxy, real or generated"),
            () => { modal.Close(); PickStarSystem(parent, Loc.T("STARTING STAR"),
                  Loc.T("Pick the star system to start in."),
                  star => PickBody(parent, star.Id, star.Name, StarSystemContent.BuildCatalog(star, galaxy),
                      onPick, star.Id == chosen?.SystemId ? chosenBodyId : null), galaxy: galaxy,
                  homeNote: replacedName == null
                      ? Loc.T("To start in the Solar System, choose The Solar System instead of another star.")
                      : Loc.F("To start in {0}, choose {0} instead of another star.", replacedName),
                  homeSearchName: replacedName); }));
    }

    /// <summary>
    /// Skips the system step and opens the body picker for <paramref name="systemId"/> directly.
    /// <paramref name="systemId"/> resolves to the same body list <see cref="Open"/> builds for the system.
    /// <paramref name="solBodies"/> is the catalog the caller knows the home system by.
    /// </summary>
    public static void OpenSystem(Node parent, string systemId, Action<string, BodyDef> onPick,
        IReadOnlyList<BodyDef> solBodies = null, GalaxyOverlay galaxy = null,
        (string SystemId, string BodyId)? chosen = null, string homeSystemName = null)
    {
        galaxy ??= GalaxyOverlay.Current;

        // The marked body is carried over only when the marked system is the one being opened.
        string chosenBodyId = chosen?.SystemId == systemId ? chosen?.BodyId : null;
        // The home system uses the caller's catalog, not one built from the star list; an unknown
        // id opens nothing.
        if (systemId == "sol")
        {
            var bodies = solBodies ?? Mods.Catalogs.System;
            PickBody(parent, systemId, homeSystemName ?? GalacticIndexLookup.ReplacedHomeName(bodies) ?? Loc.T(StockHomeSystemName), bodies, onPick, chosenBodyId);
        }
        else if (galaxy.Catalog.TryById(systemId) is { } star)
            PickBody(parent, star.Id, star.Name, StarSystemContent.BuildCatalog(star, galaxy), onPick, chosenBodyId);
    }

    /// <summary>
    /// Falls back when bodyId is null or names no body in the list.
    /// </summary>
    static string ChosenLine(IReadOnlyList<BodyDef> bodies, string bodyId, string fallback)
    {
        var body = bodies.FirstOrDefault(body => body.Id == bodyId);
        return body == null ? fallback : Loc.F("Starts on {0}", Loc.T(body.Name));
    }

    /// <summary>The model's own rule: a start must rest on the world's ground -- see <see cref="StartLocation.CanStartOn"/>.</summary>
    public static bool CanStartOn(BodyDef body) => StartLocation.CanStartOn(body);

    /// <summary>Lists the system's bodies; those with no ground to start on stay visible but disabled.</summary>
    static void PickBody(Node parent, string systemId, string systemName, IReadOnlyList<BodyDef> bodies,
        Action<string, BodyDef> onPick, string chosenBodyId)
    {
        // Invariant upper-casing, so the title does not change with the current culture.
        var modal = UiModal.Open(parent, systemName.ToUpperInvariant(), ListWidth, true, ListContentHeightFraction, null, ListContentHeightFraction);
        modal.CloseOnBackdropTap = true;
        modal.SetShortLandscapeWidth(Width);
        if (StarSearchPanel.IsShortScreen) modal.UseCompactHeaderSpacing();

        // On duplicate ids the last body wins.
        var byId = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        foreach (var body in bodies) byId[body.Id] = body;

        var arrange = BodyTreeOrder.StartRows(bodies, CanStartOn);
        // With no startable body the sheet shows only this message: no rows, no filter.
        if (!arrange.Any(row => CanStartOn(row.Item1)))
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("This system has no solid world to start on."),
                13, AppTheme.TextSecondary));
            return;
        }

        // The filter reads this list whenever the text changes, so rows added after it is attached
        // are still covered.
        var rows = new List<(string Name, Control Row)>(arrange.Count);
        // The count includes disabled rows: 12 rows get no filter, 13 get one.
        if (arrange.Count > FilterThreshold) AddFilter(modal, rows);

        Control selectedRow = null;
        foreach (var (body, depth) in arrange)
        {
            var picked = body;
            bool enabled = CanStartOn(body);
            // Only an enabled row is marked, so a marked body with no ground is neither
            // highlighted nor scrolled to.
            bool isChosen = enabled && body.Id == chosenBodyId;
            string kind = BodyTreeOrder.KindLine(body, byId) + (enabled ? "" : Loc.T(". No ground to start on"));
            Control row = BodyTreeRows.Indented(UiKit.DetailActionRow(
                BodyTreeRows.IconFor(body, null), Loc.T(body.Name), kind,
                enabled ? () => { modal.Close(); onPick(systemId, picked); } : null, selected: isChosen), depth);
            rows.Add((Loc.T(body.Name), row));
            modal.Content.AddChild(row);
            if (isChosen) selectedRow = row;
        }
        // Centred only after layout settles, when the row has its final position.
        if (selectedRow != null) modal.RevealCentredWhenSettled(selectedRow);
    }

    /// <summary>
    /// Adds a live name filter over <paramref name="rows"/> to <paramref name="modal"/> and returns it;
    /// on a short screen it goes in the header.
    /// </summary>
    internal static LineEdit AddFilter(UiModal modal, List<(string Name, Control Row)> rows)
    {
        var filter = new LineEdit { PlaceholderText = Loc.T("Filter by name"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        if (StarSearchPanel.IsShortScreen)
        {
            filter.PlaceholderText = Loc.T("Filter");
            UiKit.ApplySearchField(filter, new Vector2(300, 36), 12);
            filter.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            modal.HeaderExtras.Visible = true;
            modal.HeaderExtras.AddChild(filter);
        }
        else
        {
            UiKit.ApplySearchField(filter, new Vector2(0, 40), 13);
            modal.Content.AddChild(filter);
        }
        filter.TextChanged += text =>
        {
            // Empty or whitespace-only text shows every row; otherwise a case-insensitive
            // substring match.
            string needle = text.Trim();
            foreach (var (name, row) in rows) row.Visible =
                needle.Length == 0 || name.Contains(needle, StringComparison.OrdinalIgnoreCase);
        };
        return filter;
    }

    /// <summary>
    /// Held untranslated and passed through Loc.T wherever it is shown.
    /// </summary>
    static readonly string StockHomeSystemName = Loc.Mark("The Solar System");
}
