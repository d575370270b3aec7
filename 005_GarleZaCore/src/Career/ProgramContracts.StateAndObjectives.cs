/*
 * Keeps a career program's contract and milestone history and defines the objective types those
 * contracts test. ProgramContentIds holds shared helpers: bounded body-scoped ids, validation of
 * saved strings, the flight ids behind a vessel, and reward payment keyed by receipt id.
 * ProgramContractsState and ProgramMilestonesState rebuild from saved collections, throwing on any
 * record that breaks their rules, and Snapshot goes back through those same constructors. The
 * objective classes judge world and vessel state, per-tick progress, resource transfer events or
 * engineering events, and hand orbit and landing checks to MissionEvaluator.CheckState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

public sealed record ProgramMilestoneRecord(string Id, string Title, string Category, string BodyId,
    double CompletedAtSimTime, long FundsAwarded, int ScienceAwarded, IReadOnlyList<string> ProofFlightIds);

internal static class ProgramContentIds
{
    /// <summary>
    /// Joins kind and body id with a colon. When that exceeds 100 characters, the body id is
    /// replaced by the lowercase hex SHA-256 of its UTF-8 bytes, which is 64 characters. For
    /// example, kind "survey" with a 120-character body id becomes "survey:" plus 64 hex
    /// characters, and equal inputs always give the same id.
    /// </summary>
    internal static string Body(string kind, string bodyId)
    {
        var id = kind + ":" + bodyId;
        return id.Length <= 100 ? id :
            kind + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bodyId))).ToLowerInvariant();
    }
    /// <summary>
    /// Accepts a string only if it is non-blank, at most 140 characters, has no leading or trailing
    /// whitespace, and contains no CR, LF or NUL.
    /// </summary>
    internal static bool Valid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 140 &&
        value == value.Trim() && value.IndexOfAny(['\r', '\n', '\0']) < 0;
    /// <summary>
    /// A vessel with no launch lineage stands for itself. Otherwise its lineage ids are sorted
    /// ordinally, so the same set of flights yields the same list whatever order it was recorded
    /// in.
    /// </summary>
    internal static IReadOnlyList<string> FlightIds(Vessel vessel) =>
        Array.AsReadOnly(vessel.LaunchLineageIds.Count == 0 ? [vessel.Id] :
            vessel.LaunchLineageIds.OrderBy(id => id, StringComparer.Ordinal).ToArray());
    /// <summary>
    /// Pays at most once per receipt id. If a transaction with this receipt already exists, it
    /// reports what that transaction paid instead of paying again. It refuses when that transaction
    /// was a charge or a research purchase. A new award zeroes funds when the Funding rule is off
    /// and science when Research is off. For example, 500 funds and 10 science with Research off
    /// pays 500 and 0; paid always holds the amounts actually recorded.
    /// </summary>
    internal static bool TryReward(ProgramState program, string receiptId, ProgramReward reward, out ProgramReward paid)
    {
        paid = default;
        if (program.Economy.Transactions.TryGetValue(receiptId, out var original))
        {
            if (original.FundsDelta < 0 || original.ScienceDelta < 0 || original.ResearchTechnologyId is not null) return false;
            paid = new(original.FundsDelta, original.ScienceDelta); return true;
        }
        if (!program.Economy.TryAward(receiptId, program.Rules.Funding ? reward.Funds : 0,
            program.Rules.Research ? reward.Science : 0, out var transaction)) return false;
        paid = new(transaction.FundsDelta, transaction.ScienceDelta); return true;
    }
    /// <summary>
    /// Copies the mission's id, satisfied objectives, progress and anchor vessel into a new state
    /// whose status is InProgress.
    /// </summary>
    internal static MissionState Pending(MissionState state) => new()
    {
        MissionId = state.MissionId, Status = MissionStatus.InProgress,
        SatisfiedObjectiveIds = state.SatisfiedObjectiveIds, ObjectiveProgress = state.ObjectiveProgress,
        AnchorVesselId = state.AnchorVesselId
    };
}

/// <summary>
/// Stores contract instances by id. Ids take the form "contract:{definition id}:{n}", where n comes
/// from NextSequence and is never reused, because finished instances stay in the map.
/// </summary>
public sealed class ProgramContractsState
{
    /// <summary>
    /// The constructor rejects loaded state above this count. Accept does not test it.
    /// </summary>
    public const int MaximumActiveContracts = 3;
    private readonly Dictionary<string, ProgramContractInstance> _instances = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, ProgramContractInstance> Instances => _instances;
    public string? PinnedInstanceId { get; private set; }
    public long NextSequence { get; private set; } = 1;
    public IEnumerable<ProgramContractInstance> Active => _instances.Values.Where(i => i.Status == ProgramContractStatus.Active);
    public ProgramContractsState(IEnumerable<ProgramContractInstance>? instances = null, long nextSequence = 1, string? pinnedInstanceId = null)
    {
        // Allowed range is 1 to long.MaxValue - 1, the same bound Accept keeps after incrementing.
        if (nextSequence is < 1 or long.MaxValue) throw new ArgumentOutOfRangeException(nameof(nextSequence));
        NextSequence = nextSequence;
        foreach (var i in instances ?? [])
        {
            // Index of the last colon, or -1 for a null id. The text after it must be the sequence
            // number.
            var s = i.Id?.LastIndexOf(':') ?? -1;
            // Example: definition "orbit:moon", id "contract:orbit:moon:3", nextSequence 5. The
            // suffix "3" parses, lies in 1..4, and rebuilding the id gives the same string, so the
            // instance is accepted. A suffix of "03" parses to 3, but the rebuilt id differs, so
            // it is rejected. Keeping suffixes below nextSequence means Accept cannot issue them
            // again.
            if (!ProgramContentIds.Valid(i.Id) || !ProgramContentIds.Valid(i.DefinitionId) || !double.IsFinite(i.AcceptedAtSimTime) || i.AcceptedAtSimTime < 0 ||
                !Enum.IsDefined(i.Status) || _instances.ContainsKey(i.Id!) || s < 0 || !long.TryParse(i.Id![(s + 1)..], out var value) ||
                value < 1 || value >= nextSequence || i.Id != "contract:" + i.DefinitionId + ":" + value ||
                i.BaselineFlightIds.Count > 4096 || i.BaselineFlightIds.Any(id => !ProgramContentIds.Valid(id)) ||
                i.BaselineFlightIds.Distinct(StringComparer.Ordinal).Count() != i.BaselineFlightIds.Count)
                throw new ArgumentException("Invalid saved contract instance.", nameof(instances));
            // Copies the baseline list into a new read-only array, so the stored instance does not
            // share the caller's collection.
            _instances.Add(i.Id!, i with { BaselineFlightIds = Array.AsReadOnly(i.BaselineFlightIds.ToArray()) });
        }
        if (Active.Count() > MaximumActiveContracts)
            throw new ArgumentException("Too many active contracts.", nameof(instances));
        // A definition may have at most one active instance at a time.
        if (Active.Select(i => i.DefinitionId).Distinct(StringComparer.Ordinal).Count() != Active.Count())
            throw new ArgumentException("The same contract is active more than once.", nameof(instances));
        // A null pin is allowed. A non-null pin must name an active instance.
        if (!Pin(pinnedInstanceId)) throw new ArgumentException("Pinned contract is not active.", nameof(pinnedInstanceId));
    }
    /// <summary>
    /// Null clears the pin. Any other id must name an active instance; otherwise the call returns
    /// false and leaves the pin unchanged.
    /// </summary>
    public bool Pin(string? instanceId)
    {
        if (instanceId is not null && (!_instances.TryGetValue(instanceId, out var i) || i.Status != ProgramContractStatus.Active)) return false;
        PinnedInstanceId = instanceId;
        return true;
    }
    /// <summary>
    /// Only active instances can be cancelled. The record stays with status Cancelled. A pin on it
    /// moves to the first active instance in dictionary order, or to null.
    /// </summary>
    public bool Cancel(string instanceId)
    {
        if (!_instances.TryGetValue(instanceId, out var instance) || instance.Status != ProgramContractStatus.Active) return false;
        _instances[instanceId] = instance with { Status = ProgramContractStatus.Cancelled };
        if (PinnedInstanceId == instanceId) PinnedInstanceId = Active.FirstOrDefault()?.Id;
        return true;
    }
    /// <summary>
    /// Creates an active instance from the definition, the acceptance time and a copy of the
    /// baseline flight ids. It pins the new instance if nothing is pinned. This method checks
    /// neither the active cap nor duplicate active definitions.
    /// </summary>
    internal ProgramContractInstance Accept(ProgramContractDef definition, double time, IReadOnlyList<string> baseline)
    {
        // Keeps NextSequence at or below long.MaxValue - 1 after the increment, so Snapshot's
        // constructor still accepts it.
        if (NextSequence >= long.MaxValue - 1) throw new InvalidOperationException("Contract sequence exhausted.");
        var instance = new ProgramContractInstance("contract:" + definition.Id + ":" + NextSequence, definition.Id, definition.Title,
            definition.Category, definition.BodyId, time, ProgramContractStatus.Active, Array.AsReadOnly(baseline.ToArray()));
        // A loaded suffix must be below NextSequence, so a clash here means the map and the
        // counter disagree.
        if (_instances.ContainsKey(instance.Id)) throw new InvalidOperationException("Contract sequence conflicts with saved history.");
        _instances.Add(instance.Id, instance); NextSequence++; PinnedInstanceId ??= instance.Id;
        return instance;
    }
    /// <summary>
    /// Throws KeyNotFoundException for an unknown id. Moves the pin off the completed instance in
    /// the same way as Cancel.
    /// </summary>
    internal void Complete(string id)
    {
        var instance = _instances[id]; _instances[id] = instance with { Status = ProgramContractStatus.Completed };
        if (PinnedInstanceId == id) PinnedInstanceId = Active.FirstOrDefault()?.Id;
    }
    /// <summary>
    /// Rebuilds through the validating constructor, so the copy gets fresh read-only baseline
    /// arrays.
    /// </summary>
    public ProgramContractsState Snapshot() => new(_instances.Values, NextSequence, PinnedInstanceId);
}

public sealed class ProgramMilestonesState
{
    private readonly Dictionary<string, ProgramMilestoneRecord> _completed = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, ProgramMilestoneRecord> Completed => _completed;
    public ProgramMilestonesState(IEnumerable<ProgramMilestoneRecord>? completed = null)
    {
        foreach (var c in completed ?? [])
        {
            // Each record needs a valid unique id, a finite non-negative time, non-negative
            // rewards, and at most 4096 distinct valid proof flight ids.
            if (!ProgramContentIds.Valid(c.Id) || !double.IsFinite(c.CompletedAtSimTime) || c.CompletedAtSimTime < 0 ||
                c.FundsAwarded < 0 || c.ScienceAwarded < 0 || _completed.ContainsKey(c.Id) || c.ProofFlightIds.Count > 4096 ||
                c.ProofFlightIds.Any(id => !ProgramContentIds.Valid(id)) || c.ProofFlightIds.Distinct(StringComparer.Ordinal).Count() != c.ProofFlightIds.Count)
                throw new ArgumentException("Invalid milestone history.", nameof(completed));
            Record(c);
        }
    }
    /// <summary>
    /// Dictionary.Add throws on a duplicate id. The proof list is copied into a new read-only
    /// array.
    /// </summary>
    internal void Record(ProgramMilestoneRecord record) => _completed.Add(record.Id, record with { ProofFlightIds = Array.AsReadOnly(record.ProofFlightIds.ToArray()) });
    public ProgramMilestonesState Snapshot() => new(_completed.Values);
}

public abstract class ProgramStateObjective : StateObjective
{
    /// <summary>
    /// candidate may be null when no vessel is in focus. Each subclass decides how it handles that
    /// case.
    /// </summary>
    public abstract bool IsSatisfied(WorldState world, Vessel? candidate);
}

public sealed class ProgramDiscoveryObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }
    public required DiscoveryKind Kind { get; init; }
    public required string Label { get; init; }
    public StateObjective? PhysicalObjective { get; init; }
    public override string Describe() => Label;
    /// <summary>
    /// Satisfied if the discovery is already recorded for this body and kind. Failing that, it
    /// checks PhysicalObjective against the candidate, unless the candidate is interstellar; a null
    /// candidate still gets the physical check.
    /// </summary>
    public override bool IsSatisfied(WorldState world, Vessel? candidate) =>
        world.Progression.DiscoveryKeys.Contains(DiscoveryRecord.KeyOf(BodyId, Kind)) ||
        PhysicalObjective is not null && (candidate is null || !world.Galaxy.IsInterstellar(candidate.Id)) &&
        MissionEvaluator.CheckState(PhysicalObjective, world, candidate);
}

public sealed class ProgramSurveyObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }
    public required string BodyName { get; init; }
    public override string Describe() => Loc.F("Survey {0} and reveal an ore region", BodyName);
    /// <summary>
    /// Ignores the vessel. The body must be surveyed and have at least one revealed region.
    /// </summary>
    public override bool IsSatisfied(WorldState world, Vessel? candidate) =>
        world.Survey.IsSurveyed(BodyId) && world.Survey.RevealedCount(BodyId) > 0;
}

public sealed class ProgramColonyObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }
    public required string BodyName { get; init; }
    public override string Describe() => Loc.F("Operate a mine, storage and a launch pad on {0}", BodyName);
    public override bool IsSatisfied(WorldState world, Vessel? candidate)
    {
        var body = world.SolarSystem.TryById(BodyId);
        // An unknown body or the home body never counts.
        if (body is null || body.Id == world.HomeBodyId) return false;
        var colony = ColonyBudget.Measure(world, body, null);
        // Needs at least one mine, at least one pad, and a positive stored mass of any resource
        // kind.
        return colony.Mines.Count > 0 && colony.Pads.Count > 0 && ResourceKinds.All.Any(k => colony.StorageKg(k) > 0);
    }
}

public sealed class ProgramStationObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }
    public required string BodyName { get; init; }
    public override string Describe() =>
        Loc.F("Maintain a powered, crewed station with four seats and two docking ports around {0}", BodyName);
    public override bool IsSatisfied(WorldState world, Vessel? candidate)
    {
        // Only a flown player vessel with a blueprint, outside interstellar space and in orbit per
        // the catalog's orbit objective, can qualify.
        if (candidate is null || candidate.Kind != VesselKind.Player || candidate.Blueprint is null || !candidate.HasFlown) return false;
        if (world.Galaxy.IsInterstellar(candidate.Id) ||
            !MissionEvaluator.CheckState(ProgramContractCatalog.OrbitObjective(BodyId), world, candidate)) return false;
        // Sums crew capacity and docking parts over every part that resolves; unresolved parts add
        // nothing. Solar, radioisotope or fuel cell parts all count as power. For example, two
        // 2-seat modules, two ports and one solar panel give seats 4, ports 2 and power true. The
        // vessel must then also carry living people and have at least one battery with positive
        // charge.
        int seats = 0, ports = 0; bool power = false;
        foreach (var part in candidate.Blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part); if (def is null) continue;
            seats += def.CrewCapacity; if (def.Docking is not null) ports++;
            power |= def.Solar is not null || def.Radioisotope is not null || def.FuelCell is not null;
        }
        return seats >= 4 && ports >= 2 && power && VesselKindPolicy.HasLivingPeople(candidate) &&
            candidate.State.BatteryChargeKwh.Values.Any(charge => charge > 0);
    }
}

public sealed class ProgramOrbitServiceObjective : ProgressObjective
{
    public override bool ResetsOnBreak => true;
    public required string BodyId { get; init; }
    public required string BodyName { get; init; }
    public override string Describe() => Loc.F("Operate a powered uncrewed satellite around {0} for {1:0} s", BodyName, TargetValue);
    /// <summary>
    /// Returns null when any condition fails, and otherwise the whole dtSeconds, matching the
    /// seconds shown in Describe. Unlike the station check, only solar or radioisotope parts count
    /// here, not fuel cells.
    /// </summary>
    public override double? TickDelta(WorldState world, Vessel candidate, double dtSeconds)
    {
        if (!candidate.HasFlown || world.Galaxy.IsInterstellar(candidate.Id) || !MissionCraftChecks.IsUncrewedProbe(candidate) ||
            !MissionEvaluator.CheckState(ProgramContractCatalog.OrbitObjective(BodyId), world, candidate) || candidate.Blueprint is null ||
            !candidate.State.BatteryChargeKwh.Values.Any(v => v > 0)) return null;
        var hasRadiant = candidate.Blueprint.Parts.Any(p => PartCatalog.Resolve(p) is { } d && (d.Solar is not null || d.Radioisotope is not null));
        return hasRadiant ? dtSeconds : null;
    }
}

public sealed class ProgramSurfaceDeliveryObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }
    public required string BodyName { get; init; }
    public double MinimumCargoKg { get; init; } = 100;
    public override string Describe() => Loc.F("Land at least {0:0} kg of stored equipment safely on {1}", MinimumCargoKg, BodyName);
    /// <summary>
    /// The landing check reuses this objective's Id. Cargo mass is DryMass times Count for every
    /// stored item that resolves to a part. For example, three 40 kg items give 120 kg, which meets
    /// the 100 kg default.
    /// </summary>
    public override bool IsSatisfied(WorldState world, Vessel? candidate)
    {
        if (candidate is null || !candidate.HasFlown || candidate.Kind != VesselKind.Player ||
            !MissionEvaluator.CheckState(new LandOnBodyObjective { Id = Id, BodyId = BodyId }, world, candidate)) return false;
        double mass = 0;
        foreach (var part in candidate.State.InventoryByPart.Values.SelectMany(v => v))
            if (PartCatalog.Resolve(part.Part) is { } def) mass += def.DryMass * part.Count;
        return mass >= MinimumCargoKg;
    }
}

public sealed class ProgramTransferObjective : MissionObjective
{
    public TransferResource Resource { get; init; }
    public double Quantity { get; init; }
    public string? BodyId { get; init; }
    public bool RequireSeparateLaunches { get; init; } = true;
    public override string Describe() => Resource == TransferResource.Fuel
        ? Loc.F("Transfer {0:0} kg of fuel between separately launched spacecraft", Quantity)
        : Loc.F("Transfer {0:0.##} kWh between separately launched spacecraft", Quantity);
    /// <summary>
    /// The event's kind must match, with a positive finite quantity. The source vessel must exist,
    /// must equal the candidate when one is given, must orbit BodyId when that is set, and needs at
    /// least two lineage ids when separate launches are required. The moved quantity is not
    /// compared with Quantity here.
    /// </summary>
    public bool Matches(ResourceTransferredEvent movement, WorldState world, Vessel? candidate)
    {
        if (movement.Kind != Resource || movement.Quantity <= 0 || !double.IsFinite(movement.Quantity)) return false;
        var source = world.ById(movement.VesselId);
        return source is not null && (candidate is null || candidate.Id == source.Id) &&
            (BodyId is null || source.PrimaryBody.Id == BodyId) && (!RequireSeparateLaunches || source.LaunchLineageIds.Count >= 2);
    }
}

public sealed class ProgramEngineeringObjective : EventObjective
{
    public ProgramEngineeringEventKind Kind { get; init; }
    /// <summary>
    /// Any kind other than the three named maps to colony refuel events, both here and in Matches
    /// and Describe.
    /// </summary>
    public override Type EventType => Kind switch
    {
        ProgramEngineeringEventKind.FittedPart => typeof(EvaCraftReshapedEvent),
        ProgramEngineeringEventKind.ConstructedParts => typeof(EvaWeldedEvent),
        ProgramEngineeringEventKind.InventoryStored => typeof(EvaItemMovedEvent),
        _ => typeof(ColonyRefueledEvent)
    };
    /// <summary>
    /// Each event must show real work: at least one added part, one welded part, an item stored, or
    /// a refuel of at least 100 kg.
    /// </summary>
    public override bool Matches(SimEvent e) => Kind switch
    {
        ProgramEngineeringEventKind.FittedPart => e is EvaCraftReshapedEvent { AddedPartIds.Count: > 0 },
        ProgramEngineeringEventKind.ConstructedParts => e is EvaWeldedEvent { PartCount: > 0 },
        ProgramEngineeringEventKind.InventoryStored => e is EvaItemMovedEvent { Stored: true },
        _ => e is ColonyRefueledEvent { Kg: >= 100 }
    };
    public override string Describe() => Kind switch
    {
        ProgramEngineeringEventKind.FittedPart => Loc.T("Add new equipment to a craft with BUILD during EVA"),
        ProgramEngineeringEventKind.ConstructedParts => Loc.T("Construct and weld a real part during EVA"),
        ProgramEngineeringEventKind.InventoryStored => Loc.T("Deliver equipment from an EVA bag into a craft's storage"),
        _ => Loc.T("Refuel a landed craft with at least 100 kg from a colony")
    };
}
