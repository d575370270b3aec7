namespace GarleZa.Core.Orbit;

/// <summary>
/// A reviewable gravity-assist candidate: a departure burn at the active vessel,
/// one assist, and a final encounter with the goal. <see cref="TrajectoryLegs"/> covers the three
/// Keplerian arcs in order.
/// </summary>
public sealed record GravityAssistProposal
{
	/// <summary>The vessel the proposed departure burn stages from.</summary>
	public required string ActiveVesselId { get; init; }

	/// <summary>The body the proposal departs from.</summary>
	public required string DepartureBodyId { get; init; }

	/// <summary>The body the spacecraft swings past.</summary>
	public required string AssistBodyId { get; init; }

	/// <summary>The body the final encounter happens around.</summary>
	public required string FinalBodyId { get; init; }

	/// <summary>How the flyby changes the arrival-to-departure velocity vector.</summary>
	public required GravityAssistEffect Effect { get; init; }

	/// <summary>The direct transfer's delta-v this proposal is measured against, in metres per second.</summary>
	public required double DirectDeltaV { get; init; }

	/// <summary>The delta-v this proposal spends, in metres per second.</summary>
	public required double AssistedDeltaV { get; init; }

	/// <summary>The epoch time at which the spacecraft leaves the assist body's sphere of influence.</summary>
	public required double AssistExitTime { get; init; }

	/// <summary>The epoch time at which the spacecraft reaches the final body's sphere of influence.</summary>
	public required double FinalEncounterTime { get; init; }

	/// <summary>The departure burn that puts this spacecraft on the assist arc.</summary>
	public required TransferSolution DepartureSolution { get; init; }

	/// <summary>The legs of the assisted path, in traversal order.</summary>
	public required IReadOnlyList<PatchedConicsChain.WalkLeg> TrajectoryLegs { get; init; }

	/// <summary>The velocity the assisted path avoids spending, in metres per second.</summary>
	public double DeltaVSaving => DirectDeltaV - AssistedDeltaV;

	/// <summary>The epoch time at which the spacecraft enters the assist body's sphere of influence.</summary>
	public double AssistEntryTime => AssistLeg is { } leg ? leg.EpochEvalTime : double.NaN;

	/// <summary>The assist leg of <see cref="TrajectoryLegs"/>, or <see langword="null"/> when the path has none.</summary>
	public PatchedConicsChain.WalkLeg? AssistLeg
	{
		get
		{
			// Scanned afresh on every read; the first leg around the assist body wins, so a path
			// that revisits it reports the first visit.
			foreach (PatchedConicsChain.WalkLeg leg in TrajectoryLegs)
			{
				// Legs are matched by body id, not by reference.
				if (leg.Primary.Id == AssistBodyId)
					return leg;
			}

			// A null here makes AssistEntryTime NaN instead of throwing.
			return null;
		}
	}
}
