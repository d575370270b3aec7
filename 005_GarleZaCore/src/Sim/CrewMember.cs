namespace GarleZa.Core.Sim;

/// <summary>
/// One crew member in a crewed part's seat (see <see cref="CrewSeats.SeedIfNeeded"/>).
/// </summary>
public sealed record CrewMember(
    string Id, string Name, bool SidearmDamage = false,
    string Species = CrewSpecies.Human);
