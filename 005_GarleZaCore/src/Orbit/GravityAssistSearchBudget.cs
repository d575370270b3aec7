namespace GarleZa.Core.Orbit;

/// <summary>
/// Bounds a gravity-assist search. Every flyby the search models debits one step.
/// </summary>
public sealed class GravityAssistSearchBudget
{
	/// <summary>The step limit used when the caller gives none.</summary>
	public const int DefaultSteps = 8000;

	private readonly Action? _onStep;

	/// <summary>Bounds the search to <paramref name="steps"/> modelled flybys.</summary>
	public GravityAssistSearchBudget(int steps = DefaultSteps) : this(steps, onStep: null)
	{
	}

	internal GravityAssistSearchBudget(int steps, Action? onStep)
	{
		// Zero or negative limits are rejected, so a new budget always allows at least one step.
		if (steps <= 0)
			throw new ArgumentOutOfRangeException(nameof(steps));

		Limit = steps;
		_onStep = onStep;
	}

	/// <summary>The largest number of flybys the search may model.</summary>
	public int Limit { get; }

	/// <summary>The flybys the search has modelled so far.</summary>
	public int Used { get; private set; }

	/// <summary>True once the search has spent every step and may not model another.</summary>
	public bool IsExhausted => Used >= Limit;

	/// <summary>
	/// Debits one step, reporting the spend through <see cref="_onStep"/>.
	/// </summary>
	internal void Spend()
	{
		// Overspending throws instead of continuing; callers poll IsExhausted to stop cleanly
		// first.
		if (Used >= Limit)
			throw new ExhaustedException();

		Used++;
		// Runs after the increment, so the callback already sees the new Used.
		_onStep?.Invoke();
	}

	internal sealed class ExhaustedException() : Exception("Gravity-assist search budget exhausted.");
}
