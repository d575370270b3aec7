namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Per-part docking tuning. Carried inside GridPart.Override.CustomFields["docking.spec"]. Every field is
/// nullable so a part author only specifies the tunings that differ from the defaults; the BehaviorHost owns
/// the actual defaults and consumption.
/// </summary>
public sealed record DockingSpec
{
    /// <summary>Max relative approach speed the captured part can arrive at without the
    /// two halves violently colliding.</summary>
    public double? ClosingSpeedMaxMetresPerSec { get; init; }

    /// <summary>Max angular offset between the two parts' orientations for a latch. Above
    /// this, capture is skipped.</summary>
    public double? AlignmentToleranceRad { get; init; }

    /// <summary>Max centre-to-centre distance for a latch attempt to engage.</summary>
    public double? AcquireRangeMetres { get; init; }

    /// <summary>Repo-relative path to a mated-texture variant of the docking part, so the renderer can swap to it
    /// on attach. A part without it still works (the swap is a no-op).</summary>
    public string? MatedTexture { get; init; }
}
