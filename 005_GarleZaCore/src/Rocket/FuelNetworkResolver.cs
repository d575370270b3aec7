/*
 * Splits a blueprint into fuel networks and memoises the result per blueprint. ComputeClosed
 * partitions the parts first. If any structure bond is a contact, the whole blueprint is
 * partitioned at once; otherwise each compiled segment is partitioned separately. Each list or
 * slice is sorted by lowest height, then by lowest part id. Compute then merges those closed
 * networks through open crossfeed valves, using a union-find over contacts, dock bonds and joint
 * bonds, and rebuilds the merged groups with AddNetworks. The remaining public methods read a
 * network: they find it by part, locate its tank group's centre, estimate delta-v and sum live
 * fuel.
 */
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

public static class FuelNetworkResolver
{
	/// <summary>
	/// Memoises Compute per blueprint; Of is its only reader.
	/// </summary>
	private static readonly BlueprintMemo<IReadOnlyList<FuelNetwork>> Cache = new(Compute);

	/// <summary>
	/// Orders networks by LowestYMetres ascending, so -1.2 comes before 0.4; equal heights fall
	/// back to comparing the two part id sets.
	/// </summary>
	private static readonly IComparer<FuelNetwork> LowestYComparer = Comparer<FuelNetwork>.Create((a, b) =>
	{
		int c = a.LowestYMetres.CompareTo(b.LowestYMetres);
		return c != 0 ? c : Sim.PartIdOrder.CompareLowest(a.PartInstanceIds, b.PartInstanceIds);
	});

	private static IReadOnlyList<FuelNetwork> Compute(GridBlueprint blueprint)
	{
		// The merge pass can only join these closed networks, never split them, so a group with
		// nothing to join comes out as it went in.
		IReadOnlyList<FuelNetwork> original = ComputeClosed(blueprint);
		bool crossfeedValves = false;
		// A single open valve on a part whose def supports crossfeed is enough to run the merge
		// pass.
		foreach (GridPart p in blueprint.Parts)
		{
			if (p.CrossfeedOpen && CrossfeedValve.Supports(PartCatalog.Resolve(p)))
			{
				crossfeedValves = true;
				break;
			}
		}

		// With no open valve, or with at most one network, nothing can be joined and the closed
		// list is returned as is.
		if (!crossfeedValves || original.Count <= 1)
			return original;

		// groupOf maps each part id to its closed network's index; parent is a union-find forest
		// over those indices, each starting as its own root.
		Dictionary<string, int> groupOf = [];
		int[] parent = new int[original.Count];
		for (int i = 0; i < original.Count; i++)
		{
			parent[i] = i;
			foreach (string id in original[i].PartInstanceIds)
				groupOf[id] = i;
		}
		// Finds the root with path halving: each step points the node at its grandparent, which
		// shortens later lookups.
		int FindRoot(int index)
		{
			while (parent[index] != index)
			{
				parent[index] = parent[parent[index]];
				index = parent[index];
			}
			return index;
		}
		// Unions the networks of two parts; a part that belongs to no network is ignored.
		void ValveJoins(string a, string b)
		{
			// Solid or sealed groups never share fuel through a valve.
			if (!groupOf.TryGetValue(a, out int groupA) || !groupOf.TryGetValue(b, out int groupB))
				return;
			if (original[groupA].IsSolid || original[groupA].IsSealed
				|| original[groupB].IsSolid || original[groupB].IsSealed)
				return;
			int rootA = FindRoot(groupA);
			int rootB = FindRoot(groupB);
			if (rootA != rootB)
				parent[rootA] = rootB;
		}
		// Joins two parts across a contact only when at least one side has an open valve. A
		// clipped (overlapping) contact joins only if the faces bond and either side carries fuel
		// through an overlap. Otherwise both sides must carry fuel at the faces that
		// TryContactFaces resolves.
		void ConnectContact(in BlueprintContactGraph.PartInfo a, in BlueprintContactGraph.PartInfo b,
			int aDir, int bDir, bool clipped, bool bonds)
		{
			if (a.Def == null || b.Def == null
				|| (!CrossfeedValve.IsOpen(a.Part, a.Def) && !CrossfeedValve.IsOpen(b.Part, b.Def)))
				return;
			if (clipped)
			{
				if (bonds && (CrossfeedValve.CarriesThroughOverlap(a.Part, a.Def)
					|| CrossfeedValve.CarriesThroughOverlap(b.Part, b.Def)))
					ValveJoins(a.Part.InstanceId, b.Part.InstanceId);
				return;
			}
			// A contact whose faces can't be resolved joins nothing.
			if (!VesselPartitioner.TryContactFaces(in a, in b, aDir, bDir,
				false, bonds, out FaceKind aFace, out FaceKind bFace, out _))
				return;
			if (CrossfeedValve.CarriesAt(a.Part, a.Def, aFace)
				&& CrossfeedValve.CarriesAt(b.Part, b.Def, bFace))
				ValveJoins(a.Part.InstanceId, b.Part.InstanceId);
		}

		// A dock join needs both parts present, both valves open and both defs carrying docking
		// data.
		void ConnectDock(string a, string b)
		{
			GridPart pa = blueprint.ByInstanceId(a);
			GridPart pb = blueprint.ByInstanceId(b);
			if (pa == null || !pa.CrossfeedOpen || pb == null || !pb.CrossfeedOpen
				|| PartCatalog.Resolve(pa)?.Docking == null || PartCatalog.Resolve(pb)?.Docking == null)
				return;
			ValveJoins(a, b);
		}
		// Only the joint part's own open valve decides the join.
		void ConnectCapture(string jointId, string anchorId)
		{
			GridPart joint = blueprint.ByInstanceId(jointId);
			if (joint == null || !joint.CrossfeedOpen)
				return;
			PartDef def = PartCatalog.Resolve(joint);
			// The joint's def must pass IsJoint; the anchor part's valve and def are not checked.
			if (def == null || !CrossfeedValve.IsJoint(def))
				return;
			ValveJoins(jointId, anchorId);
		}

		// Contacts inside each compiled chunk come from that chunk's contact graph; bonds between
		// structures are handled in the loop after it.
		Assembly assembly = AssemblyCompiler.Compile(blueprint);
		foreach (GridBlueprint chunk in assembly.Chunks)
		{
			BlueprintContactGraph graph = BlueprintContactGraph.Of(chunk);
			for (int ci = 0; ci < graph.Contacts.Count; ci++)
			{
				BlueprintContactGraph.Contact c = graph.Contacts[ci];
				// Overlap marks a clipped contact, and FaceBonds(ci) says whether the two faces
				// bond.
				ConnectContact(graph.Parts[c.A], graph.Parts[c.B],
					c.AFace, c.BFace, c.Overlap, graph.FaceBonds(ci));
			}
			// Docks read the flat blueprint, so hatch to hatch only.
			foreach (DockBond b in chunk.DockBonds)
				ConnectDock(b.A, b.B);
		}
		foreach (StructureBond b in assembly.Bonds)
		{
			// Capture bonds go through the dock check, so both sides need open valves and docking
			// defs.
			if (b.Kind is BondKind.Dock or BondKind.Capture)
			{
				ConnectDock(b.ParentPartId, b.ChildPartId);
				continue;
			}
			// Joints join through the joint part's own valve.
			if (b.Kind is BondKind.Revolute or BondKind.Prismatic)
			{
				ConnectCapture(b.ParentPartId, b.ChildPartId);
				continue;
			}
			// Non-contact and clipped structure bonds never join networks here.
			if (!b.IsContact || b.Clipped)
				continue;
			GridPart pa = blueprint.ByInstanceId(b.ParentPartId);
			GridPart pb = blueprint.ByInstanceId(b.ChildPartId);
			PartDef da = pa == null ? null : PartCatalog.Resolve(pa);
			PartDef db = pb == null ? null : PartCatalog.Resolve(pb);
			if (pa == null || pb == null || da == null || db == null)
				continue;
			// PartInfo is rebuilt from the flat blueprint, with cell sizes taken from each part's
			// orientation; its last two fields are left null.
			var (aw, ah) = PartOrientation.CellSize(pa, da);
			var (bw, bh) = PartOrientation.CellSize(pb, db);
			var pAInfo = new BlueprintContactGraph.PartInfo(pa, da, aw, ah, null, null);
			var pBInfo = new BlueprintContactGraph.PartInfo(pb, db, bw, bh, null, null);
			// Structure bonds pass clipped as false, so the face-based carry check always applies
			// to them.
			ConnectContact(
				in pAInfo,
				in pBInfo,
				b.ParentFaceDir,
				b.ChildFaceDir,
				clipped: false,
				bonds: VesselPartitioner.FacesBond(da, pa, b.ParentFaceDir, db, pb, b.ChildFaceDir));
		}

		// A joined group that mixes propellant families stays split into
		// its original networks.
		string[] lowest = new string[original.Count];
		// lowest[root] keeps the first family seen under a root; hasFuelSystems[root] marks a root
		// whose networks disagree. For example, networks 0 (family A) and 1 (family B) sharing
		// root 1: n=0 stores A, n=1 finds A differs from B and flags root 1, so both stay
		// separate.
		bool[] hasFuelSystems = new bool[original.Count];
		for (int n = 0; n < original.Count; n++)
		{
			FuelNetwork network = original[n];
			// Networks with neither tanks nor engines cast no family vote, so a structural-only
			// group never causes a split.
			if (network.TankInstanceIds.Count == 0 && network.EngineInstanceIds.Count == 0)
				continue;
			int root = FindRoot(n);
			string mine = lowest[root];
			if (mine != null && mine != network.Family)
			{
				hasFuelSystems[root] = true;
				continue;
			}
			lowest[root] = network.Family;
		}
		Dictionary<int, HashSet<string>> joined = [];
		List<HashSet<string>> groups = [];
		// Each network under a flagged root is copied into its own group unchanged; networks under
		// other roots pour their members into one shared set per root.
		for (int i = 0; i < original.Count; i++)
		{
			int root = FindRoot(i);
			if (hasFuelSystems[root])
			{
				groups.Add(new HashSet<string>(original[i].PartInstanceIds));
				continue;
			}
			if (!joined.TryGetValue(root, out HashSet<string> group))
			{
				group = [];
				joined[root] = group;
				groups.Add(group);
			}
			group.UnionWith(original[i].PartInstanceIds);
		}
		// An equal count means no network was merged, so the closed list is reused.
		if (groups.Count == original.Count)
			return original;
		List<FuelNetwork> joinedNetworks = [];
		// Merged groups are rebuilt from scratch, which recomputes tanks, capacity, family and tag
		// from the parts.
		AddNetworks(blueprint, groups, TankTaperResolver.Resolve(blueprint), joinedNetworks);
		return joinedNetworks;
	}

	/// <summary>
	/// Returns the memoised Compute result for this blueprint.
	/// </summary>
	public static IReadOnlyList<FuelNetwork> Of(GridBlueprint blueprint)
	{
		return Cache.Get(blueprint);
	}

	private static IReadOnlyList<FuelNetwork> ComputeClosed(GridBlueprint blueprint)
	{
		List<FuelNetwork> result = [];
		if (blueprint.Parts.Count == 0)
			return result;
		Assembly assembly = AssemblyCompiler.Compile(blueprint);
		Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(blueprint);
		// A contact bond anywhere partitions the whole blueprint as one list and sorts it once.
		if (HasContactWeld(assembly))
		{
			AddNetworks(
				blueprint,
				StructurePartition.Partition(blueprint, VesselPartitioner.FuelCompatiblePair),
				tapers,
				result);
			result.Sort(LowestYComparer);
			return result;
		}
		foreach (GridBlueprint segment in assembly.Segments)
		{
			// Each compiled vessel owns its own fuel.
			int start = result.Count;
			ComputeSegment(segment, tapers, result);
			// Sorts only this segment's slice, so networks stay grouped by segment: with start 3
			// and two new networks, only indices 3 and 4 are sorted.
			result.Sort(start, result.Count - start, LowestYComparer);
		}
		return result;
	}

	private static void ComputeSegment(GridBlueprint blueprint, Dictionary<string, TankTaper> tapers, List<FuelNetwork> result)
	{
		if (blueprint.Parts.Count == 0)
			return;

		// Partition by real face bonds, not cell overlap.
		AddNetworks(
			blueprint,
			VesselPartitioner.Partition(blueprint, VesselPartitioner.FuelCompatiblePair),
			tapers,
			result);
	}

	/// <summary>
	/// Returns true at the first contact bond; an empty bond list gives false.
	/// </summary>
	private static bool HasContactWeld(Assembly assembly)
	{
		IReadOnlyList<StructureBond> bonds = assembly.Bonds;
		for (int i = 0; i < bonds.Count; i++)
		{
			if (bonds[i].IsContact)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Builds one FuelNetwork per group. An id missing from the blueprint, or a part without a
	/// catalog def, still counts as a member but adds no tank, engine, fuel or height.
	/// </summary>
	private static void AddNetworks(
		GridBlueprint blueprint,
		List<HashSet<string>> groups,
		Dictionary<string, TankTaper> tapers,
		List<FuelNetwork> result)
	{
		Dictionary<string, GridPart> partsById = [];
		foreach (GridPart part in blueprint.Parts)
			partsById[part.InstanceId] = part;
		// When the blueprint spans frames, each height is the Y of the part's origin after its
		// pose is applied; otherwise it is the raw OriginYMetres.
		bool spans = PartFrames.SpansFrames(blueprint);

		foreach (HashSet<string> group in groups)
		{
			HashSet<string> members = new(group);
			HashSet<string> tanks = [];
			HashSet<string> engines = [];
			double maxFuel = 0d;
			double lowestY = double.PositiveInfinity;
			bool isSolid = false;
			// A tank with a radioisotope source seals the network.
			bool isSealed = false;
			// Last non-empty family among tanks and engines wins.
			string family = "";
			// The first tank's custom fuel name wins, else the first engine's.
			string customFuelName = null;
			string customOxidizerName = null;
			// Tag comes from the first tank, else the first engine.
			string tankTag = null;
			string engineTag = null;
			foreach (string id in group)
			{
				if (!partsById.TryGetValue(id, out GridPart part))
					continue;

				PartDef def = PartCatalog.Resolve(part);
				if (def == null)
					continue;
				if (def.Tank != null)
				{
					tanks.Add(part.InstanceId);
					// A tank without a taper entry passes the default TankTaper to
					// EffectiveFuelCapacity.
					tapers.TryGetValue(part.InstanceId, out TankTaper taper);
					maxFuel += TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
				}
				if (def.Engine != null)
					engines.Add(part.InstanceId);
				if (SolidPropellant.IsSolidFamily(part, def))
					isSolid = true;
				if (def.Tank != null && def.Radioisotope != null)
					isSealed = true;
				// A part that is both tank and engine takes only the tank branch for names and
				// tags.
				if (def.Tank != null || def.Engine != null)
				{
					string partFamily = PropellantFamily.Of(part, def);
					if (partFamily != "")
						family = partFamily;
					if (def.Tank != null)
					{
						customFuelName ??= PropellantFamily.CustomFuelName(part, def);
						if (tankTag == null)
						{
							string customFuel = TankFuelLoad.CustomFuel(part, def);
							// A custom fuel load sets the tag from its name; otherwise the def's
							// authored tag is used.
							tankTag = customFuel != null
								? FuelTags.FromName(customFuel)
								: FuelTags.Authored(def);
						}
					}
					else
					{
						customOxidizerName ??= PropellantFamily.CustomFuelName(def);
						engineTag ??= FuelTags.Authored(def);
					}
				}
				double partY = spans
					? blueprint.PoseOf(part)
						.Apply(new Maths.Vec2D(part.OriginXMetres, part.OriginYMetres)).Y
					: part.OriginYMetres;
				if (partY < lowestY)
					lowestY = partY;
			}
			// A group with no resolved parts gets LowestYMetres 0 instead of infinity. The tank's
			// custom name takes precedence over the engine's for both the name and the tag.
			result.Add(new FuelNetwork
			{
				PartInstanceIds = members,
				TankInstanceIds = tanks,
				TankIds = CopyToArray(tanks),
				EngineInstanceIds = engines,
				MaxFuelMass = maxFuel,
				LowestYMetres = double.IsPositiveInfinity(lowestY) ? 0d : lowestY,
				IsSolid = isSolid,
				IsSealed = isSealed,
				Family = family,
				CustomFuelName = customFuelName ?? customOxidizerName,
				Tag = FuelTags.ForNetwork(
					tankTag ?? engineTag, isSealed, isSolid, customFuelName ?? customOxidizerName)
			});
		}
	}

	private static string[] CopyToArray(HashSet<string> values)
	{
		if (values.Count == 0)
			return [];
		string[] ids = new string[values.Count];
		values.CopyTo(ids);
		return ids;
	}

	/// <summary>
	/// Linear scan that returns the first network containing the part, or null if none does.
	/// </summary>
	public static FuelNetwork ForPart(IReadOnlyList<FuelNetwork> networks, string partInstanceId)
	{
		for (int i = 0; i < networks.Count; i++)
		{
			FuelNetwork network = networks[i];
			if (network.PartInstanceIds.Contains(partInstanceId))
				return network;
		}
		return null;
	}

	/// <summary>
	/// Returns the centre of the box around a network's tanks, relative to the given midpoint and
	/// with Y negated, plus the smallest tank width or height. For example, tanks spanning x 1..3
	/// and y 0..2 with a midpoint of (1, 0.5) give localX 1 and localY -0.5.
	/// </summary>
	public static bool TryTankGroupCentre(
		FuelNetwork network,
		GridBlueprint blueprint,
		double bboxMidX,
		double bboxMidY,
		out double localX,
		out double localY,
		out double minTankSpanMetres)
	{
		localX = 0d;
		localY = 0d;
		minTankSpanMetres = 0d;
		// Cell spans convert to metres at 0.2 per cell, so a span of 5 cells is 1 m.
		const double metresPerCell = 0.2;
		double minX = double.PositiveInfinity;
		double minY = double.PositiveInfinity;
		double maxX = double.NegativeInfinity;
		double maxY = double.NegativeInfinity;
		double minSpan = double.PositiveInfinity;
		bool any = false;

		foreach (string tankId in network.TankInstanceIds)
		{
			GridPart part = blueprint.ByInstanceId(tankId);
			if (part == null)
				continue;
			PartDef def = PartCatalog.Resolve(part);
			if (def?.Tank == null)
				continue;

			double w;
			double h;
			// Precise parts use their metre rectangle; others use their true cell span.
			if (part.Precise)
			{
				(_, _, double preciseW, double preciseH) =
					PartPlacement.RectMetres(def, part);
				w = preciseW;
				h = preciseH;
			}
			else
			{
				(double minCellX, double minCellY, double maxCellX, double maxCellY) =
					PartPlacement.TrueCellSpan(def, part);
				w = (maxCellX - minCellX) * metresPerCell;
				h = (maxCellY - minCellY) * metresPerCell;
			}
			// Tanks with zero or negative size are skipped and leave the box untouched.
			if (w <= 0d || h <= 0d)
				continue;

			// The box treats each part origin as its minimum corner and extends it by w and h,
			// with no pose applied.
			double originX = part.OriginXMetres;
			double originY = part.OriginYMetres;
			if (originX < minX)
				minX = originX;
			if (originY < minY)
				minY = originY;
			if (originX + w > maxX)
				maxX = originX + w;
			if (originY + h > maxY)
				maxY = originY + h;
			minSpan = System.Math.Min(minSpan, System.Math.Min(w, h));
			any = true;
		}

		// With no tank resolved this returns false and leaves every output at 0.
		if (!any)
			return false;

		localX = (minX + maxX) * 0.5 - bboxMidX;
		localY = -((minY + maxY) * 0.5 - bboxMidY);
		minTankSpanMetres = minSpan;
		return true;
	}

	/// <summary>
	/// Uses the rocket equation dv = isp * g0 * ln(wet / dry). For example, 300 s with 2000 kg wet
	/// and 1000 kg dry gives 300 * 9.80665 * 0.693, about 2039 m/s.
	/// </summary>
	public static double EstimateDeltaV(
		FuelNetwork network,
		double wetMass,
		double dryMass,
		double ispSecondsVacuum,
		bool seaLevel = false,
		double ispSecondsSeaLevel = 0d)
	{
		if (!network.IsUsable)
			return 0d;
		// Non-positive masses, or wet mass not above dry, return 0 before the logarithm could be
		// zero or negative.
		if (wetMass <= 0d || dryMass <= 0d || wetMass <= dryMass)
			return 0d;
		// With seaLevel set, the sea-level Isp is used; its default of 0 makes the result 0.
		double isp = seaLevel ? ispSecondsSeaLevel : ispSecondsVacuum;
		if (isp <= 0d)
			return 0d;
		const double g0 = 9.80665;
		return isp * g0 * System.Math.Log(wetMass / dryMass);
	}

	/// <summary>
	/// Adds each tank's live kilograms from the vessel state; a tank absent from the state falls
	/// back to its capacity times the part's fill fraction.
	/// </summary>
	public static double LiveFuelMass(FuelNetwork network, Sim.VesselState state, GridBlueprint blueprint)
	{
		double fuel = 0d;
		foreach (string tankId in network.TankInstanceIds)
		{
			if (state.TankFuelKg.TryGetValue(tankId, out double live))
			{
				fuel += live;
				continue;
			}

			GridPart part = blueprint.ByInstanceId(tankId);
			if (part == null)
				continue;

			PartDef def = PartCatalog.Resolve(part);
			if (def == null)
				continue;

			// Tapers are resolved again for each tank that the state lacks.
			TankTaperResolver.Resolve(blueprint).TryGetValue(tankId, out TankTaper taper);
			double capacity = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
			fuel += capacity * part.TankFillFraction;
		}
		return fuel;
	}
}
