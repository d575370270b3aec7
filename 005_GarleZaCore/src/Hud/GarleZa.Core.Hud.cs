namespace GarleZa.Core.Hud
{
    /// <summary>
    /// One fuel type with at least one tank in it, and the summed mass
    /// across them. Built on its own rather than reusing the per-tank
    /// list because the tank rows are grouped by tag, not by fuel name
    /// -- a vessel can have three separate tanks all carrying kerolox.
    /// </summary>
    public struct ResourceGroupRow
    {
        /// <summary>
        /// Rows are built per fuel type. Tag travels with the row so the HUD can label it without
        /// going back to the per-tank list.
        /// </summary>
        public string Tag;
        public string FuelName;
        /// <summary>
        /// HudFuelTypeFormat.FamilyKerolox, FamilyHypergolic, etc. -- kept
        /// here so the HUD doesn't have to re-derive the same category
        /// mapping per fuel name when it picks a colour and a category
        /// header. Can't point at HudFuelTypeFormat from Core (it's a
        /// WPF/Hex9-layer class), so the values mirror its constants.
        /// </summary>
        public string Family;
        public bool IsSolid;
        public bool IsSealed;
        public bool FeedsEngines;
        /// <summary>
        /// At least 1 for any row, because a fuel with no tank holding it gets no row. Dividing by
        /// TankCount therefore never divides by zero.
        /// </summary>
        public int TankCount;
        /// <summary>
        /// The stage number (1, 2, 3, ...) that drains this fuel, so the
        /// HUD can show stage context alongside the tag instead of making
        /// the player mentally map tags back to the staging screen. 0 if
        /// the fuel isn't part of any stage's sequence (or we couldn't
        /// tell), in which case the HUD shows the tag alone.
        /// </summary>
        public int StageNumber;
        /// <summary>
        /// Summed over every tank of this fuel. Three kerolox tanks holding 300, 200 and 100 kg
        /// give one row with 600 kg, not three rows.
        /// </summary>
        public double AmountKg;
        /// <summary>
        /// Summed across the same tanks as AmountKg, so both figures always describe the same set
        /// of tanks.
        /// </summary>
        public double CapacityKg;
        public double Fraction;
        /// <summary>
        /// kg/s this fuel is currently being consumed at, summed across
        /// every engine it feeds. 0 if nothing is burning it.
        /// </summary>
        public double FlowKgPerSecond;
        /// <summary>
        /// Seconds until this individual fuel runs out, at its current
        /// consumption. 0 (never infinity) if nothing is burning it or
        /// it has none left.
        /// </summary>
        public double SecondsLeft;
    }

    /// <summary>
    /// Which boundary a sphere-of-influence prediction crosses first, from
    /// its start point outward along the prediction.
    /// </summary>
    public enum SoiChangeKind : byte
    {
        /// <summary>No change detected within the prediction's horizon.</summary>
        None,
        /// <summary>The path leaves the primary body's SOI -- the craft climbs out.</summary>
        Exit,
        /// <summary>The path enters a child body's SOI -- the craft is captured by that body.</summary>
        Entry,
    }

    /// <summary>
    /// One stage's line in the delta-v readout. Thrust, Isp, DeltaV and Twr each come with a Vacuum
    /// twin, so the HUD can show both conditions from one row without recomputing.
    /// </summary>
    public struct StageDeltaVRow
    {
        public int Number;
        public bool IsCurrent;
        public bool IsSolid;
        public string Tag;
        public int EngineCount;
        public int TankCount;
        public double FuelKg;
        public double FuelCapacityKg;
        public double StartMassKg;
        public double EndMassKg;
        public double DroppedMassKg;
        public double ThrustNewtons;
        public double ThrustVacuumNewtons;
        public double IspSeconds;
        public double IspVacuumSeconds;
        public double DeltaV;
        public double DeltaVVacuum;
        public double Twr;
        public double TwrVacuum;
        public double BurnSeconds;
    }

    /// <summary>
    /// How the HUD's <see cref="Hud.Hex9Game.TryStartWarpTo"/> would
    /// eventually refuse a given target at the moment the player selects
    /// it, so the Navigation tab can mark a row that can't be warped to
    /// before they even try rather than only finding out from a flash
    /// message after pressing Warp. Read-only preview of the gates
    /// TryStartWarpTo itself enforces.
    /// </summary>
    public enum WarpToRefusal : byte
    {
        /// <summary>No refusal -- this row would warp if selected right now.</summary>
        None,

        /// <summary>No active craft at all -- nothing flying to warp off of.</summary>
        NoCraft,

        /// <summary>
        /// At least one of the craft's engines is producing thrust -- burning
        /// fuel while the rest of the universe coasts ahead between
        /// predictions would make the post-warp glide to the target
        /// disagree with what those predictions showed.
        /// </summary>
        EnginesFiring,

        /// <summary>
        /// Not enough sim-time until the current maneuver node, or until
        /// this target's next encounter, has passed to be worth a warp --
        /// either gate alone is enough to refuse the selected row.
        /// </summary>
        TooSoon,
    }
}
