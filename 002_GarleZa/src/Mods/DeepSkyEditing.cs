using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Mods;

/// <summary>Edit, create and remove one mod's nebulas, star clusters and galaxies — delta manifests
/// over the composed set, the same shape the other content kinds use.</summary>
public static class DeepSkyEditing
{
  public enum EditState
  {
    Changed,
    Removed,
    Added
  }

  public enum NewEntryProblem
  {
    None,
    NameInUse,
    NoRoom
  }

  public sealed record EditRow(DeepSkyKind Kind, string Id, EditState State);

  // ---- intent ---------------------------------------------------------------------------------

  public const double NewNebulaRadiusLightYears = 8;
  public const double NewClusterStars = 1_000;
  public const double NewClusterPlummerLightYears = 4;
  public const double NewClusterRadiusLightYears = 25;
  public const double NewClusterAgeMyr = 100;

  public const double NewGalaxyRadiusLightYears = 30_000;
  public const double NewGalaxyStellarMass = 2e10;

  // ---- served manifests -----------------------------------------------------------------------

  public static DeepSkyEdits Read(ModManifest manifest, DeepSkyKind kind) =>
    DeepSkyLayerCodec.TryRead(manifest.DeepSkySection(kind), kind, "", new CodecErrors()) ?? DeepSkyEdits.Empty;

  public static ModManifest Write(ModManifest manifest, DeepSkyKind kind, DeepSkyEdits edits) =>
    manifest.WithDeepSkySection(kind, DeepSkyLayerCodec.ToJson(edits));

  public static IReadOnlyList<EditRow> Rows(ModManifest manifest)
  {
    List<EditRow> rows = new();
    foreach (DeepSkyKind kind in DeepSkyLayerCodec.Kinds)
    {
      DeepSkyEdits edits = Read(manifest, kind);
      // Rows are listed kind by kind, and within a kind as changed, then removed, then added.
      foreach (JsonObject patch in edits.Patches) rows.Add(new EditRow(kind, DeepSkyLayerCodec.IdOf(patch), EditState.Changed));
      foreach (string id in edits.Removed) rows.Add(new EditRow(kind, id, EditState.Removed));
      foreach (JsonObject added in edits.Added) rows.Add(new EditRow(kind, DeepSkyLayerCodec.IdOf(added), EditState.Added));
    }
    return rows;
  }

  public static EditState? StateOf(ModManifest manifest, DeepSkyKind kind, string id)
  {
    DeepSkyEdits edits = Read(manifest, kind);
    // When an id shows up in more than one list, Added wins over Removed, and Removed wins over
    // Changed.
    if (edits.Added.Any(entry => DeepSkyLayerCodec.IdOf(entry) == id)) return EditState.Added;
    if (edits.Removed.Contains(id)) return EditState.Removed;
    return edits.Patches.Any(patch => DeepSkyLayerCodec.IdOf(patch) == id) ? EditState.Changed : null;
  }

  public static JsonObject? Patch(ModManifest manifest, DeepSkyKind kind, string id) =>
    Read(manifest, kind).Patches.FirstOrDefault(patch => DeepSkyLayerCodec.IdOf(patch) == id)?.DeepClone().AsObject();

  public static JsonObject? Added(ModManifest manifest, DeepSkyKind kind, string id) =>
    Read(manifest, kind).Added.FirstOrDefault(entry => DeepSkyLayerCodec.IdOf(entry) == id)?.DeepClone().AsObject();

  // ---- editing a stock entry ------------------------------------------------------------------

  /// <summary>The deep-sky set in base layer order: bundled stock, then every enabled mod before the
  /// edited one re-applied the way the base codec applies it — same composer, same fail-closed staging.</summary>
  public static DeepSkyComposer BaseComposer(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, string editedModId)
  {
    DeepSkyComposer composer = DeepSkyComposer.FromStock();
    foreach (InstalledMod mod in BodyCatalogComposition.Ordered(installed, enabledIds))
    {
      // Mods ordered after the edited one are not part of its base, so the walk stops at it.
      if (mod.Manifest.Id == editedModId) break;
      if (!mod.Manifest.HasDeepSky) continue;
      // Each mod gets its own error list, so one failing layer does not block the mods after it.
      CodecErrors errors = new();
      DeepSkyLayer? layer = GalaxyContentComposer.ReadDeepSky(mod.Manifest, errors);
      if (layer is null) continue;
      DeepSkyComposer.Staged staged = composer.Stage(layer, errors, fromSource: true);
      // Staging is fail-closed: a layer that raised any error contributes nothing at all.
      if (errors.IsEmpty) composer.Commit(staged);
    }
    return composer;
  }

  /// <summary>One entry as it stands: an added entry whole; otherwise the base entry — passed in, as
  /// the set before the edited layer — with the patch merged over it, or the base as-is.</summary>
  public static JsonObject? Effective(ModManifest manifest, DeepSkyKind kind, string id, JsonObject? baseSource)
  {
    JsonObject? added = Added(manifest, kind, id);
    // An added entry ignores both the base and any patch.
    if (added is not null) return added;
    if (baseSource is null) return null;
    JsonObject? patch = Patch(manifest, kind, id);
    return patch is null ? baseSource.DeepClone().AsObject() : DeepSkyJson.Merge(baseSource, patch, Alternatives(kind));
  }

  /// <summary>Which option groups of a kind may swap for one another, from the owning catalog.</summary>
  public static string[][][] Alternatives(DeepSkyKind kind) => kind switch
  {
    DeepSkyKind.Nebula => NebulaCatalog.Alternatives,
    DeepSkyKind.Cluster => StarClusterCatalog.Alternatives,
    _ => GalaxyCatalog.Alternatives
  };

  /// <summary>null when an entry parses to a valid def; otherwise why it does not.</summary>
  public static string? Problem(DeepSkyKind kind, JsonObject entry) =>
    TryParse(kind, entry, out _, out string? problem) ? null : problem;

  public static bool TryParse(DeepSkyKind kind, JsonObject entry, out object? def, out string? problem)
  {
    try
    {
      def = kind switch
      {
        DeepSkyKind.Nebula => NebulaCatalog.ParseEntry(entry),
        DeepSkyKind.Cluster => StarClusterCatalog.ParseEntry(entry),
        _ => GalaxyCatalog.ParseEntry(entry)
      };
      problem = null;
      return true;
    }
    catch (InvalidDataException staged)
    {
      def = null;
      problem = staged.Message;
      return false;
    }
  }

  /// <summary>The delta of an entry over its base: changed keys, with a key whose value equals the base
  /// dropped, a nested group dropped whole when untouched, and "id" always written (the merge's
  /// override rule needs it to key on either side).</summary>
  public static JsonObject Diff(JsonObject baseEntry, JsonObject edited)
  {
    JsonObject diff = DiffObjects(baseEntry, edited)!;
    diff["id"] = edited["id"]?.DeepClone() ?? baseEntry["id"]?.DeepClone();
    return diff;
  }

  /// <summary>Keys of <paramref name="after"/> that differ from <paramref name="before"/>, recursing
  /// into <b>groups both sides carry</b>. A group one side lacks appears whole; a group both sides carry
  /// with no difference drops entirely. Numbers are compared by value (JSON has no int/double
  /// distinction). Keys <paramref name="before"/> has and <paramref name="after"/> lacks are written
  /// as null.</summary>
  private static JsonObject? DiffObjects(JsonObject before, JsonObject after)
  {
    JsonObject changed = new();
    foreach ((string key, JsonNode? value) in after)
    {
      // "id" is not part of the diff. Diff writes it back at the end.
      if (key == "id") continue;
      JsonNode? initial = before[key];
      if (value is JsonObject nested && initial is JsonObject initialNested)
      {
        JsonObject? nestedDiff = DiffObjects(initialNested, nested);
        // A shared group with no changed keys is dropped, not written as {}.
        if (nestedDiff is { Count: > 0 }) changed[key] = nestedDiff;
        continue;
      }
      if (!Same(initial, value)) changed[key] = value?.DeepClone();
    }
    // Keys that were removed stay in the delta as null, so the removal is recorded.
    foreach ((string key, _) in before)
      if (key != "id" && !after.ContainsKey(key))
        changed[key] = null;
    return changed;
  }

  /// <summary>Deep value equality over the JSON node model, numbers compared by value across int/double
  /// and long/double (a JsonNode's exact CLR number type is not part of its value).</summary>
  public static bool Same(JsonNode? a, JsonNode? b)
  {
    // A JSON null equals only another null.
    if (a is null || b is null) return a is null && b is null;
    if (a is JsonObject objectA)
    {
      // Key counts must match, so a key present only in b makes the objects differ.
      if (b is not JsonObject objectB || objectA.Count != objectB.Count) return false;
      foreach ((string key, JsonNode? node) in objectA)
        if (!objectB.TryGetPropertyValue(key, out JsonNode? other) || !Same(node, other)) return false;
      return true;
    }
    if (a is JsonArray arrayA)
    {
      if (b is not JsonArray arrayB || arrayA.Count != arrayB.Count) return false;
      for (int index = 0; index < arrayA.Count; index++)
        if (!Same(arrayA[index], arrayB[index])) return false;
      return true;
    }
    if (a is JsonValue valueA && b is JsonValue valueB)
    {
      // Both sides must read as double for a numeric comparison, so 1 and 1.0 are equal. A string
      // never reads as a number here, so strings fall through to text comparison.
      if (valueA.TryGetValue(out double numberA) && valueB.TryGetValue(out double numberB))
        return numberA.Equals(numberB);
      return valueA.ToJsonString() == valueB.ToJsonString();
    }
    return false;
  }

  // ---- layer plumbing -------------------------------------------------------------------------

  public static ModManifest WithPatch(ModManifest manifest, DeepSkyKind kind, string id, JsonObject? patch)
  {
    DeepSkyEdits edits = Read(manifest, kind);
    List<JsonObject> patches = edits.Patches.Where(existing => DeepSkyLayerCodec.IdOf(existing) != id).ToList();
    // A null patch, or one that holds only "id", clears the entry's patch and does not store an
    // empty one.
    if (patch is not null && patch.Any(pair => pair.Key != "id"))
    {
      JsonObject stored = patch.DeepClone().AsObject();
      stored["id"] = id;
      // The slot is looked up in the unfiltered list. Inserting there puts a replaced patch back
      // at its old position, so rewriting it never reorders the manifest. A new patch goes to the
      // end.
      int slot = edits.Patches.ToList().FindIndex(existing => DeepSkyLayerCodec.IdOf(existing) == id);
      patches.Insert(slot < 0 ? patches.Count : slot, stored);
    }
    // Patching an id also takes it off the removed list.
    return Write(manifest, kind, new DeepSkyEdits { Patches = patches, Removed = edits.Removed.Where(removed => removed != id).ToList(), Added = edits.Added });
  }

  public static ModManifest WithRemoved(ModManifest manifest, DeepSkyKind kind, string id, bool removed)
  {
    DeepSkyEdits edits = Read(manifest, kind);
    List<string> list = edits.Removed.Where(existing => existing != id).ToList();
    // The id is dropped first and then appended, so it is never listed twice.
    if (removed) list.Add(id);
    // Removing drops the entry's patch too: the entity is gone, its edits have nothing to land on.
    IReadOnlyList<JsonObject> patches = removed ? edits.Patches.Where(patch => DeepSkyLayerCodec.IdOf(patch) != id).ToList() : edits.Patches;
    return Write(manifest, kind, new DeepSkyEdits { Patches = patches, Removed = list, Added = edits.Added });
  }

  public static ModManifest WithAdded(ModManifest manifest, DeepSkyKind kind, JsonObject entry)
  {
    DeepSkyEdits edits = Read(manifest, kind);
    string id = DeepSkyLayerCodec.IdOf(entry);
    List<JsonObject> added = edits.Added.ToList();
    int index = added.FindIndex(existing => DeepSkyLayerCodec.IdOf(existing) == id);
    // An existing add is replaced in place, keeping its order. The stored copy is detached from
    // the caller's object.
    if (index >= 0) added[index] = entry.DeepClone().AsObject();
    else added.Add(entry.DeepClone().AsObject());
    return Write(manifest, kind, new DeepSkyEdits { Patches = edits.Patches, Removed = edits.Removed, Added = added });
  }

  public static ModManifest WithoutAdded(ModManifest manifest, DeepSkyKind kind, string id)
  {
    DeepSkyEdits edits = Read(manifest, kind);
    return Write(manifest, kind, new DeepSkyEdits { Patches = edits.Patches, Removed = edits.Removed, Added = edits.Added.Where(entry => DeepSkyLayerCodec.IdOf(entry) != id).ToList() });
  }

  // ---- creating -------------------------------------------------------------------------------

  /// <summary>The add-entry id for a name: namespaced under the owner, kind-suffixed, and unique
  /// against every taken id — the Add Body rule, applied to space.</summary>
  public static string MintId(string modId, string name, DeepSkyKind kind, Func<string, bool> taken)
  {
    string id = ModIdentity.ComposeUniqueId(ModIdentity.OwnerNamespace(modId), name, FallbackWord(kind), taken);
    // A name of punctuation can compose an id that never made it through the grammar check — and a
    // layer entry keyed by a broken id would be cut on the very next read.
    if (!DeepSkyJson.ValidId(id)) throw new InvalidOperationException($"Minted deep-sky id '{id}' breaks the id grammar.");
    return id;
  }

  private static string FallbackWord(DeepSkyKind kind) => kind switch
  {
    DeepSkyKind.Nebula => "nebula",
    DeepSkyKind.Cluster => "cluster",
    _ => "galaxy"
  };

  public static JsonObject NewEntry(DeepSkyKind kind, string id, string name, Vec2D positionLightYears)
  {
    JsonObject entry = new()
    {
      ["id"] = id,
      ["name"] = name,
      ["xLightYears"] = Round(positionLightYears.X),
      ["yLightYears"] = Round(positionLightYears.Y)
    };
    switch (kind)
    {
      case DeepSkyKind.Nebula:
        entry["kind"] = "emission";
        entry["radiusLightYears"] = NewNebulaRadiusLightYears;
        entry["description"] = "A glowing cloud of gas.";
        break;
      case DeepSkyKind.Cluster:
        entry["kind"] = "open";
        entry["stars"] = NewClusterStars;
        entry["plummerRadiusLightYears"] = NewClusterPlummerLightYears;
        entry["radiusLightYears"] = NewClusterRadiusLightYears;
        entry["ageMyr"] = NewClusterAgeMyr;
        break;
      default:
        entry["morphology"] = "spiral";
        entry["radiusLightYears"] = NewGalaxyRadiusLightYears;
        entry["axisRatio"] = 0.8;
        entry["positionAngleDeg"] = 0.0;
        entry["stellarMassSolar"] = NewGalaxyStellarMass;
        break;
    }
    return entry;
  }

  public static double DefaultOffsetLightYears(DeepSkyKind kind) => kind switch
  {
    DeepSkyKind.Nebula => 60,
    DeepSkyKind.Cluster => 400,
    _ => 400_000
  };

  /// <summary>A point <paramref name="distance"/> ly away from <paramref name="near"/>, on the far
  /// side — so a new entry near the system never lands inside it (or its heliosphere glow).</summary>
  public static Vec2D PlaceNear(Vec2D near, double distance)
  {
    double length = near.Length;
    Vec2D direction = length > 0 ? near * (1 / length) : new Vec2D(1, 0);
    return near + direction * distance;
  }

  /// <summary>The name the menu shows for a fresh entry.</summary>
  public static string DefaultName(DeepSkyKind kind) => $"New {DeepSkyLayerCodec.Noun(kind)}";

  /// <summary>A new entry of a kind named <paramref name="typedName"/> (or a unique default name when
  /// none is typed), with a minted id, placed at the nearest clear spot around <paramref name="near"/>;
  /// null with the reason when the name is taken or no spot is clear.</summary>
  public static JsonObject? NewEntryNear(DeepSkyKind kind, string modId, ModManifest? manifest, string? typedName, Vec2D near, double distance, DeepSkyCatalog deepSky, out NewEntryProblem problem)
  {
    HashSet<string> namesInUse = NamesInUse(deepSky, kind, manifest);
    string typed = typedName?.Trim() ?? "";
    // Only a typed name is refused when taken, and only for kinds whose names must be unique.
    // Typed nebula names may repeat.
    if (typed.Length > 0 && NamesMustBeUnique(kind) && NameInUse(namesInUse, typed))
    {
      problem = NewEntryProblem.NameInUse;
      return null;
    }
    // The default name avoids every name in use, even for nebulas.
    string name = typed.Length > 0 ? typed : UniqueName(DefaultName(kind), candidate => NameInUse(namesInUse, candidate));
    // Ids this manifest already touches, in any state including removed, count as taken. So do
    // stock and composed ids of every kind, which keeps ids unique across kinds.
    HashSet<string> ownIds = new(StringComparer.Ordinal);
    if (manifest is not null)
      foreach (EditRow row in Rows(manifest)) ownIds.Add(row.Id);
    string id = MintId(modId, name, kind, candidate =>
      ownIds.Contains(candidate) || deepSky.Nebula(candidate) is not null || deepSky.Cluster(candidate) is not null || deepSky.Galaxy(candidate) is not null);
    // This entry exists only to give IsClear a parseable shape. IsClear replaces its placement,
    // and the entry returned later is rebuilt at the spot that was found.
    JsonObject entry = NewEntry(kind, id, name, PlaceNear(near, distance));
    // The first candidate (ring 0, bearing 0) is the same point PlaceNear gives, so a free default
    // spot is kept as it is.
    Vec2D? place = ClearPlaceNear(near, distance, spot => IsClear(kind, entry, spot, deepSky));
    if (place is null)
    {
      problem = NewEntryProblem.NoRoom;
      return null;
    }
    problem = NewEntryProblem.None;
    return NewEntry(kind, id, name, place.Value);
  }

  /// <summary>Every name a reference of a kind may take — the stock catalogue plus, when given, the
  /// manifest's own added entries. Normalised exactly as the recorder normalises
  /// (GalacticDesignation.Normalize).</summary>
  public static HashSet<string> NamesInUse(DeepSkyCatalog deepSky, DeepSkyKind kind, ModManifest? manifest = null)
  {
    HashSet<string> names = new(StringComparer.Ordinal);
    using (DeepSkyCatalog.Use(deepSky))
      switch (kind)
      {
        case DeepSkyKind.Nebula:
          foreach (NebulaDef nebula in deepSky.Nebulae) Add(nebula.Name);
          break;
        case DeepSkyKind.Cluster:
          // A cluster claims both its name and its designation handle.
          foreach (StarClusterDef cluster in deepSky.Clusters) { Add(cluster.Name); Add(GalacticDesignation.ClusterHandle(cluster)); }
          break;
        default:
          // The milky-way entry's name and handle never count as taken.
          foreach (GalaxyDef galaxy in deepSky.Galaxies) if (galaxy.Id != "milky-way") { Add(galaxy.Name); Add(GalacticDesignation.Handle(galaxy)); }
          break;
      }
    if (manifest is not null)
      foreach (JsonObject entry in Read(manifest, kind).Added) Add((entry["name"] as JsonValue)?.ToString());
    return names;

    void Add(string? name)
    {
      // Blank names, and names that normalise to nothing, are never recorded.
      if (string.IsNullOrWhiteSpace(name)) return;
      string normalized = GalacticDesignation.Normalize(name);
      if (normalized.Length > 0) names.Add(normalized);
    }
  }

  /// <summary>Whether <paramref name="name"/> is taken by any reference in the game, the hunt panel's own
  /// normalisation applied to both sides — the comparison the panel and the viewer's marks answer to.</summary>
  public static bool NameInUse(IReadOnlySet<string> namesInUse, string name) =>
    namesInUse.Contains(GalacticDesignation.Normalize(name));
  /// <summary>Whether two entries of a kind must not share a name: clusters and galaxies must be
  /// unique, nebulas may share one.</summary>
  public static bool NamesMustBeUnique(DeepSkyKind kind) => kind != DeepSkyKind.Nebula;

  /// <summary>The first of "<c>baseName</c>", "<c>baseName</c> II", "<c>baseName</c> III", … that
  /// <paramref name="taken"/> allows.</summary>
  public static string UniqueName(string baseName, Func<string, bool> taken)
  {
    if (!taken(baseName)) return baseName;
    // 3999 is the largest value the symbol table can write.
    for (int number = 2; number <= MaximumRomanNumeral; number++)
    {
      string candidate = $"{baseName} {Roman(number)}";
      if (!taken(candidate)) return candidate;
    }
    // The name returned here is still taken by the caller's test.
    return baseName; // pathological — give up gaining a roman numeral.
  }

  private const int MaximumRomanNumeral = 3999;
  private static readonly (int Value, string Symbol)[] RomanNumerals =
  {
    (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
    (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
  };

  private static string Roman(int number)
  {
    System.Text.StringBuilder numeral = new();
    foreach ((int value, string symbol) in RomanNumerals)
      for (; number >= value; number -= value) numeral.Append(symbol);
    return numeral.ToString();
  }

  /// <summary>Four rings of sixteen bearings, each ring half the request further out. Computed rather
  /// than drawn so the search is deterministic. Bearings alternate side (0, +1, -1, +2, -2 … sixteenths),
  /// so both sides of the outward direction are sampled evenly.</summary>
  private const int ClearPlaceRings = 4;
  private const int ClearPlaceSteps = 16;
  private const double ClearPlaceRingGrowth = 0.5;

  /// <summary>The nearest clear spot to <paramref name="near"/> at roughly <paramref name="distance"/>,
  /// or <c>null</c> when nothing within reach is clear. Coordinates are rounded as a new entry's are.</summary>
  public static Vec2D? ClearPlaceNear(Vec2D near, double distance, Func<Vec2D, bool> isClear)
  {
    double length = near.Length;
    // Bearings are measured from the direction pointing away from the origin. At the origin itself
    // that direction falls back to +X, matching PlaceNear.
    Vec2D centre = length > 0 ? near * (1 / length) : new Vec2D(1, 0);
    for (int ring = 0; ring < ClearPlaceRings; ring++)
    {
      // Rings sit at 1, 1.5, 2 and 2.5 times the request. For a cluster at 400 ly that is 400,
      // 600, 800 and 1000 ly.
      double ringDistance = distance * (1 + ClearPlaceRingGrowth * ring);
      for (int step = 0; step < ClearPlaceSteps; step++)
      {
        // Integer division pairs the steps: (step + 1) / 2 gives 0, 1, 1, 2, 2 … 8, and odd steps
        // turn positive, so the sixteenths run 0, +1, -1, +2, -2 … -7, +8. Each of the 16 bearings
        // is visited once, and +8 is the half turn. Step 3 gives +2 sixteenths, which is π/4.
        double bearing = (step + 1) / 2 * ((step % 2 == 1) ? 1 : -1) * 2 * Math.PI / ClearPlaceSteps;
        Vec2D direction = centre.Rotated(Math.Cos(bearing), Math.Sin(bearing));
        Vec2D candidate = near + direction * ringDistance;
        Vec2D spot = new(Round(candidate.X), Round(candidate.Y));
        // The origin itself is never returned, and neither is any spot farther than 1e13 from it.
        if (spot.Length > 0 && spot.Length <= 1e13 && isClear(spot)) return spot;
      }
    }
    return null;
  }

  /// <summary>Whether dropping <paramref name="entry"/> at <paramref name="position"/> clears every
  /// other reference in the game (stock plus every enabled mod): a nebula by the gap between the two
  /// discs, a cluster never inside another cluster's reach, a galaxy against every disc — the
  /// catalog's own integrity rules. The entry is parsed through the owning catalog, so any rule it
  /// learns later reaches this check too.</summary>
  public static bool IsClear(DeepSkyKind kind, JsonObject entry, Vec2D position, DeepSkyCatalog deepSky)
  {
    JsonObject copy = entry.DeepClone().AsObject();
    // All placement keys are removed, so the probed x/y is the only placement the parse sees.
    foreach (string[] placement in DeepSkyJson.PlacementOptions) foreach (string key in placement) copy.Remove(key);
    copy["xLightYears"] = position.X;
    copy["yLightYears"] = position.Y;
    // An entry that does not parse is never clear.
    if (!TryParse(kind, copy, out object? def, out _)) return false;
    using DeepSkyCatalog.Scope scope = DeepSkyCatalog.Use(deepSky);
    switch (def)
    {
      case NebulaDef nebula:
        foreach (NebulaDef other in deepSky.Nebulae)
          if (other.Id != nebula.Id && !DiscsApart(position, nebula.RadiusLightYears, other.PositionLightYears, other.RadiusLightYears)) return false;
        return true;
      case StarClusterDef cluster:
        double reach = StarClusterMembers.ReachLightYears(cluster);
        // A cluster must sit more than its reach plus 1 ly from the origin.
        if (position.Length < reach + 1) return false;
        foreach (StarClusterDef other in deepSky.Clusters)
          if (other.Id != cluster.Id && (other.PositionLightYears - position).Length < reach + StarClusterMembers.ReachLightYears(other)) return false;
        return true;
      case GalaxyDef galaxy:
        // A galaxy must sit at least its own radius from the origin.
        if (position.Length < galaxy.RadiusLightYears) return false;
        foreach (GalaxyDef other in deepSky.Galaxies)
          if (other.Id != galaxy.Id && !DiscsApart(position, galaxy.RadiusLightYears, other.PositionLightYears, other.RadiusLightYears)) return false;
        return true;
      default:
        return false;
    }
  }

  /// <summary>Whether two discs sit apart: the centres at least the first radius plus the smaller of
  /// the two radii away from each other.</summary>
  public static bool DiscsApart(Vec2D position, double radius, Vec2D otherPosition, double otherRadius) =>
    (otherPosition - position).Length >= radius + Math.Min(radius, otherRadius);

  /// <summary>The name of the charted star system an entry's "centralSystemId" points at, or null.</summary>
  public static string? ChartedStarName(JsonObject entry) =>
    KnownStarSystemCatalog.TryGet((entry["centralSystemId"] as JsonValue)?.ToString())?.Placement?.Name;

  /// <summary>
  /// Positions are kept to 0.001 ly.
  /// </summary>
  private static double Round(double value) => Math.Round(value, 3);

  // ---- colours --------------------------------------------------------------------------------

  /// <summary>A colour node as opaque hex text, or "" when it does not parse.</summary>
  public static string ColourHex(JsonNode? node) =>
    ColorHex.TryParse(node, out uint colour) ? ColorHex.Format(0xFF000000u | colour) : "";

  /// <summary>Typed six-digit hex text (with or without '#') as a colour node, or null when it does not parse.</summary>
  public static JsonNode? ParseColourHex(string text)
  {
    string hex = text.Trim();
    if (!hex.StartsWith('#')) hex = "#" + hex;
    // After the '#' is added, only exactly six digits pass. Three- and eight-digit forms are
    // rejected.
    if (hex.Length != 7 || !ColorHex.TryParse(hex, out uint colour)) return null;
    return JsonValue.Create(ColorHex.Format(colour));
  }
}
