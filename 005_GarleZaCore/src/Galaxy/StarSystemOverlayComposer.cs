namespace GarleZa.Core.Galaxy
{
    using GarleZa.Core.Bodies;
    using GarleZa.Core.Codec;
    using System.Text;
    using System.Text.Json.Nodes;

    /*
     * <summary>Composes a star system's body catalog from a base catalog and a stack of layers, in layer order.</summary>
     *
     * <remarks>
     * <para>
     * The strict variant fails the whole compose at the first body that cannot be built; the tolerant
     * one drops the offending edit, records it, and composes again.
     * </para>
     * </remarks>
     */
    public static class StarSystemOverlayComposer
    {
        /// <summary>The root body's local id - the one body the overlay's other ids lean on.</summary>
        public const string RootLocalId = "star";

        /*
         * <summary>The composed catalog, or null with the errors.</summary>
         */
        public static List<BodyDef>? Compose(StarSystemDef system, IReadOnlyList<BodyDef> baseCatalog, IReadOnlyList<StarSystemLayer> layers, CodecErrors errors)
        {
            // The strict compose makes a single pass; errors are copied out only when it fails.
            var composed = ComposeDetailed(system, baseCatalog, layers, tolerant: false);
            if (composed.Bodies == null)
            {
                foreach (var error in composed.Errors)
                {
                    errors.Add(error);
                }
            }
            return composed.Bodies;
        }

        /*
         * <summary>The composed catalog, with what was dropped to make it compose.</summary>
         */
        public static StarSystemComposition ComposeDetailed(
            StarSystemDef system,
            IReadOnlyList<BodyDef> baseCatalog,
            IReadOnlyList<StarSystemLayer> layers,
            bool tolerant)
        {
            ArgumentNullException.ThrowIfNull(system);

            var skipped = new HashSet<(int Layer, int Patch)>();
            var dropped = new List<StarSystemEditDrop>();
            // Each tolerant retry skips one more (layer, patch) pair, and a pair already skipped
            // ends the loop, so there are at most one more pass than there are patches. A strict
            // compose leaves after its first pass.
            while (true)
            {
                var pass = ComposeOnce(system, baseCatalog, layers, tolerant, skipped);
                if (pass.Bodies != null
                 || !tolerant
                 || pass.BlamePatch < 0
                 || !skipped.Add((pass.BlameLayer, pass.BlamePatch)))
                {
                    // pass.Dropped is rebuilt on every pass, so only the last pass's own
                    // rejections are taken, joined with the patches blamed by earlier passes;
                    // skipped patches are never applied, so nothing appears twice.
                    var reported = new List<StarSystemEditDrop>(pass.Dropped);        reported.AddRange(dropped);
                    reported.Sort((a, b) =>
                    {
                        var byLayer = a.LayerIndex.CompareTo(b.LayerIndex);
                        if (byLayer != 0)
                        {
                            return byLayer;
                        }
                        // false sorts before true, so within a layer body drops come before
                        // removal drops, each group in index order.
                        var byKind = a.IsRemoval.CompareTo(b.IsRemoval);
                        return byKind != 0 ? byKind : a.Index.CompareTo(b.Index);
                    });
                    // BlameSourceId stays null when no layer is blamed, as after a successful
                    // compose.
                    return new StarSystemComposition
                    {
                        Bodies = pass.Bodies,
                        Errors = pass.Errors,
                        BlameLayer = pass.BlameLayer,
                        BlamePatch = pass.BlamePatch,
                        BlameSourceId = pass.BlameLayer >= 0 ? layers[pass.BlameLayer].SourceId : null,
                        Dropped = reported
                    };
                }

                // Reached only under the tolerant compose, with a patch newly added to skipped;
                // the next pass runs without it.
                var layer = layers[pass.BlameLayer];
                var patch = layer.Bodies[pass.BlamePatch];
                // The drop keeps every error of the failing pass, one per line, and an empty local
                // id when the patch has none.
                dropped.Add(new StarSystemEditDrop(
                    pass.BlameLayer,
                    layer.SourceId,
                    IsRemoval: false,
                    pass.BlamePatch,
                    LocalIdOf(patch) ?? "",
                    NameOf(patch),
                    pass.BlameOrphaned,
                    string.Join("\n", pass.Errors)));
            }
        }

        /*
         * <summary>
         * The result of one compose pass: the bodies, or the errors with the first layer and patch to blame,
         * and the edits the tolerant compose dropped along the way.
         * </summary>
         */
        private sealed class Pass
        {
            public List<BodyDef>? Bodies;
            public readonly List<string> Errors = new();
            public int BlameLayer = -1;
            public int BlamePatch = -1;
            public bool BlameOrphaned;
            public readonly List<StarSystemEditDrop> Dropped = new();

            /// <summary>
            /// Only the first failure fixes the blame; later messages are still collected. A patch
            /// of -1 means the failure is not tied to one body patch.
            /// </summary>
            public void Fail(int layer, int patch, string message) { Errors.Add(message); if (BlameLayer < 0) { BlameLayer = layer; BlamePatch = patch; } }
        }

        private static Pass ComposeOnce(StarSystemDef system, IReadOnlyList<BodyDef> baseCatalog, IReadOnlyList<StarSystemLayer> layers, bool tolerant, HashSet<(int Layer, int Patch)> skipped)
        {
            var pass = new Pass();

            // The last whole-system layer, if there is one, replaces everything before it.
            var wholeSystemLayer = 0;
            for (var i = 0; i < layers.Count; i++)
            {
                if (layers[i].WritesWholeSystem)
                {
                    wholeSystemLayer = i;
                }
            }
            // wholeSystemLayer stays 0 when no layer writes the whole system, so layer 0 is
            // checked again here; the count guard keeps an empty layer list from being indexed.
            var wholeSystem = layers.Count > 0 && layers[wholeSystemLayer].WritesWholeSystem;

            // A frozen-bodies layer takes the place of the base catalog.
            var frozenLayer = wholeSystem ? -1 : FrozenLayer(layers);
            // Ordinal keys: ids differing only in case are distinct bodies.
            var owners = new Dictionary<string, (int Layer, int Patch)>(StringComparer.Ordinal);
            var bodies = new List<BodyDef>();
            if (frozenLayer >= 0)
            {
                // A frozen body that cannot be added ends the pass at once; its blame carries
                // patch -1, so the tolerant compose cannot drop it and retry.
                if (!AddFrozenBodies(system, frozenLayer, layers[frozenLayer], bodies, owners, pass))
                {
                    return pass;
                }
                // The frozen layer's own star override is not counted; any other layer changing
                // the star rebuilds the primary once from the system's star, however many layers
                // do.
                for (var i = 0; i < layers.Count; i++)
                {
                    if (i != frozenLayer
                     && layers[i].Star is { ChangesStar: true })
                    {
                        RebuildPrimaryStar(system, bodies);
                        break;
                    }
                }
            }
            else if (!wholeSystem)
            {
                bodies.AddRange(baseCatalog);

                // A star override rebuilds the base catalog's primary star.
                if (CombinedStar(layers, 0) is { ChangesStar: true })
                {
                    RebuildPrimaryStar(system, bodies);
                }
            }
            else if (!AuthorsRoot(system, layers, wholeSystemLayer))
            {
                // Without a complete root body of its own, a whole-system layer starts from the system's star.
                bodies.Add(StarBodyFactory.Build(StarSystemBodyIds.Star(system.Id), system.Name, system.Star));
            }

            // Layers before the last whole-system layer are never scanned.
            var firstScanned = wholeSystem ? wholeSystemLayer : 0;
            for (var i = firstScanned; i < layers.Count; i++)
            {
                var layer = layers[i];
                var @where = layer.SourceId + "/starSystems[" + system.Id + "]";
                var isWhole = layer.WritesWholeSystem;

                // An ordinary layer removes before it adds, so a body it removes can be added
                // again by its own patches, as a new body.
                if (!isWhole)
                {
                    ApplyRemovals(system, i, layer, bodies, owners, @where, tolerant, pass);
                }

                for (var p = 0; p < layer.Bodies.Count; p++)
                {
                    // Patch indexes stay those of the layer, so a skipped pair names the same
                    // patch on every pass.
                    if (skipped.Contains((i, p)))
                    {
                        continue;
                    }
                    ApplyBody(system, i, p, layer, bodies, owners, @where, tolerant, pass);
                }

                // A whole-system layer removes after its own bodies, since before them the list
                // holds at most the system's star; its removals can only reach that star or what
                // the layer itself just wrote.
                if (isWhole)
                {
                    ApplyRemovals(system, i, layer, bodies, owners, @where, tolerant, pass);
                }
            }

            // Under the tolerant compose nothing has failed by this point, since its rejections go
            // to Dropped; the catalog is validated only after every edit applied.
            if (pass.Errors.Count > 0)
            {
                return pass;
            }

            // The catalog's own validation; an issue is blamed on the latest layer that wrote one of its bodies.
            var badBody = BodyCatalogValidation.FindIssue(bodies);
            if (badBody != null)
            {
                (int Layer, int Patch)? owner = null;
                string? ownedBody = null;
                foreach (var id in badBody.BodyIds)
                {
                    // The owner with the highest layer, then the highest patch, is blamed; on a
                    // tie the later id in BodyIds wins. Ids without an owner (base-catalog bodies,
                    // the star built from the system) are passed over.
                    if (owners.TryGetValue(id, out var at)
                     && (owner is not { } best || at.Layer > best.Layer || (at.Layer == best.Layer && at.Patch >= best.Patch)))
                    {
                        owner = at;
                        ownedBody = id;
                    }
                }
                var renamed = system.Id + ": " + badBody.Message;
                if (owner is { } change)
                {
                    pass.Fail(change.Layer, change.Patch, renamed);
                    var body = bodies.Find(candidate => candidate.Id == ownedBody);
                    // The blamed body counts as orphaned when its parent is not in the composed
                    // list.
                    pass.BlameOrphaned = body?.ParentId is { } bodyParent && !Contains(bodies, bodyParent);
                }
                else
                {
                    // With no owned body to blame, the last star-changing layer from firstScanned
                    // on takes it, else the last layer. The patch is -1, so the tolerant compose
                    // stops here; with no layers the blame layer stays -1.
                    pass.Fail(LayerToBlame(layers, from: firstScanned), -1, renamed);
                }
                return pass;
            }

            pass.Bodies = bodies;
            return pass;
        }

        /*
         * <summary>The last layer that holds frozen bodies, or -1 if none does.</summary>
         */
        public static int FrozenLayer(IReadOnlyList<StarSystemLayer> layers)
        {
            // Searching from the end means the last frozen layer wins; earlier ones are ignored.
            for (var i = layers.Count - 1; i >= 0; i--)
            {
                if (layers[i].FrozenBodies != null)
                {
                    return i;
                }
            }
            return -1;
        }

        /*
         * <summary>
         * Adds a frozen layer's bodies as read, with their local ids and references namespaced to the
         * system. False if any of them could not be added.
         * </summary>
         */
        private static bool AddFrozenBodies(StarSystemDef system, int layerIndex, StarSystemLayer layer, List<BodyDef> bodies, Dictionary<string, (int Layer, int Patch)> owners, Pass pass)
        {
            var scope = layer.SourceId + "/starSystems[" + system.Id + "]/frozenBodies";
            // A bad entry does not stop the loop, so one pass reports every bad frozen entry.
            for (var i = 0; i < layer.FrozenBodies!.Count; i++)
            {
                var raw = layer.FrozenBodies[i];
                var where = scope + "[" + i + "]";
                var localId = LocalIdOf(raw);
                if (!IsValidLocalId(localId))
                {
                    pass.Fail(layerIndex, -1, Loc.F<string, string>(
                        "{0}: id '{1}' must be a local id (lowercase letters, digits, hyphens)", where, localId));
                    continue;
                }

                var errors = new CodecErrors();
                // Cloned before ids are rewritten, so the layer's JSON keeps its local ids for
                // later passes.
                var json = raw.DeepClone().AsObject();
                var id = StarSystemBodyIds.Body(system.Id, localId!);
                json["id"] = id;
                if (!Namespace(json, "parentId", system.Id, where, errors)
                 || (json["binary"] is JsonObject binary
                  && !(Namespace(binary, "primaryId", system.Id, where, errors)
                    && Namespace(binary, "secondaryId", system.Id, where, errors))))
                {
                    pass.Fail(layerIndex, -1, errors.ToString());
                    continue;
                }
                // The duplicate check runs on the system-scoped id.
                if (Contains(bodies, id))
                {
                    pass.Fail(layerIndex, -1, Loc.F<string, string>("{0}: '{1}' is frozen twice", where, localId));
                    continue;
                }

                var body = BodyDefCodec.TryFromJson(json, where, errors);
                if (body == null)
                {
                    pass.Fail(layerIndex, -1, errors.ToString());
                    continue;
                }
                bodies.Add(body);
                owners[id] = (layerIndex, -1);
            }
            return pass.Errors.Count == 0;
        }

        /*
         * <summary>
         * The last layer from <c>from</c> on that changes the star, else the last layer.
         * </summary>
         */
        private static int LayerToBlame(IReadOnlyList<StarSystemLayer> layers, int from)
        {
            for (var i = layers.Count - 1; i >= from; i--)
            {
                if (layers[i].Star is { ChangesStar: true })
                {
                    return i;
                }
            }
            return layers.Count - 1;
        }

        /*
         * <summary>The layers, with the dropped bodies and removals taken out.</summary>
         */
        public static List<StarSystemLayer> WithoutDropped(IReadOnlyList<StarSystemLayer> layers, IReadOnlyList<StarSystemEditDrop> dropped)
        {
            // The caller's list is not modified; affected layers are replaced by copies made with
            // 'with'. Drop indexes are positions in these layers' Bodies or RemovedBodyIds, so the
            // drops must come from composing this same list.
            var composed = new List<StarSystemLayer>(layers);
            if (dropped.Count == 0)
            {
                return composed;
            }
            for (var i = 0; i < composed.Count; i++)
            {
                var bodies = new HashSet<int>();
                var removals = new HashSet<int>();
                foreach (var drop in dropped)
                {
                    if (drop.LayerIndex == i)
                    {
                        (drop.IsRemoval ? removals : bodies).Add(drop.Index);
                    }
                }
                if (bodies.Count == 0 && removals.Count == 0)
                {
                    continue;
                }

                var layer = composed[i];
                var survivingBodies = new List<JsonObject>();
                for (var p = 0; p < layer.Bodies.Count; p++)
                {
                    if (!bodies.Contains(p))
                    {
                        survivingBodies.Add(layer.Bodies[p]);
                    }
                }
                var survivingRemovals = new List<string>();
                for (var r = 0; r < layer.RemovedBodyIds.Count; r++)
                {
                    if (!removals.Contains(r))
                    {
                        survivingRemovals.Add(layer.RemovedBodyIds[r]);
                    }
                }
                composed[i] = layer with { Bodies = survivingBodies, RemovedBodyIds = survivingRemovals };
            }
            return composed;
        }

        /*
         * <summary>Whether a patch carries what a body that does not exist yet needs.</summary>
         */
        public static bool DefinesNewBody(JsonObject patch) =>
            patch.ContainsKey("radius")
         || patch.ContainsKey("surfaceGravity")
         || patch.ContainsKey("orbit")
         || patch.ContainsKey("binary")
         || patch.ContainsKey("blackHole");

        /// <summary>
        /// A non-string value yields its text, which must still pass IsValidLocalId; a missing id,
        /// object or array gives null.
        /// </summary>
        private static string? LocalIdOf(JsonObject patch) => patch["id"] is JsonValue value ? value.ToString() : null;

        private static string? NameOf(JsonObject patch) =>
            patch["name"] is JsonValue value
         && value.TryGetValue<string>(out var name)
         && name.Trim().Length > 0
                ? name.Trim()
                : null;

        /*
         * <summary>Whether a whole-system layer's root is a full body rather than a fragment under the star.</summary>
         */
        private static bool AuthorsRoot(StarSystemDef system, IReadOnlyList<StarSystemLayer> layers, int first)
        {
            // Only the whole-system layer's own patches are looked at; one complete root patch
            // among them is enough.
            foreach (var raw in layers[first].Bodies)
            {
                if (LocalIdOf(raw) == RootLocalId && IsCompleteRoot(system, raw))
                {
                    return true;
                }
            }
            return false;
        }

        /*
         * <summary>Whether a root patch carries a name, radius and surface gravity, and reads as a body.</summary>
         */
        private static bool IsCompleteRoot(StarSystemDef system, JsonObject raw)
        {
            // Name, radius and surfaceGravity are required before the trial decode, whose errors
            // are thrown away.
            if (NameOf(raw) == null || raw["radius"] == null || raw["surfaceGravity"] == null)
            {
                return false;
            }
            var json = raw.DeepClone().AsObject();
            json["id"] = StarSystemBodyIds.Body(system.Id, RootLocalId);
            var errors = new CodecErrors();
            if (Namespace(json, "parentId", system.Id, "", errors)
             && (json["binary"] is not JsonObject binary
              || (Namespace(binary, "primaryId", system.Id, "", errors)
               && Namespace(binary, "secondaryId", system.Id, "", errors))))
            {
                return BodyDefCodec.TryFromJson(json, "", errors) != null;
            }
            return false;
        }

        /*
         * <summary>
         * The star overrides of the layers from one on, combined in layer order, or null if none has one.
         * </summary>
         */
        public static StellarOverride? CombinedStar(IReadOnlyList<StarSystemLayer> layers, int from = 0)
        {
            StellarOverride? combined = null;
            for (var i = from; i < layers.Count; i++)
            {
                if (layers[i].Star is { } star)
                {
                    combined = combined == null ? star : combined.Then(star);
                }
            }
            return combined;
        }

        /*
         * <summary>Whether an id is a local id: lowercase letters, digits and inner hyphens, at most 64 characters.</summary>
         */
        public static bool IsValidLocalId(string? id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                return false;
            }
            foreach (var c in id)
            {
                if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '-'))
                {
                    return false;
                }
            }
            // Hyphens may sit only inside: "gas-giant-2" passes, "-moon" and "moon-" do not.
            return id[0] != '-' && id[^1] != '-';
        }

        /*
         * <summary>
         * A local id for a new body: the text reduced to lowercase letters and digits joined by single
         * hyphens, walked on past the root's own id and everything taken.
         * </summary>
         */
        public static string ComposeLocalId(string? text, string fallback, Func<string, bool> taken)
        {
            var builder = new StringBuilder();
            // Any run of other characters becomes one hyphen, and leading ones are dropped while
            // the builder is empty: "  Big Red Moon!" gives "big-red-moon-", trimmed to
            // "big-red-moon" below.
            foreach (var c in (text ?? "").Trim().ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    builder.Append(c);
                }
                else if (builder.Length > 0 && builder[^1] != '-')
                {
                    builder.Append('-');
                }
            }
            var head = builder.ToString().Trim('-');
            // 58 characters plus a hyphen and up to five digits stay within the 64-character
            // limit.
            if (head.Length > 58)
            {
                // Leaves room for the numeric tail when walking on past a taken id.
                head = head[..58].TrimEnd('-');
            }
            if (!IsValidLocalId(head))
            {
                // Text with no ASCII letters or digits leaves an empty head, so the fallback is
                // used if it is a valid local id, else "body".
                head = IsValidLocalId(fallback) ? fallback : "body";
            }

            var candidate = head;
            // Tails start at 2 and the root id is never returned: "star" becomes "star-2"; with
            // "moon" and "moon-2" taken, "moon" becomes "moon-3". taken is not asked about the
            // root id.
            for (var n = 2; candidate == RootLocalId || taken(candidate); n++)
            {
                candidate = head + "-" + n;
            }
            return candidate;
        }

        private static bool Contains(List<BodyDef> bodies, string id)
        {
            foreach (var body in bodies)
            {
                if (body.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        private static int IndexOf(List<BodyDef> bodies, string id)
        {
            for (var i = 0; i < bodies.Count; i++)
            {
                if (bodies[i].Id == id)
                {
                    return i;
                }
            }
            return -1;
        }

        /*
         * <summary>
         * The id of the system's primary star - the binary's primary, else the star itself - or null
         * if the system has no star body.
         * </summary>
         */
        public static string? PrimaryStarId(IReadOnlyList<BodyDef> bodies, string systemId)
        {
            // Only the body with the system's star id is looked at; for a binary its primary id is
            // returned even if no body carries it.
            var first = StarSystemBodyIds.Star(systemId);
            foreach (var body in bodies)
            {
                if (body.Id == first)
                {
                    return body.Binary?.PrimaryId ?? body.Id;
                }
            }
            return null;
        }

        /*
         * <summary>
         * Rebuilds the primary star from the system's star, keeping its id, name, parent, orbit and
         * binary membership; a black hole stays one.
         * </summary>
         */
        private static void RebuildPrimaryStar(StarSystemDef system, List<BodyDef> bodies)
        {
            var id = PrimaryStarId(bodies, system.Id);
            if (id == null)
            {
                return;
            }
            // A primary named by a binary may be absent; then nothing is rebuilt.
            var index = IndexOf(bodies, id);
            if (index < 0)
            {
                return;
            }

            var existing = bodies[index];
            // A black hole keeps its accretion and takes the system star's solar mass.
            bodies[index] = existing.BlackHole is { } hole
                ? BlackHolePhysics.Body(existing.Id, existing.Name, system.Star.MassSolar,
                      hole.Accretion, existing.ParentId, existing.Orbit, existing.BinaryMember)
                : StarBodyFactory.Build(existing.Id, existing.Name, system.Star, existing.ParentId,
                      existing.Orbit, existing.BinaryMember);
        }

        /*
         * <summary>
         * Applies a layer's removals in place: each named body and everything parented under it, at any
         * depth. Under the tolerant compose an entry that cannot be applied is dropped and reported.
         * </summary>
         */
        private static void ApplyRemovals(StarSystemDef system, int layerIndex, StarSystemLayer layer, List<BodyDef> bodies, Dictionary<string, (int Layer, int Patch)> owners, string where, bool tolerant, Pass pass)
        {
            if (layer.RemovedBodyIds.Count == 0)
            {
                return;
            }

            var roots = new List<string>();
            for (var i = 0; i < layer.RemovedBodyIds.Count; i++)
            {
                var localId = layer.RemovedBodyIds[i];
                var bad = !IsValidLocalId(localId)
                    ? Loc.F<string, string>("{0}: removed body id '{1}' is not a local id", where, localId)
                    : localId == RootLocalId
                        ? Loc.F<string>("{0}: the system's root body cannot be removed", where) : null;
                if (bad != null)
                {
                    if (tolerant)
                    {
                        pass.Dropped.Add(new StarSystemEditDrop(layerIndex, layer.SourceId, true, i, localId, null, false, bad));
                    }
                    else
                    {
                        // The strict failure carries patch -1, tied to no body patch.
                        pass.Fail(layerIndex, -1, bad);
                    }
                    continue;
                }
                var id = StarSystemBodyIds.Body(system.Id, localId);
                if (!Contains(bodies, id))
                {
                    // Removing a body already gone is not an error; the tolerant compose reports it.
                    if (tolerant)
                    {
                        // The drop is flagged as orphaned.
                        pass.Dropped.Add(new StarSystemEditDrop(layerIndex, layer.SourceId, true, i, localId, null, true,
                            Loc.F<string, string>("{0}: there is no body '{1}' to remove", where, localId)));
                    }
                    continue;
                }
                roots.Add(id);
            }

            // Everything parented under a gone body goes with it, transitively.
            var removed = RemovalClosure(bodies, roots);

            // All of a layer's entries are checked before anything is removed, so an entry whose
            // body falls in another entry's closure still counts as present.
            bodies.RemoveAll(body => removed.Contains(body.Id));
            foreach (var id in removed)
            {
                // Dropping ownership keeps validation from blaming a layer for a body that is
                // gone; a body added again later gets a new owner.
                owners.Remove(id);
            }
        }

        /*
         * <summary>
         * The ids of the named bodies and everything parented under any of them, at any depth, together
         * with any body whose binary names one of them.
         * </summary>
         */
        public static HashSet<string> RemovalClosure(IReadOnlyList<BodyDef> bodies, IEnumerable<string> rootIds)
        {
            var removed = new HashSet<string>(rootIds, StringComparer.Ordinal);
            var growing = true;
            // Sweeps repeat until one adds nothing, so the result does not depend on list order:
            // removing a planet takes its moon, and a body parented to that moon, in the same or a
            // later sweep.
            while (growing)
            {
                growing = false;
                foreach (var body in bodies)
                {
                    if (removed.Contains(body.Id))
                    {
                        continue;
                    }
                    var parentGoes = body.ParentId is { } parentId && removed.Contains(parentId);
                    var goes = parentGoes
                            || (body.Binary is { } binary
                        && (removed.Contains(binary.PrimaryId) || removed.Contains(binary.SecondaryId)));
                    if (goes)
                    {
                        removed.Add(body.Id);
                        growing = true;
                    }
                }
            }
            return removed;
        }

        private static void ApplyBody(StarSystemDef system, int layerIndex, int patchIndex, StarSystemLayer layer, List<BodyDef> bodies, Dictionary<string, (int Layer, int Patch)> owners, string where, bool tolerant, Pass pass)
        {
            var raw = layer.Bodies[patchIndex];
            var patchWhere = where + "/bodies[" + patchIndex + "]";
            var localId = LocalIdOf(raw);
            // Under the tolerant compose a rejection only records a drop and the pass goes on
            // without this patch; under the strict one it fails the pass and blames this patch.
            void Reject(string message, bool orphaned)
            {
                if (tolerant)
                {
                    pass.Dropped.Add(new StarSystemEditDrop(layerIndex, layer.SourceId, false, patchIndex, localId ?? "", NameOf(raw), orphaned, message));
                    return;
                }
                pass.Fail(layerIndex, patchIndex, message);
            }

            if (!IsValidLocalId(localId))
            {
                Reject(Loc.F<string, string>("{0}: id '{1}' must be a local id (lowercase letters, digits, hyphens)", patchWhere, localId), false);
                return;
            }

            var errors = new CodecErrors();
            // Cloned so the layer's JSON keeps its local ids for later passes and for
            // WithoutDropped.
            var json = raw.DeepClone().AsObject();
            json["id"] = StarSystemBodyIds.Body(system.Id, localId!);

            // parentId and the binary members name bodies of this system, so they are namespaced the
            // same way.
            if (!Namespace(json, "parentId", system.Id, patchWhere, errors)
             || (json["binary"] is JsonObject binary
              && !(Namespace(binary, "primaryId", system.Id, patchWhere, errors)
                && Namespace(binary, "secondaryId", system.Id, patchWhere, errors))))
            {
                Reject(errors.ToString(), false);
                return;
            }

            var id = StarSystemBodyIds.Body(system.Id, localId!);
            var existing = IndexOf(bodies, id);
            // A patch for an unknown id needs at least one defining key; without one it is
            // rejected as a change to a missing body and flagged orphaned.
            if (existing < 0 && !DefinesNewBody(raw))
            {
                Reject(Loc.F<string, string, string>("{0}: there is no body '{1}' in {2} to change; a new body needs radius, surfaceGravity and an orbit", patchWhere, localId, system.Name), true);
                return;
            }

            // A change merges over the body's current JSON, so each layer patches what earlier
            // layers produced; a new body is the namespaced patch alone.
            var merged = existing >= 0
                ? BodyDefCodec.MergeBodyOverride(BodyDefCodec.ToJson(bodies[existing]), json)
                : json;
            var body = BodyDefCodec.TryFromJson(merged, patchWhere, errors);
            if (body == null)
            {
                // Orphaned only when the failing patch was meant to add a body.
                Reject(errors.ToString(), existing < 0);
                return;
            }

            // A changed body keeps its place in the list; new bodies are appended in patch order.
            if (existing >= 0)
            {
                bodies[existing] = body;
            }
            else
            {
                bodies.Add(body);
            }
            // Ownership moves to the latest writer, so validation blames a body's newest patch.
            owners[id] = (layerIndex, patchIndex);
        }

        /*
         * <summary>
         * Rewrites a body reference from a local id to the system-scoped id, refusing anything that is
         * not a local id. A missing reference is left as it is.
         * </summary>
         */
        private static bool Namespace(JsonObject json, string key, string systemId, string where, CodecErrors errors)
        {
            // A missing key, a JSON null, or an object or array value is left untouched and counts
            // as success.
            if (json[key] is not JsonValue value)
            {
                return true;
            }
            var localId = value.ToString();
            if (!IsValidLocalId(localId))
            {
                errors.Add(Loc.F<string, string, string>(
                    "{0}: {1} '{2}' must be a local id of a body in this system", where, key, localId));
                return false;
            }
            json[key] = StarSystemBodyIds.Body(systemId, localId);
            return true;
        }
    }
}
