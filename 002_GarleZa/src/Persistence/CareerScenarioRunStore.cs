namespace GarleZa.Persistence;

/// <summary>
/// Where a world's career scenario run (<see cref="CareerScenarioRun"/>) is kept: one file per
/// world under <c>career_scenarios/.worlds/&lt;key&gt;.json</c>; older builds named it after the
/// cleaned world name.
/// </summary>
internal sealed class CareerScenarioRunStore(string root)
{
    private const string FolderName = "career_scenarios";

    internal string PathFor(string worldName) =>
        Path.Combine(root, FolderName, ".worlds", WorldSaveStorage.Key(worldName) + ".json");

    internal string LegacyPathFor(string worldName) =>
        Path.Combine(root, FolderName, ManualSaveStore.SafeName(worldName) + ".json");
}
