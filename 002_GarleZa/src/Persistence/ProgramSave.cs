/*
 * Holds a copy of a program's rules, balances, ledger, researched technologies, contracts and
 * milestones, so it can be saved and turned back into a ProgramState. Capture copies the live
 * state into new lists and snapshots. Restore checks the version and rebuilds a ProgramState from
 * the stored values.
 */
using GarleZa.Core.Career;

namespace GarleZa.Persistence;

/// <summary>A faithful snapshot of mutable career business rules and ledger data.</summary>
public sealed record ProgramSave
{
    /// <summary>
    /// Version 1 saves cannot carry debt or gross income, as Restore enforces.
    /// </summary>
    public const int CurrentVersion = 2;

    public int Version { get; init; } = CurrentVersion;
    public ProgramRules Rules { get; init; } = ProgramRules.Sandbox;
    public long Funds { get; init; }
    public int Science { get; init; }
    public long AdvanceDebt { get; init; }
    public string? LaunchCheckpointId { get; init; }
    public IReadOnlyList<ProgramTransaction> Transactions { get; init; } = [];
    public IReadOnlyList<string> ResearchedTechnologyIds { get; init; } = [];
    public ProgramContractsState Contracts { get; init; } = new(null, 1, null);
    public ProgramMilestonesState Milestones { get; init; } = new(null);

    /// <summary>
    /// A null state gives a null save. Transactions and technology ids go into new lists, so later
    /// additions to the live economy's collections do not appear in this save. Version keeps its
    /// CurrentVersion default.
    /// </summary>
    public static ProgramSave? Capture(ProgramState? state)
    {
        return state is null
            ? null
            : new ProgramSave
            {
                Rules = state.Rules,
                Funds = state.Economy.Funds,
                Science = state.Economy.Science,
                AdvanceDebt = state.Economy.AdvanceDebt,
                LaunchCheckpointId = state.LaunchCheckpointId,
                Transactions = new List<ProgramTransaction>(state.Economy.Transactions.Values),
                ResearchedTechnologyIds =
                    new List<string>(state.Economy.ResearchedTechnologyIds),
                Contracts = state.Contracts.Snapshot(),
                Milestones = state.Milestones.Snapshot()
            };
    }

    /// <summary>Restores the supported envelope, including version validation.</summary>
    public ProgramState Restore()
    {
        // A version outside 1 to 2 is rejected. Version 1 passes only when AdvanceDebt is 0 and no
        // transaction has a nonzero DebtDelta or GrossIncome. For example, a version 1 save with
        // one transaction whose GrossIncome is 500 throws.
        if (Version is < 1 or > CurrentVersion ||
            (Version == 1 && (AdvanceDebt != 0 ||
                              Transactions.Any(t => t.DebtDelta != 0 || t.GrossIncome != 0))))
        {
            throw new ArgumentException("Unsupported space program version.");
        }

        // Passes fresh Snapshot() results of the stored contracts and milestones rather than the
        // stored objects themselves.
        return new ProgramState(Rules,
            ProgramEconomy.FromSnapshot(Funds, Science, Transactions,
                ResearchedTechnologyIds, AdvanceDebt),
            Contracts.Snapshot(), Milestones.Snapshot(), LaunchCheckpointId);
    }
}
