using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Colony;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Net;
using GarleZa.Mods;

namespace GarleZa.UI;

/// The hand-off between a flight scene and a builder scene. Values are set
/// before a scene change and read once on the other side, which clears them.
public static class BuilderHandoff
{
    /// The vessel blueprint carried between flight and the builder.
    public static GridBlueprint? PendingBlueprint;

    /// The flight program carried between flight and the builder; cleared
    /// once consumed.
    public static FlightProgram? PendingFlightProgram;

    /// Whether the flight program is armed on arrival; read as armed when
    /// unset, and cleared once consumed.
    public static bool? PendingFlightProgramArmed;

    /// The flight program's parameter values; cleared once consumed.
    public static IReadOnlyDictionary<string, double>? PendingFlightProgramParameters;

    /// The structure a spawn is placed against; blank reads as none. Consumed
    /// once.
    public static string? PendingSpawnStructureId;

    /// The body to spawn on, falling back to the home body; and the home
    /// system, falling back to the default system. Consumed once.
    public static string? PendingSpawnBodyId = null;
    public static string? PendingHomeSystemId = null;

    /// A pending teleport to another star system: the destination system and
    /// the destination within it. Null = no pending teleport. Consumed once.
    public sealed record StarTeleportRequest(
        string SystemId,
        GarleZa.Core.Sim.TeleportDestination Destination);
    public static StarTeleportRequest? PendingStarTeleport;

    /// A pending orbital spawn. Consumed once.
    public static OrbitSpawn? PendingSpawnOrbit;

    /// The signature of the blueprint the builder was opened with.
    public static string? PendingBuilderSavedSignature;

    /// Whether the builder was opened from a flight. Consumed once.
    public static bool PendingOpenedFromFlight;

    /// The vessel to be replaced by the one launched next. Consumed once.
    public static string? PendingReplaceVesselId;

    /// <summary>
    /// Every Consume method follows this read-then-clear pattern: the first call returns the value,
    /// and later calls return null until it is set again.
    /// </summary>
    public static string? ConsumeReplaceVesselId()
    {
        string? id = PendingReplaceVesselId;
        PendingReplaceVesselId = null;
        return id;
    }

    /// The recovered craft being edited in the builder, its revision, and the
    /// session it belongs to.
    public static string? PendingRecoveredCraftId;
    /// <summary>
    /// No method here clears the recovered-craft fields, so they stay set until they are assigned
    /// again.
    /// </summary>
    public static long PendingRecoveredCraftRevision;
    public static GameSession? PendingRecoveredCraftSession;

    /// The progression snapshot carried across the scene change.
    public static ProgressionSnapshot? PendingProgression;

    /// The active mission id carried across the scene change.
    public static string? PendingActiveMissionId;

    /// The reference image parked across a builder re-entry.
    public static BlueprintReferenceImage? ParkedReferenceImage;

    /// Which blueprint the parked image belongs to — restored only when the
    /// next builder opens that same blueprint (by its saved name).
    public static string? ParkedReferenceImageBlueprintName;

    public static void ParkReferenceImage(string? blueprintName, BlueprintReferenceImage? reference)
    {
        ParkedReferenceImage = reference;
        // The owner name is kept only alongside an image, so parking null clears both and a stale
        // name never outlives its image.
        ParkedReferenceImageBlueprintName = reference == null ? null : blueprintName;
    }

    /// The parked image, for exactly the blueprint it was parked from —
    /// consumed once.
    public static BlueprintReferenceImage? ConsumeParkedReferenceImage(string? blueprintName)
    {
        BlueprintReferenceImage? reference = ParkedReferenceImage;
        string? owner = ParkedReferenceImageBlueprintName;
        ParkedReferenceImage = null;
        ParkedReferenceImageBlueprintName = null;
        // Both fields are cleared before the owner check, so asking with a different name discards
        // the parked image for good. Two null names count as a match.
        return owner == blueprintName ? reference : null;
    }

    /// An unreadable flight program parked across a builder re-entry, with the
    /// blueprint it belongs to.
    public static PreservedFlightProgram? ParkedUnreadableProgram;
    public static string? ParkedUnreadableProgramBlueprintName;

    public static void ParkUnreadableProgram(string? blueprintName, PreservedFlightProgram? program)
    {
        ParkedUnreadableProgram = program;
        ParkedUnreadableProgramBlueprintName = program == null ? null : blueprintName;
    }

    /// The parked unreadable program, for exactly the blueprint it was parked
    /// from — consumed once.
    public static PreservedFlightProgram? ConsumeParkedUnreadableProgram(string? blueprintName)
    {
        PreservedFlightProgram? program = ParkedUnreadableProgram;
        string? owner = ParkedUnreadableProgramBlueprintName;
        ParkedUnreadableProgram = null;
        ParkedUnreadableProgramBlueprintName = null;
        // As with the reference image, a name mismatch returns null and still drops the parked
        // program.
        return owner == blueprintName ? program : null;
    }
    public static FlightProgram? ConsumeFlightProgram()
    {
        FlightProgram? p = PendingFlightProgram;
        PendingFlightProgram = null;
        return p;
    }
    public static bool ConsumeFlightProgramArmed()
    {
        // Unset reads as armed, so a sender that never sets this gets an armed program. Resetting
        // to null restores that default for the next read.
        bool a = PendingFlightProgramArmed ?? true;
        PendingFlightProgramArmed = null;
        return a;
    }
    public static IReadOnlyDictionary<string, double>? ConsumeFlightProgramParameters()
    {
        IReadOnlyDictionary<string, double>? p = PendingFlightProgramParameters;
        PendingFlightProgramParameters = null;
        return p;
    }

    public static GridBlueprint? Consume()
    {
        GridBlueprint? bp = PendingBlueprint;
        PendingBlueprint = null;
        return bp;
    }

    /// <summary>
    /// Never returns null, because a missing id resolves to the home body, so callers need no null
    /// check.
    /// </summary>
    public static string ConsumeSpawnBodyId()
    {
        string? id = PendingSpawnBodyId;
        PendingSpawnBodyId = null;
        // Null, empty and whitespace-only ids all fall back to the home body.
        return string.IsNullOrWhiteSpace(id) ? WorldContent.HomeBodyId : id;
    }

    public static string ConsumeHomeSystemId()
    {
        string? id = PendingHomeSystemId;
        PendingHomeSystemId = null;
        // Blank ids fall back to the default system id.
        return string.IsNullOrWhiteSpace(id) ? "sol" : id;
    }

    public static StarTeleportRequest? ConsumeStarTeleport()
    {
        var r = PendingStarTeleport;
        PendingStarTeleport = null;
        return r;
    }

    public static string? ConsumeSpawnStructureId()
    {
        string? id = PendingSpawnStructureId;
        PendingSpawnStructureId = null;
        // Whitespace-only ids are normalised to null, so callers test only for null.
        return string.IsNullOrWhiteSpace(id) ? null : id;
    }

    public static OrbitSpawn? ConsumeSpawnOrbit()
    {
        var s = PendingSpawnOrbit;
        PendingSpawnOrbit = null;
        return s;
    }

    /// The colony launch carried across the scene change. Null = a normal
    /// launch. Consumed once.
    public static ColonyLaunchContext? PendingColonyLaunch;
    public static ColonyLaunchContext? ConsumeColonyLaunch()
    {
        var c = PendingColonyLaunch;
        PendingColonyLaunch = null;
        return c;
    }

    /// Why the last colony launch was refused; null when it was not. Consumed
    /// once.
    public static string? PendingLaunchRefusal;
    public static string? ConsumeLaunchRefusal()
    {
        string? r = PendingLaunchRefusal;
        PendingLaunchRefusal = null;
        return r;
    }

    /// The last launch's damage report. Consumed once.
    public static GarleZa.Core.Sim.LaunchDamageReport? PendingLaunchDamage;
    public static GarleZa.Core.Sim.LaunchDamageReport? ConsumeLaunchDamage()
    {
        GarleZa.Core.Sim.LaunchDamageReport? r = PendingLaunchDamage;
        PendingLaunchDamage = null;
        return r;
    }

    /// Whether the builder was opened from a flight. Consumed once, same as
    /// PendingBlueprint.
    public static bool ConsumeOpenedFromFlight()
    {
        bool flag = PendingOpenedFromFlight;
        // Reset to false rather than left set, so a later builder entry that does not come from a
        // flight reads false.
        PendingOpenedFromFlight = false;
        return flag;
    }
}
