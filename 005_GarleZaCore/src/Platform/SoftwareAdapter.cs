using System;

namespace GarleZa.Core.Platform;

/// <summary>
/// Software rasterizers are told apart by name. Reported as a CPU, or by name — llvmpipe, lavapipe,
/// softpipe, SwiftShader, the Microsoft display adapter.
/// </summary>
public static class SoftwareAdapter
{
    private static readonly string[] Names =
    {
        "llvmpipe", "lavapipe", "softpipe", "swiftshader", "microsoft basic render driver", "software rasterizer",
    };

    public static bool IsSoftware(string? adapterName, bool reportedAsCpu)
    {
        // A device reported as a CPU counts as software even when its name is null or empty.
        if (reportedAsCpu)
            return true;
        if (string.IsNullOrEmpty(adapterName))
            return false;
        // Substring match ignoring case, so extra text around a listed name still counts.
        foreach (var name in Names)
            if (adapterName.Contains(name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
