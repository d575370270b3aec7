using System;
using System.Collections.Generic;
using GarleZa.Core.Assets;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Subdirectory listing in ordinal order (see <see cref="OrdinalListing"/>).
/// </summary>
internal static class GodotDirListing
{
    /// <summary>Ordinally sorted subdirectory names of <paramref name="dir"/>.</summary>
    public static string[] SubdirectoryNames(DirAccess dir)
    {
        var names = new List<string>();
        // Keeps the "." and ".." entries out of the names.
        dir.IncludeNavigational = false;
        dir.ListDirBegin();
        while (true)
        {
            string entry = dir.GetNext();
            if (string.IsNullOrEmpty(entry)) break;
            if (dir.CurrentIsDir()) names.Add(entry);
        }
        dir.ListDirEnd();
        // Sorting makes the order independent of the order the file system returns entries in.
        return OrdinalListing.Sort(names);
    }
}
