using GarleZa.Core.Rocket.Assemblies;

namespace GarleZa.Core.Rocket.Blueprint;

public sealed partial class BlueprintRestPlacement
{
    /// <summary>The blueprint's segments at rest (every joint at 0) placed in craft space, or null for a
    /// blueprint with no segments.</summary>
    private static BlueprintRestPlacement? Compute(GridBlueprint blueprint)
    {
        var assembly = AssemblyCompiler.Compile(blueprint);
        if (assembly.Segments.Count == 0)
            return null;
        var toCraft = InBodyFrame(assembly, AssemblyPose.SharedRestTransforms(assembly), GridBlueprintPhysics.Of(blueprint));
        return new BlueprintRestPlacement(assembly, toCraft);
    }
}
