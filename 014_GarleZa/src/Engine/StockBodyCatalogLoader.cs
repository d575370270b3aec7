using System;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Installs the generated stock solar-system catalog outside the editor.
/// A missing catalog file is ignored; malformed generated data is reported
/// as a warning and skipped.
/// </summary>
public static class StockBodyCatalogLoader
{
    private const string CatalogPath = "res://assets/catalogs/stock_bodies.json";

    public static void InstallGenerated()
    {
        // Editor runs never install the generated catalog.
        if (OS.HasFeature("editor"))
        {
            return;
        }

        using FileAccess? file = FileAccess.Open(CatalogPath, FileAccess.ModeFlags.Read);
        if (file is null)
        {
            return;
        }

        try
        {
            // A literal null root reaches the throw, and an array root makes AsObject throw. Both
            // end as a warning in the catch.
            JsonObject root = JsonNode.Parse(file.GetAsText())?.AsObject()
                ?? throw new InvalidOperationException("catalog root is not an object");
            IReadOnlyList<BodyDef> catalog = StockBodyCatalogCodec.FromJson(root, CatalogPath);
            // False means a catalog was installed first, and that one is kept.
            if (!SolarSystem.TryInstallDefaultCatalog(catalog))
            {
                GD.PushWarning(
                    "StockBodyCatalogLoader: stock catalog was already initialized; "
                    + "using the existing baseline");
            }
        }
        catch (Exception e)
        {
            GD.PushWarning(
                $"StockBodyCatalogLoader: invalid generated catalog: {e.Message}");
        }
    }
}
