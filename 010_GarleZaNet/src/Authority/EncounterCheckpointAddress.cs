/*
 * Checkpoint address of session, domain, epoch and environment, valid only when all four are
 * non-empty or nonzero.
 */
using System.Buffers;
using System.Text.Json;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

internal readonly record struct EncounterCheckpointAddress(
    Guid Session,
    ulong Domain,
    ulong Epoch,
    ulong Environment)
{
    internal bool IsValid => Session != Guid.Empty && Domain > 0 && Epoch > 0 && Environment > 0;
}
