using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Scripting;

/// <summary>The result of rebinding a program's roles to a craft's parts.</summary>
public readonly record struct FlightProgramRoleRebindResult(
    FlightProgram Program,
    int ReboundRoles,
    int UnresolvedRoles);

/// <summary>
/// Rebinds a program's roles to the parts of a craft it is being installed on.
///
/// A program moved between craft brings the source craft's instance ids, which the target craft does not have, so arming would refuse a program that plays on the craft it was written against. A binding names the part type it was written on, so the program carries its own answer.
/// </summary>
public static class FlightProgramRoleRebinder
{
    /// <summary>
    /// Rebinds roles to the target craft's parts of their bound type, keeping bindings that already match. A role is rebound only when exactly as many unclaimed parts of its type exist as it held and no other role picks any of them. Functional matching is supplied separately by <see cref="PortToCraft" />.
    /// </summary>
    public static FlightProgramRoleRebindResult RebindToCraft(GridBlueprint blueprint, FlightProgram source)
        => Rebind(blueprint, source, matchByFunction: false);

    /// <summary>
    /// <see cref="RebindToCraft" /> with a fallback for a role whose part type the target craft lacks: the single other part type of the same category whose unclaimed placed parts all run the role's commands, in the number the role held, takes the role.
    /// </summary>
    public static FlightProgramRoleRebindResult PortToCraft(GridBlueprint blueprint, FlightProgram source)
        => Rebind(blueprint, source, matchByFunction: true);

    /// <summary>
    /// Runs three passes in order: keep exact bindings, then rebind by type, then optionally rebind
    /// by function. Each pass only sees parts left unclaimed by the earlier ones.
    /// </summary>
    private static FlightProgramRoleRebindResult Rebind(GridBlueprint blueprint, FlightProgram source, bool matchByFunction)
    {
        if (source.Roles.Count == 0)
        {
            return new FlightProgramRoleRebindResult(source, 0, 0);
        }

        var roles = new RoleBinding[source.Roles.Count];
        bool[] resolved = new bool[roles.Length];
        var typeAbsent = new bool[roles.Length];
        int rebound = 0;

        // Exact instance matches stay as they are; their parts are claimed before any other role is rebound.
        var claimedExact = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < source.Roles.Count; i++)
        {
            RoleBinding role = source.Roles[i];
            roles[i] = role;
            // A role holding more than 256 ids never counts as exact, and can be rebound only to
            // exactly 256 parts of its type.
            int wanted = Math.Min(role.PartInstanceIds.Count, 256);
            // A role with no bindings counts as exact and is kept as is.
            if (HasExactBindings(blueprint, role, wanted))
            {
                resolved[i] = true;
                foreach (string id in role.PartInstanceIds)
                {
                    claimedExact.Add(id);
                }
            }
        }

        var picks = new string[roles.Length][];
        for (int i = 0; i < roles.Length; i++)
        {
            if (resolved[i])
            {
                continue;
            }

            RoleBinding role = roles[i];
            string[] fullSet = PartsOfType(blueprint, role.CatalogId);
            // The type counts as absent only when no part of it exists at all. If every part of
            // the type is already claimed, the role is not offered to the functional fallback.
            typeAbsent[i] = fullSet.Length == 0;
            string[] available = PartsOfType(blueprint, role.CatalogId, claimedExact);
            int wanted = Math.Min(role.PartInstanceIds.Count, 256);
            // The count must equal what the role held. Extra parts of the type leave the role
            // unresolved rather than guessing which ones to take.
            if (available.Length == wanted)
            {
                picks[i] = available;
            }
        }

        for (int i = 0; i < roles.Length; i++)
        {
            string[]? set = picks[i];
            if (set is null)
            {
                continue;
            }

            // When two roles pick overlapping parts, both are left unresolved. Example: two roles
            // each holding one part of a type on a craft with one free part of that type both stay
            // unbound.
            if (RoleSetIsClaimed(picks, i, set))
            {
                continue;
            }

            RoleBinding role = roles[i];
            roles[i] = new RoleBinding(role.Name, set, role.CatalogId);
            resolved[i] = true;
            rebound++;
        }

        if (matchByFunction)
        {
            rebound += RebindByFunction(blueprint, source, roles, resolved, typeAbsent);
        }

        int unresolved = 0;
        for (int i = 0; i < resolved.Length; i++)
        {
            if (!resolved[i])
            {
                unresolved++;
            }
        }

        // A new program is built even when nothing was rebound.
        var updated = new FlightProgram(
            source.Name,
            source.EventStacks,
            source.Parameters,
            source.Variables,
            source.Operations,
            roles,
            source.CinematicLock);
        return new FlightProgramRoleRebindResult(updated, rebound, unresolved);
    }

    private static bool RoleSetIsClaimed(string[]?[] picks, int roleIndex, string[] set)
    {
        for (int j = 0; j < picks.Length; j++)
        {
            if (j == roleIndex)
            {
                continue;
            }

            string[]? other = picks[j];
            if (other is null)
            {
                continue;
            }

            foreach (string id in set)
            {
                if (Array.IndexOf(other, id) >= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Second pass for unresolved roles whose part type the craft lacks: a role takes the one other part type that fits it, unless another role proposes the same type.
    /// </summary>
    private static int RebindByFunction(
        GridBlueprint blueprint,
        FlightProgram source,
        RoleBinding[] roles,
        bool[] resolved,
        bool[] typeAbsent)
    {
        // Parts held by resolved roles, and parts of the type an unresolved role still names, are not offered to another role.
        var placedParts = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < roles.Length; i++)
        {
            // Roles that still name a type the craft has reserve all parts of that type, so the
            // fallback cannot take parts those roles may need.
            IReadOnlyList<string> ids = resolved[i]
                ? roles[i].PartInstanceIds
                : (typeAbsent[i] ? Array.Empty<string>() : PartsOfType(blueprint, roles[i].CatalogId));
            for (int j = 0; j < ids.Count; j++)
            {
                placedParts.Add(ids[j]);
            }
        }

        string?[] candidates = new string?[roles.Length];
        for (int i = 0; i < roles.Length; i++)
        {
            if (resolved[i] || !typeAbsent[i])
            {
                continue;
            }

            // These roles are still unchanged from the source, so the source role names the same
            // type and commands.
            candidates[i] = FunctionalMatch(blueprint, source, source.Roles[i], placedParts);
        }

        int rebound = 0;
        for (int i = 0; i < roles.Length; i++)
        {
            string? catalogId = candidates[i];
            // When two roles propose the same type, neither gets it.
            if (catalogId is null || IsContested(candidates, i))
            {
                continue;
            }

            // The role switches to the new type's catalog id. FitsRole has already checked that
            // the unclaimed parts of that type number exactly what the role held.
            roles[i] = new RoleBinding(source.Roles[i].Name, PartsOfType(blueprint, catalogId, placedParts), catalogId);
            resolved[i] = true;
            rebound++;
        }

        return rebound;
    }

    /// <summary>
    /// The catalog id of the only part type in the role's category whose unclaimed parts all run the role's commands and number as many as the role held; null when none or several fit.
    /// </summary>
    private static string? FunctionalMatch(
        GridBlueprint blueprint,
        FlightProgram program,
        RoleBinding role,
        HashSet<string> claimed)
    {
        // A role whose own type is unknown has no category to search in.
        PartDef? expected = PartCatalog.TryById(role.CatalogId);
        if (expected is null)
        {
            return null;
        }

        var commands = new List<ActionKind>();
        CollectCommands(program, role.Name, commands);

        string? match = null;
        var proposed = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            string catalogId = blueprint.Parts[i].CatalogId;
            // Each type is tested once, no matter how many of its parts are placed.
            if (!proposed.Add(catalogId))
            {
                continue;
            }

            PartDef? found = PartCatalog.TryById(catalogId);
            if (found is not null && found.Category == expected.Category && FitsRole(blueprint, catalogId, found, commands, claimed, role.PartInstanceIds.Count))
            {
                // A second fitting type makes the choice ambiguous, so no match is returned.
                if (match is not null)
                {
                    return null;
                }

                match = catalogId;
            }
        }

        return match;
    }

    private static bool FitsRole(
        GridBlueprint blueprint,
        string catalogId,
        PartDef def,
        List<ActionKind> commands,
        HashSet<string> claimed,
        int wanted)
    {
        int owned = 0;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            if (!string.Equals(part.CatalogId, catalogId, StringComparison.Ordinal) || claimed.Contains(part.InstanceId))
            {
                continue;
            }

            // One part of the type that resolves outside the category, or that cannot run a
            // command, rejects the whole type.
            PartDef? resolved = PartCatalog.Resolve(part);
            if (resolved is null || resolved.Category != def.Category)
            {
                return false;
            }

            for (int k = 0; k < commands.Count; k++)
            {
                if (!ProgramPartCommands.Supports(resolved, commands[k], part))
                {
                    return false;
                }
            }

            owned++;
        }

        return owned == wanted;
    }

    private static bool IsContested(string?[] picks, int roleIndex)
    {
        for (int j = 0; j < picks.Length; j++)
        {
            if (j != roleIndex && string.Equals(picks[j], picks[roleIndex], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Aliased or retired ids count as the same type, through MatchesCatalog.
    /// </summary>
    private static string[] PartsOfType(GridBlueprint blueprint, string catalogId, HashSet<string>? claimed = null)
    {
        var owned = new List<string>();
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart instance = blueprint.Parts[i];
            if (!FlightProgramCraftValidator.MatchesCatalog(instance.CatalogId, catalogId))
            {
                continue;
            }

            if (claimed is not null && claimed.Contains(instance.InstanceId))
            {
                continue;
            }

            owned.Add(instance.InstanceId);
        }

        return owned.ToArray();
    }

    /// <summary>
    /// Every command an event stack can issue addressing the role's part, in stacks and operations alike.
    /// </summary>
    private static void CollectCommands(FlightProgram program, string role, List<ActionKind> commands)
    {
        for (int i = 0; i < program.EventStacks.Count; i++)
        {
            ProgramEventStack stack = program.EventStacks[i];
            // A stack bound to the role implies a command of its own: separation events need
            // FireSeparator.
            if (string.Equals(stack.Role, role, StringComparison.Ordinal))
            {
                if (stack.Kind is ProgramEventKind.OnSeparation or ProgramEventKind.OnSeparationBlocked)
                {
                    commands.Add(ActionKind.FireSeparator);
                }
            }

            CollectCommands(program, stack.Blocks, role, commands, 0);
        }

        for (int i = 0; i < program.Operations.Count; i++)
        {
            // Operation bodies are also searched under the role's own name, alongside the calls
            // that pass the part in.
            CollectCommands(program, program.Operations[i].Blocks, role, commands, 0);
        }
    }

    /// <summary>
    /// <paramref name="depth" /> bounds the walk through operation calls.
    /// </summary>
    private static void CollectCommands(FlightProgram program, IReadOnlyList<ProgramBlock> blocks, string part, List<ActionKind> commands, int depth)
    {
        for (int b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            if (block.Action is { TargetsPart: true } action && string.Equals(action.Role, part, StringComparison.Ordinal))
            {
                commands.Add(action.Kind);
            }

            // A one-argument fuel transfer naming this part requires the part to support
            // StartFuelTransfer.
            if (block.Action is { Kind: ActionKind.StartFuelTransfer } && block.Arguments.Count == 1 && ProgramDependencyReferences.NamesPart(block.Arguments[0], part))
            {
                commands.Add(ActionKind.StartFuelTransfer);
            }

            // Inside the callee the part is known by its parameter name. The depth limit of 8
            // stops operations that call each other from recursing forever.
            if (block.Kind == ProgramBlockKind.CallOperation && depth < 8 && program.OperationIndex(block.Name) is var index && index >= 0)
            {
                ProgramOperation callee = program.Operations[index];
                // Arguments and parameters past the shorter of the two lists are ignored.
                int count = Math.Min(callee.Parameters.Count, block.Arguments.Count);
                for (int p = 0; p < count; p++)
                {
                    ProgramParameter parameter = callee.Parameters[p];
                    if (parameter.Type.Kind == ProgramValueKind.Part && ProgramDependencyReferences.NamesPart(block.Arguments[p], part))
                    {
                        CollectCommands(program, callee.Blocks, parameter.Name, commands, depth + 1);
                    }
                }
            }

            CollectCommands(program, block.Body, part, commands, depth);
            CollectCommands(program, block.ElseBody, part, commands, depth);
        }
    }

    /// <summary>
    /// Every bound id must be on the craft with a matching type. Failing to find any one of them
    /// fails the whole role.
    /// </summary>
    private static bool HasExactBindings(GridBlueprint blueprint, RoleBinding role, int wanted)
    {
        if (wanted != role.PartInstanceIds.Count)
        {
            return false;
        }

        for (int id = 0; id < wanted; id++)
        {
            bool found = false;
            for (int i = 0; i < blueprint.Parts.Count; i++)
            {
                var instance = blueprint.Parts[i];
                if (!string.Equals(instance.InstanceId, role.PartInstanceIds[id], StringComparison.Ordinal)
                    || !FlightProgramCraftValidator.MatchesCatalog(instance.CatalogId, role.CatalogId))
                {
                    continue;
                }

                found = true;
                break;
            }

            if (!found)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rewrites role part references from one craft identity space into another.
    /// </summary>
    public static FlightProgram RemapPartIds(FlightProgram program, IReadOnlyDictionary<string, string> idMap)
    {
        IReadOnlyList<RoleBinding> roles = program.Roles;
        RoleBinding[]? remapped = null;
        for (int i = 0; i < roles.Count; i++)
        {
            RoleBinding role = roles[i];
            string[]? ids = null;
            for (int j = 0; j < role.PartInstanceIds.Count; j++)
            {
                string source = role.PartInstanceIds[j];
                // Ids missing from the map, or mapped to themselves, are left as they are.
                if (!idMap.TryGetValue(source, out string? target) || target == source)
                {
                    continue;
                }

                if (ids is null)
                {
                    ids = new string[role.PartInstanceIds.Count];
                    // Copy the members the first time one has to change.
                    for (int k = 0; k < ids.Length; k++)
                    {
                        ids[k] = role.PartInstanceIds[k];
                    }
                }

                ids[j] = target;
            }

            if (ids is null)
            {
                continue;
            }

            // The roles array is copied only when a role first changes, so the same program
            // instance is returned when nothing is remapped.
            remapped ??= [.. roles];
            remapped[i] = new RoleBinding(role.Name, ids, role.CatalogId);
        }

        return remapped is null
            ? program
            : new FlightProgram(
                program.Name,
                program.EventStacks,
                program.Parameters,
                program.Variables,
                program.Operations,
                remapped,
                program.CinematicLock);
    }
}
