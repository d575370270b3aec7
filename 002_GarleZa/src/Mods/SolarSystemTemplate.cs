using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;

namespace GarleZa.Mods;

// Templates for a mod's solar system.
//
// StockBodyJson serialises a stock body through BodyDefCodec, with its art
// references pointed at the stock assets.
// UseExistingSystem keeps the picked solar system and clears the mod's own
// body patches; FromScratch puts a new home planet under a new star.
public static class SolarSystemTemplate
{
	public static JsonObject StockBodyJson(BodyDef body)
	{
		var json = BodyDefCodec.ToJson(body);
		BodyArtFiles.PrefixRelativeReferences(json, "res://assets/bodies/");
		return json;
	}

	/// <summary>
	/// Home and ground structures are emptied. Structures on other bodies are kept as clones, and
	/// no solar system is created.
	/// </summary>
	public static ModManifest UseExistingSystem(ModManifest manifest) => manifest.With(
		bodies: new JsonArray(),
		structures: OtherSystemStructures(manifest),
		replaceSolarSystem: false);

	/// <summary>
	/// A structure belongs to the home planet unless its `bodyId` is a string
	/// that contains a colon.
	/// </summary>
	public static bool IsHomeStructure(JsonNode? structure)
		=> structure?["bodyId"] is not JsonValue value
			|| !value.TryGetValue<string>(out string? id)
			|| !id.Contains(':');

	/// <summary>
	/// Cloned: a node in a tree has one parent, and `Structures` is the manifest's
	/// property.
	/// </summary>
	public static JsonArray OtherSystemStructures(ModManifest manifest) => new(
		manifest.Structures.Where(s => !IsHomeStructure(s)).Select(s => s!.DeepClone()).ToArray());

	// A new system: a star copied from the sun and a home planet copied from
	// Mars, both under fresh ids, with the structures that are not the home's
	// carried over.
	public static ModManifest FromScratch(ModManifest manifest)
	{
		IReadOnlyList<BodyDef> systems = SolarSystem.DefaultCatalog();
		// The star id is not checked against anything. The home id is only checked against the
		// star's, so the two never match.
		string starId = ModIdentity.ComposeUniqueId("body.", manifest.Id + "-star", "star", _ => false);
		string homeId = ModIdentity.ComposeUniqueId(
			"body.", manifest.Id + "-home", "home", candidate => candidate == starId);
		// The composed ids are checked afterwards. A manifest id that yields an invalid body id
		// fails here with the validator's message.
		string? starIdError = ModIdentity.ValidateId(starId);
		if (starIdError is not null) throw new ArgumentException(starIdError);
		string? homeIdError = ModIdentity.ValidateId(homeId);
		if (homeIdError is not null) throw new ArgumentException(homeIdError);
		// `Single` throws unless the default catalog has exactly one "sun" and one "mars".
		var star = systems.Single(b => b.Id == "sun") with { Id = starId, Name = "Star" };
		var home = systems.Single(b => b.Id == "mars")
			with { Id = homeId, Name = "Home", ParentId = starId };
		return manifest.With(
			bodies: new JsonArray(StockBodyJson(star), StockBodyJson(home)),
			structures: OtherSystemStructures(manifest),
			replaceSolarSystem: true,
			homeBodyId: homeId);
	}
}
