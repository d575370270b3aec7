namespace GarleZa.Core.Missions
{
    /// <summary>
    /// Values are implicit in declaration order, so PaletteTab, PaletteWidthFilter and
    /// BuilderControl are 11, 12 and 13. Inserting a member above them would renumber any stored
    /// focus.
    /// </summary>
    public enum GuidanceFocusKind
        {
            None, PalettePart, PlacedPart, PartSettingsButton, PartSetting,
            StageRow, LaunchButton, FlightControl, HudReadout, MapMarker, WorldTarget,
            // Object-editor tabs live above the selected part strip. Like the
            // palette's own tabs, their coordinates are found live so a hint
            // tracks the window's measured layout instead of a duplicated
            // offset table in the guidance layer.
            PaletteTab,
            // The object-editor's height/width taper-filter rows
            // (EditorFilterPanel's shared SliderRowControl, keyed by
            // Kind: Height or Width). Like the tabs above and the
            // palette's own tabs, their position is read live from the
            // measured panel rather than a duplicated offset table.
            PaletteWidthFilter,

            // A named geometry/height/width control in the Capital Ship
            // Editor palette, with Kind keeping the due action so a reusable
            // lesson step can point at Scale%, Taper, Top taper, and Width
            // without duplicating control coordinates for each craft.
            BuilderControl,

            // Flight-step focus kinds; TrainingDescentGuidance walks HudControl..TrainingLiveControl
            // as a range, so they stay adjacent and in this order.
            HudControl,
            TrainingLiveControl,
        }

    /// <summary>
    /// Declared easiest first, from Gentle 0 to Mastery 3, so numeric comparisons follow
    /// difficulty.
    /// </summary>
    public enum MissionDifficulty
    {
        Gentle,
        Standard,
        Advanced,
        Mastery,
    }

    /// <summary>
    /// SaveLifetime is 0, so an unset scope is save-wide rather than per vessel.
    /// </summary>
    public enum MissionScope
    {
        SaveLifetime,
        SameVessel,
    }

    public enum MissionSkill
    {
        Build,
        Pilot,
        Navigate,
        Rendezvous,
        Operate,
        Surface,
        Recover,
        Experiment,
    }

    public enum MissionStartKind
    {
        GuidedBuild,
        Scenario,
        PersistentOperation,
    }

    /// <summary>
    /// InProgress is 0, so a default-initialised status reads as still running.
    /// </summary>
    public enum MissionStatus
    {
        InProgress,
        Completed,
        Failed,
    }

    public enum MissionWorldMode
    {
        Persistent,
        Isolated,
    }
}
