/*
 * Decides whether two grid parts carry the same template settings, and gives a hash that goes with
 * that test. Same compares catalogue identity, configurable settings and styling. None of the
 * names listed in Positional is among the fields it compares. Hash mixes in a subset of the fields
 * that Same compares. Both route tank and battery fills through FillKey, so fills that Same treats
 * as equal feed identical values into the hash.
 */
namespace GarleZa.Core.Sim;
public static class PartTemplateComparer
{
private const double FillGrid = 1e6;

/// <summary>
/// Names of GridPart members that neither Same nor Hash looks at.
/// </summary>
public static readonly string[] Positional =
{
"InstanceId", "GridX", "GridY", "FrameId", "Precise", "OffsetXMetres", "OffsetYMetres",
"Decals", "LockedTankTaper", "OriginXMetres", "OriginYMetres", "Warped", "CompoundRootId"
};
/// <summary>
/// Field-by-field equality that stops at the first mismatch. Most fields use ==. The two fill
/// fractions go through SameFill and corner offsets go through SameList. Opacity matches when
/// either the raw Opacity or the EffectiveOpacity agrees. BalloonFillFraction is compared exactly,
/// not quantised.
/// </summary>
public static bool Same(GarleZa.Core.Rocket.Blueprint.GridPart a,
GarleZa.Core.Rocket.Blueprint.GridPart b)
{
return a.CatalogId == b.CatalogId
&& a.VariantId == b.VariantId
&& SameFill(a.TankFillFraction, b.TankFillFraction)
&& a.Propellant == b.Propellant
&& a.CustomTankFuel == b.CustomTankFuel
&& a.Grain == b.Grain
&& a.RcsDrainEnabled == b.RcsDrainEnabled
&& SameFill(a.BatteryFillFraction, b.BatteryFillFraction)
&& a.BombYieldKilotons == b.BombYieldKilotons
&& a.BombExplodesOnImpact == b.BombExplodesOnImpact
&& a.WeaponDamage == b.WeaponDamage
&& a.WeaponColorRgb == b.WeaponColorRgb
&& a.BallastMassKg == b.BallastMassKg
&& a.BalloonGas == b.BalloonGas
&& a.BalloonFillFraction == b.BalloonFillFraction
&& a.SeparationImpulseScale == b.SeparationImpulseScale
&& a.SleeveTopWidthMeters == b.SleeveTopWidthMeters
&& a.SleeveLengthMeters == b.SleeveLengthMeters
&& a.HotStaging == b.HotStaging
&& a.CrossfeedOpen == b.CrossfeedOpen
&& a.OverlapWeld == b.OverlapWeld
&& a.PriorityCommand == b.PriorityCommand
&& a.WinchCableLimitMetres == b.WinchCableLimitMetres
&& a.WinchGear == b.WinchGear
&& a.WinchPowerScale == b.WinchPowerScale
&& a.PistonTravelMetres == b.PistonTravelMetres
&& a.PistonExtendSpeed == b.PistonExtendSpeed
&& a.PistonRetractSpeed == b.PistonRetractSpeed
&& a.PistonDetach == b.PistonDetach
&& a.PistonHeadReleased == b.PistonHeadReleased
&& a.HingeTurnsToRad == b.HingeTurnsToRad
&& a.HingeCcwLimitRad == b.HingeCcwLimitRad
&& a.HingeCwLimitRad == b.HingeCwLimitRad
&& a.HingeTurnSpeed == b.HingeTurnSpeed
&& a.HingeReturnSpeed == b.HingeReturnSpeed
&& a.HingeFreeSwing == b.HingeFreeSwing
&& a.EngineEnabled == b.EngineEnabled
&& a.GimbalEnabled == b.GimbalEnabled
&& a.GimbalCentreRad == b.GimbalCentreRad
&& a.EngineMultiplier == b.EngineMultiplier
&& a.ParachuteCanopyCount == b.ParachuteCanopyCount
&& a.ParachuteAutoFullDeploy == b.ParachuteAutoFullDeploy
&& a.DeployedAtSpawn == b.DeployedAtSpawn
&& a.CabinLightsOn == b.CabinLightsOn
&& a.BeaconModeCode == b.BeaconModeCode
&& a.BeaconPeriodSeconds == b.BeaconPeriodSeconds
&& a.WheelEnabled == b.WheelEnabled
&& a.GeneratorOff == b.GeneratorOff
&& a.ControlSurfaceEnabled == b.ControlSurfaceEnabled
&& a.WheelSuspensionScale == b.WheelSuspensionScale
&& a.WheelTorqueScale == b.WheelTorqueScale
&& a.WheelStrutLost == b.WheelStrutLost
&& a.ReactionWheelEnabled == b.ReactionWheelEnabled
&& a.RcsEnabledAtSpawn == b.RcsEnabledAtSpawn
&& a.EmergencySolarDeployEnabled == b.EmergencySolarDeployEnabled
&& a.FairingIsCargoBay == b.FairingIsCargoBay
&& a.CargoBayHasSingleDoor == b.CargoBayHasSingleDoor
&& a.CargoBayHasHalfDoor == b.CargoBayHasHalfDoor
&& a.CargoBayHalfDoorFlipped == b.CargoBayHalfDoorFlipped
&& a.CargoBayOpenAtSpawn == b.CargoBayOpenAtSpawn
&& a.FairingWeldsContents == b.FairingWeldsContents
&& a.FairingKeptFaces == b.FairingKeptFaces
&& a.FairingStaysTogether == b.FairingStaysTogether
&& a.FairingSpent == b.FairingSpent
&& SameList(a.CornerOffsetsMetres, b.CornerOffsetsMetres)
&& a.TaperDisabled == b.TaperDisabled
&& a.DetachedFairingTaper == b.DetachedFairingTaper
&& a.ColliderDisabled == b.ColliderDisabled
&& a.DisconnectedFaces == b.DisconnectedFaces
&& a.Unbreakable == b.Unbreakable
&& a.CollisionGroups == b.CollisionGroups
&& a.Layer == b.Layer
&& a.AboveFairings == b.AboveFairings
&& a.CrewCount == b.CrewCount
&& a.CrewSpeciesCodes == b.CrewSpeciesCodes
&& a.CrewNames == b.CrewNames
&& a.MissionRole == b.MissionRole
&& a.SkinId == b.SkinId
&& a.BaseStyleId == b.BaseStyleId
&& a.MarkingStyleId == b.MarkingStyleId
&& a.SurfaceStyleId == b.SurfaceStyleId
&& a.Rotation == b.Rotation
&& a.Mirrored == b.Mirrored
&& a.WidthMetres == b.WidthMetres
&& a.HeightMetres == b.HeightMetres
&& a.PresetWidthMetres == b.PresetWidthMetres
&& a.PresetHeightMetres == b.PresetHeightMetres
&& a.FreeAngleDeg == b.FreeAngleDeg
&& a.TintRgb == b.TintRgb
&& (a.Opacity == b.Opacity || a.EffectiveOpacity == b.EffectiveOpacity)
&& a.MadeOnBodyId == b.MadeOnBodyId
&& a.MadeOf == b.MadeOf;
}
/// <summary>
/// Built on System.HashCode, whose results differ between processes, so the value is only good in
/// memory. Only some compared fields are mixed in, so parts that differ only in an unhashed field
/// collide and are then told apart by Same.
/// </summary>
public static int Hash(GarleZa.Core.Rocket.Blueprint.GridPart p)
{
var h = new HashCode();
h.Add(p.CatalogId);
h.Add(p.VariantId);
h.Add(p.WidthMetres);
h.Add(p.HeightMetres);
// FillKey is used rather than the raw double, so fills that Same accepts as equal give the same
// hash input. For example, 0.3 and 0.30000000000000004 both become 300000.
h.Add(FillKey(p.TankFillFraction));
h.Add(FillKey(p.BatteryFillFraction));
h.Add(p.Rotation);
h.Add(p.Mirrored);
h.Add(p.FreeAngleDeg);
h.Add(p.SkinId);
h.Add(p.TintRgb);
h.Add(p.EffectiveOpacity);
h.Add(p.BaseStyleId);
h.Add(p.MarkingStyleId);
h.Add(p.SurfaceStyleId);
h.Add(p.EngineEnabled);
h.Add(p.DeployedAtSpawn);
h.Add(p.Propellant);
h.Add(p.CustomTankFuel);
h.Add(p.EngineMultiplier);
h.Add(p.Layer);
h.Add(p.CollisionGroups);
h.Add(p.MadeOnBodyId);
h.Add(p.MadeOf);
return h.ToHashCode();
}
/// <summary>
/// Scales a fraction by FillGrid and rounds it to the nearest integer. For example, 0.5000004 maps
/// to 500000 and matches 0.5, while 0.5000006 maps to 500001 and does not.
/// </summary>
private static long FillKey(double fill) => (long)System.Math.Round(fill * FillGrid);

private static bool SameFill(double a, double b) => FillKey(a) == FillKey(b);
/// <summary>
/// Exact element-wise comparison of two offset lists. The same reference, including both being
/// null, counts as equal. A single null or a length mismatch does not. Two empty lists are equal.
/// </summary>
private static bool SameList(System.Collections.Generic.IReadOnlyList<double> a,
System.Collections.Generic.IReadOnlyList<double> b)
{
if (ReferenceEquals(a, b)) return true;
if (a == null || b == null || a.Count != b.Count) return false;
for (int k = 0; k < a.Count; k++)
if (a[k] != b[k]) return false;
return true;
}
}
