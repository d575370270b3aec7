namespace GarleZa.Core.Career;

/// <summary>
/// Pure progression policy shared by callers that pass in loaded catalog data.
/// </summary>
public static class CareerRules
{
    /// <summary>
    /// The body whose builder story-mode structures that are not pads open.
    /// </summary>
    public const string HomeBodyId = "earth";
    /// <summary>Story mission that unlocks EVA.</summary>
    public const string EvaUnlockMissionId = "first_eva";

    /// <summary>Where a builder should open for a structure.</summary>
    public static (string BodyId, string? SiteId) BuilderSite(bool storyMode, string bodyId, string structureId)
    {
        // Outside story mode every structure keeps its own body and site. Pad sites keep theirs in
        // story mode too.
        if (!storyMode || GarleZa.Core.Colony.ColonyPad.IsPadSite(structureId)) return (bodyId, structureId);
        // In story mode, structures that are not pads open the home body's builder.
        return (HomeBodyId, null);
    }
}
