/*
 * Checks a list of body definitions as one catalogue and reports the first problem it meets, or
 * null when it finds none. Validate turns that issue into an InvalidOperationException. FindIssue
 * runs its checks in a fixed order: per-body environment and terrain, duplicate ids, unknown
 * parents, binary pairs, accretion disks, member and orbit rules, parent cycles, then the
 * single-root rule. Later stages rely on earlier ones, above all on every parent id being a key of
 * the id map built in the first pass.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

public static class BodyCatalogValidation
{
    /// <summary>
    /// Only the first issue is raised, so fixing it can expose another one on the next run.
    /// </summary>
    public static void Validate(IReadOnlyList<BodyDef> definitions)
    {
        var issue = FindIssue(definitions);
        if (issue is not null)
        {
            throw new InvalidOperationException(issue.Message);
        }
    }

    public static BodyCatalogIssue? FindIssue(IReadOnlyList<BodyDef> definitions)
    {
        // Ids compare ordinally, so ids that differ only in case count as distinct. The capacity
        // is the definition count because each id is added at most once.
        var byId = new Dictionary<string, BodyDef>(definitions.Count, StringComparer.Ordinal);
        var rootCount = 0;
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            // Per-body checks come first, and their text is prefixed with the body's id so the
            // message names the entry that failed.
            if (BodyEnvironmentValidation.FindIssue(definition) is { } environmentIssue)
            {
                return new BodyCatalogIssue($"Body '{definition.Id}': {environmentIssue}", new[] { definition.Id });
            }

            if (BodyTerrainValidation.FindIssue(definition) is { } terrainIssue)
            {
                return new BodyCatalogIssue($"Body '{definition.Id}': {terrainIssue}", new[] { definition.Id });
            }

            // TryAdd fails on the second entry with a given id, so the duplicate is reported
            // against the later definition and the first one stays in the map.
            if (!byId.TryAdd(definition.Id, definition))
            {
                return new BodyCatalogIssue($"Duplicate body id '{definition.Id}' in catalog.", new[] { definition.Id });
            }

            // Roots are counted here but judged only at the end, after the cycle search, so a
            // cyclic catalogue reports its cycle first.
            if (definition.ParentId is null)
            {
                rootCount++;
            }
        }

        // A second pass is needed because a parent may come after its child in the list. Once this
        // loop passes, every non-null ParentId is a key of byId, and the indexer lookups below
        // depend on that.
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            if (definition.ParentId is not null && !byId.ContainsKey(definition.ParentId))
            {
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}' references unknown parent '{definition.ParentId}'.",
                    new[] { definition.Id, definition.ParentId });
            }
        }

        // Which bodies orbit together is the consistency we must protect: a member's own orbit
        // and the pair's shared orbit cannot describe two different paths at once.
        BodyCatalogIssue? binaryIssue = FindBinaryIssue(definitions, byId);
        if (binaryIssue is not null)
        {
            return binaryIssue;
        }

        // This runs after the binary checks because it builds on them: a donor is accepted only
        // when the body's parent pair lists the body and names the donor as its other member.
        BodyCatalogIssue? accretionIssue = FindAccretionIssue(definitions, byId);
        if (accretionIssue is not null)
        {
            return accretionIssue;
        }

        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            // A member of a binary pair gets its orbit from the pair; authoring an orbit too
            // would be a second, competing answer for its path.
            if (definition.ParentId is { } parentId
                && byId[parentId].Binary is { } parentPair
                && parentPair.Lists(definition.Id))
            {
                // Members are exempt from the ParentId/Orbit pairing rule below, and the continue
                // skips that rule once the member has no orbit of its own.
                if (definition.Orbit is not null)
                {
                    return new BodyCatalogIssue(
                        $"Body '{definition.Id}' is a member of binary pair '{parentId}': its orbit comes from the pair, so it must not author one.",
                        new[] { definition.Id, parentId });
                }

                continue;
            }

            // This is reached only when the parent is not a pair that lists this body.
            if (definition.BinaryMember)
            {
                // A member reference must resolve: a flag with no pair behind it would have
                // nothing to centre the member's path on.
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}' is flagged as a binary member but no pair lists it (its parent '{definition.ParentId}' must be a barycenter naming it).",
                    new[] { definition.Id });
            }

            // For every other body the two fields go together. For example, ParentId 'sun' with a
            // null Orbit is rejected, and so is an orbit with no parent.
            if ((definition.ParentId is null) != (definition.Orbit is null))
            {
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}': ParentId and Orbit must be both set or both null (root has neither).",
                    new[] { definition.Id });
            }
        }

        // The cycle search follows parent links. False marks a body on the walk in progress, and
        // true marks one whose chain is already known to end at a root, so each chain is walked in
        // full at most once.
        var state = new Dictionary<string, bool>(definitions.Count, StringComparer.Ordinal);
        for (var i = 0; i < definitions.Count; i++)
        {
            var current = definitions[i];
            var trail = current;
            while (trail is not null)
            {
                if (state.TryGetValue(trail.Id, out var done))
                {
                    if (done)
                    {
                        // Reaching a settled body means the rest of this chain has already been
                        // checked.
                        break;
                    }

                    // A body met again while still false lies on the current walk, so the chain
                    // loops. Walking parents from it back to itself collects the loop, for example
                    // A → B → C for A→B→C→A.
                    var cycle = new List<string>();
                    var walker = trail;
                    do
                    {
                        cycle.Add(walker.Id);
                        walker = byId[walker.ParentId!];
                    }
                    while (walker.Id != trail.Id);

                    return new BodyCatalogIssue(
                        $"Body '{trail.Id}' is in a cycle in the body parent chain ({string.Join(" → ", cycle)}).",
                        cycle);
                }

                state[trail.Id] = false;
                trail = trail.ParentId is null ? null : byId[trail.ParentId];
            }

            // No cycle was found, so the bodies just marked false are settled, up to the first one
            // that was already true.
            var settle = current;
            while (settle is not null && !state[settle.Id])
            {
                state[settle.Id] = true;
                settle = settle.ParentId is null ? null : byId[settle.ParentId];
            }
        }

        // Any root count other than one is reported together with the root ids found. An empty
        // catalogue gives a count of 0 and an empty list.
        if (rootCount != 1)
        {
            var rootIds = new List<string>();
            for (var i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].ParentId is null)
                {
                    rootIds.Add(definitions[i].Id);
                }
            }

            return new BodyCatalogIssue(
                $"Catalog must have exactly one root body; found {rootCount} ({string.Join(", ", rootIds)}).",
                rootIds);
        }

        return null;
    }

    // The disk of a semidetached binary: its donor must be the pair's other member, and the
    // disk has to reach past the accreting body's surface while staying inside its Roche lobe.
    private static BodyCatalogIssue? FindAccretionIssue(
        IReadOnlyList<BodyDef> definitions,
        IReadOnlyDictionary<string, BodyDef> byId)
    {
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            if (definition.Accretion is not { } accretion)
            {
                continue;
            }

            if (definition.ParentId is not { } parentId
                || !byId.TryGetValue(parentId, out var parent)
                || parent.Binary is not { } pair
                || !pair.Lists(definition.Id)
                || pair.OtherMember(definition.Id) != accretion.DonorId)
            {
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}': its accretion donor '{accretion.DonorId}' must be its binary partner.",
                    new[] { definition.Id });
            }

            // The donor is looked up only after the partner check has passed.
            var donor = byId[accretion.DonorId];
            // The negated comparison rejects NaN masses as well as zero or negative ones.
            if (!(definition.AuthoredMu > 0d) || !(donor.AuthoredMu > 0d))
            {
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}': an accretion disk needs both stars' masses.", new[] { definition.Id });
            }

            // The separation is the mean of periapsis and apoapsis, and the lobe fraction takes
            // the accretor-to-donor mass ratio. For example, 1e9 m and 3e9 m give 2e9 m, and a
            // fraction of 0.4 would set the limit at 8e8 m.
            var separation = 0.5 * (pair.RelativeOrbit.Periapsis + pair.RelativeOrbit.Apoapsis);
            var distance = RocheGeometry.LobeRadiusFraction(definition.AuthoredMu / donor.AuthoredMu) * separation;
            // Both bounds are strict, so a disk radius equal to the surface radius or to the lobe
            // distance fails, and so does a NaN disk radius.
            if (!(accretion.OuterRadiusMetres > definition.Radius) || !(accretion.OuterRadiusMetres < distance))
            {
                return new BodyCatalogIssue(
                    $"Body '{definition.Id}': its accretion disk must reach past its surface and stay inside its Roche lobe ({distance:0.###e0} m).",
                    new[] { definition.Id });
            }
        }

        return null;
    }

    // A barycentre's two members are checked here rather than left to emerge from a
    // simulation where a wrong pair fails silently.
    private static BodyCatalogIssue? FindBinaryIssue(
        IReadOnlyList<BodyDef> definitions,
        IReadOnlyDictionary<string, BodyDef> byId)
    {
        // Maps each member id to the barycentre that first claimed it, so a body listed by two
        // pairs is caught.
        var memberOf = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            if (definition.Binary is not { } pair)
            {
                continue;
            }

            var members = new[] { pair.PrimaryId, pair.SecondaryId };
            for (var m = 0; m < members.Length; m++)
            {
                // This check sits inside the member loop, so it fires on the first pass, before
                // the repeated id is used for any lookup.
                if (pair.PrimaryId == pair.SecondaryId)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}' names the same body twice ('{pair.PrimaryId}').",
                        new[] { definition.Id });
                }

                var memberId = members[m];
                if (memberId == definition.Id)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}' cannot be its own member.", new[] { definition.Id });
                }

                if (!byId.TryGetValue(memberId, out var member))
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}' references unknown member '{memberId}'.",
                        new[] { definition.Id, memberId });
                }

                // Nested barycentres are refused: a pair's members must be ordinary bodies whose
                // parent is this pair.
                if (member.Binary is not null)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}': member '{memberId}' is itself a barycenter.",
                        new[] { definition.Id, memberId });
                }

                if (member.ParentId != definition.Id)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}': member '{memberId}' must orbit the pair (set its parent to '{definition.Id}').",
                        new[] { definition.Id, memberId });
                }

                if (member.AuthoredMu <= 0)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}': member '{memberId}' needs a radius and surface gravity.",
                        new[] { definition.Id, memberId });
                }

                if (memberOf.TryGetValue(memberId, out var other))
                {
                    return new BodyCatalogIssue(
                        $"Body '{memberId}' is a member of two binary pairs ('{other}' and '{definition.Id}').",
                        new[] { memberId, other, definition.Id });
                }

                memberOf[memberId] = definition.Id;
            }

            // Both members have passed the lookups above, so these indexer reads succeed.
            var primary = byId[pair.PrimaryId];
            var secondary = byId[pair.SecondaryId];
            // The closest approach must strictly exceed the sum of the radii, so members that only
            // touch fail.
            if (pair.RelativeOrbit.Periapsis <= primary.Radius + secondary.Radius)
            {
                return new BodyCatalogIssue(
                    $"Binary pair '{definition.Id}': the members' closest separation must exceed the sum of their radii.",
                    new[] { definition.Id });
            }

            // Each member must sit far enough from the common centre to keep a stable sphere of
            // influence; a pair that is too close is refused here rather than discovered later.
            var muPrimary = primary.AuthoredMu;
            var muSecondary = secondary.AuthoredMu;
            var muTotal = muPrimary + muSecondary;
            // This guards the mass-share divisions below against a zero total.
            if (muTotal > 0)
            {
                var stability = 1.7647058823529411;
                // Each member's floor is its radius times the stability factor, divided by the
                // other member's share of the total mass. With equal masses each share is 0.5, so
                // a radius of 7e8 m gives about 2.47e9 m. The larger of the two floors applies and
                // is reported in kilometres.
                var floor = Math.Max(
                    primary.Radius * stability / (muSecondary / muTotal),
                    secondary.Radius * stability / (muPrimary / muTotal));
                if (pair.RelativeOrbit.Periapsis < floor)
                {
                    return new BodyCatalogIssue(
                        $"Binary pair '{definition.Id}': the members are too close to share a stable sphere of influence. Set their closest separation to at least {floor / 1000.0:#,0} km.",
                        new[] { definition.Id });
                }
            }
        }

        return null;
    }
}
