/*
 * Holds the menu's catalog of debug scenarios. Each entry pairs a label with a delegate that
 * builds a WorldState, plus optional player instructions. Categories group entries and can nest
 * child categories, and their test counts add up through that tree. The static catalog mixes
 * direct method groups, lambdas that pass fixed arguments, and categories returned by static
 * methods. The rest of the file holds a small record for save lookups, localizable menu strings,
 * and the icon glyphs used by the menu.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class MainMenu : Control
{
    /// <summary>
    /// Result of looking up saves: the saves found, each paired with its last-modified time in UTC,
    /// and an error string. Nothing here ties the two fields together, so callers have to check
    /// both.
    /// </summary>
    private sealed record ContinueLookupResult(
        List<(Savegame Save, DateTime LastModifiedUtc)> Saves,
        string Error);

    /// <summary>
    /// A single scenario in the catalog. Building the world is deferred to the Build delegate, so
    /// declaring the static catalog creates no WorldState. Each scenario is built only when
    /// something invokes Build.
    /// </summary>
    private sealed class DebugScenarioEntry
    {
        /// <summary>
        /// Instructions defaults to null, so most entries in the catalog, which pass only a label
        /// and a builder, carry no instructions text.
        /// </summary>
        public DebugScenarioEntry(string label, Func<WorldState> build, string instructions = null)
        {
            Label = label;
            Build = build;
            Instructions = instructions;
        }

        /// <summary>
        /// Label is the text shown for the entry, for example "ORBIT DOCKING FAR".
        /// </summary>
        public string Label { get; }
        public string Instructions { get; }
        /// <summary>
        /// Accepts a method group such as DebugScenarios.Orbit or a lambda such as () =&gt;
        /// DebugScenarios.GasDive("jupiter"). Each call builds a fresh world from the delegate.
        /// </summary>
        public Func<WorldState> Build { get; }
    }

    /// <summary>
    /// A named group of scenarios with a description. It can also hold child categories, so the
    /// catalog forms a tree, as the INTERSTELLAR category does with its children.
    /// </summary>
    private sealed class DebugScenarioCategory
    {
        /// <summary>
        /// Because the scenarios parameter uses params, the caller lists entries inline. Passing no
        /// entries gives an empty array rather than null.
        /// </summary>
        public DebugScenarioCategory(string title, string description, params DebugScenarioEntry[] scenarios)
        {
            Title = title;
            Description = description;
            Scenarios = scenarios;
        }

        public string Title { get; }
        public string Description { get; }
        public DebugScenarioEntry[] Scenarios { get; }
        /// <summary>
        /// Defaults to an empty array, so a category built without an init assignment has no
        /// children. For such a category the Sum in TestCount is 0, and the recursion stops there.
        /// </summary>
        public DebugScenarioCategory[] Children { get; init; } = Array.Empty<DebugScenarioCategory>();

        /// <summary>
        /// Counts this category's own scenarios plus every descendant's, recursively. For example,
        /// ORBIT &amp; CONTACT lists 15 entries and has no children, so it yields 15 + 0 = 15.
        /// INTERSTELLAR yields its 5 entries plus the TestCount of each child category it holds.
        /// </summary>
        public int TestCount => Scenarios.Length + Children.Sum(c => c.TestCount);
    }

    // One entry per debug test, grouped by what the scenario exercises.
    private static readonly DebugScenarioCategory[] DebugScenarioCategories = new[]
    {
        new DebugScenarioCategory("ORBIT & CONTACT", "Rails propagation, docking, orbital impacts, and asteroid pushes.",
            new DebugScenarioEntry("ORBIT", DebugScenarios.Orbit),
            new DebugScenarioEntry("POCKET WORLD ORBIT", PocketWorldDebugScenario.CreateOrbit,
                "Orbit Pip, the Earth-like home of Pocket Worlds, at 10 km. N-body gravity and infinite fuel are already active."),
            new DebugScenarioEntry("LUNAR ORBIT", DebugScenarios.LunarOrbit),
            new DebugScenarioEntry("IO ORBIT", DebugScenarios.IoOrbit),
            new DebugScenarioEntry("CARGO BAY", DebugScenarios.CargoBayOrbit),
            new DebugScenarioEntry("ORBIT DOCKING", DebugScenarios.OrbitDocking),
            new DebugScenarioEntry("ORBIT DOCKING FAR", () => DebugScenarios.ByName("orbitdockingfar")),
            new DebugScenarioEntry("ORBIT DOCKING CROSS", () => DebugScenarios.ByName("orbitdockingcross"),
                "Your orbit crosses the partner's, so the approach lines several turns ahead show from the start. Infinite fuel and indestructible parts are on."),
            new DebugScenarioEntry("PLUTO-CHARON ORBIT", DebugScenarios.PlutoCharonOrbit),
            new DebugScenarioEntry("BINARY SOI ADJACENT", DebugScenarios.BinarySoiAdjacent),
            new DebugScenarioEntry("ORBIT DOCKING MARS", DebugScenarios.OrbitDockingMars),
            new DebugScenarioEntry("ORBIT COLLISION", DebugScenarios.OrbitCollision),
            new DebugScenarioEntry("ASTEROID PUSH", DebugScenarios.AsteroidLeo),
            new DebugScenarioEntry("GRABBER PUSH", DebugScenarios.GrabberPusher),
            new DebugScenarioEntry("GRABBER + STATION", GrabberAsteroidStationDebugScenario)),
        new DebugScenarioCategory("INTERSTELLAR", "Remote generated systems, galactic-frame coast, and stellar SOI arrival.",
            new DebugScenarioEntry("NEARBY STAR PLANET ORBIT", DebugScenarios.NearbyStarPlanetOrbit),
            new DebugScenarioEntry("INTERSTELLAR APPROACH", DebugScenarios.InterstellarApproach),
            new DebugScenarioEntry("RELATIVISTIC CRUISE TO ANDROMEDA", DebugScenarios.RelativisticCruise),
            new DebugScenarioEntry("RENDEZVOUS BETWEEN STARS", () => DebugScenarios.InterstellarRendezvous(2e10, 600.0, 15.0), "The station is 20 million km away and your course misses it. Follow the target panel: aim, coast, brake, dock."),
            new DebugScenarioEntry("RENDEZVOUS BETWEEN STARS: CLOSE", () => DebugScenarios.InterstellarRendezvous(6000.0, 40.0, 3.0), "6 km from the station and closing at 40 m/s: brake, then dock.")) { Children = StarSystemCategories() },
        ReentryCategory(),
        ParachuteCategory(),
        new DebugScenarioCategory("GAS GIANTS", "No-surface envelopes: dive through cloud tops, ambient heat, core landing.",
            new DebugScenarioEntry("JUPITER DIVE", () => DebugScenarios.GasDive("jupiter")),
            new DebugScenarioEntry("SATURN DIVE", () => DebugScenarios.GasDive("saturn")),
            new DebugScenarioEntry("URANUS DIVE", () => DebugScenarios.GasDive("uranus")),
            new DebugScenarioEntry("NEPTUNE DIVE", () => DebugScenarios.GasDive("neptune")),
            new DebugScenarioEntry("SUN DIVE", () => DebugScenarios.GasDive("sun")),
            new DebugScenarioEntry("JUPITER CORE (CHEAT)", () => DebugScenarios.GasCoreLanding("jupiter")),
            new DebugScenarioEntry("SUN CORE (CHEAT)", () => DebugScenarios.GasCoreLanding("sun"))),
        new DebugScenarioCategory("RECOVERY & WATER", "Parachutes, splashdown, buoyancy, and debris settling.",
            new DebugScenarioEntry("PARACHUTE TEST", DebugScenarios.ParachuteTest),
            new DebugScenarioEntry("PARACHUTE MULTI", DebugScenarios.ParachuteMultiTest),
            new DebugScenarioEntry("WATER CRASH", DebugScenarios.WaterCrash)),
        new DebugScenarioCategory("STAGING & PARTS", "Separators, part destruction, and special part interactions.",
            new DebugScenarioEntry("STAGE SEPARATION", DebugScenarios.StageSeparation),
            new DebugScenarioEntry("BOMB TEST", DebugScenarios.BombTest),
            new DebugScenarioEntry("BOMB TEST (MOON)", DebugScenarios.BombMoonTest)),
        new DebugScenarioCategory("PHYSICS", "Launchpad contact, atmospheric warnings, and part-physics regressions.",
            new DebugScenarioEntry("ATMO WARNING (VENUS)", DebugScenarios.AtmosphereWarning),
            new DebugScenarioEntry("LAUNCHPAD PARTS", LaunchpadPartsDebugScenario)),
        new DebugScenarioCategory("BODY STARTS", "Large craft started from different stock bodies and presets.",
            new DebugScenarioEntry("MARS BIG ROCKET", DebugScenarios.MarsBigRocket),
            new DebugScenarioEntry("MOON BIG ROCKET", DebugScenarios.MoonBigRocket),
            new DebugScenarioEntry("BIG SPACE STATION", BigSpaceStationDebugScenario)),
        new DebugScenarioCategory("STRESS & SCALE", "High vessel counts and large-blueprint performance harnesses.",
            new DebugScenarioEntry("MANY VESSELS", DebugScenarios.ManyVessels),
            new DebugScenarioEntry("ORBIT STRESS x100", DebugScenarios.OrbitStress100),
            new DebugScenarioEntry("BIG SPACE STATION x100", BigSpaceStationStressDebugScenario)),
    };

    /// <summary>
    /// These user-facing strings are passed through Loc.Mark and stored once as static fields, so
    /// every use shares the same instance.
    /// </summary>
    private static readonly string PlayerNameHint = Loc.Mark("Other players see this name above your craft. It is also your name in the Community Hangar.");
    private static readonly string RestoringJourneyStatus = Loc.Mark("Restoring your journey...");
    /// <summary>
    /// Each icon field holds a glyph taken from LucideIcons. IconStartGame and IconRocket both use
    /// LucideIcons.Rocket, so they show the same glyph under two names.
    /// </summary>
    private static readonly string IconStartGame = LucideIcons.Rocket;
    private static readonly string IconMultiplayer = LucideIcons.Globe;
    private static readonly string IconBug = LucideIcons.Bug;
    private static readonly string IconInfo = LucideIcons.Info;
    private static readonly string IconExtension = LucideIcons.Puzzle;
    private static readonly string IconSettings = LucideIcons.Settings;
    private static readonly string IconRocket = LucideIcons.Rocket;
    private static readonly string IconWorld = LucideIcons.Earth;
    private static readonly string IconPlus = LucideIcons.Plus;
    private static readonly string IconPlay = LucideIcons.Play;
    private static readonly string IconMore = LucideIcons.Ellipsis;
    private static readonly string IconEdit = LucideIcons.Pencil;
    private static readonly string IconCopy = LucideIcons.Copy;
    private static readonly string IconExport = LucideIcons.CloudUpload;
    private static readonly string IconDelete = LucideIcons.Trash;
    /// <summary>
    /// IconBack uses the left chevron glyph.
    /// </summary>
    private static readonly string IconBack = LucideIcons.ChevronLeft;
}
