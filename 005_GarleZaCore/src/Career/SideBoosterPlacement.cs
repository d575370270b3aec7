using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>A side booster's catalog part and grid placement.</summary>
public readonly record struct SideBoosterPlacement(PartChoice Choice, long GridX, long GridY, int Rotation, bool Mirrored)
{
    /// <summary>The catalog identity of the booster.</summary>
    public string CatalogId => Choice.CatalogId;
}
