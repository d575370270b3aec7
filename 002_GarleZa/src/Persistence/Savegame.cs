using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// The complete resting image of a <b>world</b>: every vessel in it, the bodies' time-law state,
/// the spawn recipe, the launch blueprint, the galaxy position to reopen at, and the career,
/// mission and colony state carried with it.
/// </summary>
public sealed record Savegame
{
    /// <summary>Terrain generation schema (56).</summary>
    public const int TerrainGenerationSchemaVersion = 56;
    /// <summary>The current save shape (101).</summary>

    public const int CurrentSchemaVersion = 101;
    /// <summary>The schema at which blueprints carry their part table (101).</summary>

    public const int BlueprintTableSchemaVersion = 101;
    /// <summary>First save that also carries stored network journeys (95).</summary>

    public const int StoredNetworkJourneyFirstSchemaVersion = 95;
    /// <summary>First save that can carry sized part slots inside blueprints (87).</summary>

    public const int SizedPartSchemaVersion = 87;
    /// <summary>First save that may carry coast detail (85).</summary>

    public const int CoastDetailSchemaVersion = 85;
    /// <summary>First save made with closed seams (79).</summary>

    public const int ClosedSeamsSchemaVersion = 79;
    /// <summary>First save with sidearms (74).</summary>

    public const int SidearmSchemaVersion = 74;
    /// <summary>First save with stable fingerprints (75).</summary>

    public const int StableFingerprintSchemaVersion = 75;
    /// <summary>First save that can usefully carry its systems' fingerprints (74).</summary>

    public const int SystemFingerprintSchemaVersion = 74;
    /// <summary>First lit-solid save (73).</summary>

    public const int LitSolidSchemaVersion = 73;
    /// <summary>First save that carries the relativity clock offset (72).</summary>

    public const int RelativitySchemaVersion = 72;
    /// <summary>First save with assembled frames (70).</summary>

    public const int AssembledFrameSchemaVersion = 70;
    /// <summary>First save that can carry a claw's hold angle (86).</summary>
    public const int ClawHoldAngleSchemaVersion = 86;
    /// <summary>First save that can carry the decal image table (69).</summary>

    public const int DecalImageTableSchemaVersion = 69;
    /// <summary>The schema at which <see cref="AuthorityRestart"/> was introduced. Older saves lack the slot and therefore have no pending restart to preserve.</summary>

    public const int AuthorityRestartSchemaVersion = 68;
    /// <summary>The largest opaque pre-join envelope accepted for one world.</summary>

    public const int MaximumAuthorityRestartBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The fork a pre-join restart would inherit, stored as opaque JSON. A singleplayer continue
    /// (<see cref="ForSingleplayer"/>) leaves it out.
    /// </summary>
    public string? AuthorityRestart { get; init; }

    /// <summary>
    /// Whether a pre-join restart is still required. Independent of the envelope, so a partial
    /// write is recognisable; singleplayer continues refuse while this is true.
    /// </summary>
    public bool AuthorityRestartRequired { get; init; }

    /// <summary>
    /// The marker written when the host's shared rule set cannot replay the restart fork.
    /// </summary>
    public string? RejectedAuthorityRestart { get; init; }

    /// <summary>
    /// A one-player copy of this world: the restart envelope and its rejection marker are left out.
    /// Refuses while a restart is still required.
    /// </summary>
    public Savegame ForSingleplayer()
    {
        // The flag is checked on its own, before anything is stripped, because it is independent
        // of the envelope. A save whose flag is true but whose AuthorityRestart is null, as after
        // a partial write, still refuses here. Stripping first would let a half-written journey
        // open alone and lose the pending restart.
        if (AuthorityRestartRequired)
            throw new InvalidDataException(Loc.T(JourneyInProgressRefusal));

        // When neither slot is set, the same instance comes back and no copy is made. Otherwise
        // the with expression makes a shallow copy of the record, so the copy shares every list
        // and dictionary with this one. AuthorityRestartRequired is always false at this point, so
        // the copy never carries a pending restart.
        return AuthorityRestart is null && RejectedAuthorityRestart is null
            ? this
            : this with { AuthorityRestart = null, RejectedAuthorityRestart = null };
    }

    /// <summary>The sentence shown when a world cannot be played alone because a journey between stars is still in progress.</summary>

    public static readonly string JourneyInProgressRefusal = Loc.Mark("A player is still traveling between stars in this world, so it cannot be played alone yet. Host it again and let them rejoin and finish their journey. After that it opens alone as usual.");
    /// <summary>The save shape this file carries.</summary>
    public required int SchemaVersion { get; init; }

    /// <summary>A label for the world, shown where players pick one to resume.</summary>
    public required string Name { get; init; }

    /// <summary>Where the world's first vessel was set down.</summary>
    public required string StartBodyId { get; init; }

    /// <summary>System-scale multiplier in force at creation.</summary>
    public double SolarSystemScale { get; init; } = 1.0;

    /// <summary>The continent procedure the world's bodies grow by (<see cref="TerrainGeneration"/>).</summary>
    public TerrainGeneration TerrainGeneration { get; init; }

    /// <summary>Which of the anchor body's structures seated the first vessel; empty means the world's first.</summary>
    public string? StartStructureId { get; init; }

    /// <summary>Where the first vessel was put down in flight, or null for on the ground.</summary>
    public OrbitSpawn? StartOrbit { get; init; }

    /// <summary>The pad each player's craft was set down on, by player id; empty outside multiplayer.</summary>
    public IReadOnlyDictionary<string, TeleportDestination> PlayerLaunchSites { get; init; } = new Dictionary<string, TeleportDestination>();

    /// <summary>The spot each player's opening craft was set down on, by player id, for a world some player had not yet flown, so a re-join can clear what arrived in its place.</summary>
    public IReadOnlyDictionary<string, UntouchedStarter>? UntouchedStarters { get; init; }

    /// <summary>Each owner's account key, so a world can tell a rejoining player reclaiming what was theirs from another player arriving under the same name.</summary>
    public IReadOnlyDictionary<string, string> PlayerIdentityKeys { get; init; } = new Dictionary<string, string>();

    /// <summary>The clock when the world was resting, in seconds from its epoch.</summary>
    public required double SimTime { get; init; }

    /// <summary>The world's epoch, in seconds on the universal timeline.</summary>
    public required double EpochSimTime { get; init; }

    /// <summary>Which body gravity model the world ran on; null on saves predating it.</summary>
    public GarleZa.Core.Bodies.GravityModel? GravityModel { get; init; }

    /// <summary>Which ephemeris the world ran on; null on saves predating it.</summary>
    public GarleZa.Core.Sim.BodyEphemerisSnapshot? BodyEphemeris { get; init; }

    /// <summary>The world's per-body gravity multipliers.</summary>
    public IReadOnlyDictionary<string, double> GravityMultipliers { get; init; } = new Dictionary<string, double>();

    /// <summary>Whichever vessel the player was flying; empty outside flight.</summary>
    public required string ActiveVesselId { get; init; }

    /// <summary>
    /// Every vessel in the world.
    /// </summary>
    public required List<VesselSnapshot> Vessels { get; init; }

    /// <summary>The shared launch blueprint's grid; every current craft keeps its own blueprint in its <see cref="VesselSnapshot"/>.</summary>
    public required GridBlueprint LaunchBlueprint { get; init; }

    /// <summary>The recorded launch plan (<see cref="FlightProgramLaunch"/>), carried with its blueprint; null when this save had none.</summary>
    public FlightProgramLaunch? LaunchAutomation { get; init; }

    /// <summary>The mods this world needs to rebuild every craft and automation it carries; empty for builtin-only saves.</summary>
    public IReadOnlyList<WorldModReference> RequiredMods { get; init; } = Array.Empty<WorldModReference>();

    /// <summary>A body chosen for the orbit ribbon and the time-skip readouts; empty for none.</summary>
    public string? NavTargetBodyId { get; init; }

    /// <summary>A Lagrange point chosen as navigation target.</summary>
    public LagrangeTarget NavTargetLagrange { get; init; }

    /// <summary>What the host's chosen rule set carries for everyone; null on pre-edition saves.</summary>
    public SharedWorldRules? SharedRules { get; init; }

    /// <summary>What the host fixed for the whole world; null on saves predating it.</summary>
    public WorldCheats? Cheats { get; init; }

    /// <summary>What each player fixed for themselves, by player id; empty on saves predating it.</summary>
    public IReadOnlyDictionary<string, WorldCheats> PlayerCheats { get; init; } = new Dictionary<string, WorldCheats>();

    /// <summary>What the host shares across the whole world's colony.</summary>
    public ColonySharing ColonySharing { get; init; } = ColonySharing.None;

    /// <summary>A vessel chosen as navigation target instead; empty for none.</summary>
    public string? NavTargetVesselId { get; init; }

    /// <summary>The galaxy's recipe generation; 9 by default.</summary>
    public int GalaxyGeneration { get; init; } = 9;

    /// <summary>The current star system's address; "sol" by default.</summary>
    public string? CurrentStarSystemId { get; init; } = "sol";

    /// <summary>Where the world began; "sol" by default.</summary>
    public string? HomeStarSystemId { get; init; } = "sol";

    /// <summary>Whether the world has begun.</summary>
    public bool StartChosen { get; init; }

    /// <summary>Each built system's fingerprint, by system id.</summary>
    public IReadOnlyDictionary<string, string> SystemFingerprints { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The chosen nav target's star system, read with <see cref="NavTargetStarObjectId"/>; empty for none.</summary>
    public string? NavTargetStarSystemId { get; init; }

    /// <summary>...within it a star, read with <see cref="NavTargetStarSystemId"/>.</summary>
    public string? NavTargetStarObjectId { get; init; }

    /// <summary>The chosen cruise speed; null to settle on open.</summary>
    public double? NavTargetStarCruiseSpeed { get; init; }

    /// <summary>Each carried nearby vessel exactly.</summary>
    public IReadOnlyList<InterstellarVesselSnapshot> InterstellarVessels { get; init; } = Array.Empty<InterstellarVesselSnapshot>();

    /// <summary>The one far vessel each formation stands in as.</summary>
    public IReadOnlyList<DormantFormationSnapshot> DormantFormations { get; init; } = Array.Empty<DormantFormationSnapshot>();

    /// <summary>
    /// The universal clock's offset beside the player's own stopwatch (<see cref="SimTime"/>); null on saves predating it. When present the world's universal moment is SimTime plus the offset (<see cref="UniverseSeconds"/>).
    /// </summary>
    public SavedRelativity? Relativity { get; init; }

    /// <summary>The world's universal moment in seconds: its own stopwatch plus the saved offset, or the stopwatch alone when no offset is saved.</summary>
    public double UniverseSeconds => SimTime + (Relativity?.UniverseTimeOffset.Seconds ?? 0.0);

    /// <summary>Whether the world has left Sol: the current or home star system is another one, a nearby or dormant interstellar vessel is carried, or a vessel or recovered craft belongs to another system.</summary>
    public bool HasTravelledBeyondHome
    {
        // The value is recomputed on every read and costs a pass over Vessels and RecoveredCrafts
        // each time. Read it once when it is needed in a loop.
        get
        {
            // The current system is checked first because it is the cheapest sign that the world
            // has left Sol.
            string? current = CurrentStarSystemId;
            // A null current system reads as Sol. Any other id, compared ordinally and
            // case-sensitively, means the world has left home; for example, "Sol" counts as
            // another system.
            if (current is not null && current != "sol")
                return true;
            // The home system is checked next. A world whose origin lies elsewhere counts as
            // travelled even while it sits in its own system.
            string? origin = HomeStarSystemId;
            // For the home system, both null and the empty string read as Sol.
            if (origin is not null && origin != "" && origin != "sol")
                return true;
            // Any carried interstellar vessel or dormant formation counts as travel on its own,
            // whatever system it names.
            if (InterstellarVessels.Count > 0 || DormantFormations.Count > 0)
                return true;
            // Each vessel is checked by its own system id, so a single vessel elsewhere is enough
            // to mark the world as travelled.
            foreach (VesselSnapshot vessel in Vessels)
            {
                // A vessel with no StarSystemId reads as being in Sol.
                string? home = vessel.StarSystemId;
                // Ids other than "sol" are compared exactly, so a vessel with an empty
                // StarSystemId counts as elsewhere.
                if (home is not null && home != "sol")
                    return true;
            }
            // Recovered craft slots are kept in fixed order and may be empty. Each is judged only
            // by its StarSystemId.
            foreach (RecoveredCraftSave wreck in RecoveredCrafts)
            {
                // A recovered craft slot with no StarSystemId reads as Sol, just as a vessel does.
                string? home = wreck.StarSystemId;
                // This uses the same exact comparison as for vessels, so an empty id here counts
                // as another system.
                if (home is not null && home != "sol")
                    return true;
            }
            // The answer is false only when every check above found Sol or nothing, for example a
            // new world whose ids are all "sol" and whose lists are empty.
            return false;
        }
    }

    /// <summary>Each mission the world has seen, by id; carried whole so objective progress survives the round trip.</summary>
    public IReadOnlyDictionary<string, MissionState>? MissionStates { get; init; } = new Dictionary<string, MissionState>();

    /// <summary>
    /// The flight program in the editor, carried whole so an unsettled edit survives a save and a reopen; null on saves predating it.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject? ActiveProgram { get; init; }

    /// <summary>Every tether.</summary>
    public IReadOnlyList<RopePair>? RopePairs { get; init; } = Array.Empty<RopePair>();

    /// <summary>Every retired contact pair (<see cref="ContactExclusionRecord"/>).</summary>
    public IReadOnlyList<ContactExclusionRecord>? ContactExclusions { get; init; } = Array.Empty<ContactExclusionRecord>();

    /// <summary>Crashes, breakups and collisions recorded against this world.</summary>
    public IReadOnlyList<WorldIncidentSnapshot>? Incidents { get; init; } = Array.Empty<WorldIncidentSnapshot>();

    /// <summary>The world's running total of vessels lost.</summary>
    public int VesselsLost { get; init; }

    /// <summary>The world's running crew-loss total, on the same terms.</summary>
    public int CrewDeaths { get; init; }

    /// <summary>Every crater dug on a body.</summary>
    public IReadOnlyList<CraterRecord>? Craters { get; init; } = Array.Empty<CraterRecord>();

    /// <summary>Every dig stamp laid on a body.</summary>
    public IReadOnlyList<DigRecord>? Digs { get; init; } = Array.Empty<DigRecord>();

    /// <summary>The terrain material edits; absent from saves predating them.</summary>
    public IReadOnlyList<MaterialEditRecord>? MaterialEdits { get; init; } = Array.Empty<MaterialEditRecord>();

    /// <summary>"sandbox" or "story".</summary>
    public string? Mode { get; init; } = "sandbox";

    /// <summary>Where the career's tracks stand: 0 is the open kit, 1 an older Story career, 2 the current Story career.</summary>
    public int CareerVersion { get; init; }

    /// <summary>The flight-program editor's state; null on saves predating it, which read as a fresh program.</summary>
    public ProgramSave? Program { get; init; }

    /// <summary>Whether the <i>current</i> mission was disqualified from completion.</summary>
    public bool AssignmentDisqualified { get; init; }

    /// <summary>Which flight model the world prices burn against: "standard" or "forgiving"; saves without it read as standard.</summary>
    public string? VehicleBalance { get; init; } = "standard";

    /// <summary>The career level's raw work; absent in pre-v6 saves.</summary>
    public int ResearchXp { get; init; }

    /// <summary>Recorded launches; absent in pre-v6 saves.</summary>
    public int LaunchCount { get; init; }

    /// <summary>Part ids unlocked; absent in pre-v6 saves.</summary>
    public IReadOnlyList<string>? UnlockedPartIds { get; init; } = Array.Empty<string>();

    /// <summary>Composite unlocks with their chosen structural values; absent in pre-v6 saves.</summary>
    public IReadOnlyList<PartChoice>? UnlockedPartChoices { get; init; } = Array.Empty<PartChoice>();

    /// <summary>Badges earned; absent in pre-v6 saves.</summary>
    public IReadOnlyList<string>? EarnedBadgeIds { get; init; } = Array.Empty<string>();

    /// <summary>Guidance steps already seen; absent in pre-v6 saves.</summary>
    public IReadOnlyList<string>? SeenGuidanceStepIds { get; init; } = Array.Empty<string>();

    /// <summary>Each crew's bodies visited on foot, by crew id; absent in pre-v6 saves.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>>? LandedBodyIdsByCrewId { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>Every discovery once credited.</summary>
    public IReadOnlyList<string>? DiscoveryKeys { get; init; } = Array.Empty<string>();

    /// <summary>Each body's recorded closest pass in metres.</summary>
    public IReadOnlyDictionary<string, double>? ClosestApproachMetresByBodyId { get; init; } = new Dictionary<string, double>();

    /// <summary>The career mission currently accepted; absent in pre-v6 saves.</summary>
    public string? AcceptedMissionId { get; init; }

    /// <summary>Bodies landed on; absent in pre-v6 saves.</summary>
    public IReadOnlyList<string>? LandedBodyIds { get; init; } = Array.Empty<string>();

    /// <summary>Flags planted; absent in pre-v6 saves.</summary>
    public IReadOnlyList<PlantedFlag>? PlantedFlags { get; init; } = Array.Empty<PlantedFlag>();

    /// <summary>Each flag's picture by flag id, carried with the save.</summary>
    public IReadOnlyDictionary<string, string> FlagPictures { get; init; } = new Dictionary<string, string>();

    /// <summary>Crew naming's sequence position; absent in pre-v6 saves.</summary>
    public int NextCrewOrdinal { get; init; }

    /// <summary>Flag naming's sequence position; absent in pre-v6 saves.</summary>
    public int NextFlagOrdinal { get; init; }

    /// <summary>The private-crew lookup, crew id -> owner player id; absent in pre-v6 saves.</summary>
    public IReadOnlyDictionary<string, string> CrewOwners { get; init; } = new Dictionary<string, string>();

    /// <summary>The second private ledger: part id -> owner player id; absent in pre-v6 saves.</summary>
    public IReadOnlyDictionary<string, string> PartOwners { get; init; } = new Dictionary<string, string>();

    /// <summary>The last known display name of each player, paired with
    /// <see cref="PlayerIdentityKeys"/>.</summary>
    public IReadOnlyDictionary<string, string> PlayerNames { get; init; } = new Dictionary<string, string>();

    /// <summary>Launch naming's sequence position; absent in pre-v6 saves.</summary>
    public int NextLaunchOrdinal { get; init; }

    /// <summary>Rock samples already gathered, per body.</summary>
    public IReadOnlyList<CollectedRocksRecord>? CollectedRocks { get; init; } = Array.Empty<CollectedRocksRecord>();

    /// <summary>Jettisoned samples still lying loose.</summary>
    public IReadOnlyList<DroppedRock>? DroppedRocks { get; init; } = Array.Empty<DroppedRock>();

    /// <summary>Each body's mint sequence, so a fresh jettison can't collide with a saved fragment's identity.</summary>
    public int NextRockOrdinal { get; init; }

    /// <summary>Resource sites found and each player's survey coverage.</summary>
    public ResourceSurvey Survey { get; init; } = new ResourceSurvey();

    /// <summary>The sequence from which new recovered identities are drawn.</summary>
    public long NextRecoveredServiceRevision { get; init; }

    /// <summary>The recovered craft slots in fixed order, including empty ones.</summary>
    public IReadOnlyList<RecoveredCraftSave>? RecoveredCrafts { get; init; } = Array.Empty<RecoveredCraftSave>();

    /// <summary>Every colony ledger and stockpile item (<see cref="ColonyStockBook"/>).</summary>
    public ColonyStockBook ColonyStocks { get; init; } = new ColonyStockBook();

    /// <summary>Whether the world's first-flight spawn had been planted when this save was written.</summary>
    public bool WorldInitialized { get; init; }

    /// <summary><c>true</c> exactly when Vessels is empty <i>and</i> <see cref="WorldInitialized"/> is false.</summary>
    public bool IsPreFlight => !WorldInitialized && Vessels.Count == 0;

    /// <summary>Player vessels and stations in this snapshot.</summary>
    public int PlayerVesselCount
    {
        // The count is rebuilt from Vessels on each read. HasPlayerVessel and
        // ShouldOpenBuilderOnResume read it through here, so each of them also pays a full pass.
        get
        {
            // Only Player and Station kinds add to this count.
            int players = 0;
            // Every vessel is counted, whichever star system it is in and whether or not it
            // belongs to a formation.
            foreach (VesselSnapshot snapshot in Vessels)
            {
                // Kind is matched case-insensitively. A Kind that fails to parse, including null,
                // counts as Player, so such a vessel still makes HasPlayerVessel true.
                VesselKind kind = Enum.TryParse(snapshot.Kind, ignoreCase: true, out VesselKind parsed) ? parsed : VesselKind.Player;
                // Player craft (stations among them) count. Every other parsed kind is left out of
                // the total.
                if (kind is VesselKind.Player)
                    players++;
            }
            // An empty Vessels list gives zero, which makes HasPlayerVessel false and sends a
            // sandbox resume to the builder.
            return players;
        }
    }

    /// <summary>Whether the world has a player vessel to focus.</summary>
    public bool HasPlayerVessel => PlayerVesselCount > 0;

    /// <summary>
    /// Whether resuming should enter the builder first: only in sandbox mode, when there is no
    /// player vessel or none of the loaded craft can be focused.
    /// </summary>
    public bool ShouldOpenBuilderOnResume => string.Equals(Mode, "sandbox", StringComparison.OrdinalIgnoreCase) &&
        (!HasPlayerVessel || HasNoFocusAmongLoadedCraft);

    /// <summary>
    /// Whether there is no active or interstellar vessel but some vessel in the current system
    /// that belongs to no formation.
    /// </summary>
    public bool HasNoFocusAmongLoadedCraft
    {
        // This is recomputed on every read. It reads ActiveVesselId directly, which is required
        // and so is set on every save built through an initializer.
        get
        {
            // Any non-empty ActiveVesselId counts as a focus, and it is not checked against
            // Vessels. A carried interstellar vessel also counts as a focus, whatever system it is
            // in.
            if (ActiveVesselId.Length > 0 || InterstellarVessels.Count > 0)
                return false;

            foreach (VesselSnapshot snapshot in Vessels)
            {
                // This is ordinal string equality, so null matches only null. With
                // CurrentStarSystemId "sol", a vessel whose StarSystemId is null does not count
                // here, and one with "Sol" does not either. Vessels in a formation never count,
                // wherever they are.
                if (snapshot.StarSystemId == CurrentStarSystemId && snapshot.FormationId is null)
                    return true;
            }

            // Returning false here leaves ShouldOpenBuilderOnResume to HasPlayerVessel alone.
            // Example: a sandbox save has one player vessel, ActiveVesselId is empty, and that
            // vessel lies in another system. HasNoFocusAmongLoadedCraft is false and
            // HasPlayerVessel is true, so the builder is not opened. With no vessels at all, both
            // give the builder.
            return false;
        }
    }

    /// <summary>A world before its first launch: no vessels, an empty launch blueprint, and the
    /// clock and epoch at zero.</summary>
    public static Savegame PreFlight(
        string name, GameMode mode, VehicleBalance vehicleBalance,
        double solarSystemScale) =>
        new()
        {
            SchemaVersion = CurrentSchemaVersion,
            Name = name,
            StartBodyId = "earth",
            SolarSystemScale = solarSystemScale,
            TerrainGeneration = GarleZa.Core.Bodies.TerrainGeneration.ContinuousSeams,
            SimTime = 0.0,
            EpochSimTime = 0.0,
            ActiveVesselId = "",
            Vessels = [],
            LaunchBlueprint = GridBlueprint.Empty,
            Mode = mode == GameMode.Story ? "story" : "sandbox",
            CareerVersion = mode == GameMode.Story ? 2 : 0,
            VehicleBalance = vehicleBalance == GarleZa.Core.Sim.VehicleBalance.Forgiving ? "forgiving" : "standard",
        };
}
