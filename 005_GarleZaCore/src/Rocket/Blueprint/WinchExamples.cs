/*
 * Builds two fixed sample blueprints. Tug expands a winch compound, sets its cable length, then
 * appends three more parts; Raft is a single literal part list.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Known-good saved blueprints for the cable machines: small and deterministic.</summary>
public static class WinchExamples
{
    /// <summary>A winch with a probe, a battery and a hook at the end of a twelve-metre cable.</summary>
    public static GridBlueprint Tug()
    {
        var parts = CompoundParts.Instantiate(new GridPart { InstanceId = "winch", CatalogId = "winch_4_4", Rotation = 3, WidthMetres = 0.8, HeightMetres = 0.8 });
        // The cable length is set on a blueprint holding only the instantiated winch parts, and
        // the first of those parts is passed as the one to adjust.
        var blueprint = CompoundParts.WithCableLength(new GridBlueprint { Name = "Winch Tug", Parts = parts }, parts[0], 12.0, 0.2);
        // The new list starts from blueprint.Parts, not the earlier parts variable, so any change
        // WithCableLength made to the parts is kept.
        parts = new List<GridPart>(blueprint.Parts)
        {
            new() { InstanceId = "probe", CatalogId = "command_probe", GridY = 4, WidthMetres = 0.8, HeightMetres = 0.6 },
            new() { InstanceId = "battery", CatalogId = "battery_slim", GridX = -2, GridY = -2, WidthMetres = 1.6, HeightMetres = 0.4 },
            new() { InstanceId = "hook", CatalogId = "grabber_4_4", GridX = 65, Rotation = 1, WidthMetres = 0.8, HeightMetres = 0.8 },
        };
        // With(null, parts) gives the blueprint carrying the extended list.
        return blueprint.With(null, parts);
    }

    /// <summary>A pontoon with flotation blocks riding on it.</summary>
    public static GridBlueprint Raft()
    {
        // Every part is written out directly. The pontoon leaves GridX and GridY unset, and the
        // other three parts are placed by their grid offsets.
        return new GridBlueprint
        {
            Name = "Pontoon Raft",
            Parts = new GridPart[]
            {
                new() { InstanceId = "pontoon", CatalogId = "pontoon", WidthMetres = 8.0, HeightMetres = 1.2 },
                new() { InstanceId = "probe", CatalogId = "command_probe", GridX = 18, GridY = 6, WidthMetres = 0.8, HeightMetres = 0.6 },
                new() { InstanceId = "block-left", CatalogId = "flotation_block", GridX = 10, GridY = 6, WidthMetres = 0.8, HeightMetres = 0.8 },
                new() { InstanceId = "block-right", CatalogId = "flotation_block", GridX = 26, GridY = 6, WidthMetres = 1.6, HeightMetres = 0.8 },
            },
        };
    }
}
