/*
 * Reports one command's id, state and completion tick.
 */
namespace GarleZa.Net.Authority;

public readonly record struct PilotCommandReceipt(
    ulong Id,
    CommandState State,
    ulong CompletionTick);
