/*
 * Immutable records hold one snapshot of session state: session-wide counters, time, terrain and
 * bodies, plus a list of per-domain checkpoints that may each carry their own system environment.
 * The trailing dictionaries and journey lists default to null, so a checkpoint can be built
 * without them.
 */
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Authoritative runtime state captured at one simulator quiescence epoch.</summary>
internal sealed record SessionRestartCheckpoint(
    ulong RootDomain,
    ulong NextDomain,
    double NetworkTime,
    System.Guid SpawnSession,
    ulong NextSpawnScope,
    int NextScheduleIndex,
    ulong TerrainSequence,
    SolarSystem Terrain,
    CanonicalBodyHistory Bodies,
    string SafeZones,
    IReadOnlyList<RestartDomainCheckpoint> Domains,
    IReadOnlyDictionary<string, string>? LastFlown = null,
    IReadOnlyDictionary<string, DormantStellarSystem>? Archives = null,
    IReadOnlyList<RestartJourneyCheckpoint>? Journeys = null,
    IReadOnlyList<RestartJourneyCheckpoint>? ParkedFormations = null,
    IReadOnlyDictionary<string, string>? Riders = null);

/// <summary>
/// Per-domain snapshot. CatchUpTarget, WarpBeforeCatchUp and DeferredWarp are nullable, so a domain
/// can be captured without them; DeferredWarp pairs a rate with a level.
/// </summary>
internal sealed record RestartDomainCheckpoint(
    ulong Id,
    ulong Epoch,
    EncounterSimulator Encounter,
    EncounterDomainClock Clock,
    ulong? CatchUpTarget,
    int? WarpBeforeCatchUp,
    (double Rate, int Level)? DeferredWarp,
    double ScheduledRate,
    double SchedulerRate,
    RestartSystemEnvironment? Environment = null);

/// <summary>
/// Terrain and body history for one system, identified by SystemId with its own TerrainSequence,
/// held apart from the session-level terrain fields.
/// </summary>
internal sealed record RestartSystemEnvironment(
    string SystemId,
    ulong TerrainSequence,
    SolarSystem Terrain,
    CanonicalBodyHistory Bodies);
