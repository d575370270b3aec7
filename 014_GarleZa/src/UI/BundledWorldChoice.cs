using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// The one place that knows the default server world is the N-body mod and that its
/// solar system scale is 1.0.
/// </summary>
internal static class BundledWorldChoice
{
    public const string ModId = "spacegame.fun-nbody";

    public const double SolarSystemScale = 1.0;
    private static readonly object PrefetchLock = new();
    /// <summary>
    /// Guarded by PrefetchLock. The latest Prefetch call replaces any earlier task.
    /// </summary>
    private static Task<IReadOnlyList<WorldModReference>> _prefetch;

    public static bool IsInstalled()
    {
        try
        {
            return new ModStore(folderName: "mods").IsInstalled(ModId);
        }
        catch (System.Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Read and permission failures count as not installed. Other exceptions propagate.
            return false;
        }
    }

    /// <summary>
    /// Reads the N-body mod's world content on a worker thread, so Select can use the
    /// result instead of doing the file work itself.
    /// </summary>
    public static void Prefetch()
    {
        Task<IReadOnlyList<WorldModReference>> task = Task.Run(Capture);
        lock (PrefetchLock)
        {
            _prefetch = task;
        }
    }

    private static IReadOnlyList<WorldModReference> Capture()
    {
        try
        {
            return WorldContent.Capture([ModId]).Mods;
        }
        catch (System.Exception error) when (error is InvalidDataException or IOException)
        {
            // Null means the content could not be read, and Select falls back.
            return null;
        }
    }

    public static bool IsSelected(IReadOnlyList<WorldModReference> mods) =>
        mods.Any(mod => mod.Id == ModId);

    /// <summary>The default N-body world, or the current selection when it cannot be read.</summary>
    public static IReadOnlyList<WorldModReference> Select(IReadOnlyList<WorldModReference> current)
    {
        Task<IReadOnlyList<WorldModReference>> prefetch;
        lock (PrefetchLock)
        {
            prefetch = _prefetch;
        }

        // Waits for any prefetch to finish. A missing or null prefetch result falls back to a
        // fresh capture, then to the current selection.
        return prefetch?.GetAwaiter().GetResult() ?? Capture() ?? current;
    }

    /// <summary>The current selection without the N-body world.</summary>
    public static IReadOnlyList<WorldModReference> Deselect(IReadOnlyList<WorldModReference> current) =>
        current.Where(mod => mod.Id != ModId).ToList();

    /// <summary>The N-body world the selection holds, or null when it holds none (the plain solar
    /// system).</summary>
    public static BundledWorld SelectedWorld(IReadOnlyList<WorldModReference> mods)
    {
        if (!IsSelected(mods)) return null;
        ApplyReport catalog = WorldContent.Resolve(mods).Catalog;
        // The host is the body the others orbit: the one without a parent.
        BodyDef host = catalog.Bodies.FirstOrDefault(body => body.ParentId == null)
            ?? catalog.Bodies.FirstOrDefault(body => body.Id == catalog.HomeBodyId);
        return new BundledWorld(catalog.Bodies, host?.Name ?? catalog.HomeBodyId,
            Core.Bodies.SolarSystemScale.FromLengthFactor(SolarSystemScale));
    }
}

/// <summary>The bundled N-body world as the new-save form describes it.</summary>
internal sealed record BundledWorld(IReadOnlyList<BodyDef> Bodies, string HostDisplayName, Core.Bodies.SolarSystemScale Scale);
