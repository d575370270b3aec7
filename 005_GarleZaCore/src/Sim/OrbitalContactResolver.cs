/*
 * Detects and resolves contacts between vessels that orbit the same primary body, once per
 * simulation tick. Tick builds one candidate per eligible vessel and sorts them by body and then
 * by left edge. It sweeps the sorted list, using a band grid when a body has many candidates, and
 * filters pairs with cheap reach tests before the part-polygon narrowphase. The narrowphase checks
 * the current pose first, then a translating or rotating sweep backwards in time. Any contact goes
 * to ResolveContact, which may dock, pass through, bounce, shatter or exclude interlocked parts.
 * Pair guards (timed suppressions and part exclusions keyed by an ordered "a|b" string) live on
 * WorldState; scratch collections are thread-static, so concurrent ticks on different threads do
 * not share buffers.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GarleZa.Core.Sim;

public static partial class OrbitalContactResolver
{
	/// <summary>
	/// Added to the sum of both bounding radii in every reach test, so pairs within half a metre of
	/// touching still reach the narrowphase.
	/// </summary>
	private const double BroadphaseSlopMetres = 0.5;
	/// <summary>
	/// Polygons must overlap by more than this on every separating axis to count as in contact, and
	/// bounding-box tests are padded by it, so exactly touching parts neither report contact nor
	/// get culled early.
	/// </summary>
	private const double ContactEpsilonMetres = 0.0001;
	/// <summary>
	/// Restitution used only for the first impulse in BouncePair; the follow-up solver passes,
	/// relaxation and shock propagation all use zero.
	/// </summary>
	private const double LowSpeedRestitution = 0.08;
	private const double RestitutionSpeedThreshold = 0.5;
	private const double SeparationSlopMetres = 0.02;
	/// <summary>
	/// A hull counts as small when radius times this is at most SeparationSlopMetres, which works
	/// out to a radius of 0.02 / 0.05 = 0.4 m or less.
	/// </summary>
	private const double SmallHullSlopFraction = 0.05;
	private const double StaticSupportSpeed = 0.02;
	private const double StaticSupportSpin = 0.005;
	private const double ContactFrictionCoefficient = 0.6;
	/// <summary>
	/// Per-second rate for exponential spin decay of an awake vessel touching a sleeping one; over
	/// a 0.02 s step the factor is exp(-0.05), about 0.951.
	/// </summary>
	private const double RestingContactAngularDampingPerSecond = 2.5;
	/// <summary>
	/// Per-second rate for spin decay in a gentle pair near the surface; over a 0.02 s step the
	/// factor is exp(-0.1), about 0.905.
	/// </summary>
	private const double AwakeStackAngularDampingPerSecond = 5.0;
	private const int ContactSolverIterations = 4;
	/// <summary>
	/// Impact speed at or above which a pair involving a host-frozen vessel passes through instead
	/// of bouncing, and is then suppressed for FrozenPassThroughLatchSeconds.
	/// </summary>
	private const double FrozenPassThroughSpeed = 8.0;
	private const double FrozenPassThroughLatchSeconds = 60.0;
	/// <summary>
	/// Minimum dot product of a contact normal with the away-from-body axis for that contact to
	/// count as support, about 75.5 degrees from straight up. MayHaveEnteredDuringSweep also
	/// compares squared relative speed against it, giving 0.5 m/s there.
	/// </summary>
	internal const double RestingSupportNormalDot = 0.25;
	private const double StackStabilityMarginMetres = 0.03;
	private const double TangentialDamageWeight = 0.5;
	private const double HeavyContactMassRatio = 5.0;
	/// <summary>
	/// The next three constants bound the recursive rotating sweep: its depth, its total node count
	/// per polygon pair, and how many early nodes use the fine tolerance before it switches to the
	/// coarse one.
	/// </summary>
	private const int MaxRotationSweepDepth = 48;
	private const int MaxRotationSweepNodes = 256;
	private const int FineRotationSweepNodes = 32;
	private const double CoarseRotationSweepToleranceMeters = 0.005;
	/// <summary>
	/// The translating sweep evaluates contact 0.1% of the overlap interval past the entry point,
	/// so the pose it tests actually overlaps rather than just touching.
	/// </summary>
	private const double SweepInteriorFraction = 0.001;
	/// <summary>
	/// Entries within this fraction of the sweep start do not count as fresh in
	/// FindTranslatingContact; the same value pads the Y reach test so the grid and the pair loop
	/// agree.
	/// </summary>
	private const double FreshEntryFraction = 1e-06;
	/// <summary>
	/// Cosine of roughly 10 degrees: an entry normal this close to the current normal is treated as
	/// the same face.
	/// </summary>
	private const double SameFaceNormalDot = 0.985;
	private const int SweepIntervalRefinements = 8;
	public const double SeparationCollisionSuppressionSeconds = 0.75;
	private const double ExclusionClearanceMargin = 0.05;
	/// <summary>
	/// Sweep time cap: Tick clamps dt to it, candidate reach allows this much travel, and
	/// IsPairBeyondAllReach looks back over it before dropping guards.
	/// </summary>
	internal const double MaxContactSweepSeconds = 2.0;
	private const double SupportAxisToleranceMetres = 0.01;
	/// <summary>
	/// A later solver pass whose normal points more than 120 degrees away from the first normal
	/// marks the bounce as reversed.
	/// </summary>
	private const double ReversedNormalDot = -0.5;
	/// <summary>
	/// In ExcludeIfInterlocked, the overlap must shrink by at least this fraction of its excess
	/// over the slop for the pair not to count as interlocked.
	/// </summary>
	private const double InterlockProgressFraction = 0.1;
	private const double MaxManifoldCondition = 1000.0;
	private const int ManifoldSolverIterations = 8;
	private const double MinimumManifoldSpanMetres = 0.02;
	private const double GroundBlockSupportMarginMetres = 0.1;
	private const double GroundBlockNormalDot = 0.7;
	private const double StandingFloorNormalCos = 0.8;
	/// <summary>
	/// Size limit for each thread's pair-key caches; when a cache reaches it, the cache is cleared
	/// in full rather than trimmed.
	/// </summary>
	private const int MaximumCachedPairKeys = 4096;

	/// <summary>
	/// Thread-static so that snapshots taken by concurrent ticks on different threads stay
	/// separate; the same holds for every ThreadStatic field below.
	/// </summary>
	[ThreadStatic]
	private static HashSet<Vessel>? _shatterBefore;

	/// <summary>
	/// Running count of polygon pairs examined by ExcludeSpawnOverlaps on this thread; it is only
	/// ever increased here.
	/// </summary>
	[ThreadStatic]
	internal static long SpawnOverlapPolygonPairs;

	[ThreadStatic]
	private static List<string>? _exclusionPruneScratch;

	[ThreadStatic]
	private static Dictionary<string, Vessel>? _guardVesselScratch;

	/// <summary>
	/// Maps an ordinally ordered id tuple to its joined key string, so repeated guard lookups do
	/// not allocate a new string.
	/// </summary>
	[ThreadStatic]
	private static Dictionary<(string, string), string>? t_pairKeys;

	/// <summary>
	/// Reverse cache from a key string to its two ids, filled by TrySplitPairKey.
	/// </summary>
	[ThreadStatic]
	private static Dictionary<string, (string, string)>? t_splitPairKeys;

	[ThreadStatic]
	private static List<string>? _expiredGuardScratch;

	/// <summary>
	/// Set through SweepGridScope; when true, SweepGrid.Build declines to build and the pair loop
	/// scans candidates linearly.
	/// </summary>
	[ThreadStatic]
	private static bool t_sweepGridDisabled;

	[ThreadStatic]
	private static long t_sweepGridsBuilt;

	[ThreadStatic]
	private static long t_sweepGridsDense;

	/// <summary>
	/// Runs one contact pass over the world. Guards are pruned first. Each eligible vessel becomes
	/// a candidate that records its reach and whether it has stayed asleep and unchanged since the
	/// last pass. Sorted candidates are paired within reach, and every contact found is resolved in
	/// scan order. Resting pairs are relaxed afterwards and vessels moved by contact are settled on
	/// the ground. A zero or negative dt does nothing, not even guard pruning.
	/// </summary>
	public static void Tick(WorldState state, double dt, Action<string>? debugLog = null, bool preferSelectedDockHost = true)
	{
		if (dt <= 0.0)
		{
			return;
		}

		using (HostProfile.Measure("Contact.PruneGuards"))
		{
			// Expired suppressions and stale exclusions are removed before the count check, so a
			// world that drops to one vessel still sheds its guards.
			PruneGuards(state);
		}

		if (state.Vessels.Count < 2)
		{
			return;
		}

		// Split pieces must receive their source's exclusions before any pair is tested, or a
		// piece spawned inside a partner would register a collision on its first pass.
		InheritSplitExclusions(state);
		// Both lists are thread-static and reused across ticks. They are cleared here and again
		// after use, so nothing from a previous tick leaks into this one.
		List<Vessel> movedByContact = MovedByContact;
		movedByContact.Clear();
		List<RestingPair> restingPairs = RestingPairs;
		restingPairs.Clear();

		// The sweep never reaches back more than MaxContactSweepSeconds; for example, dt = 5 s
		// gives sweepDt = 2 s, while dt = 0.02 s is kept as it is.
		double sweepDt = Math.Min(dt, MaxContactSweepSeconds);
		Workspace workspace = Workspaces.GetValue(state, CreateWorkspace);
		List<ContactCandidate> candidates = workspace.Candidates;
		candidates.Clear();
		// The pass number stamps sleeper records; a record counts as continuous only when its
		// stamp equals pass - 1.
		long pass = ++workspace.Pass;
		if (candidates.Capacity < state.Vessels.Count)
		{
			candidates.Capacity = state.Vessels.Count;
		}
		for (int v = 0; v < state.Vessels.Count; v++)
		{
			Vessel vessel = state.Vessels[v];
			if (!ShouldConsider(vessel))
			{
				continue;
			}
			// A sleeping vessel is settled only when last pass's record matches exactly: same
			// precise position, same angle, same blueprint object, same joint version, and no
			// deployable or cargo bay moving. The record is rewritten below on every pass,
			// whatever the result.
			bool settled = false;
			if (vessel.Sleeping)
			{
				settled = workspace.Sleepers.TryGetValue(vessel, out (PreciseVec2 Position, double Angle, GridBlueprint Blueprint, int Joints, long Pass) seen)
					&& seen.Pass == pass - 1
					&& seen.Position.Equals(vessel.State.PrecisePosition)
					&& seen.Angle == vessel.State.Angle
					&& ReferenceEquals(seen.Blueprint, vessel.Blueprint)
					&& seen.Joints == vessel.State.JointAngle.Version
					&& !vessel.HasDeployableInMotion
					&& !vessel.HasCargoBayInMotion;
				workspace.Sleepers[vessel] = (vessel.State.PrecisePosition, vessel.State.Angle, vessel.Blueprint, vessel.State.JointAngle.Version, pass);
			}
			// Reach includes the vessel's travel over the maximum sweep plus the frame's slack on
			// each axis, so later X and Y reject tests stay conservative.
			candidates.Add(new ContactCandidate(vessel, VesselCollisionGeometry.BoundingRadius(vessel), vessel.State.Velocity.Length, LocalFrame.SweepSlack(vessel.State), LocalFrame.SweepSlackY(vessel.State), settled));
		}
		PruneSleeperRecords(workspace, pass, state.Vessels.Count);
		// The sort reuses last pass's order as a starting point. SweepOrder groups candidates by
		// body id, then by MinX, then by vessel id, which the break tests below depend on.
		CoherentSort.Sort(candidates, workspace.SortScratch, workspace.SortedLastPass, default(SweepOrder));
		// Holds vessels removed from the world during this pass, so no later pair touches them; it
		// is allocated only when that first happens.
		HashSet<Vessel>? used = null;
		bool fastPaths = !SimFastPaths.Disabled;
		Span<ContactCandidate> sorted = CollectionsMarshal.AsSpan(candidates);
		SweepGrid grid = workspace.Grid;
		grid.Reset();
		for (int ia = 0; ia < sorted.Length; ia++)
		{
			ref readonly ContactCandidate ca = ref sorted[ia];
			Vessel a = ca.Vessel;
			if (used != null && used.Contains(a))
			{
				continue;
			}
			// With fast paths on, a's local frame is built lazily, only once a pair survives the
			// cheap column tests.
			bool frameReady = !fastPaths;
			LocalFrame frame = fastPaths ? default : LocalFrame.Around(a.State);
			// Right edge of a's reach. Because candidates are sorted by MinX within a body, the
			// first b whose MinX (X - Reach) lies past this edge ends the inner loop.
			double aMax = (fastPaths ? ca.X : a.State.Position.X) + ca.Reach;
			bool gridActive = false;
			if (fastPaths)
			{
				// A grid covers the whole run of candidates that share one primary, so it is built
				// at most once per run; Covers stays true for short runs even when Build declines,
				// which prevents rebuilding.
				if (!grid.Covers(ia))
				{
					grid.Build(sorted, ia);
				}
				if (grid.Valid)
				{
					grid.Begin(ia);
					gridActive = true;
				}
			}
			for (int ib = ia + 1; ib < sorted.Length; ib++)
			{
				if (gridActive && fastPaths)
				{
					// The grid skips forward to the next candidate in a's band or an adjacent
					// band, at or after ib; int.MaxValue means no candidates are left.
					ib = grid.Next(ib);
					if (ib == int.MaxValue)
					{
						break;
					}
				}
				ref readonly ContactCandidate cb = ref sorted[ib];
				Vessel b = cb.Vessel;
				if (fastPaths)
				{
					// Both columns are known before touching a vessel, so this
					// cheap frame test skips distant vessels without reading them.
					if (!ReferenceEquals(ca.Primary, cb.Primary) || cb.X - cb.Reach > aMax)
					{
						break;
					}

					// Same vertical reach formula as the grid's band height, including the tiny
					// multiplier and FreshEntryFraction, so a pair the grid places in adjacent
					// bands is never rejected differently here.
					if (Math.Abs(ca.Y - cb.Y) > (ca.ReachY + cb.ReachY) * 1.000000001 + FreshEntryFraction)
					{
						continue;
					}

					// Cached world coordinates give a valid closest-approach test only when a's
					// frame is the world frame; otherwise the frame-based test below does the
					// work.
					if (ca.WorldFrame
						&& !BroadphaseMayTouch(new Vec2D(ca.X, ca.Y) - new Vec2D(cb.X, cb.Y), ca.Velocity - cb.Velocity, sweepDt, ca.BoundingRadius, cb.BoundingRadius))
					{
						continue;
					}
				}
				else if (!ReferenceEquals(a.PrimaryBody, b.PrimaryBody) || b.State.Position.X - cb.Reach > aMax)
				{
					break;
				}

				// b may be consumed by an earlier pair this pass; pair it no further.
				if (used != null && used.Contains(b))
				{
					continue;
				}

				// Once a resolve has turned fastPaths off, cached columns are stale, so the
				// vertical reject is redone here with live positions, as long as fast paths are
				// not globally disabled.
				if (!fastPaths && !SimFastPaths.Disabled
					&& Math.Abs(a.State.Position.Y - b.State.Position.Y) > (ca.ReachY + cb.ReachY) * 1.000000001 + FreshEntryFraction)
				{
					continue;
				}

				if (GrabberLinked(state, a, b))
				{
					continue;
				}

				if (!frameReady)
				{
					frame = LocalFrame.Around(a.State);
					frameReady = true;
				}

				// Checks whether the pair came within reach at any time during the last sweepDt
				// seconds, not only at the current pose.
				if (!BroadphaseMayTouch(in frame, a, b, sweepDt, ca.BoundingRadius, cb.BoundingRadius))
				{
					continue;
				}

				bool suppressed = IsPairSuppressed(state, a.Id, b.Id);
				HashSet<string>? excluded = ExclusionsFor(state, a.Id, b.Id);
				// Two sleeping vessels that have stayed put since last pass, with no guard to
				// expire, cannot have started touching, so the narrowphase is skipped.
				if (ca.Settled && cb.Settled && a.Sleeping && b.Sleeping && !suppressed && excluded == null)
				{
					continue;
				}

				ContactInfo? contact;
				// Timestamp and sweep counters are taken before the narrowphase, so
				// NoteNarrowphase can attribute elapsed time, steps and capped sweeps to this one
				// pair.
				long started = Stopwatch.GetTimestamp();
				SweepWorkspace tally = SweepWorkspace.Current;
				long stepsBefore = tally.Steps;
				long cappedBefore = tally.Capped;
				using (HostProfile.Measure("Contact.Narrowphase"))
				{
					// Passing suppressed as anyContactSuffices makes a suppressed pair stop at its
					// first overlap, since the contact is only checked for existence and not
					// resolved.
					contact = FindPartContactSwept(in frame, a, b, sweepDt, ca.BoundingRadius, cb.BoundingRadius, excluded, suppressed);
				}
				NoteNarrowphase(tally, a, b, started, stepsBefore, cappedBefore);
				if (contact == null)
				{
					// A suppressed pair that no longer touches has its suppression lifted at once,
					// rather than waiting for it to expire.
					if (suppressed)
					{
						ClearPairSuppression(state, a.Id, b.Id);
					}

					PruneExclusionsAfterQuery(state, in frame, a, b, excluded);
					continue;
				}

				// A suppressed pair that still overlaps is left alone, but its exclusion set is
				// still trimmed to the parts that remain near.
				if (suppressed)
				{
					PruneExclusionsAfterQuery(state, in frame, a, b, excluded);
					continue;
				}

				// Resolving moves vessels, so the cached candidate positions and velocities are
				// stale for the rest of this tick; fast paths and the grid stay off until Tick
				// returns.
				fastPaths = false;
				bool restingPair;
				using (HostProfile.Measure("Contact.Resolve"))
				{
					restingPair = ResolveContact(state, in frame, a, b, contact.Value, sweepDt, debugLog, preferSelectedDockHost, excluded);
				}
				// Docking or shattering can remove either vessel, so liveness is checked before
				// either one is used again.
				bool aliveA = state.ContainsVessel(a);
				bool aliveB = state.ContainsVessel(b);
				if (aliveA && aliveB)
				{
					if (restingPair)
					{
						restingPairs.Add(new RestingPair(a, b, excluded));
					}

					PruneExclusionsAfterQuery(state, in frame, a, b, excluded);
				}

				if (!aliveB)
				{
					(used ??= new HashSet<Vessel>()).Add(b);
				}

				// When a itself is gone, the inner loop for it ends; b may still pair with later
				// candidates unless it was removed too.
				if (!aliveA)
				{
					(used ??= new HashSet<Vessel>()).Add(a);
					break;
				}
			}
		}

		// A single resting pair was already resolved in the loop, so relaxing only matters when
		// several pairs can push on each other.
		if (restingPairs.Count > 1)
		{
			using (HostProfile.Measure("Contact.Relax"))
			{
				RelaxRestingPairs(state, restingPairs);
			}
		}

		restingPairs.Clear();

		if (movedByContact.Count > 0)
		{
			using (HostProfile.Measure("Contact.GroundAfter"))
			{
				SettleMovedOnGround(state, movedByContact);
			}
		}
	}

	private static Workspace CreateWorkspace(WorldState _)
	{
		return new Workspace();
	}

	internal static NarrowphasePair SlowestPair
	{
		get => SweepWorkspace.Current.Slowest;
	}
	internal static void ResetSlowestPair()
	{
		SweepWorkspace.Current.Slowest = default;
	}
	internal static long SweepSteps
	{
		get => SweepWorkspace.Current.Steps;
	}
	internal static long CappedSweeps
	{
		get => SweepWorkspace.Current.Capped;
	}
	/// <summary>
	/// Keeps, per thread, the single slowest narrowphase call since the last reset, with the part
	/// counts and the sweep steps and caps it added.
	/// </summary>
	private static void NoteNarrowphase(SweepWorkspace tally, Vessel a, Vessel b, long started, long stepsBefore, long cappedBefore)
	{
		double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
		if (elapsed <= tally.Slowest.Milliseconds)
		{
			return;
		}

		tally.Slowest = new NarrowphasePair(
			a.Id,
			a.Blueprint?.Parts.Count ?? 0,
			b.Id,
			b.Blueprint?.Parts.Count ?? 0,
			elapsed,
			tally.Steps - stepsBefore,
			tally.Capped - cappedBefore);
	}

	private readonly record struct RestingPair(Vessel A, Vessel B, HashSet<string>? Excluded);

	[ThreadStatic]
	private static Dictionary<Vessel, int>? _relaxContactCounts;

	/// <summary>
	/// Counts use reference equality, so two distinct vessel objects are counted separately
	/// whatever their Equals says.
	/// </summary>
	private static Dictionary<Vessel, int> RelaxContactCounts
	{
		get => _relaxContactCounts ?? (_relaxContactCounts = new Dictionary<Vessel, int>(ReferenceEqualityComparer.Instance));
	}

	[ThreadStatic]
	private static List<RestingPair>? _restingPairs;

	private static List<RestingPair> RestingPairs
	{
		get => _restingPairs ?? (_restingPairs = []);
	}

	/// <summary>
	/// Resting pairs are in tick scan order. Passes alternate direction, so a
	/// stack takes one layer per pass regardless of scan order.
	/// </summary>
	private const int RestingRelaxPasses = 3;

	/// <summary>
	/// Counts how often each vessel appears among resting pairs, then runs three zero-restitution
	/// correction passes. A pair is skipped when neither vessel is awake and shared by another
	/// pair, because its one contact was already resolved in Tick. Contacts are re-found at current
	/// poses on every pass. Support shock propagation follows the final pass.
	/// </summary>
	private static void RelaxRestingPairs(WorldState state, List<RestingPair> pairs)
	{
		Dictionary<Vessel, int> touching = RelaxContactCounts;
		touching.Clear();
		for (int i = 0; i < pairs.Count; i++)
		{
			touching[pairs[i].A] = touching.TryGetValue(pairs[i].A, out int a) ? a + 1 : 1;
			touching[pairs[i].B] = touching.TryGetValue(pairs[i].B, out int b) ? b + 1 : 1;
		}

		for (int pass = 0; pass < RestingRelaxPasses; pass++)
		{
			// Even passes run backwards and odd passes forwards, so the three passes go reverse,
			// forward, reverse.
			bool reversed = (pass & 1) == 0;
			for (int i = 0; i < pairs.Count; i++)
			{
				RestingPair resting = pairs[reversed ? pairs.Count - 1 - i : i];
				Vessel a = resting.A;
				Vessel b = resting.B;
				if (a.Sleeping && b.Sleeping)
				{
					continue;
				}

				if (a.Sleeping || touching[a] <= 1)
				{
					if (b.Sleeping || touching[b] <= 1)
					{
						continue;
					}
				}

				// Checked per pair because an earlier correction in the same pass may have removed
				// a vessel.
				if (!state.ContainsVessel(a) || !state.ContainsVessel(b))
				{
					continue;
				}

				LocalFrame frame = LocalFrame.Around(a.State);
				ContactInfo? contact = FindPartContact(
					in frame,
					a,
					b,
					frame.Position(a.State),
					a.State.Angle,
					frame.Position(b.State),
					b.State.Angle,
					resting.Excluded);
				if (contact == null)
				{
					continue;
				}

				ContactInfo found = contact.Value;
				// Restitution is zero and no vessel is singled out for driving, so the call only
				// removes overlap along the re-found normal.
				ApplyContactImpulseAndCorrection(
					state,
					in frame,
					a,
					b,
					found.Normal,
					in found,
					0.0,
					SweepVelocity(in frame, a, b, found.Point, found.PartInstanceIdA, found.PartInstanceIdB),
					null);
			}
		}

		touching.Clear();
		PropagateSupportShock(state, pairs);
	}

	[ThreadStatic]
	private static List<(double, int)>? _shockOrder;
	private const double ShockSupportNormalDot = 0.7;

	/// <summary>
	/// Delivers the support shock through each resting link, lowest pair
	/// first. Each overlap is judged against its own normal along the radial
	/// axis, and the correction is driven into the side away from the support.
	/// </summary>
	private static void PropagateSupportShock(WorldState state, List<RestingPair> pairs)
	{
		List<(double Min, int Order)> order = _shockOrder ??= [];
		order.Clear();
		for (int i = 0; i < pairs.Count; i++)
		{
			RestingPair pair = pairs[i];
			if (pair.A.Sleeping && pair.B.Sleeping)
			{
				continue;
			}

			double lift = Math.Min(pair.A.State.Position.Length, pair.B.State.Position.Length);
			order.Add((lift, i));
		}

		order.Sort((x, y) => x.Min.CompareTo(y.Min));
		for (int k = 0; k < order.Count; k++)
		{
			RestingPair pair = pairs[order[k].Order];
			Vessel a = pair.A;
			Vessel b = pair.B;
			if (!state.ContainsVessel(a) || !state.ContainsVessel(b))
			{
				continue;
			}

			LocalFrame frame = LocalFrame.Around(a.State);
			ContactInfo? contact = FindPartContact(
				in frame, a, b,
				frame.Position(a.State), a.State.Angle,
				frame.Position(b.State), b.State.Angle,
				pair.Excluded);
			if (contact == null)
			{
				continue;
			}

			// The contact point converted to world coordinates is used as the radial direction
			// from the body's centre.
			Vec2D towardA = contact.Value.Normal.Normalized();
			Vec2D radial = frame.ToWorld(contact.Value.Point);
			if (radial.LengthSquared <= 1e-9)
			{
				continue; // on the frame origin: no bottom-up axis to judge by
			}

			double sense = towardA.Dot(radial.Normalized());
			if (Math.Abs(sense) < ShockSupportNormalDot)
			{
				continue;
			}

			Vessel driven = sense > 0.0 ? b : a;
			ContactInfo found = contact.Value;
			ApplyContactImpulseAndCorrection(
				state, in frame, a, b, towardA, in found, 0.0,
				SweepVelocity(in frame, a, b, found.Point,
					found.PartInstanceIdA, found.PartInstanceIdB),
				driven);
		}

		order.Clear();
	}

	/// <summary>
	/// Drops sleeper records that were not refreshed this pass, once the
	/// record count exceeds the vessel count.
	/// </summary>
	private static void PruneSleeperRecords(Workspace workspace, long pass, int vesselCount)
	{
		if (workspace.Sleepers.Count <= vesselCount)
		{
			return;
		}

		List<Vessel> stale = workspace.StaleSleepers;
		stale.Clear();
		// Stale vessels are collected first and removed afterwards, because removing entries from
		// a Dictionary while enumerating it throws.
		foreach ((Vessel vessel, (PreciseVec2 Position, double Angle, GridBlueprint Blueprint, int Joints, long seenPass)) in workspace.Sleepers)
		{
			if (seenPass < pass)
			{
				stale.Add(vessel);
			}
		}

		for (int i = 0; i < stale.Count; i++)
		{
			workspace.Sleepers.Remove(stale[i]);
		}

		stale.Clear();
	}

	/// <summary>
	/// Deepest probed part overlap between a hull and any other vessel: zero
	/// for a detached island. Probes stop at the first overlap above
	/// <paramref name="stopAbove"/>.
	/// </summary>
	internal static double DeepestHullOverlap(WorldState state, Vessel vessel, double stopAbove, out Vessel? with)
	{
		with = null;
		double deepest = 0.0;
		if (!ShouldConsider(vessel) || vessel.Blueprint == null)
		{
			return 0.0;
		}

		double radiusA = VesselCollisionGeometry.BoundingRadius(vessel);
		for (int i = 0; i < state.Vessels.Count; i++)
		{
			Vessel other = state.Vessels[i];
			if (ReferenceEquals(other, vessel) || !ShouldConsider(other) || !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
			{
				continue;
			}

			if (IsPairSuppressed(state, vessel.Id, other.Id))
			{
				continue;
			}

			double reach = radiusA + VesselCollisionGeometry.BoundingRadius(other);
			if ((other.State.Position - vessel.State.Position).LengthSquared > reach * reach)
			{
				continue;
			}

			LocalFrame frame = LocalFrame.Around(vessel.State);
			ContactInfo? contact = FindPartContact(
				in frame,
				vessel,
				other,
				frame.Position(vessel.State),
				vessel.State.Angle,
				frame.Position(other.State),
				other.State.Angle,
				ExclusionsFor(state, vessel.Id, other.Id));
			if (contact != null && contact.Value.Penetration > deepest)
			{
				deepest = contact.Value.Penetration;
				with = other;
				if (deepest > stopAbove)
				{
					return deepest;
				}
			}
		}

		return deepest;
	}

	/// <summary>
	/// Vessels moved by contact this tick; each is settled on the ground at
	/// most once after the pair loop.
	/// </summary>
	[ThreadStatic]
	private static List<Vessel>? _movedByContact;

	private static List<Vessel> MovedByContact
	{
		get => _movedByContact ?? (_movedByContact = []);
	}

	/// <summary>
	/// Each listed vessel is settled on the surface at most once. Later repeats are found by a
	/// reference scan of earlier entries, and sleeping, remote, host-frozen, anchored or removed
	/// vessels are skipped. The list is cleared before returning.
	/// </summary>
	private static void SettleMovedOnGround(WorldState state, List<Vessel> moved)
	{
		for (int i = 0; i < moved.Count; i++)
		{
			Vessel vessel = moved[i];
			bool duplicate = false;
			for (int j = 0; j < i && !duplicate; j++)
			{
				duplicate = ReferenceEquals(moved[j], vessel);
			}

			if (duplicate || vessel.Sleeping || vessel.Remote || vessel.FrozenByHost || vessel.Anchored || !state.ContainsVessel(vessel))
			{
				continue;
			}

			SurfaceContactResolver.ResolveAfterVesselContact(state, vessel);
		}

		moved.Clear();
	}

	/// <summary>
	/// True only for an awake vessel at a finite, non-zero radius that is above any atmosphere top
	/// and clears the body's contact radius by at least 100 m after subtracting half its height.
	/// For example, radius 600,150 m, contact radius 600,000 m and height 20 m gives 150 - 10 = 140
	/// m, which qualifies.
	/// </summary>
	public static bool IsOrbitalVacuum(Vessel vessel)
	{
		if (vessel.Sleeping)
		{
			return false;
		}

		Vec2D position = vessel.State.Position;
		if (!double.IsFinite(position.X) || !double.IsFinite(position.Y))
		{
			return false;
		}

		double radius = position.Length;
		if (radius <= 0.0 || !double.IsFinite(radius))
		{
			return false;
		}

		CelestialBody body = vessel.PrimaryBody;
		double atmosphere = body.AtmosphereAltitudeAt(position);
		if (body.AtmosphereTopAltitude > 0.0 && atmosphere < body.AtmosphereTopAltitude)
		{
			return false;
		}

		return radius - body.MaxContactRadius - (vessel.Height * 0.5) >= 100.0;
	}

	/// <summary>
	/// Conservative certificate for an ordered pair over a bounded interval:
	/// false is the only answer that may be spent as "no contact". The
	/// bounded-rotation variant widens the translating sweep by each
	/// vessel's spin chord instead of giving up on spinning pairs.
	/// </summary>
	internal static bool MayResolveContactWithin(WorldState state, Vessel a, Vessel b, double seconds)
	{
		return MayContactWithin(state, a, b, seconds, boundRotation: false);
	}

	internal static bool MayContactWithinBoundedRotation(WorldState state, Vessel a, Vessel b, double seconds)
	{
		return MayContactWithin(state, a, b, seconds, boundRotation: true);
	}

	/// <summary>
	/// Rejects a negative or non-finite window with an exception. It returns false for pairs that
	/// cannot interact: the same vessel, missing, on different bodies, ghost, suspended, not
	/// contact-eligible, non-finite, grabber-linked, held off for the whole window, or out of
	/// forward reach. A current overlap returns true. Otherwise, without bounded rotation any spin
	/// returns true; with it, the translating sweep is grown by both spin chords.
	/// </summary>
	private static bool MayContactWithin(WorldState state, Vessel a, Vessel b, double seconds, bool boundRotation)
	{
		ArgumentNullException.ThrowIfNull(state);
		if (!double.IsFinite(seconds) || seconds < 0.0)
		{
			throw new ArgumentOutOfRangeException(nameof(seconds));
		}

		if (ReferenceEquals(a, b)
			|| !state.ContainsVessel(a)
			|| !state.ContainsVessel(b)
			|| !ReferenceEquals(a.PrimaryBody, b.PrimaryBody)
			|| a.Ghost
			|| b.Ghost
			|| a.SuspendedByWarp
			|| b.SuspendedByWarp
			|| !VesselKindPolicy.ParticipatesInVesselContact(a)
			|| !VesselKindPolicy.ParticipatesInVesselContact(b)
			|| !HasFinitePose(a)
			|| !HasFinitePose(b))
		{
			return false;
		}

		double contactTime = seconds;
		LocalFrame frame = LocalFrame.Around(a.State);
		double radiusA = VesselCollisionGeometry.BoundingRadius(a);
		double radiusB = VesselCollisionGeometry.BoundingRadius(b);
		if (GrabberLinked(state, a, b)
			|| HeldOffThrough(state, a.Id, b.Id, contactTime)
			|| !BroadphaseMayTouchForward(in frame, a, b, contactTime, radiusA, radiusB))
		{
			return false;
		}

		HashSet<string>? excluded = ExclusionsFor(state, a.Id, b.Id);
		if (FindPartContact(
			in frame,
			a,
			b,
			frame.Position(a.State),
			a.State.Angle,
			frame.Position(b.State),
			b.State.Angle,
			excluded) != null)
		{
			return true;
		}

		if (!boundRotation)
		{
			if (ContactSpin(a) != 0.0 || ContactSpin(b) != 0.0)
			{
				return true;
			}

			return TranslatingMayContactForward(in frame, a, b, contactTime, excluded);
		}

		double swept = SpinChord(ContactSpin(a), contactTime, radiusA) + SpinChord(ContactSpin(b), contactTime, radiusB);
		return TranslatingMayContactForward(in frame, a, b, contactTime, excluded, margin: swept);
	}

	/// <summary>
	/// The suppression must still hold at the end of the window (until &gt; SimTime + seconds); one
	/// that expires midway does not count.
	/// </summary>
	private static bool HeldOffThrough(WorldState state, string vesselA, string vesselB, double seconds)
	{
		if (state.ClippedSuitIds.Count > 0 && AstronautClipResolver.PassesThrough(state, vesselA, vesselB))
		{
			return true;
		}

		return state.VesselCollisionSuppressionUntil.Count != 0
			&& state.VesselCollisionSuppressionUntil.TryGetValue(CachedPairKey(vesselA, vesselB), out double until)
			&& until > state.SimTime + seconds;
	}

	/// <summary>
	/// Chord swept by a point at the given radius: for ω = 0.5 rad/s, dt = 2 s and r = 10 m the
	/// angle is 1 rad and the chord is 2 · 10 · sin(0.5), about 9.59 m. At half a turn or more, or
	/// with a non-finite angle, it returns the full diameter.
	/// </summary>
	private static double SpinChord(double angularVelocity, double dt, double radius)
	{
		double angle = Math.Abs(angularVelocity) * dt;
		if (!double.IsFinite(angle) || angle >= Math.PI)
		{
			return 2.0 * radius;
		}

		return 2.0 * radius * Math.Sin(angle * 0.5);
	}

	/// <summary>
	/// Cancels the acceleration of a resting, unpowered vessel that is held
	/// by a sleeping vessel's support within the friction cone and over the
	/// resting patch; otherwise returns the acceleration unchanged.
	/// </summary>
	internal static Vec2D ConstrainRestingAcceleration(WorldState world, Vessel vessel, Vec2D acceleration, double dt)
	{
		VesselState state = vessel.State;
		if (dt <= 0.0
			|| vessel.Sleeping
			|| vessel.Remote
			|| vessel.Blueprint == null
			|| VesselFuel.MasterThrottle(state) > 0.0
			|| VesselFuel.HasUnstoppableBurn(vessel)
			|| state.WheelDriving
			|| state.Velocity.LengthSquared > 0.0004
			|| Math.Abs(state.AngularVelocity) > StaticSupportSpin
			|| (VesselCollisionGeometry.BoundingRadius(vessel) * SmallHullSlopFraction) > SeparationSlopMetres)
		{
			return acceleration;
		}

		double radius = VesselCollisionGeometry.BoundingRadius(vessel);
		Vec2D normalA = state.Position.Normalized();
		LocalFrame frameA = LocalFrame.Around(state);
		Vec2D localA = frameA.Position(state);
		Vec2D comA = localA + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), state.Angle);
		WorldVesselCollection oneWorld = world.Vessels;
		for (int i = 0; i < oneWorld.Count; i++)
		{
			Vessel other = oneWorld[i];
			if (ReferenceEquals(other, vessel) || !other.Sleeping || !ShouldConsider(other) || !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
			{
				continue;
			}

			if (IsPairSuppressed(world, vessel.Id, other.Id))
			{
				continue;
			}

			double reach = radius + VesselCollisionGeometry.BoundingRadius(other);
			Vec2D localB = frameA.Position(other.State);
			if ((localA - localB).LengthSquared > reach * reach)
			{
				continue;
			}

			ContactInfo? contact = FindPartContact(frameA, vessel, other, localA, state.Angle, localB, other.State.Angle, ExclusionsFor(world, vessel.Id, other.Id));
			if (contact == null || contact.Value.RestingPatchHalfWidth < 0.0
				|| contact.Value.Normal.Dot(normalA) <= RestingSupportNormalDot)
			{
				continue;
			}

			Vec2D normal = contact.Value.Normal;
			Vec2D tangent = new(-normal.Y, normal.X);
			// The force the support must supply, as an acceleration: the opposite of the incoming
			// acceleration minus what cancels the current velocity over dt.
			Vec2D externalAcceleration = -acceleration - (state.Velocity / dt);
			double normalComponent = externalAcceleration.Dot(normal);
			double tangentComponent = externalAcceleration.Dot(tangent);
			// Needs a push into the contact, and a tangential part of at most 0.6 times the normal
			// part; for example, a normal component of 10 allows at most 6 tangentially.
			if (normalComponent <= 0.0 || Math.Abs(tangentComponent) > ContactFrictionCoefficient * normalComponent)
			{
				continue;
			}

			Vec2D centreRay = comA - contact.Value.Point;
			// Slides the centre of mass's tangential offset along the force direction back to the
			// contact line; if that point leaves the half-width of the resting patch the vessel
			// would tip, so this support does not hold it.
			if (Math.Abs(centreRay.Dot(tangent) - (centreRay.Dot(normal) * tangentComponent / normalComponent)) > contact.Value.RestingPatchHalfWidth)
			{
				continue;
			}

			// Cancel the finite response only: weight is supplied by the
			// support reaction, not by the solver's acceleration state.
			return -state.Velocity / dt;
		}

		return acceleration;
	}

	/// <summary>
	/// True when a vessel rests on another vessel's support within
	/// <paramref name="marginMetres"/> and that support does not prevent rest.
	/// </summary>
	public static bool HasRestingContactSupport(WorldState state, Vessel vessel, double marginMetres)
	{
		RestingSupport support = GetRestingSupport(state, vessel, marginMetres);
		return support.HasContact && !support.PreventsRest;
	}

	/// <summary>
	/// Contact probe for rest classification: accumulates the support span
	/// other vessels offer along the away-from-body axis, adds the ground
	/// support when the span alone is not planted, and reports whether the
	/// contact keeps the vessel from resting.
	/// </summary>
	internal static RestingSupport GetRestingSupport(WorldState state, Vessel vessel, double marginMetres, List<Vessel>? supportingVessels = null)
	{
		if (marginMetres < 0.0)
		{
			marginMetres = 0.0;
		}

		if (state.Vessels.Count < 2)
		{
			return default;
		}

		if (!ShouldConsider(vessel) || vessel.Blueprint == null)
		{
			return default;
		}

		if (vessel.State.Position.LengthSquared <= 1e-9)
		{
			return default;
		}

		Vec2D outward = vessel.State.Position.Normalized();
		// The outward axis rotated a quarter turn; spans are measured along this tangential
		// direction.
		Vec2D inward = new(-outward.Y, outward.X);
		LocalFrame frame = LocalFrame.Around(vessel.State);
		Vec2D localPos = frame.Position(vessel.State);
		Vec2D localCom = localPos + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), vessel.State.Angle);

		double supportDepth = double.PositiveInfinity;
		double guardDepth = double.NegativeInfinity;
		double radius = VesselCollisionGeometry.BoundingRadius(vessel);
		List<VesselCollisionGeometry.WorldPolygon>? polysA = null;

		for (int oi = 0; oi < state.Vessels.Count; oi++)
		{
			Vessel other = state.Vessels[oi];
			if (ReferenceEquals(other, vessel) || !ShouldConsider(other) || other.Blueprint == null || !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
			{
				continue;
			}

			if (IsPairSuppressed(state, vessel.Id, other.Id))
			{
				continue;
			}

			Vec2D centerB = frame.Position(other.State);
			// Other vessels whose centres sit more than the margin farther from the body than this
			// vessel's centre cannot hold it up, so they are skipped.
			if ((localPos - centerB).Dot(outward) < -marginMetres)
			{
				continue;
			}

			double bounding = VesselCollisionGeometry.BoundingRadius(other);
			double reach = radius + bounding + marginMetres;
			if ((localPos - centerB).LengthSquared > reach * reach)
			{
				continue;
			}

			polysA ??= VesselCollisionGeometry.BuildContactPolygons(vessel, localPos, vessel.State.Angle);
			if (polysA.Count == 0)
			{
				// A vessel with no contact polygons cannot be supported, so the whole probe
				// reports no contact.
				return default;
			}

			var polysB = VesselCollisionGeometry.BuildContactPolygons(other, centerB, other.State.Angle);
			var excluded = ExclusionsFor(state, vessel.Id, other.Id);
			if (AccumulateSupportSpan(polysA, polysB, outward, inward, localCom, marginMetres, excluded, ref supportDepth, ref guardDepth))
			{
				supportingVessels?.Add(other);
			}
		}

		bool contact = supportDepth <= guardDepth;
		if (contact)
		{
			// For example, a support span of [0.5, 1.2] m from the centre gives supportDepth 0.5 >
			// 0.03, so the vessel is not planted and the ground is consulted.
			bool planted = supportDepth <= StackStabilityMarginMetres && guardDepth >= -StackStabilityMarginMetres;
			if (!planted)
			{
				var groundPolys = VesselCollisionGeometry.BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);
				SurfaceContactResolver.IncludeGroundSupport(state, vessel, groundPolys, frame.ToWorld(localCom), inward, ref supportDepth, ref guardDepth);
			}
		}

		bool guardStops = supportDepth > StackStabilityMarginMetres || guardDepth < -StackStabilityMarginMetres;
		bool preventsRest = contact && guardStops && !SurfaceContactResolver.IsGlacialToppleRegime(state, vessel);
		return new RestingSupport(contact, preventsRest);
	}

	/// <summary>
	/// True when other vessels and the ground together support the vessel
	/// within the stack stability margin; supporting vessels are collected
	/// into <paramref name="propping"/>.
	/// </summary>
	internal static bool IsPropped(
		WorldState state,
		Vessel vessel,
		double marginMetres,
		List<Vessel>? propping = null)
	{
		if (vessel.Blueprint == null || vessel.State.Position.LengthSquared <= 1e-9)
		{
			return false;
		}

		Vec2D outward = vessel.State.Position.Normalized();
		Vec2D inward = new(-outward.Y, outward.X);
		LocalFrame frame = LocalFrame.Around(vessel.State);
		Vec2D localPos = frame.Position(vessel.State);
		Vec2D localCom = localPos + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), vessel.State.Angle);

		double supportDepth = double.PositiveInfinity;
		double guardDepth = double.NegativeInfinity;
		double radius = VesselCollisionGeometry.BoundingRadius(vessel);
		List<VesselCollisionGeometry.WorldPolygon>? polysA = null;

		for (int oi = 0; oi < state.Vessels.Count; oi++)
		{
			Vessel other = state.Vessels[oi];
			if (ReferenceEquals(other, vessel) || !ShouldConsider(other) || other.Blueprint == null || !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
			{
				continue;
			}

			if (IsPairSuppressed(state, vessel.Id, other.Id))
			{
				continue;
			}

			Vec2D centerB = frame.Position(other.State);
			double reach = radius + VesselCollisionGeometry.BoundingRadius(other) + marginMetres;
			if ((localPos - centerB).LengthSquared > reach * reach)
			{
				continue;
			}

			polysA ??= VesselCollisionGeometry.BuildContactPolygons(vessel, localPos, vessel.State.Angle);
			if (polysA.Count == 0)
			{
				return false;
			}

			var polysB = VesselCollisionGeometry.BuildContactPolygons(other, centerB, other.State.Angle);
			var excluded = ExclusionsFor(state, vessel.Id, other.Id);
			if (AccumulateSupportSpan(polysA, polysB, outward, inward, localCom, marginMetres, excluded, ref supportDepth, ref guardDepth, minNormalDot: -0.25))
			{
				propping?.Add(other);
			}
		}

		var groundPolys = VesselCollisionGeometry.BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);
		SurfaceContactResolver.IncludeGroundSupport(state, vessel, groundPolys, frame.ToWorld(localCom), inward, ref supportDepth, ref guardDepth);

		return supportDepth <= StackStabilityMarginMetres && guardDepth >= -StackStabilityMarginMetres;
	}

	/// <summary>
	/// Other vessels whose hulls part within <paramref name="marginMetres"/>,
	/// overlaps included.
	/// </summary>
	internal static void CollectTouchingHulls(WorldState state, Vessel vessel, double marginMetres, List<Vessel> touching)
	{
		if (vessel.Blueprint == null || !ShouldConsider(vessel))
		{
			return;
		}

		LocalFrame frame = LocalFrame.Around(vessel.State);
		Vec2D localPos = frame.Position(vessel.State);
		double radius = VesselCollisionGeometry.BoundingRadius(vessel);
		List<VesselCollisionGeometry.WorldPolygon>? polysA = null;
		for (int oi = 0; oi < state.Vessels.Count; oi++)
		{
			Vessel other = state.Vessels[oi];
			if (ReferenceEquals(other, vessel) || !ShouldConsider(other) || other.Blueprint == null || !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
			{
				continue;
			}

			if (IsPairSuppressed(state, vessel.Id, other.Id))
			{
				continue;
			}

			Vec2D localB = frame.Position(other.State);
			double reach = radius + VesselCollisionGeometry.BoundingRadius(other) + marginMetres;
			if ((localPos - localB).LengthSquared > reach * reach)
			{
				continue;
			}

			polysA ??= VesselCollisionGeometry.BuildContactPolygons(vessel, localPos, vessel.State.Angle);
			var polysB = VesselCollisionGeometry.BuildContactPolygons(other, localB, other.State.Angle);
			HashSet<string>? excluded = ExclusionsFor(state, vessel.Id, other.Id);
			if (AnyPartPairWithin(polysA, polysB, marginMetres, excluded))
			{
				touching.Add(other);
			}
		}
	}

	/// <summary>
	/// Tests part pairs cheapest first: exclusions, group match, padded bounding boxes, bounding
	/// circles, and only then the exact separation. Returns on the first pair within the margin.
	/// </summary>
	private static bool AnyPartPairWithin(
		List<VesselCollisionGeometry.WorldPolygon> polysA,
		List<VesselCollisionGeometry.WorldPolygon> polysB,
		double marginMetres,
		HashSet<string>? excluded)
	{
		for (int i = 0; i < polysA.Count; i++)
		{
			for (int j = 0; j < polysB.Count; j++)
			{
				var a = polysA[i];
				var b = polysB[j];
				if (excluded != null && (excluded.Contains(a.PartInstanceId) || excluded.Contains(b.PartInstanceId)))
				{
					continue;
				}

				if (!a.SharesGroup(b) || !AabbsNearlyTouch(a, b, marginMetres))
				{
					continue;
				}

				double reach = a.Radius + b.Radius + marginMetres;
				if ((a.Center - b.Center).LengthSquared > reach * reach)
				{
					continue;
				}

				if (PolygonSeparation(a, b, out _) <= marginMetres)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Separation normals of every part pair of <paramref name="vessel"/> and
	/// <paramref name="other"/> within <paramref name="marginMetres"/>.
	/// </summary>
	internal static void CollectContactNormals(WorldState state, Vessel vessel, Vessel other, double marginMetres, List<Vec2D> normals)
	{
		if (ReferenceEquals(vessel, other)
			|| !ShouldConsider(vessel)
			|| !ShouldConsider(other)
			|| !ReferenceEquals(vessel.PrimaryBody, other.PrimaryBody)
			|| GrabberLinked(state, vessel, other)
			|| IsPairSuppressed(state, vessel.Id, other.Id))
		{
			return;
		}

		double reach = VesselCollisionGeometry.BoundingRadius(vessel) + VesselCollisionGeometry.BoundingRadius(other) + marginMetres;
		LocalFrame frame = LocalFrame.Around(vessel.State);
		Vec2D localA = frame.Position(vessel.State);
		Vec2D localB = frame.Position(other.State);
		if ((localB - localA).LengthSquared > reach * reach)
		{
			return;
		}

		var polysA = VesselCollisionGeometry.BuildContactPolygons(vessel, localA, vessel.State.Angle);
		var polysB = VesselCollisionGeometry.BuildContactPolygons(other, localB, other.State.Angle);
		HashSet<string>? excluded = ExclusionsFor(state, vessel.Id, other.Id);
		for (int i = 0; i < polysA.Count; i++)
		{
			for (int j = 0; j < polysB.Count; j++)
			{
				var a = polysA[i];
				var b = polysB[j];
				if (excluded != null && (excluded.Contains(a.PartInstanceId) || excluded.Contains(b.PartInstanceId)))
				{
					continue;
				}

				if (!a.SharesGroup(b) || !AabbsNearlyTouch(a, b, marginMetres))
				{
					continue;
				}

				double pairReach = a.Radius + b.Radius + marginMetres;
				if ((a.Center - b.Center).LengthSquared > pairReach * pairReach)
				{
					continue;
				}

				Vec2D normal;
				if (PolygonSeparation(a, b, out normal) <= marginMetres)
				{
					normals.Add(normal);
				}
			}
		}
	}

	/// <summary>
	/// Overwrites any earlier expiry for the pair; the key is order-independent, so (a, b) and (b,
	/// a) share one entry.
	/// </summary>
	public static void SuppressPair(WorldState state, string vesselA, string vesselB, double until)
	{
		state.VesselCollisionSuppressionUntil[PairKey(vesselA, vesselB)] = until;
	}

	/// <summary>
	/// Finds part pairs that already overlap by more than the separation slop at the current poses
	/// and adds both part ids to the pair's exclusion set, merging with any existing set. Shallow
	/// overlaps of 2 cm or less are left to the solver. Nothing is stored when no pair qualifies.
	/// </summary>
	public static void ExcludeSpawnOverlaps(WorldState state, Vessel a, Vessel b)
	{
		if (a.Blueprint == null || b.Blueprint == null)
		{
			return;
		}

		LocalFrame frame = LocalFrame.Around(a.State);
		var indexA = VesselColliderWorkspace.For(a).ContactIndexAt(frame.Position(a.State), a.State.Angle, out var polysA);
		var indexB = VesselColliderWorkspace.For(b).ContactIndexAt(frame.Position(b.State), b.State.Angle, out var polysB);
		if (indexA.MinX > indexB.MaxX + ContactEpsilonMetres ||
			indexA.MaxX + ContactEpsilonMetres < indexB.MinX ||
			indexA.MinY > indexB.MaxY + ContactEpsilonMetres ||
			indexA.MaxY + ContactEpsilonMetres < indexB.MinY)
		{
			return;
		}

		SpawnOverlapPolygonPairs += (long)polysA.Count * polysB.Count;
		HashSet<string>? excluded = null;
		for (int i = 0; i < polysA.Count; i++)
		{
			for (int j = 0; j < polysB.Count; j++)
			{
				var pa = polysA[i];
				var pb = polysB[j];
				if (!pa.SharesGroup(pb) || !AabbsOverlap(pa, pb))
				{
					continue;
				}

				ContactInfo? contact = PolygonContact(pa, pb);
				if (contact == null || contact.Value.Penetration <= SeparationSlopMetres)
				{
					continue;
				}

				excluded ??= new HashSet<string>();
				excluded.Add(pa.PartInstanceId);
				excluded.Add(pb.PartInstanceId);
			}
		}

		if (excluded == null)
		{
			return;
		}

		string key = PairKey(a.Id, b.Id);
		if (state.VesselContactPartExclusions.TryGetValue(key, out var existing))
		{
			existing.UnionWith(excluded);
		}
		else
		{
			state.VesselContactPartExclusions[key] = excluded;
		}
	}

	/// <summary>
	/// Hands each piece split off this tick the spawn-overlap exclusions its
	/// source vessel's pairs carry.
	/// </summary>
	public static void InheritSplitExclusions(WorldState state)
	{
		// Each split record names a source and a piece; records whose vessels no longer exist are
		// skipped.
		List<VesselSplit> splits = state.VesselSplits;
		if (splits.Count == 0 || state.VesselContactPartExclusions.Count == 0)
		{
			return;
		}

		for (int i = 0; i < splits.Count; i++)
		{
			Vessel? source = state.ById(splits[i].SourceVesselId);
			if (source == null)
			{
				continue;
			}

			Vessel? piece = state.ById(splits[i].PieceVesselId);
			if (piece != null)
			{
				InheritSpawnExclusions(state, source, piece);
			}
		}
	}

	/// <summary>
	/// Gives a freshly spawned piece the spawn-overlap exclusions its parent's
	/// pairs carry, recomputed against each partner at the piece's own pose.
	/// Pairs that stop overlapping still drop their shared set at query time.
	/// </summary>
	public static void InheritSpawnExclusions(WorldState state, Vessel source, Vessel piece)
	{
		if (state.VesselContactPartExclusions.Count == 0)
		{
			return;
		}

		// Astronauts do not inherit their source's exclusions.
		if (piece.Kind == VesselKind.Astronaut)
		{
			return;
		}

		List<string>? partners = null;
		foreach (string key in state.VesselContactPartExclusions.Keys)
		{
			if (!TrySplitPairKey(key, out (string A, string B) ids))
			{
				continue;
			}

			string? other = ids.A == source.Id ? ids.B : (ids.B == source.Id ? ids.A : null);
			if (other == null || other == piece.Id)
			{
				continue;
			}

			(partners ??= []).Add(other);
		}

		if (partners == null)
		{
			return;
		}

		foreach (string partnerId in partners)
		{
			Vessel? partner = state.ById(partnerId);
			if (partner != null && !ReferenceEquals(partner, piece))
			{
				ExcludeSpawnOverlaps(state, piece, partner);
			}
		}
	}

	/// <summary>
	/// Unions specific part ids into the pair's exclusion set.
	/// </summary>
	public static void ExcludeParts(WorldState state, Vessel a, Vessel b, IEnumerable<string> partIds)
	{
		string key = PairKey(a.Id, b.Id);
		if (!state.VesselContactPartExclusions.TryGetValue(key, out var excluded))
		{
			excluded = new HashSet<string>();
			state.VesselContactPartExclusions[key] = excluded;
		}

		excluded.UnionWith(partIds);
		if (excluded.Count == 0)
		{
			state.VesselContactPartExclusions.Remove(key);
		}
	}

	/// <summary>
	/// Remote, warp-suspended, ghost or non-finite vessels and kinds outside vessel contact never
	/// enter any contact query here.
	/// </summary>
	private static bool ShouldConsider(Vessel vessel)
	{
		return VesselKindPolicy.ParticipatesInVesselContact(vessel)
			&& !vessel.Remote
			&& !vessel.SuspendedByWarp
			&& !vessel.Ghost
			&& HasFinitePose(vessel);
	}

	private static bool HasFinitePose(Vessel vessel)
	{
		VesselState state = vessel.State;
		return double.IsFinite(state.Position.X)
			&& double.IsFinite(state.Position.Y)
			&& double.IsFinite(state.Velocity.X)
			&& double.IsFinite(state.Velocity.Y)
			&& double.IsFinite(state.Angle)
			&& double.IsFinite(state.AngularVelocity);
	}

	private static bool BroadphaseMayTouch(in LocalFrame frame, Vessel a, Vessel b, double dt, double radiusA, double radiusB)
	{
		return BroadphaseMayTouch(
			frame.Position(a.State) - frame.Position(b.State),
			ContactVelocity(a) - ContactVelocity(b),
			dt,
			radiusA,
			radiusB);
	}

	/// <summary>
	/// True when the pair is within reach now, or was at its closest approach during the last dt
	/// seconds. For example, relPos (10, 0) and relVel (5, 0) give back = -50 / 25 = -2; with dt =
	/// 2 the closest point is (0, 0), so a pair that passed through each other is still caught.
	/// </summary>
	private static bool BroadphaseMayTouch(Vec2D relPos, Vec2D relVel, double dt, double radiusA, double radiusB)
	{
		double reach = radiusA + radiusB + BroadphaseSlopMetres;
		double reachSquared = reach * reach;
		if (relPos.LengthSquared <= reachSquared)
		{
			return true;
		}

		double relSpeedSq = relVel.LengthSquared;
		if (dt <= 0.0 || relSpeedSq <= 1e-9)
		{
			return false;
		}

		// Closest approach over the step just taken, looking back up to dt.
		double back = -relPos.Dot(relVel) / relSpeedSq;
		back = Math.Clamp(back, -dt, 0.0);
		Vec2D closest = relPos + (relVel * back);
		return closest.LengthSquared <= reachSquared;
	}

	/// <summary>
	/// Forward version of the reach test: the closest approach is searched over the next dt seconds
	/// instead of the last.
	/// </summary>
	private static bool BroadphaseMayTouchForward(in LocalFrame frame, Vessel a, Vessel b, double dt, double radiusA, double radiusB)
	{
		double reach = radiusA + radiusB + BroadphaseSlopMetres;
		double reachSquared = reach * reach;
		Vec2D relPos = frame.Position(a.State) - frame.Position(b.State);
		if (relPos.LengthSquared <= reachSquared)
		{
			return true;
		}

		Vec2D relVel = ContactVelocity(a) - ContactVelocity(b);
		double relSpeedSq = relVel.LengthSquared;
		if (dt <= 0.0 || relSpeedSq <= 1e-9)
		{
			return false;
		}

		double ahead = Math.Clamp(-relPos.Dot(relVel) / relSpeedSq, 0.0, dt);
		return (relPos + relVel * ahead).LengthSquared <= reachSquared;
	}

	/// <summary>
	/// Grows every polygon by margin (less the contact epsilon) and asks whether any non-excluded,
	/// same-group part pair overlaps somewhere along the relative displacement. A return of true
	/// needs entry at or before the full displacement and exit after the later of entry and the
	/// start. Wheels riding on the partner's suspension are ignored, and zero displacement with no
	/// margin returns false at once.
	/// </summary>
	private static bool TranslatingMayContactForward(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		double dt,
		HashSet<string>? excluded,
		double margin = 0.0)
	{
		Vec2D displacement = (ContactVelocity(a) - ContactVelocity(b)) * dt;
		if (displacement.LengthSquared == 0.0 && margin <= 0.0)
		{
			return false;
		}

		var polysA = VesselCollisionGeometry.BuildContactPolygons(a, frame.Position(a.State), a.State.Angle);
		var polysB = VesselCollisionGeometry.BuildContactPolygons(b, frame.Position(b.State), b.State.Angle);
		bool wheelOnSuspensionAB = WheelDecks.RidesOnSuspension(a, b);
		bool wheelOnSuspensionBA = WheelDecks.RidesOnSuspension(b, a);
		double enter = 0.0;
		double exit = 0.0;
		for (int i = 0; i < polysA.Count; i++)
		{
			var pa = polysA[i];
			if (wheelOnSuspensionAB && pa.IsWheel)
			{
				continue;
			}

			if (excluded != null && excluded.Contains(pa.PartInstanceId))
			{
				continue;
			}

			for (int j = 0; j < polysB.Count; j++)
			{
				var pb = polysB[j];
				if (wheelOnSuspensionBA && pb.IsWheel)
				{
					continue;
				}

				if (excluded != null && excluded.Contains(pb.PartInstanceId))
				{
					continue;
				}

				if (!pa.SharesGroup(pb) || !SweptConvex.TryOverlapInterval(pa.Vertices, pb.Vertices, displacement, margin - ContactEpsilonMetres, out enter, out exit))
				{
					continue;
				}

				if (enter <= 1.0 && exit > Math.Max(enter, 0.0))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// One workspace per WorldState. The table holds it weakly, so it is collected along with the
	/// world.
	/// </summary>
	private static readonly ConditionalWeakTable<WorldState, Workspace> Workspaces = new();

	private sealed class Workspace
	{
		public long Pass;
		public readonly List<ContactCandidate> Candidates = [];
		public readonly List<ContactCandidate> SortScratch = [];
		public readonly CoherentSort.Order SortedLastPass = new();
		public readonly SweepGrid Grid = new();
		/// <summary>
		/// Last seen pose, blueprint, joint version and pass for each sleeping vessel, compared by
		/// reference, which Tick uses to decide whether a sleeper is settled.
		/// </summary>
		public readonly Dictionary<Vessel, (PreciseVec2 Position, double Angle, GridBlueprint Blueprint, int Joints, long Pass)> Sleepers =
			new(ReferenceEqualityComparer.Instance);
		public readonly List<Vessel> StaleSleepers = [];
	}

	/// <summary>
	/// Checks the current pose first. An overlap is returned as it is when any contact suffices or
	/// the pair could not have crossed its depth during the sweep; otherwise the entry contact is
	/// looked for and its normal may replace the current one. With no current overlap, pairs
	/// without spin use the exact translating sweep, and spinning pairs use the rotating bisection
	/// unless they barely moved.
	/// </summary>
	private static ContactInfo? FindPartContactSwept(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		double dt,
		double radiusA,
		double radiusB,
		HashSet<string>? excluded = null,
		bool anyContactSuffices = false)
	{
		ContactInfo? current;
		using (HostProfile.Measure("Contact.Current"))
		{
			current = FindPartContact(
				in frame,
				a,
				b,
				frame.Position(a.State),
				a.State.Angle,
				frame.Position(b.State),
				b.State.Angle,
				excluded,
				anyContactSuffices);
		}
		if (current != null)
		{
			if (anyContactSuffices || !MayHaveEnteredDuringSweep(a, b, dt, radiusA, radiusB, current.Value.Penetration))
			{
				return current;
			}

			ContactInfo? entry;
			using (HostProfile.Measure("Contact.Entry"))
			{
				entry = FindEntryContact(in frame, a, b, dt, radiusA, radiusB, excluded);
			}
			return entry == null ? current : AlongEntryNormal(in frame, a, b, entry.Value, current.Value);
		}

		if (dt > 0.0 && ContactSpin(a) == 0.0 && ContactSpin(b) == 0.0)
		{
			ContactInfo? translating;
			using (HostProfile.Measure("Contact.Translating"))
			{
				translating = FindTranslatingContact(in frame, a, b, dt, excluded);
			}
			return translating;
		}

		double totalDisplacement = RelativeSweepDistance(a, b, dt, radiusA, radiusB);
		if (dt <= 0.0 || totalDisplacement <= ContactEpsilonMetres)
		{
			return null;
		}

		return FindRotatingContact(in frame, a, b, dt, radiusA, radiusB, excluded);
	}

	/// <summary>
	/// Entry is only looked for when relative speed is at least 0.5 m/s (squared against 0.25) and
	/// the worst-case sweep distance exceeds the current depth, so a slow or shallow overlap keeps
	/// its current normal.
	/// </summary>
	private static bool MayHaveEnteredDuringSweep(Vessel a, Vessel b, double dt, double radiusA, double radiusB, double penetration)
	{
		return dt > 0.0
			&& (ContactVelocity(a) - ContactVelocity(b)).LengthSquared >= RestingSupportNormalDot
			&& RelativeSweepDistance(a, b, dt, radiusA, radiusB) > Math.Max(penetration, ContactEpsilonMetres);
	}

	/// <summary>
	/// Looks for the moment the pair first touched inside the sweep. An overlap already present at
	/// the sweep start means no entry exists. Pairs without spin use the translating sweep
	/// restricted to fresh entries. A rotating result must lie strictly after the start (Backstep
	/// &lt; 0.999999 dt), since one found at the start is not an entry.
	/// </summary>
	private static ContactInfo? FindEntryContact(in LocalFrame frame, Vessel a, Vessel b, double dt, double radiusA, double radiusB, HashSet<string>? excluded)
	{
		ContactInfo? entry = FindPartContact(
			in frame,
			a,
			b,
			frame.Position(a.State) - (ContactVelocity(a) * dt),
			a.State.Angle - (ContactSpin(a) * dt),
			frame.Position(b.State) - (ContactVelocity(b) * dt),
			b.State.Angle - (ContactSpin(b) * dt),
			excluded,
			anyContactSuffices: true,
			atSweepStart: true);
		if (entry != null)
		{
			// Already overlapping at the sweep start: no entry exists.
			return null;
		}

		if (ContactSpin(a) == 0.0 && ContactSpin(b) == 0.0)
		{
			return FindTranslatingContact(in frame, a, b, dt, excluded, freshEntryOnly: true);
		}

		// A rotating contact found at the sweep start itself is not a fresh entry.
		ContactInfo? rotating = FindRotatingContact(in frame, a, b, dt, radiusA, radiusB, excluded);
		return rotating is { } found && found.Backstep < dt * 0.999999 ? rotating : null;
	}

	/// <summary>
	/// When the entry contact's normal differs from the current contact's,
	/// replaces the current contact with one along the entry normal, measured
	/// by the current overlap of the entry parts along that normal.
	/// </summary>
	private static ContactInfo AlongEntryNormal(in LocalFrame frame, Vessel a, Vessel b, ContactInfo entry, ContactInfo current)
	{
		if (entry.Normal.LengthSquared <= 1e-12 || current.Normal.LengthSquared <= 1e-12)
		{
			return current with { EntryBackstep = entry.Backstep };
		}

		Vec2D facing = entry.Normal.Normalized();
		if (facing.Dot(current.Normal.Normalized()) >= SameFaceNormalDot)
		{
			return current with { EntryBackstep = entry.Backstep };
		}

		var polysA = VesselColliderWorkspace.For(a).ContactAt(frame.Position(a.State), a.State.Angle);
		var polysB = VesselColliderWorkspace.For(b).ContactAt(frame.Position(b.State), b.State.Angle);
		double common = 0.0;
		for (int i = 0; i < polysA.Count; i++)
		{
			if (!string.Equals(polysA[i].PartInstanceId, entry.PartInstanceIdA, StringComparison.Ordinal))
			{
				continue;
			}

			Project(polysA[i].Vertices, facing, out double aMin, out double aMax);
			for (int j = 0; j < polysB.Count; j++)
			{
				if (!string.Equals(polysB[j].PartInstanceId, entry.PartInstanceIdB, StringComparison.Ordinal)
					|| !AabbsOverlap(polysA[i], polysB[j])
					|| PolygonContact(polysA[i], polysB[j]) == null)
				{
					continue;
				}

				Project(polysB[j].Vertices, facing, out double bMin, out double bMax);
				common = Math.Max(common, Math.Min(aMax - bMin, bMax - aMin));
			}
		}

		double span = RelativeSweepDistance(a, b, entry.Backstep, VesselCollisionGeometry.BoundingRadius(a), VesselCollisionGeometry.BoundingRadius(b));
		if (common <= 0.0 || common > span + 0.02)
		{
			return current with { EntryBackstep = entry.Backstep };
		}

		(double invMassA, double invMassB) = FreeInverseMasses(in frame, a, b, facing);
		double aliveSum = invMassA + invMassB;
		// Share of the correction that falls on b. A sleeping or frozen b has zero inverse mass,
		// so the point is then not shifted.
		double bShare = aliveSum > 0.0 ? invMassB / aliveSum : 0.0;
		// The point is carried forward by b's motion since entry and moved back along the normal
		// by b's share of the depth; depth gets 2 cm added, and the result is treated as a
		// current, non-swept contact with no resting patch.
		return entry with
		{
			Normal = facing,
			Penetration = common + 0.02,
			Point = entry.Point + (ContactVelocity(b) * entry.Backstep) - (facing * (common * bShare)),
			Swept = false,
			Backstep = 0.0,
			EntryBackstep = entry.Backstep,
			RestingPatchHalfWidth = -1.0,
			HasSpan = false
		};
	}

	/// <summary>
	/// Places both vessels at the sweep start, drops polygons that cannot come within the combined
	/// travel and spin reach, and bisects each remaining same-group part pair in time with a
	/// 256-node budget. Every node spent is added to Steps and each exhausted budget to Capped. The
	/// contact kept is the one with the largest backstep, which is the earliest in time.
	/// </summary>
	private static ContactInfo? FindRotatingContact(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		double dt,
		double radiusA,
		double radiusB,
		HashSet<string>? excluded)
	{
		bool wheelOnSuspensionAB = WheelDecks.RidesOnSuspension(a, b);
		bool wheelOnSuspensionBA = WheelDecks.RidesOnSuspension(b, a);
		Vec2D displacement = (ContactVelocity(a) - ContactVelocity(b)) * dt;
		double turn = RotationReach(radiusA, ContactSpin(a), dt) + RotationReach(radiusB, ContactSpin(b), dt);
		// One start-pose generation per vessel, placed at the sweep start and
		// indexed by polygon ordinal for the node loop.
		var tally = SweepWorkspace.Current;
		// byOrdinal places each polygon at its cache ordinal before compaction, so the ordinals
		// passed on below still select the same part in PolygonAtBackstep.
		tally.Capture(
			VesselColliderWorkspace.For(a).SweepStartAt(frame.Position(a.State) - (ContactVelocity(a) * dt), a.State.Angle - (ContactSpin(a) * dt)),
			VesselColliderWorkspace.For(b).SweepStartAt(frame.Position(b.State) - (ContactVelocity(b) * dt), b.State.Angle - (ContactSpin(b) * dt)),
			displacement,
			turn,
			byOrdinal: true);
		ContactInfo? best = null;
		for (int i = 0; i < tally.CountA; i++)
		{
			ref VesselCollisionGeometry.WorldPolygon polygonA = ref tally.A[i];
			if ((wheelOnSuspensionAB && polygonA.IsWheel) || (excluded != null && excluded.Contains(polygonA.PartInstanceId)))
			{
				continue;
			}

			for (int j = 0; j < tally.CountB; j++)
			{
				ref VesselCollisionGeometry.WorldPolygon polygonB = ref tally.B[j];
				if (!tally.MayMeet(in polygonA, in polygonB))
				{
					continue;
				}

				if ((wheelOnSuspensionBA && polygonB.IsWheel) || (excluded != null && excluded.Contains(polygonB.PartInstanceId)) || !polygonA.SharesGroup(polygonB))
				{
					continue;
				}

				int budget = MaxRotationSweepNodes;
				ContactInfo? contact = FindRotatingPartContact(in frame, a, b, polygonA.CacheOrdinal, polygonB.CacheOrdinal, dt, 0.0, depth: 0, ref budget);
				tally.Steps += MaxRotationSweepNodes - Math.Max(budget, 0);
				if (budget < 0)
				{
					tally.Capped++;
				}

				if (contact == null)
				{
					continue;
				}

				if (best != null && contact.Value.Backstep <= best.Value.Backstep)
				{
					continue;
				}

				best = contact;
			}
		}

		return best;
	}

	/// <summary>
	/// Searches the backstep interval from `from` (earlier) to `to` (later) for the first contact
	/// of one part pair. Up to eight refinements narrow the interval to the conservative overlap
	/// window of the polygons' swept paths; refining stops once a round keeps at least 90%. It then
	/// either settles the interval by testing its midpoint and later end, or splits it and
	/// recurses. Each call spends one node of the shared budget, and a spent budget returns null.
	/// </summary>
	private static ContactInfo? FindRotatingPartContact(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		int ordinalA,
		int ordinalB,
		double from,
		double to,
		int depth,
		ref int budget)
	{
		if (--budget < 0)
		{
			return null;
		}

		// Fine tolerance over the first nodes of the budget, coarse after.
		double tolerance = budget >= MaxRotationSweepNodes - FineRotationSweepNodes
			? ContactEpsilonMetres
			: CoarseRotationSweepToleranceMeters;
		double fromBack = from;
		double toBack = to;
		double interval = 0.0;
		double traverseBound = double.PositiveInfinity;
		double strayRate = double.PositiveInfinity;
		double entryLambda = 0.0;
		double exitLambda = 0.0;
		for (int refinement = 0; refinement < SweepIntervalRefinements; refinement++)
		{
			double span = fromBack - toBack;
			VesselCollisionGeometry.WorldPolygon polygonA = PolygonAtBackstep(in frame, a, fromBack, ordinalA);
			VesselCollisionGeometry.WorldPolygon polygonB = PolygonAtBackstep(in frame, b, fromBack, ordinalB);
			ContactInfo? start = PolygonContact(polygonA, polygonB);
			// Contact at the earliest end of the interval is the first contact, so it is returned
			// without further search.
			if (start != null)
			{
				return SweptContact(start.Value, fromBack);
			}

			Vec2D drift = PartSweep(in frame, a, in polygonA, fromBack, span, out double reachA, out double strayA)
				- PartSweep(in frame, b, in polygonB, fromBack, span, out double reachB, out double strayB);
			traverseBound = drift.Length;
			strayRate = strayA + strayB;
			interval = span;
			// Polygons are grown by the paths' deviation bounds, less the tolerance; no overlap
			// window means the part pair cannot meet anywhere in this interval.
			if (!SweptConvex.TryOverlapInterval(polygonA.Vertices, polygonB.Vertices, drift, reachA + reachB - tolerance, out entryLambda, out exitLambda))
			{
				return null;
			}

			double exitBack = fromBack - (span * exitLambda);
			fromBack -= span * entryLambda;
			toBack = exitBack;
			if (fromBack - toBack >= span * 0.9)
			{
				break;
			}
		}

		double midBack = (fromBack + toBack) * 0.5;
		// Upper bound on how far the pair can still drift within the narrowed interval: the drift
		// rate over the last span plus the stray rate, times the remaining length.
		double remainingDrift = interval > 0.0 ? (fromBack - toBack) * ((traverseBound / interval) + strayRate) : 0.0;
		// The interval is settled when depth runs out, when floating point cannot split it
		// further, or when the remaining drift is within tolerance.
		if (depth >= MaxRotationSweepDepth || midBack == fromBack || midBack == toBack || remainingDrift <= tolerance)
		{
			ContactInfo? mid = PolygonContact(
				PolygonAtBackstep(in frame, a, midBack, ordinalA),
				PolygonAtBackstep(in frame, b, midBack, ordinalB));
			if (mid != null)
			{
				return SweptContact(mid.Value, midBack);
			}

			ContactInfo? end = PolygonContact(
				PolygonAtBackstep(in frame, a, toBack, ordinalA),
				PolygonAtBackstep(in frame, b, toBack, ordinalB));
			return end == null ? null : SweptContact(end.Value, toBack);
		}

		// Farther-backstep child first.
		ContactInfo? fromHalf = FindRotatingPartContact(in frame, a, b, ordinalA, ordinalB, fromBack, midBack, depth + 1, ref budget);
		return fromHalf ?? FindRotatingPartContact(in frame, a, b, ordinalA, ordinalB, midBack, toBack, depth + 1, ref budget);
	}

	/// <summary>
	/// A polygon's displacement over <paramref name="span"/> seconds from
	/// backstep <paramref name="back"/>: translation plus the spin of its
	/// centre about the vessel origin. <paramref name="reach"/> bounds the
	/// deviation from that path and <paramref name="strayRate"/> its rate.
	/// </summary>
	internal static Vec2D PartSweep(in LocalFrame frame, Vessel vessel, in VesselCollisionGeometry.WorldPolygon polygon, double back, double span, out double reach, out double strayRate)
	{
		double spin = ContactSpin(vessel);
		Vec2D velocity = ContactVelocity(vessel);
		Vec2D relative = polygon.Center - (frame.Position(vessel.State) - (velocity * back));
		double turn = Math.Abs(spin) * span;
		if (turn > 1.0)
		{
			reach = RotationReach(relative.Length + polygon.Radius, spin, span);
			strayRate = Math.Abs(spin) * (relative.Length + polygon.Radius);
			return velocity * span;
		}

		reach = RotationReach(polygon.Radius, spin, span) + (relative.Length * turn * turn * 0.5);
		strayRate = Math.Abs(spin) * (polygon.Radius + (relative.Length * turn));
		return (velocity + Vec2D.SpinVelocity(spin, relative)) * span;
	}

	/// <summary>
	/// Swept contacts get at least 2 cm of depth, so the response always separates the pair by a
	/// measurable amount.
	/// </summary>
	private static ContactInfo SweptContact(ContactInfo contact, double back)
	{
		return contact with
		{
			Swept = true,
			Backstep = back,
			Penetration = Math.Max(contact.Penetration, 0.02)
		};
	}

	/// <summary>
	/// Same chord as SpinChord, but the angle is capped at π instead of checked for finiteness.
	/// </summary>
	private static double RotationReach(double radius, double angularVelocity, double dt)
	{
		return 2.0 * radius * Math.Sin(Math.Min(Math.Abs(angularVelocity) * dt, Math.PI) * 0.5);
	}

	private static VesselCollisionGeometry.WorldPolygon PolygonAtBackstep(in LocalFrame frame, Vessel vessel, double back, int ordinal)
	{
		return VesselColliderWorkspace.For(vessel).ContactPolygonAt(
			frame.Position(vessel.State) - (ContactVelocity(vessel) * back),
			vessel.State.Angle - (ContactSpin(vessel) * back),
			ordinal);
	}

	/// <summary>
	/// Places both vessels at the sweep start and computes, for every non-excluded, same-group part
	/// pair, the exact overlap window along the relative displacement as fractions from 0 to 1.
	/// Only the earliest entry is kept and evaluated, just past the entry point. For example, dt =
	/// 1 s with enter 0.4 and exit 0.9 gives lambda 0.4005 and a backstep of 0.5995 s.
	/// </summary>
	private static ContactInfo? FindTranslatingContact(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		double dt,
		HashSet<string>? excluded,
		bool freshEntryOnly = false)
	{
		Vec2D displacement = (ContactVelocity(a) - ContactVelocity(b)) * dt;
		if (displacement.LengthSquared == 0.0)
		{
			return null;
		}

		bool wheelOnSuspensionAB = WheelDecks.RidesOnSuspension(a, b);
		bool wheelOnSuspensionBA = WheelDecks.RidesOnSuspension(b, a);
		// One start-pose generation per vessel at the sweep start: every
		// candidate's exact overlap interval falls out and the earliest entry
		// is the only one evaluated.
		var tally = SweepWorkspace.Current;
		tally.Capture(
			VesselColliderWorkspace.For(a).SweepStartAt(frame.Position(a.State) - (ContactVelocity(a) * dt), a.State.Angle),
			VesselColliderWorkspace.For(b).SweepStartAt(frame.Position(b.State) - (ContactVelocity(b) * dt), b.State.Angle),
			displacement,
			0.0,
			byOrdinal: false);
		double enterEarliest = double.PositiveInfinity;
		double entryLambda = 0.0;
		double enter = 0.0;
		double exit = 0.0;
		for (int i = 0; i < tally.CountA; i++)
		{
			ref VesselCollisionGeometry.WorldPolygon polygonA = ref tally.A[i];
			if ((wheelOnSuspensionAB && polygonA.IsWheel) || (excluded != null && excluded.Contains(polygonA.PartInstanceId)))
			{
				continue;
			}

			for (int j = 0; j < tally.CountB; j++)
			{
				ref VesselCollisionGeometry.WorldPolygon polygonB = ref tally.B[j];
				if (!tally.MayMeet(in polygonA, in polygonB))
				{
					continue;
				}

				if ((wheelOnSuspensionBA && polygonB.IsWheel) || (excluded != null && excluded.Contains(polygonB.PartInstanceId)) || !polygonA.SharesGroup(polygonB))
				{
					continue;
				}

				if (!SweptConvex.TryOverlapInterval(polygonA.Vertices, polygonB.Vertices, displacement, -ContactEpsilonMetres, out enter, out exit)
					|| enter >= enterEarliest
					|| exit <= enter)
				{
					continue;
				}

				enterEarliest = enter;
				entryLambda = enter + ((exit - enter) * SweepInteriorFraction);
			}
		}

		if (!double.IsFinite(enterEarliest))
		{
			return null;
		}

		// An earliest entry at or near the sweep start means the pair already touched there, so
		// fresh-entry callers get no result.
		if (freshEntryOnly && enterEarliest <= FreshEntryFraction)
		{
			return null;
		}

		double back = dt * (1.0 - entryLambda);
		ContactInfo? atEntry = FindPartContactAtBackstep(in frame, a, b, back, excluded);
		// The exact window used grown-free polygons; if the full contact test at that pose still
		// finds nothing (for example, overlap within the epsilon), no swept contact is reported.
		if (atEntry == null)
		{
			return null;
		}

		ContactInfo candidate = atEntry.Value;
		return candidate with
		{
			Swept = true,
			Backstep = back,
			Penetration = Math.Max(candidate.Penetration, 0.02)
		};
	}

	/// <summary>
	/// Worst-case distance the two vessels' swept detection volumes can
	/// advance relative to each other within dt: relative translation plus
	/// each vessel's bounding-radius travel from its local spin.
	/// </summary>
	private static double RelativeSweepDistance(Vessel a, Vessel b, double dt, double radiusA, double radiusB)
	{
		if (dt <= 0.0)
		{
			return 0.0;
		}

		// For example, a relative speed of 3 m/s, spins of 0.1 and 0 rad/s, a radius of 10 m and
		// dt = 0.5 s give 1.5 + 0.5 = 2 m.
		double translation = (ContactVelocity(a) - ContactVelocity(b)).Length * dt;
		double rotation = ((Math.Abs(ContactSpin(a)) * radiusA) + (Math.Abs(ContactSpin(b)) * radiusB)) * dt;
		return translation + rotation;
	}

	private static ContactInfo? FindPartContactAtBackstep(in LocalFrame frame, Vessel a, Vessel b, double back, HashSet<string>? excluded)
	{
		return FindPartContact(
			in frame,
			a,
			b,
			frame.Position(a.State) - (ContactVelocity(a) * back),
			a.State.Angle - (ContactSpin(a) * back),
			frame.Position(b.State) - (ContactVelocity(b) * back),
			b.State.Angle - (ContactSpin(b) * back),
			excluded);
	}

	/// <summary>
	/// Deepest overlap between the two hulls at the current pose, zero when
	/// everything separates.
	/// </summary>
	public static double HullPenetration(Vessel a, Vessel b)
	{
		if (!ReferenceEquals(a.PrimaryBody, b.PrimaryBody))
		{
			return 0.0;
		}

		double reach = VesselCollisionGeometry.HullRadius(a) + VesselCollisionGeometry.HullRadius(b) + ContactEpsilonMetres;
		LocalFrame frame = LocalFrame.Around(a.State);
		Vec2D localA = frame.Position(a.State);
		Vec2D localB = frame.Position(b.State);
		if ((localA - localB).LengthSquared > reach * reach)
		{
			return 0.0;
		}

		ContactInfo? contact = FindPartContact(frame, a, b, localA, a.State.Angle, localB, b.State.Angle);
		return contact?.Penetration ?? 0.0;
	}

	/// <summary>
	/// Builds both vessels' contact polygons at the given poses, rejects the pair if their overall
	/// bounds are apart, and tests each A polygon only against B polygons in its padded box, drawn
	/// from B's grid when it has one. Wheels on the partner's suspension and excluded parts are
	/// skipped. It returns the deepest contact, or the first one found when any contact suffices.
	/// </summary>
	private static ContactInfo? FindPartContact(
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		Vec2D posA,
		double angleA,
		Vec2D posB,
		double angleB,
		HashSet<string>? excluded = null,
		bool anyContactSuffices = false,
		bool atSweepStart = false)
	{
		List<VesselCollisionGeometry.WorldPolygon> polysA;
		ContactPolygonIndex indexA;
		ContactPolygonIndex indexB;
		using (HostProfile.Measure("Contact.BuildPolys"))
		{
			var workspaceA = VesselColliderWorkspace.For(a);
			var workspaceB = VesselColliderWorkspace.For(b);
			indexA = atSweepStart
				? workspaceA.SweepStartIndexAt(posA, angleA, out polysA, true)
				: workspaceA.ContactIndexAt(posA, angleA, out polysA);
			indexB = atSweepStart
				? workspaceB.SweepStartIndexAt(posB, angleB, out _, true)
				: workspaceB.ContactIndexAt(posB, angleB, out _);
			if (indexA.MinX > indexB.MaxX + ContactEpsilonMetres
				|| indexA.MaxX + ContactEpsilonMetres < indexB.MinX
				|| indexA.MinY > indexB.MaxY + ContactEpsilonMetres
				|| indexA.MaxY + ContactEpsilonMetres < indexB.MinY)
			{
				return null;
			}
		}

		IReadOnlyList<VesselCollisionGeometry.WorldPolygon> polysBSorted = indexB.Sorted;

		bool wheelOnSuspensionAB = WheelDecks.RidesOnSuspension(a, b);
		bool wheelOnSuspensionBA = WheelDecks.RidesOnSuspension(b, a);
		// When exactly one vessel sleeps, this is the awake vessel's centre of mass; otherwise it
		// is unused and left at zero.
		Vec2D restingCentre = a.Sleeping == b.Sleeping
			? Vec2D.Zero
			: a.Sleeping
				? posB + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(b), angleB)
				: posA + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(a), angleA);

		ContactInfo? best = null;
		bool indexed = indexB.HasGrid;
		// Unit direction from the primary's centre through a, used to bias slow contacts toward a
		// support normal; it is zero when a sits almost at the centre.
		Vec2D vesselAway = frame.ToWorld(posA);
		Vec2D vesselAwayAxis = vesselAway.LengthSquared > 1e-6 ? vesselAway.Normalized() : default;
		for (int i = 0; i < polysA.Count; i++)
		{
			var pa = polysA[i];
			if (wheelOnSuspensionAB && pa.IsWheel)
			{
				continue;
			}

			if (pa.MaxX + ContactEpsilonMetres < indexB.MinX
				|| pa.MinX > indexB.MaxX + ContactEpsilonMetres
				|| pa.MaxY + ContactEpsilonMetres < indexB.MinY
				|| pa.MinY > indexB.MaxY + ContactEpsilonMetres)
			{
				continue;
			}

			bool excludedA = excluded != null && excluded.Contains(pa.PartInstanceId);
			int candidateCount = indexed
				? indexB.Gather(
					pa.MinX - ContactEpsilonMetres,
					pa.MaxX + ContactEpsilonMetres,
					pa.MinY - ContactEpsilonMetres,
					pa.MaxY + ContactEpsilonMetres)
				: polysBSorted.Count;
			for (int j = 0; j < candidateCount; j++)
			{
				var pb = polysBSorted[indexed ? indexB.Candidate(j) : j];
				// Without a grid, B polygons are in MinX order, so the first one starting past
				// pa's right edge ends the scan for pa.
				if (pb.MinX > pa.MaxX + ContactEpsilonMetres)
				{
					break;
				}

				if (wheelOnSuspensionBA && pb.IsWheel)
				{
					continue;
				}

				if (excludedA || (excluded != null && excluded.Contains(pb.PartInstanceId)))
				{
					continue;
				}

				if (!pa.SharesGroup(pb)
					|| pb.MaxX + ContactEpsilonMetres < pa.MinX
					|| !AabbsOverlap(pa, pb))
				{
					continue;
				}

				double reach = pa.Radius + pb.Radius + ContactEpsilonMetres;
				if ((pa.Center - pb.Center).LengthSquared > reach * reach)
				{
					continue;
				}

				// A small, slow awake vessel resting on a sleeping one centres its
				// resting patch on its own centre of mass when that lies in the
				// touching part's hull.
				bool centreResting = false;
				// The awake vessel's touching polygon must be small (radius at most 0.4 m),
				// nothing on either vessel may be moving, and the relative speed at the pair's
				// midpoint must be under 0.5 m/s.
				if (a.Sleeping != b.Sleeping
					&& (a.Sleeping ? pb.Radius : pa.Radius) * SmallHullSlopFraction <= SeparationSlopMetres
					&& !a.HasDeployableInMotion && !b.HasDeployableInMotion
					&& !a.HasCargoBayInMotion && !b.HasCargoBayInMotion
					&& !a.HasJointServoInMotion && !b.HasJointServoInMotion
					&& RelativeVelocityAtPoint(in frame, a, b, (pa.Center + pb.Center) * 0.5).LengthSquared < 0.25)
				{
					var awake = a.Sleeping ? pb : pa;
					centreResting = PartHullContains(a.Sleeping ? polysBSorted : polysA, in awake, restingCentre);
				}

				bool preferSupport = vesselAwayAxis.LengthSquared > 0.0
					&& RelativeVelocityAtPoint(in frame, a, b, (pa.Center + pb.Center) * 0.5).LengthSquared < 0.25;

				ContactInfo? contact = PolygonContact(
					pa,
					pb,
					centreResting,
					restingCentre,
					preferSupport ? vesselAwayAxis : default);
				if (contact == null)
				{
					continue;
				}

				if (anyContactSuffices)
				{
					return contact;
				}

				if (best == null || contact.Value.Penetration > best.Value.Penetration)
				{
					best = contact;
				}
			}
		}

		return best;
	}

	/// <summary>
	/// Returns this thread's shared scratch list, so the result is overwritten by the next call on
	/// the same thread and must be used or copied first.
	/// </summary>
	internal static List<VesselCollisionGeometry.WorldPolygon> SortedByMinX(List<VesselCollisionGeometry.WorldPolygon> source)
	{
		var scratch = _sweepScratch ??= [];
		scratch.Clear();
		scratch.AddRange(source);
		// x followed by cache ordinal, so co-located polygons keep one order.
		scratch.Sort((left, right) =>
		{
			int cmp = left.MinX.CompareTo(right.MinX);
			return cmp != 0 ? cmp : left.CacheOrdinal.CompareTo(right.CacheOrdinal);
		});
		return scratch;
	}

	[ThreadStatic]
	private static List<VesselCollisionGeometry.WorldPolygon>? _sweepScratch;

	private static bool AabbsOverlap(VesselCollisionGeometry.WorldPolygon a, VesselCollisionGeometry.WorldPolygon b)
	{
		return a.MinX <= b.MaxX + ContactEpsilonMetres && a.MaxX + ContactEpsilonMetres >= b.MinX
			&& a.MinY <= b.MaxY + ContactEpsilonMetres && a.MaxY + ContactEpsilonMetres >= b.MinY;
	}

	private static bool AabbsNearlyTouch(VesselCollisionGeometry.WorldPolygon a, VesselCollisionGeometry.WorldPolygon b, double margin)
	{
		return a.MinX <= b.MaxX + margin && a.MaxX + margin >= b.MinX
			&& a.MinY <= b.MaxY + margin && a.MaxY + margin >= b.MinY;
	}

	/// <summary>
	/// Adds the tangential span each near-touching part pair offers along an
	/// outward-facing contact normal to the support extremes. Returns whether
	/// any pair contributed.
	/// </summary>
	private static bool AccumulateSupportSpan(
		List<VesselCollisionGeometry.WorldPolygon> polysA,
		List<VesselCollisionGeometry.WorldPolygon> polysB,
		Vec2D outward,
		Vec2D tangent,
		Vec2D com,
		double margin,
		HashSet<string>? excluded,
		ref double minSupport,
		ref double maxSupport,
		double minNormalDot = RestingSupportNormalDot)
	{
		bool support = false;
		for (int i = 0; i < polysA.Count; i++)
		{
			for (int j = 0; j < polysB.Count; j++)
			{
				var a = polysA[i];
				var b = polysB[j];
				if (excluded != null && (excluded.Contains(a.PartInstanceId) || excluded.Contains(b.PartInstanceId)))
				{
					continue;
				}

				if (!a.SharesGroup(b) || !AabbsNearlyTouch(a, b, margin))
				{
					continue;
				}

				double reach = a.Radius + b.Radius + margin;
				if ((a.Center - b.Center).LengthSquared > reach * reach)
				{
					continue;
				}

				Vec2D? normal = PolygonNearContactNormal(a, b, margin);
				if (normal == null || normal.Value.Dot(outward) <= minNormalDot)
				{
					continue;
				}

				FacingSpan(a.Vertices, -normal.Value, tangent, com, margin, out double aMin, out double aMax);
				FacingSpan(b.Vertices, normal.Value, tangent, com, margin, out double bMin, out double bMax);
				double minimum = Math.Max(aMin, bMin);
				double maximum = Math.Min(aMax, bMax);
				if (minimum > maximum)
				{
					continue;
				}

				support = true;
				minSupport = Math.Min(minSupport, minimum);
				maxSupport = Math.Max(maxSupport, maximum);
			}
		}

		return support;
	}

	/// <summary>
	/// Tangential extent of the polygon's vertices within <paramref name="band"/>
	/// of its cap along <paramref name="facing"/>; crossing edges contribute
	/// their point on the band plane.
	/// </summary>
	private static void FacingSpan(Vec2D[] vertices, Vec2D facing, Vec2D tangent, Vec2D origin, double band, out double min, out double max)
	{
		double cap = double.NegativeInfinity;
		for (int v = 0; v < vertices.Length; v++)
		{
			cap = Math.Max(cap, (vertices[v] - origin).Dot(facing));
		}

		double limit = cap - band;
		min = double.PositiveInfinity;
		max = double.NegativeInfinity;
		for (int i = 0; i < vertices.Length; i++)
		{
			Vec2D a = vertices[i] - origin;
			Vec2D b = vertices[(i + 1) % vertices.Length] - origin;
			double depthA = a.Dot(facing) - limit;
			double depthB = b.Dot(facing) - limit;
			if (depthA >= 0.0)
			{
				double along = a.Dot(tangent);
				min = Math.Min(min, along);
				max = Math.Max(max, along);
			}

			if ((depthA < 0.0) == (depthB < 0.0))
			{
				continue;
			}

			// Linear interpolation to the point where the edge crosses the band level; depthA and
			// depthB have opposite signs here, so the divisor is non-zero.
			Vec2D crossing = a + (b - a) * (depthA / (depthA - depthB));
			double crossed = crossing.Dot(tangent);
			min = Math.Min(min, crossed);
			max = Math.Max(max, crossed);
		}
	}

	/// <summary>
	/// True when `point` lies inside the part's hull — this polygon or another
	/// piece sharing its part id.
	/// </summary>
	private static bool PartHullContains(IReadOnlyList<VesselCollisionGeometry.WorldPolygon> polygons, in VesselCollisionGeometry.WorldPolygon piece, Vec2D point)
	{
		if (Rocket.Blueprint.PartFootprint.ContainsPoint(piece.Vertices, point))
		{
			return true;
		}

		for (int i = 0; i < polygons.Count; i++)
		{
			var other = polygons[i];
			if (!ReferenceEquals(other.Vertices, piece.Vertices)
				&& string.Equals(other.PartInstanceId, piece.PartInstanceId, StringComparison.Ordinal)
				&& Rocket.Blueprint.PartFootprint.ContainsPoint(other.Vertices, point))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Separating-axis test over both polygons' edge normals. The axis of least overlap becomes the
	/// normal, oriented from b toward a, and that overlap is the depth. The point is the midpoint
	/// of the deepest vertices on each side, pulled into the patch where both faces touch. A
	/// resting half-width is reported only for a centred resting contact, and span endpoints only
	/// when the patch exceeds 2 cm.
	/// </summary>
	private static ContactInfo? PolygonContact(
		VesselCollisionGeometry.WorldPolygon a,
		VesselCollisionGeometry.WorldPolygon b,
		bool centreRestingPatch = false,
		Vec2D restingCentre = default,
		Vec2D supportHint = default)
	{
		Vec2D delta = a.Center - b.Center;
		double bestOverlap = double.PositiveInfinity;
		Vec2D bestAxis = Vec2D.Zero;

		if (!TestPolygonAxes(a.Vertices, b.Vertices, delta, ref bestOverlap, ref bestAxis))
		{
			return null;
		}

		if (!TestPolygonAxes(b.Vertices, a.Vertices, delta, ref bestOverlap, ref bestAxis))
		{
			return null;
		}

		// The tolerance is fixed from the original best overlap, so either pass may swap in an
		// axis at least 0.1 more aligned with up whose overlap is no more than 1 cm deeper.
		if (supportHint.LengthSquared > 0.0 && bestAxis.LengthSquared > 0.0)
		{
			double tolerance = bestOverlap + SupportAxisToleranceMetres;
			PreferSupportAxis(a.Vertices, b.Vertices, delta, supportHint, tolerance, ref bestOverlap, ref bestAxis);
			PreferSupportAxis(b.Vertices, a.Vertices, delta, supportHint, tolerance, ref bestOverlap, ref bestAxis);
		}

		// Every edge was degenerate; the direction between centres is used instead, or +X when the
		// centres coincide.
		if (bestAxis.LengthSquared <= 0.0)
		{
			bestAxis = delta.LengthSquared <= 1e-9 ? new Vec2D(1.0, 0.0) : delta.Normalized();
		}

		Vec2D aMin = SupportPoint(a.Vertices, -bestAxis);
		Vec2D bMax = SupportPoint(b.Vertices, bestAxis);
		// A resting pair commonly touches along a flat edge, whose two
		// support vertices are far apart; the span along that edge is the
		// pair's resting patch, and the point is kept inside it.
		Vec2D tangent = new(-bestAxis.Y, bestAxis.X);
		double band = Math.Max(ContactEpsilonMetres, bestOverlap);
		FacingSpan(a.Vertices, -bestAxis, tangent, aMin, band, out double aAlongMin, out double aAlongMax);
		FacingSpan(b.Vertices, bestAxis, tangent, aMin, band, out double bAlongMin, out double bAlongMax);
		double alongMin = Math.Max(aAlongMin, bAlongMin);
		double alongMax = Math.Min(aAlongMax, bAlongMax);
		Vec2D point = (aMin + bMax) * 0.5;
		double touch = (point - aMin).Dot(tangent);
		double centreAlong = (restingCentre - aMin).Dot(tangent);
		bool centreRestingValid = centreRestingPatch && centreAlong >= alongMin && centreAlong <= alongMax;
		// The point is moved to the patch centre when it falls outside the patch, and also when
		// the resting centre lies on the patch, so the response acts at the middle of the patch.
		if ((touch < alongMin || touch > alongMax) || centreRestingValid)
		{
			point += tangent * ((alongMin + alongMax) * 0.5 - touch);
			touch = (alongMin + alongMax) * 0.5;
		}

		double patch = alongMax - alongMin;
		bool hasSpan = patch > SeparationSlopMetres;
		return new ContactInfo(
			bestAxis,
			bestOverlap,
			point,
			a.PartInstanceId,
			b.PartInstanceId,
			RestingPatchHalfWidth: centreRestingValid ? patch * 0.5 : -1.0,
			SpanLo: hasSpan ? point + (tangent * (alongMin - touch)) : default,
			SpanHi: hasSpan ? point + (tangent * (alongMax - touch)) : default,
			HasSpan: hasSpan);
	}

	/// <summary>
	/// Contact normal of a pair that overlaps or misses by less than
	/// `margin` on every candidate axis; null when some axis separates them
	/// by more.
	/// </summary>
	private static Vec2D? PolygonNearContactNormal(VesselCollisionGeometry.WorldPolygon a, VesselCollisionGeometry.WorldPolygon b, double margin)
	{
		Vec2D delta = a.Center - b.Center;
		double bestScore = double.PositiveInfinity;
		Vec2D bestAxis = Vec2D.Zero;
		if (!TestPolygonNearAxes(a.Vertices, b.Vertices, delta, margin, ref bestScore, ref bestAxis)
			|| !TestPolygonNearAxes(b.Vertices, a.Vertices, delta, margin, ref bestScore, ref bestAxis))
		{
			return null;
		}

		if (bestAxis.LengthSquared <= 0.0)
		{
			bestAxis = delta.LengthSquared <= 1e-9 ? new Vec2D(1.0, 0.0) : delta.Normalized();
		}

		return bestAxis;
	}

	/// <summary>
	/// Largest separation between the two polygons over all edge normals,
	/// negative while they overlap; `axis` points from the first to the second.
	/// </summary>
	private static double PolygonSeparation(VesselCollisionGeometry.WorldPolygon polyA, VesselCollisionGeometry.WorldPolygon polyB, out Vec2D axis)
	{
		Vec2D delta = polyB.Center - polyA.Center;
		double bestScore = double.NegativeInfinity;
		axis = delta.LengthSquared > 1e-18 ? delta.Normalized() : new Vec2D(1.0, 0.0);
		for (int source = 0; source < 2; source++)
		{
			Vec2D[] vertices = source == 0 ? polyA.Vertices : polyB.Vertices;
			for (int i = 0; i < vertices.Length; i++)
			{
				Vec2D edge = vertices[(i + 1) % vertices.Length] - vertices[i];
				if (edge.LengthSquared <= 1e-12)
				{
					continue;
				}

				Vec2D normal = new Vec2D(-edge.Y, edge.X).Normalized();
				Project(polyA.Vertices, normal, out double aMin, out double aMax);
				Project(polyB.Vertices, normal, out double bMin, out double bMax);
				double score = Math.Max(aMin, bMin) - Math.Min(aMax, bMax);
				if (score > bestScore)
				{
					bestScore = score;
					axis = normal.Dot(delta) >= 0.0 ? normal : -normal;
				}
			}
		}

		return bestScore;
	}

	/// <summary>
	/// Per-axis range test for a near pair: every candidate axis must lie
	/// within `margin` of overlapping. The axis with the smallest absolute
	/// overlap supplies the normal.
	/// </summary>
	private static bool TestPolygonNearAxes(Vec2D[] axisSource, Vec2D[] other, Vec2D delta, double margin, ref double bestScore, ref Vec2D bestAxis)
	{
		for (int i = 0; i < axisSource.Length; i++)
		{
			Vec2D a = axisSource[i];
			Vec2D b = axisSource[(i + 1) % axisSource.Length];
			Vec2D edge = b - a;
			if (edge.LengthSquared <= 1e-12)
			{
				continue;
			}

			Vec2D normal = new Vec2D(-edge.Y, edge.X).Normalized();
			if (normal.LengthSquared <= 0.0)
			{
				continue;
			}

			Project(axisSource, normal, out double minA, out double maxA);
			Project(other, normal, out double minB, out double maxB);
			double score = Math.Min(maxA, maxB) - Math.Max(minA, minB);
			if (score < -margin)
			{
				return false;
			}

			double penetration = Math.Abs(score);
			if (penetration < bestScore)
			{
				bestScore = penetration;
				bestAxis = delta.Dot(normal) >= 0.0 ? normal : -normal;
			}
		}

		return true;
	}

	/// <summary>
	/// Returns false at the first axis whose overlap is at most the contact epsilon, so the pair
	/// counts as separated; otherwise it keeps the smallest overlap seen in bestOverlap.
	/// </summary>
	private static bool TestPolygonAxes(Vec2D[] axisSource, Vec2D[] other, Vec2D delta, ref double bestOverlap, ref Vec2D bestAxis)
	{
		for (int i = 0; i < axisSource.Length; i++)
		{
			Vec2D a = axisSource[i];
			Vec2D b = axisSource[(i + 1) % axisSource.Length];
			Vec2D edge = b - a;
			if (edge.LengthSquared <= 1e-12)
			{
				continue;
			}

			Vec2D normal = new Vec2D(-edge.Y, edge.X).Normalized();
			if (normal.LengthSquared <= 0.0)
			{
				continue;
			}

			Project(axisSource, normal, out double minA, out double maxA);
			Project(other, normal, out double minB, out double maxB);
			double overlap = Math.Min(maxA, maxB) - Math.Max(minA, minB);
			if (overlap <= ContactEpsilonMetres)
			{
				return false;
			}

			if (overlap < bestOverlap)
			{
				bestOverlap = overlap;
				bestAxis = delta.Dot(normal) >= 0.0 ? normal : -normal;
			}
		}

		return true;
	}

	private static void PreferSupportAxis(
		Vec2D[] axisSource,
		Vec2D[] other,
		Vec2D delta,
		Vec2D up,
		double overlapLimit,
		ref double bestOverlap,
		ref Vec2D bestAxis)
	{
		for (int i = 0; i < axisSource.Length; i++)
		{
			Vec2D edge = axisSource[(i + 1) % axisSource.Length] - axisSource[i];
			if (edge.LengthSquared <= 1e-12)
			{
				continue;
			}

			Vec2D normal = new Vec2D(-edge.Y, edge.X).Normalized();
			// Only axes markedly closer to the support direction than the
			// chosen one are considered.
			if (Math.Abs(normal.Dot(up)) <= Math.Abs(bestAxis.Dot(up)) + 0.1)
			{
				continue;
			}

			Project(axisSource, normal, out double minA, out double maxA);
			Project(other, normal, out double minB, out double maxB);
			double overlap = Math.Min(maxA, maxB) - Math.Max(minA, minB);
			if (overlap > overlapLimit)
			{
				continue;
			}

			bestOverlap = overlap;
			bestAxis = delta.Dot(normal) >= 0.0 ? normal : -normal;
		}
	}

	/// <summary>
	/// Reads vertices[0] without a check, so every polygon passed here must have at least one
	/// vertex.
	/// </summary>
	private static void Project(Vec2D[] vertices, Vec2D axis, out double min, out double max)
	{
		double first = vertices[0].Dot(axis);
		min = first;
		max = first;
		for (int i = 1; i < vertices.Length; i++)
		{
			double value = vertices[i].Dot(axis);
			if (value < min)
			{
				min = value;
			}

			if (value > max)
			{
				max = value;
			}
		}
	}

	/// <summary>
	/// Vertices tied within 1e-9 are averaged, so a flat face yields the midpoint of that face
	/// rather than one corner.
	/// </summary>
	private static Vec2D SupportPoint(Vec2D[] vertices, Vec2D direction)
	{
		Vec2D best = vertices[0];
		double bestDot = best.Dot(direction);
		int count = 1;
		for (int i = 1; i < vertices.Length; i++)
		{
			double dot = vertices[i].Dot(direction);
			if (dot > bestDot + 1e-9)
			{
				bestDot = dot;
				best = vertices[i];
				count = 1;
			}
			else if (Math.Abs(dot - bestDot) <= 1e-9)
			{
				best += vertices[i];
				count++;
			}
		}

		return best * (1.0 / count);
	}

	/// <summary>
	/// Returns true when the pair should join this tick's resting pairs. It rewinds the pair to a
	/// swept contact, lets two player vessels try to dock, then strips gravity gained during the
	/// rewound time so the response uses pre-impact velocity. It then either passes a fast frozen
	/// pair through or bounces, possibly shatters, advances back to the present, clears leftover
	/// overlap and damps spin. Finally it may exclude interlocked parts and recaptures rails.
	/// </summary>
	private static bool ResolveContact(
		WorldState state,
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		ContactInfo contact,
		double dt,
		Action<string>? debugLog,
		bool preferSelectedDockHost,
		HashSet<string>? excluded = null)
	{
		double rewindBack = RewindPairToContact(a, b, contact);
		if (a.Kind == VesselKind.Player && b.Kind == VesselKind.Player
			&& DockingResolver.TryDockPairForContact(state, a, b, debugLog, preferSelectedDockHost))
		{
			// A successful dock skips the response, so the surviving vessels are advanced through
			// the rewound time to bring them back to the present.
			if (rewindBack > 0.0)
			{
				// Step the docked vessels back through the rewound interval.
				if (state.ContainsVessel(a))
				{
					AdvanceVessel(a, rewindBack);
				}

				if (state.ContainsVessel(b))
				{
					AdvanceVessel(b, rewindBack);
				}
			}

			RecaptureRailsIfPresent(state, a);
			RecaptureRailsIfPresent(state, b);
			debugLog?.Invoke($"ORBCONTACT dock a={a.Id} b={b.Id}");
			return false;
		}
		Vec2D normalAxis = contact.Normal.LengthSquared > 1e-9
			? contact.Normal.Normalized()
			: FallbackNormal(in frame, a, b);
		// The later of the rewind and the entry time decides how much gravity velocity counts as
		// gained after contact; that velocity is removed for the response and restored afterwards.
		double invadeBack = Math.Max(rewindBack, contact.EntryBackstep);
		Vec2D invadeA = VelocityGainedAfter(state, a, dt, invadeBack);
		Vec2D invadeB = VelocityGainedAfter(state, b, dt, invadeBack);
		a.State.Velocity -= invadeA;
		b.State.Velocity -= invadeB;
		Vec2D relativeVelocity = RelativeVelocityAtPoint(in frame, a, b, contact.Point);
		double closingSpeed = Math.Max(0.0, -relativeVelocity.Dot(normalAxis));
		// Blends the closing speed with half the total relative speed; for example, closing 3 m/s
		// and relative speed 4 m/s give (3 + 2) / 1.5, about 3.33 m/s, while a head-on 3 m/s gives
		// exactly 3.
		double impactSpeed = (closingSpeed + (relativeVelocity.Length * 0.5)) / 1.5;
		bool frozen = a.FrozenByHost || b.FrozenByHost;

		// A fast hit involving a frozen vessel does no response: velocities and poses are restored
		// and the pair ignores contact for 60 s.
		if (frozen && impactSpeed >= FrozenPassThroughSpeed)
		{
			a.State.Velocity += invadeA;
			b.State.Velocity += invadeB;
			if (rewindBack > 0.0)
			{
				AdvancePairAfterContact(a, b, rewindBack);
			}

			SuppressPair(state, a.Id, b.Id, state.SimTime + FrozenPassThroughLatchSeconds);
			debugLog?.Invoke($"ORBCONTACT frozen-pass a={a.Id} b={b.Id} closing={impactSpeed:0.###}m/s");
			return false;
		}

		AstronautContactSound.EmitVesselPair(state, a, b, frame.ToWorld(contact.Point), closingSpeed);
		WakeSleepingParticipantsForImpact(a, b, closingSpeed, impactSpeed);
		Vec2D sweepAtPoint = SweepVelocity(in frame, a, b, contact.Point, contact.PartInstanceIdA, contact.PartInstanceIdB);
		bool reversed = BouncePair(state, in frame, a, b, normalAxis, in contact, sweepAtPoint, excluded);

		a.State.Velocity += invadeA;
		b.State.Velocity += invadeB;
		bool partDestroyed = false;
		// Breakup is considered when at least one vessel is destructible and neither is frozen.
		if ((!state.IndestructibleFor(a) || !state.IndestructibleFor(b)) && !frozen)
		{
			if (ImpactBreakupResolver.ShouldConsider(a, impactSpeed) || ImpactBreakupResolver.ShouldConsider(b, impactSpeed))
			{
				HashSet<Vessel>? shatterBefore = null;
				if (rewindBack > 0.0)
				{
					// Snapshots the vessels before shattering, so debris spawned at the rewound
					// pose can be told apart and advanced through the rewound time too.
					shatterBefore = _shatterBefore ??= new HashSet<Vessel>(ReferenceEqualityComparer.Instance);
					shatterBefore.Clear();
					for (int i = 0; i < state.Vessels.Count; i++)
					{
						shatterBefore.Add(state.Vessels[i]);
					}
				}

				if (ShatterPair(state, in frame, a, b, normalAxis, contact.Point, impactSpeed, contact.PartInstanceIdA, contact.PartInstanceIdB, debugLog, out partDestroyed))
				{
					if (shatterBefore != null)
					{
						AdvanceShatterSurvivors(state, a, b, shatterBefore, rewindBack);
						shatterBefore.Clear();
					}

					return false;
				}

				shatterBefore?.Clear();
			}
		}

		if (!partDestroyed)
		{
			MetalContactSound.EmitVesselPair(state, a, b, frame.ToWorld(contact.Point), closingSpeed);
		}

		// Brings a rewound pair back to the present along the post-bounce velocities; moving
		// forward can reopen overlap, which the residual pass clears.
		if (rewindBack > 0.0)
		{
			AdvancePairAfterContact(a, b, rewindBack);
			ResolveResidualOverlap(state, in frame, a, b, excluded);
		}

		// Spin damping applies only to point contacts; contacts with a wide span are left to the
		// solver.
		if (!contact.HasSpan)
		{
			var point = frame.ToWorld(contact.Point);
			DampSpinInRestingPair(state, a, b, impactSpeed, dt, point);
			DampSpinAgainstSleepingSupport(state, a, b, dt, point);
			DampSpinAgainstSleepingSupport(state, b, a, dt, point);
		}

		// Interlock is only checked for a slow, unswept, unrewound contact whose bounce normal
		// reversed and that destroyed no part.
		bool interlocked = reversed
			&& !partDestroyed
			&& rewindBack <= 0.0
			&& !contact.Swept
			&& impactSpeed < 0.5
			&& ExcludeIfInterlocked(state, in frame, a, b, in contact, excluded);
		RecaptureRailsIfPresent(state, a);
		RecaptureRailsIfPresent(state, b);
		debugLog?.Invoke($"ORBCONTACT {(interlocked ? "interlocked" : "bounce")} a={a.Id} b={b.Id} closing={impactSpeed:0.###}m/s penetration={contact.Penetration:0.###}m");
		return !interlocked && !frozen && impactSpeed < 1.5;
	}

	/// <summary>
	/// Damps both vessels' spin after a gentle impact (at most 1.5 m/s) near the surface, unless
	/// both are on rails; a vessel falling about the pivot, sleeping, powered or driving its wheels
	/// keeps its spin.
	/// </summary>
	private static void DampSpinInRestingPair(WorldState world, Vessel a, Vessel b, double impactSpeed, double dt, Vec2D pivot)
	{
		if (dt <= 0.0 || impactSpeed > 1.5)
		{
			return;
		}

		if (a.OnRails && b.OnRails)
		{
			return;
		}

		if (!SleepResolver.IsOnSurface(world, a, 2.0)
			&& !SleepResolver.IsOnSurface(world, b, 2.0))
		{
			return;
		}

		DampContactSpin(world, a, dt, pivot);
		DampContactSpin(world, b, dt, pivot);
	}

	private static void DampContactSpin(WorldState world, Vessel vessel, double dt, Vec2D pivot)
	{
		// A vessel tipping over its contact under gravity is left to fall.
		if (FallsAboutContact(world, vessel, pivot))
		{
			return;
		}

		if (vessel.Sleeping
			|| VesselFuel.MasterThrottle(vessel.State) > 0.0
			|| VesselFuel.HasUnstoppableBurn(vessel)
			|| vessel.State.WheelDriving)
		{
			return;
		}

		vessel.State.AngularVelocity = SpinSettling.Damped(
			vessel.State.AngularVelocity,
			Math.Exp(-AwakeStackAngularDampingPerSecond * dt));
	}

	/// <summary>
	/// Damps only the candidate's spin, and only while the support sleeps, the candidate is awake,
	/// unpowered, not driving its wheels, and not tipping about the pivot.
	/// </summary>
	private static void DampSpinAgainstSleepingSupport(WorldState world, Vessel candidate, Vessel support, double dt, Vec2D pivot)
	{
		if (dt <= 0.0)
		{
			return;
		}

		if (FallsAboutContact(world, candidate, pivot))
		{
			return;
		}

		if (!support.Sleeping || candidate.Sleeping)
		{
			return;
		}

		if (VesselFuel.MasterThrottle(candidate.State) > 0.0
			|| VesselFuel.HasUnstoppableBurn(candidate))
		{
			return;
		}

		if (candidate.State.WheelDriving)
		{
			return;
		}

		candidate.State.AngularVelocity = SpinSettling.Damped(
			candidate.State.AngularVelocity,
			Math.Exp(-RestingContactAngularDampingPerSecond * dt));
	}

	/// <summary>
	/// True when the vessel's spin turns its centre of mass around `pivot`
	/// the way gravity's torque about that pivot does.
	/// </summary>
	private static bool FallsAboutContact(WorldState world, Vessel vessel, Vec2D pivot)
	{
		double spin = vessel.State.AngularVelocity;
		if (spin == 0.0 || !PoweredFlightIntegrator.GravityApplies(world, vessel))
		{
			return false;
		}

		Vec2D com = vessel.State.Position + VesselCollisionGeometry.BodyLocalToWorld(
			VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), vessel.State.Angle);
		Vec2D arm = com - pivot;
		double torque = arm.Cross(Gravity.AccelerationAtPoint(com, vessel.PrimaryBody.Mu));
		return torque * spin > 0.0;
	}

	/// <summary>
	/// Wakes the two bodies an impact happens between, unless the impact is
	/// gentle.
	/// </summary>
	private static void WakeSleepingParticipantsForImpact(Vessel a, Vessel b, double closingSpeed, double impactSpeed)
	{
		if (closingSpeed < 1.5 && impactSpeed < 8.0)
		{
			return;
		}

		SleepResolver.WakeFromContact(a);
		SleepResolver.WakeFromContact(b);
	}

	/// <summary>
	/// Applies breakup to a and then b, each only if it can shatter, is destructible, is not spared
	/// as the heavy part, and is still in the world. A full shatter turns the vessel into debris
	/// that scatters and moves on rails. Hard hits also kill astronauts. Returns true when
	/// something shattered or a vessel left the world; partDestroyed reports any breakup outcome.
	/// </summary>
	private static bool ShatterPair(
		WorldState state,
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		Vec2D normal,
		Vec2D contactPoint,
		double impactSpeed,
		string partInstanceIdA,
		string partInstanceIdB,
		Action<string>? debugLog,
		out bool partDestroyed)
	{
		partDestroyed = false;
		Vec2D contactWorldPoint = frame.ToWorld(contactPoint);
		// Masses are floored at 1 g, so the shared velocity and the inverse masses stay finite.
		double massAFloor = Math.Max(0.001, a.Mass);
		double massBFloor = Math.Max(0.001, b.Mass);
		double totalMass = massAFloor + massBFloor;
		// An anchored vessel fixes the shared velocity to its own; otherwise the result is the
		// momentum-weighted mean. For example, 100 kg at 2 m/s and 300 kg at 0 m/s give 0.5 m/s.
		Vec2D sharedVelocity = a.Anchored
			? ContactVelocity(a)
			: b.Anchored
				? ContactVelocity(b)
				: ((ContactVelocity(a) * massAFloor) + (ContactVelocity(b) * massBFloor)) / totalMass;

		// At 20 m/s or more, the centre vessel also breaks apart in a full shatter.
		bool shatterCentreVessel = impactSpeed >= 20.0;
		bool anyShattered = false;

		KillAstronautOnHardImpact(state, a, impactSpeed);
		KillAstronautOnHardImpact(state, b, impactSpeed);

		bool breakABranch = CanShatter(a) && !state.IndestructibleFor(a)
			&& !HeavyPartProtected(a, partInstanceIdA, b, partInstanceIdB, impactSpeed);
		bool breakBBranch = CanShatter(b) && !state.IndestructibleFor(b)
			&& !HeavyPartProtected(b, partInstanceIdB, a, partInstanceIdA, impactSpeed);
		ImpactBreakupResolver.Outcome outcomeA = ImpactBreakupResolver.Outcome.None;
		if (breakABranch && state.ContainsVessel(a))
		{
			outcomeA = ImpactBreakupResolver.Apply(
				state, a, contactWorldPoint,
				NormalToward(in frame, a, contactPoint, normal),
				impactSpeed, true,
				partInstanceIdA,
				contactPoint - frame.Position(a.State));
		}

		if (outcomeA == ImpactBreakupResolver.Outcome.FullShatter)
		{
			var debris = BreakupResolver.Shatter(
				state,
				a,
				new ImpactWithVessel { OtherVesselName = b.Name },
				shatterCentreVessel,
				sharedVelocity,
				0.0,
				false,
				impactSpeed,
				null,
				contactWorldPoint,
				false,
				false,
				true);
			anyShattered |= debris.Count > 0 || !state.ContainsVessel(a);
			ApplyOrbitalExplosionScatter(a, debris, normal, impactSpeed);
			CaptureDebrisRails(state, debris);
		}

		ImpactBreakupResolver.Outcome outcomeB = ImpactBreakupResolver.Outcome.None;
		if (breakBBranch && state.ContainsVessel(b))
		{
			outcomeB = ImpactBreakupResolver.Apply(
				state, b, contactWorldPoint,
				NormalToward(in frame, b, contactPoint, normal),
				impactSpeed, true,
				partInstanceIdB,
				contactPoint - frame.Position(b.State));
		}

		if (outcomeB == ImpactBreakupResolver.Outcome.FullShatter)
		{
			var debris = BreakupResolver.Shatter(
				state,
				b,
				new ImpactWithVessel { OtherVesselName = a.Name },
				shatterCentreVessel,
				sharedVelocity,
				0.0,
				false,
				impactSpeed,
				null,
				contactWorldPoint,
				false,
				false,
				true);
			anyShattered |= debris.Count > 0 || !state.ContainsVessel(b);
			ApplyOrbitalExplosionScatter(b, debris, -normal, impactSpeed);
			CaptureDebrisRails(state, debris);
		}

		partDestroyed = outcomeA != ImpactBreakupResolver.Outcome.None
			|| outcomeB != ImpactBreakupResolver.Outcome.None;

		// Survivors of a shatter are set to the shared velocity, as in an inelastic collision.
		if (anyShattered)
		{
			ApplyInelasticKickIfSurvived(state, in frame, a, sharedVelocity, contactPoint);
			ApplyInelasticKickIfSurvived(state, in frame, b, sharedVelocity, contactPoint);
		}

		if (!anyShattered && state.ContainsVessel(a) && state.ContainsVessel(b))
		{
			debugLog?.Invoke($"ORBCONTACT crush-survived a={a.Id} b={b.Id} closing={impactSpeed:0.###}m/s crush a={outcomeA} b={outcomeB}");
			return false;
		}

		debugLog?.Invoke($"ORBCONTACT shatter a={a.Id} b={b.Id} impact={impactSpeed:0.###}m/s");
		return true;
	}

	/// <summary>
	/// Asteroids, astronauts and host-frozen vessels do not shatter in a
	/// vessel pair.
	/// </summary>
	private static bool CanShatter(Vessel vessel)
	{
		return vessel.Kind != VesselKind.Asteroid
			&& vessel.Kind != VesselKind.Astronaut
			&& !vessel.FrozenByHost;
	}

	/// <summary>
	/// A part more than <see cref="HeavyContactMassRatio"/> times heavier than
	/// the part it hits survives impacts below its raised tolerance.
	/// </summary>
	private static bool HeavyPartProtected(Vessel vessel, string partInstanceId, Vessel other, string otherPartInstanceId, double impactSpeed)
	{
		var part = vessel.Blueprint?.ByInstanceId(partInstanceId);
		var otherPart = other.Blueprint?.ByInstanceId(otherPartInstanceId);
		if (part == null || otherPart == null)
		{
			return false;
		}

		var def = PartCatalog.Resolve(part);
		var otherDef = PartCatalog.Resolve(otherPart);
		if (def == null || otherDef == null)
		{
			return false;
		}

		double massSelf = VesselPoseSnapshot.PartMass(vessel, part, def);
		double massOther = VesselPoseSnapshot.PartMass(other, otherPart, otherDef);
		if (massSelf <= massOther * HeavyContactMassRatio)
		{
			return false;
		}

		double floor = vessel.Blueprint != null && VesselBlueprintRuntimeInfo.Of(vessel.Blueprint).IsWheelPart(partInstanceId)
			? 0.0
			: def.ImpactToleranceMps;
		double protectedBelow = Math.Max(20.0, 1.75 * floor);
		return impactSpeed < protectedBelow;
	}

	/// <summary>
	/// Flips the normal if needed so it points from the contact point toward the vessel's origin.
	/// </summary>
	private static Vec2D NormalToward(in LocalFrame frame, Vessel vessel, Vec2D contactPoint, Vec2D normal)
	{
		return (frame.Position(vessel.State) - contactPoint).Dot(normal) >= 0.0 ? normal : -normal;
	}

	/// <summary>
	/// Only a local astronaut that is not indestructible dies, and only at 12 m/s or more.
	/// </summary>
	internal static void KillAstronautOnHardImpact(WorldState state, Vessel vessel, double impactSpeed)
	{
		if (vessel.Kind != VesselKind.Astronaut || vessel.Remote)
		{
			return;
		}

		if (impactSpeed < 12.0)
		{
			return;
		}

		if (state.IndestructibleFor(vessel))
		{
			return;
		}

		OxygenResolver.Kill(state, vessel, "impact");
	}

	/// <summary>
	/// Sets a surviving vessel to the shared centre-of-mass velocity and
	/// applies the matching impulse's spin through the contact point, capped.
	/// </summary>
	private static void ApplyInelasticKickIfSurvived(WorldState state, in LocalFrame frame, Vessel vessel, Vec2D comVelocity, Vec2D contactPoint)
	{
		if (!state.ContainsVessel(vessel) || vessel.Anchored)
		{
			return;
		}

		Vec2D priorVelocity = vessel.State.Velocity;
		Vec2D kick = comVelocity - priorVelocity;
		vessel.State.Velocity = comVelocity;

		double mass = Math.Max(0.001, vessel.Mass);
		Vec2D impulse = kick * mass;
		Vec2D arm = contactPoint - frame.Position(vessel.State);
		double inertia = vessel.Physics != null
			? VesselRuntimePhysics.Of(vessel).MomentOfInertia
			: mass * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12.0;

		if (inertia > 1e-9)
		{
			double dOmega = arm.Cross(impulse) / inertia;
			vessel.State.AngularVelocity += Math.Clamp(dOmega, -1.5, 1.5);
		}

		RecaptureRailsIfPresent(state, vessel);
	}

	private static void ApplyOrbitalExplosionScatter(
		Vessel source,
		List<BreakupResolver.DebrisRecord> debris,
		Vec2D sourceSideNormal,
		double impactSpeed)
	{
		ExplosionScatter.ApplyFreeSpace(source, debris, sourceSideNormal, impactSpeed);
	}

	/// <summary>
	/// Applies the restituted contact impulse, then re-solves any remaining
	/// overlap without restitution for a bounded number of passes. Returns
	/// true when a later overlap's normal reversed against the first one.
	/// </summary>
	private static bool BouncePair(
		WorldState state,
		in LocalFrame frame,
		Vessel a,
		Vessel b,
		Vec2D normal,
		in ContactInfo contact,
		Vec2D sweep,
		HashSet<string>? excluded = null)
	{
		ApplyContactImpulseAndCorrection(state, in frame, a, b, normal, in contact, LowSpeedRestitution, sweep, null);
		bool reversed = false;
		for (int pass = 1; pass < ContactSolverIterations; pass++)
		{
			ContactInfo? again = FindPartContact(
				in frame,
				a,
				b,
				frame.Position(a.State),
				a.State.Angle,
				frame.Position(b.State),
				b.State.Angle,
				excluded);
			if (again == null)
			{
				break;
			}

			ContactInfo found = again.Value;
			if (found.Normal.LengthSquared > 1e-12 && found.Normal.Normalized().Dot(normal) < ReversedNormalDot)
			{
				reversed = true;
			}

			ApplyContactImpulseAndCorrection(
				state, in frame, a, b, found.Normal, in found, 0.0,
				SweepVelocity(in frame, a, b, found.Point, found.PartInstanceIdA, found.PartInstanceIdB),
				null);
		}

		return reversed;
	}

	/// <summary>
	/// Excludes the contacting parts of a pair whose overlap barely shrank
	/// after the bounce, unless that would exclude a whole hull.
	/// </summary>
	private static bool ExcludeIfInterlocked(WorldState state, in LocalFrame frame, Vessel a, Vessel b, in ContactInfo first, HashSet<string>? excluded)
	{
		if (a.Kind == VesselKind.Astronaut || b.Kind == VesselKind.Astronaut)
		{
			return false;
		}

		double progress = first.Penetration - SeparationSlopMetres;
		if (progress <= 0.0)
		{
			return false;
		}

		ContactInfo? again = FindPartContact(
			in frame,
			a,
			b,
			frame.Position(a.State),
			a.State.Angle,
			frame.Position(b.State),
			b.State.Angle,
			excluded);
		if (again == null)
		{
			return false;
		}

		ContactInfo second = again.Value;
		if (second.Penetration <= SeparationSlopMetres || second.Penetration < first.Penetration - (InterlockProgressFraction * progress))
		{
			return false;
		}

		string[] parts = [first.PartInstanceIdA, first.PartInstanceIdB, second.PartInstanceIdA, second.PartInstanceIdB];
		if (ExcusesWholeHull(a, excluded, parts) || ExcusesWholeHull(b, excluded, parts))
		{
			return false;
		}

		ExcludeParts(state, a, b, parts);
		return true;
	}

	/// <summary>
	/// True when every part of the vessel is either already excluded or among those being added; it
	/// relies on the vessel having a blueprint.
	/// </summary>
	private static bool ExcusesWholeHull(Vessel vessel, HashSet<string>? excluded, string[] adding)
	{
		IReadOnlyList<GridPart> parts = vessel.Blueprint!.Parts;
		for (int i = 0; i < parts.Count; i++)
		{
			string id = parts[i].InstanceId;
			if (excluded?.Contains(id) == true)
			{
				continue;
			}

			if (Array.IndexOf(adding, id) < 0)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Repeats zero-restitution correction up to four times, stopping early once the pair no longer
	/// overlaps.
	/// </summary>
	private static void ResolveResidualOverlap(WorldState state, in LocalFrame frame, Vessel a, Vessel b, HashSet<string>? excluded = null)
	{
		for (int pass = 0; pass < ContactSolverIterations; pass++)
		{
			ContactInfo? contact = FindPartContact(
				in frame,
				a,
				b,
				frame.Position(a.State),
				a.State.Angle,
				frame.Position(b.State),
				b.State.Angle,
				excluded);
			if (contact == null)
			{
				return;
			}

			ContactInfo found = contact.Value;
			ApplyContactImpulseAndCorrection(
				state, in frame, a, b, found.Normal, in found, 0.0,
				SweepVelocity(in frame, a, b, found.Point, found.PartInstanceIdA, found.PartInstanceIdB),
				null);
		}
	}

	/// <summary>
	/// The impulse acts positively on a and negatively on b. Each angular change uses the arm from
	/// that vessel's own position to the point.
	/// </summary>
	private static void ApplyPairImpulse(Vessel a, Vessel b, Vec2D point, Vec2D impulse, double invA, double invB, double invIa, double invIb, Vec2D positionA, Vec2D positionB)
	{
		a.State.Velocity += impulse * invA;
		b.State.Velocity -= impulse * invB;
		a.State.AngularVelocity += (point - positionA).Cross(impulse) * invIa;
		b.State.AngularVelocity -= (point - positionB).Cross(impulse) * invIb;
	}

	/// <summary>
	/// Starts from free inverse masses, then zeroes both when two sleeping vessels include debris.
	/// When exactly one of the more mobile sides is pressed into the ground, it is made immovable
	/// and the other side takes the correction; a sleeping, unanchored, unfrozen partner is woken
	/// and given its real mass when the overlap exceeds slop.
	/// </summary>
	private static (double, double) ContactInverseMasses(WorldState state, in LocalFrame frame, Vessel a, Vessel b, Vec2D normal, bool overlapsBeyondSlop)
	{
		(double invA, double invB) = FreeInverseMasses(in frame, a, b, normal);
		if (a.Sleeping && b.Sleeping && (a.Kind == VesselKind.Debris || b.Kind == VesselKind.Debris))
		{
			return (0.0, 0.0);
		}

		bool groundA = invA > 0.0 && invA > invB && PressedIntoGround(state, a, normal);
		bool groundB = invB > 0.0 && invB > invA && PressedIntoGround(state, b, -normal);
		if (groundA == groundB)
		{
			return (invA, invB);
		}

		if (groundA)
		{
			if (invB <= 0.0 && b.Sleeping && !b.FrozenByHost && !b.Anchored && overlapsBeyondSlop)
			{
				SleepResolver.WakeFromContact(b);
				invB = 1.0 / Math.Max(0.001, b.Mass);
			}

			return invB > 0.0 ? (0.0, invB) : (invA, invB);
		}

		if (invA <= 0.0 && a.Sleeping && !a.FrozenByHost && !a.Anchored && overlapsBeyondSlop)
		{
			SleepResolver.WakeFromContact(a);
			invA = 1.0 / Math.Max(0.001, a.Mass);
		}

		return invA > 0.0 ? (invA, 0.0) : (invA, invB);
	}

	private static bool PressedIntoGround(WorldState state, Vessel vessel, Vec2D direction)
	{
		if (!vessel.TouchingSurface && !vessel.TouchedSurfaceLastTick)
		{
			return false;
		}

		Vec2D position = vessel.State.Position;
		double radius = position.Length;
		if (!(radius > 1e-6))
		{
			return false;
		}

		// The direction must point inward from the vessel's position with a cosine below -0.7,
		// within about 45 degrees of straight down.
		if (direction.Dot(position) >= -GroundBlockNormalDot * radius)
		{
			return false;
		}

		return SleepResolver.IsOnSurface(state, vessel, GroundBlockSupportMarginMetres);
	}

	/// <summary>
	/// Frozen and then anchored vessels get zero inverse mass, and a lone sleeper is immovable.
	/// When both sleep, up is the sum of their positions. A near-horizontal normal lets each side
	/// move only if pushed outward. A vertical normal lets only the upper vessel move, and only
	/// when the normal lifts it; otherwise neither moves.
	/// </summary>
	private static (double, double) FreeInverseMasses(in LocalFrame frame, Vessel a, Vessel b, Vec2D normal)
	{
		double invA = 1.0 / Math.Max(0.001, a.Mass);
		double invB = 1.0 / Math.Max(0.001, b.Mass);
		if (a.FrozenByHost || b.FrozenByHost)
		{
			return (a.FrozenByHost ? 0.0 : invA, b.FrozenByHost ? 0.0 : invB);
		}

		if (a.Anchored || b.Anchored)
		{
			return (a.Anchored ? 0.0 : invA, b.Anchored ? 0.0 : invB);
		}

		if (!a.Sleeping && !b.Sleeping)
		{
			return (invA, invB);
		}

		if (a.Sleeping && !b.Sleeping)
		{
			return (0.0, invB);
		}

		if (!a.Sleeping && b.Sleeping)
		{
			return (invA, 0.0);
		}

		Vec2D up = a.State.Position + b.State.Position;
		if (up.LengthSquared <= 1e-9)
		{
			return (invA, invB);
		}

		up = up.Normalized();
		double vertical = normal.Dot(up);
		if (Math.Abs(vertical) <= RestingSupportNormalDot)
		{
			return (normal.Dot(a.State.Position) >= 0.0 ? invA : 0.0, normal.Dot(b.State.Position) <= 0.0 ? invB : 0.0);
		}

		if ((frame.Position(a.State) - frame.Position(b.State)).Dot(up) >= 0.0)
		{
			return vertical > 0.0 ? (invA, 0.0) : (0.0, 0.0);
		}

		return vertical < 0.0 ? (0.0, invB) : (0.0, 0.0);
	}

	private static void CaptureDebrisRails(WorldState state, List<BreakupResolver.DebrisRecord> debris)
	{
		foreach (BreakupResolver.DebrisRecord record in debris)
		{
			record.Vessel.Rails = PoweredFlightIntegrator.CaptureRails(record.Vessel, state.SimTime, state.EffectiveMu(record.Vessel.PrimaryBody));
		}
	}

	private static void RecaptureRailsIfPresent(WorldState state, Vessel vessel)
	{
		if (!state.ContainsVessel(vessel))
		{
			return;
		}

		// Sleeping and interstellar vessels never keep rails. Others are recaptured if they
		// already had rails or now sit in orbital vacuum.
		if (vessel.Sleeping || state.Galaxy.IsInterstellar(vessel.Id))
		{
			vessel.Rails = null;
			return;
		}

		if (vessel.Rails == null && !IsOrbitalVacuum(vessel))
		{
			return;
		}

		vessel.Rails = PoweredFlightIntegrator.CaptureRails(vessel, state.SimTime, state.EffectiveMu(vessel.PrimaryBody));
	}

	/// <summary>
	/// Separation between origins when distinct; otherwise the direction of b's velocity relative
	/// to a's, and +X when both are degenerate or not finite.
	/// </summary>
	private static Vec2D FallbackNormal(in LocalFrame frame, Vessel a, Vessel b)
	{
		Vec2D separation = frame.Position(a.State) - frame.Position(b.State);
		if (separation.LengthSquared > 1e-9)
		{
			return separation.Normalized();
		}

		Vec2D approach = b.State.Velocity - a.State.Velocity;
		if (!(approach.LengthSquared > 1e-9))
		{
			return new Vec2D(1.0, 0.0);
		}

		return approach.Normalized();
	}

	/// <summary>
	/// Moves both vessels back along their contact velocities to the swept contact time. Frozen
	/// vessels have zero contact velocity, so they do not move. Angles are not wrapped here.
	/// </summary>
	private static double RewindPairToContact(Vessel a, Vessel b, ContactInfo contact)
	{
		if (!contact.Swept || contact.Backstep <= 1e-9)
		{
			return 0.0;
		}

		double back = contact.Backstep;
		a.State.MoveBy(-(ContactVelocity(a) * back));
		b.State.MoveBy(-(ContactVelocity(b) * back));
		a.State.Angle -= ContactSpin(a) * back;
		b.State.Angle -= ContactSpin(b) * back;
		return back;
	}

	/// <summary>
	/// Gravity times the shorter of the rewound time and dt; zero for vessels that sleep, are
	/// frozen, touched the surface now or last tick, feel no gravity, or would get a non-finite
	/// result.
	/// </summary>
	private static Vec2D VelocityGainedAfter(WorldState state, Vessel vessel, double dt, double after)
	{
		if (!(after > 0.0)
			|| vessel.Sleeping
			|| vessel.FrozenByHost
			|| vessel.TouchingSurface
			|| vessel.TouchedSurfaceLastTick
			|| !PoweredFlightIntegrator.GravityApplies(state, vessel))
		{
			return Vec2D.Zero;
		}

		Vec2D gained = Gravity.AccelerationAtPoint(vessel.State.Position, state.EffectiveMu(vessel.PrimaryBody), vessel.PrimaryBody.Radius)
			* Math.Min(after, dt);
		if (!double.IsFinite(gained.X) || !double.IsFinite(gained.Y))
		{
			return Vec2D.Zero;
		}

		return gained;
	}

	/// <summary>
	/// Advances the pair and every vessel absent from the pre-shatter snapshot (new debris) through
	/// the rewound time; new vessels already on rails are recaptured at their advanced pose.
	/// </summary>
	private static void AdvanceShatterSurvivors(WorldState state, Vessel a, Vessel b, HashSet<Vessel> before, double dt)
	{
		for (int i = 0; i < state.Vessels.Count; i++)
		{
			Vessel vessel = state.Vessels[i];
			bool pair = ReferenceEquals(vessel, a) || ReferenceEquals(vessel, b);
			if (!pair && before.Contains(vessel))
			{
				continue;
			}

			AdvanceVessel(vessel, dt);
			if (!pair && vessel.Rails != null)
			{
				RecaptureRailsIfPresent(state, vessel);
			}
		}
	}

	/// <summary>
	/// Sleeping vessels are not moved; others advance by contact velocity and spin, with the angle
	/// wrapped.
	/// </summary>
	private static void AdvanceVessel(Vessel vessel, double dt)
	{
		if (vessel.Sleeping)
		{
			return;
		}

		vessel.State.MoveBy(ContactVelocity(vessel) * dt);
		vessel.State.Angle = Angles.WrapPi(vessel.State.Angle + (ContactSpin(vessel) * dt));
	}

	private static void AdvancePairAfterContact(Vessel a, Vessel b, double dt)
	{
		if (dt <= 0.0)
		{
			return;
		}

		a.State.MoveBy(ContactVelocity(a) * dt);
		b.State.MoveBy(ContactVelocity(b) * dt);
		a.State.Angle = Angles.WrapPi(a.State.Angle + (ContactSpin(a) * dt));
		b.State.Angle = Angles.WrapPi(b.State.Angle + (ContactSpin(b) * dt));
	}

	/// <summary>
	/// Difference between the two parts' deployment sweep velocities at the contact point; it is
	/// passed to the impulse solver with the contact.
	/// </summary>
	private static Vec2D SweepVelocity(in LocalFrame frame, Vessel a, Vessel b, Vec2D point, string partA, string partB)
	{
		return VesselCollisionGeometry.DeploySweepVelocityAtOffset(a, partA, point - frame.Position(a.State))
			- VesselCollisionGeometry.DeploySweepVelocityAtOffset(b, partB, point - frame.Position(b.State));
	}

	private static Vec2D RelativeVelocityAtPoint(in LocalFrame frame, Vessel a, Vessel b, Vec2D point)
	{
		return VelocityAtPoint(in frame, a, point) - VelocityAtPoint(in frame, b, point);
	}

	/// <summary>
	/// Frozen vessels count as still in every sweep, reach test and rewind.
	/// </summary>
	private static Vec2D ContactVelocity(Vessel vessel)
	{
		return vessel.FrozenByHost ? Vec2D.Zero : vessel.State.Velocity;
	}

	private static double ContactSpin(Vessel vessel)
	{
		return vessel.FrozenByHost ? 0.0 : vessel.State.AngularVelocity;
	}

	/// <summary>
	/// The vessel's velocity at a frame point, with its spin applied about
	/// the pose origin.
	/// </summary>
	private static Vec2D VelocityAtPoint(in LocalFrame frame, Vessel vessel, Vec2D point)
	{
		if (vessel.FrozenByHost)
		{
			return Vec2D.Zero;
		}

		Vec2D arm = point - frame.Position(vessel.State);
		double angular = vessel.State.AngularVelocity;
		return vessel.State.Velocity + Vec2D.SpinVelocity(angular, arm);
	}

	/// <summary>
	/// An astronaut grounded this tick stands on a surface whose normal lies within about 37
	/// degrees of its body down axis (|cos| at least 0.8).
	/// </summary>
	private static bool IsStandingSuitFloor(Vessel vessel, Vec2D normal)
	{
		if (vessel.Kind != VesselKind.Astronaut)
		{
			return false;
		}

		var suit = vessel.State.Astronaut;
		if (suit == null || suit.IsDead || !suit.GroundedThisTick)
		{
			return false;
		}

		double angle = vessel.State.Angle;
		Vec2D down = new(Math.Sin(angle), -Math.Cos(angle));
		return Math.Abs(normal.Dot(down)) >= StandingFloorNormalCos;
	}

	/// <summary>
	/// Same inertia fallback as ApplyInelasticKickIfSurvived; a non-positive, tiny or non-finite
	/// inertia gives zero, which makes the vessel immovable in rotation.
	/// </summary>
	private static double InverseInertia(Vessel vessel)
	{
		double inertia = vessel.Physics != null
			? VesselRuntimePhysics.Of(vessel).MomentOfInertia
			: vessel.Mass * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12.0;
		if (!(inertia > 1e-9) || !double.IsFinite(inertia))
		{
			return 0.0;
		}

		return 1.0 / inertia;
	}

	private static void ClearPairSuppression(WorldState state, string vesselA, string vesselB)
	{
		if (state.VesselCollisionSuppressionUntil.Count != 0)
		{
			state.VesselCollisionSuppressionUntil.Remove(CachedPairKey(vesselA, vesselB));
		}
	}

	/// <summary>
	/// Returns the live set stored on the world, not a copy, so pruning it elsewhere changes the
	/// world's guard directly; a missing or empty set gives null.
	/// </summary>
	private static HashSet<string>? ExclusionsFor(WorldState state, string vesselA, string vesselB)
	{
		if (state.VesselContactPartExclusions.Count <= 0
			|| !state.VesselContactPartExclusions.TryGetValue(CachedPairKey(vesselA, vesselB), out var excluded)
			|| excluded.Count <= 0)
		{
			return null;
		}

		return excluded;
	}

	private static List<string> ExclusionPruneScratch
	{
		get => _exclusionPruneScratch ?? (_exclusionPruneScratch = []);
	}

	/// <summary>
	/// Drops excluded parts that are no longer within 5 cm of any same-group polygon of the
	/// partner, and removes the pair's entry once its set is empty.
	/// </summary>
	private static void PruneExclusionsAfterQuery(WorldState state, in LocalFrame frame, Vessel a, Vessel b, HashSet<string>? excluded)
	{
		if (excluded == null)
		{
			return;
		}

		if (PruneClearedExclusions(in frame, a, b, excluded))
		{
			state.VesselContactPartExclusions.Remove(PairKey(a.Id, b.Id));
		}
	}

	private static bool PruneClearedExclusions(in LocalFrame frame, Vessel a, Vessel b, HashSet<string> excluded)
	{
		var polysA = VesselCollisionGeometry.BuildContactPolygons(a, frame.Position(a.State), a.State.Angle);
		var polysB = VesselCollisionGeometry.BuildContactPolygons(b, frame.Position(b.State), b.State.Angle);
		ExclusionPruneScratch.Clear();
		foreach (string partId in excluded)
		{
			if (!ExcludedPartStillNear(partId, polysA, polysB))
			{
				ExclusionPruneScratch.Add(partId);
			}
		}

		foreach (string partId in ExclusionPruneScratch)
		{
			excluded.Remove(partId);
		}

		return excluded.Count == 0;
	}

	/// <summary>
	/// A part counts as still near if any of its polygons, on either vessel, is within the
	/// clearance margin of a same-group polygon on the other.
	/// </summary>
	private static bool ExcludedPartStillNear(string partInstanceId, List<VesselCollisionGeometry.WorldPolygon> polysA, List<VesselCollisionGeometry.WorldPolygon> polysB)
	{
		foreach (var a in polysA)
		{
			if (a.PartInstanceId != partInstanceId)
			{
				continue;
			}

			foreach (var b in polysB)
			{
				if (a.SharesGroup(b) && PolygonsNear(a, b))
				{
					return true;
				}
			}
		}

		foreach (var b in polysB)
		{
			if (b.PartInstanceId != partInstanceId)
			{
				continue;
			}

			foreach (var a in polysA)
			{
				if (a.SharesGroup(b) && PolygonsNear(a, b))
				{
					return true;
				}
			}
		}

		return false;
	}

	private static bool PolygonsNear(VesselCollisionGeometry.WorldPolygon a, VesselCollisionGeometry.WorldPolygon b)
	{
		return AabbsNearlyTouch(a, b, ExclusionClearanceMargin)
			&& PolygonNearContactNormal(a, b, ExclusionClearanceMargin) != null;
	}

	/// <summary>
	/// Removes exclusion sets that are empty or whose pair can no longer reach; it relies on
	/// GuardVesselScratch being filled by PruneGuards.
	/// </summary>
	private static void PruneStaleExclusions(WorldState state)
	{
		if (state.VesselContactPartExclusions.Count == 0)
		{
			return;
		}

		List<string> expired = ExpiredGuardScratch;
		expired.Clear();
		foreach ((string key, HashSet<string> parts) in state.VesselContactPartExclusions)
		{
			if (parts.Count == 0 || IsPairBeyondAllReach(key))
			{
				expired.Add(key);
			}
		}

		foreach (string key in expired)
		{
			state.VesselContactPartExclusions.Remove(key);
		}

		expired.Clear();
	}

	private static Dictionary<string, Vessel> GuardVesselScratch
	{
		get => _guardVesselScratch ?? (_guardVesselScratch = new Dictionary<string, Vessel>(StringComparer.Ordinal));
	}

	/// <summary>
	/// Fills the id-to-vessel map that IsPairBeyondAllReach reads, prunes suppressions and then
	/// exclusions, and clears the map afterwards. Both prunes depend on that order.
	/// </summary>
	private static void PruneGuards(WorldState state)
	{
		if (state.VesselCollisionSuppressionUntil.Count == 0 && state.VesselContactPartExclusions.Count == 0)
		{
			return;
		}

		GuardVesselScratch.Clear();
		for (int i = 0; i < state.Vessels.Count; i++)
		{
			GuardVesselScratch[state.Vessels[i].Id] = state.Vessels[i];
		}

		PruneExpiredSuppressions(state);
		PruneStaleExclusions(state);
		GuardVesselScratch.Clear();
	}

	/// <summary>
	/// A malformed key, a missing vessel, different primaries, or no approach within reach over the
	/// last 2 s all mark the guard as disposable.
	/// </summary>
	private static bool IsPairBeyondAllReach(string key)
	{
		if (!TrySplitPairKey(key, out (string A, string B) ids))
		{
			return true;
		}

		if (!GuardVesselScratch.TryGetValue(ids.A, out Vessel? first) || !GuardVesselScratch.TryGetValue(ids.B, out Vessel? second))
		{
			return true;
		}

		if (!ReferenceEquals(first.PrimaryBody, second.PrimaryBody))
		{
			return true;
		}

		LocalFrame frame = LocalFrame.Around(first.State);
		return !BroadphaseMayTouch(in frame, first, second, MaxContactSweepSeconds, VesselCollisionGeometry.BoundingRadius(first), VesselCollisionGeometry.BoundingRadius(second));
	}

	/// <summary>
	/// Pairs that hold each other through a grabber anchor, or share a grab group, are never tested
	/// for contact.
	/// </summary>
	private static bool GrabberLinked(WorldState state, Vessel a, Vessel b)
	{
		return GrabberHolds(a, b.Id) || GrabberHolds(b, a.Id) || state.GrabGroups.SameGroup(a, b);
	}

	private static bool GrabberHolds(Vessel owner, string targetId)
	{
		if (owner.State.GrabberAnchors.Count == 0)
		{
			return false;
		}

		foreach (var (_, anchor) in owner.State.GrabberAnchors)
		{
			if (anchor.Kind == GrabberAnchorKind.Vessel && anchor.TargetVesselId == targetId)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Checks at current poses with no exclusions applied and returns true only when the depth
	/// exceeds the tolerance.
	/// </summary>
	internal static bool OverlapsNow(Vessel a, Vessel b, double toleranceMetres)
	{
		LocalFrame frame = LocalFrame.Around(a.State);
		ContactInfo? contact = FindPartContact(in frame, a, b, frame.Position(a.State), a.State.Angle, frame.Position(b.State), b.State.Angle);
		return contact != null && contact.Value.Penetration > toleranceMetres;
	}

	public static void ClearPairSuppressionPublic(WorldState state, string vesselA, string vesselB)
	{
		ClearPairSuppression(state, vesselA, vesselB);
	}

	public static bool PassesThrough(WorldState state, string vesselA, string vesselB)
	{
		return state.VesselPassThroughPairs.Count != 0
			&& state.VesselPassThroughPairs.Contains(CachedPairKey(vesselA, vesselB));
	}

	/// <summary>
	/// The cache key is the ordinally ordered pair, so both argument orders hit the same entry; at
	/// 4096 entries the cache is cleared in full before the new key is added.
	/// </summary>
	public static string CachedPairKey(string vesselA, string vesselB)
	{
		(string, string) ordered = string.CompareOrdinal(vesselA, vesselB) <= 0 ? (vesselA, vesselB) : (vesselB, vesselA);
		Dictionary<(string, string), string> cache = t_pairKeys ??= new Dictionary<(string, string), string>();
		if (cache.TryGetValue(ordered, out string? key))
		{
			return key;
		}

		if (cache.Count >= MaximumCachedPairKeys)
		{
			cache.Clear();
		}

		key = PairKey(vesselA, vesselB);
		cache[ordered] = key;
		return key;
	}

	/// <summary>
	/// Splits at the first '|'; a key that has none, or starts with one, is rejected. Successful
	/// splits are cached, with the same clear-at-4096 rule.
	/// </summary>
	private static bool TrySplitPairKey(string key, out (string A, string B) ids)
	{
		Dictionary<string, (string, string)> cache = t_splitPairKeys ??= new Dictionary<string, (string, string)>(StringComparer.Ordinal);
		if (cache.TryGetValue(key, out ids))
		{
			return true;
		}

		int separator = key.IndexOf('|');
		if (separator <= 0)
		{
			return false;
		}

		if (cache.Count >= MaximumCachedPairKeys)
		{
			cache.Clear();
		}

		ids = (key.Substring(0, separator), key.Substring(separator + 1));
		cache[key] = ids;
		return true;
	}

	/// <summary>
	/// Builds an order-independent fingerprint of guards per vessel id: each active suppression and
	/// each exclusion set (hashed from its key, part count and the sum of its part hashes) adds its
	/// print to both ids in the key. Expired suppressions are left out, so equal live guard states
	/// give equal fingerprints.
	/// </summary>
	internal static void FingerprintGuards(WorldState state, Dictionary<string, ulong> into)
	{
		into.Clear();
		foreach ((string key, double until) in state.VesselCollisionSuppressionUntil)
		{
			if (until > state.SimTime)
			{
				AddGuardPrint(into, key, MixPrint(TextPrint(key), 1UL));
			}
		}

		foreach ((string key, HashSet<string> parts) in state.VesselContactPartExclusions)
		{
			ulong sum = 0UL;
			foreach (string part in parts)
			{
				sum += MixPrint(TextPrint(part), 3UL);
			}

			AddGuardPrint(into, key, MixPrint(TextPrint(key) ^ sum, 4UL + (ulong)parts.Count));
		}
	}

	private static void AddGuardPrint(Dictionary<string, ulong> into, string key, ulong print)
	{
		if (!TrySplitPairKey(key, out (string A, string B) ids))
		{
			return;
		}

		ref ulong first = ref CollectionsMarshal.GetValueRefOrAddDefault(into, ids.A, out _);
		first += print;
		ref ulong second = ref CollectionsMarshal.GetValueRefOrAddDefault(into, ids.B, out _);
		second += print;
	}

	/// <summary>
	/// A character-wise xor-then-multiply hash over UTF-16 code units; it is deterministic across
	/// runs, unlike string.GetHashCode.
	/// </summary>
	private static ulong TextPrint(string text)
	{
		ulong hash = 14695981039346656037UL;
		for (int i = 0; i < text.Length; i++)
		{
			hash = (hash ^ text[i]) * 1099511628211UL;
		}

		return hash;
	}

	/// <summary>
	/// Adds the salt times a constant, then runs xor-shift-multiply rounds, so the same text with
	/// different salts (1 for suppressions, 3 for parts, 4 plus count for sets) gives unrelated
	/// prints.
	/// </summary>
	private static ulong MixPrint(ulong value, ulong salt)
	{
		ulong mixed = value + (salt * 11400714819323198485UL);
		mixed = (mixed ^ (mixed >> 30)) * 13787848793156543929UL;
		mixed = (mixed ^ (mixed >> 27)) * 10723151780598845931UL;
		return mixed ^ (mixed >> 31);
	}

	public static void SetPassesThrough(WorldState state, string vesselA, string vesselB, bool passes)
	{
		string key = PairKey(vesselA, vesselB);
		if (passes)
		{
			state.VesselPassThroughPairs.Add(key);
			return;
		}

		state.VesselPassThroughPairs.Remove(key);
	}

	/// <summary>
	/// An expired entry found here is removed on the spot, so the dictionary also shrinks between
	/// prune passes.
	/// </summary>
	public static bool IsPairSuppressed(WorldState state, string vesselA, string vesselB)
	{
		if (state.ClippedSuitIds.Count > 0 && AstronautClipResolver.PassesThrough(state, vesselA, vesselB))
		{
			return true;
		}

		if (state.VesselCollisionSuppressionUntil.Count == 0)
		{
			return false;
		}

		string key = CachedPairKey(vesselA, vesselB);
		if (!state.VesselCollisionSuppressionUntil.TryGetValue(key, out double until))
		{
			return false;
		}

		if (until > state.SimTime)
		{
			return true;
		}

		state.VesselCollisionSuppressionUntil.Remove(key);
		return false;
	}

	private static void PruneExpiredSuppressions(WorldState state)
	{
		if (state.VesselCollisionSuppressionUntil.Count == 0)
		{
			return;
		}

		List<string> expired = ExpiredGuardScratch;
		expired.Clear();
		foreach ((string key, double until) in state.VesselCollisionSuppressionUntil)
		{
			if (until <= state.SimTime || IsPairBeyondAllReach(key))
			{
				expired.Add(key);
			}
		}

		foreach (string key in expired)
		{
			state.VesselCollisionSuppressionUntil.Remove(key);
		}

		expired.Clear();
	}

	private static List<string> ExpiredGuardScratch
	{
		get => _expiredGuardScratch ?? (_expiredGuardScratch = []);
	}

	public static bool TryParsePairKey(string key, out string vesselA, out string vesselB)
	{
		vesselA = vesselB = "";
		if (!TrySplitPairKey(key, out (string A, string B) ids))
		{
			return false;
		}

		vesselA = ids.A;
		vesselB = ids.B;
		return true;
	}

	/// <summary>What PairKey puts between the two vessel ids.</summary>
	public const string PairSeparator = "|";

	/// <summary>
	/// Orders the ids ordinally, so PairKey("b", "a") and PairKey("a", "b") both return "a|b".
	/// </summary>
	public static string PairKey(string vesselA, string vesselB)
	{
		if (string.CompareOrdinal(vesselA, vesselB) > 0)
		{
			return vesselB + "|" + vesselA;
		}

		return vesselA + "|" + vesselB;
	}

	/// <summary>
	/// Returns a scope whose disposal restores the earlier setting; it is meant to be used in a
	/// using block on the same thread.
	/// </summary>
	internal static SweepGridScope DisableSweepGrid()
	{
		return new SweepGridScope(true);
	}

	internal static long SweepGridsBuilt
	{
		get => t_sweepGridsBuilt;
	}

	internal static long SweepGridsDense
	{
		get => t_sweepGridsDense;
	}

	internal readonly record struct NarrowphasePair(string VesselA, int PartsA, string VesselB, int PartsB, double Milliseconds, long SweepSteps, long CappedSweeps);

	internal readonly record struct RestingSupport(bool HasContact, bool PreventsRest);

	/// <summary>
	/// Per-thread buffers for the sweeps: the captured polygon arrays and counts, the travel and
	/// turn they were padded with, and the tallies of steps, capped sweeps and the slowest pair.
	/// </summary>
	internal sealed class SweepWorkspace
	{
		[ThreadStatic]
		private static SweepWorkspace? t_current;

		private const double SlopMetres = 0.001;

		internal int CountA;
		internal int CountB;
		internal long Steps;
		internal long Capped;
		internal NarrowphasePair Slowest;
		internal VesselCollisionGeometry.WorldPolygon[] A = [];
		internal VesselCollisionGeometry.WorldPolygon[] B = [];
		private Vec2D _travel;
		private double _travelLength2;
		private double _turn;
		private double _padX;
		private double _padY;

		internal static SweepWorkspace Current
		{
			get => t_current ??= new SweepWorkspace();
		}

		/// <summary>
		/// Keeps only the polygons of each side whose boxes fall within the other side's overall
		/// bounds, widened by the travel on that axis, the turn and 1 mm. MayMeet later uses the
		/// same padding.
		/// </summary>
		internal void Capture(List<VesselCollisionGeometry.WorldPolygon> a, List<VesselCollisionGeometry.WorldPolygon> b, Vec2D travel, double turn, bool byOrdinal)
		{
			_travel = travel;
			_travelLength2 = travel.LengthSquared;
			_turn = Math.Max(turn, 0.0);
			_padX = Math.Abs(travel.X) + _turn + SlopMetres;
			_padY = Math.Abs(travel.Y) + _turn + SlopMetres;
			Bounds(a, out double aMinX, out double aMaxX, out double aMinY, out double aMaxY);
			Bounds(b, out double bMinX, out double bMaxX, out double bMinY, out double bMaxY);
			CountA = Keep(a, ref A, byOrdinal, bMinX - _padX, bMaxX + _padX, bMinY - _padY, bMaxY + _padY);
			CountB = Keep(b, ref B, byOrdinal, aMinX - _padX, aMaxX + _padX, aMinY - _padY, aMaxY + _padY);
		}

		internal static void Bounds(List<VesselCollisionGeometry.WorldPolygon> polygons, out double minX, out double maxX, out double minY, out double maxY)
		{
			minX = minY = double.PositiveInfinity;
			maxX = maxY = double.NegativeInfinity;
			for (int i = 0; i < polygons.Count; i++)
			{
				var polygon = polygons[i];
				if (polygon.MinX < minX)
				{
					minX = polygon.MinX;
				}

				if (polygon.MaxX > maxX)
				{
					maxX = polygon.MaxX;
				}

				if (polygon.MinY < minY)
				{
					minY = polygon.MinY;
				}

				if (polygon.MaxY > maxY)
				{
					maxY = polygon.MaxY;
				}
			}
		}

		/// <summary>
		/// Places polygons by cache ordinal or list index, then compacts in place those inside the
		/// box, keeping their order. A slot outside 0..count-1 throws; the array grows to at least
		/// 64 entries.
		/// </summary>
		private static int Keep(List<VesselCollisionGeometry.WorldPolygon> polygons, ref VesselCollisionGeometry.WorldPolygon[] kept, bool byOrdinal, double minX, double maxX, double minY, double maxY)
		{
			int count = polygons.Count;
			if (kept.Length < count)
			{
				kept = new VesselCollisionGeometry.WorldPolygon[Math.Max(count, 64)];
			}

			for (int i = 0; i < count; i++)
			{
				var polygon = polygons[i];
				int slot = byOrdinal ? polygon.CacheOrdinal : i;
				if ((uint)slot >= (uint)count)
				{
					throw new InvalidOperationException("Collision polygon ordinal is missing.");
				}

				kept[slot] = polygon;
			}

			int retained = 0;
			for (int i = 0; i < count; i++)
			{
				ref VesselCollisionGeometry.WorldPolygon polygon = ref kept[i];
				if (polygon.MinX > maxX || polygon.MaxX < minX || polygon.MinY > maxY || polygon.MaxY < minY)
				{
					continue;
				}

				if (retained != i)
				{
					kept[retained] = polygon;
				}

				retained++;
			}

			return retained;
		}

		internal bool MayMeet(in VesselCollisionGeometry.WorldPolygon a, in VesselCollisionGeometry.WorldPolygon b)
		{
			if (a.MinX > b.MaxX + _padX || a.MaxX + _padX < b.MinX || a.MinY > b.MaxY + _padY || a.MaxY + _padY < b.MinY)
			{
				return false;
			}

			return SweptBoundsMayMeet(a.Center, a.Radius, b.Center, b.Radius, _travel, _travelLength2, _turn);
		}

		/// <summary>
		/// Finds the closest approach of A's centre, moving along travel from 0 to 1 of its length,
		/// to B's centre, and compares it with both radii plus the turn and 1 mm.
		/// </summary>
		internal static bool SweptBoundsMayMeet(Vec2D centreA, double radiusA, Vec2D centreB, double radiusB, Vec2D travel, double travelLength2, double turn)
		{
			Vec2D offset = centreA - centreB;
			if (travelLength2 > 0.0)
			{
				offset += travel * Math.Clamp(-offset.Dot(travel) / travelLength2, 0.0, 1.0);
			}

			double reach = radiusA + radiusB + turn + SlopMetres;
			return offset.LengthSquared <= reach * reach;
		}
	}

	/// <summary>
	/// Normal points from b toward a; Point is in the local frame; Backstep is in seconds before
	/// the current pose; a negative RestingPatchHalfWidth means no resting patch; EntryBackstep
	/// records when the pair first touched.
	/// </summary>
	private readonly record struct ContactInfo(
		Vec2D Normal,
		double Penetration,
		Vec2D Point,
		string PartInstanceIdA,
		string PartInstanceIdB,
		bool Swept = false,
		double Backstep = 0.0,
		double RestingPatchHalfWidth = -1.0,
		double EntryBackstep = 0.0,
		Vec2D SpanLo = default,
		Vec2D SpanHi = default,
		bool HasSpan = false);

	private readonly struct SweepOrder : CoherentSort.IOrder<ContactCandidate>
	{
		/// <summary>
		/// Orders by body id, then MinX, then vessel id, so candidates with distinct ids get a
		/// total order and the pair loop's break tests hold.
		/// </summary>
		public int Compare(in ContactCandidate x, in ContactCandidate y)
		{
			CelestialBody left = x.Primary;
			CelestialBody right = y.Primary;
			if (!ReferenceEquals(left, right))
			{
				int byBody = string.CompareOrdinal(left.Id, right.Id);
				if (byBody != 0)
				{
					return byBody;
				}
			}

			int byMinX = x.MinX.CompareTo(y.MinX);
			return byMinX != 0 ? byMinX : string.CompareOrdinal(x.Vessel.Id, y.Vessel.Id);
		}
	}

	private readonly struct ContactCandidate : IVesselCandidate
	{
		public readonly double BoundingRadius;
		public readonly bool Settled;
		public readonly double Reach;
		public readonly double ReachY;
		public readonly double MinX;
		public readonly CelestialBody Primary;
		public readonly double X;
		public readonly double Y;
		public readonly Vec2D Velocity;
		public readonly bool WorldFrame;

		public Vessel Vessel { get; }

		/// <summary>
		/// Reach is the bounding radius plus 0.25 m plus two seconds of travel, plus the frame's
		/// slack; for example, a radius of 10 m at 3 m/s gives 16.25 m before slack.
		/// </summary>
		public ContactCandidate(Vessel vessel, double boundingRadius, double speed, double slack, double slackY, bool settled)
		{
			Vessel = vessel;
			BoundingRadius = boundingRadius;
			Settled = settled;
			double reach = boundingRadius + 0.25 + (speed * MaxContactSweepSeconds);
			Reach = reach + slack;
			ReachY = reach + slackY;
			MinX = vessel.State.Position.X - Reach;
			Primary = vessel.PrimaryBody;
			X = vessel.State.Position.X;
			Y = vessel.State.Position.Y;
			Velocity = ContactVelocity(vessel);
			WorldFrame = LocalFrame.Around(vessel.State).IsWorld;
		}
	}

	/// <summary>
	/// Horizontal bands over one primary's run of sorted candidates, so the
	/// pair loop only visits candidates in a vessel's own band and the two
	/// beside it.
	/// </summary>
	private sealed class SweepGrid
	{
		private const int MinRun = 64;
		private const double MaxBandIndex = 1.125899906842624e+15;

		/// <summary>
		/// Maps band keys to band slots, used only for sparse runs.
		/// </summary>
		private readonly Dictionary<long, int> _bandIds = new();
		/// <summary>
		/// Per band: the start of its members, with one extra sentinel entry at the end.
		/// </summary>
		private int[] _bandStart = [];
		/// <summary>
		/// Per band: a cursor that only moves forward as the pair loop advances.
		/// </summary>
		private int[] _bandCursor = [];
		/// <summary>
		/// Band slot of each candidate in the run, indexed from the run start.
		/// </summary>
		private int[] _bandOf = [];
		/// <summary>
		/// Candidate indices grouped by band, ascending within each band.
		/// </summary>
		private int[] _members = [];
		/// <summary>
		/// Integer band key of each candidate in the run, indexed from the run start.
		/// </summary>
		private long[] _keys = [];
		private long[] _bandKey = [];
		private int[] _bandBelow = [];
		private int[] _bandAbove = [];
		private int _streamA = -1;
		private int _streamB = -1;
		private int _streamC = -1;
		private int _runStart;
		private int _runEnd;
		private bool _valid;
		private int _posA;
		private int _posB;
		private int _posC;

		internal void Reset()
		{
			_valid = false;
			_runStart = _runEnd = 0;
		}

		internal bool Covers(int index)
		{
			return index >= _runStart && index < _runEnd;
		}

		internal bool Valid
		{
			get => _valid;
		}

		/// <summary>
		/// Finds the run sharing start's primary and records its extent even when it declines, so
		/// the run is not rebuilt for each candidate in it. Fewer than 64 candidates, a non-finite
		/// band height, or a band index out of range leave the grid invalid. Members are placed
		/// into bands with a counting sort, and each band's neighbours are linked.
		/// </summary>
		internal bool Build(ReadOnlySpan<ContactCandidate> candidates, int start)
		{
			_valid = false;
			if (t_sweepGridDisabled)
			{
				return false;
			}

			CelestialBody primary = candidates[start].Primary;
			int end = start + 1;
			double reachY = candidates[start].ReachY;
			for (; end < candidates.Length && ReferenceEquals(candidates[end].Primary, primary); end++)
			{
				reachY = Math.Max(reachY, candidates[end].ReachY);
			}

			_runStart = start;
			_runEnd = end;
			int count = end - start;
			if (count < MinRun)
			{
				return false;
			}

			// For example, a largest ReachY of 20 m gives a pair reach of about 40 m and a band
			// height of about 81 m.
			double pairReach = (reachY + reachY) * 1.000000001 + FreshEntryFraction;
			double bandHeight = 2.0 * pairReach + 1.0;
			if (!double.IsFinite(bandHeight) || !(bandHeight > 0.0))
			{
				return false;
			}

			if (_bandOf.Length < count)
			{
				int size = Math.Max(count, 2 * _bandOf.Length);
				_bandOf = new int[size];
				_members = new int[size];
				_keys = new long[size];
			}

			long minKey = long.MaxValue;
			long maxKey = long.MinValue;
			for (int m = 0; m < count; m++)
			{
				double band = Math.Floor(candidates[start + m].Y / bandHeight);
				// Band indices beyond MaxBandIndex, or NaN, stop the build, so the cast to long
				// stays exact.
				if (!(Math.Abs(band) <= MaxBandIndex))
				{
					return false;
				}

				long key = (long)band;
				_keys[m] = key;
				if (key < minKey)
				{
					minKey = key;
				}

				if (key > maxKey)
				{
					maxKey = key;
				}
			}

			// Dense runs, whose key range is under 4 × count + 64, index bands directly; sparse
			// runs create slots through the dictionary as keys appear.
			bool dense = maxKey - minKey < 4L * count + 64L;
			int bands = dense ? (int)(maxKey - minKey + 1L) : 0;
			if (dense)
			{
				FitBands(bands);
				for (int p = 0; p < bands; p++)
				{
					_bandStart[p] = 0;
					_bandKey[p] = minKey + p;
				}
			}
			else
			{
				_bandIds.Clear();
			}

			for (int q = 0; q < count; q++)
			{
				long key = _keys[q];
				int band;
				if (dense)
				{
					band = (int)(key - minKey);
				}
				else if (!_bandIds.TryGetValue(key, out band))
				{
					band = bands++;
					_bandIds.Add(key, band);
					FitBands(bands);
					_bandKey[band] = key;
					_bandStart[band] = 0;
				}

				_bandOf[q] = band;
				_bandStart[band]++;
			}

			// Turns the per-band counts into start offsets, and sets the sentinel after the last
			// band.
			int offset = 0;
			for (int t = 0; t < bands; t++)
			{
				int size = _bandStart[t];
				_bandStart[t] = offset;
				_bandCursor[t] = offset;
				offset += size;
			}

			_bandStart[bands] = offset;
			// Candidates are placed in ascending order, which keeps each band's members sorted by
			// candidate index.
			for (int v = 0; v < count; v++)
			{
				_members[_bandCursor[_bandOf[v]]++] = start + v;
			}

			for (int x = 0; x < bands; x++)
			{
				_bandCursor[x] = _bandStart[x];
				_bandBelow[x] = dense ? x - 1 : Neighbor(_bandKey[x] - 1L);
				_bandAbove[x] = dense ? (x + 1 < bands ? x + 1 : -1) : Neighbor(_bandKey[x] + 1L);
			}

			_valid = true;
			t_sweepGridsBuilt++;
			if (dense)
			{
				t_sweepGridsDense++;
			}

			return true;
		}

		/// <summary>
		/// Opens streams over the candidate's own band and its two neighbours, each starting past
		/// the index. The shared band cursors only move forward, so calls must come in increasing
		/// index order.
		/// </summary>
		internal void Begin(int index)
		{
			int band = _bandOf[index - _runStart];
			_streamA = _bandBelow[band];
			_streamB = band;
			_streamC = _bandAbove[band];
			_posA = Advance(_streamA, index);
			_posB = Advance(_streamB, index);
			_posC = Advance(_streamC, index);
		}

		/// <summary>
		/// Returns the smallest member at or after from across the three streams, or int.MaxValue
		/// when all are exhausted.
		/// </summary>
		internal int Next(int from)
		{
			int next = int.MaxValue;
			Head(_streamA, ref _posA, from, ref next);
			Head(_streamB, ref _posB, from, ref next);
			Head(_streamC, ref _posC, from, ref next);
			return next;
		}

		private void FitBands(int bands)
		{
			if (_bandCursor.Length >= bands)
			{
				return;
			}

			// Grows the arrays to at least double their size, with _bandStart one longer for its
			// sentinel.
			int size = Math.Max(bands, 2 * _bandCursor.Length);
			Array.Resize(ref _bandStart, size + 1);
			Array.Resize(ref _bandCursor, size);
			Array.Resize(ref _bandKey, size);
			Array.Resize(ref _bandBelow, size);
			Array.Resize(ref _bandAbove, size);
		}

		private int Neighbor(long key)
		{
			return _bandIds.TryGetValue(key, out int band) ? band : -1;
		}

		/// <summary>
		/// A missing band (-1) returns 0, which Head never reads because it also skips missing
		/// bands.
		/// </summary>
		private int Advance(int band, int index)
		{
			if (band < 0)
			{
				return 0;
			}

			int cursor = _bandCursor[band];
			int end = _bandStart[band + 1];
			while (cursor < end && _members[cursor] <= index)
			{
				cursor++;
			}

			_bandCursor[band] = cursor;
			return cursor;
		}

		private void Head(int band, ref int position, int from, ref int next)
		{
			if (band < 0)
			{
				return;
			}

			int end = _bandStart[band + 1];
			while (position < end && _members[position] < from)
			{
				position++;
			}

			if (position < end && _members[position] < next)
			{
				next = _members[position];
			}
		}
	}

	/// <summary>
	/// Saves the current thread's flag when created and restores it on disposal, so nested scopes
	/// unwind correctly.
	/// </summary>
	internal readonly struct SweepGridScope : IDisposable
	{
		private readonly bool _previous;

		internal SweepGridScope(bool disabled)
		{
			_previous = t_sweepGridDisabled;
			t_sweepGridDisabled = disabled;
		}

		public void Dispose()
		{
			t_sweepGridDisabled = _previous;
		}
	}
}
