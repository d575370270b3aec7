/*
 * Identifies a pilot command, its tick, required input sequence, and hull revision.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

public readonly record struct PilotCommandHeader(ulong Id, ulong Tick, ulong RequiredInputSequence,
    ulong TopologyRevision);
