/*
 * Builds fixed builder scenes for snapshots and benchmarks. The decal fixtures look up their
 * catalog parts and decal images, stop early when one is missing, replace _blueprint wholesale,
 * set the instance and decal counters, and select a subject, then call RefreshAll and queue a
 * canvas redraw. The setting and bench variants run a preview first and then act on the decal it
 * selected, so they rely on that selection. The part-settings helpers place parts through the
 * normal placement path and open popups, with the crew and spares helpers adding forced values on
 * top of DevShowPartSettingsSolo.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Dev/test-only: a stacked vertical body under two overlapping decals,
    /// with the last decal selected and the decal tab open.</summary>
    public void DevShowStackedDecalPreview()
    {
        // The tank and both decal images are checked before anything is assigned, so the current
        // blueprint is only replaced once every asset resolves.
        var tank = PartCatalog.AtSize("fuel_tank", 2.4, 9.6);
        if (tank is null || DecalImageRegistry.ById("square") is null
            || DecalImageRegistry.ById("circle") is null)
        {
            GD.PushWarning("Stacked decal fixture assets are unavailable");
            return;
        }
        // Both tanks start at -widthCells / 2, which centres them on X using integer division, so
        // a 13-cell width starts at -6. The lower tank's GridY of -heightCells makes it end
        // exactly where the upper one begins at 0.
        var widthCells = WidthCells(tank);
        var heightCells = HeightCells(tank);
        // Both decals target both tanks, so each spans the joint between the two parts while being
        // anchored only to the lower one.
        string[] tankInstances = ["lower", "upper"];
        _blueprint = new GridBlueprint
        {
            Name = "Stacked Decal Layers",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "lower", CatalogId = tank.Id,
                    WidthMetres = tank.Width, HeightMetres = tank.Height,
                    GridX = -widthCells / 2, GridY = -heightCells,
                },
                new GridPart
                {
                    InstanceId = "upper", CatalogId = tank.Id,
                    WidthMetres = tank.Width, HeightMetres = tank.Height,
                    GridX = -widthCells / 2, GridY = 0,
                },
            },
            Decals = new[]
            {
                new Decal
                    {
                        // The square (10x10 cells from -5) and the circle (8x8 cells from -4) are
                        // both centred on cell (0, 0), the seam between the tanks, so they overlap
                        // across it. The circle is the later entry and is the one selected below.
                        InstanceId = "first-square", AssetId = "square",
                        GridX = -5, GridY = -5, WidthCells = 10, HeightCells = 10,
                        TintArgb = 0xFFE5AE35U, TargetPartInstanceIds = tankInstances,
                        AnchorPartInstanceId = "lower",
                    },
                new Decal
                    {
                        InstanceId = "last-circle", AssetId = "circle",
                        GridX = -4, GridY = -4, WidthCells = 8, HeightCells = 8,
                        TintArgb = 0xFF397BDBU, TargetPartInstanceIds = tankInstances,
                        AnchorPartInstanceId = "lower",
                    },
            },
        };
        // The counters match the two parts and two decals this fixture holds.
        _instanceCounter = 2;
        _decalCounter = 2;
        // Selection, decal category and tab are all set before the single RefreshAll, so one
        // refresh picks up all of them.
        SelectDecal("last-circle");
        SelectDecalCategory(2);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(1.5f);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    public void DevShowDecalSilhouettePreview()
    {
        var nose = PartCatalog.AtSize("nosecone", 2.4, 3.6);
        var flag = DecalImageRegistry.ById("USA");
        if (nose is null || flag is null)
        {
            GD.PushWarning("Decal silhouette fixture assets are unavailable");
            return;
        }
        _blueprint = new GridBlueprint
        {
            Name = "Decal Silhouette",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "nose", CatalogId = nose.Id,
                    WidthMetres = nose.Width, HeightMetres = nose.Height,
                    GridX = -6, GridY = -9,
                },
            },
            Decals = new[]
            {
                new Decal
                {
                    // No TintArgb is set here, unlike the stacked and fin fixtures, so the decal
                    // keeps the Decal type's default tint.
                    InstanceId = "flag", AssetId = flag.Id,
                    GridX = -8, GridY = 0, WidthCells = 9, HeightCells = 5,
                    TargetPartInstanceIds = new[] { "nose" }, AnchorPartInstanceId = "nose",
                },
            },
        };
        _instanceCounter = 1;
        _decalCounter = 1;
        SelectDecal("flag");
        SelectDecalCategory(1);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(1.6f);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Runs the silhouette preview, then sets shape clipping on the decal that preview selected
    /// ("flag"). The preview's own RefreshAll ran before the clip change, so a second refresh and
    /// redraw follow before the decal settings popup opens.
    /// </summary>
    public void DevShowDecalSilhouetteSetting(bool enabled)
    {
        DevShowDecalSilhouettePreview();
        SetSelectedDecalShapeClip(enabled);
        RefreshAll();
        _canvas.QueueRedraw();
        OpenDecalSettingsPopup();
    }

    /// <summary>
    /// Paints a fin with a tinted square decal whose rect (-6, -13, 13x26 cells) starts at the
    /// fin's own grid origin, so the paint lines up with the part.
    /// </summary>
    public void DevShowDecalFinSilhouettePreview()
    {
        var fin = PartCatalog.AtSize("fin", 2.6, 5.2);
        var paint = DecalImageRegistry.ById("square");
        if (fin is null || paint is null)
        {
            GD.PushWarning("Fin decal silhouette fixture assets are unavailable");
            return;
        }
        _blueprint = new GridBlueprint
        {
            Name = "Concave Fin Alpha Mask",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "fin", CatalogId = fin.Id,
                    WidthMetres = fin.Width, HeightMetres = fin.Height,
                    GridX = -6, GridY = -13,
                },
            },
            Decals = new[]
            {
                new Decal
                {
                    InstanceId = "fin-paint", AssetId = paint.Id,
                    GridX = -6, GridY = -13, WidthCells = 13, HeightCells = 26,
                    TintArgb = 0xFFFF7A1AU,
                    TargetPartInstanceIds = new[] { "fin" }, AnchorPartInstanceId = "fin",
                },
            },
        };
        _instanceCounter = 1;
        _decalCounter = 1;
        SelectDecal("fin-paint");
        SelectDecalCategory(2);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(2.5f);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Relies on the fin preview having selected "fin-paint". The eight values go straight to
    /// SetSelectedDecalCornerOffsets, and only a redraw follows, with no RefreshAll.
    /// </summary>
    public void DevShowDecalFinWarpSilhouettePreview()
    {
        DevShowDecalFinSilhouettePreview();
        SetSelectedDecalCornerOffsets([-2.5, 2.0, 1.5, -1.0, 1.0, 1.5, -1.5, -1.0]);
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Builds the fin fixture, sets shape clipping, then times the given number of canvas repaints.
    /// A run with true and a run with false differ only in the clip flag.
    /// </summary>
    public void DevBenchDecalFinSilhouette(bool enabled, int iterations)
    {
        DevShowDecalFinSilhouettePreview();
        SetSelectedDecalShapeClip(enabled);
        DevBenchCanvasRepaint(iterations);
    }

    /// <summary>
    /// Uses the same layout idea as the fin fixture, with a thin truss whose 16x2 decal starts at
    /// the truss's own origin (-8, -1). A missing asset returns with no warning and leaves the
    /// current blueprint in place.
    /// </summary>
    public void DevShowDecalTrussSilhouettePreview()
    {
        var truss = PartCatalog.AtSize("truss", 3.2, 0.4);
        var flag = DecalImageRegistry.ById("United States");
        if (truss is null || flag is null)
        {
            return;
        }
        _blueprint = new GridBlueprint
        {
            Name = "Truss Alpha Holes",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "truss", CatalogId = truss.Id,
                    WidthMetres = truss.Width, HeightMetres = truss.Height,
                    GridX = -8, GridY = -1,
                },
            },
            Decals = new[]
            {
                new Decal
                {
                    InstanceId = "truss-paint", AssetId = flag.Id,
                    GridX = -8, GridY = -1, WidthCells = 16, HeightCells = 2,
                    TargetPartInstanceIds = new[] { "truss" }, AnchorPartInstanceId = "truss",
                },
            },
        };
        _instanceCounter = 1;
        _decalCounter = 1;
        SelectDecal("truss-paint");
        SelectDecalCategory(1);
        SetActiveTab((PaletteTab)BuilderPaletteTab.Decals);
        _canvas.DevSetZoom(2.5f);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Clip-on versus clip-off repaint benchmark for the truss fixture, built the same way as the
    /// fin benchmark.
    /// </summary>
    public void DevBenchDecalTrussSilhouette(bool enabled, int iterations)
    {
        DevShowDecalTrussSilhouettePreview();
        SetSelectedDecalShapeClip(enabled);
        DevBenchCanvasRepaint(iterations);
    }

    /// <summary>Dev probe: choose the launch body by id, clearing any star teleport,
    /// launch structure and orbit spawn.</summary>
    public void DevSetLaunchBody(string bodyId)
    {
        // The star teleport, structure and orbit choices are cleared so that bodyId alone decides
        // the launch site when OnLaunchSiteChanged runs.
        _starTeleport = null;
        _spawnBodyId = bodyId;
        _spawnStructureId = null;
        _spawnOrbit = null;
        OnLaunchSiteChanged();
    }

    /// <summary>Dev/test-only: open a builder's part-settings popup for the first part
    /// matching the given catalog prefix (e.g. "preview-seat").</summary>
    public void DevOpenPartSettings(string catalogPrefix)
    {
        // Parts are scanned in blueprint order and only the first match is opened. Selection,
        // refresh, zoom and redraw come before the popup, so the popup opens over a part that is
        // already framed.
        foreach (var part in _blueprint.Parts)
        {
            if (!DevMatchesPart(part, catalogPrefix))
            {
                continue;
            }
            SetSingleSelection(part.InstanceId);
            RefreshAll();
            _canvas.DevSetZoom(_canvas.Controller.DevOverviewZoom);
            _canvas.QueueRedraw();
            OpenPartSettingsPopup();
            return;
        }
        // Reached only when no part matched; the blueprint and selection are left as they were.
        GD.PushWarning($"DevOpenPartSettings: no part with prefix '{catalogPrefix}'");
    }

    /// <summary>Dev/test-only: replace the blueprint with a standalone part-settings
    /// fixture (comma-separated catalog ids, left-to-right with a 4-cell gap) and
    /// open its settings, so snapshots show a part with a predictable world position.</summary>
    public void DevShowPartSettingsSolo(string catalogIds)
    {
        // The method starts from an empty blueprint and a cleared selection. Each part goes
        // through TryPlaceCatalogAt, the regular placement path, instead of being built as a
        // GridPart by hand.
        _blueprint = new GridBlueprint { Name = "Part Settings" };
        ClearSelection();
        var gridX = 0;
        // The split drops empty entries and each id is trimmed, so "a, b,,c" yields a, b and c. An
        // unknown id logs a warning and takes no space in the row.
        foreach (var rawId in catalogIds.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var part = PartCatalog.TryById(rawId.Trim());
            if (part is null)
            {
                GD.PushWarning($"DevShowPartSettingsSolo: unknown part '{rawId}'");
                continue;
            }
            TryPlaceCatalogAt(part.Id, gridX, 0);
            // The next part starts this part's width in cells, rounded up, plus four cells further
            // right. For example, with 0.2 m cells a 2.4 m wide part advances gridX by 12 + 4 =
            // 16.
            gridX += Mathf.CeilToInt((float)(part.Width / CellMetres)) + 4;
        }
        // Emptying both stacks stops the fixture placements from being undone back to an empty
        // canvas.
        _undoStack.Clear();
        _redoStack.Clear();

        // Select the placed parts that are not compound extras, so the popup has a subject.
        var fixtureSubject = new List<string>();
        // A part counts as a subject when it has no compound root or is its own root, so each
        // compound contributes only its root.
        foreach (var part in _blueprint.Parts)
            if (part.CompoundRootId is null || part.CompoundRootId == part.InstanceId)
                fixtureSubject.Add(part.InstanceId);
        // A single subject uses SetSingleSelection; zero or several subjects go through
        // SelectMany.
        if (fixtureSubject.Count == 1) SetSingleSelection(fixtureSubject[0]);
        else SelectMany(fixtureSubject);
        RefreshAll();
        _canvas.FrameBlueprintForSnapshot(_canvas.Size, 0.3f);
        OpenPartSettingsPopup();
    }

    /// <summary>Dev/test-only: open the crew manager over the selected crewed part (for
    /// snapshots and programmatic edits); <c>count</c> forces the Crew count,
    /// <c>codes</c> a comma list of species codes applied to the explicit roster,
    /// and <c>names</c> a '|'-separated name per assigned slot.</summary>
    public void DevOpenCrewManager(string catalogId, int count, string codes, string names)
    {
        // When catalogId places a crewed cabin as the only subject, SelectedSingleCabin gives the
        // part and its slot. Otherwise the method warns and stops, leaving the solo fixture on
        // screen.
        DevShowPartSettingsSolo(catalogId); // Like DevOpenPartSettings: select + frame + open.
        if (SelectedSingleCabin() is not (var part, var slot))
        {
            GD.PushWarning($"DevOpenCrewManager: '{catalogId}' is not a crewed cabin");
            return;
        }
        SetSelectedCrewCount(count);
        SetSelectedCrewSpecies(codes);
        // Names arrive '|'-separated and become newline-separated text, so "A|B" turns into two
        // lines, one per slot.
        SetSelectedCrewNames(names.Replace('|', '\n'));
        // The popup is rebuilt after the forced count, species and names, so it shows them before
        // the crew manager opens over it.
        RebuildPartSettingsPopup();
        OpenCrewManager(part.InstanceId, slot);
    }

    /// <summary>Dev/test-only: open the spares menu over the selected holder part (for
    /// snapshots / programmatic edits); <c>catalogIds</c> packs one of each.</summary>
    public void DevOpenSpares(string catalogIds)
    {
        // An '@' after at least one character splits a holder catalog id from the spare list, as
        // in "command_vesta@fuel_tank,fuel_tank". With no '@', or with '@' first, the holder
        // defaults to command_vesta and the whole string is read as the list.
        var at = catalogIds.IndexOf('@');
        DevShowPartSettingsSolo(at > 0 ? catalogIds[..at] : "command_vesta");
        if (at > 0) catalogIds = catalogIds[(at + 1)..];
        // Nothing is packed unless the solo fixture leaves a single store part selected.
        if (SelectedSingleStore() is not { } part) return;
        var spares = new System.Collections.Generic.List<PackedSpare>();
        foreach (var raw in catalogIds.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var def = PartCatalog.TryById(raw.Trim());
            if (def is null) continue;
            var choice = PartChoice.From(def);
            // Entries are merged by part choice. A repeated id replaces its PackedSpare with a
            // copy whose Count is one higher, so "fuel_tank,fuel_tank,piston" packs two entries
            // with counts 2 and 1.
            var existing = spares.FindIndex(s => s.Choice == choice);
            if (existing >= 0)
            {
                var s = spares[existing];
                spares[existing] = new PackedSpare
                {
                    HolderPartId = s.HolderPartId, CatalogId = s.CatalogId,
                    VariantId = s.VariantId, WidthMetres = s.WidthMetres,
                    HeightMetres = s.HeightMetres, Count = s.Count + 1,
                };
            }
            else spares.Add(new PackedSpare
            {
                HolderPartId = part.InstanceId, CatalogId = choice.CatalogId,
                VariantId = choice.VariantId, WidthMetres = choice.Width,
                HeightMetres = choice.Height, Count = 1,
            });
        }
        // The packed list replaces the blueprint's spares through With. The popup is then rebuilt
        // before the spares menu opens on the holder.
        _blueprint = _blueprint.With(spares: spares);
        RefreshAll();
        RebuildPartSettingsPopup();
        OpenSpares(part.InstanceId);
    }
}
