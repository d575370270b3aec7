using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Every paint input a blueprint part carries, in one value the seams pass by reflex. The body paint and its
/// three half-previews take the same knobs: without one struct every new input becomes ten copied parameter lists.
/// Immutable; <see cref="AtRest"/> reads the record's own settled paint.
/// </summary>
public readonly record struct BlueprintPartPaint(
    string SkinId = null,
    int? TintRgb = null,
    string MarkingStyleId = null,
    string SurfaceStyleId = null,
    string BaseStyleId = null,
    double DeployFraction = 0,
    double CabinLitFraction = 0,
    bool HideFairingCentreSeam = false,
    bool SolidGrain = false,
    double PistonTravelMetres = 0,
    bool SeatOccupied = false,
    bool Mirrored = false,
    bool SeatAlien = false,
    double GimbalAngleRad = 0)
{
    /// <summary>
    /// The at-rest paint the record itself settled — a body and its editing mirrors. Method-dressed decisions (a
    /// tank's collapsed bubble, a sealed cabin's window, the zero-headroom headline) stay in the callers: they are
    /// decisions, not inputs.
    /// </summary>
    public static BlueprintPartPaint AtRest(GridPart part, PartDef def) => new(
        SkinId: part.SkinId,
        TintRgb: part.TintRgb,
        MarkingStyleId: part.MarkingStyleId,
        SurfaceStyleId: part.SurfaceStyleId,
        BaseStyleId: part.BaseStyleId,
        DeployFraction: part.DeployedAtSpawn ? 1 : 0,
        CabinLitFraction: part.CabinLightsOn ? 1 : 0,
        HideFairingCentreSeam: FairingHalves.HidesCentreSeam(part),
        SolidGrain: SolidPropellant.IsSolidLoaded(part, def),
        PistonTravelMetres: def.Piston != null ? PistonTravel.TravelLength(def, part) : 0,
        SeatOccupied: def.Crew is { OpenSeat: true } && CrewSeats.EffectiveLaunchCount(def, part) > 0,
        Mirrored: part.Mirrored,
        SeatAlien: CrewSpecies.ForSeat(part.CrewSpeciesCodes, 0) == "alien",
        GimbalAngleRad: EngineGimbal.CentreRad(part, def));
}
