/*
 * Internal status enums, visible only inside this assembly, report results of terrain advance,
 * resync, publish and read steps, including budget and staleness outcomes.
 */
namespace GarleZa.Core.Sim;

internal enum CanonicalBodyAdvanceStatus
{
    Ready,
    Pending,
    BeforeRetention,
}

internal enum EncounterTerrainAdvance
{
    Advanced,
    NeedsBaseline,
    BudgetExceeded,
    StaleRevision,
    StaleSource,
}

internal enum EncounterTerrainResync
{
    Ready,
    BudgetExceeded,
}

internal enum TerrainPublishStatus
{
    Published,
    NoChanges,
    StaleRevision,
    StaleSource,
    BudgetExceeded,
}

internal enum TerrainReadStatus
{
    Ready,
    Current,
    BeforeRetention,
}
