/*
 * Defines the simulation's event vocabulary. An empty abstract SimEvent base has sealed
 * subclasses, each describing one occurrence through init-only properties. A separate
 * SignalLossCause hierarchy records why a vessel went silent, and SignalLossText turns a cause
 * into a localized sentence. Producers build events with object initializers, which must set every
 * required member; optional members keep their type defaults. Every event implementing
 * IActiveVesselScopedEvent carries WasActive. Every event implementing IVesselOriginShiftEvent
 * carries an OriginShift vector and exposes a VesselId for the interface.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System;
using System.Collections.Generic;


namespace GarleZa.Core.Sim
{
    /// <summary>Player-facing text for signal-loss causes.</summary>
    public static class SignalLossText
    {
        /// <summary>Localized fallback label.</summary>
        public static string Unknown => Loc.T("vessel destroyed");

        /// <summary>Localized past-tense reason a vessel was lost.</summary>
        public static string Describe(SignalLossCause cause) => cause switch
        {
            OverheatInAtmosphere o => Loc.F("burned up in {0}'s atmosphere", Loc.T(o.BodyName)),
            ImpactWithBody o => Loc.F("impact with {0}", Loc.T(o.BodyName)),
            ImpactWithVessel o => Loc.F("collision with {0}", o.OtherVesselName),
            CrossedEventHorizon o => Loc.F("fell past the event horizon of {0}", Loc.T(o.BodyName)),
            TornApartByTides o => Loc.F("torn apart by the tides of {0}", Loc.T(o.BodyName)),
            BurnedByStarHeat o => Loc.F("burned by the heat of {0}", Loc.T(o.BodyName)),
            BurnedByStellarBeam o => Loc.F("burned by the beams of {0}", Loc.T(o.BodyName)),
            FlightTerminated => Loc.T("flight termination system activated"),
            EngineFailedInAir o => Loc.F("{0} exploded in {1}'s air", Loc.T(o.EngineName), Loc.T(o.BodyName)),
            SailTornByAir o => Loc.F("solar sail torn apart by {0}'s air", Loc.T(o.BodyName)),
            ShotDown o => Loc.F("shot down by {0}", o.AttackerName),
            AstronautDied o => Loc.F("astronaut down: {0}", Loc.T(o.Reason)),
            CrewLost o => Loc.F("crew lost: {0}", Loc.T(o.Reason)),
            _ => Unknown,
        };
    }

    /// <summary>
    /// The base has no members, so code holding a SimEvent must test for the concrete subclass
    /// before it can read any data.
    /// </summary>
    public abstract class SimEvent
    {
    }

    /// <summary>A vessel broke apart into fragments.</summary>
    public sealed class VesselShatteredEvent : SimEvent, IActiveVesselScopedEvent
    {
        /// <summary>
        /// Only the first four members are required. Every later member falls back to 0, false or
        /// null when an initializer omits it.
        /// </summary>
        public required string OriginVesselId { get; init; }
        /// <summary>
        /// The property cannot be reassigned after creation, but the List it holds can still have
        /// items added or removed.
        /// </summary>
        public required List<string> FragmentIds { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required bool WasActive { get; init; }
        public VesselExplosionSoundKind ExplosionSound { get; init; }
        public double ExplodingFuelMassKg { get; init; }
        public double ImpactSpeed { get; init; }
        public Vec2D ImpactVelocity { get; init; }
        public double SpanMetres { get; init; }
        /// <summary>
        /// Nullable, so an absent normal stays distinct from a zero vector.
        /// </summary>
        public Vec2D? SurfaceNormal { get; init; }
        public bool PinExplosionToWorldPosition { get; init; }
        /// <summary>
        /// Optional here, unlike the required BodyId on the contact and overheat events.
        /// </summary>
        public string? BodyId { get; init; }
        public int ShatteredPartCount { get; init; }
        public bool Replicated { get; init; }
    }

    /// <summary>Parts of a vessel were crushed.</summary>
    public sealed class PartsCrushedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string VesselId { get; init; }
        public string? BodyId { get; init; }
        public required List<string> CrushedPartIds { get; init; }
        public int ReportedPartCount { get; init; }
        /// <summary>
        /// Returns the larger of the listed ids and the separately reported count. With 3 ids and
        /// ReportedPartCount 5 it gives 5; with ReportedPartCount left at 0 it equals the list
        /// length.
        /// </summary>
        public int PartCount => Math.Max(CrushedPartIds.Count, ReportedPartCount);
        public required Vec2D WorldPosition { get; init; }
        /// <summary>
        /// The interface's VesselId is satisfied implicitly here by the public VesselId property
        /// above.
        /// </summary>
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }
        public VesselExplosionSoundKind ExplosionSound { get; init; }
        public double ExplodingFuelMassKg { get; init; }
        public double ImpactSpeed { get; init; }
        public Vec2D ImpactVelocity { get; init; }
        public double SpanMetres { get; init; }
        public Vec2D? SurfaceNormal { get; init; }
        /// <summary>
        /// Optional flag that stays false unless the producer sets it.
        /// </summary>
        public bool Blast { get; init; }
        public bool Replicated { get; init; }
    }

    public sealed class PartDestroyedByOverheatEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
        /// <summary>
        /// Required and non-nullable, unlike the optional BodyId on the crushed and shattered
        /// events.
        /// </summary>
        public required string BodyId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }
    }

    public sealed class MetalContactEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        /// <summary>
        /// Optional; it stays null unless the producer names a second vessel.
        /// </summary>
        public string? OtherVesselId { get; init; }
        public required string BodyId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required bool InVacuum { get; init; }
        public required bool WasActive { get; init; }
        public required double ImpactSpeed { get; init; }
    }

    /// <summary>
    /// A leaner counterpart to the contact events: it has no position, body or WasActive, and
    /// implements neither scoping interface.
    /// </summary>
    public sealed class VesselCollisionEvent : SimEvent
    {
        public required string VesselId { get; init; }
        public string? OtherVesselId { get; init; }
        public required double ImpactSpeed { get; init; }
    }

    /// <summary>A physical astronaut scraped across hull or terrain.</summary>
    public sealed class AstronautContactEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string AstronautVesselId { get; init; }
        public string? OtherVesselId { get; init; }
        public required string BodyId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required bool InVacuum { get; init; }
        public required bool WasActive { get; init; }
        public required double ImpactSpeed { get; init; }
        /// <summary>
        /// Required here, whereas the shattered and crushed events leave their sound kind optional.
        /// </summary>
        public required AstronautContactSoundKind Sound { get; init; }
    }

    public sealed class StageSeparatedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public string SeparatorCatalogId { get; init; } = "";
        public required string SeparatorInstanceId { get; init; }
        public bool IsRadialSeparator { get; init; }
        /// <summary>
        /// The list can be changed after creation even though the property cannot be reassigned.
        /// </summary>
        public required List<string> DroppedVesselIds { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// This explicit implementation routes the interface's VesselId to OriginVesselId. Code
        /// reading through IVesselOriginShiftEvent sees the originating vessel, while the class
        /// itself exposes no public VesselId.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>A separator was refused firing.</summary>
    public sealed class SeparatorFireBlockedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string SeparatorInstanceId { get; init; }
        /// <summary>
        /// Required. The bridge and shell members below are optional and stay null or false unless
        /// filled.
        /// </summary>
        public required SeparatorFireBlockedReason Reason { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>
        /// Ids and names come in near and far pairs, and each member can be absent on its own.
        /// </summary>
        public string? BridgeNearPartId { get; init; }
        public string? BridgeFarPartId { get; init; }
        public string? BridgeNearPartName { get; init; }
        public string? BridgeFarPartName { get; init; }
        public string? ShellPartId { get; init; }
        public string? ShellPartName { get; init; }
        public bool ShellIsCargoBay { get; init; }
    }

    /// <summary>The launch escape tower fired.</summary>
    public sealed class LaunchEscapeActivatedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public required string TowerInstanceId { get; init; }
        public required List<string> DroppedVesselIds { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// The interface's VesselId maps to OriginVesselId, as it does on the other origin-named
        /// events.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>The launch escape tower was jettisoned as debris.</summary>
    public sealed class LaunchEscapeJettisonedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public required string TowerInstanceId { get; init; }
        /// <summary>
        /// Holds a single debris id, where the activation and separation events carry a list of
        /// dropped vessels.
        /// </summary>
        public required string DebrisVesselId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>A fairing split away into debris.</summary>
    public sealed class FairingJettisonedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public required string FairingInstanceId { get; init; }
        public required List<string> DebrisVesselIds { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        /// <summary>
        /// Not required, unlike WasActive on its sibling events, so it reads false whenever an
        /// initializer omits it.
        /// </summary>
        public bool WasActive { get; init; }

        /// <summary>
        /// The interface's VesselId resolves to the fairing's originating vessel.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>A deployable part extended or retracted</summary>
    public sealed class DeployableToggledEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
        public required string PartCatalogId { get; init; }
        /// <summary>True when the part is now deploying (or deployed).</summary>
        public required bool Deploying { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>A cargo bay released its payload.</summary>
    public sealed class CargoReleasedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string OriginVesselId { get; init; }
        /// <summary>
        /// This event carries no OriginShift and does not implement IVesselOriginShiftEvent, unlike
        /// CargoCapturedEvent.
        /// </summary>
        public required string PayloadVesselId { get; init; }
        public required string ProbeInstanceId { get; init; }
        public required string FairingInstanceId { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>Cargo bay doors opened or closed.</summary>
    public sealed class CargoBayToggledEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string OriginVesselId { get; init; }
        public required string FairingInstanceId { get; init; }
        public required bool Opening { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>Closing a cargo bay was refused because another vessel was in the way.</summary>
    public sealed class CargoBayCloseBlockedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string OriginVesselId { get; init; }
        public required string BlockingVesselId { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>Cargo was captured by a vessel.</summary>
    public sealed class CargoCapturedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        /// <summary>Name of the captured vessel.</summary>
        public required string CapturedVesselName { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// The interface's VesselId resolves to the capturing vessel.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>A load hoisted by a winch latched onto a vessel</summary>
    public sealed class WinchLoadSeatedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public required string LoadName { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// The interface's VesselId maps to OriginVesselId, not to the load.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>A winch hoist unlatched from a seated load</summary>
    public sealed class WinchLoadReleasedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string OriginVesselId { get; init; }
        public required string FreedVesselId { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// The interface's VesselId resolves to the winch's vessel, not FreedVesselId.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => OriginVesselId;
    }

    /// <summary>An impact-fused bomb requests detonation.</summary>
    public sealed class BombImpactDetonationRequestedEvent : SimEvent
    {
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
        /// <summary>
        /// Carries the CelestialBody object itself rather than a body id string.
        /// </summary>
        public required CelestialBody PrimaryBody { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required double YieldKilotons { get; init; }
        /// <summary>A conventional blast.</summary>
        public bool Conventional { get; init; }
        /// <summary>
        /// Internal, so code outside the declaring assembly can neither set nor read it.
        /// </summary>
        internal bool InterstellarLocalFrame { get; init; }
        /// <summary>
        /// A plain writable field, unlike the init-only members, so code in the same assembly can
        /// flip it after the event exists. It starts false.
        /// </summary>
        internal bool Consumed;
    }

    /// <summary>A bomb detonated.</summary>
    public sealed class BombDetonatedEvent : SimEvent
    {
        public required CelestialBody PrimaryBody { get; init; }
        public required Vec2D Position { get; init; }
        public required double SimTime { get; init; }
        public required double YieldKilotons { get; init; }
        /// <summary>
        /// Required along with yield, so consumers receive both values rather than deriving one
        /// from the other.
        /// </summary>
        public required double BlastRadiusMetres { get; init; }
        /// <summary>A conventional blast.</summary>
        public bool Conventional { get; init; }
        public required bool Atmospheric { get; init; }
        public required bool GroundBurst { get; init; }
        public required string OriginVesselId { get; init; }
        /// <summary>
        /// Optional; stays null unless the producer names a carrier separate from OriginVesselId.
        /// </summary>
        public string? CarrierVesselId { get; init; }
    }

    /// <summary>A Flight Termination System command.</summary>
    public sealed class FlightTerminationRequestedEvent : SimEvent
    {
        /// <summary>
        /// A request only, so it has no WasActive or position and implements neither scoping
        /// interface. FlightTerminationActivatedEvent is the matching outcome event.
        /// </summary>
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
    }

    /// <summary>The Flight Termination System fired.</summary>
    public sealed class FlightTerminationActivatedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string OriginVesselId { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>A parachute deployed.</summary>
    public sealed class ParachuteDeployedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
        public required string BodyId { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>The airspeed at deploy.</summary>
        public double SpeedMps { get; init; }
        /// <summary>True for a full deploy.</summary>
        public bool FullDeploy { get; init; }
        /// <summary>True when deployed at low clearance.</summary>
        public bool LowClearance { get; init; }
        /// <summary>True for an automatic full deploy.</summary>
        public bool AutoFullDeploy { get; init; }
    }

    /// <summary>A parachute was cut.</summary>
    public sealed class ParachuteCutEvent : SimEvent
    {
        public required string VesselId { get; init; }
        /// <summary>
        /// Carries only the ids and implements neither scoping interface.
        /// </summary>
        public required string PartInstanceId { get; init; }
    }

    /// <summary>A parachute refused deployment.</summary>
    public sealed class ParachuteDeployRefusedEvent : SimEvent
    {
        public required string VesselId { get; init; }
        public required string PartInstanceId { get; init; }
        /// <summary>
        /// Required. The Limit member below defaults to 0 when the producer leaves it unset.
        /// </summary>
        public required ParachuteDeployResult Reason { get; init; }
        /// <summary>The blocking limit for the refusal.</summary>
        public double Limit { get; init; }
    }

    /// <summary>A vessel entered a body's atmosphere.</summary>
    public sealed class AtmosphereEnteredEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string BodyId { get; init; }
        /// <summary>
        /// Carries the body's display name next to its id, so consumers need no lookup to show it.
        /// </summary>
        public required string BodyName { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>Two vessels docked</summary>
    public sealed class DockedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
    {
        public required string HostVesselId { get; init; }
        public required string GuestVesselId { get; init; }
        public required string HostPortInstanceId { get; init; }
        public required string GuestPortInstanceId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>True when the active vessel was the guest.</summary>
        public bool ActiveWasGuest { get; init; }
        /// <summary>
        /// The flag and every member below are optional. The nullable collections stay null unless
        /// supplied, so readers must check them before use.
        /// </summary>
        public bool JoinedDistinctLaunches { get; init; }
        public IReadOnlyDictionary<string, string>? GuestPartIdMap { get; init; }
        /// <summary>
        /// Host and guest values come in pairs, so each guest member has a host counterpart.
        /// </summary>
        public double HostMassKg { get; init; }
        public double GuestMassKg { get; init; }
        public IReadOnlyList<string>? HostLaunchLineageIds { get; init; }
        public IReadOnlyList<string>? GuestLaunchLineageIds { get; init; }
        public string? HostLeaseOwnerId { get; init; }
        public string? GuestLeaseOwnerId { get; init; }
        public IReadOnlyList<string>? HostUnlockedBy { get; init; }
        public IReadOnlyList<string>? GuestUnlockedBy { get; init; }
        /// <summary>
        /// The interface's VesselId maps to the host vessel, whichever side was active.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => HostVesselId;
    }

    /// <summary>Two docked vessels separated via their ports.</summary>
    public sealed class UndockedEvent : SimEvent, IVesselOriginShiftEvent
    {
        public required string SourceVesselId { get; init; }
        public required string FreedVesselId { get; init; }
        public required string PortInstanceId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required Vec2D OriginShift { get; init; }

        /// <summary>
        /// The interface's VesselId maps to the vessel the port was undocked from. This event
        /// carries no WasActive.
        /// </summary>
        string IVesselOriginShiftEvent.VesselId => SourceVesselId;
    }

    /// <summary>An undock was refused.</summary>
    public sealed class UndockBlockedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string PortInstanceId { get; init; }
        public required bool WasActive { get; init; }

        /// <summary>
        /// Optional near and far part details, as on SeparatorFireBlockedEvent; each stays null
        /// unless set.
        /// </summary>
        public string? BridgeNearPartId { get; init; }
        public string? BridgeFarPartId { get; init; }
        public string? BridgeNearPartName { get; init; }
        public string? BridgeFarPartName { get; init; }
    }

    /// <summary>A vessel's drawn part geometry changed.</summary>
    public sealed class DrawnShapeChangedEvent : SimEvent, IVesselOriginShiftEvent
    {
        public required string VesselId { get; init; }
        /// <summary>
        /// The origin shift is required even though no other data comes with it.
        /// </summary>
        public required Vec2D OriginShift { get; init; }
    }

    /// <summary>A vessel splashed down.</summary>
    public sealed class SplashdownEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string BodyId { get; init; }
        public required Vec2D WorldPosition { get; init; }
        public required bool WasActive { get; init; }
    }

    /// <summary>A mission was completed.</summary>
    public sealed class MissionCompletedEvent : SimEvent
    {
        public required string MissionId { get; init; }
        public required string Title { get; init; }
        /// <summary>
        /// Defaults to 0 when an initializer omits it.
        /// </summary>
        public int ResearchAwarded { get; init; }
        /// <summary>Parts newly granted by this completion.</summary>
        public IReadOnlyList<string> NewlyGrantedPartIds { get; init; } = Array.Empty<string>();
    }

    public sealed class MissionFailedEvent : SimEvent
    {
        /// <summary>
        /// Carries only the id and title, with no research or part grants.
        /// </summary>
        public required string MissionId { get; init; }
        public required string Title { get; init; }
    }

    public sealed class MissionBonusCompletedEvent : SimEvent
    {
        public required string MissionId { get; init; }
        public required string MissionTitle { get; init; }
        public required string BonusLabel { get; init; }
        /// <summary>
        /// Defaults to 0 when an initializer omits it.
        /// </summary>
        public int ResearchAwarded { get; init; }
    }

    public sealed class PartsUnlockedEvent : SimEvent
    {
        /// <summary>
        /// Required and read-only through this interface. Whether the underlying collection can
        /// change depends on what the producer passes in.
        /// </summary>
        public required IReadOnlyList<string> PartIds { get; init; }
    }

    /// <summary>A flight milestone worth a HUD toast.</summary>
    public sealed class FlightMilestoneEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string Text { get; init; }
        public required FlightLogCategory Category { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>
        /// Optional flag that stays false unless the producer marks the milestone as a landing.
        /// </summary>
        public bool IsLanding { get; init; }
    }

    /// <summary>
    /// Has no members and is used only through its subclasses. SignalLossText.Describe matches each
    /// shown subclass by type and passes body names, engine names and reasons through Loc.T. Vessel
    /// and attacker names are inserted as given. A null cause, or any subclass without a switch
    /// arm, falls to the discard arm and yields Unknown, so a new cause needs its own arm there to
    /// get specific text.
    /// </summary>
    public abstract class SignalLossCause
    {
    }

    public sealed class OverheatInAtmosphere : SignalLossCause
    {
        /// <summary>
        /// Holds the name untranslated; Describe translates it when building text.
        /// </summary>
        public required string BodyName { get; init; }
    }

    public sealed class ImpactWithBody : SignalLossCause
    {
        public required string BodyName { get; init; }
    }

    public sealed class CrossedEventHorizon : SignalLossCause
    {
        public required string BodyName { get; init; }
    }

    public sealed class TornApartByTides : SignalLossCause
    {
        public required string BodyName { get; init; }
    }

    public sealed class BurnedByStellarBeam : SignalLossCause
    {
        public required string BodyName { get; init; }
    }

    public sealed class BurnedByStarHeat : SignalLossCause
    {
        public required string BodyName { get; init; }
    }

    public sealed class ImpactWithVessel : SignalLossCause
    {
        /// <summary>
        /// Inserted into the sentence as given, without Loc.T.
        /// </summary>
        public required string OtherVesselName { get; init; }
    }

    public sealed class AstronautDied : SignalLossCause
    {
        /// <summary>
        /// Describe passes this through Loc.T, just as it does body names.
        /// </summary>
        public required string Reason { get; init; }
    }

    public sealed class CrewLost : SignalLossCause
    {
        public required string Reason { get; init; }
    }

    /// <summary>The vessel was shot down.</summary>
    public sealed class ShotDown : SignalLossCause
    {
        /// <summary>
        /// Inserted into the text untranslated.
        /// </summary>
        public required string AttackerName { get; init; }
    }

    /// <summary>The player fired the vessel's Flight Termination System.</summary>
    public sealed class FlightTerminated : SignalLossCause
    {
    }

    /// <summary>An engine exploded in a body's atmosphere.</summary>
    public sealed class EngineFailedInAir : SignalLossCause
    {
        /// <summary>
        /// Describe passes both names through Loc.T.
        /// </summary>
        public required string EngineName { get; init; }
        public required string BodyName { get; init; }
    }

    /// <summary>A solar sail shredded in a body's atmosphere</summary>
    public sealed class SailTornByAir : SignalLossCause
    {
        /// <summary>
        /// Describe passes this name through Loc.T.
        /// </summary>
        public required string BodyName { get; init; }
    }

    public sealed class VesselSignalLostEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>
        /// Required. SignalLossText.Describe turns it into player text and falls back to Unknown
        /// for unmatched causes.
        /// </summary>
        public required SignalLossCause Cause { get; init; }
        /// <summary>A player-triggered end of this signal (an FTS firing).</summary>
        public bool Intentional { get; init; }
    }

    /// <summary>A crew member died.</summary>
    public sealed class CrewDiedEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        public required string CrewName { get; init; }
        /// <summary>
        /// A plain string, unlike the SignalLossCause object on VesselSignalLostEvent.
        /// </summary>
        public required string Cause { get; init; }
        public required bool WasActive { get; init; }
        /// <summary>True when the crew member died on EVA.</summary>
        public bool WasEva { get; init; }
    }

    /// <summary>A crewed vessel's life support became critical.</summary>
    public sealed class CrewLifeSupportCriticalEvent : SimEvent, IActiveVesselScopedEvent
    {
        public required string VesselId { get; init; }
        /// <summary>
        /// Carries only the vessel id and the active flag.
        /// </summary>
        public required bool WasActive { get; init; }
    }
}
