using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Validation of a <see cref="FlightProgram" /> against the craft it will fly. The program is a reusable flight plan; a craft brings its own parts.
/// </summary>
public static class FlightProgramCraftValidator
{
    /// <summary>
    /// Whether a role's saved catalog id still names the same part under the current catalog — the part's own id, or an id that was retired in its favour.
    /// </summary>
    /// <remarks>
    /// Catalog ids are catalog wire format (<see cref="GarleZa.Core.Rocket.Parts.PartCatalog" />): parts are renamed and retired. Requiring byte equality would make every saved flight program with a role on such a part look broken.
    /// </remarks>
    public static bool MatchesCatalog(string actual, string expected)
    {
        // Identical ids match without a catalog lookup, so an id the catalog no longer knows still
        // matches itself.
        if (string.Equals(actual, expected, StringComparison.Ordinal))
        {
            return true;
        }

        // An unknown actual id matches nothing except its own exact spelling, which was handled
        // above.
        PartDef? actualPart = PartCatalog.TryById(actual);
        if (actualPart is null)
        {
            return false;
        }

        // Both sides are brought to the catalog's current id before comparing. An expected id the
        // catalog does not know stays as written, so it can only equal a known part's current id.
        string expectedId = PartCatalog.TryById(expected)?.Id ?? expected;
        return actualPart.Id == expectedId;
    }

    /// <summary>
    /// Returns the first part command the craft cannot carry out, or null when there is none. Event
    /// stacks are checked before operations, so a fault in a stack is reported ahead of one in an
    /// operation.
    /// </summary>
    public static string? UnsupportedPartCommand(GridBlueprint blueprint, FlightProgram program)
    {
        for (int i = 0; i < program.EventStacks.Count; i++)
        {
            string? issue = UnsupportedPartCommand(blueprint, program, program.EventStacks[i].Blocks, null);
            if (issue is not null)
            {
                return issue;
            }
        }

        for (int o = 0; o < program.Operations.Count; o++)
        {
            ProgramOperation operation = program.Operations[o];
            string? issue = UnsupportedPartCommand(blueprint, program, operation.Blocks, operation);
            if (issue is not null)
            {
                return issue;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the blocks depth-first, including both branch bodies. A block is descended into even
    /// when its own action passes or is skipped.
    /// </summary>
    private static string? UnsupportedPartCommand(
        GridBlueprint blueprint,
        FlightProgram program,
        IReadOnlyList<ProgramBlock> blocks,
        ProgramOperation? operation)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            ProgramBlock block = blocks[i];
            // These two action kinds are never checked against a part. Inside an operation, a role
            // that is a part parameter is skipped because the part is only known at the call site.
            if (block.Action is { TargetsPart: true } action && !(block.Action.Kind is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff) && !IsPartParameter(operation, action.Role))
            {
                // An action whose role the program does not declare is passed over here.
                int r = program.RoleIndex(action.Role);
                if (r >= 0)
                {
                    RoleBinding role = program.Roles[r];
                    // Only the role's first bound part is checked. When the role holds no
                    // instance, or that instance is not on this blueprint, the role's catalog id
                    // is used instead, without instance-specific data.
                    GridPart? placed = role.PartInstanceIds.Count > 0
                        ? blueprint.ByInstanceId(role.PartInstanceIds[0])
                        : null;
                    var def = placed is null ? PartCatalog.TryById(role.CatalogId) : PartCatalog.Resolve(placed);
                    if (def is not null && !ProgramPartCommands.Supports(def, action.Kind, placed))
                    {
                        return Loc.F(
                            "Program part {0} is a {1}, which cannot {2}.",
                            role.Name,
                            def.Name,
                            Words(action.Kind));
                    }
                }
            }

            string? issue = UnsupportedPartCommand(blueprint, program, block.Body, operation);
            if (issue is not null)
            {
                return issue;
            }

            string? otherwiseIssue = UnsupportedPartCommand(blueprint, program, block.ElseBody, operation);
            if (otherwiseIssue is not null)
            {
                return otherwiseIssue;
            }
        }

        return null;
    }

    /// <summary>
    /// Splits an enum name at each capital and lowercases it, e.g. CoastUntilDescentSpeed becomes
    /// "coast until descent speed". Consecutive capitals each get their own space.
    /// </summary>
    private static string Words(ActionKind kind)
    {
        string name = kind.ToString();
        var builder = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]))
            {
                builder.Append(' ');
            }

            builder.Append(char.ToLowerInvariant(name[i]));
        }

        return builder.ToString();
    }

    /// <summary>
    /// True only for a parameter of this operation that has the same name and the Part type. Stacks
    /// pass a null operation, so they never match.
    /// </summary>
    private static bool IsPartParameter(ProgramOperation? operation, string name)
    {
        if (operation is null || name is null)
        {
            return false;
        }

        for (int i = 0; i < operation.Parameters.Count; i++)
        {
            if (operation.Parameters[i].Name == name && operation.Parameters[i].Type.Kind == ProgramValueKind.Part)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Throws if a role's bound part is missing from the blueprint or its catalog id no longer names the catalog part (renamed or merged) this craft carries.
    /// </summary>
    public static void Validate(GridBlueprint blueprint, FlightProgram program)
    {
        // A role with no instance ids always passes. Each bound id must appear on the blueprint.
        for (int i = 0; i < program.Roles.Count; i++)
        {
            RoleBinding role = program.Roles[i];
            for (int j = 0; j < role.PartInstanceIds.Count; j++)
            {
                string instanceId = role.PartInstanceIds[j];
                bool found = false;
                for (int k = 0; k < blueprint.Parts.Count; k++)
                {
                    var part = blueprint.Parts[k];
                    // The first blueprint part with this instance id decides; later duplicates are
                    // never looked at.
                    if (!string.Equals(part.InstanceId, instanceId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    found = true;
                    if (MatchesCatalog(part.CatalogId, role.CatalogId))
                    {
                        break;
                    }

                    throw new ArgumentException(Loc.F(
                        "role '{0}' expects {1}, but part '{2}' is {3}",
                        role.Name,
                        role.CatalogId,
                        instanceId,
                        part.CatalogId));
                }

                if (!found)
                {
                    throw new ArgumentException(Loc.F(
                        "role '{0}' references missing part '{1}'",
                        role.Name,
                        instanceId));
                }
            }
        }
    }
}
