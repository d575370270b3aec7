/*
 * Picks the test rocket for a multiplayer orbit run and prepares the host's save along with any
 * mod content. Blueprint reads a requested name, either from s_blueprintOverride or from the
 * MP_PLAY_BLUEPRINT environment variable, and turns it into a rocket. The result is one of several
 * hand-built variants, a named preset, a share code, or a file. PrepareHostSave first installs and
 * activates the mods listed in MP_PLAY_HOST_MODS. It then builds a fresh world around Blueprint(),
 * puts the active vessel on a circular orbit and saves it. When MP_PLAY_KEEP_WORLD is "1" and the
 * save already exists, it only installs the mod files and leaves the world untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.Dev;

public partial class MultiplayerOrbitPlay : Node
{
    /// <summary>
    /// Every name match below is exact and case-sensitive, and the static override wins over the
    /// environment variable. A non-empty name that matches no known variant and is not "laser" is
    /// treated as a share code or a file path. Null, blank and "laser" fall through to
    /// DefaultDocker.
    /// </summary>
    private static GridBlueprint Blueprint()
    {
        string requested = s_blueprintOverride ?? OS.GetEnvironment("MP_PLAY_BLUEPRINT");
        // All four of these names start from the staging scenario's active vessel blueprint.
        if (requested is "staging" or "pad" or "parked" or "chutestage")
        {
            GridBlueprint scenario = DebugScenarios.StagingUi().ActiveVessel.Blueprint;
            if (requested == "parked")
            {
                // The stack from row 26 up lifted by eight, with a second copy of the top pod
                // parked in the gap.
                GridPart pod = scenario.Parts.Single(part => part.InstanceId == "s3-pod");
                // Parts with GridY below 26 are kept as they are, and every other part is copied
                // with GridY raised by 8, so a part at 26 moves to 34. Single throws unless
                // exactly one part has the id "s3-pod".
                return scenario.With(
                    "Parked formation test rocket",
                    scenario.Parts.Select(part => part.GridY < 26 ? part
                        : new GridPart(part) { GridY = part.GridY + 8 })
                        .Append(new GridPart(pod) { InstanceId = "parked-pod", GridX = -4, GridY = 26 })
                        .ToArray());
            }
            if (requested == "staging") return scenario;
            if (requested == "chutestage")
            {
                // The upper stack alone, dropped to the origin, with a parachute and no stages.
                var lander = new List<GridPart>();
                // Parts below row 54 are dropped, and the rest are shifted down by 54, so a part
                // at GridY 60 ends up at 6.
                foreach (GridPart part in scenario.Parts)
                    if (part.GridY >= 54) lander.Add(new GridPart(part) { GridY = part.GridY - 54 });
                lander.Add(new GridPart
                {
                    InstanceId = "chute", CatalogId = "parachute", GridX = -2, GridY = 34,
                    WidthMetres = 0.8, HeightMetres = 0.4
                });
                // Passing an empty stages array replaces the scenario's staging, so this craft has
                // no stages at all.
                return scenario.With("Chute lander", lander.ToArray(),
                    stages: Array.Empty<StageSpec>());
            }
            // Only "pad" reaches this point: the full staging stack, unchanged, plus a parachute
            // at row 88.
            var parts = new List<GridPart>(scenario.Parts)
            {
                new() { InstanceId = "chute", CatalogId = "parachute", GridX = -2, GridY = 88, WidthMetres = 0.8, HeightMetres = 0.4 }
            };
            return scenario.With("Pad test rocket", parts.ToArray());
        }
        if (requested != null && requested.StartsWith("preset:", StringComparison.Ordinal))
        {
            // A shipped preset, by name.
            string wanted = requested["preset:".Length..];
            // Catalog entries with the matching name are tried in order, and the first one that
            // decodes wins. An entry that fails to decode is skipped rather than treated as an
            // error.
            foreach (PresetBlueprints.Preset entry in PresetBlueprints.Catalog)
            {
                if (entry.Name != wanted) continue;
                GridBlueprint candidate = PresetBlueprints.TryDecode(entry);
                if (candidate != null) return candidate;
            }
            // This is reached when no entry has the name, or when every entry with that name
            // failed to decode.
            throw new InvalidOperationException("preset '" + wanted + "' is missing or failed to decode.");
        }
        if (requested == "drill")
        {
            // The starter rocket with its engine swapped for a drill.
            GridBlueprint stock = DefaultBlueprints.Starter();
            var parts = new List<GridPart>();
            // Every part whose id is "eng" is removed before the drill is added.
            foreach (GridPart part in stock.Parts)
                if (part.InstanceId != "eng") parts.Add(part);
            parts.Add(new GridPart
            {
                InstanceId = "drill", CatalogId = "drill", GridX = 1, GridY = 2,
                WidthMetres = 1.2, HeightMetres = 1.6
            });
            return stock.With("Drill test lander", parts.ToArray());
        }
        if (requested == "dock2")
        {
            // The stock docker without its engine, grown a second, lower docking port.
            GridBlueprint stock = DefaultDocker(null);
            var parts = new List<GridPart>();
            foreach (GridPart part in stock.Parts)
                if (part.InstanceId != "eng") parts.Add(part);
            parts.Add(new GridPart
            {
                InstanceId = "dock-low", CatalogId = "docking_port", GridX = 2, GridY = 9, Rotation = 2,
                WidthMetres = 0.8, HeightMetres = 0.2
            });
            return stock.With("Two-port docker", parts.ToArray());
        }
        if (requested == "lowpod")
        {
            // The starter's pod alone, crewed, on the ground row.
            GridBlueprint stock = DefaultBlueprints.Starter();
            // Single throws if the starter has no part with the id "pod", or more than one.
            GridPart pod = stock.Parts.Single(part => part.InstanceId == "pod");
            return stock.With("Low pod", new[]
            {
                new GridPart(pod) { GridY = 0, CrewCount = 1 },
            });
        }
        if (requested != null && requested.StartsWith("wide:", StringComparison.Ordinal))
        {
            // N copies of the starter's pod side by side, only the first one crewed.
            GridBlueprint stock = DefaultBlueprints.Starter();
            GridPart pod = stock.Parts.Single(part => part.InstanceId == "pod");
            // The count is parsed with the invariant culture, and a non-numeric suffix throws.
            // Zero or a negative count skips the loop and yields a blueprint with no parts.
            int width = int.Parse(requested["wide:".Length..], CultureInfo.InvariantCulture);
            var cells = new List<GridPart>();
            for (int index = 0; index < width; index++)
                cells.Add(new GridPart(pod)
                {
                    InstanceId = index == 0 ? "pod" : $"pod{index}",
                    GridX = (index - width / 2) * 8,
                    GridY = 0,
                    CrewCount = index == 0 ? 1 : 0,
                });
            return stock.With("Wide pod row", cells.ToArray());
        }
        if (requested == "cargobay")
            // The cargo-bay carrier test stack.
            return DebugScenarios.CargoBayCarrierBlueprint(false, false);
        if (requested == "crewrover")
        {
            // A crewed rover: the starter's pod above a slim battery deck on two rover wheels.
            GridBlueprint stock = DefaultBlueprints.Starter();
            GridPart pod = stock.Parts.Single(part => part.InstanceId == "pod");
            return stock.With("Crew rover", new[]
            {
                new GridPart(pod) { GridX = 5, GridY = 10, CrewCount = 1 },
                new GridPart
                {
                    InstanceId = "deck", CatalogId = "battery_slim",
                    GridX = 0, GridY = 6, WidthMetres = 3.6, HeightMetres = 0.8,
                },
                new GridPart
                {
                    InstanceId = "wheel-left", CatalogId = "wheel_rover",
                    GridX = 0, GridY = 0, WidthMetres = 1.2, HeightMetres = 1.2,
                },
                new GridPart
                {
                    InstanceId = "wheel-right", CatalogId = "wheel_rover",
                    GridX = 12, GridY = 0, WidthMetres = 1.2, HeightMetres = 1.2,
                },
            });
        }
        if (requested == "ladder") return LadderSmoke.LadderCraft();
        if (requested == "fts")
        {
            // The laser-armed docker grown a flight termination system.
            GridBlueprint stock = DefaultDocker("laser");
            var parts = new List<GridPart>(stock.Parts)
            {
                new() { InstanceId = "fts", CatalogId = "flight_termination_system", GridX = 2, GridY = 14, WidthMetres = 0.8, HeightMetres = 0.4 }
            };
            return stock.With("Terminable docker", parts.ToArray());
        }
        if (requested == "bomber")
        {
            // The stock docker carrying a bomb.
            GridBlueprint stock = DefaultDocker(null);
            var parts = new List<GridPart>(stock.Parts)
            {
                new() { InstanceId = "bomb", CatalogId = "bomb", GridX = 8, GridY = 16, WidthMetres = 1.6, HeightMetres = 0.8 }
            };
            return stock.With("Bomb docker", parts.ToArray());
        }
        if (requested == "modtank")
        {
            // The stock docker with its propellant tank swapped for a mod part's CatalogId.
            GridBlueprint stock = DefaultDocker(null);
            return stock.With("Mod tank docker", stock.Parts
                .Select(part => part.InstanceId == "tank"
                    ? new GridPart(part) { CatalogId = "hunt7_tank" } : part)
                .ToArray());
        }
        // "laser" is excluded here so that it reaches DefaultDocker and picks up the cannon.
        if (!string.IsNullOrWhiteSpace(requested) && requested != "laser")
        {
            // A share code, or the path of a file holding a share code or blueprint JSON.
            if (File.Exists(requested))
            {
                // The whole file is read, and a read failure propagates to the caller.
                string contents = File.ReadAllText(requested);
                // Only the test for a leading '{' ignores leading whitespace; the untrimmed
                // contents are what get decoded. Any other content is decoded as a share code.
                return contents.TrimStart().StartsWith('{')
                    ? BlueprintCodec.Decode(contents, true)
                    : BlueprintShareCode.Decode(contents);
            }
            // A string that is not an existing path is decoded directly, so a mistyped path ends
            // up here as a share code.
            return BlueprintShareCode.Decode(requested);
        }
        // Only null, blank or "laser" arrive here.
        return DefaultDocker(requested);
    }

    /// <summary>
    /// The stock crewed orbital docker: the starter grown a docking port and four RCS blocks,
    /// and a laser cannon when asked for "laser".
    /// </summary>
    private static GridBlueprint DefaultDocker(string shared)
    {
        GridBlueprint starter = DefaultBlueprints.Starter();
        // The starter's parts are copied into a new list first, so the added port and RCS blocks
        // extend the list without touching the starter blueprint.
        var parts = new List<GridPart>(starter.Parts)
        {
            new() { InstanceId = "dock", CatalogId = "docking_port", GridX = 2, GridY = 34, WidthMetres = 0.8, HeightMetres = 0.2 },
            new() { InstanceId = "rcs-lower-left", CatalogId = "rcs_2_3", GridX = -2, GridY = 11, Mirrored = true, WidthMetres = 0.4, HeightMetres = 0.6 },
            new() { InstanceId = "rcs-lower-right", CatalogId = "rcs_2_3", GridX = 8, GridY = 11, WidthMetres = 0.4, HeightMetres = 0.6 },
            new() { InstanceId = "rcs-upper-left", CatalogId = "rcs_2_3", GridX = -2, GridY = 23, Mirrored = true, WidthMetres = 0.4, HeightMetres = 0.6 },
            new() { InstanceId = "rcs-upper-right", CatalogId = "rcs_2_3", GridX = 8, GridY = 23, WidthMetres = 0.4, HeightMetres = 0.6 }
        };
        // Any other value, null included, leaves the gun out.
        if (shared == "laser")
            parts.Add(new GridPart
            {
                InstanceId = "gun", CatalogId = "laser_cannon", GridX = 8, GridY = 12,
                WeaponDamage = true, WidthMetres = 0.4, HeightMetres = 2.0
            });
        return starter.With("Crewed orbital docker", parts.ToArray());
    }

    /// <summary>
    /// Returns false only when the run is not Enabled; every path that does any work returns true.
    /// </summary>
    public bool PrepareHostSave(string name)
    {
        if (!Enabled) return false;
        // Both conditions must hold, the variable being exactly "1" and a save by this name
        // already existing; otherwise a new world is built and saved under the name.
        if (System.Environment.GetEnvironmentVariable("MP_PLAY_KEEP_WORLD") == "1"
            && new SavegameStore(null).Exists(name))
        {
            // A kept world: the save stays as it is, only this run's mod files are installed.
            GD.Print("MP_ORBIT keeping the saved world " + name);
            string selection = OS.GetEnvironment("MP_PLAY_HOST_MODS");
            if (selection != null && selection.Length > 0) InstallModFiles(selection);
            return true;
        }
        // Stays null when MP_PLAY_HOST_MODS is unset or empty, so the fresh world is then created
        // with no content mods.
        IReadOnlyList<WorldModReference> mods = null;
        string worldDeps = OS.GetEnvironment("MP_PLAY_HOST_MODS");
        if (worldDeps != null && worldDeps.Length > 0)
        {
            // The installed manifest ids feed the capture, and the selection is activated before
            // Blueprint() and the world are built.
            WorldContentSelection world = WorldContent.Capture(InstallModFiles(worldDeps), null, null);
            WorldContent.Activate(world);
            mods = world.Mods;
            foreach (WorldModReference mod in world.Mods)
                GD.Print($"MP_ORBIT host mod {mod.Id} {mod.Version} {mod.ContentHash}");
        }
        GridBlueprint blueprint = Blueprint();
        IReadOnlyList<WorldModReference> runMods = mods;
        WorldState world2 = SavegameAdapter.FreshLaunchWorld(blueprint, "earth",
            contentMods: runMods);
        Vessel vessel = world2.ActiveVessel;
        // The orbit radius is measured from the body's centre: its surface radius plus
        // AltitudeMetres.
        double radius = vessel.PrimaryBody.Radius + AltitudeMetres;
        // The vessel sits on the +x axis, moving along +y at sqrt(mu / r), the circular orbit
        // speed. For example, a mu of 4e14 and a radius of 6.4e6 m give sqrt(6.25e7), about 7906
        // m/s.
        Place(vessel, new Vec2D(radius, 0.0),
            new Vec2D(0.0, Math.Sqrt(world2.EffectiveMu(vessel.PrimaryBody) / radius)), Math.PI, world2);
        var store = new SavegameStore(null);
        // The blueprint is passed in alongside the world, so the save records the rocket that was
        // launched.
        store.Save(SavegameAdapter.ToSavegame(world2, name, "earth", blueprint));
        return true;
    }

    /// <summary>
    /// Installs the comma-separated mod pack paths for a guest, which needs the content
    /// without the host's save.
    /// </summary>
    public void InstallGuestMods(string files) => InstallModFiles(files);

    /// <summary>
    /// Installs the comma-separated mod pack paths into the mod store, overwriting what is
    /// there, and returns the distinct manifest ids in file order.
    /// </summary>
    public static List<string> InstallModFiles(string files)
    {
        // Ids are collected as they come and kept free of duplicates, which preserves the order of
        // first appearance.
        var manifests = new List<string>();
        var installed = new ModStore(null, "mods");
        // Empty entries are dropped, so "a.pack,,b.pack" installs two packs; each remaining path
        // is trimmed before use.
        foreach (string path in files.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // A pack that cannot be read or unpacked throws and stops the loop, but packs
            // installed before it stay in the store.
            ModBundle bundle = ModPack.Unpack(File.ReadAllBytes(path.Trim()));
            string result = installed.Install(bundle, true);
            GD.Print("MP_ORBIT installed mod " + path.Trim() + " -> " + result);
            // Two packs sharing a manifest id are both installed, yet the id is listed only once.
            if (!manifests.Contains(bundle.Manifest.Id)) manifests.Add(bundle.Manifest.Id);
        }
        return manifests;
    }
}
