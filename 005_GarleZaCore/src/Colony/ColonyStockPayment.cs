/*
 * Pays a cost by splitting it per resource: StockShare covers what accessible colony stock can,
 * and the rest must come from a TransportedSupply. TryPay checks the supply before touching stock,
 * spends the stock through ColonyStockBook.TrySpend, captures the supply's payment state, then
 * spends the supply and refunds the stock debit if that fails. The resulting receipt can undo both
 * sides once.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

// Pays a cost from colony stock first and from transported supply for the rest.
public static class ColonyStockPayment
{
	// The part of a cost that stock can cover, per resource.
	public static MaterialBill StockShare(MaterialBill cost, MaterialBill stock)
		=> new(
			Math.Min(cost.Metal, stock.Metal),
			Math.Min(cost.Rare, stock.Rare),
			Math.Min(cost.Exotic, stock.Exotic),
			Math.Min(cost.Fuel, stock.Fuel));

	/// <summary>True when colony production is on and the player's resources are not unlimited.</summary>
	public static bool Required(WorldState world, string playerKey)
		=> ColonyProduction.Enabled(world) && !world.ResourcesUnlimitedFor(playerKey);

	/// <summary>
	/// A non-null invalid player key yields zero instead of reaching AvailableFor, whose key check
	/// would throw.
	/// </summary>
	public static MaterialBill Available(WorldState world, string bodyId, string playerKey)
		=> playerKey is null || ColonySharing.ValidId(playerKey)
			? world.ColonyStocks.AvailableFor(bodyId, playerKey, world.ColonySharing)
			: MaterialBill.Zero;

	public static ColonyStockSummary Summary(
		WorldState world, string bodyId, string playerKey)
		=> playerKey is null || ColonySharing.ValidId(playerKey)
			? world.ColonyStocks.SummaryFor(
				bodyId, playerKey, world.ColonySharing)
			: default;

	/// <summary>Takes stock first. Physical cost is exactly the uncovered remainder.</summary>
	public static bool TryPay(
		WorldState world,
		string bodyId,
		string playerKey,
		MaterialBill cost,
		TransportedSupply? supply,
		out ColonyStockPaymentReceipt? receipt,
		bool allowStock = true)
	{
		receipt = null;
		if (!ColonyProduction.RunsIn(world) || !ColonyStockBook.Valid(cost) ||
			(playerKey is not null && !ColonySharing.ValidId(playerKey)))
			return false;
		// With a cost of 10 metal and 4 in accessible stock, 4 comes from stock and the physical
		// remainder is 6.
		var available = allowStock
			? StockShare(cost, Available(world, bodyId, playerKey))
			: MaterialBill.Zero;
		var physical = ColonyStockBook.Positive(cost - available);
		if (!physical.IsZero && (supply is null ||
			!Covers(supply.Available, physical))) return false;
		// Captured before the supply is spent so the receipt can later restore it; not captured
		// when the supply is not charged.
		var physicalState = physical.IsZero ? null : supply!.CapturePaymentState();
		if (!world.ColonyStocks.TrySpend(
			bodyId, playerKey, available, world.ColonySharing, out var debit) ||
			debit is null) return false;
		// A failed supply spend gives back the stock already taken, so the call leaves no
		// half-paid state.
		if (!physical.IsZero && !supply!.Spend(physical))
		{
			world.ColonyStocks.TryRefund(debit);
			return false;
		}
		receipt = new ColonyStockPaymentReceipt(
			world.ColonyStocks, debit, supply, physicalState);
		return true;
	}

	/// <summary>
	/// Unlike the book's private check, this one also rejects a negative or non-finite bill.
	/// </summary>
	public static bool Covers(MaterialBill have, MaterialBill cost)
		=> ColonyStockBook.Valid(have) && ColonyStockBook.Valid(cost) &&
			have.Metal >= cost.Metal && have.Rare >= cost.Rare &&
			have.Exotic >= cost.Exotic && have.Fuel >= cost.Fuel;
}

/// <summary>One-shot rollback of a payment from stock and supply.</summary>
public sealed class ColonyStockPaymentReceipt
{
	private readonly ColonyStockBook _stocks;
	private readonly ColonyStockDebit _debit;
	private readonly TransportedSupply? _supply;
	private readonly TransportedSupply.PaymentState? _physical;

	internal ColonyStockPaymentReceipt(ColonyStockBook stocks,
		ColonyStockDebit debit, TransportedSupply? supply,
		TransportedSupply.PaymentState? physical)
	{
		_stocks = stocks;
		_debit = debit;
		_supply = supply;
		_physical = physical;
	}

	/// <summary>
	/// Stock is refunded first; if that fails because the debit was already refunded or a restore
	/// intervened, the supply is not restored either.
	/// </summary>
	public bool RefundImmediately()
	{
		if (!_stocks.TryRefund(_debit)) return false;
		if (_physical != null) _supply!.RestorePaymentState(_physical);
		return true;
	}
}
