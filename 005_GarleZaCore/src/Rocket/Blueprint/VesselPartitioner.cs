/*
 * Splits a blueprint's parts into groups that hold together, using union-find over the contact
 * graph. For each contact, TryContactFaces decides whether the two faces can bond at all and which
 * face kinds and FacePair apply. The caller's FaceBondPredicate (for example MechanicalPair or
 * FuelCompatiblePair) then makes the final call. Dock bonds and fairing wraps go to the same
 * predicate. Face kinds come from a def's authored faces when it has them, otherwise from a
 * per-category fallback, and rotation and mirroring map them to world directions.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Rocket.Blueprint;

public static class VesselPartitioner
{
	/// <summary>
	/// Direction indices run Top, Right, Bottom, Left, which is clockwise; local and world faces
	/// use the same numbering.
	/// </summary>
	private const int Top = 0;
	private const int Right = 1;
	private const int Bottom = 2;
	private const int Left = 3;

	/// <summary>
	/// pair is the value TryContactFaces produced, or a fresh FacePair(false, false) for dock bonds
	/// and fairing wraps.
	/// </summary>
	public delegate bool FaceBondPredicate(GridPart aPart, PartDef a, FaceKind aFace,
		GridPart bPart, PartDef b, FaceKind bFace, FacePair? pair);

	/// <summary>
	/// Crew species never bond mechanically; every other pair bonds unless either side is a
	/// side-mount-only part refusing the other's face.
	/// </summary>
	public static bool MechanicalPair(GridPart aPart, PartDef a, FaceKind aFace,
		GridPart bPart, PartDef b, FaceKind bFace, FacePair? pair)
	{
		if (CrewSpecies.IsSpecies(a.Id) || CrewSpecies.IsSpecies(b.Id))
			return false;
		return !RejectsMechanicalContact(a, aFace, bFace) && !RejectsMechanicalContact(b, bFace, aFace);
	}

	/// <summary>
	/// Does the same side-mount check from raw world directions, without the crew-species rule.
	/// </summary>
	internal static bool FacesBond(PartDef a, GridPart aPart, int aDir,
		PartDef b, GridPart bPart, int bDir)
	{
		var aFace = WorldFace(a, aPart, aDir);
		var bFace = WorldFace(b, bPart, bDir);
		return !RejectsMechanicalContact(a, aFace, bFace)
			&& !RejectsMechanicalContact(b, bFace, aFace);
	}

	/// <summary>
	/// A side-mount-only part's inert face bonds only to a Mount, EngineTop or SeparatorTop face;
	/// an inert face of such a part against a StackTop is rejected.
	/// </summary>
	private static bool RejectsMechanicalContact(PartDef def, FaceKind face, FaceKind neighbourFace)
		=> face == FaceKind.Inert && IsSideMountOnly(def)
			&& neighbourFace != FaceKind.Mount
			&& neighbourFace != FaceKind.EngineTop
			&& neighbourFace != FaceKind.SeparatorTop;

	/// <summary>
	/// True only for defs with authored faces whose four faces are all Inert or MountReceiver
	/// except at least one Mount or EngineTop; defs without authored kinds never qualify.
	/// </summary>
	public static bool IsSideMountOnly(PartDef def)
	{
		if (!def.HasAuthoredFaceKinds)
			return false;
		bool sideMount = false;
		for (int localFace = 0; localFace < 4; localFace++)
		{
			var kind = EffectiveLocalFace(def, localFace);
			if (kind == FaceKind.Mount || kind == FaceKind.EngineTop)
				sideMount = true;
			else if (kind != FaceKind.Inert && kind != FaceKind.MountReceiver)
				return false;
		}
		return sideMount;
	}

	public static FaceKind EffectiveLocalFace(PartDef def, int localFace)
		=> def.HasAuthoredFaceKinds
			? localFace switch { Top => def.FaceTop, Right => def.FaceRight,
				Bottom => def.FaceBottom, _ => def.FaceLeft }
			: FallbackFaceKind(def, localFace);

	public static bool FuelCompatiblePair(GridPart aPart, PartDef a, FaceKind aFace,
		GridPart bPart, PartDef b, FaceKind bFace, FacePair? pair)
		=> pair?.FuelCompatible == true
			&& PropellantFamily.Of(aPart, a) == PropellantFamily.Of(bPart, b);

	/// <summary>
	/// Checks run in order: missing defs, ropes, the graph's FaceBonds flag, then the fairing and
	/// released-piston-head overlap rules; on any false return the outputs stay Inert and null.
	/// </summary>
	internal static bool TryContactFaces(in BlueprintContactGraph.PartInfo aInfo,
		in BlueprintContactGraph.PartInfo bInfo, int aFaceDir, int bFaceDir, bool overlap,
		bool faceBonds, out FaceKind aFace, out FaceKind bFace, out FacePair? pair)
	{
		aFace = bFace = FaceKind.Inert;
		pair = null;
		var a = aInfo.Def;
		var b = bInfo.Def;
		if (a is null || b is null)
			return false;
		if (a.Category == PartCategory.Rope || b.Category == PartCategory.Rope)
			return false;
		if (!faceBonds)
			return false;
		if (overlap && ShellReleasesContents(aInfo, bInfo))
			return false;
		if (overlap && ReleasedHeadClip(aInfo, bInfo))
			return false;
		// Clipped (overlapping) parts have no meaningful facing pair, so both sides count as
		// Structural.
		if (overlap)
			aFace = bFace = FaceKind.Structural;
		else
		{
			if (PistonFaceBondsNothing(a, aInfo.Part, aFaceDir) || PistonFaceBondsNothing(b, bInfo.Part, bFaceDir))
				return false; // a swung-aside head bonds nothing.
			aFace = WorldFace(a, aInfo.Part, aFaceDir);
			bFace = WorldFace(b, bInfo.Part, bFaceDir);
		}
		// An overlap between two tankless engines, or one where either side carries no propellant,
		// gets the shared dry weld; every other case is looked up from the two face kinds.
		pair = overlap
			&& (IsTanklessEngine(a) && IsTanklessEngine(b)
				|| (!CarriesPropellant(a) || !CarriesPropellant(b)))
			? ClippedDryWeld
			: FacePairing.Lookup(aFace, bFace);
		return true;
	}

	private static bool IsTanklessEngine(PartDef def)
		=> def.Engine is not null && def.Tank is null;

	/// <summary>
	/// A part carries propellant if it has a tank, engine or fuel cell, or if any of its effective
	/// faces carries fuel.
	/// </summary>
	private static bool CarriesPropellant(PartDef def)
	{
		if (def.Tank is not null || def.Engine is not null || def.FuelCell is not null)
			return true;
		for (int face = 0; face < 4; face++)
			if (FacePairing.CarriesFuel(EffectiveLocalFace(def, face)))
				return true;
		return false;
	}

	private static readonly FacePair ClippedDryWeld = new(false, false);

	// ─── One component ───────────────────────────────────────────────────────

	public static List<HashSet<string>> Partition(GridBlueprint blueprint, FaceBondPredicate predicate)
	{
		int n = blueprint.Parts.Count;
		// An empty blueprint yields an empty list, not one empty group.
		if (n == 0)
			return [];
		var graph = BlueprintContactGraph.Of(blueprint);
		var parent = new int[n];
		for (int i = 0; i < n; i++)
			parent[i] = i;

		int Find(int x)
		{
			while (parent[x] != x)
			{
				parent[x] = parent[parent[x]]; // path halving
				x = parent[x];
			}
			return x;
		}

		// Links root to root with no rank, so the path halving in Find keeps chains short.
		void Union(int a, int b)
		{
			int ra = Find(a), rb = Find(b);
			if (ra != rb)
				parent[ra] = rb;
		}

		for (int e = 0; e < graph.Contacts.Count; e++)
		{
			var c = graph.Contacts[e];
			var aInfo = graph.Parts[c.A];
			var bInfo = graph.Parts[c.B];
			// TryContactFaces returns false when either Def is null, which is what backs the ! on
			// both defs.
			if (TryContactFaces(aInfo, bInfo, c.AFace, c.BFace, c.Overlap,
				graph.FaceBonds(e), out var aFace, out var bFace, out var pair)
				&& predicate(aInfo.Part, aInfo.Def!, aFace, bInfo.Part, bInfo.Def!, bFace, pair))
				Union(c.A, c.B);
		}

		// Dock bonds naming an unknown InstanceId or a part without a Def are skipped.
		if (blueprint.DockBonds.Count > 0)
			foreach (var bond in blueprint.DockBonds)
				if (graph.IndexById.TryGetValue(bond.A, out int ia) && graph.IndexById.TryGetValue(bond.B, out int ib)
					&& graph.Parts[ia].Def is { } da && graph.Parts[ib].Def is { } db)
				{
					var pair = new FacePair(false, false);
					if (predicate(blueprint.Parts[ia], da, FaceKind.Dock, blueprint.Parts[ib], db, FaceKind.Dock, pair))
						Union(ia, ib);
				}

		// A fairing shell and the payload it wraps are offered to the predicate as one structural pair.
		BondFairingWrappers();

		// Groups parts by union-find root; each group is a set of InstanceIds, and the list
		// follows the dictionary's value order.
		var comps = new Dictionary<int, HashSet<string>>();
		for (int i = 0; i < n; i++)
		{
			int r = Find(i);
			if (!comps.TryGetValue(r, out var set))
			{
				set = [];
				comps[r] = set;
			}
			set.Add(blueprint.Parts[i].InstanceId);
		}
		return [.. comps.Values];

		// Runs after all contact and dock unions, and its unions can merge groups those left
		// apart.
		void BondFairingWrappers()
		{
			for (int i = 0; i < graph.FairingWraps.Count; i++)
			{
				var wrap = graph.FairingWraps[i];
				var payload = graph.Parts[wrap.Payload];
				var fairing = graph.Parts[wrap.Fairing];
				if (fairing.Def is null || payload.Def is null)
					continue;
				if (fairing.Def.Category == PartCategory.Rope || payload.Def.Category == PartCategory.Rope)
					continue;
				var pair = new FacePair(false, false);
				if (predicate(fairing.Part, fairing.Def, FaceKind.Structural,
					payload.Part, payload.Def, FaceKind.Structural, pair))
					Union(wrap.Fairing, wrap.Payload);
			}
		}
	}

	/// <summary>
	/// Applies only when exactly one side is a fairing. Contents marked AboveFairings stay bonded
	/// while the shell is unspent; otherwise the shell releases them unless WeldsContents says it
	/// holds them.
	/// </summary>
	private static bool ShellReleasesContents(BlueprintContactGraph.PartInfo a,
		BlueprintContactGraph.PartInfo b)
	{
		bool aShell = a.Def.Category == PartCategory.Fairing;
		bool bShell = b.Def.Category == PartCategory.Fairing;
		if (aShell == bShell)
			return false;
		var (shell, contents) = aShell ? (a.Part, b.Part) : (b.Part, a.Part);
		if (contents.AboveFairings && !shell.FairingSpent)
			return false;
		return !BlueprintContactGraph.WeldsContents(shell);
	}

	// A piston's side faces bond nothing, and its top face bonds nothing once the head is released.
	public static bool PistonFaceBondsNothing(PartDef def, GridPart part, int worldDir)
	{
		if (def?.Piston is null)
			return false;
		// Converts the world face into the piston's own frame so that side and top are judged
		// locally.
		int local = PartOrientation.LocalDirOfWorldFace(part.Rotation, part.Mirrored, worldDir);
		return local is Left or Right || (local == Top && part.PistonHeadReleased);
	}

	// A released head that clips into its neighbour does not bond to it.
	internal static bool ReleasedHeadClip(
		in BlueprintContactGraph.PartInfo a, in BlueprintContactGraph.PartInfo b)
		=> ReleasedHeadHolds(a, b) || ReleasedHeadHolds(b, a);

	/// <summary>
	/// True when the piston's head is released, both defs exist, and JointTopology reports a
	/// positive clipped half against the other part.
	/// </summary>
	private static bool ReleasedHeadHolds(
		in BlueprintContactGraph.PartInfo piston, in BlueprintContactGraph.PartInfo other)
		=> piston.Part.PistonHeadReleased
			&& piston.Def is { Piston: not null } pistonDef
			&& other.Def is { } otherDef
			&& JointTopology.ClippedHalf(pistonDef, piston.Part, otherDef, other.Part) > 0;

	/// <summary>
	/// Authored defs rotate their own face kinds to world space; unauthored defs map the world face
	/// back to a local direction and take the fallback kind.
	/// </summary>
	private static FaceKind WorldFace(PartDef def, GridPart part, int face)
		=> def.HasAuthoredFaceKinds
			? PartOrientation.WorldFace(def, part.Rotation, part.Mirrored, WorldDir(face))
			: FallbackFaceKind(def, PartOrientation.LocalDirOfWorldFace(part.Rotation, part.Mirrored, face));

	/// <summary>
	/// Any index outside 0..3 is treated as Top.
	/// </summary>
	private static int WorldDir(int face) => face switch
	{
		0 => Top,
		1 => Right,
		2 => Bottom,
		3 => Left,
		_ => Top,
	};

	/// <summary>
	/// Fallback kinds by category: for example, a Fuel part has StackTop on top, StackBottom below
	/// and MountReceiver on both sides, while an Rcs part has a Mount on its left face and Inert
	/// faces elsewhere.
	/// </summary>
	private static FaceKind FallbackFaceKind(PartDef def, int face)
	{
		// Separators take priority over category: top and bottom get separator kinds, and the
		// sides are mounts.
		if (def.ActsAsSeparator)
			return face switch { Top => FaceKind.SeparatorTop, Bottom => FaceKind.SeparatorBottom, _ => FaceKind.Mount };
		return def.Category switch
		{
			PartCategory.Command or PartCategory.Habitation or PartCategory.Fuel
				or PartCategory.Recovery or PartCategory.Power
				or PartCategory.HeatShield =>
				face switch { Top => FaceKind.StackTop, Bottom => FaceKind.StackBottom, _ => FaceKind.MountReceiver },
			PartCategory.Sail =>
				face switch { Top => FaceKind.StackTop, Bottom => FaceKind.StackBottom, _ => FaceKind.Inert },
			PartCategory.Propulsion => face == Top ? FaceKind.Structural : FaceKind.Inert,
			PartCategory.Docking => face == Top ? FaceKind.Dock : FaceKind.Inert,
			PartCategory.Fairing => FaceKind.FairingStack,
			PartCategory.Rcs or PartCategory.SolarPanel or PartCategory.Wheel
				or PartCategory.FlightTermination => face == Left ? FaceKind.Mount : FaceKind.Inert,
			PartCategory.Generic or PartCategory.Grabber or PartCategory.Joint => FaceKind.Structural,
			PartCategory.Fin or PartCategory.Aero => face == Right ? FaceKind.Mount : FaceKind.Inert,
			_ => FaceKind.Inert,
		};
	}
}
