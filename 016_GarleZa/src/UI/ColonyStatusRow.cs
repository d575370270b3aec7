using System.Globalization;
using GarleZa.Core.Colony;
namespace GarleZa.UI;
/// <summary>
/// One resource line of the colony status panel: a <see cref="ResourceKind"/>
/// icon beside its budget accounting. Objects produce an EMPTY budget and show
/// only the Mines count; until atmosphere/water/biomass terraforming exists they
/// show 0.
/// 
/// <para>
/// <b>Within-system region (Kind = Minerals only):</b> when the active body is a
/// solid whose parent sun is selected, the system's shared minerals reservoir
/// (<see cref="RegionReserve"/>) is displayed alongside the body's own stockpile.
/// <b>That reservoir is a single pool — it is counted exactly once here; it is
/// NEVER summed/duplicated per mine</b>, so the panel never shows the same few
/// minerals twice. The widget reduces to the plain Mines line whenever
/// <see cref="RegionCap"/> is 0 (the default — body mode and every non-solid
/// body). Ice is
/// intentionally excluded from region mode (region mining does not extract ice
/// — keeping the panel truthful); the per-body atmo/water/biomass tile is not
/// modified.
/// </para>
/// </summary>
public readonly record struct ColonyStatusRow(
    ResourceKind Kind,
    string Budget,
    int Mines,
    string? Note,
    bool Unlimited,
    // Within-system region (Minerals only). All 0 → one truthful Mines line.
    int RegionMines = 0,
    int RegionCap = 0,
    int RegionFullYield = 0,
    int RegionSharedMines = 0)
{
    /// <summary>
    /// Region mode: the good yield outlived the system's minerals and the rate
    /// is now taper-clamped. False outside region mode (cap 0 is never "past").
    /// </summary>
    public bool PastFullYield => RegionCap > 0 && RegionMines > RegionFullYield;
    /// <summary>
    /// Region mode: every good deposit has been mined (count has reached the
    /// upgraded cap). False outside region mode.
    /// </summary>
    public bool AtCap => RegionCap > 0 && RegionMines >= RegionCap;

    /// <summary>
    /// The Mines string the view prints. Outside region mode (<see
    /// cref="RegionCap"/> == 0) this is byte-for-byte the single Mines figure
    /// today, so a non-Minerals/plain row is unchanged. In region mode it is
    /// "n / cap" (the exhibit's "18 / 20") plus the shared-reservoir note.
    /// </summary>
    public string MinesText => RegionCap > 0
        ? BodyResourceSummary.CapText(RegionMines, RegionCap)
          + ProspectText.SharedSuffix(RegionSharedMines)
        : Mines.ToString(CultureInfo.CurrentCulture);
}
