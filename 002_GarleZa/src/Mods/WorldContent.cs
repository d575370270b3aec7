using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// The mods a world is made of. A world names its content as exact retained copies
/// (<see cref="WorldModReference"/>); this resolves those against the retained store (recovering a
/// missing copy from the library), realizes the catalogs once, and keeps track of which world's
/// content is the one in force.
/// </summary>
public static class WorldContent
{
    /// <summary>The home world when no mod names another.</summary>
    public const string StockHomeBodyId = "earth";

    static readonly object Gate = new();
    static WorldContentSelection? _active;
    static string? _liveWorld;

    /// <summary>The exact mods in force, in load order; empty under stock content.</summary>
    public static IReadOnlyList<WorldModReference> ActiveMods { get { lock (Gate) return _active?.Mods ?? []; } }

    /// <summary>The home world of the content in force.</summary>
    public static string HomeBodyId { get { lock (Gate) return _active?.Catalog.HomeBodyId ?? StockHomeBodyId; } }

    /// <summary>Mods of the content in force that were left out, with why.</summary>
    public static IReadOnlyList<string> LeftOut { get { lock (Gate) return _active?.Catalog.LeftOut ?? []; } }

    /// <summary>The dynamics of the content in force: a replacement universe's own, else <paramref name="fallback"/>.</summary>
    public static GravityModel DefaultGravityModel(GravityModel fallback)
    {
        lock (Gate) return _active?.Catalog.GravityModel ?? fallback;
    }

    /// <summary>
    /// Freezes the installed copies of these mods as retained copies for a new world and resolves
    /// them. An id that is not installed, or whose identity is not admissible, is refused.
    /// </summary>
    public static WorldContentSelection Capture(IEnumerable<string> ids, ModStore? library = null, WorldModStore? retained = null)
    {
        library ??= new ModStore();
        retained ??= new WorldModStore();
        var installed = library.List();
        var references = new List<WorldModReference>();
        foreach (var id in ids)
        {
            var mod = installed.FirstOrDefault(m => m.Manifest.Id == id)
                ?? throw new InvalidDataException(Loc.F("The mod \"{0}\" is not installed.", id));
            if (mod.IdentityError is { } error) throw new InvalidDataException($"{id}: {error}");
            references.Add(retained.Freeze(mod));
        }
        return Resolve(references, library, retained, startOfNewWorld: true);
    }

    /// <summary>
    /// Realizes exact references once: each is read from its retained copy and the catalogs are
    /// prepared (not yet published). A new world also lays out its universe. Without
    /// <paramref name="fallbackToStockHome"/>, content whose home world is missing is refused.
    /// </summary>
    public static WorldContentSelection Resolve(IReadOnlyList<WorldModReference> mods, ModStore? library = null,
        WorldModStore? retained = null, bool startOfNewWorld = false, bool fallbackToStockHome = true)
    {
        library ??= new ModStore();
        retained ??= new WorldModStore();
        var installed = mods.Select(reference => retained.Resolve(reference, library)).ToList();
        var prepared = ModManager.PrepareExact(installed, mods.Select(reference => reference.Id).ToList());
        var report = prepared.Report;
        if (report.ParseErrors.Count > 0)
            throw new InvalidDataException(string.Join("\n", report.ParseErrors));
        if (!fallbackToStockHome && report.Bodies.Count > 0 && report.Bodies.All(body => body.Id != report.HomeBodyId))
            throw new InvalidDataException(Loc.F("The world's mods have no home world \"{0}\".", report.HomeBodyId));
        if (startOfNewWorld) report.Galaxy.PrepareUniverse();
        return new WorldContentSelection(mods, installed, report, prepared);
    }

    /// <summary>
    /// A save's content. Without <paramref name="allowDownloads"/> only copies already retained
    /// are used; with it, a missing copy is recovered from the library.
    /// </summary>
    public static WorldContentSelection Resolve(Savegame save, ModStore? installed = null, WorldModStore? retained = null,
        bool allowDownloads = true)
    {
        retained ??= new WorldModStore();
        if (!allowDownloads)
            foreach (var reference in save.RequiredMods)
                if (!retained.IsRetained(reference))
                    throw new InvalidDataException(Loc.F("Missing {0} {1}. Import its original .spacemod to open this world.",
                        reference.Id, reference.Version));
        return Resolve(save.RequiredMods, installed, retained);
    }

    /// <summary>Publishes a selection's catalogs (prepared once, re-applied when stale) and makes it the content in force.</summary>
    public static void Activate(WorldContentSelection selection)
    {
        lock (Gate)
        {
            if (selection.TakePrepared() is { } prepared) ModManager.Publish(prepared);
            else if (selection.Mods.Count == 0) ModManager.DisableAll();
            else ModManager.ApplyExact(selection.Installed, selection.Mods.Select(reference => reference.Id).ToList());
            _active = selection.Mods.Count == 0 ? null : selection;
            _liveWorld = null;
        }
    }

    public static void Activate(Savegame save) => Activate(Resolve(save));

    /// <summary>Puts the stock catalogs in force.</summary>
    public static void ActivateStock()
    {
        lock (Gate)
        {
            ModManager.DisableAll();
            _active = null;
            _liveWorld = null;
        }
    }

    /// <summary>Whether the content in force is exactly the save's.</summary>
    public static bool IsActive(Savegame save) => ActiveMods.SequenceEqual(save.RequiredMods);

    public static void EnsureActive(Savegame save)
    {
        if (!IsActive(save)) Activate(save);
    }

    /// <summary>Records that the named world's content is the one in force, so reopening it need not reload it.</summary>
    public static void NoteLiveWorld(string saveName)
    {
        lock (Gate) _liveWorld = saveName;
    }

    public static bool IsLiveWorld(string saveName)
    {
        lock (Gate) return _liveWorld == saveName;
    }

    /// <summary>
    /// The save with a new content selection: every reference must be retained (recovered from the
    /// library if needed) and the saved start must exist in the new content.
    /// </summary>
    public static Savegame ChangeSelection(Savegame save, WorldContentSelection selection, ModStore? library = null,
        WorldModStore? retained = null)
    {
        library ??= new ModStore();
        retained ??= new WorldModStore();
        foreach (var reference in selection.Mods) retained.Resolve(reference, library);
        var updated = save with { RequiredMods = selection.Mods };
        ValidateSavedReferences(updated, selection.Catalog);
        return updated;
    }

    /// <summary>Writes a save under a new content selection (<see cref="ChangeSelection"/>).</summary>
    public static void SaveSelection(Savegame save, WorldContentSelection selection, SavegameStore store) =>
        store.Save(ChangeSelection(save, selection));

    /// <summary>Refuses a save whose references are malformed or whose start is not in its content.</summary>
    public static void ValidateSavedReferences(Savegame save, ApplyReport catalog)
    {
        foreach (var reference in save.RequiredMods) WorldModStore.ValidateReference(reference);
        if (save.RequiredMods.Count > 0 && catalog.Bodies.Count > 0 && catalog.Bodies.All(body => body.Id != save.StartBodyId))
            throw new InvalidDataException(Loc.F("This world starts on \"{0}\", which its mods do not have.", save.StartBodyId));
    }

    /// <summary>A new world's save set to start on its content's home world, unless a start was chosen.</summary>
    public static Savegame WithContentStart(Savegame save, WorldContentSelection selection) =>
        save.StartChosen ? save : save with { StartBodyId = selection.Catalog.HomeBodyId, StartStructureId = null };

    /// <summary>The save without a colony-pad start: a new game begins on the world's own launch site.</summary>
    public static Savegame WithoutColonyPadStart(Savegame save) =>
        save.StartStructureId is { } structure && GarleZa.Core.Colony.ColonyPad.IsPadSite(structure)
            ? save with { StartStructureId = null } : save;
}
