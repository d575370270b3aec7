using System.Globalization;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

/// <summary>
/// Which builder-palette tab a part belongs to. Pure data logic, no rendering,
/// kept static so the widget's build code (and unit tests) can share the one
/// classification rule without standing up a full widget.
/// </summary>
public static class PartPalette
{
    /// <summary>
    /// Thresholds used by GroupRank. Thrust is in newtons, Isp in seconds.
    /// </summary>
    private const double AuxiliaryEngineThrustN = 100000d;
    private const double ElectricIspSeconds = 800d;
    private const double InterstellarIspSeconds = 100000d;

    private static readonly BuilderPaletteTab[] TabOrder =
    {
        BuilderPaletteTab.Commands,
        BuilderPaletteTab.Tanks,
        BuilderPaletteTab.Engines,
        BuilderPaletteTab.Safety,
        BuilderPaletteTab.Separators,
        BuilderPaletteTab.Structures,
        BuilderPaletteTab.Fins,
        BuilderPaletteTab.Payload,
        BuilderPaletteTab.Control,
        BuilderPaletteTab.Land,
        BuilderPaletteTab.Station,
        BuilderPaletteTab.Colony,
        BuilderPaletteTab.Electricity,
        BuilderPaletteTab.Military,
        BuilderPaletteTab.AirAndWater,
        BuilderPaletteTab.Decals,
    };

    /// <summary>One size line of a family: the part, its variant and the line index.</summary>
    private readonly record struct SizeLine(string Id, string? Variant, int Line);

    /// <summary>The display label for a tile: the part name with its size in metres once resolved.</summary>
    public static string DisplayName(PartDef def) =>
        def.IsResolved
            ? string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##} × {2:0.##} m", def.Name, def.Width, def.Height)
            : def.Name;

    /// <summary>
    /// Built-in tabs that hold a buildable part come first in stock order, then modded tabs
    /// (laid out by content mods) in name order, and Decals last when there are decals.
    /// </summary>
    public static List<PaletteTab> ActiveTabs(IEnumerable<PartDef> parts, bool hasDecals)
    {
        uint mask = 0;
        SortedSet<string>? modded = null;
        foreach (PartDef def in parts)
        {
            if (!def.Buildable) continue;
            PaletteTab? named = NamedTab(def);
            // Parts with a custom name add only their modded tab and never set stock bits. The
            // SortedSet removes duplicate names and keeps them in ordinal order.
            if (named is { ModCategory: string mod })
            {
                (modded ??= new(StringComparer.Ordinal)).Add(mod);
                continue;
            }
            foreach (BuilderPaletteTab tab in TabOrder)
            {
                // Decals never comes from the parts; it is added at the end only when hasDecals is
                // true.
                if (tab is BuilderPaletteTab.Decals) continue;
                if (ListsInPaletteTab(def, tab)) mask |= TabBit(tab);
            }
        }
        // Sized for every stock tab plus every modded one.
        var active = new List<PaletteTab>(TabOrder.Length + (modded?.Count ?? 0));
        foreach (BuilderPaletteTab tab in TabOrder)
            if (tab is not BuilderPaletteTab.Decals && (mask & TabBit(tab)) != 0) active.Add(tab);
        if (modded is not null)
            foreach (string name in modded) active.Add(PaletteTab.ForModCategory(name));
        if (hasDecals) active.Add(BuilderPaletteTab.Decals);
        return active;
    }

    /// <summary>
    /// A shifted uint only uses the low five bits of the count, so every tab value must stay below
    /// 32; a higher one would wrap around and share a bit with a low tab.
    /// </summary>
    private static uint TabBit(BuilderPaletteTab tab) => 1u << (int)tab;

    /// <summary>Whether a part is a fuel-cell variant whose stored fuel is chosen in its settings
    /// rather than listed as a tile of its own.</summary>
    public static bool IsFuelSettingConfiguration(PartDef def) =>
        def.VariantKey is not null && def.FuelCell is not null && FuelCellFuel.Supports(def);

    /// <summary>
    /// Whether <paramref name="def"/> is a palette tile of <paramref name="tab"/>. A named tab matches
    /// only its own name (stock or modded); the stock tabs and their modded extras fall back to the
    /// stock rule, so parts of a custom name drop out of <c>Structures</c>.
    /// </summary>
    public static bool ListsInPaletteTab(PartDef def, PaletteTab tab)
    {
        // A named container hosts only its own name: stock names select their stock tab,
        // modded names match on the name alone, so a new name appears the moment a content mod
        // declares it, with no code and no refit.
        if (def.BuilderCategory is string name)
        {
            BuilderPaletteTab? stock = NamedStockTab(name);
            // A custom name matches only a modded tab of the same name, ignoring case. It never
            // appears in any stock tab.
            if (stock is null) return string.Equals(tab.ModCategory, name, StringComparison.OrdinalIgnoreCase);
            // A part named after Decals falls through to the stock rule rather than sitting under
            // Decals.
            if (stock is not BuilderPaletteTab.Decals)
                return tab.Stock == stock;
        }
        // An unnamed part never lists in a modded tab.
        if (tab.Stock is not BuilderPaletteTab stockTab) return false;
        // Tanks and then Payload claim a part outright. A part that meets the Tanks rule lists
        // only there, even if another stock rule also matches it.
        if (ListsInTab(def, BuilderPaletteTab.Tanks)) return stockTab == BuilderPaletteTab.Tanks;
        if (ListsInTab(def, BuilderPaletteTab.Payload)) return stockTab == BuilderPaletteTab.Payload;
        return ListsInTab(def, stockTab);
    }

    /// <summary>
    /// The named container a part's own name opens, or none for an unnamed part. A stock name
    /// selects its stock tab; any other name is a container of its own, which lists the name and
    /// nothing else: a part then lives in exactly one place, and "All" lists each name once.
    /// </summary>
    public static PaletteTab? NamedTab(PartDef def)
    {
        if (def.BuilderCategory is not string name) return null;
        if (NamedStockTab(name) is not BuilderPaletteTab stock) return PaletteTab.ForModCategory(name);
        // A part named Decals counts as unnamed here, so HomeTab falls back to TabOf.
        return stock is BuilderPaletteTab.Decals ? null : stock;
    }

    /// <summary>The container a tile sits under, stock or modded, named or not.</summary>
    public static PaletteTab HomeTab(PartDef def) => NamedTab(def) ?? (PaletteTab)TabOf(def);

    /// <summary>The stock tab carrying this label, or none: parts may name their own category.</summary>
    private static BuilderPaletteTab? NamedStockTab(string name)
    {
        // Matching is against StockLabel, not the tab's enum name. A part named "TERRAIN" selects
        // Land, and one named "Land" becomes a modded tab.
        foreach (BuilderPaletteTab tab in TabOrder)
            if (string.Equals(StockLabel(tab), name, StringComparison.OrdinalIgnoreCase)) return tab;
        return null;
    }

    /// <summary>The abbreviated tab name for the narrow sidebar.</summary>
    public static string Label(PaletteTab tab) => tab.Stock is BuilderPaletteTab stock
        ? Loc.T(StockLabel(stock))
        : tab.ModCategory!;

    /// <summary>A stock tab's short display name, the form its name and tab label share.</summary>
    private static string StockLabel(BuilderPaletteTab tab) => tab switch
    {
        BuilderPaletteTab.Commands => Loc.Mark("COMMAND"),
        BuilderPaletteTab.Tanks => Loc.Mark("TANKS"),
        BuilderPaletteTab.Engines => Loc.Mark("ENGINES"),
        BuilderPaletteTab.Safety => Loc.Mark("SAFETY"),
        BuilderPaletteTab.Separators => Loc.Mark("SEPARATORS"),
        BuilderPaletteTab.Structures => Loc.Mark("STRUCTURES"),
        BuilderPaletteTab.Fins => Loc.Mark("FINS"),
        BuilderPaletteTab.Payload => Loc.Mark("PAYLOAD"),
        BuilderPaletteTab.Control => Loc.Mark("CONTROL"),
        BuilderPaletteTab.Land => Loc.Mark("TERRAIN"),
        BuilderPaletteTab.Station => Loc.Mark("STATION"),
        BuilderPaletteTab.Electricity => Loc.Mark("ELECTRICITY"),
        BuilderPaletteTab.Military => Loc.Mark("MILITARY"),
        BuilderPaletteTab.AirAndWater => Loc.Mark("AIR & WATER"),
        BuilderPaletteTab.Decals => Loc.Mark("DECALS"),
        BuilderPaletteTab.Colony => Loc.Mark("COLONY"),
        _ => tab.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Parts for a palette tab and a wanted size step: each size family contributes its tile at
    /// the wanted step where it has one, and otherwise its next larger one (the builder's
    /// fit-up). "All" lists everything, every tile's larger sizes still a drag away.
    /// </summary>
    public static List<PartDef> PartsForTab(IReadOnlyList<PartDef> parts,
        PaletteTab tab, int sizeStep, Func<PartDef, bool>? available = null)
    {
        var list = new List<PartDef>();
        Dictionary<PartChoice, (int Wanted, int Up)>? lineSteps = null;
        Dictionary<SizeLine, int>? lineSlots = null;
        Dictionary<SizeLine, PartDef>? lineAnchors = null;
        for (int i = 0; i < parts.Count; i++)
        {
            PartDef def = parts[i];
            if (!def.Buildable || IsFuelSettingConfiguration(def) || !ListsInPaletteTab(def, tab)) continue;
            if (!PartSizeFamilies.HoldsRung(parts, def))
            {
                list.Add(def);
                continue;
            }
            // The fit-up is per size line: each line keeps one tile at the wanted step.
            lineSteps ??= new();
            var choice = new PartChoice(def.Id, def.VariantKey, 0, 0);
            // Both steps are resolved once per id and variant, not once per rung. Wanted honours
            // the availability filter; Up resolves step 2 with no filter.
            if (!lineSteps.TryGetValue(choice, out var steps))
            {
                steps = (
                    PaletteStepFor(parts, def.Id, sizeStep, available, def.VariantKey),
                    PartSizeFamilies.ResolveStep(parts, def.Id, 2, null, def.VariantKey));
                lineSteps[choice] = steps;
            }
            int step = PartSizeFamilies.StepOf(def);
            // Rungs at any other step are dropped. Parts outside a size family were already added
            // above.
            if (step != steps.Wanted && step != steps.Up) continue;
            var line = new SizeLine(def.Id, def.VariantKey, PartSizeFamilies.LineOf(parts, def));
            // The anchor is recorded before the Wanted check because one rung can be both Up and
            // Wanted. The anchor is also chosen with no availability filter, so availability never
            // moves a family's place.
            if (step == steps.Up)
            {
                lineAnchors ??= new();
                if (!lineAnchors.TryGetValue(line, out PartDef? held) || IsBetterLineTile(def, held, null))
                    lineAnchors[line] = def;
            }
            if (step != steps.Wanted) continue; // the line's wider tile is the anchor, not a sibling
            lineSlots ??= new();
            if (lineSlots.TryGetValue(line, out int slot))
            {
                // The better rung replaces the held one in its existing slot, so lineSlots indices
                // stay valid. The list must not be reordered or shrunk before the final sort.
                if (IsBetterLineTile(def, list[slot], available)) list[slot] = def;
                continue;
            }
            lineSlots[line] = list.Count;
            list.Add(def);
        }
        // Without both maps there is no anchor to sort by, so the plain palette order is used.
        if (lineSlots is null || lineAnchors is null)
        {
            list.Sort(ComparePaletteOrder);
            return list;
        }
        // Each line's tile sorts where its anchor stands, ties broken by the tile itself.
        var anchorOf = new Dictionary<PartDef, PartDef>(ReferenceEqualityComparer.Instance);
        foreach ((SizeLine line, int slot) in lineSlots)
            if (lineAnchors.TryGetValue(line, out PartDef? anchor)) anchorOf[list[slot]] = anchor;
        list.Sort((a, b) =>
        {
            // Each line's tile sorts at the position of its wider anchor, so a family keeps its
            // place in the tab whichever size step is chosen. Tiles with no anchor sort as
            // themselves, and a tie between two anchors falls back to the tiles.
            int rank = ComparePaletteOrder(anchorOf.GetValueOrDefault(a, a), anchorOf.GetValueOrDefault(b, b));
            return rank != 0 ? rank : ComparePaletteOrder(a, b);
        });
        return list;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> should replace <paramref name="held"/> as a line's tile:
    /// an available part beats an unavailable one, then the smaller step offset, then the
    /// smaller footprint.
    /// </summary>
    private static bool IsBetterLineTile(PartDef candidate, PartDef held, Func<PartDef, bool>? available)
    {
        if (available is not null)
        {
            bool candidateAvailable = available(candidate);
            // Availability is checked first, so an available part wins even at a worse offset or a
            // larger footprint.
            if (candidateAvailable != available(held)) return candidateAvailable;
        }
        int offset = PartSizeFamilies.StepOffset(candidate).CompareTo(PartSizeFamilies.StepOffset(held));
        if (offset != 0) return offset < 0;
        // Footprint is width times height, so 1×3 (area 3) beats 2×2 (area 4).
        return candidate.Width * candidate.Height < held.Width * held.Height;
    }

    /// <summary>Whether two parts are rungs of the same size line of one family.</summary>
    public static bool SharesSizeLine(IReadOnlyList<PartDef> parts, PartDef a, PartDef b) =>
        a.Id == b.Id && a.VariantKey == b.VariantKey
        && PartSizeFamilies.HoldsRung(parts, a)
        && PartSizeFamilies.LineOf(parts, a) == PartSizeFamilies.LineOf(parts, b);

    /// <summary>
    /// The chosen step <paramref name="sizeStep"/> resolved to a rung of one family line. Under
    /// an <paramref name="available"/> filter the step is resolved against the filter first;
    /// when no rung clears it, the step is resolved without the filter.
    /// </summary>
    public static int PaletteStepFor(IReadOnlyList<PartDef> parts, string familyId, int sizeStep,
        Func<PartDef, bool>? available = null, string? variantKey = null)
    {
        // With no filter, ResolveStep is called only once. A negative result means no rung passed
        // the filter, so the step is resolved again without it.
        int best = available is null ? -1 : PartSizeFamilies.ResolveStep(parts, familyId, sizeStep, available, variantKey);
        return best >= 0 ? best : PartSizeFamilies.ResolveStep(parts, familyId, sizeStep, null, variantKey);
    }

    /// <summary>A palette tile's footer line: the rope's length for rope parts, mass otherwise.</summary>
    public static string TileMetricLabel(PartDef def) =>
        def.Rope is { } && def.RopeLengthMetres > 0
            ? $"{def.RopeLengthMetres:0.#} m"
            : MassLabel(BalloonGas.PlacedDryMass(def));

    /// <summary>A mass for a tile: whole kilograms from ten up, one decimal from one, grams below.</summary>
    public static string MassLabel(double kg)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // "F0" rounds: 12.6 gives "13 kg", 3.44 gives "3.4 kg" and 0.4 gives "400 g".
        if (kg >= 10) return kg.ToString("F0", culture) + " kg";
        if (kg >= 1) return kg.ToString("0.#", culture) + " kg";
        // A negative mass is clamped to "0 g".
        return Math.Max(0, kg * 1000).ToString("F0", culture) + " g";
    }

    /// <summary>Whether a part is a nose cone: a structure part whose id names a nose.</summary>
    public static bool IsNoseCone(PartDef def) =>
        def.Category is PartCategory.Generic && def.Id.Contains("nose", StringComparison.Ordinal);

    /// <summary>Whether a part is the half-cone nose.</summary>
    public static bool IsHalfNoseCone(PartDef def) => IsNoseCone(def) && PartVariants.PartOf(def).Id.StartsWith("half_", StringComparison.Ordinal);

    /// <summary>Whether a part is a probe-core slab: a command part at most half as tall as it is wide.</summary>
    public static bool IsProbeCoreSlab(PartDef def) => def.Command is { } && def.Height <= def.Width * 0.5;

    /// <summary>Whether an engine is one of the vacuum-tuned bells.</summary>
    public static bool IsVacuumEngine(PartDef def) =>
        def.Engine is { } && def.IspSeaLevel < def.IspVacuum * 0.5;

    /// <summary>Whether a part is a landing leg.</summary>
    public static bool IsLandingLeg(PartDef def) =>
        def.Tags.Contains("landingLegs");

    /// <summary>Whether a part is a flotation module: a float or a balloon.</summary>
    public static bool IsFlotationPart(PartDef def) =>
        HasTag(def, "flotation") || def.Balloon is { };

    /// <summary>
    /// The catalogued rotation a part drops with: air-and-water parts lie turned unless they
    /// are flotation or helicopter parts, and aircraft parts always do.
    /// </summary>
    public static int DefaultPlacementRotation(PartDef def)
    {
        bool flatCategory = TabOf(def) is BuilderPaletteTab.AirAndWater;
        bool standsUpright = IsFlotationPart(def) || HasTag(def, "helicopter");
        // && binds tighter than ||, so the "aircraft" tag gives rotation 1 even for flotation or
        // helicopter parts.
        return flatCategory && !standsUpright || HasTag(def, "aircraft") ? 1 : 0;
    }

    /// <summary>Whether <paramref name="def"/> is a grid fin.</summary>
    public static bool IsGridFin(PartDef def) => HasTag(def, "gridFin");

    /// <summary>
    /// Whether a part is a tile of the stock <paramref name="tab"/>. Crew species list under
    /// Commands and nowhere else.
    /// </summary>
    public static bool ListsInTab(PartDef def, BuilderPaletteTab tab)
    {
        // Crew species are checked before every other rule, so their other components never place
        // them elsewhere.
        if (Core.Sim.CrewSpecies.IsSpecies(def.Id)) return tab is BuilderPaletteTab.Commands;
        return tab switch
        {
            BuilderPaletteTab.Commands => def.Command is not null,
            BuilderPaletteTab.Structures => def.Category is PartCategory.Generic
                && def.Storage is null && !IsColonyPart(def)
                && !IsLandingLeg(def) && !IsNoseCone(def) && !IsFlotationPart(def),
            BuilderPaletteTab.Tanks => def.Category is PartCategory.Fuel && !IsMaterialBin(def) || IsNoseCone(def),
            // Launch-escape motors live on Safety with the towers they belong to.
            BuilderPaletteTab.Engines =>
                def.LaunchEscape is null && !IsAtmosphericPropulsion(def)
                && (def.Engine is { } || def.Rcs is { } || def.Sail is { }),
            BuilderPaletteTab.Safety =>
                def.Parachute is { } || def.HeatShield is { } || def.LaunchEscape is { }
                || def.FlightTermination is { },
            BuilderPaletteTab.Separators => def.ActsAsSeparator,
            BuilderPaletteTab.Fins => def.Fin is { } || IsGridFin(def),
            BuilderPaletteTab.Payload => def.Fairing is { },
            BuilderPaletteTab.Control => def.Rcs is { } || IsDedicatedReactionWheel(def),
            BuilderPaletteTab.Military => def.Bomb is { } || def.Laser is { },
            // The landing-gear tab: legs, wheels and drills.
            BuilderPaletteTab.Land => IsLandingLeg(def) || def.Wheel is { } || def.Drill is { },
            // The structural tab: mechanical links, docking ports, storage and tethers.
            BuilderPaletteTab.Station =>
                def.Docking != null || def.Category is PartCategory.Rcs
                || def.Storage is { } || def.Hinge is { } || def.Piston is { }
                || def.Grabber is { } || def.Rope is { } || def.Winch is { },
            // Dedicated power only: dedicated batteries, isotope generators and solar panels.
            BuilderPaletteTab.Electricity => def.Solar is { } || def.Radioisotope is { }
                || IsDedicatedBattery(def),
            BuilderPaletteTab.Colony => IsColonyPart(def) || IsMaterialBin(def),
            BuilderPaletteTab.AirAndWater => def.Wing is { } && !IsGridFin(def) || IsAtmosphericPropulsion(def) || IsFlotationPart(def),
            _ => false,
        };
    }

    /// <summary>The first stock tab in tab order that lists the part, Structures when none does.</summary>
    public static BuilderPaletteTab TabOf(PartDef def)
    {
        foreach (BuilderPaletteTab tab in TabOrder)
            if (ListsInTab(def, tab)) return tab;
        return BuilderPaletteTab.Structures;
    }

    /// <summary>Whether a def is one of the colony's parts.</summary>
    public static bool IsColonyPart(PartDef def) =>
        def.Extractor is { } || def.Warehouse is { } || def.Telescope is { }
        || def.GeoScanner is { } || def.Anchor is { } || def.LaunchPad is { };

    /// <summary>Whether a def is a material bin.</summary>
    public static bool IsMaterialBin(PartDef def) => ResourceKinds.BinMaterial(def) is not null;

    /// <summary>Whether a part is a dedicated reaction wheel: a control part with reaction torque.</summary>
    private static bool IsDedicatedReactionWheel(PartDef def) =>
        def.Category is PartCategory.Power && def.ReactionWheelTorque > 0;

    /// <summary>Whether a part is a dedicated battery: a control part without reaction torque that is no colony part.</summary>
    internal static bool IsDedicatedBattery(PartDef def) =>
        def.Category is PartCategory.Power && def.ReactionWheelTorque <= 0 && !IsColonyPart(def);

    /// <summary>Whether a part is flown rather than launched: a propeller or an engine that needs a medium.</summary>
    private static bool IsAtmosphericPropulsion(PartDef def) =>
        def.LayeredArt is { LayerKind: "propellerSpin" } || def.Engine is { NeedsMedium: true };

    /// <summary>
    /// The palette tile group within a tab: commands, engines by role, then the other part
    /// kinds in a fixed order; sizes sort after.
    /// </summary>
    public static int GroupRank(PartDef def)
    {
        if (def.Command is { })
        {
            return IsProbeCoreSlab(def) ? 1 : 0;
        }

        // The checks run in order and the first match wins. A command part with an engine ranks 0
        // or 1, and an escape motor skips to rank 22.
        if (def.Engine is { } && def.LaunchEscape is null && !IsAtmosphericPropulsion(def))
        {
            // Vacuum Isp of 800 s or more marks an ion or ElectricCharge engine as electric. Any other
            // engine needs 100000 s, so a nuclear one at 850 s drops to the vacuum or thrust rule.
            if (def.IspVacuum >= ElectricIspSeconds && (def.Engine.FuelType is FuelType.Ion or FuelType.ElectricCharge || def.IspVacuum >= InterstellarIspSeconds))
            {
                return 13;
            }

            if (IsVacuumEngine(def))
            {
                return 11;
            }

            // For example, 60000 N is rank 12 and 250000 N is rank 10.
            return def.MaxThrust < AuxiliaryEngineThrustN ? 12 : 10; // auxiliary engines thrust in newtons
        }

        if (def.Rcs is { })
        {
            return 14;
        }

        if (def.Sail is { })
        {
            return 13; // with the electric engines
        }

        if (def.Parachute is { })
        {
            return 20;
        }

        if (def.HeatShield is { })
        {
            return 21;
        }

        if (def.LaunchEscape is { })
        {
            return 22;
        }

        if (def.FlightTermination is { })
        {
            return 23;
        }

        if (def.ActsAsSeparator)
        {
            return 30;
        }

        if (def.Ballast is { })
        {
            return 41;
        }

        // Ranks are compared only within a tab, so values shared across tabs (90 and 91 also for
        // batteries and solar) are harmless. Equal ranks fall through to the later keys.
        if (def.Storage is { } && def.Crew is null) return 86;
        if (def.Telescope is { }) return 87;
        if (def.GeoScanner is { }) return 88;
        if (def.Extractor is { }) return 89;
        if (def.Warehouse is { } bin) return bin.Resource is ResourceKind.Fuel ? 91 : 90;
        if (IsMaterialBin(def)) return 93;
        if (def.Anchor is { }) return 94;
        if (def.LaunchPad is { }) return 95;
        if (def.Balloon is { }) return 116;

        // This check runs before Fin, Wing and the others, so a Structure part is ranked here
        // whatever else it carries, unless it is a landing leg.
        if (def.Category is PartCategory.Generic && !IsLandingLeg(def))
        {
            if (HasTag(def, "pontoon")) return 114;
            if (HasTag(def, "flotation")) return 113;
            return HasTag(def, "navLight") ? 115 : 40;
        }

        if (def.Fin is { })
        {
            return 50;
        }

        if (def.Fairing is { })
        {
            return 60;
        }

        if (IsDedicatedReactionWheel(def))
        {
            return 70;
        }

        if (IsLandingLeg(def))
        {
            return 71;
        }

        if (def.Wheel is { })
        {
            return 72;
        }

        if (def.Drill is { })
        {
            return 73;
        }

        if (def.Docking != null)
        {
            return 80;
        }

        if (def.Hinge is { } || def.Piston is { })
        {
            return 81;
        }

        if (def.Grabber is { })
        {
            return 82;
        }

        if (def.Rope is { })
        {
            return 83;
        }

        if (def.Winch is { })
        {
            return 84;
        }

        if (def.Category is PartCategory.Rcs)
        {
            return 85;
        }

        if (def.Radioisotope is { })
        {
            return 92;
        }

        if (IsDedicatedBattery(def))
        {
            return 90;
        }

        if (def.Solar is { })
        {
            return 91;
        }

        if (def.Bomb is { })
        {
            return 100;
        }

        if (def.Laser is { })
        {
            return 101;
        }

        if (def.Wing is { })
        {
            return def.LayeredArt is null ? 110 : 111; // plain planks before the aircraft kit
        }

        if (IsAtmosphericPropulsion(def))
        {
            return 112; // after wings
        }

        if (def.Tank is { AutoTaper: false })
        {
            // For example, width 2 and height 1.5 gives 201 (1.5 ≥ 1.5), while height 1 gives 202.
            return def.Height >= def.Width * 0.75 ? 201 : 202;
        }

        return 200;
    }

    /// <summary>The builder's role call for one engine tile.</summary>
    public static string? EngineRoleLabel(PartDef def)
    {
        if (def.Engine is null)
        {
            return null;
        }

        // Only ranks 10 to 13 have a label. An escape motor or a medium-needing engine ranks
        // elsewhere and gets null. Sails share rank 13 but already returned null above.
        return GroupRank(def) switch
        {
            10 => Loc.T("Booster: strongest at sea level"),
            11 => Loc.T("Vacuum: upper stages, weak in atmosphere"),
            12 => Loc.T("Lander / vernier: gentle precision burns"),
            13 => Loc.T("Electric: tiny thrust, extreme efficiency"),
            _ => null,
        };
    }

    /// <summary>
    /// Total palette order within a tab: group rank first, engines before engineless parts,
    /// then thrust, then the part's own footprint and id.
    /// </summary>
    public static int ComparePaletteOrder(PartDef a, PartDef b)
    {
        int rank = GroupRank(a).CompareTo(GroupRank(b));
        if (rank != 0)
        {
            return rank;
        }

        // This only happens within one rank, such as rank 200 or a Structure rank.
        if ((a.Engine is null) != (b.Engine is null))
        {
            // Engines sort ahead of engineless parts, whichever group they share.
            return a.Engine is null ? 1 : -1;
        }

        if (a.Engine is { } && b.Engine is { })
        {
            // Thrust sorts ascending, so weaker engines come first.
            int thrust = a.MaxThrust.CompareTo(b.MaxThrust);
            if (thrust != 0)
            {
                return thrust;
            }
        }

        int width = SortWidth(a).CompareTo(SortWidth(b));
        if (width != 0) return width;
        int height = a.Height.CompareTo(b.Height);
        if (height != 0) return height;
        // The id is the last key, so two different ids never compare equal.
        return string.CompareOrdinal(a.Id, b.Id);
    }

    /// <summary>
    /// A part's placed width for ordering: a half nose cone counts twice its catalog width,
    /// so it sorts with the full-width parts about it.
    /// </summary>
    private static double SortWidth(PartDef def) =>
        IsHalfNoseCone(def) ? def.Width * 2 : def.Width;

    private static bool HasTag(PartDef def, string tag)
    {
        foreach (string value in def.Tags)
        {
            if (value == tag) return true;
        }

        return false;
    }
}
