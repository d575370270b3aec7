using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>A separate body the part releases (a drogue, a towed load), tied back by anchors.</summary>
public sealed class SubBodySpawnSpec
{
    public double BodyMass { get; init; }
    /// <summary>0 lets the spawner derive it.</summary>
    public double BodyMomentOfInertia { get; init; }
    public Vec2D SpawnOffsetPartLocal { get; init; }
    public IReadOnlyList<SubBodyAnchorSpec> Anchors { get; init; } = [];
    public double AngularDamping { get; init; } = 0.95;
    public string TagPrefix { get; init; } = "subbody";
    public double DragArea { get; init; }
    public double DragCoefficient { get; init; }
    public double MinDeploySpeed { get; init; }
    public double MaxDeploySpeed { get; init; } = double.PositiveInfinity;
    public bool RequiresAtmosphere { get; init; }
}

/// <summary>One tether between the part and its sub-body.</summary>
public sealed class SubBodyAnchorSpec
{
    public Vec2D ParentMountPartLocal { get; init; }
    public Vec2D ChildMountSubLocal { get; init; }
    public double MaxLength { get; init; }
}
