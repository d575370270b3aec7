using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Switching a wheel to its hub variant and back. A hub shows its suspension compression capped at its travel.</summary>
public static class WheelHubMount
{
    /// <summary>The hub's variant key.</summary>
    public const string VariantKey = "hub";

    /// <summary>Whether this definition can be switched: a wheel with a hub configuration in its family.</summary>
    public static bool Supports(PartDef def)
    {
        // Both the plain wheel and its hub variant pass, so a switch can run either way.
        return def.Wheel != null && (def.VariantKey == null || def.VariantKey == VariantKey) && PartCatalog.TryById(def.Id) is { } family && HubConfiguration(family) != null;
    }

    /// <summary>Whether this definition is a hub.</summary>
    public static bool IsHub(PartDef def)
    {
        return def.Wheel != null && def.VariantKey == VariantKey;
    }

    /// <summary>Travel as drive sees it: compression capped for a hub, which draws its suspension in.</summary>
    /// <param name="compression">Compression in metres.</param>
    public static double VisibleCompression(PartDef def, double compression, double heightScale)
    {
        if (!IsHub(def))
        {
            return compression;
        }

        // Without a set travel the cap falls back to a quarter of the radius: radius 0.4 m at
        // height scale 1 caps the shown compression at 0.1 m.
        double travel = (def.WheelSuspensionTravel > 0 ? def.WheelSuspensionTravel : def.WheelRadius * 0.25) * heightScale;
        return Math.Min(compression, travel);
    }

    /// <summary>A wheel or hub switched in place: footprint scaled, so either size lands on the Radius → Size curve, and orientation held. Null where already that way, the instance is odd, or with no hub to switch to.</summary>
    public static GridPart Switched(GridPart part, bool hub)
    {
        PartDef? def = PartCatalog.Resolve(part);
        if (def == null || !Supports(def) || IsHub(def) == hub)
        {
            // Null also covers asking for the state the part is already in, so callers can treat
            // null as "nothing to do".
            return null;
        }

        PartDef? family = PartCatalog.TryById(def.Id);
        PartDef? target = family != null ? HubConfiguration(family) : null;
        if (target == null)
        {
            return null;
        }

        // The source is the definition the part is now, and the other is the one it becomes.
        PartDef source = hub ? family! : target;
        PartDef other = hub ? target : family!;
        (double width, double height) = TargetSize(part, def, source, other);
        // Preset sizes are cleared so that only the computed footprint is carried.
        var exampled = new GridPart(part) { VariantId = hub ? VariantKey : null, WidthMetres = width, HeightMetres = height, PresetWidthMetres = null, PresetHeightMetres = null };
        PartDef? after = PartCatalog.Resolve(exampled);
        if (after == null)
        {
            return null;
        }

        (double x, double y, double sidewaysMetres, double upMetres) = PartPlacement.RectMetres(def, part);
        (double sidewaysX, double sidewaysY) = (part.Rotation & 3) switch { 1 => (1.0, 0.0), 2 => (0.0, -1.0), 3 => (-1.0, 0.0), _ => (0.0, 1.0) };
        if (part.FreeAngleDeg != 0.0)
        {
            double radians = part.FreeAngleDeg * Math.PI / 180.0;
            double cosine = Math.Cos(radians), sine = Math.Sin(radians);
            (sidewaysX, sidewaysY) = (sidewaysX * cosine + sidewaysY * sine, -sidewaysX * sine + sidewaysY * cosine);
        }

        var (_, oldHeight) = PartOrientation.EffectiveMetres(def, part);
        // Moving the centre by half the height change along the sideways axis keeps the edge on
        // that side where it was: old 1.0 m, new 0.6 m moves it 0.2 m toward that edge.
        double oldOffset = oldHeight * 0.5 - height * 0.5;
        double newCenterX = x + sidewaysMetres * 0.5 + sidewaysX * oldOffset;
        double newCenterY = y + upMetres * 0.5 + sidewaysY * oldOffset;
        var (width2, height2) = PartPlacement.RotatedMetres(after, exampled);
        return PartPlacement.PlacedAt(exampled, after, PartPlacement.Quantize(newCenterX - width2 * 0.5), PartPlacement.Quantize(newCenterY - height2 * 0.5));
    }

    /// <summary>A whole blueprint re-mounted, or null where no instance needs changing.</summary>
    public static GridBlueprint WithHubMount(GridBlueprint blueprint, IReadOnlySet<string> targetIds, bool hub)
    {
        IReadOnlyList<GridPart> parts = blueprint.Parts;
        List<GridPart>? switched = null;
        for (int index = 0; index < parts.Count; index++)
        {
            // The list is copied only at the first change, so order is kept and an untouched
            // blueprint costs no allocation and yields null.
            GridPart changed = targetIds.Contains(parts[index].InstanceId) ? Switched(parts[index], hub) : null;
            if (changed != null && switched == null)
            {
                switched = new List<GridPart>(parts.Count);
                for (int earlier = 0; earlier < index; earlier++)
                {
                    switched.Add(parts[earlier]);
                }
            }

            switched?.Add(changed ?? parts[index]);
        }

        return switched == null ? null : blueprint.With(null, switched);
    }

    /// <summary>Whether an edit leaves a clipped contact that was not there before, between a switched instance and another part.</summary>
    public static bool ClipsSomethingNew(GridBlueprint before, GridBlueprint after, IReadOnlySet<string> switchedIds)
    {
        // Only clipped pairs involving a switched instance count, and ones already clipped before
        // the edit are ignored.
        var previous = ClippedPairs(before, switchedIds);
        foreach (var pair in ClippedPairs(after, switchedIds))
        {
            if (!previous.Contains(pair))
            {
                return true;
            }
        }

        return false;
    }

    private static HashSet<(string Low, string High)> ClippedPairs(GridBlueprint blueprint, IReadOnlySet<string> ids)
    {
        var graph = BlueprintContactGraph.Of(blueprint);
        var pairs = new HashSet<(string Low, string High)>();
        foreach (BlueprintContactGraph.Contact contact in graph.Contacts)
        {
            if (!contact.Clipped)
            {
                continue;
            }

            string first = graph.Parts[contact.A].Part.InstanceId, second = graph.Parts[contact.B].Part.InstanceId;
            if (ids.Contains(first) || ids.Contains(second))
            {
                // Each pair is stored in ordinal order so that A–B and B–A are one contact.
                pairs.Add(string.CompareOrdinal(first, second) < 0 ? (first, second) : (second, first));
            }
        }

        return pairs;
    }

    private static PartDef? HubConfiguration(PartDef family)
    {
        foreach (PartVariant variant in family.Variants)
        {
            if (variant.Key == VariantKey)
            {
                // The first hub key decides, and a hub entry with no wheel data counts as having
                // no hub.
                return variant.Definition is { Wheel: not null } def ? def : null;
            }
        }

        return null;
    }

    private static (double Width, double Height) TargetSize(GridPart part, PartDef def, PartDef source, PartDef target)
    {
        var (diameter, height) = PartOrientation.EffectiveMetres(def, part);
        // When both sides list the same number of sizes, an exact match within 1e-6 m maps by
        // index to the paired size.
        if (source.Sizes.Count == target.Sizes.Count)
        {
            for (int index = 0; index < source.Sizes.Count; index++)
            {
                if (SameSize(source.Sizes[index].Width, diameter) && SameSize(source.Sizes[index].Height, height))
                {
                    return (target.Sizes[index].Width, target.Sizes[index].Height);
                }
            }
        }

        // Footprints carried across the target's Radius → Size curve, scaled by the radius ratio.
        double scale = target.WheelRadius > 0 ? def.WheelRadius / target.WheelRadius : 1.0;
        // Radius 0.3 m onto a 0.6 m target gives scale 0.5, so a 1.2 m target width becomes 0.6 m.
        // A target with no radius keeps scale 1.
        double scaledWidth = target.Width * scale, scaledHeight = target.Height * scale;
        return part.Precise
            ? (PartPlacement.Quantize(scaledWidth), PartPlacement.Quantize(scaledHeight))
            : (WholeCells(scaledWidth), WholeCells(scaledHeight));
    }

    private static double WholeCells(double metres)
    {
        const double cell = 0.2;
        // The size rounds to whole 0.2 m cells, halves away from zero, with at least one cell: 0.5
        // m is 2.5 cells, which becomes 3 cells or 0.6 m. 0.05 m becomes 0.2 m.
        return PartPlacement.Quantize(Math.Max(1.0, Math.Round(metres / cell, MidpointRounding.AwayFromZero)) * cell);
    }

    private static bool SameSize(double a, double b)
    {
        return Math.Abs(a - b) <= 1e-6;
    }
}
