namespace GarleZa.Core.Scripting;

/// <summary>The program with each requested part added beside the one it reads, and how many could not be added.</summary>
public readonly record struct FlightProgramRoleCopyResult(FlightProgram Program, int Added, int Skipped);

/// <summary>
/// Keeps a copied craft's commands bound to the craft their program will fly. A copy mints new identities for its parts, which would leave every command addressing a part the copy does not have.
/// </summary>
public static class FlightProgramRoleCopies
{
    /// <summary>
    /// Adds each copied part to every role that already holds the part it was copied from.
    /// </summary>
    /// <param name="copies">Copied instance id → the source instance id it was made from.</param>
    /// <remarks>
    /// A role holds at most 256 bindings; a copy that would push a role past that is not added and is counted as skipped.
    /// </remarks>
    public static FlightProgramRoleCopyResult IncludeCopies(FlightProgram program, IReadOnlyDictionary<string, string> copies)
    {
        // The original program is returned unchanged when there is nothing to do.
        if (program.Roles.Count == 0 || copies.Count == 0)
        {
            return new FlightProgramRoleCopyResult(program, 0, 0);
        }

        int added = 0;
        int skipped = 0;
        var roles = new RoleBinding[program.Roles.Count];
        for (int i = 0; i < roles.Length; i++)
        {
            RoleBinding role = program.Roles[i];
            List<string>? ids = null;
            // Iterates the role's original ids while new ones are appended to the separate copy.
            foreach (string source in role.PartInstanceIds)
            {
                if (!copies.TryGetValue(source, out string? twin))
                {
                    continue;
                }

                // The id list is copied only once some bound part actually has a copy.
                ids ??= new List<string>(role.PartInstanceIds);
                // A copy already bound to the role is neither added nor counted as skipped.
                if (ids.Contains(twin))
                {
                    continue;
                }

                // Example: a role holding 255 parts with three copied sources gains one copy, and
                // the other two are skipped.
                if (ids.Count >= 256)
                {
                    skipped++;
                    continue;
                }

                ids.Add(twin);
                added++;
            }

            roles[i] = ids is null ? role : new RoleBinding(role.Name, ids, role.CatalogId);
        }

        // When nothing was added, the original program is returned even if some copies were
        // skipped.
        if (added == 0)
        {
            return new FlightProgramRoleCopyResult(program, 0, skipped);
        }

        var updated = new FlightProgram(
            program.Name,
            program.EventStacks,
            program.Parameters,
            program.Variables,
            program.Operations,
            roles,
            program.CinematicLock);
        return new FlightProgramRoleCopyResult(updated, added, skipped);
    }
}
