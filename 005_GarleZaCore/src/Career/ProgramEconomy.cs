/*
 * Keeps campaign credits, science, advance debt and researched technology as a ledger that changes
 * only through receipts keyed by id. TryApply validates a receipt and treats a replay of an
 * identical receipt as a harmless confirmation. It computes all new totals before committing any
 * of them. TryAward builds an income receipt that sends part of the gross to debt repayment, then
 * passes it through TryApply. Snapshot and RestoreFrom copy the whole state for rollback, and
 * FromSnapshot rebuilds a ledger from saved parts, rejecting inconsistent data.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Career;

/// <summary>
/// One committed campaign economy transaction. Ids are stable receipts: replaying
/// the same id must be harmless even when the world clock has moved on.
/// </summary>
public sealed record ProgramTransaction(
    string Id,
    long FundsDelta,
    int ScienceDelta,
    string? ResearchTechnologyId = null,
    long DebtDelta = 0,
    long GrossIncome = 0);

/// <summary>Deterministic Program-only credits, raw science and receipt ledger.</summary>
public sealed class ProgramEconomy
{
    /// <summary>
    /// Ordinal comparison, so ids that differ only by letter case are separate receipts.
    /// </summary>
    private readonly Dictionary<string, ProgramTransaction> _transactions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _technology = new(StringComparer.Ordinal);

    public ProgramEconomy(long funds = 0, int science = 0, long advanceDebt = 0)
    {
        if (funds < 0) throw new ArgumentOutOfRangeException(nameof(funds));
        if (science < 0) throw new ArgumentOutOfRangeException(nameof(science));
        if (advanceDebt < 0) throw new ArgumentOutOfRangeException(nameof(advanceDebt));
        Funds = funds;
        Science = science;
        AdvanceDebt = advanceDebt;
    }

    public long Funds { get; private set; }
    public int Science { get; private set; }
    public long AdvanceDebt { get; private set; }
    public IReadOnlyDictionary<string, ProgramTransaction> Transactions => _transactions;
    public IReadOnlySet<string> ResearchedTechnologyIds => _technology;

    /// <summary>Applies or confirms a receipt. Any ledger value remains read-only.</summary>
    public bool TryApply(ProgramTransaction transaction)
    {
        if (!ValidTransaction(transaction)) return false;
        // A replay succeeds only if the stored record equals the new one field by field. A
        // different transaction reusing an id is refused, and in both cases no totals change.
        if (_transactions.TryGetValue(transaction.Id, out var existing))
            return existing == transaction;
        // A research receipt may not name a technology that is already owned, so each technology
        // is bought once.
        if (transaction.ResearchTechnologyId is { } technologyId
            && (!ValidId(technologyId) || _technology.Contains(technologyId))) return false;

        long funds;
        int science;
        long debt;
        try
        {
            // All three sums are computed before any is assigned, so an overflow or a negative
            // result returns false and leaves everything unchanged. Example: Funds 100 with
            // FundsDelta -150 gives -50, which is rejected.
            funds = checked(Funds + transaction.FundsDelta);
            science = checked(Science + transaction.ScienceDelta);
            debt = checked(AdvanceDebt + transaction.DebtDelta);
        }
        catch (OverflowException) { return false; }
        if (funds < 0 || science < 0 || debt < 0) return false;
        Funds = funds;
        Science = science;
        AdvanceDebt = debt;
        _transactions.Add(transaction.Id, transaction);
        if (transaction.ResearchTechnologyId != null)
            _technology.Add(transaction.ResearchTechnologyId);
        return true;
    }

    /// <summary>Apply income after automatically repaying eligible advances.</summary>
    public bool TryAward(string receiptId, long grossFunds, int science, out ProgramTransaction? receipt)
    {
        receipt = null;
        if (grossFunds < 0 || science < 0 || !ValidId(receiptId)) return false;
        if (_transactions.TryGetValue(receiptId, out var existing))
        {
            // Two stored shapes count as the same award. The first is a receipt made by TryAward,
            // where FundsDelta equals the gross plus a non-positive DebtDelta. The second is a
            // plain receipt with no gross and no debt whose FundsDelta equals the gross. Repayment
            // is not recomputed, because the debt may have changed since the receipt was stored.
            var duplicate = (existing.GrossIncome == grossFunds
                && existing.ScienceDelta == science && existing.ResearchTechnologyId == null
                && existing.DebtDelta <= 0 && existing.FundsDelta == grossFunds + existing.DebtDelta)
                || (existing.GrossIncome == 0 && existing.DebtDelta == 0
                    && existing.FundsDelta == grossFunds && existing.ScienceDelta == science
                    && existing.ResearchTechnologyId == null);
            if (duplicate) receipt = existing;
            return duplicate;
        }
        // Example: debt 300 and gross 1000 give a repayment of min(300, 500) = 300. The receipt
        // then records FundsDelta 700, DebtDelta -300 and GrossIncome 1000.
        var debt = RepaymentFor(grossFunds);
        var award = new ProgramTransaction(receiptId, grossFunds - debt, science,
            null, -debt, grossFunds);
        if (!TryApply(award)) return false;
        receipt = award;
        return true;
    }

    /// <summary>Automatic campaign settings repay only half a positive award.</summary>
    public long RepaymentFor(long grossFunds)
    {
        if (grossFunds < 0) throw new ArgumentOutOfRangeException(nameof(grossFunds));
        // Integer division rounds down, so a gross of 7 repays at most 3. A zero debt repays
        // nothing.
        return Math.Min(AdvanceDebt, grossFunds / 2);
    }

    public ProgramEconomy Snapshot()
    {
        var snapshot = new ProgramEconomy();
        snapshot.RestoreFrom(this);
        return snapshot;
    }

    public void RestoreFrom(ProgramEconomy snapshot)
    {
        // Restoring from itself returns early; otherwise the clears below would empty the source
        // before it is copied.
        if (ReferenceEquals(this, snapshot)) return;
        Funds = snapshot.Funds;
        Science = snapshot.Science;
        AdvanceDebt = snapshot.AdvanceDebt;
        _transactions.Clear();
        // Receipts are immutable records, so sharing the same instances between ledgers is
        // harmless.
        foreach (var pair in snapshot._transactions) _transactions.Add(pair.Key, pair.Value);
        _technology.Clear();
        _technology.UnionWith(snapshot._technology);
    }

    /// <summary>Fully validate a save body before reconstructing the immutable ledger.</summary>
    public static ProgramEconomy FromSnapshot(long funds, int science,
        IEnumerable<ProgramTransaction> transactions, IEnumerable<string> technologyIds,
        long advanceDebt = 0)
    {
        var result = new ProgramEconomy(funds, science, advanceDebt);
        foreach (var transaction in transactions)
        {
            // Funds and science come from the arguments and are not recomputed from the receipts.
            // Each receipt must be valid, name a valid technology id if it has one, and have an id
            // not seen before.
            if (!ValidTransaction(transaction)
                || transaction.ResearchTechnologyId is { } technologyItem
                    && !ValidId(technologyItem)
                || !result._transactions.TryAdd(transaction.Id, transaction))
                throw new ArgumentException(
                    "Invalid or duplicate program transaction.", nameof(transactions));
        }
        foreach (var technology in technologyIds)
        {
            if (!ValidId(technology) || !result._technology.Add(technology))
                throw new ArgumentException(
                    "Invalid or duplicate researched technology.", nameof(technologyIds));
        }
        // Every research receipt must name an owned technology, and no two receipts may name the
        // same one. Owned technology without a receipt is accepted.
        var receiptTechnology = new HashSet<string>(StringComparer.Ordinal);
        foreach (var transaction in result._transactions.Values)
        {
            if (transaction.ResearchTechnologyId is { } technology
                && (!result._technology.Contains(technology)
                    || !receiptTechnology.Add(technology)))
                throw new ArgumentException(
                    "Research receipt does not match owned technology.",
                    nameof(transactions));
        }
        return result;
    }

    private static bool ValidTransaction(ProgramTransaction transaction)
    {
        if (!ValidId(transaction.Id) || transaction.GrossIncome < 0) return false;
        // Income receipts: no research, science not negative, and a repayment between 0 and half
        // the gross. Funds must equal the gross minus the repayment. Example: gross 1000 with
        // DebtDelta -400 and FundsDelta 600 passes; DebtDelta -600 fails.
        if (transaction.GrossIncome > 0)
            return transaction.ResearchTechnologyId == null && transaction.ScienceDelta >= 0
                && transaction.DebtDelta <= 0
                && transaction.DebtDelta >= -(transaction.GrossIncome / 2)
                && transaction.FundsDelta == transaction.GrossIncome + transaction.DebtDelta;
        // Without gross income, a receipt either leaves debt unchanged or is an advance. An
        // advance adds equal funds and debt and carries no science or research.
        return transaction.DebtDelta == 0
               || (transaction.DebtDelta > 0 && transaction.FundsDelta == transaction.DebtDelta
                   && transaction.ScienceDelta == 0 && transaction.ResearchTechnologyId == null);
    }

    /// <summary>
    /// Ids must be non-blank, at most 160 characters, carry no leading or trailing whitespace, and
    /// contain no CR, LF or NUL.
    /// </summary>
    private static bool ValidId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value!.Length <= 160
           && value == value.Trim() && value.IndexOfAny(['\r', '\n', '\0']) < 0;
}
