/*
 * Checks and suggests placements for a three-step side-booster tutorial on a grid blueprint: a
 * decoupler beside the core tank, a fuel tank beside that decoupler, then an engine under that
 * tank. Both public entry points map a step id to a kind by its suffix and find the core tank by a
 * fixed instance id. They then walk the chain outward, with each stage searching the blueprint
 * parts for the next piece touching the previous one within a 0.0001-cell tolerance. IsComplete
 * fails at the first missing link, while TrySuggestedPlacement reuses any existing decoupler or
 * tank and otherwise derives their positions on the core's right-hand side.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

public static class SideBoosterTutorialLayout
{
    private const string CoreTankId = "booster_tank";

    private static readonly PartChoice DecouplerChoice = new("decoupler", null, 0.2, 0.8);
    private static readonly PartChoice BoosterTankChoice = new("fuel_tank", null, 1.6, 3.2);
    private static readonly PartChoice BoosterEngineChoice = new("engine_hawk", null, 1.6, 2);

    /// <summary>
    /// Edges in cells taken from a part's true cell span, with X0/Y0 the low corner and X1/Y1 the
    /// high one.
    /// </summary>
    private readonly record struct Bounds(double X0, double Y0, double X1, double Y1)
    {
        public double Width => X1 - X0;
    }

    private enum Kind { None, Decoupler, Tank, Engine }

    public static bool IsPlacementStep(string stepId) => StepKind(stepId) != Kind.None;

    /// <summary>
    /// Every link up to the step's own part must be present, so a tank step also needs the attached
    /// decoupler, and an engine step needs the decoupler and the tank.
    /// </summary>
    public static bool IsComplete(GridBlueprint blueprint, string stepId)
    {
        var kind = StepKind(stepId);
        if (kind == Kind.None || !TryCoreBounds(blueprint, out var core)) return false;
        if (!TryFindDecoupler(blueprint, core, out var decoupler, out var side)) return false;
        if (kind == Kind.Decoupler) return true;
        if (!TryFindBoosterTank(blueprint, decoupler, side, out var tank)) return false;
        return kind == Kind.Tank || HasEngineBelow(blueprint, tank);
    }

    public static bool TrySuggestedPlacement(
        GridBlueprint blueprint,
        string stepId,
        out SideBoosterPlacement placement)
    {
        // Assigned first because the out parameter must hold a value on every early return below.
        placement = default;
        var kind = StepKind(stepId);
        if (kind == Kind.None || !TryCoreBounds(blueprint, out var core)) return false;
        // Each choice is resolved through a throwaway guide part; if any of the three fails to
        // resolve, no suggestion is made.
        var decouplerDef = Definition(DecouplerChoice);
        var tankDef = Definition(BoosterTankChoice);
        var engineDef = Definition(BoosterEngineChoice);
        if (decouplerDef is null || tankDef is null || engineDef is null) return false;

        var decouplerSize = PartOrientation.CellSize(decouplerDef, 0);
        var tankSize = PartOrientation.CellSize(tankDef, 0);
        var engineSize = PartOrientation.CellSize(engineDef, 0);
        // Defaults to the core's right side, with the decoupler's top edge flush with the core's
        // top. An already attached decoupler overrides both the side and the bounds.
        var side = 1;
        var decoupler = new Bounds(
            core.X1,
            core.Y1 - decouplerSize.Height,
            core.X1 + decouplerSize.Width,
            core.Y1);
        if (TryFindDecoupler(blueprint, core, out var existingDecoupler, out var existingSide))
        {
            decoupler = existingDecoupler;
            side = existingSide;
        }

        if (kind == Kind.Decoupler)
        {
            // On the left side, the decoupler's right edge lands on core.X0: with core X0 = 10 and
            // a decoupler 1 cell wide, x = 9. Mirroring follows the side.
            var x = side > 0 ? core.X1 : core.X0 - decouplerSize.Width;
            placement = new SideBoosterPlacement(
                DecouplerChoice,
                Cell(x),
                Cell(core.Y1 - decouplerSize.Height),
                Rotation: 0,
                Mirrored: side < 0);
            return true;
        }

        // The tank shares the decoupler's lower edge (Y0) and sits against its outer edge, away
        // from the core.
        var tank = side > 0
            ? new Bounds(decoupler.X1, decoupler.Y0, decoupler.X1 + tankSize.Width, decoupler.Y0 + tankSize.Height)
            : new Bounds(decoupler.X0 - tankSize.Width, decoupler.Y0, decoupler.X0, decoupler.Y0 + tankSize.Height);
        if (TryFindBoosterTank(blueprint, decoupler, side, out var existingTank))
            tank = existingTank;

        if (kind == Kind.Tank)
        {
            placement = new SideBoosterPlacement(
                BoosterTankChoice,
                Cell(tank.X0),
                Cell(tank.Y0),
                Rotation: 0,
                Mirrored: side < 0);
            return true;
        }

        // Centres the engine under the tank, so a tank 4 cells wide with an engine 2 cells wide
        // gives an offset of 1. The engine's top edge then meets the tank's Y0, which is the
        // condition HasEngineBelow tests.
        var engineX = Cell(tank.X0) + (Cell(tank.Width) - engineSize.Width) / 2;
        var engineY = Cell(tank.Y0) - engineSize.Height;
        placement = new SideBoosterPlacement(
            BoosterEngineChoice,
            engineX,
            engineY,
            Rotation: 0,
            Mirrored: side < 0);
        return true;
    }

    private static bool TryCoreBounds(GridBlueprint blueprint, out Bounds bounds)
    {
        // The core is identified by its instance id, not by catalog type, so a blueprint without
        // that id never completes any step.
        var part = blueprint.ByInstanceId(CoreTankId);
        var def = part is null ? null : PartCatalog.Resolve(part);
        if (def is null) { bounds = default; return false; }
        bounds = BoundsOf(part!, def);
        return true;
    }

    private static bool TryFindDecoupler(
        GridBlueprint blueprint,
        Bounds core,
        out Bounds bounds,
        out int side)
    {
        // The first decoupler in part order that overlaps the core vertically and touches either
        // side wins. The right side is tested before the left for each part.
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null || PartChoice.From(def) != DecouplerChoice) continue;
            var candidate = BoundsOf(part, def);
            if (!OverlapsVertically(candidate, core)) continue;
            if (Meets(candidate.X0, core.X1))
            {
                bounds = candidate; side = 1; return true;
            }
            if (Meets(candidate.X1, core.X0))
            {
                bounds = candidate; side = -1; return true;
            }
        }
        bounds = default;
        side = 0;
        return false;
    }

    private static bool TryFindBoosterTank(
        GridBlueprint blueprint,
        Bounds decoupler,
        int side,
        out Bounds bounds)
    {
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null || PartChoice.From(def) != BoosterTankChoice) continue;
            var candidate = BoundsOf(part, def);
            // Only the decoupler's outer edge counts, chosen by the side on which the decoupler
            // was found.
            var attached = side > 0
                ? Meets(candidate.X0, decoupler.X1)
                : Meets(candidate.X1, decoupler.X0);
            if (attached && OverlapsVertically(candidate, decoupler))
            {
                bounds = candidate;
                return true;
            }
        }
        bounds = default;
        return false;
    }

    private static bool HasEngineBelow(GridBlueprint blueprint, Bounds tank)
    {
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null || PartChoice.From(def) != BoosterEngineChoice) continue;
            var candidate = BoundsOf(part, def);
            // The engine's top must meet the tank's bottom, and their horizontal overlap must
            // exceed the tolerance, so touching only at a corner does not count.
            if (Meets(candidate.Y1, tank.Y0)
                && candidate.X0 < tank.X1 - 0.0001
                && candidate.X1 > tank.X0 + 0.0001)
                return true;
        }
        return false;
    }

    private static Bounds BoundsOf(GridPart part, PartDef def)
    {
        var span = PartPlacement.TrueCellSpan(def, part);
        return new Bounds(span.MinX, span.MinY, span.MaxX, span.MaxY);
    }

    /// <summary>
    /// The tolerance absorbs floating-point error in spans computed from metre sizes.
    /// </summary>
    private static bool Meets(double a, double b) => Math.Abs(a - b) <= 0.0001;

    /// <summary>
    /// Strict overlap, so two parts sharing only a horizontal edge are not treated as side by side.
    /// </summary>
    private static bool OverlapsVertically(Bounds a, Bounds b) =>
        a.Y0 < b.Y1 - 0.0001 && a.Y1 > b.Y0 + 0.0001;

    /// <summary>
    /// Matching is by ordinal suffix only, so any prefix maps to the same kind.
    /// </summary>
    private static Kind StepKind(string stepId)
    {
        if (stepId.EndsWith("_place_decoupler", StringComparison.Ordinal)) return Kind.Decoupler;
        if (stepId.EndsWith("_place_booster_tank", StringComparison.Ordinal)) return Kind.Tank;
        if (stepId.EndsWith("_place_booster_engine", StringComparison.Ordinal)) return Kind.Engine;
        return Kind.None;
    }

    /// <summary>
    /// The small bias makes a value like 2.99999 become 3 rather than 2. Negative values still
    /// floor downward, so -0.5 becomes -1.
    /// </summary>
    private static long Cell(double cells) => (long)Math.Floor(cells + 0.0001);

    private static PartDef? Definition(PartChoice choice) =>
        PartCatalog.Resolve(new GridPart
        {
            InstanceId = "guide",
            CatalogId = choice.CatalogId,
            VariantId = choice.VariantId,
            WidthMetres = choice.Width,
            HeightMetres = choice.Height,
        });
}
