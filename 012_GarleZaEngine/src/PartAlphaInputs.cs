/*
 * Collects everything a part's alpha silhouette is derived from: definition, main and rotor
 * textures, rotor rectangle, and deployable pieces whose artwork does not move.
 * PartAlphaBakedCache hashes these values into its lookup key, so a field added here only affects
 * the key once KeyFor writes it. SelectTextures produces a copy with substituted textures, leaving
 * everything else unchanged.
 */
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// Stable value of everything the alpha derivation actually reads: the part
/// definition, the two base textures, and each fixed piece's artwork and
/// resolved pose.
/// </summary>
internal sealed record PartAlphaInputs(
	PartDef Definition,
	Texture2D? MainTexture,
	Texture2D? RotorTexture,
	Rect2 RotorRect,
	bool HasDeployArt,
	PartAlphaInputs.FixedPiece[] FixedPieces)
{
	/// <summary>
	/// Regions are fractions of the texture, so (0,0,1,1) covers all of it.
	/// </summary>
	internal static readonly Rect2 WholeTexture = new(0f, 0f, 1f, 1f);
	private static readonly Rect2 ShellHalfOfTexture = new(0f, 0f, 0.5f, 1f);
	/// <summary>
	/// Generated fairing halves read only the left half of their texture; every other part uses the
	/// whole texture.
	/// </summary>
	internal Rect2 MainRegion => PartCatalog.IsGeneratedFairingHalf(Definition) ? ShellHalfOfTexture : WholeTexture;
	/// <summary>
	/// Returns null when the catalog has no part with that id.
	/// </summary>
	internal static PartAlphaInputs? For(string catalogId) =>
		PartCatalog.TryById(catalogId) is { } def ? For(def) : null;

	internal static PartAlphaInputs For(PartDef def)
	{
		LayeredPartArt? layered = LayeredEngineArtCache.For(PartArtKey.For(def));
		// Deploy art is looked up only for parts that define a deployment.
		var deployArt = def.Deploy is null ? null : DeployableArtCache.For(PartArtKey.For(def));
		var pieces = new List<FixedPiece>();
		if (def.Deploy is { } defDeploy && deployArt is not null)
		{
			// Poses are resolved at both ends of deployment (0.0 and 1.0), so only pieces that do
			// not move are kept as fixed.
			var deployed = DeployableGeometry.Resolve(defDeploy, 0.0);
			var extended = DeployableGeometry.Resolve(defDeploy, 1.0);
			for (int p = 0; p < deployed.Count; p++)
			{
				DeployableGeometry.ResolvedPiece pose = deployed[p];
				// A piece whose two poses differ contributes nothing, rather
				// than the wrong art.
				if (p < extended.Count && SamePose(pose, extended[p]) && deployArt.TryGetValue(pose.Id, out Texture2D? texture))
					pieces.Add(new(pose, texture));
			}
		}
		return new(
			def,
			layered?.MainTexture ?? PartSpriteCache.TextureFor(PartArtKey.For(def)),
			layered?.RotorTexture,
			layered?.RotorRect ?? default,
			deployArt is { Count: > 0 },
			[.. pieces]);
	}
	/// <summary>Same authored piece with the same corners in both poses.</summary>
	private static bool SamePose(in DeployableGeometry.ResolvedPiece a, in DeployableGeometry.ResolvedPiece b) =>
		a.Id == b.Id
		&& (a.TopLeft - b.TopLeft).LengthSquared < 1e-18
		&& (a.TopRight - b.TopRight).LengthSquared < 1e-18
		&& (a.BottomRight - b.BottomRight).LengthSquared < 1e-18
		&& (a.BottomLeft - b.BottomLeft).LengthSquared < 1e-18;

	/// <summary>
	/// Applies select to every non-null texture, including each fixed piece's, and keeps poses,
	/// rectangles and the definition unchanged. Null main or rotor textures stay null.
	/// </summary>
	internal PartAlphaInputs SelectTextures(Func<Texture2D, Texture2D> select)
	{
		var pieces = new FixedPiece[FixedPieces.Length];
		for (int i = 0; i < pieces.Length; i++) pieces[i] = FixedPieces[i] with { Texture = select(FixedPieces[i].Texture) };
		return this with { MainTexture = MainTexture is null ? null : select(MainTexture), RotorTexture = RotorTexture is null ? null : select(RotorTexture), FixedPieces = pieces };
	}

	internal readonly record struct FixedPiece(DeployableGeometry.ResolvedPiece Pose, Texture2D Texture);
}
